// Stand-in for the recording server's camera archive: each camera is a subfolder of an archive folder.
using System.IO;
using System.Threading.Tasks;
using Lanratra.Export.Contract.Interfaces;

namespace Lanratra.Export.Stubs
{
    public class FolderCameraGridObjectFactory : IExportCameraGridObjectFactory
    {
        private readonly string _archiveFolder;

        public FolderCameraGridObjectFactory(string archiveFolder)
        {
            _archiveFolder = archiveFolder;
        }

        public Task<IExportCameraGridObject> CreateAsync(IExportSettings settings, IExportSequence sequence)
        {
            return Task.FromResult<IExportCameraGridObject>(new FolderCameraGridObject(Path.Combine(_archiveFolder, sequence.Camera.CameraName)));
        }
    }
}
