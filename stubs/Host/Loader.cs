// Stands in for BepInEx, Unity and the game: the steps that bring the plugin up the way the game
// does, and the world it plays in. The start and the tests both go through here.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace TelbeVikHost
{
    /// <summary>
    /// Start builds everything in a fixed order: the plugin component and its Chainloader entry,
    /// then the startup calls, then an inactive prefab root with the ObjectDB and ZNetScene
    /// content. After that come the scene singletons, a GUI canvas and finally the local player.
    /// Prefabs, Place and Spawn then let tests look up, copy and add objects.
    /// </summary>
    public static class Loader
    {
        public static TelbeVik.Plugin Plugin;
        public static Player LocalPlayer;

        // Every prefab of the world by name: items in ObjectDB, the rest in ZNetScene.
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        // Inactive, like prefab assets: nothing under it wakes.
        private static GameObject prefabRoot;

        public static void Start(string configFolder)
        {
            // 1. BepInEx: the plugin on its own GameObject, Awake runs as it is added.
            Paths.ConfigPath = configFolder;
            GameObject manager = new GameObject("BepInEx_Manager");
            Plugin = manager.AddComponent<TelbeVik.Plugin>();
            Chainloader.PluginInfos[TelbeVik.Plugin.PluginGuid] = Plugin.Info;

            // 2. The game starting up before Steam: early checks, then Steam, the platform and its settings.
            Steamworks.SteamUtils.IsSteamRunningOnSteamDeck();
            string prefixed;
            PlatformPrefs.MigratePlatformKeyIfNeeded("language", out prefixed);
            Localization.instance.GetSelectedLanguage();
            Steamworks.SteamAPI.Init();
            PlatformInitializer.InitializePlatform();
            PlatformInitializer.LoadPreferences();

            // 3. A world: the content, the scene's parts, the GUI canvas, then the local player.
            prefabRoot = new GameObject("Prefabs");
            prefabRoot.SetActive(false);
            LoadWorld();
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            LocalPlayer = Spawn("Bjorn", 1001);
        }

        private static void LoadWorld()
        {
            GameObject main = new GameObject("_GameMain");
            // The object stays inactive while the lists fill, so ObjectDB's Awake, with its Jotunn
            // hook, runs only once it is activated and sees every item and status effect.
            main.SetActive(false);
            ObjectDB db = main.AddComponent<ObjectDB>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            foreach (object[] w in Weapons)
            {
                db.m_items.Add(Item((string)w[0], (ItemDrop.ItemData.ItemType)w[1], (Skills.SkillType)w[2]));
            }
            db.m_items.Add(Item("ShieldBronzeBuckler", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 2.5f));
            db.m_items.Add(Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 1.5f));
            db.m_items.Add(Item("ShieldWoodTower", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 1f));
            db.m_items.Add(Item("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None));
            Prefabs["ArmorIronChest"].GetComponent<ItemDrop>().m_itemData.m_shared.m_armor = 20f;
            db.m_items.Add(Item("Coins", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None));
            db.m_items.Add(Item("ArrowWood", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None));
            db.m_items.Add(Item("TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy, Skills.SkillType.None));
            db.m_items.Add(Item("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy, Skills.SkillType.None));

            SE_Rested rested = ScriptableObject.CreateInstance<SE_Rested>();
            rested.name = "Rested";
            rested.m_name = "$se_rested_name";
            rested.m_startMessage = "$se_rested_start";
            SE_Stats resting = ScriptableObject.CreateInstance<SE_Stats>();
            resting.name = "Resting";
            resting.m_name = "$se_resting_name";
            db.m_StatusEffects.Add(rested);
            db.m_StatusEffects.Add(resting);
            Localization.instance.AddWord("se_rested_start", "You feel rested.");

            scene.m_prefabs.Add(Creature("Eikthyr", true, "TrophyEikthyr"));
            scene.m_prefabs.Add(Creature("Deer", false, "TrophyDeer"));
            scene.m_prefabs.Add(Boat("Raft", 0.05f, 0.5f));
            scene.m_prefabs.Add(Boat("Karve", 0.04f, 0.8f));
            scene.m_prefabs.Add(Boat("VikingShip", 0.05f, 1f));
            scene.m_prefabs.Add(Boat("VikingShip_Ashlands", 0.06f, 1f));
            scene.m_prefabs.Add(ComfortPiece("fire_pit", "$piece_firepit", Piece.ComfortGroup.Fire, 1));
            scene.m_prefabs.Add(ComfortPiece("hearth", "$piece_hearth", Piece.ComfortGroup.Fire, 2));
            scene.m_prefabs.Add(ComfortPiece("bed", "$piece_bed", Piece.ComfortGroup.Bed, 1));
            Prefabs["bed"].AddComponent<Bed>();
            scene.m_prefabs.Add(ComfortPiece("piece_chair", "$piece_chair", Piece.ComfortGroup.Chair, 1));
            scene.m_prefabs.Add(ComfortPiece("piece_bench", "$piece_bench", Piece.ComfortGroup.Chair, 1));
            scene.m_prefabs.Add(ComfortPiece("piece_throne", "$piece_throne", Piece.ComfortGroup.Chair, 3));
            scene.m_prefabs.Add(ComfortPiece("piece_table", "$piece_table", Piece.ComfortGroup.Table, 1));
            scene.m_prefabs.Add(ComfortPiece("piece_banner", "$piece_banner", Piece.ComfortGroup.Banner, 1));
            scene.m_prefabs.Add(ComfortPiece("rug_deer", "$piece_rug", Piece.ComfortGroup.Carpet, 1));
            scene.m_prefabs.Add(ComfortPiece("itemstand", "$piece_itemstand", Piece.ComfortGroup.None, 1));
            Prefabs["itemstand"].AddComponent<ItemStand>();
            main.SetActive(true);

            foreach (string part in new[] { "ZNet", "ZoneSystem", "EnvMan", "Game", "Menu", "Chat", "InventoryGui" })
            {
                // Each type is looked up by its name in the assembly named Stubs.
                new GameObject("_" + part).AddComponent(Type.GetType(part + ", Stubs"));
            }
        }

        // A weapon of every group Classes.WeaponName lists.
        private static readonly object[][] Weapons =
        {
            new object[] { "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords },
            new object[] { "THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords },
            new object[] { "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes },
            new object[] { "Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes },
            new object[] { "MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs },
            new object[] { "SledgeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs },
            new object[] { "KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives },
            new object[] { "AtgeirBronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms },
            new object[] { "FistFenrirClaw", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Unarmed },
            new object[] { "SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears },
            new object[] { "CrossbowArbalest", ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, Skills.SkillType.Crossbows },
            new object[] { "Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows },
            new object[] { "StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic },
            new object[] { "StaffSkeleton", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic },
        };

        private static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            Prefabs[name] = go;
            return go;
        }

        private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float timedBlockBonus = 1f)
        {
            GameObject go = Prefab(name);
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_description = "$item_" + name.ToLowerInvariant() + "_description";
            shared.m_itemType = type;
            shared.m_skillType = skill;
            shared.m_icons = new[] { new Sprite { name = name } };
            shared.m_timedBlockBonus = timedBlockBonus;
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            return go;
        }

        private static GameObject Creature(string name, bool boss, string trophy)
        {
            GameObject go = Prefab(name);
            go.AddComponent<Character>().m_boss = boss;
            go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefabs[trophy] });
            return go;
        }

        private static GameObject Boat(string name, float sail, float backward)
        {
            GameObject go = Prefab(name);
            Ship ship = go.AddComponent<Ship>();
            ship.m_sailForceFactor = sail;
            ship.m_backwardForce = backward;
            return go;
        }

        private static GameObject ComfortPiece(string name, string token, Piece.ComfortGroup group, int comfort)
        {
            GameObject go = Prefab(name);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_comfortGroup = group;
            piece.m_comfort = comfort;
            return go;
        }

        /// <summary>A copy of a prefab placed in the world.</summary>
        public static GameObject Place(string prefab, Vector3 position)
        {
            GameObject go = UnityEngine.Object.Instantiate(Prefabs[prefab]);
            go.transform.position = position;
            return go;
        }

        private static readonly string[] ModSkills = { "Mining", "Lumberjacking", "Foraging", "Ranching", "Sailing" };

        /// <summary>A player entering the world; the first one spawned is the local player.</summary>
        public static Player Spawn(string name, long id)
        {
            GameObject go = new GameObject("Player", typeof(ZNetView));
            // The object is inactive while the name and id are set, so Player's Awake already sees
            // them when the object is activated.
            go.SetActive(false);
            Player player = go.AddComponent<Player>();
            player.m_playerName = name;
            player.m_playerID = id;
            go.SetActive(true);
            // The skills other mods add, known by their own ids.
            foreach (string skill in ModSkills)
            {
                // Each id is the absolute value of the skill name's stable hash, so it is the same
                // on every run.
                player.GetSkills().m_skills.Add(new Skills.SkillDef { m_skill = (Skills.SkillType)Math.Abs(skill.GetStableHashCode()), m_description = skill });
            }
            if (Player.m_localPlayer == null)
            {
                Player.m_localPlayer = player;
                player.OnSpawned();
            }
            return player;
        }
    }
}
