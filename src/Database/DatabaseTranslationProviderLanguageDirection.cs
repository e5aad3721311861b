/*
 * Runs translation memory lookups and updates against a database for one language pair, on top of
 * abstract hooks that subclasses supply: queryString builds the query text, doQuery fills results
 * for one segment, and GetAllResults dumps every entry. Searches can pass through a local TM
 * proxy, which rescores the database hits, or a short-lived local cache that is loaded once with
 * all entries and then serves batch searches. Both the lazily loaded config and the text visitor
 * chosen from it are used by almost every path, so config must be reachable before searching.
 * Normal searches run as an exact pass followed by a full pass.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;
using System.IO;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database {
    public abstract class DatabaseTranslationProviderLanguageDirection : CommonLanguageDirection {

        /// <summary>
        /// Visitor built once by textBuilder and reused afterwards.
        /// </summary>
        private StringBuilderElementVisitor _visitor = null;
        protected readonly DatabaseTranslationOptions _options;
        /// <summary>
        /// Proxy TM created in the constructor. It can be null, and every use checks for that; its
        /// presence also decides whether queries are built with a score.
        /// </summary>
        private AbstractLocalTranslationMemory tmProxy;
        /// <summary>
        /// Cache TM built by SearchSegmentsMasked for large batches. It is reset to null by each
        /// single-segment search, so the next batch rebuilds it.
        /// </summary>
        private AbstractLocalTranslationMemory tmCache;
        /// <summary>
        /// Import settings for the proxy and cache, built on first use by addToProxy.
        /// </summary>
        private ImportSettings proxyImportSettings = null;
        private DatabaseInstanceConfig _config;
        protected readonly ILogger _logger;
        /// <summary>
        /// Shared across instances, so each direction opened inside a project gets its own numbered
        /// logger.
        /// </summary>
        private static int idCount = 0;

        public DatabaseTranslationProviderLanguageDirection(LanguagePair languages, DatabaseTranslationProvider _provider) :
            base(languages) {
            _options = _provider.Options;
            _visitor = null;
            // The config getter only needs _options, so it can already be used here even though
            // _logger is not assigned yet.
            tmProxy = config.CreateTmProxy(this, _options, false);
            String projectPath = AppConfig.commonInterpolation.GetStandardVariable("ProjectsView.CurrentProject.Path");
            // Inside a project, the provider's logger is replaced and this direction logs under a
            // fresh id. Without a project path, a shared "MERGE" logger is used and the provider
            // keeps its current logger for the message below.
            if (projectPath != null && projectPath.Length > 0) {
                _provider.logger = config.getLogger(_options);
                _logger = config.getLogger(_options, ++idCount);
            } else {
                _logger = config.getLogger(_options, "MERGE");
            }

            _provider.logger.log("start", "Opening connection for " + _provider.Options.LongName +
              ", languages " + languages.SourceCulture.DisplayName + " -> " + languages.TargetCulture.DisplayName);
            
        }

        /// <summary>
        /// Query text cached per search mode. It is built by queryString on first need and dropped
        /// by ClearQueriesCache, so the next search rebuilds it.
        /// </summary>
        private Dictionary<SearchMode, String> queryStrings = new Dictionary<SearchMode, string>();
        protected abstract string queryString(SearchMode mode, bool withScore);

        protected void ClearQueriesCache() {
            queryStrings.Clear();
        }

        #region ITranslationProviderLanguageDirection Members

        public override bool CanReverseLanguageDirection {
            get {
                return false;
            }
        }

        /// <summary>
        /// Picks, once, the visitor that turns segments into query text. The choice is driven by
        /// the first word of the config field "text" (case ignored) or, when that field is empty or
        /// not recognised, by the InsertTags option.
        /// </summary>
        protected StringBuilderElementVisitor textBuilder {
            get {
                if (_visitor != null)
                    return _visitor;
                String visitorSpec = config.Fields["text"];
                if (visitorSpec == null || visitorSpec.Length == 0) {
                    _logger.log("start", "Elements visitor not set in config, taking from options : " + _options.InsertTags.ToString());
                    if (_options.InsertTags) {
                        return _visitor = new TagfulElementVisitor();
                    } else {
                        return _visitor = new TaglessElementVisitor();
                    }
                }
                // Only the leading word decides the kind, so a value such as "tagged format=x
                // attributes=true" selects TAGGED and its options are then read separately.
                switch (Regex.Match(visitorSpec, @"^\w+").Groups[0].Value.ToUpper()) {
                    case "PLAIN":
                        _logger.log("start", "Elements visitor set in config as PLAIN");
                        return _visitor = new TaglessElementVisitor();
                    case "TAGGED":
                        // True when an option starting with "attr" is set to true, allowing one
                        // character such as a quote before the word, e.g. attributes="true".
                        Boolean takeAttributes = Regex.IsMatch(visitorSpec, @"attr[\-\w]*\s*=\s*.?true", RegexOptions.IgnoreCase);
                        try {
                            String aForm = Regex.Match(visitorSpec, @"f(?:or)ma?t\s*=\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value.ToLower();
                            ITagsFormat[] tagsFormats = TagfulElementVisitor.formatsForSpec(aForm, takeAttributes);
                            // Without any matching format, the visitor falls back to the Trados
                            // format with false passed in. When several formats match, the first
                            // one drives the visitor and all of them are kept in ALL_FORMATS.
                            ITagsFormat theFormat= tagsFormats.Length == 0 ? new TradosTagsFormat(false) : tagsFormats[0];
                            _logger.log("start", "Elements visitor set in config as TAGGED(format:" + aForm + "=>" +
                                theFormat + ";attributes:" + takeAttributes.ToString() + ")");
                            _visitor = new TagfulElementVisitor(theFormat);
                            if (tagsFormats.Length > 1) (_visitor as TagfulElementVisitor).ALL_FORMATS = tagsFormats;
                        }catch{
                            _logger.log("start", "Elements visitor set in config as TAGGED(unspecified format)");
                            _visitor = new TagfulElementVisitor(new TradosTagsFormat(false));
                        }
                        // Unlike the other cases, TAGGED leaves the switch and returns the stored
                        // visitor below.
                        break;
                    case "PLACEHOLDERS":
                        Boolean isFull = Regex.IsMatch(visitorSpec, @"full[\-\w]*\s*=\s*.?true", RegexOptions.IgnoreCase);
                        takeAttributes = Regex.IsMatch(visitorSpec, @"attr[\-\w]*\s*=\s*.?true", RegexOptions.IgnoreCase);
                        _logger.log("start", "Elements visitor set in config as PLACEHOLDERS (attributes:" + takeAttributes.ToString() + ";full:" + isFull.ToString() + ")");
                        return _visitor = new PlaceholderElementVisitor(takeAttributes, isFull);
                    default:
                        _logger.log("start", "Elements visitor set in conf was not recognized (" + visitorSpec + "), using options : " + _options.InsertTags.ToString());
                        if (_options.InsertTags) {
                            return _visitor = new TagfulElementVisitor();
                        } else {
                            return _visitor = new TaglessElementVisitor();
                        }
                };
                return _visitor;
            }
        }

        /// <summary>
        /// Tri-state flags read from config on first use and then kept. Once useCache becomes false
        /// it stays false for the life of this instance.
        /// </summary>
        private bool? normalSearch = null;
        private bool useCache = true;
        private bool? clientSideUpdate = null;

        /// <summary>
        /// Resolves config in order: an explicit ConfigFile from the options (load errors are
        /// ignored), then "&lt;ShortName&gt;.ini" in the current project folder. The result is
        /// cached and also handed to the provider.
        /// </summary>
        internal DatabaseInstanceConfig config {
            get {

                if (_config == null) {
                    AppConfig.commonLogger.log("config", "Searching config for " + _options.LongName);
                    if (_options.ConfigFile != null) {
                        try {
                            _config = new DatabaseInstanceConfig(_options.ConfigFile);
                            AppConfig.commonLogger.log("config", "Using config from uri: " + _options.ConfigFile);

                            return _config;
                        } catch {
                        }
                    }
                    
                    String path = AppConfig.commonInterpolation.GetStandardVariable("ProjectsView.CurrentProject.Path");
                    String tmp = System.IO.Path.GetTempPath();
                    // Without a project path, a default config is returned but not stored, so the
                    // whole lookup runs again on the next access.
                    if (path == null || path.Length == 0)
                        return new DatabaseInstanceConfig();
                    String fileName = _options.ShortName;

                    AppConfig.commonLogger.log("config", "For " + _options.LongName + ", Short name is " + fileName);
                    // Slashes cannot appear in a file name, so ShortName "a/b" becomes "a_b.ini".
                    fileName = fileName.Replace('/', '_') + ".ini";
                    try {
                        FileInfo f1 = new FileInfo(System.IO.Path.Combine(path, fileName));
                        FileInfo f2 = new FileInfo(System.IO.Path.Combine(tmp, fileName));
                        // A copy in the temp folder wins when the project has none or when it is
                        // newer: it is moved over the project file, so it is consumed and later
                        // loads read the project copy.
                        if (f2.Exists) {
                            if (f1.Exists && f1.LastWriteTime.Ticks < f2.LastWriteTime.Ticks) {
                                AppConfig.commonLogger.log("config", "Found more recent in " + f2.FullName);
                                File.Delete(f1.FullName);
                                File.Move(f2.FullName, f1.FullName);
                            }
                            else if (!f1.Exists) {
                                AppConfig.commonLogger.log("config", "Found temp config in " + f2.FullName);
                                File.Move(f2.FullName, f1.FullName);
                            }
                        }
                        _config = new DatabaseInstanceConfig(f1.FullName);
                    } catch {
                        AppConfig.commonLogger.log("", "Error searching config file (" + path + @"\" + fileName + ";" + tmp + @"\" + fileName);
                        _config = new DatabaseInstanceConfig();
                    }
                    // Shares the resolved config with the provider. A failure here, such as a
                    // provider of another type, is ignored.
                    try {
                        (TranslationProvider as DatabaseTranslationProvider).config = _config;
                    }
                    catch {
                    }
                }
                return _config;
            }
        }

        #endregion

        #region ITranslationProvider Members

        /// <summary>
        /// Tracks start time for the IsTooLate check and the timing log. Clearing tmCache makes the
        /// next batch search rebuild the cache from current data.
        /// </summary>
        public override SearchResults SearchSegment(SearchSettings settings, Segment segment) {
            DateTime start = DateTime.Now;
            tmCache = null;
            if (settings.Mode == SearchMode.NormalSearch) {
                // Normal mode is turned into sub-searches that copy only these four settings. The
                // recursive calls run with their own defaults for everything else.
                if (normalSearch == null) normalSearch = config.IsQueryDef("SearchMode.NormalSearch", "Exact");
                SearchSettings subSettings = new SearchSettings();
                subSettings.AutoLocalizationSettings = settings.AutoLocalizationSettings;
                subSettings.CheckMatchingSublanguages = settings.CheckMatchingSublanguages;
                subSettings.ComputeTranslationProposal = settings.ComputeTranslationProposal;
                subSettings.CurrentStructureContext = settings.CurrentStructureContext;
                if (normalSearch == true) {
                    subSettings.Mode = SearchMode.ExactSearch;
                    SearchResults results = SearchSegment(subSettings, segment);
                    // The full pass is skipped when exact matches were found or when
                    // config.IsTooLate reports true for this start time.
                    if (config.IsTooLate(start,_options.HostName,1) || results.Count > 0) return results;
                }
                subSettings.Mode = SearchMode.FullSearch;
                SearchResults fullResults= SearchSegment(subSettings, segment);
                _logger.log("search-time", "Time for " + settings.Mode + " search was " +
                    1000.0 * (DateTime.Now.Ticks - start.Ticks) / TimeSpan.TicksPerSecond + " ms");
                return fullResults;
            } else {
                SearchResults results = new SearchResults(settings.SortSpecification);
                results.SourceSegment = segment.Duplicate();
                _logger.log("search", "Searching mode " + settings.Mode + " (single)");
                String queryStr = null;
                try {
                    // A missing key throws here and is swallowed, so a missing entry and an empty
                    // cached query both lead to a rebuild.
                    queryStr = queryStrings[settings.Mode];
                } catch { }
                if (queryStr == null || queryStr.Length == 0)
                    queryStr = queryStrings[settings.Mode] = queryString(settings.Mode, tmProxy == null);
                try {
                    doQuery(results, queryStr, segment);
                } catch (Exception e) {
                    _logger.log("", "Error during search (" + e.ToString() + ") : " + e.Message +
                        "\n\t\tCommand was : "+queryStr+"\n\t\tSearched text was : "+textBuilder.buildString(segment)+
                        "\n\t\tStack trace:"+e.StackTrace);
                    // The error is logged with the query and searched text before being rethrown
                    // to the caller.
                    throw e;
                }
                // Exact results are returned as the database gave them. Other modes store the hits
                // in the proxy and search it with the caller's settings after config adjusts them,
                // so the proxy's matching produces the final scores.
                if (tmProxy != null && settings.Mode != SearchMode.ExactSearch) {
                    _logger.log("sdltm-proxy", "Adding " + results.Results.Count + " results to proxy.");
                    addToProxy(false, results.Results);
                    results.Results.Clear();
                    config.FillSearchSettings(settings);
                    results = tmProxy.LanguageDirection.SearchSegment(settings, segment);
                    _logger.log("sdltm-proxy", "After proxy, " + results.Results.Count +
                        " results have score more than " + settings.MinScore);
                    // Once the proxy holds at least maxSize units, it is emptied after the search
                    // so it does not keep growing.
                    if (tmProxy.LanguageDirection.GetTranslationUnitCount() >= config.Limit("maxSize@Sdltm.Proxy", null, null))
                        tmProxy.LanguageDirection.DeleteAllTranslationUnits();
                }
                _logger.log("search-time", "Time for " + settings.Mode + " search was " +
                    1000.0 * (DateTime.Now.Ticks - start.Ticks) / TimeSpan.TicksPerSecond + " ms");
                return results;
            }
        }

        protected abstract void doQuery(SearchResults results, String queryString, Segment segment);
        protected abstract SearchResults GetAllResults();

        /// <summary>
        /// A TimeSpan tick is 100 ns, so 10,000 ticks make one millisecond.
        /// </summary>
        private const Int64 ticks2milli = 10000L;

        public override SearchResults[] SearchSegmentsMasked(SearchSettings settings, Segment[] segments, bool[] mask) {
            // The cache is considered only for batches larger than the minUse limit, e.g. with a
            // limit of 2, three segments use it and two do not.
            if (useCache && segments.Length > config.Limit("minUse@Sdltm.Cache", _options.HostName, 2)) {
                if (tmCache == null) {
                    _logger.log("sdltm-cache", "Creating new SDLTM cache");
                    if ((tmCache = config.CreateTmProxy(this,_options, true)) != null) {
                        try {
                            tmCache.LanguageDirection.DeleteAllTranslationUnits();
                            tmCache.CreationDate = DateTime.Now;
                            // The cache is loaded with every database entry before searching, so
                            // it answers the whole batch locally.
                            SearchResults allResults = GetAllResults();
                            if (allResults.Count > 0)
                                addToProxy(true, allResults.Results);
                            _logger.log("sdltm-cache", "Cache contains " + allResults.Count + " results, so it will be used");
                            return tmCache.LanguageDirection.SearchSegmentsMasked(settings, segments, mask);
                        } catch (Exception e) {
                            // Any failure, including a "Too many" message while loading, turns the
                            // cache off for good. Control then falls through to the database
                            // search below.
                            useCache = false;
                            if (e.Message.StartsWith("Too many")) _logger.log("sdltm-cache", "Cache would contain too many results, so it will NOT be used");
                            else _logger.log("sdltm-cache", "Did not succeed to use cache : " + e.Message);
                        }
                    } else {
                        _logger.log("sdltm-cache", "Cache is not configured. Do not use it.");
                        useCache = false;
                    }
                } else {
                    // The cache expires after maxAlive ms, e.g. with 1000, a cache created at
                    // 10:00:00.000 is dropped at 10:00:01.200. The recursive call then takes the
                    // creation branch again.
                    if (DateTime.Now > tmCache.CreationDate.ToLocalTime().AddMilliseconds(config.Limit("maxAlive@Sdltm.Cache", _options.HostName, 1000))) {
                        _logger.log("sdltm-cache", "Cache created: "+tmCache.CreationDate.ToLocalTime().ToLongTimeString()+
                            "."+string.Format("{0:000}",tmCache.CreationDate.ToLocalTime().Millisecond)+"; now = "+
                            DateTime.Now.ToLongTimeString()+"."+string.Format("{0:000}",DateTime.Now.Millisecond));
                        _logger.log("sdltm-cache", "Cache has been used " + ((DateTime.Now - tmCache.CreationDate.ToLocalTime()).Ticks / ticks2milli) + " milliseconds. Create a new one");
                        tmCache = null;
                        return SearchSegmentsMasked(settings, segments, mask);
                    }
                }
                // Reached when a valid cache exists. The recursive exact and full sub-searches of
                // normal mode also come through here and use the cache.
                if (useCache) {
                    _logger.log("sdltm-cache", "Executing SearchSegmentsMasked using cache");
                    return tmCache.LanguageDirection.SearchSegmentsMasked(settings, segments, mask);
                }
            } else {
                _logger.log("sdltm-cache", "Executing SearchSegmentsMasked (" + segments.Length + " segments) without cache");
            }
            DateTime start = DateTime.Now;
            if (settings.Mode == SearchMode.NormalSearch) {
                if (normalSearch == null) normalSearch = config.IsQueryDef("SearchMode.NormalSearch", "Exact");
                SearchSettings subSettings = new SearchSettings();
                subSettings.AutoLocalizationSettings = settings.AutoLocalizationSettings;
                subSettings.CheckMatchingSublanguages = settings.CheckMatchingSublanguages;
                subSettings.ComputeTranslationProposal = settings.ComputeTranslationProposal;
                subSettings.CurrentStructureContext = settings.CurrentStructureContext;
                SearchResults[] results;
                if (normalSearch == true) {
                    subSettings.Mode = SearchMode.ExactSearch;
                    results = SearchSegmentsMasked(subSettings, segments, mask);
                    if (config.IsTooLate(start,_options.HostName,segments.Length)) return results;
                } else results = new SearchResults[segments.Length];
                subSettings.Mode = SearchMode.FullSearch;
                Boolean[] newMask = new Boolean[segments.Length];
                // A segment goes to the full pass when the caller allows it and the exact pass
                // found nothing. For example, with a null mask and exact hits only for segment 1
                // of 3, the new mask is [true, false, true].
                for (int i = 0; i < newMask.Length; i++) {
                    newMask[i] = mask == null || mask[i];
                    if (results[i]!=null) if(results[i].Results.Count > 0) newMask[i] = false;
                }
                SearchResults[] fullResults = SearchSegmentsMasked(subSettings, segments, newMask);
                for (int i = 0; i < results.Length; i++) {
                    // Only segments searched in the full pass take its results. Exact hits and
                    // masked-out entries keep what the exact pass returned.
                    if (newMask[i]) results[i] = fullResults[i];
                }
                _logger.log("search-time", "Time for " + settings.Mode + " search for " + segments.Length + " segments was " +
                    1000.0 * (DateTime.Now.Ticks - start.Ticks) / TimeSpan.TicksPerSecond + " ms");
                return results;
            } else {
                _logger.log("search", "Searching mode " + settings.Mode + " (" + segments.Length + " segments)");
                String queryStr = null;
                try {
                    queryStr = queryStrings[settings.Mode];
                } catch { }
                if (queryStr == null || queryStr.Length == 0)
                    queryStr = queryStrings[settings.Mode] = queryString(settings.Mode, tmProxy == null);
                SearchResults[] results = new SearchResults[segments.Length];
                try {
                    doQueries(settings, results, queryStr, segments, mask);
                } catch (Exception e) {
                    _logger.log("", "Error during search (" + e.ToString() + ") : " + e.Message +
                   "\n\t\tCommand was : " + queryStr + "\n\t\tStack trace:"+e.StackTrace);
                    throw e;
                }
                if (tmProxy != null && settings.Mode!=SearchMode.ExactSearch) {
                    _logger.log("sdltm-proxy", "Sending " +results.Length+ " entry sets to sdltm proxy");
                    // Null entries belong to masked-out segments and are skipped. Each set's hits
                    // move into the proxy and are cleared, so only the proxy search below produces
                    // the returned results.
                    foreach (SearchResults result in results) {
                        if (result == null) continue;
                         _logger.log("sdltm-proxy", "For '"+result.SourceSegment.ToPlain()+"': Adding " + result.Results.Count + " results to proxy");
                        addToProxy(false, result.Results);
                        result.Results.Clear();
                    }
                    config.FillSearchSettings(settings);
                    results = tmProxy.LanguageDirection.SearchSegmentsMasked(settings, segments, mask);
                    _logger.log("sdltm-proxy", "Retreived "+results.Length+
                        " entry sets from sdltm proxy with min score = "+settings.MinScore);
              
                    foreach (SearchResults result in results) if (result != null) _logger.log("sdltm-proxy", "For '" +
                        result.SourceSegment.ToPlain() + "': extracted " + result.Results.Count + " results.");
                    // Same trimming rule as the single-segment search: once maxSize is reached,
                    // the proxy is emptied.
                    if (tmProxy.LanguageDirection.GetTranslationUnitCount() >= config.Limit("maxSize@Sdltm.Proxy", null, null))
                        tmProxy.LanguageDirection.DeleteAllTranslationUnits();
                }

                _logger.log("search-time", "Time for " + settings.Mode + " search for " + segments.Length + " segments was " +
                    1000.0 * (DateTime.Now.Ticks - start.Ticks) / TimeSpan.TicksPerSecond + " ms");
                return results;
            }

        }

        /// <summary>
        /// Copies search hits into the cache or the proxy TM. Field names the TM does not define
        /// yet are added first, and the TM is saved before the unit is added.
        /// </summary>
        private void addToProxy(Boolean isCache, List<SearchResult> results) {
            _logger.log("sdltm-" + (isCache ? "cache" : "proxy"),
                "Sending " + results.Count + " entries to sdltm " + (isCache?"cache":"proxy"));

            if (proxyImportSettings == null) {
                proxyImportSettings = config.TmProxySettings();
                // Tags are imported only when the InsertTags option is on. Otherwise units are
                // stored as plain text.
                proxyImportSettings.PlainText = !_options.InsertTags;
            }
            AbstractLocalTranslationMemory tm = (isCache) ? tmCache : tmProxy;
            FieldDefinition currentFieldDefinition = null;
            FieldDefinitionCollection fieldDefinitions = tm.FieldDefinitions;
            foreach (SearchResult result in results) {
                TranslationUnit unit = result.MemoryTranslationUnit;
                // Reset for each unit, so the TM is saved only when this unit introduced a new
                // field definition.
                currentFieldDefinition = null;
                foreach (FieldValue fv in unit.FieldValues) {
                    if (fieldDefinitions[fv.Name] == null)
                        fieldDefinitions.Add(currentFieldDefinition = new FieldDefinition(fv.Name, fv.ValueType));
                }
                if (currentFieldDefinition != null) tm.Save();
                ImportResult res = tm.LanguageDirection.AddTranslationUnit(unit, proxyImportSettings);
                _logger.log("sdltm-proxy-details", res.Action.ToString() + " (" + res.ErrorCode.ToString() + ")");
            }
        }

        /// <summary>
        /// Default batch search, which calls doQuery once per allowed segment. Entries for
        /// masked-out segments are set to null, and SearchSegmentsMasked relies on that when it
        /// skips them.
        /// </summary>
        protected virtual void doQueries(SearchSettings settings, SearchResults[] results, String queryString, Segment[] segments, Boolean[] mask) {
            for (int i = 0; i < segments.Length; i++) {
                // prev_tu_src is set to the previous segment of the batch, whether or not that
                // segment was masked, and to null for the first one, so doQuery can see the
                // preceding segment.
                if (i == 0) prev_tu_src = null;
                else prev_tu_src = segments[i-1];
                if (mask != null && !mask[i]) results[i] = null;
                else {
                    results[i] = new SearchResults(settings.SortSpecification);
                    results[i].SourceSegment = segments[i].Duplicate();
                    doQuery(results[i], queryString, segments[i]);
                }
            }
        }

        /// <summary>
        /// Builds a result with the given base score. It then applies the host's "Penalty" limit as
        /// a provider penalty and, when tagPenalty is set, the "TagsPenalty" limit as a tag
        /// mismatch penalty; limits of 0 or below add nothing.
        /// </summary>
        protected SearchResult CreateSearchResult(TranslationUnit tu, int score, bool tagPenalty) {
            SearchResult result = new SearchResult(tu);
            result.ScoringResult = new ScoringResult();
            result.ScoringResult.BaseScore = score;

            int penalty = config.Limit("Penalty", _options.HostName);
            if (penalty > 0) result.ScoringResult.ApplyPenalty(new Penalty(PenaltyType.ProviderPenalty, penalty));

            if (tagPenalty) {
                penalty = config.Limit("TagsPenalty", _options.HostName);
                if (penalty > 0) result.ScoringResult.ApplyPenalty(new Penalty(PenaltyType.TagMismatch, penalty));
            }

            return result;
        }

        protected void FillAutoSuggest(TranslationUnit tu, int score, ILogger logger) {
            if (TranslationProviderAutoSuggest.INSTANCE == null) {
                logger.log("autosuggest-send", "Filling autossuggest but instance is null");
            }
            else if ("false".Equals(config.AUTOSUGGEST_LINK_CONFIG["Active"], StringComparison.CurrentCultureIgnoreCase)) {
                logger.log("autosuggest-send", "Filling autossuggest but inactive");
            }
            else {
                int minLim = config.Limit("minScore@AutoSuggest.Link");
                if (score < minLim) {
                    logger.log("autosuggest-send", "Filling autossuggest but score is " + score + " < " + minLim);
                }
                else {
                    logger.log("autosuggest-send", "Filling autossuggest with \"" + tu.TargetSegment.ToPlain() + "\" (score=" + score + ")");
                    TranslationProviderAutoSuggest.INSTANCE.addSegment(tu.TargetSegment, logger);
                }
            }
        }

        /// <summary>
        /// Builds the variable table used to interpolate stored properties: option properties,
        /// project setting fields, unit fields, format and contexts. Spaces in field names become
        /// underscores and double quotes are removed from values, e.g. field "Client Name" gives
        /// key "Settings.Fields.Client_Name".
        /// </summary>
        public CiTable<string> translationUnitProperties(TranslationUnit translationUnit, ImportSettings settings) {
            CiTable<string> table = new CiTable<string>();
            _options.fillProperties(table);
            // A null settings argument skips the project fields. Unit fields come later, so a key
            // written twice keeps the last value.
            if (settings!=null) {
                foreach (FieldValue fv in settings.ProjectSettings)
                    table["Settings.Fields." + fv.Name.Replace(' ', '_')] = fv.GetValueString().Replace("\"", "");
            }
            if (translationUnit.FieldValues != null)
                foreach (FieldValue fv in translationUnit.FieldValues)
                    table["Unit.Fields." + fv.Name.Replace(' ', '_')] = fv.GetValueString().Replace("\"", "");
            table["Unit.Format"] = translationUnit.Format.ToString();
            table["Unit.StructureContexts"] = String.Join(";", translationUnit.StructureContexts);
            // Requires a document segment pair with a parent paragraph unit, since this chain is
            // read without null checks.
            table["Unit.SegmentContexts"]= String.Join(";", translationUnit.DocumentSegmentPair.Source.ParentParagraphUnit.Properties.Contexts.Contexts.Select(ctx => ctx.DisplayCode));
            return table;
        }

        /// <summary>
        /// Chooses the properties written with a unit. With no store fields configured, or with
        /// _Auto set to ProjectSettings, the raw project settings are sent. Otherwise the table is
        /// interpolated: with _Auto set to Debug the common interpolation is used, and otherwise
        /// storeInterpolation.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> propertiesToDatabase(TranslationUnit unit, ImportSettings settings) {
            CiTable<string> storeFields = storeInterpolation.Fields;
            if (storeFields == null || storeFields.Count == 0 || "ProjectSettings".Equals(storeFields["_Auto"]))
                return settings.ProjectSettings.Select(fv => new KeyValuePair<string, string>(fv.Name, fv + ""));
            else {
                CiTable<string> table = translationUnitProperties(unit, settings);
                if ("Debug".Equals(storeFields["_Auto"]))
                    return AppConfig.commonInterpolation.PROPERTIES_TO_DATABASE(table);
                else return storeInterpolation.PROPERTIES_TO_DATABASE(table);
            }
        }

        /// <summary>
        /// propertiesToDatabase reads storeInterpolation.Fields directly, so storeInterpolation
        /// must be set before that method is called.
        /// </summary>
        public TradosVarInterpolation storeInterpolation, displayInterpolation;

        public override ImportResult AddOrUpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings) {
            // With placeholder text and an untokenized source, the unit is passed through the
            // proxy TM first. The exact search then returns the stored, tokenized copy, and the
            // original unit is kept if that search finds nothing.
            if (tmProxy != null && textBuilder is PlaceholderElementVisitor && translationUnit.SourceSegment.Tokens==null) {
                tmProxy.LanguageDirection.AddTranslationUnit(translationUnit, settings);
                SearchSettings exactSettings = new SearchSettings();
                exactSettings.Mode = SearchMode.ExactSearch;
                SearchResults res = tmProxy.LanguageDirection.SearchTranslationUnit(exactSettings, translationUnit);
                try {
                    translationUnit = res.First().MemoryTranslationUnit;
                } catch { }
                // Here the proxy is emptied only when its count is strictly above maxSize.
                if (config.Limit("maxSize@Sdltm.Proxy", null, null) < tmProxy.LanguageDirection.GetTranslationUnitCount())
                    tmProxy.LanguageDirection.DeleteAllTranslationUnits();
            }
            _logger.log("update", "Insert tu " + translationUnit.ResourceId.Guid + " / " + translationUnit.ResourceId.Id);
            translationUnit = config.Securize(translationUnit, _logger);
            // A unit rejected by Securize is reported as an Add but never stored.
            if (translationUnit == null) {
                _logger.log("update", "Entry rejected by security rules");
                return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Add);
            }
            if (clientSideUpdate == null) clientSideUpdate = config.IsQueryDef("AddOrUpdate", "Client");
            // With client-side update and overwrite enabled, an existing exact match is looked up
            // first: an identical target text gives Discard, a different one gives an update, and
            // no match falls through to an add.
            if (clientSideUpdate == true && settings.OverwriteExistingTUs) {
                SearchSettings exactSettings = new SearchSettings();
                exactSettings.Mode = SearchMode.ExactSearch;
                SearchResults exactResults = SearchSegment(exactSettings, translationUnit.SourceSegment);
                if (exactResults.Count > 0) {
                    if (translationUnit.TargetSegment != null &&
                            textBuilder.buildString(exactResults[0].MemoryTranslationUnit.TargetSegment) == textBuilder.buildString(translationUnit.TargetSegment))
                        return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Discard);
                    return UpdateTranslationUnit(translationUnit, settings);
                }
            }
            return AddTranslationUnit(translationUnit, settings);
        }

        #endregion

        /// <summary>
        /// Computes h = 31·h + c over the characters, the same formula as Java's String.hashCode,
        /// e.g. "ab" gives 97·31 + 98 = 3105. In the default unchecked context, long strings wrap
        /// around int.
        /// </summary>
        public static int JavaHashCode(String str) {
            int h = 0;
            foreach (int c in str.ToCharArray()) {
                h *= 31;
                h += c;
            }
            return h;
        }

        /// <summary>
        /// Matches a whitespace-bounded word, the shortest run after it, and the same word again
        /// (case ignored). Because the surrounding spaces are required, a word at the very start or
        /// end of the string is never matched.
        /// </summary>
        private static readonly Regex doubleWord= new Regex(@"\s(\w+)\s(.+?)\s\1\s", RegexOptions.IgnoreCase);

        public String ReduceWords(String st) {
            // Strings shorter than the ReduceString limit are returned unchanged, including their
            // case and punctuation.
            if (config.Limit("ReduceString", _options.HostName, 0) > st.Length) return st;
            _logger.log("reduce-words", "String to reduce(" + st.Length + "): '" + st + "'");
            st = st.ToLowerInvariant();
            // Every run of non-word characters becomes one space, so words are compared without
            // punctuation.
            st = Regex.Replace(st, @"\W+", " ");
            // Each replacement drops the second copy of a repeated word, e.g. "cat the dog the
            // end" becomes "cat the dog end". The loop repeats because one pass consumes the
            // spaces that overlapping matches need.
            while (doubleWord.IsMatch(st))
                st = doubleWord.Replace(st, m => " " + m.Groups[1].Value + " " + m.Groups[2].Value + " ");
            _logger.log("reduce-words", "String reduced(" + st.Length + "):   '" + st + "'");
            return st;
        }
    }
}
