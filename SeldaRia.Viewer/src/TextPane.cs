using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>
/// Text and source: the lines in a <see cref="CodeView"/>, decoded by <see cref="TextEncodingDetector"/>
/// and coloured for the language the name suggests, with find, go to line, wrap and copy.
/// </summary>
public sealed class TextPane : FilePane
{
    private CodeView? _code;
    private readonly FindBar _find = new("Find in text");
    private readonly StatusBar _status = new();
    private CancellationTokenSource? _findCts;

    public TextPane(ViewerContext ctx) : base(ctx, "Loading text") { }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        var bytes = await File.ReadAllBytesAsync(path, ct);
        // This is used only to name the encoding in the status bar. The text itself is decoded by
        // DecodeAll below.
        var encoding = TextEncodingDetector.Detect(bytes);
        var language = SyntaxLanguages.Detect(Doc.Item.Name);
        var lines = await Task.Run(() => TextLines.FromString(TextEncodingDetector.DecodeAll(bytes), language), ct);
        _code = new CodeView(lines);

        // The task is discarded. FindAsync catches its own cancellation, so a superseded search
        // ends quietly.
        _find.QueryChanged += q => _ = FindAsync(q);
        _find.Next += () => _code.StepMatch(1);
        _find.Previous += () => _code.StepMatch(-1);
        _find.Closed += () => { _find.Query = ""; _code.ClearFind(); _code.FocusView(); };
        var goTo = new TextBox { PlaceholderText = "Go to line", Width = 110 };
        goTo.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            // Lines are 1-based. Text that isn't a number, or falls outside 1..Count, gives an
            // error toast instead of a jump.
            if (int.TryParse(goTo.Text.Trim(), out var line) && line >= 1 && line <= lines.Count) { _code.GoToLine(line); _code.FocusView(); }
            else Ctx.Toast($"Enter a line from 1 to {lines.Count:N0}", error: true);
        };
        // Declared before it is assigned so the click handler can mark its own button as active.
        Button? wrap = null;
        wrap = VUi.Tool("\uE751", "Wrap lines", () =>
        {
            _code.Wrap = !_code.Wrap;
            VUi.SetActive(wrap!, _code.Wrap);
        });
        var bar = new ViewerToolbar()
            .Add(_find, VUi.ToolbarDivider(), goTo)
            .AddRight(wrap, VUi.Tool("\uE8C8", "Copy (Ctrl+C)", () => Copy()));
        _status.Set([$"{lines.Count:N0} lines", TextEncodingDetector.Name(encoding.Encoding.CodePage)],
            [language is { } l ? l.Title() : "Plain text", Format.Size(bytes.Length)]);

        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(bar);
        Grid.SetRow(_code, 1);
        root.Children.Add(_code);
        Grid.SetRow(_status, 2);
        root.Children.Add(_status);
        return root;
    }

    private async Task FindAsync(string query)
    {
        // Each new query cancels the search before it. A result that arrives after its token was
        // cancelled is dropped below.
        _findCts?.Cancel();
        var cts = _findCts = new CancellationTokenSource();
        // The busy state is shown only for a non-empty query. An empty query just clears the
        // status.
        _find.SetStatus(null, busy: query.Length > 0);
        try
        {
            var count = await _code!.FindAsync(query, false, false, cts.Token);
            if (!cts.IsCancellationRequested) _find.SetStatus(query.Length == 0 ? null : count == 0 ? "No matches" : $"{count:N0} found");
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The selected lines, or the whole text when nothing is selected.</summary>
    private void Copy()
    {
        // A true result means the selection was copied. Otherwise every line is copied, joined
        // with "\n" whatever the file's own line endings were.
        if (_code is null || _code.CopySelection()) return;
        Shell.CopyText(string.Join("\n", Enumerable.Range(0, _code.Text.Count).Select(i => _code.Text[i])));
        Ctx.Toast("Text copied");
    }

    public override bool Handle(ViewerCommand command)
    {
        switch (command)
        {
            // These are reported as handled even before the view exists; the null checks just make
            // them do nothing then.
            case ViewerCommand.Find: _find.FocusBox(); return true;
            case ViewerCommand.FindNext: _code?.StepMatch(1); return true;
            case ViewerCommand.FindPrevious: _code?.StepMatch(-1); return true;
            case ViewerCommand.Copy: Copy(); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Stops a search that is still running when the pane is released.
    /// </summary>
    public override void Release() => _findCts?.Cancel();
}
