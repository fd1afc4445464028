using System.Globalization;

namespace EvraNix.SignalProcessing.Blazor;

/// <summary>
/// Axis gridlines, tick markers and readout formatting for the scope.
///
/// <para>
/// Pure and Blazor-independent: every helper works on plain numbers so renderers and tests
/// can share the same geometry.
/// </para>
/// </summary>
public static class ScopeAxis
{
   /// <summary>
   /// Gridline voltage value for amplitude grid row <paramref name="row"/> on a canvas with
   /// <paramref name="rows"/> rows and <paramref name="divisions"/> divisions per axis. Row
   /// <c>0</c> is the top.
   /// </summary>
   public static double GridlineValue(int row, int rows, int divisions, double voltsPerDiv,
      double yOffset)
   {
      // Row offset from the vertical center, in divisions. With rows=8, divisions=8: row 0 gives
      // +4, row 4 gives 0 and row 8 gives -4. With 0.5 V/div and yOffset 1, row 0 is 3 V.
      double rowCenterDivisions = (rows / 2.0 - row) * divisions / rows;
      return yOffset + rowCenterDivisions * voltsPerDiv;
   }

   /// <summary>
   /// First channel index with data as the shared axis reference; <c>-1</c> when the list is
   /// empty, <c>0</c> when no channel has data.
   /// </summary>
   public static int PickAxisReference(IReadOnlyList<bool> hasData)
   {
      if (hasData.Count == 0) return -1;
      for (int i = 0; i < hasData.Count; i++)
         if (hasData[i]) return i;
      return 0;
   }

   /// <summary>
   /// Format the per-axis cursor readout: finite → <c>"Y.Y unit"</c> with one decimal in
   /// invariant culture, omitting the space when <paramref name="unit"/> is empty; NaN →
   /// <c>"—"</c>.
   /// </summary>
   public static string FormatReadout(double value, string unit)
   {
      if (double.IsNaN(value)) return "—";
      var number = value.ToString("0.0", CultureInfo.InvariantCulture);
      return string.IsNullOrEmpty(unit) ? number : number + " " + unit;
   }

   /// <summary>
   /// Span used for auto-range: the visible span when it is non-degenerate, otherwise
   /// <c>0.1 · max(abs(low), abs(high))</c> with a small absolute floor so constant/zero
   /// channels still get a visible axis.
   /// </summary>
   public static float AutoRangeSpan(float visibleLow, float visibleHigh)
   {
      float span = visibleHigh - visibleLow;
      float magnitude = MathF.Max(MathF.Abs(visibleLow), MathF.Abs(visibleHigh));
      // The threshold scales with magnitude so float rounding noise around a large value still
      // counts as flat. With low=high=1000, epsilon is 0.01 and the span returned is 100.
      float epsilon = MathF.Max(magnitude * 1e-5f, 1e-6f);

      if (span > epsilon)
         return span;

      // An all-zero channel has magnitude 0, so the floor of 0.001 applies.
      return MathF.Max(magnitude * 0.1f, 0.001f);
   }

   /// <summary>
   /// Pixels per voltage unit; <c>1</c> when <paramref name="voltsPerDiv"/> is zero.
   /// </summary>
   public static float ScaleY(float canvasHeight, int divisions, double voltsPerDiv)
   {
      if (voltsPerDiv == 0)
         return 1f;

      // Pixels per division divided by volts per division. Height 400, 8 divisions and 0.5 V/div
      // give 100 px per volt.
      return (float)(canvasHeight / divisions / voltsPerDiv);
   }

   /// <summary>
   /// Screen Y for a voltage under the y/yOffset transform: moving yOffset moves data and
   /// gridlines together.
   /// </summary>
   public static float ScreenY(double value, float canvasHeight, int divisions,
      double voltsPerDiv, double yOffset)
   {
      // Screen Y grows downward, so the value is subtracted, and yOffset lands on the center line.
      // Value 1.5, yOffset 1, 100 px/V and height 400 give 150.
      return canvasHeight / 2f - (float)(value - yOffset) * ScaleY(canvasHeight, divisions, voltsPerDiv);
   }

   /// <summary>
   /// Shared visible tick markers for both axes. This method has no SKPaint/Blazor dependency;
   /// renderers use the returned Step/First to place markers and labels.
   /// </summary>
   public static AxisTicks NiceTicks(double visibleMin, double visibleMax,
      int targetDivisions = 7)
   {
      if (targetDivisions <= 0)
         throw new ArgumentOutOfRangeException(nameof(targetDivisions));

      if (!double.IsFinite(visibleMin) || !double.IsFinite(visibleMax))
         return AxisTicks.None;

      var range = visibleMax - visibleMin;
      if (range <= 0)
         return AxisTicks.None;

      var rough = range / targetDivisions;
      // With range 10 and 7 divisions, rough is about 1.43 and the mantissa is 1.43, so the step
      // snaps to 2. A minimum of -3.3 then gives first = -2.
      var exponent = Math.Floor(Math.Log10(rough));
      var magnitude = Math.Pow(10.0, exponent);
      var mantissa = rough / magnitude;
      var nice = (mantissa <= 1.0 ? 1 :
                  mantissa <= 2.0 ? 2 :
                  mantissa <= 5.0 ? 5 : 10) * magnitude;

      // For extreme ranges Pow can underflow to zero or overflow to infinity, so the step is
      // checked again.
      if (!double.IsFinite(nice) || nice <= 0)
         return AxisTicks.None;

      var first = Math.Ceiling(visibleMin / nice) * nice;
      return new AxisTicks(nice, first);
   }

   /// <summary>
   /// Format a value rounded to the tick step with adaptive decimals.
   /// Decimals = ceil(-log10(step)) capped at 6 when step &lt; 1, else 0
   /// (e.g. 0.04903 with step 1e-3 → 0.049).
   /// </summary>
   public static string FormatTickLabel(double value, double step, string unit)
   {
      int decimals = 0;
      // A step of 0.2 gives ceil(0.699) = 1 decimal. Steps of 1 or more, and non-finite steps,
      // give integer labels.
      if (double.IsFinite(step) && step > 0 && step < 1)
         decimals = Math.Min(6, (int)Math.Ceiling(-Math.Log10(step)));

      var rounded = Math.Round(value, decimals);
      if (rounded == 0) rounded = 0; // collapse -0
      return rounded.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture),
         CultureInfo.InvariantCulture) + unit;
   }

   /// <summary>
   /// Gridline label with at most one decimal and trailing zeros stripped via "0.#". Independent of tick step.
   /// </summary>
   public static string FormatGridlineLabel(double value, string unit)
      => value.ToString("0.#", CultureInfo.InvariantCulture) + unit;
}

/// <summary>
/// Nice-number tick framing.
/// <para>
/// Step is chosen from {1, 2, 5, 10} × 10^k (rough = span/targetDivisions, snapped up to nearest nice).
/// First is the smallest multiple of Step at or above the visible minimum.
/// IsValid is false for degenerate, infinite, NaN, or zero-span inputs.
/// </para>
/// </summary>
public readonly record struct AxisTicks(double Step, double First)
{
   /// <summary>Sentinel for invalid input; <see cref="IsValid"/> returns false.</summary>
   public static AxisTicks None => new(double.NaN, double.NaN);

   /// <summary>True when Step is a finite positive number and First is finite.</summary>
   public bool IsValid => double.IsFinite(Step) && Step > 0 && double.IsFinite(First);
}
