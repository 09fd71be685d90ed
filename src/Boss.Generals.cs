/*
 * Two boss behaviours and a summoned drone, each written as Unity coroutines that move the body
 * frame by frame through Put. Every attack follows the same order: a telegraph through Warn or
 * WarnOnly, then damage through Hit over a shape test such as Circle, Lane or Cone, so the warning
 * shape and the damage shape must be kept in step. Stonefish keeps the ground spot where it last
 * dug in _hole, which Geyser reuses later, and it hides its body while tunnelling, which
 * Interrupted undoes. Skyfish keeps its orbit angle, bob phase and last orbit time in fields that
 * Orbit, Round and Prowl share, so it can carry on circling without a jump. Kamikaze circles for a
 * moment, dives onto a turret or the core, and then removes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// Stonefish: burrows between moves and comes up near the tower.
internal class Stonefish : BossBrain
{
    /// <summary>
    /// Ground point where the last burrow began. It stays zero until the first burrow, and Geyser
    /// treats zero as having no hole, so it erupts under the boss instead.
    /// </summary>
    private Vector3 _hole;

    protected override IEnumerator Entrance(float seconds)
    {
        // The reach is sent as an integer in hundredths, so a Reach of 3.2 is sent as 320.
        Send("stone.rise", Home, Home, 0, Mathf.RoundToInt(Reach * 100));
        yield return Surface(Home, 0.7f);
    }

    protected override bool Grounded => true;

    protected override IEnumerator Prowl(float seconds)
        => Sidestep(seconds, TowerPoint(30f), 0.9f, 2.5f, 0f, null);

    /// <summary>
    /// Emerges in two stages. It eases up to a point 1.5 above the target over the given seconds,
    /// then drops onto the target over Over seconds. Both loops end early if the boss dies, and the
    /// final Put snaps the body exactly onto the target.
    /// </summary>
    private IEnumerator Surface(Vector3 to, float seconds)
    {
        var from = Pos;
        var over = to + Vector3.up * 1.5f;
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime)
        {
            var a = t / seconds;
            // 1-(1-a)² is an ease-out: at a = 0.5 the body has already covered 75% of the climb.
            Put(Vector3.Lerp(from, over, 1 - (1 - a) * (1 - a)));
            yield return null;
        }
        for (float t = 0; t < Over && Alive; t += Time.deltaTime)
        {
            var a = t / Over;
            // a² is an ease-in, so the drop speeds up into the landing.
            Put(Vector3.Lerp(over, to, a * a));
            yield return null;
        }
        Put(to);
    }

    protected override IEnumerator Act()
    {
        // About nine cycles in ten begin by burrowing to a ground spot picked near the tower point
        // before the attack.
        if (UnityEngine.Random.value < 0.9f)
            yield return Burrow(SpotNear(TowerPoint(30f), 3.5f, 8f));
        // The weights are 4, 3.5, 2.5 and 3. The last weight is zero before phase two, which keeps
        // Geyser out of the random choice until then.
        switch (Pick(4f, 3.5f, 2.5f, Phase2 ? 3f : 0f))
        {
            case 0: yield return Spires(Phase2 ? 5 : 3); break;
            case 1: yield return Venom(Phase2 ? 8 : 5); break;
            case 2: yield return Gaze(); break;
            default: yield return Geyser(); break;
        }
        // Every cycle ends by sidestepping near the tower for Breath seconds.
        yield return Prowl(Breath);
    }

    protected override IEnumerator NewMove() => Geyser();

    /// Under the ground and back up where he is wanted.
    private IEnumerator Burrow(Vector3 to)
    {
        // below and under sit Height + 1.5 beneath the start and the target, so the whole tunnel
        // runs in a straight line under the surface.
        to = Stand(to);
        var from = Pos;
        var below = Pos + Vector3.down * (Height + 1.5f);
        var under = to + Vector3.down * (Height + 1.5f);
        // Records the dig spot at ground height so that a later Geyser can erupt around it.
        _hole = new Vector3(from.x, GroundY(from), from.z);
        Send("stone.dig", _hole, from, 0, 0);
        // Sinks with an ease-in over 0.6 s. The loop stops early if the boss dies, leaving the
        // body partly sunk.
        for (float t = 0; t < 0.6f && Alive; t += Time.deltaTime)
        {
            var a = t / 0.6f;
            Put(Vector3.Lerp(from, below, a * a));
            yield return null;
        }

        // From here until the rise, the body is hidden. If the coroutine is stopped in between,
        // Interrupted shows it again.
        Siege.Instance.Hide(Body, true);
        // Tunnel time is the flat distance at 9 units per second, with a floor of 0.6 s. An
        // 18-unit trip takes 2 s, and a 3-unit trip still takes 0.6 s.
        var time = Mathf.Max(0.6f, (to - from).Flat().magnitude / 9f);
        // The tunnel time is sent in milliseconds so the effect lasts as long as the move.
        Send("stone.tunnel", from, to, Mathf.RoundToInt(time * 1000), 0);
        for (float t = 0; t < time && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(below, under, t / time));
            yield return null;
        }

        // The landing circle is warned for 0.8 s while the body is still hidden, with the same
        // radius, Reach + 1.5, that the Hit below uses.
        yield return Warn("circle", new Vector3(to.x, GroundY(to), to.z), to,
            Reach + 1.5f, 0.8f, false, 0.5f, 0, null);
        Siege.Instance.Hide(Body, false);
        Send("stone.rise", to, to, 0, Mathf.RoundToInt(Reach * 100));
        // The rise here takes 0.35 s, twice as fast as the entrance, so the hit follows the
        // warning closely.
        yield return Surface(to, 0.35f);
        // Damage is dealt only after the body is fully up, centred on the exact landing point.
        Hit(Circle(to, Reach + 1.5f), 70f, 28f, 30f, to, 10f);
        AutoTest.Count("stone_burrow");
    }

    /// <summary>
    /// Without this, a burrow cut short would leave the body hidden at its underground tunnel
    /// position.
    /// </summary>
    protected override void Interrupted()
    {
        base.Interrupted();
        if (Siege.Instance.IsHidden(Body))
        {
            Siege.Instance.Hide(Body, false);
            // Stand moves the body from its buried position to a standing point before it is
            // shown.
            Put(Stand(Pos));
        }
    }

    private IEnumerator Spires(int lines)
    {
        // Flat unit direction toward the tower point; the lanes fan out around it.
        var v = (TowerPoint(30f) - Pos).Flat().normalized;
        var at = new Vector3(Pos.x, GroundY(Pos), Pos.z);
        var ends = new List<Vector3>();
        // Three lanes 30° apart point at -30°, 0° and 30°; five lanes 34° apart point at -68°,
        // -34°, 0°, 34° and 68°.
        float spread = lines > 3 ? 34f : 30f;
        for (int i = 0; i < lines; i++)
        {
            // (i - (lines - 1) / 2) centres the fan on v, and each lane is 18 units long from the
            // boss's ground point.
            var end = at + Quaternion.Euler(0, (i - (lines - 1) / 2f) * spread, 0) * v * 18f;
            end.y = GroundY(end);
            ends.Add(end);
            // The lane warnings last 1.3 s, the same as the blocking circle warning below, so both
            // end at the moment of impact.
            WarnOnly("lane", at, end, 2.4f, 1.3f);
        }
        Shout("stoneSpires");
        Send("stone.rumble", at, at, 1300, 0);

        // The pose delegate is driven through Coil during the warning, called with -0.3 at impact,
        // and released through Recoil. The other attacks repeat this sequence.
        var slam = Lean(at + v, 16f);
        yield return Warn("circle", at, at, Reach + 0.5f, 1.3f, true, 0.5f, 0,
            Coil(slam, 1.3f));
        slam(-0.3f, 1);
        foreach (var end in ends)
        {
            Send("stone.spires", at, end, 0, 0);
            // Hit is called once for each lane, all in the same frame, right after the spires
            // effect for that lane.
            Hit(Lane(at, end, 2.4f), 85f, 30f, 40f, at, 10f);
        }
        AutoTest.Count("stone_spires");
        yield return Recoil(slam, 0.6f);
    }

    private IEnumerator Venom(int n)
    {
        var spots = BossBrains.Spots(Pos, n, 22f, 16f);
        // Pool radius grows from 2.4 to 3.2 in phase two. The warning, the hit and the hazard all
        // use this r.
        float r = Phase2 ? 3.2f : 2.4f;
        Send("stone.spines", Pos, Pos, 1000, 0);
        foreach (var s in spots)
            WarnOnly("circle", s, s, r, 1f);

        // One aim for the whole volley.
        var aim = Lean(spots.Count > 0
            ? spots.Aggregate(Vector3.zero, (a, s) => a + s) / spots.Count
            : Pos + Forward, 12f, 0.4f);
        // The aim is the mean of the spots: spots at (0,0,10) and (10,0,0) give (5,0,5). With no
        // spots, it aims one Forward ahead of the boss.
        yield return Posed(1f, Coil(aim, 1f));
        aim(-0.3f, 1);

        // The spit starts 0.4 of Height up and half the reach in front of the boss.
        var from = Pos + Vector3.up * Height * 0.4f + Forward * Reach * 0.5f;
        foreach (var s in spots) Send("stone.spit", from, s, 0, 0);
        // Impacts wait for the recoil, so damage lands 0.5 s after the spit effects are sent.
        yield return Recoil(aim, 0.5f);
        foreach (var s in spots)
        {
            Hit(Circle(s, r), 40f, 14f, 18f, s, 4f);
            // The 7000 ms pool effect matches the 7 passed to Hazard, and the radius is sent in
            // hundredths.
            Send("stone.pool", s, s, 7000, Mathf.RoundToInt(r * 100));
            Hazard(s, r, 7f, Scaled(4f), Scaled(5f));
        }
        AutoTest.Count("stone_venom");
    }

    /// A cone toward the tower; turrets caught in it are silenced for a while.
    private IEnumerator Gaze()
    {
        // Flat unit direction toward the tower point, fixed before the turn so the cone cannot
        // drift.
        var dir = (TowerPoint(30f) - Pos).Flat().normalized;
        var at = new Vector3(Pos.x, GroundY(Pos), Pos.z);
        yield return Turn(Pos + dir, 0.4f);
        Shout("stoneGaze");
        Send("stone.eyes", Pos, Pos, 1500, 0);

        var glare = Lean(Pos + dir, 10f, Over);
        // The warning cone is 22 long with angle 35, the same numbers Cone gets for the damage
        // below, so what is shown is what is tested.
        yield return Warn("cone", at, at + dir * 22f, 0, 1.5f, true, 0.5f, 35,
            Coil(glare, 1.5f));
        glare(-0.3f, 1);
        Send("stone.gaze", Pos + Vector3.up * Height * 0.5f, at + dir * 22f, 0, 35);
        var cone = Cone(at, dir, 22f, 35f);
        // Silence grows with Tier; the same hold is sent to the effect in milliseconds.
        float hold = 7f + Tier * Over;
        // ToList takes the turrets in the cone as a snapshot before any of them is silenced.
        foreach (var p in Pieces.Where(p => Catalog.IsTurret(p.Type) && cone(p.Pos)).ToList())
        {
            bool whole = Bosses.Instance.Silence(p.Id, hold);
            // The full hold is shown only when Silence returns true; otherwise the effect plays
            // for one second.
            Send("stone.petrify", p.Pos, Pos,
                whole ? Mathf.RoundToInt(hold * 1000) : 1000, p.Id);
            AutoTest.Count("stone_petrified");
        }
        // Player damage follows Scaled(24) but is capped at 80.
        HurtPlayers(cone, Mathf.Min(80, Scaled(24f)), Pos, 5f);
        AutoTest.Count("stone_gaze");
        yield return Recoil(glare, 0.5f);
    }

    /// Three springs around his last hole, bursting three times.
    private IEnumerator Geyser()
    {
        // Uses the last dig hole if there is one within 28 flat units of Center; otherwise it uses
        // the ground under the boss. NewMove also calls this.
        var hole = _hole != Vector3.zero && (_hole - Center).Flat().magnitude < 28f
            ? _hole : new Vector3(Pos.x, GroundY(Pos), Pos.z);
        var springs = new List<Vector3>();
        // A random start angle plus steps of 120° places three springs evenly, 2.6 from the hole.
        float start = UnityEngine.Random.Range(0f, 360f);
        for (int i = 0; i < 3; i++)
        {
            var s = hole + Quaternion.Euler(0, start + i * 120, 0) * Vector3.forward * 2.6f;
            // Keep each spring outside his own reach.
            var off = (s - Pos).Flat();
            // A spring within Reach + 1.5 of the boss is pushed out to exactly that distance along
            // the same flat direction. With Reach 3, a spring 2.6 away moves out to 4.5. If it
            // sits almost on the boss, the push goes along world forward.
            if (off.magnitude < Reach + 1.5f)
                s = Pos + (off.sqrMagnitude > 0.01f ? off.normalized : Vector3.forward)
                          * (Reach + 1.5f);
            s.y = GroundY(s);
            springs.Add(s);
        }
        Shout("stoneGeyser");
        // The spring spots are fixed once and reused for all three bursts. Each burst is warned
        // again, and the loop stops if the boss dies.
        for (int burst = 0; burst < 3 && Alive; burst++)
        {
            foreach (var s in springs)
                Send("stone.vent", s, s, 1500, 0);
            Send("stone.spines", Pos, Pos, 1200, 0);
            // Springs from index 1 get non-blocking warnings; spring 0 gets the blocking Warn that
            // drives the pose, so each spring is warned once per burst.
            for (int i = 1; i < springs.Count; i++)
                WarnOnly("circle", springs[i], springs[i], 2.2f, 1.5f);
            var pump = Lean(hole, 9f);
            yield return Warn("circle", springs[0], springs[0], 2.2f, 1.5f,
                true, 0.4f, 0, Coil(pump, 1.5f));
            pump(-0.3f, 1);
            foreach (var s in springs)
            {
                // All three springs hit together once the 1.5 s warning ends.
                Hit(Circle(s, 2.2f), 55f, 20f, 25f, s, 9f);
                Send("stone.geyser", s, s, 0, 220);
            }
            AutoTest.Count("stone_geyser");
        }
    }

    protected override IEnumerator SecondForm()
    {
        Shout("stonePhase2");
        Send("phase2", Pos, Pos, 0, 0);
        Send("stone.eyes", Pos, Pos, 1900, 0);
        Send("stone.rumble", Pos, Pos, 1000, 0);
        Send("stone.spines", Pos, Pos, 1000, 0);
        // A heave pose toward Forward, wound up for 1 s and released over 0.9 s. The second form
        // deals no damage.
        var heave = Lean(Pos + Forward, 18f, 0, 0.5f);
        yield return Posed(1f, Coil(heave, 1f));
        heave(-0.3f, 1);
        // The rise effect uses Reach + 1.5 in hundredths, the same radius as the burrow landing.
        Send("stone.rise", Pos, Pos, 0, Mathf.RoundToInt((Reach + 1.5f) * 100));
        yield return Recoil(heave, 0.9f);
    }
}

/// Skyfish: above the defences for most of the fight, circling the centre.
internal class Skyfish : BossBrain
{
    /// <summary>
    /// Orbit radius around Center. The same value is also passed as a hit number in Torpedo and
    /// Boom, and as the distance to TowerPoint in DoubleBoom.
    /// </summary>
    private const float Ring = 30f;
    /// <summary>
    /// Height of the orbit above the water, not above the ground.
    /// </summary>
    private const float Alt = 15f;
    /// <summary>
    /// _a is the orbit angle in radians and _bob the bob phase in seconds. _rounded is the
    /// Time.time of the last orbit frame; starting it at -9 makes the first Orbit glide onto the
    /// circle.
    /// </summary>
    private float _a, _bob, _rounded = -9f;

    private static float Sea => WaterManager.GetWaterHeight(Center);

    /// <summary>
    /// y works out to Sea + Alt, because Center.y is taken away from the offset added to Center. At
    /// a = 0 the point is 30 units along +x from Center, 15 above the water.
    /// </summary>
    private Vector3 OrbitPoint(float a) =>
        Center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Ring
               + Vector3.up * (Sea + Alt - Center.y);

    /// <summary>
    /// Three legs: a swoop low toward the centre over 0.9 s, a pull-up over 0.7 s, and a settle
    /// onto Home over 0.6 s.
    /// </summary>
    protected override IEnumerator Entrance(float seconds)
    {
        var dir = (Center - Home).Flat().normalized;
        var from = Pos;
        var low = Home + dir * 6f + Vector3.up * 1f;
        var up = Home + dir * 2f + Vector3.up * 9f;
        for (float t = 0; t < 0.9f && Alive; t += Time.deltaTime)
        {
            var a = Vector3.Lerp(from, low, t / 0.9f);
            Put(a, Facing(low - from) * Quaternion.Euler(10, 0, Ring * Mathf.Sin(t * 4)));
            yield return null;
        }
        Send("sky.pass", low, low, 0, 0);
        for (float t = 0; t < 0.7f && Alive; t += Time.deltaTime)
        {
            var a = t / 0.7f;
            // Pitch goes from -60° at the start of the pull-up to 0° at its end.
            Put(Vector3.Lerp(low, up, a), Facing(dir) * Quaternion.Euler(-60 * (1 - a), 0, 0));
            yield return null;
        }
        for (float t = 0; t < 0.6f && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(up, Home, t / 0.6f), Quaternion.Slerp(T.rotation, Facing(dir), t / 0.6f));
            yield return null;
        }
        // The final Put ends the entrance exactly at Home, facing Center, even if a loop ended
        // early.
        Put(Home, Facing(Center - Home));
    }

    protected override IEnumerator Act()
    {
        // Circles for 2 to 3.5 s before each attack.
        yield return Orbit(UnityEngine.Random.Range(2f, 3.5f));
        // Counts live non-boss Squadron enemies. The summon weight drops to zero once three or
        // more are alive.
        int kamikaze = Bosses.Instance.All.Count(b => !b.IsBoss && b.Kind == EnemyKind.Squadron);
        switch (Pick(4f, kamikaze < 3 ? 3f : 0f, 3f, Phase2 ? 3f : 0f))
        {
            case 0: yield return Torpedo(); break;
            case 1: yield return Squadron(Phase2 ? 6 : 4); break;
            case 2: yield return Boom(); break;
            default: yield return DoubleBoom(); break;
        }
        // The rest after an attack is only 0.6 of Breath.
        yield return Prowl(Breath * 0.6f);
    }

    protected override IEnumerator NewMove() => DoubleBoom();

    protected override IEnumerator Sag(float seconds) { yield return seconds; }

    protected override IEnumerator Prowl(float seconds)
    {
        // Angle of the current position around Center; Prowl moves Over radians further along the
        // circle.
        var a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x);
        var glide = (OrbitPoint(a) - Pos).magnitude / 16f;
        // The flight takes at least 0.8 s. glide is the straight-line time at 16 units per second.
        float fly = Mathf.Max(0.8f, glide);
        yield return FlyOnto(OrbitPoint(a + Over), fly, Tangent(a + Over) * 14f, 28f);
        // The angle is reset to the point just reached so that Round goes on from there, and the
        // bob restarts at zero offset.
        _a = a + Over;
        _bob = 0;
        // Circling time is cut by any extra time the floor added. A glide of 0.5 s becomes a 0.8 s
        // flight, so circling is 0.3 s shorter; a glide of 0.8 s or more cuts nothing.
        yield return Round(Mathf.Max(0f, seconds - (fly - glide)));
    }

    private IEnumerator Orbit(float seconds)
    {
        // Back onto the circle only when the last round ended a while ago.
        if (Time.time - _rounded > 0.2f)
        {
            // Round stamps _rounded every frame, so an Orbit that starts within 0.2 s of the last
            // round skips this glide and keeps the current angle.
            _a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x);
            yield return Glide(OrbitPoint(_a), 16f, 0f, false);
            _bob = 0;
        }
        yield return Round(seconds);
    }

    private IEnumerator Round(float seconds)
    {
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime)
        {
            // Angular speed is 0.7 / 1.5, about 0.47 radians per second times SlowFactor, which is
            // one lap in about 13.5 s at a factor of 1.
            _a += 0.7f / 1.5f * Time.deltaTime * SlowFactor;
            _bob += Time.deltaTime;
            // Bobs ±1.2 units, faces along the tangent, and banks 28° about the forward axis.
            Put(OrbitPoint(_a) + Vector3.up * Mathf.Sin(_bob * 1.3f) * 1.2f,
                Facing(Tangent(_a)) * Quaternion.Euler(0, 0, 28));
            _rounded = Time.time;
            yield return null;
        }
    }

    /// <summary>
    /// Unit derivative of (cos a, sin a): the direction the orbit moves as _a grows.
    /// </summary>
    private static Vector3 Tangent(float a) => new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a));

    /// In high, banked down the lane into a swooping level run, across, back up.
    private IEnumerator Torpedo()
    {
        // The run points toward the tower point, turned by up to ±35°. a and b lie 20 units on
        // either side of it, making a 40-unit run centred on the spot.
        var spot = TowerPoint(32f);
        var run = Quaternion.Euler(0, UnityEngine.Random.Range(-35f, 35f), 0) * (spot - Pos).Flat().normalized;
        var a = spot - run * 20f;
        var b = spot + run * 20f;
        a.y = GroundY(a);
        b.y = GroundY(b);

        // The dive starts 10 units before a, at Foot + 14 above the ground.
        var s0 = a - run * 10f;
        s0.y = GroundY(s0) + Foot + 14f;
        yield return Glide(s0, 24f, 0f, false);
        Shout("skyfishDive");
        var r0 = T.rotation;
        var r1 = Facing(run);
        // While the wind-up is positive, the body lifts up to 1.2 units and pitches. It turns to
        // face the run within the first quarter of k.
        yield return Warn("lane", a, b, 4.5f, 1.4f, true, 0.5f, 0, k =>
        {
            float wind = Windup(k, 1.4f, 0.2f);
            Put(s0 + Vector3.up * 1.2f * Mathf.Max(0f, wind),
                Quaternion.Slerp(r0, r1, Ease(Mathf.Min(1f, k * 4))) *
                Quaternion.Euler(wind > 0 ? -14f * wind : -25f * wind / Over, 0, 0));
        });
        float len = (b - a).Flat().magnitude;
        var last = a - run * 99f;
        // d is the distance along the run, from 10 before a to 10 past b, covered at 28 ×
        // SlowFactor units per second.
        for (float d = -10f; d < len + 10f && Alive; d += 28f * SlowFactor * Time.deltaTime)
        {
            var p = a + run * d;
            // Over the run the height is 3. Outside it, the height climbs 1.1 per unit, so d = -10
            // gives 14, which is exactly where s0 left the body.
            float rise = d < 0 ? 3f - d * 1.1f : d > len ? 3f + (d - len) * 1.1f : 3f;
            Put(new Vector3(p.x, GroundY(p) + Foot + rise, p.z),
                Facing(run) * Quaternion.Euler(d < 0 ? 25f : d > len ? -25f : 0f, 0, 0));
            // Bombs drop only between a and b, at least 3.2 apart (2.2 in phase two). last starts
            // 99 behind, so the first frame inside the run drops a bomb. A 40-unit run gives about
            // 13 bombs.
            if (d >= 0f && d <= len && (p - last).Flat().magnitude >= (Phase2 ? 2.2f : 3.2f))
            {
                last = p;
                p.y = GroundY(p);
                Hit(Circle(p, 2.6f), 60f, 20f, Ring, p, 8f);
                Send("sky.bomb", p, p, 0, 0);
            }
            yield return null;
        }
        AutoTest.Count("skyfish_dive");
    }

    private IEnumerator Squadron(int n)
    {
        Shout("skyfishSquadron");
        Send("sky.call", Pos, Pos, 0, 0);
        // Drones are spread evenly on a 5-unit circle, 1 unit below the boss, 0.15 s apart.
        // Summoning stops if the boss dies.
        for (int i = 0; i < n && Alive; i++)
        {
            Summon(EnemyKind.Squadron,
                Pos + Quaternion.Euler(0, i * 360f / n, 0) * Vector3.forward * 5f
                    - Vector3.up * 1f, new Kamikaze(), 1f);
            yield return 0.15f;
        }
        AutoTest.Count("skyfish_squadron", n);
    }

    /// From up high, over every defence, the length of the perimeter.
    private IEnumerator Boom()
    {
        // A random flat direction; a and b lie 30 units on either side of the tower point, making
        // a 60-unit pass.
        var dir = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360f), 0) * Vector3.forward;
        var spot = TowerPoint(28f);
        var a = spot - dir * Ring;
        var b = spot + dir * Ring;
        a.y = GroundY(a);
        b.y = GroundY(b);

        var s0 = a - dir * 8f;
        s0.y = GroundY(s0) + Foot + 7f;
        var high = s0 - dir * 12f + Vector3.up * Alt;     // a dive from overhead needs real height over the tower
        var top = high + Vector3.up * 1.5f;
        var m1 = dir * 50f * 0.6f;                        // dive speed * 0.6s, the slope into the level run
        // Climbs to the hover point behind and above the start of the run before the warning.
        yield return Glide(high, 26f, 0f, false);
        Shout("skyfishBoom");
        var r0 = T.rotation;
        yield return Warn("lane", a, b, 7f, 1.8f, true, 0.5f, 0, k =>
        {
            // The first two thirds of the warning are the wind-up at the hover; the last third is
            // the dive.
            if (k < 1f - 1f / 3f)
            {
                float wind = Windup(k / (1f - 1f / 3f), 1.2f);
                Put(high + Vector3.up * 1.5f * wind,
                    Quaternion.Slerp(r0, Facing(dir), Ease(Mathf.Min(1f, k * 4))) *
                    Quaternion.Euler(-15f * wind, 0, 0));
                return;
            }
            // The dive is a hermite into the level run, and the body is aimed
            // along the curve itself.
            float d = (k - (1f - 1f / 3f)) / (1f / 3f), d2 = d * d, d3 = d2 * d;
            // Hermite from top to s0, with no start-tangent term, so the dive leaves the hover at
            // rest and ends moving along dir at m1.
            var p = (2 * d3 - 3 * d2 + 1) * top + (3 * d2 - 2 * d3) * s0
                  + (d3 - d2) * m1;
            // tan is the derivative of the curve above. It is zero at d = 0, which is why a short
            // tan falls back to Facing(dir).
            var tan = 6 * (d - d2) * (s0 - top) + (3 * d2 - 2 * d) * m1;
            var curve = tan.sqrMagnitude > 1e-4f
                ? Quaternion.LookRotation(tan) * BossLooks.Turn(Kind)
                : Facing(dir);
            // Blends from a 15° nose-down facing to the curve heading over the first third of the
            // dive.
            Put(p, Quaternion.Slerp(Facing(dir) * Quaternion.Euler(-15, 0, 0), curve,
                Ease(Mathf.Min(1f, d * 3))));
        });
        float len = (b - a).Flat().magnitude;
        // The effect duration is the pass time at 50 units per second, in milliseconds: a 60-unit
        // pass is sent as 1200.
        Send("sky.boom", a + Vector3.up * 7f, b + Vector3.up * 7f,
            Mathf.RoundToInt(len / 50f * 1000), 0);
        // The circles overlap from frame to frame, so these sets make HitOnce strike each piece id
        // and each player only once per pass.
        var hit = new HashSet<int>();
        var hurt = new HashSet<Player>();
        for (float d = -8f; d < len + 8f && Alive; d += 50f * Time.deltaTime)
        {
            var p = a + dir * d;
            Put(new Vector3(p.x, GroundY(p) + Foot + 7f, p.z), Facing(dir));
            if (d >= 0 && d <= len)
                HitOnce(hit, hurt, Circle(p, 3.5f), 140f, Ring, 60f, p, 14f);
            yield return null;
        }
        AutoTest.Count("skyfish_boom");
    }

    /// The two-step variant: the inner burst goes first, the outer ring after.
    private IEnumerator DoubleBoom()
    {
        var c = TowerPoint(Ring);
        c.y = GroundY(c);
        // The inner radius grows 0.1 per Tier and the outer radius is always double: Tier 10 gives
        // 7 and 14.
        float inner = 6f + Tier * 0.1f, outer = inner * 2;

        yield return Glide(c + Vector3.up * (Foot + 10f), 24f, 0f, false);
        Shout("skyfishBoom2");
        // The ring warning lasts 2.4 s, matching the 1.6 s inner warning plus the 0.8 s recoil
        // before the outer blast.
        WarnOnly("ring", c, c, outer, 2.4f, Mathf.RoundToInt(inner * 100));
        var stoop = Lean(c + Forward, 25f, 0f, 1f);
        yield return Warn("circle", c, c, inner, 1.6f, false, 0.5f, 0,
            Coil(stoop, 1.6f));
        stoop(-0.3f, 1);
        Hit(Circle(c, inner), 90f, 26f, 40f, c, 12f);
        Send("sky.ring", c, c, 0, Mathf.RoundToInt(inner * 100));
        yield return Recoil(stoop, 0.8f);
        var outerHit = Circle(c, outer);
        // The outer blast skips points within the inner radius, so it hits only the ring between
        // the two radii.
        Hit(p => outerHit(p) && (p - c).Flat().sqrMagnitude > inner * inner,
            90f, 26f, 40f, c, 12f);
        // The effect expands from inner to 2 × inner (the outer radius), both in hundredths.
        Send("sky.ring", c, c, Mathf.RoundToInt(inner * 100), Mathf.RoundToInt(inner * 200));
        AutoTest.Count("skyfish_boom2");
        yield return Glide(Pos + Vector3.up * 6f, 14f, 0f, false);
    }

    /// <summary>
    /// Falls to the standing point. A body that has both BossRig and BossSkyfish lands 0.8 × the
    /// rig top's scale above the ground instead.
    /// </summary>
    protected override IEnumerator Fall()
    {
        var from = Pos;
        var to = Stand(Pos);
        var rig = T.GetComponent<BossRig>();
        if (rig != null && T.GetComponent<BossSkyfish>() != null)
            to.y = GroundY(Pos) + 0.8f * rig.Top.lossyScale.x;
        Send("sky.fall", from, to, 0, 0);
        // This loop checks Body rather than Alive, so it still runs while the boss is dying.
        for (float t = 0; t < 0.7f && Body; t += Time.deltaTime)
        {
            var a = t / 0.7f;
            // Ease-in drop over 0.7 s while rolling 400° per second.
            Put(Vector3.Lerp(from, to, a * a), T.rotation * Quaternion.Euler(0, 0, 400 * Time.deltaTime));
            yield return null;
        }
        // Ends lying rolled 90° onto its side.
        Put(to, Facing(Forward) * Quaternion.Euler(0, 0, 90));
        Send("stomp", to, to, 0, 0);
    }

    protected override IEnumerator Recover()
    {
        // Climbs 10 units at 8 units per second.
        yield return Glide(Pos + Vector3.up * 10f, 8f, 0f, false);
    }

    protected override IEnumerator SecondForm()
    {
        Shout("skyfishPhase2");
        Send("phase2", Pos, Pos, 0, 0);
        var from = Pos;
        var to = Pos + Vector3.up * 8f;
        var r = T.rotation;
        for (float t = 0; t < 1.6f && Alive; t += Time.deltaTime)
        {
            var a = t / 1.6f;
            // Smoothstep rise of 8 units over 1.6 s, with the pitch reaching -30° halfway through
            // and one full 360° roll.
            Put(Vector3.Lerp(from, to, Mathf.SmoothStep(0, 1, a)),
                r * Quaternion.Euler(-30 * Mathf.Sin(a * Mathf.PI), 0,
                    360 * Mathf.SmoothStep(0, 1, a)));
            yield return null;
        }
        // Restores the starting rotation once the roll is done.
        Put(to, r);
        Send("sky.pass", to, to, 0, 0);
    }
}

/// <summary>
/// Drone summoned by Skyfish's Squadron; a single pass through Act ends with its removal.
/// </summary>
internal class Kamikaze : BossBrain
{
    protected override IEnumerator Act()
    {
        // at is chosen so that the first orbit position equals the current position, so the
        // circling starts without a jump.
        var orbit = UnityEngine.Random.value * 6.28f;
        var at = Pos - new Vector3(Mathf.Cos(orbit) * 3f, 0, Mathf.Sin(orbit) * 3f);
        for (float t = 0, end = UnityEngine.Random.Range(1.2f, 2.4f); t < end && Alive; t += Time.deltaTime)
        {
            // Circles 3 units around at, at 2.4 radians per second, for a random 1.2 to 2.4 s.
            orbit += 2.4f * Time.deltaTime;
            Put(at + new Vector3(Mathf.Cos(orbit) * 3f, Mathf.Sin(t * 3) * Over, Mathf.Sin(orbit) * 3f),
                Facing(new Vector3(-Mathf.Sin(orbit), 0, Mathf.Cos(orbit))));
            yield return null;
        }
        // Nearer turrets score higher because distance is negated; up to 12 units of random noise
        // spread the drones over different targets.
        var best = Best(p => Catalog.IsTurret(p.Type), p => -(p.Pos - Pos).Flat().magnitude + UnityEngine.Random.value * 12f);
        // With no turret found, the drone goes for Core.
        var target = best.HasValue ? best.Value.Pos : Core;

        yield return Warn("circle", target, target, 2.2f, 1f, false, 0.5f, 0,
            Coil(Lean(target, 20f, 1f, 0.5f), 1f));
        yield return Glide(target + Vector3.up * 0.6f, 24f, 0f, true);
        // Damage lands only after the glide reaches the target.
        Hit(Circle(target, 2.2f), 80f, 20f, 25f, target, 8f);
        Send("sky.bomb", target, target, 0, 0);
        AutoTest.Count("squadron_hit");

        // The body is removed from FortressPlugin.Alive, then the brain is stopped, and only then
        // is the body destroyed.
        FortressPlugin.Alive.Remove(Body);
        Stop();
        Body.DestroyItem(0, 255);
    }
}
