/*
 * Runs xUnit tests against the decoder through its interface, using byte windows from one shared
 * Annex B stream. CreateDecoder gives each decoder the stream's first 36 bytes as init data. The
 * Decode helper wraps a window, passes the test's own BGR fields by ref and checks that the
 * requested types come back unchanged. Because xUnit creates a new instance for each test, those
 * fields start out null in every test.
 */
using System;
using System.IO;
using System.Linq;
using Gardalor;
using Gardalor.Decoders.CodecWrapper;
using ManagedCodecsWrapper.FFmpegWrapper;
using Xunit;

namespace ManagedCodecsWrapper.Tests
{
    public class H264VideoDecoderV2Tests
    {
        private class ReferencedBytes : IReferencedBytes
        {
            public byte[] Buffer { get; set; }
            public int Offset { get; set; }
            public int Length { get; set; }
        }

        // 64x48 red, Annex B: SPS and PPS in [0, 36), the IDR slice in [36, 68), P slices from 68
        private static readonly byte[] s_Stream = File.ReadAllBytes("red.h264");
        /// <summary>
        /// These fields stay alive across the Decode calls within one test, so a test can seed one
        /// of them before decoding and then check what the decoder did with it.
        /// </summary>
        private byte[] m_Bgr, m_Bgr8x8;

        private static ICodecWrapperH264HwDecoder CreateDecoder(PostDecodingParameters postDecodingParameters)
        {
            ICodecWrapperH264HwDecoder decoder = new H264VideoDecoderFabric().CreateDecoderInstance(new DecodingSubscriberParams { PostDecodingParameters = postDecodingParameters });
            decoder.SpecInitData = s_Stream.Take(36).ToArray();
            return decoder;
        }

        private bool Decode(ICodecWrapperH264HwDecoder decoder, bool isKeyFrame, int offset, int length, VideoRequiredTypes types = VideoRequiredTypes.Bgr)
        {
            VideoRequiredTypes asked = types;
            bool decoded = decoder.DecodeBuffer(isKeyFrame, new ReferencedBytes { Buffer = s_Stream, Offset = offset, Length = length }, ref types, ref m_Bgr, ref m_Bgr8x8);
            // This assertion fails the test if DecodeBuffer rewrites the flags it is given by ref.
            Assert.Equal(asked, types);
            return decoded;
        }

        [Fact]
        public void DecodesKeyThenDeltaFrameFromBufferWindowToBgr()
        {
            ICodecWrapperH264HwDecoder decoder = CreateDecoder(null);

            // The window 36 + 32 covers exactly the IDR slice, [36, 68).
            Assert.True(Decode(decoder, true, 36, 32));
            Assert.Equal(64, decoder.FrameWidth);
            Assert.Equal(48, decoder.FrameHeight);
            Assert.Equal(64 * 48 * 3, m_Bgr.Length);
            Assert.Equal(new byte[] { 0, 0, 252 }, m_Bgr.Take(3));
            // Only Bgr was requested, so the 8x8 output must not be allocated.
            Assert.Null(m_Bgr8x8);
            Assert.True(Decode(decoder, false, 68, 12));
        }

        [Fact]
        public void ScalesToPostDecodingSizeAndAveragesEach8x8BlockIntoGivenArray()
        {
            ICodecWrapperH264HwDecoder decoder = CreateDecoder(new PostDecodingParameters { ScaledWidth = 32, ScaledHeight = 16 });
            // A 64x48 picture has 8x6 blocks, which is 144 bytes. Because the length matches, the
            // decoder must fill this array rather than replace it.
            byte[] given = m_Bgr8x8 = new byte[8 * 6 * 3];

            Assert.True(Decode(decoder, true, 36, 32, VideoRequiredTypes.Bgr | VideoRequiredTypes.Bgr8x8));
            Assert.Equal(32 * 16 * 3, m_Bgr.Length);
            Assert.Same(given, m_Bgr8x8);
            // 144 - 3 = 141, so this checks the last block's pixel.
            Assert.Equal(new byte[] { 0, 0, 252 }, m_Bgr8x8.Skip(141));
        }

        [Fact]
        public void RefusesDeltaFrameBeforeKeyFrameAndCorruptBuffer()
        {
            ICodecWrapperH264HwDecoder decoder = CreateDecoder(null);

            // A delta frame before any key frame is refused without creating the decoder, so
            // IsInit stays false.
            Assert.False(Decode(decoder, false, 68, 12));
            Assert.False(decoder.IsInit);
            // a piece of the IDR slice without its start code
            Assert.False(Decode(decoder, true, 44, 20));
            Assert.True(decoder.IsInit);
        }

        [Fact]
        public void DisposeReleasesDecoderOnce()
        {
            ICodecWrapperH264HwDecoder decoder = CreateDecoder(null);
            Assert.True(Decode(decoder, true, 36, 32));

            ((IDisposable)decoder).Dispose();
            // After Dispose, IsInit reads false, and the second Dispose must complete without
            // throwing.
            Assert.False(decoder.IsInit);
            ((IDisposable)decoder).Dispose();
        }
    }
}
