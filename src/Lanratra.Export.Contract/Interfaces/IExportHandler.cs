/*
 * Runs an export from StartAsync, hands each status summary to StatusChanged, and can be
 * cancelled.
 */
using System;
using System.Threading.Tasks;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportHandler
    {
        Action<IExportSummary> StatusChanged { set; }

        Task StartAsync();

        void Cancel();

        bool IsCanceled();
    }
}
