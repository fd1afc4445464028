/*
 * Tests for oscilloscope rules: how ScopeReducer holds a sparse ring's last value across empty
 * columns up to a horizon, and how TriggerEngine moves from Idle to Armed to Triggered to Frozen.
 * Each test builds its own ring or engine and checks the state or column arrays directly.
 */
using EvraNix.Signals;

namespace EvraNix.SignalProcessing.Blazor.Tests;

public class ScopeRulesTests
{
   [Fact]
   public void HoldDrawsASparseRingUpToTheHorizonAndNotPast()
   {
      var ring = new RingBuffer<float>(16, pyramid: true);
      ring.Append(new Sample<float>(0, 3f));       // before the window: held into its first columns
      ring.Append(new Sample<float>(5_000, 8f));   // column 5 of 0..10 ms at 10 columns
      const int columns = 10;
      var scratch = new Sample<float>[ring.Capacity];
      float[] min = new float[columns], max = new float[columns];
      bool[] gap = new bool[columns];

      // Ten 1 ms columns from 1 ms to 11 ms. The 8 ms horizon lets held values fill columns up to
      // it, and columns past it stay gaps.
      ScopeReducer.Reduce(ring, 1_000, 11_000, 1000, columns, scratch, min, max, gap, holdUntilUs: 8_000);

      Assert.Equal(new[] { false, false, false, false, false, false, false, false, true, true }, gap);
      // Columns 0–3 hold the 3 from time 0, and from column 4 the 8 from 5 ms holds.
      Assert.Equal(new[] { 3f, 3f, 3f, 3f, 8f, 8f, 8f, 8f }, min[..8]);
      Assert.Equal(min[..8], max[..8]);

      ScopeReducer.Reduce(ring, 1_000, 11_000, 1000, columns, scratch, min, max, gap);   // no horizon: no hold
      // Without a horizon, only the column holding the 5 ms sample is filled.
      Assert.Equal(9, gap.Count(g => g));
   }

   [Theory]
   [InlineData(TriggerEdge.Rising, new[] { 0f, 2f, 6f, 7f, 8f, 9f }, 2)]
   [InlineData(TriggerEdge.Falling, new[] { 9f, 6f, 4f, 3f, 2f, 1f }, 2)]
   public void TriggerFiresOnTheConfiguredEdgeThenFreezesAfterThePostTriggerSamples(
      TriggerEdge edge, float[] values, long crossingIndex)
   {
      // Level 5, 90 % pre-trigger and a 30-sample capture.
      var engine = new TriggerEngine<float>(new TriggerConfig<float>(0, 5f, edge, PreTriggerFraction: 0.9), 30);
      // Before Arm, samples leave the engine Idle.
      Assert.Equal(TriggerState.Idle, engine.OnSample(values[0], 0));
      engine.Arm();

      // The opposite edge does not fire.
      float[] opposite = edge == TriggerEdge.Rising ? [9f, 1f] : [1f, 9f];
      engine.OnSample(opposite[0], 100);
      Assert.Equal(TriggerState.Armed, engine.OnSample(opposite[1], 101));
      // Re-armed so the main sequence starts from a fresh Armed state.
      engine.Arm();

      var states = values.Select((v, i) => engine.OnSample(v, i)).ToArray();
      Assert.Equal(crossingIndex, engine.TriggerCount);
      // Both sequences pass level 5 at index 2 (2→6 rising, 6→4 falling).
      Assert.Equal(TriggerState.Triggered, states[crossingIndex]);
      Assert.Equal(TriggerState.Triggered, states[crossingIndex + 2]);   // 30 × (1 − 0.9) rounds to 3 post-trigger samples
      Assert.Equal(TriggerState.Frozen, states[crossingIndex + 3]);
      // Once frozen, new samples do not restart capture.
      Assert.Equal(TriggerState.Frozen, engine.OnSample(0f, 50));
   }
}
