/*
 * Recognizes database URIs by compiling one regex per configured URI template: the instance's main
 * URI plus an alternative URI for each changer option that has one. Each regex index is paired
 * with the variable names of its capture groups, in group order, and with the changer setting it
 * implies. The static `recognize` consults a weak-reference cache, then asks each dynamic instance
 * to `check` the URI. On a match it turns captured groups and alternative specs into a value table
 * and reconfigures the instance from changer values. The constructor also rejects templates whose
 * scheme belongs to a protocol that is not installed, and reads instance names and
 * creation-service settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Net;

using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider. Database.Direct;

namespace StudioPlugin.TranslationProvider.Database
{
  class DialogConfigDynamicInstance: DialogConfigDynamic
  {
    /// <summary>
    /// Main URI template read from "&lt;name&gt;.URI"; it is the source of regex index 0.
    /// </summary>
    private String _uriString;
    /// <summary>
    /// `recognizerExpressions`, `varLists` and `changerAffects` are parallel: entry i of each
    /// describes the same URI variant, and `varLists[i][j]` names capture group j+1 of
    /// `recognizerExpressions[i]`.
    /// </summary>
    private Regex[] recognizerExpressions;
    private List<String>[] varLists;
    private List<String> changerAffects;
    /// <summary>
    /// Shared by all instances and keyed by the exact `Uri`; weak references let results be
    /// collected. URIs that no instance recognizes are also cached, as empty results.
    /// </summary>
    private static Dictionary<Uri, WeakReference> cache = new Dictionary<Uri, WeakReference>();
    public class DynamicRecognition {
      public DialogConfigDynamicInstance ConfigReference { get; set; }
      public CiTable<String> Values { get; set; }
      public String ShortName { get; set; }
      public String LongName { get; set; }
      public bool? ReadOnly { get; set; }

      /// <summary>
      /// Prefers the value stored under "Field.&lt;name&gt;" over the plain name. For a changer
      /// variant, `check` puts the part before "==" under the "Field." key, so that part is what
      /// reaches `Reconfigure`. Changers with no value are skipped.
      /// </summary>
      public void Reconfigure(IEnumerable<DialogConfigChanger> changers)
      {
        String maybeVal = null;
        foreach (DialogConfigChanger changer in changers)
        {
          maybeVal = Values["Field." + changer.AsField.Name]; 
          if (maybeVal == null) maybeVal = Values[changer.AsField.Name];
          if (maybeVal == null) continue;
          ConfigReference.Reconfigure(AppConfig.COMMON_INI_FILE["DialogAlternatives"],
           changer.AsField.Name, maybeVal);
        }
      }
    }


    // Constructor parses
    public DialogConfigDynamicInstance(String name, CiTable<String> Conf): base(name, Conf) {
      _uriString = Conf[name + ".URI"];
      // Must run after `_uriString` is set, because it compiles that template. It also throws "Not
      // a valid URL" for a template without "://", so the scheme lookups below always find a ':'.
      buildRecognizerExpressions(Conf);

      // The scheme is the template text before its first ':'. The constructor throws if that
      // scheme is listed for the direct protocol while Npgsql support is absent. The next check
      // does the same for ODBC.
      if (!NpgsqlTranslationOptions.IsInstalled)
      if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(
      UriString.Substring(0, UriString.IndexOf(':'))))
        throw new Exception("Protocol Npgsql is not installed");
      if (!OdbcOptions.IsInstalled)
      if (DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(
      UriString.Substring(0, UriString.IndexOf(':'))))
        throw new Exception("Protocol Odbc is not installed");
      
      ShortInstanceName = Conf[name + ".ShortInstanceName"];
      LongInstanceName  = Conf[name + ".LongInstanceName"];
      // An instance with only "<name>.InstanceName" uses it for both the short and the long name.
      if (ShortInstanceName == null) ShortInstanceName = Conf[name + ".InstanceName"];
      if (LongInstanceName == null) LongInstanceName  = Conf[name + ".InstanceName"];

      IPAddress[] hostAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
      // With a null param only the instance-level and common "CreationService.Restricted" keys are
      // consulted. With neither set, creation is allowed.
      if (CheckCreationAllowed(Conf, name, null))
      {
        AppConfig.commonLogger.log("config", "No restriction, creating creation service URL");
        CreationServiceUrl = Conf[name + ".CreationService.Url"];
        CreationServiceExpect  = Conf[name + ".CreationService.Expect"];
        CreationServiceAuth  = Conf[name + ".CreationService.Auth"];
        // The extra creation dialog is built only when its Title key is present and non-empty.
        if (Conf[name + ".creationService.Extra.Title"] != null 
            && Conf[name + ".creationService.Extra.Title"].Length > 0)
          CreationServiceExtraDialog = new DialogConfigDynamicObject(name + ".CreationService.Extra", Conf);
      }
    }

    public override String UriString {
      get { return _uriString; }
      protected set { _uriString = value; }
    }

    public String ShortInstanceName { get; private set; }
    public String LongInstanceName { get; private set; }

    public String CreationServiceUrl { get; private set; }
    public String CreationServiceAuth { get; private set; }
    public String CreationServiceExpect { get; private set; }

    public DialogConfigDynamicObject CreationServiceExtraDialog { get; private set; }

    public override OptionsDialog CreateDialog() { return new DynamicOptionsForm(this, null); }

    /// <summary>
    /// Builds index 0 from the main URI. For each changer in the comma-separated "Changers.List",
    /// its type yields a list of options. Each option that has a non-empty
    /// "&lt;Name&gt;.URI_&lt;option&gt;" key, with '-' turned into '_', adds a regex, its variable
    /// list and a "changerName:var" entry. For example, option "en-us" reads
    /// "&lt;Name&gt;.URI_en_us".
    /// </summary>
    private void buildRecognizerExpressions(CiTable<String> Conf) {
      List<Regex> retItems = new List<Regex>();
      List<List<String>> listLists = new List<List<String>>();
      changerAffects = new List<String>();
      // An empty entry marks the main variant. `check` applies changer values only for entries
      // containing ':'.
      changerAffects.Add(""); // The main variant is in

      List<String> varList = new List<String>();
      retItems.Add(buildRecognizerExpression(_uriString, Conf, varList));
      listLists.Add(varList);

      foreach (String changerName in Conf["Changers.List"].Split(','))
      {
        String changerType = Conf["Changers.Field." + changerName + ".Type"];
        // The type comes from the changer's own key, or failing that from the common field key.
        if (changerType == null) changerType = Conf["Common.Field." + changerName + ".Type"];
        // The "changer" prefix is dropped up to the first space, and a "restricted" prefix up to
        // the first '-'.
        if (changerType.StartsWith("changer", StringComparison.CurrentCultureIgnoreCase)) changerType = changerType.Substring(changerType.IndexOf(' ') + 1);
        if (changerType.Trim().StartsWith("restricted", StringComparison.CurrentCultureIgnoreCase)) changerType = changerType.Substring(changerType.IndexOf('-') + 1);
        
        String[] changerOptions = DialogFieldOther.ToRegex(changerType, changerName, true, true, VarInterpolation.Regex_Variables.Match("${Field." + changerName + "}")).Split('|');
        // The option regex is an alternation wrapped in one pair of parentheses. Dropping the
        // first character of the first part and the last character of the last part leaves bare
        // options, e.g. "(dev|prod)" becomes "dev" and "prod".
        changerOptions[0]                    = changerOptions[0].Substring(1);
        changerOptions[changerOptions.Length - 1] = changerOptions[changerOptions.Length - 1].Substring(0, changerOptions[changerOptions.Length - 1].Length - 1);
        // The text after ':' in the type, split on '|', gives one variable per option in the same
        // order. The type must list at least as many entries as there are options, since `vars[i]`
        // is read for each option index.
        String[] vars    = changerType.Substring(changerType.IndexOf(':') + 1).Split('|').ToArray();
        for (int i = 0; i < changerOptions.Length; i++)
        {
          String altURI = Conf[Name + ".URI_" + changerOptions[i].Replace('-', '_')];
          AppConfig.commonLogger.log("dynamicform", "URI<" + changerOptions[i] + ">=" + altURI);
          if (altURI != null && altURI.Length > 0) {
            // The new list is stored and passed on, so the expression builder fills the list
            // belonging to this variant.
            listLists.Add(varList = new List<String>());
            retItems.Add(buildRecognizerExpression(altURI, Conf, varList));
            changerAffects.Add(changerName + ":" + vars[i]);
          }
        }
      }
      
      recognizerExpressions = retItems.ToArray();
      varLists = listLists.ToArray();
      AppConfig.commonLogger.log("dynamicform", "Regular expressions for " +
       Name + " : \n" + String.Join("\n", retItems.Select(
        item => "\t" + item.ToString())));
    }

    /// <summary>
    /// Turns a URI template with ${...} placeholders into a regex. Each placeholder that becomes a
    /// capture group appends its name to `varList` in left-to-right order, so group j+1 matches
    /// `varList[j]`.
    /// </summary>
    private Regex buildRecognizerExpression(String regex, CiTable<String> Conf, List<String> varList)
    { 
      regex = Regex.Replace(regex, "(^|\\})(.+?)\\{", 
      new MatchEvaluator((Match m) => {
        String repl = Regex.Replace(m.Groups[2].Value, @"([\.\?\^])", @"\$1");
        return m.Groups[1].Value + repl + "{";
      }));
      if (regex.IndexOf("://") < 0) {
        //user:pass@host:port/path...?params
        throw new Exception("Not a valid URL");      
      }
      // `server` is the authority part between "://" and the next '/'.
      String server = regex.Substring(regex.IndexOf("://") + 3);
      if (server.Contains("/")) server = server.Substring(0, server.IndexOf("/"));
      // A template without "user@" still accepts an optional "user:pass@" prefix, made from
      // placeholders expanded later. Its "user=" and "pass=" query parameters become optional
      // groups.
      if (!server.Contains("@"))
      {
        regex = regex.Replace(server, @"(?:${Field.User}(?::${Field.Pass})?@)?" + server);
        regex = Regex.Replace(regex, @"\&?user=([^\&]+)", "(?:$0)?"); // For dialogs with user/password but no user@host matches
        regex = Regex.Replace(regex, @"\&?pass=([^\&]+)", "(?:$0)?");
      }

      // Makes an explicit port optional: "//host:5432/" becomes "//host(?:\:5432)?/".
      regex = Regex.Replace(regex, @"//([\w\.\-]+?):(\d+?)/", 
      new MatchEvaluator((Match m) => "//" + m.Groups[1].Value + @"(?:\:" + m.Groups[2].Value + @")?/")
      );
      // Each %xx escape accepts either the character itself, backslash-escaped, or the encoded
      // form. For example, "%2F" becomes "(?:\/|%2F)".
      regex = Regex.Replace(regex, @"\%([0-9A-Fa-f]{2})", 
      new MatchEvaluator((Match m) =>
        {
          int charcode = int.Parse(m.Groups[1].Value, NumberStyles.HexNumber);
          return @"(?:\" + (char)(charcode) + "|" + m.Groups[0].Value + @")";
        })
      );
      if (regex.ToLower().Contains("${const"))
      { // Expand constants with regex syntax
        CiTable<String> consts = DatabaseProviderConfig.DialogConstants(Name);
        // Repeats because `replaceConsts` resolves only one nesting level per pass; the loop ends
        // once no "${Const" remains in any letter case.
        while (regex.ToLower().Contains("${const")) {
          AppConfig.commonLogger.log("dialog-constants", "Reducing constants in " + regex);
          regex = replaceConsts(regex, consts);
        }
      }
      
      // Alternatives are numbered from 1 and the loop stops at the first missing or empty "Part"
      // key, so a gap ends the list. A Part not found in the regex is logged and skipped, and the
      // next number is still tried.
      for (int altNo = 1; ; altNo++)
      { // Parse "alternatives", including "empty"
        String searchExpr = Conf[Name + ".Regex.Alt_" + altNo + ".Part"];
        if (searchExpr == null || searchExpr.Length == 0) {
          // No alternatives?
          break;
        }
        String regexAlt = "(?:" + searchExpr + ")";
        int inx = regex.IndexOf(searchExpr);
        if (inx < 0) {
          AppConfig.commonLogger.log("dynamicform", "build expression: " + regex + " does not contain " + searchExpr);
          continue;
        }
        
        // Placeholders before the alternative are expanded first, so their names enter `varList`
        // ahead of the alternative's own groups, in the same order as in the regex.
        regex = VarInterpolation.Regex_Variables.Replace(regex.Substring(0, inx),
              m0 => ExpandFieldTypes(m0, varList, Conf))  + regex.Substring(inx);

        String fieldName = null;
        Match m = VarInterpolation.Regex_Variables.Match(searchExpr);
        if (m.Success) fieldName = m.Groups[VarInterpolation.POS_VARNAME].Value;
        // Every Part must contain a placeholder. The first six characters, the "Field." prefix,
        // are dropped, and the name is recorded for the capture group that the Part's placeholder
        // becomes at the expansion below.
        fieldName = fieldName.Substring(6);
        varList.Add(fieldName);

        for (int fieldNo = 1; ; fieldNo++)
        {          // Alternatives of field values: [e.g. if tag not present or empty]
          String fieldExpr = Conf[Name + ".Regex.Alt_" + altNo + ".Alt_" + fieldNo + ".Expr"];
          if (fieldExpr == null || fieldExpr.Length == 0) {
            // No more alternatives
            break;
          }
          // Each value alternative is its own capture group. Its inner placeholders are expanded
          // without capturing, so only the wrapping group counts.
          regexAlt += "|("
          + VarInterpolation.Regex_Variables.Replace(fieldExpr,
              m2 => ExpandFieldTypes(m2, null, Conf))
          + ")";
          // Entries take the form "Alt.<alt>.<n>:<field>=<Val>". When the group matches, `check`
          // writes Val into the field, or the captured text when Val starts with '$'.
          varList.Add("Alt." + altNo + "." + fieldNo + ":" 
             + fieldName + "=" + Conf[Name + ".Regex.Alt_" + altNo + ".Alt_" + fieldNo + ".Val"]);
        }
        // This throwaway list keeps the Part's placeholder capturing while its name, already added
        // above, is not recorded twice.
        regexAlt = VarInterpolation.Regex_Variables.Replace(regexAlt,
              m3 => ExpandFieldTypes(m3, new List<String>(), Conf));

        // Any IsEmpty key, even an empty one, makes the whole alternative optional.
        if (Conf[Name + ".Regex.Alt_" + altNo + ".IsEmpty"] != null)
          regex = regex.Replace(searchExpr, "(?:" + regexAlt + ")?");
        else
          regex = regex.Replace(searchExpr, "(?:" + regexAlt + ")");
      }
      regex = VarInterpolation.Regex_Variables.Replace(regex,
          m4 => ExpandFieldTypes(m4, varList, Conf));
      
      // Built without options, so matching is case-sensitive and is anchored only as far as the
      // template itself anchors it.
      return new Regex(regex);
    }

    /// <summary>
    /// The lazy ".+?" ends each match at the first '}', so for "${Const.a${Const.b}}" the name is
    /// "a${Const.b". Nested names recurse, and the outer constant stays for the next pass. Names
    /// with other placeholders are rewritten into a regex-like name followed by '?'. Names
    /// containing '(' are then used as an unanchored, case-insensitive pattern over constant keys,
    /// and the distinct matching values are joined into one alternation. No matches gives "(?:)",
    /// which matches empty text.
    /// </summary>
    private String replaceConsts(String regex, CiTable<String> consts)
    {
      return Regex.Replace(regex, @"\$\{Const\.(.+?)\}", delegate(Match m) {
                    String searchExpr = m.Groups[1].Value;
                    AppConfig.commonLogger.log("dialog-constants", "Evaluating constant " + searchExpr);

                    String replacement;
                    if (searchExpr.Contains("${Const."))
                      replacement = "${Const." + replaceConsts(searchExpr + "}", consts);
                    else if (searchExpr.Contains("${"))
                      replacement = "${Const." + VarInterpolation.Regex_Variables.Replace(searchExpr + "}",
                        m2 => ExpandFieldTypes(m2, null, consts) + "?");
                    else if (searchExpr.Contains("("))
                    {
                      var options = new HashSet<String>();
                      foreach (KeyValuePair<String, String> pair in consts)
                        if (Regex.IsMatch(pair.Key, "Const." + searchExpr, RegexOptions.IgnoreCase))
                          options.Add(pair.Value);
                      replacement = "(?:" + String.Join("|", options.ToArray()) + ")";
                    }
                    else
                      replacement = consts["Const." + searchExpr];
                    return replacement;
                }, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// On a cache hit the recognized changer values are applied again, because `Reconfigure`
    /// changes the instance rather than the cached result. Empty results have no config and skip
    /// this step. Otherwise the first instance in `AllDialogsList` order whose `check` matches
    /// wins.
    /// </summary>
    public static DynamicRecognition recognize(Uri uri0)
    {
        List<DialogConfig> allDialogs = DatabaseProviderConfig.AllDialogsList();
        if (cache.ContainsKey(uri0) && cache[uri0].IsAlive)
        {
            AppConfig.commonLogger.log("dynamicform-cache", uri0 + " in cache");
            var ret0 = (cache[uri0].Target as DynamicRecognition);
            if (ret0.ConfigReference != null)
              ret0.Reconfigure(allDialogs.OfType<DialogConfigChanger>());
            return ret0;
        }
        
        foreach (DialogConfigDynamicInstance inf2 in allDialogs.OfType<DialogConfigDynamicInstance>())
        {
            DynamicRecognition ret = inf2.check(uri0);  
            if (ret != null) {
                AppConfig.commonLogger.log("dynamicform", 
                  "URI " + uri0 + " recognized as " + ret.ConfigReference.Name);
                ret.Reconfigure(allDialogs.OfType<DialogConfigChanger>());
                cache[uri0] = new WeakReference(ret);
                return ret;    
            }
        }
        // A URI that no instance recognizes still gets a non-null result whose `ConfigReference`
        // and `Values` are null.
        DynamicRecognition ret2 = new DynamicRecognition();
        cache[uri0] = new WeakReference(ret2);
        return ret2;
    }
    public DynamicRecognition check(Uri uri0)
    {
        AppConfig.commonLogger.log("dynamicform", "Check: Comparing " + uri0 + " with mem type " + Name);
        for (int i = 0; i < recognizerExpressions.Length; i++)
        {
            // Only expressions whose source starts with the URI's scheme, compared without regard
            // to case, are tried.
            if (!uri0.Scheme.Equals(recognizerExpressions[i].ToString().Substring(0, recognizerExpressions[i].ToString().IndexOf(':')),
                StringComparison.CurrentCultureIgnoreCase)) continue;
            List<String> varList = varLists[i];
            // The %xx alternatives built in `buildRecognizerExpression` let the template match
            // whether this string shows a character encoded or decoded.
            var test = recognizerExpressions[i].Match(uri0.ToString());

            if (test.Success)
            {
                CiTable<String> values = new CiTable<String>();
                // Only groups that matched store a value, so optional parts that are absent leave
                // their keys unset.
                for (int j = 0; j < varList.Count; j++) if (test.Groups[j+1].Success) values[varList[j]] = test.Groups[j + 1].Value;
                // Second pass over alternative entries. A spec whose '=' comes before its ':',
                // such as "a=b:c", is logged and stops this pass.
                for (int j = 0; j < varList.Count; j++)
                    if (varList[j].Contains(':') && varList[j].Contains('='))
                {
                    String readName  = varList[j].Substring(0, varList[j].IndexOf(':'));
                    String rest      = varList[j].Substring(varList[j].IndexOf(':') + 1);
                    if (!rest.Contains('=')) {
                        AppConfig.commonLogger.log("dynamicform",
                         "Wrong variable spec: " + varList[j] + " (read=" + readName + " and rest=" + rest);
                        break;
                    }
                    String writeName = rest.Substring(0, rest.IndexOf('='));
                    String value     = rest.Substring(rest.IndexOf('=') + 1);
                    // A '$' value copies the text this same group captured, stored under the
                    // entry's full key by the first pass.
                    if (value.StartsWith("$")) value = values[varList[j]];
                    if (test.Groups[j+1].Success) values[writeName] = value;
                }
                // Applies the changer variant. For "Env:dev==Development", "Field.Env" gets "dev"
                // and "Env" gets "Development". Without "==", both keys get the same value.
                if (changerAffects[i].Contains(":"))
                {
                  String CnName = changerAffects[i].Substring(0, changerAffects[i].IndexOf(":"));
                  String chVal  = changerAffects[i].Substring(changerAffects[i].IndexOf(":") + 1);
                  String chValDir = chVal;
                  if (chVal.Contains("=="))
                  {
                    chValDir = chVal.Substring(0, chVal.IndexOf("=="));
                    chVal = chVal.Substring(chVal.IndexOf("==") + 2);
                  }
                  
                  values[CnName] = chVal;
                  values["Field." + CnName] = chValDir;
                }
                AppConfig.commonLogger.log("dynamicform", new LogProvider(() =>
                    { // Lazy logging for efficiency
                      var sb = new System.Text.StringBuilder("Recognition succeeded: { ");
                      for (int j = 0; j < varList.Count; j++)
                      { 
                        sb.Append("[").Append(j).Append("] ");
                        sb.Append(varList[j]).Append(" => ");
                        sb.Append(values[varList[j]]).Append(" / ")
                          .Append(test.Groups[j + 1].Value).Append("; ");
                      }
                      return sb.Append(" }").ToString();
                    }));

                DynamicRecognition ret = new DynamicRecognition() {
                  ConfigReference = this,
                  Values = values
                };
                cache[uri0] = new WeakReference(ret);
                return ret;
            }
        }
        return null;
    }

    /// <summary>
    /// The placeholder name is cut at its first ',' and loses its six-character "Field." prefix.
    /// The name is recorded exactly when `varList` is given, which is also when the returned regex
    /// captures.
    /// </summary>
    private String ExpandFieldTypes(Match m, List<String> varList, CiTable<String> Conf)
    {
        AppConfig.commonLogger.log("dialog-fields-expand", "Expanding " + m.Groups[0].Value + " (" + m.Groups[VarInterpolation.POS_VARNAME].Value + ")");
        String fieldName = m.Groups[VarInterpolation.POS_VARNAME].Value;
        if (fieldName.Contains(',')) fieldName = fieldName.Substring(0, fieldName.IndexOf(','));
        fieldName = fieldName.Substring(6);
        DialogField field = fieldByName(fieldName);
        
        if (varList != null) varList.Add(fieldName);
        // A name that is not a dialog field but has a changer type gets that type's regex.
        if (field == null)
        {
          String typeDef = Conf["Changers.Field." + fieldName + ".Type"];
          if (typeDef != null && typeDef.Length > 0)
            return DialogFieldOther.ToRegex(typeDef, fieldName, Mandatory.Contains(fieldName), varList != null, m);
        }
        AppConfig.commonLogger.log("dialog-fields-expand", "Field[" + fieldName + "]: " + (field == null ? "null" : field.Title));
        // Untyped fallback: "[^&]+" for mandatory fields, "[^&]*" otherwise, wrapped in a
        // capturing or non-capturing group. For example, a mandatory field with a list gives
        // "([^&]+)".
        if (field == null) return (Mandatory.Contains(fieldName) ? 
          (varList == null ? @"(?:[^&]+)" : @"([^&]+)")
          : 
          (varList == null ? @"(?:[^&]*)" : @"([^&]*)")
          );
        else return field.ToRegex(Mandatory.Contains(fieldName), varList != null, m);
    }

    /// <summary>
    /// The first non-empty Restricted key decides, checked in this order: instance per value,
    /// common per value, instance general, common general. Without any such key, creation is
    /// allowed.
    /// </summary>
    private bool CheckCreationAllowed(CiTable<String> Conf, String name, String param)
    {
      if (param != null 
            && Conf[name + ".CreationService." + param + ".Restricted"] != null 
            && Conf[name + ".CreationService." + param + ".Restricted"].Length > 0)
  	    { // Implementing restrictiveCreation / dialogValues keys
           AppConfig.commonLogger.log("config", 
            "Checking whenever " + name + " creation service for " + param +
             " has restriction: " + Conf[name + ".CreationService." + param + ".Restricted"]);
           return DatabaseProviderConfig.IsAllowedForCurrent(
            Conf[name + ".CreationService." + param + ".Restricted"]);
        }
        else if (param != null 
              && Conf["Common.CreationService." + param + ".Restricted"] != null
              && Conf["Common.CreationService." + param + ".Restricted"].Length > 0)
      		{ // Implementing restrictiveCreation / dialogValues keys
             AppConfig.commonLogger.log("config", 
              "Checking whenever common creation service has restriction: " + 
                Conf["Common.CreationService." + param + ".Restricted"]);
             return DatabaseProviderConfig.IsAllowedForCurrent(
              Conf["Common.CreationService." + param + ".Restricted"]);
      	}
      	else if (Conf[name + ".CreationService.Restricted"] != null
               && Conf[name + ".CreationService.Restricted"].Length > 0)
        { // Implementing restrictiveCreation / dialogValues keys
           AppConfig.commonLogger.log("config", 
            "Checking whenever " + name + " creation service has restriction: " + 
              Conf[name + ".CreationService.Restricted"]);
           return DatabaseProviderConfig.IsAllowedForCurrent(
            Conf[name + ".CreationService.Restricted"]);
        }
        else if (Conf["Common.CreationService.Restricted"] != null
              && Conf["Common.CreationService.Restricted"].Length > 0)
    		{ // Implementing restrictiveCreation / dialogValues keys
           AppConfig.commonLogger.log("config", 
            "Checking whenever common creation service has restriction: " + 
              Conf["Common.CreationService.Restricted"]);
           return DatabaseProviderConfig.IsAllowedForCurrent(
            Conf["Common.CreationService.Restricted"]);
    	  }
        else return true;
    }

    public override void Reconfigure(CiTable<String> Conf, String fieldName, String newValue)
    {
      base.Reconfigure(Conf, fieldName, newValue);

      // `newValue` also selects the per-value restriction keys; when creation is disallowed the
      // URL is cleared.
      if (CheckCreationAllowed(Conf, Name, newValue))
        CreationServiceUrl = Reconfigure(Conf, fieldName, newValue, "CreationService.Url");
      else CreationServiceUrl = null;

      ShortInstanceName = Reconfigure(Conf, fieldName, newValue, "ShortInstanceName");
      LongInstanceName = Reconfigure(Conf, fieldName, newValue, "LongInstanceName");

      // A value-specific extra dialog ("Extra_<value>", with '-' turned into '_') is preferred
      // over the generic one. With neither key present, the previous dialog is kept.
      if (Conf[Name + ".creationService.Extra_" + newValue.Replace('-', '_') + ".Title"] != null)
        CreationServiceExtraDialog
         = new DialogConfigDynamicObject(Name + ".creationService.Extra_"
           + newValue.Replace('-', '_'), Conf);
      else if (Conf[Name + ".creationService.Extra.Title"] != null)
        CreationServiceExtraDialog
         = new DialogConfigDynamicObject(Name + ".creationService.Extra", Conf);
    }
  }
}
