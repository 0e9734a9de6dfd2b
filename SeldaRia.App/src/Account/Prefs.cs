/*
 * Typed accessors over Settings.Shared for the account settings, each stored under its own key.
 * The download folder getter attempts to create the stored folder on every read and returns
 * AppPaths.PublicDownloads when no folder is stored or creation throws; the setter stores null for
 * an empty value, so HasCustomDownloadFolder then reports false.
 */
using System;
using System.IO;
using SeldaRia.Core.Util;

namespace SeldaRia.App.Account;

public static class Prefs
{
    public const string DownloadFolderKey = "downloadFolder";
    public const string AutoplayNextKey = "playerAutoplayNext";
    public const string RememberPositionKey = "playerRememberPosition";

    // Falls back to the public Downloads folder when the chosen one can't be created.
    public static string DownloadFolder
    {
        get
        {
            var folder = Settings.Shared.GetString(DownloadFolderKey);
            if (!string.IsNullOrEmpty(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    return folder;
                }
                catch (Exception error)
                {
                    Log.Warn("settings", "download folder unavailable: " + error.Message);
                }
            }
            return AppPaths.PublicDownloads;
        }
        set => Settings.Shared.Set(DownloadFolderKey, string.IsNullOrEmpty(value) ? null : value);
    }

    public static bool HasCustomDownloadFolder
        => !string.IsNullOrEmpty(Settings.Shared.GetString(DownloadFolderKey));

    public static bool AutoplayNext
    {
        // Both player flags read as true until a value has been stored.
        get => Settings.Shared.GetBool(AutoplayNextKey, true);
        set => Settings.Shared.Set(AutoplayNextKey, value);
    }

    public static bool RememberPosition
    {
        get => Settings.Shared.GetBool(RememberPositionKey, true);
        set => Settings.Shared.Set(RememberPositionKey, value);
    }
}
