/*
 * Asks where to save a copy of an edited screenshot: a path that the user types or picks with the
 * save-file dialog. The chosen folder is handed to the caller's callback so it can be remembered;
 * SelectedPath holds the file once the dialog closes with true.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ScreenRecorder.Views;

public partial class ScreenshotSaveWindow : Window
{
    private readonly Action<string> _rememberFolder;

    public ScreenshotSaveWindow(string suggestedPath, Action<string> rememberFolder, bool saveToClipboard)
    {
        InitializeComponent();
        _rememberFolder = rememberFolder;
        PathTextBox.Text = suggestedPath;
    }

    public string? SelectedPath { get; private set; }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png",
            DefaultExt = ".png",
            // The copy never replaces a file, so the dialog does not offer to.
            OverwritePrompt = false,
            InitialDirectory = Path.GetDirectoryName(PathTextBox.Text) ?? string.Empty,
            FileName = Path.GetFileName(PathTextBox.Text)
        };
        if (dialog.ShowDialog(this) == true) PathTextBox.Text = dialog.FileName;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var path = PathTextBox.Text.Trim();
        if (!Path.IsPathFullyQualified(path) || Path.GetDirectoryName(path) is not { } folder || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "Укажите существующую папку и имя файла.", "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _rememberFolder(folder);
        SelectedPath = path;
        DialogResult = true;
    }
}
