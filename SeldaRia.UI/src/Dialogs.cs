using SeldaRia.Core.Api;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage;
using WinRT.Interop;
using Microsoft.Windows.Storage;
using Microsoft.Windows.Storage.Pickers;

namespace SeldaRia.UI;

/// <summary>ContentDialog helpers. One modal at a time; the serializer enforces that.</summary>
public static class Dialogs
{
    // XamlRoot is a property of the element, so per-element serialization would allow two dialogs at
    // once. Keyed gate enforces the "one modal at a time" rule for real. Unbounded growth is a
    // non-issue: the set of distinct XamlRoots in a WinUI process is a handful, ever.
    static readonly Dictionary<XamlRoot, SemaphoreSlim> Gates = new();

    /// <summary>
    /// Builds an unshown dialog; only ShowAsync below applies the one-at-a-time rule, so callers
    /// must not show the result directly.
    /// </summary>
    public static ContentDialog Create(XamlRoot root, string title, object? content = null,
        string? primary = null, string close = "Cancel", string? secondary = null, bool destructive = false)
    {
        var d = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = content is string s ? Ui.Text(s, 14, Ui.Regular, Theme.Muted, wrap: true) : content,
            PrimaryButtonText = primary ?? "",
            SecondaryButtonText = secondary ?? "",
            CloseButtonText = close ?? "",
            DefaultButton = primary != null ? ContentDialogButton.Primary : ContentDialogButton.Close,
            RequestedTheme = ElementTheme.Dark,
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
        };
        // The styled primary button exists only when a primary label is given; otherwise Close is
        // the default button.
        if (primary != null)
        {
            var style = new Style(typeof(Button));
            // Destructive actions swap the accent fill for a fixed red so the dangerous choice is
            // visually distinct.
            style.Setters.Add(new Setter(Control.BackgroundProperty, destructive ? Theme.Brush(0xC81E1E, 1.0) : Theme.Accent));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Theme.White));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            d.PrimaryButtonStyle = style;
        }
        return d;
    }

    /// <summary>Show and serialize. Concurrent calls queue rather than colliding.</summary>
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        // Gates are keyed by XamlRoot, so the dialog must have its root set before this call.
        var root = dialog.XamlRoot;
        SemaphoreSlim? gate;
        lock (Gates)
        {
            // Lookup and insert share the lock so two concurrent first calls on one root cannot
            // create two gates.
            if (!Gates.TryGetValue(root, out gate)) Gates[root] = gate = new SemaphoreSlim(1);
        }
        await gate.WaitAsync();
        // Release sits in finally so a throwing ShowAsync does not leave the root blocked for
        // every later dialog.
        try { return await dialog.ShowAsync(); }
        finally { gate.Release(); }
    }

    public static async Task AlertAsync(XamlRoot root, string title, string message)
        => await ShowAsync(Create(root, title, message, close: "OK"));

    /// <summary>
    /// ApiException messages are shown as-is; any other exception gets a retry hint prefixed.
    /// </summary>
    public static Task ErrorAsync(XamlRoot root, Exception e, string title = "Something went wrong")
        => AlertAsync(root, title, e is ApiException ? e.Message : "Please try again. " + e.Message);

    public static async Task<bool> ConfirmAsync(XamlRoot root, string title, string message,
        string primary, bool destructive = false)
        => await ShowAsync(Create(root, title, message, primary, destructive: destructive))
            == ContentDialogResult.Primary;

    /// <summary>Single-line prompt. Returns null on cancel. <paramref name="validate"/> returns an
    /// error message to keep the dialog open, or null to accept.</summary>
    public static async Task<string?> PromptAsync(XamlRoot root, string title, string placeholder,
        string initial = "", string primary = "Save", bool selectStem = false,
        Func<string, string?>? validate = null, string? message = null)
    {
        var box = Ui.TextBox(placeholder, initial);
        box.MinWidth = 360;
        var error = Ui.ErrorText();

        var panel = Ui.VStack(10);
        if (message != null) panel.Children.Add(Ui.Footnote(message, wrap: true));
        panel.Children.Add(box);
        panel.Children.Add(error);

        var d = Create(root, title, panel, primary: primary);
        // A blank or whitespace-only initial value starts with Save disabled, matching the
        // TextChanged rule below.
        d.IsPrimaryButtonEnabled = initial.Trim().Length > 0;

        box.TextChanged += (_, _) =>
        {
            d.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
            // Any edit clears the previous validation error so a stale message never sits beside
            // new text.
            Ui.ShowError(error, null);
        };
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            if (selectStem)
            {
                // Stem selection leaves the extension unselected, e.g. "report.pdf" selects
                // "report"; a leading dot as in ".env" selects everything.
                var dot = initial.LastIndexOf('.');
                if (dot > 0) box.Select(0, dot); else box.SelectAll();
            }
            else box.SelectAll();
        };

        // Setting Cancel keeps the dialog open with the error shown; validate receives the trimmed
        // text, not the raw box value.
        d.PrimaryButtonClick += (_, args) =>
        {
            var v = validate?.Invoke(box.Text.Trim());
            if (v != null) { Ui.ShowError(error, v); args.Cancel = true; }
        };

        // The returned text is trimmed the same way validate saw it.
        return await ShowAsync(d) == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }

    /// <summary>Run <paramref name="action"/> and, given an error line, keep the dialog open if it fails, surfacing the
    /// error under the controls — the "inline error on blur" pattern, extended to primary action.
    /// Without an error line the dialog closes and the error is shown in an alert afterwards.</summary>
    public static async Task<bool> RunAsync(ContentDialog dialog, Func<Task> action, TextBlock? errorLine = null)
    {
        var ok = false;
        Exception? failed = null;
        // The deferral holds the dialog open until the action finishes, so a failure can cancel
        // closing.
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            var deferral = args.GetDeferral();
            // Disabling the button during the action blocks a second click from starting the
            // action again.
            dialog.IsPrimaryButtonEnabled = false;
            try { await action(); ok = true; }
            catch (Exception e)
            {
                if (errorLine != null) { args.Cancel = true; Ui.ShowError(errorLine, e.Message); }
                else failed = e;
            }
            finally { dialog.IsPrimaryButtonEnabled = true; deferral.Complete(); }
        };
        await ShowAsync(dialog);
        if (failed != null) await ErrorAsync(dialog.XamlRoot, failed);
        // True only when the action completed without throwing; closing via Cancel leaves it
        // false.
        return ok;
    }
}
