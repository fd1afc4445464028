using System.Globalization;
using System.Numerics;
using EvraNix.Signals;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SkiaSharp;

namespace EvraNix.SignalProcessing.Blazor;

/// <summary>
/// A 10 × 10 division oscilloscope: pumps each channel's <see cref="ScopeChannel{T}.Source"/> into its
/// <see cref="ScopeChannel{T}.Buffer"/> and draws the buffers with SkiaSharp into a PNG, redrawn a few
/// times a second.
/// <para>While following live the window is the last 10 × <see cref="TimebaseUsPerDiv"/> up to the newest
/// sample; Shift-drag pans and Ctrl/⌘ + wheel zooms (both raise <see cref="ViewChanged"/> and stop
/// following). The cursor follows the pointer, or with <see cref="CursorOnClick"/> is set by a click or
/// drag; either raises <see cref="CursorChanged"/>. <see cref="SetView"/>, <see cref="SetCursor"/> and
/// <see cref="ClearCursor"/> raise nothing.</para>
/// <para>The raster is drawn at the plot's displayed width (read by a small JS module, else
/// <see cref="FallbackWidth"/>), so one pixel is one reduced column and a pointer's OffsetX maps straight
/// to time.</para>
/// </summary>
public partial class Oscilloscope<T> : ComponentBase, IAsyncDisposable, IHandleEvent
   where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
{
   private const int Divisions = 10;
   private const int FallbackWidth = 800;
   private const string ModulePath = "./_content/EvraNix.SignalProcessing.Blazor/oscilloscope.js";
   private static readonly SKColor Background = new(0x10, 0x13, 0x18);
   private static readonly SKColor GridColor = new(0x80, 0x80, 0x80, 0x40);
   private static readonly SKColor AxisColor = new(0x80, 0x80, 0x80, 0x90);
   private static readonly SKColor TextColor = new(0xB0, 0xB0, 0xB0);

   /// <summary>The displayed channels; a changed source set is resubscribed.</summary>
   [Parameter] public IReadOnlyList<ScopeChannel<T>> Channels { get; set; } = [];

   /// <summary>Plot height in pixels.</summary>
   [Parameter] public int Height { get; set; } = 300;

   /// <summary>Time per horizontal division while following live, µs.</summary>
   [Parameter] public long TimebaseUsPerDiv { get; set; } = 100_000;

   /// <summary>Whether the follow-live (pause/resume) control is shown.</summary>
   [Parameter] public bool ShowFollowLive { get; set; } = true;

   /// <summary>Whether the toolbar above the plot is shown.</summary>
   [Parameter] public bool ShowToolbar { get; set; } = true;

   /// <summary>Whether time tick labels are drawn along the bottom.</summary>
   [Parameter] public bool ShowTimeAxis { get; set; } = true;

   /// <summary>Timestamp shown as 0 s on the time axis and readout; null is 0 µs.</summary>
   [Parameter] public long? TimeOriginUs { get; set; }

   /// <summary>Whether each channel's value at the cursor is listed beside the plot.</summary>
   [Parameter] public bool ShowCursorReadout { get; set; } = true;

   /// <summary>When true a click or drag sets the cursor; otherwise it follows the pointer.</summary>
   [Parameter] public bool CursorOnClick { get; set; }

   /// <summary>Raised with the cursor's timestamp (null when it is cleared) on pointer input.</summary>
   [Parameter] public EventCallback<long?> CursorChanged { get; set; }

   /// <summary>Raised with the new window after a pan or zoom.</summary>
   [Parameter] public EventCallback<ScopeWindow> ViewChanged { get; set; }

   [Inject] private IJSRuntime JS { get; set; } = null!;

   private enum Drag { None, Cursor, Pan }

   private sealed class Pump(RingBuffer<T> buffer)
   {
      public volatile RingBuffer<T> Buffer = buffer;
      public readonly CancellationTokenSource Cts = new();
   }

   private readonly CancellationTokenSource _life = new();
   private object?[] _bound = [];
   private Pump[] _pumps = [];
   private ElementReference _plot;
   private IJSObjectReference? _js;
   private int _width = FallbackWidth;
   private bool _follow = true;
   private ScopeWindow _view;
   private long? _cursorUs;
   private Drag _drag;
   private double _dragX;
   private ScopeWindow _dragView;
   private (long?, long) _drawnStamp;
   private Sample<T>[] _scratch = [];
   private float[] _min = [], _max = [];
   private bool[] _gap = [];

   /// <summary>Show <paramref name="window"/> and stop following live; raises no event.</summary>
   public void SetView(ScopeWindow window)
   {
      _view = window;
      _follow = false;
      _ = InvokeAsync(StateHasChanged);
   }

   /// <summary>Place the cursor at <paramref name="timestampUs"/>; raises no event.</summary>
   public void SetCursor(long timestampUs)
   {
      _cursorUs = timestampUs;
      _ = InvokeAsync(StateHasChanged);
   }

   /// <summary>Remove the cursor; raises no event.</summary>
   public void ClearCursor()
   {
      _cursorUs = null;
      _ = InvokeAsync(StateHasChanged);
   }

   protected override void OnParametersSet() => Bind();

   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      if (firstRender) _ = Tick(_life.Token);
      await Measure(firstRender);
   }

   // Renders only when a handler asks for it, so pointer moves that change nothing cost nothing.
   Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem callback, object? arg) => callback.InvokeAsync(arg);

   // Resubscribes when the source set changed, keeping the pumps of slots whose source stayed; every
   // pump writes into its slot's current channel buffer.
   private void Bind()
   {
      var channels = Channels;
      if (ScopeBinding.SourceSetChanged(_bound, channels))
      {
         var bound = new object?[channels.Count];
         var pumps = new Pump[channels.Count];
         for (int i = 0; i < channels.Count; i++)
         {
            bound[i] = channels[i].Source;
            if (i < _bound.Length && ReferenceEquals(_bound[i], bound[i])) { pumps[i] = _pumps[i]; _pumps[i] = null!; continue; }
            var pump = pumps[i] = new Pump(channels[i].Buffer);
            var source = channels[i].Source;
            _ = Task.Run(() => Run(source, pump));
         }
         foreach (var old in _pumps) old?.Cts.Cancel();
         (_bound, _pumps) = (bound, pumps);
      }
      for (int i = 0; i < channels.Count; i++)
         _pumps[i].Buffer = channels[i].Buffer;
   }

   private static async Task Run(ISignal<T> source, Pump pump)
   {
      await foreach (var s in source.ToAsyncEnumerable(pump.Cts.Token).ConfigureAwait(false))
         pump.Buffer.Append(s);
   }

   // ~5 Hz: rebinds a changed source set and redraws when the data moved.
   private async Task Tick(CancellationToken ct)
   {
      using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
      try
      {
         while (await timer.WaitForNextTickAsync(ct))
            await InvokeAsync(() =>
            {
               Bind();
               if (Stamp() != _drawnStamp) StateHasChanged();
            });
      }
      catch (OperationCanceledException) { }
   }

   // Reads the plot's displayed width; falls back when JS is unavailable or reports nothing.
   private async Task Measure(bool init = false)
   {
      int width = 0;
      try
      {
         _js ??= await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
         if (_js is not null)
         {
            if (init) await _js.InvokeVoidAsync("init", _plot);
            width = await _js.InvokeAsync<int>("width", _plot);
         }
      }
      catch (Exception) { }
      if (width <= 0) width = FallbackWidth;
      if (width == _width) return;
      _width = width;
      StateHasChanged();
   }

   private long? Newest()
   {
      long? newest = null;
      Sample<T> s = default;
      foreach (var ch in Channels)
         if (ch.Buffer.TryGetLastAtOrBefore(long.MaxValue, ref s) && (newest is null || s.TimestampUs > newest))
            newest = s.TimestampUs;
      return newest;
   }

   private (long?, long) Stamp()
   {
      long count = 0;
      foreach (var ch in Channels) count += ch.Buffer.Count;
      return (Newest(), count);
   }

   private ScopeWindow Window()
   {
      if (!_follow) return _view;
      long to = Newest() ?? 0;
      return new ScopeWindow(to - Divisions * TimebaseUsPerDiv, to);
   }

   private long TimeAt(double x)
   {
      var w = Window();
      return w.FromUs + (long)(x * w.SpanUs / _width);
   }

   private void ToggleFollow()
   {
      if (_follow) _view = Window();
      _follow = !_follow;
      StateHasChanged();
   }

   private async Task OnPointerDown(PointerEventArgs e)
   {
      await Measure();
      if (e.Button != 0) return;
      _drag = e.ShiftKey ? Drag.Pan : CursorOnClick ? Drag.Cursor : Drag.None;
      (_dragX, _dragView) = (e.OffsetX, Window());
      if (_drag == Drag.Cursor) await MoveCursor(e.OffsetX);
   }

   private async Task OnPointerMove(PointerEventArgs e)
   {
      if ((e.Buttons & 1) == 0) _drag = Drag.None;
      if (_drag == Drag.Pan)
      {
         long shift = (long)((_dragX - e.OffsetX) * _dragView.SpanUs / _width);
         await ChangeView(new ScopeWindow(_dragView.FromUs + shift, _dragView.ToUs + shift));
      }
      else if (_drag == Drag.Cursor || !CursorOnClick)
         await MoveCursor(e.OffsetX);
   }

   private void OnPointerUp(PointerEventArgs e) => _drag = Drag.None;

   private async Task OnPointerLeave(PointerEventArgs e)
   {
      if (CursorOnClick || _cursorUs is null) return;
      _cursorUs = null;
      StateHasChanged();
      await CursorChanged.InvokeAsync(null);
   }

   private async Task OnWheel(WheelEventArgs e)
   {
      if (!e.CtrlKey && !e.MetaKey) return;
      var w = Window();
      double f = e.DeltaY > 0 ? 1.25 : 0.8;
      long at = TimeAt(e.OffsetX);
      await ChangeView(new ScopeWindow(at - (long)((at - w.FromUs) * f), at + (long)((w.ToUs - at) * f)));
   }

   private async Task MoveCursor(double x)
   {
      long us = TimeAt(x);
      if (_cursorUs == us) return;
      _cursorUs = us;
      StateHasChanged();
      await CursorChanged.InvokeAsync(us);
   }

   private async Task ChangeView(ScopeWindow window)
   {
      if (window.IsEmpty) return;
      (_view, _follow) = (window, false);
      StateHasChanged();
      await ViewChanged.InvokeAsync(window);
   }

   private string PerDivText()
   {
      double s = Window().SpanUs / 1e6 / Divisions;
      return s >= 1 ? s.ToString("0.###", CultureInfo.InvariantCulture) + " s/div"
         : (s * 1e3).ToString("0.###", CultureInfo.InvariantCulture) + " ms/div";
   }

   private string Readout(ScopeChannel<T> ch)
   {
      Sample<T> s = default;
      double v = _cursorUs is { } c && ch.Buffer.TryGetLastAtOrBefore(c, ref s) ? double.CreateTruncating(s.Value) : double.NaN;
      return ScopeAxis.FormatReadout(v, ch.Source.Metadata.Unit ?? "");
   }

   // First column and column count that a buffer's samples reach in the window: from its first sample (the
   // window start when one precedes it) to its last sample or the hold horizon, whichever is later. Where the
   // pyramid path will reduce it, which applies no hold, the reach ends at the last sample.
   private static (int First, int Count) Reach(RingBuffer<T> buffer, double periodUs, ScopeWindow win, long? hold, int w)
   {
      var (i0, i1) = buffer.RangeIndicesByTime(win.FromUs, win.ToUs);
      if (buffer.Pyramid is not null && periodUs > 0 && i1 - i0 > ScopeReducer.BruteForceMaxVisibleSamples) hold = null;
      Sample<T> s = default;
      long from = win.FromUs;
      if (!buffer.TryGetLastAtOrBefore(win.FromUs - 1, ref s))
      {
         if (buffer.RangeByTime(win.FromUs, win.ToUs, new Span<Sample<T>>(ref s)).Count == 0) return (0, 0);
         from = s.TimestampUs;
      }
      buffer.TryGetLastAtOrBefore(long.MaxValue, ref s);
      long to = Math.Min(win.ToUs, Math.Max(s.TimestampUs, hold ?? s.TimestampUs));
      if (to < from) return (0, 0);
      int first = (int)Math.Min(w - 1, (from - win.FromUs) * w / win.SpanUs);
      return (first, (int)Math.Min(w - 1, (to - win.FromUs) * w / win.SpanUs) - first + 1);
   }

   private static string Css(SKColor c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

   // Draws grid, traces, gridline labels, time axis and cursor; returns the PNG as a data URI.
   private string Draw()
   {
      int w = _width, h = Math.Max(1, Height);
      var channels = Channels;
      var win = Window();
      _drawnStamp = Stamp();
      long? hold = _drawnStamp.Item1;
      using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
      var canvas = surface.Canvas;
      canvas.Clear(Background);
      using var font = new SKFont(SKTypeface.Default, 11);
      using var text = new SKPaint { Color = TextColor, IsAntialias = true };
      using var line = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = GridColor };
      for (int i = 1; i < Divisions; i++)
      {
         line.Color = i == Divisions / 2 ? AxisColor : GridColor;
         canvas.DrawLine(i * w / (float)Divisions, 0, i * w / (float)Divisions, h, line);
         canvas.DrawLine(0, i * h / (float)Divisions, w, i * h / (float)Divisions, line);
      }

      if (_scratch.Length < ScopeBinding.RequiredScratchLength(channels))
         _scratch = new Sample<T>[ScopeBinding.RequiredScratchLength(channels)];
      if (_min.Length != w) (_min, _max, _gap) = (new float[w], new float[w], new bool[w]);
      var hasData = new bool[channels.Count];
      var scales = new (double VoltsPerDiv, double YOffset)[channels.Count];
      using var trace = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
      using var dash = SKPathEffect.CreateDash([8, 5], 0);
      for (int i = 0; i < channels.Count && !win.IsEmpty; i++)
      {
         var ch = channels[i];
         scales[i] = (double.CreateTruncating(ch.VoltsPerDiv), double.CreateTruncating(ch.YOffset));
         if (!ch.Visible) continue;
         // Only the columns that the channel's samples reach: the pyramid spreads its samples over every column.
         _gap.AsSpan().Fill(true);
         double period = ch.Source.Metadata.Cadence?.PeriodUs ?? 0;
         if (Reach(ch.Buffer, period, win, hold, w) is var (c0, n) && n > 0)
            ScopeReducer.Reduce(ch.Buffer, win.FromUs + c0 * win.SpanUs / w, win.FromUs + ((c0 + n) * win.SpanUs + w - 1) / w,
               period, n, _scratch, _min.AsSpan(c0, n), _max.AsSpan(c0, n),
               _gap.AsSpan(c0, n), hold);
         float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
         for (int x = 0; x < w; x++)
            if (!_gap[x]) (lo, hi) = (MathF.Min(lo, _min[x]), MathF.Max(hi, _max[x]));
         if (!(hasData[i] = lo <= hi)) continue;
         if (ch.AutoRange)
            scales[i] = (ScopeAxis.AutoRangeSpan(lo, hi) * 1.2 / Divisions, (lo + hi) / 2.0);

         var (vpd, off) = scales[i];
         using var path = new SKPath();
         bool pen = false;
         float penY = 0;
         for (int x = 0; x < w; x++)
         {
            if (_gap[x]) { pen = false; continue; }
            float top = ScopeAxis.ScreenY(_max[x], h, Divisions, vpd, off);
            float bottom = ScopeAxis.ScreenY(_min[x], h, Divisions, vpd, off);
            if (pen && Math.Abs(bottom - penY) < Math.Abs(top - penY)) (top, bottom) = (bottom, top);
            if (pen) path.LineTo(x + 0.5f, top); else path.MoveTo(x + 0.5f, top);
            path.LineTo(x + 0.5f, bottom);
            (pen, penY) = (true, bottom);
         }
         trace.Color = ch.Color;
         trace.PathEffect = ch.Dashed ? dash : null;
         canvas.DrawPath(path, trace);
      }

      int reference = ScopeAxis.PickAxisReference(hasData);
      if (reference >= 0)
      {
         var (vpd, off) = scales[reference];
         string unit = channels[reference].Source.Metadata.Unit ?? "";
         text.Color = channels[reference].Color.WithAlpha(0xD0);
         using var backdrop = new SKPaint { Color = Background.WithAlpha(0xB0) };
         for (int row = 1; row < Divisions; row++)
         {
            string label = ScopeAxis.FormatGridlineLabel(ScopeAxis.GridlineValue(row, Divisions, Divisions, vpd, off), unit);
            float y = row * h / (float)Divisions - 2;
            canvas.DrawRect(1, y - 10, font.MeasureText(label) + 4, 12, backdrop);
            canvas.DrawText(label, 3, y, SKTextAlign.Left, font, text);
         }
      }

      if (ShowTimeAxis && !win.IsEmpty)
      {
         double origin = TimeOriginUs ?? 0, a = (win.FromUs - origin) / 1e6, b = (win.ToUs - origin) / 1e6;
         var ticks = ScopeAxis.NiceTicks(a, b);
         text.Color = TextColor;
         line.Color = AxisColor;
         for (double t = ticks.First; ticks.IsValid && t <= b; t += ticks.Step)
         {
            float x = (float)((t - a) / (b - a) * w);
            canvas.DrawLine(x, h - 4, x, h, line);
            string label = ScopeAxis.FormatTickLabel(t, ticks.Step, "s");
            float half = font.MeasureText(label) / 2;
            canvas.DrawText(label, Math.Clamp(x, half + 2, w - half - 2), h - 6, SKTextAlign.Center, font, text);
         }
      }

      if (_cursorUs is { } c && !win.IsEmpty && c >= win.FromUs && c <= win.ToUs)
      {
         float x = (float)((double)(c - win.FromUs) * w / win.SpanUs) + 0.5f;
         line.Color = SKColors.White.WithAlpha(0xC0);
         canvas.DrawLine(x, 0, x, h, line);
      }

      // Sub filter + light deflate: several times faster than the default, a little larger.
      using var pixels = surface.PeekPixels();
      using var png = pixels.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.Sub, 3));
      return "data:image/png;base64," + Convert.ToBase64String(png!.AsSpan());
   }

   public async ValueTask DisposeAsync()
   {
      _life.Cancel();
      foreach (var pump in _pumps) pump.Cts.Cancel();
      if (_js is not null)
         try { await _js.DisposeAsync(); } catch (JSDisconnectedException) { }
   }
}
