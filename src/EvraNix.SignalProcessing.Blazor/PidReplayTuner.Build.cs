/*
 * Rebuilds the tuner's replay state from the Measurement recording and sets fixed vertical scales
 * for its three panes. Build drops the old buses, measures the recording's time span and cadence,
 * and creates fresh rings and channels grouped into the Input, Error and Output panes. It fills
 * only the input ring. ApplyFixedScales later takes a replay result and the gains, widens each
 * pane's data extent by its target or output limits, and gives every channel in a pane the same
 * range.
 */
using EvraNix.Drawing;
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor;

public sealed partial class PidReplayTuner
{
    // (Re)creates the analysis, the six rings sized to the recording, their channels and the three panes'
    // lists, and frames the recording's extent; the old buses go first.
    private void Build()
    {
        DisposeBuses();
        // Measurement must hold at least one sample, since the first and last elements are read
        // without a check.
        var measurement = Measurement.Span;
        _firstUs = measurement[0].TimestampUs;
        _lastUs = measurement[^1].TimestampUs;
        _spanUs = _lastUs - _firstUs;
        // For example, 1001 samples over 1,000,000 µs give 1000 × 1e6 / 1e6 = 1000 Hz. A zero
        // span, such as a single sample, gives 0.
        var cadenceHz = _spanUs > 0 ? (measurement.Length - 1) * 1e6 / _spanUs : 0;

        _analysis = new PidReplayAnalysis();
        // The input, error and output rings match the recording's length, so a full replay
        // overwrites nothing.
        _inputRing = new RingBuffer<float>(measurement.Length, true);
        // This ring holds at least two samples even when Setpoint is empty.
        _targetRing = new RingBuffer<float>(Math.Max(2, Setpoint.Length), true);
        _errorRing = new RingBuffer<float>(measurement.Length, true);
        _outputRing = new RingBuffer<float>(measurement.Length, true);
        _outMinRing = new RingBuffer<float>(2);
        _outMaxRing = new RingBuffer<float>(2);

        _inputChannel = Channel(MeasurementLabel, MeasurementUnit, InputColorCss, _inputRing, false, cadenceHz);
        _targetChannel = Channel("Target", MeasurementUnit, TargetColorCss, _targetRing, true, cadenceHz);
        var errorChannel = Channel("Error", MeasurementUnit, ErrorColorCss, _errorRing, false, cadenceHz);
        _outputChannel = Channel("Output", OutputUnit, OutputColorCss, _outputRing, false, cadenceHz);
        _outMinChannel = Channel("OutMin", OutputUnit, GuideColorCss, _outMinRing, true, cadenceHz);
        _outMaxChannel = Channel("OutMax", OutputUnit, GuideColorCss, _outMaxRing, true, cadenceHz);

        _inputPaneChannels.Clear();
        _inputPaneChannels.Add(_inputChannel);
        _inputPaneChannels.Add(_targetChannel);
        _errorPaneChannels.Clear();
        _errorPaneChannels.Add(errorChannel);
        _outputPaneChannels.Clear();
        _outputPaneChannels.Add(_outputChannel);
        _outputPaneChannels.Add(_outMinChannel);
        _outputPaneChannels.Add(_outMaxChannel);

        // Only the input ring is filled here; the other rings stay empty until a result arrives.
        foreach (var sample in measurement) _inputRing.Append(sample);
        _timebaseUsPerDiv = Math.Max(1, _spanUs / Divisions);
        _hasResult = false;   // the new rings hold no result yet
        _built = true;
        _needFit = true;
    }

    // Fixed scales: the Input pane spans input and target together, the Error pane the error, and the
    // Output pane the output and both limits (above the time axis).
    private void ApplyFixedScales(in PidReplayResult result, in PidGains gains, bool useRecorded)
    {
        float targetLo = _targetConstant, targetHi = _targetConstant;
        if (useRecorded)
        {
            // Starting from infinities lets the first setpoint sample set both bounds. An empty
            // Setpoint leaves them inverted.
            targetLo = float.PositiveInfinity;
            targetHi = float.NegativeInfinity;
            foreach (var sample in Setpoint.Span)
            {
                targetLo = MathF.Min(targetLo, sample.Value);
                targetHi = MathF.Max(targetHi, sample.Value);
            }
        }

        // Input and target share one range so the two traces overlay.
        var (inputLo, inputHi) = Extent(result.InputStats, targetLo, targetHi);
        SetScale(_inputChannel!, inputLo, inputHi, ExtremeBottomFraction);
        SetScale(_targetChannel!, inputLo, inputHi, ExtremeBottomFraction);

        var error = result.ErrorStats;
        // With no error samples the pane gets the degenerate range 0..0.
        var (errorLo, errorHi) = error.Count == 0 ? (0f, 0f) : (error.Min, error.Max);
        SetScale(_errorPaneChannels[0], errorLo, errorHi, ExtremeBottomFraction);

        var (outputLo, outputHi) = Extent(result.OutputStats, gains.OutputMin, gains.OutputMax);
        SetScale(_outputChannel!, outputLo, outputHi, ExtremeBottomFractionWithTimeAxis);
        SetScale(_outMinChannel!, outputLo, outputHi, ExtremeBottomFractionWithTimeAxis);
        SetScale(_outMaxChannel!, outputLo, outputHi, ExtremeBottomFractionWithTimeAxis);
    }

    /// <summary>
    /// Empty stats return the given bounds unchanged. Otherwise the range is widened: stats 2..8
    /// with bounds 0..5 give 0..8.
    /// </summary>
    private static (float Lo, float Hi) Extent(in TraceStats stats, float lo, float hi) =>
        stats.Count == 0 ? (lo, hi) : (MathF.Min(stats.Min, lo), MathF.Max(stats.Max, hi));
}
