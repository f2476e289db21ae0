/*
 * Builds a camera archive of tiny JPEG and WAV files in a per-test folder, runs the export through
 * RunAsync, and checks the last status summary together with the values the handler writes back
 * into the settings: scaled size, padding, audio definition and stop time. RunAsync records every
 * summary in _statuses in arrival order, so _statuses.Last() is the outcome. Fault tests swap in
 * FailingRenderer or SilentCamera through RunAsync's optional factories and set RequestTimeout
 * through its configure callback. xUnit makes a new instance for each test and calls Dispose after
 * it, so no archive or output file is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Export.Stubs;
using Lanratra.Media.Contract.DataClasses;
using Lanratra.Media.Contract.Enums;
using Xunit;

namespace Lanratra.Export.Avi.Tests
{
    // Runs the real AviExportHandler on the stand-ins of stubs/, as the example joins them, over an archive made in a temporary folder.
    public class AviExportHandlerTests : IDisposable
    {
        /// <summary>
        /// Base timestamp in milliseconds since 1970-01-01 UTC, the unit the folder camera reads
        /// from file names; every recording is placed at an offset from it.
        /// </summary>
        private const long T0 = 1700000000000;
        /// <summary>
        /// A fresh, uniquely named folder per test instance; it is both the archive root handed to
        /// the folder camera factory and, through Settings, the folder of the export file.
        /// </summary>
        private readonly string _archive = Directory.CreateTempSubdirectory("lanratra-").FullName;
        /// <summary>
        /// Every summary the handler reports, in order; the cancel test replaces the callback but
        /// still adds to this list.
        /// </summary>
        private readonly List<IExportSummary> _statuses = new List<IExportSummary>();
        /// <summary>
        /// Collects what ConsoleEventAgent writes, one line per announced export.
        /// </summary>
        private readonly StringWriter _announced = new StringWriter();

        /// <summary>
        /// The recursive delete removes the camera subfolders and the export file together.
        /// </summary>
        public void Dispose() => Directory.Delete(_archive, true);

        [Fact]
        public async Task AviExport_OfTwoCamerasOfDifferentSizes_LetterboxesEachToTheLargestSize()
        {
            // Three 800x200 frames for front and two 400x400 frames for yard, both inside T0 to T0
            // + 1000 inclusive, so five frames are expected.
            foreach (var time in new[] { T0, T0 + 500, T0 + 1000 }) Jpeg("front", time, 800, 200);
            foreach (var time in new[] { T0, T0 + 1000 }) Jpeg("yard", time, 400, 400);
            var settings = Settings("out.avi", AviEncoder.MJPEG, ("front", T0, T0 + 1000), ("yard", T0, T0 + 1000));

            await RunAsync(settings);

            Assert.Equal(ExportStatus.Finished, _statuses.Last().Status);
            Assert.Equal(5, _statuses.Last().ExportedFrames);
            Assert.True(settings.ScaleExport);
            // The largest width is 800 (front) and the largest height is 400 (yard), so both
            // cameras are fitted into 800x400.
            Assert.Equal((800, 400), (settings.NewWidth, settings.NewHeight));
            // Front's height of 200 grows to 400: (400 - 200) / 2 = 100 above and 100 below, and
            // nothing at the sides.
            AssertPadding(settings.ExportSequences[0], 0, 0, 100, 100);
            // Yard's width of 400 grows to 800: 200 on each side, and nothing above or below.
            AssertPadding(settings.ExportSequences[1], 200, 200, 0, 0);
            // One announcement per sequence; splitting on '\n' counts lines whether WriteLine ends
            // them with \n or \r\n, and the empty tail after the last break is dropped.
            Assert.Equal(2, _announced.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        }

        /// <summary>
        /// The H264 row expects 800x200 to come out as 720x180, the same 4:1 ratio at width 720;
        /// the PEG row expects no scaling and the size fields left at their default 0.
        /// </summary>
        [Theory]
        [InlineData(AviEncoder.H264, true, 720, 180)]
        [InlineData(AviEncoder.PEG, false, 0, 0)]
        public async Task AviExport_ScalesByTheEncoderRule(AviEncoder encoder, bool scaled, int width, int height)
        {
            foreach (var time in new[] { T0, T0 + 500 }) Jpeg("front", time, 800, 200);
            var settings = Settings("out.avi", encoder, ("front", T0, T0 + 500));

            await RunAsync(settings);

            Assert.Equal(ExportStatus.Finished, _statuses.Last().Status);
            Assert.Equal((scaled, width, height), (settings.ScaleExport, settings.NewWidth, settings.NewHeight));
        }

        [Fact]
        public async Task AviExport_OfASingleFrameAsLastSequence_EncodesTheStillAndItsCopyAfterTheDuration()
        {
            foreach (var time in new[] { T0, T0 + 1000 }) Jpeg("front", time, 800, 200);
            // The second sequence has equal start and stop, so Settings gives it a Duration of
            // 1000; no file lies at T0 + 500, because this camera only has T0 and T0 + 1000.
            var settings = Settings("out.avi", AviEncoder.MJPEG, ("front", T0, T0 + 1000), ("front", T0 + 500, T0 + 500));

            await RunAsync(settings);

            Assert.Equal(ExportStatus.Finished, _statuses.Last().Status);
            // Two frames from the first sequence, plus the still and its copy from the second.
            Assert.Equal(4, _statuses.Last().ExportedFrames);
            // The expected stop is the start plus the 1000 ms duration plus 1, that is T0 + 1501.
            Assert.Equal(T0 + 500 + 1000 + 1, settings.ExportSequences[1].StopTime);
        }

        [Fact]
        public async Task MxgExport_WritesTheJpegBytesInTheRangeInOrderWithoutAudio()
        {
            var first = Jpeg("front", T0, 800, 200);
            var second = Jpeg("front", T0 + 500, 800, 200);
            // An audio file inside the range, which the test expects to be left out even though
            // Settings always sets IncludeAudio.
            Wav("front", T0 + 250, 16000, 100);
            // Outside the range, so it must not appear in the output either.
            Jpeg("front", T0 + 1000, 800, 200);
            // This test pairs an .mxg file name with the PEG encoder and expects the output file
            // to hold the raw JPEG bytes.
            var settings = Settings("out.mxg", AviEncoder.PEG, ("front", T0, T0 + 500));

            await RunAsync(settings);

            Assert.Equal(ExportStatus.Finished, _statuses.Last().Status);
            // Each Jpeg ends in the low byte of its time, and 500 mod 256 = 244 is not 0, so the
            // two frames differ and the comparison also checks their order.
            Assert.Equal(first.Concat(second), File.ReadAllBytes(settings.ExportFileName));
        }

        [Fact]
        public async Task Cancel_DuringEncoding_EndsTheExportAsCancelled()
        {
            foreach (var time in new[] { T0, T0 + 500, T0 + 1000 }) Jpeg("front", time, 800, 200);
            var settings = Settings("out.avi", AviEncoder.MJPEG, ("front", T0, T0 + 1000));

            // configure runs after RunAsync has set StatusChanged, so this callback replaces
            // _statuses.Add and has to record the summaries itself.
            var handler = await RunAsync(settings, configure: h => h.StatusChanged = summary =>
            {
                _statuses.Add(summary);
                // Cancels exactly once, while the second Running summary is being reported; any
                // later Running summary makes the count 3 and leaves it alone.
                if (_statuses.Count(s => s.Status == ExportStatus.Running) == 2 && summary.Status == ExportStatus.Running)
                {
                    h.Cancel();
                }
            });

            // The export is expected to end as Cancelled rather than Finished, and the handler to
            // report the cancel.
            Assert.Equal(ExportStatus.Cancelled, _statuses.Last().Status);
            Assert.True(handler.IsCanceled());
        }

        [Fact]
        public async Task AviExport_WithAudio_TakesTheAudioDefinitionFromTheWav()
        {
            foreach (var time in new[] { T0, T0 + 1000 }) Jpeg("front", time, 800, 200);
            // A 1644-byte WAV (a 44-byte header plus 1600 data bytes) with a byte rate of 16000,
            // lying between the two video frames.
            Wav("front", T0 + 500, 16000, 1600);
            var settings = Settings("out.avi", AviEncoder.MJPEG, ("front", T0, T0 + 1000));

            await RunAsync(settings);

            var audio = settings.ExportSequences[0].AudioDefinition;
            Assert.Equal(ExportStatus.Finished, _statuses.Last().Status);
            // 128000 is the 16000 byte rate times 8 bits, and 1644 is the length of the whole WAV
            // file.
            Assert.Equal((Codec.PCM, 128000, true, (short)1644), (audio.AudioCodec, audio.Bitrate, audio.IsArchiveAudio, audio.AudioSourceFilterBufferSize));
        }

        [Fact]
        public async Task AviExport_AddsThePaddingOfImageProcessorsThatApplyOnCanvas()
        {
            foreach (var time in new[] { T0, T0 + 500 }) Jpeg("front", time, 800, 200);
            var settings = Settings("out.avi", AviEncoder.MJPEG, ("front", T0, T0 + 500));
            // Only the first processor applies on canvas; the second one's 500-pixel right padding
            // is expected to be ignored.
            settings.ImageProcessors = new[] { new ImageProcessor(true, new Padding { Left = 10, Top = 20 }), new ImageProcessor(false, new Padding { Right = 500 }) };

            await RunAsync(settings);

            Assert.Equal(ExportStatus.Finished, _statuses.Last().Status);
            // 800 + 10 left gives 810 wide and 200 + 20 top gives 220 high, with scaling switched
            // on even for a single camera.
            Assert.Equal((true, 810, 220), (settings.ScaleExport, settings.NewWidth, settings.NewHeight));
        }

        /// <summary>
        /// Each row names a fault and the start of the error message expected in the last summary;
        /// Assert.StartsWith allows further text after it.
        /// </summary>
        [Theory]
        [InlineData("nothing recorded in the range", "DM found no recorded frame inside the requested time ranges.")]
        [InlineData("no video data", "No video data available for given time range")]
        [InlineData("unreadable frame file", "CameraGridObject_ErrorEvent! Error: Error")]
        [InlineData("renderer error", "Error Coding Video!")]
        [InlineData("renderer error at the last frame", "Error Coding Video!")]
        [InlineData("timeout", "Timeout while processing frames -> Cancel export")]
        public async Task Export_EndsWithError(string fault, string message)
        {
            foreach (var time in new[] { T0, T0 + 500, T0 + 1000 }) Jpeg("front", time, 800, 200);
            var settings = Settings("out.avi", AviEncoder.MJPEG, ("front", T0, T0 + 1000));
            // Holds the middle frame's file open with FileShare.None for the whole test, so the
            // folder camera's read of it fails and it raises ExportCameraStatus.Error; using
            // accepts the null of the other rows.
            using var locked = fault == "unreadable frame file" ? new FileStream(Path.Combine(_archive, "front", $"{T0 + 500}.jpg"), FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null;
            if (fault == "nothing recorded in the range")
            {
                // No file lies between T0 + 5000 and T0 + 6000.
                settings = Settings("out.avi", AviEncoder.MJPEG, ("front", T0 + 5000, T0 + 6000));
            }
            else if (fault == "no video data")
            {
                // No file lies between T0 + 100 and T0 + 200, since the frames are at T0, T0 + 500
                // and T0 + 1000.
                settings = Settings("out.mxg", AviEncoder.PEG, ("front", T0 + 100, T0 + 200));
            }

            // SilentCamera never delivers a stream, so only the timeout can end this export.
            var silentCamera = fault == "timeout" ? new SilentCamera() : null;
            // FailingRenderer(false) raises Error while the renderer is being created; with true
            // it raises Error only on the frame marked LastFrame. RequestTimeout is 200 ms for the
            // timeout row and 20 s for the others, so those rows don't time out.
            await RunAsync(settings, fault.StartsWith("renderer error") ? new FailingRenderer(fault.EndsWith("last frame")) : null, silentCamera,
                h => h.RequestTimeout = TimeSpan.FromMilliseconds(fault == "timeout" ? 200 : 20000));

            Assert.Equal(ExportStatus.Error, _statuses.Last().Status);
            Assert.StartsWith(message, _statuses.Last().Exception.Message);
        }

        private async Task<AviExportHandler> RunAsync(ExportSettings settings, IExportRenderFacadeFactory renderer = null,
            IExportCameraGridObjectFactory cameras = null, Action<AviExportHandler> configure = null)
        {
            // The defaults are the stubs/ classes, all reading and writing under _archive; the
            // event agent writes into _announced.
            var handler = new AviExportHandler(renderer ?? new RenderFacadeFactory(), cameras ?? new FolderCameraGridObjectFactory(_archive),
                new MediaFrameParser(), settings, new ConsoleEventAgent(_announced));
            // Set before configure, so that configure may replace it.
            handler.StatusChanged = _statuses.Add;
            configure?.Invoke(handler);
            // WaitAsync throws TimeoutException after 30 seconds, so a hung export fails the test
            // instead of blocking it.
            await handler.StartAsync().WaitAsync(TimeSpan.FromSeconds(30));
            // Returned so that the cancel test can call IsCanceled.
            return handler;
        }

        private ExportSettings Settings(string fileName, AviEncoder encoder, params (string Camera, long Start, long Stop)[] sequences)
        {
            // IncludeAudio is always on; the export file lands in the per-test folder and is
            // removed with it.
            var settings = new ExportSettings { ExportFileName = Path.Combine(_archive, fileName), Encoder = encoder, IncludeAudio = true };
            foreach (var (camera, start, stop) in sequences)
            {
                // Ids follow insertion order, 0, 1 and so on; two sequences with the same camera
                // name share one folder but get distinct ids.
                var id = settings.ExportSequences.Count;
                // A range such as (T0, T0 + 1000) gets a Duration of 1000; a single instant, where
                // start equals stop, also gets 1000, the time its still is shown.
                settings.ExportSequences.Add(new ExportSequence
                {
                    Camera = new ExportCamera { CameraName = camera, CameraId = id }, SequenceId = id,
                    StartTime = start, StopTime = stop, Duration = start == stop ? 1000 : stop - start
                });
            }

            return settings;
        }

        private static void AssertPadding(IExportSequence sequence, int left, int right, int top, int bottom)
        {
            var padding = sequence.VideoDefinition.Padding;
            Assert.Equal((left, right, top, bottom), (padding.Left, padding.Right, padding.Top, padding.Bottom));
        }

        // A JPEG header with its start of frame, and a last byte that tells the files apart.
        private byte[] Jpeg(string camera, long time, int width, int height)
        {
            // After the FF D8 start marker comes an SOF0 segment of length 11: precision 8, then
            // height and width as big-endian 16-bit values (800 gives 0x03, 0x20), then one
            // component; FF D9 ends the image. The final byte is the low byte of time, and the
            // offsets 0, 500 and 1000 from T0 leave 0, 244 and 232 mod 256, so those files differ.
            var data = new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0, 0xFF, 0xD9, (byte)time };
            // The file name is the timestamp, which the folder camera parses to order and filter
            // its recordings.
            Write(camera, $"{time}.jpg", data);
            return data;
        }

        private void Wav(string camera, long time, int byteRate, int dataBytes)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write("RIFF"u8);
            // The RIFF size counts everything after these 8 bytes: 4 for WAVE, 24 for the fmt
            // chunk with its header and 8 for the data chunk header, then the data, giving 36 +
            // dataBytes.
            writer.Write(36 + dataBytes);
            writer.Write("WAVEfmt "u8);
            // Little-endian ints: fmt chunk size 16, PCM format 1 in the low half and 1 channel in
            // the high half, sample rate byteRate / 2, the byte rate, then block align 2 and 16
            // bits per sample. For a byteRate of 16000 that makes 8000 two-byte mono samples a
            // second.
            foreach (var value in new[] { 16, 1 | 1 << 16, byteRate / 2, byteRate, 2 | 16 << 16 }) writer.Write(value);
            writer.Write("data"u8);
            writer.Write(dataBytes);
            // Zeros, that is silent samples; only the header's values matter to the tests.
            writer.Write(new byte[dataBytes]);
            Write(camera, $"{time}.wav", stream.ToArray());
        }

        private void Write(string camera, string fileName, byte[] data)
        {
            // The folder name is the camera name, which the folder camera factory joins to the
            // archive root.
            Directory.CreateDirectory(Path.Combine(_archive, camera));
            File.WriteAllBytes(Path.Combine(_archive, camera, fileName), data);
        }

        /// <summary>
        /// Hands back the same padding for every frame, whatever the sequence, size or time.
        /// </summary>
        private class ImageProcessor : IExportImageProcessor
        {
            private readonly Padding _padding;

            public ImageProcessor(bool applyOnCanvas, Padding padding)
            {
                ApplyOnCanvas = applyOnCanvas;
                _padding = padding;
            }

            public bool ApplyOnCanvas { get; }

            public Padding GetPaddingForFrame(IExportSequence sequence, int width, int height, DateTime time) => _padding;
        }

        // A renderer that fails as it is created, or that fails on the last frame instead of reporting its time.
        private class FailingRenderer : IExportRenderFacadeFactory, IExportRenderFacade
        {
            private readonly bool _atLastFrame;

            public FailingRenderer(bool atLastFrame) => _atLastFrame = atLastFrame;

            public event EventHandler<RenderFacadeStatus> StatusChanged;

            public Action<long> FrameTimeChanged { private get; set; }

            public IExportRenderFacade Create(IExportSettings settings)
            {
                // Raised inside Create, so it only reaches handlers that subscribed before Create
                // was called.
                if (!_atLastFrame) StatusChanged?.Invoke(this, RenderFacadeStatus.Error);
                return this;
            }

            public void OnNewMediaFrame(IExportMediaFrame frame)
            {
                // Other frames report their time as the stubs/ renderer does, so the export runs
                // normally up to the closing frame.
                if (frame.LastFrame) StatusChanged?.Invoke(this, RenderFacadeStatus.Error);
                else FrameTimeChanged?.Invoke(frame.TimeStamp);
            }

            /// <summary>
            /// Stopping and disposing do nothing here; this one object serves as both the factory
            /// and the renderer.
            /// </summary>
            public void SoftStop()
            {
            }

            public void Stop()
            {
            }

            public void Dispose()
            {
            }
        }

        // A camera that finds any timestamp but never hands on a requested frame stream.
        private class SilentCamera : IExportCameraGridObjectFactory, IExportCameraGridObject
        {
            public event EventHandler<ExportCameraStatus> StatusChanged { add { } remove { } }

            public Task<IExportCameraGridObject> CreateAsync(IExportSettings settings, IExportSequence sequence) => Task.FromResult<IExportCameraGridObject>(this);

            /// <summary>
            /// Any timestamp is found: the answer is an empty pseudo frame at that very time.
            /// </summary>
            public IExportMediaFrame RequestArchiveFrame(ExportGotoMode mode, long timestamp) => CreatePseudoFrame(timestamp);

            public IExportMediaFrame CreatePseudoFrame(long timestamp) => new ArchiveMediaFrame(timestamp, Array.Empty<byte>()) { LastFrame = true };

            /// <summary>
            /// Never calls the callback, not even with the closing pseudo frame that the interface
            /// describes.
            /// </summary>
            public void RequestUndecodedCameraArchiveFrames(Action<IExportMediaFrame> callback, int maxFrames, long startTime, long stopTime, bool includePartialFrames, bool includeAudio)
            {
            }

            public void Stop()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
