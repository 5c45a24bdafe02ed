using System.IO;
using System.Linq;
using TelbeVikHost;
using UnityEngine;
using Xunit;

// Harmony patches and the game's state are process-wide: one loaded plugin, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelbeVik.Tests
{
    // The plugin loaded once, the way stubs/Host loads it.
    internal static class World
    {
        internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "telbevik-tests-" + System.Guid.NewGuid().ToString("N"));

        static World()
        {
            Loader.Start(ConfigFolder);
            Frame.RunFor(4f, 0.1f);
        }

        private static long nextId = 2000;

        /// <summary>
        /// A fresh local player spawned into the world in place of the last one, who leaves it.
        /// The plugin's per-second checks start 3 s after a new local player appears.
        /// </summary>
        internal static Player NewPlayer(string name = "Tester")
        {
            Up();
            Player old = Player.m_localPlayer;
            Player.m_localPlayer = null;
            if (old != null) Object.Destroy(old.gameObject);
            Frame.EndOfFrame();
            return Loader.Spawn(name, ++nextId);
        }

        /// <summary>Adds the game's Resting effect, as sitting by a fire under a roof does.</summary>
        internal static void Rest(Player p)
        {
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectResting);
        }

        internal static Skills.Skill Skill(Player p, Skills.SkillType t)
        {
            return p.GetSkills().GetSkillList().First(s => s.m_info.m_skill == t);
        }

        // Forces the static constructor to run.
        internal static void Up()
        {
        }
    }
}
