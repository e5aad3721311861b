/*
 * Reads an XML reply from the translation-memory server. The reply can carry three kinds of data:
 * service URLs, a table structure, or search results wrapped in an envelope. For results, it
 * watches the element stream until it sees the inner format's namespace or starter element, and
 * from then on hands every event to that inner XmlFormat. The inner format comes from the
 * constructor or from a "format" attribute on a contents element. readInfo and readStructure parse
 * their own streams on their own and share no state with the results path.
 */
namespace StudioPlugin.TranslationProvider.Database.Rest
{
    using System;
    using System.IO;
    using System.Xml;


    class EnvelopeXmlFormat : XmlFormat, IResponseFormat, IResultsFormat
    {
        /// <summary>
        /// Local name of the last element read by readInfo. Text nodes are dispatched on it, so
        /// each text value goes to the element that directly encloses it. It is a field, so its
        /// value carries over between readInfo calls on the same instance.
        /// </summary>
        private String markupName;

        // possible values enumerated by ResultsFormatFactory
        private XmlFormat internalFormat = null;
        /// <summary>
        /// Once set, this is never cleared. Every later event in the same instance is forwarded to
        /// the inner format, including the element that triggered entry.
        /// </summary>
        private Boolean isInContent = false;



        public EnvelopeXmlFormat() { }

        /// <summary>
        /// Used when the inner format is known from the content type, such as TmxFormat for an
        /// "etmx" reply. In that case no contents element is needed to choose it.
        /// </summary>
        public EnvelopeXmlFormat(XmlFormat subfmt)
        {
            internalFormat = subfmt;
        }


        public override String Extension => "xml";
        public override String StarterElement => "response";
        public override String NamespaceUri => "http://www.evraria-lab.org/cyclotis";


        #region XmlFormat interface methods
        /// <summary>
        /// Examines each opening element before any content is entered, then forwards the element
        /// itself once content has been entered.
        /// </summary>
        public override void StartElement(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            if (reader.LocalName.Equals("contents"))
            {
                String type = reader.GetAttribute("format");
                _logger.log("http-parse", "Identified http envelope for type " + type);

                // ResultsFormatFactory.ByName is called with a null stream, and its result is cast
                // with "as". A format that does not derive from XmlFormat, such as LineFormat,
                // yields null here, and then content is never entered.
                if (type != null)
                    internalFormat = ResultsFormatFactory.ByName(type, null) as XmlFormat;
            }
            else if (reader.LocalName.Equals("saas-queries")) // a Cyclotis' TM server can say how much queries the user can still process
            {
                // A missing or non-numeric "remaining" attribute makes Int32.Parse throw. The
                // empty catch swallows that, so the count is simply not reported.
                try
                {
                    ld.AlertRemaining(Int32.Parse(reader.GetAttribute("remaining")));
                }
                catch { }
            }
            else if (internalFormat != null && !isInContent)
            {
                // Content is entered on the first element in the inner format's namespace, or else
                // on the first whose local name is its starter element. For TmxFormat that is a
                // "tmx" element, even one without a namespace.
                if (reader.NamespaceURI.Equals(internalFormat.NamespaceUri))
                    isInContent = true;

                else if (reader.LocalName.Equals(internalFormat.StarterElement))
                    isInContent = true;

                if (isInContent)
                    _logger.log("http-parse", "Entered in contents via markup " + reader.Name + ", namespace uri = " + reader.NamespaceURI);
            }


            // This runs after the checks above, so the element that switched isInContent on also
            // reaches the inner format's StartElement.
            if (isInContent)
                internalFormat.StartElement(reader, results, prefixProperties, searchSegment, ld, _logger);
        }


        public override void EndElement(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            if (isInContent)
                internalFormat.EndElement(reader, results, prefixProperties, searchSegment, ld, _logger);
        }


        public override void OnText(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            if (isInContent)
                internalFormat.OnText(reader, results, prefixProperties, searchSegment, ld, _logger);
        }


        public override void OnComment(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            if (isInContent)
                internalFormat.OnComment(reader, results, prefixProperties, searchSegment, ld, _logger);
        }
        #endregion


        #region IResponseFormat interface methods
        public void readInfo(Stream io, RestDatabaseTranslationOptions options, String baseUrl, ref String structUrl, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            using (XmlTextReader reader = new XmlTextReader(io)
                { XmlResolver = null })
            {
                while (reader.Read())
                {
                    _logger.log("http-response", "Read xml: " + reader.NodeType + " " + reader.Name);

                    // Only element nodes update markupName. Text after a closing tag is therefore
                    // still matched against the last opened element.
                    if (reader.NodeType == XmlNodeType.Element)
                        markupName = reader.LocalName;


                    if (reader.NodeType == XmlNodeType.Text)
                        switch (markupName)
                        {
                            case "struct":

                                _logger.log("http-parse", "Set struct URL to " + (structUrl = baseUrl + reader.Value));
                                break;

                            case "find":

                                _logger.log("http-parse", "Set find URL to " + (options.URL_FIND = baseUrl + reader.Value));
                                break;

                            case "save":

                                _logger.log("http-parse", "Set save URL to " + (options.URL_SAVE = baseUrl + reader.Value));
                                break;


                            // Any error text stops parsing with an exception. URLs read before it
                            // have already been stored.
                            case "error":

                                String text = reader.Value;
                                _logger.log("http-parse", "Received message: " + text);

                                // A message about something that does not exist gets a hint naming
                                // options.HostName appended.
                                if (text.Contains("does not exist"))
                                    throw new Exception(text + "\nPlease check that you targetted server " + options.HostName);

                                throw new Exception(text);
                        }
                }
            }
        }


        /// <summary>
        /// Copies the table description into receiver. It stores the props column type under
        /// "column-props", each option under its name, and each property into a CiTable under
        /// "propsStore".
        /// </summary>
        public void readStructure(Stream io, StudioPlugin.TranslationProvider.Common.CiTable<object> receiver, StudioPlugin.TranslationProvider.Common.ILogger logger)
        {
            using (XmlTextReader reader = new XmlTextReader(io)
                { XmlResolver = null })
            {
                while (reader.Read())
                {
                    logger.log("http-response", "Read xml: " + reader.NodeType + " " + reader.Name);

                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Only a col element whose name attribute is exactly "props" is recorded.
                        // Other columns are ignored.
                        if (reader.LocalName.Equals("col"))
                            if ("props".Equals(reader.GetAttribute("name")))
                                receiver["column-props"] = reader.GetAttribute("type");

                        if (reader.LocalName.Equals("option"))
                        {
                            String name = reader.GetAttribute("name");
                            // An option name ending in "lang" (case ignored) is cut to its first
                            // three letters plus "Lang". For example, "srclang" becomes "srcLang",
                            // so both reply formats produce the same key.
                            if (name.EndsWith("lang", StringComparison.CurrentCultureIgnoreCase))
                                name = name.Substring(0, 3) + "Lang";

                            // An empty option element ends up holding a new, empty CiTable<String>
                            // rather than null or a string.
                            receiver[name] = reader.IsEmptyElement ? null : reader.ReadString();
                            if (receiver[name] == null)
                                receiver[name] = new StudioPlugin.TranslationProvider.Common.CiTable<String>();
                        }

                        // The "propsStore" table is created on the first property element and
                        // reused for later ones. A repeated name overwrites the earlier value.
                        if (reader.LocalName.Equals("property"))
                        {
                            if (receiver["propsStore"] == null)
                                receiver["propsStore"] = new StudioPlugin.TranslationProvider.Common.CiTable<String>();

                            (receiver["propsStore"] as StudioPlugin.TranslationProvider.Common.CiTable<String>)[reader.GetAttribute("name")] = reader.GetAttribute("value");
                            logger.log("config", "Property store " + reader.GetAttribute("name") + " => " + reader.GetAttribute("value"));
                        }
                    }
                }
            }
        }
        #endregion
    }
}
