/*
 * Implements the language-direction contract on top of three abstract single-unit calls. Every
 * bulk, masked, text and translation-unit search funnels into SearchSegment, and every bulk import
 * funnels into AddTranslationUnit, AddOrUpdateTranslationUnit or UpdateTranslationUnit. Before
 * each call, the bulk loops set the shared field prev_tu_src to the source segment of the previous
 * item, so a subclass can use the preceding unit as context. Results come back in input order,
 * with null where the mask skipped an item.
 */
using System.Globalization;
using System.Linq;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;

namespace StudioPlugin.TranslationProvider.Common {
    /// <summary>
    /// The language direction of a provider: the bulk and masked calls are made of the single ones,
    /// with prev_tu_src set to the unit before the one handled.
    /// </summary>
    public abstract class CommonLanguageDirection : ITranslationProviderLanguageDirection {

        private readonly LanguagePair _languages;
        /// <summary>
        /// This is null for the first item of a batch. The single-item calls (SearchText,
        /// SearchTranslationUnit, and UpdateTranslationUnit with one unit) do not set it, so it
        /// keeps whatever the last batch left.
        /// </summary>
        protected Segment prev_tu_src;

        protected CommonLanguageDirection(LanguagePair languages) {
            _languages = languages;
        }

        public CultureInfo SourceLanguage {
            get { return _languages.SourceCulture; }
        }

        public CultureInfo TargetLanguage {
            get { return _languages.TargetCulture; }
        }

        public abstract ITranslationProvider TranslationProvider { get; }

        public virtual bool CanReverseLanguageDirection {
            get { return false; }
        }

        public abstract SearchResults SearchSegment(SearchSettings settings, Segment segment);
        public abstract ImportResult AddTranslationUnit(TranslationUnit translationUnit, ImportSettings settings);
        public abstract ImportResult UpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings);

        /// <summary>
        /// By default every add-or-update is treated as an add; a subclass overrides this when
        /// updates need other handling.
        /// </summary>
        public virtual ImportResult AddOrUpdateTranslationUnit(TranslationUnit translationUnit, ImportSettings settings) {
            return AddTranslationUnit(translationUnit, settings);
        }

        /// <summary>
        /// A null mask means every segment; otherwise the mask must be at least as long as
        /// segments. prev_tu_src follows the previous segment even when that one was masked out:
        /// for segments A,B,C with mask false,true,true, the call for B sees A, the call for C sees
        /// B, and results[0] stays null.
        /// </summary>
        public virtual SearchResults[] SearchSegmentsMasked(SearchSettings settings, Segment[] segments, bool[] mask) {
            SearchResults[] results = new SearchResults[segments.Length];
            for (int i = 0; i < segments.Length; i++) {
                prev_tu_src = i > 0 ? segments[i - 1] : null;
                if (mask == null || mask[i]) results[i] = SearchSegment(settings, segments[i]);
            }
            return results;
        }

        public SearchResults[] SearchSegments(SearchSettings settings, Segment[] segments) {
            // An all-true mask gives the same result as a null one: every segment is searched.
            return SearchSegmentsMasked(settings, segments, segments.Select(s => true).ToArray());
        }

        public SearchResults SearchText(SearchSettings settings, string segment) {
            Segment textSegment = new Segment(SourceLanguage);
            textSegment.Add(segment);
            return SearchSegment(settings, textSegment);
        }

        public SearchResults SearchTranslationUnit(SearchSettings settings, TranslationUnit translationUnit) {
            return SearchSegment(settings, translationUnit.SourceSegment);
        }

        public SearchResults[] SearchTranslationUnits(SearchSettings settings, TranslationUnit[] translationUnits) {
            return SearchSegments(settings, translationUnits.Select(tu => tu.SourceSegment).ToArray());
        }

        public SearchResults[] SearchTranslationUnitsMasked(SearchSettings settings, TranslationUnit[] translationUnits, bool[] mask) {
            // A null mask becomes all true, so every unit's source segment is searched.
            return SearchSegmentsMasked(settings, translationUnits.Select(tu => tu.SourceSegment).ToArray(),
                mask ?? translationUnits.Select(tu => true).ToArray());
        }

        private delegate ImportResult UnitAction(TranslationUnit translationUnit);

        /// <summary>
        /// This is the same loop as SearchSegmentsMasked, but for import actions. It sets
        /// prev_tu_src from the previous unit's source segment, runs the action only where the mask
        /// allows (a null mask allows all), and leaves null results for skipped units.
        /// </summary>
        private ImportResult[] Each(TranslationUnit[] translationUnits, bool[] mask, UnitAction action) {
            ImportResult[] results = new ImportResult[translationUnits.Length];
            for (int i = 0; i < translationUnits.Length; i++) {
                prev_tu_src = i > 0 ? translationUnits[i - 1].SourceSegment : null;
                if (mask == null || mask[i]) results[i] = action(translationUnits[i]);
            }
            return results;
        }

        public ImportResult[] AddTranslationUnits(TranslationUnit[] translationUnits, ImportSettings settings) {
            return Each(translationUnits, null, tu => AddTranslationUnit(tu, settings));
        }

        public ImportResult[] AddTranslationUnitsMasked(TranslationUnit[] translationUnits, ImportSettings settings, bool[] mask) {
            return Each(translationUnits, mask, tu => AddTranslationUnit(tu, settings));
        }

        /// <summary>
        /// Each unit goes through the single AddOrUpdateTranslationUnit, so by default this is a
        /// bulk add.
        /// </summary>
        public ImportResult[] AddOrUpdateTranslationUnits(TranslationUnit[] translationUnits, int[] previousTranslationHashes, ImportSettings settings) {
            return Each(translationUnits, null, tu => AddOrUpdateTranslationUnit(tu, settings));
        }

        public ImportResult[] AddOrUpdateTranslationUnitsMasked(TranslationUnit[] translationUnits, int[] previousTranslationHashes, ImportSettings settings, bool[] mask) {
            return Each(translationUnits, mask, tu => AddOrUpdateTranslationUnit(tu, settings));
        }

        /// <summary>
        /// Each call gets a new default ImportSettings.
        /// </summary>
        public ImportResult UpdateTranslationUnit(TranslationUnit translationUnit) {
            return UpdateTranslationUnit(translationUnit, new ImportSettings());
        }

        public ImportResult[] UpdateTranslationUnits(TranslationUnit[] translationUnits) {
            return Each(translationUnits, null, tu => UpdateTranslationUnit(tu, new ImportSettings()));
        }
    }
}
