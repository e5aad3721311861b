/*
 * AutoSuggest provider that offers completions built from words in translated segments. The
 * constructor publishes itself as INSTANCE, which the trie and word-lister classes read for their
 * regexes and limits. It then loads tuning values from AppConfig.AUTOSUGGEST_PROVIDER_CONFIG,
 * keeping defaults when a value fails to parse. A change of document, segment or settings discards
 * the candidate tree and starts an empty one, or sets it to null when disabled. addSegment fills
 * the tree and GetSuggestions queries it.
 */
using System.Collections.Generic;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;
using Sdl.TranslationStudioAutomation.IntegrationApi.AutoSuggest;
using System.Text.RegularExpressions;
using System.Linq;
using Sdl.TranslationStudioAutomation.IntegrationApi.Extensions;

namespace StudioPlugin.TranslationProvider.Common
{
    [AutoSuggestProvider(Id = "TranslationProvider", Name = "AutoSuggest provider using Translation provider search results")]
    public class TranslationProviderAutoSuggest : AbstractAutoSuggestProvider
    {

        /// <summary>
        /// Set by the constructor and read statically by PrefixTree, PrefixTreeWithFollowers and
        /// WordListerElementVisitor, so it must be assigned before they run; a later instance
        /// replaces it.
        /// </summary>
        public static TranslationProviderAutoSuggest INSTANCE;

        /// <summary>
        /// int.MaxValue means follower count and length are unbounded by default.
        /// </summary>
        internal int withFollowersCount = int.MaxValue;
        internal int withFollowersLength = int.MaxValue;
        internal int withFollowersInterval = 1;
        internal int minWordSize = 1;

        /// <summary>
        /// Runs of characters that are neither word characters nor whitespace split text into parts
        /// before words are taken.
        /// </summary>
        internal Regex separators = new Regex("[^\\w\\s]+");
        internal Regex wordRe = new Regex("\\w+");
        internal Regex nonWordRe = new Regex("\\W");
        

        public TranslationProviderAutoSuggest()
        {
            TranslationProviderAutoSuggest.INSTANCE = this;
            try{
               // A missing or non-numeric value makes int.Parse throw, and the catch keeps the
               // default.
               this.withFollowersCount = int.Parse(AppConfig.AUTOSUGGEST_PROVIDER_CONFIG["followers"]);
            } catch {}
            try {
               this.withFollowersInterval = int.Parse(AppConfig.AUTOSUGGEST_PROVIDER_CONFIG["followers.interval"]);
               } catch {}
            try {
               this.withFollowersLength = int.Parse(AppConfig.AUTOSUGGEST_PROVIDER_CONFIG["followers.maxLength"]);
               }catch {}
            // The value is a character-class body: "a-z" gives a word regex "[a-z]+", a non-word
            // regex "[^a-z]" and separators "[^a-z\s]". A Regex constructor exception is caught.
            string letters = AppConfig.AUTOSUGGEST_PROVIDER_CONFIG["letter"];
            if(letters!=null){
               try { 
                  this.wordRe = new Regex("["+letters+"]+");
                  this.nonWordRe = new Regex("[^" + letters + "]");
                  this.separators = new Regex("[^"+ letters + "\\s]");
               } catch { }
            }
            try {
                this.minWordSize = int.Parse(AppConfig.AUTOSUGGEST_PROVIDER_CONFIG["minWordSize"]);
            } catch {}
            AppConfig.commonLogger.log("autosuggest-config", "Starting autoSuggest with followers count=" + this.withFollowersCount + ",interval = " + this.withFollowersInterval + ",length = " + this.withFollowersLength+" min word size = " + this.minWordSize);
            AppConfig.commonLogger.log("autosuggest-config", "Starting autoSuggest with regular expressions word = " + this.wordRe.ToString() + ", non-word=" + this.nonWordRe.ToString() + ", separators=" + this.separators.ToString());
        }

        public Sdl.TranslationStudioAutomation.IntegrationApi.Document CurrentDocument
        {
            get { return this.ActiveDocument;  }
        }

        public Sdl.ProjectAutomation.Core.ProjectFile CurrentFile
        {
            get { return this.ActiveDocument.ActiveFile; }
        }

        public Sdl.FileTypeSupport.Framework.BilingualApi.ISegmentPair CurrentSegment
        {
            get { return this.ActiveSegmentPair; }
        }

        public string ProjectDir
        {
            get {
                return this.ActiveDocument.Project.FilePath;
            }

        }

        /// <summary>
        /// Followers are used only when the count is positive, so a count of 0 selects the plain
        /// trie.
        /// </summary>
        protected override void OnActiveDocumentChanged()
        {
            if (Settings.Enabled)
                if (this.withFollowersCount > 0) this._segmentWordSuggestCandidates = new PrefixTreeWithFollowers();
                else this._segmentWordSuggestCandidates = new PrefixTree();
            else this._segmentWordSuggestCandidates = null;

        }

        protected override void OnActiveSegmentChanged()
        {
            if (Settings.Enabled)
                if (this.withFollowersCount > 0) this._segmentWordSuggestCandidates = new PrefixTreeWithFollowers();
                else this._segmentWordSuggestCandidates = new PrefixTree();
            else this._segmentWordSuggestCandidates = null;

        }

        protected override void OnSettingsChanged()
        {
            if (Settings.Enabled)
                if (this.withFollowersCount > 0) this._segmentWordSuggestCandidates = new PrefixTreeWithFollowers();
                else this._segmentWordSuggestCandidates = new PrefixTree();
            else this._segmentWordSuggestCandidates = null;

        }

        /// <summary>
        /// A plain empty tree before any change event.
        /// </summary>
        private PrefixTree _segmentWordSuggestCandidates = new PrefixTree();

        protected override IEnumerable<AbstractAutoSuggestResult> GetSuggestions(AbstractEditingContext context)
        {
            // Only the first non-empty prefix from the context is queried. Null is returned when
            // disabled, when the tree is null or empty, or when no prefix is non-empty.
            if (Settings.Enabled && _segmentWordSuggestCandidates!=null && !_segmentWordSuggestCandidates.IsEmpty)
                foreach (string prefix in context.GetAllPrefixes())
                    if (!string.IsNullOrEmpty(prefix)) 
                       return from item in _segmentWordSuggestCandidates.Expressions(prefix)
                         select new AutoSuggestTextResult(context, item) { Priority = Settings.Priority };
            return null;
        }

        // Adds the words in target text of the given segment to the tree
        public void addSegment(Segment target, ILogger logger)
        {
            if (!Settings.Enabled) return;
            // Words go into the current tree, which the next document, segment or settings change
            // replaces.
            WordListerElementVisitor lister = new WordListerElementVisitor(this._segmentWordSuggestCandidates, logger);
            foreach (SegmentElement element in target.Elements)
              element.AcceptSegmentElementVisitor(lister);
        }


    }
}
