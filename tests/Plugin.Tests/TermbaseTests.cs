/*
 * Tests the terminology provider over a database glossary table and over the REST server,
 * including editing terms in its WinForms viewer. NewGlossary copies the glossary table layout
 * under a random name, registers its languages in meta_info and seeds a single "door" entry. Find
 * picks a control by Name from the viewer's control tree. The remaining tests cover lookups on the
 * server, a table that has only source and target columns, and language settings read from a
 * config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Database;
using Xunit;

namespace Plugin.Tests
{
    public class TermbaseTests : IClassFixture<RestServer>
    {
        private readonly RestServer rest;

        public TermbaseTests(RestServer rest) { this.rest = rest; }

        static string NewGlossary()
        {
            string table = "g" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // "like glossary" copies the columns of the glossary table, so the new table has the
            // note and other columns that the viewer and lookups use.
            Database.Sql("create table " + table + " (like glossary)");
            // The meta_info row supplies the languages of the table; the lookup test expects its
            // fr-FR to come back as the target locale.
            Database.Sql("insert into meta_info (table_name, src_lang, tra_lang) values ('" + table + "', 'en-US', 'fr-FR')");
            Database.Sql("insert into " + table + " (src, tra, note) values ('door', 'porte', 'of a room')");
            return table;
        }

        static T Find<T>(Control root, string name) where T : Control
        {
            // Single fails the test if no control, or more than one control, has the name.
            return (T)Host.Program.All(root).Single(c => c.Name == name);
        }

        [Fact]
        public void AddsATermFromTheViewerAndLooksItUp()
        {
            string table = NewGlossary();
            var termbase = Host.Program.OpenTermbase(Database.Uri(table));
            Form window;
            var viewer = Host.Program.Viewer(termbase, out window);
            // The viewer's form is shown before the test types into its boxes and clicks save.
            window.Show();

            viewer.AddTerm("house", "maison");
            Find<TextBox>(viewer.Control, "note").Text = "a building";
            Find<Button>(viewer.Control, "save").PerformClick();

            var entries = Host.Program.Terms(termbase, "Close the door of the house.");
            // Entries are sorted as text so the check does not depend on the order in which the
            // lookup returns them; both the seeded term and the new one must be found in the
            // sentence.
            Assert.Equal(new[] { "door=porte/of a room", "house=maison/a building" },
                entries.Select(e => e.Languages[0].Terms[0].Value + "=" + e.Languages[1].Terms[0].Value + "/" + e.Fields.Single(f => f.Name == "Note").Value).OrderBy(s => s));
            Assert.Equal("fr-FR", entries[0].Languages[1].Locale.Name);

            // Jumping to an entry loads its target and note into the viewer's boxes.
            viewer.JumpToTerm(entries.Single(e => e.Languages[0].Terms[0].Value == "door"));
            Assert.Equal("porte", Find<TextBox>(viewer.Control, "target").Text);
            Assert.Equal("of a room", Find<TextBox>(viewer.Control, "note").Text);
            window.Close();
        }

        [Fact]
        public void LooksUpTermsOnTheServer()
        {
            string uri = rest.NewMemory();
            // The memory URI from the REST fixture also opens as a termbase.
            var termbase = (DatabaseTerminologyProvider)Host.Program.OpenTermbase(uri);
            termbase.AddTermToGlossary("house", "maison", "a building", new List<KeyValuePair<string, string>>());
            termbase.AddTermToGlossary("car", "voiture", "a vehicle", new List<KeyValuePair<string, string>>());

            // Only "house" occurs in the text, so "car" must not be returned.
            var entry = Host.Program.Terms(termbase, "The red house").Single();
            Assert.Equal("maison", entry.Languages[1].Terms[0].Value);
            Assert.Equal("a building", entry.Fields.Single(f => f.Name == "Note").Value);
            // The locale here is the plain "fr" the server memory was created with, not a regional
            // culture.
            Assert.Equal("fr", entry.Languages[1].Locale.Name);
        }

        [Fact]
        public void LooksUpTermsInATableWithoutNoteOrProperties()
        {
            string table = "g" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // This table has only src and tra columns, so the lookup must work without a note
            // column or properties.
            Database.Sql("create table " + table + " (src text, tra text)");
            Database.Sql("insert into meta_info (table_name, src_lang, tra_lang) values ('" + table + "', 'en-US', 'fr-FR')");
            Database.Sql("insert into " + table + " values ('window', 'fenêtre')");
            Host.Program.Answer(); // a message box of an error is closed

            var entry = Host.Program.Terms(Host.Program.OpenTermbase(Database.Uri(table)), "Open the window").Single();
            Assert.Equal("fenêtre", entry.Languages[1].Terms[0].Value);
        }

        [Fact]
        public void LanguagesComeFromATextOrACultureSetting()
        {
            string config = Path.GetTempFileName();
            // SrcLang gives its code and display name as literal text; TraLang gives only a
            // culture code, so its name comes from the culture, as the expected "German (Germany)"
            // shows.
            File.WriteAllText(config, "[Terminology]\nSrcLang=text:en-GB:British English\nTraLang=db,ci:de-DE\n");
            string table = "g" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Database.Sql("create table " + table + " (like glossary)");

            var termbase = (DatabaseTerminologyProvider)Host.Program.OpenTermbase(Database.Uri(table));
            // The config is replaced after opening, so GetLanguages reads the file written above
            // instead of the table's settings.
            termbase.config = new DatabaseInstanceConfig(config);
            var languages = termbase.GetLanguages();
            Assert.Equal(new[] { "en-GB British English", "de-DE German (Germany)" }, languages.Select(l => l.Locale.Name + " " + l.Name));
        }
    }
}
