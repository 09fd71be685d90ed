/*
 * Two boss brains share this file. Skyfish flies a ring above the sea, and each Act runs the same
 * sequence: an orbit of 2 to 3.5 seconds, one weighted pick among dive, squadron and carpet bomb,
 * then a breath shortened to 0.6 of normal. The squadron pick spawns Kamikaze brains. Each one
 * circles where it was placed, dives onto a turret or the core, deals its hit and destroys its own
 * body.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>
/// The Skyfish. Circles the arena above the sea. Between orbits it dives along a lane,
/// carpet-bombs a line across the arena, or calls a squadron of kamikaze drones.
/// </summary>
internal class Skyfish : BossBrain
{
    /// <summary>
    /// Ring is also passed as a number to both Hit calls and used as the roll angle in the
    /// entrance, so changing it changes those too.
    /// </summary>
    private const float Ring = 30f;
    private const float Alt = 15f;
    private static float Sea => WaterManager.GetWaterHeight(Center);

    private float _a;   // orbit angle

    /// <summary>
    /// Center.y is subtracted because Center already adds its own height, which leaves the point at
    /// Sea + Alt. With the sea at 10 it sits at y 25, whatever Center.y is.
    /// </summary>
    private Vector3 OrbitPoint(float a) =>
        Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Ring + Vector3.up * (Sea + Alt - Center.y);

    protected override IEnumerator Entrance(float seconds)
    {
        // swoop low into the arena, then climb and settle at home
        Vector3 dir = (Center - Home).Flat().normalized;
        // The entrance has three legs from wherever the body stands. It moves to low (6 m inward,
        // 1 m up) over 0.9 s, then climbs to high (2 m inward, 9 m up) over 0.7 s, then settles to
        // Home over 0.6 s.
        Vector3 from = Pos, low = Home + dir * 6f + Vector3.up * 1f, high = Home + dir * 2f + Vector3.up * 9f;
        for (float t = 0f; t < 0.9f && Alive; t += Time.deltaTime)
        {
            Vector3 p = Vector3.Lerp(from, low, t / 0.9f);
            // Pitches 10° and rocks its roll by up to Ring degrees while it swoops.
            Put(p, Facing(low - from) * Quaternion.Euler(10f, 0f, Ring * Mathf.Sin(t * 4f)));
            yield return null;
        }
        Send("sky.pass", low, low);
        for (float t = 0f; t < 0.7f && Alive; t += Time.deltaTime)
        {
            float k = t / 0.7f;
            // The nose starts 60° up and levels out as k goes from 0 to 1.
            Put(Vector3.Lerp(low, high, k), Facing(dir) * Quaternion.Euler(-60f * (1f - k), 0f, 0f));
            yield return null;
        }
        for (float t = 0f; t < 0.6f && Alive; t += Time.deltaTime)
        {
            // Slerps from the current rotation every frame, so the turn eases in rather than
            // running linearly.
            Put(Vector3.Lerp(high, Home, t / 0.6f), Quaternion.Slerp(T.rotation, Facing(dir), t / 0.6f));
            yield return null;
        }
        Put(Home, Facing(Center - Home));
    }

    protected override IEnumerator Act()
    {
        yield return Orbit(UnityEngine.Random.Range(2f, 3.5f));
        // a squadron is only called while fewer than three drones are alive
        bool squadron = Bosses.Instance.All.Count(b => !b.IsBoss && b.Kind == EnemyKind.Squadron) < 3;
        switch (Pick(4f, squadron ? 3f : 0f, 3f))
        {
            case 0: yield return Torpedo(); break;
            case 1: yield return Squadron(Phase2 ? 6 : 4); break;
            default: yield return Boom(); break;
        }
        yield return Breath * 0.6f;
    }

    private IEnumerator Orbit(float seconds)
    {
        // The angle is taken from the current position so the orbit picks up where the boss
        // already is, after a glide onto the ring.
        _a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x);
        yield return Glide(OrbitPoint(_a), 16f, 0f);
        // 14/30 is about 0.47 rad/s, which is 14 m/s along the ring before SlowFactor.
        const float speed = 14f / Ring;   // rad/s
        for (float t = 0f; t < seconds && Alive; t += Time.deltaTime)
        {
            _a += speed * Time.deltaTime * SlowFactor;
            // (−sin, cos) is the tangent of the ring, so the body faces along its path with a 28°
            // bank. The body also bobs up to 1.2 m above and below the ring.
            Vector3 d = new Vector3(-Mathf.Sin(_a), 0f, Mathf.Cos(_a));
            Put(OrbitPoint(_a) + Vector3.up * Mathf.Sin(t * 1.3f) * 1.2f, Facing(d) * Quaternion.Euler(0f, 0f, 28f));
            yield return null;
        }
    }

    // Torpedo — dives along a lane through the heart and drops a bomb every few metres of it.
    private IEnumerator Torpedo()
    {
        Vector3 heart = Heart();
        // The lane runs through the heart, turned up to 35° either way from the line between boss
        // and heart. It is 40 m long, centred on the heart.
        Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * (heart - Pos).Flat().normalized;
        Vector3 a = heart - dir * 20f, b = heart + dir * 20f;
        a.y = GroundY(a); b.y = GroundY(b);

        yield return Glide(a - dir * 10f + Vector3.up * 14f, 24f, 0f);
        Shout("skyfishDive");
        yield return Warn("lane", a, b, 4.5f, 1.4f, true, 0.04f, 0, k =>
            Put(Pos, Facing(dir) * Quaternion.Euler(18f * k, 0f, 0f)));

        float len = (b - a).Flat().magnitude;
        Vector3 last = a - dir * 99f;
        for (float d = -10f; d < len + 10f && Alive; d += 28f * SlowFactor * Time.deltaTime)
        {
            Vector3 at = a + dir * d;
            // The flight height is 3 m over the lane and climbs 1.1 m per metre outside it. At d =
            // −10 this gives 14, which matches the 14 m height of the approach glide.
            float drop = d < 0f ? 3f - d * 1.1f : d > len ? 3f + (d - len) * 1.1f : 3f;
            Put(new Vector3(at.x, GroundY(at) + Foot + drop, at.z),
                Facing(dir) * Quaternion.Euler(d < 0f ? 25f : d > len ? -25f : 0f, 0f, 0f));
            // last starts 99 m behind a, so the first frame inside the lane always drops a bomb.
            // After that, bombs fall every 3.2 m, or every 2.2 m in phase two.
            if (d >= 0f && d <= len && (at.Flat() - last.Flat()).magnitude >= (Phase2 ? 2.2f : 3.2f))
            {
                last = at; at.y = GroundY(at);
                Hit(Circle(at, 2.6f), 60f, 20f, Ring, at, 8f);
                Send("sky.bomb", at, at);
            }
            yield return null;
        }
        AutoTest.Count("skyfish_dive");
    }

    // Squadron — summons n kamikaze drones in a ring around itself.
    private IEnumerator Squadron(int n)
    {
        Shout("skyfishSquadron");
        Send("sky.call", Pos, Pos);
        for (int i = 0; i < n && Alive; i++)
        {
            // Drones sit 360/n degrees apart on a 5 m ring, 1 m below the boss. With n = 4 they
            // are 90° apart.
            Summon(EnemyKind.Squadron, Pos + Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * 5f - Vector3.up, new Kamikaze());
            yield return 0.15f;
        }
        AutoTest.Count("skyfish_squadron", n);
    }

    // Carpet bomb — flies low along a line across the arena, hitting everything under it once.
    private IEnumerator Boom()
    {
        Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
        Vector3 a = Center - dir * Ring, b = Center + dir * Ring;
        a.y = GroundY(a); b.y = GroundY(b);
        yield return Glide(a - dir * 12f + Vector3.up * 24f, 26f, 0f);
        Shout("skyfishBoom");
        yield return Warn("lane", a, b, 7f, 1.8f, grow: 0.04f);
        float len = (b - a).Flat().magnitude;
        // The duration in milliseconds matches the 50 m/s pass below: a 60 m line gives 1200.
        Send("sky.boom", a + Vector3.up * 7f, b + Vector3.up * 7f, Mathf.RoundToInt(len / 50f * 1000f));
        // Both sets last for the whole pass and are handed to every HitOnce call.
        var hit = new System.Collections.Generic.HashSet<int>();
        var hurt = new System.Collections.Generic.HashSet<Player>();
        for (float d = -8f; d < len + 8f && Alive; d += 50f * Time.deltaTime)
        {
            Vector3 at = a + dir * d;
            Put(new Vector3(at.x, GroundY(at) + Foot + 7f, at.z), Facing(dir));
            if (d >= 0f && d <= len)
                HitOnce(hit, hurt, Circle(at, 3.5f), 140f, Ring, 60f, at, 14f);
            yield return null;
        }
        AutoTest.Count("skyfish_boom");
    }

    // Fall — spins down to the ground and lands on its side.
    protected override IEnumerator Fall()
    {
        Vector3 from = Pos, to = Stand(Pos);
        Send("sky.fall", from, to);
        for (float t = 0f; t < 0.7f && Body; t += Time.deltaTime)
        {
            float k = t / 0.7f;
            // Squaring k speeds up the fall. The roll adds 400° per second onto the current
            // rotation. The loop checks Body rather than Alive.
            Put(Vector3.Lerp(from, to, k * k), T.rotation * Quaternion.Euler(0f, 0f, 400f * Time.deltaTime));
            yield return null;
        }
        Put(to, Facing(Forward) * Quaternion.Euler(0f, 0f, 90f));
        Send("stomp", to, to);
    }

    protected override IEnumerator Recover()
    {
        yield return Glide(Pos + Vector3.up * 10f, 8f, 0f);
    }

    protected override IEnumerator SecondForm()
    {
        Shout("skyfishPhase2");
        Send("phase2", Pos, Pos);
        yield return Glide(Pos + Vector3.up * 8f, 10f, 0f);
    }
}

/// <summary>
/// A kamikaze drone. Circles for a moment, then dives onto a nearby turret (or the core)
/// and blows itself up.
/// </summary>
internal class Kamikaze : BossBrain
{
    protected override IEnumerator Act()
    {
        Vector3 where = Pos;
        float a = UnityEngine.Random.value * 6.28f;
        for (float t = 0f, end = UnityEngine.Random.Range(1.2f, 2.4f); t < end && Alive; t += Time.deltaTime)
        {
            a += 2.4f * Time.deltaTime;
            Put(where + new Vector3(Mathf.Cos(a) * 3f, Mathf.Sin(t * 3f) * 0.3f, Mathf.Sin(a) * 3f),
                Facing(new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a))));
            yield return null;
        }

        // onto a turret, preferring close ones, or the core if there is none
        PieceState? want = Best(p => Catalog.IsTurret(p.Type), p => -(p.Pos - Pos).Flat().magnitude + UnityEngine.Random.value * 12f);
        Vector3 at = want?.Pos ?? Core;
        yield return Warn("circle", at, at, 2.2f, 1f);
        yield return Glide(at + Vector3.up * 0.6f, 24f, 0f);
        Hit(Circle(at, 2.2f), 80f, 20f, 25f, at, 8f);
        Send("sky.bomb", at, at);
        AutoTest.Count("squadron_hit");
        // The body leaves FortressPlugin.Alive before the brain stops and the item is destroyed.
        FortressPlugin.Alive.Remove(Body);
        Stop();
        Body.DestroyItem(0, 255);
    }
}
