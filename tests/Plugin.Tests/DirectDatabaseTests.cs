/*
 * Integration tests that run the plug-in's en-US to fr-FR language direction against PostgreSQL
 * tables made by Database.NewTable and opened through directdb URIs. They cover fuzzy, concordance
 * and target concordance searches, and penalties and limits from an INI file given in the config
 * parameter. They also cover saving and updating units, refusals from the database, properties in
 * text and json columns, storing tags, validating tables and security exclusion rules.
 */
using System;
using System.IO;
using System.Linq;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using StudioPlugin.TranslationProvider.Database;
using Xunit;
using Action = Sdl.LanguagePlatform.TranslationMemory.Action;

namespace Plugin.Tests
{
    public class DirectDatabaseTests
    {
        /// <summary>
        /// Only the mode is set, so the minimum score and the result count come from the defaults
        /// and the configuration.
        /// </summary>
        static SearchResults Search(string uri, SearchMode mode, string text)
        {
            return Host.Program.Direction(uri, "en-US", "fr-FR").SearchText(new SearchSettings { Mode = mode }, text);
        }

        /// <summary>
        /// Saves one unit with 0 as its previous translation hash and overwriting allowed, and
        /// returns the ImportResult of that unit.
        /// </summary>
        static ImportResult Add(string uri, string source, string target)
        {
            return Host.Program.Direction(uri, "en-US", "fr-FR").AddOrUpdateTranslationUnits(
                new[] { Host.Program.Unit("en-US", "fr-FR", source, target) }, new[] { 0 }, new ImportSettings { OverwriteExistingTUs = true })[0];
        }

        [Fact]
        public void SearchesFuzzyAndConcordanceMatchesScoredAndOrdered()
        {
            string uri = Database.Uri(Database.NewTable("'the red house','la maison rouge','bob'", "'the red car','la voiture rouge','alice'",
                "'a blue house on the hill','une maison bleue sur la colline','carol'", "'close the door','fermez la porte','dan'"));

            // The exact source scores 100, comes first and keeps its stored author. The red car
            // shares some words and scores below 100. Close the door is left out.
            var fuzzy = Search(uri, SearchMode.FullSearch, "the red house");
            Assert.Equal("la maison rouge", fuzzy[0].MemoryTranslationUnit.TargetSegment.ToPlain());
            Assert.Equal("bob", fuzzy[0].MemoryTranslationUnit.SystemFields.CreationUser);
            Assert.Equal(100, fuzzy[0].ScoringResult.BaseScore);
            Assert.Contains(fuzzy, r => r.MemoryTranslationUnit.TargetSegment.ToPlain() == "la voiture rouge" && r.ScoringResult.BaseScore < 100);
            Assert.DoesNotContain(fuzzy, r => r.MemoryTranslationUnit.TargetSegment.ToPlain() == "fermez la porte");
            // The scores must already be in descending order.
            var scores = fuzzy.Select(r => r.ScoringResult.BaseScore).ToList();
            Assert.Equal(scores.OrderByDescending(s => s), scores);

            // A concordance search for houses finds both rows that contain house, though the query
            // word is longer.
            var concordance = Search(uri, SearchMode.ConcordanceSearch, "houses");
            Assert.Equal(new[] { "a blue house on the hill", "the red house" },
                concordance.Select(r => r.MemoryTranslationUnit.SourceSegment.ToPlain()).OrderBy(s => s));

            // A target concordance search looks at the French side, where voiture occurs only in
            // the car's translation.
            var target = Search(uri, SearchMode.TargetConcordanceSearch, "voiture");
            Assert.Equal("the red car", target.Single().MemoryTranslationUnit.SourceSegment.ToPlain());

            // With a null mask, the one segment is still searched, and its result set is the first
            // element.
            var unmasked = Host.Program.Direction(uri, "en-US", "fr-FR").SearchSegmentsMasked(new SearchSettings { Mode = SearchMode.FullSearch },
                new[] { new Segment(System.Globalization.CultureInfo.GetCultureInfo("en-US")) { Elements = { new Text("the red house") } } }, null);
            Assert.Equal("la maison rouge", unmasked[0][0].MemoryTranslationUnit.TargetSegment.ToPlain());
        }

        [Fact]
        public void AppliesThePenaltyAndTheLimitsOfTheConfiguration()
        {
            // Penalty=5 is subtracted from every score, maxResultsCount=1 keeps a single hit, and
            // minScore=60 drops weak matches.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "[Limits]\nPenalty=5\nmaxResultsCount=1\nminScore=60\n");
            string uri = Database.Uri(Database.NewTable("'the red house','la maison rouge','bob'", "'the red houses','les maisons rouges','bob'",
                "'the red car','la voiture rouge','alice'"), "&config=" + Uri.EscapeDataString(config));

            // The exact row drops from 100 to 95 through the penalty. The houses row also matches,
            // but the limit keeps only the best hit.
            var result = Search(uri, SearchMode.FullSearch, "the red house").Single();
            Assert.Equal("la maison rouge", result.MemoryTranslationUnit.TargetSegment.ToPlain());
            Assert.Equal(95, result.ScoringResult.Match);
            // Nothing in the table reaches 60 for the blue car once the penalty is taken off.
            Assert.Empty(Search(uri, SearchMode.FullSearch, "the blue car"));

            // The same text with a bold tag around red scores 94, one point below the untagged
            // search, because the stored unit has no tags.
            var tagged = Host.Program.Direction(uri, "en-US", "fr-FR").SearchSegment(new SearchSettings { Mode = SearchMode.FullSearch },
                Tagged("en-US", "the ", "red", " house")).Single();
            Assert.Equal(94, tagged.ScoringResult.Match);
        }

        [Fact]
        public void SavesAUnitAndUpdatesItWhenItsTranslationChanges()
        {
            string table = Database.NewTable();
            string uri = Database.Uri(table);

            // The first save is SavedNew. The same source with a new target is updated, giving
            // SavedToTranslationMemory, and sending that identical pair again gives Discard.
            Assert.Equal(Action.SavedNew, Add(uri, "Open the window.", "Ouvrez la fenêtre.").Action);
            Assert.Equal("Ouvrez la fenêtre.", Search(uri, SearchMode.ExactSearch, "Open the window.").Single().MemoryTranslationUnit.TargetSegment.ToPlain());

            Assert.Equal(Action.SavedToTranslationMemory, Add(uri, "Open the window.", "Ouvre la fenêtre.").Action);
            Assert.Equal(Action.Discard, Add(uri, "Open the window.", "Ouvre la fenêtre.").Action);
            Assert.Equal("Ouvre la fenêtre.", Search(uri, SearchMode.ExactSearch, "Open the window.").Single().MemoryTranslationUnit.TargetSegment.ToPlain());
            // After three saves there is still one row, and its author is the account running the
            // tests.
            Assert.Equal(1L, Database.Scalar("select count(*) from " + table));
            Assert.Equal(Environment.UserName, Database.Scalar("select author from " + table));
        }

        [Fact]
        public void ASaveThatTheDatabaseRefusesIsReported()
        {
            string table = Database.NewTable();
            // A check constraint makes the database reject any target equal to refused, both as an
            // update of the stored source and as a new insert.
            Database.Sql("alter table " + table + " add check (tra <> 'refused')");
            string uri = Database.Uri(table);

            Add(uri, "Open the window.", "Ouvrez la fenêtre.");
            // Both refusals surface as exceptions, and the row keeps its first target.
            Assert.ThrowsAny<Exception>(() => Add(uri, "Open the window.", "refused"));
            Assert.ThrowsAny<Exception>(() => Add(uri, "Close the window.", "refused"));
            Assert.Equal("Ouvrez la fenêtre.", Database.Scalar("select string_agg(tra, ',') from " + table));
        }

        [Fact]
        public void PropertiesKeepTheirSeparatorsAndQuotesInTextAndJsonColumns()
        {
            // The props column is converted first to text and then to json, and the same round
            // trip is tested with each.
            foreach (string type in new[] { "text", "json" })
            {
                string table = Database.NewTable();
                Database.Sql("alter table " + table + " alter column props type " + type + " using props::" + type);
                string uri = Database.Uri(table);
                var settings = new ImportSettings { OverwriteExistingTUs = true };
                // The value holds =, a comma and quotes, and must come back unchanged as the
                // client field of the found unit.
                settings.ProjectSettings.Add(new SingleStringFieldValue("client", "R&D=1, \"Acme\""));
                Host.Program.Direction(uri, "en-US", "fr-FR").AddTranslationUnit(Host.Program.Unit("en-US", "fr-FR", "Open the door.", "Ouvrez la porte."), settings);

                var found = Search(uri, SearchMode.ExactSearch, "Open the door.").Single();
                Assert.Equal("R&D=1, \"Acme\"", found.MemoryTranslationUnit.FieldValues.Single(f => f.Name == "client").ToString());
            }
        }

        /// <summary>
        /// Builds before, a start tag, inside, an end tag and after; both tags use tag id b and
        /// anchor 1.
        /// </summary>
        static Segment Tagged(string culture, string before, string inside, string after)
        {
            var segment = new Segment(System.Globalization.CultureInfo.GetCultureInfo(culture));
            segment.Add(before);
            segment.Add(new Tag(TagType.Start, "b", 1));
            segment.Add(inside);
            segment.Add(new Tag(TagType.End, "b", 1));
            segment.Add(after);
            return segment;
        }

        [Fact]
        public void StoresTagsAndRebuildsThemFromTheSearchedSegment()
        {
            string config = Path.GetTempFileName();
            // With this Fields setting, text columns keep tags written inline by anchor number, as
            // <1>here</1> in the row below.
            File.WriteAllText(config, "[Fields]\ntext=TAGGED format=trados\n");
            string table = Database.NewTable();
            var direction = Host.Program.Direction(Database.Uri(table, "&config=" + Uri.EscapeDataString(config)), "en-US", "fr-FR");

            direction.AddTranslationUnit(new TranslationUnit(Tagged("en-US", "Click ", "here", "."), Tagged("fr-FR", "Cliquez ", "ici", "."))
                { ResourceId = new PersistentObjectToken(0, Guid.NewGuid()) }, new ImportSettings());
            Assert.Equal("Click <1>here</1>.", Database.Scalar("select src from " + table));

            // Searching with the same tagged segment rebuilds a start and an end tag in the
            // target, with no tag mismatch penalty. The plain text search below does get that
            // penalty.
            var found = direction.SearchSegment(new SearchSettings { Mode = SearchMode.ExactSearch }, Tagged("en-US", "Click ", "here", ".")).Single();
            var target = found.MemoryTranslationUnit.TargetSegment;
            Assert.Equal("Cliquez ici.", target.ToPlain());
            Assert.Equal(new[] { TagType.Start, TagType.End }, target.Elements.OfType<Tag>().Select(t => t.Type).ToArray());
            Assert.DoesNotContain(found.ScoringResult.AppliedPenalties, p => p.PenaltyType == PenaltyType.TagMismatch);

            var untagged = direction.SearchText(new SearchSettings { Mode = SearchMode.FullSearch }, "Click here.").Single();
            Assert.Contains(untagged.ScoringResult.AppliedPenalties, p => p.PenaltyType == PenaltyType.TagMismatch);
        }

        [Fact]
        public void ValidateFailsOnATableThatDoesNotExist()
        {
            // Opening the provider on a missing table does not fail. validate(true) does, with a
            // message naming the table with its public schema.
            var provider = (DatabaseTranslationProvider)Host.Program.Open(new Uri(Database.Uri("no_such_table")), new Host.CredentialStore());
            var error = Assert.ThrowsAny<Exception>(() => provider.validate(true));
            Assert.StartsWith("Could not find info about table public.no_such_table", error.Message);
        }

        [Fact]
        public void SecurityRulesRejectAUnit()
        {
            string config = Path.GetTempFileName();
            // Units whose source contains CONFIDENTIAL are excluded. Add does not throw for them,
            // and only the public plan reaches the table.
            File.WriteAllText(config, "[Security]\nExcludeIf.Source.Contains=CONFIDENTIAL\n");
            string table = Database.NewTable();
            string uri = Database.Uri(table, "&config=" + Uri.EscapeDataString(config));

            Add(uri, "CONFIDENTIAL: the plan", "CONFIDENTIEL : le plan");
            Add(uri, "The public plan", "Le plan public");

            Assert.Equal("The public plan", Database.Scalar("select string_agg(src, ',') from " + table));
        }
    }
}
