using System.Numerics;

namespace EvraNix.Drawing.Robotics;

/// <summary>A simulated process: input u in, output y out.</summary>
public interface IPlant<T>
{
   /// <summary>Advances by <paramref name="dt"/> seconds under input <paramref name="u"/> and returns y.</summary>
   T Step(T u, T dt);
}

/// <summary>τ·y' = K·u − y, discretised exactly for a held input.</summary>
public sealed class FirstOrderPlant<T>(T gain, T tau) : IPlant<T> where T : IFloatingPointIeee754<T>
{
   private T _y = T.Zero;

   public T Step(T u, T dt) => _y += (gain * u - _y) * (T.One - T.Exp(-dt / tau));
}

/// <summary>y' = K·u.</summary>
public sealed class IntegratorPlant<T>(T gain) : IPlant<T> where T : IFloatingPointIeee754<T>
{
   private T _y = T.Zero;

   public T Step(T u, T dt) => _y += gain * u * dt;
}

/// <summary>y'' + 2ζωn·y' + ωn²·y = K·ωn²·u, by semi-implicit Euler.</summary>
public sealed class SecondOrderPlant<T>(T gain, T wn, T zeta) : IPlant<T> where T : IFloatingPointIeee754<T>
{
   private T _y = T.Zero, _v = T.Zero;

   public T Step(T u, T dt)
   {
      var w2 = wn * wn;
      _v += (gain * w2 * u - (zeta + zeta) * wn * _v - w2 * _y) * dt;
      return _y += _v * dt;
   }
}
