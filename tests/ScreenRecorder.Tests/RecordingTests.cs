using System.Diagnostics;
using System.Drawing;
using ScreenRecorder.Capture;
using ScreenRecorder.Recording;

namespace ScreenRecorder.Tests;

public class RecordingTests
{
    private static async Task<int> RecordAsync(IVideoFrameSink sink, string output, string? microphone)
    {
        using var start = new CancellationTokenSource();
        await sink.StartAsync(320, 240, 10, output, microphone, start.Token);
        // A token cancelled once the recording runs does not end it.
        start.Cancel();
        // Frames are stamped on arrival, so a slow write spreads them: the file holds one frame
        // per tenth of a second from the first write to the last.
        var clock = Stopwatch.StartNew();
        for (var i = 0; i < 12; i++)
        {
            if (i > 0) await Task.Delay(100);
            var pixels = new byte[320 * 240 * 4];
            Array.Fill(pixels, (byte)(i * 20));
            await sink.WriteFrameAsync(new VideoFrame(320, 240, pixels));
        }
        var frames = (int)Math.Round(clock.Elapsed.TotalSeconds * 10) + 1;
        await sink.CompleteAsync();
        return frames;
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Microphone (USB Audio)")]
    public async Task TheSinkWritesAnH264FileAt1080p(string? microphone)
    {
        var output = Path.Combine(TestEnvironment.NewFolder(), "segment_1.mp4");
        await using var sink = new FFmpegFrameSink();

        var written = await RecordAsync(sink, output, microphone);

        var info = await RecordingSegmentMerger.InspectAsync(output);
        Assert.Contains("h264", info.Video);
        Assert.Contains("1920x1080", info.Video);
        Assert.InRange(info.Frames, written - 3, written + 3);
        Assert.Equal(microphone is not null, info.Audio.Length > 0);
    }

    [Fact]
    public async Task TwoPartsMergeIntoOneFileWhoseFramesAddUp()
    {
        var folder = TestEnvironment.NewFolder();
        var first = Media.Video(Path.Combine(folder, "segment_1.mp4"), withAudio: true);
        var second = Media.Video(Path.Combine(folder, "segment_2.mp4"), seconds: 2);
        var output = Path.Combine(folder, "merged.mp4");

        await RecordingSegmentMerger.MergeAsync([first, second], output);

        var merged = await RecordingSegmentMerger.InspectAsync(output);
        Assert.Equal(30, merged.Frames);
        Assert.NotEmpty(merged.Audio);
        Assert.Equal(new[] { first, second, output }.Order(), Directory.GetFiles(folder).Order());
    }

    [Fact]
    public async Task PartsWithDifferentVideoAreRefusedAndKept()
    {
        var folder = TestEnvironment.NewFolder();
        var first = Media.Video(Path.Combine(folder, "segment_1.mp4"));
        var second = Media.Video(Path.Combine(folder, "segment_2.mp4"), size: "640x480");
        var output = Path.Combine(folder, "merged.mp4");

        await Assert.ThrowsAsync<InvalidDataException>(() => RecordingSegmentMerger.MergeAsync([first, second], output));

        Assert.False(File.Exists(output));
        Assert.True(File.Exists(first) && File.Exists(second));
    }

    [Fact]
    public async Task ASinglePartIsCopied()
    {
        var folder = TestEnvironment.NewFolder();
        var only = Media.Video(Path.Combine(folder, "segment_1.mp4"));
        var output = Path.Combine(folder, "merged.mp4");

        await RecordingSegmentMerger.MergeAsync([only], output);

        Assert.Equal(File.ReadAllBytes(only), File.ReadAllBytes(output));
        await Assert.ThrowsAsync<IOException>(() => RecordingSegmentMerger.MergeAsync([only], output));
        Assert.Equal(new[] { only, output }.Order(), Directory.GetFiles(folder).Order());
        await Assert.ThrowsAsync<InvalidDataException>(() => RecordingSegmentMerger.MergeAsync([only, only], output + "2"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SystemAudioIsAddedAloneOrMixedWithTheMicrophone(bool hasMicrophone)
    {
        var folder = TestEnvironment.NewFolder();
        var video = Media.Video(Path.Combine(folder, "video.mp4"), withAudio: hasMicrophone);
        var system = Media.Make(Path.Combine(folder, "system.wav"), "-f", "lavfi", "-i", "sine=frequency=800:sample_rate=48000:duration=1");
        var output = Path.Combine(folder, "final.mp4");

        await FFmpegAudioMuxService.AddSystemAudioAsync(video, output, system, hasMicrophone);

        var info = await RecordingSegmentMerger.InspectAsync(output);
        Assert.Contains("aac", info.Audio);
        Assert.Equal(10, info.Frames);
    }

    [Fact]
    public async Task AFailedMuxLeavesNoOutput()
    {
        var folder = TestEnvironment.NewFolder();
        var video = Media.Video(Path.Combine(folder, "video.mp4"));
        var output = Path.Combine(folder, "final.mp4");

        // The video has no microphone track to mix with.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            FFmpegAudioMuxService.AddSystemAudioAsync(video, output, video, hasMicrophone: true));

        Assert.False(File.Exists(output));
    }

    [Fact]
    public void TheCameraLandsAtItsPlaceCroppedAndClippedAtTheDisplayEdge()
    {
        var screen = new VideoFrame(8, 4, new byte[8 * 4 * 4]);
        var display = new CaptureDisplay(100, 50, 8, 4);
        // A 4x2 camera image whose blue byte numbers its pixel, with alpha 0.
        var camera = new byte[4 * 2 * 4];
        for (var pixel = 0; pixel < 8; pixel++) camera[pixel * 4] = (byte)(pixel + 1);
        var overlay = new CameraOverlayFrame(4, 2, 16, camera, 1, Stopwatch.GetTimestamp(),
            new RectangleF(0.5f, 0, 0.5f, 1), ScreenLeft: 105, ScreenTop: 52, ScreenWidth: 4, ScreenHeight: 4);

        CameraFrameCompositor.Composite(screen, display, overlay);

        byte Blue(int x, int y) => screen.BgraPixels[(y * 8 + x) * 4];
        // The overlay covers columns 5..8 and rows 2..5 of the frame; only columns 5..7 and rows 2..3 are on it.
        // Its left half shows camera column 2 and its right half column 3, from the right half of the image.
        Assert.Equal(new byte[] { 3, 3, 4 }, new[] { Blue(5, 2), Blue(6, 2), Blue(7, 2) });
        Assert.Equal(new byte[] { 3, 3, 4 }, new[] { Blue(5, 3), Blue(6, 3), Blue(7, 3) });
        Assert.Equal(255, screen.BgraPixels[(2 * 8 + 5) * 4 + 3]);
        Assert.Equal(0, Blue(4, 2));
        Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(0, screen.BgraPixels[i]));
    }

    [Fact]
    public void TheCameraReportCountsScreenCompositedMissingAndReusedFrames()
    {
        var folder = TestEnvironment.NewFolder();
        var diagnostics = new CameraSyncDiagnostics(Path.Combine(folder, "recording.mp4"));
        CameraOverlayFrame Frame(long number) => new(2, 2, 8, new byte[16], number, Stopwatch.GetTimestamp(),
            new RectangleF(0, 0, 1, 1), 0, 0, 2, 2);

        diagnostics.Observe(null);
        diagnostics.Observe(Frame(1));
        diagnostics.Observe(Frame(1));
        diagnostics.Observe(Frame(2));
        diagnostics.Save();

        var report = File.ReadAllLines(Path.Combine(folder, "recording-camera-sync.txt"));
        Assert.Contains("ScreenFrames: 4", report);
        Assert.Contains("CameraFramesComposited: 3", report);
        Assert.Contains("MissingCameraFrames: 1", report);
        Assert.Contains(report, line => line.StartsWith("ReusedCameraFrames: 1 "));
    }
}
