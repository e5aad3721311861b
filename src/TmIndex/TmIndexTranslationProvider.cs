/*
 * Exposes a Lucene index folder as a read-only translation memory provider. It reports translation
 * and fuzzy search support but no update or concordance search, accepts every language pair, and
 * hands each pair to a TmIndexLanguageDirection built with this provider. The state it holds is
 * the folder path and a LuceneReader opened on first use; setting Path disposes that reader, so
 * the next Reader access opens one on the new folder. SerializeState returns null and LoadState
 * does nothing.
 */
using System;

using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;

using Evraria.Belvania.Lucene;

namespace StudioPlugin.TranslationProvider.TmIndex
{
    /// <summary>
    /// A read-only translation provider searching a Lucene index folder.
    /// </summary>
    public class TmIndexTranslationProvider : ITranslationProvider
    {
        public const string TmIndexTranslationProviderScheme = "tmindex";

        private string _path;

        public TmIndexTranslationProvider(Uri uri)
            : this(new Uri("file://" + uri.Authority + uri.AbsolutePath).LocalPath)
        {
        }

        public TmIndexTranslationProvider(string folderPath)
        {
            // Goes through the setter, so no reader is open until Reader is first read.
            Path = folderPath;
        }

        private LuceneReader _reader;

        /// <summary>
        /// The index folder; setting it closes the reader.
        /// </summary>
        public string Path
        {
            get { return _path; }
            set
            {
                // Disposes the current reader so that a later Reader access opens the new folder
                // instead.
                if (_reader != null) _reader.Dispose();
                _reader = null;
                _path = value;
            }
        }

        /// <summary>
        /// The reader of the index, opened when it is first needed.
        /// </summary>
        public LuceneReader Reader
        {
            get { return _reader ?? (_reader = new LuceneReader(_path)); }
        }

        public Uri Uri
        {
            get { return new Uri(TmIndexTranslationProviderScheme + new Uri(Path).AbsoluteUri.Substring("file".Length)); }
        }

        public string Name
        {
            // The folder path doubles as the display name.
            get { return Path; }
        }

        public bool IsReadOnly { get { return true; } }

        public bool SupportsConcordanceSearch { get { return false; } }
        public bool SupportsSourceConcordanceSearch { get { return false; } }
        public bool SupportsTargetConcordanceSearch { get { return false; } }
        public bool SupportsDocumentSearches { get { return false; } }
        public bool SupportsFilters { get { return false; } }
        public bool SupportsFuzzySearch { get { return true; } }
        public bool SupportsMultipleResults { get { return true; } }
        public bool SupportsPenalties { get { return true; } }
        public bool SupportsPlaceables { get { return false; } }
        public bool SupportsScoring { get { return true; } }
        public bool SupportsSearchForTranslationUnits { get { return true; } }
        public bool SupportsStructureContext { get { return false; } }
        public bool SupportsTaggedInput { get { return false; } }
        public bool SupportsTranslation { get { return true; } }
        public bool SupportsUpdate { get { return false; } }
        public bool SupportsWordCounts { get { return false; } }

        public ProviderStatusInfo StatusInfo
        {
            // Reports the provider as available without checking the folder.
            get { return new ProviderStatusInfo(true, "TmIndex"); }
        }

        public TranslationMethod TranslationMethod
        {
            get { return TranslationMethod.TranslationMemory; }
        }

        public bool SupportsLanguageDirection(LanguagePair languageDirection)
        {
            // Accepts any pair without consulting the index.
            return true;
        }

        public ITranslationProviderLanguageDirection GetLanguageDirection(LanguagePair languageDirection)
        {
            return new TmIndexLanguageDirection(this, languageDirection);
        }

        public void LoadState(string translationProviderState)
        {
        }

        public void RefreshStatusInfo()
        {
        }

        public string SerializeState()
        {
            return null;
        }
    }
}
