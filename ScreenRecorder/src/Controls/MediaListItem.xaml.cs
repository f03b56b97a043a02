/*
 * One row of the recent-captures list, showing a capture's file path next to edit, show-in-folder,
 * copy and delete buttons. Each button click and a double-click on the row raise a bubbling routed
 * event whose source is this control, and the click that caused it is marked handled. A parent
 * then reads Item from that source and does the actual work. After a successful copy the parent
 * calls ShowCopyFeedback, which dims the copy button until a 700 ms timer restores it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenRecorder.UI;

namespace ScreenRecorder.Controls;

public partial class MediaListItem : UserControl
{
    /// <summary>
    /// Holds the MediaItem this row stands for; the XAML binds the displayed text to Item.FilePath.
    /// </summary>
    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.Register(nameof(Item), typeof(MediaItem), typeof(MediaListItem));

    public static readonly RoutedEvent DeleteRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(DeleteRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaListItem));

    public static readonly RoutedEvent CopyRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(CopyRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaListItem));

    public static readonly RoutedEvent EditRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(EditRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaListItem));

    public static readonly RoutedEvent ShowInFolderRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(ShowInFolderRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaListItem));

    public static readonly RoutedEvent OpenRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(OpenRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaListItem));

    /// <summary>
    /// One-shot timer: its Tick handler stops it before restoring the copy button's look.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _copyFeedbackTimer;

    public MediaListItem()
    {
        InitializeComponent();
        _copyFeedbackTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _copyFeedbackTimer.Tick += (_, _) =>
        {
            _copyFeedbackTimer.Stop();
            CopyButton.Opacity = 1;
            CopyButton.ToolTip = "Копировать";
        };
    }

    public MediaItem? Item
    {
        get => (MediaItem?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    public event RoutedEventHandler DeleteRequested
    {
        add => AddHandler(DeleteRequestedEvent, value);
        remove => RemoveHandler(DeleteRequestedEvent, value);
    }

    public event RoutedEventHandler CopyRequested
    {
        add => AddHandler(CopyRequestedEvent, value);
        remove => RemoveHandler(CopyRequestedEvent, value);
    }

    public event RoutedEventHandler EditRequested
    {
        add => AddHandler(EditRequestedEvent, value);
        remove => RemoveHandler(EditRequestedEvent, value);
    }

    public event RoutedEventHandler ShowInFolderRequested
    {
        add => AddHandler(ShowInFolderRequestedEvent, value);
        remove => RemoveHandler(ShowInFolderRequestedEvent, value);
    }

    public event RoutedEventHandler OpenRequested
    {
        add => AddHandler(OpenRequestedEvent, value);
        remove => RemoveHandler(OpenRequestedEvent, value);
    }

    private void ItemSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks open the item, and clicks that start inside any Button are ignored,
        // so double-clicking an action button does not also raise OpenRequested.
        if (e.ClickCount != 2 || IsInsideButton(e.OriginalSource as DependencyObject))
        {
            return;
        }

        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(OpenRequestedEvent, this));
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(CopyRequestedEvent, this));
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(EditRequestedEvent, this));
    }

    private void ShowInFolderButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(ShowInFolderRequestedEvent, this));
    }

    /// <summary>
    /// Stopping before starting restarts the countdown, so repeated copies keep the button dimmed
    /// until 700 ms after the latest one.
    /// </summary>
    public void ShowCopyFeedback()
    {
        CopyButton.Opacity = 0.5;
        CopyButton.ToolTip = "Готово";
        _copyFeedbackTimer.Stop();
        _copyFeedbackTimer.Start();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(DeleteRequestedEvent, this));
    }

    /// <summary>
    /// Walks visual parents from the clicked element upward and returns true at the first Button it
    /// meets, or false once the top of the tree is reached.
    /// </summary>
    private static bool IsInsideButton(DependencyObject? element)
    {
        for (; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is Button)
            {
                return true;
            }
        }

        return false;
    }
}
