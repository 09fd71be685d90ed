/*
 * Draws a flamethrower's visuals on a ConceptRig, all keyed off the rig clock rig.T. On setup it
 * collects glow, nozzle, vent and bed parts, splits the fan into one angular sector per muzzle and
 * builds the sheet and core meshes. Each shot sprays glowing points, soot and a muzzle card per
 * sector, optionally a lance beam, and vent smoke. Each step fades the meshes, drives part glow
 * and heat, and releases the aim. Burn events register targets, which then get periodic flame
 * licks, ash and melt sparks. All per-rig state lives in one Burner object, which the handlers
 * share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo
{
    // Flame: an additive fan sheet with streaked texture, a bright core rod and sprays of glowing points,
    // soot and licks on burning targets. Flicker and texture flow are driven by the rig clock, so the
    // look stays the same when slowed or scrubbed.
    public sealed class ConceptFlame : ConceptHook
    {
        /// <summary>
        /// One look preset. Colours are packed 0xRRGGBB ints blended by Mix. N is the point budget
        /// for a whole fan, Core the chance a front-sector point joins the jet, Jet and Vert are
        /// scatter half-angles in degrees, Sheet and JetK are mesh brightness, and Smoke is the
        /// expected soot puffs per sector per shot. Lance of 0 turns the beam off.
        /// </summary>
        sealed class Spray
        {
            public int White = 0xFFF2C8, Hot = 0xFFDF90, Flame = 0xFF8A2A, Deep = 0xC8401C, Soot = 0x4A423C;
            public float N = 30f, Core = .15f, Jet = 5, Vert = 8, Life = .55f, Size = 1.6f, Alpha = .5f, Sheet = .55f,
                JetK = .45f, WhiteTo = .15f, Rise = .9f, Smoke = .7f, SootAlpha = .3f, Card = .5f, CardLen = 2.6f,
                Light = 1.6f, GlowUp = .6f, Motes = 30f, CoreSize = .4f, Lance;
            public bool Melt;
            /// <summary>
            /// Every field is a value type, so the memberwise copy is fully independent and the
            /// lambda's edits never reach the shared default.
            /// </summary>
            public Spray With(Action<Spray> f) { var s2 = (Spray)MemberwiseClone(); f(s2); return s2; }
        }

        const float K = 3.5f;              // the smoothstep-in term of the particle envelope
        /// <summary>
        /// PointShare is the fraction of N emitted per shot. LickShare (.4) is reused as a plain
        /// 0.4 in several places: life and size spread, lick budget, skin height and the vent's
        /// idle gap. LickTick is the lick period in seconds.
        /// </summary>
        const float PointShare = .5f, LickShare = .4f, LickTick = .1f;
        /// <summary>
        /// Caps how many targets can be tracked as burning at once; further targets get only the
        /// impact burst.
        /// </summary>
        const int MaxBurning = 16;
        const int Ash = 0x2E2926, Ember = 0xFFB050;
        public override PieceType Type => PieceType.Flame;

        public ConceptFlame()
        {
            // The rig calls these hooks: setup once, fire per shot and step per frame.
            Defaults.Setup = OnSetup; Defaults.Fire = OnFire; Defaults.Step = OnStep;
            var d = new Spray(); Defaults.Cfg = d;
            Slots["default"] = new ConceptSlot { Cfg = d };
            // Slots are built from the default with With, so each only lists the fields it
            // changes.
            Slots["a"] = new ConceptSlot { Cfg = d.With(s =>
            {
                s.White = 0xFFF0B0; s.Hot = 0xFFD27A; s.Flame = 0xFF5A1E; s.Deep = 0xB8220E;
                s.N = 34; s.Core = .35f; s.Jet = 4; s.Sheet = .35f; s.JetK = .8f; s.Vert = 10;
                s.Life = .6f; s.Light = 1.8f; s.Motes = 36; })};
            // The pushed shot smothers: dense, wide, the whole smoke load.
            Slots["a1"] = new ConceptSlot { Cfg = d.With(s =>
            {
                s.White = 0xFFF4D0; s.Hot = 0xFFC070; s.Flame = 0xFF3A12; s.Deep = 0x9A140A;
                s.N = 40; s.Core = .3f; s.Jet = 5; s.Sheet = .4f; s.JetK = .8f; s.Vert = 10;
                s.Life = .65f; s.Size = 1.9f; s.Smoke = 1.5f; s.Soot = 0x3A3430; s.SootAlpha = .45f;
                s.Light = 2; s.Motes = 40; })};
            // The weak shot: most of the jet IS the white heart, going clean. Still melts.
            Slots["a2"] = new ConceptSlot { Cfg = d.With(s =>
            {
                s.White = 0xFFFFFF; s.Hot = 0xFFF2D0; s.Flame = 0xFFB050; s.Deep = 0xE0601C;
                s.N = 32; s.Core = .6f; s.Jet = 1.8f; s.Sheet = .2f; s.JetK = 1; s.WhiteTo = .4f;
                s.CoreSize = .3f; s.Vert = 7; s.Life = .5f; s.Size = 1.4f; s.Alpha = .3f; s.Smoke = .3f;
                s.Light = 2.2f; s.Lance = .06f; s.Melt = true; })};
            // The b slots set Core and JetK to 0, so they spray no jet points and Shape never
            // builds a core rod for them.
            Slots["b"] = new ConceptSlot { Cfg = d.With(s =>
            {
                s.Hot = 0xFFD890; s.Flame = 0xFF8A24; s.Deep = 0xD0501A;
                s.N = 36; s.Core = 0; s.Sheet = .5f; s.JetK = 0; s.Vert = 2; s.Life = .65f;
                s.Size = 1.9f; s.Alpha = .42f; s.Rise = .35f; })};
            Slots["b1"] = new ConceptSlot { Cfg = d.With(s =>
            {
                s.Hot = 0xFFE2A0; s.Flame = 0xFFA632; s.Deep = 0xD86A1C;
                s.N = 48; s.Core = 0; s.Sheet = .5f; s.JetK = 0; s.Vert = 2; s.Life = .7f;
                s.Size = 2.2f; s.Alpha = .4f; s.Rise = .35f; s.Card = .42f; })};
            Slots["b2"] = new ConceptSlot { Cfg = d.With(s =>
            {
                s.Hot = 0xE8F6FF; s.Flame = 0x5AB4FF; s.Deep = 0x2A62D8;
                s.N = 40; s.Core = 0; s.Sheet = .5f; s.JetK = 0; s.Vert = 2.5f; s.Life = .65f;
                s.Size = 1.9f; s.Alpha = .42f; s.Rise = .35f; s.Smoke = 0; s.Light = 1.8f; })};
        }

        /// <summary>
        /// Only Burn events keyed "burn" return true. Flame events aim the rig and flag Aiming, so
        /// OnStep can later release the aim, but they still return false.
        /// </summary>
        public override bool OnEvent(ConceptRig rig, ref FxEvent e)
        {
            if (e.Kind == FxKind.Burn) { if (e.Key != "burn") return false; OnBurn(rig, e); return true; }
            if (e.Kind == FxKind.Flame) { rig.AimAt(e.To); rig.State<Burner>().Aiming = true; }
            return false;
        }

        void OnSetup(ConceptRig rig)
        {
            var st = rig.State<Burner>();
            var glows = new List<ConceptPart>(); var nozzles = new List<ConceptPart>();
            foreach (var pt in rig.Parts)
            {
                if (pt.Name == "Glow" || pt.Name == "Core") glows.Add(pt);
                if (pt.Muzzled) nozzles.Add(pt);
                // If several parts carry a vent or bed point, the last one in rig.Parts wins.
                if (pt.Data.Point("vent") is Vector3 vent) { st.Vent = pt.Name; st.VentAt = vent; }
                if (pt.Data.Point("bed") != null) st.Bed = pt.Name;
            }
            st.Glows = glows.ToArray(); st.Nozzles = nozzles.ToArray();
            // Builds the meshes for full range first; OnFire rebuilds them when a shot's real
            // reach differs.
            Shape(rig, st, Cfg<Spray>(rig), rig.Stats.Range);
        }

        void OnFire(ConceptRig rig, Shot sh)
        {
            var st = rig.State<Burner>(); var s = Cfg<Spray>(rig);
            Vector3 dir = (Vector3)sh.Event.To - (Vector3)sh.Event.From; dir.y = 0;
            // The reach is the shot's horizontal length, falling back to the stat range when From
            // and To nearly coincide (under 1 unit apart).
            float R = dir.magnitude > 1 ? dir.magnitude : rig.Stats.Range;
            // Meshes are rebuilt only when the reach moves by more than 0.3 or the cone by more
            // than 0.1, so small jitter between shots reuses them. For example, 7.9 against a
            // built 8 keeps them.
            if (Mathf.Abs(R - st.BuiltR) > .3f || Mathf.Abs(rig.Stats.Cone - st.BuiltCone) > .1f) Shape(rig, st, s, R);
            var muz = rig.Muzzles(); var total = 0f;
            // The summed sector width lets each sector's point count scale with its share of the
            // fan.
            foreach (var se in st.Secs) total += se.Hi - se.Lo;
            for (int i = 0; i < st.Secs.Length; i++)
                if (st.Secs[i].I < muz.Length) Sprays(rig, s, st.Secs[i], muz[st.Secs[i].I], R, total, i == st.Front);
            if (s.Lance > 0 && st.Front >= 0 && st.Secs[st.Front].I < muz.Length) Lance(rig, s, muz[st.Secs[st.Front].I].From, R);
            if (st.Vent != null) Stack(rig, st, sh);
            // Prev is stored after Stack, so Stack always compares against the previous shot's
            // time.
            st.Prev = rig.T;
        }

        static void Sprays(ConceptRig rig, Spray s, Sector x, ConceptMuzzle m, float R, float width, bool front)
        {
            // Elevation in degrees that brings the centre line down to 0.06 above the root at
            // distance R. For example, a muzzle 1.06 up with R=10 gives atan2(-1,10), about -5.7°.
            var from = m.From; float aim = Mathf.Atan2(0.06f - rig.Root.InverseTransformPoint(from).y, R) * Mathf.Rad2Deg;
            bool hot = front && s.Core > 0;
            // Points are split by sector width. N=30 over a single sector gives 15. Two equal
            // sectors give 7.5 each, which rounds to 8.
            int n = Mathf.RoundToInt(s.N * PointShare * (x.Hi - x.Lo) / width);
            for (int k = 0; k < n; k++)
            {
                bool core = hot && rig.Rand() < s.Core;
                // u is the fraction of R a point should reach: 0.35–0.85 for jet points and
                // 0.25–1.1 for fan points.
                float rk = rig.Rand(); float u = core ? .35f + .5f * rk : .25f + .85f * rk;
                float az = core ? (rig.Rand() * 2 - 1) * s.Jet : x.Lo + (x.Hi - x.Lo) * rig.Rand();
                float el = aim + (rig.Rand() * 2 - 1) * (core ? s.Jet * .6f : s.Vert);
                var dir = rig.Dir(rig.Yaw + az, el);
                float life = s.Life * (.6f + LickShare * u) * (.85f + .3f * rig.Rand());
                // d is the spawn offset along the ray, a random 2–22% of the target distance u·R.
                float d = (.02f + .2f * rig.Rand()) * u * R;
                // Solves (u·R − d) = speed·cos(el)·(1 − e^(−K·life))/K for speed, so the
                // horizontal travel under K-rate decay ends at u·R. Example: u=1, R=10, d=1,
                // life=.5 gives 9·3.5/0.826 ≈ 38.1, divided by cos(el).
                float speed = (u * R - d) * K / ((1 - Mathf.Exp(-K * life)) * Mathf.Cos(el * Mathf.Deg2Rad));
                float s2 = core ? s.CoreSize : 1;
                // Fan points get a negative Grav scaled by Rise and by u, while jet points get
                // none.
                PointO.Vel = dir * speed; PointO.Life = life; PointO.Grav = core ? 0 : -s.Rise * u;
                PointO.Alpha = core ? .9f : s.Alpha;
                // Fan colour runs Hot to Flame over u 0–0.7, then Flame to Deep over 0.7–1.1. The
                // farthest points therefore reach Deep exactly.
                PointO.Color = core ? Mix(s.White, s.Hot, rk) : u < .7f ? Mix(s.Hot, s.Flame, u / .7f) : Mix(s.Flame, s.Deep, (u - .7f) / .4f);
                PointO.Size = s2 * (.22f * (.8f + LickShare * rig.Rand()) + .5f * s.Size * d / R);
                PointO.Grow = s2 * s.Size * (.35f + .65f * u) * (.75f + .5f * rig.Rand());
                ConceptFx.Glow(from + dir * d, PointO);
            }
            // Each pass emits with chance q, then q drops by 1, and a failed roll stops the loop.
            // Smoke=.7 gives one puff 70% of the time. Smoke=1.5 gives one puff always and a
            // second half the time. Smoke=0 gives none.
            for (float q = s.Smoke; q > 0; q--)
            {
                if (rig.Rand() > q) break;
                var dir = rig.Dir(rig.Yaw + x.Lo + (x.Hi - x.Lo) * rig.Rand(), 0);
                // Soot is placed 45–95% out along the sector, then forced to 0.5–0.9 above the
                // root regardless of the muzzle height.
                var p = from + dir * ((.45f + .5f * rig.Rand()) * R); p.y = rig.Root.position.y + .5f + .4f * rig.Rand();
                SootO.Color = s.Soot; SootO.Alpha = s.SootAlpha; SootO.Dir = dir + Vector3.up * .3f;
                ConceptFx.Smoke(p, SootO);
            }
            CardO.Size = s.Card; CardO.Len = s.CardLen; CardO.Color = s.Hot;
            // Only the front sector's card carries light. Its life of 1.2 intervals overlaps the
            // next shot, so sustained fire shows a steady card.
            CardO.Light = front ? s.Light : 0; CardO.Life = rig.Interval * 1.2f;
            ConceptFx.MuzzleFlash(from, m.Dir, CardO);
        }

        static void Lance(ConceptRig rig, Spray s, Vector3 from, float R)
        {
            float aim = Mathf.Atan2(0.06f - rig.Root.InverseTransformPoint(from).y, R);
            // The ray length is divided by cos(aim), so the beam covers 0.9·R horizontally while
            // dropping toward the same 0.06 aim height as the points.
            var to = from + rig.Dir(rig.Yaw, aim * Mathf.Rad2Deg) * (.9f * R / Mathf.Cos(aim));
            float life = rig.Interval * 1.3f;
            LanceO.Color = s.White; LanceO.Width = s.Lance; LanceO.Life = life; LanceO.Alpha = .75f; LanceO.Spread = 1.5f;
            // Two beams share one path: a narrow bright White one, then a Hot one three times
            // wider at lower alpha.
            ConceptFx.Beam(from, to, LanceO);
            LanceO.Color = s.Hot; LanceO.Width = s.Lance * 3; LanceO.Alpha = .35f; LanceO.Spread = 1;
            ConceptFx.Beam(from, to, LanceO);
        }

        static void Stack(ConceptRig rig, Burner st, Shot sh)
        {
            var p = rig.At(st.Vent, st.VentAt);
            // A gap of more than 0.4 since the previous shot counts as a fresh burst and gets the
            // big puff. Prev starts at -9 so the very first shot does too.
            if (rig.T - st.Prev > LickShare)
            {
                ConceptFx.Smoke(p, new FxOpt { N = 5, Color = 0x6E665F, Size = .2f, Grow = .95f, Alpha = .7f,
                    Life = 1.8f, Speed = 1.3f, Dir = Vector3.up, Spread = LickShare, Rise = .5f });
                ConceptFx.Sparks(p, new FxOpt { N = 6, Color = Ember, Speed = 3.2f, Dir = Vector3.up, Spread = .5f, Life = .6f, Grav = 4 });
                ConceptFx.Flash(p, new FxOpt { Color = 0xFF7A2A, Size = LickShare, Light = 0, Life = .15f });
            }
            else if (sh.I % 3 == 0)
            {
                ConceptFx.Smoke(p, new FxOpt { N = 2, Color = 0x7A726A, Size = .16f, Grow = .75f, Alpha = .6f,
                    Life = 1.6f, Speed = .9f, Dir = Vector3.up, Spread = .3f, Rise = .5f });
                ConceptFx.Glow(p, new FxOpt { Color = 0xFF7A2A, Size = .16f, Grow = .05f, Life = .18f, Alpha = .8f });
                if (sh.I % 6 == 0) ConceptFx.Sparks(p, new FxOpt { N = 2, Color = Ember, Speed = 2.6f, Dir = Vector3.up, Spread = .4f, Life = .5f, Grav = 4 });
            }
        }

        void OnStep(ConceptRig rig, float dt)
        {
            var st = rig.State<Burner>(); var s = Cfg<Spray>(rig); float now = rig.T;
            // The rig counts as firing until 1.6 intervals after the last shot, so normal gaps
            // between shots don't drop the flame.
            bool firing = now - rig.LastFire(0) < rig.Interval * 1.6f;
            // On rises over 0.2 s and falls over 0.7 s. Heat rises over 5 s and falls over 4 s,
            // both clamped to 0..1.
            st.On = Mathf.Clamp01(st.On + (firing ? dt / .2f : -dt / .7f));
            st.Heat = Mathf.Clamp01(st.Heat + (firing ? dt / 5 : -dt / 4));
            foreach (var pt in st.Glows) pt.Glow = 1 + s.GlowUp * st.On;
            // Nozzle heat is quadratic, so it stays faint until late. At Heat .5 it is 0.075, and
            // the maximum is 0.3.
            foreach (var pt in st.Nozzles) pt.Heat = .3f * st.Heat * st.Heat;
            bool alive = st.On > .005f;
            // The product of two sines keeps the flicker within 0.72–1.0 of full strength.
            float flicker = .86f + .14f * Mathf.Sin(now * 41) * Mathf.Sin(now * 17.3f);
            // The texture scrolls 2.4 times a second along V. The offset stays in (-1, 0], which
            // is seamless because the streak textures repeat in V.
            float flow = -Mathf.Repeat(now * 2.4f, 1);
            Show(st.Sheet, st.SheetMat, alive, s.Sheet * st.On * flicker, flow);
            // The core is turned to the camera only while it is shown.
            if (Show(st.Core, st.CoreMat, alive, s.JetK * st.On * flicker, flow)) FaceCamera(rig, st);
            // The aim is released only a few intervals after the last shot, so the hand doesn't drop
            // between shots.
            if (st.Aiming && now - rig.LastFire(0) > Mathf.Max(.6f, 3 * rig.Interval))
            { rig.AimAt(null); st.Aiming = false; }
            // Chance per step of (2 + 8·On)·dt gives about 2 bed embers a second idle and 10 at
            // full flame.
            if (st.Bed != null && rig.Rand() < (2 + 8 * st.On) * dt) Embers(rig, st.Bed);
            // Idle vent wisps run only while not firing, at about 1.2 a second.
            if (st.Vent != null && !firing && rig.Rand() < dt * 1.2f) ConceptFx.Smoke(rig.At(st.Vent, st.VentAt), WispO);
            // NextLick gates licks to one pass per LickTick, whatever the frame rate.
            if (st.Burns.Count > 0 && now >= st.NextLick) Licks(rig, st, s);
        }

        static void Embers(ConceptRig rig, string bed)
        {
            var b = rig.Box(bed);
            // Picks a point on the top face of the bed's box, kept 20% in from the x edges and 15%
            // from the z edges.
            var p = rig.At(bed, new Vector3(b.min.x + (.2f + .6f * rig.Rand()) * b.size.x, b.max.y,
                b.min.z + (.15f + .7f * rig.Rand()) * b.size.z));
            EmberO.Vel = Vector3.up * (LickShare + .5f * rig.Rand()); EmberO.Color = rig.Rand() < .5f ? Ember : 0xFF7A2A;
            ConceptFx.Glow(p, EmberO);
        }

        void OnBurn(ConceptRig rig, FxEvent e)
        {
            var st = rig.State<Burner>(); var s = Cfg<Spray>(rig);
            // The impact burst always plays. Only a transform found within 1.2 of the hit point
            // becomes a burning target.
            var f = rig.Nearest(e.To, 1.2f);
            ConceptFx.Burst(Skin(rig, f ? f.position : e.To, 0), new FxOpt
            { N = 4, Color = s.Flame, Speed = .7f, Up = 1.3f, Size = .24f, Grow = .08f, Life = .35f, Drag = 2 });
            if (!f) return;
            Lit t = null;
            foreach (var l in st.Burns) if (l.F == f) { t = l; break; }
            // Repeat hits on the same target refresh its entry rather than adding one. New targets
            // past MaxBurning are ignored.
            if (t == null) { if (st.Burns.Count >= MaxBurning) return; st.Burns.Add(t = new Lit { F = f }); }
            // Each hit keeps the target burning for 1.3 s past the latest hit.
            t.Until = rig.T + 1.3f;
            // Plate comes from bit 256 of Who and only enables melt sparks in Licks.
            t.Plate = (e.Who & 256) != 0;
        }

        static void Licks(ConceptRig rig, Burner st, Spray s)
        {
            // Schedules the next pass before doing this one.
            st.NextLick = rig.T + LickTick;
            // Licks per target per tick. The default Motes of 30 gives 1.2: one lick plus a second
            // with 20% odds through the fractional roll below.
            float want = s.Motes * LickShare * LickTick;
            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (int i = st.Burns.Count - 1; i >= 0; i--)
            {
                var l = st.Burns[i];
                // Entries are dropped once the target is destroyed, inactive or past Until.
                if (!l.F || !l.F.gameObject.activeInHierarchy || rig.T > l.Until) { st.Burns.RemoveAt(i); continue; }
                Vector3 P = l.F.position;
                for (int n = (int)want + (rig.Rand() < want % 1 ? 1 : 0); n > 0; n--)
                {
                    var p = Skin(rig, P, (rig.Rand() - .5f) * .36f) + Vector3.up * (rig.Rand() * .2f - .04f);
                    LickO.Vel = Vector3.up * (1 + .7f * rig.Rand());
                    LickO.Color = rig.Rand() < .45f ? s.Hot : s.Flame;
                    LickO.Size = .14f + .14f * rig.Rand();
                    ConceptFx.Glow(p, LickO);
                }
                if (rig.Rand() < .25f) ConceptFx.Smoke(Skin(rig, P, 0), AshO);
                if (s.Melt && l.Plate && rig.Rand() < .5f) ConceptFx.Sparks(Skin(rig, P, (rig.Rand() - .5f) * LickShare), MeltO);
            }
        }

        static Vector3 Skin(ConceptRig rig, Vector3 at, float across)
        {
            // Horizontal direction from the target toward the rig. When the target sits right
            // under the root this is near zero, so forward is used instead.
            var out_ = rig.Root.position - at; out_.y = 0;
            out_ = out_.sqrMagnitude > 1e-4f ? out_.normalized : Vector3.forward;
            // Returns a spot 0.4 above the target and 0.22 toward the rig, shifted sideways by
            // across. Effects therefore show on the side facing the flamethrower.
            return at + Vector3.up * LickShare + out_ * .22f + Vector3.Cross(Vector3.up, out_) * across;
        }

        // ---- Meshes. -----------------------------------------------------------------

        static void Shape(ConceptRig rig, Burner st, Spray s, float R)
        {
            // Records what the meshes were built for, which OnFire compares against.
            st.BuiltR = R; st.BuiltCone = rig.Stats.Cone;
            st.Secs = Sectors(rig); st.Front = -1;
            for (int i = 0; i < st.Secs.Length; i++)
                if (st.Front < 0 || Mathf.Abs(st.Secs[i].A) < Mathf.Abs(st.Secs[st.Front].A)) st.Front = i;
            // With no sectors or a reach under 1, the meshes are emptied but kept for later
            // rebuilds.
            if (st.Front < 0 || R < 1)
            {
                if (st.SheetMesh) st.SheetMesh.Clear();
                if (st.CoreMesh) st.CoreMesh.Clear();
                return;
            }
            if (!st.Sheet)
            {
                var m = ConceptFx.Additive(Streaks);
                // The sheet object is created once, lazily, and only if an additive material could
                // be made. Later calls just refill its mesh.
                if (m) st.Sheet = Prop(rig, "FlameSheet", st.SheetMesh = new Mesh { name = "ConceptFlameSheet" }, st.SheetMat = m);
            }
            if (st.Sheet) Fan(st.SheetMesh, st.Secs, s, R);
            // Presets with JetK 0 never create the core rod.
            if (s.JetK <= 0) return;
            if (!st.Core)
            {
                var m = ConceptFx.Additive(CoreTex);
                if (m) st.Core = Prop(rig, "FlameCore", st.CoreMesh = new Mesh { name = "ConceptFlameCore" }, st.CoreMat = m);
            }
            if (!st.Core) return;
            Rod(st.CoreMesh, s, R);
            var p = st.Secs[st.Front].P; float tilt = Mathf.Atan2(p.y - .06f, R);
            st.Core.transform.localPosition = p;
            // The core axis runs forward and tilts down by tilt. For example, p.y=1.06 and R=10
            // give about 5.7°, which lands the rod's far end at height 0.06.
            st.Axis = new Vector3(0, -Mathf.Sin(tilt), Mathf.Cos(tilt));
        }

        // Muzzle azimuths → sectors split at their midpoints; the end sectors reach out to the cone.
        static Sector[] Sectors(ConceptRig rig)
        {
            var data = rig.MuzzleData; float cone = rig.Stats.Cone;
            var list = new List<Sector>();
            for (int i = 0; i < data.Count; i++)
                list.Add(new Sector { I = i, A = Mathf.Atan2(data[i].D.x, data[i].D.z) * Mathf.Rad2Deg, P = data[i].P });
            list.Sort((p, q) => p.A.CompareTo(q.A));
            var secs = new List<Sector>();
            for (int i = 0; i < list.Count; i++)
            {
                var x = list[i];
                // Inner edges sit at the midpoint between neighbouring muzzles, clamped to ±cone.
                // For example, cone 30 with muzzles at -10 and 10 gives sectors [-30,0] and
                // [0,30].
                x.Lo = i > 0 ? Mathf.Max(-cone, (list[i - 1].A + x.A) / 2) : -cone;
                x.Hi = i < list.Count - 1 ? Mathf.Min(cone, (x.A + list[i + 1].A) / 2) : cone;
                // SoftLo and SoftHi mark edges lying on the cone boundary. Fan uses them to pick
                // the overhang.
                x.SoftLo = x.Lo <= -cone; x.SoftHi = x.Hi >= cone;
                // Sectors squeezed to zero or negative width by the clamping are dropped.
                if (x.Hi > x.Lo) secs.Add(x);
            }
            return secs.ToArray();
        }

        // 15 rings out along the range × columns about 3° wide per sector, with the column profile,
        // the heat colours and soft edges at both ends.
        static void Fan(Mesh mesh, Sector[] secs, Spray s, float R)
        {
            var v = new List<Vector3>(); var c = new List<Color>(); var uv = new List<Vector2>(); var t = new List<int>();
            foreach (var sec in secs)
            {
                // Edges on the cone get a 5° overhang with a 10° fade. Inner edges get 16° with a
                // 32° fade, so neighbouring sectors overlap and blend additively.
                var x = sec; float lo = x.Lo - (x.SoftLo ? 5 : 16), hi = x.Hi + (x.SoftHi ? 5 : 16);
                // For example, [0,30] with an inner low edge spans -16 to 35, which gives 17
                // columns and 15×18 = 270 vertices.
                float a = Mathf.Clamp(x.A, lo, hi);
                float k3 = 2 * (x.SoftLo ? 5 : 16), k4 = 2 * (x.SoftHi ? 5 : 16);
                float my = x.P.y - .06f;
                int segs = Mathf.Max(4, Mathf.RoundToInt((hi - lo) / 3));
                int root = v.Count;
                for (int ring = 0; ring <= 14; ring++)
                {
                    float rn = (float)ring / 14;
                    float r = .1f + (R - .1f) * rn;
                    // Near the nozzle the columns are pulled in to 15% of their spread around the
                    // muzzle yaw, opening fully by 30% of the range. This gives the fan a narrow
                    // throat.
                    float col = .15f + .85f * Sm(rn / .3f);
                    // Fades in over the first 12% of the range and out from 62% to the end.
                    float mask = Sm(rn / .12f) * (1 - Sm((rn - .62f) / .38f));
                    var heat = rn < .45f ? Mix(s.Hot, s.Flame, rn / .45f) : Mix(s.Flame, s.Deep, (rn - .45f) / .55f);
                    for (int seg = 0; seg <= segs; seg++)
                    {
                        float az = lo + (hi - lo) * seg / segs;
                        float th = (a + (az - a) * col) * Mathf.Deg2Rad;
                        // The height drops linearly with r, so at r=R the sheet sits at 0.06,
                        // matching the point aim.
                        v.Add(x.P + new Vector3(Mathf.Sin(th) * r, -my * r / R, Mathf.Cos(th) * r));
                        c.Add(Lin(heat, mask * Sm((az - lo) / k3) * Sm((hi - az) / k4)));
                        // U follows the yaw at 4 units per radian, and V follows distance,
                        // repeating every 2.5. OnStep scrolls V.
                        uv.Add(new Vector2(az * Mathf.Deg2Rad * 4, r / 2.5f));
                        if (ring > 0 && seg > 0)
                        {
                            // i is this vertex. i−segs−2, i−segs−1 and i−1 are its neighbours on
                            // the previous ring and column, giving two triangles per quad.
                            int i = root + ring * (segs + 1) + seg;
                            t.Add(i - segs - 2); t.Add(i - segs - 1); t.Add(i);
                            t.Add(i - segs - 2); t.Add(i); t.Add(i - 1);
                        }
                    }
                }
            }
            Fill(mesh, v, c, uv, t);
        }

        // 13 rows along the centre line, widening with the jet angle, white fading to flame.
        static void Rod(Mesh mesh, Spray s, float R)
        {
            // The rod widens with the tangent of the Jet angle, so it matches the jet point
            // scatter.
            float taper = Mathf.Tan(s.Jet * Mathf.Deg2Rad);
            var v = new List<Vector3>(); var c = new List<Color>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int j = 0; j <= 12; j++)
            {
                float rn = (float)j / 12;
                float r = .1f + (R - .1f) * rn;
                // Half-width starts at 0.05 and grows a further 120% toward the tip on top of the
                // linear taper.
                float w = .05f + taper * r * (1 + 1.2f * rn);
                // Fades in over the first 4% of the range and out from 25% to 85%.
                float k = Sm(rn / .04f) * (1 - Sm((rn - .25f) / .6f));
                var rgb = rn < s.WhiteTo ? Mix(s.White, s.Hot, rn / s.WhiteTo) : Mix(s.Hot, s.Flame, (rn - s.WhiteTo) / (1 - s.WhiteTo));
                // The rod is a flat strip in the local XZ plane along +Z. FaceCamera turns it
                // about its axis.
                v.Add(new Vector3(-w, 0, r)); v.Add(new Vector3(w, 0, r));
                c.Add(Lin(rgb, k)); c.Add(Lin(rgb, k));
                uv.Add(new Vector2(0, r / 2.5f)); uv.Add(new Vector2(1, r / 2.5f));
                if (j > 0)
                {
                    int i = 2 * j;
                    t.Add(i - 2); t.Add(i - 1); t.Add(i + 1);
                    t.Add(i - 2); t.Add(i + 1); t.Add(i);
                }
            }
            Fill(mesh, v, c, uv, t);
        }

        static void Fill(Mesh mesh, List<Vector3> v, List<Color> c, List<Vector2> uv, List<int> t)
        {
            // Clearing first keeps the old triangle list from referring past a shorter new vertex
            // list.
            mesh.Clear(); mesh.SetVertices(v); mesh.SetColors(c); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0); mesh.RecalculateBounds();
        }

        static GameObject Prop(ConceptRig rig, string name, Mesh mesh, Material m)
        {
            var go = new GameObject(name) { layer = rig.KickNode.gameObject.layer };
            // Parenting under KickNode makes the mesh follow the rig's recoil and aim.
            go.transform.SetParent(rig.KickNode, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            var hook = go.AddComponent<ConceptFlameProp>(); hook.Mesh = mesh; hook.Mat = m;
            // The object starts inactive. Show activates it only while the flame is on.
            go.SetActive(false);
            return rig.Add(go);
        }

        static bool Show(GameObject go, Material m, bool on, float k, float flow)
        {
            if (!go) return false;
            // SetActive is called only on a change of state.
            if (go.activeSelf != on) go.SetActive(on);
            if (!on) return false;
            // Brightness is applied as a white tint scaled by k, on top of the vertex colours.
            ConceptFx.Tint(m, 0xFFFFFF, k); m.mainTextureOffset = new Vector2(0, flow);
            return true;
        }

        static void FaceCamera(ConceptRig rig, Burner st)
        {
            var cam = GameInfo.CurCamera; if (!cam) return;
            var tr = st.Core.transform; var toCam = rig.KickNode.InverseTransformPoint(cam.transform.position) - tr.localPosition;
            // The camera direction with its along-axis part removed. LookRotation then keeps local
            // Z on the axis and turns the strip's normal (local Y) toward the camera.
            var side = toCam - st.Axis * Vector3.Dot(toCam, st.Axis);
            // When the camera lies on the axis there is no side direction, so the previous
            // rotation is kept.
            if (side.sqrMagnitude > 1e-6f) tr.localRotation = Quaternion.LookRotation(st.Axis, side);
        }

        static float Sm(float k) => ConceptRig.Smooth(k);

        static int Mix(int a, int b, float k)
        {
            // Blends R, G and B separately at shifts 16, 8 and 0. For example, Mix(0x000000,
            // 0x0000FF, .25) gives 0x000040.
            k = Mathf.Clamp01(k); int c = 0;
            for (int i = 16; i >= 0; i -= 8)
                c |= Mathf.RoundToInt(((a >> i & 255) * (1 - k) + (b >> i & 255) * k)) << i;
            return c;
        }

        // Hex to linear colour, scaled by k; alpha stays 1.
        static Color Lin(int hex, float k) { var c = ConceptFx.Col(hex, 1).linear; return new Color(c.r * k, c.g * k, c.b * k, 1); }

        // ---- The streak textures: tiling value noise. -----------------------------------
        static Texture2D _streaks, _coreTex;
        /// <summary>
        /// The implicit bool check rebuilds a texture that has been destroyed. Both textures are
        /// shared by every rig.
        /// </summary>
        static Texture2D Streaks => _streaks ? _streaks : _streaks = StreakTex(64, 64, false);
        static Texture2D CoreTex => _coreTex ? _coreTex : _coreTex = StreakTex(32, 64, true);

        static Texture2D StreakTex(int w, int h, bool soft)
        {
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w, v = (float)y / h;
                    // Three octaves of noise with 4× as many cells along u as along v, so streaks
                    // stretch along V, the direction the fan scrolls.
                    float n = .55f * Noise(u, v, 12, 3, 1) + .3f * Noise(u, v, 24, 6, 2) + .15f * Noise(u, v, 48, 12, 3);
                    float a = .3f + .7f * Sm((n - .25f) / .55f);
                    // The core texture fades quadratically to zero at both side edges, and its
                    // alpha follows brightness.
                    if (soft) { float f = 1 - Mathf.Abs(2 * (x + .5f) / w - 1); a *= f * f; }
                    var b = (byte)Mathf.RoundToInt(255 * a);
                    px[y * w + x] = new Color32(b, b, b, soft ? b : (byte)255);
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true) { name = soft ? "ConceptFlameCore" : "ConceptFlameStreaks" };
            tex.filterMode = FilterMode.Bilinear; tex.wrapModeU = soft ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Repeat;
            // The second true drops the CPU copy after upload, since the pixels are never read
            // back.
            tex.SetPixels32(px); tex.Apply(false, true); return tex;
        }

        static float Noise(float u, float v, int cu, int cv, int k)
        {
            // Cell indices wrap with % so the noise tiles seamlessly at u=1 and v=1.
            float G(int a, int b2) => Hash(a % cu, b2 % cv, k);
            float fx = u * cu, fy = v * cv; int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy);
            float sx = Sm(fx - x), sy = Sm(fy - y);
            // Smoothed bilinear blend of the four corner values.
            return (G(x, y) * (1 - sx) + G(x + 1, y) * sx) * (1 - sy) + (G(x, y + 1) * (1 - sx) + G(x + 1, y + 1) * sx) * sy;
        }

        static float Hash(int i, int j, int k)
        {
            unchecked
            {
                // unchecked lets the products wrap around. k seeds each octave differently.
                int h = i * 374761393 + j * 668265263 + k * 2147483647;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return (uint)(h ^ (int)((uint)h >> 16)) / 4294967296f;
            }
        }

        // ---- Recipes. -----------------------------------------------------------------
        static readonly FxOpt PointO = new FxOpt { Drag = 3.5f }, CardO = new FxOpt { Distance = 5 }, LanceO = new FxOpt();
        static readonly FxOpt SootO = new FxOpt { N = 1, Size = .4f, Grow = 1.4f, Life = 1.3f, Rise = .8f, Speed = .7f, Spread = .3f, Jitter = .3f };
        static readonly FxOpt EmberO = new FxOpt { Size = .035f, Life = .9f, Alpha = .9f, Drag = .5f };
        static readonly FxOpt WispO = new FxOpt { N = 1, Color = 0x4A443F, Size = .07f, Grow = .3f, Alpha = .25f, Life = 1.6f, Speed = .4f, Dir = Vector3.up, Spread = .2f, Rise = .6f };
        static readonly FxOpt LickO = new FxOpt { Grow = .05f, Life = .42f, Alpha = .9f, Drag = 1 };
        static readonly FxOpt AshO = new FxOpt { N = 1, Color = 0x2E2926, Size = .1f, Grow = .4f, Alpha = .3f, Life = 1, Rise = .8f, Speed = .2f };
        static readonly FxOpt MeltO = new FxOpt { N = 1, Color = 0xFFA040, Dir = Vector3.down, Spread = .6f, Speed = 1, Life = .45f, Grav = 6 };

        struct Sector
        {
            public int I; public float A, Lo, Hi; public bool SoftLo, SoftHi;
            public Vector3 P;
        }

        /// <summary>
        /// A burning target: its transform, the rig time it stops burning, and whether melt sparks
        /// apply.
        /// </summary>
        sealed class Lit { public Transform F; public float Until; public bool Plate; }

        sealed class Burner
        {
            /// <summary>
            /// On and Heat are 0..1 ramps set in OnStep. NextLick is the rig time of the next lick
            /// pass.
            /// </summary>
            public float On, Heat, NextLick;
            public bool Aiming;
            public string Vent, Bed;
            public Vector3 VentAt;
            public GameObject Sheet, Core;
            public Mesh SheetMesh, CoreMesh;
            public Material SheetMat, CoreMat;
            /// <summary>
            /// Prev starts at -9 so the first shot counts as a fresh burst. BuiltR and BuiltCone
            /// start at -1 so they never match real values.
            /// </summary>
            public float Prev = -9, BuiltR = -1, BuiltCone = -1;
            public Sector[] Secs = new Sector[0];
            public int Front = -1;
            public ConceptPart[] Glows = new ConceptPart[0], Nozzles = new ConceptPart[0];
            public Vector3 Axis = Vector3.forward;
            public readonly List<Lit> Burns = new List<Lit>();
        }
    }
}
