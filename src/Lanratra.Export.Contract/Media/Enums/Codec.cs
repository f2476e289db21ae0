/*
 * Media codecs; Undefined is the default value, zero.
 */
namespace Lanratra.Media.Contract.Enums
{
    public enum Codec
    {
        Undefined,
        PEG,
        H264,
        PCM
    }
}
