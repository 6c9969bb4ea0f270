/*
 * Computes new names for a list of file entries and then renames them on disk. Build expands the
 * name and extension masks through Expand and Range, applies search-and-replace, then applies case
 * conversion. Preview runs Build for every entry and validates the results, marking bad names and
 * duplicate target paths with an error. Execute takes those previews and skips any with an error
 * or an unchanged name. It moves each remaining entry first to a random temporary name and then to
 * its target, so names swapped among the entries do not collide. The from/to log it returns is
 * what Undo replays in reverse through the same two-phase scheme.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NeoFiles.Core.Model;

namespace NeoFiles.Core.Rename;

/// <summary>
/// Massenumbenennung: eine Masken-/Suchlogik
/// für alle Aktionen, dann ein sicherer zweiphasiger Rename (Temp-Namen → Zielnamen)
/// mit Rückgängig-Log.
/// <para>
/// Mask-Tokens: [N] Name, [E] Extension, [A] Vollname, [P] Elternordner,
/// [G] Großelternordner — jeweils mit optionalem Bereich, z. B. [N2,4], [N-3],
/// [N2-] oder einzeln [N3]. Zähler [C] (bzw. [Cstart], [C+step], [C:digits]),
/// Datum [YMD], Zeit [hms], [d] = YYYY-MM-DD, [t] = HH.MM.SS, [[ = [, ]] = ].
/// </para>
/// </summary>
public sealed class MultiRenameOptions
{
    public string NameMask { get; init; } = "[N]";
    public string ExtensionMask { get; init; } = "[E]";
    public string Search { get; init; } = "";
    public string Replace { get; init; } = "";
    public bool SearchRegex { get; init; }
    public bool SearchMatchCase { get; init; }
    public bool SearchIncludesExtension { get; init; }
    public CaseMode Case { get; init; }
    public long CounterStart { get; init; } = 1;
    public long CounterStep { get; init; } = 1;
    public int CounterDigits { get; init; } = 1;
}

public sealed record RenamePreview(FileEntry Entry, string NewName, string? Error);

public static class MultiRename
{
    /// <summary>
    /// "[[" and "]]" stand for literal brackets. Otherwise the pattern needs one of the listed code
    /// letters, with everything up to the next ']' captured as the argument. An unknown letter such
    /// as "[X]" does not match and stays in the mask unchanged.
    /// </summary>
    private static readonly Regex Token = new(@"\[\[|\]\]|\[([NEPGCAYMDhmsdt])([^\]]*)\]",
        RegexOptions.Compiled);

    /// <summary>Berechnet die Vorschau; Duplikate/ungültige Namen werden als Fehler markiert (werden übersprungen).</summary>
    public static List<RenamePreview> Preview(IReadOnlyList<FileEntry> entries, MultiRenameOptions o)
    {
        var list = new List<RenamePreview>();
        // Keys are full target paths compared case-insensitively, so two entries in one folder
        // whose new names differ only in case count as duplicates.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            string name;
            string? error = null;
            // A Build failure, such as a FormatException from Range or an invalid search regex,
            // keeps the old name and stores the exception message as the error. Such an entry is
            // not added to the duplicate set.
            try { name = Build(e, i, o); }
            catch (Exception ex) { name = e.Name; error = ex.Message; }

            if (error is null)
            {
                if (name.Length == 0) error = "Leerer Name";
                else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) error = "Ungültige Zeichen";
                else if (name.EndsWith('.') || name.EndsWith(' ')) error = "Name darf nicht mit Punkt/Leerzeichen enden";
                var dir = Path.GetDirectoryName(e.FullPath) ?? "";
                // The first entry claiming a path wins, and later ones get the duplicate error.
                // Only names within this list are compared here; files already on disk are checked
                // in Execute.
                if (!taken.Add(Path.Combine(dir, name)) && error is null) error = "Doppelter Name";
            }
            list.Add(new RenamePreview(e, name, error));
        }
        return list;
    }

    /// <summary>Baut den neuen Namen für einen Eintrag (Maske → Suchen/Ersetzen → Groß/Kleinschreibung).</summary>
    public static string Build(FileEntry e, int index, MultiRenameOptions o)
    {
        // Directories use their whole name as base and an empty extension, so [E] expands to
        // nothing for them.
        var baseName = e.IsDirectory ? e.Name : e.BaseName;
        var ext = e.IsDirectory ? "" : e.Extension;
        long counter = o.CounterStart + index * o.CounterStep;

        var newBase = Expand(o.NameMask, e, baseName, ext, counter, o.CounterDigits, index, o);
        var newExt = Expand(o.ExtensionMask, e, baseName, ext, counter, o.CounterDigits, index, o);

        if (!string.IsNullOrEmpty(o.Search))
        {
            if (o.SearchIncludesExtension)
            {
                // Joins the name and extension, replaces across the joint, and then splits again
                // at the last dot. Example: base "a.b" and extension "txt" give "a.b.txt".
                // Replacing "txt" with "" leaves "a.b.", which splits into "a.b" and "", so the
                // result is "a.b".
                var full = newExt.Length > 0 ? newBase + "." + newExt : newBase;
                full = ApplyReplace(full, o);
                int dot = full.LastIndexOf('.');
                if (dot > 0 && newExt.Length > 0) { newBase = full[..dot]; newExt = full[(dot + 1)..]; }
                else { newBase = full; newExt = ""; }
            }
            else newBase = ApplyReplace(newBase, o);
        }

        newBase = ApplyCase(newBase, o.Case);
        newExt = ApplyCase(newExt, o.Case);
        // A dot is added only when an extension remains.
        return newExt.Length > 0 ? newBase + "." + newExt : newBase;
    }

    private static string ApplyReplace(string s, MultiRenameOptions o)
    {
        // In regex mode, Search is the pattern and Replace is a .NET replacement string, so groups
        // such as $1 work. An invalid pattern throws, and Preview turns that into an entry error.
        if (o.SearchRegex)
            return Regex.Replace(s, o.Search, o.Replace, o.SearchMatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        // Trenner „|“ → jeder s-Teil ersetzt durch das entsprechende r-Teil (oder letztes)
        var ss = o.Search.Split('|');
        var rr = o.Replace.Split('|');
        for (int k = 0; k < ss.Length; k++)
        {
            // Empty parts, as in "a||b", are skipped because string.Replace rejects an empty
            // search value.
            if (ss[k].Length == 0) continue;
            // When the part counts differ, every part gets the whole Replace string. Example:
            // "a|b" with "x|y" maps a→x and b→y, but "a|b" with "x" maps both to x. Parts are
            // applied in turn, so later parts see earlier output.
            var r = rr.Length == ss.Length ? rr[k] : o.Replace;
            s = s.Replace(ss[k], r, o.SearchMatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }
        return s;
    }

    /// <summary>
    /// WordsUpper lowercases first because TextInfo.ToTitleCase leaves words that are entirely
    /// uppercase unchanged.
    /// </summary>
    private static string ApplyCase(string s, CaseMode mode) => mode switch
    {
        CaseMode.Lower => s.ToLower(CultureInfo.CurrentCulture),
        CaseMode.Upper => s.ToUpper(CultureInfo.CurrentCulture),
        CaseMode.FirstUpper => s.Length == 0 ? s :
            char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..].ToLower(CultureInfo.CurrentCulture),
        CaseMode.WordsUpper => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower(CultureInfo.CurrentCulture)),
        _ => s,
    };

    private static string Expand(string mask, FileEntry e, string baseName, string ext, long counter, int digits, int index, MultiRenameOptions o)
    {
        // P is the last segment of the containing folder, and G is the last segment of that
        // folder's parent.
        var dir = Path.GetDirectoryName(e.FullPath) ?? "";
        return Token.Replace(mask, m =>
        {
            if (m.Value == "[[") return "[";
            if (m.Value == "]]") return "]";
            char code = m.Groups[1].Value[0];
            var arg = m.Groups[2].Value;
            switch (code)
            {
                case 'N': return Range(baseName, arg);
                case 'E': return Range(ext, arg);
                case 'A': return Range(e.Name, arg);
                case 'P': return Range(Path.GetFileName(dir), arg);
                case 'G': return Range(Path.GetFileName(Path.GetDirectoryName(dir) ?? ""), arg);
                case 'C':
                {
                    long start = o.CounterStart, step = o.CounterStep;
                    int d = digits;
                    // [Cstart], [C+step], [C:digits], kombiniert
                    var mm = Regex.Match(arg, @"^(\d+)?(?:\+(\d+))?(?::(\d+))?$");
                    if (arg.Length > 0 && mm.Success)
                    {
                        if (mm.Groups[1].Success) start = long.Parse(mm.Groups[1].Value);
                        if (mm.Groups[2].Success) step = long.Parse(mm.Groups[2].Value);
                        if (mm.Groups[3].Success) d = int.Parse(mm.Groups[3].Value);
                    }
                    // At least one zero is kept in the format string, so ":0" still prints the
                    // number.
                    return (start + index * step).ToString(new string('0', Math.Max(1, d)));
                }
                case 'Y': return e.Modified.ToString("yyyy");
                case 'M': return e.Modified.ToString("MM");
                case 'D': return e.Modified.ToString("dd");
                case 'h': return e.Modified.ToString("HH");
                case 'm': return e.Modified.ToString("mm");
                case 's': return e.Modified.ToString("ss");
                case 'd': return e.Modified.ToString("yyyy-MM-dd");
                case 't': return e.Modified.ToString("HH.mm.ss");
                default: return m.Value;
            }
        });
    }

    /// <summary>
    /// Teilbereich eines Textes (1-basiert): N (einzelnes Zeichen), N,L (L Zeichen ab N), N-E,
    /// N- (bis Ende), -N (letzte N Zeichen). Negative Zahlen zählen vom Ende (-1 = letztes Zeichen).
    /// </summary>
    private static string Range(string s, string arg)
    {
        if (arg.Length == 0) return s;
        // Positive positions are 1-based and converted to 0-based, so 0 and 1 both mean the first
        // character. Negative positions count from the end, with -1 being the last. Both are
        // clamped at 0. An over-long number throws OverflowException, which reaches Preview as an
        // error.
        int Pos(string v) { int p = int.Parse(v); return p >= 0 ? Math.Max(0, p - 1) : Math.Max(0, s.Length + p); }

        // "N,L" form. Example: "Holiday" with "2,3" gives a=1, n=3, so "oli". A start past the end
        // yields "".
        var mLen = Regex.Match(arg, @"^(-?\d+),(\d+)$");
        if (mLen.Success)
        {
            int a = Pos(mLen.Groups[1].Value), n = int.Parse(mLen.Groups[2].Value);
            return a >= s.Length ? "" : s.Substring(a, Math.Min(n, s.Length - a));
        }
        // Open-ended "N-" and "N-E" forms. Example: "Holiday" with "2-4" gives a=1, b=3, so "oli",
        // and "3-" gives "liday". A lone "-" fills neither group and ends in the FormatException
        // below.
        var mRange = Regex.Match(arg, @"^(-?\d+)?-(-?\d+)?$");
        if (mRange.Success && (mRange.Groups[1].Success || mRange.Groups[2].Success))
        {
            int a = mRange.Groups[1].Success ? Pos(mRange.Groups[1].Value) : 0;
            int b = mRange.Groups[2].Success ? Pos(mRange.Groups[2].Value) : s.Length - 1;
            // "-3" cannot match with a start group, because nothing follows it for the dash, so it
            // lands here: keep=3 gives "day". Shorter strings are returned whole.
            if (!mRange.Groups[1].Success) // „-N“: letzte N Zeichen
            {
                int keep = Math.Abs(int.Parse(mRange.Groups[2].Value));
                return s.Length <= keep ? s : s[^keep..];
            }
            // A reversed range such as "5-2" gives an empty result. The end is then clamped to the
            // last index.
            if (a >= s.Length || b < a) return "";
            return s.Substring(a, Math.Min(b, s.Length - 1) - a + 1);
        }
        var mOne = Regex.Match(arg, @"^(-?\d+)$");
        if (mOne.Success)
        {
            int p = Pos(mOne.Groups[1].Value);
            // Single position. Example: "3" on "Holiday" gives "l".
            return p >= s.Length ? "" : s[p].ToString();
        }
        throw new FormatException($"Ungültiger Bereich „{arg}“");
    }

    /// <summary>
    /// Führt das Umbenennen zweiphasig aus. Liefert die Rückgängig-Liste
    /// (alt → neu) der erfolgreich umbenannten Einträge.
    /// </summary>
    public static List<(string From, string To)> Execute(IReadOnlyList<RenamePreview> previews,
        Action<RenamePreview, Exception>? onError = null)
    {
        var done = new List<(string From, string To)>();
        var work = new List<(RenamePreview P, string TempPath, string FinalPath)>();

        // Phase 1: alle zu ändernden Einträge auf unverwechselbare Temp-Namen
        foreach (var p in previews.Where(p => p.Error is null && p.NewName != p.Entry.Name))
        {
            var dir = Path.GetDirectoryName(p.Entry.FullPath)!;
            // The temporary name sits in the same folder, built from the first 10 hex digits of a
            // new GUID. Moving every entry away first frees all old names, which makes swaps (a→b,
            // b→a) and case-only renames possible.
            var temp = Path.Combine(dir, ".neoren_" + Guid.NewGuid().ToString("N")[..10]);
            // An entry joins the second phase only if its move succeeded. Otherwise onError is
            // told, and the entry keeps its old name.
            try { MovePath(p.Entry.FullPath, temp, p.Entry.IsDirectory); work.Add((p, temp, Path.Combine(dir, p.NewName))); }
            catch (Exception ex) { onError?.Invoke(p, ex); }
        }
        // Phase 2: Temp-Namen auf die Zielnamen
        foreach (var (p, temp, final) in work)
        {
            try
            {
                // This also catches files outside the list. On any failure the entry is moved back
                // to its original path; if that move also fails, it stays under the temporary
                // name.
                if (File.Exists(final) || Directory.Exists(final))
                    throw new IOException($"„{p.NewName}“ existiert bereits.");
                MovePath(temp, final, p.Entry.IsDirectory);
                done.Add((p.Entry.FullPath, final));
            }
            catch (Exception ex)
            {
                try { MovePath(temp, p.Entry.FullPath, p.Entry.IsDirectory); } catch { /* best effort */ }
                onError?.Invoke(p, ex);
            }
        }
        return done;
    }

    /// <summary>Macht ein Umbenennen rückgängig (in umgekehrter Reihenfolge).</summary>
    public static void Undo(IReadOnlyList<(string From, string To)> log)
    {
        // Erst alle auf Temp-Namen, dann auf die ursprünglichen (wie beim Vorwärtslauf)
        var temps = new List<(string Temp, string Orig, bool Dir)>();
        // Which of Directory.Move or File.Move to use is decided from what currently exists at the
        // renamed path. Entries whose renamed path is gone are skipped silently. Exceptions are
        // not caught, so a failure propagates and entries already moved keep their temporary
        // names.
        foreach (var (from, to) in log.Reverse())
        {
            var dir = Directory.Exists(to);
            if (!dir && !File.Exists(to)) continue;
            var d = Path.GetDirectoryName(to)!;
            var temp = Path.Combine(d, ".neoren_" + Guid.NewGuid().ToString("N")[..10]);
            MovePath(to, temp, dir);
            temps.Add((temp, from, dir));
        }
        foreach (var (temp, orig, dir) in temps) MovePath(temp, orig, dir);
    }

    private static void MovePath(string from, string to, bool dir)
    {
        // File.Move without an overwrite flag throws IOException if the target exists.
        if (dir) Directory.Move(from, to);
        else File.Move(from, to);
    }
}
