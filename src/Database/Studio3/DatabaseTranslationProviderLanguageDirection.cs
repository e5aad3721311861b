/*
 * Base class for a translation provider language direction that answers searches by running
 * database queries through abstract hooks that subclasses supply. A lazily resolved config decides
 * the element visitor that turns segments into text, the score penalties, and whether a local
 * proxy TM and a batch cache TM are used. Single and batch searches build and memoize a query
 * string per search mode and run it. When a proxy exists, they then load the database hits into
 * the proxy and search it again, so the proxy's results replace the database's. Adds pass through
 * the config's security filter and an optional client-side exact-match check before the unit is
 * added, updated or discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Odbc;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.Core.Tokenization;
using StudioPlugin.TranslationProvider.Common;
using System.Text.RegularExpressions;
using System.IO;
using Sdl.Core.Globalization;
using System.Runtime.InteropServices;

namespace StudioPlugin.TranslationProvider.Database
{
	public abstract class DatabaseTranslationProviderLanguageDirection : CommonLanguageDirection
	{
		/// <summary>
		/// Shared by all instances and incremented only when a project path exists, so each such
		/// direction gets a logger with its own number.
		/// </summary>
		static int idCount = 0;
		
		/// <summary>
		/// Visitor memoized by textBuilder; it stays null until the first access.
		/// </summary>
		private StringBuilderElementVisitor _visitor;

		protected readonly DatabaseTranslationOptions _options;
		
		/// <summary>
		/// Created once in the constructor; null means no proxy, and then queryString is asked for
		/// scores itself (withScore is tmProxy == null).
		/// </summary>
		private AbstractLocalTranslationMemory tmProxy;
		/// <summary>
		/// Batch cache TM; every single-segment SearchSegment call resets it to null, so the next
		/// large batch rebuilds it.
		/// </summary>
		private AbstractLocalTranslationMemory tmCache;
		/// <summary>
		/// Built on the first addToProxy call and then reused for both the proxy and the cache.
		/// </summary>
		private ImportSettings proxyImportSettings;

        private DatabaseInstanceConfig _config;
		internal DatabaseInstanceConfig config
		{
            // Lookup order: the options' ConfigFile, then an .ini in the current project folder,
            // refreshed from the temp folder. A failure on the ConfigFile is swallowed so the
            // lookup falls through to the project folder.
            get {
                if (_config != null) { return _config; }
                AppConfig.commonLogger.log("config", "Searching config for " + _options.LongName);
                if (_options.ConfigFile != null) {
                    try {
                        _config = new DatabaseInstanceConfig(_options.ConfigFile);
                        AppConfig.commonLogger.log("config", "Using config from uri: " + _options.ConfigFile);
                        return _config;
                    }
                    catch {}
                }
                String projectPath = VarInterpolation.GetStandardVariable("ProjectsView.CurrentProject.Path", AppConfig.commonLogger);
                String tempPath = Path.GetTempPath();
                // Without a project path a default config is returned but not stored in _config,
                // so every access repeats the lookup.
                if (projectPath == null || projectPath.Length == 0) { return new DatabaseInstanceConfig(); }
                String confName = _options.ShortName;
                AppConfig.commonLogger.log("config", "For " + _options.LongName + ", Short name is " + confName);
				// For example, a short name "a/b" becomes "a_b.ini".
				confName = confName.Replace('/','_') + ".ini";
                try {
                	FileInfo projInfo = new FileInfo(projectPath + @"\" + confName);
                	FileInfo tempInfo = new FileInfo(tempPath + @"\" + confName);
					// The temp copy is moved into the project folder when the project copy is
					// missing or strictly older. Otherwise the temp file is left where it is.
					if (tempInfo.Exists) {
						if (projInfo.Exists && projInfo.LastWriteTime.Ticks < tempInfo.LastWriteTime.Ticks) {
							AppConfig.commonLogger.log("config", "Found more recent in " + tempInfo.FullName);
							File.Delete(projInfo.FullName);
							File.Move(tempInfo.FullName, projInfo.FullName);
						} else if (!projInfo.Exists) {
							AppConfig.commonLogger.log("config", "Found temp config in " + tempInfo.FullName);
							File.Move(tempInfo.FullName, projInfo.FullName);
						}
					}
                    _config = new DatabaseInstanceConfig(projInfo.FullName);
                } catch {
					AppConfig.commonLogger.log("", "Error searching config file (" + projectPath + @"\" + confName + ";" + tempPath + @"\" + confName);
                    _config = new DatabaseInstanceConfig();
                }
                // Shares the resolved config with the owning provider; a failed cast is ignored.
                try {
					((DatabaseTranslationProvider)TranslationProvider).config = _config;
				} catch {}
                return _config;
            }
        }

		/// <summary>
		/// Picks the visitor from the config field "text" by its first word, compared
		/// case-insensitively. If the field is empty, the options' InsertTags flag chooses between
		/// tagged and plain.
		/// </summary>
		protected StringBuilderElementVisitor textBuilder {
			get {
				if (_visitor != null) { return _visitor; }
				String visitorString = config.Fields["text"];
				if (visitorString == null || visitorString.Length == 0) {
					_logger.log("start", "Elements visitor not set in config, taking from options : " + _options.InsertTags);
					if (_options.InsertTags) {
						return _visitor = new TagfulElementVisitor();
					} else {
						return _visitor = new TaglessElementVisitor();
					}
				} else {
					// For example, "tagged format=x attributes=true" yields "TAGGED".
					switch(Regex.Match(visitorString, @"^\w+").Groups[0].Value.ToUpper()) {
						case "PLAIN":
							_logger.log("start", "Elements visitor set in config as PLAIN");
							return _visitor = new TaglessElementVisitor();
						case "TAGGED":
							// Matches "attr" followed by any word characters, "=", one optional
							// character such as a quote, and then "true".
							bool opttag = Regex.IsMatch(visitorString, @"attr[\-\w]*\s*=\s*.?true", RegexOptions.IgnoreCase);
							try {
								// Takes the lowercased text after the format key up to the next
								// whitespace; without a match the spec passed to formatsForSpec
								// has no characters.
								String format = Regex.Match(visitorString, @"f(?:or)ma?t\s*=\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value.ToLower();
								ITagsFormat[] formats = TagfulElementVisitor.formatsForSpec(format, opttag);
								// The first format is used, with a non-tag-attribute Trados format
								// when none match; when several match, all are kept in
								// ALL_FORMATS.
								ITagsFormat form = formats.Length == 0 ? new TradosTagsFormat(false) : formats[0];
								_logger.log("start", "Elements visitor set in config as TAGGED(format:" + format + "=>" + form + ";attributes:" + opttag + ")");
								_visitor = new TagfulElementVisitor(form);
                                                                if(formats.Length > 1) { (_visitor as TagfulElementVisitor).ALL_FORMATS = formats; }
							} catch {
								_logger.log("start", "Elements visitor set in config as TAGGED(unspecified format)");
								_visitor = new TagfulElementVisitor((ITagsFormat) new TradosTagsFormat(false));
							}
							// Only this branch falls out of the switch; the others return
							// directly.
							break;
						case "PLACEHOLDERS":
							bool optattr = Regex.IsMatch(visitorString, @"attr[\-\w]*\s*=\s*.?true", RegexOptions.IgnoreCase);
							bool optfull = Regex.IsMatch(visitorString, @"full[\-\w]*\s*=\s*.?true", RegexOptions.IgnoreCase);
							_logger.log("start", "Elements visitor set in config as PLACEHOLDERS (attributes:" + optattr + ";full:" + optfull + ")");
							return _visitor = new PlaceholderElementVisitor(optattr, optfull);
						// An unrecognised first word behaves like an empty field.
						default :
							_logger.log("start", "Elements visitor set in conf was not recognized (" + visitorString +"), using options : " + _options.InsertTags);
							if (_options.InsertTags) {
								return _visitor = new TagfulElementVisitor();
							} else {
								return _visitor = new TaglessElementVisitor();
							}
					}
					return _visitor;
				}
			}
		}

		/// <summary>
		/// Memoized query per SearchMode, shared by single and batch searches; queryString runs
		/// only once per mode.
		/// </summary>
		private Dictionary<SearchMode, String> queryStrings = new Dictionary<SearchMode, String>();
		
		protected abstract String queryString(SearchMode mode, bool withScore);
		
		protected abstract void doQuery(SearchResults results, String queryString, Segment segment);
		
		protected abstract SearchResults GetAllResults();

		protected ILogger _logger;

		/// <summary>
		/// Turned off for good once cache creation fails or no cache is configured; no path sets it
		/// back to true.
		/// </summary>
		bool useCache = true;

		/// <summary>
		/// Null until the first AddOrUpdateTranslationUnit call reads the config; it is then fixed
		/// for the life of the instance.
		/// </summary>
		private bool? clientSideUpdate = null;

		public DatabaseTranslationProviderLanguageDirection(LanguagePair languages, DatabaseTranslationProvider _provider)
			: base(languages)
		{
            // Must be set before anything touches config, because the config getter reads
            // _options.
            this._options = _provider.Options;
			this._visitor = null;
			// This is the first config access, so the file lookup runs here.
			this.tmProxy = config.CreateTmProxy(this, _options, false);
			string projectPath = VarInterpolation.GetStandardVariable("ProjectsView.CurrentProject.Path", AppConfig.commonLogger);
			// Inside a project, the provider's logger is replaced and this direction gets a
			// numbered logger; otherwise it logs under "MERGE" and the provider's logger is kept.
			if (projectPath != null && projectPath.Length > 0) {
                _provider.logger = config.getLogger(_options);
                _logger = config.getLogger(_options, ++idCount);
			}
			else
			{
				 _logger = config.getLogger(_options, "MERGE");
			}
			_provider.logger.log("start","Opening connection for " + _provider.Options.LongName + ", languages " + languages.SourceCulture.DisplayName + " -> "+ languages.TargetCulture.DisplayName);
		}

		public override Sdl.LanguagePlatform.TranslationMemory.SearchResults SearchSegment(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.Core.Segment segment)
		{
			DateTime startTime = DateTime.Now;
			// Discards the batch cache so that later batches never reuse one built before single
			// searches.
			tmCache = null;
            SearchResults results = new SearchResults(settings.SortSpecification);
			
			results.SourceSegment = segment.Duplicate();
			_logger.log("search","Searching mode " + settings.Mode + " (single)");
			String searchString = null;
			// The indexer throws for a mode not yet seen; the exception is swallowed so the query
			// is built on the next line.
			try { searchString = queryStrings[settings.Mode]; } catch { }
			if (searchString == null || searchString.Length == 0) { searchString = queryStrings[settings.Mode] = queryString(settings.Mode, tmProxy == null); }
			try {
				doQuery(results, searchString, segment);
			} catch(Exception exc) {
				_logger.log("", "Error during search (" + exc + ") : " + exc.Message
					+ "\n\t\tCommand was : " + searchString
					+ "\n\t\tSearched text was : " + textBuilder.buildString(segment)
					+ "\n\t\tStack trace:" + exc.StackTrace);
				throw exc;
			}
			// Exact searches skip the proxy. For other modes, database hits are copied into the
			// proxy and the proxy's own search result is returned, using settings the config
			// adjusts.
			if(tmProxy != null && settings.Mode != SearchMode.ExactSearch) {
				try {
					_logger.log("sdltm-proxy", "Adding " + results.Results + " results to proxy.");
					addToProxy(false, results.Results);
					results.Results.Clear();
					config.FillSearchSettings(settings);
					results = tmProxy.LanguageDirection.SearchSegment(settings, segment);
					_logger.log("sdltm-proxy", "After proxy, " + results.Results + " results have score more than " + settings.MinScore);
					// Once the proxy reaches maxSize it is emptied so it cannot grow without
					// bound.
					if (tmProxy.LanguageDirection.GetTranslationUnitCount() >= config.Limit("maxSize@Sdltm.Proxy")) {
						tmProxy.LanguageDirection.DeleteAllTranslationUnits();
					}
				} catch(Exception exc) {
					_logger.log("", "Proxy error: " + exc.Message);
					if (exc.Message.Contains("compatible with the TM")) {
						_logger.log("", "Current pair: " + SourceLanguage + "/" + TargetLanguage
							+ "\n\tProxy pair: " + tmProxy.LanguageDirection.SourceLanguage + "/" + tmProxy.LanguageDirection.TargetLanguage);
					}
				}
			}
			
			// Ticks are 100 ns, so 2,500,000 ticks gives 1000 * 2,500,000 / 10,000,000 = 250 ms.
			_logger.log("search-time", "Time for " + settings.Mode + " search was " + ((1000.0 * (DateTime.Now.Ticks - startTime.Ticks)) / 10000000) + " ms");
			return results;
		}

		/// <summary>
		/// Starts from the given base score and applies a text-replacement penalty when the host's
		/// "Penalty" limit is positive. When tagPenalty is set, it also applies a
		/// missing-formatting penalty from "TagsPenalty"; zero or negative limits apply nothing.
		/// </summary>
		protected Sdl.LanguagePlatform.TranslationMemory.SearchResult CreateSearchResult(TranslationUnit tu, int score, bool tagPenalty)
		{
			SearchResult result = new SearchResult(tu);
			result.ScoringResult = new ScoringResult();
			result.ScoringResult.BaseScore = score;
			int penalty = config.Limit("Penalty",_options.HostName);
			if (penalty > 0) result.ScoringResult.ApplyPenalty(new Penalty(PenaltyType.TextReplacement, penalty));
			
			if (tagPenalty) {
				penalty = config.Limit("TagsPenalty", _options.HostName);
				if (penalty > 0) result.ScoringResult.ApplyPenalty(new Penalty(PenaltyType.MissingFormatting, penalty));
			}
			return result;
		}

        /// <summary>
        /// Sends the target segment to the auto-suggest instance unless there is no instance, the
        /// link is inactive, or the score is below minScore.
        /// </summary>
        protected void FillAutoSuggest(TranslationUnit tu, int score, ILogger logger) {
            if (TranslationProviderAutoSuggest.INSTANCE == null) { logger.log("autosuggest-send", "Filling autossuggest but instance is null"); return; }
			// Only the literal "false", in any case, disables the link; any other value keeps it
			// active.
			if ("false".Equals (config.AUTOSUGGEST_LINK_CONFIG["Active"], StringComparison.CurrentCultureIgnoreCase)) { logger.log("autosuggest-send", "Filling autossuggest but inactive"); return; }
			int minScore = config.Limit("minScore@AutoSuggest.Link");
			if (score<minScore) { logger.log("autosuggest-send","Filling autossuggest but score is "+score +" < " + minScore); return; }						
			logger.log("autosuggest-send", "Filling autossuggest with \"" + tu.TargetSegment.ToPlain() + "\" (score=" + score + ")");
            TranslationProviderAutoSuggest.INSTANCE.addSegment(tu.TargetSegment, logger);
        }

		public override bool CanReverseLanguageDirection
		{
			get { return false; }
		}
		
		/// <summary>
		/// Collects the option properties, then project fields under "Settings.Fields." and unit
		/// fields under "Unit.Fields.", plus format and contexts. For example, a field "Client
		/// Name" with value "\"X\"" is stored as Settings.Fields.Client_Name = X. It reads the
		/// source paragraph's contexts through DocumentSegmentPair, so the unit must carry one.
		/// </summary>
		public CiTable<String> translationUnitProperties(TranslationUnit translationUnit, ImportSettings settings) {

			CiTable<String> properties = new CiTable<String>();

			_options.fillProperties(properties);


			if (settings != null) {
				foreach(FieldValue fieldValue in settings.ProjectSettings) {
					properties["Settings.Fields." + fieldValue.Name.Replace(' ', '_')]
						= fieldValue.GetValueString().Replace("\"","");

				}
			}
			if (translationUnit.FieldValues != null) {
				foreach(FieldValue fieldValue in translationUnit.FieldValues) {
					properties["Unit.Fields." + fieldValue.Name.Replace(' ', '_')]
							= fieldValue.GetValueString().Replace("\"","");
				}
			}
			properties["Unit.Format"] = translationUnit.Format.ToString();

			properties["Unit.StructureContexts"] = String.Join(";",translationUnit.StructureContexts);

			properties["Unit.SegmentContexts"] = String.Join(";",translationUnit.DocumentSegmentPair.Source.ParentParagraphUnit.Properties.Contexts.Contexts.Select(ctx => ctx.DisplayCode));

			return properties;
		}

		/// <summary>
		/// With an empty store, or _Auto set to ProjectSettings, raw project field name and value
		/// pairs are returned, which needs a non-null settings. Otherwise the unit properties are
		/// interpolated through the store, or through an empty table when _Auto is "Debug".
		/// </summary>
		public IEnumerable<KeyValuePair<String,String>> propertiesToDatabase(CiTable<String> propsStore, TranslationUnit unit, ImportSettings settings) {
			if (propsStore == null || propsStore.Count == 0 || "ProjectSettings".Equals(propsStore["_Auto"])) {
				return settings.ProjectSettings.Select(fv => new KeyValuePair<String,String>(fv.Name, fv.ToString()));
			} else {
				CiTable<String> properties = translationUnitProperties(unit, settings);
				if ("Debug".Equals(propsStore["_Auto"])) {
					return VarInterpolation.PROPERTIES_TO_DATABASE(properties, new CiTable<String>(), _logger);
				} else {
					return VarInterpolation.PROPERTIES_TO_DATABASE(properties, propsStore, _logger);
				}
			}
        }
		
        /// <summary>
        /// The cache is tried only when the batch is larger than minUse, which defaults to 2. For
        /// example, three segments take the cache path and two go straight to the database.
        /// </summary>
        public override Sdl.LanguagePlatform.TranslationMemory.SearchResults[] SearchSegmentsMasked(Sdl.LanguagePlatform.TranslationMemory.SearchSettings settings, Sdl.LanguagePlatform.Core.Segment[] segments, bool[] mask)
        {
			if (useCache && segments.Length > config.Limit("minUse@Sdltm.Cache",_options.HostName,2)) {
				 if (tmCache == null) {
					 _logger.log("sdltm-cache", "Creating new SDLTM cache");
					 // Creation empties the cache TM, stamps it with the current time, loads every
					 // database result and answers this batch from it. An exception whose message
					 // starts with "Too many" is logged specially, and any failure disables
					 // caching.
					 if ((tmCache = config.CreateTmProxy(this, _options, true)) != null) {
						try {
							tmCache.LanguageDirection.DeleteAllTranslationUnits();
							tmCache.CreationDate = DateTime.Now;
							SearchResults results = GetAllResults();
							if (results.Count > 0) { addToProxy(true, results.Results); }
							_logger.log("sdltm-cache", "Cache contains " + results.Count + " results, so it will be used");
							return tmCache.LanguageDirection.SearchSegmentsMasked(settings, segments, mask);
						} catch(Exception exc) {
							useCache = false;
							if (exc.Message.StartsWith("Too many")) {
								_logger.log("sdltm-cache", "Cache would contain too many results, so it will NOT be used");
							} else {
								_logger.log("sdltm-cache", "Did not succeed to use cache : " + exc.Message);
							}
						}
					} else {
						_logger.log("sdltm-cache", "Cache is not configured. Do not use it.");
						useCache = false;
					}
				 } else {
					// A cache older than maxAlive (default 1000 ms) is dropped and the method
					// calls itself once. Because tmCache is now null, that call rebuilds the
					// cache.
					if (DateTime.Now > tmCache.CreationDate.ToLocalTime().AddMilliseconds(config.Limit("maxAlive@Sdltm.Cache",_options.HostName,1000))) {
						_logger.log("sdltm-cache", "Cache created: " + tmCache.CreationDate.ToLocalTime().ToLongTimeString() + "." + String.Format("{0:000}", tmCache.CreationDate.ToLocalTime().Millisecond) + "; now = " + DateTime.Now.ToLongTimeString() + "." + String.Format("{0:000}", DateTime.Now.Millisecond));
						_logger.log("sdltm-cache", "Cache has been used " + ((DateTime.Now - tmCache.CreationDate.ToLocalTime()).Ticks / 10000) + " milliseconds. Create a new one");
						tmCache = null;
						return SearchSegmentsMasked(settings, segments, mask);
					} 
				}
				// Reaching here with useCache still true means a fresh cache exists, since
				// creation either returned early or disabled caching.
				if (useCache) {
					_logger.log("sdltm-cache", "Executing SearchSegmentsMasked using cache");
					return tmCache.LanguageDirection.SearchSegmentsMasked(settings, segments, mask);
				}
			} else {
				_logger.log("sdltm-cache", "Executing SearchSegmentsMasked (" + segments.Length + " segments) without cache");
			}
   			DateTime startTime = DateTime.Now;
			_logger.log("search","Searching mode " + settings.Mode + " (" + segments.Length + " segments)");
			String searchString = null;
			try { searchString = queryStrings[settings.Mode]; } catch { }
			if (searchString == null || searchString.Length == 0) { searchString = queryStrings[settings.Mode] = queryString(settings.Mode, tmProxy == null); }
			// Parallel to segments; doQueries leaves masked entries null.
			SearchResults[] results = new SearchResults[segments.Length];
			try {
				doQueries(settings, results, searchString, segments, mask);
			} catch(Exception exc) {
				_logger.log("", "Error during search (" + exc + ") : " + exc.Message
					+ "\n\t\tCommand was : " + searchString
					+ "\n\t\tStack trace:" + exc.StackTrace);
				throw exc;
			}
			
			// Same proxy step as the single search, done per result set with null entries skipped;
			// the proxy's batch result replaces the whole array.
			if(tmProxy != null && settings.Mode != SearchMode.ExactSearch) {
				try {
					_logger.log("sdltm-proxy", "Sending " + results.Length + " entry sets to sdltm proxy");
					foreach(SearchResults result in results) {
						if (result == null) { continue; }						
						_logger.log("sdltm-proxy", "For '" + result.SourceSegment.ToPlain() + "': Adding " + result.Results.Count + " results to proxy");
						addToProxy(false, result.Results);
						result.Results.Clear();
					}
					config.FillSearchSettings(settings);
					results = tmProxy.LanguageDirection.SearchSegmentsMasked(settings, segments, mask);
					_logger.log("sdltm-proxy", "Retreived " + results.Length + " entry sets from sdltm proxy with min score = " + settings.MinScore);
					foreach(SearchResults result in results) {
						if (result == null) { continue; }
						_logger.log("sdltm-proxy", "For '" + result.SourceSegment.ToPlain() + "': extracted " + result.Results.Count + " results.");
					}
					if (tmProxy.LanguageDirection.GetTranslationUnitCount() >= config.Limit("maxSize@Sdltm.Proxy")) {
						tmProxy.LanguageDirection.DeleteAllTranslationUnits();
					}
				} catch(Exception exc) {
					_logger.log("", "Proxy error : " + exc.Message);
				}
			}
			_logger.log("search-time", "Time for " + settings.Mode + " search for " + segments.Length + " segments was " + ((1000.0 * (DateTime.Now.Ticks - startTime.Ticks)) / 10000000) + " ms");
			return results;
        }

        /// <summary>
        /// Target fields that the proxy or cache TM lacks are defined from each unit's field
        /// values. The TM is saved once per unit that added any, and then the unit is added.
        /// Plain-text import is used when the options do not insert tags.
        /// </summary>
        private void addToProxy(bool isCache, List<SearchResult> results) {
			_logger.log("sdltm-" + (isCache?"cache":"proxy"), "Sending " + results.Count + " entries to sdltm " + (isCache?"cache":"proxy"));
			if (proxyImportSettings == null) {
				proxyImportSettings = config.TmProxySettings();
				proxyImportSettings.PlainText = !_options.InsertTags;
			}

			AbstractLocalTranslationMemory proxy = (isCache?tmCache:tmProxy);
			FieldDefinition modif = null;
			FieldDefinitionCollection existing = proxy.FieldDefinitions;
			foreach(SearchResult result in results) {
				TranslationUnit tu = result.MemoryTranslationUnit;
				modif = null;
				foreach(FieldValue fv in tu.FieldValues) if (existing[fv.Name] == null) { existing.Add(modif = new FieldDefinition(fv.Name, fv.ValueType)); }
				if (modif != null) { proxy.Save(); }
				ImportResult partial = proxy.LanguageDirection.AddTranslationUnit(tu, proxyImportSettings);
				_logger.log("sdltm-proxy-details", partial.Action.ToString() + " ("+ partial.ErrorCode + ")");
			}
        }

		/// <summary>
		/// Before each segment, prev_tu_src is set to the segment before it, even when that one is
		/// masked. A null mask makes every result null without querying.
		/// </summary>
		protected virtual void doQueries(SearchSettings settings, SearchResults[] results, String queryString, Segment[] segments, bool[] mask) {
			for (int i =0; i < segments.Length; i++) {
				if (i == 0) { prev_tu_src = null; } else { prev_tu_src = segments[i-1]; }
				if (mask == null) { results[i] = null; continue; }
				if (!mask[i]) { results[i] = null; continue; }
				
				results[i] = new SearchResults(settings.SortSpecification);
				results[i].SourceSegment = segments[i].Duplicate();

				doQuery(results[i], queryString, segments[i]);
			}
		}

		public override Sdl.LanguagePlatform.TranslationMemory.ImportResult AddOrUpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
			// Only with a placeholder visitor and an untokenized source: the unit goes into the
			// proxy and is read back by exact search, so it continues as the proxy stored it. If
			// nothing is found, the original unit is kept.
			if (tmProxy != null && textBuilder is PlaceholderElementVisitor && translationUnit.SourceSegment.Tokens == null) {
				try {
					tmProxy.LanguageDirection.AddTranslationUnit(translationUnit,settings);
					SearchSettings sett = new SearchSettings();
					sett.Mode = SearchMode.ExactSearch;
					SearchResults results = tmProxy.LanguageDirection.SearchTranslationUnit(sett, translationUnit);
					try { translationUnit = results.First().MemoryTranslationUnit; } catch {}
					// Unlike the search paths, this trims only when the count strictly exceeds
					// maxSize.
					if (config.Limit("maxSize@Sdltm.Proxy") < tmProxy.LanguageDirection.GetTranslationUnitCount()) {
						tmProxy.LanguageDirection.DeleteAllTranslationUnits();
					}

				} catch(Exception exc) {
					_logger.log("", "AddUpdate error with proxy: " + exc.Message);
				}
			}
			_logger.log("update", "Insert tu " + translationUnit.ResourceId.Guid + " / " + translationUnit.ResourceId.Id);
			// The security rules may reject the unit by returning null; that is reported as an Add
			// result without storing anything.
			translationUnit = config.Securize(translationUnit, _logger);
			
			if (translationUnit == null) {
				_logger.log("update", "Entry rejected by security rules");
				return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Add);
			}
			if (clientSideUpdate == null) { clientSideUpdate = config.IsQueryDef("AddOrUpdate", "Client"); }
			// When client-side overwrite is configured, an exact search runs first. If the top
			// hit's target builds to the same text as the incoming target, the result is Discard;
			// any other hit leads to an update. Note that SearchSegment also resets the batch
			// cache.
			if (clientSideUpdate == true && settings.OverwriteExistingTUs) {
				SearchSettings sett = new SearchSettings();
				sett.Mode = SearchMode.ExactSearch;
				SearchResults results = SearchSegment(sett, translationUnit.SourceSegment);
				if (results.Count > 0) {
					if (translationUnit.TargetSegment != null && textBuilder.buildString(results[0].MemoryTranslationUnit.TargetSegment) == textBuilder.buildString(translationUnit.TargetSegment)) {
						return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Discard);
					} else {
						return UpdateTranslationUnit(translationUnit, settings);
					}
				}
			}
			return AddTranslationUnit(translationUnit, settings);
        }

		/// <summary>
		/// Computes h = h * 31 + c over the characters, wrapping on overflow in the default
		/// unchecked context. "ab" gives 97, then 97 * 31 + 98 = 3105; an empty string gives 0.
		/// </summary>
		public static int JavaHashCode(String str) {
			int hash = 0;
			foreach(char c in str.ToCharArray()) {
				hash *= 31;
				hash += c;
			}
			return hash;
		}

		/// <summary>
		/// Matches a word, then at least one character, then the same word again, each surrounded
		/// by whitespace. The lazy middle keeps the match as short as possible.
		/// </summary>
		private static readonly Regex doubleWord = new Regex(@"\s(\w+)\s(.+?)\s\1\s", RegexOptions.IgnoreCase);

		public String ReduceWords(String st) {
			// Strings shorter than the host's ReduceString limit are returned as they are; with
			// the default of 0, every string is reduced.
			if(config.Limit("ReduceString",_options.HostName, 0) > st.Length) { return st; }
			_logger.log("reduce-words","String to reduce(" + st.Length + "): '" + st + "'");
			st = st.ToLowerInvariant();
			st = Regex.Replace(st, @"\W+", " ");
			// Each pass drops the second occurrence of a repeated word, and the loop runs until no
			// repeat remains. For example, "The cat saw the cat." becomes "the cat saw the cat ",
			// then "the cat saw the ". The leading "the" has no whitespace before it, so it is
			// never matched.
			while(doubleWord.IsMatch(st)) {
				st = doubleWord.Replace(st, new MatchEvaluator(m => " " + m.Groups[1].Value + " " + m.Groups[2].Value + " "));
			}
			_logger.log("reduce-words","String reduced(" + st.Length + "):   '" + st + "'");
			return st;
		}
	}
}
