/*
 * Tests of the plug-in's local layers in front of the database. One covers AutoSuggest suggestions
 * learnt from search hits. Two cover a proxy memory that rescores fuzzy results and stores units
 * with placeholders. One covers a cache that answers a repeated batch search. Each test gives its
 * settings as a temporary INI file through the config URI parameter.
 */
using System;
using System.IO;
using System.Linq;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Xunit;

// The host calls the plug-in from one thread; so do the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    public class LocalTmTests
    {
        /// <summary>
        /// Returns the query fragment, with the path escaped, to append to a directdb URI.
        /// </summary>
        static string Config(string content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return "&config=" + Uri.EscapeDataString(path);
        }

        [Fact]
        public void SuggestsTheWordsAndPhrasesOfTheHits()
        {
            // Before any search, nothing is suggested for mai.
            var suggest = Host.Program.AutoSuggest();
            string uri = Database.Uri(Database.NewTable("'the red house','la maison rouge','bob'", "'the blue car','la voiture bleue','bob'"));
            Assert.Empty(Host.Program.Suggestions(suggest, "mai"));

            Host.Program.Direction(uri, "en-US", "fr-FR").SearchText(new SearchSettings { Mode = SearchMode.FullSearch }, "the red house");

            // Only the hit's target, la maison rouge, feeds the suggestions, giving the word
            // maison and the phrase maison rouge. The blue car was not a hit, so voi finds
            // nothing.
            Assert.Equal(new[] { "maison", "maison rouge" }, Host.Program.Suggestions(suggest, "mai"));
            Assert.Empty(Host.Program.Suggestions(suggest, "voi"));
        }

        [Fact]
        public void TheProxyRescoresTheFuzzyResults()
        {
            // The proxy is configured with Search.MinScore=1, so its low scores are not cut.
            string uri = Database.Uri(Database.NewTable("'the red house','la maison rouge','bob'", "'the red car','la voiture rouge','alice'"),
                Config("[Sdltm.Proxy]\nLocation=#Memory\nSearch.MinScore=1\n"));

            var results = Host.Program.Direction(uri, "en-US", "fr-FR").SearchText(new SearchSettings { Mode = SearchMode.FullSearch }, "the red house");

            // The results carry the proxy's scores: 100 for the exact row and 67 for the red car.
            Assert.Equal(new[] { "la maison rouge:100", "la voiture rouge:67" },
                results.Select(r => r.MemoryTranslationUnit.TargetSegment.ToPlain() + ":" + r.ScoringResult.BaseScore));
        }

        [Fact]
        public void SavesWithPlaceholdersAndFindsConcordancesThroughTheProxy()
        {
            string table = Database.NewTable();
            // With PLACEHOLDERS, numbers are stored as {N:0;0}, as the row checked below shows.
            var direction = Host.Program.Direction(Database.Uri(table, Config("[Fields]\ntext=PLACEHOLDERS\n[Sdltm.Proxy]\nLocation=#Memory\n")), "en-US", "fr-FR");
            // The second target for the same source updates the unit, so one row with the later
            // target remains.
            foreach (string target in new[] { "Fermez la porte à 5 h.", "Ferme la porte à 5 h." })
                direction.AddOrUpdateTranslationUnits(new[] { Host.Program.Unit("en-US", "fr-FR", "Close the door at 5 pm.", target) }, new[] { 0 },
                    new ImportSettings { OverwriteExistingTUs = true });

            Assert.Equal("Close the door at {N:0;0} pm.|Ferme la porte à {N:0;0} h.", Database.Scalar("select string_agg(src || '|' || tra, ',') from " + table));
            Assert.NotEmpty(direction.SearchText(new SearchSettings { Mode = SearchMode.ConcordanceSearch }, "door"));
            // Searching with 7 instead of 5 matches the placeholder and puts 7 back into the
            // target, scoring 99. Distinct folds any repeated result into one.
            Assert.Equal(new[] { "Ferme la porte à 7 h.:99" }, direction.SearchText(new SearchSettings { Mode = SearchMode.FullSearch }, "Close the door at 7 pm.")
                .Select(r => r.MemoryTranslationUnit.TargetSegment.ToPlain() + ":" + r.ScoringResult.BaseScore).Distinct());
        }

        [Fact]
        public void ABatchIsAnsweredFromTheCache()
        {
            string table = Database.NewTable("'the red house','la maison rouge','bob'", "'save the file','enregistrez le fichier','alice'");
            var direction = Host.Program.Direction(Database.Uri(table, Config("[Sdltm.Cache]\nLocation=#Memory\nminUse=2\nmaxAlive=60000\n")), "en-US", "fr-FR");
            // Each batch searches the same three segments exactly, with MinScore 1 and all three
            // marked in the mask.
            Func<SearchResults[]> batch = () =>
            {
                var segments = new[] { "the red house", "save the file", "open the window" }.Select(t => { var s = new Segment(direction.SourceLanguage); s.Add(t); return s; }).ToArray();
                return direction.SearchSegmentsMasked(new SearchSettings { Mode = SearchMode.ExactSearch, MinScore = 1 }, segments, new[] { true, true, true });
            };

            // The first batch finds the two stored rows and nothing for open the window.
            Assert.Equal(new[] { 1, 1, 0 }, batch().Select(r => r.Count));
            // A row inserted directly into the table is not seen by the repeated batch, which is
            // answered from the cache. A single search afterwards does find the new row.
            Database.Sql("insert into " + table + " (src, tra, author) values ('open the window', 'ouvrez la fenêtre', 'carol')");
            Assert.Equal(new[] { 1, 1, 0 }, batch().Select(r => r.Count));
            Assert.Single(direction.SearchText(new SearchSettings { Mode = SearchMode.ExactSearch }, "open the window"));
        }
    }
}
