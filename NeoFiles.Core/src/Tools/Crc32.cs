/*
 * Computes the reflected CRC-32 that .sfv files use, one table lookup per byte. Update inverts the
 * value on entry and exit, so a running value can be passed to it across blocks.
 */
namespace NeoFiles.Core.Tools;

/// <summary>CRC32 (IEEE 802.3, reflektiert) — der Algorithmus hinter .sfv.</summary>
public static class Crc32
{
    static readonly uint[] Table = Enumerable.Range(0, 256).Select(i =>
    {
        var c = (uint)i;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        crc = ~crc;
        foreach (var b in data) crc = Table[(byte)(crc ^ b)] ^ (crc >> 8);
        return ~crc;
    }
}
