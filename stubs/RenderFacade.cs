// Stand-in for the AVI renderer. It writes no AVI file: it reports each frame that it is handed back
// through FrameTimeChanged, as the renderer does once a frame is encoded, until it is stopped.
using System;
using Lanratra.Export.Contract.Interfaces;

namespace Lanratra.Export.Stubs
{
    public class RenderFacade : IExportRenderFacade
    {
        private volatile bool _stopped;

        public Action<long> FrameTimeChanged { private get; set; }

        public void OnNewMediaFrame(IExportMediaFrame frame)
        {
            if (!_stopped)
            {
                FrameTimeChanged?.Invoke(frame.TimeStamp);
            }
        }

        public void SoftStop()
        {
            _stopped = true;
        }

        public void Stop()
        {
            _stopped = true;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
