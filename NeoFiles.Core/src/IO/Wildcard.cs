/*
 * Compiles a selection mask into three regex sets: file masks to include, file masks to exclude,
 * and folder masks that block descent. Text before the first '|' holds the includes and text after
 * it the excludes. Each part is split on ';', space or comma outside double quotes. A file name
 * must match some include and no exclude, while a folder name is checked only against the folder
 * masks.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NeoFiles.Core.IO;

/// <summary>
/// Maska výběru: "*.txt;*.doc|*.tmp" (co zahrnout | co vyloučit).
/// "*" je všechno; "*\" v excludové části znamená "nevstupuj do podadresářů". Řetězce jsou
/// v uvozovkách, pokud obsahují oddělovače. Case-insensitive, podporuje ? a *.
/// </summary>
public sealed class Wildcard
{
    private readonly Regex[] _include, _exclude, _excludeDirs;

    public Wildcard(string pattern)
    {
        // An empty or blank pattern means everything.
        pattern = string.IsNullOrWhiteSpace(pattern) ? "*" : pattern.Trim();
        Pattern = pattern;
        var parts = pattern.Split('|', 2);
        var inc = Split(parts[0]);
        var exc = parts.Length > 1 ? Split(parts[1]) : [];

        _include = (inc.Count == 0 ? new List<string> { "*" } : inc)
            .Where(p => !p.EndsWith('\\')).Select(ToRegex).ToArray();
        // Include masks ending in a backslash are dropped. If none remain, "*" is used, so
        // "|*.tmp" selects every file except .tmp files.
        if (_include.Length == 0) _include = [ToRegex("*")];

        _exclude = exc.Where(p => !p.EndsWith('\\')).Select(ToRegex).ToArray();
        // For example, "|*.bak;obj\" excludes .bak files and any folder named obj.
        _excludeDirs = exc.Where(p => p.EndsWith('\\')).Select(p => ToRegex(p.TrimEnd('\\'))).ToArray();
    }

    public string Pattern { get; }
    public bool MatchesEverything => Pattern is "*" or "*.*";

    private static List<string> Split(string s)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        foreach (char c in s)
        {
            // Quote characters only toggle quoting and are not kept, so a quoted "My File.txt"
            // stays one mask, space included.
            if (c == '"') { quoted = !quoted; continue; }
            if (!quoted && (c == ';' || c == ' ' || c == ','))
            {
                if (cur.Length > 0) list.Add(cur.ToString());
                cur.Clear();
                continue;
            }
            cur.Append(c);
        }
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }

    public static Regex ToRegex(string mask)
    {
        // "*.*" becomes "*" so it also matches names without a dot.
        if (mask == "*.*") mask = "*";
        var sb = new StringBuilder("^");
        foreach (char c in mask)
            sb.Append(c switch
            {
                '*' => ".*",
                '?' => ".",
                _ => Regex.Escape(c.ToString())
            });
        sb.Append('$');
        // The pattern is anchored at both ends, so the whole name must match, not just a part of
        // it.
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }

    /// <summary>Jméno (jen poslední komponenta, bez cesty).</summary>
    public bool IsMatch(string name, bool isDirectory = false)
    {
        if (isDirectory)
        {
            // adresáře vylučují jen excludové masky končící "\"
            foreach (var rx in _excludeDirs)
                if (rx.IsMatch(name)) return false;
            return true;
        }
        bool included = false;
        foreach (var rx in _include)
            if (rx.IsMatch(name)) { included = true; break; }
        if (!included) return false;
        foreach (var rx in _exclude)
            if (rx.IsMatch(name)) return false;
        return true;
    }

    public bool IsDirectoryAllowed(string name) => IsMatch(name, isDirectory: true);
}
