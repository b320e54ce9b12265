/*
 * Holds the plugin's identifier, display name and version as constants.
 */
namespace AskaBloodRain
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "BloodRain";
        public const string PLUGIN_NAME = "Blood Rain";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
