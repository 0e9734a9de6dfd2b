/*
 * Feeds small inline inputs straight into the viewer's detection, encoding, tokenizing, search,
 * tabular, subtitle, tree, database and Markdown code and checks each result. No pane is involved;
 * only the hex model reads a temp file, through a ViewerSource and ViewerSession.
 */
using System.Text;
using SeldaRia.Core.Media;
using SeldaRia.Viewer;

namespace SeldaRia.Tests.Viewer;

/// <summary>The viewer's detection, text and data parsers, through their own classes.</summary>
public class ParserTests
{
    [Fact]
    public void SignatureAndNameDecideTheKind()
    {
        // The signature bytes padded with zeros to twelve bytes are enough for Detect to report an
        // image.
        var png = FileSignature.Detect(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0 });
        Assert.Equal(ViewerKind.Image, png!.Kind);
        Assert.Equal(ViewerKind.Markdown, ViewerKinds.For("README.md"));
        Assert.Equal(ViewerKind.Csv, ViewerKinds.For("table.tsv"));
        var zip = FileSignature.Detect("PK\u0003\u0004"u8.ToArray().Concat(new byte[30]).ToArray());
        // Refine lets zip signature bytes override the kind a .jpg name suggests, giving Archive.
        Assert.Equal(ViewerKind.Archive, ViewerKinds.Refine(ViewerKinds.For("photo.jpg"), zip, "photo.jpg"));
    }

    [Fact]
    public void TextEncodingIsDetectedFromBomAndBytes()
    {
        TextEncodingDetector.Register();
        // The UTF-8 BOM is three bytes, so BomLength is 3; a UTF-16 little-endian preamble gives
        // code page 1200.
        Assert.Equal(3, TextEncodingDetector.Detect("\uFEFFhé"u8.ToArray()).BomLength);
        Assert.Equal(1200, TextEncodingDetector.Detect(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("hi")).ToArray()).Encoding.CodePage);
        Assert.Equal("café", TextEncodingDetector.DecodeAll("café"u8.ToArray()));
        // 0xE9 starts a three-byte UTF-8 sequence but is followed by 0x21, which is not a
        // continuation byte.
        Assert.False(TextEncodingDetector.IsValidUtf8(new byte[] { 0x63, 0xE9, 0x21, 0x21, 0x21 }));
    }

    [Fact]
    public void SyntaxTokensColourCode()
    {
        var line = "int x = 42; // note";
        var (tokens, _) = SyntaxHighlighter.Tokenize(line, SyntaxLanguage.CSharp);
        // Joins the source slices of every token of one kind with "|", so a kind that matched
        // twice would show both.
        string Text(TokenKind kind) => string.Join("|", tokens.Where(t => t.Kind == kind).Select(t => line.Substring(t.Start, t.Length)));
        Assert.Equal("42", Text(TokenKind.Number));
        Assert.Equal("// note", Text(TokenKind.Comment));
        var (_, open) = SyntaxHighlighter.Tokenize("a = 1; /* starts", SyntaxLanguage.CSharp);
        Assert.Equal(LexKind.BlockComment, open.Kind);
    }

    [Fact]
    public void TextSearchFindsPlainAndRegexMatches()
    {
        string[] lines = ["Alpha beta", "gamma Beta beta"];
        Assert.Equal([new TextMatch(0, 6, 4), new TextMatch(1, 6, 4), new TextMatch(1, 11, 4)], TextSearch.Find(lines, "beta", false, false, default));
        Assert.Single(TextSearch.Find(lines, "Beta", true, false, default));
        Assert.Equal(2, TextSearch.Find(lines, @"^\w+", false, true, default).Count);
    }

    [Fact]
    public async Task HexModelParsesInputAndFindsBytes()
    {
        // Spaces are skipped and case is ignored; any non-hex input gives null.
        Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, HexModel.ParseHex("DE AD be ef"));
        Assert.Null(HexModel.ParseHex("zz"));
        // Bytes cycle through 0 to 199, so 0xEE (238) and 0xFF (255) never occur naturally and the
        // only match is the pair planted at 2500.
        var data = Enumerable.Range(0, 3000).Select(i => (byte)(i % 200)).ToArray();
        data[2500] = 0xEE; data[2501] = 0xFF;
        using var session = new ViewerSession();
        var model = new HexModel(new ViewerSource(ViewerItem.Local(Files.Write("blob.bin", data)), session));
        await model.LoadAsync(default);
        Assert.Equal(3000, model.Size);
        Assert.Equal(0x10, model.ParseOffset("0x10"));
        // A percentage is taken of Size, so 50% of 3000 is 1500.
        Assert.Equal(1500, model.ParseOffset("50%"));
        Assert.Equal(2500, await model.FindAsync([0xEE, 0xFF], 0, false, new Progress<double>(), default));
        // Searching from 2600, past the planted pair, finds nothing and returns -1.
        Assert.Equal(-1, await model.FindAsync([0xEE, 0xFF], 2600, false, new Progress<double>(), default));
    }

    [Fact]
    public void CsvDelimiterIsDetectedAndQuotesKept()
    {
        // Semicolon-delimited data with one quoted field that contains a semicolon and one with
        // doubled quotes; Detect must pick ';' from the content.
        var csv = "name;note\nAnn;\"a;b\"\nBo;\"say \"\"hi\"\"\"\n"u8.ToArray();
        var delimiter = CsvParser.Detect(csv, "csv");
        Assert.Equal((byte)';', delimiter);
        var (rows, width) = CsvParser.Parse(csv, delimiter);
        Assert.Equal(3, rows.Count);
        Assert.Equal(2, width);
        Assert.Equal("a;b", rows[1][1]);
        Assert.Equal("say \"hi\"", rows[2][1]);
        // For the tsv kind a tab is chosen even though the bytes also hold a comma.
        Assert.Equal((byte)'\t', CsvParser.Detect("a,b\tc"u8.ToArray(), "tsv"));
        // Column letters are zero-based: index 26 is the 27th column, AA.
        Assert.Equal("AA", CsvParser.Letters(26));
        // The values are 1, 5 and empty, so one cell is empty and the mean of the two numbers is
        // (1 + 5) / 2 = 3.
        var stats = ColumnStats.Compute(3, r => new[] { "1", "5", "" }[r], "n");
        Assert.True(stats.Numeric);
        Assert.Equal((1, 3.0), (stats.Empty, stats.Mean!.Value));
    }

    [Fact]
    public void NumberFormatsFollowTheirCodes()
    {
        // The second argument is a built-in format code and the third a custom format string. Code
        // 4 gives grouped thousands with two decimals, and code 9 a whole percent.
        Assert.Equal("1,234.50", NumberFormat.Format(1234.5, 4, ""));
        Assert.Equal("50%", NumberFormat.Format(0.5, 9, ""));
        // The serial day 45356 must come out as 5 March 2024 in the current culture's short date
        // form.
        Assert.Equal(new DateTime(2024, 3, 5).ToString("d", System.Globalization.CultureInfo.CurrentCulture), NumberFormat.Format(45356, 164, "yyyy-mm-dd"));
        // Elapsed hours run past a day instead of showing a time of day.
        Assert.Equal("26:30:00", NumberFormat.Format(26.5 / 24, 46, ""));
        // Under the custom [h]:mm format the same 26.5 hours show hours and minutes only.
        Assert.Equal("26:30", NumberFormat.Format(26.5 / 24, 164, "[h]:mm"));
    }

    [Fact]
    public void SrtAndVttSubtitlesBecomeCues()
    {
        // Times become seconds, so 00:00:01,500 is 1.5, and both text lines of the first cue are
        // kept.
        var (_, srt, _) = SubtitleParser.Parse("1\n00:00:01,500 --> 00:00:03,000\nHello\nthere\n\n2\n00:01:00,000 --> 00:01:02,000\nBye\n", "srt");
        Assert.Equal(2, srt.Count);
        Assert.Equal((1.5, 3.0), (srt[0].Start, srt[0].End));
        Assert.Contains("there", srt[0].Text);
        var (name, vtt, _) = SubtitleParser.Parse("WEBVTT\n\n00:00.500 --> 00:02.000 align:start\nHi\n", "vtt");
        Assert.Single(vtt);
        Assert.Equal("align:start", vtt[0].Settings);
        Assert.Contains("VTT", name, StringComparison.OrdinalIgnoreCase);
        // LRC's mm:ss:xx form is minutes, seconds and hundredths.
        var (_, lrc, _) = SubtitleParser.Parse("[01:02:50]First\n[01:05:00]Second\n", "lrc");
        // [01:02:50] is one minute and 2.50 seconds, 62.5 s. The first cue's end is the next cue's
        // start, 65.
        Assert.Equal((62.5, 65.0), (lrc[0].Start, lrc[0].End));
    }

    [Fact]
    public void JsonXmlYamlAndPlistBecomeTrees()
    {
        // Object keys keep document order, and the array's null counts as a child like the other
        // values.
        var json = JsonTreeParser.Parse("{\"a\":[1,true,null],\"b\":\"x\"}"u8.ToArray(), false, out _);
        Assert.Equal(["a", "b"], json.Children.Select(c => c.Key));
        Assert.Equal(TreeKind.Array, json.Children[0].Kind);
        Assert.Equal(3, json.Children[0].Children.Count);

        var xml = XmlTree.Parse("<root id=\"7\"><item>text</item></root>"u8.ToArray(), out _);
        // The first Element child is taken as the root, and its attributes appear as Attribute
        // children.
        var root = xml.Children.First(c => c.Kind == TreeKind.Element);
        Assert.Contains(root.Children, c => c.Kind == TreeKind.Attribute && c.Value == "7");

        var yaml = YamlTree.Parse("name: Ann\nlist:\n  - 1\n  - 2\n");
        Assert.Equal(2, yaml.Children.First(c => c.Key == "list").Children.Count);
        // A block scalar as a sequence item, an apostrophe in a flow item, and a stray closing
        // brace, which is kept as text.
        var items = YamlTree.Parse("notes:\n  - |\n    one\n    two\ntags: [don't, x]\nbad: [a, }]\nlast: 1\n");
        // The | block keeps its line breaks, including the last one.
        Assert.Equal("one\ntwo\n", items.Children[0].Children[0].Value);
        Assert.Equal(["notes", "tags", "bad", "last"], items.Children.Select(c => c.Key));
        // tags parses as an array despite the apostrophe. bad, with its stray brace, falls back to
        // a string, and parsing still reaches last.
        Assert.Equal((TreeKind.Array, TreeKind.String), (items.Children[1].Kind, items.Children[2].Kind));

        var plist = PlistTree.Parse("<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>Name</key><string>App</string><key>Count</key><integer>3</integer></dict></plist>"u8.ToArray(), out var format);
        Assert.Contains("XML", format, StringComparison.OrdinalIgnoreCase);
        // Accepts the dict either as the root node or as its first child.
        var dict = plist.Kind == TreeKind.Object ? plist : plist.Children[0];
        Assert.Equal("App", dict.Children.First(c => c.Key == "Name").Value);
    }

    [Fact]
    public async Task SqliteTablesAreListedAndQueried()
    {
        var path = Path.Combine(Files.Dir(), "data.db");
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE people(name TEXT, age INT); INSERT INTO people VALUES ('Ann', 31), ('Bo', 40);";
            command.ExecuteNonQuery();
        }
        // Releases the pooled connection left by the setup block before SqliteDatabase opens the
        // same file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        using var db = new SqliteDatabase(path);
        Assert.Equal("people", Assert.Single(await db.TablesAsync()).Name);
        Assert.Equal(2, await db.CountAsync("people"));
        var result = await db.QueryAsync("SELECT name FROM people WHERE age > 35");
        Assert.Equal(["name"], result.Columns);
        Assert.Equal("Bo", Assert.Single(result.Rows)[0]);
    }

    [Fact]
    public void MarkdownRendersWithScriptStripped()
    {
        // Render returns the body HTML and the headings with text, level and id. The second
        // heading's id must appear as an id attribute in the body, and Sanitize must drop onerror.
        var (body, headings) = MarkdownRenderer.Render("# Title\n\nSome **bold** text.\n\n<script>alert(1)</script>\n\n## Part two\n");
        Assert.Contains("<strong>bold</strong>", body);
        Assert.DoesNotContain("<script", body);
        Assert.Equal([("Title", 1), ("Part two", 2)], headings.Select(h => (h.Text, h.Level)));
        Assert.Contains("id=\"" + headings[1].Id + "\"", body);
        Assert.DoesNotContain("onerror", MarkdownRenderer.Sanitize("<img src=x onerror=alert(1)>"));
    }
}
