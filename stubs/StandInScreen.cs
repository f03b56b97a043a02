/*
 * Stand-in for the screen (Win32 GDI capture) in the recording session's tests: each call gives a
 * synthetic BGRA frame that differs from the last (a bar moving across a shifting background) and
 * the CaptureDisplay it came from.
 */
using ScreenRecorder.Capture;

namespace ScreenRecorder.Stubs;

public sealed class StandInScreen(int width = 320, int height = 240)
{
    private int _frame;

    public CaptureDisplay Display { get; } = new(0, 0, width, height);

    public (VideoFrame Frame, CaptureDisplay Display) Capture()
    {
        var number = Interlocked.Increment(ref _frame);
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var offset = (y * width + x) * 4;
            var onBar = Math.Abs(x - number * 4 % width) < 8;
            pixels[offset] = (byte)(onBar ? 255 : x + number);
            pixels[offset + 1] = (byte)(onBar ? 255 : y);
            pixels[offset + 2] = (byte)(onBar ? 255 : number * 3);
            pixels[offset + 3] = 255;
        }
        return (new VideoFrame(width, height, pixels), Display);
    }
}
