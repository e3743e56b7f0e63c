/*
 * Accepts or rejects an uploaded font by reading its binary layout directly. The header tag rules
 * out CFF faces and collections, and a walk over the table directory then records whether `fvar`,
 * `glyf` and `cmap` are present. `CmapReader` checks that each character of `TurkishLetters` maps
 * to a nonzero glyph. The result tuple holds either a content type or a Turkish error message. Bad
 * offsets inside `cmap` surface as exceptions, which `Inspect` turns into the corrupt-file
 * message.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pellenex.Application.Services.MenuDesigns;

/// <summary>
/// Yazı tipi dosyasının TrueType tabanlı olduğunu ve Türkçe harfleri kapsadığını denetler.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Yalnız TrueType (glyf) tabanlı yüzler kabul edilir; CFF tabanlı OTF ve yazı tipi
///         koleksiyonu (TTC) reddedilir.</item>
///   <item>Değişken yazı tipi (fvar) reddedilir; statik dosya beklenir.</item>
///   <item>Türkçe harflerin tümü cmap'te bulunmalıdır.</item>
/// </list>
/// </remarks>
public static class MenuFontInspector
{
    /// <summary>Türkçe harfler — biri bile eksikse yazı tipi kabul edilmez.</summary>
    public const string TurkishLetters = "ğüşıİöçĞÜŞÖÇ";

    private const string CffMessage = "CFF tabanlı OTF desteklenmez; TrueType tabanlı TTF ya da OTF yükleyin.";

    /// <summary>Yükleneni denetler; geçerliyse kaydedilecek MIME türü, değilse Türkçe hata verir.</summary>
    public static (string? ContentType, string? Error) Inspect(byte[]? data, string? declaredContentType = null)
    {
        // Twelve bytes is the font header: tag, table count and three further 16-bit fields.
        if (data is null || data.Length < 12)
            return (null, "Yalnız TTF ya da OTF yüklenebilir.");

        var tag = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));
        // The stored type comes only from the declared header. `"font/otf"` keeps `font/otf`, and
        // anything else, including null, becomes `font/ttf`.
        var otf = declaredContentType?.Split(';')[0].Trim().ToLowerInvariant() == "font/otf" ? "font/otf" : "font/ttf";

        switch (tag)
        {
            // 'OTTO': CFF tabanlı OpenType (.otf).
            case 0x4F54544F:
                return (null, CffMessage);

            // 'ttcf': Yazı tipi koleksiyonu (.ttc) — tek yüz değil.
            case 0x74746366:
                return (null, "Yazı tipi koleksiyonu (TTC) desteklenmez.");

            case 0x00010000:   // TrueType
            case 0x74727565:   // 'true' (Mac) — glif yapısı yine glyf ise sorun yok
                break;

            default:
                return (null, "Yalnız TTF ya da OTF yüklenebilir.");
        }

        var numTables = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4, 2));
        // Each directory record is 16 bytes after the header, so for example 10 tables need at
        // least 172 bytes.
        if (numTables == 0 || 12 + (numTables * 16) > data.Length)
            return (null, "Yazı tipi dosyası bozuk.");

        long cmapOffset = -1;
        long cmapLength = 0;
        bool hasFvar = false, hasGlyf = false;

        for (var i = 0; i < numTables; i++)
        {
            // Each record is laid out as tag, checksum, offset and length, which is why offset and
            // length are read at +8 and +12.
            var rec = 12 + (i * 16);
            var name = Encoding.ASCII.GetString(data, rec, 4);
            var offset = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(rec + 8, 4));
            var length = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(rec + 12, 4));
            // If `cmap` appears more than once, the last record wins.
            if (name == "fvar") hasFvar = true;
            else if (name == "glyf") hasGlyf = true;
            else if (name == "cmap") { cmapOffset = offset; cmapLength = length; }
        }

        if (hasFvar)
            return (null, "Değişken yazı tipi desteklenmez; statik (tek ağırlıklı) dosya yükleyin.");

        // glyf yoksa bu CFF tabanlı yüz demektir.
        if (!hasGlyf)
            return (null, CffMessage);

        // The offsets are held as `long`, so adding a 32-bit length cannot overflow this bounds
        // check.
        if (cmapOffset < 0 || cmapOffset + 4 > data.Length || cmapOffset + cmapLength > data.Length)
            return (null, "Yazı tipi dosyası bozuk.");

        string[] missing;
        try
        {
            // The cast is exact, because the check above keeps `cmapOffset` below `data.Length`.
            var cmap = new CmapReader(data, (int)cmapOffset);
            // `ToArray` forces the lookups inside the `try`, so exceptions from `Has` are caught
            // by the filter below.
            missing = TurkishLetters.Where(ch => !cmap.Has(ch)).Select(ch => ch.ToString()).ToArray();
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException or InvalidOperationException)
        {
            return (null, "Yazı tipi dosyası bozuk.");
        }

        if (missing.Length > 0)
            return (null, "Yazı tipinde Türkçe harfler eksik: " + string.Join(' ', missing));

        return (otf, null);
    }

    /// <summary>
    /// Unicode eşlemesi (cmap). Format 4 (BMP) ve format 12 (tüm düzlemler) alt tabloları okunur.
    /// </summary>
    private sealed class CmapReader
    {
        private readonly byte[] _d;
        private readonly List<int> _subtables = new();

        public CmapReader(byte[] data, int cmapOffset)
        {
            _d = data;
            // The subtable count sits at +2, after the version field, and the encoding records of
            // 8 bytes each start at +4.
            var n = U16(cmapOffset + 2);
            for (var i = 0; i < n; i++)
            {
                var rec = cmapOffset + 4 + (i * 8);
                var platform = U16(rec);
                var encoding = U16(rec + 2);
                // The subtable offset is relative to the start of `cmap`. A huge 32-bit value can
                // wrap negative in the cast, which the check below catches.
                var subOffset = cmapOffset + (int)U32(rec + 4);
                // Unicode (0) ve Windows/Unicode BMP ya da Unicode tam (3/1, 3/10)
                if (platform == 0 || (platform == 3 && (encoding == 1 || encoding == 10)))
                {
                    if (subOffset < 0 || subOffset + 4 > data.Length) throw new IndexOutOfRangeException();
                    _subtables.Add(subOffset);
                }
            }
            // This exception is one of the types `Inspect` catches, so a font with no usable
            // Unicode subtable is reported as corrupt.
            if (_subtables.Count == 0) throw new InvalidOperationException("cmap alt tablosu yok");
        }

        public bool Has(char ch)
        {
            foreach (var sub in _subtables)
            {
                // Subtables in formats other than 4 and 12 are skipped; any one subtable that maps
                // the character is enough.
                var format = U16(sub);
                if (format == 4 && ch <= 0xFFFF && Format4(sub, ch)) return true;
                if (format == 12 && Format12(sub, ch)) return true;
            }
            return false;
        }

        private bool Format4(int sub, int code)
        {
            // The segment count is stored doubled at +6. The end codes start at +14, and the start
            // codes follow after a 2-byte pad. With 3 segments, the start, delta and range-offset
            // arrays begin at +22, +28 and +34.
            var segCount = U16(sub + 6) / 2;
            var endOff = sub + 14;
            var startOff = endOff + (segCount * 2) + 2;
            var delOff = startOff + (segCount * 2);
            var roOff = delOff + (segCount * 2);
            for (var i = 0; i < segCount; i++)
            {
                var end = U16(endOff + i * 2);
                // Segments are ordered by end code, so the first one with `end >= code` is the
                // only candidate. If its start is above `code`, the character is unmapped.
                if (code > end) continue;
                var start = U16(startOff + i * 2);
                if (code < start) return false;
                var delta = U16(delOff + i * 2);
                var ro = U16(roOff + i * 2);
                int glyph;
                if (ro == 0)
                {
                    // The delta is read unsigned, and adding it modulo 65536 gives the signed
                    // result. For example, 0x011F + 0xFF00 masks to 0x001F.
                    glyph = (code + delta) & 0xFFFF;
                }
                else
                {
                    // The range offset counts from the address of its own entry, which is why
                    // `roOff + i * 2` is the base.
                    var ptr = roOff + i * 2 + ro + (code - start) * 2;
                    glyph = U16(ptr);
                    if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                }
                return glyph != 0;
            }
            return false;
        }

        private bool Format12(int sub, int code)
        {
            // The group count is at +12; each group from +16 is 12 bytes holding start code, end
            // code and first glyph.
            var groups = U32(sub + 12);
            // The cap bounds the loop before a corrupt count can drive millions of reads.
            if (groups > 1_000_000) throw new InvalidOperationException("çok fazla grup");
            for (uint g = 0; g < groups; g++)
            {
                var rec = sub + 16 + ((int)g * 12);
                var start = U32(rec);
                var end = U32(rec + 4);
                if (code < start || code > end) continue;
                var glyphBase = U32(rec + 8);
                // The glyph is the first glyph plus the distance from `start`. For example, start
                // 0x100, base 5 and code 0x11F give glyph 36, which counts as mapped.
                return glyphBase + code - start != 0;
            }
            return false;
        }

        // Offsetler doğrulanmış kök offsetlerden üretiliyor; yine de tampon içinde kaldığını garanti et.
        private int U16(int pos)
        {
            // The range checks throw `IndexOutOfRangeException`, which `Inspect` catches, so no
            // read leaves the buffer.
            if (pos < 0 || pos + 2 > _d.Length) throw new IndexOutOfRangeException();
            return BinaryPrimitives.ReadUInt16BigEndian(_d.AsSpan(pos, 2));
        }

        private uint U32(int pos)
        {
            if (pos < 0 || pos + 4 > _d.Length) throw new IndexOutOfRangeException();
            return BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(pos, 4));
        }
    }
}
