/*
 * Turns launching at sign-in on and off by writing or deleting a value named SeldaRia under the
 * current user's Run key, holding the quoted path of the running executable.
 */
using System;
using SeldaRia.Core.Util;
using Microsoft.Win32;

namespace SeldaRia.App.Account;

// Launch at sign-in through the current user's Run key.
public static class StartupLaunch
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string Name = "SeldaRia";

    /// <summary>
    /// Quotes the path so one containing spaces is read as a single command; null when the process
    /// path is unknown.
    /// </summary>
    private static string Command
    {
        get
        {
            var path = Environment.ProcessPath;
            return path == null ? null : "\"" + path + "\"";
        }
    }

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Any non-empty string counts as enabled, whatever it points at; a registry error
                // reads as disabled.
                return key?.GetValue(Name) is string { Length: > 0 };
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            // When the process path is unknown, enabling takes the delete branch and still returns
            // true.
            var command = enabled ? Command : null;
            if (command != null)
            {
                key.SetValue(Name, command);
            }
            else
            {
                // Passing false means a value that is already absent does not throw.
                key.DeleteValue(Name, false);
            }
            return true;
        }
        catch (Exception error)
        {
            Log.Warn("settings", "launch at startup: " + error.Message);
            return false;
        }
    }

    // Rewrites the entry so it points at the current executable.
    public static void Refresh()
    {
        // Rewrites only an existing entry, so calling this never turns the feature on.
        if (IsEnabled)
        {
            Set(true);
        }
    }
}
