/*
 * Drives the Sea's Eye boss by overriding the BossBrain hooks Entrance, Act, Fall, Recover and
 * SecondForm. Each hook moves the body with Put or Glide and acts on the field through Warn, Hit
 * and Send. Each Act drifts the Eye to a new spot on a 25-unit ring around Center and turns it
 * toward the core. It then runs one attack: Beam, Spears or Echoes, or, in phase 2 once health is
 * at or below a quarter, a single Judgment. Attacks show their warning first and strike once the
 * warning time has passed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    /// <summary>The Sea's Eye – hangs above the walls and watches everything.</summary>
    internal class Eye : BossBrain
    {
        /// <summary>
        /// Height above the sea surface that the Eye holds while drifting; Act adds it to Sea.
        /// </summary>
        private const float Alt = 13f;
        /// <summary>
        /// Water height at the arena centre, read again on each use.
        /// </summary>
        private static float Sea => WaterManager.GetWaterHeight(Center);

        /// <summary>
        /// Set at the start of Judgment so the finisher runs at most once per Eye, even if the
        /// attack is cut short.
        /// </summary>
        private bool _judged;

        protected override IEnumerator Entrance(float seconds)
        {
            // It descends to its post while turning toward the centre.
            Send("eye.descend", Home, Pos, 2600);
            // Captured once so the lerp runs from a fixed start point rather than from the moving
            // body.
            Vector3 from = Pos;
            for (float t = 0; t < 2.6f && Alive; t += Time.deltaTime)
            {
                // SmoothStep eases the position only; the yaw offset shrinks linearly from 90° to
                // 0, so at t = 1.3 the Eye is still 45° off its final facing.
                Put(Vector3.Lerp(from, Home, Mathf.SmoothStep(0, 1, t / 2.6f)),
                    Facing(Center - Home) * Quaternion.Euler(0, 90 * (1 - t / 2.6f), 0));
                yield return null;
            }

            // The loop stops short of t = 2.6, or early if the Eye is not Alive, so this snaps it
            // to the exact post and facing.
            Put(Home, Facing(Center - Home));
        }
        /// <summary>Going to sleep: the iris goes back to the resting glow.</summary>
        protected override void OnStop() => Send("eye.red", Pos, Pos);

        protected override IEnumerator Act()
        {
            // It never sits still: a slow drift above the sea.
            float a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x) + Random.Range(-.8f, .8f);
            // Example: from due east of Center (angle 0), the new target lies between −0.8 and
            // +0.8 rad around the ring, 25 units out horizontally.
            Vector3 to = Center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 25f;
            to.y = Sea + Alt;
            yield return Glide(to, 5f);
            // It stares at what it is about to do.
            yield return Turn(Core, .6f);
            // Checked after the drift and turn, so Judgment starts from the Eye's new spot; yield
            // break also skips the Breath pause.
            if (Phase2 && !_judged && Hp01 <= .25f)
            {
                yield return Judgment();
                yield break;
            }
            // The three weights line up with the three cases, and default covers index 2.
            switch (Pick(4f, 3.5f, 3.5f))
            {
                case 0: yield return Beam(); break;
                case 1: yield return Spears(Phase2 ? 3 : 2); break;
                default: yield return Echoes(Phase2 ? 3 : 2); break;
            }
            yield return Breath;
        }

        /// <summary>
        /// Ground point directly below the Eye, used as the beam origin so the damage lanes lie on
        /// the floor rather than at the Eye's altitude.
        /// </summary>
        private Vector3 Under => new Vector3(Pos.x, GroundY(Pos), Pos.z);

        /// <summary>🟥 One long sweeping beam from under the Eye, after a cone warning.</summary>
        private IEnumerator Beam()
        {
            // Flattened so the sweep stays level; the 32 passed to Warn and Send matches the ±32°
            // span the loop sweeps.
            Vector3 dir = (Core - Pos).Flat().normalized;
            Vector3 o = Under;
            Shout("eyeGaze");
            Send("eye.open", Pos, Pos, 1600);
            yield return Warn("cone", o, o + dir * 36f, 0, 1.6f, true, 0.035f, Mathf.RoundToInt(32f));
            Send("eye.beam", Pos, o + dir * 36f, 2400, Mathf.RoundToInt(32f));
            float next = 0;
            for (float t = 0; t < 2.4f && Alive; t += Time.deltaTime)
            {
                if (t >= next)
                {
                    next = t + .15f;
                    // The angle runs from −32° to +32° over 2.4 s, so at t = 1.2 it points
                    // straight at the core; a 36-long lane hits every 0.15 s, about 16 times in
                    // all.
                    Vector3 dest = o + Quaternion.Euler(0, Mathf.Lerp(-32, 32, t / 2.4f), 0) * dir * 36f;
                    Hit(Lane(o, dest, 2.4f), 26f, 12f, 15f, o, 4f);
                }
                yield return null;
            }

            AutoTest.Count("eye_beam");
        }

        /// <summary>🟨 Bright marks rain out, and each turns into a geyser a moment later.</summary>
        private IEnumerator Spears(int batches)
        {
            Shout("eyeSpears");
            // Alive is checked only before each batch starts.
            for (int b = 0; b < batches && Alive; b++)
            {
                List<Vector3> spots = BossBrains.Spots(Core, 33, 30f, 26f);
                foreach (Vector3 s in spots) WarnOnly("circle", s, s, 1.5f, 1.6f, 0);
                Send("eye.spears", Pos, Pos, 1600);
                // Matches the 1.6 s warning, so each geyser lands as its mark runs out.
                yield return 1.6f;
                foreach (Vector3 s in spots)
                {
                    Send("eye.spear", s, s);
                    Hit(Circle(s, 1.5f), 50f, 18f, 25f, s, 5f);
                }

                AutoTest.Count("eye_spears");
                // Pause between batches: with 3 batches in phase 2, one Spears lasts about 3 × 2.1
                // = 6.3 s.
                yield return 0.5f;
            }
        }

        /// <summary>A few of six echo patterns, picked at random, all warned together and struck at once.</summary>
        private IEnumerator Echoes(int n)
        {
            Shout("eyeEchoes");
            // Shuffles the six indexes and keeps n of them, so no pattern repeats within one cast;
            // phase 2 draws 3 distinct patterns.
            List<int> which = Enumerable.Range(0, 6).OrderBy(_ => Random.value).Take(n).ToList();
            // Each pattern raises its warning right away and queues its strike here; all queued
            // strikes fire together after the shared warning time T.
            List<System.Action> hits = new List<System.Action>();
            float T = 1.6f;
            foreach (int w in which)
            {
                switch (w)
                {
                    case 0:   // the sturdiest pieces, with a little randomness
                        // The random bonus is below 100, so pieces whose MaxHp differs by less
                        // than 100 can swap order (300 and 250 can, 300 and 150 cannot); ToList
                        // fixes the picks before the warnings go up.
                        foreach (PieceState ps in Pieces.OrderByDescending(p => p.MaxHp + Random.value * 100f).Take(3).ToList())
                        {
                            // Vector3 is a struct, so this copy freezes the spot; each iteration
                            // declares its own at, so each closure strikes where its own warning
                            // was shown.
                            Vector3 at = ps.Pos;
                            WarnOnly("circle", at, at, 2.6f, T, 0);
                            hits.Add(() =>
                            {
                                Hit(Circle(at, 2.6f), 150f, 30f, 45f, at, 9f);
                                Send("eye.echo", at, at, 0, 260);
                            });
                        }
                        break;
                    case 1:   // one wide lane across the field
                    {
                        Vector3 x = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
                        // A 52-unit lane through Center in a random direction, with both ends
                        // dropped to the ground.
                        Vector3 a = Center - x * 26f, b = Center + x * 26f;
                        a.y = GroundY(a); b.y = GroundY(b);
                        WarnOnly("lane", a, b, 5f, T, 0);
                        hits.Add(() =>
                        {
                            Hit(Lane(a, b, 5f), 90f, 28f, 45f, Center, 12f);
                            Send("eye.echoLane", a, b, 0, 500);
                        });
                        break;
                    }
                    case 2:   // three parallel lanes
                    {
                        Vector3 x = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
                        // Ground-plane perpendicular to x; the three 56-long lanes sit at offsets
                        // −7, 0 and +7, and a and b are declared inside the loop so each closure
                        // captures its own pair.
                        Vector3 side = Vector3.Cross(Vector3.up, x);
                        for (int k = -1; k <= 1; k++)
                        {
                            Vector3 a = Center + side * (k * 7f) - x * 28f, b = Center + side * (k * 7f) + x * 28f;
                            a.y = GroundY(a); b.y = GroundY(b);
                            WarnOnly("lane", a, b, 3f, T, 0);
                            hits.Add(() =>
                            {
                                Hit(Lane(a, b, 3f), 70f, 26f, 35f, a, 10f);
                                Send("eye.echoLane", a, b, 0, 300);
                            });
                        }
                        break;
                    }
                    case 3:   // four lanes out from a point near the core
                    {
                        Vector3 o = SpotNear(Core, 4f, 10f);
                        for (int k = 0; k < 4; k++)
                        {
                            // Headings of 45°, 135°, 225° and 315° form an X of 14-unit lanes out
                            // from o.
                            Vector3 a = o + Quaternion.Euler(0, k * 90 + 45, 0) * Vector3.forward * 14f;
                            a.y = GroundY(a);
                            WarnOnly("lane", o, a, 2.4f, T, 0);
                            hits.Add(() =>
                            {
                                Hit(Lane(o, a, 2.4f), 85f, 30f, 40f, o, 10f);
                                Send("eye.echoLane", o, a, 0, 240);
                            });
                        }
                        break;
                    }
                    case 4:   // a row of blasts across the core
                    {
                        Vector3 x = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
                        Vector3 a = Core - x * 20f, b = Core + x * 20f;
                        a.y = GroundY(a); b.y = GroundY(b);
                        WarnOnly("lane", a, b, 4.5f, T, 0);
                        hits.Add(() =>
                        {
                            // Steps of 3.2 along the 40-unit line give blasts at 0, 3.2 … 38.4: 13
                            // circles, the last one 1.6 short of b.
                            for (float d = 0; d <= 40; d += 3.2f)
                            {
                                Vector3 p = Vector3.Lerp(a, b, d / 40f);
                                Hit(Circle(p, 2.6f), 60f, 20f, 30f, p, 8f);
                                Send("eye.echo", p, p, 0, 260);
                            }
                        });
                        break;
                    }
                    default:  // a cone from the sea at one gap, aimed inward
                    {
                        // The integer Random.Range excludes the upper bound, so gap is 0, 1 or 2.
                        int gap = Random.Range(0, 3);
                        // Starts 31 units out along the gap direction, at the water surface, with
                        // a 21-long cone pointing back toward Center; 40 goes to both the warning
                        // and Cone.
                        Vector3 s = Center + GapDir(gap) * 31f;
                        Vector3 d = -GapDir(gap);
                        s.y = WaterManager.GetWaterHeight(s);
                        WarnOnly("cone", s, s + d * 21f, 0, T, 40);
                        hits.Add(() =>
                        {
                            Hit(Cone(s, d, 21f, 40f), 95f, 30f, 45f, s, 12f);
                            Send("eye.echoCone", s, s + d * 21f, 0, 40);
                        });
                        break;
                    }
                }
            }

            Send("eye.open", Pos, Pos, 1600);
            // One shared wait covers every queued pattern, then all strikes land in the same
            // frame.
            yield return T;
            foreach (System.Action a in hits) a();
            AutoTest.Count("eye_echoes");
            yield return 0.6f;
        }

        /// <summary>25% (phase 2): a long warning over the core, then a heavy blow to it.</summary>
        private IEnumerator Judgment()
        {
            // Set before the first yield, so the check in Act can never start Judgment again.
            _judged = true;
            Shout("eyeJudgment", true);
            yield return Glide(Core + Vector3.up * 17f, 10f);
            Send("eye.judgment", Pos, Core, 8000);
            // After the 8 s warning the core loses 30% of CoreMax (300 of 1000, for example), on
            // top of the area hit.
            yield return Warn("circle", Core, Core, 12f, 8f, true, 0.06f);
            Siege.Instance.DamageCore(Mathf.RoundToInt(Siege.Instance.CoreMax * 0.30f));
            Hit(Circle(Core, 12f), 200f, 45f, 0f, Core, 16f);
            Send("eye.verdict", Core, Core);
            AutoTest.Count("eye_judgment");
            yield return 1f;
        }

        /// <summary>The Eye simply drops a little from its height – no flight animation.</summary>
        protected override IEnumerator Fall()
        {
            // Drops 6 units over 0.5 s; Recover glides back up by the same 6.
            Vector3 from = Pos, to = Pos - Vector3.up * 6f;
            for (float t = 0; t < .5f && Body; t += Time.deltaTime)
            {
                Put(Vector3.Lerp(from, to, t / .5f));
                yield return null;
            }
        }
        /// <summary>…and it comes back up to its post the same way: a silent rise.</summary>
        protected override IEnumerator Recover()
        {
            yield return Glide(Pos + Vector3.up * 6f, 6f);
        }

        /// <summary>50 → 25: the iris turns red and the Eye opens all the way.</summary>
        protected override IEnumerator SecondForm()
        {
            Shout("eyePhase2");
            Send("eye.red", Pos, Pos, 1);
            Send("phase2", Pos, Pos);
            Send("eye.open", Pos, Pos, 2000);
            yield return 2f;
        }
    }
}
