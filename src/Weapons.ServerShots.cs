/*
 * Runs the server side of the weapons: area blasts (rocket, puffer, bubble), held weapons ticked
 * repeatedly (water cannon, laser, gatling), a boomerang coroutine, sharks advanced by SharkTick,
 * and the fish hook. All damage goes through Hurt and HitNumber, visuals through Fx.Send and
 * counters through AutoTest.Count. Poison clouds in _clouds are shared state, and every rocket or
 * puffer blast first sets off the clouds it overlaps. The three held weapons share one pattern on
 * a Gun object: heat, a 2 s overheat lockout, damage summed into NumberDmg and shown in batches,
 * and state sends at most every GatlingFloor seconds, with phase 2 only resending state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using FishNet.Managing.Timing;
using FishNet.Transporting;
using FishNet.Utility.Extension;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Rendering;
using UnityEngine.Events;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
    // a blast sets off every poison cloud it touches
    private void IgnitePoison(Vector3 at, float radius, Player who)
    {
        // The list is made only when a cloud matches, so a blast that touches no cloud allocates
        // nothing and returns early. Collecting first also keeps _clouds from being changed while
        // it is enumerated.
        List<Weapons.Cloud> lit = null;
        foreach (Weapons.Cloud c in _clouds)
        {
            // Flat circle overlap, with height ignored: a radius 3 blast and a radius 2 cloud meet
            // when their centres are within 5 m horizontally.
            if ((c.At - at).Flat().sqrMagnitude <= (radius + c.Radius) * (radius + c.Radius))
            {
                if (lit == null) { lit = new List<Weapons.Cloud>(); }
                lit.Add(c);
            }
        }
        if (lit == null) { return; }
        foreach (Weapons.Cloud cloud in lit)
        {
            _clouds.Remove(cloud);
            // Every creature inside the cloud's own flat radius takes 2.5 times the cloud's Dps
            // once. The cloud was removed just above, so it can only burst once.
            foreach (Creature m in Targets().Where(x => (Body(x) - cloud.At).Flat().sqrMagnitude <= cloud.Radius * cloud.Radius).ToList())
            {
                HitNumber(m, Hurt(m, cloud.Dps * 2.5f, who));
            }
            Fx.Send(FxKind.Blast, cloud.At, cloud.At, 0, 0, 0, null);
            AutoTest.Count("poison_ignited", 1);
        }
    }

    private void RocketBlast(Vector3 at, float dmg, Player who, float radius)
    {
        // Clouds burst before the rocket's own damage, so a creature standing in a cloud takes
        // both hits.
        IgnitePoison(at, radius, who);
        // Unlike the cloud test, this range check uses full 3D distance.
        foreach (Creature c in Targets().Where(x => (Body(x) - at).sqrMagnitude <= radius * radius))
        {
            HitNumber(c, Hurt(c, dmg * (Siege.Instance.IsFrozen(c) ? 1.5f : 1f), who));
            // Bosses take the damage but are never pushed or slowed.
            if (IsBoss(c)) { continue; }
            Vector3 off = Body(c) - at;
            // near is 1 at the centre and 0 at the edge, and the Max guards against a zero radius.
            // Example: radius 4 with a creature 1 m away gives near 0.75.
            float near = 1f - Mathf.Clamp01(off.magnitude / Mathf.Max(0.01f, radius));
            // A creature straight above or below the blast has no flat direction, so it is pushed
            // forward instead.
            Vector3 dir = off.Flat().sqrMagnitude > 0.01f ? off.Flat().normalized : Vector3.forward;
            float size = Mathf.Clamp(radius / 3f, 1f, 6f);
            // Continuing the example, size is 4/3, the push is (2 + 3) × 1.333 ≈ 6.67 times
            // Knockback, the second argument is 1.5 + 2.5 × 0.75 = 3.375, and the slow is 0.225
            // for 0.5 s.
            Siege.Instance.ServerPush(c, dir * (2f + 4f * near) * size * Perks.Knockback, 1.5f + 2.5f * near);
            Siege.Instance.Slow(c, 0.3f * near, 0.5f);
        }
        Blow(at, radius);
        // The radius is sent as an integer in hundredths.
        Fx.Send(FxKind.Blast, at, at, 0, Mathf.RoundToInt(radius * 100f), 0, null);
        AutoTest.Count("rocket_blast", 1);
    }

    // the blast also throws loose things and boats, with the forces of the shop's own explosive
    private static void Blow(Vector3 at, float radius)
    {
        // A negative _itemForce means the forces are not read yet. The first call reads both from
        // the first shop item that is an Explosive and caches them, falling back to 1000 each.
        if (_itemForce < 0f)
        {
            // The cast gives null for non-explosives, and Unity's bool conversion in
            // FirstOrDefault skips those.
            Item bomb = Loot.ShopItems.Select(id => GameInfo.GetSpawnable(id) as Explosive).FirstOrDefault(e => e);
            ExplosionInfo info = bomb?.GetExplosionInfo();
            _itemForce = info is null ? 1000f : info.ItemForce;
            _boatForce = info is null ? 1000f : info.BoatForce;
        }
        // _blown is a static set reused by every call. It keeps an item with several colliders
        // from being pushed more than once.
        _blown.Clear();
        foreach (Collider col in Physics.OverlapSphere(at, radius, GameInfo.AffectedByExplosionLayer))
        {
            if (RigidbodyManager.Debris.TryGetValue(col, out Rigidbody debris) && debris)
            {
                // The force origin is a metre below the blast, which throws debris upward.
                debris.AddExplosionForce(_itemForce, at + Vector3.down, radius);
            }
            if (BoatManager.ColToBoat.TryGetValue(col, out Boat boat) && boat && boat.HiddenPhysicsRig)
            {
                boat.HiddenPhysicsRig.AddExplosionForce(_boatForce, at, radius, 2f);
            }
            Item item = ItemManager.Get(col);
            // _blown.Add runs before the later checks, so the count at the end covers every
            // distinct item found, pushed or not. Held, stored, explosive and swallowed items are
            // skipped.
            if (!item || !_blown.Add(item) || !item.Rig || !item.RigidbodySync || item.Holder || item.IsInInventory || item.Explosive || Swallow.IsGoing(item)) { continue; }
            // Items belonging to a living creature stay put; dead creatures' items fly.
            if (item.Creature && !item.Creature.IsDead) { continue; }
            // 625 is 25 squared, so items already faster than 25 m/s get no further push.
            if (item.Rig.linearVelocity.sqrMagnitude > 625f) { continue; }
            item.RigidbodySync.StartSimulateLocal(default(Vector3), default(Quaternion));
            Vector3 push = item.transform.position - at;
            // Lifting the vector by 2 m angles the throw upward even for items level with the
            // blast.
            push.y += 2f;
            item.Rig.AddForce(push.normalized * _itemForce);
            item.WasInteractedWith();
        }
        AutoTest.Count("rocket_blew", _blown.Count);
    }

    /// <summary>
    /// again is the number of repeat bursts still to come. Example: again 2 gives three bursts, one
    /// second apart, at the same spot.
    /// </summary>
    private void PufferBurst(Vector3 at, float dmg, Player who, int again, float radius)
    {
        IgnitePoison(at, radius, who);
        // The range check uses the creature's transform position, while the push direction below
        // uses Body.
        foreach (Creature c in Targets().Where(x => (x.transform.position - at).sqrMagnitude <= radius * radius))
        {
            HitNumber(c, Hurt(c, dmg * (Siege.Instance.IsFrozen(c) ? 1.5f : 1f), who));
            Envenom(c, 2, dmg, who);
            // Bosses take the damage and the venom but are not pushed.
            if (IsBoss(c)) { continue; }
            Vector3 off = Body(c) - at;
            off.y = 0f;
            float near = 1f - Mathf.Clamp01(off.magnitude / Mathf.Max(0.01f, radius));
            Vector3 dir = off.sqrMagnitude > 0.01f ? off.normalized : Vector3.forward;
            // This pushes softer than a rocket: (1 + 2 × near) scaled by radius/3.5 clamped to
            // 1..6, with 0 as the second argument.
            Siege.Instance.ServerPush(c, dir * (1f + 2f * near) * Mathf.Clamp(radius / 3.5f, 1f, 6f) * Perks.Knockback, 0f);
        }
        Fx.Send(FxKind.Puffer, at, at, 0, Mathf.RoundToInt(radius * 100f), who ? who.ObjectId : 0, "Burst");
        AutoTest.Count("puffer_burst", 1);
        if (again > 0)
        {
            Perks.Proc(Gear.PufferBomb, at);
            // The closure keeps who, so the repeat burst credits the same player, and the Fx call
            // checks that who still exists.
            StartCoroutine(After(1f, () => PufferBurst(at, dmg, who, again - 1, radius)));
        }
    }

    // Water cannon: a pushing stream that wets what it touches and heats up over the tank's seconds
    private void WaterTick(Player who, Weapons.Gun gun, byte phase, Vector3 o, Vector3 d, float v, bool legend, Rarity r, int rate, int trait, float reach)
    {
        float now = Time.time;
        if (phase == 2) { SendState(who, gun); return; }
        if (phase == 0) { AutoTest.Count("weapon_WaterCannon", 1); }
        float dt = now - gun.LastTick;
        // Ticks closer than 0.05 s return without touching LastTick, so their time is added to the
        // next tick.
        if (phase == 1 && dt < 0.05f) { return; }
        gun.LastTick = now;
        // On the first tick, or after a gap over 1 s, heat cools by 0.35 per second of gap,
        // counting at most 10 s. Then dt becomes 0.1 so the gap is not charged as firing. Example:
        // a 2 s gap lowers heat by 0.7.
        if (phase == 0 || dt > 1f)
        {
            gun.Heat = Mathf.Max(0f, gun.Heat - 0.35f * Mathf.Min(dt, 10f));
            dt = 0.1f;
        }
        // An overheated cannon does nothing until ReadyAt and then restarts at heat 0.3, not 0.
        if (gun.Overheated)
        {
            if (now < gun.ReadyAt) { return; }
            gun.Overheated = false;
            gun.Heat = 0.3f;
            gun.RampStart = now;
        }
        // The 0.5 cap limits how much heat and damage one late tick can add.
        dt = Mathf.Min(dt, 0.5f);
        // Heat fills over the rarity's tank seconds plus the trait bonus. Example: a 5 s tank
        // gains 0.02 heat on a 0.1 s tick.
        gun.Heat += dt / (WaterTankSeconds[(int)r] + WeaponMods.TraitAdd(Gear.WaterCannon, trait));
        if (gun.Heat >= 1f)
        {
            gun.Heat = 1f;
            gun.Overheated = true;
            gun.ReadyAt = now + 2f;
            SendState(who, gun);
            return;
        }
        Vector3 to = Reach(o, d, WaterRange * reach);
        Vector3 flat = d.Flat().normalized;
        float scale = Scale;
        float per = 1f / WeaponMods.TimeMult(rate);
        // The shove grows with value and fire rate, is 1.5 times larger for legendary guns, and
        // never exceeds 25.
        float shove = Mathf.Min(25f, v * per * (legend ? 1.5f : 1f));
        Creature first = null;
        foreach (Creature c in Along(o, to, 1.3f))
        {
            if (!first) { first = c; }
            // Each creature in the stream is marked wet until 5 s from now.
            _wet[c] = now + 5f;
            // Damage is summed into NumberDmg so that one number is shown per interval instead of
            // one per tick.
            gun.NumberDmg += Hurt(c, v * per * 0.6f * scale * dt, who);
            if (IsBoss(c))
            {
                Siege.Instance.Slow(c, 0.3f, 0.4f);
            }
            else
            {
                Siege.Instance.ServerPush(c, flat * shove * dt * 2.5f * Perks.Knockback, 0f);
                if (legend) { Siege.Instance.Slow(c, 0.5f, 0.5f); }
            }
        }
        Fx.Send(FxKind.Water, Muzzle(who, o, d), to, 0, 0, who.ObjectId, "WaterCannon");
        // The summed number appears on the first creature in the stream, at most every 0.4 s.
        if (now >= gun.NextNumber && gun.NumberDmg > 0f && first)
        {
            HitNumber(first, Mathf.RoundToInt(gun.NumberDmg));
            gun.NumberDmg = 0f;
            gun.NextNumber = now + 0.4f;
        }
        if (now >= gun.NextState)
        {
            gun.NextState = now + GatlingFloor;
            SendState(who, gun);
        }
    }

    // a bubble bursts on everything within 3 m
    private static void Pop(Vector3 at, float dmg, Player who, bool legend)
    {
        foreach (Creature c in Targets().Where(x => (x.transform.position - at).sqrMagnitude <= 9f))
        {
            HitNumber(c, Hurt(c, dmg, who));
        }
        Fx.Send(FxKind.Bubble, at, at, 0, 0, who ? who.ObjectId : 0, null);
        if (legend) { Perks.Proc(Gear.BubbleGun, at); }
    }

    /// <summary>
    /// This is the bite at the top tier BeamTop, used as the upper bound when scaling the shown
    /// beam.
    /// </summary>
    public static float BeamMaxBite => WeaponMods.PowerMult(BeamTop, Gear.Laser) * (3f + WeaponMods.TraitAdd(Gear.Laser, BeamTop)) / WeaponMods.TimeMult(BeamTop);

    private void LaserTick(Player who, Weapons.Gun gun, byte phase, Vector3 o, Vector3 d, float v, bool legend, Rarity r, int rate, int trait, float reach)
    {
        float now = Time.time;
        if (phase == 2) { SendState(who, gun); return; }
        if (phase == 0) { AutoTest.Count("weapon_Laser", 1); }
        float dt = now - gun.LastTick;
        if (phase == 1 && dt < 0.05f) { return; }
        gun.LastTick = now;
        if (phase == 0 || dt > 1f)
        {
            gun.Heat = Mathf.Max(0f, gun.Heat - 0.35f * Mathf.Min(dt, 10f));
            // Unlike the water cannon, a fresh start or a long gap also restarts the damage ramp.
            gun.RampStart = now;
            dt = 0.1f;
        }
        if (gun.Overheated)
        {
            if (now < gun.ReadyAt) { return; }
            gun.Overheated = false;
            gun.Heat = 0.3f;
            gun.RampStart = now;
        }
        // The laser allows up to 1 s per tick, and its heat time comes from rarity alone, with no
        // trait bonus.
        dt = Mathf.Min(dt, 1f);
        gun.Heat += dt / LaserHeatSeconds[(int)r];
        if (gun.Heat >= 1f)
        {
            gun.Heat = 1f;
            gun.Overheated = true;
            gun.ReadyAt = now + 2f;
            SendState(who, gun);
            return;
        }
        Vector3 to = Reach(o, d, 30f * reach);
        List<Creature> cut = Along(o, to, 0.8f);
        Creature hit = cut.FirstOrDefault();
        float rampSpec = 3f + WeaponMods.TraitAdd(Gear.Laser, trait);
        // The ramp depends on how long the beam has run since RampStart, and rampSpec is its top
        // value.
        float ramp = LaserRamp(now - gun.RampStart, rampSpec);
        float per = 1f / WeaponMods.TimeMult(rate);
        float add = v * Scale * ramp * per * dt;
        // A legendary beam cuts every creature along it, while others only the first.
        foreach (Creature c in (legend ? (IEnumerable<Creature>)cut : cut.Take(1)))
        {
            gun.NumberDmg += Hurt(c, add, who);
            if (legend && cut.Count > 1) { Perks.Proc(Gear.Laser, c.transform.position); }
        }
        // bite is the value relative to the catalog value for this rarity, after ramp and rate,
        // and is used only for the visual.
        float bite = v / GearCatalog.Value(Gear.Laser, r) * ramp * per;
        // A non-legendary beam is drawn to the first creature's body, and a legendary one to full
        // reach because it passes through.
        Fx.Send(FxKind.Beam, Muzzle(who, o, d), hit && !legend ? Body(hit) : to, Mathf.RoundToInt(BeamShown(r, bite, BeamMaxBite, ramp >= rampSpec) * 100f), Mathf.RoundToInt(ramp * 100f), who.ObjectId, null);
        // The delay between numbers shrinks with faster rate, from 0.22 s down to no less than
        // 0.08 s.
        float delay = Mathf.Clamp(0.22f * WeaponMods.TimeMult(rate), 0.08f, 0.22f);
        if (now >= gun.NextNumber && gun.NumberDmg > 0f && hit)
        {
            HitNumber(hit, Mathf.RoundToInt(gun.NumberDmg));
            gun.NumberDmg = 0f;
            gun.NextNumber = now + delay;
        }
        if (now >= gun.NextState)
        {
            gun.NextState = now + GatlingFloor;
            SendState(who, gun);
        }
    }

    private void GatlingTick(Player who, Weapons.Gun gun, byte phase, Vector3 o, Vector3 d, float v, bool legend, Rarity rarity, int rate, int trait, float reach)
    {
        float now = Time.time;
        float dt = now - gun.LastTick;
        // LastTick is updated here so the next start measures its cooling gap from this phase 2
        // tick.
        if (phase == 2) { gun.LastTick = now; SendState(who, gun); return; }
        if (phase == 1 && dt < 0.05f) { return; }
        gun.LastTick = now;
        if (phase == 0 || dt > 1f)
        {
            // Heat cools by one unit per 1.5 s of gap. A gap over 0.3 s also guarantees at least
            // one round, so pressing the trigger fires at once.
            gun.Heat = Mathf.Max(0f, gun.Heat - Mathf.Min(dt, 10f) / 1.5f);
            if (dt > 0.3f) { gun.Rounds = Mathf.Max(gun.Rounds, 1f); }
            dt = 0.1f;
            AutoTest.Count("weapon_Gatling", 1);
        }
        dt = Mathf.Min(dt, 0.5f);
        // Heat fills over 2 s minus the trait bonus, never faster than 0.15 s, and stays at 1
        // without overheating.
        gun.Heat = Mathf.Min(1f, gun.Heat + dt / Mathf.Max(0.15f, 2f - WeaponMods.TraitAdd(Gear.Gatling, trait)));
        gun.Rounds += GatlingShots(gun.Heat, 12f) / WeaponMods.TimeMult(rate) * dt;
        int n = (int)gun.Rounds;
        // Rounds carries the fractional part: 2.7 fires 2 rounds and keeps 0.7 for the next tick,
        // and each round then fires once per barrel.
        gun.Rounds -= n;
        n *= GatlingBarrels(rarity);
        Vector3 to = Reach(o, d, 30f * reach);
        Creature first = null, hit = null;
        bool chained = false;
        if (n > 0)
        {
            // Candidates are found once with a wide 2.4 radius, and each round is then tested
            // against them on its own offset ray with radius 0.8.
            List<Creature> cand = Along(o, to, 2.4f);
            float add = v * Scale;
            int barrels = GatlingBarrels(rarity), jumps = 0;
            for (int k = 0; k < n; k++)
            {
                Vector3 off = GatlingOffset(k % barrels, barrels, d) + UnityEngine.Random.insideUnitSphere * 0.03f;
                Vector3 ray = o + off;
                // u is the ray's end, parallel to the aim line and shifted by the barrel offset.
                Vector3 u = ray + (to - o);
                Creature h = null;
                for (int j = 0; j < cand.Count; j++)
                {
                    // The first living candidate in list order takes the round.
                    if (cand[j] && cand[j]._hp.Value > 0 && Touches(cand[j], ray, u, 0.8f)) { h = cand[j]; break; }
                }
                if (!h) { continue; }
                // first is overwritten on each hit, so after the loop it holds the last creature
                // struck directly.
                if (h != first) { first = h; }
                gun.NumberDmg += Hurt(h, add, who);
                // Legendary chains happen with a 35% chance per hit, up to 8 divided by the rarity
                // number per tick (2 gives 4). The nearest other living creature within 6 m takes
                // half damage.
                if (legend && jumps < 8 / Mathf.Max(1, (int)rarity) && UnityEngine.Random.value < 0.35f)
                {
                    Creature c2 = Targets().Where(x => x != h && x._hp.Value > 0 && (x.transform.position - h.transform.position).sqrMagnitude < 36f).OrderBy(x => (x.transform.position - h.transform.position).sqrMagnitude).FirstOrDefault();
                    if (c2) { gun.NumberDmg += Hurt(c2, add * 0.5f, who); jumps++; chained = true; hit = c2; }
                }
            }
        }
        Fx.Send(FxKind.Gatling, Muzzle(who, o, d), first ? Body(first) : to, n, Mathf.RoundToInt(gun.Heat * 100f), who.ObjectId, null);
        // The chain visual runs from the last direct hit to the last creature chained.
        if (chained && first && hit) { Fx.Send(FxKind.Gatling, Body(first), Body(hit), -1, 0, who.ObjectId, null); Perks.Proc(Gear.Gatling, hit.transform.position); }
        if (now >= gun.NextNumber && gun.NumberDmg > 0f && first)
        {
            HitNumber(first, Mathf.RoundToInt(gun.NumberDmg));
            gun.NumberDmg = 0f;
            gun.NextNumber = now + 0.5f;
        }
        if (now >= gun.NextState)
        {
            gun.NextState = now + GatlingFloor;
            SendState(who, gun);
        }
    }

    private IEnumerator BoomerangFlight(Vector3 a, Vector3 b, float v, Player who, float slow)
    {
        HashSet<Creature> hit = new HashSet<Creature>();
        bool back = false;
        float t = 0f;
        // The flight lasts two legs, out and back, and t counts real seconds added after each frame.
        while (t < BoomerangLeg * 2f)
        {
            // After 0.55 s the boomerang turns back, and clearing the set lets it hit each
            // creature once more on the way home.
            if (!back && t > 0.55f) { back = true; hit.Clear(); }
            Vector3 c = BoomerangAt(a, b, t);
            // it picks up loose loot along its path
            if (Time.time >= _nextBoomerangPick)
            {
                // Pickup is limited to once per 0.12 s through a field shared by all flights.
                _nextBoomerangPick = Time.time + 0.12f;
                if (Loot.Instance) { Loot.Instance.ServerBoomerangPick(c, 1.8f); }
            }
            foreach (Creature k in Targets())
            {
                if (!hit.Contains(k) && Touches(k, c, 1.3f))
                {
                    hit.Add(k);
                    HitNumber(k, Hurt(k, v * Scale, who));
                    if (slow > 0f) { Siege.Instance.Slow(k, BoomerangSlow, slow); }
                }
            }
            yield return null;
            t += Time.deltaTime;
        }
    }

    private static Vector3 OnSea(Vector3 p)
    {
        FortressIsland isle = FortressIsland.Instance;
        if (isle && isle.Exists) // a shark only swims on the ring, never over the island
        {
            Vector3 c = isle.Center;
            Vector3 away = (p - c).Flat();
            if (away.sqrMagnitude < 0.01f) { away = Vector3.forward; }
            // The point's flat distance from the centre is clamped between SeaRing and 35.5,
            // keeping its direction, and a point at the very centre is sent forward.
            p = c + away.normalized * Mathf.Clamp(away.magnitude, SeaRing, 35.5f);
        }
        p.y = WaterManager.GetWaterHeight(p);
        return p;
    }

    private static void SendShark(Weapons.Shark sh, bool alive)
    {
        // The invariant culture keeps a decimal point in the size on every locale.
        Fx.Send(FxKind.Shark, sh.Pos, sh.Face, sh.Id, alive ? 1 : 0, sh.Owner, sh.Size.ToString("0.00", CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// A legendary shark gets a second spot 1.8 m away, since 1.5588² + 0.9² = 3.24.
    /// </summary>
    public static Vector3[] SharkSpots(Vector3 at, Rarity r) => r == Rarity.Legendary ? new[] { at, at + new Vector3(1.5588456f, 0f, -0.9f) } : new[] { at };
    public static Vector3 SharkStep(Vector3 pos, Vector3 home, Vector3 goal, float leash, float step)
    {
        Vector3 p = Vector3.MoveTowards(pos, goal, step);
        Vector3 off = (p - home).Flat();
        // After the step, the flat distance from home is held to the leash, keeping the step's
        // height offset from home.
        if (off.sqrMagnitude > leash * leash) { p = home + off.normalized * leash + Vector3.up * (p.y - home.y); }
        return p;
    }
    // top of what a shark rests on: the higher of water and ground
    private static float SharkSurface(Vector3 p)
    {
        // Ground is probed from 3 m above, and with no ground hit MinValue lets the water height
        // win.
        return Mathf.Max(WaterManager.GetWaterHeight(p), Loot.Ground(p + Vector3.up * 3f, BubblePop, out Vector3 gh) ? gh.y : float.MinValue);
    }
    private void SharkTick(float now)
    {
        // ToList lets expired sharks be removed inside the loop, and each one sends a final
        // message with alive false.
        foreach (Weapons.Shark sh in _sharks.ToList())
        {
            if (now > sh.Until) { _sharks.Remove(sh); SendShark(sh, false); continue; }
            // The target must be within Sight of home, and the one chosen is nearest the shark's
            // current position.
            Creature tgt = Targets().Where(c => (c.transform.position - sh.Home).Flat().sqrMagnitude < sh.Sight * sh.Sight).OrderBy(c => (c.transform.position - sh.Pos).Flat().sqrMagnitude).FirstOrDefault();
            // Before Landed the shark holds still but can still face and bite.
            if (now >= sh.Landed)
            {
                Vector3 goal = tgt ? tgt.transform.position : sh.Home;
                sh.Pos = SharkStep(sh.Pos, sh.Home, goal, sh.Sight, 7f * Time.deltaTime);
                sh.Pos.y = SharkSurface(sh.Pos);
            }
            if (tgt)
            {
                sh.Face = tgt.transform.position; // keep facing it while it surfaces, it still watches
                // The shark bites within SharkReach at most every 1.2 s, and spitters take triple
                // damage.
                if ((tgt.transform.position - sh.Pos).Flat().magnitude <= SharkReach && now >= sh.NextBite)
                {
                    sh.NextBite = now + 1.2f;
                    Player owner = PlayerById(sh.Owner);
                    HitNumber(tgt, Hurt(tgt, sh.Dmg * Scale * (IsSpitter(tgt) ? 3f : 1f), owner));
                    Fx.Send(FxKind.WeaponHit, sh.Pos, tgt.transform.position, sh.Id, 0, sh.Owner, null);
                    AutoTest.Count("shark_bite", 1);
                }
            }
        }
        // Every living shark's position is broadcast every 0.2 s.
        if (now >= _nextSharkSend) { _nextSharkSend = now + 0.2f; foreach (Weapons.Shark sh in _sharks) { SendShark(sh, true); } }
    }

    // shared fish-hook tail: takes back carried coins; bosses won't budge, spitters only a little
    private static void HookFish(Creature c, Player who, float dmg, Vector3 to, float stun)
    {
        HitNumber(c, Hurt(c, dmg, who));
        int coins = Siege.Instance.ServerTakeCarried(c);
        // Coins the creature carried are taken back and added to the team.
        if (coins > 0) { Siege.Instance.ServerAddCoins(coins); Fx.Announce("thiefHooked", coins); AutoTest.Count("thief_hooked", 1); }
        if (IsBoss(c)) { Siege.Instance.Slow(c, 0.5f, 1f); return; }
        bool spitter = IsSpitter(c);
        // A spitter is pulled at most 8 m toward the hook's end, placed back on the sea ring, and
        // slowed for 2 s.
        if (spitter) { Vector3 from = c.transform.position; Vector3 d = (to - from).Flat(); to = OnSea(from + d.normalized * Mathf.Min(8f, d.magnitude)); Siege.Instance.Slow(c, 1f, 2f); }
        Siege.Instance.ServerPull(c, to, 0.35f, spitter, 1.2f);
        // A stun extends the hold past 0.35 s by its own length.
        if (stun > 0f) { Siege.Instance.Slow(c, 1f, 0.35f + stun); }
    }
}
