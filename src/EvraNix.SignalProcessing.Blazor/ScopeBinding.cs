using System.Numerics;
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor;

/// <summary>
/// Pure, Blazor-independent rules for binding signal channels to a scope.
/// </summary>
public static class ScopeBinding
{
   /// <summary>
   /// Length callers should allocate for the renderer/reducer scratch buffer:
   /// at least one, otherwise the largest <see cref="ScopeChannel{T}.Buffer"/> capacity.
   /// </summary>
   public static int RequiredScratchLength<T>(IReadOnlyList<ScopeChannel<T>> channels)
      where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
   {
      // Starting at 1 keeps the scratch length non-zero for an empty channel list or zero-capacity
      // buffers.
      int required = 1;
      for (int i = 0; i < channels.Count; i++)
         if (channels[i].Buffer.Capacity > required)
            required = channels[i].Buffer.Capacity;

      return required;
   }

   /// <summary>
   /// Identity comparison for the slot-ordered channel-scope binding: true when the
   /// channel at any slot differs from the corresponding <paramref name="boundSources"/>
   /// entry, or when the channel set has a different length (reruns on
   /// add/remove/replace, not on mere channel-object reallocation of the same set in
   /// the same order).
   /// </summary>
   public static bool SourceSetChanged<T>(object?[] boundSources,
      IReadOnlyList<ScopeChannel<T>> channels)
      where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
   {
      if (boundSources.Length != channels.Count)
         return true;

      for (int i = 0; i < channels.Count; i++)
         if (!ReferenceEquals(boundSources[i], channels[i].Source))
            return true;

      return false;
   }
}

/// <summary>
/// One displayed channel: a bound <see cref="ISignal{T}"/>, a ring buffer holding its
/// samples, plus presentation properties (appearance, vertical calibration, optional
/// per-channel auto-range, visibility).
/// </summary>
public sealed class ScopeChannel<T>
   where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
{
   /// <summary>The bound signal; owned elsewhere, not by the scope.</summary>
   public required ISignal<T> Source { get; init; }

   /// <summary>Ring buffer filled from <c>Source</c>'s samples.</summary>
   public RingBuffer<T> Buffer { get; init; }

   /// <summary>Legend text.</summary>
   public string Label { get; set; } = "";

   /// <summary>Path color.</summary>
   public SkiaSharp.SKColor Color { get; set; } = SkiaSharp.SKColors.Lime;

   /// <summary>Whether the path is drawn dashed.</summary>
   public bool Dashed { get; set; }

   /// <summary>Vertical scale in volts per division.</summary>
   public T VoltsPerDiv { get; set; }

   /// <summary>Vertical offset in volts.</summary>
   public T YOffset { get; set; }

   /// <summary>
   /// When <c>true</c>, the renderer auto-ranges this channel's own Volts/Div and Y Offset
   /// from the visible-window min/max. When <c>false</c> the configured fields apply directly.
   /// </summary>
   public bool AutoRange { get; set; } = true;

   /// <summary>
   /// When <c>false</c>, the channel is not drawn.
   /// </summary>
   public bool Visible { get; set; } = true;
}

/// <summary>
/// Trigger configuration: the trigger channel index, level, edge and the
/// pre-trigger fraction of the window (0..1).
/// </summary>
public sealed record TriggerConfig<T>(
   int ChannelIndex,
   T Level,
   TriggerEdge Edge,
   double PreTriggerFraction = 0.5)
   where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>;

/// <summary>
/// Visible-window reduction policy. The per-sample path is the normal one; the min-max
/// pyramid is used when the visible window holds many more samples than
/// <see cref="BruteForceMaxVisibleSamples"/>.
/// </summary>
public static class ScopeReducer
{
   /// <summary>Above this visible sample count the per-sample path is too slow and the
   /// ring's pyramid is used instead.</summary>
   public const int BruteForceMaxVisibleSamples = 2048;

   /// <summary>
   /// Reduce the ring window <c>[winFromUs, winToUs]</c> into one (min, max) pair per
   /// pixel column.
   /// <para>
   /// When the ring has a pyramid, the sample period is known and both the estimated and the
   /// actual visible sample count exceed <see cref="BruteForceMaxVisibleSamples"/>, the pyramid
   /// level for the per-column sample count is selected and reduced. Otherwise the samples in
   /// the window are copied into <paramref name="scratch"/> and reduced per sample.
   /// </para>
   /// </summary>
   /// <param name="ring">Ring to reduce.</param>
   /// <param name="winFromUs">Window start, microseconds.</param>
   /// <param name="winToUs">Window end, microseconds.</param>
   /// <param name="periodUsHint">Sample period in microseconds, or &lt;= 0 when unknown.</param>
   /// <param name="columns">Column count to reduce to.</param>
   /// <param name="scratch">Caller-owned scratch used by the per-sample path.</param>
   /// <param name="outMin">Receives the per-column minimum.</param>
   /// <param name="outMax">Receives the per-column maximum.</param>
   /// <param name="gap">Receives the per-column gap mask.</param>
   /// <param name="holdUntilUs">Optional hold horizon, applied on the per-sample path only.</param>
   /// <returns><c>true</c> when the pyramid path ran, <c>false</c> for the per-sample path.</returns>
   public static bool Reduce<T>(
      RingBuffer<T> ring,
      long winFromUs, long winToUs,
      double periodUsHint,
      int columns,
      Span<Sample<T>> scratch,
      Span<float> outMin, Span<float> outMax, Span<bool> gap,
      long? holdUntilUs = null)
      where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
   {
      long visibleSpanUs = winToUs - winFromUs;
      // A period of 10 µs over a 100,000 µs window estimates 10,000 samples. Over 500 columns that
      // is 20 per column. An unknown period gives 0, which always selects the per-sample path.
      double samplesInWindow = periodUsHint > 0 ? visibleSpanUs / periodUsHint : 0;
      double samplesPerColumn = columns > 0 ? samplesInWindow / columns : 0;

      // The cheap estimate is checked first so small windows skip the index lookup.
      if (ring.Pyramid is MinMaxPyramid<T> pyr && periodUsHint > 0
         && samplesInWindow > BruteForceMaxVisibleSamples)
      {
         var (idxFrom, idxTo) = ring.RangeIndicesByTime(winFromUs, winToUs);
         long visibleSampleCount = idxTo - idxFrom;
         // The ring may hold fewer samples than the estimate, for example when it is not yet
         // filled or has gaps, so the real count decides.
         if (visibleSampleCount > BruteForceMaxVisibleSamples)
         {
            int level = pyr.SelectLevel(samplesPerColumn);
            // A negative level from SelectLevel is treated as the finest level, 0.
            if (level < 0) level = 0;
            pyr.Reduce(idxFrom, idxTo, level, columns, outMin, outMax, gap);
            // The hold horizon is not applied on this path.
            return true;
         }
      }

      // Per-sample path: copy the window into scratch, then bucket it once.
      (_, int sampleCount) = ring.RangeByTime(winFromUs, winToUs, scratch);
      // Only the first sampleCount entries were written for this window. Scratch must be large
      // enough for the window, which RequiredScratchLength sizes to the largest buffer capacity.
      MinMaxDownsampler.Reduce<T>(scratch.Slice(0, sampleCount), winFromUs, winToUs, columns, outMin, outMax, gap);
      // This must run after the downsampler, because it reads and rewrites the gap mask the
      // downsampler produced.
      if (holdUntilUs is { } hold)
         Hold(ring, scratch.Slice(0, sampleCount), winFromUs, winToUs, columns,
            outMin, outMax, gap, hold);

      return false; // ran the per-sample path
   }

   /// <summary>On the per-sample path, fills the gap columns up to the hold horizon with the last
   /// value before them (<see cref="HeldBefore{T}"/> for the first).</summary>
   private static void Hold<T>(RingBuffer<T> ring, ReadOnlySpan<Sample<T>> samples,
      long winFromUs, long winToUs, int columns,
      Span<float> outMin, Span<float> outMax, Span<bool> gap, long holdUntilUs)
      where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
   {
      long span = winToUs - winFromUs;
      if (span <= 0 || columns <= 0) return;
      int end = HoldEnd(winFromUs, span, columns, holdUntilUs);
      float held = HeldBefore(ring, winFromUs);
      int next = 0;
      // Only columns up to the horizon's column are filled; the ones after it stay gaps.
      for (int c = 0; c < end; c++)
      {
         if (!gap[c])
         {
            // The samples are in timestamp order and next only moves forward, so the walk is
            // linear. A data column leaves held at its last sample for the gap columns that
            // follow.
            while (next < samples.Length && ColumnOf(samples[next].TimestampUs, winFromUs, span, columns) <= c)
               held = ToHeld(samples[next++].Value);
         }
         else if (!float.IsNaN(held))
         {
            outMin[c] = outMax[c] = held;
            gap[c] = false;
         }
      }
   }

   private static int ColumnOf(long ts, long winFromUs, long span, int columns)
   {
      // With offset 999, 100 columns and span 1000, the column is 99. A timestamp equal to the
      // window end gives 100, which is clamped into the last column.
      long idx = (ts - winFromUs) * columns / span;
      return idx < columns ? (int)idx : columns - 1;
   }

   /// <summary>First column after the column holding <paramref name="holdUntilUs"/>;
   /// <c>0</c> when the horizon precedes the window start, at most
   /// <paramref name="columns"/>.</summary>
   private static int HoldEnd(long winFromUs, long span, int columns, long holdUntilUs)
   {
      if (holdUntilUs < winFromUs) return 0;
      // With winFrom 0, span 1000, 100 columns and horizon 505, this gives 51, so columns 0
      // through 50 may be filled.
      long next = (holdUntilUs - winFromUs) * columns / span + 1; // first column after the horizon's column
      return next < columns ? (int)next : columns;
   }

   /// <summary>Value just before the window start, looked up at <c>winFromUs - 1</c>;
   /// NaN when there is none.</summary>
   private static float HeldBefore<T>(RingBuffer<T> ring, long winFromUs)
      where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
   {
      Sample<T> at = default;
      // The lookup uses winFromUs - 1 so a sample exactly at the window start, which is already
      // inside the window, is not taken as the prior value.
      if (!ring.TryGetLastAtOrBefore(winFromUs - 1, ref at)) return float.NaN;
      return ToHeld(at.Value);
   }

   /// <summary>Convert a held sample value into a float, collapsing non-finite values
   /// to NaN.</summary>
   private static float ToHeld<T>(T value) where T : INumber<T>
   {
      // A double beyond float range converts to infinity, which becomes NaN here, so Hold treats
      // it as having no held value.
      float f = float.CreateTruncating(value);
      return float.IsFinite(f) ? f : float.NaN;
   }
}

/// <summary>
/// Immutable time window in microseconds.
/// </summary>
public readonly record struct ScopeWindow(long FromUs, long ToUs)
{
   /// <summary>Window span in microseconds.</summary>
   public long SpanUs => ToUs - FromUs;

   /// <summary><c>true</c> when the window has no extent.</summary>
   public bool IsEmpty => ToUs <= FromUs;
}

/// <summary>
/// Edge-trigger state machine for the scope's trigger channel.
/// </summary>
public sealed class TriggerEngine<T>
   where T : INumber<T>, IFloatingPoint<T>, ISignedNumber<T>, IFloatingPointIeee754<T>
{
   private readonly T _level;
   private readonly TriggerEdge _edge;
   private readonly long _postTriggerSamples;

   private T _prev;
   private bool _hasPrev;
   private long _triggerIndex;

   public TriggerState State { get; private set; }

   /// <summary>Level and edge from <paramref name="config"/>; the post-trigger samples are the
   /// window's share after the pre-trigger fraction.</summary>
   public TriggerEngine(TriggerConfig<T> config, long windowSamples)
   {
      _level = config.Level;
      _edge = config.Edge;
      // Math.Round rounds midpoints to even: 5 samples at fraction 0.5 give 2.5, which becomes 2.
      // With 1000 samples, 0.25 gives 750.
      _postTriggerSamples = (long)Math.Round(windowSamples * (1 - config.PreTriggerFraction));
   }

   /// <summary>
   /// The check is strict on the previous sample and inclusive on the new one. Rising from below to
   /// exactly the level triggers, but moving upward away from the level does not.
   /// </summary>
   private bool IsCrossing(T prev, T value) => _edge == TriggerEdge.Rising
      ? prev < _level && value >= _level
      : prev > _level && value <= _level;

   /// <summary>
   /// Feed one sample of the trigger channel, in stream order.
   /// <para>
   /// In Armed state, the first qualifying crossing records <paramref name="absoluteIndex"/>
   /// and the machine transitions to Triggered. Once Triggered, the machine transitions to
   /// Frozen when <c>absoluteIndex - TriggerCount ≥ postTriggerSamples</c>.
   /// In Idle and Frozen states the state is left unchanged. The sample is always kept as
   /// the previous value for the next crossing check.
   /// </para>
   /// </summary>
   public TriggerState OnSample(T value, long absoluteIndex)
   {
      switch (State)
      {
         case TriggerState.Armed:
            // After Arm, the first sample only seeds _prev, so a crossing needs two samples.
            if (_hasPrev && IsCrossing(_prev, value))
            {
               _triggerIndex = absoluteIndex;
               State = TriggerState.Triggered;
            }
            break;
         case TriggerState.Triggered:
            // The triggering sample itself is not checked. With 0 post-trigger samples, the next
            // sample freezes.
            if (absoluteIndex - _triggerIndex >= _postTriggerSamples)
               State = TriggerState.Frozen;
            break;
      }
      _prev = value;
      _hasPrev = true;
      return State;
   }

   /// <summary>
   /// This is the absolute index recorded at the crossing, and 0 after Arm until one occurs.
   /// Disable leaves it unchanged.
   /// </summary>
   public long TriggerCount => _triggerIndex;

   /// <summary>Arm the trigger.</summary>
   public void Arm()
   {
      State = TriggerState.Armed;
      // This stops a sample from before arming from forming a crossing with the first new one.
      _hasPrev = false;
      _triggerIndex = 0;
   }

   /// <summary>Disable the trigger.</summary>
   public void Disable()
   {
      State = TriggerState.Idle;
   }

}
