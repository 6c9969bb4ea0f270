/*
 * Builds four modal WPF forms on the shared FormDialog base: packing into an archive, unpacking
 * archives, splitting a file into parts, and creating a link; a generic choice dialog comes last.
 * Each constructor lays out a StackPanel, wires controls to each other, and hands Buttons an
 * action that copies the control values into private-set properties before calling Accept. Each
 * static Show opens the form modally and returns the dialog only when ShowDialog reports true.
 * Callers therefore read the result properties only from a returned instance.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using NeoFiles.Core.Archives;
using NeoFiles.Core.Model;

namespace NeoFiles.Dialogs;

/// <summary>
/// Dialog „Packen": ZIP, TAR, TAR.GZ, GZ, Komprimierstufe,
/// jedes Element einzeln, Dateien in das Archiv verschieben.
/// </summary>
public sealed class PackDialog : FormDialog
{
    public string ArchivePath { get; private set; } = "";
    public PackOptions Options { get; private set; } = new();

    /// <summary>
    /// The constructor reads entries[0] for every count, so callers must pass at least one entry.
    /// </summary>
    private PackDialog(IReadOnlyList<FileEntry> entries, string targetDir)
    {
        Title = "Packen";

        var body = new StackPanel { Width = 540 };
        // A single directory keeps its full name, and a single file loses its extension. Several
        // entries take the name of the first entry's parent folder: items in C:\Data\Photos give
        // "Photos".
        string stem = entries.Count == 1
            ? (entries[0].IsDirectory ? entries[0].Name : Path.GetFileNameWithoutExtension(entries[0].Name))
            : Path.GetFileName(Path.GetDirectoryName(entries[0].FullPath)?.TrimEnd('\\')) ?? "Archiv";
        // An empty or null name, as a drive root can produce, falls back to "Archiv".
        if (string.IsNullOrEmpty(stem)) stem = "Archiv";

        body.Children.Add(Lbl($"{entries.Count} Element(e) packen nach:"));
        // The default path ends in .zip to match the ZIP radio, which starts checked.
        var path = new TextBox { Text = Path.Combine(targetDir, stem + ".zip") };
        body.Children.Add(path);

        body.Children.Add(Caption("FORMAT"));
        var formats = new WrapPanel();
        var radios = new List<(RadioButton, PackFormat)>();
        (string Name, PackFormat Format)[] options =
        {
            ("ZIP", PackFormat.Zip), ("TAR", PackFormat.Tar),
            ("TAR.GZ", PackFormat.TarGz), ("GZ (eine Datei)", PackFormat.GZip),
        };
        foreach (var (name, fmt) in options)
        {
            // GZ holds one file's data only, so its radio is enabled just for a single
            // non-directory entry.
            var radio = new RadioButton
            {
                Content = name, GroupName = "fmt",
                IsChecked = fmt == PackFormat.Zip,
                Margin = new Thickness(0, 0, 16, 0),
                IsEnabled = fmt != PackFormat.GZip || (entries.Count == 1 && !entries[0].IsDirectory),
            };
            // The handler is attached after IsChecked is set, so the initial ZIP check does not
            // rewrite the path.
            radio.Checked += (_, _) =>
            {
                // Endung passend zur Wahl
                string p = path.Text;
                // ".tar.gz" must be tested before ".gz" and ".tar", so the double extension is
                // removed whole. Only one extension is stripped, together with the source
                // extension that GZ puts back (see below).
                foreach (string ext in new[] { ".tar.gz", ".zip", ".tar", Path.GetExtension(entries[0].Name) + ".gz", ".gz" })
                    if (p.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) { p = p[..^ext.Length]; break; }
                // GZ puts the source extension back in front of the archive suffix. For
                // "report.txt", "report.zip" loses ".zip" and becomes "report" + ".txt" +
                // ArchiveWriter.Extension(GZip).
                path.Text = p + (fmt == PackFormat.GZip ? Path.GetExtension(entries[0].Name) : "") + ArchiveWriter.Extension(fmt);
            };
            radios.Add((radio, fmt));
            formats.Children.Add(radio);
        }
        body.Children.Add(formats);

        body.Children.Add(Caption("KOMPRIMIERUNG"));
        var level = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        level.Items.Add("Optimal");
        level.Items.Add("Schnell");
        level.Items.Add("Maximal");
        level.Items.Add("Keine (nur speichern)");
        // The item order above must match the index switch in the accept action.
        level.SelectedIndex = 0;
        body.Children.Add(level);

        var separate = new CheckBox { Content = "Jedes Element in ein eigenes Archiv",
            Margin = new Thickness(0, 12, 0, 0), IsEnabled = entries.Count > 1 };
        var move = new CheckBox { Content = "Dateien nach dem Packen löschen (in Archiv verschieben)",
            Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(separate);
        body.Children.Add(move);

        body.Children.Add(Buttons("Packen", () =>
        {
            ArchivePath = path.Text.Trim();
            // An empty path returns without Accept, so the dialog stays open.
            if (ArchivePath.Length == 0) return;
            // First never finds nothing here. ZIP starts checked, and a radio in a group cannot be
            // unchecked by clicking it.
            var format = radios.First(r => r.Item1.IsChecked == true).Item2;
            // Index 0 and any other value fall to Optimal, following the list order Optimal,
            // Schnell, Maximal, Keine.
            CompressionLevel lvl = level.SelectedIndex switch
            {
                1 => CompressionLevel.Fastest,
                2 => CompressionLevel.SmallestSize,
                3 => CompressionLevel.NoCompression,
                _ => CompressionLevel.Optimal,
            };
            Options = new PackOptions
            {
                Format = format, Level = lvl,
                Separate = separate.IsChecked == true,
                MoveToArchive = move.IsChecked == true,
            };
            Accept();
        }));

        Content = body;
    }

    /// <summary>
    /// The result is null when the user cancels. Otherwise ArchivePath and Options hold the
    /// accepted values.
    /// </summary>
    public static PackDialog? Show(Window owner, IReadOnlyList<FileEntry> entries, string targetDir)
    {
        var dlg = new PackDialog(entries, targetDir) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }
}

/// <summary>Dialog „Entpacken" mit Ziel, Filter, Unterordner und Überschreiben.</summary>
public sealed class UnpackDialog : FormDialog
{
    public string Target { get; private set; } = "";
    public string Filter { get; private set; } = "*.*";
    public bool SubfolderPerArchive { get; private set; }
    public bool Overwrite { get; private set; }

    /// <summary>
    /// Reads archives[0] when the count is 1. Defaults are the given folder, "*.*", one subfolder
    /// per archive, and no overwrite.
    /// </summary>
    private UnpackDialog(IReadOnlyList<FileEntry> archives, string targetDir)
    {
        Title = "Entpacken";
        var body = new StackPanel { Width = 520 };
        body.Children.Add(Lbl(archives.Count == 1
            ? $"„{archives[0].Name}“ entpacken nach:"
            : $"{archives.Count} Archive entpacken nach:"));
        var target = new TextBox { Text = targetDir };
        body.Children.Add(target);

        var filter = Field(body, "Nur Dateien dieses Typs", "*.*");

        var sub = new CheckBox { Content = "Jedes Archiv in einen eigenen Unterordner",
            IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        var ow = new CheckBox { Content = "Vorhandene Dateien ohne Nachfrage überschreiben",
            Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(sub);
        body.Children.Add(ow);

        body.Children.Add(Buttons("Entpacken", () =>
        {
            Target = target.Text.Trim();
            Filter = filter.Text.Trim();
            SubfolderPerArchive = sub.IsChecked == true;
            Overwrite = ow.IsChecked == true;
            // The properties are assigned before the check. An empty target simply does not
            // accept, and the dialog stays open.
            if (Target.Length > 0) Accept();
        }));
        Content = body;
    }

    /// <summary>
    /// The result is null on cancel; otherwise Target, Filter, SubfolderPerArchive and Overwrite
    /// are set.
    /// </summary>
    public static UnpackDialog? Show(Window owner, IReadOnlyList<FileEntry> archives, string targetDir)
    {
        var dlg = new UnpackDialog(archives, targetDir) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }
}

/// <summary>Dialog „Aufteilen" mit Größenvorgaben (Diskette, CD, E-Mail …).</summary>
public sealed class SplitDialog : FormDialog
{
    public long PartSize { get; private set; }
    public string Target { get; private set; } = "";

    private SplitDialog(FileEntry file, string targetDir)
    {
        Title = "Datei aufteilen";
        var body = new StackPanel { Width = 460 };
        body.Children.Add(Lbl($"„{file.Name}“ ({SizeFormat.Short(file.Size)}) aufteilen in Teile zu:"));
        // The combo box is editable, so the text may be a preset with a note in parentheses or a
        // free value such as "300 MB" or "5 GB".
        var size = new ComboBox
        {
            IsEditable = true,
            ItemsSource = new[] { "1,44 MB (Diskette)", "10 MB", "25 MB (E-Mail)", "100 MB",
                "650 MB (CD)", "700 MB (CD)", "4095 MB (FAT32)", "4,7 GB (DVD)" },
            Text = "25 MB (E-Mail)",
        };
        body.Children.Add(size);
        var target = Field(body, "Zielordner", targetDir);
        body.Children.Add(ErrorText);

        body.Children.Add(Buttons("Aufteilen", () =>
        {
            // Drops the parenthesised note, spaces and case: "25 MB (E-Mail)" becomes "25MB".
            string text = size.Text.Split('(')[0].Trim().Replace(" ", "").ToUpperInvariant();
            // The unit suffix chooses a binary factor. Text with no unit counts as bytes, so
            // "5000" means 5000 bytes.
            double factor = text.EndsWith("GB") ? 1024.0 * 1024 * 1024
                : text.EndsWith("MB") ? 1024.0 * 1024
                : text.EndsWith("KB") ? 1024 : 1;
            // All trailing B, K, M and G letters are stripped, and the number is parsed with
            // German rules, so a comma is the decimal separator. "4,7GB" gives 4.7. A point is
            // rejected because Float style does not allow group separators.
            if (!double.TryParse(text.TrimEnd('B', 'K', 'M', 'G'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out double value)
                || value <= 0)
            {
                ShowError("Bitte eine Größe angeben, z. B. „100 MB“.");
                return;
            }
            // 25MB gives 25 × 1,048,576 = 26,214,400 bytes. 4,7GB gives 4.7 × 1,073,741,824 =
            // 5,046,586,572.8, and the cast truncates it to 5,046,586,572.
            PartSize = (long)(value * factor);
            // Any text starting with "1,44" gets the fixed 1,457,664 bytes instead of 1.44 ×
            // 1,048,576.
            if (text.StartsWith("1,44")) PartSize = 1_457_664;
            Target = target.Text.Trim();
            Accept();
        }));
        Content = body;
    }

    /// <summary>
    /// The result is null on cancel; otherwise PartSize is positive and Target holds the trimmed
    /// folder text.
    /// </summary>
    public static SplitDialog? Show(Window owner, FileEntry file, string targetDir)
    {
        var dlg = new SplitDialog(file, targetDir) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }
}

/// <summary>Dialog „Verknüpfung erstellen": Windows-Verknüpfung, symbolischer Link, Hardlink, Junction.</summary>
public sealed class LinkDialog : FormDialog
{
    public LinkKind Kind { get; private set; }
    public string LinkPath { get; private set; } = "";

    private LinkDialog(FileEntry target, string linkDir)
    {
        Title = "Verknüpfung erstellen";
        var body = new StackPanel { Width = 520 };
        body.Children.Add(Lbl("Ziel: " + target.FullPath));
        // The default name always carries .lnk, matching the Windows shortcut radio, which starts
        // checked.
        var path = Field(body, "Neue Verknüpfung", Path.Combine(linkDir, target.Name + ".lnk"));

        body.Children.Add(Caption("ART"));
        var kinds = new List<(RadioButton, LinkKind)>();
        (string, LinkKind, bool)[] options =
        {
            ("Windows-Verknüpfung (.lnk)", LinkKind.Shortcut, true),
            ("Symbolischer Link (Admin oder Entwicklermodus nötig)", LinkKind.Symbolic, true),
            ("Hardlink (nur Dateien, gleiches Laufwerk)", LinkKind.Hard, !target.IsDirectory),
            ("Verbindungspunkt / Junction (nur Ordner)", LinkKind.Junction, target.IsDirectory),
        };
        foreach (var (name, kind, ok) in options)
        {
            var radio = new RadioButton
            {
                Content = name, GroupName = "k",
                IsChecked = kind == LinkKind.Shortcut, IsEnabled = ok,
                Margin = new Thickness(0, 3, 0, 3),
            };
            // Keeps the .lnk suffix in step with the kind. Choosing a symbolic link turns
            // "Report.docx.lnk" into "Report.docx", and choosing the shortcut again appends
            // ".lnk".
            radio.Checked += (_, _) =>
            {
                string p = path.Text;
                // The range [..^4] cuts exactly the four characters of ".lnk".
                if (p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && kind != LinkKind.Shortcut)
                    path.Text = p[..^4];
                else if (!p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && kind == LinkKind.Shortcut)
                    path.Text = p + ".lnk";
            };
            kinds.Add((radio, kind));
            body.Children.Add(radio);
        }

        body.Children.Add(Buttons("Erstellen", () =>
        {
            LinkPath = path.Text.Trim();
            // The shortcut radio is always enabled and checked at the start, so First always finds
            // a checked radio.
            Kind = kinds.First(k => k.Item1.IsChecked == true).Item2;
            // An empty path leaves the dialog open without accepting it.
            if (LinkPath.Length > 0) Accept();
        }));
        Content = body;
    }

    /// <summary>
    /// The result is null on cancel; otherwise Kind and LinkPath hold the choice.
    /// </summary>
    public static LinkDialog? Show(Window owner, FileEntry target, string linkDir)
    {
        var dlg = new LinkDialog(target, linkDir) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }
}

/// <summary>
/// Kleiner Auswahl-Dialog mit optionalem Textfeld.
/// </summary>
public sealed class ChoiceDialog : FormDialog
{
    public int Selected { get; private set; } = -1;
    public string FieldText { get; private set; } = "";

    /// <summary>
    /// selected is the index of the option checked at the start. An index outside the array checks
    /// nothing.
    /// </summary>
    private ChoiceDialog(string title, string prompt, string[] options, int selected,
                         string? fieldLabel, string? fieldValue)
    {
        Title = title;
        var body = new StackPanel { Width = 440 };
        body.Children.Add(Lbl(prompt));
        var radios = new List<RadioButton>();
        for (int i = 0; i < options.Length; i++)
        {
            var radio = new RadioButton { Content = options[i], GroupName = "c",
                IsChecked = i == selected, Margin = new Thickness(0, 3, 0, 3) };
            radios.Add(radio);
            body.Children.Add(radio);
        }
        // The text field exists only when a label is given; without it FieldText stays empty.
        TextBox? field = fieldLabel == null ? null : Field(body, fieldLabel, fieldValue ?? "");
        body.Children.Add(Buttons("OK", () =>
        {
            // FindIndex gives -1 when no radio is checked, which can happen if selected was out of
            // range and the user picked nothing.
            Selected = radios.FindIndex(r => r.IsChecked == true);
            FieldText = field?.Text.Trim() ?? "";
            Accept();
        }));
        Content = body;
    }

    /// <summary>
    /// selected defaults to the first option. The result is null on cancel; otherwise Selected and
    /// FieldText hold the choice.
    /// </summary>
    public static ChoiceDialog? Show(Window owner, string title, string prompt,
                                     string[] options, int selected = 0,
                                     string? fieldLabel = null, string? fieldValue = null)
    {
        var dlg = new ChoiceDialog(title, prompt, options, selected, fieldLabel, fieldValue)
        { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }
}
