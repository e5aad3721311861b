/*
 * Holds the connection settings for a PostgreSQL memory reached through the Npgsql driver, keeping
 * host, port, database and table in the inherited URI builder so they round-trip through a URI.
 * Defaults come from DatabaseProviderConfig dialog entries, and a URI or a loose URL string can
 * seed them instead. The driver factory is loaded by reflection from the install directory.
 * Validation retries any configured fallback ports when the memory's source column is not found.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.DynamicDialogs;
using StudioPlugin.TranslationProvider.DynamicDialogs;
using System.Diagnostics;
using Sdl.LanguagePlatform.Core;
using System.Text.RegularExpressions;
using Sdl.ProjectAutomation.AutomaticTasks;
using System.Net.Sockets;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.TranslationMemory;
using StudioPlugin.TranslationProvider.Database;

namespace StudioPlugin.TranslationProvider.Database.Direct {
	public class NpgsqlTranslationOptions : SqlOptions {
		public NpgsqlTranslationOptions() : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct")[0]) {
			Server=DatabaseProviderConfig.DialogDefault("direct","server","localhost");
			try {
				// A non-numeric configured port falls back to 5432.
				Port=int.Parse(DatabaseProviderConfig.DialogDefault("direct","port","5432"));
			} catch { Port=5432;}
			Catalog=DatabaseProviderConfig.DialogDefault("direct","database","");
			Table=DatabaseProviderConfig.DialogDefault("direct","table","MEM");
            // The shared "all" entry is passed only as the default for the "direct" lookup.
            UserId = DatabaseProviderConfig.DialogDefault("direct", "userid", DatabaseProviderConfig.DialogDefault("all", "userid", ""));
            UserPassword = DatabaseProviderConfig.DialogDefault("direct", "userpass", DatabaseProviderConfig.DialogDefault("all", "userpass", ""));
        }
		public NpgsqlTranslationOptions(Uri uri) : base(uri) {
            if (Table == null || Table.Length == 0) Table = DatabaseProviderConfig.DialogDefault("direct", "table", "MEM");
            else if (_uriBuilder["table"]!=null) _uriBuilder["table"] = Regex.Replace(_uriBuilder["table"],@"\b(\d+[a-zA-Z_])","_$1");
        }
		public NpgsqlTranslationOptions(string url) : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct")[0]) {
			try {
				// Each build template is tried in turn; the fields are cleared first so values
				// from an earlier template do not carry over.
				foreach (string option in new string [] {"url","url0","url1","url2","url3","url4"}) {
					Catalog=Table=Server="";
					string specs=DatabaseProviderConfig.DialogDefault("build",option,"");
					if (specs.Length==0) continue;
					char[] flds={'/',':','?','=','&'};
					string[] specsi=specs.Split(flds);
					string[] urli=url.Split(flds);
					for (int j=0;j<urli.Length && j<specsi.Length;j++) {
						if (specsi[j].Contains("%DB%")) Catalog=urli[j].Substring(specsi[j].IndexOf("%DB%"));
						if (specsi[j].Contains("%TABLE%")) Table=urli[j].Substring(specsi[j].IndexOf("%TABLE%"));
						if (specsi[j].Contains("%SERVER%")) Server=urli[j].Substring(specsi[j].IndexOf("%SERVER%"));
						// A non-numeric port throws, and the outer catch ends parsing with
						// whatever fields are already set.
						if (specsi[j].Contains("%PORT%")) Port=int.Parse(urli[j].Substring(specsi[j].IndexOf("%PORT%")));
					}
					// The first template that yields both a server and a table wins.
					if (Server.Length>0 && Table.Length>0) break;
				}
			} catch {}
		}

		public override OptionsDialog CreateDialog() { return new DirectDatabaseProviderConfDialog(this); }
		public string Server {
			// The builder's host name takes precedence over a "server" query entry; the setter
			// clears that entry so only one source remains.
			get { if (_uriBuilder.HostName!=null) return _uriBuilder.HostName; else return _uriBuilder["server"]; }
			set { _uriBuilder["server"]=null; _uriBuilder.HostName=value; }
		}
		public int Port {
			// A port of 0 means unset, so the "port" entry is tried, then the dialog default.
			get { if (_uriBuilder.Port!=0) return _uriBuilder.Port; else {
						try { return int.Parse(_uriBuilder["port"]); } catch { return int.Parse(DatabaseProviderConfig.DialogDefault("direct","port","5432")); }
					} }
			set { _uriBuilder["port"]=null; _uriBuilder.Port=value; }
		}
		public override string Database { get { return _uriBuilder["db"]; }  }
		public string Catalog { get { return _uriBuilder["db"]; }  set { _uriBuilder["db"]=value; } }

		public override DbProviderFactory Driver {
			get {	if (!IsInstalled) throw new Exception("Driver Npgsql is not installed");
					// With no assembly name, this looks only in the calling assembly and mscorlib,
					// so Npgsql.dll is usually loaded from the install directory instead.
					Type drv = System.Type.GetType("Npgsql.NpgsqlFactory");
					if (drv==null) {
						try {
							Assembly asm = Assembly.LoadFrom(Path.Combine(AppConfig.Install_Dir,"Npgsql.dll"));
							drv = asm.GetType("Npgsql.NpgsqlFactory",true);
						} catch (Exception e) { AppConfig.commonLogger.log("",e.Message+"\n"+e.StackTrace);  }
					}
					// Reads the static Instance field that ADO.NET provider factories expose.
					return drv.GetField("Instance").GetValue(null) as DbProviderFactory;
			}
		}
		public override string[] DriverInfo {
			get { Assembly asm=Assembly.GetAssembly(this.Driver.GetType());
					return new string[] { asm.GetName().Name+" version "+asm.GetName().Version+" for CLR "+asm.ImageRuntimeVersion }; }
		}
		public static bool IsInstalled { get { return File.Exists(Path.Combine(AppConfig.Install_Dir,"Npgsql.dll"));} }
		
		public override void CommandRedefine(DbCommand command, ILogger logger) {
		}
		public override string ConnectionParams(DatabaseInstanceConfig config) {
			string strConn = string.Format("Server={0};Port={1};User Id={2};Password={3};Database={4};",
			                               Server,Port,UserId,UserPassword,Database);
			// Extra parameters from the instance configuration are appended after the base string.
			if (config!=null) strConn += config.DirectConnectionParams(Server,"Npgsql");
			return strConn;
		}
		public override string ShortName {
			get {
			    string shrt = "";
			    // Table names matching MEM (with an optional PUBLIC. prefix) at the start, or
			    // containing GLOS anywhere, are left out. For example, table "terms" in database
			    // "proj" gives "proj/terms", while table "MEM" in database "info" gives the server
			    // name.
			    if (!Regex.IsMatch(TableWrite,@"^(PUBLIC\.)?MEM|GLOS",RegexOptions.IgnoreCase)) shrt = TableWrite;
			    if (Database!=null && !Database.Equals("info",StringComparison.InvariantCultureIgnoreCase) &&
			        Database.Length>0) {
					if (shrt.Length==0) shrt = Database;
					else shrt = Database+"/"+shrt;
			    }
			    if (shrt.Length>0) return shrt; else return Server;
			} }
		public override string LongName { get {
				return "sql://"+Server+":"+Port+"/"+Database+"/"+Table; } }
		public override string HostName { get { return Server; } }
		public override string Section { get { return "Npgsql"; } }

		public override void validate(DatabaseProvider provider, bool readStructure) {
			Exception exception=null;
			try { base.validate(provider,readStructure); }
			catch(Exception ex) { exception=ex; }
			// A missing "r.src" column type is taken to mean the memory table was not found on
			// this port.
			if (ColTypes["r.src"]==null && DatabaseProviderConfig.DialogDefault(Type,"FallbackPorts","").Length>0) {
				int orgPort = Port;
				AppConfig.commonLogger.log("sql-conn","Memory "+Table+" not found in port "+orgPort);
				// Fallback ports are a comma-separated list; each one reruns the full base
				// validation.
				foreach (string FallbackPort in DatabaseProviderConfig.DialogDefault(Type,"FallbackPorts","").Split(new char[]{','})) {
					try  {
						Port = int.Parse(FallbackPort);
						AppConfig.commonLogger.log("sql-conn","Trying fallback port "+Port);
						base.validate(provider,readStructure);
						if (ColTypes["r.src"]!=null) {
							AppConfig.commonLogger.log("sql-conn","Memory found in port "+Port);
							return;
						}
					} catch(FormatException) { AppConfig.commonLogger.log("","Fallback port specification: "+FallbackPort+" is not a valid number. Ignored"); }
					  catch(Exception ex) { exception=ex; }
				}
				// When no fallback matches, the original port is restored, and the last captured
				// exception is rethrown below.
				Port = orgPort;
				AppConfig.commonLogger.log("sql-conn","No fallback port did match");
			}
			if (exception != null) throw exception;
		}
	}
}
