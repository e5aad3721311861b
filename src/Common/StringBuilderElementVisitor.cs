using System.Globalization;
using System.Linq;
using System.Text;
using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;

namespace StudioPlugin.TranslationProvider.Common
{
    /// <summary>
    /// Builds the text that a segment is stored as, and rebuilds a segment from such a text.
    /// Tokens, which only a token loop visits, are written as {D|N|M:text;pattern}.
    /// </summary>
    public abstract class StringBuilderElementVisitor : ISegmentElementVisitor
    {
        protected StringBuilder builder = new StringBuilder();

        /// <summary>
        /// Each call replaces the builder, so one instance must not build two segments at once.
        /// </summary>
        public virtual string buildString(Segment segment)
        {
            builder = new StringBuilder();
            loop(segment);
            return builder.ToString();
        }

        protected virtual void loop(Segment segment)
        {
            // A null segment gives "".
            if (segment == null) return;
            foreach (SegmentElement element in segment.Elements)
                element.AcceptSegmentElementVisitor(this);
        }

        /// <summary>
        /// Fills the target from the stored text, with the tags of the source segment; true when the tags were all restored,
        /// which a text without tags does only for a source without tags.
        /// </summary>
        public virtual bool RebuildSegmentTags(Segment target, string text, Segment source, ILogger logger)
        {
            // The text is added as a single piece, with no tags restored.
            target.Add(text);
            return !source.Elements.OfType<Tag>().Any();
        }

        protected virtual string tagToString(Tag tag)
        {
            // The base visitor drops tags.
            return "";
        }

        protected virtual string textToString(Text text)
        {
            return text.Value;
        }

        public void VisitText(Text text)
        {
            builder.Append(textToString(text));
        }

        public void VisitTag(Tag tag)
        {
            builder.Append(tagToString(tag));
        }

        public void VisitTagToken(TagToken token)
        {
            // A tag token without a tag writes nothing.
            if (token.Tag != null) builder.Append(tagToString(token.Tag));
        }

        public void VisitSimpleToken(SimpleToken token)
        {
            // Passed through textToString so that subclass escaping applies to simple tokens as
            // well.
            builder.Append(textToString(new Text(token.Text)));
        }

        public void VisitDateTimeToken(DateTimeToken token)
        {
            builder.Append("{D:").Append(token.Text).Append(';').Append(token.DateTimePatternType).Append('}');
        }

        public void VisitNumberToken(NumberToken token)
        {
            // The value is written in the invariant culture, so its decimal mark is always ".".
            // For example, text "1,5" with value 1.5 gives "{N:1,5;1.5}".
            builder.Append("{N:").Append(token.Text).Append(';').Append(token.Value.ToString(CultureInfo.InvariantCulture)).Append('}');
        }

        public void VisitMeasureToken(MeasureToken token)
        {
            builder.Append("{M:").Append(token.Text).Append(';').Append(token.Value.ToString(CultureInfo.InvariantCulture)).Append('}');
        }
    }

    /// <summary>
    /// Plain text: the tags are left out.
    /// </summary>
    public class TaglessElementVisitor : StringBuilderElementVisitor
    {
    }
}
