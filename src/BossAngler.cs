/*
 * Poses an anglerfish boss procedurally. Move records when scripted events start or end, in
 * Time.time seconds. Poser turns one Motion snapshot into a rotation for each rig node plus a
 * vertical body bob, and it skips any named node the rig lacks. It hangs the lure and the decoy
 * from the jointed rod so their tips clear the fang tips, and the decoy also keeps its distance
 * from the lure's bulb. Moments runs the same Poser over fixed sample Motions to build preview
 * poses, and Bulbs swaps glowing lure materials for one dark material, then later puts the saved
 * originals back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo
{
    /// The angler boss: a fish body with a jointed three-piece rod that
    /// carries a glowing lure and a trailing decoy. Poses are built
    /// procedurally from swim, turn and event timers; the lure's bulbs go
    /// dark during a blackout.
    public class BossAngler : MonoBehaviour, BossRig.IMoves
    {
        /// Widest mouth angle, degrees.
        public const float JawMost = 50f;

        private BossRig _rig;
        private BossBody _look;
        private Poser _poser;
        /// <summary>
        /// World position captured in Start.
        /// </summary>
        private Vector3 _last;
        private Vector3 _vel;
        private Vector2 _swing;
        private Vector2 _swingVel;
        /// <summary>
        /// Heading in radians, set from Heading() in Start.
        /// </summary>
        private float _yaw;
        private float _spin;
        private float _swim;
        private float _beat;
        private float _drawn;
        private float _lure;
        /// <summary>
        /// Event times in Time.time seconds; the starting values lie in the past, so at startup no
        /// lure, flash, lunge, gulp or blackout reads as running.
        /// </summary>
        private float _lureFor = -9f;
        private float _flashAt = -99f;
        private float _lungeAt = -99f;
        /// <summary>
        /// Lunge length in seconds; Move keeps it at 0.2 or more, and 0.7 matches the duration the
        /// preview poses use.
        /// </summary>
        private float _lungeFor = 0.7f;
        private float _gulpAt = -99f;
        private float _darkFor = -9f;

        /// One pose's inputs.
        public struct Motion
        {
            /// Seconds into the loop.
            public float T;
            /// <summary>
            /// Swim phase in radians, fed to Sin for the body, tail and fin sway.
            /// </summary>
            public float Swim;
            /// <summary>
            /// Stroke strength; Pose clamps it to 0..1, and it scales bob, tail whip and fin tuck.
            /// </summary>
            public float Beat;
            /// Body velocity, forward is +Z.
            public Vector3 Vel;
            /// <summary>
            /// Turn rate, clamped by Pose to ±1.6 before it bends the rod, fins and tail.
            /// </summary>
            public float Spin;
            /// Lure heading.
            public Vector3 Up;
            /// <summary>
            /// Drawn and Lure are weights clamped to 0..1 in Pose; Drawn with little Lure opens the
            /// jaw wide.
            /// </summary>
            public float Drawn;
            public Vector2 Swing;
            public float Lure;
            /// <summary>
            /// Seconds since each event; Flash at 1.2 or more and Gulp at 0.9 or more have no
            /// effect.
            /// </summary>
            public float Flash;
            public float Lunge;
            /// <summary>
            /// Lunge duration in seconds; zero or less switches the snap off.
            /// </summary>
            public float LungeFor;
            public float Gulp;
            /// <summary>
            /// Second phase: faster tempo, quicker chomp, wider resting jaw and an extra chatter.
            /// </summary>
            public bool Second;
        }

        /// <summary>
        /// Original material arrays of each renderer whose glowing slots are swapped out, so Bulbs
        /// can put them back.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> _lit = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Dark material shared by every swapped slot, made on the first blackout and reused after
        /// that.
        /// </summary>
        private Material _dead;

        /// <summary>
        /// Bulb tip offset in the lure node's frame; Hang uses its direction as the part's pointing
        /// axis and its length as the reach.
        /// </summary>
        public static readonly Vector3 Bulb = new Vector3(0f, -0.42f, 0.02f);
        /// <summary>
        /// Same as Bulb, for the decoy node.
        /// </summary>
        public static readonly Vector3 DecoyBulb = new Vector3(-0.7f, -1.08f, 0.4f);
        /// <summary>
        /// Pitch axis for the left pectoral fin; the right fin gets the mirrored rotation.
        /// </summary>
        private static readonly Vector3 FinWay = new Vector3(-0.343f, -0.386f, -0.857f);
        /// <summary>
        /// Rod pitches in degrees for pieces A, B and C, at rest (Held) and fully luring (Reach);
        /// Pose blends between them by the lure weight.
        /// </summary>
        public static readonly float[] Held = { -5f, -8f, -10f };
        public static readonly float[] Reach = { 12f, -16f, -20f };
        /// Fang tips, (x, height) from the jaw; the rod keeps its lure above them.
        private static readonly Vector2[] Fangs =
        {
            new Vector2(0.2f, 3.29f),
            new Vector2(0.5f, 3.44f),
            new Vector2(0.97f, 3.01f),
            new Vector2(1.17f, 2.99f)
        };

        /// <summary>
        /// Event args arrive in milliseconds and are turned into seconds; keys not listed are
        /// ignored.
        /// </summary>
        public void Move(FxEvent e)
        {
            float now = Time.time;
            switch (e.Key)
            {
                case "angler.lure":
                    _lureFor = now + e.Arg / 1000f;
                    return;
                case "angler.flash":
                    _flashAt = now;
                    // A flash cuts a running lure short, to end at most 0.3 s later, but never
                    // extends one.
                    _lureFor = Mathf.Min(_lureFor, now + 0.3f);
                    return;
                case "angler.lunge":
                    _lungeAt = now;
                    _lungeFor = Mathf.Max(0.2f, e.Arg / 1000f);
                    return;
                case "angler.gulp":
                    _gulpAt = now;
                    return;
                case "angler.blackout":
                    _darkFor = now + e.Arg / 1000f;
                    return;
            }
        }

        /// Named sample poses for the rig preview.
        public static IEnumerable<BossRig.Moment> Moments(List<BossRig.Node> nodes)
        {
            var poser = new Poser(nodes);
            var moments = new List<(string Name, Motion Motion, float Nose)>();

            // Unit heading tilted from +Y toward +Z by nose degrees; nose 0 points straight up.
            Vector3 Facing(float nose) =>
                new Vector3(0f, Mathf.Cos(nose * Mathf.Deg2Rad), Mathf.Sin(nose * Mathf.Deg2Rad));
            // Flash, Lunge and Gulp at 99 zero out those effects: glare needs Flash under 1.2,
            // snap ends once 99/0.7 passes 1.6, and every gulp term ends at 0.9.
            Motion At(float t, float nose) =>
                new Motion { T = t, Up = Facing(nose), Flash = 99f, Lunge = 99f, LungeFor = 0.7f, Gulp = 99f };
            void Add(string name, float nose, Motion m) => moments.Add((name, m, nose));

            Motion rest = At(0.6f, 0f);
            Add("rest", 0f, rest);

            Motion swim = At(1.1f, 0f);
            swim.Swim = 1.3f;
            swim.Beat = 1f;
            swim.Vel = new Vector3(0f, 0f, 4f);
            swim.Swing = new Vector2(-14f, 0f);
            Add("swim", 0f, swim);

            Motion turn = At(1.9f, 0f);
            turn.Swim = 2.4f;
            turn.Beat = 0.6f;
            turn.Vel = new Vector3(0f, 0f, 2.5f);
            turn.Spin = 1.3f;
            turn.Swing = new Vector2(-4f, -20f);
            Add("turn", 0f, turn);

            Motion lure = At(3.37f, 14f);
            lure.Lure = 1f;
            lure.Drawn = 1f;
            Add("lure", 14f, lure);

            // Flash 0.06 gives glare ≈ e^-0.27 × 1 × cos 0.54 ≈ 0.65, so rod piece A pitches about
            // 4.6° lower and the lure swing's x drops by about 18°.
            Motion flash = At(3.5f, -4f);
            flash.Lure = 0.7f;
            flash.Drawn = 0.8f;
            flash.Flash = 0.06f;
            Add("flash", -4f, flash);

            Motion drawn = At(4.1f, 12f);
            drawn.Drawn = 1f;
            Add("drawn", 12f, drawn);

            // Lunge 0.3 of 0.7 s gives eaten ≈ 0.43, which is under 0.62, so snap and shut are
            // both 1 and the jaw sits at JawMost.
            Motion lunge = At(4.5f, 0f);
            lunge.Swim = 0.6f;
            lunge.Beat = 1f;
            lunge.Vel = new Vector3(0f, 0f, 30f);
            lunge.Drawn = 0.5f;
            lunge.Lunge = 0.3f;
            lunge.Swing = new Vector2(-38f, 0f);
            Add("lunge", 0f, lunge);

            // Lunge 0.9 of 0.7 s puts eaten at ≈ 1.29, so snap ≈ 0.54 drags the jaw toward shut;
            // Gulp 0.5 gives pant ≈ 0.95 and gulping ≈ 0.66.
            Motion gulp = At(4.8f, 0f);
            gulp.Swim = 2f;
            gulp.Beat = 0.8f;
            gulp.Lunge = 0.9f;
            gulp.Gulp = 0.5f;
            Add("gulp", 0f, gulp);

            // T 8.0857 lands 0.2857 s into the 2.6 s chatter cycle, where cos(echo·14π) ≈ 1, so
            // about 11° × sin(0.41π) ≈ 10.5° comes off the jaw.
            Motion night = At(8.0857f, 0f);
            night.Second = true;
            night.Swing = new Vector2(4f, 22f);
            Add("night", 0f, night);

            foreach (var (name, m, nose) in moments)
            {
                poser.Pose(in m);
                // Pose overwrites poser.Rot on every call, so each moment needs its own arrays.
                var ats = new Vector3[nodes.Count];
                var rots = new Quaternion[nodes.Count];
                for (int i = 0; i < nodes.Count; i++)
                {
                    // Rest times posed rotation, the same composition Poser uses internally; only
                    // the body node takes the bob offset.
                    rots[i] = nodes[i].Rest * poser.Rot[i];
                    ats[i] = nodes[i].At + (nodes[i].Name == "Body" ? poser.Bob : Vector3.zero);
                }
                // The root turns about the right axis by minus the sample's nose angle.
                yield return new BossRig.Moment
                {
                    Name = name,
                    Root = BossRig.Turn(Vector3.right, -nose),
                    Turn = rots,
                    At = ats
                };
            }
        }

        private void Start()
        {
            _rig = GetComponent<BossRig>();
            _look = GetComponent<BossBody>();
            // Without a rig there are no nodes to pose, so the component turns itself off and
            // leaves the fields below unset.
            if (!_rig)
            {
                enabled = false;
                return;
            }
            _poser = new Poser(_rig.Nodes);
            _last = transform.position;
            _yaw = Heading();
        }

        private float Heading()
        {
            // Yaw about +Y in radians: 0 when facing +Z and positive toward +X, so facing +X gives
            // π/2.
            return Mathf.Atan2(transform.forward.x, transform.forward.z);
        }

        private Renderer PartOf(string node)
        {
            BossRig.Node part = _rig[node];
            // A missing node or model gives null.
            if (part == null || !part.Model) return null;
            return part.Model.GetComponent<Renderer>();
        }

        private static bool Glows(Material m)
        {
            // A material counts as glowing when its emission keyword is on.
            return m && m.IsKeywordEnabled("_EMISSION");
        }

        /// Swaps the lure's glowing materials for a dark one during a
        /// blackout and puts the originals back afterwards.
        private void Bulbs(bool dark)
        {
            Renderer lure = PartOf("Lure");
            if (!lure) return;
            // The dark material is made once, and if the lure carries an OwnMaterials list it is
            // added there too.
            if (dark && !_dead)
            {
                _dead = Models.Make(new Color(0.1f, 0.13f, 0.17f), default);
                var own = lure.GetComponent<Models.OwnMaterials>();
                if (own != null) own.Mats.Add(_dead);
            }
            // Bulb colors come from the lure's slots that glow or already hold the dark material;
            // only indices present in both arrays are read.
            var bulbs = new List<Color>();
            Material[] gets = lure.sharedMaterials;
            Color[] gots = Models.ColorsOf(lure);
            for (int i = 0; i < gets.Length && i < gots.Length; i++)
                if (gets[i] == _dead || Glows(gets[i])) bulbs.Add(gots[i]);
            // The decoy only darkens the glowing slots that share a bulb color.
            foreach (Renderer r in new[] { lure, PartOf("Decoy") })
            {
                if (!r) continue;
                Material[] mats = r.sharedMaterials;
                // A renderer that already holds the dark material counts as swapped, so repeated
                // dark calls leave it alone.
                bool swapped = _dead && Array.IndexOf(mats, _dead) >= 0;
                if (dark && !swapped)
                {
                    // The copy is taken before any slot is overwritten, so it keeps the original
                    // materials.
                    var mine = (Material[])mats.Clone();
                    Color[] cs = Models.ColorsOf(r);
                    bool any = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (!Glows(mats[i])) continue;
                        // On the decoy, a glowing slot darkens only if its color is one of the
                        // lure's bulb colors; slots past the color list stay lit.
                        if (!ReferenceEquals(r, lure) && (i >= cs.Length || !bulbs.Contains(cs[i])))
                            continue;
                        mats[i] = _dead;
                        any = true;
                    }
                    // Originals are saved and the edited array assigned back only when a slot
                    // changed.
                    if (any)
                    {
                        _lit[r] = mine;
                        r.sharedMaterials = mats;
                    }
                }
                else if (!dark && _lit.TryGetValue(r, out Material[] mine))
                {
                    // Restores only while the dark material is still on the renderer, and drops
                    // the saved entry either way.
                    if (swapped) r.sharedMaterials = mine;
                    _lit.Remove(r);
                }
            }
        }

        /// Turns a Motion into per-node rotations and a body bob.
        public sealed class Poser
        {
            /// <summary>
            /// Posed rotation for each node, applied on top of its Rest; identity means the rest
            /// pose.
            /// </summary>
            public readonly Quaternion[] Rot;
            public Vector3 Bob;

            private readonly IList<BossRig.Node> _nodes;
            private readonly int _body;
            private readonly int _jaw;
            private readonly int _lure;
            private readonly int _decoy;
            private readonly int _dorsal;
            private readonly int _anal;
            private readonly int _tail;
            private readonly int _tailFin;
            /// <summary>
            /// Rod pieces A, B and C and the left and right fins; any index is -1 when the rig
            /// lacks that node.
            /// </summary>
            private readonly int[] _rod = new int[3];
            private readonly int[] _fin = new int[2];
            /// <summary>
            /// Index of each node's parent, or -1 when the parent name matches no node.
            /// </summary>
            private readonly int[] _parent;

            public Poser(IList<BossRig.Node> nodes)
            {
                int Find(string name)
                {
                    for (int i = 0; i < nodes.Count; i++)
                        if (nodes[i].Name == name) return i;
                    return -1;
                }

                _nodes = nodes;
                Rot = new Quaternion[nodes.Count];
                for (int i = 0; i < Rot.Length; i++) Rot[i] = Quaternion.identity;
                _body = Find("Body");
                _jaw = Find("Jaw");
                _lure = Find("Lure");
                _decoy = Find("Decoy");
                _dorsal = Find("Dorsal");
                _anal = Find("Anal");
                _tail = Find("Tail");
                _tailFin = Find("TailFin");
                for (int i = 0; i < 3; i++) _rod[i] = Find("Rod" + "ABC"[i]);
                _fin[0] = Find("FinL");
                _fin[1] = Find("FinR");
                _parent = new int[nodes.Count];
                for (int i = 0; i < nodes.Count; i++) _parent[i] = Find(nodes[i].Parent);
            }

            private void Set(int node, Quaternion q)
            {
                // Writes to a missing node (-1) are ignored.
                if (node >= 0) Rot[node] = q;
            }

            private Quaternion Local(int node)
            {
                // A missing node acts as identity.
                return node >= 0 ? _nodes[node].Rest * Rot[node] : Quaternion.identity;
            }

            private static Quaternion Turn(Vector3 axis, float deg)
            {
                return BossRig.Turn(axis, deg);
            }

            private static Quaternion Conj(Quaternion q)
            {
                // Conjugate, which is the inverse for a unit quaternion.
                return new Quaternion(-q.x, -q.y, -q.z, q.w);
            }

            private static float Ease(float k)
            {
                k = Mathf.Clamp01(k);
                // Smoothstep on 0..1: 0.25 → 0.156, 0.5 → 0.5, 1 → 1.
                return k * k * (3f - 2f * k);
            }

            /// Shortest rotation taking a onto b (both unit length).
            private static Quaternion Onto(Vector3 a, Vector3 b)
            {
                // Half-angle construction: the axis comes from the cross product and w from 1 +
                // cos, then it is normalised; a = b gives (0,0,0,2), which becomes identity.
                Vector3 c = Vector3.Cross(a, b);
                float w = 1f + Vector3.Dot(a, b);
                // Nearly opposite vectors have no unique axis, so a half turn is taken about an
                // axis perpendicular to a, crossing with right unless a lies close to the x axis.
                if (w < 1e-05f)
                    return Turn(Mathf.Abs(a.x) < 0.9f ? Vector3.Cross(a, Vector3.right) : Vector3.Cross(a, Vector3.up), 180f);
                float len = Mathf.Sqrt(c.sqrMagnitude + w * w);
                return new Quaternion(c.x / len, c.y / len, c.z / len, w / len);
            }

            /// Hangs a part from its parent so it points along the swung
            /// heading, kept clear of the fangs and, if asked, at least
            /// `apart` away from `shun`.
            private Quaternion Hang(int node, Quaternion parent, Vector3 way, Vector3 up,
                Vector2 swing, float radius, Vector3 shun = default, float apart = 0f)
            {
                float length = way.magnitude;
                way /= length;
                // The rest direction is tilted from +Y onto the heading, rolled about forward by
                // swing.y, then pitched about right by -swing.x.
                Vector3 aim = Turn(Vector3.right, -swing.x) * (Turn(Vector3.forward, swing.y) * (Onto(Vector3.up, up.normalized) * way));
                Quaternion body = Local(_body);
                // Pivot and aim are both taken in the body's frame, where the fang clearance is
                // measured.
                Vector3 root = Place(node, Vector3.zero);
                Vector3 dir = OffFangs(Conj(body) * aim, root, length, radius);
                // At most two rounds; each one searches for the smallest roll about forward, 0 to
                // 60°, that keeps the tip apart from shun, then lifts it off the fangs again,
                // which can bring it close once more.
                for (int tries = 0; tries < 2 && apart > 0f && (root + dir * length - shun).magnitude < apart; tries++)
                {
                    float lo = 0f, hi = 60f;
                    for (int i = 0; i < 10; i++)
                    {
                        float mid = 0.5f * (lo + hi);
                        // Ten halvings of 60° leave the angle within about 0.06°; hi always holds
                        // a passing angle, or 60.
                        if ((root + Turn(Vector3.forward, -mid) * dir * length - shun).magnitude >= apart) hi = mid;
                        else lo = mid;
                    }
                    dir = OffFangs(Turn(Vector3.forward, -hi) * dir, root, length, radius);
                }
                // Back out of the body frame and into the parent's and the node's rest frames, so
                // Rest times the result carries the rest offset onto the chosen direction.
                return Onto(way, Conj(_nodes[node].Rest) * (Conj(parent) * (body * dir)));
            }

            /// Pitches a direction up until its tip clears the fangs.
            private Vector3 OffFangs(Vector3 d, Vector3 at, float length, float radius)
            {
                // The tip's distance from the jaw's x axis, its radius around the hinge line; it
                // reads at after the shift below, since local functions capture the variable.
                float Far(Vector3 v)
                {
                    Vector3 tip = at + v * length;
                    return Mathf.Sqrt(tip.y * tip.y + tip.z * tip.z);
                }

                if (_jaw >= 0) at = at - _nodes[_jaw].At;
                float clear = Clear((at + d * length).x, radius);
                // Directions that already clear are returned unchanged.
                if (Far(d) >= clear) return d;
                // Twelve halvings over 0..90° of pitch land within about 0.02°; if even 90° fails,
                // the full 90° is used.
                float lo = 0f, hi = 90f;
                for (int i = 0; i < 12; i++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (Far(Turn(Vector3.right, -mid) * d) >= clear) hi = mid;
                    else lo = mid;
                }
                return Turn(Vector3.right, -hi) * d;
            }

            private static float Clear(float x, float radius)
            {
                float floor = 2.8f + radius;
                foreach (Vector2 fang in Fangs)
                {
                    // Side distance to a fang tip, mirrored across x = 0 and shrunk by a 0.06
                    // margin; within radius, the tip must sit a sphere's height above that fang.
                    // For x 0.5 and radius 0.3, the fang at 0.5 needs 3.74, the one at 0.2 needs
                    // 3.29 + 0.18 = 3.47, the one at 0.97 is too far off, so the result is 3.84.
                    float gap = Mathf.Max(0f, Mathf.Abs(Mathf.Abs(x) - fang.x) - 0.06f);
                    if (gap < radius)
                        floor = Mathf.Max(floor, fang.y + Mathf.Sqrt(radius * radius - gap * gap));
                }
                return floor + 0.1f;
            }

            /// A point in a node's frame, carried up to the body's frame.
            private Vector3 Place(int node, Vector3 p)
            {
                // Walks upward, applying each node's offset and rotation until it reaches the
                // body, whose own rotation is left out; a node outside the body's chain is carried
                // up to the root.
                int i = node;
                while (i >= 0 && i != _body)
                {
                    p = _nodes[i].At + Local(i) * p;
                    i = _parent[i];
                }
                return p;
            }

            public void Pose(in Motion m)
            {
                // The second phase speeds every beat-driven sway by 1.35.
                float tempo = m.Second ? 1.35f : 1f;
                float beat = m.T * tempo;
                float bob = Mathf.Clamp01(m.Beat);
                float drawn = Mathf.Clamp01(m.Drawn);
                float lured = Mathf.Clamp01(m.Lure);
                float eager = drawn * (1f - lured);
                // Lunge progress as a fraction of its duration; a duration of zero or less counts
                // as long finished.
                float eaten = m.LungeFor > 0f ? m.Lunge / m.LungeFor : 99f;
                // Snap is full for the whole lunge and fades over the next 0.6 of its length, so
                // eaten 1.3 gives 1 - Ease(0.5) = 0.5.
                float snap = eaten < 1f ? 1f : eaten < 1.6f ? 1f - Ease((eaten - 1f) / 0.6f) : 0f;
                float gulp = m.Gulp;
                // Gulp timeline in seconds: the jaw gapes open by 0.14 and shuts by 0.24, then a
                // half-sine pant runs to 0.9 while the gulp weight eases off.
                float gape = gulp < 0.14f ? Ease(gulp / 0.14f)
                    : gulp < 0.24f ? 1f - Ease((gulp - 0.14f) / 0.1f) : 0f;
                float pant = gulp >= 0.24f && gulp < 0.9f ? Mathf.Sin((gulp - 0.24f) / 0.66f * Mathf.PI) : 0f;
                float gulping = gulp < 0.24f ? 1f : gulp < 0.9f ? 1f - Ease((gulp - 0.24f) / 0.66f) : 0f;
                // The flash ramps in over 0.05 s, decays as e^-4.5t, wobbles with cos 9t and is
                // zero from 1.2 s.
                float glare = m.Flash < 1.2f
                    ? Mathf.Exp(-4.5f * m.Flash) * Mathf.Min(1f, m.Flash / 0.05f)
                      * Mathf.Cos(m.Flash * 9f) : 0f;
                // Tail whip amplitude runs from 4° at rest to 17° at full stroke.
                float whip = Mathf.Clamp(4f + 13f * bob, 0f, 17f);

                Set(_body, Turn(Vector3.up, -0.12f * whip * Mathf.Sin(m.Swim))
                    * Turn(Vector3.right, -6f * pant + 0.7f * Mathf.Sin(beat * 0.5f)));
                Bob = new Vector3(0f, 0.03f * Mathf.Sin(beat * 1.3f) + 0.05f * pant, 0f);

                // Idle chomp, quicker in the second phase.
                float period = m.Second ? 3.4f : 5.6f;
                // Time within the chomp period: the jaw opens over 0.9 s, closes by 2.2 s, then
                // rests.
                float idle = Mathf.Repeat(m.T / period, 1f) * period;
                float chomp = idle < 0.9f ? Ease(idle / 0.9f)
                    : idle < 2.2f ? 1f - Ease((idle - 0.9f) / 1.3f) : 0f;
                float fang = (m.Second ? 17f : 13f) + 11f * chomp + 1.5f * Mathf.Sin(beat * 1.1f);
                // Pulled toward JawMost by eager, plus 30% while drawn and luring; drawn 1 with
                // lure 0 opens the jaw fully.
                fang += (JawMost - fang) * Mathf.Clamp01(eager + 0.3f * drawn * lured);

                if (snap > 0f)
                {
                    // The jaw is held at JawMost until 62% of the lunge and shut by 78%; snap
                    // weighs this against the current angle.
                    float shut = eaten < 0.62f ? 1f : eaten < 0.78f ? 1f - Ease((eaten - 0.62f) / 0.16f) : 0f;
                    fang += (JawMost * shut - fang) * snap;
                }
                // During a gulp the gape curve takes over, peaking at 46°.
                if (gulping > 0f)
                    fang += (46f * gape - fang) * gulping;

                if (m.Second)
                {
                    // For the first 0.7 s of every 2.6 s, a 7 Hz flutter under a half-sine
                    // envelope takes up to 11° off.
                    float echo = Mathf.Repeat(m.T / 2.6f, 1f) * 2.6f;
                    if (echo < 0.7f)
                        fang -= Mathf.Min(fang, 11f) * (0.5f + 0.5f * Mathf.Cos(echo * 2f * Mathf.PI * 7f)) * Mathf.Sin(echo / 0.7f * Mathf.PI);
                }

                Set(_jaw, Turn(Vector3.right, Mathf.Clamp(fang, 0f, JawMost)));

                // Forward speed leans the rod: 6 units/s gives 9°, and backward lean is capped at
                // -3.6°.
                float yaw = Mathf.Clamp(m.Vel.z / 6f, -0.4f, 1f) * 9f;
                float dart = Mathf.Clamp(m.Spin, -1.6f, 1.6f) * 6f;
                // Lure twitch: a fast shake gated by a slower positive sine, only while luring.
                float stash = lured * Mathf.Sin(beat * 7.5f) * Mathf.Max(0f, Mathf.Sin(beat * 1.9f));
                // Each rod piece lags and sways a bit more than the one below it.
                for (int i = 0; i < 3; i++)
                {
                    // Higher pieces lag in phase and sway wider; the top piece gets the most
                    // twitch and flash recoil.
                    float lag = 0.8f * i;
                    float give = 1f + 0.5f * i;
                    float pitch = Held[i] + (Reach[i] - Held[i]) * lured
                        + give * (1.6f * Mathf.Sin(beat * 0.9f - lag) + 0.8f * Mathf.Sin(beat * 2.3f - 1.4f * lag))
                        - yaw * (0.35f + 0.3f * i)
                        + stash * (i == 2 ? 5f : 1.5f)
                        - glare * (7f + 4.5f * i)
                        + 2f * pant;
                    float turn = give * 2.2f * Mathf.Sin(beat * 0.65f - lag + 1f) - dart * (0.5f + 0.3f * i);
                    Set(_rod[i], Turn(Vector3.up, turn) * Turn(Vector3.right, pitch));
                }

                // Lure swing in degrees: the requested swing plus idle drift, extra wander while
                // luring, and a pull back of 28° per unit of glare.
                Vector2 pole = m.Swing
                    + new Vector2(3f * Mathf.Sin(beat * 1.3f), 4f * Mathf.Sin(beat * 0.8f + 0.5f))
                    + lured * new Vector2(7f * Mathf.Sin(beat * 2.4f), 9f * Mathf.Sin(beat * 1.7f + 1f))
                    + new Vector2(-28f * glare, 0f);

                // Rotation through rod piece B; the lure adds piece C for its parent, while the
                // decoy uses this one as its parent.
                Quaternion hand = Local(_body) * Local(_rod[0]) * Local(_rod[1]);
                if (_lure >= 0)
                    Set(_lure, Hang(_lure, hand * Local(_rod[2]), Bulb, m.Up, pole, 0.3f));

                // The decoy trails against the lure's swing and keeps its distance from the bulb.
                Vector2 trail = new Vector2(8f, -16f) - 0.5f * pole;
                // The decoy's swing runs against half the lure's and is clamped; it reads the lure
                // bulb's position just set above, so the lure must be hung first.
                if (_decoy >= 0)
                    Set(_decoy, Hang(_decoy, hand, DecoyBulb, m.Up,
                        new Vector2(Mathf.Clamp(trail.x, -12f, 30f), Mathf.Clamp(trail.y, -40f, 0f)),
                        0.23f,
                        _lure < 0 ? default : Place(_lure, Bulb),
                        _lure >= 0 ? 0.63f : 0f));

                float cycle = beat * 2.7f;
                // Fins fold for strong strokes or a snap, but stay open while the rod is drawn.
                float tuck = Mathf.Clamp01(bob * 1.1f + snap) * (1f - drawn);

                for (int i = 0; i < 2; i++)
                {
                    // A fin flares by up to 12° only when Spin points to its side: left for
                    // negative, right for positive.
                    float spin = Mathf.Clamp((i == 0 ? -1f : 1f) * m.Spin, 0f, 1.5f) * 8f;
                    float splay = Mathf.Max(0f, (9f + 8f * Mathf.Sin(cycle)) * (1f - tuck) + 20f * drawn + 14f * pant + spin);
                    float pitch = 12f * Mathf.Cos(cycle) * (1f - tuck);
                    float twist = 5f * Mathf.Sin(cycle + 0.7f) * (1f - tuck) + 8f * drawn;
                    Quaternion rot = Turn(Vector3.up, splay)
                        * Turn(Vector3.forward, -twist)
                        * Turn(FinWay, pitch);
                    Set(_fin[i], i == 0 ? rot : BossRig.Mirror(rot));
                }

                // Turning bends the tail against the spin, and eager adds up to 16°.
                float yawedby = Mathf.Clamp(m.Spin, -1.6f, 1.6f) * 8f;
                float aimedat = 16f * eager;
                Set(_tail, Turn(Vector3.up,
                    Mathf.Clamp(whip * Mathf.Sin(m.Swim) - yawedby + aimedat, -22f, 22f)));
                // The tail fin lags the tail by 1.1 radians of swim phase and swings up to 28°.
                Set(_tailFin, Turn(Vector3.up,
                    Mathf.Clamp((6f + 16f * bob) * Mathf.Sin(m.Swim - 1.1f) - 0.6f * yawedby
                    + 0.8f * aimedat, -28f, 28f)));

                // Dorsal and anal fins sway opposite ways, the anal fin at 80% of the dorsal.
                float finned = (2.5f + 6f * bob) * Mathf.Sin(m.Swim - 0.7f);
                Set(_dorsal, Turn(Vector3.forward, finned));
                Set(_anal, Turn(Vector3.forward, -0.8f * finned));
            }
        }
    }
}
