using System;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportRenderFacade : IDisposable
    {
        /// <summary>Called with the timestamp of each frame that has been rendered.</summary>
        Action<long> FrameTimeChanged { set; }

        void OnNewMediaFrame(IExportMediaFrame frame);

        void SoftStop();

        void Stop();
    }
}
