/*
 * Serves two uses with one layout. The options constructor edits the URL, user and password of a
 * REST memory and copies them into the options on OK. The proxy constructor asks only for proxy
 * credentials, showing the address when the proxy is a WebProxy that has one. GetCredentials
 * builds a NetworkCredential from the user and password fields either constructor created.
 */
using System.Net;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.DynamicDialogs;

namespace StudioPlugin.TranslationProvider.Database.Rest
{
    /// <summary>
    /// Settings of a memory on a REST TM server; or, built from a proxy, the proxy's user and password.
    /// </summary>
    public class RestDatabaseProviderConfDialog : ProtocolConfDialog
    {
        private readonly RestDatabaseTranslationOptions options;
        /// <summary>
        /// Kept as fields, unlike url, so GetCredentials can read them after the dialog closes.
        /// </summary>
        private readonly TextBox user, password;

        public RestDatabaseProviderConfDialog(RestDatabaseTranslationOptions options)
            : base(DatabaseProviderConfig.ProtocolName("rest", "{0} access"), "rest")
        {
            this.options = options;
            var url = AddField("url", "URL", options.URL);
            user = AddField("userid", "User", options.UserId);
            password = AddField("userpass", "Password", options.UserPassword, true);
            AddButtons(() =>
            {
                options.URL = url.Text;
                options.UserId = user.Text;
                options.UserPassword = password.Text;
            });
        }

        /// <summary>
        /// Here options stays null, so Options returns null; the OK callback does nothing and the
        /// configuration button is left out.
        /// </summary>
        public RestDatabaseProviderConfDialog(IWebProxy proxy)
            : base("Proxy authentication", "proxy")
        {
            WebProxy webProxy = proxy as WebProxy;
            if (webProxy != null && webProxy.Address != null) AddControl("Proxy", new Label() { Text = webProxy.Address.ToString(), AutoSize = true });
            user = AddField("userid", "User", "");
            password = AddField("userpass", "Password", "", true);
            AddButtons(() => { }, false);
        }

        public override DatabaseTranslationOptions Options { get { return options; } }

        public ICredentials GetCredentials()
        {
            // The texts are read when this is called, so it reflects what the user typed before
            // closing.
            return new NetworkCredential(user.Text, password.Text);
        }
    }
}
