// Stand-in for the recording server's archive of one camera: a folder of <timestamp>.jpg video frames
// and <timestamp>.wav audio frames, the timestamp in milliseconds since 1970-01-01 UTC.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Media.Contract.Exception;

namespace Lanratra.Export.Stubs
{
    public class FolderCameraGridObject : IExportCameraGridObject
    {
        private readonly (long Time, string Path, bool IsVideo)[] _recordings;
        private volatile bool _stopped;
        private Task _stream;

        public FolderCameraGridObject(string cameraFolder)
        {
            _recordings = Directory.GetFiles(cameraFolder)
                .Where(p => Path.GetExtension(p) is ".jpg" or ".wav" && long.TryParse(Path.GetFileNameWithoutExtension(p), out _))
                .Select(p => (long.Parse(Path.GetFileNameWithoutExtension(p)), p, Path.GetExtension(p) == ".jpg"))
                .OrderBy(r => r.Item1)
                .ToArray();
        }

        public event EventHandler<ExportCameraStatus> StatusChanged;

        public IExportMediaFrame RequestArchiveFrame(ExportGotoMode mode, long timestamp)
        {
            var videos = _recordings.Where(r => r.IsVideo).ToList();
            if (videos.Count == 0)
            {
                throw new ExportException("The camera has no recorded video frame");
            }

            var index = mode == ExportGotoMode.CloseBefore ? videos.FindLastIndex(v => v.Time <= timestamp) : videos.FindIndex(v => v.Time >= timestamp);
            var video = index >= 0 ? videos[index] : mode == ExportGotoMode.CloseBefore ? videos[0] : videos[^1];
            return new ArchiveMediaFrame(video.Time, File.ReadAllBytes(video.Path));
        }

        public IExportMediaFrame CreatePseudoFrame(long timestamp)
        {
            return new ArchiveMediaFrame(timestamp, Array.Empty<byte>()) { LastFrame = true };
        }

        public void RequestUndecodedCameraArchiveFrames(Action<IExportMediaFrame> callback, int maxFrames, long startTime, long stopTime, bool includePartialFrames, bool includeAudio)
        {
            var recordings = _recordings.Where(r => r.Time >= startTime && r.Time <= stopTime && (includeAudio || r.IsVideo))
                .Take(maxFrames < 0 ? int.MaxValue : maxFrames).ToList();
            _stream = Task.Run(() =>
            {
                var lastTime = startTime - 1;
                foreach (var recording in recordings.TakeWhile(r => !_stopped))
                {
                    byte[] data;
                    try
                    {
                        data = File.ReadAllBytes(recording.Path);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        StatusChanged?.Invoke(this, ExportCameraStatus.Error);
                        continue;
                    }

                    callback(new ArchiveMediaFrame(recording.Time, data));
                    lastTime = recording.Time;
                }

                if (!_stopped)
                {
                    callback(CreatePseudoFrame(lastTime + 1));
                }
            });
        }

        /// <summary>Ends a running stream; no frame is handed on after it returns.</summary>
        public void Stop()
        {
            _stopped = true;
            _stream?.Wait();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
