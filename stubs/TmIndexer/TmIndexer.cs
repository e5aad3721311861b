// Replacement for the maker's TM indexer, which can't be had: builds a Lucene index from a TMX file with
// the layout that LuceneReader and TmIndexLanguageDirection read: one stored text field per language
// ("en-US.t"), analysed into lower-case 4-grams by the plug-in's NgramAnalyzer, the .a.* system fields
// and the <lang>.p.<name> properties.
using System;
using System.Linq;
using System.Xml.Linq;
using Evraria.Belvania.Lucene;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace TmIndexer
{
    public static class Indexer
    {
        static readonly XNamespace Xml = XNamespace.Xml;

        public static int Index(string tmxFile, string indexDir)
        {
            var tmx = XDocument.Load(tmxFile);
            string srcLang = (string)tmx.Root.Element("header")?.Attribute("srclang") ?? "x-src";
            int count = 0;
            using (var dir = FSDirectory.Open(indexDir))
            using (var writer = new IndexWriter(dir, new IndexWriterConfig(LuceneVersion.LUCENE_48, new NgramAnalyzer(indexDir)) { OpenMode = OpenMode.CREATE }))
            {
                foreach (var tu in tmx.Descendants("tu"))
                {
                    var doc = new Document();
                    foreach (var name in new[] { "creationid", "creationdate", "changeid", "changedate" })
                        if (tu.Attribute(name) != null) doc.Add(new StringField(".a." + name, tu.Attribute(name).Value, Field.Store.YES));
                    foreach (var prop in tu.Elements("prop"))
                        doc.Add(new StringField(srcLang + ".p." + (string)prop.Attribute("type"), prop.Value, Field.Store.YES));
                    foreach (var tuv in tu.Elements("tuv"))
                    {
                        string lang = (string)tuv.Attribute(Xml + "lang") ?? (string)tuv.Attribute("lang");
                        doc.Add(new TextField(lang + ".t", string.Concat(tuv.Element("seg").Nodes().OfType<XText>().Select(t => t.Value)), Field.Store.YES));
                        foreach (var prop in tuv.Elements("prop"))
                            doc.Add(new StringField(lang + ".p." + (string)prop.Attribute("type"), prop.Value, Field.Store.YES));
                    }
                    writer.AddDocument(doc);
                    count++;
                }
                writer.Commit();
            }
            return count;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: TmIndexer <file.tmx> <index folder>");
                return 2;
            }
            Console.WriteLine(Index(args[0], args[1]) + " units indexed into " + args[1]);
            return 0;
        }
    }
}
