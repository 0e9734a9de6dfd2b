using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace SeldaRia.App.Drive;

/// My Drive — clipboard paste into the open folder.
public sealed partial class DrivePage : UserControl
{
    /// ctrl+V — a cut selection first, moved into the open folder, then files
    /// copied in Explorer, uploaded there. OS contents without the
    /// SeldaRia.DriveItems marker never count as a cut.
    private async Task PasteAsync()
    {
        // Paste does nothing while the trash is shown, so neither a cut nor an Explorer copy can
        // land there.
        if (IsTrash)
        {
            return;
        }

        DataPackageView package;
        try
        {
            package = Clipboard.GetContent();
        }
        catch (Exception e)
        {
            Log.Warn("drive", "clipboard: " + e.Message);
            return;
        }

        // A cut counts only while this client's marker format is still on the clipboard; if
        // anything else was copied since, the paste falls through to the Explorer upload path.
        if (_cut.Count > 0 && package.Contains(DropTargets.Format))
        {
            // Drive-internal cut → move into the location it's showing.
            if (_route is not Route.Folder)
            {
                Toasts.Show("Open a folder in My Drive to move the cut items there.");
                return;
            }

            // Cut state is cleared and rows rebound before the move is awaited, so the dimmed rows
            // return to normal and a second ctrl+V can't move the same items twice.
            var items = _cut;
            _cut = [];
            _cutIds = [];
            _ctx = MakeContext();
            RebindAll();
            try
            {
                // Clearing is best effort; a locked clipboard must not block the move.
                Clipboard.Clear();
            }
            catch
            {
            }

            await MoveAsync(items, FolderId, UploadTargetName);
            return;
        }

        if (!package.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }

        try
        {
            // Reading the storage items can throw (for example, files removed since the copy),
            // which is reported as one toast.
            var items = await package.GetStorageItemsAsync();
            await UploadPathsAsync(items.Select(i => i.Path).ToList(), UploadTarget, UploadTargetName);
        }
        catch (Exception e)
        {
            Log.Warn("drive", "paste: " + e.Message);
            Toasts.Show("Couldn't read the copied files.", true);
        }
    }
}
