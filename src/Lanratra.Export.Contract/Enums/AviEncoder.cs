/*
 * Encoder choices for the AVI output, parsed by name in Program.
 */
namespace Lanratra.Export.Contract.Enums
{
    public enum AviEncoder
    {
        PEG,
        H264,
        MJPEG
    }
}
