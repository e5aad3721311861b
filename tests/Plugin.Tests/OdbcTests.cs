/*
 * Tests the ODBC translation memory in two ways: end to end through a language direction, and by
 * calling the SQL rewriting step directly. The first test makes a fresh table through the Database
 * helper, opens a direction on it from a URI that carries the DSN and table name, searches it and
 * then saves a new unit. The second test hands a command with named parameters straight to
 * OdbcOptions.CommandRedefine.
 */
using System;
using System.Data.Odbc;
using System.Linq;
using Sdl.LanguagePlatform.TranslationMemory;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Direct;
using Xunit;

namespace Plugin.Tests
{
    public class OdbcTests
    {
        [Fact]
        public void SearchesAndSavesThroughTheDataSource()
        {
            // Both seeded rows begin with "the red", so a full search for "the red house" should
            // return both, with the exact row first.
            string table = Database.NewTable("'the red house','la maison rouge','bob'", "'the red car','la voiture rouge','alice'");
            var direction = Host.Program.Direction("odbcdb://tm:tm@localhost/?DSN=tm&table=" + table, "en-US", "fr-FR");

            var found = direction.SearchText(new SearchSettings { Mode = SearchMode.FullSearch }, "the red house");
            Assert.Equal(new[] { "la maison rouge", "la voiture rouge" }, found.Select(r => r.MemoryTranslationUnit.TargetSegment.ToPlain()));
            // The exact source match must score above the row that shares only part of the text.
            Assert.True(found[0].ScoringResult.BaseScore > found[1].ScoringResult.BaseScore);

            var saved = direction.AddOrUpdateTranslationUnits(new[] { Host.Program.Unit("en-US", "fr-FR", "Save the file.", "Enregistrez le fichier.") },
                new[] { 0 }, new ImportSettings())[0];
            Assert.Equal(Sdl.LanguagePlatform.TranslationMemory.Action.SavedNew, saved.Action);
            // Reads the table back under its generated name to prove the save reached the
            // database, not only the provider.
            Assert.Equal("Enregistrez le fichier.", Database.Scalar("select tra from " + table + " where src = 'Save the file.'"));
        }

        [Fact]
        public void CommandRedefineRewritesNamedParametersAsPositional()
        {
            // The placeholders appear in the opposite order to the parameters added below, and
            // "props::text" holds a double colon that must survive the rewrite unchanged.
            var command = new OdbcCommand("select src from mem where tra = :second and src = :first and props::text <> ''");
            command.Parameters.Add(new OdbcParameter("first", "source"));
            command.Parameters.Add(new OdbcParameter("second", "target"));

            new OdbcOptions(new Uri("odbcdb://localhost/?DSN=tm&table=MEM")).CommandRedefine(command, new NullLogger());

            Assert.Equal("select src from mem where tra = ? and src = ? and props::text <> ''", command.CommandText);
            // Values follow the order of the placeholders in the text: ":second" comes first, so
            // "target" comes before "source".
            Assert.Equal(new object[] { "target", "source" }, command.Parameters.Cast<OdbcParameter>().Select(p => p.Value));
        }
    }
}
