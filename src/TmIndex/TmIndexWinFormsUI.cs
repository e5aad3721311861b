using System;
using System.IO;
using System.Windows.Forms;

using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;

using TmIndexTranslationProvider;

namespace StudioPlugin.TranslationProvider.TmIndex
{
    /// <summary>
    /// Provides user interface for the TM provider.
    /// </summary>
    [TranslationProviderWinFormsUi(Id = "TmIndexWinFormsUI",
                                  Name = "TmIndexWinFormsUI",
                                  Description = "TmIndexWinFormsUI")]
    public class TmIndexWinFormsUI : ITranslationProviderWinFormsUI
    {
        /// <summary>
        /// Browse for the folder of an index.
        /// </summary>
        /// <param name="owner">Owner dialog.</param>
        /// <param name="languagePairs">All source/target language pairs in
        /// the current translation batch.</param>
        /// <param name="credentialStore">Not used.</param>
        /// <returns>null or an array with one translation provider.</returns>
        public ITranslationProvider[] Browse(
            IWin32Window owner,
            LanguagePair[] languagePairs,
            ITranslationProviderCredentialStore credentialStore)
        {
            // Any folder is accepted without checking for an index. The language pairs are
            // ignored, and Cancel gives null.
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog(owner) == DialogResult.OK)
            {
                return new ITranslationProvider[] { new TmIndexTranslationProvider(dialog.SelectedPath) };
            }

            return null;
        }

        /// <summary>
        /// Lets the user pick another index folder for the provider.
        /// </summary>
        public bool Edit(
            IWin32Window owner,
            ITranslationProvider translationProvider,
            LanguagePair[] languagePairs,
            ITranslationProviderCredentialStore credentialStore)
        {
            TmIndexTranslationProvider provider = translationProvider as TmIndexTranslationProvider;
            // Providers of another type are refused without showing a dialog.
            if (provider == null)
            {
                return false;
            }

            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.SelectedPath = provider.Path;

            if (dialog.ShowDialog(owner) == DialogResult.OK)
            {
                // Setting Path closes the open reader and changes Name. Later searches therefore
                // open the new folder and use another shared in-memory TM.
                provider.Path = dialog.SelectedPath;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The plugin does not need credentials.
        /// </summary>
        public bool GetCredentialsFromUser(
            IWin32Window owner,
            Uri translationProviderUri,
            string translationProviderState,
            ITranslationProviderCredentialStore credentialStore)
        {
            // Always true, and no prompt is shown.
            return true;
        }

        public TranslationProviderDisplayInfo GetDisplayInfo(
            Uri translationProviderUri,
            string translationProviderState)
        {
            TranslationProviderDisplayInfo result = new TranslationProviderDisplayInfo();
            // The provider is built only to turn the URI into a path. Its reader is never opened,
            // since Reader is not read.
            result.Name = "Index " + new TmIndexTranslationProvider(translationProviderUri).Path;
            result.TooltipText = PluginResources.Plugin_Tooltip;

            return result;
        }

        /// <summary>
        /// Tell the UI that the provider URI can be edited afterwards.
        /// </summary>
        public bool SupportsEditing
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Is the URI acceptable?
        /// </summary>
        public bool SupportsTranslationProviderUri(Uri translationProviderUri)
        {
            if (translationProviderUri == null)
            {
                throw new ArgumentNullException("URI not supported by the plug-in.");
            }

            // Uri.Scheme is always lower case, so this culture-sensitive comparison agrees with
            // the factory's ordinal one for tmindex.
            return string.Equals(
                translationProviderUri.Scheme,
                TmIndexTranslationProvider.TmIndexTranslationProviderScheme,
                StringComparison.CurrentCultureIgnoreCase);
        }

        public string TypeDescription
        {
            get
            {
                return PluginResources.Plugin_Description;
            }
        }

        public string TypeName
        {
            get
            {
                return PluginResources.Plugin_NiceName;
            }
        }
    }
}
