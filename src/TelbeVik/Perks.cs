/*
 * Defines the class perks: their config numbers, how a perk name in class text maps to an id, the
 * title and description shown in the panel, and each perk's effect on the local player's outgoing
 * hits and stamina. The effect methods here all go through Of, which yields None unless classes
 * are on and the character is the local player with a class. Init must run before Describe,
 * OnOutgoingHit or StaminaFactor, since they read the config entries directly. Riposte, Spellblade
 * and Rhythm keep static timing state between hits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelbeVik
{
    // The perk a class line names in its third section.
    internal enum PerkId
    {
        /// <summary>
        /// None comes first, so a default PerkId is None.
        /// </summary>
        None, Riposte, Bulwark, Spellblade, Ironhide, Breaker, Bounty, Ambush, Rhythm, TwoHander, Staggering, Finisher, Arcane
    }

    // The class perks. Each number is admin-only in config and synced from the server.
    static class Perks
    {
        internal const string Section = "4 - Class Perks";

        internal static ConfigEntry<float> RiposteBonus, BulwarkSave, SpellbladeEitr, IronhideArmor, BreakerMult;
        internal static ConfigEntry<float> BountyBonus, AmbushBonus, RhythmStep, RhythmMax, TwoHanderSave;
        internal static ConfigEntry<float> StaggerBonus, FinisherBonus, ArcaneStaminaSave, ArcaneEitrRegen;
        /// <summary>
        /// Seconds after a parry during which the Riposte bonus can be spent.
        /// </summary>
        internal const float RiposteWindow = 6f;
        /// <summary>
        /// Seconds without hitting the same creature after which its Rhythm count starts over.
        /// </summary>
        internal const float RhythmReset = 3f;

        // True while the local player's block is being resolved
        internal static bool InBlock;

        internal static void Init(ConfigFile c)
        {
            // Order counts down from 100, so a configuration manager that shows higher Order first
            // lists the perks in the order they are bound here.
            var order = 100;
            RiposteBonus = F(c, "Riposte (Vanguard): extra damage on the next hit after a parry, %", 25f, 200f, ref order);
            BulwarkSave = F(c, "Bulwark (Warden): block stamina saved, %", 15f, 90f, ref order);
            SpellbladeEitr = F(c, "Spellblade (Battlemage): eitr per melee hit", 4f, 50f, ref order);
            IronhideArmor = F(c, "Ironhide (Ironside): extra armor, %", 25f, 200f, ref order);
            BreakerMult = F(c, "Breaker (Raider): damage multiplier on staggered enemies (game default 2)", 2.5f, 6f, ref order);
            BountyBonus = F(c, "Bounty Hunter (Mercenary): extra damage to bosses and creatures with stars, %", 20f, 200f, ref order);
            AmbushBonus = F(c, "Ambush (Rogue): extra sneak attack damage, %", 50f, 400f, ref order);
            RhythmStep = F(c, "Rhythm (Woodsman): extra damage per hit in a row on the same enemy, %", 5f, 50f, ref order);
            RhythmMax = F(c, "Rhythm (Woodsman): maximum extra damage, %", 25f, 200f, ref order);
            TwoHanderSave = F(c, "Two-Hander (Warrior): stamina saved on two-handed weapons and bows, %", 25f, 90f, ref order);
            StaggerBonus = F(c, "Staggering Blows (Sentinel): extra stagger on all attacks, %", 60f, 400f, ref order);
            FinisherBonus = F(c, "Wounded Prey (Huntsman): extra damage to enemies below half health, %", 35f, 300f, ref order);
            ArcaneStaminaSave = F(c, "Arcane Flow (Mystic): attack and spell stamina saved, %", 20f, 90f, ref order);
            ArcaneEitrRegen = F(c, "Arcane Flow (Mystic): faster eitr regeneration, %", 20f, 300f, ref order);
        }

        static ConfigEntry<float> F(ConfigFile c, string key, float def, float max, ref int order)
        {
            // Each entry accepts values from 0 up to its own maximum and starts at the given
            // default.
            return c.Bind(Section, key, def, new ConfigDescription(
                "Class perk number. Admin-only, synced from the server.",
                new AcceptableValueRange<float>(0f, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order-- }));
        }

        internal static PerkId Parse(string s)
        {
            // Case, spaces, hyphens and apostrophes are stripped, so "Bounty Hunter" and
            // "bounty-hunter" both become "bountyhunter". A null name becomes empty and parses as
            // None.
            switch ((s ?? "").ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("'", "").Trim())
            {
                case "riposte": return PerkId.Riposte;
                case "bulwark": return PerkId.Bulwark;
                case "spellblade": return PerkId.Spellblade;
                case "ironhide": return PerkId.Ironhide;
                case "breaker": return PerkId.Breaker;
                case "bountyhunter": case "bounty": return PerkId.Bounty;
                case "ambush": return PerkId.Ambush;
                case "rhythm": return PerkId.Rhythm;
                case "twohander": return PerkId.TwoHander;
                case "staggering": case "staggeringblows": return PerkId.Staggering;
                case "finisher": case "woundedprey": return PerkId.Finisher;
                case "arcaneflow": case "arcane": return PerkId.Arcane;
                default: return PerkId.None;
            }
        }

        internal static string Title(PerkId p)
        {
            switch (p)
            {
                case PerkId.Riposte: return "Riposte";
                case PerkId.Bulwark: return "Bulwark";
                case PerkId.Spellblade: return "Spellblade";
                case PerkId.Ironhide: return "Ironhide";
                case PerkId.Breaker: return "Breaker";
                case PerkId.Bounty: return "Bounty Hunter";
                case PerkId.Ambush: return "Ambush";
                case PerkId.Rhythm: return "Rhythm";
                case PerkId.TwoHander: return "Two-Hander";
                case PerkId.Staggering: return "Staggering Blows";
                case PerkId.Finisher: return "Wounded Prey";
                case PerkId.Arcane: return "Arcane Flow";
                default: return "No perk";
            }
        }

        static string N(ConfigEntry<float> e)
        {
            // Shows at most one decimal, using invariant culture: 2.5 prints as "2.5", 25 as "25"
            // and 12.34 as "12.3".
            return e.Value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // The tooltip line in the panel, built from the current config numbers.
        internal static string Describe(PerkId p)
        {
            switch (p)
            {
                case PerkId.Riposte: return "After a parry, your next hit within " + RiposteWindow.ToString("0") + " seconds deals +" + N(RiposteBonus) + "% damage.";
                case PerkId.Bulwark: return "Blocking costs " + N(BulwarkSave) + "% less stamina.";
                case PerkId.Spellblade: return "Each melee hit restores " + N(SpellbladeEitr) + " eitr.";
                case PerkId.Ironhide: return "+" + N(IronhideArmor) + "% armor.";
                // Breaker's number is the total multiplier on a staggered target, not an extra
                // percentage.
                case PerkId.Breaker: return "Staggered enemies take " + N(BreakerMult) + "x damage from you instead of 2x.";
                case PerkId.Bounty: return "+" + N(BountyBonus) + "% damage against bosses and creatures with stars.";
                case PerkId.Ambush: return "Sneak attacks deal " + N(AmbushBonus) + "% more damage.";
                case PerkId.Rhythm: return "Each hit in a row on the same enemy deals " + N(RhythmStep) + "% more, up to +" + N(RhythmMax) + "% (resets after " + RhythmReset.ToString("0") + " seconds without hitting it).";
                case PerkId.TwoHander: return "Two-handed weapons, bows included, cost " + N(TwoHanderSave) + "% less stamina.";
                case PerkId.Staggering: return "All your attacks build " + N(StaggerBonus) + "% more stagger.";
                case PerkId.Finisher: return "+" + N(FinisherBonus) + "% damage to enemies below half health.";
                case PerkId.Arcane: return "Attacks and spells cost " + N(ArcaneStaminaSave) + "% less stamina, and eitr regenerates " + N(ArcaneEitrRegen) + "% faster.";
                default: return "";
            }
        }

        // The local player's perk, or None away from the class system
        internal static PerkId Of(Character ch)
        {
            var p = ch as Player;
            // Null, non-player and remote characters all get None, as does every character while
            // classes are off.
            if (!Classes.On || p == null || p != Player.m_localPlayer) return PerkId.None;
            var def = Classes.Current(p);
            return def != null ? def.Perk : PerkId.None;
        }

        // Riposte: after a parry, the next hit lands harder for a short window
        static float riposteUntil = -1f;
        internal static void OnParry(Player p)
        {
            // Example: a parry at time 10 lets any hit up to time 16 gain the bonus.
            if (Of(p) == PerkId.Riposte) riposteUntil = Time.time + RiposteWindow;
        }

        // Bows, crossbows and magic never count as melee for Spellblade; bare hands do
        static bool MeleeInHand(Player p)
        {
            var w = p.GetCurrentWeapon();
            // Bare hands, or a weapon without shared data, count as melee.
            if (w == null || w.m_shared == null) return true;
            switch (w.m_shared.m_skillType)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return false;
                default: return true;
            }
        }

        // Which living creature each Rhythm count belongs to, and when it was last hit
        static readonly Dictionary<int, KeyValuePair<int, float>> rhythm = new Dictionary<int, KeyValuePair<int, float>>();
        /// <summary>
        /// Starts far below the game clock, so the first Spellblade hit always restores eitr.
        /// </summary>
        static float lastSpellblade = -100f;

        // Called for every hit the local player deals, before it lands.
        internal static void OnOutgoingHit(Player p, Character target, HitData hit)
        {
            switch (Of(p))
            {
                case PerkId.Riposte:
                    // The bonus is spent by the first hit inside the window, and the reset to -1
                    // stops a second hit from using it.
                    if (riposteUntil > 0f && Time.time <= riposteUntil)
                    {
                        hit.ApplyModifier(1f + RiposteBonus.Value / 100f);
                        riposteUntil = -1f;
                    }
                    break;
                case PerkId.Spellblade:
                    // Ranged hits and hits made while holding a bow, crossbow or magic weapon give
                    // no eitr.
                    if (!hit.m_ranged && MeleeInHand(p) && Time.time - lastSpellblade > 0.1f)
                    {
                        // 0.1 seconds keeps one swing that touches several creatures at once to one gain
                        lastSpellblade = Time.time;
                        p.AddEitr(SpellbladeEitr.Value);
                    }
                    break;
                case PerkId.Breaker:
                    // Dividing by 2 works on top of the game's own doubling: with BreakerMult at
                    // 2.5 the hit is scaled by 1.25, which gives 2.5x in total.
                    if (!target.IsPlayer() && target.IsStaggering()) hit.ApplyModifier(BreakerMult.Value / 2f);
                    break;
                case PerkId.Bounty:
                    // A level above 1 means the creature has stars, so a boss or any starred
                    // creature gets the bonus.
                    if (target.IsBoss() || target.GetLevel() > 1) hit.ApplyModifier(1f + BountyBonus.Value / 100f);
                    break;
                case PerkId.Ambush:
                    // Only the sneak-attack multiplier grows, and only when it is above 1: a
                    // multiplier of 3 with AmbushBonus at 50 becomes 4.5.
                    if (hit.m_backstabBonus > 1f) hit.m_backstabBonus *= 1f + AmbushBonus.Value / 100f;
                    break;
                case PerkId.Rhythm:
                    {
                        var id = target.GetInstanceID();
                        var n = 1;
                        KeyValuePair<int, float> prev;
                        // A gap longer than RhythmReset starts the count again at 1. With a step
                        // of 5 and a maximum of 25, hits one to seven get 0, 5, 10, 15, 20, 25 and
                        // 25 percent.
                        if (rhythm.TryGetValue(id, out prev) && Time.time - prev.Value <= RhythmReset) n = prev.Key + 1;
                        rhythm[id] = new KeyValuePair<int, float>(n, Time.time);
                        var bonus = Mathf.Min((n - 1) * RhythmStep.Value, RhythmMax.Value);
                        if (bonus > 0f) hit.ApplyModifier(1f + bonus / 100f);
                        // Pruning drops only stale entries, so the table can stay above 64 while
                        // all of its targets are recent.
                        if (rhythm.Count > 64) PruneRhythm();
                    }
                    break;
                case PerkId.Staggering:
                    // This scales stagger, not damage, and applies to every hit with no condition.
                    hit.m_staggerMultiplier *= 1f + StaggerBonus.Value / 100f;
                    break;
                case PerkId.Finisher:
                    // Health percentage is a fraction here, so 0.5 means half health.
                    if (target.GetHealthPercentage() < 0.5f) hit.ApplyModifier(1f + FinisherBonus.Value / 100f);
                    break;
            }
        }

        static void PruneRhythm()
        {
            var stale = new List<int>();
            // Stale ids are gathered first, because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (var kv in rhythm) if (Time.time - kv.Value.Value > RhythmReset) stale.Add(kv.Key);
            foreach (var id in stale) rhythm.Remove(id);
        }

        // Two-Hander and Arcane Flow stamina, used by the attack and draw costs
        internal static float StaminaFactor(Player p, ItemDrop.ItemData weapon)
        {
            switch (Of(p))
            {
                // Example: TwoHanderSave at 25 gives a factor of 0.75 for two-handed weapons, and
                // 1 for anything else.
                case PerkId.TwoHander: return Classes.IsTwoHanded(weapon) ? 1f - TwoHanderSave.Value / 100f : 1f;
                // Arcane Flow lowers stamina for every weapon, including no weapon at all.
                case PerkId.Arcane: return 1f - ArcaneStaminaSave.Value / 100f;
                default: return 1f;
            }
        }
    }
}
