/*
 * Values that a camera grid object raises through its StatusChanged event.
 */
namespace Lanratra.Export.Contract.Enums
{
    public enum ExportCameraStatus
    {
        Ok,
        Error
    }
}
