/*
 * Reads camera and image metadata from the raw bytes of JPEG, bare TIFF-structured files, PNG and
 * WebP, filling typed properties plus an ordered list of every row it decodes. Parse picks a
 * container parser from the leading magic bytes; each container parser walks its segments or
 * chunks and hands embedded EXIF blocks to ParseTiff and XMP text to ParseXmp. ParseTiff walks
 * IFD0 and its EXIF and GPS sub-IFDs, decodes each entry, and Apply maps known tags onto
 * properties and appends a display row. GPS coordinates are assembled across several entries
 * through private fields. Any exception is swallowed in Parse, so malformed input yields a partly
 * filled object rather than an error.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SeldaRia.Viewer;

/// <summary>Self-contained EXIF/XMP reader — no Windows.Media.Imaging. IFD0 + EXIF + GPS.</summary>
public sealed class ImageMetadata
{
    /// <summary>
    /// Public fields stay null when the matching tag is absent; Make and Model are trimmed when
    /// set.
    /// </summary>
    public string? Make, Model, Lens, Software, Artist, Copyright, Description, DateTaken;
    public double? ExposureTime, FNumber, FocalLength, ExposureBias, Altitude, Latitude, Longitude, XResolution;
    public int? Iso, FocalLength35, Flash, Orientation;
    public int? ExifWidth, ExifHeight;
    public string? ColorSpace;
    /// <summary>Every tag, in file order.</summary>
    public readonly List<(string Group, string Name, string Value)> All = [];

    /// <summary>
    /// Avoids repeating the brand when Model already begins with Make's first word: Make "NIKON
    /// CORPORATION", Model "NIKON D850" gives "NIKON D850". Otherwise the non-blank parts are
    /// joined with a space, e.g. "Sony" and "ILCE-7M3" give "Sony ILCE-7M3". Null only when both
    /// are null.
    /// </summary>
    public string? Camera => Make == null && Model == null ? null
        : Model != null && Make != null && Model.StartsWith(Make.Split(' ')[0], StringComparison.OrdinalIgnoreCase)
            ? Model.Trim() : string.Join(" ", new[] { Make, Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

    public static ImageMetadata Parse(byte[] b)
    {
        ImageMetadata m = new();
        try
        {
            // Byte 2 holds the TIFF magic 42 for little-endian "II" and byte 3 for big-endian
            // "MM". The last branch scans anywhere for an "Exif\0\0" marker and parses the TIFF
            // after its six bytes; i + 14 < length leaves room for the 8-byte TIFF header.
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8) m.ParseJpeg(b);
            else if (b.Length > 8 && ((b[0] == 'I' && b[1] == 'I' && b[2] == 42) || (b[0] == 'M' && b[1] == 'M' && b[3] == 42)))
                m.ParseTiff(b, 0, b.Length);   // raw TIFF / DNG
            else if (b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') m.ParsePng(b);
            else if (b.Length > 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP") m.ParseWebp(b);
            else { int i = b.AsSpan().IndexOf("Exif\0\0"u8); if (i >= 0 && i + 14 < b.Length) m.ParseTiff(b, i + 6, b.Length - i - 6); }
        }
        catch { }
        // Fields filled before any exception are kept.
        return m;
    }

    void ParseJpeg(byte[] b)
    {
        // Walks JPEG marker segments starting right after the two-byte SOI marker.
        for (int i = 2; i + 4 < b.Length;)
        {
            // Bytes that are not a 0xFF marker prefix are skipped one at a time until the next
            // marker.
            if (b[i] != 0xFF) { i++; continue; }
            byte id = b[i + 1];
            // Stops at end-of-image or start-of-scan; entropy-coded data follows SOS, so metadata
            // segments are only looked for before it.
            if (id == 0xD9 || id == 0xDA) break;
            // RST0–RST7 and TEM are standalone markers with no length field.
            if (id is >= 0xD0 and <= 0xD7 or 0x01) { i += 2; continue; }
            // The big-endian length counts its own two bytes, so the payload is len - 2 bytes
            // starting four bytes after the marker.
            int len = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2)), start = i + 4, n = len - 2;
            if (start + n > b.Length) n = b.Length - start;
            // EXIF payload skips the six-byte "Exif" header plus two padding bytes; the XMP
            // namespace string is 28 characters followed by a NUL, so the packet begins at offset
            // 29.
            if (id == 0xE1 && n > 6 && Encoding.ASCII.GetString(b, start, 4) == "Exif")
                ParseTiff(b, start + 6, n - 6);
            else if (id == 0xE1 && n > 29 && Encoding.ASCII.GetString(b, start, 28) == "http://ns.adobe.com/xap/1.0/")
                ParseXmp(Encoding.UTF8.GetString(b, start + 29, n - 29));
            else if (id == 0xFE && n > 0) All.Add(("JPEG", "Comment", Clean(Encoding.UTF8.GetString(b, start, n))));
            else if (id is 0xC0 or 0xC1 or 0xC2 && n >= 6)
            {
                // SOF payload: byte 0 is sample precision, bytes 1–4 are height and width (not
                // recorded here), byte 5 is the component count.
                All.Add(("JPEG", "Bits per sample", b[start].ToString()));
                All.Add(("JPEG", "Components", b[start + 5].ToString()));
                All.Add(("JPEG", "Encoding", id == 0xC2 ? "Progressive" : "Baseline"));
            }
            // Equals i + 2 + len, so the cursor always advances by at least two even for a bogus
            // length of 0 or 1; an oversized length pushes it past the end and ends the loop.
            i = start + len - 2;
        }
    }

    void ParsePng(byte[] b)
    {
        // Chunks follow the 8-byte signature; each is a 4-byte length, 4-byte type, data and
        // 4-byte CRC, hence the 12-byte minimum.
        for (int i = 8; i + 12 <= b.Length;)
        {
            // A length above int.MaxValue turns negative in the cast and is rejected by the n < 0
            // check below.
            int n = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i));
            string type = Encoding.ASCII.GetString(b, i + 4, 4);
            int d = i + 8;
            if (n < 0 || d + n > b.Length) break;
            switch (type)
            {
                // IHDR layout: width and height (4 bytes each), then bit depth at 8, colour type
                // at 9, and interlace method at 12.
                case "IHDR" when n >= 13:
                    All.Add(("PNG", "Bit depth", b[d + 8].ToString()));
                    All.Add(("PNG", "Color type", b[d + 9] switch { 0 => "Grayscale", 2 => "RGB", 3 => "Indexed", 4 => "Grayscale + alpha", 6 => "RGBA", _ => b[d + 9].ToString() }));
                    All.Add(("PNG", "Interlaced", b[d + 12] == 1 ? "Yes (Adam7)" : "No"));
                    break;
                case "tEXt":
                {
                    // tEXt is keyword, NUL, text; z > d requires a non-empty keyword.
                    int z = Array.IndexOf(b, (byte)0, d, n);
                    if (z > d) All.Add(("PNG text", Encoding.Latin1.GetString(b, d, z - d), Clean(Encoding.Latin1.GetString(b, z + 1, d + n - z - 1))));
                    break;
                }
                case "zTXt":
                {
                    // zTXt puts a one-byte compression method after the keyword's NUL, so zlib
                    // data starts at z + 2.
                    int z = Array.IndexOf(b, (byte)0, d, n);
                    if (z > d && z + 2 <= d + n)
                        try
                        {
                            using ZLibStream zs = new(new MemoryStream(b, z + 2, d + n - z - 2), CompressionMode.Decompress);
                            using StreamReader sr = new(zs, Encoding.Latin1);
                            All.Add(("PNG text", Encoding.Latin1.GetString(b, d, z - d), Clean(sr.ReadToEnd())));
                        }
                        catch { }
                    break;
                }
                case "iTXt":
                {
                    int z = Array.IndexOf(b, (byte)0, d, n);
                    if (z > d)
                    {
                        string key = Encoding.Latin1.GetString(b, d, z - d);
                        // iTXt: after the keyword NUL come a compression flag and a method byte,
                        // then a NUL-terminated language tag, a NUL-terminated translated keyword,
                        // and the text.
                        bool comp = b[z + 1] == 1;
                        int p = z + 3;
                        int lang = Array.IndexOf(b, (byte)0, p, d + n - p);
                        if (lang >= 0)
                        {
                            int txt = Array.IndexOf(b, (byte)0, lang + 1, d + n - lang - 1);
                            if (txt >= 0)
                            {
                                string val;
                                if (comp)
                                {
                                    // A decompression failure breaks out of the switch, dropping
                                    // this chunk's entry while the walk continues.
                                    try
                                    {
                                        using ZLibStream zs = new(new MemoryStream(b, txt + 1, d + n - txt - 1), CompressionMode.Decompress);
                                        using StreamReader sr = new(zs, Encoding.UTF8);
                                        val = sr.ReadToEnd();
                                    }
                                    catch { break; }
                                }
                                else val = Encoding.UTF8.GetString(b, txt + 1, d + n - txt - 1);
                                // An embedded XMP packet is scraped for fields instead of being
                                // stored as one text row.
                                if (key == "XML:com.adobe.xmp") ParseXmp(val);
                                else All.Add(("PNG text", key, Clean(val)));
                            }
                        }
                    }
                    break;
                }
                case "pHYs" when n >= 9:
                    // Unit 1 means pixels per metre; only the X axis is read and converted to dpi:
                    // 2835 × 0.0254 = 72.009, rounded to 72.
                    if (b[d + 8] == 1) // metres
                    {
                        uint px = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(d));
                        XResolution = Math.Round(px * 0.0254);
                        All.Add(("PNG", "Resolution", $"{XResolution} dpi"));
                    }
                    break;
                case "iCCP":
                {
                    int z = Array.IndexOf(b, (byte)0, d, n);
                    // The iCCP profile name becomes ColorSpace.
                    if (z > d) { ColorSpace = Encoding.Latin1.GetString(b, d, z - d); All.Add(("PNG", "ICC profile", ColorSpace)); }
                    break;
                }
                // ??= keeps an ICC profile name set earlier, but the sRGB row is still added.
                case "sRGB": ColorSpace ??= "sRGB"; All.Add(("PNG", "Color space", "sRGB")); break;
                case "gAMA" when n >= 4:
                    // Gamma is stored times 100000: 45455 gives "0.45455".
                    All.Add(("PNG", "Gamma", (BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(d)) / 100000.0).ToString("0.#####", CultureInfo.InvariantCulture)));
                    break;
                case "acTL" when n >= 8:
                    All.Add(("PNG", "Animation frames", BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(d)).ToString()));
                    break;
                case "eXIf":
                    ParseTiff(b, d, n);
                    break;
                // Chunks after IEND are ignored; unknown chunk types fall through and are skipped.
                case "IEND": return;
            }
            // The extra 4 skips the CRC.
            i = d + n + 4;
        }
    }

    void ParseWebp(byte[] b)
    {
        // Chunks start after the 12-byte RIFF header; each has a fourcc and a little-endian size.
        for (int i = 12; i + 8 <= b.Length;)
        {
            string tag = Encoding.ASCII.GetString(b, i, 4);
            int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i + 4)), d = i + 8;
            if (n < 0 || d + n > b.Length) break;
            // The EXIF chunk may or may not begin with the "Exif\0\0" prefix, so it is skipped
            // only when present.
            if (tag == "EXIF") { int s = d; if (n > 6 && Encoding.ASCII.GetString(b, d, 4) == "Exif") s += 6; ParseTiff(b, s, d + n - s); }
            else if (tag == "XMP ") ParseXmp(Encoding.UTF8.GetString(b, d, n));
            else if (tag == "ANIM") All.Add(("WebP", "Animated", "Yes"));
            // RIFF chunks are padded to even length: n = 7 puts the next chunk at d + 8.
            i = d + n + (n & 1);
        }
    }

    /// <summary>XMP is XML — small, so a regex scrape of the common fields.</summary>
    void ParseXmp(string xmp)
    {
        // Only the first occurrence is used. The element form is tried first: the text between the
        // opening tag's '>' and the closing tag, with nested tags such as list items replaced by
        // spaces and whitespace collapsed, so a keyword list becomes one space-separated string.
        // If that gives nothing usable, the attribute form tag="value" is tried.
        void Grab(string tag, string label)
        {
            int from = xmp.IndexOf("<" + tag, StringComparison.Ordinal);
            if (from >= 0)
            {
                int gt = xmp.IndexOf('>', from), to = xmp.IndexOf("</" + tag + ">", from, StringComparison.Ordinal);
                if (gt > 0 && to > gt)
                {
                    string v = Regex.Replace(xmp[(gt + 1)..to], "<[^>]+>", " ").Trim();
                    v = Regex.Replace(v, @"\s+", " ");
                    if (v.Length > 0) All.Add(("XMP", label, v));
                    // Returns even when the element's text was empty, so the attribute form is
                    // only tried when no element pair is found.
                    return;
                }
            }
            int a = xmp.IndexOf(tag + "=\"", StringComparison.Ordinal);
            if (a >= 0) { int s = a + tag.Length + 2, z = xmp.IndexOf('"', s); if (z > s) All.Add(("XMP", label, xmp[s..z])); }
        }
        // These rows go only into All; no typed property is set from XMP.
        Grab("xmp:CreatorTool", "Creator tool"); Grab("xmp:CreateDate", "Created"); Grab("xmp:ModifyDate", "Modified");
        Grab("dc:creator", "Creator"); Grab("dc:title", "Title"); Grab("dc:description", "Description");
        Grab("dc:rights", "Rights"); Grab("dc:subject", "Keywords"); Grab("photoshop:ColorMode", "Color mode");
        Grab("xmp:Rating", "Rating");
    }

    /// <summary>
    /// Drops embedded NUL characters and trims surrounding whitespace.
    /// </summary>
    static string Clean(string s) => s.Replace("\0", "").Trim();

    // ------------------------------------------------------------------- IFD0

    /// <summary>A TIFF in <paramref name="b"/> from <paramref name="start"/> to start+len — format-agnostic:
    /// JPEG APP1, PNG eXIf, WebP EXIF, and DNG/ARW files which are just TIFFs themselves.</summary>
    void ParseTiff(byte[] b, int start, int length)
    {
        // The TIFF must lie entirely inside the buffer and hold at least its 8-byte header.
        if (length < 8 || start + length > b.Length) return;
        // Byte order comes from the first byte: 'I' means little-endian, anything else big-endian,
        // then the magic 42 is checked in that order.
        bool le = b[start] == 'I';
        Tiff t = new(b, start, length, le);
        if (t.U16(2) != 42) return;
        // One visited set is shared by the whole IFD tree, so an offset is read at most once and
        // pointer loops end.
        HashSet<uint> seen = [];
        // The first IFD offset sits at header byte 4; only IFD0 and its sub-IFDs are walked, since
        // the next-IFD link is never followed.
        ReadIfd(t, (int)t.U32(4), "Image", seen, 0);
    }

    /// <summary>
    /// Offsets are relative to the TIFF header; out-of-range reads return 0 or "" instead of
    /// throwing.
    /// </summary>
    sealed class Tiff(byte[] b, int start, int length, bool le)
    {
        internal int Length => length;
        public ushort U16(int o) => o < 0 || o + 2 > length ? (ushort)0
            : le ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(start + o)) : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(start + o));
        public uint U32(int o) => o < 0 || o + 4 > length ? 0 : le ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(start + o)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(start + o));
        public byte Byte(int o) => o >= 0 && o < length ? b[start + o] : (byte)0;
        /// <summary>
        /// Clamps n to the remaining bytes, decodes as UTF-8, and trims trailing NULs and spaces.
        /// </summary>
        public string Ascii(int o, int n) { if (o < 0 || o >= length) return ""; n = Math.Min(n, length - o); return Encoding.UTF8.GetString(b, start + o, n).TrimEnd('\0', ' '); }
    }

    /// <summary>
    /// Byte size per TIFF field type: BYTE, ASCII, SBYTE, UNDEFINED 1; SHORT, SSHORT 2; LONG,
    /// SLONG, FLOAT, IFD 4; RATIONAL, SRATIONAL, DOUBLE 8. Unknown types count as 1.
    /// </summary>
    static int TypeSize(int type) => type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 => 8, _ => 1 };

    void ReadIfd(Tiff t, int offset, string group, HashSet<uint> visited, int depth)
    {
        // Offset 0 means absent; nesting deeper than four levels or a revisited offset stops the
        // walk.
        if (offset <= 0 || offset + 2 > t.Length || depth > 4 || !visited.Add((uint)offset)) return;
        int count = t.U16(offset);
        // Counts above 1000 are treated as corrupt and the whole IFD is skipped.
        if (count > 1000) return;
        for (int i = 0; i < count; i++)
        {
            // Each entry is 12 bytes: tag, type, value count, then the value itself or an offset
            // to it.
            int e = offset + 2 + i * 12;
            if (e + 12 > t.Length) break;
            ushort tag = t.U16(e), type = t.U16(e + 2);
            // Capping the count at 2^20 keeps size within int: at most 8 × 2^20 bytes.
            int count2 = (int)Math.Min(t.U32(e + 4), 1 << 20);
            int size = TypeSize(type) * count2;
            // ≤4 bytes are stored inline in the entry; else an offset
            int valueOffset = size <= 4 ? e + 8 : (int)t.U32(e + 8);

            switch (tag)
            {
                // Sub-IFD pointers recurse under a new group name and produce no row of their own.
                case 0x8769: ReadIfd(t, (int)t.U32(e + 8), "Exif", visited, depth + 1); continue;
                case 0x8825: ReadIfd(t, (int)t.U32(e + 8), "GPS", visited, depth + 1); continue;
                case 0xA005: continue; // Interoperability
            }
            // Maker note, XMP, ICC and IPTC blobs are listed by size only, before the bounds
            // check, so they appear even if their data lies outside the TIFF.
            if (tag is 0x927C or 0x02BC or 0x8773 or 0x83BB) { All.Add((group, TagName(group, tag), $"<{count2} bytes>")); continue; }
            // Entries whose data falls outside the TIFF are skipped silently.
            if (valueOffset < 0 || valueOffset + size > t.Length) continue;

            // Read a numeric value when there is one
            List<double> nums = [];
            string? text = null;
            switch (type)
            {
                case 2: text = t.Ascii(valueOffset, count2); break;
                case 7:
                    // Version tags are four ASCII digits stored as UNDEFINED, e.g. "0230".
                    if (tag is 0 or 0x9000 or 0xA000) text = t.Ascii(valueOffset, count2);
                    // UserComment (0x9286) carries an 8-byte character-code prefix (ASCII/UNICODE); skip it.
                    else if (tag == 0x9286 && count2 > 8) text = t.Ascii(valueOffset + 8, count2 - 8);
                    else text = count2 <= 16 ? string.Join(" ", Enumerable.Range(0, count2).Select(k => t.Byte(valueOffset + k).ToString("X2"))) : $"<{count2} bytes>";
                    break;
                default:
                    // At most 16 values are decoded. Rationals divide numerator by denominator,
                    // with a zero denominator giving 0; DOUBLE and unknown types give 0.
                    for (int k = 0; k < Math.Min(count2, 16); k++)
                    {
                        int off = valueOffset + k * TypeSize(type);
                        nums.Add(type switch
                        {
                            1 => t.Byte(off),
                            6 => (sbyte)t.Byte(off),
                            3 => t.U16(off),
                            8 => (short)t.U16(off),
                            4 => t.U32(off),
                            9 => (int)t.U32(off),
                            5 => t.U32(off + 4) == 0 ? 0d : (double)t.U32(off) / t.U32(off + 4),
                            10 => t.U32(off + 4) == 0 ? 0d : (int)t.U32(off) / (double)(int)t.U32(off + 4),
                            11 => BitConverter.Int32BitsToSingle((int)t.U32(off)),
                            _ => 0d
                        });
                    }
                    break;
            }

            // Passes text for ASCII and UNDEFINED entries and numbers for the rest, never both.
            Apply(group, tag, text, nums);
        }
    }

    void Apply(string group, ushort tag, string? text, List<double> v)
    {
        // Numbers are comma-joined, whole values without decimals and others with up to four,
        // invariant culture: GPS [51, 30, 12.5] shows "51, 30, 12.5".
        string shown = text ?? string.Join(", ", v.Select(x => x.ToString(x == Math.Floor(x) ? "0" : "0.####", CultureInfo.InvariantCulture)));
        // GPS
        if (group == "GPS")
        {
            switch (tag)
            {
                case 1: _latRef = text; break;
                // Degrees, minutes and seconds combine to decimal degrees: 51, 30, 12.5 gives 51 +
                // 0.5 + 0.003472 = 51.503472.
                case 2: _lat = rp(0) + rp(1) / 60 + rp(2) / 3600; break;
                case 3: _lonRef = text; break;
                case 4: _lon = rp(0) + rp(1) / 60 + rp(2) / 3600; break;
                case 6: Altitude = rp(0); break;
            }
            // Recomputed after every GPS entry once both coordinates are known, so a ref tag
            // arriving after its coordinate still applies its sign.
            if (_lat != null && _lon != null)
            {
                Latitude = _latRef == "S" ? -_lat.Value : _lat.Value;
                Longitude = _lonRef == "W" ? -_lon.Value : _lon.Value;
            }
        }
        else
        {
            switch (tag)
            {
                case 0x010F: Make = text?.Trim(); break;
                case 0x0110: Model = text?.Trim(); break;
                case 0x0131: Software = text; break;
                case 0x013B: Artist = text; break;
                case 0x8298: Copyright = text; break;
                case 0x010E: Description = text; break;
                // rp() reads the first decoded value, or 0 when the entry had none (e.g. a
                // text-typed entry).
                case 0x0112: Orientation = (int)rp(); break;
                // Also set from PNG pHYs; whichever is parsed later wins.
                case 0x011A: XResolution = rp(); break;
                case 0x829A: ExposureTime = rp(); break;
                case 0x829D: FNumber = rp(); break;
                case 0x8827: Iso = (int)rp(); break;
                case 0x9003: DateTaken = text; break;
                case 0x920A: FocalLength = rp(); break;
                case 0xA405: FocalLength35 = (int)rp(); break;
                case 0x9204: ExposureBias = rp(); break;
                case 0x9209: Flash = (int)rp(); break;
                case 0xA434: Lens = text; break;
                case 0xA001:
                    // Only set when PNG iCCP or sRGB has not already named the space; 1 means
                    // sRGB, 65535 Uncalibrated, anything else shows the raw text.
                    if (ColorSpace == null) ColorSpace = rp() == 1 ? "sRGB" : rp() == 0xFFFF ? "Uncalibrated" : shown;
                    break;
                case 0xA002: ExifWidth = (int)rp(); break;
                case 0xA003: ExifHeight = (int)rp(); break;
            }
        }
        // Every entry with a non-empty display value gets a row, including those also mapped to a
        // property.
        if (shown.Length > 0) All.Add((group, TagName(group, tag), shown));

        double rp(int i = 0) => i < v.Count ? v[i] : 0;
    }

    /// <summary>
    /// GPS parts held between Apply calls, since each arrives in its own IFD entry; they live for
    /// the object's lifetime.
    /// </summary>
    string? _latRef, _lonRef;
    double? _lat, _lon;

    /// <summary>
    /// Display names for IFD0 and EXIF tags; TagName falls back to "Tag 0x" plus four hex digits
    /// for unlisted tags.
    /// </summary>
    static readonly Dictionary<int, string> TiffTags = new()
    {
        [0x100] = "Image width", [0x101] = "Image height", [0x102] = "Bits per sample", [0x103] = "Compression",
        [0x106] = "Photometric", [0x10E] = "Description", [0x10F] = "Make", [0x110] = "Model", [0x112] = "Orientation",
        [0x115] = "Samples per pixel", [0x11A] = "X resolution", [0x11B] = "Y resolution", [0x128] = "Resolution unit",
        [0x131] = "Software", [0x132] = "Date/time", [0x13B] = "Artist", [0x13E] = "White point", [0x13F] = "Primary chromaticities",
        [0x211] = "YCbCr coefficients", [0x213] = "YCbCr positioning", [0x8298] = "Copyright", [0x02BC] = "XMP",
        [0x8773] = "ICC profile", [0x83BB] = "IPTC",
        [0x829A] = "Exposure time", [0x829D] = "F-number", [0x8822] = "Exposure program", [0x8827] = "ISO", [0x8830] = "Sensitivity type",
        [0x9000] = "Exif version", [0x9003] = "Date taken", [0x9004] = "Date digitized", [0x9010] = "Time zone", [0x9011] = "Time zone (original)",
        [0x9101] = "Components", [0x9201] = "Shutter speed (APEX)", [0x9202] = "Aperture (APEX)", [0x9203] = "Brightness",
        [0x9204] = "Exposure bias", [0x9205] = "Max aperture", [0x9206] = "Subject distance", [0x9207] = "Metering mode",
        [0x9208] = "Light source", [0x9209] = "Flash", [0x920A] = "Focal length", [0x9214] = "Subject area",
        [0x927C] = "Maker note", [0x9286] = "User comment", [0x9290] = "Subsec time", [0x9291] = "Subsec time (original)", [0x9292] = "Subsec time (digitized)",
        [0xA000] = "FlashPix version", [0xA001] = "Color space", [0xA002] = "Pixel width", [0xA003] = "Pixel height",
        [0xA20E] = "Focal plane X resolution", [0xA20F] = "Focal plane Y resolution", [0xA217] = "Sensing method",
        [0xA300] = "File source", [0xA301] = "Scene type", [0xA401] = "Custom rendered", [0xA402] = "Exposure mode",
        [0xA403] = "White balance", [0xA404] = "Digital zoom", [0xA405] = "Focal length (35 mm)", [0xA406] = "Scene capture type",
        [0xA408] = "Contrast", [0xA409] = "Saturation", [0xA40A] = "Sharpness", [0xA420] = "Image unique ID",
        [0xA430] = "Camera owner", [0xA431] = "Body serial number", [0xA432] = "Lens specification", [0xA433] = "Lens make",
        [0xA434] = "Lens model", [0xA435] = "Lens serial number"
    };

    static readonly Dictionary<int, string> GpsTags = new()
    {
        [0] = "Version", [1] = "Latitude ref", [2] = "Latitude", [3] = "Longitude ref", [4] = "Longitude",
        [5] = "Altitude ref", [6] = "Altitude", [7] = "Time stamp", [12] = "Speed ref", [13] = "Speed",
        [16] = "Direction ref", [17] = "Direction", [29] = "Date stamp"
    };

    /// <summary>
    /// GPS tag numbers overlap TIFF ones, so the group picks the table.
    /// </summary>
    static string TagName(string group, int tag) => (group == "GPS" ? GpsTags : TiffTags).TryGetValue(tag, out string? n) ? n : $"Tag 0x{tag:X4}";

    /// <summary>
    /// EXIF orientation codes 1–8 as text; any other value is shown as its number.
    /// </summary>
    public static string OrientationText(int o) => o switch
    {
        1 => "Normal", 2 => "Mirrored", 3 => "Rotated 180°", 4 => "Mirrored vertically",
        5 => "Mirrored, rotated 90° CCW", 6 => "Rotated 90° CW", 7 => "Mirrored, rotated 90° CW", 8 => "Rotated 90° CCW", _ => o.ToString()
    };

    /// <summary>
    /// Converts decimal degrees to degrees, minutes and seconds, with pos or neg chosen by sign:
    /// 51.503472 gives d = 51, m = (int)30.208 = 30, s = 0.003472 × 3600 = 12.50, so "51° 30′
    /// 12.50″" followed by pos.
    /// </summary>
    public static string Dms(double v, string pos, string neg)
    {
        double a = Math.Abs(v);
        int d = (int)a, m = (int)((a - d) * 60);
        double s = (a - d - m / 60.0) * 3600;
        return $"{d}° {m}′ {s.ToString("0.00", CultureInfo.InvariantCulture)}″ {(v >= 0 ? pos : neg)}";
    }
}
