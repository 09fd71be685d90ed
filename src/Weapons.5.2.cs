/*
 * Applies weapon effects to creatures: one-shot area blasts (rocket, balloon, bubble pop, poison
 * ignition), held-weapon ticks (water cannon, laser, gatling), a boomerang coroutine, and
 * lingering sea effects (sharks, jellies, poison clouds, whirlpools). Each held-weapon tick gets a
 * phase byte: 0 starts a hold, 1 continues it, and 2 releases it. Each tick measures real time
 * since gun.LastTick, so heat and damage scale with elapsed time rather than with how often it is
 * called. Lingering effects live in the class's collections (_clouds, _poison, _jellies, _wet,
 * _netted, _vortices, _sharks); SharkTick and HalfSecondTick advance and prune them, and IsWet,
 * IsNetted, IsPoisoned and ServerPull read them. Damage goes through Hurt, whose returned amount
 * feeds HitNumber or the gun's running NumberDmg, and visuals go out through Fx.Send.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using UnityEngine;

namespace BranoVo
{
    public partial class Weapons : MonoBehaviour
    {
        /// <summary>Ignites poison clouds overlapping this sphere: each one bursts for 2.5× its per-second rate.</summary>
        void IgnitePoison(Vector3 at, float radius, Player who)
        {
            // Matches are collected first and removed in a second loop, because removing from
            // _clouds while enumerating it would throw. The test is horizontal only: with radius 3
            // and a cloud radius of 2, clouds up to 5m away ignite.
            var hit = new List<Cloud>(); 
            foreach (var c in _clouds)
                if ((c.At - at).Flat().sqrMagnitude <= (radius + c.Radius) * (radius + c.Radius)) hit.Add(c);
            if (hit.Count == 0) return;
            foreach (var cl in hit)
            {
                _clouds.Remove(cl);
                // Each ignited cloud hurts creatures inside its own radius, not the blast radius.
                // A cloud with Dps 10 deals 25 to each creature. ToList takes a snapshot of the
                // targets before Hurt runs.
                foreach (var m in Targets().Where(x => (Body(x) - cl.At).Flat().sqrMagnitude <= cl.Radius * cl.Radius).ToList())
                    HitNumber(m, Hurt(m, cl.Dps * 2.5f, who));
                Fx.Send(FxKind.Blast, cl.At, cl.At); AutoTest.Count("poison_ignited");
            }
        }

        /// <summary>One rocket goes off.</summary>
        void RocketBlast(Vector3 at, float dmg, Player who, float radius)
        {
            // Ignition runs before the blast damage, so any cloud the blast touches is used up by
            // this rocket.
            IgnitePoison(at, radius, who);
            foreach (var c in Targets().Where(x => (Body(x) - at).sqrMagnitude <= radius * radius))
            {
                // Frozen targets take 1.5x damage.
                HitNumber(c, Hurt(c, dmg * (Siege.Instance.IsFrozen(c) ? 1.5f : 1f), who));
                // Bosses take the damage but get no knockback or slow.
                if (IsBoss(c)) continue;
                // f is the falloff: 1 at the centre and 0 at the edge. At distance 3 in radius 4,
                // f is 0.25. The Max(0.01) guard avoids dividing by a zero radius.
                var d = Body(c) - at; float f = 1f - Mathf.Clamp01(Mathf.Sqrt(d.sqrMagnitude) / Mathf.Max(0.01f, radius));
                // A target straight above or below the blast has no horizontal offset, so it falls
                // back to Vector3.forward.
                Vector3 away = d.Flat().sqrMagnitude > 0.01f ? d.Flat().normalized : Vector3.forward;
                // The push grows from 2 at the edge to 6 at the centre, and the slow strength
                // scales with f.
                Siege.Instance.ServerPush(c, away * (2f + 4f * f));
                Siege.Instance.Slow(c, 0.3f * f, 0.5f);
            }
            Fx.Send(FxKind.Blast, at, at); AutoTest.Count("rocket_blast");
        }

        /// <summary>One balloon pops: AoE damage + poison, then it bursts again 1s later while <c>again</c> lasts.</summary>
        void PufferBurst(Vector3 at, float dmg, Player who, int again, float radius)
        {
            IgnitePoison(at, radius, who);
            // Unlike RocketBlast, the range test uses the creature's 3D transform position, not
            // Body.
            foreach (var c in Targets().Where(x => (x.transform.position - at).sqrMagnitude <= radius * radius))
            {
                HitNumber(c, Hurt(c, dmg * (Siege.Instance.IsFrozen(c) ? 1.5f : 1f), who)); Envenom(c, 2, dmg, who); // 2 stacks per pop
            }
            Fx.Send(FxKind.Puff, at, at, 0, 0, who ? who.ObjectId : 0); AutoTest.Count("puffer_burst");
            // The follow-up pop is rescheduled recursively through After. With again = 2 there are
            // three pops 1s apart, and Perks.Proc fires on every pop except the last.
            if (again > 0) { Perks.Proc(Gear.PufferBomb, at); StartCoroutine(After(1f, () => PufferBurst(at, dmg, who, again - 1, radius))); }
        }

        /// <summary>
        /// Water cannon hold tick: builds heat over real time, wets, damages and pushes every
        /// creature along the stream.
        /// </summary>
        void WaterTick(Player who, Gun gun, byte phase, Vector3 o, Vector3 d, float v, bool legend, Rarity r, int rate, int trait, float reach)
        {
            float now = Time.time;
            if (phase == 2) { SendState(who, gun); return; } // release
            if (phase == 0) AutoTest.Count("weapon_WaterCannon");
            // dt0 is read before LastTick is overwritten, so it is the real gap since the previous
            // tick.
            float dt0 = now - gun.LastTick; gun.LastTick = now;
            // reconcile: the priming burst already applied this frame's heat
            if (phase == 1 && dt0 < 0.05f) { gun.LastTick = now - dt0; return; }
            // At the start of a hold, or after a gap over 1s, heat cools by 0.35 per idle second
            // (idle time is capped at 10s). For example, 2s idle removes 0.7. The tick itself then
            // counts as 0.1s.
            if (phase == 0 || dt0 > 1f) { gun.Heat = Mathf.Max(0, gun.Heat - 0.35f * Mathf.Min(dt0, 10f)); dt0 = 0.1f; }
            if (gun.Overheated)
            {
                // While overheated, nothing fires until ReadyAt. After that the gun resumes at 0.3
                // heat instead of 0.
                if (now < gun.ReadyAt) return;
                gun.Overheated = false; gun.Heat = 0.3f; gun.RampStart = now;
            }
            // A single tick never adds more than 0.5s of heat or damage.
            dt0 = Mathf.Min(dt0, 0.5f);
            // Heat 1 means a full tank. With a 4s tank and no trait bonus, a 0.1s tick adds 0.025.
            gun.Heat += dt0 / (WaterTankSeconds[(int)r] + WeaponMods.TraitAdd(Gear.WaterCannon, trait)); // time-based: lag can't overheat it
            // Reaching full heat locks the gun for 2s and sends its state at once.
            if (gun.Heat >= 1f) { gun.Heat = 1f; gun.Overheated = true; gun.ReadyAt = now + 2f; SendState(who, gun); return; }

            var aim = Reach(o, d, WaterRange * reach);
            Vector3 dirF = d.Flat().normalized;
            // interval is 1/TimeMult(rate). The push is capped at 25, and legend raises it 1.5x.
            float S = Scale, interval = 1f / WeaponMods.TimeMult(rate), push = Mathf.Min(25f, v * interval * (legend ? 1.5f : 1f));
            foreach (var c in Along(o, aim, 1.3f))
            {
                // Marks the creature wet for 5s. IsWet reads this, and jellies deal 1.5x to wet
                // creatures.
                _wet[c] = now + 5f;
                gun.NumberDmg += Hurt(c, v * interval * 0.6f * S * dt0, who);
                if (IsBoss(c)) Siege.Instance.Slow(c, 0.3f, BoomerangSlow);
                else { Siege.Instance.ServerPush(c, dirF * push * dt0 * 2.5f); if (legend) Siege.Instance.Slow(c, 0.5f, 0.5f); }
            }
            Fx.Send(FxKind.Water, Muzzle(o, d), aim, who: who.ObjectId); // muzzle .. aim (so it's never a dot)
            // State is sent at most once every GatlingFloor seconds, apart from the overheat and
            // release sends.
            if (now >= gun.NextState) { gun.NextState = now + GatlingFloor; SendState(who, gun); }
        }

        /// <summary>
        /// Fixed 3m radius (9 is 3 squared), measured in 3D.
        /// </summary>
        static void Pop(Vector3 at, float dmg, Player who, bool legend)
        {
            foreach (var h in Targets().Where(x => (x.transform.position - at).sqrMagnitude <= 9f))
            {
                HitNumber(h, Hurt(h, dmg, who));
            }
            Fx.Send(FxKind.Pop, at, at, who: who ? who.ObjectId : 0); if (legend) Perks.Proc(Gear.BubbleGun, at);
        }


        /// <summary>
        /// Computed at the BeamTop level rather than the current one; used as the upper reference
        /// when LaserTick scales the beam visual.
        /// </summary>
        public static float BeamMaxBite => WeaponMods.PowerMult(BeamTop, Gear.Laser) * (3f + WeaponMods.TraitAdd(Gear.Laser, BeamTop)) / WeaponMods.TimeMult(BeamTop);

        void LaserTick(Player who, Gun gun, byte phase, Vector3 o, Vector3 d, float v, bool legend, Rarity r, int rate, int trait, float reach)
        {
            float now = Time.time;
            if (phase == 2) { SendState(who, gun); return; } // release
            if (phase == 0) AutoTest.Count("weapon_Laser");
            float dt0 = now - gun.LastTick; gun.LastTick = now;
            if (phase == 1 && dt0 < 0.05f) { gun.LastTick = now - dt0; return; } // reconcile: heat + ramp already applied in the priming burst
            // Unlike the water cannon, this also resets RampStart, so a new hold or a long gap
            // restarts the damage ramp.
            if (phase == 0 || dt0 > 1f) { gun.Heat = Mathf.Max(0, gun.Heat - 0.35f * Mathf.Min(dt0, 10f)); gun.RampStart = now; dt0 = 0.1f; }
            if (gun.Overheated)
            {
                if (now < gun.ReadyAt) return;
                gun.Overheated = false; gun.Heat = 0.3f; gun.RampStart = now;
            }
            dt0 = Mathf.Min(dt0, 1f); // failsafe: never more than 1s of heat/ramp in one tick
            gun.Heat += dt0 / LaserHeatSeconds[(int)r];
            if (gun.Heat >= 1f) { gun.Heat = 1f; gun.Overheated = true; gun.ReadyAt = now + 2f; SendState(who, gun); return; }

            var aim = Reach(o, d, 30f * reach);
            // The hit list is taken with half-width 0.8. first is its first entry, or null when
            // nothing is on the line.
            var line = Along(o, aim, 0.8f);
            var first = line.FirstOrDefault();
            // The ramp length is 3 plus the trait bonus, and LaserRamp turns the time held into
            // the multiplier rampT.
            float ramp = 3f + WeaponMods.TraitAdd(Gear.Laser, trait), rampT = LaserRamp(now - gun.RampStart, ramp);
            float interval = 1f / WeaponMods.TimeMult(rate), mul = v * Scale * rampT * interval * dt0; // dt0 = real time
            // A normal beam hits only the first creature in the list; legend pierces every
            // creature on the line.
            foreach (var c in legend ? (IEnumerable<Creature>)line : line.Take(1))
            {
                gun.NumberDmg += Hurt(c, mul, who);
                // The perk fires once per creature struck, and only when the beam crosses more
                // than one creature.
                if (legend && line.Count > 1) Perks.Proc(Gear.Laser, c.transform.position);
            }
            float chip = v / GearCatalog.Value(Gear.Laser, r) * rampT * interval; // a full ramped second's worth of this level's strike
            // A non-legend beam ends at the first creature's body, otherwise at the aim point. The
            // shown-bite and ramp values go out as integers scaled by 100.
            Fx.Send(FxKind.Beam, Muzzle(o, d), first && !legend ? Body(first) : aim,
                Mathf.RoundToInt(BeamShown(r, chip, BeamMaxBite, rampT >= ramp) * 100), Mathf.RoundToInt(rampT * 100), who.ObjectId);

            // Accumulated damage is shown as one number on first at most every 0.5s, then reset.
            if (now >= gun.NextNumber && gun.NumberDmg > 0f && first) { HitNumber(first, Mathf.RoundToInt(gun.NumberDmg)); gun.NumberDmg = 0f; gun.NextNumber = now + 0.5f; }
            if (now >= gun.NextState) { gun.NextState = now + GatlingFloor; SendState(who, gun); }
        }

        void GatlingTick(Player who, Gun gun, byte phase, Vector3 o, Vector3 d, float v, bool legend, Rarity rarity, int rate, int trait, float reach)
        {
            float now = Time.time, dt = now - gun.LastTick;
            // Unlike the other ticks, release also stamps LastTick, so cooling on the next hold is
            // measured from the release.
            if (phase == 2) { gun.LastTick = now; SendState(who, gun); return; } // release
            // Returning before LastTick is stamped lets dt keep growing until the next real tick.
            if (phase == 1 && dt < 0.05f) return; // CatchUp reconcile: the priming burst already did this frame
            gun.LastTick = now;
            if (phase == 0 || dt > 1f)
            {
                // Cools at 1/1.5 heat per idle second, e.g. 0.6s idle removes 0.4.
                gun.Heat = Mathf.Max(0, gun.Heat - Mathf.Min(dt, 10f) / 1.5f);
                // After a pause longer than 0.3s, Rounds is raised to at least 1, so the first
                // held frame fires a shot.
                if (dt > 0.3f) gun.Rounds = Mathf.Max(gun.Rounds, 1f); // after a pause the first held frame fires one
                dt = 0.1f;
                AutoTest.Count("weapon_Gatling");
            }
            dt = Mathf.Min(dt, 0.5f);
            // Heat climbs to 1 over (2 minus trait) seconds, never less than 0.15s. It is clamped
            // at 1, so the gatling never locks out.
            gun.Heat = Mathf.Min(1f, gun.Heat + dt / Mathf.Max(0.15f, 2f - WeaponMods.TraitAdd(Gear.Gatling, trait)));
            gun.Rounds += GatlingShots(gun.Heat, 12f) / WeaponMods.TimeMult(rate) * dt;
            // Fractional rounds carry over: 5.3 fires 5 and keeps 0.3 for the next tick.
            var shots = (int)gun.Rounds; gun.Rounds -= shots;
            // The whole-round count is multiplied by the barrel count, so each round fires once
            // per barrel.
            shots *= GatlingBarrels(rarity);
            var aim = Reach(o, d, 30f * reach);
            Creature first = null, lastHit = null; bool splashed = false;
            if (shots > 0)
            {
                var line = Along(o, aim, 2.4f);
                float w = v * Scale;
                int barrels = GatlingBarrels(rarity), splashes = 0;
                for (int i = 0; i < shots; i++)
                {
                    // Shots cycle through the barrels with a small random jitter. Each shot flies
                    // along a segment parallel to the main aim line.
                    var off = GatlingOffset(i % barrels, barrels, d) + Random.insideUnitSphere * 0.03f;
                    var from = o + off; var to = from + (aim - o);
                    Creature target = null;
                    // The target is the first live creature in the line list whose body the shot's
                    // segment touches.
                    for (int k = 0; k < line.Count; k++)
                        if (line[k] && line[k]._hp.Value > 0 && Touches(line[k], from, to, 0.8f)) { target = line[k]; break; }
                    if (!target) continue;
                    if (target != first) first = target; // the spark + number track the latest fish struck
                    gun.NumberDmg += Hurt(target, w, who);
                    // Legend: a chance to also strike the nearest other fish for half damage.
                    if (legend && splashes < 8 / Mathf.Max(1, (int)rarity) && Random.value < 0.35f)
                    {
                        // Picks the nearest other live target within 6m (36 is 6 squared) of the
                        // struck creature.
                        var next = Targets().Where(x => x != target && x._hp.Value > 0
                            && (x.transform.position - target.transform.position).sqrMagnitude < 36f)
                          .OrderBy(x => (x.transform.position - target.transform.position).sqrMagnitude).FirstOrDefault();
                        if (next) { gun.NumberDmg += Hurt(next, w * 0.5f, who); splashes++; splashed = true; lastHit = next; }
                    }
                }
            }
            Fx.Send(FxKind.Gatling, Muzzle(o, d), first ? Body(first) : aim, shots,
                Mathf.RoundToInt(gun.Heat * 100), who.ObjectId);
            // The -1 count marks a chain visual from the main target to the last creature
            // splashed.
            if (splashed && first && lastHit) { Fx.Send(FxKind.Gatling, Body(first), Body(lastHit), -1, 0, who.ObjectId); Perks.Proc(Gear.Gatling, lastHit.transform.position); }
            if (now >= gun.NextNumber && gun.NumberDmg > 0f && first) { HitNumber(first, Mathf.RoundToInt(gun.NumberDmg)); gun.NumberDmg = 0f; gun.NextNumber = now + 0.5f; }
            if (now >= gun.NextState) { gun.NextState = now + GatlingFloor; SendState(who, gun); }
        }

        /// <summary>
        /// Flies out for BoomerangLeg seconds and back for the same time, moving once per frame. It
        /// hits creatures touching its position and sweeps loot.
        /// </summary>
        IEnumerator BoomerangFlight(Vector3 a, Vector3 b, float v, Player who, float slow)
        {
            var hit = new HashSet<Creature>();
            bool back = false; float t = 0f;
            while (t < BoomerangLeg * 2f)
            {
                if (!back && t > BoomerangLeg) { back = true; hit.Clear(); } // can be struck again on the way back
                var pos = BoomerangAt(a, b, t);
                // sweeps up loot along its path a few times a second
                if (Time.time >= _nextBoomerangPick)
                {
                    // _nextBoomerangPick is one field shared by all flights, so concurrent
                    // boomerangs share one loot-pick throttle.
                    _nextBoomerangPick = Time.time + 0.12f;
                    if (Loot.Instance) Loot.Instance.ServerBoomerangPick(pos, 1.8f);
                }
                foreach (var c in Targets())
                    if (!hit.Contains(c) && Touches(c, pos, 1.3f)) { hit.Add(c); HitNumber(c, Hurt(c, v * Scale, who)); if (slow > 0) Siege.Instance.Slow(c, BoomerangSlow, slow); }
                yield return null; t += Time.deltaTime;
            }
        }

        // — Lingering sea bodies: shark, jelly, clouds, whirlpool —

        /// <summary>Clamps a point onto the sea around the island: no closer than the 27.5m ring and no
        /// further than 35.5m, at water height.</summary>
        static Vector3 OnSea(Vector3 p)
        {
            FortressIsland isl = FortressIsland.Instance;
            if (isl != null && isl.Exists)
            {
                Vector3 c = isl.Center; Vector3 f = (p - c).Flat();
                if (f.sqrMagnitude < 0.01f) f = Vector3.forward; // sitting on the island centre: pick any direction
                // The horizontal distance from the centre is clamped between SeaRing and 35.5.
                p = c + f.normalized * Mathf.Clamp(f.magnitude, SeaRing, 35.5f);
            }
            // Water height is applied even when there is no island, in which case the point keeps
            // its horizontal position.
            p.y = WaterManager.GetWaterHeight(p); return p;
        }

        /// <summary>
        /// Sends the shark's position, facing and id, with 1 for alive or 0 for gone.
        /// </summary>
        static void SendShark(Shark sh, bool alive) => Fx.Send(FxKind.Shark, sh.Pos, sh.Face, sh.Id, alive ? 1 : 0, sh.Owner);

        void SharkTick(float now)
        {
            // Iterates a copy so expired sharks can be removed mid-loop.
            foreach (var sh in _sharks.ToList())
            {
                // An expired shark sends a final message with alive set to 0.
                if (now > sh.Until) { _sharks.Remove(sh); SendShark(sh, false); continue; }
                // Candidates are within Sight horizontally and within SharkReach of their own
                // nearest sea point, i.e. close enough to the water to bite. The nearest candidate
                // wins.
                var c = Targets().Where(x => (x.transform.position - sh.Pos).Flat().sqrMagnitude < sh.Sight * sh.Sight
                    && (OnSea(x.transform.position) - x.transform.position).Flat().sqrMagnitude <= SharkReach * SharkReach).OrderBy(x => (x.transform.position - sh.Pos).Flat().sqrMagnitude).FirstOrDefault();
                if (c)
                {
                    var to = OnSea(c.transform.position); // sea only — never onto the island
                    // Swims at 7 m/s toward the sea point nearest its prey.
                    sh.Pos = Vector3.MoveTowards(sh.Pos, to, 7f * Time.deltaTime); sh.Face = c.transform.position;
                    if ((c.transform.position - sh.Pos).Flat().magnitude <= SharkReach && now >= sh.NextBite)
                    {
                        // Bites at most every 1.2s.
                        sh.NextBite = now + 1.2f; HitNumber(c, Hurt(c, sh.Dmg * Scale * (IsSpitter(c) ? 3f : 1f), PlayerById(sh.Owner))); // x3 vs spitters
                        Fx.Send(FxKind.WeaponHit, sh.Pos, c.transform.position, sh.Id, 0, sh.Owner);
                    }
                }
            }
            // Every live shark is rebroadcast every 0.2s.
            if (now >= _nextSharkSend) { _nextSharkSend = now + 0.2f; foreach (var sh in _sharks) SendShark(sh, true); }
        }

        // — Claw hit —
        static void HookFish(Creature c, Player who, float dmg, Vector3 to, float stun)
        {
            HitNumber(c, Hurt(c, dmg, who));
            // Loot the fish carried goes straight back to the purse.
            int rain = Siege.Instance.ServerTakeCarried(c);
            if (rain > 0)
            {
                Siege.Instance.ServerAddCoins(rain);
                Fx.Announce("thiefHooked", rain); // a thief that got hooked is announced
                AutoTest.Count("thief_hooked", 1);
            }
            if (IsBoss(c)) { Siege.Instance.Slow(c, 0.5f, 1f); return; } // bosses take the damage and a slow — no pull
            bool bound = IsSpitter(c); // spitters are anchored — they barely budge
            // A spitter's pull target is limited to 8m from it and kept on the sea, and it gets a
            // full slow for 2s.
            if (bound) { var at = c.transform.position; var f = (to - at).Flat(); to = OnSea(at + f.normalized * Mathf.Min(8f, f.magnitude)); Siege.Instance.Slow(c, 1f, 2f); }
            Siege.Instance.ServerPull(c, to, 0.35f, bound);
            // The stun adds its length on top of the pull's 0.35s slow.
            if (stun > 0f) Siege.Instance.Slow(c, 1f, 0.35f + stun);
        }

        /// <summary>
        /// Advances every lingering effect. Per-second rates are halved on each call, so one call
        /// counts as half a second.
        /// </summary>
        void HalfSecondTick(float now)
        {
            float s = Scale;
            // Expired clouds go first, so none of them poisons on this call.
            _clouds.RemoveAll(c => now > c.Until);
            if (_clouds.Count > 0) // the DoT only looks up the first cloud a fish happens to be in — one fish, one cloud, no stacking from sitting on two
            foreach (var c in Targets())
            {
                var cl = _clouds.FirstOrDefault(x => InCloud(c, x));
                if (cl == null) continue;
                if (!_poison.TryGetValue(c, out var p)) _poison[c] = p = new Poison();
                // Stacks grow by at most one per second, up to 5.
                if (now >= p.NextStack) { p.Stacks = Mathf.Min(5, p.Stacks + 1); p.NextStack = now + 1f; }
                // Poison lasts 4s after the last cloud contact. It keeps the highest Dps and takes
                // the owner of the current cloud.
                p.Until = now + 4f; p.Dps = Mathf.Max(p.Dps, cl.Dps); p.Owner = cl.Owner; p.Legend |= cl.Legend;
                // The slow is 0.07 per stack, capped at 0.35.
                Siege.Instance.Slow(c, Mathf.Min(0.35f, 0.07f * p.Stacks), 0.7f);
            }
            foreach (var (c, p) in _poison.ToList())
            {
                // Drops entries whose creature is destroyed or whose poison has lapsed.
                if (!c || now > p.Until) { _poison.Remove(c); continue; }
                if (c._hp.Value > 0)
                {
                    // Dps 4 with 3 stacks at scale 1 gives 6 per tick. The minimum is 1.
                    int tick = Mathf.Max(1, Mathf.RoundToInt(p.Dps * p.Stacks * s * 0.5f)); // half a second's worth of the per-second rate per tick
                    Hurt(c, tick, PlayerById(p.Owner));
                    if (now >= p.NextNumber) { p.NextNumber = now + 1f; HitNumber(c, Mathf.RoundToInt(p.Dps * p.Stacks * s)); } // number shows the per-second rate
                }
                if (c._hp.Value <= 0) // poison finished it: Legend re-arms a gas cloud on its corpse
                {
                    _poison.Remove(c);
                    if (p.Legend)
                    {
                        var at = c.transform.position;
                        // A non-legend cloud already covering the corpse is refreshed instead. New
                        // clouds are non-legend, so a corpse cloud cannot spawn further clouds.
                        var cl = _clouds.FirstOrDefault(x => !x.Legend && (at - x.At).Flat().sqrMagnitude <= x.Radius * x.Radius);
                        if (cl != null) { cl.Until = Mathf.Max(cl.Until, now + 3f); cl.Dps = Mathf.Max(cl.Dps, p.Dps); } // refresh, never stack
                        else _clouds.Add(new Cloud { At = at, Radius = 2f, Until = now + 3f, Dps = p.Dps, Owner = p.Owner, Legend = false });
                        Fx.Send(FxKind.Gas, at, at, 0, 3000, p.Owner); Perks.Proc(Gear.PoisonGas, at);
                    }
                }
            }
            foreach (var j in _jellies.ToList())
            {
                var who = PlayerById(j.Owner);
                if (now > j.Until)
                {
                    _jellies.Remove(j);
                    // Three jellies are placed 120 degrees apart, 2.2m out, at half Dps for 3s.
                    // They are not Legend, so they do not split again.
                    if (j.Legend) for (int i = 0; i < 3; i++) // Legend splits into a cluster of three short jellies when it fades
                        {
                            var at = j.At + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 2.2f;
                            _jellies.Add(new Jelly { At = at, Radius = 1.95f, Until = now + 3f, Dps = j.Dps * 0.5f, Owner = j.Owner });
                            Fx.Send(FxKind.Jelly, j.At + Vector3.up * 1.3f, at, 0, 3000, j.Owner); Perks.Proc(Gear.JellyGun, at);
                        }
                    continue;
                }
                foreach (var c in Targets().Where(x => (x.transform.position - j.At).Flat().sqrMagnitude <= j.Radius * j.Radius))
                {
                    // Wet creatures take 1.5x jelly damage.
                    Hurt(c, j.Dps * s * 0.5f * (IsWet(c) ? 1.5f : 1f), who); Siege.Instance.Slow(c, 0.35f, 0.7f);
                }
            }
            // Expired or destroyed entries are pruned from the netted and wet maps.
            foreach (var (n, by) in _netted.ToList())
                if (!n || now > by) _netted.Remove(n);
            foreach (var (w, by) in _wet.ToList())
                if (!w || now > by) _wet.Remove(w);
            // Each still-wet creature gets a drip effect on every call.
            foreach (var k in _wet.Keys) Fx.Send(FxKind.Drip, Body(k), Body(k)); // visual only

            foreach (var w in _vortices.ToList())
            {
                // Creatures within 6m horizontally are taken as a snapshot before expiry is
                // checked, so a legend collapse hits the same set.
                var near = Targets().Where(c => (c.transform.position - w.At).Flat().sqrMagnitude <= 36f).ToList();
                var by = PlayerById(w.Owner);
                if (now > w.Until)
                {
                    _vortices.Remove(w);
                    // A legend whirlpool collapses for 40 times scale to each nearby creature.
                    if (w.Legend) { foreach (var c in near) HitNumber(c, Hurt(c, 40f * s, by)); Fx.Send(FxKind.Blast, w.At, w.At); Perks.Proc(Gear.Whirlpool, w.At); }
                    continue;
                }
                foreach (var c in near)
                {
                    Hurt(c, w.Dps * s * 0.5f, by);
                    // Bosses take whirlpool damage and a slow.
                    if (IsBoss(c)) Siege.Instance.Slow(c, 0.5f, 0.6f);
                }
            }
        }

        /// <summary>Holds a fish caught in a whirlpool: draws it toward the eye and spins it.
        /// Returns false when no whirlpool has it.</summary>
        public bool ServerPull(RunningFish fish, Rigidbody rig)
        {
            // Uses the first whirlpool within 6m horizontally; when whirlpools overlap, list order
            // decides.
            if (_vortices.Count == 0) return false;
            var at = fish.transform.position;
            var w = _vortices.FirstOrDefault(x => (at - x.At).Flat().sqrMagnitude <= 36f);
            if (w == null) return false;
            var toC = (w.At - at).Flat();
            float pull = toC.magnitude < 0.8f ? 0f : 4f;  // 4m/s inward except in the still eye
            var carry = toC.sqrMagnitude > 0.01f ? toC.normalized * pull : Vector3.zero;
            // Vertical velocity is kept, so only horizontal motion is overridden.
            carry.y = rig.linearVelocity.y;
            rig.linearVelocity = carry; rig.angularVelocity = Vector3.zero;
            // Spins the fish 360 degrees per second.
            fish.transform.Rotate(0f, 360f * Time.deltaTime, 0f);
            Siege.Synced(fish); return true;
        }

        /// <summary>
        /// True only while the creature's wet time has not passed; false for a null creature or no
        /// Instance.
        /// </summary>
        public static bool IsWet(Creature c) => Instance && c && Instance._wet.TryGetValue(c, out var until) && Time.time <= until;

        public static bool IsNetted(Creature c) => Instance && c && Instance._netted.TryGetValue(c, out var until) && Time.time <= until;

        static bool InCloud(Creature c, Cloud x)
        {
            var d = c.transform.position - x.At;
            // Also requires the creature to be within 2.4m of the cloud's height.
            return d.Flat().sqrMagnitude <= x.Radius * x.Radius && Mathf.Abs(d.y) <= 2.4f;
        }

        /// <summary>
        /// Needs at least one stack and unexpired poison.
        /// </summary>
        public static bool IsPoisoned(Creature c) => Instance && c && Instance._poison.TryGetValue(c, out var p) && p.Stacks > 0 && Time.time <= p.Until;
    }
}
