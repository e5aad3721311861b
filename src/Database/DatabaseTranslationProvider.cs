/*
 * Base for database-backed translation memory providers. It reports a fixed set of capabilities
 * and leaves language directions to subclasses. It accepts a language pair by comparing the
 * languages stored in database metadata with the requested cultures. The comparison runs only when
 * the type's checkLanguages default is "true"; otherwise every pair is accepted. State loading,
 * saving and status refresh do nothing.
 */
using System;
using System.Linq;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
	public abstract class DatabaseTranslationProvider : DatabaseProvider, ITranslationProvider
	{
		public abstract ITranslationProviderLanguageDirection GetLanguageDirection( LanguagePair languageDirection );

		public bool SupportsConcordanceSearch { get { return true; } }
		public bool SupportsSourceConcordanceSearch {  get { return true; } }
		public bool SupportsTargetConcordanceSearch {  get { return true; } }
		public bool SupportsDocumentSearches { get { return false; } }
		public bool SupportsFilters { get { return false; } }
		public bool SupportsFuzzySearch { get { return true; } }

		public bool SupportsLanguageDirection( LanguagePair languageDirection )
		{
			if (!DatabaseProviderConfig.DialogDefault(Options.Type,"checkLanguages","false").Equals("true",StringComparison.CurrentCultureIgnoreCase))
			{
				AppConfig.commonLogger.log("config","Configured not to check for language. return true.");
				return true;
			}
			var src = meta["srcLang"] as string;
			var tra = meta["traLang"] as string;
			// Missing or empty metadata triggers one validate(true) before re-reading. A value
			// still null then counts as a match in IsCorrectLanguage.
			if (src == null || src.Length == 0 || tra == null || tra.Length == 0)
			{
				validate(true);
				src = meta["srcLang"] as string;
				tra = meta["traLang"] as string;
			}
			AppConfig.commonLogger.log("config","From server, src language = "+src+", expect "+languageDirection.SourceCultureName);
			AppConfig.commonLogger.log("config","From server, tra language = "+tra+", expect "+languageDirection.TargetCultureName);
			return IsCorrectLanguage(src,languageDirection.SourceCulture) && IsCorrectLanguage(tra,languageDirection.TargetCulture);
		}

		/// <summary>
		/// Null or empty matches any culture. Two or three letters are compared with the ISO
		/// language codes, e.g. "fr" or "fra" for fr-FR. Other names containing '-' or '_' check
		/// the language part, then the region part ("fr-FR" checks "fr", then region "FR").
		/// Anything else is compared with the display or English name.
		/// </summary>
		protected static bool IsCorrectLanguage(string name, System.Globalization.CultureInfo info)
		{
			if (name==null) return true;
			switch(name.Length)
			{
				case 0 : return true;
				case 2 : return info.TwoLetterISOLanguageName.Equals(name,StringComparison.InvariantCultureIgnoreCase);
				case 3 : return info.ThreeLetterISOLanguageName.Equals(name,StringComparison.InvariantCultureIgnoreCase);
			}
			if (name.Contains("-") || name.Contains("_"))
			{
				var mix = name.Split(new[]{'-','_'});
				if (!IsCorrectLanguage(mix[0],info)) return false;
				// Region comes from the culture's LCID. mix[1] is the text after the first
				// separator; an empty part, as in "fra_", accepts any region.
				var region = new System.Globalization.RegionInfo(info.LCID);
				switch(mix[1].Length)
				{
					case 0 : return true;
					case 2 : return region.TwoLetterISORegionName.Equals(mix[1],StringComparison.InvariantCultureIgnoreCase);
					case 3 : return region.ThreeLetterISORegionName.Equals(mix[1],StringComparison.InvariantCultureIgnoreCase);
					default : 
						return region.DisplayName.Equals(mix[1],StringComparison.CurrentCultureIgnoreCase) ||
							region.EnglishName.Equals(mix[1],StringComparison.InvariantCultureIgnoreCase);
				}
			}
			return info.DisplayName.Equals(name,StringComparison.CurrentCultureIgnoreCase) ||
				info.EnglishName.Equals(name,StringComparison.InvariantCultureIgnoreCase);
		}

		public bool SupportsMultipleResults { get { return true; } }
		public bool SupportsPenalties { get { return true; } }
		public bool SupportsPlaceables { get { return true; } }
		public bool SupportsScoring { get { return true; } }
		public bool SupportsSearchForTranslationUnits { get { return true; } }
		public bool SupportsStructureContext { get { return false; } }
		public bool SupportsTaggedInput { get { return true; } }
		public bool SupportsTranslation { get { return true; } }
		/// <summary>
		/// Updates are offered only when the provider is not read-only.
		/// </summary>
		public bool SupportsUpdate { get { return !IsReadOnly; } }
		public bool SupportsWordCounts { get { return false; } }
		public ProviderStatusInfo StatusInfo
		{
			get { return new ProviderStatusInfo( true, DatabaseProviderConfig.PLUGIN_LONG_NAME ); }
		}
		public TranslationMethod TranslationMethod
		{
			get { return DatabaseTranslationOptions.ProviderTranslationMethod; }
		}

		public void LoadState( string translationProviderState )
		{
		}

		protected DatabaseTranslationProvider( DatabaseTranslationOptions opt ) : base(opt)
		{
			logger.log("start","Creating translation provider for "+opt.LongName);
		}

		public void RefreshStatusInfo()
		{
		}

		public string SerializeState()
		{
			return null;
		}

	}
}
