/*
 * Swaps fixed numbers in the game's skill formulas for values read from settings. Most patches are
 * Harmony transpilers: each scans the method's IL for one exact instruction pattern and turns the
 * matched float literal, or field load, into a call to a static getter here. Because the getters
 * read the setting's Value on every call, changes take effect without a restart. Each transpiler
 * reports success or failure through Note, and LogPatched summarizes the results. Swimming uses a
 * prefix that sets a field before each update. Init must have run before any patched method
 * executes, since the getters dereference the setting fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelbeVik
{
    // Run, Jump, Swim, Sneak and Crafting skill effects. Most patches rewrite one literal inside
    // the method they anchor on; swimming sets the player's drain at full skill before each swim update.
    public static class SkillRules
    {
        internal const string Section = "6 - Skills";

        internal static ConfigEntry<float> RunSpeed;
        internal static ConfigEntry<float> RunStamina;
        internal static ConfigEntry<float> JumpForce;
        internal static ConfigEntry<float> SwimStamina;
        internal static ConfigEntry<float> SneakDaylight;
        internal static ConfigEntry<float> SneakDark;
        internal static ConfigEntry<float> CraftDouble;
        internal static ConfigEntry<bool> Details;

        /// <summary>
        /// Binds the skill settings. All of them are admin-only except Details, which is a
        /// per-player preference.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            RunSpeed = config.Bind(Section, "Run speed bonus at 100 (%)", 20f,
                new ConfigDescription("Run speed bonus from the Run skill at level 100, growing evenly from level 0. Vanilla 25.",
                    new AcceptableValueRange<float>(0f, 100f), AdminOnly()));
            RunStamina = config.Bind(Section, "Run stamina cut at 100 (%)", 30f,
                new ConfigDescription("How much less stamina running costs at Run 100. Vanilla 50.",
                    new AcceptableValueRange<float>(0f, 90f), AdminOnly()));
            JumpForce = config.Bind(Section, "Jump force bonus at 100 (%)", 30f,
                new ConfigDescription("Extra jump force (up and forward) at Jump 100. Height grows with about the square of it. Vanilla 40.",
                    new AcceptableValueRange<float>(0f, 100f), AdminOnly()));
            SwimStamina = config.Bind(Section, "Swim stamina at 100 (per second)", 1f,
                new ConfigDescription("Stamina per second while swimming at Swim 100 (level 0 keeps the game's 5). Vanilla 2.",
                    new AcceptableValueRange<float>(0f, 10f), AdminOnly()));
            SneakDaylight = config.Bind(Section, "Sneak sight range at 100, daylight (%)", 40f,
                new ConfigDescription("At Sneak 100, crouching in full light, enemies see you from this % of their normal range. "
                + "Level 0 is 100%. Vanilla 60.", new AcceptableValueRange<float>(0f, 100f), AdminOnly()));
            SneakDark = config.Bind(Section, "Sneak sight range at 100, dark (%)", 10f,
                new ConfigDescription("At Sneak 100, crouching in the dark, enemies see you from this % of their normal range. "
                + "Level 0 is 50%. Vanilla 20.", new AcceptableValueRange<float>(0f, 100f), AdminOnly()));
            CraftDouble = config.Bind(Section, "Crafting double chance at 100 (%)", 100f,
                new ConfigDescription("At stations that use the Crafting skill (workbench, forge...), each stackable item crafted "
                + "(arrows, bolts, bronze, nails...) has this chance at Crafting 100 to come out double (one more craft's worth), growing "
                + "evenly from level 0. Vanilla: 25% chance of one extra item.",
                new AcceptableValueRange<float>(0f, 100f), AdminOnly()));
            Details = config.Bind(Section, "Show skill details in hover boxes", true,
                new ConfigDescription("On the skills screen, hovering a class skill or profession shows what it does at your level, "
                + "the next unlock and what it does at your ceiling. Your own setting.", null,
                new ConfigurationManagerAttributes()));
        }

        private static ConfigurationManagerAttributes AdminOnly()
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        /// <summary>
        /// Filled by the transpilers as each patch is applied, one entry per patched formula, so
        /// LogPatched is only meaningful after patching.
        /// </summary>
        internal static readonly List<string> Tuned = new List<string>();
        internal static readonly List<string> Missed = new List<string>();

        /// <summary>
        /// For example, with four patterns found and one missing, it logs "tuned 4 of 5" as a
        /// warning and names the missing one.
        /// </summary>
        internal static void LogPatched()
        {
            string done = "Skills: tuned " + Tuned.Count + " of " + (Tuned.Count + Missed.Count)
                + " game formulas (" + string.Join(", ", Tuned.ToArray()) + ")";
            if (Missed.Count > 0)
            {
                done += "; NOT found (game or another mod changed them, left vanilla): " + string.Join(", ", Missed.ToArray());
                Plugin.Log.LogWarning(done);
                return;
            }
            Plugin.Log.LogInfo(done);
        }

        internal static void Note(string what, bool ok)
        {
            if (ok)
            {
                Tuned.Add(what);
            }
            else
            {
                Missed.Add(what);
            }
        }

        // Each replacement returns the value the rewritten literal holds today, read live so the
        // settings apply without restarting.
        public static float RunSpeedPerSkill()
        {
            // Stands in for the 0.25 multiplier in the run speed formula; the default 20 gives
            // 0.2.
            return RunSpeed.Value / 100f;
        }

        public static float RunStaminaAt100()
        {
            // Stands in for the 0.5 end of Lerp(1, 0.5, local) in the run stamina cost; a 30% cut
            // gives 0.7, so the cost falls toward 70%.
            return 1f - (RunStamina.Value / 100f);
        }

        public static float JumpPerSkill()
        {
            // Stands in for the 0.4 in 1 + local × 0.4 in the jump force; the default 30 gives
            // 0.3, or 1.3 times the force at the top of that range.
            return JumpForce.Value / 100f;
        }

        public static float SneakDarkAt100()
        {
            // Stands in for the 0.2 base of 0.2 + local × 0.4 in the stealth formula.
            return SneakDark.Value / 100f;
        }

        public static float SneakLightSlopeAt100()
        {
            // Stands in for the 0.4 slope, so the expression runs from the dark value to the
            // daylight value as the local goes from 0 to 1. The defaults give 0.1 + local × 0.3,
            // which is 0.1 to 0.4; a daylight value below the dark value makes the slope negative.
            return (SneakDaylight.Value - SneakDark.Value) / 100f;
        }

        // True when the local player is at a station that uses the Crafting skill and the selected
        // recipe yields items; perCraft is how many one craft gives.
        private static FieldInfo craftRecipe;

        /// <summary>
        /// Returns false, with perCraft 0, when there is no player or gui, no station, a station
        /// using another skill, or no selected recipe. Otherwise perCraft is what the recipe gives
        /// at quality 1.
        /// </summary>
        private static bool DoublesCraft(InventoryGui gui, out int perCraft)
        {
            perCraft = 0;
            Player player = Player.m_localPlayer;
            if (player == null || gui == null)
            {
                return false;
            }
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || station.m_craftingSkill != Skills.SkillType.Crafting)
            {
                return false;
            }
            if (craftRecipe == null)
            {
                craftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
            }
            Recipe recipe = craftRecipe != null ? craftRecipe.GetValue(gui) as Recipe : null;
            if (recipe == null)
            {
                return false;
            }
            int qualityLevel;
            ItemDrop.ItemData dummyCrafted;
            perCraft = recipe.GetAmount(1, out qualityLevel, out dummyCrafted, 1);
            return perCraft > 0;
        }

        /// <summary>
        /// Replaces the first load of m_craftBonusChance in DoCrafting and receives the gui that
        /// load would have read from. For example, the default 100 gives 1.0; outside the Crafting
        /// skill it falls back to the game's own field.
        /// </summary>
        public static float CraftBonusChance(InventoryGui gui)
        {
            int perCraft;
            if (DoublesCraft(gui, out perCraft))
            {
                return CraftDouble.Value / 100f;
            }
            return gui.m_craftBonusChance;
        }

        /// <summary>
        /// Returns a whole craft's output as the bonus, so a recipe giving 20 items adds 20;
        /// otherwise it returns the game's own bonus amount.
        /// </summary>
        public static int CraftBonusAmount(InventoryGui gui)
        {
            int perCraft;
            if (DoublesCraft(gui, out perCraft))
            {
                return perCraft;
            }
            return gui.m_craftBonusAmount;
        }

        /// <summary>
        /// Matches only ldc.r4 literals, with a small tolerance so values like 0.4f compare
        /// reliably.
        /// </summary>
        internal static bool IsFloat(CodeInstruction ci, float v)
        {
            return ci.opcode == OpCodes.Ldc_R4 && ci.operand is float && Math.Abs((float)ci.operand - v) < 0.00001f;
        }

        /// <summary>
        /// Matches by method name only, so any type's Lerp, call or callvirt, counts.
        /// </summary>
        internal static bool IsCall(CodeInstruction ci, string name)
        {
            MethodInfo m = ci.operand as MethodInfo;
            return (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && m != null && m.Name == name;
        }

        // A local is referred to implicitly for the first four slots and by an operand after that.
        // Normalize every spelling to the slot index.
        internal static int LocalIndex(CodeInstruction ci)
        {
            OpCode op = ci.opcode;
            if (op == OpCodes.Ldloc_0 || op == OpCodes.Stloc_0) { return 0; }
            if (op == OpCodes.Ldloc_1 || op == OpCodes.Stloc_1) { return 1; }
            if (op == OpCodes.Ldloc_2 || op == OpCodes.Stloc_2) { return 2; }
            if (op == OpCodes.Ldloc_3 || op == OpCodes.Stloc_3) { return 3; }

            LocalBuilder lb = ci.operand as LocalBuilder;
            if (lb != null)
            {
                return lb.LocalIndex;
            }
            if (ci.operand is byte) { return (byte)ci.operand; }
            if (ci.operand is short) { return (short)ci.operand; }
            if (ci.operand is int) { return (int)ci.operand; }
            return -1;
        }

        // Replace the instruction with a call to one of the methods above.
        internal static void ToCall(CodeInstruction ci, string method)
        {
            // Edits the instruction in place, so labels and exception blocks attached to it stay
            // put and branches still land on it. A parameterless float getter pushes the same one
            // value the literal did. For a field load, the getter's single InventoryGui parameter
            // takes the instance the ldfld would have consumed.
            ci.opcode = OpCodes.Call;
            // Resolved by name on SkillRules, so renaming a getter breaks the patch that names it.
            ci.operand = AccessTools.Method(typeof(SkillRules), method);
        }
    }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    internal static class SkillRunSpeedPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int at = -1;
            // Starts at 1 so code[i - 1] exists, and stops at the first match. With no match the
            // method is returned unchanged and recorded as missed.
            for (int i = 1; i + 1 < code.Count; i++)
            {
                if (SkillRules.IsFloat(code[i], 0.25f) && code[i - 1].IsLdloc() && code[i + 1].opcode == OpCodes.Mul)
                {
                    at = i;
                    break;
                }
            }

            if (at >= 0)
            {
                SkillRules.ToCall(code[at], "RunSpeedPerSkill");
            }
            SkillRules.Note("run speed", at >= 0);
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "CheckRun")]
    internal static class SkillRunStaminaPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int at = -1;
            for (int i = 1; i + 2 < code.Count; i++)
            {
                // Matches Lerp(1, 0.5, local) and replaces only the 0.5.
                if (SkillRules.IsFloat(code[i - 1], 1f) && SkillRules.IsFloat(code[i], 0.5f) && code[i + 1].IsLdloc()
                    && SkillRules.IsCall(code[i + 2], "Lerp"))
                {
                    at = i;
                    break;
                }
            }

            if (at >= 0)
            {
                SkillRules.ToCall(code[at], "RunStaminaAt100");
            }
            SkillRules.Note("run stamina", at >= 0);
            return code;
        }
    }

    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class SkillJumpPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int at = -1;
            // Matches 1 + local × 0.4, starting at 2 to look two instructions back.
            for (int i = 2; i + 2 < code.Count; i++)
            {
                if (SkillRules.IsFloat(code[i - 2], 1f) && code[i - 1].IsLdloc() && SkillRules.IsFloat(code[i], 0.4f)
                    && code[i + 1].opcode == OpCodes.Mul && code[i + 2].opcode == OpCodes.Add)
                {
                    at = i;
                    break;
                }
            }

            if (at >= 0)
            {
                SkillRules.ToCall(code[at], "JumpPerSkill");
            }
            SkillRules.Note("jump force", at >= 0);
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStealth")]
    internal static class SkillSneakPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            // ldc 0.2, local, ldc 0.4, mul, add, local, then the call to Lerp.
            int at = -1;
            for (int i = 0; i + 6 < code.Count; i++)
            {
                if (!SkillRules.IsFloat(code[i], 0.2f)) { continue; }
                if (!code[i + 1].IsLdloc()) { continue; }
                if (!SkillRules.IsFloat(code[i + 2], 0.4f)) { continue; }
                if (code[i + 3].opcode != OpCodes.Mul) { continue; }
                if (code[i + 4].opcode != OpCodes.Add) { continue; }
                if (code[i + 5].IsLdloc() && SkillRules.IsCall(code[i + 6], "Lerp")) { at = i; break; }
            }

            if (at >= 0)
            {
                SkillRules.ToCall(code[at], "SneakDarkAt100");
                // at + 2 is the 0.4 slope literal in the matched sequence.
                SkillRules.ToCall(code[at + 2], "SneakLightSlopeAt100");
            }
            SkillRules.Note("sneak sight", at >= 0);
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "OnSwimming")]
    internal static class SkillSwimPatch
    {
        private static void Prefix(Player __instance)
        {
            // Set before every swim update so a changed setting applies at once; only the
            // full-skill drain is touched, and the level 0 drain stays the game's.
            __instance.m_swimStaminaDrainMaxSkill = SkillRules.SwimStamina.Value;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class SkillCraftingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            FieldInfo chance = AccessTools.Field(typeof(InventoryGui), "m_craftBonusChance");
            FieldInfo amount = AccessTools.Field(typeof(InventoryGui), "m_craftBonusAmount");

            // The first load of the chance, and the amount load followed by
            // add / stloc x / ldloc y / ldloc x / add / stloc y.
            int chanceAt = -1;
            int extra = -1;
            for (int i = 0; i < code.Count; i++)
            {
                // Only the first chance load is kept, and the scan goes on looking for the amount
                // sequence.
                if (chanceAt < 0 && code[i].LoadsField(chance))
                {
                    chanceAt = i;
                }

                // Stops looking for the amount once it is found or once fewer than seven
                // instructions remain.
                if (extra >= 0 || i + 6 >= code.Count)
                {
                    continue;
                }
                if (!code[i].LoadsField(amount)) { continue; }
                if (code[i + 1].opcode != OpCodes.Add) { continue; }
                if (!code[i + 2].IsStloc()) { continue; }
                if (!code[i + 3].IsLdloc()) { continue; }
                if (!code[i + 4].IsLdloc()) { continue; }
                if (code[i + 5].opcode != OpCodes.Add) { continue; }
                if (!code[i + 6].IsStloc()) { continue; }
                // Requires the pattern x = … + amount; y = y + x with the same two locals, so the
                // match is the step that adds the bonus into the total.
                if (SkillRules.LocalIndex(code[i + 2]) != SkillRules.LocalIndex(code[i + 4])) { continue; }
                if (SkillRules.LocalIndex(code[i + 3]) != SkillRules.LocalIndex(code[i + 6])) { continue; }
                extra = i;
            }

            // The chance load must come before the amount sequence, or neither is changed.
            bool ok = chanceAt >= 0 && extra >= 0 && chanceAt < extra;

            if (ok)
            {
                SkillRules.ToCall(code[chanceAt], "CraftBonusChance");

                // The amount load becomes the call, and the later local load becomes a second
                // call on the gui.
                SkillRules.ToCall(code[extra], "CraftBonusAmount");
                // Loading the gui (argument 0 of the instance method) and calling CraftBonusAmount
                // again turns y = y + x into y = y + CraftBonusAmount(this), so the total no
                // longer uses x. The insert shifts later indices, which is why it comes last.
                code[extra + 4].opcode = OpCodes.Ldarg_0;
                code[extra + 4].operand = null;
                code.Insert(extra + 5, new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(SkillRules), "CraftBonusAmount")));
            }
            SkillRules.Note("crafting bonus", ok);
            return code;
        }
    }
}
