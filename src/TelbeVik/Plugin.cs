/*
 * Entry point: Awake creates one Harmony instance under the plugin GUID, runs each part's Init
 * against the shared config, then patches every patch class in the assembly; Update ticks the
 * parts needing per-frame work.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;

namespace TelbeVik
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "_almerex.TelbeVik";
        public const string PluginName = "TelbeVik";
        public const string PluginVersion = "1.2.1";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Harmony harmony = new Harmony(PluginGuid);

            // Before everything else.
            SteamDeckGuard.Init(Config, harmony);

            MapTables.Init(Config);
            Classes.Init(Config);
            Ships.Init(Config);

            SkillRules.Init(Config);

            ComfortAudit.ComfortAuditPlugin.Init(Config, gameObject);
            // Patches owned by the Comfort audit part are applied only while it is active.
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (!ComfortAudit.ComfortAuditPlugin.Active && ComfortAudit.ComfortAuditPlugin.Owns(t)) continue;
                // Each type goes through Harmony's class processor; a failure in one class is
                // caught and logged, so the remaining classes still get patched.
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e)
                {
                    Log.LogError("Patch " + t.Name + " failed, that part is off: " + e);
                    // Patch classes whose names start with Skill, such as the two skill-list
                    // postfixes, report a failure to SkillRules before its summary is logged after
                    // the loop.
                    if (t.Name.StartsWith("Skill")) SkillRules.Note(t.Name + " (error)", false);
                }
            }
            SkillRules.LogPatched();
        }

        private void Update()
        {
            // Runs the language choice SteamDeckGuard deferred, once the game's settings are
            // ready.
            SteamDeckGuard.Tick();
            Classes.Tick();
        }
    }
}
