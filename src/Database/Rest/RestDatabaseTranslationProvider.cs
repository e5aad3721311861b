/*
 * Provides REST-backed translation and terminology providers. The translation provider hands each
 * language pair to RestDatabaseTranslationProviderLanguageDirection. The terminology provider runs
 * glossary searches and term inserts over HTTP. Both pick a host-specific proxy at construction
 * and expose it through IRestProvider, which RestDatabaseTranslationOptions reads when it builds
 * its own requests. The terminology provider runs validate with structure reading when URL_FIND is
 * empty, so that both URL templates exist before they are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.Core;
using System.Net;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;
using System.Collections.Specialized;
using Sdl.Terminology.TerminologyProvider.Core;
using Sdl.Core.Globalization;

namespace StudioPlugin.TranslationProvider.Database.Rest
{
	/// <summary>
	/// Lets the options code get the proxy from either provider type. A null proxy leaves the
	/// request's default proxy in place.
	/// </summary>
	public interface IRestProvider {
		IWebProxy WebProxy { get; }
	}
	
	public class RestDatabaseTranslationProvider : DatabaseTranslationProvider, IRestProvider
	{
		#region Class RestDatabaseTranslationProvider
		internal IWebProxy httpProxy;
		
		internal static void Register()
		{
			DatabaseTranslationProviderFactory.RegisterSubtype("Rest", typeof(RestDatabaseTranslationOptions));
		}
		
		public RestDatabaseTranslationOptions RestOptions { get { return Options as RestDatabaseTranslationOptions; } set { Options = value; } }
		
		public RestDatabaseTranslationProvider(RestDatabaseTranslationOptions options): base(options)
		{
			// A specific proxy is looked up only when there is no default proxy or the default
			// does not bypass this host. A result equal to the default is discarded so requests
			// keep the default.
			if (WebRequest.DefaultWebProxy == null || !WebRequest.DefaultWebProxy.IsBypassed(new Uri("http://" + options.HostName + "/"))) {
				httpProxy = config.GetLocalHttpProxy(options.HostName, logger);
				if (httpProxy == WebRequest.DefaultWebProxy) {
					logger.log("config", "No specific http proxy, using common");
					httpProxy = null;
				}
			} else
				logger.log("config", options.HostName + " accessed without any proxy");
		}
		
		public IWebProxy WebProxy { get { return httpProxy; } }
		
		public override ITranslationProviderLanguageDirection GetLanguageDirection(LanguagePair languageDirection)
		{
			return new RestDatabaseTranslationProviderLanguageDirection(this, languageDirection);
		}
		#endregion Class RestDatabaseTranslationProvider
	}
	
	public class RestDatabaseTerminologyProvider : DatabaseTerminologyProvider, IRestProvider
	{
		
		#region Class RestDatabaseTerminologyProvider
		internal IWebProxy httpProxy;
		public RestDatabaseTerminologyProvider(RestDatabaseTranslationOptions opt): base(opt)
		{
			// Proxy selection follows the same rule as the translation provider.
			if (WebRequest.DefaultWebProxy == null || !WebRequest.DefaultWebProxy.IsBypassed(new Uri("http://" + Options.HostName + "/"))) {
				httpProxy = config.GetLocalHttpProxy(Options.HostName, logger);
				if (httpProxy == WebRequest.DefaultWebProxy) {
					logger.log("config", "No specific http proxy, using common");
					httpProxy = null;
				}
			} else
				logger.log("config", Options.HostName + " accessed without any proxy");
			RestDatabaseTranslationOptions restOptions = Options as RestDatabaseTranslationOptions;
			// Runs validate with structure reading when the find template is missing, because
			// searches and inserts depend on URL_FIND and URL_SAVE.
			if (restOptions.URL_FIND == null || restOptions.URL_FIND.Length == 0)
				restOptions.validate(this, true);
		}
		
		public IWebProxy WebProxy { get { return httpProxy; } }
		
		protected override void DoSearchWords(ISet<string> words, IList<ISearchResult> resList, int maxResultsCount)
		{
			string url = (Options as RestDatabaseTranslationOptions).URL_FIND;
			// An existing "cols=$name" parameter is replaced by "?cols=$otns&". Otherwise that
			// text replaces each '?', or is appended when the URL has none.
			if (url.Contains("cols="))
				url = Regex.Replace(url, @"cols=\$(\w+)", "?cols=$otns&");
			else if (url.Contains("?"))
				url = url.Replace("?", "?cols=$otns&");
			else
				url += "?cols=$otns&";
			url = url.Replace(":cmd", "glosSrc");
			
			DateTime queryBegins = DateTime.Now;
            // The words are joined with spaces, and '=' is written as "%3d" before the query is
            // escaped.
            WebRequest wr = WebRequest.Create(url + "query=" + Uri.EscapeUriString(string.Join(" ", words).Replace("=", "%3d")));
            wr.Method = "GET";
            if (httpProxy != null)
                wr.Proxy = httpProxy;
            (Options as RestDatabaseTranslationOptions).addAuthentication(wr.Headers);
			// HTTP Timeout management
            int maxTimeout = config.Limit("maxTime@HTTP", Options.HostName);
            if (maxTimeout > 0 && maxTimeout < 2147483)
                wr.Timeout = maxTimeout * 1000;
            
			logger.log("", "GET " + wr.RequestUri);
            using (WebResponse resp = wr.GetResponse())
            {
                Stream stream = resp.GetResponseStream();
                // The response format is chosen by Content-Type and appends the parsed terms to
                // resList.
                IResultsFormat results = ResultsFormatFactory.ByName(resp.ContentType.ToLower(), stream);
                logger.log("", "Receiving response as " + results);
                results.readTerminologyResults(resList, stream, this, logger);
            }
            logger.log("search", "Found " + resList.Count + " results");
            // Elapsed ticks are turned into milliseconds; for example, 2,500,000 ticks × 1000 /
            // 10,000,000 gives 250 ms.
            logger.log("query-time", "Time for query was " + (1000.0 * (DateTime.Now.Ticks - queryBegins.Ticks) / TimeSpan.TicksPerSecond) + " ms");
		}
		
		public override void AddTermToGlossary(string src, string tra, string note, ICollection<KeyValuePair<string, string>> properties)
		{
			using (WebClient wc = new WebClient()) {
				RestDatabaseTranslationOptions restOptions = Options as RestDatabaseTranslationOptions;
				restOptions.addAuthentication(wc.Headers);
				if (httpProxy != null)
					wc.Proxy = httpProxy;
				wc.Headers.Set("Content-Type", "application/x-www-form-urlencoded");
				NameValueCollection data = new NameValueCollection();
				// The form field name of a "$" password is kept so that the failure logs can mask
				// its value. The catch covers a missing password.
				string secretKey = null;
				try {
					if (restOptions.DatabaseSpecificPassword.Left.StartsWith("$")) {
						secretKey = restOptions.DatabaseSpecificPassword.Left.Substring(1);
						data[secretKey] = restOptions.DatabaseSpecificPassword.Right;
					}
				} catch { }
				data["src"] = src;
				data["tra"] = tra;
				data["note"] = note;
				if (properties != null) {
					foreach (var prop in properties)
						data[@"props." + prop.Key] = prop.Value;
				}
				
				// Sources longer than 50 characters are logged as their first 40 characters plus
				// "...".
				logger.log("update", new LogProvider(() => { string s = src ; if (s.Length > 50) s = s.Substring(0, 40) + @"..." ; return "Start Insert or update for : " + s ;}));
				logger.log("http-action", "POST " + restOptions.URL_SAVE);
				string res;
				try {
					res = Encoding.UTF8.GetString(wc.UploadValues(restOptions.URL_SAVE, "POST", data));
					logger.log("http-response", "POST: " + res);
				} catch (Exception e) {
					logger.log("", "HTTP: " + e.Message);
					foreach (string key in data)
						logger.log("", "data " + key + " = " + (key == secretKey ? "***" : data[key]));
					throw e;
				}
				// Leading lines starting with ';' are skipped. A remaining reply starting with '!'
				// is an error, and its message begins at the third character.
				while (res.StartsWith(";"))
					res = res.IndexOf("\n") >= 0 ? res.Substring(res.IndexOf("\n") + 1) : "";
				if (res.StartsWith("!")) {
					logger.log("", @"Error on update: " + res.Substring(2));
					foreach (string key in data)
						logger.log("", @"data " + key + @" = " + (key == secretKey ? "***" : data[key]));
					throw new Exception(DatabaseProviderConfig.PLUGIN_SHORT_NAME + ": " + res.Substring(2));
				}
				logger.log("update", new LogProvider(() =>  { string s = data["src"] ; if (s.Length > 50) s = s.Substring(0, 40) + @"..." ; return "Insert or update OK (" + s + @")" ;}));
			}
		}
		
		#endregion Class RestDatabaseTerminologyProvider
	}
}
