using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SeldaRia.UI;

namespace SeldaRia.Viewer;

/// <summary>
/// JSON, XML, YAML and plist as a tree: containers open and close (their children are made as
/// they open), the selected node's path shows below, and a node copies as JSON.
/// </summary>
public sealed class TreePane : FilePane
{
    private readonly TreeView _tree = new() { SelectionMode = TreeViewSelectionMode.Single };
    private readonly TextBlock _path = VUi.MonoText("", 12);
    private TreeNode? _root;

    public TreePane(ViewerContext ctx) : base(ctx, "Reading") { }

    /// <summary>The file's tree, by the kind the viewer took it for.</summary>
    public static TreeNode Parse(ViewerKind kind, byte[] bytes, string ext, out string? note)
    {
        // Stays null for YAML and for plain JSON. Only XML, plist and JSON lines give a note.
        note = null;
        switch (kind)
        {
            case ViewerKind.Xml: return XmlTree.Parse(bytes, out note);
            case ViewerKind.Yaml: return YamlTree.Parse(TextEncodingDetector.DecodeAll(bytes));
            case ViewerKind.Plist:
                var plist = PlistTree.Parse(bytes, out var format);
                note = format;
                return plist;
            default:
                // Every kind not listed above, JSON included, is parsed here. The jsonl and ndjson
                // extensions ask for line-by-line parsing, and isLines reports whether that is how
                // the file was read.
                var json = JsonTreeParser.Parse(bytes, ext is "jsonl" or "ndjson", out var isLines);
                if (isLines) note = "JSON lines";
                return json;
        }
    }

    protected override async Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        var bytes = await File.ReadAllBytesAsync(path, ct);
        string? note = null;
        _root = await Task.Run(() => Parse(Doc.Kind, bytes, Doc.Item.Ext, out note), ct);
        // The root itself gets no row; its children are the top-level rows.
        foreach (var child in _root.Children) _tree.RootNodes.Add(Node(child));
        if (_tree.RootNodes.Count == 1)
        {
            // Expanding isn't raised for a node opened in code, so its children are made first.
            Fill(_tree.RootNodes[0]);
            _tree.RootNodes[0].IsExpanded = true;
        }
        _tree.Expanding += (_, e) => Fill(e.Node);
        // XML nodes get their path in their own style, chosen by the kind flag.
        _tree.SelectionChanged += (_, _) =>
            _path.Text = _tree.SelectedNode?.Content is Row { Node: var n } ? n.Path(Doc.Kind == ViewerKind.Xml) : "";

        var bar = new ViewerToolbar()
            .Add(VUi.Caption($"{_root.Count():N0} nodes · depth {_root.MaxDepth()}" + (note is null ? "" : " · " + note)))
            .AddRight(VUi.Tool("\uE8C4", "Expand all", () => SetExpanded(true)),
                      VUi.Tool("\uE8C5", "Collapse all", () => SetExpanded(false)),
                      VUi.Tool("\uE8C8", "Copy the node as JSON (Ctrl+C)", Copy));
        var pathBar = new Border { Padding = new Thickness(12, 6, 12, 6), Background = Theme.Surface, Child = _path };
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(bar);
        Grid.SetRow(_tree, 1);
        root.Children.Add(_tree);
        Grid.SetRow(pathBar, 2);
        root.Children.Add(pathBar);
        return root;
    }

    /// <summary>What a tree row holds: the node, shown as key, summary and kind.</summary>
    private sealed record Row(TreeNode Node)
    {
        public override string ToString() => Node.IsContainer ? $"{Node.Key}  {Node.Summary}" : $"{Node.Key}: {Node.Value}";
    }

    /// <summary>
    /// A node with children is marked unrealized so it shows an expander before any child rows
    /// exist.
    /// </summary>
    private static TreeViewNode Node(TreeNode node) =>
        new() { Content = new Row(node), HasUnrealizedChildren = node.Children.Count > 0 };

    private static void Fill(TreeViewNode item)
    {
        // The flag is cleared before the children are added. A second Expanding, or Expand all,
        // therefore never adds them twice.
        if (!item.HasUnrealizedChildren || item.Content is not Row row) return;
        item.HasUnrealizedChildren = false;
        foreach (var child in row.Node.Children) item.Children.Add(Node(child));
    }

    private void SetExpanded(bool open)
    {
        // Opening stops after 5,000 rows, so a huge file stays responsive.
        var budget = 5000;
        void Walk(IList<TreeViewNode> nodes)
        {
            foreach (var n in nodes)
            {
                // Only opening spends the budget. Once it is spent, each remaining sibling returns
                // at once, so the whole walk stops.
                if (open && budget-- <= 0) return;
                if (open) Fill(n);
                n.IsExpanded = open;
                // Only realized children are walked. Collapsing therefore skips nodes that were
                // never opened.
                Walk(n.Children);
            }
        }
        Walk(_tree.RootNodes);
    }

    private void Copy()
    {
        // With nothing selected, the whole tree is copied from its root.
        var node = _tree.SelectedNode?.Content is Row row ? row.Node : _root;
        if (node is null) return;
        Shell.CopyText(node.Json(pretty: true));
        Ctx.Toast("Copied as JSON");
    }

    public override bool Handle(ViewerCommand command)
    {
        if (command != ViewerCommand.Copy) return false;
        Copy();
        return true;
    }
}
