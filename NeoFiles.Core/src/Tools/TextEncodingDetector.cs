/*
 * Guesses the text encoding of raw bytes and whether they look binary. Detect checks BOMs first,
 * then a NUL pattern typical of UTF-16LE without a BOM, then strict UTF-8 validation, and falls
 * back to code page 1252. The static constructor registers the code-pages provider so the 1252 and
 * 850 encodings can be obtained.
 */
using System.Text;

namespace NeoFiles.Core.Tools;

public static class TextEncodingDetector
{
    static TextEncodingDetector() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>BOM-Erkennung; sonst UTF-8, wenn die Bytes gültig UTF-8 sind, sonst Windows-1252 (ANSI).</summary>
    public static Encoding Detect(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) return new UTF8Encoding(true);
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode;
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Encoding.BigEndianUnicode;
        // UTF-16 ohne BOM grob erkennen
        int zeroEven = 0, zeroOdd = 0;
        int sample = Math.Min(data.Length, 4096);
        for (int i = 0; i < sample; i++)
            if (data[i] == 0) { if ((i & 1) == 1) zeroOdd++; else zeroEven++; }
        // ASCII text in UTF-16LE puts zeros at odd offsets. For a 4096-byte sample this needs more
        // than 512 odd zeros and fewer than 64 even ones; big-endian text without a BOM is not
        // detected here.
        if (data.Length > 64 && (zeroOdd > sample / 8) && zeroEven < sample / 64) return Encoding.Unicode;
        try
        {
            var strict = new UTF8Encoding(false, true);
            // Input over 64 KiB is validated on its first 65536 bytes only, trimmed so that a
            // sequence cut at that boundary does not throw.
            _ = strict.GetCharCount(data.Length > 65536 ? data.Slice(0, TrimUtf8(data[..65536])) : data);
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException) { return Ansi; }
    }

    /// <summary>Entfernt unvollständige Mehrbytefolgen am Ende (für Stichprobe vom Dateianfang).</summary>
    private static int TrimUtf8(ReadOnlySpan<byte> d)
    {
        int end = d.Length;
        for (int i = 1; i <= 4 && end - i >= 0; i++)
        {
            byte b = d[end - i];
            // The loop steps back over up to four continuation bytes. A lead byte cuts before
            // itself, so trailing E2 82 returns end - 2, while an ASCII byte keeps everything.
            // Even a complete trailing sequence is dropped, which only shortens the sample.
            if ((b & 0b1100_0000) != 0b1000_0000) { return (b & 0b1000_0000) != 0 ? end - i : end; }
        }
        return end;
    }

    public static Encoding Ansi => Encoding.GetEncoding(1252);
    public static Encoding Oem => Encoding.GetEncoding(850);

    /// <summary>Heuristik: enthält die Datei NUL-Bytes (außer bei UTF-16-BOM) oder viele Steuerzeichen, ist sie binär.</summary>
    public static bool LooksBinary(ReadOnlySpan<byte> data)
    {
        int n = Math.Min(data.Length, 8192);
        if (n == 0) return false;
        // UTF-16 mit BOM enthält absichtlich NUL-Bytes
        if (data.Length >= 2 && ((data[0] == 0xFF && data[1] == 0xFE) || (data[0] == 0xFE && data[1] == 0xFF))) return false;
        int controls = 0;
        for (int i = 0; i < n; i++)
        {
            byte b = data[i];
            // Any NUL in the first 8 KiB counts as binary, so UTF-16 without a BOM is reported as
            // binary.
            if (b == 0) return true;
            // Counted control bytes are 0x01 to 0x07 and 0x0E to 0x1F except ESC; backspace, tab,
            // line feed, vertical tab, form feed and carriage return are allowed.
            if (b < 0x08 || (b > 0x0D && b < 0x20 && b != 0x1B)) controls++;
        }
        // Binary means more than 5% controls, for example over 409 of 8192 bytes.
        return controls > n / 20;
    }
}
