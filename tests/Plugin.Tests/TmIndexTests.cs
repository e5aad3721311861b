/*
 * Tests the tmindex translation provider on an index built once from the sample TMX into a
 * temporary directory before any test runs. A direction opened from a tmindex URI must rank near
 * matches, carry the stored user and field values, and match neutral cultures. A unit with no
 * target tuv is returned with a message in place of its translation. Display info must come back
 * for an index path that does not exist, and the factory must refuse URIs of other schemes.
 */
using System;
using System.IO;
using System.Linq;
using Sdl.LanguagePlatform.TranslationMemory;
using Xunit;

namespace Plugin.Tests
{
    public class TmIndexTests
    {
        /// <summary>
        /// A new GUID per run keeps the index apart from those of earlier or parallel runs.
        /// </summary>
        static readonly string Index = Path.Combine(Path.GetTempPath(), "tmindex-test-" + Guid.NewGuid().ToString("N"));

        static TmIndexTests()
        {
            // Goes up from the test's build output directory to the sample TMX under
            // examples/data.
            TmIndexer.Indexer.Index(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/data/sample.tmx"), Index);
        }

        [Fact]
        public void SearchesANearMatchThroughTheFactory()
        {
            var direction = Host.Program.Direction("tmindex://" + new Uri(Index).AbsolutePath, "en-US", "fr-FR");
            var results = direction.SearchText(new SearchSettings { Mode = SearchMode.NormalSearch }, "Close the door of the blue house");

            Assert.True(results.Count > 1);
            var best = results.First();
            Assert.Equal("Fermez la porte de la maison rouge.", best.MemoryTranslationUnit.TargetSegment.ToPlain());
            // The creation user and the "client" field are read back from the indexed TMX unit.
            Assert.Equal("carol", best.MemoryTranslationUnit.SystemFields.CreationUser);
            Assert.Equal("Globex", best.MemoryTranslationUnit.FieldValues.Single(f => f.Name == "client").ToString());
            Assert.InRange(best.ScoringResult.BaseScore, 1, 99);
            // Every result after the first must score strictly below the best one.
            Assert.All(results.Skip(1), r => Assert.True(r.ScoringResult.BaseScore < best.ScoringResult.BaseScore));
        }

        [Fact]
        public void FindsTheFieldOfANeutralCultureAndSaysWhenATranslationIsMissing()
        {
            // Neutral "en" and "fr" must still match the regional languages stored in the sample.
            var neutral = Host.Program.Direction("tmindex://" + new Uri(Index).AbsolutePath, "en", "fr").SearchText(new SearchSettings { Mode = SearchMode.NormalSearch }, "Close the door of the blue house");
            Assert.Equal("Fermez la porte de la maison rouge.", neutral.First().MemoryTranslationUnit.TargetSegment.ToPlain());

            string tmx = Path.GetTempFileName(), index = Index + "-unknown";
            // The single unit has only a source tuv, with no target language at all.
            File.WriteAllText(tmx, "<tmx version=\"1.4\"><header/><body><tu><tuv xml:lang=\"x-src\"><seg>Open the window</seg></tuv></tu></body></tmx>");
            TmIndexer.Indexer.Index(tmx, index);
            var found = Host.Program.Direction("tmindex://" + new Uri(index).AbsolutePath, "en-US", "de-DE").SearchText(new SearchSettings { Mode = SearchMode.NormalSearch }, "Open the window");
            // The missing translation comes back as a result whose target text is a message, not
            // as an empty result list.
            Assert.Equal("No translation for x-tra.t", found.Single().MemoryTranslationUnit.TargetSegment.ToPlain());
        }

        [Fact]
        public void ShowsTheDisplayInfoWithoutOpeningTheIndex()
        {
            string missing = Path.Combine(Path.GetTempPath(), "tmindex-none-" + Guid.NewGuid().ToString("N"));
            // The index path does not exist, so this only passes if GetDisplayInfo builds its name
            // from the URI without opening the index.
            var info = new StudioPlugin.TranslationProvider.TmIndex.TmIndexWinFormsUI().GetDisplayInfo(new Uri("tmindex://" + missing), null);
            Assert.Equal("Index " + missing, info.Name);
        }

        [Fact]
        public void RefusesAUriOfAnotherScheme()
        {
            // A file URI is accepted by no factory, and Open throws an ArgumentException that says
            // so.
            var error = Assert.Throws<ArgumentException>(() => Host.Program.Open(new Uri("file://" + Index), new Host.CredentialStore()));
            Assert.Contains("No factory accepts", error.Message);
        }
    }
}
