/*
 * Drives a segmented boss rig in a stepped, low-frame-rate style and also builds fixed preview
 * poses. Move records when each effect event last fired, with debouncing. Once per 1/12-second
 * step, or sooner when an event has marked the pose dirty, LateUpdate turns those timestamps into
 * seconds-since values in a Motion. Poser.Pose converts that Motion into per-node rotations and
 * offsets that are snapped to angle and distance grids. Moments runs the same Poser over hand-made
 * Motions, so the previews match live behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo;

public class BossVoxel : MonoBehaviour, BossRig.IMoves
{
    public const float Steps = 12f;
    public const float Snap = 6f;
    public const float Grain = 0.05f;

    BossRig _rig;

    /// <summary>
    /// Stores the event time only. Events that fire again inside their cooldown return before
    /// _dirty is set, so they neither restart the effect nor force a re-pose.
    /// </summary>
    public void Move(FxEvent e)
    {
        float now = Time.time;
        switch (e.Key)
        {
            case "voxel.out": _outAt = now; break;
            case "voxel.in":
                // An "in" counts only if it comes within 0.6 s of the last "out". Otherwise it is
                // ignored.
                if (now - _outAt > 0.6f) return;
                _inAt = now;
                break;
            case "voxel.copy":
            case "voxel.tile":
            case "voxel.select":
            case "voxel.delete":
                if (now - _pulseAt < 0.3f) return;
                _pulseAt = now;
                break;
            case "voxel.bolt":
                if (now - _boltAt < 0.4f) return;
                _boltAt = now;
                break;
            case "voxel.load":
                _loadAt = now;
                // Arg is in milliseconds and is floored to a minimum duration. For example, Arg
                // 200 gives 0.2, which is raised to 0.3 s.
                _loadFor = Mathf.Max(0.3f, e.Arg / 1000f);
                break;
            case "voxel.undo":
                _undoAt = now;
                _undoFor = Mathf.Max(0.5f, e.Arg / 1000f);
                break;
            case "voxel.restored":
                _restoreAt = now;
                // A restore cancels any running undo. The value -99 makes later undo checks see it
                // as inactive.
                _undoAt = -99f;
                break;
            case "voxel.fatal":
                _fatalAt = now;
                _fatalFor = Mathf.Max(0.3f, e.Arg / 1000f);
                break;
            default: return;
        }

        // Forces LateUpdate to re-pose on its next call, even if the animation step has not
        // changed.
        _dirty = true;
    }

    BossBody _look;
    Poser _poser;
    Vector3 _last;
    float _yaw;
    float _spin;
    float _speed;
    float _swim;
    int _seed;
    static int _seeds;
    bool _dirty;
    bool _drawn;
    float _side = 1f;

    /// <summary>
    /// Timestamps start at -99, so now minus the timestamp is large and every effect begins
    /// inactive.
    /// </summary>
    float _outAt = -99f;
    float _inAt = -99f;
    float _pulseAt = -99f;
    float _boltAt = -99f;
    float _loadAt = -99f;
    float _undoAt = -99f;
    float _restoreAt = -99f;
    float _fatalAt = -99f;
    float _loadFor = 0.9f;
    float _undoFor = 3f;
    float _fatalFor = 2.5f;

    /// <summary>
    /// Starts at int.MinValue so that the first LateUpdate never matches it and always poses.
    /// </summary>
    int _step = int.MinValue;

    /// <summary>
    /// The base look sets every since-value to 99, which disables all effects. Each entry then
    /// overrides only what it shows: an effect starts when its since-value is small, for example
    /// Grain. Nose is the pitch in degrees, and glitched is the number of glitch hits the pose must
    /// contain.
    /// </summary>
    public static IEnumerable<BossRig.Moment> Moments(List<BossRig.Node> nodes)
    {
        var poser = new Poser(nodes);
        var look = new Motion { Up = Vector3.up, Side = 1f, Out = 99f, In = 99f, Pulse = 99f,
            Bolt = 99f, Load = 99f, LoadFor = 0.9f, Undo = 99f, UndoFor = 3f, Restore = 99f,
            Fatal = 99f, FatalFor = 2.5f, Seed = 7 };
        var moments = new[] {
            ("rest", 0f, look with { T = 0.5f, Swim = 0.6f }, 0),
            ("swim", 0f, look with { T = 1.0f, Swim = 2.4f, Speed = 4f }, 0),
            ("turn", 0f, look with { T = 1.3f, Swim = 1.2f, Speed = 2f, Spin = 1.6f }, 0),
            ("glitch", 0f, look with { T = 2.0f, Swim = 0.3f }, 1),
            ("out", 0f, look with { T = 2.2f, Out = Grain }, 0),
            ("in", 0f, look with { T = 2.4f, Out = 0.3f, In = 0.1f }, 0),
            ("coil", 10f, look with { T = 2.6f, Swim = 1.0f }, 0),
            ("bolt", -3f, look with { T = 2.8f, Swim = 1.0f, Bolt = Grain }, 0),
            ("pulse", 0f, look with { T = 3.0f, Pulse = 0.2f }, 0),
            ("load", 0f, look with { T = 3.2f, Load = 0.4f }, 0),
            ("restore", 0f, look with { T = 3.3f, Restore = 0.1f }, 0),
            ("undo", 0f, look with { T = 3.4f, Swim = -1f, Spin = -2.1f, Undo = 1.8f }, 0),
            ("fatal", 0f, look with { T = 6.84f, Fatal = 0.9f }, 0),
            ("copyswim", 0f, look with { T = 1.0f, Swim = 2.4f, Speed = 6f, Copy = true }, 0),
            ("copyglitch", 0f, look with { T = 2.0f, Copy = true }, 1),
            ("copybolt", 0f, look with { T = 2.8f, Bolt = 0.1f, Copy = true }, 0),
        };

        foreach (bool second in new[] { false, true })
        foreach (var (name, nose, part, glitched) in moments)
        {
            // The second pass skips copy and load entries, so it yields the remaining entries with
            // a "2" suffix.
            if (second && (part.Copy || name == "load")) continue;

            var m = part with { Up = ForNose(nose), Second = second };
            poser.Pose(m);
            // Advances time one step (1/12 s) at a time until the random glitch shows up, needing
            // one hit normally or two in the second pass. The loop gives up after 5000 tries.
            for (int i = 0; i < 5000 && poser.Glitched < glitched * (second ? 2 : 1); i++)
            {
                m.T += 1f / 12f;
                poser.Pose(m);
            }
            var turn = new Quaternion[nodes.Count];
            var off = new Vector3[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            { turn[i] = nodes[i].Rest * poser.Rot[i]; off[i] = nodes[i].At + poser.Off[i]; }
            yield return new BossRig.Moment { Name = name + (second ? "2" : ""), Root = BossRig.Turn(Vector3.right, -nose), Turn = turn, At = off };
        }
    }

    /// <summary>
    /// Pitch in degrees to an up vector in the y/z plane. For example, 0 gives (0,1,0) and 10 gives
    /// about (0, 0.985, 0.174).
    /// </summary>
    internal static Vector3 ForNose(float nose) => new Vector3(0f, Mathf.Cos(nose * Mathf.Deg2Rad), Mathf.Sin(nose * Mathf.Deg2Rad));

    void Start()
    {
        _rig = GetComponent<BossRig>();
        _look = GetComponent<BossBody>();
        if (!_rig) { enabled = false; return; }
        _poser = new Poser(_rig.Nodes);
        _last = transform.position;
        _yaw = Heading();
        // Each instance takes the next value of a shared counter, so two bosses get different
        // glitch patterns.
        _seed = _seeds = _seeds + 1;
        // A boss that is not Second starts with a short 0.6 s load animation.
        if (!_rig.Second) { _loadAt = Time.time; _loadFor = 0.6f; }
    }

    float Heading() => Mathf.Atan2(transform.forward.x, transform.forward.z);

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // Skips paused frames and frozen bodies. The pose simply holds.
        if (dt <= 0f || !_rig || _look && _look.Frozen) return;

        float now = Time.time;
        // Frame-rate independent smoothing factor. At 60 fps, f is about 0.154 per frame.
        float f = 1f - Mathf.Exp(-10f * dt);
        // Speed is measured in units of the rig top's scale, so larger bosses do not swim faster.
        // The floor prevents division by zero.
        float top = Mathf.Max(0.0001f, _rig.Top.lossyScale.x);

        var pos = transform.position;
        var move = pos - _last;
        _last = pos;
        // A jump of more than 8 units in one frame is treated as a teleport, so speed and spin
        // ease toward zero instead of spiking.
        bool warp = move.sqrMagnitude > 64f;
        float head = Heading();
        // DeltaAngle wraps the difference, so crossing ±180° gives a small turn instead of about
        // 360°.
        float turn = Mathf.DeltaAngle(_yaw * Mathf.Rad2Deg, head * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        _yaw = head;
        _speed = Mathf.Lerp(_speed, warp ? 0f : Mathf.Min(Steps, move.magnitude / (dt * top)), f);
        _spin = Mathf.Lerp(_spin, warp ? 0f : turn / dt, f);

        bool snake = _look && _look.Kind == EnemyKind.Glitch;
        bool second = _rig.Second && !snake;

        // When the undo duration runs out, it becomes a restore that starts exactly at the end
        // time, not at this frame.
        if (_undoAt >= 0f && now - _undoAt >= _undoFor) { _restoreAt = _undoAt + _undoFor; _undoAt = -99f; _dirty = true; }
        bool fate = _undoAt >= 0f;

        // Base rate is 0.7 cycles/s and reaches 1.66 at speed 8. Second mode and the Glitch kind
        // each speed it up.
        float rate = (0.7f + 0.12f * Mathf.Min(_speed, 8f)) * (second ? 1.4f : 1f) * (snake ? 1.3f : 1f);
        // While an undo is running, the swim phase runs backwards at double rate. Repeat keeps the
        // phase within 0..2π.
        _swim = Mathf.Repeat(_swim + dt * Mathf.PI * 2f * rate * (fate ? -2f : 1f), Mathf.PI * 2f);

        // World up expressed in the transform's local axes. Its z component is the nose pitch.
        var up = new Vector3(Vector3.Dot(transform.right, Vector3.up), Vector3.Dot(transform.up, Vector3.up), Vector3.Dot(transform.forward, Vector3.up));
        float nose = Mathf.Asin(Mathf.Clamp(up.z, -1f, 1f)) * Mathf.Rad2Deg;
        // Hysteresis flips the coil side once each time the nose rises above 3°. It rearms only
        // after the nose drops below 1°.
        if (!_drawn && nose > 3f) { _drawn = true; _side = -_side; }
        else if (_drawn && nose < 1f) _drawn = false;

        int step = Mathf.FloorToInt(now * Steps);
        // This gate makes the animation update at 12 poses per second.
        if (step == _step && !_dirty) return;
        _step = step;
        _dirty = false;

        _poser.Pose(new Motion
        {
            T = now, Swim = _swim, Speed = _speed, Spin = _spin, Up = up, Side = _side,
            Out = now - _outAt, In = now - _inAt, Pulse = now - _pulseAt, Bolt = now - _boltAt,
            Load = now - _loadAt, LoadFor = _loadFor,
            Undo = fate ? now - _undoAt : 99f, UndoFor = _undoFor, Restore = now - _restoreAt,
            Fatal = now - _fatalAt, FatalFor = _fatalFor,
            Seed = _seed, Second = second, Copy = snake,
        });

        var nodes = _rig.Nodes;
        for (int i = 0; i < nodes.Count; i++)
        {
            // Rot and Off are indexed in the same order as the rig nodes, because the Poser was
            // built from _rig.Nodes.
            nodes[i].T.localRotation = nodes[i].Rest * _poser.Rot[i];
            nodes[i].T.localPosition = nodes[i].At + _poser.Off[i];
        }
    }

    public sealed class Poser
    {
        public readonly Quaternion[] Rot;
        public readonly Vector3[] Off;
        public int Glitched;

        /// <summary>
        /// Node indices found by name. An index is -1 when the rig lacks that node, and every write
        /// below skips -1.
        /// </summary>
        readonly int[] _chain = new int[5], _fin = new int[2], _chunk = new int[4];
        readonly float[] _yaw = new float[5], _side = new float[5], _lift = new float[5];

        const float FinOut = 8f, Bent = 18f;
        static readonly float[] Wave = { 0.4f, 0.6f, 0.8f, 1f, 1.3f };
        static readonly float[] Coil = { 0f, 8f, 12f, 16f, 22f };
        static readonly float[] Width = { 1f, 0.8f, 0.45f, 0.25f };
        static readonly float[] Orbit = { 66f, -48f, 84f, -48f };
        static readonly float[] Start = { 0f, 100f, 210f, 280f };
        static readonly Vector3[] Away = { new(-0.649f, 0.760f, 0f), new(0.317f, -0.948f, 0f), new(-0.996f, 0.094f, 0f), new(0.946f, 0.323f, 0f) };

        public Poser(IList<BossRig.Node> nodes)
        {
            Rot = new Quaternion[nodes.Count];
            Off = new Vector3[nodes.Count];
            for (int i = 0; i < Rot.Length; i++) Rot[i] = Quaternion.identity;
            var chain = new[] { "Head", "BodyA", "BodyB", "BodyC", "Tail" };
            for (int i = 0; i < 5; i++) _chain[i] = Find(chain[i]);
            _fin[0] = Find("FinL"); _fin[1] = Find("FinR");
            for (int i = 0; i < 4; i++) _chunk[i] = Find("Chunk" + "ABCD"[i]);

            int Find(string n)
            {
                for (int i = 0; i < nodes.Count; i++) if (nodes[i].Name == n) return i;
                return -1;
            }
        }

        /// <summary>
        /// Skips missing nodes.
        /// </summary>
        void Set(int node, Quaternion q) { if (node >= 0) Rot[node] = q; }
        /// <summary>
        /// Snaps an angle to multiples of 6°. For example, 14 gives 12 and 16 gives 18.
        /// </summary>
        static float Deg(float a) => Mathf.Round(a / Snap) * Snap;
        static float Grid(float d) => Mathf.Round(d / Grain) * Grain;
        /// <summary>
        /// Converts seconds-since into whole steps. Capping at 999 keeps large inactive values from
        /// overflowing int.
        /// </summary>
        static int Step(float since) => Mathf.FloorToInt(Mathf.Min(since, 999f) * Steps);

        /// <summary>
        /// Deterministic per-step noise from the step number, seed and salt. The top 24 bits are
        /// divided by 2^24, giving a value in [0, 1).
        /// </summary>
        static float Hash(int n, int seed, int salt)
        {
            uint h = unchecked((uint)n * 0x9E3779B1u ^ (uint)seed * 0x85EBCA77u ^ (uint)salt * 0xC2B2AE35u);
            h = (h ^ (h >> 16)) * 0x7FEB352Du; h = (h ^ (h >> 15)) * 0x846AC297u;
            return (float)((h ^ (h >> 16)) >> 8) / (1 << 24);
        }

        public void Pose(in Motion m)
        {
            int step = Mathf.FloorToInt(m.T * Steps);
            float tick = step / Steps;
            // Rise is the nose pitch over 6°, clamped to 0..1 and rounded to thirds. For example,
            // 3° gives 0.5, which rounds to 0.667, and the -3° preview gives 0.
            float rise = Mathf.Round(Mathf.Clamp01(Mathf.Asin(Mathf.Clamp(m.Up.z, -1f, 1f)) * Mathf.Rad2Deg / Snap) * 3f) / 3f;
            // Wave amplitude in degrees. It is 5 at rest and reaches the 14 cap at a speed of 3.6.
            float amp = Mathf.Min(5f + 2.5f * m.Speed, 14f) * (m.Second ? 1.3f : 1f);
            float ctrl = Mathf.Clamp(-m.Spin * 6f, -9f, 9f);
            // Per-step glitch probability for each middle segment.
            float fail = m.Second ? 0.2f : m.Copy ? 0.03f : 0.01f;
            bool dying = m.Fatal < m.FatalFor;
            int bolt = Step(m.Bolt), kick = Step(m.Pulse);

            for (int i = 0; i < 5; i++)
            {
                // Each segment lags 1.1 rad behind the one in front, which sends the wave down the
                // body.
                float k = Mathf.Sin(m.Swim - 1.1f * i);
                // In second mode, sign·√|k| flattens the sine toward a square wave, giving a
                // jerkier motion.
                if (m.Second) k = Mathf.Sign(k) * Mathf.Sqrt(Mathf.Abs(k));
                float s = amp * Wave[i] * k + (i > 0 ? ctrl : 0f) + m.Side * rise * Coil[i];
                // Bolt coils the body in for two steps and overshoots outward on the third. With
                // Copy, an outward wind-up comes first, and the rest is delayed by two steps.
                if (m.Copy && bolt < 2) s += m.Side * 0.7f * Coil[i];
                else if (bolt - (m.Copy ? 2 : 0) < 2)
                    s -= m.Side * 0.8f * Coil[i];
                else if (bolt - (m.Copy ? 2 : 0) == 2) s += m.Side * 0.3f * Coil[i];
                _yaw[i] = s; _side[i] = _lift[i] = 0f;
            }

            float bite = 0f, flick = 0f;
            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? 1f : -1f, want = 0f, shrink = 0f, fin = 0f;
                float lurch = 0f, push = 0f;
                // Out, when newer than In and under 1 s, displaces chunks 0–1 at step 0 and all
                // chunks from step 1.
                if (m.Out < m.In && m.Out < 1f && i <= 1 + 3 * Step(m.Out))
                {
                    want = 0.45f;
                    shrink = Steps;
                }
                // In or Restore displaces every chunk at step 0, then releases one chunk per step
                // from the front, so all are free after four steps.
                if (i >= Step(m.In) || i >= Step(m.Restore))
                {
                    want = 0.45f;
                    shrink = Steps;
                }
                // Load holds chunk i until a threshold that grows toward the tail. With LoadFor
                // 0.9, the thresholds are 2, 4, 6 and 9 steps. Dividing by the width mix keeps
                // narrow chunks from vanishing after the later Width multiply.
                if (Step(m.Load) < Mathf.RoundToInt((i + 1) / 5f * m.LoadFor * Steps))
                { want = 0.9f / (0.5f + 0.5f * Width[i]); shrink = Bent; fin = 0.3f; }
                float dir = side;
                if (m.Undo < m.UndoFor)
                {
                    float fade = m.Undo / m.UndoFor;
                    want = Mathf.Max(want, 0.15f + 0.3f * fade);
                    shrink = Mathf.Max(shrink, 6f + 6f * fade);
                    // The undo displacement swaps sides every 3 steps (0.25 s).
                    if (Step(m.Undo) / 3 % 2 == 1) dir = -side;
                }
                lurch += dir * want * Width[i];
                shrink *= dir;
                push += side * fin;
                // A pulse shoves the chunk whose index equals the steps since the pulse, then
                // pulls it back one step later. The shove therefore travels tailward.
                if (kick == i) { lurch += 0.45f * side * Width[i]; shrink += Steps * side; }
                else if (kick == i + 1) lurch -= 0.2f * side * Width[i];
                if (dying && Hash(step, m.Seed, i + 32) < 0.7f)
                {
                    float s = Hash(step, m.Seed, i + 40) < 0.5f ? -1f : 1f;
                    lurch += s * (0.15f + 0.2f * Hash(step, m.Seed, i + 48)) * Width[i];
                    shrink -= s * (6f + Steps * Hash(step, m.Seed, i + 56));
                    push += 0.2f * (Hash(step, m.Seed, i + 64) - 0.5f);
                }
                // Bite is the largest sideways gap between neighbouring chunks. It sets how far
                // the debris pieces fly out.
                if (i > 0) bite = Mathf.Max(bite, Mathf.Abs(lurch - flick));
                flick = lurch;
                // Chunk 0 moves segments 0 and 1. Chunk i>0 moves only segment i+1.
                int body = i == 0 ? 0 : i + 1;
                _yaw[body] += shrink;
                for (int n = body; n <= i + 1; n++) { _side[n] += lurch; _lift[n] += push; }
            }

            Glitched = 0;
            for (int i = 1; i <= 3; i++)
            {
                // A hit happens on this step, or carries over from the previous step half the
                // time, so a glitch lasts one or two steps.
                int hit = Hash(step, m.Seed, i) < fail ? step
                    : Hash(step - 1, m.Seed, i) < fail && Hash(step - 1, m.Seed, i + 8) < 0.5f ? step - 1
                    : int.MinValue;
                if (hit != int.MinValue)
                {
                    float d = Hash(hit, m.Seed, i + 16) < 0.5f ? -1f : 1f;
                    _side[i] += d * (Hash(hit, m.Seed, i + 24) < 0.5f ? 0.1f : 0.15f) * (m.Copy ? 1.6f : 1f);
                    if (m.Second) _yaw[i] += d * 6f;
                    Glitched++;
                }
            }

            float slack = Grid((m.Second ? 0.15f : 0.1f) * Mathf.Sin(tick * (m.Second ? 3.8f : 2.5f)));
            for (int i = 0; i < 5; i++)
            {
                // The head yaw is not clamped. Body segments are held to ±18° before snapping.
                _yaw[i] = Deg(i > 0 ? Mathf.Clamp(_yaw[i], -Bent, Bent) : _yaw[i]);
                _side[i] = Grid(_side[i]); _lift[i] = Grid(_lift[i]);
            }

            for (int i = 0; i < 5; i++)
            {
                int node = _chain[i];
                if (node < 0) continue;
                var q = BossRig.Turn(Vector3.up, _yaw[i]);
                Rot[node] = q;
                // Subtracting the previous segment's shift makes each offset relative to the
                // segment before it. The head gets the vertical slack bob instead.
                Off[node] = q * new Vector3(_side[i], _lift[i], 0f)
                    - (i > 0 ? new Vector3(_side[i - 1], _lift[i - 1], 0f) : new Vector3(0f, -slack, 0f));
            }

            float beat = Mathf.Min(1.2f + 0.25f * m.Speed, 2.4f) * (m.Second ? 1.5f : 1f);
            float thrash = m.Second ? 24f : Bent;
            var neck = _chain[1] >= 0 ? Off[_chain[1]] : Vector3.zero;
            float yawn = Mathf.Sin(_yaw[1] * Mathf.Deg2Rad);
            for (int side = 0; side < 2; side++)
            {
                // Fins flare to 24° during the first two pulse steps or while dying. Otherwise
                // they beat between 6° and the thrash angle, with the two fins in antiphase.
                float want = kick <= 1 | dying ? 24f : 6f + (thrash - 6f) * 0.5f * (1f + Mathf.Sin(2f * Mathf.PI * beat * tick + side * Mathf.PI));
                float rx = Mathf.Max(0f, side == 0 ? -neck.x : neck.x), n = 0.5f * Mathf.Max(0f, side == 0 ? yawn : -yawn);
                // Lid is the minimum opening that keeps a fin clear when the neck shifts or yaws
                // toward that side. It is rounded up to the 6° grid below, and the result is
                // capped at 60°.
                float lid = Mathf.Asin(Mathf.Min(1f, Mathf.Max(2f * (rx + 0.04f), rx + n + 0.04f))) * Mathf.Rad2Deg - FinOut;
                var lean = BossRig.Turn(Vector3.up, Mathf.Min(60f, Mathf.Max(Deg(want), Mathf.Ceil(lid / Snap) * Snap)));
                Set(_fin[side], side == 0 ? lean : BossRig.Mirror(lean));
            }

            for (int i = 0; i < 4; i++)
            {
                int node = _chunk[i];
                if (node < 0) continue;
                // Debris orbits at a fixed degrees-per-second rate from its own start angle.
                // Elapsed fatal time is added, scaled by 1.5, so the orbit speeds up while dying.
                var q = BossRig.Turn(Vector3.forward, Deg(Orbit[i] * (tick + 1.5f * Mathf.Min(m.Fatal, m.FatalFor)) + Start[i]));
                // Cancels the tail yaw for chunk 3.
                if (i == 3) q = BossRig.Turn(Vector3.up, -_yaw[4]) * q;
                // Debris appears only in second mode. Otherwise it stays at rest.
                Rot[node] = m.Second ? q : Quaternion.identity;
                Off[node] = m.Second ? q * (Away[i] * Grid(bite)) : Vector3.zero;
            }
        }
    }

    public struct Motion
    {
        /// <summary>
        /// Since-values are seconds since an event. A value at or above its duration, or 99, means
        /// inactive.
        /// </summary>
        public float T, Swim, Speed, Spin, Out, In, Pulse, Bolt, Load, LoadFor, Undo, UndoFor, Restore, Fatal, FatalFor;
        public Vector3 Up;
        public float Side;
        public int Seed;
        public bool Second, Copy;
    }
}
