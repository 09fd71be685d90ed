/*
 * Poses the urchin boss rig every frame from its motion and from timed attack events. LateUpdate
 * measures how far and how fast the object moved and turned since the last frame, then smooths
 * that into moving, roll and tense levels. It packs those levels, the seconds since each event and
 * the height above the ground into a Motion and hands it to Poser.Pose. Pose writes one rotation
 * and one offset per rig node into Rot and Off, and LateUpdate then applies them on top of each
 * node's rest pose. Moments runs a separate Poser through fixed Motions to produce the sample
 * poses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo;

/// Animates the urchin boss: its spine clusters, jaws and feet are posed
/// from how it moves and from the fx events it receives.
public class BossUrchin : MonoBehaviour, BossRig.IMoves
{
    public const float Ground = 2.68f;
    /// <summary>
    /// Out caps how far a cluster may slide outward and is also used as a pulse hold time; In and
    /// Sink serve as pulse lengths, and Sink also sets the depth of the soft sink.
    /// </summary>
    public const float Out = 0.25f, In = 0.9f, Sink = 0.35f;

    BossRig _rig;
    BossBody _look;
    Poser _poser;
    Vector3 _last;
    Quaternion _turn;
    /// <summary>
    /// The -9 start values put both windows in the past, so the boss starts neither tense nor
    /// rolling.
    /// </summary>
    float _moving, _roll, _tense, _tenseUntil = -9, _rollUntil = -9;
    /// <summary>
    /// Event times start at -99, so t minus them is far past every Pulse length and those pulses
    /// read 0 until a real event arrives.
    /// </summary>
    float _shotAt = -99, _flareAt = -99, _novaAt = -99, _landAt = -99, _hard;

    static readonly float[] TopTips = { -0.029f, 0.965f, 1.37f, -1.312f, 0.965f, 0.396f, -0.782f, 0.965f, -1.126f, 0.829f, 0.965f, -1.092f, 1.295f, 0.965f, 0.451f, -0.292f, 0.495f, 0.74f, -0.794f, 0.495f, -0.049f, -0.199f, 0.495f, -0.771f, 0.671f, 0.495f, -0.427f, 0.614f, 0.495f, 0.507f };
    static readonly float[] CrownTips = { -0.765f, 1.354f, 1.053f, -0f, 1.148f, 1.357f, -1.238f, 1.354f, -0.402f, -1.29f, 1.148f, 0.419f, -0f, 1.354f, -1.301f, -0.797f, 1.148f, -1.098f, 1.238f, 1.354f, -0.402f, 0.797f, 1.148f, -1.098f, 0.765f, 1.354f, 1.053f, 1.29f, 1.148f, 0.419f };
    static readonly float[] UpTips = { 1.031f, 0.249f, -0.492f, 1.461f, 0.631f, 0.068f, 0.301f, 0.31f, -1.033f, 0.386f, 0.998f, -0.639f, 0.556f, 1.036f, 0.5f, -0.28f, 0.414f, -0.77f, -0.409f, 1.037f, -0.109f, -0.526f, 0.834f, 1.073f, -0.115f, 0.473f, 1.363f, 0.167f, 0.707f, 0.792f, -0.052f, 0.735f, 0.309f, 0.098f, 0.868f, -0.206f, -0.72f, 0.674f, 0.706f, 0.736f, 0.71f, 0.12f, 0.004f, 0.724f, -0.626f, 0.121f, 0.18f, 0.952f, -0.167f, 0.329f, 0.511f, 0.38f, 0.225f, 0.689f };
    static readonly float[] LowTips = { 0f, 0.841f, -1.304f, -0.01f, 1.124f, -0.441f, -0.012f, 1.18f, 0.38f, 0.001f, 0.488f, 0.83f, -1.1f, 0.762f, -0.667f, -0.938f, 0.956f, 0.436f, 1.005f, 0.898f, -0.111f, 0.85f, 0.932f, 0.889f, -1.315f, 0.522f, -0.224f, 1.244f, 0.497f, 0.231f, -0.828f, 0.573f, -0.957f, -1.001f, 0.555f, 0.696f, 0.653f, 0.681f, -0.393f, 0.975f, 0.125f, -0.285f };
    static readonly float[] OralTips = { -0.535f, 1.22f, -1.173f, -1.281f, 1.22f, 0.146f, -0.257f, 1.22f, 1.263f, 1.122f, 1.22f, 0.635f, 0.951f, 1.22f, -0.871f, -0.886f, 1.22f, -0.812f, -1.046f, 1.22f, 0.592f, 0.24f, 1.22f, 1.178f, 1.194f, 1.22f, 0.136f, 0.498f, 1.22f, -1.094f };

    /// <summary>
    /// The sequence is lazy: each pose is computed only as it is enumerated. One Poser is reused
    /// for all of them, so every Pose call overwrites the previous one.
    /// </summary>
    public static IEnumerable<BossRig.Moment> Moments(List<BossRig.Node> nodes)
    {
        var p = new Poser(nodes);
        var lean = BossRig.Turn(Vector3.right, 64);
        var falling = BossRig.Turn(new Vector3(.6f, 0, -.8f), 148);
        var moments = new List<(string, Quaternion, Motion)>();

        var up = UpOf(lean);
        var up2 = UpOf(falling);
        void Add(string name, Quaternion root, Motion m) => moments.Add((name, root, m));

        Add("rest", Quaternion.identity, Still(.6f));
        var roll = Still(1.1f);
        roll.Up = up;
        roll.Moving = roll.Roll = 1;
        Add("roll", lean, roll);

        var rolling = Still(1.3f);
        rolling.Up = up2;
        rolling.Moving = rolling.Roll = 1;
        Add("roll2", falling, rolling);

        var landing = Still(1.5f);
        landing.Land = .1f;
        landing.Hard = 1;
        Add("land", Quaternion.identity, landing);

        var tense = Still(1.8f);
        tense.Floor = Ground - .5f;
        tense.Tense = 1;
        Add("tense", Quaternion.identity, tense);

        var shot = Still(2);
        shot.Floor = Ground + .15f;
        shot.Tense = .6f;
        shot.Shot = .2f;
        Add("shot", Quaternion.identity, shot);

        var flare = Still(2.3f);
        flare.Flare = Out;
        Add("flare", Quaternion.identity, flare);

        var nova = Still(2.6f);
        nova.Floor = Ground + .18f;
        nova.Nova = .2f;
        nova.Flare = .2f;
        nova.Second = true;
        Add("nova", Quaternion.identity, nova);

        var second = Still(3.13f);
        second.Second = true;
        Add("second", Quaternion.identity, second);

        // Rot and Off are copied into fresh arrays for each moment, because p reuses its own
        // arrays for the next Pose.
        foreach (var (name, root, m) in moments)
        {
            p.Pose(m);
            var at = new Vector3[nodes.Count];
            var turn = new Quaternion[nodes.Count];
            for (var i = 0; i < nodes.Count; i++)
            {
                turn[i] = nodes[i].Rest * p.Rot[i];
                at[i] = nodes[i].At + p.Off[i];
            }
            yield return new BossRig.Moment { Name = name, Root = root, Turn = turn, At = at };
        }
    }

    /// The body's local up from its root lean.
    static Vector3 UpOf(Quaternion l) => new Quaternion(-l.x, -l.y, -l.z, l.w) * Vector3.up;
    /// <summary>
    /// Event times of 99 s keep every pulse at 0. A Floor equal to Ground gives no sink.
    /// </summary>
    static Motion Still(float t) => new()
    {
        T = t, Up = Vector3.up, Floor = Ground,
        Shot = 99, Flare = 99, Nova = 99, Land = 99,
    };

    void Start()
    {
        _rig = GetComponent<BossRig>();
        _look = GetComponent<BossBody>();
        // Without a BossRig there are no nodes to pose, so the component turns itself off.
        // BossBody is optional.
        if (!_rig) { enabled = false; return; }
        _poser = new Poser(_rig.Nodes);
        _last = transform.position;
        _turn = transform.rotation;
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime, t = Time.time;
        // Nothing moves on a paused frame or while BossBody reports Frozen.
        if (dt <= 0 || !_rig || _look && _look.Frozen) return;
        // Distances are divided by the rig's world scale so the thresholds below are in body
        // units. The floor of 1e-4 prevents division by zero.
        float s = Mathf.Max(1e-4f, _rig.Top.lossyScale.x);
        // This blend factor does not depend on frame rate. At 60 fps it is about 0.125 per frame.
        float a = 1 - Mathf.Exp(-8 * dt);

        var here = transform.position;
        var drop = here - _last;
        _last = here;
        // A jump of more than 8 units in one frame counts as no motion, so a sudden reposition
        // does not register as speed or turning.
        bool taken = drop.sqrMagnitude > 8 * 8;
        var hv = new Vector3(drop.x, 0, drop.z);
        float speed = taken ? 0 : hv.magnitude / (dt * s);
        float turning = taken ? 0 : Quaternion.Angle(_turn, transform.rotation) / dt;
        _turn = transform.rotation;
        // Speed maps to 0 at 0.2 units/s and to 1 at 0.7 units/s. For example, 0.45 gives 0.5
        // before smoothing.
        _moving = Mathf.Lerp(_moving, Mathf.Clamp01((speed - .2f) / .5f), a);
        // Turning is measured in degrees per second from Quaternion.Angle. It maps 25 to 0 and 95
        // to 1, and a scripted roll window forces 1.
        _roll = Mathf.Lerp(_roll, Mathf.Max(t < _rollUntil ? 1 : 0, Mathf.Clamp01((turning - 25) / 70)), a);
        _tense = Mathf.Lerp(_tense, t < _tenseUntil ? 1 : 0, 1 - Mathf.Exp(-6 * dt));

        // Floor is the height above BossFx.Ground in body units. Up is world up expressed in the
        // body's local axes, matching what UpOf gives for the samples.
        _poser.Pose(new Motion
        {
            T = t,
            Floor = (here.y - BossFx.Ground(here)) / s,
            Moving = _moving, Roll = _roll, Tense = _tense,
            Shot = t - _shotAt, Flare = t - _flareAt, Nova = t - _novaAt, Land = t - _landAt,
            Hard = _hard, Second = _rig.Second,
            Up = new Vector3(Vector3.Dot(transform.right, Vector3.up), Vector3.Dot(transform.up, Vector3.up),
                Vector3.Dot(transform.forward, Vector3.up)),
        });

        // Node i pairs with Rot[i] and Off[i] because the Poser was built from this same node
        // list.
        var nodes = _rig.Nodes;
        for (var i = 0; i < nodes.Count; i++)
        {
            nodes[i].T.localRotation = nodes[i].Rest * _poser.Rot[i];
            nodes[i].T.localPosition = nodes[i].At + _poser.Off[i];
        }
    }

    /// <summary>
    /// Each case records when something happened. LateUpdate turns the time since that moment into
    /// pulses.
    /// </summary>
    public void Move(FxEvent e)
    {
        float t = Time.time;
        switch (e.Key)
        {
            case "urchin.bristle":
                // Arg is in milliseconds, so an Arg of 1500 keeps the boss tense for 1.5 s.
                _tenseUntil = t + e.Arg / 1000f;
                break;
            case "urchin.spike":
                // Spikes arriving within 0.3 s of the last accepted one do not restart the shot
                // pulse. Setting _tenseUntil to now ends any bristle window so tension fades.
                bool late = t - _shotAt > .3f;
                if (late) _shotAt = t;
                _tenseUntil = t;
                break;
            case "urchin.caltrop":
                if (t - _flareAt > .3f) _flareAt = t;
                break;
            case "urchin.bloom":
                _flareAt = _tenseUntil = t;
                break;
            case "urchin.nova":
                _novaAt = _tenseUntil = t;
                break;
            case "urchin.roll":
                _rollUntil = t + e.Arg / 1000f;
                break;
            case "urchin.land":
                _landAt = t;
                // Who/800 clamped to 0..1 sets how hard the landing is. For example, Who 400 gives
                // 0.5.
                _hard = Mathf.Clamp01(e.Who / 100f / 8);
                break;
        }
    }

    /// Poses the spine clusters, jaws and feet from a Motion.
    public sealed class Poser
    {
        /// <summary>
        /// Holds only the clusters whose node was found, in the order they were added.
        /// </summary>
        readonly List<Cluster> _cl = new();
        readonly int _body;
        readonly int[] _jaw = new int[5], _feet = new int[5];
        bool _second;
        /// <summary>
        /// Rot and Off are indexed by node and are overwritten on each Pose. Nodes that Pose never
        /// writes keep identity and zero.
        /// </summary>
        public readonly Quaternion[] Rot;
        public readonly Vector3[] Off;

        public Poser(IList<BossRig.Node> nodes)
        {
            _nodes = nodes;
            Rot = new Quaternion[nodes.Count];
            Off = new Vector3[nodes.Count];
            for (var i = 0; i < Rot.Length; i++) Rot[i] = Quaternion.identity;
            _body = At("Body");
            // Phases step by 1.26 so neighbouring clusters breathe out of step. Delays stagger the
            // shot outward from the top.
            Add("SpineTop", TopTips, CrownTips, 0, 0);
            for (var i = 0; i < 5; i++)
                Add($"SpineU{i}", UpTips, null, 1.1f + 1.26f * i, .05f + .06f * i);
            for (var i = 0; i < 5; i++)
                Add($"SpineL{i}", LowTips, null, 2.5f + 1.26f * i, .08f + .06f * i);
            Add("SpineOral", OralTips, null, 3.9f, .4f);
            for (var i = 0; i < 5; i++) { _jaw[i] = At($"Jaw{i}"); _feet[i] = At($"Feet{i}"); }
        }

        static Vector3[] Points(float[] a, float[] b)
        {
            // The arrays hold x, y, z triples. The extra points in b are appended after those from
            // a.
            int n = a.Length / 3, m = b == null ? 0 : b.Length / 3;
            var p = new Vector3[n + m];
            for (var i = 0; i < n; i++) p[i] = new Vector3(a[3 * i], a[3 * i + 1], a[3 * i + 2]);
            for (var i = 0; i < m; i++) p[n + i] = new Vector3(b[3 * i], b[3 * i + 1], b[3 * i + 2]);
            return p;
        }

        /// Where each cluster's tips are, the body's offset included.
        public IEnumerable<Vector3> Tips()
        {
            // Tips inside Second use Hot, which also holds the crown points for the top cluster.
            var body = _body >= 0 ? Off[_body] : Vector3.zero;
            foreach (var c in _cl)
            {
                var r = c.Rest * Rot[c.Node];
                foreach (var p in _second ? c.Hot : c.Tips) yield return body + c.At + Off[c.Node] + r * p;
            }
        }

        /// Where each cluster has slid along its own axis, with the body
        /// left out of it.
        public IEnumerable<float> Slides()
        {
            // Off of a cluster node is its axis times its slide, so this dot product returns the
            // slide.
            foreach (var c in _cl) yield return Vector3.Dot(Off[c.Node], c.Axis);
        }

        /// Rises to 1 over `rise` s, holds `hold`, then settles by
        /// e^(-3s)·cos(1.5 pi s)·(1-s), with s the fraction of `fall` gone.
        public static float Pulse(float s, float rise, float hold, float fall) =>
            s < 0 || s >= rise + hold + fall ? 0
            : s < rise ? Mathf.SmoothStep(0, 1, s / rise)
            : s < rise + hold ? 1
            : Mathf.Exp(-3 * ((s - rise - hold) / fall)) * Mathf.Cos(1.5f * Mathf.PI * (s - rise - hold) / fall)
              * (1 - (s - rise - hold) / fall);

        /// The contact tips of every cluster are kept clear of a level floor.
        public void Pose(in Motion m)
        {
            _second = m.Second;
            float t = m.T, roll = Mathf.Clamp01(m.Roll), tense = Mathf.Clamp01(m.Tense);
            // This up vector is the negated Motion.Up, so for an upright body it points down. Dot
            // products with it measure depth below the body.
            var up = m.Up.sqrMagnitude > 1e-6f ? -m.Up.normalized : Vector3.down;

            // A Floor of 0 or less falls back to Ground. Other values are limited to the range
            // Ground-1 to Ground+0.6.
            float wheel = m.Floor > 0 ? Mathf.Clamp(m.Floor, Ground - 1, Ground + .6f) : Ground;
            // At full Moving the floor follow is ignored and the default Ground is used.
            float level = Mathf.Lerp(wheel, Ground, Mathf.Clamp01(m.Moving));
            float land = Mathf.Clamp01(m.Hard) * Pulse(m.Land, .06f, .05f, .6f);
            float was = Mathf.Max(0, Ground - level);
            // This is a soft curve: was=0.5 gives lifted of about 0.266, so the body shifts about
            // 0.234 against the down direction. A hard landing pushes it the other way by
            // 0.2×land.
            float lifted = Sink * (1 - Mathf.Exp(-was / Sink));
            var bodyOff = up * (.2f * land - (was - lifted));
            if (_body >= 0) Off[_body] = bodyOff;

            float seam = m.Second ? .045f : .035f;
            float rate = m.Second ? 3.6f : 2, ripple = m.Second ? .17f : .14f;

            foreach (var c in _cl)
            {
                float p = c.Phase;
                // Jitter is zero when calm in the first phase, which skips both Turn calls.
                float wander = (m.Second ? 1.1f : 0) + .8f * tense;
                var rot = wander > 0
                    ? BossRig.Turn(Vector3.right, wander * Mathf.Sin(t * 37 + p * 2.3f))
                      * BossRig.Turn(Vector3.forward, wander * Mathf.Sin(t * 43 + p * 1.7f))
                    : Quaternion.identity;
                Rot[c.Node] = rot;

                // Slow breathing fades with tension and rolling. Tension pulls the cluster in by
                // ripple. The second phase adds fast jitter and raises the top cluster by 0.12.
                float slide = seam * Mathf.Sin(t * rate + p) * (1 - tense) * (1 - roll)
                    - tense * ripple + (m.Second ? .012f * Mathf.Sin(t * 41 + p * 3) : 0)
                    + (c.Top && m.Second ? .12f : 0);
                // When rolling, every cluster draws in toward -ripple, and the oral cluster draws
                // in to -0.3.
                slide = Mathf.Lerp(slide, c.Oral ? -.3f : -ripple, roll);

                // Shot, flare and nova pulses add up. In their settling tails they can go
                // negative.
                float warden = Pulse(m.Shot - c.Delay, .05f, .12f, .6f)
                    + (c.Top ? 1 : Out) * Pulse(m.Flare - (c.Top ? 0 : .05f), .06f, Out, .7f)
                    + (c.Top ? 1 : .85f) * Pulse(m.Nova, .05f, Sink, In);
                // A positive sum pushes the slide toward Out, fully at 1. A negative sum makes a
                // small inward dip of 0.12 per unit.
                slide = warden >= 0 ? Mathf.Lerp(slide, Out, Mathf.Min(1, warden)) : slide + .12f * warden;

                float axisY = Vector3.Dot(c.Axis, up);
                // Only clusters whose axis points at least slightly downward can reach the floor.
                if (axisY > .05f)
                {
                    var here = c.Rest * rot;
                    float top = float.MinValue;
                    foreach (var q in c.Hot) top = Mathf.Max(top, Vector3.Dot(c.At + here * q, up));
                    // The deepest Hot tip plus slide×axisY may not pass the floor, which lies
                    // level minus the body's downward shift below. This cap is applied before the
                    // final clamp.
                    slide = Mathf.Min(slide, (level - Vector3.Dot(bodyOff, up) - top) / axisY);
                }
                Off[c.Node] = c.Axis * Mathf.Clamp(slide, -.9f, Out);
            }

            for (var i = 0; i < 5; i++)
            {
                // The foot angle sways between -3 and 23 by default, rises with landing and drops
                // when rolling, then is clamped to -10..30.
                float plant = 10 + 13 * Mathf.Sin(t * (m.Second ? 2.1f : 1.3f) + i * 1.26f) + 22 * land - 16 * roll;
                if (_feet[i] >= 0) Rot[_feet[i]] = BossRig.Turn(Vector3.right, Mathf.Clamp(plant, -10, 30));

                float cycle = m.Second ? 3.1f : 5.3f;
                // A 0.04 s offset per jaw staggers the snaps. Only the first 0.7 s of each cycle
                // swings, as two humps of up to 18.
                float gait = Mathf.Repeat(t + i * .04f, cycle);
                float swing = gait < .7f
                    ? 18 * Mathf.Abs(Mathf.Sin(gait / .7f * 2 * Mathf.PI)) : 0;
                // Flare and nova open the jaws wider but do not add to the idle swing. The larger
                // angle wins.
                float gun = Mathf.Max(swing, Mathf.Max(35 * Pulse(m.Flare, .12f, Sink, .5f),
                    22 * Pulse(m.Nova, .08f, .3f, .6f)));
                if (_jaw[i] >= 0) Rot[_jaw[i]] = BossRig.Turn(Vector3.right, -gun);
            }
        }

        /// <summary>
        /// Returns -1 when no node has that name. Every caller checks for this.
        /// </summary>
        int At(string n) { for (var i = 0; i < _nodes.Count; i++) if (_nodes[i].Name == n) return i; return -1; }
        void Add(string name, float[] tips, float[] hot, float phase, float delay)
        {
            int n = At(name);
            // A missing spine node is skipped, so rigs with fewer clusters still pose.
            if (n < 0) return;
            var node = _nodes[n];
            _cl.Add(new Cluster
            {
                Node = n, At = node.At, Rest = node.Rest,
                Axis = node.Rest * Vector3.up, Tips = Points(tips, null), Hot = Points(tips, hot),
                Phase = phase, Delay = delay, Top = name == "SpineTop", Oral = name == "SpineOral",
            });
        }
        IList<BossRig.Node> _nodes;

        /// <summary>
        /// Stores a copy of the node's rest position and rotation, and the local up axis it slides
        /// along.
        /// </summary>
        sealed class Cluster
        {
            public int Node;
            public Vector3 At, Axis;
            public Quaternion Rest;
            public Vector3[] Tips, Hot;
            public float Phase, Delay;
            public bool Top, Oral;
        }
    }

    /// <summary>
    /// Shot, Flare, Nova and Land are seconds since each event, and negative values give no pulse.
    /// Moving, Roll, Tense and Hard are clamped to 0..1 when posed.
    /// </summary>
    public struct Motion
    {
        public float T;
        public Vector3 Up;
        public float Floor, Moving, Roll, Tense, Shot, Flare, Nova, Land,
            Hard;
        public bool Second;
    }
}
