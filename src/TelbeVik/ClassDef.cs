using System;
using System.Collections.Generic;

namespace TelbeVik
{
    // The weapon groups a class line can name, in the order the weapon log lists them.
    internal enum Wpn
    {
        Swords, Greatswords, Axes, Battleaxes, Maces, Sledges, Knives, Atgeirs, Fists,
        Spears, Crossbows, Bows, Elemental, Blood, Buckler, Round, Tower
    }

    // One parsed class line.
    internal sealed class ClassDef
    {
        internal string Name;
        // In the line's order; the tagline and emblem take the first ones.
        internal readonly List<Wpn> Weapons = new List<Wpn>();
        // Every pick by its list name, ignoring case as the Professions and Skills lists do.
        internal readonly HashSet<string> Picks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Professions = new List<string>();
        internal readonly List<string> Skills = new List<string>();
        internal PerkId Perk;
    }

    // One entry of the Professions or Skills list: a single skill, or a + group shown by its first name.
    internal sealed class GatedSkill
    {
        internal string Name;
        internal bool IsProfession;
        internal readonly List<Skills.SkillType> Types = new List<Skills.SkillType>();
    }
}
