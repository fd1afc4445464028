using EvraNix.Drawing.Robotics;
using EvraNix.Signals;

namespace EvraNix.Drawing;

/// <summary>PID gains and limits as edited in a tuner.</summary>
public readonly record struct PidGains(float Kp, float Ki, float Kd, float OutputMin, float OutputMax,
   float DerivativeFilterTime, float AntiWindupGain)
{
   /// <summary>Kp 2, Ki 4, Kd 0.2, output ±50, Tf 0.02 s, anti-windup 1.</summary>
   public static PidGains Default => new(2f, 4f, 0.2f, -50f, 50f, 0.02f, 1f);

   /// <summary>All finite, OutputMin &lt; OutputMax, and non-negative filter time and anti-windup gain.</summary>
   public bool IsValid =>
      float.IsFinite(Kp) && float.IsFinite(Ki) && float.IsFinite(Kd) && float.IsFinite(OutputMin)
      && float.IsFinite(OutputMax) && float.IsFinite(DerivativeFilterTime) && float.IsFinite(AntiWindupGain)
      && OutputMin < OutputMax && DerivativeFilterTime >= 0f && AntiWindupGain >= 0f;
}

/// <summary>Count, min, mean and max of a trace (all 0 when empty).</summary>
public readonly record struct TraceStats(int Count, float Min, float Mean, float Max);

/// <summary>
/// One replay: tick count, share of saturated ticks, stats, ticks skipped for want of a setpoint, and the
/// output and error traces (one sample per tick; they live in the analysis' buffers until its next run).
/// </summary>
public readonly record struct PidReplayResult(int Ticks, float SaturatedFraction, TraceStats InputStats,
   TraceStats ErrorStats, TraceStats OutputStats, int SkippedNoSetpoint,
   ReadOnlyMemory<Sample<float>> Output, ReadOnlyMemory<Sample<float>> Error);

/// <summary>Replays a recorded measurement open-loop through a fresh PID controller, reusing its buffers.</summary>
public sealed class PidReplayAnalysis
{
   private Sample<float>[] _output = [], _error = [];

   /// <summary>Replays against the newest recorded setpoint at or before each tick.</summary>
   public PidReplayResult Run(ReadOnlySpan<Sample<float>> measurement, ReadOnlySpan<Sample<float>> setpointSamples,
      ref PidGains gains) => Run(measurement, setpointSamples, true, 0f, ref gains);

   /// <summary>Replays against a constant target.</summary>
   public PidReplayResult Run(ReadOnlySpan<Sample<float>> measurement, float constantTarget, ref PidGains gains) =>
      Run(measurement, default, false, constantTarget, ref gains);

   // Each sample after the first is a tick with dt = the gap to the previous one; InputStats covers every
   // measurement sample (the input trace is the recorded column itself).
   private PidReplayResult Run(ReadOnlySpan<Sample<float>> measurement, ReadOnlySpan<Sample<float>> setpoints,
      bool recorded, float target, ref PidGains gains)
   {
      var pid = PidController<float>.Create(gains.Kp, gains.Ki, gains.Kd, gains.OutputMin, gains.OutputMax, 10f);
      pid.DerivativeFilterTime = gains.DerivativeFilterTime;
      pid.AntiWindupGain = gains.AntiWindupGain;
      int capacity = Math.Max(0, measurement.Length - 1);
      if (_output.Length < capacity) (_output, _error) = (new Sample<float>[capacity], new Sample<float>[capacity]);

      Stats input = new(), error = new(), output = new();
      int ticks = 0, saturated = 0, skipped = 0, sp = -1;
      foreach (var s in measurement) input.Add(s.Value);
      for (int i = 1; i < measurement.Length; i++)
      {
         var m = measurement[i];
         if (recorded)
         {
            while (sp + 1 < setpoints.Length && setpoints[sp + 1].TimestampUs <= m.TimestampUs) sp++;
            if (sp < 0) { skipped++; continue; }
            target = setpoints[sp].Value;
         }
         float dt = (m.TimestampUs - measurement[i - 1].TimestampUs) / 1e6f;
         float u = pid.Update(target, m.Value, dt, out bool sat);
         float e = target - m.Value;
         if (sat) saturated++;
         _output[ticks] = new(m.TimestampUs, u);
         _error[ticks++] = new(m.TimestampUs, e);
         error.Add(e); output.Add(u);
      }
      return new(ticks, ticks == 0 ? 0f : (float)saturated / ticks, input.Result, error.Result, output.Result,
         skipped, _output.AsMemory(0, ticks), _error.AsMemory(0, ticks));
   }

   private struct Stats()
   {
      private int _count;
      private float _min = float.PositiveInfinity, _max = float.NegativeInfinity;
      private double _sum;

      public void Add(float v) { _count++; _sum += v; _min = MathF.Min(_min, v); _max = MathF.Max(_max, v); }

      public readonly TraceStats Result => _count == 0 ? default : new(_count, _min, (float)(_sum / _count), _max);
   }
}
