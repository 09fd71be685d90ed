/*
 * Drives a floating eye boss that hovers a fixed height above the water and moves to a new spot
 * near its bearing each turn. After each move it faces the core and plays a weighted-random
 * attack, then sidesteps. Attacks warn first, run a coiled pose, and then deal damage: sweeping
 * lane beams, batches of spear circles, or several random patterns queued as closures and fired
 * together. In the second form a mirrored twin beam joins the pool. Below a quarter health it
 * plays a one-time judgment that damages the core directly and hits the whole field.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    // A floating eye that drifts over the field and strikes with beams.
    internal class Eye : BossBrain
    {
        /// <summary>
        /// `Alt` is the hover height above the sea; `Field` is the radius around Center used for
        /// the spears, the judgment ring and as a hit value in the echoes.
        /// </summary>
        private const float Alt = 13f;
        private const float Field = 30f;
        /// <summary>
        /// Set at the start of Judgment, so it runs at most once even if it is cut short.
        /// </summary>
        private bool _judged;

        private static float Sea => WaterManager.GetWaterHeight(Center);

        protected override IEnumerator Entrance(float seconds)
        {
            Send("eye.descend", Home, Pos, 2600);
            Vector3 from = Pos;
            for (float t = 0f; t < 2.6f && Alive; t += Time.deltaTime)
            {
                // SmoothStep eases the 2.6s descent, while an extra 90° yaw unwinds to zero as it
                // arrives.
                Put(Vector3.Lerp(from, Home, Mathf.SmoothStep(0f, 1f, t / 2.6f)),
                    Facing(Center - Home) * Quaternion.Euler(0f, 90f * (1f - t / 2.6f), 0f));
                yield return null;
            }
            // Snaps to the exact end pose, because the last frame of the loop stops short of t =
            // 2.6.
            Put(Home, Facing(Center - Home));
        }

        protected override void OnStop() => Send("eye.red", Pos, Pos);

        protected override IEnumerator Act()
        {
            // Float out from over one patch of ground to another.
            float a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x) + UnityEngine.Random.Range(-0.8f, 0.8f);
            Vector3 over = Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 18f;
            over.y = Sea + Alt;
            yield return Glide(over, 5f, 0f, false);
            yield return Turn(Core, 0.6f);
            // Judgment replaces the turn and returns early, skipping the usual Prowl.
            if (Phase2 && !_judged && Hp01 <= 0.25f)
            {
                yield return Judgment();
                yield break;
            }
            // The fourth weight is 0 outside the second form, and its case is SecondPupil.
            switch (Pick(4f, 3.5f, 3.5f, Phase2 ? 3f : 0f))
            {
                case 0: yield return Beam(); break;
                // Spears and Echoes both gain a third batch or pattern in the second form.
                case 1: yield return Spears(Phase2 ? 3 : 2); break;
                case 2: yield return Echoes(Phase2 ? 3 : 2); break;
                default: yield return SecondPupil(); break;
            }
            yield return Prowl(Breath);
        }

        protected override IEnumerator NewMove() => SecondPupil();

        /// <summary>
        /// The fixed values passed to Sidestep hold the eye's gaze on the core while it moves.
        /// </summary>
        protected override IEnumerator Prowl(float seconds) => Sidestep(seconds, Core, 0.8f, 2.5f, 0f, null);

        private Vector3 Under => new Vector3(Pos.x, GroundY(Pos), Pos.z);

        /// <summary>A beam swept across a cone toward the core.</summary>
        private IEnumerator Beam()
        {
            Vector3 dir = (Core - Pos).Flat().normalized;
            Vector3 g = Under;
            Shout("eyeGaze", false);
            Send("eye.open", Pos, Pos, 1600);
            Vector3 p0 = Pos;
            System.Action<float, float> glare = Lean(Core, 10f, 1.2f, 0f);
            yield return Warn("cone", g, g + dir * 36f, 0f, 1.6f, true, 0.45f, Mathf.RoundToInt(32f),
                Coil(glare, 1.6f, 0.12f));
            Send("eye.beam", Pos, g + dir * 36f, 2400, Mathf.RoundToInt(32f));
            float next = 0f;
            for (float t = 0f; t < 2.4f && Alive; t += Time.deltaTime)
            {
                float k = Spring(-0.3f, t / 2.4f);
                // The body yaws through half the beam's sweep angle, while a Spring recoil pushes
                // it back and pitches it.
                Put(p0 - dir * 1.2f * k, Facing(Quaternion.Euler(0f, 0.5f * Mathf.Lerp(-32f, 32f, t / 2.4f), 0f) * dir) *
                    Quaternion.Euler(-10f * k, 0f, 0f));
                if (t >= next)
                {
                    // Over 2.4s, hits land every 0.15s (16 ticks), each a 2.4-wide lane 36 long,
                    // sweeping from −32° to +32°.
                    next = t + 0.15f;
                    Vector3 far = g + Quaternion.Euler(0f, Mathf.Lerp(-32f, 32f, t / 2.4f), 0f) * dir * 36f;
                    Hit(Lane(g, far, 2.4f), 26f, 12f, 15f, g, 4f);
                }
                yield return null;
            }
            AutoTest.Count("eye_beam");
        }

        /// <summary>Two beams sweeping as mirror images across a wider cone.</summary>
        private IEnumerator SecondPupil()
        {
            Vector3 dir = (Core - Pos).Flat().normalized;
            Vector3 g = Under;
            Shout("eyePupil", false);
            Send("eye.pupil", Pos, Pos, 2000);
            System.Action<float, float> glare = Lean(Core, 10f, 1.2f, 0f);
            yield return Warn("cone", g, g + dir * 36f, 0f, 2f, true, 0.45f, Mathf.RoundToInt(48f),
                Coil(glare, 2f, 0.12f));
            Send("eye.twin", Pos, g + dir * 36f, 2800, Mathf.RoundToInt(48f));
            float next = 0f;
            for (float t = 0f; t < 2.8f && Alive; t += Time.deltaTime)
            {
                // No body movement here; the pose alone carries the Spring recoil.
                glare.Invoke(Spring(-0.3f, t / 2.8f), 1f);
                if (t >= next)
                {
                    next = t + 0.15f;
                    // Over 2.8s the span goes from −48° to +48°, so the two beams cross at the
                    // centre line halfway through; about 19 ticks.
                    float span = Mathf.Lerp(-48f, 48f, t / 2.8f);
                    System.Func<Vector3, bool> b1 = Lane(g, g + Quaternion.Euler(0f, span, 0f) * dir * 36f, 2.4f);
                    System.Func<Vector3, bool> b2 = Lane(g, g + Quaternion.Euler(0f, -span, 0f) * dir * 36f, 2.4f);
                    // Both lanes are joined into one test, so a target standing in both is hit
                    // only once per tick.
                    Hit(p => b1(p) || b2(p), 26f, 12f, 15f, g, 4f);
                }
                yield return null;
            }
            AutoTest.Count("eye_pupil");
        }

        /// <summary>Batches of circles around the core, each struck by a spear.</summary>
        private IEnumerator Spears(int batches)
        {
            Shout("eyeSpears", false);
            for (int i = 0; i < batches && Alive; i++)
            {
                // Spots are picked fresh for every batch, and each batch fully warns, strikes and
                // recoils before the next one starts.
                System.Collections.Generic.List<Vector3> spots = BossBrains.Spots(Core, 33, Field, 26f);
                foreach (Vector3 p in spots)
                    WarnOnly("circle", p, p, 1.5f, 1.6f, 0);
                Send("eye.spears", Pos, Pos, 1600);
                System.Action<float, float> lift = Lean(Core, 6f, 0f, 1.5f);
                yield return Posed(1.6f, Coil(lift, 1.6f, 0.12f));
                lift.Invoke(-0.3f, 1f);
                foreach (Vector3 p in spots)
                {
                    Send("eye.spear", p, p);
                    Hit(Circle(p, 1.5f), 50f, 18f, 25f, p, 5f);
                }
                AutoTest.Count("eye_spears");
                yield return Recoil(lift, 0.5f, 0.1f);
            }
        }

        /// <summary>n random patterns, warned together and landing together.</summary>
        private IEnumerator Echoes(int n)
        {
            Shout("eyeEchoes", false);
            // Shuffles the six pattern ids and takes n, so the patterns never repeat within one
            // cast.
            System.Collections.Generic.List<int> which = Enumerable.Range(0, 6).OrderBy(_ => UnityEngine.Random.value).Take(n).ToList();
            // Warnings go out now but the damage is stored as closures, so every pattern lands at
            // the same moment after the pose.
            System.Collections.Generic.List<System.Action> landed = new System.Collections.Generic.List<System.Action>();
            foreach (int w in which)
            {
                if (w == 0)
                    // the largest pieces it can find
                    foreach (PieceState piece in Pieces.OrderByDescending(
                        p => p.MaxHp + UnityEngine.Random.value * 100f).Take(3).ToList())
                    {
                        Vector3 at = piece.Pos;
                        WarnOnly("circle", at, at, 2.6f, 1.6f, 0);
                        landed.Add(() =>
                        {
                            Hit(Circle(at, 2.6f), 150f, Field, 45f, at, 9f);
                            Send("eye.echo", at, at, 0, 260);
                        });
                    }
                else if (w == 1)
                {
                    Vector3 h = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    // A 52-long, 5-wide lane through Center at a random heading.
                    Vector3 a = Center - h * 26f, b = Center + h * 26f;
                    a.y = GroundY(a);
                    b.y = GroundY(b);
                    WarnOnly("lane", a, b, 5f, 1.6f, 0);
                    landed.Add(() =>
                    {
                        Hit(Lane(a, b, 5f), 90f, 28f, 45f, Center, 12f);
                        Send("eye.echoLane", a, b, 0, 500);
                    });
                }
                else if (w == 2)
                {
                    Vector3 h = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    Vector3 side = Vector3.Cross(Vector3.up, h);
                    // Three parallel lanes 7 apart and 56 long; locals declared inside the loop
                    // give each closure its own `a` and `b`.
                    for (int k = -1; k <= 1; k++)
                    {
                        Vector3 a = Center + side * k * 7f - h * 28f, b = Center + side * k * 7f + h * 28f;
                        a.y = GroundY(a);
                        b.y = GroundY(b);
                        WarnOnly("lane", a, b, 3f, 1.6f, 0);
                        landed.Add(() =>
                        {
                            Hit(Lane(a, b, 3f), 70f, 26f, 35f, a, 10f);
                            Send("eye.echoLane", a, b, 0, 300);
                        });
                    }
                }
                else if (w == 3)
                {
                    Vector3 o = SpotNear(Core, 4f, 10f);
                    for (int i = 0; i < 4; i++)
                    {
                        // Four 14-long spokes at 45°, 135°, 225° and 315° form an X around a spot
                        // near the core.
                        Vector3 e = o + Quaternion.Euler(0f, i * 90f + 45f, 0f) * Vector3.forward * 14f;
                        e.y = GroundY(e);
                        WarnOnly("lane", o, e, 2.4f, 1.6f, 0);
                        landed.Add(() =>
                        {
                            Hit(Lane(o, e, 2.4f), 85f, Field, 40f, o, 10f);
                            Send("eye.echoLane", o, e, 0, 240);
                        });
                    }
                }
                else if (w == 4)
                {
                    Vector3 h = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    Vector3 a = Core - h * 20f, b = Core + h * 20f;
                    a.y = GroundY(a);
                    b.y = GroundY(b);
                    WarnOnly("lane", a, b, 4.5f, 1.6f, 0);
                    landed.Add(() =>
                    {
                        // Lands as 2.6-radius circles every 3.2 units along the 40-unit lane, 13
                        // in all (d = 0 to 38.4).
                        for (float d = 0f; d <= 40f; d += 3.2f)
                        {
                            Vector3 at = Vector3.Lerp(a, b, d / 40f);
                            Hit(Circle(at, 2.6f), 60f, 20f, Field, at, 8f);
                            Send("eye.echo", at, at, 0, 260);
                        }
                    });
                }
                else
                {
                    int gap = UnityEngine.Random.Range(0, 3);
                    // One of three gap directions, 31 out from Center at water level, with the
                    // cone pointing back inward.
                    Vector3 sea = Center + GapDir(gap) * 31f;
                    Vector3 dir = -GapDir(gap);
                    sea.y = WaterManager.GetWaterHeight(sea);
                    WarnOnly("cone", sea, sea + dir * 21f, 0f, 1.6f, 40);
                    landed.Add(() =>
                    {
                        Hit(Cone(sea, dir, 21f, 40f), 95f, Field, 45f, sea, 12f);
                        Send("eye.echoCone", sea, sea + dir * 21f, 0, 40);
                    });
                }
            }
            Send("eye.open", Pos, Pos, 1600);
            System.Action<float, float> call = Lean(Core, 8f, 1f, 0f);
            yield return Posed(1.6f, Coil(call, 1.6f, 0.12f));
            call.Invoke(-0.3f, 1f);
            // All stored patterns fire in the order they were queued.
            foreach (System.Action a in landed)
                a();
            AutoTest.Count("eye_echoes");
            yield return Recoil(call, 0.6f, 0.1f);
        }

        /// <summary>Once below a quarter health: a long charge that damages the core and the whole field.</summary>
        private IEnumerator Judgment()
        {
            _judged = true;
            Shout("eyeJudgment", true);
            // Holds 17 above the core for the 8-second charge; the whole-field warning and the
            // core warning run together.
            yield return Glide(Core + Vector3.up * 17f, 10f, 0f, false);
            Send("eye.judgment", Pos, Core, 8000, Mathf.RoundToInt(3000f));
            WarnOnly("circle", Center, Center, Field, 8f, 0);
            System.Action<float, float> verdict = Lean(Core, 0f, 0f, 3.0f);
            yield return Warn("circle", Core, Core, 12f, 8f, true, 0.75f, 0,
                Coil(verdict, 8f, 0.25f));
            verdict.Invoke(-0.3f, 1f);
            // Damages the core directly by CoreMax scaled by Over, rounded, apart from the area
            // hits.
            Siege.Instance.DamageCore(Mathf.RoundToInt(Siege.Instance.CoreMax * Over));
            System.Func<Vector3, bool> inner = Circle(Core, 12f);
            System.Func<Vector3, bool> outer = Circle(Center, Field);
            Hit(inner, 200f, 45f, 0f, Core, 16f);
            // The outer ring leaves out the inner circle, so no target takes both hits.
            Hit(p => outer(p) && !inner(p), 60f, 20f, 0f, Core, 10f);
            Send("eye.verdict", Core, Core, 0, Mathf.RoundToInt(3000f));
            AutoTest.Count("eye_judgment");
            yield return Recoil(verdict, 1.0f, 0.1f);
        }

        protected override IEnumerator Fall()
        {
            Vector3 from = Pos, to = Pos - Vector3.up * 6f;
            // The loop depends on Body instead of Alive, so the fall can play after death.
            for (float t = 0f; t < 0.5f && Body; t += Time.deltaTime)
            {
                // The e² easing speeds up the 6-unit drop over its 0.5 seconds.
                float e = t / 0.5f;
                Put(Vector3.Lerp(from, to, e * e));
                yield return null;
            }
        }

        protected override IEnumerator Recover()
        {
            // Climbs back the same 6 units that Fall dropped.
            yield return Glide(Pos + Vector3.up * 6f, 6f, 0f, false);
        }

        protected override IEnumerator SecondForm()
        {
            Shout("eyePhase2", false);
            Send("eye.red", Pos, Pos, 1);
            Send("phase2", Pos, Pos);
            Send("eye.open", Pos, Pos, 2000);
            // A fixed 2-second pause while the phase-change effects play.
            yield return 2f;
        }
    }
}
