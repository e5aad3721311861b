/*
 * Describes the entries of a database-selection list and turns each into a control: a plain label,
 * or a button that builds an options dialog, shows it modally over the list form and then closes
 * that form with the dialog's result. A button entry builds its dialog in one of two ways: from a
 * fixed URI through the provider factory, or from keys in a properties table that share a name
 * prefix. Those keys set the title, field lists, label layout and rows of fields. A dynamic entry
 * also keeps a table of changer fields, and Reconfigure uses a changer's selected value to swap in
 * value-specific URI, line and list-service settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>
    /// configuration of the dialogs
    /// usually used in list of buttons for the different DB deliverd
    /// </summary>
    abstract class DialogConfig
    {
        public string Title { get; set; }

        /// <summary>
        /// Each subclass returns a new control for the list form; only buttons use the form, to
        /// hand it the chosen dialog and result.
        /// </summary>
        public abstract Control DisplayInList(DatabaseProviderWinFormsUI.ButtonsForm listForm);
    }

    /// <summary>
    /// configuration of a simple label dialog
    /// </summary>
    class DialogConfigLabel : DialogConfig
    {
        public override Control DisplayInList(DatabaseProviderWinFormsUI.ButtonsForm listForm)
        {
            return new Label
            {
                Text = Title,
                TextAlign = ContentAlignment.BottomCenter
            };
        }
    }

    /// <summary>
    /// config of a dialog activated via a button
    /// </summary>
    abstract class DialogConfigButton : DialogConfig
    {
        public override Control DisplayInList(DatabaseProviderWinFormsUI.ButtonsForm listForm)
        {
            var button = new Button {Text = Title};
            // Widens the button to at least 250 pixels; a wider width is left unchanged.
            if (button.Width < 250)
                button.Width = 250;
            button.Click += (sender, e) =>
                                {
                                    // The dialog is stored on the list form before the null check,
                                    // so the form holds the selection even when building failed
                                    // and the exception follows.
                                    var dialog = listForm.SelectedDialog = CreateDialog();
                                    if (dialog == null)
                                        throw new Exception("Configuration error: cannot build uri for " + Title);
                                    dialog.DatabaseType = listForm.DatabaseType;
                                    // The modal result becomes the list form's result, and the
                                    // list form is closed whatever the user chose.
                                    listForm.DialogResult = dialog.ShowDialog(listForm);
                                    listForm.Close();
                                };
            return button;
        }

        public abstract OptionsDialog CreateDialog();
    }

    /// <summary>
    /// one of the standard config
    /// </summary>
    class DialogConfigStandard : DialogConfigButton
    {
        public string UriString { get; set; }

        public override OptionsDialog CreateDialog()
        {
            // UriString must be an absolute URI, since the Uri constructor throws otherwise; the
            // factory turns it into options that create the dialog.
            return DatabaseTranslationProviderFactory.BuildOptions(new Uri(UriString)).CreateDialog();
        }
    }

    /// <summary>
    /// configuration of a dialog from the options.properties files
    /// </summary>
    abstract class DialogConfigDynamic : DialogConfigButton
    {
        /// <summary>
        /// Maps each changer field name to "value###type": the current value before the marker, and
        /// after it the changer type, possibly with a "map:" label list.
        /// </summary>
        Dictionary<string, string> changers = new Dictionary<string, string>();

        /// <summary>
        /// Reads every setting from keys that begin with name and a dot; list settings are
        /// comma-separated, and a missing key reads as null and leaves that property null.
        /// </summary>
        public DialogConfigDynamic(string name, CiTable<string> Conf)
        {
            Name = name;
            Title = Conf[name + ".Title"];
            if (Conf[name + ".Mandatory"] != null)
                Mandatory = Conf[name + ".Mandatory"].Split(',');
            if (Conf[name + ".NonReeditableFields"] != null)
                NonReeditableFields = Conf[name + ".NonReeditableFields"].Split(',');
            if (Conf[name + ".NonDefaultReadOnly"] != null)
                NonDefaultReadOnly = Conf[name + ".NonDefaultReadOnly"].Split(',');
            // The name-specific key wins over the Common key, and int.MaxValue is used when both
            // are absent: "true" gives 0, all digits give that number and any other text gives
            // int.MaxValue, so "15" yields 15 and "no" yields int.MaxValue.
            if (Conf[name + ".AutoResizeLabels"] != null)
                if (Conf[name + ".AutoResizeLabels"].Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    AutoResizeLabels = 0;
                else
                    if (Regex.IsMatch(Conf[name + ".AutoResizeLabels"], @"^\d+$"))
                        AutoResizeLabels = int.Parse(Conf[name + ".AutoResizeLabels"]);
                    else
                        AutoResizeLabels = int.MaxValue;
            else
                if (Conf["Common.AutoResizeLabels"] != null)
                    if (Conf["Common.AutoResizeLabels"].Equals("true", StringComparison.CurrentCultureIgnoreCase))
                        AutoResizeLabels = 0;
                    else
                        if (Regex.IsMatch(Conf["Common.AutoResizeLabels"], @"^\d+$"))
                            AutoResizeLabels = int.Parse(Conf["Common.AutoResizeLabels"]);
                        else
                            AutoResizeLabels = int.MaxValue;
                else
                    AutoResizeLabels = int.MaxValue;

            // Enum.Parse needs the exact member name, such as "TopLeft"; the name-specific key
            // wins over Common, and MiddleCenter is used when both are absent.
            if (Conf[name + ".LabelsAlignment"] != null)
                LabelsAlignment = (ContentAlignment)Enum.Parse(typeof(ContentAlignment), Conf[name + ".LabelsAlignment"]);
            else
                if (Conf["Common.LabelsAlignment"] != null)
                    LabelsAlignment = (ContentAlignment)Enum.Parse(typeof(ContentAlignment), Conf["Common.LabelsAlignment"]);
                else
                    LabelsAlignment = ContentAlignment.MiddleCenter;
            // Errors while building the rows are logged instead of thrown, so the entry is still
            // created and listed.
            try
            {
                SetLines(Conf, null);
            }
            catch (Exception e)
            {
                AppConfig.commonLogger.log("", e.ToString());
            }
        }

        /// <summary>
        /// Builds Lines, the rows of fields in the dialog; explicit line keys take priority, and
        /// only when none exist are the fields laid out from their Field keys in rows of fixed
        /// size.
        /// </summary>
        private void SetLines(CiTable<string> Conf, string newValue)
        {
            var linenames = new List<string>(Conf.Keys.Where((k) => k.StartsWith(Name + ".Dialog.Line", StringComparison.CurrentCultureIgnoreCase)));
            // The sort compares strings, so Line10 comes before Line2.
            linenames.Sort();
            if (newValue != null)
            {
                // With a changer value such as "a-b", keys starting with name + ".Dialog_a_b" are
                // appended after the common lines, so value-specific rows follow the shared ones.
                var newLinenames = new List<string>(Conf.Keys.Where((k) => k.StartsWith(Name + ".Dialog_" + newValue.Replace('-', '_'), StringComparison.CurrentCultureIgnoreCase)));
                newLinenames.Sort();
                linenames.AddRange(newLinenames);
            }

            if (linenames.Count > 0)
            {
                // with ".Line\d" priority
                Lines = new DialogField[linenames.Count][];

                for (int j = 0; j < linenames.Count; j++)
                {
                    // Each line key holds a comma-separated list of field names, and each name
                    // becomes one DialogField in the given order.
                    var names = Conf[linenames[j]].Split(',');
                    Lines[j] = new DialogField[names.Count()];

                    for (int k = 0; k < names.Count(); k++)
                        Lines[j][k] = DialogField.FieldByConfig(Name, names[k], Conf, this);
                }
            }
            else
            {
                // Strips name + ".Field." and keeps the text up to the next dot, so with name "Db"
                // the keys "Db.Field.Host.Label" and "Db.Field.Host.Type" both yield the single
                // field name "Host".
                linenames = Conf.Keys.Where((k) => k.StartsWith(Name + ".Field", StringComparison.CurrentCultureIgnoreCase)).Select((k) => k.Substring(Name.Length + 7)).Select((k) => k.Substring(0, k.IndexOf('.'))).Distinct().ToList();
                var fieldsPerLine = 3;
                // A missing or non-numeric PerLine key leaves the default of 3.
                try
                {
                    fieldsPerLine = int.Parse(Conf[Name + ".Dialog.PerLine"]); // standard 3 fields per line
                }
                catch
                {
                }


                // Every row is full except possibly the last: 7 fields at 3 per line give rows of
                // 3, 3 and 1, and no fields give an empty Lines array.
                if (linenames.Count % fieldsPerLine == 0)
                {
                    Lines = new DialogField[linenames.Count / fieldsPerLine][];
                    for (int j = 0; j < linenames.Count / fieldsPerLine; j++)
                        Lines[j] = new DialogField[fieldsPerLine];
                }
                else
                {
                    Lines = new DialogField[linenames.Count / fieldsPerLine + 1][];
                    for (int j = 0; j < linenames.Count / fieldsPerLine; j++)
                        Lines[j] = new DialogField[fieldsPerLine];
                    Lines[linenames.Count / fieldsPerLine] = new DialogField[linenames.Count % fieldsPerLine];
                }
                // Field l goes to row l / fieldsPerLine and column l % fieldsPerLine, so at 3 per
                // line the fifth field (l = 4) lands in row 1, column 1.
                for (int l = 0; l < linenames.Count; l++)
                    Lines[l / fieldsPerLine][l % fieldsPerLine] = DialogField.FieldByConfig(Name, linenames[l], Conf, this);
            }
        }

        /// <summary>
        /// Builds an entry from ready-made rows instead of a table; Name is the title with spaces
        /// turned into underscores, the string lists stay null, and AutoResizeLabels keeps 0, the
        /// value that "true" gives in the table-driven constructor.
        /// </summary>
        public DialogConfigDynamic(string title, DialogField[][] lines)
        {
            Name = title.Replace(' ', '_');
            Title = title;
            Lines = lines;
            LabelsAlignment = ContentAlignment.MiddleRight;
        }

        public string Name { get; private set; }
        public string[] Mandatory { get; private set; }
        public string[] NonReeditableFields { get; private set; }
        public string[] NonDefaultReadOnly { get; private set; }
        public DialogField[][] Lines { get; private set; }

        public int AutoResizeLabels { get; private set; }
        public ContentAlignment LabelsAlignment { get; private set; }

        /// <summary>
        /// Searches all rows for the first field whose name matches, ignoring case, and returns
        /// null when none does.
        /// </summary>
        public DialogField fieldByName(string name)
        {
            foreach (var line in Lines)
                foreach (var fld in line)
                    if (fld.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        return fld;
            return null;
        }

        public abstract string UriString { get; protected set; }

        public virtual void Reconfigure(CiTable<string> Conf, string fieldName, string newValue)
        {
            // A changer choice first rewrites the URI, then rebuilds the rows including the
            // value-specific lines, and finally recomputes the list-service URL of every helped
            // text field in the new rows.
            UriString = Reconfigure(Conf, fieldName, newValue, "URI");
            SetLines(Conf, newValue);
            foreach (var line in Lines)
                foreach (var fld in line)
                {
                    // Fields that are not DialogFieldTextHelped fail the cast and are skipped by
                    // the empty catch.
                    try
                    {
                        var fldh = (DialogFieldTextHelped)fld;
                        fldh.ListServiceUrl = Reconfigure(Conf, fieldName, newValue, "Field." + fld.Name + ".ListService.URL");
                    }
                    catch
                    {
                    }
                }
        }

        /// <summary>
        /// Returns the setting var for newValue, with references to the changer field resolved to
        /// newValue, or null when neither the value-specific key nor the plain key exists.
        /// </summary>
        protected string Reconfigure(CiTable<string> Conf, string fieldName, string newValue, string var)
        {
            // fieldName must already be registered by AddChanger; its value part is replaced and
            // its type kept, so "1###list" with newValue "2" becomes "2###list".
            changers[fieldName] = newValue + changers[fieldName].Substring(changers[fieldName].IndexOf("###"));
            // Dashes become underscores in the key suffix, so value "en-US" with var "URI" looks
            // up name + ".URI_en_US" before name + ".URI".
            var v = Conf[Name + "." + var + "_" + newValue.Replace('-', '_')];
            if (v == null)
                v = Conf[Name + "." + var];
            if (v == null)
                return v;

            var vi = new VarInterpolation(AppConfig.commonLogger, new CiTable<string>());
            // Only variable references naming Field.<fieldName> are evaluated, against a fresh
            // table that holds just newValue; all other references are left as written.
            v = VarInterpolation.Regex_Variables.Replace(v, (match) =>
                {
                    if (match.Groups[VarInterpolation.POS_VARNAME].Value.Equals("Field." + fieldName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        vi.Fields["Field." + fieldName] = newValue;
                        return vi.Evaluate(match, vi.Fields, null);
                    }
                    return match.Value;
                });
            AppConfig.commonLogger.log("config", "Reconfigure: " + Name + "." + var + " => " + v);
            return v;
        }

        internal void AddChanger(DialogFieldChanger changer)
        {
            // A new changer starts with value "1" and keeps its type after the ### marker.
            changers[changer.Name] = "1###" + changer.Type;
        }

        /// <summary>
        /// Returns the live key collection of the changer table, so it reflects changers added
        /// later.
        /// </summary>
        public ICollection<string> Changers
        {
            get
            {
                return changers.Keys;
            }
        }

        public string ChangerValue(string name)
        {
            // Returns the text before the ### marker: the value last set by Reconfigure, or the
            // initial "1".
            return changers[name].Substring(0, changers[name].IndexOf("###"));
        }

        public string ChangerValueLabel(string name)
        {
            var v = changers[name].Substring(0, changers[name].IndexOf("###"));
            if (changers[name].Contains("map:"))
            {
                // The text after "map:" is a |-separated list of value==label pairs; the first
                // pair whose value equals the current one exactly gives the label, so
                // "2###map:1==Test|2==Prod" yields "Prod", and an unmatched value is returned as
                // it is.
                var map = changers[name].Substring(changers[name].IndexOf("map:") + 4).Split('|');
                foreach (var kvs in map)
                    if (v.Equals(kvs.Substring(0, kvs.IndexOf("=="))))
                        return kvs.Substring(kvs.IndexOf("==") + 2);
            }
            return v;
        }
    }
}
