// Does the host client's part: builds the export settings from the command line, hands the
// stand-ins of stubs/ to a real AviExportHandler and prints what it reports.
using System;
using System.Linq;
using System.Threading.Tasks;
using Lanratra.Export.Avi;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Export.Stubs;

namespace Lanratra.Export.Example
{
    /// <summary>
    /// Runs one AVI export from the command line and turns its outcome into the exit code. Main
    /// checks the argument layout, builds one ExportSequence per camera triple and attaches a
    /// status callback and Ctrl+C cancellation to an AviExportHandler. It then awaits StartAsync.
    /// The last summary the callback stored supplies the final report and the exit code.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Needs the archive, output and encoder plus whole CAMERA START STOP triples: 6 or 9
            // arguments pass, while 7 or 8 give exit code 2.
            if (args.Length < 6 || (args.Length - 3) % 3 != 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project examples/Lanratra.Export.Example -- ARCHIVE OUTPUT ENCODER CAMERA START STOP [CAMERA START STOP]...");
                return 2;
            }

            // The encoder name matches case-insensitively, so h264 gives H264; an unknown name
            // throws.
            var settings = new ExportSettings { ExportFileName = args[1], Encoder = Enum.Parse<AviEncoder>(args[2], true), IncludeAudio = true };
            for (var i = 3; i < args.Length; i += 3)
            {
                long start = long.Parse(args[i + 1]), stop = long.Parse(args[i + 2]);
                // Ids follow argument order from 0 and serve as both the camera id and the
                // sequence id.
                var id = settings.ExportSequences.Count;
                // Equal start and stop give a 1000 ms duration; otherwise it is stop minus start,
                // so 5000 to 8000 gives 3000.
                settings.ExportSequences.Add(new ExportSequence
                {
                    Camera = new ExportCamera { CameraName = args[i], CameraId = id },
                    SequenceId = id,
                    StartTime = start,
                    StopTime = stop,
                    Duration = start == stop ? 1000 : stop - start
                });
            }

            IExportSummary last = null;
            using var handler = new AviExportHandler(new RenderFacadeFactory(), new FolderCameraGridObjectFactory(args[0]), new MediaFrameParser(), settings, new ConsoleEventAgent());
            handler.StatusChanged = summary =>
            {
                last = summary;
                Console.WriteLine($"{summary.Status}: {summary.TotalPosition} of {summary.TotalDuration} ms {summary.Exception?.Message}");
            };
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps the process running, so the handler can stop and report a
                // final status.
                e.Cancel = true;
                handler.Cancel();
            };
            await handler.StartAsync();

            // Uses the summary from the last callback; the scaling values are read from settings
            // after the export has run.
            Console.WriteLine($"{last.Status}: {last.ExportedFrames} frames exported, scaled: {settings.ScaleExport} to {settings.NewWidth}x{settings.NewHeight}");
            foreach (var sequence in settings.ExportSequences.Where(s => s.VideoDefinition != null))
            {
                var video = sequence.VideoDefinition;
                var padding = video.Padding;
                Console.WriteLine($"{sequence.Camera.CameraName}: {video.SampleWidth}x{video.SampleHeight}, padding left {padding?.Left} right {padding?.Right} top {padding?.Top} bottom {padding?.Bottom}");
            }

            // Cancelled and Error both give exit code 1.
            return last.Status == ExportStatus.Finished ? 0 : 1;
        }
    }
}
