/*
 * Parses the line-based reply format, one record per text line. readInfo picks URLs out of "key:
 * value" lines, and readStructure matches each line against RE_STRUCTURE. readResults turns
 * pipe-separated lines into search results, treats lines starting with ";" as notices and lines
 * starting with "!" as fatal errors. AddedParameters builds the query fragment that asks the
 * server for the columns readResults expects. Each reader consumes the whole stream, or stops
 * early once the time or result-count limit is reached.
 */
namespace StudioPlugin.TranslationProvider.Database.Rest
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;

    using System.IO;


    class LineFormat : IResponseFormat, IResultsFormat
    {
        /// <summary>
        /// Matches "name type [value]", where name is a word optionally followed by one ".word" and
        /// type is opt, col or prop. For example, "srclang opt en" gives group 1 "srclang", group 2
        /// "opt" and group 3 "en". Without a value, group 3 is empty.
        /// </summary>
        private static readonly Regex RE_STRUCTURE = new Regex(@"(\w+(?:\.\w+)?)\s+(opt|col|prop)(?:\s+(.*))?\r?\n?$");


        #region IResponseFormat interface methods
        public void readInfo(Stream io, RestDatabaseTranslationOptions options, String baseUrl, ref String structUrl, StudioPlugin.TranslationProvider.Common.ILogger logger)
        {
            using (StreamReader sr = new StreamReader(io))
            {
                String next;
                int pos;

                while ((next = sr.ReadLine()) != null)
                {
                    logger.log("http-response", next);

                    if ((pos = next.IndexOf("struct-url: ")) >= 0)
                        structUrl = baseUrl + next.Substring(pos + "struct-url: ".Length);
                    else if ((pos = next.IndexOf("find-url: ")) >= 0)
                        options.URL_FIND = baseUrl + next.Substring(pos + "find-url: ".Length);
                    else if ((pos = next.IndexOf("save-url: ")) >= 0)
                        options.URL_SAVE = baseUrl + next.Substring(pos + "save-url: ".Length);
                    else if (next.StartsWith("!"))
                    {
                        // An error line is "!" followed by one more character, and Substring(2)
                        // drops both. A message about something that does not exist gets a hint
                        // naming options.HostName appended.
                        if (next.Contains("does not exist"))
                            throw new Exception(next.Substring(2) + "\nPlease check that you targetted server " + options.HostName);

                        throw new Exception(next.Substring(2));
                    }
                }
            }
        }

        /// <summary>
        /// Lines that do not match RE_STRUCTURE are logged and otherwise skipped.
        /// </summary>
        public void readStructure(Stream io, StudioPlugin.TranslationProvider.Common.CiTable<object> receiver, StudioPlugin.TranslationProvider.Common.ILogger logger)
        {
            StreamReader sr = new StreamReader(io);
            String next;

            while ((next = sr.ReadLine()) != null)
            {
                logger.log("http-response", next);
                Match m = RE_STRUCTURE.Match(next);

                if (m.Success)
                {
                    String name = m.Groups[1].Value;
                    String type = m.Groups[2].Value;
                    String val = m.Groups[3].Value;

                    logger.log("http-parse", "Analyse: type = " + type + ", name = " + name + ", val = " + val);

                    if (type.Equals("opt"))
                    {
                        // Same normalisation as the XML reader: "srclang" becomes "srcLang".
                        if (name.EndsWith("lang", StringComparison.CurrentCultureIgnoreCase))
                            name = name.Substring(0, 3) + "Lang";

                        receiver[name] = val;
                        logger.log("config", "Table option " + name + " = " + val);
                    }
                    else if (type.Equals("prop"))
                    {
                        // The "propsStore" table is created on the first prop line. A later line
                        // with the same name replaces the value.
                        if (receiver["propsStore"] == null)
                            receiver["propsStore"] = new StudioPlugin.TranslationProvider.Common.CiTable<string>();

                        (receiver["propsStore"] as StudioPlugin.TranslationProvider.Common.CiTable<string>)[name] = val;

                        logger.log("config", "Property store " + name + " => " + val);
                    }
                    else if (type.Equals("col"))
                        if (name.Equals("props", StringComparison.CurrentCultureIgnoreCase))
                            receiver["column-props"] = val;
                }
            }
            sr.Close();
        }


        public String Extension
        {
            get { return "line"; }
        }


        /// <summary>
        /// Returns a fixed column list, with 'N' appended when inherit is set and "OT" when
        /// useLangs is set, always ending in '&amp;'. For example, inherit true and useLangs false
        /// give "cols=$otadscupiN&amp;".
        /// </summary>
        public String AddedParameters(Boolean inherit, Boolean useLangs)
        {
            var builder = new System.Text.StringBuilder("cols=$otadscupi");

            if (inherit) builder.Append('N');
            if (useLangs) builder.Append("OT");

            return builder.Append('&').ToString();
        }
        #endregion


        /// <summary>
        /// Each data line is split on '|' into at least nine fields. These are: 0 source, 1 target,
        /// 2 creator, 3 creation date, 4 score, 5 changer, 6 change date, 7 properties, 8 context,
        /// and optionally 9 table, 10 source language and 11 target language. The field order is
        /// the argument order passed to ld.CreateSearchResult.
        /// </summary>
        public void readResults(Sdl.LanguagePlatform.TranslationMemory.SearchResults results, String prefixProperties, Stream io, Sdl.LanguagePlatform.Core.Segment searchSegment, DateTime queryStart, RestDatabaseTranslationProviderLanguageDirection ld, StudioPlugin.TranslationProvider.Common.ILogger _logger)
        {
            StreamReader sr = new StreamReader(io);
            String next;

            while ((next = sr.ReadLine()) != null)
            {
                _logger.log("http-response", "GET: " + next);

                // A server error aborts the whole read. Results added so far stay in results.
                if (next.StartsWith("!"))
                    throw new Exception(StudioPlugin.TranslationProvider.Database.DatabaseProviderConfig.PLUGIN_SHORT_NAME
                        + ": " + next.Substring(2));

                // Notice lines are logged if they mention WARN and may report a remaining query
                // count. They never become results.
                if (next.StartsWith(";"))
                {
                    if (next.ToUpper().Contains("WARN"))
                        _logger.log("http", next.Substring(1));

                    if (next.Contains("remaining"))
                    {
                        // The first run of digits anywhere in the line is taken. For example, ";
                        // 40 queries remaining" reports 40.
                        Match m = Regex.Match(next, @"(\d+)");

                        if (m.Success)
                            ld.AlertRemaining(Int32.Parse(m.Groups[1].Value));
                    }

                    // This skips the time and count check below, so a notice line never ends the
                    // loop.
                    continue;
                }

                try
                {
                    String[] fields = next.Split('|');

                    // Only fields 0 to 5 are unescaped here. Field 8 is unescaped at the call
                    // below, and fields 9 to 11 are stored as received. A line with fewer than six
                    // fields throws here and is logged and skipped by the outer catch.
                    for (int i = 0; i < 6; i++)
                        fields[i] = Uri.UnescapeDataString(fields[i]);

                    StudioPlugin.TranslationProvider.Common.CiTable<String> attrs = new StudioPlugin.TranslationProvider.Common.CiTable<String>();
                    attrs["Tu.Creator"] = fields[2];
                    attrs["Tu.Changer"] = fields[5];

                    // An empty changer field becomes null in attrs, while the raw empty string is
                    // still passed to CreateSearchResult.
                    if (fields[5].Length == 0)
                        attrs["Tu.Changer"] = null;

                    // Parse line into a properties dictionary
                    try
                    {
                        // Clean-up braces and split around '&'
                        String[] propv = fields[7].Replace("{", "").Replace("}", "").Split('&');

                        // For example, "{a=1&b=x%20y}" becomes keys prefixProperties+"a" and
                        // prefixProperties+"b", with values "1" and "x y". Pieces without '=' are
                        // skipped. A failure here only loses the properties, not the line.
                        foreach (String propi in propv)
                        {
                            String[] propij = propi.Split('=');

                            if (propij.Length < 2)
                                continue;

                            attrs[prefixProperties + Uri.UnescapeDataString(propij[0])] = Uri.UnescapeDataString(propij[1]);
                            _logger.log("http-parse-properties", "Line property: " + Uri.UnescapeDataString(propij[0])
                                + " => " + Uri.UnescapeDataString(propij[1]));
                        }
                    }
                    catch (Exception exc)
                    {
                        _logger.log("", "Error while parsing properties: " + exc.Message);
                    }


                    DateTime? changedDate = null;

                    try
                    {
                        // An unparsable or missing change date leaves changedDate null rather than
                        // rejecting the line.
                        changedDate = DateTime.Parse(fields[6]);
                    }
                    catch { }


                    // Each trailing field is optional and is read only when the split produced
                    // enough fields.
                    if (fields.Length >= 10)
                        attrs["Row.Table"] = fields[9];
                    if (fields.Length >= 11)
                        attrs["Row.SrcLang"] = fields[10];
                    if (fields.Length >= 12)
                        attrs["Row.TraLang"] = fields[11];


                    int score = 100;

                    try
                    {
                        // The score is a fraction in invariant culture, so "0.85" gives 85. If
                        // parsing fails, the default of 100 is kept.
                        score = (int)(100.0 * Single.Parse(fields[4], CultureInfo.InvariantCulture));
                    }
                    catch (Exception exc)
                    {
                        _logger.log("", exc.Message);
                    }

                    // The creation date is parsed without a fallback, so a bad value, or a line
                    // with fewer than nine fields, makes this throw. The outer catch then drops
                    // the line.
                    results.Add(ld.CreateSearchResult(searchSegment, score, fields[0], fields[1],
                        DateTime.Parse(fields[3]), fields[2], changedDate, fields[5],
                            attrs, Uri.UnescapeDataString(fields[8])));
                }
                catch (Exception exc)
                {
                    _logger.log("", "Error while parsing return line:" + exc.Message + "\n\t" + next);
                }

                // Checked after every data line, including lines that failed to parse. Reading
                // stops once the query time is exhausted or results holds the configured maximum.
                if (ld.config.IsTooLate(queryStart, ld.HostName) || results.Count >= ld.config.Limit("maxResultsCount", ld.HostName))
                    break; // the while loop
            }

            sr.Close();
        }
    }
}
