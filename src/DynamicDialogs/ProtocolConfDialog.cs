using System;
using System.Windows.Forms;

namespace StudioPlugin.TranslationProvider.DynamicDialogs
{
    /// <summary>
    /// A protocol's own settings dialog: one labelled field per option, the configuration button, OK and Cancel.
    /// The options are written from the fields when OK is clicked.
    /// </summary>
    public abstract class ProtocolConfDialog : OptionsDialog
    {
        /// <summary>
        /// Two columns, so controls are added as label and field pairs, and the call order sets the
        /// layout.
        /// </summary>
        private readonly TableLayoutPanel layout = new TableLayoutPanel() { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        private readonly string win;

        protected ProtocolConfDialog(string title, string win)
        {
            this.win = win;
            Text = title;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(layout);
        }

        /// <summary>Adds a text field named as its option, shown or locked as [DialogDefaults] hidden and forced say.</summary>
        protected TextBox AddField(string name, string title, string value, bool password = false)
        {
            var box = new TextBox() { Name = name, Text = value ?? "", Width = 250, UseSystemPasswordChar = password };
            var label = new Label() { Text = title, AutoSize = true, Anchor = AnchorStyles.Left };
            layout.Controls.Add(label);
            layout.Controls.Add(box);
            // The status is applied after adding so the pair gets its enabled and visible state
            // immediately.
            changeStatus(win, name, box, label);
            return box;
        }

        protected void AddControl(string title, Control control)
        {
            layout.Controls.Add(new Label() { Text = title, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(control);
        }

        /// <summary>Adds the buttons; onOk writes the fields into the options.</summary>
        protected void AddButtons(Action onOk, bool withConfig = true)
        {
            var buttons = new FlowLayoutPanel() { AutoSize = true };
            var ok = new Button() { Name = "OK", Text = "OK", DialogResult = DialogResult.OK };
            // The OK button's DialogResult closes the form only after this handler runs, so onOk
            // still reads the fields.
            ok.Click += (sender, e) => onOk();
            buttons.Controls.Add(ok);
            buttons.Controls.Add(new Button() { Name = "Cancel", Text = "Cancel", DialogResult = DialogResult.Cancel });
            if (withConfig)
            {
                var config = new Button() { Name = "Config", Text = "Configuration...", AutoSize = true };
                config.Click += btnConfig_Click;
                buttons.Controls.Add(config);
            }
            layout.Controls.Add(buttons);
            layout.SetColumnSpan(buttons, 2);
            // Enter triggers OK, which runs onOk.
            AcceptButton = ok;
        }

        /// <summary>
        /// Protocol dialogs have no creation service, so all three values are null.
        /// </summary>
        public override string CreationServiceUrl { get { return null; } }
        public override string CreationServiceAuth { get { return null; } }
        public override string CreationServiceExpect { get { return null; } }
    }
}
