/*
 * Opens one of the three test harnesses by name, ignoring case; any other name only logs a
 * warning.
 */
using SeldaRia.Core.Util;

namespace SeldaRia.App;

public static class Harness {
    public static void Open(string name) {
        switch (name.ToLowerInvariant()) {
            case "player": Player.PlayerHarness.Open(); break;
            case "viewer": Viewer.ViewerHarness.Open(); break;
            case "sync": Sync.SyncHarness.Open(); break;
            default: Log.Warn("harness", "unknown harness " + name); break;
        }
    }
}
