/*
 * Decides, from the shared INI-style settings in COMMON_INI_FILE, which connection dialogs to
 * offer, how the plugin and its protocols are named, and whether a restriction spec covers the
 * current machine or Windows user. AllDialogsList builds the dialog list from an optional label,
 * the dynamic dialogs from DynamicDialogsList, field changers that push defaults into those
 * dynamic dialogs, and the standard direct, ODBC and REST dialogs placed before or after them. It
 * caches the list in a static field, so later calls only reconfigure the cached dialogs.
 * IsAllowedForCurrent gates dynamic dialogs, the default dialog and the standard block, and hands
 * IP and host checks to isValidIP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Direct;
using StudioPlugin.TranslationProvider.Database.Rest;
using StudioPlugin.TranslationProvider.DynamicDialogs;
using System.Net;
using System.Text.RegularExpressions;

namespace StudioPlugin.TranslationProvider.Database
{
  public class DatabaseProviderConfig : AppConfig
  {
    /// <summary>
    /// Set only by a full AllDialogsList build and never cleared in this class, so the dialog set
    /// is fixed after the first successful build.
    /// </summary>
    private static List<DialogConfig> _allDialogs;

    /// <summary>
    /// Tries longInstanceName or shortInstanceName in Display, then InstanceName, then a template
    /// with a ${Database.ShortName} placeholder that is returned uninterpolated.
    /// </summary>
    public static string INSTANCE_NAME_SPEC(bool longName)
    {
      string key = (longName ? "long" : "short");
      key += "InstanceName";
      string value = COMMON_INI_FILE["Display"][key];
      if (value == null) value = COMMON_INI_FILE["Display"]["InstanceName"];
      if (value == null) value = PLUGIN_SHORT_NAME + " - ${Database.ShortName}";
      return value;
    }

    internal static DialogConfigDynamicInstanceDefault DefaultDynamicDialog()
    {
      string defaultDialog = COMMON_INI_FILE["DialogAlternatives"]["Default"];
      commonLogger.log("config", "Default dynamic dialog = " + defaultDialog);
      // Null or blank means no dynamic default, and the caller gets null.
      if (defaultDialog == null) return null; // default is default
      if (defaultDialog.Trim().Length == 0) return null;
      if (defaultDialog.Contains(';'))
      {
        // now test if currently allowed - we have an m:n setup
        string[] specs = defaultDialog.Split(';');
        // return last pair or any within restrictions
        for (int i = 0; i < specs.Length - 1; i++)
        {
          string[] pair = specs[i].Split(':');
          if (IsAllowedForCurrent(pair[0]))
            return new DialogConfigDynamicInstanceDefault(pair[1], COMMON_INI_FILE["DialogAlternatives"]);
        }
        return new DialogConfigDynamicInstanceDefault(specs[specs.Length - 1], COMMON_INI_FILE["DialogAlternatives"]);
      }
      else return new DialogConfigDynamicInstanceDefault(defaultDialog.Trim(), COMMON_INI_FILE["DialogAlternatives"]);
    }
    internal static List<DialogConfigDynamicInstance> DynamicDialogsList()
    {
      CiTable<string> alts = COMMON_INI_FILE["DialogAlternatives"];
      if (alts == null || alts.Count == 0) alts = new CiTable<string>();
      string[] list = null;
      // Priority is read after List, so it wins when both are set. Names may be separated by
      // spaces or commas.
      if (alts["List"] != null && alts["List"].Trim().Length > 0) list = alts["List"].Split(new char[]{' ', ','});
      if (alts["Priority"] != null && alts["Priority"].Trim().Length > 0) list = alts["Priority"].Split(new char[]{' ', ','});
      if (list == null) return new List<DialogConfigDynamicInstance>();
      // If the first listed dialog has no dotted Title key, its settings are taken to live in
      // [DialogAlternatives.Name] subsections. Those are flattened into alts as Name.Key, and
      // Common.Key for the Common subsection.
      if
      (
        list.Length > 0 &&
        (alts[list[0] + ".Title"] == null || alts[list[0] + ".Title"].Length == 0)
      )
      {
        commonLogger.log("dynamicform-config", "Rebuilding Conf[DialogAlternatives] from subsections");
        // build dotted keys from subsections
        foreach (KeyValuePair<string, string> pair in COMMON_INI_FILE["DialogAlternatives.Common"])
          alts["Common." + pair.Key] = pair.Value;
        foreach(string name in list)
        {
          foreach (KeyValuePair<string, string> pair in COMMON_INI_FILE["DialogAlternatives." + name])
            alts[name + "." + pair.Key] = pair.Value;
          // Each flattened per-dialog subsection is dropped, while the Common subsection stays.
          COMMON_INI_FILE.Remove("DialogAlternatives." + name);
        }
      }

      List<DialogConfigDynamicInstance> result = new List<DialogConfigDynamicInstance>();
      foreach (string name in list)
      {
        // A dialog whose Name.Restricted spec excludes this host or user is left out. A missing
        // spec allows it.
        if (!IsAllowedForCurrent(alts[name + ".Restricted"]))
        {
          continue;
        }
        // A dialog whose constructor throws is only logged and skipped, so one bad entry does not
        // hide the others.
        try
        {
          result.Add(new DialogConfigDynamicInstance(name, alts));
        }
        catch (Exception x)
        {
          commonLogger.log("", "Dynamic dialog " + name + " : " + x);
        }
      }
      return result;
    }
    internal static List<DialogConfig> AllDialogsList()
    {
      CiTable<string> alts = COMMON_INI_FILE["DialogAlternatives"];
      if (alts == null || alts.Count == 0)
      {
        alts = new CiTable<string>();
        // With no alternatives configured, Generic.Pos is forced to after, so the standard dialogs
        // still appear.
        alts["Generic.Pos"] = "after"; // we need to do this so that we have some dialog. (Common config dialog)
      }
      // On the cached path, each changer's field name and default are pushed again into every
      // dynamic dialog before the same list is returned.
      if (_allDialogs != null)
      {
        // reconfigure for (new) active Alts
        foreach (DialogConfigChanger dcChanger in _allDialogs.OfType<DialogConfigChanger>())
          foreach (DialogConfigDynamicInstance dcDynamic in _allDialogs.OfType<DialogConfigDynamicInstance>())
            dcDynamic.Reconfigure(alts , dcChanger.AsField.Name, dcChanger.AsField.DefaultVal);
        return _allDialogs;
      }

      List<DialogConfig> result = new List<DialogConfig>();
      // An Alt.Title label, when set, heads the list.
      if (alts["Alt.Title"] != null && alts["Alt.Title"].Trim().Length > 0) result.Add(new DialogConfigLabel() { Title = alts["Alt.Title"].Trim() });
      List<DialogConfigDynamicInstance> dynamicDialogs = DynamicDialogsList();
      foreach (DialogConfig cfg in dynamicDialogs) result.Add(cfg);


      // set up changers
      if (alts["Changers.List"] != null && alts["Changers.List"].Length > 0)
      {
        // Changers.List is split on commas only, unlike the dialog list. A changer's type comes
        // from Changers.Field.name.Type, falling back to Common.Field.name.Type.
        foreach (string name in alts["Changers.List"].Split(','))
        {

          string type = alts["Changers.Field." + name + ".Type"];
          if (type == null) type = alts["Common.Field." + name + ".Type"];
          DialogFieldChanger aChanger = new DialogFieldChanger("Changers", name, alts, dynamicDialogs.ToArray(), type);
          result.Add(new DialogConfigChanger(aChanger));
          // Each new changer's default is applied to all dynamic dialogs at once, so they start
          // out consistent with it.
          foreach (DialogConfigDynamicInstance dynamicDialog in dynamicDialogs) dynamicDialog.Reconfigure(alts, aChanger.Name, aChanger.DefaultVal);
        }
      }

      // If the generic restriction excludes this user, the result is returned without the standard
      // dialogs and without caching, so the next call rebuilds it.
      if (!IsAllowedForCurrent(alts["Generic.Restriction"])) return result;
      string pos = alts["Generic.Pos"]; // may have been set earlier
      // An empty result with no position set falls back to after. A position other than before or
      // after adds no standard dialogs.
      if (pos == null && result.Count == 0) pos = "after"; // if we have nothing to show, default is after. only locals.
      switch (pos == null ? "" : pos.ToLower())
      {
        case "before":
          // Each insert goes to index 0 in reverse order, so the final order is label, direct,
          // ODBC, REST, the same order the after branch appends.
          result.Insert(0, new DialogConfigStandard() { Title = ProtocolName("rest", "{0}"), UriString = new RestDatabaseTranslationOptions().Uri.ToString() });
          if (Direct.OdbcOptions.IsInstalled) result.Insert(0, new DialogConfigStandard() { Title = ProtocolName("ODBC", "{0}"), UriString = new OdbcOptions().Uri.ToString() });
          if (Direct.NpgsqlTranslationOptions.IsInstalled) result.Insert(0, new DialogConfigStandard() { Title = ProtocolName("direct", "{0}"), UriString = new NpgsqlTranslationOptions().Uri.ToString() });
          if (alts["Generic.Title"] != null && alts["Generic.Title"].Trim().Length > 0)
            result.Insert(0, new DialogConfigLabel() { Title = alts["Generic.Title"] });
          break;
        case "after":
          if (alts["Generic.Title"] != null && alts["Generic.Title"].Trim().Length > 0)
            result.Add(new DialogConfigLabel() { Title = alts["Generic.Title"] });
          if (NpgsqlTranslationOptions.IsInstalled) result.Add(new DialogConfigStandard() { Title = ProtocolName("direct", "{0}"), UriString = new NpgsqlTranslationOptions().Uri.ToString() });
          if (OdbcOptions.IsInstalled) result.Add(new DialogConfigStandard() { Title = ProtocolName("ODBC", "{0}"), UriString = new OdbcOptions().Uri.ToString() });
          result.Add(new DialogConfigStandard() { Title = ProtocolName("rest", "{0}"), UriString = new RestDatabaseTranslationOptions().Uri.ToString() });
          break;
      }
      // Only this path fills the cache.
      return _allDialogs = result;
    }
    //
    // Config stuffs
    //
    #region Config
    public static CiTable<string> ConfigFiles { get { return COMMON_INI_FILE["Config.Files"]; } }
    /// <summary>
    /// Common.Const.X becomes Const.X once Substring(7) strips "Common.". A dialog's own
    /// Name.Const.X is added afterwards and overwrites it. For example, Common.Const.Port=1 and
    /// Pg.Const.Port=2 give Const.Port=2 for dialog Pg.
    /// </summary>
    public static CiTable<string> DialogConstants(string dialogName)
    {
      CiTable<string> result = new CiTable<string>();
      foreach (KeyValuePair<string, string> p in COMMON_INI_FILE["DialogAlternatives"])
        if (p.Key.StartsWith("Common.Const.", StringComparison.CurrentCultureIgnoreCase))
          result[p.Key.Substring(7)] = p.Value;
      foreach (KeyValuePair<string, string> p in COMMON_INI_FILE["DialogAlternatives"])
        if (p.Key.StartsWith(dialogName + ".Const.", StringComparison.CurrentCultureIgnoreCase))
          result[p.Key.Substring(dialogName.Length + 1)] = p.Value;
      return result;
    }

    /// <summary>
    /// Null, empty or "all" allows everyone. Otherwise the spec is a comma list, and the first
    /// matching alternative returns true.
    /// </summary>
    public static bool IsAllowedForCurrent(string restrictionSpec)
    {
      if (restrictionSpec == null) return true;
      if (restrictionSpec.Length == 0) return true;
      if ("all".Equals(restrictionSpec, StringComparison.CurrentCultureIgnoreCase)) return true;

      // Host addresses are resolved through DNS on every call, and the user is written as
      // DOMAIN\name.
      IPAddress[] hostAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
      string user = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
      foreach (string spec in restrictionSpec.Split(new char[] { ',' })) // traverse all possible allowances
      {
        // Specs that contain digit-dot-digit, or consist only of word characters, dots, hyphens
        // and stars, are tried as a subnet, an IP or a host pattern.
        if ((Regex.IsMatch(spec, @"\d+\.\d+") || Regex.IsMatch(spec, @"^[\w\.\-\*]+$")) && isValidIP(spec, hostAddresses, Dns.GetHostName())) return true;
        if (spec.Contains("\\"))
        {
          // Backslash specs are anchored user patterns where * matches one run of word characters.
          // For example, CORP\* matches CORP\anyone.
          Regex x = new Regex("^" + Regex.Escape(spec).Replace("\\*", @"(\w+)") + "$");
          commonLogger.log("config-detail", "Checking user " + user + " against " + x);
          if (x.IsMatch(user)) return true;
        }
        else if (spec.Contains("}="))
        {
          // In the "${Var}=pattern" form, the left side is interpolated and the right side is used
          // as an unanchored regex with * as a word wildcard.
          string[] cmp = spec.Split(new char[] { '=' });
          string resolved = commonInterpolation.Vars_Interpolation(cmp[0], new CiTable<string>(), null);
          Regex x = new Regex(cmp[1].Replace("*", @"(\w+)"));
          commonLogger.log("config-detail", "Checking " + cmp[0] + " = " + resolved + " against " + x);
          if (x.IsMatch(resolved)) return true;
        }
      }
      commonLogger.log("config-detail", "Restriction " + restrictionSpec + " does not include current user or IP. False.");
      return false;
    }
    /// <summary>
    /// A Display Protocol.name entry overrides the protocol label before it replaces {0} in the
    /// format.
    /// </summary>
    public static string ProtocolName(string name, string format)
    {
      if (COMMON_INI_FILE["Display"]["Protocol." + name] != null) name = COMMON_INI_FILE["Display"]["Protocol." + name];
      return format.Replace("{0}", name);
    }

    public static string PLUGIN_LONG_NAME
    {
      get
      {
        // The resource default is written back into the settings on first read, so later reads and
        // lookups see a value.
        if (COMMON_INI_FILE["Display"]["PluginLongName"] == null) COMMON_INI_FILE["Display"]["PluginLongName"] = global::StudioPlugin.TranslationProvider.Database.PluginResources.Plugin_NiceName;
        return COMMON_INI_FILE["Display"]["PluginLongName"];
      }
    }
    public static string PLUGIN_SHORT_NAME
    {
      get
      {
        if (COMMON_INI_FILE["Display"]["PluginShortName"] == null) COMMON_INI_FILE["Display"]["PluginShortName"] = global::StudioPlugin.TranslationProvider.Database.PluginResources.Plugin_NiceName;
        return COMMON_INI_FILE["Display"]["PluginShortName"];
      }
    }
    /// <summary>
    /// The long phrase is replaced first. Replacing "Database" first would break up the phrase
    /// before it could match.
    /// </summary>
    public static string RenamedResource(string resource)
    {
      return resource
        .Replace("Database Translation Provider", PLUGIN_LONG_NAME)
        .Replace("Database", PLUGIN_SHORT_NAME);
    }
    /// <summary>
    /// A configured comma list wins. Errors from a missing section are swallowed, and then the
    /// built-in lists apply. Any other name gives an empty array.
    /// </summary>
    public static string[] Compatibilities(string name)
    {
      try
      {
        string result = COMMON_INI_FILE["Compatibility"][name];
        if (result != null) return result.Split(new char[] { ',' });

      }
      catch { }

      if ("Protocol.Schemes.direct".Equals(name, StringComparison.CurrentCultureIgnoreCase)) return new string[] { "directdb", "pgteambase" , "svsql" };
      if ("Protocol.Schemes.odbc".Equals(name, StringComparison.CurrentCultureIgnoreCase)) return new string[] { "odbcdb", "svodbc" };
      if ("Protocol.Schemes.rest".Equals(name, StringComparison.CurrentCultureIgnoreCase)) return new string[] { "restdb", "svhttp" };
      if ("Direct.View.Meta".Equals(name, StringComparison.CurrentCultureIgnoreCase)) return new string[] { "meta_view", "meta_info", "meta", "options" };
      return new string[0];
    }
    /// <summary>
    /// Looks up type.name, then all.name, treating empty as unset. A value found is interpolated,
    /// and any exception returns defaultValue.
    /// </summary>
    public static string DialogDefault(string type, string name, string defaultValue)
    {
      try
      {
        string result = COMMON_INI_FILE["DialogDefaults"][type + "." + name];
        if (result == null) result = COMMON_INI_FILE["DialogDefaults"]["all." + name];
        if (result == null) return defaultValue;
        if (result.Length == 0) return defaultValue;
        return commonInterpolation.Vars_Interpolation(result, new CiTable<string>(), null);
      }
      catch { return defaultValue; }
    }
    /// <summary>
    /// Tests substring containment in the forced string, so one key can match inside a longer one.
    /// A missing entry throws and yields false.
    /// </summary>
    public static bool isForced(string type, string name)
    {
      try
      {
        return COMMON_INI_FILE["DialogDefaults"]["forced"].Contains(type + "." + name);
      }
      catch { return false; }
    }
    /// <summary>
    /// Works like isForced but reads the hidden entry.
    /// </summary>
    public static bool isHidden(string type, string name)
    {
      try
      {
        return COMMON_INI_FILE["DialogDefaults"]["hidden"].Contains(type + "." + name);
      }
      catch { return false; }
    }

    internal static bool isValidIP(string pattern, IPAddress[] list, string hostName)
    {
      if (pattern.Contains('/'))
      {
        string[] parts = pattern.Split('/');
        byte bits = Byte.Parse(parts[1]);
        IPAddress mask = SubnetMask.CreateByNetBitLength(bits);
        IPAddress network = IPAddress.Parse(parts[0]);
        foreach (IPAddress ip in list)
        {
          bool b = ip.IsInSameSubnet(network, mask);
          // The logger may be null here, so each log call is guarded.
          if (commonLogger != null)
            commonLogger.log("config-detail", "Checking for host " + hostName + " IP " + ip + " against " + network + " for mask " + mask + " size " + bits + " = " + b);
          if (b) return true;
        }
      }
      else if (Regex.IsMatch(pattern, @"(\d{1,3}\.){3}\d{1,3}"))
      {
        IPAddress address = IPAddress.Parse(pattern);
        foreach (IPAddress ip in list)
        {
          bool b = address.Equals(ip);
          if (commonLogger != null)
            commonLogger.log("config-detail", "Checking for host " + hostName + " IP " + ip + " equals " + address + " = " + b);
          if (b) return true;
        }
      }
      else
      {
        // A blank host pattern allows everyone.
        if (pattern.Trim().Length == 0) return true; // everyone allowed when nothing set
        // * becomes (.+), and the regex is unanchored. It is tried against the machine name, then
        // the DNS host name, then each DNS alias.
        pattern = pattern.Replace("*", @"(.+)");
        bool b = Regex.IsMatch(hostName, pattern);
        if (commonLogger != null) commonLogger.log("config-detail", "Checking server name " + hostName + " against " + pattern + " = " + b);
        if (b) return true;
        b = Regex.IsMatch(Dns.GetHostEntry(hostName).HostName, pattern);
        if (commonLogger != null) commonLogger.log("config-detail", "Checking hostname " + Dns.GetHostEntry(hostName).HostName + " against " + pattern + " = " + b);
        if (b) return true;
        foreach (string alias in Dns.GetHostEntry(hostName).Aliases)
        {
          b = Regex.IsMatch(alias, pattern);
          if (commonLogger != null) commonLogger.log("config-detail", "Checking alias " + alias + " against " + pattern + " = " + b);
          if (b) return true;

        }
      }
      return false;
    }
    #endregion
  }
}
