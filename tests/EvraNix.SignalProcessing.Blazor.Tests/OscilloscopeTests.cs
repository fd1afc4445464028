/*
 * Renders Oscilloscope through bUnit and checks that it pumps a channel's source into the
 * channel's ring and turns pointer input into cursor and view callbacks. It also checks that a
 * long trace reduced through the ring's pyramid is drawn only over the pixel columns its samples
 * span. Both tests map x to time through the 800 px fallback plot width and read back the PNG that
 * the component places in an img data URI.
 */
using Bunit;
using EvraNix.Signals;
using Microsoft.AspNetCore.Components.Web;
using SkiaSharp;

namespace EvraNix.SignalProcessing.Blazor.Tests;

public class OscilloscopeTests : BunitTest
{
   [Fact]
   public async Task Pumps_the_source_and_maps_pointer_input_to_cursor_and_view()
   {
      using var bus = new InProcessBus<float>(
         new SignalMetadata("v", new Uri("inproc://v"), "V", Frequency<float>.FromHertz(1000f)));
      var channel = new ScopeChannel<float> { Source = bus.Source, Buffer = new RingBuffer<float>(4096) };
      var cursors = new List<long?>();
      var views = new List<ScopeWindow>();
      // Timebase is 100 ms per division and a click sets the cursor; both callbacks are recorded
      // so the test can count them.
      var cut = Render<Oscilloscope<float>>(p => p
         .Add(s => s.Channels, new[] { channel })
         .Add(s => s.TimebaseUsPerDiv, 100_000L)
         .Add(s => s.CursorOnClick, true)
         .Add(s => s.CursorChanged, (long? us) => cursors.Add(us))
         .Add(s => s.ViewChanged, (ScopeWindow w) => views.Add(w)));

      // The pump subscribes asynchronously: publish until it receives, then a known run.
      for (long t = 0; channel.Buffer.Count == 0; t++)
      {
         // Warm-up timestamps are negative and rising, so they sort before the run at 0 and the
         // ring's timestamps never decrease.
         bus.Sink.Set(new Sample<float>(-1000 + t, 0f));
         await Task.Delay(5);
      }
      // 1001 samples at 1 ms, from 0 to exactly 1 s.
      for (int i = 0; i <= 1000; i++)
         bus.Sink.Set(new Sample<float>(i * 1000L, MathF.Sin(i / 50f)));
      var last = new Sample<float>();
      // Waits until the last sample, at 1 s, has reached the ring through the pump.
      cut.WaitForAssertion(() =>
         Assert.True(channel.Buffer.TryGetLastAtOrBefore(long.MaxValue, ref last) && last.TimestampUs == 1_000_000));

      // Driven from code: redraws, raises nothing. The fallback width (800 px) maps x to time.
      await cut.InvokeAsync(() => cut.Instance.SetView(new ScopeWindow(0, 1_000_000)));
      await cut.InvokeAsync(() => cut.Instance.SetCursor(123));
      Assert.Empty(cursors);
      Assert.Empty(views);

      var plot = cut.Find(".evx-scope-plot");
      // A click at x 400 of 800 px over the 0–1 s view sets the cursor to 500 000 µs.
      await plot.PointerDownAsync(new PointerEventArgs { OffsetX = 400, Buttons = 1 });
      await plot.PointerUpAsync(new PointerEventArgs { OffsetX = 400 });
      Assert.Equal([500_000L], cursors);

      // Shift-drag pans: moving 200 px left is 250 ms, and the window moves later by that amount,
      // to 0.25–1.25 s.
      await plot.PointerDownAsync(new PointerEventArgs { OffsetX = 400, Buttons = 1, ShiftKey = true });
      await plot.PointerMoveAsync(new PointerEventArgs { OffsetX = 200, Buttons = 1, ShiftKey = true });
      await plot.PointerUpAsync(new PointerEventArgs { OffsetX = 200 });
      Assert.Equal(new ScopeWindow(250_000, 1_250_000), views[^1]);

      // Ctrl-wheel zooms around the pointer: at x 0 the start stays at 250 000 µs while this delta
      // shrinks the 1 s span to 0.8 s.
      await plot.WheelAsync(new WheelEventArgs { OffsetX = 0, DeltaY = -100, CtrlKey = true });
      Assert.Equal(new ScopeWindow(250_000, 1_050_000), views[^1]);
      // The drag raised one view change and the wheel another; neither set a cursor.
      Assert.Equal(2, views.Count);
      Assert.Single(cursors);
      Assert.StartsWith("data:image/png;base64,", cut.Find("img").GetAttribute("src"));
   }

   [Fact]
   public async Task Draws_a_long_trace_only_over_the_columns_its_samples_reach()
   {
      using var bus = new InProcessBus<float>(
         new SignalMetadata("v", new Uri("inproc://v"), "V", Frequency<float>.FromHertz(1000f)));
      var channel = new ScopeChannel<float> { Source = bus.Source, Buffer = new RingBuffer<float>(4096, pyramid: true), Color = SKColors.Red };
      for (int i = 0; i < 3000; i++)   // 0 … 3 s at 1 ms: past the per-sample limit, so the pyramid reduces it
         channel.Buffer.Append(new Sample<float>(i * 1000L, MathF.Sin(i / 50f)));
      var late = new ScopeChannel<float> { Source = bus.Source, Buffer = new RingBuffer<float>(16), Color = SKColors.Blue };
      late.Buffer.Append(new Sample<float>(5_900_000, 0f));   // sets the hold horizon, which the pyramid does not apply
      var cut = Render<Oscilloscope<float>>(p => p.Add(s => s.Channels, new[] { channel, late }));
      await cut.InvokeAsync(() => cut.Instance.SetView(new ScopeWindow(0, 6_000_000)));

      var src = cut.Find("img").GetAttribute("src")!;
      // Drops the data-URI prefix up to and including the comma, then decodes the base64 PNG.
      using var image = SKBitmap.Decode(Convert.FromBase64String(src[src.IndexOf(',')..][1..]));
      // A pixel counts as red when its red channel is high and its green and blue are low, which
      // separates the red trace from the blue late channel.
      bool RedIn(int x0, int x1) => Enumerable.Range(x0, x1 - x0).Any(x => Enumerable.Range(0, image.Height)
         .Any(y => image.GetPixel(x, y) is var c && c.Red > 200 && c.Green < 80 && c.Blue < 80));
      Assert.True(RedIn(0, 390));                 // 800 px over 6 s: the samples end at x = 400
      // A 10 px margin on each side of x 400 allows for line width and column rounding; no red may
      // appear past it, toward the late sample at 5.9 s.
      Assert.False(RedIn(410, image.Width));
   }
}
