using System.Xml;

namespace SeldaRia.Viewer;

/// Builds a TreeNode tree from XML without materialising the document as a
/// rendered string: the whole parse is one <see cref="XmlReader"/> pass. DTDs
/// are ignored and no resolver is set, so a document can neither reach a file
/// or the network (XXE) nor expand entities (billion laughs).
public static class XmlTree
{
    /// <summary>
    /// Returns a synthetic Document element holding the top-level nodes. warning is set only when
    /// the XML broke after at least one node was read.
    /// </summary>
    public static TreeNode Parse(byte[] data, out string? warning)
    {
        warning = null;
        var root = new TreeNode("Document", TreeKind.Element);
        // IgnoreWhitespace drops whitespace-only text between tags. CheckCharacters = false lets
        // characters outside the XML character range through instead of failing the read.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreWhitespace = true,
            CheckCharacters = false,
        };

        var stack = new Stack<TreeNode>();
        stack.Push(root);

        using var reader = XmlReader.Create(new MemoryStream(data), settings);
        try
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        var element = new TreeNode(reader.Name, TreeKind.Element);
                        if (reader.HasAttributes)
                        {
                            var attrs = new List<(string Name, string Value)>();
                            while (reader.MoveToNextAttribute())
                                attrs.Add((reader.Name, reader.Value));
                            // Returns to the element so that IsEmptyElement below is read from the
                            // element, not from its last attribute. Attributes come first in
                            // Children, ahead of any content.
                            reader.MoveToElement();
                            foreach (var (name, value) in attrs)
                                element.Add(new TreeNode("@" + name, TreeKind.Attribute, value));
                        }
                        // The element is added to its parent before being pushed, so its Depth
                        // comes from an already attached parent.
                        stack.Peek().Add(element);
                        // An empty element such as <a/> has no EndElement, so pushing it would
                        // misplace every later sibling.
                        if (!reader.IsEmptyElement) stack.Push(element);
                        break;
                    case XmlNodeType.EndElement:
                        // The Document root stays on the stack, so later nodes always have a
                        // parent.
                        if (stack.Count > 1) stack.Pop();
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        // Text and CDATA are both trimmed and kept only when non-empty. Adjacent
                        // runs stay separate #text nodes.
                        var text = reader.Value.Trim();
                        if (text.Length > 0) stack.Peek().Add(new TreeNode("#text", TreeKind.Text, text));
                        break;
                    case XmlNodeType.Comment:
                        stack.Peek().Add(new TreeNode("#comment", TreeKind.Comment, reader.Value.Trim()));
                        break;
                    case XmlNodeType.ProcessingInstruction:
                        // Processing instructions are stored as Comment nodes keyed "<?target?>",
                        // with the untrimmed data as Value.
                        stack.Peek().Add(new TreeNode("<?" + reader.Name + "?>", TreeKind.Comment, reader.Value));
                        break;
                    // Entity references and entities are skipped, never expanded.
                    case XmlNodeType.EntityReference:
                        break;
                    case XmlNodeType.Entity:
                        break;
                }
            }
        }
        catch (XmlException e)
        {
            // A document that ends or breaks part way through still gives back
            // everything before the problem, which is what you came to see.
            if (root.Children.Count == 0) throw new TreeParseException(e.Message);
            // Reached only when something was read. The partial tree is still collapsed and
            // returned.
            warning = "The XML is incomplete: " + e.Message;
        }

        // Collapse runs after the pass, so it applies to a partial tree as well.
        Collapse(root);
        return root;
    }

    /// <summary>
    /// Collapse &lt;elem&gt;text&lt;/elem&gt; into a single node with the text as its
    /// value: the commonest element shape in XML is a leaf, and showing it as a
    /// folder with one child wastes a level.
    ///
    /// Iterative rather than recursive: the tree shape comes from the input file,
    /// and element nesting <c>&lt;a&gt;&lt;a&gt;&lt;a&gt;...</c> deep enough would walk the
    /// stack off the end of the thread. The XML parser above is already iterative
    /// for the same reason.
    /// </summary>
    private static void Collapse(TreeNode node)
    {
        var pending = new Stack<TreeNode>();
        pending.Push(node);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            // Only an element whose sole child is text collapses. Attributes are children, so an
            // element with attributes keeps its #text node. The node stays an Element, so
            // IsContainer is still true with no children.
            if (current.Kind == TreeKind.Element && current.Children.Count == 1
                && current.Children[0].Kind == TreeKind.Text)
            {
                current.Value = current.Children[0].Value;
                current.ClearChildren();
            }
            // A collapsed node has no children left, so nothing is pushed for it.
            foreach (var child in current.Children) pending.Push(child);
        }
    }
}
