// Replacement for the maker's REST TM server: its replies, in line, JSON, XML envelope and TMX form, as the
// plug-in's readers (rest/ResultsFormat.cs, DOMAIN/plugin/JsonFormat.cs) read them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace RestTmServer
{
    public static class Replies
    {
        public const string Cyclotis = "http://www.toolmaker.example/cyclotis";

        public static string ContentType(string fmt)
        {
            switch (fmt)
            {
                case "json": return "application/json; charset=utf-8";
                case "xml": return "application/xml; charset=utf-8";
                case "etmx": return "application/x-etmx+xml; charset=utf-8";
                case "tmx": return "application/x-tmx+xml; charset=utf-8";
                default: return "text/plain; charset=utf-8";
            }
        }

        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }
        static string Num(double d) { return d.ToString("0.###", CultureInfo.InvariantCulture); }
        static string Date(DateTime? d) { return d.HasValue ? d.Value.ToString("yyyy-MM-ddTHH:mm:ss") : ""; }

        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
                sb.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
            return sb.Append('"').ToString();
        }

        /// <summary>A JSON value written as it is.</summary>
        class Raw { public string Text; public override string ToString() { return Text; } }

        static Raw JsonObject(IEnumerable<KeyValuePair<string, object>> pairs)
        {
            return new Raw { Text = "{" + string.Join(",", pairs.Select(p => Json(p.Key) + ":" + (p.Value is Raw ? p.Value.ToString() : Json((string)p.Value)))) + "}" };
        }

        static KeyValuePair<string, object> P(string k, object v) { return new KeyValuePair<string, object>(k, v ?? ""); }

        public static string Error(string fmt, string message)
        {
            switch (fmt)
            {
                case "json": return JsonObject(new[] { P("status", "error"), P("message", message) }).Text;
                case "xml": case "etmx": case "tmx": return new XElement(XName.Get("response", Cyclotis), new XElement(XName.Get("error", Cyclotis), message)).ToString();
                default: return "! " + message + "\n";
            }
        }

        public static string Info(string fmt, string prefix)
        {
            string find = prefix + "/:cmd/:fmt", save = prefix + "/save/:fmt", strct = prefix + "/struct/:fmt";
            switch (fmt)
            {
                case "json": return JsonObject(new[] { P("status", "ok"), P("find", find), P("save", save), P("struct", strct) }).Text;
                case "xml": case "etmx": case "tmx":
                    return new XElement(XName.Get("response", Cyclotis), new XElement(XName.Get("find", Cyclotis), find),
                        new XElement(XName.Get("save", Cyclotis), save), new XElement(XName.Get("struct", Cyclotis), strct)).ToString();
                default: return "find-url: " + find + "\nsave-url: " + save + "\nstruct-url: " + strct + "\n";
            }
        }

        public static string Structure(string fmt, Memory m)
        {
            var options = new List<KeyValuePair<string, object>> { P("srcLang", m.SrcLang), P("traLang", m.TraLang) };
            if (m.Password != null) options.Add(P("password", "$pwd"));
            var store = new[] { P("_Auto", "ProjectSettings") };
            switch (fmt)
            {
                case "json":
                    return JsonObject(options.Concat(new[] { P("propsstore", JsonObject(store)), P("props", "text") })).Text;
                case "xml": case "etmx": case "tmx":
                    return new XElement(XName.Get("response", Cyclotis),
                        new XElement(XName.Get("col", Cyclotis), new XAttribute("name", "props"), new XAttribute("type", "text")),
                        options.Select(o => new XElement(XName.Get("option", Cyclotis), new XAttribute("name", o.Key), o.Value)),
                        store.Select(s => new XElement(XName.Get("property", Cyclotis), new XAttribute("name", s.Key), new XAttribute("value", s.Value)))).ToString();
                default:
                    return string.Concat(options.Select(o => o.Key + " opt " + o.Value + "\n")) + "props col text\n"
                        + string.Concat(store.Select(s => s.Key + " prop " + s.Value + "\n"));
            }
        }

        public static string Results(string fmt, Memory m, List<Unit> units, bool terms)
        {
            switch (fmt)
            {
                case "json":
                    return JsonObject(new[] { P("results", new Raw { Text = "[" + string.Join(",", units.Select(u => terms
                        ? JsonObject(new[] { P("src", u.Src), P("tra", u.Tra), P("note", u.Note), P("score", Num(u.Score)), P("mem_name", m.Name) })
                        : JsonObject(new[] { P("src", u.Src), P("tra", u.Tra), P("author", u.Author), P("date", Date(u.Date)),
                            P("changer", u.Changer), P("changedate", Date(u.ChangeDate)), P("score", Num(u.Score)), P("mem_name", m.Name),
                            P("context", u.Context), P("props", JsonObject(u.Props.Select(p => P(p.Key, p.Value)))) }))) + "]" }) }).Text;
                case "tmx":
                    var tmx = Tmx(m, units);
                    if (m.Remaining != null) tmx.AddFirst(new XComment(" remaining " + m.Remaining + " queries "));
                    return tmx.ToString();
                case "etmx": return new XElement(XName.Get("response", Cyclotis), Queries(m), new XElement(XName.Get("contents", Cyclotis), Tmx(m, units))).ToString();
                case "xml":
                    return new XElement(XName.Get("response", Cyclotis), Queries(m),
                        new XElement(XName.Get("contents", Cyclotis), new XAttribute("format", "tmx"), Tmx(m, units))).ToString();
                default:
                    string remaining = m.Remaining == null ? "" : "; remaining " + m.Remaining + " queries\n";
                    if (terms)
                        return remaining + "; columns: src,tra,note,score,props\n" + string.Concat(units.Select(u =>
                            string.Join("|", Esc(u.Src), Esc(u.Tra), Esc(u.Note), Num(u.Score), Props(u)) + "\n"));
                    return remaining + string.Concat(units.Select(u => string.Join("|", Esc(u.Src), Esc(u.Tra), Esc(u.Author), Esc(Date(u.Date)),
                        Num(u.Score), Esc(u.Changer), Date(u.ChangeDate), "{" + Props(u) + "}", Esc(u.Context), m.Name, m.SrcLang, m.TraLang) + "\n"));
            }
        }

        static XElement Queries(Memory m)
        {
            return m.Remaining == null ? null : new XElement(XName.Get("saas-queries", Cyclotis), new XAttribute("remaining", m.Remaining));
        }

        static string Props(Unit u) { return string.Join("&", u.Props.Select(p => Esc(p.Key) + "=" + Esc(p.Value))); }

        static string TmxDate(DateTime? d) { return d.HasValue ? d.Value.ToString("yyyyMMdd'T'HHmmss'Z'") : null; }

        static XElement Tmx(Memory m, List<Unit> units)
        {
            Func<Unit, XAttribute[]> system = u => new[] { new XAttribute("creationid", u.Author ?? ""), new XAttribute("creationdate", TmxDate(u.Date)),
                u.Changer == null ? null : new XAttribute("changeid", u.Changer), u.ChangeDate == null ? null : new XAttribute("changedate", TmxDate(u.ChangeDate)) };
            return new XElement("tmx", new XAttribute("version", "1.4"), new XElement("header", new XAttribute("srclang", m.SrcLang)),
                new XElement("body", units.Select(u => new XElement("tu", system(u),
                    new XElement("prop", new XAttribute("type", "Cyclotis:score"), Num(u.Score)),
                    new XElement("prop", new XAttribute("type", "Cyclotis:mem_name"), m.Name),
                    u.Props.Select(p => new XElement("prop", new XAttribute("type", p.Key), p.Value)),
                    new XElement("tuv", new XAttribute(XNamespace.Xml + "lang", m.SrcLang), system(u), new XElement("seg", u.Src)),
                    new XElement("tuv", new XAttribute(XNamespace.Xml + "lang", m.TraLang), system(u), new XElement("seg", u.Tra))))));
        }
    }
}
