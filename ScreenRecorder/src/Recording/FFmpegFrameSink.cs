/*
 * Streams raw BGRA screen frames into an FFmpeg process that scales them into a 1920x1080 H.264
 * file, optionally recording a DirectShow microphone in the same process. StartAsync picks an
 * encoder by probing, creates a named pipe, starts FFmpeg with that pipe as its video input, and
 * waits until FFmpeg either connects or exits. WriteFrameAsync then pushes one frame per call, and
 * CompleteAsync closes the pipe so FFmpeg can finish the file, throwing if FFmpeg exits with an
 * error. UnexpectedExit fires only when FFmpeg dies after connecting and before CompleteAsync
 * begins; DisposeAsync completes the recording and releases everything.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ScreenRecorder.Capture;

namespace ScreenRecorder.Recording;

public sealed class FFmpegFrameSink : IVideoFrameSink, IAsyncDisposable
{
    private Process? _process;
    private NamedPipeServerStream? _videoPipe;
    private Task<string>? _stderrTask;
    /// <summary>
    /// Set at the start of CompleteAsync, so the exit FFmpeg makes because the pipe was closed is
    /// not reported as unexpected.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// True only from a successful pipe connection until disposal; CompleteAsync uses it to choose
    /// between a normal finish and killing a process that never connected.
    /// </summary>
    private bool _isReady;

    public string EncoderName { get; private set; } = string.Empty;
    /// <summary>
    /// Raised from the Process.Exited callback, which runs on a thread-pool thread, so handlers
    /// must not assume they are on the caller's thread.
    /// </summary>
    public event Action? UnexpectedExit;

    // Системный звук WASAPI записывается параллельным процессом и затем точно выравнивается
    // через FFmpeg. Дополнительное опережение микрофона больше не добавляет здесь стабильных
    // сотни миллисекунд негативной задержки относительно снимка экрана.
    private const double MicrophoneLatencyCompensationSeconds = 0.000;

    public Task StartAsync(
        int sourceWidth,
        int sourceHeight,
        int framesPerSecond,
        string outputPath,
        string? microphoneDeviceName = null,
        CancellationToken cancellationToken = default)
        => StartAsync(
            sourceWidth,
            sourceHeight,
            framesPerSecond,
            outputPath,
            microphoneDeviceName,
            cancellationToken,
            preferredEncoder: null);

    /// <summary>
    /// Passing preferredEncoder skips the probe runs in SelectEncoderAsync. A second call without
    /// disposing throws, because _process stays set until DisposeAsync.
    /// </summary>
    public async Task StartAsync(
        int sourceWidth,
        int sourceHeight,
        int framesPerSecond,
        string outputPath,
        string? microphoneDeviceName,
        CancellationToken cancellationToken,
        string? preferredEncoder)
    {
        if (_process is not null) throw new InvalidOperationException("FFmpeg is already running.");

        var ffmpegPath = FindFFmpeg();
        EncoderName = preferredEncoder ?? await SelectEncoderAsync(ffmpegPath, cancellationToken);
        // The process id plus a fresh GUID keeps the pipe name unique across instances and
        // repeated recordings.
        var pipeName = "ScreenRecorder-video-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N");
        // The app is the pipe server and only writes; FFmpeg opens the pipe as a client through
        // the \\.\pipe\ path passed as its -i input, and CurrentUserOnly limits connections to the
        // same user account.
        _videoPipe = new NamedPipeServerStream(
            pipeName,
            PipeDirection.Out,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
            inBufferSize: 1024 * 1024,
            outBufferSize: 1024 * 1024);

        var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        Directory.CreateDirectory(directory);

        var info = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };

        AddArguments(info, sourceWidth, sourceHeight, framesPerSecond, outputPath,
            EncoderName, microphoneDeviceName, @"\\.\pipe\" + pipeName);
        _process = Process.Start(info)
            ?? throw new InvalidOperationException("FFmpeg could not be started.");

        // Exited is raised only when EnableRaisingEvents is set; the handler is attached before
        // any wait, so an early crash still reaches Process_Exited.
        _process.EnableRaisingEvents = true;
        _process.Exited += Process_Exited;
        // The token only bounds the start; stderr is drained until FFmpeg exits, so a later
        // cancellation cannot stall FFmpeg on a full error pipe or fail CompleteAsync.
        _stderrTask = _process.StandardError.ReadToEndAsync(CancellationToken.None);
        _completed = false;
        _isReady = false;

        // A start-up failure, such as a microphone that cannot be opened, appears as FFmpeg
        // exiting before it connects to the pipe. Racing the two turns that into an exception with
        // FFmpeg's last stderr lines instead of a wait that never ends.
        var connectionTask = _videoPipe.WaitForConnectionAsync(cancellationToken);
        var exitTask = _process.WaitForExitAsync(CancellationToken.None);
        var firstCompleted = await Task.WhenAny(connectionTask, exitTask);
        if (firstCompleted == exitTask)
        {
            var stderr = _stderrTask is null ? string.Empty : await _stderrTask;
            throw new InvalidOperationException(
                (string.IsNullOrWhiteSpace(microphoneDeviceName)
                    ? "Не удалось подготовить видеокодер."
                    : "Не удалось открыть микрофон или подготовить видеокодер.")
                + "\n" + LastLines(stderr));
        }

        // Awaited again so that a cancellation or error from the connection surfaces here.
        await connectionTask;
        _isReady = true;
    }

    private void Process_Exited(object? sender, EventArgs e)
    {
        // Only a crash during active recording is reported. Exits during start-up surface as
        // exceptions from StartAsync, and exits after CompleteAsync are expected.
        if (_isReady && !_completed)
            UnexpectedExit?.Invoke();
    }

    public async ValueTask WriteFrameAsync(VideoFrame frame, CancellationToken cancellationToken = default)
    {
        var process = _process ?? throw new InvalidOperationException("FFmpeg is not running.");
        // Checked before every write, so a dead FFmpeg produces its own error text instead of a
        // bare pipe exception.
        if (process.HasExited)
        {
            var failure = _stderrTask is null ? string.Empty : await _stderrTask;
            throw new InvalidOperationException("FFmpeg exited unexpectedly.\n" + LastLines(failure));
        }

        var pipe = _videoPipe;
        if (pipe is null || !pipe.IsConnected)
            throw new InvalidOperationException("Видеоканал FFmpeg был закрыт.");

        // The rawvideo input reads fixed-size frames of width × height × 4 bytes, so each buffer
        // must be exactly one frame at the size given to StartAsync; a 1920x1080 source means
        // 8,294,400 bytes per call.
        await pipe.WriteAsync(frame.BgraPixels, cancellationToken);
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        var process = _process;
        if (process is null || _completed) return;
        // Set before anything is awaited, so a second call, including the one from DisposeAsync,
        // returns immediately.
        _completed = true;

        if (!_isReady)
        {
            // Start never finished, so there is no stream to end cleanly; the process is killed
            // instead.
            await AbortStartAsync(process);
            return;
        }

        var videoPipe = _videoPipe;
        // Cleared before disposal so DisposeAsync does not dispose the same pipe again.
        _videoPipe = null;
        if (videoPipe is not null)
        {
            try
            {
                await videoPipe.FlushAsync(cancellationToken);
            }
            catch (IOException) when (process.HasExited)
            {
                // FFmpeg already failed; its error output is collected below.
            }
            finally
            {
                // Closing the pipe is FFmpeg's end-of-input signal; without it FFmpeg would keep
                // waiting for frames and never finish the file.
                await videoPipe.DisposeAsync();
            }
        }

        // The exit is awaited first; stderr then completes as FFmpeg closes it and supplies the
        // last lines for the exception.
        await process.WaitForExitAsync(cancellationToken);
        var stderr = _stderrTask is null ? string.Empty : await _stderrTask;
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg failed with exit code {process.ExitCode}.\n{LastLines(stderr)}");
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The finally block releases the pipe and the process even when CompleteAsync throws
            // because FFmpeg failed.
            await CompleteAsync();
        }
        finally
        {
            if (_videoPipe is not null)
            {
                await _videoPipe.DisposeAsync();
                _videoPipe = null;
            }
            _process?.Dispose();
            _process = null;
            _isReady = false;
        }
    }

    private async Task AbortStartAsync(Process process)
    {
        if (_videoPipe is not null)
        {
            await _videoPipe.DisposeAsync();
            _videoPipe = null;
        }

        // Kills the whole process tree, then drains the stderr reader while ignoring cancellation
        // of its token, so no read is left pending on a process about to be disposed.
        if (!process.HasExited)
            process.Kill(entireProcessTree: true);

        await process.WaitForExitAsync();
        if (_stderrTask is not null)
        {
            try
            {
                await _stderrTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private static async Task<string> SelectEncoderAsync(string ffmpegPath, CancellationToken cancellationToken)
    {
        // Tried in order: three hardware encoders first, then libx264 in software; the first one
        // that can encode a test frame is used.
        string[] encoders = ["h264_nvenc", "h264_qsv", "h264_amf", "libx264"];
        foreach (var encoder in encoders)
        {
            var info = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8,
                CreateNoWindow = true
            };
            info.ArgumentList.Add("-hide_banner");
            info.ArgumentList.Add("-loglevel"); info.ArgumentList.Add("error");
            info.ArgumentList.Add("-f"); info.ArgumentList.Add("lavfi");
            // A tiny one-frame black test source is encoded to the null muxer. The probe exits
            // nonzero when the encoder is missing from the build or its hardware cannot be used.
            info.ArgumentList.Add("-i"); info.ArgumentList.Add("color=c=black:s=64x64:r=1:d=0.1");
            info.ArgumentList.Add("-frames:v"); info.ArgumentList.Add("1");
            info.ArgumentList.Add("-c:v"); info.ArgumentList.Add(encoder);
            info.ArgumentList.Add("-f"); info.ArgumentList.Add("null"); info.ArgumentList.Add("-");

            using var probe = Process.Start(info);
            if (probe is null) continue;
            await probe.WaitForExitAsync(cancellationToken);
            if (probe.ExitCode == 0) return encoder;
        }
        throw new InvalidOperationException("No usable H.264 encoder was found in this FFmpeg build.");
    }

    private static void AddArguments(
        ProcessStartInfo info,
        int width,
        int height,
        int fps,
        string outputPath,
        string encoder,
        string? microphoneDeviceName,
        string videoPipePath)
    {
        // Input order decides stream indexes. With a microphone, the dshow input is 0 and the pipe
        // is 1; otherwise the pipe is 0. That is why the video map below switches between 1:v:0
        // and 0:v:0.
        var includeMicrophone = !string.IsNullOrWhiteSpace(microphoneDeviceName);

        // Global options and the independently clocked microphone input must precede
        // the video rawvideo input. System audio is recorded separately and aligned later.
        foreach (var argument in new[]
                 {
                     "-hide_banner", "-loglevel", "warning", "-nostdin", "-y"
                 })
        {
            info.ArgumentList.Add(argument);
        }

        if (includeMicrophone)
        {
            // thread_queue_size gives the capture input a 512-packet queue, and audio_buffer_size
            // asks DirectShow for 50 ms buffers.
            foreach (var argument in new[]
                     {
                         "-thread_queue_size", "512",
                         "-f", "dshow",
                         "-audio_buffer_size", "50",
                         "-i", "audio=" + microphoneDeviceName!
                     })
            {
                info.ArgumentList.Add(argument);
            }
        }

        foreach (var argument in new[]
                 {
                     "-f", "rawvideo",
                     "-pixel_format", "bgra",
                     "-video_size", width + "x" + height,
                     "-framerate", fps.ToString(CultureInfo.InvariantCulture),
                     // Re-stamp frames from FFmpeg's monotonic clock while preserving real arrival
                     // gaps. This does not request more than the capture source is actually yielding.
                     "-use_wallclock_as_timestamps", "1",
                     "-i", videoPipePath
                 })
        {
            info.ArgumentList.Add(argument);
        }

        // Fits the source inside 1920x1080, keeping its aspect ratio, and centres it on black
        // bars: a 1280x1024 source becomes 1350x1080 with 285 pixels of padding on each side. The
        // fps filter then duplicates or drops frames to give a constant rate from the wallclock
        // timestamps.
        foreach (var argument in new[]
                 {
                     "-map", includeMicrophone ? "1:v:0" : "0:v:0",
                     // Keep the resampler active for the entire recording. A one-shot
                     // fill_mode=start-only operation may stop after the first few seconds.
                     "-vf", $"scale=1920:1080:force_original_aspect_ratio=decrease,pad=1920:1080:(ow-iw)/2:(oh-ih)/2,setpts=PTS-STARTPTS,fps={fps}",
                     "-c:v", encoder,
                     "-pix_fmt", "yuv420p"
                 })
        {
            info.ArgumentList.Add(argument);
        }

        if (includeMicrophone)
        {
            // With the constant at zero this formats as "0", so atrim removes nothing from the
            // start.
            var leadCompensation = MicrophoneLatencyCompensationSeconds
                .ToString("0.###", CultureInfo.InvariantCulture);
            // apad makes the audio endless, so -shortest ends the file when the video ends, while
            // aresample async=1 stretches or squeezes samples to keep the audio on its timestamps.
            foreach (var argument in new[]
                     {
                         // The microphone is the master media clock.
                         // atrim owns finite start trimming; asetpts preserves real timing gaps.
                         "-map", "0:a:0",
                         "-af", "atrim=start=" + leadCompensation +
                                ",asetpts=PTS-STARTPTS,aresample=async=1:first_pts=0,apad",
                         "-c:a", "aac", "-b:a", "160k",
                         "-shortest"
                     })
            {
                info.ArgumentList.Add(argument);
            }
        }
        else
        {
            // -an leaves audio out entirely when no microphone name was given.
            info.ArgumentList.Add("-an");
        }

        // +faststart moves the MP4 index to the front after encoding, which only happens once
        // FFmpeg finishes normally in CompleteAsync.
        info.ArgumentList.Add("-movflags"); info.ArgumentList.Add("+faststart");
        info.ArgumentList.Add(outputPath);
    }

    /// <summary>
    /// Searches the application directory first, then each PATH entry in order, and uses the first
    /// ffmpeg.exe found.
    /// </summary>
    internal static string FindFFmpeg()
    {
        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(local)) return local;

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = Path.Combine(directory, "ffmpeg.exe");
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("ffmpeg.exe was not found. Put it next to ScreenRecorder.exe or add its folder to PATH.");
    }

    private static string LastLines(string text)
    {
        // Keeps the last 12 non-empty lines, so error messages stay short but still show FFmpeg's
        // final messages.
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(Environment.NewLine, lines.TakeLast(12));
    }
}
