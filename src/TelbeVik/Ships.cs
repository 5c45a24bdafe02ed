/*
 * Scales the sailing and paddling force of four boat prefabs by per-boat percentage settings. Init
 * binds two settings per boat and registers them by prefab name. A postfix on Ship.Awake applies
 * them to each new ship, and any setting change reapplies them to every live ship. Values are
 * always computed from the prefab's own Ship component, never from the instance, so applying again
 * does not compound. A postfix on ZNetScene.Awake logs the resulting forces.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelbeVik
{
    // Sail and paddle speed of the vanilla boats: Raft, Karve, Longship, Drakkar. Each setting is a %
    // of the game's own value, read from the boat's prefab.
    internal static class Ships
    {
        internal const string Section = "5 - Ships";

        /// <summary>
        /// Holds the display name used in setting keys and logs, plus the two bound settings for
        /// one boat.
        /// </summary>
        private sealed class Entry
        {
            internal string Name;
            internal ConfigEntry<float> Sail;
            internal ConfigEntry<float> Paddle;
        }

        /// <summary>
        /// Keyed by the name Utils.GetPrefabName returns for a ship; Order keeps Init's sequence so
        /// the log lists boats in a fixed order.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByPrefab = new Dictionary<string, Entry>();
        private static readonly List<string> Order = new List<string>();

        internal static void Init(ConfigFile config)
        {
            Add(config, "Raft", "Raft", 122f, 50f);
            Add(config, "Karve", "Karve", 122f, 50f);
            Add(config, "VikingShip", "Longship", 122f, 40f);
            Add(config, "VikingShip_Ashlands", "Drakkar", 171f, 40f);
        }

        private static void Add(ConfigFile config, string prefab, string name, float sail, float paddle)
        {
            Entry entry = new Entry();
            entry.Name = name;
            entry.Sail = config.Bind(Section, name + " sail speed %", sail,
                new ConfigDescription("Half and full sail speed of the " + name + ", as a % of the game's own " + name
                + ", before the Sailing skill bonus. 100 = vanilla.",
                new AcceptableValueRange<float>(10f, 400f), AdminOnly()));
            entry.Paddle = config.Bind(Section, name + " paddle speed %", paddle,
                new ConfigDescription("Paddling speed (forward and back) of the " + name + ", as a % of the game's own "
                + name + ". 100 = vanilla.",
                new AcceptableValueRange<float>(10f, 200f), AdminOnly()));
            // Reapplying to all live ships is harmless because Apply recomputes from the prefab's
            // untouched values each time.
            entry.Sail.SettingChanged += delegate { ApplyAll(); };
            entry.Paddle.SettingChanged += delegate { ApplyAll(); };

            ByPrefab[prefab] = entry;
            Order.Add(prefab);
        }

        private static ConfigurationManagerAttributes AdminOnly()
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        // The game's own settings, taken from the prefab's Ship component.
        private static Ship Original(string prefab)
        {
            // Before the scene exists there is nothing to scale from, so callers treat null as "do
            // nothing".
            if (ZNetScene.instance == null)
            {
                return null;
            }
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            return go != null ? go.GetComponent<Ship>() : null;
        }

        internal static void Apply(Ship ship)
        {
            if (ship == null)
            {
                return;
            }
            Entry entry;
            string prefab = Utils.GetPrefabName(ship.gameObject);
            if (!ByPrefab.TryGetValue(prefab, out entry))
            {
                return;
            }
            Ship original = Original(prefab);
            // Skips unknown prefabs and the prefab's own component, which must keep the game's
            // values as the base every instance is scaled from.
            if (original == null || original == ship)
            {
                return;
            }
            // The force factor scales with the square of the percentage: at the default 122%, 1.22
            // × 1.22 ≈ 1.488 times the prefab's m_sailForceFactor. Paddling only scales
            // m_backwardForce.
            float sail = entry.Sail.Value / 100f;
            float paddle = entry.Paddle.Value / 100f;
            ship.m_sailForceFactor = original.m_sailForceFactor * sail * sail;
            ship.m_backwardForce = original.m_backwardForce * paddle * paddle;
        }

        internal static void ApplyAll()
        {
            if (Ship.Instances == null)
            {
                return;
            }
            // Ship.Instances holds IMonoUpdater references, cast back to Ship for Apply.
            foreach (IMonoUpdater ship in Ship.Instances)
            {
                Apply((Ship)ship);
            }
        }

        /// <summary>
        /// Logs one segment per boat with its percentages and the push before and after scaling,
        /// using the same squared formula as Apply, or "(no prefab)" when the prefab cannot be
        /// found.
        /// </summary>
        internal static void LogSettings()
        {
            List<string> boats = new List<string>();
            foreach (string prefab in Order)
            {
                Entry entry = ByPrefab[prefab];
                Ship original = Original(prefab);
                if (original == null)
                {
                    boats.Add(entry.Name + " (no prefab)");
                    continue;
                }
                float sail = entry.Sail.Value / 100f;
                float paddle = entry.Paddle.Value / 100f;
                boats.Add(entry.Name + " sail " + entry.Sail.Value + "% (push " + original.m_sailForceFactor.ToString("0.###")
                    + " -> " + (original.m_sailForceFactor * sail * sail).ToString("0.###") + "), paddle " + entry.Paddle.Value
                    + "% (push " + original.m_backwardForce.ToString("0.###") + " -> " + (original.m_backwardForce * paddle * paddle).ToString("0.###") + ")");
            }
            Plugin.Log.LogInfo("Ships: " + string.Join(" | ", boats.ToArray()));
        }
    }

    /// <summary>
    /// A postfix, so the ship's own Awake has finished before its forces are overwritten.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class ShipsAwakePatch
    {
        private static void Postfix(Ship __instance)
        {
            Ships.Apply(__instance);
        }
    }

    // Logs the boat settings once the scene and its prefabs are loaded.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ShipsLogPatch
    {
        private static void Postfix()
        {
            Ships.LogSettings();
        }
    }
}
