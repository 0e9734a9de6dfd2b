/*
 * Parse turns caption text into one numbered cue list plus key/value metadata, whatever the source
 * format. It first normalizes line endings and drops a leading BOM, then tries readers in a fixed
 * order (SSA/ASS, WebVTT, LRC, MicroDVD, SubViewer), falling back to SubRip, so an earlier match
 * wins over a later one. SubRip, WebVTT and SubViewer all go through Blocks, with SubViewer time
 * lines rewritten into arrow form first. Time parses every clock string the readers meet, and
 * Stamp formats seconds back into hh:mm:ss.mmm.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace SeldaRia.Viewer;

// Reads every common caption format and drives them all through the same cue
// model. Detection goes by signature as well as by extension.
public static class SubtitleParser
{
    /// <summary>
    /// Strips any angle-bracket markup such as &lt;i&gt; from SubRip and WebVTT bodies; it runs
    /// before entity decoding, so an encoded &amp;lt;b&amp;gt; survives as literal text.
    /// </summary>
    static readonly Regex Tags = new Regex(@"<[^>]+>", RegexOptions.Compiled);

    public static (string name, List<SubtitleCue> cues, List<(string key, string value)> info)
        Parse(string text, string ext)
    {
        // Every reader splits on '\n' alone, and the BOM must go for StartsWith("WEBVTT") to
        // match.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF');

        // The extension is compared as a bare lowercase name, so a value like ".ASS" only matches
        // through the content signature.
        if (text.Contains("[Events]") || ext is "ass" or "ssa")
            return Ass(text);
        if (text.StartsWith("WEBVTT") || ext is "vtt" or "webvtt")
            return ("WebVTT", Blocks(text, vtt: true), new());
        // A bracketed timestamp at the start of a line marks LRC, but any cue arrow in the file
        // vetoes it so arrow-based formats are not taken as lyrics.
        if (ext == "lrc" || (Regex.IsMatch(text, @"^\[\d+:\d+(\.\d+)?\]", RegexOptions.Multiline)
                             && !text.Contains("-->")))
        {
            var lrc = Lrc(text, out var info);
            return ("LRC lyrics", lrc, info);
        }
        if (ext == "sub" && Regex.IsMatch(text, @"^\{\d+\}\{\d+\}", RegexOptions.Multiline))
            return ("MicroDVD (25 fps)", MicroDvd(text), new());
        // A SubViewer time line like 0:00:01.000,0:00:03.500 becomes 0:00:01.000 --> 0:00:03.500,
        // which Blocks can read.
        if (ext == "sbv" || Regex.IsMatch(text, @"^\d+:\d+:\d+\.\d+,\d+:\d+:\d+\.\d+$", RegexOptions.Multiline))
        {
            var sbv = Regex.Replace(text, @"^(\d+:\d+:\d+\.\d+),(\d+:\d+:\d+\.\d+)$",
                                    "$1 --> $2", RegexOptions.Multiline);
            return ("SubViewer", Blocks(sbv, vtt: false), new());
        }
        return ("SubRip", Blocks(text, vtt: false), new());
    }

    // Accepts 00:00:01,500, 0:01, and the dot form some tools emit.
    public static double? Time(string s)
    {
        // Parts are folded left to right, each one multiplied by 60: 00:00:01,500 gives 0, then 0,
        // then 1.5 seconds, and 0:01 gives 1; one part or four parts return null.
        var parts = s.Trim().Replace(',', '.').Split(':');
        if (parts.Length is < 2 or > 3) return null;
        double secs = 0;
        foreach (var p in parts)
        {
            if (!double.TryParse(p, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var v))
                return null;
            secs = secs * 60 + v;
        }
        return secs;
    }

    static List<SubtitleCue> Blocks(string t, bool vtt)
    {
        var cues = new List<SubtitleCue>();
        // A line holding only whitespace also separates blocks; a block with no arrow, such as a
        // WEBVTT header or note, is skipped.
        foreach (var block in Regex.Split(t, @"\n\s*\n"))
        {
            var lines = block.Split('\n').Where(l => l.Length > 0).ToList();
            int arrow = lines.FindIndex(l => l.Contains("-->"));
            if (arrow < 0) continue;

            var times = lines[arrow];
            int split = times.IndexOf("-->", StringComparison.Ordinal);
            // The first token after the arrow is the end time; for WebVTT the remaining tokens are
            // kept as the cue's settings string.
            var rhs = times[(split + 3)..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var start = Time(times[..split]);
            var end = rhs.Length > 0 ? Time(rhs[0]) : null;
            if (start is null || end is null) continue;

            var body = string.Join("\n", lines.Skip(arrow + 1));
            body = WebUtility.HtmlDecode(Tags.Replace(body, ""));
            // Numbering comes from the list length, so cues are renumbered 1, 2, 3 with no gaps
            // and any index line in the file is ignored.
            cues.Add(new SubtitleCue(cues.Count + 1, start.Value, end.Value, body, "",
                                     vtt ? string.Join(" ", rhs.Skip(1)) : ""));
        }
        return cues;
    }

    // ------------------------------------------------------------- SSA / ASS --

    static (string, List<SubtitleCue>, List<(string, string)>) Ass(string t)
    {
        var cues = new List<SubtitleCue>();
        var meta = new List<(string, string)>();
        string section = "";
        // The standard v4+ event order, used when Dialogue lines appear without a preceding Format
        // line.
        string[ ]format = ["Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text"];

        foreach (var raw in t.Split('\n'))
        {
            var line = raw.Trim();
            // Headers are lowercased, so [EVENTS] and [Events] select the same section.
            if (line.StartsWith('['))
            {
                section = line.ToLowerInvariant();
                continue;
            }
            if (section == "[script info]" && !line.StartsWith(';'))
            {
                int c = line.IndexOf(':');
                if (c > 0) meta.Add((line[..c], line[(c + 1)..].Trim()));
            }
            if (section != "[events]") continue;
            if (line.StartsWith("Format:"))
                format = line[7..].Split(',').Select(s => s.Trim()).ToArray();
            else if (line.StartsWith("Dialogue:"))
            {
                // Limiting the split to the field count keeps commas inside the final Text field,
                // e.g. a line reading Hello, world stays whole.
                var f = line[9..].Split(',', format.Length).Select(s => s.Trim()).ToArray();
                // Returns "" for a field missing from the format or the row; Time("") yields null,
                // so such a dialogue line is dropped.
                string Field(string name)
                {
                    int i = Array.IndexOf(format, name);
                    return i >= 0 && i < f.Length ? f[i] : "";
                }
                if (Time(Field("Start")) is { } st && Time(Field("End")) is { } en)
                {
                    // {\pos(10,10)} style overrides are layout only and are dropped.
                    var body = Regex.Replace(Field("Text"), @"\{[^}]*\}", "")
                                     .Replace(@"\N", "\n").Replace(@"\n", "\n").Replace(@"\h", " ");
                    cues.Add(new SubtitleCue(cues.Count + 1, st, en, body, Field("Style"), ""));
                }
            }
        }
        return (t.Contains("[V4+ Styles]") ? "Advanced SubStation Alpha" : "SubStation Alpha", cues, meta);
    }

    // --------------------------------------------------------------- LRC ----

    // LRC has no end times. A line lasts until the next one begins, which is how
    // karaoke timing actually works, so we derive rather than invent.
    static List<SubtitleCue> Lrc(string t, out List<(string, string)> meta)
    {
        meta = new();
        var raw = new List<(double when, string text)>();
        foreach (var line in t.Split('\n'))
        {
            var l = line.Trim();
            // A line may carry several stamps in mm:ss, mm:ss.xx or mm:ss:xx form, and each one
            // makes its own cue with the same text.
            var tags = Regex.Matches(l, @"\[(\d+:\d+(?:[.:]\d+)?)\]");
            if (tags.Count == 0)
            {
                var m = Regex.Match(l, @"^\[(\w+):(.*)\]$");      // [ar:Artist] etc.
                if (m.Success) meta.Add((m.Groups[1].Value, m.Groups[2].Value.Trim()));
                continue;
            }
            var text = Regex.Replace(l, @"\[[^\]]*\]", "").Trim();
            foreach (Match tag in tags)
                if (Time(Regex.Replace(tag.Groups[1].Value, @"^(\d+:\d+):(\d+)$", "$1.$2")) is { } at) raw.Add((at, text));
        }
        // Sorting is needed because repeated stamps on one line put times out of order; the last
        // cue is then given four seconds.
        raw.Sort((a, b) => a.when.CompareTo(b.when));

        var cues = new List<SubtitleCue>();
        for (int i = 0; i < raw.Count; i++)
            cues.Add(new SubtitleCue(
                i + 1, raw[i].when,
                i + 1 < raw.Count ? raw[i + 1].when : raw[i].when + 4,
                raw[i].text, "", ""));
        return cues;
    }

    // ------------------------------------------------------------- MicroDVD ----

    // Frame based. Without the movie's fps there is no honest answer, so 25 is
    // assumed, which is the PAL value these files exist for.
    static List<SubtitleCue> MicroDvd(string t)
    {
        const double fps = 25;
        var cues = new List<SubtitleCue>();
        foreach (Match m in Regex.Matches(t, @"^\{(\d+)\}\{(\d+)\}(.*)$", RegexOptions.Multiline))
        {
            var body = Regex.Replace(m.Groups[3].Value, @"\{[^}]*\}", "").Replace('|', '\n');
            // Frames divide by 25, so {250}{300} runs from 10 to 12 seconds, and a '|' becomes a
            // line break.
            cues.Add(new SubtitleCue(cues.Count + 1, long.Parse(m.Groups[1].Value) / fps,
                                     long.Parse(m.Groups[2].Value) / fps, body.Trim(), "", ""));
        }
        return cues;
    }

    public static string Stamp(double s)
    {
        // Rounds to whole milliseconds: 3723.4567 gives 3723457 ms, printed as 01:02:03.457; hours
        // are not wrapped.
        long ms = (long)Math.Round(s * 1000);
        return $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    }
}
