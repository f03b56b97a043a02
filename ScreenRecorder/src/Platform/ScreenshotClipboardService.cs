/*
 * Puts a saved screenshot on the clipboard as an image. Another program may hold the clipboard for
 * a moment, so a busy clipboard is tried again for about two seconds before the error reaches the
 * caller. Runs on the UI thread, which owns the clipboard.
 */
using System.Runtime.InteropServices;
using System.Windows;
using ScreenRecorder.Controls;

namespace ScreenRecorder.Platform;

public static class ScreenshotClipboardService
{
    public static async Task CopyAsync(string path)
    {
        var image = RecentMediaPanel.LoadBitmap(path);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Clipboard.SetImage(image);
                return;
            }
            catch (ExternalException) when (attempt < 20)
            {
                await Task.Delay(100);
            }
        }
    }
}
