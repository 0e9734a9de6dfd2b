/*
 * Shows an archive's contents as a folder grid with a details side panel, and extracts entries
 * either for nested preview or into a folder the user picks. Loading starts on the first Loaded
 * event: LoadAsync sniffs the format and opens an ArchiveReader, downloading first when needed and
 * prompting for a password when the format asks for one. Build then turns the flat entry list into
 * per-folder child rows with summed sizes. GoTo and Refresh decide what the grid shows, switching
 * to a whole-archive path search when a query is present. Preview and export both extract through
 * ExtractToScratchAsync, which caches one task per entry path and runs decompression one entry at
 * a time.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SeldaRia.Core.Media;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace SeldaRia.Viewer;

/// <summary>
/// Browse inside a ZIP, TAR or 7-Zip file without unpacking it: go into
/// folders, see sizes and packed sizes, search the listing, extract some or all.
/// </summary>
public sealed class ArchivePane : PaneBase
{
    /// <summary>
    /// Column order matches the sort indices in Refresh and the cases in Cell (0 name through 5
    /// method), so reordering one means reordering the others.
    /// </summary>
    private static readonly string[] Columns = ["Name", "Size", "Packed", "Ratio", "Modified", "Method"];

    /// <summary>
    /// Null until LoadAsync succeeds, and UpdateStatus, ShowInfo and ExtractAsync return early
    /// while it is null; ExtractCoreAsync may swap in a reader reopened with a new password.
    /// </summary>
    private ArchiveReader? _reader;
    /// <summary>
    /// The last password accepted from the prompt, reused by every later Open call, including the
    /// reopen after a password failure during extraction.
    /// </summary>
    private string? _password;
    // folder path → children (used when not searching)
    private readonly Dictionary<string, List<ArchiveRow>> _children = [];
    /// <summary>
    /// Every listing entry keyed by full path; search runs over its values, and Build uses it to
    /// give a folder row its own directory entry's time and entry.
    /// </summary>
    private readonly Dictionary<string, ArchiveEntryInfo> _byPath = new(StringComparer.Ordinal);
    // Extracted entries by path: spooled to disk once so clicking several entries
    // doesn't decompress the archive again each time.
    private readonly Dictionary<string, Task<string>> _extracted = new(StringComparer.Ordinal);
    /// <summary>
    /// One slot, so only one extraction runs against the reader at a time; the task cache
    /// deduplicates requests and this gate orders the distinct ones.
    /// </summary>
    private readonly SemaphoreSlim _extractGate = new(1, 1);

    /// <summary>
    /// Current folder path with '/' separators and no trailing slash, as ParentOf expects; "" is
    /// the archive root.
    /// </summary>
    private string _folder = "";
    /// <summary>
    /// Rows in display order; grid events pass row indices into this list, which is why each
    /// handler checks r against its count.
    /// </summary>
    private List<ArchiveRow> _rows = [];
    /// <summary>
    /// Column index and direction, starting with the name column ascending.
    /// </summary>
    private (int col, bool asc) _sort = (0, true);

    private readonly DataGrid _grid = new();
    private readonly StatusBar _status = new();
    private readonly StackPanel _crumbs = Ui.HStack();
    private readonly FindBar _find = new("Search in archive", results: false);
    private readonly ContentControl _bodyHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly ContentControl _infoHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly ProgressPanel _progress = new("Reading archive");
    /// <summary>
    /// Keeps a repeated Loaded event from opening the archive a second time.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Per-item scratch directory, set at the start of LoadAsync; extracted entries land under its
    /// "entries" subfolder.
    /// </summary>
    private string _scratch = "";

    public ArchivePane(ViewerContext ctx) : base(ctx)
    {
        // Re-filters on every query change without leaving the current folder.
        _find.QueryChanged += _ => Refresh();
        _grid.RowDoubleClicked += r => { if (r < _rows.Count) Open(_rows[r]); };
        _grid.CellSelected += (r, _) => ShowInfo(r < _rows.Count ? _rows[r] : null);
        _grid.SortRequested += (c, asc) => { _sort = (c, asc); Refresh(); };
        // Only folder names in the first column get the accent colour; null leaves every other
        // cell at the default.
        _grid.CellForeground = (r, c) => c == 0 && r < _rows.Count && _rows[r].IsDirectory ? Theme.Accent : null;
        _grid.KeyDown += (_, e) =>
        {
            // At the root _folder is empty, so Backspace is left unhandled there.
            if (e.Key == VirtualKey.Back && _folder.Length > 0)
            {
                GoTo(ParentOf(_folder));
                e.Handled = true;
            }
        };

        var bar = new ViewerToolbar()
            .Add(_crumbs)
            .AddRight(_find);
        // The button exists only when export is allowed, and ExtractAsync checks the same flag
        // again.
        if (Ctx.AllowsExport)
            bar.AddRight(Ui.AccentButton("Extract All…", "\uE896", onClick: (_, _) => _ = ExtractAsync(null)));

        // The body takes the remaining width and the info panel sizes to its content.
        var right = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        right.Children.Add(_bodyHost);
        Grid.SetColumn(_infoHost, 1);
        right.Children.Add(_infoHost);

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        root.Children.Add(bar);
        Grid.SetRow(right, 1);
        root.Children.Add(right);
        Grid.SetRow(_status, 2);
        root.Children.Add(_status);
        // The progress panel stays up until LoadAsync swaps in the grid or a message.
        _bodyHost.Content = _progress;
        Content = root;

        Loaded += (_, _) =>
        {
            if (_started) return;
            _started = true;
            _ = LoadAsync();
        };
    }

    /// <summary>
    /// Chooses one of three paths by format: cab is refused with a hex fallback, whole-file
    /// compressed streams are downloaded and decompressed in one pass, and everything else goes
    /// through OpenWithPasswordAsync. Cancellation returns quietly, and any other failure shows a
    /// retry message.
    /// </summary>
    private async Task LoadAsync()
    {
        _scratch = Ctx.Session.Scratch(Doc.Item.Id, "archive");
        var format = ArchiveReader.Sniff(Doc.Head.AsSpan(), Doc.Item.Name);
        try
        {
            if (format == "cab")
            {
                _bodyHost.Content = VUi.Message("\uF012", "Cabinet files can't be listed here", "SeldaRia reads ZIP, 7-Zip, RAR, TAR and gz / bz2 / xz / zst files.", ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
                return;
            }

            // A whole-file compressed stream: download it, then read once.
            if (format is "gz" or "bz2" or "xz" or "zst" or "lz" or "lzma")
            {
                var local = await DownloadAsync();
                _progress.Title = "Decompressing";
                _progress.Set(0, 0);
                // Runs off the UI thread with the context's token; this path never prompts for a
                // password.
                _reader = await Task.Run(() => ArchiveReader.OpenCompressed(local, format, Doc.Item.Name, _scratch), Ctx.Token);
            }
            else
            {
                Stream stream;
                // Only zip and 7z are read straight from the source stream; the other formats are
                // read from the downloaded local file.
                if (format is "zip" or "7z")
                {
                    // Opens over demand: per-entry reads.
                    stream = await Doc.Source.OpenStreamAsync(Ctx.Token);
                }
                else
                {
                    // The buffer is 64 << 10 = 65,536 bytes.
                    stream = new FileStream(await DownloadAsync(), FileMode.Open, FileAccess.Read, FileShare.Read, 64 << 10);
                }
                _reader = await OpenWithPasswordAsync(stream, format);
                if (_reader is null) return;               // user cancelled the password prompt
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            Log.Warn("viewer", $"archive {Doc.Item.Name}: {ex}");
            // Try Again puts the progress panel back and runs LoadAsync from the start, including
            // the format sniff.
            _bodyHost.Content = VUi.Message("\uF012", "Couldn't read this archive", ex.Message,
                ("Try Again", () => { _bodyHost.Content = _progress; _ = LoadAsync(); }),
                ("View as Hex", () => Ctx.SetMode(ViewerMode.Hex)));
            return;
        }

        // _reader is non-null here, because each branch above either assigns it or returns.
        Build(_reader.Listing.Entries);
        Log.Info("viewer", $"archive: {_reader.Listing.Format} {_reader.Listing.Entries.Count} entries");
        _bodyHost.Content = _grid;
        // Build may already have moved _folder into a single top-level folder, so GoTo uses that
        // value rather than the root.
        GoTo(_folder);
        ShowInfo(null);
        _grid.FocusGrid();
    }

    private async Task<string> DownloadAsync()
    {
        // Progress events are forwarded to the panel on the UI thread; the handler is detached in
        // finally, so later downloads don't drive this panel.
        void Progress(long done, long total) => Ctx.Ui(() => _progress.Set(done, total));
        Doc.Source.Progress += Progress;
        try { return await Doc.LocalFileAsync(Ctx.Token); }
        finally { Doc.Source.Progress -= Progress; }
    }

    /// <summary>
    /// Opens <paramref name="stream"/>, prompting for a password while the
    /// format needs one. The stream is disposed if the prompt is cancelled.
    /// </summary>
    private async Task<ArchiveReader?> OpenWithPasswordAsync(Stream stream, string format)
    {
        // Repeats until Open succeeds, a non-password exception propagates to LoadAsync, or the
        // prompt is declined.
        while (true)
        {
            try
            {
                return await Task.Run(() => ArchiveReader.Open(stream, format, _password), Ctx.Token);
            }
            catch (ArchivePasswordException)
            {
                if (!await AskPasswordAsync())
                {
                    stream.Dispose();
                    _bodyHost.Content = VUi.Message("\uE72E", "This archive is protected with a password", null, ("Enter Password", () => { _bodyHost.Content = _progress; _ = LoadAsync(); }));
                    return null;
                }
                // Rewinds so the next attempt reads the archive from the start with the new
                // password.
                stream.Position = 0;
            }
        }
    }

    private async Task<bool> AskPasswordAsync()
    {
        // Without a XamlRoot no dialog can be shown, so this counts as declining.
        if (XamlRoot is null) return false;
        var box = new PasswordBox { PlaceholderText = "Password", MinWidth = 320 };
        var dialog = Dialogs.Create(XamlRoot, "Password needed",
            Ui.VStack(10, Ui.Footnote("Enter the archive's password to open it."), box),
            "Open", "Cancel");
        box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        // True only when Open was pressed with a non-empty password, which is then stored in
        // _password; Cancel or an empty box leaves _password unchanged.
        return await Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary && box.Password.Length > 0
            && (_password = box.Password).Length > 0;
    }

    // ------------------------------------------------------------ tree

    private static string ParentOf(string path)
    {
        // For example "a/b/c.txt" gives "a/b" and "a" gives "", the root.
        var i = path.LastIndexOf('/');
        return i < 0 ? "" : path[..i];
    }

    /// <summary>
    /// Adds each entry's sizes to every folder above it up to the root, and creates folders that
    /// have no entry of their own from their contents' paths. Example: "a/x.txt" (10 bytes) and
    /// "a/b/y.txt" (5 bytes) give size["a/b"] = 5 with 1 item, size["a"] = 15 with 1 item and
    /// size[""] = 15; counts["a"] = 1 subfolder, so row a shows 15 bytes and 2 items, and the root
    /// view opens inside a.
    /// </summary>
    private void Build(List<ArchiveEntryInfo> entries)
    {
        // Folder sizes are the sum of everything under them (uncompressed and packed).
        var size = new Dictionary<string, (long uncompressed, long packed, int items)>(StringComparer.Ordinal);
        var folders = new HashSet<string>(StringComparer.Ordinal);
        _children.Clear();
        _byPath.Clear();

        foreach (var e in entries)
        {
            _byPath[e.Path] = e;
            // Walk up the tree, creating folders that don't have their own entry.
            var parent = e.ParentPath;
            // Holds the path one level below parent; it equals e.Path only on the first step, when
            // the entry is a direct child of parent.
            var itemParent = e.Path;          // child of this folder
            while (true)
            {
                // Like the folder above it: a directory entry doesn't count itself.
                if (!e.IsDirectory || itemParent != e.Path)
                {
                    var s = size.GetValueOrDefault(parent);
                    s.uncompressed += e.IsDirectory ? 0 : e.Size;
                    s.packed += e.IsDirectory ? 0 : e.Packed;
                    s.items += itemParent == e.Path ? 1 : 0;
                    size[parent] = s;
                }

                // The root is summed but never added to folders, so it gets no row of its own.
                if (parent.Length == 0) break;
                folders.Add(parent);
                itemParent = parent;
                parent = ParentOf(parent);
            }

            // Directory entries get rows only in the folders loop, so a folder that has both an
            // explicit entry and files under it produces one row, not two.
            if (e.IsDirectory)
            {
                folders.Add(e.Path);
                continue;
            }
            if (!_children.TryGetValue(e.ParentPath, out var list)) _children[e.ParentPath] = list = [];
            list.Add(new ArchiveRow(e.Name, e.Path, false, e.Size, e.Packed, e.Modified, 0, e));
        }

        // Subfolders per folder, added to the item counts of the folder rows below.
        var counts = folders.GroupBy(ParentOf).ToDictionary(g => g.Key, g => g.Count());

        foreach (var folder in folders)
        {
            var parent = ParentOf(folder);
            var s = size.GetValueOrDefault(folder);
            if (!_children.TryGetValue(parent, out var list)) _children[parent] = list = [];
            var name = folder[(folder.LastIndexOf('/') + 1)..];
            // Modified and Entry come from the folder's own directory entry when the listing has
            // one, and are null otherwise.
            list.Add(new ArchiveRow(name, folder, true, s.uncompressed, s.packed, _byPath.GetValueOrDefault(folder)?.Modified, s.items + counts.GetValueOrDefault(folder), _byPath.GetValueOrDefault(folder)));
        }

        // Collapse a single top-level folder directly: most archives wrap
        // everything in one directory.
        if (_children.TryGetValue("", out var root) && root.Count == 1 && root[0].IsDirectory)
            _folder = root[0].Path;
    }

    /// <summary>
    /// Clears the query before rebuilding, so Refresh shows this folder's children and not the old
    /// search results.
    /// </summary>
    private void GoTo(string folder)
    {
        _folder = folder;
        _find.Query = "";
        BuildCrumbs();
        Refresh();
    }

    private void BuildCrumbs()
    {
        _crumbs.Children.Clear();
        // RemoveEmptyEntries makes the root "" produce no parts, so only the root crumb appears.
        var parts = _folder.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The root crumb is labelled with the archive's file name and targets "".
        Crumb(Doc.Item.Name, "", parts.Length == 0);
        var path = "";
        for (var i = 0; i < parts.Length; i++)
        {
            // Builds the path cumulatively: for "a/b" the crumbs target "a" and then "a/b".
            path = path.Length == 0 ? parts[i] : path + "/" + parts[i];
            Crumb(parts[i], path, i == parts.Length - 1);
        }

        void Crumb(string label, string target, bool last)
        {
            var button = new Button
            {
                Content = Ui.Text(label, 12.5, last ? Ui.SemiBold : Ui.Regular, last ? Theme.Text : Theme.Muted, wrap: true),
                Background = Theme.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 4, 6, 5),
            };
            button.Resources["ButtonBackgroundPointerOver"] = Theme.Hover;
            button.Click += (_, _) => GoTo(target);
            _crumbs.Children.Add(button);
            // A separator icon follows every crumb except the last.
            if (!last) _crumbs.Children.Add(Ui.With(Ui.Icon("\uE76C", 9, Theme.Muted), i => { i.VerticalAlignment = VerticalAlignment.Center; }));
        }
    }

    // ------------------------------------------------------------ list

    private void Refresh()
    {
        // With a query, matches paths of files and folders across the whole archive, ignoring
        // case, keeps at most 5000 and shows full paths as names with no item counts; without one,
        // it shows a copy of the current folder's children.
        string q = _find.Query.Trim();
        var rows = q.Length > 0
            ? _byPath.Values.Where(e => e.Path.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(5000).Select(e => new ArchiveRow(e.Path, e.Path, e.IsDirectory, e.Size, e.Packed, e.Modified, 0, e)).ToList()
            : _children.GetValueOrDefault(_folder)?.ToList() ?? [];
        if (q.Length > 0) _find.SetStatus($"{rows.Count:N0} found");
        else _find.SetStatus(null);

        // Sorts ascending first; descending is done by reversing afterwards.
        IEnumerable<ArchiveRow> ordered = _sort.col switch
        {
            1 => rows.OrderBy(r => r.Size),
            2 => rows.OrderBy(r => r.Packed),
            3 => rows.OrderBy(r => r.Ratio ?? -1),
            4 => rows.OrderBy(r => r.Modified ?? DateTime.MinValue),
            5 => rows.OrderBy(r => r.Entry?.Method ?? ""),
            _ => rows.OrderBy(r => r.Name, StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering)),
        };
        if (!_sort.asc) ordered = ordered.Reverse();
        // OrderBy is stable, so this last pass puts folders before files while keeping the chosen
        // order inside each group, in both directions.
        _rows = ordered.OrderBy(r => r.IsDirectory ? 0 : 1).ToList();
        // The cell callback captures this list, not the field, so a later Refresh that replaces
        // _rows can't change what an existing callback reads.
        var snapshot = _rows;
        _grid.SetData(Columns, snapshot.Count, (r, c) => Cell(snapshot[r], c), widths: [360, 90, 90, 70, 150, 90]);
        _grid.SetSortIndicator(_sort.col, _sort.asc);
        UpdateStatus();
    }

    /// <summary>
    /// Folder sizes are the sums from Build; a ratio of 0.42 renders as "42%".
    /// </summary>
    private static string Cell(ArchiveRow r, int c) => c switch
    {
        0 => r.IsDirectory ? r.Name + "/" : r.Name,
        1 => r.IsDirectory ? $"{Format.Size(r.Size)} · {r.Items:N0} items" : Format.Size(r.Size),
        2 => r.Packed > 0 ? Format.Size(r.Packed) : "",
        3 => r.Ratio is { } ratio ? $"{ratio * 100:0}%" : "",
        4 => r.Modified is { } m ? m.ToString("g") : "",
        5 => r.Entry?.Method ?? "",
        _ => "",
    };

    /// <summary>
    /// Totals come from the whole listing, not the current folder. The folder count is the number
    /// of paths that have children, minus one for the root key. The saving is 1 −
    /// packed/uncompressed, so 300 packed of 1000 shows "70% saved"; it is left out when either
    /// total is zero.
    /// </summary>
    private void UpdateStatus()
    {
        if (_reader is null) return;
        var files = _reader.Listing.Entries.Where(e => !e.IsDirectory).ToList();
        var packedTotal = files.Sum(e => e.Packed);
        var uncompressedTotal = files.Sum(e => e.Size);
        _status.Set(
            new[] { _reader.Listing.Format, $"{files.Count:N0} files", $"{Math.Max(0, _children.Count - 1):N0} folders", Format.Size(uncompressedTotal) + " uncompressed" },
            new[] { packedTotal > 0 && uncompressedTotal > 0 ? $"{(1 - (double)packedTotal / uncompressedTotal) * 100:0}% saved" : null, Format.Size(Doc.Size) });
    }

    /// <summary>
    /// Rebuilds the side panel on every selection: facts for the whole archive, plus details and
    /// actions for the selected row when there is one.
    /// </summary>
    private void ShowInfo(ArchiveRow? row)
    {
        if (_reader is null) return;
        var stack = Ui.VStack(10);
        stack.Padding = new Thickness(12);
        var listing = _reader.Listing;
        var files = listing.Entries.Where(e => !e.IsDirectory).ToList();
        stack.Children.Add(VUi.Section("Archive", "\uF012", VUi.InfoList([
            ("Format", listing.Format + (listing.IsSolid ? " (solid)" : "")),
            ("Files", files.Count.ToString("N0")),
            ("Uncompressed", Format.Size(files.Sum(e => e.Size))),
            ("Compressed", Format.Size(Doc.Size)),
            ("Encrypted", files.Any(e => e.IsEncrypted) ? "Some files" : null),
        ])));
        if (row is not null)
        {
            var body = VUi.InfoList([
                ("Name", row.Name),
                ("Path", row.Path),
                ("Kind", row.IsDirectory ? $"Folder · {row.Items:N0} items" : ViewerKinds.Title(ViewerKinds.For(row.Name))),
                ("Size", $"{Format.Size(row.Size)} ({row.Size:N0} bytes)"),
                ("Packed", row.Packed > 0 ? Format.Size(row.Packed) : null),
                ("Saved", row.Ratio is { } r ? $"{r * 100:0.#}%" : null),
                ("Modified", row.Modified?.ToString("f")),
                ("Method", row.Entry?.Method),
                ("CRC-32", row.Entry is { Crc: > 0 } e ? e.Crc.ToString("X8") : null),
            ]);
            var actions = Ui.HStack(8);
            actions.Children.Add(Ui.AccentButton(row.IsDirectory ? "Open Folder" : "Preview", onClick: (_, _) => Open(row)));
            if (Ctx.AllowsExport) actions.Children.Add(Ui.GhostButton("Extract…", onClick: (_, _) => _ = ExtractAsync(row)));
            actions.Children.Add(Ui.GhostButton("Copy Path", onClick: (_, _) => { Shell.CopyText(row.Path); Ctx.Toast("Copied the path"); }));
            body.Children.Add(Ui.With(actions, b => b.Margin = new Thickness(0, 6, 0, 0)));
            stack.Children.Add(VUi.Section(row.IsDirectory ? "Folder" : "File", row.IsDirectory ? "\uE8B7" : "\uE7C3", body));
        }
        else
        {
            stack.Children.Add(Ui.Caption("Double-click a file to preview it. Backspace goes up a folder."));
        }
        _infoHost.Content = VUi.SidePanel(VUi.Scroll(stack), width: 290);
    }

    /// <summary>
    /// Folders navigate; a file opens in a nested viewer with every file row now listed as its
    /// siblings. Each sibling is a lazy item, so only the ones actually opened are extracted.
    /// </summary>
    private void Open(ArchiveRow row)
    {
        if (row.IsDirectory)
        {
            GoTo(row.Path);
            return;
        }
        if (row.Entry is null) return;
        // Extract lazily: the folder's other files are in the navigator
        // ring even before they're extracted — opening one unpacks it on demand
        // and the ones you never open are never written out.
        var siblings = _rows.Where(r => !r.IsDirectory && r.Entry is not null).Select(r => ItemFor(r.Entry!)).ToList();
        // Builds a standalone item when the row isn't among the listed siblings.
        var picked = siblings.FirstOrDefault(i => i.Id == ItemId(row.Entry)) ?? ItemFor(row.Entry);
        Log.Info("viewer", "archive: preview " + row.Entry.Path);
        Ctx.OpenNested(picked, siblings);
    }

    /// <summary>
    /// IDs join the archive's item ID and the entry path with "#"; Open matches the picked row by
    /// this.
    /// </summary>
    private string ItemId(ArchiveEntryInfo e) => Doc.Item.Id + "#" + e.Path;

    /// <summary>A <see cref="ViewerItem"/> for entry preview, extracted on first use. Size comes from the archive listing.</summary>
    private ViewerItem ItemFor(ArchiveEntryInfo entry) =>
        new(ItemId(entry), entry.Name, null, entry.Size,
            async ct => new Uri(await ExtractToScratchAsync(entry, ct)).AbsoluteUri);

    /// <summary>
    /// Spools one entry out of the archive to a scratch file and returns its
    /// path (a single-file stream is handed back as-is). Extractions are cached
    /// and serialised: archivers are single-threaded and decompressing it is
    /// the expensive part, so ten entries cost ten passes, not ten per click.
    /// </summary>
    private Task<string> ExtractToScratchAsync(ArchiveEntryInfo entry, CancellationToken ct)
    {
        // When the reader holds a single decompressed file, that path is returned for any entry
        // without extracting.
        if (_reader?.SingleFile is { } single) return Task.FromResult(single);
        // The lock makes check-and-insert atomic, so concurrent requests for one path share a
        // single task.
        lock (_extracted)
        {
            // A faulted or cancelled task is replaced by a fresh attempt; running and completed
            // tasks are reused.
            if (_extracted.TryGetValue(entry.Path, out var running) && !running.IsFaulted && !running.IsCanceled)
                return running;
            var task = ExtractCoreAsync(entry);
            _extracted[entry.Path] = task;
            return task;
        }
    }

    private async Task<string> ExtractCoreAsync(ArchiveEntryInfo entry)
    {
        // The destination mirrors the entry path, via SafeRelative, under scratch/entries.
        var dest = Path.Combine(_scratch, "entries", ArchiveReader.SafeRelative(entry.Path));
        // A file left by an earlier extraction with the expected length is reused without taking
        // the gate.
        if (File.Exists(dest) && new FileInfo(dest).Length == entry.Size) return dest;
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // The gate is held across retries and password prompts, so other extractions wait until
        // this one finishes or fails.
        await _extractGate.WaitAsync();
        try
        {
            while (true)
            {
                try
                {
                    // Write under a .part name and rename when it completes, so a
                    // cancelled preview never leaves a half-written entry behind.
                    await Task.Run(() =>
                    {
                        using (var output = File.Create(dest + ".part"))
                            _reader!.Extract(entry, output);
                    });
                    // The rename runs only after Extract returns, and overwrite replaces any stale
                    // copy at dest.
                    File.Move(dest + ".part", dest, overwrite: true);
                    return dest;
                }
                catch (ArchivePasswordException)
                {
                }

                // Password-protected: ask on the UI thread, reopen the archive
                // with the new password and try again.
                var tcs = new TaskCompletionSource<bool>();
                // Runs on the UI thread through Ctx.Ui and hands the dialog's answer back through
                // tcs, so this worker can await it.
                async void Ask() => tcs.TrySetResult(await AskPasswordAsync());
                Ctx.Ui(Ask);
                // Declining faults this task, so the cache tries again on the next request for the
                // entry.
                if (!await tcs.Task) throw new ViewerException("This file is protected with a password.");
                // Reopens the whole archive from the source with the new password; the loop then
                // retries the extract against the new reader.
                var format = ArchiveReader.Sniff(Doc.Head.AsSpan(), Doc.Item.Name);
                var stream = await Doc.Source.OpenStreamAsync(Ctx.Token);
                var fresh = await Task.Run(() => ArchiveReader.Open(stream, format, _password));
                var old = _reader;
                // The reader is swapped before the old one is disposed, so _reader is never left
                // pointing at a disposed reader.
                _reader = fresh;
                old?.Dispose();
                // The held entry is stale (it belongs to the reader we disposed);
                // re-resolve it so the extract matches.
                entry = fresh.Listing.Entries.FirstOrDefault(e => e.Path == entry.Path) ?? entry;
            }
        }
        finally { _extractGate.Release(); }
    }

    /// <summary>
    /// Picks a target folder, then chooses entries and a prefix to strip. Extract All puts every
    /// file into a subfolder named after the archive; a folder row exports every file under it with
    /// the folder itself as the top level; a file row exports just that file. Each failure is
    /// counted and logged, and the remaining entries still run.
    /// </summary>
    private async Task ExtractAsync(ArchiveRow? row)
    {
        if (!Ctx.AllowsExport || _reader is null || Ctx.Window is not { } window) return;
        var folder = await Pickers.FolderAsync(window);
        if (folder is null) return;

        List<ArchiveEntryInfo> entries;
        string prefix;
        if (row is null)
        {
            entries = _reader.Listing.Entries.Where(e => !e.IsDirectory).ToList();
            prefix = "";
            // Strips one known archive suffix, for example "photos.tar.gz" becomes "photos"; the
            // leftmost match wins, so ".tar.gz" is removed whole.
            folder = AppPaths.UniquePath(folder, Regex.Replace(Doc.Item.Name, @"\.(tar\.gz|tar\.xz|tar\.bz2|tgz|txz|zip|tar|gz|xz|bz2|7z|rar|jar|apk|cbz|cbr)$", "", RegexOptions.IgnoreCase));
        }
        else if (row.IsDirectory)
        {
            // Appending "/" keeps folder "docs" from matching entries under "docs2".
            entries = _reader.Listing.Entries.Where(e => !e.IsDirectory && e.Path.StartsWith(row.Path + "/")).ToList();
            // The prefix is the folder's parent, so exporting "a/b" writes "b/…" into the target.
            prefix = ParentOf(row.Path);
        }
        else
        {
            entries = row.Entry is null ? [] : [row.Entry];
            prefix = row.Entry?.ParentPath ?? "";
        }

        var failures = 0;
        Ctx.Toast($"Extracting {entries.Count:N0} files…");
        foreach (var entry in entries)
        {
            // Strips "prefix/": prefix "a" turns "a/b/c.txt" into "b/c.txt", and an empty prefix
            // keeps the full path.
            var relative = prefix.Length > 0 && entry.Path.StartsWith(prefix + "/") ? entry.Path[(prefix.Length + 1)..] : entry.Path;
            var dest = Path.Combine(folder, ArchiveReader.SafeRelative(relative));
            try
            {
                // Extracts through the spool (with password prompts and retry),
                // so entry extraction and export stay in one place.
                var src = await ExtractToScratchAsync(entry, Ctx.Token);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // An existing file is not overwritten; a unique name is chosen in the same
                // directory.
                if (File.Exists(dest)) dest = AppPaths.UniquePath(Path.GetDirectoryName(dest)!, Path.GetFileName(dest));
                await Task.Run(() => File.Copy(src, dest));
            }
            catch (Exception ex)
            {
                failures++;
                Log.Warn("viewer", $"extract {entry.Path}: {ex.Message}");
            }
        }
        Ctx.Toast(failures > 0 ? $"Extracted with {failures} errors" : $"Extracted {entries.Count:N0} {(entries.Count == 1 ? "file" : "files")}", failures > 0);
        // Shows the result only if at least one entry succeeded: the file itself for a one-file
        // row extract, and the folder otherwise.
        if (failures < entries.Count) Shell.ShowInExplorer(row is null || entries.Count != 1 ? folder : Path.Combine(folder, Path.GetFileName(entries[0].Path)));
    }

    public override bool Handle(ViewerCommand command)
    {
        switch (command)
        {
            case ViewerCommand.Find: _find.FocusBox(); return true;
            // Copies the selected row's path, and returns false when no valid row is selected.
            case ViewerCommand.Copy:
                if (_grid.Selected is { Row: var r } && r < _rows.Count) { Shell.CopyText(_rows[r].Path); return true; }
                return false;
        }
        return false;
    }

    /// <summary>
    /// Disposes the current reader, which may be one reopened during extraction.
    /// </summary>
    public override void Release() => _reader?.Dispose();
}
