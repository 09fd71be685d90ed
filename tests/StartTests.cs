/*
 * Tests plug-in startup, language choice and the join handshake. A plain boot must write every
 * listed setting into the plug-in's .cfg, patch PlayerKillScore.AddKillScore and Weapon.Shoot
 * through Harmony, create the managers and the AutoTest object, and throw nothing. The language
 * setting picks the translation used for a formatted key, and an unknown key comes back unchanged.
 * A client sending the same build gets a ModHello back and stays connected, while a client sending
 * any other build is kicked.
 */
using System.IO;
using System.Linq;
using BranoVo;
using FishNet;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Fortress.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsWithConfigPatchesAndManagers()
        {
            Boot.Game();
            var cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, FortressPlugin.GUID + ".cfg"));
            foreach (var key in new[] { "Language", "Unlock", "CoreMaxHp", "Build", "Net", "Unstuck", "TeamMarkers", "Tips", "TestKeys", "VerboseLogs", "CorpseCap", "HandDamage" })
                Assert.Contains(key + " = ", cfg);
            var patched = Harmony.GetAllPatchedMethods().ToList();
            Assert.Contains(AccessTools.Method(typeof(PlayerKillScore), nameof(PlayerKillScore.AddKillScore)), patched);
            Assert.Contains(AccessTools.Method(typeof(Weapon), nameof(Weapon.Shoot)), patched);
            Assert.True(Siege.Instance && Loot.Instance && BuildSystem.Instance && FortressIsland.Instance && Weapons.Instance && VaultUI.Instance && Object.FindObjectOfType<AutoTest>());
            Assert.Equal(0, Host.Exceptions);
        }

        [Theory]
        [InlineData("English", "Best: 7 waves")]
        [InlineData("TraditionalChinese", "最高紀錄：7 波")]
        [InlineData("SimplifiedChinese", "最高纪录：7 波")]
        public void LanguageSettingPicksTheColumn(string language, string best)
        {
            Boot.Game(("General", "Language", language));
            Assert.Equal(best, L10n.T("resultBest", 7));
            Assert.Equal("noSuchKey", L10n.T("noSuchKey"));
        }

        [Fact]
        public void HandshakeWelcomesTheSameBuildAndKicksAnother()
        {
            Boot.Game();
            var same = FishNet.NetworkHost.AddRemoteClient();
            var other = FishNet.NetworkHost.AddRemoteClient();
            Boot.Run(0.2f);
            same.Send(new ModHello { Build = VersionCheck.Build });
            // "0.2.7-old" only needs to differ from VersionCheck.Build.
            other.Send(new ModHello { Build = "0.2.7-old" });
            // Four seconds gives the server time to reply to one client and kick the other.
            Boot.Run(4f);
            Assert.Equal(VersionCheck.Build, same.Last<ModHello>().Build);
            Assert.False(same.Kicked);
            Assert.True(other.Kicked);
        }
    }
}
