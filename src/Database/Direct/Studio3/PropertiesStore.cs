/*
 * Converts a property map to and from a database column's text, in a format chosen from the column
 * type: TEXT/VARCHAR, JSON/JSONB, HSTORE, or a parenthesised composite type. ForType picks the
 * class and sets the regex, separators, wrappers and encoders. mapFromDatabase parses pairs into a
 * CiTable under a key prefix, and propertiesToDatabase writes pairs back using the same fields.
 * TextStore detects its format from the stored text and changes these fields, so a write after a
 * read reproduces the format last read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
    class PropertiesStore
    {
        /// <summary>
        /// RE must capture the key in group 1 and the value in group 2. separator splits unquoted
        /// text into tokens.
        /// </summary>
        protected Regex RE = null; protected char separator = ' ';
        /// <summary>
        /// start and end wrap the whole output; pairSeparator goes between pairs and
        /// keyValSeparator between key and value.
        /// </summary>
        protected String start = "", end = "", pairSeparator = "=", keyValSeparator = ",";
        protected Func<String, String> keyEncoder = null, valEncoder = null;
        protected ILogger logger; protected String name;

        // JSON and HSTORE keys and values: quoted, with their backslashes and quotes escaped
        private static String quote(String value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        public static PropertiesStore ForType(string type, ILogger logger)
        {
            PropertiesStore store = new PropertiesStore();
            store.logger = logger;
            store.name = type;
            if (type.Equals("TEXT") || type.StartsWith("VARCHAR")) {
                store = new TextStore();
                store.logger = logger;
                store.name = "TEXT";
                store.RE = new Regex(@"(.+?)\s*=\s*(.+)");
                // A parse of the bare "TABLE:" prefix sets the URL-escaped TABLE: format as the
                // default and adds nothing to the map.
                store.mapFromDatabase("TABLE:", new CiTable<String>(), "");
                return store;
            }
            // Writing a=b gives `{ "a":"b" }`. On reading, only pairs whose key and value are both
            // quoted strings match, so numeric or nested values are skipped.
            if (type.Equals("JSON") || type.Equals("JSONB")) {
                store = new PropertiesStore();
                store.logger = logger;
                store.name = type;
                store.RE = new Regex("\"((?:[^\"\\\\]|\\\\.)+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)+)\"");
                store.separator = ',';
                store.start = "{ "; store.end = " }"; store.pairSeparator = ","; store.keyValSeparator = ":";
                store.keyEncoder = quote;
                store.valEncoder = quote;
                return store;
            }
            // Writing a=b and c=d gives `"a" => "b","c" => "d"`.
            if (type.Equals("HSTORE")) {
                store = new PropertiesStore();
                store.logger = logger;
                store.name = type;
                store.RE = new Regex("\"((?:[^\"\\\\]|\\\\.)+)\"\\s*=>\\s*\"((?:[^\"\\\\]|\\\\.)+)\"");
                store.separator = ',';
                store.start = store.end = ""; store.pairSeparator = ","; store.keyValSeparator = " => ";
                store.keyEncoder = quote;
                store.valEncoder = quote;
                return store;
            }
            // For a type such as "t(a,b)", the names inside the parentheses become positional
            // keys.
            if (type.Contains("(")) return new CompositeStore(logger, type);
            return store;
        }
        public override string ToString() { return name; }

        public virtual CiTable<String> mapFromDatabase(String text, CiTable<String> propMap, String prefix) {
            if (text == null || text.Length == 0) return propMap;
            // quoted pairs (JSON, HSTORE) may hold the separator in their values
            bool quoted = keyEncoder == quote;
            // Quoted text is tokenised by regex matches, so commas inside quoted values do not
            // split a pair.
            String[] tokens = quoted ? RE.Matches(text).Cast<Match>().Select(q => q.Value).ToArray() : text.Split(separator);
            foreach (String token in tokens) {
                Match m = RE.Match(token);
                if (m.Success) {
                    String key = m.Groups[1].Value, val = m.Groups[2].Value;
                    if (keyEncoder == Uri.EscapeDataString) key = Uri.UnescapeDataString(key);
                    if (valEncoder == Uri.EscapeDataString) val = Uri.UnescapeDataString(val);
                    // Regex.Unescape turns the backslash escapes made by quote back into plain
                    // characters, e.g. \" into ".
                    if (quoted) { key = Regex.Unescape(key); val = Regex.Unescape(val); }
                    // A key seen later overwrites an earlier one with the same prefixed name.
                    propMap[prefix + key] = val;
                    logger.log("propsFromDb", "properties from db : " + prefix + m.Groups[1].Value + " => " + m.Groups[2].Value);
                }
            }
            return propMap;
        }
        /// <summary>
        /// Keys starting with "_" are never written. With nothing written the result is just start
        /// plus end, e.g. "{  }" for JSON.
        /// </summary>
        public String propertiesToDatabase(IEnumerable<KeyValuePair<string, string>> properties)
        {
            StringBuilder sb = new StringBuilder(start);
            foreach (KeyValuePair<string, string> val in properties)
                if (!val.Key.StartsWith("_")) sb.Append(keyEncoder(val.Key)).Append(keyValSeparator).Append(valEncoder(val.Value)).Append(pairSeparator);
            // Drops only the trailing pairSeparator, and only when at least one pair was appended.
            if (sb.Length > start.Length) sb.Remove(sb.Length - pairSeparator.Length, pairSeparator.Length);
            sb.Append(end);
            logger.log("props", "Storing props as " + name + " : " + sb);
            return sb.ToString();
        }
    }

    class TextStore : PropertiesStore
    {
        /// <summary>
        /// An INI-like text "[props]\r\nA=1\r\nB=2" keeps "[props]\r\n" as start and "\r\n" as
        /// pairSeparator, then parses A=1 and B=2. Writing back gives the same layout.
        /// </summary>
        public override CiTable<string> mapFromDatabase(string text, CiTable<string> propMap, string prefix)
        {
            if (text == null || text.Length == 0) return propMap;
            Match m = Regex.Match(text, "^\\[(\\w+)\\](\\r?\\n)");
            if (m.Success)
            {
                separator = '\n';
                // CRLF becomes LF so that splitting on '\n' leaves no trailing '\r' in values.
                text = text.Substring(text.IndexOf('\n') + "\n".Length).Replace("\r\n", "\n");
                start = m.Groups[0].Value; end = ""; pairSeparator = m.Groups[2].Value; keyValSeparator = "=";
                keyEncoder = valEncoder = delegate(string st) { return st; };
            }
            else if (text.StartsWith("TABLE:"))
            {
                // "TABLE:a=1&b=x%20y" drops the six-character prefix and parses a=1 and b="x y".
                separator = '&';
                text = text.Substring(6);
                start = "TABLE:"; end = ""; pairSeparator = "&"; keyValSeparator = "=";
                keyEncoder = valEncoder = Uri.EscapeDataString;
            }
            // Text matching neither form is parsed with the fields from the previous call, which
            // is the TABLE: format right after ForType.
            return base.mapFromDatabase(text, propMap, prefix);
        }
    }

    class CompositeStore : PropertiesStore
    {
        private string[] keys;
        /// <summary>
        /// "t(a,b)" yields keys ["a","b"]: the first key loses everything up to "(" and the last
        /// loses its final character.
        /// </summary>
        public CompositeStore(ILogger logger, string typeSpec)
        {
            this.logger = logger;
            name = typeSpec; separator = ',';
            RE = new Regex("^(.+?)=(.+)$");
            keys = typeSpec.Split(separator);
            keys[0] = keys[0].Substring(keys[0].IndexOf("(") + 1);
            keys[keys.Length - 1] = keys[keys.Length - 1].Remove(keys[keys.Length - 1].Length - 1);
            start = "("; end = ")"; pairSeparator = ","; keyValSeparator = "";
            // Keys encode to nothing and keyValSeparator is empty, so only values are written,
            // e.g. "(x,y)". They appear in the caller's enumeration order, which reading maps back
            // to keys by position.
            keyEncoder = delegate(string value) { return ""; };
            valEncoder = delegate(string value) { return value; };
        }

        /// <summary>
        /// "(x,y)" loses its first and last characters, is split on commas, and becomes "a=x,b=y,"
        /// for the base parser. The trailing empty token matches nothing. With fewer values than
        /// keys, the exception is swallowed and the pairs built so far are kept; extra values are
        /// ignored.
        /// </summary>
        public override CiTable<string> mapFromDatabase(string text, CiTable<string> propMap, string prefix)
        {
            if (text == null || text.Length == 0) return propMap;
            text = text.Substring(1);
            text = text.Remove(text.Length - 1);
            string[] tokens = text.Split(separator);
            text = "";
            try
            {
                for (int i = 0; i < keys.Length; i++)
                    text += keys[i] + "=" + tokens[i] + separator;
            }
            catch { }
            return base.mapFromDatabase(text, propMap, prefix);
        }
    }
}
