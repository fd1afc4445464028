using System.Numerics;

namespace EvraNix.Signals;

/// <summary>
/// Fixed-capacity sample ring: the oldest sample is overwritten, timestamps never decrease.
/// Safe for one writer and concurrent readers. Samples are addressed by absolute index (the count
/// appended before them), which the optional <see cref="MinMaxPyramid{T}"/> reduces.
/// </summary>
public sealed class RingBuffer<T> where T : INumber<T>
{
   private readonly Sample<T>[] _items;
   private readonly object _gate = new();
   private long _total;

   public RingBuffer(int capacity, bool pyramid = false)
   {
      _items = new Sample<T>[Math.Max(1, capacity)];
      if (pyramid) Pyramid = new MinMaxPyramid<T>(_items.Length, _gate);
   }

   public int Capacity => _items.Length;

   public int Count { get { lock (_gate) return (int)Math.Min(_total, _items.Length); } }

   /// <summary>Min/max levels kept while appending; null unless asked for.</summary>
   public MinMaxPyramid<T>? Pyramid { get; }

   public void Append(Sample<T> sample)
   {
      lock (_gate)
      {
         _items[_total % _items.Length] = sample;
         Pyramid?.Add(_total, float.CreateTruncating(sample.Value));
         _total++;
      }
   }

   public void Clear()
   {
      lock (_gate) _total = 0;
   }

   /// <summary>Absolute indices [from, to) of the samples with timestamps in [fromUs, toUs].</summary>
   public (long FromIndex, long ToIndex) RangeIndicesByTime(long fromUs, long toUs)
   {
      lock (_gate)
         return (FirstIndexAfter(fromUs - 1), FirstIndexAfter(toUs));
   }

   /// <summary>Copies the samples with timestamps in [fromUs, toUs] into <paramref name="destination"/>,
   /// as many as fit; returns the first one's absolute index and the count copied.</summary>
   public (long FirstIndex, int Count) RangeByTime(long fromUs, long toUs, Span<Sample<T>> destination)
   {
      lock (_gate)
      {
         long from = FirstIndexAfter(fromUs - 1);
         int count = (int)Math.Min(FirstIndexAfter(toUs) - from, destination.Length);
         for (int i = 0; i < count; i++)
            destination[i] = _items[(from + i) % _items.Length];
         return (from, count);
      }
   }

   /// <summary>The newest sample with a timestamp at or before <paramref name="timestampUs"/>.</summary>
   public bool TryGetLastAtOrBefore(long timestampUs, ref Sample<T> sample)
   {
      lock (_gate)
      {
         long index = FirstIndexAfter(timestampUs) - 1;
         if (index < Oldest) return false;
         sample = _items[index % _items.Length];
         return true;
      }
   }

   private long Oldest => Math.Max(0, _total - _items.Length);

   // First absolute index whose timestamp is after timestampUs (binary search; timestamps never decrease).
   private long FirstIndexAfter(long timestampUs)
   {
      long lo = Oldest, hi = _total;
      while (lo < hi)
      {
         long mid = lo + (hi - lo) / 2;
         if (_items[mid % _items.Length].TimestampUs <= timestampUs) lo = mid + 1;
         else hi = mid;
      }
      return lo;
   }
}

/// <summary>
/// Min/max levels over a ring's absolute indices: level <c>l</c> holds one (min, max) per bucket of
/// <c>2^(l+1)</c> consecutive samples, kept while appending.
/// </summary>
public sealed class MinMaxPyramid<T> where T : INumber<T>
{
   private readonly float[][] _min;
   private readonly float[][] _max;
   private readonly object _gate;
   private long _count;

   internal MinMaxPyramid(int capacity, object gate)
   {
      _gate = gate;
      int levels = Math.Max(1, BitOperations.Log2((uint)Math.Max(2, capacity)));
      _min = new float[levels][];
      _max = new float[levels][];
      for (int l = 0; l < levels; l++)
      {
         int buckets = (capacity >> (l + 1)) + 2;
         _min[l] = new float[buckets];
         _max[l] = new float[buckets];
      }
   }

   internal void Add(long index, float value)
   {
      _count = index + 1;
      for (int l = 0; l < _min.Length; l++)
      {
         long bucket = index >> (l + 1);
         int slot = (int)(bucket % _min[l].Length);
         bool first = (index & ((2L << l) - 1)) == 0;
         if (first) { _min[l][slot] = float.PositiveInfinity; _max[l][slot] = float.NegativeInfinity; }
         if (float.IsNaN(value)) continue;
         if (value < _min[l][slot]) _min[l][slot] = value;
         if (value > _max[l][slot]) _max[l][slot] = value;
      }
   }

   /// <summary>The coarsest level whose buckets hold no more than <paramref name="samplesPerColumn"/>
   /// samples; -1 when even level 0 is coarser.</summary>
   public int SelectLevel(double samplesPerColumn)
   {
      int level = -1;
      while (level + 1 < _min.Length && (2L << (level + 1)) <= samplesPerColumn) level++;
      return level;
   }

   /// <summary>Reduces absolute indices [idxFrom, idxTo) to one (min, max) per column, each bucket
   /// going to the column of its first index; <paramref name="gap"/> where no bucket does.</summary>
   public void Reduce(long idxFrom, long idxTo, int level, int columns,
      Span<float> outMin, Span<float> outMax, Span<bool> gap)
   {
      outMin[..columns].Fill(float.PositiveInfinity);
      outMax[..columns].Fill(float.NegativeInfinity);
      lock (_gate)
      {
         long n = idxTo - idxFrom;
         int shift = level + 1;
         // Only buckets whose samples are all still held by the ring.
         long oldestBucket = (Math.Max(idxFrom, _count - ((_min[level].Length - 2L) << shift)) + (1L << shift) - 1) >> shift;
         for (long b = oldestBucket; b << shift < idxTo && n > 0; b++)
         {
            int slot = (int)(b % _min[level].Length);
            int col = (int)Math.Min(columns - 1, ((b << shift) - idxFrom) * columns / n);
            if (_min[level][slot] < outMin[col]) outMin[col] = _min[level][slot];
            if (_max[level][slot] > outMax[col]) outMax[col] = _max[level][slot];
         }
      }
      for (int c = 0; c < columns; c++)
         gap[c] = outMin[c] > outMax[c];
   }
}

/// <summary>Per-pixel-column min/max of the samples whose timestamps fall in each column.</summary>
public static class MinMaxDownsampler
{
   public static void Reduce<T>(ReadOnlySpan<Sample<T>> samples, long fromUs, long toUs, int columns,
      Span<float> outMin, Span<float> outMax, Span<bool> gap) where T : INumber<T>
   {
      outMin[..columns].Fill(float.PositiveInfinity);
      outMax[..columns].Fill(float.NegativeInfinity);
      long span = toUs - fromUs;
      foreach (var s in samples)
      {
         float v = float.CreateTruncating(s.Value);
         if (span <= 0 || s.TimestampUs < fromUs || s.TimestampUs > toUs || !float.IsFinite(v)) continue;
         int col = (int)Math.Min(columns - 1, (s.TimestampUs - fromUs) * columns / span);
         if (v < outMin[col]) outMin[col] = v;
         if (v > outMax[col]) outMax[col] = v;
      }
      for (int c = 0; c < columns; c++)
         gap[c] = outMin[c] > outMax[c];
   }
}
