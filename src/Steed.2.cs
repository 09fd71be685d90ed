/*
 * Scripts a stag boss: each Act leaps 9–15 units from Heart, hits the landing circle, then runs
 * Charge, Stomp or Cavalry. Pose tilts a captured pose about a pivot behind and below the body.
 * Rear drives that tilt on a sine curve, while Charge and Stomp drive it through Warn callbacks;
 * each then restores the captured pose.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

// THE STEED — a charging stag: he leaps, rears, stomps and charges.
internal class Steed : BossBrain
{
    protected override IEnumerator Entrance(float seconds)
    {
        var from = Pos;
        var dir = VecExt.Flat(Home - from).normalized;
        for (var t = 0f; t < 1.3f && Alive; t += Time.deltaTime)
        {
            var a = t / 1.3f;
            var p = Vector3.Lerp(from, Home, a);
            // Follows the terrain rather than the straight-line height between the two points.
            p.y = GroundY(p) + Foot;
            Put(p, Facing(dir));
            if (Random.value < 0.25f) { Send("steed.splash", p, p, 0, 0); }
            yield return null;
        }
        Put(Home, Facing(dir));
        Send("steed.rear", Pos, Pos, 0, 0);
        yield return Rear(1.1f, 38f);
    }

    // He pitches BACK: the pose is rotated about the point where his feet are planted, and the
    // body follows so he stays where the fight is.
    private IEnumerator Rear(float seconds, float deg)
    {
        var p0 = Pos;
        var r = T.rotation;
        for (var t = 0f; t < seconds && Alive; t += Time.deltaTime)
        {
            // A half sine: 0 at the start, the full deg midway, then back to 0. With 1.1 s and 38
            // degrees he peaks at 0.55 s.
            Pose(p0, r, deg * Mathf.Sin(t / seconds * Mathf.PI));
            yield return null;
        }
        // Restores the exact start pose, since the last frame leaves a small tilt.
        Put(p0, r);
    }

    private void Pose(Vector3 p0, Quaternion r, float deg)
    {
        // Removes the model's base turn from r to get his true flat forward.
        var f = VecExt.Flat(r * Quaternion.Inverse(BossLooks.Turn(Kind)) * Vector3.forward).normalized;
        // The pivot sits 0.55 Reach behind the centre, at foot level.
        var foot = p0 - f * Reach * 0.55f - Vector3.up * Foot;
        var axis = Vector3.Cross(Vector3.up, f);
        // The axis points to his right, so for a positive deg the negative angle lifts the front.
        var rot = Quaternion.AngleAxis(-deg, axis);
        // Rotates both the body's offset from the pivot and its rotation, so the body swings
        // around the feet instead of turning in place.
        Put(foot + rot * (p0 - foot), rot * r);
    }

    protected override IEnumerator Act()
    {
        var spot = SpotNear(Heart(), 9f, 15f);
        yield return Leap(Stand(spot), 5f, 0.9f, true);
        Send("steed.land", Pos, Pos, 0, 0);
        Hit(Circle(Pos, Reach + 1f), 30f, 12f, 0f, Pos, 6f);

        switch (Pick(4f, 3f, 3f))
        {
            case 0:
                yield return Charge(Phase2 ? 2 : 1);
                break;
            case 1:
                yield return Stomp();
                break;
            default:
                yield return Cavalry(Phase2 ? 5 : 3);
                break;
        }

        yield return Breath;
    }

    // Lane: he charges straight across the floor, turning back for each further charge.
    private IEnumerator Charge(int times)
    {
        var dir = VecExt.Flat(Heart() - Pos).normalized;
        for (var i = 0; i < times && Alive; i++)
        {
            var a = Pos;
            var b = Across(a, dir, 34f, 27f);
            // Re-derived from the endpoints Across returned, so the travel matches the warned
            // lane.
            dir = VecExt.Flat(b - a).normalized;
            yield return Turn(b, 0.3f);
            var from0 = Pos;
            var q0 = T.rotation;
            Shout("steedCharge");
            // The width is the hit circle's diameter with a floor of 3.4: Reach 5 gives 8, and
            // Reach 1 gives 3.4. The lambda peaks at 24 degrees where k times 1.4 is 0.5, and it
            // is 0 once that product reaches 1.
            yield return Warn("lane", new Vector3(a.x, GroundY(a), a.z), b, Mathf.Max(3.4f, 2f * (Reach * 0.6f + 1f)),
                i == 0 ? 1.2f : 0.8f, true, 0.04f, 0, k => Pose(from0, q0, 24f * Mathf.Sin(Mathf.Min(1f, k * 1.4f) * Mathf.PI)));
            // Snap back to square, or the next charge would inherit this one's tilt.
            Put(from0, q0);

            var hit = new System.Collections.Generic.HashSet<int>();
            var hurt = new System.Collections.Generic.HashSet<Player>();
            var len = VecExt.Flat(b - a).magnitude;
            // Travel time in ms at 24 units per second: a 30-unit lane gives 1250.
            Send("steed.charge", a, b, Mathf.RoundToInt(len / 24f * 1000f), 0);
            // SlowFactor scales the step, but the duration already sent does not change.
            for (float d = 0; d < len && Alive; d += 24f * SlowFactor * Time.deltaTime)
            {
                var p = Stand(a + dir * d);
                Put(p, Facing(dir));
                HitOnce(hit, hurt, Circle(p, Reach * 0.6f + 1f), 100f, 34f, 50f, p, 14f);
                yield return null;
            }
            AutoTest.Count("steed_charge", 1);
            dir = -dir;
        }
    }

    // Stomp: he rears, then brings his hooves down on everything around him.
    private IEnumerator Stomp()
    {
        // Tier 10 gives a radius of 9.
        var r = 7.5f + Tier * 0.15f;
        var from0 = Pos;
        var q0 = T.rotation;
        Send("steed.rear", Pos, Pos, 0, 0);
        // A quarter sine: the tilt rises to 42 degrees and stays there, so the Put below must
        // square him up before the hit.
        yield return Warn("circle", new Vector3(from0.x, GroundY(from0), from0.z), from0, r, 1.4f, true, 0.04f, 0,
            k => Pose(from0, q0, 42f * Mathf.Sin(Mathf.Min(1f, k * 1.1f) * Mathf.PI * 0.5f)));
        Put(from0, q0);
        Hit(Circle(from0, r), 80f, 30f, 40f, from0, 12f);
        Send("steed.stomp", from0, from0, 0, Mathf.RoundToInt(r * 100f));
        AutoTest.Count("steed_stomp", 1);
        yield return 0.5f;
    }

    // Cavalry: phantom riders run down a family of parallel lanes.
    private IEnumerator Cavalry(int n)
    {
        var dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
        var side = Vector3.Cross(Vector3.up, dir);
        var lanes = new List<(Vector3 a, Vector3 b)>();
        for (var i = 0; i < n; i++)
        {
            // Lanes sit 6.5 apart, centred on Center, with up to 1 unit of jitter: n = 3 gives
            // offsets of -6.5, 0 and 6.5.
            var c = Center + side * ((i - (n - 1) * 0.5f) * 6.5f + Random.Range(-1f, 1f));
            var a = c - dir * 30f;
            var b = c + dir * 30f;
            a.y = GroundY(a);
            b.y = GroundY(b);
            lanes.Add((a, b));
        }

        Shout("steedCavalry", true);
        // The whole shimmer first — the counterplay is moving off your lane in either direction.
        Send("steed.rear", Pos, Pos, 0, 0);
        foreach (var l in lanes) { WarnOnly("lane", l.a, l.b, 3.2f, 1.7f); }
        // Rears for the same 1.7 s that the lane warnings last.
        yield return Rear(1.7f, 32f);

        foreach (var l in lanes) { Send("steed.phantom", l.a, l.b, 1100, 0); }
        var hit = new System.Collections.Generic.HashSet<int>();
        var hurt = new System.Collections.Generic.HashSet<Player>();
        // The 1.1 s sweep matches the 1100 ms phantom message, and one pair of sets serves all the
        // lanes.
        for (float t = 0f; t < 1.1f; t += Time.deltaTime)
        {
            var a = t / 1.1f;
            foreach (var l in lanes)
            {
                var p = Vector3.Lerp(l.a, l.b, a);
                HitOnce(hit, hurt, Circle(p, 2f), 70f, 26f, 35f, p, 10f);
            }

            yield return null;
        }
        AutoTest.Count("steed_cavalry", 1);
    }

    // Second form: he turns golden and rears.
    protected override IEnumerator SecondForm()
    {
        Shout("steedPhase2");
        Send("phase2", Pos, Pos, 0, 0);
        Send("steed.golden", Pos, Pos, 0, 0);
        yield return Rear(1.5f, 45f);
    }
}
