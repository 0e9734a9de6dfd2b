using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SeldaRia.Viewer;

/// <summary>Captions as a table: number, start, end, text, and the style or cue settings where the format has them.</summary>
public sealed class SubtitlePane : FilePane
{
    private readonly DataGrid _grid = new();

    public SubtitlePane(ViewerContext ctx) : base(ctx, "Reading captions") { }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        // The whole file is read and decoded before parsing, so the parser works on a single
        // string.
        var text = TextEncodingDetector.DecodeAll(await File.ReadAllBytesAsync(path, ct));
        var (format, cues, info) = await Task.Run(() => SubtitleParser.Parse(text, Doc.Item.Ext), ct);
        // Only one extra column is shown. Style wins whenever any cue has a style, so cue settings
        // are then hidden even where some cues have them.
        var extra = cues.Any(c => c.Style.Length > 0) ? "Style" : cues.Any(c => c.Settings.Length > 0) ? "Settings" : null;
        string[] columns = extra is null ? ["#", "Start", "End", "Text"] : ["#", "Start", "End", "Text", extra];
        // Newlines in a cue become spaces so each cue stays on one grid row.
        _grid.SetData(columns, cues.Count, (r, c) => c switch
        {
            0 => cues[r].Index.ToString(),
            1 => SubtitleParser.Stamp(cues[r].Start),
            2 => SubtitleParser.Stamp(cues[r].End),
            3 => cues[r].Text.Replace('\n', ' '),
            _ => extra == "Style" ? cues[r].Style : cues[r].Settings,
        });
        var facts = new List<string> { format, $"{cues.Count:N0} cues" };
        // Guarded because Max throws on an empty sequence.
        if (cues.Count > 0) facts.Add("ends at " + SubtitleParser.Stamp(cues.Max(c => c.End)));
        // At most the first three info entries fit in the caption.
        facts.AddRange(info.Take(3).Select(i => $"{i.key}: {i.value}"));
        var bar = new ViewerToolbar().Add(VUi.Caption(string.Join(" · ", facts)));
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);
        return root;
    }

    /// <summary>
    /// Copy counts as handled only when the grid reports that it copied; other commands are never
    /// handled here.
    /// </summary>
    public override bool Handle(ViewerCommand command) => command == ViewerCommand.Copy && _grid.CopySelection(wholeRow: true);
}
