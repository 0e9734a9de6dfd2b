/*
 * Keeps named secrets either in memory or as one plain file per name in a folder, and keeps app
 * settings in a JSON object loaded once and rewritten to disk after every change; setting a null
 * value removes the entry in both.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using SeldaRia.Core.Api;

namespace SeldaRia.Core.Util;

public interface ISecretStore
{
    string? Get(string name);
    void Set(string name, string? value);
}

public sealed class MemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, string> _values = new();
    public string? Get(string name) => _values.GetValueOrDefault(name);
    public void Set(string name, string? value) { if (value == null) { _values.Remove(name); } else { _values[name] = value; } }
}

public sealed class FileSecretStore : ISecretStore
{
    private readonly string _folder;
    public FileSecretStore(string folder) => _folder = folder;
    /// <summary>
    /// Any read failure, including a missing file, reads as null.
    /// </summary>
    public string? Get(string name) { try { return File.ReadAllText(Path.Combine(_folder, name)); } catch { return null; } }
    public void Set(string name, string? value)
    {
        var path = Path.Combine(_folder, name);
        if (value == null) { if (File.Exists(path)) { File.Delete(path); } return; }
        Directory.CreateDirectory(_folder);
        File.WriteAllText(path, value);
    }
}

public sealed class Settings
{
    /// <summary>
    /// Loaded from settings.json in the app root the first time the class is used.
    /// </summary>
    public static Settings Shared { get; set; } = new(Path.Combine(AppPaths.Root, "settings.json"));
    private readonly string _path;
    private readonly JsonObject _values;
    private readonly object _lock = new();

    public Settings(string path)
    {
        _path = path;
        // A missing, unreadable or non-object file starts an empty set of settings instead of
        // failing.
        try { _values = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
        catch { _values = new JsonObject(); }
    }

    /// <summary>
    /// Typed getters return null or the fallback both when the key is absent and when the stored
    /// JSON value has another type.
    /// </summary>
    public string? GetString(string key) { lock (_lock) { return _values[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; } }
    public bool GetBool(string key, bool fallback = false) { lock (_lock) { return _values[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback; } }
    public long GetLong(string key, long fallback = 0) { lock (_lock) { return _values[key] is JsonValue v && v.TryGetValue<long>(out var l) ? l : fallback; } }
    public double GetDouble(string key, double fallback = 0) { lock (_lock) { return _values[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback; } }
    public T? Get<T>(string key)
    {
        lock (_lock)
        {
            var node = _values[key];
            if (node == null) { return default; }
            // Stored values that cannot be deserialized into T read as default.
            try { return JsonSerializer.Deserialize<T>(node, ApiJson.Options); } catch { return default; }
        }
    }

    public void Set(string key, object? value)
    {
        lock (_lock)
        {
            if (value == null) { _values.Remove(key); } else { _values[key] = JsonSerializer.SerializeToNode(value, ApiJson.Options); }
            // Saving inside the lock keeps concurrent Set calls from writing the file over each
            // other.
            Save();
        }
    }

    public void Remove(string key) => Set(key, null);

    private void Save()
    {
        try
        {
            var temp = _path + ".tmp";
            // Writing to a temporary file and moving it over the real one means a failed write
            // leaves the previous settings file intact.
            File.WriteAllText(temp, _values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _path, true);
        }
        catch { /* settings that cannot be saved are not fatal */ }
    }
}
