using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SeldaRia.Core.Api;
using SeldaRia.Core.Util;
using SeldaRia.UI;

namespace SeldaRia.App.Account;

/// <summary>
/// Legal pages and moderation forms. Terms, Privacy and the copyright policy live on the website
/// and are shown here in an embedded web view, so a wording change on the site never needs an app
/// release. The copyright notice and report forms are native and send everything to the
/// moderation API.
/// </summary>
public static class LegalWindows
{
    /// <summary>
    /// Maps each window key to its open window, so a second request for the same key reuses that
    /// window instead of opening a duplicate.
    /// </summary>
    private static readonly Dictionary<string, AppWindowBase> Open = new();

    /// <summary>
    /// When a window is already open under the key, every other argument is ignored, so calling
    /// ShowDmca again with a different link only raises the earlier form and does not fill in the
    /// new link.
    /// </summary>
    private static void Show(string key, string title, double width, double height, Func<AppWindowBase, UIElement> build)
    {
        if (Open.TryGetValue(key, out var existing))
        {
            existing.BringToFront(); return;
        }
        var w = new AppWindowBase(title, width, height, true);
        // The minimum size applies to every window, whatever width and height the caller asked
        // for.
        w.SetMinSize(520, 480);
        w.Body = build(w);
        Open[key] = w;
        // Removing the key on close lets the next Show call with that key build a fresh window
        // instead of raising a closed one.
        w.Closed += (_, _) => Open.Remove(key);
        w.Activate();
    }

    /// <summary>
    /// Shows a legal document in a window of its own.
    /// </summary>
    public static void ShowDoc(LegalDoc doc) =>
        Show("doc-" + LegalDocs.Slug(doc), LegalDocs.Title(doc) + " · SeldaRia", 860, 900,
             _ => DocView(doc));

    /// <summary>
    /// The embeddable version of the page in a web view. Only the page itself loads inside; links
    /// the reader follows open in the default browser.
    /// </summary>
    private static UIElement DocView(LegalDoc doc)
    {
        // All three children share one grid cell, and later children draw on top, so the spinner
        // covers the web view until navigation completes.
        var root = new Grid { Background = Theme.Bg };
        var view = new WebView2 { DefaultBackgroundColor = Theme.BgColor };
        var spinner = Ui.Loading(null);
        var openOnSite = Ui.GhostButton("Open on the website", "\uE8A7", false,
            (_, _) => Shell.OpenUrl(LegalDocs.PublicUrl(doc).ToString()), null);
        var failed = Ui.EmptyState("\uF384", "Couldn't load the " + LegalDocs.Title(doc),
            "Check your connection, or read it on the website.", openOnSite);
        // The failure panel stays hidden until navigation fails or web view setup throws.
        failed.Visibility = Visibility.Collapsed;
        root.Children.Add(view);
        root.Children.Add(spinner);
        root.Children.Add(failed);

        // The embed URL is both the page that loads and the reference for deciding which
        // navigations may stay inside the view.
        var page = LegalDocs.EmbedUrl(doc);

        view.NavigationStarting += (_, e) =>
        {
            // A URI that does not parse as absolute is neither cancelled nor opened.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
            {
                return;
            }
            // && binds tighter than ||, so navigation proceeds if it targets the embed page (same
            // host and path, ignoring a trailing slash, query and fragment), or if the user did
            // not start it, or if it is a redirect.
            if (target.Host == page.Host && target.AbsolutePath.TrimEnd('/') == page.AbsolutePath.TrimEnd('/')
                || !e.IsUserInitiated || e.IsRedirected)
            {
                return;
            }

            // Anything else is cancelled, and only http, https and mailto targets are then passed
            // to the shell; other schemes are dropped without feedback.
            e.Cancel = true;
            if (target.Scheme is "http" or "https" or "mailto")
            {
                Shell.OpenUrl(target.ToString());
            }
        };
        // Any completed navigation, successful or not, hides the spinner; a failed one also swaps
        // the view for the failure panel.
        view.NavigationCompleted += (_, e) =>
        {
            spinner.Visibility = Visibility.Collapsed;
            if (!e.IsSuccess)
            {
                view.Visibility = Visibility.Collapsed;
                failed.Visibility = Visibility.Visible;
            }
        };

        // Loaded can fire again if the element re-enters the visual tree, so this flag makes the
        // setup run only once.
        bool started = false;
        view.Loaded += async (_, _) =>
        {
            if (started)
            {
                return;
            }
            started = true;
            try
            {
                // CoreWebView2 only exists after this await, and Source is set last so the
                // handlers and settings are in place before the first page loads.
                await WebViews.EnsureAsync(view);
                // Requests for a new window, such as links that target a new tab, are marked
                // handled and opened in the browser instead.
                view.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    Shell.OpenUrl(e.Uri);
                };
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                view.Source = page;
            }
            catch (Exception ex)
            {
                // A setup failure shows the same failure panel as a failed navigation, with the
                // link to open the page on the website.
                Log.Warn("legal", "webview: " + ex.Message);
                spinner.Visibility = Visibility.Collapsed;
                view.Visibility = Visibility.Collapsed;
                failed.Visibility = Visibility.Visible;
            }
        };

        return root;
    }

    // ---------------------------------------------------------------- DMCA

    /// <summary>
    /// The copyright notice form; a link handed in is filled into the list of infringing links.
    /// </summary>
    public static void ShowDmca(string? link = null) =>
        Show("dmca", "Copyright notice · SeldaRia", 780, 900, _ => DmcaView(link ?? ""));

    private static UIElement DmcaView(string initialLinks)
    {
        // Pre-filled with the link handed to ShowDmca; the box accepts one share link per line.
        var links = MultiLine("https://share.example/s/…", initialLinks, 2);
        var linksError = Ui.With(Ui.Caption("None of these look like SeldaRia share links.", Theme.Danger),
            t => t.Visibility = Visibility.Collapsed);
        var holder = Ui.TextBox("Rights holder (person or company that owns the copyright)", "");
        var isAgent = new CheckBox { Content = Ui.Text("I'm acting on behalf of the rights holder", 13, wrap: true) };
        var agent = Ui.With(Ui.TextBox("Your name and your authority to act (e.g. “Jane Doe, legal counsel”)", ""),
            t => t.Visibility = Visibility.Collapsed);
        var original = Ui.TextBox("Original work: a link to it, or a description specific enough to identify it", "");
        var description = MultiLine("Anything else that helps us find the infringing part (optional)", "", 2);
        var email = Ui.TextBox("Email address", "");
        var phone = Ui.TextBox("Phone number (optional)", "");
        var goodFaith = new CheckBox { Content = Ui.Text("I have a good-faith belief that the use of the material described above is not authorised by the copyright owner, its agent, or the law.", 13, wrap: true) };
        var accurate = new CheckBox { Content = Ui.Text("The information in this notice is accurate, and under penalty of perjury, I am the copyright owner or authorised to act on the owner's behalf.", 13, wrap: true) };
        var signature = Ui.TextBox("Electronic signature: type your full legal name", "");
        var error = Ui.ErrorText();
        var send = Ui.AccentButton("Send notice");
        var form = Ui.VStack(18);
        var done = Ui.VStack(12);
        var donePanel = Ui.Panel(done, 18, 14);
        donePanel.Visibility = Visibility.Collapsed;

        // Every recognisable share link, once per share and item.
        List<ShareRoute> Routes() => links.Text.Split('\n', '\r')
            .Select(l => ShareRoute.Parse(l))
            .OfType<ShareRoute>()
            .GroupBy(r => (r.Token, r.Item))
            .Select(g => g.First())
            .ToList();

        // Recomputes the error caption, the agent field, the send button's state and its label
        // from the current inputs. For example, two lines with the same token and item plus one
        // unparseable line give one route, so the button reads "Send notice".
        void Refresh()
        {
            var routes = Routes();
            // The caption appears only when there is text but no line parses; an empty box shows
            // no error and still keeps send disabled.
            Ui.SetVisible(linksError, Trimmed(links).Length > 0 && routes.Count == 0);
            Ui.SetVisible(agent, isAgent.IsChecked == true);
            // The email check only requires an '@', and the agent's name is required only while
            // the agent box is ticked.
            send.IsEnabled = routes.Count > 0 && Trimmed(holder).Length > 0 && Trimmed(original).Length > 0
                && Trimmed(email).Contains('@') && goodFaith.IsChecked == true && accurate.IsChecked == true
                && Trimmed(signature).Length > 0 && (isAgent.IsChecked != true || Trimmed(agent).Length > 0);
            // The label is updated only when the button's content is a TextBlock; any other
            // content keeps its original text.
            if (send.Content is TextBlock label)
            {
                label.Text = routes.Count > 1 ? $"Send {routes.Count} notices" : "Send notice";
            }
        }

        // Description and phone are not wired here because neither affects whether the notice can
        // be sent.
        foreach (var box in new[] { links, holder, agent, original, email, signature })
        {
            box.TextChanged += (_, _) => Refresh();
        }
        foreach (var check in new[] { isAgent, goodFaith, accurate })
        {
            check.Checked += (_, _) => Refresh();
            check.Unchecked += (_, _) => Refresh();
        }
        // The first call sets the disabled state and hides the conditional parts before the user
        // edits anything.
        Refresh();

        send.Click += async (_, _) =>
        {
            // Links are parsed again at click time, so the notice goes to exactly the routes the
            // button label counted.
            var routes = Routes();
            // Optional lines evaluate to null and are filtered out; with no agent and no details,
            // the notice has eight lines. The date uses the invariant culture, so month names stay
            // in English whatever the user's locale.
            string notice = string.Join("\n", new[]
            {
                "COPYRIGHT NOTICE (sent from the SeldaRia Windows app)",
                "Rights holder: " + Trimmed(holder),
                isAgent.IsChecked == true ? "Submitted by agent: " + Trimmed(agent) : null,
                "Original work: " + Trimmed(original),
                Trimmed(description).Length > 0 ? "Details: " + Trimmed(description) : null,
                "Contact: " + Trimmed(email) + (Trimmed(phone).Length > 0 ? ", " + Trimmed(phone) : ""),
                "Good-faith statement: confirmed",
                "Accuracy and authority (under penalty of perjury): confirmed",
                "Signature: " + Trimmed(signature),
                "Date: " + DateTimeOffset.Now.ToString("MMMM d, yyyy, h:mm tt zzz", CultureInfo.InvariantCulture),
            }.Where(l => l is not null));

            var api = AppModel.Shared.Api;
            var results = new List<(string Url, string Text, bool Ok)>();
            // A failure for one link is recorded rather than thrown, so the loop carries on; only
            // when every link fails is an ApiException thrown, with the first failure's text, out
            // of the delegate given to BusyAsync along with the error element.
            await Cards.BusyAsync(send, async () =>
            {
                // One notice per link, so each gets its own ticket and its own outcome.
                foreach (var route in routes)
                {
                    // The receipt shows the share URL built from the token alone, so two items of
                    // one share appear under the same URL.
                    string url = api.ShareUrl(route.Token);
                    try
                    {
                        var created = await api.ReportAsync(route.Token, route.Item, ReportReason.Copyright, notice,
                            Trimmed(email), Trimmed(holder), Trimmed(original));
                        results.Add((url, created.Ticket, true));
                    }
                    catch (Exception ex)
                    {
                        // ApiException messages are shown as they are; any other exception gets a
                        // generic retry message.
                        results.Add((url, ex is ApiException ? ex.Message : "Couldn't send. Please try again.", false));
                    }
                }
                if (results.All(r => !r.Ok))
                {
                    throw new ApiException(0, results.FirstOrDefault().Text ?? "Couldn't send the notice.", null);
                }
            }, error);

            // With nothing sent, the form stays visible so the user can correct it and try again.
            if (results.Count == 0 || results.All(r => !r.Ok))
            {
                return;
            }

            // The receipt starts with a confirmation line and then one row per link, so partial
            // success lists both tickets and failures.
            done.Children.Clear();
            done.Children.Add(Ui.Label("Notice received", "\uE73E", Theme.Good, 15, Ui.SemiBold));
            done.Children.Add(Ui.Body("Our moderators review every notice. We'll email you at " + Trimmed(email) + " with the outcome.", true));
            foreach (var r in results)
            {
                done.Children.Add(Ui.Row(Array.Empty<UIElement>(),
                    Ui.With(Ui.Text(r.Url, 12, Ui.Regular, Theme.Muted), t =>
                    {
                        t.FontFamily = Theme.MonoFont;
                        t.TextTrimming = TextTrimming.CharacterEllipsis;
                    }),
                    new UIElement[]
                    {
                        Ui.Text(r.Ok ? (r.Text.StartsWith('#') ? r.Text : "Ticket " + r.Text) : "Failed: " + r.Text,
                            12, Ui.SemiBold, r.Ok ? Theme.Text : Theme.Danger),
                    }, 12));
            }
            // On success the form is hidden and the receipt shown in the same window.
            form.Visibility = Visibility.Collapsed;
            donePanel.Visibility = Visibility.Visible;
        };

        var policy = Ui.Link("Read the copyright policy", (_, _) => ShowDoc(LegalDoc.Copyright));
        form.Children.Add(Cards.Card("Infringing material", Ui.VStack(6, links, linksError), 18, "One SeldaRia share link per line."));
        form.Children.Add(Cards.Card("The copyrighted work", Ui.VStack(10, holder, isAgent, agent, original, description), 18, null));
        form.Children.Add(Cards.Card("How we can reach you", Ui.VStack(10, email, phone), 18, null));
        form.Children.Add(Cards.Card("Statements", Ui.VStack(12, goodFaith, accurate, signature,
            Ui.Caption("Knowingly false notices can have legal consequences, and the uploader may receive a copy of your notice and can send a counter-notice.", null, true)), 18, null));
        form.Children.Add(error);
        form.Children.Add(Ui.Row(new UIElement[] { Ui.With(policy, p => p.VerticalAlignment = VerticalAlignment.Center) },
            Ui.Spacer(), [send]));

        // The header, form and hidden receipt panel stack in one page, capped at 720 wide.
        return Ui.With(Ui.Page(Ui.VStack(18, Cards.PageHeader("Copyright (DMCA) notice", "Ask us to remove material that infringes your copyright. Every notice gets a ticket number and an answer."),
            form, donePanel), maxWidth: 720), p => p.Background = Theme.Bg);
    }

    /// <summary>The trimmed text of a box.</summary>
    private static string Trimmed(TextBox box) => box.Text.Trim();

    // ---------------------------------------------------------------- report content

    /// <summary>
    /// "Report" from the share picker hands the link it was opened for; shown without arguments
    /// from Settings, it can only ask for one.
    /// </summary>
    public static void ShowReport(string? link = null) =>
        Show("report", "Report content · SeldaRia", 680, 720, _ => ReportView(link ?? ""));

    private static UIElement ReportView(string initialLink)
    {
        // The link box starts with whatever link ShowReport received, or empty.
        var link = Ui.TextBox("SeldaRia share link", initialLink);
        var reason = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 40, CornerRadius = new CornerRadius(10) };
        foreach (var r in ReportReasons.All)
        {
            reason.Items.Add(new ComboBoxItem { Content = ReportReasons.Label(r), Tag = r });
        }
        // Spam is preselected; if it were not in ReportReasons.All, IndexOf would return -1,
        // leaving nothing selected, and the report would go out as Other.
        reason.SelectedIndex = Array.IndexOf(ReportReasons.All, ReportReason.Spam);

        // Copyright has its own door with the statutory statements attached; a free-text complaint
        // on that ground would not carry them, so steer the rights holder there instead.
        var copyrightNote = Ui.HStack(8, Ui.Icon("\uE946", 14, Theme.Accent), Ui.Footnote("Rights holders should send a full copyright notice."),
            Ui.Link("Open the DMCA form", (_, _) => ShowDmca(link.Text.Trim())));
        // Shown only for the child safety reason, which asks for the link alone.
        var childNote = Ui.Text("Only include the link. Don't describe the material in detail and never attach copies.", 13, Ui.Regular, Theme.Star, wrap: true);

        var details = MultiLine("What's wrong? (optional)", "", 3);
        var email = Ui.TextBox("Your email, if you'd like a reply (optional)", "");
        var error = Ui.ErrorText();
        var send = Ui.AccentButton("Send report");
        var done = Ui.VStack(8);
        // The form holds every input; after a successful send it is cleared and holds only the
        // receipt.
        var form = Ui.VStack(12,
            link, Ui.Field("Reason", reason), copyrightNote, childNote, details, email, error,
            Ui.Row(Array.Empty<UIElement>(), Ui.Spacer(), [send]));

        // Shows the note for the selected reason and enables send only when the link parses;
        // reason, details and email never block sending.
        void RefreshNotes()
        {
            // With no item selected, the reason counts as Other.
            var selected = (reason.SelectedItem as ComboBoxItem)?.Tag is ReportReason r ? r : ReportReason.Other;
            Ui.SetVisible(copyrightNote, selected == ReportReason.Copyright);
            Ui.SetVisible(childNote, selected == ReportReason.ChildSafety);
            send.IsEnabled = ShareRoute.Parse(link.Text) is not null;
        }

        reason.SelectionChanged += (_, _) => RefreshNotes();
        link.TextChanged += (_, _) => RefreshNotes();
        RefreshNotes();

        send.Click += async (_, _) =>
        {
            // The link is parsed again at click time, and the click does nothing if it no longer
            // parses.
            if (ShareRoute.Parse(link.Text) is not { } route)
            {
                return;
            }

            // Assigned inside the delegate and read only after BusyAsync reports success.
            string ticket = null!;
            // A false result from BusyAsync leaves the form in place, with the error element for
            // the failure, so the user can retry.
            if (!await Cards.BusyAsync(send, async () =>
            {
                ticket = (await AppModel.Shared.Api.ReportAsync(route.Token, route.Item,
                    (reason.SelectedItem as ComboBoxItem)?.Tag is ReportReason r ? r : ReportReason.Other,
                    details.Text.Trim(), email.Text.Trim())).Ticket;
            }, error))
            {
                return;
            }

            done.Children.Add(Ui.Label("Report sent", "\uE73E", Theme.Good, 15, Ui.SemiBold));
            done.Children.Add(Ui.Body("Your ticket is " + ticket + ". Reports about child safety are handled first.", true));
            // Clearing the form removes every input, so the window from then on shows only the
            // receipt.
            form.Children.Clear();
            form.Children.Add(done);
        };

        return Ui.With(Ui.Page(Ui.VStack(18, Cards.PageHeader("Report content", "Tell us about a SeldaRia link that breaks the rules. A moderator reads every report."),
            Ui.Panel(form, 18, 14)), maxWidth: 640), p => p.Background = Theme.Bg);
    }

    /// <summary>A multi-line text box, for statements and details that are more than a sentence.</summary>
    private static TextBox MultiLine(string placeholder, string text, int lines) =>
        Ui.With(Ui.TextBox(placeholder, text), t =>
        {
            // Height grows 24 per requested line plus 18, so two lines give 66 and three lines
            // give 90.
            t.AcceptsReturn = true;
            t.TextWrapping = TextWrapping.Wrap;
            t.MinHeight = 24 * lines + 18;
        });

    // ---------------------------------------------------------------- open-source licenses

    /// <summary>
    /// License texts live next to the binary, in the Licenses folder.
    /// </summary>
    public static void ShowLicenses() => Show("licenses", "Open-source licenses · SeldaRia", 900, 700, _ => LicensesView());

    /// <summary>The two-pane viewer: VLC first, then every file the components ship.</summary>
    private static UIElement LicensesView()
    {
        // License files are looked up in a Licenses folder beside the executable.
        string dir = Path.Combine(AppContext.BaseDirectory, "Licenses");
        var entries = new List<LicenseEntry>();
        // One try covers all three scans, so an I/O error keeps the entries found so far and logs
        // the message.
        try
        {
            // VLC shows first: it is the interesting one and the one people are asked about.
            string vlc = Path.Combine(dir, "libVLC-COPYING.LIB.txt");
            if (File.Exists(vlc))
            {
                entries.Add(new LicenseEntry("libVLC (VLC media player)", vlc));
            }

            // The others ship as text files in third-party; each file's first non-blank line is
            // its package's name, which is the list entry.
            string extra = Path.Combine(dir, "third-party");
            if (Directory.Exists(extra))
            {
                // Each title is the file's first non-blank line, trimmed, if it is at most 80
                // characters long, else the file name without extension; the titles are then
                // sorted ignoring case.
                entries.AddRange(Directory.GetFiles(extra, "*.txt")
                    .Select(f => new LicenseEntry(
                        File.ReadLines(f).FirstOrDefault(l => l.Trim().Length > 0)?.Trim() is { Length: > 0 and <= 80 } first
                            ? first : Path.GetFileNameWithoutExtension(f),
                        f))
                    .OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase));
            }

            // Anything added at the top of the Licenses folder is listed too, whatever it is named.
            foreach (var f in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.txt") : [])
            {
                // GetFiles here is not recursive, so third-party files are not seen again; the
                // path check skips the libVLC file already listed, and the notices index is
                // skipped because it only feeds the intro.
                if (entries.All(e => e.Path != f) && !f.EndsWith("THIRD-PARTY-NOTICES.txt", StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new LicenseEntry(Path.GetFileNameWithoutExtension(f), f));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("licenses", ex.Message);
        }

        // The second paragraph of the notices file introduces the list; without it a short
        // sentence stands in.
        string? intro = null;
        // The notices file is split into paragraphs at blank lines after CRLF becomes LF; the
        // second paragraph, with its line breaks turned into spaces, becomes the intro. A file
        // with one paragraph, or a read error, leaves intro null, and the default sentence appears
        // instead.
        try
        {
            string index = Path.Combine(dir, "THIRD-PARTY-NOTICES.txt");
            if (File.Exists(index))
            {
                intro = File.ReadAllText(index).Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.None)
                    .Skip(1).FirstOrDefault()?.Replace('\n', ' ');
            }
        }
        catch { }

        var root = new Grid { Background = Theme.Bg };
        // The list column is fixed at 280 and the text pane takes the rest of the width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var text = Ui.With(Ui.Text("", 12, Ui.Regular, Theme.Text, wrap: true), t =>
        {
            t.FontFamily = Theme.MonoFont;
            t.IsTextSelectionEnabled = true;
            t.TextWrapping = TextWrapping.Wrap;
        });
        // The pane starts with the intro and is replaced by the license text on the first
        // selection.
        var detail = new ScrollViewer
        {
            Content = Ui.With(Ui.VStack(12, Ui.Title3("Open-source licenses"),
                Ui.Body(intro ?? "SeldaRia plays media with libVLC from the VideoLAN project. Choose a library to read its license.", true)), p =>
            {
                p.MaxWidth = 520;
                p.Margin = new Thickness(28);
            }),
            Padding = new Thickness(0),
        };
        Grid.SetColumn(detail, 1);

        // Master: a plain list — the files are addressed by name, not by glyph — and Slave: the text.
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            Background = Theme.Surface, BorderBrush = Theme.Border,
            BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(6, 8, 6, 8),
        };
        foreach (var e in entries)
        {
            list.Items.Add(new ListViewItem { Content = Ui.Text(e.Title, 13), Tag = e });
        }
        // The placeholder is disabled and carries no Tag, so it can never select a file.
        if (entries.Count == 0)
        {
            list.Items.Add(new ListViewItem { Content = Ui.Caption("No license files found."), IsEnabled = false });
        }
        list.SelectionChanged += (_, _) =>
        {
            if ((list.SelectedItem as ListViewItem)?.Tag is not LicenseEntry e)
            {
                return;
            }

            // The file is read again on every selection; a read error is shown in the pane instead
            // of the text.
            try { text.Text = File.ReadAllText(e.Path); }
            catch (Exception ex) { text.Text = "Couldn't read the file: " + ex.Message; }

            text.Margin = new Thickness(20);
            // The same TextBlock is reused for each file, and the scroll position resets to the
            // top on each switch.
            detail.Content = text;
            detail.ChangeView(null, 0, null, disableAnimation: true);
        };

        root.Children.Add(list);
        root.Children.Add(detail);
        return root;
    }
    /// <summary>
    /// Pairs the title shown in the list with the full path of the file to read.
    /// </summary>
    private sealed record LicenseEntry(string Title, string Path);
}
