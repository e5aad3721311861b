/*
 * Lists configuration files by title in a list box, each item keeping its file name as value,
 * under a check box and OK and Cancel buttons that set the form's dialog result. A caller can set
 * SelectedFileName beforehand to preselect a file, then read SelectedFileName and AsIs once the
 * form closes.
 */
using System.Linq;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>
    /// Lets the user pick one of the configuration files of [Config.Files], to use as it is or as the template of a new one.
    /// </summary>
    public class ListFilesForm : Form
    {
        private readonly ListBox files = new ListBox() { Name = "Files", Width = 400, Height = 150 };
        private readonly CheckBox asIs = new CheckBox() { Name = "AsIs", Text = "Use the file as it is (else copy it for this memory)", AutoSize = true };

        /// <param name="configFiles">title => file name</param>
        public ListFilesForm(CiTable<string> configFiles)
        {
            Text = "Configuration files";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            StartPosition = FormStartPosition.CenterParent;
            // Each item shows the title and carries the file name; items follow the table's
            // enumeration order.
            foreach (var pair in configFiles) files.Items.Add(new ListItem() { Text = pair.Key, Value = pair.Value });
            var layout = new FlowLayoutPanel() { FlowDirection = FlowDirection.TopDown, AutoSize = true };
            layout.Controls.Add(files);
            layout.Controls.Add(asIs);
            var ok = new Button() { Name = "OK", Text = "OK", DialogResult = DialogResult.OK };
            layout.Controls.Add(ok);
            layout.Controls.Add(new Button() { Name = "Cancel", Text = "Cancel", DialogResult = DialogResult.Cancel });
            Controls.Add(layout);
            // Enter activates OK.
            AcceptButton = ok;
        }

        public string SelectedFileName
        {
            // Null when no item is selected.
            get { return files.SelectedItem == null ? null : ((ListItem)files.SelectedItem).Value; }
            // Matches the file name exactly, case included; a null or unknown name finds no item,
            // and setting SelectedItem to null clears the selection.
            set { files.SelectedItem = files.Items.Cast<ListItem>().FirstOrDefault(item => item.Value == value); }
        }

        public bool AsIs
        {
            get { return asIs.Checked; }
        }
    }
}
