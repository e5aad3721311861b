/*
 * Shows a dynamic form that adds no extra button, whose Options and creation-service values are
 * all null. It only collects field values for a comparison through the configuration's
 * CheckCompareValues.
 */
using System.Windows.Forms;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
	internal class DynamicObjectForm : DynamicForm
	{
		DialogConfigDynamicObject conf;
		public DynamicObjectForm(DialogConfigDynamicObject config, CiTable<string> values = null)
			:base(config, values)
		{
			// conf is set only after the base constructor has run, so Configuration is null during
			// that construction.
			conf = config;
		}
		protected override void AddAdvancedButton(TableLayoutPanel buttonsPanel)
		{
		}
		protected override DialogConfigDynamic Configuration { get { return conf; } }
		internal CiTable<string> CheckCompareValues(CiTable<string> oriValues)
		{
			return conf.CheckCompareValues(ActualValues, oriValues);
		}

		public override DatabaseTranslationOptions Options { get { return null; } }
		public override string CreationServiceUrl { get { return null; } }
		public override string CreationServiceExpect { get { return null; } }
		public override string CreationServiceAuth { get { return null; } }
	}
}
