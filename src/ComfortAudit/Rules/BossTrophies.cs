/*
 * Works out which trophy items only boss creatures drop, by scanning each scene prefab that has
 * both a Character and a CharacterDrop, and caches their stable name hashes and names. Contains
 * and Names build the cache on first use through Ensure, and Invalidate drops it so the next call
 * rescans.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ComfortAudit.Rules
{
    /// <summary>
    /// Boss trophies, read from ZNetScene at runtime and cached.
    /// A trophy counts when a Character flagged m_boss lists it among its drops.
    /// Trophies that a non-boss creature drops as well are excluded.
    /// </summary>
    public static class BossTrophies
    {
        /// <summary>
        /// Null means not built yet. It stays null while the scene prefabs are unavailable, so
        /// callers get false or an empty list and the scan is tried again on the next call.
        /// </summary>
        private static HashSet<int> _hashes;
        private static List<string> _names;

        public static void Invalidate()
        {
            _hashes = null;
            _names = null;
        }

        public static bool Contains(int itemHash)
        {
            Ensure();
            return _hashes != null && _hashes.Contains(itemHash);
        }

        public static List<string> Names
        {
            get { Ensure(); return _names ?? new List<string>(); }
        }

        private static void Ensure()
        {
            if (_hashes != null) return;
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return;

            // A list keeps the order in which boss drops are first seen, which becomes the order
            // of Names, and the Contains check below stops one trophy being listed twice.
            var fromBossCreatures = new List<string>();
            var fromOtherCreatures = new HashSet<string>();

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                Character character = prefab.GetComponent<Character>();
                if (character == null) continue;
                CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                if (drop == null || drop.m_drops == null) continue;

                foreach (CharacterDrop.Drop d in drop.m_drops)
                {
                    if (d == null || d.m_prefab == null) continue;
                    ItemDrop item = d.m_prefab.GetComponent<ItemDrop>();
                    if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) continue;
                    if (item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;

                    if (character.m_boss)
                    {
                        if (!fromBossCreatures.Contains(d.m_prefab.name))
                            fromBossCreatures.Add(d.m_prefab.name);
                    }
                    else
                    {
                        fromOtherCreatures.Add(d.m_prefab.name);
                    }
                }
            }

            var hashes = new HashSet<int>();
            var names = new List<string>();
            foreach (string name in fromBossCreatures)
            {
                // Example: a trophy dropped by a boss and also by any ordinary creature lands in
                // both collections and is skipped here, whichever prefab was scanned first.
                if (fromOtherCreatures.Contains(name)) continue; // shared with non-boss drops
                int hash = name.GetStableHashCode();
                // If two names share a stable hash, only the first keeps its place in names, so
                // names and hashes stay one to one.
                if (!hashes.Add(hash)) continue; // same hash already listed
                names.Add(name);
            }

            _hashes = hashes;
            _names = names;
            ComfortAuditPlugin.Log.LogInfo("Boss trophies (" + names.Count + "): " + string.Join(", ", names.ToArray()));
        }
    }
}
