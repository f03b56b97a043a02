/*
 * Adds a separately recorded system-audio file to a finished video by running FFmpeg, which copies
 * the video stream unchanged and encodes the resulting audio to AAC. If the video already has a
 * microphone track, the two are mixed; otherwise the system audio alone becomes the soundtrack.
 * After FFmpeg succeeds, a second FFmpeg run checks the output, and any failure or cancellation
 * deletes the partial output.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ScreenRecorder.Recording;

public static class FFmpegAudioMuxService
{
    public static async Task AddSystemAudioAsync(
        string videoSourcePath,
        string outputPath,
        string systemAudioPath,
        bool hasMicrophone,
        CancellationToken cancellationToken = default)
    {
        var source = Path.GetFullPath(videoSourcePath);
        var destination = Path.GetFullPath(outputPath);
        var info = new ProcessStartInfo
        {
            FileName = FindFFmpeg(),
            UseShellExecute = false,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };

        foreach (var argument in new[]
                 {
                     "-hide_banner", "-loglevel", "warning", "-nostdin", "-y",
                     "-i", source,
                     "-i", Path.GetFullPath(systemAudioPath)
                 })
        {
            info.ArgumentList.Add(argument);
        }

        info.ArgumentList.Add("-filter_complex");
        // Both inputs are re-based to start at time 0 so they line up. dropout_transition=0 stops
        // amix from ramping the volume when the shorter input ends. apad extends the audio with
        // endless silence, so -shortest below ends the file at the video's length.
        info.ArgumentList.Add(hasMicrophone
            ? "[0:a:0]asetpts=PTS-STARTPTS[mic];[1:a:0]asetpts=PTS-STARTPTS[system];" +
              "[mic][system]amix=inputs=2:duration=longest:dropout_transition=0,apad[aout]"
            : "[1:a:0]asetpts=PTS-STARTPTS,apad[aout]");

        foreach (var argument in new[]
                 {
                     "-map", "0:v:0",
                     "-map", "[aout]",
                     "-c:v", "copy",
                     "-c:a", "aac",
                     "-b:a", "192k",
                     "-shortest",
                     "-movflags", "+faststart",
                     destination
                 })
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("Не удалось запустить объединение системного звука.");
        // Stderr is read at the same time as the wait, so FFmpeg cannot block on a full pipe while
        // the code waits for it to exit.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch
        {
            // On cancellation or any other wait failure, the FFmpeg process tree is killed and
            // awaited first, so the half-written output is no longer held open when it is deleted.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            TryDelete(destination);
            throw;
        }

        var stderr = await stderrTask;
        if (process.ExitCode != 0)
        {
            TryDelete(destination);
            throw new InvalidOperationException(
                "Не удалось добавить системный звук.\n" + LastLines(stderr));
        }

        try
        {
            // A zero exit code alone is not accepted as proof of a usable audio track, so the
            // output is decoded again and removed if that check fails or is cancelled.
            await ValidateAudioStreamAsync(destination, cancellationToken);
        }
        catch
        {
            TryDelete(destination);
            throw;
        }
    }

    private static async Task ValidateAudioStreamAsync(
        string outputPath,
        CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo
        {
            FileName = FindFFmpeg(),
            UseShellExecute = false,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        // Decodes only the first frame of the first audio stream into the null muxer; the exit
        // code is nonzero when there is no audio stream or it cannot be decoded.
        foreach (var argument in new[]
                 {
                     "-hide_banner", "-loglevel", "error", "-nostdin",
                     "-i", outputPath,
                     "-map", "0:a:0",
                     "-frames:a", "1",
                     "-f", "null",
                     "-"
                 })
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("Не удалось проверить итоговую аудиодорожку.");
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch
        {
            // The check is killed and awaited, so it no longer holds the output the caller deletes.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }

        var stderr = await stderrTask;
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                "Итоговый файл не содержит исправную аудиодорожку.\n" + LastLines(stderr));
        }
    }

    /// <summary>
    /// Unlike the lookup in FFmpegFrameSink, only the application directory is searched, not PATH.
    /// </summary>
    private static string FindFFmpeg()
    {
        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(local)) return local;
        throw new FileNotFoundException("ffmpeg.exe не найден рядом с приложением.");
    }

    private static string LastLines(string text)
    {
        // Splitting on both characters and dropping empty entries handles CRLF and LF output
        // alike; at most the final 12 lines are returned.
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(Environment.NewLine, lines.TakeLast(12));
    }

    private static void TryDelete(string path)
    {
        // Cleanup failures are ignored so they never hide the exception the caller is about to
        // receive.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
