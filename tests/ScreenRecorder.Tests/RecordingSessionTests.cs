using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using ScreenRecorder.Capture;
using ScreenRecorder.Recording;
using ScreenRecorder.Stubs;

namespace ScreenRecorder.Tests;

/// <summary>Alone, so that the encoders' timing is not starved by the other tests.</summary>
[CollectionDefinition(nameof(RecordingSessionTests), DisableParallelization = true)]
[Collection(nameof(RecordingSessionTests))]
public class RecordingSessionTests
{
    [Fact]
    public async Task ARecordingOfTheScreenEndsAsOneVideoInTheVideoFolder()
    {
        var videos = TestEnvironment.NewFolder();
        await using var session = new RecordingSession(new StandInScreen().Capture, videos, null, null, false, framesPerSecond: 10);

        await session.StartAsync();
        await Task.Delay(2000);
        var output = await session.StopAsync();

        Assert.Equal(Path.Combine(videos, Path.GetFileName(output)), output);
        var info = await RecordingSegmentMerger.InspectAsync(output);
        Assert.InRange(info.Frames, 15, 25);
        Assert.Empty(info.Audio);
        Assert.Equal([output], Directory.EnumerateFileSystemEntries(videos));
    }

    [Fact]
    public async Task MicrophoneAndCameraGiveAnAudioStreamAndACameraReport()
    {
        var videos = TestEnvironment.NewFolder();
        await using var session = new RecordingSession(new StandInScreen().Capture, videos, "Microphone (USB)", "Camera (USB)", false, framesPerSecond: 10);

        await session.StartAsync();
        await Task.Delay(2500);
        var output = await session.StopAsync();

        var info = await RecordingSegmentMerger.InspectAsync(output);
        Assert.NotEmpty(info.Audio);
        var report = File.ReadAllLines(Path.ChangeExtension(output, null) + "-camera-sync.txt");
        var composited = long.Parse(report.Single(l => l.StartsWith("CameraFramesComposited: ")).Split(' ')[1]);
        Assert.InRange(composited, 1, info.Frames);
        var duration = double.Parse(report.Single(l => l.StartsWith("DurationSeconds: ")).Split(' ')[1], CultureInfo.InvariantCulture);
        Assert.InRange(duration, 0, session.Elapsed.TotalSeconds + 0.5);
    }

    [Fact]
    public async Task FramesTheScreenRefusesAreSkippedAndTheRecordingGoesOn()
    {
        var videos = TestEnvironment.NewFolder();
        var screen = new StandInScreen();
        var calls = 0;
        // GDI refuses frames 6 to 10, as it does while the lock screen shows.
        (VideoFrame, CaptureDisplay) Capture() => ++calls is > 5 and <= 10 ? throw new Win32Exception() : screen.Capture();
        await using var session = new RecordingSession(Capture, videos, null, null, false, framesPerSecond: 10);

        await session.StartAsync();
        await Task.Delay(2000);
        var output = await session.StopAsync();

        Assert.InRange((await RecordingSegmentMerger.InspectAsync(output)).Frames, 10, 25);
        Assert.Equal([output], Directory.EnumerateFileSystemEntries(videos));
    }

    [Fact]
    public async Task ARecordingThatNeverStartedLeavesNoWorkFolder()
    {
        var videos = TestEnvironment.NewFolder();
        // System audio (WASAPI loopback) does not start here, after the first part has.
        await using var session = new RecordingSession(new StandInScreen().Capture, videos, null, null, true);

        await Assert.ThrowsAsync<PlatformNotSupportedException>(session.StartAsync);
        Assert.Empty(Directory.EnumerateFileSystemEntries(videos));
    }

    [Fact]
    public async Task ASinkThatDiesLeavesTwoPartsThatMergeIntoOneFile()
    {
        var videos = TestEnvironment.NewFolder();
        await using var session = new RecordingSession(new StandInScreen().Capture, videos, null, null, false, framesPerSecond: 10);

        await session.StartAsync();
        await Task.Delay(2000);
        StopEncoder("segment_1.mp4");
        var second = Path.Combine(session.WorkFolder, "segment_2.mp4");
        for (var wait = 0; wait < 100 && !File.Exists(second); wait++) await Task.Delay(100);
        Assert.True(File.Exists(second));
        await Task.Delay(1200);
        var output = await session.StopAsync();

        var info = await RecordingSegmentMerger.InspectAsync(output);
        Assert.InRange(info.Frames, 20, 40);
        Assert.False(Directory.Exists(session.WorkFolder));
    }

    /// <summary>Ends the FFmpeg process that writes the given part, as a crash would, but lets it finish its file.</summary>
    private static void StopEncoder(string part)
    {
        var encoder = Directory.EnumerateDirectories("/proc").Select(Path.GetFileName)
            .Where(name => int.TryParse(name, out _))
            .Single(pid =>
            {
                try { return File.ReadAllText($"/proc/{pid}/cmdline").Contains(part); }
                catch (IOException) { return false; }
            });
        using var kill = Process.Start("kill", ["-TERM", encoder!])!;
        kill.WaitForExit();
    }
}
