/*
 * Audio format of an export. As a struct it is copied on each property read, so changes must be
 * assigned back.
 */
using Lanratra.Media.Contract.Enums;

namespace Lanratra.Media.Contract.DataClasses
{
    public struct AudioDefinition
    {
        public Codec AudioCodec { get; set; }

        public int Bitrate { get; set; }

        public bool IsArchiveAudio { get; set; }

        public short AudioSourceFilterBufferSize { get; set; }
    }
}
