/*
 * Holds the connection options for a REST-served memory. The connection URL is split into scheme,
 * host, port and path entries in the shared _uriBuilder, or kept whole under "url" when it does
 * not fit that shape. URL, HostName, ShortName and fillProperties read those entries back.
 * validate sends a GET to the URL, lets the matching response format parse the info document, and
 * derives the URL_FIND and URL_SAVE templates with the chosen format in place of ":fmt".
 * doReadStructure then reads the structure and gets any memory-specific password, which
 * CheckPassword verifies. addAuthentication must add its headers to each request before the
 * request is sent.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.Core;
using System.Net;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Sdl.Core.Globalization;
using StudioPlugin.TranslationProvider.Database;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Rest;
using StudioPlugin.TranslationProvider.Database.Direct;
using StudioPlugin.TranslationProvider.DynamicDialogs;

namespace StudioPlugin.TranslationProvider.Database.Rest
{
	public class RestDatabaseTranslationOptions : DatabaseTranslationOptions
	{
		#region Options
		/// <summary>
		/// The base receives the first compatibility entry for the rest scheme. UserId and
		/// UserPassword fall back from the "rest" dialog defaults to the "all" defaults, and then
		/// to an empty string.
		/// </summary>
		public RestDatabaseTranslationOptions(): base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest")[0])
		{
			URL = DatabaseProviderConfig.DialogDefault("rest", "url", "");
			UserId = DatabaseProviderConfig.DialogDefault("rest", "userid", DatabaseProviderConfig.DialogDefault("all", "userid", ""));
			UserPassword = DatabaseProviderConfig.DialogDefault("rest", "userpass", DatabaseProviderConfig.DialogDefault("all", "userpass", ""));
		}
		
		public RestDatabaseTranslationOptions(Uri uri): base(uri)
		{
			// The DBSpecificPassword entry is split at its first colon into a name (Left) and a
			// password (Right). For example, "%X-Key:abc" gives Left "%X-Key" and Right "abc".
			if (_uriBuilder["DBSpecificPassword"] != null) {
				string pwd = _uriBuilder["DBSpecificPassword"];
				DatabaseSpecificPassword = new Pair<string>(pwd.Substring(0, pwd.IndexOf(':')), pwd.Substring(pwd.IndexOf(':') + 1));
				AppConfig.commonLogger.log("", "Setting password from URL");
			}
		}
		
		public RestDatabaseTranslationOptions(NpgsqlTranslationOptions opt): base(DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest")[0])
		{
			UserId = opt.UserId;
			UserPassword = opt.UserPassword;
			string url_format = DatabaseProviderConfig.DialogDefault("build", "url", "http://%SERVER%:%PORT%/");
			url_format = url_format.Replace("%SERVER%", opt.Server);
			url_format = url_format.Replace("%PORT%", opt.Port.ToString());
			url_format = url_format.Replace("%DB%", opt.Database);
			url_format = url_format.Replace("%TABLE%", opt.Table);
			URL = url_format;
		}
		
		public override OptionsDialog CreateDialog()
		{
			return new RestDatabaseProviderConfDialog(this);
		}
		
		/// <summary>
		/// These templates stay unset until validate runs; callers later replace ":cmd" in them.
		/// </summary>
		public string URL_FIND {
			get; set;
		}
		public string URL_SAVE {
			get; set;
		}
		
		public string URL {
			// The getter rebuilds the URL from its parts when a host is stored. The scheme
			// defaults to http unless a "proto" entry exists, and a parsed port takes precedence
			// over a "port" entry.
			get {
				if (_uriBuilder.HostName != null) {
					StringBuilder res = new StringBuilder("http://");
					if (_uriBuilder["proto"] != null)
						res = new StringBuilder(_uriBuilder["proto"]).Append("://");
					res.Append(_uriBuilder.HostName);
					if (_uriBuilder.Port != 0)
						res.Append(":").Append(_uriBuilder.Port);
					else if (_uriBuilder["port"] != null)
						res.Append(":").Append(_uriBuilder["port"]);
					res.Append(_uriBuilder["path"]);
					return res.ToString();
				} else 
					return _uriBuilder["url"];
			}
			set {
				_uriBuilder["url"] = null;
				Match m = Regex.Match(value, @"^([\w\+]+)://([\w\.\-]+)(?:\:(\d+))?(/.+)$");
				if (m.Success) {
					_uriBuilder.HostName = m.Groups[2].Value;
					_uriBuilder.Port = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
					// The http scheme is not stored because the getter already uses it as the
					// default; the comparison ignores case.
					if (!m.Groups[1].Value.Equals("http", StringComparison.CurrentCultureIgnoreCase))
 						_uriBuilder["proto"] = m.Groups[1].Value;
					else
						_uriBuilder["proto"] = null;
					_uriBuilder["path"] = m.Groups[4].Value;
				} else {
					// On a URL that does not match, clearing HostName makes the getters fall back
					// to the raw "url" entry.
					_uriBuilder.HostName = null;
					_uriBuilder["url"] = value;
				}
			}
		}
		
		public override string HostName {
			get {
				if (_uriBuilder.HostName != null)
					return _uriBuilder.HostName;
				else {
					string h = _uriBuilder["url"];
					h = h.Substring(h.IndexOf(':') + 3);
					int p = h.IndexOf(':');
					int s = h.IndexOf('/');
					if (p >= 0 && p < s) 
						return h.Substring(0, p);
					else
						return h.Substring(0, s);
				}
			}
		}
		
		public bool authenticate {
			// This tests the "user" entry of _uriBuilder, not UserId.
			get { return _uriBuilder["user"] != null && _uriBuilder["user"].Length > 0; }
		}
		internal void addAuthentication(WebHeaderCollection wr) {
			if (authenticate) {
				// When either UserId or UserPassword is "#Ask" (any case), the options dialog is
				// shown before the Basic header is built from "id:password" in UTF-8 and Base64.
				if ("#Ask".Equals(UserId, StringComparison.CurrentCultureIgnoreCase) || "#Ask".Equals(UserPassword, StringComparison.CurrentCultureIgnoreCase))
					new RestDatabaseProviderConfDialog(this).ShowDialog();
				var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(UserId + ":" + UserPassword));
				wr.Add("Authorization", "Basic " + encoded);
			}
			if (DatabaseSpecificPassword != null) {
				// A password whose name starts with "%" travels as a header named by the rest of
				// Left. Names starting with "$" go into the query string instead, in
				// doReadStructure and CheckPassword.
				if (DatabaseSpecificPassword.Left.StartsWith("%"))
					wr.Add(DatabaseSpecificPassword.Left.Substring(1), DatabaseSpecificPassword.Right);
			}
		}
		
		public Pair<string> DatabaseSpecificPassword {
			get; set;
		}
		
		public override string ShortName {
			get {
				// Tries three patterns in order: "write=" with a dotted name, then "table="
				// optionally prefixed by "digits^" or "name,", then a "/meta/.../info" path. The
				// text up to the first dot is dropped. For example, "table=3^public.units" gives
				// "public.units", which becomes "units".
				Match m = Regex.Match(URL, "write=([A-Za-z_]\\w*(?:\\.[A-Za-z_]\\w*))");
				if (m.Success) {
					string nn = m.Groups[1].Value;
					if (nn.Contains("."))
						nn = nn.Substring(nn.IndexOf(".") + 1);
					return nn;
				}
				m = Regex.Match(URL, "table=(?:\\d+\\^|[A-Za-z_]\\w*(?:\\.[A-Za-z_]\\w*)?,)?([A-Za-z_]\\w*(?:\\.[A-Za-z_]\\w*)?)");
				if (m.Success) {
					string nn = m.Groups[1].Value;
					if (nn.Contains("."))
						nn = nn.Substring(nn.IndexOf(".") + 1);
					return nn;
				}
				m = Regex.Match(URL, @"/meta/(?:\d+\^|\w+(?:\.\w+)?,)(\w+(?:\.\w+))/info");
				if (m.Success) {
					string nn = m.Groups[1].Value;
					if (nn.Contains("."))
						nn = nn.Substring(nn.IndexOf(".") + 1);
					return nn;
				}
				// If none of the patterns match, the Npgsql parser is tried, and any exception
				// from it falls back to HostName.
				try {
					return new NpgsqlTranslationOptions(URL).ShortName;
				} catch {
					return HostName;
				}
			}
		}
		
		public override string LongName {
			get {
				return URL;
			}
		}
		
		public override string Type {
			get {
				return "REST";
			}
		}
		
		public override void fillProperties(CiTable<string> table) {
			try {
				table["URL.Struct.HostName"] = HostName;
				table["URL.Struct.Port"] = (_uriBuilder.Port == 0) ? _uriBuilder["port"] : _uriBuilder.Port.ToString();
				table["URL.Struct.Path"] = URL;
				for (int i = 1; i <= 3; i++)
					table["URL.Struct.Path"] = table["URL.Struct.Path"].Substring(table["URL.Struct.Path"].IndexOf('/') + 1);
				if (table["URL.Struct.Path"].IndexOf('?') > 0) {
					// Pairs are split on '&' across the whole URL, with the text before '?'
					// removed from the first pair. Each name and value is unescaped and stored
					// under "URL.Params.".
					string[] listPairs = URL.Split('&');
					listPairs[0] = listPairs[0].Substring(listPairs[0].IndexOf('?') + 1);
					foreach (string couple in listPairs) {
						string[] pair = couple.Split('=');
						table["URL.Params." + Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1]);
					}
					if (table["URL.Params.path"] != null)
						if (table["URL.Params.path"].ToLower().Contains("%3f")) {
							// A "path" parameter holding an encoded query is parsed after its
							// first lowercase "%3f". Pairs are split at "%26" and keys from values
							// at "%3d", and both are lowercased.
							string pathP = table["URL.Params.path"].Substring(table["URL.Params.path"].IndexOf("%3f") + 3);
							while (pathP.Contains("%26")) {
								string pair_orig = pathP.Substring(0, pathP.IndexOf("%26"));
								string pK = pair_orig.ToLower().Substring(0, pair_orig.IndexOf("%3d"));
								string pV = pair_orig.ToLower().Substring(pair_orig.IndexOf("%3d") + 3);
								table["URL.Params." + pK] = pV;
								pathP = pathP.Substring(pathP.IndexOf("%26") + 3);
							}
							string pK2 = pathP.ToLower().Substring(0, pathP.IndexOf("%3d"));
							string pV2 = pathP.ToLower().Substring(pathP.IndexOf("%3d") + 3);
							table["URL.Params." + pK2] = pV2;
						}
					table["URL.Struct.Path"] = table["URL.Struct.Path"].Substring(0, table["URL.Struct.Path"].IndexOf('?'));
				}
			} catch { }
			base.fillProperties(table);
		}
		
		public override DatabaseTranslationProvider BuildTranslationMemoryProvider()
		{
			return new RestDatabaseTranslationProvider(this);
		}
		public override DatabaseTerminologyProvider BuildTerminologyProvider()
		{
			return new RestDatabaseTerminologyProvider(this);
		}
		
		public override void validate(DatabaseProvider provider, bool readStructure)
		{
			HttpWebRequest wr = WebRequest.Create(URL) as HttpWebRequest;
			addAuthentication(wr.Headers);
			// The limit is in seconds and is applied only below 2147483, because 2147483 × 1000 =
			// 2,147,483,000 still fits in an int timeout in milliseconds.
			int maxTimeout = provider.config.Limit("maxTime@HTTP", HostName);
            if (maxTimeout > 0 && maxTimeout < 2147483)
                wr.Timeout = maxTimeout * 1000;
            
            provider.logger.log("http-setup", @"HTTP timeout defined as "+maxTimeout+@" seconds, set to "+wr.Timeout+@" milliseconds");
            
			wr.Method = "GET";
			if ((provider as IRestProvider).WebProxy != null)
				wr.Proxy = (provider as IRestProvider).WebProxy;
			
			provider.logger.log("http-action", "GET " + URL);
			
			string url_find = URL;
			// The structure URL replaces every "info" in the URL with "struct".
			string url_struct = URL.Replace("info", "struct");
			
			string findFmt = "undef";
			// A "findfmt=name" parameter is removed from the find URL and remembered as the lookup
			// format. Only the parameter text is removed; surrounding separators remain.
			url_find = Regex.Replace(url_find, @"findfmt=(\w+)", ev => {
			                          	provider.logger.log("http-setup", "Found find format as " + ev.Groups[1].Value);
			                          	findFmt = ev.Groups[1].Value;
			                          	return "";
			                          });
			URL_FIND = url_find;
			URL_SAVE = url_find;
			
			Match hostMatch = Regex.Match(url_find, @"^(.+?)://(.+?)/");
            if (hostMatch.Success)
            	url_find = hostMatch.Groups[0].Value;
            url_find = url_find.Substring(0, url_find.Length - 1);
            
            using (HttpWebResponse resp = wr.GetResponse() as HttpWebResponse)	{
            	using (Stream stream = resp.GetResponseStream()) {
					IResponseFormat results = null;
					// The format is chosen from the Content-Type. Without one, it is guessed from
					// a .line, .tmx, .etmx or .json extension in the URL.
					if (resp.ContentType != null && resp.ContentType.Length > 0) {
						results = ResultsFormatFactory.ByName(resp.ContentType.ToLower(), stream) as IResponseFormat;
					} else {
	                    Match t = Regex.Match(URL, @"\.(line|e?tmx|json)", RegexOptions.IgnoreCase);
	                    if (t.Success)
	                        results = ResultsFormatFactory.ByName(t.Groups[1].Value, stream) as IResponseFormat;
					}
					if (results == null)
						throw new Exception("Cannot read REST info from " + resp.ContentType);
					provider.logger.log("http-proto", "Receiving info as " + results);
					results.readInfo(stream, this, url_find, ref url_struct, provider.logger);
					// Without findfmt, the URL extension decides the format, and failing that the
					// extension reported by the response format.
					if (findFmt.Equals("undef")) {
                        Match t = Regex.Match(URL, @"\.(line|e?tmx|json)", RegexOptions.IgnoreCase);
                        if (t.Success)
                            findFmt = t.Groups[1].Value;
                        else
                            findFmt = results.Extension;
                    }
            	}
            }
            // In the structure URL, ":fmt" becomes the find format when that is a response format,
            // "xml" for an XML format, and "line" otherwise.
            if (ResultsFormatFactory.ByName(findFmt, null) is IResponseFormat)
            	url_struct = url_struct.Replace(":fmt", findFmt);
            else if (ResultsFormatFactory.ByName(findFmt, null) is XmlFormat)
            	url_struct = url_struct.Replace(":fmt", "xml");
            else
	            url_struct = url_struct.Replace(":fmt", "line");
            
            // Optional segments written as "(text)?" with no colon inside are unwrapped, so
            // "/(tm)?/:cmd" becomes "/tm/:cmd".
            URL_FIND = Regex.Replace(URL_FIND.Replace(":fmt", findFmt), "\\(([^:]+?)\\)\\?",
                m => m.Groups[1].Value);
            URL_SAVE = Regex.Replace(URL_SAVE.Replace(":fmt", findFmt), "\\(([^:]+?)\\)\\?",
                m => m.Groups[1].Value);
            IResultsFormat lookupFmt = !findFmt.Equals("line") ? ResultsFormatFactory.ByName(findFmt, null) : new LineFormat();
            // The first argument is true when the URL mentions write, "digit^", a comma, or
            // inherit=1 to 9.
            URL_FIND = URL_FIND + '?' + lookupFmt.AddedParameters(Regex.IsMatch(URL, "write|\\d\\^|,|inherit=[1-9]"), false);
            
			url_struct = url_struct.Replace(":fmt", findFmt);
			url_struct = Regex.Replace(url_struct, "\\(([^:]+?)\\)\\?", m => m.Groups[1].Value);
			
			provider.logger.log("http-setup", "Url for find = " + URL_FIND);
			provider.logger.log("http-setup", "Url for save = " + URL_SAVE);
			
			if (readStructure)
				doReadStructure(provider, url_struct);
		}
		/// <summary>
		/// Gets the structure into provider.meta. A metadata value starting with "$" or "%" marks
		/// that the memory needs its own password, which is matched against one taken from the URL
		/// or asked from the user.
		/// </summary>
		private void doReadStructure(DatabaseProvider provider, string structUrl) {
			HttpWebRequest wr = WebRequest.Create(structUrl) as HttpWebRequest;
			addAuthentication(wr.Headers);
			wr.Method = "GET";
			if ((provider as IRestProvider).WebProxy != null)
				wr.Proxy = (provider as IRestProvider).WebProxy;
			
			provider.logger.log("http-action", "GET " + structUrl);
            using (HttpWebResponse resp = wr.GetResponse() as HttpWebResponse) {
            	using (Stream stream = resp.GetResponseStream()) {
					IResponseFormat results = ResultsFormatFactory.ByName(resp.ContentType.ToLower(), stream) as IResponseFormat;
					if (results == null)
						throw new Exception("Cannot read REST info from " + resp.ContentType);
					provider.logger.log("http-proto", "Receiving info as " + results);
					results.readStructure(stream, provider.meta, provider.logger);
            	}
            }
            foreach (KeyValuePair<string, object> pair in provider.meta)
            	if (pair.Value.ToString().StartsWith("$") || pair.Value.ToString().StartsWith("%")) {
            		if (DatabaseSpecificPassword != null)
            			if (DatabaseSpecificPassword.Right != null) {
			            		// A password named in the URL matches the "$" marker. It is
			            		// appended to URL_FIND as name=value&, and Left takes the marker
			            		// so CheckPassword and addAuthentication recognise its kind.
			            		if (pair.Value.ToString().StartsWith("$" + DatabaseSpecificPassword.Left, StringComparison.CurrentCultureIgnoreCase)) {
								URL_FIND = URL_FIND + DatabaseSpecificPassword.Left + "=" + DatabaseSpecificPassword.Right + "&";
								DatabaseSpecificPassword.Left = pair.Value.ToString();
								AppConfig.commonLogger.log("", "Memory password was in URL");
								if (CheckPassword(provider) == HttpStatusCode.Unauthorized)
									throw new Exception("Incorrect db-specific password");
								return;
							} else if (pair.Value.ToString().StartsWith("%" + DatabaseSpecificPassword.Left, StringComparison.CurrentCultureIgnoreCase)) {
								DatabaseSpecificPassword.Left = pair.Value.ToString();
								AppConfig.commonLogger.log("", "Memory password was in URL");
								if (CheckPassword(provider) == HttpStatusCode.Unauthorized)
									throw new Exception("Incorrect db-specific password");
								return;
							} else if (DatabaseSpecificPassword.Left.StartsWith("$") || DatabaseSpecificPassword.Left.StartsWith("%"))
								return;
            			}
            		// need to ask for a password
            		DatabaseSpecificPassword = new Pair<string>();
            		DatabaseSpecificPassword.Left = pair.Value.ToString();
            		DynamicForm askPassword = new DynamicObjectForm(new DialogConfigDynamicObject("Password for memory " + ShortName, new DialogField[][]{
            		                                                                                    	new DialogField[]{
            		                                                                                    		new DialogFieldOther("Password", "password")
            		                                                                                    	}
            		                                                                                    }), null);
            		// Cancelling the prompt aborts validation with an exception.
            		if (askPassword.ShowDialog() == DialogResult.OK)
            			DatabaseSpecificPassword.Right = askPassword.FieldValue("Password");
            		else
            			throw new Exception("Database requires authentication, but none was given");
            		if (CheckPassword(provider) == HttpStatusCode.Unauthorized) {
            			if (MessageBox.Show("Unable to access memory " + ShortName + " with this password. Try again?",
            				"UNAUTHORIZED", MessageBoxButtons.YesNo) == DialogResult.Yes) {
            				// After a retry is accepted, the password is cleared and the structure
            				// is read again, so the prompt reappears.
            				DatabaseSpecificPassword = null;
            				doReadStructure(provider, structUrl);
            				return;
            			}
            			throw new Exception("Database requires authentication, but given one is not correct");
            		}
            		// Only "$" passwords go into the find URL; "%" ones travel as headers.
            		if (DatabaseSpecificPassword.Left.StartsWith("$"))
						URL_FIND = URL_FIND + DatabaseSpecificPassword.Left.Substring(1) + "=" + DatabaseSpecificPassword.Right + "&";
            	}
		}
		
		// Verify the memory's password with an exact search
		private HttpStatusCode CheckPassword(DatabaseProvider provider) {
			// Runs an exact search for "test". A "$" password is added as a parameter unless the
			// URL already carries it, and the log masks its value as "***".
			string url = URL_FIND.Replace(":cmd", "exact") + "query=test";
			if (DatabaseSpecificPassword.Left.StartsWith("$"))
				if (!url.Contains(DatabaseSpecificPassword.Left.Substring(1) + "="))
					url += "&" + DatabaseSpecificPassword.Left.Substring(1) + "=" + DatabaseSpecificPassword.Right + "&";
			HttpWebRequest wr = WebRequest.Create(url) as HttpWebRequest;
			addAuthentication(wr.Headers);
			wr.Method = "GET";
			if ((provider as IRestProvider).WebProxy != null)
				wr.Proxy = (provider as IRestProvider).WebProxy;
			provider.logger.log("http-action", "GET " + url.Replace("=" + DatabaseSpecificPassword.Right + "&", "=***&"));
			try {
				using (HttpWebResponse resp = wr.GetResponse() as HttpWebResponse)
					return resp.StatusCode;
			} catch (WebException ex) {
				// A WebException that carries a response returns its status code, such as
				// Unauthorized, instead of throwing.
				if (ex.Response == null) throw;
				return (ex.Response as HttpWebResponse).StatusCode;
			}
		}
		#endregion Options
	}
}
