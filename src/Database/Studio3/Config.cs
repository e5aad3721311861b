/*
 * Defines the entries of a button list form: a plain label, or a button that opens an options
 * dialog and passes that dialog's result back to the list form. A button's dialog comes either
 * from a fixed URI string or from a DialogConfigDynamic, which reads keys prefixed with its name
 * from a CiTable, falling back to "Common." keys for some settings. The dynamic entry arranges
 * DialogField objects into rows and records changer fields as "value###type" strings. When a
 * changer's value changes, Reconfigure picks value-specific URI, lines and list-service URLs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
	/// <summary>
	/// Each entry builds its own control for the list form, and Title supplies the visible text.
	/// </summary>
	abstract class DialogConfig
	{
		public abstract Control DisplayInList(DatabaseTranslationProviderWinFormsUI.ButtonsForm listForm);
		public string Title { get; set; }
	}
	class DialogConfigLabel : DialogConfig
	{
		public override Control DisplayInList(DatabaseTranslationProviderWinFormsUI.ButtonsForm listForm)
		{
			return new Label { Text=this.Title, TextAlign= System.Drawing.ContentAlignment.BottomCenter };
		}
	}
	abstract class DialogConfigButton : DialogConfig
	{
		public abstract OptionsDialog CreateDialog();
		public override Control DisplayInList(DatabaseTranslationProviderWinFormsUI.ButtonsForm listForm)
		{
			Button button = new Button();
			button.Text = this.Title;
			// Buttons are widened to at least 250 pixels so titles are not clipped.
			if (button.Width < 250) button.Width = 250;
			// The created dialog is stored on the list form before the null check. The list form
			// takes the options dialog's result and then closes, so choosing one button ends the
			// list.
			button.Click += (object Sender, EventArgs e) => {
				OptionsDialog optDialog = listForm.SelectedDialog = CreateDialog();
				if (optDialog == null) throw new Exception("Configuration error: cannot build uri for "+Title);
				listForm.DialogResult = optDialog.ShowDialog(listForm);
				listForm.Close();
			};
			return button;
		}
	}
	class DialogConfigStandard : DialogConfigButton
	{
		public string UriString { get; set; }
		public override OptionsDialog CreateDialog()
		{
			return DatabaseTranslationProviderFactory
			      .BuildOptions(new Uri(UriString))
			      .CreateDialog();
		}
	}

	abstract class DialogConfigDynamic : DialogConfigButton {
		/// <summary>
		/// Each list setting is split on commas and stays null when its key is absent.
		/// </summary>
		public DialogConfigDynamic(string name, CiTable<string> Conf) {
			Name = name;
			Title = Conf[name+".Title"];
			if (Conf[name+".Mandatory"] != null) Mandatory = Conf[name+".Mandatory"].Split(',');
			if (Conf[name+".NonReeditableFields"] != null) NonReeditableFields = Conf[name+".NonReeditableFields"].Split(',');
			if (Conf[name+".NonDefaultReadOnly"] != null) NonDefaultReadOnly = Conf[name+".NonDefaultReadOnly"].Split(',');
			// AutoResizeLabels becomes 0 for "true", the number itself for digits only, and
			// int.MaxValue otherwise or when unset. The per-name key wins over the Common key:
			// "120" gives 120, while "yes" gives int.MaxValue.
			if (Conf[name+".AutoResizeLabels"] != null) {
				if (Conf[name+".AutoResizeLabels"].Equals("true", StringComparison.CurrentCultureIgnoreCase)) AutoResizeLabels = 0;
				else if (Regex.IsMatch(Conf[name+".AutoResizeLabels"], "^\\d+$")) AutoResizeLabels = int.Parse(Conf[name+".AutoResizeLabels"]);
				else AutoResizeLabels = int.MaxValue;
			} else if (Conf["Common.AutoResizeLabels"] != null) {
				if (Conf["Common.AutoResizeLabels"].Equals("true", StringComparison.CurrentCultureIgnoreCase)) AutoResizeLabels = 0;
				else if (Regex.IsMatch(Conf["Common.AutoResizeLabels"], "^\\d+$")) AutoResizeLabels = int.Parse(Conf["Common.AutoResizeLabels"]);
				else AutoResizeLabels = int.MaxValue;
			} else AutoResizeLabels = int.MaxValue;
			// The value must be a ContentAlignment member name such as "TopLeft". An unknown name
			// throws here, outside the try below.
			if (Conf[name+".LabelsAlignment"] != null) LabelsAlignment =  (ContentAlignment) Enum.Parse(typeof(ContentAlignment), Conf[name+".LabelsAlignment"]);
			else if (Conf["Common.LabelsAlignment"] != null) LabelsAlignment =  (ContentAlignment) Enum.Parse(typeof(ContentAlignment), Conf["Common.LabelsAlignment"]);
			else LabelsAlignment = ContentAlignment.MiddleCenter;

			// Errors while building lines are logged and swallowed, so Lines can remain null.
			try {
				SetLines(Conf, null);
			} catch (Exception ex) {
				AppConfig.commonLogger.log("", ex.ToString());
			}
		}

		private void SetLines(CiTable<string> Conf, string newValue) {
			// The Line keys are sorted as strings, so "Line10" comes before "Line2". Each key
			// becomes one row of comma-separated field names.
			List<string> Keys = new List<string>(Conf.Keys.Where(k => k.StartsWith(Name+".Dialog.Line", StringComparison.CurrentCultureIgnoreCase)));
			Keys.Sort();
			if (newValue != null) {
				// Lines for the selected changer value, with dashes turned into underscores, are
				// appended after the base lines.
				List<string> newKeys = new List<string>(Conf.Keys.Where(k => k.StartsWith(Name+".Dialog_"+newValue.Replace('-', '_'), StringComparison.CurrentCultureIgnoreCase)));
				newKeys.Sort();
				Keys.AddRange(newKeys);
			}
			if (Keys.Count > 0) {
				Lines = new DialogField[Keys.Count][];
				for (int a=0; a<Keys.Count; a++) {
					string[] fields = Conf[Keys[a]].Split(',');
					Lines[a] = new DialogField[fields.Count()];
					for (int f=0; f<fields.Count(); f++) Lines[a][f] = DialogField.FieldByConfig(Name, fields[f], Conf, this);
				}
			} else {
				// old style with fields enumerated without lines
				Keys = Conf.Keys.
				           Where(k => k.StartsWith(Name+".Field", StringComparison.CurrentCultureIgnoreCase)).
				           Select(k => k.Substring(Name.Length+7)).
				           Select(k => k.Substring(0,k.IndexOf('.'))).
				           Distinct().
				           ToList();
				// In the old style, a key like "Name.Field.X.Label" yields field "X". Fields are
				// laid out h per row, with h defaulting to 3 when PerLine is missing or
				// unparsable, so 7 fields give rows of 3, 3 and 1.
				int h = 3;
				try { h = int.Parse(Conf[Name+".Dialog.PerLine"]); } catch {}
				if (Keys.Count%h == 0) {
					Lines = new DialogField[Keys.Count/h][];
					for (int b=0; b<Keys.Count/h; b++) Lines[b] = new DialogField[h];
				} else {
					Lines = new DialogField[Keys.Count/h+1][];
					for (int b=0; b<Keys.Count/h; b++) Lines[b] = new DialogField[h];
					Lines[Keys.Count/h] = new DialogField[Keys.Count%h];
				}
				// Field k goes to row k/h, column k%h.
				for (int k=0; k<Keys.Count; k++) Lines[k/h][k%h] = DialogField.FieldByConfig(Name, Keys[k], Conf, this);
			}
		}

		/// <summary>
		/// Builds an entry from ready-made rows, and Name replaces spaces in the title with
		/// underscores.
		/// </summary>
		public DialogConfigDynamic(string title, DialogField[][] lines) {
			Name = title.Replace(' ', '_');
			Title = title;
			Lines = lines;
			LabelsAlignment = ContentAlignment.MiddleRight;
		}
		public string Name { get; private set; }
		public string[] Mandatory { get; private set;}
		public string[] NonReeditableFields { get; private set; }
		public string[] NonDefaultReadOnly { get; private set; }
		public DialogField[][] Lines { get; private set;}
		public int AutoResizeLabels { get; private set; }
		public ContentAlignment LabelsAlignment { get; private set; }
		/// <summary>
		/// Returns the first field whose name matches ignoring case, or null.
		/// </summary>
		public DialogField fieldByName(string name) {
			foreach (DialogField[] fl in Lines) foreach (DialogField f in fl)
			if (f.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)) return f;
			return null;
		}
		public abstract string UriString { get; protected set; }
		/// <summary>
		/// Each text-helped field's list-service URL is recomputed, and the failed cast for any
		/// other field type is ignored.
		/// </summary>
		public virtual void Reconfigure(CiTable<string> Conf, string fieldName, string newValue) {
			AppConfig.commonLogger.log("reconfigure", "Reconfigure["+Name+"] because "+fieldName+" changed to "+newValue);
			UriString = Reconfigure(Conf, fieldName, newValue, "URI");
			SetLines(Conf, newValue);
			foreach (DialogField[] fl in Lines) {
				foreach (DialogField f in fl) {
					try { DialogFieldTextHelped helped = (DialogFieldTextHelped) f; helped.ListServiceUrl = Reconfigure(Conf, fieldName, newValue, "Field."+f.Name+".ListService.URL"); } catch{} 
				}
			}
		}
		/// <summary>
		/// The field must already be registered by AddChanger; the stored value is replaced while
		/// the "###type" suffix is kept. For Name "X", var "URI" and value "en-US", "X.URI_en_US"
		/// is tried before "X.URI".
		/// </summary>
		protected string Reconfigure(CiTable<string> Conf, string fieldName, string newValue, string var) {
			changers[fieldName] = newValue + changers[fieldName].Substring(changers[fieldName].IndexOf("###"));
			string value = Conf[Name+"."+var+"_"+newValue.Replace('-', '_')];
			if (value == null) value = Conf[Name+"."+var];
			if (value == null) { return value; }
			// Only the variable "Field."+fieldName is evaluated, against a temporary table holding
			// the new value. Other variables stay as written.
			value = VarInterpolation.Regex_Variables.Replace(value, (match) => {
			                                                 	if (match.Groups[VarInterpolation.POS_VARNAME].Value.Equals("Field."+fieldName, StringComparison.CurrentCultureIgnoreCase)) {
			                                                 		CiTable<string> Tmp = new CiTable<string>();
			                                                 		Tmp["Field."+fieldName] = newValue;
			                                                 		return VarInterpolation.Evaluate(match, Tmp, Tmp, AppConfig.commonLogger, null);
			                                                 	} else return match.Value;
			                                                 });
			AppConfig.commonLogger.log("reconfigure-detail", "Reconfigure: "+Name+"."+var+" => "+value);
			return value;
		}
		Dictionary<string, string> changers = new Dictionary<string, string>();
		
		internal void AddChanger(DialogFieldChanger changer) {
			// A changer starts with the value "1".
			changers[changer.Name] = "1###"+changer.Type;
		}
		public ICollection<string> Changers { get { return changers.Keys; }}
		public string ChangerValue(string name) {
			return changers[name].Substring(0, changers[name].IndexOf("###"));
		}
		/// <summary>
		/// After "map:", pairs like "1==One|2==Two" map values to labels. The current value "2"
		/// returns "Two", and a value with no pair is returned unchanged.
		/// </summary>
		public string ChangerValueLabel(string name) {
			string value = changers[name].Substring(0, changers[name].IndexOf("###"));
			if (changers[name].Contains("map:")) {
				string[] map = changers[name].Substring(changers[name].IndexOf("map:")+4).Split('|');
				foreach (string m in map) if (value.Equals(m.Substring(0, m.IndexOf("=="))))
					return m.Substring(m.IndexOf("==")+2);
			}
			return value;
			
		}
	}
}
