/*
 * Reads settings for one translation-provider instance from an INI file and turns them into
 * numeric limits, connection strings, HTTP proxies, loggers, local translation-memory proxies and
 * filtered translation units. Many lookups go through checkForIP, which picks a
 * "Section|client|server" variant of a section that matches this machine and the target server, or
 * else the plain section. It caches each pick in sectionIP. Limit keeps its own per-name cache in
 * limits. Created memories sit in a static table shared by every instance. Logger methods combine
 * the instance file with the common INI file held by AppConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Rest;

namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>
    /// Each instance reads from one IniFile: either the shared global instances config or one built
    /// from a specific path together with that global config.
    /// </summary>
    public class DatabaseInstanceConfig : DatabaseProviderConfig
    {
        /// <summary>
        /// Loaded once per process by the static constructor. It is the default for instances built
        /// without a path and the fallback when a specific path can't be read.
        /// </summary>
        private static readonly IniFile GlobalInstancesConfig;
        /// <summary>
        /// The file every lookup in this instance reads; it is set by whichever constructor ran.
        /// </summary>
        private IniFile INI_FILE;
        /// <summary>
        /// Static, so memories created by one instance are returned to any other instance that asks
        /// with the same key from CreateTmProxy.
        /// </summary>
        private static CiTable<AbstractLocalTranslationMemory> memories; //stockage TMs in progress

        /// <summary>
        /// Cache for Limit, keyed by the full name passed in. Limit treats 0 as "not looked up yet"
        /// and -2 as "looked up, not found". A configured value of 0 is therefore read from the INI
        /// again on each call.
        /// </summary>
        CiTable<int> limits = new CiTable<int>();

        /// <summary>
        /// Runs before first use of the class, so GlobalInstancesConfig is set before either
        /// constructor reads it.
        /// </summary>
        static DatabaseInstanceConfig()
        {
            memories = new CiTable<AbstractLocalTranslationMemory>();//stockage TM
            try
            {
                GlobalInstancesConfig = new IniFile(Path.Combine(AppConfig.Install_Dir, "Instances-Config.ini"));
                AppConfig.commonLogger.log("start", "Global instances config sucessfully loaded from " +
                                       Path.Combine(AppConfig.Install_Dir, "Instances-Config.ini"));
            }
            catch (Exception e)
            {
                // An unreadable or missing Instances-Config.ini is not fatal; an empty IniFile
                // stands in and every lookup falls through to its defaults.
                GlobalInstancesConfig = new IniFile();
                AppConfig.commonLogger.log("start", "Could not read instances config from " +
                                       Path.Combine(AppConfig.Install_Dir, "Instances-Config.ini") + " (" + e.Message + "), use default");
            }
        }


        public DatabaseInstanceConfig()
        {
            // No copy is made: this instance reads the same IniFile object as all other
            // default-built instances.
            this.INI_FILE = GlobalInstancesConfig;
            AppConfig.commonLogger.log("start", "Using default instances config file");
        }

        public DatabaseInstanceConfig(string path)
        {
            try
            {
                // Any failure while loading the specific file, of any exception type, leaves this
                // instance on the global config instead.
                this.INI_FILE = new IniFile(GlobalInstancesConfig, path);
                AppConfig.commonLogger.log("start", "Specific config sucessfully loaded from " + path);
            }
            catch (Exception e)
            {
                this.INI_FILE = GlobalInstancesConfig;
                AppConfig.commonLogger.log("start", "Could not read specific config from " + path + "(" + e.Message + "), use default");
            }
        }


        public CiTable<string> AUTOSUGGEST_LINK_CONFIG
        {
            get { return this.INI_FILE["AutoSuggest.Link"]; }
        }

        public CiTable<string> Payment
        {
            get { return this.INI_FILE["Payment"]; }
        }

        public CiTable<string> Fields
        {
            get { return this.INI_FILE["Fields"]; }
        }

        public CiTable<string> TerminologyConfig
        {
            get
            {
                CiTable<string> section = this.INI_FILE["Terminology"];
                // Fills SrcLang and TraLang with "db" when the Terminology section lacks them,
                // before returning the section.
                foreach (string key in new[] { "SrcLang", "TraLang" }) if (section[key] == null) section[key] = "db";
                return section;
            }
        }

        /// <summary>
        /// Returns an integer limit. name is either a bare key looked up in "Limits" or
        /// "key@Section1,Section2". The first section, in list order, that holds the key wins; its
        /// value is parsed as a double in invariant culture and truncated toward zero. For example,
        /// "maxTime" set to "12.9" gives 12. When no section has the key, the default is
        /// defaultValue if given, else int.MaxValue if the name contains "max" in any case, else
        /// int.MinValue.
        /// </summary>
        public int Limit(string name, string server = null, int? defaultValue = null)
        {
            AppConfig.commonLogger.log("config-detail", "Checking " + name + " server " + server + " default " + defaultValue);
            // -2 marks a name already searched without success. The cache is keyed by name only,
            // not by server, so a found or missing result is reused for every server passed later.
            if (limits[name] == -2)
                if (defaultValue.HasValue) return defaultValue.Value;
                else if (name.ToLower().Contains("max")) return int.MaxValue;
                else return int.MinValue;
            else if (limits[name] != 0) return limits[name];
            else
            {
                string sectionName = "Limits";
                string paramName = name;
                if (name.Contains('@'))
                {
                    sectionName = name.Substring(name.IndexOf('@') + 1);
                    paramName = name.Substring(0, name.IndexOf('@'));
                }

                AppConfig.commonLogger.log("limits", "Searching for " + paramName + " in section " + sectionName);
                foreach (string sectionToScan in sectionName.Split(','))
                {
                    // Resolves the client- or server-specific variant of this section. DNS
                    // exceptions from checkForIP are not caught here and reach the caller.
                    var ipi = checkForIP(sectionToScan, server);
                    AppConfig.commonLogger.log("config-detail", "IP section = " + ipi);
                    if (INI_FILE[ipi] != null
                        && INI_FILE[ipi][paramName] != null
                        )
                    {
                        int result;
                        try
                        {
                            // Parses through double so values like "30.5" are accepted. The parsed
                            // int is cached under the full name before being returned.
                            limits[name] = result = (int)double.Parse(INI_FILE[ipi][paramName], System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (IndexOutOfRangeException)
                        {
                            // When storing into the cache raises IndexOutOfRangeException, the
                            // value is parsed again and returned without being cached.
                            result = (int)double.Parse(INI_FILE[ipi][paramName], System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (Exception)
                        {
                            // Any other failure, such as text that isn't a number, skips this
                            // section and tries the next one in the list.
                            continue;
                        }
                        return result;
                    }
                }
                try
                {
                    // Records the miss so that the recursive call below takes the -2 branch and
                    // returns the default value.
                    limits[name] = -2;
                }
                catch { }
                return  Limit(name, server, defaultValue); //simulate other key match
            }
        }

        /// <summary>
        /// Maps "section|server" to the resolved section name. Only non-null results are stored, so
        /// a section that doesn't exist is resolved again on each call.
        /// </summary>
        private readonly CiTable<string> sectionIP = new CiTable<string>();
        
        /// <summary>
        /// Picks the section to read for sectionName. Every INI section named "sectionName|client"
        /// or "sectionName|client|server" is a candidate. The client part must pass isValidIP
        /// against this machine's addresses and host name. The server part is checked against the
        /// server's addresses only when a server is given; with no server, it is ignored. If
        /// nothing matches, the plain section is used when it exists; otherwise the result is null.
        /// </summary>
        private string checkForIP(string sectionName, string server)
        {
            if (sectionIP[sectionName + '|' + server] != null) return sectionIP[sectionName + '|' + server];

            // Both DNS lookups run on every uncached call. Dns.GetHostEntry throws when the server
            // name can't be resolved.
            IPAddress[] aipClient = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            IPAddress[] aipServer = string.IsNullOrEmpty(server)? null: Dns.GetHostEntry(server).AddressList;
            HashSet<string> matches = new HashSet<string>();
            foreach (string name in INI_FILE.Keys)
            {
                if (name.StartsWith(sectionName + '|', StringComparison.CurrentCultureIgnoreCase))
                {
                    string[] split = name.Split('|');
                    if (AppConfig.commonLogger != null) AppConfig.commonLogger.log("config-detail", "Found specific section " + sectionName + " for client " + split[1] + (split.Length >= 3? " server " + split[2]: ""));
                    if (isValidIP(split[1], aipClient, Dns.GetHostName()))
                    {
                        if (aipServer != null && split.Length >= 3)
                        {
                            if (!isValidIP(split[2], aipServer, server)) continue;
                        }
                        matches.Add(name);
                    }
                }
            }
            if (matches.Count > 0)
            {
                // Several matching variants are accepted, but only one is used; the warning lets a
                // maintainer spot overlapping client patterns in the INI.
                if (matches.Count > 1) AppConfig.commonLogger.log("config", "Warning : " + matches.Count + " possible keys for " + sectionName);
                AppConfig.commonLogger.log("config", "For section " + sectionName + ", using " + matches.First());
                // Stores the pick so later calls for the same section and server skip DNS and the
                // section scan.
                return sectionIP[sectionName + '|' + server] = matches.First();
            }
            else if (INI_FILE[sectionName] != null)
            {
                if (AppConfig.commonLogger != null) AppConfig.commonLogger.log("config", "Using default section " + sectionName);
                return sectionIP[sectionName + '|' + server] = sectionName;
            }
            else
            {
                if (AppConfig.commonLogger != null) AppConfig.commonLogger.log("config", "Default section " + sectionName + " does not exist at all");
                return null;
            }
        }

        /// <summary>
        /// Returns true once the elapsed time reaches queryCount times the "maxTime" limit for the
        /// server. With maxTime = 30 and queryCount = 2, that happens after 60 seconds. An
        /// unconfigured maxTime yields int.MaxValue, so the result stays false. Any exception,
        /// including DNS failures inside Limit, also gives false.
        /// </summary>
        public bool IsTooLate(DateTime startTime, string server, int queryCount = 1)
        {
            try
            {
                if (DateTime.Now.Subtract(startTime).TotalSeconds  >= queryCount * (double)Limit("maxTime", server)) return true;
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Builds a "name=value;" connection string from keys in the mode's resolved section that
        /// start with "mode_". The prefix is removed and underscores become spaces. For example,
        /// with mode "Odbc", the key "Odbc_Data_Source" with value "x" becomes "Data Source=x;".
        /// When no section resolves, the result is an empty string.
        /// </summary>
        public string DirectConnectionParams(string server, string mode)
        {
            StringBuilder sb = new StringBuilder();
            string id = checkForIP(mode, server);
            if (id != null)
            {
                foreach (KeyValuePair<string,string> pair in INI_FILE[id])
                    if (pair.Key.StartsWith(mode + "_", StringComparison.CurrentCultureIgnoreCase))
                        sb.Append(pair.Key.Substring(mode.Length + 1).Replace('_', ' ')).Append("=").Append(pair.Value).Append(";");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Case-insensitive substring test on the QueryDefs entry for name. A missing entry gives
        /// false.
        /// </summary>
        public bool IsQueryDef(string name, string value)
        {
            if (INI_FILE["QueryDefs"][name] == null) return false;
            return INI_FILE["QueryDefs"][name].ToLower().Contains(value.ToLower());
        }

        /// <summary>
        /// Finds the proxy to reach server, in three steps. First, if the default proxy already
        /// bypasses server, that proxy is returned. Second, if the resolved "Http" section has any
        /// key starting with "Proxy", a proxy is built from it. Third, a client-matching
        /// "Http.Proxy|client" section in the common INI is used, or else plain "Http.Proxy". When
        /// that section is non-empty, it replaces WebRequest.DefaultWebProxy for the whole process.
        /// </summary>
        public IWebProxy GetLocalHttpProxy(string server, ILogger logger)
        {
            if (WebRequest.DefaultWebProxy != null && WebRequest.DefaultWebProxy.IsBypassed(new Uri("http://" + server + "/")))
            {   
                logger.log("config", "HTTP proxy not needed for " + server);
                return WebRequest.DefaultWebProxy;
            }
            // checkForIP may return null here when no Http section exists; the ini != null test
            // then sends the code to the common-INI branch.
            string checkName = checkForIP("Http", server);
            CiTable<string> ini = INI_FILE[checkName];
            if (ini != null && ini.Keys.Any(st => st.StartsWith("Proxy")))
            {
                logger.log("config", "Using local configured proxy (" + checkName + ")");
                return ConfigHttpProxy(ini, server, logger);
            }
            else
            {
                checkName = "Http.Proxy";
                IPAddress[] aipClient = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                logger.log("config", "Using section HTTP.Proxy");
                foreach (string name in AppConfig.COMMON_INI_FILE.Keys)
                {
                    if (name.StartsWith("Http.Proxy|", StringComparison.CurrentCultureIgnoreCase))
                    {
                        string[] split = name.Split('|');
                        if (AppConfig.commonLogger != null) AppConfig.commonLogger.log("config", "Found specific section " + checkName + " for client " + split[1] + (split.Length >= 3 ? " server " + split[2] : ""));
                        // Only the client part is checked in this scan; a server part in the
                        // section name is ignored. Later matching sections overwrite earlier ones.
                        if (isValidIP(split[1], aipClient, Dns.GetHostName()))
                        {
                            checkName = name; //last match is best match
                        }
                    }
                }
                if (AppConfig.COMMON_INI_FILE[checkName] != null && AppConfig.COMMON_INI_FILE[checkName].Count > 0) 
                {
                    logger.log("config", "Reconfiguring default http proxy as " + checkName);
                    WebRequest.DefaultWebProxy = ConfigHttpProxy(AppConfig.COMMON_INI_FILE[checkName], server, logger);
                }
                return WebRequest.DefaultWebProxy;
            }
        }

        /// <summary>
        /// Builds a proxy from a section. A missing or empty "Proxy" value means the default proxy.
        /// "host:port" is split at the first colon, so "proxy.local:8080" gives host "proxy.local"
        /// and port 8080. The value must be plain host:port, because text after the colon goes
        /// through int.Parse and throws if it isn't a number. Anything without a colon is passed
        /// whole to WebProxy.
        /// </summary>
        static IWebProxy ConfigHttpProxy(CiTable<string> ini, string server, ILogger logger)
        {
            if (ini == null) return WebRequest.DefaultWebProxy;
            if (ini.Count == 0) return WebRequest.DefaultWebProxy;
            IWebProxy proxy;
            string proxyVal = ini["Proxy"];
            if (proxyVal == null)
            {
                logger.log("config", "Common http proxy retreived from Internet explorer");
                proxy = WebRequest.DefaultWebProxy;
            }
            else if (proxyVal.Length == 0)
            {
                logger.log("config", "Common http proxy retreived from Internet explorer");
                proxy = WebRequest.DefaultWebProxy;
            }
            else if (proxyVal.Contains(":"))
            {
                logger.log("config", "Http proxy set to " + proxyVal);
                proxy = new WebProxy(proxyVal.Substring(0, proxyVal.IndexOf(":")),
                                    int.Parse(proxyVal.Substring(proxyVal.IndexOf(":") + 1)));
            }
            else
            {
                logger.log("config", "Http proxy set to " + proxyVal);
                proxy = new WebProxy(proxyVal);
            }
            // Only the exact lowercase text "false" turns off local bypass. It has an effect only
            // when the proxy is a WebProxy.
            if ("false".Equals(ini["Proxy.BypassLocal"]))
            {
                WebProxy webProxy = proxy as WebProxy;
                if (webProxy != null) webProxy.BypassProxyOnLocal = false;
            }
            // Credentials are not set for a proxy the server bypasses, nor for one that already
            // has credentials.
            if (proxy.IsBypassed(new Uri("http://" + server + "/")))
            {
                logger.log("config", "Proxy is not needed for " + server + "; bypass.");
                return proxy;
            }
            if (proxy.Credentials != null)
            {
                logger.log("config", "Proxy already authenticated.");
                return proxy;
            }

            if (ini["Proxy.User"] != null
                && ini["Proxy.User"].Length > 0)
            {
                // The user name may contain variables interpolated against the same section. The
                // value "#Ask" in any case becomes an empty user name.
                string proxyUser = VarInterpolation.Vars_Interpolation(ini["Proxy.User"], ini, new CiTable<string>(), AppConfig.commonLogger, null);
                AppConfig.commonLogger.log("config", "Setting proxy credentials to " + ini["Proxy.User"]);
                if ("#Ask".Equals(proxyUser, StringComparison.CurrentCultureIgnoreCase)) proxyUser = "";
                if (ini["Proxy.Password"] != null
                    && ini["Proxy.Password"].Length > 0)
                {
                    logger.log("config", "Taking proxy password from ini file");
                    proxy.Credentials = new NetworkCredential(proxyUser, ini["Proxy.Password"]);
                }
                else
                {
                    // Without a password in the INI, the user is prompted in a modal dialog. If
                    // the dialog does not return OK, the proxy is returned with no credentials.
                    logger.log("config", "Asking proxy password to user");
                    var ConfDialog = new RestDatabaseProviderConfDialog(proxy);
                    if (ConfDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        proxy.Credentials = ConfDialog.GetCredentials();
                }
            }

            return proxy;
        }


        /// <summary>
        /// Returns the local translation memory used as a proxy or cache for one provider and
        /// language pair. The location comes from "Sdltm.Cache" or "Sdltm.Proxy", and a missing or
        /// empty location gives null. The cache key encodes options, flag and languages; for
        /// example, ShortName "a/b", cache true and en-US to fr-FR give
        /// "Proxy-a_b-True-en-US-fr-FR". The slash is replaced so the key has no '/'.
        /// </summary>
        public AbstractLocalTranslationMemory CreateTmProxy(DatabaseTranslationProviderLanguageDirection ld, DatabaseTranslationOptions opt, bool cache)
        {
            string key = "Proxy-" + opt.ShortName.Replace("/", "_") + '-' + cache + '-' + ld.SourceLanguage + "-" + ld.TargetLanguage;
            if (memories[key] != null) return memories[key];
            string dest = INI_FILE["Sdltm." + (cache ? "Cache" : "Proxy")]["Location"];
            if (dest == null) return null;
            if (dest.Length == 0) return null;
            ILogger logger = getLogger(opt);

            // Locations containing '{' are interpolated with the properties of the translation
            // options, so one INI entry can yield a different path per provider.
            if (dest.Contains('{'))
            {
                CiTable<string> prop = new CiTable<string>();
                opt.fillProperties(prop);
                dest = VarInterpolation.Vars_Interpolation(dest, prop, new CiTable<string>(), logger, null);
            }
            // Splits at the first comma only: "a,b,c" tries "a", then "b,c" as one location when
            // "a" yields null.
            if (dest.Contains(','))

            {
                AbstractLocalTranslationMemory test = CreateTmProxy(ld, opt, dest.Substring(0, dest.IndexOf(',')), key, INI_FILE["Sdltm." + (cache ? "Cache" : "Proxy")]);
                if (test == null)
                    return CreateTmProxy(ld, opt, dest.Substring(dest.IndexOf(',') + 1), key, INI_FILE["Sdltm." + (cache ? "Cache" : "Proxy")]);
                else
                    return test;
            }
            logger.log("sdltm-proxy", "Creating SDLTM " + (cache ? "cache" : "proxy") + " in " + dest);
            return memories[key] = CreateTmProxy(ld, opt, dest, key, INI_FILE["Sdltm." + (cache ? "Cache" : "Proxy")]);
        }

        /// <summary>
        /// Creates or opens the memory at dest. Fuzzy indexes and recognizers come from the
        /// Sdltm.Proxy section. Enum.Parse accepts comma-separated flag names such as
        /// "RecognizeDates, RecognizeNumbers". Text it can't parse keeps the defaults set just
        /// above. dest "#Memory", in any case, gives an in-memory TM instead of a file.
        /// </summary>
        AbstractLocalTranslationMemory CreateTmProxy(DatabaseTranslationProviderLanguageDirection ld, DatabaseTranslationOptions opt, string dest, string key, CiTable<string> conf)
        {

            string val;
            FuzzyIndexes indexes = FuzzyIndexes.SourceWordBased;//default
            if ((val = INI_FILE["Sdltm.Proxy"]["Sdltm.FuzzyIndexes"]) != null)
            try
            {
                indexes = (FuzzyIndexes)Enum.Parse(typeof(FuzzyIndexes), val);
            }
            catch { }
            BuiltinRecognizers recognizers = BuiltinRecognizers.RecognizeDates | BuiltinRecognizers.RecognizeTimes | BuiltinRecognizers.RecognizeNumbers | BuiltinRecognizers.RecognizeAcronyms | BuiltinRecognizers.RecognizeVariables | BuiltinRecognizers.RecognizeMeasurements;
            if ((val = INI_FILE["Sdltm.Proxy"]["Sdltm.Recognizers"]) != null)
                try
                {
                    recognizers = (BuiltinRecognizers)Enum.Parse(typeof(BuiltinRecognizers), val);
                }
                catch { }

            var logger = getLogger(opt);
            logger.log("sdltm-proxy", "Creating sdltm proxy file in " + dest);
            logger.log("sdltm-proxy-details","Indexes = " + indexes);
            logger.log("sdltm-proxy-details","Recognizers = " + recognizers);

            AbstractLocalTranslationMemory tm;
            if (dest.Equals("#Memory", StringComparison.CurrentCultureIgnoreCase))
                tm = new InMemoryTranslationMemory(key, ld.SourceLanguage, ld.TargetLanguage, indexes, recognizers);
            else
            {
                // onExist decides what to do with an existing file: rewrite, erase or overwrite
                // delete it and recreate; fail returns null; reuse, an empty value or any other
                // value tries to open it.
                if (File.Exists(dest))
                {
                    string onExist = INI_FILE["Sdltm.Proxy"]["onExist"];
                    if (onExist == null) onExist = "reuse";
                    if (onExist.Length == 0) onExist = "reuse";

                    switch (onExist.ToLower())
                    {
                        case "rewrite":
                        case "erase":
                        case "overwrite":
                            logger.log("sdltm-proxy-details", dest + " already exists. Overwrite it.");
                            File.Delete(dest);
                            // After the delete the file no longer exists, so this recursive call
                            // goes to the create branch. An exception from File.Delete is not
                            // caught and reaches the caller.
                            tm = CreateTmProxy(ld, opt, dest, key, conf);
                            break;
                        case "fail":
                            logger.log("sdltm-proxy-details", dest + " already exists. Use another one.");
                            tm = null;
                            break;
                        case "reuse":
                        default:
                            logger.log("sdltm-proxy-details", dest + " already exists. Try to re-use it.");
                            try
                            {
                                tm = new FileBasedTranslationMemory(dest);
                            }
                            catch (Exception e)
                            {
                                logger.log("", "Can not use " + dest + " as sdltm proxy : " + e.Message);
                                tm = null;
                            }
                            break;
                    }
                }
                else
                {
                    logger.log("sdltm-proxy-details", dest + " does not exist. Create it.");
                    try
                    {
                        // Uses reflection for the six-argument constructor. If no such constructor
                        // is found, GetConstructor returns null; the resulting
                        // NullReferenceException is caught below and the result is null, as for
                        // any other creation failure.
                        tm = typeof(FileBasedTranslationMemory).GetConstructor(new[] { typeof(string), typeof(string), typeof(System.Globalization.CultureInfo), typeof(System.Globalization.CultureInfo), typeof(FuzzyIndexes), typeof(BuiltinRecognizers) })
                            .Invoke(new object[] { dest, "Proxy for " + opt.LongName, ld.SourceLanguage, ld.TargetLanguage, indexes, recognizers }) as FileBasedTranslationMemory;
                    }
                    catch (Exception e)
                    {
                        logger.log("", "Cannot create SDLTM proxy as file: " + e.Message);
                        tm = null;
                    }
                }
            }
            return tm;
        }


        /// <summary>
        /// Builds import settings for writing into the proxy memory. Defaults are set first: merge
        /// fields, add new fields, keep existing units, and no filter. Any "Import.*" key in
        /// Sdltm.Proxy then overrides its setting. Unparsable values are ignored and keep the
        /// default.
        /// </summary>
        public ImportSettings TmProxySettings()
        {
            ImportSettings settings = new ImportSettings();
            settings.CheckMatchingSublanguages = false;
            settings.ConfirmationLevels = null;
            settings.ExistingFieldsUpdateMode = ImportSettings.FieldUpdateMode.Merge;
            settings.NewFields = ImportSettings.NewFieldsOption.AddToSetup;
            settings.OverwriteExistingTUs = false;
            settings.TUProcessingMode = ImportSettings.ImportTUProcessingMode.ProcessBothTUs;
            settings.Filter = null;

            string value;
            if ((value = INI_FILE["Sdltm.Proxy"]["Import.AcronymsAutoSubstitution"]) != null)
            {
                try
                {
                    settings.AcronymsAutoSubstitution = bool.Parse(value);
                }
                catch { }
            }
            if ((value = INI_FILE["Sdltm.Proxy"]["Import.AlignmentQuality"]) != null)
            {
                try
                {
                    settings.AlignmentQuality = int.Parse(value);
                }
                catch { }
            }
            if ((value = INI_FILE["Sdltm.Proxy"]["Import.CheckMatchingSublanguages"]) != null)
            {
                try
                {
                    settings.CheckMatchingSublanguages = bool.Parse(value);
                }
                catch { }
            }
            if ((value = INI_FILE["Sdltm.Proxy"]["Import.InvalidTranslationUnitsExportPath"]) != null)
                settings.InvalidTranslationUnitsExportPath = VarInterpolation.Vars_Interpolation(INI_FILE["Sdltm.Proxy"]["Import.InvalidTranslationUnitsExportPath"], new CiTable<string>(), new CiTable<string>(), AppConfig.commonLogger, null);
            return settings;
        }

        /// <summary>
        /// A value is applied only when the limit is positive. With no default, a missing
        /// Search.MinScore yields int.MinValue and a missing Search.MaxResults yields 0, so both
        /// leave the settings unchanged.
        /// </summary>
        public void FillSearchSettings(SearchSettings settings)
        {
            int res;
            if ((res = Limit("Search.MinScore@Sdltm.Proxy", null)) > 0)
                settings.MinScore = res;
            if ((res = Limit("Search.MaxResults@Sdltm.Proxy", null, 0)) > 0)
                settings.MaxResults = res;
            // Only when Search.Parameters is exactly "Limits" (case-sensitive) are both values
            // taken from the Limits section. Missing values then become int.MinValue for minScore
            // and int.MaxValue for maxResultsCount, as the name contains "max".
            if ("Limits".Equals(INI_FILE["Sdltm.Proxy"]["Search.Parameters"]))
            {
                settings.MinScore = Limit("minScore", null);
                settings.MaxResults = Limit("maxResultsCount", null);
            }
        }

        /// <summary>
        /// Finds the display-properties section for a type, from most to least specific. Text from
        /// the first '(' is dropped. Then "Properties.TradosDisplay:type" is tried, with its
        /// client/server variant. If that section is missing or empty, the part before the first
        /// dot is removed and the lookup retried. For example, "sql.oracle(x)" tries ":sql.oracle",
        /// then ":oracle", then the plain section.
        /// </summary>
        public CiTable<string> PROPERTIES_DISPLAY(string type, string server)
        {
            if (type == null) type = "";
            if (type.Contains('(')) return PROPERTIES_DISPLAY(type.Substring(0, type.IndexOf('(')), server);
            if (INI_FILE[checkForIP(("Properties.TradosDisplay:" + type), server)] != null)
                if (INI_FILE[checkForIP(("Properties.TradosDisplay:" + type), server)].Count > 0)
                    return INI_FILE[checkForIP(("Properties.TradosDisplay:" + type), server)];
            if (type.Contains('.')) return PROPERTIES_DISPLAY(type.Substring(type.IndexOf('.') + 1), server);
            return INI_FILE["Properties.TradosDisplay"];
        }

        /// <summary>
        /// Same lookup as PROPERTIES_DISPLAY for "Properties.DatabaseStore". A non-empty
        /// alternative wins unless the configured section's "_Priority" starts with "Config", in
        /// which case the configured section is returned.
        /// </summary>
        public CiTable<string> PROPERTIES_STORE(string type, CiTable<string> alternative, string server)
        {
            if (alternative != null && alternative.Count > 0)
            {
                CiTable<string> configured = PROPERTIES_STORE(type, null, server);
                if (configured["_Priority"] == null || !configured["_Priority"].StartsWith("Config", StringComparison.CurrentCultureIgnoreCase)) return alternative;
                else return configured;
            }

            if (type == null) type = "";
            if (type.Contains('(')) return PROPERTIES_STORE(type.Substring(0, type.IndexOf('(')), alternative, server);
            if (INI_FILE[checkForIP(("Properties.DatabaseStore:" + type), server)] != null)
                if (INI_FILE[checkForIP(("Properties.DatabaseStore:" + type), server)].Count > 0)
                    return INI_FILE[checkForIP(("Properties.DatabaseStore:" + type), server)];
            if (type.Contains('.')) return PROPERTIES_STORE(type.Substring(type.IndexOf('.') + 1), alternative, server);
            return INI_FILE["Properties.DatabaseStore"];
        }

        /// <summary>
        /// Returns a logger for the options. A null config, or any exception while building a
        /// logger, gives the common logger, or a NullLogger when none exists.
        /// </summary>
        public ILogger getLogger(DatabaseTranslationOptions config)
        {
            if (config == null)
            {
                if (AppConfig.commonLogger == null) return new NullLogger();
                return  AppConfig.commonLogger;
            }
            try {
                return this.getLogger(config, this.useSpecificLogger(config));
            }
            catch
            {
                if (AppConfig.commonLogger == null) return new NullLogger();
                return AppConfig.commonLogger;
            }
        }

        /// <summary>
        /// Decides the logging mode. The common INI's SpecificLogging.Use applies, and a missing or
        /// empty value becomes "YES". "CONFIG" defers to this instance's Logging.Specific section.
        /// The "NO" fallback below can only apply after that deferral, since earlier nulls were
        /// already replaced.
        /// </summary>
        public string useSpecificLogger(DatabaseTranslationOptions config)
        {
            string useSpecific = AppConfig.COMMON_INI_FILE["Logging.Common"]["SpecificLogging.Use"];
            if (useSpecific == null || useSpecific.Length == 0) useSpecific = "YES"; //if property missing/invalid, use specific logger
            if ("CONFIG".Equals(useSpecific, StringComparison.CurrentCultureIgnoreCase)) //if active config, means this instance has its own config
                useSpecific = this.INI_FILE["Logging.Specific"]["SpecificLogging.Use"];
            if (useSpecific == null) useSpecific = "NO";
            AppConfig.commonLogger.log("logger-detail", "Logger use for " + config.ShortName + " is " + useSpecific);
            return useSpecific;
        }

        /// <summary>
        /// Maps the mode to a logger. NULL is silent. NO derives from the common FileLogger without
        /// conditions. MERGE derives from it with common and specific conditions. YES and any
        /// unknown value use a separate file. BOTH writes to both. A null mode throws on ToUpper;
        /// getLogger(config) catches that.
        /// </summary>
        public ILogger getLogger(DatabaseTranslationOptions config, string useSpecific)
        {
            switch (useSpecific.ToUpper())
            {
                case "NULL":
                    return new NullLogger();
                case "NO": //common logger exists
                    try
                    {
                        return new FileLogger(AppConfig.commonLogger as FileLogger, this.INI_FILE["Logging.Common"]["Format"],
                           config.ShortName, null);
                    }
                    catch
                    {
                        return AppConfig.commonLogger;
                    }

                case "MERGE": //common logger exists
                    try
                    {
                        return new FileLogger(AppConfig.commonLogger as FileLogger, this.INI_FILE["Logging.Specific"]["Format"],
                           config.ShortName, getLoggerConditions(config, true));
                    }
                    catch
                    {
                        return AppConfig.commonLogger;
                    }
                case "YES":
                    return this.getSpecificLogger(config);

                case "BOTH":
                    MultipleLogger logs = new MultipleLogger();
                    logs.addLogger(new FileLogger(AppConfig.commonLogger as FileLogger, this.INI_FILE["Logging.Common"]["Format"],
                            config.ShortName, null));
                    logs.addLogger(this.getSpecificLogger(config));
                    return logs;

                default:
                    return this.getSpecificLogger(config);

            }
        }

        /// <summary>
        /// id 0 returns the usual logger. Other ids derive a FileLogger named "ShortName #id" from
        /// that logger. If anything throws, the usual logger is returned instead.
        /// </summary>
        public ILogger getLogger(DatabaseTranslationOptions config, int id)
        {
            ILogger baseLogger = getLogger(config);
            if (id == 0) return baseLogger;
            try
            {

                if (AppConfig.commonLogger != null) AppConfig.commonLogger.log("", "Creating id log #" + id + " for " + config.ShortName + " based on " + baseLogger);
                return new FileLogger(this.getLogger(config) as FileLogger, this.INI_FILE["Logging.Specific"]["Format"],
                    config.ShortName + " #" + id, getLoggerConditions(config, true));

            }
            catch (Exception e)
            {
                if (AppConfig.commonLogger != null) AppConfig.commonLogger.log("", "Failed to create log #" + id + " for " + config.ShortName + " : " + e.Message);
                return this.getLogger(config);
            }
        }

        /// <summary>
        /// Collects the logging conditions. The empty string is always included. Then come the
        /// common conditions (only when includeCommon is set), the instance's "conditions", and
        /// "conditions.&lt;Type&gt;" for the options' type. Values are split on commas without
        /// trimming, so "a, b" yields "a" and " b".
        /// </summary>
        private HashSet<string> getLoggerConditions(DatabaseTranslationOptions config, bool includeCommon)
        {
            HashSet<string> conditions = new HashSet<string>();
            conditions.Add("");
            if (includeCommon)
            {
                string txt = AppConfig.COMMON_INI_FILE["Logging.Common"]["conditions"];
                if (txt != null) if (txt.Length > 0)
                {
                    foreach (string cond in txt.Split(','))
                        conditions.Add(cond);

                }
            }
            CiTable<string> specConfig = this.INI_FILE["Logging.Specific"];
            if (specConfig["conditions"] != null && specConfig["conditions"].Length > 0)
            {
                foreach (string cond in specConfig["conditions"].Split(','))
                    conditions.Add(cond);
            }
            if (config != null)
                if (specConfig["conditions." + config.Type] != null && specConfig["conditions." + config.Type].Length > 0)
                {
                    foreach (string cond in specConfig["conditions." + config.Type].Split(','))
                        conditions.Add(cond);
                }
            return conditions;
        }

        /// <summary>
        /// The file name comes from the instance's Logging.Specific FileName, else the common
        /// SpecificLogging.FileName; with neither, a NullLogger is returned. Names not starting
        /// with a drive letter, such as "C:\", are placed under the install folder or the current
        /// project folder. Path.Combine returns a rooted second path unchanged, so UNC paths
        /// survive.
        /// </summary>
        private ILogger getSpecificLogger(DatabaseTranslationOptions config)
        {
            string filename = this.INI_FILE["Logging.Specific"]["FileName"];
            if (filename == null) filename = AppConfig.COMMON_INI_FILE["Logging.Common"]["SpecificLogging.FileName"];
            if (filename == null) return new NullLogger();
            if (!System.Text.RegularExpressions.Regex.IsMatch(filename, @"^[A-Z]:\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                if ("InstallDir".Equals(AppConfig.COMMON_INI_FILE["Logging.Common"]["SpecificLogging.Location"], StringComparison.CurrentCultureIgnoreCase))
                    filename = Path.Combine(AppConfig.Install_Dir, filename);
                else
                {
                    string currentSDLProject = VarInterpolation.GetStandardVariable("ProjectsView.CurrentProject.Path", (AppConfig.commonLogger != null ? AppConfig.commonLogger : new NullLogger()));
                    if (currentSDLProject != null && currentSDLProject.Length > 0)
                        filename = Path.Combine(currentSDLProject, filename);
                    else
                        filename = Path.Combine(AppConfig.Install_Dir, filename);
                }
            if (filename.Contains("$"))
                filename = VarInterpolation.Vars_Interpolation(filename, new CiTable<string>(), new CiTable<string>(), new NullLogger(), null);
            // Stays 0 when the "ignored" value is missing or not a valid short.
            short ignored = 0;
            try
            {
                ignored = short.Parse(this.INI_FILE["Logging.Specific"]["ignored"]);
            }
            catch { }
            return new FileLogger(filename, this.INI_FILE["Logging.Specific"]["Format"], config.ShortName, getLoggerConditions(config,false),
                this.INI_FILE["Logging.Specific"]["append"],ignored);
        }

        /// <summary>
        /// Applies a regex replacement to each Text element of a segment. ${Random.Int} and
        /// ${Random.Decimal} are drawn once per call, so every match in the segment gets the same
        /// number. The replacement may also use regex group references such as $1. A null
        /// replacement makes the first Regex.Replace throw.
        /// </summary>
        private Segment ReplaceSegment(Segment seg, string match, string replacement)
        {
            // variables available in string replacement
            replacement = System.Text.RegularExpressions.Regex.Replace(replacement, @"\$\{Random\.Int\}", new System.Random().Next().ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            replacement = System.Text.RegularExpressions.Regex.Replace(replacement, @"\$\{Random\.Decimal\}", new System.Random().NextDouble().ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            Segment res = new Segment(seg.Culture);
            foreach (var element in seg.Elements)
            {
                try {
                // For a non-Text element such as a tag, the cast yields null and the Replace call
                // throws; the catch copies the element unchanged.
                res.Add(new Text(System.Text.RegularExpressions.Regex.Replace((element as Text).Value, match, replacement)));
                }
                catch
                {
                    res.Add(element);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns null to drop a translation unit whose tag-free source or target text contains or
        /// matches a configured pattern. The "Contains" checks use culture-sensitive IndexOf.
        /// Otherwise it applies the configured transforms in order: source, target, then both
        /// segments. Each Matches key needs its Replace key, or ReplaceSegment throws.
        /// </summary>
        public TranslationUnit Securize(TranslationUnit tu, ILogger logger)
        {
            string match = INI_FILE["Security"]["ExcludeIf.Source.Contains"];
            if (match != null)
            {
                if (new TaglessElementVisitor().buildString(tu.SourceSegment).IndexOf(match) >= 0) return null;
            }
            match = INI_FILE["Security"]["ExcludeIf.Source.Matches"];
            if (match != null)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(new TaglessElementVisitor().buildString(tu.SourceSegment), match)) return null;
            }
            match = INI_FILE["Security"]["ExcludeIf.Target.Contains"];
            if (match != null)
            {
                if (new TaglessElementVisitor().buildString(tu.TargetSegment).IndexOf(match) >= 0) return null;
            }
            match = INI_FILE["Security"]["ExcludeIf.Target.Matches"];
            if (match != null)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(new TaglessElementVisitor().buildString(tu.TargetSegment), match)) return null;
            }

            match = INI_FILE["Security"]["Transform.Source.Matches"];
            if (match != null)
            {
                tu = new TranslationUnit(tu);
                tu.SourceSegment = this.ReplaceSegment(tu.SourceSegment, match, INI_FILE["Security"]["Transform.Source.Replace"]);
            }
            match = INI_FILE["Security"]["Transform.Target.Matches"];
            if (match != null)
            {
                tu = new TranslationUnit(tu); tu.TargetSegment = this.ReplaceSegment(tu.TargetSegment, match, INI_FILE["Security"]["Transform.Target.Replace"]);
            }
            // Runs after the source and target transforms, so its pattern sees text those
            // transforms have already changed.
            match = INI_FILE["Security"]["Transform.AnySegment.Matches"];
            if (match != null)
            {
                tu = new TranslationUnit(tu);
                tu.SourceSegment = this.ReplaceSegment(tu.SourceSegment, match, INI_FILE["Security"]["Transform.AnySegment.Replace"]);
                tu.TargetSegment = this.ReplaceSegment(tu.TargetSegment, match, INI_FILE["Security"]["Transform.AnySegment.Replace"]);
            }
            return tu;
        }
    }
}
