/*
 * Builds an options dialog from a dynamic dialog configuration, with one flow row per configured
 * line holding optional labels, a selector control, tooltips and helper controls. The controls are
 * kept by field name in boxes, which FieldValue reads back and ActualValues merges with the
 * dialog's constants under "Field." keys. Mandatory fields are rechecked on every edit, which
 * disables OK and shows an error while one is empty. Subclasses add their own button through
 * AddAdvancedButton during this constructor and provide Configuration.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using System.Drawing;

namespace StudioPlugin.TranslationProvider.Database
{
	internal abstract class DynamicForm : OptionsDialog
	{
		protected abstract void AddAdvancedButton(TableLayoutPanel buttonsPanel);
		protected abstract DialogConfigDynamic Configuration { get; }
		/// <summary>
		/// Maps each field name to the control that edits it, and is the only place field values
		/// are read from.
		/// </summary>
		private CiTable<Control> boxes = new CiTable<Control>();
		private DialogConfigDynamic constructorConfig; // Configuration of the subclass is not set while this constructor runs
		public DynamicForm(DialogConfigDynamic config, CiTable<string> values=null)
		{
			constructorConfig = config;
			Text = config.Title;
			// A null values table is swapped for an empty one so that every field's initial-value
			// lookup has a table to read.
			if (values == null) values = new CiTable<string>();
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			var mainPanel = new TableLayoutPanel()
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				RowCount = 2,
				ColumnCount = 1
			};
			var contentPanel = new TableLayoutPanel()
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				RowCount = config.Lines.Count() + 1,
				ColumnCount = 1
			};
			var grouper = new GroupBox()
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				Text = "Parameters"
			};
			grouper.Controls.Add(contentPanel);
			mainPanel.Controls.Add(grouper);
			// This blank label fills the extra first row that RowCount reserves with its "+ 1".
			contentPanel.Controls.Add(new Label());
			var toolTip = new ToolTip();
			foreach (var line in config.Lines)
			{
				var jart = new FlowLayoutPanel();
				contentPanel.Controls.Add(jart);
				jart.AutoSize = true;
				jart.AutoSizeMode = AutoSizeMode.GrowAndShrink;
				foreach (var field in line)
				{
					if (field.NeedsLabel) jart.Controls.Add(new Label()
					{
						Text = field.Title + ":",
						TextAlign = config.LabelsAlignment,
						Dock = DockStyle.Fill,
						AutoSize = field.Title.Length >= config.AutoResizeLabels
					});
					jart.Controls.Add(boxes[field.Name] = field.BuildSelector(values[field.Name]));
					if (field.Tooltip != null)
					{
						toolTip.SetToolTip(boxes[field.Name], field.Tooltip);
						if (field.NeedsLabel)
							toolTip.SetToolTip(jart.Controls[jart.Controls.Count - 2], field.Tooltip);
					}
					var helper = field.Helper(this, boxes[field.Name], 
						config.NonReeditableFields != null &&
						config.NonReeditableFields.Contains(field.Name));
					if (helper != null) jart.Controls.Add(helper);
				}
			}
			if (config.NonReeditableFields != null)
			{
				// A non-reeditable field stays editable only while its current value is empty, so
				// a prefilled value locks it.
				foreach (var nie in config.NonReeditableFields) boxes[nie].Enabled = (FieldValue(nie) == null || FieldValue(nie).Length == 0);
			}
			var buttonsPanel = new TableLayoutPanel()
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				RowCount = 1,
				ColumnCount = 2,
				Dock = DockStyle.Bottom
			};
			Controls.Add(mainPanel);
			mainPanel.Controls.Add(buttonsPanel);
			// custom interface
			AddAdvancedButton(buttonsPanel);
			// error text
			var errorLabel = new Label()
			{
				ForeColor = Color.Crimson,
				Text = "",
				AutoSize = true
			};
			buttonsPanel.Controls.Add(errorLabel);
			// standard buttons
			var standardButtonsPanel = new TableLayoutPanel()
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				RowCount = 1,
				ColumnCount = 2,
				Dock = DockStyle.Right
			};
			var btnOk = new Button()
			{
				Text = "OK",
				DialogResult = DialogResult.OK
			};
			var btnCancel = new Button()
			{
				Text = "Cancel",
				DialogResult = DialogResult.Cancel
			};
			if (config.Mandatory != null)
			{
				// Checks the mandatory fields in order and stops at the first empty TextBox or
				// ComboBox, naming only that field. A NumericUpDown is wired to trigger the check
				// but is never reported as empty.
				var mandatoryChecker = new EventHandler((s, a) =>
				{
					btnOk.Enabled = true;
					errorLabel.Text = "";
					foreach (var key in config.Mandatory)
					{
						if (boxes[key] is TextBox)
							if ((boxes[key] as TextBox).TextLength == 0)
							{
								errorLabel.Text = config.fieldByName(key).Title + " is empty";
								btnOk.Enabled = false;
								break;
							}
						if (boxes[key] is ComboBox)
							if ((boxes[key] as ComboBox).Text.Length == 0)
							{
								errorLabel.Text = config.fieldByName(key).Title + " is empty";
								btnOk.Enabled = false;
								break;
							}
					}
				});
				foreach (var key in config.Mandatory)
				{
					if (boxes[key] is TextBox) (boxes[key] as TextBox).TextChanged += mandatoryChecker;
					if (boxes[key] is NumericUpDown) (boxes[key] as NumericUpDown).ValueChanged += mandatoryChecker;
					if (boxes[key] is ComboBox) (boxes[key] as ComboBox).SelectedValueChanged += mandatoryChecker;
				}
				// This first run sets the initial OK state and message before any edit happens.
				mandatoryChecker(null, null);
			}
			standardButtonsPanel.Controls.Add(btnOk);
			standardButtonsPanel.Controls.Add(btnCancel);
			buttonsPanel.Controls.Add(standardButtonsPanel);
		}
		public virtual CiTable<string> ActualValues
		{
			get
			{
				// The dialog constants come first and each control then adds "Field.<name>"; a
				// field "host" is stored as "Field.host".
				var ret = DatabaseProviderConfig.DialogConstants(Configuration.Name);
				foreach (var key in boxes.Keys)
					ret["Field." + key] = FieldValue(key);
				return ret;
			}
		}
		public string FieldValue(string key)
		{
			// For a CheckBox, the boolean is turned into text by the field's own DialogFieldBool,
			// which falls back to the constructor's configuration while the subclass's is still
			// null.
			if (boxes[key] is CheckBox) return (((Configuration ?? constructorConfig).fieldByName(key) as DialogFieldBool)
				.BoolToString((boxes[key] as CheckBox).Checked));
			else if (boxes[key] is ComboBox)
			{
				var cbx = boxes[key] as ComboBox;
				var ob = cbx.SelectedItem;
				// A selected ListItem yields its Value, while free text typed into the combo
				// yields the displayed text.
				if (ob is ListItem) return (ob as ListItem).Value;
				else return boxes[key].Text;
			}
			else
			{
				try
				{
					// Configuration is still null during construction, so this throws there and
					// the catch returns the raw text without padding.
					var df = Configuration.fieldByName(key) as DialogFieldOther;
					if (df.Type.StartsWith("string @@ 0"))
					{
						// The type prefix "string @@ " is 10 characters long, so zeros is the pad
						// pattern. For the type "string @@ 0000", the text " 42 " is trimmed,
						// padded to "0042" and written back into the control.
						var zeros = df.Type.Substring(10);
						boxes[key].Text = boxes[key].Text.Trim();
						while (boxes[key].Text.Length < zeros.Length)
							boxes[key].Text = "0" + boxes[key].Text;
					}
					return boxes[key].Text;
				}
				catch
				{
					return boxes[key].Text;
				}
			}
		}
	}
}
