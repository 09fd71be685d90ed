using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
    void Update()
    {
        // The network may not exist yet, and a second connection is a new network; register against the one in use.
        var nm = InstanceFinder.NetworkManager;
        if (nm && nm != _registeredOn)
        {
            _registeredOn = nm;
            nm.ServerManager.RegisterBroadcast<WeaponFire>(Net.Safe<WeaponFire>(((conn, f, ch) =>
            {
                var who = PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
                if (who) ServerFire(who, f);
            })));
            nm.ClientManager.RegisterBroadcast<WeaponState>(((s, ch) => OnState(s)));
            nm.ClientManager.RegisterBroadcast<HookYank>(((h, ch) =>
            {
                var mine = Player.LocalPlayer;
                if (!mine || !mine.Transform) return;
                mine.LocalTeleport(h.To, mine.Transform.eulerAngles.y);
                Fx.SoundRandom("PickUp_V", 1, 3, h.To, 0.8f, AudioDistance.Close);
                AutoTest.Count("hook_yank");
            }));
            nm.ClientManager.OnClientConnectionState += (a =>
            {
                if (a.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting) ClearViews();
            });
        }

        if (InstanceFinder.IsServerStarted) ServerTick();
        ClientTick();
    }

    // ---- shared ------------------------------------------------------------------

    // A fling grows with the square root of what the flung thing is worth.
    public static float FlingMult(int worth) => 1f + Mathf.Sqrt(Mathf.Max(0, worth) / 50f);

    // Whether an item is held by a hook or in flight from a fling.
    public static bool OnLine(Item it)
    {
        return Instance && it && (Instance._hooked.ContainsValue(it)
                                  || Instance._flung.Any(f => f.Item == it));
    }

    // The host's damage multiplier times the vault's: the server reads its own vault, a client the
    // synced copy, and with no vault the multiplier alone.
    internal static float Scale
    {
        get
        {
            var v = Loot.Instance ? (InstanceFinder.IsServerStarted ? Loot.Instance.Vault : Loot.Instance.ClientVault) : null;
            return (DamageMultiplier?.Value ?? 1f) * (v != null ? v.DamageMult : 1f);
        }
    }

    static Player PlayerById(int id) => PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == id);

    // Spawned, alive, visible and held by no one. Cached because every shot and every swing reads it.
    static List<Creature> Targets()
    {
        if (Time.time < _nextTargets) return _targets;
        _nextTargets = Time.time + 0.1f;
        _targets.Clear();
        _targetSeen.Clear();
        // A creature sits in both lists often enough that counting it twice hits it twice.
        foreach (var c in FortressPlugin.Alive)
            if (c && c.IsSpawned && c._hp.Value > 0 && !c.Holder && !Siege.Instance.IsHidden(c) && !Bosses.Entering(c) && _targetSeen.Add(c)) _targets.Add(c);
        if (CreatureManager.Instance)
            foreach (var c in Wild(CreatureManager.Instance))
                if (c && c.IsSpawned && c._hp.Value > 0 && !c.Holder && !Siege.Instance.IsHidden(c) && !Bosses.Entering(c) && _targetSeen.Add(c)) _targets.Add(c);
        return _targets;
    }

    // The middle of a creature's own mass, not the bit under its feet.
    static Vector3 Body(Creature c) => c.transform.position + Vector3.up * 0.5f;

    // How large a creature is drawn, never less than its normal size.
    static float SizeOf(Creature c)
        => Enemies.Instance && Enemies.Instance.TryGet(c, out var t) ? Mathf.Max(1f, Enemies.StatsOf(t).Scale) : 1f;

    static bool IsBoss(Creature c) => Enemies.Instance.TryGet(c, out var t) && EnemyCatalog.IsBoss(t.Kind);

    static bool IsSpitter(Creature c) => Enemies.Instance.TryGet(c, out var t) && t.Kind == EnemyKind.Spitter;

    static List<Creature> Along(Vector3 a, Vector3 b, float radius)
        => Targets().Where(c => Touches(c, a, b, radius))
                    .OrderBy(c => (Body(c) - a).sqrMagnitude).ToList();

    // How far past the centre of its body a creature larger than normal still counts as hit, in metres.
    static float Girth(Creature c) => 0.45f * (SizeOf(c) - 1f);

    // A boss's drawn bounds, grown by the width of the gun that reaches for it. Cached for a second
    // because measuring the bounds is costly.
    static Bounds BoxOf(Creature c, float radius)
    {
        if (!BossBoxes.TryGetValue(c, out var b) || Time.time > b.at)
        {
            if (BossBoxes.Count > BeamTop) BossBoxes.Clear();
            BossBoxes[c] = b = (Time.time + 1f, BossLooks.WorldBounds(c.transform));
        }
        var box = b.box;
        box.Expand(radius * 2f);                          // swollen on every axis by the width of the gun
        return box;
    }

    static bool Touches(Creature c, Vector3 a, Vector3 b, float radius)
    {
        if (!IsBoss(c)) return DistToSegment(Body(c), a, b) <= radius + Girth(c);
        // A boss is hit when the segment starts inside its box or runs into it before it ends.
        var box = BoxOf(c, radius);
        var d = b - a;
        var len = d.magnitude;
        return box.Contains(a) || (len > 0.0001f && box.IntersectRay(new Ray(a, d / len), out var t) && t <= len);
    }

    static bool Touches(Creature c, Vector3 p, float radius)
    {
        if (!IsBoss(c)) return (Body(c) - p).sqrMagnitude <= (radius + Girth(c)) * (radius + Girth(c));
        return BoxOf(c, radius).Contains(p);
    }

    // How far a shot reaches along its line before the world takes it. Fortress pieces and items on
    // the level layer let the shot pass.
    public static Vector3 Reach(Vector3 o, Vector3 d, float range)
    {
        foreach (var hit in Physics.RaycastAll(o, d, range, GameInfo.LevelLayer).OrderBy(h => h.distance))
        {
            var n = hit.collider.gameObject.name;
            if (n.StartsWith("FortressPiece") || n == "FortressCore") continue;
            if (ItemManager.Get(hit.collider)) continue;
            return hit.point;
        }
        return o + d * range;
    }

    // Where a round lands when nothing under it is finished: the nearest creature on the line if there
    // is one, otherwise the ground under the point the reach gave.
    static Vector3 Land(Vector3 o, Vector3 d, float range)
    {
        var point = Reach(o, d, range);
        var there = Along(o, point, 1.2f).FirstOrDefault();
        if (there) point = there.transform.position;
        if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out var ground, 40f, GameInfo.LevelLayer))
            point = ground.point;
        point.y = Mathf.Max(point.y, WaterManager.GetWaterHeight(point));
        return point;
    }

    // Where a beam is drawn from: a little ahead of the eye and below it.
    static Vector3 Muzzle(Vector3 o, Vector3 d) => o + d * 0.6f + Vector3.down * GatlingFloor;

    // Deals a hit with the perk, absorber, bubble, net and critical bonuses and says how much of it there was.
    static int Hurt(Creature c, float dmg, Player by)
    {
        if (!c || c._hp.Value <= 0) return 0;
        if (by) Stats.HandHit(c, by);
        dmg *= 1f + Perks.Of(by, Gear.Heavy);
        if (!IsBoss(c) && HoldsAbsorber(by)) dmg *= 2.5f;
        // A bubbled creature takes half again.
        if (Siege.Instance.IsBubbled(c)) dmg *= 1.5f;
        if (IsNetted(c)) dmg *= 1.3f;
        // A critical hit from the vault's upgrades doubles it.
        var v = Loot.Instance ? (InstanceFinder.IsServerStarted ? Loot.Instance.Vault : Loot.Instance.ClientVault) : null;
        if (v != null && v.CritChance > 0f && UnityEngine.Random.value < v.CritChance) dmg *= 2f;
        var amount = Mathf.Max(1, Mathf.RoundToInt(dmg));
        c.ServerChangeHp(amount);
        return amount;
    }

    // Shows the damage a hit dealt.
    static void HitNumber(Creature c, int dmg)
    {
        if (c && dmg > 0) Fx.Send(FxKind.WeaponHit, Body(c), Body(c), 0, dmg, 0);
    }

    // The server decides what a shot hurts from the gun the player holds and the vault as it stands
    // now; only the origin, the direction and the phase come from the client.
    public void ServerFire(Player who, WeaponFire f)
    {
        if (!who || !who.Transform || !PlayerManager.AlivePlayers.Contains(who)) return;
        if (!WeaponItems.Held(who, out var g, out var rarity) || GearCatalog.IsGameGun(g)) return;
        if (!Finite(f.Origin) || !Finite(f.Dir)) return;

        var o = f.Origin;
        var d = f.Dir.sqrMagnitude > 0.01f ? f.Dir.normalized : who.Transform.forward;
        // A gun is handled at eye height: a point far from it is not trusted, and the shot starts at
        // the eye instead.
        var eye = who.CamObject ? who.CamObject.position : who.Transform.position + Vector3.up * 1.6f;
        if ((o - eye).sqrMagnitude > 3f * 3f) o = eye;

        // The absorber has a fire of its own.
        if (g == Gear.Absorber) { AbsorberFire(who, f.Phase, o, d, rarity); return; }

        if (f.Phase <= 2) FireAs(who, f.Phase, o, d, g, rarity);
    }

    // Fires the held gun with its rolled value and mods: beam guns tick, the rest wait for their cooldown.
    void FireAs(Player who, byte phase, Vector3 o, Vector3 d, Gear g, Rarity rarity)
    {
        var vault = Loot.Instance.Vault;
        var key = Loot.KeyOf(who);
        var wv = vault.WeaponValue(key, g, rarity);
        var trait = vault.ModOf(key, g, 1);
        var kit = vault.ModOf(key, g, 2);
        var range = WeaponMods.ReachMult(vault.ModOf(key, g, 3));
        var leg = rarity == Rarity.Legendary;

        var gun = GunOf(who, g);
        if (g == Gear.Laser) { LaserTick(who, gun, phase, o, d, wv, leg, rarity, trait, kit, range); return; }
        if (g == Gear.WaterCannon) { WaterTick(who, gun, phase, o, d, wv, leg, rarity, trait, kit, range); return; }
        if (g == Gear.Gatling) { GatlingTick(who, gun, phase, o, d, wv, leg, rarity, trait, kit, range); return; }
        if (phase == 2 || Time.time < gun.ReadyAt) return;
        if (WeaponMods.Lingers(g)) wv /= WeaponMods.TimeMult(trait);

        // Fire says how long the gun needs before its next shot, or less than zero when it did not fire.
        var line = Fire(g, who, o, d, wv, leg, rarity, WeaponMods.TraitAdd(g, kit), range);
        if (line < 0f)
        {
            return;
        }
        gun.ReadyAt = Time.time + line * WeaponMods.TimeMult(trait);
        SendState(who, gun);
        AutoTest.Count("weapon_" + g);
    }

    static bool Finite(Vector3 v) => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);

    static void SendState(Player who, Gun gun) => InstanceFinder.ServerManager.Broadcast(who.Owner,
        new WeaponState { PlayerId = who.ObjectId, Gear = gun.Gear, Heat = gun.Heat, ReadyIn = Mathf.Max(0f, gun.ReadyAt - Time.time) });
}
