/*
 * Turns the TMX element events forwarded by XmlFormat.readResults into search results. Fields
 * collect the current unit's languages, texts, dates, authors, score and properties. StartElement
 * and OnText fill them, and EndElement of a tu emits one result and resets them. The lang field
 * holds the current state: a language code inside a tuv, or "prop:" plus the type inside a prop.
 * OnText uses it to decide where each text goes. An instance therefore keeps state between events
 * and is meant for one results stream.
 */
namespace StudioPlugin.TranslationProvider.Database.Rest
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Xml;

    using StudioPlugin.TranslationProvider.Common; // for CiTable<...>


    class TmxFormat : XmlFormat
    {
        /// <summary>
        /// lang doubles as a marker: a two-letter code selects source or target text, and a "prop:"
        /// prefix selects a property.
        /// </summary>
        private String lang = "", source = "", target = "";
        CiTable<String> attributes = new CiTable<String>();
        private String author = "", changer = null;
        /// <summary>
        /// Dates start at DateTime(0) and become null when the TMX value cannot be parsed.
        /// </summary>
        private DateTime? creationDate = new DateTime(0), changeDate = new DateTime(0);
        private int score = 100;
        private String context = "";


        public override String Extension
        {
            get { return "tmx"; }
        }

        public override String StarterElement
        {
            get { return "tmx"; }
        }

        public override String NamespaceUri
        {
            get { return "http://www.lisa.org/tmx14"; }
        }



        public override void StartElement(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            // Author and changer are written both to the fields passed as arguments and to
            // attributes, as "Tu.Author" and "Tu.Changer".
            if (reader.LocalName.Equals("tu"))
            {
                this.author = attributes["Tu.Author"] = reader.GetAttribute("creationid");
                creationDate = parseDate(reader.GetAttribute("creationdate"));

                this.changer = attributes["Tu.Changer"] = reader.GetAttribute("changeid");
                changeDate = parseDate(reader.GetAttribute("changedate"));
            }

            if (reader.LocalName.Equals("tuv"))
            {
                lang = reader.GetAttribute("xml:lang");

                // A tuv without xml:lang is assigned by position. While source is empty, the
                // source code wins, because it is tested last. Once source has text and target is
                // still empty, the target code is used. So two unlabelled tuvs map to source and
                // then target.
                if (lang == null || lang.Length == 0)
                {
                    if (target.Length == 0)
                        lang = ld.TargetLanguage.TwoLetterISOLanguageName.ToLower();

                    if (source.Length == 0)
                        lang = ld.SourceLanguage.TwoLetterISOLanguageName.ToLower();
                }
            }

            // The text inside a prop is routed by OnText to attributes under the prop's type.
            if (reader.LocalName.Equals("prop"))
                lang = "prop:" + reader.GetAttribute("type");
        }


        /// <summary>
        /// Tries standard parsing first, then the compact form with a literal T and Z. Null or
        /// unparsable text throws in both attempts and gives null.
        /// </summary>
        private static DateTime? parseDate(String text)
        {
            try
            {
                return DateTime.Parse(text);
            }
            catch
            {
                try
                {
                    // A Cyclotis-specific format, since TMX 1.4b is silent about it
                    return DateTime.ParseExact(text, "yyyyMMdd'T'HHmmss'Z'", null);
                }
                catch
                {
                    return null;
                }
            }
        }


        public override void EndElement(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            // A tu missing either text adds no result and resets nothing, so its values carry over
            // to the next tu.
            if (reader.LocalName.Equals("tu") && (!source.Equals("")
                && !target.Equals("")))
            {
                results.Add(ld.CreateSearchResult(searchSegment, score, source, target, creationDate == null ? new DateTime(0) : creationDate.Value, author, changeDate, changer, attributes, context));
                attributes.Clear();
                // After a result is added, texts, lang, dates and score are reset for the next
                // unit. author and changer are left as they are and are overwritten by the next
                // tu's attributes.
                context = lang = target = source = "";
                creationDate = changeDate = new DateTime(0);
                score = 100;
            }

        }

        public override void OnText(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            // Text counts as source or target only when lang equals that language's two-letter
            // code, case ignored.
            if (lang.ToLower() == ld.SourceLanguage.TwoLetterISOLanguageName.ToLower())
                source = reader.Value;

            if (lang.ToLower() == ld.TargetLanguage.TwoLetterISOLanguageName.ToLower())
                target = reader.Value;

            // Preserve all properties - they'll be in the result
            if (lang.StartsWith("prop:"))
                attributes[prefixProperties + lang.Substring(5)] = reader.Value;

            // Besides being stored as a property, the score prop replaces the unit score. For
            // example, "0.85" gives 85, and an unparsable value keeps the current score.
            if (lang.Equals("prop:Cyclotis:score"))
            {
                try
                {
                    score = (int)(100.0 * Single.Parse(reader.Value, CultureInfo.InvariantCulture));
                }
                catch { }
            }
            // The memory name is also stored as "Row.Table", the same key LineFormat fills from
            // its table field.
            if (lang.Equals("prop:Cyclotis:mem_name"))
                attributes["Row.Table"] = reader.Value;
        }

        public override void OnComment(XmlTextReader reader, Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Sdl.LanguagePlatform.Core.Segment searchSegment, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            String value = reader.Value;

            if (value.ToUpper().Contains("WARN"))
                _logger.log("http", value);

            // Digits are searched only after the word "remaining". For example, "2 left,
            // remaining: 40" reports 40, not 2.
            if (value.Contains("remaining"))
            {
                Match m = Regex.Match(value.Substring(value.IndexOf("remaining")), @"(\d+)");

                if (m.Success)
                    ld.AlertRemaining(Int32.Parse(m.Groups[1].Value));
            }
        }
    }
}
