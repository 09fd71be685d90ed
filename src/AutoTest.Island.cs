/*
 * Runs a scripted pass over the fortress island as a coroutine, recording results as it goes. It
 * waits for the island and puts the local player in god mode, then tests in turn: ground clearing,
 * the vault chute, taking a fish back out, the vault screens, the market stall, the anvil and the
 * smith bench merge, the counter crate, the lighthouse door and round start, the smith shop, and
 * the end of the round. Each step places items or sends requests, waits real time for networked
 * state to settle, then writes before and after figures with Note, often with the expected value,
 * and takes a named screenshot with FortressPlugin.Shot. Later steps reuse values captured
 * earlier: the fish kind and its weight, the smithy camera spot and the gate's starting height.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo;

public partial class AutoTest : MonoBehaviour
{
    IEnumerator IslandScenario()
    {
        var island = FortressIsland.Instance;
        // Every later step reads island positions, so nothing runs until the island reports it
        // exists; Until gives up after 30 s under the label shown.
        yield return Until(() => island.Exists, 30f, "fortress island");
        // ToggleGodMode flips the current state, so it is called only when god mode is off.
        if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
        IgnorePlayers = true;
        Tips.Show.Value = false;
        var me = Player.LocalPlayer;
        var loot = Loot.Instance;
        var plugin = FortressPlugin.Instance;
        // GameInfo's private static _allItems table is read by reflection, keyed by byte item id,
        // to find a creature to use as the test fish.
        var all = (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_allItems").GetValue(null);
        // Prefers a non-boss creature that is not a RunningFish and whose name contains "bass",
        // otherwise takes the first such creature; the fallback First throws if there is none.
        var fishKind = all.Values.FirstOrDefault(i => i is Creature c && c.BossType == BossType.NotABoss && i is not RunningFish && i.name.ToLower().Contains("bass"))
                       ?? all.Values.First(i => i is Creature c && c.BossType == BossType.NotABoss && i is not RunningFish);
        var knife = GameInfo.GetSpawnable("knife");
        var knifeId = knife.ID;
        // Three knives and a common laser are dropped near the centre so the clear below has loose
        // things to remove.
        for (int k = 0; k < 3; k++)
            ItemManager.Instance.SpawnNewItem(knife, island.Center + new Vector3(2f + k, 3f, -9f), Quaternion.identity);
        WeaponItems.ServerSpawn(Gear.Laser, Rarity.Common, island.Center + new Vector3(-2f, 3f, -9f));
        yield return new WaitForSecondsRealtime(1.5f);

        var lying = LooseOnIsland(island);
        // The note reports this key press as Shift+F7, the clear-the-ground command; it expects
        // zero loose things afterwards and reads the ground_cleared stat.
        plugin.TestKey(Key.F7, true, false);
        yield return new WaitForSecondsRealtime(1f);
        Note($"Shift+F7: {lying} things lying on the island -> {LooseOnIsland(island)} (expect 0), cleared {Stat("ground_cleared")}");
        // Raises the bought Storage count one step at a time until at least 8 slots are free,
        // enough for the fish, knife, rare laser and two guns dropped next. The loop depends on
        // StorageSlots growing with each step; for example, 20 slots with 15 used means 5 free, so
        // it repeats until the gap reaches 8.
        while (loot.Vault.StorageSlots - loot.Vault.SlotsUsed < 8)
            loot.Vault.Bought[Expansion.Storage] = loot.Vault.BoughtOf(Expansion.Storage) + 1;
        var chute = FindObjectOfType<VaultChute>().transform.position;
        var vaultEye = island.VaultPos + Quaternion.Euler(0f, 90f, 0f) * new Vector3(1.6f, 1.4000001f, 4.2f);
        yield return Fly(vaultEye, chute, null, 6f, 1.2f);

        // Baselines taken before anything falls, so the note can report what the chute added:
        // expect 3 stored, namely the fish, the knife and the rare laser.
        var storedBefore = Stat("vault_stored");
        var fishBefore = loot.Vault.CountItem(fishKind.ID);
        var knivesBefore = loot.Vault.CountItem(knifeId);
        var rareBefore = loot.Vault.Count(Gear.Laser, Rarity.Rare);
        // Items are stacked at 2.2, 2.8, 3.4 and 4 m above the chute so they drop in one after
        // another rather than overlapping.
        var fish = DropFish(fishKind, chute + Vector3.up * 2.2f);
        // Kept so the fish taken out later can be matched by its weight in TakenFish, within
        // 0.001.
        var weight = fish.RandomizedWeight;
        ItemManager.Instance.SpawnNewItem(knife, chute + Vector3.up * 2.8f, Quaternion.identity);
        WeaponItems.ServerSpawn(Gear.Laser, Rarity.Rare, chute + Vector3.up * 3.4f);
        // Baselines for the gun check: the shotgun and pistol should become common gear entries
        // (expect +2) and not stay in the game item list (expect 0 growth).
        var gameItems = loot.Vault.Items.Count;
        var commonGuns = loot.Vault.Count(Gear.Shotgun, Rarity.Common) + loot.Vault.Count(Gear.Pistol, Rarity.Common);
        foreach (var can in new[] { "shotgun", "pistol" })
        {
            var gun = GameInfo.GetSpawnable(can);
            // GetSpawnable can come back empty; Unity's bool conversion skips a gun that isn't
            // found.
            if (gun) ItemManager.Instance.SpawnNewItem(gun, chute + Vector3.up * 4f, Quaternion.identity);
        }
        yield return new WaitForSecondsRealtime(0.6f);
        FortressPlugin.Shot("vault_swallow", 0f);
        yield return new WaitForSecondsRealtime(2f);
        Note($"vault door: stored {Stat("vault_stored") - storedBefore} (expect 3); {fishKind.name} {fishBefore} -> {loot.Vault.CountItem(fishKind.ID)} (weight {weight:0.000}), knives {knivesBefore} -> {loot.Vault.CountItem(knifeId)}, rare lasers {rareBefore} -> {loot.Vault.Count(Gear.Laser, Rarity.Rare)}; slots {loot.Vault.SlotsUsed}/{loot.Vault.StorageSlots}");
        // Asks the server to take one fish of this kind out of vault slot 0 for the local player.
        loot.ServerRequest(me, new VaultRequest { Action = VaultAction.TakeItem, Item = fishKind.ID, Slot = 0, Count = 1 });
        yield return new WaitForSecondsRealtime(1.5f);

        // Finds the spawned item with the fish's id and its remembered weight, which shows whether
        // the vault kept the weight.
        var taken = FindObjectsOfType<Item>().Where(i => TakenFish(i, fishKind, weight)).FirstOrDefault();
        Note(taken
            ? $"fish taken out: weight {taken.RandomizedWeight:0.000} (went in at {weight:0.000}), dead {(taken.Creature && taken.Creature.IsDead)}, in my hands {(taken.Holder == me || taken.IsInInventory)}, taken {Stat("item_taken")}"
            : "fish taken out: NONE");
        yield return Fly(island.VaultDoor + Vector3.up * 1.1f, island.VaultPos, null, 5f, 0.6f);
        // Opens the quartermaster desk once the camera is at the vault door; tab 3 below is shot
        // as the items view.
        VaultUI.Instance.Open(VaultUI.Desk.Quartermaster);
        yield return new WaitForSecondsRealtime(2.5f);
        FortressPlugin.Shot("vault_ui_all", 0f);
        yield return new WaitForSecondsRealtime(0.6f);
        VaultUI.Instance.DebugTab(3);
        yield return new WaitForSecondsRealtime(1.5f);
        FortressPlugin.Shot("vault_ui_items", 0f);
        yield return new WaitForSecondsRealtime(0.6f);

        // Lists the client's copy of the vault item counts, naming each id through GetSpawnable or
        // falling back to "#" plus the id.
        var listed = string.Join(", ", loot.ClientVault.ItemCount.Select(kv =>
            (GameInfo.GetSpawnable(kv.Key) ? GameInfo.GetSpawnable(kv.Key).name : "#" + kv.Key) + " x" + kv.Value));
        Note($"game items in the vault: {listed} (host list {loot.Vault.Items.Count}, guns kept as game items {loot.Vault.Items.Count - gameItems} (expect 0), turned into commons {loot.Vault.Count(Gear.Shotgun, Rarity.Common) + loot.Vault.Count(Gear.Pistol, Rarity.Common) - commonGuns} (expect 2))");
        VaultUI.Instance.DebugTab(1);
        // Picks the first owned non-weapon gear key to show on the gear tab; if none is owned it
        // gets the default tuple.
        var gear = loot.ClientVault.Owned.Keys.FirstOrDefault(k => !GearCatalog.IsWeapon(k.Item1));
        VaultUI.Instance.DebugSelect(gear.Item1, gear.Item2);
        yield return new WaitForSecondsRealtime(1f);
        FortressPlugin.Shot("vault_ui_gear", 0f);
        yield return new WaitForSecondsRealtime(0.6f);

        VaultUI.Instance.Close();
        var foodBefore = Stat("stall_food");
        // Broadcasts a food request over the reliable channel, then counts dead fish within 4 m of
        // the market stall and reports how cooked each is.
        InstanceFinder.ClientManager.Broadcast(new NetRequest { Food = true }, Channel.Reliable);
        yield return new WaitForSecondsRealtime(1.5f);
        var cooked = FindObjectsOfType<Item>().Where(i => AtStall(i, island)).ToList();
        Note($"stall food: bought {Stat("stall_food") - foodBefore}, dead fish at the stall {cooked.Count}, cookness {string.Join(", ", cooked.Select(g => g.Cookness.ToString("0.0")))}");

        // Anvil and camera spots are offsets in the smithy's frame turned -90° about Y; the same
        // two spots are flown to again for the shop.
        var anvil = island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-0.2f, 1.6f, 0.45f);
        var smithEye = island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(0.6f, 1.3000001f, 2.6f);
        yield return Fly(smithEye, anvil, null, 12f, 1.2f);
        var commonBefore = loot.Vault.Count(Gear.Laser, Rarity.Common);
        // Three common lasers stacked 0.3 m apart above the anvil; the note expects the common
        // laser count to rise by 3.
        for (int k = 0; k < 3; k++)
            WeaponItems.ServerSpawn(Gear.Laser, Rarity.Common, anvil + Vector3.up * (0.3f + 0.3f * k));
        yield return new WaitForSecondsRealtime(0.55f);
        FortressPlugin.Shot("anvil_swallow", 0f);
        yield return new WaitForSecondsRealtime(2f);
        Note($"anvil: common lasers {commonBefore} -> {loot.Vault.Count(Gear.Laser, Rarity.Common)} (expect +3)");
        VaultUI.Instance.Open(VaultUI.Desk.Smith);
        VaultUI.Instance.DebugSelect(Gear.Laser, Rarity.Common);
        yield return new WaitForSecondsRealtime(1.5f);
        FortressPlugin.Shot("smith_bench", 0f);
        yield return new WaitForSecondsRealtime(0.6f);

        var rareLasers = loot.Vault.Count(Gear.Laser, Rarity.Rare);
        // A Merge request on common lasers; the note expects exactly one more rare laser.
        loot.ServerRequest(me, new VaultRequest { Action = VaultAction.Merge, Gear = Gear.Laser, Rarity = Rarity.Common });
        yield return new WaitForSecondsRealtime(1.2f);
        Note($"bench: rare lasers {rareLasers} -> {loot.Vault.Count(Gear.Laser, Rarity.Rare)} (expect +1)");
        FortressPlugin.Shot("smith_bench_after", 0f);
        yield return new WaitForSecondsRealtime(0.6f);

        VaultUI.Instance.Close();
        var counterEye = island.CounterPos + new Vector3(-2.6f, 1.5f, -1.4f);
        yield return Fly(counterEye, island.CounterPos + Vector3.up, null, 15f, 1.2f);
        // A dead fish dropped onto the counter, which the crate should sell (crate_sold_item
        // stat).
        DropFish(fishKind, island.CounterPos + Vector3.up * 2.6f);
        yield return new WaitForSecondsRealtime(0.85f);
        FortressPlugin.Shot("crate_swallow", 0f);
        yield return new WaitForSecondsRealtime(1.5f);
        Note($"crate: sold {Stat("crate_sold_item")}");

        var door = FindObjectOfType<LighthouseDoor>();
        var lighthouse = island.LighthousePos;
        yield return Fly(lighthouse + new Vector3(0.6f, 1.4000001f, -3.4f), lighthouse + Vector3.up * 1.6f, "lighthouse_door", 2f, 1.2f);
        // The gate and clam hinge are siblings under the door's parent; -1 stands for a missing
        // part in every reading below.
        var gate = door ? door.transform.parent.Find("Gate") : null;
        var gateY = gate ? gate.localPosition.y : -1f;
        var clam = door ? door.transform.parent.Find("ClamHinge") : null;
        // Three presses in a row: the first should start the countdown, the second should cancel
        // it, and the third starts it again and waits up to 10 s for the round.
        if (door) door.Interact(me);
        yield return new WaitForSecondsRealtime(1.6f);
        Note($"E at the door: counting {island.Starting}, countdown {Siege.Instance.View.ReadyCountdown}, pulled {Stat("gate_pulled")}");
        FortressPlugin.Shot("gate_countdown", 0f);
        yield return new WaitForSecondsRealtime(0.4f);
        if (door) door.Interact(me);
        yield return new WaitForSecondsRealtime(1.2f);
        Note($"E again: counting {island.Starting} (expect False), cancelled {Stat("gate_cancelled")}, round {plugin.Running}");
        if (door) door.Interact(me);
        yield return Until(() => plugin.Running, 10f, "the round to start");
        yield return new WaitForSecondsRealtime(1.5f);
        yield return new WaitForSecondsRealtime(3f);
        // Localised Euler angles are reported in 0 to 360, so 360 minus x gives how far the clam
        // has opened.
        Note($"round started from the door: {plugin.Running}; gate {gateY:0.00} -> {(gate ? gate.localPosition.y : -1f):0.00} (sunk), clam open {(clam ? 360f - clam.localEulerAngles.x : -1f):0} deg");
        FortressPlugin.Shot("gate_open", 0f);
        yield return new WaitForSecondsRealtime(0.4f);

        // Coins are added first so the boomerang purchase from the shop tab can be afforded.
        Siege.Instance.ServerAddCoins(Siege.Money(2000));
        yield return Fly(smithEye, anvil, null, 12f, 1.2f);
        VaultUI.Instance.Open(VaultUI.Desk.Smith);
        VaultUI.Instance.DebugTab(2);
        VaultUI.Instance.DebugSelect(Gear.Boomerang, Rarity.Common);
        yield return new WaitForSecondsRealtime(1.2f);
        FortressPlugin.Shot("smith_shop", 0f);
        yield return new WaitForSecondsRealtime(0.5f);
        var boughtBefore = Stat("weapon_bought");
        loot.ServerRequest(me, new VaultRequest { Action = VaultAction.Buy, Gear = Gear.Boomerang });
        yield return new WaitForSecondsRealtime(1f);

        VaultUI.Instance.Close();
        // Any spawned common boomerang counts, wherever it is, so the note can tell whether it
        // ended up in hand, on the ground or nowhere.
        var boomerang = FindObjectsOfType<Item>().FirstOrDefault(i =>
            i && i.IsSpawned && WeaponItems.Is(i, out var kind, out var rarity) && kind == Gear.Boomerang && rarity == Rarity.Common);
        Note($"shop: bought {Stat("weapon_bought") - boughtBefore}, a common boomerang {(boomerang ? (boomerang.Holder == me || boomerang.IsInInventory ? "in my hands" : "on the ground") : "NOWHERE")}");
        if (boomerang)
        {
            // Picked up only if not already held, so the weapon HUD screenshot shows it.
            if (boomerang.Holder != me && !boomerang.IsInInventory) boomerang.PickUp(me, true, true);
            yield return new WaitForSecondsRealtime(1.5f);
            FortressPlugin.Shot("weapon_hud", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // Stops the round, closes the results screen, then checks the gate rising back toward the
        // height recorded before the round.
        plugin.DebugStopRound();
        yield return Until(() => !plugin.Running, 10f, "round over");
        yield return new WaitForSecondsRealtime(1f);
        FortressIsland.Instance.CloseResults();
        yield return new WaitForSecondsRealtime(2.5f);
        Note($"after the round: gate at {(gate ? gate.localPosition.y : -1f):0.00} (rising back to {gateY:0.00})");
        FortressPlugin.Shot("gate_shut", 0f);
        yield return new WaitForSecondsRealtime(0.4f);
    }

    /// <summary>Spawned things lying loose on the island: not held, not carried, and no live creature.</summary>
    static int LooseOnIsland(FortressIsland island) => FindObjectsOfType<Item>().Count(i =>
        i && i.IsSpawned && !i.IsDestroying && !i.Holder && !i.IsInInventory
        && (!i.Creature || i.Creature.IsDead) && island.OnIsland(i.transform.position, 51f));

    /// <summary>A dead copy of the fish kind, spawned at the spot.</summary>
    static Item DropFish(Item kind, Vector3 at)
    {
        // The copy is killed before Server.Instance.Spawn so it goes out over the network already
        // dead; it is parented under the dynamic objects holder.
        var fish = Instantiate(kind, at, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        fish.Creature.ServerKillOnSpawn();
        Server.Instance.Spawn(fish.gameObject);
        return fish;
    }

    /// <summary>The fish of that kind and weight: the one that went into the vault.</summary>
    static bool TakenFish(Item i, Item kind, float weight) =>
        i && i.IsSpawned && i.ID == kind.ID && Mathf.Abs(i.RandomizedWeight - weight) < 0.001f;

    /// <summary>A dead fish within 4 m of the market stall.</summary>
    static bool AtStall(Item i, FortressIsland island) =>
        i && i.IsSpawned && i.Creature && i.Creature.IsDead && (i.transform.position - island.MarketPos).sqrMagnitude < 16f;
}
