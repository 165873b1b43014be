using System.Windows;
using System.Windows.Controls;

namespace MileVik.Viewer.Controls;

/// <summary>
///     A button that shows a Segoe MDL2 glyph, set through the <see cref="Icon" /> dependency property.
/// </summary>
public class IconButton : Button
{
    /// <summary>
    /// Default is an empty string, so the template shows no glyph until one is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(IconButton), new PropertyMetadata(string.Empty));

    static IconButton()
    {
        // Points the control at its own default style instead of the plain Button style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IconButton), new FrameworkPropertyMetadata(typeof(IconButton)));
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
