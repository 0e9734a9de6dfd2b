using SeldaRia.Core.Api;

namespace SeldaRia.App.Drive;

/// Wraps a node for list binding; shows the node's name.
public sealed class DriveItem
{
    /// <summary>
    /// The node can be replaced later through the setter, so the Id always reflects the current
    /// node.
    /// </summary>
    public DriveItem(Node node)
    {
        Node = node;
    }

    public Node Node { get; set; }

    public string? Id => Node.Id;

    public override string ToString()
    {
        return Node.Name;
    }
}
