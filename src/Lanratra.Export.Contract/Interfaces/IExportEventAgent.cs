/*
 * Takes the announcement of an export: its camera, time range and file name.
 */
using Lanratra.Media.Contract.DataClasses;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportEventAgent
    {
        void AnnounceExport(ExportEvent exportEvent);
    }
}
