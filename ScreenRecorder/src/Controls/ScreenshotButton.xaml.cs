/*
 * A screenshot button that shows its hotkey text, "PrtSc" by default, on an inner button. It
 * re-raises that button's click as its own bubbling Click event sourced from itself. IsPulseActive
 * defaults to false and is only stored here, for bindings or styles to read.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScreenRecorder.Controls;

public partial class ScreenshotButton : UserControl
{
    public static readonly DependencyProperty IsPulseActiveProperty =
        DependencyProperty.Register(nameof(IsPulseActive), typeof(bool), typeof(ScreenshotButton), new PropertyMetadata(false));

    public static readonly DependencyProperty HotkeyTextProperty =
        DependencyProperty.Register(nameof(HotkeyText), typeof(string), typeof(ScreenshotButton), new PropertyMetadata("PrtSc"));

    public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
        nameof(Click),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(ScreenshotButton));

    public ScreenshotButton()
    {
        InitializeComponent();
    }

    public bool IsPulseActive
    {
        get => (bool)GetValue(IsPulseActiveProperty);
        set => SetValue(IsPulseActiveProperty, value);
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
        // The inner Click stays unhandled, so ancestors can receive both it and this control's
        // Click.
        RaiseEvent(new RoutedEventArgs(ClickEvent, this));
    }
}
