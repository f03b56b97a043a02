/*
 * Reads camera frames from an FFmpeg process (the DirectShow video device by name, scaled to
 * 640x480 raw BGRA on standard output) and keeps the newest as a CameraOverlayFrame: the middle
 * square of the image, shown as a square in the bottom-right corner of the captured display. A
 * camera that cannot be opened only leaves Latest null; the recording goes on without it.
 */
using System.Diagnostics;
using System.Drawing;
using ScreenRecorder.Capture;

namespace ScreenRecorder.Recording;

internal sealed class CameraFrameReader : IAsyncDisposable
{
    private const int Width = 640;
    private const int Height = 480;
    private readonly Process _process;
    private readonly Task _reading;
    private CameraOverlayFrame? _latest;

    public CameraFrameReader(string deviceName, CaptureDisplay display)
    {
        var info = new ProcessStartInfo(FFmpegFrameSink.FindFFmpeg())
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in new[]
                 {
                     "-hide_banner", "-loglevel", "error", "-nostdin",
                     "-f", "dshow", "-framerate", "30", "-i", "video=" + deviceName,
                     "-vf", $"scale={Width}:{Height}", "-f", "rawvideo", "-pix_fmt", "bgra", "-"
                 })
        {
            info.ArgumentList.Add(argument);
        }
        _process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить камеру.");
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var side = Math.Max(2, display.Height / 4);
        var margin = side / 8;
        _reading = Task.Run(() => ReadAsync(new CameraOverlayFrame(Width, Height, Width * 4, [], 0, 0,
            new RectangleF((1 - (float)Height / Width) / 2, 0, (float)Height / Width, 1),
            display.Left + display.Width - side - margin, display.Top + display.Height - side - margin, side, side)));
    }

    public CameraOverlayFrame? Latest => Volatile.Read(ref _latest);

    private async Task ReadAsync(CameraOverlayFrame placement)
    {
        var output = _process.StandardOutput.BaseStream;
        for (long number = 1; ; number++)
        {
            var pixels = new byte[Width * Height * 4];
            try { await output.ReadExactlyAsync(pixels); }
            catch (EndOfStreamException) { return; }
            Volatile.Write(ref _latest, placement with
            {
                BgraPixels = pixels, FrameNumber = number, ReceivedAtTimestamp = Stopwatch.GetTimestamp()
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        try { await _reading; }
        catch (IOException) { }
        _process.Dispose();
    }
}
