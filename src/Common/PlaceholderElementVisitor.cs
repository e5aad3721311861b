/*
 * Turns segments into strings where placeables appear as brace tokens, and rebuilds target
 * segments from such strings. buildString takes the base serialization and, unless full is set,
 * reduces every token to its kind letter followed by ":0;0". textToString escapes literal braces
 * as &ao; and &af; so they cannot be taken for tokens, and RebuildSegmentTags undoes this.
 * RebuildSegmentTags first lets the base class process tags into a scratch segment and flattens
 * that to plain text. It then walks the text, replacing each D, N or M token with the next unused
 * token of that kind from the source segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sdl.LanguagePlatform.Core.Tokenization;
using Sdl.LanguagePlatform.Core;
using System.Text.RegularExpressions;



namespace StudioPlugin.TranslationProvider.Common
{
    class PlaceholderElementVisitor:TagfulElementVisitor
    {
        /// <summary>
        /// Group 1 is the kind letter, group 2 the text up to the first ';', and group 3 everything
        /// up to the first '}'. For example "{N:12;x}" gives N, "12" and "x"; groups 2 and 3 each
        /// need at least one character.
        /// </summary>
        static private readonly Regex rToken = new Regex("\\{([MND]):(.+?);(.+?)\\}");

        /// <summary>
        /// When false, token text and condition are blanked in buildString output, so translations
        /// see only the kind of each placeable.
        /// </summary>
        private bool full = false;

        public PlaceholderElementVisitor() : base()
        {
        }


        public PlaceholderElementVisitor(bool keepAttr, bool full) : base(keepAttr)
        {
            this.full = full;
        }

        public override string buildString(Segment seg0)
        {
            string result =  base.buildString(seg0);
            // For example "{N:1,5;x}" becomes "{N:0;0}", which rToken still matches during
            // rebuild.
            if (!full) result = rToken.Replace(result, m => "{"+m.Groups[1] +":0;0}");
            return result; 
        }

        protected override void loop(Segment seg0)
        {
            // When the segment has tokens, they are visited instead of its elements, so placeables
            // reach the visitor as tokens; without tokens the base loop handles the segment.
            if (seg0==null) return;
            if (seg0.Tokens == null)
                base.loop(seg0);

            else foreach (Sdl.LanguagePlatform.Core.Tokenization.Token t in seg0.Tokens)
                t.AcceptSegmentElementVisitor(this);
        }

        public override bool RebuildSegmentTags(Segment target, string traString, Segment source, ILogger logger)
        {
            // The base class rebuilds into this scratch segment, and only its plain text is parsed
            // further; the base result is what this method returns.
            Segment seg = new Segment(target.Culture);
            bool result = base.RebuildSegmentTags(seg, traString, source, logger);
            traString = seg.ToPlain();
            logger.log("rebuild-seg-tags", "After tag extraction, extracting placeables from '" + traString + "'");
            logger.log("rebuild-seg-tags-detail", "Searching placeables from reference segment '" + source + "'");
            List<DateTimeToken> dtokens = new List<DateTimeToken>();
            List<NumberToken> ntokens = new List<NumberToken>();
            List<MeasureToken> mtokens = new List<MeasureToken>();
            // Source tokens are queued per kind in source order and each queue is consumed from
            // the front. The n-th number token in the translation therefore receives the n-th
            // number token of the source, whatever the translated text says.
            if (source.Tokens!=null) 

                foreach (Token t in source.Tokens)

                    if (t is DateTimeToken){
                        logger.log("rebuild-seg-tags-detail", "Found source date token : "+t);
                        dtokens.Add(t as DateTimeToken);}
                    else if (t is NumberToken) {
                        logger.log("rebuild-seg-tags-detail", "Found source number token : "+t);
                        ntokens.Add(t as NumberToken);}
                    else if (t is MeasureToken) {
                        logger.log("rebuild-seg-tags-detail", "Found source measure token : "+t);
                        mtokens.Add(t as MeasureToken);}
                    
            int tokenIndex;
            // Text before each '{' is unescaped and appended. On a token match the placeable is
            // resolved by kind; otherwise the '{' is emitted literally and one character is
            // skipped so the loop advances.
            while ((tokenIndex = traString.IndexOf('{')) >= 0)
            {
                logger.log("rebuild-seg-tags-detail", "Found potential placeable after "+tokenIndex+" >> " + traString.Substring(0, tokenIndex));
                target.Add(traString.Substring(0, tokenIndex).Replace("&ao;", "{").Replace("&af;", "}"));
                traString = traString.Substring(tokenIndex);
                Match m = rToken.Match(traString);
                if (m.Success){
                    string phType = m.Groups[1].Value;
                    string origPhText = m.Groups[2].Value;
                    // Only the first ';'-separated part of the condition is used, as the date
                    // pattern name.
                    string[] phCondition = m.Groups[3].Value.Split(';');
                    switch (phType)
                    {
                        case "D":
                           logger.log("rebuild-seg-tags-detail", "Identified as a date: "+m.Groups[0].Value);
                            // The try covers both an unknown pattern name in Enum.Parse and an
                            // empty date queue, where First throws; either way the translated
                            // token text is kept.
                            try {
                                DateTimePatternType type = (DateTimePatternType) Enum.Parse(typeof(DateTimePatternType), phCondition[0]);
                                DateTime dtval = dtokens.First().Value;
                                dtokens.RemoveAt(0);
                                logger.log("rebuild-seg-tags-detail", "Replacing with reference token:"+dtval);
                                switch (type) {
                                    case DateTimePatternType.LongDate:
                                      target.Add(dtval.ToString(target.Culture.DateTimeFormat.LongDatePattern));
                                      break;
                                    case DateTimePatternType.LongTime:
                                      target.Add(dtval.ToString(target.Culture.DateTimeFormat.LongTimePattern));
                                      break;
                                    case DateTimePatternType.ShortDate:
                                      target.Add(dtval.ToString(target.Culture.DateTimeFormat.ShortDatePattern));
                                      break;
                                    case DateTimePatternType.ShortTime:
                                      target.Add(dtval.ToString(target.Culture.DateTimeFormat.ShortTimePattern));
                                      break;
                                    // The source date has already been dequeued here, so it is not
                                    // used by later date tokens even though the translated text is
                                    // kept.
                                    case DateTimePatternType.Undetermined:
                                      target.Add(origPhText);
                                      break;
                                    default:
                                      // Other pattern types use the culture's general date/time
                                      // format instead of a specific pattern.
                                      target.Add(dtval.ToString(target.Culture.DateTimeFormat));
                                      break;
                                }
                            } catch {
                                target.Add(origPhText);
                                logger.log("rebuild-seg-tags-detail", "No more placeables in reference segment, using contents: "+origPhText);
                            }
                          break;
                        case "N":
                            logger.log("rebuild-seg-tags-detail", "Identified as a number: "+m.Groups[0].Value);
                            try {
                                // The number is formatted with the target culture's number format.
                                // RemoveAt runs only after a successful Add, so a failure leaves
                                // the queue unchanged.
                                target.Add(ntokens.First().Value.ToString(target.Culture.NumberFormat));
                                ntokens.RemoveAt(0);
                                logger.log("rebuild-seg-tags-detail", "Replacing with reference token");
                            } catch {
                                target.Add(origPhText);
                                logger.log("rebuild-seg-tags-detail", "No more placeables in reference segment, using contents: "+origPhText);
                            }
                            break;
                        case "M":
                            logger.log("rebuild-seg-tags-detail", "Identified as a measure: "+m.Groups[0].Value);
                           try {
                               MeasureToken mt =mtokens.First();
                               mtokens.RemoveAt(0);
                               logger.log("rebuild-seg-tags-detail", "Replacing with reference token:"+ mt);
                               // Measures are copied with the source token's text as is, without
                               // culture formatting.
                               target.Add(mt.Text);
                           } catch {
                                target.Add(origPhText);
                                logger.log("rebuild-seg-tags-detail", "No more placeables in reference segment, using contents: "+origPhText);
                           }
                            break;
                        }
                    traString = traString.Substring(m.Length);
                } else { target.Add("{"); traString = traString.Substring(1);}
            }
            logger.log("rebuild-seg-tags-detail", "No more '{' sign, ending with " + traString);
            // Whatever follows the last '{' is unescaped and appended as the final text.
            target.Add(traString.Replace("&ao;", "{").Replace("&af;", "}"));
            target.FillUnmatchedStartAndEndTags();
            return result;
        }

        override protected string textToString(Text text)
        {
            // Runs after the base escaping of angle brackets, so "a<{b" becomes "a&lt;&ao;b".
            return base.textToString(text).Replace("{", "&ao;").Replace("}", "&af;");
        }
    }
}
