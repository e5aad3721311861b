/*
 * Shows one changer field as a row of a list form: its title as a label, a combo box built from
 * the field's default value, and the field's helper control. The wrapped field is exposed through
 * `AsField`, which `DynamicRecognition.Reconfigure` uses to look up recognized values by field
 * name.
 */
using System.Windows.Forms;
using DatabaseTranslationProviderWinFormsUI;


namespace StudioPlugin.TranslationProvider.Database
{
  class DialogConfigChanger : DialogConfig
  {
    private DialogFieldChanger field;

    public DialogConfigChanger(DialogFieldChanger field) {
      this.field = field;
    }

    public override Control DisplayInList(ButtonsForm listForm)
    {
      var panel = new TableLayoutPanel() {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        RowCount = 1,
        ColumnCount = 3
      };
      panel.Controls.Add(new Label() { AutoSize = true, Text = field.Title + ":", Dock = DockStyle.Fill });
      // The `as` cast gives null if the field's selector is not a `ComboBox`.
      ComboBox helpBox = field.BuildSelector(field.DefaultVal) as ComboBox;
      panel.Controls.Add(helpBox);
      // The helper gets no dialog and is disabled; the base `DialogField.Helper` returns null
      // unless a subclass overrides it.
      panel.Controls.Add(field.Helper(null, helpBox, false));
      return panel;
    }

    internal DialogFieldChanger AsField { get {return field; } }
  }
}
