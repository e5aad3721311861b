/*
 * Answers translation-memory lookups for one source/target language pair by querying a Lucene
 * index through the provider's Reader. SearchSegment flattens the segment with the visitor and
 * turns each index hit into a TranslationUnit via CreateSearchResult. It then loads those units
 * into an in-memory translation memory, shared per provider name and language codes, and searches
 * that memory to get the scored matches it returns. The batch, masked, text and translation-unit
 * search methods all route through SearchSegment, and every add and update method throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.Core.Globalization;

using Lucene.Net.Search;
using Lucene.Net.Documents;
using Lucene.Net.Index;

namespace StudioPlugin.TranslationProvider.TmIndex
{
    public class TmIndexLanguageDirection : ITranslationProviderLanguageDirection
    {
        TmIndexTranslationProvider _provider;

        LanguagePair _languageDirection;

        /// <summary>
        /// A visitor to build query strings.
        /// </summary>
        TmIndexElementVisitor _visitor;

        /// <summary>
        /// The index fields holding the source text and the translation.
        /// </summary>
        private string srcField;
        private string traField;

        public TmIndexLanguageDirection(TmIndexTranslationProvider provider, LanguagePair languages)
        {
            _provider = provider;
            _languageDirection = languages;

            _visitor = new TmIndexElementVisitor();

            // Field names come from the reader per culture. When it finds none, the fixed names
            // x-src.t and x-tra.t are used, and CreateSearchResult reads documents through
            // whichever names are chosen here.
            srcField = _provider.Reader.findFieldName(_languageDirection.SourceCulture);
            if (srcField == null) srcField = "x-src.t";
            traField = _provider.Reader.findFieldName(_languageDirection.TargetCulture);
            if (traField == null) traField = "x-tra.t";
    }

        public CultureInfo SourceLanguage
        {
            get { return _languageDirection.SourceCulture; }
        }

        public CultureInfo TargetLanguage
        {
            get { return _languageDirection.TargetCulture; }
        }

        public ITranslationProvider TranslationProvider
        {
            get { return _provider; }
        }

        public bool CanReverseLanguageDirection
        {
            get { return false; }
        }

        /// <summary>
        /// Static, so all instances in the process share it. Keys join the provider name with the
        /// two-letter source and target codes, so provider "Idx" from en-US to de-DE gives
        /// "Idx-en-de". Cultures sharing a two-letter code, like en-US and en-GB, share one memory.
        /// </summary>
        public static Dictionary<string, InMemoryTranslationMemory> memories =
            new Dictionary<string, InMemoryTranslationMemory>();

        public InMemoryTranslationMemory CurrentMemory
        {
            get
            {
                // A missing key makes the indexer throw. The catch then creates a
                // source-word-based memory with date, time, number, acronym, variable and
                // measurement recognizers and stores it under the same key, so later calls succeed
                // in the try branch.
                try
                {
                    return memories[_provider.Name + "-" +
                        SourceLanguage.TwoLetterISOLanguageName + "-" +
                        TargetLanguage.TwoLetterISOLanguageName];
                }
                catch
                {
                    return memories[_provider.Name + "-" +
                        SourceLanguage.TwoLetterISOLanguageName + "-" +
                        TargetLanguage.TwoLetterISOLanguageName] =
                        new InMemoryTranslationMemory(
                        _provider.Name + "-" +
                        SourceLanguage.TwoLetterISOLanguageName + "-" +
                        TargetLanguage.TwoLetterISOLanguageName,
                        SourceLanguage,
                        TargetLanguage,
                        FuzzyIndexes.SourceWordBased,
                        BuiltinRecognizers.RecognizeDates |
                        BuiltinRecognizers.RecognizeTimes |
                        BuiltinRecognizers.RecognizeNumbers |
                        BuiltinRecognizers.RecognizeAcronyms |
                        BuiltinRecognizers.RecognizeVariables |
                        BuiltinRecognizers.RecognizeMeasurements);
                }
            }
        }

        public SearchResults SearchSegment(SearchSettings settings, Segment segment)
        {
            // Results first hold one entry per Lucene hit, but what is returned is the in-memory
            // TM's search result, not these raw hits.
            SearchResults results = new SearchResults();

            results.SourceSegment = segment.Duplicate();

            // The query is the segment's flattened text, looked up in the index for the source
            // culture.
            ScoreDoc[] hits = _provider.Reader.findMatchingEntries(_visitor.buildString(segment), _languageDirection.SourceCulture);
            foreach (ScoreDoc hit in hits)
            {
                results.Add(CreateSearchResult(segment, hit));
            }

            // feed the hits into an in-memory TM and search that one to get scored matches
            InMemoryTranslationMemory mem = CurrentMemory;
            if (mem != null)
            {
                var fields = mem.FieldDefinitions;
                foreach (SearchResult result in results.Results)
                {
                    FieldDefinition fd = null;

                    // Each field name on the unit that the memory lacks is registered with its
                    // value type. fd ends as the last definition added and stays null when nothing
                    // is new, so Save runs only when definitions changed.
                    foreach (FieldValue fv in result.MemoryTranslationUnit.FieldValues)
                        if (fields[fv.Name] == null)
                            fields.Add(fd = new FieldDefinition(fv.Name, fv.ValueType));
                    if (fd != null) mem.Save();

                    // The memory outlives this call, so units imported by earlier searches for the
                    // same key stay in it and can match later segments too.
                    mem.LanguageDirection.AddTranslationUnit(result.MemoryTranslationUnit, new ImportSettings());
                }
                results.Results.Clear();
                // MinScore is written to the caller's settings object, so the change remains
                // visible after return. The raw hits are replaced by the memory's own scored
                // results for the segment.
                settings.MinScore = 1;
                results = mem.LanguageDirection.SearchSegment(settings, segment);
            }

            return results;
        }

        /// <summary>
        /// Builds a TranslationUnit from the stored fields of one hit. Only the target read is
        /// wrapped in try/catch; a missing target becomes placeholder text naming the field.
        /// </summary>
        private SearchResult CreateSearchResult(Segment searchSegment, ScoreDoc sdoc)
        {
            // the result

            Document doc = _provider.Reader.findDoc(sdoc.Doc);

            TranslationUnit tu = new TranslationUnit();

            tu.SourceSegment = new Segment(_languageDirection.SourceCulture);
            tu.SourceSegment.Add(doc.GetField(srcField).GetStringValue());

            tu.TargetSegment = new Segment(_languageDirection.TargetCulture);
            IIndexableField field;
            try
            {
                tu.TargetSegment.Add(doc.GetField(traField).GetStringValue());
            }
            catch (Exception)
            {
                tu.TargetSegment.Add("No translation for " + traField);
            }

            // The identifier is derived from the hash code of the freshly built unit, paired with
            // Guid.Empty.
            tu.ResourceId = new PersistentObjectToken(tu.GetHashCode(), Guid.Empty);

            // The .a.* fields fill the user and date system fields when present; absent ones keep
            // their defaults.
            if ((field = doc.GetField(".a.creationid")) != null)
                tu.SystemFields.CreationUser = field.GetStringValue();
            if ((field = doc.GetField(".a.changeid")) != null)
                tu.SystemFields.ChangeUser = field.GetStringValue();
            if ((field = doc.GetField(".a.creationdate")) != null)
            {
                // The text must match the compact yyyyMMdd'T'HHmmss'Z' pattern exactly under the
                // invariant culture. Anything else is swallowed and the date stays unset.
                try { tu.SystemFields.CreationDate = DateTime.ParseExact(field.GetStringValue(), "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture); }
                catch { }
            }
            if ((field = doc.GetField(".a.changedate")) != null)
            {
                try { tu.SystemFields.ChangeDate = DateTime.ParseExact(field.GetStringValue(), "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture); }
                catch { }
            }

            Match m;
            // A stored field named as letters or hyphens followed by .p. becomes a string field
            // value named by the rest, so x-src.p.Project gives Project. Names with dots or digits
            // before .p. are skipped.
            foreach (IIndexableField docField in doc.Fields)
                if ((m = Regex.Match(docField.Name, @"^([a-zA-Z\-])*?\.p\.(.+)$")).Success)
                    tu.FieldValues.Add(new SingleStringFieldValue(m.Groups[2].Value, docField.GetStringValue()));

            // in general the translation unit data
            tu.Origin = TranslationUnitOrigin.TM;

            var searchResult = new SearchResult(tu);
            searchResult.ScoringResult = new ScoringResult();
            // The float score is truncated toward zero, so 0.87 becomes 0; SearchSegment replaces
            // these results with the memory's scores anyway.
            searchResult.ScoringResult.BaseScore = (int)sdoc.Score;

            tu.ConfirmationLevel= ConfirmationLevel.Translated;
            return searchResult;
        }

        /// <summary>
        /// Search multiple segments
        /// </summary>
        public SearchResults[] SearchSegments(SearchSettings settings, Segment[] segments)
        {
            // Each slot matches its segment by position.
            SearchResults[] results = new SearchResults[segments.Length];

            int i = 0;
            foreach (Segment segment in segments)
            {
                results[i++] = SearchSegment(settings, segment);
            }

            return results;
        }

        public SearchResults[] SearchSegmentsMasked(SearchSettings settings, Segment[] segments, bool[] mask)
        {
            if (segments == null)
            {
                throw new System.ArgumentNullException("segments in SearchSegmentsMasked");
            }

            SearchResults[] results = new SearchResults[segments.Length];

            for (int i = 0; i < segments.Length; i++)
            {
                // A null mask searches every segment. Otherwise mask[i] is read for each index, so
                // the mask must be at least as long as segments or IndexOutOfRangeException is
                // thrown. False entries leave a null slot.
                if (mask == null || mask[i])
                {
                    results[i] = SearchSegment(settings, segments[i]);
                }
                else
                {
                    results[i] = null;
                }
            }

            return results;
        }

        public SearchResults SearchText(SearchSettings settings, string segment)
        {
            // Plain text is wrapped as a single-run segment in the source culture so the normal
            // segment search applies.
            Segment textSegment = new Segment(_languageDirection.SourceCulture);
            textSegment.Add(segment);

            return SearchSegment(settings, textSegment);
        }

        public SearchResults SearchTranslationUnit(SearchSettings settings,
            TranslationUnit translationUnit)
        {
            // Only the source side is searched; the unit's target is ignored.
            return SearchSegment(settings, translationUnit.SourceSegment);
        }

        public SearchResults[] SearchTranslationUnits(SearchSettings settings,
            TranslationUnit[] translationUnits)
        {
            SearchResults[] results = new SearchResults[translationUnits.Length];

            int i = 0;
            foreach (TranslationUnit translationUnit in translationUnits)
            {
                results[i++] = SearchSegment(settings, translationUnit.SourceSegment);
            }

            return results;
        }

        public SearchResults[] SearchTranslationUnitsMasked(
            SearchSettings settings,
            TranslationUnit[] translationUnits,
            bool[] mask)
        {
            SearchResults[] results = new SearchResults[translationUnits.Length];

            int i = 0;
            foreach (TranslationUnit translationUnit in translationUnits)
            {
                // Same masking rules as SearchSegmentsMasked, with the index advanced by hand
                // since foreach supplies none.
                if (mask == null || mask[i])
                {
                    results[i] = SearchTranslationUnit(settings, translationUnit);
                }
                else
                {
                    results[i] = null;
                }
                ++i;
            }

            return results;
        }

        public ImportResult[] AddOrUpdateTranslationUnits(
            TranslationUnit[] translationUnits,
            int[] previousTranslationHashes,
            ImportSettings settings)
        {
            throw new NotSupportedException();
        }

        public ImportResult[] AddOrUpdateTranslationUnitsMasked(
            TranslationUnit[] translationUnits,
            int[] previousTranslationHashes,
            ImportSettings settings,
            bool[] mask)
        {
            throw new NotSupportedException();
        }

        public ImportResult AddTranslationUnit(
            TranslationUnit translationUnit,
            ImportSettings settings)
        {
            throw new NotSupportedException();
        }

        public ImportResult[] AddTranslationUnits(
            TranslationUnit[] translationUnits,
            ImportSettings settings)
        {
            throw new NotSupportedException();
        }

        public ImportResult[] AddTranslationUnitsMasked(
            TranslationUnit[] translationUnits,
            ImportSettings settings,
            bool[] mask)
        {
            throw new NotSupportedException();
        }

        public ImportResult UpdateTranslationUnit(TranslationUnit translationUnit)
        {
            throw new NotSupportedException();
        }

        public ImportResult[] UpdateTranslationUnits(TranslationUnit[] translationUnits)
        {
            throw new NotSupportedException();
        }
    }
}
