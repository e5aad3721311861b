/*
 * UI tests for choosing and editing a memory through the plug-in's dialogs. Before each Browse or
 * Edit call, Host.Program.Answer is given the answers for the forms that call opens. These can be
 * a dialog choice, field=value entries, a predicate on the form and the button to press. The tests
 * then check the resulting URI and search the provider over a table made by Database.NewTable. Two
 * tests build a dialog configuration in memory instead: one checks how a dynamic dialog reads a
 * URI, the other how a restricted list is filtered for this machine.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;
using Xunit;

namespace Plugin.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// A single en-US to fr-FR pair, used both to open the dialogs and to pick the search
        /// direction.
        /// </summary>
        static readonly LanguagePair[] Pairs = { new LanguagePair(CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("fr-FR")) };
        readonly DatabaseTranslationProviderWinFormsUI ui = new DatabaseTranslationProviderWinFormsUI();

        static string Text(Form form, string field) { return Host.Program.Field(form, field).Text; }

        /// <summary>
        /// Runs an exact search and requires exactly one hit with the same source text, which shows
        /// the provider really reaches the table.
        /// </summary>
        static void AssertFinds(ITranslationProvider provider, string source)
        {
            var found = provider.GetLanguageDirection(Pairs[0]).SearchText(new SearchSettings { Mode = SearchMode.ExactSearch }, source);
            Assert.Equal(source, found.Single().MemoryTranslationUnit.SourceSegment.ToPlain());
        }

        [Fact]
        public void BrowsesThroughTheStandardDialog()
        {
            string table = Database.NewTable("'the red house','la maison rouge','bob'");
            // Picks the direct entry, fills in database, table and credentials and presses OK. The
            // server is left unchanged, and the URI shows it as localhost:5432.
            Host.Program.Answer("direct", "database=tm", "table=" + table, "userid=tm", "userpass=tm", "OK");

            var provider = ui.Browse(null, Pairs, new Host.CredentialStore()).Single();

            Assert.Equal("directdb://localhost:5432/?db=tm&table=" + table + "&user=tm&pass=tm", provider.Uri.ToString());
            AssertFinds(provider, "the red house");

            // Clearing the port removes it from the URI altogether, and the provider still finds
            // the unit.
            Host.Program.Answer("direct", "port=", "database=tm", "table=" + table, "userid=tm", "userpass=tm", "OK");
            var withDefaultPort = ui.Browse(null, Pairs, new Host.CredentialStore()).Single();
            Assert.Equal("directdb://localhost/?db=tm&table=" + table + "&user=tm&pass=tm", withDefaultPort.Uri.ToString());
            AssertFinds(withDefaultPort, "the red house");
        }

        [Fact]
        public void ADialogWithAnIntegerCheckboxAndNoMandatoryFieldRecognisesAndLocksIt()
        {
            // Starts from the shipped DialogAlternatives section, then adds a dialog named Cached
            // whose URI template carries Server, Table and Cache.
            var conf = new CiTable<string>();
            foreach (var pair in AppConfig.COMMON_INI_FILE["DialogAlternatives"]) conf[pair.Key] = pair.Value;
            conf["Cached.Title"] = "Cached memory";
            conf["Cached.URI"] = "directdb://${Field.Server}:5432/?db=tm&table=${Field.Table}&cache=${Field.Cache}";
            conf["Cached.Dialog.Line1"] = "Table,Cache,Code";
            conf["Cached.Field.Cache.Title"] = "Cache";
            conf["Cached.Field.Cache.Type"] = "bool-int";
            conf["Cached.Field.Code.Type"] = "string:9";
            // Cache is listed as not re-editable. Code is a plain string field, so Cache is the
            // only checkbox, and no field is marked mandatory.
            conf["Cached.NonReeditableFields"] = "Cache";
            var dialog = new StudioPlugin.TranslationProvider.DynamicDialogs.DialogConfigDynamicInstance("Cached", conf);

            // check matches the URI against the template and recovers cache=0 as the value of
            // Field.Cache.
            var recognition = dialog.check(new Uri("directdb://localhost:5432/?db=tm&table=MEM&cache=0"));
            Assert.Equal("0", recognition.Values["Field.Cache"]);
            using (var form = new StudioPlugin.TranslationProvider.DynamicDialogs.DynamicOptionsForm(dialog, recognition.Values))
            {
                // bool-int shows the 0 as an unchecked box, and the box is disabled because the
                // field cannot be edited again.
                var cache = Host.Program.All(form).OfType<CheckBox>().Single();
                Assert.False(cache.Checked);
                Assert.False(cache.Enabled);
            }
        }

        [Fact]
        public void ARestrictedValueLeavesTheListOnlyWhereNoPatternAdmitsThisMachine()
        {
            // Value a names this machine's host name after the comma, while b and c name only
            // addresses from a documentation range. The restricted list therefore keeps only a and
            // becomes a plain list.
            var conf = new CiTable<string>();
            conf["D.Field.F.RestrictedValue.a"] = "198.51.100.1," + System.Net.Dns.GetHostName();
            conf["D.Field.F.RestrictedValue.b"] = "198.51.100.1";
            conf["D.Field.F.RestrictedValue.c"] = "198.51.100.2";
            Assert.Equal("list:a", new StudioPlugin.TranslationProvider.DynamicDialogs.DialogFieldOther("D", "F", conf, "restricted-list:a,b,c").Type);
        }

        [Fact]
        public void BrowsesThroughTheDynamicDialogThenEditsIt()
        {
            string table = Database.NewTable("'the red house','la maison rouge','bob'");
            string other = Database.NewTable("'the red car','la voiture rouge','alice'");
            // Set inside the predicate, while the form is still open, and checked only after
            // Browse returns.
            bool okDisabledWhileTableEmpty = false;
            // The predicate returns false until a form with a Table field appears. It then records
            // whether OK is disabled before the Table answer is typed.
            Host.Program.Answer("Memory on the local database",
                new Func<Form, bool>(form =>
                {
                    if (Host.Program.Field(form, "Table") == null) return false;
                    okDisabledWhileTableEmpty = !Host.Program.All(form).OfType<Button>().Single(b => b.Text == "OK").Enabled;
                    return true;
                }),
                "Table=" + table, "Password=tm", "OK");

            var provider = ui.Browse(null, Pairs, new Host.CredentialStore()).Single();

            Assert.True(okDisabledWhileTableEmpty);
            AssertFinds(provider, "the red house");
            // The display name is Local followed by the table name.
            Assert.Equal("Local " + table, ui.GetDisplayInfo(provider.Uri, null).Name);

            string shown = null;
            // shown captures Table and User as the edit form first displays them, before the other
            // table is entered.
            Host.Program.Answer(new Func<Form, bool>(form =>
            {
                if (Host.Program.Field(form, "Table") == null) return false;
                shown = Text(form, "Table") + "/" + Text(form, "User");
                return true;
            }), "Table=" + other, "OK");
            Assert.True(ui.Edit(null, provider, Pairs, new Host.CredentialStore()));
            // The edit form reopened with the saved table and user tm. Edit returned true and
            // pointed the provider's URI at the other table.
            Assert.Equal(table + "/tm", shown);
            Assert.Contains("table=" + other, provider.Uri.ToString());
        }
    }
}
