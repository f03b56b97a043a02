/*
 * A scrollable list of recent captures with a custom scroll rail in place of the hidden scrollbar,
 * plus handlers for each row's routed requests. Row events bubble up to handlers that read the
 * MediaItem from the originating MediaListItem. Delete and copy are handled here: delete removes
 * the item from Items, and copy places the file on the clipboard. Open, edit and show-in-folder
 * are forwarded through the Item* events for the host to carry out. The thumb and the scroll
 * offset track each other both ways: ScrollChanged moves the thumb through UpdateScrollIndicator,
 * and dragging the thumb sets the offset.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenRecorder.UI;

namespace ScreenRecorder.Controls;

public partial class RecentMediaPanel : UserControl
{
    public RecentMediaPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The ItemsControl binds to this collection, so changing it updates the list directly.
    /// </summary>
    public ObservableCollection<MediaItem> Items { get; } = [];

    /// <summary>
    /// Raised after the item has left Items; this panel does not touch the file on disk.
    /// </summary>
    public event Action<MediaItem>? ItemRemoved;

    public event Action<MediaItem>? ItemEditRequested;

    public event Action<MediaItem>? ItemOpenRequested;

    public event Action<MediaItem>? ItemShowInFolderRequested;

    public void ReplaceItems(IEnumerable<MediaItem> items)
    {
        // Clears and then adds items one at a time, so each add raises its own collection change.
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }
    }

    public void AddItem(MediaItem item)
    {
        // Inserting at index 0 keeps the newest capture at the top.
        Items.Insert(0, item);
    }

    private void RecentMediaPanel_Loaded(object sender, RoutedEventArgs e)
    {
        // Deferred to Loaded priority so layout has run and ActualHeight and ScrollableHeight hold
        // measured values.
        _ = Dispatcher.BeginInvoke(UpdateScrollIndicator, DispatcherPriority.Loaded);
    }

    private void RecentScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateScrollIndicator();
    }

    private void IndicatorTrack_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateScrollIndicator();
    }

    private void ScrollUpButton_Click(object sender, RoutedEventArgs e)
    {
        RecentScrollViewer.LineUp();
    }

    private void ScrollDownButton_Click(object sender, RoutedEventArgs e)
    {
        RecentScrollViewer.LineDown();
    }

    /// <summary>
    /// A click above the thumb pages up, a click below it pages down, and a click on the thumb
    /// itself does nothing.
    /// </summary>
    private void IndicatorTrack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(IndicatorTrack);
        var thumbTop = Canvas.GetTop(ScrollIndicator);

        if (point.Y < thumbTop)
        {
            RecentScrollViewer.PageUp();
        }
        else if (point.Y > thumbTop + ScrollIndicator.ActualHeight)
        {
            RecentScrollViewer.PageDown();
        }

        e.Handled = true;
    }

    private void ScrollIndicator_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // With a 200-pixel track and a 40-pixel thumb, the thumb can travel from 0 to 160.
        var maxThumbTop = Math.Max(0, IndicatorTrack.ActualHeight - ScrollIndicator.ActualHeight);

        if (maxThumbTop <= 0 || RecentScrollViewer.ScrollableHeight <= 0)
        {
            return;
        }

        var thumbTop = Canvas.GetTop(ScrollIndicator);
        var newTop = Math.Clamp(thumbTop + e.VerticalChange, 0, maxThumbTop);

        Canvas.SetTop(ScrollIndicator, newTop);
        // Dragging the thumb to 80 of 160 scrolls to half of ScrollableHeight; the resulting
        // ScrollChanged then sets the same thumb top again.
        RecentScrollViewer.ScrollToVerticalOffset((newTop / maxThumbTop) * RecentScrollViewer.ScrollableHeight);
    }

    private void UpdateScrollIndicator()
    {
        // Returns early if any named element is not yet assigned.
        if (IndicatorRail is null ||
            IndicatorTrack is null ||
            ScrollIndicator is null ||
            RecentScrollViewer is null)
        {
            return;
        }

        var isScrollable = RecentScrollViewer.ScrollableHeight > 0 &&
                           IndicatorTrack.ActualHeight > ScrollIndicator.ActualHeight;

        // Hidden rather than Collapsed keeps the rail's 14-pixel column reserved, so the list
        // width does not change when scrolling becomes possible.
        IndicatorRail.Visibility = isScrollable ? Visibility.Visible : Visibility.Hidden;

        if (!isScrollable)
        {
            Canvas.SetTop(ScrollIndicator, 0);
            return;
        }

        var maxThumbTop = IndicatorTrack.ActualHeight - ScrollIndicator.ActualHeight;
        // Offset 50 of a scrollable 200 gives a ratio of 0.25, which places the thumb at 40 on a
        // 160-pixel travel.
        var ratio = RecentScrollViewer.VerticalOffset / RecentScrollViewer.ScrollableHeight;
        Canvas.SetTop(ScrollIndicator, Math.Clamp(ratio * maxThumbTop, 0, maxThumbTop));
    }

    private void MediaItem_DeleteRequested(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is MediaListItem item && item.Item is { } media)
        {
            // The item is removed from Items before ItemRemoved is raised.
            Items.Remove(media);
            ItemRemoved?.Invoke(media);
        }

        e.Handled = true;
    }

    private void MediaItem_CopyRequested(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not MediaListItem item || item.Item is not { } media)
        {
            // Returns without marking the event handled, so it keeps bubbling.
            return;
        }

        try
        {
            // The explicit check turns a missing file into the warning shown by the catch below.
            if (!File.Exists(media.FilePath))
            {
                throw new FileNotFoundException("Файл больше не существует.", media.FilePath);
            }

            var data = new DataObject();
            var files = new StringCollection { media.FilePath };
            // The clipboard gets the file as a drop list and its path as text, plus the decoded
            // image for screenshots; copy: true keeps the data available after this application
            // exits.
            data.SetFileDropList(files);
            data.SetText(media.FilePath);
            if (media.Type == MediaType.Screenshot)
            {
                data.SetImage(LoadBitmap(media.FilePath));
            }

            Clipboard.SetDataObject(data, copy: true);
            item.ShowCopyFeedback();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            // Only the exception types named in the filter are shown as a warning; any other
            // exception propagates.
            MessageBox.Show(Window.GetWindow(this), $"Не удалось скопировать файл.\n\n{exception.Message}", "ScreenRecorder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        e.Handled = true;
    }

    private void MediaItem_EditRequested(object sender, RoutedEventArgs e)
    {
        // Edit is forwarded only for screenshots; for other types the request is still marked
        // handled but nothing happens.
        if (e.OriginalSource is MediaListItem item && item.Item is { Type: MediaType.Screenshot } media)
        {
            ItemEditRequested?.Invoke(media);
        }

        e.Handled = true;
    }

    private void MediaItem_OpenRequested(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is MediaListItem item && item.Item is { } media)
        {
            ItemOpenRequested?.Invoke(media);
        }

        e.Handled = true;
    }

    private void MediaItem_ShowInFolderRequested(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is MediaListItem item && item.Item is { } media)
        {
            ItemShowInFolderRequested?.Invoke(media);
        }

        e.Handled = true;
    }

    internal static BitmapImage LoadBitmap(string filePath)
    {
        // FileShare.ReadWrite lets the file be opened even while another handle is writing to it.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image during EndInit, so the stream can be disposed when this
        // method returns; Freeze then makes the bitmap read-only.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
