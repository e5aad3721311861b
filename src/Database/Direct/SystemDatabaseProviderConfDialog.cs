/*
 * Builds the ODBC settings dialog on ProtocolConfDialog: an editable combo box offers the
 * registered data source names but also accepts a typed one, and text fields hold the table, user
 * and password. The options are left untouched until OK runs the callback given to AddButtons,
 * which then copies all four texts back.
 */
using System.Linq;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.DynamicDialogs;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
    /// <summary>
    /// Settings of a memory reached through an ODBC data source; the DSN is one of the PostgreSQL ones registered.
    /// </summary>
    public class SystemDatabaseProviderConfDialog : ProtocolConfDialog
    {
        private readonly OdbcOptions options;

        public SystemDatabaseProviderConfDialog(OdbcOptions options)
            : base(DatabaseProviderConfig.ProtocolName("ODBC", "{0} access"), "odbc")
        {
            this.options = options;
            var dsn = new ComboBox() { Name = "DSN", Width = 250, Text = options.DSN ?? "" };
            // Cast<object> is needed because Items.AddRange takes an object array.
            dsn.Items.AddRange(OdbcOptions.ExistingConnections.Cast<object>().ToArray());
            AddControl("Data source", dsn);
            var table = AddField("table", "Table", options.Table);
            var user = AddField("userid", "User", options.UserId);
            var password = AddField("userpass", "Password", options.UserPassword, true);
            // The lambda reads the controls only when OK is clicked, so Cancel leaves the options
            // as they were.
            AddButtons(() =>
            {
                options.DSN = dsn.Text;
                options.Table = table.Text;
                options.UserId = user.Text;
                options.UserPassword = password.Text;
            });
        }

        /// <summary>
        /// Returns the same object passed to the constructor, so the caller sees the values written
        /// on OK.
        /// </summary>
        public override DatabaseTranslationOptions Options { get { return options; } }
    }
}
