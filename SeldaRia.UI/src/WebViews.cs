using System;
using System.Threading.Tasks;
using SeldaRia.Core.Util;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace SeldaRia.UI;

/// <summary>
/// WebView2 shared environment and lazy initialization helper.
/// </summary>
public static class WebViews
{
    /// <summary>
    /// Holds the environment creation task rather than its result, so every caller awaits the same
    /// creation and only one environment is ever created. A faulted task stays cached.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// Shared CoreWebView2Environment with its data folder at AppPaths.Sub("WebView2").
    /// </summary>
    public static Task<CoreWebView2Environment> Environment
        => _environment ??= CoreWebView2Environment.CreateWithOptionsAsync(
            null,
            AppPaths.Sub("WebView2"),
            new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--disable-features=msSmartScreenProtection"
            }).AsTask();

    /// <summary>
    /// Ensure the CoreWebView2 is initialized and apply base settings.
    /// </summary>
    public static async Task EnsureAsync(WebView2 view)
    {
        // A view that is already initialized is returned as is, so the settings below are applied
        // only on its first initialization.
        if (view.CoreWebView2 is not null) return;
        await view.EnsureCoreWebView2Async(await Environment);

        // The settings are read after the await because CoreWebView2 exists only once
        // EnsureCoreWebView2Async has completed.
        var s = view.CoreWebView2.Settings;
        s.AreDevToolsEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = true;

        // Sync background with the theme
        view.DefaultBackgroundColor = Theme.BgColor;
    }
}
