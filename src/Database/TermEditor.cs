/*
 * Lays out a term editing panel as a two-column table, labels on the left: source, target, note,
 * an editable property grid and a save button. The set methods fill the fields from an existing
 * entry, and setProperties leaves out the field named Note because the note has its own box.
 * SaveTerm, run by the button, turns the grid rows into name and value pairs and passes them with
 * the three texts to Provider, which has to be assigned before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Sdl.Terminology.TerminologyProvider.Core;

namespace StudioPlugin.TranslationProvider.Database
{
    /// <summary>
    /// Shows a term (source, target, note and properties) and saves it into the termbase.
    /// </summary>
    public class TermEditor : UserControl
    {
        internal readonly TextBox source = new TextBox() { Name = "source", Dock = DockStyle.Fill };
        internal readonly TextBox target = new TextBox() { Name = "target", Dock = DockStyle.Fill };
        internal readonly TextBox note = new TextBox() { Name = "note", Dock = DockStyle.Fill, Multiline = true };
        /// <summary>
        /// AllowUserToAddRows keeps an empty new row at the bottom for typing another property;
        /// SaveTerm skips that row.
        /// </summary>
        internal readonly DataGridView properties = new DataGridView() { Dock = DockStyle.Fill, ColumnCount = 2, AllowUserToAddRows = true };
        internal readonly Button save = new Button() { Name = "save", Text = "Save term", Dock = DockStyle.Right };

        public DatabaseTerminologyProvider Provider { get; set; }

        public TermEditor()
        {
            properties.Columns[0].HeaderText = "Property";
            properties.Columns[1].HeaderText = "Value";
            // Five rows: three text fields, the property grid and the save button.
            var layout = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
            // The label column is fixed at 80 pixels; the field column takes the remaining width.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label() { Text = "Source" }, 0, 0);
            layout.Controls.Add(source, 1, 0);
            layout.Controls.Add(new Label() { Text = "Target" }, 0, 1);
            layout.Controls.Add(target, 1, 1);
            layout.Controls.Add(new Label() { Text = "Note" }, 0, 2);
            layout.Controls.Add(note, 1, 2);
            layout.Controls.Add(new Label() { Text = "Properties" }, 0, 3);
            layout.Controls.Add(properties, 1, 3);
            layout.Controls.Add(save, 1, 4);
            Controls.Add(layout);
            save.Click += (sender, e) => SaveTerm();
        }

        public void setSource(string text) { source.Text = text; }
        public void setTarget(string text) { target.Text = text; }
        public void setNote(string text) { note.Text = text; }

        public void setProperties(IList<IEntryField> fields)
        {
            // Clears the rows of the previously shown term before adding the new fields.
            properties.Rows.Clear();
            foreach (IEntryField field in fields)
                if (!field.Name.Equals("Note", StringComparison.CurrentCultureIgnoreCase))
                    properties.Rows.Add(field.Name, field.Value);
        }

        /// <summary>
        /// Adds the term shown into the provider's termbase.
        /// </summary>
        public void SaveTerm()
        {
            // Rows without a name are dropped, and a missing value becomes an empty string, e.g. a
            // row ("Domain", null) gives the pair ("Domain", "").
            var props = properties.Rows.Cast<DataGridViewRow>()
                .Where(row => !row.IsNewRow && row.Cells[0].Value != null)
                .Select(row => new KeyValuePair<string, string>(row.Cells[0].Value.ToString(), (row.Cells[1].Value ?? "").ToString()))
                .ToList();
            Provider.AddTermToGlossary(source.Text, target.Text, note.Text, props);
        }
    }
}
