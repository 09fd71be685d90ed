/*
 * Two coroutine scenarios drive a running game through timed steps: each waits on world state with
 * Until, teleports the local player, spawns creatures on the server side, and records results
 * through Shot screenshots and Note lines. FxScenario frames a view down the first gap, pins two
 * runners in place, and plays each effect kind from a fixed point beside them, taking a ShotSeries
 * after each. Gear3Scenario empties and restocks the loot vault, then runs salvage, rank-up and
 * enhance, checking each against expected scale totals in its notes. It then opens the vault
 * dialog, equips gear for a fight, counts proc flashes against a line of runners, drops loot and a
 * chest, and checks the first kill of wave 2. Both turn on god mode and IgnorePlayers and hide
 * tips first, and only Gear3Scenario turns tips back on at its end.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ScreenCapture = UnityEngine.ScreenCapture;

namespace BranoVo
{
    public partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Each yield is a real-time pause, so effects and screenshots are spaced in wall-clock
        /// seconds whatever the game's time scale is.
        /// </summary>
        private IEnumerator FxScenario()
        {
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            yield return Until(() => FortressIsland.Instance, 30f, "fortress island");
            island = FortressIsland.Instance;
            if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;

            var me = Player.LocalPlayer;
            var center = island.Center;
            // The gap direction is a unit vector in the horizontal plane; with a gap angle of 0 it
            // is (1,0,0), so points at center + toGap * d lie d metres out along the gap.
            var gapRad = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            var toGap = new Vector3(Mathf.Cos(gapRad), 0, Mathf.Sin(gapRad));
            // Cross(up, toGap) gives the horizontal sideways axis; for toGap (1,0,0) it is
            // (0,0,-1), so a negative right multiple moves to the other side of the gap line.
            var right = Vector3.Cross(Vector3.up, toGap);

            ClearLooseWeapons();
            me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0, true);
            plugin.TestKey(Key.F9, false, false);
            yield return Until(() => plugin.Running && plugin.WaveNow == 0, 15f, "round start");
            yield return Until(() => plugin.InBuildTime, 5f, "build time");
            plugin.DebugExtendBuild(900f);
            yield return new WaitForSecondsRealtime(3f);
            // Deselects the held item by picking slot -1, retrying up to five times half a second
            // apart, and stops as soon as nothing is held.
            for (int k = 0; k < 5 && me.Holding.HeldItem; k++)
            {
                me.Inventory.LocalTrySelectSlot(-1);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Note($"fx view: holding {(me.Holding.HeldItem ? me.Holding.HeldItem.name : "nothing")}");

            // look out along the gap from a few metres inside it
            var view = GroundAt(center + toGap * 6f) + Vector3.up * 0.2f;
            // The camera yaw is aimed at a point 20 m out, so the 14 m spot where creatures stand
            // is in front of the view.
            var yaw = YawTo(view, center + toGap * 20f);
            me.LocalTeleport(view, yaw, true);
            yield return null;
            Aim(yaw, 6f);
            yield return new WaitForSecondsRealtime(1.5f);

            // two runners 14 m out, the effects are played from a point beside them
            var standOff = GroundAt(center + toGap * 14f - right * 5f) + Vector3.up * 1.4f;
            // The stand-off point and c2 mirror each other 5 m either side of the gap line at 14
            // m, so effects cross the frame from one side to the other.
            var c2 = GroundAt(center + toGap * 14f + right * 5f);
            var aim = GroundAt(center + toGap * 14f);
            var target = plugin.ServerSpawnMinion(EnemyKind.Runner, c2 + Vector3.up * 1);
            var far = plugin.ServerSpawnMinion(EnemyKind.Runner, aim + Vector3.up * 1);
            // A spawn that failed comes back falsy and is skipped, so later steps fall back to
            // fixed positions instead.
            foreach (var x in new[] { target, far })
                if (x) { Siege.Instance.Slow(x, 1f, 300f); x.ServerChangeHp(-100000); }     // held in place while the scene is set up
            yield return new WaitForSecondsRealtime(1.5f);
            // The beam and bubble aim half a metre above the runner's live position, or 1 m above
            // its spawn point if it failed to spawn.
            var aimAt = target ? target.transform.position + Vector3.up * 0.5f : c2 + Vector3.up;

            // a beam held on the target
            for (var i = 0; i < 14; i++)
            {
                // Replayed every 0.08 s for 14 passes, so the beam stays visible for about 1.1 s,
                // and the single screenshot at pass 8 lands about 0.64 s in.
                PlayFx(FxKind.Beam, standOff, aimAt, 0, 150);
                if (i == 8) FortressPlugin.Shot("fx_laser", 0f);
                yield return new WaitForSecondsRealtime(0.08f);
            }
            yield return new WaitForSecondsRealtime(0.6f);

            // gas cloud on the near runner
            PlayFx(FxKind.Gas, standOff, c2, 0, 6000);
            // The four offsets are spread out so the cloud is captured as it forms, spreads and
            // fades.
            yield return ShotSeries("gas", new[] { 0.3f, 0.75f, 1.6f, 3.5f });
            yield return new WaitForSecondsRealtime(3f);

            PlayFx(FxKind.Boomerang, standOff, c2 + Vector3.up, 0, 0);
            yield return ShotSeries("boomerang", new[] { 0.2f, 0.45f, 0.8f });

            // bubble snapped shut around the creature
            PlayFx(FxKind.Bubble, standOff, aimAt, target ? target.ObjectId : 0, 3000);
            yield return ShotSeries("bubble", new[] { 0.15f, 0.6f, 1.5f, 3.2f });
            // hook catching the creature
            PlayFx(FxKind.Hook, standOff, aimAt, target ? target.ObjectId : 0, 1);
            yield return ShotSeries("hook", new[] { 0.08f, 0.2f, 0.5f });
            // fish hook cast a couple of metres off the creature
            PlayFx(FxKind.Hook, standOff, aim + right * 2f + Vector3.up * 0.3f, 0, 0);
            yield return ShotSeries("hookmiss", new[] { 0.1f, 0.25f, 0.4f });
            PlayFx(FxKind.Whirl, standOff, aim, 0, 5000);
            yield return ShotSeries("whirl", new[] { 0.3f, 0.7f, 1.4f, 3f });

            // conch horn: the blast runs sideways from the stand-off
            yield return new WaitForSecondsRealtime(2f);
            // The target point is 8 m along right from the stand-off, so the blast runs across the
            // view and not towards the camera.
            PlayFx(FxKind.Sonic, standOff, standOff + right * 8f, 0, 0);
            yield return ShotSeries("conch", new[] { 0.1f, 0.25f, 0.45f });

            // a weapon connecting: the ring that stands for a bullet hit on a creature
            PlayFx(FxKind.WeaponHit, aimAt, aimAt, 0, 25);
            // Source and target are the same point, so the ring shows at the hit spot and does not
            // travel.
            yield return ShotSeries("hit", new[] { 0.05f, 0.2f });

            // swim out into the gap, then have a shark dive there
            var near = GroundAt(center + toGap * 19f) + Vector3.up * 0.2f;
            // The player is moved 19 m out and turned to face 30 m out, past the 27 m spot where
            // the shark will surface.
            me.LocalTeleport(near, YawTo(near, center + toGap * 30f), true);
            yield return null;
            Aim(YawTo(near, center + toGap * 30f), 10f);
            yield return new WaitForSecondsRealtime(1f);

            var baitAt = center + toGap * 27f;
            // The bait point is lifted to the water surface there, so the passes below run along
            // the surface.
            baitAt.y = WaterManager.GetWaterHeight(baitAt);
            // the shark comes in just under the surface
            for (var i = 0; i < 16; i++)
            {
                // i runs from 0 to 15, so the offset goes from -6 m to +6 m in 0.8 m steps and the
                // shark sweeps about 12 m across the gap.
                var up = baitAt - right * 6f + right * (i * 0.8f);
                PlayFx(FxKind.Shark, up, up + right, 77, 1);
                if (i == 0 || i == 8) FortressPlugin.Shot($"fx_shark_{i}", 0f);
                yield return new WaitForSecondsRealtime(0.15f);
            }
            // Playing from the bait point to itself with last argument 0 marks the end of the
            // swim, where the shark dives.
            PlayFx(FxKind.Shark, baitAt, baitAt, 77, 0);
            yield return ShotSeries("sharkdive", new[] { 0.1f, 0.4f });

            // a bubble popping above the far runner
            PlayFx(FxKind.Bubble, aim + Vector3.up, aim + Vector3.up, 0, 0);
            yield return ShotSeries("bubblepop", new[] { 0.1f, 0.3f });
        }

        // The armory end to end: what salvage pays, what rank-up and the workbench cost,
        // what an enhance rolls, and what a wave's first kill drops.
        private IEnumerator Gear3Scenario()
        {
            // The later steps expect a vault holding only what is given here, so it is wiped
            // first.
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            var loot = Loot.Instance;
            yield return Until(() => FortressIsland.Instance, 30f, "fortress island");
            island = FortressIsland.Instance;
            loot.ServerWipeVaultForTest();
            Tips.Show.Value = false;
            if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            var me = Player.LocalPlayer;
            var center = island.Center;

            // stock the vault
            var v = loot.Vault;
            loot.ServerGive(Gear.SharkArmor,  Rarity.Legendary, 1);
            loot.ServerGive(Gear.BigNet,      Rarity.Common, 5);
            loot.ServerGive(Gear.Gunpowder,   Rarity.Common, 1);
            loot.ServerGive(Gear.Scope,       Rarity.Epic, 1);
            loot.ServerGive(Gear.Rebar,       Rarity.Legendary, 1);

            // the suit and all five big nets go for scales
            Act(VaultAction.Salvage, Gear.SharkArmor, Rarity.Legendary);
            for (var i = 0; i < 5; i++) Act(VaultAction.Salvage, Gear.BigNet, Rarity.Common);
            // Expecting 25 scales means the suit and the five nets together pay 25, and no nets
            // should be left.
            Note($"salvage: scales {v.Scales} (expect 25), big nets left {v.Count(Gear.BigNet, Rarity.Common)}");

            // rank up one rank and no further
            v.Scales += GearCatalog.AscendCost(Rarity.Common);   // top up so the attempt is about the count, not the purse
            Act(VaultAction.Ascend, Gear.Gunpowder, Rarity.Common);
            // The expected 21 after a scale top-up checks that a single Ascend moves one gunpowder
            // from common to rare and does not climb further.
            Note($"rank up: gunpowder common {v.Count(Gear.Gunpowder, Rarity.Common)} rare {v.Count(Gear.Gunpowder, Rarity.Rare)}, scales {v.Scales} (expect 21)");
            Act(VaultAction.Ascend, Gear.Scope, Rarity.Epic);
            // The scope is expected to stay epic, so both counts are logged to show nothing moved.
            Note($"epic -> legendary by scales refused: scope epic {v.Count(Gear.Scope, Rarity.Epic)} legendary {v.Count(Gear.Scope, Rarity.Legendary)}");

            // the workbench: one go
            var before = v.ValueOf(Gear.Rebar, Rarity.Legendary);
            Act(VaultAction.Enhance, Gear.Rebar, Rarity.Legendary);
            // The notes expect the scales to go from 21 to 6, so one enhance is expected to cost
            // 15 and raise the rebar's value.
            Note($"enhance: rebar +{v.EnhanceOf(Gear.Rebar)}, value {before:F2} -> {v.ValueOf(Gear.Rebar, Rarity.Legendary):F2}, scales {v.Scales} (expect 6)");

            // the depot: open it at its own door and read back what the dialog shows
            var door = island.VaultDoor;
            me.LocalTeleport(door + Vector3.up * 0.5f, YawTo(door, island.VaultPos), true);
            yield return new WaitForSecondsRealtime(1f);
            // Rebar is selected so the screenshot shows the dialog's reading for the item that was
            // just enhanced.
            VaultUI.Instance.Open(VaultUI.Desk.Quartermaster);
            VaultUI.Instance.DebugSelect(Gear.Rebar, Rarity.Legendary);
            yield return new WaitForSecondsRealtime(1f);
            FortressPlugin.Shot("gear3_vault");
            yield return new WaitForSecondsRealtime(0.5f);
            VaultUI.Instance.Close();

            // arm for a fight: the three weapons at legendary, the suit at epic
            foreach (var w in new[] { Gear.Gunpowder, Gear.Scope, Gear.Rebar })
                loot.DebugEquip(me, w, Rarity.Legendary);
            loot.DebugEquip(me, Gear.SharkArmor, Rarity.Epic);

            me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0, true);
            plugin.TestKey(Key.F9, false, false);
            yield return Until(() => plugin.Running && plugin.WaveNow == 0, 15f, "round start");
            yield return Until(() => plugin.InBuildTime, 5f, "build time");
            plugin.DebugExtendBuild(300f);
            Siege.Instance.ServerAddCoins(Siege.Money(2000));
            SpendLikeAPlayer(center);   // spend the coins as a player would before the first wave

            // a line of runners out past the gap, close together so splash has more than one to hit
            var gapRad = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            var toGap = new Vector3(Mathf.Cos(gapRad), 0, Mathf.Sin(gapRad));
            var right = Vector3.Cross(Vector3.up, toGap);
            var stand = FloorAt(center + toGap * 6f - right * 4f) + Vector3.up * 1.8f;
            me.LocalTeleport(stand, YawTo(stand, center + toGap * 15f), true);
            // i - 3.5 runs from -3.5 to 3.5, so at 1.2 m spacing the eight runners span 8.4 m
            // centred on the gap line, 21 m out and 3 m up.
            for (var i = 0; i < 8; i++)
                plugin.ServerSpawnMinion(EnemyKind.Runner, center + toGap * 21f + right * (i - 3.5f) * 1.2f + Vector3.up * 3f);

            // Passes as soon as either legendary weapon has triggered at least once, with up to 25
            // s allowed.
            yield return Until(() => Tally("proc_Gunpowder") > 0
                                  || Tally("proc_Scope") > 0, 25f, "a legendary flash");
            FortressPlugin.Shot("gear3_proc");
            yield return new WaitForSecondsRealtime(0.5f);
            // Substring(5) drops the proc_ prefix, so the note lists each weapon name with its
            // flash count.
            Note("flashes: " + string.Join(", ", Counters.Where(kv => kv.Key.StartsWith("proc_"))
                .Select(kv => kv.Key.Substring(5) + " " + kv.Value)));
            plugin.DebugKillAll();
            yield return new WaitForSecondsRealtime(1f);

            // an epic dropped beside the player, then a chest to walk to
            var sandbar = me.Transform.position;
            // The drop lands 1.5 m out along the gap from the player, and the player is moved onto
            // it next.
            loot.DebugDrop(Gear.Incendiary, Rarity.Epic, sandbar + toGap * 1.5f);
            yield return new WaitForSecondsRealtime(0.4f);
            me.LocalTeleport(sandbar + toGap * 1.5f + Vector3.up * 0.3f, YawTo(sandbar, center + toGap * 15f), true);
            yield return new WaitForSecondsRealtime(1.2f);
            loot.ServerSpawnChest(10);
            // If no chest position is reported, the teleport falls back to the island centre.
            var chest = loot.ServerChestPos ?? center;
            yield return new WaitForSecondsRealtime(0.5f);
            me.LocalTeleport(chest + Vector3.up * 0.5f, 0, true);
            yield return new WaitForSecondsRealtime(1.5f);
            FortressPlugin.Shot("gear3_cards");
            yield return new WaitForSecondsRealtime(0.5f);

            // the first kill of a new wave drops loot
            var lootBefore = Tally("loot_dropped");
            // The round is reset and the counter read first, so the check below sees only drops
            // from wave 2.
            loot.ServerNewRound();
            plugin.DebugJumpToWave(2);
            yield return Until(() => plugin.WaveNow == 2, 5f, "wave 2");
            plugin.DebugKillAll();
            yield return new WaitForSecondsRealtime(0.5f);
            var runt = plugin.ServerSpawnMinion(EnemyKind.Runner, center + toGap * 10f + Vector3.up * 3f);
            yield return new WaitForSecondsRealtime(0.5f);
            // The runner is damaged only if it spawned; otherwise the note below reports no drop.
            if (runt) runt.ServerChangeHp(100000);
            yield return new WaitForSecondsRealtime(1f);
            // Passes if at least one loot drop was counted after the reset, whatever the total.
            Note($"first kill of wave 2 dropped: {Tally("loot_dropped") - lootBefore >= 1}");
            // Tips are turned back on here because the scenario hid them at the start.
            Tips.Show.Value = true;
        }

        /// <summary>Plays one effect event here, as if the host had sent it.</summary>
        private static void PlayFx(FxKind kind, Vector3 from, Vector3 to, int pieceId, int arg)
        {
            Weapons.Instance.PlayFx(new FxEvent { Kind = kind, From = from, To = to, PieceId = pieceId, Arg = arg });
        }

        /// <summary>Shots fx_name_0, fx_name_1, ... at the given seconds after the call.</summary>
        private IEnumerator ShotSeries(string name, float[] at)
        {
            var start = Time.realtimeSinceStartup;
            for (var i = 0; i < at.Length; i++)
            {
                var wait = start + at[i] - Time.realtimeSinceStartup;
                if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
                FortressPlugin.Shot($"fx_{name}_{i}", 0f);
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// One vault action by the local player, handled on the host as the vault dialog's request
        /// would be; an enhance carries the level it starts from.
        /// </summary>
        private static void Act(VaultAction action, Gear gear, Rarity rarity)
        {
            var loot = Loot.Instance;
            var count = action == VaultAction.Enhance ? loot.Vault.EnhanceOf(gear) : 0;
            loot.ServerRequest(Player.LocalPlayer, new VaultRequest { Action = action, Gear = gear, Rarity = rarity, Count = (byte)count });
        }

        /// <summary>
        /// Spends the coins the way a player would in build time: guns and walls in a ring six metres
        /// round the centre, one every 45 degrees, each as far as the coins go.
        /// </summary>
        private void SpendLikeAPlayer(Vector3 center)
        {
            var placed = 0;
            for (var i = 0; i < 8; i++)
            {
                var at = GroundAt(center + Quaternion.Euler(0, i * 45f, 0) * Vector3.forward * 6f) + Vector3.up * 0.2f;
                if (BuildSystem.Instance.ServerPlace(i % 2 == 0 ? PieceType.Gun : PieceType.Wall, at, i * 45f)) placed++;
            }
            Note($"spent like a player: {placed} pieces, coins left {Siege.Instance.ServerCoins}");
        }
    }
}
