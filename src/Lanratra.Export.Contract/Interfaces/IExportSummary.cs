/*
 * What a status callback receives: the status, any error, and progress as frames, position, total
 * duration and runtime.
 */
using System;
using Lanratra.Export.Contract.Enums;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportSummary
    {
        ExportStatus Status { get; }

        Exception Exception { get; }

        int ExportedFrames { get; }

        long TotalPosition { get; }

        long TotalDuration { get; }

        TimeSpan Runtime { get; }
    }
}
