/*
 * Holds the plugin's fixed identifier, display name and version string as constants.
 */
namespace BRCTextureManager
{
    public static class PluginInfo {
        public const string PLUGIN_GUID = "BrineVel";
        public const string PLUGIN_NAME = "My first plugin";
        public const string PLUGIN_VERSION = "1.3.0";
    }
}
