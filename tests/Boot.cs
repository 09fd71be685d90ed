// Boots the stand-in game with the plug-in the way the example does: a fresh BepInEx folder, BepInEx's chainloader
// loading FortressPlugin, an offline lobby hosted on a save and the local player.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BranoVo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fortress.Tests
{
    public static class Boot
    {
        public static string Root;
        /// A scenario for AutoTest: written as fortress-autotest.txt before the next boot.
        public static string AutoTestScenario;

        /// Starts everything anew; `config` lines (section, key, value) are written to the plug-in's .cfg first.
        public static Player Game(params (string section, string key, string value)[] config)
        {
            Host.Reset();
            // A menu left open or a reveal left playing by the last test would block this one: the mod keeps those in
            // statics, as nothing in a game ever destroys its components.
            foreach (var t in typeof(FortressPlugin).Assembly.GetTypes())
                foreach (var name in new[] { "IsOpen", "Playing" })
                    t.GetProperty(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.SetValue(null, false);
            FortressIsland.ForceForTest = false;   // set by AutoTest
            ManualLogSource.Errors = 0;
            Root = Path.Combine(Path.GetTempPath(), "fortress-tests", Guid.NewGuid().ToString("N"), "BepInEx");
            Paths.SetRoot(Root);
            SaveSystem.Dir = Path.Combine(Root, "..", "game-saves");
            if (config.Length > 0)
            {
                var cfg = "";
                foreach (var c in config) cfg += $"[{c.section}]\n{c.key} = {c.value}\n\n";
                File.WriteAllText(Path.Combine(Paths.ConfigPath, FortressPlugin.GUID + ".cfg"), cfg);
            }
            return Start();
        }

        /// The game and the plug-in start again on the same BepInEx folder and save, as after a crash.
        public static Player Restart()
        {
            Host.Reset();
            Paths.SetRoot(Root);
            SaveSystem.Dir = Path.Combine(Root, "..", "game-saves");
            return Start();
        }

        static Player Start()
        {
            if (AutoTestScenario != null) File.WriteAllText(Path.Combine(Root, "fortress-autotest.txt"), AutoTestScenario);
            AutoTestScenario = null;
            GameHost.Menu();
            Chainloader.Load(typeof(FortressPlugin));
            var me = GameHost.Start("Test");
            Host.Run(0.5f);
            return me;
        }

        public static void Run(float seconds) => Host.Run(seconds);

        /// Runs frames until the condition holds, failing after the given game seconds.
        public static void Until(Func<bool> done, float seconds, string what)
        {
            for (float t = 0; t < seconds; t += Host.Step) { if (done()) return; Host.Frame(); }
            Assert.True(done(), "timed out waiting for " + what);
        }
    }
}
