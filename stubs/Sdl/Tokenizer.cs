// Stand-in for Trados Studio's API: the local TM's tokenizer, recognizing dates, measures, numbers, words
// and whitespace in a segment's text and keeping its tags as tag tokens. Not the real SDK's tokenizer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.Core;

namespace Sdl.LanguagePlatform.Core.Tokenization
{
    internal static class Tokenizer
    {
        /// <summary>
        /// The pattern is fixed whatever the segment's language: dates only as year-month-day with
        /// hyphens or as the slash form (read month first by the invariant culture), decimals only
        /// with a point, and a short fixed list of units. Trados Studio's tokenizer instead takes
        /// its recognizers from the language's culture.
        /// </summary>
        private static readonly Regex Parts = new Regex(
            @"(?<date>\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4})|(?<measure>\d+(?:\.\d+)?)\s?(?<unit>mm|cm|km|kg|m|g|l|%)(?!\w)|(?<number>\d+(?:\.\d+)?)|(?<word>\S+)|(?<space>\s+)");

        internal static List<Token> Tokenize(Segment segment)
        {
            var tokens = new List<Token>();
            foreach (var e in segment.Elements)
            {
                if (e is Tag) { tokens.Add(new TagToken { Tag = (Tag)e, Text = ((Tag)e).TextEquivalent }); continue; }
                if (!(e is Text)) continue;
                foreach (Match m in Parts.Matches(((Text)e).Value))
                {
                    DateTime date;
                    if (m.Groups["date"].Success && DateTime.TryParse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        tokens.Add(new DateTimeToken { Text = m.Value, DateTimePatternType = DateTimePatternType.ShortDate, Value = date });
                    else if (m.Groups["measure"].Success)
                        tokens.Add(new MeasureToken { Text = m.Value,
                            Value = double.Parse(m.Groups["measure"].Value, CultureInfo.InvariantCulture) });
                    else if (m.Groups["number"].Success)
                        tokens.Add(new NumberToken { Text = m.Value, Value = double.Parse(m.Value, CultureInfo.InvariantCulture) });
                    else
                        tokens.Add(new SimpleToken { Text = m.Value });
                }
            }
            return tokens;
        }
    }
}
