/*
 * Checks what Load does with the cfg file. Settings are bound from their sections,
 * HarderChargeRatio defaults to 0.1, and a stats file of zeros is written along with a loaded
 * message. With General > Enabled set to false, no stats file is written and the patches leave
 * boost and the trail untouched.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace TelroVex.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void Load_BindsSettingsAndWritesZeroStats()
        {
            Load("[Texture Pack]", "ActivePack = Mine", "[BombrushDelivery]", "StartKey = F5");

            Assert.Equal("Mine", plugin.ActivePackName.Value);
            Assert.Equal(KeyCode.F5, plugin.StartMissionKey.Value);
            Assert.Equal(0.1f, plugin.HarderChargeRatio.Value);
            // The exact JSON layout is checked with two-space indentation, and line endings are
            // normalised so the comparison holds on any platform.
            Assert.Equal("{\n  \"DeliveriesDone\": 0,\n  \"TotalBoost\": 0.0,\n  \"BestTimeTrialStreak\": 0\n}", File.ReadAllText(StatsFile).ReplaceLineEndings("\n"));
            Assert.Contains("TelroVex 2.1.0 loaded!", Output);
        }

        [Fact]
        public void Load_Disabled_WritesNothingAndPatchesDoNotAct()
        {
            Load("[General]", "Enabled = false", "[HarderCharge]", "Enabled = true", "[Visuals]", "NoBoostTrail = true");
            // A boost of 1200 would be scaled down if HarderCharge were active, and the wait gives
            // the trail patch its chance to run.
            Run("stage 5", "boost 1200", "wait 0.1");

            Assert.Contains("DISABLED by the 'General > Enabled' setting", Output);
            Assert.False(File.Exists(StatsFile));
            Assert.Equal(1200f, host.player.boostCharge);
            Assert.True(host.player.GetComponent<TrailRenderer>().enabled);
        }
    }
}
