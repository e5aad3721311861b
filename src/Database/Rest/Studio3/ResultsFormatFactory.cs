/*
 * Chooses a reply parser from a content-type string by substring tests, returning a fresh instance
 * each time. An HTML reply is never parsed: its stream is read and turned into an exception
 * carrying the page's message. Any other unrecognised type also throws.
 */
namespace StudioPlugin.TranslationProvider.Database.Rest
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;


    internal class ResultsFormatFactory
    {
        public static IResultsFormat ByName(String contentType, Stream io)
        {
            // The order of the tests matters. "etmx" contains "tmx", so the TMX test excludes it.
            // "etmx" is tested before the generic "xml" so that the envelope is built with a
            // TmxFormat inside. For example, "application/xml" yields an envelope with no inner
            // format yet.
            if (contentType.Contains("plain") || contentType.Contains("line"))
                return new LineFormat();
            if (contentType.Contains("tmx") && !contentType.Contains("etmx"))
                return new TmxFormat();
            if (contentType.Contains("etmx"))
                return new EnvelopeXmlFormat(new TmxFormat());
            if (contentType.Contains("xml"))
                return new EnvelopeXmlFormat();
            if (contentType.Contains("json"))
                return new JsonFormat();


            // Only this branch reads io. Callers that pass null, as EnvelopeXmlFormat does, rely
            // on the type not containing "html".
            if (contentType.Contains("html"))
            {
                StreamReader sr = new StreamReader(io);
                String all = sr.ReadToEnd();

                // The text of a content div is preferred, then the page title, then the whole
                // body. Inner tags are stripped with a lazy "<.+?>" replace before throwing.
                Match m = System.Text.RegularExpressions.Regex.Match(all, "<div  id=\"content\">\\n*(.+)\\n*</div>", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    String text = m.Groups[1].Value;
                    text = System.Text.RegularExpressions.Regex.Replace(text, "<.+?>", "");
                    throw new Exception(text);
                }

                m = System.Text.RegularExpressions.Regex.Match(all, "<title>\\n*(.+)\\n*</title>", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    String text = m.Groups[1].Value;
                    text = System.Text.RegularExpressions.Regex.Replace(text, "<.+?>", "");
                    throw new Exception(text);
                }

                throw new Exception(all);
            }

            // And crash loudly when a suitable format isn't found.
            throw new Exception("Unsupported response format: " + contentType);
        }
    }
}
