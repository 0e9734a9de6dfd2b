/*
 * Shows the system folder, open and save pickers owned by a window's AppWindow id, and returns the
 * chosen paths as strings, or null when the user picks nothing. Both file-open methods build their
 * picker through one shared helper that turns the extension list into type filters.
 */
using Microsoft.UI.Xaml;
using WinRT.Interop;
using Microsoft.Windows.Storage;
using Microsoft.Windows.Storage.Pickers;

namespace SeldaRia.UI;

/// <summary>File and folder pickers owned by the given window through its AppWindow id.</summary>
public static class Pickers
{
    public static async Task<string?> FolderAsync(Window owner)
    {
        var picker = new FolderPicker(owner.AppWindow.Id) { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }

    static FileOpenPicker OpenPicker(Window owner, IEnumerable<string>? extensions, PickerLocationId start)
    {
        var picker = new FileOpenPicker(owner.AppWindow.Id) { SuggestedStartLocation = start };
        // Extensions are accepted with or without a leading dot, so "png" and ".png" both become
        // ".png"; a null list falls back to the "*" wildcard alone.
        foreach (var ext in extensions ?? ["*"])
            picker.FileTypeFilter.Add(ext == "*" ? "*" : "." + ext.TrimStart('.'));
        return picker;
    }

    public static async Task<string?> OpenFileAsync(Window owner, IEnumerable<string>? extensions = null)
        => (await OpenPicker(owner, extensions, PickerLocationId.PicturesLibrary).PickSingleFileAsync())?.Path;

    public static async Task<IReadOnlyList<string>> OpenFilesAsync(Window owner, IEnumerable<string>? extensions = null)
    {
        var picker = OpenPicker(owner, extensions, PickerLocationId.DocumentsLibrary);
        picker.ViewMode = PickerViewMode.List;
        // A null result becomes an empty list, never null.
        return (await picker.PickMultipleFilesAsync())?.Select(r => r.Path).ToList() ?? [];
    }

    public static async Task<string?> SaveAsync(Window owner, string suggestedName)
    {
        var picker = new FileSavePicker(owner.AppWindow.Id) { SuggestedStartLocation = PickerLocationId.Downloads };
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedName);
        var ext = Path.GetExtension(suggestedName);
        // "report.pdf" gives the choice "PDF file" with ".pdf"; a name without an extension gives
        // "File" with ".bin".
        picker.FileTypeChoices.Add(ext.Length > 1 ? ext[1..].ToUpperInvariant() + " file" : "File", [ext.Length > 1 ? ext : ".bin"]);
        return (await picker.PickSaveFileAsync())?.Path;
    }
}
