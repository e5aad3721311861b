/*
 * Shared dialog logic for database-backed translation memory and terminology providers. Browse and
 * EditProvider show an options dialog, then build or update a provider through the subclass's
 * BuildProvider, and can validate the result. When validation fails and the chosen dialog has a
 * creation service URL, tryCreate asks the user and sends a GET to that URL; a response line
 * containing the expected text counts as success. BuildInstanceName turns a provider URI into a
 * short or long display name, using either a recognized dynamic form or the default name template.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.Core;
using StudioPlugin.TranslationProvider.DynamicDialogs;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;

namespace StudioPlugin.TranslationProvider.Database
{
	/// <summary>
	/// Subclasses only choose which provider to build; the dialog flow, validation and creation
	/// fallback live here.
	/// </summary>
	public abstract class DatabaseProviderWinFormsUI
	{
		/// <summary>
		/// Lists every configured access mode. Its options and creation-service properties all read
		/// SelectedDialog without a null check, so SelectedDialog must be assigned before any of
		/// them is read.
		/// </summary>
		public class ButtonsForm : OptionsDialog {
			public OptionsDialog SelectedDialog { get; set;}
			public override DatabaseTranslationOptions Options { get { return SelectedDialog.Options; } }
			public override string CreationServiceUrl { get { 
					return SelectedDialog.CreationServiceUrl; } }
			public override string CreationServiceAuth { get {
					return SelectedDialog.CreationServiceAuth ; } }
			public override string CreationServiceExpect { get {
					return SelectedDialog.CreationServiceExpect ; } }

			public ButtonsForm() {
				Text = "Choose access mode";
				AutoSize=true;
				AutoSizeMode=AutoSizeMode.GrowAndShrink;
				var listPanel= new TableLayoutPanel() {
						AutoSize = true,
						AutoSizeMode = AutoSizeMode.GrowAndShrink,
						ColumnCount = 1
					};
				Controls.Add(listPanel);
				// i is the next free row: each Add puts a control in column 0 at row i and then
				// increments it, so RowCount ends up equal to the number of rows added.
				int i=0;
				foreach (var config in DatabaseProviderConfig.AllDialogsList())
					listPanel.Controls.Add(config.DisplayInList(this), 0, i++);
				// The empty label is a spacer row between the access-mode entries and the Cancel
				// button.
				listPanel.Controls.Add(new Label() { }, 0, i++);
				// This button closes the form with DialogResult.Cancel, and Browse then returns
				// null.
				listPanel.Controls.Add(new Button() {
						Text = "Cancel",
						Width = 250,
						DialogResult=DialogResult.Cancel
					}, 0, i++);
				// The version label row is added only when AppConfig.VersionLabel is not null.
				string VLabel = AppConfig.VersionLabel;
				if (VLabel != null) 
					listPanel.Controls.Add(
						new Label() {
							AutoSize = true,
							Anchor = AnchorStyles.Right,
							Text = VLabel, TextAlign = System.Drawing.ContentAlignment.BottomRight
						}, 0, i++);
				StartPosition=FormStartPosition.CenterParent;
				listPanel.RowCount = i;
			}
		}
		
		/// <summary>
		/// Browse calls this once, after the user confirms the dialog with OK.
		/// </summary>
		protected abstract DatabaseProvider BuildProvider(DatabaseTranslationOptions options);

		/// <summary>
		/// If the URI matches a dynamic form, a name already stored on the recognition result is
		/// returned as is. Otherwise the form's template is interpolated with the recognized values
		/// and stored on the recognition. With no match, the default INSTANCE_NAME_SPEC template is
		/// filled from the option properties instead.
		/// </summary>
		public static string BuildInstanceName(Uri uri, bool longName)
		{
			DatabaseTranslationOptions options=DatabaseTranslationProviderFactory.BuildOptions(uri);
			
			AppConfig.commonLogger.log("dynamicform", "BuildInstanceName: Comparing " + uri + " with dynamic forms");
			
			DynamicRecognition recognition=RecognizerExpression.recognize(uri);
			if (recognition.ConfigReference != null)
			{
				if (longName && recognition.LongName != null) return recognition.LongName;
				if (!longName && recognition.ShortName != null) return recognition.ShortName;
				// The options' fillProperties receives recognition.Values before interpolation
				// runs. It is skipped when BuildOptions returned null.
				if (options!=null) options.fillProperties(recognition.Values);
				DialogConfigDynamicInstance configRef=recognition.ConfigReference;
				// For a long name, an empty or null LongInstanceName falls back to
				// ShortInstanceName. For example, LongInstanceName "" and ShortInstanceName "X"
				// give "X". A short name always uses ShortInstanceName.
				string instanceName=longName ? (configRef.LongInstanceName!=null && configRef.LongInstanceName.Length>0) ? configRef.LongInstanceName : configRef.ShortInstanceName : configRef.ShortInstanceName;
				// A null or empty template is not interpolated; it is stored and returned
				// unchanged.
				if (instanceName != null && instanceName.Length>0)
					instanceName=AppConfig.dialogsInterpolation.Vars_Interpolation(instanceName, recognition.Values, null);
				if (longName) recognition.LongName=instanceName;
				else recognition.ShortName=instanceName;
				return instanceName;
			}
			else {
				CiTable<string> keyValues=new CiTable<string>();
				if (options!=null) options.fillProperties(keyValues);
				string instanceName = AppConfig.dialogsInterpolation.Vars_Interpolation(DatabaseProviderConfig.INSTANCE_NAME_SPEC(longName), keyValues, null);
				if (longName) recognition.LongName=instanceName;
				else recognition.ShortName=instanceName;
				return instanceName;
			}
		}

		/// <summary>
		/// Has three outcomes. True means the user answered No, or the creation response contained
		/// the expected text. False means the extra dialog ended with a result other than OK or
		/// Cancel, or creation failed or found no match. Null means the user cancelled.
		/// </summary>
		protected static bool? tryCreate(OptionsDialog dialog)
		{
			// The prompt uses the long name of the dialog's options URI.
			string msg = BuildInstanceName(dialog.Options.Uri, true) + " does not exist. Create?";
			
			// Any failure here, such as a dialog that is not a DynamicOptionsForm, only leaves out
			// the changer note.
			try {
				// Reassigning dialog here carries over to the Yes branch below, so the creation
				// URL and the expected text are read from the selected access mode.
				if (dialog is ButtonsForm)
					dialog=((ButtonsForm) dialog).SelectedDialog;
				var configRef=((DynamicOptionsForm) dialog).Config;
				if (configRef.Changers.Count>0) {
					msg+="\nNote: before clicking 'YES', please check that you targetted ";
					foreach(var change in configRef.Changers)
						msg+=change+" = "+configRef.ChangerValueLabel(change)+",";
					// Removes the trailing comma. For example, changers db and host give "db =
					// A,host = B," and this trims it to "db = A,host = B".
					msg=msg.Substring(0, msg.Length-1);		
				}
			}
			catch {
			}
			
			
			// Yes attempts creation and No returns true. Cancel, or closing the box, returns null.
			switch (MessageBox.Show(msg, "Warn", MessageBoxButtons.YesNoCancel)) {
				case DialogResult.Yes:
					string auth=null;
					try {
						var theDialog=dialog;
						if (dialog is ButtonsForm)
							theDialog=((ButtonsForm) dialog).SelectedDialog;
						// CallExtra shows a further form. Cancel returns null and any other non-OK
						// result returns false. An exception is swallowed, leaving auth null, and
						// the request is still sent.
						var dialogResult=((DynamicOptionsForm) theDialog).CallExtra();
						if (dialogResult==DialogResult.Cancel) return null;
						if (dialogResult!=DialogResult.OK)
							return false; 
						auth=((DynamicOptionsForm) theDialog).CreationServiceAuth ;
					}
					catch {}
					string url=dialog.CreationServiceUrl;
					AppConfig.commonLogger.log("http-action", "GET "+url);
					var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
					httpWebRequest.Method = "GET";
					// The local proxy is used when there is no default proxy or when the default
					// proxy does not bypass this URI.
					if (WebRequest.DefaultWebProxy==null || !WebRequest.DefaultWebProxy.IsBypassed(httpWebRequest.RequestUri))
						httpWebRequest.Proxy=new DatabaseInstanceConfig().GetLocalHttpProxy(httpWebRequest.RequestUri.Host, AppConfig.commonLogger);
					// Basic authentication: the UTF-8 bytes of auth are base64-encoded, so "u:p"
					// is sent as "Basic dTpw".
					if (auth!=null) 
						httpWebRequest.Headers.Add("Authorization", "Basic "+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(auth)));
					try {
								using(var stream = httpWebRequest.GetResponse().GetResponseStream())
						        {
						            using (var sr = new System.IO.StreamReader(stream))
						            {
						            	string expect=dialog.CreationServiceExpect;
						            	AppConfig.commonLogger.log("dynamicform-check", "Searching for "+expect);
						                string line;
						                // Reads the response line by line and returns true at the
						                // first line that contains expect. Reaching the end with
						                // no match gives false.
						                while ((line = sr.ReadLine()) != null) {
						                	AppConfig.commonLogger.log("dynamicform-check-detailed", "RECEIVED: "+line);
						                	if (line.Contains(expect))
						                		return true;
						                }

						            }
						        }
					}
						catch(Exception e) {
							// Network, HTTP and read errors are only logged; the method then
							// returns false.
							AppConfig.commonLogger.log("", "Exception on memory creation: "+e.Message+"\n"+e.StackTrace);
						}
					return false;
				case DialogResult.No:
					return true;
				default:
					return null;
			}
		}
		
		/// <summary>
		/// Shows the configured default dynamic dialog, or the access-mode chooser when none is
		/// configured. It returns null unless the dialog ends with OK and the provider either
		/// validates or is created.
		/// </summary>
		public DatabaseProvider Browse(IWin32Window owner, DatabaseType type)
		{
				OptionsDialog optionsDialog=null;
				
				DialogConfigDynamicInstanceDefault defaultDialog=DatabaseProviderConfig.DefaultDynamicDialog();
				if (defaultDialog!=null)
					optionsDialog=defaultDialog.CreateDialog();
				else optionsDialog=new ButtonsForm();
				
				// The type is set before ShowDialog so the dialog is opened knowing whether a TM
				// or a TB is wanted.
				optionsDialog.DatabaseType=type;
				
				optionsDialog.ShowDialog(owner);
				if (optionsDialog.DialogResult == DialogResult.OK) 
				{
					DatabaseProvider provider=BuildProvider(optionsDialog.Options);
					// Validation runs unless the validateOnCreation setting for this type is
					// something other than "true"; the comparison ignores case and the default is
					// "true".
					if (DatabaseProviderConfig.DialogDefault(optionsDialog.Options.Type, "validateOnCreation", "true").Equals("true", StringComparison.CurrentCultureIgnoreCase)) 
					{
						try {
							// The second argument is false here, while EditProvider passes the
							// checkLanguages setting.
							provider.Options.validate(provider, false);
						}	catch(Exception e) {
							// Messages that point to an unreachable server end the process with a
							// notice; no creation is attempted.
							if (e.Message.Contains("temporarily unavailable") || e.Message.Contains("server inaccessibility") || e.Message.Contains("Failed to establish a connection")) 
							{
								MessageBox.Show("The server seems not available. Please ask support or try another server");
								return null;
							}
							
							AppConfig.commonLogger.log("config-detail", "Creation URL service for "+optionsDialog+" is "+optionsDialog.CreationServiceUrl);
							// With no creation service there is nothing to retry, so the error is
							// shown and null is returned.
							if (optionsDialog.CreationServiceUrl==null || optionsDialog.CreationServiceUrl.Length==0) {
								OptionsDialog theDialog=optionsDialog;
								if (theDialog is ButtonsForm)
									theDialog=((ButtonsForm) theDialog).SelectedDialog;
								var configRef=(theDialog as DynamicOptionsForm) != null ? ((DynamicOptionsForm) theDialog).Config : null;
								string failureMessage=e.Message;
								// errors and keywords replacers
								if (configRef != null && configRef.Changers.Count>0) {
									foreach(string change in configRef.Changers)
										failureMessage=Regex.Replace(failureMessage, "\\b"+change+"\\b\\s\\S+", change+" "+configRef.ChangerValueLabel(change), RegexOptions.IgnoreCase);
								}
								MessageBox.Show("While connecting to "+DatabaseProviderConfig.PLUGIN_SHORT_NAME+":\n"+failureMessage);
								if (AppConfig.commonLogger!=null)
									AppConfig.commonLogger.log("", "Create access exception: "+provider.Uri+"\n"+e.ToString());
								return null;
							}
							// try to create a database
							bool? createResult=tryCreate(optionsDialog);
							if (createResult==null)
								return null; // cancelled
							if (createResult==false) {
								MessageBox.Show("Creation of "+BuildInstanceName(optionsDialog.Options.Uri,false)+" failed.");
								return null;
							}
						}
					}
					return provider;
				}
				
			return null;
		}
		
		/// <summary>
		/// Returns false for a null provider or a non-OK dialog. A URI recognized by a dynamic form
		/// is edited in that form; otherwise the options' own dialog is used.
		/// </summary>
		public bool EditProvider(IWin32Window owner, DatabaseProvider editProvider)
		{
			if (editProvider == null) 
				return false;
			
			OptionsDialog optionsDialog=null;
			DynamicRecognition recognition=RecognizerExpression.recognize(editProvider.Options.Uri);
			if (recognition.ConfigReference!=null)
				optionsDialog=new DynamicOptionsForm(recognition.ConfigReference, recognition.Values);
			if (optionsDialog==null) 
				optionsDialog=editProvider.Options.CreateDialog();
			// Any provider that is not a terminology provider is treated as a TM.
			if (editProvider is DatabaseTerminologyProvider) 
				optionsDialog.DatabaseType=DatabaseType.TB;
			else optionsDialog.DatabaseType=DatabaseType.TM;
			if (optionsDialog.ShowDialog(owner) != DialogResult.OK)
				return false;
			
			DatabaseTranslationOptions oldOptions=editProvider.Options;
			// The new options are set before validating because validate reads them from the
			// provider. Every failure path puts oldOptions back.
			editProvider.Options=optionsDialog.Options;
			if (DatabaseProviderConfig.DialogDefault(editProvider.Options.Type, "validateOnEdit", "true").Equals("true", StringComparison.CurrentCultureIgnoreCase)) {
				try {
					editProvider.Options.validate(editProvider, DatabaseProviderConfig.DialogDefault(optionsDialog.Options.Type, "checkLanguages", "false").Equals("true", StringComparison.CurrentCultureIgnoreCase));
				} catch(Exception e) {
					if (optionsDialog.CreationServiceUrl==null || optionsDialog.CreationServiceUrl.Length==0) {
						MessageBox.Show("Edit "+DatabaseProviderConfig.PLUGIN_SHORT_NAME+" access: "+e.Message);
						if (AppConfig.commonLogger!=null)
							AppConfig.commonLogger.log("", "Edit access exception: "+optionsDialog.Options.Uri+"\n"+e.ToString());
						editProvider.Options=oldOptions;
						return false;
					}
					// try to create a database
					bool? createResult=tryCreate(optionsDialog);
					// Only a true result keeps the new options; null and false both restore the
					// old ones.
					if (createResult!=true) editProvider.Options=oldOptions;
					if (createResult==null)
						return false; // cancelled
					if (createResult==false) {
						MessageBox.Show("Creation of "+BuildInstanceName(optionsDialog.Options.Uri, false)+" failed.");
						return false;
					}
				}
			}
			return true;
		}
	}
	
	/// <summary>
	/// TranslationProviderWinFormsUI
	/// </summary>
	[Sdl.LanguagePlatform.TranslationMemoryApi.TranslationProviderWinFormsUi(
		Id = "DatabaseTranslationProviderWinFormsUI",
		Name = "DatabaseTranslationProviderWinFormsUI",
		Description = "Gives access to Postgres database")]
	public class DatabaseTranslationProviderWinFormsUI : DatabaseProviderWinFormsUI, ITranslationProviderWinFormsUI
	{
		protected override DatabaseProvider BuildProvider(DatabaseTranslationOptions options) {
			return options.BuildTranslationMemoryProvider();
		}
		
		public ITranslationProvider[] Browse(IWin32Window owner, LanguagePair[] languagePairs, ITranslationProviderCredentialStore credentialStore)
		{
			// The as-cast gives null both when the user cancels and when BuildProvider returned
			// some other provider type.
			DatabaseTranslationProvider provider=Browse(owner, DatabaseType.TM) as DatabaseTranslationProvider;
			
			if (provider==null) return null; // cancelled
			
			// Credentials go to the host's store only when LoginStoreMethod is "Trados" (case
			// ignored, default "UriStart"). They are stored as user id and password joined by a
			// slash.
			if ("Trados".Equals(DatabaseProviderConfig.DialogDefault(provider.Options.Type, "LoginStoreMethod", "UriStart"), StringComparison.CurrentCultureIgnoreCase)) {
				credentialStore.AddCredential(provider.Uri, new TranslationProviderCredential(provider.Options.UserId+"/"+provider.Options.UserPassword, true));
				AppConfig.commonLogger.log("", "Stored credentials into "+credentialStore);
			}

			return new[] { provider };
		}

		public bool SupportsEditing
		{
			get { 
				return true;
			}
		}

		public bool Edit(IWin32Window owner, Sdl.LanguagePlatform.TranslationMemoryApi.ITranslationProvider translationProvider, LanguagePair[] languagePairs, ITranslationProviderCredentialStore credentialStore)
		{
			return EditProvider(owner, translationProvider as DatabaseTranslationProvider);
		}

		/// <summary>
		/// Never prompts and always reports success.
		/// </summary>
		public bool GetCredentialsFromUser(IWin32Window owner, Uri translationProviderUri, string translationProviderState, ITranslationProviderCredentialStore credentialStore)
		{
			return true;
		}

		public TranslationProviderDisplayInfo GetDisplayInfo(Uri translationProviderUri, string translationProviderState)
		{
			TranslationProviderDisplayInfo displayInfo = new TranslationProviderDisplayInfo();
			// The grid shows the short name and the tooltip shows the long one; each is computed
			// separately through BuildInstanceName.
			displayInfo.Name = BuildInstanceName(translationProviderUri, false);
			displayInfo.TranslationProviderIcon = PluginResources.band_aid_icon;
			displayInfo.TooltipText = BuildInstanceName(translationProviderUri, true);
			displayInfo.SearchResultImage = PluginResources.band_aid_symbol;

			return displayInfo;
		}

		public bool SupportsTranslationProviderUri(Uri translationProviderUri)
		{
			if (translationProviderUri == null)
				throw new ArgumentNullException("URI not supported by the plug-in.");

			// The URI is supported when its scheme appears in the configured scheme list for any
			// of the three protocols.
			foreach (string protocol in new string[]{"direct", "rest", "odbc"})
			{
				string[] schemes=DatabaseProviderConfig.Compatibilities("protocol.Schemes."+protocol);
				// The scheme is lowercased and compared exactly, so a list entry containing
				// capitals never matches.
				if (Array.Exists(schemes, delegate(string element) { return element == translationProviderUri.Scheme.ToLower(); }))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Gets the description of the plug-in.
		/// Needed for ITranslationProviderWinFormsUI
		/// </summary>
		public string TypeDescription
		{
			get { return PluginResources.Plugin_Description; }
		}

		/// <summary>
		/// Gets the name of the plug-in. Used as column title in the translation provider grid.
		/// </summary>
		public string TypeName
		{
			get { return DatabaseProviderConfig.PLUGIN_LONG_NAME; }
		}
	}
}
