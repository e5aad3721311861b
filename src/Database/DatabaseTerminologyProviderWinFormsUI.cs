using System;
using System.Linq;
using System.Windows.Forms;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.DynamicDialogs;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;

namespace StudioPlugin.TranslationProvider.Database
{
	/// <summary>
	/// Implementation of interface ITerminologyProviderWinFormsUI for the plug-in.
	/// </summary>
	[Sdl.Terminology.TerminologyProvider.Core.TerminologyProviderWinFormsUI]
	public class DatabaseTerminologyProviderWinFormsUI : DatabaseProviderWinFormsUI, ITerminologyProviderWinFormsUI
	{
		/// <summary>
		/// Gets a value indicating whether the plug-in allows the end user to
		/// edit the properties of the terminology provider.
		/// Needed for ITerminologyProviderWinFormsUI
		/// </summary>
		public bool SupportsEditing
		{
			get { return true; }
		}

		/// <summary>
		/// Gets the description of the plug-in.
		/// Needed for ITerminologyProviderWinFormsUI
		/// </summary>
		public string TypeDescription
		{
			// The replacement is case-sensitive. If the phrase is absent, the description stays
			// unchanged.
			get { return PluginResources.Plugin_Description.Replace("translation memory", "terminology"); }
		}


		/// <summary>
		/// Gets the name of the plug-in.
		/// Needed for ITerminologyProviderWinFormsUI
		/// Used as column title in the terminology provider grid.
		/// </summary>
		public string TypeName
		{
			get { return DatabaseProviderConfig.PLUGIN_LONG_NAME.Replace("Translation", "Terminology"); }
		}

		/// <summary>
		/// Shows a dialog for creating a new terminology provider.
		/// Needed for ITerminologyProviderWinFormsUI
		/// </summary>
		public ITerminologyProvider[] Browse(IWin32Window owner, ITerminologyProviderCredentialStore credentialStore)
		{
			DatabaseTerminologyProvider tbProvider=Browse(owner, DatabaseType.TB) as DatabaseTerminologyProvider;
			// A cancelled dialog, or a provider that is not a DatabaseTerminologyProvider, yields
			// null rather than an empty array.
			if (tbProvider==null) return null; // cancelled

			// Credentials go to the store only when the dialog default "LoginStoreMethod" for this
			// provider type is "Trados", compared ignoring case. Otherwise nothing is stored here.
			if ("Trados".Equals(DatabaseProviderConfig.DialogDefault(tbProvider.Options.Type, "LoginStoreMethod", "UriStart"), StringComparison.CurrentCultureIgnoreCase)) {
				// User id and password are joined with "/" into one credential string, and the
				// credential is marked to be persisted.
				credentialStore.AddCredential(tbProvider.Uri, new TerminologyProviderCredential(tbProvider.Options.UserId+"/"+tbProvider.Options.UserPassword, true));
				AppConfig.commonLogger.log("", "Stored credentials in "+credentialStore);
			}

			return new[] { tbProvider };
		}

		/// <summary>
		/// Shows a dialog for editing the terminology provider.
		/// Needed for ITerminologyProviderWinFormsUI
		/// </summary>
		public bool Edit(IWin32Window owner, ITerminologyProvider terminologyProvider)
		{
			return EditProvider(owner, terminologyProvider as DatabaseTerminologyProvider);
		}

		public TerminologyProviderDisplayInfo GetDisplayInfo(Uri terminologyProviderUri)
		{
			TerminologyProviderDisplayInfo displayInfo = new TerminologyProviderDisplayInfo();
			// The same builder serves name and tooltip, and only the flag differs.
			displayInfo.Name = BuildInstanceName(terminologyProviderUri, false);
			displayInfo.TerminologyProviderIcon = PluginResources.band_aid_icon;
			displayInfo.TooltipText = BuildInstanceName(terminologyProviderUri, true);
			displayInfo.SearchResultIcon = PluginResources.band_aid_icon;
			
			return displayInfo;
		}

		public bool SupportsTerminologyProviderUri(Uri terminologyProviderUri)
		{
			// A URI is accepted if its scheme appears in any of the direct, ODBC or REST scheme
			// lists. A null URI throws here.
			return DatabaseProviderConfig.Compatibilities("Protocol.Schemes.direct").Contains(terminologyProviderUri.Scheme)
				|| DatabaseProviderConfig.Compatibilities("Protocol.Schemes.odbc").Contains(terminologyProviderUri.Scheme)
				|| DatabaseProviderConfig.Compatibilities("Protocol.Schemes.rest").Contains(terminologyProviderUri.Scheme);
		}

		#region DB specific
		protected override DatabaseProvider BuildProvider(DatabaseTranslationOptions options) {
			return options.BuildTerminologyProvider();
		}
		#endregion
	}
}
