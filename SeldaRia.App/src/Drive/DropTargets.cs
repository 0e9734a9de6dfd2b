/*
 * Supports drag and drop onto drive folders: an in-app drag of nodes becomes a move, while Shell
 * files dragged in become an upload. BeginDrag stores the dragged nodes in a static field and tags
 * the package with a custom format. Over and Dropped need both the field and the format to treat a
 * drag as internal, and fall back to the StorageItems format for external files. AttachRow and
 * AttachFolder wire an element's DragOver, DragLeave and Drop events to those two handlers.
 * EndDrag or a finished internal drop clears the shared field.
 */
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace SeldaRia.App.Drive;

/// In-app drag payload and folder-row drop targets.
public static class DropTargets
{
    /// <summary>
    /// The same format id lets PasteAsync tell a Drive cut on the clipboard from files copied in
    /// Explorer.
    /// </summary>
    public const string Format = "SeldaRia.DriveItems";

    /// OLE drags expose a read-only DataView. The drag source holds the
    /// payload directly while active.
    private static List<Node>? _dragging;

    public static void BeginDrag(List<Node> nodes, DataPackage data)
    {
        _dragging = nodes;
        // Ids are comma-joined, so nodes "a" and "b" give "a,b"; the text form lists their names
        // one per line.
        data.SetData(Format, string.Join(",", nodes.Select(n => n.Id)));
        data.SetText(string.Join(Environment.NewLine, nodes.Select(n => n.Name)));
        data.RequestedOperation = DataPackageOperation.Move;
    }

    public static void EndDrag()
    {
        _dragging = null;
    }

    public static bool IsInternal(DataPackageView view)
    {
        // The format alone is not enough: only a drag started by BeginDrag and not yet ended or
        // dropped counts, since Over and Dropped read the nodes from _dragging.
        return _dragging != null && view.Contains(Format);
    }

    /// Paths of the dropped Shell StorageItems; the deferral keeps the drag
    /// open while they are read. Items without a path are skipped.
    public static async Task<List<string>> PathsAsync(DragEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            return items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
        }
        catch (Exception x)
        {
            Log.Warn("drive", "drop: " + x.Message);
            // Any failure reading the items yields an empty list instead of an exception in the
            // Drop handler.
            return [];
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// Row/card drop wiring: the node is read at drag time, and rows and
    /// cards highlight while a drop would land on them.
    public static void AttachRow(FrameworkElement element, DrivePage page,
        Func<Node?> node)
    {
        void Highlight(bool on)
        {
            if (element is FileRow row)
            {
                row.SetDropHighlight(on);
                return;
            }

            if (element is FileCard card)
            {
                card.SetDropHighlight(on);
            }
        }

        element.AllowDrop = true;
        element.DragOver += (_, e) =>
        {
            var n = node();
            if (!page.CanDropInto(n))
            {
                return;
            }

            // The row passes its own highlight, so only FileRow and FileCard elements light up.
            Over(e, page, n!.Id, n.Name, Highlight);
        };
        element.DragLeave += (_, _) => Highlight(false);
        element.Drop += async (_, e) =>
        {
            Highlight(false);
            var n = node();
            if (!page.CanDropInto(n))
            {
                return;
            }

            await Dropped(e, page, n!.Id, n.Name);
        };
    }

    /// Wire a location as a drop target by folder id and name.
    public static void AttachFolder(FrameworkElement element, DrivePage page,
        string? folderId, string? name, Action<bool> highlight)
    {
        element.AllowDrop = true;
        element.DragOver += (_, e) => Over(e, page, folderId, name, highlight);
        element.DragLeave += (_, _) => highlight(false);
        element.Drop += async (_, e) =>
        {
            highlight(false);
            await Dropped(e, page, folderId, name);
        };
    }

    private static void Over(DragEventArgs e, DrivePage page,
        string? folderId, string? name, Action<bool> highlight)
    {
        if (page.IsTrashView)
        {
            return;
        }

        if (IsInternal(e.DataView))
        {
            e.Handled = true;
            // A move is refused onto one of the dragged nodes, or when every node already sits in
            // the target. Dragging folder X onto X's own row shows no drop, and neither does
            // dragging two files onto their current parent. Nodes with mixed parents are still
            // accepted.
            if (_dragging!.Any(n => n.Id == folderId)
                || _dragging!.All(n => n.ParentId == folderId))
            {
                e.AcceptedOperation = DataPackageOperation.None;
                return;
            }

            e.AcceptedOperation = DataPackageOperation.Move;
            e.DragUIOverride.Caption = $"Move to “{name}”";
            e.DragUIOverride.IsCaptionVisible = true;
            highlight(true);
            return;
        }

        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.Handled = true;
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = $"Upload to “{name}”";
            e.DragUIOverride.IsCaptionVisible = true;
            // External files also raise the page-wide overlay, which Dropped hides again.
            page.ShowDropOverlay(name);
            highlight(true);
        }
    }

    private static async Task Dropped(DragEventArgs e, DrivePage page,
        string? folderId, string? name)
    {
        if (page.IsTrashView)
        {
            return;
        }

        if (IsInternal(e.DataView))
        {
            e.Handled = true;
            var nodes = _dragging!;
            // Cleared before the awaited move, so later drag events are not read as part of this
            // finished drag.
            _dragging = null;
            page.HideDropOverlay();
            // The self-target check is repeated because Over only sets AcceptedOperation. The
            // all-already-there case is not checked again here.
            if (nodes.Any(n => n.Id == folderId))
            {
                return;
            }

            await page.MoveAsync(nodes, folderId, name);
            return;
        }

        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.Handled = true;
            page.HideDropOverlay();
            // PathsAsync takes and completes the drag deferral itself.
            var paths = await PathsAsync(e);
            await page.UploadPathsAsync(paths, folderId, name);
        }
    }
}
