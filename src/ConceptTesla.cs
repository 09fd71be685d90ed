/*
 * Animates a tesla tower preview: it glows and crackles while charging, then draws chained
 * lightning when the tower fires. Settle runs once per rig. It copies the emitter points, gathers
 * the emissive materials, measures the coil and can build a hidden jar copy, all kept in the rig's
 * St. Hum runs every step and works out a charge fraction from the time since the last shot; that
 * fraction drives emission, motes, climbing rings, halos, crackle and the jar fill. OnEvent takes
 * each Zap event, records the firing time on hop 0 and runs Hop at once or after a delay that
 * grows with the hop index. Hop draws the bolt with ZapArc and adds strike, splash, fork and blast
 * effects chosen by the slot's TeslaCfg.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo
{
    public sealed class ConceptTesla : ConceptHook
    {
        /// <summary>
        /// Three packed 0xRRGGBB colours: Arc is the bolt colour, Core the bright centres and
        /// motes, Glow the emission and halos.
        /// </summary>
        class Hue { public int Arc, Core, Glow; }
        /// <summary>
        /// Chooses how SparkPair places the two ends of an idle crackle spark.
        /// </summary>
        enum Spark { Corona, Tips, Forks, Disc, Jars, Dish }
        /// <summary>
        /// Chooses the layering in ZapArc; no slot uses Core, which ZapArc only picks for the lead
        /// segment of a Heavy bolt.
        /// </summary>
        enum Style { Plain, Thin, Heavy, Core }

        /// <summary>
        /// What OwnParts reports for slot b1, the only slot whose config sets Jars.
        /// </summary>
        static readonly string[] JarParts = { "Jars" };
        /// <summary>
        /// The jar tints that Hum blends by heat, Jar0 when calm and Jar1 at full snap or drain.
        /// </summary>
        const int Jar0 = 0x8A5CFF, Jar1 = 0xC2A6FF;

        static readonly Hue HueDef = new Hue { Arc = 0xA9DCFF, Core = 0xF2F9FF, Glow = 0x5AB8FF };
        static readonly Hue HueA = new Hue { Arc = 0x63E7FF, Core = 0xE2FDFF, Glow = 0x14B8FF };
        static readonly Hue HueB = new Hue { Arc = 0xA47AFF, Core = 0xF7F0FF, Glow = 0x7442FF };

        /// <summary>
        /// Settings for one upgrade slot; a field left out of a slot's initializer keeps the
        /// default written here.
        /// </summary>
        class TeslaCfg
        {
            public Hue L;
            /// <summary>
            /// Upper bound in seconds on the charge-up ramp; Hum also caps the ramp at 0.8 of the
            /// firing interval, with a floor of 0.05.
            /// </summary>
            public float C;
            /// <summary>
            /// Emission scales: Idle at zero charge, Hold at full charge, Peak during the last
            /// Flash seconds before a shot and at a fresh spike; Copper is the multiplier given to
            /// Copper materials.
            /// </summary>
            public float Idle = 0.04f, Hold = 0.22f, Peak = 1f, Flash = 0.1f, Copper = 0.02f;
            /// <summary>
            /// Motes, Rings and Crackle are rough per-second rates, because Hum compares a random
            /// draw with dt times the rate; Halo is the base halo size.
            /// </summary>
            public float Motes = 26f, Rings = 3f, Crackle = 7f, Halo = 0.22f;
            public bool Heavy, Jars, Blast, Water, Fan;
            public Spark Spark;
            public Style Style;
            /// <summary>
            /// Upper bound on the delay between chain hops; OnEvent shrinks it so the whole chain
            /// starts within 0.2 s.
            /// </summary>
            public float Gap;
            public float Life; // 0 = arc module's own
            public float Fork; // chance of a branch off the middle
        }

        public override PieceType Type => PieceType.Tesla;

        /// <summary>
        /// Returns null for every slot except b1.
        /// </summary>
        public override ICollection<string> OwnParts(string slot)
        {
            return slot == "b1" ? JarParts : null;
        }

        /// <summary>
        /// Setup and Step are set to Settle and Hum, so every slot shares the same behaviour and
        /// differs only in its TeslaCfg.
        /// </summary>
        public ConceptTesla()
        {
            Defaults.Setup = Settle;
            Defaults.Step = Hum;
            Slots["default"] = Slot(new TeslaCfg { L = HueDef, C = 0.75f, Spark = Spark.Corona, Style = Style.Plain, Gap = 0.06f });
            Slots["a"] = Slot(new TeslaCfg { L = HueA, C = 0.5f, Crackle = 9f, Halo = 0.16f, Spark = Spark.Tips, Fan = true, Style = Style.Thin, Gap = 0.045f });
            Slots["a1"] = Slot(new TeslaCfg { L = HueA, C = 0.42f, Motes = 34f, Crackle = 14f, Halo = 0.14f, Spark = Spark.Forks, Fan = true, Style = Style.Thin, Gap = 0.045f, Life = 0.09f, Fork = 0.25f });
            Slots["a2"] = Slot(new TeslaCfg { L = HueA, C = 0.42f, Crackle = 9f, Halo = 0.16f, Water = true, Spark = Spark.Tips, Fan = true, Style = Style.Thin, Gap = 0.045f });
            Slots["b"] = Slot(new TeslaCfg { L = HueB, C = 1f, Hold = 0.26f, Peak = 1.25f, Flash = 0.14f, Motes = 40f, Rings = 4f, Crackle = 10f, Halo = 0.34f, Heavy = true, Spark = Spark.Disc, Style = Style.Heavy, Gap = 0.07f });
            Slots["b1"] = Slot(new TeslaCfg { L = HueB, C = 0.85f, Hold = 0.26f, Peak = 1.25f, Flash = 0.14f, Motes = 30f, Rings = 4f, Crackle = 10f, Halo = 0.3f, Heavy = true, Jars = true, Spark = Spark.Jars, Style = Style.Heavy, Gap = 0.07f });
            Slots["b2"] = Slot(new TeslaCfg { L = HueB, C = 0.7f, Hold = 0.26f, Peak = 1.25f, Flash = 0.14f, Motes = 34f, Rings = 4f, Crackle = 12f, Halo = 0.3f, Heavy = true, Blast = true, Spark = Spark.Dish, Style = Style.Heavy, Gap = 0.09f });
        }

        static ConceptSlot Slot(TeslaCfg c)
        {
            return new ConceptSlot { Cfg = c };
        }

        /// <summary>
        /// Runs once per rig and fills St; Hum and OnEvent do nothing until EmP holds at least one
        /// point.
        /// </summary>
        void Settle(ConceptRig rig)
        {
            TeslaCfg c = Cfg<TeslaCfg>(rig);
            St st = rig.State<St>();
            if (c == null)
            {
                return;
            }
            IReadOnlyList<ConceptMuzzleData> md = rig.MuzzleData;
            // The muzzle data is copied into arrays so Em can index emitters without touching
            // rig.MuzzleData again.
            st.EmPart = new string[md.Count];
            st.EmP = new Vector3[md.Count];
            for (int i = 0; i < md.Count; i++)
            {
                st.EmPart[i] = md[i].Part;
                st.EmP[i] = md[i].P;
            }
            foreach (ConceptPart q in rig.Parts)
            {
                // Parts with no flicker amount are never made to glow.
                if (q.Data.Flicker <= 0f)
                {
                    continue;
                }
                // With Jars set, the Jars part gets no emission; the separate jar copy built below
                // carries that effect.
                if (c.Jars && q.Name == "Jars")
                {
                    continue;
                }
                foreach (string key in q.Materials)
                {
                    // The material key minus "ConceptTesla" picks the multiplier: a key
                    // "ConceptTeslaSlate" becomes "Slate" and gets 2.2, and any name not listed
                    // gets 0 and is skipped.
                    string m = key.Replace("ConceptTesla", "");
                    float k = m == "Copper" ? c.Copper : m == "Crystal" ? 1f : m == "T5Dark" ? 2.4f : m == "Slate" ? 2.2f : 0f;
                    if (k > 0f)
                    {
                        st.Glows.Add(new Glowing { Q = q, Mat = key, K = k, Fl = q.Data.Flicker, Hz = q.Data.FlickerHz });
                    }
                }
            }
            if (rig.Part("Coil") != null)
            {
                // Climb passes these bounds through rig.Root.TransformPoint, so they are used as
                // root-local values. The ring radius is half the wider horizontal extent times
                // 1.12, so a coil 0.5 wide gives 0.28.
                Bounds b = rig.Box("Coil");
                st.Coil = true;
                st.CoilAt = b.center;
                st.CoilY0 = b.min.y;
                st.CoilY1 = b.max.y;
                st.CoilR = Mathf.Max(b.size.x, b.size.z) / 2f * 1.12f;
            }
            if (c.Jars)
            {
                st.JarMat = ConceptFx.Alpha();
                // A copy of the Jars part with the alpha material; when the material can't be
                // made, no copy is tried.
                st.Jar = st.JarMat ? rig.CopyOf("Jars", "ConceptTeslaCrystal", st.JarMat) : null;
                if (st.Jar)
                {
                    st.JarAt = st.Jar.transform.localPosition;
                    MeshFilter filter = st.Jar.GetComponent<MeshFilter>();
                    // The mesh's lowest y, used by Hum to keep the jar bottom fixed while it
                    // scales the height; without a mesh it is 0.
                    st.JarY0 = filter && filter.sharedMesh ? filter.sharedMesh.bounds.min.y : 0f;
                    // Owned destroys the material along with the copy, and the copy starts hidden
                    // until Hum shows it.
                    st.Jar.AddComponent<Owned>().M = st.JarMat;
                    st.Jar.SetActive(false);
                }
                else if (st.JarMat)
                {
                    // The material would otherwise be left with no owner when the copy fails.
                    UnityEngine.Object.Destroy(st.JarMat);
                }
            }
        }

        /// <summary>
        /// Every step: works out the charge state, then drives emission and each random effect from
        /// it.
        /// </summary>
        void Hum(ConceptRig rig, float dt)
        {
            TeslaCfg c = Cfg<TeslaCfg>(rig);
            St st = rig.State<St>();
            if (c == null || st.EmP == null || st.EmP.Length == 0)
            {
                return;
            }
            float t = rig.T, gap = rig.Interval, end = st.Fired + gap;
            // Before the first shot Fired is below zero, so charge is 1. Otherwise charge ramps
            // over the last ramp seconds before the next shot. Example: Fired 10, Interval 2, C
            // 0.75 gives end 12 and a ramp of 0.75; at t 11.625 charge is 1 − 0.375/0.75 = 0.5, it
            // is clamped to 0 before 11.25 and reaches 1 at 12.
            float charge = st.Fired < 0f
                ? 1f
                : Mathf.Clamp01(1f - (end - t) / Mathf.Max(0.05f, Mathf.Min(c.C, 0.8f * gap)));
            bool charging = charge < 1f;
            // Snap rises as a square over the last Flash seconds: with Flash 0.1 and 0.05 s left
            // it is 0.5² = 0.25; once charge reaches 1 it is 0.
            float snap = charging ? Sq(Mathf.Max(0f, 1f - (end - t) / c.Flash)) : 0f;
            // Spike, set to 1 at each discharge, fades to 0 over 0.12 s.
            st.Spike = Mathf.Max(0f, st.Spike - dt / 0.12f);
            // Default slot at charge 0.5 with no snap or spike: 0.04 + 0.18 × 0.5^1.5 ≈ 0.104.
            float hum = Mathf.Max(c.Idle + (c.Hold - c.Idle) * Mathf.Pow(charge, 1.5f) + (c.Peak - c.Hold) * snap, st.Spike * c.Peak);
            foreach (Glowing g in st.Glows)
            {
                // Two sines at Hz and 2.5 × Hz (6.2832 is 2π), with an amplitude of Fl scaled from
                // 40% at zero charge to 100% at full charge.
                float flicker = 1f + g.Fl * (0.4f + 0.6f * charge) * (0.6f * Mathf.Sin(t * g.Hz * 6.2832f) + 0.4f * Mathf.Sin(t * g.Hz * 15.71f + 1.3f));
                g.Q.SetEmission(g.Mat, c.L.Glow, hum * g.K * flicker);
            }
            int n = st.EmP.Length;
            // When fully charged the mote rate drops to 30% of Motes; the random index can equal
            // n, which Em clamps.
            if (rig.Rand() < dt * c.Motes * (charging ? charge : 0.3f))
            {
                Mote(rig, c, st, Em(rig, st, (int)(rig.Rand() * n)));
            }
            // Rings climb the coil only while charging, and only on rigs that have a Coil part.
            if (st.Coil && charging && rig.Rand() < dt * c.Rings * charge)
            {
                Climb(rig, c, st);
            }
            if (rig.Rand() < dt * 30f)
            {
                // About 30 times a second a short halo is drawn on each emitter, or only on
                // emitter 0 with Jars.
                for (int i = 0, count = c.Jars ? 1 : n; i < count; i++)
                {
                    FxOpt go = st.Halo;
                    go.Color = c.L.Glow;
                    go.Size = c.Halo * (0.4f + 0.6f * charge + 0.4f * snap);
                    go.Life = 0.07f;
                    go.Alpha = 0.08f + 0.14f * charge + 0.4f * snap;
                    ConceptFx.Glow(Em(rig, st, i), go);
                }
            }
            // Crackle begins above 0.45 charge and reaches the full Crackle rate at charge 1; it
            // carries on while the tower sits fully charged.
            if (charge > 0.45f && rig.Rand() < dt * c.Crackle * (charge - 0.45f) / 0.55f)
            {
                SparkPair(rig, c, st, out Vector3 a, out Vector3 b);
                Fizz(a, b, 3, 0.022f, 0.35f, 0.07f, c.L.Core, 0.85f);
            }
            if (st.Jar)
            {
                // Drain is set to 1 by Volley and fades over 0.12 s, so the jar shows full at the
                // shot, empties, then refills with charge.
                st.Drain = Mathf.Max(0f, st.Drain - dt / 0.12f);
                // charge^1.2 fills the jar a little behind the charge curve, and the 3% wobble at
                // 31 rad/s makes the level shimmer.
                float level = Mathf.Max(Mathf.Pow(charge, 1.2f), st.Drain) * (0.97f + 0.03f * Mathf.Sin(t * 31f));
                float heat = Mathf.Max(snap, st.Drain);
                bool visible = level > 0.01f;
                if (st.Jar.activeSelf != visible)
                {
                    st.Jar.SetActive(visible);
                }
                if (visible)
                {
                    st.Jar.transform.localScale = new Vector3(1f, level, 1f);
                    // The scaled mesh bottom sits at JarY0 × level, and the added JarY0 × (1 −
                    // level) puts it back at JarY0, so the jar fills upward from a fixed base.
                    st.Jar.transform.localPosition = st.JarAt + new Vector3(0f, st.JarY0 * (1f - level), 0f);
                    ConceptFx.Tint(st.JarMat, Mix(Jar0, Jar1, heat), 0.3f + 0.25f * Mathf.Max(charge, st.Drain) + 0.15f * heat);
                }
            }
        }

        // === the field ===

        static float Sq(float x)
        {
            return x * x;
        }

        /// <summary>
        /// Index is clamped, so asking for emitter 1 or 2 on a rig with fewer points returns the
        /// last one.
        /// </summary>
        static Vector3 Em(ConceptRig rig, St st, int i)
        {
            i = Mathf.Clamp(i, 0, st.EmP.Length - 1);
            return rig.At(st.EmPart[i], st.EmP[i]);
        }

        // === idle ===

        static Vector3 RandDir(ConceptRig rig, float y0, float y1)
        {
            // x and z fall in [-0.5, 0.5) and y in [y0, y1) before normalizing, so a positive y
            // range tilts the direction upward.
            return new Vector3(rig.Rand() - 0.5f, y0 + rig.Rand() * (y1 - y0), rig.Rand() - 0.5f).normalized;
        }

        static void Mote(ConceptRig rig, TeslaCfg c, St st, Vector3 at)
        {
            // Starts 0.3–0.6 away from the emitter; a velocity of -off/dur carried for dur seconds
            // covers that offset back to the emitter.
            Vector3 off = RandDir(rig, -0.25f, 0.55f) * (0.3f + rig.Rand() * 0.3f);
            float dur = 0.22f + rig.Rand() * 0.14f;
            FxOpt op = st.Mote;
            op.Vel = -off / dur;
            op.Color = c.L.Core;
            op.Size = 0.05f;
            op.Grow = 0.02f;
            op.Life = dur;
            op.Alpha = 0.9f;
            ConceptFx.Glow(at + off, op);
        }

        /// <summary>
        /// Shrinks a ring to 82% of the coil radius and moves it from the coil's bottom to its top.
        /// </summary>
        static void Climb(ConceptRig rig, TeslaCfg c, St st)
        {
            Vector3 lo = rig.Root.TransformPoint(new Vector3(st.CoilAt.x, st.CoilY0, st.CoilAt.z));
            Vector3 hi = rig.Root.TransformPoint(new Vector3(st.CoilAt.x, st.CoilY1, st.CoilAt.z));
            FxItem it = ConceptFx.Ring(lo, new FxOpt { Normal = rig.Root.up, R0 = st.CoilR, R1 = st.CoilR * 0.82f, Life = 0.45f, Color = c.L.Arc, Alpha = 0.6f });
            if (it == null)
            {
                return;
            }
            Action<FxItem, float, float> own = it.Tick;
            // The ring's own Tick is kept and run first; the wrapper then sets the height from u.
            it.Tick = (x, u, dt) =>
            {
                own?.Invoke(x, u, dt);
                if (x.Obj)
                {
                    x.Obj.transform.position = Vector3.Lerp(lo, hi, u);
                }
            };
        }

        /// <summary>
        /// One end is on p; the other lies 0.75r to 1.25r away in an upward-leaning direction.
        /// </summary>
        static void Corona(ConceptRig rig, Vector3 p, float r, out Vector3 a, out Vector3 b)
        {
            a = p;
            b = p + RandDir(rig, 0f, 0.9f) * (r * (0.75f + 0.5f * rig.Rand()));
        }

        /// <summary>
        /// Points on a circle just above the part's top, centred under emitter 0, with a radius of
        /// 0.86 × half the wider horizontal extent; b lies dq radians past a.
        /// </summary>
        static void Rim(ConceptRig rig, St st, string part, float q, float dq, out Vector3 a, out Vector3 b)
        {
            Bounds bd = rig.Box(part);
            float r = Mathf.Max(bd.size.x, bd.size.z) / 2f * 0.86f;
            float y = bd.max.y + 0.01f;
            Vector3 ctr = st.EmP[0];
            a = rig.Root.TransformPoint(new Vector3(ctr.x + Mathf.Cos(q) * r, y, ctr.z + Mathf.Sin(q) * r));
            b = rig.Root.TransformPoint(new Vector3(ctr.x + Mathf.Cos(q + dq) * r, y, ctr.z + Mathf.Sin(q + dq) * r));
        }

        // === strike ===

        static void SparkPair(ConceptRig rig, TeslaCfg c, St st, out Vector3 a, out Vector3 b)
        {
            switch (c.Spark)
            {
                case Spark.Tips:
                    // 70% of Tips sparks jump from emitter 0 to emitter 1 or 2; the rest are
                    // coronas on emitter 0.
                    if (rig.Rand() < 0.7f)
                    {
                        a = Em(rig, st, 0);
                        b = Em(rig, st, rig.Rand() < 0.5f ? 1 : 2);
                    }
                    else
                    {
                        Corona(rig, Em(rig, st, 0), 0.2f, out a, out b);
                    }
                    break;
                case Spark.Forks:
                    // Min(2, …) keeps the index inside Pairs even when Rand returns 1.
                    int[] pr = Pairs[Mathf.Min(2, (int)(rig.Rand() * 3f))];
                    a = Em(rig, st, pr[0]);
                    b = Em(rig, st, pr[1]);
                    break;
                case Spark.Disc:
                    // Disc sparks span a short chord of 0.5–1.4 radians.
                    Rim(rig, st, "Disc", rig.Rand() * 6.2832f, 0.5f + rig.Rand() * 0.9f, out a, out b);
                    break;
                case Spark.Jars:
                    // Starts on emitter 0 40% of the time, otherwise on emitter 1 or 2 at 30%
                    // each.
                    Corona(rig, Em(rig, st, rig.Rand() < 0.4f ? 0 : (rig.Rand() < 0.5f ? 1 : 2)), 0.2f, out a, out b);
                    break;
                case Spark.Dish:
                    // Dish sparks cross near a diameter: π ± 0.4 radians.
                    Rim(rig, st, "Dish", rig.Rand() * 6.2832f, 3.1415927f + (rig.Rand() - 0.5f) * 0.8f, out a, out b);
                    break;
                default:
                    Corona(rig, Em(rig, st, 0), 0.26f, out a, out b);
                    break;
            }
        }

        /// <summary>
        /// A short jagged arc in one colour, used for crackle, splashes, forks and blast tendrils.
        /// </summary>
        static void Fizz(Vector3 a, Vector3 b, int segs, float width, float jag, float life, int color, float alpha)
        {
            ConceptFx.Arc(a, b, new FxOpt { Segs = segs, Width = width, Jag = jag, Life = life, Color = color, Alpha = alpha });
        }

        /// <summary>
        /// Lerps each 8-bit channel of two packed RGB colours; with u 0.5, channels 0 and 255 give
        /// 128, and u is clamped to 0..1.
        /// </summary>
        static int Mix(int x, int y, float u)
        {
            int Ch(int s)
            {
                return Mathf.RoundToInt(Mathf.Lerp(x >> s & 255, y >> s & 255, Mathf.Clamp01(u)));
            }
            return Ch(16) << 16 | Ch(8) << 8 | Ch(0);
        }

        // === discharge ===

        public override bool OnEvent(ConceptRig rig, ref FxEvent e)
        {
            // The "arcblast" Blast event is claimed and nothing is drawn.
            if (e.Kind == FxKind.Blast && e.Key == "arcblast")
            {
                return true;
            }
            if (e.Kind != FxKind.Zap)
            {
                return false;
            }
            TeslaCfg c = Cfg<TeslaCfg>(rig);
            St st = rig.State<St>();
            if (c == null || st.EmP == null || st.EmP.Length == 0)
            {
                return false;
            }
            // Who packs the hop index in its low 8 bits and the wet flag in bit 512. Wet has 256
            // entries, one per possible index.
            int k = e.Who & 255;
            bool wet = (e.Who & 512) != 0;
            // wasWet reads the previous hop's flag, so it only holds when hops arrive in order;
            // hop 0 never counts as wasWet.
            bool wasWet = k > 0 && st.Wet[k - 1];
            st.Wet[k] = wet;
            Vector3 from = e.From, to = e.To;
            float delay = c.Jars ? 0.07f : 0f;
            // Spreads the chain across 0.2 s. Example with Jars: Gap 0.07 and Chain 5 give (0.2 −
            // 0.07)/4 = 0.0325, so hop 4 waits 0.07 + 0.13 = 0.2. Default slot, Chain 3: the step
            // is min(0.06, 0.1) = 0.06, so hop 2 waits 0.12.
            float step = Mathf.Min(c.Gap, (0.2f - delay) / Mathf.Max(1, rig.Stats.Chain - 1));
            float wait = Mathf.Min(0.2f, delay + k * step);
            if (k == 0)
            {
                // Restarts the charge ramp in Hum.
                st.Fired = rig.T;
                Volley(rig, c, st, to);
            }
            if (wait <= 0f)
            {
                Hop(rig, c, st, k == 0 ? Em(rig, st, 0) : from, to, k, wet, wasWet);
            }
            else
            {
                // Hop 0 starts from emitter 0 and not from e.From; in the delayed path that
                // position is read only when the hop runs.
                rig.After(wait, () => Hop(rig, c, st, k == 0 ? Em(rig, st, 0) : from, to, k, wet, wasWet));
            }
            return true;
        }

        /// <summary>
        /// Effects at the tower itself, once per shot; Lamp is cleared here so Strike lights only
        /// one water lamp per volley.
        /// </summary>
        static void Volley(ConceptRig rig, TeslaCfg c, St st, Vector3 to)
        {
            st.Lamp = false;
            if (c.Jars)
            {
                // With Jars, the emitters arc into emitter 0 first; the Discharge flash comes
                // later, from Hop 0 after the 0.07 s delay.
                st.Drain = 1f;
                st.Spike = 1f;
                Vector3 hub = Em(rig, st, 0);
                for (int i = 1; i < st.EmP.Length; i++)
                {
                    Vector3 a = Em(rig, st, i);
                    ConceptFx.Arc(a, hub, new FxOpt { Segs = 5, Width = 0.06f, Jag = 0.25f, Life = 0.16f, Color = c.L.Core });
                    ConceptFx.Flash(a, new FxOpt { Color = c.L.Glow, Size = 0.3f, Alpha = 0.8f, Life = 0.1f, Light = 0f });
                }
                return;
            }
            // Fan slots flash every emitter and also send thin lead arcs from emitters 1 and up to
            // the first target.
            Discharge(rig, c, st, c.Fan ? st.EmP.Length : 1);
            if (c.Fan)
            {
                for (int i = 1; i < st.EmP.Length; i++)
                {
                    ZapArc(c, Em(rig, st, i), to, Style.Thin, c.Life, true);
                }
            }
        }

        /// <summary>
        /// Flashes and sparks at the first count emitters and sets Spike so Hum brightens the
        /// emission.
        /// </summary>
        static void Discharge(ConceptRig rig, TeslaCfg c, St st, int count)
        {
            st.Spike = 1f;
            for (int i = 0; i < count; i++)
            {
                Vector3 a = Em(rig, st, i);
                Vector3 cap = a;
                // Only emitter 0's flash leaves Light unset; the others pass 0.
                ConceptFx.Flash(cap, new FxOpt { Color = c.L.Core, Size = c.Heavy ? 0.62f : 0.34f, Alpha = 0.9f, Intensity = c.Heavy ? 2.6f : 1.6f, Distance = c.Heavy ? 5f : 3.5f, Life = c.Heavy ? 0.14f : 0.09f, Light = i != 0 ? 0f : null });
                ConceptFx.Sparks(a, new FxOpt { N = c.Heavy ? 4 : 2, Color = c.L.Core, Speed = 2.6f, Spread = 1f, Life = 0.18f });
            }
        }

        /// <summary>
        /// Draws one hop of the chain; only hop 0 gets the lead segment in ZapArc.
        /// </summary>
        static void Hop(ConceptRig rig, TeslaCfg c, St st, Vector3 from, Vector3 to, int k, bool wet, bool wasWet)
        {
            if (k == 0 && c.Jars)
            {
                Discharge(rig, c, st, 1);
            }
            ZapArc(c, from, to, c.Style, c.Life, k == 0);
            // Water slots sometimes draw an arc along the water surface between two wet targets in
            // a row (60% chance).
            if (c.Water && k > 0 && wet && wasWet && rig.Rand() < 0.6f)
            {
                Fizz(Surface(from, 0.02f), Surface(to, 0.02f), 2, 0.05f, 0.3f, 0.14f, c.L.Glow, 0.7f);
            }
            if (c.Fork > 0f && rig.Rand() < c.Fork)
            {
                // A fork starts 30–70% along the hop and reaches 0.4–0.8 out.
                Vector3 fp = Vector3.Lerp(from, to, 0.3f + rig.Rand() * 0.4f);
                Fizz(fp, fp + RandDir(rig, 0f, 0.5f) * (0.4f + rig.Rand() * 0.4f), 2, 0.026f, 0.4f, 0.1f, c.L.Arc, 0.85f);
            }
            Strike(rig, c, st, to, k, wet);
            if (c.Blast)
            {
                Blast(rig, c, to, k, wet);
            }
        }

        /// <summary>
        /// On water the foot is the surface height; on land it is 0.4 below p.
        /// </summary>
        static Vector3 Foot(Vector3 p, bool wet, float up = 0.02f)
        {
            return wet ? Surface(p, up) : new Vector3(p.x, p.y - 0.4f + up, p.z);
        }

        static Vector3 Surface(Vector3 p, float up)
        {
            return new Vector3(p.x, WaterManager.GetWaterHeight(p) + up, p.z);
        }

        // flat on whatever's under it
        static void Ring(Vector3 at, float r0, float r1, float life, float alpha, int color)
        {
            ConceptFx.Ring(at, new FxOpt { Normal = Vector3.up, R0 = r0, R1 = r1, Life = life, Color = color, Alpha = alpha });
        }

        /// <summary>
        /// Impact at one target: a flash and sparks, then rings, splashes and lights picked by
        /// Heavy, Blast, Water and wet.
        /// </summary>
        static void Strike(ConceptRig rig, TeslaCfg c, St st, Vector3 p, int k, bool wet)
        {
            Vector3 glow = p;
            // A light is left on only for the first hop of a Heavy slot.
            ConceptFx.Flash(glow, new FxOpt { Color = c.L.Core, Size = c.Heavy ? 0.5f : 0.3f, Alpha = 0.65f, Life = 0.08f, Light = c.Heavy && k == 0 ? null : 0f, Intensity = 1.8f, Distance = 4f });
            ConceptFx.Sparks(p, new FxOpt { N = c.Heavy ? 5 : 2, Color = c.L.Arc, Speed = 3.2f, Dir = Vector3.up, Spread = 1f, Life = 0.22f });
            Vector3 foot = Foot(p, wet, 0.01f);
            if (c.Heavy && !c.Blast)
            {
                Ring(foot, 0.2f, 1.1f, 0.32f, 0.6f, c.L.Arc);
            }
            // Targets that aren't wet stop here.
            if (!wet)
            {
                return;
            }
            if (!c.Water)
            {
                // A wet hit from a non-Water slot gets a pale splash ring; Water slots get their
                // own ring below.
                Ring(foot, 0.15f, 0.95f, 0.35f, 0.75f, 0xD6F6FF);
            }
            ConceptFx.Burst(foot, new FxOpt { N = 5, Color = 0xE6FBFF, Speed = 1.5f, Up = 2.4f, Grav = 8f, Size = 0.04f, Life = 0.45f, Drag = 0.5f });
            if (!c.Water)
            {
                return;
            }
            ConceptFx.Decal(foot, new FxOpt { Color = c.L.Glow, Additive = true, Size = 1.2f, Grow = 4.8f, Alpha = 0.8f, Life = 0.5f, FadeIn = 0f, FadeOut = 0.5f });
            rig.After(0.06f, () => Ring(foot, 0.15f, 2.2f, 0.45f, 0.55f, c.L.Arc));
            // Only the first wet hit of each volley adds a light.
            if (!st.Lamp)
            {
                st.Lamp = true;
                ConceptFx.Light(foot + Vector3.up * 0.37f, new FxOpt { Color = c.L.Glow, Intensity = 1.6f, Distance = 4f, Life = 0.3f });
            }
        }

        static void Blast(ConceptRig rig, TeslaCfg c, Vector3 p, int k, bool wet)
        {
            // The radius is the Splash stat when it is positive, else 3.
            float r = rig.Stats.Splash > 0f ? rig.Stats.Splash : 3f;
            Vector3 ar = p - Vector3.up * 0.4f;
            int n = 0;
            // Up to 3 tendrils go to nearby transforms at least 0.5 from the point 0.4 below p.
            foreach (Transform t in rig.Near(ar, r))
            {
                if (n >= 3)
                {
                    break;
                }
                if ((t.position - ar).sqrMagnitude >= 0.25f)
                {
                    Fizz(p, t.position + Vector3.up * 0.4f, 2, 0.07f, 0.3f, 0.12f, c.L.Arc, 0.9f);
                    n++;
                }
            }
            // Random tendrils bring the total to 4: with 1 real target, 3 random ones are added,
            // each kept at least 0.12 above that lower point.
            for (int i = n; i < 4; i++)
            {
                Vector3 b = p + RandDir(rig, 0f, 0.7f) * (r * (0.4f + 0.5f * rig.Rand()));
                b.y = Mathf.Max(ar.y + 0.12f, b.y);
                Fizz(p, b, 2, 0.06f, 0.35f, 0.1f, c.L.Arc, 0.85f);
            }
            Ring(Foot(p, wet, 0.01f), 0.3f, r, 0.3f, 0.3f, c.L.Arc);
            Vector3 glow = p;
            ConceptFx.Flash(glow, new FxOpt { Color = c.L.Arc, Size = 1.1f, Grow = 1.9f, Alpha = 0.4f, Life = 0.16f, Light = k != 0 ? 0f : null, Intensity = 2.2f, Distance = 5f });
            ConceptFx.Sparks(p, new FxOpt { N = 5, Color = c.L.Core, Speed = 5f, Spread = 1f, Life = 0.25f });
        }

        // === arcs ===

        static readonly int[][] Pairs = { new[] { 0, 1 }, new[] { 2, 3 }, new[] { 0, 2 } };

        /// <summary>
        /// Segment count asked for (0 lets SegCount choose) and the arc length.
        /// </summary>
        struct ArcSpan { public int segs; public float len; }

        static readonly FxOpt AlongArc = new FxOpt();

        /// <summary>
        /// Draws a bolt from a to b in the given style, then a row of glows along it.
        /// </summary>
        static void ZapArc(TeslaCfg c, Vector3 a, Vector3 b, Style style, float life, bool lead, int segs = 0)
        {
            ArcSpan y;
            y.segs = segs;
            y.len = Vector3.Distance(a, b);
            // For a long lead bolt, a jittered segment about 1.1 units toward b is drawn first
            // with a fixed 2 or 3 segments (Core for Heavy), and the main bolt then starts from
            // its end.
            if (lead && y.len > 2.5f)
            {
                // the chain finger leaves the tip first and the rest follow
                Vector3 lead0 = Vector3.Lerp(a, b, 1.1f / y.len) + new Vector3(UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f) * 0.25f;
                ZapArc(c, a, lead0, style == Style.Heavy ? Style.Core : style, life, false, style == Style.Thin ? 2 : 3);
                a = lead0;
                y.len = Vector3.Distance(a, b);
            }
            bool heavy = style == Style.Heavy, thin = style == Style.Thin;
            if (style == Style.Core)
            {
                ConceptFx.Arc(a, b, new FxOpt { Segs = y.segs, Width = 0.1f, Jag = 0.5f, Life = life > 0f ? life : 0.2f, Color = c.L.Core });
            }
            else if (heavy)
            {
                // Example: length 3 gives round(3/0.75) = 4; length 6 gives 8, clamped to 6. Heavy
                // draws a wide translucent arc under a narrow core.
                int ss = SegCount(0.75f, 4, 6, ref y);
                // When segments were fixed by the caller, the jag is larger.
                float jag = y.segs > 0 ? 0.5f : 0.28f;
                float life0 = life > 0f ? life : 0.2f;
                ConceptFx.Arc(a, b, new FxOpt { Segs = ss, Width = 0.3f, Jag = jag, Life = life0, Color = c.L.Arc, Alpha = 0.6f });
                ConceptFx.Arc(a, b, new FxOpt { Segs = ss, Width = 0.1f, Jag = jag, Life = life0, Color = c.L.Core });
            }
            else
            {
                ConceptFx.Arc(a, b, new FxOpt { Segs = SegCount(thin ? 0.8f : 0.55f, 3, thin ? 5 : 9, ref y), Width = thin ? 0.08f : 0.12f, Jag = y.segs > 0 ? 0.55f : (thin ? 0.34f : 0.3f), Life = life > 0f ? life : (thin ? 0.12f : 0.15f), Color = c.L.Arc });
            }
            float per = heavy ? 0.4f : thin ? 0.16f : 0.22f;
            // Example for Thin, length 2: spacing 0.096 gives n = 21 and a size of max(0.16,
            // 0.057) = 0.16; glows sit at i/n for i from 1, so the last one lands on b and none on
            // a.
            int n = Mathf.Clamp(Mathf.RoundToInt(y.len / (per * 0.6f)), 1, 24);
            FxOpt op = AlongArc;
            op.Color = c.L.Arc;
            op.Size = Mathf.Max(per, y.len / n * 0.6f);
            op.Life = heavy ? 0.14f : 0.09f;
            op.Alpha = heavy ? 0.16f : 0.2f;
            for (int i = 1; i <= n; i++)
            {
                ConceptFx.Glow(Vector3.Lerp(a, b, (float)i / n), op);
            }
        }

        /// <summary>
        /// A segment count set by the caller wins; otherwise it is length divided by per, rounded
        /// and clamped to lo..hi.
        /// </summary>
        static int SegCount(float per, int lo, int hi, ref ArcSpan a)
        {
            return a.segs > 0 ? a.segs : Mathf.Clamp(Mathf.RoundToInt(a.len / per), lo, hi);
        }

        /// <summary>
        /// One emissive material on a part, with its multiplier and the part's flicker amount and
        /// rate.
        /// </summary>
        struct Glowing
        {
            public ConceptPart Q;
            public string Mat;
            public float K, Fl, Hz;
        }

        /// <summary>
        /// Per-rig state shared by Settle, Hum, OnEvent and the delayed hops.
        /// </summary>
        sealed class St
        {
            public string[] EmPart;
            public Vector3[] EmP;
            public bool Coil;
            public Vector3 CoilAt;
            public float CoilY0, CoilY1, CoilR;
            public readonly List<Glowing> Glows = new List<Glowing>();
            public float Spike, Drain;
            public bool Lamp;
            /// <summary>
            /// A negative value means no shot yet, which Hum reads as full charge.
            /// </summary>
            public float Fired = -9f;
            public readonly bool[] Wet = new bool[256];
            public GameObject Jar;
            public Material JarMat;
            public Vector3 JarAt;
            public float JarY0;
            public readonly FxOpt Mote = new FxOpt();
            public readonly FxOpt Halo = new FxOpt();
        }

        /// <summary>
        /// Ties the jar material's lifetime to the jar copy by destroying it in OnDestroy.
        /// </summary>
        sealed class Owned : MonoBehaviour
        {
            public Material M;
            void OnDestroy()
            {
                if (M)
                {
                    Destroy(M);
                }
            }
        }
    }
}
