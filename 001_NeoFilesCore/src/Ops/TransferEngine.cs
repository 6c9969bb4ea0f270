namespace NeoFiles.Core.Ops;

/// <summary>Kopier-Engine zwischen beliebigen Quellen (IFileSource / ITransferTarget).</summary>
public static class TransferEngine
{
    /// <summary>True when both streams have the same length and the same bytes.</summary>
    public static async Task<bool> StreamsEqualAsync(Stream a, Stream b, CancellationToken ct)
    {
        if (a.CanSeek && b.CanSeek && a.Length != b.Length) return false;
        var bufA = new byte[81920];
        var bufB = new byte[81920];
        while (true)
        {
            int n = await a.ReadAtLeastAsync(bufA, bufA.Length, false, ct).ConfigureAwait(false);
            int m = await b.ReadAtLeastAsync(bufB, bufB.Length, false, ct).ConfigureAwait(false);
            if (n != m) return false;
            if (n == 0) return true;
            if (!bufA.AsSpan(0, n).SequenceEqual(bufB.AsSpan(0, m))) return false;
        }
    }
}
