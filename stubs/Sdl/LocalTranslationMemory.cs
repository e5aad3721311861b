// Stand-in for Trados Studio's API (Sdl.LanguagePlatform.TranslationMemoryApi local TMs): a small local TM
// that keeps the units added and scores them against a searched segment with a simple word-based fuzzy
// score, in which a number, date or measure that its recognizers cover counts as a word of its kind and takes
// the searched value in the hit's target. Not the real SDK's engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;
using Sdl.LanguagePlatform.TranslationMemory;

namespace Sdl.LanguagePlatform.TranslationMemoryApi
{
    public class FieldDefinition
    {
        /// <summary>
        /// The value type is ignored and no ValueType property is kept, unlike the SDK's
        /// FieldDefinition, which records it.
        /// </summary>
        public FieldDefinition(string name, FieldValueType valueType) { Name = name; }
        public string Name { get; private set; }
    }

    public class FieldDefinitionCollection : List<FieldDefinition>
    {
        /// <summary>Null when no field has that name.</summary>
        public FieldDefinition this[string name] { get { return this.FirstOrDefault(f => f.Name == name); } }
    }

    public interface ITranslationMemoryLanguageDirection : ITranslationProviderLanguageDirection
    {
        int GetTranslationUnitCount();
        void DeleteAllTranslationUnits();
    }

    public abstract class AbstractLocalTranslationMemory
    {
        internal readonly LocalLanguageDirection direction;

        protected AbstractLocalTranslationMemory(CultureInfo source, CultureInfo target, BuiltinRecognizers recognizers)
        {
            Recognizers = recognizers;
            CreationDate = DateTime.Now;
            FieldDefinitions = new FieldDefinitionCollection();
            direction = new LocalLanguageDirection(this, source, target);
        }

        public DateTime CreationDate { get; set; }
        internal BuiltinRecognizers Recognizers { get; private set; }
        public FieldDefinitionCollection FieldDefinitions { get; private set; }
        public ITranslationMemoryLanguageDirection LanguageDirection { get { return direction; } }

        public virtual void Save() { }
    }

    public class InMemoryTranslationMemory : AbstractLocalTranslationMemory
    {
        public InMemoryTranslationMemory(string name, CultureInfo source, CultureInfo target, FuzzyIndexes indexes, BuiltinRecognizers recognizers)
            : base(source, target, recognizers) { }
    }

    internal class LocalLanguageDirection : ITranslationMemoryLanguageDirection
    {
        private readonly List<TranslationUnit> _units = new List<TranslationUnit>();
        private readonly AbstractLocalTranslationMemory _memory;

        internal LocalLanguageDirection(AbstractLocalTranslationMemory memory, CultureInfo source, CultureInfo target)
        {
            _memory = memory; SourceLanguage = source; TargetLanguage = target;
        }

        internal List<TranslationUnit> Units { get { return _units; } }

        public bool CanReverseLanguageDirection { get { return false; } }
        public CultureInfo SourceLanguage { get; private set; }
        public CultureInfo TargetLanguage { get; private set; }
        /// <summary>
        /// This is always null in this stub, whereas a direction obtained from a real provider
        /// returns that provider.
        /// </summary>
        public ITranslationProvider TranslationProvider { get { return null; } }

        public int GetTranslationUnitCount() { return _units.Count; }
        public void DeleteAllTranslationUnits() { _units.Clear(); }

        private static List<Token> Tokens(Segment s) { return s.Tokens ?? Tokenizer.Tokenize(s); }

        /// <summary>The kind of a token that the recognizers cover, or null.</summary>
        private string Kind(Token t)
        {
            var r = _memory.Recognizers;
            if (t is MeasureToken) return (r & BuiltinRecognizers.RecognizeMeasurements) != 0 ? "measure" : null;
            if (t is NumberToken) return (r & BuiltinRecognizers.RecognizeNumbers) != 0 ? "number" : null;
            if (t is DateTimeToken) return (r & BuiltinRecognizers.RecognizeDates) != 0 ? "date" : null;
            return null;
        }

        /// <summary>The lower-cased words of a segment; with recognized, a recognized token is one word of its kind.</summary>
        private string[] Words(Segment s, bool recognized)
        {
            return s == null ? new string[0] : Tokens(s).Where(t => !(t is TagToken))
                .SelectMany(t => recognized && Kind(t) != null ? new[] { "\0" + Kind(t) }
                    : Regex.Matches(t.Text.ToLowerInvariant(), @"\w+").Cast<Match>().Select(m => m.Value)).ToArray();
        }

        /// <summary>100 less the word edit distance as a percentage of the longer side; 99 at most when the texts differ.
        /// A concordance search scores the share of the searched words (a, those of query) that the unit holds.</summary>
        private int Score(Segment query, string[] a, Segment unit, bool concordance)
        {
            string[] b = Words(unit, !concordance);
            if (concordance)
            {
                var held = b.ToList();
                return a.Length == 0 ? 0 : (int)Math.Round(100.0 * a.Count(w => held.Remove(w)) / a.Length);
            }
            int n = Math.Max(a.Length, b.Length);
            if (n == 0) return 0;
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            int score = (int)Math.Round(100.0 * (n - d[a.Length, b.Length]) / n);
            if (score == 100 && query.ToPlain() != unit.ToPlain()) score = 99;
            return score;
        }

        /// <summary>A copy of the unit whose target takes the searched segment's recognized tokens in place of
        /// its source's, paired in order kind by kind; its target stays as stored when they don't pair up.</summary>
        private TranslationUnit Localized(TranslationUnit unit, List<Token> searched)
        {
            var copy = new TranslationUnit(unit);
            var held = Tokens(copy.SourceSegment).Where(t => Kind(t) != null).ToList();
            if (copy.TargetSegment == null || held.Count == 0 || !searched.Select(Kind).OrderBy(k => k).SequenceEqual(held.Select(Kind).OrderBy(k => k)))
                return copy;
            var pairs = held.GroupBy(Kind).SelectMany(g => g.Zip(searched.Where(t => Kind(t) == g.Key), (h, s) => new { Held = h, Searched = s })).ToList();
            var target = new Segment(copy.TargetSegment.Culture) { Tokens = new List<Token>() };
            foreach (var t in Tokens(copy.TargetSegment))
            {
                var pair = pairs.FirstOrDefault(p => Kind(p.Held) == Kind(t) && p.Held.Text == t.Text);
                pairs.Remove(pair);
                var token = pair == null ? t : (Token)pair.Searched.Duplicate();
                target.Tokens.Add(token);
                if (token is TagToken) target.Add(((TagToken)token).Tag.Duplicate());
                else if (target.Elements.LastOrDefault() is Text) ((Text)target.Elements.Last()).Value += token.Text;
                else target.Add(token.Text);
            }
            copy.TargetSegment = target;
            return copy;
        }

        private static TranslationUnit Tokenized(TranslationUnit tu)
        {
            var copy = new TranslationUnit(tu);
            foreach (var seg in new[] { copy.SourceSegment, copy.TargetSegment })
                if (seg != null && seg.Tokens == null) seg.Tokens = Tokenizer.Tokenize(seg);
            return copy;
        }

        public ImportResult AddTranslationUnit(TranslationUnit translationUnit, ImportSettings settings)
        {
            string src = translationUnit.SourceSegment.ToPlain(), tra = translationUnit.TargetSegment.ToPlain();
            int i = _units.FindIndex(u => u.SourceSegment.ToPlain() == src && (settings.OverwriteExistingTUs || u.TargetSegment.ToPlain() == tra));
            if (i >= 0)
            {
                _units[i] = Tokenized(translationUnit);
                return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Overwrite);
            }
            _units.Add(Tokenized(translationUnit));
            return new ImportResult(Sdl.LanguagePlatform.TranslationMemory.Action.Add);
        }

        public ImportResult[] AddTranslationUnits(TranslationUnit[] translationUnits, ImportSettings settings)
        {
            return translationUnits.Select(tu => AddTranslationUnit(tu, settings)).ToArray();
        }

        public ImportResult[] AddTranslationUnitsMasked(TranslationUnit[] translationUnits, ImportSettings settings, bool[] mask)
        {
            return translationUnits.Select((tu, i) => mask == null || mask[i] ? AddTranslationUnit(tu, settings) : null).ToArray();
        }

        /// <summary>
        /// previousTranslationHashes is ignored here, so the units are added or overwritten by
        /// source text alone; the SDK uses these hashes to find the unit being updated.
        /// </summary>
        public ImportResult[] AddOrUpdateTranslationUnits(TranslationUnit[] translationUnits, int[] previousTranslationHashes, ImportSettings settings)
        {
            return AddTranslationUnits(translationUnits, settings);
        }

        public ImportResult[] AddOrUpdateTranslationUnitsMasked(TranslationUnit[] translationUnits, int[] previousTranslationHashes, ImportSettings settings, bool[] mask)
        {
            return AddTranslationUnitsMasked(translationUnits, settings, mask);
        }

        public ImportResult UpdateTranslationUnit(TranslationUnit translationUnit) { return AddTranslationUnit(translationUnit, new ImportSettings { OverwriteExistingTUs = true }); }

        public ImportResult[] UpdateTranslationUnits(TranslationUnit[] translationUnits) { return AddTranslationUnits(translationUnits, new ImportSettings { OverwriteExistingTUs = true }); }

        public SearchResults SearchSegment(SearchSettings settings, Segment segment)
        {
            var results = new SearchResults { SourceSegment = segment.Duplicate() };
            bool onTarget = settings.Mode == SearchMode.TargetConcordanceSearch;
            bool concordance = onTarget || settings.Mode == SearchMode.ConcordanceSearch;
            string[] words = Words(segment, !concordance);
            var scored = _units
                .Select(u => new { Unit = u, Score = Score(segment, words, onTarget ? u.TargetSegment : u.SourceSegment, concordance) })
                .Where(s => s.Score >= Math.Max(1, settings.MinScore) && (settings.Mode != SearchMode.ExactSearch || s.Score == 100))
                .OrderByDescending(s => s.Score)
                .Take(settings.MaxResults > 0 ? settings.MaxResults : int.MaxValue);
            var searched = Tokens(segment).Where(t => Kind(t) != null).ToList();
            foreach (var s in scored)
                results.Add(new SearchResult(concordance ? new TranslationUnit(s.Unit) : Localized(s.Unit, searched)) { ScoringResult = new ScoringResult { BaseScore = s.Score } });
            return results;
        }

        public SearchResults[] SearchSegments(SearchSettings settings, Segment[] segments)
        {
            return segments.Select(s => SearchSegment(settings, s)).ToArray();
        }

        public SearchResults[] SearchSegmentsMasked(SearchSettings settings, Segment[] segments, bool[] mask)
        {
            return segments.Select((s, i) => mask == null || mask[i] ? SearchSegment(settings, s) : null).ToArray();
        }

        public SearchResults SearchText(SearchSettings settings, string segment)
        {
            var s = new Segment(SourceLanguage);
            s.Add(segment);
            return SearchSegment(settings, s);
        }

        public SearchResults SearchTranslationUnit(SearchSettings settings, TranslationUnit translationUnit)
        {
            return SearchSegment(settings, translationUnit.SourceSegment);
        }

        public SearchResults[] SearchTranslationUnits(SearchSettings settings, TranslationUnit[] translationUnits)
        {
            return translationUnits.Select(tu => SearchTranslationUnit(settings, tu)).ToArray();
        }

        public SearchResults[] SearchTranslationUnitsMasked(SearchSettings settings, TranslationUnit[] translationUnits, bool[] mask)
        {
            return translationUnits.Select((tu, i) => mask == null || mask[i] ? SearchTranslationUnit(settings, tu) : null).ToArray();
        }
    }
}

namespace Sdl.LanguagePlatform.TranslationMemoryApi
{
    using System.IO;
    using System.Xml.Linq;

    /// <summary>A local TM kept in a file: the units are written by Save and read back when the file is opened.</summary>
    public class FileBasedTranslationMemory : AbstractLocalTranslationMemory
    {
        private readonly string _path;

        /// <summary>Opens an existing file.</summary>
        public FileBasedTranslationMemory(string path) : this(path, XDocument.Load(path).Root) { }

        private FileBasedTranslationMemory(string path, XElement root)
            : base(CultureInfo.GetCultureInfo((string)root.Attribute("src")), CultureInfo.GetCultureInfo((string)root.Attribute("tgt")),
                  (BuiltinRecognizers)Enum.Parse(typeof(BuiltinRecognizers), (string)root.Attribute("recognizers") ?? "RecognizeNone"))
        {
            _path = path;
            foreach (var tu in root.Elements("tu"))
            {
                var src = new Segment(direction.SourceLanguage); src.Add((string)tu.Element("src"));
                var tgt = new Segment(direction.TargetLanguage); tgt.Add((string)tu.Element("tgt"));
                direction.AddTranslationUnit(new TranslationUnit(src, tgt), new ImportSettings());
            }
        }

        /// <summary>Creates the file.</summary>
        public FileBasedTranslationMemory(string path, string description, CultureInfo source, CultureInfo target, FuzzyIndexes indexes, BuiltinRecognizers recognizers)
            : base(source, target, recognizers)
        {
            _path = path;
            Save();
        }

        /// <summary>
        /// This stub writes XML holding only the plain text of each side, so tags, tokens, fields
        /// and system fields are lost when the file is opened again; the SDK's file-based TM is an
        /// .sdltm database that keeps them.
        /// </summary>
        public override void Save()
        {
            new XElement("tm", new XAttribute("src", direction.SourceLanguage.Name), new XAttribute("tgt", direction.TargetLanguage.Name),
                new XAttribute("recognizers", Recognizers),
                direction.Units.Select(u => new XElement("tu", new XElement("src", u.SourceSegment.ToPlain()), new XElement("tgt", u.TargetSegment.ToPlain()))))
                .Save(_path);
        }
    }
}
