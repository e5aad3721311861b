/*
 * Adds a lookup button to a text field; the button queries a configured HTTP service and lets the
 * user pick one of the returned values. The constructor reads the field's URL, credentials, line
 * pattern and value template, each from the dialog-specific key with a Common fallback. On click,
 * Helper fills these in with the dialog's current values and sends a GET. Each response line that
 * matches becomes a list entry, and on OK the selected entry is copied into the field's text box.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using StudioPlugin.TranslationProvider.Common;
using Sdl.Desktop.IntegrationApi.Extensions;
using System.Net;
using System.IO;
using System.Text;

// This is a type "Other", e.g. a text field
// Adds a button with a REST web service to URL, suggest the result as a list to choose a value
namespace StudioPlugin.TranslationProvider.Database
{
	class DialogFieldTextHelped : DialogFieldOther
	{
		public String ListServiceUrl { get; internal set; }
		public String ListServiceAuth { get; private set; }
		public String ListServiceExpect { get; private set; }
		public String ListServiceValue { get; private set; }
		public DialogFieldTextHelped (String dialogName, String fieldName, CiTable<String> Conf, String Type, String Display)
			: base (dialogName, fieldName, Conf, Type, Display)
		{
			ListServiceUrl = Conf [dialogName + ".Field." + fieldName + ".ListService.Url"];
			if (ListServiceUrl == null || ListServiceUrl.Length == 0)
				ListServiceUrl = Conf ["Common.Field." + fieldName + ".ListService.Url"];
			ListServiceAuth = Conf [dialogName + ".Field." + fieldName + ".ListService.Auth"];
			if (ListServiceAuth == null || ListServiceAuth.Length == 0)
				ListServiceAuth = Conf ["Common.Field." + fieldName + ".ListService.Auth"];
			ListServiceExpect = Conf [dialogName + ".Field." + fieldName + ".ListService.Expect"];
			if (ListServiceExpect == null || ListServiceExpect.Length == 0)
				ListServiceExpect = Conf ["Common.Field." + fieldName + ".ListService.Expect"];
			ListServiceValue = Conf [dialogName + ".Field." + fieldName + ".ListService.Value"];
			if (ListServiceValue == null || ListServiceValue.Length == 0)
				ListServiceValue = Conf ["Common.Field." + fieldName + ".ListService.Value"];
		}
		public override Button Helper (DynamicForm dialog, Control box, Boolean disabled)
		{
			Button button = new Button () {
				Text = "...",
				Width = 50,
				Enabled = !disabled
			};
			button.Click += (ev, obj) => {
				Form listForm = new Form () {
					Text = "Existing memories",
					Width = 300,
					Height = 230
				};
				ListBox list = new ListBox () {
					Height = 150
				};
				listForm.Controls.Add (list);
				list.Dock = DockStyle.Top;
				// Values already entered in the dialog are used to fill in the URL, credentials
				// and line pattern.
				CiTable<String> previous = dialog.ActualValues;
				HttpWebRequest request = WebRequest.Create (VarInterpolation.Vars_Interpolation (ListServiceUrl, previous, previous, AppConfig.commonLogger, null)) as HttpWebRequest;
				request.Method = "GET";
				if (ListServiceAuth != null && ListServiceAuth.Length > 0) {
					String auth = VarInterpolation.Vars_Interpolation (ListServiceAuth, dialog.ActualValues, dialog.ActualValues, AppConfig.commonLogger, null);
					// The filled-in auth string is sent as HTTP Basic credentials, UTF-8 encoded
					// in Base64; the Basic scheme expects it in the form user:password.
					request.Headers.Add ("Authorization", "Basic " + Convert.ToBase64String (Encoding.UTF8.GetBytes (auth)));
				}
				DatabaseInstanceConfig localConf = new DatabaseInstanceConfig ();
				// The local proxy is used unless the system default proxy is set to bypass this
				// address.
				if (WebRequest.DefaultWebProxy == null || !WebRequest.DefaultWebProxy.IsBypassed (request.RequestUri)) {
					request.Proxy = localConf.GetLocalHttpProxy (request.RequestUri.Host, AppConfig.commonLogger);
				}
				try {
					using (Stream stream = request.GetResponse ().GetResponseStream ()) {
						using (StreamReader sr = new StreamReader (stream)) {
							String exp = VarInterpolation.Vars_Interpolation (ListServiceExpect, previous, previous, AppConfig.commonLogger, null);
							AppConfig.commonLogger.log ("dynamicform-check", "Searching for " + exp);
							String line;
							while ((line = sr.ReadLine ()) != null) {
								AppConfig.commonLogger.log ("dynamicform-check-detailed", "RECEIVED: " + line);
								Match match = Regex.Match (line, exp);
								if (match.Success)
									list.Items.Add (Regex.Replace (ListServiceValue, "\\$(\\d+)", m => match.Groups [Int32.Parse (m.Groups [1].Value)].Value));
							}
						}
					}
				} catch (Exception e) { // the list stays empty
					// Any failure in the request or while reading is logged, and the list still
					// opens with whatever entries were collected up to that point.
					AppConfig.commonLogger.log ("", "List service " + request.RequestUri + ": " + e.Message);
				}
				TableLayoutPanel panelButton = new TableLayoutPanel () {
					AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, RowCount = 1, ColumnCount = 2
				};
				listForm.Controls.Add (panelButton);
				panelButton.Dock = DockStyle.Bottom;
				panelButton.Controls.Add (new Button () { Text = "OK", DialogResult = DialogResult.OK });
				panelButton.Controls.Add (new Button () { Text = "Cancel", DialogResult = DialogResult.Cancel });
				// The text box changes only when OK is pressed with an entry selected.
				if (listForm.ShowDialog (dialog) == DialogResult.OK && list.SelectedItem != null)
					box.Text = list.SelectedItem.ToString ();
			};
			return button;
		}
	}
}
