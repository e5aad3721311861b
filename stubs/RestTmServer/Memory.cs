// Replacement for the maker's REST TM server: the memories it keeps (in memory), and their searches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RestTmServer
{
    public class Unit
    {
        public string Src, Tra, Author, Changer, Context = "", Note;
        public DateTime Date = DateTime.Now;
        public DateTime? ChangeDate;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public double Score;
    }

    public class Memory
    {
        public string Name, SrcLang, TraLang, Password;
        /// <summary>The find requests that the memory still allows, counted down; null when it has no allowance.</summary>
        public int? Remaining;
        public readonly List<Unit> Units = new List<Unit>();
        public readonly List<Unit> Terms = new List<Unit>();

        static IEnumerable<string> Words(string text)
        {
            return Regex.Matches(text.ToLowerInvariant(), @"\w+").Cast<Match>().Select(m => m.Value);
        }

        static HashSet<string> Trigrams(string text)
        {
            var set = new HashSet<string>();
            foreach (var word in Words(text))
            {
                string padded = "  " + word + " ";
                for (int i = 0; i + 3 <= padded.Length; i++) set.Add(padded.Substring(i, 3));
            }
            return set;
        }

        /// <summary>Trigram similarity in 0..1: shared trigrams over all trigrams of both texts.</summary>
        public static double Similarity(string a, string b)
        {
            HashSet<string> ta = Trigrams(a), tb = Trigrams(b);
            int union = ta.Union(tb).Count();
            return union == 0 ? 0 : (double)ta.Intersect(tb).Count() / union;
        }

        static bool ContainsWords(string text, string query)
        {
            var words = new HashSet<string>(Words(text));
            return Words(query).All(q => words.Any(w => w.StartsWith(q) || q.StartsWith(w) && w.Length >= 4));
        }

        /// <summary>The units that a command finds for a query, scored and limited as the view says (best-N, page-N).</summary>
        public List<Unit> Find(string cmd, string query, string view, bool constantScore)
        {
            IEnumerable<Unit> found;
            switch (cmd)
            {
                case "exact": found = Units.Where(u => u.Src == query); break;
                case "fuzzy": found = Units.Where(u => Similarity(u.Src, query) >= 0.3); break;
                case "concSrc": found = Units.Where(u => ContainsWords(u.Src, query)); break;
                case "concTra": found = Units.Where(u => ContainsWords(u.Tra, query)); break;
                case "all": found = Units; break;
                case "glosSrc":
                    found = Terms.Where(t => Regex.IsMatch(query, @"(?<!\w)" + Regex.Escape(t.Src) + @"(?!\w)", RegexOptions.IgnoreCase));
                    break;
                default: throw new ArgumentException("unknown command " + cmd);
            }
            var list = found.ToList();
            if (Remaining > 0) Remaining--;
            foreach (var u in list) u.Score = constantScore || cmd == "glosSrc" ? 1.0 : cmd == "concTra" ? Similarity(u.Tra, query) : Similarity(u.Src, query);
            Match m = Regex.Match(view ?? "", @"(best|page)-(\d+)");
            if (m.Success && m.Groups[1].Value == "best") list = list.OrderByDescending(u => u.Score).Take(int.Parse(m.Groups[2].Value)).ToList();
            else if (m.Success) list = list.Take(int.Parse(m.Groups[2].Value)).ToList();
            else list = list.OrderByDescending(u => u.Score).ToList();
            return list;
        }

        /// <summary>Saves a unit, or a term when a note is given; a unit of the same source and context is updated.</summary>
        public string Save(Unit unit)
        {
            var list = unit.Note != null ? Terms : Units;
            var old = list.FirstOrDefault(u => u.Src == unit.Src && (unit.Note != null || u.Context == unit.Context));
            if (old == null)
            {
                list.Add(unit);
                return "saved";
            }
            old.Tra = unit.Tra; old.Note = unit.Note; old.Props = unit.Props;
            old.Changer = unit.Author; old.ChangeDate = DateTime.Now;
            return "updated";
        }
    }
}
