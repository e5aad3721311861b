/*
 * Splits field text into overlapping four-character n-grams, lowercases them and, when stop lists
 * exist, drops the n-grams listed for that field. Stop lists come either from a dictionary passed
 * to the constructor or from a "stop.lists" file parsed by the directory constructor.
 * CreateComponents looks the list up by field name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Lucene.Net.Util;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Analysis.NGram;

namespace Evraria.Belvania.Lucene
{
    public class NgramAnalyzer : Analyzer
    {
        /// <summary>
        /// Maps a field name to the n-grams to drop for that field; null turns stop filtering off
        /// entirely.
        /// </summary>
        public Dictionary<string, ISet<string>> stopNgrams = null;

        public NgramAnalyzer()
        {
        }

        public NgramAnalyzer(Dictionary<string, ISet<string>> stopNgrams)
        {
            this.stopNgrams = stopNgrams;
        }

        public NgramAnalyzer(string indexDir){
            // The file is read as UTF-16. A line "[name]" starts a new set under that key, and
            // each later line joins the latest set. Lines before the first header are ignored, and
            // a repeated header replaces the earlier set. Without the file, stopNgrams stays null.
            if (System.IO.File.Exists(System.IO.Path.Combine(indexDir, "stop.lists"))) {
                stopNgrams = new Dictionary<string, ISet<string>>();
                using (System.IO.TextReader store = new System.IO.StreamReader(System.IO.Path.Combine(indexDir, "stop.lists"), Encoding.Unicode)) {
                    string line;
                    Match m;
                    ISet<string> stopWords = null;
                    while ((line = store.ReadLine()) != null)
                        if ((m = Regex.Match(line, @"^\[(.+)\]")).Success)
                            stopNgrams[m.Groups[1].Value] = stopWords = new SortedSet<string>();
                        else
                            if (stopWords != null) stopWords.Add(line);
                }
            }
        }

        protected override TokenStreamComponents CreateComponents(System.String fieldName, System.IO.TextReader reader)
        {
            // Minimum and maximum gram size are both 4, so "Hello" yields "Hell" and "ello".
            // Lowercasing comes afterwards.
            Tokenizer source = new NGramTokenizer(LuceneVersion.LUCENE_48, reader, 4, 4);
            TokenStream result = new LowerCaseFilter(LuceneVersion.LUCENE_48, source);
            if (stopNgrams != null) {
                try {
                    // A field with no list makes the dictionary indexer throw, and the empty catch
                    // leaves that field unfiltered. The set ignores case.
                    result = new StopFilter(LuceneVersion.LUCENE_48, result, new CharArraySet(LuceneVersion.LUCENE_48, stopNgrams[fieldName], true));
                }
                catch { }
            }
            return new TokenStreamComponents(source, result);
        }
    }
}
