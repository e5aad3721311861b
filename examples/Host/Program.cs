// Example program doing Trados Studio's part, and no more: it loads the plug-in assembly, finds the
// factory whose SupportsTranslationProviderUri accepts the URI, creates the provider and uses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;

namespace Host
{
    /// <summary>The host's credential store, kept in memory.</summary>
    public class CredentialStore : ITranslationProviderCredentialStore
    {
        private readonly Dictionary<string, TranslationProviderCredential> _store = new Dictionary<string, TranslationProviderCredential>();
        public TranslationProviderCredential GetCredential(Uri uri)
        {
            TranslationProviderCredential c;
            return _store.TryGetValue(uri.ToString(), out c) ? c : null;
        }
        public void AddCredential(Uri uri, TranslationProviderCredential credential) { _store[uri.ToString()] = credential; }
    }

    public static class Program
    {
        public static Assembly Plugin
        {
            get { return Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudioPlugin.TranslationProvider.dll")); }
        }

        /// <summary>Instances of the plug-in's classes marked with the given attribute.</summary>
        public static IEnumerable<T> Marked<T>(Type attribute)
        {
            return Plugin.GetTypes().Where(t => t.GetCustomAttributes(attribute, false).Any()).Select(t => (T)Activator.CreateInstance(t));
        }

        public static ITranslationProvider Open(Uri uri, ITranslationProviderCredentialStore credentials)
        {
            var factory = Marked<ITranslationProviderFactory>(typeof(TranslationProviderFactoryAttribute)).FirstOrDefault(f => f.SupportsTranslationProviderUri(uri));
            if (factory == null) throw new ArgumentException("No factory accepts " + uri);
            return factory.CreateTranslationProvider(uri, null, credentials);
        }

        public static ITranslationProviderLanguageDirection Direction(string uri, string src, string tgt)
        {
            var provider = Open(new Uri(uri), new CredentialStore());
            return provider.GetLanguageDirection(new LanguagePair(CultureInfo.GetCultureInfo(src), CultureInfo.GetCultureInfo(tgt)));
        }

        /// <summary>A unit as the editor hands it over when a segment is confirmed.</summary>
        public static TranslationUnit Unit(string src, string tgt, string source, string target)
        {
            var s = new Segment(CultureInfo.GetCultureInfo(src));
            s.Add(source);
            var t = new Segment(CultureInfo.GetCultureInfo(tgt));
            t.Add(target);
            return new TranslationUnit(s, t) { ResourceId = new PersistentObjectToken(0, Guid.NewGuid()) };
        }

        public static void Print(SearchResults results)
        {
            Console.WriteLine(results.Count + " result(s)");
            foreach (var r in results)
            {
                var tu = r.MemoryTranslationUnit;
                Console.WriteLine("[" + r.ScoringResult.Match + "] " + tu.SourceSegment.ToPlain() + " => " + tu.TargetSegment.ToPlain());
                Console.WriteLine("    by " + tu.SystemFields.CreationUser + " " + tu.SystemFields.CreationDate.ToString("s")
                    + string.Concat(tu.FieldValues.Select(f => ", " + f.Name + "=" + f)));
            }
        }

        public static int Main(string[] args)
        {
            try
            {
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "index":
                        Console.WriteLine(TmIndexer.Indexer.Index(args[1], args[2]) + " units indexed into " + args[2]);
                        return 0;
                    case "add":
                        var tu = Unit(args[2], args[3], args[4], args[5]);
                        var result = Direction(args[1], args[2], args[3]).AddOrUpdateTranslationUnits(new[] { tu }, new[] { 0 }, new ImportSettings { OverwriteExistingTUs = true })[0];
                        Console.WriteLine(result.Action + " " + result.ErrorCode);
                        return 0;
                    case "search":
                        var settings = new SearchSettings { Mode = (SearchMode)Enum.Parse(typeof(SearchMode), args[4] + "Search", true) };
                        Print(Direction(args[1], args[2], args[3]).SearchText(settings, args[5]));
                        return 0;
                }
            }
            catch (IndexOutOfRangeException) { }
            Console.Error.WriteLine("usage: Host index <file.tmx> <folder>\n"
                + "       Host add <uri> <src> <tgt> <source text> <target text>\n"
                + "       Host search <uri> <src> <tgt> <Exact|Normal|Full|Concordance|TargetConcordance> <text>");
            return 2;
        }
    }
}
