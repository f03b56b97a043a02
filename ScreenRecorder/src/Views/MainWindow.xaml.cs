/*
 * The main window: record and screenshot buttons with their global hotkeys, the recent captures,
 * the settings that the jobs read, the licence status with its actions, the terms, and updates.
 * Recording runs through a RecordingSession, screenshots through ScreenCapture into the screenshot
 * folder. The editor, the microphone, system audio and the camera are offered only while the
 * licence entitles them. UpdateCoordinator and UpdateWindow ask it whether an update may be
 * installed now and hand it the shutdown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenRecorder.Capture;
using ScreenRecorder.Licensing;
using ScreenRecorder.Platform;
using ScreenRecorder.Recording;
using ScreenRecorder.Settings;
using ScreenRecorder.UI;
using ScreenRecorder.Updates;

namespace ScreenRecorder.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Click handlers change values on Current in place and then call SaveSettings, so a failed
    /// save still leaves the new values in effect for this run.
    /// </summary>
    private readonly SettingsStore _settings;
    private readonly LicensingService _licensing;
    /// <summary>
    /// Gets this window so it can ask CanInstallUpdate and call the shutdown methods; it is
    /// disposed in MainWindow_Closed.
    /// </summary>
    private readonly UpdateCoordinator _updates;
    /// <summary>
    /// The service throttles its own checks, so a tick only asks it to look again.
    /// </summary>
    private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Four ticks a second write the session's Elapsed as hh:mm:ss. It runs only from a successful
    /// StartAsync until the first step of StopRecordingAsync.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Stays null until SourceInitialized creates it, and RegisterHotkeys does nothing before then.
    /// </summary>
    private GlobalHotkeys? _hotkeys;
    /// <summary>
    /// Set only after StartAsync succeeds and cleared in StopRecordingAsync's finally, so null
    /// means no recording is running. During a start, _recordingBusy covers the gap.
    /// </summary>
    private RecordingSession? _session;
    /// <summary>
    /// True while a recording starts or is being saved.
    /// </summary>
    private bool _recordingBusy;
    /// <summary>
    /// Raised in OpenEditor only after an editor was built, and lowered in that editor's Closed
    /// handler. CanInstallUpdate and MainWindow_Closing read it.
    /// </summary>
    private int _openEditors;
    /// <summary>
    /// While set, TakeScreenshot, OpenEditor and StartRecordingAsync return at once. A stop still
    /// runs, but a shutdown can only begin when no session exists.
    /// </summary>
    private bool _updateShutdown;

    /// <summary>
    /// Setting IsChecked and Text here raises no Click, so filling the form writes nothing back to
    /// the settings.
    /// </summary>
    public MainWindow(SettingsStore settings, LicensingService licensing)
    {
        InitializeComponent();
        _settings = settings;
        _licensing = licensing;
        _updates = new UpdateCoordinator(this);
        var current = settings.Current;
        RecordButton.HotkeyText = current.RecordingHotkey.DisplayText;
        ScreenshotButton.HotkeyText = current.ScreenshotHotkey.DisplayText;
        StartWithWindowsCheckBox.IsChecked = current.StartWithWindows;
        OpenInEditorCheckBox.IsChecked = current.OpenScreenshotsInEditor;
        MicrophoneCheckBox.IsChecked = current.MicrophoneEnabled;
        MicrophoneNameTextBox.Text = current.MicrophoneDeviceName;
        SystemAudioCheckBox.IsChecked = current.SystemAudioEnabled;
        CameraCheckBox.IsChecked = current.CameraEnabled;
        CameraNameTextBox.Text = current.CameraDeviceName;
        // When the Print Screen state can't be read, the box is disabled instead of showing a
        // guessed value.
        try { PrintScreenCheckBox.IsChecked = PrintScreenSnippingService.IsDisabled(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { PrintScreenCheckBox.IsEnabled = false; }

        RecentPanel.ItemRemoved += RecentPanel_ItemRemoved;
        // UseShellExecute lets the file open in whatever program Windows associates with its type.
        RecentPanel.ItemOpenRequested += item => OpenWithShell(new ProcessStartInfo(item.FilePath) { UseShellExecute = true });
        // The /select switch opens the folder with the file highlighted, and the quotes keep a
        // path with spaces as one argument.
        RecentPanel.ItemShowInFolderRequested += item => OpenWithShell(new ProcessStartInfo("explorer.exe", $"/select,\"{item.FilePath}\""));
        RecentPanel.ItemEditRequested += item => OpenEditor(item.FilePath);
        // StatusChanged may be raised on a thread-pool thread after a network call.
        _licensing.StatusChanged += (_, _) => Dispatcher.BeginInvoke(UpdateLicenseUi);
        // CheckLicenseAsync swallows known licensing failures, so only other exceptions escape
        // this async handler.
        _licenseTimer.Tick += async (_, _) => await CheckLicenseAsync();
        // When no session is set, the display shows 00:00:00.
        _elapsedTimer.Tick += (_, _) => RecordButton.ElapsedText = (_session?.Elapsed ?? TimeSpan.Zero).ToString(@"hh\:mm\:ss");
        // The hotkeys are created and registered once SourceInitialized fires, not in the
        // constructor.
        SourceInitialized += (_, _) =>
        {
            _hotkeys = new GlobalHotkeys(this);
            RegisterHotkeys();
        };
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        // Applies the current status now; later changes arrive through StatusChanged.
        UpdateLicenseUi();
        LoadRecentMedia();
    }

    /// <summary>
    /// False while a recording runs, starts or is saved, or a screenshot editor is open.
    /// </summary>
    public bool CanInstallUpdate => _session is null && !_recordingBusy && _openEditors == 0;

    /// <summary>
    /// After true, nothing new may start until the shutdown completes or is cancelled.
    /// </summary>
    public bool TryBeginUpdateShutdown()
    {
        // Checking and setting the flag in one call means nothing counted by CanInstallUpdate can
        // start between the check and the shutdown.
        if (!CanInstallUpdate) return false;
        _updateShutdown = true;
        return true;
    }

    /// <summary>
    /// The app exits, so the launcher can run the installer.
    /// </summary>
    public void CompleteUpdateShutdown() => Application.Current.Shutdown();

    /// <summary>
    /// Clearing the flag lets screenshots, the editor and recording start again.
    /// </summary>
    public void CancelUpdateShutdown() => _updateShutdown = false;

    /// <summary>
    /// The licence is checked before the timer starts and before the automatic update check, so
    /// that check waits for the licence check to finish.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await CheckLicenseAsync();
        _licenseTimer.Start();
        await _updates.CheckAsync(manual: false);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Closing is allowed only with no session and no start or save in progress. Otherwise a
        // notice is shown and the close is cancelled.
        if (_session is null && !_recordingBusy)
        {
            // Each open editor asks about its unsaved edits; one that stays open keeps the app open.
            foreach (var editor in Application.Current.Windows.OfType<ScreenshotEditorWindow>().ToList()) editor.Close();
            // Each editor that did close has already run its Closed handler and lowered the count,
            // so any count left means an editor stayed open.
            e.Cancel = _openEditors > 0;
            // The device names are saved here because a name box that still has focus never raised
            // LostFocus.
            if (!e.Cancel) SaveDeviceNames();
            return;
        }
        MessageBox.Show(this, "Идёт запись. Остановите её перед закрытием ScreenRecorder.", "ScreenRecorder",
            MessageBoxButton.OK, MessageBoxImage.Information);
        e.Cancel = true;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Stops both timers, releases the global hotkeys and disposes the update coordinator.
        _licenseTimer.Stop();
        _elapsedTimer.Stop();
        _hotkeys?.Dispose();
        _updates.Dispose();
    }

    private void RegisterHotkeys()
    {
        if (_hotkeys is null) return;
        // Everything is unregistered first, so registering again after a Print Screen change
        // doesn't clash with this app's own earlier keys.
        _hotkeys.UnregisterAll();
        var screenshot = _settings.Current.ScreenshotHotkey;
        var recording = _settings.Current.RecordingHotkey;
        var refused = new List<string>();
        // Register returns false when Windows refuses a key. The refused keys are listed in
        // HotkeyStatusText, and an empty list clears the text.
        if (!_hotkeys.Register(screenshot, TakeScreenshot)) refused.Add(screenshot.DisplayText);
        // The task is discarded because ToggleRecordingAsync catches start and stop failures
        // itself and ignores presses while busy.
        if (!_hotkeys.Register(recording, () => _ = ToggleRecordingAsync())) refused.Add(recording.DisplayText);
        HotkeyStatusText.Text = refused.Count == 0
            ? string.Empty
            : $"Windows не дал назначить горячие клавиши: {string.Join(", ", refused)}. " +
              "Print Screen может занимать «Ножницы» Windows: включите настройку Print Screen слева.";
    }

    private void UpdateLicenseUi()
    {
        var status = _licensing.Status;
        var entitled = status.Entitlements;
        LicenseStatusText.Text = status.DisplayName;
        // Only the controls are disabled. A saved option that stays checked is ignored anyway,
        // because StartRecordingAsync and TakeScreenshot check the entitlements again.
        OpenInEditorCheckBox.IsEnabled = entitled.ScreenshotEditor;
        MicrophoneCheckBox.IsEnabled = MicrophoneNameTextBox.IsEnabled = entitled.Microphone;
        SystemAudioCheckBox.IsEnabled = entitled.SystemAudio;
        CameraCheckBox.IsEnabled = CameraNameTextBox.IsEnabled = entitled.Camera;
        // The Pro notice is hidden only when the entitlements compare equal to
        // LicenseEntitlements.Pro.
        ProFeaturesText.Visibility = entitled == LicenseEntitlements.Pro ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Used at load and on each licence timer tick. The filter swallows exactly the exceptions that
    /// LicenseErrorMessage words, and any other exception propagates.
    /// </summary>
    private async Task CheckLicenseAsync()
    {
        // A background check that fails keeps the status it had; the manual check shows the error.
        try { await _licensing.InitializeAsync(); }
        catch (Exception ex) when (LicenseErrorMessage(ex) is not null) { }
    }

    /// <summary>
    /// The message for a licensing failure, as TrialWelcomeWindow words it; null for other errors.
    /// </summary>
    private static string? LicenseErrorMessage(Exception ex) => ex switch
    {
        IOException or UnauthorizedAccessException or CryptographicException => "Не удалось сохранить лицензию. Проверьте доступ к папке данных приложения.",
        HttpRequestException or TaskCanceledException => "Нет связи с сервером. Проверьте интернет.",
        LicensingException or InvalidLicenseTokenException => ex.Message,
        _ => null
    };

    /// <summary>
    /// No refresh is needed after the dialog, because a status change reaches the UI through
    /// StatusChanged.
    /// </summary>
    private void ActivateButton_Click(object sender, RoutedEventArgs e) =>
        new TrialWelcomeWindow(_licensing) { Owner = this }.ShowDialog();

    /// <summary>
    /// After a successful refresh, the new status name is shown. A known failure shows its message,
    /// and any other exception propagates from the handler.
    /// </summary>
    private async void RefreshLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _licensing.RefreshAsync();
            MessageBox.Show(this, _licensing.Status.DisplayName, "Лицензия", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (LicenseErrorMessage(ex) is { } message)
        {
            MessageBox.Show(this, message, "Лицензия", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes leaves the licence as it is.
        if (MessageBox.Show(this, "Отключить лицензию на этом устройстве?", "Лицензия", MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // A successful deactivation updates the UI through StatusChanged.
        try { await _licensing.DeactivateAsync(); }
        catch (Exception ex) when (LicenseErrorMessage(ex) is { } message)
        {
            MessageBox.Show(this, message, "Лицензия", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TermsButton_Click(object sender, RoutedEventArgs e) => new TermsWindow { Owner = this }.ShowDialog();

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e) => await _updates.CheckAsync(manual: true);

    private void StartWithWindowsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // The click has already toggled IsChecked. On failure it is flipped back, so the box
        // matches the startup registration that is still in place.
        var enabled = StartWithWindowsCheckBox.IsChecked == true;
        try { StartupRegistrationService.SetEnabled(enabled); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SecurityException or COMException)
        {
            StartWithWindowsCheckBox.IsChecked = !enabled;
            MessageBox.Show(this, "Не удалось изменить автозапуск.\n\n" + ex.Message, "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The setting is stored only after the registration change succeeded.
        _settings.Current.StartWithWindows = enabled;
        SaveSettings();
    }

    private void PrintScreenCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Checked means Windows no longer opens its snipping tool on Print Screen.
        var disabled = PrintScreenCheckBox.IsChecked == true;
        try { PrintScreenSnippingService.SetDisabled(disabled); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // On failure the box is reverted, and the hotkeys are not registered again.
            PrintScreenCheckBox.IsChecked = !disabled;
            MessageBox.Show(this, ex.Message, "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The key may have been freed for this app, or given back to Windows.
        RegisterHotkeys();
    }

    private void OpenInEditorCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // This is saved even when the editor isn't entitled; TakeScreenshot checks the entitlement
        // separately.
        _settings.Current.OpenScreenshotsInEditor = OpenInEditorCheckBox.IsChecked == true;
        SaveSettings();
    }

    /// <summary>
    /// The microphone, system audio and camera boxes share this handler, so every click rewrites
    /// all three values.
    /// </summary>
    private void AudioVideoOption_Click(object sender, RoutedEventArgs e)
    {
        _settings.Current.MicrophoneEnabled = MicrophoneCheckBox.IsChecked == true;
        _settings.Current.SystemAudioEnabled = SystemAudioCheckBox.IsChecked == true;
        _settings.Current.CameraEnabled = CameraCheckBox.IsChecked == true;
        SaveSettings();
    }

    /// <summary>
    /// LostFocus saves on leaving a box, not on every keystroke.
    /// </summary>
    private void DeviceName_LostFocus(object sender, RoutedEventArgs e) => SaveDeviceNames();

    /// <summary>
    /// Also before a recording starts and when the window closes: the box may still have focus then.
    /// </summary>
    private void SaveDeviceNames()
    {
        // Trimmed here; StartRecordingAsync treats an empty or whitespace-only name as no device.
        _settings.Current.MicrophoneDeviceName = MicrophoneNameTextBox.Text.Trim();
        _settings.Current.CameraDeviceName = CameraNameTextBox.Text.Trim();
        SaveSettings();
    }

    private void SaveSettings()
    {
        // A failed save is reported without undoing the change in Current.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Не удалось сохранить настройки.\n\n" + ex.Message, "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Videos and screenshots from their folders, newest first, without the ones removed from the list.
    /// </summary>
    private void LoadRecentMedia()
    {
        // Hidden paths are compared case-insensitively, as Windows paths are.
        var current = _settings.Current;
        var hidden = new HashSet<string>(current.HiddenMediaPaths, StringComparer.OrdinalIgnoreCase);
        // A missing folder yields no entries instead of throwing.
        IEnumerable<(FileInfo File, MediaType Type)> Files(string folder, string pattern, MediaType type) =>
            Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles(pattern).Select(file => (file, type)) : [];
        try
        {
            // Example: a video written at 10:05 comes before a screenshot written at 10:00. ToList
            // runs before ReplaceItems, so an error while reading the folders leaves the list as
            // it was.
            RecentPanel.ReplaceItems(Files(current.VideoFolder, "*.mp4", MediaType.Video)
                .Concat(Files(current.ScreenshotFolder, "*.png", MediaType.Screenshot))
                .Where(entry => !hidden.Contains(entry.File.FullName))
                .OrderByDescending(entry => entry.File.LastWriteTimeUtc)
                .Select(entry => NewMediaItem(entry.File.FullName, entry.Type))
                .ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
    }

    /// <summary>
    /// Shows the file name and its local write time as dd.MM.yyyy HH:mm.
    /// </summary>
    private static MediaItem NewMediaItem(string path, MediaType type) =>
        new(Path.GetFileName(path), File.GetLastWriteTime(path).ToString("dd.MM.yyyy HH:mm"), type, path);

    /// <summary>
    /// The file stays on disk. Only its path is remembered, so LoadRecentMedia skips it, and the
    /// Contains check keeps the path from being stored twice.
    /// </summary>
    private void RecentPanel_ItemRemoved(MediaItem item)
    {
        if (!_settings.Current.HiddenMediaPaths.Contains(item.FilePath, StringComparer.OrdinalIgnoreCase))
            _settings.Current.HiddenMediaPaths.Add(item.FilePath);
        SaveSettings();
    }

    private void OpenWithShell(ProcessStartInfo startInfo)
    {
        // Disposing the Process object only drops this app's handle; the started program keeps
        // running.
        try { using var _ = Process.Start(startInfo); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            MessageBox.Show(this, "Не удалось открыть файл.\n\n" + ex.Message, "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenEditor(string path)
    {
        // No new editor opens while an update shutdown is under way.
        if (_updateShutdown) return;
        // Checked here too, because ItemEditRequested from the recent list reaches this method
        // directly.
        if (!_licensing.Status.Entitlements.ScreenshotEditor)
        {
            MessageBox.Show(this, "Редактор скриншотов доступен в ScreenRecorder Pro.", "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ScreenshotEditorWindow editor;
        // Building the editor can fail on an unreadable or invalid file. The counter is raised
        // only after it succeeds, so a failed open never blocks updates or closing.
        try { editor = new ScreenshotEditorWindow(path, _settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException)
        {
            MessageBox.Show(this, "Не удалось открыть скриншот.\n\n" + ex.Message, "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _openEditors++;
        editor.Closed += (_, _) =>
        {
            // Lowering the count here is what MainWindow_Closing relies on after it closes each
            // editor.
            _openEditors--;
            // A copy saved into the screenshot folder joins the list.
            if (editor.WasSaved) LoadRecentMedia();
        };
        editor.Show();
    }

    private void ScreenshotButton_Click(object sender, RoutedEventArgs e) => TakeScreenshot();

    private void TakeScreenshot()
    {
        if (_updateShutdown) return;
        var folder = _settings.Current.ScreenshotFolder;
        // The name has one-second resolution, so a second screenshot within the same second gets
        // _2, then _3.
        var name = "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var path = Path.Combine(folder, name + ".png");
        try
        {
            // The screen is captured before the folder is created, so a failed capture creates
            // nothing.
            var (frame, _) = ScreenCapture.CapturePrimary(_settings.Current.CaptureCursor);
            Directory.CreateDirectory(folder);
            // Example: when Screenshot_<time>.png exists, the loop tries Screenshot_<time>_2.png
            // next.
            for (var copy = 2; File.Exists(path); copy++) path = Path.Combine(folder, $"{name}_{copy}.png");
            var encoder = new PngBitmapEncoder();
            // Bgr32: the alpha bytes GDI leaves are not meaningful.
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                PixelFormats.Bgr32, null, frame.BgraPixels, frame.Width * 4)));
            // CreateNew throws an IOException if a file appeared after the check, and that is
            // reported as a failed save.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            MessageBox.Show(this, "Не удалось сохранить скриншот.\n\n" + ex.Message, "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The screenshot is added to the list only after the file was written.
        RecentPanel.AddItem(NewMediaItem(path, MediaType.Screenshot));
        // The editor opens only when the setting is on and the licence includes it.
        if (_settings.Current.OpenScreenshotsInEditor && _licensing.Status.Entitlements.ScreenshotEditor) OpenEditor(path);
    }

    private async void RecordButton_Click(object sender, RoutedEventArgs e) => await ToggleRecordingAsync();

    private async Task ToggleRecordingAsync()
    {
        // A second press from the button or the hotkey is dropped while a start or stop is still
        // running.
        if (_recordingBusy) return;
        _recordingBusy = true;
        try
        {
            // Whether _session is set decides if this press starts or stops a recording.
            if (_session is null) await StartRecordingAsync();
            else await StopRecordingAsync(_session);
        }
        finally { _recordingBusy = false; }
    }

    private async Task StartRecordingAsync()
    {
        if (_updateShutdown) return;
        // The names are saved first so the session is built from what the boxes show now.
        SaveDeviceNames();
        var current = _settings.Current;
        var entitled = _licensing.Status.Entitlements;
        // Copied to a local, so the capture callback keeps the cursor setting from the start even
        // if it changes mid-recording.
        var captureCursor = current.CaptureCursor;
        // Each option reaches the session only if it is enabled and entitled; a device also needs
        // a non-blank name. Otherwise the session gets null or false.
        var session = new RecordingSession(() => ScreenCapture.CapturePrimary(captureCursor), current.VideoFolder,
            current.MicrophoneEnabled && entitled.Microphone && !string.IsNullOrWhiteSpace(current.MicrophoneDeviceName) ? current.MicrophoneDeviceName : null,
            current.CameraEnabled && entitled.Camera && !string.IsNullOrWhiteSpace(current.CameraDeviceName) ? current.CameraDeviceName : null,
            current.SystemAudioEnabled && entitled.SystemAudio);
        // The button shows Recording before StartAsync finishes and goes back to Idle if the start
        // fails.
        RecordButton.State = RecordingUiState.Recording;
        try
        {
            await session.StartAsync();
        }
        catch (Exception ex)
        {
            await session.DisposeAsync();
            RecordButton.State = RecordingUiState.Idle;
            MessageBox.Show(this, "Не удалось начать запись.\n\n" + ex.Message, "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Stored only after a successful start, so CanInstallUpdate and MainWindow_Closing see the
        // recording from here on.
        _session = session;
        _elapsedTimer.Start();
    }

    private async Task StopRecordingAsync(RecordingSession session)
    {
        // Stopped first, so the elapsed time freezes while the recording is saved.
        _elapsedTimer.Stop();
        RecordButton.State = RecordingUiState.Saving;
        try
        {
            // StopAsync returns the final file path, and only that file is added to the list.
            var output = await session.StopAsync();
            RecentPanel.AddItem(NewMediaItem(output, MediaType.Video));
        }
        catch (Exception ex)
        {
            // The work folder is named because a failed save leaves the parts there for recovery.
            MessageBox.Show(this, $"Не удалось сохранить запись. Её части остались в папке\n{session.WorkFolder}\n\n{ex.Message}",
                "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs whether or not saving worked: the session is disposed and forgotten, and the
            // button returns to Idle with a zero time.
            await session.DisposeAsync();
            _session = null;
            RecordButton.State = RecordingUiState.Idle;
            RecordButton.ElapsedText = "00:00:00";
        }
    }
}
