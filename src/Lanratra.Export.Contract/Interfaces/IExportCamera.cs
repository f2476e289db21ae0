/*
 * Identifies the camera of an export sequence by name and number.
 */
namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportCamera
    {
        string CameraName { get; }

        int CameraId { get; }
    }
}
