/*
 * Resolves custom gun fire on the host. A client's trigger poll arrives as a WeaponFire broadcast.
 * ServerFire checks the shooter, the held gear, the origin and the direction, then FireAs reads
 * star value and mods from the server vault and either reloads, hands off to a beam or stream
 * tick, or fires one shot and advances the magazine and cooldown. Hits come from testing a shared,
 * throttled target list against segments or points; bosses are tested against cached world bounds,
 * and Hurt stacks its multipliers before applying damage. Each chamber change sends a WeaponState
 * to the shooter, and Update registers the handlers for every new network manager and then runs
 * the server and client ticks.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace BranoVo;

/// <summary>
/// One chamber per gear piece: shots are resolved on the host, and each shooter's chamber state is sent
/// back to their own client.
/// </summary>
public partial class Weapons : MonoBehaviour
{
    // Wire formats for the three weapon messages.
    static Weapons()
    {
        // Field order must match the reader below: phase byte, then origin, then direction.
        GenericWriter<WeaponFire>.SetWrite((w, v) =>
        {
            w.WriteByte(v.Phase);
            w.WriteVector3(v.Origin);
            w.WriteVector3(v.Dir);
        });
        GenericReader<WeaponFire>.SetRead(r => new WeaponFire
        {
            Phase = r.ReadByte(), Origin = r.ReadVector3(), Dir = r.ReadVector3()
        });
        // Gear and Ammo each travel as a single byte, which is why SendState clamps ammo to 0–255.
        GenericWriter<WeaponState>.SetWrite((w, v) =>
        {
            w.WriteInt32(v.PlayerId);
            w.WriteByte((byte)v.Gear);
            w.WriteSingle(v.Heat);
            w.WriteSingle(v.ReadyIn);
            w.WriteByte(v.Ammo);
            w.WriteBoolean(v.Reloading);
        });
        GenericReader<WeaponState>.SetRead(r => new WeaponState
        {
            PlayerId = r.ReadInt32(), Gear = (Gear)r.ReadByte(), Heat = r.ReadSingle(),
            ReadyIn = r.ReadSingle(), Ammo = r.ReadByte(), Reloading = r.ReadBoolean()
        });
        // A yank carries only the destination; the caught client keeps its own facing.
        GenericWriter<HookYank>.SetWrite((w, v) => w.WriteVector3(v.To));
        GenericReader<HookYank>.SetRead(r => new HookYank { To = r.ReadVector3() });
    }

    /// <summary>True while the item hangs on a hook or is still in flight after a fling.</summary>
    public static bool OnLine(Item it) =>
        Instance && it &&
        (Instance._hooked.ContainsValue(it) || Instance._flung.Any(f => f.Item == it));

    /// <summary>The bonus scale for every gun — the server reads its vault, a client its mirrored copy;
    /// 1 while neither is there.</summary>
    internal static float Scale
    {
        get
        {
            var v = Loot.Instance ? FishNet.InstanceFinder.IsServerStarted ? Loot.Instance.Vault : Loot.Instance.ClientVault : null;
            // Example: a config multiplier of 1.2 and a vault DamageMult of 1.5 give 1.8; a
            // missing config entry or vault counts as 1.
            return (DamageMultiplier?.Value ?? 1f) * (v != null ? v.DamageMult : 1f);
        }
    }

    /// <summary>
    /// Null when no live player has that object id.
    /// </summary>
    static Player PlayerById(int id) =>
        PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == id);

    /// <summary>
    /// Example: worth 200 gives 1 + sqrt(4) = 3; negative worth is clamped to 0, so the result is
    /// never below 1.
    /// </summary>
    public static float FlingMult(int worth) => 1f + Mathf.Sqrt(Mathf.Max(0, worth) / 50f);

    // --- targets -----------------------------------------------------------------------------------

    /// <summary>Live, unheld, visible creatures from the plugin's list and the game's alive list, each once.
    /// Refreshed at most ten times a second across every gun.</summary>
    static List<Creature> Targets()
    {
        // Within 0.1 s the same list object comes back, and it is rebuilt in place, so a caller
        // holding it across a refresh sees it change.
        if (Time.time < _nextTargets) return _targets;
        _nextTargets = Time.time + 0.1f;
        _targets.Clear();
        // _targetSeen keeps a creature that appears in both sources from being added twice.
        _targetSeen.Clear();
        foreach (var c in FortressPlugin.Alive) Add(c);
        if (CreatureManager.Instance)
            foreach (var c in Wild(CreatureManager.Instance)) Add(c);
        return _targets;

        static void Add(Creature c)
        {
            // The set insert runs last, so a creature rejected by any earlier check is not marked
            // as seen.
            if (c && c.IsSpawned && c._hp.Value > 0 && !c.Holder && !Siege.Instance.IsHidden(c) && !Bosses.Entering(c) && _targetSeen.Add(c))
                _targets.Add(c);
        }
    }

    /// <summary>
    /// Aim point half a metre above the creature's pivot.
    /// </summary>
    static Vector3 Body(Creature c) => c.transform.position + Vector3.up * 0.5f;

    /// <summary>
    /// Scales below 1 are raised to 1 so Girth never goes negative; untagged creatures count as
    /// size 1.
    /// </summary>
    static float SizeOf(Creature c) =>
        Enemies.Instance && Enemies.Instance.TryGet(c, out var tag) ? Mathf.Max(1f, Enemies.StatsOf(tag).Scale) : 1f;

    /// <summary>
    /// A creature Enemies holds no tag for is neither a boss nor a spitter.
    /// </summary>
    static bool IsBoss(Creature c) => Enemies.Instance.TryGet(c, out var tag) && EnemyCatalog.IsBoss(tag.Kind);

    static bool IsSpitter(Creature c) => Enemies.Instance.TryGet(c, out var tag) && tag.Kind == EnemyKind.Spitter;

    /// <summary>Every target the segment touches, nearest to its start first.</summary>
    static List<Creature> Along(Vector3 a, Vector3 b, float radius) =>
        Targets().Where(c => Touches(c, a, b, radius)).OrderBy(c => (Body(c) - a).sqrMagnitude).ToList();

    // Extra hit radius for creatures grown past their normal size.
    static float Girth(Creature c) => 0.45f * (SizeOf(c) - 1f);

    /// <summary>A boss's world bounds, cached for a second, grown by the hit radius on every side.</summary>
    static Bounds BoxOf(Creature c, float radius)
    {
        // Refetches when there is no entry or its one-second expiry has passed.
        if (!BossBoxes.TryGetValue(c, out var cached) || Time.time > cached.Item1)
        {
            // Once the cache holds more than BeamTop entries it is emptied wholesale, which bounds
            // its size.
            if (BossBoxes.Count > BeamTop) BossBoxes.Clear();
            BossBoxes[c] = cached = (Time.time + 1f, BossLooks.WorldBounds(c.transform));
        }
        var box = cached.Item2;
        // Bounds.Expand grows the total size, so doubling the radius adds one radius to each side.
        box.Expand(radius * 2f);
        return box;
    }

    static bool Touches(Creature c, Vector3 a, Vector3 b, float radius)
    {
        // Example: radius 1.2 and scale 3 give a girth of 0.9, so the body counts as touched
        // within 2.1 of the segment.
        if (!IsBoss(c)) return DistToSegment(Body(c), a, b) <= radius + Girth(c);
        var box = BoxOf(c, radius);
        var line = b - a;
        var length = line.magnitude;
        // A boss is hit when the segment starts inside its box, or a ray along the segment enters
        // the box no farther than the segment's length; the length guard avoids dividing by a
        // near-zero length.
        return box.Contains(a) || length > 0.0001f && box.IntersectRay(new Ray(a, line / length), out var hit) && hit <= length;
    }

    static bool Touches(Creature c, Vector3 p, float radius)
    {
        if (!IsBoss(c))
        {
            var reach = radius + Girth(c);
            // Squared distances are compared, so no square root is needed.
            return (Body(c) - p).sqrMagnitude <= reach * reach;
        }
        return BoxOf(c, radius).Contains(p);
    }

    /// <summary>Where a shot stops: the first level surface that is neither a fortress piece nor an item,
    /// else the end of its range.</summary>
    public static Vector3 Reach(Vector3 o, Vector3 d, float range)
    {
        // RaycastAll returns hits in no set order, so they are sorted to find the nearest
        // qualifying surface.
        foreach (var hit in Physics.RaycastAll(o, d, range, GameInfo.LevelLayer).OrderBy(h => h.distance))
        {
            var name = hit.collider.gameObject.name;
            // Fortress pieces, the core and any collider that resolves to an item are passed
            // through.
            if (!name.StartsWith("FortressPiece") && name != "FortressCore" && !ItemManager.Get(hit.collider))
                return hit.point;
        }
        return o + d * range;
    }

    /// <summary>Where a lobbed shot lands: on the first creature along the line or at its end, dropped to
    /// the ground and kept above the water.</summary>
    static Vector3 Land(Vector3 o, Vector3 d, float range)
    {
        var at = Reach(o, d, range);
        // The 1.2 search radius lets a lob land on a creature near the line as well as one
        // directly on it.
        var first = Along(o, at, 1.2f).FirstOrDefault();
        if (first) at = first.transform.position;
        // The ground probe starts half a metre up and looks 40 metres down; when nothing is found,
        // the point stays where it was.
        if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var ground, 40f, GameInfo.LevelLayer)) at = ground.point;
        // A landing under the water surface is raised to it.
        at.y = Mathf.Max(at.y, WaterManager.GetWaterHeight(at));
        return at;
    }

    /// <summary>Where a throw starts: its visible muzzle where the grip left one, else the old chest-height
    /// put (0.25 under the eye).</summary>
    static Vector3 Muzzle(Player who, Vector3 o, Vector3 d) =>
        HeldMuzzle(who, o, 2.5f) ?? (o + d * 0.6f + Vector3.down * GatlingFloor);

    /// <summary>A clone of the held model when the held item is a weapon whose model has this name; otherwise
    /// the attach fallback. Children take the parent's layer and every renderer is switched on.</summary>
    static GameObject Thrown(int who, string name, Transform parent, Vector3 fallbackSize)
    {
        var who2 = PlayerById(who);
        var held = who2 && who2.Holding ? who2.Holding.HeldItem : null;
        // The held model is cloned only when the held item is a weapon whose model name equals the
        // requested one.
        var local = WeaponItems.Is(held, out var gear, out _) && ModelName(gear) == name
            ? WeaponItems.ModelOf(held) : null;
        // With no matching held model, Models.Attach supplies the fallback at the given size.
        if (!local) return Models.Attach(name, parent, fallbackSize);
        var clone = Instantiate(local.gameObject, parent, false);
        // The clone's local transform is reset so it sits exactly on the parent regardless of how
        // the held model was posed.
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one;
        // Passing true includes inactive children, so hidden parts also get the layer and have
        // their renderers switched on.
        foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = parent.gameObject.layer;
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
            r.forceRenderingOff = false;
        }
        clone.SetActive(true);
        return clone;
    }

    /// <summary>The held model's muzzle when the held item is a mod gun with its model shown, and only when
    /// that muzzle lies within the given distance of the expected point.</summary>
    internal static Vector3? HeldMuzzle(Player who, Vector3 near, float within)
    {
        var held = who && who.Holding ? who.Holding.HeldItem : null;
        // The game's own guns are excluded; only mod guns have a muzzle here.
        if (!WeaponItems.Is(held, out var g, out _) || GearCatalog.IsGameGun(g)) return null;
        var model = WeaponItems.ModelOf(held);
        // A hidden or missing model gives null, so callers use their fallback point.
        if (!model || !model.gameObject.activeInHierarchy) return null;
        var muzzle = WeaponItems.MuzzleOf(model, g);
        // A non-finite muzzle, or one farther than within from near, is rejected; Muzzle allows
        // 2.5 metres.
        return Finite(muzzle) && (muzzle - near).sqrMagnitude <= within * within ? muzzle : null;
    }

    // --- damage & hit numbers ---------------------------------------------------------------------

    static int Hurt(Creature c, float dmg, Player by)
    {
        // A missing or dead creature yields 0 and records no hit.
        if (!c || c._hp.Value <= 0) return 0;
        if (by) Stats.HandHit(c, by); // every gun's shot is a hit
        // Perks add a fraction: the Gauntlet, which counts a shot as a hand hit, at 0.2 makes 10 damage 12.
        dmg *= 1f + Perks.Of(by, Gear.Gauntlet);
        if (!IsBoss(c) && HoldsAbsorber(by)) dmg *= 2.5f; // an absorber in hand hits anything but a boss harder
        if (Siege.Instance.IsBubbled(c)) dmg *= 1.5f; // popping a bubble ON a creature is the synergy
        if (IsNetted(c)) dmg *= 1.3f; // a creature held under a ring takes the shot well
        // A crit doubles the hit.
        var v = Loot.Instance ? FishNet.InstanceFinder.IsServerStarted ? Loot.Instance.Vault : Loot.Instance.ClientVault : null;
        // A crit is rolled only when a vault is present with a positive chance.
        if (v != null && v.CritChance > 0f && UnityEngine.Random.value < v.CritChance) dmg *= 2f;
        // Multipliers stack: 10 damage with an absorber (2.5) on a bubbled creature (1.5) is 37.5,
        // which rounds to 38; anything that reaches here deals at least 1.
        var n = Mathf.Max(1, Mathf.RoundToInt(dmg));
        c.ServerChangeHp(n);
        // Returns the applied amount, and 0 when nothing was applied.
        return n;
    }

    static void HitNumber(Creature c, int dmg)
    {
        // Zero or negative damage shows no number.
        if (c && dmg > 0) Fx.Send(FxKind.WeaponHit, Body(c), Body(c), 0, dmg);
    }

    // --- firing ------------------------------------------------------------------------------------

    /// <summary>One trigger poll from a client, checked against what the player holds and where they stand.</summary>
    public void ServerFire(Player who, WeaponFire f)
    {
        // Shots from missing or dead players are dropped.
        if (!who || !who.Transform || !PlayerManager.AlivePlayers.Contains(who)) return;
        // Only a held mod gun fires here.
        if (!WeaponItems.Held(who, out var g, out var r) || GearCatalog.IsGameGun(g)) return;
        if (!Finite(f.Origin) || !Finite(f.Dir)) return; // NaN would poison every check after this
        // A tiny dir falls back to the body's facing; a real one is the player's own aim.
        var o = f.Origin;
        var d = f.Dir.sqrMagnitude > 0.01f ? f.Dir.normalized : who.Transform.forward;
        // An origin more than three metres from the eye is pulled back to the eye.
        var eye = who.CamObject ? who.CamObject.position : who.Transform.position + Vector3.up * 1.6f;
        // 9 is three metres squared.
        if ((o - eye).sqrMagnitude > 9f) o = eye;
        // The absorber takes every phase; other guns only take phases 0 to 3, and higher phases
        // are dropped.
        if (g == Gear.Absorber)
            AbsorberFire(who, f.Phase, o, d, r);
        else if (f.Phase <= 3) FireAs(who, f.Phase, o, d, g, r);
    }

    void FireAs(Player who, byte phase, Vector3 o, Vector3 d, Gear g, Rarity r)
    {
        // FireAs reads the server vault directly, so it is meant to run only on the host.
        var vault = Loot.Instance.Vault;
        var key = Loot.KeyOf(who);
        // The held gun's own stars set the shot; without any, the best the vault holds for this gear.
        var held = who && who.Holding ? who.Holding.HeldItem : null;
        var star = WeaponItems.StarsOf(held);
        // Example: a held gun without stars uses the best star the vault holds for this gear and
        // rarity.
        var local = vault.WeaponValue(key, g, r, star > 0 ? star : vault.BestStar(key, g, r));
        // Mod slot 1 scales timing, slot 2 adds traits through TraitAdd, and slot 3 scales reach.
        var m0 = vault.ModOf(key, g, 1);
        var m1 = vault.ModOf(key, g, 2);
        var reach = WeaponMods.ReachMult(vault.ModOf(key, g, 3));
        var glow = r == Rarity.Legendary;
        var gun = GunOf(who, g);
        var mag = GearCatalog.Magazine(g);
        // Phase 3 reloads a partly spent magazine once the gun is ready.
        if (phase == 3)
        {
            // Only a partly spent magazine reloads here; an empty one is refilled on the firing
            // path below.
            if (mag > 0 && gun.Loaded > 0 && gun.Loaded < mag && Time.time >= gun.ReadyAt)
            {
                // Reload time comes from the gear's cooldown at this rarity, scaled by the slot-1
                // mod.
                gun.ReadyAt = Time.time + GearCatalog.ReloadTime(g, GearCatalog.Cooldown(g, r)) * WeaponMods.TimeMult(m0);
                // The magazine is refilled at once, but while Reloading is set SendState reports 0
                // ammo, until the next shot clears the flag.
                gun.Loaded = mag;
                gun.Reloading = true;
                SendState(who, gun);
            }
            return;
        }
        // Laser, water cannon and gatling run their own phase and cooldown handling.
        if (g == Gear.Laser) { LaserTick(who, gun, phase, o, d, local, glow, r, m0, m1, reach); return; }
        if (g == Gear.WaterCannon) { WaterTick(who, gun, phase, o, d, local, glow, r, m0, m1, reach); return; }
        if (g == Gear.Gatling) { GatlingTick(who, gun, phase, o, d, local, glow, r, m0, m1, reach); return; }
        // Single-shot guns ignore phase 2 and any poll during their cooldown.
        if (phase == 2 || Time.time < gun.ReadyAt) return;
        // For lingering gear, the slot-1 time multiplier also divides the shot value.
        if (WeaponMods.Lingers(g)) local /= WeaponMods.TimeMult(m0);
        var cd = Fire(g, who, o, d, local, glow, r, WeaponMods.TraitAdd(g, m1), reach);
        // A negative cooldown from Fire means no shot happened, so neither ammo nor timing
        // changes.
        if (cd < 0f) return;
        gun.Reloading = false;
        if (mag > 0)
        {
            // A non-positive count is treated as a full magazine before the shot is taken.
            if (gun.Loaded <= 0) gun.Loaded = mag;
            // Example with a magazine of 6 and cooldown 1: shots one to five leave 5 down to 1
            // rounds, 0.5 s apart; the sixth uses the reload time instead, refills the magazine
            // and flags a reload.
            if (--gun.Loaded > 0) cd *= 0.5f;
            else { cd = GearCatalog.ReloadTime(g, cd); gun.Loaded = mag; gun.Reloading = true; }
        }
        gun.ReadyAt = Time.time + cd * WeaponMods.TimeMult(m0);
        SendState(who, gun);
        AutoTest.Count("weapon_" + g, 1);
    }

    /// <summary>
    /// Summing the components lets one test catch any NaN or infinite part, since either one
    /// carries into the sum.
    /// </summary>
    static bool Finite(Vector3 v) => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);

    // Chamber state to the shooter's own client after every change, reloads included.
    static void SendState(Player who, Gun gun) =>
        InstanceFinder.ServerManager.Broadcast(who.Owner, new WeaponState
        {
            PlayerId = who.ObjectId, Gear = gun.Gear, Heat = gun.Heat,
            ReadyIn = Mathf.Max(0f, gun.ReadyAt - Time.time),
            Ammo = (byte)Mathf.Clamp(gun.Reloading ? 0
                : gun.Loaded < 0 ? GearCatalog.Magazine(gun.Gear) : gun.Loaded, 0, 255),
            Reloading = gun.Reloading
        });

    void Update()
    {
        var nm = InstanceFinder.NetworkManager;
        if (nm && nm != _registeredOn) // register once the network is up — and again after a rejoin
        {
            _registeredOn = nm;
            // Net.Safe wraps the handler; the true argument asks FishNet to accept the message
            // only from authenticated connections.
            nm.ServerManager.RegisterBroadcast<WeaponFire>(Net.Safe<WeaponFire>((conn, f, ch) =>
            {
                var p = PlayerManager.Players.FirstOrDefault(x => x && x.Owner == conn);
                // A connection that owns no player is ignored.
                if (p) ServerFire(p, f);
            }), true);
            // State broadcasts go to OnState, which updates this client's gun views.
            nm.ClientManager.RegisterBroadcast<WeaponState>((s, ch) => OnState(s));
            // Hook yank: the caught player's own client teleports.
            nm.ClientManager.RegisterBroadcast<HookYank>((h, ch) =>
            {
                var p = Player.LocalPlayer;
                if (!p || !p.Transform) return;
                // The teleport keeps the player's current yaw.
                p.LocalTeleport(h.To, p.Transform.eulerAngles.y);
                Fx.SoundRandom("PickUp_V", 1, 3, h.To, 0.8f); // the catch lands like a pickup
                AutoTest.Count("hook_yank", 1);
            });
            nm.ClientManager.OnClientConnectionState += a =>
            {
                // Clearing on Starting drops views left over from a previous session before new
                // state arrives.
                if (a.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting) ClearViews();
            }; // a fresh connect clears the old views
        }
        // The item clones need the game's spawnables and the network's prefab list; when the GameInfo.Awake
        // postfix comes before the latter, they are tried again here until they take.
        if (!WeaponItems.Ready) WeaponItems.TryRegister();
        // Server ticks run only while a server is started, while the client tick runs every frame,
        // so a host runs both.
        if (InstanceFinder.IsServerStarted) ServerTick();
        ClientTick();
    }
}
