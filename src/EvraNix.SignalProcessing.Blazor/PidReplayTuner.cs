/*
 * Replays a recorded measurement column through a PID controller whose gains and target the user
 * edits, and charts the result in three oscilloscope panes: input with target, error, and output
 * with its two limit guides. OnParametersSetAsync records which columns are bound, calls Build
 * once at least two samples exist, then calls Recompute. Each numeric field and the target toggle
 * writes its backing field and calls Recompute. Recompute validates the gains and skips the replay
 * when nothing changed since the last applied state; otherwise it runs the analysis, refills the
 * rings, rebuilds the summary and cursor readout, and raises GainsChanged. The panes share _view
 * through ApplyView, and every bus made by Channel is closed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SkiaSharp;
using EvraNix.Drawing;
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor;

/// <summary>
/// Replays a recorded signal through a candidate <see cref="PidGains"/> and charts the controller's trace over
/// the whole recording. <para><b>The input trace is the recorded measurement column itself.</b> There is no
/// physical plant driving it; the PID is run open-loop over the recording.</para>
/// <para>Three stacked panes share one time window — Input+Target, Error, Output+limits — and each
/// pane's zoom/pan or cursor is fanned out to its two siblings.</para>
/// <para><b>Target per panel</b>: constant, or recorded (<see cref="Setpoint"/>; the toggle appears only
/// when one is bound).</para>
/// <para>Every numeric input commits with Immediate + DebounceInterval 150 ms. Invalid gains leave the last
/// result on screen with an alert.</para>
/// </summary>
public sealed partial class PidReplayTuner : ComponentBase, IDisposable
{
    // Every input commits 150 ms after the last keystroke, so a fast typist yields one recompute instead of
    // one per digit.
    private const double DebounceMs = 150;

    // Pane trace colours. LabelColorCss is the cursor readout's lighter "t" cell.
    private const string InputColorCss = "#00E5FF";
    private const string TargetColorCss = "#7CFC00";
    private const string ErrorColorCss = "#FFA726";
    private const string OutputColorCss = "#FF66FF";
    /// <summary>
    /// Used only for the OutMin / OutMax swatch in the Output pane header.
    /// </summary>
    private const string GuideColorCss = "#909090";
    private const string LabelColorCss = "#B0B0B0";

    // Invariant display formats.
    private const string AmpFormat = "0.0";
    /// <summary>
    /// AmpFormat formats every cursor value and the constant target. MsFormat formats the recompute
    /// time in the summary. Both keep one decimal.
    /// </summary>
    private const string MsFormat = "0.0";

    // Fixed-scale placement: a channel's range spans from ExtremeTopFraction to the bottom fraction of the
    // pane's divisions. MinZoomSpanUs is the narrowest zoom window.
    private const float ExtremeTopFraction = 0.1f;
    /// <summary>
    /// With 0.9 the range ends one tenth above the pane floor. The time-axis variant stops at 0.8,
    /// which leaves two tenths below the range.
    /// </summary>
    private const float ExtremeBottomFraction = 0.9f;
    private const float ExtremeBottomFractionWithTimeAxis = 0.8f;
    /// <summary>
    /// Vertical divisions per pane; SetScale divides the channel's span across the usable share of
    /// these.
    /// </summary>
    private const int Divisions = 10;
    /// <summary>
    /// Also the floor for the cursor readout's nearest-sample search half-width.
    /// </summary>
    private const long MinZoomSpanUs = 1000;

    /// <summary>
    /// SVG path markup for the three toolbar buttons, handed unchanged to MudIconButton's Icon
    /// parameter.
    /// </summary>
    private const string FitIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 4h3c1.1 0 2 .9 2 2v2h-2V6h-3V4zM4 8V6h3V4H4c-1.1 0-2 .9-2 2v2h2zm16 8v2h-3v2h3c1.1 0 2-.9 2-2v-2h-2zM7 18H4v-2H2v2c0 1.1.9 2 2 2h3v-2zM18 8H6v8h12V8z\"/>";
    private const string ZoomInIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/><path d=\"M12 10h-2v2H9v-2H7V9h2V7h1v2h2v1z\"/>";
    private const string ZoomOutIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14zM7 9h5v1H7z\"/>";

    /// <summary>
    /// Emitted by BuildRenderTree on every render; the summary-head class styles rows whose value
    /// is empty, which BuildControlPanel renders as section headings.
    /// </summary>
    private const string SummaryStyle = "<style>\n    .pid-replay-summary { width: 100%; border-collapse: collapse; font-variant-numeric: tabular-nums; }\n    .pid-replay-summary td { padding: 1px 4px 1px 0; font-size: 0.8125rem; vertical-align: top; }\n    .pid-replay-summary td:last-child { text-align: right; white-space: nowrap; }\n    .pid-replay-summary .pid-replay-summary-head {\n        padding-top: 6px; font-size: 0.7rem; letter-spacing: .04em;\n        text-transform: uppercase; color: #8A8A8A; text-align: left;\n    }\n</style>";

    #region Fields

    /// <summary>
    /// Read only in OnInitialized, so a later change to this parameter does not reset the constant
    /// target field.
    /// </summary>
    [Parameter] public float DefaultTargetConstant { get; set; } = 185f;
    /// <summary>
    /// Fewer than two samples shows an alert and replays nothing; each tick's dt is taken from
    /// consecutive timestamps.
    /// </summary>
    [Parameter, EditorRequired] public ReadOnlyMemory<Sample<float>> Measurement { get; set; }

    /// <summary>
    /// The recorded target column the target panel's "Recorded" source replays; the toggle appears only when
    /// it is non-empty.
    /// </summary>
    [Parameter] public ReadOnlyMemory<Sample<float>> Setpoint { get; set; }

    /// <summary>
    /// Also decides whether the Recorded mode is honoured: Recompute falls back to the constant
    /// when this is false.
    /// </summary>
    private bool HasRecordedSetpoint => !Setpoint.IsEmpty;

    /// <summary>
    /// Seeds the seven controller fields, re-seeding them whenever a different value arrives.
    /// <see cref="GainsChanged"/> is raised after each successful recompute.
    /// </summary>
    [Parameter] public PidGains? Gains { get; set; }
    /// <summary>
    /// Invoked only after a replay actually ran, with the gains value as it stands after the
    /// analysis has run.
    /// </summary>
    [Parameter] public EventCallback<PidGains> GainsChanged { get; set; }

    /// <summary>The input trace's label in the cursor readout and the summary.</summary>
    [Parameter] public string MeasurementLabel { get; set; } = "Input";

    /// <summary>The unit of the input, target and error readouts.
    /// Empty leaves the bare values.</summary>
    [Parameter] public string MeasurementUnit { get; set; } = "";

    /// <summary>The Output pane's unit.</summary>
    [Parameter] public string OutputUnit { get; set; } = "";

    /// <summary>The recorded target's toggle label.</summary>
    [Parameter] public string SetpointLabel { get; set; } = "Recorded";

    /// <summary>
    /// Height of each of the three stacked panes.
    /// </summary>
    [Parameter] public int PaneHeight { get; set; } = 200;
    /// <summary>
    /// Only Recompute changes this, and only once the panes are built.
    /// </summary>
    private bool _gainsValid = true;  // false while the gains are invalid — shows the alert

    /// <summary>
    /// Recompute does nothing while this is null.
    /// </summary>
    private PidReplayAnalysis? _analysis;
    /// <summary>
    /// Six rings feed the panes. The error ring has no ScopeChannel field here, and Recompute
    /// checks only the input ring for null; the others are dereferenced with the null-forgiving
    /// operator.
    /// </summary>
    private RingBuffer<float>? _inputRing;
    private RingBuffer<float>? _targetRing;
    private RingBuffer<float>? _errorRing;
    private RingBuffer<float>? _outputRing;
    private RingBuffer<float>? _outMinRing;
    private RingBuffer<float>? _outMaxRing;
    private ScopeChannel<float>? _inputChannel;
    private ScopeChannel<float>? _targetChannel;
    private ScopeChannel<float>? _outputChannel;
    private ScopeChannel<float>? _outMinChannel;
    private ScopeChannel<float>? _outMaxChannel;
    private Oscilloscope<float>? _paneInput;
    private Oscilloscope<float>? _paneError;
    private Oscilloscope<float>? _paneOutput;
    /// <summary>
    /// Captured through reference capture so RevalidateLimits can rerun each limit field's
    /// validation after the other one changes.
    /// </summary>
    private MudNumericField<float>? _outMinField;
    private MudNumericField<float>? _outMaxField;

    /// <summary>
    /// Snapshots of the last bound columns. ReadOnlyMemory equality compares the underlying region,
    /// not its contents, so a new array with the same values counts as a change, and contents
    /// edited in place do not.
    /// </summary>
    private ReadOnlyMemory<Sample<float>> _boundMeasurement;
    private ReadOnlyMemory<Sample<float>> _boundSetpoint;
    private PidGains? _boundGains;
    /// <summary>
    /// False until Build has run for a column of two or more samples; reset when a too-short column
    /// arrives.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Consumed once by OnAfterRender, which frames the panes over the whole recording.
    /// </summary>
    private bool _needFit;

    // What the last recompute ran with, so an unchanged commit does not replay again.
    private PidGains _appliedGains;
    private TargetMode _appliedTargetMode;
    private float _appliedConstant;
    /// <summary>
    /// False until the first replay, which forces that first replay regardless of the other
    /// comparisons.
    /// </summary>
    private bool _hasResult;
    /// <summary>
    /// Covers the analysis run and the ring refill, not the summary or the readout.
    /// </summary>
    private double _elapsedMs;

    // The whole recording's extent in µs; the shared window all three panes show.
    private long _firstUs;
    private long _lastUs;
    private long _spanUs;
    /// <summary>
    /// Default (empty) until ApplyView first sets it; ZoomBy falls back to the full window while it
    /// is empty.
    /// </summary>
    private ScopeWindow _view;

    /// <summary>
    /// These lists are passed as the panes' Channels parameter, so their contents decide what each
    /// pane draws.
    /// </summary>
    private readonly List<ScopeChannel<float>> _inputPaneChannels = new(2);    // Input + Target
    private readonly List<ScopeChannel<float>> _errorPaneChannels = new(1);
    private readonly List<ScopeChannel<float>> _outputPaneChannels = new(3);
    /// <summary>
    /// A row with an empty value is drawn as a spanning section heading rather than as a
    /// label/value pair.
    /// </summary>
    private readonly List<(string Label, string Value)> _summaryRows = new(9);
    /// <summary>
    /// When empty, the chart panel shows a hint in place of the readout.
    /// </summary>
    private readonly List<(string Trace, string Value, string Color)> _cursorCells = new(5);
    // Every bus created for a channel stays registered so Dispose can close it.
    private readonly List<InProcessBus<float>> _buses = new(6);
    // Read scratch for the cursor readouts.
    private readonly Sample<float>[] _cursorScratch = new Sample<float>[256];
    private long _cursorUs = -1L;             // measurement timestamp shown on the readouts, -1 = unset
    /// <summary>
    /// Passed to every pane as TimebaseUsPerDiv: 200 ms per division.
    /// </summary>
    private long _timebaseUsPerDiv = 200_000;

    #endregion

    #region Target and controller fields — each numeric field commits on its own

    /// <summary>How the controller's measurement target is chosen.</summary>
    public enum TargetMode
    {
        /// <summary>A constant target.</summary>
        Constant,
        /// <summary>Replay <see cref="Setpoint"/>, the recorded setpoint column (hidden when none is bound).</summary>
        Recorded
    }

    /// <summary>The target panel's toggle: constant (default) or <see cref="SetpointLabel"/>.</summary>
    private TargetMode _targetMode = TargetMode.Constant;

    /// <summary>The constant target's field.</summary>
    private float _targetConstant;

    // Bindable fields for the controller columns; each field's change handler commits the recompute.
    private float _kp, _ki, _kd;
    /// <summary>
    /// Validated against each other by ValidateOutMin and ValidateOutMax.
    /// </summary>
    private float _outMin, _outMax;
    /// <summary>
    /// Validated as finite and non-negative by the Tf and Kaw fields.
    /// </summary>
    private float _tf, _kaw;

    #endregion

    #region Logger

    /// <summary>
    /// Injected by the framework; null-forgiving because injection happens before any lifecycle
    /// method runs.
    /// </summary>
    [Inject] private ILogger<PidReplayTuner> Logger { get; set; } = null!;

    #endregion

    #region Field validation and labels

    // A NaN gain would blank the panes with no message, so each gains field gets its own error and
    // the recompute stops while any is set.
    private static string? ValidateFinite(float value) =>
        float.IsFinite(value) ? null : FiniteErrorText;
    /// <summary>
    /// Used by the Tf and Kaw fields; zero passes, negatives and NaN fail.
    /// </summary>
    private static string? ValidateNonNegative(float value) =>
        (float.IsFinite(value) && value >= 0) ? null : NonNegativeErrorText;
    /// <summary>
    /// Each limit validator reads the other limit's field as well as its own value. For example,
    /// OutMin 10 with OutMax 10 fails, because the minimum must be strictly below the maximum.
    /// </summary>
    private string? ValidateOutMin(float value) =>
        !float.IsFinite(value) || !float.IsFinite(_outMax) || value >= _outMax ? LimitsErrorText : null;
    private string? ValidateOutMax(float value) =>
        !float.IsFinite(value) || !float.IsFinite(_outMin) || _outMin >= value ? LimitsErrorText : null;
    /// <summary>
    /// A single message shared by both limit fields, since either one can be the field at fault.
    /// </summary>
    private const string LimitsErrorText = "OutMin must be below OutMax, and both must be finite numbers.";
    private const string NonNegativeErrorText = "Must be a finite number and not negative.";
    private const string FiniteErrorText = "Must be a finite number.";

    // The constant target's label with the unit beside it when one is known.
    private string ConstantTargetLabel => !string.IsNullOrEmpty(MeasurementUnit) ? $"Target ({MeasurementUnit})" : "Target";

    #endregion

    #region Lifecycle — seed the gains fields, then (re)compute once a measurement is bound

    /// <summary>
    /// The fields are seeded before the first parameter pass. _boundGains stays null here, so a
    /// non-null Gains is seeded again and recorded on the first OnParametersSetAsync; no recompute
    /// runs then because _built is still false.
    /// </summary>
    protected override void OnInitialized()
    {
        var seed = Gains ?? PidGains.Default;
        SeedFieldsFrom(in seed);
        _targetConstant = DefaultTargetConstant;
    }

    // The panes are built only once there is something to fit: a zero-sample column is the empty state, a
    // single sample the too-short state (dt needs two timestamps).
    protected override async Task OnParametersSetAsync()
    {
        // External gains re-seed the fields only when the value actually changed — otherwise the parameter
        // set echoing our own commit would fight the field the user is editing.
        if (Gains is { } g && g != _boundGains)
        {
            // Recorded before seeding, so the same value arriving later is ignored.
            _boundGains = g;
            SeedFieldsFrom(in g);
            if (_built)
            {
                // Only once built; before that, the Build-then-Recompute step below covers the
                // first replay.
                await Recompute();
            }
        }

        // Region identity, not content; see the note on the bound snapshots.
        var unchanged = Measurement.Equals(_boundMeasurement) && Setpoint.Equals(_boundSetpoint);
        if (_built && unchanged)
        {
            return;   // neither bound column changed
        }

        _boundMeasurement = Measurement;
        _boundSetpoint = Setpoint;
        // The alert is chosen from Measurement.Length in BuildRenderTree; clearing _built stops
        // gain changes from replaying stale state.
        if (Measurement.Length < 2)
        {
            _built = false;
            Logger.LogInformation(
                "PidReplayTuner: {Samples} sample(s) — too few to replay a PID (dt comes from consecutive timestamps)",
                Measurement.Length);
            return;
        }

        // Build must come first, because Recompute does nothing until _built, _inputRing and
        // _analysis are set.
        Build();
        await Recompute();
    }

    // Seeds the backing fields from one gains value. Does not recompute.
    private void SeedFieldsFrom(in PidGains g)
    {
        _kp = g.Kp;
        _ki = g.Ki;
        _kd = g.Kd;
        _outMin = g.OutputMin;
        _outMax = g.OutputMax;
        _tf = g.DerivativeFilterTime;
        _kaw = g.AntiWindupGain;
    }

    // The live controller gains, assembled from the fields — read once per recompute.
    private PidGains CurrentGains() => new(_kp, _ki, _kd, _outMin, _outMax, _tf, _kaw);

    // Revalidate the two output-limit fields against each other: OutMin's validator reads _outMax's current
    // value, so a change to either re-evaluates both.
    private async Task RevalidateLimits()
    {
        // Either field is null before its first render has captured it; validation is then skipped
        // for that field.
        if (_outMinField is not null) await _outMinField.ValidateAsync();
        if (_outMaxField is not null) await _outMaxField.ValidateAsync();
    }

    // Frames all three panes over the full recording once they exist.
    protected override void OnAfterRender(bool firstRender)
    {
        // Runs after each render but acts only while _needFit is set and the input pane has been
        // captured, so framing waits for the pane references to exist.
        if (!_needFit || !_built || _paneInput is null) return;
        _needFit = false;
        // Fits to the recording's first and last timestamps and pushes that window to all three
        // panes.
        ApplyView(FullWindow());
        Logger.LogDebug("PidReplayTuner: framed all three panes over the full recording");
        // _view changed after this render, so another render is needed to update the toolbar's
        // span readout; _needFit is already cleared, so this does not loop.
        StateHasChanged();
    }

    #endregion

    #region Buses — create one per channel, dispose them all

    public void Dispose()
    {
        // Only the buses need explicit cleanup; rings and channels are left to the collector.
        DisposeBuses();
    }

    /// <summary>
    /// Logs and continues on a faulting bus, so later buses are still disposed.
    /// </summary>
    private void DisposeBuses()
    {
        // Per bus, not as one guarded block: one bus's faulting Dispose must not skip the rest of the set.
        for (var i = 0; i < _buses.Count; i++)
        {
            try { _buses[i].Dispose(); }
            catch (Exception ex) { Logger.LogWarning(ex, "PidReplayTuner: disposing a channel bus faulted"); }
        }

        // Clearing the list makes a second Dispose a no-op.
        _buses.Clear();
    }

    /// <summary>
    /// Every call registers a new bus in _buses. The cadence is omitted when cadenceHz is zero or
    /// negative, and an empty unit becomes null in the metadata.
    /// </summary>
    private ScopeChannel<float> Channel(string name, string unit, string colorCss, RingBuffer<float> ring, bool dashed, double cadenceHz)
    {
        // Escaping keeps a name containing spaces or slashes as a single path segment of the URI.
        var uri = new Uri("inproc://pid-replay/" + Uri.EscapeDataString(name));
        Frequency<float>? cadence = cadenceHz > 0 ? Frequency<float>.FromHertz((float)cadenceHz) : null;
        var bus = new InProcessBus<float>(new SignalMetadata(name, uri, string.IsNullOrEmpty(unit) ? null : unit, cadence));
        _buses.Add(bus);
        // AutoRange is off because SetScale sets VoltsPerDiv and YOffset explicitly after each
        // replay.
        return new ScopeChannel<float>
        {
            Source = bus.Source,
            Buffer = ring,
            Label = name,
            Color = SKColor.Parse(colorCss),
            Dashed = dashed,
            AutoRange = false
        };
    }

    #endregion

    #region Recompute — replay, refill the five rings, then summary + scales

    // Every recompute replays the whole recording at the live gains. It runs only when the gains or the
    // target actually changed since the last one. Invalid gains never recompute: the last result stays on
    // screen with an alert, since a NaN gain would blank the panes with no message.
    private async Task Recompute()
    {
        // Before Build has run, commits only update the backing fields; the first replay comes
        // from OnParametersSetAsync.
        if (_built && _inputRing is not null && _analysis is not null)
        {
            // Runs before the gains are read, so the red marks on the limit fields reflect the
            // current pair even when no replay follows.
            await RevalidateLimits();

            var gains = CurrentGains();
            // Validity is decided by PidGains.IsValid. Failing it leaves the rings, summary and
            // readout exactly as the last replay left them.
            if (!gains.IsValid)
            {
                _gainsValid = false;
                Logger.LogWarning(
                    "PidReplayTuner: refusing to recompute — invalid gains Kp={Kp} Ki={Ki} Kd={Kd} out=[{OutMin},{OutMax}] Tf={Tf} Kaw={Kaw}; the last valid result stays on screen",
                    gains.Kp, gains.Ki, gains.Kd, gains.OutputMin, gains.OutputMax,
                    gains.DerivativeFilterTime, gains.AntiWindupGain);
            }
            else
            {
                _gainsValid = true;
                // In Recorded mode the constant is ignored. Example: Constant 185 changed to
                // Constant 190 counts as a change; Recorded to Recorded never does; any switch of
                // mode always does.
                var targetChanged = !(_targetMode == _appliedTargetMode
                                      && (_targetMode == TargetMode.Recorded
                                          || _targetConstant == _appliedConstant));
                // A debounced commit of an unchanged value reaches this test and ends here without
                // replaying.
                if (!_hasResult || gains != _appliedGains || targetChanged)
                {
                    var started = Stopwatch.GetTimestamp();
                    var measurement = Measurement.Span;
                    // Recorded mode with no setpoint bound falls back to the constant target,
                    // because the toggle that could leave Recorded is hidden.
                    var useRecorded = _targetMode == TargetMode.Recorded && HasRecordedSetpoint;
                    // Gains goes in by ref, so everything below — the rings, _appliedGains, the
                    // log and GainsChanged — uses the value Run leaves in it.
                    var result = useRecorded
                        ? _analysis.Run(measurement, Setpoint.Span, ref gains)
                        : _analysis.Run(measurement, _targetConstant, ref gains);
                    // Called before _appliedGains is updated, so the refill can compare the new
                    // limits with the previous ones.
                    RefillDerivedRings(in result, in gains, targetChanged, useRecorded);
                    // Measured before the summary is built, because BuildSummary prints this
                    // value.
                    _elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;

                    _hasResult = true;
                    _appliedGains = gains;
                    _appliedTargetMode = _targetMode;
                    _appliedConstant = _targetConstant;
                    BuildSummary(in result, measurement.Length);
                    // An active cursor is re-read so its cells show values from the new replay.
                    if (_cursorUs >= 0)
                    {
                        UpdateCursorReadout();
                    }

                    Logger.LogInformation(
                        "PidReplayTuner: recompute {Samples} samples in {ElapsedMs:0.0} ms → {Ticks} ticks; target={TargetMode} saturated={SaturatedPercent:0.0}% gains Kp={Kp} Ki={Ki} Kd={Kd} out=[{OutMin},{OutMax}] Tf={Tf} Kaw={Kaw}",
                        Measurement.Length, _elapsedMs, result.Ticks,
                        useRecorded ? SetpointLabel : $"constant {_targetConstant}",
                        result.SaturatedFraction * 100f, gains.Kp, gains.Ki, gains.Kd, gains.OutputMin, gains.OutputMax,
                        gains.DerivativeFilterTime, gains.AntiWindupGain);
                    // Skipped when no handler is bound. A parent that echoes the value back is
                    // ignored by the _boundGains check, because the echoed value equals what was
                    // just recorded.
                    if (GainsChanged.HasDelegate)
                    {
                        await GainsChanged.InvokeAsync(gains);
                    }
                }
            }
        }
    }

    // Output and error always change with a replay; the limit guides only when the limits moved, the
    // target only when it changed.
    private void RefillDerivedRings(in PidReplayResult result, in PidGains gains, bool targetChanged, bool useRecorded)
    {
        // Output and error are refilled on every replay.
        PidReplayRings.RefillDerived(_outputRing!, _errorRing!, in result);
        // The guides are refilled when they are empty, on the first replay, or when either limit
        // differs from the previous applied gains.
        if (_outMinRing!.Count == 0 || gains.OutputMin != _appliedGains.OutputMin
            || gains.OutputMax != _appliedGains.OutputMax || !_hasResult)
        {
            PidReplayRings.RefillGuides(_outMinRing, _outMaxRing!, in gains, _firstUs, _lastUs);
        }

        // Refilled when the target changed or the ring is still empty; in Constant mode the target
        // is drawn as a level line between the first and last timestamps.
        if (targetChanged || _targetRing!.Count == 0)
        {
            // Both the recorded column and the constant are passed; useRecorded picks which one
            // fills the ring.
            PidReplayRings.FillTarget(_targetRing!, Setpoint.Span, useRecorded, _targetConstant, _firstUs, _lastUs);
        }

        // Rescales after the refill, so the scales match the new traces.
        ApplyFixedScales(in result, in gains, useRecorded);
    }

    // Places [lo, hi] between ExtremeTopFraction and bottomFraction of the pane's divisions.
    private static void SetScale(ScopeChannel<float> channel, float lo, float hi, float bottomFraction)
    {
        // The span floor keeps a flat trace (lo equal to hi) from dividing by zero. Example: lo 0,
        // hi 100, bottomFraction 0.9 gives usable 0.8, VoltsPerDiv 100/(10*0.8)=12.5, and YOffset
        // 0-(0.5-0.9)*100/0.8=50.
        var span = MathF.Max(hi - lo, 0.001f);
        var usable = bottomFraction - ExtremeTopFraction;
        channel.VoltsPerDiv = span / (Divisions * usable);
        channel.YOffset = lo - (0.5f - bottomFraction) * span / usable;
    }

    #endregion

    #region View — one shared window for the three panes

    /// <summary>
    /// Below two seconds the window is shown in whole milliseconds, otherwise in seconds: 1,500,000
    /// µs reads "showing 1500 ms" and 2,500,000 µs reads "showing 2.50 s".
    /// </summary>
    private string XSpanReadout
    {
        get
        {
            var spanUs = _view.SpanUs;
            if (spanUs <= 0) return "—";
            var inv = CultureInfo.InvariantCulture;
            return spanUs < 2_000_000
                ? string.Create(inv, $"showing {spanUs / 1000d:0} ms")
                : string.Create(inv, $"showing {spanUs / 1e6:0.00} s");
        }
    }

    private ScopeWindow FullWindow() => new(_firstUs, _lastUs);

    /// <summary>
    /// A window reporting IsEmpty is ignored, so the previous view stays. Otherwise the same window
    /// goes to every captured pane, which keeps the three time axes aligned.
    /// </summary>
    private void ApplyView(ScopeWindow window)
    {
        if (window.IsEmpty) return;
        _view = window;
        _paneInput?.SetView(window);
        _paneError?.SetView(window);
        _paneOutput?.SetView(window);
    }

    /// <summary>
    /// Whichever pane the user zooms or pans, its window is written back to all three, including
    /// itself.
    /// </summary>
    private void OnViewChanged(ScopeWindow window) => ApplyView(window);

    private void FitAll() => ApplyView(FullWindow());

    /// <summary>
    /// 0.66 narrows the window to about two thirds, and ZoomOut's 1.5 widens it by half, so a zoom
    /// in followed by a zoom out returns close to, but not exactly to, the old span.
    /// </summary>
    private void ZoomIn() => ZoomBy(0.66);

    private void ZoomOut() => ZoomBy(1.5);

    // Zooms about the current window's centre, never narrower than MinZoomSpanUs.
    private void ZoomBy(double factor)
    {
        var current = _view.IsEmpty ? FullWindow() : _view;
        var span = Math.Max(1L, current.SpanUs);
        var center = current.FromUs + span / 2;
        var newSpan = Math.Max(MinZoomSpanUs, (long)(span * factor));
        var from = center - newSpan / 2;
        ApplyView(new ScopeWindow(from, from + newSpan));
    }

    #endregion

    #region Cursor readout

    /// <summary>
    /// A timestamp moves all three pane cursors and refreshes the readout; null clears the cursors
    /// and empties the cells, which brings back the hint text.
    /// </summary>
    private void OnCursorChanged(long? timestampUs)
    {
        if (timestampUs is { } us)
        {
            _cursorUs = us;
            _paneInput?.SetCursor(us);
            _paneError?.SetCursor(us);
            _paneOutput?.SetCursor(us);
            UpdateCursorReadout();
            return;
        }

        _cursorUs = -1L;
        _paneInput?.ClearCursor();
        _paneError?.ClearCursor();
        _paneOutput?.ClearCursor();
        _cursorCells.Clear();
    }

    private void UpdateCursorReadout()
    {
        // No readout is shown before Build or while no cursor is set.
        if (!_built || _cursorUs < 0 || _inputRing is null) return;

        // Nearest-sample search half-width: eight average sample gaps, never under MinZoomSpanUs.
        var halfUs = Math.Max(MinZoomSpanUs, _spanUs / Math.Max(1, Measurement.Length) * 8);
        // Half-width example: a 10 s recording of 1,000 samples gives 10,000,000/1,000*8 = 80,000
        // µs, which is above the 1,000 µs floor.
        var inv = CultureInfo.InvariantCulture;
        _cursorCells.Clear();
        // Time relative to the first sample: a cursor 2,500,000 µs after it reads "2.500 s".
        _cursorCells.Add(("t", string.Create(inv, $"{(_cursorUs - _firstUs) / 1e6:0.000} s"), LabelColorCss));
        _cursorCells.Add((MeasurementLabel, Read(_inputRing, halfUs, MeasurementUnit, inv), InputColorCss));
        // In Constant mode the target cell shows the field's current value instead of searching
        // the target ring.
        _cursorCells.Add(("Target",
            _targetMode == TargetMode.Constant
                ? WithUnit(_targetConstant.ToString(AmpFormat, inv), MeasurementUnit)
                : Read(_targetRing!, halfUs, MeasurementUnit, inv),
            TargetColorCss));
        _cursorCells.Add(("Error", Read(_errorRing!, halfUs, MeasurementUnit, inv), ErrorColorCss));
        _cursorCells.Add(("Output", Read(_outputRing!, halfUs, OutputUnit, inv), OutputColorCss));
    }

    /// <summary>
    /// Returns "—" when no sample lies within halfUs of the cursor.
    /// </summary>
    private string Read(RingBuffer<float> ring, long halfUs, string unit, IFormatProvider culture)
    {
        if (!PidReplayRings.TryNearestValue(ring, _cursorUs, halfUs, _cursorScratch, out var value))
        {
            return "—";
        }

        return WithUnit(value.ToString(AmpFormat, culture), unit);
    }

    /// <summary>
    /// An empty or null unit leaves the bare value, with no trailing space.
    /// </summary>
    private static string WithUnit(string value, string unit) =>
        !string.IsNullOrEmpty(unit) ? value + " " + unit : value;

    #endregion

    #region Summary

    /// <summary>
    /// The fourth row is the "recompute" row, so _elapsedMs must be set first. The heading row has
    /// an empty value on purpose. The "skipped" row is added only when the analysis reports samples
    /// before the first target.
    /// </summary>
    private void BuildSummary(in PidReplayResult result, int sampleCount)
    {
        var inv = CultureInfo.InvariantCulture;
        _summaryRows.Clear();
        _summaryRows.Add(("samples", sampleCount.ToString("N0", inv)));
        _summaryRows.Add(("span", string.Create(inv, $"{_spanUs / 1e6:0.0} s")));
        _summaryRows.Add(("ticks", result.Ticks.ToString("N0", inv)));
        _summaryRows.Add(("recompute", _elapsedMs.ToString(MsFormat, inv) + " ms"));
        _summaryRows.Add(("min / mean / max", ""));
        _summaryRows.Add((MeasurementLabel, Describe(result.InputStats, MeasurementUnit, inv)));
        _summaryRows.Add(("Error", Describe(result.ErrorStats, MeasurementUnit, inv)));
        _summaryRows.Add(("Output", Describe(result.OutputStats, OutputUnit, inv)));
        _summaryRows.Add(("saturated", string.Create(inv, $"{result.SaturatedFraction * 100f:0.0} % of ticks")));
        if (result.SkippedNoSetpoint > 0)
        {
            _summaryRows.Add(("skipped", string.Create(inv, $"{result.SkippedNoSetpoint:N0} before first target")));
        }
    }

    /// <summary>
    /// A trace with no counted samples shows "—" instead of its min, mean and max.
    /// </summary>
    private static string Describe(in TraceStats stats, string unit, IFormatProvider culture) =>
        stats.Count != 0
            ? WithUnit(string.Create(culture, $"{stats.Min:0.0} / {stats.Mean:0.0} / {stats.Max:0.0}"), unit)
            : "—";

    #endregion

    #region Layout

    /// <summary>
    /// Each branch uses its own sequence numbers, so switching between the empty, too-short and
    /// chart states replaces the content instead of diffing it against the other state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Measurement.IsEmpty)
        {
            Alert(builder, 0, "pid-replay-empty", Severity.Info, "No samples in this recording.");
        }
        else if (Measurement.Length < 2)
        {
            Alert(builder, 1, "pid-replay-too-short", Severity.Warning,
                "This recording holds a single sample — the PID needs at least two, because every tick's dt is the gap between consecutive timestamps.");
        }
        else
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex flex-wrap align-start");
            builder.AddAttribute(4, "style", "gap:16px");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "style", "flex:0 0 300px;max-width:100%");
            builder.OpenComponent<MudPaper>(7);
            builder.AddComponentParameter(8, "Elevation", 1);
            builder.AddComponentParameter(9, "Class", "pa-3");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildControlPanel);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "style", "flex:1 1 520px;min-width:0");
            builder.OpenComponent<MudPaper>(13);
            builder.AddComponentParameter(14, "Elevation", 1);
            builder.AddComponentParameter(15, "Class", "pa-2");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)BuildChartPanel);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Added after every branch, so the summary styles exist whichever state is shown.
        builder.AddMarkupContent(17, SummaryStyle);
    }

    /// <summary>
    /// Target controls, then gains, then limits and filter, then the invalid-gains notice and the
    /// summary table.
    /// </summary>
    private void BuildControlPanel(RenderTreeBuilder builder)
    {
        TextBlock(builder, 0, Typo.subtitle2, null, "Target");
        TextBlock(builder, 1, Typo.caption, "mud-text-secondary", "what the controller tries to hold");
        // Without a recorded setpoint, only the constant field is offered.
        if (HasRecordedSetpoint)
        {
            builder.OpenComponent<MudToggleGroup<TargetMode>>(2);
            builder.AddComponentParameter(3, "id", "pid-replay-target-mode");
            builder.AddComponentParameter(4, "Color", MudBlazor.Color.Primary);
            builder.AddComponentParameter(5, "Outlined", true);
            builder.AddComponentParameter(6, "Size", MudBlazor.Size.Small);
            builder.AddComponentParameter(7, "SelectionMode", SelectionMode.SingleSelection);
            builder.AddComponentParameter(8, "Class", "mt-1");
            builder.AddComponentParameter(9, "Value", _targetMode);
            // The mode is stored and a replay is requested; Recompute itself decides whether the
            // switch counts as a change.
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<TargetMode>(this, mode =>
            {
                _targetMode = mode;
                return Recompute();
            }));
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(items =>
            {
                ToggleItem(items, 0, TargetMode.Constant, "Constant");
                ToggleItem(items, 1, TargetMode.Recorded, SetpointLabel);
            }));
            builder.CloseComponent();
        }

        // The constant field is hidden in Recorded mode, and _targetConstant keeps its value for a
        // later switch back.
        if (_targetMode == TargetMode.Constant)
        {
            NumericField(builder, 12, "pid-replay-target-constant", 1f, "0.0", ConstantTargetLabel, null, null,
                "mt-2", null, _targetConstant, value => _targetConstant = value);
        }

        TextBlock(builder, 13, Typo.subtitle2, "mt-4", "Gains");
        TextBlock(builder, 14, Typo.caption, "mud-text-secondary", "every change recomputes immediately");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "d-flex flex-wrap mt-1");
        builder.AddAttribute(17, "style", "gap:8px");
        // Gains fields accept any finite value, including negatives.
        NumericField(builder, 18, "pid-replay-kp", 0.1f, "0.00", "Kp", null, ValidateFinite, null, "width:8rem", _kp, value => _kp = value);
        NumericField(builder, 19, "pid-replay-ki", 0.1f, "0.00", "Ki", null, ValidateFinite, null, "width:8rem", _ki, value => _ki = value);
        NumericField(builder, 20, "pid-replay-kd", 0.01f, "0.00", "Kd", null, ValidateFinite, null, "width:8rem", _kd, value => _kd = value);
        builder.CloseElement();

        TextBlock(builder, 21, Typo.subtitle2, "mt-4", "Output limits & filter");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "d-flex flex-wrap mt-1");
        builder.AddAttribute(24, "style", "gap:8px");
        // References are captured so that a change to either limit can revalidate the other.
        NumericField(builder, 25, "pid-replay-outmin", 1f, "0.0", "OutMin", null, ValidateOutMin, null, "width:8rem",
            _outMin, value => _outMin = value, field => _outMinField = field);
        NumericField(builder, 26, "pid-replay-outmax", 1f, "0.0", "OutMax", null, ValidateOutMax, null, "width:8rem",
            _outMax, value => _outMax = value, field => _outMaxField = field);
        NumericField(builder, 27, "pid-replay-tf", 0.005f, "0.000", "Tf", "deriv filter (s)", ValidateNonNegative, null, "width:8rem",
            _tf, value => _tf = value);
        NumericField(builder, 28, "pid-replay-kaw", 0.1f, "0.00", "Kaw", "anti-windup", ValidateNonNegative, null, "width:8rem",
            _kaw, value => _kaw = value);
        builder.CloseElement();

        // Shown only after a rejected replay; the panes keep the last result.
        if (!_gainsValid)
        {
            builder.OpenComponent<MudText>(29);
            builder.AddComponentParameter(30, "id", "pid-replay-gains-error");
            builder.AddComponentParameter(31, "Typo", Typo.caption);
            builder.AddComponentParameter(32, "Color", MudBlazor.Color.Error);
            builder.AddComponentParameter(33, "Class", "mt-1");
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
                content.AddContent(0, "Showing the last valid result — fix the field marked in red to recompute.")));
            builder.CloseComponent();
        }

        TextBlock(builder, 35, Typo.subtitle2, "mt-4", "Summary");
        builder.OpenElement(36, "table");
        builder.AddAttribute(37, "id", "pid-replay-summary");
        builder.AddAttribute(38, "class", "pid-replay-summary");
        builder.OpenElement(39, "tbody");
        // Rows come from the last replay; before any replay the table body is empty.
        foreach (var (label, value) in _summaryRows)
        {
            // Empty value means heading, matching the "min / mean / max" row that BuildSummary
            // adds.
            if (value.Length == 0)
            {
                builder.OpenElement(40, "tr");
                builder.OpenElement(41, "td");
                builder.AddAttribute(42, "colspan", "2");
                builder.AddAttribute(43, "class", "pid-replay-summary-head");
                builder.AddContent(44, label);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(45, "tr");
                builder.OpenElement(46, "td");
                builder.AddAttribute(47, "class", "mud-text-secondary");
                builder.AddContent(48, label);
                builder.CloseElement();
                builder.OpenElement(49, "td");
                builder.AddContent(50, value);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Toolbar, then the three panes, then the cursor readout row.
    /// </summary>
    private void BuildChartPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudToolBar>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Gutters", false);
        builder.AddComponentParameter(3, "Class", "mb-1");
        builder.AddComponentParameter(4, "Style", "gap:4px");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildToolbar);
        builder.CloseComponent();

        // The header swatch reads "Input" whatever MeasurementLabel is set to.
        Pane(builder, 6, "pid-replay-pane-input", null,
            PaneHeader(("Input", InputColorCss), ("Target", TargetColorCss)),
            _inputPaneChannels, false, pane => _paneInput = pane);
        Pane(builder, 7, "pid-replay-pane-error", "mt-1",
            PaneHeader(("Error", ErrorColorCss)),
            _errorPaneChannels, false, pane => _paneError = pane);
        // Only the output pane passes true, so the time axis is drawn once, under the bottom pane.
        Pane(builder, 8, "pid-replay-pane-output", "mt-1",
            PaneHeader(("Output", OutputColorCss), ("OutMin / OutMax", GuideColorCss)),
            _outputPaneChannels, true, pane => _paneOutput = pane);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "id", "pid-replay-cursor");
        builder.AddAttribute(11, "class", "mt-1 d-flex flex-wrap align-center");
        builder.AddAttribute(12, "style", "gap:14px;font-variant-numeric:tabular-nums;min-height:24px");
        // No cells until the user sets a cursor.
        if (_cursorCells.Count == 0)
        {
            TextBlock(builder, 13, Typo.body2, "mud-text-secondary",
                "Click or drag on any pane to read every trace at that instant.");
        }
        else
        {
            foreach (var (trace, value, color) in _cursorCells)
            {
                builder.OpenElement(14, "span");
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "mud-text-secondary");
                builder.AddAttribute(17, "style", "font-size:0.75rem");
                builder.AddContent(18, trace);
                builder.CloseElement();
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "style", "color:" + color + ";margin-left:4px");
                builder.AddContent(21, value);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Fit and zoom act through ApplyView, so all three panes follow.
    /// </summary>
    private void BuildToolbar(RenderTreeBuilder builder)
    {
        IconButton(builder, 0, "pid-replay-fit", FitIcon, FitAll, "Fit the whole recording");
        IconButton(builder, 1, "pid-replay-zoom-in", ZoomInIcon, ZoomIn, "Zoom in (Ctrl/⌘ + wheel)");
        IconButton(builder, 2, "pid-replay-zoom-out", ZoomOutIcon, ZoomOut, "Zoom out (Ctrl/⌘ + wheel)");
        // Evaluated on each render, so it reflects _view as of the last render.
        TextBlock(builder, 3, Typo.body2, "mx-2", XSpanReadout, "font-variant-numeric:tabular-nums");
        builder.OpenComponent<MudSpacer>(4);
        builder.CloseComponent();
        TextBlock(builder, 5, Typo.caption, "mud-text-secondary",
            "drag to read · Shift-drag to pan · Ctrl/⌘ + wheel to zoom");
    }

    /// <summary>
    /// A region gives the inner sequence numbers their own scope, so every pane can reuse 0 to 16.
    /// </summary>
    private void Pane(RenderTreeBuilder builder, int sequence, string id, string? cssClass, RenderFragment header,
        IReadOnlyList<ScopeChannel<float>> channels, bool showTimeAxis, Action<Oscilloscope<float>> capture)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", id);
        if (cssClass is not null) builder.AddAttribute(2, "class", cssClass);
        builder.AddContent(3, header);
        builder.OpenComponent<Oscilloscope<float>>(4);
        builder.AddComponentParameter(5, "Channels", channels);
        builder.AddComponentParameter(6, "Height", PaneHeight);
        builder.AddComponentParameter(7, "TimebaseUsPerDiv", _timebaseUsPerDiv);
        builder.AddComponentParameter(8, "ShowFollowLive", false);
        builder.AddComponentParameter(9, "ShowToolbar", false);
        // ShowTimeAxis is passed only when false; otherwise the Oscilloscope's own default
        // applies.
        if (!showTimeAxis) builder.AddComponentParameter(10, "ShowTimeAxis", false);
        // Time labels on the panes count from the recording's first timestamp.
        builder.AddComponentParameter(11, "TimeOriginUs", _firstUs);
        builder.AddComponentParameter(12, "ShowCursorReadout", false);
        builder.AddComponentParameter(13, "CursorOnClick", true);
        builder.AddComponentParameter(14, "CursorChanged", EventCallback.Factory.Create<long?>(this, OnCursorChanged));
        builder.AddComponentParameter(15, "ViewChanged", EventCallback.Factory.Create<ScopeWindow>(this, OnViewChanged));
        // The captured reference is routed to the matching field, such as _paneInput, for view and
        // cursor fan-out.
        builder.AddComponentReferenceCapture(16, pane => capture((Oscilloscope<float>)pane));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// traces must hold at least one entry, because the unit hint reads traces[0].
    /// </summary>
    private RenderFragment PaneHeader(params (string Label, string Color)[] traces) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center flex-wrap");
        builder.AddAttribute(2, "style", "gap:12px;padding:2px 0");
        foreach (var (label, color) in traces)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "d-flex align-center");
            builder.AddAttribute(5, "style", "gap:5px");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "style", "display:inline-block;width:10px;height:10px;border-radius:2px;background:" + color);
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "style", "font-size:0.75rem;color:#C8C8C8");
            builder.AddContent(10, label);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "mud-text-secondary");
        builder.AddAttribute(13, "style", "font-size:0.7rem");
        // One unit hint per pane, chosen by the first trace's label.
        builder.AddContent(14, PaneUnitHint(traces[0].Label));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Only a first trace labelled "Output" uses OutputUnit; every other pane uses MeasurementUnit.
    /// An empty unit gives an empty hint.
    /// </summary>
    private string PaneUnitHint(string firstTrace)
    {
        var unit = firstTrace == "Output" ? OutputUnit : MeasurementUnit;
        return !string.IsNullOrEmpty(unit) ? "Y: " + unit : "";
    }

    /// <summary>
    /// Value is passed one way. The ValueChanged callback writes the backing field through assign
    /// and then calls Recompute, and Immediate with DebounceInterval commits while typing, 150 ms
    /// after the last keystroke.
    /// </summary>
    private void NumericField(RenderTreeBuilder builder, int sequence, string id, float step, string format, string label,
        string? helperText, Func<float, string?>? validation, string? cssClass, string? style,
        float value, Action<float> assign, Action<MudNumericField<float>>? capture = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudNumericField<float>>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "Immediate", true);
        builder.AddComponentParameter(3, "DebounceInterval", DebounceMs);
        builder.AddComponentParameter(4, "Step", step);
        builder.AddComponentParameter(5, "Format", format);
        builder.AddComponentParameter(6, "Label", label);
        if (helperText is not null) builder.AddComponentParameter(7, "HelperText", helperText);
        if (validation is not null) builder.AddComponentParameter(8, "Validation", validation);
        builder.AddComponentParameter(9, "Variant", Variant.Outlined);
        builder.AddComponentParameter(10, "Margin", Margin.Dense);
        if (cssClass is not null) builder.AddComponentParameter(11, "Class", cssClass);
        if (style is not null) builder.AddComponentParameter(12, "Style", style);
        builder.AddComponentParameter(13, "Value", value);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<float>(this, newValue =>
        {
            assign(newValue);
            return Recompute();
        }));
        // Only the two limit fields pass a capture, for RevalidateLimits.
        if (capture is not null)
        {
            builder.AddComponentReferenceCapture(15, field => capture((MudNumericField<float>)field));
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A region so that each item's inner sequence numbers start at 0.
    /// </summary>
    private static void ToggleItem(RenderTreeBuilder builder, int sequence, TargetMode value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudToggleItem<TargetMode>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Text", text);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The click is wrapped as an EventCallback on this component, so the component re-renders
    /// after the handler and the toolbar span readout updates.
    /// </summary>
    private void IconButton(RenderTreeBuilder builder, int sequence, string id, string icon, Action onClick, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "Size", MudBlazor.Size.Small);
        builder.AddComponentParameter(4, "Color", MudBlazor.Color.Primary);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "title", title);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The text goes in as ChildContent; the optional class and style are added only when given.
    /// </summary>
    private static void TextBlock(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass, string text, string? style = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (cssClass is not null) builder.AddComponentParameter(2, "Class", cssClass);
        if (style is not null) builder.AddComponentParameter(3, "Style", style);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Used for the empty and too-short recording states; the id lets each state be located on the
    /// page.
    /// </summary>
    private static void Alert(RenderTreeBuilder builder, int sequence, string id, Severity severity, string message)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "Severity", severity);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Class", "ma-2");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, message)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    #endregion
}
