/*
 * Installs a downloaded update as a separate helper once the running app has shut down. RunAsync
 * checks six arguments, confirms the parent process identity, holds a lock file in the update
 * directory, asks the parent over a named pipe to exit and waits for it. It then verifies and runs
 * the installer and deletes the directory through UpdateFiles. Main turns any failure into a
 * warning box and exit code 1.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using ScreenRecorder.Updates;

namespace ScreenRecorder.UpdateLauncher;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Blocks on the async work; every exception from RunAsync reaches the catch below,
            // including parse errors and timeouts raised as OperationCanceledException.
            RunAsync(args).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception)
        {
            MessageBoxW(
                0,
                "Обновление не установлено: не удалось дождаться закрытия " +
                "ScreenRecorder, проверить файл или запустить установщик. Запустите " +
                "ScreenRecorder и скачайте обновление повторно.",
                "Обновление ScreenRecorder",
                0x30);
            return 1;
        }
    }

    private static async Task RunAsync(string[] args)
    {
        // Expected order: installer path, parent PID, parent start time as UTC ticks, installer
        // size, SHA-256 hex, pipe name.
        if (args.Length != 6)
        {
            throw new ArgumentException();
        }

        var installer = Path.GetFullPath(args[0]);
        var directory = Path.GetDirectoryName(installer)!;
        UpdateFiles.EnsureSafeDirectory(directory);
        if (Path.GetFileName(installer) != "ScreenRecorder-Setup.exe")
        {
            throw new ArgumentException();
        }

        var parentPid = int.Parse(args[1], CultureInfo.InvariantCulture);
        var parentStarted = long.Parse(args[2], CultureInfo.InvariantCulture);
        var expectedSize = long.Parse(args[3], CultureInfo.InvariantCulture);
        var expectedHash = args[4];
        if (!args[5].StartsWith("ScreenRecorder.Update.", StringComparison.Ordinal)
            || args[5].Length > 100)
        {
            throw new ArgumentException();
        }

        using var parent = Process.GetProcessById(parentPid);
        // Matching the start time rejects a PID that now belongs to an unrelated process after the
        // parent exited.
        if (parent.StartTime.ToUniversalTime().Ticks != parentStarted)
        {
            throw new InvalidOperationException();
        }

        // Held with FileShare.None until the end, so UpdateFiles.CleanupOld in another process
        // cannot open it and leaves this directory alone.
        using var lease = new FileStream(
            Path.Combine(directory, "active.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);

        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            await using var pipe = new NamedPipeClientStream(
                ".",
                args[5],
                PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Sends byte 1 and requires byte 1 back, all within 25 seconds. Any other reply or a
            // closed pipe aborts before the wait on the parent.
            await pipe.ConnectAsync(timeout.Token);
            await pipe.WriteAsync(new byte[] { 1 }, timeout.Token);
            await pipe.FlushAsync(timeout.Token);
            var confirmation = new byte[1];
            await pipe.ReadExactlyAsync(confirmation, timeout.Token);
            if (confirmation[0] != 1)
            {
                throw new InvalidOperationException();
            }
        }

        using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
        {
            await parent.WaitForExitAsync(timeout.Token);
        }

        // This handle shares only reading, so nothing can write the installer between verification
        // and launch. VerifyAsync's own read handle is compatible with it.
        using (new FileStream(
            installer,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        {
            await UpdateFiles.VerifyAsync(installer, expectedSize, expectedHash);
            // If the desktop app's singleton mutex exists again, the app was restarted, so
            // installation is abandoned.
            if (Mutex.TryOpenExisting("Local\\ScreenRecorder.Desktop.Singleton", out var existing))
            {
                existing.Dispose();
                throw new InvalidOperationException();
            }

            var startInfo = new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                WorkingDirectory = directory,
            };
            using var setup = Process.Start(startInfo) ?? throw new IOException();
            await setup.WaitForExitAsync();
        }

        // Both the lease and the installer handle must be closed first, or deleting active.lock
        // and the installer would fail.
        lease.Dispose();
        UpdateFiles.TryDelete(directory);
    }
}
