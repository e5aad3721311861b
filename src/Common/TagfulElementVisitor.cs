/*
 * Serializes segment tags in an output format and rebuilds segments from translated strings by
 * reusing the source segment's own tag objects. RebuildSegmentTags picks the input format:
 * outFormat if it recognizes the string, else the first match in ALL_FORMATS, else outFormat. It
 * then separates tags from text, recording each tag's type, id and position in the plain text.
 * MappedTags pairs translated tag ids with source anchors by sequence position, and the source
 * tags are spliced back at the recorded positions. formatForSpec builds formats from a textual
 * spec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.TranslationMemory;
using Sdl.LanguagePlatform.Core.Tokenization;

namespace StudioPlugin.TranslationProvider.Common
{
    internal class TagfulElementVisitor : StringBuilderElementVisitor
    {

        private ITagsFormat outFormat;

        /// <summary>
        /// Order matters: the first format that recognizes a string is used for parsing it.
        /// </summary>
        public ITagsFormat[] ALL_FORMATS = { new TradosTagsFormat(false), EmbeddedTagsFormat.TMX_FORMAT,
            new NumberXmlTagsFormat(false), new AttributeXmlTagsFormat(false, "p", "a", "a") };

        public TagfulElementVisitor()
        {
            this.outFormat = new TradosTagsFormat(false);
        }

        public TagfulElementVisitor(ITagsFormat format)
        {
            this.outFormat = format;
        }

        public TagfulElementVisitor(bool keepAttr) : this(new TradosTagsFormat(keepAttr))
        {
        }

        /// <summary>
        /// Source tags in element order, identified by their anchor. An exception while reading an
        /// element is swallowed and that element skipped.
        /// </summary>
        private List<FoundTag> SegmentTagSequence(Segment source)
        {
            List<FoundTag> result = new List<FoundTag>();
            foreach (SegmentElement se in source.Elements)
            {
                try {
                    Tag t = se as Tag;
                    if (t != null) {
                       FoundTag ft = new FoundTag();
                       ft.type = t.Type;
                       ft.id = t.Anchor.ToString();
                       result.Add(ft);
                    }
                }  catch {}
            }
            return result;
        }

        /// <summary>
        /// Pairs tags by position. For example translated [Start:1, End:1] against source [Start:5,
        /// End:5] gives {"1":"5"}. The result is null if counts differ, if types differ at a
        /// position, or if one translated id would map to two source ids.
        /// </summary>
        public static System.Collections.Generic.IDictionary<string, string> MappedTags(List<FoundTag> list1, List<FoundTag> list2)
        {
            if (list1.Count != list2.Count) return null;
            System.Collections.Generic.IDictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
            for (int i=0; i<list1.Count;i++)
            {
                if (dict.ContainsKey(list1[i].id) && !dict[list1[i].id].Equals(list2[i].id)) return null;
                if (!list1[i].type.Equals(list2[i].type)) return null;
                dict[list1[i].id] = list2[i].id;
            }
            return dict;
        }

        public override bool RebuildSegmentTags(Segment target, string traString, Sdl.LanguagePlatform.Core.Segment source, ILogger logger)
        {
            logger.log("rebuild-seg-tags", "Rebuild tagged string from '" + traString + "'");
            logger.log("rebuild-seg-tags", "Reference segment is '" + source + "'");
            ITagsFormat inFormat = outFormat.isThisFormat(traString);
            if (inFormat == null)
                foreach (ITagsFormat format in ALL_FORMATS)
                    if (format.isThisFormat(traString) != null)
                    {
                        inFormat = format.isThisFormat(traString);
                        break;
                    }
            logger.log("rebuild-seg-tags-detail", "Format of this segment seems to be:" + inFormat);

            if (inFormat == null) inFormat = outFormat;

            int tagIndex;
            List<FoundTag> tags = new List<FoundTag>();
            StringBuilder plainString = new StringBuilder();
            // Text before each start character gets &lt; and &gt; turned into this format's
            // delimiters, the reverse of textToString. Each tag regex is tried in turn and the
            // first success records a tag at the current plain-text length.
            while ((tagIndex = traString.IndexOf(inFormat.StartChar)) >= 0) {
                logger.log("rebuild-seg-tags-detail", "Found potential tag after "+tagIndex+" >> "+ traString.Substring(0, tagIndex)+"***"+traString.Substring(tagIndex, Math.Min(10, traString.Length-tagIndex))+"...");
                plainString.Append(traString.Substring(0, tagIndex).Replace("&lt;", inFormat.StartChar.ToString()).Replace("&gt;", inFormat.EndChar.ToString()));
                traString = traString.Substring(tagIndex);
                Match m=null;
                foreach(KeyValuePair<TagType, Regex> p in inFormat.TagTypesAsso) if( (m = p.Value.Match(traString)).Success) 
                {
                    logger.log("rebuild-seg-tags-detail", "Identified " + p.Key + " tag " + m.Groups[1].Value);
                    FoundTag t = new FoundTag();
                    t.type=p.Key;
                    t.id = m.Groups[1].Value;
                    t.pos = plainString.Length;
                    tags.Add(t);
                    traString = traString.Substring(m.Length);
                    break;
                }
                // If no tag regex matched, the start character is literal text and is kept, and
                // one character is skipped.
                if (!m.Success)
                {
                    plainString.Append("" + inFormat.StartChar);
                    traString = traString.Substring(1);
                }
            }
            logger.log("rebuild-seg-tags-detail", "No more start-tag sign, ending with " + traString);
            plainString.Append(traString.Replace("&lt;", inFormat.StartChar.ToString()).Replace("&gt;", inFormat.EndChar.ToString()));
            List<FoundTag> sourceTags = this.SegmentTagSequence(source);
            // With no tags in the translation the text is used as is, and success requires the
            // source to have no tags either.
            if (tags.Count == 0)
            {
                target.Add(plainString.ToString());
                return sourceTags.Count==0;
            }

            System.Collections.Generic.IDictionary<string, string> map = MappedTags(tags, sourceTags);

            logger.log("rebuild-seg-tags-detail", "Target tags = " + string.Join(",", tags.Select(tag0 => tag0.type + ":" + tag0.id)));
            logger.log("rebuild-seg-tags-detail", "Source tags = " + string.Join(",", sourceTags.Select(tag0 => tag0.type + ":" + tag0.id)));
            logger.log("rebuild-seg-tags-detail", "Map = " + (map==null? "null" : string.Join(",",map.Keys.Select(k => k + "=>"+map[k]))));
            // When tags cannot be mapped, the text is kept without tags and the method reports
            // failure.
            if (map==null) {
                target.Add(plainString.ToString());
                target.FillUnmatchedStartAndEndTags();
                return false;
            }
            
            // Positions split the plain text. For "Hello world" with tags at 0 and 5 the target
            // gets "", tag, "Hello", tag, " world".
            target.Add(plainString.ToString().Substring(0, tags[0].pos));
            for (int i=0; i<tags.Count; i++)
            {
                // The source id came from Anchor.ToString in SegmentTagSequence, so it parses back
                // to the anchor passed to FindTag.
                target.Add(source.FindTag(tags[i].type, int.Parse(map[tags[i].id])));
                if (i<tags.Count-1)
                    target.Add(plainString.ToString().Substring(tags[i].pos, tags[i+1].pos-tags[i].pos));
            }
            target.Add(plainString.ToString().Substring(tags[tags.Count-1].pos));
            target.FillUnmatchedStartAndEndTags();
            return true;
        }

        override protected string tagToString(Tag tag)
        {
            return outFormat.tagToString(tag);
        }

        /// <summary>
        /// Escapes angle brackets whatever delimiters outFormat uses, while rebuilding unescapes
        /// into the input format's StartChar and EndChar.
        /// </summary>
        override protected string textToString(Text text)
        {
            return text.ToString().Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Prefixes are tested case-insensitively in this order, and nested specs recurse. For
        /// example "embed(numbered)" wraps a numbered format, "repl([,],trados)" swaps delimiters
        /// on a Trados format, and "tmx-numbered" drops four characters to read "numbered". Unknown
        /// specs give a Trados format.
        /// </summary>
        public static ITagsFormat formatForSpec(string spec, bool keepAttr){
           if (spec.StartsWith("numbered", StringComparison.CurrentCultureIgnoreCase))
              return new NumberXmlTagsFormat(keepAttr);

           else if (spec.StartsWith("attributed", StringComparison.CurrentCultureIgnoreCase))
           {
               // The commas are optional; if the pattern fails, names p, a and a are used.
               Match m = Regex.Match(spec, "attributed\\(([A-Za-z][\\w\\-]*),?([A-Za-z][\\w\\-]*),?([A-Za-z][\\w\\-]*)\\)?");
               if (m.Success)
                  return new AttributeXmlTagsFormat(keepAttr, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
               else
                  return new AttributeXmlTagsFormat(keepAttr, "p", "a", "a");
           }
           else if (spec.StartsWith("embed", StringComparison.CurrentCultureIgnoreCase)) 
           {
               Match m = Regex.Match(spec, "embed(?:ded)?\\((.+)\\)");
               if (m.Success)
                    return new EmbeddedTagsFormat(keepAttr, formatForSpec(m.Groups[1].Value, keepAttr), "s", "e", "a", "a");
               else
                   return new EmbeddedTagsFormat(keepAttr, new TradosTagsFormat(true), "s", "e", "a", "a");
           }  else if (spec.StartsWith("repl", StringComparison.CurrentCultureIgnoreCase)) 
           {
               Match m = Regex.Match(spec, "repl(?:ace)?\\((.),(.),(.+)\\)");
               if (m.Success)
                   return new OtherDelimiterFormat(formatForSpec(m.Groups[3].Value, keepAttr), 
                   m.Groups[1].Value[0], m.Groups[2].Value[0]);
               else
                   return new OtherDelimiterFormat( new TradosTagsFormat(true), '[', ']');
           } else if (spec.StartsWith("tmx", StringComparison.CurrentCultureIgnoreCase))

               if (spec.Equals("tmx", StringComparison.CurrentCultureIgnoreCase))
                   return EmbeddedTagsFormat.TMX_FORMAT;
               else return new EmbeddedTagsFormat(false, formatForSpec(spec.Substring(4), keepAttr), "bpt", "ept", "it", "x");
            
           else if (spec.StartsWith("xliff", StringComparison.CurrentCultureIgnoreCase)) 

               return AttributeXmlTagsFormat.XLIFF_FORMAT;

           else if (spec.StartsWith("trados", StringComparison.CurrentCultureIgnoreCase))
               return new TradosTagsFormat(keepAttr);
           else
               return new TradosTagsFormat(keepAttr);
        }

        /// <summary>
        /// Splits on ';', so a spec containing ';' cannot be nested; "trados;numbered" yields two
        /// formats.
        /// </summary>
        public static ITagsFormat[] formatsForSpec(string spec, bool keepAttr){
            return spec.Split(';').Select(st => formatForSpec(st, keepAttr)).ToArray();
        }

       
    }
}
