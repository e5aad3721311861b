using System;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;

using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;

using TmIndexTranslationProvider;
using Evraria.Belvania.Lucene;

namespace StudioPlugin.TranslationProvider.TmIndex
{
    /// <summary>
    /// Creates translation providers that search a Lucene index.
    /// </summary>
    [TranslationProviderFactory(Id="TmIndexTranslationProviderFactory",
                               Name="TmIndexTranslationProviderFactory",
                               Description="Searches in Lucene index.")]
    public class TmIndexTranslationProviderFactory : ITranslationProviderFactory
    {
        /// <summary>
        /// Creates a translation provider for the index given by the URI.
        /// </summary>
        /// <param name="translationProviderUri">The URI of the index.</param>
        /// <param name="translationProviderState">Not used.</param>
        /// <param name="credentialStore">Not used.</param>
        public ITranslationProvider CreateTranslationProvider(Uri translationProviderUri, string translationProviderState, ITranslationProviderCredentialStore credentialStore)
        {
            // The scheme check ignores case, and the state and credentials are ignored.
            if (!SupportsTranslationProviderUri(translationProviderUri))
            {
                throw new Exception("Cannot handle URI.");
            }

            // The index is not opened here. The reader opens on first use.
            return new TmIndexTranslationProvider(translationProviderUri);
        }

        /// <summary>
        /// Creates information for the UI (e.g. the list of
        /// available translation providers).
        /// </summary>
        public TranslationProviderInfo GetTranslationProviderInfo(Uri translationProviderUri, string translationProviderState)
        {
            // The URI and state are ignored, so every index gets the same info.
            TranslationProviderInfo result = new TranslationProviderInfo();

            result.TranslationMethod = TranslationMethod.TranslationMemory;
            result.Name = PluginResources.Plugin_NiceName;

            return result;
        }

        public bool SupportsTranslationProviderUri(Uri translationProviderUri)
        {
            if (translationProviderUri == null)
            {
                // A null URI throws instead of giving false.
                throw new ArgumentNullException("Translation provider URI not supported.");
            }

            // Ordinal comparison, so the result does not depend on the current culture.
            return string.Equals(
                translationProviderUri.Scheme,
                TmIndexTranslationProvider.TmIndexTranslationProviderScheme,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
