/*
 * A Button subclass that carries an icon geometry and a stroke-only flag for its template to draw,
 * adding no behaviour of its own. The static constructor points its default style key at its own
 * type, so a style keyed on ToolbarIconButton defines its look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScreenRecorder.Controls;

public sealed class ToolbarIconButton : Button
{
    public static readonly DependencyProperty IconDataProperty =
        DependencyProperty.Register(nameof(IconData), typeof(Geometry), typeof(ToolbarIconButton));

    /// <summary>
    /// Defaults to false; only stored here for the template or style to read.
    /// </summary>
    public static readonly DependencyProperty IsStrokeOnlyProperty =
        DependencyProperty.Register(nameof(IsStrokeOnly), typeof(bool), typeof(ToolbarIconButton), new PropertyMetadata(false));

    static ToolbarIconButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolbarIconButton), new FrameworkPropertyMetadata(typeof(ToolbarIconButton)));
    }

    public Geometry? IconData
    {
        get => (Geometry?)GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    public bool IsStrokeOnly
    {
        get => (bool)GetValue(IsStrokeOnlyProperty);
        set => SetValue(IsStrokeOnlyProperty, value);
    }
}
