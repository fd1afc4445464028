using System.Numerics;
using EvraNix.Signals;
using Microsoft.Extensions.Logging;

namespace EvraNix.Drawing.Robotics;

/// <summary>
/// Runs a <see cref="PidController{T}"/> on two signals: every setpoint or measurement sample ticks it at
/// the newest timestamp seen, publishing the output to the sink and <see cref="SteeringMonitor"/> and the
/// error to <see cref="ErrorMonitor"/>. A sample no newer than the last tick re-evaluates at dt 0.
/// </summary>
public sealed class PidLoop<T> : IAsyncDisposable where T : IFloatingPointIeee754<T>
{
   private readonly object _gate = new();
   private readonly ISignal<T> _setpoint, _measurement;
   private readonly SignalSink<T> _outputSink;
   private readonly InProcessBus<T> _steering, _error;
   private readonly ILogger? _logger;
   private readonly TaskCompletionSource _subscribed = new(TaskCreationOptions.RunContinuationsAsynchronously);
   private CancellationTokenSource? _cts;
   private Task[] _pumps = [];
   private T _setpointValue, _measurementValue = T.Zero;
   private long _lastUs;
   private bool _ticked;

   public PidLoop(ISignal<T> setpoint, ISignal<T> measurement, PidController<T> pid, SignalSink<T> outputSink,
      T initialSetpoint, ILogger? logger = null)
   {
      (_setpoint, _measurement, Pid, _outputSink, _setpointValue, _logger) =
         (setpoint, measurement, pid, outputSink, initialSetpoint, logger);
      var meta = measurement.Metadata;
      _steering = new(new SignalMetadata("pid.output", new Uri("evranix://pid/output"), null, meta.Cadence));
      _error = new(new SignalMetadata("pid.error", new Uri("evranix://pid/error"), meta.Unit, meta.Cadence));
   }

   /// <summary>The controller, tunable live.</summary>
   public PidController<T> Pid { get; }

   /// <summary>Every output published.</summary>
   public ISignal<T> SteeringMonitor => _steering.Source;

   /// <summary>Every error (setpoint − measurement) computed.</summary>
   public ISignal<T> ErrorMonitor => _error.Source;

   /// <summary>Completes once the measurement signal is subscribed.</summary>
   public Task MeasurementSubscribed => _subscribed.Task;

   /// <summary>Starts one pump per input.</summary>
   public void Start(CancellationToken ct)
   {
      _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      var token = _cts.Token;
      _pumps = [Task.Run(() => Pump(_setpoint, true, token)), Task.Run(() => Pump(_measurement, false, token))];
   }

   private async Task Pump(ISignal<T> signal, bool isSetpoint, CancellationToken ct)
   {
      try
      {
         await using var samples = signal.ToAsyncEnumerable(ct).GetAsyncEnumerator(ct);
         var next = samples.MoveNextAsync();   // subscribes
         if (!isSetpoint) _subscribed.TrySetResult();
         while (await next.ConfigureAwait(false))
         {
            Tick(samples.Current, isSetpoint);
            next = samples.MoveNextAsync();
         }
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
      catch (Exception ex)
      {
         _logger?.LogError(ex, "PidLoop: {Input} pump faulted", isSetpoint ? "setpoint" : "measurement");
      }
   }

   private void Tick(Sample<T> sample, bool isSetpoint)
   {
      lock (_gate)
      {
         if (isSetpoint) _setpointValue = sample.Value; else _measurementValue = sample.Value;
         long ts = _ticked ? Math.Max(_lastUs, sample.TimestampUs) : sample.TimestampUs;
         var dt = _ticked ? T.CreateChecked(ts - _lastUs) / T.CreateChecked(1_000_000) : T.Zero;
         (_lastUs, _ticked) = (ts, true);
         var output = Pid.Update(_setpointValue, _measurementValue, dt, out _);
         _outputSink.Set(new(ts, output));
         _steering.Sink.Set(new(ts, output));
         _error.Sink.Set(new(ts, _setpointValue - _measurementValue));
      }
   }

   /// <summary>Stops the pumps and ends the monitors.</summary>
   public async ValueTask DisposeAsync()
   {
      _cts?.Cancel();
      await Task.WhenAll(_pumps).ConfigureAwait(false);
      _steering.Dispose();
      _error.Dispose();
      _cts?.Dispose();
   }
}
