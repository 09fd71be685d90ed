/*
 * Poses a rig every frame from how its transform moves. LateUpdate measures smoothed velocity,
 * turn rate, forward acceleration and where world up lies in the body's axes. It turns these into
 * fold, coil and beat targets with Targets, eases them along with the fall and lie state, and
 * packs everything into a Motion for Poser.Pose. Pose fills one rotation per rig node plus the Bob
 * and Sink offsets, which are then layered on each node's rest pose. Move only stamps event times,
 * which Pose reads back as elapsed seconds. Moments runs the same Targets and Poser on fixed
 * Motions to build preview poses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo
{
    // The Skyfish's own movement: banked glides, rapid beats into climbs, steep dives,
    // pull-outs, and the scripted moves (boom, call, bomb drop, fall, stomp).
    // Two headings on the one hull: the boss flies one way, and `Second` (the squad sortie) flies
    // the same body mirrored.
    public class BossSkyfish : MonoBehaviour, BossRig.IMoves
    {
        // The axis about which a wing's chord rolls.
        public static readonly Vector3 Mid = new Vector3(-0.4959f, 0.0995f, -0.8626f);

        // Seconds after the fall before it may lie flat; also the base rate of sway and stroke.
        public const float Lying = 0.8f;

        /// <summary>
        /// One frame's input to Pose. T is seconds, Flap is a phase in 0..1, Swim is a phase in
        /// radians, Big and Call are seconds since their events, Down and Lie are 0..1 blends, and
        /// Up is world up in the body's right, up and forward axes.
        /// </summary>
        public struct Motion
        {
            public float T;
            public float Flap;
            public float Beat;
            public float Swim;
            public float Speed;
            public float Climb;
            public float Spin;
            public Vector3 Up;
            public float Fold;
            public float Coil;
            public float Big;
            public float BigPower;
            public float Call;
            public float Down;
            public float Lie;
            public bool Second;
        }

        public sealed class Poser
        {
            public readonly Quaternion[] Rot;
            public Vector3 Bob, Sink;
            readonly int _dorsal, _tail, _fork;
            readonly int[] _wing = new int[2], _pelvic = new int[2];

            public Poser(System.Collections.Generic.IList<BossRig.Node> nodes)
            {
                // Indexed like the node list, so callers can pair nodes[i].Rest with Rot[i]. Nodes
                // that Pose never sets keep identity.
                Rot = new Quaternion[nodes.Count];
                for (int i = 0; i < Rot.Length; i++) Rot[i] = Quaternion.identity;
                // Returns the first node with that name, or -1 when the rig lacks it.
                int Find(string n) { for (int i = 0; i < nodes.Count; i++) if (nodes[i].Name == n) return i; return -1; }
                _dorsal = Find("Dorsal");
                _tail = Find("Tail");
                _fork = Find("Fork");
                for (int s = 0; s < 2; s++)
                { _wing[s] = Find(s == 0 ? "WingL" : "WingR"); _pelvic[s] = Find(s == 0 ? "PelvicL" : "PelvicR"); }
            }

            /// <summary>
            /// An index of -1 is ignored, so a rig missing a named node still poses the rest.
            /// </summary>
            void Set(int node, Quaternion q) { if (node >= 0) Rot[node] = q; }
            static Quaternion Turn(Vector3 axis, float deg) => BossRig.Turn(axis, deg);
            /// <summary>
            /// Smoothstep after clamping, so inputs past either end stay flat; Ease(0.25) = 0.0625
            /// × 2.5 = 0.15625.
            /// </summary>
            static float Ease(float k) { k = Mathf.Clamp01(k); return k * k * (3 - 2 * k); }
            // Each wing's own frame: swept back, raised, rolled about Mid, then its trailing edge tipped.
            static Quaternion Wing(float back, float up, float roll, float trail)
            { return Turn(Vector3.up, -back) * Turn(Vector3.forward, -up) * Turn(Mid, roll) * Turn(Vector3.right, trail); }
            // The body spasm while down: bursts of it, then out.
            static float Twitch(float t, int s) { return Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 2.1f + s * 1.7f)), 8f) * Mathf.Sin(t * 23f + s); }
            /// <summary>
            /// Repeats every 1/0.85 s: eases up over the first 60% of the cycle, drops linearly to
            /// 0 over the next 10%, then rests at 0.
            /// </summary>
            static float Flop(float t) { float k = Mathf.Repeat(t * 0.85f, 1f); return k < 0.6f ? Ease(k / 0.6f) : k < 0.7f ? 1f - (k - 0.6f) / 0.1f : 0f; }

            // The wings: the cruising beat with roll/pitch/sway, the rapid beat, climbing and
            // diving folds, the roar, call and fallen poses; each a Wing() about Mid.
            public void Pose(in Motion m)
            {
                // b is 1 only for the mirrored heading and switches on the squad-only terms below.
                float t = m.T, b = m.Second ? 1f : 0f;
                float down = m.Down, lie = m.Lie;
                float g = m.Big, c = m.Call;
                // Roar envelope over seconds since the boom: full until 0.4 s, eased out by 0.85
                // s. Large elapsed values from the -99 defaults leave it at 0.
                float roar = g < 0.4f ? 1f : g < 0.85f ? 1f - Ease((g - 0.4f) / 0.45f) : 0f;
                // Roll kick: rises to 72° by 0.1 s, swings to 72 − 120 = −48° by 0.32 s, then
                // eases back to 0 by 0.85 s, so every piece meets the next.
                float gn = g < 0.1f ? 72f * Ease(g / 0.1f) : g < 0.32f ? 72f - 120f * Ease((g - 0.1f) / 0.22f)
                    : g < 0.85f ? -48f * (1f - Ease((g - 0.32f) / 0.53f)) : 0f;
                float gain = gn * m.BigPower;
                // Call hold: eases in over 0.25 s and out between 1.2 and 1.6 s. At 1.6 s both
                // branches give 0.
                float held = c < 1.6f ? Ease(c / 0.25f) * (1f - Ease((c - 1.2f) / 0.4f)) : 0f;
                float stern = 34f + 22f * Mathf.Sin((c - 0.25f) / 0.7f * 6.2831855f); // the held lash, sweeping 12..56
                // Roar and the call hold cancel folding and coiling, so the wings open for
                // gestures.
                float fold = Mathf.Max(m.Fold, 0.9f * m.Coil) * (1f - roar) * (1f - held);
                // The beat also dies in a fold, so a folded wing never strokes.
                float beat = m.Beat * (1f - fold) * (1f - roar) * (1f - held);
                float bt = m.Flap * 6.2831855f;
                // At full beat the stroke swings 30°, or 42° for the mirrored heading.
                float pitch = beat * (30f + 12f * b);
                float mirr = b * Mathf.Sin(t * 31f);
                float wind = m.Coil * Mathf.Sin(t * 41f);
                // Picks which wing (0 or 1) is braced under the body when fallen, by which side
                // world up falls on.
                int mlSign = m.Up.x >= 0f ? 0 : 1;
                // Both wings are computed in the left wing's frame; the right one is mirrored when
                // set.
                for (int s = 0; s < 2; s++)
                {
                    float back = 0f;
                    float up = 2f + 5f * b + 2.5f * Mathf.Sin(t * 1.1f + s * 0.5f) + 1.2f * Mathf.Sin(t * 2.3f + s);
                    // Adding 0.25 to the sine biases the stroke upward. The turn term is clamped
                    // to ±12° with opposite signs per side: Spin −0.47 gives −6.58° left and
                    // +6.58° right.
                    float roll = pitch * (Mathf.Sin(bt) + 0.25f) + Mathf.Clamp(m.Spin * 14f, -12f, 12f) * (s == 0 ? 1f : -1f) + gain;
                    // Uses up before roll is added below, so this order matters. A positive roll
                    // tips the edge twice as far as a negative one of the same size (÷3 versus
                    // ÷6).
                    float trail = -0.4f * (up - 2f) - (roll > 0 ? roll / 3f : roll / 6f) + 1.5f * b * Mathf.Sin(t * 27f + s);
                    up += roll + 1.2f * mirr;
                    // The roar swings the wings back.
                    back -= 10f * roar * m.BigPower;
                    // At full tuck the chord rolls 82° plus a coil flutter, the wing drops toward
                    // −8°, sweeps back 10° and its trailing edge flattens.
                    float tuck = Ease(fold);
                    float tucked = 82f * tuck + 3f * wind;
                    float foldU = Mathf.Lerp(up, -8f + 4f * m.Coil + 2.5f * wind, tuck);
                    back += 10f * tuck;
                    float foldT = trail * (1f - tuck);
                    // The call hold overrides whatever fold remains, lifting the wing to the stern
                    // lash and sweeping it to −28°.
                    foldU = Mathf.Lerp(foldU, stern, held);
                    back = Mathf.Lerp(back, -28f, held);
                    foldT = Mathf.Lerp(foldT, -stern / 3f - 4f, held);
                    // Fallen: the lower wing braced under the body, the other hanging and twitching.
                    float turn = 0f;
                    // Down blends from the flight pose to the fallen one. Inside that, Lie blends
                    // from a tucked, twitching drop to lying flat.
                    if (down > 0f)
                    {
                        float tw = Twitch(t, s);
                        bool manacled = s == mlSign;
                        float edge = manacled ? 0.5f : -8f + 3f * tw;
                        float tip = manacled ? 74f : 66f + 4f * tw - 16f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 3.3f + 1f)), 4f);
                        back = Mathf.Lerp(back, Mathf.Lerp(10f, s == mlSign ? 0f : -5f, lie), down);
                        foldU = Mathf.Lerp(foldU, Mathf.Lerp(-8f + 4f * tw, tip, lie), down);
                        tucked = Mathf.Lerp(tucked, Mathf.Lerp(82f, 0f, lie), down);
                        foldT = Mathf.Lerp(foldT, Mathf.Lerp(0f, edge, lie), down);
                        // Only the braced wing turns under the body, and only as far as both Down
                        // and Lie allow.
                        if (manacled) { turn = (86f + 5f * tw) * lie * down; }
                    }
                    // The fallen turn is applied outside the wing's own frame.
                    Quaternion wq = Turn(Vector3.right, turn) * Wing(back, foldU, tucked, foldT);
                    Set(_wing[s], s == 0 ? wq : BossRig.Mirror(wq));
                    // Pelvic fins flex against climb, clamped to −12..3°, and stay still when
                    // folded. Climb 6 gives −7.2° before sway.
                    float flex = Mathf.Clamp(-m.Climb * 1.2f + 2f * Mathf.Sin(t * 0.9f + s * 1.3f) + 1.5f * mirr, -12f, 3f) * (1f - fold);
                    // The fins swing to 30° when folded and −15° in the call hold. Fallen, they go
                    // from 30° to −50° as it lies flat.
                    float forward = Mathf.Lerp(30f * fold - 15f * held, Mathf.Lerp(30f, -50f, lie), down);
                    Quaternion pe = Turn(Vector3.forward, -forward) * Turn(Vector3.right, flex * (1f - down));
                    Set(_pelvic[s], s == 0 ? pe : BossRig.Mirror(pe));
                }
                // Only Fold lowers the dorsal; Coil does not.
                float sunk = m.Fold * (1f - roar) * (1f - held);
                float dorsal = (m.Up.x >= 0f ? 6f : -6f) * lie;
                float pose = -12f * sunk + 4f * m.Coil + 4f * held + 2f * down + 1.5f * Mathf.Sin(t * 0.9f);
                Set(_dorsal, Turn(Vector3.up, Mathf.Lerp(2f * Mathf.Sin(t * Lying) + mirr, dorsal, down))
                    * Turn(Vector3.right, pose));
                // Lowers the Dorsal's local position by up to 0.4 when folded, and not at all when
                // fallen.
                Sink = new Vector3(0, -0.4f * sunk * (1f - down), 0);

                // The tail: trails, draws tight in the coil, whips with speed. The fork follows it.
                float sp = Mathf.Clamp01(m.Speed / 30f);
                // The tail leans against the turn, clamped to ±14°.
                float turnT = Mathf.Clamp(-m.Spin * 16f, -14f, 14f);
                float held2 = 12f * held * Mathf.Sin(c * 11f);
                // Tail and fork swings grow with speed, gain 30% in the mirrored heading, and
                // shrink when folded.
                float amp = (2.5f + 6f * sp) * (1f + 0.3f * b) * (1f - 0.5f * fold);
                float hind = (4f + 9f * sp) * (1f + 0.3f * b) * (1f - 0.4f * fold);
                float tail = amp * Mathf.Sin(m.Swim) + turnT + held2;
                // The fork lags the tail by 1.1 rad, so the wave runs down the body.
                float fork = hind * Mathf.Sin(m.Swim - 1.1f) + 0.6f * turnT + 1.4f * held2 + 1.5f * mirr;
                float draw = 2 * Mathf.Sin(t * 0.7f) + 8 * m.Coil;
                float draw2 = 1.5f * Mathf.Sin(t * 0.7f - 0.6f) + 10 * m.Coil;
                // Fallen, the tail flops toward the side it lies on.
                if (down > 0f)
                {
                    // Sign taken from which side world up falls on.
                    float k = m.Up.x >= 0f ? -1f : 1f;
                    // Still dropping, the tail thrashes at 9 rad/s; lying, it follows Flop. The
                    // fork repeats Flop 0.09 s behind.
                    tail = Mathf.Lerp(tail, Mathf.Lerp(12f * Mathf.Sin(t * 9f), k * (4f + 11f * Flop(t)), lie), down);
                    fork = Mathf.Lerp(fork, Mathf.Lerp(16f * Mathf.Sin(t * 9f - 1f), k * (6f + 18f * Flop(t - 0.09f)), lie), down);
                    draw *= 1f - down;
                    draw2 *= 1f - down;
                }
                // Final yaw is clamped to ±15° for the tail and ±24° for the fork, whatever the
                // sums above give.
                Set(_tail, Turn(Vector3.up, Mathf.Clamp(tail, -15f, 15f)) * Turn(Vector3.right, draw));
                Set(_fork, Turn(Vector3.up, Mathf.Clamp(fork, -24f, 24f)) * Turn(Vector3.right, draw2));
                // Belly sling: swings when the beat is strong, settles in the glide / the coil.
                Bob = new Vector3(0, -0.05f * beat * Mathf.Cos(bt) * (1f - down), 0);
            }
        }

        // Scripted gestures triggered by named effect events.
        public void Move(FxEvent e)
        { float now = Time.time; switch (e.Key) { case "sky.boom": case "sky.ring": _bigAt = now; _bigPower = 1f; break; case "sky.pass": _bigAt = now; _bigPower = 0.7f; break; case "sky.call": _callAt = now; break;
                    // Only LateUpdate clears _fallen again, once it recovers or times out.
                    case "sky.bomb": _bombAt = now; break; case "sky.fall": _fallAt = now; _fallen = true; break;
                    // The stomp counts only while fallen. LateUpdate treats it as a landing when
                    // _landAt is at or after _fallAt.
                    case "stomp": if (_fallen) _landAt = now; break; } } // ...land right after the stomp.
        /// <summary>
        /// −99 makes every elapsed time start large, so no roar, call or bomb window is open at
        /// startup.
        /// </summary>
        float _bigAt = -99f, _callAt = -99f, _bombAt = -99f, _fallAt = -99f, _landAt = -99f;
        // Every named preview pose, once as the boss and once mirrored as the squad ("2" suffix).
        public static IEnumerable<BossRig.Moment> Moments(List<BossRig.Node> nodes)
        {
            // One Poser serves every preview; each Pose call rewrites every found node, Bob and
            // Sink.
            var poser = new Poser(nodes);
            // The fifth field marks squad rows: they are skipped in the mirrored pass and passed
            // to Targets as small. The last field, when not negative, overrides the fold.
            var moments = new (string, float, float, Motion, bool, float)[]
            { // pose, up deg, tilt deg, motion, squad-style, fold (-1 = from Targets)
                ("glide", 0f, 0f, new Motion { T = 0.6f, Flap = 0.3f, Swim = 1f, Speed = 14f }, false, -1f),
                ("beatup", 8f, 0f, new Motion { T = 1.1f, Flap = 0.25f, Swim = 2f, Speed = 12f, Climb = 6 }, false, -1f),
                ("beatdown", 8f, 0f, new Motion { T = 1.3f, Flap = 0.75f, Swim = 2.6f, Speed = 12f, Climb = 6 }, false, -1f),
                ("bank", 0f, 28f, new Motion { T = 1.6f, Flap = 0.1f, Swim = 0.4f, Speed = 14f, Climb = 0.4f, Spin = -0.47f }, false, -1f),
                ("coil", 14f, 0f, new Motion { T = 0.37f, Swim = 0.5f, Speed = 1f, Climb = 0.3f }, false, -1f),
                ("dive", -25f, 0f, new Motion { T = 2.1f, Swim = 1.2f, Speed = 41f, Climb = -30f }, false, -1f),
                ("pullout", 25f, 0f, new Motion { T = 2.3f, Flap = 0.3f, Swim = 2.2f, Speed = 41f, Climb = 30f }, false, -1f),
                ("boom", 0f, 0f, new Motion { T = 2.6f, Swim = 0.8f, Speed = 50f, Big = 0.1f, BigPower = 1f }, false, -1f),
                ("call", 0f, 0f, new Motion { T = 3f, Swim = 1.7f, Speed = 0f, Call = 0.45f }, false, -1f),
                ("fallen", 0f, 90f, new Motion { T = 4.4f, Down = 1f, Lie = 1f }, false, -1f),
                ("squadcruise", 0f, 0f, new Motion { T = 0.8f, Flap = 0.3f, Swim = 1.4f, Speed = 26f, Climb = 0.5f, Spin = -2.4f }, true, -1f),
                ("squaddive", 0f, 0f, new Motion { T = 1f, Swim = 0.6f, Speed = 88f, Climb = -40f }, true, -1f) };
            // Yields every plain pose first, then the mirrored ones with a "2" suffix.
            foreach (bool second in new[] { false, true })
            foreach (var (name, ang, tilt, m, s2only, pitch) in moments)
            {
                if (second && s2only) continue;
                // The preview root pitches by −ang about x, then tilts about z.
                Quaternion q = BossRig.Turn(Vector3.right, -ang) * BossRig.Turn(Vector3.forward, tilt);
                var mm = m;
                // The conjugate of this unit quaternion is its inverse, so Up is world up in the
                // body's frame, matching the dot products in LateUpdate.
                mm.Up = new Quaternion(-q.x, -q.y, -q.z, q.w) * Vector3.up;
                mm.Second = second;
                // Nothing roars or calls unless the pose is showing it.
                if (mm.Big == 0) mm.Big = 99f; if (mm.Call == 0) mm.Call = 99f;
                // Previews assume no acceleration and no bombing.
                Targets(mm.Speed, mm.Climb, 0, mm.Up, false, second, s2only, out float fold, out float coil, out float beat);
                // Snaps to 0 or 1 the way the in-game fold settles. The dive row's Climb −30 gives
                // stoop 1, so fold is 1.
                mm.Fold = pitch >= 0 ? pitch : fold > 0.5f ? 1f : 0f;
                mm.Coil = coil; mm.Beat = beat;
                poser.Pose(mm);
                var local = new Vector3[nodes.Count]; var rot = new Quaternion[nodes.Count];
                // Each node gets rest times pose. Bob goes only to Body and Sink only to Dorsal,
                // as in LateUpdate.
                for (int i = 0; i < nodes.Count; i++)
                { rot[i] = nodes[i].Rest * poser.Rot[i];
                    local[i] = nodes[i].At + (nodes[i].Name == "Body" ? poser.Bob : nodes[i].Name == "Dorsal" ? poser.Sink : Vector3.zero); }
                yield return new BossRig.Moment { Name = name + (second ? "2" : ""), Root = q, Turn = rot, At = local };
            }
        }

        BossRig _rig;
        BossBody _look;
        Poser _poser;
        /// <summary>
        /// _last is the previous position; _vel is smoothed velocity in rig-scale units.
        /// </summary>
        Vector3 _last, _vel;
        /// <summary>
        /// _yaw is the previous heading in radians, _spin the smoothed turn rate in rad/s, _ahead
        /// the previous forward speed, and _accel its smoothed rate of change.
        /// </summary>
        float _yaw, _spin, _ahead, _accel;
        /// <summary>
        /// Eased pose state carried between frames; _bigPower is set by Move.
        /// </summary>
        float _flap, _swim, _fold, _coil, _beat, _down, _lie, _bigPower;
        /// <summary>
        /// _streamlined holds the fold decision with hysteresis; _fallen is set by the fall event.
        /// </summary>
        bool _streamlined, _fallen;

        // The target fold, coil and beat for the current flight.
        public static void Targets(float speed, float climb, float accel, Vector3 up,
            bool bombing, bool second, bool small, out float fold, out float coil, out float beat)
        {
            // up.z is the forward axis's upward share, so pitch is nose elevation in degrees,
            // positive nose-up.
            float pitch = Mathf.Asin(Mathf.Clamp(up.z, -1, 1)) * Mathf.Rad2Deg;
            // Folds as the nose drops from −6° to −16°, scaled in as speed reaches 5.
            float dive = Mathf.Clamp01(((-pitch) - 6) / 10) * Mathf.Clamp01(speed / 5);
            float haste = Mathf.Clamp01((speed - 42) / 8);
            float stoop = Mathf.Clamp01((-climb - 8) / 10);
            // The strongest reason to fold wins, and climbing cancels it fully at climb 8; the
            // pullout row's Climb 30 gives fold 0.
            fold = Mathf.Max(Mathf.Max(dive, haste), Mathf.Max(stoop, bombing ? 1f : 0f))
                * (1f - Mathf.Clamp01((climb - 3) / 5));
            // Coils nose-up from 5° to 14°, only when slow (gone by speed 11) and not climbing
            // (gone by 3.5).
            coil = Mathf.Clamp01((pitch - 5) / 9) * (1f - Mathf.Clamp01((speed - 5) / 6)) * (1f - Mathf.Clamp01((climb - 1.5f) / 2));
            // The strongest of climbing, forward acceleration or hovering, with a floor of 0.2
            // mirrored or 0.3 small, then damped by coil. A level glide at speed 14 gives beat 0.
            beat = Mathf.Max(Mathf.Max(Mathf.Clamp01((climb - 1.2f) / 4), Mathf.Clamp01((accel - 3) / 8)),
                Mathf.Max(Mathf.Clamp01(1f - speed / 5), second ? 0.2f : small ? 0.3f : 0f)) * (1f - coil);
        }

        void Start()
        {
            _rig = GetComponent<BossRig>();
            _look = GetComponent<BossBody>();
            // Without a BossRig the component switches itself off.
            if (!_rig) { enabled = false; return; }
            // Seeds position and heading so the first frame measures no jump.
            _poser = new Poser(_rig.Nodes); _last = transform.position; _yaw = Heading();
        }

        // Which way the nose faces, in the world's own plane.
        float Heading() => Mathf.Atan2(transform.forward.x, transform.forward.z);

        // Reads how fast, how steeply and which way it is turning, and poses the rig to match.
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero dt would divide by zero below; frozen bodies keep their last pose.
            if (dt <= 0f || !_rig || (_look && _look.Frozen)) return;
            float t = Time.time;
            // Frame-rate independent smoothing: at 60 fps, k = 1 − e^(−0.167) ≈ 0.15. Dividing by
            // the rig's world scale keeps Targets' thresholds in rig units; the floor avoids
            // dividing by zero.
            float k = 1f - Mathf.Exp(-10f * dt), scale = Mathf.Max(1e-4f, _rig.Top.lossyScale.x);
            Vector3 pos = transform.position;
            Vector3 step = pos - _last; _last = pos;
            // More than 8 units in one frame counts as a jump, and velocity and spin are smoothed
            // toward zero.
            bool pop = step.sqrMagnitude > 64f; // a teleport mustn't fling it
            _vel = Vector3.Lerp(_vel, pop ? Vector3.zero : step / (dt * scale), k);
            float yaw = Heading();
            // DeltaAngle wraps, so crossing ±180° reads as a small turn.
            float turn = Mathf.DeltaAngle(_yaw * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            _yaw = yaw;
            _spin = Mathf.Lerp(_spin, pop ? 0 : turn / dt, k);
            float speed = _vel.magnitude, ahead = Vector3.Dot(_vel, transform.forward);
            _accel = Mathf.Lerp(_accel, (ahead - _ahead) / dt, k);
            _ahead = ahead;
            // World up in the body's axes; a large x means it is rolled onto a side.
            Vector3 up = new Vector3(Vector3.Dot(transform.right, Vector3.up), Vector3.Dot(transform.up, Vector3.up),
                                     Vector3.Dot(transform.forward, Vector3.up));
            // It stays down until it rises or rights itself, or the fall times out.
            if (_fallen)
            {
                // After 1 s it recovers by rising faster than 2.5 or rolling upright; after 8 s it
                // recovers regardless.
                bool fell = t - _fallAt > 1f && (_vel.y > 2.5f || Mathf.Abs(up.x) < 0.35f);
                if (fell || t - _fallAt > 8f) _fallen = false;
            }
            bool small = _look && _look.Kind == EnemyKind.Squadron;
            bool sp2 = _rig.Second;
            // Bombing forces a fold for 0.35 s after the bomb event.
            Targets(speed, _vel.y, _accel, up, t - _bombAt < 0.35f, sp2, small,
                out float foldT, out float coilT, out float beatT);
            // Enters the fold at 0.6 and leaves below 0.3, so the fold cannot flicker near one
            // threshold.
            _streamlined = _streamlined ? foldT > 0.3f : foldT > 0.6f;
            float foldI = _streamlined ? 1f : 0f;
            // Folds at rate 9 and opens faster at rate 14.
            _fold = Mathf.Lerp(_fold, foldI, 1 - Mathf.Exp(-(foldI > _fold ? 9 : 14) * dt));
            // Coils at rate 8 and uncoils at rate 4.
            _coil = Mathf.Lerp(_coil, coilT, 1 - Mathf.Exp(-(coilT > _coil ? 8f : 4f) * dt));
            _beat = Mathf.Lerp(_beat, beatT, 1 - Mathf.Exp(-5f * dt));
            float down = _fallen ? 1f : 0f;
            _down = Mathf.Lerp(_down, down, 1 - Mathf.Exp(-9 * dt));
            // It lies flat once it has landed, or a moment after the fall.
            bool beaten = _landAt >= _fallAt || t - _fallAt > Lying;
            // Lies flat only while also rolled well onto a side (|up.x| > 0.7), and settles fast
            // at rate 25.
            _lie = Mathf.Lerp(_lie, _fallen && beaten && Mathf.Abs(up.x) > 0.7f ? 1f : 0f, 1 - Mathf.Exp(-25 * dt));
            // The stroke quickens with the beat, and everything speeds up in the squad.
            _flap = Mathf.Repeat(_flap + dt * (1.4f + 0.9f * _beat) * (sp2 ? 1.4f : 1f) * (small ? 1.8f : 1f), 1f);
            // Speed above 50 adds nothing. At speed 30 the swim runs 0.8 + 2.1 = 2.9 cycles per
            // second before multipliers.
            _swim = Mathf.Repeat(_swim + dt * 2f * Mathf.PI * (Lying + 0.07f * Mathf.Min(speed, 50)) * (sp2 ? 1.3f : 1f) * (small ? 1.6f : 1f), Mathf.PI * 2f);
            _poser.Pose(new Motion { T = t, Flap = _flap, Beat = _beat, Swim = _swim, Speed = speed, Climb = _vel.y,
                Spin = _spin, Up = up, Fold = _fold, Coil = _coil,
                Big = t - _bigAt, BigPower = _bigPower, Call = t - _callAt, Down = _down, Lie = _lie, Second = sp2 });
            var nodes = _rig.Nodes;
            // Every node is reset to rest times pose each frame, so untouched nodes return to
            // rest.
            for (int i = 0; i < nodes.Count; i++) nodes[i].T.localRotation = nodes[i].Rest * _poser.Rot[i];
            // Offsets are added to the stored rest positions rather than accumulated, so they
            // never drift.
            var bn = _rig["Body"]; if (bn != null) bn.T.localPosition = bn.At + _poser.Bob;
            var dn = _rig["Dorsal"]; if (dn != null) dn.T.localPosition = dn.At + _poser.Sink;
        }
    }
}
