using System.Diagnostics;

namespace ScreenRecorder.Tests;

/// <summary>Makes small test media with Debian's ffmpeg and its lavfi sources.</summary>
internal static class Media
{
    public static string Make(string path, params string[] arguments)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(arguments).Append(path))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    public static string Video(string path, string size = "320x240", double seconds = 1, bool withAudio = false) => Make(path,
        [
            "-f", "lavfi", "-i", $"testsrc2=size={size}:rate=10:duration={seconds}",
            .. withAudio ? new[] { "-f", "lavfi", "-i", $"sine=frequency=300:sample_rate=48000:duration={seconds}", "-c:a", "aac" } : [],
            "-c:v", "libx264", "-pix_fmt", "yuv420p"
        ]);
}
