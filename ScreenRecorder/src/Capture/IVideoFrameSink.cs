/*
 * Where a recording writes its screen frames; FFmpegFrameSink encodes them into an MP4 part.
 */
namespace ScreenRecorder.Capture;

public interface IVideoFrameSink
{
    /// <summary>Raised when the encoder dies while recording, before CompleteAsync.</summary>
    event Action? UnexpectedExit;

    Task StartAsync(int sourceWidth, int sourceHeight, int framesPerSecond, string outputPath,
        string? microphoneDeviceName = null, CancellationToken cancellationToken = default);

    ValueTask WriteFrameAsync(VideoFrame frame, CancellationToken cancellationToken = default);

    Task CompleteAsync(CancellationToken cancellationToken = default);
}
