using System;
using System.Linq;
using System.Windows.Forms;
using Sdl.Desktop.IntegrationApi;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.TranslationStudioAutomation.IntegrationApi;
using Sdl.TranslationStudioAutomation.IntegrationApi.Internal;

using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
  /// <summary>
  /// Base for the database providers. It fixes the capability flags and the language check, and
  /// wraps each direction according to the configured normal search mode.
  /// </summary>
  public abstract class DatabaseTranslationProvider : ITranslationProvider
  {
    // Options, logger, config, validate, meta, the constructor, Uri, Name and IsReadOnly moved to DatabaseProvider (001).

    /// <summary>
    /// Always answer true for the following three.
    /// </summary>
    public bool SupportsConcordanceSearch { get { return true; } }
    public bool SupportsSourceConcordanceSearch { get { return true; } }
    public bool SupportsTargetConcordanceSearch { get { return true; } }

    public bool SupportsLanguageDirection(LanguagePair languageDirection)
    {
      // The language check is off unless the "checkLanguages" dialog default is "true", in any
      // case. While it is off, every direction is accepted.
      if (!DatabaseProviderConfig.DialogDefault(Options.Type, "checkLanguages", "false").Equals("true", StringComparison.CurrentCultureIgnoreCase)) {
        AppConfig.commonLogger.log("config", "Configured not to check for language. return true.");
        return true; // Trados asks for language-pair in Project settings -> resources -> language resources <formerly translation memories>
      }
      // check if server lang compatible
      string srcLang = meta["srcLang"] as string;
      string traLang = meta["traLang"] as string;
      // When the cached server languages are missing or empty, validate(true) runs once and meta
      // is read again. If they are still empty, IsCorrectLanguage accepts them, so the direction
      // passes.
      if (srcLang == null || srcLang.Length == 0 || traLang == null || traLang.Length == 0) {
        validate(true);
        srcLang = meta["srcLang"] as string;
        traLang = meta["traLang"] as string;
      }

      AppConfig.commonLogger.log("config", "From server, src language = " + srcLang + ", expect " + languageDirection.SourceCultureName);
      AppConfig.commonLogger.log("config", "From server, tra language = " + traLang + ", expect " + languageDirection.TargetCultureName);

      return IsCorrectLanguage(srcLang, languageDirection.SourceCulture)
        && IsCorrectLanguage(traLang, languageDirection.TargetCulture);
    }

    /// <summary>
    /// Indicates whether info.Name (which is a region) is meant for this trimmed value of name=ab-CD or name=ab_CD or name=foo
    /// </summary>
    protected static bool IsCorrectLanguage(string name, System.Globalization.CultureInfo info)
    {
      // A null or empty name matches every culture. Two letters are compared with the two-letter
      // ISO code and three letters with the three-letter code, ignoring case.
      if (name == null) return true;
      switch (name.Length) {
      case 0:
        return true;
      case 2:
        return info.TwoLetterISOLanguageName.Equals(name, StringComparison.InvariantCultureIgnoreCase);
      case 3:
        return info.ThreeLetterISOLanguageName.Equals(name, StringComparison.InvariantCultureIgnoreCase);
      default:
        // Only the first two parts are used. The first is matched as a language by recursion, and
        // the second against the region built from the culture's LCID. Example: "en_US" against
        // en-US compares "en" with TwoLetterISOLanguageName and "US" with TwoLetterISORegionName.
        if (name.Contains("-") || name.Contains("_")) {
          string[] portions = name.Split('-', '_');
          if (!IsCorrectLanguage(portions[0], info)) return false;
          System.Globalization.RegionInfo info2 = new System.Globalization.RegionInfo(info.LCID);
          switch (portions[1].Length) {
          case 0:
            return true;
          case 2:
            return info2.TwoLetterISORegionName.Equals(portions[1], StringComparison.InvariantCultureIgnoreCase);
          case 3:
            return info2.ThreeLetterISORegionName.Equals(portions[1], StringComparison.InvariantCultureIgnoreCase);
          default:
            return info2.DisplayName.Equals(portions[1], StringComparison.CurrentCultureIgnoreCase) || info2.EnglishName.Equals(portions[1], StringComparison.InvariantCultureIgnoreCase);
          }
        }
        // A longer name without a separator must equal the culture's whole display name or English
        // name.
        return info.DisplayName.Equals(name, StringComparison.CurrentCultureIgnoreCase) || info.EnglishName.Equals(name, StringComparison.InvariantCultureIgnoreCase);
      }
    }

    /// <summary>
    /// Subclasses build the raw direction. GetLanguageDirection calls it and adds the search-mode
    /// wrapper.
    /// </summary>
    public abstract ITranslationProviderLanguageDirection GetSpecificLanguageDirection(LanguagePair languageDirection);
    public ITranslationProviderLanguageDirection GetLanguageDirection(LanguagePair languageDirection)
    {
      var specificLanguageDirection = GetSpecificLanguageDirection(languageDirection);

      // Wrapping depends on the "SearchMode.NormalSearch" query definitions. With Fuzzy and Exact,
      // normal search is emulated. With Fuzzy only, it is fuzzy-only. Without Fuzzy, the specific
      // direction is returned unwrapped, even when Exact is defined.
      if (config.IsQueryDef("SearchMode.NormalSearch", "Fuzzy")) {
        if (config.IsQueryDef("SearchMode.NormalSearch", "Exact"))
          return new EmulatedNormalSearchLanguageDirection(specificLanguageDirection);
        else
          return new FuzzyOnlyNormalSearchLanguageDirection(specificLanguageDirection);
      }

      return specificLanguageDirection;
    }

    /// <summary>
    /// Temporary plugin state: non supported
    /// </summary>
    public void LoadState(string translationProviderState) { }

    /// <summary>
    /// No state is kept. LoadState ignores its input and SerializeState returns null, so an
    /// instance depends only on its URI and config.
    /// </summary>
    public void RefreshStatusInfo() { }

    public string SerializeState() { return null; }

    /// <summary>
    /// Multiple results are supported.
    /// </summary>
    public bool SupportsMultipleResults { get { return true; } }

    /// <summary>
    /// Penalties are supported.
    /// </summary>
    public bool SupportsPenalties { get { return true; } }

    /// <summary>
    /// It supports it, but does not know how to deal with them.
    /// </summary>
    public bool SupportsPlaceables { get { return true; } }

    /// <summary>
    /// It supports it, but does not know how to deal with them.
    /// </summary>
    public bool SupportsScoring { get { return true; } }

    /// <summary>
    /// Search for translation units is supported.
    /// </summary>
    public bool SupportsSearchForTranslationUnits { get { return true; } }

    /// <summary>
    /// No support for document searches - No parameters from the docserver implementation
    /// </summary>
    public bool SupportsDocumentSearches { get { return false; } }

    public bool SupportsFilters { get { return false; } }

    public bool SupportsFuzzySearch { get { return true; } }

    /// <summary>
    /// No structure context support at the moment.
    /// </summary>
    public bool SupportsStructureContext { get { return false; } }

    public bool SupportsTaggedInput { get { return true; } }

    /// <summary>
    /// Provides translation.
    /// </summary>
    public bool SupportsTranslation { get { return true; } }

    /// <summary>
    /// Postings into index (update) are defined in the config, and not available for provider instances defined as read-only in Trados.
    /// </summary>
    public bool SupportsUpdate { get { return !IsReadOnly; } }

    /// <summary>
    /// Word counts are not supported.
    /// </summary>
    public bool SupportsWordCounts { get { return false; } }

    /// <summary>
    /// Server status is unknown.
    /// </summary>
    public ProviderStatusInfo StatusInfo { get { return new ProviderStatusInfo(true, DatabaseProviderConfig.PLUGIN_LONG_NAME); } }

    /// <summary>
    /// Same method that GetTranslationProviderInfo reports, taken from the options type.
    /// </summary>
    public TranslationMethod TranslationMethod { get { return DatabaseTranslationOptions.ProviderTranslationMethod; } }
  } // DatabaseTranslationProvider
}
