/*
 * Builds small files of many formats, in memory or under temp folders, and runs each through a
 * viewer reader to check the fields it extracts. Office and EPUB packages are zips made by
 * Files.Zip and opened or unpacked with OfficeZip before a format reader reads them. The legacy
 * Word file is wrapped in a compound file with OpenMcdf and read through Cfb. The JPEG and font
 * inputs are assembled byte by byte with explicit little- or big-endian writes.
 */
using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SeldaRia.Viewer;

namespace SeldaRia.Tests.Viewer;

/// <summary>Archives, mail, certificates, books, Office files, pictures and fonts, read by the viewer's readers.</summary>
public class DocumentTests
{
    /// <summary>
    /// Namespace URIs bound to the w: and r: prefixes in the Office XML below.
    /// </summary>
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Builds a package relationships part from (Id, Target) pairs. Every Type is the literal "x";
    /// the docx test rewrites it to add TargetMode="External".
    /// </summary>
    private static string Rels(params (string Id, string Target)[] rels) =>
        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
        string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"x\" Target=\"{r.Target}\"/>")) + "</Relationships>";

    [Fact]
    public void ZipAndTarGzAreListedAndExtractedWithUnsafePathsRefused()
    {
        var zipPath = Files.Zip("pack.zip", ("docs/a.txt", "alpha"), ("b.txt", "bravo"));
        // Sniff picks the archive type from the bytes and the name, and Open uses that result to
        // choose how to read the stream.
        using (var zip = ArchiveReader.Open(File.OpenRead(zipPath), ArchiveReader.Sniff(File.ReadAllBytes(zipPath), "pack.zip")))
        {
            var a = zip.Listing.Entries.Single(e => e.Path == "docs/a.txt");
            using var output = new MemoryStream();
            // Extract writes the entry's uncompressed bytes into the given stream.
            zip.Extract(a, output);
            Assert.Equal("alpha", Encoding.UTF8.GetString(output.ToArray()));
        }

        var dir = Files.Dir();
        var tarGz = Path.Combine(dir, "logs.tar.gz");
        // The stacked usings dispose tar, then gzip, then file, so the gzip trailer is on disk
        // before Sniff reads the file back.
        using (var file = File.Create(tarGz))
        using (var gz = new GZipStream(file, CompressionLevel.Fastest))
        using (var tar = new TarWriter(gz))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "logs/today.log") { DataStream = new MemoryStream("line"u8.ToArray()) });
        // Sniff reports only the outer layer, gz, even though the name ends in .tar.gz.
        Assert.Equal("gz", ArchiveReader.Sniff(File.ReadAllBytes(tarGz), "logs.tar.gz"));
        // OpenCompressed gets the sniffed type, the name and a working folder; EndsWith accepts
        // the entry under any leading folder.
        using (var reader = ArchiveReader.OpenCompressed(tarGz, "gz", "logs.tar.gz", dir))
            Assert.Contains(reader.Listing.Entries, e => e.Path.EndsWith("today.log"));

        // Parent segments, a leading slash and "." segments are dropped and the rest joined with
        // the platform separator, so ../../etc/passwd becomes etc/passwd and /a/./b becomes a/b.
        Assert.Equal(Path.Combine("etc", "passwd"), ArchiveReader.SafeRelative("../../etc/passwd"));
        Assert.Equal(Path.Combine("a", "b"), ArchiveReader.SafeRelative("/a/./b"));
    }

    [Fact]
    public void MimeMailWithAnAttachment()
    {
        // A two-part multipart/mixed message. The Subject is an RFC 2047 base64 encoded word that
        // must decode to Hello. The attachment is base64 text that must yield the bytes 1, 2, 3.
        var mail = "From: Ann <ann@example.com>\r\nTo: bo@example.com\r\nSubject: =?UTF-8?B?SGVsbG8=?=\r\nMIME-Version: 1.0\r\n" +
                   "Content-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n--XX\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nSee attached.\r\n" +
                   "--XX\r\nContent-Type: application/octet-stream; name=\"data.bin\"\r\nContent-Disposition: attachment; filename=\"data.bin\"\r\n" +
                   "Content-Transfer-Encoding: base64\r\n\r\nAQID\r\n--XX--\r\n";
        var message = MimeParser.Parse(Encoding.ASCII.GetBytes(mail));
        Assert.Equal("Hello", message.Subject);
        Assert.Contains("See attached.", message.TextBody);
        var attachment = Assert.Single(message.Attachments);
        Assert.Equal(new byte[] { 1, 2, 3 }, attachment.Data);
    }

    [Fact]
    public void PemCertificateIsRead()
    {
        // Creates a self-signed RSA certificate valid from a day ago to 30 days ahead and exports
        // it as PEM. The reader must take the CN value as the title and leave the O part out.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=viewer.test, O=SeldaRia Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pem = Encoding.ASCII.GetBytes(cert.ExportCertificatePem());
        var found = Assert.Single(CertParser.Parse(pem));
        Assert.Equal("Certificate", found.Kind);
        Assert.Equal("viewer.test", found.Title);
    }

    [Fact]
    public void EpubChaptersFollowTheSpine()
    {
        // The manifest lists c2 before c1 while the spine orders c1 then c2, so the expected
        // chapter order proves the spine is followed. Hrefs resolve against the OPF's folder, so
        // text/one.xhtml becomes OEBPS/text/one.xhtml.
        var path = Files.Zip("book.epub",
            ("mimetype", "application/epub+zip"),
            ("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>"),
            ("OEBPS/content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><metadata><dc:title>A Tale</dc:title><dc:creator>Ann</dc:creator></metadata>" +
                "<manifest><item id=\"c2\" href=\"two.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"c1\" href=\"text/one.xhtml\" media-type=\"application/xhtml+xml\"/></manifest>" +
                "<spine><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>"),
            ("OEBPS/text/one.xhtml", "<html><body><p>One</p></body></html>"),
            ("OEBPS/two.xhtml", "<html><body><p>Two</p></body></html>"));
        var dir = Path.Combine(Files.Dir(), "book");
        // The OfficeZip instance is discarded; what matters is constructing it with dir as its
        // folder, because EpubBook.Open then reads the book from dir.
        _ = new OfficeZip(path, dir);
        var book = EpubBook.Open(dir, "fallback");
        Assert.Equal(("A Tale", "Ann"), (book.Title, book.Author));
        Assert.Equal(["OEBPS/text/one.xhtml", "OEBPS/two.xhtml"], book.Chapters);
    }

    [Fact]
    public void DocxAndOdtBecomePages()
    {
        // Holds one bold run and one hyperlink whose r:id points at an external relationship. The
        // link target must reach the HTML, while the plain text only needs the run text.
        var docx = Files.Zip("letter.docx",
            ("word/document.xml", $"<w:document xmlns:w=\"{W}\" xmlns:r=\"{R}\"><w:body><w:p><w:r><w:rPr><w:b/></w:rPr><w:t>Dear reader</w:t></w:r></w:p>" +
                "<w:p><w:hyperlink r:id=\"rId1\"><w:r><w:t>a link</w:t></w:r></w:hyperlink></w:p></w:body></w:document>"),
            ("word/_rels/document.xml.rels", Rels(("rId1", "https://example.com/x")).Replace("Type=\"x\"", "Type=\"x\" TargetMode=\"External\"")));
        var page = DocxReader.Read(new OfficeZip(docx, null));
        Assert.Contains("Dear reader", page.Text);
        Assert.Contains("https://example.com/x", page.Html);

        // ODT keeps its body in content.xml. The heading and the paragraph are checked in the HTML
        // and in the text, one each.
        var odt = Files.Zip("note.odt", ("content.xml",
            "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\">" +
            "<office:body><office:text><text:h text:outline-level=\"1\">Heading</text:h><text:p>Body text</text:p></office:text></office:body></office:document-content>"));
        var odtPage = OdtReader.Read(new OfficeZip(odt, null));
        Assert.Contains("Body text", odtPage.Html);
        Assert.Contains("Heading", odtPage.Text);
    }

    [Fact]
    public void XlsxAndOdsBecomeSheets()
    {
        // A1 is a shared string, index 0 into sharedStrings.xml, giving Name; B1 is an inline
        // string. Row 2 is absent, so Rows[1] is row 3 and RowNumbers[1] keeps its real number 3.
        // B3 lands at column index 1.
        var xlsx = Files.Zip("book.xlsx",
            ("xl/workbook.xml", $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{R}\"><sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", Rels(("rId1", "worksheets/sheet1.xml"))),
            ("xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>Name</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"inlineStr\"><is><t>Age</t></is></c></row>" +
                "<row r=\"3\"><c r=\"B3\"><v>42</v></c></row></sheetData></worksheet>"));
        var sheet = Assert.Single(XlsxReader.Read(new OfficeZip(xlsx, null)));
        Assert.Equal("Data", sheet.Name);
        Assert.Equal(["Name", "Age"], sheet.Rows[0]);
        Assert.Equal(3, sheet.RowNumbers[1]);
        Assert.Equal("42", sheet.Rows[1][1]);

        // The first cell holds an annotation before its own text, and expecting "x" shows the
        // comment text is kept out of the value. Take(2) lets the row carry more cells.
        var ods = Files.Zip("book.ods", ("content.xml",
            "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\">" +
            "<office:body><office:spreadsheet><table:table table:name=\"Sheet A\"><table:table-row><table:table-cell office:value-type=\"string\"><office:annotation><text:p>a comment</text:p></office:annotation><text:p>x</text:p></table:table-cell>" +
            "<table:table-cell office:value-type=\"float\" office:value=\"7\"><text:p>7</text:p></table:table-cell></table:table-row></table:table></office:spreadsheet></office:body></office:document-content>"));
        var odsSheet = Assert.Single(OdsReader.Read(new OfficeZip(ods, null)));
        Assert.Equal("Sheet A", odsSheet.Name);
        Assert.Equal(["x", "7"], odsSheet.Rows[0].Take(2));
    }

    [Fact]
    public void PptxSlidesAreLaidOut()
    {
        var a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        var p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        // The slide is 9144000 by 6858000 EMU, and the shape's width of 4572000 is half the slide
        // width, hence the expected W of 0.5. A black shadow colour and an extLst sit in spPr
        // beside the red solidFill, and the fill must still come out as FF0000.
        var pptx = Files.Zip("deck.pptx",
            ("ppt/presentation.xml", $"<p:presentation xmlns:p=\"{p}\" xmlns:r=\"{R}\"><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId2\"/></p:sldIdLst><p:sldSz cx=\"9144000\" cy=\"6858000\"/></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", Rels(("rId2", "slides/slide1.xml"))),
            ("ppt/slides/slide1.xml", $"<p:sld xmlns:p=\"{p}\" xmlns:a=\"{a}\"><p:cSld><p:spTree><p:sp><p:spPr><a:xfrm><a:off x=\"914400\" y=\"914400\"/><a:ext cx=\"4572000\" cy=\"914400\"/></a:xfrm>" +
                "<a:solidFill><a:srgbClr val=\"FF0000\"/></a:solidFill><a:effectLst><a:outerShdw><a:srgbClr val=\"000000\"/></a:outerShdw></a:effectLst><a:extLst><a:ext uri=\"{1}\"/></a:extLst></p:spPr>" +
                "<p:txBody><a:p><a:r><a:t>Quarterly plan</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>"));
        var deck = PptxReader.Read(new OfficeZip(pptx, null));
        var slide = Assert.Single(deck.Slides);
        var shape = Assert.Single(slide.Shapes);
        Assert.Equal("Quarterly plan", shape.Paragraphs[0].Runs[0].Text);
        Assert.Equal(0.5f, shape.W);
        Assert.Contains("FF0000", shape.Fill, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Quarterly plan", deck.Html());
    }

    [Fact]
    public void LegacyWordDocumentIsReadThroughCfb()
    {
        TextEncodingDetector.Register();
        // In this text \r ends a paragraph, \a ends a cell and a doubled \a ends a row, giving the
        // two-by-two table A B / C D expected below.
        var text = "Old memo text\rA\aB\a\aC\aD\a\a";
        // Builds a 1024-byte WordDocument stream: a 16-bit value at offset 0, then int32 fields at
        // 24, 28 and 76, with the text copied to byte 512. The text is 24 characters, so those
        // fields hold 512, 536 and 24.
        var main = new byte[1024];
        BinaryPrimitives.WriteUInt16LittleEndian(main, 0xA5EC);
        BinaryPrimitives.WriteInt32LittleEndian(main.AsSpan(24), 512);
        BinaryPrimitives.WriteInt32LittleEndian(main.AsSpan(28), 512 + text.Length);
        BinaryPrimitives.WriteInt32LittleEndian(main.AsSpan(76), text.Length);
        Encoding.ASCII.GetBytes(text).CopyTo(main, 512);
        using var buffer = new MemoryStream();
        // The stream is wrapped in a version 3 compound file. LeaveOpen keeps buffer usable for
        // ToArray after the root storage is disposed.
        using (var root = OpenMcdf.RootStorage.Create(buffer, OpenMcdf.Version.V3, OpenMcdf.StorageModeFlags.LeaveOpen))
        using (var stream = root.CreateStream("WordDocument"))
            stream.Write(main);
        var bytes = buffer.ToArray();
        // IsCfb recognises the container from its bytes before DocReader parses the WordDocument
        // stream inside it.
        Assert.True(Cfb.IsCfb(bytes));
        var page = DocReader.Read(new Cfb(bytes));
        Assert.Contains("Old memo text", page.Text);
        Assert.Contains("<tr><td>A</td><td>B</td></tr><tr><td>C</td><td>D</td></tr>", page.Html);
    }

    [Fact]
    public void JpegExifIsRead()
    {
        // A TIFF block with one IFD: Make (ASCII, at offset 26) and Orientation 6.
        var tiff = new byte[40];
        "II"u8.CopyTo(tiff);
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(2), 42);
        BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(4), 8);
        // The header points its first IFD at offset 8, where the entry count 2 is written. The
        // 12-byte entries follow at 10 and 22.
        BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(8), 2);
        void Entry(int at, ushort tag, ushort type, uint count, uint value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at), tag);
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at + 2), type);
            BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(at + 4), count);
            BinaryPrimitives.WriteUInt32LittleEndian(tiff.AsSpan(at + 8), value);
        }
        // Make is ASCII with count 8, too long for the 4-byte value field, so its value is the
        // offset 32 where TestCam\0 is copied. Orientation is a SHORT whose value 6 is stored
        // inline.
        Entry(10, 0x010F, 2, 8, 32);
        Entry(22, 0x0112, 3, 1, 6);
        "TestCam\0"u8.CopyTo(tiff.AsSpan(32));
        // The APP1 payload is the Exif marker followed by the TIFF block. The big-endian segment
        // length counts its own two bytes, hence the +2, and the SOI and EOI markers frame the
        // segment.
        var app1 = "Exif\0\0"u8.ToArray().Concat(tiff).ToArray();
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2) }
            .Concat(app1).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
        var meta = ImageMetadata.Parse(jpeg);
        Assert.Equal("TestCam", meta.Make);
        Assert.Equal(6, meta.Orientation);
    }

    [Fact]
    public void FontNamesAreRead()
    {
        // These helpers write big-endian values, the byte order of TrueType tables.
        static byte[] Be16(int v) => [(byte)(v >> 8), (byte)v];
        static byte[] Be32(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        var family = Encoding.BigEndianUnicode.GetBytes("Test Sans");
        var full = Encoding.BigEndianUnicode.GetBytes("Test Sans Bold");
        var name = new List<byte>();
        // The name table header holds format 0, two records and a string storage offset of 6 +
        // 2·12 = 30, past the 6-byte header and the two 12-byte records.
        name.AddRange(Be16(0)); name.AddRange(Be16(2)); name.AddRange(Be16(6 + 2 * 12));
        // Each record holds platform 3, encoding 1, language 0x409, name ID, length and offset
        // into storage. ID 1 (family) starts at 0 and ID 4 (full name) follows the family bytes.
        name.AddRange([.. Be16(3), .. Be16(1), .. Be16(0x409), .. Be16(1), .. Be16(family.Length), .. Be16(0)]);
        name.AddRange([.. Be16(3), .. Be16(1), .. Be16(0x409), .. Be16(4), .. Be16(full.Length), .. Be16(family.Length)]);
        name.AddRange(family); name.AddRange(full);
        // maxp only needs its glyph count, the big-endian 16-bit value at offset 4, so setting
        // byte 5 to 42 gives 42 glyphs.
        var maxp = new byte[6]; maxp[5] = 42;
        var tables = new[] { ("maxp", maxp), ("name", name.ToArray()) };
        var font = new List<byte>();
        // The offset table holds version 0x00010000 and the table count, then six zero bytes for
        // the search fields.
        font.AddRange(Be32(0x00010000)); font.AddRange(Be16(tables.Length)); font.AddRange(new byte[6]);
        // Table data starts after the 12-byte header and one 16-byte directory entry per table: 12
        // + 16·2 = 44 for maxp, then 44 + 6 = 50 for name.
        var offset = 12 + 16 * tables.Length;
        foreach (var (tag, data) in tables)
        {
            // Each directory entry is the tag, a zero checksum, the offset and the length.
            font.AddRange(Encoding.ASCII.GetBytes(tag)); font.AddRange(Be32(0)); font.AddRange(Be32(offset)); font.AddRange(Be32(data.Length));
            offset += data.Length;
        }
        foreach (var (_, data) in tables) font.AddRange(data);

        var face = Assert.Single(FontReader.Read(font.ToArray()));
        Assert.Equal(("Test Sans", "Test Sans Bold", 42), (face.Family, face.FullName, face.Glyphs));
        Assert.Equal("TrueType", face.Format);
        // Four bytes that match no font header are rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => FontReader.Read("nope"u8.ToArray()));
    }
}
