/*
 * Tells video frames from audio frames through IExportMediaFrame.FrameType.
 */
namespace Lanratra.Export.Contract.Enums
{
    public enum ExportFrameType
    {
        Video,
        Audio
    }
}
