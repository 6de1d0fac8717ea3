/*
 * Drives delivery missions end to end. Each test writes location files under config/Locations,
 * loads the plugin with cfg lines, and then drives the host with stage, key, wait and move
 * commands. Deliver starts a mission, walks to the pickup and then the dropoff, and returns the
 * base reward that boost charge is compared against. Stats seeds the JSON stats file before Load,
 * and SavedStats reads it back afterwards.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TelroVex.Tests
{
    public class DeliveryTests : PluginTest
    {
        /// <summary>
        /// This matches the Cafe position that Locations writes, so a test can tell which of the
        /// two points became the pickup.
        /// </summary>
        private static readonly Vector3 Cafe = new Vector3(10, 0, 0);

        /// <summary>
        /// Locations at Cafe (10,0,0) and Shop (0,0,40); the player starts at the origin.
        /// </summary>
        private void Locations(string cafeTag = "[HIDEOUT]", string shopTag = "[HIDEOUT]")
        {
            Location($"Cafe {cafeTag}.txt", "10,0,0");
            Location($"Shop {shopTag}.txt", "0,0,40");
        }

        /// <summary>
        /// The doubled braces give literal JSON braces. The file must be written before Load for
        /// the plugin to read it.
        /// </summary>
        private void Stats(int deliveries, float boost, int best) =>
            Write(Path.Combine("config", "BrineVel", "cyber_eats_stats.json"), Encoding.UTF8.GetBytes($"{{\"DeliveriesDone\":{deliveries},\"TotalBoost\":{boost},\"BestTimeTrialStreak\":{best}}}"));

        private string SavedStats => File.ReadAllText(StatsFile);

        /// <summary>
        /// Starts a mission and walks it through; returns twice the route's length.
        /// </summary>
        private float Deliver(float secondsAfterPickup = 0)
        {
            Run("key Keypad1");
            // Each marker position is read just before its walk, because Pickup and Dropoff move
            // the player to the marker's current position.
            Vector3 pickup = plugin.pickupMarkerObj.transform.position;
            Pickup();
            Vector3 dropoff = plugin.dropoffMarkerObj.transform.position;
            Dropoff(secondsAfterPickup);
            // The player starts at the origin. With the pickup at Cafe (10,0,0) and the dropoff at
            // Shop (0,0,40), the route is 10 + 41.23 = 51.23, so this returns 102.46. If the
            // pickup is Shop instead, the route is 40 + 41.23 = 81.23, so this returns 162.46.
            return 2 * (Vector3.Distance(Vector3.zero, pickup) + Vector3.Distance(pickup, dropoff));
        }

        [Fact]
        public void Pins_ShownOnlyInTheirPhaseAndOnTheirStage()
        {
            Locations("[HIDEOUT]", "[MALL]");
            Load();
            Run("stage 5", "key Keypad1");
            // The test does not fix which point is the pickup. Cafe is tagged [HIDEOUT] and pinned
            // on stage 5, while Shop is tagged [MALL] and pinned on stage 6.
            int pickupStage = plugin.pickupMarkerObj.transform.position == Cafe ? 5 : 6;
            Assert.Equal(pickupStage == 5, Pin(plugin.pickupMarkerObj).gameObject.activeSelf);

            // The short wait gives the plugin time to refresh pin visibility after the stage
            // change.
            Run("stage 6", "wait 0.1");
            Assert.Equal(pickupStage == 6, Pin(plugin.pickupMarkerObj).gameObject.activeSelf);

            Run($"stage {pickupStage}");
            Pickup();
            Assert.False(Pin(plugin.pickupMarkerObj).gameObject.activeSelf);
            Assert.False(Pin(plugin.dropoffMarkerObj).gameObject.activeSelf);
            // 11 - pickupStage gives the other stage, so 5 becomes 6 and 6 becomes 5, which is
            // where the dropoff lives.
            Run($"stage {11 - pickupStage}", "wait 0.1");
            Assert.True(Pin(plugin.dropoffMarkerObj).gameObject.activeSelf);
        }

        [Fact]
        public void Delivery_PaysTwiceTheRouteDancesAndSavesStats()
        {
            Locations();
            // Fee mode is off, so no time bonus or fee is added and the boost charge should equal
            // the route reward alone.
            Load("[BombrushDelivery]", "FeeModeEnabled = false");
            Run("stage 5");
            float reward = Deliver();

            Assert.Contains("ACQUIRED!", Output);
            Assert.Contains("DELIVERY COMPLETE!", Output);
            Assert.Contains("[Animation] Player plays dance3", Output);
            Assert.Equal(reward, host.player.boostCharge, 2);
            // The player stays disabled during the dance and is enabled again within the 6-second
            // wait.
            Assert.False(host.player.enabled);
            Run("wait 6");
            Assert.True(host.player.enabled);
            Assert.Contains("\"DeliveriesDone\": 1", SavedStats);
        }

        [Fact]
        public void Locations_NameTagsWinSubfoldersReadUntaggedAndUnparsableSkipped()
        {
            // Both points must be usable on stage 6 for the delivery to finish, so Cafe's [MALL]
            // tag must place it there despite its [ID5] tag. Text after the pipe does not stop its
            // coordinates from parsing.
            Location("Cafe [MALL] [ID5].txt", "0,0,10|front door");
            Location(Path.Combine("Sub", "Shop [ID6].txt"), "0,0,-10");
            Location("Plain.txt", "5,5,5");
            // Plain.txt has no tag and this file's coordinates cannot be parsed, so only the two
            // files above are counted as valid.
            Location("Bad [MALL].txt", "a,b");
            Load();
            Run("stage 6");
            Deliver();

            Assert.Contains("Successfully loaded 2 valid delivery points", Output);
            Assert.Contains("DELIVERY COMPLETE!", Output);
        }

        [Fact]
        public void StartMission_RefusedWithFewerThanTwoLocations()
        {
            Location("Cafe [HIDEOUT].txt", "10,0,0");
            Load();
            Run("stage 5", "key Keypad1");

            Assert.Contains("Need at least 2 locations", Output);
            Assert.False(plugin.isDelivering);
        }

        [Theory]
        [InlineData(195, 1000)]
        [InlineData(300, 500)]
        [InlineData(600, 0)]
        [InlineData(1250, -900)]
        public void FeeMode_BonusOrLateFeeBySecondsSincePickup(float secondsAfterPickup, float bonus)
        {
            Locations();
            Load();
            Run("stage 5");
            float reward = Deliver(secondsAfterPickup);

            Assert.Equal(reward + bonus, host.player.boostCharge, 2);
            Assert.Equal(secondsAfterPickup > 900 ? 1 : 0, Regex.Matches(Output, "HURRY UP!").Count);
        }

        [Theory]
        [InlineData(true, -2000, "incoming_notification")]
        [InlineData(false, 0, "cancel_delivery")]
        public void Cancel_ClearsTheMissionWithFeeModeFee(bool feeMode, float fee, string sound)
        {
            // The expected sound file is written so its plays can be counted. In fee mode a cancel
            // plays incoming_notification, otherwise it plays cancel_delivery.
            Write(Path.Combine("plugins", "BrineVel", "Sounds", sound + ".wav"), Wav());
            Locations();
            Load("[BombrushDelivery]", $"FeeModeEnabled = {feeMode}");
            Run("wait 1", "stage 5", "key Keypad1", "wait 1");
            // The play count is taken before cancelling because incoming_notification can already
            // have played when the mission started.
            int playedBefore = Regex.Matches(Output, $"\\[Sound\\] {sound}").Count;
            Run("key Keypad3", "wait 0.1");

            Assert.Contains("DELIVERY CANCELLED.", Output);
            Assert.Equal(playedBefore + 1, Regex.Matches(Output, $"\\[Sound\\] {sound}").Count);
            Assert.False(plugin.isDelivering);
            Assert.False(Pin(plugin.pickupMarkerObj).gameObject.activeSelf);
            Assert.Equal(fee, host.player.boostCharge);
            // The fee is formatted with one decimal using invariant culture, so -2000 reads
            // -2000.0 whatever the machine's culture.
            Assert.Contains("\"TotalBoost\": " + fee.ToString("0.0", CultureInfo.InvariantCulture), SavedStats);
        }

        [Fact]
        public void Stats_ShowsLifetimeTotalsShortened()
        {
            Stats(1000, 12345, 7);
            Load();
            Run("stage 5", "key Keypad2");

            // The totals are shortened on display: 1000 deliveries show as 999+, 12345 boost shows
            // as 12.3K, and the stored best of 7 is shown as it is.
            Assert.Contains("Done: <color=#AAFFDD>999+</color>, Boost: <color=#AAFFDD>12.3K</color> | Best 30m Streak: <color=#FFD700>7</color>", Output);
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void TimeTrial_ReportsTheResultAndSavesOnlyABeatenBest(int storedBest, bool beaten)
        {
            Stats(0, 0, storedBest);
            Locations();
            Load();
            // The first Keypad4 starts the trial. The second, one second later, reports 29 minutes
            // left and a score of 0.
            Run("stage 5", "key Keypad4", "wait 1", "key Keypad4");
            Assert.Contains("Time Trial Active: 29 minutes remaining. Current Score: 0", Output);
            Deliver();
            // Waiting 1800 seconds, that is 30 minutes, ends the trial with a score of 1. A stored
            // best of 0 is beaten, but a stored best of 1 is only equalled, so the file shows 1
            // either way.
            Run("wait 1800");

            Assert.Contains("TIME TRIAL FINISHED!</color> Result: <color=#76EE00>1</color>", Output);
            Assert.Equal(beaten, Output.Contains("NEW PERSONAL BEST!"));
            Assert.Contains("\"BestTimeTrialStreak\": 1", SavedStats);
        }

        [Fact]
        public void Sounds_WavFilesLoadAndPlayOthersAreRefused()
        {
            Write(Path.Combine("plugins", "BrineVel", "Sounds", "incoming_notification.wav"), Wav());
            // These bytes are not a WAV, so loading the pickup sound fails and that sound is never
            // played.
            Write(Path.Combine("plugins", "BrineVel", "Sounds", "pickup_complete.wav"), Encoding.ASCII.GetBytes("not a wav"));
            Locations();
            Load();
            Run("wait 1", "stage 5", "key Keypad1");
            Pickup();

            Assert.Contains("[Sound] incoming_notification", Output);
            Assert.Contains("Failed to load custom pickup audio clip", Output);
            Assert.DoesNotContain("[Sound] pickup_complete", Output);
        }
    }
}
