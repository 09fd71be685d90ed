/*
 * Drives the Koi boss as a BossBrain that orbits off shore on a wavy ring around Center, above the
 * sea. Each Act swims along that ring for 2–3.5 s, then picks one attack: Jet, GateLeap or Rain
 * before phase 2, and Fire, Thunder or GateLeap after it. _t carries the bob phase from one swim
 * to the next, while _a is re-read from her position at the start of each swim. Every attack shows
 * its warning first, strikes when the warning ends and counts itself for AutoTest.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    /// <summary>Koi – swims off shore, beyond the walls.</summary>
    internal class Koi : BossBrain
    {
        private float _a, _t;
        private static float Sea => WaterManager.GetWaterHeight(Center);

        /// <summary>
        /// The radius of 23 swells by ±3 and the height bobs ±2.5 around Sea + 8; Center.y is
        /// subtracted because the offset is added to Center. At t = 0 the point is 23 out, at Sea +
        /// 8.
        /// </summary>
        private Vector3 SwimPoint(float a, float t) =>
            Center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (23f + 3f * Mathf.Sin(t * 0.7f)) +
            Vector3.up * (Sea + 8f + 2.5f * Mathf.Sin(t * 1.3f) - Center.y);

        /// <summary>
        /// A point ahead of the body at 0.9 of Reach; it is the visual source of jets and breath,
        /// while damage starts on the ground below her.
        /// </summary>
        private Vector3 Mouth => Pos + Forward * Reach * 0.9f;

        protected override IEnumerator Entrance(float seconds)
        {
            // The gate sits on the water surface directly under her starting position.
            Vector3 gate = new Vector3(Pos.x, WaterManager.GetWaterHeight(Pos), Pos.z);
            Send("koi.gate", gate, gate, 2200, 0);
            yield return 0.5f;
            yield return Leap(Home, 10f, 1.3f, true);
        }
        protected override IEnumerator Act()
        {
            yield return Swim(Random.Range(2f, 3.5f));
            if (!Phase2)
                switch (Pick(4f, 3f, 3f))
                {
                    case 0: yield return Jet(); break;
                    case 1: yield return GateLeap(); break;
                    // Tier / 2 is integer division: Tier 5 gives 10 + 2 = 12 drops.
                    default: yield return Rain(10 + Tier / 2); break;
                }
            else
                switch (Pick(4f, 3f, 3f))
                {
                    case 0: yield return Fire(); break;
                    case 1: yield return Thunder(8); break;
                    default: yield return GateLeap(); break;
                }
            yield return Breath;
        }

        private IEnumerator Swim(float seconds)
        {
            // Re-read from her current position, so each swim starts from her bearing after an
            // attack has moved her.
            _a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x);
            yield return Glide(SwimPoint(_a, _t), 12f);
            for (float t = 0; t < seconds && Alive; t += Time.deltaTime)
            {
                // 9/23 rad/s is 9 units/s along the 23-radius ring, scaled by SlowFactor.
                _a += 9f / 23f * Time.deltaTime * SlowFactor;
                _t += Time.deltaTime;
                Vector3 p = SwimPoint(_a, _t);
                // Heading looks 0.05 s ahead along the path; a ±12° roll from sin(2t) adds the
                // sway before the per-kind BossLooks.Turn rotation.
                Vector3 next = SwimPoint(_a + 9f / 23f * .05f, _t + .05f) - p;
                Put(p, Quaternion.LookRotation(next.normalized) * Quaternion.Euler(0, 0, Mathf.Sin(_t * 2f) * 12f) *
                       BossLooks.Turn(Kind));
                yield return null;
            }
        }

        /// <summary>🟥 A long water stream aimed at the core.</summary>
        private IEnumerator Jet()
        {
            Vector3 aim = Heart();
            yield return Turn(aim, 0.4f);
            Vector3 dir = (aim - Pos).Flat().normalized;
            Vector3 o = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            Shout("koiJet");
            yield return Warn("cone", o, o + dir * 24f, 0, 1.2f, true, 0.04f, Mathf.RoundToInt(28f));
            Send("koi.jet", Mouth, o + dir * 24f, 1300, Mathf.RoundToInt(28f));
            float next = 0;
            for (float t = 0; t < 1.3f && Alive; t += Time.deltaTime)
            {
                if (t >= next)
                {
                    next = t + .15f;
                    // Sweeps from −28° to +28° over 1.3 s with a hit every 0.15 s, about 9 in all;
                    // dest is dropped to the ground so the lanes follow the terrain.
                    Vector3 dest = o + Quaternion.Euler(0, Mathf.Lerp(-28f, 28f, t / 1.3f), 0) * dir * 24f;
                    dest.y = GroundY(dest);
                    Hit(Lane(o, dest, 1.8f), 30f, 10f, 12f, o, 5f);
                }
                yield return null;
            }

            AutoTest.Count("koi_jet");
        }

        /// <summary>🟩🟥 She leaves the water, then strikes back in.</summary>
        private IEnumerator GateLeap()
        {
            Vector3 at = Heart();
            at.y = GroundY(at);
            float r = Phase2 ? 6.5f : 5.5f;
            // Rises to 18 above a point 40% of the way toward the target before the warning
            // starts.
            yield return Glide(Vector3.Lerp(Pos, at, .4f) + Vector3.up * 18f, 16f);
            Shout(Phase2 ? "koiDragonDive" : "koiLeap");
            // The callback re-aims her at the target throughout the warning, so she faces down her
            // dive line when it ends.
            yield return Warn("circle", at, at, r, 1.5f, true, 0.04f, 0,
                // She is turned toward the target while she waits for her fall.
                (_) => Put(Pos, Quaternion.LookRotation((at - Pos).normalized) * BossLooks.Turn(Kind)));
            Vector3 from = Pos;
            // Ends just above the target, raised by 0.4 of Foot; the a² ease makes the 0.45 s dive
            // speed up as it falls.
            Vector3 to = at + Vector3.up * Foot * .4f;
            for (float t = 0; t < .45f && Alive; t += Time.deltaTime)
            {
                float a = t / .45f;
                Put(Vector3.Lerp(from, to, a * a));
                yield return null;
            }

            Hit(Circle(at, r), 120f, 35f, 55f, at, 14f);
            // Radius sent as an integer times 100: 6.5 becomes 650.
            Send("koi.splash", at, at, 0, Mathf.RoundToInt(r * 100));
            AutoTest.Count("koi_leap");
            yield return 0.4f;
            yield return Glide(at + Vector3.up * 9f, 10f);
        }

        /// <summary>🟩 Marks around the core, then drops land on each of them.</summary>
        private IEnumerator Rain(int n)
        {
            List<Vector3> spots = BossBrains.Spots(Core, n, 24f, 20f);
            foreach (Vector3 s in spots) WarnOnly("circle", s, s, 1.8f, 1.4f, 0);
            Send("koi.call", Pos, Pos, 1400);
            yield return 1.4f;
            foreach (Vector3 s in spots)
            {
                Send("koi.drop", s, s, 0);
                Hit(Circle(s, 1.8f), 40f, 14f, 18f, s, 5f);
            }

            AutoTest.Count("koi_rain");
        }

        /// <summary>🟥 A breath cone, then burning ground on every piece it caught.</summary>
        private IEnumerator Fire()
        {
            Vector3 aim = Heart();
            yield return Turn(aim, 0.4f);
            Vector3 dir = (aim - Pos).Flat().normalized;
            Vector3 o = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            Shout("koiFire");
            yield return Warn("cone", o, o + dir * 21f, 0, 1.4f, true, 0.04f,
                Mathf.RoundToInt(30f));
            Send("koi.breath", Mouth, o + dir * 21f, 1200, Mathf.RoundToInt(30f));
            // The same cone function chooses both the damage area and the pieces to burn, so
            // burning ground only appears where the breath landed; ToList fixes the list before
            // the hazards are placed.
            System.Func<Vector3, bool> cone = Cone(o, dir, 21f, 30f);
            Hit(cone, 110f, 35f, 50f, o, 8f);
            foreach (PieceState ps in Pieces.Where(x => cone(x.Pos)).ToList())
            {
                Hazard(ps.Pos, 1.2f, 4f, Scaled(4f), Scaled(10f));
                Send("koi.burn", ps.Pos, ps.Pos, 4000);
            }

            AutoTest.Count("koi_fire");
            yield return 0.5f;
        }

        /// <summary>🟩🟥 Warnings around the core, then the lightning.</summary>
        private IEnumerator Thunder(int n)
        {
            // All 8 strikes share one 1.5 s warning and land in the same frame.
            List<Vector3> spots = BossBrains.Spots(Core, n, 24f, 18f);
            foreach (Vector3 s in spots) WarnOnly("circle", s, s, 2.6f, 1.5f, 0);
            Shout("koiThunder");
            Send("koi.charge", Pos, Pos, 1500);
            yield return 1.5f;
            foreach (Vector3 s in spots)
            {
                Send("koi.thunder", s, s);
                Hit(Circle(s, 2.6f), 90f, 30f, 40f, s, 8f);
            }

            AutoTest.Count("koi_thunder");
            yield return 0.4f;
        }

        /// <summary>Second form: she pulls further off shore and rises.</summary>
        protected override IEnumerator SecondForm()
        {
            Shout("koiDragon");
            // Keeps her current bearing from Center but pulls to 16 units out and Sea + 20 high;
            // Center.y is subtracted because the vector is added to Center.
            yield return Glide(Center + (Pos - Center).Flat().normalized * 16f + Vector3.up * (Sea + 20f - Center.y), 12f);
            Send("koi.dragon", Pos, Pos, 2600);
            yield return 2.6f;
        }
    }
}
