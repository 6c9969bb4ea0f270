using System.Windows;
using System.Windows.Controls;

namespace NeoFiles.Controls;

/// <summary>
/// Base window of the tool windows and dialogs: background and text from the theme, so both
/// follow a theme switch at runtime.
/// </summary>
public class NeonWindow : Window
{
    public NeonWindow()
    {
        SetResourceReference(BackgroundProperty, "Bg0");
        SetResourceReference(ForegroundProperty, "Text");
        // Text elements that set no colour of their own take the window's text colour.
        var text = new Style(typeof(TextBlock));
        text.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text")));
        Resources[typeof(TextBlock)] = text;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        FontSize = 13;
        Padding = new Thickness(16);
        UseLayoutRounding = true;
    }
}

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
