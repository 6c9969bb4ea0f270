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
