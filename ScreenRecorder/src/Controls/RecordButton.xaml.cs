/*
 * A record button that shows elapsed time and hotkey text through bindings on its inner button. It
 * re-raises the inner button's click as its own bubbling Click routed event with itself as the
 * source. State holds a RecordingUiState, defaulting to Idle, and is only stored by this class.
 */
using System.Windows;
using System.Windows.Controls;
using ScreenRecorder.UI;

namespace ScreenRecorder.Controls;

public partial class RecordButton : UserControl
{
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(RecordingUiState), typeof(RecordButton), new PropertyMetadata(RecordingUiState.Idle));

    /// <summary>
    /// "00:00:00" is shown until a caller sets the elapsed text.
    /// </summary>
    public static readonly DependencyProperty ElapsedTextProperty =
        DependencyProperty.Register(nameof(ElapsedText), typeof(string), typeof(RecordButton), new PropertyMetadata("00:00:00"));

    public static readonly DependencyProperty HotkeyTextProperty =
        DependencyProperty.Register(nameof(HotkeyText), typeof(string), typeof(RecordButton), new PropertyMetadata("Ctrl + Shift + PrtSc"));

    public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
        nameof(Click),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(RecordButton));

    public RecordButton()
    {
        InitializeComponent();
    }

    public RecordingUiState State
    {
        get => (RecordingUiState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string ElapsedText
    {
        get => (string)GetValue(ElapsedTextProperty);
        set => SetValue(ElapsedTextProperty, value);
    }

    public string HotkeyText
    {
        get => (string)GetValue(HotkeyTextProperty);
        set => SetValue(HotkeyTextProperty, value);
    }

    public event RoutedEventHandler Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    private void HitTarget_Click(object sender, RoutedEventArgs e)
    {
        // The inner button's Click is not marked handled, so both that event and this control's
        // Click bubble to ancestors.
        RaiseEvent(new RoutedEventArgs(ClickEvent, this));
    }
}
