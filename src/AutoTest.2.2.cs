/*
 * Runs a scripted coroutine that puts the absorber weapon through its paces on the fortress
 * island. It records readings with Note and takes screenshots with FortressPlugin.Shot. The steps
 * are: wait for the island, ready the local player and start a round, then try to buy an absorber
 * while vault.Best is 0 and again after raising it. After that it fires at a boss trophy, at
 * targets while each boss trophy is stored in turn, and at a laser item and a pistol item.
 * AbsorberLocals carries state shared between steps (key, eye, mid, tank, pistols0) and supplies
 * the predicates passed to Until. The starting vault.Best is written back just before the round is
 * stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo
{
    public partial class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Every fixed wait is a WaitForSecondsRealtime, so it counts unscaled time and ignores
        /// Time.timeScale; each Until call gets a predicate, a timeout in seconds and a label.
        /// </summary>
        private IEnumerator AbsorberProbe()
        {
            // The singletons are captured once into ctx, whose methods (IslandExists,
            // RoundStarted, IsUnlocked, IsAbsorbed) later serve as Until predicates.
            AbsorberLocals ctx = new AbsorberLocals
            {
                island = FortressIsland.Instance,
                plugin = FortressPlugin.Instance,
                loot = Loot.Instance
            };
            yield return Until(ctx.IslandExists, 30f, "fortress island");

            // ToggleGodMode flips the mode, so it is only called when god mode is off; an
            // unconditional call would switch an active god mode off.
            if (!PlayerManager.InGodMode)
            {
                PlayerManager.ToggleGodMode();
            }

            IgnorePlayers = true;
            Tips.Show.Value = false;
            yield return Revive();

            Player player = Player.LocalPlayer;
            // ctx.key is the player's entry in vault.Absorbed and is the key later passed to
            // AbsorbedOf, so it must be set before any of those lookups.
            ctx.key = Loot.KeyOf(player);
            VaultData vault = ctx.loot.Vault;
            Vector3 center = ctx.island.Center;
            float standHeight = 1.1f;
            // The original Best is kept for the final restore. Best is then forced to 0 and this
            // key's absorbed item is cleared, and SaveVault persists both before the first buy
            // attempt.
            int best = vault.Best;
            vault.Absorbed.Remove(ctx.key);
            vault.Best = 0;
            ctx.loot.SaveVault();
            player.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * standHeight, 0f);
            ctx.plugin.TestKey(Key.F9);
            yield return Until(ctx.RoundStarted, 15f, "round start");

            ctx.plugin.DebugExtendBuild(3000f);
            Siege.Instance.ServerAddCoins(Siege.Money(20000));
            // Inventory items and the held item are merged, null or destroyed entries are dropped
            // by the Unity bool check, and Distinct removes a held item that is also in the
            // inventory. ToList copies the sequence because RemoveItem changes the dictionary
            // being read.
            foreach (Item item in (from i in player.Inventory._items.Values.Append(player.Holding.HeldItem)
                                   where i
                                   select i).Distinct().ToList())
            {
                player.Inventory.RemoveItem(item);
                item.DestroyItem();
            }

            // Both points are offsets from SmithyPos rotated -90° about Y. The player stands at
            // the counter point, raised to standHeight + 0.2, facing the smith point through
            // YawTo.
            Vector3 smith = ctx.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-0.2f, 1.6f, 0.45f);
            Vector3 counter = ctx.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(0.6f, standHeight + 0.2f, 2.6f);
            player.LocalTeleport(counter, YawTo(counter, smith));
            yield return new WaitForSecondsRealtime(1f);

            // Money is read right before the buy. With Best at 0 the note expects the same amount
            // afterwards and an unchanged hand.
            int money = Siege.Instance.ServerCoins;
            ctx.loot.ServerRequest(player, new VaultRequest
            {
                Action = VaultAction.Buy,
                Gear = Gear.Absorber,
                Rarity = Rarity.Common
            });
            yield return new WaitForSecondsRealtime(1.5f);

            Note($"locked (best 0): money {money} -> {Siege.Instance.ServerCoins} (expect the same), in hand '{(player.Holding.HeldItem ? player.Holding.HeldItem.GetName() : "nothing")}'");
            VaultUI.Instance.Open(VaultUI.Desk.Smith);
            VaultUI.Instance.DebugTab(2);
            VaultUI.Instance.DebugSelect(Gear.Absorber, Rarity.Common);
            yield return new WaitForSecondsRealtime(2f);

            FortressPlugin.Shot("absorber_shop_locked");
            yield return new WaitForSecondsRealtime(0.5f);

            // Mathf.Max keeps an original Best above 10. IsUnlocked is awaited before reselecting,
            // so the second screenshot shows the unlocked shop.
            vault.Best = Mathf.Max(best, 10);
            ctx.loot.SaveVault();
            yield return Until(ctx.IsUnlocked, 5f, "unlocked");

            VaultUI.Instance.DebugSelect(Gear.Absorber, Rarity.Common);
            yield return new WaitForSecondsRealtime(1f);

            FortressPlugin.Shot("absorber_shop_open");
            yield return new WaitForSecondsRealtime(0.5f);

            VaultUI.Instance.Close();
            // Money is re-read after closing the UI; for this buy the note expects a drop of
            // Loot.ShopPrice(Gear.Absorber).
            money = Siege.Instance.ServerCoins;
            ctx.loot.ServerRequest(player, new VaultRequest
            {
                Action = VaultAction.Buy,
                Gear = Gear.Absorber,
                Rarity = Rarity.Common
            });
            yield return new WaitForSecondsRealtime(2f);

            Note($"bought: money {money} -> {Siege.Instance.ServerCoins} (expect -{Loot.ShopPrice(Gear.Absorber)}), in hand '{(player.Holding.HeldItem ? player.Holding.HeldItem.GetName() : "nothing")}', counted {acp("weapon_bought")}");
            // If the buy left no absorber in hand, one is spawned a unit above the player and,
            // after 0.4 s, assigned to the player through the server holder logic, so later firing
            // still uses an absorber.
            if (!WeaponItems.Held(player, out var gear, out var _) || gear != Gear.Absorber)
            {
                Item spare = WeaponItems.ServerSpawn(Gear.Absorber, Rarity.Common, player.Transform.position + Vector3.up);
                yield return new WaitForSecondsRealtime(0.4f);

                if (spare)
                {
                    Server.Instance.RpcLogic___SetItemHolder___3876263354(spare, player, null);
                }
            }

            // GapAngles[0] is in degrees and is converted to radians. For 90° it gives outward
            // (0,0,1) and side = up × outward = (1,0,0). Points 6, 10 and 16 units out give the
            // standing spot, the trophy spot and ctx.mid.
            float angle = FortressIsland.GapAngles[0] * ((float)Math.PI / 180f);
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            Vector3 standAt = acq(center + outward * 6f);
            ctx.eye = standAt + Vector3.up * 1.6f;
            Vector3 spot = acq(center + outward * 10f);
            ctx.mid = acq(center + outward * 16f);
            player.LocalTeleport(standAt + Vector3.up * 0.2f, YawTo(ctx.eye, spot));
            ctx.plugin.DebugKillAll();
            Item trophy = BossTrophies.ServerSpawn(EnemyKind.Warden, spot + Vector3.up * 0.6f);
            yield return new WaitForSecondsRealtime(2f);

            // spot is the fallback aim point when the trophy failed to spawn. The first shot
            // passes byte 0 and the next seven pass 1, 0.1 s apart, with a screenshot after the
            // third.
            Vector3 trophyAt = trophy ? trophy.transform.position : spot;
            for (int n = 0; n < 8; n++)
            {
                Weapons.Instance.ServerFire(player, ctx.FireAt(trophyAt, (byte)(n != 0 ? 1 : 0)));
                if (n == 2)
                {
                    FortressPlugin.Shot("absorber_sucking");
                }

                yield return new WaitForSecondsRealtime(0.1f);
            }

            Weapons.Instance.ServerFire(player, ctx.FireAt(trophyAt, 2));
            yield return Until(ctx.IsAbsorbed, 5f, "absorbed");

            // The held id is compared against the warden trophy id; `!trophy` reads true once the
            // trophy object is destroyed.
            StoredItem held = ctx.loot.ClientVault.AbsorbedOf(ctx.key);
            Note($"sucked in: id {held?.Id ?? 0} (the warden's trophy is {BossTrophies.IdOf(EnemyKind.Warden)}), worth {held?.Worth ?? 0}, the trophy gone {!trophy}, absorbed {acp("absorbed")}");
            yield return new WaitForSecondsRealtime(1f);

            Aim(YawTo(ctx.eye, ctx.mid), 12f);
            yield return new WaitForSecondsRealtime(1f);

            FortressPlugin.Shot("absorber_holding");
            yield return new WaitForSecondsRealtime(0.4f);

            // For each boss, the vault entry is overwritten with that boss's trophy id and worth,
            // then saved. Targets are spawned at mid and 2.2 units sideways, and one shot is fired
            // at the first target. Koi and Voxel get longer screenshot delays, and Kraken gets a
            // 3.2 s wait instead of 2 s.
            foreach (EnemyKind boss in EnemyCatalog.BossOrder)
            {
                ctx.plugin.DebugKillAll();
                yield return new WaitForSecondsRealtime(0.4f);

                vault.Absorbed[ctx.key] = new StoredItem
                {
                    Saved = new SavedItem
                    {
                        Exists = true,
                        ItemID = BossTrophies.IdOf(boss)
                    },
                    Worth = BossTrophies.Worth(boss)
                };
                ctx.loot.SaveVault();
                Creature first = ctx.SpawnTarget(ctx.mid);
                Creature second = ctx.SpawnTarget(acq(ctx.mid + side * 2.2f));
                player.LocalTeleport(standAt + Vector3.up * 0.2f, YawTo(ctx.eye, ctx.mid));
                yield return new WaitForSecondsRealtime(1.3f);

                Weapons.Instance.DebugReady(player);
                // Health is read before firing, with a missing target counted as 0. The acp
                // reading taken here is subtracted from the later one to give how often the move
                // went off.
                int firstHp = first ? first._hp.Value : 0;
                int secondHp = second ? second._hp.Value : 0;
                int moves = acp("absorber_move_" + boss.ToString());
                Weapons.Instance.ServerFire(player, ctx.FireAt((first ? first.transform.position : ctx.mid) + Vector3.up * 0.5f, 0));
                FortressPlugin.Shot("absorber_" + boss.ToString(), (boss == EnemyKind.Koi) ? 0.6f : ((boss == EnemyKind.Voxel) ? 0.4f : 0.25f));
                yield return new WaitForSecondsRealtime(boss == EnemyKind.Kraken ? 3.2f : 2f);

                Note($"{boss} move: went off {acp("absorber_move_" + boss.ToString()) - moves}, fish health {firstHp} -> {(first ? first._hp.Value : 0)} and {secondHp} -> {(second ? second._hp.Value : 0)}");
            }

            ctx.plugin.DebugKillAll();
            yield return new WaitForSecondsRealtime(0.5f);

            // Urchin's trophy is stored so the shots at the laser item test swapping: the note
            // expects the laser id held, one spit and the urchin trophy back in the world.
            vault.Absorbed[ctx.key] = new StoredItem
            {
                Saved = new SavedItem
                {
                    Exists = true,
                    ItemID = BossTrophies.IdOf(EnemyKind.Urchin)
                },
                Worth = BossTrophies.Worth(EnemyKind.Urchin)
            };
            ctx.loot.SaveVault();
            Weapons.Instance.DebugReady(player);
            Item laser = WeaponItems.ServerSpawn(Gear.Laser, Rarity.Rare, spot + Vector3.up * 0.4f);
            yield return new WaitForSecondsRealtime(2f);

            int spat = acp("absorber_spat");
            Vector3 laserAt = laser ? laser.transform.position : spot;
            Weapons.Instance.ServerFire(player, ctx.FireAt(laserAt, 3));
            Weapons.Instance.ServerFire(player, ctx.FireAt(laserAt, 5));
            yield return new WaitForSecondsRealtime(1.5f);

            held = ctx.loot.ClientVault.AbsorbedOf(ctx.key);
            // The search covers every BossTrophyItem in the scene and keeps only spawned Urchin
            // trophies.
            BossTrophyItem urchin = UnityEngine.Object.FindObjectsOfType<BossTrophyItem>().FirstOrDefault((BossTrophyItem t) => t.Boss == EnemyKind.Urchin && t.GetComponent<Item>().IsSpawned);
            Note($"swap: now holds id {held?.Id ?? 0} (a rare laser is {WeaponItems.IdOf(Gear.Laser, Rarity.Rare)}), spat {acp("absorber_spat") - spat} (expect 1), the urchin's trophy back in the world {(bool)urchin}");
            ctx.tank = ctx.SpawnTarget(ctx.mid);
            yield return new WaitForSecondsRealtime(1.3f);

            int tankHp = ctx.tank ? ctx.tank._hp.Value : 0;
            int copies = acp("absorber_copy_Laser");
            // tankAt is fixed before firing so the note can report how far the tank moved. Each of
            // the 15 shots re-reads TankPos to follow it, with a screenshot after the ninth.
            Vector3 tankAt = ctx.TankPos();
            Weapons.Instance.ServerFire(player, ctx.FireAt(tankAt, 0));
            for (int n = 0; n < 15; n++)
            {
                Weapons.Instance.ServerFire(player, ctx.FireAt(ctx.TankPos(), 1));
                if (n == 8)
                {
                    FortressPlugin.Shot("absorber_copy_laser");
                }

                yield return new WaitForSecondsRealtime(0.1f);
            }

            Weapons.Instance.ServerFire(player, ctx.FireAt(ctx.TankPos(), 2));
            Note($"copied laser: started {acp("absorber_copy_Laser") - copies}, tank health {tankHp} -> {(ctx.tank ? ctx.tank._hp.Value : 0)}, it drifted {(ctx.TankPos() - tankAt).magnitude:0.0} m");
            Item pistol = ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable("pistol"), spot + Vector3.up * 0.4f, Quaternion.identity);
            yield return new WaitForSecondsRealtime(2f);

            Weapons.Instance.DebugReady(player);
            Vector3 pistolAt = pistol ? pistol.transform.position : spot;
            Weapons.Instance.ServerFire(player, ctx.FireAt(pistolAt, 3));
            Weapons.Instance.ServerFire(player, ctx.FireAt(pistolAt, 5));
            yield return new WaitForSecondsRealtime(1.2f);

            held = ctx.loot.ClientVault.AbsorbedOf(ctx.key);
            int shots = acp("absorber_shot");
            // The old tank, if present, gets ServerChangeHp(999999) before ctx.tank is replaced by
            // a fresh target.
            if ((bool)ctx.tank)
            {
                ctx.tank.ServerChangeHp(999999);
            }

            ctx.tank = ctx.SpawnTarget(ctx.mid);
            yield return new WaitForSecondsRealtime(1.3f);

            tankHp = ctx.tank ? ctx.tank._hp.Value : 0;
            // Three rounds of a byte-0 and a byte-2 shot, one second apart; the note expects three
            // absorber_shot counts.
            for (int n = 0; n < 3; n++)
            {
                Weapons.Instance.ServerFire(player, ctx.FireAt(ctx.TankPos(), 0));
                Weapons.Instance.ServerFire(player, ctx.FireAt(ctx.TankPos(), 2));
                if (n == 1)
                {
                    FortressPlugin.Shot("absorber_item_shot", 0.05f);
                }

                yield return new WaitForSecondsRealtime(1f);
            }

            Note($"item shots: holds id {held?.Id ?? 0} worth {held?.Worth ?? 0}, shots {acp("absorber_shot") - shots} (expect 3), tank health {tankHp} -> {(ctx.tank ? ctx.tank._hp.Value : 0)}");
            // A new tank is spawned only when the current one is missing or at 0 health, so the
            // spit test starts against a living target.
            if (!((bool)ctx.tank && ctx.tank._hp.Value > 0))
            {
                ctx.tank = ctx.SpawnTarget(ctx.mid);
                yield return new WaitForSecondsRealtime(1.3f);
            }

            tankHp = ctx.tank ? ctx.tank._hp.Value : 0;
            int hits = acp("hook_fling_hit");
            // pistols0 snapshots the items with ID 66 that exist before the spit shot;
            // IsSpatPistol is then used to find a pistol among all items.
            ctx.pistols0 = UnityEngine.Object.FindObjectsOfType<Item>().Where((Item x) => (bool)x && x.ID == 66).ToList();
            Weapons.Instance.ServerFire(player, ctx.FireAt(ctx.TankPos(), 6));
            List<string> trail = new List<string>();
            // Fifteen samples, 0.1 s apart, each written as distance from eye/distance from a
            // point 0.5 above the tank. A "k" is appended when the rigidbody is kinematic and "?"
            // when there is none, e.g. "3.2/5.1k".
            for (int n = 0; n < 15; n++)
            {
                yield return new WaitForSecondsRealtime(0.1f);

                Item s = UnityEngine.Object.FindObjectsOfType<Item>().FirstOrDefault(ctx.IsSpatPistol);
                if ((bool)s && (bool)ctx.tank)
                {
                    trail.Add(string.Format("{0:0.0}/{1:0.0}{2}", (s.transform.position - ctx.eye).magnitude, (s.transform.position - (ctx.tank.transform.position + Vector3.up * 0.5f)).magnitude, s.Rig ? (s.Rig.isKinematic ? "k" : "") : "?"));
                }
            }

            Note($"spat pistol: metres from me / from the tank every 0.1 s: {string.Join(" ", trail)}; the tank {(ctx.tank ? (ctx.TankPos() - ctx.eye).magnitude : (-1f)):0.0} m away");
            Note($"spat out: holds {((ctx.loot.ClientVault.AbsorbedOf(ctx.key) != null) ? "something" : "nothing")} (expect nothing), hits {acp("hook_fling_hit") - hits}, tank health {tankHp} -> {((bool)ctx.tank ? ctx.tank._hp.Value : 0)}");
            FortressPlugin.Shot("absorber_empty");
            // Only Best is restored; the absorbed entry is left as the spit test left it before
            // the round stops.
            vault.Best = best;
            ctx.loot.SaveVault();
            ctx.plugin.DebugStopRound();
        }
    }
}
