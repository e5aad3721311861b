/*
 * Builds the editing control and the matching regex for a dialog field driven by a type string.
 * The type can be empty, pass..., list:a,b, map:key==text|..., int with an optional range, or
 * string =~ pattern, possibly prefixed with restricted- or changer. The constructor strips
 * restricted- and removes list or map values the local host may not use. DefaultVal resolves and
 * validates the configured default. BuildSelector turns the type into a TextBox, masked TextBox,
 * ComboBox or NumericUpDown. The static ToRegex turns the same type into a capture group that
 * parses existing values.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;
using Sdl.Desktop.IntegrationApi.Extensions;

namespace StudioPlugin.TranslationProvider.Database
{
	// The default field, and a few specialized ones
	class DialogFieldOther : DialogField
	{
		public String Type { get; private set; }
		public String Display { get; private set; }
		/// <summary>
		/// Returns "" when there is no default or when the default fails validation against Type;
		/// interpolation runs only if a $ appears, and it gets empty value tables.
		/// </summary>
		public String DefaultVal {
			get {
				String v = DefaultExpr;
				if (v == null)
					return "";
				if (v.Contains ('$'))
					v = VarInterpolation.Vars_Interpolation (v, new CiTable<String> (), new CiTable<String> (), AppConfig.commonLogger, null);
				if (Type != null && Type.Trim ().Length > 0)
					if (!VarInterpolation.validate (Name, v, Type, AppConfig.commonLogger))
						return "";
				return v;
			}
		}

		public DialogFieldOther (String dialogName, String fieldName, CiTable<String> Conf, String Type)
			: base (dialogName, fieldName, Conf)
		{
			if (Type.StartsWith ("restricted-")) {
				Type = Type.Substring ("restricted-".Length);
				foreach (String k in Conf.Keys)
					if (k.StartsWith (dialogName + ".Field." + fieldName + ".RestrictedValue", StringComparison.CurrentCultureIgnoreCase)) {
						// Keys look like <dialog>.Field.<field>.RestrictedValue<sep><value>, and
						// the offset skips that prefix plus one separator character, so
						// D.Field.F.RestrictedValue.fr yields fr.
						String restricted = k.Substring (dialogName.Length + fieldName.Length + ".RestrictedValue".Length + 8);
						String ips = Conf [k];
						AppConfig.commonLogger.log ("config", "Field " + Name + " has restriction for value " + restricted + " => " + ips);
						// A value survives if any comma-separated entry matches this host's name
						// or addresses; otherwise it is removed from the type string.
						if (!ips.Split (new char[] { ',' }).Any (ip => DatabaseProviderConfig.isValidIP (ip, System.Net.Dns.GetHostEntry (System.Net.Dns.GetHostName ()).AddressList, System.Net.Dns.GetHostName ()))) {
								AppConfig.commonLogger.log ("config", "Our IP is not in the list : deleting " + restricted);
								// The list pattern removes the token together with one adjoining
								// separator, so list:a,b,c without b becomes list:a,c; the map
								// pattern removes key==text and its bar, so map:a==A|b==B|c==C
								// without b becomes map:a==A|c==C.
								if (Type.StartsWith ("list:"))
									Type = Regex.Replace (Type, "(?<=:)" + restricted + "([\\s,]|$)|[\\s,]" + restricted + "(?=[\\s,]|$)", "");
								if (Type.StartsWith ("map:"))
									Type = Regex.Replace (Type, restricted + "==(.+?)(\\||$)", "");
							}
					}
			}
			this.Type = Type;
		}

		public DialogFieldOther (String dialogName, String fieldName, CiTable<String> Conf, String Type, String Display)
			: this (dialogName, fieldName, Conf, Type)
		{
			this.Display = Display;
			AppConfig.commonLogger.log ("dynamicform-detail", "Create field " + fieldName + " Display " + Display);
		}

		// Created dynamically ...
		public DialogFieldOther (String title, String Type)
			: base (title)
		{
			this.Type = Type;
		}

		public override Boolean NeedsLabel { get { return true; } }
		public override Control BuildSelector (String value)
		{
			Control res;
			// With no type the field is free text prefilled with the default; a pass type masks
			// its input and never shows the default.
			if (Type == null)
				res = new TextBox () {
					Text = value != null ? value : DefaultVal,
				};
			else if (Type.StartsWith ("pass", StringComparison.CurrentCultureIgnoreCase))
				res = new TextBox () {
					PasswordChar = '*',
					Text = value != null ? value : ""
				};
			else if (Type.StartsWith ("list:", StringComparison.CurrentCultureIgnoreCase)) {
				ComboBox cbox = new ComboBox ();
				String[] Tokens = Type.Substring ("list:".Length).Split (new Char[] { ' ', ',' });
				Int32 maxLen = 0;
				foreach (String t in Tokens) {
					cbox.Items.Add (t);
					if (t.Length > maxLen)
						maxLen = t.Length;
				}
				if (value != null)
					cbox.SelectedItem = value;
				else
					cbox.SelectedItem = DefaultVal;
				// The width can only shrink: a longest token of 5 characters gives 75 pixels, and
				// that applies only if it is narrower than the default width.
				if (maxLen * 10 + 25 < cbox.Width)
					cbox.Width = maxLen * 10 + 25;
				res = cbox;
			} else if (Type.StartsWith ("map:", StringComparison.CurrentCultureIgnoreCase)) {
				ComboBox cbox = new ComboBox ();
				// Each entry is key==text. The key becomes ListItem.Value and the text becomes
				// what is displayed, and the item whose key equals the value (or the default) is
				// selected.
				foreach (String t in Type.Substring ("map:".Length).Split (new Char[] { '|' }))
					cbox.Items.Add (new ListItem () {
						Value = t.Substring (0, t.IndexOf ("==")),
						Text = t.Substring (t.IndexOf ("==") + 2)
					});
				if (value == null)
					value = DefaultVal;
				foreach (Object Item in cbox.Items)
					if (Item is ListItem) {
						if ((Item as ListItem).Value.Equals (value)) {
							cbox.SelectedItem = Item;
							break;
						}
					} else if (Item is String) {
						if (Item.Equals (value)) {
							cbox.SelectedItem = Item;
							break;
						}
					}
				res = cbox;
			} else if (Type.StartsWith ("int")) {
				// We could have values for this
				NumericUpDown numeric = new NumericUpDown () {
					TextAlign = HorizontalAlignment.Right,
				};
				// The range comes from two digit runs with something between them, so int 1-10
				// gives 1 to 10. Without a range the limits are 0 to Int32.MaxValue. A parse
				// failure, or a value outside the range, is ignored and leaves the control's own
				// setting.
				Match m = Regex.Match (Type, "(\\d+)(\\D+)(\\d+)");
				if (m.Success) {
					try {
						numeric.Minimum = Int32.Parse (m.Groups [1].Value);
						numeric.Maximum = Int32.Parse (m.Groups [3].Value);
					} catch {
					}
				} else {
					numeric.Minimum = 0;
					numeric.Maximum = Int32.MaxValue;
				}
				if (value != null) {
					try {
						numeric.Value = Int32.Parse (value);
					} catch {
					}
				} else if (DefaultExpr != null) {
					try {
						numeric.Value = Int32.Parse (DefaultVal);
					} catch {
					}
				}
				res = numeric;
			} else if (Type.StartsWith ("string")) {
				// We could have values for this
				TextBox box = new TextBox ();
				// Only types longer than the string =~ prefix are handled here; s is the rest of
				// the type, and it is read as a pattern when that prefix is present.
				if (Type.Length > "string =~ ".Length) {
					String s = Type.Substring ("string =~ ".Length);
					Match m;
					if ((m = Regex.Match (s, ":(\\d+)\\s*$")).Success) {
						box.Width = Int32.Parse (m.Groups [1].Value) * 15;
						if (box.Width > 400)
							box.Width = 400;
					}
					if (Type.StartsWith ("string =~ ")) {
						// The pattern becomes a sample of its widest form. For example,
						// \d{3}-[A-Z]{2} becomes 000-UU, and x+ or x* becomes 30 copies of x. The
						// sample's length then sets MaxLength and the width, here 6 and 90.
						s = s.Replace ("\\d", "0").Replace ("\\w", "W");
						s = s.Replace ("[A-Z]", "U").Replace ("[a-z]", "L").Replace ("[A-Za-z]", "A").Replace ("[A-Za-z0-9_]", "W");
						s = Regex.Replace (s, "(.)[\\+\\*]", item => {
							StringBuilder res1 = new StringBuilder ();
							for (Int32 i = 0; i < 30; i++)
								res1.Append (item.Groups [1].Value);
							return res1.ToString ();
						});
						s = Regex.Replace (s, "(.)\\{(\\d+)(,\\d+)?\\}", m1 => {
							Int32 max = Int32.Parse (m1.Groups [3].Success ? m1.Groups [3].Value.Substring (1) : m1.Groups [2].Value);
							StringBuilder res1 = new StringBuilder ();
							for (Int32 i = 0; i < max; i++)
								res1.Append (m1.Groups [1].Value);
							return res1.ToString ();
						});
						AppConfig.commonLogger.log ("dynamicform", "Format for " + Type + " = " + s);
					}
					// The text falls back to the validated default, and when there is no default,
					// to the sample itself, so an empty field shows its expected format.
					box.Text = value != null ? value : DefaultExpr != null ? DefaultVal : s;
					AppConfig.commonLogger.log ("", "Reformat " + box.Text + " as " + Display);
					if (Display != null)
						box.Text = VarInterpolation.FormatString (box.Text, Display);
					box.MaxLength = s.Length;
					box.Width = s.Length * 15;
					if (box.Width > 400)
						box.Width = 400;
					// Purely numeric samples, such as 000 or 00.00, are aligned to the right.
					if (Regex.IsMatch (s, "^\\d+(\\.\\d+)?$"))
						box.TextAlign = HorizontalAlignment.Right;
				}
				res = box;
			} else
				res = new TextBox () {
					Text = DefaultVal
				};

			return res;
		}
		public override String ToRegex (Boolean mandatory, Boolean capture, Match m)
		{
			return ToRegex (Type, Name, mandatory, capture, m);
		}

		// Used by restricted tables
		public static String ToRegex (String type, String name, Boolean mandatory, Boolean capture, Match m)
		{
			// Force a capturing subgroup
			if (!capture)
				return "(?:" + ToRegex (type, name, mandatory, true, m).Substring (1);
			else if (type == null || type.Trim ().Length == 0)
				return mandatory ? "(.+)" : "(.*)";
			else if (type.StartsWith ("changer", StringComparison.CurrentCultureIgnoreCase))
				// The changer has already been resolved to a default if test failed
				return ToRegex (type.Substring ("changer".Length).Trim (), name, mandatory, capture, m);
			else if (type.StartsWith ("restricted-", StringComparison.CurrentCultureIgnoreCase))
				return ToRegex (type.Substring ("restricted-".Length).Trim (), name, mandatory, capture, m);
			else if (type.StartsWith ("list:", StringComparison.CurrentCultureIgnoreCase)) {
				// Each token is evaluated with Field.<name> set to the token itself, so any
				// references in it resolve against the match m; list:a,b with mandatory set gives
				// (a|b).
				String[] tokens = type.Substring ("list:".Length).Split (new Char[] { ' ', ',' });
				CiTable<String> linfo = new CiTable<string> ();
				for (Int32 i = 0; i < tokens.Length; i++) {
					// Force resolution of ${Alternate...}
					// the previous version of the field is already resolved into $1 ...
					linfo ["Field." + name] = tokens [i];
					tokens [i] = VarInterpolation.Evaluate (m, linfo, linfo, AppConfig.commonLogger, null);
				}
				return "(" + String.Join ("|", tokens) + ")" + (mandatory ? "" : "?");
			} else if (type.StartsWith ("map:", StringComparison.CurrentCultureIgnoreCase)) {
				// Only the map keys go into the regex, so map:a==A|b==B gives (a|b), or (a|b)?
				// when optional. The non-capturing variant replaces the opening ( of this result
				// with (?:.
				String[] tokens = type.Substring ("map:".Length).Split (new Char[] { '|' });
				for (Int32 i = 0; i < tokens.Length; i++)
					tokens [i] = tokens [i].Substring (0, tokens [i].IndexOf ("=="));
				CiTable<String> minfo = new CiTable<string> ();
				for (Int32 i = 0; i < tokens.Length; i++) {
					// Force resolution of ${Alternate...}
					// the previous version of the field is already resolved into $1 ...
					minfo ["Field." + name] = tokens [i];
					tokens [i] = VarInterpolation.Evaluate (m, minfo, minfo, AppConfig.commonLogger, null);
				}
				return "(" + String.Join ("|", tokens) + ")" + (mandatory ? "" : "?");
			} else
				return VarInterpolation.FieldTypeToRegex (type) + (mandatory ? "" : "?");
		}
	}
}
