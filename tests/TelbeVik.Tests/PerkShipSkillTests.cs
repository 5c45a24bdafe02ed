/*
 * Drives the mod's class perks, ship force scaling, skill formula rewrites, crafting doubling and
 * Steam startup guard through real game objects, and checks the numbers that come out. Each test
 * brings the world up in the constructor and gives a fresh local player a class with AsClass. It
 * places foes through Place so Dispose can destroy them, and measures damage, stamina or eitr as
 * before-minus-after differences. Tests that change config entries save them first and restore
 * them in finally, because the patched code reads those static values live and other tests expect
 * them unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TelbeVikHost;
using UnityEngine;
using Xunit;
using SharedData = ItemDrop.ItemData.SharedData;
using ItemType = ItemDrop.ItemData.ItemType;

namespace TelbeVik.Tests
{
    /// <summary>
    /// xUnit calls Dispose after every test, which is what clears the placed objects.
    /// </summary>
    public class PerkShipSkillTests : IDisposable
    {
        // Everything placed here is destroyed after each test; x = 3000 keeps it away from other files.
        private readonly List<GameObject> placed = new List<GameObject>();

        /// <summary>
        /// xUnit creates a new instance for each test, so World.Up runs before every one of them.
        /// </summary>
        public PerkShipSkillTests()
        {
            World.Up();
        }

        public void Dispose()
        {
            foreach (GameObject go in placed) UnityEngine.Object.Destroy(go);
            // Unity's Destroy takes effect when the frame ends, so ending the frame here removes
            // the objects before the next test starts.
            Frame.EndOfFrame();
        }

        private GameObject Place(string prefab)
        {
            // Each placement goes 5 units further along z (0, 5, 10, ...), so objects from one
            // test don't overlap.
            GameObject go = Loader.Place(prefab, new Vector3(3000f, 0f, placed.Count * 5f));
            placed.Add(go);
            return go;
        }

        private Character Foe(string prefab = "Deer", int level = 1)
        {
            Character c = Place(prefab).GetComponent<Character>();
            c.m_level = level;
            // A stagger limit of 1000 keeps ordinary test hits from staggering, so stagger-based
            // perks only fire where a test lowers it, as the Raider case does.
            c.m_staggerLimit = 1000f;
            return c;
        }

        // A fresh local player of that class (null: none). One player per class is off meanwhile,
        // so the per-second check neither claims a class in the world nor takes it away.
        private static void AsClass(string cls, Action<Player> body)
        {
            Player p = World.NewPlayer("Perk");
            bool one = Classes.OnePerClass.Value;
            Classes.OnePerClass.Value = false;
            try
            {
                // A null class leaves the key unset, which is the classless case.
                if (cls != null) p.m_customData[Classes.DataKey] = cls;
                body(p);
            }
            finally
            {
                // This restore runs even when an assertion throws, so later tests see the previous
                // setting and the player carries no class.
                Classes.OnePerClass.Value = one;
                p.m_customData.Remove(Classes.DataKey);
            }
        }

        private static ItemDrop.ItemData Item(Player p, string prefab, SharedData own = null)
        {
            ItemDrop.ItemData item = p.GetInventory().AddItem(Loader.Prefabs[prefab], 1);
            // Swapping in a new m_shared gives only this item its own stats and leaves the
            // prefab's shared data alone.
            if (own != null) item.m_shared = own;
            return item;
        }

        private static ItemDrop.ItemData Equip(Player p, string prefab, SharedData own = null)
        {
            ItemDrop.ItemData item = Item(p, prefab, own);
            // Asserting here makes a test fail at the equip step instead of at a later, confusing
            // number.
            Assert.True(p.EquipItem(item));
            return item;
        }

        // The damage one hit from the player takes off the target.
        private static float Hit(Player p, Character target, float slash, Action<HitData> more = null)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = slash;
            // The attacker is the player, so perks that check who hit see the local player.
            hit.SetAttacker(p);
            // more runs before the hit lands, so a test can set flags such as backstab or ranged.
            if (more != null) more(hit);
            float before = target.GetHealth();
            target.Damage(hit);
            // The result is the health drop, so a 10 slash hit boosted by 25% reads 12.5.
            return before - target.GetHealth();
        }

        private static void AttackedBy(Player p, Character foe)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = 10f;
            hit.SetAttacker(foe);
            // A fixed 10 slash hit from the foe, so it takes the block path when the player's
            // shield is raised.
            p.Damage(hit);
        }

        private static float Spent(Player p, Action act)
        {
            // Stamina starts at 100, so the result is exactly what act used: a swing costing 20
            // returns 20 unless a perk changes it.
            p.m_stamina = 100f;
            act();
            return 100f - p.m_stamina;
        }

        private static float Swing(Player p, ItemDrop.ItemData weapon)
        {
            // The attack's stamina cost is 20, so perk reductions show as the difference, e.g. 15
            // is a quarter off.
            return Spent(p, () => new Attack { m_attackStamina = 20f }.Start(p, weapon));
        }

        private static float EitrRegen(Player p)
        {
            // Starting at 1 makes the result the multiplier itself: 1.2 means +20% regen.
            float m = 1f;
            p.GetSEMan().ModifyEitrRegen(ref m);
            return m;
        }

        private static void Near(double expected, double actual)
        {
            // Compares to 3 decimal places, which absorbs float rounding in values such as 0.04 *
            // 1.22 * 1.22.
            Assert.Equal(expected, actual, 3);
        }

        [Fact]
        public void DamagePerks_ChangeTheLocalPlayersHits_OnlyInTheirCase()
        {
            AsClass("Raider", p =>
            {
                Character d = Foe();
                d.m_staggerLimit = 10f;
                Near(10, Hit(p, d, 10));     // not staggered yet: nothing; this hit staggers it
                Near(25, Hit(p, d, 10));     // staggered: x2.5 instead of x2
            });
            AsClass("Mercenary", p =>
            {
                // A 10 slash hit gives 12 (+20%) against Eikthyr and a level 2 foe, and stays 10
                // against a level 1 deer.
                Near(12, Hit(p, Foe("Eikthyr"), 10));
                Near(12, Hit(p, Foe(level: 2), 10));
                Near(10, Hit(p, Foe(), 10));
            });
            AsClass("Rogue", p =>
            {
                // Backstab bonus 3 alone gives 30, as the classless test shows; 45 is 1.5 times
                // that.
                Near(45, Hit(p, Foe(), 10, h => h.m_backstabBonus = 3f));
                Near(10, Hit(p, Foe(), 10));
            });
            AsClass("Huntsman", p =>
            {
                Character d = Foe();
                Near(55, Hit(p, d, 55));     // at full health: nothing
                Near(13.5, Hit(p, d, 10));   // below half: +35%
            });
            AsClass("Sentinel", p =>
            {
                Character d = Foe();
                // The perk shows on the foe's stagger counter, not its health: 10 slash gives 16.
                Hit(p, d, 10);
                Near(16, d.m_staggerDamage);
            });
        }

        [Fact]
        public void StaminaArmorAndEitrPerks_ChangeTheirNumbers_OnlyInTheirCase()
        {
            AsClass("Warden", p =>
            {
                Equip(p, "ShieldWood");
                p.RaiseShield(true);
                // Blocking the 10 slash hit costs 8.5 stamina, while a plain UseStamina of 10
                // stays 10, so this is no general stamina discount.
                Near(8.5, Spent(p, () => AttackedBy(p, Foe())));
                Near(10, Spent(p, () => p.UseStamina(10f)));
            });
            AsClass("Ironside", p =>
            {
                Equip(p, "ArmorIronChest");
                // The chest gives 20 armor without a class (see the classless test), and the perk
                // raises that by 25% to 25.
                Near(25, p.GetBodyArmor());
            });
            AsClass("Battlemage", p =>
            {
                Character d = Foe();
                Equip(p, "SwordIron");
                Hit(p, d, 1);
                // Eitr stays at 4 after both hits because they count as one swing.
                Hit(p, d, 1);                // the same swing (within 0.1 s): once
                Near(4, p.m_eitr);
                Frame.Run(0.2f);
                // After 0.2 s a ranged hit adds nothing, and neither does a melee hit with the
                // staff equipped, so eitr is still 4 at the end.
                Hit(p, d, 1, h => h.m_ranged = true);
                Equip(p, "StaffFireball");
                Frame.Run(0.2f);
                Hit(p, d, 1);
                Near(4, p.m_eitr);
            });
            AsClass("Warrior", p =>
            {
                // Two-handed sword and bow cost 15 of the 20, while the spear pays the full 20.
                Near(15, Swing(p, Item(p, "THSwordKrom")));
                Near(20, Swing(p, Item(p, "SpearFlint")));
                ItemDrop.ItemData bow = Item(p, "Bow", new SharedData { m_itemType = ItemType.Bow, m_skillType = Skills.SkillType.Bows, m_drawStaminaDrain = 10f });
                Near(15, Swing(p, bow));
                // The bow's draw drain only drops from 10 to 7.5 once it is equipped.
                Near(10, bow.GetDrawStaminaDrain());   // not equipped
                Assert.True(p.EquipItem(bow));
                Near(7.5, bow.GetDrawStaminaDrain());
            });
            AsClass("Mystic", p =>
            {
                // A knife and unarmed (null weapon) both cost 16 of the 20.
                Near(16, Swing(p, Item(p, "KnifeFlint")));
                Near(16, Swing(p, null));
                Near(1.2, EitrRegen(p));
                Equip(p, "ArmorIronChest", new SharedData { m_itemType = ItemType.Chest, m_eitrRegenModifier = 0.5f });
                // The chest's own 0.5 eitr regen modifier comes back as 0.6, the same 1.2 factor
                // as the status effect regen.
                Near(0.6, p.GetEquipmentEitrRegenModifier());
            });
        }

        [Fact]
        public void Perks_LeaveRemotePlayersAndPlayersWithoutAClassUnchanged()
        {
            // Without a class the same inputs give the base numbers: 20 armor, 20 stamina, a 30
            // backstab hit and regen 1.
            AsClass(null, p =>
            {
                Equip(p, "ArmorIronChest");
                Near(20, p.GetBodyArmor());
                Near(20, Swing(p, Item(p, "THSwordKrom")));
                Near(30, Hit(p, Foe(), 10, h => h.m_backstabBonus = 3f));
                Near(1, EitrRegen(p));

                // A spawned remote player with a class set still gets the base numbers, showing
                // that the perks act on the local player's numbers.
                Player remote = Loader.Spawn("Remote", 93001);
                // Added to placed so Dispose removes it too.
                placed.Add(remote.gameObject);
                remote.m_customData[Classes.DataKey] = "Ironside";
                Assert.True(remote.EquipItem(remote.GetInventory().AddItem(Loader.Prefabs["ArmorIronChest"], 1)));
                Near(20, remote.GetBodyArmor());
                remote.m_customData[Classes.DataKey] = "Mystic";
                Near(1, EitrRegen(remote));
                Near(20, Swing(remote, null));
            });
        }

        private static void Parry(Player p, Character foe)
        {
            // Raising the shield just before the hit makes it a timed block; the Riposte test
            // raises it 0.3 s early to get a plain block.
            p.RaiseShield(true);
            AttackedBy(p, foe);
        }

        [Fact]
        public void Riposte_AParryBoostsTheNextHitOnce_WithinSixSeconds()
        {
            AsClass("Vanguard", p =>
            {
                Character foe = Foe(), target = Foe();
                // A tower shield of its own that can parry (the prefab's can't).
                Equip(p, "ShieldWoodTower", new SharedData { m_itemType = ItemType.Shield, m_timedBlockBonus = 2f });
                Parry(p, foe);
                // 12.5 is 10 * 1.25; the very next hit is back to 10 because the boost is used up.
                Near(12.5, Hit(p, target, 10));
                Near(10, Hit(p, target, 10));      // spent

                Parry(p, foe);
                // 5.5 s of frames in 0.5 s steps stays inside the six-second window.
                Frame.RunFor(5.5f, 0.5f);
                Near(12.5, Hit(p, target, 10));

                Parry(p, foe);
                Frame.RunFor(6.5f, 0.5f);
                Near(10, Hit(p, target, 10));      // the window closed

                p.RaiseShield(true);
                Frame.Run(0.3f);
                AttackedBy(p, foe);                // a late block is no parry
                Near(10, Hit(p, target, 10));
            });
        }

        [Fact]
        public void Rhythm_GrowsPerHitOnTheSameTarget_UpToTheMax_AndResetsAfterThreeSeconds()
        {
            AsClass("Woodsman", p =>
            {
                Character a = Foe(), b = Foe();
                // The first hit is plain, then each further hit on a adds 5%, capped at +25% from
                // the sixth hit on: 10, 10.5 ... 12.5, 12.5.
                float[] got = Enumerable.Range(0, 7).Select(i => Hit(p, a, 10)).ToArray();
                float[] want = { 10f, 10.5f, 11f, 11.5f, 12f, 12.5f, 12.5f };
                for (int i = 0; i < want.Length; i++) Near(want[i], got[i]);
                Near(10, Hit(p, b, 10));           // another target has its own count
                // A 2.5 s pause keeps the streak at its cap, while the 3.5 s pause below resets it
                // to 10.
                Frame.RunFor(2.5f, 0.5f);
                Near(12.5, Hit(p, a, 10));
                Frame.RunFor(3.5f, 0.5f);
                Near(10, Hit(p, a, 10));
            });
        }

        [Fact]
        public void PerkNumbers_AreReadLive_AndDescribedFromConfig()
        {
            // These are shared static config entries, so they are saved here and restored in
            // finally.
            float armor = Perks.IronhideArmor.Value, step = Perks.RhythmStep.Value;
            try
            {
                Perks.IronhideArmor.Value = 50f;
                Perks.RhythmStep.Value = 7.5f;
                // The description text is built from the current values, so it shows 50 and 7.5 at
                // once.
                Assert.Equal("+50% armor.", Perks.Describe(PerkId.Ironhide));
                Assert.Equal("Each hit in a row on the same enemy deals 7.5% more, up to +25% (resets after 3 seconds without hitting it).",
                    Perks.Describe(PerkId.Rhythm));
                AsClass("Ironside", p =>
                {
                    Equip(p, "ArmorIronChest");
                    // With the armor setting at 50, the chest's 20 armor becomes 30.
                    Near(30, p.GetBodyArmor());
                });
            }
            finally
            {
                Perks.IronhideArmor.Value = armor;
                Perks.RhythmStep.Value = step;
            }
        }

        private static ConfigEntry<float> ShipSetting(string key)
        {
            // Looks up the plugin's own entry by section and key; the cast throws if that entry
            // isn't a float.
            return (ConfigEntry<float>)Loader.Plugin.Config[new ConfigDefinition(Ships.Section, key)];
        }

        [Fact]
        public void Ships_ScaleTheirPrefabsForces_AndReapplyLiveBoatsWhenASettingChanges()
        {
            // The startup log line records each boat's pushes before and after scaling.
            Assert.Contains(Logger.Lines, l => l.Contains("Ships: Raft sail 122% (push 0.05 -> 0.074), paddle 50% (push 0.5 -> 0.125) | Karve sail 122% (push 0.04 -> 0.06), paddle 50% (push 0.8 -> 0.2)"));
            Ship karve = Place("Karve").GetComponent<Ship>(), raft = Place("Raft").GetComponent<Ship>();
            // The force scales by the square of the percent: 122% gives 0.04 * 1.22² ≈ 0.0595, and
            // 50% gives 0.8 * 0.25 = 0.2.
            Near(0.04 * 1.22 * 1.22, karve.m_sailForceFactor);
            Near(0.8 * 0.5 * 0.5, karve.m_backwardForce);
            ConfigEntry<float> sail = ShipSetting("Karve sail speed %"), paddle = ShipSetting("Karve paddle speed %");
            float sail0 = sail.Value, paddle0 = paddle.Value;
            try
            {
                // Setting 200% gives 0.04 * 4 = 0.16 on the live boat right away, and 100% paddle
                // brings back 0.8.
                sail.Value = 200f;
                paddle.Value = 100f;
                Near(0.16, karve.m_sailForceFactor);
                Near(0.8, karve.m_backwardForce);
                sail.Value = 100f;
                Near(0.04, karve.m_sailForceFactor);           // from the prefab, not compounded
                // Changing the Karve settings leaves the live raft at its own scaled value.
                Near(0.05 * 1.22 * 1.22, raft.m_sailForceFactor);
                // The prefab keeps 0.04, which is what new values are computed from.
                Near(0.04, Loader.Prefabs["Karve"].GetComponent<Ship>().m_sailForceFactor);
            }
            finally
            {
                sail.Value = sail0;
                paddle.Value = paddle0;
            }
            // Restoring the settings reapplies the original scaling to the live boat.
            Near(0.04 * 1.22 * 1.22, karve.m_sailForceFactor);
        }

        private static void Level(Player p, Skills.SkillType t, float level)
        {
            // Sets the skill level directly, with no experience gained.
            World.Skill(p, t).m_level = level;
        }

        [Fact]
        public void SkillFormulas_FollowTheSettings_AtLevel100()
        {
            Assert.Contains(Logger.Lines, l => l.Contains("Skills: tuned 5 of 5 game formulas (run speed, run stamina, jump force, sneak sight, crafting bonus)"));
            Player p = World.NewPlayer("Skills");
            // Run, jump, sneak and swim all at 100, the level the expected numbers are computed
            // for.
            foreach (Skills.SkillType t in new[] { Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Sneak, Skills.SkillType.Swim }) Level(p, t, 100f);
            ConfigEntry<float>[] settings = { SkillRules.RunSpeed, SkillRules.RunStamina, SkillRules.JumpForce, SkillRules.SneakDaylight, SkillRules.SneakDark, SkillRules.SwimStamina };
            float[] saved = settings.Select(s => s.Value).ToArray();
            // Checks in the same order as settings: run speed factor, stamina for one second of
            // running, jump force, stealth in full light and in darkness, and stamina for one
            // second of swimming.
            Action<double, double, double, double, double, double> expect = (speed, run, jump, light, dark, swim) =>
            {
                Near(speed, p.GetRunSpeedFactor());
                Near(run, Spent(p, () => p.CheckRun(1f)));
                p.Jump();
                Near(jump, p.m_lastJumpForce);
                p.m_lightLevel = 1f;
                p.UpdateStealth();
                Near(light, p.m_stealthFactor);
                p.m_lightLevel = 0f;
                p.UpdateStealth();
                Near(dark, p.m_stealthFactor);
                Near(swim, Spent(p, () => p.OnSwimming(1f)));
            };
            try
            {
                // The numbers the loaded settings give at level 100.
                expect(1.2, 7, 10.4, 0.4, 0.1, 1);
                float[] vanilla = { 25f, 50f, 40f, 60f, 20f, 2f };
                for (int i = 0; i < settings.Length; i++) settings[i].Value = vanilla[i];
                // With the vanilla array's values, e.g. a run speed of 25 gives factor 1.25, and
                // the sneak settings 60 and 20 give stealth 0.6 and 0.2.
                expect(1.25, 5, 11.2, 0.6, 0.2, 2);
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++) settings[i].Value = saved[i];
            }
        }

        [Fact]
        public void Crafting_ComesOutDoubleAtCraftingStations_ElsewhereTheGamesBonusStays()
        {
            Player p = World.NewPlayer("Crafter");
            Level(p, Skills.SkillType.Crafting, 100f);
            InventoryGui gui = InventoryGui.instance;
            float chance = gui.m_craftBonusChance, doubled = SkillRules.CraftDouble.Value;
            CraftingStation forge = new GameObject("forge").AddComponent<CraftingStation>();
            CraftingStation cauldron = new GameObject("cauldron").AddComponent<CraftingStation>();
            placed.Add(forge.gameObject);
            placed.Add(cauldron.gameObject);
            // Only the cauldron is set to Cooking, so it serves as the non-crafting station.
            cauldron.m_craftingSkill = Skills.SkillType.Cooking;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = Loader.Prefabs["ArrowWood"].GetComponent<ItemDrop>();
            // A recipe built in code that makes 20 wood arrows per craft.
            recipe.m_amount = 20;
            Func<CraftingStation, int> craft = station =>
            {
                p.m_currentStation = station;
                // Counts by the item's name token, so the difference is what this one craft added.
                int before = p.GetInventory().CountItems("$item_arrowwood");
                gui.OnCraftPressed(recipe);
                return p.GetInventory().CountItems("$item_arrowwood") - before;
            };
            try
            {
                // At a crafting station with skill 100, doubling turns 20 into 40.
                Assert.Equal(40, craft(forge));
                gui.m_craftBonusChance = 1f;   // the game's own bonus always lands, so its +1 shows
                // A cooking station, or no station at all, gets 20 plus the game's own +1.
                Assert.Equal(21, craft(cauldron));
                Assert.Equal(21, craft(null));
                SkillRules.CraftDouble.Value = 0f;
                // A CraftDouble of 0 turns doubling off, leaving the plain 20.
                Assert.Equal(20, craft(forge));
            }
            finally
            {
                gui.m_craftBonusChance = chance;
                SkillRules.CraftDouble.Value = doubled;
                p.m_currentStation = null;
            }
        }

        // Each transpiler over its own method, then over a sibling formula that lacks its pattern.
        [Theory]
        [InlineData(typeof(SkillRunSpeedPatch), "run speed", typeof(Character), "Jump")]
        [InlineData(typeof(SkillRunStaminaPatch), "run stamina", typeof(Player), "OnSwimming")]
        [InlineData(typeof(SkillJumpPatch), "jump force", typeof(Player), "GetRunSpeedFactor")]
        [InlineData(typeof(SkillSneakPatch), "sneak sight", typeof(Player), "CheckRun")]
        [InlineData(typeof(SkillCraftingPatch), "crafting bonus", typeof(Player), "GetBodyArmor")]
        public void Transpiler_RewritesItsPattern_AndLeavesAMethodWithoutItUnchangedAsMissed(Type patch, string formula, Type otherType, string other)
        {
            MethodInfo transpiler = AccessTools.Method(patch, "Transpiler");
            HarmonyMethod target = patch.GetCustomAttribute<HarmonyPatch>().info;
            // Runs the patch's Transpiler directly on a method's unpatched IL, without Harmony
            // applying anything.
            Func<MethodBase, List<CodeInstruction>> run = m =>
                ((IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { PatchProcessor.GetOriginalInstructions(m) })).ToList();
            // Current list sizes, so only this run's entries are checked and later removed.
            int tuned = SkillRules.Tuned.Count, missed = SkillRules.Missed.Count;
            try
            {
                List<CodeInstruction> own = run(AccessTools.Method(target.declaringType, target.methodName));
                // A call into SkillRules in the output shows the pattern was replaced.
                Assert.Contains(own, ci => ci.operand is MethodInfo m && m.DeclaringType == typeof(SkillRules));
                Assert.Equal(new[] { formula }, SkillRules.Tuned.Skip(tuned));

                MethodInfo method = AccessTools.Method(otherType, other);
                List<CodeInstruction> left = run(method);
                // On the sibling method the output must match the original instruction for
                // instruction, and the formula is logged as missed instead.
                Assert.Equal(PatchProcessor.GetOriginalInstructions(method).Select(ci => ci.ToString()), left.Select(ci => ci.ToString()));
                Assert.Equal(new[] { formula }, SkillRules.Missed.Skip(missed));
            }
            finally
            {
                // Trimming back to the saved sizes keeps the lists matching the startup log for
                // other tests.
                SkillRules.Tuned.RemoveRange(tuned, SkillRules.Tuned.Count - tuned);
                SkillRules.Missed.RemoveRange(missed, SkillRules.Missed.Count - missed);
            }
        }

        [Fact]
        public void SteamDeckGuard_AnsweredNoBeforeSteam_AndRanTheDeferredLanguageChoiceOnce()
        {
            // A copy, so the indexes found below all refer to the same snapshot of the log.
            List<string> lines = Logger.Lines.ToList();
            Assert.Contains(lines, l => l.Contains("Steam Deck Guard: guarding 3 of 3"));
            Assert.Single(lines, l => l.Contains("Steam not started yet, answered 'not a Steam Deck'"));
            int deferred = lines.FindIndex(l => l.Contains("language choice deferred until they are"));
            Assert.Single(lines, l => l.Contains("language choice deferred"));
            Assert.Single(lines, l => l.Contains("ran the deferred language choice (English)"));
            // The deferral must be logged before the deferred choice runs.
            Assert.True(deferred >= 0 && deferred < lines.FindIndex(l => l.Contains("ran the deferred language choice")));
            // After startup the Deck check answers false, and the key migration changes nothing
            // and keeps "language".
            Assert.False(Steamworks.SteamUtils.IsSteamRunningOnSteamDeck());
            string key;
            Assert.False(PlatformPrefs.MigratePlatformKeyIfNeeded("language", out key));
            Assert.Equal("language", key);
        }

        [Theory]
        [InlineData(typeof(InvalidOperationException), "Steamworks is not initialized.", true)]
        [InlineData(typeof(InvalidOperationException), "STEAMWORKS IS NOT INITIALIZED", true)]
        [InlineData(typeof(InvalidOperationException), "Platform preferences are not loaded.", false)]
        [InlineData(typeof(NullReferenceException), "Steamworks is not initialized.", false)]
        [InlineData(null, null, false)]
        public void SteamFinalizers_SwallowOnlySteamNotStarted(Type type, string message, bool swallowed)
        {
            // A null type means no exception reached the finalizers.
            Exception e = type == null ? null : (Exception)Activator.CreateInstance(type, message);
            // Reflection writes the finalizers' ref arguments back into these arrays, so their
            // changes can be read afterwards.
            object[] migrate = { e, true, "deck_language" };
            object[] deck = { e, true };
            object fromMigrate = AccessTools.Method(typeof(SteamDeckGuard), "MigrateFinalizer").Invoke(null, migrate);
            object fromDeck = AccessTools.Method(typeof(SteamDeckGuard), "DeckCheckFinalizer").Invoke(null, deck);
            // Only an InvalidOperationException saying Steamworks isn't initialized is swallowed,
            // matched without regard to case. It returns null, sets the flag false and clears the
            // key, while anything else passes through with the arguments untouched.
            Assert.Same(swallowed ? null : e, fromMigrate);
            Assert.Same(swallowed ? null : e, fromDeck);
            Assert.Equal((object)!swallowed, migrate[1]);
            Assert.Equal(swallowed ? null : "deck_language", (string)migrate[2]);
            Assert.Equal((object)!swallowed, deck[1]);
        }
    }
}
