using Bunit;
using EvraNix.Signals;
using Microsoft.AspNetCore.Components.Web;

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
      var cut = Render<Oscilloscope<float>>(p => p
         .Add(s => s.Channels, new[] { channel })
         .Add(s => s.TimebaseUsPerDiv, 100_000L)
         .Add(s => s.CursorOnClick, true)
         .Add(s => s.CursorChanged, (long? us) => cursors.Add(us))
         .Add(s => s.ViewChanged, (ScopeWindow w) => views.Add(w)));

      // The pump subscribes asynchronously: publish until it receives, then a known run.
      for (long t = 0; channel.Buffer.Count == 0; t++)
      {
         bus.Sink.Set(new Sample<float>(-1000 + t, 0f));
         await Task.Delay(5);
      }
      for (int i = 0; i <= 1000; i++)
         bus.Sink.Set(new Sample<float>(i * 1000L, MathF.Sin(i / 50f)));
      var last = new Sample<float>();
      cut.WaitForAssertion(() =>
         Assert.True(channel.Buffer.TryGetLastAtOrBefore(long.MaxValue, ref last) && last.TimestampUs == 1_000_000));

      // Driven from code: redraws, raises nothing. The fallback width (800 px) maps x to time.
      await cut.InvokeAsync(() => cut.Instance.SetView(new ScopeWindow(0, 1_000_000)));
      await cut.InvokeAsync(() => cut.Instance.SetCursor(123));
      Assert.Empty(cursors);
      Assert.Empty(views);

      var plot = cut.Find(".evx-scope-plot");
      await plot.PointerDownAsync(new PointerEventArgs { OffsetX = 400, Buttons = 1 });
      await plot.PointerUpAsync(new PointerEventArgs { OffsetX = 400 });
      Assert.Equal([500_000L], cursors);

      await plot.PointerDownAsync(new PointerEventArgs { OffsetX = 400, Buttons = 1, ShiftKey = true });
      await plot.PointerMoveAsync(new PointerEventArgs { OffsetX = 200, Buttons = 1, ShiftKey = true });
      await plot.PointerUpAsync(new PointerEventArgs { OffsetX = 200 });
      Assert.Equal(new ScopeWindow(250_000, 1_250_000), views[^1]);

      await plot.WheelAsync(new WheelEventArgs { OffsetX = 0, DeltaY = -100, CtrlKey = true });
      Assert.Equal(new ScopeWindow(250_000, 1_050_000), views[^1]);
      Assert.Equal(2, views.Count);
      Assert.Single(cursors);
      Assert.StartsWith("data:image/png;base64,", cut.Find("img").GetAttribute("src"));
   }
}
