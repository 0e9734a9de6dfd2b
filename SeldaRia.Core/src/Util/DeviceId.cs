/*
 * Returns a lowercase GUID saved once under "device-id" and kept in a static after the first call,
 * so later settings arguments are ignored.
 */
using System;

namespace SeldaRia.Core.Util;

public static class DeviceId
{
    private static string? _cached;
    public static string Get(Settings settings)
    {
        if (_cached is not null) { return _cached; }
        var id = settings.GetString("device-id");
        if (string.IsNullOrEmpty(id)) { id = Guid.NewGuid().ToString().ToLowerInvariant(); settings.Set("device-id", id); }
        return _cached = id;
    }
}
