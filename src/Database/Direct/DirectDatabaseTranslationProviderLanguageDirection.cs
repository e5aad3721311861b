/*
 * Searches and writes translation units directly in a PostgreSQL table through ADO.NET, for one
 * language pair. Select SQL is built from the column types held in DirectOptions.ColTypes (keys
 * such as "r.src" for read columns and "w.props" for write columns) and from configuration fields.
 * queryString adds a score expression, a WHERE clause for the search mode and an ordering.
 * doQuery, doQueries and GetAllResults open a connection and pass the command to executeSelect,
 * which turns each row into a TranslationUnit and a SearchResult. Updates and inserts build their
 * statement once, cache it in a field and run it through runSQL; on failure they retry after
 * removing the columns listed in "update-failover".
 */
namespace StudioPlugin.TranslationProvider.Database.Direct
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Sdl.LanguagePlatform.Core;
    using Sdl.LanguagePlatform.TranslationMemory;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.Globalization;
    using System.Data.Common;
    using System.Data;
	using StudioPlugin.TranslationProvider.Common;
    using System.Text.RegularExpressions;

	/**
	 * 
	 * Translation provider to delegating to a database
	 * 
	 */
	public class DirectDatabaseTranslationProviderLanguageDirection: DatabaseTranslationProviderLanguageDirection
	{
        private DirectDatabaseTranslationProvider _provider;
        /// <summary>
        /// Reader from the latest executeSelect. It is closed before each new query or write, and
        /// the error from closing a null or already-closed reader is ignored.
        /// </summary>
        private DbDataReader oldReader;

        /// <summary>
        /// Statement texts built on the first update or insert and reused afterwards. Null means
        /// not built yet, so column types or configuration that change after the first call are not
        /// picked up.
        /// </summary>
        private string sqlUpdate = null, sqlInsert = null;

        /// <summary>
        /// Builds two interpolations. storeInterpolation comes from the properties store for the
        /// w.props column type. displayInterpolation comes from the properties display named by the
        /// "_Name" entry of the propsStore meta table, or else by the r.props column type.
        /// </summary>
        public DirectDatabaseTranslationProviderLanguageDirection(DirectDatabaseTranslationProvider provider, LanguagePair languages): base(languages,provider)
		{
			_provider = provider;

            // Runs validate(true) when the w.props column type is still unknown, before it is read
            // below.
            if (provider.DirectOptions.ColTypes["w.props"] == null)
				provider.validate(true);
			CiTable<string> propsStore = config.PROPERTIES_STORE(_provider.DirectOptions.ColTypes["w.props"],
				_provider.meta["propsStore"] as CiTable<string>,_provider.Options.HostName);
			storeInterpolation = new TradosVarInterpolation(_logger,propsStore);
			string Name = null;
			// Any failure reading "_Name", such as missing meta, leaves Name null so the r.props
			// fallback applies.
			try { Name = (_provider.meta["propsStore"] as CiTable<string>)["_Name"]; }
			catch { }
			if (Name == null || Name.Length == 0)
				Name = _provider.DirectOptions.ColTypes["r.props"];
			CiTable<string> propsDisplay = config.PROPERTIES_DISPLAY(Name,_provider.Options.HostName);
			displayInterpolation = new TradosVarInterpolation(_logger,propsDisplay);
		}
		public override Sdl.LanguagePlatform.TranslationMemoryApi.ITranslationProvider TranslationProvider
		{
			get {
				return _provider;
			}
		}

		/// <summary>
		/// Parses the PROPS text of one row with the PropertiesStore in meta "props-col-type" and
		/// copies the resulting map into dest.FieldValues. The map also gets the unit's change and
		/// creation users as "Tu.Changer" and "Tu.Creator"; executeSelect sets ChangeUser before
		/// calling this.
		/// </summary>
		private void propertiesFromDatabaseToTrados(TranslationUnit dest, string text, CiTable<string> propMap)
		{
			PropertiesStore PropType = (_provider.meta["props-col-type"] as PropertiesStore);
			if  (PropType == null)
			{
				_logger.log("props","No column type for props");
				return;
			}
			_logger.log("props","Reading properties as type "+PropType+" from "+text);
			// Prefix from the display configuration, passed to mapFromDatabase; it is treated as
			// empty when absent.
			string Prefix = displayInterpolation.Fields["_Prefix_Db"];
			if (Prefix == null)
				Prefix = "";
			propMap = PropType.mapFromDatabase(text,propMap,Prefix);
			propMap["Tu.Changer"] = dest.SystemFields.ChangeUser;
			propMap["Tu.Creator"] = dest.SystemFields.CreationUser;
			if (propMap != null)
				displayInterpolation.PROPERTIES_TO_TRADOS(dest.FieldValues,propMap);
		}

		/// <summary>
		/// Returns the PostgreSQL text search configuration name for a language. Precedence is
		/// "textConf_&lt;two-letter code&gt;" from the configuration, then the listed lowercased
		/// English language name, then "textConf_default", then "simple". Example: "English (United
		/// States)" becomes "english"; "Chinese (Simplified)" becomes "chinese", which is not
		/// listed, so the default or "simple" is used.
		/// </summary>
		private string concordance_idxType(CultureInfo language)
		{
			if (config.Fields["textConf_"+language.TwoLetterISOLanguageName] != null)
				return config.Fields["textConf_"+language.TwoLetterISOLanguageName];
			string language_s = language.EnglishName.ToLower();
			// Keeps only the first word of the English name, cutting before " (".
			if (language_s.IndexOf(' ')>0)
				language_s = language_s.Substring(0,language_s.IndexOf(' '));
			switch(language_s)
			{
			case "english":
			case "spanish":
			case "french":
			case "german":
			case "danish":
			case "dutch":
			case "finnish":
			case "hungarian":
			case "italian":
			case "norwegian":
			case "portugese":
			case "romanian":
			case "russian":
			case "swedish":
			case "turkish":
				return language_s;
			default:
				if (config.Fields["textConf_default"] != null)
					return config.Fields["textConf_default"];
				return "simple";
			}
		}

		/// <summary>
		/// Builds the select list and FROM clause shared by every search. Optional columns are
		/// added only when ColTypes has an entry for them. PROPS of any type other than VARCHAR or
		/// TEXT is cast to text so the reader returns a string.
		/// </summary>
		private string selectAllQueryString()
		{
            if (_provider.DirectOptions.ColTypes["r.src"] == null)
				_provider.validate(true);
			// The literal "1.0::double precision" is the placeholder that queryString swaps for a
			// score expression. Changing it here stops that replacement.
			string queryString = "select SRC, TRA, 1.0::double precision as SCORE, AUTHOR, DATE";
			if (_provider.DirectOptions.ColTypes["r.changer"] != null)
				queryString += ",CHANGER";
			if (_provider.DirectOptions.ColTypes["r.changedate"] != null)
				queryString += ",CHANGEDATE";
			if (_provider.DirectOptions.ColTypes["r.props"] != null)
			{
				queryString += ",PROPS";
				if (!_provider.DirectOptions.ColTypes["r.props"].Equals("VARCHAR")
					&& !_provider.DirectOptions.ColTypes["r.props"].Equals("TEXT"))
					queryString += "::text as PROPS";
			}
            if (_provider.DirectOptions.ColTypes["r.context"] != null)
                queryString += ",CONTEXT";
            // TABLE_NAME comes from one of four sources. With a MEM_PATH column it is the last
            // path segment, e.g. '/a/b/mem1' gives 'mem1'. With a meta view and mem_id or mem_code
            // it is schema.table joined from that view. Otherwise it is the read table name,
            // prefixed with "public." when it has no schema.
            if (_provider.DirectOptions.ColTypes["r.mem_path"] != null)
			{
				StringBuilder endOfName = new StringBuilder(", substring(MEM_PATH from E'/([^/]+?)$");
				endOfName.Append('$');endOfName.Append("'");//To avoid other anti-virus filter
				endOfName.Append(")");
				queryString = queryString + endOfName + " as TABLE_NAME from "
                    + _provider.DirectOptions.TableRead;
			}
			else if (_provider.meta["meta_view_name"] != null && _provider.DirectOptions.ColTypes["r.mem_id"] != null)
				queryString = queryString + ", TABLE_SCHEMA || '.' || TABLE_NAME as TABLE_NAME from "
                    + _provider.DirectOptions.TableRead
					+ " left join PUBLIC." + _provider.meta["meta_view_name"] + " META_V" + " on META_V.mem_id = "
					+ _provider.DirectOptions.TableRead + ".mem_id";
			else if (_provider.meta["meta_view_name"] != null && _provider.DirectOptions.ColTypes["r.mem_code"] != null)
				queryString = queryString + ", TABLE_SCHEMA || '.' || TABLE_NAME as TABLE_NAME from "
                    + _provider.DirectOptions.TableRead
					+ " left join PUBLIC." + _provider.meta["meta_view_name"] + " META_V" + " on META_V.mem_code = "
					+ _provider.DirectOptions.TableRead + ".mem_code";
			else
                queryString = queryString + ", '" + (_provider.DirectOptions.TableRead.Contains(".")
                    ? _provider.DirectOptions.TableRead : "public." + _provider.DirectOptions.TableRead) + "' as TABLE_NAME from "
                    + _provider.DirectOptions.TableRead;
			return queryString;
		}
        /// <summary>
        /// Builds the full select for a search mode. withScore replaces the constant score with a
        /// configured similarity expression. The mode adds a WHERE clause, and "maxResultsCount"
        /// and "order" add the ordering and limit. Every search binds a single parameter, :value1.
        /// </summary>
        protected override /* for inheritance */ string queryString(SearchMode mode, bool withScore)
		{
            if (_provider.DirectOptions.ColTypes["r.src"] == null)
				_provider.validate(true);
            string queryString = selectAllQueryString();
            if (withScore)
            {
                // The score expression is looked up in "direct.score", then "score", and defaults
                // to SIMILARITY(SRC,:value1). A bare function name gets its arguments appended,
                // e.g. "word_similarity" becomes "word_similarity(SRC,:value1)".
                string query = config.Fields["direct.score"];
                if (query == null)
                    query = config.Fields["score"];
                if (query==null || query.Length==0)
                    query = "SIMILARITY(SRC,:value1)";
                else if (!query.Contains("("))
                    query += "(SRC,:value1)";
                else
                {
                    // Expands the shorthand "tokenize)" into both arguments. For example,
                    // "f(tokenize)" becomes "f(tokenize(SRC),tokenize(:value1))". This match is
                    // case-sensitive.
                    query = Regex.Replace(query, @"tokenize\s*\)","tokenize(SRC),tokenize(:value1))");
                    // Gives each one-argument tokenize(x) a stemming configuration and true. For
                    // an English source this yields tokenize(SRC,'english_stem',true).
                    query = Regex.Replace(query,@"tokenize\s*\(([^,]+?)\)", 
						m =>  "tokenize(" + m.Groups[1].Value + ",'"
						+ concordance_idxType(SourceLanguage) + "_stem',true)",
						RegexOptions.IgnoreCase);
                    query = Regex.Replace(query, @"untag\s*\)", "untag(SRC),untag(:value1))");
					bool first = true;
                    // The first "untag," becomes "untag(SRC)," and every later one becomes
                    // "untag(:value1),". For example, "f(untag,x)" gives "f(untag(SRC),x)".
                    query = Regex.Replace(query, @"untag\s*,",
						m => first ? (first = false)?"untag(SRC),":"untag(SRC),":"untag(:value1),",
						RegexOptions.IgnoreCase);
                    // Each untag(x) becomes a regexp_replace that strips every <...> tag from x.
                    query = Regex.Replace(query, @"untag\s*\(([^,]+?)\)", 
						m =>  "regexp_replace(" + m.Groups[1].Value + ",'<.+?>'::text, ''::text)",
						RegexOptions.IgnoreCase);
                    // When the expression uses SRC but never :value1, the outermost argument list
                    // is duplicated with SRC swapped. The greedy match turns "f(lower(SRC))" into
                    // "f(lower(SRC),lower(:value1))".
                    if (query.Contains("SRC") && !query.Contains(":value1"))
                        query = Regex.Replace(query, @"\((.+)\)", 
                            m => {string var = m.Groups[1].Value;
                                  return "(" + var + "," + var.Replace("SRC",":value1") + ")";},
                            RegexOptions.IgnoreCase);
                }
                // The SCORE column now holds the computed expression rather than 1.0.
                queryString = queryString.Replace("1.0::double precision", query);
            }
            // NormalSearch and FullSearch use the PostgreSQL trigram operator %. The two
            // concordance modes run full text search on SRC or TRA, with the configuration chosen
            // for the source or target language.
            switch (mode)
			{
			case SearchMode.ExactSearch:
                queryString = queryString + " where SRC = :value1";
				break;
			case SearchMode.NormalSearch:
                queryString = queryString + " where SRC = :value1 or SRC % :value1";
				break;
			case SearchMode.FullSearch:
                queryString = queryString + " where SRC % :value1";
				break;
			case SearchMode.ConcordanceSearch:
				queryString = queryString + " where to_tsvector('"
					+ concordance_idxType(SourceLanguage)
					+ "',SRC) @@ plainto_tsquery('"
					+ concordance_idxType(SourceLanguage) + "', :value1)";
				break;
			case SearchMode.TargetConcordanceSearch:
				queryString = queryString + " where to_tsvector('"
					+ concordance_idxType(TargetLanguage)
					+ "',TRA) @@ plainto_tsquery('"
					+ concordance_idxType(TargetLanguage) + "', :value1)";
				break;//SearchMode.TargetConcordanceSearch
			}
			// A positive "maxResultsCount" sorts by SCORE descending and limits the row count to
			// that value.
			if (config.Limit("maxResultsCount", _provider.DirectOptions.HostName) > 0)
				queryString += " order by SCORE desc limit "
					+ config.Limit("maxResultsCount", _provider.DirectOptions.HostName);

            // "order" is a comma list, upper-cased. CHANGEDATE and CHANGER fall back to DATE and
            // AUTHOR when those columns are absent, "X|X" collapses to X, "A|B" becomes
            // coalesce(A,B), and a leading + or - becomes ASC or DESC. Example: "-changedate|date"
            // without a CHANGEDATE column gives "DATE DESC"; with the column it gives
            // "coalesce(CHANGEDATE,DATE) DESC".
            if (config.Fields["order"]!=null && config.Fields["order"].Length>0)
			{
				string[] clause = config.Fields["order"].ToUpper().Split(',');
				for(int i=0;i<clause.Length;i++)
				{
					if(clause[i].Contains("CHANGEDATE"))
						if (_provider.DirectOptions.ColTypes["r.changedate"] == null)
							clause[i] = clause[i].Replace("CHANGEDATE","DATE");
					if(clause[i].Contains("CHANGER"))
						if (_provider.DirectOptions.ColTypes["r.changer"] == null)
							clause[i] = clause[i].Replace("CHANGER","AUTHOR");
                    clause[i] = Regex.Replace(clause[i], @"\b(\w+)\s*\|\1\b",
                        m => (m.Groups[1].Value));
                    clause[i] = Regex.Replace(clause[i], @"(\w+)\s*\|\s*(\w+)",
						m => "coalesce(" + m.Groups[1].Value + "," + m.Groups[2].Value + ")");
					if(clause[i].StartsWith("+"))
						clause[i] = clause[i].Substring(1) + " ASC";
					else if(clause[i].StartsWith("-"))
						clause[i] = clause[i].Substring(1) + " DESC";
				}
				// When a SCORE ordering exists, the configured keys are inserted before "limit" so
				// they act as secondary sort keys.
				if (queryString.Contains("order by"))
					queryString = queryString.Replace("limit", ", "+String.Join(",",clause)+" limit");
				else queryString = queryString + " order by " + String.Join(",",clause);
			}
			_logger.log("sql-code","Select sql string for "+mode+" = "+queryString);
			return queryString;
		}

        protected override /* for inheritance */ SearchResults GetAllResults()
        {
            DateTime queryStart = DateTime.Now;
            SearchResults results = new SearchResults();
            if (_provider.DirectOptions.ColTypes["r.src"] == null)
				_provider.validate(true);
            try { oldReader.Close(); }
            catch { }
            using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
            {
                connection.ConnectionString = _provider.DirectOptions.ConnectionParams(config);
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = selectAllQueryString() +
                        " limit " + (config.Limit("maxCachedResults@Sdltm.Cache", _options.HostName, 10) + 1);
                    // GetAllResults passes a null segment to executeSelect, so CommandRedefine is
                    // applied here instead of there.
                    _provider.DirectOptions.CommandRedefine(command,_provider.logger);
					// The SQL time limit is applied to CommandTimeout only when it is positive and
					// below int.MaxValue; otherwise the driver default stays.
					int max_duration_in_ms = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL",_provider.DirectOptions.HostName);
					if (max_duration_in_ms>0 && max_duration_in_ms<int.MaxValue)
						command.CommandTimeout = max_duration_in_ms;
					executeSelect(results, command, null, command.CommandText, queryStart);
                }
            }

            _logger.log("search", "Found " + results.Count + " results");
            if (results.Count > config.Limit("maxCachedResults@Sdltm.Cache", _options.HostName, 10))
                throw new Exception("Too many results");

            _logger.log("query-time", "Time for query was " + (1000.0 * (DateTime.Now.Ticks - queryStart.Ticks) / TimeSpan.TicksPerSecond) + " ms");
            return results;
        }

        /// <summary>
        /// Runs one prepared search for one segment on a fresh connection. executeSelect fills the
        /// value1 parameter from the segment and appends the matches to results.
        /// </summary>
        protected override /* for inheritance */ void doQuery(SearchResults results, string sqlString, Sdl.LanguagePlatform.Core.Segment searchSegment)
        {
            DateTime queryStart = DateTime.Now;
            using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
            {
                connection.ConnectionString = _provider.DirectOptions.ConnectionParams(_provider.config);
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlString;
					int max_duration_in_ms = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL",_provider.DirectOptions.HostName);
					if (max_duration_in_ms>0 && max_duration_in_ms<int.MaxValue)
						command.CommandTimeout = max_duration_in_ms;
                    // executeSelect writes the search text into Parameters[0], so this must stay
                    // the first and only parameter.
                    command.Parameters.Add(command.CreateParameter());
                    command.Parameters[0].DbType = DbType.String;
                    command.Parameters[0].ParameterName = "value1";

					executeSelect(results, command, searchSegment, sqlString, queryStart);
                }
            }

            _logger.log("search", "Found " + results.Count + " results");

            _logger.log("query-time", "Time for query was " + (1000.0 * (DateTime.Now.Ticks - queryStart.Ticks) / TimeSpan.TicksPerSecond) + " ms");

        }

        /// <summary>
        /// Runs the same query for a batch of segments over one connection and one command. A false
        /// mask entry yields a null result. Each other entry gets its own SearchResults holding a
        /// copy of its source segment.
        /// </summary>
        protected override /* for inheritance */ void doQueries(SearchSettings settings, SearchResults[] results, string queryString, Segment[] segments, bool[] mask)
        {
            DateTime queryStart = DateTime.Now;
            using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
            {
                connection.ConnectionString = _provider.DirectOptions.ConnectionParams(_provider.config);
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = queryString;
					int max_duration_in_ms = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL",_provider.DirectOptions.HostName);
					if (max_duration_in_ms>0 && max_duration_in_ms<int.MaxValue)
						command.CommandTimeout = max_duration_in_ms;
					DbParameter parameter = command.CreateParameter();
					command.Parameters.Add(parameter);
					parameter.ParameterName = "value1";
					parameter.DbType = DbType.String;
                    for(int i=0; i<segments.Length; i++)
                    {
                        // The previous segment (null for the first) feeds the PrevTu.Src context
                        // variable in executeSelect.
                        this.prev_tu_src = (i==0 ? null : segments[i-1]);
						if (mask != null && !mask[i])
                            results[i] = null;
                        else
                        {
                            results[i] = new SearchResults(settings.SortSpecification);
                            results[i].SourceSegment = segments[i].Duplicate();
                            DateTime queryStartI = DateTime.Now;
							executeSelect(results[i], command, segments[i], queryString, queryStartI);

                            _logger.log("search", "Found " + results[i].Count + " results");
                            _logger.log("query-time", "Time for query was " + (1000.0 * (DateTime.Now.Ticks - queryStartI.Ticks) / TimeSpan.TicksPerSecond) + " ms");
                        }
                    }
                }
            }
            _logger.log("query-time", "Time for " + segments.Length + " queries was " + (1000.0 * (DateTime.Now.Ticks - queryStart.Ticks) / TimeSpan.TicksPerSecond) + " ms");

        }

        /// <summary>
        /// Executes the command and converts each row into a TranslationUnit with its score, users,
        /// dates, properties and context origin. Rows below "minScore" are skipped, and reading
        /// stops at "maxResultsCount" or on timeout.
        /// </summary>
        private void executeSelect(SearchResults results, DbCommand command, Segment searchSegment,
            string sqlString, DateTime queryStart)
        {
			if (searchSegment != null)
			{
				// With a segment, its text becomes :value1. Trigram queries shorten it with
				// ReduceWords first. The command text is reset and CommandRedefine run on every
				// call, because doQueries reuses the same command.
				command.Parameters[0].Value = textBuilder.buildString(searchSegment);
				_logger.log("search", "Searching \"" + command.Parameters[0].Value + "\"");
                if (sqlString.Contains("SRC %"))
                    command.Parameters[0].Value = ReduceWords(command.Parameters[0].Value.ToString());
				command.CommandText = sqlString;
				_provider.DirectOptions.CommandRedefine(command, _provider.logger);
			}
			else
			{
				// A blank segment lets RebuildSegmentTags run for the unfiltered read.
				searchSegment = new Segment(); // create a blank segment for later
				_logger.log("search", "Searching for all segments");
			}
			try { oldReader.Close(); }
			catch { }
			using (DbDataReader reader = command.ExecuteReader())
			{
				// SCORE and DATE are required columns; GetOrdinal throws if either is missing from
				// the select.
				int iColScore = reader.GetOrdinal("SCORE");
				int iColDate = reader.GetOrdinal("DATE");

				bool hasOwnResults = false;
				List<SearchResult> externalResults = new List<SearchResult>();
				oldReader = reader;

				while (reader.Read())
				{
					int score;
					// The score may come back as float or double and is scaled to a percentage,
					// e.g. 0.87 gives 87.
					try { score = (int)(100 * reader.GetFloat(iColScore)); }
					catch { score = (int)(100 * reader.GetDouble(iColScore)); }
					Segment translatedSegment = new Segment(SourceLanguage);
					// The return value tells whether the stored source fits the search segment;
					// its negation is passed to CreateSearchResult.
					bool segmentIsInSearchLanguage = textBuilder.RebuildSegmentTags(translatedSegment,
						reader["SRC"] as string, searchSegment, _logger);
					Segment segmentTranslation = new Segment(TargetLanguage);
					textBuilder.RebuildSegmentTags(segmentTranslation, reader["TRA"] as string, searchSegment, _logger);

					TranslationUnit translationUnit = new TranslationUnit(translatedSegment, segmentTranslation);
					translationUnit.SystemFields.CreationUser = reader["AUTHOR"] as string;
					translationUnit.SystemFields.CreationDate = reader.GetDateTime(iColDate);
					translationUnit.ConfirmationLevel = Sdl.Core.Globalization.ConfirmationLevel.Translated;
					translationUnit.ResourceId = new PersistentObjectToken(translationUnit.GetHashCode(), Guid.Empty); // new persistent object id for Studio 2009

					_logger.log("search-items-attr", "Found one result : " + reader["AUTHOR"] + "," + translationUnit.SystemFields.CreationDate);
					_logger.log("search-items-src", "Found one result : " + reader["SRC"]);

					// FillAutoSuggest sees every row, including those dropped by the minScore
					// check below.
					FillAutoSuggest(translationUnit, score, _logger);
					if (score < config.Limit("minScore", _provider.DirectOptions.HostName))
					{
						_logger.log("search-ignored", "Ignored one result with score " + score);
					}
					else
					{
						// The result is added first. The change fields, properties and origin
						// below are set afterwards on the same translationUnit object.
						results.Add(CreateSearchResult(translationUnit, score, !segmentIsInSearchLanguage));

						try
						{
							// CHANGER and CHANGEDATE are optional columns; a missing column throws
							// and is ignored.
							translationUnit.SystemFields.ChangeUser = reader["CHANGER"] as String;
						}
						catch {}
						try
						{
							translationUnit.SystemFields.ChangeDate = reader.GetDateTime(reader.GetOrdinal("CHANGEDATE"));
						}
						catch {}
						try
						{
							CiTable<string> resultFields = new CiTable<string>();
							_provider.Options.fillProperties(resultFields);
							try
							{
								// Rows from the write table mark own results; rows from other
								// tables are collected as external. Without a table_name column
								// the read table name is used.
								resultFields["Row.Table"] = reader["table_name"].ToString();
								      if (resultFields["Row.Table"].Equals(_provider.DirectOptions.TableWrite,StringComparison.CurrentCultureIgnoreCase))
									hasOwnResults = true;
								else  externalResults.Add(results.Results[results.Results.Count-1]);
							}catch
							{
								resultFields["Row.Table"] = _provider.DirectOptions.TableRead;
							}
							// PROPS are parsed only when the query selected them, and any parse
							// failure is ignored.
							if (sqlString.Contains("PROPS")) try { propertiesFromDatabaseToTrados(translationUnit, reader["PROPS"] as string, resultFields); } catch {}
							// Context matching applies only to scores of 98 or more and to a
							// non-empty "context" pattern. The pattern is interpolated with the
							// row fields and the previous segment. It is then compared with
							// CONTEXT by JavaHashCode for INT columns, or by string equality
							// otherwise.
							if (sqlString.Contains("CONTEXT") && score >= 98)
							{
								string context = config.Fields["context"].Trim();
                                if (context.Length > 0)
                                {
                                    if (this.prev_tu_src != null)
                                        resultFields["PrevTu.Src"] = textBuilder.buildString(this.prev_tu_src);
                                    context = storeInterpolation.Vars_Interpolation(context, resultFields);
                                    bool equal = false;
                                    int iColCtx = reader.GetOrdinal("CONTEXT");
                                    if (_provider.DirectOptions.ColTypes["r.context"].StartsWith("INT"))
                                        equal = DatabaseTranslationProviderLanguageDirection.JavaHashCode(context) == reader.GetInt32(iColCtx);
                                    else
                                        equal = context.Equals(reader.GetString(iColCtx));
                                    if (equal)
                                    {
                                        translationUnit.Origin = TranslationUnitOrigin.MatchInContext;
                                    }
                                } // context search
                            }
						}
						catch (Exception e)
						{
							_logger.log("", "Error during search: " + e.Message + "\n" + e.StackTrace);
						}
						// Stops reading rows once the time budget is spent or the result count
						// reaches "maxResultsCount".
						if (config.IsTooLate(queryStart, _provider.Options.HostName) || results.Count >= config.Limit("maxResultsCount", _provider.DirectOptions.HostName))
						{
							break;
						}
						if (config.IsTooLate(queryStart, _provider.Options.HostName)
							&& config.Limit("InactivateInerhitanceOnTimeout", _provider.DirectOptions.HostName, 1) >= 0)
						{
							// it takes too much time, so cancel inheritance for this project
							_provider.DirectOptions.Table = _provider.DirectOptions.TableWrite;
							ClearQueriesCache(); // empty query cache that depend on inheritance
						}
					}
                } // loop on responses

				// In inheritance mode 'X', once any row came from the write table, all rows from
				// other tables are removed.
				if (hasOwnResults && _provider.DirectOptions.InheritanceMode == 'X')
				{
					_logger.log("", "Found external results : " + externalResults.Count);
					foreach(SearchResult sr in externalResults)
						results.Results.Remove(sr);
				}
			} // using DbDataReader
        }

        /// <summary>
        /// Builds the update statement once. It sets TRA, AUTHOR and, when present, PROPS with a
        /// cast: HSTORE gives ::hstore, JSON gives ::json, and a type such as "X(n)" gives ::X. The
        /// row is matched by SRC and, when configured, by CONTEXT.
        /// </summary>
        public override ImportResult UpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
			if (this.sqlUpdate == null)
			{
				this.sqlUpdate = "update " + _provider.DirectOptions.TableWrite + " set TRA=:tra, AUTHOR=:author";
				try
				{
                    string type = _provider.DirectOptions.ColTypes["w.props"];
					if (type!=null)
						this.sqlUpdate = this.sqlUpdate + ", PROPS=:props";
					// When the w.props type is null, this Equals call throws and the catch ends
					// the block, leaving PROPS out.
					if (type.Equals("HSTORE"))
						this.sqlUpdate = this.sqlUpdate + "::hstore";
					if (type.Equals("JSON"))
						this.sqlUpdate = this.sqlUpdate + "::json";
					if (type.Contains("("))
						this.sqlUpdate = this.sqlUpdate + "::" + type.Substring(0,type.IndexOf("("));
				}
				catch {}
				this.sqlUpdate = this.sqlUpdate + " where SRC=:src";
				// CONTEXT is matched only when a w.context column exists and "context" is
				// non-empty; a missing "context" field throws and is ignored.
				try 
				{if (_provider.DirectOptions.ColTypes["w.context"] != null && config.Fields["context"].Trim().Length > 0)
					this.sqlUpdate = this.sqlUpdate + " and CONTEXT=:ctxt"; } catch {}
				this._logger.log("sql-code", "Update sql string = " + sqlUpdate);
			}

			try
			{
				this.runSQL(this.sqlUpdate, translationUnit, settings);
			}
			catch
			{
                // Each listed column is removed from the statement in turn, and removals
                // accumulate, until one run succeeds. With "props", "update T set TRA=:tra,
                // AUTHOR=:author, PROPS=:props::hstore where SRC=:src" loses ",
                // PROPS=:props::hstore".
                string failoverColumns = config.Fields["update-failover"];
                string sql = sqlUpdate;
                bool ret = false;
                if (failoverColumns != null && failoverColumns.Length>0)
                {
                    foreach (string column in failoverColumns.Split(','))
                    {
                        _logger.log("update", "Failover without " + column);
                        sql = Regex.Replace(sql, @",\s*" + column + @"\s*=\s*:" + column + @"(::\w+)?", "",
                            RegexOptions.IgnoreCase);
                        _logger.log("sql-code", "Failover Update sql string = " + sql);
                        ret = false;
                        try
                        {
                            this.runSQL(sql, translationUnit, settings);
                            ret = true;
                        }
                        catch { }
                        if (ret)
                            break;
                    } // for each field loop
                }
                if (!ret) throw; // neither the statement nor a failover saved the unit
            }

            return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.SavedToTranslationMemory);
        }

        /// <summary>
        /// Builds the insert statement once. The column list and value list are grown in parallel:
        /// SRC, TRA, AUTHOR, an optional memory identifier taken from meta as a literal, optional
        /// PROPS with the same casts as in the update, and optional CONTEXT.
        /// </summary>
        public override ImportResult AddTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
			if (this.sqlInsert == null)
            {
                sqlInsert = "insert into  " + _provider.DirectOptions.TableWrite + "(SRC,TRA,AUTHOR";
                try
                {
                    if (_provider.meta["mem_id"] != null)
                        sqlInsert = sqlInsert + ",MEM_ID";
                    else if (_provider.meta["mem_code"] != null)
                        sqlInsert = sqlInsert + ",MEM_CODE";
                    else if (_provider.meta["mem_path"] != null)
                        sqlInsert = sqlInsert + ",MEM_PATH";
                } catch { }
                try { 
                    if (_provider.DirectOptions.ColTypes["w.props"] != null)
					    this.sqlInsert = this.sqlInsert + ",PROPS";
                } catch { }
                try
                {
                    if (_provider.DirectOptions.ColTypes["w.context"] != null)
                        this.sqlInsert = this.sqlInsert + ",CONTEXT";
                }
                catch { }
                sqlInsert = sqlInsert + ") values (:src,:tra,:author";
                try
                {
                    if (_provider.meta["mem_path"] != null)
                        this.sqlInsert = this.sqlInsert + ",'" + _provider.meta["mem_path"].ToString().Replace("'", "''") + "'";
                    else if (_provider.meta["mem_id"] != null)
                        this.sqlInsert = this.sqlInsert + "," + _provider.meta["mem_id"];
                    else if (_provider.meta["mem_code"] != null)
                        this.sqlInsert = this.sqlInsert + "," + _provider.meta["mem_code"];
                }
                catch { }
                try {
                    string type = _provider.DirectOptions.ColTypes["w.props"];
                    if (type!=null)
						this.sqlInsert = this.sqlInsert + ",:props";
					if (type.Equals("HSTORE"))
						this.sqlInsert = this.sqlInsert + "::hstore";
					if (type.Equals("JSON"))
						this.sqlInsert = this.sqlInsert + "::json";
					if (type.Contains("("))
						this.sqlInsert = this.sqlInsert + "::" + type.Substring(0,type.IndexOf("("));
                }
                catch { }
                try
                {
                    if (_provider.DirectOptions.ColTypes["w.context"] != null) 
						this.sqlInsert = this.sqlInsert + ",:ctxt"; }
                catch { }
                this.sqlInsert = this.sqlInsert + ")";
                _logger.log("sql-code","Insert sql string = "+sqlInsert);
            }

			try
			{
				this.runSQL(this.sqlInsert, translationUnit, settings);
			}
			catch
			{
                string failoverColumns = config.Fields["update-failover"];
                string sql = sqlInsert;
                bool ret = false;
                if (failoverColumns != null && failoverColumns.Length > 0)
                {
                    foreach (string column in failoverColumns.Split(','))
                    {
                        _logger.log("update", "Failover without " + column);
                        // Removes both the column name and its parameter with any cast. With
                        // "props", "(SRC,TRA,AUTHOR,PROPS) values
                        // (:src,:tra,:author,:props::hstore)" becomes "(SRC,TRA,AUTHOR) values
                        // (:src,:tra,:author)".
                        sql = Regex.Replace(sql, @",\s*:?" + column + @"(::\w+)?", "",
                            RegexOptions.IgnoreCase);
                        _logger.log("sql-code", "Failover Insert sql string = " + sql);
                        ret = false;
                        try
                        {
                            this.runSQL(sql, translationUnit, settings);
                            ret = true;
                        }
                        catch { }
                        if (ret)
                            break;
                    } // for each field loop
                }
                if (!ret) throw; // neither the statement nor a failover saved the unit
            }

            return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.SavedNew);
        }

        /// <summary>
        /// Runs one insert or update on a fresh connection. It binds src and tra from the segment
        /// text and author from configuration. It binds props and ctxt only when the write column
        /// exists or the SQL mentions CONTEXT. Failures are logged and rethrown to the caller's
        /// failover loop.
        /// </summary>
        private void runSQL(string sql, TranslationUnit translationUnit, ImportSettings settings)
        {
			try{oldReader.Close();}catch{}
			using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
			{
				connection.ConnectionString = _provider.DirectOptions.ConnectionParams(_provider.config);
                connection.Open();

                using (DbCommand command = connection.CreateCommand())
				{
					int max_duration_in_ms = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL",_provider.DirectOptions.HostName);
					if (max_duration_in_ms>0 && max_duration_in_ms<int.MaxValue)
						command.CommandTimeout = max_duration_in_ms;
					command.CommandText = sql;
					DbParameter parameter;
					command.Parameters.Add(parameter = command.CreateParameter());
					parameter.ParameterName = "src";
					parameter.DbType = DbType.String;
					parameter.Value = textBuilder.buildString(translationUnit.SourceSegment);
					command.Parameters.Add(parameter = command.CreateParameter());
					parameter.ParameterName = "tra";
					parameter.DbType = DbType.String;
					parameter.Value = textBuilder.buildString(translationUnit.TargetSegment);
					// The log text is built lazily; a source longer than 50 characters is cut to
					// 40 plus "...".
					this._logger.log("update", new LogProvider(()=> {string s=command.Parameters[0].Value.ToString();
						if (s.Length>50) s = s.Substring(0,40)+"...";
						return "Start Insert or update for : "+s;}));

					CiTable<string> context = new CiTable<string>();
					_provider.Options.fillProperties(context);
					command.Parameters.Add(parameter = command.CreateParameter());
					parameter.ParameterName = "author";
					parameter.DbType = DbType.String;
					try
					{
						// Author is the "author" field interpolated with the provider properties;
						// an empty result or any failure falls back to Environment.UserName.
						parameter.Value = displayInterpolation.Vars_Interpolation(config.Fields["author"],context);
						if (parameter.Value.ToString().Length==0)
							parameter.Value = Environment.UserName;
					}catch
					{
						parameter.Value = Environment.UserName;
					}
					try
					{
						// Properties gathered by propertiesToDatabase are serialized by the
						// "props-col-type" store; any error here is swallowed.
						if (_provider.DirectOptions.ColTypes["w.props"] != null)
						{
							command.Parameters.Add(parameter = command.CreateParameter());
							parameter.ParameterName = "props";
							parameter.DbType = DbType.String;
							PropertiesStore PropType = (_provider.meta["props-col-type"] as PropertiesStore);
							if (PropType == null)
								_logger.log("props","No column type for props");
                            parameter.Value = PropType.propertiesToDatabase(propertiesToDatabase(translationUnit, settings));
						}
					}catch {}
					if (sql.Contains("CONTEXT"))
                    {
						try
						{
							// The context value is built like the one compared in executeSelect,
							// so stored and searched values line up.
							string pattern = config.Fields["context"].Trim();
                            if (this.prev_tu_src != null)
                                context["PrevTu.src"] = textBuilder.buildString(this.prev_tu_src);
							pattern = storeInterpolation.Vars_Interpolation(pattern,context);
							string type = _provider.DirectOptions.ColTypes["w.context"];
							command.Parameters.Add(parameter = command.CreateParameter());
							parameter.ParameterName = "ctxt";
							if (type.StartsWith("INT"))
							{
								parameter.DbType = DbType.Int32;
								// INT context columns hold JavaHashCode of the interpolated
								// pattern instead of its text.
								parameter.Value = DatabaseTranslationProviderLanguageDirection.JavaHashCode(pattern);
							}
							else if (type != null)
							{
								parameter.DbType = DbType.String;
								parameter.Value = pattern;
							}
						}catch(Exception e) {_logger.log("","Ctxt Error: "+e.Message); }
					}
					try
					{
						_provider.DirectOptions.CommandRedefine(command,_provider.logger);
						command.ExecuteNonQuery();
						this._logger.log("update", new LogProvider(()=> {string s=command.Parameters[0].Value.ToString();
							if (s.Length>50) s = s.Substring(0,40)+"...";
							return "Insert or update OK (" + s + ")";}));
					}
					catch (Exception ee)
					{
						// Logs the SQL and every parameter value before rethrowing, so the update
						// or insert caller can try its failover statements.
						_logger.log("","Error on update/insert: "+ee.Message+"\n\t\tSQL was : "+sql);
						for (int i=0; i<command.Parameters.Count; i++)
							_logger.log("","Parameter "+i+" = "+command.Parameters[i].Value);
						throw ee;
					}
				}
			}
        }
    }
} // namespace
