/*
 * Parses JSON responses from the REST database service by reading them as an XML node stream from
 * JsonReaderWriterFactory, where each JSON key becomes an element and each array entry becomes an
 * element named item. readInfo takes the endpoint URLs and the error status. readStructure fills a
 * configuration table with table options and property settings. readResults and
 * readTerminologyResults turn each item into one search result. The per-item fields below collect
 * values while an item is read and are reset once it is handed over, and markupName carries the
 * latest element name from one reader step to the next.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.Core;
using System.Runtime.Serialization.Json;
using StudioPlugin.TranslationProvider.Common;
using Sdl.Terminology.TerminologyProvider.Core;

namespace StudioPlugin.TranslationProvider.Database.Rest
{
	internal class JsonFormat : IResponseFormat, IResultsFormat
	{
		/// <summary>
		/// Values of the item currently being read. Both result readers reset them to these
		/// defaults after each item, so a key missing from the next item does not keep the previous
		/// item's value.
		/// </summary>
		string source = "";
		string target = "";
		private CiTable<string> attributes = new CiTable<string>();
		string author = "";
		/// <summary>
		/// Null means the item named no changer; CreateSearchResult then leaves the change user as
		/// the author.
		/// </summary>
		string changer = null;
		private DateTime? creationDate = null;
		private DateTime? changeDate = null;
		/// <summary>
		/// Percent score used when the item carries no score or its score fails to parse.
		/// </summary>
		int score = 100;
		string context = "";

		/// <summary>
		/// Name of the element whose text comes next; in readStructure, a slash-joined path under
		/// props elements.
		/// </summary>
		private string markupName;
		/// <summary>
		/// True between the start and end of a fields element, so text inside it is not stored as a
		/// table option.
		/// </summary>
		private bool inFields;

		public void readInfo(Stream io, RestDatabaseTranslationOptions options, string baseUrl, ref string structUrl, ILogger logger)
		{
			using (XmlReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(io, new XmlDictionaryReaderQuotas()))
			{
				string status = "";
				while (jsonReader.Read())
				{
					logger.log("http-response", "Read json: " + jsonReader.NodeType+" "+jsonReader.Name);
					switch (jsonReader.NodeType)
					{
						case XmlNodeType.Element:
							markupName = jsonReader.LocalName;
							break;
						case XmlNodeType.Text:
							switch (markupName)
							{
								case "struct":
									// Endpoint paths in the response are relative, so each one is
									// appended to baseUrl. The struct URL goes back through the
									// ref parameter, and the find and save URLs are stored on
									// options.
									logger.log("http-parse", "Set struct URL to " + (structUrl = baseUrl + jsonReader.Value));
									break;
								case "find":
									logger.log("http-parse", "Set find URL to " + (options.URL_FIND = baseUrl + jsonReader.Value));
									break;
								case "save":
									logger.log("http-parse", "Set save URL to " + (options.URL_SAVE = baseUrl + jsonReader.Value));
									break;
								case "status":
									logger.log("http-parse", "Status = " + (status = jsonReader.Value));
									break;
								case "message":
									logger.log("http-parse", "Received message: " + jsonReader.Value);
									// A message only throws when a status of error was read
									// earlier in the stream. A message that comes before its
									// status, or under any other status, is only logged.
									if (status.Equals("error", StringComparison.CurrentCultureIgnoreCase))
									{
										string msg = jsonReader.Value;
										if (msg.Contains("does not exist"))
											throw new Exception(msg + "\nPlease check that you targetted server " + options.HostName);
										else
											throw new Exception(msg);
									}
									break;
							}
							break;
					}
				}
			}
		}

		public void readStructure(Stream io, CiTable<object> receiver, ILogger logger)
		{
			// markupName is shared with the other readers, and the path logic below needs it to
			// start empty.
			inFields = false;
			markupName = "";
			using (XmlReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(io, new XmlDictionaryReaderQuotas()))
			{
				while (jsonReader.Read())
				{
					logger.log("http-response", "Read json: " + jsonReader.NodeType+" "+jsonReader.Name);
					switch (jsonReader.NodeType)
					{
						case XmlNodeType.Element:
							// Elements inside a props element extend a path. For example,
							// propsstore followed by a child x gives propsstore/x, because
							// propsstore itself starts with props.
							if (markupName.StartsWith("props"))
								markupName += "/" + jsonReader.LocalName;
							else
								markupName = jsonReader.LocalName;
							if (markupName.Equals("fields"))
								inFields = true;
							break;
						case XmlNodeType.EndElement:
							// Pops the last path segment: propsstore/x becomes propsstore, and the
							// end of propsstore clears it to empty.
							if (markupName.Contains("/"))
								markupName = markupName.Substring(0, markupName.LastIndexOf('/'));
							else
								markupName = "";
							if (jsonReader.LocalName.Equals("fields"))
								inFields = false;
							break;
						case XmlNodeType.Text:
							if (markupName.Equals("props") || markupName.Equals("props/name"))
							{
								logger.log("config", "Properties column identified as " + (receiver["column-props"] = jsonReader.Value));
							}
							else if (markupName.StartsWith("propsstore"))
							{
								// The table is created on first use. Substring(11) drops the
								// eleven characters of "propsstore/", so propsstore/x stores key
								// x.
								if (receiver["propsStore"]==null)
									receiver["propsStore"] = new CiTable<string>();
								(receiver["propsStore"] as CiTable<string>)[markupName.Substring(11)] = jsonReader.Value;
								logger.log("config", "Property store " + markupName.Substring(11) + " => " + jsonReader.Value);
							}
							else if (!inFields)
							{
								// Names ending in lang, compared without case, are normalised to
								// their first three characters plus Lang, e.g. src_lang becomes
								// srcLang.
								if (markupName.EndsWith("lang", StringComparison.CurrentCultureIgnoreCase))
									markupName = markupName.Substring(0, 3) + "Lang";
								logger.log("config", "Table option " + markupName + " = " + (receiver[markupName]= jsonReader.Value));
							}
							break;
					}
				}
			}
		}

		public string Extension
		{
			get { return "json"; }
		}

		public string AddedParameters(bool inherit, bool useLangs)
		{
			// Maps the two flags to a meta request: both give all, inherit alone gives mem_name,
			// langs alone gives the two language columns, neither gives nothing.
			if (inherit & useLangs)
				return "meta=all&";
			else
				if (inherit)
					return "meta=mem_name&";
				else
					if (useLangs)
						return "meta=src_lang,tra_lang&";
			return "";
		}


		public void readResults(SearchResults results, String prefixProperties, Stream io, Segment searchSegment, DateTime queryStart, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger)
		{
			using (XmlReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(io, new XmlDictionaryReaderQuotas()))
			{
				while (jsonReader.Read())
				{
					switch (jsonReader.NodeType)
					{
						case XmlNodeType.Element:
							_logger.log("http-response", "Read json: start " + jsonReader.Name+" ("+jsonReader.Depth+")");
							markupName = jsonReader.LocalName;
							break;
						case XmlNodeType.EndElement:
							_logger.log("http-response", "Read json: end " + jsonReader.Name+" ("+jsonReader.Depth+")");
							// An item ending at depth 2 (root 0, array member 1, item 2) is one
							// row of the result array, so its collected values are turned into a
							// result.
							if (jsonReader.LocalName.Equals("item") && jsonReader.Depth == 2)
							{
								// A missing or unparsable date becomes new DateTime(0).
								results.Add(ld.CreateSearchResult(searchSegment, score, source, target, creationDate ?? new DateTime(0), author, changeDate, changer, attributes, context));
								source = target = author = context = ""; changer = null; creationDate = changeDate = null; score = 100; attributes = new CiTable<string>();
							}
							break;
						case XmlNodeType.Text:
							_logger.log("http-response", "Read json: text = " + jsonReader.Value+" ("+jsonReader.Depth+")");
							// Text at depth 4 is the value of a direct member of the item (item 2,
							// member 3, text 4). Depth 5 is one level deeper, such as a member of
							// an object inside the item, and is kept as a property under
							// prefixProperties.
							if (jsonReader.Depth == 4)
							{
								// Keys are matched without case here, unlike
								// readTerminologyResults.
								switch (markupName.ToLower())
								{
									case "src":
										source = jsonReader.Value;
										break;
									case "tra":
										target = jsonReader.Value;
										break;
									case "author":
										attributes["Tu.Creator"] = author = jsonReader.Value;
										break;
									case "date":
										// An unparsable date leaves the value null.
										try { creationDate = DateTime.Parse(jsonReader.Value); } catch { }
										break;
									case "changedate":
										try { changeDate = DateTime.Parse(jsonReader.Value); } catch { }
										break;
									case "changer":
										attributes["Tu.Changer"] = changer = jsonReader.Value;
										break;
									case "score":
										// The score arrives as a fraction and is turned into a
										// truncated percent read with a dot decimal point: "0.5"
										// gives 50. If parsing fails, the default 100 stays.
										try { score = (int)(100d * float.Parse(jsonReader.Value, System.Globalization.CultureInfo.InvariantCulture)); } catch { }
										break;
									case "mem_name":
										attributes["Row.Table"] = jsonReader.Value;
										break;
									case "context":
										context = jsonReader.Value;
										break;
								}
							}
							else
							{
								if (jsonReader.Depth == 5)
									attributes[prefixProperties + markupName] = jsonReader.Value;
							}
							break;
					}
				}
			}
		}

		public void readTerminologyResults(IList<ISearchResult> results, Stream io, RestDatabaseTerminologyProvider provider, ILogger _logger)
		{
			using (XmlReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(io, new XmlDictionaryReaderQuotas()))
			{
				while (jsonReader.Read())
				{
					switch (jsonReader.NodeType)
					{
						case XmlNodeType.Element:
							_logger.log("http-response", "Read json: start " + jsonReader.Name+" ("+jsonReader.Depth+")");
							markupName = jsonReader.LocalName;
							break;
						case XmlNodeType.EndElement:
							_logger.log("http-response", "Read json: end " + jsonReader.Name+" ("+jsonReader.Depth+")");
							if (jsonReader.LocalName.Equals("item") && jsonReader.Depth == 2)
							{
								results.Add(provider.CreateSearchResult(source, target, author, score, attributes));
								source = target = author = ""; score = 100; attributes = new CiTable<string>();
							}
							break;
						case XmlNodeType.Text:
							_logger.log("http-response", "Read json: text = " + jsonReader.Value+" ("+jsonReader.Depth+")");
							if (jsonReader.Depth == 4)
							{
								// Keys are case-sensitive here. note fills the author slot, and
								// dates and context are not read.
								switch (markupName)
								{
									case "src":
										source = jsonReader.Value;
										break;
									case "tra":
										target = jsonReader.Value;
										break;
									case "note":
										author = jsonReader.Value;
										break;
									case "score":
										try { score = (int)(100d * float.Parse(jsonReader.Value, System.Globalization.CultureInfo.InvariantCulture)); } catch { }
										break;
									case "mem_name":
										attributes["Row.Table"] = jsonReader.Value;
										break;
								}
							}
							else
							{
								// Nested properties are stored under their bare element name,
								// without a prefix.
								if (jsonReader.Depth == 5)
									attributes[markupName] = jsonReader.Value;
							}
							break;
					}
				}
			}
		}
	}
}
