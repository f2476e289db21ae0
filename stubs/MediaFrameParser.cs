// Stand-in for the media library's frame header parser: JPEG video frames and RIFF/WAVE audio frames.
using System;
using System.Buffers.Binary;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Media.Contract.Enums;
using Lanratra.Media.Contract.Interfaces;

namespace Lanratra.Export.Stubs
{
    public class MediaFrameParser : IMediaFrameParser
    {
        public bool ParseMediaFrameHeader(ref IExportMediaFrame frame)
        {
            var data = frame.MediaFrameDataArraySegment;
            if (data.Count == 0)
            {
                return true;
            }

            var parsed = new ArchiveMediaFrame(frame.TimeStamp, data) { LastFrame = frame.LastFrame, SequenceId = frame.SequenceId };
            if (!ParseJpeg(data, parsed) && !ParseWave(data, parsed))
            {
                return false;
            }

            frame = parsed;
            return true;
        }

        private static bool ParseJpeg(ReadOnlySpan<byte> data, ArchiveMediaFrame frame)
        {
            if (!data.StartsWith(new byte[] { 0xFF, 0xD8 }))
            {
                return false;
            }

            // Walks the marker segments up to the start of frame (SOF0 to SOF15, less DHT, JPG and DAC).
            for (var i = 2; i + 9 <= data.Length && data[i] == 0xFF; i += 2 + BinaryPrimitives.ReadUInt16BigEndian(data[(i + 2)..]))
            {
                var marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    frame.FrameType = ExportFrameType.Video;
                    frame.MediaCodec = Codec.PEG;
                    frame.Height = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 5)..]);
                    frame.Width = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 7)..]);
                    return true;
                }
            }

            return false;
        }

        private static bool ParseWave(ReadOnlySpan<byte> data, ArchiveMediaFrame frame)
        {
            if (data.Length < 12 || !data.StartsWith("RIFF"u8) || !data[8..12].SequenceEqual("WAVE"u8))
            {
                return false;
            }

            for (var i = 12; i + 20 <= data.Length; i += 8 + (BinaryPrimitives.ReadInt32LittleEndian(data[(i + 4)..]) + 1) / 2 * 2)
            {
                if (data.Slice(i, 4).SequenceEqual("fmt "u8))
                {
                    frame.FrameType = ExportFrameType.Audio;
                    frame.MediaCodec = Codec.PCM;
                    frame.AudioBitrate = BinaryPrimitives.ReadInt32LittleEndian(data[(i + 16)..]) * 8;
                    return true;
                }
            }

            return false;
        }
    }
}
