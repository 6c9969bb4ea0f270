/*
 * Starts the WPF app: it clears update leftovers, sets the UI language from the current culture,
 * hooks a global error handler and a click handler for every tab, loads branding and the saved
 * theme, then opens the main window with the command-line arguments. Unhandled UI exceptions are
 * logged and shown while the app keeps running. On exit a pending update restart is triggered.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using NeoFiles.Dialogs;
using NeoFiles.Services;

namespace NeoFiles;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UpdateService.CleanupLeftovers();
        try
        {
            // OverrideMetadata throws InvalidOperationException when metadata for this type was
            // already overridden, so a second call is ignored.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        }
        catch (InvalidOperationException)
        {
            // bereits gesetzt
        }

        DispatcherUnhandledException += OnUnhandledException;
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TabItem), UIElement.PreviewMouseLeftButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnTabItemMouseDown));
        CompanyBranding.Initialize();
        LoadTheme(AppSettings.Load().Theme);

        var window = new MainWindow(e.Args);
        MainWindow = window;
        window.Show();
    }

    /// <summary>Wird beim Themenwechsel neu gesetzt.</summary>
    public static bool IsDark { get; private set; }

    public static void LoadTheme(string theme)
    {
        // Only "Dark" in any casing picks Dark; anything else, including null, gives Neon, e.g.
        // "Light" becomes Neon.
        var t = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Neon";
        IsDark = t == "Dark";
        // Clearing first keeps one theme dictionary merged, so switching themes does not stack old
        // resources.
        Current.Resources.MergedDictionaries.Clear();
        Current.Resources.MergedDictionaries.Add(CompanyBranding.LoadTheme(
            new Uri($"pack://application:,,,/NeoFiles;component/Themes/{t}.xaml")));
    }

    /// <summary>Ein einzelner Klick wählt einen nicht fokussierbaren Reiter aus.</summary>
    private static void OnTabItemMouseDown(object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // Focusable tabs select themselves on click.
        if (sender is System.Windows.Controls.TabItem t
            && !t.Focusable && !t.IsSelected && t.IsEnabled)
            t.IsSelected = true;
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the app running instead of terminating.
        e.Handled = true;
        // Unbehandelte Fehler nicht nur anzeigen, sondern in eine Datei schreiben:
        // ein abstürzendes Release ohne irgendein Fehlerlog ist im Feld nicht diagnostizierbar.
        try
        {
            // Logging failures are swallowed so the dialog still appears.
            File.AppendAllText(Path.Combine(AppPaths.Root, "fehler.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\n\n");
        }
        catch { }

        try
        {
            MessageDialog.Show(MainWindow, "Unerwarteter Fehler",
                "Es ist ein unerwarteter Fehler aufgetreten. Ihr Dokument ist noch geöffnet – speichern Sie am besten unter einem neuen Namen.\n\n" +
                e.Exception.Message,
                MessageBoxButton.OK, DialogIcon.Error);
        }
        catch
        {
            // Plain fallback if the custom dialog itself throws.
            MessageBox.Show(e.Exception.ToString(), "NeoFiles – Fehler");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UpdateService.RestartIfPending();
        base.OnExit(e);
    }
}
