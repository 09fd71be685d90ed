/*
 * Drives the idle and hit effects of one bubble-weapon rig, treating the weapon's range as an
 * ellipsoid film around the rig root. The constructor maps slot names to Look configs; Begin
 * builds per-rig state S once, and Tick then refits the film, refreshes visibility, fades the
 * glass flash and runs the slot's Step before moving live bubbles. Shield events land through
 * OnEvent, which projects the hit onto the film, asks the slot whether a patch covers it and calls
 * the slot's OnHit. Objects the effect spawns are owned by a Keeper so they go when the rig goes,
 * while the soap and plate materials, textures and meshes are built once and shared statically by
 * every rig.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BranoVo;

public sealed class ConceptBubble : ConceptHook
{
    /// <summary>
    /// Every slot reports the same two parts, so the dome glass and core always count as this
    /// concept's own.
    /// </summary>
    public override PieceType Type => PieceType.Bubble;
    static readonly string[] OwnGlass = { "Towers", "Core" };
    static readonly string[] Nozzles4 = { "BubblesFL", "BubblesFR", "BubblesBL", "BubblesBR" };
    static readonly string[] Tubes3 = { "BubblesTop", "BubblesL", "BubblesR" };
    const string Glass = "ConceptBubbleGlass";
    const float Tau = 6.2831855f;
    const float On = 2f;
    const int Foam = 0xE8FBFF, Cyan = 0x9FE6FF, Gold = 0xFFD98A, Brass = 0xFFC46A, Dust = 0xA59C8F, GlassC = 0x4D9ED9;

    /// <summary>
    /// Shared and never changed, so every beat glow draws with the same options.
    /// </summary>
    static readonly FxOpt BeatGlow = new FxOpt { Color = Cyan, Size = .16f, Life = .22f, Alpha = .85f };
    /// <summary>
    /// Frustum planes shared by all rigs, recomputed at most once per frame as tracked by
    /// _frustumAt.
    /// </summary>
    static readonly Plane[] Frustum = new Plane[6];
    static int _frustumAt = -1;
    static Texture2D _soapTex, _plateTex, _coneTex;
    static Material _soap, _plate;
    static Mesh _dash, _cone;

    public override ICollection<string> OwnParts(string slot) => OwnGlass;

    public ConceptBubble()
    {
        // Defaults run for every slot; each Look below only adds its own setup, step and hit hooks
        // on top of Begin and Tick.
        Defaults.Setup = Begin;
        Defaults.Step = Tick;
        // The default slot's first crown bubble is due .15 s after setup.
        Slots["default"] = new ConceptSlot { Cfg = new Look { Setup = (r, s) => s.Next = r.T + .15f, Step = Crown } };
        Slots["a"] = new ConceptSlot { Cfg = new Look { Setup = (r, s) => Tubes(r, s, Nozzles4), Step = Nozzles } };
        Slots["a1"] = new ConceptSlot { Cfg = new Look { Setup = (r, s) => s.Next = r.T + 1.2f, Step = Swell } };
        Slots["a2"] = new ConceptSlot { Cfg = new Look { Lit = 0xFFE9B8, Setup = WardSetup, Step = Ward, OnHit = WardHit } };
        Slots["b"] = new ConceptSlot { Cfg = new Look { Setup = BeatSetup, Step = Beat } };
        Slots["b1"] = new ConceptSlot { Cfg = new Look { Setup = RatchetSetup, Step = Ratchet, Plated = Plated } };
        Slots["b2"] = new ConceptSlot { Cfg = new Look { Glow0 = .12f, Setup = LensSetup, Step = Lens, OnHit = LensHit } };
    }

    sealed class Look
    {
        /// <summary>
        /// Base emission of the glass before the breathing and the hit flash are added in Tick.
        /// </summary>
        public float Glow0 = 0.05f;
        public int Lit = 0xBFEFFF;
        /// <summary>
        /// Runs once at the end of Begin, after the film and visibility are known, so setups may
        /// read C, Rx, Ry and Seen.
        /// </summary>
        public System.Action<ConceptRig, S> Setup;
        public System.Action<ConceptRig, S, float> Step;
        public System.Action<ConceptRig, S, Vector3, Vector3> OnHit;
        /// <summary>
        /// Returns true when film-local direction d is covered by a patch; OnEvent then draws the
        /// smaller brass hit.
        /// </summary>
        public System.Func<ConceptRig, S, Vector3, bool> Plated;
    }
    /// <summary>Holds the objects the effect creates and destroys them with itself.</summary>
    sealed class Keeper : MonoBehaviour
    {
        public readonly List<Object> Kept = new();
        void OnDestroy()
        {
            // The check skips objects already destroyed elsewhere, so a destroyed entry is never
            // destroyed twice.
            foreach (Object o in Kept) if (o) Destroy(o);
        }
    }
    /// <summary>
    /// Per-rig state fetched with rig.State&lt;S&gt;(); one instance holds both the shared film
    /// data and whatever the chosen idle needs.
    /// </summary>
    sealed class S
    {
        public Look L;
        public Keeper Keep;
        public Vector3 C;             // dome centre, world
        public float Rx = 8f, Ry = 6.4f;
        public float Kick;            // glass flash 1→0
        public float HitT = -9f;      // last hit — holds the lens aim
        /// <summary>
        /// Time of the next visibility check; Tick refreshes Seen every .1 s, not every frame.
        /// </summary>
        public float Check;
        public float Next;            // next beat — each idle uses it its own way
        public bool Seen, Odd;
        public int Mz = -1;           // muzzle to blow from
        public float Flare;           // sweep cone 1→0
        public bool Hold;
        public float Scan, Yaw0;
        public readonly List<ConceptPart> Glass = new();
        /// <summary>
        /// Fixed pool of 16 bubble slots; their transforms are created on first use and then reused
        /// by toggling active.
        /// </summary>
        public readonly Bub[] Bubs = new Bub[16];
        /// <summary>
        /// Alive counts live bubbles so Drift can return at once; Pi is the next patch slot in a
        /// ring buffer of six.
        /// </summary>
        public int Alive, Pi; public readonly Patch[] Patches = new Patch[6];
        public ConceptPart[] Q; public int[] QMz;   // puffs
        public float[] Ph;
        public bool[] Gone;
        public Transform[] Rings;                    // ward
        public Material Mat;
        public Vector3 Sph; public float Y0, Y1;     // beat
        public Transform Cone, Disc;          // sweep
        public Material ConeMat, DiscMat;
    }
    struct Bub
    {
        public Transform T;
        public Vector3 From, To;
        /// <summary>
        /// T0 and Dur time the flight, Arc is the peak height of the lift, Wob the side sway, Ph
        /// its random phase and Merge the ripple strength on arrival.
        /// </summary>
        public float T0, Dur, Arc, Wob, Ph, Size, Merge;
        public bool Live;
    }
    struct Patch { public Transform T; public Vector3 D; public float T0; } // D film-local unit

    // ---- film ------------------------------------------------------------

    static void Film(ConceptRig rig, S s)
    {
        // A range of zero or less falls back to 8; Ry is always .8 of Rx, so range 10 gives Rx 10
        // and Ry 8.
        float r = rig.Stats.Range > 0 ? rig.Stats.Range : 8f;
        // Recomputed every tick, so the film follows the root if it moves and tracks range
        // changes.
        s.C = rig.Root.position; s.Rx = r; s.Ry = r * 0.8f;
    }
    static Vector3 FilmDir(S s, Vector3 p)     // world → film-local unit
    {
        Vector3 q = p - s.C;
        // Dividing by the radii maps the ellipsoid to a unit sphere before normalising, so FilmPt
        // of this result lands on the film on the ray from C through p.
        return new Vector3(q.x / s.Rx, q.y / s.Ry, q.z / s.Rx).normalized;
    }
    static Vector3 FilmPt(S s, Vector3 d)      // film-local unit → world
        => s.C + new Vector3(d.x * s.Rx, d.y * s.Ry, d.z * s.Rx);
    static Vector3 FilmNormal(S s, Vector3 p)  // out-facing normal at world point p
    {
        Vector3 q = p - s.C;
        // Gradient of the ellipsoid equation; with Rx 10 and Ry 8 a point at the top, (0, 8, 0)
        // from C, gives straight up.
        return new Vector3(q.x / (s.Rx * s.Rx), q.y / (s.Ry * s.Ry), q.z / (s.Rx * s.Rx)).normalized;
    }
    static float FilmAt(S s, float y)          // local height → ring radius
        => s.Rx * Mathf.Sqrt(Mathf.Max(0, 1 - y * y / (s.Ry * s.Ry)));
    /// Tilt the heading up by `el` degrees.
    static Vector3 Outward(Vector3 h, float el)
    {
        // Only the horizontal heading is kept; a vertical or zero heading falls back to forward so
        // the result is never NaN.
        h.y = 0; h = h.sqrMagnitude > 1e-8f ? h.normalized : Vector3.forward;
        float a = el * Mathf.Deg2Rad;
        // Unit vector: for el 16 about .96 of the heading plus .28 up.
        return h * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a);
    }
    /// Where the ray from `o` along `d` leaves the film, kept just above the floor.
    static Vector3 Far(S s, Vector3 o, Vector3 d)
    {
        Vector3 q = o - s.C;
        // Ray-ellipsoid quadratic in the scaled space; qa, qb and qc are the terms of qa*t² + qb*t
        // + qc = 0.
        float ax = 1 / (s.Rx * s.Rx), ay = 1 / (s.Ry * s.Ry);
        float qa = (d.x * d.x + d.z * d.z) * ax + d.y * d.y * ay;
        float qb = 2 * ((q.x * d.x + q.z * d.z) * ax + q.y * d.y * ay);
        float qc = (q.x * q.x + q.z * q.z) * ax + q.y * q.y * ay - 1;
        // The larger root is taken, which is the exit point when o lies inside the film; a
        // negative discriminant is clamped to 0 so a miss still yields a point.
        Vector3 to = o + d * ((-qb + Mathf.Sqrt(Mathf.Max(0, qb * qb - 4 * qa * qc))) / (2 * qa));
        // Keeps the end point at least .05 above the dome's base height.
        to.y = Mathf.Max(to.y, s.C.y + .05f);
        return to;
    }
    /// Whole film in frame — its bounds against the camera's planes, computed once per
    /// frame.
    static bool Seen(S s)
    {
        var cam = Cam();
        if (!cam) return false;
        // Cheap distance cull first: beyond the film's radius plus 60 it counts as unseen without
        // touching the frustum.
        float far = s.Rx + 60f;
        if ((cam.transform.position - s.C).sqrMagnitude > far * far) return false;
        if (_frustumAt != Time.frameCount)
        {
            _frustumAt = Time.frameCount;
            GeometryUtility.CalculateFrustumPlanes(cam, Frustum);
        }
        // The box spans only the upper half of the ellipsoid, from the base height up to Ry, 2Rx
        // wide and deep.
        return GeometryUtility.TestPlanesAABB(Frustum,
            new Bounds(s.C + Vector3.up * s.Ry * .5f, new Vector3(2 * s.Rx, s.Ry, 2 * s.Rx)));
    }
    /// <summary>
    /// Prefers the game's current camera and falls back to the main camera.
    /// </summary>
    static Camera Cam() => GameInfo.CurCamera ? GameInfo.CurCamera : Camera.main;
    /// <summary>
    /// Odd flips on every call, so with reduced effects on, every other call returns true and the
    /// caller skips its work; with them off Odd is left untouched.
    /// </summary>
    static bool Thin(S s) => ClientSettings.Reduced && (s.Odd ^= true); // half rate

    // ---- common ----------------------------------------------------------

    void Begin(ConceptRig rig)
    {
        // State is per rig; a missing Look leaves L null and every later Tick, event and step
        // turns into a no-op.
        var s = rig.State<S>();
        s.L = Cfg<Look>(rig);
        if (s.L == null) return;
        // The keeper's GameObject is handed to the rig, so everything Own puts in Kept is
        // destroyed when the rig tears it down.
        s.Keep = rig.Add(new GameObject("BubbleKeeper")).AddComponent<Keeper>();
        // the dome is every part that carries the glass material
        foreach (var p in rig.Parts) if (System.Array.IndexOf(p.Materials, Glass) >= 0) s.Glass.Add(p);
        // Muzzle 0 is the main muzzle; -1 marks a rig without muzzles and makes Blow, Swell's
        // burst and the lens skip.
        s.Mz = rig.MuzzleData.Count > 0 ? 0 : -1;
        rig.AimAt(null);
        Film(rig, s);
        s.Seen = Seen(s);
        s.L.Setup?.Invoke(rig, s);
    }
    static void Tick(ConceptRig rig, float dt)
    {
        var s = rig.State<S>();
        if (s.L == null) return;
        float t = rig.T;
        Film(rig, s);
        // Seen is refreshed every .1 s; effects still fire on the ticks in between using the last
        // result.
        if (t >= s.Check) { s.Check = t + .1f; s.Seen = Seen(s); }
        // Kick falls 2.5 per second, so a full flash of 1 fades out in .4 s.
        s.Kick = Mathf.Max(0, s.Kick - dt * 2.5f);
        if (s.Seen)
        {
            // Breathing term swings 0 to .04 over about 4.5 s (.22 cycles per second); a full Kick
            // adds .45 on top of Glow0.
            float v = s.L.Glow0 + .04f * (.5f + .5f * Mathf.Sin(t * Tau * .22f)) + .45f * s.Kick;
            foreach (var p in s.Glass) p.SetEmission(Glass, GlassC, v);
        }
        s.L.Step?.Invoke(rig, s, dt);
        Drift(rig, s);
    }
    public override bool OnEvent(ConceptRig rig, ref FxEvent e)
    {
        // Any other event kind is left for other handlers; shield events are always claimed, even
        // with no Look.
        if (e.Kind != FxKind.Shield) return false;
        var s = rig.State<S>();
        if (s.L == null) return true;
        // The hit is moved onto the film along the ray from the centre, so effects sit on the
        // surface even when e.To lies inside or outside it.
        Vector3 d = FilmDir(s, e.To), at = FilmPt(s, d), n = FilmNormal(s, at);
        bool plate = s.L.Plated != null && s.L.Plated(rig, s, d);
        s.Kick = 1f;
        if (s.Seen)
        {
            // A plated hit uses a fixed, smaller ripple; an open hit grows with the shield stat,
            // e.g. .6 + .5 × 1 = 1.1 at shield 1.
            Ripple(s, at, n, plate ? .45f : .6f + .5f * rig.Stats.Shield);
            ConceptFx.Ring(at, new FxOpt { Normal = n, R0 = .16f, R1 = (plate ? .32f : .55f) * 2, Life = .4f,
                     Color = plate ? Brass : Foam, Alpha = .75f });
            ConceptFx.Burst(at, new FxOpt { N = plate ? 3 : 6, Color = Foam, Speed = 2.2f, Dir = n, Spread = .9f, Size = .08f, Life = .35f, Drag = 2.5f });
            if (plate && !ClientSettings.Reduced)
                ConceptFx.Sparks(at, new FxOpt { N = 5, Color = Brass, Speed = 3f, Dir = n, Spread = .7f, Life = .25f });
            ConceptFx.Glow(e.To, new FxOpt { Color = Foam, Size = .6f, Grow = 1f, Life = .25f, Alpha = .45f });
        }
        // Slot hooks run whether or not the dome is visible; each hook checks Seen itself where it
        // draws.
        s.L.OnHit?.Invoke(rig, s, at, n);
        return true;
    }

    /// A ring and a glow on the film at world point `at`. The `k` scale lets the bigger
    /// events show bigger.
    static void Ripple(S s, Vector3 at, Vector3 n, float k)
    {
        // Ring radius grows with the film but caps at 2.4, reached at Rx 16; alpha caps at .6 once
        // k passes about 1.33.
        ConceptFx.Ring(at, new FxOpt { Normal = n, R0 = .2f, R1 = Mathf.Min(2.4f, .15f * s.Rx), Life = 1f, Color = s.L.Lit,
                 Alpha = Mathf.Min(.6f, .45f * k) });
        ConceptFx.Glow(at, new FxOpt { Color = s.L.Lit, Size = .8f * k, Grow = 1.1f * k, Life = .3f, Alpha = .5f * k });
    }

    // ---- bubbles ---------------------------------------------------------

    /// A bubble from muzzle `mz` to the film point in film-local direction `d`.
    static void Blow(ConceptRig rig, S s, int mz, Vector3 d,
                     float scale, float wob, float arc, float merge)
    {
        // No muzzle, an unseen dome or a thinned call drops the bubble without using a slot.
        if (mz < 0 || !s.Seen || Thin(s)) return;
        int free = 0;
        while (free < s.Bubs.Length && s.Bubs[free].Live) free++;
        // A full pool drops the request instead of reusing a bubble in flight.
        if (free == s.Bubs.Length) return;        // all 16 in flight
        ref var b = ref s.Bubs[free];
        if (!b.T)
        {
            var mat = SoapMat();
            // The card is created only if the shared soap material exists; failure leaves the slot
            // empty and no bubble is counted.
            var go = mat ? ConceptFx.Card(mat, null) : null;
            if (!go) return;
            Own(s, go);
            b.T = go.transform;
        }
        b.From = From(rig, mz); b.To = FilmPt(s, d);
        float dist = Vector3.Distance(b.From, b.To);
        // distance sets the pace
        b.Dur = Mathf.Clamp(dist / 2.5f, 1.2f, 6f);
        // Arc scales with distance, so longer flights lift proportionally higher.
        b.Arc = arc * dist; b.Wob = wob;
        b.Ph = rig.Rand() * Tau;
        b.Size = .225f * scale;
        b.Merge = merge;
        b.T0 = rig.T; b.Live = true;
        b.T.gameObject.SetActive(true);
        // Alive must rise exactly once per started bubble, matching the single decrement in Drift.
        s.Alive++;
    }
    static void Drift(ConceptRig rig, S s)
    {
        if (s.Alive == 0) return;
        var cam = Cam();
        // Bubbles are turned to the camera's rotation each frame so the cards face the viewer.
        var bb = cam ? cam.transform.rotation : Quaternion.identity;
        float t = rig.T;
        for (int i = 0; i < s.Bubs.Length; i++)
        {
            ref var b = ref s.Bubs[i];
            if (!b.Live) continue;
            float a = t - b.T0, k = a / b.Dur;
            // A finished bubble, or one whose transform was destroyed, frees its slot; only one
            // that still exists gets hidden and makes its merge ripple.
            if (k >= 1f || !b.T) { b.Live = false; s.Alive--; if (b.T) { b.T.gameObject.SetActive(false); Join(s, b.To, b.Merge); } continue; }
            // Side sway shrinks linearly to zero, so every bubble lands exactly on its film point.
            float wob = b.Wob * (1 - k);
            Vector3 p = Vector3.Lerp(b.From, b.To, k)
                      + new Vector3(Mathf.Sin(a * 6 + b.Ph) * wob, b.Arc * 4 * k * (1 - k), Mathf.Cos(a * 5 + b.Ph) * wob);
            b.T.SetPositionAndRotation(p, bb);
            b.T.localScale = Vector3.one * (b.Size * Mathf.Min(1, .3f + a / .25f)); // grows in over the first quarter second
        }
    }
    static void Join(S s, Vector3 at, float merge)
    {
        // Arrival effects are skipped while the dome is off screen.
        if (!s.Seen) return;
        Ripple(s, at, FilmNormal(s, at), merge);
        ConceptFx.Glow(at, new FxOpt { Color = Foam, Size = .18f, Grow = .45f, Life = .3f, Alpha = .75f });
        ConceptFx.Burst(at, new FxOpt { N = 4, Color = Foam, Speed = .7f, Size = .035f, Life = .4f, Drag = 2f });
    }

    // ---- idle: crown -----------------------------------------------------

    /// A small bubble from the main muzzle up to the crown every 0.6–0.9 s.
    static void Crown(ConceptRig rig, S s, float dt)
    {
        if (rig.T < s.Next) return;
        // Next gap is .6 s plus up to .3 s at random.
        s.Next = rig.T + .6f + .3f * rig.Rand();
        // Mostly up with up to ±.35 horizontal jitter before normalising, so bubbles land near the
        // top of the film.
        Vector3 h = new Vector3((rig.Rand() - .5f) * .7f, 1, (rig.Rand() - .5f) * .7f).normalized;
        // Scale .5–.8 of the base size, light sway, no arc and a soft .3 merge ripple.
        Blow(rig, s, s.Mz, h, .5f + .3f * rig.Rand(), .1f, 0f, .3f);
    }

    // ---- idle: the nozzle ring ------------------------------------------

    static void Tubes(ConceptRig rig, S s, string[] names)
    {
        int n = names.Length;
        // All four arrays share one index per named part, and later steps assume their lengths
        // match.
        s.Q = new ConceptPart[n]; s.QMz = new int[n]; s.Ph = new float[n]; s.Gone = new bool[n];
        var mz = rig.MuzzleData;
        for (int i = 0; i < n; i++)
        {
            s.Q[i] = rig.Part(names[i]);
            s.QMz[i] = -1;
            // A tube whose part carries no muzzle keeps -1 and still animates but never blows.
            for (int j = 0; j < mz.Count; j++) if (mz[j].Part == names[i]) { s.QMz[i] = j; break; }
            // Seeding Ph with the current phase stops the edge test in Nozzles from firing on the
            // first frame.
            s.Ph[i] = (rig.T + 1.6f - .4f * i) % 1.6f; // 0.4 s apart
        }
    }
    /// Each nozzle swells on a 1.6 s cycle, staggered by 0.4 s, and blows a bubble as
    /// it snaps back.
    static void Nozzles(ConceptRig rig, S s, float dt)
    {
        if (s.Q == null) return;
        float t = rig.T;
        for (int i = 0; i < s.Q.Length; i++)
        {
            // Tube i lags by .4 s; with four tubes the swell walks once round the ring per 1.6 s
            // cycle.
            float u = (t + 1.6f - .4f * i) % 1.6f;
            var p = s.Q[i];
            if (p != null)
            {
                // Swells to 1.32 over 1.05 s, then drops to .84 and eases back to 1 over the next
                // .5 s.
                p.Scale = u < 1.05f ? 1 + .32f * Sm(u / 1.05f) : .84f + .16f * Sm((u - 1.05f) / .5f);
                // A slow wave plus a backward kick of 8 at the snap that decays with rate 7.
                p.Joint = 5f * Mathf.Sin(t * 2.3f + i * 1.7f) - (u < 1.05f ? 0 : 8f * Mathf.Exp(-(u - 1.05f) * 7));
            }
            // Fires only on the frame the phase crosses 1.05, so each tube blows once per cycle.
            if (s.Ph[i] < 1.05f && u >= 1.05f && s.QMz[i] >= 0)
            {
                Vector3 m = From(rig, s.QMz[i]);
                // Heading points away from the dome centre, tilted up 16–26°, with a larger 1.25
                // scale and a .12 arc.
                Blow(rig, s, s.QMz[i], Outward(m - s.C, 16 + 10f * rig.Rand()), 1.25f, .05f, .12f, .6f);
                if (s.Seen)
                    ConceptFx.Burst(m, new FxOpt { N = 4, Color = Foam, Speed = .6f, Dir = Along(rig, s.QMz[i]), Size = .03f, Life = .35f, Drag = 2f });
            }
            s.Ph[i] = u;
        }
    }

    // ---- idle: the swell -------------------------------------------------

    /// Every 2.6 s a ring grows from the foot to the rim and a second follows it, with
    /// bands rising over the film afterwards.
    static void Swell(ConceptRig rig, S s, float dt)
    {
        float t = rig.T;
        // Kick ramps toward .7 over the .7 s before the next swell; Max keeps any stronger hit
        // flash.
        s.Kick = Mathf.Max(s.Kick, .7f * Sm((t - (s.Next - .7f)) / .7f));
        if (t < s.Next) return;
        s.Next = t + 2.6f;
        if (!s.Seen) return;
        // Ring lifetime grows with film size, e.g. Rx 28 lasts 2 s, but never below .8 s.
        float life = Mathf.Max(.8f, s.Rx / 14f);
        var foot = s.C + Vector3.up * .03f;
        ConceptFx.Ring(foot, new FxOpt { R0 = .8f, R1 = s.Rx, Life = life, Color = Cyan, Alpha = .8f });
        // The lambda reads s.Rx when it fires, .12 s later, so the second ring follows the film's
        // size at that time.
        rig.After(.12f, () => ConceptFx.Ring(foot, new FxOpt { R0 = .6f, R1 = .8f * s.Rx, Life = .94f * life, Color = Foam, Alpha = .5f }));
        if (s.Mz >= 0)
        {
            Vector3 m = From(rig, s.Mz);
            ConceptFx.Burst(m, new FxOpt { N = 10, Color = Foam, Speed = .7f, Up = 1.3f, Size = .045f, Life = 1f, Drag = 1.3f }); // once, not per-muzzle
            ConceptFx.Flash(m - Vector3.up * .15f, new FxOpt { Color = Cyan, Size = .7f, Light = 0f, Life = .2f });
        }
        // The bands start near the end of the ground ring's life and climb the film.
        Bands(rig, s, life * .9f, true);
    }
    /// Rings along the film at rising (or falling) heights. Reduced halves the count.
    static void Bands(ConceptRig rig, S s, float delay, bool up)
    {
        int n = ClientSettings.Reduced ? 2 : 4;
        for (int k = 0; k < n; k++)
        {
            // With four bands u is .125, .375, .625 and .875, so the bands sit at those fractions
            // of Ry and fire .8u seconds after delay.
            float u = (k + .5f) / n, g = up ? u : 1 - u;
            rig.After(delay + .8f * u, () =>
            {
                // Height and radius are read when the callback runs, so bands land on the film as
                // it is then.
                float y = g * s.Ry;
                float rr = FilmAt(s, y);
                ConceptFx.Ring(s.C + Vector3.up * y, new FxOpt { Normal = Vector3.up, R0 = .96f * rr, R1 = rr, Life = .45f, Color = s.L.Lit,
                         Alpha = .35f });
            });
        }
    }

    // ---- idle: the ward --------------------------------------------------

    static void WardSetup(ConceptRig rig, S s)
    {
        // The ward is placed at the centre of the Sphere box in the root's local space.
        s.Sph = rig.Box("Sphere").center;
        s.Next = rig.T + .8f;
        var mat = ConceptFx.Additive();
        if (!mat) return;
        // The material is kept by the keeper so it is destroyed with the rig.
        s.Keep.Kept.Add(mat);
        s.Mat = mat;
        s.Rings = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            var m = WeaponFx.Piece(DashMesh(), mat, rig.Root);
            m.name = "Ward" + i;
            // The two rings sit .07 below and above the sphere centre.
            m.localPosition = s.Sph + new Vector3(0, i == 0 ? -.07f : .07f, 0);
            rig.Add(m.gameObject);
            s.Rings[i] = m;
        }
    }
    static void Ward(ConceptRig rig, S s, float dt)
    {
        float t = rig.T;
        // Last pulse time is Next − 1.8; w goes from 1 to 0 over the .5 s after each pulse.
        float w = Sm(1 - (t - (s.Next - 1.8f)) / .5f);
        if (s.Rings != null)
            for (int i = 0; i < 2; i++)
            {
                var r = s.Rings[i];
                if (!r) continue;
                // The rings turn in opposite directions at .9 and 1.25 radians per second.
                r.localRotation = Quaternion.Euler(0, (i == 0 ? -.9f : 1.25f) * t * Mathf.Rad2Deg, 0);
                // Breathing of ±2% on a 1.8 s cycle with the rings half a cycle apart, plus up to
                // 3% on a pulse.
                r.localScale = Vector3.one * (1 + .02f * Mathf.Sin(t * Tau / 1.8f + i * Mathf.PI) + .03f * w);
            }
        if (s.Mat && s.Seen)
            ConceptFx.Tint(s.Mat, Gold, Mathf.Clamp01(.65f + .2f * Mathf.Sin(t * Tau / 1.8f) + .3f * w + .3f * s.Kick));
        if (t < s.Next) return;
        s.Next = t + 1.8f;
        if (!s.Seen) return;
        // the ring sits on the film at the ward's height
        var wp = rig.Root.TransformPoint(s.Sph);
        // The ward's world height relative to the dome base picks the film ring that the pulse
        // expands to.
        float rr = FilmAt(s, wp.y - s.C.y);
        // The ring is centred on the dome's vertical axis, not on the ward, and stops just short
        // of the film.
        ConceptFx.Ring(new Vector3(s.C.x, wp.y, s.C.z), new FxOpt { Normal = Vector3.up, R0 = .36f, R1 = .99f * rr, Life = Mathf.Max(1.1f, s.Rx / 14f), Color = Gold, Alpha = .6f });
        ConceptFx.Burst(wp, new FxOpt { N = 6, Color = Gold, Speed = .9f, Size = .035f, Life = .5f, Drag = 2f });
    }
    static void WardHit(ConceptRig rig, S s, Vector3 at, Vector3 n)
    {
        if (!s.Seen) return;
        ConceptFx.Ring(at, new FxOpt { Normal = n, R0 = .3f, R1 = 1.5f, Life = .6f, Color = Gold, Alpha = .7f });
        // The second, smaller ring follows .1 s later at the same point.
        rig.After(.1f, () => ConceptFx.Ring(at, new FxOpt { Normal = n, R0 = .2f, R1 = .9f, Life = .5f, Color = Gold, Alpha = .5f }));
    }

    // ---- idle: the beat --------------------------------------------------

    static void BeatSetup(ConceptRig rig, S s)
    {
        var b = rig.Box("Core");
        // The glow climbs from .08 above the bottom of the Core box to its top.
        s.Y0 = b.min.y + .08f; s.Y1 = b.max.y; s.Next = rig.T + .5f;
    }
    static void Beat(ConceptRig rig, S s, float dt)
    {
        float t = rig.T;
        float a = t - s.Next;
        // Before Next nothing happens; each beat first climbs for .45 s and then bursts.
        if (a < 0) return;
        if (a < .45f)
        {
            // The chance per frame of dt × 36 gives about 36 glows per second (18 with reduced
            // effects) regardless of frame rate.
            if (s.Seen && rig.Rand() < dt * (ClientSettings.Reduced ? 18 : 36))
                ConceptFx.Glow(rig.Root.TransformPoint(new Vector3(0, s.Y0 + (s.Y1 - s.Y0) * Sm(a / .45f), 0)), BeatGlow);
        }
        else
        {
            // Next beat starts 1.05 s after the burst, making a full beat about 1.5 s.
            s.Next = t + 1.05f; s.Kick = Mathf.Max(s.Kick, .8f);
            if (!s.Seen) return;
            var wp = rig.Root.TransformPoint(new Vector3(0, s.Y1 + .02f, 0));
            ConceptFx.Flash(wp, new FxOpt { Color = Cyan, Size = .55f, Light = 0f, Life = .15f });
            ConceptFx.Burst(wp, new FxOpt { N = 6, Color = Foam, Speed = .9f, Up = .6f, Size = .035f, Life = .4f, Drag = 2f });
            // Bands run downward from the top after the burst.
            Bands(rig, s, 0f, false);
        }
    }

    // ---- idle: the ratchet -----------------------------------------------

    /// Every 1.5 s the turntable steps +60°; after each step the tubes puff one after
    /// another and the capsules they fire leave patches on the film.
    static void RatchetSetup(ConceptRig rig, S s)
    {
        Tubes(rig, s, Tubes3);
        // Gone marks each tube as already fired, so no puff fires until the first step schedules
        // them.
        for (int i = 0; i < s.Ph.Length; i++) { s.Ph[i] = -9f; s.Gone[i] = true; } // long past — nothing to pop at spawn
        s.Next = rig.T + .4f;
    }
    static void Ratchet(ConceptRig rig, S s, float dt)
    {
        if (s.Q == null) return;
        float t = rig.T;
        // u runs 0 to 1 over the .9 s turn that starts at Next; Yaw0 holds the last completed
        // heading.
        float u = (t - s.Next) / .9f, yaw = s.Yaw0;
        // Finishing a turn commits +60° (mod 360), waits 1.5 s before the next, schedules the
        // three tubes .3 s, .48 s and .66 s later, and drops dust at the three tube positions.
        if (u >= 1f) { s.Yaw0 = yaw = (s.Yaw0 + 60) % 360; s.Next = t + 1.5f; for (int i = 0; i < s.Ph.Length; i++) { s.Ph[i] = t + .3f + .18f * i; s.Gone[i] = false; } if (s.Seen) for (int i = 0; i < 3; i++) ConceptFx.Smoke(rig.Root.TransformPoint(Round(yaw + 120 * i, .4f, .3f)), new FxOpt { N = 1, Color = Dust, Size = .1f, Grow = .3f, Alpha = .3f, Life = .6f, Speed = .3f }); if (s.Seen && !ClientSettings.Reduced) ConceptFx.Sparks(rig.Root.TransformPoint(Round(yaw, .37f, .37f)), new FxOpt { N = 3, Color = Brass, Speed = 1.8f, Life = .2f }); }
        else if (u >= 0f) yaw += 60 * (Sm(u / .8f) + .035f * Mathf.Sin(Mathf.PI * Mathf.Max(0, (u - .6f) / .4f)));
        // The rig's yaw is driven directly each frame and its yaw velocity zeroed.
        rig.Yaw = -yaw; rig.YawV = 0;
        for (int i = 0; i < s.Q.Length; i++)
        {
            float k = t - s.Ph[i];
            var p = s.Q[i];
            if (p != null)
            {
                // From .25 s before its puff the tube swells to 1.3, drops to .82 at the puff, and
                // eases back to 1 by .45 s after.
                p.Scale = k < -.25f || k > .45f ? 1 : (k < 0 ? 1 + .3f * Sm((k + .25f) / .25f) : .82f + .18f * Sm(k / .45f));
                p.Joint = k > 0 && k < .45f ? -6 * Mathf.Exp(-k * 8) * Mathf.Sin(k * 30) : 0; // recoil rock, eases out
            }
            // Gone ensures each scheduled puff fires once even though k stays positive afterwards.
            if (k >= 0 && !s.Gone[i]) { s.Gone[i] = true; Puff(rig, s, i); }
        }
        float size = PlateSize(s);
        for (int i = 0; i < s.Patches.Length; i++)
        {
            ref var pa = ref s.Patches[i];
            // Unused or expired patch slots are skipped; only active ones are moved and scaled.
            if (!pa.T || !pa.T.gameObject.activeSelf) continue;
            float a = t - pa.T0;
            // Patches live 7 s and are then hidden, freeing the slot for reuse by the ring buffer.
            if (a >= 7) { pa.T.gameObject.SetActive(false); continue; }
            var p = FilmPt(s, pa.D);
            // Position is recomputed from the stored film direction, so patches ride the film as
            // it moves or resizes.
            pa.T.SetPositionAndRotation(p, Quaternion.LookRotation(FilmNormal(s, p)));
            // Grows in over .2 s and shrinks over its last second; the .001 floor avoids a zero
            // scale.
            pa.T.localScale = Vector3.one * Mathf.Max(.001f, size * Sm(a / .2f) * (1 - Sm(a - 6)));
        }
    }
    /// One tube fires a capsule onto the film; the first aims steeply along the
    /// turntable's heading, the others along their own axis.
    static void Puff(ConceptRig rig, S s, int i)
    {
        int mz = s.QMz[i];
        // Missing muzzle, unseen dome or a thinned call drops the capsule, so no patch follows.
        if (mz < 0 || !s.Seen || Thin(s)) return;
        Vector3 m = From(rig, mz);
        Vector3 ax = Along(rig, mz);
        Vector3 aim = rig.Dir(rig.Yaw, 0f);
        // The first tube aims 58° up along the turntable heading; the others blend their own flat
        // axis with the heading and rise 22°.
        Vector3 h = i == 0 ? Outward(aim, 58f) : Outward(new Vector3(ax.x, 0, ax.z) + .6f * aim, 22f);
        Vector3 to = FilmPt(s, h); var fd = h;
        float d = Vector3.Distance(m, to);
        // Flight time is a third of the distance clamped to 1.1–5 s, with an arc of .28 of the
        // distance.
        ConceptFx.Fly(new FlyOpt { From = m, To = to, Time = Mathf.Clamp(d / 3f, 1.1f, 5f), Arc = .28f * d,
            Shot = "ShotBubbleCapsule", Scale = 1.35f,
            OnHit = (_, __, ___) => { if (rig && ReferenceEquals(rig.State<S>(), s)) Plate(rig, s, fd); } });
        ConceptFx.Smoke(m, new FxOpt { N = 1, Color = 0xD9EEF5, Size = .08f, Grow = .25f, Alpha = .3f, Life = .5f, Dir = ax, Speed = .6f });
    }
    static void Plate(ConceptRig rig, S s, Vector3 d)
    {
        // Slots are used round-robin, so a seventh patch overwrites the oldest.
        ref var p = ref s.Patches[s.Pi++ % s.Patches.Length];
        p.D = d; p.T0 = rig.T;
        if (!p.T)
        {
            var mat = PlateMat();
            var go = mat is not null ? ConceptFx.Card(mat, null) : null;
            // A new card starts at near-zero scale; Ratchet's update grows it in.
            if (go is not null) { Own(s, go); p.T = go.transform; p.T.localScale = Vector3.one * .001f; }
        }
        if (p.T) p.T.gameObject.SetActive(true);
        var at = FilmPt(s, d);
        var n = FilmNormal(s, at);
        // The patch is still recorded when unseen; only the landing effects are skipped.
        if (!s.Seen) return;
        Ripple(s, at, n, .5f);
        ConceptFx.Ring(at, new FxOpt { Normal = n, R0 = .2f, R1 = 1.2f, Life = .4f, Color = Brass, Alpha = .75f });
        if (!ClientSettings.Reduced)
            ConceptFx.Sparks(at, new FxOpt { N = 5, Color = Brass, Speed = 2.4f, Dir = n, Spread = .8f, Life = .25f });
        ConceptFx.Flash(at, new FxOpt { Color = 0xFFE2A8, Size = .9f, Light = 0f, Life = .12f });
    }
    static bool Plated(ConceptRig rig, S s, Vector3 d)
    {
        // Patch angular size in radians, halved for the cone test: with Rx 10 the size is 3,
        // half-angle .15, cos about .989.
        float cos = Mathf.Cos(.5f * PlateSize(s) / s.Rx);
        foreach (var p in s.Patches)
        {
            float a = rig.T - p.T0;
            // A patch counts once it is .15 s old and until it expires at 7 s.
            if (p.T && a > .15f && a < 7f && Vector3.Dot(p.D, d) > cos) return true;
        }
        return false;
    }
    /// Patch size grows with the film, capped at 4.5.
    static float PlateSize(S s) => Mathf.Min(4.5f, .3f * s.Rx);

    // ---- idle: the lens --------------------------------------------------

    /// A sweep cone from the main muzzle to the film with a disc where it meets it. The
    /// lens scans slowly and holds on the last hit for 4 s.
    static void LensSetup(ConceptRig rig, S s)
    {
        // The scan starts from the rig's current yaw.
        s.Scan = rig.Yaw;
        var cm = ConceptFx.Additive(ConeTex());
        if (cm)
        {
            s.Keep.Kept.Add(cm);
            s.ConeMat = cm;
            // The cone is not parented to the rig; its keeper owns it, and Lens places it in world
            // space each tick.
            s.Cone = WeaponFx.Piece(ConeMesh(), cm, null);
            s.Cone.name = "BubbleCone";
            Own(s, s.Cone.gameObject);
        }
        // The disc is made only when the shared soft texture exists.
        var dm = ConceptFx.Soft ? ConceptFx.Additive(ConceptFx.Soft) : null;
        if (dm)
        {
            s.Keep.Kept.Add(dm);
            s.DiscMat = dm;
            var go = ConceptFx.Card(dm, null);
            if (go is not null) { Own(s, go); s.Disc = go.transform; }
        }
    }
    static void Lens(ConceptRig rig, S s, float dt)
    {
        // the lens rests on the hit for 4 s, then scans again
        if (rig.T - s.HitT > 4)
        {
            // On leaving a hold, the scan restarts from the yaw where the hit left the weapon, so
            // it does not jump.
            if (s.Hold) { s.Hold = false; s.Scan = rig.Yaw; } // let go in place
            // Scans at 9 degrees per second, wrapped into 0–360.
            s.Scan = Mathf.Repeat(s.Scan + 9f * dt, 360f);
            // Aims at a point .6 Rx out from the eye, 8° above the horizon.
            rig.AimAt(rig.Eye + rig.Dir(s.Scan, 8f) * (.6f * s.Rx));
        }
        s.Flare = Mathf.Max(0, s.Flare - dt * 3f);
        bool on = s.Seen && s.Mz >= 0;
        // Cone and disc hide when the dome is unseen or there is no muzzle.
        Show(s.Cone, on); Show(s.Disc, on);
        if (!on) return;
        var origin = From(rig, s.Mz);
        var far = Far(s, origin, Along(rig, s.Mz));   // exit wall — so the cone can never overshoot it
        var dir = far - origin;
        float len = dir.magnitude;
        if (s.Cone && len > .01f)
        {
            s.Cone.SetPositionAndRotation(origin, Quaternion.LookRotation(dir));
            // The cone mesh is one unit long, so scaling z by len stretches it exactly to the exit
            // point while its width stays fixed.
            s.Cone.localScale = new Vector3(1, 1, len);
            // Cone brightness is .2 at rest and up to .6 right after a hit, as Flare decays 3 per
            // second.
            ConceptFx.Tint(s.ConeMat, 0xBFEFFF, .2f + .4f * s.Flare);
        }
        if (s.Disc)
        {
            s.Disc.SetPositionAndRotation(far, Quaternion.LookRotation(FilmNormal(s, far)));
            // Disc size grows with the film, e.g. 3 at Rx 10.
            s.Disc.localScale = Vector3.one * (.3f * s.Rx);
            ConceptFx.Tint(s.DiscMat, s.L.Lit, .2f * (.55f + .6f * s.Flare));
        }
    }
    /// Snaps the lens onto the hit and flares the cone.
    static void LensHit(ConceptRig rig, S s, Vector3 at, Vector3 n)
    {
        rig.AimAt(at);
        // HitT starts the 4 s hold; Hold lets Lens know to resync the scan when it ends.
        s.HitT = rig.T; s.Hold = true; s.Flare = 1f;
        if (s.Seen && s.Mz >= 0) ConceptFx.Beam(From(rig, s.Mz), at, new FxOpt
        {
            Color = Foam, Width = .1f, Life = .18f, Alpha = .8f
        });
    }

    // ---- helpers ---------------------------------------------------------

    static float Sm(float k) => ConceptRig.Smooth(k);
    /// <summary>
    /// Callers must pass a valid muzzle index; every caller checks for -1 first.
    /// </summary>
    static Vector3 From(ConceptRig rig, int i) => rig.At(rig.MuzzleData[i].Part, rig.MuzzleData[i].P);
    /// <summary>
    /// Direction of the muzzle in world space, normalised.
    /// </summary>
    static Vector3 Along(ConceptRig rig, int i) => rig.Turn(rig.MuzzleData[i].Part, rig.MuzzleData[i].D).normalized;
    static void Show(Transform t, bool on)
    {
        // Only changes the active state when it differs, and ignores missing transforms.
        if (t && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
    }
    static void Own(S s, GameObject go)
    {
        // Without a keeper the object is destroyed at once instead of being left unowned.
        if (s.Keep) { s.Keep.Kept.Add(go); return; }
        Object.Destroy(go);
    }
    /// Point on a ring of radius `r` at height `y`, `deg` degrees round.
    static Vector3 Round(float deg, float r, float y)
    {
        // The angle is negated: 0° gives (0, y, r) and positive degrees run towards negative x.
        float a = -deg * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);
    }

    // ---- textures and meshes ---------------------------------------------

    static Material SoapMat()
    {
        // Built once and shared by every rig, not owned by any keeper.
        if (_soap) return _soap;
        if (!_soapTex) _soapTex = Bake(64, 64, Soap);
        _soap = ConceptFx.Additive(_soapTex);
        if (_soap) ConceptFx.Tint(_soap, Foam, .9f);
        return _soap;
    }
    static Material PlateMat()
    {
        if (_plate) return _plate;
        // Hexagon texture for the patches, drawn with alpha blending and a brass tint.
        if (!_plateTex) _plateTex = Bake(64, 64, Hex);
        _plate = ConceptFx.Alpha(_plateTex);
        if (_plate) ConceptFx.Tint(_plate, 0xE2B864, .55f);
        return _plate;
    }
    static Texture2D ConeTex()
    {
        // A 4 by 128 strip; only its height varies.
        if (!_coneTex) _coneTex = Bake(4, 128, ConeFade);
        return _coneTex;
    }
    /// Fills a texture from f(x, y), both in -1..1.
    static Texture2D Bake(int w, int h, System.Func<float, float, Color> f)
    {
        // Sampled at pixel centres: for w 64, x 0 maps to −.984 and x 63 to .984.
        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                px[y * w + x] = f((x + .5f) / w * 2 - 1, (y + .5f) / h * 2 - 1);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "ConceptBubble" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(px);
        // No mipmaps are generated, and the pixel copy is released after upload.
        tex.Apply(false, true);
        return tex;
    }
    /// Soap bubble: clear middle, iridescent rim, one highlight.
    static Color Soap(float x, float y)
    {
        // Outside the unit disc is fully clear.
        float r = Mathf.Sqrt(x * x + y * y);
        if (r >= 1) return Color.clear;
        // rim is 0 at the centre and 1 at the edge, rising steeply near it.
        float rim = 1 - Mathf.Sqrt(1 - r * r);
        // Faint middle, strong rim; the edge fades out over the last 5% of the radius.
        float a = (.1f + .9f * rim * rim) * Mathf.Clamp01((1 - r) * 20);
        // The hue shifts with the rim, blended up to 45% over white.
        Color c = Color.Lerp(Color.white, Color.HSVToRGB(Mathf.Repeat(.5f + .7f * rim, 1), 1, 1), .45f * rim);
        // A tight highlight at upper left, (−.36, .4).
        float hi = .9f * Mathf.Exp(-((x + .36f) * (x + .36f) + (y - .4f) * (y - .4f)) / .01f);
        c = Color.Lerp(c, Color.white, hi);
        a = Mathf.Max(a, hi);
        // Colour is multiplied by alpha before returning.
        return new Color(c.r * a, c.g * a, c.b * a, a);
    }
    /// Hexagon with a brighter edge.
    static Color Hex(float x, float y)
    {
        // Hexagon distance: 1 on the edges, flat top and bottom at |y| .866.
        float d = Mathf.Max(Mathf.Abs(x) * .866f + Mathf.Abs(y) * .5f, Mathf.Abs(y)) / .866f;
        if (d >= 1) return Color.clear;
        // Alpha .4 inside, brightening to 1 between d .82 and .9, then fading to 0 at the edge.
        return new Color(1, 1, 1, Mathf.Lerp(.4f, 1, Mathf.Clamp01((d - .82f) / .08f)) * Mathf.Clamp01((1 - d) * 30));
    }
    static Color ConeFade(float x, float y)
    {
        // u is 1 at the mesh's near end (v 0) and 0 at the far end.
        float u = .5f - .5f * y;
        // Bright near the muzzle, dimmer along the cone, with a narrow bright band at the far rim.
        float v = Mathf.Min(1, .18f + .55f * Mathf.Pow(u, 2.2f) + .3f * Mathf.Exp(-(u / .07f) * (u / .07f)));
        return new Color(v, v, v, v);
    }
    /// Six dashes of a thin tube ring.
    static Mesh DashMesh()
    {
        // Built once and shared by every ward ring.
        if (_dash) return _dash;
        var v = new List<Vector3>();
        var tri = new List<int>();
        for (int seg = 0; seg < 6; seg++)
        {
            int b0 = v.Count;
            for (int j = 0; j <= 10; j++)
            {
                // Each dash spans .62 radians of its 60° sector, leaving a gap before the next.
                float a = seg * Tau / 6f + .62f * j / 10f;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                for (int k = 0; k < 4; k++)
                {
                    float b = k * Tau / 4f;
                    // A four-sided tube of radius .015 around a ring of radius .336.
                    v.Add(dir * (.336f + .015f * Mathf.Cos(b)) + Vector3.up * (.015f * Mathf.Sin(b)));
                }
            }
            for (int j = 0; j < 10; j++)
                for (int k = 0; k < 4; k++)
                {
                    int p = b0 + j * 4 + k, q = b0 + j * 4 + (k + 1) % 4;
                    // Two triangles join side k of one cross-section to the next; the modulo
                    // closes the tube.
                    tri.AddRange(new[] { p, p + 4, q, q, p + 4, q + 4 });
                }
        }
        _dash = new Mesh { name = "ConceptBubbleWard" };
        _dash.SetVertices(v);
        _dash.colors32 = White(v.Count);
        _dash.SetTriangles(tri, 0);
        _dash.RecalculateBounds();
        return _dash;
    }
    /// Open cone along +Z, unit length.
    static Mesh ConeMesh()
    {
        // Built once and shared.
        if (_cone) return _cone;
        // 25 vertex pairs; the last repeats the first so the UV seam can reach 1.
        var v = new Vector3[50];
        var uv = new Vector2[v.Length];
        // 24 quads of two triangles each, 144 indices.
        var tri = new int[144];
        for (int i = 0; i <= 24; i++)
        {
            float a = i * Tau / 24f, c = Mathf.Cos(a), sn = Mathf.Sin(a);
            v[2 * i] = new Vector3(.34f * c, .34f * sn, 0);
            // Radius .34 at the muzzle widening to 2.2 at the far end.
            v[2 * i + 1] = new Vector3(2.2f * c, 2.2f * sn, 1);
            uv[2 * i] = new Vector2(i / 24f, 0);
            uv[2 * i + 1] = new Vector2(i / 24f, 1);
            // The last pair only closes the seam and adds no quad.
            if (i == 24) continue;
            int t = 6 * i, b = 2 * i;
            tri[t] = b; tri[t + 1] = b + 1; tri[t + 2] = b + 2;
            tri[t + 3] = b + 2; tri[t + 4] = b + 1; tri[t + 5] = b + 3;
        }
        _cone = new Mesh { name = "ConceptBubbleCone", vertices = v, uv = uv, colors32 = White(v.Length), triangles = tri };
        _cone.RecalculateBounds();
        return _cone;
    }
    static Color32[] White(int n)
    {
        var c = new Color32[n];
        // Opaque white vertex colours, so the material tint alone sets the colour.
        for (int i = 0; i < n; i++) c[i] = new Color32(255, 255, 255, 255);
        return c;
    }
}
