namespace SeldaRia.Core.Sync;

/// <summary>Moves a local path under a sync root into the local trash and returns where it went.</summary>
public interface ILocalTrash
{
    /// <summary>
    /// fullPath is expected to lie under syncRoot; keep the returned path to find the item later.
    /// </summary>
    string MoveToTrash(string fullPath, string syncRoot);
}
