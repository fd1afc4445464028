/*
 * Tests for the PID replay tuner, which steps a recorded measurement through a PID controller and
 * reports summary statistics, three plot panes, a cursor readout and the gains it used.
 * RenderTuner mounts the component with a recording and an optional recorded setpoint. Summary and
 * Stats turn the rendered table and expected values into comparable strings. Each test checks the
 * replay against a controller stepped by hand, or checks how edits, the target mode, invalid
 * input, zoom and cursor change what is shown.
 */
using System.Globalization;
using Bunit;
using EvraNix.Drawing;
using EvraNix.Drawing.Robotics;
using EvraNix.Signals;
using Microsoft.AspNetCore.Components.Web;

namespace EvraNix.SignalProcessing.Blazor.Tests;

public class PidReplayTunerTests : BunitTest
{
   /// <summary>
   /// 200 samples 10 ms apart from 1 s, swinging 180 ± 5. This gives a 1.99 s span and 199 ticks,
   /// one per pair of neighbouring samples.
   /// </summary>
   private static readonly Sample<float>[] Recording = Enumerable.Range(0, 200)
      .Select(k => new Sample<float>(1_000_000 + k * 10_000L, 180f + 5f * MathF.Sin(k / 10f))).ToArray();

   /// <summary>
   /// Setpoint defaults to an empty array, so the tuner has no recorded target. The no-op callback
   /// keeps GainsChanged bound even when a test ignores it.
   /// </summary>
   private IRenderedComponent<PidReplayTuner> RenderTuner(Sample<float>[] measurement, Sample<float>[]? setpoint = null,
      Action<PidGains>? gainsChanged = null) => Render<PidReplayTuner>(ps => ps
         .Add(p => p.Measurement, measurement)
         .Add(p => p.Setpoint, setpoint ?? [])
         .Add(p => p.MeasurementUnit, "A")
         .Add(p => p.GainsChanged, gainsChanged ?? (_ => { })));

   /// <summary>
   /// Only rows with exactly two cells count, keyed by the label text. Header or multi-cell rows
   /// are dropped.
   /// </summary>
   private static Dictionary<string, string> Summary(IRenderedComponent<PidReplayTuner> cut) =>
      cut.FindAll("#pid-replay-summary tr").Where(r => r.Children.Length == 2)
         .ToDictionary(r => r.Children[0].TextContent, r => r.Children[1].TextContent);

   /// <summary>
   /// Builds "min / mean / max unit" with one decimal in invariant culture. The mean is taken in
   /// double and then cast to float. An empty unit leaves a trailing space, which the Output check
   /// trims.
   /// </summary>
   private static string Stats(IEnumerable<float> values, string unit) => string.Create(CultureInfo.InvariantCulture,
      $"{values.Min():0.0} / {(float)values.Average(v => (double)v):0.0} / {values.Max():0.0} {unit}");

   private static void Type(IRenderedComponent<PidReplayTuner> cut, string id, string text) =>
      cut.Find($"#{id}").Input(text);

   [Fact]
   public void ReplaysAtTheConstantTargetAndRecomputesOnEveryGainEdit()
   {
      var raised = new List<PidGains>();
      var cut = RenderTuner(Recording, gainsChanged: raised.Add);

      // The same recording stepped by hand through the default gains at the default target 185.
      var pid = PidController<float>.Create(2f, 4f, 0.2f, -50f, 50f, 10f);
      pid.DerivativeFilterTime = 0.02f;
      // The first sample has no predecessor, so it gives no tick. The index i of the skipped
      // sequence points at the previous sample, so dt is 10_000 µs / 1e6 = 0.01 s.
      var outputs = Recording.Skip(1).Select((s, i) =>
         pid.Update(185f, s.Value, (s.TimestampUs - Recording[i].TimestampUs) / 1e6f, out _)).ToArray();

      var summary = Summary(cut);
      Assert.Equal(("200", "2.0 s", "199"), (summary["samples"], summary["span"], summary["ticks"]));
      Assert.Equal(Stats(Recording.Select(s => s.Value), "A"), summary["Input"]);
      Assert.Equal(Stats(Recording.Skip(1).Select(s => 185f - s.Value), "A"), summary["Error"]);
      Assert.Equal(Stats(outputs, "").TrimEnd(), summary["Output"]);
      // Only outputs exactly at the ±50 limits count as saturated, as a share of all 199 ticks.
      Assert.Equal($"{outputs.Count(o => o is 50f or -50f) * 100f / outputs.Length:0.0} % of ticks", summary["saturated"]);

      // Pane 0 holds Input and Target, and pane 2 holds the replayed Output.
      var panes = cut.FindComponents<Oscilloscope<float>>();
      Assert.Equal(["Input", "Target"], panes[0].Instance.Channels.Select(c => c.Label));
      var outputRing = panes[2].Instance.Channels[0].Buffer;
      var copied = new Sample<float>[outputRing.Capacity];
      // Copies the whole output ring, whatever its time range, to compare it tick by tick with the
      // hand-stepped outputs.
      var (_, count) = outputRing.RangeByTime(long.MinValue + 1, long.MaxValue, copied);
      Assert.Equal(outputs, copied[..count].Select(s => s.Value));

      // The first render already replays once and reports the default gains.
      Assert.Equal(PidGains.Default, Assert.Single(raised));
      Type(cut, "pid-replay-kp", "0.5");
      // The recompute after an edit is awaited rather than read at once. The Output row must
      // differ from the row captured before the edit.
      cut.WaitForAssertion(() =>
      {
         Assert.Equal(PidGains.Default with { Kp = 0.5f }, raised[^1]);
         Assert.NotEqual(summary["Output"], Summary(cut)["Output"]);
      });

      // A new Gains value from the host re-seeds the fields.
      cut.Render(ps => ps.Add(p => p.Gains, PidGains.Default with { Kp = 7f }));
      Assert.Equal("7.00", cut.Find("#pid-replay-kp").GetAttribute("value"));
      // Re-seeding from the host also raises GainsChanged with the new value.
      Assert.Equal(7f, raised[^1].Kp);
   }

   [Fact]
   public void ReplaysTheRecordedTargetAndCountsTicksBeforeItStarts()
   {
      // The recorded target starts at sample 50 and stays at 183.
      var setpoint = Recording.Skip(50).Select(s => s with { Value = 183f }).ToArray();
      var cut = RenderTuner(Recording, setpoint);
      // In the default constant-target mode no tick is skipped, so the row is absent.
      Assert.DoesNotContain("skipped", Summary(cut).Keys);

      cut.FindAll("#pid-replay-target-mode .mud-toggle-item").Single(e => e.TextContent.Contains("Recorded")).Click();

      var summary = Summary(cut);
      // Ticks need a target at or before them, so ticks at samples 1–49 are skipped and samples
      // 50–199 give 150 ticks.
      Assert.Equal(("150", "49 before first target"), (summary["ticks"], summary["skipped"]));
      Assert.Equal(Stats(Recording.Skip(50).Select(s => 183f - s.Value), "A"), summary["Error"]);
   }

   [Fact]
   public void InvalidGainsKeepTheLastResultAndTooShortRecordingsSaySo()
   {
      var raised = new List<PidGains>();
      var cut = RenderTuner(Recording, gainsChanged: raised.Add);
      var before = Summary(cut);

      // 60 exceeds the default OutMax of 50.
      Type(cut, "pid-replay-outmin", "60");   // OutMin ≥ OutMax
      cut.WaitForAssertion(() => cut.Find("#pid-replay-gains-error"));
      // The rejected edit leaves the previous replay on screen and raises nothing.
      Assert.Equal(before["Output"], Summary(cut)["Output"]);
      Assert.Single(raised);   // the first replay's only
      Assert.NotEmpty(cut.FindAll(".mud-input-error"));

      // An empty recording and a single sample, which can form no tick, each get their own
      // message.
      Assert.NotNull(RenderTuner([]).Find("#pid-replay-empty"));
      Assert.NotNull(RenderTuner(Recording[..1]).Find("#pid-replay-too-short"));
   }

   [Fact]
   public void ZoomAndCursorInOnePaneReachTheOthersAndTheReadout()
   {
      var cut = RenderTuner(Recording);
      string Showing() => cut.Find(".mud-toolbar .mud-typography-body2").TextContent;
      Dictionary<string, string> Cursor() => cut.FindAll("#pid-replay-cursor > span").ToDictionary(s => s.Children[0].TextContent, s => s.Children[1].TextContent);
      // The initial fit shows the full 1.99 s span.
      Assert.Equal("showing 1990 ms", Showing());

      cut.Find("#pid-replay-zoom-in").Click();
      Assert.Equal("showing 1313 ms", Showing());
      cut.Find("#pid-replay-fit").Click();
      // Fit restores the full span first. The Ctrl+wheel zoom is then sent to the error pane, and
      // the shared toolbar reflects it.
      cut.Find("#pid-replay-pane-error .evx-scope-plot").Wheel(new WheelEventArgs { CtrlKey = true, DeltaY = 100, OffsetX = 100 });
      Assert.Equal("showing 2.49 s", Showing());

      // A primary-button press on the output pane sets the cursor for all panes.
      cut.Find("#pid-replay-pane-output .evx-scope-plot").PointerDown(new PointerEventArgs { OffsetX = 300, Button = 0, Buttons = 1 });
      var cells = Cursor();
      Assert.Equal(["t", "Input", "Target", "Error", "Output"], cells.Keys);
      var t = double.Parse(cells["t"].Split(' ')[0], CultureInfo.InvariantCulture);
      // The readout time is mapped back to a sample at 10 ms per sample, counted from the first
      // sample.
      var nearest = Recording[(int)Math.Round(t / 0.01)];
      Assert.Equal(string.Create(CultureInfo.InvariantCulture, $"{nearest.Value:0.0} A"), cells["Input"]);
      Assert.Equal(string.Create(CultureInfo.InvariantCulture, $"{185f - nearest.Value:0.0} A"), cells["Error"]);
      Assert.Equal("185.0 A", cells["Target"]);

      // After a long pause the search window holds more samples than the readout reads at once.
      var paused = Enumerable.Range(0, 1200).Select(k => new Sample<float>(k / 600 * 60_000_000L + k % 600 * 1000L, k)).ToArray();
      cut = RenderTuner(paused);
      cut.Find("#pid-replay-pane-input .evx-scope-plot").PointerDown(new PointerEventArgs { OffsetX = 799, Button = 0, Buttons = 1 });
      var readout = Cursor();
      var us = double.Parse(readout["t"].Split(' ')[0], CultureInfo.InvariantCulture) * 1e6;
      Assert.Equal(string.Create(CultureInfo.InvariantCulture, $"{paused.MinBy(s => Math.Abs(s.TimestampUs - us)).Value:0.0} A"), readout["Input"]);
   }
}
