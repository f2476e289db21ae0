// Stand-in for a camera of the client's export dialog.
using Lanratra.Export.Contract.Interfaces;

namespace Lanratra.Export.Stubs
{
    public class ExportCamera : IExportCamera
    {
        public string CameraName { get; set; }

        public int CameraId { get; set; }
    }
}
