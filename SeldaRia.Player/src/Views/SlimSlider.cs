/*
 * Two slider controls built from plain shapes on a Grid and driven directly by pointer events.
 * Each keeps its own value, turns a pointer position into a value in SetFrom, redraws in Layout by
 * resizing and moving its child shapes, and raises ValueChanged only when the value changes.
 * SlimSlider is horizontal, with optional step rounding and a detent, and reports drag start and
 * end through Editing. VerticalSlider has a fixed 100px height, rounds to half units and fills
 * between the zero mark and the value.
 */
using SeldaRia.UI;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;

namespace SeldaRia.Player.Views;

/// <summary>细轨滑块：4px 槽，填充 Accent，悬停/拖动时加粗到 5px 并显示 12px 句柄；
/// 可选吸附点（detent），拖到附近时自动停在该值。</summary>
sealed class SlimSlider : Grid
{
  private readonly Border _track, _fill;
  private readonly Ellipse _knob;
  private readonly Rectangle _detentMark;
  private readonly double _min, _max, _step;
  private readonly double? _detent;
  private double _value;
  private bool _hover, _drag;

  public event Action<double>? ValueChanged;
  /// <summary>拖动开始时以 true、结束或失去捕获时以 false 触发。</summary>
  public event Action<bool>? Editing;

  public SlimSlider(double min, double max, double value, double step = 0, double? detent = null, Brush? tint = null)
  {
    _min = min; _max = max; _step = step; _detent = detent;
    _value = Math.Clamp(value, min, max);
    Background = Theme.Transparent; MinWidth = 40;

    _track = new() { Height = 4, CornerRadius = new(2), Background = PW.White(0.16), VerticalAlignment = VerticalAlignment.Center };
    _fill = new() { Height = 4, CornerRadius = new(2), Background = tint ?? Theme.Accent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
    Children.Add(_track); Children.Add(_fill);

    if(detent.HasValue)
    {
      // 吸附点标记：半透明竖线，不参与命中测试
      _detentMark = new() { Width = 1.5, Height = 9, Fill = PW.White(0.5), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
      Children.Add(_detentMark);
    }

    _knob = new() { Width = 12, Height = 12, Fill = Theme.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Opacity = 0, IsHitTestVisible = false };
    Children.Add(_knob);
    SizeChanged += (_, _) => Layout();
    PointerEntered += (_, _) => { _hover = true; Layout(); };
    PointerExited += (_, _) => { _hover = false; Layout(); };
    // Dragging starts only if capture succeeds, and the press itself sets the value, so a click
    // without movement jumps to that position.
    PointerPressed += (_, e) => { if(CapturePointer(e.Pointer)) { _drag = true; Editing?.Invoke(true); SetFrom(e.GetCurrentPoint(this).Position.X); e.Handled = true; } };
    PointerMoved += (_, e) => { if(_drag) { SetFrom(e.GetCurrentPoint(this).Position.X); e.Handled = true; } };
    PointerReleased += (_, e) => EndDrag(e);
    PointerCaptureLost += (_, e) => EndDrag(e);
  }

  /// <summary>
  /// Shared by release and capture loss; the _drag guard means Editing(false) fires at most once
  /// per drag even if both events arrive.
  /// </summary>
  private void EndDrag(PointerRoutedEventArgs e)
  {
    if(!_drag) return; _drag = false; ReleasePointerCaptures(); Editing?.Invoke(false); Layout();
  }

  /// <summary>外部同步当前值；拖动中忽略，免得值跳回外部进度。</summary>
  public double Value
  {
    get => _value;
    set { if(_drag) return; _value = Math.Clamp(value, _min, _max); Layout(); }
  }

  /// <summary>
  /// Maps a value to the 0..1 span of the range; a zero or inverted range yields 0 instead of
  /// dividing by zero.
  /// </summary>
  private double Fraction(double v) => _max > _min ? Math.Clamp((v - _min) / (_max - _min), 0, 1) : 0;

  private void SetFrom(double x)
  {
    var w = Math.Max(1, ActualWidth);
    double v = _min + Math.Clamp(x / w, 0, 1) * (_max - _min);
    // Example: range 0..100, width 200, x = 101 gives 50.5, which step 1 rounds to 50 because
    // Math.Round sends halves to the even number.
    if(_step > 0) v = Math.Round(v / _step) * _step;
    // 吸附：靠近吸附点（范围的 2% 以内）就停到该值
    if(_detent is { } d && Math.Abs(v - d) < (_max - _min) * 0.02) v = d;
    // Clamped again because step rounding snaps to multiples of the step counted from zero, not
    // from _min; for range 1..10 with step 4, the value 1 becomes 0.
    v = Math.Clamp(v, _min, _max);
    if(v == _value) return;
    _value = v; Layout(); ValueChanged?.Invoke(v);
  }

  private void Layout()
  {
    double w = ActualWidth;
    _track.Height = _fill.Height = _hover || _drag ? 5 : 4;
    _fill.Width = Math.Max(0, w * Fraction(_value));
    _knob.Opacity = _hover || _drag ? 1 : 0;
    // Subtracting 6, half the 12px knob, centers the knob on the fill end; width 200 at fraction
    // 0.25 puts its left edge at 44.
    _knob.RenderTransform = new TranslateTransform { X = w * Fraction(_value) - 6 };
    // 0.75 is half the 1.5px mark width, which centers the mark on the detent.
    if(_detentMark is not null && _detent is { } d) _detentMark.RenderTransform = new TranslateTransform { X = w * Fraction(d) - 0.75 };
  }
}

/// <summary>垂直滑块：直接按 Y 轴定位，填充从 0 刻度延伸到当前值。</summary>
sealed class VerticalSlider : Grid
{
  private readonly Border _fill;
  private readonly Ellipse _knob;
  private readonly double _min, _max;
  private double _value;
  private bool _drag;
  public event Action<double>? ValueChanged;

  public VerticalSlider(double min, double max, double value)
  {
    _min = min; _max = max; _value = value;
    Width = 22; Height = 100;
    Background = Theme.Transparent;
    Children.Add(new Border { Width = 4, CornerRadius = new(2), Background = PW.White(0.14), HorizontalAlignment = HorizontalAlignment.Center });
    _fill = new() { Width = 4, Background = Theme.Accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
    Children.Add(_fill);
    // 0 值参考刻度
    Children.Add(new Rectangle { Width = 10, Height = 1, Fill = PW.White(0.35), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, RenderTransform = new TranslateTransform { Y = 100 * (1 - Zero) } });
    _knob = new() { Width = 11, Height = 11, Fill = Theme.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
    Children.Add(_knob);
    Layout();

    PointerPressed += (_, e) => { if(!CapturePointer(e.Pointer)) return; _drag = true; SetFrom(e.GetCurrentPoint(this).Position.Y); e.Handled = true; };
    PointerMoved += (_, e) => { if(_drag) SetFrom(e.GetCurrentPoint(this).Position.Y); };
    PointerReleased += (_, _) => { _drag = false; ReleasePointerCaptures(); };
    // 失去捕获时没有配对的 Released，不复位会卡在拖动态
    PointerCaptureLost += (_, _) => _drag = false;
  }

  /// <summary>
  /// Zero as a fraction of the range; for -12..12 it is 0.5, so the zero mark sits 50px from the
  /// top.
  /// </summary>
  private double Zero => (0 - _min) / (_max - _min);

  private double F => (_value - _min) / (_max - _min);

  private void SetFrom(double y)
  {
    // Y grows downward, so the fraction is inverted: y = 25 on the 100px height gives f = 0.75.
    double f = 1 - Math.Clamp(y / Height, 0, 1);
    // For -12..12, y = 26 gives 5.76, which doubles to 11.52, rounds to 12 and halves back to 6.
    double v = Math.Round((_min + f * (_max - _min)) * 2) / 2;   // 0.5 步
    if(v == _value) return;
    _value = v; Layout(); ValueChanged?.Invoke(v);
  }

  private void Layout()
  {
    // The fill runs from the zero line to the value in either direction: for -12..12 with value 6,
    // F = 0.75, so top is 25 and height is 25, covering 25..50.
    double top = Math.Min(1 - F, 1 - Zero) * Height;
    _fill.Height = Math.Abs(F - Zero) * Height;
    _fill.Margin = new(0, top, 0, 0);
    _knob.Margin = new(0, (1 - F) * Height - 5.5, 0, 0);
  }
}
