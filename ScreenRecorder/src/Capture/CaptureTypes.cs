/*
 * The plain data that screen capture, the camera reader, the compositor and the FFmpeg sink pass
 * between them, free of WPF types. A VideoFrame holds exactly one BGRA frame, Width*4 bytes a row,
 * which the sink writes whole; a CaptureDisplay is where the captured display sits on the virtual
 * screen; a CameraOverlayFrame is one camera image with the part of it to show (SourceCrop, as
 * fractions) and the overlay's rectangle on screen.
 */
using System.Drawing;

namespace ScreenRecorder.Capture;

public sealed record VideoFrame(int Width, int Height, byte[] BgraPixels);

public sealed record CaptureDisplay(int Left, int Top, int Width, int Height);

public sealed record CameraOverlayFrame(
    int PixelWidth,
    int PixelHeight,
    int Stride,
    byte[] BgraPixels,
    long FrameNumber,
    long ReceivedAtTimestamp,
    RectangleF SourceCrop,
    int ScreenLeft,
    int ScreenTop,
    int ScreenWidth,
    int ScreenHeight);
