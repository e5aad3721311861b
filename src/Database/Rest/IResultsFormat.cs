using System;
using System.Collections.Generic;
using System.IO;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.Terminology.TerminologyProvider.Core;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database.Rest {

  // Reader of the search replies of a REST server, in one format
  internal interface IResultsFormat {
    string Extension { get; }
    /// <summary>
    /// Query-string fragment ending with '&amp;', or empty when nothing is asked for.
    /// </summary>
    string AddedParameters(bool inherit, bool useLangs);
    /// <summary>
    /// Appends one result per item of the reply to results.
    /// </summary>
    void readResults(SearchResults results, string prefixProperties, Stream io, Segment searchSegment, DateTime queryStart,
      RestDatabaseTranslationProviderLanguageDirection ld, ILogger _logger);
    void readTerminologyResults(IList<ISearchResult> results, Stream io, RestDatabaseTerminologyProvider provider, ILogger _logger);
  }

  // Reader of the info and structure replies of a REST server, in one format
  internal interface IResponseFormat {
    string Extension { get; }
    /// <summary>
    /// structUrl is passed by reference because the reply may replace it.
    /// </summary>
    void readInfo(Stream io, RestDatabaseTranslationOptions options, string baseUrl, ref string structUrl, ILogger _logger);
    void readStructure(Stream io, CiTable<object> receiver, ILogger logger);
  }
}
