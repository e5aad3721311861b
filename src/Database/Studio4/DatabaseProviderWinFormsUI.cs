/*
 * Connects the Studio provider dialogs to database-backed translation memory and termbase
 * providers. Browse and EditProvider show an OptionsDialog, build or update a provider from its
 * options and, when configured, validate the connection. If validation fails and the dialog has a
 * creation service URL, tryCreate offers to create the instance through an HTTP GET.
 * BuildInstanceName produces the visible and tooltip names, and it caches them on the recognition
 * record when a dynamic form matches the URI. ButtonsForm lists every configured dialog and
 * forwards its options and creation settings to whichever dialog is selected.
 */
namespace StudioPlugin.TranslationProvider.Database
{
    using StudioPlugin.TranslationProvider.Common;
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    ///<summary>Studio UI interaction.</summary>
    public abstract class DatabaseProviderWinFormsUI {

        /// <summary>Create the plugin (TM or TB) from the configuration.</summary>
        protected abstract DatabaseProvider BuildProvider(DatabaseTranslationOptions options);

        /// <summary>The instance name should be visible (short version) or hidden in a tooltip (long version).</summary>
        public static String BuildInstanceName(Uri uri, Boolean longName) {
            // Options may be null. In that case the name is interpolated from no values, or from
            // the recognised values alone.
            DatabaseTranslationOptions opt = DatabaseTranslationProviderFactory.BuildOptions(uri);
            AppConfig.commonLogger.log("dynamicform", "BuildInstanceName: Comparing " + uri + " with dynamic forms");
            // A recognition with a ConfigReference means a dynamic form matches this URI, and its
            // cached names take priority.
            DialogConfigDynamicInstance.DynamicRecognition rec = DialogConfigDynamicInstance.recognize(uri);
            if (rec.ConfigReference != null) {
                if (longName && rec.LongName != null)       return rec.LongName;
                if (!longName && rec.ShortName != null)     return rec.ShortName;
                // This merges the options into the recognised values before interpolation, so
                // dialog variables can use connection properties.
                if (opt != null)                            opt.fillProperties(rec.Values);
                DialogConfigDynamicInstance dialog = rec.ConfigReference;
                // The long name falls back to the short template when the long template is null or
                // empty. The short name has no fallback.
                String name = longName ? ((dialog.LongInstanceName == null || dialog.LongInstanceName.Length <= 0) ? dialog.ShortInstanceName : dialog.LongInstanceName) : dialog.ShortInstanceName;
                if (name != null && name.Length > 0)        name = AppConfig.dialogsInterpolation.Vars_Interpolation(name, rec.Values, null); 
                if (longName)   rec.LongName = name;
                else            rec.ShortName = name;
                return name;
            }
            // With no matching dynamic form, the name comes from the generic INSTANCE_NAME_SPEC
            // template, filled from a table of option properties.
            CiTable<String> bind = new CiTable<String>();
            if (opt != null) opt.fillProperties(bind);            
            String result = AppConfig.dialogsInterpolation.Vars_Interpolation(DatabaseProviderConfig.INSTANCE_NAME_SPEC(longName), bind, null);
            if (longName) rec.LongName = result;
            else          rec.ShortName = result;
            return result;
        }

        /// <summary>Offer to create a new instance (eg DB) when using dynamic forms.</summary>
        /// <returns>true when created or when creation is skipped, false on failure, null on cancel</returns>
        protected static Boolean? tryCreate(OptionsDialog dialog) {
            // The long instance name is used so the user sees exactly which instance is missing.
            String message = BuildInstanceName(dialog.Options.Uri, true) + " does not exist. Create?";
            try
            {
                // A ButtonsForm only wraps the chosen dialog, so the dynamic form has to be
                // reached through SelectedDialog.
                if (dialog is ButtonsForm) dialog = (dialog as ButtonsForm).SelectedDialog;
                DialogConfigDynamic config = (dialog as DynamicOptionsForm).Config;
                // If the selected dialog is not a DynamicOptionsForm, the exception is swallowed
                // below and the plain message is shown.
                if (config.Changers.Count > 0) {
                    message += "\nNote: before clicking 'YES', please check that you targetted ";
                    foreach (String cName in config.Changers) message += cName + " = " + config.ChangerValueLabel(cName) + ",";
                    // This drops the trailing comma. For example, changers host and db give "host
                    // = A,db = B," which becomes "host = A,db = B".
                    message = message.Substring(0, message.Length - 1);
                }
            }
            catch {}
            // Yes attempts creation, No counts as skipped (true), and Cancel or closing the box
            // returns null.
            switch (MessageBox.Show(message, "Warn", MessageBoxButtons.YesNoCancel))
            {
                case DialogResult.Yes:
                    String auth = null;
                    try {
                        DynamicOptionsForm dForm = dialog as DynamicOptionsForm;
                        if (dialog is ButtonsForm) dForm = (dialog as ButtonsForm).SelectedDialog as DynamicOptionsForm;
                        // CallExtra lets the form collect extra input, such as credentials.
                        // Anything other than OK aborts with false.
                        if (dForm.CallExtra() != DialogResult.OK) return false;
                        auth = dForm.CreationServiceAuth;
                    } catch {}
                    HttpWebRequest request = WebRequest.Create(dialog.CreationServiceUrl) as HttpWebRequest;
                    request.Method = "GET";
                    // The local proxy is used unless a default proxy exists and bypasses this URI.
                    if (WebRequest.DefaultWebProxy == null || !WebRequest.DefaultWebProxy.IsBypassed(request.RequestUri))
                        request.Proxy = new DatabaseInstanceConfig().GetLocalHttpProxy(request.RequestUri.Host, AppConfig.commonLogger);
                    // Basic authentication is sent as the Base64 encoding of the UTF-8 bytes of
                    // the auth string, and only when one was obtained.
                    if (auth != null) request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth)));
                    using (Stream stream = request.GetResponse().GetResponseStream()) {
                        using (StreamReader sr = new StreamReader(stream)) {
                            String expect = dialog.CreationServiceExpect;
                            AppConfig.commonLogger.log("dynamicform-check", "Searching for " + expect);
                            String ln;
                            // The response is read line by line, and creation counts as successful
                            // at the first line containing CreationServiceExpect.
                            while ((ln = sr.ReadLine()) != null) {
                                AppConfig.commonLogger.log("dynamicform-check-detailed", "RECEIVED: " + ln);
                                if (ln.Contains(expect)) return true;
                            }
                        }
                    }
                    // The whole response was read without the expected text, so creation is
                    // reported as failed.
                    return false;
                case DialogResult.No:  return true;
                default:               return null;
            }
        }

        /// <summary>Actual call to show the dialog and connect to the database.</summary>
        public DatabaseProvider Browse(IWin32Window owner, DatabaseType type)
        {
            OptionsDialog dialog;
            // A configured default dynamic dialog opens directly. Otherwise the user first picks
            // an access mode in a ButtonsForm.
            DialogConfigDynamicInstanceDefault defaultDialog = DatabaseProviderConfig.DefaultDynamicDialog();
            if (defaultDialog != null)  dialog = defaultDialog.CreateDialog();
            else                        dialog = new ButtonsForm();
            dialog.DatabaseType = type;
            dialog.ShowDialog(owner);
            if (dialog.DialogResult == DialogResult.OK)
            {
                DatabaseProvider translationProvider = BuildProvider(dialog.Options);  
                // Validation on creation is on unless the dialog defaults set validateOnCreation
                // to something other than "true" (case-insensitive).
                if (DatabaseProviderConfig.DialogDefault(dialog.Options.Type, "validateOnCreation", "true").Equals("true",StringComparison.CurrentCultureIgnoreCase)) {    //ignore-spell
                    try
                    {
                        translationProvider.Options.validate(translationProvider, false);
                    }
                    catch (Exception ex)
                    {
                        // Failures whose message contains one of these phrases are treated as
                        // server outages. No creation is offered and nothing is returned.
                        if (ex.Message.Contains("temporarily unavailable") || ex.Message.Contains("server inaccessibility") || ex.Message.Contains("Failed to establish a connection"))
                        { //ignore-spell
                            MessageBox.Show("The server seems not available. Please ask support or try another server");
                            return null;
                        }
                        else {
                            AppConfig.commonLogger.log("config-detail", "Creation URL service for " + dialog + " is " + dialog.CreationServiceUrl);
                            // Without a creation service, the error is only reported and the
                            // provider is discarded.
                            if (dialog.CreationServiceUrl == null || dialog.CreationServiceUrl.Length == 0) {
                                OptionsDialog form = dialog;
                                if (form is ButtonsForm) form = (form as ButtonsForm).SelectedDialog;
                                DynamicOptionsForm dynamicForm = form as DynamicOptionsForm;
                                DialogConfigDynamic config = dynamicForm != null ? dynamicForm.Config : null;
                                String msg = ex.Message;
                                if (config != null && config.Changers.Count > 0) {
                                    foreach (String cName in config.Changers) {
                                        // Each changer name followed by whitespace and one
                                        // non-space token is replaced by the name and its value
                                        // label. For example, "server db01" becomes "server " plus
                                        // the label of the server changer. The name is inserted
                                        // into the pattern unescaped.
                                        msg = Regex.Replace(msg, "\\b" + cName + "\\b\\s\\S+", cName + " " + config.ChangerValueLabel(cName), RegexOptions.IgnoreCase);
                                    }
                                }
                                MessageBox.Show("While connecting to " + DatabaseProviderConfig.PLUGIN_SHORT_NAME + ":\n" + msg);
                                if (AppConfig.commonLogger != null)  AppConfig.commonLogger.log("", "Create access exception: " + translationProvider.Uri + "\n" + ex.ToString());
                                return null;
                            } else {    //ignore-spell
                                // A creation service exists, so the instance is probably missing
                                // and the user is asked whether to create it.
                                Boolean? response = tryCreate(dialog);
                            if (response != true) editProvider.Options = oldOptions;
                                if (response == null) return null;
                                if (response == false) {
                                    MessageBox.Show("Creation of " + BuildInstanceName(dialog.Options.Uri, false) + " failed.");
                                    return null;
                                }
                            }
                        }
                    }
                }
                // This is reached when validation is disabled or succeeds, or when creation
                // succeeded or was skipped with No.
                return translationProvider;
            }
            else return null;
        }

        /// <summary>
        /// Shows a dialog for an existing provider and applies the new options. On most validation
        /// failures the previous options are restored.
        /// </summary>
        public Boolean EditProvider(IWin32Window owner, DatabaseProvider editProvider)
        {
            if (editProvider == null) return false;
            OptionsDialog dialog = null;

            // A matching dynamic form reopens pre-filled with the recognised values. Otherwise the
            // options create their own dialog.
            DialogConfigDynamicInstance.DynamicRecognition rec = DialogConfigDynamicInstance.recognize(editProvider.Options.Uri);
            if (rec.ConfigReference != null) dialog = new DynamicOptionsForm(rec.ConfigReference, rec.Values);
            if (dialog == null) dialog = editProvider.Options.CreateDialog();

            // The database type follows the provider class: termbase for terminology providers,
            // translation memory for all others.
            if (editProvider is DatabaseTerminologyProvider) dialog.DatabaseType = DatabaseType.TB;
            else dialog.DatabaseType = DatabaseType.TM;
            if (dialog.ShowDialog(owner) == DialogResult.OK) {
                DatabaseTranslationOptions oldOptions = editProvider.Options;
                // The new options are applied before validation because validate works on the
                // provider. oldOptions allows a rollback.
                editProvider.Options = dialog.Options;
                if (DatabaseProviderConfig.DialogDefault(editProvider.Options.Type, "validateOnEdit", "true").Equals("true", StringComparison.CurrentCultureIgnoreCase)) { //ignore-spell
                    try
                    {
                        // The language check is off unless the dialog defaults set checkLanguages
                        // to "true".
                        editProvider.Options.validate(editProvider, 
                            DatabaseProviderConfig.DialogDefault(dialog.Options.Type, "checkLanguages", "false").Equals("true", StringComparison.CurrentCultureIgnoreCase));    //ignore-spell
                    }
                    catch (Exception ex)
                    {
                        if (dialog.CreationServiceUrl == null || dialog.CreationServiceUrl.Length == 0) {
                            MessageBox.Show("Edit " + DatabaseProviderConfig.PLUGIN_SHORT_NAME + " access: " + ex.Message);
                            if (AppConfig.commonLogger != null)  AppConfig.commonLogger.log("", "Edit access exception: " + dialog.Options.Uri + "\n" + ex.ToString());
                            editProvider.Options = oldOptions;
                            return false;
                        } else {    //ignore-spell
                            // In this branch the new options are kept whatever the answer, and
                            // only a true response makes the edit succeed.
                            Boolean? response = tryCreate(dialog);
                            if (response != null) { 
                                if (response == false) {
                                    MessageBox.Show("Creation of " + BuildInstanceName(dialog.Options.Uri, false) + " failed.");
                                    return false; 
                                }
                                else if (response == true) return true;
                            }
                            return false;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>Choice of the access mode among the configured dialogs, one entry per dialog.</summary>
        internal class ButtonsForm : OptionsDialog
        {
            /// <summary>
            /// These overrides all read SelectedDialog, so they can be used only after an entry has
            /// set it.
            /// </summary>
            public override DatabaseTranslationOptions Options { get { return this.SelectedDialog.Options; } }
            public override String CreationServiceUrl { get { return this.SelectedDialog.CreationServiceUrl; } }
            public override String CreationServiceAuth { get { return this.SelectedDialog.CreationServiceAuth; } }
            public override String CreationServiceExpect { get { return this.SelectedDialog.CreationServiceExpect; } }
            public OptionsDialog SelectedDialog { get; set; }
            public ButtonsForm()
            {
                this.Text = "Choose access mode";
                this.AutoSize = true;
                this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                TableLayoutPanel panel = new TableLayoutPanel()
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1,
                };
                this.Controls.Add(panel);
                int nextRow = 0;
                foreach (DialogConfig config in DatabaseProviderConfig.AllDialogsList())
                {
                    // Each configured dialog supplies its own control, which receives this form as
                    // its owner. The rows are added in list order.
                    panel.Controls.Add(config.DisplayInList(this), 0, nextRow++);
                }
                // An empty label adds a spacer row between the dialog entries and the Cancel
                // button.
                panel.Controls.Add(new Label(), 0, nextRow++);
                panel.Controls.Add(new Button() {
                    Text = "Cancel",
                    Width = 250,
                    DialogResult = DialogResult.Cancel
                }, 0, nextRow++);
                String version = AppConfig.VersionLabel;
                if (version != null)
                    panel.Controls.Add(new Label() {
                        AutoSize = true,
                        Anchor = AnchorStyles.Right,
                        Text = version,
                        TextAlign = ContentAlignment.BottomRight
                    }, 0, nextRow++);
                this.StartPosition = FormStartPosition.CenterParent;
                // RowCount is set only after all rows are added, so that it matches nextRow,
                // including the optional version row.
                panel.RowCount = nextRow;
            }
        }
    }
}
