/*
 * Grants the local player a timed health-regen status effect on waking, but only when the sleep
 * began in a bed whose IsMine check passed. Bind must run before Register and before any sleep
 * change, because both read the config entries. Register builds one SE_Stats template and adds it
 * through Jotunn's ItemManager. A Harmony prefix on Player.SetSleeping records bed ownership in a
 * static flag when sleep starts. When sleep ends, it consumes that flag and adds the registered
 * effect by its name hash.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static ComfortAudit.L10n.Strings;

namespace ComfortAudit.Rules
{
    /// <summary>
    /// A health-regen boost when you wake from sleeping in your own claimed bed.
    /// Sleeping in someone else's bed gets no buff.
    /// </summary>
    [HarmonyPatch]
    public static class GoodSleep
    {
        /// <summary>
        /// Used both as the template's object name and, hashed with GetStableHashCode, as the id
        /// passed to AddStatusEffect, so the two must match.
        /// </summary>
        public const string EffectName = "AlmerexGoodSleep";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Minutes;
        public static ConfigEntry<float> HealthRegen;

        private static SE_Stats _template;
        /// <summary>
        /// Set when sleep starts and cleared when sleep ends. It is one static value, tracking the
        /// local player only.
        /// </summary>
        private static bool _sleptInOwnBed;

        private const string Section = "8 - Good Sleep";

        private static ConfigurationManagerAttributes Admin(int order)
        {
            return new ConfigurationManagerAttributes { Order = order, IsAdminOnly = true };
        }

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Enabled", true,
                new ConfigDescription("Sleeping through the night in your own claimed bed gives Good Sleep when you wake.",
                    null, Admin(100)));

            Minutes = cfg.Bind(Section, "Minutes", 20f,
                new ConfigDescription("How long Good Sleep lasts.",
                    new AcceptableValueRange<float>(1f, 30f), Admin(90)));

            HealthRegen = cfg.Bind(Section, "HealthRegen", 0.5f,
                new ConfigDescription("Good Sleep's health regen bonus (0.5 = +50%). Its only bonus.",
                    new AcceptableValueRange<float>(0f, 3f), Admin(80)));
        }

        public static void Register()
        {
            _template = ScriptableObject.CreateInstance<SE_Stats>();
            _template.name = EffectName;
            _template.m_name = "$almerex_se_goodsleep";
            _template.m_tooltip = "$almerex_se_goodsleep_tooltip";
            _template.m_startMessageType = MessageHud.MessageType.TopLeft;
            _template.m_startMessage = "$almerex_se_goodsleep_start";
            ApplyConfig(_template);

            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_template, fixReference: false));
        }

        private static void ApplyConfig(SE_Stats se)
        {
            // Example: Minutes 20 gives 1200 seconds, and HealthRegen 0.5 gives a multiplier of
            // 1.5. The Max calls keep these at least 60 seconds and 1 even if the config holds a
            // value outside its declared range.
            se.m_ttl = Mathf.Max(1f, Minutes.Value) * 60f;
            se.m_healthRegenMultiplier = 1f + Mathf.Max(0f, HealthRegen.Value);
        }

        /// <summary>
        /// Remember whether the bed is yours on falling asleep, and grant Good Sleep on
        /// waking from it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetSleeping")]
        [HarmonyPrefix]
        private static void BeforeSetSleeping(Player __instance, bool __0)
        {
            if (__instance != Player.m_localPlayer) return;
            // Calls that do not change the sleeping state return here, so a second sleep start
            // does not overwrite the flag and a wake without a recorded start grants nothing.
            if (__instance.m_sleeping == __0) return;

            if (__0)
            {
                // The bed is looked up from the attach point's parents. No attach point or no Bed
                // component counts as not your own.
                Bed bed = __instance.m_attachPoint != null ? __instance.m_attachPoint.GetComponentInParent<Bed>() : null;
                _sleptInOwnBed = bed != null && bed.IsMine();
                return;
            }

            // The flag is read and cleared before any other check, so one sleep grants Good Sleep
            // at most once, even when the effect is disabled or missing.
            bool wasOwn = _sleptInOwnBed;
            _sleptInOwnBed = false;
            if (!wasOwn || Enabled == null || !Enabled.Value || _template == null) return;

            // Reuse Rested's own icon.
            if (_template.m_icon == null)
            {
                SE_Rested rested = ComfortRules.Prefab();
                if (rested != null) _template.m_icon = rested.m_icon;
            }

            // Config is written onto the template again here, so it carries the current Minutes
            // and HealthRegen values when the effect is added.
            ApplyConfig(_template);
            StatusEffect se = __instance.GetSEMan().AddStatusEffect(EffectName.GetStableHashCode(), true);
            if (se == null)
            {
                ComfortAuditPlugin.Log.LogWarning("Good Sleep: the effect is not registered in ObjectDB.");
                return;
            }
            // The icon is also copied onto the returned instance, since the template's icon may
            // only have been set just above.
            se.m_icon = _template.m_icon;
            ComfortAuditPlugin.Log.LogInfo("Good Sleep granted for " + Minutes.Value.ToString() + " min.");
        }
    }
}
