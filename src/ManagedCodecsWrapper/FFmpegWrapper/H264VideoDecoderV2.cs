/*
 * Managed wrapper around an unmanaged H.264 decoder. The constructor stores the decoding
 * parameters and zeroes all state, leaving the native decoder and viewport pointers null, and
 * Dispose releases native resources through FreeUnmanaged. Properties expose the frame size, block
 * counts and init data, and the IReferencedBytes overload of DecodeBuffer unpacks its buffer for
 * the array-based overload. The render-target size helpers prefer the scaled post-decoding size,
 * and the viewport rectangle is filled through user32 SetRect. A small factory class creates a new
 * decoder for each set of parameters.
 */
using System;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Gardalor.Decoders.CodecWrapper;
using Gardalor;

namespace ManagedCodecsWrapper.FFmpegWrapper
{
    [Serializable]
    unsafe public partial class H264VideoDecoderV2 : ICodecWrapperH264HwDecoder, IDisposable
    {
        /// <summary>
        /// FreeUnmanaged runs only when disposing is true; a call with false releases nothing here.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FreeUnmanaged();
            }
        }
        public void Dispose()
        {
            Dispose(true);

            // Tells the runtime not to finalize this instance, because Dispose(true) has already
            // released its resources.
            GC.SuppressFinalize(this);
        }

        public virtual int Blcountx { get { return m_blcountx; } set { m_blcountx = value; } }
        public virtual int Blcounty { get { return m_blcounty; } set { m_blcounty = value; } }
        public virtual byte[] SpecInitData { get { return m_SpecInitData; } set { m_SpecInitData = value; } }
        public virtual int FrameWidth { get { return m_width; } set { m_width = value; } }
        public virtual int FrameHeight { get { return m_height; } set { m_height = value; } }
        public virtual bool IsInit { [return:MarshalAs(UnmanagedType.U1)] get { return m_IsInit; } }
        public virtual bool IsHwAllowed { [return: MarshalAs(UnmanagedType.U1)] get { return m_IsHwAllowed; } [param: MarshalAs(UnmanagedType.U1)] set { m_IsHwAllowed = value; } }
        public virtual bool IsHwUsed { [return:MarshalAs(UnmanagedType.U1)] get { return m_IsHwUsed; } }


        //properties
        private int m_width, m_height;
        private int m_blcountx, m_blcounty;
        private int m_BlocksPerFrame;
        private int m_MacroblocksPerFrame;
        private byte[] m_SpecInitData;
        // codec data
        private DecodingSubscriberParams m_DecodingParametrs;
        private bool m_IsInit, m_IsHwAllowed, m_IsHwUsed;
        // references to c++ data

        private tagRECT* m_pViewportRect;
        private VideoDecoderSoftware* m_pDecoder;
        //
        public H264VideoDecoderV2(DecodingSubscriberParams decodingParametrs)
        {
            m_IsInit = false;
            m_IsHwAllowed = false;
            m_IsHwUsed = false;
            m_width = 0;
            m_height = 0;
            m_blcountx = 0;
            m_blcounty = 0;
            m_BlocksPerFrame = 0;
            m_MacroblocksPerFrame = 0;
            m_SpecInitData = null;
            m_DecodingParametrs = decodingParametrs;
            m_pDecoder = null;
            m_pViewportRect = null;
        }
        //
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool DecodeBuffer([MarshalAs(UnmanagedType.U1)] bool isKeyFrame, IReferencedBytes buff, ref VideoRequiredTypes videoRequiredType, ref byte[] BgrByRef, ref byte[] Bgr8x8ByRef)
        {
            // Splits the referenced bytes into array, offset and length so both overloads share
            // one decoding path; the ref outputs pass straight through.
            return DecodeBuffer(isKeyFrame, buff.Buffer, buff.Offset, buff.Length, ref videoRequiredType, ref BgrByRef, ref Bgr8x8ByRef);
        }

        private uint GetRenderTargetWidth()
        {
            // When post-decoding parameters exist the scaled width is used, so a 1920-wide frame
            // scaled to 640 gives a 640-wide target; otherwise the decoded frame width is used.
            if (m_DecodingParametrs.PostDecodingParameters != null)
            {
                return (uint)m_DecodingParametrs.PostDecodingParameters.ScaledWidth;
            }
            else
            {
                return (uint)m_width;
            }
        }

        private uint GetRenderTargetHeight()
        {
            // Same choice as the width: the scaled height when post-decoding parameters exist,
            // otherwise the decoded frame height.
            if (m_DecodingParametrs.PostDecodingParameters != null)
            {
                return (uint)m_DecodingParametrs.PostDecodingParameters.ScaledHeight;
            }
            else
            {
                return (uint)m_height;
            }
        }
        //
        private void SetViewPortRect(Int32Rect viewportRect)
        {
            // Int32Rect holds an origin plus a size, while RECT holds edges, so right and bottom
            // are computed. For example, X=10, Y=20, Width=100, Height=50 becomes left 10, top 20,
            // right 110, bottom 70.
            SetRect(m_pViewportRect, viewportRect.X, viewportRect.Y, viewportRect.X + viewportRect.Width, viewportRect.Y + viewportRect.Height);
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetRect(tagRECT* rect, int left, int top, int right, int bottom);
    }//END OF CLASS
}


namespace ManagedCodecsWrapper.FFmpegWrapper
{
    [Serializable]
    public class H264VideoDecoderFabric : ICodecWrapperDecoderFabric
    {
        /// <summary>
        /// Each call returns a new decoder bound to the given parameters; instances are never
        /// shared between calls.
        /// </summary>
        public virtual ICodecWrapperH264HwDecoder CreateDecoderInstance(DecodingSubscriberParams decodingParametrs) { return new H264VideoDecoderV2(decodingParametrs); }
    }
}
