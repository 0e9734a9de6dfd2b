using SeldaRia.Core.Api;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;
using System.IO;

namespace SeldaRia.App.Drive;

public sealed partial class DrivePage : UserControl
{
    /// <summary>
    /// Total bytes and file count under the given paths, walked off the UI thread. Dot-entries, desktop.ini and
    /// Thumbs.db are skipped, unreadable entries are ignored, and the walk stops after 200,000 files.
    /// </summary>
    private static (long bytes, int files) Measure(IEnumerable<string> paths)
    {
        long bytes = 0;
        int files = 0;
        Stack<string> stack = new(paths);
        // The cap is checked before each pop, so the count never exceeds 200,000; an empty input
        // returns (0, 0).
        while (stack.Count > 0 && files < 200_000)
        {
            string path = stack.Pop();
            try
            {
                if (Directory.Exists(path))
                {
                    // The name filter also drops dot-prefixed folders, so nothing inside them is
                    // counted.
                    foreach (string child in Directory.EnumerateFileSystemEntries(path))
                        if (!Path.GetFileName(child).StartsWith('.') && Path.GetFileName(child) is not ("desktop.ini" or "Thumbs.db"))
                            stack.Push(child);
                }
                else
                {
                    // A path that is neither a folder nor a readable file throws here, and the
                    // catch skips it. Because the count is only raised after Length succeeds, a
                    // failed file adds neither bytes nor a count.
                    bytes += new FileInfo(path).Length;
                    files++;
                }
            }
            catch { }
        }
        return (bytes, files);
    }

    /// <summary>The nav stack's history entry: the rendered view (items, crumbs, folder) the user was last on, so
    /// Back can restore it.</summary>
    private sealed record Snapshot(List<Node> Nodes, List<Crumb> Crumbs, Node Folder);

    /// <summary>Selection + scroll position of one location.</summary>
    private sealed record ViewState(HashSet<string> Selected, double Offset = -1);
}
