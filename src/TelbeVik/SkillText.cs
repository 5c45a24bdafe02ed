/*
 * Builds extra hover text for the skill list and restyles its tooltips. Two postfixes on
 * SkillsDialog.Setup share the rows in m_elements: the First-priority one points each row's
 * tooltip at the inventory's tooltip prefab, then the High-priority one maps each row's skill to
 * one of sixteen names, picks a ceiling from the class rules and appends SkillText.Describe.
 * Describe calls Effects, which reads other mods' config entries by GUID, section and key, with
 * built-in fallbacks when a mod or entry is missing. Setting Lookup replaces those reads and the
 * game-instance values.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace TelbeVik
{
    // Hover text for the skill list: what a skill does at the player's level, what the next level
    // brings and what the cap allows. Every skill but the named ones is skipped.
    internal static class SkillText
    {
        /// <summary>
        /// Rich-text colours passed to Color: Gold for the Now, Next and At headings, Grey for the
        /// whole class-pick line.
        /// </summary>
        private const string Gold = "#E8B84A";
        private const string Grey = "#9A938A";

        private const string Farming = "org.bepinex.plugins.farming";
        private const string Foraging = "org.bepinex.plugins.foraging";
        private const string Lumber = "org.bepinex.plugins.lumberjacking";
        private const string Mining = "org.bepinex.plugins.mining";
        private const string Ranching = "org.bepinex.plugins.ranching";
        private const string Sailing = "org.bepinex.plugins.sailing";
        private const string Goo = "goo.valheim.gooscombatoverhaul";
        private const string Chef = "CookModder.ChefsKiss";
        private const string Horse = "HorseModder.OdinHorse";

        /// <summary>
        /// Order matters only when two names resolve to the same skill id, since NameFor keeps the
        /// first. Each name is also a case label in Effects.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            "Run", "Jump", "Swim", "Sneak", "Blocking", "Dodge", "Ride", "Fishing", "Cooking", "Crafting",
            "Mining", "Lumberjacking", "Farming", "Foraging", "Ranching", "Sailing"
        };

        /// <summary>
        /// Each ship name builds Sailing config keys by appending Speed Factor, Half Requirement or
        /// Full Requirement.
        /// </summary>
        private static readonly string[] Ships = new string[] { "Raft", "Karve", "Longship", "Drakkar" };

        private static System.Collections.Generic.Dictionary<Skills.SkillType, string> byType;

        // Skill names and types are two sets of the same sixteen.
        internal static string NameFor(Skills.SkillType t)
        {
            if (byType == null)
            {
                byType = new System.Collections.Generic.Dictionary<Skills.SkillType, string>();
                foreach (string n in Names)
                {
                    Skills.SkillType id = Classes.SkillId(n);
                    if (!byType.ContainsKey(id))
                        byType[id] = n;
                }
            }
            string s;
            return byType.TryGetValue(t, out s) ? s : null;
        }

        // The mods' values, read from their loaded config entries, so no compile references. Null when
        // the mod or the entry is not there, in which case the fallback is used.
        // When set, this answers every lookup instead of the loaded plugins.
        internal static Func<string, string, string, string> Lookup;

        /// <summary>
        /// Returns the boxed entry value rather than its text, so Num and Flag see ints, floats and
        /// bools as the owning mod declared them.
        /// </summary>
        private static object Value(string guid, string section, string key)
        {
            if (Lookup != null) return Lookup(guid, section, key);
            BepInEx.Configuration.ConfigEntryBase entry = Entry(guid, section, key);
            return entry != null ? entry.BoxedValue : null;
        }

        /// <summary>
        /// Null when the GUID is not loaded, its instance is null or the section/key pair is not
        /// bound; any exception also gives null, so the caller falls back.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntryBase Entry(string guid, string section, string key)
        {
            try
            {
                BepInEx.PluginInfo p;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out p) || p == null ||
                    p.Instance == null) return null;
                BepInEx.Configuration.ConfigDefinition def =
                    new BepInEx.Configuration.ConfigDefinition(section, key);
                BepInEx.Configuration.ConfigFile f = p.Instance.Config;
                return f.ContainsKey(def) ? f[def] : null;
            }
            catch (Exception) { return null; }
        }

        private static bool Has(string guid)
        {
            // Under Lookup, a mod counts as present when Lookup answers non-null for its GUID with
            // null section and key.
            return Lookup != null ? Lookup(guid, null, null) != null :
                BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid);
        }

        private static float Num(string guid, string section, string key, float fallback)
        {
            object v = Value(guid, section, key);
            if (v == null) return fallback;
            // Invariant culture keeps a string such as 1.5 from being parsed with a comma
            // separator; a boxed int 2 gives 2f, and anything that cannot convert returns the
            // fallback.
            try { return Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return fallback; }
        }

        private static bool Flag(string guid, string section, string key, bool fallback)
        {
            object v = Value(guid, section, key);
            if (v is bool) return (bool)v;
            string s = v as string;
            // Only the exact lower-case strings true and false count; True, 1 or null give the
            // fallback.
            return s != null && (s == "true" || s == "false") ? s == "true" : fallback;
        }

        // Truncated the way the config GUIs show it.
        private static string Pct(float x) { return ((int)Math.Floor(x * 100f + 0.001f)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%"; }
        /// <summary>
        /// Pct and these helpers floor instead of rounding, adding 0.001 so a product a hair under
        /// a whole step still shows that step: Pct(0.125f) gives 12%, Dec(4.86f) gives 4.8, Dec(2f)
        /// gives 2.
        /// </summary>
        private static string Dec(float x) { return (Math.Floor(x * 10f + 0.001f) / 10f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); }
        private static string Times(float x) { return "x" + Dec(x); }
        private static string Times2(float x) { return "x" + (Math.Floor(x * 100f + 0.001f) / 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        private static string Color(string hex, string s) { return "<color=" + hex + ">" + s + "</color>"; }

        // What a skill at this level does. Every number is the mod's own formula at that level,
        // scaled the same way the patches scale it. Null for a skill that is not named here.
        internal static string Effects(string n, int level)
        {
            // Clamped, so levels above 100 read as 100 and negatives as 0. Most effects run
            // linearly from none at 0 to the configured value at 100: a RunSpeed of 20 at level 50
            // gives 0.2 * 0.5 = +10%.
            float k = Mathf.Clamp01(level / 100f);
            switch (n)
            {
                case "Run":
                    return "Run speed +" + Pct(SkillRules.RunSpeed.Value / 100f * k) + ", running stamina -" +
                        Pct(SkillRules.RunStamina.Value / 100f * k);
                case "Jump":
                {
                    string s = "Jump force +" + Pct(SkillRules.JumpForce.Value / 100f * k);
                    // The fall-damage part is added only while the Goo mod is loaded and its
                    // scaling flag reads true or is missing; with the fallbacks, level 50 gives 4
                    // + 0.04 * 50 = 6 m.
                    if (Has(Goo) && Flag(Goo, "Jump Attacks", "Fall damage scales with jump level", true))
                        s += ", fall damage starts at " + Dec(Num(Goo, "Jump Attacks", "Fall damage base start height", 4f) +
                            Num(Goo, "Jump Attacks", "Fall damage start height gain per jump level", 0.04f) * level) + " m";
                    return s;
                }
                case "Swim":
                {
                    // At level 0 the cost is the game's drain at minimum skill (5 without a local
                    // player or under Lookup), moving linearly to SwimStamina at 100.
                    float at0 = SwimAtZero();
                    return "Swimming costs " + Dec(Mathf.Lerp(at0, SkillRules.SwimStamina.Value, k)) + " stamina/s";
                }
                case "Sneak":
                {
                    // Daylight visibility moves from 100% toward SneakDaylight percent, darkness
                    // from 50% toward SneakDark percent, as level rises.
                    float day = Mathf.Lerp(1f, SkillRules.SneakDaylight.Value / 100f, k);
                    float dark = Mathf.Lerp(0.5f, SkillRules.SneakDark.Value / 100f, k);
                    string s = "Crouched, enemies see you from " + Pct(day) + " of their range in daylight, " +
                        Pct(dark) + " in the dark";
                    if (Has(Goo) && Flag(Goo, "Stealth", "Apply mod sneak", true))
                    {
                        // Sneak damage is the global multiplier times the per-level factor, or
                        // times 1 when level scaling is off; with all fallbacks, level 50 gives 2
                        // * (1 + 0.01 * 50) = x3.
                        float g = Num(Goo, "Stealth", "Global sneak damage multiplier", 2f);
                        float pl = Flag(Goo, "Stealth", "Sneak damage scales with sneak level", true) ?
                            Num(Goo, "Stealth", "Sneak damage scale base multiplier", 1f) +
                            Num(Goo, "Stealth", "Sneak damage multiplier per sneak level", 0.01f) * level : 1f;
                        s += "; sneak attacks deal " + Times(g * pl) + " damage with most weapons";
                    }
                    return s;
                }
                // Blocking, Dodge and Crafting use fixed built-in rates, not config values,
                // reaching 50% or 60% at level 100.
                case "Blocking":
                    return "Block armor +" + Pct(0.5f * k) + ": less stamina per block, less shield wear";
                case "Dodge":
                    return "Dodging costs " + Pct(0.5f * k) + " less stamina";
                case "Ride":
                {
                    string s = "Gallop speed +" + Pct(0.25f * k);
                    if (Has(Horse))
                        s += " (horse " + Dec(Num(Horse, "Horse", "Running Speed", 15f) * (1f + 0.25f * k)) + " m/s)";
                    return s + ", mount stamina -" + Pct(0.5f * k) + " while galloping or swimming";
                }
                case "Fishing":
                    return "Reeling " + Dec(1f + k) + " m/s, reeling stamina -" + Pct(0.8f * k);
                case "Cooking":
                {
                    // The base chance is the game's craft bonus chance from InventoryGui, 0.25
                    // when that is not up or under Lookup, scaled by level.
                    string s = Pct(CookBonusChance() * k) + " chance of +1 food (cooking stations, cauldron, food table)";
                    if (Has(Chef))
                        s += ", Chef's Kiss timing windows " + Times2(1f + Num(Chef, "4 - Difficulty", "CookingSkillEase", 0.5f) * k);
                    return s;
                }
                case "Crafting":
                    return "Crafting takes " + Pct(0.6f * k) + " less time; arrows, bolts, bronze, nails and other stackables: " +
                        Pct(SkillRules.CraftDouble.Value / 100f * k) + " chance to double the craft; building stamina and hammer wear -" +
                        Pct(0.5f * k);
                case "Mining":
                {
                    float dm = Num(Mining, "2 - Mining", "Mining Damage Factor", 1f);
                    float yld = Num(Mining, "2 - Mining", "Mining Yield Factor", 1f);
                    // Damage and yield factors that differ by under 0.01 merge into one phrase;
                    // each multiplier runs from x1 at level 0 to its factor at 100, so a factor of
                    // 2 at level 50 gives x1.5.
                    string s = Math.Abs(dm - yld) < 0.01f ?
                        "Pickaxe damage and ore/stone yield " + Times(1f + (dm - 1f) * k) :
                        "Pickaxe damage " + Times(1f + (dm - 1f) * k) + ", ore/stone yield " + Times(1f + (yld - 1f) * k);
                    // A requirement of 0, as when the entry is missing, hides the explosion note
                    // at every level.
                    int boom = (int)Num(Mining, "2 - Mining", "Mining Explosion Level Requirement", 0f);
                    if (boom > 0 && level >= boom)
                        s += ", ore deposits can blow apart (Ctrl+T toggles)";
                    return s;
                }
                case "Lumberjacking":
                {
                    float dmg = Num(Lumber, "1 - General", "Damage to trees modifier at level 100", 1f);
                    float yld = Num(Lumber, "1 - General", "Tree item yield modifier at level 100", 1f);
                    float fall = Num(Lumber, "1 - General", "Tree fall damage modifier at level 100", 1f);
                    float spd = Num(Lumber, "1 - General", "Movement speed modifier in forests at level 100", 1f);
                    // Fall damage shows the reduction, 1 minus the factor, scaled by level: a
                    // factor of 0.5 gives 25% less at level 50. Forest speed shows only the gain
                    // above 1.
                    return "Damage to trees " + Times(1f + (dmg - 1f) * k) + ", wood yield " + Times(1f + (yld - 1f) * k) +
                        ", falling trees hurt " + Pct((1f - fall) * k) + " less, run speed in forests +" + Pct((spd - 1f) * k);
                }
                case "Farming":
                {
                    float gr = Num(Farming, "2 - Crops", "Grow Speed Factor", 1f);
                    float yld = Num(Farming, "2 - Crops", "Crop Yield Factor", 1f);
                    string s = "Crops grow " + Times(1f + (gr - 1f) * k) + " faster, yield " + Times(1f + (yld - 1f) * k);
                    // Planting count and harvest radius come from the stepped helpers below; a
                    // count of 1 or a radius of 0 adds nothing.
                    int plants = FarmPlants(level);
                    if (plants > 1) s += ", plant " + plants + " at once (Left Shift toggles)";
                    float rad = FarmRadius(level);
                    if (rad > 0f) s += ", harvest everything within " + Dec(rad) + " m";
                    // Show-progress and any-biome notes appear from their configured level; a 0 or
                    // missing level hides them.
                    int sp = (int)Num(Farming, "2 - Crops", "Show Progress Level", 0f);
                    if (sp > 0 && level >= sp) s += ", see crop progress";
                    int ib = (int)Num(Farming, "2 - Crops", "Ignore Biome Level", 0f);
                    if (ib > 0 && level >= ib) s += ", crops grow in any biome";
                    // This uses the raw level, not the clamped k: a per-level rate of 1 at level
                    // 50 shows -50%, while a rate of 2 reaches 1 there and switches to no stamina
                    // cost.
                    float stam = Num(Farming, "2 - Crops", "Stamina Reduction per Level", 0f) * level / 100f;
                    if (stam >= 1f) s += ", planting costs no stamina";
                    else if (stam > 0f) s += ", planting stamina -" + Pct(stam);
                    return s;
                }
                case "Foraging":
                {
                    float yld = Num(Foraging, "2 - Foraging", "Foraging Yield Factor", 1f);
                    float resp = Num(Foraging, "2 - Foraging", "Multiplier for Respawn Speed", 1f);
                    float range = Num(Foraging, "2 - Foraging", "Maximum Mass Picking Range", 0f);
                    // interp is the share of normal respawn time left, from 1 at level 0 to 1/resp
                    // at 100; the text shows its inverse. With resp 2 at level 50, interp = 0.75,
                    // shown as x1.33; factors below 1 count as 1.
                    float interp = 1f - (1f - 1f / Mathf.Max(1f, resp)) * k;
                    string s = "Berries, mushrooms and the like: yield " + Times(1f + (yld - 1f) * k) +
                        ", regrow " + Times2(1f / Mathf.Max(0.01f, interp)) + " faster";
                    if (range * k >= 0.1f) s += ", pick everything within " + Dec(range * k) + " m";
                    int show = (int)Num(Foraging, "2 - Foraging", "Minimum Level Respawn Display", 0f);
                    if (show > 0 && level >= show) s += ", see regrow timers";
                    return s;
                }
                case "Ranching":
                {
                    float tame = Num(Ranching, "2 - Ranching", "Taming Factor", 1f);
                    float drop = Num(Ranching, "2 - Ranching", "Item Drop Factor", 1f);
                    string s = "Taming " + Times(1f + (tame - 1f) * k) + " faster while you're within 10 m, tame animals drop " + Times(1f + (drop - 1f) * k);
                    int food = (int)Num(Ranching, "2 - Ranching", "Food Level Requirement", 0f);
                    int calm = (int)Num(Ranching, "2 - Ranching", "Calming Level Requirement", 0f);
                    int preg = (int)Num(Ranching, "2 - Ranching", "Pregnancy Level Requirement", 0f);
                    int grow = (int)Num(Ranching, "2 - Ranching", "Level Up Level Requirement", 0f);
                    if (food > 0 && level >= food) s += ", see when tame animals get hungry";
                    if (calm > 0 && level >= calm) s += ", animals being tamed don't flee from you";
                    if (preg > 0 && level >= preg) s += ", see pregnancy info";
                    // The level-up chance is printed as configured, with a percent sign, and is
                    // not scaled by level.
                    if (grow > 0 && level >= grow) s += ", newborns have a " + Num(Ranching, "2 - Ranching", "Level Up Chance", 0f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "% chance of +1 star";
                    return s;
                }
                case "Sailing":
                {
                    System.Collections.Generic.List<string> spd =
                        new System.Collections.Generic.List<string>();
                    System.Collections.Generic.List<string> sail =
                        new System.Collections.Generic.List<string>();
                    foreach (string ship in Ships)
                    {
                        float f = Num(Sailing, "2 - Ship Speed", ship + " Speed Factor", 0f);
                        // Speed gain is the square root of 1 + factor * k, minus 1: a factor of 1
                        // at level 100 gives sqrt 2 - 1 = 0.414, shown as +41%.
                        spd.Add(ship.ToLowerInvariant() + " +" + Pct(Mathf.Sqrt(1f + f * k) - 1f));
                        int half = (int)Num(Sailing, "2 - Ship Speed", ship + " Half Requirement", 0f);
                        int full = (int)Num(Sailing, "2 - Ship Speed", ship + " Full Requirement", 0f);
                        // Full is tested before half; missing requirements read as 0, which every
                        // non-negative level meets, so such a ship shows full sail.
                        sail.Add(ship + (level >= full ? " full sail" : level >= half ? " half sail" : " paddle only"));
                    }
                    float reveal = Num(Sailing, "3 - Other", "Exploration Radius Factor", 0f);
                    float health = Num(Sailing, "3 - Other", "Ship Health Factor", 0f);
                    string s = "Sail speed " + string.Join(", ", spd.ToArray()) + "\n" + string.Join(", ", sail.ToArray());
                    if (reveal > 0f) s += "; map reveal radius aboard " + Times(1f + reveal * k);
                    if (health > 0f) s += "; ships you build " + Times2(1f + health * k) + " health";
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Under Lookup the game's values give way to the same constants the in-game readers fall
        /// back to, so no game object is touched.
        /// </summary>
        private static float SwimAtZero()
        {
            return Lookup != null ? 5f : SwimAtZeroInGame();
        }

        private static float SwimAtZeroInGame()
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.m_swimStaminaDrainMinSkill : 5f;
        }

        private static float CookBonusChance()
        {
            return Lookup != null ? 0.25f : CookBonusChanceInGame();
        }

        private static float CookBonusChanceInGame()
        {
            return InventoryGui.instance != null ? InventoryGui.instance.m_craftBonusChance : 0.25f;
        }

        private static int FarmPlants(int level)
        {
            float k = Mathf.Clamp01(level / 100f);
            float every = Num(Farming, "2 - Crops", "Plant Increase Interval", 0f);
            if (every <= 0f) return 1;
            // Two stepped factors multiplied. Interval 20 at level 50: 5 steps, levelGain = 1 +
            // floor(2.5)/2 = 2, bonus = 1 + floor(3.5)/2 = 2, so 4 plants; level 0 gives 1. The
            // 0.999 cap holds bonus one step lower at level 100: 3 * 3 = 9 instead of 12.
            int levelGain = 1 + (int)Math.Floor(k * (100f / every)) / 2;
            int bonus = 1 + (int)Math.Floor(Mathf.Min(k, 0.999f) * (100f / every) + 1f) / 2;
            return levelGain * bonus;
        }

        private static float FarmRadius(int level)
        {
            float every = Num(Farming, "2 - Crops", "Harvest Increase Interval", 0f);
            // 1.5 m per full interval of levels, with no clamp on level: an interval of 25 at
            // level 60 gives 2 steps, 3 m. An interval of 0 or less means no radius.
            return every <= 0f ? 0f : (int)(level / every) * 1.5f;
        }

        // What this level first brings.
        private static string UnlockAt(string n, int level)
        {
            // Stepped values count as an unlock when they differ from the level below; thresholds
            // count only on the exact level they name. Skills not handled here never get a Next
            // line.
            System.Collections.Generic.List<string> why =
                new System.Collections.Generic.List<string>();
            switch (n)
            {
                case "Farming":
                {
                    int plants = FarmPlants(level);
                    if (plants != FarmPlants(level - 1)) why.Add("plant " + plants + " at once");
                    float rad = FarmRadius(level);
                    if (rad != FarmRadius(level - 1)) why.Add("harvest within " + Dec(rad) + " m");
                    if (level == (int)Num(Farming, "2 - Crops", "Show Progress Level", 0f))
                        why.Add("see crop progress");
                    if (level == (int)Num(Farming, "2 - Crops", "Ignore Biome Level", 0f))
                        why.Add("crops grow in any biome");
                    break;
                }
                case "Foraging":
                    if (level == (int)Num(Foraging, "2 - Foraging", "Minimum Level Respawn Display", 0f))
                        why.Add("see regrow timers");
                    break;
                case "Ranching":
                    if (level == (int)Num(Ranching, "2 - Ranching", "Food Level Requirement", 0f))
                        why.Add("see when tame animals get hungry");
                    if (level == (int)Num(Ranching, "2 - Ranching", "Calming Level Requirement", 0f))
                        why.Add("animals being tamed don't flee from you");
                    if (level == (int)Num(Ranching, "2 - Ranching", "Pregnancy Level Requirement", 0f))
                        why.Add("see pregnancy info");
                    if (level == (int)Num(Ranching, "2 - Ranching", "Level Up Level Requirement", 0f))
                        why.Add("newborns may get +1 star");
                    break;
                case "Mining":
                    if (level == (int)Num(Mining, "2 - Mining", "Mining Explosion Level Requirement", 0f))
                        why.Add("ore deposits can blow apart");
                    break;
                case "Sailing":
                    foreach (string ship in Ships)
                    {
                        if (level == (int)Num(Sailing, "2 - Ship Speed", ship + " Half Requirement", 0f))
                            why.Add(ship + " half sail");
                        if (level == (int)Num(Sailing, "2 - Ship Speed", ship + " Full Requirement", 0f))
                            why.Add(ship + " full sail");
                    }
                    break;
            }
            // Nothing is reported for level 0, where any missing requirement, read as 0, would
            // otherwise match.
            return why.Count > 0 && level > 0 ? string.Join(", ", why.ToArray()) : null;
        }

        // The lines added to a skill's hover: now, the next unlock below the ceiling, the ceiling itself,
        // and what a class pick would give at 100 when the ceiling is lower.
        internal static string Describe(string n, int level, int ceiling)
        {
            string now = Effects(n, level);
            if (now == null) return null;
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            // Reaching the ceiling labels the Now line with max when the ceiling is 100 or more,
            // otherwise with your cap.
            string max = level >= ceiling ? (ceiling >= 100 ? ", max" : ", your cap") : "";
            lines.Add(Color(Gold, "Now (" + level + max + "):") + " " + now);
            // Scans upward from the next level and stops at the first level with any unlock, so
            // only the nearest is shown; nothing past the ceiling is scanned.
            for (int next = level + 1; next <= ceiling; next++)
            {
                string why = UnlockAt(n, next);
                if (why != null)
                {
                    lines.Add(Color(Gold, "Next, level " + next + ":") + " " + why);
                    break;
                }
            }
            // Example: level 30 with a ceiling of 50 gives Now (30), maybe a Next line, an At 50,
            // your cap line and the grey class-pick line for level 100.
            if (level < ceiling)
                lines.Add(Color(Gold, "At " + ceiling + (ceiling < 100 ? ", your cap" : "") + ":") + " " + Effects(n, ceiling));
            if (ceiling < 100)
                lines.Add(Color(Grey, "A class pick at 100: " + Effects(n, 100)));
            return string.Join("\n", lines.ToArray());
        }
    }

    // The board's own list. Postfix on Setup, after the hover box postfix below, so the lines land
    // on each row's tooltip text.
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class SkillTextDialogPatch
    {
        private static readonly System.Reflection.FieldInfo Elements =
            AccessTools.Field(typeof(SkillsDialog), "m_elements");

        [HarmonyPriority(Priority.High)]
        private static void Postfix(SkillsDialog __instance, Player player)
        {
            // Does nothing while the Details setting is off or missing, without a player, or when
            // m_elements was not found.
            if (SkillRules.Details == null || !SkillRules.Details.Value || player == null || Elements == null)
                return;
            try
            {
                System.Collections.Generic.List<GameObject> rows =
                    Elements.GetValue(__instance) as System.Collections.Generic.List<GameObject>;
                System.Collections.Generic.List<Skills.Skill> skills = player.GetSkills().GetSkillList();
                if (rows == null || skills == null) return;
                ClassDef cls = Classes.On ? Classes.Current(player) : null;
                // Row i is taken as skill i; stopping at the shorter list keeps a count mismatch
                // from indexing past either.
                int n = Math.Min(rows.Count, skills.Count);
                for (int i = 0; i < n; i++)
                {
                    Skills.SkillType t = skills[i].m_info.m_skill;
                    string row = SkillText.NameFor(t);
                    if (row == null) continue;
                    int ceiling = 100;
                    GatedSkill gated = Classes.On ? Classes.GatedFor(t) : null;
                    // A gated skill keeps the 100 ceiling only when the current class picks it;
                    // with no class, or a class without it, the cap is OutsideCap. Ungated skills,
                    // and all skills while classes are off, stay at 100.
                    if (gated != null && (cls == null || !cls.Picks.Contains(gated.Name)))
                        ceiling = Classes.OutsideCap.Value;
                    // The small addition keeps a stored level just under a whole number, such as
                    // 49.9999, from showing as 49.
                    int level = (int)Math.Floor(skills[i].m_level + 0.001f);
                    string extra = SkillText.Describe(row, level, ceiling);
                    if (extra == null) continue;
                    UITooltip tip = rows[i].GetComponentInChildren<UITooltip>();
                    if (tip != null) tip.m_text += "\n\n" + extra;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Skills: hover text failed: " + e.Message); }
        }
    }

    // The grey box the inventory's hovers use, for every row of the skill list. Postfix on Setup,
    // ahead of the hover text postfix. The row's name becomes the topic, the anchor is cleared and
    // the position fixed at zero.
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class SkillBoxDialogPatch
    {
        private static readonly System.Reflection.FieldInfo Elements =
            AccessTools.Field(typeof(SkillsDialog), "m_elements");
        private static readonly System.Reflection.FieldInfo Anchor =
            AccessTools.Field(typeof(UITooltip), "m_anchor");
        private static readonly System.Reflection.FieldInfo FixedPosition =
            AccessTools.Field(typeof(UITooltip), "m_fixedPosition");

        [HarmonyPriority(Priority.First)]
        private static void Postfix(SkillsDialog __instance)
        {
            try
            {
                // Without the inventory's tooltip prefab, as before the inventory GUI exists, no
                // row is changed.
                GameObject box = ItemBox();
                System.Collections.Generic.List<GameObject> rows = Elements != null ?
                    Elements.GetValue(__instance) as System.Collections.Generic.List<GameObject> : null;
                if (box == null || rows == null) return;
                foreach (GameObject row in rows)
                {
                    UITooltip tip = row != null ? row.GetComponentInChildren<UITooltip>() : null;
                    if (tip == null) continue;
                    tip.m_tooltipPrefab = box;
                    // The row's child named name supplies the topic; without it the topic is
                    // empty.
                    Transform labelT = Utils.FindChild(row.transform, "name");
                    TMP_Text label = labelT != null ? labelT.GetComponent<TMP_Text>() : null;
                    tip.m_topic = label != null ? label.text : "";
                    if (Anchor != null) Anchor.SetValue(tip, null);
                    if (FixedPosition != null) FixedPosition.SetValue(tip, Vector2.zero);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Skills: hover box failed: " + e.Message); }
        }

        /// <summary>
        /// Follows the inventory grid's element prefab to its tooltip, preferring
        /// InventoryElement.m_tooltip and otherwise any UITooltip below it, inactive ones included,
        /// and returns that tooltip's own prefab.
        /// </summary>
        private static GameObject ItemBox()
        {
            InventoryGui inv = InventoryGui.instance;
            if (inv == null || inv.m_playerGrid == null || inv.m_playerGrid.m_elementPrefab == null)
                return null;
            GameObject el = inv.m_playerGrid.m_elementPrefab;
            InventoryElement ie = el.GetComponent<InventoryElement>();
            UITooltip src = ie != null && ie.m_tooltip != null ? ie.m_tooltip : el.GetComponentInChildren<UITooltip>(true);
            return src != null ? src.m_tooltipPrefab : null;
        }
    }
}
