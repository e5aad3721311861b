/*
 * Base for XML reply parsers. readResults pulls nodes from an XmlTextReader and turns element
 * starts, element ends, text and comments into calls to the four abstract handlers. It stops on
 * the time or result-count limit. Subclasses also declare the namespace and starter element an
 * envelope uses to detect their content, and the extension.
 */
namespace StudioPlugin.TranslationProvider.Database.Rest
{
    using System;
    using System.IO;
    using System.Xml;


    /// <summary>
    /// Subclasses hold their parsing state in fields between handler calls, so one instance parses
    /// one stream.
    /// </summary>
    abstract class XmlFormat : IResultsFormat
    {
        #region abstract interface notation
        public abstract String NamespaceUri { get; }
        public abstract String StarterElement { get; }
        public abstract String Extension    { get; }

        public abstract void StartElement(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger);
        public abstract void EndElement(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger);
        public abstract void OnText(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger);
        public abstract void OnComment(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger);
        #endregion


        /// <summary>
        /// XML formats add nothing to the query string, unlike LineFormat's column list.
        /// </summary>
        public String AddedParameters(Boolean inherit, Boolean useLangs)
        {
            return "";
        }


        #region xml stream to C# events transposition
        public void readResults(Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Stream io, Sdl.LanguagePlatform.Core.Segment searchSegment, DateTime queryStart, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            // A null XmlResolver keeps the reader from resolving any external resources referenced
            // by the reply.
            using (XmlTextReader reader = new XmlTextReader(io)
                { XmlResolver = null })
            {
                while (reader.Read())
                {
                    _logger.log("http-response", "Read xml: " + reader.NodeType + " " + reader.Name);

                    // Other node types, such as whitespace, CDATA and processing instructions, are
                    // logged but reach no handler.
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element       : StartElement(reader, results, prefixProperties, searchSegment, ld, _logger); break;
                    	case XmlNodeType.EndElement    : EndElement  (reader, results, prefixProperties, searchSegment, ld, _logger); break;
                    	case XmlNodeType.Text          : OnText      (reader, results, prefixProperties, searchSegment, ld, _logger); break;
                    	case XmlNodeType.Comment       : OnComment   (reader, results, prefixProperties, searchSegment, ld, _logger); break;
                    }

                    // Checked after every node, so parsing may stop in the middle of an element.
                    // Results already added are kept.
                    if (ld.config.IsTooLate(queryStart, ld.HostName) || results.Count >= ld.config.Limit("maxResultsCount", ld.HostName))
                        break; // the while loop
                }
            }
        }
        #endregion
    }
}
