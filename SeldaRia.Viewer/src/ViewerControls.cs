using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SeldaRia.Core.Util;
using SeldaRia.UI;
using Windows.System;
using Windows.UI.Core;

namespace SeldaRia.Viewer;

/// <summary>The spinner or bar a pane shows while its file arrives: a title, and bytes when the total is known.</summary>
public sealed class ProgressPanel : UserControl
{
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly ProgressBar _bar = new() { Width = 260, IsIndeterminate = true };

    public ProgressPanel(string title)
    {
        _title = Ui.Text(title, 14, Ui.Medium, Theme.Text);
        _detail = Ui.Caption("");
        _title.HorizontalAlignment = _detail.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = Ui.VStack(10, _title, _bar, _detail);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        Content = stack;
    }

    public string Title { set => _title.Text = value; }

    /// <summary>A total of 0 or less shows an indeterminate bar.</summary>
    public void Set(long done, long total)
    {
        _bar.IsIndeterminate = total <= 0;
        if (total > 0) _bar.Value = Math.Clamp(100.0 * done / total, 0, 100);
        _detail.Text = total > 0 ? $"{Format.Size(done)} of {Format.Size(total)}" : "";
    }
}

/// <summary>
/// A search box with its status, and previous, next and close buttons. Typing raises QueryChanged,
/// after a short pause unless the bar is not quiet; Enter and Shift+Enter step through results.
/// </summary>
public sealed class FindBar : UserControl
{
    private readonly TextBox _box;
    private readonly TextBlock _status = Ui.Caption("");
    private readonly ProgressRing _busy = new() { Width = 14, Height = 14, IsActive = false };
    private readonly DispatcherTimer _pause = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool _pending;

    public event Action<string>? QueryChanged;
    public event Action? Next;
    public event Action? Previous;
    public event Action? Closed;

    public FindBar(string placeholder = "Find", bool results = true, bool quiet = true, double width = 220)
    {
        _box = new TextBox { PlaceholderText = placeholder, Width = width, VerticalAlignment = VerticalAlignment.Center };
        _pause.Tick += (_, _) => FlushPending();
        _box.TextChanged += (_, _) =>
        {
            _pending = true;
            _pause.Stop();
            if (quiet) _pause.Start();
            else FlushPending();
        };
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                if (Keys.Shift) Previous?.Invoke(); else Next?.Invoke();
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Escape) { Closed?.Invoke(); e.Handled = true; }
        };
        var row = Ui.HStack(6, _box, _busy, _status);
        if (results)
        {
            row.Children.Add(Ui.IconButton("\uE70E", "Previous (Shift+Enter)", (_, _) => Previous?.Invoke()));
            row.Children.Add(Ui.IconButton("\uE70D", "Next (Enter)", (_, _) => Next?.Invoke()));
            row.Children.Add(Ui.IconButton("\uE711", "Close (Esc)", (_, _) => Closed?.Invoke()));
        }
        _status.VerticalAlignment = VerticalAlignment.Center;
        Content = row;
    }

    public string Placeholder { get => _box.PlaceholderText; init => _box.PlaceholderText = value; }

    public string Query { get => _box.Text; set => _box.Text = value; }

    public void SetStatus(string? text, bool busy = false)
    {
        _status.Text = text ?? "";
        _busy.IsActive = busy;
    }

    public void FocusBox()
    {
        _box.Focus(FocusState.Programmatic);
        _box.SelectAll();
    }

    /// <summary>Sends a query still waiting for the typing pause; true if there was one.</summary>
    public bool FlushPending()
    {
        _pause.Stop();
        if (!_pending) return false;
        _pending = false;
        QueryChanged?.Invoke(_box.Text);
        return true;
    }
}

/// <summary>The strip under a pane: facts on the left, more on the right, separated by dots.</summary>
public sealed class StatusBar : UserControl
{
    private readonly TextBlock _left = Ui.Caption("");
    private readonly TextBlock _middle = Ui.Caption("");
    private readonly TextBlock _right = Ui.Caption("");

    public StatusBar()
    {
        var grid = new Grid { Padding = new Thickness(12, 4, 12, 4), Background = Theme.Surface, ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_middle, 1);
        Grid.SetColumn(_right, 2);
        grid.Children.Add(_left);
        grid.Children.Add(_middle);
        grid.Children.Add(_right);
        Content = grid;
    }

    public void Set(IEnumerable<string> left, IEnumerable<string?> right) => Set(left.ToList(), null, Join(right));

    public void Set(List<string> left, string? middle, string right)
    {
        _left.Text = Join(left);
        _middle.Text = middle ?? "";
        _right.Text = right;
    }

    private static string Join(IEnumerable<string?> parts) => string.Join("  ·  ", parts.Where(p => !string.IsNullOrEmpty(p)));
}

/// <summary>
/// A side list of items, each drawn by <c>row</c>. Picked fires when one is chosen: by moving the
/// selection, or with <c>flyout</c> only by clicking or Enter. With <c>sorted</c> (items in reading
/// order) a selection set from outside is scrolled into view; with <c>keepSelection</c> clicking
/// the selected item picks it again.
/// </summary>
public sealed class SimpleList<T> : UserControl where T : class
{
    private readonly ListView _list;
    private readonly bool _sorted;
    private bool _quiet;

    public event Action<T>? Picked;

    public SimpleList(IEnumerable<T> items, Func<T, UIElement> row, bool sorted = false, bool keepSelection = false, bool flyout = false)
    {
        _sorted = sorted;
        _list = new ListView { SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true };
        foreach (var item in items) _list.Items.Add(new ListViewItem { Content = row(item), Tag = item, Padding = new Thickness(14, 2, 14, 2) });
        _list.SelectionChanged += (_, _) =>
        {
            if (!_quiet && !flyout && SelectedItem is { } picked) Picked?.Invoke(picked);
        };
        _list.ItemClick += (_, e) =>
        {
            var item = (e.ClickedItem as ListViewItem)?.Tag as T ?? e.ClickedItem as T;
            if (item is null) return;
            if (flyout || (keepSelection && item == SelectedItem)) Picked?.Invoke(item);
        };
        Content = _list;
    }

    public T? SelectedItem
    {
        get => (_list.SelectedItem as ListViewItem)?.Tag as T;
        set
        {
            _quiet = true;
            _list.SelectedItem = _list.Items.OfType<ListViewItem>().FirstOrDefault(i => i.Tag == value);
            _quiet = false;
            if (_sorted && _list.SelectedItem is { } shown) _list.ScrollIntoView(shown);
        }
    }

    /// <summary>Marks an item without raising Picked.</summary>
    public void Select(T item) => SelectedItem = item;
}

/// <summary>A side-list row: optional glyph, title and a muted second line, indented for nesting.</summary>
public static class SideRow
{
    public static UIElement Build(string title, string? subtitle = null, string? glyph = null, double indent = 0)
    {
        var text = Ui.VStack(1, Ui.Text(title, 12.5, Ui.Regular, Theme.Text));
        if (!string.IsNullOrEmpty(subtitle)) text.Children.Add(Ui.Text(subtitle, 11, Ui.Regular, Theme.Muted));
        var row = Ui.HStack(8);
        if (glyph is not null) row.Children.Add(Ui.Icon(glyph, 14, Theme.Muted));
        row.Children.Add(text);
        row.Margin = new Thickness(indent, 4, 0, 4);
        return row;
    }
}

/// <summary>The keyboard: modifier state now, and accelerators.</summary>
public static class Keys
{
    public static bool Ctrl => Down(VirtualKey.Control);
    public static bool Shift => Down(VirtualKey.Shift);

    private static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    public static KeyboardAccelerator Accel(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, e) => { action(); e.Handled = true; };
        return accelerator;
    }
}

/// <summary>The viewer's colours: syntax tokens, search matches and selection.</summary>
public static class VColors
{
    private static readonly Dictionary<TokenKind, Brush> Tokens = new();

    public static Brush Token(TokenKind kind)
    {
        lock (Tokens)
            return Tokens.TryGetValue(kind, out var brush) ? brush : Tokens[kind] = Theme.Brush(SyntaxHighlighter.Rgb(kind));
    }

    public static Windows.UI.Color MatchColor => Theme.Hex(0xFFBC7C, 0.35);
    public static Windows.UI.Color CurrentMatchColor => Theme.AccentColor;
    public static Windows.UI.Color SelectionColor => Theme.Hex(0x3A6EA5, 0.55);
}
