/*
 * Runs one update check at a time for the main window and, when a newer version exists, shows the
 * update window until it closes. A gate rejects overlapping checks, a lifetime token lets Dispose
 * cancel any pending request or wait, and _disposed is checked again after each await because
 * Dispose can run in between. Errors reach the user only for manual checks, through DescribeError.
 * StartLauncherAsync copies the helper next to a downloaded installer, starts it with the details
 * it needs and waits for a one-byte handshake over a named pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using ScreenRecorder.Views;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ScreenRecorder.Updates;

/// <summary>Единственный обработчик «Обновлений» со строгой блокировкой повторного входа.</summary>
public sealed class UpdateCoordinator : IDisposable
{
    /// <summary>
    /// Throws if the assembly carries no informational version attribute, because of the
    /// null-forgiving access.
    /// </summary>
    public static string CurrentVersion =>
        typeof(UpdateCoordinator).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion;
    private readonly MainWindow _owner;
    private readonly UpdateClient _client = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly UpdateOperationGate _gate = new();
    private UpdateWindow? _window;
    private bool _disposed;

    public UpdateCoordinator(MainWindow owner) => _owner = owner;

    public async Task CheckAsync(bool manual)
    {
        if (_disposed) return;
        // A second call while one is running only brings the open update window forward; during
        // the check itself _window is still null, so nothing is shown.
        if (!_gate.TryEnter())
        {
            _window?.Activate();
            return;
        }

        try
        {
            var manifest = await _client.CheckAsync(_lifetime.Token);
            // Dispose may have run during the network call; without this check a dialog could open
            // over a closing window.
            if (_disposed) return;
            if (!manifest.IsNewerThan(CurrentVersion))
            {
                if (manual)
                    MessageBox.Show(_owner, "Установлена актуальная версия ScreenRecorder.",
                        "Обновления", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Фоновое уведомление ждёт, пока основное окно разрешит установку.
            while (!manual && !_owner.CanInstallUpdate)
                await Task.Delay(500, _lifetime.Token);
            if (_disposed) return;

            _window = new UpdateWindow(manifest, _client, _owner, _lifetime.Token) { Owner = _owner };
            // The method stays inside the gate until the window closes, so no second check can
            // start while updating.
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _window.Closed += (_, _) => closed.TrySetResult();
            _window.Show();
            await closed.Task;
        }
        catch (Exception ex)
        {
            if (manual && !_disposed)
                MessageBox.Show(_owner, DescribeError(ex), "Обновления", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the gate is always
            // released.
            _window = null;
            _gate.Exit();
        }
    }

    /// <summary>Преобразует технические ошибки обновления в короткое,
    /// безопасное для пользователя сообщение.</summary>
    public static string DescribeError(Exception exception)
        => exception switch
        {
            OperationCanceledException => "Сервер не ответил вовремя. Проверьте соединение и повторите попытку.",
            JsonException or FormatException or InvalidOperationException =>
                "Сервер вернул некорректное описание обновления. Попробуйте позже.",
            InvalidDataException invalidData => invalidData.Message,
            HttpRequestException => "Не удалось получить обновление с сервера. Проверьте подключение к интернету и повторите попытку.",
            UnauthorizedAccessException => "Нет доступа к временной папке обновления.",
            IOException => "Не удалось прочитать или сохранить обновление. Проверьте соединение и свободное место на диске.",
            _ => "Не удалось подготовить обновление. Повторите попытку позже."
        };

    /// <summary>
    /// True only when the registry entry exists, its InstallLocation is a string and it names this
    /// program's folder; both paths are made full, trailing separators trimmed and compared
    /// ignoring case, so "C:\Apps\SR\" matches "C:\apps\sr".
    /// </summary>
    public static bool IsInstalled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{5B8A2973-197F-47F2-A640-3F624696DC80}_is1");
        var installPath = key?.GetValue("InstallLocation") as string;
        return installPath != null && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath)),
            Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Копирует помощник во временный каталог, запускает его и через
    /// именованный канал дожидается подтверждения его готовности.</summary>
    public static async Task StartLauncherAsync(
        string installer,
        UpdateManifest manifest,
        CancellationToken token)
    {
        var directory = Path.GetDirectoryName(installer)!;
        // The helper is copied only into a checked per-run update folder, and an existing copy
        // there is overwritten.
        UpdateFiles.EnsureSafeDirectory(directory);
        var launcher = Path.Combine(directory, "ScreenRecorder.UpdateLauncher.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ScreenRecorder.UpdateLauncher.exe"),
            launcher, true);
        // A fresh name per call, with one instance and CurrentUserOnly, so only a process of the
        // same user can connect, and only once.
        var pipeName = "ScreenRecorder.Update." + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        Exception? completionFailure = null;
        try
        {
            using var current = Process.GetCurrentProcess();
            var startInfo = new ProcessStartInfo(launcher)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The helper receives its arguments by position in this order: installer path, this
            // process's id, its start time as UTC ticks, expected size, hash and pipe name.
            startInfo.ArgumentList.Add(installer);
            startInfo.ArgumentList.Add(current.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(manifest.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add(manifest.Sha256);
            startInfo.ArgumentList.Add(pipeName);
            // Disposing the Process object only releases the handle; the helper keeps running.
            using var _ = Process.Start(startInfo) ??
                          throw new IOException("Не удалось запустить помощник обновления.");
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Connection, readiness byte and reply must all finish within 20 seconds.
            wait.CancelAfter(TimeSpan.FromSeconds(20));
            await pipe.WaitForConnectionAsync(wait.Token);
            var byteBuffer = new byte[1];
            await pipe.ReadExactlyAsync(byteBuffer, wait.Token);
            // Ready means the helper sent exactly the byte 1; this side answers with 1.
            if (byteBuffer[0] != 1) throw new IOException("Помощник обновления не готов.");
            await pipe.WriteAsync(new[] { (byte)1 }, wait.Token);
            await pipe.FlushAsync(wait.Token);
        }
        catch (Exception ex)
        {
            // The failure is held so the pipe can be closed before rethrowing; Capture keeps the
            // original stack trace.
            completionFailure = ex;
        }
        await pipe.DisposeAsync();
        if (completionFailure != null) ExceptionDispatchInfo.Capture(completionFailure).Throw();
    }

    public void Dispose()
    {
        // The flag is set before cancelling so code resumed by the cancellation already sees it.
        _disposed = true;
        _lifetime.Cancel();
        _client.Dispose();
    }
}
