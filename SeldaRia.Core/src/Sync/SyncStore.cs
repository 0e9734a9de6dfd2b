using System.Text.Json;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;

namespace SeldaRia.Core.Sync;

/// <summary>
/// Where sync keeps what it knows between runs: the config under the "sync" key of the settings,
/// and plain JSON files in its folder, one state file per pair and the activity list. Files are
/// written to a temporary name and moved into place, so a crash leaves the last whole copy.
/// </summary>
public sealed class SyncStore
{
    private const string ConfigKey = "sync";
    private readonly string _folder;
    private readonly Settings _settings;

    public SyncStore(string folder, Settings settings)
    {
        _folder = folder;
        _settings = settings;
        Directory.CreateDirectory(folder);
    }

    public SyncConfig LoadConfig() => _settings.Get<SyncConfig>(ConfigKey) ?? new SyncConfig();
    public List<SyncEvent> LoadActivity() => Read<List<SyncEvent>>("activity.json") ?? [];
    public PairState LoadState(string pairId) => Read<PairState>(pairId + ".json") ?? new PairState();

    public void Save(SyncConfig config) => _settings.Set(ConfigKey, config);
    public void Save(List<SyncEvent> activity) => Write("activity.json", activity.Take(200).ToList());
    public void Save(PairState state, string pairId) => Write(pairId + ".json", state);

    public void RemoveState(string pairId) => File.Delete(Path.Combine(_folder, pairId + ".json"));

    /// <summary>Forgets everything: config, every pair's state and the activity.</summary>
    public void Reset()
    {
        _settings.Remove(ConfigKey);
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json")) File.Delete(file);
    }

    private T? Read<T>(string name)
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(_folder, name)), ApiJson.Options); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return default; }
    }

    private void Write<T>(string name, T value)
    {
        var path = Path.Combine(_folder, name);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, ApiJson.Options));
        File.Move(temp, path, true);
    }
}
