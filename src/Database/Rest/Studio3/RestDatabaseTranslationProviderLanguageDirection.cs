/*
 * Links a translation memory language direction to a REST server that exchanges JSON. JsonFormat
 * reads the server's JSON through the framework reader that presents JSON as XML nodes, so each
 * key arrives as an element and each scalar as a Text node. readInfo stores the find and save URLs
 * in the options, and readStructure fills a table of settings. The language direction builds a
 * find URL per search mode, sends GET requests and hands each response to a reader chosen by
 * content type. That reader calls CreateSearchResult once per parsed item, while updates are
 * POSTed as form fields. Every search and update calls _provider.validate first whenever
 * _provider.meta is empty.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Text.RegularExpressions;

using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.Core.Globalization;
using StudioPlugin.TranslationProvider.Common;
using System.Text;
namespace StudioPlugin.TranslationProvider.Database.Rest
{
    /// <summary>
    /// Routes each Text node by markupName, the name of the most recently opened element; that
    /// field and inFields are parser state shared by the read methods of one instance.
    /// </summary>
    internal class JsonFormat : IResponseFormat, IResultsFormat {
		#region Structure reading
		/// <summary>
		/// Holds the last opened element name, or under readStructure a slash-joined path such as
		/// "props/name" while inside a key starting with "props".
		/// </summary>
		string markupName;
		/// <summary>
		/// True between the start and end of a "fields" element, so readStructure does not copy
		/// those entries into the table options.
		/// </summary>
		bool	inFields;
		/// <summary>
		/// Appends the "struct", "find" and "save" values to baseUrl to form absolute URLs: struct
		/// goes back through structUrl, while find and save are written into options. A "message"
		/// throws only when a "status" of "error" was read before it.
		/// </summary>
		public void	readInfo(Stream io, RestDatabaseTranslationOptions options, string baseUrl, ref string structUrl, ILogger logger)
		{
			using (var reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.
			CreateJsonReader(io, new System.Xml.XmlDictionaryReaderQuotas()))
			{
				// Starts empty, so a message that arrives before any status is only logged.
				string	status = "";
				while (reader.Read())
				{
					logger.log("http-response", "Read json: " + reader.NodeType + " " + reader.Name);
					switch (reader.NodeType)
					{
					case XmlNodeType.Element: // Markup
						markupName = reader.LocalName;
						break;
					case XmlNodeType.Text: //Display the text in each element.
						switch (markupName)
						{
						case "struct":
							logger.log("http-parse", "Set struct URL to "+(structUrl=baseUrl + reader.Value));
							break;
						case "find":
							logger.log("http-parse", "Set find URL to "+(options.URL_FIND=baseUrl + reader.Value));
							break;
						case "save":
							logger.log("http-parse", "Set save URL to "+(options.URL_SAVE=baseUrl + reader.Value));
							break;
						case "status":
							logger.log("http-parse", "Status = "+(status = reader.Value));
							break;
						case "message":
							logger.log("http-parse", "Received message: "+reader.Value);
							if(status.Equals("error", StringComparison.CurrentCultureIgnoreCase))
							{
								string	msg = reader.Value;
								// For this message the target host name is added, so the user can
								// see which server was queried.
								if(msg.Contains("does not exist"))
									throw new Exception(msg+"\nPlease check that you targetted server "+options.HostName);
								throw new Exception(msg);
							}
							break;
						}
						break;
					}
				}
			}
		}
				
		/// <summary>
		/// Resets state first, because markupName and inFields may still hold values from an
		/// earlier read on this instance.
		/// </summary>
		public void	readStructure(Stream io, CiTable<object> receiver, ILogger logger)
		{
			inFields = false;
			markupName = "";
			using (var reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.
			CreateJsonReader(io, new System.Xml.XmlDictionaryReaderQuotas()))
			{
				while (reader.Read())
				{
					logger.log("http-response", "Read json: " + reader.NodeType + " " + reader.Name);
					switch (reader.NodeType)
					{
					case XmlNodeType.Element: // Markup
						// Builds a path beneath props keys: opening "props" and then "name" gives
						// "props/name", and closing "name" trims it back to "props".
						if(markupName.StartsWith("props"))
							markupName += "/" + reader.LocalName;
						else
							markupName = reader.LocalName;
						if(markupName.Equals("fields"))
							inFields = true;
						break;
					case XmlNodeType.EndElement: // Markup
						if(markupName.StartsWith("props") && !markupName.Equals("props"))
							markupName = markupName.Substring(0, markupName.LastIndexOf('/'));
						else
							markupName = reader.LocalName;
						if(reader.LocalName.Equals("fields"))
							inFields = false;
						break;
					case XmlNodeType.Text: //Display the text in each element.
						if(markupName.Equals("props") || markupName.Equals("props/name"))
						{
							// The properties column name may be given as the plain text of "props"
							// or as its "name" child.
							logger.log("config", "Properties column identified as "+(receiver["column-props"]=reader.Value));
						}
						else if(markupName.StartsWith("propsstore"))
						{
							if(receiver["propsStore"] == null)
								receiver["propsStore"] = new CiTable<string>();
							(receiver["propsStore"] as CiTable<String>)[markupName.Substring(11)] = reader.Value;
							logger.log("config", "Property store "+markupName.Substring(11)+" => "+reader.Value);
						}
						else if(!inFields)
						{	// Fields have nothing to do in config
							// Normalises keys ending in "lang": "srclang" keeps its first three
							// characters and becomes "srcLang".
							if(markupName.EndsWith("lang", StringComparison.CurrentCultureIgnoreCase)) // Change xxxlang for xxxLang
								markupName = markupName.Substring(0, 3)+"Lang";
							logger.log("config", "Table option "+markupName+" = "+(receiver[markupName]=reader.Value));
						}
						break;
					}
				}
			}
		}
		public string Extension { get { return "json"; } }
		#endregion
		#region Queries & Results
		/// <summary>
		/// Each fragment ends with "&amp;", so the caller can append further parameters straight
		/// after it.
		/// </summary>
		public string	AddedParameters(bool inherit, bool useLangs)
		{
			if(inherit & useLangs)
				return "meta=all&";
			else if(inherit)
				return "meta=mem_name&";
			else if(useLangs)
				return "meta=src_lang,tra_lang&";
			else
				return "";
		}
		/// <summary>
		/// These fields collect the fields of one result item and go back to their defaults once
		/// that item is added (score 100, changer and dates null).
		/// </summary>
		string	source = "", target = "";
		CiTable<string>	attributes = new CiTable<string>();
		string	author = "", changer = null;
		DateTime?	creationDate=null, changeDate=null;
		int		score = 100;
		string	context = "";
		/// <summary>
		/// Uses reader depth to tell items apart: root 0, array 1, "item" 2, field element 3. Text
		/// at depth 4 is a direct field of an item, and text at depth 5 is a field of an object
		/// nested in it.
		/// </summary>
		public void	readResults(SearchResults results, string prefixProperties, Stream io,
		                        Segment searchSegment, DateTime queryStart,
		                        RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger)
		{
			using (var reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.
			CreateJsonReader(io, new System.Xml.XmlDictionaryReaderQuotas()))
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
					case XmlNodeType.Element: // Markup
						_logger.log("http-response", "Read json: start " + reader.Name+" ("+reader.Depth+")");
						markupName = reader.LocalName;
						break;
					case XmlNodeType.EndElement: // Markup
						_logger.log("http-response", "Read json: end " + reader.Name+" ("+reader.Depth+")");
						// An "item" closing at depth 2 ends one result; a missing creation date
						// becomes DateTime(0).
						if(reader.LocalName.Equals("item") && reader.Depth == 2)
						{
							// End of result
							results.Add(ld.CreateSearchResult(searchSegment, score, source, target,
							                                  creationDate==null?new DateTime(0):(DateTime)creationDate,
							                                  author, changeDate, changer,
							                                  attributes, context));
							// Clears the collected values so the next item does not inherit fields
							// it lacks.
							source = target = author = context = ""; changer = null; creationDate = changeDate = null; score = 100; attributes = new CiTable<string>();
						}
						break;
					case XmlNodeType.Text: //Display the text in each element.
						_logger.log("http-response", "Read json: text = " + reader.Value+" ("+reader.Depth+")");
						if(reader.Depth == 4)
						{
							switch(markupName.ToLower())
							{
							case "src": source = reader.Value; break;
							case "tra": target = reader.Value; break;
							case "author": attributes["Tu.Creator"] = author = reader.Value; break;
							// A date that does not parse is ignored, so the value stays null.
							case "date": try { creationDate = DateTime.Parse(reader.Value); } catch {} break;
							case "changedate": try { changeDate = DateTime.Parse(reader.Value); } catch {} break;
							case "changer": attributes["Tu.Changer"] = changer = reader.Value; break;
							// The score is a fraction read with the invariant culture and scaled
							// by 100 and truncated, so "0.875" gives 87. A value that does not
							// parse leaves the default of 100.
							case "score": try { score = (int)(100*float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture)); } catch {} break;
							case "mem_name": attributes["Row.Table"] = reader.Value; break;
							case "context": context = reader.Value; break;
							}
						}
						else if(reader.Depth == 5)
						{
							// Nested fields are stored under the display prefix plus their key:
							// prefix P and key "client" give "Pclient".
							attributes[prefixProperties+markupName] = reader.Value;
						}
						break;
					}
				}
			}
		}
		#endregion
	}
	
    /// <summary>
    /// Handles search and update for one language pair against the REST server, using the URLs,
    /// metadata and proxy held by the provider.
    /// </summary>
    public class RestDatabaseTranslationProviderLanguageDirection : DatabaseTranslationProviderLanguageDirection
    {
        /// <summary>
        /// Kept as the concrete REST provider because its RestOptions, meta and httpProxy are used
        /// throughout.
        /// </summary>
        private RestDatabaseTranslationProvider _provider;

        public RestDatabaseTranslationProviderLanguageDirection(RestDatabaseTranslationProvider provider,
                                                                LanguagePair languages)
            : base(languages, provider)
        {
			_provider = (RestDatabaseTranslationProvider) provider;
        }
        public override ITranslationProvider TranslationProvider
        {
            get
            {
                return _provider;
            }
        }
        #region Match generations
        /// <summary>
        /// Countdown values at which AlertRemaining notifies the user; AlertRemaining builds the
        /// array on its first call.
        /// </summary>
        int[] remainingSteps;
        /// <summary>
        /// URL_FIND contains a ":cmd" placeholder that is replaced per mode. Each parameter added
        /// ends with "&amp;", so doQuery can append "query=" last. For example, a concordance
        /// search with English source gives "concSrc" plus "lang=en&amp;".
        /// </summary>
        protected override string	queryString(SearchMode mode, bool withScore)
        {
			if(_provider.meta.Count==0)
				_provider.validate(true);
			string	command = _provider.RestOptions.URL_FIND;
			switch(mode)
			{
			case SearchMode.ExactSearch: command = command.Replace(":cmd", "exact"); break;
			case SearchMode.NormalSearch: command = command.Replace(":cmd", "exactOrFuzzy"); break;
			case SearchMode.FullSearch: command = command.Replace(":cmd", "fuzzy"); break;
			case SearchMode.ConcordanceSearch: command = command.Replace(":cmd", "concSrc")+"lang="+SourceLanguage.TwoLetterISOLanguageName+"&"; break;
			case SearchMode.TargetConcordanceSearch: command = command.Replace(":cmd", "concTra")+"lang="+TargetLanguage.TwoLetterISOLanguageName+"&"; break;
			}
			// Score
			if(!withScore)
				command += "score=1.0&";
			else if(config.Fields["rest.score"]!=null && config.Fields["rest.score"].Length > 0)
				command += "score="+config.Fields["rest.score"]+"&";
			else if(config.Fields["score"]!=null && config.Fields["score"].Length > 0)
				command += "score="+config.Fields["score"]+"&";
			// A positive maxResultsCount adds "view=best-N" and then no sort order is sent.
			if(config.Limit("maxResultsCount", _provider.RestOptions.HostName, null) > 0)
				command += "view=best-"+config.Limit("maxResultsCount", _provider.RestOptions.HostName, null)+"&";
			else if(config.Fields["order"]!=null && config.Fields["order"].Length > 0)
				command += "sort="+config.Fields["order"]+"&";
			_logger.log("http-setup", "Find command for "+mode+" = "+command);
			return command;
        }
        internal string	HostName { get { return _provider.RestOptions.HostName; } }
        /// <summary>
        /// Requests one page that is one entry larger than the cache limit, so getting that many
        /// results shows the set is too big. With a limit of 10 it asks for "page-11", and 11
        /// results throw "Too many results".
        /// </summary>
        protected override SearchResults	GetAllResults()
        {
        	DateTime	startTime = DateTime.Now;
			if(_provider.meta.Count==0)
				_provider.validate(true);
			int		limit = config.Limit("maxCachedResults@Sdltm.Cache", _options.HostName, 10) + 1;
			WebRequest		webRequest = HttpWebRequest.Create(
									_provider.RestOptions.URL_FIND.Replace(":cmd", "all")+"view=page-"+limit+"&query=1901-01-01");
			webRequest.Method = "GET";
			_provider.RestOptions.addAuthentication(webRequest.Headers);
			if (_provider.httpProxy != null)
			{
				webRequest.Proxy = _provider.httpProxy;
			}
			int timeout = config.Limit("maxTime@HTTP", _provider.RestOptions.HostName, null);
			// The configured timeout is in seconds; the upper bound keeps timeout * 1000 within
			// int range.
			if(timeout > 0 && timeout < Int32.MaxValue/1000)
				webRequest.Timeout = timeout * 1000;
			_logger.log("http-action", "GET "+webRequest.RequestUri.AbsoluteUri);
			using (WebResponse webResponse = webRequest.GetResponse())
			{
				using (Stream io = webResponse.GetResponseStream())
				{
					IResultsFormat	rdr = ResultsFormatFactory.ByName(webResponse.ContentType.ToLower(), io);
					_logger.log("http-proto", "Receiving response as "+rdr);
					SearchResults	results = new SearchResults();
					rdr.readResults(results, config.PROPERTIES_DISPLAY(_provider.meta["column-props"] as string, _provider.Options.HostName)["_Prefix_Db"], io, new Segment(), startTime, this, _logger);
					if(results.Count >= limit)
						throw new Exception("Too many results");
					_logger.log("search", "Found "+results.Count+" results");
					// Ticks are 100 ns, so dividing by 10^7 gives seconds and multiplying by 1000
					// gives milliseconds.
					_logger.log("query-time", "Time for query was "+((DateTime.Now.Ticks - startTime.Ticks)
					                                                 /10000000.0*1000)+" ms");
					return results;
				}
			}
		}
		/// <summary>
		/// Runs one search: the segment text goes into the "query" parameter of the command from
		/// queryString. The response reader fills results through CreateSearchResult.
		/// </summary>
		protected override void doQuery(SearchResults results, string command, Segment searchSegment)
		{
			DateTime	startTime = DateTime.Now;
			string	query = textBuilder.buildString(searchSegment);
			_logger.log("search", "Searching "+query);
			// For commands containing "fuzzy" the text is first passed through ReduceWords.
			if(command.Contains("fuzzy"))
				query = ReduceWords(query);
			// Any "=" left after EscapeDataString becomes "%3d", so it cannot be read as a
			// parameter separator.
			WebRequest	webRequest = WebRequest.Create(command+"query="+Uri.EscapeDataString(query).Replace("=", "%3d"));
			webRequest.Method = "GET";
			_provider.RestOptions.addAuthentication(webRequest.Headers);
			if (_provider.httpProxy != null)
			{
				webRequest.Proxy = _provider.httpProxy;
			}
			int timeout = config.Limit("maxTime@HTTP", _provider.RestOptions.HostName, null);
			if(timeout > 0 && timeout < Int32.MaxValue/1000)
				webRequest.Timeout = timeout * 1000;
			_logger.log("http-action", "GET "+webRequest.RequestUri.AbsoluteUri);
			using (WebResponse webResponse = webRequest.GetResponse())
			{
				using (Stream io = webResponse.GetResponseStream())
				{
					string			sort = webResponse.ContentType.ToLower();
					IResultsFormat	rdr = ResultsFormatFactory.ByName(sort, io);
					_logger.log("http-proto", "Receiving response as "+rdr);
					rdr.readResults(results, config.PROPERTIES_DISPLAY(_provider.meta["column-props"] as string, _provider.Options.HostName)["_Prefix_Db"], io, searchSegment, startTime, this, _logger);
				}
			}
			_logger.log("search", "Found "+results.Count+" results");
			_logger.log("query-time", "Time for query was "+((DateTime.Now.Ticks - startTime.Ticks)
			                                                 /10000000.0*1000)+" ms");
			// An empty concordance result is logged with its URL and text for diagnosis.
			if(results.Count == 0 && command.Contains("conc"))
				_logger.log("concordance-zero", "Resultless concordance\n\tHTTP:"+command+"\n\tText = "+textBuilder.buildString(searchSegment));
		}
		/// <summary>
		/// Rebuilds tagged source and target segments from the stored texts, using the search
		/// segment for tags. Returns null when the score is below minScore. It maps the properties
		/// to fields of the unit, and at a score of 98 or more it compares the stored context with
		/// one computed locally.
		/// </summary>
		internal SearchResult	CreateSearchResult(Segment searchSegment, int score,
		                                           string sourceText, string traText,
		                                           DateTime creationDate,
		                                           string author, DateTime? changeDate, string changer,
		                                           CiTable<string> props, string context)
		{
			Segment a = new Segment(SourceLanguage);
        	bool	match = textBuilder.RebuildSegmentTags(a, sourceText, searchSegment, _logger);
        	Segment t = new Segment(TargetLanguage);
        	textBuilder.RebuildSegmentTags(t, traText, searchSegment, _logger);

			TranslationUnit	tu = new TranslationUnit(a, t);
			// Creation and change user and date both start as the author and creation date;
			// changer and changeDate replace them later when present.
			tu.SystemFields.CreationUser = tu.SystemFields.ChangeUser = author;
			tu.SystemFields.CreationDate = tu.SystemFields.ChangeDate = creationDate;
			tu.ConfirmationLevel = ConfirmationLevel.Translated;
			// The resource id comes from the unit's hash code with an empty Guid.
			tu.ResourceId = new PersistentObjectToken(tu.GetHashCode(), Guid.Empty);
			FillAutoSuggest(tu, score, _logger);

			SearchResult	m;
			if(score < config.Limit("minScore", null, null))
			{
				_logger.log("search-ignored", "Ignored one result with score "+score);
				return null;
			}
			m = CreateSearchResult(tu, score, !match);
			// Any exception from the property and context steps is only logged, and the result
			// already built is still returned.
			try
			{
				if(changer != null)
					tu.SystemFields.ChangeUser = changer;
				if(changeDate != null)
					tu.SystemFields.ChangeDate = (DateTime)changeDate;
				_logger.log("props-extracted", String.Join(" ; ", (from item in props.Keys select item+" => "+props[item])));
				// All table columns contain text value (especially _Date properties which are numeric at storage)
				_provider.Options.fillProperties(props);
				_logger.log("props-filled", String.Join(" ; ", (from item in props.Keys select item+" => "+props[item])));
				CiTable<string>	metaHints = config.PROPERTIES_STORE(_provider.meta["column-props"] as string, _provider.meta["propsStore"] as CiTable<string>, _provider.Options.HostName);
				VarInterpolation.PROPERTIES_TO_TRADOS(tu.FieldValues, props, config.PROPERTIES_DISPLAY(metaHints["_Name"], _provider.Options.HostName), _logger); // context gets not interpolated despite having trados translation unit available for fetching data
				// In version 3, contexts are handled client-side: we can't define ICustomTranslationUnitMatch, MT returns a list of SearchResult
				if(score < 98) // Context can also match without 100%
					return m;
				// Prev interpolation
				if(prev_tu_src != null)
					props["PrevTu.Src"] = textBuilder.buildString(prev_tu_src);
				// Uses the same "context" template as UpdateTranslationUnit, with the previous
				// source added when known.
				string	tuCtx = VarInterpolation.Vars_Interpolation(config.Fields["context"], props, metaHints, _logger, null);
				bool	contextMatches;
				try
				{
					// A numeric server context such as "12345" is compared with JavaHashCode of
					// the local context. Text that does not parse, such as "abc", is compared as a
					// string.
					contextMatches = (Int32.Parse(context) == JavaHashCode(tuCtx));
				}
				catch	{
					contextMatches = context.Equals(tuCtx);
				}
				if(contextMatches)
				{	// Fix up processing status - type of match
					tu.Origin = TranslationUnitOrigin.ContextMatch;
					m.ScoringResult.IsStructureContextMatch = true;
				}
			}
			catch (Exception e)
			{
				_logger.log("", e.Message);
			}
			return m;
		}

		/// <summary>
		/// Parses the "steps" payment setting once into countdown values. A range "a:b" counts down
		/// from a by b while above zero, so "20,5:2" gives 20, 5, 3 and 1. When count matches one
		/// of them, the user is told by a message box or a log entry.
		/// </summary>
		internal void	AlertRemaining(int count)
		{
			if(remainingSteps == null)
			{
				string	stepsConfig = config.Payment["steps"];
				if(stepsConfig == null)
					remainingSteps = new int[] {} ;
				else
				{
					HashSet<int>	remainingSet = new HashSet<int>();
					foreach(string step in stepsConfig.Split(','))
						if(step.Contains(":"))
						{	// Range like 5:3 is remainings 5,2,...
							string[]	range = step.Split(':');
							for(int rem=Int32.Parse(range[0]), incr=Int32.Parse(range[1]) ; rem>0 ; rem-=incr)
								remainingSet.Add(rem);
						}
						else
							remainingSet.Add(Int32.Parse(step));
					remainingSteps = new int[remainingSet.Count];
					remainingSet.CopyTo(remainingSteps);
				}
			}
			foreach(int i in remainingSteps)
				if(count==i)
				{
					// With no mode set, "MessageBox" is stored as the default; an unknown mode
					// gives no notice.
					if(config.Payment["mode"]==null)
						config.Payment["mode"] = "MessageBox";
					switch(config.Payment["mode"].ToLower())
					{
					case "messagebox":
						MessageBox.Show(count+" remaining queries", "SaaS");
						break;
					case "log":
						_logger.log("", count+" remaining queries");
						break;
					}
					break;
				}
		}
        #endregion
        #region Updates
		/// <summary>
		/// Sends the unit as form data to URL_SAVE. The fields are an optional password, the
		/// author, a "props." field per property, context, src and tra. Leading lines starting with
		/// ";" in the reply are skipped, and a reply starting with "!" raises an error. Discard is
		/// returned on success.
		/// </summary>
		public override ImportResult UpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
			if(_provider.meta.Count==0)
				_provider.validate(true);
			string	responseString;
			using (WebClient client = new WebClient())
			{
				_provider.RestOptions.addAuthentication(client.Headers);
				if (_provider.httpProxy != null)
				{
					client.Proxy = _provider.httpProxy;
				}
				client.Headers.Set("Content-Type", "application/x-www-form-urlencoded");
				NameValueCollection	data = new NameValueCollection();
				#region Static fields
	            // A password name starting with "$" sends the rest of the name as a field with the
	            // password as its value. Any exception here just leaves that field out.
	            try
	            {
	            	if(_provider.RestOptions.DatabaseSpecificPassword.Left.StartsWith("$"))
						data[_provider.RestOptions.DatabaseSpecificPassword.Left.Substring(1)] = _provider.RestOptions.DatabaseSpecificPassword.Right;
	            }
	            catch {}
				#endregion
				#region Props
				try
				{
		            CiTable<string>	metaHints = config.PROPERTIES_STORE(_provider.meta["column-props"] as string, _provider.meta["propsStore"] as CiTable<string>, _provider.Options.HostName);
					CiTable<string>	fieldsValues = new CiTable<string>();
					_provider.Options.fillProperties(fieldsValues);
					// An empty author from the template, or any failure in this block, falls back
					// to the login user name.
					data["author"] = VarInterpolation.Vars_Interpolation(config.Fields["author"], fieldsValues, metaHints, _logger, null);
					if(data["author"].Length == 0)
						data["author"] = Environment.UserName;
					foreach(var kvp in propertiesToDatabase(metaHints, translationUnit, settings))
						data["props."+kvp.Key] = kvp.Value;
					if(prev_tu_src != null)
						fieldsValues["PrevTu.Src"] = textBuilder.buildString(prev_tu_src);
					// Uses the same context template that CreateSearchResult later evaluates for
					// context matching.
					data["context"] = VarInterpolation.Vars_Interpolation(config.Fields["context"], fieldsValues, metaHints, _logger, null);
				}
				catch
				{
					data["author"] = Environment.UserName;
				}
				// Source and target are set outside the try block, so they are sent even when the
				// property steps fail.
				data["src"] = textBuilder.buildString(translationUnit.SourceSegment);
				data["tra"] = textBuilder.buildString(translationUnit.TargetSegment);
				#endregion
				// The message is built only when logged; a source over 50 characters is cut to its
				// first 40 plus "...".
				_logger.log("update", new LogProvider(() => {
				                                      	string	temp = data["src"];
				                                      	if(temp.Length > 50)
				                                      		temp = temp.Substring(0, 40)+"...";
				                                      	return "Start Insert or update for : "+temp;
				                                      }));
				_logger.log("http-action", "POST "+_provider.RestOptions.URL_SAVE);
	            try
	            {
					responseString = Encoding.UTF8.GetString(client.UploadValues(_provider.RestOptions.URL_SAVE, "POST", data));
					_logger.log("http-response", "POST: "+responseString);
				}
	            catch (Exception er)
	            {
					_logger.log("", "HTTP: "+er.GetType()+": "+er.Message+"\n"+er.StackTrace);
					LogData(data);
	            	throw er;
				}
				// For example ";note\n!:duplicate" becomes "!:duplicate", and Substring(2) yields
				// "duplicate". A ";" line without a newline leaves an empty reply.
				while(responseString.StartsWith(";"))
					responseString = responseString.IndexOf("\n") < 0 ? "" : responseString.Substring(responseString.IndexOf("\n")+1);
				if(responseString.StartsWith("!"))
				{
					_logger.log("", "Error on update: "+responseString.Substring(2));
					LogData(data);
					throw new Exception(DatabaseProviderConfig.PLUGIN_SHORT_NAME+": "+responseString.Substring(2));
				}
				_logger.log("update", new LogProvider(() => {
				                                      	string	temp = data["src"];
				                                      	if(temp.Length > 50)
				                                      		temp = temp.Substring(0, 40)+"...";
				                                      	return "Insert or update OK ("+temp+")";
				                                      }));
			}
			return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Discard);
        }

		/// <summary>
		/// Logs every form field but masks the password field, found by the same "$" naming rule
		/// used when sending.
		/// </summary>
		private void	LogData(NameValueCollection data)
		{
			string	passwordKey = null;
			try
			{
				if(_provider.RestOptions.DatabaseSpecificPassword.Left.StartsWith("$"))
					passwordKey = _provider.RestOptions.DatabaseSpecificPassword.Left.Substring(1);
			}
			catch {}
			foreach(string key in data)
				_logger.log("", "data "+key+" = "+(key == passwordKey ? "***" : data[key]));
		}

        /// <summary>
        /// Does the same server upload as an update, and any error from it propagates; only the
        /// Merge action returned differs.
        /// </summary>
        public override ImportResult AddTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
        	UpdateTranslationUnit(translationUnit, settings);
			return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Merge);
        }

        #endregion 
    }
}
