// this class allows us to store any kind of property
// for string based properties charset conversion is the primary concern
// structured properties (proper Postgres types like CHARACTER VARIES etc.) need to be interpreted, they a translated into Postgres types.
// or could as well be JSON or HSTORE format according to Postgres standard
// and we introduce some self-defined formats by implementing subclasses. They MUST fulfill the contract of the base class. No more changes to base class
// need to be done afterwards

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.TranslationMemoryApi;
using Sdl.Terminology.TerminologyProvider.Core;
using System.Windows.Forms;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
    /// <summary>
    /// This class converts properties between the format of the database's properties column and a key/value map.
    /// </summary>
    class PropertiesStore
    {
        // getting back the prop + value map into it used to be easier. Store:
        protected ILogger logger;
        
        // own name for ToString()
        protected string name;

        // the construction by type string from the database gets us an object 
        public static PropertiesStore ForType(String type, ILogger logger)
        {
            // by default ( TEXT or VARCHAR type) we get text store
            PropertiesStore ret = new PropertiesStore();
            // A type matched by none of the branches below is returned as this bare store, with no
            // RE and no encoders.
            ret.logger = logger;
            ret.name = type;

            // Types arrive upper-cased from validate, so these comparisons are case-sensitive on
            // upper-case names. VARCHAR(n) counts as text.
            if (type.Equals("TEXT") || type.StartsWith("VARCHAR"))
            {
                ret = new TextStore();
                ret.logger = logger;
                ret.name = "TEXT";
                ret.RE = new Regex(@"(.+?)\s*=\s*(.+)");
                // Reading an empty "TABLE:" primes this TextStore with the TABLE: separators and
                // URI encoders, so writing before any read yields "TABLE:a=b&c=d".
                ret.mapFromDatabase("TABLE:", new CiTable<String>(), "");
            }
            else
            {
                if (type.Equals("JSON") || type.Equals("JSONB"))
                {
                    ret = new PropertiesStore();
                    ret.logger = logger;
                    ret.name = type;
                    // Matches only "key":"value" pairs with string values, allowing backslash
                    // escapes. Numbers, nulls and nested objects are not matched.
                    ret.RE = new Regex("\"((?:[^\"\\\\]|\\\\.)+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)+)\"");
                    ret.separator = ',';
                    ret.start = "{ ";
                    ret.end = " }";
                    ret.pairSeparator = ",";
                    ret.keyValSeparator = ":";
                    // mapFromDatabase recognizes the quoted formats by comparing this delegate
                    // with quote.
                    ret.keyEncoder = ret.valEncoder = quote;
                }
                else if (type.Equals("HSTORE"))
                {
                    ret = new PropertiesStore();
                    ret.logger = logger;
                    ret.name = type;
                    ret.RE = new Regex("\"((?:[^\"\\\\]|\\\\.)+)\"\\s*=>\\s*\"((?:[^\"\\\\]|\\\\.)+)\"");
                    ret.separator = ',';
                    ret.start = ret.end = "";
                    ret.pairSeparator = ",";
                    ret.keyValSeparator = " => ";
                    ret.keyEncoder = ret.valEncoder = quote;
                }
                else if (type.Contains("("))
                    ret = new CompositeStore(logger, type);
            }
            return ret;
        }
		
		// hence we may need the type to index the values in later
		public override string ToString()
		{
			return name;
		}

        
        // defaults we use in the base class which reads HSTORE and JSON. Open for changes by subclasses
        protected Regex RE = null;
        protected char separator = ' ';
        protected string start = "";
        protected string end = "";
        protected string pairSeparator = "=";
        protected string keyValSeparator = ",";
        protected Func<string, string> keyEncoder = null;
        protected Func<string, string> valEncoder = null;

        // JSON and HSTORE keys and values: quoted, with their backslashes and quotes escaped
        private static string quote(string value)
        {
            // Example: a"b\c becomes "a\"b\\c".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public virtual CiTable<String> mapFromDatabase(String text, CiTable<String> propMap, string prefix)
        {
            if (text == null || text.Length == 0)
                return propMap;
            // quoted pairs (JSON, HSTORE) may hold the separator in their values
            bool quoted = keyEncoder == (Func<string, string>)quote;
            // For quoted formats, the pairs are collected as regex matches over the whole text, so
            // separators inside quoted values do not split them.
            String[] pairs = quoted ? RE.Matches(text).Cast<Match>().Select(q => q.Value).ToArray() : text.Split(separator);

            foreach (string pair in pairs)
            {
                Match m = RE.Match(pair);
                if (m.Success)
                {
                    string key = m.Groups[1].Value;
                    string val = m.Groups[2].Value;
                    // URI unescaping applies only to the TABLE: text format, whose encoders are
                    // Uri.EscapeDataString.
                    if (keyEncoder == (Func<string, string>)Uri.EscapeDataString) key = Uri.UnescapeDataString(key);
                    if (valEncoder == (Func<string, string>)Uri.EscapeDataString) val = Uri.UnescapeDataString(val);
                    // Regex.Unescape undoes the escaped quotes and backslashes, and also turns
                    // sequences such as \n into control characters.
                    if (quoted) { key = Regex.Unescape(key); val = Regex.Unescape(val); }
                    // A later duplicate key overwrites an earlier one.
                    propMap[prefix + key] = val;

                    logger.log("propsFromDb", "properties from db : " + prefix + m.Groups[1].Value + " => " + m.Groups[2].Value);
                }
            }
            return propMap;
        }
        public String propertiesToDatabase(
                        IEnumerable< KeyValuePair<string,string>> properties)
        {
            StringBuilder sb = new StringBuilder(start);
            foreach (KeyValuePair<String,String> pair in properties)
                // ignore our own store data on options
				if (!pair.Key.StartsWith("_"))
	                sb.Append(keyEncoder(pair.Key)).Append(keyValSeparator).
					   Append(valEncoder(pair.Value)).Append(pairSeparator);
            // The trailing pair separator is removed only if a pair was written. With no
            // properties, JSON yields "{  }".
            if (sb.Length > start.Length)
                sb.Remove(sb.Length - pairSeparator.Length, pairSeparator.Length);
            sb.Append(end);
            logger.log("props", "Storing props as "+name+" : "+sb);

            return sb.ToString();
        }
    }
}
