/*
 * Builds dialog configurations from a case-insensitive key/value table and shows them as entries
 * in a list form. Each DialogConfig subclass turns itself into one control for the ButtonsForm: a
 * label, a button that opens an OptionsDialog, or a selector for a changer field. The dynamic
 * configs read keys prefixed with their own name, falling back to "Common." keys, to lay out a
 * grid of DialogField objects. They also keep a changers map whose entries hold a current value
 * and a type separated by "###". When a changer field changes, Reconfigure repeats the lookups
 * with value-specific keys, rebuilding URI strings, rows and field settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Text.RegularExpressions;

using static StudioPlugin.TranslationProvider.Database.DatabaseProviderWinFormsUI;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;

namespace StudioPlugin.TranslationProvider.DynamicDialogs
{
  public abstract class DialogConfig
  {
    public string Title { get; set; }
    
    /// <summary>
    /// Each config yields one control for the list form; the form is passed in so click handlers
    /// can store the chosen dialog and the result on it.
    /// </summary>
    public abstract Control DisplayInList(ButtonsForm listForm);
  }
  
  public class DialogConfigLabel : DialogConfig
  {
    public override Control DisplayInList(ButtonsForm listForm)
    {
      return new Label() {Text=Title, TextAlign=ContentAlignment.BottomCenter};
    }
  }
 
  public abstract class DialogConfigButton : DialogConfig
  {
    public abstract OptionsDialog CreateDialog();
 
    public override Control DisplayInList(ButtonsForm listForm)
    {
      Button button = new Button();      
      button.Text = Title;
      // Enforces a minimum width of 250 pixels; a wider default width is left unchanged.
      if (button.Width < 250) button.Width = 250;
      button.Click += delegate(object sender, EventArgs e)
      {
        // The created dialog is assigned to listForm.SelectedDialog before the null check, so even
        // a null result is recorded there before the exception is thrown from the click handler.
        OptionsDialog dialog = listForm.SelectedDialog = CreateDialog();
        if (dialog == null) throw new Exception("Configuration error: cannot build uri for "+Title);
        dialog.DatabaseType = listForm.DatabaseType;
        // The modal result of the options dialog becomes the list form's result, and the list form
        // then closes, so one click ends the whole selection.
        listForm.DialogResult = dialog.ShowDialog(listForm);
        listForm.Close();
      };
      return button;
    }
  }
  
  /// <summary>
  /// Builds its dialog from a fixed URI: the factory derives options from UriString and those
  /// options create the dialog; a malformed UriString throws from the Uri constructor at click
  /// time.
  /// </summary>
  class DialogConfigStandard : DialogConfigButton
  {
    public string UriString { get; set; }
    
    public override OptionsDialog CreateDialog()
    {
      return DatabaseTranslationProviderFactory
        .BuildOptions(new Uri(UriString))
        .CreateDialog();
    }
  }
  
  public abstract class DialogConfigDynamic : DialogConfigButton
  {
    /// <summary>
    /// Maps a changer field name to "value###type"; AddChanger seeds the value "1", Reconfigure
    /// replaces the part before "###", and ChangerValue and ChangerValueLabel read it back.
    /// </summary>
    Dictionary<string, string> changers = new Dictionary<string, string>();
    
    public abstract string UriString { get; protected set; }
    
    /// <summary>
    /// Every setting is read under the prefix name+"."; Mandatory defaults to an empty array, while
    /// NonReeditableFields and NonDefaultReadOnly stay null when their keys are absent.
    /// </summary>
    public DialogConfigDynamic(string name, CiTable<string> Conf)
    {
      Name = name;
      Title = Conf[name+".Title"];
      Mandatory = Conf[name+".Mandatory"] != null ? Conf[name+".Mandatory"].Split(',') : new string[0];
      if (Conf[name+".NonReeditableFields"] != null) NonReeditableFields = Conf[name+".NonReeditableFields"].Split(',');
      if (Conf[name+".NonDefaultReadOnly"] != null) NonDefaultReadOnly = Conf[name+".NonDefaultReadOnly"].Split(',');
      // "true" in any case gives 0, a digits-only string gives that number, and other text or no
      // key at all gives Int32.MaxValue; the dialog's own key wins over Common.AutoResizeLabels.
      // Example: "120" gives 120, "yes" gives Int32.MaxValue.
      if (Conf[name+".AutoResizeLabels"] != null) {
        if (Conf[name+".AutoResizeLabels"].Equals("true", StringComparison.CurrentCultureIgnoreCase)) AutoResizeLabels = 0;
        else if (Regex.IsMatch(Conf[name+".AutoResizeLabels"], @"^\d+$")) AutoResizeLabels = Int32.Parse(Conf[name+".AutoResizeLabels"]);
        else AutoResizeLabels = Int32.MaxValue;
      }
      else if (Conf["Common.AutoResizeLabels"] != null) {
        if (Conf["Common.AutoResizeLabels"].Equals("true", StringComparison.CurrentCultureIgnoreCase)) AutoResizeLabels = 0;
        else if (Regex.IsMatch(Conf["Common.AutoResizeLabels"], @"^\d+$")) AutoResizeLabels = Int32.Parse(Conf["Common.AutoResizeLabels"]);
        else AutoResizeLabels = Int32.MaxValue;
      }
      else AutoResizeLabels = Int32.MaxValue;
      // The value must be a ContentAlignment member name such as "MiddleLeft", or Enum.Parse
      // throws; the default here is MiddleCenter, whereas the constructor taking ready-made lines
      // uses MiddleRight.
      if (Conf[name+".LabelsAlignment"] != null) LabelsAlignment = (ContentAlignment) Enum.Parse(typeof(ContentAlignment), Conf[name+".LabelsAlignment"]);
      else if (Conf["Common.LabelsAlignment"] != null) LabelsAlignment = (ContentAlignment) Enum.Parse(typeof(ContentAlignment), Conf["Common.LabelsAlignment"]);
      else LabelsAlignment = ContentAlignment.MiddleCenter;
      // Failures while building rows are logged and not rethrown, so the config is still
      // constructed, but Lines may be left unset.
      try {
        SetLines(Conf, null);
      } catch (Exception err) {
        AppConfig.commonLogger.log("", err.ToString());
      }
    }
    /// <summary>
    /// Builds the Lines grid in one of two ways. With explicit layout keys, each key starting with
    /// Name+".Dialog.Line" is one row whose value is a comma-separated list of field names; when
    /// newValue is given, rows from keys starting with Name+".Dialog["+newValue+"]" are appended
    /// after them. Without such keys, field names are taken from Name+".Field.X.*" keys and packed
    /// perLine fields per row.
    /// </summary>
    void SetLines(CiTable<string> Conf, string newValue)
    {
      List<string> lineNames = new List<string>(Conf.Keys.Where(k => k.StartsWith(Name+".Dialog.Line", StringComparison.CurrentCultureIgnoreCase)));
      // Rows follow the string sort order of their keys, so "Line10" sorts before "Line2".
      lineNames.Sort();
      if (newValue != null) {
        List<string> closestLines = new List<string>(Conf.Keys.Where(k => k.StartsWith(Name+".Dialog["+newValue+"]", StringComparison.CurrentCultureIgnoreCase)));
        closestLines.Sort();
        lineNames.AddRange(closestLines);
      }
      if (lineNames.Count > 0) {
        Lines = new DialogField[lineNames.Count][];
        for(int i=0; i<lineNames.Count; i++) {
          string[] linefields = Conf[lineNames[i]].Split(',');
          Lines[i] = new DialogField[linefields.Count()];
          for(int j=0; j<linefields.Count(); j++)
            Lines[i][j] = DialogField.FieldByConfig(Name, linefields[j], Conf, this);
        }
      }
      else {
        // Substring(Name.Length+7) skips the name plus ".Field." (7 characters), and the text up
        // to the next dot is the field name, with duplicates removed. Example: Name "Tm" and key
        // "Tm.Field.Lang.Title" give "Lang".
        lineNames = Conf.Keys.Where(k => k.StartsWith(Name+".Field", StringComparison.CurrentCultureIgnoreCase)).Select(k => k.Substring(Name.Length+7)).Select(k => k.Substring(0, k.IndexOf('.'))).Distinct().ToList();
        int perLine = 3;
        try {
          // A missing or non-numeric PerLine value makes Parse throw, and the empty catch keeps
          // the default of 3.
          perLine = Int32.Parse(Conf[Name+".Dialog.PerLine"]);
        } catch {}
        // Example: 7 fields with perLine 3 leave remainder 1, so there are 3 rows of sizes 3, 3
        // and 1; field i goes to row i/3, column i%3, so field 6 lands in row 2, column 0.
        if (lineNames.Count % perLine == 0) {
          Lines = new DialogField[lineNames.Count/perLine][];
          for(int i=0; i<lineNames.Count/perLine; i++)
            Lines[i] = new DialogField[perLine];
        }
        else {
          Lines = new DialogField[lineNames.Count/perLine+1][];
          for(int i=0; i<lineNames.Count/perLine; i++)
            Lines[i] = new DialogField[perLine];
          Lines[lineNames.Count/perLine] = new DialogField[lineNames.Count % perLine];
        }
        for(int i=0; i<lineNames.Count; i++)
          Lines[i/perLine][i%perLine] = DialogField.FieldByConfig(Name, lineNames[i], Conf, this);
      }
    }
      
    /// <summary>
    /// Builds a config from ready-made rows without any configuration table; Name is the title with
    /// spaces turned into underscores.
    /// </summary>
    public DialogConfigDynamic(string title, DialogField[][] lines)
    {
      Name = title.Replace(' ', '_');
      Title = title;
      Lines = lines;
      LabelsAlignment = ContentAlignment.MiddleRight;
    }
    
    public string Name { get; private set; }
    public string[] Mandatory { get; private set; }
    public string[] NonReeditableFields { get; private set; }
    public string[] NonDefaultReadOnly { get; private set; }
    public DialogField[][] Lines { get; private set; }
    public int AutoResizeLabels { get; private set;}
    public ContentAlignment LabelsAlignment { get; private set; }

    /// <summary>
    /// Linear search over every row, comparing field names case-insensitively; returns null when no
    /// field matches.
    /// </summary>
    public DialogField fieldByName(string name)
    {
      foreach(DialogField[] lineFields in Lines)
        foreach(DialogField field in lineFields)
        if (field.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)) return field;
      return null;
    }

    /// <summary>
    /// Called with the changed field's name and its new value. It recomputes UriString from the
    /// "URI" keys, rebuilds Lines including rows specific to newValue, then updates list-service
    /// URLs and enum fields. Fields that are not DialogFieldOnServer fail the cast, and the empty
    /// catch skips them.
    /// </summary>
    public virtual void Reconfigure(CiTable<string> Conf, string fieldName, string newValue)
    {
      AppConfig.commonLogger.log("reconfigure", "Reconfigure["+Name+"] because "+fieldName+" changed to "+newValue);
      UriString = Reconfigure(Conf, fieldName, newValue, "URI");
      SetLines(Conf, newValue);
      foreach(DialogField[] lineFields in Lines)
        foreach(DialogField field in lineFields) {
          try {
            DialogFieldOnServer serverField = (DialogFieldOnServer)field;
            if (serverField is DialogFieldTextHelped) serverField.ListServiceUrl = Reconfigure(Conf, fieldName, newValue, "Field." + field.Name + ".ListService.URL");
            if (serverField is DialogFieldConfigEnum) (serverField as DialogFieldConfigEnum).Reconfigure(fieldName, newValue);
          } catch {}
        }
    }
    
    /// <summary>
    /// First stores newValue as the changer's current value, keeping the "###type" tail. It then
    /// looks up Name+"."+var+"_"+newValue with '-' turned into '_', falling back to Name+"."+var,
    /// and returns null if neither key exists. In the text found, only the variable named
    /// "Field."+fieldName is evaluated with newValue; every other variable is left as written.
    /// Example: var "URI" and newValue "en-US" try the key "X.URI_en_US" first.
    /// </summary>
    protected string Reconfigure(CiTable<string> Conf, string fieldName, string newValue, string var)
    {
      changers[fieldName] = newValue + changers[fieldName].Substring(changers[fieldName].IndexOf("###"));
      string result = Conf[Name+"."+var+"_"+newValue.Replace('-','_')];
      if (result == null) result = Conf[Name+"."+var];
      if (result == null) return result;
      else {
        // The interpolation starts from an empty field table, so only the changed field's value is
        // available during evaluation.
        VarInterpolation vi = new VarInterpolation(AppConfig.commonLogger, new CiTable<string>());
        result = VarInterpolation.Regex_Variables.Replace(result, (Match match) =>
                       {
                           if (match.Groups[VarInterpolation.POS_VARNAME].Value.Equals("Field."+fieldName, StringComparison.CurrentCultureIgnoreCase)) {
                             vi.Fields["Field."+fieldName] = newValue;
                             return vi.Evaluate(match, vi.Fields);
                           }
                           else return match.Value;
                       });
        AppConfig.commonLogger.log("reconfigure-detail", "Reconfigure: "+Name+"."+var+" => "+result);
        return result;
      }
    }
    
    /// <summary>
    /// Registers a changer with the initial value "1" and its type after "###".
    /// </summary>
    internal void AddChanger(DialogFieldChanger changer)
    {
      changers[changer.Name] = "1###"+changer.Type;
    }
    public ICollection<string> Changers {
      get {
        return changers.Keys;
      }
    }
    public string ChangerValue(string name)
    {
      return changers[name].Substring(0, changers[name].IndexOf("###"));
    }
    /// <summary>
    /// If the stored string contains "map:", the text after it is read as "key==label" pairs
    /// separated by '|', and the label of the first pair whose key exactly equals the current value
    /// is returned. Otherwise, or when no key matches, the raw value is returned. Example:
    /// "fr###changer map:en==English|fr==French" yields "French".
    /// </summary>
    public string ChangerValueLabel(string name)
    {
      string val = changers[name].Substring(0, changers[name].IndexOf("###"));
      if (changers[name].Contains("map:")) {
        string[] values = changers[name].Substring(changers[name].IndexOf("map:")+4).Split('|');
        foreach(string value in values) if (val.Equals(value.Substring(0, value.IndexOf("==")))) return value.Substring(value.IndexOf("==")+2);
      }
      return val;
    }
  }
  
  /// <summary>
  /// Dynamic config tied to a URI. It checks that the protocol behind its scheme is installed,
  /// reads instance names and creation-service settings, and recognizes existing URIs through its
  /// recognizer expressions.
  /// </summary>
  public class DialogConfigDynamicInstance : DialogConfigDynamic
  {
    string _uriString;
    RecognizerExpression[] recognizerExpressions;

    public DialogConfigDynamicInstance(string name, CiTable<string> Conf) : base(name, Conf)
    {
      _uriString = Conf[name+".URI"];
      recognizerExpressions = RecognizerExpression.buildRecognizerExpressions(Conf, this);
      // The scheme is the text before the first ':' in UriString, which must therefore contain
      // ':'. If that scheme is listed for the direct or odbc protocol and the matching provider is
      // not installed, construction throws.
      if (!Database.Direct.NpgsqlTranslationOptions.IsInstalled
        && DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(UriString.Substring(0, UriString.IndexOf(':')))) 
        throw new Exception("Protocol Npgsql is not installed");
      if (!Database.Direct.OdbcOptions.IsInstalled
        && DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(UriString.Substring(0, UriString.IndexOf(':')))) 
        throw new Exception("Protocol Odbc is not installed");
      ShortInstanceName = Conf[name+".ShortInstanceName"];
      LongInstanceName = Conf[name+".LongInstanceName"];
      // The generic InstanceName key is a separate fallback for each of the two names.
      if (ShortInstanceName == null) ShortInstanceName = Conf[name+".InstanceName"];
      if (LongInstanceName == null) LongInstanceName = Conf[name+".InstanceName"];
      // The creation-service settings are read only when CheckCreationAllowed permits it;
      // otherwise they stay null.
      if (CheckCreationAllowed(Conf, name, null)) {
        AppConfig.commonLogger.log("config", "No restriction, creating creation service URL");
        CreationServiceUrl = Conf[name+".CreationService.Url"];
        CreationServiceExpect = Conf[name+".CreationService.Expect"];
        CreationServiceAuth = Conf[name+".CreationService.Auth"];
        // The extra dialog is built only when its Title key exists and is non-empty; it reads its
        // own settings under name+".CreationService.Extra".
        if (Conf[name+".creationService.Extra.Title"] != null && Conf[name+".creationService.Extra.Title"].Length>0) CreationServiceExtraDialog = new DialogConfigDynamicObject(name+".CreationService.Extra", Conf);
      }
    }

    public override string UriString { 
      get { return _uriString; }
      protected set { _uriString = value; }
    }
    public string ShortInstanceName { get; private set; }
    public string LongInstanceName { get; private set; }
    public string CreationServiceUrl { get; private set; }
    public string CreationServiceAuth { get; private set; }
    public string CreationServiceExpect { get; private set; }
    public DialogConfigDynamicObject CreationServiceExtraDialog { get; private set; }
    
    public override OptionsDialog CreateDialog()
    {
      return new DynamicOptionsForm(this);
    }
    
    /// <summary>
    /// Tries, in array order, each recognizer whose proto equals the URI scheme, compared
    /// case-insensitively. The first one that returns values wins: its result is cached under the
    /// URI and returned. Returns null when none matches.
    /// </summary>
    public DynamicRecognition check(Uri uri0)
    {
      AppConfig.commonLogger.log("recognizer-action", "Check: Comparing " + uri0 + " with mem type " + Name);
      for(int i=0; i<recognizerExpressions.Length; i++) {
        if (!uri0.Scheme.Equals(recognizerExpressions[i].proto, StringComparison.CurrentCultureIgnoreCase)) 
          continue;
        AppConfig.commonLogger.log("recognizer-action-detail", "Expression " + recognizerExpressions[i]);
        CiTable<string> values = recognizerExpressions[i].Recognize(uri0);
        if (values != null) {
          // The log message is built by a lambda handed to LogProvider rather than formatted here.
          AppConfig.commonLogger.log("recognizer-action", new LogProvider(() => {
                                               StringBuilder buf = new StringBuilder("Recognition succeeded: { ");
                                               foreach(KeyValuePair<String, String> kv in values) {
                                                 buf.Append(kv.Key).Append(" => ").Append(kv.Value).Append(" ; ");
                                               }
                                               return buf.Append(" }").ToString();
                                             }));
          DynamicRecognition result = new DynamicRecognition {
            ConfigReference = this,
            Values = values
          };
          // The cache holds only a weak reference, so the recognition can be collected once
          // nothing else refers to it.
          DynamicRecognition.cache[uri0] = new WeakReference(result);
          return result;
        }
      }
      return null;
    }

    /// <summary>
    /// Turns a matched variable in a recognizer pattern into a regex fragment. Text after the first
    /// comma in the variable name is dropped. "Auto.DatabaseType" becomes "(T[MB])"; other names
    /// lose their first 6 characters (the "Field." prefix) and map to the field's own regex, a
    /// changer type's regex, or a generic fallback. When varList is given, the name is recorded and
    /// the fragment captures; otherwise groups are non-capturing. Example: "Field.Lang,x" gives
    /// "Lang".
    /// </summary>
    internal string ExpandFieldTypes(Match m, List<string> varList, CiTable<string> Conf)
    {
      AppConfig.commonLogger.log("dialog-fields-expand", "Expanding "+m.Groups[0].Value+" ("+m.Groups[VarInterpolation.POS_VARNAME].Value+")");
      string fieldName = m.Groups[VarInterpolation.POS_VARNAME].Value;
      if (fieldName.Contains(',')) fieldName = fieldName.Substring(0, fieldName.IndexOf(','));
      if (fieldName.Equals("Auto.DatabaseType", StringComparison.CurrentCultureIgnoreCase)) {
        if (varList != null) varList.Add(fieldName);
        return "(T[MB])";
      }
      else {
        fieldName = fieldName.Substring(6);
        DialogField field = fieldByName(fieldName);
        if (varList != null) varList.Add(fieldName);
        AppConfig.commonLogger.log("dialog-fields-expand", "Field["+fieldName+"]: "+(field == null ? "null" : field.Title));
        if (field == null) {
          string changerType = Conf["Changers.Field."+fieldName+".Type"];
          AppConfig.commonLogger.log("dialog-fields-expand", "Changer["+fieldName+"]: "+changerType);
          if (changerType != null && changerType.Length>0) return DialogFieldOther.ToRegex(changerType, fieldName, Mandatory.Contains(fieldName), varList != null, m);
        }
        // The fallback accepts any run of characters other than '&', at least one when the field
        // is mandatory; an optional field with capture gives "([^&]*)".
        if (field == null) return Mandatory.Contains(fieldName) ? ( (varList==null) ? "(?:[^&]+)" : "([^&]+)" ) : ( (varList ==null) ? "(?:[^&]*)" : "([^&]*)" );
        else return field.ToRegex(Mandatory.Contains(fieldName), varList != null, m);
      }
    }
    
    /// <summary>
    /// The first non-empty restriction found is passed to IsAllowedForCurrent, in this order: the
    /// dialog's restriction for param, the Common restriction for param, the dialog's general
    /// restriction, then the Common general restriction. With no restriction at all, creation is
    /// allowed. A null param skips the first two checks.
    /// </summary>
    bool CheckCreationAllowed(CiTable<string> Conf, string name, string param)
    {
      if (param != null && Conf[name+".CreationService."+param+".Restricted"] != null && Conf[name+".CreationService."+param+".Restricted"].Length>0) {
        AppConfig.commonLogger.log("config", "Checking whenever "+name+" creation service for "+param+" has restriction: "+Conf[name+".CreationService."+param+".Restricted"]);
        return DatabaseProviderConfig.IsAllowedForCurrent(Conf[name+".CreationService."+param+".Restricted"]);
      }
      else if (param != null && Conf["Common.CreationService."+param+".Restricted"] != null && Conf["Common.CreationService."+param+".Restricted"].Length>0) {
        AppConfig.commonLogger.log("config", "Checking whenever common creation service has restriction: "+Conf["Common.CreationService."+param+".Restricted"]);
        return DatabaseProviderConfig.IsAllowedForCurrent(Conf["Common.CreationService."+param+".Restricted"]);
      }
      else if (Conf[name+".CreationService.Restricted"] != null && Conf[name+".CreationService.Restricted"].Length>0) {
        AppConfig.commonLogger.log("config", "Checking whenever "+name+" creation service has restriction: "+Conf[name+".CreationService.Restricted"]);
        return DatabaseProviderConfig.IsAllowedForCurrent(Conf[name+".CreationService.Restricted"]);
      }
      else if (Conf["Common.CreationService.Restricted"] != null && Conf["Common.CreationService.Restricted"].Length>0) {
        AppConfig.commonLogger.log("config", "Checking whenever common creation service has restriction: "+Conf["Common.CreationService.Restricted"]);
        return DatabaseProviderConfig.IsAllowedForCurrent(Conf["Common.CreationService.Restricted"]);
      }
      else return true;
    }
    
    /// <summary>
    /// After the base pass, recomputes the creation URL (null when creation is restricted for
    /// newValue), the instance names and the extra dialog. The instance names become null when
    /// neither the value-specific key nor the plain key exists.
    /// </summary>
    public override void Reconfigure(CiTable<string> Conf, string fieldName, string newValue)
    {
      base.Reconfigure(Conf, fieldName, newValue);
      if (CheckCreationAllowed(Conf, Name, newValue)) CreationServiceUrl = Reconfigure(Conf, fieldName, newValue, "CreationService.Url");
      else CreationServiceUrl = null;
      ShortInstanceName = Reconfigure(Conf, fieldName, newValue, "ShortInstanceName");
      LongInstanceName = Reconfigure(Conf, fieldName, newValue, "LongInstanceName");
      // The value-specific extra dialog is tried first, then the generic one; if neither Title key
      // exists, the previous CreationServiceExtraDialog is kept.
      if (Conf[Name+".creationService.Extra_"+newValue.Replace('-','_')+".Title"] != null) CreationServiceExtraDialog = new DialogConfigDynamicObject(Name+".creationService.Extra_"+newValue.Replace('-','_'), Conf);
      else if (Conf[Name+".creationService.Extra.Title"] != null) CreationServiceExtraDialog = new DialogConfigDynamicObject(Name+".creationService.Extra", Conf);
    }
  }
  
  public class DialogConfigDynamicInstanceDefault : DialogConfigDynamicInstance
  {
    public DialogConfigDynamicInstanceDefault(string name, CiTable<string> Conf) : base(name, Conf)
    {
    }
    public override OptionsDialog CreateDialog()
    {
      return new DynamicOptionsFormDefault(this);
    }
  }

  /// <summary>
  /// Dynamic config without a URI that opens a DynamicObjectForm and can compare edited values
  /// against expected expressions.
  /// </summary>
  public class DialogConfigDynamicObject : DialogConfigDynamic
  {
    // fields that must be compared to give better after-edit feedback
    CiTable<string> EqFields = new CiTable<string>();
    public DialogConfigDynamicObject(string name, CiTable<string> Conf) : base(name, Conf)
    {
      // For each field, any key ending with ".Field.<name>.CheckEqual" sets its expression,
      // whatever dialog prefix the key has; when several keys match, the last one enumerated wins.
      foreach(DialogField[] lineFields in Lines)
        foreach(DialogField field in lineFields) {
          foreach(string key in Conf.Keys) 
            if (key.EndsWith(".Field."+field.Name+".CheckEqual", StringComparison.CurrentCultureIgnoreCase))
              EqFields[field.Name] = Conf[key];
        }
    }
    public DialogConfigDynamicObject(string title, DialogField[][] lines) : base(title, lines)
    {
    }
    /// <summary>
    /// UriString is always null, and assignments are ignored, so Reconfigure leaves it null.
    /// </summary>
    public override string UriString { 
      get { return null; }
      protected set {}
    }
    public override OptionsDialog CreateDialog()
    {
      return new DynamicObjectForm(this);
    }
    /// <summary>
    /// Interpolates each CheckEqual expression against cmpValues and compares the result,
    /// case-sensitively, with thisValues["Field."+name]. Fields that differ are returned, mapped to
    /// their expression, and an empty result means every checked field matched.
    /// </summary>
    public CiTable<string> CheckCompareValues(CiTable<string> thisValues, CiTable<string> cmpValues)
    {
      CiTable<string> results = new CiTable<string>();
      VarInterpolation vi = new VarInterpolation(AppConfig.commonLogger, cmpValues);
      foreach(string field in EqFields.Keys) {
        string comparedValue = vi.Vars_Interpolation(EqFields[field], cmpValues, null);
        if (!thisValues["Field."+field].Equals(comparedValue)) {
          AppConfig.commonLogger.log("", "Compare "+field+" => "+thisValues["Field."+field]+" / "+comparedValue);
          results[field] = EqFields[field];
        }
      }
      return results;
    }
  }
  
  /// <summary>
  /// Shows a changer field directly in the list as a three-column panel: a label, a selector set to
  /// the field's default value, and the field's helper button.
  /// </summary>
  class DialogConfigChanger : DialogConfig
  {
    DialogFieldChanger field;
    public DialogConfigChanger(DialogFieldChanger field)
    {
      this.field = field;
    }
    public override Control DisplayInList(ButtonsForm listForm)
    {
      TableLayoutPanel panel = new TableLayoutPanel() {
        AutoSize=true, 
        AutoSizeMode=AutoSizeMode.GrowAndShrink, 
        RowCount=1, ColumnCount=3};
      panel.Controls.Add(new Label() {AutoSize=true, Text=field.Title+":", Dock=DockStyle.Fill});
      // The selector is used as a ComboBox, and the same control is passed to Helper.
      ComboBox box = field.BuildSelector(field.DefaultVal) as ComboBox;
      panel.Controls.Add(box);
      // Helper gets no dialog and enabled set to false; the base Helper returns no button.
      panel.Controls.Add(field.Helper(null, box, false));
      return panel;
    }
    internal DialogFieldChanger AsField {
      get { return field; }
    }
  }
  
  public abstract class DialogField
  {
    /// <summary>
    /// Each attribute is looked up under dialogName+".Field."+fieldName first, then under
    /// "Common.Field."+fieldName. The Title is interpolated when it contains '$' and falls back to
    /// Name. Title and Tooltip fall back only when null, while Default and EnabledIf also fall back
    /// when empty.
    /// </summary>
    public DialogField(string dialogName, string fieldName, CiTable<string> Conf)
    {
      Name = fieldName;
      Title = Conf[dialogName+".Field."+fieldName+".Title"];
      if (Title == null) Title = Conf["Common.Field."+fieldName+".Title"];
      if (Title != null) {
        if (Title.Contains("$"))
          Title = AppConfig.commonInterpolation.Vars_Interpolation(Title, Conf);
      }
      if (Title == null) Title = Name;
      Tooltip = Conf[dialogName+".Field."+fieldName+".Tooltip"];
      if (Tooltip == null) Tooltip = Conf["Common.Field."+fieldName+".Tooltip"];
      DefaultExpr = Conf[dialogName+".Field."+fieldName+".Default"];
      if (DefaultExpr == null || DefaultExpr.Length==0) DefaultExpr = Conf["Common.Field."+fieldName+".Default"];
      EnabledIf = Conf[dialogName+".Field."+fieldName+".EnabledIf"];
      if (EnabledIf == null || EnabledIf.Length == 0) EnabledIf = Conf["Common.Field."+fieldName+".EnabledIf"];
    }
    
    public DialogField(string title)
    {
      Title = title;
      Name = title.Replace(' ', '_');
    }
    
    /// <summary>
    /// Resolves the type from the dialog key, then the Common key, then expands it through a
    /// "Common.Type."+type alias and interpolates it. The ListService URL and Display settings are
    /// resolved with the same prefix order. Types starting with "bool" give DialogFieldBool with
    /// the space-separated type words. With a list service, "list:" or "map:" types give
    /// DialogFieldConfigEnum and other types give DialogFieldTextHelped. Types starting with
    /// "changer" give DialogFieldChanger, and anything else gives DialogFieldOther.
    /// </summary>
    public static DialogField FieldByConfig(string dialogName, string fieldName, CiTable<string> Conf, DialogConfigDynamic dconf)
    {
      string type = Conf[dialogName+".Field."+fieldName+".Type"];
      if (type == null) type = Conf["Common.Field."+fieldName+".Type"];
      if (type != null) // expand type if simple
        if (Conf["Common.Type."+type] != null) type = Conf["Common.Type."+type];
      if (type != null) {
        if (type.Contains("$"))
          type = AppConfig.commonInterpolation.Vars_Interpolation(type, Conf);
      }
      else {
        // An empty type selects DialogFieldTextHelped when a list-service URL is configured, and
        // DialogFieldOther otherwise.
        type = ""; // means null :)
      }
      string ListServiceUrl = Conf[dialogName+".Field."+fieldName+".ListService.Url"];
      if (ListServiceUrl == null || ListServiceUrl.Length==0) ListServiceUrl = Conf["Common.Field."+fieldName+".ListService.Url"];

      string display = Conf[dialogName+".Field."+fieldName+".Display"];
      if (display == null) display = Conf["Common.Field."+fieldName+".Display"];
      // The per-type Display default is looked up with the type after alias expansion and
      // interpolation.
      if (display == null) if (Conf["Common.Type."+type+".Display"] != null) display = Conf["Common.Type."+type+".Display"];
      
      if (type.StartsWith("bool")) return new DialogFieldBool(dialogName, fieldName, Conf, dconf, type.Split(' '));
      
      if (ListServiceUrl != null && ListServiceUrl.Length > 0) {
        if (type.StartsWith("list:") || type.StartsWith("map:"))
          return new DialogFieldConfigEnum(dialogName, fieldName, Conf, type);
        else
          return new DialogFieldTextHelped(dialogName, fieldName, Conf, type, display);
      }
      else if (type.StartsWith("changer"))
        return new DialogFieldChanger(dialogName,
                                      fieldName,
                                      Conf,
                                      new DialogConfigDynamic[] {dconf},
                                      type);
        
      else
        return new DialogFieldOther(dialogName, fieldName, Conf, type, display);
    }
    
    public string Name { get; private set; }
    public string Title { get; private set; }
    public string DefaultExpr { get; protected set; }
    public string Tooltip { get; private set; }
    public string EnabledIf { get; private set; }
    public abstract bool NeedsLabel { get; }
    
    public virtual Button Helper(DynamicForm dialog, Control box, bool enabled) { return null; }
    /// <summary>
    /// Returns the regex fragment for this field; mandatory requires a non-empty value, capture
    /// selects a capturing group, and m is the matched variable.
    /// </summary>
    public abstract string ToRegex(bool mandatory, bool capture, Match m);
    public abstract Control BuildSelector(string value);
  }
}
