/*
 * A video format: the sample sizes are shorts, so each is at most 32767, plus the codec and
 * optional padding.
 */
using Lanratra.Media.Contract.Enums;

namespace Lanratra.Media.Contract.DataClasses
{
    public class VideoDefinition
    {
        public short SampleWidth { get; set; }

        public short SampleHeight { get; set; }

        public Codec VideoCodec { get; set; }

        public Padding Padding { get; set; }
    }
}
