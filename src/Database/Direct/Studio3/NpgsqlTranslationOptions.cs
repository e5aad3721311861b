/*
 * Holds connection settings for a PostgreSQL database reached through the Npgsql driver, kept in
 * the inherited _uriBuilder as host name, port and named parameters. Three constructors fill them:
 * from dialog defaults, from a Uri passed to the base class, or by matching a URL string against
 * configured "build" templates. Driver loads the Npgsql factory by reflection, and
 * ConnectionParams turns the settings into a connection string. ShortName, LongName and HostName
 * build display names from the same values.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
	public class NpgsqlTranslationOptions : SqlOptions
	{
		public NpgsqlTranslationOptions() : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct")[0])
		{
			Server = DatabaseProviderConfig.DialogDefault("direct", "server", "localhost");
			try
			{
				// A non-numeric configured port makes int.Parse throw, so the port falls back to
				// 5432.
				Port = int.Parse(DatabaseProviderConfig.DialogDefault("direct", "port", "5432"));
			}
			catch
			{
				Port = 5432;
			}
			Catalog = DatabaseProviderConfig.DialogDefault("direct", "database", "");
			Table = DatabaseProviderConfig.DialogDefault("direct", "table", "MEM");
			// The "direct" section value wins; the "all" section value is used only when "direct"
			// has none.
			UserId = DatabaseProviderConfig.DialogDefault("direct", "userid", DatabaseProviderConfig.DialogDefault("all", "userid", ""));
			UserPassword = DatabaseProviderConfig.DialogDefault("direct", "userpass", DatabaseProviderConfig.DialogDefault("all", "userpass", ""));
		}
		public NpgsqlTranslationOptions(Uri uri) : base(uri)
		{
			if (Table == null || Table.Length == 0)
			{
				Table = DatabaseProviderConfig.DialogDefault("direct", "table", "MEM");
			}
			else
			{
				// Prefixes an underscore to each word-initial run of digits followed by a letter
				// or underscore, so a table "12ab" becomes "_12ab".
				if (_uriBuilder["table"] != null)
					_uriBuilder["table"] = Regex.Replace(_uriBuilder["table"], @"\b(\d+[a-zA-Z_])", @"_$1");
			}
		}
		public NpgsqlTranslationOptions(string url) : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct")[0])
		{
			try { 
				// Templates are tried in this order; template and url are both split on / : ? = &
				// and their fields are paired by position.
				foreach (string config_key in new string[] {"url","url0","url1","url2","url3","url4"}) {
					Catalog = Table = Server = "";
					string format = DatabaseProviderConfig.DialogDefault("build",config_key,"");
					if (format.Length == 0)
						continue;
					char[] delimiters = {'/',':','?','=','&'};
					string[] fields = format.Split(delimiters);
					string[] data = url.Split(delimiters);
					for (int i=0;i<data.Length;i++) {
						// The value is taken from the placeholder's offset within the template
						// field, so template field "x%DB%" paired with "xsales" gives "sales".
						if (fields[i].Contains("%DB%"))	    Catalog = data[i].Substring(fields[i].IndexOf("%DB%"));
						if (fields[i].Contains("%TABLE%"))	Table = data[i].Substring(fields[i].IndexOf("%TABLE%"));
						if (fields[i].Contains("%SERVER%"))	Server = data[i].Substring(fields[i].IndexOf("%SERVER%"));
						if (fields[i].Contains("%PORT%"))	Port = int.Parse(data[i].Substring(fields[i].IndexOf("%PORT%")));
					}
					// Matching stops at the first template that yields both a server and a table.
					if (Server.Length > 0 && Table.Length > 0)
						break;
				}
			} catch {}
		}
		public override OptionsDialog CreateDialog()
		{
			return new DirectDatabaseProviderConfDialog(this);
		}
		public string Server
		{
			get
			{
				// The URI host part takes precedence over a "server" parameter.
				if (_uriBuilder.HostName != null)
					return _uriBuilder.HostName;
				else
					return _uriBuilder["server"];
			}
			set
			{
				_uriBuilder["server"] = null;
				_uriBuilder.HostName = value;
			}
		}
		public int Port
		{
			get
			{
				// A port of 0 counts as unset, falling back to the "port" parameter and then to
				// the configured default.
				if (_uriBuilder.Port != 0)
					return _uriBuilder.Port;
				else
				{
					try
					{
						return int.Parse(_uriBuilder["port"]);
					}
					catch
					{
						return int.Parse(DatabaseProviderConfig.DialogDefault("direct", "port", "5432"));
					}
				}
			}
			set
			{
				_uriBuilder["port"] = null;
				_uriBuilder.Port = value;
			}
		}
		/// <summary>
		/// Database and Catalog read the same "db" parameter.
		/// </summary>
		public override string Database {
			get {
				return _uriBuilder["db"];
			}
		}
		public string Catalog
		{
			get
			{
				return _uriBuilder["db"];
			}
			set
			{
				 _uriBuilder["db"] = value;
			}
		}
		public override System.Data.Common.DbProviderFactory Driver
		{
			get
			{
				if (!IsInstalled)
					throw new Exception("Driver Npgsql is not installed");
				// The type is looked up among resolvable assemblies first; Npgsql.dll in the
				// install directory is loaded only if that fails.
				Type npgsqlType = Type.GetType("Npgsql.NpgsqlFactory");
				if (npgsqlType==null)
				{
					try
					{
						Assembly a=Assembly.LoadFrom(AppConfig.Install_Dir+@"\Npgsql.dll");
						npgsqlType=a.GetType("Npgsql.NpgsqlFactory",true);
					}
					catch (Exception e)
					{
						AppConfig.commonLogger.log("",e.Message+"\n"+e.StackTrace);
					}
				}
				return npgsqlType.GetField("Instance").GetValue(null) as System.Data.Common.DbProviderFactory;
			}
		}
		public override string[] DriverInfo
		{
			get
			{
				Assembly a = Assembly.GetAssembly(Driver.GetType());
				return new string[] { a.GetName().Name + " version " + a.GetName().Version + " for CLR " + a.ImageRuntimeVersion };
			}
		}
		public static bool IsInstalled
		{
			get
			{
				return File.Exists(AppConfig.Install_Dir+@"\Npgsql.dll");
			}
		}
		
		public override void CommandRedefine(System.Data.Common.DbCommand command, ILogger logger)
		{
		}
		public override string ConnectionParams(DatabaseInstanceConfig config)
		{
			// Settings from the instance config are appended after the basic parameters.
			string param=string.Format("Server={0};Port={1};User Id={2};Password={3};Database={4};", Server,Port,UserId,UserPassword,Database);
			if (config!=null) param+=config.DirectConnectionParams(Server,"Npgsql");
			return param;
		}

		public override string ShortName
		{
			get
			{
				string res="";
				// Table names starting with MEM (optionally after PUBLIC.) or containing GLOS are
				// left out; with Database "sales" and TableWrite "T1" the result is "sales/T1",
				// and with neither it is Server.
				if (!Regex.IsMatch(TableWrite,@"^(PUBLIC\.)?MEM|GLOS",RegexOptions.IgnoreCase)) res = TableWrite;
				if (Database!=null && !Database.Equals("info",StringComparison.InvariantCultureIgnoreCase) && Database.Length>0)
					if (res.Length==0) res=Database;
					else res = Database+"/"+res;
				if (res.Length>0) return res; else return Server;
			}
		}
		public override string LongName
		{
			get
			{
				return "sql://"+Server+":"+Port+"/"+Database+"/"+Table;
			}
		}
		public override string HostName
		{
			get	{
				return Server;
			}
		}
		public override string Section
		{
			get	{
				return "Npgsql";
			}
		}		
	}
}
