/*
 * Copies the primary display into a BGRA VideoFrame through Win32 GDI (BitBlt into a memory bitmap,
 * then GetDIBits, top-down rows of Width*4 bytes), drawing the mouse cursor in when asked. The
 * alpha bytes GDI leaves are not meaningful; consumers treat the frame as opaque.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ScreenRecorder.Capture;

/// <summary>
/// Each call allocates a screen device context, a memory context and a bitmap, and the finally
/// block frees all three on success and on every throw.
/// </summary>
public static class ScreenCapture
{
    /// <summary>
    /// Indices for GetSystemMetrics that give the primary display's width and height.
    /// </summary>
    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;
    /// <summary>
    /// SRCCOPY copies source pixels as they are; CAPTUREBLT is ORed in so that windows layered over
    /// the screen are captured too.
    /// </summary>
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    /// <summary>
    /// CURSOR_SHOWING is the CURSORINFO flag for a visible cursor; DI_NORMAL draws the cursor's
    /// image and mask together.
    /// </summary>
    private const int CursorShowing = 0x00000001;
    private const int DiNormal = 0x0003;

    public static (VideoFrame Frame, CaptureDisplay Display) CapturePrimary(bool includeCursor)
    {
        // The primary display starts at the virtual screen's origin, so Left and Top are zero and
        // DrawCursor's display offset subtracts nothing.
        var display = new CaptureDisplay(0, 0, GetSystemMetrics(SmCxScreen), GetSystemMetrics(SmCyScreen));
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, display.Width, display.Height);
        try
        {
            var previous = SelectObject(memory, bitmap);
            var copied = BitBlt(memory, 0, 0, display.Width, display.Height, screen, display.Left, display.Top, SrcCopy | CaptureBlt);
            // The cursor goes into the memory bitmap after the copy, so it lands on top of the
            // screen image, and only when the copy worked.
            if (copied && includeCursor) DrawCursor(memory, display);
            // GetDIBits needs the bitmap out of the device context.
            SelectObject(memory, previous);
            // The code read here is BitBlt's, since BitBlt is the only import declared with
            // SetLastError.
            if (!copied) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Four bytes a pixel with no row padding, so a 1920x1080 display needs 8,294,400
            // bytes.
            var pixels = new byte[display.Width * display.Height * 4];
            // A negative Height asks GetDIBits for top-down rows, and 32 bits with Compression
            // left at zero (BI_RGB) gives BGRA bytes in rows that are already DWORD aligned.
            var header = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = display.Width, Height = -display.Height, Planes = 1, BitCount = 32
            };
            // Usage 0 is DIB_RGB_COLORS; GetDIBits returns the number of lines copied, and zero
            // means failure.
            if (GetDIBits(memory, bitmap, 0, (uint)display.Height, pixels, ref header, 0) == 0)
                throw new Win32Exception("Не удалось прочитать изображение экрана.");
            return (new VideoFrame(display.Width, display.Height, pixels), display);
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>
    /// Leaves the bitmap as it was when the cursor can't be read, is hidden, or has no icon info.
    /// </summary>
    private static void DrawCursor(IntPtr memory, CaptureDisplay display)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || !GetIconInfo(info.Cursor, out var icon)) return;
        // GetIconInfo hands the caller new mask and color bitmaps; only the hotspot is needed
        // here, so both are deleted at once.
        if (icon.Mask != IntPtr.Zero) DeleteObject(icon.Mask);
        if (icon.Color != IntPtr.Zero) DeleteObject(icon.Color);
        // The cursor position names the hotspot, so the image's corner sits that far up and left:
        // a cursor at (500, 300) with hotspot (10, 10) is drawn from (490, 290).
        DrawIconEx(memory, info.X - icon.HotspotX - display.Left, info.Y - icon.HotspotY - display.Top, info.Cursor, 0, 0, 0, IntPtr.Zero, DiNormal);
    }

    /// <summary>
    /// Sequential layouts that mirror BITMAPINFOHEADER, CURSORINFO and ICONINFO field for field;
    /// each Size field is set before the call that reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public IntPtr Cursor;
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public IntPtr Mask;
        public IntPtr Color;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr deviceContext);
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr deviceContext, int left, int top, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr deviceContext, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr deviceContext, IntPtr gdiObject);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint operation);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr deviceContext, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr deviceContext);
}
