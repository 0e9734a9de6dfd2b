/*
 * Turns outside requests to open something into windows. Register tells the system which link
 * scheme and file extensions go to this executable. Handle later dispatches each activation by its
 * kind: links go through OpenLink, files go to a local file window, and launch command lines are
 * split so that every link or existing file in them is opened. Whenever the activation data is
 * unrecognised or throws, Handle falls back to the raw args.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using SeldaRia.Core.Util;
using SeldaRia.App.Share;
using SeldaRia.App.Drive;
using SeldaRia.UI;

namespace SeldaRia.App;

/// 用户操作打开：双击/分享/拖到图标（文件⇒“打开方式”）、打开 seldaria:// 链接、重复启动。
public static class Activation
{
    /// Explorer 读这份清单决定能否“打开方式”。
    private static readonly string[] OpenWithTypes =
    [
        ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".flv", ".ts", ".m2ts", ".mts",
        ".mpg", ".mpeg", ".3gp", ".ogv",
        ".mp3", ".m4a", ".aac", ".flac", ".wav", ".ogg", ".opus", ".wma",
        ".pdf", ".epub", ".md", ".txt", ".json", ".csv", ".xml", ".srt", ".vtt", ".ass", ".zip", ".7z", ".rar",
        ".sqlite", ".db", ".ttf", ".otf", ".eml", ".glb", ".gltf", ".obj", ".stl", ".cer", ".crt", ".pem"
    ];

    /// <summary>
    /// Registers the seldaria link scheme and the OpenWithTypes extensions against the running
    /// executable, using its first icon resource. Failures are only logged, so the app starts
    /// without the registrations.
    /// </summary>
    public static void Register()
    {
        // Without a process path there is nothing to point the registrations at, so nothing is
        // registered.
        var exe = Environment.ProcessPath;
        if (exe == null) return;
        try
        {
            // "exe,0" selects the executable's first icon. Both calls share one try, so if the
            // protocol registration throws, the file types are not registered either.
            ActivationRegistrationManager.RegisterForProtocolActivation(
                "seldaria", $"{exe},0", "SeldaRia", exe);
            ActivationRegistrationManager.RegisterForFileTypeActivation(
                OpenWithTypes, $"{exe},0", "SeldaRia", ["open"], exe);
        }
        catch (Exception e) { Log.Warn("activation", "register: " + e.Message); }
    }

    /// Post 返回已转入 UI 线程；处理放到那里做就单线程了。
    public static void Handle(AppActivationArguments activation, string[]? args)
    {
        try
        {
            // Each recognised case returns after handling. Any other kind, unexpected Data or an
            // exception falls through to the args fallback below.
            switch (activation.Kind)
            {
                case ExtendedActivationKind.Protocol:
                    if (activation.Data is IProtocolActivatedEventArgs p)
                    {
                        OpenLink(p.Uri.ToString());
                        return;
                    }
                    break;
                case ExtendedActivationKind.File:
                    if (activation.Data is IFileActivatedEventArgs f)
                    {
                        foreach (var item in f.Files) OpenFile(item.Path);
                        return;
                    }
                    break;
                case ExtendedActivationKind.Launch:
                    if (activation.Data is ILaunchActivatedEventArgs l)
                    {
                        // Unpackaged, Arguments is the whole command line, the program's own path first.
                        HandleArguments(SplitArguments(l.Arguments).Skip(1));
                        return;
                    }
                    break;
            }
        }
        catch (Exception e) { Log.Warn("activation", $"{activation.Kind}: {e.Message}"); }
        // Redirected activations pass null, so only the first launch can fall back to its own
        // command line.
        if (args != null) HandleArguments(args);  // 兜底：直接从命令行拿参数
    }

    /// 参数里含路径或链接就打开，否则是开机自启等系统参数，直接忽略。
    private static void HandleArguments(IEnumerable<string> args)
    {
        foreach (var a in args)
        {
            if (a.StartsWith('-')) continue;  // 跳过开关，如 --debug
            // The link test runs first, so a token containing "://" is never tried as a path. A
            // token that is neither a link nor an existing file is dropped, with relative paths
            // resolved against the current directory.
            if (a.Contains("://")) OpenLink(a);
            else if (File.Exists(a)) OpenFile(a);
        }
    }

    public static void OpenLink(string text)
    {
        Log.Info("activation", "link");
        // When the text yields a sign-in code, the code is stored on the shared model for whatever
        // reads PendingTelegramCode, and no window opens.
        var code = ShareRoute.TelegramCode(text);
        if (code != null)  // 登录回调不走发往链接
        {
            AppModel.Shared.PendingTelegramCode = code;
            return;
        }
        // When Parse returns null, the link is logged above and otherwise ignored.
        if (ShareRoute.Parse(text) is { } route) ShareWindow.Open(route);
    }

    public static void OpenFile(string path) => LocalFileWindow.Open(path);

    /// 按命令行惯例切分，双引号内的空格保留。
    private static List<string> SplitArguments(string line)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(line)) return tokens;
        var current = new System.Text.StringBuilder();
        var quoted = false;
        // Quote characters only toggle a mode and are never copied, so whitespace splits tokens
        // only outside quotes. For example, "C:\My Files\a.mp4" --debug gives C:\My Files\a.mp4
        // and --debug. Repeated spaces and an empty pair of quotes add no empty tokens.
        foreach (var c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
                continue;
            }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
                continue;
            }
            current.Append(c);
        }
        // The last token has no trailing whitespace to flush it, so it is added here.
        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }
}
