/*
 * Drives a flying koi boss with coroutines. It circles the map centre on a bobbing, breathing
 * orbit and launches a weighted-random attack after each swim. The orbit angle `_a` and path clock
 * `_t` are shared by Swim, Paddle and Prowl, so each movement picks up where the last one left
 * off. Attacks mostly run the same way: turn, show a warning while a coiled pose plays, send an
 * effect, apply hits on a timer or all at once, then recoil. The second form trades the water
 * attacks for fire, thunder and a long burning flame lane.
 */
using System.Collections;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace BranoVo
{
    // A koi that circles above the water, then rises toward the center.
    internal class Koi : BossBrain
    {
        /// <summary>
        /// `_a` is the orbit angle in radians around Center; `_t` is a path clock that drives the
        /// radius and height sway, and it only moves forward.
        /// </summary>
        private float _a, _t;
        /// <summary>
        /// Time of the last Paddle frame; starting at -9 makes `Time.time - _paddled` exceed 0.2 on
        /// the first Swim, so the koi first glides onto its path.
        /// </summary>
        private float _paddled = -9f;

        /// <summary>
        /// Re-read on every use, so the orbit follows the current water height at Center.
        /// </summary>
        private static float Sea => WaterManager.GetWaterHeight(Center);

        /// <summary>
        /// Radius swings 23±3 and height swings Sea+8±2.5 at different rates; Center.y is
        /// subtracted because Center was already added. At t=0 the point is 23 units out and 8
        /// above the sea.
        /// </summary>
        private Vector3 SwimPoint(float a, float t) => Center +
            new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (23f + 3f * Mathf.Sin(t * 0.7f)) +
            Vector3.up * (Sea + 8f + 2.5f * Mathf.Sin(t * 1.3f) - Center.y);

        /// <summary>
        /// Without a BossKoi component the effects start 0.9 Reach ahead of the body; with one they
        /// start Over ahead.
        /// </summary>
        private Vector3 Mouth => T.GetComponent<BossKoi>() == null
            ? Pos + Forward * Reach * 0.9f : Pos + Forward * Over;

        protected override IEnumerator Entrance(float seconds)
        {
            // The gate marker sits on the water surface right under the koi before it leaps home.
            Vector3 gate = new Vector3(Pos.x, WaterManager.GetWaterHeight(Pos), Pos.z);
            Send("koi.gate", gate, gate, 2200);
            yield return 0.5f;
            yield return Leap(Home, 10f, 1.3f);
        }

        protected override IEnumerator Act()
        {
            // Each turn swims 2 to 3.5 seconds before attacking; the switch cases follow the order
            // of the weights given to Pick.
            yield return Swim(UnityEngine.Random.Range(2f, 3.5f));
            if (!Phase2)
                switch (Pick(4f, 3f, 3f))
                {
                    case 0: yield return Jet(); break;
                    case 1: yield return GateLeap(); break;
                    // Tier/2 is integer division, so Tier 3 gives 11 drops.
                    default: yield return Rain(10 + Tier / 2); break;
                }
            else
                switch (Pick(4f, 3f, 3f, 3f))
                {
                    case 0: yield return Fire(); break;
                    case 1: yield return Thunder(8); break;
                    case 2: yield return GateLeap(); break;
                    default: yield return DragonBreath(); break;
                }
            // Every attack is followed by a Prowl of Breath seconds back onto the orbit.
            yield return Prowl(Breath);
        }

        protected override IEnumerator NewMove() => DragonBreath();

        protected override IEnumerator Prowl(float seconds)
        {
            // The bearing is taken from the current position, so the koi rejoins the orbit at the
            // angle it is already at.
            float a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x);
            Vector3 start = SwimPoint(a, _t);
            // Glide time at 12 units per second, padded to at least 0.8s. `_a` and `_t` move ahead
            // by that flight, so the landing point matches where Paddle resumes the path.
            float glide = (start - Pos).magnitude / 12f;
            float fly = Mathf.Max(0.8f, glide);
            _a = a + 0.25f;
            _t += fly;
            Vector3 fresh = SwimPoint(_a, _t);
            // The end velocity is a 0.05s finite difference of the path, at the same 9/23 rad per
            // second that Paddle uses, so the glide blends into paddling without a jerk.
            yield return FlyOnto(fresh, fly, (SwimPoint(_a + 9f / 23f * 0.05f, _t + 0.05f) - fresh) / 0.05f, 0f);
            // Only the padding (fly − glide) is taken from the paddle time. A 6-unit gap gives
            // glide 0.5 and fly 0.8, so it paddles seconds − 0.3; a 24-unit gap deducts nothing.
            yield return Paddle(Mathf.Max(0f, seconds - (fly - glide)));
        }

        private IEnumerator Swim(float seconds)
        {
            // If Paddle ran within the last 0.2s the koi is already on its path, so the re-entry
            // glide is skipped.
            if (Time.time - _paddled > 0.2f)
            {
                _a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x);
                yield return Glide(SwimPoint(_a, _t), 12f, 0f, false);
            }
            yield return Paddle(seconds);
        }

        private IEnumerator Paddle(float seconds)
        {
            Quaternion r0 = T.rotation;
            for (float t = 0f; t < seconds && Alive; t += Time.deltaTime)
            {
                // 9/23 ≈ 0.39 rad per second, about 9 units per second on the 23-unit base radius.
                // SlowFactor scales only the angle, while `_t` keeps the sway running at full
                // speed.
                _a += 9f / 23f * Time.deltaTime * SlowFactor;
                _t += Time.deltaTime;
                Vector3 here = SwimPoint(_a, _t);
                // The heading comes from a point 0.05 ahead on the same path, so the body faces
                // along its motion.
                Vector3 fwd = SwimPoint(_a + 9f / 23f * 0.05f, _t + 0.05f) - here;
                // The body rolls ±12° with sin(2t), and it eases from the starting rotation over
                // the first Over seconds so entry is smooth.
                Put(here,
                    Quaternion.Slerp(r0, Quaternion.LookRotation(fwd.normalized) *
                        Quaternion.Euler(0f, 0f, Mathf.Sin(_t * 2f) * 12f) * BossLooks.Turn(Kind),
                        Ease(Mathf.Min(1f, t / Over))));
                _paddled = Time.time;
                yield return null;
            }
        }

        /// <summary>A jet of water swept across a cone.</summary>
        private IEnumerator Jet()
        {
            Vector3 aim = Heart();
            yield return Turn(aim, 0.4f);
            // The direction is flattened so the cone lies on the ground plane even though the koi
            // flies high.
            Vector3 dir = (aim - Pos).Flat().normalized;
            Vector3 g = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            Shout("koiJet", false);
            Vector3 p0 = Pos;
            // The 28 here and in the effect matches the ±28° sweep below.
            yield return Warn("cone", g, g + dir * 24f, 0f, 1.2f, true, 0.5f, Mathf.RoundToInt(28f),
                Coil(Lean(aim, 15f, 1f, 0f), 1.2f, 0.12f));
            Send("koi.jet", Mouth, g + dir * 24f, 1300, Mathf.RoundToInt(28f));
            float next = 0f;
            for (float t = 0f; t < 1.3f && Alive; t += Time.deltaTime)
            {
                // Spring drives a recoil offset that pushes the body back along dir and pitches it
                // while the jet runs.
                float k = Spring(-0.3f, t / 1.3f);
                Put(p0 - dir * 1f * k,
                    Facing(Quaternion.Euler(0f, Mathf.Lerp(-28f, 28f, t / 1.3f), 0f) * dir) *
                        Quaternion.Euler(-15f * k, 0f, 0f));
                if (t >= next)
                {
                    // Hits land every 0.15s across 1.3s, about 9 ticks, each a 1.8-wide lane 24
                    // long at the current sweep angle.
                    next = t + 0.15f;
                    float span = Mathf.Lerp(-28f, 28f, t / 1.3f);
                    Vector3 far = g + Quaternion.Euler(0f, span, 0f) * dir * 24f;
                    // The far end is dropped to the ground so the lane follows the terrain under
                    // it.
                    far.y = GroundY(far);
                    Hit(Lane(g, far, 1.8f), 30f, 10f, 12f, g, 5f);
                }
                yield return null;
            }
            AutoTest.Count("koi_jet");
        }

        /// <summary>Up over a point near the tower, down with a splash.</summary>
        private IEnumerator GateLeap()
        {
            Vector3 at = TowerPoint(30f);
            at.y = GroundY(at);
            // The splash radius grows from 5.5 to 6.5 in the second form, and it is reused for the
            // warning, the hit and the effect.
            float r = Phase2 ? 6.5f : 5.5f;
            // Rises to 40% of the way toward the target and 18 units up before the dive.
            yield return Glide(Vector3.Lerp(Pos, at, 0.4f) + Vector3.up * 18f, 16f, 0f, false);
            Shout(Phase2 ? "koiDragonDive" : "koiLeap", false);
            Vector3 top = Pos;
            Quaternion r0 = T.rotation;
            yield return Warn("circle", at, at, r, 1.5f, true, 0.5f, 0, k =>
            {
                // During the 1.5s warning the koi bobs up to 2 units (negative windup is clamped
                // away) and turns to face the target over the first third of it.
                Vector3 hover = top + Vector3.up * (2f * Mathf.Max(0f, Windup(k, 1.5f, 0.12f)));
                Put(hover, Quaternion.Slerp(r0,
                    Quaternion.LookRotation((at - hover).normalized) * BossLooks.Turn(Kind), Ease(Mathf.Min(1f, k * 3f))));
            });
            Vector3 from = Pos;
            // The landing height is at least 0.5 above ground, or 0.4 Foot if that is higher.
            Vector3 to = at + Vector3.up * Mathf.Max(Foot * 0.4f, 0.5f);
            Quaternion down = Quaternion.LookRotation((to - from).normalized) * BossLooks.Turn(Kind);
            for (float t = 0f; t < 0.45f && Alive; t += Time.deltaTime)
            {
                float e = t / 0.45f;
                // The quadratic term speeds the descent up as it nears the ground.
                Put(Vector3.Lerp(from, to, Over * e + 0.7f * e * e), down);
                yield return null;
            }
            Hit(Circle(at, r), 120f, 35f, 55f, at, 14f);
            // The effect gets the radius in hundredths, 550 or 650.
            Send("koi.splash", at, at, 0, Mathf.RoundToInt(r * 100f));
            AutoTest.Count("koi_leap");
            yield return 0.4f;
            yield return Glide(at + Vector3.up * 9f, 10f, 0f, false);
        }

        /// <summary>Circles around the core, each struck by a drop.</summary>
        private IEnumerator Rain(int n)
        {
            // All spots are chosen and warned at once, and they are struck together after the
            // pose.
            System.Collections.Generic.List<Vector3> spots = BossBrains.Spots(Core, n, 24f, 20f);
            foreach (Vector3 p in spots)
                WarnOnly("circle", p, p, 1.8f, 1.4f, 0);
            Send("koi.call", Pos, Pos, 1400);
            System.Action<float> call =
                Coil(Lean(Core, 12f, 0f, 1f), 1.4f, 0.12f);
            // The hits only happen after the 1.4s pose, which matches the 1.4s warnings.
            yield return Posed(1.4f, call);
            foreach (Vector3 p in spots)
            {
                Send("koi.drop", p, p);
                Hit(Circle(p, 1.8f), 40f, 14f, 18f, p, 5f);
            }
            AutoTest.Count("koi_rain");
        }

        /// <summary>Fire along a cone, leaving burning spots on the pieces for 4s.</summary>
        private IEnumerator Fire()
        {
            Vector3 aim = Heart();
            yield return Turn(aim, 0.4f);
            Vector3 dir = (aim - Pos).Flat().normalized;
            Vector3 g = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            Shout("koiFire", false);
            System.Action<float, float> blow = Lean(aim, 18f, 1.2f, 0f);
            yield return Warn("cone", g, g + dir * 21f, 0f, 1.4f, true, 0.5f, Mathf.RoundToInt(30f),
                Coil(blow, 1.4f, 0.12f));
            // Holds the lunge pose at full strength for the moment of the blast.
            blow.Invoke(-0.3f, 1f);
            Send("koi.breath", Mouth, g + dir * 21f, 1200, Mathf.RoundToInt(30f));
            System.Func<Vector3, bool> cone = Cone(g, dir, 21f, 30f);
            // A single instant hit over a 21-long, 30° cone.
            Hit(cone, 110f, 35f, 50f, g, 8f);
            // Every piece inside the cone is left burning.
            foreach (PieceState piece in Pieces.Where(x => cone(x.Pos)).ToList())
            {
                Hazard(piece.Pos, 1.2f, 4f, Scaled(4f), Scaled(10f));
                // The 4000 on the effect matches the 4-second hazard.
                Send("koi.burn", piece.Pos, piece.Pos, 4000);
            }
            AutoTest.Count("koi_fire");
            yield return Recoil(blow, 0.5f, 0.1f);
        }

        /// <summary>Lightning at n spots around the core.</summary>
        private IEnumerator Thunder(int n)
        {
            System.Collections.Generic.List<Vector3> spots = BossBrains.Spots(Core, n, 24f, 18f);
            foreach (Vector3 p in spots)
                WarnOnly("circle", p, p, 2.6f, 1.5f, 0);
            Shout("koiThunder", false);
            Send("koi.charge", Pos, Pos, 1500);
            System.Action<float, float> call = Lean(Core, 10f, 0f, 1.5f);
            yield return Posed(1.5f, Coil(call, 1.5f, 0.12f));
            // The strike pose is held while all 8 bolts land together.
            call.Invoke(-0.3f, 1f);
            foreach (Vector3 p in spots)
            {
                Send("koi.thunder", p, p);
                Hit(Circle(p, 2.6f), 90f, 30f, 40f, p, 8f);
            }
            AutoTest.Count("koi_thunder");
            yield return Recoil(call, 0.4f, 0.1f);
        }

        /// <summary>A long flame along a lane that leaves the ground burning.</summary>
        private IEnumerator DragonBreath()
        {
            Vector3 aim = Heart();
            yield return Turn(aim, 0.4f);
            Vector3 dir = (aim - Pos).Flat().normalized;
            Vector3 g = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            // Reaches 6 units past the aim, clamped to 12–26: aim 10 away gives 16, aim 30 away
            // gives 26, aim 3 away gives 12.
            float len = Mathf.Clamp((aim - Pos).Flat().magnitude + 6f, 12f, 26f);
            Vector3 end = g + dir * len;
            end.y = GroundY(end);
            Shout("koiLine", false);
            System.Action<float, float> blow = Lean(aim, 16f, 1f, 0f);
            yield return Warn("lane", g, end, 3.4f, 1.3f, true, 0.5f, 0, Coil(blow, 1.3f, 0.12f));
            Send("koi.flame", Mouth, end, 1200);
            // `hit` and `hurt` persist across ticks, so HitOnce damages each target only once over
            // the whole flame.
            System.Collections.Generic.HashSet<int> hit = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<Player> hurt = new System.Collections.Generic.HashSet<Player>();
            float next = 0f;
            for (float t = 0f; t < 1.2f && Alive; t += Time.deltaTime)
            {
                // sin(40t) adds a ±15% flicker to the lunge while the flame runs.
                blow.Invoke(-0.3f * (1f + 0.15f * Mathf.Sin(t * 40f)), 1f);
                if (t >= next)
                {
                    next = t + 0.1f;
                    // The lane grows from 1 unit to full length over the first 0.35s, then stays
                    // at full length until 1.2s.
                    float run = Mathf.Clamp01(t / 0.35f);
                    HitOnce(hit, hurt, Lane(g, g + dir * Mathf.Max(1f, len * run), 3.4f), 115f, 35f, 50f, g, 8f);
                }
                yield return null;
            }
            // Burn spots every 2.6 units from 2 out: a 16-unit flame leaves them at 2, 4.6, 7.2,
            // 9.8, 12.4 and 15.
            for (float d = 2f; d <= len; d += 2.6f)
            {
                Vector3 p = g + dir * d;
                p.y = GroundY(p);
                Hazard(p, 1.3f, 4f, Scaled(4f), Scaled(8f));
                Send("koi.burn", p, p, 4000);
            }
            AutoTest.Count("koi_line");
            yield return Recoil(blow, 0.5f, 0.1f);
        }

        protected override IEnumerator SecondForm()
        {
            Shout("koiPhase2", false);
            // Pulls in to 16 units from Center along its current bearing and 20 above the sea,
            // before the 2.6s rising pose.
            yield return Glide(Center + (Pos - Center).Flat().normalized * 16f
                + Vector3.up * (Sea + 20f - Center.y), 12f, 0f, false);
            Shout("koiDragon", false);
            Send("koi.dragon", Pos, Pos, 2600);
            System.Action<float> rise =
                Coil(Lean(Core, 20f, 0f, 1.5f), 2.6f, Over);
            yield return Posed(2.6f, rise);
        }
    }
}
