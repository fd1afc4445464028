/*
 * Tests for the signal layer: the time-indexed ring buffer and its min/max pyramid, the in-process
 * bus, synthetic sources on a fixed sample clock, real-time pacing with a shared time scale, and
 * the manual source. Take reads an async stream up to a count and then breaks, which disposes the
 * enumerator and, for sources, stops or hands back the generator. Most assertions trace sample
 * times at 200 Hz, that is k × 5000 µs.
 */
using System.Diagnostics;
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor.Tests;

public class SignalsTests
{
   /// <summary>
   /// The default 200 Hz makes the sample period 5 ms throughout.
   /// </summary>
   private static SignalMetadata Meta(string name, float hz = 200f) =>
      new(name, new Uri("inproc://test/" + name), null, Frequency<float>.FromHertz(hz));

   private static async Task<List<Sample<float>>> Take(ISignal<float> signal, int count, CancellationToken ct = default)
   {
      var samples = new List<Sample<float>>();
      await foreach (var s in signal.ToAsyncEnumerable(ct))
      {
         samples.Add(s);
         // Breaking out disposes the enumerator, so a later Take subscribes afresh.
         if (samples.Count == count) break;
      }
      return samples;
   }

   [Fact]
   public void RingWrapsKeepsNewestAndAnswersByTime()
   {
      var ring = new RingBuffer<float>(100, pyramid: false);
      for (int i = 0; i < 250; i++) ring.Append(new Sample<float>(i * 10, i));
      // Shares the timestamp 2490 of sample 249.
      ring.Append(new Sample<float>(2490, 999));   // equal timestamp: the newest of the two wins

      Assert.Equal(100, ring.Count);
      var scratch = new Sample<float>[100];
      var (first, count) = ring.RangeByTime(2000, 2100, scratch);
      // The first value is the absolute append index, not the slot. Both ends are inclusive, so
      // 2000–2100 gives samples 200–210.
      Assert.Equal((200L, 11), (first, count));
      Assert.Equal(Enumerable.Range(200, 11).Select(i => (float)i), scratch[..count].Select(s => s.Value));
      Assert.Equal(0, ring.RangeByTime(0, 1400, scratch).Count);   // overwritten

      Sample<float> at = default;
      Assert.True(ring.TryGetLastAtOrBefore(2105, ref at));
      Assert.Equal(210f, at.Value);
      Assert.True(ring.TryGetLastAtOrBefore(long.MaxValue, ref at));
      Assert.Equal(999f, at.Value);
      // Nothing at or before 1500 remains after the wrap.
      Assert.False(ring.TryGetLastAtOrBefore(1500, ref at));
   }

   [Fact]
   public void PyramidAndPerSamplePathsAgree()
   {
      var ring = new RingBuffer<float>(50_000, pyramid: true);
      for (int i = 0; i < 60_000; i++)
         ring.Append(new Sample<float>(i * 100L, MathF.Sin(i / 700f) * 10));
      // With capacity 50_000, the ring keeps samples 10_000–59_999 and this one.
      ring.Append(new Sample<float>(9_000_000, 1f));   // after a hole in time: columns before it are gaps

      const int columns = 200;
      long from = 1_500_000, to = 5_500_000;
      float[] pMin = new float[columns], pMax = new float[columns], sMin = new float[columns], sMax = new float[columns];
      bool[] pGap = new bool[columns], sGap = new bool[columns];
      var (idxFrom, idxTo) = ring.RangeIndicesByTime(from, to);
      // 1.5 s is sample 15_000 at 100 µs per sample. The end index is exclusive, so 5.5 s (sample
      // 55_000) is included.
      Assert.Equal((15_000L, 55_001L), (idxFrom, idxTo));
      var pyramid = ring.Pyramid!;
      // About 40_001 / 200 ≈ 200 samples per column, enough for a coarser pyramid level.
      int level = pyramid.SelectLevel((idxTo - idxFrom) / (double)columns);
      Assert.True(level > 0);
      pyramid.Reduce(idxFrom, idxTo, level, columns, pMin, pMax, pGap);

      var scratch = new Sample<float>[ring.Capacity];
      var (_, count) = ring.RangeByTime(from, to, scratch);
      MinMaxDownsampler.Reduce<float>(scratch.AsSpan(0, count), from, to, columns, sMin, sMax, sGap);

      // 10·sin(i/700) moves at most 10/700 per sample. A bucket of 2 << level samples can shift a
      // column's extremes by up to that many steps, plus a small slack.
      float reach = 10f * (2 << level) / 700f + 0.01f;   // how far one bucket moves the sine
      // The edge columns are skipped, where bucket and column boundaries differ most.
      for (int c = 1; c < columns - 1; c++)
      {
         Assert.False(pGap[c] || sGap[c]);
         Assert.InRange(pMin[c] - sMin[c], -reach, reach);
         Assert.InRange(pMax[c] - sMax[c], -reach, reach);
      }

      MinMaxDownsampler.Reduce<float>(scratch.AsSpan(0, count), to, 9_000_000, columns, sMin, sMax, sGap);
      // Column 100 falls near 7.25 s, inside the hole between 6 s and 9 s.
      Assert.True(sGap[100]);
   }

   [Fact]
   public async Task BusDeliversToEverySubscriberAndDisposeEndsThem()
   {
      var bus = new InProcessBus<float>(Meta("bus"));
      var a = bus.Source.ToAsyncEnumerable().GetAsyncEnumerator();
      var b = bus.Source.ToAsyncEnumerable().GetAsyncEnumerator();
      var nextA = a.MoveNextAsync();
      var nextB = b.MoveNextAsync();   // both subscribed now
      bus.Sink.Set(new Sample<float>(5, 1.5f));
      Assert.True(await nextA);
      Assert.True(await nextB);
      Assert.Equal(new Sample<float>(5, 1.5f), a.Current);
      Assert.Equal(a.Current, b.Current);

      nextA = a.MoveNextAsync();
      bus.Dispose();
      // Dispose completes the pending read with false. The timeout keeps a hang from blocking the
      // run.
      Assert.False(await nextA.AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
   }

   private sealed class SlowSource(SignalMetadata metadata) : SyntheticSource<float>(metadata)
   {
      /// <summary>
      /// Sample 3 at 5 ms lands at 0.015 s and takes 50 ms, so the first Take's break lands while
      /// the generator is still busy.
      /// </summary>
      protected override float ValueAt(double seconds) { Thread.Sleep(seconds == 0.015 ? 50 : 0); return 0f; }
   }

   [Fact]
   public async Task SourcesGiveTheirShapesOnTheSampleClock()
   {
      // Unpaced: sample k at k × 5 ms, as fast as read.
      var step = await Take(new StepSource<float>(Meta("step"), 1f, 3f, 0.5), 102);
      Assert.Equal(Enumerable.Range(0, 102).Select(k => k * 5000L), step.Select(s => s.TimestampUs));
      // The step at 0.5 s switches at sample 100.
      Assert.Equal((1f, 3f), (step[99].Value, step[100].Value));

      var ramp = await Take(new RampSource<float>(Meta("ramp"), 2f, 4f, 0.1), 41);
      Assert.Equal((2f, 2f), (ramp[0].Value, ramp[20].Value));
      // The ramp holds 2 up to sample 20 (0.1 s) and then rises 0.4 by sample 40 (0.2 s).
      Assert.Equal(2.4f, ramp[40].Value, 4);

      var square = await Take(new SquareSource<float>(Meta("square"), 5f, 2.0, 0.25), 100);
      Assert.Equal(25, square.Count(s => s.Value == 5f));   // two periods of 100 samples, a quarter high each
      Assert.Equal((5f, 0f), (square[24].Value, square[25].Value));

      var impulse = await Take(new ImpulseSource<float>(Meta("impulse"), -1f, 9f, 0.1, 0.052), 40);
      // The pulse covers 0.1 s to 0.152 s, so samples 20–30 (0.100–0.150 s) are high and 31 is
      // back at −1.
      Assert.Equal(Enumerable.Range(20, 11), impulse.Select((s, k) => (s, k)).Where(p => p.s.Value == 9f).Select(p => p.k));
      Assert.Equal(-1f, impulse[31].Value);

      // Subscribing again while the cancelled generator is still in its burst (sample 3 takes 50 ms):
      // one generator at a time, so the clock goes on in order from sample 3.
      var slow = new SlowSource(Meta("slow"));
      await Take(slow, 3);
      // The second subscription continues from sample 3 and does not restart or skip.
      Assert.Equal(Enumerable.Range(3, 40).Select(k => k * 5000L), (await Take(slow, 40)).Select(s => s.TimestampUs));
   }

   [Fact]
   public async Task PacedSourcesAreSharedAndFollowTheTimeScale()
   {
      var scale = new TimeScale(1.0);
      var source = new StepSource<float>(Meta("paced"), 0f, 1f, 0) { RealTimePacing = true, TimeScale = scale };
      using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
      var watch = Stopwatch.StartNew();
      // Two concurrent readers share one paced generator, so nearly all timestamps match.
      var both = await Task.WhenAll(Take(source, 100, cts.Token), Take(source, 100, cts.Token));
      var oneX = watch.Elapsed.TotalSeconds;
      Assert.Equal(100, both[0].Count);
      // Samples stay 5 ms apart in signal time even when paced.
      Assert.Equal(99 * 5000L, both[0][^1].TimestampUs - both[0][0].TimestampUs);
      Assert.InRange(both[0].Select(s => s.TimestampUs).Intersect(both[1].Select(s => s.TimestampUs)).Count(), 95, 100);
      Assert.InRange(oneX, 0.4, 0.85);   // 100 samples at 200 Hz ≈ 0.5 s

      scale.Value = 2.0;
      watch.Restart();
      var twoX = await Take(source, 200, CancellationToken.None);
      Assert.InRange(watch.Elapsed.TotalSeconds, 0.4, 0.85);   // twice the samples in the same wall time
      Assert.True(twoX.Zip(twoX.Skip(1)).All(p => p.Second.TimestampUs - p.First.TimestampUs == 5000));
      // The clock continues from where the first readers stopped.
      Assert.True(twoX[0].TimestampUs >= both[0][^1].TimestampUs);   // the clock went on where it stopped
   }

   [Fact]
   public async Task ManualSourcePublishesOnSubscribeAndSetUnpacedAndEveryTickPaced()
   {
      var manual = new ManualSource<float>(Meta("manual"), 3f);
      var e = manual.ToAsyncEnumerable().GetAsyncEnumerator();
      Assert.True(await e.MoveNextAsync());
      // A value is published on subscribe, at time 0.
      Assert.Equal(new Sample<float>(0, 3f), e.Current);
      var next = e.MoveNextAsync();
      manual.Set(7f);
      Assert.True(await next);
      // An unpaced Set publishes at once without advancing the timestamp.
      Assert.Equal(new Sample<float>(0, 7f), e.Current);
      await e.DisposeAsync();

      var paced = new ManualSource<float>(Meta("paced-manual"), 1f) { RealTimePacing = true };
      var ticks = new List<Sample<float>>();
      await foreach (var s in paced.ToAsyncEnumerable())
      {
         ticks.Add(s);
         if (ticks.Count == 5) paced.Set(2f);
         if (s.Value == 2f) break;
      }
      // When paced, the value is republished every tick on the 5 ms clock. The loop ends on the
      // first sample carrying the value set after tick 5.
      Assert.Equal(Enumerable.Range(0, ticks.Count).Select(k => k * 5000L), ticks.Select(s => s.TimestampUs));
   }
}
