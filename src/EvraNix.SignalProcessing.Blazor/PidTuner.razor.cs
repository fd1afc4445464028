using EvraNix.Drawing;
using EvraNix.Drawing.Robotics;
using EvraNix.Signals;
using Microsoft.AspNetCore.Components;
using SkiaSharp;

namespace EvraNix.SignalProcessing.Blazor;

/// <summary>
/// PID tuning workbench. Common chrome (Input / Target / gains+advanced) with two contexts.
///
/// Synthetic-bench tabs (no <see cref="MeasurementSource"/>) can run Open-loop (Input from a
/// synthetic source) or Closed-loop (Output → a self-contained synthetic plant), with a
/// selectable time scale. When a parent supplies <see cref="MeasurementSource"/>, the bench
/// bypasses both its own measurement source and the plant and runs closed-loop on the supplied
/// input against either the local Target constant (A, default 185) or, in Signal mode, the
/// supplied <see cref="SetpointSource"/>. Mode and time-scale controls hide in that context.
///
/// PID gains are pushed into the live controller on every render (<see cref="ApplyGainsLive"/>),
/// so editing them retunes on the fly without restarting. A runtime swap of the measurement or
/// setpoint source, or a Target mode change, rebuilds the loop.
/// </summary>
public partial class PidTuner : ComponentBase, IAsyncDisposable
{
    private const float DefaultTargetAmps = 185f;

    /// <summary>Optional measurement signal. When supplied, the bench runs closed-loop on it
    /// instead of its own synthetic source and plant.</summary>
    [Parameter] public ISignal<float>? MeasurementSource { get; set; }

    /// <summary>Optional signal driving the Target/setpoint when the Target mode is Signal
    /// (external-measurement mode only).</summary>
    [Parameter] public ISignal<float>? SetpointSource { get; set; }

    /// <summary>Notified once a started loop has subscribed to its measurement, so parent apps
    /// can enable actions that require live measurement data.</summary>
    [Parameter] public EventCallback OnMeasurementLoopReady { get; set; }

    // Target — what the PID regulates toward (internally generated manual/step/ramp/square/impulse).
    private sealed class SignalSpec { public SignalKind Kind { get; set; } public double Manual { get; set; } public double Final { get; set; } = 1.0; public double StepAt { get; set; } = 0.5; public double Slope { get; set; } = 1.0; public double FreqHz { get; set; } = 1.0; public double Duty { get; set; } = 0.5; public double PulseWidth { get; set; } = 0.1; }
    private readonly SignalSpec _sp = new SignalSpec { Kind = SignalKind.Step, Final = 10.0, StepAt = 0.5, Manual = 0.0 };

    // Input — what the PID reads (the measurement), in Open-loop mode.
    private readonly SignalSpec _meas = new(){ Kind = SignalKind.Manual, Manual = 0.0 };

    private bool _running, _advancedOpen;                       // _advancedOpen defaults false (collapsed); user expands per tab
    private LoopMode _mode = LoopMode.ClosedLoop;
    private TargetMode _targetMode = TargetMode.Constant;
    private PlantType _plantType = PlantType.FirstOrder;
    private float _targetConstant = DefaultTargetAmps;

    // Plant model parameters (closed-loop).
    private double _plantGain = 1.0, _plantTau = 0.3, _plantWn = 12.0, _plantZeta = 0.4;

    // PID gains (applied live) + advanced.
    private double _kp = 2.0, _ki = 4.0, _kd = 0.2;
    private double _outMin = -50.0, _outMax = 50.0, _tf = 0.02, _kaw = 1.0;

    /// <summary>
    /// 200000 µs per division is 0.2 s per division.
    /// </summary>
    private long _timebaseUsPerDiv = 200_000;   // 0.2 s/div
    private const double SampleRateHz = 200.0;  // synthetic sources' Frequency = their bus Hz

    // Controller timescale (sim speed), read live by the paced synthetic sources.
    private readonly TimeScale _timeScale = new TimeScale(1.0);
    private double TimeScaleValue { get => _timeScale.Value; set => _timeScale.Value = value; }
    /// <summary>Whether the oscilloscope offers its follow-live control in external-measurement
    /// mode (always offered on the synthetic bench).</summary>
    [Parameter] public bool ShowFollowLive { get; set; } = true;

    /// <summary>Ring capacity in points (per channel). Large default (200k) for a long rolling
    /// window; lower it on a memory-constrained host.</summary>
    [Parameter] public int RingCapacity { get; set; } = 200_000;

    private readonly List<ScopeChannel<float>> _channels = new();
    // ── External measurement mode (MeasurementSource supplied) ──────────────
    // When a parent app hands over a measurement signal, the bench bypasses its own
    // input source + plant and runs closed-loop on the supplied input. The Target is the
    // local constant unless Signal mode is chosen and a SetpointSource is supplied.
    private bool ExternalMeasurement => MeasurementSource is not null;
    /// <summary>
    /// Reading Metadata may throw, and the label then falls back to a generic text instead of
    /// failing the render.
    /// </summary>
    private string InputLabel() { try { return MeasurementSource is null ? "—" : Describe(MeasurementSource.Metadata); } catch { return "external signal"; } }
    private string SetpointSignalLabel() { try { return SetpointSource is null ? "—" : Describe(SetpointSource.Metadata); } catch { return "external signal"; } }
    private static string Describe(SignalMetadata m) => m.Name + (string.IsNullOrEmpty(m.Unit) ? "" : $" ({m.Unit})");

    /// <summary>
    /// An empty unit is stored as null, and every channel advertises the 200 Hz SampleRateHz.
    /// </summary>
    private static SignalMetadata Meta(string ch, string unit) => new(ch, new Uri($"inproc://pid/{ch}"), string.IsNullOrEmpty(unit) ? null : unit, Frequency<float>.FromHertz((float)SampleRateHz));

    private InProcessBus<float>? _plantYBus;             // closed-loop measurement producer (plant y), else null

    private ISignal<float> BuildSource(string ch, SignalSpec s, out ManualSource<float>? manual)
    {
        manual = null; var meta = Meta(ch, "");
        var src = s.Kind switch
        {
            SignalKind.Step   => (ISignal<float>)new StepSource<float>(meta, (float)s.Manual, (float)s.Final, s.StepAt),
            SignalKind.Ramp   => new RampSource<float>(meta, (float)s.Manual, (float)s.Slope, 0),
            SignalKind.Square => new SquareSource<float>(meta, (float)s.Final, s.FreqHz, s.Duty),
            SignalKind.Impulse=> new ImpulseSource<float>(meta, (float)s.Manual, (float)s.Final, s.StepAt, s.PulseWidth),
            _                 => manual = new ManualSource<float>(meta, (float)s.Manual),
        };
        // Only sources deriving from SyntheticSource are paced. They share _timeScale, so changing
        // the sim speed affects them live.
        if (src is SyntheticSource<float> syn) { syn.RealTimePacing = true; syn.TimeScale = _timeScale; }   // pace to sim speed
        return src;
    }

    private IPlant<float> BuildPlant() => _plantType switch
    {
        PlantType.Integrator => new IntegratorPlant<float>((float)_plantGain),
        PlantType.SecondOrder => new SecondOrderPlant<float>((float)_plantGain, (float)_plantWn, (float)_plantZeta),
        _ => new FirstOrderPlant<float>((float)_plantGain, (float)Math.Max(0.001, _plantTau)),
    };

    private PidController<float> BuildPid()
    {
        var pid = PidController<float>.Create((float)_kp, (float)_ki, (float)_kd, (float)_outMin, (float)_outMax, 10);
        pid.DerivativeFilterTime = (float)_tf;
        pid.AntiWindupGain = (float)_kaw;
        return pid;
    }

    private async Task ToggleRun()
    {
        if (_running) await StopLoop(); else await StartLoop();
    }

    private async Task StartLoop()
    {
        // External-measurement mode runs closed-loop on the supplied input regardless of the
        // UI mode setting. Synthetic-bench mode (no MeasurementSource) honors the Open/Closed toggle.
        await StopLoop();
        // Channels bound to the old sources are dropped so the scope only shows the new loop.
        _channels.Clear();

        ISignal<float> sp;
        float initialSetpoint;
        if (ExternalMeasurement)
        {
            if (_targetMode == TargetMode.Signal && SetpointSource is not null)
            {
                sp = SetpointSource;
                _spManual = null;
                // In Signal mode the supplied source provides the setpoint, so the loop starts
                // from zero until it reports a value.
                initialSetpoint = 0f;
            }
            else
            {
                var spMeta = Meta("target", "");
                _spManual = new ManualSource<float>(spMeta, _targetConstant);
                sp = _spManual;
                initialSetpoint = _targetConstant;
            }
        }
        else
        {
            sp = BuildSource("target", _sp, out _spManual);
            // Manual is the initial level for the step, ramp and impulse kinds.
            initialSetpoint = (float)_sp.Manual;
        }

        var steeringBus = new InProcessBus<float>(Meta("output", ""));
        ISignal<float> fb; bool synthetic = false;
        if (ExternalMeasurement)
        {
            fb = MeasurementSource!;                     // user-supplied input closes the loop
            _measManual = null;
            _plantYBus = null;
        }
        else if (_mode == LoopMode.OpenLoop)
        {
            fb = BuildSource("input", _meas, out _measManual);
        }
        else                                             // closed loop: drive a synthetic process
        {
            _plantYBus = new InProcessBus<float>(Meta("plant_y", ""));
            fb = _plantYBus.Source; _measManual = null; synthetic = true;
        }
        var pid = BuildPid();
        _loop = new PidLoop<float>(sp, fb, pid, steeringBus.Sink, initialSetpoint, logger: null);
        // These bound values let later renders and parameter updates tell whether a rebuild or a
        // live setpoint update is needed.
        _boundMeasurement = MeasurementSource; _boundSetpoint = SetpointSource;
        _boundTargetMode = _targetMode; _boundTargetConstant = _targetConstant;
        _cts = new CancellationTokenSource();
        if (synthetic)
        {
            var ct = _cts.Token;
            // The pump shares the loop's token, so cancelling in StopLoop ends both.
            _plantTask = Task.Run(() => PumpPlant(steeringBus, ct), ct);   // Output drives the plant on this same clock
        }

        AddChannel("Input", SKColors.Cyan, fb, false);
        AddChannel("Target", SKColors.Lime, sp, true);
        AddChannel("Output", SKColors.Magenta, _loop.SteeringMonitor, false);
        AddChannel("Error", SKColors.Orange, _loop.ErrorMonitor, false);

        _loop.Start(_cts.Token);
        _running = true;
        if (OnMeasurementLoopReady.HasDelegate)
        {
            // Capture the loop now, so a later restart that replaces _loop does not change which
            // subscription is awaited.
            var loop = _loop;
            _ = Task.Run(async () =>
            {
                // A loop stopped before it subscribed cancels this wait, and the callback is then
                // never raised.
                try { await loop.MeasurementSubscribed.ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                // The callback is marshalled back onto the component's dispatcher, because this
                // code runs on a pool thread.
                await InvokeAsync(() => OnMeasurementLoopReady.InvokeAsync());
            });
        }
    }

    // The plant pumps the steering bus's own read end: each Output sample is pulled at its
    // timestamp, stepped through the plant and republished on the same clock as the
    // measurement (= plantYBus.Source). dt is the inter-sample gap, so the plant stays on the
    // sources' simulated clock even at a changed time scale.
    private async Task PumpPlant(InProcessBus<float> plantU, CancellationToken ct)
    {
        var plant = BuildPlant();
        // The bus is assigned before Task.Run starts this method, and StopLoop waits for this task
        // before a restart replaces the bus.
        var plantY = _plantYBus!;
        long lastTs = -1;
        try
        {
            await foreach (var s in plantU.Source.ToAsyncEnumerable(ct).ConfigureAwait(false))
            {
                // The first sample has no predecessor, so it steps 0.005 s, one period at the 200
                // Hz SampleRateHz. After that dt is the timestamp gap, for example 5000 µs / 1e6 =
                // 0.005 s.
                float dt = lastTs < 0 ? 0.005f : (s.TimestampUs - lastTs) / 1_000_000f;  // real inter-sample gap
                lastTs = s.TimestampUs;
                // A sample at the same or an earlier timestamp is skipped without stepping the
                // plant. lastTs is still updated, so the next gap is measured from it.
                if (dt <= 0f) continue;                                        // idempotent republish; no step
                // A NaN or infinite Output is treated as zero, so one bad sample cannot leave the
                // plant state permanently non-finite.
                float u = float.IsFinite(s.Value) ? s.Value : 0f;
                float y = plant.Step(u, dt);
                plantY.Sink.Set(new Sample<float>(s.TimestampUs, y));
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch { /* ignore */ }
    }

    private void AddChannel(string label, SKColor color, ISignal<float> src, bool dashed) =>
        _channels.Add(new ScopeChannel<float>
        {
            Source = src, Buffer = new RingBuffer<float>(RingCapacity, true),
            Label = label, Color = color, Dashed = dashed, AutoRange = true,
        });

    private async Task StopLoop()
    {
        // Cancel first, so the loop and the plant pump both stop reading before they are disposed
        // and awaited.
        _cts?.Cancel();
        if (_loop is not null)
        {
            try { await _loop.DisposeAsync(); }
            catch { /* ignore */ }
            _loop = null;
        }
        // The plant task is awaited before the token source is disposed, so it never observes a
        // disposed token.
        if (_plantTask is not null) { try { await _plantTask; } catch { /* ignore */ } _plantTask = null; }
        _cts?.Dispose(); _cts = null; _running = false;
    }

    private void ResetIntegrator() { _loop?.Pid.Reset(); }

    private PidLoop<float>? _loop;
    private CancellationTokenSource? _cts;
    private Task? _plantTask;
    private ManualSource<float>? _spManual, _measManual;    // manual sources of the running loop, else null
    private ISignal<float>? _boundMeasurement, _boundSetpoint;
    private TargetMode _boundTargetMode;
    private float _boundTargetConstant;

    protected override async Task OnParametersSetAsync()
    {
        // A runtime measurement/setpoint source swap means different sources → rebuild.
        if (_running && (!ReferenceEquals(_boundMeasurement, MeasurementSource) || !ReferenceEquals(_boundSetpoint, SetpointSource)))
            await StartLoop();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        ApplyGainsLive();                                   // no-op if loop not running
        // Target-mode tracking only applies in external-measurement mode. The synthetic bench
        // picks up target changes on the next start.
        if (!_running || !ExternalMeasurement) return;
        // A target mode change rebuilds the loop; a constant change goes into the live setpoint.
        if (_targetMode != _boundTargetMode)
        {
            // Switching between Constant and Signal changes which source feeds the setpoint, so
            // the loop is rebuilt rather than patched.
            await StartLoop();
            return;
        }
        if (_targetMode == TargetMode.Constant && _targetConstant != _boundTargetConstant)
        {
            // _spManual is null when the setpoint comes from SetpointSource, so the
            // null-conditional call does nothing in that case.
            _spManual?.Set(_targetConstant);
            _boundTargetConstant = _targetConstant;
        }
    }

    private void ApplyGainsLive()
    {
        var pid = _loop?.Pid;
        if (pid is null) return;
        // Only push output limits once the range is valid, skipping transient mid-edit states.
        if (_outMin < _outMax) { pid.OutputMin = (float)_outMin; pid.OutputMax = (float)_outMax; }
        pid.Kp = (float)_kp; pid.Ki = (float)_ki; pid.Kd = (float)_kd;
        pid.DerivativeFilterTime = (float)_tf; pid.AntiWindupGain = (float)_kaw;
    }

    public async ValueTask DisposeAsync()
    {
        await StopLoop();
    }

    public enum LoopMode { OpenLoop, ClosedLoop }

    public enum PlantType { FirstOrder, Integrator, SecondOrder }

    public enum SignalKind { Manual, Step, Ramp, Square, Impulse }

    public enum TargetMode { Constant, Signal }
}
