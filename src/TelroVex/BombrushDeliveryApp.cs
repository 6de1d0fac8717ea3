using System.IO;
using UnityEngine;
using CustomAppAPI;

namespace TelroVex
{
    /// <summary>
    /// App with no screen of its own: opening it may start a delivery mission, and it closes
    /// straight away.
    /// </summary>
    public class BombrushDeliveryApp : CustomApp
    {
        public override string DisplayName => "New Delivery";

        public override Texture2D Icon {
            get {
                // Before the plugin instance exists there is nothing to load the icon from, so no
                // icon is returned.
                if (Plugin.Instance == null) return null;
                // Load custom icon from mod folder
                var tex = Plugin.Instance.LoadTexture(Path.Combine(Plugin.Instance.ModFolderPath, "BombrushDeliveryIcon.png"));
                // Falls back to the black texture when the icon file could not be loaded.
                return tex != null ? tex : Plugin.Instance.blackTexture;
            }
        }

        public override void OnAppEnable() {
            // The mission starts only when the delivery option is on; the app still closes either
            // way.
            if (Plugin.Instance != null && Plugin.Instance.BombrushDeliveryEnabled.Value) {
                Plugin.Instance.StartDeliveryMission(); 
            }
            // Close the app immediately so it doesn't sit open on the phone
            MyPhone.CloseCurrentApp();
        }
    }
}
