/*
 * Flattens a Segment into one plain string by visiting each element in order and appending its
 * text; tags contribute their TextEquivalent.
 */
using System.Linq;
using System.Text;

using Sdl.LanguagePlatform.Core;
using Sdl.LanguagePlatform.Core.Tokenization;

namespace StudioPlugin.TranslationProvider.TmIndex
{
    class TmIndexElementVisitor : ISegmentElementVisitor
    {
        StringBuilder _builder = new StringBuilder();

        public string buildString(Segment segment) {
            // The builder is a shared field reset on each call, so one visitor serves many
            // segments, but buildString calls must not interleave.
            _builder = new StringBuilder();
            foreach (SegmentElement element in segment.Elements) {
                element.AcceptSegmentElementVisitor(this);
            }

            return _builder.ToString();
        }

        public void VisitDateTimeToken(DateTimeToken token)
        {
            _builder.Append(token.Text);
        }

        public void VisitMeasureToken(MeasureToken token)
        {
            _builder.Append(token.Text);
        }

        public void VisitNumberToken(NumberToken token)
        {
            _builder.Append(token.Text);
        }

        public void VisitSimpleToken(SimpleToken token)
        {
            _builder.Append(token.Text);
        }

        public void VisitTag(Tag tag)
        {
            _builder.Append(tag.TextEquivalent);
        }

        public void VisitTagToken(TagToken token)
        {
            _builder.Append(token.Text);
        }

        public void VisitText(Text text)
        {
            _builder.Append(text);
        }
    }
}
