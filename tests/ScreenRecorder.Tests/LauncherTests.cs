using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using ScreenRecorder.Updates;

namespace ScreenRecorder.Tests;

public class LauncherTests
{
    [Fact]
    public async Task TheLauncherRunsTheInstallerOnceTheAppHasExited()
    {
        var marker = Path.Combine(TestEnvironment.NewFolder(), "installed");
        var directory = UpdateFiles.CreateDirectory();
        var installer = Path.Combine(directory, "ScreenRecorder-Setup.exe");
        var script = Encoding.ASCII.GetBytes($"#!/bin/sh\necho ran > '{marker}'\n");
        File.WriteAllBytes(installer, script);
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The app stays until it has answered the launcher, then exits, as CompleteUpdateShutdown does.
        using var app = Process.Start(new ProcessStartInfo("cat") { RedirectStandardInput = true })!;
        // The app's start time to the tick, as the launcher reads it with the stand-in in stubs/exact-start-time.c:
        // the kernel's boot time plus the process's start in jiffies, turned into seconds as .NET does.
        var bootTime = long.Parse(File.ReadLines("/proc/stat").First(l => l.StartsWith("btime ")).Split(' ')[1]);
        var startJiffies = long.Parse(File.ReadAllText($"/proc/{app.Id}/stat").Split(')')[^1].Split(' ')[20]);
        var started = DateTime.UnixEpoch.Ticks + bootTime * TimeSpan.TicksPerSecond + TimeSpan.FromSeconds(startJiffies / 100.0).Ticks;
        var pipeName = "ScreenRecorder.Update." + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        start.Environment["LD_PRELOAD"] = Path.Combine(AppContext.BaseDirectory, "exact-start-time.so");
        foreach (var argument in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "ScreenRecorder.UpdateLauncher.dll"), installer, app.Id.ToString(),
                     started.ToString(), script.Length.ToString(),
                     Convert.ToHexString(SHA256.HashData(script)), pipeName
                 })
            start.ArgumentList.Add(argument);
        using var launcher = Process.Start(start)!;

        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await pipe.WaitForConnectionAsync(wait.Token);
        var ready = new byte[1];
        await pipe.ReadExactlyAsync(ready, wait.Token);
        Assert.Equal(1, ready[0]);
        Assert.False(File.Exists(marker));
        await pipe.WriteAsync(new byte[] { 1 }, wait.Token);
        await pipe.FlushAsync(wait.Token);
        app.StandardInput.Close();
        await launcher.WaitForExitAsync(wait.Token);

        Assert.True(app.HasExited);
        Assert.Equal(0, launcher.ExitCode);
        Assert.Equal("ran\n", File.ReadAllText(marker));
        Assert.False(Directory.Exists(directory));
    }
}
