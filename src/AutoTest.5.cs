/*
 * Three coroutines on the partial AutoTest MonoBehaviour stage scenes on the fortress island:
 * weapon effects, vault gear actions, and two loadouts played over two rounds. Each one builds a
 * small locals object that holds the island, plugin and loot references; that object's methods are
 * passed to Until as wait conditions, each with a timeout and a label. Each scene first waits for
 * the island, sets the shared IgnorePlayers flag, sends the local player to the ready spot and
 * waits for the round to start. It then drives server, debug and UI calls in a fixed order, and
 * records results through Note, the Counters dictionary and named FortressPlugin.Shot captures.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo
{
    public partial class AutoTest : MonoBehaviour
    {
        // Stands off the first gap with empty hands and plays every weapon effect against two
        // slowed runners and over the water, so each one can be captured.
        IEnumerator FxView()
        {
            // The locals object lets IslandExists, RoundStarted, InBuildTime and PlayFx share the
            // island and plugin references assigned here.
            var scene = new FxViewLocals();
            scene.island = FortressIsland.Instance;
            scene.plugin = FortressPlugin.Instance;
            // Until gets a condition, a timeout in seconds and a label, and Center is read only
            // after this wait.
            yield return Until(scene.IslandExists, 30f, "fortress island");
            PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;
            Player me = Player.LocalPlayer;
            Vector3 center = scene.island.Center;
            // GapAngles holds degrees, so it is converted to radians. With an angle of 0, outward
            // is (1,0,0) and side = up × outward = (0,0,-1).
            float angle = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            ClearLooseWeapons();
            // The ready spot is the island center plus ReadyLocal, lifted half a unit, and the
            // round-start wait comes right after this teleport.
            me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0f, true);
            yield return Until(scene.RoundStarted, 15f, "round start");
            yield return Until(scene.InBuildTime, 5f, "build time");
            // The build phase is extended by a debug amount of 900 before any effects are staged.
            scene.plugin.DebugExtendBuild(900f);
            yield return new WaitForSecondsRealtime(3f);

            // Selects slot -1 up to five times, half a second apart, and stops as soon as nothing
            // is held. The Note then records whatever is still in hand.
            for (int i = 0; i < 5 && me.Holding.HeldItem; i++)
            {
                me.Inventory.LocalTrySelectSlot(-1);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Note("fx view: holding " + (me.Holding.HeldItem ? me.Holding.HeldItem.name : "nothing"));

            // The player stands 6 units out along the gap, facing a point 20 units out, so effects
            // staged 14 units out are in front of them. Positions pass through acb before use.
            Vector3 stand = acb(center + outward * 6f) + Vector3.up * 0.2f;
            float yaw = YawTo(stand, center + outward * 20f);
            me.LocalTeleport(stand, yaw, true);
            // One frame passes between the teleport and the Aim call.
            yield return null;
            Aim(yaw, 6f);
            yield return new WaitForSecondsRealtime(1.5f);

            // The origin sits 14 units out, 5 units toward -side and 1.4 up. The left runner
            // stands 5 units toward +side, so it is 10 units across from the origin, and the mid
            // runner stands on the gap line.
            Vector3 origin = acb(center + outward * 14f - side * 5f) + Vector3.up * 1.4f;
            Vector3 left = acb(center + outward * 14f + side * 5f);
            Vector3 mid = acb(center + outward * 14f);
            Creature target = scene.plugin.ServerSpawnMinion(EnemyKind.Runner, left + Vector3.up * 1f);
            Creature other = scene.plugin.ServerSpawnMinion(EnemyKind.Runner, mid + Vector3.up * 1f);
            // The check skips a runner that is null or destroyed. Each live one gets
            // Slow(creature, 1f, 300f) and an hp change of -100000.
            foreach (Creature creature in new Creature[] { target, other })
            {
                if (creature)
                {
                    Siege.Instance.Slow(creature, 1f, 300f);
                    creature.ServerChangeHp(-100000);
                }
            }
            yield return new WaitForSecondsRealtime(1.5f);

            scene.W = Weapons.Instance;
            // Aims half a unit above the first runner, or one unit above left if that runner is
            // missing.
            Vector3 aim = target ? target.transform.position + Vector3.up * 0.5f : left + Vector3.up;
            // Fourteen beam pulses go out 0.08 s apart. The laser capture is taken at index 8,
            // after eight waits, about 0.64 s in.
            for (int i = 0; i < 14; i++)
            {
                scene.PlayFx(FxKind.Beam, origin, aim, 0, 150);
                if (i == 8) FortressPlugin.Shot("fx_laser", 0f);
                yield return new WaitForSecondsRealtime(0.08f);
            }
            yield return new WaitForSecondsRealtime(0.6f);

            // Each effect below is followed by acc, called with a label and a rising list of
            // seconds.
            scene.PlayFx(FxKind.Gas, origin, left, 0, 6000);
            yield return acc("gas", new float[] { 0.3f, 0.75f, 1.6f, 3.5f });
            // Gas gets an extra 3 s before the boomerang starts.
            yield return new WaitForSecondsRealtime(3f);
            scene.PlayFx(FxKind.Boomerang, origin, left + Vector3.up, 0, 0);
            yield return acc("boomerang", new float[] { 0.2f, 0.45f, 0.8f });
            // The bubble trap and the hook pull pass the target's ObjectId, or 0 when the first
            // runner is missing.
            scene.PlayFx(FxKind.BubbleTrap, origin, aim, target ? target.ObjectId : 0, 3000);
            yield return acc("bubble", new float[] { 0.15f, 0.6f, 1.5f, 3.2f });
            scene.PlayFx(FxKind.HookPull, origin, aim, target ? target.ObjectId : 0, 0);
            yield return acc("hook", new float[] { 0.08f, 0.2f, 0.5f });
            // The missed hook is aimed 2 units from mid toward the left runner and 0.3 up, not at
            // either body.
            scene.PlayFx(FxKind.Hook, origin, mid + side * 2f + Vector3.up * 0.3f, 0, 0);
            yield return acc("hookmiss", new float[] { 0.1f, 0.25f, 0.4f });
            scene.PlayFx(FxKind.Whirl, origin, mid, 0, 5000);
            yield return acc("whirl", new float[] { 0.3f, 0.7f, 1.4f, 3f });
            yield return new WaitForSecondsRealtime(2f);
            // The sonic effect runs 8 units along side, starting from the origin.
            scene.PlayFx(FxKind.Sonic, origin, origin + side * 8f, 0, 0);
            yield return acc("conch", new float[] { 0.1f, 0.25f, 0.45f });
            // The hit effect uses aim as both its start and its end.
            scene.PlayFx(FxKind.WeaponHit, aim, aim, 0, 25);
            yield return acc("hit", new float[] { 0.05f, 0.2f });

            // The second stand is on the shore 19 units out, facing 30 units out, and Aim is
            // called with 10 instead of 6.
            Vector3 shore = acb(center + outward * 19f) + Vector3.up * 0.2f;
            me.LocalTeleport(shore, YawTo(shore, center + outward * 30f), true);
            yield return null;
            Aim(YawTo(shore, center + outward * 30f), 10f);
            yield return new WaitForSecondsRealtime(1f);

            // The water point is 27 units out, and its height is replaced with the value
            // WaterManager reports there.
            Vector3 water = center + outward * 27f;
            water.y = WaterManager.GetWaterHeight(water);
            // Sixteen shark passes walk across the water. At i=0 the point is water - 6·side, and
            // at i=15 it is water + 6·side (−6 + 15·0.8 = 6). Captures are named fx_shark_0 and
            // fx_shark_8.
            for (int i = 0; i < 16; i++)
            {
                Vector3 at = water - side * 6f + side * (i * 0.8f);
                scene.PlayFx(FxKind.Shark, at, at + side, 77, 1);
                if (i == 0 || i == 8) FortressPlugin.Shot(string.Format("fx_shark_{0}", i), 0f);
                yield return new WaitForSecondsRealtime(0.15f);
            }
            // The last shark call uses the same start and end, with 0 as its last argument, and is
            // labelled sharkdive.
            scene.PlayFx(FxKind.Shark, water, water, 77, 0);
            yield return acc("sharkdive", new float[] { 0.1f, 0.4f });
            scene.PlayFx(FxKind.Bubble, mid + Vector3.up, mid + Vector3.up, 0, 0);
            yield return acc("bubblepop", new float[] { 0.1f, 0.3f });
        }

        // Salvage, rank-up and enhance in the vault, then legendary procs, a dropped card,
        // a chest and the first drop of the next wave.
        IEnumerator VaultGearTest()
        {
            // The locals object also carries loot and me for its Act, RoundStarted, InBuildTime
            // and AtWave2 methods.
            var scene = new VaultGearLocals();
            scene.island = FortressIsland.Instance;
            scene.plugin = FortressPlugin.Instance;
            scene.loot = Loot.Instance;
            yield return Until(scene.IslandExists, 30f, "fortress island");
            // The vault wipe comes before the five ServerGive calls, so the note figures are taken
            // after only these gifts.
            scene.loot.ServerWipeVaultForTest();
            Tips.Show.Value = false;
            PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            scene.me = Player.LocalPlayer;
            Vector3 center = scene.island.Center;
            VaultData vault = scene.loot.Vault;
            scene.loot.ServerGive(Gear.SharkArmor, Rarity.Legendary, 1);
            scene.loot.ServerGive(Gear.BigNet, Rarity.Common, 5);
            scene.loot.ServerGive(Gear.Gunpowder, Rarity.Common, 1);
            scene.loot.ServerGive(Gear.Scope, Rarity.Epic, 1);
            scene.loot.ServerGive(Gear.Rebar, Rarity.Legendary, 1);
            // Act applies one vault action to a gear and rarity. Salvage runs once on the
            // legendary armor and five times on the five common big nets.
            scene.Act(VaultAction.Salvage, Gear.SharkArmor, Rarity.Legendary);
            for (int i = 0; i < 5; i++)
                scene.Act(VaultAction.Salvage, Gear.BigNet, Rarity.Common);
            Note(string.Format("salvage: scales {0} (expect 25), big nets left {1}", vault.Scales, vault.Count(Gear.BigNet, Rarity.Common)));
            // Each action is followed by a Note that reads Scales and counts from the same vault
            // reference.
            scene.Act(VaultAction.Ascend, Gear.Gunpowder, Rarity.Common);
            Note(string.Format("rank up: gunpowder common {0} rare {1}, scales {2} (expect 21)", vault.Count(Gear.Gunpowder, Rarity.Common), vault.Count(Gear.Gunpowder, Rarity.Rare), vault.Scales));
            scene.Act(VaultAction.Ascend, Gear.Scope, Rarity.Epic);
            Note(string.Format("epic -> legendary by scales refused: scope epic {0} legendary {1}", vault.Count(Gear.Scope, Rarity.Epic), vault.Count(Gear.Scope, Rarity.Legendary)));
            // The rebar's value is read before and after Enhance, so the note shows both numbers
            // together with its enhance level.
            float before = vault.ValueOf(Gear.Rebar, Rarity.Legendary);
            scene.Act(VaultAction.Enhance, Gear.Rebar, Rarity.Legendary);
            Note(string.Format("enhance: rebar +{0}, value {1:F2} -> {2:F2}, scales {3} (expect 6)", vault.EnhanceOf(Gear.Rebar), before, vault.ValueOf(Gear.Rebar, Rarity.Legendary), vault.Scales));

            // The player is placed at the vault door facing VaultPos. The Quartermaster desk opens
            // with the legendary rebar selected, and it is captured before Close.
            Vector3 door = scene.island.VaultDoor;
            scene.me.LocalTeleport(door + Vector3.up * 0.5f, YawTo(door, scene.island.VaultPos), true);
            yield return new WaitForSecondsRealtime(1f);
            VaultUI.Instance.Open(VaultUI.Desk.Quartermaster);
            VaultUI.Instance.DebugSelect(Gear.Rebar, Rarity.Legendary);
            yield return new WaitForSecondsRealtime(1f);
            FortressPlugin.Shot("gear3_vault", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            VaultUI.Instance.Close();

            // Gunpowder, scope and rebar are equipped as legendary and shark armor as epic,
            // through DebugEquip rather than Act.
            foreach (Gear gear in new Gear[] { Gear.Gunpowder, Gear.Scope, Gear.Rebar })
                scene.loot.DebugEquip(scene.me, gear, Rarity.Legendary);
            scene.loot.DebugEquip(scene.me, Gear.SharkArmor, Rarity.Epic);
            scene.me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0f, true);
            yield return Until(scene.RoundStarted, 15f, "round start");
            yield return Until(scene.InBuildTime, 5f, "build time");
            scene.plugin.DebugExtendBuild(300f);
            // 2000 passes through Siege.Money before it is added, and SpendLikeAPlayer then runs
            // from the island center.
            Siege.Instance.ServerAddCoins(Siege.Money(2000));
            SpendLikeAPlayer(center);

            float angle = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            // The perch is 6 units out, 4 units toward -side and 1.8 up from the abu result,
            // facing 15 units out.
            Vector3 perch = abu(center + outward * 6f - side * 4f) + Vector3.up * 1.8f;
            scene.me.LocalTeleport(perch, YawTo(perch, center + outward * 15f), true);
            // Eight runners form a row 21 units out and 3 up. The term i − 3.5 runs from −3.5 to
            // 3.5, so the offsets along side go from −4.2 to 4.2, 1.2 apart.
            for (int i = 0; i < 8; i++)
                scene.plugin.ServerSpawnMinion(EnemyKind.Runner, center + outward * 21f + side * (i - 3.5f) * 1.2f + Vector3.up * 3f);
            // Waits up to 25 s for abt to report above zero for either the gunpowder or the scope
            // proc key.
            yield return Until(() => abt("proc_Gunpowder") > 0 || abt("proc_Scope") > 0, 25f, "a legendary flash");
            FortressPlugin.Shot("gear3_proc", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            // Lists every Counters key that starts with proc_, with the 5-character prefix cut, so
            // proc_Rebar with value 3 prints as "Rebar 3".
            Note("flashes: " + string.Join(", ", Counters.Where(kv => kv.Key.StartsWith("proc_")).Select(kv => kv.Key.Substring(5) + " " + kv.Value.ToString())));
            scene.plugin.DebugKillAll();
            yield return new WaitForSecondsRealtime(1f);

            // The spot is read after the kill-all, and the epic incendiary is dropped 1.5 units
            // out from it before the player steps onto it.
            Vector3 spot = scene.me.Transform.position;
            scene.loot.DebugDrop(Gear.Incendiary, Rarity.Epic, spot + outward * 1.5f);
            yield return new WaitForSecondsRealtime(0.4f);
            scene.me.LocalTeleport(spot + outward * 1.5f + Vector3.up * 0.3f, YawTo(spot, center + outward * 15f), true);
            yield return new WaitForSecondsRealtime(1.2f);

            // If ServerChestPos holds no value, GetValueOrDefault falls back to the island center.
            scene.loot.ServerSpawnChest(10);
            Vector3 chest = scene.loot.ServerChestPos.GetValueOrDefault(center);
            yield return new WaitForSecondsRealtime(0.5f);
            scene.me.LocalTeleport(chest + Vector3.up * 0.5f, 0f, true);
            yield return new WaitForSecondsRealtime(1.5f);
            FortressPlugin.Shot("gear3_cards", 0f);
            yield return new WaitForSecondsRealtime(0.5f);

            // The loot_dropped count is kept before the new round, so the final note can check
            // that wave 2's first kill raised it by at least one.
            int dropped = abt("loot_dropped");
            scene.loot.ServerNewRound();
            // The test jumps to wave 2, waits up to 5 s for it, clears the wave and spawns one
            // runner 10 units out.
            scene.plugin.DebugJumpToWave(2);
            yield return Until(scene.AtWave2, 5f, "wave 2");
            scene.plugin.DebugKillAll();
            yield return new WaitForSecondsRealtime(0.5f);
            Creature runner = scene.plugin.ServerSpawnMinion(EnemyKind.Runner, center + outward * 10f + Vector3.up * 3f);
            yield return new WaitForSecondsRealtime(0.5f);
            if (runner) runner.ServerChangeHp(100000);
            yield return new WaitForSecondsRealtime(1f);
            Note(string.Format("first kill of wave 2 dropped: {0}", abt("loot_dropped") - dropped >= 1));
            // Tips are shown again at the end. Both other coroutines leave them as they are.
            Tips.Show.Value = true;
        }

        // Two loadouts over two rounds: core, coins, wall cost and armor first; then net
        // capacity, burning, tesla shots and a chest's game item.
        IEnumerator LoadoutTest()
        {
            // The locals object supplies Equip and the Round1Started and Round2Started conditions.
            var scene = new LoadoutLocals();
            scene.island = FortressIsland.Instance;
            scene.plugin = FortressPlugin.Instance;
            scene.loot = Loot.Instance;
            yield return Until(scene.IslandExists, 30f, "fortress island");
            scene.loot.ServerWipeVaultForTest();
            IgnorePlayers = true;
            scene.me = Player.LocalPlayer;
            Vector3 center = scene.island.Center;
            // Six gears are equipped at once. The note prints the fortress list and the personal
            // slots found under Loot.KeyOf(me).
            scene.Equip(new Gear[] { Gear.Gunpowder, Gear.Rebar, Gear.CoreShield, Gear.WarChest, Gear.SharkArmor, Gear.ToolBelt });
            Note("loadout 1: fortress [" + string.Join(",", scene.loot.Vault.Fortress) + "], mine [" + string.Join(",", scene.loot.Vault.Slots(Loot.KeyOf(scene.me))) + "]");
            scene.me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0f, true);
            yield return Until(scene.Round1Started, 15f, "round 1 start");

            Note(string.Format("core {0}/{1} (expect 2000), coins {2} (expect 425)", Siege.Instance.CoreHp, Siege.Instance.CoreMax, Siege.Instance.ServerCoins));
            // Coins are read after the start note, so the wall's cost is the difference taken once
            // WallAt has run.
            int coins = Siege.Instance.ServerCoins;
            float angle = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            WallAt(center + outward * 15f + Vector3.up * 1.2f, outward);
            // The newest piece is taken to be the one with the highest Id.
            PieceState wall = BuildSystem.Instance.ServerPieces.OrderByDescending(p => p.Id).FirstOrDefault();
            Note(string.Format("wall: cost {0} (expect 8), max hp {1} (expect 360)", coins - Siege.Instance.ServerCoins, wall.MaxHp));
            yield return new WaitForSecondsRealtime(1f);

            // Health is read before a 40-point hurt, and again one second later.
            int hp = scene.me.Vitals.Health;
            Siege.HurtPlayer(scene.me, 40, Vector3.zero);
            yield return new WaitForSecondsRealtime(1f);
            Note(string.Format("bite of 40 with shark armor: hp {0} -> {1} (expect -22)", hp, scene.me.Vitals.Health));
            // F9 goes through TestKey with both flags false, and 2 s pass before the loadout is
            // swapped.
            scene.plugin.TestKey(Key.F9, false, false);
            yield return new WaitForSecondsRealtime(2f);

            // Each pass re-reads the list and requests removal of its first entry until the list
            // is empty. Fortress entries are cleared first, then personal slots.
            while (scene.loot.Vault.Fortress.Count > 0)
                scene.loot.ServerRequest(scene.me, new VaultRequest { Action = VaultAction.UnequipFortress, Gear = scene.loot.Vault.Fortress[0].Item1, Rarity = scene.loot.Vault.Fortress[0].Item2 });
            while (scene.loot.Vault.Slots(Loot.KeyOf(scene.me)).Count > 0)
            {
                var slot = scene.loot.Vault.Slots(Loot.KeyOf(scene.me))[0];
                scene.loot.ServerRequest(scene.me, new VaultRequest { Action = VaultAction.UnequipPersonal, Gear = slot.Item1, Rarity = slot.Item2 });
            }
            scene.Equip(new Gear[] { Gear.Incendiary, Gear.FrostCore, Gear.TeslaCoil, Gear.Scope, Gear.BigNet, Gear.FishGloves });
            Note("loadout 2: fortress [" + string.Join(",", scene.loot.Vault.Fortress) + "], mine [" + string.Join(",", scene.loot.Vault.Slots(Loot.KeyOf(scene.me))) + "]");
            // God mode is toggled only now, after the armor check of round 1.
            PlayerManager.ToggleGodMode();
            scene.me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0f, true);
            yield return Until(scene.Round2Started, 15f, "round 2 start");

            // Net capacity is looked up by the player's ObjectId.
            Note(string.Format("net capacity {0} (expect 20)", FortressNet.Instance.ServerCapOf(scene.me.ObjectId)));
            Siege.Instance.ServerAddCoins(Siege.Money(600));
            SpendLikeAPlayer(center);
            // Build time is skipped after spending, and the test waits up to 40 s for the
            // burn_ticks counter to appear.
            scene.plugin.SkipBuildTime();
            yield return Until(() => Counters.ContainsKey("burn_ticks"), 40f, "incendiary burn");
            // TryGetValue reports 0 for a counter that was never written.
            Note(string.Format("burn ticks {0}, tesla shots {1}", Counters.TryGetValue("burn_ticks", out int burns) ? burns : 0, Counters.TryGetValue("shots_Tesla", out int shots) ? shots : 0));
            scene.plugin.TestKey(Key.F9, false, false);
            yield return new WaitForSecondsRealtime(2f);

            // ForceGameItem stays set while the chest spawns and the player stands on it, and is
            // cleared afterward.
            ForceGameItem = true;
            scene.loot.ServerSpawnChest(20);
            Vector3 chest = scene.loot.ServerChestPos.GetValueOrDefault(center);
            yield return new WaitForSecondsRealtime(0.5f);
            scene.me.LocalTeleport(chest + Vector3.up * 0.5f, 0f, true);
            yield return new WaitForSecondsRealtime(2f);
            ForceGameItem = false;
            // Substring(10) removes the "game_item_" prefix, which is 10 characters long.
            Note("game item: " + string.Join(", ", Counters.Where(kv => kv.Key.StartsWith("game_item_")).Select(kv => kv.Key.Substring(10))));
            // The camera sits at an offset of (-2.5, 1.2, -3) from the chest. The yaw is taken
            // from the same offset at chest height toward the chest.
            yield return Look(chest + new Vector3(-2.5f, 1.2f, -3f), YawTo(chest + new Vector3(-2.5f, 0f, -3f), chest), "chest_item", 1f);
        }
    }
}
