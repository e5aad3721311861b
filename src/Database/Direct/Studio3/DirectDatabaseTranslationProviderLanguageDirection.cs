/*
 * Looks up and writes translation memory rows directly in a SQL table through an ADO.NET provider.
 * The SQL text is built from the column types in _provider.DirectOptions.ColTypes and from
 * settings in config. Reads flow from queryString through doQuery, doQueries or GetAllResults into
 * executeSelect, which turns each row into a TranslationUnit with rebuilt tags, a score,
 * properties and an optional context match. Writes build their SQL once in UpdateTranslationUnit
 * or AddTranslationUnit, cache it in a field, and then run it through runSQL, which binds the src,
 * tra, author, props and ctxt parameters. Every database call opens and disposes its own
 * connection. State shared across calls is oldReader, which is closed before each new query or
 * write, and prev_tu_src, which doQueries sets and executeSelect and runSQL read for context.
 */
using System;
using System.Linq;
using System.Text;
using StudioPlugin.TranslationProvider.Common;
using Sdl.LanguagePlatform.TranslationMemory;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.Core;
using System.Data;
using System.Data.Common;
using Sdl.TranslationStudioAutomation.IntegrationApi.Extensions;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
	public class DirectDatabaseTranslationProviderLanguageDirection : DatabaseTranslationProviderLanguageDirection
	{

		/// <summary>
		/// Same provider that is passed to the base constructor, kept with its concrete type so
		/// that DirectOptions, meta, validate and config can be reached.
		/// </summary>
		private DirectDatabaseTranslationProvider _provider;

		/// <summary>
		/// Last reader opened by executeSelect. GetAllResults, executeSelect and runSQL try to
		/// close it before issuing new SQL, and their empty catch absorbs the case where no reader
		/// has been stored yet or closing fails.
		/// </summary>
		private DbDataReader oldReader = null;
		
		public DirectDatabaseTranslationProviderLanguageDirection(DirectDatabaseTranslationProvider provider, LanguagePair languages) : 
				base(languages, provider)
		{
			_provider = provider;
		}

	
		public override Sdl.LanguagePlatform.TranslationMemoryApi.ITranslationProvider TranslationProvider
		{
			get
			{
				return _provider;
			}
		}

        /// <summary>
        /// Copies the properties text read from the PROPS column into dest.FieldValues. The storage
        /// format comes from meta "props-col-type", and without it nothing is copied. The display
        /// map name comes from meta propsStore["_Name"], falling back to the r.props column type
        /// when that lookup is absent, throws or is empty.
        /// </summary>
        private void propertiesFromDatabaseToTrados(TranslationUnit dest, string text, CiTable<string> propMap)
        {
			PropertiesStore storageType = _provider.meta["props-col-type"] as PropertiesStore;
			if (storageType == null)
			{
				_logger.log("props", "No column type for props");
				return;
			}

			string storageSubtype = null;

            try
            {
				storageSubtype = (_provider.meta["propsStore"] as CiTable<string>)["_Name"];
            }
            catch
            {

            }

			if (storageSubtype == null || storageSubtype.Length == 0)
				storageSubtype = _provider.DirectOptions.ColTypes["r.props"];
            _logger.log("props", "Reading properties as type " + storageType + " name " + storageSubtype + " from " + text);
			CiTable<string> propStore = config.PROPERTIES_DISPLAY(storageSubtype, _provider.Options.HostName);

			// Seeds the display map with the unit's changer and creator so that property mappings
			// can refer to them. executeSelect calls this after it has set ChangeUser from the
			// row.
			propStore["Tu.Changer"] = dest.SystemFields.ChangeUser;
			propStore["Tu.Creator"] = dest.SystemFields.CreationUser;

			// A missing _Prefix_Db entry means an empty prefix, which mapFromDatabase uses when
			// renaming properties.
			string prefix = propStore["_Prefix_Db"];
			if (prefix == null)
				prefix = "";

			//rename the properties
			propMap = storageType.mapFromDatabase(text, propMap, prefix);
			// A null map from mapFromDatabase leaves dest.FieldValues untouched.
			if (propMap != null)
				VarInterpolation.PROPERTIES_TO_TRADOS(dest.FieldValues, propMap, propStore, _logger);
		}

		/// <summary>
		/// Picks the full-text search configuration name for a language. A textConf_&lt;two-letter
		/// code&gt; setting wins. Otherwise the first word of the lower-cased English name is used
		/// when it is in the list below, e.g. "English (United States)" gives "english". Any other
		/// language uses textConf_default, or "simple" when that is unset. queryString uses the
		/// result inside to_tsvector and plainto_tsquery, and as the prefix of "&lt;name&gt;_stem".
		/// </summary>
		private string concordance_idxType(System.Globalization.CultureInfo language)
		{
			if (config.Fields["textConf_" + language.TwoLetterISOLanguageName] != null)
				return config.Fields["textConf_" + language.TwoLetterISOLanguageName];

			string locale = language.EnglishName.ToLower();

			if (locale.IndexOf(' ') > 0)
				locale = locale.Substring(0, locale.IndexOf(' '));

			switch (locale)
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
					return locale;
			}

			if (config.Fields["textConf_default"] != null)
				return config.Fields["textConf_default"];
			else
				return "simple";
		}




		/// <summary>
		/// Builds the SELECT list and FROM clause shared by every search. The score column starts
		/// as the literal 1.0::double precision: queryString swaps it for a real expression, and
		/// executeSelect parses it as a constant 100 when it is left in place. Optional columns are
		/// added only when ColTypes has a type for them, so row reading must cope with their
		/// absence.
		/// </summary>
		private string selectAllQueryString()
		{

			// validate(true) runs when the r.src type is unknown, before any ColTypes lookup
			// below.
			if (_provider.DirectOptions.ColTypes["r.src"] == null)
				_provider.validate(true);

			string queryStr = "select SRC, TRA, 1.0::double precision as SCORE, AUTHOR, DATE";

			if (_provider.DirectOptions.ColTypes["r.changer"] != null)
				queryStr = queryStr + ",CHANGER";

			if (_provider.DirectOptions.ColTypes["r.changedate"] != null)
				queryStr = queryStr + ",CHANGEDATE";

			if (_provider.DirectOptions.ColTypes["r.props"] != null)
			{
				queryStr = queryStr + ",PROPS";
				// Property columns of types other than VARCHAR or TEXT are cast to text so that
				// the reader receives a string.
				if (!_provider.DirectOptions.ColTypes["r.props"].Equals ("VARCHAR") && !_provider.DirectOptions.ColTypes["r.props"].Equals ("TEXT"))
					queryStr = queryStr + "::text as PROPS";

			}

			if (_provider.DirectOptions.ColTypes["r.context"] != null)
				queryStr = queryStr + ",CONTEXT";

			// TABLE_NAME is resolved in priority order: the last path segment of MEM_PATH, then a
			// join on the meta view by mem_id, then by mem_code, and otherwise the configured
			// table name as a constant.
			if (_provider.DirectOptions.ColTypes["r.mem_path"] != null)
			{
				// Builds substring(MEM_PATH from E'/([^/]+?)$'), which keeps the text after the
				// last slash, e.g. '/a/b/mem1' gives 'mem1'.
				var memPath = new StringBuilder(", substring(MEM_PATH from E'/([^/]+?)$");
				memPath.Append('$');
				memPath.Append("'");
				memPath.Append(")");
				queryStr = queryStr + memPath + " as TABLE_NAME from " + _provider.DirectOptions.TableRead;
			}
			else if (_provider.meta["meta_view_name"] != null && _provider.DirectOptions.ColTypes["r.mem_id"] != null)
				queryStr = queryStr + ", TABLE_SCHEMA || '.' || TABLE_NAME as TABLE_NAME from " + _provider.DirectOptions.TableRead + " left join PUBLIC." + _provider.meta["meta_view_name"] + " META_V on META_V.mem_id = " + _provider.DirectOptions.TableRead + ".mem_id";
			else if (_provider.meta["meta_view_name"] != null && _provider.DirectOptions.ColTypes["r.mem_code"] != null)
				queryStr = queryStr + ", TABLE_SCHEMA || '.' || TABLE_NAME as TABLE_NAME from " + _provider.DirectOptions.TableRead + " left join PUBLIC." + _provider.meta["meta_view_name"] + " META_V on META_V.mem_code = " + _provider.DirectOptions.TableRead + ".mem_code";
			else
				queryStr = queryStr + ", '" + (_provider.DirectOptions.TableRead.Contains(".") ?  _provider.DirectOptions.TableRead : "public."+ _provider.DirectOptions.TableRead) + "' as TABLE_NAME from " + _provider.DirectOptions.TableRead;


			return queryStr;
		}

		/// <summary>
		/// Builds the full search SQL for a mode: score expression, WHERE clause, ordering and
		/// limit. The single :value1 parameter is bound later by executeSelect.
		/// </summary>
		protected override string queryString(SearchMode mode, bool withScore)
		{
			string queryStr = selectAllQueryString();

			if (withScore)
			{
				string score;

				// direct.score overrides score. An empty or missing value gives
				// SIMILARITY(SRC,:value1), and a bare function name receives both arguments, e.g.
				// word_similarity becomes word_similarity(SRC,:value1).
				score = config.Fields["direct.score"];
				if (score == null)
					score = config.Fields["score"];
				if (score == null || score.Length == 0)
					score = "SIMILARITY(SRC,:value1)";
				else if (!score.Contains("("))
					score = score + "(SRC,:value1)";
				else
				{
					//Special handling for golden queries = all sorts of parameters in sequence

					score = Regex.Replace(score, "tokenize\\s*\\)", "tokenize(SRC),tokenize(:value1))");

					score = Regex.Replace(score, "tokenize\\s*\\(([^,]+?)\\)", new MatchEvaluator(match => "tokenize(" + match.Groups[1].Value + ",'" + concordance_idxType(SourceLanguage) + "_stem',true)"), RegexOptions.IgnoreCase);

					score = Regex.Replace(score, "untag\\s*\\)", "untag(SRC),untag(:value1))");

					// The first bare "untag," becomes untag(SRC), and every later one becomes
					// untag(:value1), so listed arguments pair the source column with the query
					// text.
					bool first = true;
					score = Regex.Replace(score, "untag\\s*,", new MatchEvaluator(match =>
					{
						if (first)
						{
							first = false;
							return "untag(SRC),";
						}
						else
						{
							return "untag(:value1),";
						}
					}), RegexOptions.IgnoreCase);

					// Each untag(x) becomes a regexp_replace that removes anything between < and
					// >, so tag markup does not count toward the score.
					score = Regex.Replace(score, "untag\\s*\\(([^,]+?)\\)", new MatchEvaluator(match => "regexp_replace(" + match.Groups[1].Value + ",'<.+?>'::text, ''::text)"), RegexOptions.IgnoreCase);

					// An expression that mentions SRC but not :value1 has its outermost argument
					// list duplicated, with SRC swapped for :value1. The greedy match spans from
					// the first ( to the last ), e.g. levenshtein(lower(SRC)) becomes
					// levenshtein(lower(SRC),lower(:value1)).
					if (score.Contains("SRC") && !score.Contains(":value1"))
						score = Regex.Replace(score, "\\((.+)\\)", new MatchEvaluator(match => { string param1 = match.Groups[1].Value; return "(" + param1 + "," + param1.Replace("SRC", ":value1") + ")"; }), RegexOptions.IgnoreCase);
				}

				// Replaces the placeholder from selectAllQueryString, so the score stays at 1.0
				// when withScore is false.
				queryStr = queryStr.Replace("1.0::double precision", score);
			}

			// Modes not listed here add no WHERE clause.
			switch (mode)
			{
				case SearchMode.ExactSearch:
					queryStr = queryStr + " where SRC = :value1";
					break;
				case SearchMode.NormalSearch:
					// Returns exact matches, plus fuzzy % matches only when no exact match exists.
					// All three copies of the SELECT share the same :value1.
					queryStr = "(" + queryStr + " where SRC = :value1)  UNION ALL ( " + queryStr + " where  SRC % :value1 AND NOT EXISTS (" + queryStr + " where SRC = :value1))";
					break;
				case SearchMode.FullSearch:
					queryStr = queryStr + " where SRC % :value1";
					break;
				case SearchMode.ConcordanceSearch:
					// Concordance modes use full-text search with the configuration from
					// concordance_idxType: on SRC with the source language, and on TRA with the
					// target language.
					queryStr = queryStr + " where to_tsvector('" + concordance_idxType(SourceLanguage) + "',SRC) @@ plainto_tsquery('" + concordance_idxType(SourceLanguage) + "', :value1)";
					break;
				case SearchMode.TargetConcordanceSearch:
					queryStr = queryStr + " where to_tsvector('" + concordance_idxType(TargetLanguage) + "',TRA) @@ plainto_tsquery('" + concordance_idxType(TargetLanguage) + "', :value1)";
					break;
			}

			if (config.Fields["order"] != null && config.Fields["order"].Length > 0)
			{

				// Each comma-separated order item is upper-cased and rewritten. A missing
				// CHANGEDATE or CHANGER column falls back to DATE or AUTHOR, X|X collapses to X,
				// A|B becomes coalesce(A,B), and a leading + or - becomes ASC or DESC. E.g.
				// -changedate|date with no change-date column goes -DATE|DATE, then -DATE, then
				// DATE DESC; with that column present it becomes coalesce(CHANGEDATE,DATE) DESC.
				var sorted = config.Fields["order"].ToUpper().Split(',');
				for (int cpt = 0; cpt < sorted.Length; cpt++)
				{
					if (sorted[cpt].Contains("CHANGEDATE") && _provider.DirectOptions.ColTypes["r.changedate"] == null)
						sorted[cpt] = sorted[cpt].Replace("CHANGEDATE", "DATE");
					if (sorted[cpt].Contains("CHANGER") && _provider.DirectOptions.ColTypes["r.changer"] == null)
						sorted[cpt] = sorted[cpt].Replace("CHANGER", "AUTHOR");
					sorted[cpt] = Regex.Replace(sorted[cpt], @"\b(\w+)\s*\|\1\b", match => match.Groups[1].Value);
					sorted[cpt] = Regex.Replace(sorted[cpt], @"(\w+)\s*\|\s*(\w+)", match => "coalesce(" + match.Groups[1].Value + "," + match.Groups[2].Value + ")");
					if (sorted[cpt].StartsWith("+"))
						sorted[cpt] = sorted[cpt].Substring(1) + " ASC";
					else if (sorted[cpt].StartsWith("-"))
						sorted[cpt] = sorted[cpt].Substring(1) + " DESC";
				}
				// A UNION is wrapped as a subquery named req so that ORDER BY applies to the
				// combined rows.
				if (queryStr.Contains("UNION"))
					queryStr = "select * from (" + queryStr + ") req ";
				queryStr = queryStr + " order by " + string.Join(",", sorted);
			}


			// A positive maxResultsCount adds a LIMIT. With a score and no explicit order, the
			// rows are sorted by descending score, so the limit keeps the highest scores.
			if (config.Limit("maxResultsCount", _provider.DirectOptions.HostName) > 0)
			{
				// Skips wrapping again when the order block above has already wrapped the UNION.
				if (queryStr.Contains("UNION") && !queryStr.StartsWith("select * from (", StringComparison.InvariantCultureIgnoreCase))
					queryStr = "select * from (" + queryStr + ") req ";

				if (withScore && queryStr.IndexOf("order by", StringComparison.InvariantCultureIgnoreCase) < 0)
					queryStr = queryStr + " order by SCORE desc ";

				queryStr = queryStr + " limit " + config.Limit("maxResultsCount", _provider.DirectOptions.HostName);
			}

			_logger.log("sql-code", "Select sql string for " + mode + " = " + queryStr);
			return queryStr;
		}


		protected override SearchResults GetAllResults()
		{
			System.DateTime queryStart = System.DateTime.Now;


			SearchResults results = new SearchResults();

			try
			{
				oldReader.Close();
			} catch
			{}

			using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
			{
				connection.ConnectionString = _provider.DirectOptions.ConnectionParams(config);
				connection.Open();

				using (var command = connection.CreateCommand())
				{
					command.CommandText = selectAllQueryString() + " limit " + (1 + config.Limit("maxCachedResults@Sdltm.Cache", _options.HostName, 10));
					_provider.DirectOptions.CommandRedefine(command, _provider.logger);

					int maxTime = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL", _provider.DirectOptions.HostName);
					if (maxTime > 0 && maxTime < int.MaxValue)
						command.CommandTimeout = maxTime;

					// A null segment makes executeSelect skip parameter binding and rebuild tags
					// against an empty segment.
					executeSelect(results, command, null, command.CommandText, queryStart);
				}
			}

			_logger.log("search", "Found " + results.Count + " results");
			if (results.Count > config.Limit("maxCachedResults@Sdltm.Cache", _options.HostName, 10))
				throw new Exception("Too many results");

			// A tick is 100 ns, so ticks divided by 10,000,000 gives seconds, and multiplying by
			// 1000 gives milliseconds.
			_logger.log("query-time", "Time for query was " + (1000.0 * (System.DateTime.Now.Ticks - queryStart.Ticks) / 10000000.0) + " ms");

			return results;
		}


		/// <summary>
		/// Runs one search SQL for one segment on a fresh connection. The value1 parameter is
		/// created here, and executeSelect gives it its value.
		/// </summary>
		protected override void doQuery(SearchResults results, string sqlString, Sdl.LanguagePlatform.Core.Segment searchSegment)
		{

			System.DateTime queryStart = System.DateTime.Now;
			using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
			{
				connection.ConnectionString = _provider.DirectOptions.ConnectionParams(_provider.config);
				connection.Open();

				using (var command = connection.CreateCommand())
				{
					command.CommandText = sqlString;

					int maxTime = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL", _provider.DirectOptions.HostName);
					if (maxTime > 0 && maxTime < int.MaxValue)
						command.CommandTimeout = maxTime;


					command.Parameters.Add(command.CreateParameter());

					command.Parameters[0].DbType = DbType.String;
					command.Parameters[0].ParameterName = "value1";
					_provider.DirectOptions.CommandRedefine(command, _provider.logger);
					executeSelect(results, command, searchSegment, sqlString, queryStart);
				}
			}

			_logger.log("search", "Found " + results.Count + " results");

			_logger.log("query-time", "Time for query was " + (1000.0 * (System.DateTime.Now.Ticks - queryStart.Ticks) / 10000000.0) + " ms");

			// A full-text (tsvector) query that finds nothing is logged together with its SQL and
			// search text.
			if (results.Count == 0 && sqlString.Contains ("tsvector"))
				_logger.log ("concordance-zero", "Resultless concordance\n\tSQL=" + sqlString + "\n\tText = " + textBuilder.buildString (searchSegment));
		}

		/// <summary>
		/// Runs the same SQL for many segments over one connection and one command, rebinding
		/// value1 for each segment in executeSelect. results must be at least as long as segments.
		/// Entries whose mask is false, or every entry when mask is null, are set to null and not
		/// queried.
		/// </summary>
		protected override void doQueries(SearchSettings settings, SearchResults[] results, string queryString, Sdl.LanguagePlatform.Core.Segment[] segments, bool[] mask)
		{
			System.DateTime globalStart = System.DateTime.Now;

			using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
			{
				connection.ConnectionString = _provider.DirectOptions.ConnectionParams(_provider.config);
				connection.Open();
				using (var command = connection.CreateCommand())
				{

					command.CommandText = queryString;

					int maxTime = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL", _provider.DirectOptions.HostName);
					if (maxTime > 0 && maxTime < int.MaxValue)
						command.CommandTimeout = maxTime;


					var parameter1 = command.CreateParameter();
					command.Parameters.Add(parameter1);
					parameter1.ParameterName = "value1";
					parameter1.DbType = DbType.String;

					_provider.DirectOptions.CommandRedefine(command, _provider.logger);

					for (int cpt = 0; cpt < segments.Length; cpt++)
					{
						// prev_tu_src is the previous segment in the batch, whatever its mask, and
						// null for the first segment. executeSelect and runSQL read it for context
						// interpolation.
						if (cpt == 0)
							prev_tu_src = null;
						else
							prev_tu_src = segments[cpt - 1];

						if (mask == null)
							results[cpt] = null;
						else if (!mask[cpt])
							results[cpt] = null;
						else
						{
							results[cpt] = new SearchResults(settings.SortSpecification);
							results[cpt].SourceSegment = segments[cpt].Duplicate ();

							System.DateTime queryStart = System.DateTime.Now;
							executeSelect(results[cpt], command, segments[cpt], queryString, queryStart);

							_logger.log("search", "Found " + results[cpt].Count + " results");

							_logger.log("query-time", "Time for query was " + (1000.0 * (System.DateTime.Now.Ticks - queryStart.Ticks) / 10000000.0) + " ms");

						}
					}
				}
			}

			_logger.log("query-time", "Time for " + segments.Length + " queries was " + (1000.0 * (System.DateTime.Now.Ticks - globalStart.Ticks) / 10000000.0) + " ms");

		}

		/// <summary>
		/// Executes command and appends a search result to results for each accepted row. It binds
		/// value1 from searchSegment and decides once how to read the score. Then, for each row, it
		/// rebuilds tagged source and target segments, filters on minScore, and stops early on the
		/// time limit or once results holds maxResultsCount entries.
		/// </summary>
		private void executeSelect(SearchResults results, DbCommand command, Sdl.LanguagePlatform.Core.Segment searchSegment, string sqlString, System.DateTime queryStart)
		{
			if (searchSegment != null)
			{
				command.Parameters[0].Value = textBuilder.buildString(searchSegment);
				_logger.log("search", "Searching \"" + command.Parameters[0].Value + "\"");
				// For fuzzy SRC % queries, the text passes through ReduceWords before binding. The
				// log above shows it before that step.
				if (sqlString.Contains("SRC %"))
					command.Parameters[0].Value = ReduceWords(command.Parameters[0].Value.ToString());
			}
			else
			{
				// Without a segment, an empty Segment serves as the tag reference for
				// RebuildSegmentTags.
				searchSegment = new Sdl.LanguagePlatform.Core.Segment();
				_logger.log("search", "Searching for all segments");
			}

			try
			{
				oldReader.Close();
			}
			catch { }

			using (DbDataReader reader = command.ExecuteReader())
			{
				int idxScore = reader.GetOrdinal("SCORE");
				int idxDate = reader.GetOrdinal("DATE");

				Match match1;
				// The score defaults to 100 when the SQL holds no constant score and the SCORE
				// column type is not double, float or int.
				Func<DbDataReader, int> readScore = new Func<DbDataReader, int>(dr0 => 100);
				// A constant score left in the SQL, e.g. 1.0::double precision as SCORE, is parsed
				// once and scaled by 100 instead of being read per row: 1.0 gives 100, and 0.85
				// gives 85.
				if ((match1 = new Regex(@"(\d+\.\d+)(::.+)? as score", RegexOptions.IgnoreCase).Match(sqlString)).Success)
				{ //Score is a parameter in select statement
					int val = 100;
					try
					{
						val = (int)(100.0 * float.Parse(match1.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
					}
					catch
					{ }

					if (match1.Groups[2].Value.ToLower().Contains("int"))
					{
						try
						{
							val = int.Parse(match1.Groups[1].Value);
						}
						catch
						{ }
					}
					if (match1.Groups[2].Value.ToLower().Contains("double"))
					{
						try
						{
							val = (int)(100.0 * double.Parse(match1.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
						}
						catch
						{ }
					}

					readScore = new Func<DbDataReader, int>(dr0 => val);
				}
				else if (idxScore > 0)
				{
					// Otherwise SCORE is read per row according to its column type. Fractional
					// scores are scaled by 100, so 0.72 gives 72, and integer scores are taken as
					// is.
					if (reader.GetFieldType(idxScore).Equals(typeof(double)))
						readScore = new Func<DbDataReader, int>(dr0 => (int)(dr0.GetDouble(idxScore) * 100.0));
					else if (reader.GetFieldType(idxScore).Equals(typeof(float)))
						readScore = new Func<DbDataReader, int>(dr0 => (int)(dr0.GetFloat(idxScore) * 100.0));
					else if (reader.GetFieldType(idxScore).Equals(typeof(int)))
						readScore = new Func<DbDataReader, int>(dr0 => (int)dr0.GetInt32(idxScore));
				}

				// Stored so that the next query or write closes it first if it is still open.
				oldReader = reader;

			
				while (reader.Read())
				{
					bool rebuildTagSuccess;

					Sdl.LanguagePlatform.Core.Segment sourceText = new Sdl.LanguagePlatform.Core.Segment(SourceLanguage);
					 // CreateSearchResult receives the negated success flag of the source tag
					 // rebuild. The target rebuild result is not checked.
					 rebuildTagSuccess = textBuilder.RebuildSegmentTags(sourceText, reader["SRC"] as string, searchSegment, _logger);


					Sdl.LanguagePlatform.Core.Segment targetText = new Sdl.LanguagePlatform.Core.Segment(TargetLanguage);
					textBuilder.RebuildSegmentTags(targetText, reader["TRA"] as string, searchSegment, _logger);

					int score = readScore(reader);
					TranslationUnit translationUnit = new TranslationUnit(sourceText, targetText);

					translationUnit.SystemFields.CreationUser = reader["AUTHOR"] as string;
					translationUnit.SystemFields.CreationDate = reader.GetDateTime(idxDate);
					translationUnit.ConfirmationLevel = Sdl.Core.Globalization.ConfirmationLevel.Translated;
					// The resource id is derived from the unit's hash code, paired with
					// Guid.Empty.
					translationUnit.ResourceId = new Sdl.LanguagePlatform.TranslationMemory.PersistentObjectToken(translationUnit.GetHashCode(), Guid.Empty);

					_logger.log("search-items-attr", "Found one result : " + reader["AUTHOR"] + "," + translationUnit.SystemFields.CreationDate);
					_logger.log("search-items-src", "Found one result : " + reader["SRC"]);
					FillAutoSuggest(translationUnit, score, _logger);

					// Rows under minScore are logged and skipped, after FillAutoSuggest has
					// already been called for them.
					if (score < config.Limit("minScore", _provider.DirectOptions.HostName))
					{
						_logger.log("search-ignored", "Ignored one result with score " + score);
					}
					else
					{

						// The time check runs only for rows that pass the score filter, and it
						// ends the whole loop.
						if (config.IsTooLate(queryStart, _provider.Options.HostName, 1))
						{
							 _logger.log("search-stopped", "Search stopped for time");
							break;
						}

						// Changer, change date, properties and context origin are set on
						// translationUnit after this call.
						results.Add(CreateSearchResult(translationUnit, score, !rebuildTagSuccess));

						// CHANGER and CHANGEDATE are selected only when those columns exist. When
						// a column is absent, the lookup throws and the field keeps its default.
						try
						{
							translationUnit.SystemFields.ChangeUser = reader["CHANGER"] as string;
						}
						catch
						{ }

						try
						{
							translationUnit.SystemFields.ChangeDate = reader.GetDateTime(reader.GetOrdinal("CHANGEDATE"));
						}
						catch
						{ }



						try
						{

							// propMap starts from the provider option properties plus Row.Table.
							// Row.Table comes from the row's table_name, or from the configured
							// read table if that lookup throws. The map feeds both property
							// mapping and context interpolation.
							CiTable<string> propMap = new CiTable<string>();
							_provider.Options.fillProperties(propMap);
							try
							{
								propMap["Row.Table"] = reader["table_name"].ToString();
							}
							catch
							{
								propMap["Row.Table"] = _provider.DirectOptions.TableRead;
							}

							// Failures while reading properties are swallowed, so the row stays in
							// the results.
							if (sqlString.Contains("PROPS"))
							{
								try
								{
									propertiesFromDatabaseToTrados(translationUnit, reader["PROPS"] as string, propMap);
								}
								catch
								{ }
							}

							// Context is checked only for hits scoring 98 or more, and only when a
							// context template is configured. The template is interpolated with
							// propMap, including PrevTu.Src, and compared with the row. INT-typed
							// context columns hold JavaHashCode of the text, and other column
							// types hold the text itself. A match marks the unit as ContextTM, and
							// a NULL column never matches.
							if (sqlString.Contains("CONTEXT") && score >= 98)
							{
								string ctxt = config.Fields["context"].Trim();

								if (ctxt.Length > 0)
								{
                                    if (prev_tu_src != null)
										propMap["PrevTu.Src"] = textBuilder.buildString(prev_tu_src);

									ctxt = VarInterpolation.Vars_Interpolation(ctxt, propMap, config.PROPERTIES_STORE(_provider.DirectOptions.ColTypes["r.props"], _provider.meta["propsStore"] as CiTable<string>, _provider.Options.HostName), _logger);
									try
									{ 
										bool contextOK = false;
										int ordinal = reader.GetOrdinal("CONTEXT");
										if (!reader.IsDBNull(ordinal))
											if (_provider.DirectOptions.ColTypes["r.context"].StartsWith ("INT"))
                                            contextOK = JavaHashCode(ctxt) == reader.GetInt32(ordinal);
										else
												contextOK = ctxt.Equals(reader.GetString(ordinal));

										if (contextOK)
										{
											translationUnit.Origin = TranslationUnitOrigin.ContextTM;
										}
									}
									catch (Exception e)
									{
										_logger.log("", "Exception with context: " + e);
									}
								}
							}
						} catch (Exception e)
						{
							_logger.log("", "Error during search: " + e.Message + "\n" + e.StackTrace);
						}

						// Stops once results holds maxResultsCount entries.
						if (!(results.Count < config.Limit("maxResultsCount", _provider.DirectOptions.HostName)))
						{
                            _logger.log("search-stopped", "Search stopped for max results");
							break;
						}
					}

				}

			} // using DbDataReader reader


		}

		/// <summary>
		/// Overwrites TRA, AUTHOR and, if present, PROPS on rows with the same SRC. When a context
		/// template is configured, the rows must also have the same CONTEXT. The SQL is built on
		/// the first call and cached in sqlUpdate, so the column types read at that moment stay in
		/// use. The method always reports Overwrite, whatever number of rows changed.
		/// </summary>
		public override ImportResult UpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
		{
			if (_provider.DirectOptions.ColTypes["w.src"] == null)
				_provider.validate(true);

			if (sqlUpdate == null)
			{
				sqlUpdate = "update " + _provider.DirectOptions.TableWrite + " set TRA=:tra, AUTHOR=:author";

				try
				{
					// The props placeholder gets a cast matching the column type: HSTORE gives
					// ::hstore, JSON gives ::json, and a sized type such as VARCHAR(200) gives
					// ::VARCHAR. With no props column type, the Equals call throws and the catch
					// leaves the statement without PROPS.
					string colType = _provider.DirectOptions.ColTypes["w.props"];
					if (colType != null)
						sqlUpdate = sqlUpdate + ", PROPS=:props";
					if (colType.Equals("HSTORE"))
						sqlUpdate = sqlUpdate + "::hstore";
					if (colType.Equals("JSON"))
						sqlUpdate = sqlUpdate + "::json";
					if (colType.Contains("("))
						sqlUpdate = sqlUpdate + "::" + colType.Substring(0, colType.IndexOf("("));
				}
				catch
				{ }

				sqlUpdate = sqlUpdate + " where SRC=:src";

				try
				{
					if (_provider.DirectOptions.ColTypes["w.context"] != null && config.Fields["context"].Trim().Length > 0)
						sqlUpdate = sqlUpdate + " and CONTEXT=:ctxt";
				}
				catch
				{ }

				_logger.log("sql-code", "Update sql string = " + sqlUpdate);
			}

			runSQL(sqlUpdate ,translationUnit, settings);

			return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Overwrite);
		}

		/// <summary>
		/// Built on first use by UpdateTranslationUnit, and likewise sqlInsert by
		/// AddTranslationUnit, then reused for every later call on this instance.
		/// </summary>
		string sqlUpdate = null;

		string sqlInsert = null;


		/// <summary>
		/// Inserts a row with SRC, TRA, AUTHOR and a memory identifier from meta, plus PROPS and
		/// CONTEXT when their write column types are known. Like the update, the SQL is built once
		/// and cached in sqlInsert.
		/// </summary>
		public override ImportResult AddTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
		{
			if (sqlInsert == null)
			{
				sqlInsert = "insert into  " + _provider.DirectOptions.TableWrite + "(SRC,TRA,AUTHOR";

				try
				{
					// The memory column is the first of mem_id, mem_code and mem_path found in
					// meta. Its value, added below, is written into the SQL as a literal rather
					// than bound as a parameter.
					if (_provider.meta["mem_id"] != null)
						sqlInsert = sqlInsert + ",MEM_ID";
					else if (_provider.meta["mem_code"] != null)
						sqlInsert = sqlInsert + ",MEM_CODE";
					else if (_provider.meta["mem_path"] != null)
						sqlInsert = sqlInsert + ",MEM_PATH";
				}
				catch
				{ }

				try
				{
					if (_provider.DirectOptions.ColTypes["w.props"] != null)
						sqlInsert = sqlInsert + ",PROPS";
				}
				catch
				{ }

                try
                {
                    if (_provider.DirectOptions.ColTypes["w.context"] != null)
                       sqlInsert = sqlInsert + ",CONTEXT";
                }
                catch
                { }

				sqlInsert = sqlInsert + ") values (:src,:tra,:author";

				try
				{
					// A mem_path value is quoted, with single quotes doubled, e.g. a'b becomes
					// 'a''b'. mem_id and mem_code are written unquoted.
					if (_provider.meta["mem_path"] != null)
						sqlInsert = sqlInsert + ",'" + _provider.meta["mem_path"].ToString().Replace("'", "''") + "'";
                    else if (_provider.meta["mem_id"] != null)
                        sqlInsert = sqlInsert + "," + _provider.meta["mem_id"];
                    else if (_provider.meta["mem_code"] != null)
                        sqlInsert = sqlInsert + "," + _provider.meta["mem_code"];
				}
				catch
				{ }

				try
				{
					string colType = _provider.DirectOptions.ColTypes["w.props"];
					if (colType != null)
						sqlInsert = sqlInsert + ",:props";
					if (colType.Equals("HSTORE"))
						sqlInsert = sqlInsert + "::hstore";
					if (colType.Equals("JSON"))
						sqlInsert = sqlInsert + "::json";
					if (colType.Contains("("))
						sqlInsert = sqlInsert + "::" + colType.Substring(0, colType.IndexOf("("));
				} catch
				{}

				try
				{
					// Unlike the update, the context placeholder is added whenever the w.context
					// column exists, regardless of the context template.
					if (_provider.DirectOptions.ColTypes["w.context"] != null)
						sqlInsert = sqlInsert + ",:ctxt";
				}
				catch
				{ }

				sqlInsert = sqlInsert + ")";

				_logger.log("sql-code", "Insert sql string = " + sqlInsert);
			}

			runSQL(sqlInsert, translationUnit, settings);
			return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Add);
		}

		/// <summary>
		/// Binds parameters by name and executes an insert or update built above. src and tra come
		/// from textBuilder, while author, props and ctxt are derived from config and the unit. A
		/// failure is logged with the SQL and every parameter value, then rethrown.
		/// </summary>
		private void runSQL(string sql, TranslationUnit translationUnit, ImportSettings settings)
		{

			try
			{
				oldReader.Close();
			}
			catch { }

			using (DbConnection connection = _provider.DirectOptions.Driver.CreateConnection())
			{
				connection.ConnectionString = _provider.DirectOptions.ConnectionParams(_provider.config);
				connection.Open();
				using (DbCommand command = connection.CreateCommand())
				{
					int maxTime = config.Limit("maxTime@" + _provider.DirectOptions.Section + ",SQL", _provider.DirectOptions.HostName);
					if (maxTime > 0 && maxTime < int.MaxValue)
						command.CommandTimeout = maxTime;

					command.CommandText = sql;
					IDbDataParameter par;

					command.Parameters.Add(par = command.CreateParameter());
					par.ParameterName = "src";
					par.DbType = DbType.String;
					par.Value = textBuilder.buildString(translationUnit.SourceSegment);


					command.Parameters.Add(par = command.CreateParameter());
					par.ParameterName = "tra";
					par.DbType = DbType.String;
					par.Value = textBuilder.buildString(translationUnit.TargetSegment);

					// LogProvider defers building the message. Values over 50 characters are cut
					// to 40 plus "...", so a 60-character source logs as 43 characters.
					_logger.log("update", new LogProvider(() =>
					{
						string val = command.Parameters[0].Value.ToString();
						if (val.Length > 50)
							val = val.Substring(0, 40) + "...";
						return "Start Insert or update for : " + val;
					}));

					CiTable<string> propMap = new CiTable<string>();
					_provider.Options.fillProperties(propMap);

					command.Parameters.Add(par = command.CreateParameter());
					par.ParameterName = "author";
					par.DbType = DbType.String;


					try
					{
						// author is the config author value interpolated with propMap. An empty
						// result, or any failure, falls back to Environment.UserName.
						par.Value = VarInterpolation.Vars_Interpolation(config.Fields["author"], propMap, config.PROPERTIES_DISPLAY(_provider.DirectOptions.ColTypes["w.props"], _provider.Options.HostName), _logger);
						if (par.Value.ToString().Length == 0)
							par.Value = Environment.UserName;
					}
					catch
					{
						par.Value = Environment.UserName;
					}

					try
					{
						string colType = _provider.DirectOptions.ColTypes["w.props"];
						if (colType != null)
						{
							command.Parameters.Add(par = command.CreateParameter());
							par.ParameterName = "props";
							par.DbType = DbType.String;

							PropertiesStore storageType = _provider.meta["props-col-type"] as PropertiesStore;
							if (storageType == null)
								_logger.log("props", "No column type for props");

							CiTable<string> propStore = config.PROPERTIES_STORE(_provider.DirectOptions.ColTypes["w.props"], _provider.meta["propsStore"] as CiTable<string>, _provider.Options.HostName);

							// propertiesToDatabase builds the map from propStore, the unit and
							// settings, and the storage type from meta turns that map into the
							// column's format.
							par.Value = storageType.propertiesToDatabase(propertiesToDatabase(propStore, translationUnit, settings));

						}
					}
					catch
					{ }


					// Mirrors the read side in executeSelect: INT context columns store
					// JavaHashCode of the interpolated template, and other column types store the
					// text, so later searches can compare them.
					if (sql.Contains("CONTEXT"))
					{
						try
						{
							string context = config.Fields["context"].Trim();
							if (prev_tu_src != null)
								propMap["PrevTu.src"] = textBuilder.buildString(prev_tu_src);
							context = VarInterpolation.Vars_Interpolation(context, propMap, config.PROPERTIES_STORE(_provider.DirectOptions.ColTypes["w.props"], _provider.meta["propsStore"] as CiTable<string>, _provider.Options.HostName), _logger);
							string colTypeCtxt = _provider.DirectOptions.ColTypes["w.context"];

							command.Parameters.Add(par = command.CreateParameter());
							par.ParameterName = "ctxt";
							if (colTypeCtxt.StartsWith ("INT"))
							{
								par.DbType = DbType.Int32;
								par.Value = JavaHashCode(context);
							}
							else if (colTypeCtxt != null)
							{
								par.DbType = DbType.String;
								par.Value = context;
							}

						}
						catch (Exception e)
						{
							_logger.log("", "Ctxt Error: " + e.Message);
						}
					}

					try
					{
						// CommandRedefine runs after all parameters have been added, as it does in
						// the read paths.
						_provider.DirectOptions.CommandRedefine(command, _provider.logger);
						command.ExecuteNonQuery();
						_logger.log("update", new LogProvider(() =>
						{
							string val = command.Parameters[0].Value.ToString();
							if (val.Length > 50)
								val = val.Substring(0, 40) + "...";
							return "Insert or update OK (" + val + ")";
						}));
					}
					catch (Exception e)
					{
						_logger.log("", "Error on update/insert: " + e.Message + "\n\t\tSQL was : " + sql);
						for (int cpt = 0; cpt < command.Parameters.Count; cpt++)
							_logger.log("", "Parameter " + cpt + " = " + ((command.Parameters[cpt] as IDbDataParameter).Value));
						throw e;
					}

				}
			}

		}



	}
}
