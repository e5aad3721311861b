/*
 * Unit tests for the plug-in's shared helpers, with no database involved. They cover layered INI
 * files and editing them in place, and variable interpolation with its substring, case, regex and
 * fallback forms. They also cover user and host restrictions, per-client limits read from
 * address-qualified INI sections, and the conditional file logger. Each test writes its input
 * through TempFile, so no two tests share a file; the temporary files are left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;
using Xunit;

namespace Plugin.Tests
{
    public class CommonLayerTests
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file with a unique name, and the content is
        /// written over it, so each call gives a separate input file.
        /// </summary>
        static string TempFile(string content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void IniFileOverlaysItsParentWithKeysInAnyCase()
        {
            // The parent has two sections. The child redefines only Penalty, under a lower-case
            // section name, with spaces around the equals sign, after a comment line that starts
            // with a semicolon.
            var parent = new IniFile(TempFile("[Limits]\nmaxTime=30\nPenalty=2\n[Display]\nName=Global\n"));
            string child = TempFile("; own settings\n[limits]\npenalty = 5\n");
            var ini = new IniFile(parent, child);

            // Lookups ignore the case of sections and keys. The child's penalty = 5 replaces the
            // parent's 2, while maxTime and the whole Display section come through from the
            // parent.
            Assert.Equal("5", ini["LIMITS"]["Penalty"]);
            Assert.Equal("30", ini["Limits"]["MAXTIME"]);
            Assert.Equal("Global", ini["display"]["name"]);
            // A key that no layer defines reads as null. A section that no layer defines reads as
            // an empty table, not null, and after being read, Missing is listed among the keys.
            Assert.Null(ini["Limits"]["absent"]);
            Assert.Empty(ini["Missing"]);
            Assert.Contains("Missing", ini.Keys);

            // ChangeOneValue rewrites the child file on disk. Penalty already exists there and is
            // replaced, but Display exists only in the parent, so Name has to be added to the
            // child. The leading comment line must survive both rewrites.
            IniFile.ChangeOneValue(child, "Limits", "Penalty", "7");
            IniFile.ChangeOneValue(child, "Display", "Name", "Own");
            var changed = new IniFile(child);
            Assert.Equal("7", changed["limits"]["penalty"]);
            Assert.Equal("Own", changed["display"]["name"]);
            Assert.StartsWith("; own settings", File.ReadAllText(child));
        }

        [Fact]
        public void InterpolatesTheFormsTheConfigurationUses()
        {
            var interpolation = new TradosVarInterpolation(new NullLogger(), null);
            var props = new CiTable<string>();
            props["Database.ShortName"] = "tm/MEM";
            props["Name"] = "alice smith";

            // ${name} substitutes a property, and ${A;B} falls back to B when A is missing.
            Assert.Equal("Database - tm/MEM", interpolation.Vars_Interpolation("Database - ${Database.ShortName}", props));
            Assert.Equal("alice smith", interpolation.Vars_Interpolation("${Missing;Name}", props));
            // ${Name:0,3} takes three characters from index 0, giving ali; ${Name:6} takes
            // everything from index 6, giving smith.
            Assert.Equal("ali", interpolation.Vars_Interpolation("${Name:0,3}", props));
            Assert.Equal("smith", interpolation.Vars_Interpolation("${Name:6}", props));
            Assert.Equal("ALICE SMITH", interpolation.Vars_Interpolation("${Name!s:UC}", props));
            // The trailing ~~s/mem/Memory/i applies a case-insensitive regex substitution to the
            // whole expanded text, so tm/MEM.ini becomes tm/Memory.ini.
            Assert.Equal("tm/Memory.ini", interpolation.Vars_Interpolation("${Database.ShortName}.ini~~s/mem/Memory/i", props));
            Assert.Equal(Environment.UserName, interpolation.Vars_Interpolation("${Environment.UserName}", props));
        }

        [Fact]
        public void InterpolationMarksWhatItCannotComputeAndEvaluatesAFieldTwice()
        {
            // The spec defines computed fields: Part is a constant and Both refers to Part twice.
            // _Exclude holds a key pattern that PROPERTIES_TO_DATABASE applies to the row below.
            var spec = new CiTable<string>();
            spec["Part"] = "x";
            spec["_Exclude"] = "Sec*";
            spec["Both"] = "${Part}-${Part}";
            var interpolation = new TradosVarInterpolation(new NullLogger(), spec);
            var props = new CiTable<string>();
            props["Name"] = "al";
            props["Empty"] = "";

            // ${Both} expands to ${Part}-${Part}, and each inner reference is expanded again,
            // giving x-x. The static VarInterpolation form, with the spec passed in, gives the
            // same result.
            Assert.Equal("x-x", interpolation.Vars_Interpolation("${Both}", props));
            Assert.Equal("x-x", VarInterpolation.Vars_Interpolation("${Both}", props, spec, new NullLogger()));
            // The U1 format on an empty value gives an empty string, here and through FormatString
            // below, rather than failing.
            Assert.Equal("", interpolation.Vars_Interpolation("${Empty!s:U1}", props));
            // A substring from index 5 of the two-character al cannot be taken, so the result is a
            // marker starting with ##[ instead of an exception.
            Assert.StartsWith("##[", interpolation.Vars_Interpolation("${Name:5}", props));
            // Environment.Var. reads a variable of the current process, so setting it just before
            // makes the value known.
            Environment.SetEnvironmentVariable("UserTestVariable", "from process");
            Assert.Equal("from process", interpolation.Vars_Interpolation("${Environment.Var.UserTestVariable}", props));
            Assert.StartsWith("##[", VarInterpolation.Vars_Interpolation("${Name:5}", props, spec, new NullLogger()));
            // A quoted fallback is used literally when the first name has no value.
            Assert.Equal("const", VarInterpolation.Vars_Interpolation("${Missing;'const'}", props, spec, new NullLogger()));
            Assert.Equal("", VarInterpolation.FormatString("", ":U1"));

            var row = new CiTable<string>();
            row["SecretKey"] = "s";
            row["Client"] = "Acme";
            // The row's keys come back in order without SecretKey, which matches Sec*, followed by
            // the spec's computed fields Part and Both.
            Assert.Equal(new[] { "Client", "Part", "Both" }, interpolation.PROPERTIES_TO_DATABASE(row).Select(p => p.Key));
        }

        [Fact]
        public void RestrictionsAdmitOnlyTheUserOrHostTheyName()
        {
            string user = Environment.UserDomainName + "\\" + Environment.UserName;
            Assert.True(DatabaseProviderConfig.IsAllowedForCurrent(user));
            Assert.False(DatabaseProviderConfig.IsAllowedForCurrent(user.Substring(0, user.Length - 1)));
            Assert.False(DatabaseProviderConfig.IsAllowedForCurrent("X" + user));
            // In a comma-separated list, one matching entry is enough: here the host name, after
            // an address from a range reserved for documentation.
            Assert.True(DatabaseProviderConfig.IsAllowedForCurrent("198.51.100.1," + Dns.GetHostName()));
        }

        [Fact]
        public void LimitIsReadFromTheSectionOfTheClientAddress()
        {
            // Takes the first IPv4 address of this host; First throws if the host has none.
            var own = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
            string path = TempFile("[Limits]\nmaxResultsCount=10\nPenalty=4\n"
                + "[Limits|" + own + "]\nmaxResultsCount=3\n"
                + "[Limits|192.0.2.0/24]\nPenalty=99\n");
            var config = new DatabaseInstanceConfig(path);

            // The section qualified by this client's own address overrides plain [Limits], giving
            // 3 instead of 10. Asking a second time gives the same value.
            Assert.Equal(3, config.Limit("maxResultsCount"));
            Assert.Equal(3, config.Limit("maxResultsCount"));
            // An absent key gives int.MaxValue for maxUnknown and int.MinValue for unknown. When a
            // default is passed, as with 7, that default is returned.
            Assert.Equal(int.MaxValue, config.Limit("maxUnknown"));
            Assert.Equal(int.MinValue, config.Limit("unknown"));
            Assert.Equal(7, config.Limit("unknown", null, 7));
            Assert.False(config.IsTooLate(DateTime.Now, null, 2));
            // FillSearchSettings leaves MaxResults at 7 even though this client's section sets
            // maxResultsCount to 3.
            var settings = new Sdl.LanguagePlatform.TranslationMemory.SearchSettings { MaxResults = 7 };
            config.FillSearchSettings(settings);
            Assert.Equal(7, settings.MaxResults);
        }

        [Fact]
        public void FileLoggerWritesOnlyItsConditions()
        {
            string path = TempFile("old line\n");
            // With the format {1}|{2}|{3}, each line holds the logger name, the condition and the
            // message. Only sql is listed as a condition, yet a message with an empty condition is
            // written too.
            var logger = new FileLogger(path, "{1}|{2}|{3}", "common", new HashSet<string> { "sql" }, "false", 0);
            logger.log("sql", "one");
            logger.log("http", "two");
            logger.log("", "three");
            // The child logger writes to the parent's file and uses the parent's conditions, but
            // under its own name, memory.
            var child = new FileLogger(logger, null, "memory", null);
            // A LogProvider builds its message only when the message is written. For the dropped
            // http condition the delegate must never run, or its exception would fail the test.
            child.log("sql", new LogProvider(() => "four"));
            child.log("http", new LogProvider(() => { throw new InvalidOperationException("not to be built"); }));

            // old line is gone from the file, so creating the logger empties the file instead of
            // appending to it.
            Assert.Equal(new[] { "common|sql|one", "common||three", "memory|sql|four" }, File.ReadAllLines(path));
        }
    }
}
