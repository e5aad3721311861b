/*
 * Finds the index entries closest to a piece of text in a Lucene index on disk. The text is cut
 * into tokens by the n-gram analyzer, and the tokens become an OR query over a field picked from
 * the text's culture. The five best hits come back, and findDoc turns each one into its stored
 * document. The field-name list is read once, when the reader opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;

namespace Evraria.Belvania.Lucene
{
  public class LuceneReader {

    private readonly NgramAnalyzer analyzer;
    private readonly IndexReader indexReader;
    private readonly IndexSearcher searcher;
    private ICollection<string> fields;
    public LuceneReader(string indexDirectory)
    {
      indexReader = DirectoryReader.Open(FSDirectory.Open(indexDirectory));
      searcher = new IndexSearcher(indexReader);
      analyzer = new NgramAnalyzer(indexDirectory);
      // Field names merged across all segments; both findFieldName overloads match against this
      // list.
      fields = MultiFields.GetMergedFieldInfos(indexReader).Select(fi => fi.Name).ToList();
    }

    public void Dispose()
    {
      // The searcher reads through this reader, so no search may run after disposal.
      indexReader.Dispose();
    }
    
    public ScoreDoc[] findMatchingEntries(String text, CultureInfo lang)
    {
      var query = new BooleanQuery();

      var fieldName = findFieldName(lang);
      // Used when no field name matches the culture.
      if (fieldName == null) fieldName = "x-src.t";
      var stream = analyzer.GetTokenStream(fieldName, new StringReader(text));
      var termAttribute = stream.GetAttribute<ICharTermAttribute>();
      stream.Reset();
      // A set keeps repeated n-grams from adding duplicate clauses.
      var tokens = new HashSet<String>();
      while (stream.IncrementToken())
        tokens.Add(termAttribute.ToString());
      stream.End();
      stream.Dispose();
      foreach (var t in tokens)
      {
        query.Add(new TermQuery(new Term(fieldName, t)), Occur.SHOULD);
      }
      // Integer division: 20 distinct tokens require 3 matches, while 10 tokens give 1, which is
      // not above 1, so any single match qualifies.
      var minimum = tokens.Count * 15 / 100;
      if (minimum > 1)
        query.MinimumNumberShouldMatch = minimum;
      var topScoreCollector = TopScoreDocCollector.Create(5, true);

      searcher.Search(query, topScoreCollector);

      return topScoreCollector.GetTopDocs().ScoreDocs;
    }

    public String findFieldName(CultureInfo info)
    {
      // A specific culture gives a neutral one such as "fr" a region.
      var localRegionInfo = new RegionInfo(CultureInfo.CreateSpecificCulture(info.Name).LCID);
      // The body always returns on its first pass, so empty fields yields null and otherwise the
      // four language-region forms are tried once, three-letter codes first.
      foreach (var field in fields)
      {
        var fieldName = findFieldName(info.ThreeLetterISOLanguageName + "-" + localRegionInfo.ThreeLetterISORegionName);
        if (fieldName != null) return fieldName;
        fieldName = findFieldName(info.ThreeLetterISOLanguageName + "-" + localRegionInfo.TwoLetterISORegionName);
        if (fieldName != null) return fieldName;
        fieldName = findFieldName(info.TwoLetterISOLanguageName + "-" + localRegionInfo.ThreeLetterISORegionName);
        if (fieldName != null) return fieldName;
        fieldName = findFieldName(info.TwoLetterISOLanguageName + "-" + localRegionInfo.TwoLetterISORegionName);
        if (fieldName != null) return fieldName;
        return fieldName;
      }
      return null;
    }
    public String findFieldName(String lang)
    {
      foreach (var field in fields)
      {
        // Accepts the bare name or the name plus ".t", ignoring case, and the first field in list
        // order wins.
        if (field.Equals(lang, StringComparison.CurrentCultureIgnoreCase)) return field;
        if (field.Equals(lang + ".t",StringComparison.CurrentCultureIgnoreCase))return field;
      }
      return null;
    }

    /// <summary>
    /// The id is the Doc value of a ScoreDoc from findMatchingEntries.
    /// </summary>
    public global::Lucene.Net.Documents.Document findDoc(int id)
    {
      return searcher.Doc(id);
    }
  }
}
