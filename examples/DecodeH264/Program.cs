/*
 * Splits an Annex B H.264 file into NAL units at their start codes, passes the parameter sets to
 * the decoder as init data and the slices to DecodeBuffer, and prints one line per slice. Each
 * successful decode refills the BGR array, so after the loop it holds the last picture, which is
 * written out as a binary PPM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gardalor;
using Gardalor.Decoders.CodecWrapper;
using ManagedCodecsWrapper.FFmpegWrapper;

namespace DecodeH264
{
    /// <summary>
    /// Does the host program's part: decodes an Annex B H.264 file, writes the last picture as PPM.
    /// </summary>
    internal class Program
    {
        private class ReferencedBytes : IReferencedBytes
        {
            public byte[] Buffer { get; set; }
            public int Offset { get; set; }
            public int Length { get; set; }
        }

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: DecodeH264.exe INPUT.h264 OUTPUT.ppm [WIDTH HEIGHT]");
                return 1;
            }
            DecodingSubscriberParams parameters = new DecodingSubscriberParams();
            if (args.Length >= 4)
            {
                parameters.PostDecodingParameters = new PostDecodingParameters { ScaledWidth = int.Parse(args[2]), ScaledHeight = int.Parse(args[3]) };
            }
            ICodecWrapperH264HwDecoder decoder = new H264VideoDecoderFabric().CreateDecoderInstance(parameters);
            byte[] stream = File.ReadAllBytes(args[0]);
            List<int> starts = new List<int>();
            // The bound keeps i + 3 inside the array, so a start code found here always has a NAL
            // header byte after it.
            for (int i = 0; i + 3 < stream.Length; i++)
            {
                if (stream[i] == 0 && stream[i + 1] == 0 && stream[i + 2] == 1)
                {
                    // A four-byte start code 00 00 00 01 is matched at its last three bytes, so
                    // the unit is moved back one byte to begin at the leading zero.
                    starts.Add(i > 0 && stream[i - 1] == 0 ? i - 1 : i);
                }
            }
            // The end of the file acts as a sentinel, so the last unit runs to the end of the
            // stream.
            starts.Add(stream.Length);
            List<byte> initData = new List<byte>();
            VideoRequiredTypes required = VideoRequiredTypes.Bgr | VideoRequiredTypes.Bgr8x8;
            byte[] bgr = null, bgr8x8 = null;
            int slice = 0;
            for (int n = 0; n + 1 < starts.Count; n++)
            {
                ReferencedBytes nal = new ReferencedBytes { Buffer = stream, Offset = starts[n], Length = starts[n + 1] - starts[n] };
                // The low five bits of the byte after the start code's 01 are the H.264
                // nal_unit_type: 7 and 8 are SPS and PPS, 5 is an IDR slice and 1 is a non-IDR
                // slice.
                int type = stream[Array.IndexOf(stream, (byte)1, nal.Offset) + 1] & 0x1F;
                if (type == 7 || type == 8)
                {
                    // Each unit keeps its start code and is appended, so SpecInitData ends up
                    // holding SPS and PPS together.
                    initData.AddRange(stream.Skip(nal.Offset).Take(nal.Length));
                    decoder.SpecInitData = initData.ToArray();
                }
                else if (type == 1 || type == 5)
                {
                    Console.WriteLine(decoder.DecodeBuffer(type == 5, nal, ref required, ref bgr, ref bgr8x8)
                        ? string.Format("{0}: {1}x{2}, {3} BGR bytes, {4}x{5} blocks", slice++, decoder.FrameWidth, decoder.FrameHeight, bgr.Length, decoder.Blcountx, decoder.Blcounty)
                        : slice++ + ": not decoded");
                }
            }
            if (bgr != null)
            {
                // Height is not stored; it is recovered from the array. For example, a 64x48
                // picture gives 9216 bytes, and 9216 / 3 / 64 = 48.
                int width = parameters.PostDecodingParameters != null ? parameters.PostDecodingParameters.ScaledWidth : decoder.FrameWidth;
                // i - i%3 + 2 - i%3 maps offsets 0, 1 and 2 in each pixel to 2, 1 and 0, which
                // turns BGR into the RGB order that P6 expects.
                File.WriteAllBytes(args[1], Encoding.ASCII.GetBytes("P6\n" + width + " " + bgr.Length / 3 / width + "\n255\n").Concat(bgr.Select((b, i) => bgr[i - i % 3 + 2 - i % 3])).ToArray());
            }
            ((IDisposable)decoder).Dispose();
            return 0;
        }
    }
}
