/*
 * Turns the body of an HTTP response from a translation-memory or terminology server into search
 * results, table options, service URLs or errors, picking a parser from the response content type.
 * ResultsFormatFactory maps the content type to a parser, and it throws for error pages or unknown
 * types. LineFormat reads a pipe-separated text format one line at a time. The XML parsers take a
 * template-method route: XmlFormat.readResults drives an XmlTextReader and passes each node to
 * abstract handlers. EnvelopeXmlFormat forwards those handlers to an inner format, such as
 * TmxFormat, once the content section starts. The XML parsers keep state in fields between handler
 * calls, so each instance should parse only one response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.Common;
using System.Runtime.Serialization.Json;

namespace StudioPlugin.TranslationProvider.Database.Rest {

  /// <summary>
  /// Picks a parser from a content type string by checking substrings in a fixed order, so a type
  /// can match more than one test and the first one wins.
  /// </summary>
  internal class ResultsFormatFactory {
    public static IResultsFormat ByName(string contentType, Stream io) {
      // The tmx branch excludes "etmx" because "etmx" also contains "tmx"; "etmx" gets an envelope
      // with a TMX inner format already set, while plain "xml" gets an envelope whose inner format
      // is only set later by a contents element.
      if (contentType.Contains("plain") || contentType.Contains("line"))
        return new LineFormat();
      else if (contentType.Contains("tmx") && !contentType.Contains("etmx"))
        return new TmxFormat();
      else if (contentType.Contains("etmx"))
        return new EnvelopeXmlFormat(new TmxFormat());
      else if (contentType.Contains("xml"))
        return new EnvelopeXmlFormat(); // Automatically adapts with remote content format
      else if (contentType.Contains("json"))
        return new JsonFormat();
      else { // 404, 500, etc
        // An HTML body is read here as a server error page, and its text becomes the exception
        // message; the stream is read only in this branch.
        if (contentType.Contains("html")) { // Apache report
          StreamReader sr = new StreamReader(io);
          string cont = sr.ReadToEnd();
          // The text inside the content div is used first, with any tags stripped by the
          // non-greedy replace; the title is the fallback, and the whole page is the last resort.
          Match msg = Regex.Match(cont, "<div  id=\"content\">\\n*(.+)\\n*</div>", RegexOptions.IgnoreCase);
          if (msg.Success) {
            throw new Exception(Regex.Replace(msg.Groups[1].Value, "<.+?>", ""));
          }
          msg = Regex.Match(cont, "<title>\\n*(.+)\\n*</title>", RegexOptions.IgnoreCase);
          if (msg.Success) {
            throw new Exception(Regex.Replace(msg.Groups[1].Value, "<.+?>", ""));
          }
          throw new Exception(cont);
        }
        throw new Exception("Unsupported response format: " + contentType);
      }
    }
  }

  /// <summary>
  /// Parses the pipe-separated line format, in which a line starting with '!' is an error, a line
  /// starting with ';' is a comment or header, and any other line is one record.
  /// </summary>
  internal class LineFormat : IResponseFormat, IResultsFormat {
    // Configuration attributes expected in the response
    static readonly Regex RE_STRUCTURE = new Regex(@"(\w+(?:\.\w+)?)\s+(opt|col|prop)(?:\s+(.*))?\r?\n?$");

    #region IResultsFormat implementation
    public string Extension => "line";
    /// <summary>
    /// Builds the column query string, adding one letter for inheritance and two for language
    /// columns, e.g. with both flags the result is the base column list plus "NOT" followed by
    /// '&amp;', ready for the next parameter.
    /// </summary>
    public string AddedParameters(bool inherit, bool useLangs) {
      StringBuilder sb = new StringBuilder("cols=$otadscupi");
      if (inherit) sb.Append('N');
      if (useLangs) sb.Append("OT");
      return sb.Append('&').ToString();
    }
    /// <summary>
    /// Parses a brace-wrapped, ampersand-separated list of key=value pairs into res, prefixing
    /// every key; a pair without '=' is skipped, and only the text between the first and second '='
    /// is kept as the value.
    /// </summary>
    void readProperties(string txt, CiTable<string> res, string prefixProperties, ILogger _logger) {
      // Exceptions are logged and swallowed, so the pairs added before a failure stay in the
      // table.
      try {
        string[] props = txt.Replace("{", "").Replace("}", "").Split('&');
        foreach (string prop in props) { 
          string[] part = prop.Split('=');
          if (part.Length < 2) continue;
          res[prefixProperties + Uri.UnescapeDataString(part[0])] = Uri.UnescapeDataString(part[1]);
          _logger.log("http-parse-properties", "Line property: " + Uri.UnescapeDataString(part[0]) + " => " + Uri.UnescapeDataString(part[1]));
        }
      } catch (Exception e) {
        _logger.log("", "Error while parsing properties: " + e.Message);
      }
	}
    /// <summary>
    /// Each record line adds one SearchResult, reading fields by position: 0 source, 1 target, 2
    /// creator, 3 creation date, 4 score, 5 changer, 6 change date, 7 properties, 8 context, and 9
    /// to 11 when present.
    /// </summary>
    public void readResults(SearchResults results, string prefixProperties, Stream io, Segment searchSegment, DateTime queryStart, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      StreamReader sr = new StreamReader(io);
      // Read line by line the remote result and construct the SearchResult table
      string line;
      while ((line = sr.ReadLine()) != null) {
        _logger.log("http-response", "GET: " + line);
        // Substring(2) drops the '!' and the one character after it, so the message that is thrown
        // starts at the third character.
        if (line.StartsWith("!")) throw new Exception(DatabaseProviderConfig.PLUGIN_SHORT_NAME + ": " + line.Substring(2));
        if (line.StartsWith(";")) { // Warning from server, or meta-column
          if (line.ToUpper().Contains("WARN")) _logger.log("http", line.Substring(1));
          // In a comment line, the first run of digits anywhere on the line is taken as the
          // remaining quota, e.g. "; remaining 40" gives 40.
          if (line.Contains("remaining")) {
            Match warn = Regex.Match(line, @"(\d+)");
            if (warn.Success) ld.AlertRemaining(int.Parse(warn.Groups[1].Value));
          }
          continue;
        }
        string[] cur = line.Split('|');
        // Only fields 0 to 5 are unescaped here; field 7 stays raw so readProperties can split on
        // '&' and '=' before it unescapes, and field 8 is unescaped in the call below.
        for (int i = 0; i < 6; i++) cur[i] = Uri.UnescapeDataString(cur[i]);
        // The score arrives as a fraction and is truncated to a percentage, e.g. "0.857" gives 85;
        // the invariant culture makes '.' the decimal separator whatever the user's locale.
        int trsScore = (int)(100.0*float.Parse(cur[4], CultureInfo.InvariantCulture)); // Expressed 0..1
        CiTable<string> attrTable = new CiTable<string>();
        attrTable["Tu.Creator"] = cur[2];
        attrTable["Tu.Changer"] = cur[5];
        // An empty changer is stored as null, so an empty changer field gives a null table entry
        // rather than an empty string.
        if (cur[5].Length == 0) attrTable["Tu.Changer"] = null;
        readProperties(cur[7], attrTable, prefixProperties, _logger);
        DateTime? changeDate = null;
        // A change date that cannot be parsed leaves changeDate null instead of failing the
        // record.
        try { changeDate = DateTime.Parse(cur[6]); } catch { }
        if (cur.Length >= 10) attrTable["Row.Table"] = cur[9]; 
        if (cur.Length >= 11) attrTable["Row.SrcLang"] = cur[10];
        if (cur.Length >= 12) attrTable["Row.TraLang"] = cur[11];

        results.Add(ld.CreateSearchResult(searchSegment, trsScore,
          cur[0], cur[1], DateTime.Parse(cur[3]), cur[2], changeDate, 
          cur[5],
          attrTable, Uri.UnescapeDataString(cur[8])));

        // Reading stops once the time budget from queryStart runs out or the count limit is
        // reached, and any lines left in the stream are not read.
        if (ld.config.IsTooLate(queryStart, ld.HostName) || results.Count >= ld.config.Limit("maxResultsCount", ld.HostName))
        break;
      }
      sr.Close();
    }
    /// <summary>
    /// Reads terminology hits; an optional "; columns:" header sets which field holds each value,
    /// and without it the fields are source, target, note, score, with no properties.
    /// </summary>
    public void readTerminologyResults(System.Collections.Generic.IList<ISearchResult> results, Stream io, RestDatabaseTerminologyProvider provider, ILogger _logger) {
      StreamReader sr = new StreamReader(io);
      // Read line by line the remote result and construct the SearchResult table
      string line;
      // offp starts at -1 so that, when no properties column is declared, no properties are read.
      int offs=0, // Offset index for source meaning
	  offt=1, offn=2, offc=3, offp=-1; // Initialize with basic numerotation in case no header comment
      while ((line = sr.ReadLine()) != null) {
        _logger.log("http-response", "GET: " + line);
        if (line.StartsWith("!")) throw new Exception(DatabaseProviderConfig.PLUGIN_SHORT_NAME + ": " + line.Substring(2));
        if (line.StartsWith(";")) { // Warning from server, or interesting columns
          if (line.ToUpper().Contains("WARN")) _logger.log("http", line.Substring(1));
          if (line.StartsWith("; columns:")) {
            line = line.Substring(line.IndexOf(":")).Trim();
            string[] cols = line.Split(',');
            for (int i = 0 ; i < cols.Length ; i++) {
              // The tests run in order, so a column name is assigned to the first role it matches:
              // source by the src/source pattern, then "tra", "score", "note" and "props"; e.g.
              // "src,tra,note,score,props" gives 0,1,2,3,4.
              if (Regex.IsMatch(cols[i], "s(ou)?rc", RegexOptions.IgnoreCase)) { offs = i;
                _logger.log("http-parse", "Column source is index " + offs);
              } else if (cols[i].Contains("tra")) { offt = i;
                _logger.log("http-parse", "Column target is index " + offt);
              } else if (cols[i].Contains("score")) { offc = i;
                _logger.log("http-parse", "Column score is index " + offc);
              } else if (cols[i].Contains("note")) { offn = i;
                _logger.log("http-parse", "Column note is index " + offn);
              } else if (cols[i].Contains("props")) { offp = i;
                _logger.log("http-parse", "Column properties is index " + offp);
              }
            }
          }
          continue;
        }
        string[] cur = line.Split('|');
        // The properties field is left escaped because readProperties unescapes each key and value
        // itself after splitting, and unescaping first would let encoded '&' or '=' split the
        // pairs wrongly.
        for (int i = 0 ; i < cur.Length ; i++) if (i != offp) cur[i] = Uri.UnescapeDataString(cur[i]);
        CiTable<string> properties = new CiTable<string>();
        // Properties are read only when offp is positive.
        if (offp > 0) readProperties(cur[offp], properties, "", _logger);
        results.Add(provider.CreateSearchResult(
          cur[offs], cur[offt],
          cur[offn],
          (int)(100 * float.Parse(cur[offc], CultureInfo.InvariantCulture)),
          properties
        ));
      }
      sr.Close();
    }

    // Read a queried descriptor at session's origin.
    // Update options URL_FIND & URL_SAVE
    public void readInfo(Stream io, RestDatabaseTranslationOptions options, string baseUrl, ref string structUrl, ILogger _logger) {
      // Any line may carry one of the markers struct-url, find-url or save-url; the text after the
      // marker (12 or 10 characters long, space included) is appended to baseUrl. A line starting
      // with '!' is an error only when it holds none of the markers.
      using (StreamReader sr = new StreamReader(io)) {
        string line;
        while ((line = sr.ReadLine()) != null) {
          _logger.log("http-response", line);
          int i;
          if ((i = line.IndexOf("struct-url: ")) >= 0)
            structUrl = baseUrl + line.Substring(i + 12);
          else if ((i = line.IndexOf("find-url: ")) >= 0)
                  options.URL_FIND = baseUrl + line.Substring(i + 10);
              else if ((i = line.IndexOf("save-url: ")) >= 0)
                      options.URL_SAVE = baseUrl + line.Substring(i + 10);
            else if (line.StartsWith("!")) {
                // A "does not exist" error gets the host name added, so the user can see which
                // server was asked.
                if (line.Contains("does not exist"))
                  throw new Exception(line.Substring(2) + "\nPlease check that you targetted server " + options.HostName);
                throw new Exception(line.Substring(2));
            }
        }
      }
    }
    /// <summary>
    /// Parses lines of the form "name type value", e.g. "srcLang opt en", into receiver; an option
    /// becomes an entry, a prop goes into the shared propsStore table, and only the props column is
    /// recorded.
    /// </summary>
    public void readStructure(Stream io, CiTable<object> receiver, ILogger logger) {
      StreamReader sr = new StreamReader(io);
      string line;
      while ((line = sr.ReadLine()) != null) {
        logger.log("http-response", line);
        Match conf = RE_STRUCTURE.Match(line);
        if (conf.Success) {
          string name = conf.Groups[1].Value, type = conf.Groups[2].Value, val = conf.Groups[3].Value;
          logger.log("http-parse", $"Analyse: type = {type}, name = {name}, val = {val}");
          if (type.Equals("opt")) { // Set up a table's option, ex. "useLangs" or "srcLang" or "trgLang"
            // Any name ending in "lang", in any case, is rebuilt as its first three characters
            // plus "Lang", e.g. "SRCLANG" becomes "SRCLang" and "srclang" becomes "srcLang".
            if (name.EndsWith("lang", StringComparison.CurrentCultureIgnoreCase)) // Fix incorrect capitalization
              name = name.Substring(0, 3) + "Lang";
            receiver[name] = val; // String or boolean => implicit conversion possible
            logger.log("config", "Table option " + name + " = " + val);
          }
          else if (type.Equals("prop")) {
            // The property store is created on the first prop line and then filled in place by the
            // lines after it.
            if (receiver["propsStore"] == null)
              receiver["propsStore"] = new CiTable<string>();
            ((CiTable<string>)receiver["propsStore"])[name] = val;
            logger.log("config", "Property store " + name + " => " + val);
			  }
          else if (type.Equals("col")) if (name.Equals("props", StringComparison.CurrentCultureIgnoreCase)) receiver["column-props"] = val;
        }
      }
      sr.Close();
    }
    #endregion IResultsFormat interface
  }

  /// <summary>
  /// Base for XML result formats: readResults walks the nodes and sends each to an abstract
  /// handler, and subclasses build results from the state they collect between calls.
  /// </summary>
  abstract class XmlFormat : IResultsFormat {
    #region XML expectations
    public abstract string NamespaceUri { get; }
    public abstract string StarterElement { get; }
    #endregion XML expectations

    #region IResultsFormat implementation
    public abstract string Extension { get; }
    public string AddedParameters(bool inherit, bool useLangs) => "";

    public void readResults(SearchResults results, string prefixProperties, Stream io, Segment searchSegment, DateTime queryStart,
      RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      // A null XmlResolver stops the reader from fetching external DTDs or entities named in the
      // response.
      using (XmlTextReader reader = new XmlTextReader(io) { XmlResolver = null })
        while (reader.Read()) {
          _logger.log("http-response", $"Read xml: {reader.NodeType} {reader.Name}");
          switch (reader.NodeType) {
            case XmlNodeType.Element: StartElement(reader, ld, _logger); break;
            case XmlNodeType.EndElement: EndTranslationElement(reader, results, searchSegment, ld, _logger); break;
            case XmlNodeType.Text: OnText(reader, prefixProperties, ld, _logger); break;
            case XmlNodeType.Comment: OnComment(reader, prefixProperties, ld, _logger); break;
          }
          // The same limits as in the line format are checked after every node, so parsing can
          // stop in the middle of a document once enough results are in.
          if (ld.config.IsTooLate(queryStart, ld.HostName) || results.Count >= ld.config.Limit("maxResultsCount", ld.HostName))
            break; // We have all results
        }
    }
    public void readTerminologyResults(IList<ISearchResult> results, Stream io, RestDatabaseTerminologyProvider provider, ILogger _logger) {
    }
    #endregion IResultsFormat interface

    #region Element readers
    public abstract void StartElement(XmlTextReader reader, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger);
    public abstract void EndTranslationElement(XmlTextReader reader, SearchResults results, Segment searchSegment,
      RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger);
    public abstract void OnText(XmlTextReader reader, string prefixProperties, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger);
    public abstract void OnComment(XmlTextReader reader, string prefixProperties, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger);
    #endregion Element readers
  }

  // Response in some envelope, e.g. Atom (RSS deprecated envelope is not supported)
  internal class EnvelopeXmlFormat : XmlFormat, IResponseFormat {
    /// <summary>
    /// Set by the constructor or by a contents element; it stays null when the named format is not
    /// XML, and then nothing is forwarded.
    /// </summary>
    XmlFormat internalFormat = null; // Internal format, can be changed anytime in the response
    /// <summary>
    /// Once true, this flag stays true for this instance, and from then on every node is forwarded
    /// to the inner format.
    /// </summary>
    bool isInContent = false;
    public EnvelopeXmlFormat() { }
    public EnvelopeXmlFormat(XmlFormat subfmt) => internalFormat = subfmt;

    public override string Extension => "xml";
    public override string StarterElement => "response";
    public override string NamespaceUri => "http://www.toolmaker.example/cyclotis";

    /// <summary>
    /// Looks for envelope elements before forwarding; the element that starts the inner content is
    /// forwarded as well, so the inner format sees its own root element.
    /// </summary>
    public override void StartElement(XmlTextReader reader, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      if (reader.LocalName.Equals("contents")) {
        string fmt = reader.GetAttribute("format"); // Type of the internal format
        _logger.log("http-parse", "Identified http envelope for type " + fmt);
        // The "as" cast gives null for non-XML formats such as line or JSON, and then the content
        // section never starts.
        if (fmt != null)
          internalFormat = ResultsFormatFactory.ByName(fmt, null) as XmlFormat;
      } // Dynamically changes the internal format
      else if (reader.LocalName.Equals("saas-queries")) {
        // A missing or non-numeric remaining attribute is ignored.
        try { ld.AlertRemaining(Int32.Parse(reader.GetAttribute("remaining"))); } catch { }
      } else if (internalFormat != null && !isInContent) {
        // Content starts at the first element in the inner format's namespace, or failing that at
        // an element named like the inner root, e.g. "tmx" for TMX.
        if (reader.NamespaceURI.Equals(internalFormat.NamespaceUri))
          isInContent = true; // False if subsequent xml contents (not supported)
        else if (reader.LocalName.Equals(internalFormat.StarterElement))
          isInContent = true; // can be changed by another 'contents' (the envelope is certified format-agnostic)
        if (isInContent) _logger.log("http-parse", $"Entered in contents via markup {reader.Name}, namespace uri = {reader.NamespaceURI}");
      }
      if (isInContent) internalFormat.StartElement(reader, ld, _logger);
    }

    public override void EndTranslationElement(XmlTextReader reader, SearchResults results, Segment searchSegment,
      RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      if (isInContent) internalFormat.EndTranslationElement(reader, results, searchSegment, ld, _logger);
    }
    public override void OnText(XmlTextReader reader, string prefixProperties, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      if (isInContent) internalFormat.OnText(reader, prefixProperties, ld, _logger);
    }
    public override void OnComment(XmlTextReader reader, string prefixProperties, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      if (isInContent) internalFormat.OnComment(reader, prefixProperties, ld, _logger);
    }
    #region IResponseFormat interface
    /// <summary>
    /// Name of the last element opened; the text nodes that follow are sorted by it, and it is kept
    /// until the next element opens.
    /// </summary>
    string markupName;
    public void readInfo(Stream io, RestDatabaseTranslationOptions options, string baseUrl, ref string structUrl, ILogger _logger) {
      XmlTextReader reader = new XmlTextReader(io) { XmlResolver = null };
      using (reader)
        while (reader.Read()) {
          _logger.log("http-response", $"Read xml: {reader.NodeType} {reader.Name}");
          switch (reader.NodeType) {
            case XmlNodeType.Element:
              markupName = reader.LocalName; break;
            case XmlNodeType.Text: 
              string finalUrl;
              switch (markupName) {
                // Each URL is baseUrl plus the text of the element, e.g. a find element holding
                // "/search" makes URL_FIND baseUrl + "/search".
                case "struct": _logger.log("http-parse", $"Set struct URL to {finalUrl = baseUrl + reader.Value}"); structUrl = finalUrl; break;
                case "find": _logger.log("http-parse", $"Set find URL to {finalUrl = baseUrl + reader.Value}"); options.URL_FIND = finalUrl; break;
                case "save": _logger.log("http-parse", $"Set save URL to {finalUrl = baseUrl + reader.Value}"); options.URL_SAVE = finalUrl; break;
                case "error":
                  string msg = reader.Value;
                  _logger.log("http-parse", "Received message: " + msg);
                  // As in the line format, a "does not exist" message gets the host name added
                  // before it is thrown.
                  if (msg.Contains("does not exist"))
                    throw new Exception(msg + "\nPlease check that you targetted server " + options.HostName);
                  throw new Exception(msg);
              }
              break;
          }
        }
    }
    public void readStructure(Stream io, CiTable<object> receiver, ILogger logger) {
      XmlTextReader reader = new XmlTextReader(io) { XmlResolver = null };
      using (reader)
        while (reader.Read()) {
          logger.log("http-response", $"Read xml: {reader.NodeType} {reader.Name}");
          if (reader.NodeType == XmlNodeType.Element) {
            // Only the column named "props" is recorded, and its type attribute is stored under
            // "column-props".
            if (reader.LocalName.Equals("col")) if ("props".Equals(reader.GetAttribute("name"))) receiver["column-props"] = reader.GetAttribute("type");
            if (reader.LocalName.Equals("option")) {
              string name = reader.GetAttribute("name");
              if (name.EndsWith("lang", StringComparison.CurrentCultureIgnoreCase)) // Fix incorrect capitalization
                name = name.Substring(0, 3) + "Lang";
              // An option takes its element text as its value; an empty element gets an empty
              // CiTable<string> instead of null, so every option seen ends up with an entry.
              receiver[name] = reader.IsEmptyElement ? null : reader.ReadString();
              if (receiver[name] == null) receiver[name] = new CiTable<string>();
            }
            if (reader.LocalName.Equals("property")) {
              // The property store is created on the first property element and filled by the ones
              // after it.
              if (receiver["propsStore"] == null)
                receiver["propsStore"] = new CiTable<string>();
              ((CiTable<string>)receiver["propsStore"])[reader.GetAttribute("name")] = reader.GetAttribute("value");
              logger.log("config", "Property store " + reader.GetAttribute("name") + " => " + reader.GetAttribute("value"));
            }
          }
        }
    }
    #endregion IResponseFormat interface
  }

  // TMX format, with it various flavor extensions
  internal class TmxFormat : XmlFormat {
    /// <summary>
    /// lang is the routing key for text nodes: a language code sends text to source or target, and
    /// "prop:" plus a type sends it to attributes.
    /// </summary>
    string lang        = "";   // Current language element, <tuv..."
    string source      = "";   // Source text to be stored, derives from the <seg> element of the source language.
    string target      = "";   // Target text
    CiTable<string> attributes = new CiTable<string>(); // <prop> from the various languages
    string author      = "";       // Creator, from <tu>
    string changer     = null;      // Author of last change, from <tu>
    /// <summary>
    /// Both dates start at tick zero and are reset to it after each tu; parseDate can make them
    /// null.
    /// </summary>
    DateTime? creationDate = new DateTime(0);      // Creation date, <tu>
    DateTime? changeDate   = new DateTime(0);      // Date of last change, <tu>
    int    score         = 100;  // Fuzzy score retained
    string context       = "";

    public override string Extension => "tmx";
    public override string StarterElement => "tmx";
    public override string NamespaceUri => "http://www.lisa.org/tmx14";

    #region XML format implementation
    /// <summary>
    /// A tu element loads creator, changer and both dates; a tuv element sets the language for the
    /// seg text that follows; a prop element points the next text at the attributes table.
    /// </summary>
    public override void StartElement(XmlTextReader reader, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      if (reader.LocalName.Equals("tu")) { // The tmx item has changed
        attributes["Tu.Author"] = author = reader.GetAttribute("creationid");
        creationDate = parseDate(reader.GetAttribute("creationdate"));
        attributes["Tu.Changer"] = changer = reader.GetAttribute("changeid");
        changeDate = parseDate(reader.GetAttribute("changedate"));
      }
      if (reader.LocalName.Equals("tuv")) { // New language descriptor
        lang = reader.GetAttribute("xml:lang");
        // With no xml:lang, the target language is assumed while target is empty, but source wins
        // while source is empty too, so the first unnamed tuv is read as source and the second as
        // target.
        if (lang == null || lang.Length == 0) {
          if (target.Length == 0) lang = ld.TargetLanguage.TwoLetterISOLanguageName.ToLower();
          if (source.Length == 0) lang = ld.SourceLanguage.TwoLetterISOLanguageName.ToLower();
        }
      }
      if (reader.LocalName.Equals("prop")) lang = "prop:" + reader.GetAttribute("type");
    }

    /// <summary>
    /// Tries a general date parse, then the compact TMX form with 'T' and 'Z' literals; a null or
    /// unreadable value returns null instead of throwing.
    /// </summary>
    static DateTime? parseDate(string text) {
      try {
        return DateTime.Parse(text);
      } catch {
        try {
          return DateTime.ParseExact(text, "yyyyMMdd'T'HHmmss'Z'", null);
        } catch { return null; }
      }
    }

    /// <summary>
    /// When a tu closes and source or target holds text, the entry becomes one result and every
    /// per-entry field is reset, so values from one tu cannot leak into the next.
    /// </summary>
    public override void EndTranslationElement(XmlTextReader reader, SearchResults results, Segment searchSegment,
      RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      if (reader.LocalName.Equals("tu"))
        if (!source.Equals("") || !target.Equals("")) { // Something found
          results.Add(ld.CreateSearchResult(searchSegment, score, source, target,
            creationDate == null ? new DateTime(0L) : creationDate.Value, author, changeDate, changer,
            attributes, context));
          attributes.Clear();
          context = source = target = lang = ""; creationDate = changeDate = new DateTime(0); score = 100;
        }
    }
    public override void OnText(XmlTextReader reader, string prefixProperties, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      // Languages are matched by their two-letter ISO name, ignoring case, so a tuv must carry
      // that same code for its text to land in source or target.
      if (lang.ToLower() == ld.SourceLanguage.TwoLetterISOLanguageName.ToLower()) source = reader.Value;
      if (lang.ToLower() == ld.TargetLanguage.TwoLetterISOLanguageName.ToLower()) target = reader.Value;
      // Every prop is stored under the prefix plus its type; the score and memory-name props below
      // are also written into their own fields.
      if (lang.StartsWith("prop:")) attributes[prefixProperties+lang.Substring(5)] = reader.Value; // Attribute from language file/template
      if (lang.Equals("prop:Cyclotis:score"))
        try { score = (int)(100.0*Single.Parse(reader.Value, CultureInfo.InvariantCulture)); } catch { }
      if (lang.Equals("prop:Cyclotis:mem_name")) attributes["Row.Table"] = reader.Value;
    }

    /// <summary>
    /// Comments carry server notices: any comment with "warn" in any case is logged, and a
    /// remaining-quota count is passed to ld.AlertRemaining.
    /// </summary>
    public override void OnComment(XmlTextReader reader, string prefixProperties, RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger) {
      string val = reader.Value; // Comment content is additional info from server (locked, warning, etc.)
      if (val.ToUpper().Contains("WARN")) _logger.log("http", val);
      if (val.Contains("remaining")) { // Honor maximum use of the service
        // The search for digits starts at the word "remaining", so numbers before it are ignored,
        // e.g. "3 warnings, remaining 40" gives 40, not 3.
        Match warn = Regex.Match(val.Substring(val.IndexOf("remaining")), @"(\d+)");
        if (warn.Success) ld.AlertRemaining(Int32.Parse(warn.Groups[1].Value));
      }
    }
    #endregion XML format implementation
  }
}
