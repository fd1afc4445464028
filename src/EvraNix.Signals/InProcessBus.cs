using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace EvraNix.Signals;

/// <summary>
/// An in-process signal: what is <see cref="SignalSink{T}.Set"/> on <see cref="Sink"/> reaches every
/// current enumeration of <see cref="Source"/>. Dispose ends those enumerations.
/// </summary>
public sealed class InProcessBus<T> : IDisposable
{
   private readonly Broadcaster<T> _hub = new();

   public InProcessBus(SignalMetadata metadata)
   {
      Source = new BusSource(metadata, _hub);
      Sink = new SignalSink<T>(_hub);
   }

   public ISignal<T> Source { get; }

   public SignalSink<T> Sink { get; }

   public void Dispose() => _hub.Complete();

   private sealed class BusSource(SignalMetadata metadata, Broadcaster<T> hub) : ISignal<T>
   {
      public SignalMetadata Metadata { get; } = metadata;

      public IAsyncEnumerable<Sample<T>> ToAsyncEnumerable(CancellationToken cancellationToken = default) =>
         hub.Subscribe(cancellationToken);
   }
}

/// <summary>The write end of an <see cref="InProcessBus{T}"/>.</summary>
public sealed class SignalSink<T>
{
   private readonly Broadcaster<T> _hub;

   internal SignalSink(Broadcaster<T> hub) => _hub = hub;

   /// <summary>Publish one sample to every current subscriber.</summary>
   public void Set(Sample<T> sample) => _hub.Publish(sample);
}

/// <summary>Fans published samples out to one unbounded channel per subscriber.</summary>
internal sealed class Broadcaster<T>
{
   private readonly object _gate = new();
   private readonly List<Channel<Sample<T>>> _subscribers = new();
   private bool _completed;

   /// <summary>Raised under the lock with the new subscriber count.</summary>
   public Action<int>? SubscribersChanged { get; set; }

   /// <summary>Subscribes on the first MoveNextAsync; <paramref name="initial"/>, when it gives a
   /// sample, is delivered to this subscriber first.</summary>
   public async IAsyncEnumerable<Sample<T>> Subscribe(
      [EnumeratorCancellation] CancellationToken cancellationToken, Func<Sample<T>?>? initial = null)
   {
      var channel = Channel.CreateUnbounded<Sample<T>>(new UnboundedChannelOptions { SingleReader = true });
      lock (_gate)
      {
         if (_completed) yield break;
         if (initial?.Invoke() is { } first) channel.Writer.TryWrite(first);
         _subscribers.Add(channel);
         SubscribersChanged?.Invoke(_subscribers.Count);
      }

      try
      {
         while (true)
         {
            bool more;
            try { more = await channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { yield break; }
            if (!more) yield break;
            while (channel.Reader.TryRead(out var sample))
               yield return sample;
         }
      }
      finally
      {
         lock (_gate)
         {
            if (_subscribers.Remove(channel))
               SubscribersChanged?.Invoke(_subscribers.Count);
         }
      }
   }

   public void Publish(Sample<T> sample)
   {
      lock (_gate)
      {
         foreach (var channel in _subscribers)
            channel.Writer.TryWrite(sample);
      }
   }

   public void Complete()
   {
      lock (_gate)
      {
         _completed = true;
         foreach (var channel in _subscribers)
            channel.Writer.TryComplete();
      }
   }
}
