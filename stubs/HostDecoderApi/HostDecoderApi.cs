// Stand-in for the video host program's decoder API, which can't be had here: only the members
// that ManagedCodecsWrapper and its callers use.
using System;

namespace Gardalor
{
    public interface IReferencedBytes
    {
        byte[] Buffer { get; }
        int Offset { get; }
        int Length { get; }
    }
}

namespace Gardalor.Decoders.CodecWrapper
{
    [Flags]
    public enum VideoRequiredTypes
    {
        Bgr = 1,
        Bgr8x8 = 2
    }

    public class PostDecodingParameters
    {
        public int ScaledWidth { get; set; }
        public int ScaledHeight { get; set; }
    }

    public class DecodingSubscriberParams
    {
        // null when no scaling is requested
        public PostDecodingParameters PostDecodingParameters { get; set; }
    }

    public interface ICodecWrapperH264HwDecoder
    {
        int Blcountx { get; set; }
        int Blcounty { get; set; }
        byte[] SpecInitData { get; set; }
        int FrameWidth { get; set; }
        int FrameHeight { get; set; }
        bool IsInit { get; }
        bool IsHwAllowed { get; set; }
        bool IsHwUsed { get; }
        bool DecodeBuffer(bool isKeyFrame, IReferencedBytes buff, ref VideoRequiredTypes videoRequiredType, ref byte[] BgrByRef, ref byte[] Bgr8x8ByRef);
    }

    public interface ICodecWrapperDecoderFabric
    {
        ICodecWrapperH264HwDecoder CreateDecoderInstance(DecodingSubscriberParams decodingParametrs);
    }
}
