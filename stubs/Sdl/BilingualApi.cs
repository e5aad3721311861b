// Stand-in for Trados Studio's API (Sdl.FileTypeSupport.Framework.BilingualApi): the document segment pair
// and its context chain, as the plug-in reads them. Not the real SDK.
using System.Collections.Generic;

namespace Sdl.FileTypeSupport.Framework.BilingualApi
{
    public struct SegmentId
    {
        /// <summary>
        /// Always null here; the SDK's SegmentId is built with an id.
        /// </summary>
        public string Id { get; }
        public override string ToString() { return Id; }
    }

    public interface IContextInfo { string DisplayCode { get; } }
    public interface IContextProperties { IList<IContextInfo> Contexts { get; } }
    public interface IParagraphUnitProperties { IContextProperties Contexts { get; } }
    public interface IParagraphUnit { IParagraphUnitProperties Properties { get; } }
    public interface ISegmentPairProperties { SegmentId Id { get; } }

    public interface ISegment
    {
        IParagraphUnit ParentParagraphUnit { get; }
        SegmentId UniqueId { get; }
    }

    public interface ISegmentPair
    {
        ISegment Source { get; }
        ISegment Target { get; }
        ISegmentPairProperties Properties { get; }
    }
}
