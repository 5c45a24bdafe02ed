using HarmonyLib;
using UnityEngine;

namespace ComfortAudit.Rules
{
    /// <summary>
    /// Prefix patches, config-gated, falling through to vanilla when off.
    /// </summary>
    [HarmonyPatch]
    public static class RestedPatches
    {
        /// <summary>
        /// Comfort at a position: furniture and boss trophies by this mod's rules.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), typeof(bool), typeof(Vector3))]
        [HarmonyPrefix]
        private static bool CalculateAtPosition(bool __0, Vector3 __1, ref int __result)
        {
            // Returning true runs the vanilla method. Returning false skips it and keeps __result.
            if (!ComfortRules.Enabled) return true;
            __result = ComfortRules.Furniture(__0, __1);
            return false;
        }

        /// <summary>
        /// Comfort for a player: furniture and boss trophies plus posture.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), typeof(Player))]
        [HarmonyPrefix]
        private static bool CalculateForPlayer(Player __0, ref int __result)
        {
            if (!ComfortRules.Enabled || __0 == null) return true;
            __result = ComfortRules.Compute(__0);
            return false;
        }

        /// <summary>
        /// The timer moves to the duration for the current comfort level and the strength
        /// to its comfort fraction, both only upwards.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        [HarmonyPrefix]
        private static bool UpdateTtl(SE_Rested __instance)
        {
            if (!ComfortRules.Enabled) return true;

            // The restore set the timer itself; leave it as it is.
            if (ComfortRules.Restoring) return false;

            Player player = __instance.m_character as Player;
            // Non-player characters keep the vanilla timer.
            if (player == null) return true;

            ComfortRules.UpdateTtl(__instance, player);
            return false;
        }

        /// <summary>
        /// No player messages while a saved timer is being put back.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        [HarmonyPrefix]
        private static bool QuietWhileRestoring()
        {
            // Drops every player message during a restore. The restore's own notice is sent after
            // the flag clears.
            return !ComfortRules.Restoring;
        }

        /// <summary>
        /// Rested goes into customData as the player is saved, and comes back at spawn.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        [HarmonyPrefix]
        private static void BeforeSave(Player __instance)
        {
            // Only the local player's customData is written.
            if (__instance == Player.m_localPlayer) ComfortRules.WriteSave(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void AfterSpawn(Player __instance)
        {
            // As a postfix this runs after vanilla OnSpawned, and only for the local player.
            if (__instance == Player.m_localPlayer) ComfortRules.RestoreSave(__instance);
        }

        /// <summary>A death leaves no Rested; nothing is saved to restore then.</summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        private static void OnDeath(Player __instance)
        {
            // The key is removed at death, so the respawn that follows finds nothing to restore.
            if (__instance == Player.m_localPlayer) ComfortRules.ClearSave(__instance);
        }
    }
}
