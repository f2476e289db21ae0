using System;
using Lanratra.Export.Contract.Enums;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportCameraGridObject : IDisposable
    {
        event EventHandler<ExportCameraStatus> StatusChanged;

        IExportMediaFrame RequestArchiveFrame(ExportGotoMode mode, long timestamp);

        /// <summary>A frame without data at the timestamp, with LastFrame set.</summary>
        IExportMediaFrame CreatePseudoFrame(long timestamp);

        /// <summary>Hands every frame from startTime to stopTime to the callback, then a pseudo frame; maxFrames -1 means no limit.</summary>
        void RequestUndecodedCameraArchiveFrames(Action<IExportMediaFrame> callback, int maxFrames, long startTime, long stopTime, bool includePartialFrames, bool includeAudio);

        void Stop();
    }
}
