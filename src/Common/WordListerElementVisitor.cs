/*
 * Feeds words from a segment's text into a PrefixTree and ignores every other element kind. Text
 * is split into parts at separators. For each accepted word, the part from that word to its end is
 * added, so the trie stores the word and a followers tree also keeps what comes after it. With
 * default settings "big red car, blue" adds "big red car", "red car", "car" and "blue".
 */
using System;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;
using Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using System.Linq;

namespace StudioPlugin.TranslationProvider.Common
{
    class WordListerElementVisitor:ISegmentElementVisitor
    {
        PrefixTree foundWords;
        ILogger logger;
        public WordListerElementVisitor(PrefixTree tree, ILogger logger)
        {
            this.foundWords = tree;
            this.logger = logger;
        }

        public void VisitText(Text text)
        {
            string[] parts = TranslationProviderAutoSuggest.INSTANCE.separators.Split(text.ToString());
            foreach (string p in parts)
            {
                logger.log("autosuggest-parts","Part of segment: \"" + p + "\"");
                System.Text.RegularExpressions.MatchCollection ms = TranslationProviderAutoSuggest.INSTANCE.wordRe.Matches(p);
                bool firstWord = true;
                foreach (System.Text.RegularExpressions.Match m in ms) if ( firstWord ||  m.Length >= TranslationProviderAutoSuggest.INSTANCE.minWordSize) // ignore short words except first one of each part
                {
                    logger.log("autosuggest-words","Word \"" + m.Groups[0].Value + "\" followed by \"" + p.Substring(m.Index+m.Groups[0].Value.Length) + "\"");
                    // Passing the rest of the part, not just the word, lets PrefixTree stop at the
                    // word end while PrefixTreeWithFollowers keeps the remainder as a follower.
                    foundWords.Add(p.Substring(m.Index));
                    firstWord = false;
                }
            }
        }
        public void VisitDateTimeToken(DateTimeToken token) { }
        public void VisitMeasureToken(MeasureToken token) { }
        public void VisitNumberToken(NumberToken token) { }
        public void VisitSimpleToken(SimpleToken token) { }
        public void VisitTag(Tag tag) { }
        public void VisitTagToken(TagToken token) { }

    }
}
