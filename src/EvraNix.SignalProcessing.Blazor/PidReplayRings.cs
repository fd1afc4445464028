using EvraNix.Drawing;
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor;

/// <summary>
/// Fills <see cref="PidReplayTuner"/>'s rings from a replay: the derived traces, the flat limit guides
/// and the target, and reads the sample nearest to a cursor.
/// </summary>
public static class PidReplayRings
{
    /// <summary>Replaces the output and error rings' contents with the result's traces.</summary>
    public static void RefillDerived(RingBuffer<float> outputRing, RingBuffer<float> errorRing, in PidReplayResult result)
    {
        // Both traces are replaced wholesale, so samples from an earlier replay never mix with the
        // new one.
        Refill(outputRing, result.Output.Span);
        Refill(errorRing, result.Error.Span);
    }

    /// <summary>Flat lines at the output limits over [firstUs, lastUs].</summary>
    public static void RefillGuides(RingBuffer<float> outMinRing, RingBuffer<float> outMaxRing, in PidGains gains,
        long firstUs, long lastUs)
    {
        // Two samples per ring, at firstUs and lastUs, are enough to draw each limit as a
        // horizontal line across the replay.
        Flat(outMinRing, gains.OutputMin, firstUs, lastUs);
        Flat(outMaxRing, gains.OutputMax, firstUs, lastUs);
    }

    /// <summary>The recorded setpoint column, or a flat line at the constant over [firstUs, lastUs].</summary>
    public static void FillTarget(RingBuffer<float> targetRing, ReadOnlySpan<Sample<float>> setpoint, bool useRecorded,
        float constant, long firstUs, long lastUs)
    {
        if (useRecorded) Refill(targetRing, setpoint);
        else Flat(targetRing, constant, firstUs, lastUs);
    }

    /// <summary>The value of the sample nearest to <paramref name="atUs"/> within ±<paramref name="halfWidthUs"/>.</summary>
    public static bool TryNearestValue(RingBuffer<float> ring, long atUs, long halfWidthUs, Sample<float>[] scratch,
        out float value)
    {
        // The read starts at the newest sample at or before atUs, so the scratch holds the nearest ones.
        var before = new Sample<float>();
        // With no sample at or before atUs, the window's left edge is the only lower bound.
        var fromUs = ring.TryGetLastAtOrBefore(atUs, ref before) ? Math.Max(atUs - halfWidthUs, before.TimestampUs) : atUs - halfWidthUs;
        var (_, count) = ring.RangeByTime(fromUs, atUs + halfWidthUs, scratch);
        // Stays NaN when the window holds no sample; the false return tells callers to ignore it.
        value = float.NaN;
        long best = long.MaxValue;
        for (var i = 0; i < count; i++)
        {
            var distance = Math.Abs(scratch[i].TimestampUs - atUs);
            // A strict comparison keeps the first sample read when two are equally far from atUs.
            if (distance < best)
            {
                best = distance;
                value = scratch[i].Value;
            }
        }

        return count > 0;
    }

    private static void Refill(RingBuffer<float> ring, ReadOnlySpan<Sample<float>> samples)
    {
        // Clearing first keeps the previous content from surviving in the ring.
        ring.Clear();
        foreach (var sample in samples) ring.Append(sample);
    }

    private static void Flat(RingBuffer<float> ring, float value, long firstUs, long lastUs)
    {
        ring.Clear();
        ring.Append(new Sample<float>(firstUs, value));
        ring.Append(new Sample<float>(lastUs, value));
    }
}
