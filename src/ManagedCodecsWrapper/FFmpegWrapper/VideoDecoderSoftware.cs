using System;
using System.Runtime.InteropServices;

namespace ManagedCodecsWrapper.FFmpegWrapper
{
    // the Windows RECT
    public struct tagRECT
    {
        public int left, top, right, bottom;
    }

    // the leading fields of FFmpeg 5.1's AVPacket and AVFrame; pointers take 8 bytes on 64-bit
    internal unsafe struct AVPacket
    {
        public IntPtr buf;
        public long pts, dts;
        public byte* data;
        public int size;
    }
    internal unsafe struct AVFrame
    {
        public fixed long data[8];
        public fixed int linesize[8];
        public IntPtr extended_data;
        public int width, height, nb_samples, format;
    }

    /// <summary>
    /// Software H.264 decoder in native memory: FFmpeg's context, frame, packet and scaler.
    /// </summary>
    internal unsafe struct VideoDecoderSoftware
    {
        private IntPtr m_pContext;
        private AVFrame* m_pFrame;
        private AVPacket* m_pPacket;
        private IntPtr m_pScaler, m_pBlockScaler;

        public int Width { get { return m_pFrame->width; } }
        public int Height { get { return m_pFrame->height; } }

        /// <summary>
        /// Opens the decoder and hands it the init data (SPS and PPS, Annex B) when set.
        /// </summary>
        public static VideoDecoderSoftware* Create(byte[] initData)
        {
            VideoDecoderSoftware* p = (VideoDecoderSoftware*)Marshal.AllocHGlobal(sizeof(VideoDecoderSoftware));
            IntPtr codec = avcodec_find_decoder(27); // AV_CODEC_ID_H264
            p->m_pContext = avcodec_alloc_context3(codec);
            avcodec_open2(p->m_pContext, codec, IntPtr.Zero);
            p->m_pFrame = av_frame_alloc();
            p->m_pPacket = av_packet_alloc();
            p->m_pScaler = p->m_pBlockScaler = IntPtr.Zero;
            if (initData != null)
            {
                p->Decode(initData, 0, initData.Length);
            }
            return p;
        }

        /// <summary>
        /// Decodes buffer[offset .. offset+length); true when a picture came out.
        /// </summary>
        public bool Decode(byte[] buffer, int offset, int length)
        {
            fixed (byte* pBuffer = buffer)
            {
                m_pPacket->data = pBuffer + offset;
                m_pPacket->size = length;
                // the packet owns no buffer, so FFmpeg copies the bytes
                if (avcodec_send_packet(m_pContext, m_pPacket) < 0)
                {
                    return false;
                }
            }
            return avcodec_receive_frame(m_pContext, m_pFrame) == 0;
        }

        /// <summary>
        /// Scales the picture to width x height BGR24 in target, reused when its length fits;
        /// SWS_AREA makes a pixel the mean of the pixels it covers. The 8x8 picture keeps its own
        /// scaler, so neither is rebuilt each picture.
        /// </summary>
        public void ConvertToBgr([MarshalAs(UnmanagedType.U1)] bool blocks, int width, int height, ref byte[] target)
        {
            ref IntPtr scaler = ref blocks ? ref m_pBlockScaler : ref m_pScaler;
            if (target == null || target.Length != width * height * 3)
            {
                target = new byte[width * height * 3];
            }
            // AV_PIX_FMT_BGR24 = 3, SWS_AREA = 0x20
            scaler = sws_getCachedContext(scaler, m_pFrame->width, m_pFrame->height, m_pFrame->format, width, height, 3, 0x20, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            byte** dst = stackalloc byte*[4];
            int* dstStride = stackalloc int[4];
            dstStride[0] = width * 3;
            fixed (byte* pTarget = target)
            {
                dst[0] = pTarget;
                sws_scale(scaler, (byte**)m_pFrame->data, m_pFrame->linesize, 0, m_pFrame->height, dst, dstStride);
            }
        }

        public static void Free(VideoDecoderSoftware* p)
        {
            sws_freeContext(p->m_pScaler);
            sws_freeContext(p->m_pBlockScaler);
            av_packet_free(&p->m_pPacket);
            av_frame_free(&p->m_pFrame);
            avcodec_free_context(&p->m_pContext);
            Marshal.FreeHGlobal((IntPtr)p);
        }

        //
        private const string Avcodec = "libavcodec.so.59", Swscale = "libswscale.so.6";
        [DllImport(Avcodec)] private static extern IntPtr avcodec_find_decoder(int id);
        [DllImport(Avcodec)] private static extern IntPtr avcodec_alloc_context3(IntPtr codec);
        [DllImport(Avcodec)] private static extern int avcodec_open2(IntPtr context, IntPtr codec, IntPtr options);
        [DllImport(Avcodec)] private static extern int avcodec_send_packet(IntPtr context, AVPacket* packet);
        [DllImport(Avcodec)] private static extern int avcodec_receive_frame(IntPtr context, AVFrame* frame);
        [DllImport(Avcodec)] private static extern void avcodec_free_context(IntPtr* context);
        [DllImport(Avcodec)] private static extern AVPacket* av_packet_alloc();
        [DllImport(Avcodec)] private static extern void av_packet_free(AVPacket** packet);
        [DllImport("libavutil.so.57")] private static extern AVFrame* av_frame_alloc();
        [DllImport("libavutil.so.57")] private static extern void av_frame_free(AVFrame** frame);
        [DllImport(Swscale)] private static extern IntPtr sws_getCachedContext(IntPtr context, int srcW, int srcH, int srcFormat, int dstW, int dstH, int dstFormat, int flags, IntPtr srcFilter, IntPtr dstFilter, IntPtr param);
        [DllImport(Swscale)] private static extern int sws_scale(IntPtr context, byte** src, int* srcStride, int srcSliceY, int srcSliceH, byte** dst, int* dstStride);
        [DllImport(Swscale)] private static extern void sws_freeContext(IntPtr context);
    }
}
