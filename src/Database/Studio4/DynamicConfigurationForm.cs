/*
 * Supplies the concrete dialog configurations and field types behind the dynamic options forms.
 * DialogField.FieldByConfig resolves a field's type from dialog-specific keys, then Common keys,
 * and picks the matching subclass. Each field builds its own control and a regex fragment through
 * ToRegex, which the URI recognizer splices into its patterns. DialogFieldBool maps a checkbox to
 * configurable true and false strings and patterns.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Concurrent;

using DatabaseProviderWinFormsUI;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
	/// <summary>
	/// Shares its base configuration and differs only in the form it opens.
	/// </summary>
	internal class DialogConfigDynamicInstanceDefault : DialogConfigDynamicInstance
	{
		public DialogConfigDynamicInstanceDefault (string name, CiTable<string> Conf):base(name, Conf)
		{ }

		public override OptionsDialog CreateDialog()
		{
			return new DynamicOptionsFormDefault (this, null);
		}
	}

	internal class DialogConfigDynamicObject: DialogConfigDynamic
	{
		public DialogConfigDynamicObject (string name, CiTable<string> Conf):base(name, Conf)
		{
			AppConfig.commonLogger.log ("", "Created dynamic dialog: " + name);
		}

		// Generation of default object form
		public DialogConfigDynamicObject (string title, DialogField[][] lines):base(title, lines)
		{ }

		/// <summary>
		/// Object dialogs carry no URI template: the getter always yields null and the setter
		/// discards the value.
		/// </summary>
		public override string UriString {get{return null;} protected set{return;}}

		public override OptionsDialog CreateDialog()
		{
			return new DynamicObjectForm(this, null);
		}
	}

	internal class DialogConfigChanger : DialogConfig
	{
		private DialogFieldChanger field;

		public DialogConfigChanger (DialogFieldChanger field)
		{
			this.field = field;
		}

		/// <summary>
		/// Lays out the changer's title, a selector built for its default value, and its helper in
		/// a single three-column row.
		/// </summary>
		public override Control DisplayInList(ButtonsForm listForm)
		{
			TableLayoutPanel panel = new TableLayoutPanel() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 1, ColumnCount = 3 };
			panel.Controls.Add (new Label () { AutoSize = true, Text = field.Title + ":", Dock = DockStyle.Fill });
			ComboBox box = field.BuildSelector(field.DefaultVal) as ComboBox;
			panel.Controls.Add (box);
			panel.Controls.Add (field.Helper (null, box, false));
			return panel;
		}
	}

	internal abstract class DialogField
	{
		public string Name {get; private set;}
		public string Title {get; private set;}
		public string DefaultExpr {get; protected set;}
		public string Tooltip {get; private set;}

		/// <summary>
		/// Title, tooltip and default each fall back from &lt;dialog&gt;.Field.&lt;name&gt; to
		/// Common.Field.&lt;name&gt;. A title containing '$' is interpolated, and a missing title
		/// becomes the field name. Default also falls back when empty; title and tooltip fall back
		/// only when absent.
		/// </summary>
		public DialogField(string dialogName, string fieldName, CiTable<string> Conf)
		{
			Name = fieldName;
			Title = Conf [dialogName + ".Field." + fieldName + ".Title"];
			if (Title == null)
				Title = Conf ["Common.Field." + fieldName + ".Title"];
			if (Title != null)
				if (Title.Contains ("$"))
					Title = AppConfig.commonInterpolation.Vars_Interpolation(Title, Conf, null);
			if (Title == null)
				Title = Name;
			Tooltip = Conf [dialogName + ".Field." + fieldName + ".Tooltip"];
			if (Tooltip == null)
				Tooltip = Conf ["Common.Field." + fieldName + ".Tooltip"];
			DefaultExpr = Conf [dialogName + ".Field." + fieldName + ".Default"];
			if ((DefaultExpr == null) || (DefaultExpr.Length == 0))
				DefaultExpr = Conf ["Common.Field." + fieldName + ".Default"];
		}

		/// <summary>
		/// Builds a field without configuration; Name is the title with spaces turned into
		/// underscores.
		/// </summary>
		public DialogField(string title)
		{
			Title = title;
			Name = title.Replace(' ','_');
		}

		/// <summary>
		/// A Common.Type.&lt;type&gt; entry replaces the type once, as an alias. An absent type
		/// becomes "", which yields DialogFieldOther unless a list service URL is set.
		/// </summary>
		public static DialogField FieldByConfig(string dialogName, string fieldName, CiTable<string> Conf, DialogConfigDynamic dconf)
		{
			string type = Conf[dialogName + ".Field." + fieldName + ".Type"];
			if (type == null)
				type = Conf [ "Common.Field." + fieldName + ".Type" ];
			if (type != null)
				if ((Conf [ "Common.Type." + type ]) != null)
					type = Conf [ "Common.Type." + type ];
			if (type != null) {
				if (type.Contains ("$")) type = AppConfig.commonInterpolation.Vars_Interpolation(type, Conf, null);
			} else {
				type = "";
			}

			string helperUri = Conf[dialogName + ".Field." + fieldName + ".ListService.Url"];
			if ((helperUri == null) || (helperUri.Length == 0))
				helperUri = Conf [ "Common.Field." + fieldName + ".ListService.Url" ];

			// Order matters: a bool type wins over a list service URL, which in turn wins over a
			// changer type.
			if (type.StartsWith ("bool"))
				return new DialogFieldBool (dialogName, fieldName, Conf, dconf, type.Split (new char[]{' '}));
			else if ((helperUri != null) && (helperUri.Length > 0))
				return new DialogFieldTextHelped(dialogName, fieldName, Conf, type);
			else if (type.StartsWith ("changer"))
				return new DialogFieldChanger (dialogName, fieldName, Conf, new DialogConfigDynamic[]{ dconf }, type);
			else
				return new DialogFieldOther(dialogName, fieldName, Conf, type);
		}

		public abstract bool NeedsLabel{get;}

		public abstract Control BuildSelector(string value);

		public virtual Button Helper(DynamicForm dialog, Control box, bool enabled)
		{
			return null;
		}

		public abstract string ToRegex(bool mandatory, bool capture, Match m);
	}

	internal class DialogFieldBool: DialogField
	{
		/// <summary>
		/// Whether the checkbox auto-sizes; set when the title is longer than the dialog's
		/// AutoResizeLabels.
		/// </summary>
		private bool resize;
		private Regex TrueRe;
		private Regex FalseRe;
		private string TrueStr;
		private string FalseStr;

		public DialogFieldBool(string dialogName, string fieldName, CiTable<string> Conf, DialogConfigDynamic dconf, string[] values):base(dialogName, fieldName, Conf)
		{
			// values is the type split on spaces. A single word uses true/false, or integer or
			// non-blank tests when it contains "int" or "str". "bool Y" makes Y true and blank
			// false. "bool Y N" uses Y and N both as patterns and as output strings.
			switch (values.Length) {
				case 1:
					if (values[0].ToLower().Contains ("int")) {
						// In integer mode any non-zero character counts as true, so "10" is true.
						// False must be 0, optionally with zero decimals or a zero exponent, such
						// as "0.00".
						TrueRe = new Regex ("[^0]");
						FalseRe = new Regex ("^0(\\.0+)?([Ee]0+)?$");
						TrueStr = "1";
						FalseStr = "0";
					} else if (values[0].ToLower().Contains("str")) {
						TrueRe = new Regex (@"\S");
						FalseRe = new Regex (@"^\s*$");
						TrueStr = "true";
						FalseStr = "";
				} else {
						TrueRe = new Regex ("true", RegexOptions.IgnoreCase);
						FalseRe = new Regex ("false", RegexOptions.IgnoreCase);
						TrueStr = "true";
						FalseStr = "false";
					}
					break;
				case 2:
					TrueRe = new Regex (values [1]);
					FalseRe = new Regex (@"^\s*$");
					TrueStr = values[1];
					FalseStr = "";
					break;
				case 3:
					TrueRe = new Regex (values [1]);
					FalseRe = new Regex (values [2]);
					TrueStr = values [1];
					FalseStr = values [2];
					break;
			}
			resize = (Title.Length > dconf.AutoResizeLabels);
		}

		public override bool NeedsLabel {get{return false;}}

		public override Control BuildSelector(string value)
		{
			CheckBox chk = new CheckBox () {
				Text = Title, 
				TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
				Checked = false, AutoSize = resize };
			// A supplied value takes priority over the default expression, and both are tested
			// with the unanchored true pattern. With neither, the box stays unchecked.
			if (value != null)
				chk.Checked = TrueRe.IsMatch (value);
			else if (DefaultExpr != null)
				chk.Checked = TrueRe.IsMatch (DefaultExpr);
			return chk;
		}

		public override string ToRegex (bool mandatory, bool capture, Match m)
		{
			// When false is written as blank text the group is always optional, since absence
			// means false; otherwise it is optional only for non-mandatory fields. For example,
			// "bool Y N", mandatory and capturing, gives (Y|N).
			if ((FalseStr == null) || (FalseStr.Trim().Length == 0))
				return @"("+(capture?"":"?:")+TrueRe.ToString()+@")?";
			else
				return @"("+(capture?"":"?:")+TrueRe.ToString()+@"|"+FalseRe.ToString()+@")"+(mandatory?"":"?");
		}

		/// <summary>
		/// Returns the configured output strings, for example "1" and "0" in integer mode.
		/// </summary>
		public string BoolToString(bool val)
		{
			return val ? TrueStr : FalseStr;
		}
	}
}
