/*
 * Implements one language direction of the REST database translation provider. It builds find
 * URLs, sends HTTP GET searches, turns returned rows into translation units with scores and
 * properties, and posts new or changed units to the save URL. The constructor makes sure the
 * provider metadata holds the properties column, forcing validation when it is missing, and builds
 * the two interpolations used later. doQuery and GetAllResults pass the response stream to a
 * format chosen by content type, which calls back into CreateSearchResult for each row.
 * AddTranslationUnit goes through UpdateTranslationUnit, so adds and updates share one POST.
 */
using System;
using System.Collections.Generic;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.Core;
using System.Net;
using StudioPlugin.TranslationProvider.Common;
using System.Windows.Forms;

namespace StudioPlugin.TranslationProvider.Database.Rest
{
    public class RestDatabaseTranslationProviderLanguageDirection : DatabaseTranslationProviderLanguageDirection
    {
        private RestDatabaseTranslationProvider _provider;
        /// <summary>
        /// Counts at which AlertRemaining reacts. This stays null until the first call, which
        /// parses them once from the payment settings.
        /// </summary>
        private int[] remainingSteps;

        public RestDatabaseTranslationProviderLanguageDirection(RestDatabaseTranslationProvider provider, LanguagePair languages)
            : base(languages, provider)
        {
            _provider = provider;
            // The property store below needs the properties column name from the metadata, so
            // validation is forced when it has not been loaded.
            if (provider.meta["column-props"] == null)
                provider.validate(true);
            CiTable<string> store = config.PROPERTIES_STORE(
                _provider.meta["column-props"] as string, 
                _provider.meta["propsStore"] as CiTable<string>,
                _provider.Options.HostName
            );
            // storeInterpolation builds values sent to or compared with the database (author,
            // context). displayInterpolation maps fetched properties onto Trados fields in
            // CreateSearchResult.
            storeInterpolation = new TradosVarInterpolation(_logger, store);
            displayInterpolation = new TradosVarInterpolation(_logger, config.PROPERTIES_DISPLAY(store["_Name"], _provider.Options.HostName));
        }

        public override ITranslationProvider TranslationProvider
        {
            get { return _provider; }
        }

		/// <summary>
		/// Build the search query string for a given search mode and a need for scoring
		/// </summary>
		protected override string queryString(SearchMode mode, bool withScore)
		{
			if (_provider.meta.Count == 0)
				_provider.Options.validate(_provider, true);
            // URL_FIND is a template whose :cmd placeholder names the server command. Every
            // parameter added here ends with & so that doQuery can append query= last.
            string query = _provider.RestOptions.URL_FIND;
			switch (mode)
			{
				case SearchMode.ExactSearch:
					query = query.Replace(":cmd", "exact");
					break;
				case SearchMode.NormalSearch:
				case SearchMode.FullSearch:
					query = query.Replace(":cmd", "fuzzy");
					break;
				// Concordance searches also pass the two-letter code of the language being
				// searched.
				case SearchMode.ConcordanceSearch:
					query = query.Replace(":cmd", "concSrc") 
						+ "lang=" + SourceLanguage.TwoLetterISOLanguageName+"&";
					break;
				case SearchMode.TargetConcordanceSearch:
					query = query.Replace(":cmd", "concTra") 
						+ "lang=" + TargetLanguage.TwoLetterISOLanguageName+"&";
					break;
			}
            // Unscored searches ask only for exact score 1.0. Otherwise the rest.score field wins
            // over the generic score field, and neither adds nothing.
            if (!withScore)
                query += "score=1.0&";
            else if (config.Fields["rest.score"] != null && config.Fields["rest.score"].Length > 0)
                query += "score=" + config.Fields["rest.score"] + "&";
            else if (config.Fields["score"] != null && config.Fields["score"].Length > 0)
                query += "score=" + config.Fields["score"] + "&";
			// A positive result limit replaces sorting. For example, with a limit of 5 an exact
			// unscored search gets "score=1.0&view=best-5&" after the exact command.
			if (config.Limit("maxResultsCount", _provider.RestOptions.HostName) > 0)
				query += "view=best-" + config.Limit("maxResultsCount", _provider.RestOptions.HostName) + "&";
			else
				if (config.Fields["order"] != null && config.Fields["order"].Length > 0)
					query += "sort=" + config.Fields["order"] + "&";
			_logger.log("http-setup", "Find command for " + mode.ToString() + " = " + query);
			return query;
		}

		internal string HostName
		{
			get { return _provider.RestOptions.HostName; }
		}

		/// <summary>
		/// Executes the query which returns all TUs that have been changed since a given date
		/// </summary>
		protected override SearchResults GetAllResults()
		{
			DateTime qStart = DateTime.Now;
			if (_provider.meta.Count == 0) _provider.Options.validate(_provider, true);
            // Asks for one row more than the cache limit (default 10, so 11), so that reaching max
            // below shows the limit was exceeded.
            int max = config.Limit("maxCachedResults@Sdltm.Cache", _options.HostName, 10) + 1;
			// The all command with a fixed early date as query, fetching one page of max rows.
			WebRequest req = WebRequest.Create(_provider.RestOptions.URL_FIND.Replace(":cmd", "all")
				+ "view=page-" + max + "&query=1901-01-01");
			req.Method = "GET";
            _provider.RestOptions.addAuthentication(req.Headers);
			if (_provider.httpProxy != null)
				req.Proxy = _provider.httpProxy;
            int time = config.Limit("maxTime@HTTP", _provider.RestOptions.HostName);
            // The bound keeps time * 1000 within int range: 2147483 seconds is 2,147,483,000 ms,
            // just under int.MaxValue.
            if (time > 0 && time < 2147483)
                req.Timeout = time * 1000;
            _logger.log("http-action", "GET " + req.RequestUri.AbsoluteUri);
			using (WebResponse resp = req.GetResponse())
			{
				using (System.IO.Stream stm = resp.GetResponseStream())
				{
					// The parser is chosen from the lower-cased content type of the response.
					IResultsFormat format = ResultsFormatFactory.ByName(resp.ContentType.ToLower(), stm);
					_logger.log("http-proto", "Receiving response as " + format);
					SearchResults results = new SearchResults();
					// _Prefix_Db from the display settings becomes the key prefix for nested
					// properties found in each row.
					format.readResults(
                        results,
                        config.PROPERTIES_DISPLAY(
                            _provider.meta["column-props"] as string,
                            _provider.Options.HostName
                        )["_Prefix_Db"],
                        stm, new Segment(), qStart, this, _logger);
					// With the default limit, 11 or more rows means more than the allowed 10 were
					// found, so the whole fetch fails.
					if (results.Count >= max)
						throw new Exception("Too many results");
					_logger.log("search", "Found " + results.Count + " results");
					// Elapsed ticks converted to milliseconds: 5,000,000 ticks is 500 ms.
					_logger.log("query-time", "Time for query was " + ((1000.0 * (DateTime.Now.Ticks - qStart.Ticks)) / TimeSpan.TicksPerSecond) + " ms");
					return results;
				}
			}			
		}

        /// <summary>
        /// Executes a query against the webservice.
        /// </summary>
        /// <param name="results">Add search results to this list</param>
        /// <param name="command">Search command URL, built for the search mode</param>
        /// <param name="searchSegment">Search term is in this segment</param>
        protected override void doQuery(SearchResults results, string command, Segment searchSegment)
        {
            DateTime qStart = DateTime.Now;
			string query = textBuilder.buildString(searchSegment);
			_logger.log("search", "Searching " + query);
			// Fuzzy commands send a reduced word list rather than the full segment text.
			if (command.Contains("fuzzy"))
				query = ReduceWords(query);
            // "=" is percent-encoded after escaping so the query value cannot be split as a
            // parameter separator.
            WebRequest req = WebRequest.Create(command
                + "query=" + Uri.EscapeDataString(query).Replace("=", "%3d"));
            req.Method = "GET";
            _provider.RestOptions.addAuthentication(req.Headers);
            if (_provider.httpProxy != null)
                req.Proxy = _provider.httpProxy;
            int time = config.Limit("maxTime@HTTP", _provider.RestOptions.HostName);
            if (time > 0 && time < 2147483)
                req.Timeout = time * 1000;
            _logger.log("http-action", "GET " + req.RequestUri.AbsoluteUri);
            using (WebResponse resp = req.GetResponse())
            {
                using (System.IO.Stream stm = resp.GetResponseStream())
                {
                    IResultsFormat format = ResultsFormatFactory.ByName(resp.ContentType.ToLower(), stm);
                    _logger.log("http-proto", "Receiving response as " + format);
                    format.readResults(
                        results, 
                        config.PROPERTIES_DISPLAY(
                            _provider.meta["column-props"] as string,
                            _provider.Options.HostName
                        )["_Prefix_Db"],
                        stm, searchSegment, qStart, this, _logger);
                }
            }
            _logger.log("search", "Found " + results.Count + " results");
            _logger.log("query-time", "Time for query was " + ((1000.0 * (DateTime.Now.Ticks - qStart.Ticks)) / TimeSpan.TicksPerSecond) + " ms");
        }

        internal SearchResult CreateSearchResult(Segment searchSegment, int score, string sourceText, string traText, 
            DateTime creationDate, string author, DateTime? changeDate, string changer, 
            CiTable<string> props, string context)
        {
            bool perfectSource;
            Segment sourceSegment = new Segment(SourceLanguage);
            // perfectSource reports whether the source tags were rebuilt exactly. Its negation is
            // passed to the base CreateSearchResult.
            perfectSource = textBuilder.RebuildSegmentTags(sourceSegment, sourceText, searchSegment, _logger);
            Segment targetSegment = new Segment(TargetLanguage);
            textBuilder.RebuildSegmentTags(targetSegment, traText, searchSegment, _logger);
            TranslationUnit tu = new TranslationUnit(sourceSegment, targetSegment);
            // The author fills both creation and change user, and the creation date both dates. A
            // changer or change date, when present, overrides them further down.
            tu.SystemFields.CreationUser = tu.SystemFields.ChangeUser = author;
            tu.SystemFields.CreationDate = tu.SystemFields.ChangeDate = creationDate;
            tu.ConfirmationLevel = Sdl.Core.Globalization.ConfirmationLevel.Translated;
            // No server id is used here; the token is built from the unit's hash code with an
            // empty Guid.
            tu.ResourceId = new PersistentObjectToken(tu.GetHashCode(), Guid.Empty);

            FillAutoSuggest(tu, score, _logger);

            // created search result
            if (score < config.Limit("minScore"))
            {
                _logger.log("search-ignored", "Ignored one result with score " + score);
                return null;
            }
            SearchResult sr = CreateSearchResult(tu, score, !perfectSource);
            // fill search result properties
            try
            {
                if (changer != null)
                    tu.SystemFields.ChangeUser = changer;
                if (changeDate.HasValue)
                    tu.SystemFields.ChangeDate = changeDate.Value;
                _logger.log("props-extracted", string.Join(" ; ", 
                    System.Linq.Enumerable.Select(props.Keys, item => item + " => " + props[item])
                ));
                _provider.Options.fillProperties(props);
                _logger.log("props-filled", string.Join(" ; ",
                    System.Linq.Enumerable.Select(props.Keys, item => item + " => " + props[item])
                ));
                displayInterpolation.PROPERTIES_TO_TRADOS(tu.FieldValues, props);
                // Context matching is only tried for near-exact scores of 98 or more, using the
                // previous unit's source when one is known.
                if (score >= 98)
                {
                    if (prev_tu_src != null)
                        props["PrevTu.Src"] = textBuilder.buildString(prev_tu_src);
					string myContext = storeInterpolation.Vars_Interpolation(config.Fields["context"], props);
					bool contextMatch = false;
					try
					{
						// A numeric context is compared with the JavaHashCode of the locally built
						// context. If parsing fails, the raw strings are compared instead.
						contextMatch = (int.Parse(context) == JavaHashCode(myContext));
					}
					catch
					{
						contextMatch = context.Equals(myContext);
					}
					if (contextMatch)
					{
						// A match marks the unit as a context match in both its origin and its
						// scoring result.
						tu.Origin = TranslationUnitOrigin.ContextTM;
						sr.ScoringResult.IsStructureContextMatch = true;
					}
				}
            }
            catch (Exception e)
            {
                // A failure while filling properties is only logged, and the result built above is
                // still returned.
                _logger.log("", e.Message);
            }
            return sr;
        }

        /// <summary>
        /// If the counter reaches a reminder value, popup a messagebox.
        /// </summary>
        internal void AlertRemaining(int count)
        {
            // Steps are a comma list of single counts or limit:increment pairs. For example,
            // "100,50:10" gives 100, 50, 40, 30, 20 and 10.
            if (remainingSteps == null)
            {
                string steps = config.Payment["steps"];
                if (steps == null)
                    remainingSteps = new int[0];
                else
                {
                    HashSet<int> reminders = new HashSet<int>();
                    foreach (string step in steps.Split(new char[] { ',' }))
                        if (step.Contains(":"))
                        {
                            string[] nums = step.Split(new char[] { ':' });
                            int limit = int.Parse(nums[0]);
                            // Counts down from the limit by the increment while the count stays
                            // positive.
                            for (int inc = int.Parse(nums[1]); limit > 0; limit -= inc)
                                reminders.Add(limit);
                        }
                        else
                            reminders.Add(int.Parse(step));
                    remainingSteps = new int[reminders.Count];
                    reminders.CopyTo(remainingSteps);
                }
            }
            foreach (int target in remainingSteps)
                if (count == target)
                {
                    // With no mode set, MessageBox is stored as the default. Modes other than
                    // messagebox and log do nothing.
                    if (config.Payment["mode"] == null)
                        config.Payment["mode"] = "MessageBox";
                    switch (config.Payment["mode"].ToLower())
                    {
                        case "messagebox":
                            MessageBox.Show(count + " remaining queries", "SaaS");
                            break;
                        case "log":
                            _logger.log("", count + " remaining queries");
                            break;
                        default:
                            break;
                    }
                    // Only the first matching reminder is handled.
                    break;
                }
        }

        public override ImportResult UpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
            using (WebClient req = new WebClient())
            {
                _provider.RestOptions.addAuthentication(req.Headers);
                if (_provider.httpProxy != null)
                    req.Proxy = _provider.httpProxy;
                req.Headers.Set("Content-Type", "application/x-www-form-urlencoded");
                System.Collections.Specialized.NameValueCollection data = new System.Collections.Specialized.NameValueCollection();
                string passwordKey = null;
                try
                {
                    // A password name starting with $ sends the password as a form field named by
                    // the rest of that name. Any exception here is ignored, and passwordKey then
                    // stays null.
                    if (_provider.RestOptions.DatabaseSpecificPassword.Left.StartsWith("$"))
                    {
                        passwordKey = _provider.RestOptions.DatabaseSpecificPassword.Left.Substring(1);
                        data[passwordKey] = _provider.RestOptions.DatabaseSpecificPassword.Right;
                    }
                }
                catch { }
                try
                {
                    CiTable<string> props = new CiTable<string>();
                    _provider.Options.fillProperties(props);
                    // The author comes from the author field pattern and falls back to the Windows
                    // user name when it comes out empty.
                    data["author"] = storeInterpolation.Vars_Interpolation(config.Fields["author"], props);
                    if (data["author"].Length == 0)
                        data["author"] = System.Environment.UserName;
                    // Each database property is posted as props.<name>.
                    foreach (KeyValuePair<string, string> entry in propertiesToDatabase(translationUnit, settings))
                        data["props." + entry.Key] = entry.Value;
					if (prev_tu_src != null)
						props["PrevTu.Src"] = textBuilder.buildString(prev_tu_src);
					data["context"] = storeInterpolation.Vars_Interpolation(config.Fields["context"], props);
				}
                catch
                {
                    // Any failure in the block above falls back to the user name for the author,
                    // keeping whatever fields were already set.
                    data["author"] = System.Environment.UserName;
                }
                data["src"] = textBuilder.buildString(translationUnit.SourceSegment);
                data["tra"] = textBuilder.buildString(translationUnit.TargetSegment);
                _logger.log("update", new LogProvider(() =>
                {
                    string retstr = data["src"];
                    // Long sources are shortened for the log: a 60-character text becomes its
                    // first 40 characters plus "...".
                    if (retstr.Length > 50) retstr = retstr.Substring(0, 40) + "...";
                    return "Start Insert or update for : " + retstr;
                }));
                _logger.log("http-action", "POST " + _provider.RestOptions.URL_SAVE);
                string msg;
                try
                {
                    msg = System.Text.Encoding.UTF8.GetString(req.UploadValues(_provider.RestOptions.URL_SAVE, "POST", data));
                    _logger.log("http-response", "POST: " + msg);
                }
                catch (Exception e)
                {
                    _logger.log("", "HTTP: " + e.Message);
                    // Logs each form field before rethrowing, masking the password field.
                    foreach (string key in data)
                        _logger.log("", "data " + key + " = " + (key == passwordKey ? "***" : data[key]));
                    throw e;
                }
                // Leading lines starting with ; are skipped, and if no newline follows, the
                // message becomes empty.
                while (msg.StartsWith(";"))
                    msg = msg.IndexOf("\n") < 0 ? "" : msg.Substring(msg.IndexOf("\n") + 1);
                // A reply starting with ! is an error. Substring(2) drops the ! and the character
                // after it.
                if (msg.StartsWith("!"))
                {
                    _logger.log("", "Error on update: " + msg.Substring(2));
                    foreach (string key in data)
                        _logger.log("", "data " + key + " = " + (key == passwordKey ? "***" : data[key]));
                    throw new Exception(DatabaseProviderConfig.PLUGIN_SHORT_NAME+": " + msg.Substring(2));
                }
                _logger.log("update", new LogProvider(() =>
                {
                    string retstr = data["src"];
                    if (retstr.Length > 50) retstr = retstr.Substring(0, 40) + "...";
                    return "Insert or update OK (" + retstr + ")";
                }));
            }
            // Overwrite is reported whenever the POST succeeds without an error reply.
            return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Overwrite);
        }

        public override ImportResult AddTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
            // Shares the update POST but reports the result as an add.
            UpdateTranslationUnit(translationUnit, settings);
            return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Add);
        }

    }
}
