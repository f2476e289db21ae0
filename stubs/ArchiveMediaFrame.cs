// Stand-in for the recording server's frames: a file's bytes and timestamp, the rest filled in by the parser.
using System;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Media.Contract.Enums;

namespace Lanratra.Export.Stubs
{
    public class ArchiveMediaFrame : IExportMediaFrame
    {
        public ArchiveMediaFrame(long timeStamp, ArraySegment<byte> data)
        {
            TimeStamp = timeStamp;
            MediaFrameDataArraySegment = data;
        }

        public long TimeStamp { get; set; }

        public bool LastFrame { get; set; }

        public int SequenceId { get; set; }

        public ExportFrameType FrameType { get; set; }

        public bool IsVideoFrame => FrameType == ExportFrameType.Video && MediaFrameDataArraySegment.Count > 0;

        public int Width { get; set; }

        public int Height { get; set; }

        public Codec MediaCodec { get; set; }

        public int AudioBitrate { get; set; }

        public ArraySegment<byte> MediaFrameDataArraySegment { get; }
    }
}
