using System.Numerics;

namespace EvraNix.Drawing.Robotics;

/// <summary>
/// A PID controller with a filtered derivative, output limits and back-calculation anti-windup. The
/// integral state holds Ki·∫e, so changing <see cref="Ki"/> live does not bump the output.
/// </summary>
public sealed class PidController<T> where T : IFloatingPointIeee754<T>
{
   private T _integral = T.Zero, _derivative = T.Zero, _previousError = T.Zero;
   private bool _hasPrevious;

   /// <summary>Proportional gain.</summary>
   public T Kp { get; set; } = T.Zero;

   /// <summary>Integral gain.</summary>
   public T Ki { get; set; } = T.Zero;

   /// <summary>Derivative gain.</summary>
   public T Kd { get; set; } = T.Zero;

   /// <summary>Lower output limit.</summary>
   public T OutputMin { get; set; } = T.NegativeInfinity;

   /// <summary>Upper output limit.</summary>
   public T OutputMax { get; set; } = T.PositiveInfinity;

   /// <summary>Time constant (s) of the derivative's low-pass; 0 leaves it unfiltered.</summary>
   public T DerivativeFilterTime { get; set; } = T.Zero;

   /// <summary>Back-calculation gain (1/s) bleeding the integral while saturated; default 1, 0 disables.</summary>
   public T AntiWindupGain { get; set; } = T.One;

   /// <summary>A controller whose derivative filter time is Kd / (N·Kp), or 0 when that is not finite and positive.</summary>
   public static PidController<T> Create(T kp, T ki, T kd, T outMin, T outMax, T n)
   {
      var tf = kd / (n * kp);
      return new PidController<T>
      {
         Kp = kp, Ki = ki, Kd = kd, OutputMin = outMin, OutputMax = outMax,
         DerivativeFilterTime = T.IsFinite(tf) && tf > T.Zero ? tf : T.Zero,
      };
   }

   /// <summary>Clears the integral and derivative state.</summary>
   public void Reset()
   {
      _integral = _derivative = _previousError = T.Zero;
      _hasPrevious = false;
   }

   /// <summary>
   /// Advances by <paramref name="dt"/> seconds and returns the clamped output; dt ≤ 0 only re-evaluates
   /// the output from the current state. <paramref name="saturated"/> tells whether it was clamped.
   /// </summary>
   public T Update(T setpoint, T measurement, T dt, out bool saturated)
   {
      var error = setpoint - measurement;
      bool advance = dt > T.Zero;
      if (advance)
      {
         if (_hasPrevious)
         {
            var raw = (error - _previousError) / dt;
            var tf = DerivativeFilterTime;
            _derivative = tf > T.Zero ? _derivative + (raw - _derivative) * (T.One - T.Exp(-dt / tf)) : raw;
         }
         _previousError = error;
         _hasPrevious = true;
      }

      var unclamped = Kp * error + _integral + Kd * _derivative;
      var clamped = T.Min(T.Max(unclamped, OutputMin), OutputMax);
      saturated = clamped != unclamped;
      if (advance)
         _integral += (Ki * error + AntiWindupGain * (clamped - unclamped)) * dt;
      return clamped;
   }
}
