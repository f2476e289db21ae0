/*
 * Exports recorded camera footage for a list of sequences into one output file, either by encoding
 * through a render facade or, for file names ending in "mxg", by writing raw frame payloads to a
 * stream. StartAsync drives the run. On the encoding path a first pass reads every sequence's
 * frames to collect video and audio definitions and the largest padding asked for by canvas image
 * processors. SetEncodingResolution then writes the output size into the shared settings, and a
 * second pass feeds the frames to the facade. Frames arrive through callbacks from a camera grid
 * object, and the callback that sees a last frame sets an AutoResetEvent that the awaiting loop is
 * blocked on. A one-shot timer restarted on every frame, and SetExportStatus cancelling a shared
 * token source on error or cancel, are what end a stalled or aborted run, after which Cleanup
 * releases every resource.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Export.Extensions;
using Lanratra.Media.Contract.DataClasses;
using Lanratra.Media.Contract.Enums;
using Lanratra.Media.Contract.Exception;
using Lanratra.Media.Contract.Interfaces;
using Lanratra.Shared.Utils;
using ExportStatus = Lanratra.Export.Contract.Enums.ExportStatus;

namespace Lanratra.Export.Avi
{
    /// <summary>
    /// One instance serves one StartAsync run: Cleanup at its end disposes the timer and token
    /// source that the run sets up and sets them to null.
    /// </summary>
    public class AviExportHandler : IExportHandler, IDisposable
    {
        #region const

        private static readonly ILog Log = LogManager.GetLogger(typeof(AviExportHandler));

        #endregion

        #region private vars

        private readonly IExportRenderFacadeFactory _exportRenderFacadeFactory;
        private readonly IExportCameraGridObjectFactory _exportCameraGridObjectFactory;
        private readonly IMediaFrameParser _mediaFrameParser;
        private readonly IExportSettings _settings;
        private readonly IExportEventAgent _eventAgent;

        /// <summary>
        /// Created in StartAsync and cancelled by SetExportStatus on Error or Cancelled. The loops
        /// check it after each sequence, the frame callbacks check it per frame, and its token ends
        /// the frame-request wait.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Created only on the encoding path in EncodeFramesAsync, so it stays null for mxg exports
        /// and Cleanup checks it first.
        /// </summary>
        private IExportRenderFacade _renderFacade;
        /// <summary>
        /// Opened by the first WriteMxPegFrame call with FileMode.Create, so an existing file of
        /// that name is overwritten.
        /// </summary>
        private FileStream _fileStream;
        private int _framesForAnalyzerReceived;
        /// <summary>
        /// Frames flagged LastFrame are not counted here; a count of zero turns the end of
        /// StartAsync into an Error instead of Finished.
        /// </summary>
        private int _framesForEncodingReceived;
        /// <summary>
        /// Progress is _totalExportedDuration + _timeStampCurrentPosition - _timeStampCurrentStart;
        /// e.g. one finished sequence of 10000, a second starting at 50000 and a frame at 53000
        /// give 10000 + 53000 - 50000 = 13000.
        /// </summary>
        private long _timeStampCurrentStart;
        /// <summary>
        /// Last frame time reported by the render facade through FrameTimeChanged; WriteAviFrame
        /// polls it until it matches the last written frame.
        /// </summary>
        private long _timeStampCurrent;
        private long _timeStampCurrentPosition;
        private long _totalExportedDuration;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Starts unsignalled, so each wait blocks until a last-frame callback sets it; each signal
        /// releases exactly one wait.
        /// </summary>
        private readonly AutoResetEvent _waitForResponseOnFrameRequest = new AutoResetEvent(false);
        /// <summary>
        /// One-shot (AutoReset false) with RequestTimeout as its interval. Every frame restarts it,
        /// so it only fires when no frame arrives for that long, and firing reports an Error.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer();
        private bool _isCanceled;
        /// <summary>
        /// Per-side maximum over all canvas image processors and all analyzed frames; added to
        /// every stream's padding and to the output size.
        /// </summary>
        private Padding _maxPaddingFromAnalyzer = new Padding();

        #endregion

        public AviExportHandler(
            IExportRenderFacadeFactory exportRenderFacadeFactory,
            IExportCameraGridObjectFactory exportCameraGridObjectFactory,
            IMediaFrameParser mediaFrameParser,
            IExportSettings settings,
            IExportEventAgent eventAgent)
        {
            _exportRenderFacadeFactory = exportRenderFacadeFactory ?? throw new ArgumentNullException(nameof(exportRenderFacadeFactory));
            _exportCameraGridObjectFactory = exportCameraGridObjectFactory ?? throw new ArgumentNullException(nameof(exportCameraGridObjectFactory));
            _mediaFrameParser = mediaFrameParser ?? throw new ArgumentNullException(nameof(mediaFrameParser));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _eventAgent = eventAgent ?? throw new ArgumentNullException(nameof(eventAgent));
        }

        /// <summary>
        /// Five minutes and ten seconds by default. It is read only when StartAsync configures the
        /// timer, so changes after that have no effect.
        /// </summary>
        public TimeSpan RequestTimeout { get; set; } = new TimeSpan(0, 0, 5, 10);

        public async Task StartAsync()
        {
            try
            {
                // Progress fields are computed with everything still at zero here.
                SetExportStatus(new ExportSummary(ExportStatus.Running));
                _stopwatch.Start();
                // The timer is configured but not started; the first RestartTimer call, on the
                // first frame request, starts it.
                _timer.Elapsed += OnTimerElapsed;
                _timer.Interval = RequestTimeout.TotalMilliseconds;
                _timer.AutoReset = false;

                // Must exist before any frame request, since callbacks and waits read it.
                _cancellationTokenSource = new CancellationTokenSource();

                // The mxg path skips analysis and resolution setup and writes frames without a
                // render facade.
                if (!IsMxExport(_settings))
                {
                    // A false result means cancellation was requested. The SetExportStatus call
                    // that cancelled has already reported Error or Cancelled, so only a log line
                    // follows.
                    if (!await AnalyzeFramesAsync().ConfigureAwait(false))
                    {
                        Log.Error("Analyzing failed!");
                        return;
                    }

                    // Must follow analysis, whose definitions and padding it reads, and precede
                    // EncodeFramesAsync, which creates the facade from the adjusted settings.
                    SetEncodingResolution();

                    if (!await EncodeFramesAsync().ConfigureAwait(false))
                    {
                        Log.Error("Encoding failed!");
                        return;
                    }

                    // SoftStop ends rendering after the last sequence; Cleanup later still calls
                    // Stop and Dispose on the same facade.
                    _renderFacade.SoftStop();
                }
                else
                {
                    bool isMxpEncodingOk = await EncodeMxgExportFramesAsync().ConfigureAwait(false);
                    if (!isMxpEncodingOk)
                    {
                        return;
                    }
                }

                // Reported before the stopwatch stops, so the Runtime in this summary is taken
                // while it is still running.
                SetExportStatus(_framesForEncodingReceived <= 0
                    ? new ExportSummary(ExportStatus.Error, new ExportException("No video data available for given time range"))
                    : new ExportSummary(ExportStatus.Finished) {ExportedFrames = _framesForEncodingReceived});

                _stopwatch.Stop();
            }
            catch (Exception e)
            {
                // Reporting Error here also cancels the token source inside SetExportStatus.
                SetExportStatus(new ExportSummary(ExportStatus.Error, new ExportException(e)));
            }
            finally
            {
                // Runs on every exit, including the early returns after failed analysis or
                // encoding.
                Cleanup();
            }
        }

        private bool IsMxExport(IExportSettings settings)
        {
            // Case-insensitive match on the last three characters only, so a name needs no dot
            // before "mxg" to take this path.
            return settings.ExportFileName.EndsWith("mxg", true, null);
        }

        /// <summary>
        /// First pass: fills in each sequence's definitions and _maxPaddingFromAnalyzer without
        /// writing any output.
        /// </summary>
        private async Task<bool> AnalyzeFramesAsync()
        {
            _framesForAnalyzerReceived = 0;

            foreach (var exportSequence in _settings.ExportSequences)
            {
                Log.Debug("Analyzing sequence: " +
                          exportSequence.Camera?.CameraName +
                          " from " +
                          exportSequence.StartTime.LongToDateTime().ToString("hh:mm:ss.fff") +
                          " to " +
                          exportSequence.StopTime.LongToDateTime().ToString("hh: mm:ss.fff")
                );

                // Each sequence gets its own camera grid object, stopped and then disposed by the
                // using block before the next one is created.
                using (var cameraGridObject = await CreateCameraGridObjectAsync(exportSequence).ConfigureAwait(false))
                {
                    // May move the start and stop times to recorded frames before the range is
                    // requested, and throws if nothing recorded overlaps the range.
                    CorrectTimeStamps(cameraGridObject, exportSequence);

                    // Equal start and stop times mean a still image: one frame is fetched directly
                    // instead of a range.
                    var isSingleFrameSequence = exportSequence.StartTime == exportSequence.StopTime;
                    if (isSingleFrameSequence)
                    {
                        await AnalyzeSingleFrameAsync(cameraGridObject, exportSequence).ConfigureAwait(false);
                    }
                    else
                    {
                        // Partial frames are always left out while analyzing, whatever OnlyIFrames
                        // says.
                        await RequestFramesAsync(cameraGridObject, frame => ReceiveFrameForAnalyzerCallback(exportSequence, frame),
                            exportSequence.StartTime, exportSequence.StopTime, false, _settings.IncludeAudio).ConfigureAwait(false);
                    }

                    // Reached when no valid video frame set a definition, e.g. when every frame in
                    // the range failed header parsing; the single-frame fetch gives it another
                    // chance.
                    if (exportSequence.VideoDefinition == null)
                    {
                        Log.Error("No video definition set on sequence. Analyzing sequence as single frame.. (Sequence = " +
                                  exportSequence.Camera?.CameraName +
                                  " from " +
                                  exportSequence.StartTime.LongToDateTime().ToString("hh:mm:ss.fff") +
                                  " to " +
                                  exportSequence.StopTime.LongToDateTime().ToString("hh: mm:ss.fff") + ")"
                        );
                        await AnalyzeSingleFrameAsync(cameraGridObject, exportSequence).ConfigureAwait(false);
                    }

                    StopCameraGridObject(cameraGridObject);
                }

                // Cancellation is only seen after a whole sequence, once its wait has returned.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Feeds the frame found with CloseBefore at the start time, then a pseudo frame one tick
        /// later. The wait returns once a frame flagged LastFrame has set the event, or on
        /// cancellation.
        /// </summary>
        private async Task AnalyzeSingleFrameAsync(IExportCameraGridObject cameraGridObject, IExportSequence exportSequence)
        {
            var frame = cameraGridObject.RequestArchiveFrame(ExportGotoMode.CloseBefore, exportSequence.StartTime);
            ReceiveFrameForAnalyzerCallback(exportSequence, frame);
            ReceiveFrameForAnalyzerCallback(exportSequence, cameraGridObject.CreatePseudoFrame(frame.TimeStamp + 1));
            await WaitForResponseOnFrameRequestAsync().ConfigureAwait(false);
        }

        private async Task<bool> EncodeFramesAsync()
        {
            _framesForEncodingReceived = 0;
            // Unsubscribed in Cleanup, but only when a facade was created.
            _exportRenderFacadeFactory.StatusChanged += OnRenderFacadeStatusChanged;
            _renderFacade = _exportRenderFacadeFactory.Create(_settings);
            // Lets WriteAviFrame find out when the facade has rendered up to a given timestamp.
            _renderFacade.FrameTimeChanged = FrameTimeChanged;

            foreach (var exportSequence in _settings.ExportSequences)
            {
                _timeStampCurrentStart = exportSequence.StartTime;
                // Reset to -1 so the previous sequence's reported time cannot match this
                // sequence's last frame.
                _timeStampCurrent = -1;
                using (var cameraGridObject = await CreateCameraGridObjectAsync(exportSequence).ConfigureAwait(false))
                {
                    var isSingleFrameSequence = exportSequence.StartTime == exportSequence.StopTime;
                    if (isSingleFrameSequence)
                    {
                        var frame = cameraGridObject.RequestArchiveFrame(ExportGotoMode.CloseBefore, exportSequence.StartTime);

                        var lastFrameTimeStamp = frame.TimeStamp;
                        ReceiveFramesForEncodingCallback(exportSequence, WriteAviFrame, frame);

                        // For a still image as the last sequence, a clone stamped at start +
                        // duration holds the image for its full length; e.g. start 1000 and
                        // duration 5000 give a clone at 6000 and a pseudo frame at 6001.
                        var isLastSequenceAndSingleFrameSequence = exportSequence.Equals(_settings.ExportSequences.Last()) && exportSequence.StartTime == exportSequence.StopTime;
                        if (isLastSequenceAndSingleFrameSequence)
                        {
                            var frameClone = cameraGridObject.RequestArchiveFrame(ExportGotoMode.CloseBefore, exportSequence.StartTime);
                            frameClone.TimeStamp = exportSequence.StartTime + exportSequence.Duration;
                            lastFrameTimeStamp = frameClone.TimeStamp;
                            ReceiveFramesForEncodingCallback(exportSequence, WriteAviFrame, frameClone);
                        }

                        // The pseudo frame follows the last real frame by one tick.
                        ReceiveFramesForEncodingCallback(exportSequence, WriteAviFrame, cameraGridObject.CreatePseudoFrame(lastFrameTimeStamp + 1));
                        await WaitForResponseOnFrameRequestAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        // Partial frames are passed on unless only I-frames were asked for.
                        await RequestFramesAsync(cameraGridObject, frame => ReceiveFramesForEncodingCallback(exportSequence, WriteAviFrame, frame),
                            exportSequence.StartTime, exportSequence.StopTime, !_settings.OnlyIFrames, _settings.IncludeAudio).ConfigureAwait(false);
                    }

                    _eventAgent.AnnounceExport(new ExportEvent(exportSequence.Camera, exportSequence.StartTime.LongToDateTime(),
                        exportSequence.StopTime.LongToDateTime(), _settings.ExportFileName));

                    StopCameraGridObject(cameraGridObject);
                }

                // Adds the finished sequence to the running total used in progress.
                _totalExportedDuration += exportSequence.Duration;

                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    return false;
                }
            }

            return true;
        }

        private void FrameTimeChanged(long timestamp)
        {
            _timeStampCurrent = timestamp;
        }

        /// <summary>
        /// Writes raw frames with no analysis, padding or scaling; shares the callbacks and
        /// progress fields with the encoding path.
        /// </summary>
        private async Task<bool> EncodeMxgExportFramesAsync()
        {
            _framesForEncodingReceived = 0;

            foreach (var exportSequence in _settings.ExportSequences)
            {
                // _timeStampCurrent is not reset here, since WriteMxPegFrame never polls it.
                _timeStampCurrentStart = exportSequence.StartTime;
                using (var cameraGridObject = await CreateCameraGridObjectAsync(exportSequence).ConfigureAwait(false))
                {
                    await RequestFramesAsync(cameraGridObject, frame =>
                                ReceiveFramesForEncodingCallback(exportSequence, WriteMxPegFrame, frame),
                            exportSequence.StartTime, exportSequence.StopTime, !_settings.OnlyIFrames, _settings.IncludeAudio)
                        .ConfigureAwait(false);

                    StopCameraGridObject(cameraGridObject);
                }

                _totalExportedDuration += exportSequence.Duration;

                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stop followed by Start gives the countdown its full interval again. Both calls do
        /// nothing once Cleanup has set the timer to null.
        /// </summary>
        private void RestartTimer()
        {
            _timer?.Stop();
            _timer?.Start();
        }

        private void StopTimer()
        {
            _timer?.Stop();
        }

        /// <summary>
        /// Runs on a timer thread. The Error status cancels the token, which ends the current wait
        /// and the sequence loop.
        /// </summary>
        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs args)
        {
            SetExportStatus(new ExportSummary(ExportStatus.Error, new ExportException("Timeout while processing frames -> Cancel export")));
        }

        /// <summary>
        /// Receives every summary built by SetExportStatus, including the per-frame Running
        /// updates.
        /// </summary>
        public Action<IExportSummary> StatusChanged { private get; set; }

        /// <summary>
        /// The Cancelled status cancels the token source, so the current wait ends and no further
        /// sequence starts.
        /// </summary>
        public void Cancel()
        {
            _isCanceled = true;
            SetExportStatus(new ExportSummary(ExportStatus.Cancelled));
        }

        public bool IsCanceled() => _isCanceled;

        /// <summary>
        /// Calling it more than once is harmless, because Cleanup sets each field to null after
        /// releasing it.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }

        private void Cleanup()
        {
            if (_renderFacade != null)
            {
                _exportRenderFacadeFactory.StatusChanged -= OnRenderFacadeStatusChanged;
                _renderFacade.Stop();
                _renderFacade.Dispose();
                _renderFacade = null;
            }

            if (_timer != null)
            {
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            if (_fileStream != null)
            {
                _fileStream.Dispose();
                _fileStream = null;
            }

            Log.Info("AviExportHandler cleaned up!");
        }

        /// <summary>
        /// Subscribes the error handler, which StopCameraGridObject removes again.
        /// </summary>
        protected virtual async Task<IExportCameraGridObject> CreateCameraGridObjectAsync(IExportSequence exportSequence)
        {
            Log.Info("Waiting for camera start...");
            var cameraGridObject = await _exportCameraGridObjectFactory.CreateAsync(_settings, exportSequence);
            cameraGridObject.StatusChanged += OnCameraGridObjectStatusChanged;
            return cameraGridObject;
        }

        /// <summary>
        /// Statuses other than Error are ignored.
        /// </summary>
        private void OnCameraGridObjectStatusChanged(object sender, ExportCameraStatus status)
        {
            if (status == ExportCameraStatus.Error)
            {
                SetExportStatus(new ExportSummary(ExportStatus.Error, new ExportException($"CameraGridObject_ErrorEvent! Error: {status}")));
            }
        }

        private void StopCameraGridObject(IExportCameraGridObject cameraGridObject)
        {
            cameraGridObject.StatusChanged -= OnCameraGridObjectStatusChanged;
            cameraGridObject.Stop();
        }

        /// <summary>
        /// Any status other than Ok aborts the export as an encoding error.
        /// </summary>
        private void OnRenderFacadeStatusChanged(object sender, RenderFacadeStatus status)
        {
            if (status != RenderFacadeStatus.Ok)
            {
                SetExportStatus(new ExportSummary(ExportStatus.Error, new ExportException("Error Coding Video!")));
            }
        }

        /// <summary>
        /// Restarts the timer first, so the timeout also covers the wait for the first frame. The
        /// call returns only after a last-frame callback or cancellation releases the event.
        /// </summary>
        private async Task RequestFramesAsync(IExportCameraGridObject cameraGridObject, Action<IExportMediaFrame> callback, long startTime, long stopTime, bool includePartialFrames, bool includeAudio)
        {
            RestartTimer();

            cameraGridObject.RequestUndecodedCameraArchiveFrames(callback, -1, startTime, stopTime, includePartialFrames, includeAudio);

            await WaitForResponseOnFrameRequestAsync().ConfigureAwait(false);
        }

        private async Task WaitForResponseOnFrameRequestAsync()
        {
            await _waitForResponseOnFrameRequest.WaitOneAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Any exception becomes an Error status, so the grid object's calling thread never sees
        /// it.
        /// </summary>
        private void ReceiveFrameForAnalyzerCallback(IExportSequence exportSequence, IExportMediaFrame frame)
        {
            try
            {
                RestartTimer();

                // Invalid frames still restart the timer but add nothing to counts, padding or
                // definitions.
                if (!IsValidFrame(ref frame) || _cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                _framesForAnalyzerReceived++;
                Log.Debug($"Received frame {_framesForAnalyzerReceived} of type {frame.FrameType} for analyzing step!");

                // Keeps the larger value per side; e.g. paddings (left 10, top 0) and (left 4, top
                // 20) give left 10, top 20.
                foreach (var imageProcessor in _settings.ImageProcessors.Where(i => i.ApplyOnCanvas))
                {
                    var paddingFromIp = imageProcessor.GetPaddingForFrame(exportSequence, frame.Width, frame.Height, frame.TimeStamp.LongToDateTime());
                    _maxPaddingFromAnalyzer.Left = paddingFromIp.Left > _maxPaddingFromAnalyzer.Left ? paddingFromIp.Left : _maxPaddingFromAnalyzer.Left;
                    _maxPaddingFromAnalyzer.Right = paddingFromIp.Right > _maxPaddingFromAnalyzer.Right ? paddingFromIp.Right : _maxPaddingFromAnalyzer.Right;
                    _maxPaddingFromAnalyzer.Top = paddingFromIp.Top > _maxPaddingFromAnalyzer.Top ? paddingFromIp.Top : _maxPaddingFromAnalyzer.Top;
                    _maxPaddingFromAnalyzer.Bottom = paddingFromIp.Bottom > _maxPaddingFromAnalyzer.Bottom ? paddingFromIp.Bottom : _maxPaddingFromAnalyzer.Bottom;
                }

                if (frame.IsVideoFrame)
                {
                    SetVideoDefinition(exportSequence, frame);
                    frame.SequenceId = exportSequence.SequenceId;
                }

                if (frame.FrameType == ExportFrameType.Audio)
                {
                    SetAudioDefinition(exportSequence, frame);
                }

                // Only a last frame releases the loop waiting in RequestFramesAsync or
                // AnalyzeSingleFrameAsync.
                if (frame.LastFrame)
                {
                    frame.LastFrame = true;
                    _waitForResponseOnFrameRequest.Set();
                }
            }
            catch (Exception exc)
            {
                SetExportStatus(new ExportSummary(ExportStatus.Error, new ExportException(exc)));
            }
        }

        /// <summary>
        /// Runs for every audio frame, so the values from the last audio frame analyzed are kept.
        /// The buffer size is the frame's byte count narrowed to short.
        /// </summary>
        private void SetAudioDefinition(IExportSequence exportSequence, IExportMediaFrame frame)
        {
            var audioDef = exportSequence.AudioDefinition;
            audioDef.AudioCodec = frame.MediaCodec;
            audioDef.Bitrate = frame.AudioBitrate;
            audioDef.IsArchiveAudio = true;
            audioDef.AudioSourceFilterBufferSize = (short) frame.MediaFrameDataArraySegment.Count;
            exportSequence.AudioDefinition = audioDef;
        }

        /// <summary>
        /// The first valid video frame fixes both the settings-wide and the per-sequence
        /// definition, because a definition is only written while missing or its width is 0. Bad
        /// dimensions or an undefined codec are logged but still stored.
        /// </summary>
        private void SetVideoDefinition(IExportSequence exportSequence, IExportMediaFrame frame)
        {
            var sampleWidth = (short)frame.Width;
            var sampleHeight = (short)frame.Height;
            var codec = frame.MediaCodec;

            if (sampleHeight <= 0 || sampleWidth <= 0 || codec == Codec.Undefined)
            {
                Log.Error("Error analyzing frame information");
            }

            if (_settings.VideoDefinition == null || _settings.VideoDefinition.SampleWidth == 0)
            {
                _settings.VideoDefinition = new VideoDefinition {SampleWidth = sampleWidth, SampleHeight = sampleHeight, VideoCodec = codec};
            }

            var sequenceVideoDefinition = exportSequence.VideoDefinition;
            if (sequenceVideoDefinition == null || sequenceVideoDefinition.SampleWidth == 0)
            {
                if (sequenceVideoDefinition == null)
                {
                    sequenceVideoDefinition = new VideoDefinition();
                }

                sequenceVideoDefinition.SampleWidth = sampleWidth;
                sequenceVideoDefinition.SampleHeight = sampleHeight;
                sequenceVideoDefinition.VideoCodec = codec;
                // A fresh padding that SetResolutionToHighest later adds to.
                sequenceVideoDefinition.Padding = new Padding();

                exportSequence.VideoDefinition = sequenceVideoDefinition;
            }
        }

        private void ReceiveFramesForEncodingCallback(IExportSequence exportCameraSettings, Action<IExportSequence, IExportMediaFrame> writeFrameAction, IExportMediaFrame frame)
        {
            try
            {
                RestartTimer();

                if (!IsValidFrame(ref frame) || _cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // The closing frame is written but not counted.
                if (!frame.LastFrame)
                {
                    _framesForEncodingReceived++;
                }

                var isTimeRangeSequence = exportCameraSettings.StartTime != exportCameraSettings.StopTime;
                // For a still image the position jumps to the end of its duration; e.g. start
                // 1000, duration 5000 and frame 1000 give position 6000, which counts as 5000 of
                // progress.
                _timeStampCurrentPosition = isTimeRangeSequence ? frame.TimeStamp : frame.TimeStamp + exportCameraSettings.Duration;

                frame.SequenceId = exportCameraSettings.SequenceId;
                Log.Debug($"Received frame {_framesForEncodingReceived} of type {frame.FrameType} for encoding...(-->{frame.TimeStamp}, CameraId:{exportCameraSettings.Camera.CameraId})");
                SetExportStatus(new ExportSummary(ExportStatus.Running));

                // Either WriteAviFrame or WriteMxPegFrame, chosen by the path that issued the
                // request.
                writeFrameAction.Invoke(exportCameraSettings, frame);
            }
            catch (Exception exc)
            {
                SetExportStatus(new ExportSummary(ExportStatus.Error, new ExportException(exc)));
            }
        }

        /// <summary>
        /// Writes the payload bytes to the output file as they arrive, without any container or
        /// header.
        /// </summary>
        private void WriteMxPegFrame(IExportSequence cameraSettings, IExportMediaFrame frame)
        {
            if (_fileStream == null)
            {
                _fileStream = new FileStream(_settings.ExportFileName, FileMode.Create);
            }

            // Only PEG or H264 payloads with a backing array are written; other frames, such as
            // audio, are skipped but still counted and still end the sequence.
            if (frame.MediaFrameDataArraySegment.Array != null && (frame.MediaCodec == Codec.PEG || frame.MediaCodec == Codec.H264))
            {
                _fileStream.Write(frame.MediaFrameDataArraySegment.Array, frame.MediaFrameDataArraySegment.Offset, frame.MediaFrameDataArraySegment.Count);
            }

            if (frame.LastFrame)
            {
                // Records the stop time of the last frame actually delivered.
                cameraSettings.StopTime = frame.TimeStamp;
                _waitForResponseOnFrameRequest.Set();
                StopTimer();
                // The stream stays open across sequences and is flushed and closed only after the
                // last one.
                if (_settings.ExportSequences.Last().Equals(cameraSettings))
                {
                    _fileStream.Flush();
                    _fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Passes the frame to the facade. On a last frame, polls every 100 ms until the facade
        /// reports that timestamp, so the next sequence starts only once rendering has caught up.
        /// </summary>
        private void WriteAviFrame(IExportSequence cameraSettings, IExportMediaFrame frame)
        {
            _renderFacade.OnNewMediaFrame(frame);

            if (frame.LastFrame)
            {
                // The loop also stops when the token source is null, because null == false is
                // false.
                while (_timeStampCurrent != frame.TimeStamp && _cancellationTokenSource?.IsCancellationRequested == false)
                {
                    Thread.Sleep(100);
                }
                cameraSettings.StopTime = frame.TimeStamp;
                _waitForResponseOnFrameRequest.Set();
                StopTimer();
            }
        }

        /// <summary>
        /// The parser receives the frame by ref, so the caller's variable then holds whatever frame
        /// it leaves there.
        /// </summary>
        private bool IsValidFrame(ref IExportMediaFrame frame)
        {
            if (!_mediaFrameParser.ParseMediaFrameHeader(ref frame))
            {
                Log.Warn("Parsing frame returned false, cancel analyzing for this frame");
                return false;
            }

            return true;
        }

        /// <summary>
        /// H264 gets a fixed width, PEG keeps the source size, and any other encoder gets the
        /// largest combined size.
        /// </summary>
        private void SetEncodingResolution()
        {
            if (_settings.Encoder == AviEncoder.H264)
            {
                Log.Info("Export with DV Encode is always scaled to 720p!");
                SetResolutionTo720P();
            }
            else if (_settings.Encoder != AviEncoder.PEG)
            {
                SetResolutionToHighest();
            }
        }

        /// <summary>
        /// Takes the largest width and the largest height separately, possibly from different
        /// streams, then pads each stream to that box's aspect ratio.
        /// </summary>
        private void SetResolutionToHighest()
        {
            var streamIndex = 0;
            var sequencesWithVideoDefinitions = _settings.ExportSequences.Where(es => es.VideoDefinition != null).ToList();
            var sequencesWithoutVideoDefinitions = _settings.ExportSequences.Except(sequencesWithVideoDefinitions);
            if (sequencesWithoutVideoDefinitions.Any())
            {
                Log.Error("There is no video definition for sequence(s): " + string.Join(", ", sequencesWithoutVideoDefinitions.Select(es => es.Camera?.CameraName +
                                                                                                                     " from " +
                                                                                                                     es.StartTime.LongToDateTime().ToString("hh:mm:ss.fff") +
                                                                                                                     " to " +
                                                                                                                     es.StopTime.LongToDateTime().ToString("hh: mm:ss.fff") + ")")));
            }

            // Max throws on an empty list, so if no sequence has a definition, StartAsync reports
            // an Error.
            var largestWidth = sequencesWithVideoDefinitions.Max(a => a.VideoDefinition.SampleWidth);
            var largestHeight = sequencesWithVideoDefinitions.Max(a => a.VideoDefinition.SampleHeight);
            var aspectRatio = (double)largestWidth / largestHeight;            
            Log.Info($"Determined output Resolution: {largestWidth}x{largestHeight}");

            foreach (var exportCameraSettings in sequencesWithVideoDefinitions)
            {
                var videoDefinition = exportCameraSettings.VideoDefinition;
                var widthAspectRatio = (double)largestWidth / exportCameraSettings.VideoDefinition.SampleWidth;
                var heightAspectRatio = (double)largestHeight / exportCameraSettings.VideoDefinition.SampleHeight;
                // E.g. with a 1920x1080 box, a 1920x800 stream has height ratio 1.35 against width
                // ratio 1, so its height becomes 1080 and top and bottom each get 140.
                if (heightAspectRatio > widthAspectRatio)
                {
                    var newHeightWithAspectRatio = (int)(exportCameraSettings.VideoDefinition.SampleWidth / aspectRatio);
                    var diff = (newHeightWithAspectRatio - exportCameraSettings.VideoDefinition.SampleHeight);
                    videoDefinition.Padding.Top = diff / 2;
                    videoDefinition.Padding.Bottom = diff / 2;
                }
                else if (widthAspectRatio > heightAspectRatio)
                {
                    // E.g. a 640x480 stream in a 1920x1080 box: 480 * 1.777 gives 853, a
                    // difference of 213, so left and right each get 106.
                    var newWidthWithAspectRatio = (int)(exportCameraSettings.VideoDefinition.SampleHeight * aspectRatio);
                    var diff = (newWidthWithAspectRatio - exportCameraSettings.VideoDefinition.SampleWidth);
                    videoDefinition.Padding.Left = diff / 2;
                    videoDefinition.Padding.Right = diff / 2;
                }


                // Analyzer padding is added on top of the aspect-ratio padding on each side.
                videoDefinition.Padding.Left += _maxPaddingFromAnalyzer.Left;
                videoDefinition.Padding.Right += _maxPaddingFromAnalyzer.Right;
                videoDefinition.Padding.Top += _maxPaddingFromAnalyzer.Top;
                videoDefinition.Padding.Bottom += _maxPaddingFromAnalyzer.Bottom;

                Log.Info($"Stream {streamIndex}: {exportCameraSettings.VideoDefinition.SampleWidth}x{exportCameraSettings.VideoDefinition.SampleHeight}");
                exportCameraSettings.VideoDefinition = videoDefinition;

                streamIndex++;
            }

            // The output size is the box plus the analyzer padding on each side.
            _settings.ScaleExport = true;
            _settings.NewHeight = largestHeight + _maxPaddingFromAnalyzer.Top + _maxPaddingFromAnalyzer.Bottom;
            _settings.NewWidth = largestWidth + _maxPaddingFromAnalyzer.Left + _maxPaddingFromAnalyzer.Right;
            // A single stream with no analyzer padding needs no scaling, so the scale settings are
            // switched off and zeroed.
            if (sequencesWithVideoDefinitions.Count == 1 && largestHeight == _settings.NewHeight && largestWidth == _settings.NewWidth)
            {
                _settings.ScaleExport = false;
                _settings.NewHeight = 0;
                _settings.NewWidth = 0;
            }

            Log.Info($"Setting encoding resolution to {_settings.NewWidth}x{_settings.NewHeight}");
        }

        /// <summary>
        /// Fixes the width at 720 and keeps the aspect ratio of the settings-wide definition; e.g.
        /// 1920x1080 gives a height of (int)(720 * 0.5625) = 405.
        /// </summary>
        private void SetResolutionTo720P()
        {
            _settings.ScaleExport = true;
            _settings.NewWidth = 720;

            var width = _settings.VideoDefinition.SampleWidth;
            var height = _settings.VideoDefinition.SampleHeight;
            _settings.NewHeight = (int)(720 * ((double) height / width));
        }

        /// <summary>
        /// Called from StartAsync, frame callbacks, grid object and facade events and the timer
        /// thread. The listener is invoked before the token is cancelled.
        /// </summary>
        private void SetExportStatus(ExportSummary summary)
        {
            summary.TotalPosition = _totalExportedDuration + _timeStampCurrentPosition - _timeStampCurrentStart;
            summary.TotalDuration = _settings.ExportSequences.Sum(es => es.Duration);
            summary.Runtime = _stopwatch.Elapsed;

            StatusChanged?.Invoke(summary);

            if (summary.Status == ExportStatus.Error)
            {
                // Every Error summary built in this class carries an exception, which this line
                // reads.
                Log.Error("AviExport Status update! Exception: " + summary.Exception.Message);
                _cancellationTokenSource?.Cancel();
            }
            else if (summary.Status == ExportStatus.Cancelled)
            {
                Log.Info("AviExport Status update! Canceled!");
                _cancellationTokenSource?.Cancel();
            }
            else if (summary.Status == ExportStatus.Finished)
            {
                Log.Info("AviExport Status update! Finished!");
            }
        }

        /// <summary>
        /// Still images are skipped, since they fetch their own frame with CloseBefore.
        /// </summary>
        private void CorrectTimeStamps(IExportCameraGridObject cameraGridObject, IExportSequence exportSequence)
        {
            var isSingleFrameSequence = exportSequence.StartTime == exportSequence.StopTime;
            if (isSingleFrameSequence)
            {
                return;
            }
            
            var startTime = CheckTimestamp(cameraGridObject, exportSequence.StartTime, ExportGotoMode.CloseBefore);
            var stopTime = CheckTimestamp(cameraGridObject, exportSequence.StopTime, ExportGotoMode.CloseAfter);

            // Throws when the adjusted start lies past the requested stop or the adjusted stop
            // before the requested start; e.g. a request for 1000 to 2000 whose start resolves to
            // 2500. StartAsync turns this into an Error.
            if (startTime > exportSequence.StopTime || stopTime < exportSequence.StartTime)
            {
                throw new Exception($"DM found no recorded frame inside the requested time ranges. Maybe the recording was deleted meanwhile. GetPrevious Start: {startTime}  GetNext Stop: {stopTime}");
            }

            exportSequence.StartTime = startTime;
            exportSequence.StopTime = stopTime;
        }

        /// <summary>
        /// An ExportException falls back to the input timestamp; other exceptions propagate to the
        /// caller.
        /// </summary>
        protected virtual long CheckTimestamp(IExportCameraGridObject cameraGridObject, long timestamp, ExportGotoMode gotoMode)
        {
            IExportMediaFrame returnFrame;
            try
            {
                returnFrame = cameraGridObject.RequestArchiveFrame(gotoMode, timestamp);
            }
            catch (ExportException e)
            {
                Log.Warn($"RequestArchiveFrame failed! Using timestamp from input: {timestamp}", e);
                return timestamp;
            }

            return returnFrame.TimeStamp;
        }
    }
}
