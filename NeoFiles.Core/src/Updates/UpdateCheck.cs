/*
 * Decides from a release JSON and the local informational version whether an update to this
 * program is on offer. Evaluate finds the program's entry, requires a 64-character SHA-256 and an
 * absolute https download URL, then compares versions numerically, and for equal versions compares
 * the commit against the stamp after '+' in the local version. The helpers split and parse version
 * strings and read string properties leniently, giving "" for any missing or non-string value.
 */
using System.Text.Json;

namespace NeoFiles.Core.Updates;

/// <summary>Ausgewertetes Update-Angebot eines Releases.</summary>
public sealed record UpdateOffer(
    string Version, string Commit, string Label, string DownloadUrl, string Sha256, long Size, DateTimeOffset? BuiltAt);

/// <summary>Bewertung einer NeoSuite-Release-Quelle (latest.json) fuer NeoFiles.
/// Rein und offline auswertbar.</summary>
public static class UpdateCheck
{
    public const string DefaultUrl = "https://downloads.example/download/latest.json";
    public const string ProgramName = "NeoFiles";

    /// <summary>Fuehrt NeoFiles nur zum Download ins Update. Null, wenn kein
    /// (echtes) Update vorliegt.</summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion)
    {
        // JsonDocument.Parse throws on malformed JSON, and the exception is not caught here.
        using var doc = JsonDocument.Parse(latestJson);
        var prog = FindProgram(doc.RootElement);
        if (prog is null) return null;
        var p = prog.Value;
        var version = Str(p, "version");
        var commit  = Str(p, "commit");
        if (version.Length == 0
            || !p.TryGetProperty("files", out var files)
            || !files.TryGetProperty("exe", out var exe)) return null;
        var sha  = Str(exe, "sha256").ToLowerInvariant();
        var exeUrl = Str(exe, "archive_url");
        // "archive_url" is preferred and "url" is the fallback.
        if (exeUrl.Length == 0) exeUrl = Str(exe, "url");
        if (sha.Length != 64 || !Uri.TryCreate(exeUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps) return null;

        var (ver, icons) = SplitInformational(localInformationalVersion);
        var cmp = CompareVersions(version, ver);
        // An update is either a newer version, or the same version with a commit that is not a
        // prefix of the local stamp and does not have that stamp as its prefix; local
        // "1.2+abc1234" against commit "abc1234567" is not an update.
        var update = cmp > 0 || (cmp == 0 && icons.Length > 0 && commit.Length > 0
                                 && !commit.StartsWith(icons, StringComparison.OrdinalIgnoreCase)
                                 && !icons.StartsWith(commit, StringComparison.OrdinalIgnoreCase));
        if (!update) return null;

        // Size is 0 when "size" is missing or is not a 64-bit integer.
        long size = exe.TryGetProperty("size", out var szEl) && szEl.TryGetInt64(out var sz) ? sz : 0;
        DateTimeOffset? builtAt = DateTimeOffset.TryParse(Str(p, "built_at"), out var b) ? b : null;
        var label = Str(p, "version_label");
        if (label.Length == 0) label = version;
        // For a rebuild of the same version the label shows the first seven commit characters,
        // with "neue Icons" when the part before the first '.' matches the local stamp's, as for
        // "abc1234.2" against "abc1234.1".
        if (cmp == 0 && commit.Length >= 7)
        {
            var sourceCommit = SourceCommit(commit);
            label = sourceCommit is { Length: >= 7 } && string.Equals(sourceCommit, SourceCommit(icons), StringComparison.OrdinalIgnoreCase)
                ? $"{version} ({commit[..7]}, neue Icons)"
                : $"{version} ({commit[..7]})";
        }
        return new UpdateOffer(version, commit, label, exeUrl, sha, size, builtAt);
    }

    /// <summary>
    /// Accepts "programs" as an array of objects with a "name", matched ignoring case, or as an
    /// object keyed by name, which TryGetProperty matches case-sensitively.
    /// </summary>
    static JsonElement? FindProgram(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("programs", out var progs))
            return null;
        if (progs.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in progs.EnumerateArray())
                if (string.Equals(Str(e, "name"), ProgramName, StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }
        return progs.ValueKind == JsonValueKind.Object && progs.TryGetProperty(ProgramName, out var single)
            ? single : null;
    }

    /// <summary>
    /// Returns the part before the first '.', so "abc.def" gives "abc".
    /// </summary>
    public static string SourceCommit(string commit)
    {
        var dot = commit.IndexOf('.');
        return dot >= 0 ? commit[..dot] : commit;
    }

    /// <summary>Trennt die lokale Informational-Version in (Programm-Version, Icon-Stempel).
    /// Ohne '+' ist der Icon-Stempel leer.</summary>
    public static (string Version, string Icons) SplitInformational(string? informational)
    {
        var info = (informational ?? "").Trim();
        var i = info.IndexOf('+');
        // "2.1.0+abc" splits into ("2.1.0", "abc").
        return i < 0 ? (info, "") : (info[..i], info[(i + 1)..]);
    }

    /// <summary>Vergleicht die Punkt-Segmente numerisch; ohne Bindestrich-Suffix gilt eine Version als neuer als mit.</summary>
    public static int CompareVersions(string a, string b)
    {
        static (int[] Nums, string Suffix) Parse(string v)
        {
            var dash = v.IndexOf('-');
            var core = dash >= 0 ? v[..dash] : v;
            var suffix = dash >= 0 ? v[(dash + 1)..] : "";
            // Segments that are not numbers count as 0, so "1.x" equals "1.0".
            var nums = core.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
            return (nums, suffix);
        }
        var (na, sa) = Parse(a.Trim());
        var (nb, sb) = Parse(b.Trim());
        // Missing segments count as 0, so "1.2" equals "1.2.0".
        for (var i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            int x = i < na.Length ? na[i] : 0, y = i < nb.Length ? nb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        if (sa.Length == 0 && sb.Length > 0) return 1;
        if (sa.Length > 0 && sb.Length == 0) return -1;
        // Two suffixes compare ordinally, so "beta" is above "alpha" and "rc10" is below "rc9".
        return string.CompareOrdinal(sa, sb);
    }

    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
