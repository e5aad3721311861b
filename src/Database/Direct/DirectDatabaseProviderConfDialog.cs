/*
 * Builds the settings dialog for a PostgreSQL-table memory: one field per connection option, each
 * filled from the given NpgsqlTranslationOptions. The callback passed to AddButtons copies every
 * field's text back into that same options object, which Options returns.
 */
using StudioPlugin.TranslationProvider.DynamicDialogs;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
    /// <summary>
    /// Settings of a memory in a PostgreSQL table reached through Npgsql.
    /// </summary>
    public class DirectDatabaseProviderConfDialog : ProtocolConfDialog
    {
        private readonly NpgsqlTranslationOptions options;

        public DirectDatabaseProviderConfDialog(NpgsqlTranslationOptions options)
            : base(DatabaseProviderConfig.ProtocolName("direct", "{0} access"), "direct")
        {
            this.options = options;
            var server = AddField("server", "Server", options.Server);
            var port = AddField("port", "Port", options.Port.ToString());
            var database = AddField("database", "Database", options.Catalog);
            var table = AddField("table", "Table", options.Table);
            var user = AddField("userid", "User", options.UserId);
            var password = AddField("userpass", "Password", options.UserPassword, true);
            AddButtons(() =>
            {
                options.Server = server.Text;
                int portNumber;
                // Text that is not a whole number, such as "abc" or an empty field, also gives 0.
                options.Port = int.TryParse(port.Text, out portNumber) ? portNumber : 0; // 0: the default port
                options.Catalog = database.Text;
                options.Table = table.Text;
                options.UserId = user.Text;
                options.UserPassword = password.Text;
            });
        }

        /// <summary>
        /// Returns the instance passed in, so changes made by the callback are visible through it.
        /// </summary>
        public override DatabaseTranslationOptions Options { get { return options; } }
    }
}
