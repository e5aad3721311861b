/*
 * Turns a configured boolean field into a check box, and into a regex fragment that matches stored
 * text. The constructor picks, from the values array, the patterns that recognise true and false
 * text and the strings written back for each state. BuildSelector ticks the box when the true
 * pattern matches, ToRegex combines both patterns, and BoolToString turns a box state back into
 * text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using StudioPlugin.TranslationProvider.Common;
using Sdl.Desktop.IntegrationApi.Extensions;

namespace StudioPlugin.TranslationProvider.Database
{
	// A boolean displayed as a check box
	class DialogFieldBool : DialogField
	{
		private Boolean resize;
		private Regex TrueRe;
		private Regex FalseRe;
		private String TrueStr;
		private String FalseStr;
		public DialogFieldBool (String dialogName, String fieldName, CiTable<String> Conf, DialogConfigDynamic dconf, String[] values)
			: base (dialogName, fieldName, Conf)
		{
			// One entry picks a preset by type name. Two entries give a custom true pattern with
			// blank as false. Three give both patterns, and each pattern is also the string that
			// is written.
			switch (values.Length) {
			case 1:
				if (values [0].ToLower ().Contains ("int")) {
					TrueRe = new Regex ("[^0]");
					FalseRe = new Regex ("^0(\\.0+)?([Ee]0+)?$");
					TrueStr = "1";
					FalseStr = "0";
				} else if (values [0].ToLower ().Contains ("str")) {
					TrueRe = new Regex ("\\S");
					FalseRe = new Regex ("^\\s*$");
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
				FalseRe = new Regex ("^\\s*$");
				TrueStr = values [1];
				FalseStr = "";
				break;
			case 3:
				TrueRe = new Regex (values [1]);
				FalseRe = new Regex (values [2]);
				TrueStr = values [1];
				FalseStr = values [2];
				break;
			}
			resize = Title.Length > dconf.AutoResizeLabels;
		}

		public override Boolean NeedsLabel { get { return false; } }
		public override Control BuildSelector (String value)
		{
			CheckBox res = new CheckBox () {
				Text = Title,
				TextAlign = ContentAlignment.MiddleCenter,
				Checked = false,
				AutoSize = resize
			};
			// A supplied value wins over the default expression; with the int preset, "0" or
			// "0.00" leaves the box clear and "5" ticks it.
			if (value != null)
				res.Checked = TrueRe.IsMatch (value);
			else if (DefaultExpr != null)
				res.Checked = TrueRe.IsMatch (DefaultExpr);

			return res;
		}
		public override String ToRegex (Boolean mandatory, Boolean capture, Match m)
		{
			// With a blank false string the group is always optional, because an empty match
			// stands for false; the int preset with mandatory set gives ([^0]|^0(\.0+)?([Ee]0+)?$)
			// with no trailing ?.
			if (FalseStr == null || FalseStr.Trim ().Length == 0)
				return "(" + (capture ? "" : "?:") + TrueRe.ToString () + ")?";
			else
				return "(" + (capture ? "" : "?:") + TrueRe.ToString () + "|" + FalseRe.ToString () + ")" + (mandatory ? "" : "?");
		}
		public String BoolToString (Boolean val)
		{
			return val ? TrueStr : FalseStr;
		}

	}
}
