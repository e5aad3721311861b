/*
 * Registers one provider class under the "Direct" and "ODBC" subtype names, and hands out a
 * language-direction object for each requested pair. OdbcOptions holds the ODBC settings (DSN,
 * table, user, password) in the shared URI builder, filled from dialog defaults or from a URI. It
 * reads the server name and database for the DSN from the machine's ODBC registry keys, and lists
 * the installed PostgreSQL drivers and DSNs. Before commands run, it rewrites named SQL parameters
 * as positional ones and builds the ODBC connection string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using StudioPlugin.TranslationProvider.Common;
using System.Text;

// This sub-assembly implements direct access to predefined ODBC data source, implements the 
// connection string generation in direct access mode, generates the configuration dialog for
// ODBC access mode and provide support for defaulting parameters in direct access.

namespace StudioPlugin.TranslationProvider.Database.Direct {
    public class DirectDatabaseTranslationProvider : DatabaseTranslationProvider {

        /// <summary>
        /// Both subtype names map to the same provider class, so the options type registered with
        /// each name is what sets the behaviour.
        /// </summary>
        internal static void Register() {
            DatabaseTranslationProviderFactory.RegisterSubtype("Direct", typeof(NpgsqlTranslationOptions), typeof(DirectDatabaseTranslationProvider));
            DatabaseTranslationProviderFactory.RegisterSubtype("ODBC", typeof(OdbcOptions), typeof(DirectDatabaseTranslationProvider));
        }

        /// <summary>
        /// The "as" cast makes this null when the current Options object is not a SqlOptions.
        /// </summary>
        public SqlOptions DirectOptions { get { return Options as SqlOptions; } set { Options = value; } }

        // The table structure reading (GetStructure, validate, doReadStructure) moved to SqlOptions (001).

        public DirectDatabaseTranslationProvider(SqlOptions options) : base(options) { }

        /// <summary>
        /// Each call builds a new language-direction object bound to this provider.
        /// </summary>
        public override Sdl.LanguagePlatform.TranslationMemoryApi.ITranslationProviderLanguageDirection GetSpecificLanguageDirection(Sdl.LanguagePlatform.Core.LanguagePair languageDirection) {
            return new DirectDatabaseTranslationProviderLanguageDirection(this, languageDirection);
        }

    }

    public class OdbcOptions : SqlOptions
    {
        /// <summary>
        /// The base gets the first entry of the ODBC scheme compatibilities. User id and password
        /// fall back from the "odbc" dialog section to the "all" section, then to an empty string.
        /// </summary>
        public OdbcOptions() : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.ODBC")[0]) {
            DSN = DatabaseProviderConfig.DialogDefault("odbc", "DSN", "");
            Table = DatabaseProviderConfig.DialogDefault("odbc", "table", "MEM");
            UserId = DatabaseProviderConfig.DialogDefault("odbc", "userid", DatabaseProviderConfig.DialogDefault("all", "userid", ""));
            UserPassword = DatabaseProviderConfig.DialogDefault("odbc", "userpass", DatabaseProviderConfig.DialogDefault("all", "userpass", ""));
        }
        /// <summary>
        /// With a non-empty table, a table parameter in the URI is rewritten so that a word
        /// starting with digits gets a leading underscore, e.g. "9tm" becomes "_9tm". Digits inside
        /// a word such as "mem9x" have no word boundary and stay unchanged.
        /// </summary>
        public OdbcOptions(Uri uri) : base(uri) {
            if (Table == null || Table.Length == 0) Table = DatabaseProviderConfig.DialogDefault("odbc", "table", "MEM");
            else if (_uriBuilder["table"] != null) _uriBuilder["table"] = Regex.Replace(_uriBuilder["table"], @"\b(\d+[a-zA-Z_])", "_$1");
        }

        public override DbProviderFactory Driver { get { return OdbcFactory.Instance; } }
        /// <summary>
        /// The first entry always describes the System.Data.Odbc assembly. Each driver subkey under
        /// HKLM Software\ODBC\ODBCINST.INI whose name starts with "PostgreSQL", in any case, adds
        /// its DriverODBCVer value. A missing key returns just the entries gathered so far.
        /// </summary>
        public override String[] DriverInfo {
            get {
                List<String> res = new List<String>();
                Assembly odbcAssembly = Assembly.GetAssembly(typeof(OdbcFactory));
                res.Add(odbcAssembly.GetName().Name + " version " + odbcAssembly.GetName().Version + " for CLR " + odbcAssembly.ImageRuntimeVersion);
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software");
                if (key == null) return res.ToArray();
                key = key.OpenSubKey("ODBC");
                if (key == null) return res.ToArray();
                key = key.OpenSubKey("ODBCINST.INI");
                if (key == null) return res.ToArray();
                foreach (String instDrivers in key.GetSubKeyNames())
                    if (instDrivers.StartsWith("PostgreSQL", StringComparison.CurrentCultureIgnoreCase))
                        res.Add(instDrivers + " version " + key.OpenSubKey(instDrivers).GetValue("DriverODBCVer").ToString());
                return res.ToArray();
            }
        }
        public override OptionsDialog CreateDialog() { return new SystemDatabaseProviderConfDialog(this); }
        /// <summary>
        /// Reads "Servername" from the DSN's key under HKLM Software\ODBC\ODBC.INI only, so a DSN
        /// defined just for the current user falls back to "localhost". Any missing key or value
        /// also gives "localhost".
        /// </summary>
        public override String HostName {
            get { 
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software");
                if (key == null) return "localhost";
                key = key.OpenSubKey("ODBC");
                if (key == null) return "localhost";
                key = key.OpenSubKey("ODBC.INI");
                if (key == null) return "localhost";
                key = key.OpenSubKey(DSN);
                if (key == null) return "localhost";
                object val = key.GetValue("Servername");
                AppConfig.commonLogger.log("", "ODBC server name : " + val);
                if (val != null) return val.ToString();
                return "localhost";
            }
        }
        /// <summary>
        /// Same registry walk as HostName, but reads "Database". The fallback text here is also
        /// "localhost".
        /// </summary>
        public override String Database {
            get {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software");
                if (key == null) return "localhost";
                key = key.OpenSubKey("ODBC");
                if (key == null) return "localhost";
                key = key.OpenSubKey("ODBC.INI");
                if (key == null) return "localhost";
                key = key.OpenSubKey(DSN);
                if (key == null) return "localhost";
                object val = key.GetValue("Database");
                if (val != null) return val.ToString();
                return "localhost";
            } 
        }
        /// <summary>
        /// True when any value name under "ODBC Drivers" contains "PostgreSQL". Unlike DriverInfo,
        /// this match is case-sensitive.
        /// </summary>
        public static bool IsInstalled {
            get {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software");
                if (key == null) return false;
                key = key.OpenSubKey("ODBC");
                if (key == null) return false;
                key = key.OpenSubKey("ODBCINST.INI");
                if (key == null) return false;
                key = key.OpenSubKey("ODBC Drivers");
                if (key == null) return false;
                foreach (String instDrivers in key.GetValueNames())
                    if (instDrivers.Contains("PostgreSQL")) return true;
                return false;
            }
        }
        /// <summary>
        /// Lazily yields DSN names from the local-machine hive and then the current-user hive,
        /// keeping those whose driver text contains "postgresql" in any case. A DSN present in both
        /// hives is yielded twice.
        /// </summary>
        public static IEnumerable<String> ExistingConnections {
            get {
                foreach (RegistryKey machineSection in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser }) {
                    RegistryKey key = machineSection.OpenSubKey("Software\\ODBC\\ODBC.INI\\ODBC Data Sources");
                    if (key == null) continue;
                    foreach (String dsn in key.GetValueNames()) {
                        String driverName = key.GetValue(dsn, "").ToString();
                        if (!driverName.ToLower().Contains("postgresql")) continue;
                        yield return dsn;
                    }
                }
            }
        }

        /// <summary>
        /// The DSN lives in the URI builder, so it travels with the provider URI.
        /// </summary>
        public String DSN { get { return _uriBuilder["DSN"]; } set { _uriBuilder["DSN"] = value; } }
        public override String Section { get { return "ODBC"; } }
        /// <summary>
        /// For example, DSN "tm" and table "MEM" give "tm/MEM".
        /// </summary>
        public override String ShortName { get { return DSN + "/" + Table; } }
        public override String LongName { get { return "odbc:" + DSN + "/" + Table; } }

        public override void CommandRedefine(System.Data.Common.DbCommand command, ILogger logger) {
            logger.log("sql-code", "Rewriting '" + command.CommandText + "', " + command.Parameters.Count + " parameters, as numbered");
            List<DbParameter> newParameters = new List<DbParameter>();
            // Named params like :omg are not supported by ODBC, rewrite them as positional ones
            command.CommandText = Regex.Replace(command.CommandText, @"([^\:]):(\w+)",delegate(Match match) {
                // The pattern needs a non-colon character before the colon, so a cast such as
                // "x::text" and a name at the very start of the text are not rewritten. Every
                // occurrence, even of a repeated name, gets its own positional copy in order of
                // appearance. A name with no matching parameter still becomes "?" but adds no
                // parameter.
                OdbcParameter param = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<OdbcParameter>(command.Parameters), a => a.ParameterName == match.Groups[2].Value);
                if (param != null) {
                    int newIndex = newParameters.Count;
                    DbParameter p = command.CreateParameter();
                    (p as OdbcParameter).OdbcType = param.OdbcType;
                    // ODBC binds "?" markers by position, so the order of newParameters, not these
                    // sequential names, decides the binding.
                    p.ParameterName = "@parameter"+newIndex;
                    p.Value = param.Value;
                    newParameters.Add( p );
                }
                return match.Groups[1].Value + "?";
            });
            // This count is still the old parameter count, because the replacement happens only on
            // the next line.
            logger.log("sql-code", "Rewritten command is '" + command.CommandText + "', " + command.Parameters.Count + " parameters");
            // Clearing has to come after Regex.Replace, since the delegate looks up the original
            // parameters in command.Parameters.
            command.Parameters.Clear(); command.Parameters.AddRange(newParameters.ToArray());
        }
        /// <summary>
        /// For example, DSN "tm", user "u" and an empty password give "DSN=tm;UID=u", followed by
        /// whatever the instance config adds.
        /// </summary>
        public override string ConnectionParams(DatabaseInstanceConfig config) {
            StringBuilder param = new StringBuilder();
            param.Append("DSN=").Append(DSN);
            if (UserId != null)
                if (UserId.Length > 0) param.Append(";UID=").Append(UserId);
            if (UserPassword != null)
                if (UserPassword.Length > 0) param.Append(";PWD=").Append(UserPassword);
            // HostName is read from the registry each time it is called.
            if (config != null) param.Append(config.DirectConnectionParams(HostName, "ODBC"));
            return param.ToString();
        }

    }
}
