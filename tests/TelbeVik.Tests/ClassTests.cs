/*
 * Xunit tests that drive the class feature the way a player would. They set Classes config
 * entries, rest the player, run a stub frame with P pressed to open the panel, click its buttons,
 * and then check the chosen class, the player's custom data, the world's global keys and the HUD
 * messages. Config values, global keys, the open panel and the player data are shared static
 * state, so every test restores them in a finally block through CleanUp. Tests that set config
 * must do so before opening the panel, because changing a class setting closes it.
 */
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using TelbeVikHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TelbeVik.Tests
{
    public class ClassTests
    {
        /// <summary>
        /// World.Up runs first, so the plugin and its config exist before the entry is looked up.
        /// The defaults hold twelve classes, so slot 13 is a spare line. Setting its Value rebuilds
        /// the class list at once; the test that adds Brute sees the count go from 12 to 13.
        /// </summary>
        private static ConfigEntry<string> Slot13()
        {
            World.Up();
            return (ConfigEntry<string>)Loader.Plugin.Config[new ConfigDefinition(Classes.Section, "Class 13")];
        }

        /// <summary>
        /// Runs one 0.1 s frame with P latched, so Update methods see GetKeyDown(P) during that
        /// frame only. Find looks at direct children only and gives null when the panel was not
        /// created, which lets callers assert NotNull.
        /// </summary>
        private static Transform OpenPanel(Player p)
        {
            World.Rest(p);
            Frame.Run(0.1f, KeyCode.P);
            return GUIManager.CustomGUIFront.transform.Find("AlmerexClassPanel");
        }

        /// <summary>
        /// Each Find is one level deep, so the card must sit exactly at
        /// ClassList/Content/Card_&lt;name&gt;. A missing level makes the next Find throw on null.
        /// </summary>
        private static Transform Card(Transform panel, string name)
        {
            return panel.Find("ClassList").Find("Content").Find("Card_" + name);
        }

        private static string Label(Transform panel, string child)
        {
            // Reads the first Text in the child's subtree. Inactive objects are skipped, so a
            // hidden label is not found.
            return panel.Find(child).GetComponentInChildren<Text>().text;
        }

        private static void Click(Transform panel, string child)
        {
            // Invokes onClick directly, so the button's interactable flag is not checked here.
            panel.Find(child).GetComponent<Button>().onClick.Invoke();
        }

        // Leaves no class, claim, panel or changed setting behind.
        private static void CleanUp(Player p, params string[] classes)
        {
            p.m_customData.Remove(Classes.DataKey);
            foreach (string c in classes) ZoneSystem.instance.RemoveGlobalKey("twixclass_" + c);
            if (ClassPanel.IsOpen) ClassPanel.Close();
            Frame.EndOfFrame();
            Classes.ChangeCost.Value = "";
            Classes.ChangeSkillLoss.Value = false;
            Classes.AllowChange.Value = true;
            Classes.ChangeCooldownDays.Value = 5f;
            Classes.OnePerClass.Value = true;
        }

        [Fact]
        public void DefaultLines_AndLists_Parse()
        {
            World.Up();
            Assert.Equal(new[] { "Warrior", "Vanguard", "Warden", "Ironside", "Sentinel", "Raider", "Mercenary", "Rogue", "Woodsman", "Huntsman", "Mystic", "Battlemage" },
                Classes.All.Select(c => c.Name));
            Assert.Empty(Classes.Problems);
            // Professions and skills together make 16 names, and every entry of ProfessionOrder
            // must be flagged as a profession.
            Assert.Equal(16, Classes.ProfessionOrder.Count + Classes.SkillOrder.Count);
            Assert.All(Classes.ProfessionOrder, g => Assert.True(g.IsProfession));
            ClassDef warrior = Classes.Find("warrior");
            Assert.Equal(new[] { Wpn.Atgeirs, Wpn.Battleaxes, Wpn.Sledges, Wpn.Greatswords, Wpn.Bows, Wpn.Spears, Wpn.Blood }, warrior.Weapons);
            Assert.Equal(new[] { "Dodge", "Jump", "Swim", "Ride" }, warrior.Skills);
            Assert.Equal(new[] { "Mining", "Lumberjacking", "Sailing", "Crafting" }, warrior.Professions);
            Assert.Equal(PerkId.TwoHander, warrior.Perk);
            // Every class has 8 Picks. This count is separate from its lists: Warrior alone lists
            // 7 weapons, 4 skills and 4 professions.
            Assert.All(Classes.All, c => Assert.Equal(8, c.Picks.Count));
        }

        /// <summary>
        /// When the name cannot be read, or duplicates an existing one, the problem is prefixed
        /// with the slot name "Class 13". Otherwise it is prefixed with the class name. "warrior"
        /// clashes with "Warrior", so the name check ignores case.
        /// </summary>
        [Theory]
        [InlineData("Brute Swords | Run | Riposte", "Class 13: a class line starts with its name and a colon, like  Raider: ...")]
        [InlineData("Brute: Swords, Whips | Run | Riposte", "Brute: unknown weapon 'Whips'.")]
        [InlineData("Brute: Swords | Run, Knitting | Riposte", "Brute: Knitting is not in the Professions or Skills list.")]
        [InlineData("Brute: Swords | Run | Sorcery", "Brute: unknown perk 'Sorcery'.")]
        [InlineData("warrior: Swords | Run | Riposte", "Class 13: there is already a class called warrior.")]
        public void BadClassLine_IsAProblem_InLogAndPanel(string line, string problem)
        {
            Player p = World.NewPlayer();
            int logged = Logger.Lines.Count;
            try
            {
                Slot13().Value = line;
                Assert.Equal(new[] { problem }, Classes.Problems);
                // Only the log lines written since the start of this test are searched, so an
                // earlier test's identical message cannot satisfy the check.
                Assert.Contains(Logger.Lines.Skip(logged), l => l.EndsWith("Classes: " + problem));
                Assert.Equal("Config: " + problem, Label(OpenPanel(p), "Problems"));
            }
            finally
            {
                // Emptying the slot must also clear the problem, and the assertion after the
                // finally block checks that.
                Slot13().Value = "";
                CleanUp(p);
            }
            Assert.Empty(Classes.Problems);
        }

        [Fact]
        public void ChangedClassSetting_Rebuilds_AndClosesThePanel()
        {
            Player p = World.NewPlayer();
            try
            {
                Assert.NotNull(OpenPanel(p));
                // Changing the setting while the panel is open must close it and release input.
                // The line also shows normalisation: "mining" becomes the profession "Mining"
                // apart from the skills, and "Bounty Hunter" becomes PerkId.Bounty.
                Slot13().Value = "Brute: Swords, Bows | Run, mining | Bounty Hunter";
                Assert.False(ClassPanel.IsOpen);
                Assert.False(GUIManager.InputBlocked);
                ClassDef brute = Classes.All.Last();
                Assert.Equal(13, Classes.All.Count);
                Assert.Equal(new[] { Wpn.Swords, Wpn.Bows }, brute.Weapons);
                Assert.Equal(new[] { "Run" }, brute.Skills);
                Assert.Equal(new[] { "Mining" }, brute.Professions);
                Assert.Equal(PerkId.Bounty, brute.Perk);
            }
            finally
            {
                Slot13().Value = "";
                CleanUp(p);
            }
            // Once the slot is emptied again, the rebuilt list no longer holds Brute.
            Assert.Null(Classes.Find("Brute"));
        }

        /// <summary>
        /// Choose has two stages. The first click only arms it, showing "Confirm: &lt;class&gt;"
        /// and the Cancel button. Cancel disarms it, and two clicks in a row commit. The cost is
        /// set to 5 coins but the first pick is free: the coin count stays 7 and no change time is
        /// stored.
        /// </summary>
        [Fact]
        public void Panel_FirstPick_IsFree_AfterArmCancelConfirm_AndClaimsTheClass()
        {
            Player p = World.NewPlayer("Tester");
            try
            {
                Classes.ChangeCost.Value = "Coins:5";
                p.GetInventory().AddItem(Loader.Prefabs["Coins"], 7);
                Transform panel = OpenPanel(p);
                Card(panel, "Raider").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Choose Raider", Label(panel, "Choose"));
                Click(panel, "Choose");
                Assert.Equal("Confirm: Raider", Label(panel, "Choose"));
                Assert.True(panel.Find("Cancel").gameObject.activeSelf);
                Click(panel, "Cancel");
                Assert.Equal("Choose Raider", Label(panel, "Choose"));
                Assert.False(panel.Find("Cancel").gameObject.activeSelf);
                Assert.Null(Classes.Current(p));

                Click(panel, "Choose");
                Click(panel, "Choose");
                Assert.Equal("Raider", Classes.Current(p).Name);
                Assert.False(ClassPanel.IsOpen);
                Assert.False(GUIManager.InputBlocked);
                Assert.Equal("You are now a Raider.", MessageHud.Shown.Last());
                Assert.Equal(7, p.GetInventory().CountItems("$item_coins"));
                Assert.False(p.m_customData.ContainsKey(Classes.ChangedKey));
                string held;
                // The claim is the global key twixclass_raider, and its value is the player ID and
                // name joined by a space.
                Assert.True(ZoneSystem.instance.GetGlobalKey("twixclass_raider", out held));
                Assert.Equal(p.GetPlayerID() + " Tester", held);
            }
            finally
            {
                CleanUp(p, "raider");
            }
        }

        /// <summary>
        /// A first pick is made free, then the panel is used to change class. The change takes 5 of
        /// 7 coins, leaving 2. It stamps the change time as net time in round-trip "R" form. It
        /// lowers Blocking from 50 to 30, while Sneak stays at 50. It also moves the claim from
        /// raider to rogue.
        /// </summary>
        [Fact]
        public void Panel_Change_PaysCost_StampsCooldown_DropsOldSkills_AndFreesOldClaim()
        {
            Player p = World.NewPlayer();
            try
            {
                World.Rest(p);
                Assert.Null(Classes.TryChoose(p, Classes.Find("Raider")));
                Classes.ChangeCost.Value = "Coins:5";
                Classes.ChangeSkillLoss.Value = true;
                p.GetInventory().AddItem(Loader.Prefabs["Coins"], 7);
                World.Skill(p, Skills.SkillType.Blocking).m_level = 50f;
                World.Skill(p, Skills.SkillType.Sneak).m_level = 50f;

                Transform panel = OpenPanel(p);
                Card(panel, "Rogue").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("Change to Rogue", Label(panel, "Choose"));
                Click(panel, "Choose");
                Click(panel, "Choose");

                Assert.Equal("Rogue", Classes.Current(p).Name);
                Assert.Equal(2, p.GetInventory().CountItems("$item_coins"));
                Assert.Equal(ZNet.instance.m_netTime.ToString("R", CultureInfo.InvariantCulture), p.m_customData[Classes.ChangedKey]);
                Assert.Equal(30f, World.Skill(p, Skills.SkillType.Blocking).m_level);
                Assert.Equal(50f, World.Skill(p, Skills.SkillType.Sneak).m_level);
                string held;
                Assert.False(ZoneSystem.instance.GetGlobalKey("twixclass_raider", out held));
                Assert.True(ZoneSystem.instance.GetGlobalKey("twixclass_rogue", out held));
            }
            finally
            {
                CleanUp(p, "raider", "rogue");
            }
        }

        /// <summary>
        /// Each assertion removes only the blocker just reported, so the next reason in order
        /// appears: same class, class taken, changes closed, cooldown, unknown cost item, too few
        /// items, not resting. The current class stays Raider throughout.
        /// </summary>
        [Fact]
        public void ChangeRefusals_ComeInTheirOrder()
        {
            Player p = World.NewPlayer();
            ClassDef raider = Classes.Find("Raider"), rogue = Classes.Find("Rogue");
            try
            {
                World.Rest(p);
                Assert.Null(Classes.TryChoose(p, raider));
                // The key string holds the key and its value separated by a space. The holder's
                // name is shown capitalised in the message.
                ZoneSystem.instance.SetGlobalKey("twixclass_rogue 99 astrid");
                Classes.AllowChange.Value = false;
                p.m_customData[Classes.ChangedKey] = ZNet.instance.m_netTime.ToString("R", CultureInfo.InvariantCulture);
                Classes.ChangeCost.Value = "Nope:1, Coins:5";
                p.GetInventory().AddItem(Loader.Prefabs["Coins"], 2);
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectResting);

                Assert.Equal("This is already your class.", Classes.ChangeBlockReason(p, raider));
                Assert.Equal("Rogue is taken: Astrid holds it (one player per class).", Classes.TryChoose(p, rogue));
                ZoneSystem.instance.RemoveGlobalKey("twixclass_rogue");
                Assert.Equal("Class changes are closed on this server.", Classes.ChangeBlockReason(p, rogue));
                Classes.AllowChange.Value = true;
                Assert.Equal("You can change class again in 5.0 in-game days.", Classes.ChangeBlockReason(p, rogue));
                p.m_customData.Remove(Classes.ChangedKey);
                // The unknown prefab is reported before the coin count, even though "Coins:5" in
                // the same list could not be paid either.
                Assert.Equal("The class change cost item 'Nope' isn't in the game (check the config).", Classes.ChangeBlockReason(p, rogue));
                Classes.ChangeCost.Value = "Coins:5";
                Assert.Equal("Changing class costs 5 $item_coins; you carry 2.", Classes.ChangeBlockReason(p, rogue));
                Classes.ChangeCost.Value = "";
                Assert.Equal("Rest by a fire to change your class.", Classes.ChangeBlockReason(p, rogue));
                Assert.Equal("Raider", Classes.Current(p).Name);
                World.Rest(p);
                Assert.Null(Classes.ChangeBlockReason(p, rogue));
            }
            finally
            {
                CleanUp(p, "raider", "rogue");
            }
        }

        /// <summary>
        /// The stamp is 3600 s old, and 3 days remain of 5. That gives 5 - 3600/1800 with the
        /// default day length. With a 3600 s day it gives 5 - 1 = 4. A zero cooldown, a stamp in
        /// the future and an unreadable stamp all give 0.
        /// </summary>
        [Fact]
        public void Cooldown_CountsInGameDays_AndFormats()
        {
            Player p = World.NewPlayer();
            long day = EnvMan.instance.m_dayLengthSec;
            try
            {
                Assert.Equal(0, Classes.DaysUntilChange(p));
                p.m_customData[Classes.ChangedKey] = (ZNet.instance.m_netTime - 3600).ToString("R", CultureInfo.InvariantCulture);
                Assert.Equal(3, Classes.DaysUntilChange(p), 6);
                EnvMan.instance.m_dayLengthSec = 3600;
                Assert.Equal(4, Classes.DaysUntilChange(p), 6);
                Classes.ChangeCooldownDays.Value = 0f;
                Assert.Equal(0, Classes.DaysUntilChange(p));
                Classes.ChangeCooldownDays.Value = 5f;
                p.m_customData[Classes.ChangedKey] = (ZNet.instance.m_netTime + 3600).ToString("R", CultureInfo.InvariantCulture);
                Assert.Equal(0, Classes.DaysUntilChange(p));
                p.m_customData[Classes.ChangedKey] = "soon";
                Assert.Equal(0, Classes.DaysUntilChange(p));
            }
            finally
            {
                // Day length is shared EnvMan state, so it is restored even when an assertion
                // fails.
                EnvMan.instance.m_dayLengthSec = day;
                CleanUp(p);
            }
            // Under a tenth of a day reads "a moment". Half a day becomes 0.5 × 24 = 12 hours.
            // Larger values keep one decimal, so 2.34 becomes 2.3.
            Assert.Equal("a moment", Classes.FormatDays(0.04));
            Assert.Equal("12 in-game hours", Classes.FormatDays(0.5));
            Assert.Equal("2.3 in-game days", Classes.FormatDays(2.34));
        }

        [Fact]
        public void CostItems_ReadAmounts_SkipBadOnes_AndKeepUnknownPrefabsWithoutToken()
        {
            Player p = World.NewPlayer();
            try
            {
                // Expected results for each entry: "Coins:500" gives 500, a bare "Coins" gives 1,
                // and the non-numeric and negative amounts are dropped. "Nope" is kept with an
                // empty token.
                Classes.ChangeCost.Value = "Coins:500, Coins, Coins:abc, Coins:-3, Nope:2";
                Assert.Equal(new[] { "Coins 500 $item_coins", "Coins 1 $item_coins", "Nope 2 " },
                    Classes.CostItems().Select(c => c.Prefab + " " + c.Amount + " " + c.Token));
            }
            finally
            {
                CleanUp(p);
            }
        }

        [Fact]
        public void ChangeRulesText_FollowsTheSettings()
        {
            Player p = World.NewPlayer();
            try
            {
                // This text comes from the CleanUp baseline: no cost, no skill loss, a 5-day
                // cooldown and one player per class.
                Assert.Equal("Changing class later locks your class for 5 in-game days. Each class belongs to one player at a time.", Classes.ChangeRulesText());
                Classes.ChangeCost.Value = "Coins:500, TrophyEikthyr";
                Classes.ChangeSkillLoss.Value = true;
                Assert.Equal("Changing class later costs 500 $item_coins, 1 $item_trophyeikthyr, drops your old class's skills and professions to 30 and then locks your class for 5 in-game days. Each class belongs to one player at a time.",
                    Classes.ChangeRulesText());
                Classes.ChangeCost.Value = "";
                Classes.ChangeSkillLoss.Value = false;
                Classes.ChangeCooldownDays.Value = 0f;
                Classes.OnePerClass.Value = false;
                Assert.Equal("Changing class later is free.", Classes.ChangeRulesText());
                Classes.AllowChange.Value = false;
                // With changes closed, the closed message replaces the whole text.
                Assert.Equal("You pick once: class changes are closed on this server.", Classes.ChangeRulesText());
            }
            finally
            {
                CleanUp(p);
            }
        }

        [Fact]
        public void ClassHeldByAnother_IsRefused_AndItsCardSaysHeldBy()
        {
            Player p = World.NewPlayer();
            try
            {
                // Another player's claim marks the card with the holder's name in capitals. It
                // disables Choose, and the refusal appears in the Cost text. Turning off
                // OnePerClass lifts the refusal.
                ZoneSystem.instance.SetGlobalKey("twixclass_warden 99 astrid");
                Transform panel = OpenPanel(p);
                Transform card = Card(panel, "Warden");
                Assert.Equal("HELD BY ASTRID", card.Find("Taken").GetComponent<Text>().text);
                card.GetComponent<Button>().onClick.Invoke();
                Assert.False(panel.Find("Choose").GetComponent<Button>().interactable);
                Assert.Contains("Warden is taken: Astrid holds it (one player per class).", panel.Find("Cost").GetComponent<Text>().text);
                Classes.OnePerClass.Value = false;
                Assert.Null(Classes.ChangeBlockReason(p, Classes.Find("Warden")));
            }
            finally
            {
                CleanUp(p, "warden");
            }
        }

        [Fact]
        public void PlayerWhoseClassIsHeldByAnother_LosesIt_AndPicksAgainFree()
        {
            Player p = World.NewPlayer();
            try
            {
                // Several seconds of frames run before the class is picked.
                Frame.RunFor(3.2f, 0.1f);
                World.Rest(p);
                Assert.Null(Classes.TryChoose(p, Classes.Find("Mystic")));
                p.m_customData[Classes.ChangedKey] = ZNet.instance.m_netTime.ToString("R", CultureInfo.InvariantCulture);
                Classes.ChangeCost.Value = "Coins:5";
                ZoneSystem.instance.SetGlobalKey("twixclass_mystic 99 astrid");
                // One frame after another player's claim appears for the same class, the player
                // loses the class and the change stamp. The player gets a message, and the next
                // pick is free despite the coin cost.
                Frame.Run(0.1f);
                Assert.Null(Classes.Current(p));
                Assert.False(p.m_customData.ContainsKey(Classes.ChangedKey));
                Assert.Contains("Astrid already holds Mystic. Pick another class (free): rest by a fire and press P.", MessageHud.Shown);
                Assert.Null(Classes.TryChoose(p, Classes.Find("Huntsman")));
                Assert.Equal("Huntsman", Classes.Current(p).Name);
            }
            finally
            {
                CleanUp(p, "mystic", "huntsman");
            }
            // The claim key is lower-case with non-alphanumerics dropped: "Bounty-Hunter 2!" gives
            // bountyhunter2.
            Assert.Equal("twixclass_bountyhunter2", Classes.ClaimKey(new ClassDef { Name = "Bounty-Hunter 2!" }));
        }
    }
}
