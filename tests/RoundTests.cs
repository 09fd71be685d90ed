/*
 * Tests the fortress round on an island unlocked through settings. A round is started at the core
 * or at the lighthouse door and driven with the plug-in's debug hooks: skipping build time,
 * killing everything, jumping waves and test keys. Outcomes are read from the RoundResult that a
 * remote client receives, from money, the saved run and chat. The final test calls the
 * wave-composition functions directly with a seeded Random.
 */
using System.IO;
using System.Linq;
using BranoVo;
using FishNet;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Fortress.Tests
{
    public class RoundTests
    {
        /// <summary>
        /// P is short for the plug-in instance used by every test here.
        /// </summary>
        static FortressPlugin P => FortressPlugin.Instance;

        /// <summary>
        /// Unlike the island tests, the reveal is not marked seen and the player is not moved.
        /// testKeys false lets one test check that keys are refused without the setting.
        /// </summary>
        static Player OnIsland(bool testKeys = true)
        {
            var me = Boot.Game(("Island", "Unlock", "Always"), ("Test", "TestKeys", testKeys ? "true" : "false"));
            Boot.Until(() => FortressIsland.Instance.Exists, 10f, "the island");
            return me;
        }

        /// <summary>
        /// Teleports one unit above the lighthouse door, uses the door and waits up to 8 s for the
        /// gate countdown to start the round.
        /// </summary>
        static void StartAtDoor(Player me)
        {
            var door = Object.FindObjectOfType<LighthouseDoor>();
            me.LocalTeleport(door.transform.position + Vector3.up);
            door.Interact(me);
            Boot.Until(() => P.Running, 8f, "the gate countdown");
        }

        /// <summary>
        /// Skips the build phase and waits until the wave has begun with at least one enemy alive.
        /// </summary>
        static void FightWave()
        {
            P.SkipBuildTime();
            Boot.Until(() => !P.InBuildTime && FortressPlugin.Alive.Count > 0, 5f, "the wave");
        }

        /// Kills what comes until the wave is over (the spawner lets a walker in every 0.35 s).
        static void ClearWave() => Boot.Until(() => { P.DebugKillAll(); return P.InBuildTime || !P.Running; }, 40f, "the wave cleared");

        [Fact]
        public void DoorStartsARoundAndF9EndsIt()
        {
            var me = OnIsland();
            // The remote client is added before the round starts, so it is connected to receive
            // the RoundResult at the end.
            var client = NetworkHost.AddRemoteClient();
            StartAtDoor(me);
            Boot.Run(0.3f);
            // Just after the door starts the round, the siege view is on, the build phase is
            // running and no wave has been played. F9 must then stop the round, close the view and
            // send the client a result table.
            Assert.True(Siege.Instance.View.Active && P.InBuildTime && P.WaveNow == 0);
            P.TestKey(Key.F9);
            Boot.Run(0.5f);
            Assert.False(P.Running);
            Assert.False(Siege.Instance.View.Active);
            Assert.NotNull(client.Last<RoundResult>().Table);
        }

        [Fact]
        public void WaveSpawnsTaggedWalkersAndAClearedWavePaysAndCheckpoints()
        {
            OnIsland();
            P.StartRound(FortressIsland.Instance.CorePos);
            int money = MoneyManager.Money;
            FightWave();
            // Waits until the whole first wave is alive. Every enemy must be at the full HP
            // recorded in MaxHpOf, and the game's enemy list must hold exactly WaveSize(1) of
            // them.
            Boot.Until(() => FortressPlugin.Alive.Count == FortressPlugin.WaveSize(1), 10f, "the whole wave");
            Assert.All(FortressPlugin.Alive, c => Assert.Equal(c._hp.Value, P.MaxHpOf[c]));
            Assert.Equal(FortressPlugin.WaveSize(1), Enemies.Instance.ServerAll.Count());
            // Clearing the wave must leave WaveNow at 1 and pay at least WaveBonus(1). Taking a
            // Runner's corpse must return Siege.Money of its catalogue reward, and a run
            // checkpoint must exist.
            ClearWave();
            Assert.Equal(1, P.WaveNow);
            Assert.True(MoneyManager.Money - money >= FortressPlugin.WaveBonus(1));
            Assert.Equal(Siege.Money(EnemyCatalog.Of(EnemyKind.Runner).Reward), FortressNet.Instance.ServerTakeCorpse(FortressNet.Instance.ServerCorpses().First()));
            Assert.True(RunSave.Exists);
            // A short press of N marks the player ready, which must end the build phase and start
            // wave 2 within 2 s.
            Keyboard.current.Set(Key.N, true);
            Boot.Run(0.1f);
            Keyboard.current.Set(Key.N, false);
            Boot.Until(() => !P.InBuildTime && P.WaveNow == 2, 2f, "the ready key");
        }

        [Fact]
        public void EveryTenthWaveBringsItsBoss()
        {
            OnIsland();
            Bosses.GraceUsed = true;   // by the last run's boss
            P.StartRound(FortressIsland.Instance.CorePos);
            // Starting a round must clear the grace flag set above.
            Assert.False(Bosses.GraceUsed);
            // After a jump to wave 20, the boss that appears must be an Urchin, its title card
            // must show, and no exception may have reached the host.
            P.DebugJumpToWave(20);
            FightWave();
            Assert.Contains(Bosses.Instance.All, b => b.IsBoss && b.Kind == EnemyKind.Urchin);
            Boot.Until(() => UnityEngine.UI.UiHost.VisibleTexts().Contains("『Sovereign of Ten Thousand Spikes』"), 5f, "the boss card");
            Assert.Equal(0, Host.Exceptions);
        }

        [Fact]
        public void StormOfALateBossEntranceGivesBackTheFogItFound()
        {
            OnIsland();
            // Fog is set to a known 0.02 before the round. After the wave 60 entrance's camera
            // take ends and 3 s pass, the density must be back at 0.02 to five decimals.
            float fog = RenderSettings.fogDensity = 0.02f;
            P.StartRound(FortressIsland.Instance.CorePos);
            P.DebugJumpToWave(60);
            FightWave();
            Boot.Until(() => Reveal.Playing, 5f, "the entrance's camera take");
            Boot.Until(() => !Reveal.Playing, 20f, "the take's end");
            Boot.Run(3f);
            Assert.Equal(fog, RenderSettings.fogDensity, 5);
        }

        [Theory]
        [InlineData("core")]
        [InlineData("wipe")]
        [InlineData("victory")]
        [InlineData("stop")]
        public void RoundEndsAndSettles(string how)
        {
            var me = OnIsland();
            var client = NetworkHost.AddRemoteClient();
            P.StartRound(FortressIsland.Instance.CorePos);
            // Runs that do not end in victory jump to wave 3 and report 2 waves, because the wave
            // in progress is not counted. A victory run jumps to wave 100 and reports 100.
            P.DebugJumpToWave(how == "victory" ? 100 : 3);
            FightWave();
            int money = MoneyManager.Money;
            // Each case ends the round in its own way: the core takes its full max HP, the only
            // player takes 100000 damage, the last wave is cleared, or F9 is pressed.
            if (how == "core") Siege.Instance.ServerDamageCoreForTest(Siege.Instance.CoreMax);
            if (how == "wipe") Server.Instance.HitPlayer(me, 100000, Vector3.zero, me.transform.position, 0);
            if (how == "victory") ClearWave();
            if (how == "stop") P.TestKey(Key.F9);
            Boot.Until(() => !P.Running, 3f, "the end of the round");
            Boot.Run(0.2f);
            var r = client.Last<RoundResult>();
            Assert.Equal(how == "core", r.CoreLost);
            Assert.Equal(how == "victory", r.Victory);
            Assert.Equal(how == "victory" ? 100 : 2, r.Waves);
            // The base payout must equal SettleBonus of the reported waves. The money gained must
            // cover both the base and the bonus, and the siege view must be closed afterwards.
            Assert.Equal(FortressPlugin.SettleBonus(r.Waves), r.SettleBase);
            Assert.True(r.Practice);   // the jump is a test key
            Assert.Equal(0, r.Wins);
            Assert.True(MoneyManager.Money - money >= r.SettleBase + r.SettleBonus);
            Assert.False(Siege.Instance.View.Active);
        }

        [Fact]
        public void CheckpointedRunResumesAtItsWaveButAPracticeRunLeavesNone()
        {
            OnIsland();
            P.StartRound(FortressIsland.Instance.CorePos);
            FightWave();
            // After one cleared wave and a restart, the new round resumes with WaveNow 1, and chat
            // names wave 2 as the next one.
            ClearWave();
            Boot.Restart();
            Boot.Until(() => FortressIsland.Instance.Exists, 10f, "the island");
            P.StartRound(FortressIsland.Instance.CorePos);
            Assert.Equal(1, P.WaveNow);
            Assert.Contains(ChatManager.Messages, m => m.Contains("Saved run resumed: wave 2"));
            // The jump makes this a practice run. Clearing it and restarting must start again at
            // wave 0, so the earlier checkpoint is gone as well.
            P.DebugJumpToWave(4);
            FightWave();
            ClearWave();
            Boot.Restart();
            Boot.Until(() => FortressIsland.Instance.Exists, 10f, "the island");
            P.StartRound(FortressIsland.Instance.CorePos);
            Assert.Equal(0, P.WaveNow);
        }

        [Fact]
        public void TestKeysNeedTheSettingAndAClientsKeyRunsOnTheHost()
        {
            OnIsland(testKeys: false);
            int money = MoneyManager.Money;
            // With TestKeys off, an F5 request sent to the host changes no money, and no "Test
            // keys" hint is visible.
            P.HostTestKey(new TestKeyRequest { Key = (int)Key.F5 });
            Assert.Equal(money, MoneyManager.Money);
            Assert.DoesNotContain(UnityEngine.UI.UiHost.VisibleTexts(), t => t.StartsWith("Test keys"));

            // A second boot with keys on. Clicking "click here" opens the cheat menu, which blocks
            // input.
            var me = OnIsland();
            Assert.True(UnityEngine.UI.UiHost.Click("click here"));
            Boot.Run(0.1f);
            Assert.True(CheatMenu.IsOpen && me.BlockInputs);
            money = MoneyManager.Money;
            // A remote client's Shift+F5 request runs on the host and adds exactly
            // Siege.Money(5_000_000).
            NetworkHost.AddRemoteClient().Send(new TestKeyRequest { Key = (int)Key.F5, Shift = true });
            Boot.Run(0.2f);
            Assert.Equal(money + Siege.Money(5_000_000), MoneyManager.Money);
            // Escape must close the cheat menu without pausing.
            Keyboard.current.Set(Key.Escape, true); Boot.Run(0.1f); Keyboard.current.Set(Key.Escape, false);
            Assert.False(CheatMenu.IsOpen || PauseManager.IsPaused);
        }

        [Fact]
        public void AutoTestRunsTheNamedScenarioAndWritesItsReport()
        {
            // The scenario name is set before the boot so the game picks it up as it starts. The
            // test waits up to 120 s for the report in Boot.Root.
            Boot.AutoTestScenario = "probe";
            Boot.Game();
            var report = Path.Combine(Boot.Root, "fortress-autotest-report.txt");
            Boot.Until(() => File.Exists(report), 120f, "the report");
            Assert.Contains("scenario = probe", File.ReadAllText(report));
        }

        [Fact]
        public void WavesGrowInKindsEliteOnFivesAndBossesComeInOrder()
        {
            // Seed 1 makes the random wave mixes repeatable. Wave 1 must be all non-elite Runners.
            var rng = new System.Random(1);
            Assert.All(FortressPlugin.Composition(1, rng), e => Assert.Equal((EnemyKind.Runner, false), e));
            var w15 = FortressPlugin.Composition(15, rng);
            Assert.Equal(FortressPlugin.WaveSize(15), w15.Count);
            // A quarter of wave 15 is elite, using integer division. For example, a wave of 23 has
            // 5 elites.
            Assert.Equal(w15.Count / 4, w15.Count(e => e.elite));
            // No wave up to 100 may use puppet kinds or Mini. Tank joins at wave 8, not 7.
            Assert.DoesNotContain(FortressPlugin.KindsFor(100), k => EnemyCatalog.IsPuppet(k) || k == EnemyKind.Mini);
            Assert.Contains(EnemyKind.Tank, FortressPlugin.KindsFor(8));
            Assert.DoesNotContain(EnemyKind.Tank, FortressPlugin.KindsFor(7));
            // Wave 110 must bring the same boss as wave 10.
            Assert.Equal(new[] { EnemyKind.Warden, EnemyKind.Eye, EnemyKind.Warden },
                new[] { 10, 100, 110 }.Select(EnemyCatalog.BossFor));
        }
    }
}
