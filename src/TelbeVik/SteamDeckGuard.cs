using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace TelbeVik
{
    // Valheim 1.0.32 asks Steam whether this PC is a Steam Deck during startup, which throws while Steam
    // has not started yet and crashes mods that load game text early. While that happens, the Steam
    // Deck check and the platform key migration answer "no" instead of throwing, and the startup
    // language choice is held back until the platform and its settings are initialized; Tick then runs it.
    internal static class SteamDeckGuard
    {
        /// <summary>
        /// Read only in Init, so a change takes effect after a restart, as the config text says.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Counts caught failures only so that the log line is written once.
        /// </summary>
        private static int caught;

        internal static void Init(ConfigFile config, Harmony harmony)
        {
            Enabled = config.Bind("1 - Steam Deck Guard", "Enabled", true,
                "Valheim 1.0.32 asks Steam whether this PC is a Steam Deck before Steam has started, " +
                "which crashes mods that load game text (Creature Level and Loot Control, Evasion, " +
                "Foraging, Lumberjacking, Mining, Ranching, Sailing...). On: answer 'not a Steam Deck' " +
                "until Steam starts, and wait with the language choice until the game's settings have " +
                "loaded. Turn off once those mods are fixed. Takes effect after restarting the game.");
            if (!Enabled.Value)
            {
                Plugin.Log.LogInfo("Steam Deck Guard is off.");
                return;
            }
            int done = 0;
            // These two get finalizers only: the original always runs, and only its
            // Steam-not-started exception is swallowed.
            done += PatchWith(harmony, "PlatformPrefs", "MigratePlatformKeyIfNeeded",
                null, "MigrateFinalizer");
            done += PatchWith(harmony, "Steamworks.SteamUtils", "IsSteamRunningOnSteamDeck",
                null, "DeckCheckFinalizer");
            // Prefix only, because returning false from it skips the original.
            done += PatchWith(harmony, "Localization", "SetStartupLanguage",
                "StartupLanguagePrefix", null);
            Plugin.Log.LogInfo("Steam Deck Guard: guarding " + done + " of 3 early-startup checks until the game is ready.");
        }

        // Patch one method with what we need: a prefix if we want first say, a finalizer if we mean to
        // read (or pass) its exception. AccessTools finds private, internal and static methods alike,
        // which is why the target is named rather than referenced.
        private static int PatchWith(Harmony harmony, string typeName, string methodName,
            string prefixName, string finalizerName)
        {
            Type t = AccessTools.TypeByName(typeName);
            MethodInfo m = t == null ? null : AccessTools.Method(t, methodName);
            if (m == null)
            {
                Plugin.Log.LogWarning("Steam Deck Guard: could not find " + typeName + "." + methodName +
                    " (game changed?); that check is not guarded.");
                return 0;
            }
            HarmonyMethod pre = prefixName == null ? null : new HarmonyMethod(typeof(SteamDeckGuard), prefixName);
            HarmonyMethod fin = finalizerName == null ? null : new HarmonyMethod(typeof(SteamDeckGuard), finalizerName);
            harmony.Patch(m, prefix: pre, finalizer: fin);
            return 1;
        }

        // PlatformInitializer.PreferencesInitialized can throw while the platform is still coming up;
        // that counts as "not yet".
        private static bool SettingsReady()
        {
            // PreferencesInitialized is read only once the platform is up.
            if (!PlatformInitializer.PlatformInitialized) return false;
            try { return PlatformInitializer.PreferencesInitialized; }
            catch (Exception) { return false; }
        }

        // The language choice is skipped until the settings are ready, and remembered so Tick can run it.
        private static bool languagePending;

        private static bool StartupLanguagePrefix()
        {
            if (SettingsReady()) return true;
            if (!languagePending)
                Plugin.Log.LogInfo("Steam Deck Guard: a mod asked for game text before the game's settings loaded; " +
                    "language choice deferred until they are.");
            // The flag is set on every deferral, but the log line is written only for the first.
            languagePending = true;
            return false;
        }

        // Runs from Update. Once the settings are ready, the deferred language choice is made.
        internal static void Tick()
        {
            if (!languagePending || !SettingsReady()) return;
            // Cleared before the call, so a failing choice is not retried on every frame.
            languagePending = false;
            try
            {
                // The call goes through the patched method, so the prefix runs again and, with the
                // settings ready, lets the original through.
                AccessTools.Method(typeof(Localization), "SetStartupLanguage").Invoke(Localization.instance, null);
                Plugin.Log.LogInfo("Steam Deck Guard: settings loaded; ran the deferred language choice (" +
                    Localization.instance.GetSelectedLanguage() + ").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Steam Deck Guard: deferred language choice failed: " + e);
            }
        }

        private static bool IsSteamNotStarted(Exception e)
        {
            // Matched by type and case-insensitive message text. Every other exception passes
            // through unchanged.
            return e is InvalidOperationException &&
                   e.Message != null &&
                   e.Message.IndexOf("Steamworks is not initialized", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Note()
        {
            caught++;
            if (caught == 1)
                Plugin.Log.LogInfo("Steam Deck Guard: Steam not started yet, answered 'not a Steam Deck' so a loading mod could carry on.");
        }

        // Returning the exception lets the game handle any OTHER failure exactly as it would have.
        private static Exception MigrateFinalizer(Exception __exception, ref bool __result, ref string prefixedKey)
        {
            if (__exception == null || !IsSteamNotStarted(__exception)) return __exception;
            // The out key is cleared and false is returned in place of the exception.
            prefixedKey = null;
            __result = false;
            Note();
            return null;
        }

        private static Exception DeckCheckFinalizer(Exception __exception, ref bool __result)
        {
            if (__exception == null || !IsSteamNotStarted(__exception)) return __exception;
            __result = false;     // "not a Deck" is what the game says on anything that is not one
            Note();
            return null;
        }
    }
}
