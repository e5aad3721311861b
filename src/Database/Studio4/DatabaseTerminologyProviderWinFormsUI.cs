/*
 * Registers the database provider as a Studio terminology provider UI. It reuses the shared
 * browse, edit and naming logic with the termbase database type. The terminology display names are
 * made by replacing words in the translation-memory texts. On browse, credentials can be stored in
 * Studio's credential store, depending on configuration.
 */
using System;
using System.Windows.Forms;
using System.Linq;

using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>Studio UI interaction.</summary>
    [TerminologyProviderWinFormsUIAttribute]
    public class DatabaseTerminologyProviderWinFormsUI : DatabaseProviderWinFormsUI, ITerminologyProviderWinFormsUI
    {
        public DatabaseTerminologyProviderWinFormsUI() { }

        public bool SupportsEditing { get => true; }
        /// <summary>
        /// This reuses the plugin description, swapping "translation memory" for "terminology". If
        /// that phrase is absent, the text is unchanged.
        /// </summary>
        public string TypeDescription { get => PluginResources.Plugin_Description.Replace("translation memory", "terminology"); }  //ignore-spell
        public string TypeName { get => DatabaseProviderConfig.PLUGIN_LONG_NAME.Replace("Translation", "Terminology"); }  //ignore-spell

        public ITerminologyProvider[] Browse(IWin32Window owner, ITerminologyProviderCredentialStore credentialStore)
        {
            // The shared Browse returns null on cancel or failure. It may also return a
            // non-terminology provider, which the cast also turns into null.
            DatabaseTerminologyProvider terminologyProvider = this.Browse(owner, DatabaseType.TB) as DatabaseTerminologyProvider;
            if (terminologyProvider == null) return null;
            // Credentials go to the Studio store only when LoginStoreMethod is "Trados". The
            // default, "UriStart", skips this step.
            if ("Trados".Equals(DatabaseProviderConfig.DialogDefault(terminologyProvider.Options.Type, "LoginStoreMethod", "UriStart"), StringComparison.CurrentCultureIgnoreCase)) {   //ignore-spell
                // The credential string is the user id and password joined by "/". The true
                // argument is the persist flag.
                credentialStore.AddCredential(terminologyProvider.Uri, 
                    new TerminologyProviderCredential(terminologyProvider.Options.UserId + "/" + terminologyProvider.Options.UserPassword, true));
                AppConfig.commonLogger.log("", "Stored credentials in " + credentialStore);
            }
            return new ITerminologyProvider[] { terminologyProvider };
        }

        public bool Edit(IWin32Window owner, ITerminologyProvider terminologyProvider)
        {
            // A provider of another class becomes null through the cast, and EditProvider then
            // returns false.
            return this.EditProvider(owner, terminologyProvider as DatabaseTerminologyProvider);
        }

        public TerminologyProviderDisplayInfo GetDisplayInfo(Uri terminologyProviderUri)
        {
            TerminologyProviderDisplayInfo terminologyProviderInfo = new TerminologyProviderDisplayInfo();
            // The short instance name is shown as the label, and the long name as the tooltip.
            terminologyProviderInfo.Name = BuildInstanceName(terminologyProviderUri, false);
            terminologyProviderInfo.TerminologyProviderIcon = PluginResources.band_aid_icon;
            terminologyProviderInfo.TooltipText = BuildInstanceName(terminologyProviderUri, true);
            terminologyProviderInfo.SearchResultIcon = PluginResources.band_aid_icon;
            return terminologyProviderInfo;
        }
        public bool SupportsTerminologyProviderUri(Uri terminologyProviderUri)
        {
            // The URI scheme must appear in one of the direct, ODBC or REST compatibility lists,
            // and the comparison is case-sensitive.
            return DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(terminologyProviderUri.Scheme)
                || DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(terminologyProviderUri.Scheme)
                || DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest").Contains(terminologyProviderUri.Scheme);
        }
        protected override DatabaseProvider BuildProvider(DatabaseTranslationOptions options) { return options.BuildTerminologyProvider(); }
    }
}
