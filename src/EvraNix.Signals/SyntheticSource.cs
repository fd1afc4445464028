using System.Diagnostics;
using System.Numerics;

namespace EvraNix.Signals;

/// <summary>
/// A generated signal. One generator is shared by all subscribers and runs while there are any, its
/// clock going on where it stopped: sample k is at k × period (from <see cref="SignalMetadata.Cadence"/>)
/// on the simulated clock and, when <see cref="RealTimePacing"/> is set, is emitted once wall time ×
/// <see cref="TimeScale"/> has reached it; unpaced, samples are emitted as fast as they are read.
/// </summary>
public abstract class SyntheticSource<T> : ISignal<T> where T : INumber<T>
{
   private const long DefaultPeriodUs = 5_000;
   private readonly Broadcaster<T> _hub = new();
   private readonly long _periodUs;
   private CancellationTokenSource? _run;
   private Task _generator = Task.CompletedTask;
   private long _next;   // index of the next sample on the simulated clock

   protected SyntheticSource(SignalMetadata metadata)
   {
      Metadata = metadata;
      // The period is rounded to whole microseconds and kept at least 1, so k × period always
      // advances. For example, 200 Hz gives 5000 µs, and no cadence gives the 5 ms default.
      _periodUs = metadata.Cadence is { } f ? Math.Max(1, (long)Math.Round(f.PeriodUs)) : DefaultPeriodUs;
      _hub.SubscribersChanged = OnSubscribersChanged;
   }

   public SignalMetadata Metadata { get; }

   /// <summary>Emit in (scaled) wall-clock time instead of as fast as possible.</summary>
   public bool RealTimePacing { get; set; }

   /// <summary>Simulation speed read live while paced; null runs at 1×.</summary>
   public TimeScale? TimeScale { get; set; }

   public virtual IAsyncEnumerable<Sample<T>> ToAsyncEnumerable(CancellationToken cancellationToken = default) =>
      _hub.Subscribe(cancellationToken);

   /// <summary>The value at <paramref name="seconds"/> since the start of the simulated clock.</summary>
   protected abstract T ValueAt(double seconds);

   private protected Broadcaster<T> Hub => _hub;

   private protected virtual bool Generates => true;

   // Called under the hub's lock.
   private void OnSubscribersChanged(int count)
   {
      // Sources that report Generates false (an unpaced ManualSource) never start a generator and
      // publish by other means.
      if (count > 0 && _run is null && Generates)
      {
         _run = new CancellationTokenSource();
         var token = _run.Token;
         // Chaining after the previous task means two generators never advance _next or publish at
         // the same time.
         var previous = _generator;   // a cancelled generator may still be in its burst: go on after it
         _generator = Task.Run(async () => { await previous; await Generate(token); });
      }
      else if (count == 0 && _run is not null)
      {
         // Clearing _run lets the next first subscriber start a new generator, which resumes from
         // _next.
         _run.Cancel();
         _run = null;
      }
   }

   private async Task Generate(CancellationToken ct)
   {
      var wall = Stopwatch.StartNew();
      double lastWallUs = 0;
      // The simulated clock resumes at the next unpublished sample rather than at zero.
      double simUs = _next * _periodUs;
      try
      {
         while (!ct.IsCancellationRequested)
         {
            double nowUs = wall.Elapsed.TotalMicroseconds;
            // Only the wall-time delta is scaled. A TimeScale change therefore alters the rate
            // from now on without jumping the simulated clock.
            simUs += (nowUs - lastWallUs) * (TimeScale?.Value ?? 1.0);
            lastWallUs = nowUs;
            // Unpaced, at most 64 samples go out per pass before yielding. Paced, every sample
            // whose time has been reached goes out, so a late wake-up emits a burst.
            for (int burst = 0; (!RealTimePacing && burst < 64) || (RealTimePacing && _next * _periodUs <= simUs); burst++)
            {
               // Timestamps are in µs and ValueAt takes seconds. For example, k = 200 at 5000 µs
               // is 1 000 000 µs, which is 1.0 s.
               long ts = _next++ * _periodUs;
               _hub.Publish(new Sample<T>(ts, ValueAt(ts / 1e6)));
            }
            // Unpaced, the simulated clock is pinned to the next sample, so switching pacing on
            // later does not release a backlog.
            if (!RealTimePacing) simUs = _next * _periodUs;
            // Paced, the loop wakes about every 2 ms. Cancellation during the delay throws and is
            // caught below.
            if (RealTimePacing) await Task.Delay(2, ct); else await Task.Yield();
         }
      }
      catch (OperationCanceledException) { }
   }
}

/// <summary><c>initial</c> before <c>stepAtSeconds</c>, <c>final</c> from it.</summary>
public sealed class StepSource<T>(SignalMetadata metadata, T initial, T final, double stepAtSeconds)
   : SyntheticSource<T>(metadata) where T : INumber<T>
{
   protected override T ValueAt(double seconds) => seconds < stepAtSeconds ? initial : final;
}

/// <summary><c>initial</c>, then rising by <c>slopePerSecond</c> from <c>startSeconds</c>.</summary>
public sealed class RampSource<T>(SignalMetadata metadata, T initial, T slopePerSecond, double startSeconds)
   : SyntheticSource<T>(metadata) where T : INumber<T>
{
   /// <summary>
   /// For an integer T, CreateTruncating drops the fraction of the elapsed seconds.
   /// </summary>
   protected override T ValueAt(double seconds) =>
      seconds < startSeconds ? initial : initial + slopePerSecond * T.CreateTruncating(seconds - startSeconds);
}

/// <summary><c>amplitude</c> for the first <c>duty</c> share of each period, else 0.</summary>
public sealed class SquareSource<T>(SignalMetadata metadata, T amplitude, double freqHz, double duty)
   : SyntheticSource<T>(metadata) where T : INumber<T>
{
   protected override T ValueAt(double seconds)
   {
      double phase = seconds * freqHz;
      // Only the fraction of the phase matters. For example, at 2 Hz and 0.3 s the phase is 0.6,
      // which is above a duty of 0.5, so the result is 0.
      return phase - Math.Floor(phase) < duty ? amplitude : T.Zero;
   }
}

/// <summary><c>peak</c> inside [atSeconds, atSeconds + widthSeconds), else <c>baseValue</c>.</summary>
public sealed class ImpulseSource<T>(SignalMetadata metadata, T baseValue, T peak, double atSeconds, double widthSeconds)
   : SyntheticSource<T>(metadata) where T : INumber<T>
{
   protected override T ValueAt(double seconds) =>
      seconds >= atSeconds && seconds < atSeconds + widthSeconds ? peak : baseValue;
}

/// <summary>
/// A value set by hand. Paced, it emits its current value at each tick; not paced, it publishes its
/// value when subscribed and again on every <see cref="Set"/>, at timestamp 0, so it never moves a
/// consumer's clock.
/// </summary>
public sealed class ManualSource<T>(SignalMetadata metadata, T initial) : SyntheticSource<T>(metadata)
   where T : INumber<T>
{
   private T _value = initial;

   public void Set(T value)
   {
      _value = value;
      // Paced, the new value is only picked up at the generator's next tick.
      if (!RealTimePacing) Hub.Publish(new Sample<T>(0, value));
   }

   public override IAsyncEnumerable<Sample<T>> ToAsyncEnumerable(CancellationToken cancellationToken = default) =>
      RealTimePacing ? base.ToAsyncEnumerable(cancellationToken)
         : Hub.Subscribe(cancellationToken, () => new Sample<T>(0, _value));

   private protected override bool Generates => RealTimePacing;

   protected override T ValueAt(double seconds) => _value;
}
