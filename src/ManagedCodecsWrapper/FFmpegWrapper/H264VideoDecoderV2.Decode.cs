/*
 * Decodes one H.264 access unit through a native decoder. The decoder is created the first time a
 * key frame arrives. After a successful decode, the size and block-count fields are refreshed, and
 * the picture is converted into the BGR arrays that the caller requests. FreeUnmanaged releases
 * the decoder and clears the init flag, so a later key frame creates a new decoder.
 */
using System.Runtime.InteropServices;
using Gardalor.Decoders.CodecWrapper;

namespace ManagedCodecsWrapper.FFmpegWrapper
{
    unsafe public partial class H264VideoDecoderV2
    {
        /// <summary>
        /// Decodes buffer[offset .. offset+length); before the first key frame others are refused.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool DecodeBuffer([MarshalAs(UnmanagedType.U1)] bool isKeyFrame, byte[] buffer, int offset, int length, ref VideoRequiredTypes videoRequiredType, ref byte[] BgrByRef, ref byte[] Bgr8x8ByRef)
        {
            if (!m_IsInit)
            {
                if (!isKeyFrame)
                {
                    return false;
                }
                // m_SpecInitData is read only here, so changing it after the decoder exists has no
                // effect on decoding.
                m_pDecoder = VideoDecoderSoftware.Create(m_SpecInitData);
                m_IsInit = true;
            }
            // On failure, the dimensions and the caller's arrays keep their values from the
            // previous picture.
            if (!m_pDecoder->Decode(buffer, offset, length))
            {
                return false;
            }
            m_width = m_pDecoder->Width;
            m_height = m_pDecoder->Height;
            // The counts truncate: a 64x48 picture gives 8x6 = 48 blocks and 4x3 = 12 macroblocks,
            // and a partial block at the edge is not counted.
            m_blcountx = m_width / 8;
            m_blcounty = m_height / 8;
            m_BlocksPerFrame = m_blcountx * m_blcounty;
            m_MacroblocksPerFrame = (m_width / 16) * (m_height / 16);
            if ((videoRequiredType & VideoRequiredTypes.Bgr) != 0)
            {
                m_pDecoder->ConvertToBgr(false, (int)GetRenderTargetWidth(), (int)GetRenderTargetHeight(), ref BgrByRef);
            }
            if ((videoRequiredType & VideoRequiredTypes.Bgr8x8) != 0)
            {
                // The 8x8 output has one BGR pixel per block, so each pixel is the mean of one 8x8
                // area.
                m_pDecoder->ConvertToBgr(true, m_blcountx, m_blcounty, ref Bgr8x8ByRef);
            }
            return true;
        }

        /// <summary>
        /// Releases the native decoder; a second call does nothing.
        /// </summary>
        private void FreeUnmanaged()
        {
            if (m_pDecoder != null)
            {
                VideoDecoderSoftware.Free(m_pDecoder);
                m_pDecoder = null;
            }
            // The flag is cleared even when nothing was freed, so the next decode must again start
            // with a key frame.
            m_IsInit = false;
        }
    }
}
