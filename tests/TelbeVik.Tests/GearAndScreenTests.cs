/*
 * Tests the class system in a live host: the class panel opened with P while resting, equip limits
 * by weapon group, blocked axe damage, training caps and doubled picks, item and skill tooltips,
 * class tags on names and in chat, the skills screen, the startup logs and the rest reminder.
 * xUnit creates a new instance for every test, so the constructor and Dispose run around each one:
 * the world is brought up, one-class-per-player claims are switched off, and afterwards the claim
 * setting is restored and the class key is removed from the local player. Most tests make a player
 * with Classed, read newly shown messages through Since, and destroy spawned objects with Gone,
 * which waits one frame for the destroy to take effect.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using TelbeVikHost;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TelbeVik.Tests
{
    // J4, J7-J15: the class panel, gear, training, tooltips, name tags, the skills screen, logs and
    // the rest reminder. Class claims are off here so no test leaves a claimed class in the world.
    public class GearAndScreenTests : System.IDisposable
    {
        /// <summary>
        /// Holds the claim setting found at construction so Dispose can put it back.
        /// </summary>
        private readonly bool claims;

        public GearAndScreenTests()
        {
            World.Up();
            // Read before switching it off, so the value restored in Dispose is the one the test
            // started with.
            claims = Classes.OnePerClass.Value;
            Classes.OnePerClass.Value = false;
        }

        public void Dispose()
        {
            Classes.OnePerClass.Value = claims;
            // Removes the class written by a test so it is not left on the local player.
            if (Player.m_localPlayer != null) Player.m_localPlayer.m_customData.Remove(Classes.DataKey);
        }

        // J4
        [Fact]
        public void ClassPanel_OpensOnlyWhileResting_ShowsCardsAndDetail_AndClosesByXEscapeOrHotkey()
        {
            Player p = World.NewPlayer();
            int m = MessageHud.Shown.Count;
            // Pressing P without resting opens nothing and only shows how to open the panel.
            Frame.Run(0.1f, KeyCode.P);
            Assert.Null(Panel());
            Assert.Equal(new[] { "Rest by a fire to choose your class." }, Since(m));

            World.Rest(p);
            Frame.Run(0.1f, KeyCode.P);
            Transform panel = Panel();
            Assert.True(GUIManager.InputBlocked);
            // One card per class; there are 12 of them.
            Assert.Equal(12, Tree(panel).Count(t => t.name.StartsWith("Card_")));
            Utils.FindChild(panel, "Card_Warrior").GetComponent<Button>().onClick.Invoke();
            // The detail view is filled in by the button handler; one frame passes before its
            // children are read.
            Frame.EndOfFrame();
            Transform detail = Utils.FindChild(panel, "Detail");
            Assert.Equal("Warrior", detail.Find("Name").GetComponent<Text>().text);
            Assert.NotNull(detail.Find("Emblem"));
            Assert.Contains("Two-Hander", detail.Find("Perk").Find("Text").GetComponent<Text>().text);
            List<GameObject> slots = Tree(detail).Where(t => t.name == "Slot").ToList();
            // The Warrior detail shows 33 slots in all.
            Assert.Equal(17 + 8 + 8, slots.Count);
            // Invoking the first slot's first event trigger with null stands for hovering over it,
            // and the info line then describes the first weapon group.
            slots[0].GetComponent<EventTrigger>().triggers[0].callback.Invoke(null);
            Assert.StartsWith("<b>Swords</b> - One-handed swords.", detail.Find("Info").GetComponent<Text>().text);

            panel.Find("X").GetComponent<Button>().onClick.Invoke();
            Frame.Run(0.1f);
            Assert.Null(Panel());
            Assert.False(GUIManager.InputBlocked);
            Frame.Run(0.1f, KeyCode.P);
            // Escape shuts the panel and is used up by it, so the game menu does not open as well.
            Frame.Run(0.1f, KeyCode.Escape);
            Assert.Null(Panel());
            Assert.False(Menu.IsVisible());
            Frame.Run(0.1f, KeyCode.P);
            Assert.NotNull(Panel());
            // P toggles: the second press closes the panel and releases the input block.
            Frame.Run(0.1f, KeyCode.P);
            Assert.Null(Panel());
            Assert.False(GUIManager.InputBlocked);
        }

        [Fact]
        public void ClassPanel_StaysShut_WhileChatHasFocus_TheMenuIsOpen_OrOnAHeadlessServer()
        {
            Player p = World.NewPlayer();
            World.Rest(p);
            int m = MessageHud.Shown.Count;
            try
            {
                // While chat has focus, P is ignored.
                Chat.instance.m_hasFocus = true;
                Frame.Run(0.1f, KeyCode.P);
                Chat.instance.m_hasFocus = false;
                // With no panel open, Escape opens the game menu; P pressed while the menu is open
                // does nothing, and the second Escape closes the menu again.
                Frame.Run(0.1f, KeyCode.Escape);
                Assert.True(Menu.IsVisible());
                Frame.Run(0.1f, KeyCode.P);
                Frame.Run(0.1f, KeyCode.Escape);
                // On a headless server P opens no panel even while resting.
                GUIManager.Headless = true;
                Frame.Run(0.1f, KeyCode.P);
                Assert.Null(Panel());
                Assert.False(GUIManager.InputBlocked);
                Assert.False(Menu.IsVisible());
                // None of the blocked presses shows any message, not even the hint about resting.
                Assert.Empty(Since(m));
            }
            finally
            {
                Chat.instance.m_hasFocus = false;
                GUIManager.Headless = false;
            }
        }

        // J7
        [Fact]
        public void Equip_RefusesWeaponsOutsideTheClass_WithTheReason_AndUnequipsAfterAChange()
        {
            Player p = World.NewPlayer();
            int m = MessageHud.Shown.Count;
            ItemDrop.ItemData sword = Give(p, "SwordIron"), krom = Give(p, "THSwordKrom");
            // Without a class the equip fails with the hint about choosing a class; as a Warrior
            // the sword fails with the list of classes that may use swords.
            Assert.False(p.EquipItem(sword));
            p.m_customData[Classes.DataKey] = "Warrior";
            Assert.False(p.EquipItem(sword));
            Assert.Equal(new[] { "Pick your class first: rest by a fire and press P.",
                "Swords are for: Vanguard, Raider, Rogue, Battlemage." }, Since(m));
            // Axes, chest armour and two-handed swords are allowed for a Warrior, and each equip
            // succeeds.
            Assert.True(p.EquipItem(Give(p, "AxeBronze")));
            Assert.True(p.EquipItem(Give(p, "ArmorIronChest")));
            Assert.True(p.EquipItem(krom));

            // The class is changed in place, without any equip call; 3.2 s of frames are enough
            // for the two-hander to be taken off and its reason shown.
            p.m_customData[Classes.DataKey] = "Vanguard";
            Frame.RunFor(3.2f, 0.1f);
            Assert.False(p.IsItemEquiped(krom));
            // After the forced unequip exactly one item is still equipped.
            Assert.Single(p.GetInventory().GetEquippedItems());
            Assert.Contains("Two-handed swords are for: Warrior, Ironside, Mercenary, Battlemage.", Since(m));
        }

        /// <summary>
        /// Shields are split by name into bucklers, round shields and tower shields; a class name
        /// that matches no class is read as having no class.
        /// </summary>
        [Theory]
        [InlineData("Rogue", "ShieldBronzeBuckler", null)]
        [InlineData("Raider", "ShieldWood", null)]
        [InlineData("Rogue", "ShieldWoodTower", "Tower shields are for: Vanguard, Warden, Ironside, Sentinel.")]
        [InlineData("Vanguard", "THSwordKrom", "Two-handed swords are for: Warrior, Ironside, Mercenary, Battlemage.")]
        [InlineData("Warrior", "CrossbowArbalest", "Crossbows are for: Vanguard, Warden, Ironside, Sentinel, Mercenary, Rogue, Huntsman.")]
        [InlineData("Renamed", "Bow", "Pick your class first: rest by a fire and press P.")]
        public void Equip_SortsShieldsByName_SplitsTwoHanders_AndReadsAGoneClassAsNone(string cls, string item, string reason)
        {
            Player p = Classed(cls);
            int m = MessageHud.Shown.Count;
            // The equip succeeds exactly when no reason is expected, and the reason, if any, is
            // the only new message.
            Assert.Equal(reason == null, p.EquipItem(Give(p, item)));
            Assert.Equal(reason == null ? new string[0] : new[] { reason }, Since(m));
        }

        [Fact]
        public void Equip_IsLeftAlone_ForOtherPlayers()
        {
            World.NewPlayer();
            // The remote player has no published class, yet the sword is equipped: equip limits
            // apply only to the local player.
            Player astrid = Remote("Astrid", "");
            Assert.True(astrid.EquipItem(Give(astrid, "SwordIron")));
            Gone(astrid);
        }

        // J8
        [Fact]
        public void AxeHit_ByAClassWithoutThatAxe_DealsNoDamage_AndSaysSoAtMostEveryFourSeconds()
        {
            // A Warrior may chop with axes but not fight with them, per the message checked below.
            Player p = Classed("Warrior");
            p.EquipItem(Give(p, "AxeBronze"));
            // 4.5 s pass before the first hit so that the message's cooldown from earlier play has
            // run out.
            Frame.RunFor(4.5f, 0.5f);
            Character deer = Loader.Place("Deer", new Vector3(9200f, 0f, 0f)).GetComponent<Character>();
            try
            {
                int m = MessageHud.Shown.Count;
                deer.Damage(AxeHit(p));
                Frame.Run(1f);
                deer.Damage(AxeHit(p));
                // Two hits 1 s apart leave the deer at full health, and only the first hit shows
                // the message.
                Assert.Equal(100f, deer.GetHealth());
                Assert.Equal(new[] { "Your class can chop with axes but not fight with them." }, Since(m));
                // After another 4.5 s the cooldown has passed, so the third hit shows the message
                // a second time.
                Frame.RunFor(4.5f, 0.5f);
                deer.Damage(AxeHit(p));
                Assert.Equal(2, Since(m).Count);

                p.m_customData[Classes.DataKey] = "Vanguard";
                // The class is read when the hit lands, so right after switching to Vanguard the
                // axe does damage.
                deer.Damage(AxeHit(p));
                Assert.True(deer.GetHealth() < 100f);
            }
            finally
            {
                Object.Destroy(deer.gameObject);
                Frame.EndOfFrame();
            }
        }

        /// <summary>
        /// The hit names only the Axes skill in both cases, so what decides is the group of the axe
        /// held; Vanguard's axes are one-handed, while Warrior's include battleaxes.
        /// </summary>
        [Theory]
        [InlineData("Vanguard", false)]   // one-handed axes only
        [InlineData("Warrior", true)]     // battleaxes
        public void AxeHit_IsJudgedByTheHeldAxesOwnGroup(string cls, bool hurts)
        {
            Player p = Classed(cls);
            p.EquipItem(Give(p, "Battleaxe"));
            Character deer = Loader.Place("Deer", new Vector3(9300f, 0f, 0f)).GetComponent<Character>();
            deer.Damage(AxeHit(p));
            // Health is read before the deer is destroyed; Gone ends the frame, after which the
            // deer no longer exists.
            float health = deer.GetHealth();
            Gone(deer);
            Assert.Equal(hurts, health < 100f);
        }

        // J9
        [Fact]
        public void Training_PicksGainDouble_OthersStopAtTheCap_WeaponSkillsFollowTheClass()
        {
            Player p = Classed("Warrior");
            // Run starts at 29, one level below the cap of 30 for skills that are not picks.
            World.Skill(p, Skills.SkillType.Run).m_level = 29f;
            Skills.SkillType[] all = { Skills.SkillType.Jump, Skills.SkillType.Run, Skills.SkillType.Swords,
                Skills.SkillType.Knives, Skills.SkillType.Unarmed, Skills.SkillType.Pickaxes };
            // Every skill is raised twice by 1, so an ordinary skill below the cap ends at 2.
            foreach (Skills.SkillType t in all)
            {
                p.GetSkills().RaiseSkill(t, 1f);
                p.GetSkills().RaiseSkill(t, 1f);
            }
            // Jump is a pick; Run is listed, not picked; no sword held: two-handed swords count.
            Assert.Equal(new[] { 4f, 30f, 2f, 0f, 2f, 2f }, all.Select(t => World.Skill(p, t).m_level));
        }

        [Fact]
        public void Training_TheHeldWeaponsExactGroupDecides_AndWithoutAClassNothingListedPassesTheCap()
        {
            Player p = Classed("Vanguard");
            // The sword is equipped as a Vanguard, then the class becomes Warrior without
            // equipping again, so the held one-handed sword is outside the class.
            p.EquipItem(Give(p, "SwordIron"));
            p.m_customData[Classes.DataKey] = "Warrior";
            p.GetSkills().RaiseSkill(Skills.SkillType.Swords, 1f);
            // Swords does not grow, because the exact group of the held weapon decides and not the
            // skill's general name.
            Assert.Equal(0f, World.Skill(p, Skills.SkillType.Swords).m_level);

            // With no class, the sword skill still does not grow, and Jump stays at the cap of 30.
            p.m_customData.Remove(Classes.DataKey);
            p.GetSkills().RaiseSkill(Skills.SkillType.Swords, 1f);
            World.Skill(p, Skills.SkillType.Jump).m_level = 30f;
            p.GetSkills().RaiseSkill(Skills.SkillType.Jump, 1f);
            Assert.Equal(0f, World.Skill(p, Skills.SkillType.Swords).m_level);
            Assert.Equal(30f, World.Skill(p, Skills.SkillType.Jump).m_level);
        }

        // J10
        [Fact]
        public void Tooltip_NamesTheClasses_GreenWhenYours_RedWhenNot_WithTheChopNoteForForeignAxes()
        {
            // Tooltips end with the classes that may use the item; the green colour is used when
            // the player's class is among them.
            Classed("Vanguard");
            Assert.EndsWith("\n\n<color=#9FD18B>Classes: Vanguard, Raider, Rogue, Battlemage</color>", Tip("SwordIron"));
            Assert.EndsWith("<color=#9FD18B>Classes: Vanguard, Sentinel, Raider, Woodsman, Huntsman</color>", Tip("AxeBronze"));
            // A battleaxe outside a Vanguard's groups is shown in red, with an extra line saying
            // it can still chop wood.
            Assert.EndsWith("\n\n<color=#FF8C7A>Classes: Warrior, Ironside, Raider, Mercenary, Woodsman</color>" +
                "\n<color=orange>You can chop wood with it, but not fight.</color>", Tip("Battleaxe"));
            // Armour carries no class line.
            Assert.DoesNotContain("Classes:", Tip("ArmorIronChest"));
        }

        // J11
        [Fact]
        public void ClassTag_IsPublished_AndShownOnceOnOtherPlayersNamesAndInChat()
        {
            Player p = Classed("Warrior");
            // Within 3.2 s the local class is written to the player's ZDO under almerex_class,
            // where other clients can read it.
            Frame.RunFor(3.2f, 0.1f);
            Assert.Equal("Warrior", p.GetComponent<ZNetView>().GetZDO().GetString("almerex_class"));
            // The local player's own hover name carries no tag.
            Assert.Equal("Tester", p.GetHoverName());
            Player astrid = Remote("Astrid", "Rogue");
            try
            {
                Assert.Equal("Astrid [Rogue]", astrid.GetHoverName());
                UserInfo sender = new UserInfo { Name = "Astrid" };
                int n = Chat.instance.m_chatBuffer.Count;
                // Two messages from the same remote player both get the tag exactly once, and the
                // local player's line stays untagged.
                Chat.instance.OnNewChatMessage(astrid.gameObject, 9401, Vector3.zero, Talker.Type.Normal, sender, "hail");
                Chat.instance.OnNewChatMessage(astrid.gameObject, 9401, Vector3.zero, Talker.Type.Normal, sender, "again");
                Chat.instance.OnNewChatMessage(p.gameObject, 9400, Vector3.zero, Talker.Type.Normal, new UserInfo { Name = "Tester" }, "hi");
                Assert.Equal(new[] { "Astrid [Rogue]: hail", "Astrid [Rogue]: again", "Tester: hi" }, Chat.instance.m_chatBuffer.Skip(n));
            }
            finally { Gone(astrid); }
        }

        [Fact]
        public void ClassTag_IsLeftOut_WithoutAPublishedClass_OrWithTagsTurnedOff()
        {
            World.NewPlayer();
            // The first remote player publishes an empty class, which gives no tag at all.
            Player eir = Remote("Eir", ""), astrid = Remote("Astrid", "Rogue");
            bool tags = Classes.NameTags.Value;
            try
            {
                Assert.Equal("Eir", eir.GetHoverName());
                // Turning NameTags off removes the tag from both the hover name and chat, even for
                // a published class.
                Classes.NameTags.Value = false;
                Assert.Equal("Astrid", astrid.GetHoverName());
                int n = Chat.instance.m_chatBuffer.Count;
                Chat.instance.OnNewChatMessage(astrid.gameObject, 9402, Vector3.zero, Talker.Type.Normal, new UserInfo { Name = "Astrid" }, "hi");
                Assert.Equal("Astrid: hi", Chat.instance.m_chatBuffer[n]);
            }
            finally
            {
                Classes.NameTags.Value = tags;
                Gone(eir);
                Gone(astrid);
            }
        }

        // J12
        [Fact]
        public void SkillsScreen_MarksPicksCapsAndForeignWeapons_UnderOneClassRow()
        {
            Player p = Classed("Warrior");
            SkillsDialog d = Dialog();
            try
            {
                // Setup is called twice; the single-row check runs before the frame ends, when a
                // row queued for destruction would still be a child.
                d.Setup(p);
                d.Setup(p);
                Assert.Single(Kids(d.m_listRoot), t => t.name == "AlmerexClassRow");
                Frame.EndOfFrame();
                Transform row = d.m_listRoot.Find("AlmerexClassRow");
                Assert.Equal("Warrior", row.Find("Class").GetComponent<Text>().text);
                Assert.StartsWith("<b>Two-Hander</b>: ", row.Find("Perk").GetComponent<Text>().text);
                // Labels add a small coloured note: x2 for a class pick, the cap for a skill that
                // is not a pick, and a note for another class's weapons; Swords is left plain.
                Assert.Equal("Jump  <size=80%><color=#E8B84A>x2</color></size>", Label(d, "Jump"));
                Assert.Equal("Run  <size=80%><color=#8E877C>max 30</color></size>", Label(d, "Run"));
                Assert.Equal("Knives  <size=80%><color=#8E877C>other classes</color></size>", Label(d, "Knives"));
                Assert.Equal("Swords", Label(d, "Swords"));
                // Tooltips end with a sentence matching the label: double speed up to 100, a stop
                // at 30, or no growth at all.
                Assert.EndsWith("\n\n<color=#E8B84A>Warrior skill</color>: levels 2x as fast, up to 100.", TipOf(d, "Jump"));
                Assert.EndsWith("\n\nNot a Warrior skill: stops at level 30.", TipOf(d, "Run"));
                Assert.EndsWith("\n\nYour class can't use these weapons, so this skill doesn't grow.", TipOf(d, "Knives"));
            }
            finally { Gone(d); }
        }

        [Theory]
        [InlineData(null, "None", "No class picked: stops at level 30.")]
        [InlineData("Ironside", "Class", "Not an Ironside skill: stops at level 30.")]
        public void SkillsScreen_WithoutAClass_ShowsHowToChoose_AndCapTipsUseTheRightArticle(string cls, string rowPart, string runTip)
        {
            // With no class the row shows a part named None with the hint about choosing; with a
            // class it shows a part named Class.
            Player p = Classed(cls);
            SkillsDialog d = Dialog();
            try
            {
                d.Setup(p);
                Transform part = d.m_listRoot.Find("AlmerexClassRow").Find(rowPart);
                Assert.NotNull(part);
                if (cls == null) Assert.Equal("No class yet: rest by a fire and press P to choose one.", part.GetComponent<Text>().text);
                // The cap sentence reads no class picked when there is none, and uses an before
                // Ironside.
                Assert.EndsWith("\n\n" + runTip, TipOf(d, "Run"));
            }
            finally { Gone(d); }
        }

        // J13
        [Fact]
        public void SkillHover_ShowsNowNextCapAndClassPick_WithNumbersFromAnotherSkillModsConfig()
        {
            Player p = Classed("Warrior");
            GameObject mod = new GameObject("MiningMod");
            // Adding the component runs Awake, which binds the three config entries the mining
            // tooltip reads; registering its Info under the mining GUID makes it look installed.
            Chainloader.PluginInfos[FakeMining.Guid] = mod.AddComponent<FakeMining>().Info;
            SkillsDialog d = Dialog();
            try
            {
                d.Setup(p);
                List<string> tips = Kids(d.m_listRoot).Where(t => t.name == "SkillElement")
                    .Select(t => t.GetComponent<UITooltip>().m_text).ToList();
                // 16 skills at level 0 show a Now line.
                Assert.Equal(16, tips.Count(t => t.Contains("<color=#E8B84A>Now (0):</color> ")));
                string run = TipOf(d, "Run");
                // Run at 0 is below its cap, so the tip adds what it gives at the cap of 30 and
                // what a class pick would give at 100.
                Assert.Contains("<color=#E8B84A>At 30, your cap:</color> Run speed +", run);
                Assert.Contains("<color=#9A938A>A class pick at 100: Run speed +", run);
                string mining = tips.Single(t => t.Contains("Pickaxe damage"));
                // The numbers come from the plugin's config: explosion level 20 becomes the next
                // step and the damage and yield factor of 3 becomes x3.
                Assert.Contains("<color=#E8B84A>Next, level 20:</color> ore deposits can blow apart\n", mining);
                Assert.Contains("<color=#E8B84A>At 100:</color> Pickaxe damage and ore/stone yield x3, ore deposits", mining);
                Assert.DoesNotContain("A class pick", mining);
            }
            finally
            {
                Chainloader.PluginInfos.Remove(FakeMining.Guid);
                Object.Destroy(mod);
                Gone(d);
            }
        }

        [Fact]
        public void SkillHover_SaysWhenAtTheCap_FallsBackWithoutTheMod_AndCanBeTurnedOff()
        {
            Player p = Classed("Warrior");
            // Run already sits at the cap of 30, so the Now line says so and no separate cap line
            // is added.
            World.Skill(p, Skills.SkillType.Run).m_level = 30f;
            SkillsDialog d = Dialog();
            bool details = SkillRules.Details.Value;
            try
            {
                d.Setup(p);
                Assert.Contains("Now (30, your cap):", TipOf(d, "Run"));
                Assert.DoesNotContain("At 30", TipOf(d, "Run"));
                // Without the mining plugin, the tip falls back to x1 and has no next-level line.
                string mining = Kids(d.m_listRoot).Select(t => t.GetComponent<UITooltip>()).First(t => t != null && t.m_text.Contains("Pickaxe")).m_text;
                Assert.Contains("At 100:</color> Pickaxe damage and ore/stone yield x1\n", mining);
                Assert.DoesNotContain("Next, level", mining);
                // With Details off, a fresh Setup and one frame leave the tips without any Now
                // line.
                SkillRules.Details.Value = false;
                d.Setup(p);
                Frame.EndOfFrame();
                Assert.DoesNotContain("Now (", TipOf(d, "Run"));
            }
            finally
            {
                SkillRules.Details.Value = details;
                Gone(d);
            }
        }

        // J14
        [Fact]
        public void Log_ListsEveryWeaponAndShieldByGroup_AndTheClassBoundSkillsFound()
        {
            // One log line per weapon or shield group, each ending in a group name and an example
            // item.
            string[] groups = { "swords: SwordIron", "two-handed swords: THSwordKrom", "axes: AxeBronze", "battleaxes: Battleaxe",
                "maces: MaceIron", "sledges: SledgeIron", "knives: KnifeFlint", "atgeirs: AtgeirBronze", "fist weapons: FistFenrirClaw",
                "spears: SpearFlint", "crossbows: CrossbowArbalest", "bows: Bow", "elemental magic: StaffFireball",
                "blood magic: StaffSkeleton", "bucklers: ShieldBronzeBuckler", "round shields: ShieldWood", "tower shields: ShieldWoodTower" };
            foreach (string g in groups) Assert.Contains(Logger.Lines, l => l.EndsWith("] Classes: " + g));
            // The class-bound skills line lists every skill name followed by a space and an
            // opening bracket.
            string found = Logger.Lines.First(l => l.Contains("Classes: class-bound skills found: "));
            foreach (string s in "Farming Foraging Lumberjacking Mining Ranching Sailing Cooking Crafting Run Blocking Jump Dodge Sneak Swim Ride Fishing".Split(' '))
                Assert.Contains(" " + s + " (", found);
        }

        [Fact]
        public void SkillLog_WarnsWhileOldProfessionsIsLoaded_AndNamesSkillsTheGameLacks()
        {
            Player p = World.NewPlayer();
            // Sailing is removed from this player's skills so it counts as a skill the game lacks.
            p.GetSkills().m_skills.RemoveAll(s => s.m_description == "Sailing");
            int n = Logger.Lines.Count;
            // An empty plugin entry under the professions GUID is enough to make the professions
            // plugin count as loaded; it is removed again in the finally block.
            Chainloader.PluginInfos["org.bepinex.plugins.professions"] = new PluginInfo();
            try { Classes.LogSkills(p); }
            finally { Chainloader.PluginInfos.Remove("org.bepinex.plugins.professions"); }
            List<string> lines = Logger.Lines.Skip(n).ToList();
            Assert.Contains(lines, l => l.Contains("[Warning") && l.Contains("Smoothbrain Professions is still installed"));
            // Sailing is named among the missing skills and left out of the skills-found line.
            Assert.Contains(lines, l => l.Contains("not skills in this game") && l.Contains(": Sailing ("));
            Assert.DoesNotContain("Sailing (", lines.First(l => l.Contains("skills found:")));
        }

        // J15
        [Fact]
        public void RestReminder_WhenRestStartsWithoutAClass_AtMostOnceAMinute()
        {
            Player p = World.NewPlayer();
            int m = MessageHud.Shown.Count;
            World.Rest(p);
            // The reminder shows once when resting starts without a class.
            Frame.RunFor(3.2f, 0.1f);
            // Starting another rest within the minute shows no second reminder.
            RestAgain(p);
            Assert.Equal(new[] { "Choose your class: press P." }, Since(m));
            // After 60 more seconds the next rest start shows the reminder again, giving two in
            // all.
            Frame.RunFor(60f, 0.5f);
            RestAgain(p);
            Assert.Equal(2, Since(m).Count(s => s == "Choose your class: press P."));
        }

        [Fact]
        public void RestReminder_IsNotGivenToAPlayerWithAClass()
        {
            Player p = Classed("Warrior");
            int m = MessageHud.Shown.Count;
            // A player who already has a class gets no reminder when resting starts.
            World.Rest(p);
            Frame.RunFor(3.2f, 0.1f);
            Assert.Empty(Since(m));
        }

        // --- helpers ---

        [BepInPlugin(Guid, "Mining", "1.0.0")]
        public class FakeMining : BaseUnityPlugin
        {
            /// <summary>
            /// The GUID the tooltip code looks up to find the mining plugin's config.
            /// </summary>
            public const string Guid = "org.bepinex.plugins.mining";

            private void Awake()
            {
                // The three entries give a damage and yield factor of 3 and an explosion level of
                // 20, the numbers the hover test expects.
                Config.Bind("2 - Mining", "Mining Damage Factor", 3f, "");
                Config.Bind("2 - Mining", "Mining Yield Factor", 3f, "");
                Config.Bind("2 - Mining", "Mining Explosion Level Requirement", 20, "");
            }
        }

        /// <summary>
        /// Returns only the messages shown after the given count, so earlier messages from other
        /// tests are ignored.
        /// </summary>
        private static List<string> Since(int n) { return MessageHud.Shown.Skip(n).ToList(); }

        private static Player Classed(string cls)
        {
            Player p = World.NewPlayer();
            // A null class writes no key, so the player has none.
            if (cls != null) p.m_customData[Classes.DataKey] = cls;
            return p;
        }

        /// <summary>
        /// Adds one of the named prefab to the player's inventory and returns the item data that
        /// was added.
        /// </summary>
        private static ItemDrop.ItemData Give(Player p, string item) { return p.GetInventory().AddItem(Loader.Prefabs[item], 1); }

        private static Transform Panel() { return GUIManager.CustomGUIFront.transform.Find("AlmerexClassPanel"); }

        /// <summary>
        /// Only direct children, as game objects, in child order.
        /// </summary>
        private static List<GameObject> Kids(Transform t) { return Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i).gameObject).ToList(); }

        /// <summary>
        /// Walks the whole tree depth-first, listing each child before its own descendants; the
        /// given root is not included.
        /// </summary>
        private static IEnumerable<GameObject> Tree(Transform t) { return Kids(t).SelectMany(c => new[] { c }.Concat(Tree(c.transform))); }

        private static HitData AxeHit(Player p)
        {
            // Only slash damage of 10 and the Axes skill are set, and the player is the attacker,
            // so the class check sees who swung.
            HitData hit = new HitData { m_skill = Skills.SkillType.Axes };
            hit.m_damage.m_slash = 10f;
            hit.SetAttacker(p);
            return hit;
        }

        private static string Tip(string item)
        {
            // Builds the item tooltip from the prefab's item data at quality 1, with the remaining
            // arguments fixed.
            return ItemDrop.ItemData.GetTooltip(Loader.Prefabs[item].GetComponent<ItemDrop>().m_itemData, 1, false, 1f, -1, false);
        }

        private static Player Remote(string name, string cls)
        {
            // The player ID is 9400 plus the name length, so a three-letter name gives 9403 and a
            // six-letter one 9406; two names of equal length would share an ID.
            Player o = Loader.Spawn(name, 9400 + name.Length);
            ZDO zdo = o.GetComponent<ZNetView>().GetZDO();
            // The class is published on the ZDO the same way a remote client publishes it.
            zdo.Set("almerex_class", cls);
            // Clearing m_local makes this player count as belonging to another client, which keeps
            // it out of the local-only equip checks.
            zdo.m_local = false;
            return o;
        }

        private static void Gone(Component c)
        {
            Object.Destroy(c.gameObject);
            Frame.EndOfFrame();
        }

        private static SkillsDialog Dialog() { return new GameObject("SkillsDialog").AddComponent<SkillsDialog>(); }

        private static Transform Row(SkillsDialog d, string skill)
        {
            // A space is added to both sides, so the skill name must match up to its end, whether
            // the label is plain or carries a note.
            return Kids(d.m_listRoot).First(r => r.name == "SkillElement" &&
                (r.transform.Find("name").GetComponent<TMP_Text>().text + " ").StartsWith(skill + " ")).transform;
        }

        private static string Label(SkillsDialog d, string skill) { return Row(d, skill).Find("name").GetComponent<TMP_Text>().text; }

        private static string TipOf(SkillsDialog d, string skill) { return Row(d, skill).GetComponent<UITooltip>().m_text; }

        private static void RestAgain(Player p)
        {
            // Removing Resting and letting 1.2 s pass ends the current rest, so the next
            // World.Rest counts as a new start.
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectResting);
            Frame.RunFor(1.2f, 0.1f);
            World.Rest(p);
            Frame.RunFor(1.2f, 0.1f);
        }
    }
}
