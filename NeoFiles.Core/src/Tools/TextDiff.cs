/*
 * Computes a line diff laid out for side-by-side display. Compare maps each line, after optional
 * whitespace removal and lowercasing, to an integer id, trims the common prefix and suffix, and
 * runs Myers on the rest. Myers returns an edit script of 0, -1 and +1 steps. Compare replays that
 * script, pairing deletions with insertions between equal lines into Changed rows. Myers saves a
 * copy of its furthest-reach array each round, and Backtrack walks those copies from the end to
 * recover the script.
 */
namespace NeoFiles.Core.Tools;

/// <summary>
/// Line numbers are 1-based, and both the number and the text are null on the side where a line
/// does not exist.
/// </summary>
public sealed record DiffLine(DiffKind Kind, int? LeftNumber, string? Left, int? RightNumber, string? Right);

/// <summary>Zeilenweiser Diff (Myers-Kürzeste-Folge) + Zeilen-Paarung für nebeneinander.</summary>
public static class TextDiff
{
    public static List<DiffLine> Compare(IReadOnlyList<string> a, IReadOnlyList<string> b,
        bool ignoreCase = false, bool ignoreWhitespace = false)
    {
        string Key(string s)
        {
            if (ignoreWhitespace) s = string.Concat(s.Where(c => !char.IsWhiteSpace(c)));
            return ignoreCase ? s.ToLowerInvariant() : s;
        }
        // interne Abbildung auf Ints
        var map = new Dictionary<string, int>();
        // Ids are shared by both lists in first-seen order. For example, a = ["x","y"] and b =
        // ["y"] map to [0,1] and [1], so lines are compared as ints.
        int Map(string s) { s = Key(s); if (!map.TryGetValue(s, out int v)) { v = map.Count; map[s] = v; } return v; }
        int[] A = a.Select(Map).ToArray(), B = b.Select(Map).ToArray();
        // Gemeinsames Präfix/Suffix entfernen
        int pre = 0;
        while (pre < A.Length && pre < B.Length && A[pre] == B[pre]) pre++;
        int suf = 0;
        while (suf < A.Length - pre && suf < B.Length - pre && A[A.Length - 1 - suf] == B[B.Length - 1 - suf]) suf++;
        var core = Myers(A[pre..^suf], B[pre..^suf]);

        var result = new List<DiffLine>(Math.Max(a.Count, b.Count));
        for (int i = 0; i < pre; i++) result.Add(new DiffLine(DiffKind.Same, i + 1, a[i], i + 1, b[i]));
        // pi and pj index the original lists and start at the first line after the prefix.
        int pi = pre, pj = pre;
        var dels = new List<int>(); var ins = new List<int>();
        foreach (int op in core)
        {
            // Pending deletions and insertions are flushed first so they appear above the equal
            // line that ends them.
            if (op == 0) { Flush(); result.Add(new DiffLine(DiffKind.Same, pi + 1, a[pi], pj + 1, b[pj])); pi++; pj++; }
            else if (op < 0) { dels.Add(pi++); }
            else { ins.Add(pj++); }
        }
        Flush();
        // After the core, pi and pj point at the first suffix line on each side.
        for (int k = 0; k < suf; k++) result.Add(new DiffLine(DiffKind.Same, pi + k + 1, a[pi + k], pj + k + 1, b[pj + k]));
        return result;

        void Flush()
        {
            // The k-th deleted line is paired with the k-th inserted line. For example, 3
            // deletions and 1 insertion give 1 Changed row and 2 Deleted rows.
            int m = Math.Min(dels.Count, ins.Count);
            for (int k = 0; k < m; k++) result.Add(new DiffLine(DiffKind.Changed, dels[k] + 1, a[dels[k]], ins[k] + 1, b[ins[k]]));
            for (int k = m; k < dels.Count; k++) result.Add(new DiffLine(DiffKind.Deleted, dels[k] + 1, a[dels[k]], null, null));
            for (int k = m; k < ins.Count; k++) result.Add(new DiffLine(DiffKind.Inserted, null, null, ins[k] + 1, b[ins[k]]));
            dels.Clear(); ins.Clear();
        }
    }

    /// <summary>Myers diff → Folge: 0 = gleich, -1 = löschen (aus a), +1 = einfügen (aus b).</summary>
    private static List<int> Myers(int[] a, int[] b)
    {
        int n = a.Length, m = b.Length, max = n + m;
        if (max == 0) return new List<int>();
        // Each round snapshots 2*max+2 ints, so memory grows with max squared. Above max 20000,
        // or when one side is empty, this returns the full replacement instead.
        if ((long)max * max > 400_000_000L || n == 0 || m == 0)
        {
            // Fallback: vollständige Ersetzung (gültiges Ergebnis, nur nicht minimal)
            var r = new List<int>(); r.AddRange(Enumerable.Repeat(-1, n)); r.AddRange(Enumerable.Repeat(1, m)); return r;
        }
        var trace = new List<int[]>();
        // v holds the furthest x on each diagonal k = x - y, and off shifts k from -max..max into
        // a valid index.
        var v = new int[2 * max + 2];
        int off = max + 1;
        for (int d = 0; d <= max; d++)
        {
            // The copy is taken before round d changes v, so trace[d] holds the state Backtrack
            // needs to find the step taken in round d.
            trace.Add((int[])v.Clone());
            for (int k = -d; k <= d; k += 2)
            {
                // The path moves down (an insertion) from diagonal k+1 or right (a deletion) from
                // k-1, whichever has reached further.
                int x = (k == -d || (k != d && v[off + k - 1] < v[off + k + 1])) ? v[off + k + 1] : v[off + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; } // Schlange
                v[off + k] = x;
                // The first round that reaches both ends gives the smallest number of edits.
                if (x >= n && y >= m) return Backtrack(trace, a, b, off, d);
            }
        }
        return new List<int>();
    }

    private static List<int> Backtrack(List<int[]> trace, int[] a, int[] b, int offset, int dEnd)
    {
        var res = new List<int>();
        int x = a.Length, y = b.Length;
        for (int d = dEnd; d > 0; d--)
        {
            var v = trace[d];
            int k = x - y;
            // This repeats the forward choice to find which diagonal the last move of round d came
            // from.
            int prevK = (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1])) ? k + 1 : k - 1;
            int prevX = v[offset + prevK];
            int prevY = prevX - prevK;
            while (x > prevX && y > prevY) { res.Add(0); x--; y--; }
            // An unchanged x means a vertical step, which is an insertion taken from b.
            if (x == prevX) { res.Add(1); y--; } else { res.Add(-1); x--; }
        }
        // Whatever remains is the diagonal run from round 0, made of equal lines only.
        while (x > 0 && y > 0) { res.Add(0); x--; y--; }
        res.Reverse();
        return res;
    }
}
