using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.ProjectAutomation.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.LanguagePlatform.Core;

using StudioPlugin.TranslationProvider.Common;
using Sdl.Desktop.IntegrationApi.Extensions;

using System.Data.Odbc;

namespace StudioPlugin.TranslationProvider.Database
{
	public abstract class OptionsDialog : Form
	{
		public abstract DatabaseTranslationOptions Options { get; }
		public abstract String CreationServiceUrl { get; }
		public abstract String CreationServiceAuth { get; }
		public abstract String CreationServiceExpect { get; }

		// Open an ini file containing the settings
		protected void btnConfig_Click (Object sender, EventArgs e)
		{
			// There is one config file for all languague combinations
			String iniFile = AppConfig.Install_Dir + "\\Instances-Config.ini";

			// "As is" only records the chosen file in the options and opens nothing. Any other
			// choice clears ConfigFile and uses that file as the template.
			if (DatabaseProviderConfig.ConfigFiles.Count > 0) {
				ListFilesForm aChoice = new ListFilesForm (DatabaseProviderConfig.ConfigFiles);
				if (Options.ConfigFile != null)
					aChoice.SelectedFileName = Options.ConfigFile;
				if (aChoice.ShowDialog (this) == DialogResult.OK) {
					if (aChoice.AsIs) {
						Options.ConfigFile = aChoice.SelectedFileName;
						return;
					} else {
						Options.ConfigFile = null;
						iniFile = aChoice.SelectedFileName;
					}
				}
			}

			//  then we link to the project directory
			String tempDir = Path.GetTempPath ();
			String projDir = VarInterpolation.GetStandardVariable ("CurrentProject.Path", new NullLogger ());

			// Compute the name
			String fileName = Options.ShortName.Replace ('/', '_');
			if (fileName.Length == 0)
				fileName = "_temp_";
			fileName += ".ini";

			// The project copy and the temp copy share this name. The temp copy is the one opened.
			FileInfo localConfigFile = new FileInfo (projDir + "\\" + fileName);
			FileInfo tempConfigFile = new FileInfo (tempDir + "\\" + fileName);
			if (tempConfigFile.Exists) {
				// Need to copy the project file : it has changed recently
				if (localConfigFile.Exists && localConfigFile.LastWriteTime.Ticks > tempConfigFile.LastWriteTime.Ticks)
					File.Copy (localConfigFile.FullName, tempConfigFile.FullName, true);
			} else {
				// Create a local variant
				File.Copy (iniFile, tempConfigFile.FullName);
			}
			// If the prefered text editor is endorsed to load ini, use that
			String textEditor = DatabaseProviderConfig.DialogDefault ("all", "editor", "");

			// With no editor configured, the file opens with whatever the shell associates with
			// .ini.
			if (textEditor.Length > 0)
				Process.Start (textEditor, "\"" + tempConfigFile.FullName + "\"");
			else
				Process.Start (tempConfigFile.FullName);
		}

		/// Applying common rules
		protected static void changeStatus (String win, String name, Control box, Label label)
		{
			// A field is disabled if it is forced for its own window or for "all", and hidden on
			// the same rule.
			box.Enabled = label.Enabled = !DatabaseProviderConfig.isForced (win, name) && !DatabaseProviderConfig.isForced ("all", name);
			box.Visible = label.Visible = !DatabaseProviderConfig.isHidden (win, name) && !DatabaseProviderConfig.isHidden ("all", name);
		}
	}

}
