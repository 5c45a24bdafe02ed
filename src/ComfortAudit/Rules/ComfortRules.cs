using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ComfortAudit.Core;
using UnityEngine;
using static ComfortAudit.L10n.Strings;

namespace ComfortAudit.Rules
{
    /// <summary>
    /// Runs ComfortAudit's rules back through the game's own Rested status effect.
    ///
    /// - Only pieces that grant comfort count, and each kind counts up to N pieces (PiecesPerKind).
    /// - Boss trophies on item stands count too.
    /// - How long Rested lasts is a curve rather than flat minutes: MinMinutes at comfort 1,
    ///   MinutesAtReference at ReferenceComfort. Comfort adds strength and time together.
    /// </summary>
    public static class ComfortRules
    {
        /// <summary>
        /// A cast value that gives trophies their own ComfortWalk group, separate from piece groups
        /// as long as no game group uses 100.
        /// </summary>
        public const Piece.ComfortGroup TrophyGroup = (Piece.ComfortGroup)100;
        /// <summary>
        /// Key in the player's customData. Renaming it orphans timers already saved.
        /// </summary>
        private const string SaveKey = "AlmerexComfort.Rested";

        /// <summary>True while a saved timer is being put back.</summary>
        internal static bool Restoring;
        /// <summary>
        /// Instance ID of the Game the last restore ran for. It starts at 0, so the first spawn
        /// reads as a new session.
        /// </summary>
        private static int _restoredForGame;

        /// <summary>Disabled means vanilla comfort.</summary>
        public static bool Enabled
        {
            get { return RulesConfig.Enabled != null && RulesConfig.Enabled.Value; }
        }

        public static float Radius
        {
            get { return Enabled ? RulesConfig.ComfortRadius.Value : 10f; }
        }

        /// <summary>Sanitised per-kind cap: at least one of each.</summary>
        public static int PiecesPerKind
        {
            get { return Enabled ? Mathf.Max(1, RulesConfig.PiecesPerKind.Value) : 1; }
        }

        /// <summary>
        /// Every comfort-granting piece around pos, plus the boss trophies found on their
        /// item stands.
        /// </summary>
        public static void Collect(Vector3 pos, List<Piece> pieces, List<Trophy> trophies)
        {
            pieces.Clear();
            if (trophies != null) trophies.Clear();

            Piece.GetAllComfortPiecesInRadius(pos, Radius, pieces);

            // With no trophy list, the mod off, or trophy comfort at 0 or below, only pieces are
            // gathered.
            if (trophies == null || !Enabled) return;
            if (RulesConfig.TrophyComfort.Value <= 0) return;

            for (int i = 0; i < pieces.Count; i++)
            {
                ItemStand stand = pieces[i].GetComponent<ItemStand>();
                if (stand == null) continue;

                // 0 means the stand is empty.
                int hash = stand.GetAttachedItem();
                if (hash == 0) continue;
                if (!BossTrophies.Contains(hash)) continue;

                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                if (prefab == null) continue;

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                var trophy = new Trophy();
                trophy.Stand = pieces[i];
                trophy.PrefabName = prefab.name;
                // Falls back to the prefab name when the prefab has no ItemDrop.
                trophy.DisplayToken = drop != null ? drop.m_itemData.m_shared.m_name : prefab.name;
                trophies.Add(trophy);
            }
        }

        /// <summary>
        /// Pieces and trophies as ComfortWalk items. Trophies read as TrophyGroup.
        /// </summary>
        public static void ToItems(List<Piece> pieces, List<Trophy> trophies, List<ComfortWalk.Item> items)
        {
            items.Clear();

            for (int i = 0; i < pieces.Count; i++)
            {
                Piece piece = pieces[i];
                var item = new ComfortWalk.Item();
                item.Group = piece.m_comfortGroup;
                item.Comfort = piece.GetComfort();
                item.NameToken = piece.m_name;
                // Source indexes pieces first, then trophies after them. With 5 pieces, the first
                // trophy gets Source 5.
                item.Source = i;
                items.Add(item);
            }

            if (trophies == null) return;

            for (int i = 0; i < trophies.Count; i++)
            {
                var item = new ComfortWalk.Item();
                item.Group = TrophyGroup;
                // Floored at 0 so a negative setting never takes comfort away.
                item.Comfort = Mathf.Max(0, RulesConfig.TrophyComfort.Value);
                item.NameToken = trophies[i].PrefabName;
                item.Source = pieces.Count + i;
                items.Add(item);
            }
        }

        public static int Posture(Player player, out string token)
        {
            token = null;
            if (!Enabled || player == null) return 0;

            if (player.InBed())
            {
                token = "$almerex_posture_bed";
                return Mathf.Max(0, RulesConfig.BedComfort.Value);
            }

            if (player.IsSitting())
            {
                token = "$almerex_posture_sit";
                return Mathf.Max(0, RulesConfig.SittingComfort.Value);
            }

            return 0;
        }

        // One scratch set serves every evaluation, so nothing is allocated per call.
        private static readonly List<Piece> GamePieces = new List<Piece>(128);
        /// <summary>
        /// Shared static lists, reused by every Furniture call. They must not be used by nested or
        /// concurrent calls.
        /// </summary>
        private static readonly List<Trophy> GameTrophies = new List<Trophy>(8);
        private static readonly List<ComfortWalk.Item> GameItems = new List<ComfortWalk.Item>(136);

        public struct Trophy
        {
            public Piece Stand;
            public string PrefabName;
            public string DisplayToken;
        }

        /// <summary>Comfort from furniture and boss trophies alone, without posture.</summary>
        public static int Furniture(bool inShelter, Vector3 pos)
        {
            Collect(pos, GamePieces, GameTrophies);
            ToItems(GamePieces, GameTrophies, GameItems);
            return ComfortWalk.Run(GameItems, inShelter, null);
        }

        public static int Compute(Player player)
        {
            string posture;
            // Posture is added after ComfortWalk runs, so it sits outside whatever limits the walk
            // applies.
            return Furniture(player.InShelter(), player.transform.position) + Posture(player, out posture);
        }

        // ---------------------------------------------------------------------
        // Duration: a curve, not flat minutes
        // ---------------------------------------------------------------------

        /// <summary>0 at comfort 1, 1 at ReferenceComfort. Clamped at 0 below, unclamped above.</summary>
        public static float Fraction(int comfort)
        {
            // Reference is at least 2 so the divisor is never zero. With reference 17, comfort 9
            // gives 8/16 = 0.5 and comfort 25 gives 1.5.
            int reference = Mathf.Max(2, RulesConfig.ReferenceComfort.Value);
            return Mathf.Max(0f, (comfort - 1f) / (reference - 1f));
        }

        /// <summary>Duration at a comfort level, in seconds.</summary>
        public static float SecondsFor(int comfort)
        {
            float fraction = Fraction(comfort);
            // Above the reference the line extrapolates. With 8 and 24 minutes, fraction 1.5 gives
            // 32 minutes (1920 s).
            float minutes = Mathf.LerpUnclamped(RulesConfig.MinMinutes.Value, RulesConfig.MinutesAtReference.Value, fraction);
            return minutes * 60f;
        }

        public static float StaminaBonusAt(float fraction)
        {
            // Negative fractions clamp to 0. Fractions above 1 extrapolate like the duration.
            return Mathf.LerpUnclamped(RulesConfig.MinStaminaRegen.Value, RulesConfig.StaminaRegenAtReference.Value, Mathf.Max(0f, fraction));
        }

        /// <summary>
        /// The effect's prefab, for its icon. Null until ObjectDB is ready.
        /// </summary>
        public static SE_Rested Prefab()
        {
            if (ObjectDB.instance == null) return null;
            return ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
        }

        /// <summary>
        /// The comfort fraction this timer was applied at, or -1 when it was not applied
        /// by this mod. Stored beside the instance, never in it.
        /// </summary>
        public static float FractionOf(SE_Rested se)
        {
            Applied record;
            if (se == null || !AppliedFraction.TryGetValue(se, out record)) return -1f;
            return record.Fraction;
        }

        public static void ApplyStrength(SE_Rested se, float fraction)
        {
            if (se == null) return;
            // The other multipliers are reset to neutral, so stamina regen is the only bonus this
            // mod sets.
            se.m_healthRegenMultiplier = 1f;
            // The bonus is floored at 0, so the multiplier never drops below 1.
            se.m_staminaRegenMultiplier = 1f + Mathf.Max(0f, StaminaBonusAt(fraction));
            se.m_eitrRegenMultiplier = 1f;
            se.m_raiseSkillModifier = 0f;

            // Add throws on an existing key, so the old record goes first.
            AppliedFraction.Remove(se);
            var record = new Applied();
            record.Fraction = fraction;
            AppliedFraction.Add(se, record);
        }

        /// <summary>
        /// Set the timer to the duration for this comfort level, and the strength by the
        /// fraction the timer was applied at. Only ever moves the timer forwards.
        /// </summary>
        public static void UpdateTtl(SE_Rested se, Player player)
        {
            int comfort = player.GetComfortLevel();
            float fraction = Fraction(comfort);
            float wanted = SecondsFor(comfort);

            // The timer is replaced only when the new duration beats what is left. A drop in
            // comfort never shortens it, and strength changes only along with it.
            float remaining = se.m_ttl - se.m_time;
            if (wanted > remaining)
            {
                se.m_ttl = wanted;
                se.m_time = 0f;
                ApplyStrength(se, fraction);
            }
        }

        // ---------------------------------------------------------------------
        // Keep Rested through logout: the remaining time and fraction go into the
        // player's customData when the player is saved, and come back at spawn.
        // ---------------------------------------------------------------------

        /// <summary>The fraction each Rested instance was applied at.</summary>
        private static readonly ConditionalWeakTable<SE_Rested, Applied> AppliedFraction =
            new ConditionalWeakTable<SE_Rested, Applied>();

        private sealed class Applied
        {
            public float Fraction;
        }

        public static void WriteSave(Player player)
        {
            if (player == null || player.m_customData == null) return;

            // Removed first, so no stale value survives when saving is off or Rested has ended.
            player.m_customData.Remove(SaveKey);
            if (!Enabled || !RulesConfig.KeepThroughLogout.Value) return;

            var se = player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
            if (se == null) return;

            float remaining = se.m_ttl - se.m_time;
            float strength = FractionOf(se);
            // Timers of a second or less are not saved, nor a Rested this mod did not apply
            // (fraction -1).
            if (remaining <= 1f || strength < 0f) return;

            // Stored as "remaining;fraction", e.g. "754.3;0.500". Invariant culture keeps the
            // decimal point parseable in any locale.
            player.m_customData[SaveKey] = remaining.ToString("0.0", CultureInfo.InvariantCulture)
                + ";" + strength.ToString("0.000", CultureInfo.InvariantCulture);
        }

        public static void ClearSave(Player player)
        {
            if (player == null || player.m_customData == null) return;
            player.m_customData.Remove(SaveKey);
        }

        public static void RestoreSave(Player player)
        {
            if (player == null || player.m_customData == null || Game.instance == null) return;

            // OnSpawned also runs when a death respawns the player in the same session.
            int gameId = Game.instance.GetInstanceID();
            bool newSession = gameId != _restoredForGame;
            _restoredForGame = gameId;

            string raw;
            if (!player.m_customData.TryGetValue(SaveKey, out raw)) return;

            // Removed even when not restored, so a saved value is used at most once.
            player.m_customData.Remove(SaveKey);
            if (!newSession || !Enabled || !RulesConfig.KeepThroughLogout.Value) return;

            string[] parts = raw.Split(';');
            float remaining;
            float strength;
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out remaining)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out strength)
                || remaining <= 1f)
            {
                return;
            }

            // While set, the UpdateTTL prefix leaves the timer alone and player messages are
            // dropped. The finally clears it even if AddStatusEffect throws.
            Restoring = true;
            try
            {
                var se = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true) as SE_Rested;
                if (se == null) return;

                se.m_ttl = remaining;
                se.m_time = 0f;
                // Negative stored strength is clamped to 0.
                ApplyStrength(se, Mathf.Max(0f, strength));

                ComfortAuditPlugin.Log.LogInfo(string.Format(
                    CultureInfo.InvariantCulture,
                    "Rested restored after logout: {0:0}s left, +{1:0}% stamina regen",
                    remaining, StaminaBonusAt(strength) * 100f));
            }
            finally
            {
                Restoring = false;
            }

            // Sent after Restoring is cleared, so this message is not suppressed.
            player.Message(MessageHud.MessageType.TopLeft, Get("$almerex_rested_kept", RestedMath.Format(remaining)));
        }
    }
}
