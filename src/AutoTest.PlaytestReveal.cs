/*
 * Runs two scripted checks on the fortress island as coroutines, each waiting on game state
 * through `Until` and recording results with `Note`, `Tally` counters and `FortressPlugin.Shot`
 * screenshots. `PlaytestScenario` starts a round, buys coins and storage, then in order tests
 * scale pickup, chest opening, weapon auto-storing and vault withdrawal, mend-all, lighthouse
 * repair and turret loss. It then clears wave 2 and stops the round to read the settle bonus.
 * `RevealScenario` plays the island entrance in full and skipped, records a win, photographs the
 * record board and lighthouse, and runs the victory camera. Both set god mode, ignore other
 * players and hide tips first, and the local `Walk` and `Look` helpers share `me` and `stand` with
 * their scenario.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using FishNet;
using FishNet.Managing;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo
{
    public partial class AutoTest : MonoBehaviour
    {
        IEnumerator PlaytestScenario()
        {
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            var loot = Loot.Instance;

            // The lambda reassigns `island` on every poll, so after the wait it holds the live
            // instance rather than the possibly null value read above; the wait gives up after 30
            // seconds.
            yield return Until(() => (island = FortressIsland.Instance) != null, 30, "fortress island");

            if (!PlayerManager.InGodMode)
                PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;

            yield return Revive();

            var me = Player.LocalPlayer;
            Vector3 c = island.Center;

            // Height above a ground point at which the player is teleported; `Walk` reuses it for
            // every step and for the final snap.
            float stand = 1.1f;
            me.LocalTeleport(c + FortressIsland.ReadyLocal + Vector3.up * stand);
            plugin.TestKey(Key.F9);
            // Waits until the round is running, on wave 1 and out of build time, allowing 15
            // seconds after the F9 key is sent.
            yield return Until(() => plugin.Running && plugin.WaveNow == 1 && !plugin.InBuildTime, 15, "round start");

            plugin.DebugExtendBuild(3000);
            Siege.Instance.ServerAddCoins(Siege.Money(100000));
            while (loot.Vault.StorageSlots - loot.Vault.SlotsUsed < 8) loot.Vault.Bought[Expansion.Storage] = loot.Vault.BoughtOf(Expansion.Storage) + 1;

            // a drop a few metres away
            Vector3 drop = c + new Vector3(6, 0, 6);
            // Drops the point onto the ground height so the scales land near the player's level.
            drop.y = BossFx.Ground(drop);
            // Team scales are read before the drop so the note can check the total rose by exactly
            // the 12 dropped.
            int scalesBefore = loot.Vault.Scales;
            loot.ServerDropScales(drop, 12, 6, 2.5f);
            yield return new WaitForSecondsRealtime(1);

            // The test camera looks at the drop from 3.5 m across, 2.5 m up and 3.5 m back, and is
            // released after the shot.
            Reveal.Instance.TestView(drop + new Vector3(3.5f, 2.5f, -3.5f), drop);
            yield return new WaitForSecondsRealtime(1);
            FortressPlugin.Shot("pt_scales");
            Reveal.Instance.TestViewEnd();
            yield return new WaitForSecondsRealtime(1.5f);

            // Walks to each scale position in turn; a scale picked up on the way still gets its
            // own walk because the positions are read as the loop advances.
            foreach (var p in loot.DebugScales)
                yield return Walk(p);
            yield return new WaitForSecondsRealtime(0.5f);

            FortressPlugin.Shot("pt_scales_counter");
            // `left lying` counts the scales still in `DebugScales` after every walk; a full
            // pickup leaves 0.
            Note($"scales: dropped 12, picked {Tally("scales_picked")}, team scales {scalesBefore} -> {loot.Vault.Scales} (expect +12), left lying {loot.DebugScales.Count}");

            // a chest dropped mid-round, stepped on, then opened with E
            int chestsBefore = Tally("chests_opened");
            loot.ServerSpawnChest(plugin.WaveNow);
            yield return new WaitForSecondsRealtime(1);
            var chest = loot.DebugChest;
            yield return Walk(chest.pos);
            yield return new WaitForSecondsRealtime(1);
            // Chest openings counted between spawning and stepping on the chest; the note expects
            // none, since stepping alone must not open it.
            int byStepping = Tally("chests_opened") - chestsBefore;

            // Broadcasts the pick message from the client with the chest's id, standing in for
            // pressing E; any rise in the tally beyond `byStepping` is put down to this.
            InstanceFinder.ClientManager.Broadcast(new LootPick { Id = chest.id });
            yield return new WaitForSecondsRealtime(1.5f);
            Note($"chest: opened by stepping on it {byStepping} (expect 0), by E {Tally("chests_opened") - chestsBefore - byStepping} (expect 1), scales by it {loot.DebugScales.Count}");
            FortressPlugin.Shot("pt_chest");

            // a weapon left lying in the field, walked over
            int rareBefore = loot.Vault.Count(Gear.Hook, Rarity.Rare);
            int autoBefore = Tally("weapon_auto_stored");
            Vector3 spot = c + new Vector3(-5, 0, 5);
            loot.DebugDrop(Gear.Hook, Rarity.Rare, spot + Vector3.up);
            yield return new WaitForSecondsRealtime(1.5f);

            // Finds the spawned hook by its object name, leaving out `Resource` and `Builder`
            // items; if none is found, the walk is skipped but the wait still runs.
            Item item = FindObjectsOfType<Item>().FirstOrDefault(i => i is not Resource && i is not Builder && i.name.StartsWith("Item Hook"));
            if (item != null)
                yield return Walk(item.transform.position);
            yield return new WaitForSecondsRealtime(1);

            Note($"dropped weapon walked over: rare hooks in the vault {rareBefore} -> {loot.Vault.Count(Gear.Hook, Rarity.Rare)} (expect +1), auto-stored {Tally("weapon_auto_stored") - autoBefore}");

            // Asks the server for one rare hook back out of the vault on behalf of the local
            // player.
            loot.ServerRequest(me, new VaultRequest { Action = VaultAction.Take, Gear = Gear.Hook, Rarity = Rarity.Rare, Count = 1 });
            yield return new WaitForSecondsRealtime(2);
            // Counts the hook as in hand if any inventory item is named like a hook or if the held
            // weapon reports `Gear.Hook`.
            bool inHands = (me.Inventory && me.Inventory._items.Values.Any(i => i.name.StartsWith("Item Hook")))
                || (WeaponItems.Held(me, out Gear g, out _) && g == Gear.Hook);
            Note($"taken out of the vault: in my hands {inHands} (expect True)");

            Fort(c);
            yield return new WaitForSecondsRealtime(1);

            // mend all
            foreach (int id in BuildSystem.Instance.ServerPieces.Select(p => p.Id).ToList())
                BuildSystem.Instance.ServerDamagePiece(id, 60);
            yield return new WaitForSecondsRealtime(1);
            // Counts pieces below full hp, which the note compares with the count after mending.
            int damaged = BuildSystem.Instance.ServerPieces.Count(p => p.Hp < p.MaxHp);
            FortressPlugin.Shot("pt_buildbar");
            // An id of -1 with `Repair` set is sent as the mend-all request; every piece should
            // then be back at full hp.
            InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = -1, Repair = true });
            yield return new WaitForSecondsRealtime(1);
            Note($"mend all: {damaged} damaged -> {BuildSystem.Instance.ServerPieces.Count(p => p.Hp < p.MaxHp)} (expect 0)");

            // the lighthouse damaged, then mended at its door
            Siege.Instance.ServerDamageCoreForTest(300);
            int coreBroken = Siege.Instance.View.CoreHp;
            yield return new WaitForSecondsRealtime(0.5f);
            // Core hp is taken from `Siege.Instance` after half a second, so the note's starting
            // value is the one after the test damage has settled.
            coreBroken = Siege.Instance.CoreHp;
            InstanceFinder.ClientManager.Broadcast(new GateRequest { Pull = 2 });
            yield return new WaitForSecondsRealtime(1);
            Note($"lighthouse mended at its door: {coreBroken} -> {Siege.Instance.CoreHp} of {Siege.Instance.CoreMax} (expect +10%), repairs {Tally("core_repaired")}");

            // Picks the first turret piece; when none is found its id reads 0 and the damage step
            // is skipped.
            int gone = BuildSystem.Instance.ServerPieces.FirstOrDefault(p => Catalog.IsTurret(p.Type)).Id;
            if (gone != 0) BuildSystem.Instance.ServerDamagePiece(gone, 999999);
            yield return new WaitForSecondsRealtime(1.5f);
            FortressPlugin.Shot("pt_turret_lost");
            Note($"turret destroyed: pieces destroyed {Tally("pieces_destroyed")}");

            plugin.DebugJumpToWave(2);
            // After jumping to wave 2 it waits up to 30 seconds for build time and for the siege
            // view to show building.
            yield return Until(() => plugin.InBuildTime && Siege.Instance.View.Building, 30, "wave 2");

            // clear wave 2, then stop the round
            for (int i = 0; i < 30 && plugin.Running && !plugin.InBuildTime; i++)
            {
                plugin.DebugKillAll();
                yield return new WaitForSecondsRealtime(1);
            }
            yield return Until(() => plugin.Running && plugin.InBuildTime, 20, "wave 2 cleared");

            // The bonus tally is read before stopping so the note shows only the bonus from this
            // stop, checked against `SettleBonus(2)`.
            int settleBefore = Tally("settle_bonus");
            plugin.DebugStopRound();
            yield return Until(() => island.ResultsShowing, 10, "round over");
            yield return new WaitForSecondsRealtime(2);
            FortressPlugin.Shot("pt_results");
            Note($"run bonus: {Tally("settle_bonus") - settleBefore} (expect {FortressPlugin.SettleBonus(2)} for 2 waves)");
            FortressIsland.Instance.CloseResults();

            // A small fort round the spot: a wall out on each side and a gun and a cannon inside,
            // enough to mend and to lose below.
            void Fort(Vector3 at)
            {
                // Places four walls 9 m out and 1.2 m up, each rotated by a further 90 degrees;
                // for i = 1 the offset (0, 1.2, 9) turns into (9, 1.2, 0) with a yaw of 90.
                for (int i = 0; i < 4; i++)
                    BuildSystem.Instance.ServerPlace(PieceType.Wall, at + Quaternion.Euler(0, 90 * i, 0) * new Vector3(0, 1.2f, 9), 90 * i);
                // The gun sits 5 m east of the centre and the cannon 5 m west, both inside the
                // walls.
                BuildSystem.Instance.ServerPlace(PieceType.Gun, at + new Vector3(5, 1.2f, 0), 0);
                BuildSystem.Instance.ServerPlace(PieceType.Cannon, at + new Vector3(-5, 1.2f, 0), 0);
            }

            // Moves the player towards `to` for one real-time second in steps 0.15 s apart, then
            // snaps exactly onto `to` at `stand` height.
            IEnumerator Walk(Vector3 to)
            {
                float end = Time.realtimeSinceStartup + 1;
                while (Time.realtimeSinceStartup < end)
                {
                    Vector3 at = me.Transform.position, go = to + Vector3.up * stand;
                    // Vertical offset is dropped, so each step moves only horizontally and keeps
                    // the player's current height until the final snap.
                    Vector3 toIt = go - at; toIt.y = 0;
                    // Each step covers at most 1 m and stops once within 1 m; from 5 m away that
                    // is four 1 m steps, then a last 1 m step (exactly 1 m is not under 1), then
                    // no movement.
                    Vector3 nudge = toIt.sqrMagnitude < 1 ? Vector3.zero : toIt.normalized * Mathf.Min(1f, toIt.magnitude);
                    me.LocalTeleport(at + nudge);
                    yield return new WaitForSecondsRealtime(0.15f);
                }
                me.LocalTeleport(to + Vector3.up * stand);
            }
        }

        IEnumerator RevealScenario()
        {
            var island = FortressIsland.Instance;

            yield return Until(() => (island = FortressIsland.Instance) != null, 30, "fortress island");

            if (!PlayerManager.InGodMode)
                PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;
            var me = Player.LocalPlayer;
            // Lists each named audio clip with "ok" or "MISSING" depending on whether
            // `AudioManager.GetClip` returns a clip.
            Note("sounds: " + string.Join(", ", new[] { "BossFightIntro", "BossFightOutro", "QuestFinished", "WhaleLanding_0", "WhaleLanding_2", "CasinoWinEpic", "Outro" }
                .Select(n => n + (AudioManager.GetClip(n) ? " ok" : " MISSING"))));
            yield return new WaitForSecondsRealtime(1);

            Transform lighthouse = Siege.Instance.Lighthouse;
            // Logs the lighthouse offset from the island centre to two decimals, or "none" when
            // there is no lighthouse transform.
            Note("lighthouse between rounds: " + (lighthouse ? (lighthouse.position - island.Center).ToString("F2") : "none") + " (expect about (0, 1.4, 0))");
            Note($"player {Vector3.Distance(me.Transform.position, island.Center):0} m from the island; seen before {Reveal.Seen.Value}");
            Reveal.Instance.Replay();
            yield return Until(() => Reveal.Playing, 5, "the entrance to start");
            // Snapshot taken 3.2 s into playback, while the entrance should still be running, to
            // show which camera is active, the input block and how far the island is sunk.
            yield return new WaitForSecondsRealtime(3.2f);
            Note($"playing: camera {(GameInfo.CurCamera ? GameInfo.CurCamera.name : "none")}, own camera on {me.Camera.Cam.enabled}, inputs blocked {me.BlockInputs}, island {island.Sink:0.0} m under");
            yield return Until(() => !Reveal.Playing, 30, "the entrance to end");
            yield return new WaitForSecondsRealtime(1.5f);
            // After the entrance, the own camera must be current and enabled, inputs unblocked and
            // `Sink` back at exactly 0.
            Note($"entrance done: own camera back {GameInfo.CurCamera == me.Camera.Cam && me.Camera.Cam.enabled}, inputs blocked {me.BlockInputs}, island in place {island.Sink == 0f}, "
                + $"started {Tally("reveal_started")} done {Tally("reveal_done")}, seen {Reveal.Seen.Value}");
            FortressPlugin.Shot("reveal_after");
            yield return new WaitForSecondsRealtime(0.6f);

            // the entrance again, skipped part way
            Reveal.Instance.Replay();
            // Lets the replayed entrance run 4 s before skipping, then allows 6 s for it to
            // finish.
            yield return new WaitForSecondsRealtime(4);
            Reveal.Instance.Skip();
            yield return Until(() => !Reveal.Playing, 6, "the skipped entrance to end");
            yield return new WaitForSecondsRealtime(1);
            Note($"skipped: playing {Reveal.Playing}, island in place {island.Sink == 0f}, own camera back {GameInfo.CurCamera == me.Camera.Cam}, inputs blocked {me.BlockInputs}");

            Loot.Instance.ServerWin("Tester、Sam");
            yield return new WaitForSecondsRealtime(1.5f);
            // Each saved win is printed as its two tuple parts joined by a space, separated by " /
            // ".
            Note($"wins on the save {Loot.Instance.ClientVault.Wins.Count}: {string.Join(" / ", Loot.Instance.ClientVault.Wins.Select(w => w.Item1 + " " + w.Item2))}");

            var board = FindObjectOfType<RecordBoard>();
            if (board)
            {
                // Eye point 2.6 m in front of the board's forward side and 1.5 m up, aimed just
                // below that height at the board.
                Vector3 eye = board.transform.position - board.transform.forward * 2.6f + Vector3.up * 1.5f;
                yield return Look(eye, board.transform.position + Vector3.up * 1.45f, "record_board", 4f);
                var text = board.GetComponentInChildren<TextMeshProUGUI>(true);
                // Logs text layout, font, shader, colour, culling, canvas mode and layer, and
                // world placement of the board text, or "NONE" if the board has no TextMeshProUGUI
                // child.
                Note(text
                    ? $"board text: chars {text.textInfo.characterCount}, length {text.text.Length}, font {(text.font ? text.font.name : "none")}, shader {(text.materialForRendering ? text.materialForRendering.shader.name : "none")}, "
                      + $"colour {text.color}, active {text.isActiveAndEnabled}, culled {text.canvasRenderer.cull}, canvas {(text.canvas ? text.canvas.renderMode + " layer " + text.canvas.gameObject.layer : "none")}, world bounds {text.rectTransform.position} scale {text.rectTransform.lossyScale.x:0.0000}"
                    : "board text: NONE");
            }
            else
                Note("NO record board");

            Vector3 light = island.LighthousePos;
            yield return Look(light + new Vector3(2, 1.7f, -11), light + Vector3.up * 3, "lighthouse_gold", -12f);

            // the victory camera, from where a player waits for the round
            me.LocalTeleport(island.Center + FortressIsland.ReadyLocal + Vector3.up * (1.1f + 0.2f));
            yield return new WaitForSecondsRealtime(1);
            Reveal.Instance.Victory(island.LighthousePos);
            yield return Until(() => Reveal.Playing, 5, "the victory camera to start");
            yield return Until(() => !Reveal.Playing, 20, "the victory camera to end");
            yield return new WaitForSecondsRealtime(1);
            Note($"victory camera done: ran {Tally("victory_camera")}, own camera back {GameInfo.CurCamera == me.Camera.Cam}, inputs blocked {me.BlockInputs}");

            // Holds the test camera at `from` looking at `at` for 0.6 s, takes the named shot with
            // the given turn, then releases the camera.
            IEnumerator Look(Vector3 from, Vector3 at, string shot, float turn)
            {
                Reveal.Instance.TestView(from, at);
                yield return new WaitForSecondsRealtime(0.6f);
                FortressPlugin.Shot(shot, turn);
                Reveal.Instance.TestViewEnd();
            }
        }
    }
}
