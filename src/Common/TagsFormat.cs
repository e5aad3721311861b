/*
 * Defines the text forms in which segment tags are stored, and the regular expressions that find
 * them again. XmlLikeTagsFormat turns per-type patterns, with {0} for the tag's number, into
 * start-anchored regexes whose group 1 captures that number; its subclasses supply both the
 * patterns and the matching tagToString. EmbeddedTagsFormat writes another format's output,
 * escaped, inside TMX-like elements. OtherDelimiterFormat rewrites another format's angle brackets
 * to other characters, in both the written text and the regexes. isThisFormat tells whether a text
 * contains any tag of a format.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sdl.LanguagePlatform.Core;

namespace StudioPlugin.TranslationProvider.Common
{
    /// <summary>
    /// How tags are written in a stored text.
    /// </summary>
    public interface ITagsFormat
    {
        /// <summary>This format (or the one it wraps) when the text holds tags written in it, else null.</summary>
        ITagsFormat isThisFormat(string text);
        char StartChar { get; }
        char EndChar { get; }
        /// <summary>For each tag type, a regex anchored at the start of a text whose group 1 is the tag's id.</summary>
        IEnumerable<KeyValuePair<TagType, Regex>> TagTypesAsso { get; }
        string tagToString(Tag tag);
    }

    /// <summary>
    /// A tag found in a stored text.
    /// </summary>
    internal class FoundTag
    {
        public TagType type;
        public string id;
        public int pos;
    }

    /// <summary>
    /// A format written with '&lt;' and '&gt;', from one pattern per tag type ({0} stands for the id).
    /// </summary>
    public abstract class XmlLikeTagsFormat : ITagsFormat
    {
        protected readonly bool keepAttr;
        /// <summary>
        /// Patterns are kept in the order added, which is the order TagTypesAsso yields them.
        /// </summary>
        private readonly List<KeyValuePair<TagType, string>> patterns = new List<KeyValuePair<TagType, string>>();

        protected XmlLikeTagsFormat(bool keepAttr)
        {
            this.keepAttr = keepAttr;
        }

        protected void Pattern(TagType type, string pattern)
        {
            patterns.Add(new KeyValuePair<TagType, string>(type, pattern));
        }

        public virtual char StartChar { get { return '<'; } }
        public virtual char EndChar { get { return '>'; } }

        private List<KeyValuePair<TagType, Regex>> tagTypesAsso;

        public virtual IEnumerable<KeyValuePair<TagType, Regex>> TagTypesAsso
        {
            get
            {
                // The regexes are built once on first use and then cached. {0} becomes (\d+), so
                // "</{0}>" gives ^</(\d+)>, which matches "</3>" with group 1 "3". Patterns must
                // contain no other braces, since string.Format reads them.
                if (tagTypesAsso == null)
                    tagTypesAsso = patterns.Select(p => new KeyValuePair<TagType, Regex>(p.Key, new Regex("^" + string.Format(p.Value, @"(\d+)")))).ToList();
                return tagTypesAsso;
            }
        }

        public virtual ITagsFormat isThisFormat(string text)
        {
            // The leading ^ of each cached regex is dropped so that a tag anywhere in the text
            // counts; a new Regex is constructed for each type on each call.
            return TagTypesAsso.Any(p => new Regex(p.Value.ToString().Substring(1)).IsMatch(text)) ? this : null;
        }

        public abstract string tagToString(Tag tag);

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    /// <summary>
    /// Trados tags: &lt;1&gt;...&lt;/1&gt;, &lt;2/&gt;; with attributes, &lt;1 id="..."&gt;.
    /// </summary>
    public class TradosTagsFormat : XmlLikeTagsFormat
    {
        /// <summary>
        /// The id attribute is optional in every pattern except End, so texts written with or
        /// without keepAttr are both recognized; the attribute value itself is not captured.
        /// </summary>
        public TradosTagsFormat(bool keepAttr) : base(keepAttr)
        {
            Pattern(TagType.End, "</{0}>");
            Pattern(TagType.TextPlaceholder, "<{0}(?: id=\"[^\"]*\")? text/>");
            Pattern(TagType.LockedContent, "<{0}(?: id=\"[^\"]*\")? locked/>");
            Pattern(TagType.Standalone, "<{0}(?: id=\"[^\"]*\")?/>");
            Pattern(TagType.Start, "<{0}(?: id=\"[^\"]*\")?>");
        }

        public override string tagToString(Tag tag)
        {
            // keepAttr adds the TagID only to non-End tags: a Start tag with anchor 2 and TagID
            // "a" becomes <2 id="a">, and without keepAttr it becomes <2>.
            string attr = keepAttr && tag.TagID != null ? " id=\"" + tag.TagID + "\"" : "";
            switch (tag.Type)
            {
                case TagType.End: return "</" + tag.Anchor + ">";
                case TagType.Start: return "<" + tag.Anchor + attr + ">";
                case TagType.TextPlaceholder: return "<" + tag.Anchor + attr + " text/>";
                case TagType.LockedContent: return "<" + tag.Anchor + attr + " locked/>";
                // Standalone tags and any other remaining type are written as <n/>.
                default: return "<" + tag.Anchor + attr + "/>";
            }
        }
    }

    /// <summary>
    /// Numbered XML tags: &lt;g1&gt;...&lt;/g1&gt;, &lt;x2/&gt;.
    /// </summary>
    public class NumberXmlTagsFormat : XmlLikeTagsFormat
    {
        public NumberXmlTagsFormat(bool keepAttr) : base(keepAttr)
        {
            Pattern(TagType.Start, "<g{0}>");
            Pattern(TagType.End, "</g{0}>");
            Pattern(TagType.Standalone, "<x{0}/>");
        }

        public override string tagToString(Tag tag)
        {
            switch (tag.Type)
            {
                case TagType.Start: return "<g" + tag.Anchor + ">";
                case TagType.End: return "</g" + tag.Anchor + ">";
                // Every type other than Start and End, placeholders and locked content included,
                // is written as a standalone <xN/>, and its pattern maps back to Standalone.
                default: return "<x" + tag.Anchor + "/>";
            }
        }
    }

    /// <summary>
    /// Empty XML elements with the id in an attribute: &lt;b<i>elem</i> <i>attr1</i>="1"/&gt;, &lt;e<i>elem</i> <i>attr2</i>="1"/&gt;,
    /// &lt;<i>elem</i> <i>attr1</i>="2"/&gt;; XLIFF's bx, ex and x.
    /// </summary>
    public class AttributeXmlTagsFormat : XmlLikeTagsFormat
    {
        /// <summary>
        /// Gives XLIFF's &lt;bx id="1"/&gt;, &lt;ex rid="1"/&gt; and &lt;x id="2"/&gt;: end tags
        /// carry the number in attr2, the others in attr1.
        /// </summary>
        public static readonly AttributeXmlTagsFormat XLIFF_FORMAT = new AttributeXmlTagsFormat(false, "x", "id", "rid");

        private readonly string elem, attr1, attr2;

        public AttributeXmlTagsFormat(bool keepAttr, string elem, string attr1, string attr2) : base(keepAttr)
        {
            this.elem = elem;
            this.attr1 = attr1;
            this.attr2 = attr2;
            Pattern(TagType.Start, "<b" + elem + " " + attr1 + "=\"{0}\"/>");
            Pattern(TagType.End, "<e" + elem + " " + attr2 + "=\"{0}\"/>");
            Pattern(TagType.Standalone, "<" + elem + " " + attr1 + "=\"{0}\"/>");
        }

        public override string tagToString(Tag tag)
        {
            switch (tag.Type)
            {
                case TagType.Start: return "<b" + elem + " " + attr1 + "=\"" + tag.Anchor + "\"/>";
                case TagType.End: return "<e" + elem + " " + attr2 + "=\"" + tag.Anchor + "\"/>";
                default: return "<" + elem + " " + attr1 + "=\"" + tag.Anchor + "\"/>";
            }
        }
    }

    /// <summary>
    /// Tags embedded as escaped content of paired elements, as TMX does: &lt;bpt i="1"&gt;&amp;lt;1&amp;gt;&lt;/bpt&gt;.
    /// </summary>
    public class EmbeddedTagsFormat : XmlLikeTagsFormat
    {
        /// <summary>
        /// Wraps Trados tags without attributes in TMX's bpt, ept and it elements, with x for
        /// standalones.
        /// </summary>
        public static readonly EmbeddedTagsFormat TMX_FORMAT = new EmbeddedTagsFormat(false, new TradosTagsFormat(false), "bpt", "ept", "it", "x");

        private readonly ITagsFormat inner;
        private readonly string bpt, ept, it, ph;

        public EmbeddedTagsFormat(bool keepAttr, ITagsFormat inner, string bpt, string ept, string it, string ph) : base(keepAttr)
        {
            this.inner = inner;
            this.bpt = bpt;
            this.ept = ept;
            this.it = it;
            this.ph = ph;
            // [^<]* accepts any escaped content between the element tags, since escaping leaves no
            // raw '<'; only the number attribute is matched.
            Pattern(TagType.Start, "<" + bpt + " i=\"{0}\">[^<]*</" + bpt + ">");
            Pattern(TagType.End, "<" + ept + " i=\"{0}\">[^<]*</" + ept + ">");
            Pattern(TagType.UnmatchedStart, "<" + it + " pos=\"begin\" x=\"{0}\">[^<]*</" + it + ">");
            Pattern(TagType.UnmatchedEnd, "<" + it + " pos=\"end\" x=\"{0}\">[^<]*</" + it + ">");
            Pattern(TagType.Standalone, "<" + ph + " x=\"{0}\"/>");
        }

        /// <summary>
        /// &amp; is escaped first so that the &amp;lt; and &amp;gt; added next are not escaped
        /// again. For example, a Start tag with anchor 1 becomes &lt;bpt
        /// i="1"&gt;&amp;lt;1&amp;gt;&lt;/bpt&gt;.
        /// </summary>
        private string Embedded(string element, string attributes, Tag tag)
        {
            string content = inner.tagToString(tag).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            return "<" + element + attributes + ">" + content + "</" + element + ">";
        }

        public override string tagToString(Tag tag)
        {
            switch (tag.Type)
            {
                case TagType.Start: return Embedded(bpt, " i=\"" + tag.Anchor + "\"", tag);
                case TagType.End: return Embedded(ept, " i=\"" + tag.Anchor + "\"", tag);
                case TagType.UnmatchedStart: return Embedded(it, " pos=\"begin\" x=\"" + tag.Anchor + "\"", tag);
                case TagType.UnmatchedEnd: return Embedded(it, " pos=\"end\" x=\"" + tag.Anchor + "\"", tag);
                // Standalone tags and types without a paired form are written as an empty ph
                // element with no embedded content.
                default: return "<" + ph + " x=\"" + tag.Anchor + "\"/>";
            }
        }
    }

    /// <summary>
    /// Another format with its '&lt;' and '&gt;' replaced by other delimiters, e.g. [1]...[/1].
    /// </summary>
    public class OtherDelimiterFormat : ITagsFormat
    {
        private readonly ITagsFormat inner;
        private readonly char start, end;

        public OtherDelimiterFormat(ITagsFormat inner, char start, char end)
        {
            this.inner = inner;
            this.start = start;
            this.end = end;
        }

        public char StartChar { get { return start; } }
        public char EndChar { get { return end; } }

        private List<KeyValuePair<TagType, Regex>> tagTypesAsso;

        public IEnumerable<KeyValuePair<TagType, Regex>> TagTypesAsso
        {
            get
            {
                // The regexes are built once from the inner format's regex text, with each < and >
                // replaced by the regex-escaped delimiter, so the inner group 1 still captures the
                // number. For example, with [ and ] the pattern for </3> now matches [/3].
                if (tagTypesAsso == null)
                    tagTypesAsso = inner.TagTypesAsso.Select(p => new KeyValuePair<TagType, Regex>(p.Key,
                        new Regex(p.Value.ToString().Replace("<", Regex.Escape(start.ToString())).Replace(">", Regex.Escape(end.ToString()))))).ToList();
                return tagTypesAsso;
            }
        }

        public ITagsFormat isThisFormat(string text)
        {
            // Only the rewritten regexes are tried, with ^ dropped as in XmlLikeTagsFormat, so
            // text in the inner format's own delimiters does not count; this returns this, not the
            // inner format.
            return TagTypesAsso.Any(p => new Regex(p.Value.ToString().Substring(1)).IsMatch(text)) ? this : null;
        }

        public string tagToString(Tag tag)
        {
            // Every < and > in the inner output is replaced, including inside attribute values;
            // for example, Trados </1> becomes [/1] with [ and ].
            return inner.tagToString(tag).Replace('<', start).Replace('>', end);
        }

        public override string ToString()
        {
            // Reads, for example, OtherDelimiterFormat([TradosTagsFormat]) for [ and ] around a
            // Trados format.
            return "OtherDelimiterFormat(" + start + inner + end + ")";
        }
    }
}
