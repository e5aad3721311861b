/////////////////////////////////////////////////////////////////////////////
// VarInterpolation v1.0.3
// tools to perform variables interpolation and/or interpretation of strings
// recognizes expressions like "${varName}" or "varName" or "${var1, var2,'text alone'}
// ${varName|separators|N} : consider varName as a string split by one of the separator
// characters and return the Nth item (N can be negative to indicates an item relative to the end)
// ${varName:N}      = N first characters of varName value
//        :+N or -N  = N first or last characters of varName value
//         [+M-]N    = offset N characters, postive from front, negative from the end
// ${varName:N..P}   = from N up to P value
// ${varName:M,N}    = from M to M+N value
// ${expression!fs45:U1LU1L}   => format; f = double, precision = 45; s = string, option = (U1L)² = upper initial, then lower case on everything...
// typical usage in ebay titles :
// ${Product.Description.enGB.Title!s:20}, ${Brand!s:40}, ${Colour|,-1!s:30}, ${Size|,-1!s:30}, ${MPN|,-1!s:6}
/////////////////////////////////////////////////////////////////////////////

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using Sdl.Core.Globalization;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.ProjectAutomation.Core;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.LanguagePlatform.Core.Tokenization;

namespace StudioPlugin.TranslationProvider.Common
{
  public partial class VarInterpolation
  {
    /// <summary>
    /// Resolves a built-in variable name to a string by testing its prefix against each family in
    /// turn: current file, current segment, project languages, project paths, application mode,
    /// temp paths, date, environment, Trados assembly versions and INI definitions. It returns null
    /// when no family recognises the name, which lets Evaluate fall back to field definitions. Some
    /// families return "" instead when their object is unavailable, and callers treat an empty
    /// string as a found value.
    /// </summary>
    public static string GetStandardVariable(string name, ILogger logger)
    {
      // 1 - CURRENT FILE = .Src .Ori
      if (name.StartsWith("CurrentFile.", StringComparison.CurrentCultureIgnoreCase))
      {
        // The current file is read from the shared TranslationProviderAutoSuggest instance, not
        // from the editor controller.
        ProjectFile file = TranslationProviderAutoSuggest.INSTANCE.CurrentFile;
        if (file == null)
        {
          logger.log("var-errors", "Get " + name + ": Current file is null");
          return null;
        }
        // ".Ori" is resolved by stripping it, recursing, then dropping ".sdlxliff". For example
        // "CurrentFile.Ori.Name" becomes "CurrentFile.Name", and a file named
        // "report.docx.sdlxliff" yields "report.docx".
        if (name.Contains(".Ori"))
        {
          String ori = GetStandardVariable(name.Replace(".Ori", ""), logger);
          return ori.Replace(".sdlxliff", "");
        }
        // ".Src" swaps to the project file's source-language counterpart before the suffix is
        // read, so "CurrentFile.Src.Path" gives the source file's local path.
        if (name.Contains(".Src"))
          file = file.SourceFile;
        // Suffixes are tested in the order Path, Folder, Name, Id, and a CurrentFile name matching
        // none of them falls through to the later families. Unlike the others, the Id test is
        // case-sensitive.
        if (name.EndsWith("Path", StringComparison.CurrentCultureIgnoreCase))
          return file.LocalFilePath;
        if (name.EndsWith("Folder", StringComparison.CurrentCultureIgnoreCase))
          return file.Folder;
        if (name.EndsWith("Name", StringComparison.CurrentCultureIgnoreCase))
          return file.Name;
        if (name.EndsWith("Id"))
          return file.Id.ToString();

      }
      // 2 - CURRENT SEGMENT
      if (name.StartsWith("CurrentSegment.", StringComparison.CurrentCultureIgnoreCase))
      {
        // The segment pair also comes from the shared auto-suggest instance.
        ISegmentPair pair = TranslationProviderAutoSuggest.INSTANCE.CurrentSegment;
        if (pair == null)
        {
          logger.log("var-errors", "Get " + name + ": Current segment pair is null");
          return null;
        }
        // Source and target ids are the segments' unique ids. "Properties.IdStr" returns the raw
        // string held in the segment id, while "Properties.Id" returns the id object's ToString
        // form.
        if (name.EndsWith("Source.Id", StringComparison.CurrentCultureIgnoreCase))
          return pair.Source.UniqueId.ToString();
        if (name.EndsWith("Target.Id", StringComparison.CurrentCultureIgnoreCase))
          return pair.Target.UniqueId.ToString();
        if (name.EndsWith("Properties.Id", StringComparison.CurrentCultureIgnoreCase))
          return pair.Properties.Id.ToString();
        if (name.EndsWith("Properties.IdStr", StringComparison.CurrentCultureIgnoreCase))
          return pair.Properties.Id.Id;

      }
      // 3 - CURRENT project SOURCE/TARGET LANGUAGE
      if (name.IndexOf("CurrentProject.Lang.", StringComparison.CurrentCultureIgnoreCase) >= 0)
      {
        // The project is chosen by prefix: "ProjectsView." uses the project selected in the
        // Projects view, "EditorView." the project of the active editor document (null when none
        // is open), and a bare "CurrentProject." retries with each prefix.
        IProject project = null;
        if (name.StartsWith("ProjectsView.", StringComparison.CurrentCultureIgnoreCase))
          project = Sdl.Desktop.IntegrationApi.ApplicationHost<
              Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application
              .GetController<ProjectsController>().CurrentProject;
        else
          if (name.StartsWith("EditorView.", StringComparison.CurrentCultureIgnoreCase))
            project = Sdl.Desktop.IntegrationApi.ApplicationHost<
              Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application
              .GetController<EditorController>().ActiveDocument?.Project;
          else if (name.StartsWith("CurrentProject.", StringComparison.CurrentCultureIgnoreCase))
          {
            // The editor view wins. "CurrentProject.Lang.Src.iso2" is first tried as
            // "EditorView.CurrentProject.Lang.Src.iso2", and only a null or empty answer moves on
            // to the Projects view.
            String val = GetStandardVariable("EditorView." + name, logger);
            if (val != null && val.Length > 0)
              return val;
            else
              return GetStandardVariable("ProjectsView." + name, logger);
          }

        Language lang = null;
        // The index must be greater than zero, so "Src" or "Tra" must appear after the start of
        // the name. When both appear, the target language overwrites the source one. Only the
        // first language file of each list is used, and any exception, such as a null project or
        // an empty list, is swallowed and leaves lang null.
        if (name.IndexOf("Src", StringComparison.CurrentCultureIgnoreCase) > 0)
          try
          {
            lang = project.GetSourceLanguageFiles()[0].Language;
          }
          catch {
          }
        if (name.IndexOf("Tra", StringComparison.CurrentCultureIgnoreCase) > 0)
          try
          {
            lang = project.GetTargetLanguageFiles()[0].Language;
          }
          catch { }
        // An unresolved language returns "" rather than null, so Evaluate treats it as found and
        // stops trying other comma-separated names.
        if (lang == null)
          return "";
        // These suffix tests are case-sensitive and the ISO codes are lower-cased, so a French
        // culture gives "fr" and "fra".
        if (name.EndsWith(".iso2"))
          return lang.CultureInfo.TwoLetterISOLanguageName.ToLower();
        if (name.EndsWith(".iso3"))
          return lang.CultureInfo.ThreeLetterISOLanguageName.ToLower();
      }
       // 4 - CURRENT project INFOS
      else
        if (name.IndexOf("CurrentProject.", StringComparison.CurrentCultureIgnoreCase) >= 0)
      {
        // The path families mirror the language ones, with one addition: "Suggest." reads the
        // project directory held by the auto-suggest provider.
        String path = null;
        // Any failure, such as no active document in the editor, is caught here. The path stays
        // null and the name resolves to "".
        try
        {
          if (name.StartsWith("Suggest.", StringComparison.CurrentCultureIgnoreCase))
            path = TranslationProviderAutoSuggest.INSTANCE.ProjectDir;
          else
            if (name.StartsWith("ProjectsView.", StringComparison.CurrentCultureIgnoreCase))
              path = Sdl.Desktop.IntegrationApi.ApplicationHost<
              Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application
              .GetController<ProjectsController>().CurrentProject.FilePath;
            else
              if (name.StartsWith("EditorView.", StringComparison.CurrentCultureIgnoreCase))
                path = Sdl.Desktop.IntegrationApi.ApplicationHost<
                  Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application
                  .GetController<EditorController>().ActiveDocument.Project.FilePath;
              else if (name.StartsWith("CurrentProject.", StringComparison.CurrentCultureIgnoreCase))
              {
                // A bare "CurrentProject." name tries the editor, then the auto-suggest provider,
                // then the Projects view. It returns the first non-empty path, or "" if all of
                // them fail.
                path = GetStandardVariable("EditorView." + name, logger);
                if ((path != null) && path.Length > 0)
                  return path;
                path = GetStandardVariable("Suggest." + name, logger);
                if ((path != null) && path.Length > 0)
                  return path;
                path = GetStandardVariable("ProjectsView." + name, logger);
                if ((path != null) && path.Length > 0)
                  return path;
                return "";
              }

        }
        catch
        {

        }
        if (path == null)
        {
          logger.log("var-errors", "Get " + name + ": Current project is null");
          return "";
        }
        // ".file" returns the whole path, and every other suffix works on the path with its
        // extension removed. For "C:\Work\Demo\Demo.sdlproj", ".path" gives "C:\Work\Demo",
        // ".name" gives "Demo", and ".dirName" gives the containing folder's own name, "Demo".
        if (name.EndsWith(".file", StringComparison.CurrentCultureIgnoreCase))
          return path;
        path = path.Substring(0, path.LastIndexOf('.'));
        if (name.EndsWith(".path", StringComparison.CurrentCultureIgnoreCase))
          return path.Substring(0, path.LastIndexOf("\\"));
        if (name.EndsWith(".name", StringComparison.CurrentCultureIgnoreCase))
          return path.Substring(path.LastIndexOf("\\") + 1);
        if (name.EndsWith(".dirName", StringComparison.CurrentCultureIgnoreCase))
        {
          path = path.Substring(0, path.LastIndexOf("\\"));
          // When the folder path has no further backslash, such as a bare drive, it is returned
          // whole.
          if (!path.Contains("\\"))
            return path;
          return path.Substring(path.LastIndexOf("\\") + 1);
        }
      }
      // GLOBAL - WORKING MODE GUI/SERVICE
      else if (name.StartsWith("Application.Mode", StringComparison.CurrentCultureIgnoreCase))
      {
        // GUI versus service mode is decided only by whether an EditorController can be obtained.
        return Sdl.Desktop.IntegrationApi.ApplicationHost<
            Sdl.TranslationStudioAutomation.IntegrationApi.Internal.SdlTradosStudioApplication>.Application
            .GetController<EditorController>() == null ? "Service" : "GUI";
      }

      // TEMP
      if (name.StartsWith("Temp", StringComparison.CurrentCultureIgnoreCase))
      {
        // Temp names need an exact match, ignoring case.
        if (name.Equals("Temp.UserDir", StringComparison.CurrentCultureIgnoreCase))
          return System.IO.Path.GetTempPath();
        // GetTempFileName creates an empty file on disk, so each lookup of this name leaves a new
        // file behind.
        if (name.Equals("Temp.NewFile", StringComparison.CurrentCultureIgnoreCase))
          return System.IO.Path.GetTempFileName();
        if (name.Equals("Temp.NewDir", StringComparison.CurrentCultureIgnoreCase))
        {
          // A unique directory is made by reserving a temp file name, deleting that file and
          // creating a directory at the same path.
          String f = System.IO.Path.GetTempFileName();
          System.IO.File.Delete(f);
          System.IO.Directory.CreateDirectory(f);
          return f;
        }
        if (name.Equals("Temp.RandFile.Name", StringComparison.CurrentCultureIgnoreCase))
          return System.IO.Path.GetRandomFileName();

      }

      // DATE
      if (name.StartsWith("DateTime."))
      {
        // The text after "DateTime." (9 characters) is a .NET date format, so
        // "DateTime.yyyy-MM-dd" gives the current local date in that form. This prefix check is
        // case-sensitive.
        return DateTime.Now.ToString(name.Substring(9));

      }
      // ENVIRONMENT = .UserName .UserDomainName .MachineName .HostName(Env.MachineName) .IP(IP4 ou IP6)
      //  .Var.<VarRegistryName> .Var.User.<UserVarRegistryName> .Var.Machine.<MachineVarRegistryName> 
      //      .Var.Process.<ProcessVarRegistryName>
      if (name.StartsWith("Environment", StringComparison.CurrentCultureIgnoreCase))
      {
        if (name.Equals("Environment.UserName", StringComparison.CurrentCultureIgnoreCase))
          return Environment.UserName;
        if (name.Equals("Environment.UserDomainName", StringComparison.CurrentCultureIgnoreCase))
          return Environment.UserDomainName;
        if (name.Equals("Environment.MachineName", StringComparison.CurrentCultureIgnoreCase))
          return Environment.MachineName;
        if (name.Equals("Environment.HostName", StringComparison.CurrentCultureIgnoreCase))
          return System.Net.Dns.GetHostName();
        // This is a case-sensitive exact match. It returns the first address the DNS lookup lists
        // for this host, which may be IPv4 or IPv6.
        if (name.Equals("Environment.IP"))
          return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();
        // The User, Machine and Process scopes are tested before the generic "Environment.Var."
        // form. The offsets 21, 24, 24 and 16 equal each prefix's length plus its trailing dot, so
        // "Environment.Var.User.TEMP" reads TEMP from the user scope.
        if (name.StartsWith("Environment.Var.User", StringComparison.CurrentCultureIgnoreCase))
          return Environment.GetEnvironmentVariable(name.Substring(21),
             EnvironmentVariableTarget.User);
        if (name.StartsWith("Environment.Var.Machine", StringComparison.CurrentCultureIgnoreCase))
          return Environment.GetEnvironmentVariable(name.Substring(24),
             EnvironmentVariableTarget.Machine);
        if (name.StartsWith("Environment.Var.Process", StringComparison.CurrentCultureIgnoreCase))
          return Environment.GetEnvironmentVariable(name.Substring(24),
             EnvironmentVariableTarget.Process);
        // The generic form reads the variable without naming a scope.
        if (name.StartsWith("Environment.Var.", StringComparison.CurrentCultureIgnoreCase))
          return Environment.GetEnvironmentVariable(name.Substring(16));
        if (name.StartsWith("Environment.Process.Id", StringComparison.CurrentCultureIgnoreCase))
          return System.Diagnostics.Process.GetCurrentProcess().Id + "";
      }
      // TOOLS
      if (name.StartsWith("Trados.", StringComparison.CurrentCultureIgnoreCase))
      {
        // Each of these returns the assembly version of the library that defines the named type.
        if (name.EndsWith("TranslationMemoryAPI.Version", StringComparison.CurrentCultureIgnoreCase))
          return typeof(FieldDefinitions).Assembly.GetName().Version.ToString();
        if (name.EndsWith("GlobalizationAPI.Version", StringComparison.CurrentCultureIgnoreCase))
          return typeof(Language).Assembly.GetName().Version.ToString();
        if (name.EndsWith("Studio.Version", StringComparison.CurrentCultureIgnoreCase))
          return typeof(SdlTradosStudio).Assembly.GetName().Version.ToString();
        if (name.EndsWith("ProjectAPI.Version", StringComparison.CurrentCultureIgnoreCase))
          return typeof(IProject).Assembly.GetName().Version.ToString();
        if (name.EndsWith("FileTypesAPI.Version", StringComparison.CurrentCultureIgnoreCase))
          return typeof(ISegmentPair).Assembly.GetName().Version.ToString();
      }
      // INTERPOLATION FROM FIELDS (.INI FILE) DEFINITIONS SECTION
      if (name.StartsWith("Definition.", StringComparison.CurrentCultureIgnoreCase))
      {
        // "Definition.Foo" interpolates key Foo from the Definitions section of the common INI
        // file. The property and field maps passed are empty, so only built-in variables can
        // resolve inside it.
        return Vars_Interpolation(AppConfig.COMMON_INI_FILE["Definitions"][name.Substring(11)],
            new CiTable<String>(),
            new CiTable<String>(), AppConfig.commonLogger, null);
      }
      // UNKNOWN
      return null;
    }

    /// <summary>
    /// Interpolates a variable expression.
    /// </summary>
    /// <param name="expression">The expression to interpolate. This params can contain one or several
    /// variable expressions. In other words it can be a composite of static text and variable expressions.
    /// A plain string with no $ symbol will be directly returned as is.</param>
    /// <param name="propMap">The properties map. It may be used to resolve variables from Trados TranslationProvider
    /// plugin. It is used for $preceding and $following expressions, and also a a source of variables preset by
    /// the call. (else the variable will be looked up in upper scopes).</param>
    /// <param name="fieldsSpec">Can be null. The 'vector' (cf. Tables4J INI reader AbstractCiTable) from ini file.</param>
    /// <param name="logger">Where verbose output will be done.</param>
    /// <returns>The interpolated string.</returns>
    public static String Vars_Interpolation(String expression, CiTable<String> propMap, CiTable<String> fieldsSpec, ILogger logger, HashSet<String> variables = null)
    {
      // Null yields "", and text without '$' is returned untouched, so plain values skip the
      // regex.
      if (expression == null)
        return "";
      if (!expression.Contains("$"))
        return expression;
      Func<String, String> groupFilter = null;
      // Text after the first "~~" is a sed-like filter "s/pattern/replacement/", with an optional
      // trailing "i" for ignore-case. The filter is interpolated too, then applied to the result
      // of the part before "~~". For example "${Title}~~s/ +/_/" turns "Red Big Box" into
      // "Red_Big_Box". A filter without that shape does no filtering.
      if (expression.Contains("~~"))
      {
        String filter = Vars_Interpolation(expression.Substring(expression.IndexOf("~~") + 2), propMap, fieldsSpec, logger, variables);
        expression = expression.Substring(0, expression.IndexOf("~~"));
        logger.log("var-expression", "Filtering " + expression + " by " + filter);
        Match m = System.Text.RegularExpressions.Regex.Match(filter, @"s/(.+?)/(.*?)/(i?)");
        if (m.Success)
          if (m.Groups[3].Length == 0)
            groupFilter = delegate(String st) { return Regex.Replace(st, m.Groups[1].Value, m.Groups[2].Value); };
          else
            groupFilter = delegate(String st) { return Regex.Replace(st, m.Groups[1].Value, m.Groups[2].Value, RegexOptions.IgnoreCase); };
      }
      else
        logger.log("var-expression", "Calculating value for " + expression);
      // Each expression found by Regex_Variables is replaced by Evaluate's result, and the static
      // text around it is kept.
      String res = Regex_Variables.Replace(expression, match => Evaluate(match, propMap, fieldsSpec, logger, variables));
      // "##[" is the marker Evaluate writes for an unresolved or invalid piece. It stays in the
      // output and is only logged here, leaving callers such as ParseProperty to act on it.
      if (res.Contains("##["))
        logger.log("var-errors", "Error during evaluation of " + expression + " : " + res);
      else
        logger.log("var-value", "Interpolated value for " + expression + " = " + res);
      // Filtering runs after interpolation, so the pattern sees resolved values, including any
      // error markers.
      if (groupFilter != null)
      {
        res = groupFilter(res);
        logger.log("var-value", "After filtering: " + res);
      }
      return res;
    }

    // evaluates a svar like txt:[prop|sep|idx]
    internal static String Evaluate(Match match, CiTable<String> propMap, CiTable<String> fieldsSpec, ILogger logger, HashSet<String> variables = null)
    {
      // Steps, in order: pick the first usable name, apply split, substring and format options,
      // run type validation, then fall back to the ';' alternative when the result is empty or an
      // error. Errors are returned in-band as text starting with "##[".
      String val = null;

      logger.log("var-expression-detailed", "Evaluating " + match.Groups[0].Value);
      // Every capture group up to the fallback group is logged, to trace how the pattern split the
      // expression.
      for (int i = 0; i <= POS_NEXT_VAR; i++)
        logger.log("var-matches", "Match " + i + " = " + match.Groups[i].Value);

      // SEARCH FOR A NOT EMPTY VALUE IN POSSIBLE NAMES
      foreach (string prop in match.Groups[POS_VARNAME].Value.Split(','))
      {
        if (prop.Equals(""))
        {
          val = "";   // '' = BLANK
          break;
        }
        // Each name is looked up first in the preset properties, then among built-in variables,
        // then as a field definition from the INI spec, which is itself interpolated.
        val = propMap[prop];
        if (val == null)
          val = GetStandardVariable(prop, logger);
        if (val == null)
          if (fieldsSpec[prop] != null)
        {
          // The variables set holds the names currently being expanded down the recursion. Meeting
          // one of them again yields a "Recursive" marker instead of looping. Each name is removed
          // after its expansion, so sibling expressions may use it again.
          if (variables == null)
            variables = new HashSet<String>();
          if (variables.Contains(prop))
            val = "##[Recursive:" + prop + "]##";
          else
          { variables.Add(prop);
            val = Vars_Interpolation(fieldsSpec[prop], propMap, fieldsSpec, logger, variables);
            variables.Remove(prop);
          }

        }
        logger.log("var-value-detailed", "Value of " + prop + " = '" + val + "'");
        // A non-null, non-error value ends the search, and an empty string counts as found.
        if (val != null && !val.StartsWith("##["))
        {
          break;
        }
        // A missing name becomes "##[name]##", so when no name resolves, val holds the marker of
        // the last name tried.
        if (val == null)
          val = "##[" + prop + "]##";
        // This is logged once, on the last name, and only when the expression has no fallback.
        if (match.Groups[POS_NEXT_VAR].Value.Length < 1 && match.Groups[POS_VARNAME].Value.EndsWith(prop))
          logger.log("var-errors-detailed", "In expression " + match.Groups[POS_VARNAME].Value + " none of the variables was found");
      }

      // AS SPECIFIED SPLIT THE STRING AND CALCULATE A SUBSTRING, ELSE EXTRACT A SUBSTRING
      if (!val.StartsWith("##[") )
      {
        // The value is cut on any of the separator characters and the item at the index is kept,
        // with a negative index counting from the end. "Blue,Navy,Dark" with "," and -1 gives
        // index 2, "Dark". An out-of-range index, or a value containing no separator (one piece),
        // gives a "##[name|seps|idx]##" marker.
        if (match.Groups[POS_SPLIT_SEPARATORS].Length > 0)
        {
          string[] found = val.Split(match.Groups[POS_SPLIT_SEPARATORS].Value.ToCharArray());
          int id = Int32.Parse(match.Groups[POS_SPLIT_ID].Value);
          if (id < 0)
            id += found.Length;
          try
          {
            val = found[id];
          }
          catch
          {
            val = "##[" + match.Groups[POS_VARNAME].Value + "|" + match.Groups[POS_SPLIT_SEPARATORS].Value +
                "|" + match.Groups[POS_SPLIT_ID].Value + "]##";
          }
          if (found.Length == 1)
            val = "##[" + match.Groups[POS_VARNAME].Value + "|" + match.Groups[POS_SPLIT_SEPARATORS].Value +
                "|" + match.Groups[POS_SPLIT_ID].Value + "]##";
        }
        // A negative start counts from the end. With "..", the second number is an end index
        // turned into a length; otherwise it is already a length. A negative length then has the
        // value's length added. On "abcdef", 1..4 gives length 3 and "bcd", and 1,2 gives "bc".
        // Out-of-range positions produce a marker holding the value and both numbers.
        if (match.Groups[POS_SUBSTR_START].Length > 0)
        {
          int start = Int32.Parse(match.Groups[POS_SUBSTR_START].Value);
          if (start < 0)
            start += val.Length;
          if (match.Groups[POS_SUBSTR_END].Length > 0)
          {
            int end = Int32.Parse(match.Groups[POS_SUBSTR_END].Value);
            if (match.Groups[POS_SUBSTR_SYMBOL].Value.Equals(".."))
              end -= start;
            if (end < 0)
              end += val.Length;
            try
            {
              val = val.Substring(start, end);
            }
            catch
            {
              val = "##[" + match.Groups[POS_VARNAME].Value + "=" + val + ":" + start + "," + end + "]##";
            }
          }
          else
            try
            {
              // A start alone keeps the tail: -2 on "abcdef" gives "ef".
              val = val.Substring(start);
            }
            catch
            {
              val = "##[" + match.Groups[POS_VARNAME].Value + "=" + val + ":" + start + "]##";
            }
        }
      // FORMAT - LOWER CASE UPPER CASE/ INT FORMAT FLOAT FORMAT
      if (match.Groups[POS_FORMAT_CODE].Length > 0)
      {
        switch (match.Groups[POS_FORMAT_CODE].Value[0])
        {
          case 'I':
          case 'i':
            // A leading "+N" or "-N" adds N to the integer, and anything from the first ':' on is
            // a .NET format. So "+1:D3" on "7" gives 8, then "008". A format without a sign is
            // applied as it stands.
            String format = match.Groups[POS_FORMAT_VAL].Value;
            if (format.StartsWith("+") || format.StartsWith("-"))
            {
              int l = format.IndexOf(":");
              int n;
              if (l == -1)
              {
                n = Int32.Parse(format);
                format = "";
              }
              else
              {
                n = Int32.Parse(format.Substring(0, l));
                format = format.Substring(l);

              }
              val = (Int32.Parse(val) + n) + "";
            }
            if (format.Length > 0)
              val = String.Format("{0" + format + "}", Int32.Parse(val));
            break;
          case 'F':
          case 'f':
            String form = match.Groups[POS_FORMAT_VAL].Value.Substring(1);
            Double dbl;
            if (form.StartsWith("l", StringComparison.CurrentCultureIgnoreCase))
              dbl = Double.Parse(val, CultureInfo.CurrentCulture);
            else
              dbl = Double.Parse(val, CultureInfo.InvariantCulture);
            Char symb = form[1];
            form = form.Substring(2);
            if (symb == 'i' || symb == 'I')
              val = String.Format(CultureInfo.InvariantCulture, "{0:" + form + "}", dbl);
            else
              val = String.Format("{0:" + form + "}", dbl);
            break;
          case 'S':
          case 's':
            // Strings go through FormatString with the whole format value.
            String format1 = match.Groups[POS_FORMAT_VAL].Value;
            if (format1==null)
              format1 = "";
            val = FormatString(val, format1);
            break;
        }

      }
      }
      // VALIDATION WITH TYPE PART STANDARD = @
      
      if (match.Groups[POS_VARTYPE].Length > 0)
      {
        // toEval is the expression text after "${", the type and one separator character, up to
        // the first ';' or '}'. It is used in logs and error markers: in "${@Qty#Count}" the type
        // is "@Qty" and toEval is "Count".
        String type = match.Groups[POS_VARTYPE].Value;
        String toEval = match.Groups[0].Value;

        toEval = toEval.Substring(type.Length + 3);
        if (toEval.Contains(";"))
          toEval = toEval.Substring(0, toEval.IndexOf(';'));
        else
          toEval = toEval.Substring(0, toEval.IndexOf('}'));

        // "@Name" looks up the rule stored under "_Valid_Name", interpolates it if it holds
        // variables, and checks it with validate. A missing or empty rule accepts the value.
        if (type.StartsWith("@"))
        {
          type = fieldsSpec["_Valid_" + type.Substring(1)];
          if (type != null && type.Length > 0)
          {
            if (type.Contains("$"))
              type = Vars_Interpolation(type, propMap, fieldsSpec, logger);
            if (!validate(toEval, val, type, logger))
              val = "##[" + match.Groups[POS_VARTYPE].Value + "#" + toEval + ">>" + val + "]##";
          }
        }
        else if (type.StartsWith("/"))
        {
          // Every slash is removed, and the remainder is tested as a regular expression anywhere
          // in the value. A failure turns the value into a marker holding the type, toEval and the
          // value.
          type = type.Replace("/", "");
          if (!new System.Text.RegularExpressions.Regex(type).IsMatch(val))
            val = "##[" + match.Groups[POS_VARTYPE].Value + "#" + toEval + ">>" + val + "]##";
        }
      }
      // NEXT TRY
      if (val == null || val.Trim().Length == 0 || val.StartsWith("##["))
        if (match.Groups[POS_NEXT_VAR].Value.Length > 1)
        {
          // The fallback starts after the first ';' inside the braces. prop is the text between
          // "${" and that ';', and next is the fallback text without its leading character. Any
          // type prefix is reattached so the fallback is validated the same way.
          String prop = match.Groups[0].Value.Substring(2);
          String next = match.Groups[POS_NEXT_VAR].Value.Substring(1);
          prop = prop.Substring(0, prop.IndexOf(';'));
          if (match.Groups[POS_VARTYPE].Length > 0)
            next = match.Groups[POS_VARTYPE].Value + "#" + next;
          logger.log("var-expression-detailed", "Could not evaluate {" + prop + "}, trying {" + next + "}");
          // VARIABLE NAME
          Match m = Regex_Variables.Match("${" + next + "}");
          if (m.Success)
            return Evaluate(m, propMap, fieldsSpec, logger);
          // A fallback that is not an expression but ends in a quote is a constant. The opening
          // quote (and any type prefix with its separator) and the closing quote are stripped, so
          // "'n/a'" returns "n/a" without validation.
          if (next.EndsWith("'"))
          {
            next = next.Substring(match.Groups[POS_VARTYPE].Length > 0 ? match.Groups[POS_VARTYPE].Length + 2 : 1);
            next = next.Substring(0, next.Length - 1);
            logger.log("var-value-detailed", "Evaluated as a constant: <<" + next + ">>");
            return next;
          }
          // Otherwise the empty or error value is returned as it is.
          logger.log("var-errors-detailed", "${" + next + "} does not seem to work as a valid variable expression");
        }
      return val;
    }



    /// <summary>
    /// Case options are peeled off the end of the format in a fixed order (UC, LC, U1, L1, U1L,
    /// L1U), each removing its suffix when applied. To combine options, the one applied later is
    /// written first: ":L1:UC" on "abcd" uppercases to "ABCD", then lowers the first letter, giving
    /// "aBCD".
    /// </summary>
    public static String FormatString(String varValue, String format)
    {
      if (format.EndsWith(":UC", StringComparison.CurrentCultureIgnoreCase))
      {
        varValue = varValue.ToUpper();
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      if (format.EndsWith(":LC", StringComparison.CurrentCultureIgnoreCase))
      {
        varValue = varValue.ToLower();
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      if (format.EndsWith(":U1", StringComparison.CurrentCultureIgnoreCase))
      {
        if (varValue.Length > 0) varValue = varValue.Substring(0, 1).ToUpper() + varValue.Substring(1);
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      if (format.EndsWith(":L1", StringComparison.CurrentCultureIgnoreCase))
      {
        if (varValue.Length > 0) varValue = varValue.Substring(0, 1).ToLower() + varValue.Substring(1);
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      if (format.EndsWith(":U1L", StringComparison.CurrentCultureIgnoreCase))
      {
        if (varValue.Length > 0) varValue = varValue.Substring(0, 1).ToUpper() + varValue.Substring(1).ToLower();
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      if (format.EndsWith(":L1U", StringComparison.CurrentCultureIgnoreCase))
      {
        if (varValue.Length > 0) varValue = varValue.Substring(0, 1).ToLower() + varValue.Substring(1).ToUpper();
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      // ":id" and ":vid" are found anywhere in the format, but only the text from the last ':' is
      // cut off. After trimming, ":id" turns spaces and hyphens into underscores and ":vid" turns
      // spaces and underscores into hyphens.
      if (format.ToLower().Contains(":id"))
      {
        varValue = varValue.Trim().Replace(' ', '_').Replace('-', '_');
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      if (format.ToLower().Contains(":vid"))
      {
        varValue = varValue.Trim().Replace(' ', '-').Replace('_', '-');
        format = format.Substring(0, format.LastIndexOf(':'));
      }
      // Whatever remains is used as a .NET alignment or format, so ",-10" pads "ab" to 10
      // characters, left-aligned.
      if (format.Length > 0)
        varValue = String.Format("{0" + format + "}", varValue);

      return varValue;
    }

    /// <summary>
    /// A trailing ":N" on the rule caps the value length at N and is checked before the rule
    /// itself, so "int:3" rejects "1234" and accepts "123".
    /// </summary>
    public static bool validate(String name, String val, String type, ILogger logger)
    {
      // STANDARD TYPES V1.0.0 compatibility
      if (Regex.IsMatch(type, @":(\d+)\s*$"))
      {
        Match mm = Regex.Match(type, @":(\d+)\s*$");
        int max = Int32.Parse(mm.Groups[1].Value);
        type = type.Substring(0, type.LastIndexOf(":"));
        if (val.Length > max)
        {
          logger.log("var-value-detailed", "Checking " + name + " = " + val + " against " + type + " : too long value (" + val.Length + ")");
          return false;
        }

      }

      bool res = false;
      // Rule forms: "list:" with space-separated allowed values, matched exactly; "map:" with
      // '|'-separated "key==label" entries, where only the key is compared; "int", which requires
      // Int32.Parse to succeed; "string =~ " with a regular expression matched anywhere unless
      // anchored; "string @@ " with a field type converted by FieldTypeToRegex; and "bool",
      // meaning true or false in any case. Any other rule rejects the value.
      if (type.StartsWith("list:"))
      { foreach (String v in type.Substring("list:".Length).Split(' '))
          if (v.Equals(val))
            res = true;
      }
      else
        if (type.StartsWith("map:"))
        { foreach (String v in type.Substring("Map:".Length).Split('|'))
            if (v.Substring(0, v.IndexOf("==")).Equals(val))
              res = true;
        }
        else
          if (type.StartsWith("int", StringComparison.CurrentCultureIgnoreCase))
          { try
            {
              Int32.Parse(val);
              res = true;
            }
            catch { }
          }
          else if (type.StartsWith("string =~ ", StringComparison.CurrentCultureIgnoreCase))
            {
               res = new Regex(type.Substring(10).Trim()).IsMatch(val);
            }
            else if (type.StartsWith("string @@ ", StringComparison.CurrentCultureIgnoreCase))
              {
                 res = new Regex(FieldTypeToRegex(type.Substring(10))).IsMatch(val); 
              }
              else
              if (type.StartsWith("bool", StringComparison.CurrentCultureIgnoreCase))
                res = "true".Equals(val, StringComparison.CurrentCultureIgnoreCase) || "false".Equals(val, StringComparison.CurrentCultureIgnoreCase);
      logger.log("var-value-detailed", "Checking " + name + " = " + val + " against " + type + " : " + res);
      return res;
    }

    /// <summary>
    /// "_Exclude" is a comma list. Entries with '*' become case-insensitive regexes, with '*' as
    /// "(.+)", matched anywhere in each key, and the matching keys are added. Plain entries are
    /// added as written, and the set compares ignoring case.
    /// </summary>
    public static HashSet<String> ExcludedFields(IEnumerable<String> keys, CiTable<String> spec)
    { HashSet<String> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      try
      { String []list = spec["_Exclude"].Split(',');
        foreach (String key in list)
          if (key.Contains("*"))
          { Regex r = new Regex(key.Replace("*","(.+)"), RegexOptions.IgnoreCase);
            foreach (String field in keys) 
              if (r.IsMatch(field))
                excluded.Add(field);

          }
          else
          {
            excluded.Add(key.ToLower());
          }
      }
      catch  { }
      // Keys starting with "_" are always excluded, even when the "_Exclude" list could not be
      // read and the catch skipped it.
      foreach (String key in keys) 
        if (key.StartsWith("_"))
         { excluded.Add(key);
         }
      return excluded;
    }

    /// <summary>
    /// "_Order" gives the leading fields in its listed order. "_Others", such as "After #Last",
    /// "Before #First", "After 2" or "Before Title", says where all other non-excluded keys go.
    /// </summary>
    public static LinkedList<string> Order(IEnumerable<String> keys, CiTable<String> spec)
    {
      LinkedList<string> res = new LinkedList<string>();
      try
      {
        foreach (String key in spec["_Order"].Split(','))
          res.AddLast(key);

        try
        {
          // A numeric position walks that many nodes on from the first. A name walks to the first
          // node with that name, ignoring case, or to the last node if none matches.
          Match p2 = Regex.Match(spec["_Others"], @"(Before|After)\s+(\#First|\#Last|\w+|\d+)", RegexOptions.IgnoreCase);
          LinkedListNode<String> pos;
          if (p2.Groups[2].Value.EndsWith("#Last", StringComparison.CurrentCultureIgnoreCase))
            pos = res.Last;
          else if (p2.Groups[2].Value.EndsWith("#First", StringComparison.CurrentCultureIgnoreCase))
            pos = res.First;
          else
          { try
            {
                int num = Int32.Parse(p2.Groups[2].Value);
                pos = res.First;
                while (num > 0)
                { pos = pos.Next;
                  num--;
                }
            }
            catch
            {
              String key = p2.Groups[2].Value.ToLower();
              pos = res.First;
              while (pos.Next != null && !pos.Value.ToLower().Equals(key))
                pos = pos.Next;
            }
          }
          // All other keys are inserted at the same anchor, so "Before" keeps their order while
          // "After" reverses it. With [A,B], "After #Last" and keys X then Y, the list becomes A,
          // B, Y, X. If "_Others" is absent, the exception is caught and only the "_Order" list is
          // returned.
          HashSet<String> excl = ExcludedFields(keys, spec);
          foreach (String key in keys)
            if (!res.Contains(key) && ! excl.Contains(key.ToLower()))
              if (p2.Groups[1].Value.EndsWith("Before", StringComparison.CurrentCultureIgnoreCase))
                res.AddBefore(pos, key);
              else
                res.AddAfter(pos, key);

         
        }
        catch { }
      }
      catch
      {
        // Without "_Order", the property keys come first in their own order. They are followed by
        // the spec's keys that are not excluded, do not start with "_" and are not already listed.
        HashSet<String> excl = ExcludedFields(keys, spec);
        foreach (String key in keys)
          if (! excl.Contains(key.ToLower()))
          res.AddLast(key);
        foreach (String key in spec.Keys)
          if (!excl.Contains(key.ToLower()) && !key.StartsWith("_") && !res.Contains(key))
            res.AddLast(key);
      }
      return res;
    }

    /// <summary>
    /// Computes all fields from field definitions into Trados properties
    /// </summary>
    /// <param name="valuesList"></param>
    public static void PROPERTIES_TO_TRADOS(FieldValues valuesList, CiTable<string> propMap, CiTable<string> fieldsSpec, ILogger logger)
    { AddProperty add = (key, val) =>
          { valuesList.Add(new SingleStringFieldValue(key.Replace("_", " "), val));
            logger.log("props2trados", "Creating trados property " + key + " => " + val);

          };
       // Fields are evaluated in Order's sequence, and each one accepted is added as a
       // single-string Trados field, with underscores in its name replaced by spaces. When
       // "_Stop_order_error" is "true", the first field ParseProperty rejects ends the loop and
       // later fields are not added.
       LinkedList<String> fields = Order(propMap.Keys, fieldsSpec);
       bool stop = "true".Equals(fieldsSpec["_Stop_order_error"], StringComparison.InvariantCultureIgnoreCase);
       foreach (String field in fields)
         if (!ParseProperty(field, add, propMap, fieldsSpec, logger))
           if (stop)
           { logger.log("var-errors", "Stop building properties after failure for " + field);
             break;
           }

    }

    /// <summary>
    /// Computes all fields from field definitions into internal database properties
    /// </summary>
    public static ICollection<KeyValuePair<String, String>> PROPERTIES_TO_DATABASE(CiTable<string> propMap, CiTable<string> fieldsSpec, ILogger logger)
    {
      // A missing "_Strict" is written back into the spec as "", so this call changes the spec.
      if (fieldsSpec["_Strict"] == null)
        fieldsSpec["_Strict"] = "";
      // With "order" in "_Strict", the result is a list that keeps evaluation order and any
      // repeated names. Otherwise it is a dictionary in which a later field with the same name
      // replaces the earlier one.
      if (fieldsSpec["_Strict"].ToLower().Contains("order"))
      {
        List<KeyValuePair<String, String>> res = new List<KeyValuePair<string, string>>();
        AddProperty addorder = (key, val) =>
        { res.Add(new KeyValuePair<String, string>(key.Replace("_", " "), val));
            logger.log("props2db", "Creating db property " + key + " => " + val);

        };
        LinkedList<String> fieldsorder = Order(propMap.Keys, fieldsSpec);
        bool stoporder = "true".Equals(fieldsSpec["_Stop_order_error"], StringComparison.InvariantCultureIgnoreCase);
        foreach (String field in fieldsorder)
          if (!ParseProperty(field, addorder, propMap, fieldsSpec, logger))
            if (stoporder)
            {
              logger.log("var-errors", "Stop building properties after failure for " + field);
              break;
            }
        return res;
      }
      // "case" selects a Dictionary with the default, case-sensitive string comparison; otherwise
      // a CiTable is used.
      Dictionary<String, String> resultMap= fieldsSpec["_Strict"].ToLower().Contains("case")?new Dictionary<String,String>():new CiTable<String>();

      AddProperty add = (key, val) =>
      {  resultMap[key.Replace("_", " ")] = val;
            logger.log("props2db", "Creating db property " + key + " => " + val);

      };
      LinkedList<String> fields = Order(propMap.Keys, fieldsSpec);
      bool stop = "true".Equals(fieldsSpec["_Stop_order_error"], StringComparison.InvariantCultureIgnoreCase);
      foreach (String field in fields)
        if (!ParseProperty(field, add, propMap, fieldsSpec, logger))
          if (stop)
          {
            logger.log("var-errors", "Stop building properties after failure for " + field);
            break;
          }
      return resultMap;
    }

    /// <summary>
    /// Evaluates one field to its final value and hands it to addproperty. The value is also
    /// written into propMap, so later fields that reference this one see the result. Returns true
    /// when the field is added or skipped as nullable, and false when it is excluded, cancelled or
    /// replaced by substitutes.
    /// </summary>
    private static bool ParseProperty(String field, AddProperty addproperty, CiTable<String> propMap, CiTable<String> fieldsSpec, ILogger logger)
    {
      logger.log("var-order", "Evaluating " + field + " (propMap = " + propMap[field] + ",propSpec=" + fieldsSpec[field]);
      // A preset property wins over the field's definition in the spec.
      String value = propMap[field];
      if (value == null)
        try
        {
          value = fieldsSpec[field];
        }
        catch
        {
        }
      // Interpolation repeats while the text still contains a variable expression, so values whose
      // variables expand into further expressions are expanded again.
      if (value != null)
        while (Regex_Variables.IsMatch(value))
          value = Vars_Interpolation(value, propMap, fieldsSpec, logger);
      else
        value = "";
      // NULLABLE 
      if (value.Length == 0)
      { String nullable = fieldsSpec["_Nullable_" + field];
        if (nullable == null)
          nullable = "";
        if (nullable.Contains("G"))
        { if (addproperty != null)
            addproperty(field.Replace("_", " "), propMap[field] = value);
          return true;
        }
        if (nullable.Contains("I"))
          return true;
      }
      // COMPLIANCE WITH FIELD DEFINITION TYPE
      if (fieldsSpec["_Valid_" + field] != null)
      { String type = fieldsSpec["_Valid_" + field];
        // The "_Valid_<field>" rule is interpolated if it has '$'. A failing value is replaced
        // whole by "##[field]##", which the error handling then treats as an error.
        if (type.Contains("$"))
          type = Vars_Interpolation(type, propMap, fieldsSpec, logger);
        if (!validate(field, value, type, logger))
          value = "##[" + field + "]##";
      }
      // "_Exclude_<field>" names a value, itself interpolated, that drops the field.
      // "_Exclude_Size = N/A" drops Size when it evaluates to exactly "N/A".
      if (fieldsSpec["_Exclude_" + field] != null)
      {
        String excl = Vars_Interpolation(fieldsSpec["_Exclude_" + field], propMap, fieldsSpec, logger);
        logger.log("var-errors-detailed", "Exclude field " + field + " : compare " + excl + " with " + value);
        if (excl.Equals(value))
          return false;
      }
      // ERROR EVALUATION
      Match m = Regex_Error.Match(value);
      // Error handling runs for an empty value or for one still holding an error marker.
      if (value.Length == 0 || m.Success)
      { String substitutionList = fieldsSpec["_Instead_" + field];
        // "_Instead_<field>" lists fields to evaluate in its place, each optionally written
        // "name=definition". The definitions override a copy of the spec, and the listed fields
        // are parsed and added using it. If an override equals the current definition (ignoring
        // case), false is returned before any field is parsed, which keeps a substitution from
        // repeating itself. The original field is never added.
        if (substitutionList != null && substitutionList.Length > 0)
        {
          logger.log("var-errors-detailed", "Value for " + field + " contains an error, trying instead = " + substitutionList);
          CiTable<String> fieldsSubst = new CiTable<String>();
          foreach (KeyValuePair<String, String> pair in fieldsSpec)
            fieldsSubst[pair.Key] = pair.Value;
          foreach (String sub in substitutionList.Split(','))
            if (sub.Contains("="))
            { String nam = sub.Substring(0, sub.IndexOf('='));
              String var = sub.Substring(sub.IndexOf('=') + 1);
              if (var.Equals(fieldsSubst[nam], StringComparison.CurrentCultureIgnoreCase))
                return false;
              fieldsSubst[nam] = var;
            }
          foreach (String sub in substitutionList.Split(','))
            if (sub.Contains("="))
              ParseProperty(sub.Substring(0, sub.IndexOf('=')), addproperty, propMap, fieldsSubst, logger);
            else
              ParseProperty(sub, addproperty, propMap, fieldsSubst, logger);
          return false;
        }
        // An "_Error_<field>" setting of "#Cancel" drops the field outright.
        if ("#Cancel".Equals(fieldsSpec["_Error_" + field], StringComparison.CurrentCultureIgnoreCase))
          return false;
        // Otherwise each error marker is replaced in turn, using "_Missing_<name>", then
        // "_Missing", then the default "'${err}'?". ${err} becomes the missing name, plus
        // "|seps|idx" when the marker came from a split. "#Empty" deletes the marker and "#Cancel"
        // drops the field.
        while (m.Success)
        {
          String repl = fieldsSpec["_Missing_" + m.Groups[POS_VARNAME].Value];
          if (repl == null)
            repl = fieldsSpec["_Missing"];
          if (repl == null)
            repl = "'${err}'?";
          if (repl.StartsWith("#Empty", StringComparison.InvariantCultureIgnoreCase))
            value = value.Substring(0, m.Index) + value.Substring(m.Index + m.Length);
          else
          {
            if (repl.StartsWith("#Cancel", StringComparison.InvariantCultureIgnoreCase))
              return false;
            else if (m.Groups[POS_SPLIT_SEPARATORS].Value.Length>0)
              repl = repl.Replace("${err}", m.Groups[POS_VARNAME].Value+"|"+m.Groups[POS_SPLIT_SEPARATORS].Value+"|"+m.Groups[POS_SPLIT_ID].Value);
            else
              repl = repl.Replace("${err}", m.Groups[POS_VARNAME].Value);
            value = value.Substring(0, m.Index) + repl + value.Substring(m.Index + m.Length);
          }
          // The value is re-scanned after each replacement, so markers are handled first to last
          // until none remains.
          m = Regex_Error.Match(value);
        }
      }
      // This single assignment both records the final value in propMap and passes it to
      // addproperty.
      if (addproperty != null)
        addproperty(field.Replace("_", " "), propMap[field] = value);
      return true;
    }


  }

  /// <summary>
  /// The instance interpolation with the Trados variables and the conversion of properties into Trados fields.
  /// </summary>
  public class TradosVarInterpolation : VarInterpolation
  {
    /// <summary>
    /// The logger and field spec are handed to the base constructor, and the overrides below use
    /// them.
    /// </summary>
    public TradosVarInterpolation(ILogger logger, CiTable<string> fieldsSpec) : base(logger, fieldsSpec) { }
    /// <summary>
    /// Trados variables are tried first, and the base class resolves the name only when the static
    /// lookup returns null; an empty string counts as resolved.
    /// </summary>
    public override string GetStandardVariable(string name) { return GetStandardVariable(name, logger) ?? base.GetStandardVariable(name); }
    /// <summary>
    /// Runs the static conversion with this instance's field spec and logger.
    /// </summary>
    public void PROPERTIES_TO_TRADOS(FieldValues valuesList, CiTable<string> propMap) { PROPERTIES_TO_TRADOS(valuesList, propMap, fieldsSpec, logger); }
  }
}
