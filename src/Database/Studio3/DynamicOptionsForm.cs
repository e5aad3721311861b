/*
 * Turns the dynamic form's values into database options by repeatedly interpolating the
 * configuration's URI template and passing the result to the provider factory. The
 * creation-service strings are interpolated from the same values. An optional extra dialog can
 * contribute more "Field." values, and the advanced button can replace the whole result with
 * options from another dialog stored in _opt, which Options then returns directly.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{

	internal class DynamicOptionsForm : DynamicForm
	{
		DialogConfigDynamicInstance conf;
		private DynamicObjectForm extraDialog;
		public DatabaseTranslationOptions _opt = null;

		public DynamicOptionsForm(DialogConfigDynamicInstance config, CiTable<string> values = null)
			: base(config, values)
		{
			this.conf = config;
			// Each changer is listed with its value label and appended to the title, so one
			// changer "lang" labelled "English" adds " (lang: English)". With no changers the
			// joined string is empty and the title is unchanged.
			var changyl = String.Join(";", conf.Changers
				.Select(item => item + ": " + conf.ChangerValueLabel(item)));
			if (changyl != null && changyl.Length > 0)
				this.Text += " (" + changyl + ")";
		}
		protected override void AddAdvancedButton(TableLayoutPanel buttonsPanel)
		{
			var btnAdvanced = new Button()
			{
				Text = "Database configuration",
				AutoSize = true
			};
			buttonsPanel.Controls.Add(btnAdvanced);
			// The base panel was created with two columns, so one column is added for this button.
			buttonsPanel.ColumnCount++;
			btnAdvanced.Click += new EventHandler((ev, obj) =>
			{
				var opt = this.Options;
				var dlg = opt.CreateDialog();
				if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
				{
					// Once _opt is set, Options returns it and ignores the form's fields.
					_opt = dlg.Options;
					this.DialogResult = System.Windows.Forms.DialogResult.OK;
					this.Close();
				}
			});
		}
		protected override DialogConfigDynamic Configuration { get { return conf; } }
		internal DialogConfigDynamic Config { get { return conf; } }
		public override string CreationServiceUrl
		{
			get
			{
				var vars = ActualValues;
				return VarInterpolation.Vars_Interpolation(conf.CreationServiceUrl, vars, vars, AppConfig.commonLogger, null);
			}
		}
		public override string CreationServiceExpect
		{
			get
			{
				var vars = ActualValues;
				return VarInterpolation.Vars_Interpolation(conf.CreationServiceExpect, vars, vars, AppConfig.commonLogger, null);
			}
		}
		public override string CreationServiceAuth
		{
			get
			{
				// A null or empty template skips interpolation and yields null.
				if (conf.CreationServiceAuth == null) return null;
				if (conf.CreationServiceAuth.Length == 0) return null;
				var vars = ActualValues;
				return VarInterpolation.Vars_Interpolation(conf.CreationServiceAuth, vars, vars, AppConfig.commonLogger, null);
			}
		}

		public System.Windows.Forms.DialogResult CallExtra()
		{
			if (conf.CreationServiceExtraDialog == null) return DialogResult.OK;
			try
			{
				extraDialog = new DynamicObjectForm(conf.CreationServiceExtraDialog);
				extraDialog.Owner = this;
				extraDialog.StartPosition = FormStartPosition.CenterParent;

				DialogResult res;
				// Each OK compares the extra dialog's values with this form's values. No
				// difference returns OK, Yes accepts the difference, Cancel aborts, and No shows
				// the extra dialog again; closing it any other way returns that result.
				while ((res = extraDialog.ShowDialog(this)) == DialogResult.OK)
				{
					var newValues = extraDialog.CheckCompareValues(this.ActualValues);
					if (newValues == null) return res;
					if (newValues.Count == 0) return res;
					// Only the first differing key is named in the prompt.
					var message = newValues.Keys.First();
					message = "Value of " + message + " differs from the one typed in previous window, are you sure?\n";
					message += "Type 'YES' to confirm, 'NO' to retry, 'Cancel' to abort all";
					switch (MessageBox.Show(message, "Warn", MessageBoxButtons.YesNoCancel))
					{
						case DialogResult.Cancel: return DialogResult.Cancel;
						case DialogResult.Yes: return DialogResult.OK;
					}
				}
				return res;
			}
			catch (Exception E)
			{
				AppConfig.commonLogger.log("", E.Message + "\n" + E.StackTrace);
				return DialogResult.OK;
			}
		}
		public override CiTable<string> ActualValues
		{
			get
			{
				var ret = base.ActualValues;
				if (extraDialog != null)
				{
					// Only "Field." entries from the extra dialog are copied, and they overwrite
					// same-named fields of this form.
					foreach (var extopt in extraDialog.ActualValues)
						if (extopt.Key.StartsWith("Field.", StringComparison.CurrentCultureIgnoreCase))
							ret[extopt.Key] = extopt.Value;
				}
				return ret;
			}
		}

		public override DatabaseTranslationOptions Options
		{
			get
			{
				if (_opt != null) return _opt;
				var vars = ActualValues;
				var uss = conf.UriString;
				// Because count is decremented before the test, interpolation runs at most 99
				// times while "${" remains in the string.
				byte count = 100;
				while (uss.Contains("${") && (--count) > 0)
				{
					uss = VarInterpolation.Vars_Interpolation(uss, vars, vars, AppConfig.commonLogger, null);
					// Each unresolved variable is replaced by trying every "${...}" pattern in the
					// template-derived regex against the missing name. On a match, the pattern's
					// groups are stripped to get a variable name whose non-null value is used;
					// otherwise the variable becomes "".
					uss = VarInterpolation.Regex_Error.Replace(uss,
						(m1) =>
						{
							var missing = m1.Groups[VarInterpolation.POS_VARNAME].Value;
							var regex = VarInterpolation.Regex_Variables.Replace(conf.UriString, "([\\w\\.]+)");
							AppConfig.commonLogger.log("", "Recursive var absent: " + missing + "\n\tTrying " + regex);
							for (var m2 = System.Text.RegularExpressions.Regex.Match(regex, "\\$\\{(.+?)\\}"); m2.Success; m2 = m2.NextMatch())
							{
								AppConfig.commonLogger.log("", "Trying with " + m2.Groups[0]);
								if (System.Text.RegularExpressions.Regex.IsMatch(missing, m2.Groups[1].Value))
								{
									var varname = System.Text.RegularExpressions.Regex.Replace(m2.Groups[1].Value, "\\(.+?\\)", "");
									AppConfig.commonLogger.log("", "Could work with " + varname + " = " + vars[varname]);
									if (vars[varname] != null) return vars[varname];
								}
							}
							return "";
						});
				}
				AppConfig.commonLogger.log("dynamicform", "Options URI = " + uss);
				// A null result from the factory is turned into an exception that names the
				// configuration.
				var opt = DatabaseTranslationProviderFactory.BuildOptions(new Uri(uss));
				if (opt != null)
					return opt;
				throw new Exception("Configuration error: cannot build uri for " + conf.Name);
			}
		}

	}


	/// <summary>
	/// Replaces the "Database configuration" button with one that opens ButtonsForm. On OK, that
	/// form's options are adopted and this form closes with OK.
	/// </summary>
	internal class DynamicOptionsFormDefault : DynamicOptionsForm
	{
		public DynamicOptionsFormDefault(DialogConfigDynamicInstance config, CiTable<string> values = null)
			:base (config,values)
		{
		}

		protected override void AddAdvancedButton(TableLayoutPanel buttonsPanel)
		{
			var btnAdvanced = new Button()
			{
				Text = "Advanced interface",
				AutoSize = true
			};
			buttonsPanel.Controls.Add(btnAdvanced);
			buttonsPanel.ColumnCount++;
			btnAdvanced.Click += new EventHandler((ev, obj) =>
			{
				var dlg = new DatabaseTranslationProviderWinFormsUI.ButtonsForm();
					if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
					{
						_opt = dlg.Options;
						this.DialogResult = System.Windows.Forms.DialogResult.OK;
						this.Close();
					}
			});
		}
	}
}
