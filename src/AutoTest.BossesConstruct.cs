/*
 * Three coroutine scenarios, each of which waits for the fortress island with Until, turns on god
 * mode and IgnorePlayers, and then records results through Note lines and Shot screenshots.
 * BossIntroScenario starts a round with F9 and, for each boss wave, times the boss's arrival and
 * measures its drift during the entrance. BossProbeScenario reads the game's spawnable table by
 * reflection, notes the stats of every prefab that has a Creature, and then spawns and films each
 * one in turn. ConstructScenario starts a round and adds coins. It times builds through
 * BuildTimed, which polls PieceBuiltAt, and then exercises refunds, the upgrade menu and
 * hold-to-remove.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace BranoVo
{
    public partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Jumps to every tenth wave in turn and watches its boss arrive: when it turned up against when
        /// it was due, how far it moved while standing for its entrance, and how many others were alive.
        /// </summary>
        private IEnumerator BossIntroScenario()
        {
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            // The lambda reassigns island on every check, so the value read before the wait may be
            // null but is set once the island exists.
            yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
            // ToggleGodMode flips the state, so checking first keeps god mode on rather than
            // switching it off.
            if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;
            Player.LocalPlayer.LocalTeleport(island.Center + FortressIsland.ReadyLocal + Vector3.up * 1.1f, 0f, true);
            // The next line waits up to 15 s for this F9 press to leave the round running.
            plugin.TestKey(Key.F9, false, false);
            yield return Until(() => plugin.Running, 15f, "round start");

            // Visits waves 10, 20, … 100, ten in all.
            for (int w = 10; w <= 100; w += 10)
            {
                // The boss kind is looked up before the jump because it names the waits and keys
                // the tally.
                var kind = EnemyCatalog.BossFor(w);
                yield return Until(() => plugin.InBuildTime, 30f, "build time before wave " + w);
                plugin.DebugJumpToWave(w);
                yield return Until(() => plugin.WaveNow == w, 20f, "wave " + w);
                float start = Time.realtimeSinceStartup;
                Creature boss = null;
                // The timeout is the boss's reveal time for this wave plus 6 s of slack, and the
                // lambda stores the boss as soon as BossManager reports one.
                yield return Until(() => (boss = BossManager.Boss) != null, Reveal.BossSeconds(w) + 6f, kind + " to turn up");
                // Real seconds from the wave number changing to the boss appearing, compared in
                // the note with Reveal.BossSpawnAt.
                float took = Time.realtimeSinceStartup - start;
                yield return new WaitForSecondsRealtime(0.9f);
                // The position is sampled 0.9 s after arrival and again 1.2 s later. A boss
                // destroyed in between tests false, so moved becomes -1.
                var before = boss ? boss.transform.position : Vector3.zero;
                yield return new WaitForSecondsRealtime(1.2f);
                float moved = boss ? Vector3.Distance(before, boss.transform.position) : -1f;
                // Tally counts how often this kind's entrance played, and the alive count excludes
                // the boss itself.
                Note(string.Format("wave {0}: {1}'s entrance {2}; it came after {3:0.0} s (due at {4:0.0}), moved {5:0.00} m while it stood for its entrance, others alive then {6}",
                                   w, kind, Tally("boss_intro_" + kind), took, Reveal.BossSpawnAt(w), moved,
                                   FortressPlugin.Alive.Count(c => c != boss)));
                // Waits for the entrance to finish before the wave is cleared.
                yield return Until(() => !Reveal.Playing, 10f, "the entrance to end");
                yield return new WaitForSecondsRealtime(1f);

                // clear the wave so the next jump starts from build time
                for (int i = 0; i < 20 && plugin.Running && plugin.WaveNow == w && !plugin.InBuildTime; i++)
                {
                    // Kills everything at most 20 times, one second apart, and stops once the
                    // round ends, the wave changes or build time returns.
                    plugin.DebugKillAll();
                    yield return new WaitForSecondsRealtime(1f);
                }
            }

            // Reports the entrance tally for each kind in boss order, so a boss whose entrance
            // never played shows 0.
            Note("entrances played: " + string.Join(", ", EnemyCatalog.BossOrder.Select(k => k + " " + Tally("boss_intro_" + k))));
            plugin.DebugStopRound();
        }

        /// <summary>
        /// Lists every spawnable creature prefab with its stats, then spawns each one in front of the
        /// camera in turn, takes two shots and notes where it got to and how the boss fight saw it.
        /// </summary>
        private IEnumerator BossProbeScenario()
        {
            var island = FortressIsland.Instance;
            yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
            if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;
            var player = Player.LocalPlayer;
            // The field is static, so GetValue takes null as its target.
            var spawnables = (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
            // Keeps only non-null prefabs that carry a Creature, and this same list drives both
            // loops below.
            var bosses = spawnables.Where(kv => kv.Value != null && kv.Value.GetComponent<Creature>() != null).ToList();
            foreach (var kv in bosses)
            {
                var creature = kv.Value.GetComponent<Creature>();
                // The bounds start at the root with zero size and grow over every renderer,
                // inactive ones included. For example, a root at the origin and one renderer
                // spanning x 2 to 4 give a width of 4.
                var bounds = new Bounds(kv.Value.transform.position, Vector3.zero);
                foreach (var r in kv.Value.GetComponentsInChildren<Renderer>(true))
                    bounds.Encapsulate(r.bounds);
                Note(string.Format("boss prefab '{0}': {1}, {2}, max hp {3}, hp mult {4}, time {5}s, size {6:F1}, scale {7:F2}",
                                   kv.Key, creature.GetType().Name, creature.BossType, creature.MaxHp,
                                   creature.BossHpMultiplier, creature.BossTimeInSeconds, bounds.size,
                                   kv.Value.transform.localScale));
            }

            var centre = island.Center;
            // The camera spot is 2.3 m above and 6 m along +z from the centre, looking back toward
            // the spawn points farther along +z.
            var viewPoint = centre + new Vector3(0f, 2.3000002f, 6f);
            foreach (var kv in bosses)
            {
                var typeName = kv.Value.GetComponent<Creature>().GetType().Name;
                bool swims = typeName == "Manta" || typeName == "Piranha";
                bool flies = typeName == "Albatross" || typeName == "BowheadWhale";
                var at = centre + new Vector3(0f, 0f, swims ? 34f : 18f);
                // Swimmers go 34 m out, 1 m under the water surface. Fliers go 18 m out at a
                // height of 12 and all others 18 m out at a height of 2.5, both as world heights
                // rather than heights relative to the centre.
                at.y = swims ? WaterManager.GetWaterHeight(at) - 1f : flies ? 12f : 2.5f;
                // Turned 180° so the creature faces −z, toward the camera spot.
                var spawned = Instantiate(kv.Value, at, Quaternion.Euler(0f, 180f, 0f));
                Server.Instance.Spawn(spawned.gameObject, null, default(Scene));
                // Falls back to GetComponent when the spawned item's Creature reference is empty.
                var live = spawned.Creature ? spawned.Creature : spawned.GetComponent<Creature>();
                player.LocalTeleport(viewPoint, 0f, true);
                // One frame passes after the teleport before the camera is aimed.
                yield return null;

                Aim(0f, -2f);
                yield return new WaitForSecondsRealtime(4f);
                // The shots fall 4 s and 9 s after spawning, which is the 9 s the note refers to.
                FortressPlugin.Shot("bossprobe_" + kv.Key + "_a", 0f);
                yield return new WaitForSecondsRealtime(5f);
                FortressPlugin.Shot("bossprobe_" + kv.Key + "_b", 0f);
                // Creatures that are already gone report a zero offset and hp −1, so the note
                // still prints.
                Note(string.Format("{0} ({1}): at {2:F1} after 9 s, hp {3}, boss fight {4}, max {5}, dead {6}",
                                   kv.Key, typeName,
                                   live ? live.transform.position - centre : Vector3.zero,
                                   live ? live._hp.Value : -1,
                                   BossManager.Boss ? BossManager.Boss.name : "none",
                                   BossManager.BossMaxHp,
                                   live != null && live.IsDead));
                // Only a creature that is still spawned is destroyed, and the 2.5 s pause lets it
                // go before the next spawn.
                if (live && live.IsSpawned)
                    live.DestroyItem(0, 255);
                yield return new WaitForSecondsRealtime(2.5f);
            }
        }

        /// <summary>
        /// Builds a wall, a gun alone and a cannon with a teammate and times each, abandons a mortar site
        /// to check the refund, upgrades the gun through its menu and removes the wall by holding.
        /// </summary>
        private IEnumerator ConstructScenario()
        {
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            var con = Construction.Instance;
            var bs = BuildSystem.Instance;
            yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
            if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            var player = Player.LocalPlayer;
            var centre = island.Center;
            player.LocalTeleport(centre + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0f, true);
            plugin.TestKey(Key.F9, false, false);
            yield return Until(() => plugin.Running, 15f, "round start");

            // Coins for the wall, gun, cannon and mortar built below.
            Siege.Instance.ServerAddCoins(Siege.Money(2000));
            float cell = 3f;
            float angle = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var side = Vector3.Cross(Vector3.up, outward);
            // Stands 5 m out along the first gap, half a metre above ground, facing the 11 m build
            // line.
            var stand = GroundAt(centre + outward * 5f + Vector3.up * 2f) + Vector3.up * 0.5f;
            player.LocalTeleport(stand, YawTo(stand, centre + outward * 11f), true);
            yield return new WaitForSecondsRealtime(1f);

            // Snaps to the 3 m grid, with x at a cell centre, z on a cell edge and y at a cell
            // centre. For example, a point at x 14 and z 0 with centre.y 0 gives x (4+0.5)·3 =
            // 13.5, z 0 and y 0+1.5 = 1.5.
            var wallPos = new Vector3((Mathf.Floor((centre + outward * 14f).x / cell) + 0.5f) * cell,
                                      Mathf.Floor((centre.y + 1.45f + 0.25f) / cell) * cell + cell * 0.5f,
                                      Mathf.Floor((centre + outward * 14f).z / cell) * cell);
            // The coin count taken here, minus the count after the build, gives the wall's cost.
            int coins = Siege.Instance.ServerCoins;
            float tw = 0f;
            yield return BuildTimed(PieceType.Wall, wallPos, false, null, t => tw = t);
            Note(string.Format("wall alone: {0:F2}s (expect ~{1:F1}), cost {2}", tw, Construction.BuildTime(PieceType.Wall), coins - Siege.Instance.ServerCoins));

            var gunPos = GroundAt(centre + outward * 11f);
            float tg = 0f;
            // The gun build takes the construct_mid screenshot 0.45 s in.
            yield return BuildTimed(PieceType.Gun, gunPos, false, "construct_mid", t => tg = t);
            Note(string.Format("gun alone: {0:F2}s (expect ~{1:F1})", tg, Construction.BuildTime(PieceType.Gun)));

            var cannonPos = GroundAt(centre + outward * 11f + side * cell);
            float tc = 0f;
            yield return BuildTimed(PieceType.Cannon, cannonPos, true, null, t => tc = t);
            // The expected time with a second builder is the solo time divided by 1.6.
            Note(string.Format("cannon with a teammate: {0:F2}s (expect ~{1:F2})", tc, Construction.BuildTime(PieceType.Cannon) / 1.6f));

            // start a mortar, then walk away from it
            var mortarPos = GroundAt(centre + outward * 11f - side * cell);
            coins = Siege.Instance.ServerCoins;
            // Works the mortar twice, 0.15 s apart, in scaled game time, so the site is started
            // but never finished.
            for (float held = 0f; held < 0.3f; held += 0.15f)
            {
                con.Work(PieceType.Mortar, mortarPos, 0f);
                yield return new WaitForSeconds(0.15f);
            }
            int coinsWhileBuilding = Siege.Instance.ServerCoins;
            // The 1.6 s wait lets the abandoned site lapse, so the third coin figure shows any
            // refund.
            yield return new WaitForSeconds(1.6f);
            Note(string.Format("abandoned mortar: coins {0} -> {1} while building -> {2} after (refund), sites left {3}, built {4}",
                               coins, coinsWhileBuilding, Siege.Instance.ServerCoins, con.ServerSiteCount, PieceBuiltAt(mortarPos)));

            // Needs the gun built earlier, because First throws when the server lists no gun.
            int gunId = bs.ServerPieces.First(p => p.Type == PieceType.Gun).Id;
            bs.DebugSetBuilding(true, PieceType.Gun);
            PieceMenu.Instance.Open(gunId, false);
            yield return new WaitForSecondsRealtime(0.8f);
            FortressPlugin.Shot("menu_upgrade", 0f);
            yield return new WaitForSecondsRealtime(0.4f);
            // Two upgrades from level 1 are expected to give level 3 on branch 2, with shots taken
            // before each.
            PieceMenu.Instance.DebugUpgrade(1);
            yield return new WaitForSecondsRealtime(0.8f);
            FortressPlugin.Shot("menu_branch", 0f);
            yield return new WaitForSecondsRealtime(0.4f);
            PieceMenu.Instance.DebugUpgrade(2);
            yield return new WaitForSecondsRealtime(0.8f);
            var gun = bs.ServerPieces.First(p => p.Id == gunId);
            Note(string.Format("menu: gun now Lv{0} branch {1} (expect Lv3 branch 2), menu open {2}, inputs blocked {3}",
                               gun.Level, gun.Branch, PieceMenu.IsOpen, player.BlockInputs));
            PieceMenu.Instance.Close();

            // hold-to-remove on the wall
            int wallId = bs.ServerPieces.First(p => p.Type == PieceType.Wall).Id;
            float start = Time.time;
            bool shot = false;
            // Calls the hold each frame, as if the key were held, until the wall is gone or 0.9 s
            // of game time has passed.
            while (Time.time - start < 0.90000004f && bs.ServerPieces.Any(p => p.Id == wallId))
            {
                bs.DebugRemoveHold(wallId);
                // A single screenshot is taken once the hold has run for 0.35 s.
                if (!shot && Time.time - start > 0.35f)
                {
                    shot = true;
                    FortressPlugin.Shot("remove_hold", 0f);
                }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            Note(string.Format("hold-H remove: wall gone {0} after {1:F2}s", !bs.ServerPieces.Any(p => p.Id == wallId), Time.time - start));
            // Leaves build mode, which was turned on for the menu.
            bs.DebugSetBuilding(false, PieceType.Wall);
        }

        /// <summary>
        /// Works a piece at pos every 0.15 s (and as a second builder too when teammate is set) until
        /// the server lists it or 4 s pass, taking the shot 0.45 s in. done gets the seconds it took,
        /// or -1 when nothing was built.
        /// </summary>
        private IEnumerator BuildTimed(PieceType type, Vector3 pos, bool teammate, string shot, Action<float> done)
        {
            var con = Construction.Instance;
            // next starts at 0, so the first frame already does the first work.
            float start = Time.time, next = 0f;
            bool shotTaken = false;
            // Both the loop and the 4 s limit use scaled game time.
            while (!PieceBuiltAt(pos) && Time.time - start < 4f)
            {
                if (Time.time >= next)
                {
                    // Frames between work ticks only check for the piece and the screenshot.
                    next = Time.time + 0.15f;
                    con.Work(type, pos, 0f);
                    // A second builder, id 777777, works the same spot from the server side, which
                    // is what speeds the cannon.
                    if (teammate) con.ServerWork(777777, new BuildWork { Type = type, Pos = pos, RotY = 0f });
                }
                if (shot != null && !shotTaken && Time.time - start > 0.45f)
                {
                    shotTaken = true;
                    FortressPlugin.Shot(shot, 0f);
                }
                yield return null;
            }
            // Reports −1 when nothing stands at pos within the 4 s.
            done(PieceBuiltAt(pos) ? Time.time - start : -1f);
        }

        /// <summary>A server piece stands within 0.1 m of pos.</summary>
        private static bool PieceBuiltAt(Vector3 pos) => BuildSystem.Instance.ServerPieces.Any(p => (p.Pos - pos).sqrMagnitude < 0.01f);
    }
}
