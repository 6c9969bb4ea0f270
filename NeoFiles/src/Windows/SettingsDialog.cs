/*
 * Builds a modal two-column form seeded from an AppSettings instance, with display, window-element
 * and operation checkboxes plus editor and terminal text fields. The settings object is written
 * only inside the "Übernehmen" callback, which copies every control state back and then calls
 * Accept. Closing the dialog any other way leaves the settings untouched. Show creates the dialog
 * under an owner window and returns true only when ShowDialog reports true.
 */
using System.Windows;
using System.Windows.Controls;
using NeoFiles.Dialogs;
using NeoFiles.Services;

namespace NeoFiles.Windows;

/// <summary>
/// Einstellungen - Anzeige, Fensterelemente, Bedienung und Programme.
/// Die Werte werden mit „Übernehmen“ in die Einstellungen geschrieben.
/// </summary>
public sealed class SettingsDialog : FormDialog
{
    private SettingsDialog(AppSettings s)
    {
        Title = "Einstellungen";

        // The fixed 760 width, split by a 24-unit spacer column between two star columns, gives
        // the left and right panels equal halves.
        var grid = new Grid { Width = 760 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var left = new StackPanel();
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        left.Children.Add(Caption("ANZEIGE"));

        // Each call appends one checkbox to the given panel, so panel order follows call order.
        // The returned control is kept so its state can be read back when the values are applied.
        CheckBox Cb(Panel p, string text, bool value)
        {
            var c = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
            p.Children.Add(c);
            return c;
        }

        var hidden = Cb(left, "Versteckte Dateien anzeigen", s.ShowHidden);
        var system = Cb(left, "Systemdateien anzeigen", s.ShowSystem);
        var natural = Cb(left, "Natürliche Sortierung (Datei2 vor Datei10)", s.NaturalSort);
        var compact = Cb(left, "Kompakte Zeilen", s.CompactRows);
        var shortSize = Cb(left, "Größen kurz anzeigen (KB, MB)", s.SizeShort);
        left.Children.Add(Caption("FENSTERELEMENTE"));
        var toolbar = Cb(left, "Buttonleiste", s.ShowToolbar);
        var drives = Cb(left, "Laufwerksknöpfe", s.ShowDriveButtons);
        var cmd = Cb(left, "Befehlszeile", s.ShowCommandLine);
        var fkeys = Cb(left, "Funktionstastenleiste", s.ShowFunctionKeys);
        right.Children.Add(Caption("BEDIENUNG"));
        var quick = Cb(right, "Buchstaben starten die Schnellsuche (sonst Befehlszeile)", s.QuickSearchLetters);
        var recycle = Cb(right, "Löschen in den Papierkorb (Umschalt+F8 = endgültig)", s.DeleteToRecycleBin);
        var confirm = Cb(right, "Löschen bestätigen", s.ConfirmDelete);
        var copyDlg = Cb(right, "Dialog beim Kopieren/Verschieben anzeigen", s.ShowCopyDialog);
        var folders = Cb(right, "„Alles markieren“ markiert auch Ordner", s.SelectFoldersWithGroup);
        right.Children.Add(Caption("PROGRAMME"));
        var editor = Field(right, "Editor (F4)", s.Editor);
        var terminal = Field(right, "Eingabeaufforderung", s.Terminal);
        var hint = new TextBlock
        {
            Text = "Einstellungen werden portabel gespeichert in: " + AppPaths.Root,
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 14, 0, 0)
        };
        // A resource reference, unlike a fixed brush, keeps the hint colour bound to whatever
        // "TextMute" resolves to at runtime.
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        right.Children.Add(hint);
        right.Children.Add(Buttons("Übernehmen", () =>
        {
            // IsChecked is a nullable bool, so comparing with true turns both unchecked and
            // indeterminate (null) into false.
            s.ShowHidden = hidden.IsChecked == true;
            s.ShowSystem = system.IsChecked == true;
            s.NaturalSort = natural.IsChecked == true;
            s.CompactRows = compact.IsChecked == true;
            s.SizeShort = shortSize.IsChecked == true;
            s.ShowToolbar = toolbar.IsChecked == true;
            s.ShowDriveButtons = drives.IsChecked == true;
            s.ShowCommandLine = cmd.IsChecked == true;
            s.ShowFunctionKeys = fkeys.IsChecked == true;
            s.QuickSearchLetters = quick.IsChecked == true;
            s.DeleteToRecycleBin = recycle.IsChecked == true;
            s.ConfirmDelete = confirm.IsChecked == true;
            s.ShowCopyDialog = copyDlg.IsChecked == true;
            s.SelectFoldersWithGroup = folders.IsChecked == true;
            // The editor path is only trimmed and may be stored empty.
            s.Editor = editor.Text.Trim();
            // A blank or whitespace-only entry falls back to "cmd.exe", so Terminal is never saved
            // empty.
            s.Terminal = terminal.Text.Trim().Length > 0 ? terminal.Text.Trim() : "cmd.exe";
            Accept();
        }));
        grid.Children.Add(left);
        grid.Children.Add(right);
        Content = grid;
    }

    /// <summary>
    /// True only when Accept ran through "Übernehmen"; callers can use this to decide whether to
    /// re-apply settings.
    /// </summary>
    public static bool Show(Window owner, AppSettings s) => new SettingsDialog(s) { Owner = owner }.ShowDialog() == true;
}
