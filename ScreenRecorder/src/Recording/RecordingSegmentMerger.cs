/*
 * Inspects each recording segment by running the bundled ffmpeg.exe into a null output and parsing
 * its progress and stream text into frame count, duration, canonical stream descriptions and frame
 * rate. MergeAsync inspects every segment first and requires identical video descriptions. It then
 * either copies the single segment or joins several with ffmpeg's concat demuxer, rebuilding audio
 * as one raw PCM track cut to each segment's video length. The result goes to a uniquely named
 * pending file, is inspected again, and is renamed onto the output only when frames and duration
 * add up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenRecorder.Recording;

/// <summary>
/// Проверяет и собирает части записи через встроенный ffmpeg без внешних системных зависимостей.
/// </summary>
public static class RecordingSegmentMerger
{
    /// <summary>
    /// Audio is empty when the input has no audio stream; Video and Audio are compared as whole
    /// strings between segments.
    /// </summary>
    public sealed record MediaInfo(long Frames, double Seconds, string Video, string Audio, double FrameRate)
    {
        /// <summary>
        /// Length implied by the frame count, e.g. 900 frames at 30 fps gives 30 s; merging uses
        /// this rather than Seconds for concat durations and audio lengths.
        /// </summary>
        public double VideoSeconds => Frames / FrameRate;
    }

    public static async Task<MediaInfo> InspectAsync(string path, CancellationToken token = default)
    {
        // The trailing ? makes the audio map optional, and passthrough keeps frames from being
        // duplicated or dropped, so the reported frame count is the real one.
        var (output, error) = await RunAsync([
            "-v", "info", "-xerror", "-i", path,
            "-map", "0:v:0", "-map", "0:a:0?",
            "-progress", "pipe:1", "-nostats", "-fps_mode", "passthrough", "-f", "null", "-"], token);
        // Only text before "Stream mapping:" is searched, so the matches come from the input
        // description.
        var description = error.Split("Stream mapping:", StringSplitOptions.None)[0];
        var video = Regex.Match(description, "Video: ([^\\r\\n]+)").Groups[1].Value;
        var audio = Regex.Match(description, "Audio: ([^\\r\\n]+)").Groups[1].Value;
        // Progress is reported repeatedly, so the last frame= and out_time_us= values are the
        // totals; 30500000 µs becomes 30.5 s.
        var frame = Regex.Matches(output, @"(?m)^frame=(\d+)").Cast<Match>().LastOrDefault();
        var time = Regex.Matches(output, @"(?m)^out_time_us=(\d+)").Cast<Match>().LastOrDefault();
        if (frame is null || time is null || video.Length == 0) throw new InvalidDataException("Часть записи не содержит читаемого видео.");
        var rate = Regex.Match(video, "([0-9.]+) fps");
        if (!rate.Success) throw new InvalidDataException("Не удалось проверить частоту кадров.");
        var info = new MediaInfo(
            long.Parse(frame.Groups[1].Value, CultureInfo.InvariantCulture),
            long.Parse(time.Groups[1].Value, CultureInfo.InvariantCulture) / 1_000_000d,
            Canonical(video), Canonical(audio), double.Parse(rate.Groups[1].Value, CultureInfo.InvariantCulture));
        if (info.Frames <= 0 || info.Seconds <= 0) throw new InvalidDataException("Пустая часть записи.");
        return info;
    }

    public static async Task MergeAsync(IReadOnlyList<string> segments, string output, CancellationToken token = default)
    {
        // Paths are compared ignoring case, so two spellings of one file count as duplicates.
        if (segments.Count == 0 || segments.Distinct(StringComparer.OrdinalIgnoreCase).Count() != segments.Count)
            throw new InvalidDataException("Некорректный список частей записи.");
        var infos = new List<MediaInfo>();
        foreach (var segment in segments)
        {
            if (!File.Exists(segment)) throw new FileNotFoundException("Часть записи отсутствует.");
            var info = await InspectAsync(segment, token);
            // Bitrate and start text are already stripped by Canonical, so only real parameter
            // differences fail here.
            if (infos.Count > 0 && info.Video != infos[0].Video) throw new InvalidDataException("Параметры частей записи различаются. Части сохранены для восстановления.");
            infos.Add(info);
        }

        // The random suffix keeps pending files apart; CreateNew and -n refuse to overwrite an
        // existing file.
        var temporary = $"{output}.{Guid.NewGuid():N}.pending.mp4";
        try
        {
            if (segments.Count == 1)
            {
                await using var source = new FileStream(segments[0], FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
                await using var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                await source.CopyToAsync(target, token);
            }
            else
            {
                var list = Path.Combine(Path.GetDirectoryName(segments[0])!, "concat.txt");
                // All parts must share one directory and match the segment_ pattern, so the bare
                // quoted names written to the list need no escaping and pass concat's -safe 1 check.
                if (segments.Any(s => Path.GetDirectoryName(s) != Path.GetDirectoryName(segments[0]) || !Regex.IsMatch(Path.GetFileName(s), @"^segment_[a-zA-Z0-9_]+\.mp4$")))
                    throw new InvalidDataException("Недопустимый путь части записи.");
                var videoSegments = segments.ToArray();
                var audioInput = Path.Combine(Path.GetDirectoryName(list)!, "joined-audio.pcm");
                var part = Path.Combine(Path.GetDirectoryName(list)!, "audio-part.pcm");
                try
                {
                    // When audio descriptions differ, video-only copies are concatenated instead, and the
                    // audio is supplied separately below.
                    if (infos.Any(info => info.Audio != infos[0].Audio))
                    {
                        for (var i = 0; i < segments.Count; i++)
                        {
                            videoSegments[i] = Path.Combine(Path.GetDirectoryName(list)!, $"segment_video_{i}_{Guid.NewGuid():N}.mp4");
                            await RunAsync(["-v", "error", "-i", segments[i], "-map", "0:v:0", "-c:v", "copy", "-an", "-n", videoSegments[i]], token);
                        }
                    }
                    // Each entry gets an explicit duration with invariant formatting, so the decimal
                    // separator is always a dot.
                    await File.WriteAllLinesAsync(list, videoSegments.SelectMany((s, i) => new[] { $"file '{Path.GetFileName(s)}'", $"duration {infos[i].VideoSeconds.ToString("0.000000000", CultureInfo.InvariantCulture)}" }), token);
                    var arguments = new List<string> { "-v", "warning", "-f", "concat", "-safe", "1", "-i", list };
                    // One continuous track covers every segment; segments without audio get generated
                    // silence.
                    if (infos.Any(info => info.Audio.Length > 0))
                    {
                        await using var joined = new FileStream(audioInput, FileMode.Create, FileAccess.Write);
                        for (var i = 0; i < segments.Count; i++)
                        {
                            // Samples per segment at 48 kHz, e.g. 10.01 s of video gives 480480.
                            var frames = (long)Math.Round(infos[i].VideoSeconds * 48_000);
                            var source = infos[i].Audio.Length > 0 ? new[] { "-i", segments[i], "-map", "0:a:0", "-vn" } : new[] { "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo" };
                            // apad fills short audio with silence and atrim cuts at exactly that sample
                            // count; -y lets audio-part.pcm be reused on each pass.
                            await RunAsync(["-v", "error", .. source, "-af", $"aresample=48000,apad,atrim=end_sample={frames},asetpts=PTS-STARTPTS", "-ar", "48000", "-ac", "2", "-f", "s16le", "-y", part], token);
                            await using (var input = File.OpenRead(part))
                            {
                                // Stereo s16le takes 4 bytes per sample, so 480480 samples must be 1921920
                                // bytes.
                                if (input.Length != frames * 4L) throw new InvalidDataException("Длина аудио части не совпадает с видео.");
                                await input.CopyToAsync(joined, token);
                            }
                        }
                        // Raw PCM has no header, so format, rate and channels are given before that input;
                        // video is copied and audio is encoded once to AAC.
                        arguments.AddRange(["-f", "s16le", "-ar", "48000", "-ac", "2", "-i", audioInput, "-map", "0:v:0", "-map", "1:a:0", "-c:v", "copy", "-c:a", "aac", "-b:a", "192k"]);
                    }
                    else arguments.AddRange(["-map", "0:v:0", "-c:v", "copy", "-an"]);
                    arguments.AddRange(["-movflags", "+faststart", "-n", temporary]);
                    await RunAsync(arguments.ToArray(), token);
                }
                finally
                {
                    // The list, the video-only copies and the PCM files only feed this join.
                    foreach (var file in videoSegments.Except(segments).Append(list).Append(part).Append(audioInput)) File.Delete(file);
                }
            }
            var merged = await InspectAsync(temporary, token);
            // The frame total must match exactly, and duration may differ by at most 0.15 s.
            if (merged.Frames != infos.Sum(i => i.Frames) || Math.Abs(merged.Seconds - infos.Sum(i => i.VideoSeconds)) > 0.15)
                throw new InvalidDataException("Длительность или число кадров итоговой записи не совпадает с частями.");
            // Passing false means an existing output file is never replaced.
            File.Move(temporary, output, false);
        }
        catch
        {
            // The pending file is only ever renamed onto the output, so a failed merge removes it.
            File.Delete(temporary);
            throw;
        }
    }

    /// <summary>
    /// Returns standard output and standard error.
    /// </summary>
    private static async Task<(string Output, string Error)> RunAsync(string[] args, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add("-hide_banner");
        startInfo.ArgumentList.Add("-nostdin");
        foreach (var argument in args) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo);
        if (process == null) throw new IOException("Не удалось запустить FFmpeg.");
        // Both pipes are drained before waiting, so a full buffer cannot stall ffmpeg.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(token); }
        catch
        {
            // On cancellation the whole process tree is killed and awaited before rethrowing, so
            // ffmpeg stops writing files.
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
        var message = await error;
        if (process.ExitCode != 0) throw new IOException($"Проверка или сборка записи FFmpeg завершилась с кодом {process.ExitCode}.") { Data = { ["FFmpegExitCode"] = process.ExitCode } };
        // Even a run that exits with code 0 is rejected when standard error reports non-monotonic
        // timestamps.
        if (message.Contains("Non-monoton", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Обнаружено нарушение временных меток записи.");
        return (await output, message);
    }

    /// <summary>
    /// Strips text such as ", 2500 kb/s" and ", start" followed by a number, so parts that differ
    /// only in bitrate or start offset compare equal.
    /// </summary>
    internal static string Canonical(string line) => Regex.Replace(Regex.Replace(line, @",?\s*\d+ kb/s", string.Empty), @", start -?[0-9.]+", string.Empty).Trim();
}
