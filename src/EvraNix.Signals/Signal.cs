using System.Numerics;

namespace EvraNix.Signals;

/// <summary>One timestamped value of a signal.</summary>
public readonly record struct Sample<T>(long TimestampUs, T Value);

/// <summary>What a signal is: its name, address, unit and nominal cadence.</summary>
public sealed record SignalMetadata(string Name, Uri Uri, string? Unit, Frequency<float>? Cadence);

/// <summary>A frequency in hertz.</summary>
public readonly record struct Frequency<T>(T Hertz) where T : INumber<T>
{
   public static Frequency<T> FromHertz(T hertz) => new(hertz);

   /// <summary>The sample period in microseconds.</summary>
   public double PeriodUs => 1e6 / double.CreateTruncating(Hertz);
}

/// <summary>
/// A hot stream of samples: every enumeration gets the samples published from the moment it
/// subscribes; many may enumerate at once.
/// </summary>
public interface ISignal<T>
{
   SignalMetadata Metadata { get; }

   IAsyncEnumerable<Sample<T>> ToAsyncEnumerable(CancellationToken cancellationToken = default);
}

/// <summary>Rising or falling trigger edge.</summary>
public enum TriggerEdge { Rising, Falling }

/// <summary>The trigger state machine's states.</summary>
public enum TriggerState { Idle, Armed, Triggered, Frozen }

/// <summary>A simulation speed, read live by paced sources.</summary>
public sealed class TimeScale(double value)
{
   private double _value = value;

   public double Value { get => Volatile.Read(ref _value); set => Volatile.Write(ref _value, value); }
}
