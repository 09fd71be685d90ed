/*
 * Drives a ground-bound boss whose every Act leaps near the tower, strikes where it lands, runs
 * one weighted attack and then prowls. Rearing comes from Pose, which tilts the body about a pivot
 * at the hind hooves. Rear plays it along a rise-hold-fall curve, while the charge and stomp
 * wind-ups drive it from their warning callbacks. Each attack puts the stored position and
 * rotation back before dealing damage, so the body is not left tilted.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>The Porcelain Steed.</summary>
/// <remarks>
/// A charge across the arena, a stomp that in the second form opens radial
/// fissures, and phantom riders that sweep lanes across the arena.
/// </remarks>
internal class Steed : BossBrain
{
    protected override IEnumerator Entrance(float seconds)
    {
        var from = Pos;
        // Walks from the spawn point to Home over 1.3 seconds, kept at ground height plus Foot;
        // each frame has a 25% chance to send a splash.
        var dir = (Home - from).Flat().normalized;

        for (var t = 0f; t < 1.3f && Alive; t += Time.deltaTime)
        {
            var k = t / 1.3f;
            var p = Vector3.Lerp(from, Home, k);
            p.y = GroundY(p) + Foot;
            Put(p, Facing(dir));

            if (Random.value < 0.25f)
            {
                Send("steed.splash", p, p);
            }

            yield return null;
        }

        Put(Home, Facing(dir));
        Send("steed.rear", Pos, Pos);
        yield return Rear(1.1f, 38f);
    }

    /// <summary>Hooves stay on the ground.</summary>
    protected override bool Grounded => true;

    private IEnumerator Rear(float seconds, float deg)
    {
        var p0 = Pos;
        var r = T.rotation;

        for (var t = 0f; t < seconds && Alive; t += Time.deltaTime)
        {
            var k = t / seconds;

            // The curve eases up to full tilt by fraction Over of the time and holds until 0.8. It
            // then falls as 1 - 25(k-0.8)², reaching 0 at k = 1; for example, k = 0.9 gives 0.75.
            var a =
                k < Over ? 1f - (1f - k / Over) * (1f - k / Over)
                : k < 0.8f ? 1f
                : 1f - (k - 0.8f) * (k - 0.8f) * 25f;

            Pose(p0, r, deg * a);
            yield return null;
        }

        // Restores the starting pose exactly, since the last frame rarely lands on k = 1.
        Put(p0, r);
    }

    /// <summary>
    /// Given a second or more, hops sideways onto dry ground; then turns to
    /// face the tower.
    /// </summary>
    protected override IEnumerator Prowl(float seconds)
    {
        var at = TowerPoint(30f);
        var away = (Pos - at).Flat();
        var t0 = Time.time;

        // Sidesteps only when at least a second is available and the steed is more than a unit
        // from the tower point.
        if (seconds >= 1f && away.sqrMagnitude > 1f)
        {
            // The step is 3.5 units sideways, perpendicular to the line from the tower point, on a
            // random side; the other side is tried if the first fails.
            var step = Vector3.Cross(Vector3.up, away.normalized)
                * (Random.value < 0.5f ? 3.5f : -3.5f);

            foreach (var rail in new[] { Pos + step, Pos - step })
            {
                var y = LandY(rail);

                // A spot is taken only if it is within 28 units of Center, at least 0.2 above the
                // water there, and within 2 units of the current land height.
                if ((rail - Center).Flat().magnitude <= 28f
                    && y >= WaterManager.GetWaterHeight(rail) + 0.2f
                    && Mathf.Abs(y - LandY(Pos)) <= 2f)
                {
                    yield return Leap(Stand(rail), 1.6f, 0.55f, true);
                    break;
                }
            }
        }

        // Whatever time is left after a hop goes to turning, never less than 0.1 seconds.
        yield return Turn(at, Mathf.Max(0.1f, seconds - (Time.time - t0)));
    }

    /// <summary>Rear about the hooves.</summary>
    private void Pose(Vector3 p0, Quaternion r, float deg)
    {
        // Undoes the model's turn offset for this Kind to get the true horizontal forward.
        var flat = (r * Quaternion.Inverse(BossLooks.Turn(Kind)) * Vector3.forward).Flat().normalized;
        // The pivot sits 0.55 Reach behind the center and Foot below it, at the hind hooves.
        var foot = p0 - flat * Reach * 0.55f - Vector3.up * Foot;
        var axis = Vector3.Cross(Vector3.up, flat);
        // A negative angle about the sideways axis raises the front. Position and rotation both
        // swing around the pivot, so the hooves stay put.
        var tilt = Quaternion.AngleAxis(-deg, axis);
        Put(foot + tilt * (p0 - foot), tilt * r);
    }

    protected override IEnumerator Act()
    {
        var land = SpotNear(TowerPoint(30f), 3.5f, 6.5f);
        yield return Leap(Stand(land), 5f, 0.9f, true);

        Send("steed.land", Pos, Pos);
        // Landing blow of 30 damage to anything within Reach + 1.
        Hit(Circle(Pos, Reach + 1f), 30, 12f, 0f, Pos, 6f);

        // Weights 4, 3 and 3 for charge, stomp and cavalry; charge and cavalry both do more in the
        // second form.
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

        yield return Prowl(Breath);
    }

    /// <summary>Charge across the arena, turning back for each further run.</summary>
    private IEnumerator Charge(int times)
    {
        var tower = TowerPoint(30f);
        var dir = (tower - Pos).Flat().normalized;

        for (var i = 0; i < times && Alive; i++)
        {
            var from = Pos;
            // dir is recomputed from where Across actually ends and flipped after each run, so a
            // second run heads back across.
            var to = Across(from, dir, 34f, 27f);
            dir = (to - from).Flat().normalized;

            yield return Turn(to, Over);

            var p0 = Pos;
            var r = T.rotation;
            Shout("steedCharge");
            // The first run gets 1.2 seconds of warning, later runs 0.8.
            var hold = i == 0 ? 1.2f : 0.8f;

            yield return Warn("lane",
                new Vector3(from.x, GroundY(from), from.z), to,
                Mathf.Max(3.4f, 2f * (Reach * 0.6f + 1f)), hold, true,
                during: t => Pose(p0, r, 24f * Mathf.Max(0, Windup(t, hold))));

            // Clears the wind-up tilt before running.
            Put(p0, r);

            var len = (to - from).Flat().magnitude;
            // Duration in milliseconds at 24 units per second: a 30-unit run sends 1250.
            Send("steed.charge", from, to, Mathf.RoundToInt(len / 24f * 1000f));

            var hit = new System.Collections.Generic.HashSet<int>();
            var hurt = new System.Collections.Generic.HashSet<Player>();

            // Advances 24 units per second, scaled by SlowFactor, standing on the ground at each
            // step.
            for (var d = 0f; d < len && Alive; d += 24f * SlowFactor * Time.deltaTime)
            {
                var p = Stand(from + dir * d);
                Put(p, Facing(dir));
                HitOnce(hit, hurt, Circle(p, Reach * 0.6f + 1f), 100, 34f, 50f, p, 14f);
                yield return null;
            }

            AutoTest.Count("steed_charge");
            dir = -dir;
        }
    }

    protected override IEnumerator NewMove() => Stomp();

    /// <summary>Stomp down around itself; in the second form, radial fissures leave hazards behind.</summary>
    private IEnumerator Stomp()
    {
        // Radius grows 0.15 per Tier: Tier 10 gives 9.
        var r = 7.5f + Tier * 0.15f;
        var p0 = Pos;
        var g = new Vector3(p0.x, GroundY(p0), p0.z);
        var rot = T.rotation;
        var cracks = new List<Vector3>();

        if (Phase2)
        {
            // Six cracks 60 degrees apart from a random start, each jittered up to 12 degrees and
            // reaching 3 units past the stomp radius.
            var a0 = Random.Range(0f, 360f);

            for (var i = 0; i < 6; i++)
            {
                var a = a0 + i * 60f + Random.Range(-12f, 12f);

                var tip = g + Quaternion.Euler(0, a, 0) * Vector3.forward * (r + 3f);
                tip.y = GroundY(tip);
                cracks.Add(tip);

                WarnOnly("lane", g, tip, 1.6f, 1.4f);
            }

            Shout("steedFissure");
        }

        Send("steed.rear", Pos, Pos);

        yield return Warn("circle", g, p0, r, 1.4f, true, during: t =>
            Pose(p0, rot, 42f * Mathf.Max(0f, Windup(t, 1.4f))));

        // Resets the tilt before the stomp lands.
        Put(p0, rot);
        Hit(Circle(p0, r), 80, 30f, 40f, p0, 12f);
        Send("steed.stomp", p0, p0, 0, Mathf.RoundToInt(r * 100));
        AutoTest.Count("steed_stomp");

        foreach (var tip in cracks)
        {
            Send("steed.fissure", g, tip, 6000);

            var ray = (tip - g).Flat();

            // Hazards are placed every 1.8 units along each flattened crack, up to its length. A
            // 10.5-unit crack gets five, at 1.8 through 9.0.
            for (var d = 1.8f; d <= ray.magnitude; d += 1.8f)
            {
                var at = g + ray.normalized * d;
                at.y = GroundY(at);
                Hazard(at, 1f, 6f, Scaled(2));
            }
        }

        if (cracks.Count > 0)
        {
            AutoTest.Count("steed_fissure");
        }

        yield return 0.5f;
    }

    /// <summary>Phantom riders sweep parallel lanes across the arena.</summary>
    private IEnumerator Cavalry(int n)
    {
        var dir = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
        var side = Vector3.Cross(Vector3.up, dir);
        var lanes = new List<(Vector3 from, Vector3 to)>();

        for (var i = 0; i < n; i++)
        {
            // Lanes are 6.5 apart and centered on Center, each jittered up to a unit; n = 3 gives
            // offsets near -6.5, 0 and 6.5.
            var off = ((i - (n - 1) * 0.5f) * 6.5f) + Random.Range(-1f, 1f);

            var at = Center + side * off;
            // Each lane runs 30 units either side of its own center point.
            var from = at - dir * 30f;
            var to = at + dir * 30f;
            from.y = GroundY(from);
            to.y = GroundY(to);
            lanes.Add((from, to));
        }

        Shout("steedCavalry", true);
        Send("steed.rear", Pos, Pos);

        foreach (var lane in lanes)
        {
            WarnOnly("lane", lane.from, lane.to, 3.2f, 1.7f);
        }

        // Riders start only after the 1.7-second rear, which matches the warning time.
        yield return Rear(1.7f, 32f);

        foreach (var lane in lanes)
        {
            Send("steed.phantom", lane.from, lane.to, 1100);
        }

        // One pair of hit sets covers every lane, so a player struck by one rider is not struck
        // again by another during this sweep.
        var hit = new System.Collections.Generic.HashSet<int>();
        var hurt = new System.Collections.Generic.HashSet<Player>();

        for (var t = 0f; t < 1.1f; t += Time.deltaTime)
        {
            var k = t / 1.1f;

            foreach (var lane in lanes)
            {
                var p = Vector3.Lerp(lane.from, lane.to, k);
                HitOnce(hit, hurt, Circle(p, 2f), 70, 26f, 35f, p, 10f);
            }

            yield return null;
        }

        AutoTest.Count("steed_cavalry");
    }

    protected override IEnumerator SecondForm()
    {
        Shout("steedPhase2");
        Send("phase2", Pos, Pos);
        Send("steed.golden", Pos, Pos);
        // The steepest rear of the fight, at 45 degrees, marks the change of form.
        yield return Rear(1.5f, 45f);
    }
}
