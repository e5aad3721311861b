using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Lucene.Net.Util;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Tokenattributes;
using Lucene.Net.Analysis.NGram;
using Lucene.Net.Analysis.Standard;

namespace Evraria.Belvania.Lucene
{
    public class NgramAnalyzer : Analyzer
    {
        public Dictionary<string, ISet<string>> stopNgrams = null;

        public NgramAnalyzer()
        {
        }

        public NgramAnalyzer(Dictionary<string, ISet<string>> stopNgrams)
        {
            this.stopNgrams = stopNgrams;
        }

        public NgramAnalyzer(string indexDir){
            if (System.IO.File.Exists(indexDir + @"\stop.lists")) {
                stopNgrams = new Dictionary<string, ISet<string>>();
                using (System.IO.TextReader store = new System.IO.StreamReader(indexDir + @"\stop.lists", Encoding.Unicode)) {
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

        public override TokenStream TokenStream(System.String fieldName, System.IO.TextReader reader)
        {
            TokenStream result = new LowerCaseFilter(new NGramTokenizer(reader, 4, 4));
            if (stopNgrams != null) {
                try {
                    result = new StopFilter(true, result, stopNgrams[fieldName], true);
                }
                catch { }
            }
            return result;
        }
    }
}
