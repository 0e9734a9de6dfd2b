/*
 * Orders a drive listing for display. Folders always come before files, then the chosen key
 * decides, and natural-order names break ties. Setting ascending to false reverses the key
 * comparison but leaves the folder-first rule unchanged. In trash, Modified sorts by the time an
 * item was trashed and falls back to its update time.
 */
namespace SeldaRia.App.Drive;

public enum DriveSort { Name, Modified, Size, Type }

/// <summary>How a listing is ordered: folders first, then by the key (names in natural order), ties by name.</summary>
public static class DriveSorter
{
    public static List<SeldaRia.Core.Api.Node> Order(IEnumerable<SeldaRia.Core.Api.Node> nodes, DriveSort sort, bool ascending, bool trash)
    {
        var names = NaturalComparer.Instance;
        int Key(SeldaRia.Core.Api.Node a, SeldaRia.Core.Api.Node b) => sort switch
        {
            DriveSort.Modified => (trash ? a.TrashedAt ?? a.UpdatedAt : a.UpdatedAt).CompareTo(trash ? b.TrashedAt ?? b.UpdatedAt : b.UpdatedAt),
            DriveSort.Size => (a.IsFolder ? a.TotalSize ?? 0 : a.Size).CompareTo(b.IsFolder ? b.TotalSize ?? 0 : b.Size),
            DriveSort.Type => string.Compare(SeldaRia.Core.Util.Format.Extension(a.Name), SeldaRia.Core.Util.Format.Extension(b.Name), StringComparison.OrdinalIgnoreCase),
            _ => names.Compare(a.Name, b.Name),
        };
        var list = nodes.ToList();
        list.Sort((a, b) =>
        {
            if (a.IsFolder != b.IsFolder) return a.IsFolder ? -1 : 1;
            var by = Key(a, b);
            if (by == 0) by = names.Compare(a.Name, b.Name);
            return ascending ? by : -by;
        });
        return list;
    }
}
