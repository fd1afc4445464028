/*
 * Checks the PID controller, the plant models, a closed loop over in-process buses and the offline
 * replay against values worked out by hand or against a controller stepped by hand. The controller
 * tests pin the arithmetic of Update(setpoint, measurement, dt, out saturated): proportional and
 * integral terms, limits, anti-windup and derivative filtering. The loop test wires a paced step
 * setpoint, a PidLoop and a first-order plant through two InProcessBus instances. It depends on
 * every reader subscribing before the loop starts, which the shared Drain helper does
 * synchronously.
 */
using EvraNix.Drawing;
using EvraNix.Drawing.Robotics;
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor.Tests;

public class DrawingTests
{
   /// <summary>
   /// Every test signal runs at 200 Hz, so paced sources emit every 5000 µs; the loop test's 0.005
   /// s plant step and its timestamp checks depend on that period.
   /// </summary>
   private static SignalMetadata Meta(string name) =>
      new(name, new Uri($"test://{name}"), null, Frequency<float>.FromHertz(200f));

   [Fact]
   public void Controller_ProportionalIntegralDtZeroAndReset()
   {
      // Only Kp is set, to 2: error 5 − 2 = 3 gives 6, which shows that Update takes the setpoint
      // first and the measurement second.
      var pid = PidController<double>.Create(2, 0, 0, -100, 100, 10);
      Assert.Equal(6, pid.Update(5, 2, 0.01, out _), 12);
      pid.Kp = 1; pid.Ki = 3;
      for (int i = 0; i < 10; i++) pid.Update(1, 0, 0.1, out _);   // ∫ Ki·e dt = 3
      // Proportional 1 × 1 plus the accumulated integral of 3 gives 4.
      Assert.Equal(4, pid.Update(1, 0, 0, out _), 9);
      Assert.Equal(5, pid.Update(2, 0, 0, out _), 9);                // re-evaluated, integral not advanced
      Assert.Equal(4, pid.Update(1, 0, 0, out _), 9);
      // Reset clears the integral, leaving only Kp × 1 = 1.
      pid.Reset();
      Assert.Equal(1, pid.Update(1, 0, 0, out _), 12);
   }

   [Fact]
   public void Controller_LimitsAntiWindupAndBumplessKi()
   {
      // Both controllers clamp to ±1 and differ only in anti-windup gain, so the comparison below
      // isolates its effect.
      var pid = PidController<double>.Create(1, 1, 0, -1, 1, 10);
      var free = PidController<double>.Create(1, 1, 0, -1, 1, 10);
      free.AntiWindupGain = 0;
      for (int i = 0; i < 1000; i++)
      {
         // An error of 5 drives the output to the upper limit on every step, and the flag reports
         // the clamp.
         Assert.Equal(1, pid.Update(5, 0, 0.01, out bool sat));
         Assert.True(sat);
         // Without anti-windup this integral is expected to keep growing through the 10 s of
         // saturation, which is why it still holds the limit below.
         free.Update(5, 0, 0.01, out _);
      }
      double u = 1, uFree = 1;
      // After the error reverses, the wound-up controller needs far more than 10 steps to leave
      // the limit, while the anti-windup one falls below 1 within them.
      for (int i = 0; i < 10; i++) { u = pid.Update(-0.5, 0, 0.01, out _); uFree = free.Update(-0.5, 0, 0.01, out _); }
      Assert.True(u < 1);
      Assert.Equal(1, uFree);
      Assert.InRange(pid.Update(-100, 0, 0.01, out bool low), -1, -1);
      Assert.True(low);

      var before = pid.Update(-0.5, 0, 0, out _);
      Assert.NotEqual(-0.5, before, 6);                               // integral is non-zero
      // Changing Ki must not make the output jump: the same inputs at dt 0 give the same output
      // before and after the change.
      pid.Ki = 10;
      Assert.Equal(before, pid.Update(-0.5, 0, 0, out _), 12);

      var inverted = PidController<double>.Create(1, 1, 0, 30, 10, 10);   // below by OutputMin, then above by OutputMax
      Assert.Equal(10, inverted.Update(0, 0, 0.01, out bool invertedSat));
      Assert.True(invertedSat);
   }

   [Fact]
   public void Controller_DerivativeFilter()
   {
      // Only Kd is set, so each output is purely the derivative term.
      static PidController<double> Make(double tf)
      {
         var p = PidController<double>.Create(0, 0, 1, -1000, 1000, 10);
         p.DerivativeFilterTime = tf;
         return p;
      }
      var raw = Make(0);
      var filtered = Make(0.1);
      Assert.Equal(0, raw.Update(0, 0, 0.01, out _));                  // first update: no derivative
      filtered.Update(0, 0, 0.01, out _);
      // The error steps from 0 to 1 over 0.01 s, a slope of 100; it is the error that is
      // differentiated, since the setpoint moved while the measurement stayed at 0.
      Assert.Equal(100, raw.Update(1, 0, 0.01, out _), 9);
      // The filter weight is 1 − e^(−dt/tf) = 1 − e^(−0.01/0.1) ≈ 0.095, so the filtered output is
      // about 9.5.
      double a = 1 - Math.Exp(-0.1), f1 = filtered.Update(1, 0, 0.01, out _);
      Assert.Equal(100 * a, f1, 9);
      Assert.Equal(f1, filtered.Update(1, 0, 0, out _), 12);          // dt 0 leaves the filter alone
      Assert.Equal(0, raw.Update(1, 0, 0.01, out _), 9);
      // With the error now steady, the raw derivative drops to 0 and the filtered one decays by
      // the factor 1 − a.
      Assert.Equal(f1 * (1 - a), filtered.Update(1, 0, 0.01, out _), 9);
   }

   [Fact]
   public void Plants_FollowTheirModels()
   {
      var first = new FirstOrderPlant<double>(2, 0.5);
      var integ = new IntegratorPlant<double>(3);
      var second = new SecondOrderPlant<double>(2, 10, 0.3);
      double y1 = 0, yi = 0, y2 = 0, peak = 0;
      for (int i = 0; i < 100; i++) { y1 = first.Step(1, 0.005); yi = integ.Step(2, 0.005); }
      // 100 steps of 5 ms make 0.5 s, one time constant of this gain-2 plant, so it reaches 2(1 −
      // e⁻¹) ≈ 1.264, within 1 %.
      Assert.Equal(2 * (1 - Math.Exp(-1)), y1, 0.01 * y1);
      // The integrator accumulates 3 × input 2 × 0.5 s = 3.
      Assert.Equal(3 * 2 * 0.5, yi, 1e-9);
      // Over 10 s the second-order plant overshoots above 2.2, then settles at its gain of 2 times
      // the unit input.
      for (int i = 0; i < 2000; i++) peak = Math.Max(peak, y2 = second.Step(1, 0.005));
      Assert.True(peak > 2.2);
      Assert.Equal(2, y2, 0.01);
   }

   [Fact]
   public async Task Loop_ClosesAroundPacedPlant()
   {
      // Every wait is bounded by this 30 s token, so a stalled pipeline fails the test instead of
      // hanging it.
      using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
      var setpoint = new StepSource<float>(Meta("sp"), 0f, 10f, 0.1) { RealTimePacing = true };
      using var steering = new InProcessBus<float>(Meta("u"));
      using var plantY = new InProcessBus<float>(Meta("y"));
      var loop = new PidLoop<float>(setpoint, plantY.Source, PidController<float>.Create(2, 20, 0, -50, 50, 10),
         steering.Sink, 0f);
      // The monitors subscribe before Start, so they see every tick from the first.
      var errors = Collect(loop.ErrorMonitor, cts.Token);
      var outputs = Collect(loop.SteeringMonitor, cts.Token);
      var plant = new FirstOrderPlant<float>(1f, 0.2f);
      // Each steering sample steps the plant by 0.005 s, the 200 Hz period, and publishes the new
      // output at the same timestamp; dropping repeated timestamps keeps the plant to one step per
      // timestamp.
      var plantPump = Drain(steering.Source.ToAsyncEnumerable(cts.Token).GetAsyncEnumerator(),
         s => plantY.Sink.Set(new(s.TimestampUs, plant.Step(s.Value, 0.005f))), dropRepeats: true);
      var ys = plantY.Source.ToAsyncEnumerable(cts.Token).GetAsyncEnumerator();
      // This first MoveNextAsync subscribes to the plant output before the loop starts, so no
      // early sample is lost.
      var first = ys.MoveNextAsync();

      loop.Start(cts.Token);
      await loop.MeasurementSubscribed.WaitAsync(cts.Token);
      Sample<float> y = default;
      // Reads plant outputs until one is at or after 2.5 s, which is 2.4 s after the step to 10.
      for (var next = first; await next && (y = ys.Current).TimestampUs < 2_500_000; next = ys.MoveNextAsync()) { }
      Assert.True(y.TimestampUs >= 2_500_000);
      // The integral term removes the steady error of the unit-gain plant, so the output settles
      // within 0.2 of 10.
      Assert.Equal(10f, y.Value, 0.2f);

      await loop.DisposeAsync().AsTask().WaitAsync(cts.Token);
      var e = await errors.WaitAsync(cts.Token);                    // monitors end with the loop
      var u = await outputs.WaitAsync(cts.Token);
      // Error and steering samples are emitted for the same ticks, each on the 5000 µs grid and in
      // non-decreasing order.
      Assert.Equal(e.Select(s => s.TimestampUs), u.Select(s => s.TimestampUs));
      Assert.All(e, s => Assert.Equal(0, s.TimestampUs % 5000));
      Assert.True(e.Zip(e.Skip(1)).All(p => p.Second.TimestampUs >= p.First.TimestampUs));
      Assert.Equal(0f, e[^1].Value, 0.2f);
      // Disposing the steering bus completes its subscriber and ends the plant pump; the using
      // declaration would only do this after the final await.
      steering.Dispose();
      await plantPump.WaitAsync(cts.Token);
   }

   /// <summary>
   /// Gathers samples until the signal's enumeration ends; the subscription is in place before this
   /// returns, because Drain's first MoveNextAsync runs synchronously up to its first wait.
   /// </summary>
   private static async Task<List<Sample<float>>> Collect(ISignal<float> signal, CancellationToken ct)
   {
      List<Sample<float>> list = [];
      await Drain(signal.ToAsyncEnumerable(ct).GetAsyncEnumerator(), list.Add, false);
      return list;
   }

   // Subscribes now (first MoveNextAsync); drops repeated timestamps if asked.
   private static async Task Drain(IAsyncEnumerator<Sample<float>> e, Action<Sample<float>> onSample, bool dropRepeats)
   {
      long last = long.MinValue;
      for (var next = e.MoveNextAsync(); await next; next = e.MoveNextAsync())
      {
         // Timestamps not later than the last kept one are skipped, so a tick repeated on the bus
         // is handled once.
         if (dropRepeats && e.Current.TimestampUs <= last) continue;
         last = e.Current.TimestampUs;
         onSample(e.Current);
      }
      await e.DisposeAsync();
   }

   [Fact]
   public void Replay_MatchesHandSteppedController()
   {
      var m = new Sample<float>[1000];
      // Measurements every 10 ms over 10 s: a sine of amplitude 5 plus a slow drift.
      for (int i = 0; i < m.Length; i++) m[i] = new(i * 10_000L, 5f * MathF.Sin(i * 0.05f) + i * 0.002f);
      var sp = new Sample<float>[20];
      // Setpoints start at 2 s and alternate between 4 and −3 every 0.4 s.
      for (int k = 0; k < sp.Length; k++) sp[k] = new(2_000_000 + k * 400_000L, k % 2 == 0 ? 4f : -3f);
      // Limits of ±5 make some ticks saturate, which the saturation checks below rely on.
      var gains = PidGains.Default with { OutputMin = -5, OutputMax = 5 };
      var analysis = new PidReplayAnalysis();

      var recorded = analysis.Run(m, sp, ref gains);
      // Index 0 gives no tick (the constant run has 999), and indices 1 to 199 come before the
      // first setpoint at 2 s, so 199 are skipped and ticks begin at index 200.
      Assert.Equal(199, recorded.SkippedNoSetpoint);
      Check(recorded, 200, t => sp.Last(s => s.TimestampUs <= t).Value);
      var constant = analysis.Run(m, 3f, ref gains);                 // reuses the buffers
      Assert.Equal(0, constant.SkippedNoSetpoint);
      Check(constant, 1, _ => 3f);

      void Check(PidReplayResult r, int first, Func<long, float> target)
      {
         // A fresh controller is built from the gains as they stand after Run, which takes them by
         // ref.
         var pid = PidController<float>.Create(gains.Kp, gains.Ki, gains.Kd, gains.OutputMin, gains.OutputMax, 10);
         pid.DerivativeFilterTime = gains.DerivativeFilterTime;
         pid.AntiWindupGain = gains.AntiWindupGain;
         List<float> outs = [], errs = []; int sat = 0;
         for (int i = first; i < m.Length; i++)
         {
            float goal = target(m[i].TimestampUs);
            // dt is taken from the previous measurement even when that one was skipped; here it is
            // always 0.01 s.
            outs.Add(pid.Update(goal, m[i].Value, (m[i].TimestampUs - m[i - 1].TimestampUs) / 1e6f, out bool s));
            errs.Add(goal - m[i].Value);
            if (s) sat++;
         }
         Assert.Equal(m.Length - first, r.Ticks);
         Assert.Equal(outs, r.Output.ToArray().Select(s => s.Value));
         Assert.Equal(m[first..].Select(s => s.TimestampUs), r.Error.ToArray().Select(s => s.TimestampUs));
         // The run must include both saturated and unsaturated ticks for the fraction check to
         // mean anything.
         Assert.InRange(sat, 1, r.Ticks - 1);
         Assert.Equal((float)sat / r.Ticks, r.SaturatedFraction);
         // Saturated ticks are exactly those whose output sits on a limit.
         Assert.Equal(r.Output.ToArray().Count(s => s.Value is -5f or 5f), sat);
         AssertStats(m.Select(s => s.Value), r.InputStats);            // every sample, skipped ones too
         AssertStats(errs, r.ErrorStats);
         AssertStats(outs, r.OutputStats);
      }
   }

   private static void AssertStats(IEnumerable<float> values, TraceStats stats)
   {
      var v = values.ToArray();
      Assert.Equal(v.Length, stats.Count);
      Assert.Equal(v.Min(), stats.Min);
      Assert.Equal(v.Max(), stats.Max);
      // Min and max must match exactly, but the mean only to 1e-4, since float sums depend on
      // their order.
      Assert.Equal(v.Average(), stats.Mean, 1e-4f);
   }
}
