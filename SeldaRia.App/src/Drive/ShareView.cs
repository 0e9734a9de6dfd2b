/*
 * Builds a share panel for one drive node and rebuilds it whenever the node's share state changes.
 * Build clears the stack and shows one of three layouts: a notice for a blocked node, a
 * create-link prompt, or the link box with chips, a settings/stats tab host and a turn-off button.
 * SetSharedAsync shares or unshares through the API, reports the returned node to the onChanged
 * callback, then calls Build again. Edits made in the settings tab replace the stored node and
 * redraw only the chip row through RefreshChips. Upgrade sets UpgradeRequested and hides the
 * dialog, leaving the flag for whatever showed it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SeldaRia.Core.Api;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SeldaRia.App.Drive;

/// <summary>
/// Share panel.<br/>
/// - Not shared: a Create link action.<br/>
/// - Shared: the link card, then the Link settings and Stats tabs
///   (Stats is marked Premium for free users).<br/>
/// </summary>
internal sealed class ShareView : UserControl
{
    /// <summary>
    /// Optional. Upgrade hides the dialog only when one has been assigned.
    /// </summary>
    public ContentDialog? Dialog { get; set; }
    public bool UpgradeRequested { get; private set; }
    /// <summary>
    /// Selected tab index: 0 is link settings and 1 is stats. The constructor sets the starting
    /// tab, and each SelectionChanged overwrites it.
    /// </summary>
    public int Tab { get; private set; }

    /// <summary>
    /// Replaced after every API call or settings edit, so later builds and chip refreshes read the
    /// latest node.
    /// </summary>
    private Node _node;
    private readonly Action<Node> _onChanged;
    private readonly ApiClient _api = AppModel.Shared.Api;
    private readonly StackPanel _stack;
    private readonly TextBlock _error;
    /// <summary>
    /// Stops a second share or unshare request while one is still pending.
    /// </summary>
    private bool _busy;

    private static bool IsPremium => AppModel.Shared.User?.IsPremium == true;

    public ShareView(Node node, int tab, Action<Node> onChanged)
    {
        _node = node;
        Tab = tab;
        _onChanged = onChanged;
        _error = Ui.ErrorText();
        _stack = Ui.VStack(12);
        Width = 600;
        Content = _stack;
        Build();
    }

    private void Upgrade()
    {
        UpgradeRequested = true;
        Dialog?.Hide();
    }

    private void Build()
    {
        // Clearing first lets Build run again after a state change without duplicating controls.
        _stack.Children.Clear();
        var token = _node.ShareToken;
        if (token is null)
        {
            // Blocked is checked only when there is no token, so a blocked node that already has a
            // token still gets the full link panel.
            if (_node.Blocked)
            {
                _stack.Children.Add(Ui.Body(
                    "This item was removed for breaking the content rules, so it can't be shared."));
                return;
            }
            _stack.Children.Add(Ui.Footnote(
                "This item is private. Create a link to share it with anyone. They open it in the SeldaRia apps; no account needed to look.",
                wrap: true));
            var create = Ui.AccentButton("Create link", "\uE71B",
                compact: false,
                onClick: (_, _) => _ = SetSharedAsync(true));
            create.HorizontalAlignment = HorizontalAlignment.Left;
            _stack.Children.Add(create);
            // The same error TextBlock is added back on every build, so failures from
            // SetSharedAsync appear under the current buttons.
            _stack.Children.Add(_error);
            return;
        }

        var url = _api.ShareUrl(token);
        _stack.Children.Add(Ui.Footnote(
            $"Anyone with this link can open this {(_node.IsFolder ? "folder and everything in it" : "file")} in the SeldaRia apps.",
            wrap: true));
        var urlBox = new TextBox
        {
            Text = url,
            IsReadOnly = true,
            FontFamily = Theme.MonoFont,
            FontSize = 12,
            MinHeight = 36,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 8, 10, 8),
        };
        AutomationProperties.SetName(urlBox, "Share link");
        var copy = Ui.AccentButton("Copy", "\uE8C8", compact: true);
        copy.Click += (_, _) =>
        {
            Shell.CopyText(url);
            copy.Content = Ui.Label("Copied", "\uE73E",
                Theme.White, 12, Ui.SemiBold);
        };
        var browser = Ui.IconButton("\uE8A7", "Open in browser",
            (_, _) => Shell.OpenUrl(url));
        _stack.Children.Add(Ui.Row([], urlBox, [copy, browser]));

        // The chip row exists only when ShareChips yields items, so RefreshChips has to handle it
        // being absent.
        var chips = DriveFormat.ShareChips(_node.Share).ToList();
        if (chips.Count > 0)
        {
            var row = Ui.HStack(6);
            foreach (var chip in chips) row.Children.Add(chip);
            _stack.Children.Add(row);
        }

        // Two tabs: link settings and stats.
        var segmented = new Segmented(["Link settings", IsPremium ? "Stats" : "Stats · Premium"]);
        var host = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MinHeight = 300,
        };
        // Each selection builds a fresh view from the current _node rather than reusing the
        // previous one.
        segmented.SelectionChanged += i =>
        {
            Tab = i;
            host.Content = i == 0
                ? new LinkSettingsView(_node, n =>
                {
                    _node = n;
                    _onChanged(n);
                    RefreshChips();
                }, Upgrade)
                : new LinkStatsView(_node, Upgrade);
        };
        _stack.Children.Add(segmented);
        _stack.Children.Add(new Border
        {
            Background = Theme.Bg,
            BorderBrush = Theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Child = host,
        });
        // For tab 1 only Selected is set, and host is left for the SelectionChanged handler to
        // fill. Any other Tab value puts link settings in host directly.
        if (Tab == 1)
            segmented.Selected = 1;
        else
            host.Content = new LinkSettingsView(_node, n =>
            {
                _node = n;
                _onChanged(n);
                RefreshChips();
            }, Upgrade);

        _stack.Children.Add(_error);
        var turnOff = Ui.GhostButton("Turn off link", "\uF140",
            true,
            onClick: (_, _) => _ = SetSharedAsync(false),
            color: Theme.Danger);
        ToolTipService.SetToolTip(turnOff,
            "The link stops working for everyone. A new link gets a new address.");
        turnOff.HorizontalAlignment = HorizontalAlignment.Left;
        _stack.Children.Add(turnOff);
    }

    /// <summary>
    /// Finds the chip slot as the child just after the first Grid in _stack. If there is no Grid,
    /// IndexOf returns -1, the index becomes 0 and the method returns.
    /// </summary>
    private void RefreshChips()
    {
        // Rebuild just the chip row. It sits after the URL row inside _stack.
        var urlRowIndex = _stack.Children.IndexOf(
            _stack.Children.OfType<Grid>().FirstOrDefault()) + 1;
        if (urlRowIndex <= 0) return;
        // Removes the old row only if it is a horizontal StackPanel. When there were no chips, the
        // element in that slot is kept.
        if (urlRowIndex < _stack.Children.Count &&
            _stack.Children[urlRowIndex] is StackPanel row &&
            row.Orientation == Orientation.Horizontal)
        {
            _stack.Children.RemoveAt(urlRowIndex);
        }
        var chips = DriveFormat.ShareChips(_node.Share).ToList();
        if (chips.Count == 0) return;
        var next = Ui.HStack(6);
        foreach (var chip in chips) next.Children.Add(chip);
        // Inserting at the same index keeps the chips directly below the URL row. The Grid is
        // found by type, so a caption at index 0 doesn't shift it.
        _stack.Children.Insert(urlRowIndex, next);
    }

    private async Task SetSharedAsync(bool on)
    {
        if (_busy) return;
        _busy = true;
        Ui.ShowError(_error, null);
        try
        {
            // Both calls return the updated node, which replaces the stored copy before the
            // callback and the rebuild.
            _node = on ? await _api.ShareAsync(_node.Id) : await _api.UnshareAsync(_node.Id);
            _onChanged(_node);
            // The new URL is copied only when sharing actually produced a token.
            if (on && _node.ShareToken is {} token)
                Shell.CopyText(_api.ShareUrl(token));
            Build();
            // The confirmation is added after Build because Build clears the stack. It lands above
            // the footnote.
            if (on)
                _stack.Children.Insert(0, Ui.Caption("Link created and copied.",
                    Theme.Good, wrap: false));
        }
        catch (Exception e)
        {
            // ApiException messages are shown as they are. Any other exception gets generic text.
            Ui.ShowError(_error, e is ApiException ? e.Message : "Something went wrong. Please try again.");
        }
        finally
        {
            // Runs on failure too, so the buttons work again after an error.
            _busy = false;
        }
    }
}
