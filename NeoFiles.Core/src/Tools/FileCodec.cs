/*
 * Turns a file into a MIME-style text block, with headers and a base64 body in 76-character lines,
 * and back. Decoding takes the file name from a name= or filename= header when one is found,
 * otherwise from the source file's name without its extension, and writes the bytes into the
 * target folder.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NeoFiles.Core.Tools;

/// <summary>MIME-/Base64-Dateikodierung.</summary>
public static class FileCodec
{
    public static void EncodeBase64(string source, string target)
    {
        using var input = File.OpenRead(source);
        using var sw = new StreamWriter(target, false, new UTF8Encoding(false));
        sw.WriteLine("MIME-Version: 1.0");
        sw.WriteLine($"Content-Type: application/octet-stream; name=\"{Path.GetFileName(source)}\"");
        sw.WriteLine("Content-Transfer-Encoding: base64");
        sw.WriteLine($"Content-Disposition: attachment; filename=\"{Path.GetFileName(source)}\"");
        sw.WriteLine();
        // 57 bytes encode to exactly 76 characters, so every full block breaks into whole lines
        // and only the last line of the file can be shorter.
        var buf = new byte[57 * 1024]; // Vielfaches von 57 Byte → 76-Zeichen-Zeilen
        int read;
        while ((read = input.Read(buf, 0, buf.Length)) > 0)
        {
            var b64 = Convert.ToBase64String(buf, 0, read);
            for (var i = 0; i < b64.Length; i += 76)
                sw.WriteLine(b64.Substring(i, Math.Min(76, b64.Length - i)));
        }
    }

    /// <summary>Dekodiert; übergibt den Dateipfad der erzeugten Datei.</summary>
    public static string DecodeBase64(string source, string targetDir)
    {
        var lines = File.ReadAllLines(source);
        var name = Path.GetFileNameWithoutExtension(source);
        // Datei-Header?
        var bodyStart = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            var l = lines[i];
            // The last matching line before the body wins, and GetFileName strips any folder part
            // so the output stays inside targetDir.
            var m = Regex.Match(l, @"(?:file)?name=""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (m.Success) name = Path.GetFileName(m.Groups[1].Value.Trim());
            // The body starts after the first blank line within the first 20 lines, but only if an
            // earlier line contains ':'; otherwise everything from the first line is decoded.
            if (l.Trim().Length == 0 && i < 20
                && lines.Take(i).Any(x => x.Contains(':'))) { bodyStart = i + 1; break; }
        }
        // Reading stops at the first line that starts with "--".
        var b64 = string.Concat(lines.Skip(bodyStart).Select(l => l.Trim()).TakeWhile(l => !l.StartsWith("--")));
        var dest = Path.Combine(targetDir, name);
        File.WriteAllBytes(dest, Convert.FromBase64String(b64));
        return dest;
    }
}
