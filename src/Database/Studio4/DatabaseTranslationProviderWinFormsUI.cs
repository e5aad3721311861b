/*
 * Registers the database provider as a Studio translation memory provider UI. It reuses the shared
 * browse, edit and naming logic with the translation-memory database type. The language pairs
 * passed by Studio are not used here. Credentials are stored in Studio's store only when the
 * configuration asks for it, and the credentials prompt always succeeds without asking anything.
 */
using System;
using System.Linq;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using StudioPlugin.TranslationProvider.Common;
using System.Windows.Forms;

namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>Studio UI interaction.</summary>
    [TranslationProviderWinFormsUi(
        Id = "DatabaseTranslationProviderWinFormsUI",
        Name = "DatabaseTranslationProviderWinFormsUI",
        Description = "Gives access to Postgres database")]
    public class DatabaseTranslationProviderWinFormsUI : DatabaseProviderWinFormsUI, ITranslationProviderWinFormsUI
    {
        protected override DatabaseProvider BuildProvider(DatabaseTranslationOptions options) { return options.BuildTranslationMemoryProvider(); }

        public ITranslationProvider[] Browse(IWin32Window owner, LanguagePair[] languagePairs, ITranslationProviderCredentialStore credentialStore)
        {
            // The cast turns a null result, or a provider that is not a translation provider, into
            // null, which is then returned to Studio.
            DatabaseTranslationProvider translationProvider = this.Browse(owner, DatabaseType.TM) as DatabaseTranslationProvider;
            if (translationProvider == null) return null;
            // The rule matches the terminology UI: "Trados" stores "UserId/UserPassword" with the
            // persist flag. The default, "UriStart", stores nothing.
            if ("Trados".Equals(DatabaseProviderConfig.DialogDefault(translationProvider.Options.Type, "LoginStoreMethod", "UriStart"), StringComparison.CurrentCultureIgnoreCase))    //ignore-spell
            {
                credentialStore.AddCredential(translationProvider.Uri, 
                    new TranslationProviderCredential(translationProvider.Options.UserId + "/" + translationProvider.Options.UserPassword, true));
                AppConfig.commonLogger.log("", "Stored credentials into " + credentialStore);
            }
            return new ITranslationProvider[] { translationProvider };
        }

        public bool SupportsEditing { get { return true; } }
        public bool Edit(IWin32Window owner, ITranslationProvider translationProvider, LanguagePair[] languagePairs, ITranslationProviderCredentialStore credentialStore)
        {
            return this.EditProvider(owner, translationProvider as DatabaseTranslationProvider);
        }
        /// <summary>
        /// This always reports success without prompting, so Studio never collects credentials
        /// through this UI.
        /// </summary>
        public bool GetCredentialsFromUser(IWin32Window owner, Uri translationProviderUri, String translationProviderState, ITranslationProviderCredentialStore credentialStore) { return true; }

        public TranslationProviderDisplayInfo GetDisplayInfo(Uri translationProviderUri, String translationProviderState)
        {
            TranslationProviderDisplayInfo tpdi = new TranslationProviderDisplayInfo();
            tpdi.Name = BuildInstanceName(translationProviderUri, false);
            tpdi.TranslationProviderIcon = PluginResources.band_aid_icon;
            tpdi.TooltipText = BuildInstanceName(translationProviderUri, true);
            // Unlike the terminology UI, search results use the symbol image rather than the icon.
            tpdi.SearchResultImage = PluginResources.band_aid_symbol;
            return tpdi;
        }
        public bool SupportsTranslationProviderUri(Uri translationProviderUri)
        {
            // A null URI throws instead of returning false.
            if (translationProviderUri == null) throw new ArgumentNullException("URI not supported by the plug-in.");
            foreach (String mode in new String[] { "direct", "rest", "odbc" }) {    //ignore-spell
                // The mode is appended to the compatibility key, for example
                // "protocol.Schemes.rest". The lowercased scheme must appear in that list.
                String[] schemes = DatabaseProviderConfig.Compatibilities("protocol.Schemes." + mode);
                if (schemes.Contains(translationProviderUri.Scheme.ToLower())) return true;
            }
            return false;
        }
        public string TypeDescription { get { return PluginResources.Plugin_Description; } }
        public string TypeName { get { return DatabaseProviderConfig.PLUGIN_LONG_NAME; } }
    }
}
