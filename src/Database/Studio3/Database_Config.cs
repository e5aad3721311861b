using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Direct;
using StudioPlugin.TranslationProvider.Database.Rest;


namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>
    /// Configurable aspects of the plug-in.
    /// </summary>
    public class DatabaseProviderConfig : AppConfig
    {

        /// <summary>  If short display names are configured we use those.  </summary>
        public static string INSTANCE_NAME_SPEC(bool longName)
        {
            // Tries "longInstanceName" or "shortInstanceName", then "InstanceName", then a
            // built-in template; the ${Database.ShortName} placeholder is returned as-is, not
            // interpolated here.
            string key = longName ? "long" : "short";
            key = COMMON_INI_FILE["Display"][key + "InstanceName"];
            if (null == key)
                key = COMMON_INI_FILE["Display"]["InstanceName"];
            if (null == key)
                key = PLUGIN_SHORT_NAME + " - ${Database.ShortName}";

            return key;
        }

        /// <summary>
        /// Returns the default dynamic connection dialog for the machine this is running on.
        /// </summary>
        internal static DialogConfigDynamicInstanceDefault DefaultDynamicDialog()
        {
            string alt_default = COMMON_INI_FILE["DialogAlternatives"]["Default"];
            commonLogger.log("config", "Default dynamic dialog = " + alt_default);
            if (null == alt_default)
                return null;
            if (alt_default.Trim().Length == 0)
                return null;
            // Every segment before the last must contain a colon, because bits[1] is read
            // unconditionally; unlike the single-id form, these segments are not trimmed.
            if (alt_default.Contains(';'))
            {
                // Multiple alternatives, link id on first matching restriction, or on last if none match
                string[] alts = alt_default.Split(';');
                // The loop stops one short because the last segment is the fallback id and carries
                // no restriction.
                for (int ix = 0; ix < alts.Length - 1; ix++)
                {
                    string[] bits = alts[ix].Split(':');
                    if (IsAllowedForCurrent(bits[0]))
                        return new DialogConfigDynamicInstanceDefault(bits[1], COMMON_INI_FILE["DialogAlternatives"]);
                }
                return new DialogConfigDynamicInstanceDefault(alts[alts.Length - 1], COMMON_INI_FILE["DialogAlternatives"]);
            }
            return new DialogConfigDynamicInstanceDefault(alt_default.Trim(), COMMON_INI_FILE["DialogAlternatives"]);
        }

        /// <summary>React to a list of dynamic connection dialogs potentially relevant to this computer (but subject to server restriction).</summary>
        internal static List<DialogConfigDynamicInstance> DynamicDialogsList()
        {
            // A missing or empty section becomes an empty table, so the key lookups below yield
            // null and the method returns an empty list.
            var section_data = COMMON_INI_FILE["DialogAlternatives"];
            if (null == section_data || section_data.Count == 0)
                section_data = new CiTable<string>();

            string[] d_names = null;
            if (null != section_data["List"] && section_data["List"].Trim().Length > 0)
                d_names = section_data["List"].Split(' ', ',');

            // If there's a priority, use that.  The priority list is a subset of the list, if available, of those specifically allowed for this computer.
            if (null != section_data["Priority"] && section_data["Priority"].Trim().Length > 0)
                d_names = section_data["Priority"].Split(' ', ',');

            // Priority, when set, replaces List entirely rather than merging with it; with neither
            // set there are no dynamic dialogs.
            if (null == d_names)
                return new List<DialogConfigDynamicInstance>();

            var rv = new List<DialogConfigDynamicInstance>();
            foreach (string dn in d_names)
            {
                // Each dialog is filtered by its own "<name>.Restricted" key; a missing key
                // passes, since IsAllowedForCurrent treats null as allowed.
                if (!IsAllowedForCurrent(section_data[dn + ".Restricted"]))
                    continue;
                // A dialog whose construction throws is logged and skipped, so one bad entry does
                // not drop the rest.
                try
                {
                    rv.Add(new DialogConfigDynamicInstance(dn, section_data));
                }
                catch (System.Exception ex)
                {
                    commonLogger.log("", "Dynamic dialog " + dn + " : " + ex);
                }
            }
            return rv;
        }

        /// <summary>
        /// Collect all the various dialogs including the possibly multiple alternative dynamic ones into 
        /// one list.
        /// </summary>
        internal static List<DialogConfig> AllDialogsList()
        {
            // With no section, Generic.Pos is forced to "after" so the standard protocol dialogs
            // still appear.
            var section_data = COMMON_INI_FILE["DialogAlternatives"];
            if (null == section_data || 0 == section_data.Count)
            {
                section_data = new CiTable<string>();
                section_data["Generic.Pos"] = "after";
            }

            // On a cached list, every changer re-applies its current default to every dynamic
            // dialog (changers × dynamic dialogs calls) before the same list object is returned.
            if (null != _allDialogs)
            {
                foreach (var ch in _allDialogs.OfType<DialogConfigChanger>())
                    foreach (var di in _allDialogs.OfType<DialogConfigDynamicInstance>())
                        di.Reconfigure(section_data, ch.AsField.Name, ch.AsField.DefaultVal);
                return _allDialogs;
            }

            var rv = new List<DialogConfig>();

            // The optional heading label always goes first, ahead of the dynamic dialogs.
            if (null != section_data["Alt.Title"] && section_data["Alt.Title"].Trim().Length > 0)
                rv.Add(new DialogConfigLabel() { Title = section_data["Alt.Title"].Trim() });

            var dyn_inst = DynamicDialogsList();
            foreach (var di in dyn_inst)
                rv.Add(di);


            // Changers.List is split on commas only, without trimming; each changer's field type
            // comes from its Changers.Field entry, falling back to Common.Field, and may remain
            // null.
            if (null != section_data["Changers.List"] && section_data["Changers.List"].Length > 0)
            {
                foreach (string changer_name in section_data["Changers.List"].Split(','))
                {
                    string field_type = section_data["Changers.Field." + changer_name + ".Type"];
                    if (null == field_type)
                        field_type = section_data["Common.Field." + changer_name + ".Type"];
                    DialogFieldChanger field = new DialogFieldChanger("Changers", changer_name, section_data, dyn_inst.ToArray(), field_type);
                    rv.Add(new DialogConfigChanger(field));
                    // Each new changer's default is pushed into every dynamic dialog at once, so
                    // they start out configured with it.
                    foreach (var di in dyn_inst)
                        di.Reconfigure(section_data, field.Name, field.DefaultVal);
                }
            }

            // When the generic restriction fails, the list is returned without being stored in
            // _allDialogs, so the next call rebuilds it from scratch.
            if (!IsAllowedForCurrent(section_data["Generic.Restriction"]))
                return rv;

            // A missing Generic.Pos becomes "after" only when nothing else was added; with other
            // dialogs present, or with an unrecognised value, the default case adds no generic
            // dialogs.
            string generic_pos = section_data["Generic.Pos"];
            if ((null == generic_pos) && rv.Count == 0)
                generic_pos = "after";

            switch ((generic_pos ?? "").ToLower())
            {
                case "before":
                    // Each Insert(0) pushes earlier entries down, so the final front order is
                    // label, direct, ODBC, rest, the same sequence the "after" branch appends.
                    rv.Insert(0, new DialogConfigStandard() { Title = ProtocolName("rest", "{0}"), UriString = new RestDatabaseTranslationOptions().Uri.ToString() });
                    if (OdbcOptions.IsInstalled)
                        rv.Insert(0, new DialogConfigStandard() { Title = ProtocolName("ODBC", "{0}"), UriString = new OdbcOptions().Uri.ToString() });
                    if (NpgsqlTranslationOptions.IsInstalled)
                        rv.Insert(0, new DialogConfigStandard() { Title = ProtocolName("direct", "{0}"), UriString = new NpgsqlTranslationOptions().Uri.ToString() });
                    if (null != section_data["Generic.Title"] && section_data["Generic.Title"].Trim().Length > 0)
                        rv.Insert(0, new DialogConfigLabel() { Title = section_data["Generic.Title"] });
                    break;
                // Appends label, direct (if installed), ODBC (if installed), then rest, which is
                // added unconditionally.
                case "after":
                    if (null != section_data["Generic.Title"] && section_data["Generic.Title"].Trim().Length > 0)
                        rv.Add(new DialogConfigLabel() { Title = section_data["Generic.Title"] });
                    if (NpgsqlTranslationOptions.IsInstalled)
                        rv.Add(new DialogConfigStandard() { Title = ProtocolName("direct", "{0}"), UriString = new NpgsqlTranslationOptions().Uri.ToString() });
                    if (OdbcOptions.IsInstalled)
                        rv.Add(new DialogConfigStandard() { Title = ProtocolName("ODBC", "{0}"), UriString = new OdbcOptions().Uri.ToString() });
                    rv.Add(new DialogConfigStandard() { Title = ProtocolName("rest", "{0}"), UriString = new RestDatabaseTranslationOptions().Uri.ToString() });
                    break;
                default:
                    break;

            }
            // The only place the cache is filled, so it always holds a list built with the generic
            // restriction passing.
            return _allDialogs = rv;
        }

        /// <summary>  The configured set of config files.  </summary>
        public static CiTable<string> ConfigFiles
        {
            get
            {
                return COMMON_INI_FILE["Config.Files"];
            }
        }

        /// <summary>
        /// Constants for a dialog: the common ones, overridden by those specific to the named dialog.
        /// </summary>
        public static CiTable<string> DialogConstants(string dialogName)
        {
            // "Common.Const.X" is stored as "Const.X" (Substring(7) drops "Common."), and
            // "Foo.Const.X" for dialog Foo is also stored as "Const.X"; the second loop runs
            // later, so dialog-specific values override common ones.
            var rv = new CiTable<string>();
            foreach (KeyValuePair<string, string> kv in COMMON_INI_FILE["DialogAlternatives"])
                if (kv.Key.StartsWith("Common.Const.", System.StringComparison.CurrentCultureIgnoreCase))
                    rv[kv.Key.Substring(7)] = kv.Value;
            foreach (KeyValuePair<string, string> kv in COMMON_INI_FILE["DialogAlternatives"])
                if (kv.Key.StartsWith(dialogName + ".Const.", System.StringComparison.CurrentCultureIgnoreCase))
                    rv[kv.Key.Substring(dialogName.Length + 1)] = kv.Value;
            return rv;
        }

        /// <summary>
        /// Whether the current user, computer or configured variables match the restriction spec.
        /// </summary>
        public static bool IsAllowedForCurrent(string restrictionSpec)
        {
            // Null, empty or "all" (any case) allows every user and host without any network
            // lookup.
            if (null == restrictionSpec)
                return true;
            if (restrictionSpec.Length == 0)
                return true;
            if ("all".Equals(restrictionSpec, System.StringComparison.CurrentCultureIgnoreCase))
                return true;

            IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            string username = System.Environment.UserDomainName + @"\" + System.Environment.UserName;
            // Entries are comma-separated and untrimmed, and the first matching entry returns
            // true.
            foreach (string spec in restrictionSpec.Split(','))
            {
                if ((Regex.IsMatch(spec, @"\d+\.\d+") || Regex.IsMatch(spec, @"^[\w\.\-\*]+$")) && isValidIP(spec, addresses, Dns.GetHostName()))
                    return true;
                if (spec.Contains('\\'))
                {
                    // The spec is regex-escaped and the escaped star becomes (\w+), anchored at
                    // both ends, so "CORP\*" matches "CORP\anyuser" but not "CORP\any.user".
                    Regex user_name = new Regex("^" + Regex.Escape(spec).Replace(@"\*", @"(\w+)") + "$");
                    commonLogger.log("config-detail", "Checking user " + username + " against " + user_name);
                    if (user_name.IsMatch(username))
                        return true;
                }
                else if (spec.Contains("}="))
                {
                    // For "${Var}=pattern", the left side is interpolated with empty tables and
                    // the right side becomes a regex with * as (\w+); it is unanchored, so a
                    // partial match counts, and text after a second '=' is ignored.
                    string[] bits = spec.Split('=');
                    string value = VarInterpolation.Vars_Interpolation(bits[0], new CiTable<string>(), new CiTable<string>(), commonLogger, null);
                    Regex val_regex = new Regex(bits[1].Replace("*", "(\\w+)"));
                    commonLogger.log("config-detail", "Checking " + bits[0] + " = " + value + " against " + val_regex);
                    if (val_regex.IsMatch(value))
                        return true;
                }
            }
            // Reached only when no entry matched.
            commonLogger.log("config-detail", "Restriction " + restrictionSpec + " does not include current user or IP. False.");
            return false;
        }

        /// <summary>
        /// Display name of a protocol, taken from the Display section if configured there.
        /// </summary>
        public static string ProtocolName(string name, string format)
        {
            // A Display "Protocol.<name>" entry overrides the name; {0} is substituted with a
            // plain Replace, so any other braces in the format remain literal.
            if (null != COMMON_INI_FILE["Display"]["Protocol." + name])
                name = COMMON_INI_FILE["Display"]["Protocol." + name];

            return format.Replace("{0}", name);
        }

        /// <summary>  Unique plugin name for logging etc. </summary>
        public static string PLUGIN_LONG_NAME
        {
            get
            {
                // The resource default is written back into the shared table, so later reads
                // return the same value without recomputing it.
                if (null == COMMON_INI_FILE["Display"]["PluginLongName"])
                    COMMON_INI_FILE["Display"]["PluginLongName"] = PluginResources.Plugin_NiceName;
                return COMMON_INI_FILE["Display"]["PluginLongName"];
            }
        }
        /// <summary> Human readable name of plugin for display purposes. </summary>
        public static string PLUGIN_SHORT_NAME
        {
            get
            {
                // Same write-back pattern as PLUGIN_LONG_NAME, under its own key.
                if (null == COMMON_INI_FILE["Display"]["PluginShortName"])
                    COMMON_INI_FILE["Display"]["PluginShortName"] = PluginResources.Plugin_NiceName;
                return COMMON_INI_FILE["Display"]["PluginShortName"];
            }
        }

        /// <summary>
        /// The full phrase is replaced first; replacing "Database" first would break it apart, and
        /// the long-name substitution would never match.
        /// </summary>
        public static string RenamedResource(string resource)
        {
            return resource.Replace("Database Translation Provider", PLUGIN_LONG_NAME).Replace("Database", PLUGIN_SHORT_NAME);
        }

        public static string[] Compatibilities(string name)
        {
            try
            {
                // A configured Compatibility entry wins and is split on commas without trimming;
                // if it is missing or the lookup throws, built-in lists are used by name, and an
                // unknown name yields an empty array.
                string results = COMMON_INI_FILE["Compatibility"][name];
                if (null != results)
                    return results.Split(',');
            }
            catch
            {
            }

            if ("Protocol.Schemes.direct".Equals(name, System.StringComparison.CurrentCultureIgnoreCase))
                return new string[] { "directdb", "pgteambase", "svsql" };

            if ("Protocol.Schemes.odbc".Equals(name, System.StringComparison.CurrentCultureIgnoreCase))
                return new string[] { "odbcdb", "svodbc" };
            if ("Protocol.Schemes.rest".Equals(name, System.StringComparison.CurrentCultureIgnoreCase))
                return new string[] { "restdb", "svhttp" };

            if ("Direct.View.Meta".Equals(name, System.StringComparison.CurrentCultureIgnoreCase))
                return new string[] { "meta_view", "meta_info", "meta", "options" };

            return new string[] { };
        }

        public static string DialogDefault(string type, string name, string defaultValue)
        {
            try
            {
                // A type-specific key takes precedence over the "all." key; an empty value counts
                // as unset, a found value is interpolated, and any exception falls back to the
                // caller's default.
                string adv_table_default = COMMON_INI_FILE["DialogDefaults"][type + "." + name];
                if (null == adv_table_default)
                    adv_table_default = COMMON_INI_FILE["DialogDefaults"]["all." + name];
                if (null == adv_table_default)
                    return defaultValue;
                if (adv_table_default.Length == 0)
                    return defaultValue;
                return VarInterpolation.Vars_Interpolation(adv_table_default, new CiTable<string>(), new CiTable<string>(), commonLogger, null);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static bool isForced(string type, string name)
        {
            try
            {
                // This is a substring test on the raw "forced" string, so "a.b" is reported forced
                // if the entry lists "xa.bc"; a missing entry throws on null and yields false.
                return COMMON_INI_FILE["DialogDefaults"]["forced"].Contains(type + "." + name);
            }
            catch
            {
                return false;
            }
        }

        public static bool isHidden(string type, string name)
        {
            try
            {
                // Same substring test against the "hidden" entry, with the same false result when
                // it is absent.
                return COMMON_INI_FILE["DialogDefaults"]["hidden"].Contains(type + "." + name);
            }
            catch
            {
                return false;
            }
        }

        //////////////////
        ////// Privatish statics.

        static List<DialogConfig> _allDialogs = null;

        internal static bool isValidIP(string pattern, IPAddress[] list, string hostName)
        {
            if (pattern.Contains("/"))
            {
                // Use mask
                string[] bit = pattern.Split('/');
                // A non-numeric or above-255 prefix throws here, and IsAllowedForCurrent does not
                // catch it.
                byte nBits = byte.Parse(bit[1]);
                IPAddress subnet = SubnetMask.CreateByNetBitLength(nBits);
                IPAddress match = IPAddress.Parse(bit[0]);

                foreach (IPAddress found_ip in list)
                {
                    bool inSameSubnet = found_ip.IsInSameSubnet(match, subnet);
                    if (commonLogger != null)
                        commonLogger.log("config-detail", "Checking for host " + hostName
                            + " IP " + found_ip + " against " + match
                            + " for mask " + subnet + " size " + nBits + " = " + inSameSubnet);
                    if (inSameSubnet)
                        return true;
                }
            }
            else if (Regex.IsMatch(pattern, @"(\d{1,3}\.){3}\d{1,3}"))
            {
                IPAddress addr = IPAddress.Parse(pattern);
                foreach (IPAddress allowed in list)
                {
                    bool match = addr.Equals(allowed);
                    if (commonLogger != null)
                        commonLogger.log("config-detail", "Checking for host " + hostName
                            + " IP " + allowed + " equals " + addr + " = " + match);
                    if (match)
                        return true;
                }
            }
            else
            {
                // A blank pattern allows any host.
                if (pattern.Trim().Length == 0)
                    return true;
                // The star becomes (.+) and the regex is unanchored, so "build*" also matches
                // "ci-build01"; it is tried against the local name, then the resolved DNS name,
                // then each alias.
                pattern = pattern.Replace("*", "(.+)");
                bool results = Regex.IsMatch(hostName, pattern);
                if (commonLogger != null)
                    commonLogger.log("config-detail", "Checking server name " + hostName + " against " + pattern + " = " + results);
                if (results)
                    return true;
                results = Regex.IsMatch(Dns.GetHostEntry(hostName).HostName, pattern);
                if (commonLogger != null)
                    commonLogger.log("config-detail", "Checking hostname " + Dns.GetHostEntry(hostName).HostName + " against " + pattern + " = " + results);
                if (results)
                    return true;

                foreach (string alt in Dns.GetHostEntry(hostName).Aliases)
                {
                    results = Regex.IsMatch(alt, pattern);
                    if (commonLogger != null)
                        commonLogger.log("config-detail", "Checking alias " + alt + " against " + pattern + " = " + results);
                    if (results)
                        return true;
                }
            }
            // No address, subnet or name matched.
            return false;
        }
    }
}
