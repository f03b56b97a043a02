/*
 * Holds one captured file for display in the UI. Everything is fixed at construction except the
 * thumbnail, which can arrive later and notifies bindings when it does.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ScreenRecorder.UI;

public sealed class MediaItem : INotifyPropertyChanged
{
    private ImageSource? _thumbnail;

    public MediaItem(string title, string timestamp, MediaType type, string filePath)
    {
        Title = title;
        Timestamp = timestamp;
        Type = type;
        FilePath = filePath;
    }

    public string Title { get; }

    public string Timestamp { get; }

    public MediaType Type { get; }

    public string FilePath { get; }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Assigning the same instance raises no event, so re-assigning a thumbnail does not
            // refresh bindings.
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
