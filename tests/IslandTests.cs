// The island and what runs around it, through the plug-in in the stand-in game: the island with its reveal and ladder,
// the game-rule patches, the keeper menu, tips and the help book, markers, unstuck, hotbar badges and the perf log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BranoVo;
using FishNet;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Fortress.Tests
{
    /// <summary>
    /// Each test boots a fresh game through Boot and drives it only through simulated keys, mouse,
    /// remote clients and direct plug-in calls, then checks the state the plug-in exposes. The
    /// static helpers below hold no state of their own.
    /// </summary>
    public class IslandTests
    {
        /// <summary>
        /// Extra (section, key, value) settings are appended after the two island defaults, so a
        /// test can add keys such as HandDamage or TestKeys. The helper then waits for the island
        /// and the lighthouse, puts the player at the island's respawn point and lets half a second
        /// run.
        /// </summary>
        static Player OnIsland(params (string, string, string)[] extra)
        {
            var me = Boot.Game(new[] { ("Island", "Unlock", "Always"), ("Island", "RevealSeen", "true") }.Concat(extra).ToArray());
            // The lighthouse is waited for as well because the ladder and unstuck tests read
            // Siege.Instance.Lighthouse as soon as this helper returns.
            Boot.Until(() => FortressIsland.Instance.Exists && Siege.Instance.Lighthouse, 2f, "the island");
            me.LocalTeleport(FortressIsland.Instance.RespawnPos, 0f, true);
            Boot.Run(0.5f);
            return me;
        }

        /// <summary>
        /// One host step with the key down and one with it up, so the key is seen pressed for
        /// exactly one step and then released.
        /// </summary>
        static void Press(Key key) { Keyboard.current.Set(key, true); Boot.Run(Host.Step); Keyboard.current.Set(key, false); Boot.Run(Host.Step); }

        /// <summary>
        /// The same press-and-release for mouse button 0, one host step each.
        /// </summary>
        static void Click() { Mouse.current.Set(0, true); Boot.Run(Host.Step); Mouse.current.Set(0, false); Boot.Run(Host.Step); }

        /// <summary>
        /// Sends the matching build in a ModHello before spawning, so the handshake that kicks
        /// other builds leaves this client alone. Then it spawns a player named "Mate" at the given
        /// point.
        /// </summary>
        static Player Mate(Vector3 at)
        {
            var client = NetworkHost.AddRemoteClient();
            client.Send(new ModHello { Build = VersionCheck.Build });
            var mate = GameHost.SpawnPlayer(client.Connection, "Mate");
            mate.LocalTeleport(at, 0f, true);
            return mate;
        }

        /// <summary>
        /// Drops the height so that distances are compared on the ground plane only.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// A substring match over every visible text, so a label with a count or name around it
        /// still matches.
        /// </summary>
        static bool Shows(string text) => UiHost.VisibleTexts().Any(t => t.Contains(text));

        [Fact]
        public void FinalBossUnlocksTheFurnishedIslandAndHeldSpaceSkipsItsReveal()
        {
            // Booted without the Unlock setting, the island must not exist until the
            // FinalBossKilled flag is set. After that it must appear more than 200 units from the
            // base island, with four keepers in this exact order, a rack carrying a RecordBoard
            // child, and a pool that holds the point (-14, 1, 4) from its centre but not the
            // centre itself.
            Boot.Game();
            var island = FortressIsland.Instance;
            Boot.Run(1f);
            Assert.False(island.Exists);
            NPCManager.Instance.FinalBossKilled = true;
            Boot.Until(() => island.Exists, 1f, "the island");
            Assert.True((island.Center - Island.IslandPos).magnitude > 200f);
            Assert.Equal(new[] { "Market", "Smith", "Vault", "Lighthouse" }, island.Keepers.Select(k => k.Role));
            Assert.True(island.Rack && island.Rack.root.Find("RecordBoard"));
            Assert.True(island.InPool(island.Center + new Vector3(-14f, 1f, 4f)));
            Assert.False(island.InPool(island.Center + Vector3.up));
            Boot.Until(() => Reveal.Playing, 5f, "the reveal");
            // Space stays held for the whole wait and is released only after Reveal.Playing turns
            // false, because the skip is tested with a held key rather than a single press.
            Keyboard.current.Set(Key.Space, true);
            Boot.Until(() => !Reveal.Playing, 4f, "the reveal skipped");
            Keyboard.current.Set(Key.Space, false);
            // After the skip, the reveal must be stored as seen, the island's Sink must be 0 and
            // the unlock notice must be on screen.
            Boot.Run(1.5f);
            Assert.True(Reveal.Seen.Value);
            Assert.Equal(0f, island.Sink);
            Assert.True(Shows(L10n.T("islandUnlocked")));
        }

        [Fact]
        public void LadderTakesAPlayerWalkingIntoItUpToTheGallery()
        {
            var me = OnIsland();
            var lh = Siege.Instance.Lighthouse;
            // The ladder's foot is 2.9 units along the lighthouse's local -x and 1.2 units up. The
            // yaw turns the player toward the tower, so holding W walks straight into the ladder.
            var foot = lh.TransformPoint(new Vector3(-2.9f, 1.2f, 0f));
            me.LocalTeleport(foot, Quaternion.LookRotation(Flat(lh.position - foot)).eulerAngles.y, true);
            Boot.Run(1f);
            // W stays held through both waits. The climb must begin within 1 s and show the "[W]
            // up" hint, and it then has 4 s to reach the top, where Ladder.Climbing turns off.
            Keyboard.current.Set(Key.W, true);
            Boot.Until(() => Ladder.Climbing, 1f, "a hold on the ladder");
            Assert.True(Shows("Ladder: [W] up"));
            Boot.Until(() => !Ladder.Climbing, 4f, "the top of the ladder");
            Keyboard.current.Set(Key.W, false);
            Boot.Run(0.5f);
            Assert.True(me.Movement.Grounded);
            // At the top the player must be grounded, with a height in the lighthouse's local
            // space between 4.36 and 6 units.
            Assert.InRange(lh.InverseTransformPoint(me.Transform.position).y, 4.36f, 6f);
        }

        [Fact]
        public void RoundPatchesScaleFistsCreditBlastsThinPopupsAndKeepTheDownedAtTheFortress()
        {
            // With HandDamage 3, the 4-point hit below must take 4 × 3 = 12 HP off the runner.
            var me = OnIsland(("Balance", "HandDamage", "3"));
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            // A second player is placed 3 units away so that downing only the local player later
            // does not end the round. The round stops only after the mate is downed too.
            var mate = Mate(island.RespawnPos + Vector3.right * 3f);
            plugin.StartRound(island.CorePos);
            Boot.Run(0.5f);

            var hit = plugin.ServerSpawnMinion(EnemyKind.Runner, island.CorePos + new Vector3(9f, 0f, 9f));
            int hp = hit.Hp;
            Server.Instance.HitCreature(hit, me, 4, Vector3.zero);
            Assert.Equal(hp - 12, hit.Hp);

            var blasted = plugin.ServerSpawnMinion(EnemyKind.Runner, island.CorePos + new Vector3(-9f, 0f, 9f));
            // PlayerWhoForcedExplosion credits the blast to this player. The stats table is then
            // expected to hold exactly one kill under the player's SteamName.
            var bomb = (Explosive)ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable("dynamite"), blasted.transform.position, Quaternion.identity);
            bomb.PlayerWhoForcedExplosion = me;
            bomb.Explode();
            blasted.ServerChangeHp(blasted.Hp);
            Boot.Run(0.2f);
            Assert.Equal(1, Stats.Parse(Stats.Table()).Single(r => r.Name == me.SteamName).Kills);

            // Two kill scores in a row must leave a single entry in the private _killScoreQueue,
            // which is read through Harmony's Traverse.
            me.KillScore.AddKillScore(5, "a");
            me.KillScore.AddKillScore(5, "b");
            Assert.Single(Traverse.Create(me.KillScore).Field<Queue<string>>("_killScoreQueue").Value);

            // 1000 damage downs the player. With the mate still standing, a click 1.5 s later must
            // leave the player dead and put the downNoGiveUp notice in chat.
            Server.Instance.HitPlayer(me, 1000, Vector3.zero, me.Transform.position, 0);
            Boot.Run(1.5f);
            Click();
            Assert.True(me.Dying.IsDead);
            Assert.Contains(ChatManager.Messages, m => m.Contains(L10n.T("downNoGiveUp")));

            // Downing the mate must end the round and close the siege view. A click then brings
            // the player back within 1 unit of the respawn point. After 4 s, the first boat's
            // hidden rig must be within 0.5 units of the berth on the ground plane.
            Server.Instance.HitPlayer(mate, 1000, Vector3.zero, mate.Transform.position, 0);
            Boot.Until(() => !plugin.Running && !Siege.Instance.ViewActive, 2f, "the wipe");
            Click();
            Assert.False(me.Dying.IsDead);
            Assert.True((me.Transform.position - island.RespawnPos).magnitude < 1f);
            var boat = BoatManager.Instance.Boats[0].HiddenPhysicsRig;
            Boot.Run(4f);
            Assert.True(Flat(boat.position - island.BerthPos).magnitude < 0.5f);
        }

        [Fact]
        public void PuppetRadarAndSavePatchesChangeTheGamesMethods()
        {
            var me = OnIsland(("Test", "TestKeys", "true"));
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            plugin.StartRound(island.CorePos);
            Boot.Run(0.5f);
            // The boss bar is asked to show but must stay hidden while a round runs.
            PlayerUI.ToggleBossUI(true);
            Assert.False(PlayerUI.BossUIShown);
            // F1 works only because TestKeys is on here. The boss body it brings must ignore a
            // 50-point hit, stay kinematic when asked not to be, and keep its place 3 units under
            // the island when the game's under-level rescue runs.
            plugin.TestKey(Key.F1);
            Boot.Until(() => Bosses.Instance.All.Any(b => b.IsBoss), 3f, "the boss after its entrance");
            var body = Bosses.Instance.All.Single(b => b.IsBoss).Body;
            int hp = body.Hp;
            Server.Instance.HitCreature(body, me, 50, Vector3.zero);
            Assert.Equal(hp, body.Hp);
            body.RigidbodySync.SetKinematic(false);
            Assert.True(body.Rig.isKinematic);
            var under = island.Center + new Vector3(5f, -3f, 5f);
            body.transform.position = under;
            Assert.False(DazedUtils.TryMoveItemFromUnderLevel(body));
            Assert.Equal(under, body.transform.position);

            // After one second, the radar must carry at least one visible image whose red channel
            // is full and whose blue channel is below 0.2.
            var radar = UnityEngine.Object.FindObjectOfType<RadarUI>();
            Boot.Run(1f);
            Assert.Contains(radar.GetComponentsInChildren<Image>(), i => i.color.r == 1f && i.color.b < 0.2f && i.color.a > 0f);

            // Saving must post vaultSaved and write the vault file named after the save "Test".
            // Deleting that save must leave exactly one "deleted-Test-*" copy in the backups
            // folder.
            SaveManager.SaveServer(false);
            Assert.Contains(ChatManager.Messages, m => m.Contains(L10n.T("vaultSaved")));
            Assert.True(File.Exists(Path.Combine(Paths.BepInExRootPath, "fortress-vault", "Test.txt")));
            SaveManager.DeleteSave("Test");
            Assert.Single(Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "fortress-backups"), "deleted-Test-*"));
        }

        [Fact]
        public void KeeperSellsAnUpgradeResetsTheTreeAndSkipsTenWaves()
        {
            var me = OnIsland();
            var keeper = FortressIsland.Instance.Keepers.Single(k => k.Role == "Lighthouse");
            var loot = Loot.Instance;
            // ServerRecord(120) fills the vault with souls to spend. From here on, only changes
            // from the count read next are checked.
            loot.ServerRecord(120);
            int souls = loot.Vault.Souls;
            keeper.GetComponentInChildren<KeeperTalk>().Interact(me);
            Boot.Run(0.5f);
            // The open menu must block input. Turning the camera's mouse off must still leave the
            // cursor unlocked while the menu is up.
            Assert.True(KeeperMenu.IsOpen && me.BlockInputs);
            PlayerCamera.ToggleMouse(false);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // The first reset click only asks for confirmation, so SoulsSpent stays the same. The
            // confirm button is labelled with the spent count and refunds all of it. For example,
            // a buy costing 3 of 10 souls gives (3, 7), and the confirm returns (0, 10).
            Assert.True(UiHost.Click(L10n.T("soulUpBuy")));
            int spent = loot.Vault.SoulsSpent;
            Assert.True(spent > 0 && loot.Vault.Souls == souls - spent);
            Assert.True(UiHost.Click(L10n.T("soulResetBtn")));
            Assert.Equal(spent, loot.Vault.SoulsSpent);
            Assert.True(UiHost.Click(L10n.T("soulResetConfirm", spent)));
            Assert.Equal((0, souls), (loot.Vault.SoulsSpent, loot.Vault.Souls));

            FortressPlugin.Instance.StartRound(FortressIsland.Instance.CorePos);
            Boot.Run(0.5f);
            // The skip button labelled 10 sets WaveNow to 9, costs one soul and closes the menu.
            Assert.True(UiHost.Click(L10n.T("keeperSkipBtn", 10)));
            Assert.Equal((9, souls - 1), (FortressPlugin.Instance.WaveNow, loot.Vault.Souls));
            Assert.False(KeeperMenu.IsOpen);

            keeper.GetComponentInChildren<KeeperTalk>().Interact(me);
            Boot.Run(0.3f);
            // Escape must close the keeper menu without opening the pause menu in its place.
            Press(Key.Escape);
            Assert.False(KeeperMenu.IsOpen || PauseManager.IsPaused);

            Assert.True(loot.ServerBuySoulUpgrade(8)); // character health: a tenth more effective HP
            // With that upgrade, 22 damage lands as 22 / 1.1 = 20, so the player drops from 100 to
            // 80 HP.
            Siege.HurtPlayer(me, 22, Vector3.zero);
            Assert.Equal(80, me.Vitals.Hp);
        }

        [Fact]
        public void TipCardShowsOnceKeptInTheSeenFileUntilReset()
        {
            var me = OnIsland();
            var title = L10n.T("tip_island_t");
            // The card must show once the player is on the island, and its key "island" must be
            // written as a line of the seen file in the config folder.
            Boot.Until(() => UiHost.VisibleTexts().Contains(title), 2f, "the island tip");
            Assert.Contains("island", File.ReadAllLines(Path.Combine(Paths.ConfigPath, "dev.tortenex.fortress.tips.txt")));
            // After 15 s and a trip to the base island and back, the card must not show again.
            // Setting Tips.Reset brings it back within 2 s.
            Boot.Run(15f);
            me.LocalTeleport(Island.SpawnPos, 0f, true);
            Boot.Run(1f);
            me.LocalTeleport(FortressIsland.Instance.RespawnPos, 0f, true);
            Boot.Run(2f);
            Assert.DoesNotContain(title, UiHost.VisibleTexts());
            Tips.Reset.Value = true;
            Boot.Until(() => UiHost.VisibleTexts().Contains(title), 2f, "the tip again after a reset");
        }

        [Fact]
        public void HelpBookOpensOnITurnsToSettingsFlipsOneAndEscClosesIt()
        {
            var me = Boot.Game();
            Press(Key.I);
            Assert.True(Tips.HelpShown && me.BlockInputs);
            PlayerCamera.ToggleMouse(false);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(UiHost.Click(L10n.T("helpTabSettings")));
            Assert.True(Shows(L10n.T("setReducedFx")) && Shows(L10n.T("setTeamMarkers")));
            // Each row's On() is recorded before the first "setOn" button is clicked. Exactly one
            // distinct setting key may change, so one click flips one setting.
            var before = ClientSettings.Rows.Select(r => r.On()).ToList();
            Assert.True(UiHost.Click(L10n.T("setOn")));
            Assert.Single(ClientSettings.Rows.Where((r, i) => r.On() != before[i]).Select(r => r.Key).Distinct());
            // Escape must close the book without pausing and must give input back to the player.
            Press(Key.Escape);
            Assert.False(Tips.HelpShown || PauseManager.IsPaused || me.BlockInputs);
        }

        [Fact]
        public void TeammateGetsANamedMarkerThatTurnsToDown()
        {
            var me = OnIsland();
            // The mate stands 12 units ahead. The marker reads the name, two spaces and the
            // distance in metres. Once the mate is downed, the mateDown text replaces the
            // distance.
            var mate = Mate(me.Transform.position + new Vector3(0f, 0f, 12f));
            Boot.Until(() => Shows("Mate  12m"), 1f, "the marker with name and metres");
            Server.Instance.HitPlayer(mate, 1000, Vector3.zero, mate.Transform.position, 0);
            Boot.Until(() => Shows("Mate  " + L10n.T("mateDown")), 1f, "the down marker");
        }

        [Fact]
        public void HoldingTheUnstuckKeyInsideTheLighthouseMovesThePlayerToAFreeDrySpot()
        {
            var me = OnIsland();
            var lh = Siege.Instance.Lighthouse;
            // StandHeight above the lighthouse's centre puts the player inside the tower. O is
            // held for 1.7 s and then released.
            me.LocalTeleport(lh.position + Vector3.up * FortressIsland.StandHeight, 0f, true);
            Boot.Run(0.5f);
            Keyboard.current.Set(Key.O, true);
            Boot.Run(1.7f);
            Keyboard.current.Set(Key.O, false);
            Boot.Run(0.3f);
            Assert.True(Shows(L10n.T("unstuckDone")));   // the key moved the player, not only physics pushing them out of the core
            // The player must end up more than 1.2 units from the tower's centre on the ground
            // plane and higher than y = 1.
            Assert.True(Flat(me.Transform.position - lh.position).magnitude > 1.2f);
            Assert.True(me.Transform.position.y > 1f);
        }

        [Fact]
        public void FortressWeaponInTheHotbarGetsItsRarityBadge()
        {
            var me = Boot.Game();
            var gun = WeaponItems.ServerSpawn(WeaponItems.Kinds[0], Rarity.Epic, me.Transform.position + Vector3.forward);
            gun.PickUp(me, true, true);
            // Q is pressed after pickup. The slot is then found by the item it holds, not by its
            // index.
            Press(Key.Q);
            Boot.Run(0.5f);
            var slot = UnityEngine.Object.FindObjectsOfType<InventorySlot>().Single(s => s.Item == gun);
            var badge = slot.transform.Find("FortressBadge");
            Assert.True(badge.gameObject.activeInHierarchy);
            // The badge's red channel is compared with the Epic rarity colour to three decimal
            // places.
            Assert.Equal(GearCatalog.Color(Rarity.Epic).r, badge.GetComponent<Image>().color.r, 3);
        }

        [Fact]
        public void VerboseLogsWriteAPerformanceLineEveryTenSeconds()
        {
            var log = new StringWriter();
            var was = Console.Out;
            // Console output is captured into a StringWriter. The finally block restores the old
            // writer even when the boot throws, so later tests do not keep writing into this one.
            Console.SetOut(log);
            try
            {
                Boot.Game(("Test", "VerboseLogs", "true"));
                Boot.Run(10.5f);
            }
            finally { Console.SetOut(was); }
            // 10.5 s of game time must produce exactly two matching performance lines.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(log.ToString(), "perf host: 60 fps, worst frame 17 ms").Count);
        }
    }
}
