/*
 * Offers one update from a manifest. It downloads the installer into a fresh directory guarded by
 * an exclusive lock file, then allows install once MainWindow reports CanInstallUpdate, checked by
 * polling. Install checks the file again, releases the lock, starts the launcher and hands off to
 * MainWindow's shutdown. The fields _download, _installing, _handedOff and _closed decide how
 * closing interacts with a download or install in progress. Cleanup deletes the directory unless
 * the launcher has taken it over.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ScreenRecorder.Updates;

namespace ScreenRecorder.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateManifest _manifest;
        private readonly UpdateClient _client;
        private readonly MainWindow _main;
        /// <summary>
        /// Nothing here is told when MainWindow's state changes, so install readiness is checked
        /// again every 300 ms.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Cancelled from outside; every download and install step is linked to it.
        /// </summary>
        private readonly CancellationToken _lifetime;
        private CancellationTokenSource? _download;
        private string? _directory;
        private string? _installer;
        /// <summary>
        /// Handle to active.lock opened with FileShare.None. It is held from download until just
        /// before the launcher starts, and Cleanup also disposes it.
        /// </summary>
        private FileStream? _lease;
        private bool _installing;
        /// <summary>
        /// Once true, the launcher owns the files, so closing must leave them in place.
        /// </summary>
        private bool _handedOff;
        private bool _closed;

        public UpdateWindow(UpdateManifest manifest, UpdateClient client, MainWindow main,
            CancellationToken lifetime)
        {
            InitializeComponent();
            _manifest = manifest;
            _client = client;
            _main = main;
            _lifetime = lifetime;
            Versions.Text = $"{UpdateCoordinator.CurrentVersion} → {manifest.Version}";
            // Megabytes are decimal here: 52,400,000 bytes shows as 52.4.
            Details.Text = $"Канал: {manifest.Channel} · {manifest.SizeBytes / 1_000_000.0:0.0} МБ " +
                $"({manifest.SizeBytes:N0} байт)";
            Notes.Text = manifest.ReleaseNotes;
            if (manifest.Mandatory) Heading.Text = "Важное обновление";
            try
            {
                // If the install check throws, the window is treated as portable and the notice is
                // shown.
                PortableNotice.Visibility = UpdateCoordinator.IsInstalled()
                    ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { PortableNotice.Visibility = Visibility.Visible; }
            _timer.Tick += (_, _) => RefreshInstallState();
            _timer.Start();
        }

        private void RefreshInstallState()
        {
            // Only a verified download that is not yet installing updates the button and status.
            if (_installer == null || _installing) return;
            InstallButton.IsEnabled = _main.CanInstallUpdate;
            Status.Text = _main.CanInstallUpdate
                ? "Файл проверен. Можно установить обновление."
                : "Сначала завершите запись, сохранение, выбор области и закройте редактор или настройки.";
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            // _download also marks "download in progress" for Later_Click and OnClosing, so a
            // second click is ignored.
            if (_download != null) return;
            // Linked so that app shutdown cancels the download too. It is disposed at method exit,
            // after the finally block has cleared _download.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
            _download = cancellation;
            DownloadButton.IsEnabled = false;
            LaterButton.Content = "Отменить";
            Progress.Visibility = Visibility.Visible;
            Progress.Value = 0;
            try
            {
                _directory = UpdateFiles.CreateDirectory();
                // CreateNew throws if the lock file already exists; the catch then runs Cleanup
                // and deletes the directory.
                _lease = new FileStream(Path.Combine(_directory, "active.lock"),
                    FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                Status.Text = "Загрузка обновления…";
                _installer = await _client.DownloadAsync(_manifest, _directory, new System.Progress<double>(value =>
                {
                    // Progress reports that arrive after the window has closed are ignored.
                    if (_closed) return;
                    Progress.Value = value;
                    Status.Text = value >= 100 ? "Проверка размера и SHA-256…" : $"Загрузка: {value:0}%";
                }), cancellation.Token);
                // OnClosing skipped Cleanup while the download was active, so the files are
                // removed here.
                if (_closed)
                {
                    Cleanup();
                    return;
                }
                DownloadButton.Visibility = Visibility.Collapsed;
                InstallButton.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Cleanup();
                if (!_closed)
                    Status.Text = cancellation.IsCancellationRequested
                        ? "Загрузка отменена."
                        : UpdateCoordinator.DescribeError(ex);
                DownloadButton.Content = "Скачать повторно";
            }
            finally
            {
                _download = null;
                DownloadButton.IsEnabled = true;
                LaterButton.Content = "Позже";
            }
            // This runs after failure or cancellation too. Cleanup has cleared _installer then, so
            // the call returns without changes.
            RefreshInstallState();
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // If MainWindow refuses to begin shutdown, nothing changes and the user can retry.
            if (_installer == null || _installing || !_main.TryBeginUpdateShutdown()) return;
            _installing = true;
            InstallButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            try
            {
                Status.Text = "Подготовка установки…";
                // The size and SHA-256 are checked again because the file sits on disk between
                // download and install.
                await UpdateFiles.VerifyAsync(_installer, _manifest.SizeBytes, _manifest.Sha256, _lifetime);
                _lease?.Dispose();
                _lease = null;
                await UpdateCoordinator.StartLauncherAsync(_installer, _manifest, _lifetime);
                // Set before CompleteUpdateShutdown so that OnClosing lets the window close and
                // leaves the installer for the launcher.
                _handedOff = true;
                _main.CompleteUpdateShutdown();
            }
            catch (Exception ex)
            {
                // Any failure undoes the shutdown request and deletes the files, so the user must
                // download again.
                _main.CancelUpdateShutdown();
                _installing = false;
                Cleanup();
                InstallButton.Visibility = Visibility.Collapsed;
                DownloadButton.Visibility = Visibility.Visible;
                DownloadButton.Content = "Скачать повторно";
                LaterButton.IsEnabled = true;
                Status.Text = UpdateCoordinator.DescribeError(ex);
            }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            // During a download, Later acts as cancel. The download's own catch then cleans up.
            if (_download != null) _download.Cancel();
            else Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ChangedButton == MouseButton.Left) DragMove(); }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is refused while an install is in progress and not yet handed off.
            if (_installing && !_handedOff)
            {
                e.Cancel = true;
                return;
            }
            _closed = true;
            _timer.Stop();
            _download?.Cancel();
            // An active download owns the lease and directory; closing only cancels it,
            // and it cleans up once the await unwinds.
            if (_download == null && !_handedOff) Cleanup();
            base.OnClosing(e);
        }

        private void Cleanup()
        {
            _lease?.Dispose();
            _lease = null;
            _installer = null;
            if (_directory != null) UpdateFiles.TryDelete(_directory);
            _directory = null;
        }
    }
}
