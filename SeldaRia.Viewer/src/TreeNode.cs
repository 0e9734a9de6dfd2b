/*
 * Holds one node of a tree parsed from JSON or XML and turns it back into text. Add is the only
 * place that links a child to its parent and sets its Index and Depth, and Path depends on those
 * links to climb back to the root. Count and MaxDepth walk the subtree with an explicit stack.
 * Json writes the subtree out recursively through WriteJson, using Quote to escape every key and
 * string value.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SeldaRia.Viewer;

public sealed class TreeNode
{
    public TreeNode(string key, TreeKind kind, string value = "")
    {
        Key = key;
        Kind = kind;
        Value = value;
        Children = new List<TreeNode>();
    }

    /// For JSON: the member name (array items are keyed by index).
    /// For XML: the tag name ("@attr" for attributes, "#text" / "#comment" for the
    /// other leaves).
    public string Key { get; }
    public TreeKind Kind { get; }
    public string Value { get; set; }
    public List<TreeNode> Children { get; private set; }
    public TreeNode? Parent { get; private set; }
    public int Index { get; private set; }
    public int Depth { get; private set; }

    public void Add(TreeNode child)
    {
        // Index is the child's position at the moment it is added. Depth is the parent's Depth
        // plus one at that moment and is not updated if the parent is attached somewhere later.
        child.Parent = this;
        child.Index = Children.Count;
        child.Depth = Depth + 1;
        Children.Add(child);
    }

    /// <summary>
    /// Swaps in a fresh empty list; XmlTree.Collapse uses it after copying a lone text child into
    /// the element's Value.
    /// </summary>
    internal void ClearChildren() => Children = new List<TreeNode>();

    public bool IsContainer => Kind is TreeKind.Object or TreeKind.Array or TreeKind.Element;

    public string KindName => Kind switch
    {
        TreeKind.Object => "Object",
        TreeKind.Array => "Array",
        TreeKind.String => "String",
        TreeKind.Number => "Number",
        TreeKind.Bool => "Boolean",
        TreeKind.Null => "Null",
        TreeKind.Date => "Date",
        TreeKind.Data => "Data",
        TreeKind.Element => "Element",
        TreeKind.Attribute => "Attribute",
        TreeKind.Text => "Text",
        _ => "Comment",
    };

    /// One-line preview of the node.
    public string Summary => Kind switch
    {
        TreeKind.Object => $"{{ {Children.Count} {(Children.Count == 1 ? "key" : "keys")} }}",
        TreeKind.Array => $"[ {Children.Count} {(Children.Count == 1 ? "item" : "items")} ]",
        TreeKind.Element => Value.Length > 0
            ? Value
            : string.Join(" ", Children.Where(c => c.Kind == TreeKind.Attribute)
                .Take(3).Select(a => a.Key[1..] + "=\"" + a.Value + "\"")) is { Length: > 0 } attrs
                ? attrs
                : $"{Children.Count(c => c.Kind != TreeKind.Attribute)} "
                    + (Children.Count(c => c.Kind != TreeKind.Attribute) == 1 ? "child" : "children"),
        _ => Value,
    };

    /// Number of nodes in this subtree, this one included.
    public int Count()
    {
        // Starts at 1 for this node and seeds the stack with its children, so each pop counts
        // exactly one descendant.
        var n = 1;
        var pending = new Stack<TreeNode>(Children);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            n++;
            foreach (var child in node.Children) pending.Push(child);
        }
        return n;
    }

    public int MaxDepth()
    {
        var deepest = 0;
        var pending = new Stack<(TreeNode Node, int Depth)>();
        // The starting node counts as level 1, so a leaf returns 1; this is separate from the
        // Depth property, which is 0 for a root.
        pending.Push((this, 1));
        while (pending.Count > 0)
        {
            var (node, depth) = pending.Pop();
            if (depth > deepest) deepest = depth;
            foreach (var child in node.Children) pending.Push((child, depth + 1));
        }
        return deepest;
    }

    // ---------------------------------------------------------------- paths

    /// The breadcrumb for this node: a JSONPath-ish expression for JSON, an XPath
    /// expression for XML. Root-relative so it is copyable into tools.
    public string Path(bool xml)
    {
        var parts = new List<string>();
        var node = this;
        // Walks up until a node has no parent, so the root itself adds no part; parts are gathered
        // leaf first.
        while (node.Parent is { } up)
        {
            if (xml)
            {
                if (node.Kind == TreeKind.Attribute)
                    parts.Add("@" + node.Key[1..]);
                else if (node.Kind == TreeKind.Element)
                {
                    // XPath positions are per tag name, not per sibling overall
                    var sameName = up.Children.Where(c => c.Kind == TreeKind.Element && c.Key == node.Key).ToList();
                    // Positions are 1-based and counted only among same-named element siblings: of
                    // three <item> siblings the second gives item[2], while a lone <name> stays
                    // plain.
                    parts.Add(sameName.Count > 1 ? $"{node.Key}[{sameName.IndexOf(node) + 1}]" : node.Key);
                }
                else
                    parts.Add(node.Kind == TreeKind.Comment ? "comment()" : "text()");
            }
            else if (up.Kind == TreeKind.Array)
                parts.Add($"[{node.Index}]");
            else
                parts.Add(SimpleKey.IsMatch(node.Key)
                    ? "." + node.Key
                    : "[\"" + node.Key.Replace("\"", "\\\"") + "\"]");

            node = up;
        }
        parts.Reverse();
        // XML paths are joined with slashes after a leading "/", and JSON paths are concatenated
        // after "$".
        return xml ? "/" + string.Join("/", parts) : "$" + string.Concat(parts);
    }

    // ------------------------------------------------------------------ json

    public string Json(bool pretty)
    {
        var sb = new StringBuilder();
        WriteJson(sb, pretty, 0);
        return sb.ToString();
    }

    private void WriteJson(StringBuilder sb, bool pretty, int indent)
    {
        // Pretty output indents two spaces per level; compact output has no padding and no
        // newlines.
        string Pad(int n) => pretty ? new string(' ', n * 2) : "";
        var nl = pretty ? "\n" : "";
        switch (Kind)
        {
            case TreeKind.Object:
            case TreeKind.Element:
                // An empty Element that holds collapsed text is written as a JSON string, and an
                // empty Object as {}. An Element with children is written as an object keyed by
                // its children's Key, so "@id" and "#text" become member names.
                if (Children.Count == 0) { sb.Append(Kind == TreeKind.Element && Value.Length > 0 ? Quote(Value) : "{}"); return; }
                sb.Append('{').Append(nl);
                for (var i = 0; i < Children.Count; i++)
                {
                    sb.Append(Pad(indent + 1)).Append(Quote(Children[i].Key)).Append(pretty ? ": " : ":");
                    Children[i].WriteJson(sb, pretty, indent + 1);
                    if (i < Children.Count - 1) sb.Append(',');
                    sb.Append(nl);
                }
                sb.Append(Pad(indent)).Append('}');
                break;
            case TreeKind.Array:
                if (Children.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[').Append(nl);
                for (var i = 0; i < Children.Count; i++)
                {
                    sb.Append(Pad(indent + 1));
                    Children[i].WriteJson(sb, pretty, indent + 1);
                    if (i < Children.Count - 1) sb.Append(',');
                    sb.Append(nl);
                }
                sb.Append(Pad(indent)).Append(']');
                break;
            case TreeKind.Number:
            case TreeKind.Bool:
            case TreeKind.Null:
                // Written raw from Value, so lenient number tokens kept by the parser, such as NaN
                // or 0x1F, appear exactly as read.
                sb.Append(Value);
                break;
            default:
                // String, Date, Data, Attribute, Text and Comment values are all quoted.
                sb.Append(Quote(Value));
                break;
        }
    }

    public static string Quote(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Matches identifier-like keys made of letters, digits, _ and $ that do not start with a
    /// digit.
    /// </summary>
    private static readonly Regex SimpleKey = new(@"^[A-Za-z_$][A-Za-z0-9_$]*$", RegexOptions.Compiled);
}
