/*
 * Checks one plugin startup from end to end: the config file has every section, and the log shows
 * no failure and the expected setup counts. The guard's first text deferral must come after
 * Awake's last line, and Harmony must have patched more than 30 methods.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace TelbeVik.Tests
{
    public class StartTests
    {
        [Fact]
        public void Awake_BindsEverySection_AppliesPatches_AndLogsSetup()
        {
            World.Up();
            // Reads the config file as written to disk, so the sections must really have been
            // bound.
            string cfg = File.ReadAllText(Path.Combine(World.ConfigFolder, Plugin.PluginGuid + ".cfg"));
            foreach (string section in new[] { "1 - Steam Deck Guard", "3 - Classes", "4 - Class Perks", "5 - Ships", "6 - Skills", "7 - Comfort", "8 - Good Sleep" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.DoesNotContain(Logger.Lines, l => l.Contains("failed"));
            Assert.Contains(Logger.Lines, l => l.Contains("Classes: 12 classes, 16 class-bound skills and professions."));
            Assert.Contains(Logger.Lines, l => l.Contains("Skills: tuned 5 of 5 game formulas"));
            // Awake reads no game text: the guard's first deferral comes from the game's own startup, after it.
            int awakeDone = Logger.Lines.FindIndex(l => l.Contains("Skills: tuned"));
            Assert.True(Logger.Lines.FindIndex(l => l.Contains("asked for game text")) > awakeDone);
            Assert.True(HarmonyLib.Harmony.GetAllPatchedMethods().Count() > 30);
        }
    }
}
