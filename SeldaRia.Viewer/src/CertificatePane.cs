/*
 * Reads a certificate file, parses it off the UI thread into CertObject entries, and shows a
 * decoded view of each. BuildAsync keeps parsing until it succeeds: a CertPasswordException makes
 * it ask for a password and try again with it, and cancelling the prompt ends the load with a
 * message. When there is more than one object, a side list swaps the content of the shared _detail
 * control. Detail lays out a certificate, a request or a bare key, headed by Hero's validity chip;
 * certificates also get a chain that Chain builds with the file's other certificates available to
 * it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SeldaRia.Viewer;

/// <summary>Certificates, keys and requests: the list of objects in the file, with a decoded view of each.</summary>
public sealed class CertificatePane : FilePane
{
    /// <summary>
    /// Replaced by each successful parse; Chain also reads it to offer sibling certificates from
    /// the same file as possible issuers.
    /// </summary>
    private List<CertObject> _objects = new();
    /// <summary>
    /// A single host whose Content is swapped for the picked object, stretched to fill the star
    /// column of the root grid.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.ContentControl _detail = new() { HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch };
    /// <summary>
    /// Kept so that each password retry parses the same bytes without reading the file again.
    /// </summary>
    private byte[] _data = Array.Empty<byte>();

    public CertificatePane(ViewerContext ctx) : base(ctx, "Loading") { }

    protected override async Task<Microsoft.UI.Xaml.UIElement> BuildAsync(string path, CancellationToken ct)
    {
        _data = await File.ReadAllBytesAsync(path, ct);
        string? password = null;
        while (true)
        {
            try
            {
                // Copies this attempt's password into a local so the Task.Run lambda uses exactly
                // this value.
                var pw = password;
                // Parsing runs on the thread pool; the token passed to Task.Run only keeps the
                // task from starting and is not handed to Parse.
                _objects = await Task.Run(() => CertParser.Parse(_data, pw), ct);
                break;
            }
            catch (CertPasswordException)
            {
                // Null means the dialog was dismissed or could not be shown; if Parse throws the
                // password exception again, the prompt repeats.
                password = await AskPasswordAsync();
                // Ends the load with an explanation, and its Enter Password button calls
                // StartAsync.
                if (password == null) return VUi.Message("\uE72E", "This file is protected with a password", "PKCS #12 files keep their certificates behind a password.", ("Enter Password", () => StartAsync()));
            }
        }
        // An empty result is not an error; the user can switch to text or hex mode instead.
        if (_objects.Count == 0)
            return VUi.Message("\uEB95", "No certificates or keys found", "SeldaRia couldn't find a certificate, key or request in this file.",
                ("View as Text", () => Ctx.SetMode(ViewerMode.Source)), ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
        SeldaRia.Core.Util.Log.Info("viewer", $"certificate: {_objects.Count} objects");

        // Column 0 is auto-sized for the side panel and column 1 takes the rest; with a single
        // object nothing goes in column 0.
        var root = new Microsoft.UI.Xaml.Controls.Grid();
        root.ColumnDefinitions.Add(new() { Width = Microsoft.UI.Xaml.GridLength.Auto });
        root.ColumnDefinitions.Add(new() { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        // The side list appears only for two or more objects.
        if (_objects.Count > 1)
        {
            // Certificates get the certificate glyph, and every other kind, requests included,
            // gets the key glyph.
            var list = new SimpleList<CertObject>(_objects, o => SideRow.Build(o.Title, o.Kind, o.Kind == "Certificate" ? "\uEB95" : "\uE72E"));
            // Each pick builds a fresh Detail view rather than reusing an earlier one.
            list.Picked += o => _detail.Content = Detail(o);
            var side = new Microsoft.UI.Xaml.Controls.Grid();
            side.RowDefinitions.Add(new() { Height = Microsoft.UI.Xaml.GridLength.Auto });
            side.RowDefinitions.Add(new() { Height = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            side.Children.Add(SeldaRia.UI.Ui.With(SeldaRia.UI.Ui.SectionLabel($"{_objects.Count} items"), (Microsoft.UI.Xaml.Controls.TextBlock t) => t.Margin = new Microsoft.UI.Xaml.Thickness(14, 14, 14, 6)));
            Microsoft.UI.Xaml.Controls.Grid.SetRow(list, 1);
            side.Children.Add(list);
            root.Children.Add(VUi.SidePanel(side));
            // Highlights the first item so the list matches the detail that is set for object 0
            // below.
            list.Select(_objects[0]);
        }
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_detail, 1);
        root.Children.Add(_detail);
        // Fills the detail for both layouts, so a single-object file also shows its view.
        _detail.Content = Detail(_objects[0]);
        return root;
    }

    private async Task<string?> AskPasswordAsync()
    {
        // Without a XamlRoot no dialog can be shown, and the caller treats that the same as a
        // cancel.
        if (XamlRoot == null) return null;
        var box = new Microsoft.UI.Xaml.Controls.PasswordBox { PlaceholderText = "Password", MinWidth = 320 };
        var dlg = SeldaRia.UI.Dialogs.Create(XamlRoot, "Password needed", SeldaRia.UI.Ui.VStack(10, SeldaRia.UI.Ui.Footnote("Enter the password for this certificate file."), box), "Open");
        // Focus is set only once the box is loaded into the dialog's visual tree.
        box.Loaded += (_, _) => box.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        // Only the primary "Open" button returns the text, which can be an empty string; every
        // other result gives null.
        return await SeldaRia.UI.Dialogs.ShowAsync(dlg) == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary ? box.Password : null;
    }

    /// <summary>
    /// Picks one layout by which property is set, checking Certificate first, then Request,
    /// otherwise showing key info; all of it sits in a left-aligned scrolling column capped at 900
    /// px.
    /// </summary>
    private Microsoft.UI.Xaml.UIElement Detail(CertObject o)
    {
        var col = SeldaRia.UI.Ui.VStack(12, Array.Empty<Microsoft.UI.Xaml.UIElement>());
        col.Padding = new Microsoft.UI.Xaml.Thickness(20);
        col.MaxWidth = 900;
        col.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        col.Children.Add(Hero(o));

        if (o.Certificate is { } cert)
        {
            // Subject / issuer side by side
            var pair = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
            pair.ColumnDefinitions.Add(new() { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            pair.ColumnDefinitions.Add(new() { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            // Rdns turns a distinguished name into name/value rows.
            var subj = VUi.Section("Subject", "\uE77B", VUi.InfoList(CertParser.Rdns(cert.SubjectName).Select(r => (r.Name, r.Value)).ToArray()));
            var issu = VUi.Section("Issuer", "\uEA18", VUi.InfoList(CertParser.Rdns(cert.IssuerName).Select(r => (r.Name, r.Value)).ToArray()));
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(issu, 1);
            pair.Children.Add(subj);
            pair.Children.Add(issu);
            col.Children.Add(pair);
            var alts = CertParser.AltNames(cert);
            // Alternative names are capped at 200 lines; with 250, for example, 200 are listed and
            // then "… 50 more". Rows with no value are passed as null.
            col.Children.Add(VUi.Section("Details", "\uE8FD", VUi.InfoList(
                ("Valid from", cert.NotBefore.ToString("f")),
                ("Valid until", cert.NotAfter.ToString("f")),
                ("Serial", cert.SerialNumber),
                ("Version", "V" + cert.Version.ToString()),
                ("Signature", cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value),
                ("Public key", CertParser.KeyInfo(cert)),
                ("Alt. names", alts.Count > 0 ? string.Join("\n", alts.Take(200)) + (alts.Count > 200 ? $"\n… {alts.Count - 200} more" : "") : null),
                ("Private key", cert.HasPrivateKey ? "Included" : null),
                ("SHA-256", CertParser.Fingerprint(o.Der, HashAlgorithmName.SHA256)),
                ("SHA-1", CertParser.Fingerprint(o.Der, HashAlgorithmName.SHA1)))));
            // Each extension gets a row, marked "(critical)" when flagged, and the section is
            // added only if there is at least one.
            var exts = SeldaRia.UI.Ui.VStack(4, Array.Empty<Microsoft.UI.Xaml.UIElement>());
            foreach (var ext in cert.Extensions)
                exts.Children.Add(VUi.InfoRow(CertParser.ExtensionName(ext) + (ext.Critical ? " (critical)" : ""), CertParser.ExtensionValue(ext), true, 170));
            if (exts.Children.Count > 0) col.Children.Add(VUi.Section("Extensions", "\uE713", exts));
            // The chain always comes last; any failure while building it is shown inside the
            // section itself.
            col.Children.Add(VUi.Section("Chain", "\uE71B", Chain(cert)));
        }
        else if (o.Request is { } req)
        {
            col.Children.Add(VUi.Section("Subject", "\uE77B", VUi.InfoList(CertParser.Rdns(req.SubjectName).Select(r => (r.Name, r.Value)).ToArray())));
            var exts = SeldaRia.UI.Ui.VStack(4, Array.Empty<Microsoft.UI.Xaml.UIElement>());
            // For a request, KeyInfo takes the whole object, not a certificate.
            exts.Children.Add(VUi.InfoRow("Public key", CertParser.KeyInfo(o), false, 96));
            foreach (var ext in req.CertificateExtensions)
                exts.Children.Add(VUi.InfoRow(CertParser.ExtensionName(ext), CertParser.ExtensionValue(ext), true, 170));
            exts.Children.Add(VUi.InfoRow("SHA-256", CertParser.Fingerprint(o.Der, HashAlgorithmName.SHA256), true, 96));
            col.Children.Add(VUi.Section("Request", "\uE8FD", exts));
        }
        else
        {
            col.Children.Add(VUi.Section(o.Kind, "\uE72E", VUi.InfoList(
                ("Type", CertParser.KeyInfo(o)),
                ("Size", $"{o.Der.Length:N0} bytes (DER)"),
                ("SHA-256", CertParser.Fingerprint(o.Der, HashAlgorithmName.SHA256)))));
            // The warning applies only to the exact Kind "Private key".
            if (o.Kind == "Private key")
                col.Children.Add(VUi.Banner("\uE7BA", SeldaRia.UI.Ui.Text("This is a private key. Anyone with this file can use it; share it carefully.", 12.5, null, null, true)));
        }
        return VUi.Scroll(col);
    }

    /// <summary>
    /// The chip compares the local clock with the validity window. TimeSpan.Days truncates, so 10.7
    /// days left shows "10 days left" and expiry 12 hours ago shows "Expired 0 days ago".
    /// </summary>
    private static Microsoft.UI.Xaml.UIElement Hero(CertObject o)
    {
        // Icon + subject + state
        var now = DateTime.Now;
        string state; Microsoft.UI.Xaml.Media.Brush tone;
        if (o.Certificate is { } c)
        {
            if (now < c.NotBefore) { state = "Not valid yet"; tone = SeldaRia.UI.Theme.Star; }
            else if (now > c.NotAfter) { state = $"Expired {(now - c.NotAfter).Days:N0} days ago"; tone = SeldaRia.UI.Theme.Danger; }
            else { state = $"Valid · {(c.NotAfter - now).Days:N0} days left"; tone = SeldaRia.UI.Theme.Good; }
        }
        else { state = o.Kind; tone = SeldaRia.UI.Theme.Muted; }
        var icon = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 54, Height = 54, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            Background = SeldaRia.UI.Theme.Gradient(SeldaRia.UI.Theme.Hex(0xF0ABFC, 0.8), SeldaRia.UI.Theme.Hex(0x3B0764, 0.8)),
            Child = SeldaRia.UI.Ui.With(SeldaRia.UI.Ui.Icon(o.Kind == "Certificate" ? "\uEB95" : "\uE72E", 24, SeldaRia.UI.Theme.White),
                i => { i.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center; i.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center; })
        };
        // The issuer is shown by common name, or by its full string if there is none;
        // "(self-signed)" depends on an exact string match between Subject and Issuer.
        var text = SeldaRia.UI.Ui.VStack(4,
            new Microsoft.UI.Xaml.Controls.TextBlock { Text = o.Title, FontSize = 20, FontWeight = SeldaRia.UI.Ui.SemiBold, Foreground = SeldaRia.UI.Theme.Text, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, IsTextSelectionEnabled = true },
            SeldaRia.UI.Ui.Text(o.Certificate != null ? "Issued by " + (CertParser.CommonName(o.Certificate.IssuerName) ?? o.Certificate.Issuer) + (o.Certificate.Subject == o.Certificate.Issuer ? " (self-signed)" : "") : "", 12.5, null, SeldaRia.UI.Theme.Muted, true),
            VUi.Chip(state, tone));
        return SeldaRia.UI.Ui.HStack(14, icon, text);
    }

    /// <summary>
    /// Revocation checks are off and time validity is ignored, so expired certificates still form a
    /// chain. Elements are listed from the leaf up, each indented 16 px more than the last, and the
    /// final one gets the issuer glyph.
    /// </summary>
    private Microsoft.UI.Xaml.UIElement Chain(X509Certificate2 cert)
    {
        var col = SeldaRia.UI.Ui.VStack(6, Array.Empty<Microsoft.UI.Xaml.UIElement>());
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            // Adds every other certificate from the file, skipping this same instance, so
            // intermediates bundled together can complete the chain.
            foreach (var extra in _objects.Where(x => x.Certificate != null && x.Certificate != cert))
                chain.ChainPolicy.ExtraStore.Add(extra.Certificate!);
            // Build's result alone decides the "Trusted" wording; the elements are listed whether
            // or not it succeeds.
            bool trusted = chain.Build(cert);
            for (int i = 0; i < chain.ChainElements.Count; i++)
            {
                var el = chain.ChainElements[i];
                var name = CertParser.CommonName(el.Certificate.SubjectName) ?? el.Certificate.Subject;
                col.Children.Add(SeldaRia.UI.Ui.HStack(8,
                    SeldaRia.UI.Ui.With(SeldaRia.UI.Ui.Icon(i == chain.ChainElements.Count - 1 ? "\uEA18" : "\uEB95", 12, SeldaRia.UI.Theme.Accent),
                        x => { x.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center; x.Margin = new Microsoft.UI.Xaml.Thickness(i * 16, 0, 0, 0); }),
                    SeldaRia.UI.Ui.Text(name, 12.5, null, null, false)));
            }
            // Status messages are trimmed and de-duplicated before being joined with spaces; with
            // no messages a generic "Not trusted" line is shown.
            var errors = chain.ChainStatus.Where(x => x.Status != X509ChainStatusFlags.NoError).Select(x => x.StatusInformation.Trim()).Distinct().ToList();
            col.Children.Add(SeldaRia.UI.Ui.Text(trusted ? "Trusted by this PC." : (errors.Count > 0 ? string.Join(" ", errors) : "Not trusted by this PC."), 12, null, trusted ? SeldaRia.UI.Theme.Good : SeldaRia.UI.Theme.Muted, true));
        }
        catch (Exception ex)
        {
            // Any exception while building the chain turns into a muted line instead of failing
            // the whole view.
            col.Children.Add(SeldaRia.UI.Ui.Text("Couldn't build the chain: " + ex.Message, 12, null, SeldaRia.UI.Theme.Muted, true));
        }
        return col;
    }
}

/// <summary>One certificate, key or request found in a file.</summary>
public sealed class CertObject
{
    /// <summary>
    /// The view code compares it with the exact strings "Certificate" and "Private key".
    /// </summary>
    public required string Kind { get; init; }
    /// <summary>
    /// Used for the fingerprints and the byte count shown.
    /// </summary>
    public required byte[] Der { get; init; }
    public X509Certificate2? Certificate { get; init; }
    public System.Security.Cryptography.X509Certificates.CertificateRequest? Request { get; init; }
    public string Label { get; init; } = "";
    /// <summary>
    /// Falls back from the common name to the full subject for certificates, to "Certificate
    /// request" for requests, and otherwise to Kind.
    /// </summary>
    public string Title => Certificate != null ? (CertParser.CommonName(Certificate.SubjectName) ?? Certificate.Subject) :
        Request != null ? (CertParser.CommonName(Request.SubjectName) ?? "Certificate request") : Kind;
}

/// <summary>
/// BuildAsync catches this to ask for a password and then parses again.
/// </summary>
public sealed class CertPasswordException : Exception { public CertPasswordException() : base("This file is protected with a password.") { } }
