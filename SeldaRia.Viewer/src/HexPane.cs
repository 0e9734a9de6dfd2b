/*
 * Shows a file as rows of offset, hex pairs and printable characters, reading bytes through
 * HexModel and binding only the rows VirtualRows asks for. The cursor, the optional anchor and the
 * last find match are the shared state: clicks, drags, keys, go-to and find all change them and
 * then call Changed, which rebinds the rows and updates the inspector and the status bar. Each row
 * is one TextBlock whose character columns come from HexCol and AsciiStart, so BindRow, Paint,
 * OffsetAt and the header must agree on that layout. Loading starts on the first Loaded event, and
 * only after it ends is the main grid shown and laid out.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Colors = Microsoft.UI.Colors;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Panel = Microsoft.UI.Xaml.Controls.Panel;

namespace SeldaRia.Viewer;

/// <summary>Binary / hex viewer — the fallback for unsupported formats. An offset column (8 digits, 12 for
/// files of 4 GiB and more), then 8, 16 or 32 bytes per row, then ASCII. Zero bytes are dimmed, bytes from 0x80
/// up are tinted, bytes that can't be read show as <c>··</c>. Click to place the cursor; shift-click or drag to
/// extend the selection. The inspector shows the bytes at the cursor as integers, floats, dates and text. Find
/// handles both hex bytes and UTF-8.</summary>
public sealed class HexPane : PaneBase
{
    private readonly HexModel _model;
    private readonly VirtualRows _rows;
    private readonly TextBlock _header;
    private readonly StatusBar _status;
    private readonly StackPanel _inspector;
    private readonly Border _inspectorPanel;
    private readonly ContentControl _bannerHost;

    private readonly FindBar _find = new() { Placeholder = "Find hex (89 50 4E 47) or text", Width = 300 };
    private readonly Segmented _findMode = new(new[] { "Text", "Hex" });
    private readonly Button _findToggle;
    private readonly StackPanel _findGroup;

    private readonly Grid _main;

    public HexPane(ViewerContext ctx) : base(ctx)
    {
        // Dispatch gives the model a way to run actions through ctx.Ui. The Changed handler uses
        // _rows, which is assigned a few lines below; this works because the handler only runs
        // after the constructor has finished.
        _model = new HexModel(Doc.Source) { Dispatch = a => ctx.Ui(a) };
        _model.Changed += () =>
        {
            _rows.Refresh();
            UpdateInspector();
        };
        _rows = new VirtualRows(RowHeight)
        {
            CreateRow = () => new TextBlock
            {
                FontFamily = VUi.Mono,
                FontSize = 12,
                Foreground = Theme.Text,
                Padding = new Thickness(Pad, 1, 0, 0),
                IsTextSelectionEnabled = false,
            },
            BindRow = BindRow,
        };
        // A plain press sets the anchor to the pressed offset, so the anchor equals the cursor and
        // Selection stays null until a drag or a shift-click moves the cursor away. A shift-press
        // keeps any existing anchor. A press also drops the find match.
        _rows.RowPressed += (row, x, _) =>
        {
            // OffsetAt returns null for the gap between the hex and ASCII columns and for negative
            // rows, so those presses are ignored.
            if (OffsetAt(row, x) is not { } offset) { return; }
            if (Keys.Shift) { _anchor ??= _cursor; } else { _anchor = offset; }
            _cursor = offset;
            _match = null;
            Changed();
        };
        // Dragging keeps the anchor that the press set and moves only the cursor. The find match
        // is left as it is here.
        _rows.RowDragged += (row, x, _) =>
        {
            if (OffsetAt(row, x) is not { } offset) { return; }
            _anchor ??= _cursor;
            _cursor = offset;
            Changed();
        };
        _header = new TextBlock
        {
            FontFamily = VUi.Mono,
            FontSize = 12,
            Foreground = Theme.Muted,
            Padding = new Thickness(Pad, 1, 0, 0), // matches the body's left inset
        };
        _status = new StatusBar();

        _inspector = Ui.VStack(12);
        _inspector.Padding = new Thickness(12);
        _inspectorPanel = new Border
        {
            Width = 320,
            Background = Theme.Surface,
            Child = new ScrollViewer { Content = _inspector },
            Visibility = Visibility.Collapsed,
        };
        _bannerHost = new ContentControl();

        // The pane itself takes no focus; keys are handled by the row list through PreviewKeyDown.
        IsTabStop = false;
        TabFocusNavigation = KeyboardNavigationMode.Local;
        _rows.PreviewKeyDown += OnKey;

        // Switching between Text and Hex clears any old status, such as a hex-syntax hint or a
        // result.
        _findMode.SelectionChanged += _ => _find.SetStatus(null);
        _find.Next += () => RunFind(backward: false);
        _find.Previous += () => RunFind(backward: true);

        _findToggle = VUi.Tool("\uE721", "Go to (Ctrl+G)", () => ShowFind(true));
        _findGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _findGroup.Children.Add(_find);
        _findGroup.Children.Add(_findMode);
        // Closing the find bar also cancels a search still in progress.
        _findGroup.Children.Add(VUi.Tool("\uE711", "Close (Esc)", () => { _searchCts?.Cancel(); ShowFind(false); }));
        _findGroup.Visibility = Visibility.Collapsed;

        var goTo = new TextBox { PlaceholderText = "Go to offset", Width = 140, FontFamily = VUi.Mono };
        goTo.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) { return; }
            e.Handled = true;
            // On a parse failure the toast lists the offset forms that ParseOffset is expected to
            // accept.
            if (_model.ParseOffset(goTo.Text) is { } offset) { GoTo(offset); _rows.Focus(FocusState.Programmatic); }
            else { Ctx.Toast("Use an offset like 0x1F00, 4096, 50% or -16", error: true); }
        };

        // Any stored value other than 8 or 32 falls back to 16. Segment indexes map 0 → 8, 1 → 16,
        // 2 → 32, both here and in the handler below.
        int perRow = (int)Settings.Shared.GetLong(BytesPerRowKey, 16);
        _bpr = perRow == 8 || perRow == 32 ? perRow : 16;
        var labels = new[] { "8", "16", "32" };
        var bpr = new Segmented(labels) { Selected = _bpr == 8 ? 0 : _bpr == 16 ? 1 : 2 };
        bpr.SelectionChanged += i =>
        {
            _bpr = i == 0 ? 8 : i == 2 ? 32 : 16;
            Settings.Shared.Set(BytesPerRowKey, _bpr);
            Relayout();
        };
        // Declared before assignment so that the click lambda can refer to its own button to mark
        // it active.
        Button? inspectorButton = null;
        inspectorButton = VUi.Tool("\uE946", "Inspector", () =>
        {
            bool next = _inspectorPanel.Visibility != Visibility.Visible;
            _inspectorPanel.Visibility = next ? Visibility.Visible : Visibility.Collapsed;
            VUi.SetActive(inspectorButton!, next);
            UpdateInspector();
        });

        var copy = VUi.Tool("\uE8C8", "Copy the selection (Ctrl+C)", () => _ = CopyAsync(hex: true));
        var copyText = VUi.Tool("\uE8C1", "Copy the selection as text", () => _ = CopyAsync(hex: false));
        var copyOffset = VUi.Tool("\uE8EC", "Copy the offset", () =>
        {
            SeldaRia.UI.Shell.CopyText("0x" + _cursor.ToString("X"));
            Ctx.Toast("Copied the offset");
        });

        var ribbon = new ViewerToolbar().Add(
            _findToggle, _findGroup, goTo, VUi.ToolbarDivider(),
            inspectorButton, bpr, VUi.ToolbarDivider(),
            copy, copyText, copyOffset);

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        Grid.SetRow(ribbon, 0);
        root.Children.Add(ribbon);
        Grid.SetRow(_bannerHost, 1);
        root.Children.Add(_bannerHost);
        Grid.SetRow(_status, 3);
        root.Children.Add(_status);

        // The progress panel holds the body row until loading ends; it is then swapped for _main,
        // or for an error message.
        var progress = new ProgressPanel("Reading…");
        Grid.SetRow(progress, 2);
        root.Children.Add(progress);

        _main = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        Grid.SetRow(_header, 0);
        Grid.SetRow(_rows, 1);
        Grid.SetColumn(_inspectorPanel, 1);
        Grid.SetRowSpan(_inspectorPanel, 2);
        _main.Children.Add(_header);
        _main.Children.Add(_rows);
        _main.Children.Add(_inspectorPanel);

        Content = root;

        // Loaded can fire again whenever the pane re-enters the visual tree, so _started lets the
        // load run only once. MeasureChar runs first because Relayout and OffsetAt divide by
        // _charWidth.
        async void Started(object _, RoutedEventArgs _e)
        {
            if (_started) { return; }
            _started = true;
            MeasureChar();
            try
            {
                await _model.LoadAsync(Ctx.Token);
                root.Children.Remove(progress);
                Grid.SetRow(_main, 2);
                root.Children.Add(_main);
                ShowBanner();
                Relayout();
                _rows.Focus(FocusState.Programmatic);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                root.Children.Remove(progress);
                var msg = VUi.Message("\uE7BA", "Couldn't read this file", e.Message);
                Grid.SetRow(msg, 2);
                root.Children.Add(msg);
            }
        }

        Loaded += Started;
    }

    #region Layout

    /// <summary>
    /// _bpr is bytes per row. _cursor is the byte offset of the cursor. _anchor is the other end of
    /// a selection. _match is a found range whose B is exclusive. _charWidth is the width in pixels
    /// of one monospace character at size 12.
    /// </summary>
    private int _bpr;
    private bool _started;
    private long _cursor;
    private long? _anchor;
    private (long A, long B)? _match;
    private CancellationTokenSource? _searchCts;
    private double _charWidth;
    private const double Pad = 14;
    private const double RowHeight = 20;
    private const string BytesPerRowKey = "hexBytesPerRow";
    private static readonly string[] HexPairs = Enumerable.Range(0, 256).Select(i => i.ToString("X2")).ToArray();

    /// <summary>
    /// The width of one character is taken as the width of 40 zeros divided by 40, which averages
    /// out rounding on a single glyph.
    /// </summary>
    private void MeasureChar()
    {
        var probe = new TextBlock { FontFamily = VUi.Mono, FontSize = 12, Text = new string('0', 40) };
        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (probe.DesiredSize.Width > 40) { _charWidth = probe.DesiredSize.Width / 40; }
    }

    /// <summary>
    /// The banner appears only when the file was opened in the hex viewer but its detected
    /// signature names a different viewer kind; it then offers to reopen the file with that kind.
    /// </summary>
    private void ShowBanner()
    {
        if (Doc.Kind != ViewerKind.Hex || Doc.Signature is not { Kind: { } kind } sig || kind == ViewerKind.Hex)
        {
            _bannerHost.Content = null;
            return;
        }
        var text = new TextBlock
        {
            FontSize = 12.5,
            Foreground = Theme.Text,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        text.Inlines.Add(new Run { Text = "This looks like " });
        text.Inlines.Add(new Run { Text = Article(sig.Name), FontWeight = FontWeights.SemiBold });
        text.Inlines.Add(new Run { Text = "." });
        _bannerHost.Content = VUi.Banner("\uE721", text,
            Ui.AccentButton("Open as " + ViewerKinds.Title(kind), null, true, (_, _) => Ctx.OpenAs(kind)));
    }

    /// <summary>
    /// Picks "an" when the name begins with a vowel letter and "a" otherwise; vowel sounds are not
    /// considered.
    /// </summary>
    private static string Article(string name) => "aeiouAEIOU".Contains(name[0]) ? $"an {name}" : $"a {name}";

    /// <summary>
    /// Sizes up to uint.MaxValue fit in 8 hex digits; larger files get 12.
    /// </summary>
    private int OffsetDigits => _model.Size <= uint.MaxValue ? 8 : 12;
    private int HexStart => OffsetDigits + 2;                       // two spaces after the offset
    /// <summary>
    /// Each byte takes two characters plus one space, and one more space comes after every eighth
    /// byte. With 8 offset digits (HexStart 10), byte 7 starts at 10 + 21 + 0 = 31 and byte 8 at 10
    /// + 24 + 1 = 35, leaving a two-space gap.
    /// </summary>
    private int HexCol(int i) => HexStart + i * 3 + i / 8;          // bytes 0 … bpr-1, extra space every 8
    /// <summary>
    /// HexCol(_bpr) falls exactly two characters after the last pair, which is where BindRow's "  "
    /// separator puts the ASCII text. With 16 bytes per row, the last pair starts at HexStart + 46
    /// and the ASCII column starts at HexStart + 50.
    /// </summary>
    private int AsciiStart => HexCol(_bpr);                         // a column after the last byte

    private void Relayout()
    {
        // The row count is the size divided by bytes per row, rounded up: 100 bytes at 16 per row
        // gives 7 rows, the last holding 4 bytes. An empty file still gets one row, which BindRow
        // leaves blank.
        long rows = (_model.Size + _bpr - 1) / _bpr;
        _rows.ContentWidth = Pad + (AsciiStart + _bpr + 2) * _charWidth; // a little air after the ASCII column
        _rows.SetRowCount(Math.Max(1, rows), true);
        var header = new System.Text.StringBuilder();
        // The header is built with the same column arithmetic as the rows, so each label sits
        // above its byte column.
        header.Append("Offset".PadRight(HexStart));
        for (int i = 0; i < _bpr; i++)
        {
            while (header.Length < HexCol(i)) { header.Append(' '); }
            header.Append(HexPairs[i % 256]);
        }
        while (header.Length < AsciiStart) { header.Append(' '); }
        header.Append("Text");
        _header.Text = header.ToString();
        Changed(); // the same rows may now hold different bytes at the new width
    }

    /// <summary>
    /// The selection is inclusive at both ends and is null when there is no anchor or the anchor
    /// equals the cursor.
    /// </summary>
    private (long A, long B)? Selection => _anchor is { } a && a != _cursor ? (Math.Min(a, _cursor), Math.Max(a, _cursor)) : null;

    // Everything in a row lives in ONE TextBlock: the offset, the byte pairs, the ASCII column. The per-byte
    // tinting becomes a handful of Runs — one per colour run, not one per byte — and the selection, the match
    // and the cursor are TextHighlighters over the same text.
    private void BindRow(FrameworkElement element, long row)
    {
        var t = (TextBlock)element;
        t.Inlines.Clear();
        t.TextHighlighters.Clear();
        // Bound rows are recycled, so the old inlines and highlighters are cleared before any
        // early return.
        if (row < 0) { return; }
        long start = row * _bpr;
        if (start >= _model.Size) { return; }

        t.Inlines.Add(new Run { Text = start.ToString(OffsetDigits == 8 ? "X8" : "X12") + "  ", Foreground = Theme.Muted });
        var hex = new StringBuilder();
        var ascii = new StringBuilder();
        // cls and acls hold the colour class of the text still buffered in hex and ascii. Hex
        // classes are 0 for zero bytes, 1 for bytes from 0x80 up, 2 for other bytes and padding,
        // and 3 for unreadable bytes. ASCII classes are 1 for printable and 0 otherwise. -1 means
        // nothing is buffered yet.
        int cls = -1, acls = -1;
        var asciiRuns = new List<Run>();
        // count is below _bpr only on the last row of the file, for example 4 when a 100-byte file
        // is shown 16 per row.
        int count = (int)Math.Min(_bpr, _model.Size - start);
        for (int i = 0; i < _bpr; i++)
        {
            string gap = i == 0 ? "" : i % 8 == 0 ? "  " : " ";
            // Cells past the end of the file are filled with spaces so that the ASCII column still
            // starts at AsciiStart on a short last row.
            if (i >= count)
            {
                if (cls != 2) { FlushHex(2); }
                hex.Append(gap).Append("  ");
                continue;
            }
            int b = _model.ByteAt(start + i);
            int c = b < 0 ? 3 : b == 0 ? 0 : b >= 128 ? 1 : 2;
            if (c != cls) { FlushHex(c); }
            hex.Append(gap).Append(b < 0 ? "··" : HexPairs[b]);
            bool printable = b >= 32 && b < 127;
            int ac = printable ? 1 : 0;
            if (ac != acls) { FlushAscii(ac); }
            ascii.Append(printable ? (char)b : '·');
        }
        // Passing -1 flushes the last buffered run. The ASCII runs are collected apart from the
        // hex runs and are added only after them, because they come later in the text.
        FlushHex(-1);
        FlushAscii(-1);
        t.Inlines.Add(new Run { Text = "  " });
        foreach (var run in asciiRuns) { t.Inlines.Add(run); }

        // rowEnd is the last real byte in this row. The highlighters are added after all the text,
        // and their indexes are character positions from HexCol and AsciiStart.
        long rowEnd = start + count - 1;
        if (Selection is { } sel) { Paint(sel, VColors.SelectionColor); }
        // The match end is exclusive, so one is taken off to get the inclusive range that Paint
        // expects.
        if (_match is { } m) { Paint((m.A, m.B - 1), VColors.MatchColor); }
        if (_cursor >= start && _cursor <= rowEnd) { Paint((_cursor, _cursor), Theme.AccentColor, Theme.White); }

        // Ends the current hex run in the colour of the class it was built with, then starts a new
        // class. An empty buffer adds no Run.
        void FlushHex(int newCls)
        {
            if (hex.Length > 0)
            {
                t.Inlines.Add(new Run
                {
                    Text = hex.ToString(),
                    Foreground = cls switch
                    {
                        0 => Theme.Brush(Theme.MutedColor, 0.5),
                        1 => VUi.Hex(0x7DD3FCu, 1),
                        3 => Theme.Brush(Theme.MutedColor, 0.4),
                        _ => Theme.Text,
                    },
                });
            }
            hex.Clear();
            cls = newCls;
        }

        void FlushAscii(int newCls)
        {
            if (ascii.Length > 0)
            {
                asciiRuns.Add(new Run { Text = ascii.ToString(), Foreground = acls == 1 ? VUi.Hex(0xA5E07Au, 1) : Theme.Brush(Theme.MutedColor, 0.45) });
            }
            ascii.Clear();
            acls = newCls;
        }

        // Paints one selection/match range into both the hex and the ASCII column.
        // (The third argument is the foreground for text drawn on that colour — accent blue under a match
        // run would be illegible.)
        void Paint((long A, long B) range, Windows.UI.Color color, Microsoft.UI.Xaml.Media.Brush? fg = null)
        {
            // The range is clipped to this row's bytes; a range lying wholly in other rows paints
            // nothing.
            long from = Math.Max(range.A, start), to = Math.Min(range.B, rowEnd);
            if (from > to) { return; }
            var hl = new TextHighlighter { Background = new SolidColorBrush(color) };
            if (fg is not null) { hl.Foreground = fg; }
            int i0 = (int)(from - start), i1 = (int)(to - start);
            for (int i = i0; i <= i1; i++)
            {
                // Each byte but the last in the range also covers the space after it, so the band
                // is unbroken. The eighth byte of a group covers only its pair, because the group
                // gap is two spaces wide. The last byte covers only its pair.
                int len = i < i1 ? (i % 8 == 7 ? 2 : 3) : 2;
                hl.Ranges.Add(new TextRange { StartIndex = HexCol(i), Length = len });
            }
            // In the ASCII column one byte is one character, so a single range covers the whole
            // span.
            hl.Ranges.Add(new TextRange { StartIndex = AsciiStart + i0, Length = i1 - i0 + 1 });
            t.TextHighlighters.Add(hl);
        }
    }

    private long? OffsetAt(long row, double x)
    {
        if (row < 0) { return null; }
        // c is the pointer position in character columns from the row's left inset.
        double c = (x - Pad) / _charWidth;
        int? i = null;
        // The ASCII column starts half a character early, and the position is floored to the
        // character it falls in.
        if (c >= AsciiStart - 0.5) { i = (int)Math.Floor(c - AsciiStart); }
        else if (c >= HexStart - 1)
        {
            // A hex byte's hit area runs from the previous byte's area up to half a character past
            // its own pair. Points between the last pair and half a character before the ASCII
            // column match no byte and return null.
            for (int j = 0; j < _bpr; j++) { if (c < HexCol(j) + 2.5) { i = j; break; } }
        }
        if (i is not { } col) { return null; }
        // A point just left of the ASCII column floors to -1 and is clamped to byte 0. A point
        // right of it is clamped to the last byte, and the final clamp keeps clicks on a short
        // last row inside the file.
        col = Math.Clamp(col, 0, _bpr - 1);
        return Math.Clamp(row * _bpr + col, 0, Math.Max(0, _model.Size - 1));
    }

    #endregion

    #region Commands

    /// <summary>
    /// Returns true when the pane handled the command and false so that the caller can handle
    /// anything else.
    /// </summary>
    public override bool Handle(ViewerCommand command)
    {
        switch (command)
        {
            case ViewerCommand.Find: ShowFind(true); return true;
            case ViewerCommand.FindNext: RunFind(backward: false); return true;
            case ViewerCommand.FindPrevious: RunFind(backward: true); return true;
            case ViewerCommand.Copy: _ = CopyAsync(hex: true); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Only a running search needs cancelling when the pane is released.
    /// </summary>
    public override void Release()
    {
        _searchCts?.Cancel();
    }

    private void ShowFind(bool show)
    {
        _findGroup.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _findToggle.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        if (show) { _find.FocusBox(); }
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        bool ctrl = Keys.Ctrl, shift = Keys.Shift;
        long target = _cursor;
        switch (e.Key)
        {
            case VirtualKey.Left: target = _cursor - 1; break;
            case VirtualKey.Right: target = _cursor + 1; break;
            case VirtualKey.Up: target = _cursor - _bpr; break;
            case VirtualKey.Down: target = _cursor + _bpr; break;
            // Page moves are one row fewer than the visible rows, so one row of context stays on
            // screen.
            case VirtualKey.PageUp: target = _cursor - (long)_bpr * (_rows.VisibleRows - 1); break;
            case VirtualKey.PageDown: target = _cursor + (long)_bpr * (_rows.VisibleRows - 1); break;
            // Home goes to the start of the cursor's row, or to the start of the file with Ctrl.
            // End goes to the end of the row. On a short last row the clamp below pulls that back
            // to the last byte.
            case VirtualKey.Home: target = ctrl ? 0 : _cursor - _cursor % _bpr; break;
            case VirtualKey.End: target = ctrl ? _model.Size - 1 : _cursor - _cursor % _bpr + _bpr - 1; break;
            case VirtualKey.C when ctrl: _ = CopyAsync(hex: true); e.Handled = true; return;
            // Select all puts the anchor at 0 and the cursor on the last byte; for a file of one
            // byte or less, Selection stays null.
            case VirtualKey.A when ctrl: _anchor = 0; _cursor = Math.Max(0, _model.Size - 1); Changed(); e.Handled = true; return;
            default: return;
        }
        e.Handled = true;
        // Every target is clamped into the file, so arrows at either end stay where they are.
        target = Math.Clamp(target, 0, Math.Max(0, _model.Size - 1));
        // Shift keeps or starts an anchor to extend the selection; any other move clears it.
        if (shift) { _anchor ??= _cursor; } else { _anchor = null; }
        _cursor = target;
        _match = null;
        _rows.Reveal(target / _bpr);
        Changed();
    }

    private void GoTo(long offset)
    {
        // The offset is clamped into the file and any selection is cleared, but the find match is
        // kept.
        _cursor = Math.Clamp(offset, 0, Math.Max(0, _model.Size - 1));
        _anchor = null;
        _rows.Reveal(_cursor / _bpr);
        Changed();
    }

    private void Changed()
    {
        _rows.Refresh();
        UpdateInspector();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var left = new List<string> { $"Offset 0x{_cursor:X} ({_cursor:N0})" };
        // The count is inclusive: a selection from 0x10 to 0x1F is 16 bytes.
        if (Selection is { } sel) { left.Add($"Selected {sel.B - sel.A + 1:N0} bytes"); }
        _status.Set(left, Doc.Signature?.Name, Format.Size(_model.Size));
    }

    #endregion

    #region Find

    private void RunFind(bool backward)
    {
        var query = _find.Query;
        var pattern = _findMode.Selected == 1 ? HexModel.ParseHex(query) : Encoding.UTF8.GetBytes(query);
        // An empty query clears the status. A hex query that parses to nothing shows a syntax
        // hint.
        if (pattern is null || pattern.Length == 0)
        {
            _find.SetStatus(_findMode.Selected == 1 && query.Length > 0 ? "Use hex bytes, e.g. 89 50 4E 47" : null);
            return;
        }
        // Starting a new search cancels the previous one. The new token is linked to the pane's
        // token, so closing the viewer cancels it too.
        _searchCts?.Cancel();
        var cts = _searchCts = CancellationTokenSource.CreateLinkedTokenSource(Ctx.Token);
        // After a match, going forward starts one byte past the match start, so the next result is
        // found rather than the same one. Going backward starts one byte before the cursor, which
        // sits on the match start.
        long from = backward ? _cursor - 1 : (_match is { } m ? m.A + 1 : _cursor);
        _find.SetStatus("0%", busy: true);
        // Progress<T> posts its reports to the context it was created on, here the UI thread. The
        // cancellation check stops a superseded search from overwriting the status.
        var progress = new Progress<double>(p => { if (!cts.IsCancellationRequested) { _find.SetStatus($"{(int)(p * 100)}%", busy: true); } });

        _ = Task.Run(async () =>
        {
            try
            {
                long found = await _model.FindAsync(pattern, from, backward, progress, cts.Token);
                Ctx.Ui(() =>
                {
                    // A search that was cancelled after it finished is ignored, so it can't move
                    // the cursor after a newer search or a close.
                    if (cts.IsCancellationRequested) { return; }
                    if (found < 0) { _find.SetStatus("Not found"); return; }
                    _match = (found, found + pattern.Length);
                    _cursor = found;
                    // The anchor is placed on the last matched byte, so the match is also the
                    // selection and can be copied at once.
                    _anchor = found + pattern.Length - 1;
                    _rows.Reveal(found / _bpr);
                    _find.SetStatus($"Found at 0x{found:X}");
                    Changed();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Ctx.Ui(() => _find.SetStatus("Search failed: " + e.Message)); }
        });
    }

    #endregion

    #region Copy

    private async Task CopyAsync(bool hex)
    {
        // With no selection, the single byte under the cursor is copied.
        var range = Selection ?? (_cursor, _cursor);
        // Only what export could put in a file: 16 MB, or 1 MB where export isn't allowed.
        long cap = Ctx.AllowsExport ? 16L * 1024 * 1024 : 1024L * 1024;
        // At most cap bytes are read; for example, a 20 MB selection with export allowed copies
        // the first 16 MB, and the toast says so.
        int count = (int)Math.Min(range.B - range.A + 1, cap);
        try
        {
            var data = await Doc.Source.ReadAsync(range.A, count, Ctx.Token);
            SeldaRia.UI.Shell.CopyText(hex
                ? string.Join(" ", data.Select(b => HexPairs[b]))
                : Encoding.UTF8.GetString(data));
            Ctx.Toast(count < range.B - range.A + 1
                ? "Copied the first " + Format.Size(count)
                : $"Copied {data.Length:N0} bytes");
        }
        catch (Exception e) { Ctx.Toast("Couldn't copy: " + e.Message, error: true); }
    }

    #endregion

    #region Inspector

    private void UpdateInspector()
    {
        // Nothing is built while the panel is hidden; the inspector button calls this again when
        // it shows the panel.
        if (_inspectorPanel.Visibility != Visibility.Visible) { return; }
        _inspector.Children.Clear();
        // Fewer than 8 bytes can come back near the end of the file, and each section below checks
        // the length it needs.
        byte[] bytes = _model.BytesAt(_cursor, 8);
        var at = Ui.VStack(4);
        at.Children.Add(VUi.InfoRow("Offset", "0x" + _cursor.ToString("X"), mono: true));
        at.Children.Add(VUi.InfoRow("Decimal", _cursor.ToString("N0"), mono: true));
        if (bytes.Length >= 1)
        {
            at.Children.Add(VUi.InfoRow("Binary", Convert.ToString(bytes[0], 2).PadLeft(8, '0'), mono: true));
            at.Children.Add(VUi.InfoRow("Char", Char(bytes[0]), mono: true));
        }
        _inspector.Children.Add(VUi.Section("At cursor", "\uE72A", at));

        var numbers = Ui.VStack(4);
        // The bytes are copied into a zero-padded 8-byte buffer so that each BinaryPrimitives read
        // has enough input. Readers wider than the real byte count are skipped by the length
        // checks: with 3 bytes left, only the 8-bit and 16-bit rows appear.
        var buf = new byte[8];
        bytes.CopyTo(buf, 0);
        if (bytes.Length >= 1) { numbers.Children.Add(VUi.InfoRow("Int8", ((sbyte)bytes[0]).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("UInt8", bytes[0].ToString(), mono: true)); }
        if (bytes.Length >= 2) { numbers.Children.Add(VUi.InfoRow("Int16 LE", BinaryPrimitives.ReadInt16LittleEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("Int16 BE", BinaryPrimitives.ReadInt16BigEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("UInt16 LE", BinaryPrimitives.ReadUInt16LittleEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("UInt16 BE", BinaryPrimitives.ReadUInt16BigEndian(buf).ToString(), mono: true)); }
        if (bytes.Length >= 4) { numbers.Children.Add(VUi.InfoRow("Int32 LE", BinaryPrimitives.ReadInt32LittleEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("Int32 BE", BinaryPrimitives.ReadInt32BigEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("UInt32 LE", BinaryPrimitives.ReadUInt32LittleEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("UInt32 BE", BinaryPrimitives.ReadUInt32BigEndian(buf).ToString(), mono: true)); }
        if (bytes.Length >= 8) { numbers.Children.Add(VUi.InfoRow("Int64 LE", BinaryPrimitives.ReadInt64LittleEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("Int64 BE", BinaryPrimitives.ReadInt64BigEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("UInt64 LE", BinaryPrimitives.ReadUInt64LittleEndian(buf).ToString(), mono: true)); numbers.Children.Add(VUi.InfoRow("UInt64 BE", BinaryPrimitives.ReadUInt64BigEndian(buf).ToString(), mono: true)); }
        _inspector.Children.Add(VUi.Section("Integers", "\uE8FD", numbers));

        // The float, date and text sections all need at least 4 bytes; the double and 64-bit date
        // rows need 8.
        if (bytes.Length >= 4)
        {
            var floats = Ui.VStack(4);
            // G9 and G17 are enough digits to round-trip a float and a double, and the invariant
            // culture keeps the decimal point fixed.
            floats.Children.Add(VUi.InfoRow("Float LE", BinaryPrimitives.ReadSingleLittleEndian(buf).ToString("G9", CultureInfo.InvariantCulture), mono: true));
            floats.Children.Add(VUi.InfoRow("Float BE", BinaryPrimitives.ReadSingleBigEndian(buf).ToString("G9", CultureInfo.InvariantCulture), mono: true));
            if (bytes.Length >= 8)
            {
                floats.Children.Add(VUi.InfoRow("Double LE", BinaryPrimitives.ReadDoubleLittleEndian(buf).ToString("G17", CultureInfo.InvariantCulture), mono: true));
                floats.Children.Add(VUi.InfoRow("Double BE", BinaryPrimitives.ReadDoubleBigEndian(buf).ToString("G17", CultureInfo.InvariantCulture), mono: true));
            }
            _inspector.Children.Add(VUi.Section("Floating point", "\uE9D2", floats));

            var dates = Ui.VStack(4);
            dates.Children.Add(VUi.InfoRow("Unix 32 LE", Date(BinaryPrimitives.ReadUInt32LittleEndian(buf))));
            dates.Children.Add(VUi.InfoRow("Unix 32 BE", Date(BinaryPrimitives.ReadUInt32BigEndian(buf))));
            if (bytes.Length >= 8)
            {
                long ft = BinaryPrimitives.ReadInt64LittleEndian(buf);
                string filetime;
                // Zero and negative values show a dash, and values outside the range DateTime
                // accepts throw and are caught, so they show a dash too.
                try { filetime = ft <= 0 ? "—" : DateTime.FromFileTimeUtc(ft).ToLocalTime().ToString("g", CultureInfo.CurrentCulture); }
                catch { filetime = "—"; }
                dates.Children.Add(VUi.InfoRow("FILETIME", filetime));
                dates.Children.Add(VUi.InfoRow("Unix ms LE", DateMs(BinaryPrimitives.ReadInt64LittleEndian(buf))));
            }
            _inspector.Children.Add(VUi.Section("Dates", "\uE787", dates));

            var text = Ui.VStack(4);
            text.Children.Add(VUi.InfoRow("UTF-8", Encoding.UTF8.GetString(bytes).Replace("\n", "↵").Replace("\r", "␍").Replace("\0", "␀"), mono: true));
            // The length is rounded down to an even number so that a trailing odd byte is not
            // decoded as half a UTF-16 unit.
            text.Children.Add(VUi.InfoRow("UTF-16 LE", Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1).Replace("\0", "␀"), mono: true));
            // FourCC shows the first four bytes as characters, with a dot for each non-printable
            // byte.
            text.Children.Add(VUi.InfoRow("FourCC", string.Concat(bytes.Take(4).Select(Char)), mono: true));
            _inspector.Children.Add(VUi.Section("Text", "\uE8D2", text));
        }
    }

    /// <summary>
    /// Only printable ASCII, 32 to 126, is shown as itself.
    /// </summary>
    private static string Char(byte b) => b < 32 || b >= 127 ? "·" : ((char)b).ToString();

    private static string Date(uint seconds)
    {
        try { return DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("g", CultureInfo.CurrentCulture); } // "g" — the day belongs in it
        catch { return "—"; }
    }

    private static string DateMs(long ms)
    {
        // Zero, negative and too-large values return a dash before conversion; anything else that
        // fails to convert is caught and returns a dash.
        if (ms <= 0 || ms > 253402300799999L) { return "—"; }
        try { return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("g", CultureInfo.CurrentCulture); }
        catch { return "—"; }
    }

    #endregion
}
