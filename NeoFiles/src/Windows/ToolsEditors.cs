/*
 * Two list editors, one for user buttons and one for hotlist bookmarks, share the same pattern.
 * Each copies the settings list into working entries, so nothing reaches the settings until
 * "Übernehmen" is pressed. A ListBox shows the entries, and cur names the entry whose values sit
 * in the text fields. Fill writes those fields back into cur, so it has to run before cur changes,
 * before the list is reordered and before saving; otherwise typed edits are lost. Show rebinds the
 * list to refresh the displayed names, and apply filters out incomplete entries before storing the
 * list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NeoFiles.Dialogs;
using NeoFiles.Services;

namespace NeoFiles.Windows;

/// <summary>
/// Buttonleiste anpassen - frei definierbare Schaltflächen mit
/// Platzhaltern (%P, %T, %N, %F, %S, %L).
/// </summary>
public sealed class ButtonBarDialog : FormDialog
{
    private ButtonBarDialog(AppSettings s)
    {
        Title = "Buttonleiste anpassen";
        // Each button is copied field by field, so editing or reordering here never touches the
        // objects in s.UserButtons. Cancelling the dialog discards all changes.
        var items = s.UserButtons
            .Select(b => new UserButton { Name = b.Name, Command = b.Command, Parameters = b.Parameters, StartIn = b.StartIn })
            .ToList();

        var grid = new Grid { Width = 760 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var list = new ListBox { Height = 300, DisplayMemberPath = "Name" };
        var left = new StackPanel();
        left.Children.Add(Caption("EIGENE BUTTONS"));
        left.Children.Add(list);
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        right.Children.Add(Caption("BUTTON"));
        var name = Field(right, "Beschriftung");
        var command = Field(right, "Programm oder interner Befehl (z. B. cm_Sync, cm_Search)");
        var pars = Field(right, "Parameter");
        var start = Field(right, "Starten in (leer = aktueller Ordner)");
        var hint = new TextBlock
        {
            Text = "Platzhalter: %P aktueller Pfad · %T Zielpfad · %N Name unter dem Cursor · %F voller Pfad · %S markierte Dateien · %L Datei mit Liste der markierten Pfade",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 10, 0, 0)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        right.Children.Add(hint);

        // Null whenever nothing is selected, in which case Fill does nothing.
        UserButton? cur = null;
        void Fill()
        {
            if (cur == null) return;
            cur.Name = name.Text.Trim();
            cur.Command = command.Text.Trim();
            // Unlike the other fields, Parameters is stored untrimmed, so leading and trailing
            // spaces are kept.
            cur.Parameters = pars.Text;
            cur.StartIn = start.Text.Trim();
        }
        // List<T> raises no change notifications, so ItemsSource is cleared and reset to force the
        // ListBox to re-read the order and names. Clearing drops any selection, which fires
        // SelectionChanged: the old entry is filled and the fields are blanked. Setting
        // SelectedItem then loads sel into the fields.
        void Show(UserButton? sel)
        {
            list.ItemsSource = null;
            list.ItemsSource = items;
            list.SelectedItem = sel;
        }
        list.SelectionChanged += (_, _) =>
        {
            // The order matters: the fields are first saved into the previously selected entry,
            // and only then does cur switch and the fields reload. A null selection clears all
            // four fields.
            Fill();
            cur = list.SelectedItem as UserButton;
            name.Text = cur?.Name ?? "";
            command.Text = cur?.Command ?? "";
            pars.Text = cur?.Parameters ?? "";
            start.Text = cur?.StartIn ?? "";
        };
        var bar = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        void Bt(string text, Action a)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6) };
            b.Click += (_, _) => a();
            bar.Children.Add(b);
        }
        Bt("Neu", () =>
        {
            Fill();
            // A new entry starts with a working command and the %F placeholder, so it passes the
            // non-empty name/command filter on apply even if left unchanged.
            var b = new UserButton { Name = "Neu", Command = "notepad.exe", Parameters = "%F" };
            items.Add(b);
            Show(b);
        });
        Bt("Löschen", () =>
        {
            // cur is cleared before Show so the removed entry is not written back from the fields
            // during the rebind. The selection then moves to the first remaining entry, or to none
            // if the list is empty.
            if (cur != null) { items.Remove(cur); cur = null; Show(items.FirstOrDefault()); }
        });
        Bt("▲", () =>
        {
            if (cur == null) return;
            Fill();
            // Example: with three entries and cur at index 2, ▲ removes it and reinserts it at
            // index 1. At index 0 nothing happens.
            var i = items.IndexOf(cur);
            if (i > 0) { items.RemoveAt(i); items.Insert(i - 1, cur); Show(cur); }
        });
        Bt("▼", () =>
        {
            if (cur == null) return;
            Fill();
            var i = items.IndexOf(cur);
            // The last entry stays in place, because i equals Count - 1 there.
            if (i < items.Count - 1) { items.RemoveAt(i); items.Insert(i + 1, cur); Show(cur); }
        });
        left.Children.Add(bar);
        right.Children.Add(Buttons("Übernehmen", () =>
        {
            Fill();
            // Entries with an empty Name or Command are dropped. Fill trims the fields first, so
            // whitespace-only text counts as empty for any entry edited here.
            s.UserButtons = items.Where(b => b.Name.Length > 0 && b.Command.Length > 0).ToList();
            Accept();
        }));
        grid.Children.Add(left);
        grid.Children.Add(right);
        Content = grid;
        // Selecting the first entry fires SelectionChanged, which loads it into the fields. With
        // no entries, the fields stay blank.
        Show(items.FirstOrDefault());
    }

    public static bool Show(Window owner, AppSettings s) => new ButtonBarDialog(s) { Owner = owner }.ShowDialog() == true;
}

/// <summary>
/// Hotlist bearbeiten - Lesezeichen auf Orte (lokal, UNC, Archiv oder SFTP).
/// </summary>
public sealed class HotlistDialog : FormDialog
{
    private HotlistDialog(AppSettings s)
    {
        Title = "Hotlist bearbeiten";
        // Same copy-on-open as the button editor: only Name and Path are carried into the working
        // list.
        var items = s.Hotlist.Select(h => new HotlistEntry { Name = h.Name, Path = h.Path }).ToList();
        var panel = new StackPanel { Width = 640 };
        var list = new ListBox { Height = 260, DisplayMemberPath = "Name" };
        panel.Children.Add(list);
        var name = Field(panel, "Name");
        var path = Field(panel, "Pfad (lokal, UNC, Archiv oder sftp://server/pfad)");
        HotlistEntry? cur = null;
        void Fill()
        {
            if (cur != null)
            {
                cur.Name = name.Text.Trim();
                cur.Path = path.Text.Trim();
            }
        }
        void Show(HotlistEntry? sel)
        {
            list.ItemsSource = null;
            list.ItemsSource = items;
            list.SelectedItem = sel;
        }
        list.SelectionChanged += (_, _) =>
        {
            Fill();
            cur = list.SelectedItem as HotlistEntry;
            name.Text = cur?.Name ?? "";
            path.Text = cur?.Path ?? "";
        };
        var bar = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        void Bt(string text, Action a)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => a();
            bar.Children.Add(b);
        }
        Bt("Neu", () =>
        {
            Fill();
            // The default path points at a local drive root, so a new entry survives the path
            // filter on apply.
            var h = new HotlistEntry { Name = "Neu", Path = "C:\\" };
            items.Add(h);
            Show(h);
        });
        Bt("Löschen", () =>
        {
            // Clearing cur first keeps the deleted entry from being refilled during Show's rebind.
            if (cur != null) { items.Remove(cur); cur = null; Show(items.FirstOrDefault()); }
        });
        Bt("▲", () =>
        {
            if (cur == null) return;
            Fill();
            var i = items.IndexOf(cur);
            if (i > 0) { items.RemoveAt(i); items.Insert(i - 1, cur); Show(cur); }
        });
        Bt("▼", () =>
        {
            if (cur == null) return;
            Fill();
            var i = items.IndexOf(cur);
            if (i < items.Count - 1) { items.RemoveAt(i); items.Insert(i + 1, cur); Show(cur); }
        });
        panel.Children.Add(bar);
        panel.Children.Add(Buttons("Übernehmen", () =>
        {
            Fill();
            // Only entries with a non-empty path are kept; an entry with a blank name is still
            // saved.
            s.Hotlist = items.Where(h => h.Path.Length > 0).ToList();
            Accept();
        }));
        Content = panel;
        Show(items.FirstOrDefault());
    }

    /// <summary>
    /// Returns true only after "Übernehmen" has replaced s.Hotlist.
    /// </summary>
    public static bool Show(Window owner, AppSettings s) => new HotlistDialog(s) { Owner = owner }.ShowDialog() == true;
}
