using BepInEx.Configuration;

namespace TelbeVik
{
    // Set up from Plugin.Awake with the other parts. It has no settings and no patches yet.
    internal static class MapTables
    {
        internal static void Init(ConfigFile config)
        {
        }
    }
}
