/*
 * Holds the identifier, display name and version text the plugin reports.
 */
namespace AntiItemTeleport
{
    internal static class PluginInfo
    {
        internal const string Guid = "com.sybelio.anti_Item_teleport";
        internal const string Name = "Anti Item Teleport";
        internal const string Version = Plugin.Version;
    }
}
