/*
 * Turns the bytes of a property list into a tree of TreeNode values for display. The first eight
 * bytes decide the path: the binary header sends the data to the nested BinaryPlist reader, and
 * anything else is loaded as XML and walked element by element. Both paths sort dictionary entries
 * by key, ignoring case, and both render raw data through the same DataNode preview. The format
 * name goes back to the caller through the out parameter.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;
using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

/// <summary>
/// Reads a property list (XML or binary format) into a display tree.
/// </summary>
public static class PlistTree {
    /// <summary>
    /// Data shorter than eight bytes, or without the binary header, is always treated as XML, so a
    /// damaged binary file surfaces as an XML load error.
    /// </summary>
    public static TreeNode Parse(byte[] data, out string format) {
        if (data.Length >= 8 && Encoding.ASCII.GetString(data, 0, 8) == "bplist00") {
            format = "Binary Property List";
            return new BinaryPlist(data).Root();
        }
        format = "XML Property List";
        // The reader skips DTD declarations and resolves no external resources. Dropping
        // whitespace and comment nodes means the element walk below only ever sees value elements.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null, IgnoreWhitespace = true, IgnoreComments = true };
        XmlDocument document = new() { XmlResolver = null };
        using (XmlReader reader = XmlReader.Create(new MemoryStream(data), settings)) {
            document.Load(reader);
        }
        XmlElement root = document.DocumentElement ?? throw new TreeParseException("Empty property list");
        // A plist wrapper holds its value as its first child element. Any other root element is
        // parsed as the value itself, and an empty wrapper yields an empty Object node.
        XmlElement? top = root.Name == "plist"
            ? root.OfType<XmlElement>().FirstOrDefault() : root;
        return top == null ? new TreeNode("Root", TreeKind.Object) : FromXml(top, "Root");
    }

    /// <summary>
    /// Recursively maps one XML value element to a node named key. Unknown element names fall
    /// through to a String node holding their text.
    /// </summary>
    private static TreeNode FromXml(XmlElement e, string key) {
        switch (e.Name) {
            case "dict": {
                TreeNode node = new(key, TreeKind.Object);
                string? pendingKey = null;
                List<(string, XmlElement)> values = [];
                // Pairs each key element with the element after it. A value with no preceding key
                // is dropped, and two keys in a row keep only the second.
                foreach (XmlElement child in e.OfType<XmlElement>()) {
                    if (child.Name == "key") { pendingKey = child.InnerText; continue; }
                    if (pendingKey == null) continue;
                    values.Add((pendingKey, child));
                    pendingKey = null;
                }
                // OrderBy is a stable sort, so keys differing only in case keep their document
                // order.
                foreach ((string name, XmlElement value) in values.OrderBy(
                    static p => p.Item1, StringComparer.OrdinalIgnoreCase)) {
                    node.Add(FromXml(value, name));
                }
                return node;
            }
            case "array": {
                TreeNode node = new(key, TreeKind.Array);
                int index = 0;
                foreach (XmlElement child in e.OfType<XmlElement>())
                    node.Add(FromXml(child, $"Item {index++}"));
                return node;
            }
            case "string": return new TreeNode(key, TreeKind.String, e.InnerText);
            case "real": case "integer": return new TreeNode(key, TreeKind.Number, e.InnerText.Trim());
            case "true": case "false": return new TreeNode(key, TreeKind.Bool, e.Name);
            case "date": return new TreeNode(key, TreeKind.Date, e.InnerText.Trim());
            // Whitespace is removed before decoding because base64 in plists is usually wrapped
            // over lines. Text that fails to decode is shown as trimmed text instead.
            case "data":
                try {
                    return DataNode(key, Convert.FromBase64String(new string(
                        e.InnerText.Where(static c => !char.IsWhiteSpace(c)).ToArray())));
                } catch {
                    return new TreeNode(key, TreeKind.Data, e.InnerText.Trim());
                }
            default: return new TreeNode(key, TreeKind.String, e.InnerText);
        }
    }

    /// <summary>
    /// The preview shows the size plus at most the first 24 bytes in hex. For example, 30 bytes
    /// give 24 pairs followed by " …".
    /// </summary>
    internal static TreeNode DataNode(string key, byte[] data) {
        string hex = string.Join(" ", data.Take(24).Select(static b => b.ToString("x2")));
        return new TreeNode(key, TreeKind.Data,
            $"{Format.Size(data.Length)} <{hex}{(data.Length > 24 ? " …" : "")}>");
    }

    /// <summary>
    /// Random-access reader over a binary plist. The trailer gives an offset table, and each object
    /// is looked up by its index through that table.
    /// </summary>
    private sealed class BinaryPlist {
        private readonly byte[] _b;
        private readonly int _offsetSize, _refSize;
        private readonly long _count, _top, _tableOffset;
        private int _depth;

        /// <summary>
        /// The last 32 bytes form the trailer. Byte 6 is the width of an offset table entry, byte 7
        /// is the width of an object reference, and then come three big-endian 64-bit values: the
        /// object count, the index of the top object and the position of the offset table.
        /// </summary>
        public BinaryPlist(byte[] b) {
            _b = b;
            if (b.Length < 40) throw new TreeParseException("Truncated binary property list");
            int t = b.Length - 32;
            _offsetSize = b[t + 6]; _refSize = b[t + 7];
            _count = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(t + 8));
            _top = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(t + 16));
            _tableOffset = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(t + 24));
            // Widths must fit the 1–8 byte range that ReadInt can assemble into a long.
            if (_offsetSize is < 1 or > 8 || _refSize is < 1 or > 8
                || _tableOffset >= b.Length || _count > b.Length)
                throw new TreeParseException("Damaged binary property list");
        }

        /// <summary>
        /// Reads an unsigned big-endian integer of size bytes. For example, 0x01 0x02 gives 258.
        /// </summary>
        private long ReadInt(long at, int size) {
            if (at < 0 || at + size > _b.Length) throw new TreeParseException("Damaged binary property list");
            long value = 0;
            for (int i = 0; i < size; i++) value = value << 8 | _b[at + i];
            return value;
        }

        /// <summary>
        /// Offset table entry obj sits at the table start plus obj entry widths.
        /// </summary>
        private long Offset(long obj) => ReadInt(_tableOffset + obj * _offsetSize, _offsetSize);

        public TreeNode Root() => Node(_top, "Root");

        /// <summary>
        /// A low nibble below 0xF is the length itself, and the payload starts after the marker.
        /// For 0xF, the next byte's low nibble is a power of two for the width of the integer that
        /// follows. For example, 0x11 means a 2-byte length at at+2, with data at at+4.
        /// </summary>
        private (long Length, long Data) Length(long at, int low) {
            if (low != 0xF) return (low, at + 1);
            byte next = _b[at + 1];
            int size = 1 << (next & 0xF);
            return (ReadInt(at + 2, size), at + 2 + size);
        }

        /// <summary>
        /// Every array, dictionary and key lookup recurses through here. The depth cap of 500 ends
        /// chains of references that loop back on themselves.
        /// </summary>
        private TreeNode Node(long obj, string key) {
            if (obj < 0 || obj >= _count || ++_depth > 500)
                throw new TreeParseException("Damaged binary property list");
            try {
                long offset = Offset(obj);
                if (offset < 0 || offset >= _b.Length) throw new TreeParseException("Damaged binary property list");
                byte marker = _b[offset];
                // The high nibble of the marker selects the object type. The low nibble carries a
                // size, a length or the constant.
                int kind = marker >> 4, low = marker & 0xF;
                switch (kind) {
                    case 0x0:
                        return low switch {
                            0x8 => new TreeNode(key, TreeKind.Bool, "false"),
                            0x9 => new TreeNode(key, TreeKind.Bool, "true"),
                            _ => new TreeNode(key, TreeKind.Null, "null"),
                        };
                    case 0x1:
                        // The low nibble is a power of two for the byte width, capped at 8 so the
                        // value fits ReadInt.
                        return new TreeNode(key, TreeKind.Number,
                            ReadInt(offset + 1, Math.Min(1 << low, 8)).ToString());
                    case 0x2: {
                        // Width 4 is read as a single-precision float, and any other width as a
                        // double. "R" formatting keeps enough digits to round-trip.
                        double v = (1 << low) == 4
                            ? BinaryPrimitives.ReadSingleBigEndian(_b.AsSpan((int)offset + 1))
                            : BinaryPrimitives.ReadDoubleBigEndian(_b.AsSpan((int)offset + 1));
                        return new TreeNode(key, TreeKind.Number, v.ToString("R", CultureInfo.InvariantCulture));
                    }
                    case 0x3: {
                        // The stored value is seconds from the reference time constructed next. It
                        // is shown in local time with the current culture's short pattern.
                        double seconds = BinaryPrimitives.ReadDoubleBigEndian(_b.AsSpan((int)offset + 1));
                        DateTime date = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
                        return new TreeNode(key, TreeKind.Date, date.ToLocalTime()
                            .ToString("g", CultureInfo.CurrentCulture));
                    }
                    case 0x4: {
                        var (length, data) = Length(offset, low);
                        return PlistTree.DataNode(key, _b.AsSpan((int)data, (int)length).ToArray());
                    }
                    case 0x5: {
                        var (length, data) = Length(offset, low);
                        return new TreeNode(key, TreeKind.String, Encoding.ASCII.GetString(_b, (int)data, (int)length));
                    }
                    case 0x6: {
                        var (length, data) = Length(offset, low);
                        // The length counts UTF-16 code units, so the byte count is twice that.
                        return new TreeNode(key, TreeKind.String, Encoding.BigEndianUnicode.GetString(_b, (int)data, (int)length * 2));
                    }
                    case 0x8:
                        // The UID payload is low+1 bytes wide.
                        return new TreeNode(key, TreeKind.Number, "UID " + ReadInt(offset + 1, low + 1));
                    // Marker types 0xA and 0xC are both listed as arrays of object references,
                    // each reference _refSize bytes wide.
                    case 0xA: case 0xC: {
                        var (count, at) = Length(offset, low);
                        TreeNode node = new(key, TreeKind.Array);
                        for (long i = 0; i < count; i++) node.Add(Node(ReadInt(at + i * _refSize, _refSize), $"Item {i}"));
                        return node;
                    }
                    case 0xD: {
                        var (count, keyAt) = Length(offset, low);
                        // All key references come first, then all value references. For example,
                        // with count 2 and _refSize 1, keys sit at keyAt and keyAt+1, and values
                        // at keyAt+2 and keyAt+3.
                        long valueAt = keyAt + count * _refSize;
                        TreeNode node = new(key, TreeKind.Object);
                        List<(string, long)> pairs = [];
                        for (long i = 0; i < count; i++) {
                            long ko = ReadInt(keyAt + i * _refSize, _refSize);
                            // The key object is parsed like any node, and its Value text becomes
                            // the entry name.
                            TreeNode keyNode = Node(ko, "");
                            pairs.Add((keyNode.Value, ReadInt(valueAt + i * _refSize, _refSize)));
                        }
                        foreach ((string name, long value) in
                            pairs.OrderBy(static p => p.Item1, StringComparer.OrdinalIgnoreCase))
                            node.Add(Node(value, name));
                        return node;
                    }
                    default:
                        // Unrecognised markers become a placeholder string instead of aborting the
                        // whole tree.
                        return new TreeNode(key, TreeKind.String, $"<object type 0x{marker:X2}>");
                }
            } finally {
                _depth--;
            }
        }
    }
}
