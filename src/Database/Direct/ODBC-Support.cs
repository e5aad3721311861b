using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StudioPlugin.TranslationProvider.DynamicDialogs;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Data;
using System.Windows.Forms;
using System.Data.Odbc;
using Microsoft.Win32;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
    /// <summary>
    /// ODBC option storage class. that can talk to any ODBC.
    /// </summary>
    public class OdbcOptions : SqlOptions
    {
        // constructor for new options
        public OdbcOptions()
            : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.ODBC")[0])
        {
            // odbc: odbc:DSN=xxx;table=xyz;userid=...;userpass=...
            // eg.
            // odbc:DSN=tests;table=MEM
            DSN       = DatabaseProviderConfig.DialogDefault("odbc", "DSN"     , "");
            Table     = DatabaseProviderConfig.DialogDefault("odbc", "table"   , "MEM");
            // The user id and password fall back to the "all" section defaults when the "odbc"
            // section has none.
            UserId    = DatabaseProviderConfig.DialogDefault("odbc", "userid"  , DatabaseProviderConfig.DialogDefault("all", "userid"  , ""));
            UserPassword = DatabaseProviderConfig.DialogDefault("odbc", "userpass", DatabaseProviderConfig.DialogDefault("all", "userpass", ""));
            
        }

        // constructor for getting stored options object from studio's configuration
        public OdbcOptions(Uri uri)
            : base(uri)
        {
            // support old memoQ MT configs, which assume that "empty DSN" (hostname=='*' ?) means MDB working files access 
            if (Table == null || Table.Length == 0)
                Table = DatabaseProviderConfig.DialogDefault("odbc", "table", "MEM");

            // _uriBuilder is set now
            else if (_uriBuilder["table"] != null)
                // where the table name starts with a digit, place an underscore. _uriBuilder[Table] won't work because Table has already cut off the underscore
                _uriBuilder["table"] = Regex.Replace(_uriBuilder["table"], @"\b(\d+[a-zA-Z_])", @"_$1");
        }

        // use OdbcFactory. Error messages depend on the underlying driver.
        public override System.Data.Common.DbProviderFactory Driver
        {
            get
            {
                return System.Data.Odbc.OdbcFactory.Instance;
            }
        }

        /** <summary>This prints all relevant driver infos into the INFO pane of system's database Providers object.</summary> */
        public override String[] DriverInfo
        {
            get
            {
                List<String> driverinfo = new List<String>();
                global::System.Reflection.Assembly driver = global::System.Reflection.Assembly.GetAssembly(typeof(OdbcFactory));
                // The first entry is always the System.Data.Odbc assembly name and version.
                driverinfo.Add(driver.GetName().Name + " version " + driver.GetName().Version + " for CLR " + driver.ImageRuntimeVersion);

                // find if there are PostgreSQL drivers registered
                RegistryKey baseKey = Registry.LocalMachine.OpenSubKey("Software");
                // If the registry path is missing, only the assembly line is returned.
                if (baseKey == null) return driverinfo.ToArray();
                baseKey = baseKey.OpenSubKey("ODBC");
                if (baseKey == null) return driverinfo.ToArray();
                baseKey = baseKey.OpenSubKey("ODBCINST.INI");
                if (baseKey == null) return driverinfo.ToArray();
                // Only PostgreSQL driver subkeys are listed, matched case-insensitively.
                foreach (string keyName in baseKey.GetSubKeyNames())
                    if (keyName.StartsWith("PostgreSQL", StringComparison.CurrentCultureIgnoreCase))
                        driverinfo.Add(keyName + " version " + baseKey.OpenSubKey(keyName).GetValue("DriverODBCVer").ToString());
                return driverinfo.ToArray();
            }
        }

        public override OptionsDialog CreateDialog()
        {
            return new SystemDatabaseProviderConfDialog(this);
        }

        public override string HostName
        {
            get
            {
                // Only HKEY_LOCAL_MACHINE is read, so a DSN defined only for the current user
                // yields "localhost". Any missing key or value on the way also yields "localhost".
                RegistryKey baseKey = Registry.LocalMachine.OpenSubKey("Software");
                if (baseKey == null) return "localhost";
                baseKey = baseKey.OpenSubKey("ODBC");
                if (baseKey == null) return "localhost";
                baseKey = baseKey.OpenSubKey("ODBC.INI");
                if (baseKey == null) return "localhost";
                baseKey = baseKey.OpenSubKey(DSN);
                if (baseKey == null) return "localhost";
                object value = baseKey.GetValue("Servername");
                if (value != null) return value.ToString(); else return "localhost";
            }
        }

        public override String Database
        {
            get
            {
                // GetStructure passes this value as the catalog filter. Any missing step yields
                // the same "localhost" string as HostName.
                RegistryKey baseKey = Registry.LocalMachine.OpenSubKey("Software");
                if (baseKey == null) return "localhost";
                baseKey = baseKey.OpenSubKey("ODBC");
                if (baseKey == null) return "localhost";
                baseKey = baseKey.OpenSubKey("ODBC.INI");
                if (baseKey == null) return "localhost";
                baseKey = baseKey.OpenSubKey(DSN);
                if (baseKey == null) return "localhost";
                object value = baseKey.GetValue("Database");
                if (value != null) return value.ToString(); else return "localhost";
            }
        }

        /** <summary>As it's dependent on a driver, the existance of which you cannot find out before you may cause an exception, 
         * we at least check if it looks as if ODBC drivers might be around. Can you open a DSN?</summary> */
        static public bool IsInstalled
        {
            // The result is true only when a registered driver name contains "PostgreSQL"
            // (case-sensitive), so a machine with only other ODBC drivers reports false.
            get
            {
                RegistryKey baseKey = Registry.LocalMachine.OpenSubKey("Software");
                if (baseKey == null) return false;
                baseKey = baseKey.OpenSubKey("ODBC");
                if (baseKey == null) return false;
                baseKey = baseKey.OpenSubKey("ODBCINST.INI");
                if (baseKey == null) return false;
                baseKey = baseKey.OpenSubKey("ODBC Drivers");
                if (baseKey == null) return false;
                foreach (string valueName in baseKey.GetValueNames())
                    if (valueName.Contains("PostgreSQL"))
                        return true;
                return false;
            }
        }

        /** <summary>Find connection names of existing PostgreSQL database connections</summary> */
        static public IEnumerable<string> ExistingConnections
        {
            get
            {
                // Both machine-wide and per-user data sources are searched, so a name defined in
                // both places is yielded twice.
                foreach (RegistryKey root in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    RegistryKey baseKey = root.OpenSubKey(@"Software\ODBC\ODBC.INI\ODBC Data Sources");
                    if (baseKey == null) continue;
                    foreach (string valueName in baseKey.GetValueNames())
                    {
                        String value = baseKey.GetValue(valueName, "").ToString();
                        // Each value holds the driver name; the match is case-insensitive by
                        // lowercasing it.
                        if (!value.ToLower().Contains("postgresql")) continue;
                        yield return valueName;
                    }
                }
            }
        }

        /// <summary>
        /// our unique property, the source name: a name in odbcad.exe for a set of connection parameters to our wanted database
        /// If this is left out, Table must name the MDB file. 
        /// Otherwise it must name the database table to use
        /// </summary>
        public String DSN
        {
            get
            {
                // The DSN is kept as a parameter of the options URI, so it round-trips with the
                // stored configuration.
                return _uriBuilder["DSN"];
            }
            set
            {
                _uriBuilder["DSN"] = value;
            }
        }

        /** <summary>This will rename all :name-params into ?-params since Sql is numbering based rather than naming based</summary> */
        public override void CommandRedefine(DbCommand command, ILogger logger)
        {
            logger.log("sql-code", "Rewriting '" + command.CommandText + "', " + command.Parameters.Count + " parameters, as numbered");
            // Odbc commands want all params to be named "?".
            List<DbParameter> newParameters = new List<DbParameter>();
            // ODBC binds parameters by position, so each :name becomes "?" and a new parameter is
            // appended in order of appearance. A name used twice gets two parameters. A colon must
            // follow some other character, so "::text" casts stay intact. Example: "a = :name and
            // b = :schema" becomes "a = ? and b = ?" with @parameter0 and @parameter1.
            command.CommandText = Regex.Replace(command.CommandText, @"([^\:]):(\w+)", (match) =>
            {
                // The lookup is by exact, case-sensitive name, and only OdbcParameter instances
                // are considered.
                OdbcParameter odp = command.Parameters.OfType<OdbcParameter>().FirstOrDefault(a => a.ParameterName == match.Groups[2].Value);
                if (odp != null)
                {
                    int pos = newParameters.Count;
#pragma warning disable CA2100 // Diese SQL-Abfrage erfüllt die Richtlinien für sicheres Coding.
                    DbParameter parameter = command.CreateParameter();
#pragma warning restore CA2100 // Diese SQL-Abfrage erfüllt die Richtlinien für sicheres Coding.
                    (parameter as OdbcParameter).OdbcType = odp.OdbcType;
                    // Only position matters to ODBC, so these names just have to be distinct.
                    parameter.ParameterName = "@parameter" + pos;
                    parameter.Value = odp.Value;
                    newParameters.Add(parameter);
                }
                return match.Groups[1].Value + "?";
            });
            // This logs before the parameters are swapped, so the count shown is still the old
            // one.
            logger.log("sql-code", "Rewritten command is '" + command.CommandText + "', " + command.Parameters.Count + " parameters");
            // The old parameters are replaced only after the replacement has finished, because the
            // lambda reads them while the text is being rewritten.
            command.Parameters.Clear();
            command.Parameters.AddRange(newParameters.ToArray());
        }

        /// <summary>
        /// Shortest "full" name
        /// </summary>
        public override string Section
        {
            // This is used as the key for the "maxTime@ODBC" limit and the direct connection
            // parameters. SqlOptions.Type returns it unchanged.
            get { return "ODBC"; }
        }

        /// <summary>
        /// Shorter name, includes username but not passwords
        /// </summary>
        public override string ShortName
        {

            get
            {
                // Example: "tests/MEM".
                return DSN + "/" + Table;
            }
        }
        /// <summary>
        /// Full name, but no passwords. Can be used to compare configurations
        /// </summary>
        public override string LongName
        {
            get
            {
                // Example: "odbc:tests/MEM".
                return "odbc:" + DSN + "/" + Table;
            }
        }

        /// <summary>
        /// object pooling settings. Do not pool but return connections right back into the pool: LOCKS!
        /// Check invariances like user name, incomplete commits etc.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public override String ConnectionParams(DatabaseInstanceConfig config)
        {
            StringBuilder sb = new StringBuilder();
            // required
            sb.Append("DSN=").Append(DSN);
            // An empty user id or password is left out, so credentials saved with the DSN, if any,
            // are not overridden. Example: "DSN=tests;UID=u;PWD=p".
            if (UserId != null) if (UserId.Length > 0) sb.Append(";UID=").Append(UserId);
            if (UserPassword != null) if (UserPassword.Length > 0) sb.Append(";PWD=").Append(UserPassword);

            // With no config, the string holds only the DSN and credentials.
            if (config != null)
                sb.Append(config.DirectConnectionParams(HostName, "ODBC"));

            return sb.ToString();
        }



    }
}
