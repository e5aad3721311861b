/*
 * Describes one dialog field read from configuration: its name, title, tooltip and default
 * expression, with dialog-specific keys taking precedence over "Common.Field" keys. Subclasses
 * supply the selector control, whether it needs a label, and the regex used when matching URIs.
 * `FieldByConfig` picks the subclass from the field's resolved type and whether it has a list
 * service URL.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using System.Windows.Forms;

using StudioPlugin.TranslationProvider.Common;

using Sdl.LanguagePlatform.Core;


namespace StudioPlugin.TranslationProvider.Database
{
  abstract class DialogField
  {

    public string Name { get; private set; }
    public string Title { get; private set; }
    public string DefaultExpr { get; protected set; }
    public string Tooltip { get; private set; }
    
    public abstract bool NeedsLabel { get; }
    public abstract Control BuildSelector(string value);
    public abstract string ToRegex(bool mandatory, bool capture, Match m); 

    /// <summary>
    /// The title is looked up at dialog level, then at common level, interpolated if it contains
    /// '$', and finally falls back to `Name`. An empty dialog-level default also falls back to the
    /// common default; an empty title does not.
    /// </summary>
    public DialogField(String dialogName, String fieldName, CiTable<String> Conf)
    {
      Name = fieldName;        
      Title = Conf[dialogName + ".Field." + fieldName + ".Title"];
      if (Title == null) Title = Conf["Common.Field." + fieldName + ".Title"];
      if (Title != null) if (Title.Contains(@"$")) Title = VarInterpolation.Vars_Interpolation(Title, new CiTable<String>(), new CiTable<String>(), AppConfig.commonLogger, null);
      if (Title == null) Title = Name;
      Tooltip = Conf[dialogName + ".Field." + fieldName + ".Tooltip"];
      if (Tooltip == null) Tooltip = Conf["Common.Field." + fieldName + ".Tooltip"];
      DefaultExpr = Conf[dialogName + ".Field." + fieldName + ".Default"];
      if (DefaultExpr == null || DefaultExpr.Length == 0) DefaultExpr = Conf["Common.Field." + fieldName + ".Default"];
    }

    /// <summary>
    /// Fields built from a title alone get a name with spaces replaced by '_', e.g. "Save as"
    /// becomes "Save_as". The tooltip and default stay null.
    /// </summary>
    public DialogField(String title) { Title = title; Name = title.Replace(' ', '_'); }

    public static DialogField FieldByConfig(String dialogName, String fieldName, CiTable<String> Conf, DialogConfigDynamic dconf)
    {
      String type = Conf[dialogName + ".Field." + fieldName + ".Type"];
      if (type == null) type = Conf["Common.Field." + fieldName + ".Type"];
      // A "Common.Type.<type>" key replaces the type once; the replacement is not looked up again.
      if (type != null) if (Conf["Common.Type." + type] != null) type = Conf["Common.Type." + type];
      if (type != null) {
        if (type.Contains(@"$")) type = VarInterpolation.Vars_Interpolation(type, new CiTable<String>(), new CiTable<String>(), AppConfig.commonLogger, null);
      }
      else {
        // A missing type becomes empty, so the prefix checks below fail and the field becomes
        // `DialogFieldOther` unless it has a list service URL.
        type = "";
      }
      
      
      String hlpUrl = Conf[dialogName + ".Field." + fieldName + ".ListService.Url"];
      if (hlpUrl == null || hlpUrl.Length == 0)
        hlpUrl = Conf["Common.Field." + fieldName + ".ListService.Url"];
      String display = Conf[dialogName + ".Field." + fieldName + ".Display"];
      if (display == null) display = Conf["Common.Field." + fieldName + ".Display"];
      if (display == null) if (Conf["Common.Type." + type + ".Display"] != null) display = Conf["Common.Type." + type + ".Display"];
      // Order matters: a "bool" type wins, and its space-separated words are passed along. Next,
      // any list service URL yields a helped text field, even for a changer type. Then come
      // changers, and everything else is `DialogFieldOther`.
      if (type.StartsWith("bool")) return new DialogFieldBool(dialogName, fieldName, Conf, dconf, type.Split(' '));
      else if (hlpUrl != null && hlpUrl.Length > 0) return new DialogFieldTextHelped(dialogName, fieldName, Conf, type, display);
      else if (type.StartsWith("changer")) return new DialogFieldChanger(dialogName, fieldName, Conf, new DialogConfigDynamic[] { dconf }, type);
      else return new DialogFieldOther(dialogName, fieldName, Conf, type, display);
    }
    public virtual Button Helper(DynamicForm dialog, Control box, bool enabled) { return null; }
  }
}
