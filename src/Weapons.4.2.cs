/*
 * Server-side weapon abilities. Fire dispatches on the gear kind and sends a visual effect to
 * clients through Fx.Send. It then applies damage at once or schedules it with coroutines after a
 * delay. It returns a cooldown in seconds, or -1 for gear it does not handle. The hook cases share
 * two collections with the rest of the file: _hooked, which maps a player's ObjectId to the item
 * hanging in front of them, and _flung, which lists thrown items still able to hit. ReelIn fills
 * _hooked, FlingOut fills _flung, and CatchTick keeps held items in place and resolves flung-item
 * hits each time it runs. Hookable guards all of these steps.
 */
namespace BranoVo;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

partial class Weapons
{
    /// <summary>Fire a held weapon's ability, server-side. Returns the
    /// cooldown, or -1 for gear that is not handled here.</summary>
    float Fire(Gear g, Player who, Vector3 o, Vector3 d, float v, bool legend, Rarity r, float trait, float reach)
    {
        // s scales damage for most gear (v * s). v means different things per case: damage,
        // boomerang flight speed, or push strength.
        float s = Scale;
        Vector3 mouth = Muzzle(o, d);
        switch (g)
        {
        case Gear.PoisonGas:
        {
            Vector3 at = Land(o, d, 24f * reach);
            float life = 6f + trait;
            Fx.Send(FxKind.Gas, mouth, at, 0, Mathf.RoundToInt(life * 1000f), who.ObjectId);
            // The cloud spawns 0.6 s after the cast, at the landing point. Clients get its life in
            // milliseconds, so 6 s plus a trait of 2 is sent as 8000.
            StartCoroutine(After(0.6f, () => GasCloud(at, life, legend, who.ObjectId, 0.1f, 0.5f * ToIceSlow(s), 1, 1, 1.2f, 1.2f, 0.4f)));
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.Boomerang:
        {
            float thrown = BoomerangRange * reach;
            Vector3 at = mouth;
            // Each angle from BoomerangFan makes one throw, yawed about the up axis from the
            // muzzle. The cooldown is a flat 1.25 s whatever the rarity.
            float[] fan = BoomerangFan(r);
            for (int i = 0; i < fan.Length; i++)
            {
                Vector3 land = Reach(at, Quaternion.Euler(0f, fan[i], 0f) * d, thrown);
                Fx.Send(FxKind.Boomerang, at, land, 0, 0, who.ObjectId);
                StartCoroutine(BoomerangFlight(at, land, v, who, trait));
            }
            return 1.25f;
        }
        case Gear.SharkWhistle:
        {
            Vector3 at = Land(o, d, 30f);
            Fx.Send(FxKind.Water, at, at, 0, 0, 0);
            // A legend summons two sharks. The first appears on the landing point. The second
            // appears 1.8 units out at 120°, one GatlingFloor later. Both share one id from
            // _nextShark. Bite example: v 10, s 1.5, trait 0.2 gives 18.
            int n = legend ? 2 : 1;
            float bite = v * s * (1f + trait);
            int id = _nextShark++;
            var everyone = who;
            float size = 2.8f;
            for (int i = 0; i < n; i++)
            {
                Vector3 spot = at + Quaternion.Euler(0, i * 120f, 0) * Vector3.forward * (i == 0 ? 0f : 1.8f);
                StartCoroutine(After(GatlingFloor + i * GatlingFloor, () => Charge(id, spot, size, bite, everyone)));
            }
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.BubbleGun:
        {
            Vector3 end = Reach(o, d, 25f * reach);
            Creature fish = Along(o, end, 0.8f).FirstOrDefault();
            // The target id is sent only for non-boss fish; bosses and misses send 0.
            Fx.Send(FxKind.Bubble, mouth, fish ? Body(fish) : end, fish && !IsBoss(fish) ? fish.ObjectId : 0, Mathf.RoundToInt(v * 1000f), who.ObjectId);
            float legendPop = (legend ? BubblePop : 0f) + trait;
            if (fish)
            {
                // Bubble damage builds up per fish across shots; TryGetValue leaves dealt at 0 for
                // a new fish. Each shot raises the rise by 1.2, capped at 9, so a rise of 8.5
                // becomes 9.
                _bubbleDamage.TryGetValue(fish, out float dealt);
                dealt += v * s;
                _bubbleDamage[fish] = dealt;
                float rise = Mathf.Min(9f, Siege.Instance.BubbleRiseOf(fish) + 1.2f);
                // When the bubble pops, the accumulated damage is dropped from the table and
                // handed to Turrets.Make, added to legendPop.
                Siege.Instance.ServerBubble(fish, v, rise, pop =>
                {
                    Weapons.Instance._bubbleDamage.Remove(fish);
                    Turrets.Make(fish, who, pop, legendPop + dealt);
                });
            }
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.Hook:
        {
            // A held item is always removed from _hooked first. If it can no longer be hooked, the
            // cast goes on as a fresh one instead of a fling.
            if (_hooked.TryGetValue(who.ObjectId, out Item held))
            {
                _hooked.Remove(who.ObjectId);
                if (held && Hookable(held, who))
                {
                    FlingOut(who, held, mouth, d, v * s, legend);
                    return GearCatalog.Cooldown(g, r);
                }
            }
            Vector3 end = Reach(o, d, 25f * reach);
            // The item search ends at the fish's body, or at the ray end when no fish lies on the
            // line.
            Creature fish = Along(o, end, 0.8f).FirstOrDefault();
            // An item in front of any fish is reeled in instead.
            Item it = ItemAlong(o, d, fish ? (Body(fish) - o).magnitude : (end - o).magnitude, who);
            if (it)
            {
                Fx.Send(FxKind.Hook, mouth, it.transform.position, it.ObjectId, 1, who.ObjectId);
                StartCoroutine(ReelIn(who, it));
                AutoTest.Count("hooked_item");
                // Reeling in has a flat 0.6 s cooldown, not one based on rarity.
                return 0.6f;
            }
            Fx.Send(FxKind.Harpoon, mouth, fish ? Body(fish) : end, fish ? fish.ObjectId : 0, 0, who.ObjectId);
            if (!fish)
            {
                // Nothing caught: yank the caster along the cast, onto the ground.
                Vector3 at = o, dir = d;
                // The yank travels at most 9 units along the cast. If Loot.Ground finds ground
                // below a point 3 units above the stop, the caster lands 0.2 above it.
                float max = 9f;
                Vector3 stop = at + dir * Mathf.Min(max, (end - at).magnitude);
                if (Loot.Ground(stop + Vector3.up * 3f, BubblePop, out Vector3 hit)) stop = hit + Vector3.up * 0.2f;
                // Only a move longer than 2 units is sent (squared, 4), and only to the caster's
                // own connection. A stop 1.5 units away sends nothing.
                if ((stop - at).sqrMagnitude > 2 * 2)
                    InstanceFinder.ServerManager.Broadcast(who.Owner,
                        new HookYank { To = stop }, true);
                return 0.6f;
            }
            var caught = fish;
            var dps = who;
            float eat = v * s;
            // The caught fish gets a point 2.5 units ahead of the caster on the flattened aim. The
            // chained fish gets 3.5 units.
            Vector3 repeat = who.Transform.position + d.Flat().normalized * 2.5f;
            HookFish(caught, dps, eat, repeat, trait);
            if (legend)
            {
                // The chain picks the live creature nearest the caught one; this code applies no
                // range limit.
                Creature chain = Targets().Where(c => (bool)c && c != caught)
                    .OrderBy(c => (Body(c) - caught.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (chain)
                {
                    Fx.Send(FxKind.Hook, Body(caught), Body(chain), chain.ObjectId, 0, who.ObjectId);
                    var far = chain;
                    float post = v * s;
                    Vector3 fwd = who.Transform.position + d.Flat().normalized * 3.5f;
                    HookFish(far, dps, post, fwd, trait);
                    Perks.Proc(Gear.Hook, chain.transform.position);
                }
            }
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.Whirlpool:
        {
            Vector3 at = Land(o, d, 24f * reach);
            Fx.Send(FxKind.Whirl, mouth, at, 0, Mathf.RoundToInt(v * 1000f), who.ObjectId);
            StartCoroutine(After(0.6f, () => StartCoroutine(Whirlpool(at, v * s, who))));
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.NetLauncher:
        {
            Vector3 at = Land(o, d, 24f * reach);
            // Legend nets ring wider; the effect gets a negative strength for them.
            float radius = (3.5f + trait) * (legend ? 1.5f : 1f);
            // The radius goes over the wire in hundredths: trait 0.5 on a legend gives (3.5 + 0.5)
            // * 1.5 = 6, sent as 600.
            Fx.Send(FxKind.Net, mouth, at, Mathf.RoundToInt(radius * 100f), Mathf.RoundToInt(v * 1000f) * (legend ? -1 : 1), who.ObjectId);
            StartCoroutine(After(0.6f, () => StartCoroutine(Net(at, radius, v * s, who))));
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.JellyGun:
        {
            Vector3 at = Land(o, d, 24f * reach);
            float life = 6f + trait;
            Fx.Send(FxKind.Jelly, mouth, at, 0, Mathf.RoundToInt(life * 1000f), who.ObjectId);
            StartCoroutine(After(0.6f, () => GasCloud(at, life, legend, who.ObjectId, 0.12f, 6f * s, 1, 1, 1.2f, 1.2f, 0.4f)));
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.PufferBomb:
        {
            Vector3 at = Land(o, d, 24f * reach);
            Fx.Send(FxKind.Puffer, mouth, at, 0, Mathf.RoundToInt(1200f), who.ObjectId);
            // The puffer goes off 1.8 s after the cast.
            StartCoroutine(After(1.8f, () => Puffer(at, who.ObjectId, legend)));
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.StarThrower:
        {
            // StarCount is indexed by rarity. Glyphs are spread 9° apart and centred on the aim,
            // so 3 glyphs fly at -9°, 0° and 9°.
            int glyphs = StarCount[(int)r];
            int hits = (legend ? 3 : 2) + Mathf.RoundToInt(trait);
            for (int i = 0; i < glyphs; i++)
            {
                Vector3 ray = Quaternion.AngleAxis((i - (glyphs - 1) * 0.5f) * 9f, Vector3.up) * d;
                int left = hits;
                var struck = new HashSet<Creature>();
                Vector3 start = o;
                // Each glyph has up to three segments and a shared hit budget. Its own struck set
                // stops it from hitting the same creature twice across bounces.
                for (int bounce = 0; bounce < 3 && left > 0; bounce++)
                {
                    Vector3 end = Reach(start, ray, 25f * reach);
                    var seg = Along(start, end, 0.8f).Where(c => struck.Add(c)).Take(left).ToList();
                    foreach (var c in seg) { HitNumber(c, Hurt(c, v * s, who)); left--; }
                    if (legend && seg.Count > 1)
                        Perks.Proc(Gear.StarThrower, seg[^1].transform.position);
                    Fx.Send(FxKind.Star, bounce == 0 ? mouth : start, seg.Count > 0 ? Body(seg[^1]) : end, 0, 0, who.ObjectId);
                    // Bouncing ends when the budget is spent or no wall is met. The next segment
                    // starts 0.1 along the reflected ray so it does not start inside the wall.
                    if (left <= 0 || !WallBounce(start, end, out var n)) break;
                    ray = Vector3.Reflect(ray, n);
                    start = end + ray * 0.1f;
                }
            }
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.LobsterClaw:
        {
            var targs = Targets();
            Vector3 land = Reach(o, d, 12f * reach);
            Vector3 fwd = d.Flat().normalized;
            // ClawPick returns an index into targs, or a negative value for none. A miss costs
            // only 0.5 s.
            int pick = ClawPick(o, land, targs.Select(Body).ToList());
            Creature first = pick >= 0 ? targs[pick] : null;
            Vector3 end = first ? Body(first) : land;
            Fx.Send(FxKind.Claw, mouth, end, first ? first.ObjectId : 0, 0, who.ObjectId);
            if (!first) return 0.5f;
            var grabbed = new List<Creature> { first };
            // A legend also grabs the two creatures nearest the first.
            if (legend) grabbed.AddRange(targs.Where(c => c != first).OrderBy(c => (Body(c) - first.transform.position).sqrMagnitude).Take(2));
            float dmg = v * s;
            float splash = 2.5f + trait;
            // The fling waits for the claw to travel at 60 units/s: a target 12 units away is
            // thrown after 0.2 s.
            StartCoroutine(After((end - mouth).magnitude / 60f, () =>
            {
                foreach (Creature c in grabbed)
                    ClawFling(c, fwd, dmg, who, splash);
            }));
            if (legend && grabbed.Count > 1) Perks.Proc(Gear.LobsterClaw, first.transform.position);
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.Rocket:
        {
            // A ray that ends below the water comes down on the surface instead.
            float[] fan = legend ? new[] { -14f, 0f, 14f } : new[] { 0f };
            foreach (float spread in fan)
            {
                Vector3 ray = Quaternion.AngleAxis(spread, Vector3.up) * d;
                Vector3 wide = Reach(o, ray, 40f * reach);
                Creature fish = Along(o, wide, 1.2f).FirstOrDefault();
                // The water height is sampled once at the origin and used for every ray.
                float last = WaterManager.GetWaterHeight(o);
                if (fish) wide = Body(fish);
                else if (wide.y < last && ray.y < -0.01f) wide = o + ray * ((o.y - last) / -ray.y);
                // Flight time at RocketSpeed both delays the blast and goes to clients in
                // milliseconds.
                float flight = (wide - mouth).magnitude / RocketSpeed;
                Fx.Send(FxKind.Rocket, mouth, wide, 0, Mathf.RoundToInt(flight * 1000f), who.ObjectId);
                Vector3 at = wide;
                StartCoroutine(After(flight, () =>
                {
                    Explode(at, v * s, trait, who);
                    if (Loot.Ground(at + Vector3.up * 2f, 8f, out Vector3 ground))
                        StartCoroutine(Wait(0.35f, () =>
                        {
                            // The seabed loot comes 0.35 s after the blast. It is skipped while
                            // tallying, after the ship has arrived, or when the run state is not
                            // None.
                            if (Siege.Tallying || Ship.Instance.HasArrived || Run.Instance.State != RunState.None) return;
                            float high = WaterManager.GetWaterHeight(ground);
                            // The ground counts as dry when it is at or above the water there; low
                            // is the water's height above the ground, with negative heights
                            // counted as 0.
                            Seabed.Instance.Loot(ground, 8f + trait, dry: ground.y >= high, low: high - Mathf.Max(0, ground.y), boss: 0);
                        }));
                }));
            }
            if (legend) Perks.Proc(Gear.Rocket, o + d * 6f);
            return GearCatalog.Cooldown(g, r);
        }
        case Gear.Conch:
        {
            Vector3 toward = d.Flat().normalized;
            float reachy = 10f * reach;
            float cone = 30f + trait;
            Fx.Send(FxKind.Sonic, mouth, mouth + toward * reachy, 0, Mathf.RoundToInt(cone), who.ObjectId);
            foreach (var c in Targets())
            {
                Vector3 to = (c.transform.position - o).Flat();
                // Range and angle are both tested on the flat plane. Vector3.Angle measures from
                // the aim, so a cone of 30 covers 60° in total.
                if (to.sqrMagnitude > reachy * reachy) continue;
                if (Vector3.Angle(toward, to) > cone) continue;
                // Conch damage is a flat 10 scaled by s; v is used only for the push. Bosses take
                // 30% of the push. A creature right at the origin is pushed along the aim.
                HitNumber(c, Hurt(c, 10f * s, who));
                Siege.Instance.ServerPush(c, (to.sqrMagnitude > 0.01f ? to.normalized : toward) * (IsBoss(c) ? v * 0.3f : v));
                Siege.Instance.Interrupt(c);
                if (legend) { Siege.Instance.Slow(c, 1f, 1.5f); Perks.Proc(Gear.Conch, c.transform.position); }
            }
            return GearCatalog.Cooldown(g, r);
        }
        default:
            return -1f;
        }
    }

    /// <summary>The claw's throw. A grabbed creature is thrown forward and
    /// lands on ground or water, hurting whatever is near the landing spot.
    /// Bosses are not thrown; they take the hit and a slow.</summary>
    void ClawFling(Creature c, Vector3 fwd, float dmg, Player who, float splash)
    {
        // Creatures that are gone or already at zero health are skipped.
        if (!c || c._hp.Value <= 0) return;
        if (IsBoss(c)) { HitNumber(c, Hurt(c, dmg, who)); Siege.Instance.Slow(c, 0.5f, 1.5f); return; }
        // The landing spot is 8 units forward from 1.5 above the creature. It is dropped onto
        // level geometry found up to 30 units below. It is then raised to the water surface, so it
        // never ends underwater.
        Vector3 land = Reach(c.transform.position + Vector3.up * 1.5f, fwd, 8f);
        RaycastHit hit;
        if (Physics.Raycast(land + Vector3.up, Vector3.down, out hit, 30f, GameInfo.LevelLayer)) land = hit.point;
        land.y = Mathf.Max(land.y, WaterManager.GetWaterHeight(land));
        Siege.Instance.ServerPull(c, land, 0.5f, false);
        // Damage waits for the 0.5 s pull. The thrown creature takes full damage only if it still
        // exists. Others within splash of the landing take half, chosen from the targets present
        // at that moment.
        StartCoroutine(After(0.5f, () =>
        {
            if (c) HitNumber(c, Hurt(c, dmg, who));
            foreach (var o in Targets().Where(x => x != c && (x.transform.position - land).sqrMagnitude <= splash * splash))
                HitNumber(o, Hurt(o, dmg * 0.5f, who));
            Fx.Send(FxKind.Dust, land, land);
        }));
    }

    // ===================================================================
    //  Hooking items
    // ===================================================================

    /// <summary>Can the hook take this item: a free, spawned physics item
    /// that nobody holds or carries, that is not a quest item, not a living
    /// creature, not being swallowed, not another player's catch and not
    /// already in flight.</summary>
    bool Hookable(Item it, Player who)
    {
        if (!it || !it.Rig || !it.RigidbodySync) return false;
        if (it.Holder || it.SyncedHolder || it.IsInInventory) return false;
        if (!it.IsSpawned || it.IsDestroying || it.IsDeinitializing) return false;
        if (it.BirdHolder || it.AttachedRod || it.DeadPlayer || it.IsQuestItem) return false;
        if (it.Creature && !it.Creature.IsDead) return false;          // a living fish is Target's business
        if (Swallow.IsGoing(it)) return false;
        // An entry for this same player does not block, so CatchTick can keep checking the
        // player's own held item.
        if (_hooked.Any(kv => kv.Key != who.ObjectId && kv.Value == it)) return false;   // someone else's catch
        return !_flung.Any(f => f.Item == it);                 // still on its way
    }

    /// <summary>The nearest hookable item along the cast, up to the same
    /// distance a fish would have come from.</summary>
    Item ItemAlong(Vector3 o, Vector3 d, float max, Player who)
    {
        // The sphere cast has a radius of 0.35 and checks all layers, ignoring triggers. It is
        // sorted nearest first, and the first hookable item wins; colliders with no item are
        // passed over.
        foreach (RaycastHit h in Physics.SphereCastAll(o, 0.35f, d, max,
                     ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            Item it = ItemManager.Get(h.collider);
            if (it && Hookable(it, who)) return it;
        }
        return null;
    }

    /// <summary>
    /// The same cast over a fixed 25 units, reporting each hit's name, layer, distance and, for
    /// items, each Hookable condition as one "; "-joined line.
    /// </summary>
    public string DebugHookScan(Vector3 o, Vector3 d, Player who)
    {
        return string.Join("; ", Physics.SphereCastAll(o, 0.35f, d, 25f,
                   ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)
            .Select(h =>
            {
                var it = ItemManager.Get(h.collider);
                return $"{h.collider.name} (layer {h.collider.gameObject.layer}, {h.distance:0.0} m" +
                    (it ? $", item {it.name} hookable {Hookable(it, who)}: holder {(bool)it.Holder} synced {(bool)it.SyncedHolder} inv {it.IsInInventory} spawned {it.IsSpawned} destroying {it.IsDestroying}/{it.IsDeinitializing} bird {(bool)it.BirdHolder} rod {(bool)it.AttachedRod} dead {(bool)it.DeadPlayer} quest {it.IsQuestItem} creature {(bool)it.Creature} swallow {Swallow.IsGoing(it)}" : "") + ")";
            }));
    }

    // ----------------------------------------------------------------
    //  The grappling hook
    // ----------------------------------------------------------------

    // Where a hooked item hangs: in front of the camera, a little to the
    // right and down.
    static Vector3 HookHold(Player who)
    {
        // The body transform stands in when the player has no camera object.
        Transform head = who.CamObject ? who.CamObject : who.Transform;
        return head.position + head.forward * ClawAim + head.right * 0.45f + Vector3.down * 0.35f;
    }

    /// <summary>
    /// The item is made kinematic under local simulation so its transform can be moved directly. It
    /// eases in quadratically over 0.35 s: halfway through, at 0.175 s, it has covered a quarter of
    /// the distance.
    /// </summary>
    IEnumerator ReelIn(Player who, Item it)
    {
        it.RigidbodySync.StartSimulateLocal(default, default);
        it.RigidbodySync.SetKinematic(true);
        Vector3 from = it.transform.position;
        for (float t = 0; t < 0.35f && it && who && who.Transform; t += Time.deltaTime)
        {
            it.transform.position = Vector3.Lerp(from, HookHold(who), t * t / (0.35f * 0.35f));
            Siege.Synced(it);
            yield return null;
        }
        // If the player is gone when the loop ends, the item is released back to physics instead
        // of being stored.
        if (it && who) _hooked[who.ObjectId] = it;
        else if (it) it.RigidbodySync.SetKinematic(false);
    }

    void FlingOut(Player who, Item it, Vector3 from, Vector3 d, float dmg, bool legend)
    {
        // Worth is read before the throw and scales the damage through FlingMult.
        int worth = it.TotalWorth;
        it.transform.position = from + d * 0.5f;
        it.RigidbodySync.SetKinematic(false);
        // The item leaves at 30 units/s along the aim, plus 1.5 upward.
        it.Rig.linearVelocity = d * 30f + Vector3.up * 1.5f;
        it.Rig.angularVelocity = Random.insideUnitSphere * 12f;
        Siege.Synced(it);                       // clients watch the same flight
        // A fling lasts 3 s and can hit 3 creatures for a legend, 1 otherwise.
        _flung.Add(new Fling
        {
            Item = it, By = who, Dmg = dmg * FlingMult(worth),
            Until = Time.time + 3f, Left = legend ? 3 : 1
        });
        Fx.Send(FxKind.Hook, from, from + d, it.ObjectId, 2, who.ObjectId);
        AutoTest.Count("hook_flung");
    }

    /// <summary>Server. Hooked items stay in the caster's hand while the
    /// hook is held; flung items hurt and shove the creatures they pass.</summary>
    void CatchTick()
    {
        // Both loops run over copies because entries are removed while iterating.
        foreach (var kv in _hooked.ToList())
        {
            Player who = PlayerById(kv.Key); Item it = kv.Value;
            // A held item stays only while its player is alive, still wields the hook and the item
            // is still hookable. Otherwise the entry is dropped and physics is restored.
            if (it && who && who.Transform && PlayerManager.AlivePlayers.Contains(who)
                && Wields(who, Gear.Hook) && Hookable(it, who))
                { it.transform.position = HookHold(who); Siege.Synced(it); }
            else { _hooked.Remove(kv.Key); if (it && it.RigidbodySync) it.RigidbodySync.SetKinematic(false); }
        }
        foreach (Fling f in _flung.ToList())
        {
            Item it = f.Item;
            if (!it || Time.time > f.Until || f.Left <= 0) { _flung.Remove(f); continue; }
            Vector3 p = it.transform.position;
            // The hit reach is 1.2 times the creature's size. Take(f.Left) keeps one tick from
            // using more hits than remain.
            Creature[] near = Targets().Where(c => !f.Hit.Contains(c) && (Body(c) - p).magnitude <= 1.2f * SizeOf(c)).Take(f.Left).ToArray();
            foreach (Creature c in near)
            {
                f.Hit.Add(c); f.Left--;
                HitNumber(c, Hurt(c, f.Dmg, f.By));
                // Heavier items shove harder.
                float mag = Mathf.Clamp(it.Rig ? it.Rig.mass * 1.5f : 3f, 2f, 9f);
                // Bosses take the damage but are never pushed.
                if (!IsBoss(c)) Siege.Instance.ServerPush(c, it.Rig ? it.Rig.linearVelocity.Flat().normalized * mag : Vector3.zero);
                Fx.Send(FxKind.Dust, p, p);
                AutoTest.Count("hook_fling_hit");
            }
        }
    }

    /// <summary>A hard wall between two points, for the star-thrower. Level
    /// geometry only; fortress pieces, the fortress core and items do not
    /// count.</summary>
    static bool WallBounce(Vector3 a, Vector3 b, out Vector3 normal)
    {
        // The normal defaults to up, and a segment under 0.001 long never bounces.
        normal = Vector3.up;
        Vector3 step = b - a;
        float len = step.magnitude;
        if (len < 1e-3f) return false;
        // Hits are taken nearest first on the level layer. Fortress pieces, the core and items are
        // skipped, and the first other hit gives the reflection normal.
        foreach (RaycastHit h in Physics.RaycastAll(a, step / len, len, GameInfo.LevelLayer).OrderBy(h => h.distance))
        {
            string nm = h.collider.gameObject.name;
            if (nm.StartsWith("FortressPiece") || nm == "FortressCore" || ItemManager.Get(h.collider)) continue;
            normal = h.normal;
            return true;
        }
        return false;
    }
}
