/*
 * Checks the phone app the plugin adds. Opening the app prints the new-delivery message, starts a
 * mission only when the delivery setting is on, and leaves no app open. The app icon is read from
 * a PNG in the plugin's mod folder, and when that file is absent the plugin's black texture is
 * used instead.
 */
using System.IO;
using System.Linq;
using CustomAppAPI;
using UnityEngine;
using Xunit;

namespace TelroVex.Tests
{
    public class AppTests : PluginTest
    {
        private string IconPath => Path.Combine(plugin.ModFolderPath, "BombrushDeliveryIcon.png");

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OpeningTheApp_StartsAMissionWhenOnAndCloses(bool enabled)
        {
            Location("Cafe [HIDEOUT].txt", "10,0,0");
            Location("Shop [HIDEOUT].txt", "0,0,40");
            // The bool is interpolated into the cfg line, so each case writes Enabled as either
            // True or False.
            Load("[BombrushDelivery]", $"Enabled = {enabled}");
            Run("stage 5", "app");

            Assert.Contains("[Phone] Opened New Delivery", Output);
            Assert.Equal(enabled, plugin.isDelivering);
            Assert.Null(host.phone.CurrentApp);
        }

        [Fact]
        public void Icon_IsThePngBesideThePluginElseBlack()
        {
            Load();
            // Png writes only a header carrying 48 by 40, so matching those dimensions shows the
            // icon came from this file.
            File.WriteAllBytes(IconPath, Png(48, 40));
            try
            {
                Run("app");
                Texture2D icon = host.phone.Apps.OfType<CustomApp>().Single().Icon;
                Assert.Equal((48, 40), (icon.width, icon.height));
            }
            finally
            {
                // The file must be gone before the second Load, or the fallback case would still
                // find it.
                File.Delete(IconPath);
            }
            Load();
            Run("app");
            Assert.Same(plugin.blackTexture, host.phone.Apps.OfType<CustomApp>().Single().Icon);
        }
    }
}
