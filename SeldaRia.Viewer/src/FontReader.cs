/*
 * Turns a font file's bytes into one FontFace per face. Read picks the container from the first
 * four bytes. Sfnt, Woff and Woff2 each turn their container into a dictionary of table tag to
 * table bytes, and Face reads the head, hhea, maxp, OS/2, post, name, fvar, GSUB, GPOS and cmap
 * tables it finds there. Each reader also stores the face's four-byte flavor under a key that
 * starts with a NUL character, and Face leaves that key out of the listed tables. Every multi-byte
 * field is read big-endian through the small U16, I16, U32 and Fixed helpers.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace SeldaRia.Viewer;

/// <summary>
/// Reads the faces of a TrueType or OpenType font (.ttf, .otf), a collection (.ttc), or a WOFF or
/// WOFF2 web font: names, metrics, variation axes, OpenType features and the characters covered.
/// </summary>
public static class FontReader
{
    public static List<FontFace> Read(byte[] file)
    {
        // A file shorter than four bytes gets an empty tag, falls to the default case and raises
        // InvalidDataException.
        var tag = file.Length >= 4 ? Encoding.ASCII.GetString(file, 0, 4) : "";
        switch (tag)
        {
            case "ttcf":
                // A collection header holds the face count at byte 8, then one 32-bit offset per
                // face from byte 12. Each offset points at that face's own table directory in the
                // same file, so a table shared by several faces is copied once for each face.
                var count = (int)U32(file, 8);
                return Enumerable.Range(0, count).Select(i => Face(Sfnt(file, (int)U32(file, 12 + 4 * i)), null)).ToList();
            case "wOFF":
                return [Face(Woff(file), "WOFF")];
            case "wOF2":
                return [Face(Woff2(file), "WOFF2")];
            // The remaining sfnt version tags each mark a single face whose table directory starts
            // at byte 0.
            case "OTTO" or "true" or "\0\u0001\0\0":
                return [Face(Sfnt(file, 0), null)];
            default:
                throw new InvalidDataException("This isn't a TrueType, OpenType or WOFF font.");
        }
    }

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
    private static short I16(byte[] b, int at) => BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
    /// <summary>
    /// 16.16 fixed point: a stored 0x00018000 is 98304, and 98304 / 65536 gives 1.5.
    /// </summary>
    private static double Fixed(byte[] b, int at) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at)) / 65536.0;
    private static string Tag(byte[] b, int at) => Encoding.ASCII.GetString(b, at, 4);

    /// <summary>The tables of the face whose table directory starts at <paramref name="at"/>.</summary>
    private static Dictionary<string, byte[]> Sfnt(byte[] file, int at)
    {
        var tables = new Dictionary<string, byte[]>();
        // The directory keeps its table count at offset 4. The 16-byte records start at offset 12
        // and hold tag, checksum, offset and length.
        var count = U16(file, at + 4);
        for (var i = 0; i < count; i++)
        {
            var record = at + 12 + 16 * i;
            int offset = (int)U32(file, record + 8), length = (int)U32(file, record + 12);
            // A record whose range runs past the end of the file is skipped instead of throwing. A
            // uint above int.MaxValue turns negative in the cast, and the first two checks drop
            // it.
            if (offset >= 0 && length >= 0 && offset + length <= file.Length)
                tables[Tag(file, record)] = file.AsSpan(offset, length).ToArray();
        }
        // A pseudo-entry holding the version tag. Its NUL-led key keeps it out of the tables that
        // Face lists.
        tables["\0sfnt"] = file.AsSpan(at, 4).ToArray();
        return tables;
    }

    private static Dictionary<string, byte[]> Woff(byte[] file)
    {
        var tables = new Dictionary<string, byte[]>();
        var count = U16(file, 12);
        for (var i = 0; i < count; i++)
        {
            // WOFF keeps its table count at byte 12 and its 20-byte directory entries from byte
            // 44. Each entry holds tag, offset, compressed length and original length.
            var record = 44 + 20 * i;
            int offset = (int)U32(file, record + 4), compressed = (int)U32(file, record + 8), length = (int)U32(file, record + 12);
            var data = file.AsSpan(offset, compressed).ToArray();
            // A table is zlib-inflated only when its stored size is below its original size.
            // Otherwise its bytes are kept as stored.
            if (compressed < length)
            {
                using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
                using var output = new MemoryStream();
                z.CopyTo(output);
                data = output.ToArray();
            }
            tables[Tag(file, record)] = data;
        }
        tables["\0sfnt"] = file.AsSpan(4, 4).ToArray();
        return tables;
    }

    /// <summary>
    /// A WOFF2 entry's six-bit tag number indexes this array, so the order matters: 0 is cmap and
    /// 10 is glyf. The array covers indices 0 to 62, and 63 means an explicit tag follows the
    /// flags.
    /// </summary>
    private static readonly string[] KnownTags =
    [
        "cmap", "head", "hhea", "hmtx", "maxp", "name", "OS/2", "post", "cvt ", "fpgm", "glyf", "loca", "prep", "CFF ", "VORG", "EBDT",
        "EBLC", "gasp", "hdmx", "kern", "LTSH", "PCLT", "VDMX", "vhea", "vmtx", "BASE", "GDEF", "GPOS", "GSUB", "EBSC", "JSTF", "MATH",
        "CBDT", "CBLC", "COLR", "CPAL", "SVG ", "sbix", "acnt", "avar", "bdat", "bloc", "bsln", "cvar", "fdsc", "feat", "fmtx", "fvar",
        "gvar", "hsty", "just", "lcar", "mort", "morx", "opbd", "prop", "trak", "Zapf", "Silf", "Glat", "Gloc", "Feat", "Sill",
    ];

    /// <summary>WOFF2: one Brotli stream holding every table; glyf, loca and hmtx may be transformed, and are only listed.</summary>
    private static Dictionary<string, byte[]> Woff2(byte[] file)
    {
        // The table count is at byte 12 of the header and the size of the compressed block at byte
        // 20. The directory starts after the 48-byte header.
        int count = U16(file, 12), compressedLength = (int)U32(file, 20), at = 48;
        var entries = new List<(string Tag, int Length)>();
        for (var i = 0; i < count; i++)
        {
            var flags = file[at++];
            string tag;
            if ((flags & 0x3F) == 0x3F) { tag = Tag(file, at); at += 4; }
            else tag = KnownTags[flags & 0x3F];
            var length = Base128(file, ref at);
            var version = flags >> 6;
            // The top two flag bits hold the transform version. For glyf and loca, version 0 means
            // transformed; for any other table, a non-zero version does. A transformed entry
            // carries a second length, which replaces the first.
            var transformed = tag is "glyf" or "loca" ? version == 0 : version != 0;
            if (transformed) length = Base128(file, ref at);
            entries.Add((tag, length));
        }
        if (U32(file, 4) == 0x74746366) throw new InvalidDataException("WOFF2 font collections aren't supported.");
        // The compressed block follows the directory directly, so at has to have stepped past
        // every entry before this point.
        using var brotli = new BrotliStream(new MemoryStream(file, at, compressedLength), CompressionMode.Decompress);
        using var output = new MemoryStream();
        brotli.CopyTo(output);
        var data = output.ToArray();
        var tables = new Dictionary<string, byte[]>();
        var offset = 0;
        foreach (var (tag, length) in entries)
        {
            // Tables lie back to back in the decompressed data, in directory order. A length that
            // runs past the end is cut to the bytes that remain. Transformed tables keep their
            // transformed bytes, and Face never parses them.
            tables[tag] = data.AsSpan(offset, Math.Min(length, data.Length - offset)).ToArray();
            offset += length;
        }
        tables["\0sfnt"] = file.AsSpan(4, 4).ToArray();
        return tables;
    }

    /// <summary>
    /// Seven bits per byte, most significant first, with the high bit set on every byte but the
    /// last. The bytes 0x81 0x00 give (1 &lt;&lt; 7) | 0 = 128. A number still unfinished after
    /// five bytes throws.
    /// </summary>
    private static int Base128(byte[] b, ref int at)
    {
        var value = 0;
        for (var i = 0; i < 5; i++)
        {
            var next = b[at++];
            value = (value << 7) | (next & 0x7F);
            if ((next & 0x80) == 0) return value;
        }
        throw new InvalidDataException("Bad WOFF2 number.");
    }

    private static FontFace Face(Dictionary<string, byte[]> t, string? container)
    {
        var face = new FontFace();
        face.Tables.AddRange(t.Keys.Where(k => k[0] != '\0').Order(StringComparer.Ordinal));
        // WOFF and WOFF2 faces are named by their container. A bare file counts as CFF-flavoured
        // when it has a CFF or CFF2 table.
        face.Format = container ?? (t.ContainsKey("CFF ") || t.ContainsKey("CFF2") ? "OpenType (CFF)" : "TrueType");
        // Each table is read only when it is long enough for the fields taken from it. A missing
        // or short table leaves those FontFace fields at their defaults.
        if (t.TryGetValue("head", out var head) && head.Length >= 54)
        {
            face.UnitsPerEm = U16(head, 18);
            face.Created = Date(BinaryPrimitives.ReadInt64BigEndian(head.AsSpan(20)));
            face.Modified = Date(BinaryPrimitives.ReadInt64BigEndian(head.AsSpan(28)));
            // head macStyle uses bit 0 for bold and bit 1 for italic. The OS/2 fsSelection bits
            // read below can only add to these flags, never clear them.
            face.Bold = (U16(head, 44) & 1) != 0;
            face.Italic = (U16(head, 44) & 2) != 0;
        }
        if (t.TryGetValue("hhea", out var hhea) && hhea.Length >= 10)
            (face.Ascender, face.Descender, face.LineGap) = (I16(hhea, 4), I16(hhea, 6), I16(hhea, 8));
        if (t.TryGetValue("maxp", out var maxp) && maxp.Length >= 6) face.Glyphs = U16(maxp, 4);
        if (t.TryGetValue("OS/2", out var os2) && os2.Length >= 64)
        {
            (face.WeightClass, face.WidthClass) = (U16(os2, 4), U16(os2, 6));
            face.Italic |= (U16(os2, 62) & 1) != 0;
            face.Bold |= (U16(os2, 62) & 0x20) != 0;
            // x-height and cap height exist only from OS/2 version 2 onward, at offsets 86 and 88.
            if (os2.Length >= 90 && U16(os2, 0) >= 2) (face.XHeight, face.CapHeight) = (I16(os2, 86), I16(os2, 88));
        }
        if (t.TryGetValue("post", out var post) && post.Length >= 16)
        {
            face.ItalicAngle = Fixed(post, 4);
            face.Monospace = U32(post, 12) != 0;
        }
        if (t.TryGetValue("name", out var name)) Names(name, face.Names);
        if (t.TryGetValue("fvar", out var fvar) && fvar.Length >= 16)
        {
            // fvar gives the offset of the axis array, the axis count and the size of each axis
            // record. A record holds the tag, then the minimum, default and maximum in 16.16 fixed
            // point.
            int axes = U16(fvar, 4), axisCount = U16(fvar, 8), axisSize = U16(fvar, 10);
            // The loop stops before any axis record that would end past the table.
            for (var i = 0; i < axisCount && axes + (i + 1) * axisSize <= fvar.Length; i++)
            {
                var a = axes + i * axisSize;
                face.Axes.Add((Tag(fvar, a).Trim(), Fixed(fvar, a + 4), Fixed(fvar, a + 8), Fixed(fvar, a + 12)));
            }
        }
        foreach (var layout in new[] { "GSUB", "GPOS" })
            if (t.TryGetValue(layout, out var table) && table.Length >= 10)
            {
                // This is the FeatureList offset. The list starts with a count, followed by
                // six-byte records of tag and offset, and only the tag is kept. A tag that appears
                // in several records, or in both GSUB and GPOS, is added once per record.
                var list = U16(table, 6);
                for (var i = 0; i < U16(table, list); i++) face.Features.Add(Tag(table, list + 2 + 6 * i));
            }
        if (t.TryGetValue("cmap", out var cmap)) CodePoints(cmap, face.CodePoints);
        return face;
    }

    /// <summary>
    /// Seconds from the head table's epoch, converted to UTC. Zero, negative values and values of
    /// 8,000,000,000 or more give null.
    /// </summary>
    private static DateTime? Date(long secondsSince1904) =>
        secondsSince1904 is > 0 and < 8_000_000_000 ? new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsSince1904) : null;

    /// <summary>English Windows names first, then any Windows or Unicode name, then Mac Roman.</summary>
    private static void Names(byte[] name, Dictionary<int, string> into)
    {
        // The name table holds the record count at offset 2 and the string storage offset at
        // offset 4, with 12-byte records from offset 6.
        int count = U16(name, 2), strings = U16(name, 4);
        var rank = new Dictionary<int, int>();
        for (var i = 0; i < count; i++)
        {
            var r = 6 + 12 * i;
            int platform = U16(name, r), language = U16(name, r + 4), id = U16(name, r + 6), length = U16(name, r + 8), offset = strings + U16(name, r + 10);
            if (offset + length > name.Length) continue;
            // Rank 3 is Windows US English, rank 2 any other Windows or Unicode record, rank 1 Mac
            // Roman English, and rank 0 is skipped. Each name ID keeps the first record with its
            // highest rank, so a later record of equal rank never replaces it.
            var score = platform == 3 && language == 0x409 ? 3 : platform is 3 or 0 ? 2 : platform == 1 && language == 0 ? 1 : 0;
            if (score == 0 || rank.GetValueOrDefault(id) >= score) continue;
            rank[id] = score;
            // Mac records are read one byte per character as Latin-1. Windows and Unicode records
            // are UTF-16 big-endian.
            into[id] = platform == 1 ? Encoding.Latin1.GetString(name, offset, length) : Encoding.BigEndianUnicode.GetString(name, offset, length);
        }
    }

    /// <summary>The characters of the best Unicode subtable: format 12 for the full range, else format 4.</summary>
    private static void CodePoints(byte[] cmap, List<int> into)
    {
        int best = -1, bestFormat = 0;
        for (var i = 0; i < U16(cmap, 2); i++)
        {
            var r = 4 + 8 * i;
            int platform = U16(cmap, r), encoding = U16(cmap, r + 2), offset = (int)U32(cmap, r + 4);
            // Only Unicode-platform subtables and Windows encodings 1 and 10 are considered, and
            // only if their offset leaves room for the format field.
            if (offset + 2 > cmap.Length || !(platform == 0 || (platform == 3 && encoding is 1 or 10))) continue;
            var format = U16(cmap, offset);
            // Format 12 wins over format 4 whatever the record order. Among subtables of the same
            // format, the last one found is kept.
            if (format == 12 || (format == 4 && bestFormat != 12)) (best, bestFormat) = (offset, format);
        }
        var points = new SortedSet<int>();
        if (bestFormat == 12)
        {
            // Format 12 has its group count at offset 12 and 12-byte groups from offset 16, each
            // holding a start code and an end code. Collection stops once 200,000 code points are
            // gathered.
            for (var g = 0; g < U32(cmap, best + 12); g++)
            {
                var at = best + 16 + 12 * g;
                for (var c = U32(cmap, at); c <= U32(cmap, at + 4) && points.Count < 200_000; c++) points.Add((int)c);
            }
        }
        else if (bestFormat == 4)
        {
            // The segment count is stored doubled at offset 6. End codes start at offset 14, and
            // start codes come after a two-byte pad, hence 16 + 2 × segments.
            var segments = U16(cmap, best + 6) / 2;
            for (var s = 0; s < segments; s++)
            {
                int end = U16(cmap, best + 14 + 2 * s), start = U16(cmap, best + 16 + 2 * segments + 2 * s);
                // The 0xFFFF end marker is never added. A segment from 0x41 to 0x5A adds 26 code
                // points.
                for (var c = start; c <= end && c != 0xFFFF; c++) points.Add(c);
            }
        }
        // The SortedSet has already dropped duplicates and put the code points in ascending order.
        into.AddRange(points);
    }
}
