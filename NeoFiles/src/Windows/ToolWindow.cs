/*
 * Supplies a base window for tool dialogs plus static helpers that create labels, buttons, list
 * grids and bordered cards. Colors and styles are attached by resource key, so the elements take
 * their look from the application's resources rather than fixed values.
 */
using System.Windows;
using System.Windows.Controls;
using NeoFiles.Controls;

namespace NeoFiles.Windows;

/// <summary>
/// Base window for the larger tools: a resizable NeonWindow with shared
/// building blocks for labels, buttons, grids and cards.
/// </summary>
public class ToolWindow : NeonWindow
{
    /// <summary>
    /// Sets a manual, resizable size that never exceeds the screen's work area.
    /// </summary>
    public ToolWindow(string title, double width, double height)
    {
        Title = title;
        SizeToContent = SizeToContent.Manual;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // Clamps to 95 % of the work-area width: asking for 1150 on a 1000-pixel work area gives
        // 950.
        Width = Math.Min(width, SystemParameters.WorkArea.Width * 0.95);
        Height = Math.Min(height, SystemParameters.WorkArea.Height * 0.92);
        ShowInTaskbar = true;
    }

    /// <summary>
    /// The brush parameter is a resource key, not a color.
    /// </summary>
    protected static TextBlock Label(string text, string brush = "TextDim")
    {
        var t = new TextBlock
        {
            Text = text,
            Margin = new Thickness(0, 6, 0, 3),
            FontSize = 12
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }
    protected static TextBlock CaptionText(string text)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = 10,
            Margin = new Thickness(0, 12, 0, 6)
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        return t;
    }
    /// <summary>
    /// Attaches the handler and, when primary is set, the "PrimaryButton" style; every button gets
    /// a 6-pixel left margin to space it in a row.
    /// </summary>
    protected static Button Btn(string text, RoutedEventHandler click, bool primary = false)
    {
        var b = new Button { Content = text, Margin = new Thickness(6, 0, 0, 0) };
        if (primary) b.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        b.Click += click;
        return b;
    }
    /// <summary>
    /// Turns each (header, property name, width) tuple into a GridView column bound to that
    /// property of the row object.
    /// </summary>
    protected static ListView MakeGrid(params (string header, string binding, double width)[] columns)
    {
        var list = new ListView();
        list.SetResourceReference(FrameworkElement.StyleProperty, "GridList");
        list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "GridRow");
        var view = new GridView();
        foreach ((string header, string binding, double width) in columns)
            view.Columns.Add(new GridViewColumn
            {
                Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(binding), Width = width
            });
        list.View = view;
        VirtualizingPanel.SetIsVirtualizing(list, true);
        return list;
    }
    /// <summary>
    /// Wraps a child in a rounded, one-pixel border whose brushes come from the "Line" and "Bg0"
    /// resources; ClipToBounds keeps the child from drawing outside the border.
    /// </summary>
    protected static Border Card(UIElement child)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        b.Child = child;
        b.ClipToBounds = true;
        b.SetResourceReference(Border.BorderBrushProperty, "Line");
        b.SetResourceReference(Border.BackgroundProperty, "Bg0");
        return b;
    }
}
