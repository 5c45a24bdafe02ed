using System.IO;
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

        internal static Player Player { get { return Loader.LocalPlayer; } }

        // Forces the static constructor to run.
        internal static void Up()
        {
        }
    }
}
