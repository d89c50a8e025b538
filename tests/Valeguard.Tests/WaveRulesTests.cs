/*
 * Checks the rule helpers directly, with no driver or frame loop: battle pace steps and clamps,
 * wave catalog names, night range and assassin weights, the once-per-wave intro trigger, camera
 * bounds and garrison spur unlocks.
 */
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    public class WaveRulesTests
    {
        [Fact]
        public void BattlePaceCyclesThroughItsStepsAndClampsStrangeSpeeds()
        {
            // Next is expected to cycle 1 → Default → 3 → 4 → Minimum, so stepping from the top
            // pace wraps to the slowest.
            Assert.Equal(BattlePace.Default, BattlePace.Next(1f));
            Assert.Equal(3f, BattlePace.Next(BattlePace.Default));
            Assert.Equal(4f, BattlePace.Next(3f));
            Assert.Equal(BattlePace.Minimum, BattlePace.Next(4f));
            // NaN falls back to Default, and 9, above every step, clamps to Maximum.
            Assert.Equal(BattlePace.Default, BattlePace.Normalize(float.NaN));
            Assert.Equal(BattlePace.Maximum, BattlePace.Normalize(9f));
            Assert.Equal("0.5×", BattlePace.Label(0f));
            Assert.Equal("1.5×", BattlePace.Label(3f));
        }

        [Fact]
        public void WaveCatalogClampsWavesAndShortensRangeAtNight()
        {
            Assert.Equal("First Contact", WaveCatalog.Name(-3));
            Assert.Equal("The Fallen Host", WaveCatalog.Name(40));
            Assert.True(WaveCatalog.IsNight(5));
            Assert.Equal(WaveCatalog.NightRangeMultiplier, WaveCatalog.FriendlyRangeMultiplier(5));
            Assert.Equal(1f, WaveCatalog.FriendlyRangeMultiplier(1));
            Assert.Equal(0f, WaveCatalog.NightMistStrength(1));
            // Worked weights: wave 3 gives 0 of 100 and wave 6 gives 10 of 100, while at wave 12 a
            // base of 5 still yields 1 and a base of 0 stays 0.
            Assert.Equal(0, WaveCatalog.ShadowAssassinWeight(3, 100));
            Assert.Equal(10, WaveCatalog.ShadowAssassinWeight(6, 100));
            Assert.Equal(1, WaveCatalog.ShadowAssassinWeight(12, 5));
            Assert.Equal(0, WaveCatalog.ShadowAssassinWeight(12, 0));
        }

        [Fact]
        public void WaveIntroductionPlaysOnceWhenEachWaveEntersCombat()
        {
            var intro = new WaveIntroduction();
            // Only a wave's first combat observation returns true; a council phase, or a repeat at
            // wave 1, does not, and an inactive observation clears Wave to 0.
            Assert.False(intro.Observe(true, 1, Phase.Council, 1f));
            Assert.True(intro.Observe(true, 1, Phase.Combat, 2f));
            Assert.Equal(2f, intro.Began);
            Assert.False(intro.Observe(true, 1, Phase.Combat, 3f));
            Assert.True(intro.Observe(true, 2, Phase.Combat, 9f));
            Assert.False(intro.Observe(false, 2, Phase.Combat, 10f));
            Assert.Equal(0, intro.Wave);
        }

        [Fact]
        public void CameraStaysInsideTheMountainEdgeAtAnyZoomAndAspect()
        {
            foreach (float aspect in new[] { 1.6f, 2.4f, 0.8f })
            {
                // The far corner and a size of 500 start outside every bound, so each aspect,
                // portrait 0.8 included, must be pulled back.
                Vector3 focus = new Vector3(900f, 12f, -900f);
                float size = 500f;
                CommanderCameraBounds.Constrain(ref focus, ref size, aspect);
                Assert.True(size <= CommanderCameraBounds.MaximumZoom);
                Assert.True(Mathf.Abs(focus.x) + CommanderCameraBounds.GroundHalfWidth(size, aspect) <= CommanderCameraBounds.MountainEdge);
                Assert.Equal(-265f, focus.z);
                Assert.Equal(0f, focus.y);
            }
        }

        [Fact]
        public void GarrisonSpursUnlockByWaveAndUnknownSpursNever()
        {
            // Indexes outside 0..Count-1 give int.MaxValue, which no wave number reaches.
            Assert.Equal(3, GarrisonLayout.UnlockWave(0));
            Assert.Equal(17, GarrisonLayout.UnlockWave(5));
            Assert.Equal(int.MaxValue, GarrisonLayout.UnlockWave(GarrisonLayout.Count));
            Assert.Equal(int.MaxValue, GarrisonLayout.UnlockWave(-1));
        }
    }
}
