/*
 * A Button subclass that carries an icon geometry and an active flag for its control template to
 * draw, adding no behaviour of its own. The static constructor points its default style key at its
 * own type, so its look comes from a style keyed on OptionIconButton.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScreenRecorder.Controls;

public sealed class OptionIconButton : Button
{
    public static readonly DependencyProperty IconDataProperty =
        DependencyProperty.Register(nameof(IconData), typeof(Geometry), typeof(OptionIconButton));

    /// <summary>
    /// Defaults to false; only stored here for the template or style to read.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(OptionIconButton), new PropertyMetadata(false));

    static OptionIconButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(OptionIconButton), new FrameworkPropertyMetadata(typeof(OptionIconButton)));
    }

    public Geometry? IconData
    {
        get => (Geometry?)GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }
}
