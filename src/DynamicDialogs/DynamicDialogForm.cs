/*
 * Builds Windows Forms option dialogs at run time from a dialog description. Each line of fields
 * becomes one row of controls, with labels, tooltips, helper buttons, a mandatory-field check that
 * disables OK, and rules that enable or disable fields depending on other fields. DynamicForm
 * keeps every input control in a table keyed by field name; ActualValues turns their contents into
 * "Field."-prefixed entries on top of the dialog's constants. DynamicOptionsForm interpolates
 * those values into the creation-service strings and into the configuration URI from which
 * translation options are built. It can also chain a DynamicObjectForm whose values are compared
 * with its own. DynamicOptionsFormDefault differs only in its extra button.
 */
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;
using static StudioPlugin.TranslationProvider.Database.DatabaseProviderWinFormsUI;
using StudioPlugin.TranslationProvider.DynamicDialogs;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace StudioPlugin.TranslationProvider.DynamicDialogs
{
    public abstract class DynamicForm : OptionsDialog
    {
        /// <summary>
        /// Filled in the constructor, one control per field name. FieldValue, ActualValues and both
        /// event handlers read controls only through this table.
        /// </summary>
        CiTable<Control> boxes = new CiTable<Control>();
        DialogConfigDynamic constructorConfig; // Configuration of the subclass is not set while this constructor runs
        /// <summary>
        /// Called from the base constructor, before the subclass constructor body has run, so an
        /// override must not rely on fields the subclass sets there.
        /// </summary>
        protected abstract void AddAdvancedButton(TableLayoutPanel buttonsPanel);
        protected abstract DialogConfigDynamic Configuration { get; }

        /// <summary>
        /// values supplies the initial content of each control by field name; when null, an empty
        /// table is used, so every field starts empty.
        /// </summary>
        public DynamicForm(DialogConfigDynamic config,CiTable<string> values = null)
        {
            {
                constructorConfig = config;
                Text = config.Title;
                if (values==null) values = new CiTable<string>();

                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                TableLayoutPanel tlpBase = new TableLayoutPanel() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 2, ColumnCount = 1 };
                // One extra row is reserved for the empty Label added below, which occupies the
                // first row of the panel.
                TableLayoutPanel tmain = new TableLayoutPanel() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = config.Lines.Count()+1, ColumnCount = 1 };
                GroupBox groupBox = new GroupBox() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Text = "Parameters" };
                groupBox.Controls.Add(tmain);
                tlpBase.Controls.Add(groupBox);
                tmain.Controls.Add(new Label());

                ToolTip tt = new ToolTip();
                // Maps the name of a controlling field to "dependent:rule" entries joined with
                // ';'. For example, a field Port with EnabledIf "Mode=remote" stores
                // "Port:Mode=remote" under "Mode".
                CiTable<string> depFields = new CiTable<string>();
                foreach (DialogField[] line in config.Lines)
                {
                    FlowLayoutPanel flowPanel = new FlowLayoutPanel();
                    tmain.Controls.Add(flowPanel);
                    flowPanel.AutoSize = true;
                    flowPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                    foreach (DialogField item in line)
                    {
                        // A label sizes itself to its text only when the title has at least
                        // AutoResizeLabels characters.
                        if (item.NeedsLabel) flowPanel.Controls.Add(new Label() { Text = item.Title + ":", TextAlign = config.LabelsAlignment, Dock = DockStyle.Fill,AutoSize=item.Title.Length >= config.AutoResizeLabels });
                        flowPanel.Controls.Add(boxes[item.Name] = item.BuildSelector(values[item.Name]));
                        if (item.Tooltip != null) {
                            tt.SetToolTip(boxes[item.Name], item.Tooltip);
                            // At this point the label and the selector are the last two controls,
                            // so Count-2 is the label; the helper button is added only afterwards.
                            if (item.NeedsLabel) tt.SetToolTip(flowPanel.Controls[flowPanel.Controls.Count-2], item.Tooltip);
                        }
                        // The helper is told whether the field is non-reeditable; it may return
                        // null, in which case no button is added.
                        Button hlp = item.Helper(this,boxes[item.Name], config.NonReeditableFields != null && config.NonReeditableFields.Contains(item.Name));
                        if (hlp != null) flowPanel.Controls.Add(hlp);

                        if (item.EnabledIf != null && item.EnabledIf.Length > 0) {
                            string[] parts = item.EnabledIf.Split('=');
                            // Only the first run of word characters and dots counts as the
                            // controlling field, so "Mode!=remote" yields "Mode" and the '!' stays
                            // in the stored rule.
                            Match mRel = Regex.Match(parts[0], @"[\w\.]+");
                            if (mRel.Success) {
                                string toAdd = item.Name + ":" + item.EnabledIf;
                                if (depFields[mRel.Groups[0].Value] == null) depFields[mRel.Groups[0].Value] = toAdd;
                                else depFields[mRel.Groups[0].Value] += ";" + toAdd;
                            }
                        }
                    }
                }
#region fieldValues
                // A non-reeditable field stays editable only while its initial value is empty.
                // Each listed name must be a field built above.
                if (config.NonReeditableFields != null)
                {
                    foreach (var item in config.NonReeditableFields)
                        boxes[item].Enabled = FieldValue(item) == null || FieldValue(item).Length == 0;
                }
#endregion

                TableLayoutPanel buttonsPanel = new TableLayoutPanel() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 1, ColumnCount = 2, Dock = DockStyle.Bottom };

                Controls.Add(tlpBase);
                tlpBase.Controls.Add(buttonsPanel);
                // Added before the error label, so the subclass's button, if any, takes the first
                // cell of the button row.
                AddAdvancedButton(buttonsPanel);

                #region standardButtons
                Label errorLabel = new Label() { ForeColor = System.Drawing.Color.Crimson, Text = "", AutoSize = true };
                buttonsPanel.Controls.Add(errorLabel);
                TableLayoutPanel tableButtons = new TableLayoutPanel() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 1, ColumnCount = 2, Dock = DockStyle.Right };
                Button btnOk = new Button() { Text = "OK", DialogResult = DialogResult.OK };
                Button btnCancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };

                if (config.Mandatory != null)
                {
                    // Clears the error and enables OK, then stops at the first mandatory TextBox
                    // or ComboBox with empty text. NumericUpDown fields re-trigger the check but
                    // never count as empty.
                    EventHandler actionMandatory = (s, a) =>
                      {
                          btnOk.Enabled = true;
                          errorLabel.Text = "";
                          foreach (string item in config.Mandatory)
                          {
                              if (boxes[item] is TextBox) if ((boxes[item] as TextBox).TextLength == 0)
                                  {
                                      errorLabel.Text = config.fieldByName(item).Title + " is empty";
                                      btnOk.Enabled = false;
                                      break;
                                  }
                              if (boxes[item] is ComboBox) if ((boxes[item] as ComboBox).Text.Length == 0)
                                  {
                                      errorLabel.Text = config.fieldByName(item).Title + " is empty";
                                      btnOk.Enabled = false;
                                      break;
                                  }
                          }
                      };
                    foreach (string item in config.Mandatory)
                    {
                        if (boxes[item] is TextBox) (boxes[item] as TextBox).TextChanged += actionMandatory;
                        if (boxes[item] is NumericUpDown) (boxes[item] as NumericUpDown).ValueChanged += actionMandatory;
                        if (boxes[item] is ComboBox) (boxes[item] as ComboBox).SelectedValueChanged += actionMandatory;
                    }
                    // Run once now, so a dialog that opens with empty mandatory fields starts with
                    // OK disabled.
                    actionMandatory(null, null);
                }
                if (depFields.Count > 0)
                {
                    EventHandler actionDependencies = (s, a) =>
                      {
                          // During construction Configuration is still null, so ActualValues
                          // cannot be used; the "creation" sender makes the handler read the
                          // initial values instead.
                          CiTable<string> ctv = "creation".Equals(s) ? values : ActualValues;
                          foreach (string dependents in depFields.Values)
                              foreach (string dependent in dependents.Split(';'))
                              {
                                  // "Port:Mode=remote" splits into ["Port","Mode","remote"];
                                  // "Port:Mode!=remote" gives ["Port","Mode!","remote"], and the
                                  // trailing '!' selects the negated case.
                                  string[] kv = dependent.Split(':', '=');
                                  AppConfig.commonLogger.log("", "Enabled[" + kv[0] + "] = " + kv[1] + "=" + kv[2]);
                                  switch (kv[1][kv[1].Length - 1])
                                  {
                                      default:
                                          // The rule is checked against both "Field.Mode" and
                                          // plain "Mode". The initial values use plain names,
                                          // while ActualValues uses the prefixed form, and
                                          // constants may use either.
                                          boxes[kv[0]].Enabled = kv[2].Equals(ctv["Field." + kv[1]])
                                              || kv[2].Equals(ctv[kv[1]]);
                                          break;
                                      case '!':
                                          boxes[kv[0]].Enabled = !kv[2].Equals(ctv["Field." + kv[1].Substring(0, kv[1].Length - 1)])
                                              && !kv[2].Equals(ctv[kv[1].Substring(0, kv[1].Length - 1)]);
                                          break;
                                  }
                              }
                      };
                    foreach (string item in depFields.Keys)
                    {
                        if (boxes[item] is TextBox) (boxes[item] as TextBox).TextChanged += actionDependencies;
                        if (boxes[item] is NumericUpDown) (boxes[item] as NumericUpDown).ValueChanged += actionDependencies;
                        if (boxes[item] is ComboBox) (boxes[item] as ComboBox).SelectedValueChanged += actionDependencies;
                        if (boxes[item] is CheckBox) (boxes[item] as CheckBox).CheckedChanged += actionDependencies;
                    }
                    // Applies every rule once with the initial values, so dependent fields open in
                    // the correct enabled state.
                    actionDependencies("creation", null);

                }

                tableButtons.Controls.Add(btnOk);
                tableButtons.Controls.Add(btnCancel);
                buttonsPanel.Controls.Add(tableButtons);
                #endregion
            }
        }
        /// <summary>
        /// Starts from the constants of the configured dialog and adds "Field.&lt;name&gt;" for
        /// every control. It needs Configuration, so it can only be called after construction.
        /// </summary>
        public virtual CiTable<string> ActualValues
        {
            get
            {
                CiTable<string> toret = DatabaseProviderConfig.DialogConstants(Configuration.Name);
                foreach (string item in boxes.Keys)
                    toret["Field." + item] = FieldValue(item);
                return toret;
            }
        }

        /// <summary>
        /// A CheckBox is converted by its field's BoolToString; a ComboBox returns the Value of a
        /// selected ListItem, else its text. Any other control returns its text, zero-padded when
        /// its type asks for that.
        /// </summary>
        public string FieldValue(string key)
        {
            if (boxes[key] is CheckBox) return (((Configuration ?? constructorConfig).fieldByName(key) as DialogFieldBool).BoolToString((boxes[key] as CheckBox).Checked));
            if (boxes[key] is ComboBox)
            {
                Object obj = (boxes[key] as ComboBox).SelectedItem;
                if (obj is ListItem) return (obj as ListItem).Value;
                return boxes[key].Text;
            }
            else
            {
                DialogFieldOther dfo;
                try
                {
                    dfo = Configuration.fieldByName(key) as DialogFieldOther;
                    // The 10 characters "string @@ " are stripped from the type, and the remaining
                    // length is the width. With "string @@ 000", the text "7" becomes "007", and
                    // the control itself is updated as well.
                    if (dfo.Type.StartsWith("string @@ 0"))
                    {
                        string zeros = dfo.Type.Substring(10);
                        boxes[key].Text = boxes[key].Text.Trim();
                        while (boxes[key].Text.Length < zeros.Length)
                            boxes[key].Text = "0" + boxes[key].Text;
                    }
                    return boxes[key].Text;
                }
                catch
                {
                    // Reached when Configuration is null (as during construction), the field is
                    // not a DialogFieldOther, or its Type is null; the raw text is returned.
                    return boxes[key].Text;
                }
            }
        }
    }
    class DynamicOptionsForm : DynamicForm
    {
        DialogConfigDynamicInstance conf;
        /// <summary>
        /// Set only by CallExtra. Once set, its "Field." values overlay this form's values in
        /// ActualValues.
        /// </summary>
        DynamicObjectForm extraDialog;
        /// <summary>
        /// Options chosen through the advanced button. When set, Options returns them instead of
        /// building options from the URI.
        /// </summary>
        public DatabaseTranslationOptions _opt = null;
        public DynamicOptionsForm(DialogConfigDynamicInstance config, CiTable<string> values = null) : base(config, values)
        {
            conf = config;
            // string.Join yields an empty string when there are no changers, and in that case the
            // title is left unchanged.
            string changerLabels = string.Join(";",conf.Changers.Select(item=>item+": "+conf.ChangerValueLabel(item)));
            if (changerLabels != null && changerLabels.Length > 0) Text += " (" + changerLabels + ")";
        }
        protected override void AddAdvancedButton(TableLayoutPanel buttonsPanel)
        {
            Button btnAdvanced = new Button() { Text = "Database configuration", AutoSize = true };
            buttonsPanel.Controls.Add(btnAdvanced);
            // Increments the column count so the new button gets its own column next to the error
            // label and the OK/Cancel pair.
            buttonsPanel.ColumnCount++;
            btnAdvanced.Click += (ev, obj) =>
            {
                OptionsDialog optDialog = Options.CreateDialog();
                // Accepting the advanced dialog closes this form with OK, carrying that dialog's
                // options in _opt.
                if (optDialog.ShowDialog(this) == DialogResult.OK)
                {
                    _opt = optDialog.Options;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
        }

        protected override DialogConfigDynamic Configuration
        {
            get
            {
                return conf;
            }
        }
        internal DialogConfigDynamic Config
        {
            get { return conf; }
        }
        public override string CreationServiceUrl
        {
            get
            {
                return AppConfig.commonInterpolation.Vars_Interpolation(conf.CreationServiceUrl, ActualValues);
            }
        }
        public override string CreationServiceExpect
        {
            get
            {
                return AppConfig.commonInterpolation.Vars_Interpolation(conf.CreationServiceExpect, ActualValues);
            }
        }
        /// <summary>
        /// A null or empty auth template gives null rather than an interpolated empty string.
        /// </summary>
        public override string CreationServiceAuth
        {
            get
            {
                string auth = conf.CreationServiceAuth;
                if (auth == null) return null;
                if (auth.Length == 0) return null;
                return AppConfig.commonInterpolation.Vars_Interpolation(conf.CreationServiceAuth, ActualValues);
            }
        }
        /// <summary>
        /// Returns OK when no extra dialog is configured. Otherwise it shows the extra dialog until
        /// the user accepts it: OK with no differing values returns OK, Yes keeps the differences,
        /// No shows the dialog again, Cancel aborts. Closing the extra dialog without OK returns
        /// its result, and any exception is logged and treated as OK.
        /// </summary>
        public DialogResult CallExtra()
        {
            if (conf.CreationServiceExtraDialog == null) return DialogResult.OK;
            try
            {
                extraDialog = new DynamicObjectForm(conf.CreationServiceExtraDialog);
                extraDialog.Owner = this;
                extraDialog.StartPosition = FormStartPosition.CenterParent;

                DialogResult dr;
                while ((dr = extraDialog.ShowDialog(this)) == DialogResult.OK)
                {
                    CiTable<string> changed = extraDialog.CheckCompareValues(ActualValues);
                    // Both a null result and an empty table mean the values agree.
                    if (changed == null) return dr;
                    if (changed.Count == 0) return dr;
                    // Only the first differing key is named, even when several differ.
                    string question = "Value of " + changed.Keys.First() + " differs from the one typed in previous window, are you sure?\n"
                        + "Type 'YES' to confirm, 'NO' to retry, 'Cancel' to abort all";
                    switch (MessageBox.Show(question, "Warn", MessageBoxButtons.YesNoCancel))
                    {
                        case DialogResult.Cancel:
                            return DialogResult.Cancel;
                        case DialogResult.Yes:
                            return DialogResult.OK;
                    }
                }
                return dr;
            }
            catch (Exception e)
            {
                AppConfig.commonLogger.log("", e.Message + "\n" + e.StackTrace);
                return DialogResult.OK;
            }
        }
        public override CiTable<string> ActualValues
        {
            get
            {
                CiTable<string> toret = base.ActualValues;
                // "TB" only when the dialog's DatabaseType is TB; every other value, including TM,
                // gives "TM".
                switch(DatabaseType)
                {
                    case DatabaseType.TM:
                        toret["Auto.DatabaseType"] = "TM";
                        break;
                    case DatabaseType.TB:
                        toret["Auto.DatabaseType"] = "TB";
                        break;
                    default:
                        toret["Auto.DatabaseType"] = "TM";
                        break;
                }
                if (extraDialog!=null) { 
                    // The prefix test ignores case, and only field entries are copied, so the
                    // extra dialog's constants never replace this form's constants.
                    foreach (var item in extraDialog.ActualValues)
                        if (item.Key.StartsWith("Field.",StringComparison.CurrentCultureIgnoreCase))
                            toret[item.Key] = item.Value;
                }

                return toret;
            }
        }
        public override DatabaseTranslationOptions Options
        {
            get
            {
                if (_opt != null) return _opt;

                // The URI is interpolated repeatedly, so a value can itself contain ${...}
                // references. The byte counter allows at most 99 passes, which ends reference
                // cycles.
                CiTable<string> vars = ActualValues;
                string uri = conf.UriString;
                byte count = 100;
                while (uri.Contains("${") && (count -= 1) > 0)
                {
                    uri = AppConfig.commonInterpolation.Vars_Interpolation(uri, vars);
                    // Each error marker left by interpolation is replaced. Variable references in
                    // the original URI are turned into patterns, and the first one whose pattern
                    // matches the missing name supplies the value of its variable, with
                    // parenthesised parts removed. If none matches, the marker is replaced with an
                    // empty string.
                    uri = VarInterpolation.Regex_Error.Replace(uri, (m1) => {
                        string missing = m1.Groups[VarInterpolation.POS_VARNAME].Value;
                        string regex = VarInterpolation.Regex_Variables.Replace(conf.UriString, @"([\w\.]+)");
                        AppConfig.commonLogger.log("", "Recursive var absent: " + missing + "\n\tTrying " + regex);
                        for (Match m2 = Regex.Match(regex, @"\$\{(.+?)\}"); m2.Success; m2 = m2.NextMatch())
                        {
                            AppConfig.commonLogger.log("", "Trying with " + m2.Groups[0]);
                            if (Regex.IsMatch(missing, m2.Groups[1].Value))
                            {
                                string variable = Regex.Replace(m2.Groups[1].Value, @"\(.+?\)", "");
                                AppConfig.commonLogger.log("", "Could work with " + variable + " = " + vars[variable]);
                                if (vars[variable] != null)
                                    return vars[variable];
                            }
                        }
                        return "";
                    });
                }
                AppConfig.commonLogger.log("dynamicform-config", "Options URI = " + uri);
                // new Uri throws on a malformed result. A null result from BuildOptions is turned
                // into an exception that names the configuration.
                DatabaseTranslationOptions opt = DatabaseTranslationProviderFactory.BuildOptions(new Uri(uri));
                if (opt != null) return opt;
                throw new Exception("Configuration error: cannot build uri for " + conf.Name);
            }
        }
    }
    /// <summary>
    /// Behaves exactly like DynamicOptionsForm, except that its extra button opens a ButtonsForm
    /// instead of the database configuration dialog.
    /// </summary>
    class DynamicOptionsFormDefault : DynamicOptionsForm
    {
        public DynamicOptionsFormDefault(DialogConfigDynamicInstance config, CiTable<string> values = null) : base(config, values)
        {
        }
        protected override void AddAdvancedButton(TableLayoutPanel buttonsPanel)
        {
            Button btnAdvanced = new Button() { Text = "Advanced interface", AutoSize = true };
            buttonsPanel.Controls.Add(btnAdvanced);
            buttonsPanel.ColumnCount++;
            btnAdvanced.Click += (ev, obj) =>
            {
                OptionsDialog optDialog = new ButtonsForm();
                if (optDialog.ShowDialog(this) == DialogResult.OK)
                {
                    _opt = optDialog.Options;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
        }
    }
    /// <summary>
    /// Used as the secondary dialog of CallExtra. It adds no button, and its options and service
    /// strings are all null, so only its field values matter.
    /// </summary>
    class DynamicObjectForm : DynamicForm
    {
        private DialogConfigDynamicObject conf;
        public DynamicObjectForm(DialogConfigDynamicObject config, CiTable<string> values = null) : base(config, values)
        {
            conf = config;
        }
        protected override void AddAdvancedButton(TableLayoutPanel buttonsPanel)
        {
        }
        protected override DialogConfigDynamic Configuration
        {
            get
            {
                return conf;
            }
        }
        /// <summary>
        /// Compares this dialog's current values with the first dialog's values; CallExtra treats a
        /// null or empty result as "no differences".
        /// </summary>
        internal CiTable<string> CheckCompareValues(CiTable<string> oriValues)
        {
            return conf.CheckCompareValues(ActualValues, oriValues);
        }
        public override DatabaseTranslationOptions Options
        {
            get
            {
                return null;
            }
        }
        public override string CreationServiceUrl
        {
            get
            {
                return null;
            }
        }
        public override string CreationServiceExpect
        {
            get
            {
                return null;
            }
        }
        public override string CreationServiceAuth
        {
            get
            {
                return null;
            }
        }
    }
}
