/*
 * Exercises the comfort level, the Rested curve, carrying Rested through a logout, Good Sleep on
 * waking in an owned bed, and the boss-trophy list. Each test changes config entries and puts them
 * back in a finally block, so later tests see the usual settings. Pieces are spawned through
 * Place, which records them so Remove can destroy them all and let the frame end before the next
 * test counts comfort. Enter rebuilds a login: it can replace the Game object to begin a new
 * session, then spawns a fresh player holding a copy of the save and calls OnSpawned, which is
 * where a kept Rested is restored.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ComfortAudit.Core.Pure;
using ComfortAudit.Model;
using ComfortAudit.Rules;
using TelbeVikHost;
using UnityEngine;
using Xunit;

namespace TelbeVik.Tests
{
    // Comfort, Rested and Good Sleep (J19-J24). Pieces go at x = 5000, far from other tests.
    public class ComfortTests
    {
        /// <summary>
        /// Custom-data key that holds the saved Rested state; the tests expect it after Save and
        /// expect it gone after a restore, a death or an unreadable value.
        /// </summary>
        private const string Key = "AlmerexComfort.Rested";
        /// <summary>
        /// Good Sleep is looked up by this hash of its effect name, because these tests never hold
        /// the effect object itself.
        /// </summary>
        private static readonly int GoodSleepHash = GoodSleep.EffectName.GetStableHashCode();
        /// <summary>
        /// Shared across all tests in the class; Enter pre-increments it, so the first spawned
        /// player gets ID 5001 and every later one a new ID.
        /// </summary>
        private static long ids = 5000;

        /// <summary>
        /// The piece lands at x = 5000 + dx on the given z, so each test can use its own z row and
        /// dx sets the distance from the comfort point at x = 5000.
        /// </summary>
        private static GameObject Place(List<GameObject> placed, string prefab, float z, float dx = 0f)
        {
            GameObject go = Loader.Place(prefab, new Vector3(5000f + dx, 0f, z));
            placed.Add(go);
            return go;
        }

        private static void Remove(List<GameObject> placed)
        {
            // Object.Destroy only takes effect at the end of the frame, so without the EndOfFrame
            // call the pieces would still be counted by the next comfort check.
            foreach (GameObject go in placed) Object.Destroy(go);
            Frame.EndOfFrame();
        }

        private static SE_Rested Rested(Player p, bool reset = false)
        {
            // With reset true the effect is applied again and recalculated from the current
            // comfort; the cast gives null if the returned effect is not an SE_Rested.
            return p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, reset) as SE_Rested;
        }

        // The character enters the world with its saved data, in a new game session or the same one.
        private static Player Enter(Dictionary<string, string> save, bool newSession)
        {
            // Recreating the Game object starts a new session; the respawn test relies on Rested
            // being restored only when this is true.
            if (newSession)
            {
                Object.Destroy(Game.instance.gameObject);
                Frame.EndOfFrame();
                new GameObject("_Game").AddComponent<Game>();
            }
            Player old = Player.m_localPlayer;
            Player p = Loader.Spawn("Tester", ++ids);
            // A copy is used so that when the restore removes the key it does not change the
            // caller's dictionary, which the bad-value loop reuses.
            p.m_customData = new Dictionary<string, string>(save);
            Player.m_localPlayer = p;
            // The old local player is destroyed and a frame passes before OnSpawned, so the
            // restore runs with only the new player present.
            Object.Destroy(old.gameObject);
            Frame.EndOfFrame();
            p.OnSpawned();
            return p;
        }

        [Fact]
        public void Comfort_CountsFurnitureInRadius_BossTrophy_Posture_VanillaWhenOff()
        {
            // Comfort is measured at x = 5000, z = 0, and the player starts inside a shelter so
            // the roof bonus applies.
            Player p = World.NewPlayer();
            Vector3 at = new Vector3(5000f, 0f, 0f);
            p.transform.position = at;
            p.m_inShelter = true;
            var placed = new List<GameObject>();
            // Saved before the try so the finally block can restore the switch that is turned off
            // near the end.
            bool on = RulesConfig.Enabled.Value;
            try
            {
                foreach (string name in new[] { "fire_pit", "hearth", "hearth", "piece_chair", "piece_bench", "piece_throne", "piece_table", "bed", "itemstand" })
                    Place(placed, name, 0f, 2f);
                // The item stand is the last piece placed; a boss trophy on it adds 1 to the
                // total.
                placed.Last().GetComponent<ItemStand>().m_attachedItem = "TrophyEikthyr";
                // The rug sits 15 m away and the banner 25 m away, so the radius used with the
                // rules on is at least 15 m and below 25 m; at the base game's 10 m neither
                // counts.
                Place(placed, "rug_deer", 0f, 15f);
                Place(placed, "piece_banner", 0f, 25f);

                // 2 (roof) + fires 2+1 + seats 3+1+1 + table + bed + stand + rug at 15 m + trophy
                Assert.Equal(15, SE_Rested.CalculateComfortLevel(true, at));
                Assert.Equal(15, SE_Rested.CalculateComfortLevel(p));
                // Outside a shelter the level is 1, whatever furniture stands nearby.
                Assert.Equal(1, SE_Rested.CalculateComfortLevel(false, at));
                // Sitting adds 2 (15 to 17), and lying in bed adds 2 more (17 to 19); the two
                // bonuses stack.
                p.m_sitting = true;
                Assert.Equal(17, SE_Rested.CalculateComfortLevel(p));
                p.m_inBed = true;
                Assert.Equal(19, SE_Rested.CalculateComfortLevel(p));

                // Base game: 10 m, the best of each group, no trophy, no posture.
                RulesConfig.Enabled.Value = false;
                // The same setup scores 10 with the rules off, because only the best piece of each
                // group counts, within 10 m, with no trophy or posture bonus.
                Assert.Equal(10, SE_Rested.CalculateComfortLevel(p));
            }
            finally
            {
                RulesConfig.Enabled.Value = on;
                Remove(placed);
            }
        }

        [Theory]
        [InlineData(1, 10)]
        [InlineData(2, 12)]
        public void Comfort_BestPiecesPerKind_UngroupedAllCount_CopiesNever(int perKind, int expected)
        {
            // PiecesPerKind sets how many of the best pieces of one kind count; the test is run
            // with 1 and with 2.
            World.Up();
            var placed = new List<GameObject>();
            int was = RulesConfig.PiecesPerKind.Value;
            RulesConfig.PiecesPerKind.Value = perKind;
            try
            {
                foreach (string name in new[] { "piece_throne", "piece_throne", "piece_chair", "piece_bench", "hearth", "hearth", "fire_pit" })
                    Place(placed, name, 1000f);
                // Four stands: two hold the same boss trophy, one a non-boss trophy and one
                // nothing, so the boss-trophy bonus is only 1.
                foreach (string trophy in new[] { "TrophyEikthyr", "TrophyEikthyr", "TrophyDeer", "" })
                    Place(placed, "itemstand", 1000f).GetComponent<ItemStand>().m_attachedItem = trophy;
                // Renaming the last stand's piece name puts it in a kind of its own, so both
                // stands count as ungrouped pieces.
                placed.Last().GetComponent<Piece>().m_name = "$piece_other_stand";

                // 2 + seats (3, +1) + fires (2, +1) + both ungrouped stands + one Eikthyr trophy
                Assert.Equal(expected, SE_Rested.CalculateComfortLevel(true, new Vector3(5000f, 0f, 1000f)));
            }
            finally
            {
                RulesConfig.PiecesPerKind.Value = was;
                Remove(placed);
            }
        }

        private static void AssertRested(SE_Rested se, float ttl, float stamina)
        {
            // xUnit rounds both values to the given number of decimals before comparing, so ttl is
            // checked to whole seconds and stamina to 3 places.
            Assert.Equal(ttl, se.m_ttl, 0);
            Assert.Equal(stamina, se.m_staminaRegenMultiplier, 3);
        }

        [Fact]
        public void RestedCurve_FollowsComfortBelowAtAndAboveReference_AndOnlyMovesUp()
        {
            Player p = World.NewPlayer();
            p.transform.position = new Vector3(5000f, 0f, 2000f);
            int reference = RulesConfig.ReferenceComfort.Value;
            // With the reference at 4, the curve runs from 120 s and x1.5 at comfort 1 to 1800 s
            // and x3 at comfort 4: each level adds 560 s and 0.5 to the multiplier.
            RulesConfig.ReferenceComfort.Value = 4;
            try
            {
                // 2 to 30 minutes and +0.5 to +2 stamina regen from comfort 1 to 4, on past it.
                SE_Rested se = Rested(p);
                // Without shelter the comfort is 1, the bottom of the curve.
                AssertRested(se, 120f, 1.5f);
                p.m_inShelter = true;
                // The test keeps asserting on the first instance, so a reset is expected to update
                // that same effect in place.
                Rested(p, true);
                AssertRested(se, 680f, 2f);     // comfort 2
                p.m_sitting = true;
                Rested(p, true);
                AssertRested(se, 1800f, 3f);    // 4, the reference
                p.m_inBed = true;
                Rested(p, true);
                // Bed on top of sitting gives comfort 6, two levels past the reference: 1800 + 2 *
                // 560 = 2920 s and 3 + 2 * 0.5 = 4.
                AssertRested(se, 2920f, 4f);    // 6
                p.m_inBed = p.m_sitting = false;
                Rested(p, true);
                // The comfort drops back to 2, but the duration and regeneration stay at their
                // higher values.
                AssertRested(se, 2920f, 4f);    // 2 again: never shortened
            }
            finally
            {
                RulesConfig.ReferenceComfort.Value = reference;
            }
        }

        [Fact]
        public void Logout_KeepsRested_RestoredQuietlyAtNextSessionSpawn()
        {
            Player p = World.NewPlayer();
            Rested(p);
            // Ten seconds of half-second frames use up 10 of the 120 s, so 110 s remain to be
            // saved.
            Frame.RunFor(10f, 0.5f);
            Dictionary<string, string> save = p.Save();
            // The first field is the remaining time in seconds with one decimal.
            Assert.Equal("110.0;0.000", save[Key]);

            int shown = MessageHud.Shown.Count;
            // The restore happens in a new session, so the effect comes back with the saved 110 s
            // and the notice shows them as 1m 50s.
            Player q = Enter(save, true);
            var se = (SE_Rested)q.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            Assert.Equal(110f, se.m_ttl, 1);
            Assert.Equal(1.5f, se.m_staminaRegenMultiplier, 3);
            Assert.Equal(new[] { "Rested kept from your last session: 1m 50s left." }, MessageHud.Shown.Skip(shown));
            // The key is removed once it has been used, so a later save or spawn cannot apply it a
            // second time.
            Assert.False(q.m_customData.ContainsKey(Key));
        }

        [Fact]
        public void Rested_NotKept_AfterDeath_SameSessionRespawn_BadText_OrWhenOff()
        {
            Player p = World.NewPlayer();
            Rested(p);
            // A respawn in the same session does not bring Rested back, yet it still removes the
            // key.
            Player q = Enter(p.Save(), false);
            Assert.Null(q.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested));
            Assert.False(q.m_customData.ContainsKey(Key));

            Rested(q);
            // Save writes the key into the player's own custom data, which is checked directly
            // here.
            q.Save();
            Assert.True(q.m_customData.ContainsKey(Key));
            var hit = new HitData();
            hit.m_damage.m_damage = 1000f;
            // A 1000-point hit kills the player, and the death removes the saved key so a dead
            // character logs in without Rested.
            q.Damage(hit);
            Assert.True(q.IsDead());
            Assert.False(q.m_customData.ContainsKey(Key));

            int shown = MessageHud.Shown.Count;
            // Each malformed value is rejected and removed without a message; the message count is
            // compared after the loop.
            foreach (string bad in new[] { "abc", "0.5;0.500", "60;x", "60;0.5;1" })
            {
                Player r = Enter(new Dictionary<string, string> { { Key, bad } }, true);
                Assert.Null(r.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested));
                Assert.False(r.m_customData.ContainsKey(Key));
            }
            Assert.Equal(shown, MessageHud.Shown.Count);

            Player s = World.NewPlayer();
            Rested(s);
            bool keep = RulesConfig.KeepThroughLogout.Value;
            // With KeepThroughLogout off, Save writes no Rested key at all.
            RulesConfig.KeepThroughLogout.Value = false;
            try { Assert.False(s.Save().ContainsKey(Key)); }
            finally { RulesConfig.KeepThroughLogout.Value = keep; }
        }

        [Fact]
        public void WakingFromOwnBed_GivesGoodSleep_SomeoneElsesGivesNothing()
        {
            World.Up();
            var placed = new List<GameObject>();
            try
            {
                // The bed is on its own z row; its owner is set to the player's ID before
                // sleeping.
                Bed bed = Place(placed, "bed", 4000f).GetComponent<Bed>();
                Player p = World.NewPlayer();
                bed.m_owner = p.GetPlayerID();
                p.SleepIn(bed);
                p.WakeUp();
                var se = p.GetSEMan().GetStatusEffect(GoodSleepHash) as SE_Stats;
                Assert.NotNull(se);
                Assert.Equal(1.5f, se.m_healthRegenMultiplier, 3);
                // The default Good Sleep gives x1.5 health regeneration for 1200 s and shows its
                // own wake-up message.
                Assert.Equal(1200f, se.m_ttl, 1);
                Assert.Equal("Good Sleep", Localization.instance.Localize(se.m_name));
                Assert.Equal("You slept well.", MessageHud.Shown.Last());

                Player other = World.NewPlayer();
                // A second player sleeping in a bed owned by someone else wakes with no Good
                // Sleep.
                other.SleepIn(bed);
                other.WakeUp();
                Assert.Null(other.GetSEMan().GetStatusEffect(GoodSleepHash));
            }
            finally
            {
                Remove(placed);
            }
        }

        [Fact]
        public void GoodSleep_ReadsConfigAtWaking_NothingWhenOff()
        {
            World.Up();
            var placed = new List<GameObject>();
            float minutes = GoodSleep.Minutes.Value, regen = GoodSleep.HealthRegen.Value;
            bool on = GoodSleep.Enabled.Value;
            try
            {
                // This bed is offset 10 m so it does not share a spot with the bed from the other
                // Good Sleep test.
                Bed bed = Place(placed, "bed", 4000f, 10f).GetComponent<Bed>();
                // The settings change after the bed is placed but before waking, which shows they
                // are read when the player wakes.
                GoodSleep.Minutes.Value = 5f;
                GoodSleep.HealthRegen.Value = 1f;
                Player p = World.NewPlayer();
                bed.m_owner = p.GetPlayerID();
                p.SleepIn(bed);
                p.WakeUp();
                var se = (SE_Stats)p.GetSEMan().GetStatusEffect(GoodSleepHash);
                Assert.Equal(300f, se.m_ttl, 1);
                // Five minutes become 300 s, and a HealthRegen of 1 gives a multiplier of 2, that
                // is 1 plus the setting.
                Assert.Equal(2f, se.m_healthRegenMultiplier, 3);

                GoodSleep.Enabled.Value = false;
                Player q = World.NewPlayer();
                bed.m_owner = q.GetPlayerID();
                q.SleepIn(bed);
                q.WakeUp();
                Assert.Null(q.GetSEMan().GetStatusEffect(GoodSleepHash));
            }
            finally
            {
                GoodSleep.Enabled.Value = on;
                GoodSleep.Minutes.Value = minutes;
                GoodSleep.HealthRegen.Value = regen;
                Remove(placed);
            }
        }

        private static List<string> BossLog()
        {
            // Only log lines containing the boss-trophy summary are returned, so the count shows
            // how often the list was built.
            return Logger.Lines.Where(l => l.Contains("Boss trophies (")).ToList();
        }

        [Fact]
        public void BossTrophies_AreThoseOnlyBossesDrop_LoggedOnce()
        {
            World.Up();
            // The first access to Names builds the list; in the loaded scene only one boss drops a
            // trophy.
            Assert.Equal(new[] { "TrophyEikthyr" }, BossTrophies.Names);
            int logged = BossLog().Count;
            // Contains takes the stable hash of a prefab name, the same kind of hash that
            // GetStableHashCode gives for trophy names.
            Assert.True(BossTrophies.Contains("TrophyEikthyr".GetStableHashCode()));
            Assert.False(BossTrophies.Contains("TrophyDeer".GetStableHashCode()));
            Assert.Equal(new[] { "TrophyEikthyr" }, BossTrophies.Names);
            // Reading Names again writes nothing new to the log, so the list is built once and
            // then cached.
            Assert.Equal(logged, BossLog().Count);
            Assert.EndsWith("Boss trophies (1): TrophyEikthyr", BossLog().Last());
        }

        [Fact]
        public void BossTrophies_SkipSharedAndNonTrophyDrops_ListEachOnce()
        {
            World.Up();
            GameObject boss = new GameObject("TestBoss");
            // The object is deactivated before components are added so their Awake does not run;
            // it only serves as a prefab entry.
            boss.SetActive(false);
            boss.AddComponent<Character>().m_boss = true;
            List<CharacterDrop.Drop> drops = boss.AddComponent<CharacterDrop>().m_drops;
            // The extra boss drops a trophy already on the list, a non-boss trophy and coins; the
            // list still holds the boss trophy only once.
            foreach (string item in new[] { "TrophyEikthyr", "TrophyDeer", "Coins" })
                drops.Add(new CharacterDrop.Drop { m_prefab = Loader.Prefabs[item] });
            ZNetScene.instance.m_prefabs.Add(boss);
            // Invalidate drops the cached list so it is rebuilt with the new prefab; it is called
            // again after removal so later tests get the original list.
            BossTrophies.Invalidate();
            try
            {
                Assert.Equal(new[] { "TrophyEikthyr" }, BossTrophies.Names);
            }
            finally
            {
                ZNetScene.instance.m_prefabs.Remove(boss);
                BossTrophies.Invalidate();
            }
        }

        [Fact]
        public void ComfortModel_DerivedValuesFollowTheirFields()
        {
            // Contributing needs both the Contributing status and a nonzero comfort value.
            Assert.True(new PieceEntry { Status = PieceStatus.Contributing, Comfort = 2 }.Contributing);
            Assert.False(new PieceEntry { Status = PieceStatus.Contributing, Comfort = 0 }.Contributing);
            Assert.False(new PieceEntry { Status = PieceStatus.Shadowed, Comfort = 2 }.Contributing);
            // Enough carried gives Carried; carried plus chest stock reaching the amount (2 + 3 =
            // 5) gives InChests; 2 + 2 = 4 out of 5 gives Short.
            Assert.Equal(MaterialState.Carried, new MaterialLine { Amount = 5, Have = 5, InChests = 0 }.State);
            Assert.Equal(MaterialState.InChests, new MaterialLine { Amount = 5, Have = 2, InChests = 3 }.State);
            Assert.Equal(MaterialState.Short, new MaterialLine { Amount = 5, Have = 2, InChests = 2 }.State);
            Assert.True(new Recommendation { Kind = RecommendationKind.LightIt }.Free);
            Assert.False(new Recommendation { Kind = RecommendationKind.ReplaceUpgrade }.Free);
            // ToString lists every counter in a fixed order, with the candidate count after an
            // arrow.
            var stats = new RecommendationStats { Catalogue = 1, NotInMenu = 2, NoGain = 3, RecipeUnknown = 4, StationOutOfRange = 5, MaterialsShort = 6, Candidates = 7 };
            Assert.Equal("catalogue=1 notInMenu=2 noGain=3 recipeUnknown=4 stationOutOfRange=5 materialsShort=6 -> candidates=7", stats.ToString());
        }
    }
}
