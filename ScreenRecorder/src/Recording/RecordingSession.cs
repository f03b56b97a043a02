/*
 * One screen recording, driven by the main window. Frames are captured at a fixed rate and written
 * to an FFmpegFrameSink as segment_N.mp4 parts in a work folder beside the videos; when the sink's
 * FFmpeg dies, recording goes on in a new part. The camera, when named, is composited into each
 * frame and its timing reported beside the recording when the capture stops; system audio, when
 * asked for, is recorded alongside and added at the end. StopAsync merges the parts into the final
 * file and removes the work folder; when any step fails the parts stay there for recovery and the
 * error reaches the caller. A recording that never started leaves no work folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using ScreenRecorder.Capture;

namespace ScreenRecorder.Recording;

public sealed class RecordingSession : IAsyncDisposable
{
    private readonly Func<(VideoFrame Frame, CaptureDisplay Display)> _captureScreen;
    private readonly string? _microphoneDeviceName;
    private readonly string? _cameraDeviceName;
    private readonly bool _systemAudio;
    private readonly int _framesPerSecond;
    private readonly List<string> _segments = [];
    private readonly Stopwatch _clock = new();
    private readonly CancellationTokenSource _stop = new();
    private FFmpegFrameSink? _sink;
    private volatile bool _sinkDied;
    private string? _encoder;
    private CameraFrameReader? _camera;
    private CameraSyncDiagnostics? _cameraDiagnostics;
    private SystemAudioRecorder? _systemAudioRecorder;
    private Task _loop = Task.CompletedTask;

    public RecordingSession(Func<(VideoFrame Frame, CaptureDisplay Display)> captureScreen, string videoFolder,
        string? microphoneDeviceName, string? cameraDeviceName, bool systemAudio, int framesPerSecond = 30)
    {
        _captureScreen = captureScreen;
        _microphoneDeviceName = microphoneDeviceName;
        _cameraDeviceName = cameraDeviceName;
        _systemAudio = systemAudio;
        _framesPerSecond = framesPerSecond;
        var name = "ScreenRecorder_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        OutputPath = Path.Combine(videoFolder, name + ".mp4");
        for (var copy = 2; File.Exists(OutputPath); copy++) OutputPath = Path.Combine(videoFolder, $"{name}_{copy}.mp4");
        WorkFolder = Path.Combine(videoFolder, Path.GetFileNameWithoutExtension(OutputPath) + ".parts");
    }

    public string OutputPath { get; }
    public string WorkFolder { get; }
    public TimeSpan Elapsed => _clock.Elapsed;

    public async Task StartAsync()
    {
        Directory.CreateDirectory(WorkFolder);
        try
        {
            var (first, display) = _captureScreen();
            await StartSegmentAsync(first.Width, first.Height);
            if (_cameraDeviceName is not null)
            {
                _camera = new CameraFrameReader(_cameraDeviceName, display);
                _cameraDiagnostics = new CameraSyncDiagnostics(OutputPath);
            }
            if (_systemAudio) _systemAudioRecorder = new SystemAudioRecorder(Path.Combine(WorkFolder, "system-audio.wav"));
            _clock.Start();
            _loop = Task.Run(() => CaptureLoopAsync(first.Width, first.Height, _stop.Token));
        }
        catch
        {
            // A recording that never started leaves no work folder behind.
            await DisposeAsync();
            Directory.Delete(WorkFolder, recursive: true);
            throw;
        }
    }

    public async Task<string> StopAsync()
    {
        await StopCaptureAsync();
        var merged = _systemAudioRecorder is null ? OutputPath : Path.Combine(WorkFolder, "merged.mp4");
        await RecordingSegmentMerger.MergeAsync(_segments, merged);
        if (_systemAudioRecorder is not null)
            await FFmpegAudioMuxService.AddSystemAudioAsync(merged, OutputPath, Path.Combine(WorkFolder, "system-audio.wav"),
                hasMicrophone: _microphoneDeviceName is not null);
        Directory.Delete(WorkFolder, recursive: true);
        return OutputPath;
    }

    public async ValueTask DisposeAsync()
    {
        try { await StopCaptureAsync(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        _stop.Dispose();
    }

    private async Task StopCaptureAsync()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try
        {
            await _loop;
            _clock.Stop();
            if (_sink is not null)
            {
                try { await _sink.CompleteAsync(); }
                catch (Exception ex) when (_sinkDied && ex is IOException or InvalidOperationException) { }
            }
        }
        finally
        {
            if (_sink is not null) await DisposeQuietlyAsync(_sink);
            if (_camera is not null) await _camera.DisposeAsync();
            if (_systemAudioRecorder is not null)
            {
                await _systemAudioRecorder.StopAsync();
                _systemAudioRecorder.Dispose();
            }
        }
    }

    private async Task StartSegmentAsync(int width, int height)
    {
        if (_sink is not null) await DisposeQuietlyAsync(_sink);
        var path = Path.Combine(WorkFolder, $"segment_{_segments.Count + 1}.mp4");
        _sinkDied = false;
        _sink = new FFmpegFrameSink();
        _sink.UnexpectedExit += () => _sinkDied = true;
        // The encoder found for the first part is kept, so a new part starts without probing again.
        await _sink.StartAsync(width, height, _framesPerSecond, path, _microphoneDeviceName, CancellationToken.None, _encoder);
        _encoder = _sink.EncoderName;
        _segments.Add(path);
    }

    private async Task CaptureLoopAsync(int width, int height, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / _framesPerSecond));
        while (await NextTickAsync(timer, token))
        {
            VideoFrame frame;
            CaptureDisplay display;
            // A frame the screen refuses (the secure desktop or the lock screen shows) is skipped.
            try { (frame, display) = _captureScreen(); }
            catch (Win32Exception) { continue; }
            // A display whose size changed mid-recording no longer fits the part's raw frame size.
            if (frame.Width != width || frame.Height != height) continue;
            if (_camera is not null)
            {
                var camera = _camera.Latest;
                if (camera is not null) CameraFrameCompositor.Composite(frame, display, camera);
                _cameraDiagnostics!.Observe(camera);
            }
            if (_sinkDied) await StartSegmentAsync(width, height);
            try { await _sink!.WriteFrameAsync(frame); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // The sink's FFmpeg died between frames; this frame goes to a new part.
                await StartSegmentAsync(width, height);
                await _sink!.WriteFrameAsync(frame);
            }
        }
        // Saved as the capture stops, before the parts are finished and merged, so the report's
        // duration is the recording's own.
        _cameraDiagnostics?.Save();
    }

    private static async Task<bool> NextTickAsync(PeriodicTimer timer, CancellationToken token)
    {
        try { return await timer.WaitForNextTickAsync(token); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// A sink whose FFmpeg died fails to complete, or to flush its pipe; its part is kept as it is.
    /// </summary>
    private static async Task DisposeQuietlyAsync(FFmpegFrameSink sink)
    {
        try { await sink.DisposeAsync(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
    }
}
