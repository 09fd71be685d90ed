/*
 * Turns the boss's own movement into a pose each frame. LateUpdate reads position and heading
 * changes, smooths them into a body-relative velocity, a turn rate, a 0..1 walk gate and a stride
 * cycle, and passes them as a Motion to Poser.Pose. Pose fills one rotation per rig node plus a
 * body bob, and LateUpdate lays these on top of each node's rest pose. Move only sets how long the
 * shell stays up. Moments runs the same Poser on fixed Motions to produce still poses, so the
 * checks and live play share one posing path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo
{
    public partial class BossWarden : MonoBehaviour, BossRig.IMoves
    {
        // The ground the feet are planted on, in the rig's own space.
        public const float Ground = -0.94f;

        /// <summary>
        /// Only the key warden.shell has an effect: Arg divided by 1000 is how many seconds past
        /// now the shell stays held. For example, Arg 1500 puts _guardUntil 1.5 s ahead, and
        /// LateUpdate eases _guard toward 1 until then. A later event replaces the deadline rather
        /// than adding to it.
        /// </summary>
        public void Move(FxEvent e)
        {
            if (e.Key == "warden.shell") { _guardUntil = Time.time + e.Arg / 1000f; }
        }

        // The axis the fingers swing about.
        public static readonly Vector3 Hinge = new Vector3(0f, 0.768f, -0.64f);

        private BossRig _rig;
        private BossBody _look;
        private Poser _poser;
        /// <summary>
        /// _last is last frame's position; _vel is the smoothed velocity in rig units per second,
        /// expressed in the body's own axes.
        /// </summary>
        private Vector3 _last, _vel;
        /// <summary>
        /// _yaw is last frame's heading in radians, _spin the smoothed heading rate, _stride the
        /// gait cycle in [0,1), _walk a 0..1 gait fade, _guard the eased shell hold, and
        /// _guardUntil the Time.time at which the hold ends.
        /// </summary>
        private float _yaw, _spin, _stride, _walk, _guard, _guardUntil;

        /// <summary>
        /// Inputs for one Pose call: T is seconds driving the idle sines, Stride the gait cycle in
        /// [0,1), Rate cycles per second, and Walk a 0..1 fade of all gait motion; Second switches
        /// on the faster, harder timings.
        /// </summary>
        public struct Motion
        {
            public float T, Stride, Rate, Walk;
            public Vector3 Vel;
            public float Spin;          // the rider's heading rate
            public Vector3 Up;          // the body's up
            public float Guard;         // the shell being held up
            public bool Second;
        }

        // One still pose per beat; `drawn` and `slam` also pitch the root by their nose.
        public static IEnumerable<BossRig.Moment> Moments(List<BossRig.Node> nodes)
        {
            // One Poser serves every beat. Each Pose overwrites Rot and Bob, so every beat copies
            // them into fresh arrays; earlier moments keep their values even though the sequence
            // is produced lazily.
            var p = new Poser(nodes);
            foreach (var (n, m, nose) in new (string, Motion, float)[]
            {
                ("rest",    new Motion { T = 0.6f, Up = Vector3.up }, 0f),
                ("walk",    new Motion { T = 1f, Stride = 0.12f, Rate = 2.3f, Walk = 1f, Vel = new Vector3(0f, 0f, 3f), Up = Vector3.up }, 0f),
                ("walk2",   new Motion { T = 1.2f, Stride = 0.37f, Rate = 2.3f, Walk = 1f, Vel = new Vector3(0f, 0f, 3f), Up = Vector3.up }, 0f),
                ("side",    new Motion { T = 1.5f, Stride = 0.2f, Rate = 1.1f, Walk = 1f, Vel = new Vector3(-1.4f, 0f, 0f), Up = Vector3.up }, 0f),
                ("turn",    new Motion { T = 2f, Stride = 0.7f, Rate = 1.3f, Walk = 1f, Spin = 1.2f, Up = Vector3.up }, 0f),
                ("drawn",   new Motion { T = 2.4f, Up = Pitched(24f) }, 24f),
                ("slam",    new Motion { T = 2.6f, Up = Pitched(-7f) }, -7f),
                // the shell held up
                ("guard",   new Motion { T = 3f, Guard = 1f, Up = Vector3.up }, 0f),
                ("snap",    new Motion { T = 0.27f, Second = true, Up = Vector3.up }, 0f),
            })
            {
                p.Pose(in m);
                var turn = new Quaternion[nodes.Count];
                var at = new Vector3[nodes.Count];
                for (int i = 0; i < nodes.Count; i++)
                {
                    // As in LateUpdate, the posed rotation composes on top of the rest rotation,
                    // and only the node named Body takes the bob.
                    turn[i] = nodes[i].Rest * p.Rot[i];
                    at[i] = nodes[i].At + (nodes[i].Name == "Body" ? p.Bob : Vector3.zero);
                }
                yield return new BossRig.Moment
                {
                    Name = n, Root = BossRig.Turn(Vector3.right, -nose), Turn = turn, At = at,
                };
            }
        }

        /// <summary>
        /// The component needs a BossRig on the same object; without one it disables itself, so
        /// LateUpdate never runs. Seeding _last and _yaw here stops the first frame from reading a
        /// jump in position or heading.
        /// </summary>
        private void Start()
        {
            _rig = GetComponent<BossRig>();
            _look = GetComponent<BossBody>();
            if (!_rig) { enabled = false; return; }
            _poser = new Poser(_rig.Nodes);
            _last = transform.position;
            _yaw = Heading();
        }

        /// <summary>
        /// Heading in radians about world up: 0 along +z and positive toward +x, so forward (1,0,0)
        /// gives π/2.
        /// </summary>
        private float Heading()
        {
            var f = transform.forward;
            return Mathf.Atan2(f.x, f.z);
        }

        // Its own gait, read off the rider's heading and the ground under the body: every foot is carried and planted.
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Paused frames and a frozen body leave the last pose in place.
            if (dt <= 0f || !_rig || (_look && _look.Frozen)) { return; }
            // Frame-rate-independent smoothing factor: at 60 fps dt ≈ 0.0167, so k ≈ 0.15 of the
            // gap closes per frame.
            float k = 1f - Mathf.Exp(-10f * dt);
            // The floor keeps the velocity division finite; dividing by scale puts speeds in the
            // rig's own units.
            float scale = Mathf.Max(0.0001f, _rig.Top.lossyScale.x);
            Vector3 p = transform.position;
            Vector3 d = p - _last;
            _last = p;
            // A jump of more than 8 units (64 squared) in one frame counts as a teleport: velocity
            // and spin input become zero instead of a huge stride.
            bool teleported = d.sqrMagnitude > 64f;
            float heading = Heading();
            // DeltaAngle wraps the step, so going from 179° to −179° reads as 2°, not −358°.
            float dh = Mathf.DeltaAngle(_yaw * Mathf.Rad2Deg, heading * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            _yaw = heading;

            Vector3 w = teleported ? Vector3.zero : d / (dt * scale);
            // Rotates the world velocity into body axes, with x sideways and z forward. For
            // example, at heading π/2 a velocity of (3,0,0) becomes (0,0,3).
            w = new Vector3(w.x * Mathf.Cos(heading) - w.z * Mathf.Sin(heading), 0f,
                w.x * Mathf.Sin(heading) + w.z * Mathf.Cos(heading));
            _vel = Vector3.Lerp(_vel, w, k);
            _spin = Mathf.Lerp(_spin, teleported ? 0f : dh / dt, k);
            // Spin counts toward speed, so turning in place still steps. Rate is 1 cycle/s at
            // speed 1.3 and is clamped to 0.9..3.6.
            float speed = _vel.magnitude + Mathf.Abs(_spin) * 1.4f;
            float rate = Mathf.Clamp(speed / 1.3f, 0.9f, 3.6f);
            // The gait fades in above speed 0.25 and out below it, easing at rate 6 so that
            // stopping doesn't freeze a foot mid-air.
            _walk = Mathf.Lerp(_walk, speed > 0.25f ? 1f : 0f, 1f - Mathf.Exp(-6f * dt));
            // The stride advances only as fast as _walk allows and wraps to [0,1), so a standing
            // boss holds its phase.
            _stride = Mathf.Repeat(_stride + dt * rate * _walk, 1f);

            _guard = Mathf.Lerp(_guard, Time.time < _guardUntil ? 1f : 0f, 1f - Mathf.Exp(-5f * dt));
            // Up is world up expressed in the body's axes. Nose up tilts forward upward and makes
            // Up.z positive, the same convention that Pitched gives Moments.
            _poser.Pose(new Motion
            {
                T = Time.time, Stride = _stride, Rate = rate, Walk = _walk,
                Vel = _vel, Spin = _spin, Guard = _guard, Second = _rig.Second,
                Up = new Vector3(Vector3.Dot(transform.right, Vector3.up), Vector3.Dot(transform.up, Vector3.up),
                    Vector3.Dot(transform.forward, Vector3.up)),
            });
            var nodes = _rig.Nodes;
            // Rot is always applied on top of Rest, so the rest pose of each node is never lost.
            for (int i = 0; i < nodes.Count; i++) { nodes[i].T.localRotation = nodes[i].Rest * _poser.Rot[i]; }
            var body = _rig["Body"];
            if (body != null) { body.T.localPosition = body.At + _poser.Bob; }
        }

        // -------------------------------------------------------------------------------------
        // Posing.
        // -------------------------------------------------------------------------------------

        public static readonly Vector2 Shin = new Vector2(0.5f, Ground);

        // The body's up, pitched nose-up by `nose` degrees.
        internal static Vector3 Pitched(float nose)
        {
            // For example, Pitched(24) ≈ (0, 0.914, 0.407), and Pose recovers the 24° as
            // asin(Up.z).
            float r = nose * Mathf.Deg2Rad;
            return new Vector3(0f, Mathf.Cos(r), Mathf.Sin(r));
        }

        public sealed partial class Poser
        {
            /// <summary>
            /// Rot holds one rotation per rig node, indexed like the node list. Bob is the offset
            /// added to the Body node's rest position.
            /// </summary>
            public readonly Quaternion[] Rot;
            public Vector3 Bob;

            private readonly List<Leg> _legs = new List<Leg>();
            private readonly int _body;
            /// <summary>
            /// Node indices with 0 for the first side and 1 for the mirrored side; Set ignores
            /// negative entries.
            /// </summary>
            private readonly int[] _arm = new int[2], _claw = new int[2], _finger = new int[2];
            private readonly int[] _antenna = new int[2], _whip = new int[2], _tail = new int[4];

            // The feet the gait puts down.
            public IEnumerable<Vector3> Feet()
            {
                // Yields each leg's Foot, the base point that every plant is offset from; Pose
                // never changes it.
                foreach (var l in _legs) { yield return l.Foot; }
            }

            private sealed class Leg
            {
                /// <summary>
                /// Hip and Knee index into Rot. L1 and L2 enter the law of cosines as the bone
                /// lengths, A1 and A2 are the rest angles that are subtracted, and Phase shifts
                /// this leg within the stride.
                /// </summary>
                public int Hip, Knee;
                public Vector3 At, Foot, Out, Bend;
                public Quaternion Back;
                public float L1, L2, A1, A2, Phase;
            }


            /// <summary>
            /// Finds the parts by name (-1 when the rig lacks one): Body, ArmL/R, ClawL/R, FingerL/R,
            /// AntennaL/R, WhipL/R and Tail0..Tail3. Legs are the hips Leg0L, Leg0R, Leg1L, ...
            /// counted from the front, each bending at the node that hangs from it; the foot is
            /// Shin.x further out than the knee, on the ground (Shin.y).
            /// </summary>
            public Poser(IList<BossRig.Node> nodes)
            {
                Rot = new Quaternion[nodes.Count];
                for (int i = 0; i < Rot.Length; i++) { Rot[i] = Quaternion.identity; }
                int Find(string n) { for (int i = 0; i < nodes.Count; i++) { if (nodes[i].Name == n) { return i; } } return -1; }
                // A node's rest place and turn in the rig's own space, through its parents.
                (Vector3 at, Quaternion turn) Rest(int i)
                {
                    if (i < 0) { return (Vector3.zero, Quaternion.identity); }
                    var (pa, pt) = Rest(Find(nodes[i].Parent));
                    return (pa + pt * nodes[i].At, pt * nodes[i].Rest);
                }
                _body = Find("Body");
                for (int i = 0; i < 4; i++) { _tail[i] = Find("Tail" + i); }
                for (int s = 0; s < 2; s++)
                {
                    string side = s == 0 ? "L" : "R";
                    _arm[s] = Find("Arm" + side); _claw[s] = Find("Claw" + side); _finger[s] = Find("Finger" + side);
                    _antenna[s] = Find("Antenna" + side); _whip[s] = Find("Whip" + side);
                    for (int i = 0, hip; (hip = Find("Leg" + i + side)) >= 0; i++)
                    {
                        int knee = -1;
                        for (int k = 0; k < nodes.Count && knee < 0; k++) { if (nodes[k].Parent == nodes[hip].Name) { knee = k; } }
                        if (knee < 0) { continue; }
                        var (at, turn) = Rest(hip);
                        var back = Quaternion.Inverse(turn);
                        var kneeAt = Rest(knee).at;
                        // In the hip's own frame the leg reaches out along ±x and bends about ±z.
                        var thigh = back * (kneeAt - at);
                        var o = thigh.x < 0f ? Vector3.left : Vector3.right;
                        var foot = kneeAt + (turn * o).Flat().normalized * Shin.x;
                        foot.y = Shin.y;
                        var shin = back * (foot - kneeAt);
                        // Alternate legs step together: neighbours and opposite legs are half a stride apart.
                        _legs.Add(new Leg
                        {
                            Hip = hip, Knee = knee, At = at, Foot = foot, Out = o, Bend = Vector3.Cross(o, Vector3.up), Back = back,
                            L1 = thigh.magnitude, L2 = shin.magnitude,
                            A1 = Mathf.Atan2(thigh.y, Vector3.Dot(thigh, o)), A2 = Mathf.Atan2(shin.y, Vector3.Dot(shin, o)),
                            Phase = Mathf.Repeat(0.5f * (i + s), 1f),
                        });
                    }
                }
            }
            /// <summary>
            /// A negative index leaves Rot untouched, so rigs lacking a part still pose.
            /// </summary>
            private void Set(int node, Quaternion q) { if (node >= 0) { Rot[node] = q; } }

            // Degrees, as BossRig.Turn takes them.
            private static Quaternion Turn(Vector3 axis, float deg) { return BossRig.Turn(axis, deg); }

            public void Pose(in Motion m)
            {
                float a = m.T;
                // vig scales the sway amplitudes and speeds by 1.35 in the second phase.
                float vig = m.Second ? 1.35f : 1f;
                float gate = m.Walk;

                // The body's up against world up: arm into the air is nose up, arm driven down is nose down.
                float nose = Mathf.Asin(Mathf.Clamp(m.Up.z, -1f, 1f)) * Mathf.Rad2Deg;
                // up ramps 0→1 over 0..20° nose up, and brake ramps 0→1 over 0..5° nose down.
                // drawn (24°) gives up 1, and slam (−7°) gives brake 1.
                float up = Mathf.Clamp01(nose / 20f);
                float brake = Mathf.Clamp01(-nose / 5f);
                // The held shell gathers the arms in, less so when nose up.
                float armBrake = m.Guard * (1f - up);

                // A bob with the stride, and a slow breath.
                Bob = new Vector3(0f, 0.035f * gate * Mathf.Sin(Mathf.PI * 4f * m.Stride)
                    + 0.012f * Mathf.Sin(a * 1.3f), 0f);

                // ---- legs: analytic two-bone planting ---------------------------------------
                foreach (var l in _legs)
                {
                    // Each leg runs the same cycle, shifted by its Phase.
                    float u = Mathf.Repeat(m.Stride + l.Phase, 1f);
                    float land, lift;
                    // In the first half (stance) the foot slides linearly from front (land 1) to
                    // back (−1) on the ground. In the second half (swing) a smoothstep returns it
                    // to the front while lift arcs up and down. At u 0.25, land is 0; at u 0.75,
                    // land is 0 and lift is 1.
                    if (u < 0.5f) { land = 1f - 4f * u; lift = 0f; }
                    else { float s = (u - 0.5f) * 2f; land = -1f + 2f * s * s * (3f - 2f * s); lift = Mathf.Sin(s * Mathf.PI); }

                    // The feet walk the turn as well as the travel.
                    var turnV = m.Vel + m.Spin * new Vector3(l.Foot.z, 0f, -l.Foot.x);
                    // Spin adds the foot's tangential velocity (z, 0, −x) for a turn about up. The
                    // step offset is velocity over 4·Rate, capped at 0.32 and scaled by land and
                    // the gait. The height then puts the plant on the plane Up·q = Ground, with
                    // Up.y floored at 0.5. Bob is subtracted so feet stay put while the body bobs,
                    // and lift raises the swing foot by up to 0.30·vig.
                    var q = l.Foot + Vector3.ClampMagnitude(turnV / (4f * Mathf.Max(0.5f, m.Rate)), 0.32f) * (land * gate);
                    // ... and the plant is sloped with his up.
                    q.y = (Ground - q.x * m.Up.x - q.z * m.Up.z) / Mathf.Max(0.5f, m.Up.y) - Bob.y
                        + 0.30f * vig * lift * gate;

                    // Back turns the hip-to-target vector into the hip's own frame.
                    var to = l.Back * (q - l.At);
                    // Yaw about up toward the target, mirrored by Out.x so that both sides measure
                    // from their own outward side.
                    float outward = l.Out.x < 0f ? Mathf.Atan2(to.z, -to.x) : Mathf.Atan2(-to.z, to.x);
                    float flat = Mathf.Sqrt(to.x * to.x + to.z * to.z);
                    float along = to.y;
                    // The distance is held strictly inside the chain's reach, so acos stays
                    // defined and the knee never locks dead straight.
                    float d = Mathf.Clamp(Mathf.Sqrt(flat * flat + along * along),
                        Mathf.Abs(l.L1 - l.L2) + 0.001f, l.L1 + l.L2 - 0.001f);
                    // Thigh angle: the target's elevation plus the law-of-cosines angle at the
                    // hip. With L1 = L2 = d = 1 the cosine is 0.5, so 60° is added.
                    float phi = Mathf.Atan2(along, flat) + Mathf.Acos(Mathf.Clamp(
                        (l.L1 * l.L1 + d * d - l.L2 * l.L2) / (2f * l.L1 * d), -1f, 1f));
                    // Shin direction, from the knee to the target.
                    float psi = Mathf.Atan2(along - l.L1 * Mathf.Sin(phi), flat - l.L1 * Mathf.Cos(phi));
                    // Only the differences from the rest angles A1 and A2 are applied, so a target
                    // that matches the rest pose leaves both joints unturned.
                    Rot[l.Hip] = Turn(Vector3.up, outward * Mathf.Rad2Deg) * Turn(l.Bend, (phi - l.A1) * Mathf.Rad2Deg);
                    Rot[l.Knee] = Turn(l.Bend, (psi - phi - (l.A2 - l.A1)) * Mathf.Rad2Deg);
                }

                // ---- arms: the servo swing --------------------------------------------------
                for (int s = 0; s < 2; s++)
                {
                    float g = s * 1.7f;
                    // One short cast per period, quicker in the second phase.
                    float period = m.Second ? 2.2f : 3.6f;
                    // A 0.43-cycle offset keeps the two arms from casting together.
                    float cyc = Mathf.Repeat(a / period + s * 0.43f, 1f) * period;
                    // Rises as a quarter sine to 1 over 0.3 s, falls linearly to 0 by 0.38 s, then
                    // rests. At 0.15 s cast is 0.71; at 0.34 s it is 0.5.
                    float cast = cyc < 0.3f ? Mathf.Sin(cyc / 0.30f * Mathf.PI * 0.5f)
                        : cyc < 0.38f ? 1f - (cyc - 0.3f) / 0.08f : 0f;
                    // In the second phase it slaps about like a struck plate.
                    float slap = m.Second ? 0.8f * Mathf.Sin(a * 37f + g) : 0f;
                    // The arm lifts 36° at full nose up, drops 24° at full brake, and adds 4°
                    // under the shell.
                    float pitch = 4f + 3f * vig * Mathf.Sin(a * 0.8f + g)
                        + 3f * gate * Mathf.Sin(Mathf.PI * 4f * m.Stride + s)
                        + slap + 36f * up - 24f * brake + 4f * armBrake;                                 // degrees
                    float flat = 2f * Mathf.Sin(a * 0.6f + g) + 10f * up - 7f * armBrake;
                    float half = 2f * Mathf.Sin(a * 1.1f + g) + 18f * up - 10f * brake - 6f * armBrake;
                    float idle = 5f + 3f * Mathf.Sin(a * 0.9f + g) + 22f * cast;
                    // The fingers open from idle toward 34° as the nose rises, then close toward 0
                    // by whichever of brake or armBrake is larger. drawn gives 34°, and slam or a
                    // full guard gives 0°.
                    float swing = Mathf.Lerp(Mathf.Lerp(idle, 34f, up), 0f, Mathf.Max(brake, armBrake));

                    Quaternion arm = Turn(Vector3.up, -flat) * Turn(Vector3.right, -pitch);
                    Quaternion claw = Turn(Vector3.right, -half);
                    Quaternion fin = Turn(Hinge, swing);
                    // The second side takes the mirrored rotation, so both sides share one set of
                    // angles.
                    Set(_arm[s], s == 0 ? arm : BossRig.Mirror(arm));
                    Set(_claw[s], s == 0 ? claw : BossRig.Mirror(claw));
                    Set(_finger[s], s == 0 ? fin : BossRig.Mirror(fin));
                }

                // ---- antennae, whips ---------------------------------------------------------
                for (int s = 0; s < 2; s++)
                {
                    float vt = a * vig + s * 1.3f;
                    // Walking, nose up and the shell all push the antennae back; the whips take
                    // 0.6 of this.
                    float hard = 10f * gate + 16f * up + 20f * armBrake;
                    Quaternion antenna = Turn(Vector3.up, 6f * Mathf.Sin(vt * 0.7f))
                        * Turn(Vector3.right, -(3f * Mathf.Sin(vt * 0.5f + 1f) + hard));
                    Quaternion whip = Turn(Vector3.up, 12f * Mathf.Sin(vt * 0.7f - 0.9f) + 3f * Mathf.Sin(vt * 2.3f))
                        * Turn(Vector3.right, -(6f * Mathf.Sin(vt * 0.9f) + 0.6f * hard));
                    Set(_antenna[s], s == 0 ? antenna : BossRig.Mirror(antenna));
                    Set(_whip[s], s == 0 ? whip : BossRig.Mirror(whip));
                }

                // ---- tail: a slow sway, the stride, and a lift when nose up -----------------
                float yawR = Mathf.Max(0f, nose);
                // A phase lag of 0.7 rad per segment sends the sway down the tail as a wave, and
                // the amplitudes taper by 20% and 15% per segment.
                for (int i = 0; i < 4; i++)
                {
                    float q = i * 0.7f;
                    // Only nose-up degrees count, mostly at the root. At nose 24°, segment 0 gains
                    // 27.6° and the others gain 3.6° each.
                    float yaw = (2.5f * Mathf.Sin(a * 0.8f * vig - q) + 3f * gate) * (1f - 0.2f * i) + yawR * (i == 0 ? 1.15f : 0.15f);
                    float pit = (3f * Mathf.Sin(a * 0.6f * vig - q)
                        + 4f * gate * Mathf.Sin(2 * Mathf.PI * m.Stride - q)) * (1f - 0.15f * i);
                    Set(_tail[i], Turn(Vector3.up, pit) * Turn(Vector3.right, yaw));
                }
            }
        }
    }
}
