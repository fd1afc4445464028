/*
 * Tests for the live PID tuner, which runs signal sources through a controller in real time and
 * streams Input, Target, Output and Error into one oscilloscope. Helpers read each channel's
 * newest sample, find the scope channels and click toggle items by text. Tests drive the component
 * only through its controls or host parameters, and each waits under a shared patience because
 * sources are paced in real time. They cover the closed and open loop, gain and limit edits,
 * integral reset, time scaling and host-supplied signals.
 */
using Bunit;
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor.Tests;

public class PidTunerTests : BunitTest
{
   /// <summary>
   /// Real-time pacing means results arrive over wall-clock seconds, so waits get this long limit.
   /// </summary>
   private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

   /// <summary>
   /// The lookup's bool is ignored, so the seed of timestamp -1 and NaN stands as the result when
   /// the lookup writes no sample.
   /// </summary>
   private static Sample<float> Last(ScopeChannel<float> channel)
   {
      Sample<float> last = new(-1, float.NaN);
      channel.Buffer.TryGetLastAtOrBefore(long.MaxValue, ref last);
      return last;
   }

   private static IReadOnlyList<ScopeChannel<float>> Scope(IRenderedComponent<PidTuner> cut) =>
      cut.FindComponent<Oscilloscope<float>>().Instance.Channels;

   private static void Click(IRenderedComponent<PidTuner> cut, string group, string text) =>
      cut.FindAll($"#{group} .mud-toggle-item").Single(e => e.TextContent.Contains(text)).Click();

   /// <summary>
   /// Equal before and after values make the step a constant at 200 Hz, paced in real time like the
   /// tuner's own sources.
   /// </summary>
   private static SyntheticSource<float> Constant(string name, float value) => new StepSource<float>(
      new SignalMetadata(name, new Uri("inproc://host/" + name), "A", Frequency<float>.FromHertz(200f)), value, value, 0)
   { RealTimePacing = true };

   [Fact]
   public void ClosedLoopTracksTheTargetStepAndStopsAndStartsAfresh()
   {
      var cut = Render<PidTuner>();
      cut.Find("#pid-start").Click();
      var channels = Scope(cut);
      // The channel order is fixed, and the tests below index it: 0 Input, 1 Target, 2 Output, 3
      // Error.
      Assert.Equal(["Input", "Target", "Output", "Error"], channels.Select(c => c.Label));
      cut.WaitForAssertion(() =>
      {
         Assert.InRange(Last(channels[0]).Value, 9.8f, 10.2f);   // the plant's output settled on the step
         Assert.InRange(Last(channels[3]).Value, -0.2f, 0.2f);
         // Output samples past 2 s show that the loop kept running after settling.
         Assert.True(Last(channels[2]).TimestampUs > 2_000_000);
      }, Patience);

      cut.Find("#pid-start").Click();
      // The button label returning to Start confirms the stop.
      cut.WaitForAssertion(() => Assert.Contains("Start", cut.Find("#pid-start").TextContent));
      var stoppedAt = Last(channels[1]).TimestampUs;
      cut.Find("#pid-start").Click();
      // After restarting, Target timestamps fall below half the stop time, so the clock began
      // again from zero instead of resuming.
      cut.WaitForAssertion(() => Assert.InRange(Last(Scope(cut)[1]).TimestampUs, 0, stoppedAt / 2), Patience);
   }

   [Fact]
   public void OpenLoopReadsTheInputEditorAndTheManualSliderMovesItLive()
   {
      var cut = Render<PidTuner>();
      Click(cut, "pid-mode", "Open-loop");
      cut.Find("#pid-start").Click();
      // In open loop the Input is whatever the manual slider sets, here 20.
      cut.Find("#meas-manual").Input("20");
      var channels = Scope(cut);
      cut.WaitForAssertion(() =>
      {
         Assert.Equal(20f, Last(channels[0]).Value);
         Assert.Equal(10f, Last(channels[1]).Value);    // the Target step reached its final value
         // Error is Target minus Input: 10 − 20.
         Assert.Equal(-10f, Last(channels[3]).Value);
      }, Patience);
   }

   [Fact]
   public async Task GainsReachTheRunningControllerAndResetClearsTheIntegral()
   {
      var cut = Render<PidTuner>();
      Click(cut, "pid-mode", "Open-loop");
      cut.Find("#pid-start").Click();
      var output = Scope(cut)[2];
      // Waits until Target reaches 10. With Input at 0, Kp 3 then predicts an output of 30.
      cut.WaitForAssertion(() => Assert.Equal(10f, Last(Scope(cut)[1]).Value), Patience);
      cut.Find("#pid-ki").Change("0");
      cut.Find("#pid-kd").Change("0");
      cut.Find("#pid-kp").Change("3");
      // The integral built up before Ki was zeroed still adds to the output.
      Assert.NotEqual(30f, Last(output).Value);   // the integral so far still counts
      cut.Find("#pid-reset-integrator").Click();
      cut.WaitForAssertion(() => Assert.Equal(30f, Last(output).Value), Patience);

      cut.Find("#pid-advanced .mud-expand-panel-header").Click();
      // Finds an advanced field's input by its label text.
      AngleSharp.Dom.IElement Field(string label) =>
         cut.FindAll(".mud-input-control").Single(e => e.QuerySelector("label")?.TextContent == label).QuerySelector("input")!;
      Field("OutMax").Change("20");
      cut.WaitForAssertion(() => Assert.Equal(20f, Last(output).Value), Patience);
      Field("OutMin").Change("25");   // OutMin ≥ OutMax is held back
      // The OutMin edit is given time to take effect, and the output must stay at the old 20
      // limit.
      await Task.Delay(100);
      Assert.Equal(20f, Last(output).Value);
   }

   [Fact]
   public void TimeScaleSpeedsUpTheRunningSources()
   {
      var cut = Render<PidTuner>();
      cut.Find("#pid-start").Click();
      var target = Scope(cut)[1];
      // Signal microseconds per wall microsecond, measured over a 600 ms sleep on the Target
      // channel.
      double Rate()
      {
         var (us, watch) = (Last(target).TimestampUs, System.Diagnostics.Stopwatch.StartNew());
         Thread.Sleep(600);
         return (Last(target).TimestampUs - us) / watch.Elapsed.TotalMicroseconds;
      }
      cut.WaitForAssertion(() => Assert.True(target.Buffer.Count > 0), Patience);
      var normal = Rate();
      cut.Find("#pid-timescale").Input("2");
      // Doubling the scale should roughly double the rate. The wide range allows for timing
      // jitter.
      Assert.InRange(Rate() / normal, 1.7, 2.3);
   }

   [Fact]
   public void ExternalMeasurementRunsClosedLoopOnTheHostsSignals()
   {
      var ready = 0;
      var cut = Render<PidTuner>(ps => ps
         .Add(p => p.MeasurementSource, Constant("coil", 100f))
         .Add(p => p.SetpointSource, Constant("demand", 150f))
         .Add(p => p.OnMeasurementLoopReady, () => ready++));
      // With a host measurement, the mode and time-scale controls are not rendered.
      Assert.Empty(cut.FindAll("#pid-mode, #pid-timescale"));
      // The label combines the source name with its unit.
      Assert.Contains("coil (A)", cut.Markup);

      cut.Find("#pid-start").Click();
      float Error() => Last(Scope(cut)[3]).Value;
      // The ready callback fires once, and the error uses the default constant target.
      cut.WaitForAssertion(() => Assert.Equal((1, 85f), (ready, Error())), Patience);   // 185 − 100
      cut.Find("#pid-target-constant").Change("200");
      cut.WaitForAssertion(() => Assert.Equal(100f, Error()), Patience);

      Click(cut, "pid-target-mode", "Signal");
      // The error now follows the host setpoint: 150 − 100.
      cut.WaitForAssertion(() => Assert.Equal(50f, Error()), Patience);   // the host's setpoint 150
      Assert.Contains("demand (A)", cut.Markup);

      var swapped = Constant("coil-2", 120f);
      cut.Render(ps => ps.Add(p => p.MeasurementSource, swapped));
      // Swapping the measurement source rebinds the Input channel: 150 − 120 = 30.
      cut.WaitForAssertion(() => Assert.Equal((swapped, 30f), (Scope(cut)[0].Source, Error())), Patience);
   }
}
