/*
 * Orders strings so that runs of digits compare by numeric value while other characters compare
 * one at a time, culture-aware and ignoring case. Null sorts before any string.
 */
namespace NeoFiles.Core.IO;

/// <summary>Přirozené řazení: Soubor2 &lt; Soubor10.</summary>
public sealed class NaturalComparer : IComparer<string?>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            char a = x[i], b = y[j];
            if (char.IsDigit(a) && char.IsDigit(b))
            {
                // Leading zeros are skipped, so "007" and "7" compare as the same number.
                int ai = i, bj = j;
                while (ai < x.Length && x[ai] == '0') ai++;
                while (bj < y.Length && y[bj] == '0') bj++;
                int ae = ai, be = bj;
                while (ae < x.Length && char.IsDigit(x[ae])) ae++;
                while (be < y.Length && char.IsDigit(y[be])) be++;
                int la = ae - ai, lb = be - bj;
                // A longer run of significant digits is the larger number, so "file10" sorts after
                // "file9". Comparing characters instead of parsing avoids overflow on long digit
                // runs.
                if (la != lb) return la.CompareTo(lb);
                for (int k = 0; k < la; k++)
                {
                    int cmp = x[ai + k].CompareTo(y[bj + k]);
                    if (cmp != 0) return cmp;
                }
                i = ae; j = be;
            }
            else
            {
                int cmp = string.Compare(x, i, y, j, 1, StringComparison.CurrentCultureIgnoreCase);
                if (cmp != 0) return cmp;
                i++; j++;
            }
        }
        // When one string runs out, the one with more characters left sorts later, so "a" < "a1".
        // "a07" and "a7" compare equal.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
