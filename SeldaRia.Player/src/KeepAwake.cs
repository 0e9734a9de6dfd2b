using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SeldaRia.Player;

/// <summary>
/// Process-wide idle inhibition. Each player window keeps its own request; the
/// state applied is continuous-mode with system-required, plus display-
/// required while any window asks for it.
/// </summary>
internal static class KeepAwake
{
    private static readonly Dictionary<object, bool> Requests = new();
    /// <summary>
    /// Starts at 0, and flags always include ES_CONTINUOUS, so the first Set always reaches the OS.
    /// </summary>
    private static uint _applied;

    // "continuous" makes the request stick until cleared (the default mode
    // only holds until the next UI-thread message).
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>display: true = screen stays on too, false = system only,
    /// null = release this window's request.</summary>
    public static void Set(object owner, bool? display)
    {
        // Removing an owner that never asked is harmless; flags are still recomputed.
        if (display == null) Requests.Remove(owner);
        else Requests[owner] = display.Value;

        // With no requests this is ES_CONTINUOUS alone, which clears the earlier requirement.
        uint flags = ES_CONTINUOUS;
        if (Requests.Count > 0) flags |= ES_SYSTEM_REQUIRED;
        if (Requests.Values.Any(v => v)) flags |= ES_DISPLAY_REQUIRED;
        // A window asking for true and another for false applies continuous, system and display.
        if (flags == _applied) return;
        _applied = flags;
        try { SetThreadExecutionState(flags); } catch { }
    }
}
