/*
 * Shows a field whose value can only be changed through a separate modal dialog, and passes each
 * chosen value on to the dialog configurations it affects. The constructor builds an inner field
 * of the same type to supply the actual control, registers itself with every DialogConfigDynamic
 * in applyTo, and reads two access flags from the configuration. Helper connects a Change button
 * to DisplayForm, then selects the returned item in the main combo box and calls Reconfigure on
 * each registered configuration. DisplayForm can also save the choice as a default in the plugin
 * ini file and keeps it in _lastSetVal for the next opening.
 */
using System;
using System.Windows.Forms;

using StudioPlugin.TranslationProvider.Common;
using Sdl.Desktop.IntegrationApi.Extensions;

using System.Collections.Generic;
// A field which uses another dialog (similar to List) to get its value
namespace StudioPlugin.TranslationProvider.Database
{
	class DialogFieldChanger : DialogFieldOther
	{
		private DialogFieldOther subField;
		private DialogConfigDynamic[] applyTo;
		/// <summary>
		/// The last value saved with Set default; when DisplayForm reopens, it is used in
		/// preference to DefaultVal.
		/// </summary>
		private String _lastSetVal = null;
		private CiTable<String> Conf;
		private Boolean restrictedChange;
		private Boolean restrictedChangeSave;
		public DialogFieldChanger (String dialogName, String fieldName, CiTable<String> Conf, DialogConfigDynamic[] applyTo, String typeSpec)
			: base (dialogName, fieldName, Conf, typeSpec.StartsWith ("changer ") ? typeSpec.Substring ("changer ".Length) : typeSpec)
		{
			DialogTitle = Conf [dialogName + ".Field." + fieldName + ".Dialog.Title"];
			subField = new DialogFieldOther (dialogName, fieldName, Conf, Type);
			this.Conf = Conf;
			foreach (DialogConfigDynamic adapt in this.applyTo = applyTo)
				adapt.AddChanger (this);
			// Each flag is true when IsAllowedForCurrent rejects the configured entry; the first
			// disables the Change button and the second removes the Set default button.
			restrictedChange = !DatabaseProviderConfig.IsAllowedForCurrent (Conf [dialogName + ".Field." + Name + ".RestrictedChange"]);
			restrictedChangeSave = !DatabaseProviderConfig.IsAllowedForCurrent (Conf [dialogName + ".Field." + Name + ".RestrictedChangeSave"]);
		}

		public String DialogTitle { get; private set; }
		public override Control BuildSelector (String value)
		{
			Control aControl = subField.BuildSelector (value);
			// The main dialog shows the value read-only, so any change has to go through the
			// Change button.
			aControl.Enabled = false;
			return aControl;
		}

		public override Button Helper (DynamicForm dialog, Control box, Boolean disabled)
		{
			Button button = new Button () {
				Text = "Change",
				Width = 90,
				Enabled = !disabled && !restrictedChange
			};
			button.Click += (ev, obj) => {
				Object res = DisplayForm (dialog);
				if (res != null) {
					(box as ComboBox).SelectedItem = res;
					// Reconfigure receives the raw value: the string itself for list types, or the
					// ListItem key for map types, not the display text.
					String newVal = null;
					if (res is String)
						newVal = res.ToString ();
					if (res is ListItem)
						newVal = (res as ListItem).Value;
					foreach (DialogConfigDynamic adapt in applyTo) {
						adapt.Reconfigure (Conf, Name, newVal);
					}
				}
			};
			return button;
		}

		/// Display helper
		public Object DisplayForm (Form dialog)
		{
			Form listForm = new Form () {
				Text = DialogTitle,
				Width = 270,
				Height = 100
			};
			listForm.Owner = dialog;
			listForm.StartPosition = FormStartPosition.CenterParent;
			TableLayoutPanel panel = new TableLayoutPanel () {
				AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 1, ColumnCount = 2
			};
			listForm.Controls.Add (panel);
			panel.Dock = DockStyle.Top;
			panel.Controls.Add (new Label () { Text = Name });
			Control ctrl = subField.BuildSelector (_lastSetVal != null ? _lastSetVal : DefaultVal);
			panel.Controls.Add (ctrl);
			if (!restrictedChangeSave) {
				TableLayoutPanel panelButton = new TableLayoutPanel () {
					AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 1, ColumnCount = 3
				};
				listForm.Controls.Add (panelButton);
				panelButton.Dock = DockStyle.Bottom;
				panelButton.Controls.Add (new Button () { Text = "OK for now", DialogResult = DialogResult.OK });
				Button setDefaultButton = new Button () { Text = "Set default" };
				panelButton.Controls.Add (setDefaultButton);
				setDefaultButton.Click += (Object ev, EventArgs obj) => {
					try {
						// This throws if the inner control is not a combo box; the error is only
						// logged, and the form still closes with OK.
						Object res1 = (ctrl as ComboBox).SelectedItem;
						if (res1 is String)
							_lastSetVal = res1.ToString ();
						if (res1 is ListItem)
							_lastSetVal = (res1 as ListItem).Value;
						IniFile.ChangeOneValue (AppConfig.Install_Dir + "\\Plugin-Config.ini", "DialogAlternatives", "Changers.Field." + Name + ".Default", _lastSetVal);
					} catch (Exception e) {
						AppConfig.commonLogger.log ("", "Could not save default: " + e.Message);
					}
					listForm.DialogResult = DialogResult.OK;
				};
				panelButton.Controls.Add (new Button () { Text = "Cancel", DialogResult = DialogResult.Cancel });
			} else {
				TableLayoutPanel panelButton = new TableLayoutPanel () {
					AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 1, ColumnCount = 2
				};
				listForm.Controls.Add (panelButton);
				panelButton.Dock = DockStyle.Bottom;
				panelButton.Controls.Add (new Button () { Text = "OK", DialogResult = DialogResult.OK });
				panelButton.Controls.Add (new Button () { Text = "Cancel", DialogResult = DialogResult.Cancel });
			}
			// The selected item is returned only on OK. A control that is not a combo box makes
			// the cast yield null, and the catch then gives a null result, the same as Cancel.
			if (listForm.ShowDialog (dialog) == DialogResult.OK) {
				try {
					ComboBox cBox = ctrl as ComboBox;
					return cBox.SelectedItem;
				} catch {
				}
			} else
				return null;
			return null;
		}
	}
}
