// Stand-in for Trados Studio's API (Sdl.LanguagePlatform.Core, Sdl.Core.Globalization): the segment model
// with the visitors' double dispatch, as the plug-in calls it. Not the real SDK.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Sdl.LanguagePlatform.Core.Tokenization;

namespace Sdl.LanguagePlatform.Core
{
    public interface ISegmentElementVisitor
    {
        void VisitText(Text text);
        void VisitTag(Tag tag);
        void VisitDateTimeToken(DateTimeToken token);
        void VisitMeasureToken(MeasureToken token);
        void VisitNumberToken(NumberToken token);
        void VisitSimpleToken(SimpleToken token);
        void VisitTagToken(TagToken token);
    }

    public abstract class SegmentElement
    {
        public abstract void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor);
        public abstract SegmentElement Duplicate();
    }

    public class Text : SegmentElement
    {
        public Text(string value) { Value = value; }
        public string Value { get; set; }
        public override void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor) { visitor.VisitText(this); }
        public override SegmentElement Duplicate() { return new Text(Value); }
        public override string ToString() { return Value; }
    }

    public enum TagType { Undefined, Start, End, Standalone, TextPlaceholder, LockedContent, UnmatchedStart, UnmatchedEnd }

    public class Tag : SegmentElement
    {
        public Tag(TagType type, string tagId, int anchor) { Type = type; TagID = tagId; Anchor = anchor; }
        public TagType Type { get; set; }
        public string TagID { get; set; }
        public int Anchor { get; set; }
        public string TextEquivalent { get; set; }
        public override void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor) { visitor.VisitTag(this); }
        public override SegmentElement Duplicate() { return (Tag)MemberwiseClone(); }
        public override string ToString() { return "<" + Type + " " + Anchor + ">"; }
    }

    public class Segment
    {
        private readonly List<SegmentElement> _elements = new List<SegmentElement>();

        public Segment() { }
        public Segment(CultureInfo culture) { Culture = culture; }

        public CultureInfo Culture { get; set; }
        public IList<SegmentElement> Elements { get { return _elements; } }
        /// <summary>Null until the segment has been tokenized.</summary>
        public List<Token> Tokens { get; set; }

        public void Add(string text) { _elements.Add(new Text(text)); }
        public void Add(SegmentElement element) { _elements.Add(element); }

        public Segment Duplicate()
        {
            var copy = new Segment(Culture);
            foreach (var e in _elements) copy._elements.Add(e.Duplicate());
            if (Tokens != null) copy.Tokens = Tokens.Select(t => (Token)t.Duplicate()).ToList();
            return copy;
        }

        public string ToPlain()
        {
            var sb = new StringBuilder();
            foreach (var e in _elements)
                if (e is Text) sb.Append(((Text)e).Value);
            return sb.ToString();
        }

        public Tag FindTag(TagType type, int anchor)
        {
            return _elements.OfType<Tag>().FirstOrDefault(t => t.Type == type && t.Anchor == anchor);
        }

        /// <summary>Adds an end tag for each start tag that has none, and a start tag before each end tag that has none.</summary>
        public bool FillUnmatchedStartAndEndTags()
        {
            var open = new List<Tag>();
            bool changed = false;
            foreach (var tag in _elements.OfType<Tag>().ToList())
            {
                if (tag.Type == TagType.Start) open.Add(tag);
                else if (tag.Type == TagType.End)
                {
                    var start = open.LastOrDefault(t => t.Anchor == tag.Anchor);
                    if (start != null) open.Remove(start);
                    else { _elements.Insert(0, new Tag(TagType.Start, tag.TagID, tag.Anchor)); changed = true; }
                }
            }
            foreach (var start in open) { _elements.Add(new Tag(TagType.End, start.TagID, start.Anchor)); changed = true; }
            return changed;
        }

        public override string ToString() { return ToPlain(); }
    }

    public class LanguagePair
    {
        public LanguagePair(CultureInfo source, CultureInfo target) { SourceCulture = source; TargetCulture = target; }
        public CultureInfo SourceCulture { get; set; }
        public CultureInfo TargetCulture { get; set; }
        public string SourceCultureName { get { return SourceCulture == null ? null : SourceCulture.Name; } }
        public string TargetCultureName { get { return TargetCulture == null ? null : TargetCulture.Name; } }
    }

    /// <summary>
    /// This stub's ErrorCode has only OK and Other, unlike the SDK's enum, which names many
    /// specific errors, so code checking for a particular code sees only these two here.
    /// </summary>
    public enum ErrorCode { OK, Other }
}

namespace Sdl.LanguagePlatform.Core.Tokenization
{
    using Sdl.LanguagePlatform.Core;

    public abstract class Token : SegmentElement
    {
        public string Text { get; set; }
        public override SegmentElement Duplicate() { return (SegmentElement)MemberwiseClone(); }
        public override string ToString() { return Text; }
    }

    public class SimpleToken : Token
    {
        public override void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor) { visitor.VisitSimpleToken(this); }
    }

    public class TagToken : Token
    {
        public Tag Tag { get; set; }
        public override void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor) { visitor.VisitTagToken(this); }
    }

    public class NumberToken : Token
    {
        public double Value { get; set; }
        public override void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor) { visitor.VisitNumberToken(this); }
    }

    public class MeasureToken : NumberToken
    {
        public override void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor) { visitor.VisitMeasureToken(this); }
    }

    public enum DateTimePatternType { LongDate, LongTime, ShortDate, ShortTime, Undetermined }

    public class DateTimeToken : Token
    {
        public System.DateTime Value { get; set; }
        public DateTimePatternType DateTimePatternType { get; set; }
        public override void AcceptSegmentElementVisitor(ISegmentElementVisitor visitor) { visitor.VisitDateTimeToken(this); }
    }

    [System.Flags]
    public enum BuiltinRecognizers
    {
        RecognizeNone = 0, RecognizeDates = 1, RecognizeTimes = 2, RecognizeNumbers = 4,
        RecognizeAcronyms = 8, RecognizeVariables = 16, RecognizeMeasurements = 32
    }
}

namespace Sdl.Core.Globalization
{
    public enum ConfirmationLevel { Unspecified, Draft, Translated, RejectedTranslation, ApprovedTranslation, RejectedSignOff, ApprovedSignOff }

    public class Language
    {
        public Language(System.Globalization.CultureInfo culture) { CultureInfo = culture; }
        public System.Globalization.CultureInfo CultureInfo { get; private set; }
    }
}
