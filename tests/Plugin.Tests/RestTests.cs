/*
 * Tests the REST translation memory against an in-process RestTmServer.Server listening on
 * loopback. The RestServer fixture is shared by every test in RestTests, so each test makes its
 * own randomly named memory and does not see units saved by other tests. Add and Search open a new
 * direction on every call, so each call parses the URI again. Other tests feed canned reply text
 * to the format readers, set URL properties, read payment reminders from the plugin log and check
 * the text of error replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.TranslationMemory;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database.Rest;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>The REST TM server replacement, on a free port of 127.0.0.1 for the tests of a class.</summary>
    public sealed class RestServer : IDisposable
    {
        public readonly RestTmServer.Server Server;

        public RestServer()
        {
            // Port 0 lets the system pick a free port; the probe is stopped so the server can then
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new RestTmServer.Server(port);
        }

        /// <summary>A new memory, and the URI of its info URL with the given find format (a JSON one asks for JSON info and struct too).</summary>
        public string NewMemory(string findFormat = null, int? queries = null)
        {
            // The name is "m" followed by ten hex digits. ErrorRepliesSurfaceAsExceptions matches
            // this shape, and hex digits never spell "line", which the payment test relies on when
            // it replaces that word.
            string name = "m" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Server.Create(name, "en", "fr", null, queries);
            // For example, findFormat "json" gives the path "/tm/<name>/info.json?findfmt=json",
            // and null gives "/tm/<name>/info". The whole path, query included, is escaped into
            // the single "path" value of the restdb URI.
            return "restdb://127.0.0.1:" + Server.Port + "/?path=" + Uri.EscapeDataString("/tm/" + name + "/info"
                + (findFormat == "json" ? ".json" : "") + (findFormat == null ? "" : "?findfmt=" + findFormat));
        }

        public void Dispose() { Server.Dispose(); }
    }

    public class RestTests : IClassFixture<RestServer>
    {
        private readonly RestServer rest;

        public RestTests(RestServer rest) { this.rest = rest; }

        static ImportResult Add(string uri, string source, string target)
        {
            // OverwriteExistingTUs is set, so adding an existing source again replaces its target
            // instead of storing a second unit.
            return Host.Program.Direction(uri, "en-US", "fr-FR").AddOrUpdateTranslationUnits(
                new[] { Host.Program.Unit("en-US", "fr-FR", source, target) }, new[] { 0 }, new ImportSettings { OverwriteExistingTUs = true })[0];
        }

        static SearchResults Search(string uri, SearchMode mode, string text)
        {
            return Host.Program.Direction(uri, "en-US", "fr-FR").SearchText(new SearchSettings { Mode = mode }, text);
        }

        [Fact]
        public void SavesAndSearchesOnTheServer()
        {
            string uri = rest.NewMemory();
            // The first save of a unit into an empty memory reports Action.Add.
            Assert.Equal(Sdl.LanguagePlatform.TranslationMemory.Action.Add, Add(uri, "The red house is on the hill.", "La maison rouge est sur la colline.").Action);
            Add(uri, "Close the door.", "Fermez la porte.");

            var fuzzy = Search(uri, SearchMode.NormalSearch, "The red house is on a hill");
            Assert.Equal("La maison rouge est sur la colline.", fuzzy.Single().MemoryTranslationUnit.TargetSegment.ToPlain());
            // The query differs from the stored source, so the score must fall in the fuzzy range,
            // below an exact 100.
            Assert.InRange(fuzzy[0].ScoringResult.BaseScore, 60, 99);
            // The creation user of a saved unit is expected to be the account running the tests.
            Assert.Equal(Environment.UserName, fuzzy[0].MemoryTranslationUnit.SystemFields.CreationUser);

            // Same source with a new target: because of the overwrite, the searches below must
            // find exactly one unit.
            Add(uri, "Close the door.", "Ferme la porte.");
            Assert.Equal("Ferme la porte.", Search(uri, SearchMode.ExactSearch, "Close the door.").Single().MemoryTranslationUnit.TargetSegment.ToPlain());
            // A concordance search on the target side finds the unit from its French text and
            // returns its English source.
            Assert.Equal("Close the door.", Search(uri, SearchMode.TargetConcordanceSearch, "porte").Single().MemoryTranslationUnit.SourceSegment.ToPlain());
        }

        [Fact]
        public void ReadsEachReplyFormat()
        {
            // Every format gets its own memory, so the two units and the counts below are checked
            // against that format alone.
            foreach (string format in new[] { "line", "json", "xml", "tmx", "etmx" })
            {
                string uri = rest.NewMemory(format);
                Add(uri, "Save the file before closing.", "Enregistrez le fichier avant de fermer.");
                Add(uri, "Save the file.", "Enregistrez le fichier.");

                var found = Search(uri, SearchMode.FullSearch, "Save the files before closing");
                Assert.Equal(new[] { "Enregistrez le fichier avant de fermer.", "Enregistrez le fichier." },
                    found.Select(r => r.MemoryTranslationUnit.TargetSegment.ToPlain()));
                Assert.True(found[0].ScoringResult.BaseScore > found[1].ScoringResult.BaseScore, format);
                Assert.Equal(Environment.UserName, found[0].MemoryTranslationUnit.SystemFields.CreationUser);
                // "file" occurs in both sources, so concordance must return both units.
                Assert.Equal(2, Search(uri, SearchMode.ConcordanceSearch, "file").Count);
            }
        }

        static SearchResults Read(IResultsFormat format, RestDatabaseTranslationProviderLanguageDirection direction, string reply)
        {
            var results = new SearchResults();
            // The reply is given to the reader as a UTF-8 stream, with a dummy source segment "x"
            // and the current time.
            format.readResults(results, "", new MemoryStream(Encoding.UTF8.GetBytes(reply)), Host.Program.Unit("en-US", "fr-FR", "x", "x").SourceSegment,
                DateTime.Now, direction, new NullLogger());
            return results;
        }

        [Fact]
        public void ReadersKeepEachUnitToItself()
        {
            var direction = (RestDatabaseTranslationProviderLanguageDirection)Host.Program.Direction(rest.NewMemory(), "en-US", "fr-FR");

            // The second unit has an author but no changer.
            var json = Read(new JsonFormat(), direction, "{\"results\":[{\"src\":\"a\",\"tra\":\"b\",\"author\":\"ann\",\"changer\":\"carl\",\"score\":\"0.9\"},"
                + "{\"src\":\"c\",\"tra\":\"d\",\"author\":\"bob\",\"score\":\"0.8\"}]}");
            // ChangeUser of the second unit is "bob", its own author, not "carl" from the first
            // unit, so no value leaks from one unit to the next.
            Assert.Equal(new[] { "carl", "bob" }, json.Select(r => r.MemoryTranslationUnit.SystemFields.ChangeUser));

            var tmx = Read(new TmxFormat(), direction, "<tmx version=\"1.4\"><body>"
                + "<tu creationid=\"ann\"><tuv xml:lang=\"en\"><seg>a</seg></tuv><tuv xml:lang=\"fr\"><seg>b</seg></tuv></tu>"
                + "<tu creationid=\"bob\"><tuv xml:lang=\"en\"><seg>c</seg></tuv><tuv xml:lang=\"fr\"><seg>d</seg></tuv></tu></body></tmx>");
            // These TMX units carry no score, and each one is read with a base score of 100 and
            // its own creationid.
            Assert.Equal(new[] { "ann:100", "bob:100" }, tmx.Select(r => r.MemoryTranslationUnit.SystemFields.CreationUser + ":" + r.ScoringResult.BaseScore));

            var meta = new CiTable<object>();
            // An option with text is stored as a string, and an empty option is stored as a nested
            // CiTable<string>.
            new EnvelopeXmlFormat().readStructure(new MemoryStream(Encoding.UTF8.GetBytes("<response><option name=\"srcLang\">en</option><option name=\"empty\"/></response>")), meta, new NullLogger());
            Assert.Equal("en", meta["srcLang"]);
            Assert.IsType<CiTable<string>>(meta["empty"]);
        }

        [Fact]
        public void TheUrlSetsItsOwnHostAndPort()
        {
            var options = new RestDatabaseTranslationOptions();
            options.URL = "http://tm.example:8091/tm/a/info";
            // Setting a URL without a port drops the port of the previous URL rather than keeping
            // 8091.
            options.URL = "http://tm.example/tm/a/info";
            Assert.Equal("http://tm.example/tm/a/info", options.URL);
            options.URL = "http://other.example/";
            // The host name follows the host of the last URL set.
            Assert.Equal("other.example", options.HostName);
            Assert.Equal("http://other.example/", options.URL);
        }

        [Fact]
        public void RemindsOfTheRemainingQueriesAtThePaymentSteps()
        {
            // The memory allows six queries; the config sets payment steps and asks for reminders
            // to be written to the log.
            string memory = rest.NewMemory("line", 6), config = Path.GetTempFileName();
            File.WriteAllText(config, "[Payment]\nsteps=5,3:2\nmode=log\n");
            string log = Path.Combine(StudioPlugin.TranslationProvider.Common.AppConfig.Install_Dir, "Database.log");
            // Remembers where the log ends now, so lines from earlier runs are not counted.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;

            foreach (string format in new[] { "line", "xml", "tmx", "line", "xml", "tmx" })
                Search(memory.Replace("line", format) + "&config=" + Uri.EscapeDataString(config), SearchMode.FullSearch, "door");

            // The log is opened with FileShare.ReadWrite so it can be read while the plugin may
            // still hold it open for writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(start, SeekOrigin.Begin);
                // After six searches, reminders are expected at 5, 3 and 1 remaining queries, in
                // that order.
                Assert.Equal(new[] { "5", "3", "1" }, Regex.Matches(reader.ReadToEnd(), @": (\d+) remaining queries").Cast<Match>().Select(m => m.Groups[1].Value));
            }
        }

        [Fact]
        public void ErrorRepliesSurfaceAsExceptions()
        {
            string port = rest.Server.Port.ToString();
            // Opening a direction on an unknown memory fails at once, and both the plain and the
            // .json info path must give the same readable message.
            var line = Assert.ThrowsAny<Exception>(() => Host.Program.Direction("restdb://127.0.0.1:" + port + "/?path=/tm/nothere/info", "en-US", "fr-FR"));
            Assert.StartsWith("Memory nothere does not exist\nPlease check that you targetted server 127.0.0.1", line.Message);
            var json = Assert.ThrowsAny<Exception>(() => Host.Program.Direction("restdb://127.0.0.1:" + port + "/?path=/tm/nothere/info.json", "en-US", "fr-FR"));
            Assert.StartsWith("Memory nothere does not exist\nPlease check that you targetted server 127.0.0.1", json.Message);

            string uri = rest.NewMemory();
            var direction = Host.Program.Direction(uri, "en-US", "fr-FR");
            // The memory is removed on the server after the direction was opened, so the failure
            // only appears on the save, with the message prefixed "Database: ".
            lock (rest.Server.Memories) rest.Server.Memories.Clear();
            var save = Assert.ThrowsAny<Exception>(() => direction.AddTranslationUnit(Host.Program.Unit("en-US", "fr-FR", "a", "b"), new ImportSettings()));
            Assert.Matches("^Database: Memory m\\w{10} does not exist", save.Message);
        }
    }
}
