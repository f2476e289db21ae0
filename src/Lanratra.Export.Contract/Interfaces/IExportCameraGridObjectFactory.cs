/*
 * Opens, asynchronously, the archive access to one sequence's camera for an export.
 */
using System.Threading.Tasks;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportCameraGridObjectFactory
    {
        Task<IExportCameraGridObject> CreateAsync(IExportSettings settings, IExportSequence sequence);
    }
}
