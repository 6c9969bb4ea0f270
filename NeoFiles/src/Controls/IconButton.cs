using System.Windows;
using System.Windows.Controls;

namespace NeoFiles.Controls;

/// <summary>A button that shows a glyph of the "Segoe MDL2 Assets" font.</summary>
public class IconButton : Button
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(IconButton),
        new PropertyMetadata("", (d, e) => ((IconButton)d).Content = e.NewValue));

    public IconButton()
    {
        FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
        FontSize = 14;
        Margin = new Thickness(0, 0, 2, 0);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }
}
