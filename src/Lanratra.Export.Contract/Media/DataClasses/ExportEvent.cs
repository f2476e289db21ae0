/*
 * Immutable record of one camera's exported span. The constructor fixes the camera, the start and
 * stop times as DateTime values, and the file name.
 */
using System;
using Lanratra.Export.Contract.Interfaces;

namespace Lanratra.Media.Contract.DataClasses
{
    public class ExportEvent
    {
        public ExportEvent(IExportCamera camera, DateTime startTime, DateTime stopTime, string fileName)
        {
            Camera = camera;
            StartTime = startTime;
            StopTime = stopTime;
            FileName = fileName;
        }

        public IExportCamera Camera { get; }

        public DateTime StartTime { get; }

        public DateTime StopTime { get; }

        public string FileName { get; }
    }
}
