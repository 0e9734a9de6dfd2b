using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>Rich text, as WinUI's RichEditBox lays it out, read-only.</summary>
public sealed class RtfPane : FilePane
{
    private RichEditBox? _box;

    public RtfPane(ViewerContext ctx) : base(ctx, "Loading document") { }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        var rtf = await File.ReadAllTextAsync(path, System.Text.Encoding.Latin1, ct);
        _box = new RichEditBox { Background = Theme.Bg, BorderThickness = new Thickness(0), Padding = new Thickness(28, 20, 28, 40) };
        _box.Document.SetText(TextSetOptions.FormatRtf, rtf);
        // Read-only only once loaded: a read-only box refuses SetText.
        _box.IsReadOnly = true;
        return _box;
    }

    public override bool Handle(ViewerCommand command)
    {
        if (command != ViewerCommand.Copy || _box is null) return false;
        _box.Document.GetText(TextGetOptions.None, out var text);
        Shell.CopyText(_box.Document.Selection.Length != 0 ? _box.Document.Selection.Text : text);
        return true;
    }
}
