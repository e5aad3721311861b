using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace StudioPlugin.TranslationProvider.Common
{
    /// <summary>
    /// An ini file: [Section] headers and key=value lines, read as INI["Section"]["key"] with case-insensitive names.
    /// A missing section reads as an empty one, which is kept.
    /// </summary>
    public class IniFile : CiTable<CiTable<string>>
    {
        /// <summary>
        /// A header must fill the whole trimmed line. The name inside the brackets is trimmed when
        /// the file is read.
        /// </summary>
        private static readonly Regex SectionLine = new Regex(@"^\[(.+)\]$");

        public IniFile()
        {
        }

        /// <summary>Reads the file; throws when it can't be read.</summary>
        public IniFile(string path) : this(null, path)
        {
        }

        /// <summary>Reads the file over the parent's sections and keys: what the file lacks is the parent's.</summary>
        public IniFile(IniFile parent, string path)
        {
            // The file is read before the parent is copied, so an unreadable file throws before
            // anything is filled.
            string[] lines = File.ReadAllLines(path);
            if (parent != null)
                foreach (KeyValuePair<string, CiTable<string>> section in parent)
                    foreach (KeyValuePair<string, string> pair in section.Value)
                        this[section.Key][pair.Key] = pair.Value;
            // Keys before the first header go to the section named "".
            CiTable<string> current = this[""];
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Only whole lines starting with ";" or "#" are comments. Text after a value stays
                // part of the value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                Match m = SectionLine.Match(line);
                if (m.Success)
                    current = this[m.Groups[1].Value.Trim()];
                else if (line.Contains("="))
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public override CiTable<string> this[string section]
        {
            get
            {
                CiTable<string> result = base[section];
                // Reading a missing section adds it, so a read can change Count and what
                // enumeration yields. A null section name gives null.
                if (result == null && section != null) base[section] = result = new CiTable<string>();
                return result;
            }
            set
            {
                base[section] = value;
            }
        }

        /// <summary>Sets one key of one section in the file on disk, keeping the rest of the file as it is.</summary>
        public static void ChangeOneValue(string file, string section, string key, string value)
        {
            // A missing file is created. The section is found by a case-insensitive match of the
            // trimmed header line.
            List<string> lines = File.Exists(file) ? new List<string>(File.ReadAllLines(file)) : new List<string>();
            int start = lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                int i = start + 1;
                // The search stops at the next header. The first key matching case-insensitively
                // is replaced by an unspaced "key=value" line.
                for (; i < lines.Count && !SectionLine.IsMatch(lines[i].Trim()); i++)
                {
                    string line = lines[i].Trim();
                    if (line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(file, lines);
                        return;
                    }
                }
                // A new key goes straight after the section header.
                lines.Insert(start + 1, key + "=" + value);
            }
            File.WriteAllLines(file, lines);
        }
    }
}
