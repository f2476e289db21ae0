using System;
using Lanratra.Export.Contract.Enums;
using Lanratra.Media.Contract.Enums;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportMediaFrame
    {
        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        long TimeStamp { get; set; }

        /// <summary>Set on the frame that closes a stream of frames.</summary>
        bool LastFrame { get; set; }

        int SequenceId { get; set; }

        ExportFrameType FrameType { get; }

        bool IsVideoFrame { get; }

        int Width { get; }

        int Height { get; }

        Codec MediaCodec { get; }

        int AudioBitrate { get; }

        ArraySegment<byte> MediaFrameDataArraySegment { get; }
    }
}
