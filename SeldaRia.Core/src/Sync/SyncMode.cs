using System.Text.Json.Serialization;

namespace SeldaRia.Core.Sync;

/// <summary>Which direction(s) the sync button drains.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SyncMode>))]
public enum SyncMode { TwoWay, UploadOnly, DownloadOnly }
