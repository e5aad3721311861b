/*
 * Holds the connection settings for a REST translation memory and builds a provider that checks
 * them against the server. The options class stores its URL in the inherited URI builder, either
 * split into scheme, host, port and path or kept whole. From that URL it derives display names and
 * a property table, and it adds HTTP Basic and per-database password headers to requests. The
 * provider's validate call fetches the info URL, picks a response format and derives URL_FIND and
 * URL_SAVE. It can also read the structure and prompt for a database password. Lookups depend on
 * validate having run first, because it sets those URLs.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.Core;
using StudioPlugin.TranslationProvider.Database.Direct;
using StudioPlugin.TranslationProvider.Common;
using System.IO;

namespace StudioPlugin.TranslationProvider.Database.Rest
{
	public class RestDatabaseTranslationOptions : DatabaseTranslationOptions
	{
		#region General parameters

		/// <summary>
		/// The user id and password come from the "rest" dialog defaults, falling back to the "all"
		/// section when "rest" has none.
		/// </summary>
		public RestDatabaseTranslationOptions() : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest")[0])
		{
			this.URL = DatabaseProviderConfig.DialogDefault("rest", "url", "");
			this.UserId = DatabaseProviderConfig.DialogDefault("rest", "userid", DatabaseProviderConfig.DialogDefault("all", "userid", ""));
			this.UserPassword = DatabaseProviderConfig.DialogDefault("rest", "userpass", DatabaseProviderConfig.DialogDefault("all", "userpass", ""));
		}
		
		/// <summary>
		/// The DBSpecificPassword attribute is split at its first colon into a name and a value.
		/// For example, "%X-Key:secret" gives Left "%X-Key" and Right "secret".
		/// </summary>
		public RestDatabaseTranslationOptions(Uri uri) : base(uri)
		{
			if (this._uriBuilder["DBSpecificPassword"] != null)
			{
				String dbSpecificPassword = this._uriBuilder["DBSpecificPassword"];
				DatabaseSpecificPassword = new Pair<String>(dbSpecificPassword.Substring(0, dbSpecificPassword.IndexOf(':')), dbSpecificPassword.Substring(dbSpecificPassword.IndexOf(':')+1));
				AppConfig.commonLogger.log("", "Setting password from URL");
			}
		}

		public RestDatabaseTranslationOptions(NpgsqlTranslationOptions opt) : base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest")[0])
		{
			this.UserId = opt.UserId;
			this.UserPassword = opt.UserPassword;
			
			string urlFormat = DatabaseProviderConfig.DialogDefault("build", "url", "http://%SERVER%:%PORT%/");
			
			urlFormat = urlFormat.Replace("%SERVER%", opt.Server);
			urlFormat = urlFormat.Replace("%PORT%", opt.Port.ToString());
			urlFormat = urlFormat.Replace("%DB%", opt.Database);
			urlFormat = urlFormat.Replace("%TABLE%", opt.Table);
			
			this.URL = urlFormat;
			
		}

		public override OptionsDialog CreateDialog()
		{
			return new RestDatabaseProviderConfDialog(this);
		}

		public string URL_FIND { get; set; }
		public string URL_SAVE { get; set; }
		/// <summary>
		/// Once a host name is stored, the URL is rebuilt from "proto" (http when absent), the
		/// host, the numeric Port or the "port" string, and "path". Otherwise the raw "url"
		/// attribute is returned.
		/// </summary>
		public string URL
		{
			get
			{
				if (this._uriBuilder.HostName != null)
				{
					System.Text.StringBuilder url = new System.Text.StringBuilder("http://");
					// Using proto requires modification of code to accept any other possible values.
					// Currently http and https are only possibilities, both of which support the same calls.
					if (this._uriBuilder["proto"] != null) url = new System.Text.StringBuilder(this._uriBuilder["proto"]).Append("://");
					
					url.Append(this._uriBuilder.HostName);
					if (this._uriBuilder.Port != 0) url.Append(":").Append(this._uriBuilder.Port);
					else if (this._uriBuilder["port"] != null) url.Append(":").Append(this._uriBuilder["port"]);
					
					url.Append(this._uriBuilder["path"]);
					
					return url.ToString();
				}
				else return this._uriBuilder["url"];
			}
			set
			{
				this._uriBuilder["url"] = null;
				Match test = Regex.Match(value, @"^([\w\+]+)://([\w\.\-]+)(?:\:(\d+))?(/.+)$");
				if (test.Success)
				{
					this._uriBuilder.HostName = test.Groups[2].Value;
					if (test.Groups[3].Success) this._uriBuilder.Port = Int32.Parse(test.Groups[3].Value);
					// Any value for the moment would work, but only for http scheme or any http based scheme.
					// If anything more is going to be used, then modifications are needed.
					if (!test.Groups[1].Value.Equals("http", StringComparison.CurrentCultureIgnoreCase))
						this._uriBuilder["proto"] = test.Groups[1].Value;
					// in case the scheme is http, we remove any possible previous proto attribute
					else this._uriBuilder["proto"] = null;
					this._uriBuilder["path"] = test.Groups[4].Value;
				}
				else this._uriBuilder["url"] = value;
			}
		}
		public override string HostName
		{
			get {
				if (this._uriBuilder.HostName != null) return this._uriBuilder.HostName;
				else
				{
					String url = this._uriBuilder["url"];
					url = url.Substring(url.IndexOf(':')+3);
					Int32 portIdx = url.IndexOf(':');
					Int32 pathIdx = url.IndexOf('/');
					
					if (portIdx >= 0 && portIdx < pathIdx) return url.Substring(0, portIdx);
					return url.Substring(0, pathIdx);
				}
			}
		}
		/// <summary>
		/// Basic authentication is used only when the "user" attribute is non-empty.
		/// </summary>
		public Boolean authenticate
		{
			get { return this._uriBuilder["user"] != null && this._uriBuilder["user"].Length > 0; }
		}
		
		/// <summary>
		/// A user id or password of "#Ask" (in any case) opens the configuration dialog before the
		/// credentials are read. The header then carries base64 of "user:password". A database
		/// password whose name starts with '%' is sent as a header named by the rest of that name.
		/// Names starting with '$' go into the query string instead, in the provider.
		/// </summary>
		internal void addAuthentication(WebHeaderCollection wr)
		{
			if (authenticate) {
				if ("#Ask".Equals(UserId, StringComparison.CurrentCultureIgnoreCase) ||
				    "#Ask".Equals(UserPassword, StringComparison.CurrentCultureIgnoreCase))
					new RestDatabaseProviderConfDialog(this).ShowDialog();
				String test = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(UserId + ":" + UserPassword));
				wr.Add("Authorization", "Basic " + test);
			}
			if (DatabaseSpecificPassword != null)
				if (DatabaseSpecificPassword.Left.StartsWith("%"))
					wr.Add(DatabaseSpecificPassword.Left.Substring(1), DatabaseSpecificPassword.Right);
		}
		
		
		public Pair<String> DatabaseSpecificPassword { get; set; }
		
		#endregion

		#region Derived informations
		/// <summary>
		/// Three URL patterns are tried in order (write=, table=, then /meta/.../info), and the
		/// name is taken after its first dot. For example, "table=5^s.tm1" gives "tm1". If none
		/// matches, the URL is parsed as Npgsql options, and the host name is used if that throws.
		/// </summary>
		public override string ShortName
		{
			get
			{
				// The dotted part in this pattern is not optional, so only qualified names such as
				// "write=s.mem" (giving "mem") match here.
				Match m = Regex.Match(this.URL, "write=([A-Za-z_]\\w*(?:\\.[A-Za-z_]\\w*))");
				if (m.Success)
				{
					string db = m.Groups[1].Value;
					if (db.Contains(".")) db = db.Substring(db.IndexOf(".") + 1);
					return db;
				}
				m = Regex.Match(this.URL, @"table=(?:\d+\^|[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)?,)?([A-Za-z_]\w*(?:\.[A-Za-z_]\w*)?)");
				if (m.Success)
				{
					string db = m.Groups[1].Value;
					if (db.Contains(".")) db = db.Substring(db.IndexOf(".") + 1);
					return db;
				}
				m = Regex.Match(this.URL, @"/meta/(?:\d+\^|\w+(?:\.\w+)?,)(\w+(?:\.\w+))/info");
				if (m.Success)
				{
					string db = m.Groups[1].Value;
					if (db.Contains(".")) db = db.Substring(db.IndexOf(".") + 1);
					return db;
				}
				
				try
				{
					return new NpgsqlTranslationOptions(URL).ShortName;
				}
				catch
				{
					return this.HostName;
				}
			}
		}

		public override string LongName { get { return this.URL; } }
		public override string Type { get { return "REST"; } }
		
		#endregion
		
		public override void fillProperties(CiTable<String> table)
		{
			// Any parsing failure is swallowed, so the base properties are still filled.
			try {
				table["URL.Struct.HostName"] = this.HostName;
				table["URL.Struct.Port"] = this._uriBuilder.Port == 0 ?
					this._uriBuilder["port"] : this._uriBuilder.Port.ToString();
				table["URL.Struct.Path"] = this.URL;
				
				for (int i = 1; i <= 3; i++) table["URL.Struct.Path"] =
					table["URL.Struct.Path"].Substring(table["URL.Struct.Path"].IndexOf('/') + 1);
				
				if (table["URL.Struct.Path"].IndexOf('?') > 0)
				{
					// Splits the whole URL on '&' and trims the first piece to after its '?'. For
					// the example above this stores URL.Params.a=1 and URL.Params.b=2, each
					// unescaped.
					String[] query = this.URL.Split(new char [] {'&'});
					query[0] = query[0].Substring(query[0].IndexOf('?') + 1);
					
					// query URL defines Struct.Path ("path" itself)
					// after that, there could be several query strings, which need to be catched.
					foreach (String q in query)
					{
						String[] defq = q.Split(new char [] {'='});
						// "path" could contain query components which will be broken apart in this cycle,
						// but remains as is inside the path.
						// All other parameters will be caught.
						table["URL.Params." + Uri.UnescapeDataString(defq[0])] = Uri.UnescapeDataString(defq[1]);
					}
					// No problem with table["URL.Struct.Path"] legacy value
					// In Trados 2009, we must cope with path="+escaped^+params" syntax
					// which hides query string into a path string.
					if (table["URL.Params.path"] != null)
						if (table["URL.Params.path"].ToLower().Contains("%3f")) {
							// Reads a query string percent-encoded inside the path parameter, with
							// pairs split on "%26" and key from value on "%3d", both lowercased. A
							// path value "x%3fa%3d1%26b%3d2" adds a=1 and b=2.
							string subpar = table["URL.Params.path"].Substring(
								table["URL.Params.path"].IndexOf("%3f") + 3);
							while (subpar.Contains("%26")) {
								string defq = subpar.Substring(0, subpar.IndexOf("%26"));
								string k = defq.ToLower().Substring(0, defq.IndexOf("%3d"));
								string v = defq.ToLower().Substring(defq.IndexOf("%3d") + 3);
								table["URL.Params." + k] = v;
								subpar = subpar.Substring(subpar.IndexOf("%26") + 3);
							}
							string key = subpar.ToLower().Substring(0, subpar.IndexOf("%3d"));
							string val = subpar.ToLower().Substring(subpar.IndexOf("%3d") + 3);
							table["URL.Params." + key] = val;
						}
					
					table["URL.Struct.Path"] = table["URL.Struct.Path"].Substring(
						0, table["URL.Struct.Path"].IndexOf('?'));
				}
			} catch { }
			
			base.fillProperties(table);
		}

		public override DatabaseTranslationProvider BuildProvider()
		{
			return new RestDatabaseTranslationProvider(this);
		}
	}

	public class RestDatabaseTranslationProvider : DatabaseTranslationProvider
	{
		/// <summary>
		/// Stays null when the default proxy applies, and requests then keep their own default
		/// proxy.
		/// </summary>
		internal IWebProxy httpProxy;

		internal static void Register()
		{
			// Registers both classes under the subtype name "Rest" in the provider factory.
			DatabaseTranslationProviderFactory.RegisterSubtype("Rest", typeof(RestDatabaseTranslationOptions), typeof(RestDatabaseTranslationProvider));
		}

		public RestDatabaseTranslationOptions RestOptions
		{
			get { return Options as RestDatabaseTranslationOptions; }
			set { this.Options = value; }
		}

		public override void validate(bool readStructure)
		{
			HttpWebRequest request = WebRequest.Create(RestOptions.URL) as HttpWebRequest;
			RestOptions.addAuthentication(request.Headers);
			
			int maxtime = config.Limit("maxTime@HTTP", RestOptions.HostName);
			// The limit is given in seconds and applied only from 1 to 2147482. Multiplying by
			// 1000 then stays within Int32, since 2147483 × 1000 would overflow. Other values keep
			// the request's default timeout.
			if (maxtime > 0 && maxtime < 2147483)
				request.Timeout = maxtime * 1000;
			logger.log("http-setup", "HTTP timeout defined as " + maxtime + " seconds, set to " + request.Timeout + " milliseconds");
			request.Method = "GET";

			if (this.httpProxy != null) request.Proxy = this.httpProxy;
			
			logger.log("http-action", "GET " + RestOptions.URL);
			string url = RestOptions.URL;
			// Every "info" in the URL becomes "struct", which gives the default structure address.
			string structUrl = RestOptions.URL.Replace("info", "struct");
			
			string findFmt = "undef";
				
			// Each findfmt=name parameter is stripped from the URL and its name kept.
			// "…/info?findfmt=json" leaves "…/info?" and findFmt "json".
			url = Regex.Replace(url, @"findfmt=(\w+)", ev => {
				logger.log("http-setup", "Found find format as " + ev.Groups[1].Value);
				findFmt = ev.Groups[1].Value;
				return "";
			});
			RestOptions.URL_FIND = url;
			RestOptions.URL_SAVE = url;
			
			Match rootMatch = Regex.Match(url, @"^(.+?)://(.+?)/");
			if (rootMatch.Success) url = rootMatch.Groups[0].Value;
			url = url.Substring(0, url.Length-1);
			
			using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
			using (Stream structResponse = response.GetResponseStream()) 
			{
				IResponseFormat structReader = null;
				// The reader is chosen by Content-Type. Failing that, it is chosen by a .line,
				// .tmx, .etmx or .json extension in the URL, and an exception is thrown when
				// neither yields a reader.
				if (response.ContentType != null && response.ContentType.Length > 0)
					structReader = ResultsFormatFactory.ByName(response.ContentType.ToLower(), structResponse) as IResponseFormat;
				else {
					Match pc = Regex.Match(RestOptions.URL, @"\.(line|e?tmx|json)", RegexOptions.IgnoreCase);
					if (pc.Success) structReader = ResultsFormatFactory.ByName(pc.Groups[1].Value, structResponse) as IResponseFormat;
				}
				if (structReader == null) throw new Exception("Cannot read REST info from " + response.ContentType);
				logger.log("http-proto", "Receiving info as " + structReader);
				// readInfo receives structUrl by reference and may replace the structure address.
				structReader.readInfo(structResponse, RestOptions, url, ref structUrl, logger);
				// With no findfmt parameter, the URL extension sets the lookup format, or else the
				// reader's own extension.
				if (findFmt.Equals("undef"))
				{
					Match pc = Regex.Match(RestOptions.URL, @"\.(line|e?tmx|json)", RegexOptions.IgnoreCase);
					if (pc.Success) findFmt = pc.Groups[1].Value;
					else findFmt = structReader.Extension;
				}
			}
			// Check if there is a fmt that should be converted to xml
			if (ResultsFormatFactory.ByName(findFmt, null) is IResponseFormat)
				structUrl = structUrl.Replace(":fmt", findFmt);
			else if (ResultsFormatFactory.ByName(findFmt, null) is XmlFormat)
				structUrl = structUrl.Replace(":fmt", "xml");
			// Or if it isn't recognized
			else structUrl = structUrl.Replace(":fmt", "line");

			
			// Hardcoded URL preparation for lookups
			RestOptions.URL_FIND = Regex.Replace(
				RestOptions.URL_FIND.Replace(":fmt", findFmt),
				@"\(([^:]+?)\)\?", m => m.Groups[1].Value);
			// Hardcoded URL preparation for saving
			RestOptions.URL_SAVE = Regex.Replace(
				RestOptions.URL_SAVE.Replace(":fmt", findFmt),
				@"\(([^:]+?)\)\?", m => m.Groups[1].Value);
			
			// A "line" format uses LineFormat, and anything else comes from the factory. The added
			// parameters are told whether the URL names a write target, a digit before '^', a
			// comma or inherit=1-9.
			IResultsFormat filter = findFmt.Equals("line") ?
				new LineFormat() : ResultsFormatFactory.ByName(findFmt, null);
			this.RestOptions.URL_FIND += "?" + filter.AddedParameters(
				Regex.IsMatch(RestOptions.URL, "write|\\d\\^|,|inherit=[1-9]"), false);
			
			structUrl = structUrl.Replace(":fmt", findFmt);
			// An optional group written "(x)?" with no colon inside is kept as its text x, so
			// "(/tm)?" becomes "/tm".
			structUrl = Regex.Replace(structUrl, @"\(([^:]+?)\)\?", m => m.Groups[1].Value);
			
			logger.log("http-setup", "Url for find = " + RestOptions.URL_FIND);
			logger.log("http-setup", "Url for save = " + RestOptions.URL_SAVE);
			
			// The structure is fetched only on request, after the find and save URLs are set,
			// which password checks need.
			if (readStructure) doReadStructure(structUrl);
		}
		
		/// <summary>
		/// Unlike validate, this uses only the Content-Type to pick a reader. The reader fills
		/// meta, and any meta value starting with '$' (query password) or '%' (header password)
		/// triggers a password request.
		/// </summary>
		private void doReadStructure(String structUrl)
		{
			HttpWebRequest structRequest = WebRequest.Create(structUrl) as HttpWebRequest;
			RestOptions.addAuthentication(structRequest.Headers);
			structRequest.Method = "GET";
			if (this.httpProxy != null) structRequest.Proxy = this.httpProxy;
			
			logger.log("http-action", "GET " + structUrl);
			using (HttpWebResponse structResponse = structRequest.GetResponse() as HttpWebResponse)
			using (Stream structResponseStream = structResponse.GetResponseStream()) 
			{
				IResponseFormat structReader = ResultsFormatFactory.ByName(structResponse.ContentType.ToLower(), structResponseStream) as IResponseFormat;
				if (structReader == null) throw new Exception("Cannot read REST info from " + structResponse.ContentType);
				logger.log("http-proto", "Receiving info as " + structReader);
				structReader.readStructure(structResponseStream, meta, logger);
			}
			
			foreach (KeyValuePair<String, Object> kv in meta)
				if (kv.Value.ToString().StartsWith("$") || kv.Value.ToString().StartsWith("%")) AskForPassword(kv);
		}
		
		/// <summary>
		/// A password supplied in the URL is reused when a meta value is its name prefixed by '$'
		/// or '%'. In that case the meta value becomes the name and the password is verified. A URL
		/// name already carrying such a prefix ends the call without prompting. In every other case
		/// the user is asked.
		/// </summary>
		private void AskForPassword(KeyValuePair<String, Object> info)
		{
			if (RestOptions.DatabaseSpecificPassword != null)
				if (RestOptions.DatabaseSpecificPassword.Right != null)
			{
				if (info.Value.ToString().StartsWith("$" + RestOptions.DatabaseSpecificPassword.Left, StringComparison.CurrentCultureIgnoreCase))
				{
					// Appended while Left still holds the bare name from the URL, before Left
					// takes the '$' form.
					RestOptions.URL_FIND += RestOptions.DatabaseSpecificPassword.Left + "=" + RestOptions.DatabaseSpecificPassword.Right + "&";
					RestOptions.DatabaseSpecificPassword.Left = info.Value.ToString();
					AppConfig.commonLogger.log("", "Memory password was in URL");
					if ((CheckPassword() as HttpWebResponse).StatusCode == HttpStatusCode.Unauthorized)
						throw new Exception("Incorrect db-specific password");
					return;
				}
				else if (info.Value.ToString().StartsWith("%" + RestOptions.DatabaseSpecificPassword.Left, StringComparison.CurrentCultureIgnoreCase))
				{
					RestOptions.DatabaseSpecificPassword.Left = info.Value.ToString();
					AppConfig.commonLogger.log("", "Memory password was in URL");
					if ((CheckPassword() as HttpWebResponse).StatusCode == HttpStatusCode.Unauthorized)
						throw new Exception("Incorrect db-specific password");
					return;
				}
				else if (RestOptions.DatabaseSpecificPassword.Left.StartsWith("$") || RestOptions.DatabaseSpecificPassword.Left.StartsWith("%")) return;
			}
			// The meta value, prefix included, becomes the name of the new password.
			RestOptions.DatabaseSpecificPassword = new Pair<String>();
			RestOptions.DatabaseSpecificPassword.Left = info.Value.ToString();

			DialogField[][] fields = new DialogField[1][];
			fields[0] = new DialogField[1];
			fields[0][0] = new DialogFieldOther("Password", "password");
			DynamicForm dForm = new DynamicObjectForm(
				new DialogConfigDynamicObject("Password for memory " + this.Options.ShortName, fields), null);
			// On 401 the user may retry, which clears the password and starts again recursively.
			// Declining or cancelling throws.
			if (dForm.ShowDialog() == DialogResult.OK)
			{
				RestOptions.DatabaseSpecificPassword.Right = dForm.FieldValue("Password");
				if ((CheckPassword() as HttpWebResponse).StatusCode ==
				    HttpStatusCode.Unauthorized)
				{
					if (MessageBox.Show(
						"Unable to access memory " + RestOptions.ShortName + " with this password."+
						" Try again?", "UNAUTHORIZED", MessageBoxButtons.YesNo) == DialogResult.Yes)
					{ RestOptions.DatabaseSpecificPassword = null; AskForPassword(info); return; }
					throw new Exception("Database requires authentication, but given one is not correct");
				}
			} else
				throw new Exception("Database requires authentication, but none was given");
			// A '$' password joins the lookup URL as a query parameter named without the '$'.
			if (RestOptions.DatabaseSpecificPassword.Left.StartsWith("$"))
				RestOptions.URL_FIND += RestOptions.DatabaseSpecificPassword.Left.Substring(1) + "=" + RestOptions.DatabaseSpecificPassword.Right + "&";
		}
		
		/// <summary>
		/// Sends an exact query for "test" through the lookup URL, adding the '$' parameter if it
		/// is not already present. A WebException yields its response, so callers can read a 401
		/// status instead of catching.
		/// </summary>
		private WebResponse CheckPassword()
		{
			// Verify password to memory access
			String url = RestOptions.URL_FIND.Replace(":cmd", "exact") + "query=test";
			if (RestOptions.DatabaseSpecificPassword.Left.StartsWith("$"))
				if (!url.Contains(RestOptions.DatabaseSpecificPassword.Left.Substring(1) + "="))
					url += "&" + RestOptions.DatabaseSpecificPassword.Left.Substring(1) + "=" + RestOptions.DatabaseSpecificPassword.Right + "&";
			HttpWebRequest structRequest = WebRequest.Create(url) as HttpWebRequest;
			RestOptions.addAuthentication(structRequest.Headers);
			structRequest.Method = "GET";
			if (this.httpProxy != null) structRequest.Proxy = this.httpProxy;
			
			// The password is masked only where "=value&" appears, which is how every appended
			// parameter is written.
			logger.log("http-action", "GET " + url.Replace("=" + RestOptions.DatabaseSpecificPassword.Right + "&", "=***&"));

			try { return structRequest.GetResponse(); }
			catch (WebException ex) { return ex.Response; }
		}

		public RestDatabaseTranslationProvider(RestDatabaseTranslationOptions options) : base(options) {
			// A per-host proxy is looked up only when there is no default proxy or the default
			// does not bypass this host. Getting the default proxy back is recorded as null.
			if (WebRequest.DefaultWebProxy == null || !WebRequest.DefaultWebProxy.IsBypassed(
				new Uri("http://" + options.HostName + "/")))
			{
				httpProxy = config.GetLocalHttpProxy(options.HostName, logger);
				if (httpProxy == WebRequest.DefaultWebProxy)
				{
					logger.log("config", "No specific http proxy, using common");
					httpProxy = null;
				}
			} else logger.log("config", options.HostName + " accessed without any proxy");
		}

		public override ITranslationProviderLanguageDirection GetSpecificLanguageDirection(LanguagePair languageDirection)
		{
			// Each language direction gets a new object bound to this provider and its options.
			return new RestDatabaseTranslationProviderLanguageDirection(this, languageDirection);
		}
	}
}
