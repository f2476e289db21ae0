/*
 * Concrete summary whose status and exception are fixed by the constructor. Frame count, positions
 * and runtime have setters and can be filled in after creation.
 */
using System;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Media.Contract.Exception;

namespace Lanratra.Media.Contract.DataClasses
{
    public class ExportSummary : IExportSummary
    {
        public ExportSummary(ExportStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Accepts only an ExportException but exposes it as System.Exception; with the other
        /// constructor Exception stays null.
        /// </summary>
        public ExportSummary(ExportStatus status, ExportException exportException) : this(status)
        {
            Exception = exportException;
        }

        public ExportStatus Status { get; }

        public System.Exception Exception { get; }

        public int ExportedFrames { get; set; }

        public long TotalPosition { get; set; }

        public long TotalDuration { get; set; }

        public TimeSpan Runtime { get; set; }
    }
}
