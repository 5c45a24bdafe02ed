/*
 * Turns up to sixteen configured class lines, plus the Professions and Skills lists, into ClassDef
 * and GatedSkill tables, then enforces the chosen class for the local player. Init binds the
 * config and hooks SettingChanged to Rebuild, which refills the shared static tables (All,
 * GatedByType, GatedByName, the two order lists and Problems) that every later lookup reads. The
 * class is stored in the player's m_customData under DataKey, and Publish copies it to the
 * player's ZDO so other clients can read it through PublishedClass. Tick runs for the local
 * player; about once a second it re-checks the world-wide claim, republishes and unequips
 * forbidden weapons, while CanEquip and Gain decide equipping and skill experience. A pick goes
 * through ChangeBlockReason and then TryChoose, which takes the cost, may drop old skills, stamps
 * the time and moves the claim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelbeVik
{
    // Classes (config section 3): each player picks one class, which sets the weapons they can
    // equip, the skills and professions they train fast (the rest of the lists are capped)
    // and a combat perk.
    internal static class Classes
    {
        internal const string Section = "3 - Classes";

        /// <summary>
        /// Current reads this name and resolves it through Find, so a stored name that no longer
        /// matches any configured class counts as no class, while TryChoose still sees the raw
        /// name.
        /// </summary>
        internal const string DataKey = "TelbeVik Class";       // player custom-data: class name
        /// <summary>
        /// TryChoose writes this with the round-trip "R" format in the invariant culture and
        /// DaysUntilChange parses it back the same way. CheckClaim removes it together with the
        /// class, so losing a class to a claim starts no cooldown.
        /// </summary>
        internal const string ChangedKey = "TelbeVik Class Changed"; // player custom-data: world seconds of the last change
        /// <summary>
        /// Publish writes the class name here, or an empty string for no class, and only from the
        /// owning client; PublishedClass turns the empty string back into null.
        /// </summary>
        internal const string ZdoKey = "almerex_class";              // player ZDO: class name, visible to all clients

        /// <summary>
        /// Number of class entries. ClassEntries and the loops in Init and Rebuild use it, and
        /// DefaultClasses holds exactly one default per slot.
        /// </summary>
        private const int Slots = 16;

        // The Professions mod these classes replace; a warning is logged while it is installed.
        internal const string ProfessionsGuid = "org.bepinex.plugins.professions";

        private const string ClassHelp =
            "One class per line, as  Name: weapons | skills and professions | perk  (leave empty for no class). " +
            "Weapons: swords, two-handed swords, axes, battleaxes, maces, sledges, knives, atgeirs, fist weapons, spears, crossbows, bows, elemental magic, blood magic, buckler, round shield, tower shield. " +
            "Skills and professions: names from the Professions and Skills lists. " +
            "Perk: Riposte, Bulwark, Spellblade, Ironhide, Breaker, Bounty Hunter, Ambush, Rhythm, Two-Hander, Staggering Blows, Wounded Prey, Arcane Flow (numbers in section 4). " +
            "Renaming a class sends its players back to the class panel to pick again.";

        /// <summary>
        /// Twelve filled lines and four empty ones, so the last four slots start out unused and
        /// Rebuild skips them. Each line follows ClassHelp: name, colon, weapons, then picks and
        /// perk after | signs.
        /// </summary>
        private static readonly string[] DefaultClasses =
        {
            "Warrior: Atgeirs, Battleaxes, Sledges, Two-handed swords, Bows, Spears, Blood magic | Dodge, Jump, Swim, Ride, Mining, Lumberjacking, Sailing, Crafting | Two-Hander",
            "Vanguard: Swords, Axes, Knives, Spears, Crossbows, Elemental magic, Tower shield | Blocking, Swim, Ride, Fishing, Mining, Crafting, Farming, Sailing | Riposte",
            "Warden: Maces, Knives, Spears, Crossbows, Blood magic, Buckler, Round shield, Tower shield | Blocking, Swim, Ride, Fishing, Farming, Ranching, Cooking, Crafting | Bulwark",
            "Ironside: Maces, Sledges, Battleaxes, Two-handed swords, Spears, Crossbows, Tower shield | Blocking, Swim, Ride, Fishing, Mining, Crafting, Lumberjacking, Ranching | Ironhide",
            "Sentinel: Atgeirs, Knives, Axes, Spears, Crossbows, Elemental magic, Tower shield | Blocking, Jump, Swim, Fishing, Farming, Ranching, Mining, Foraging | Staggering Blows",
            "Raider: Swords, Battleaxes, Axes, Fist weapons, Bows, Round shield | Blocking, Sneak, Swim, Ride, Sailing, Lumberjacking, Mining, Cooking | Breaker",
            "Mercenary: Maces, Two-handed swords, Battleaxes, Spears, Crossbows, Blood magic, Buckler | Run, Sneak, Ride, Fishing, Sailing, Cooking, Crafting, Foraging | Bounty Hunter",
            "Rogue: Swords, Knives, Fist weapons, Bows, Crossbows, Blood magic, Buckler | Dodge, Sneak, Swim, Fishing, Foraging, Cooking, Sailing, Farming | Ambush",
            "Woodsman: Battleaxes, Sledges, Knives, Axes, Bows, Elemental magic, Buckler | Run, Jump, Sneak, Fishing, Lumberjacking, Foraging, Crafting, Ranching | Rhythm",
            "Huntsman: Atgeirs, Knives, Axes, Bows, Spears, Crossbows, Elemental magic | Run, Dodge, Sneak, Ride, Foraging, Ranching, Cooking, Lumberjacking | Wounded Prey",
            "Mystic: Maces, Knives, Fist weapons, Bows, Spears, Elemental magic, Blood magic | Run, Jump, Sneak, Fishing, Farming, Foraging, Cooking, Ranching | Arcane Flow",
            "Battlemage: Swords, Two-handed swords, Spears, Elemental magic, Blood magic, Round shield | Blocking, Swim, Ride, Fishing, Mining, Sailing, Farming, Lumberjacking | Spellblade",
            "", "", "", ""
        };

        /// <summary>
        /// Filled by Init, one per slot. Each entry's SettingChanged reruns Rebuild, so an edited
        /// line takes effect without restarting.
        /// </summary>
        private static readonly ConfigEntry<string>[] ClassEntries = new ConfigEntry<string>[Slots];

        /// <summary>
        /// Read through On, which also needs at least one parsed class before any class rule
        /// applies.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AllowChange;
        internal static ConfigEntry<string> ChangeCost;
        internal static ConfigEntry<float> ChangeCooldownDays;
        internal static ConfigEntry<bool> ChangeSkillLoss;
        /// <summary>
        /// TakenBy, CheckClaim and TryChoose check this. With it off no claim is written, but
        /// TryChoose still releases a claim held by the player on a change.
        /// </summary>
        internal static ConfigEntry<bool> OnePerClass;
        internal static ConfigEntry<string> ProfessionList;
        internal static ConfigEntry<string> SkillList;
        /// <summary>
        /// Gain compares the raw stored level against this value, and DropOldSkills lowers levels
        /// to it as a float.
        /// </summary>
        internal static ConfigEntry<int> OutsideCap;
        /// <summary>
        /// Gain multiplies the caller's ref factor by this for a gated skill that is one of the
        /// class's picks.
        /// </summary>
        internal static ConfigEntry<float> XpMultiplier;
        internal static ConfigEntry<KeyboardShortcut> Hotkey;
        internal static ConfigEntry<bool> NameTags;

        /// <summary>
        /// Parsed classes in slot order. Empty lines, lines that fail to parse and repeated names
        /// are left out. On, Find, WhoText and the claim logic all read this list.
        /// </summary>
        internal static readonly List<ClassDef> All = new List<ClassDef>();
        /// <summary>
        /// One entry per comma-separated item of its list, in list order, so a '+' group shows up
        /// once, under its first name.
        /// </summary>
        internal static readonly List<GatedSkill> ProfessionOrder = new List<GatedSkill>();
        internal static readonly List<GatedSkill> SkillOrder = new List<GatedSkill>();
        /// <summary>
        /// Maps each single SkillType to its group. In a '+' group several types point to the same
        /// GatedSkill object, so they count as one pick.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, GatedSkill> GatedByType = new Dictionary<Skills.SkillType, GatedSkill>();
        /// <summary>
        /// Keyed only by each group's first name, case-insensitively. AddPicks resolves a class's
        /// picks through it, so a class line must use the first name of a '+' group.
        /// </summary>
        private static readonly Dictionary<string, GatedSkill> GatedByName = new Dictionary<string, GatedSkill>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Messages collected during one Rebuild. They are cleared at its start and logged as
        /// warnings at its end.
        /// </summary>
        internal static readonly List<string> Problems = new List<string>();

        /// <summary>
        /// Reflection handles for non-public game members. Each is null when the member does not
        /// exist, and every use here checks for that before reading.
        /// </summary>
        internal static readonly FieldInfo NViewField = AccessTools.Field(typeof(Character), "m_nview");
        private static readonly FieldInfo SkillDataField = AccessTools.Field(typeof(Skills), "m_skillData");
        internal static readonly MethodInfo GetSkillDefMethod = AccessTools.Method(typeof(Skills), "GetSkillDef");

        /// <summary>
        /// One item of the change cost. Token is the item's shared name, which the inventory count
        /// and removal use; it stays null when no prefab is found, and ChangeBlockReason then
        /// refuses the change.
        /// </summary>
        internal sealed class CostItem
        {
            public string Prefab;
            public string Token;
            public string DisplayName;
            public int Amount;
        }

        /// <summary>
        /// Gates CanEquip and Tick. With Enabled off, or no class parsed, every item may be
        /// equipped and Tick only closes the panel.
        /// </summary>
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && All.Count > 0; }
        }

        // The stored skill, read straight from m_skillData.
        internal static Skills.Skill FindSkill(Skills skills, Skills.SkillType t)
        {
            if (skills == null || SkillDataField == null)
            {
                return null;
            }
            // Reads the dictionary directly, so a type with no stored entry returns null and no
            // entry is added.
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillDataField.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>;
            Skills.Skill s;
            if (data == null || !data.TryGetValue(t, out s))
            {
                return null;
            }
            return s;
        }

        internal static float RawLevel(Skills skills, Skills.SkillType t)
        {
            Skills.Skill s = FindSkill(skills, t);
            // A skill with no stored entry counts as level 0, so Gain lets an untouched gated
            // skill grow under any cap above 0.
            return s == null ? 0f : s.m_level;
        }

        /// <summary>
        /// Marks an entry admin-only for configuration managers and gives its display order. Init
        /// counts the order down from 100, so entries show in the order they are bound.
        /// </summary>
        private static ConfigurationManagerAttributes Admin(int order)
        {
            ConfigurationManagerAttributes a = new ConfigurationManagerAttributes();
            a.IsAdminOnly = true;
            a.Order = order;
            return a;
        }

        internal static void Init(ConfigFile config)
        {
            // Each entry takes the current value and decrements it. For example Enabled gets 100
            // and Allow class change gets 99.
            int o = 100;
            Enabled = config.Bind(Section, "Enabled", true,
                new ConfigDescription(
                    "On: every player picks a class (hotkey below). The class decides which weapons they can equip, " +
                    "which skills and professions they level fast, and their combat perk. Replaces the Smoothbrain " +
                    "Professions mod: remove that one.", null, Admin(o--)));
            AllowChange = config.Bind(Section, "Allow class change", true,
                new ConfigDescription(
                    "On: players can change class in the class panel, paying the cost below. Off: a class is picked once.", null, Admin(o--)));
            ChangeCost = config.Bind(Section, "Class change cost", "",
                new ConfigDescription(
                    "Items taken when changing class, as ItemPrefab:amount, comma separated " +
                    "(e.g. Coins:500, TrophyEikthyr:1). Empty = free (the default). The first pick is always free.", null, Admin(o--)));
            ChangeCooldownDays = config.Bind(Section, "Class change cooldown (in-game days)", 5f,
                new ConfigDescription(
                    "After changing class, how many in-game days before you can change again. 0 = no wait.",
                    new AcceptableValueRange<float>(0f, 100f), Admin(o--)));
            ChangeSkillLoss = config.Bind(Section, "Class change drops old skills", false,
                new ConfigDescription(
                    "On: when you change class, the skills and professions your old class had and the new one doesn't drop to the cap below. " +
                    "Off (the default): they keep their level, so someone who changes class every few days can end up with more " +
                    "than one class's worth of high skills.", null, Admin(o--)));
            OnePerClass = config.Bind(Section, "One player per class", true,
                new ConfigDescription(
                    "On: each class can be held by only one character in the world at a time. The claim is kept in the " +
                    "world (a global key 'twixclass_<name>'), also while that player is offline, and freed when they change " +
                    "class. An admin can free a class with the console command  removekey twixclass_<name>  (e.g. " +
                    "removekey twixclass_warrior).", null, Admin(o--)));
            ProfessionList = config.Bind(Section, "Professions", "Farming, Foraging, Lumberjacking, Mining, Ranching, Sailing, Cooking, Crafting",
                new ConfigDescription(
                    "Skills that count as professions (shown as Professions in the class panel). Use the skill's English name. " +
                    "Join two skills with + to make them one pick (the first name is the one shown).", null, Admin(o--)));
            SkillList = config.Bind(Section, "Skills", "Run, Blocking, Jump, Dodge, Sneak, Swim, Ride, Fishing",
                new ConfigDescription(
                    "Other skills handed out by class (shown as Skills in the class panel). Dodge is the game's own " +
                    "dodge skill (less dodge stamina). Join two skills with + to make them one pick. Skills in neither list level normally for everyone.", null, Admin(o--)));
            OutsideCap = config.Bind(Section, "Cap outside your class", 30,
                new ConfigDescription(
                    "Highest level a profession or skill from the two lists can reach when it is not one of your class's picks.",
                    new AcceptableValueRange<int>(0, 100), Admin(o--)));
            XpMultiplier = config.Bind(Section, "Class pick experience multiplier", 2f,
                new ConfigDescription(
                    "Your class's picks gain experience this many times faster (up to level 100). 1 = normal speed.",
                    new AcceptableValueRange<float>(1f, 10f), Admin(o--)));
            // Bound without IsAdminOnly, like NameTags, so every player keeps their own value.
            Hotkey = config.Bind(Section, "Class panel hotkey", new KeyboardShortcut(KeyCode.P),
                new ConfigDescription(
                    "Opens the class panel. It only opens while you rest (by a fire, sheltered or sitting). " +
                    "Your own setting, not synced from the server.", null, new ConfigurationManagerAttributes { Order = o-- }));
            NameTags = config.Bind(Section, "Show classes on name tags and in chat", true,
                new ConfigDescription("Shows [Class] after other players' names above their heads and in chat. Your own setting.", null, new ConfigurationManagerAttributes { Order = o-- }));

            // Setting names are zero-padded, Class 01 to Class 16, and Rebuild builds the same
            // label for its problem messages.
            for (int i = 0; i < Slots; i++)
            {
                ClassEntries[i] = config.Bind(Section, "Class " + (i + 1).ToString("00"), DefaultClasses[i],
                    new ConfigDescription(ClassHelp, null, Admin(o--)));
                ClassEntries[i].SettingChanged += (a, b) => Rebuild();
            }
            // Changing which skills are gated changes how every class's picks resolve, so both
            // lists also trigger a full rebuild.
            ProfessionList.SettingChanged += (a, b) => Rebuild();
            SkillList.SettingChanged += (a, b) => Rebuild();
            // Perks binds its own entries before the first Rebuild, because Parse hands each
            // class's perk section to Perks.Parse.
            Perks.Init(config);
            Rebuild();
        }

        internal static void Rebuild()
        {
            // The gated tables are rebuilt before the classes because Parse, through AddPicks,
            // resolves pick names against GatedByName. If the order were reversed, picks would be
            // checked against stale tables.
            Problems.Clear();
            GatedByType.Clear();
            GatedByName.Clear();
            ProfessionOrder.Clear();
            SkillOrder.Clear();
            // Professions go in first. A name in both lists stays a profession, and its Skills
            // copy is reported as listed twice.
            AddGated(ProfessionList.Value, true);
            AddGated(SkillList.Value, false);

            All.Clear();
            // Case-insensitive, so 'Warrior' in Class 01 and 'warrior' in Class 05 clash. The
            // earlier slot wins and the later one is reported.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Slots; i++)
            {
                // Init fills every slot before the first Rebuild, and empty or blank lines mark
                // unused slots.
                string line = ClassEntries[i] == null ? null : ClassEntries[i].Value;
                if (line == null || line.Trim().Length == 0)
                {
                    continue;
                }
                string slot = "Class " + (i + 1).ToString("00");
                ClassDef c = Parse(line, slot);
                if (c == null)
                {
                    continue;
                }
                if (!names.Add(c.Name))
                {
                    Problems.Add(slot + ": there is already a class called " + c.Name + ".");
                    continue;
                }
                All.Add(c);
            }
            foreach (string p in Problems)
            {
                Plugin.Log.LogWarning("Classes: " + p);
            }
            Plugin.Log.LogInfo("Classes: " + All.Count + " classes, " + GatedByName.Count + " class-bound skills and professions.");
            // Closes an open panel so it never shows or acts on classes from the old tables.
            if (ClassPanel.IsOpen)
            {
                ClassPanel.Close();
            }
        }

        private static void AddGated(string list, bool profession)
        {
            // Example: 'Run+Jump' gives one group named Run holding the types Run and Jump, so
            // Gain treats both as one pick and a class line must say Run.
            foreach (string entry in SplitList(list, ','))
            {
                string[] parts = entry.Split('+');
                GatedSkill g = new GatedSkill();
                g.Name = parts[0].Trim();
                g.IsProfession = profession;
                if (g.Name.Length == 0)
                {
                    continue;
                }
                // Only the group's first name is checked here. A name that appears only after a
                // '+' elsewhere is caught by the per-type check below.
                if (GatedByName.ContainsKey(g.Name))
                {
                    Problems.Add(g.Name + " is in the Professions/Skills lists twice.");
                    continue;
                }
                foreach (string part in parts)
                {
                    string n = part.Trim();
                    if (n.Length == 0)
                    {
                        continue;
                    }
                    Skills.SkillType t = SkillId(n);
                    // A type already claimed by an earlier group is reported and skipped, but the
                    // rest of this group is still registered.
                    if (GatedByType.ContainsKey(t))
                    {
                        Problems.Add(n + " is in the Professions/Skills lists twice.");
                        continue;
                    }
                    g.Types.Add(t);
                    GatedByType[t] = g;
                }
                GatedByName[g.Name] = g;
                (profession ? ProfessionOrder : SkillOrder).Add(g);
            }
        }

        // The game's skills by their SkillType name; any other name by the hash of the name.
        internal static Skills.SkillType SkillId(string name)
        {
            // Compared case-insensitively against every enum name except None and All, so 'mining'
            // gives Mining. A name matching no built-in type falls back to its stable hash, made
            // non-negative. LogSkills later checks whether the game defines a skill with that id.
            foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
            {
                if (t == Skills.SkillType.None || t == Skills.SkillType.All)
                {
                    continue;
                }
                if (String.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }
            return (Skills.SkillType)Math.Abs(name.GetStableHashCode());
        }

        private static ClassDef Parse(string line, string slot)
        {
            // colon <= 0 rejects both a line with no colon and a line that starts with one.
            int colon = line.IndexOf(':');
            if (colon <= 0)
            {
                Problems.Add(slot + ": a class line starts with its name and a colon, like  Raider: ...");
                return null;
            }
            ClassDef c = new ClassDef();
            c.Name = line.Substring(0, colon).Trim();
            if (c.Name.Length == 0)
            {
                Problems.Add(slot + ": the class has no name.");
                return null;
            }
            // Splitting on | gives weapons, picks and perk in that order. A line with no | holds
            // weapons only, with no picks and no perk.
            string[] sections = line.Substring(colon + 1).Split('|');
            // An unknown weapon is reported, but the class is still created with the weapons that
            // did parse.
            foreach (string token in SplitList(sections[0], ','))
            {
                Wpn w;
                if (TryWeapon(token, out w))
                {
                    c.Weapons.Add(w);
                }
                else
                {
                    Problems.Add(c.Name + ": unknown weapon '" + token + "'.");
                }
            }
            if (sections.Length > 1)
            {
                AddPicks(c, sections[1]);
            }
            if (sections.Length > 2 && sections[2].Trim().Length > 0)
            {
                c.Perk = Perks.Parse(sections[2]);
                // PerkId.None means the text was not recognised. The class is still kept, with no
                // perk.
                if (c.Perk == PerkId.None)
                {
                    Problems.Add(c.Name + ": unknown perk '" + sections[2].Trim() + "'.");
                }
            }
            // Sections past the third are reported and ignored. The class is kept.
            if (sections.Length > 3)
            {
                Problems.Add(c.Name + ": more than three | sections; the rest is ignored.");
            }
            return c;
        }

        private static void AddPicks(ClassDef c, string list)
        {
            foreach (string token in SplitList(list, ','))
            {
                GatedSkill g;
                // The lookup is case-insensitive and matches only a group's first name, so 'jump'
                // fails when Jump sits second in 'Run+Jump'.
                if (!GatedByName.TryGetValue(token, out g))
                {
                    Problems.Add(c.Name + ": " + token + " is not in the Professions or Skills list.");
                    continue;
                }
                // A pick named twice is skipped without a message, so Professions and Skills never
                // hold duplicates.
                if (!c.Picks.Add(g.Name))
                {
                    continue;
                }
                (g.IsProfession ? c.Professions : c.Skills).Add(g.Name);
            }
        }

        /// <summary>
        /// Trims every part and drops empty ones, so 'a, ,b,' gives a and b, and null gives an
        /// empty list.
        /// </summary>
        private static List<string> SplitList(string s, char sep)
        {
            List<string> list = new List<string>();
            if (s == null)
            {
                return list;
            }
            foreach (string part in s.Split(sep))
            {
                string v = part.Trim();
                if (v.Length > 0)
                {
                    list.Add(v);
                }
            }
            return list;
        }

        private static bool TryWeapon(string s, out Wpn w)
        {
            // Lower-cases the token and strips spaces, hyphens and apostrophes first. 'Two-handed
            // swords' becomes 'twohandedswords' and matches Greatswords; '1H Sword' becomes
            // '1hsword' and matches Swords.
            switch (s.ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("'", ""))
            {
                case "sword": case "swords": case "1hsword": case "1hswords": case "onehandedsword": case "onehandedswords":
                    w = Wpn.Swords; return true;
                case "2hsword": case "2hswords": case "twohandedsword": case "twohandedswords": case "greatsword": case "greatswords":
                    w = Wpn.Greatswords; return true;
                case "1haxe": case "1haxes": case "axe": case "axes": case "onehandedaxe": case "onehandedaxes":
                    w = Wpn.Axes; return true;
                case "2haxe": case "2haxes": case "battleaxes": case "twohandedaxe": case "twohandedaxes": case "battleaxe":
                    w = Wpn.Battleaxes; return true;
                case "clubs": case "maces": case "1hclub": case "1hclubs": case "onehandedclubs": case "club": case "mace": case "onehandedclub":
                    w = Wpn.Maces; return true;
                case "2hclub": case "sledge": case "2hclubs": case "sledges": case "twohandedclubs": case "twohandedclub":
                    w = Wpn.Sledges; return true;
                case "knife": case "knives": case "dagger": case "daggers":
                    w = Wpn.Knives; return true;
                case "claws": case "fists": case "unarmed": case "fistweapon": case "fistweapons": case "fist": case "knucklechains":
                    w = Wpn.Fists; return true;
                case "atgeir": case "atgeirs": case "polearm": case "polearms":
                    w = Wpn.Atgeirs; return true;
                case "spear": case "spears":
                    w = Wpn.Spears; return true;
                case "crossbow": case "crossbows":
                    w = Wpn.Crossbows; return true;
                case "bow": case "bows":
                    w = Wpn.Bows; return true;
                case "elementalmagic": case "elemental":
                    w = Wpn.Elemental; return true;
                case "blood": case "bloodmagic":
                    w = Wpn.Blood; return true;
                case "buckler": case "bucklers":
                    w = Wpn.Buckler; return true;
                case "round": case "roundshield": case "smallshield": case "roundshields": case "smallshields":
                    w = Wpn.Round; return true;
                case "tower": case "towershield": case "towershields":
                    w = Wpn.Tower; return true;
                default:
                    // The out value only fills the parameter. Parse reads the bool and reports the
                    // token.
                    w = Wpn.Swords; return false;
            }
        }

        internal static string WeaponName(Wpn w)
        {
            switch (w)
            {
                case Wpn.Swords: return "swords";
                case Wpn.Greatswords: return "two-handed swords";
                case Wpn.Axes: return "axes";
                case Wpn.Battleaxes: return "battleaxes";
                case Wpn.Maces: return "maces";
                case Wpn.Sledges: return "sledges";
                case Wpn.Knives: return "knives";
                case Wpn.Atgeirs: return "atgeirs";
                case Wpn.Fists: return "fist weapons";
                case Wpn.Spears: return "spears";
                case Wpn.Crossbows: return "crossbows";
                case Wpn.Bows: return "bows";
                case Wpn.Elemental: return "elemental magic";
                case Wpn.Blood: return "blood magic";
                case Wpn.Buckler: return "bucklers";
                case Wpn.Round: return "round shields";
                case Wpn.Tower: return "tower shields";
                // Any value without its own text falls back to the enum name.
                default: return w.ToString();
            }
        }

        internal static string Cap(string s)
        {
            // 'swords' becomes 'Swords'; an empty string comes back unchanged.
            return s.Length == 0 ? s : Char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Lists the class names, in slot order, whose weapons include the group. With the
        /// defaults, bows give 'Warrior, Raider, Rogue, Woodsman, Huntsman, Mystic', and a group no
        /// class has gives 'no class'.
        /// </summary>
        internal static string WhoText(Wpn w)
        {
            List<string> names = new List<string>();
            foreach (ClassDef c in All)
            {
                if (c.Weapons.Contains(w))
                {
                    names.Add(c.Name);
                }
            }
            return names.Count == 0 ? "no class" : string.Join(", ", names.ToArray());
        }

        internal static string HotkeyText()
        {
            // Falls back to "P", the default key, while the entry is not bound.
            return Hotkey == null ? "P" : Hotkey.Value.ToString();
        }

        internal static bool IsResting(Player p)
        {
            if (p == null)
            {
                return false;
            }
            SEMan sem = p.GetSEMan();
            // Uses the game's own Resting status effect, the condition the panel and every class
            // pick require.
            return sem != null && sem.HaveStatusEffect(SEMan.s_statusEffectResting);
        }

        internal static string HowToChoose()
        {
            return "rest by a fire and press " + HotkeyText();
        }

        internal static string RestFirstText(Player p)
        {
            // The wording depends on whether the player already has a class that still resolves.
            return Current(p) == null ? "Rest by a fire to choose your class." : "Rest by a fire to change your class.";
        }

        internal static GatedSkill GatedFor(Skills.SkillType t)
        {
            GatedSkill g;
            // Returns null for a skill in neither list; those skills level normally for everyone.
            return GatedByType.TryGetValue(t, out g) ? g : null;
        }

        internal static ClassDef Current(Player p)
        {
            if (p == null || p.m_customData == null)
            {
                return null;
            }
            string name;
            // Resolved through Find on every call, so after a Rebuild the result is the new
            // ClassDef object or null if the name is gone.
            return p.m_customData.TryGetValue(DataKey, out name) ? Find(name) : null;
        }

        internal static ClassDef Find(string name)
        {
            // A linear, case-insensitive scan over All. With at most sixteen classes this stays
            // cheap even though Tick reaches it every second.
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }
            foreach (ClassDef c in All)
            {
                if (String.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }
            return null;
        }

        internal static bool HasWeapon(Player p, Wpn w)
        {
            ClassDef c = Current(p);
            return c != null && c.Weapons.Contains(w);
        }

        // The weapon group of a weapon or shield; false for anything else.
        internal static bool Classify(ItemDrop.ItemData item, out Wpn w)
        {
            // The out value is only meaningful when the method returns true.
            w = Wpn.Swords;
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            ItemDrop.ItemData.SharedData sd = item.m_shared;
            if (sd.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                // Shields have no skill type of their own, so their kind comes from words in the
                // prefab name and the shared name.
                w = ShieldKind(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, sd.m_name);
                return true;
            }
            if (sd.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || sd.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || sd.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || sd.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                // A Bow item counts as two-handed in IsTwoHanded, so it is excluded here.
                // Two-handedness only changes the result for Swords, Axes and Clubs: a two-handed
                // item with the Clubs skill gives Sledges, and a one-handed one gives Maces.
                return WeaponKind(sd.m_skillType, IsTwoHanded(item) && sd.m_itemType != ItemDrop.ItemData.ItemType.Bow, out w);
            }
            return false;
        }

        internal static bool IsTwoHanded(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            // TwoHandedWeaponLeft and Bow count as two-handed along with TwoHandedWeapon.
            return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || t == ItemDrop.ItemData.ItemType.Bow;
        }

        internal static bool WeaponKind(Skills.SkillType t, bool twoHanded, out Wpn w)
        {
            // Knives, fists, atgeirs, spears, bows, crossbows and magic ignore twoHanded.
            // Non-weapon skills such as Run or Blocking fall to the default and return false.
            switch (t)
            {
                case Skills.SkillType.Swords: w = twoHanded ? Wpn.Greatswords : Wpn.Swords; return true;
                case Skills.SkillType.Axes: w = twoHanded ? Wpn.Battleaxes : Wpn.Axes; return true;
                case Skills.SkillType.Clubs: w = twoHanded ? Wpn.Sledges : Wpn.Maces; return true;
                case Skills.SkillType.Knives: w = Wpn.Knives; return true;
                case Skills.SkillType.Unarmed: w = Wpn.Fists; return true;
                case Skills.SkillType.Polearms: w = Wpn.Atgeirs; return true;
                case Skills.SkillType.Spears: w = Wpn.Spears; return true;
                case Skills.SkillType.Crossbows: w = Wpn.Crossbows; return true;
                case Skills.SkillType.Bows: w = Wpn.Bows; return true;
                case Skills.SkillType.ElementalMagic: w = Wpn.Elemental; return true;
                case Skills.SkillType.BloodMagic: w = Wpn.Blood; return true;
                default: w = Wpn.Swords; return false;
            }
        }

        internal static Wpn ShieldKind(string prefabName, string token)
        {
            // Both names are joined and lower-cased, and 'tower' is checked before 'buckler'. A
            // name such as 'ShieldIronTower' gives Tower, and a name with neither word gives
            // Round.
            string p = ((prefabName ?? "") + " " + (token ?? "")).ToLowerInvariant();
            if (p.Contains("tower"))
            {
                return Wpn.Tower;
            }
            return p.Contains("buckler") ? Wpn.Buckler : Wpn.Round;
        }

        // Axes can be equipped by everyone, no class needed.
        internal static bool IsAxe(Wpn w)
        {
            // Covers both axe groups, so CanEquip also lets battleaxes through even though class
            // lines list them.
            return w == Wpn.Axes || w == Wpn.Battleaxes;
        }

        internal static bool CanEquip(Player p, ItemDrop.ItemData item, out string why)
        {
            why = null;
            if (!On)
            {
                return true;
            }
            Wpn w;
            // Items that are neither weapons nor shields pass, and so do axes.
            if (!Classify(item, out w) || IsAxe(w))
            {
                return true;
            }
            ClassDef c = Current(p);
            if (c != null && c.Weapons.Contains(w))
            {
                return true;
            }
            // With no class the player is told how to choose, for example 'Pick your class first:
            // rest by a fire and press P.' With a class that lacks the group, WhoText lists who
            // has it, for example 'Bows are for: Warrior, Raider, ...'.
            why = c == null
                ? "Pick your class first: " + HowToChoose() + "."
                : Cap(WeaponName(w)) + " are for: " + WhoText(w) + ".";
            return false;
        }

        private static bool ClassTrains(ClassDef c, Skills.SkillType t)
        {
            if (c == null)
            {
                return false;
            }
            Wpn w, w2;
            // Tries both handedness readings, so the Swords skill trains for a class with swords
            // or with two-handed swords. With the defaults, Warrior trains Swords through its
            // two-handed swords.
            return (WeaponKind(t, false, out w) && c.Weapons.Contains(w))
                || (WeaponKind(t, true, out w2) && c.Weapons.Contains(w2));
        }

        internal static bool TrainsWeaponSkill(ClassDef c, Skills.SkillType t)
        {
            return ClassTrains(c, t);
        }

        // Whether a skill may gain experience, and how fast.
        internal static bool Gain(Player p, Skills skills, Skills.SkillType t, ref float factor)
        {
            ClassDef c = Current(p);
            // Unarmed always trains, for every class and with no class.
            if (t == Skills.SkillType.Unarmed)
            {
                return true;
            }
            Wpn w;
            if (WeaponKind(t, false, out w))
            {
                // A weapon skill trains with the held weapon when it is of that skill,
                // otherwise by the class's weapons.
                ItemDrop.ItemData weapon = p.GetCurrentWeapon();
                Wpn held;
                // When the held weapon uses this skill, its own group decides. A Warrior holding a
                // one-handed sword gains no Swords experience, because Warrior lists only
                // two-handed swords.
                if (weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == t
                    && Classify(weapon, out held))
                {
                    // With no class, a held weapon of this skill gains nothing.
                    return c != null && c.Weapons.Contains(held);
                }
                // If no matching weapon is held, the class's weapon list decides through
                // ClassTrains.
                return ClassTrains(c, t);
            }
            GatedSkill g;
            // Skills in neither list are not gated and gain normally.
            if (!GatedByType.TryGetValue(t, out g))
            {
                return true;
            }
            // The multiplier goes into the caller's ref factor, so the caller applies it to the
            // experience it grants.
            if (c != null && c.Picks.Contains(g.Name))
            {
                factor *= XpMultiplier.Value;
                return true;
            }
            // Outside the picks a skill gains only while its raw level is below the cap. With the
            // cap at 30, level 29.8 still gains and level 30 stops.
            return RawLevel(skills, t) < OutsideCap.Value;
        }

        internal static List<CostItem> CostItems()
        {
            List<CostItem> list = new List<CostItem>();
            // 'Coins:500, TrophyEikthyr:1' gives two items. An item with no amount costs 1. A
            // failed parse leaves amount at 0, so 'Coins:abc' is skipped, and so are zero and
            // negative amounts.
            foreach (string entry in SplitList(ChangeCost == null ? "" : ChangeCost.Value, ','))
            {
                string[] kv = entry.Split(':');
                string name = kv[0].Trim();
                int amount = 1;
                if (kv.Length > 1)
                {
                    int.TryParse(kv[1].Trim(), out amount);
                }
                if (name.Length == 0 || amount <= 0)
                {
                    continue;
                }
                CostItem c = new CostItem();
                c.Prefab = name;
                c.Amount = amount;
                c.DisplayName = name;
                // Looked up on every call. Token and the localized name are filled only when
                // ObjectDB has an ItemDrop prefab of that name; otherwise the prefab name is shown
                // and Token stays null.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    c.Token = drop.m_itemData.m_shared.m_name;
                    c.DisplayName = Localization.instance != null ? Localization.instance.Localize(c.Token) : name;
                }
                list.Add(c);
            }
            return list;
        }

        internal static string CostText()
        {
            List<string> parts = new List<string>();
            foreach (CostItem c in CostItems())
            {
                parts.Add(c.Amount + " " + c.DisplayName);
            }
            // For example '500 Coins, 1 <localized trophy name>', or 'nothing' when no valid item
            // is set.
            return parts.Count == 0 ? "nothing" : string.Join(", ", parts.ToArray());
        }

        // In-game days still to wait after the last change; 0 = free to change now.
        internal static double DaysUntilChange(Player p)
        {
            if (p == null || ChangeCooldownDays.Value <= 0f || ZNet.instance == null)
            {
                return 0;
            }
            string stamp;
            if (!p.m_customData.TryGetValue(ChangedKey, out stamp))
            {
                return 0;
            }
            double changed;
            if (!Double.TryParse(stamp, NumberStyles.Float, CultureInfo.InvariantCulture, out changed))
            {
                return 0;
            }
            // Uses 1800 seconds per day when EnvMan is missing or reports no positive day length.
            double daySec = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800;
            // Example: cooldown 5, day 1800 s, changed at 1000 s, now 4600 s. That gives (4600 −
            // 1000) / 1800 = 2 days passed, so 3 days are left.
            double passed = (ZNet.instance.GetTimeSeconds() - changed) / daySec;
            // A stamp later than the current world time counts as no wait.
            return passed < 0 ? 0 : Math.Max(0, ChangeCooldownDays.Value - passed);
        }

        // Global key for a class's claim; safe as a plain lowercase word.
        internal static string ClaimKey(ClassDef c)
        {
            StringBuilder sb = new StringBuilder("twixclass_");
            // Only letters and digits are kept, so 'Iron Side' and 'Ironside' give the same key,
            // twixclass_ironside.
            foreach (char ch in c.Name.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        internal static bool ClaimOwner(ClassDef c, out long ownerId, out string ownerName)
        {
            ownerId = 0;
            ownerName = null;
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            string v;
            // Claim writes the key with the value 'playerId playerName', and GetGlobalKey returns
            // that value; a missing or empty value means the class is unclaimed.
            if (!ZoneSystem.instance.GetGlobalKey(ClaimKey(c), out v) || String.IsNullOrEmpty(v))
            {
                return false;
            }
            // Splits into at most two parts, so a player name with spaces stays whole.
            string[] parts = v.Trim().Split(new char[] { ' ' }, 2);
            // A value whose first part is not a number is treated as no claim.
            if (!Int64.TryParse(parts[0], out ownerId))
            {
                return false;
            }
            ownerName = parts.Length > 1 ? parts[1] : "someone";
            // The stored name is the fallback. An online player with the claimed id supplies their
            // current name instead.
            foreach (Player any in Player.GetAllPlayers())
            {
                if (any != null && any.GetPlayerID() == ownerId)
                {
                    ownerName = any.GetPlayerName();
                    break;
                }
            }
            // Capitalises the first letter, for example 'erik' becomes 'Erik'.
            if (ownerName.Length > 0 && Char.IsLower(ownerName[0]))
            {
                ownerName = Char.ToUpperInvariant(ownerName[0]) + ownerName.Substring(1);
            }
            return true;
        }

        // The display name of whoever else holds this class, or null. Always null with
        // the rule off, so it changes nothing then.
        internal static string TakenBy(Player p, ClassDef c)
        {
            if (!OnePerClass.Value || c == null)
            {
                return null;
            }
            long ownerId;
            string ownerName;
            if (!ClaimOwner(c, out ownerId, out ownerName))
            {
                return null;
            }
            // The player's own claim does not count as taken.
            return p != null && ownerId == p.GetPlayerID() ? null : ownerName;
        }

        private static void Claim(Player p, ClassDef c)
        {
            if (ZoneSystem.instance == null || c == null)
            {
                return;
            }
            // Written as one string, '<key> <id> <name>', which ClaimOwner splits apart again.
            // Setting it replaces any value the key already held.
            ZoneSystem.instance.SetGlobalKey(ClaimKey(c) + " " + p.GetPlayerID() + " " + p.GetPlayerName());
        }

        private static void Release(Player p, ClassDef c)
        {
            if (ZoneSystem.instance == null || c == null)
            {
                return;
            }
            long ownerId;
            string ownerName;
            // Removes the key only when this player holds it, so a stale class never frees another
            // player's claim.
            if (ClaimOwner(c, out ownerId, out ownerName) && ownerId == p.GetPlayerID())
            {
                ZoneSystem.instance.RemoveGlobalKey(ClaimKey(c));
            }
        }

        // An unclaimed class gets claimed. When another player holds the claim, the class
        // is gone and this player picks another one, for free.
        private static void CheckClaim(Player p)
        {
            if (!OnePerClass.Value || ZoneSystem.instance == null)
            {
                return;
            }
            ClassDef c = Current(p);
            if (c == null)
            {
                return;
            }
            long ownerId;
            string ownerName;
            if (!ClaimOwner(c, out ownerId, out ownerName))
            {
                // A class held without a claim, for example one picked while the rule was off, is
                // claimed now.
                Claim(p, c);
                return;
            }
            if (ownerId == p.GetPlayerID())
            {
                return;
            }
            // Clearing both keys removes the class and its cooldown, so the next pick counts as a
            // first, free pick. Publish then clears the name other clients see.
            p.m_customData.Remove(DataKey);
            p.m_customData.Remove(ChangedKey);
            Publish(p);
            Plugin.Log.LogInfo("Classes: " + p.GetPlayerName() + " lost " + c.Name + " to " + ownerName + " (one player per class).");
            p.Message(MessageHud.MessageType.Center, ownerName + " already holds " + c.Name + ". Pick another class (free): " + HowToChoose() + ".");
        }

        // Why this player may not take this class now, or null if they may.
        internal static string ChangeBlockReason(Player p, ClassDef target)
        {
            if (p == null || target == null)
            {
                return "No player.";
            }
            ClassDef cur = Current(p);
            // The same ClassDef object can be compared by reference, because Current resolves
            // through Find against the current All.
            if (cur == target)
            {
                return "This is already your class.";
            }
            // Checked before the change rules, so a taken class is refused even on a first pick.
            string owner = TakenBy(p, target);
            if (owner != null)
            {
                return target.Name + " is taken: " + owner + " holds it (one player per class).";
            }
            // The change rules apply only when a class is held. A first pick, or a re-pick after
            // the old class was removed from the config, skips cooldown and cost.
            if (cur != null)
            {
                if (!AllowChange.Value)
                {
                    return "Class changes are closed on this server.";
                }
                double left = DaysUntilChange(p);
                if (left > 0)
                {
                    return "You can change class again in " + FormatDays(left) + ".";
                }
                foreach (CostItem c in CostItems())
                {
                    // A cost item that did not resolve blocks every change, so a wrongly spelt
                    // prefab never lets a change go through for free.
                    if (c.Token == null)
                    {
                        return "The class change cost item '" + c.Prefab + "' isn't in the game (check the config).";
                    }
                    int have = p.GetInventory().CountItems(c.Token);
                    if (have < c.Amount)
                    {
                        return "Changing class costs " + c.Amount + " " + c.DisplayName + "; you carry " + have + ".";
                    }
                }
            }
            // Resting is checked last, so the player sees any other blocking reason first.
            return IsResting(p) ? null : RestFirstText(p);
        }

        internal static string FormatDays(double days)
        {
            // Examples: 0.03 gives 'a moment', 0.5 gives '12 in-game hours', 3 gives '3.0 in-game
            // days'.
            if (days < 0.05)
            {
                return "a moment";
            }
            if (days < 1)
            {
                return (days * 24).ToString("0", CultureInfo.InvariantCulture) + " in-game hours";
            }
            return days.ToString("0.0", CultureInfo.InvariantCulture) + " in-game days";
        }

        internal static string ChangeRulesText()
        {
            if (!AllowChange.Value)
            {
                return "You pick once: class changes are closed on this server.";
            }
            List<string> p = new List<string>();
            if (CostItems().Count > 0)
            {
                p.Add("costs " + CostText());
            }
            if (ChangeSkillLoss.Value)
            {
                p.Add("drops your old class's skills and professions to " + OutsideCap.Value);
            }
            if (ChangeCooldownDays.Value > 0)
            {
                // 'then' appears only when cost or skill loss comes before the lock.
                p.Add((p.Count > 0 ? "then " : "") + "locks your class for " + ChangeCooldownDays.Value.ToString("0.#", CultureInfo.InvariantCulture) + " in-game days");
            }
            string onePer = OnePerClass.Value ? " Each class belongs to one player at a time." : "";
            if (p.Count == 0)
            {
                return "Changing class later is free." + onePer;
            }
            string s = string.Join(", ", p.ToArray());
            // The last ', ' becomes ' and '. With cost and skill loss on: 'costs 500 Coins, drops
            // ... to 30 and then locks your class for 5 in-game days'. A cost with several items
            // as the only part becomes 'costs 500 Coins and 1 ...'.
            int last = s.LastIndexOf(", ", StringComparison.Ordinal);
            if (last > 0)
            {
                s = s.Substring(0, last) + " and " + s.Substring(last + 2);
            }
            return "Changing class later " + s + "." + onePer;
        }

        internal static string TryChoose(Player p, ClassDef c)
        {
            // Returns null on success; otherwise returns the reason, and nothing has been changed.
            string bad = ChangeBlockReason(p, c);
            if (bad != null)
            {
                return bad;
            }
            ClassDef cur = Current(p);
            string fromName;
            // Reads the raw stored name, so a saved class that no longer resolves can be told
            // apart from no class at all.
            p.m_customData.TryGetValue(DataKey, out fromName);
            if (cur != null)
            {
                // Items are taken only after ChangeBlockReason confirmed the player carries enough
                // of each.
                foreach (CostItem cost in CostItems())
                {
                    if (cost.Token != null)
                    {
                        p.GetInventory().RemoveItem(cost.Token, cost.Amount);
                    }
                }
                int dropped = DropOldSkills(p, cur.Picks, c);
                if (ZNet.instance != null)
                {
                    // Only a change is stamped. A first pick and a re-pick start no cooldown.
                    p.m_customData[ChangedKey] = ZNet.instance.GetTimeSeconds().ToString("R", CultureInfo.InvariantCulture);
                }
                Plugin.Log.LogInfo("Classes: " + p.GetPlayerName() + " changed class " + cur.Name + " -> " + c.Name + " (" + dropped + " skills dropped to the cap).");
            }
            else if (!String.IsNullOrEmpty(fromName))
            {
                // Their saved class no longer exists: all class-bound skills outside the new picks drop.
                int dropped = DropOldSkills(p, new HashSet<string>(GatedByName.Keys, StringComparer.OrdinalIgnoreCase), c);
                Plugin.Log.LogInfo("Classes: " + p.GetPlayerName() + " re-picked " + c.Name + " (old class '" + fromName + "' is gone; " + dropped + " skills dropped to the cap).");
            }
            else
            {
                Plugin.Log.LogInfo("Classes: " + p.GetPlayerName() + " picked " + c.Name + ".");
            }
            // The old claim is released before the new one is written, so a change never leaves
            // the player holding two classes.
            if (cur != null)
            {
                Release(p, cur);
            }
            if (OnePerClass.Value)
            {
                Claim(p, c);
            }
            // The name is stored before Publish, because Publish reads the class back through
            // Current.
            p.m_customData[DataKey] = c.Name;
            Publish(p);
            p.Message(MessageHud.MessageType.Center, "You are now a " + c.Name + ".");
            // Forces Tick's next throttled pass to run at once, so the claim, the published name
            // and the equipped weapons update straight away.
            nextCheck = 0f;
            return null;
        }

        private static int DropOldSkills(Player p, IEnumerable<string> fromPicks, ClassDef to)
        {
            // Returns 0 without touching skills when the setting is off.
            if (!ChangeSkillLoss.Value || fromPicks == null)
            {
                return 0;
            }
            int n = 0;
            Skills skills = p.GetSkills();
            float cap = OutsideCap.Value;
            foreach (string name in fromPicks)
            {
                // Picks the new class shares keep their level.
                if (to.Picks.Contains(name))
                {
                    continue;
                }
                GatedSkill g;
                if (!GatedByName.TryGetValue(name, out g))
                {
                    continue;
                }
                foreach (Skills.SkillType t in g.Types)
                {
                    Skills.Skill s = FindSkill(skills, t);
                    // Only levels above the cap are lowered, and the progress toward the next
                    // level is cleared. Example: cap 30 and Mining 55 give Mining 30. The count is
                    // per skill type, so a '+' group can add two.
                    if (s != null && s.m_level > cap)
                    {
                        s.m_level = cap;
                        s.m_accumulator = 0f;
                        n++;
                    }
                }
            }
            return n;
        }

        internal static void Publish(Player p)
        {
            ZNetView nv = NViewField == null ? null : NViewField.GetValue(p) as ZNetView;
            // Only the owner of the player's ZNetView may write its ZDO, so on other clients this
            // does nothing.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            ClassDef c = Current(p);
            string want = c == null ? "" : c.Name;
            // Writes only when the value differs, so the once-a-second call from Tick does not
            // rewrite an unchanged value.
            if (nv.GetZDO().GetString(ZdoKey, "") != want)
            {
                nv.GetZDO().Set(ZdoKey, want);
            }
        }

        internal static string PublishedClass(Player p)
        {
            if (p == null)
            {
                return null;
            }
            // Works for any player on any client, since it only reads the ZDO value the owner
            // published.
            ZNetView nv = NViewField == null ? null : NViewField.GetValue(p) as ZNetView;
            if (nv == null || !nv.IsValid())
            {
                return null;
            }
            string s = nv.GetZDO().GetString(ZdoKey, "");
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// State of Tick for the local player. CheckClaim and TryChoose run on the same thread, and
        /// TryChoose zeroes nextCheck.
        /// </summary>
        private static float nextCheck;
        private static Player lastPlayer;
        private static bool wasResting;
        private static float nextReminder;

        internal static void Tick()
        {
            // Cleared on every call, before any early return.
            Perks.InBlock = false;
            Player p = Player.m_localPlayer;
            if (!On || p == null)
            {
                // With classes off or no local player, an open panel or its input block is closed.
                if (ClassPanel.IsOpen || ClassPanel.InputBlocked)
                {
                    ClassPanel.Close();
                }
                return;
            }
            // A different local Player object resets the rest reminder and delays the first check
            // by 3 seconds.
            if (p != lastPlayer)
            {
                lastPlayer = p;
                wasResting = false;
                nextReminder = 0f;
                nextCheck = Time.time + 3f;
            }

            // The hotkey is read every frame, before the throttle below. It closes an open panel,
            // and it opens one only when CanOpen allows it and the player rests.
            if (Hotkey.Value.IsDown())
            {
                if (ClassPanel.IsOpen)
                {
                    ClassPanel.Close();
                }
                else if (CanOpen())
                {
                    if (IsResting(p))
                    {
                        ClassPanel.Open();
                    }
                    else
                    {
                        p.Message(MessageHud.MessageType.Center, RestFirstText(p));
                    }
                }
            }

            // The claim, publish and equipment pass runs at most once a second and is skipped
            // while the player is dead.
            if (Time.time < nextCheck || p.IsDead())
            {
                return;
            }
            nextCheck = Time.time + 1f;
            CheckClaim(p);
            Publish(p);
            if (All.Count == 0)
            {
                return;
            }

            bool resting = IsResting(p);
            // The reminder fires when the player starts resting without a class, at most once
            // every 60 seconds.
            if (resting && !wasResting && Current(p) == null && Time.time >= nextReminder)
            {
                nextReminder = Time.time + 60f;
                p.Message(MessageHud.MessageType.Center, "Choose your class: press " + HotkeyText() + ".");
            }
            wasResting = resting;

            // Unequip whatever the current class does not allow.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(p.GetInventory().GetEquippedItems()))
            {
                string why;
                if (!CanEquip(p, item, out why))
                {
                    p.UnequipItem(item);
                    p.Message(MessageHud.MessageType.Center, why);
                }
            }
        }

        private static bool CanOpen()
        {
            // Refuses while the player types in chat, console or other text fields, or while
            // another menu, shop, inventory or build menu is open, so the hotkey does not
            // interfere with them.
            if (All.Count == 0)
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput() || StoreGui.IsVisible() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible())
            {
                return false;
            }
            return true;
        }

        // Logs every weapon and shield by group, so names can be checked against the game.
        internal static void LogWeapons(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }
            Dictionary<Wpn, List<string>> groups = new Dictionary<Wpn, List<string>>();
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }
                ItemDrop.ItemData item = drop.m_itemData;
                Wpn w;
                // Shields are grouped by name straight away, and any other item that Classify
                // rejects is left out.
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    w = ShieldKind(prefab.name, item.m_shared.m_name);
                }
                else if (!Classify(item, out w))
                {
                    continue;
                }
                List<string> list;
                if (!groups.TryGetValue(w, out list))
                {
                    groups[w] = list = new List<string>();
                }
                list.Add(prefab.name);
            }
            // Every weapon group is logged, including empty ones as '(none)', so a group with no
            // matching item stands out.
            foreach (Wpn w in Enum.GetValues(typeof(Wpn)))
            {
                List<string> list;
                groups.TryGetValue(w, out list);
                Plugin.Log.LogInfo("Classes: " + WeaponName(w) + ": " + (list == null ? "(none)" : string.Join(", ", list.ToArray())));
            }
        }

        internal static void LogSkills(Player p)
        {
            if (p == null || GetSkillDefMethod == null)
            {
                return;
            }
            List<string> found = new List<string>();
            List<string> missing = new List<string>();
            foreach (KeyValuePair<Skills.SkillType, GatedSkill> kv in GatedByType)
            {
                object def = null;
                try
                {
                    // GetSkillDef returns no definition for a type the game does not know; an
                    // exception from the call also counts as missing.
                    def = GetSkillDefMethod.Invoke(p.GetSkills(), new object[] { kv.Key });
                }
                catch (Exception)
                {
                }
                // Entries read 'Name (number)', or 'Name/Type (number)' for a '+' group, so each
                // member of a group and its numeric id can be checked.
                string id = kv.Value.Name + (kv.Value.Types.Count > 1 ? "/" + kv.Key : "") + " (" + (int)kv.Key + ")";
                (def == null ? missing : found).Add(id);
            }
            // Warns when the replaced Professions plugin is still loaded.
            if (Chainloader.PluginInfos.ContainsKey(ProfessionsGuid))
            {
                Plugin.Log.LogWarning("Classes: Smoothbrain Professions is still installed. TelbeVik classes replace it; remove it from the profile.");
            }
            Plugin.Log.LogInfo("Classes: class-bound skills found: " + string.Join(", ", found.ToArray()));
            if (missing.Count > 0)
            {
                Plugin.Log.LogWarning("Classes: these class-bound skills are not skills in this game (mod missing or name wrong): " + string.Join(", ", missing.ToArray()));
            }
        }
    }
}
