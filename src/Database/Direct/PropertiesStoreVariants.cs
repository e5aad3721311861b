using System.Collections.Generic;
using System.Text.RegularExpressions;
using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database.Direct
{
    /// <summary>
    /// The format found by the last read is kept in this instance and reused when writing.
    /// </summary>
    class TextStore : PropertiesStore
    {
        public override CiTable<string> mapFromDatabase(string text, CiTable<string> propMap, string prefix)
        {
            if (text == null || text.Length == 0)
                return propMap;

            // two text formats are recognized:
            // * a header line [NAME] followed by one key=value pair per line
            // * TABLE:a=b&c=d&... with URI-escaped keys and values
            Match header = Regex.Match(text, @"^\[(\w+)\](\r?\n)");
            if (header.Success)
            {
                separator = '\n';
                // Drops the header line and normalizes CRLF to LF so that splitting on '\n' works.
                text = text.Substring(text.IndexOf('\n') + "\n".Length).Replace("\r\n", "\n");
                start = header.Groups[0].Value;
                end = "";
                // Keeping the header's own line ending as the pair separator makes writing
                // reproduce CRLF or LF text as it was read.
                pairSeparator = header.Groups[2].Value;
                keyValSeparator = "=";
                keyEncoder = valEncoder = (st) => st;
            }
            else
            {
                if (text.StartsWith("TABLE:"))
                {
                    separator = '&';
                    // 6 is "TABLE:".Length.
                    text = text.Substring(6);
                    start = "TABLE:";
                    end = "";
                    pairSeparator = "&";
                    keyValSeparator = "=";
                    valEncoder = keyEncoder = System.Uri.EscapeDataString;
                }
            }
            return base.mapFromDatabase(text, propMap, prefix);
        }
    }


    // this class only supports non-complex properties, because to make it complex, we need a key-separator, not a value separator
    class CompositeStore : PropertiesStore
    {
        private string[] keys;

        public CompositeStore(ILogger logger, string typeSpec)
        {
            this.logger = logger;
            name = typeSpec;

            separator = ',';
            RE = new Regex(@"^(.+?)=(.+)$");

            keys = typeSpec.Split(separator);
            // Example: "T(a,b,c)" yields the keys a, b, c once the type name and the closing
            // parenthesis are cut.
            keys[0] = keys[0].Substring(keys[0].IndexOf("(") + 1);
            keys[keys.Length - 1] = keys[keys.Length - 1].Remove(keys[keys.Length - 1].Length - 1);

            start = "(";
            end = ")";
            pairSeparator = ",";

            // Only the values are written, as "(x,y)", so the properties passed in must come in
            // the type's attribute order.
            keyValSeparator = "";
            keyEncoder = value => "";
            valEncoder = value => value;
        }

        public override CiTable<string> mapFromDatabase(string text, CiTable<string> propMap, string prefix)
        {
            if (text == null || text.Length == 0)
                return propMap;
            text = text.Substring(1);
            text = text.Remove(text.Length - 1);

            string[] vals = text.Split(separator);
            text = "";

            // E.g. a TM linguistically extracted from a source to a target DB with proper Postgres tables.
            // https://www.postgresql.org/docs/9.2/rowtypes.html
            // We name the columns and interpret (x,y,z) at positions vs. a key-value map.
            try
            {
                // Missing values end the loop, but the pairs built so far are still mapped. Extra
                // values are ignored. Example: keys a,b and "(x,y)" give "a=x,b=y,".
                for (int i = 0; i < keys.Length; i++)
                    text += keys[i] + "=" + vals[i] + separator;
            }
            catch
            {
                // Simply do not map anything. Probably just term entry db with (t_source,t_target)
            }
            return base.mapFromDatabase(text, propMap, prefix);
        }
    }
}
