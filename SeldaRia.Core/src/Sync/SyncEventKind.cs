using System.Text.Json.Serialization;

namespace SeldaRia.Core.Sync;

/// <summary>
/// One entry kind in a sync root's activity log. Serialized by name (see the converter) so the line
/// doesn't depend on the enum's order.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SyncEventKind>))]
public enum SyncEventKind { Uploaded, Downloaded, DeletedRemote, DeletedLocal, Renamed, Moved, Conflict, Created, Error, Info }
