/*
 * Checks the effect of each patch on the host's player. HarderCharge scales gains and drains,
 * DirtyTagging lets graffiti spots be tagged again, and NoBoostTrail hides the trail, the
 * boostpack parts and the effect.
 */
using Reptile;
using UnityEngine;
using Xunit;

namespace TelroVex.Tests
{
    public class PatchTests : PluginTest
    {
        [Fact]
        public void HarderCharge_ScalesGainsByGainRatioAndDrainsByDrainRatio()
        {
            Load("[HarderCharge]", "Enabled = true", "DrainRatio = 0.5");
            Run("stage 5", "boost 1200");
            // The default gain ratio of 0.1 turns 1200 into 120.
            Assert.Equal(120f, host.player.boostCharge, 3);
            Run("boost -100");
            // The drain ratio of 0.5 halves -100 to -50, which leaves 70.
            Assert.Equal(70f, host.player.boostCharge, 3);
            Run("boost 0");
            // A zero change stays zero after scaling, so the charge is unchanged.
            Assert.Equal(70f, host.player.boostCharge, 3);
        }

        [Fact]
        public void HarderCharge_Off_LeavesAmountsAsTheGameGives()
        {
            Load("[HarderCharge]", "Enabled = false");
            Run("stage 5", "boost 1200", "boost -100");
            // With the patch off, 1200 - 100 = 1100 is applied exactly.
            Assert.Equal(1100f, host.player.boostCharge);
        }

        [Fact]
        public void DirtyTagging_OpensTheSpotsAgainAfterGraffiti()
        {
            Load("[DirtyTagging]", "Enabled = true");
            Run("stage 5", "tag");
            Assert.Contains("[Game] Graffiti spots can be tagged again", Output);
        }

        [Fact]
        public void NoBoostTrail_HidesTrailBoostpackPartsAndEffect()
        {
            Load("[Visuals]", "NoBoostTrail = true");
            // The wait after boosting lets the patched visuals update before they are checked.
            Run("stage 5", "boosting", "wait 0.1");

            Boostpack pack = host.player.GetComponent<Boostpack>();
            TrailRenderer trail = host.player.GetComponent<TrailRenderer>();
            Assert.False(trail.enabled);
            Assert.Equal(0f, trail.time);
            Assert.False(pack.BoostCore.gameObject.activeSelf);
            Assert.False(pack.Spark.gameObject.activeSelf);
            Assert.False(pack.ParticleSpark.activeSelf);
            Assert.False(pack.boostPackRenderer.enabled);
            Assert.Equal(BoostpackEffectMode.Off, host.player.GetComponent<CharacterVisual>().boostpackEffectMode);
        }
    }
}
