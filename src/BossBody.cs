/*
 * Gives a creature secondary motion every frame after the game has moved it. Start collects hinge
 * joints or leg bones to sway, unless a BossSteed, BossRig or BossEye component is on the object.
 * LateUpdate advances that sway and emits aura particles, then, from 0.6 s after spawn, calls
 * Measure once and Feel on every later frame. Feel smooths velocity and acceleration, detects
 * landings, plays footsteps and calls, reads health loss for recoil and flash, steps two springs,
 * and hands the result to Pose. Pose rewrites each top-level child from its remembered rest pose,
 * and Unpose and OnDisable give that rest pose back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BranoVo
{
    // Secondary motion for a roster creature: swimmers sway as they swim, every creature leans into its own
    // acceleration and squashes a little as it lands.
    public class BossBody : MonoBehaviour
    {
        public EnemyKind Kind;
        public bool Second;    // the second body: sways faster and wider and puts out aura more often

        /// <summary>
        /// Per swaying transform: its resting local rotation, the hinge axis it swings about, a
        /// phase offset so neighbours swing out of step, and a weight for how far it trails through
        /// turns (0 means no trailing).
        /// </summary>
        private readonly List<(Transform t, Quaternion rest, Vector3 axis, float phase, float tailward)> _swing = new List<(Transform, Quaternion, Vector3, float, float)>();
        private readonly List<Part> _parts = new List<Part>();       // where each part rests, by position
        private Renderer[] _skin = new Renderer[0];
        private Vector3 _hitAxis = Vector3.right;
        private float _size = 1f;
        private Vector3 _last;
        private float _speed;
        private float _nextAura;
        private float _t;
        private float _born;
        private BossSteed _steed;
        private BossRig _rig;
        private Creature _me;
        private bool _grounded;    // posed about its feet rather than its centre
        private bool _measured;
        private bool _flashing;

        // bounds centre as a local-frame offset under the root and half height; measured once the rig has
        // settled into its spawn pose
        private Vector3 _center;
        private Vector3 _vel;        // world velocity, m/s
        private Vector3 _acc;        // world acceleration, m/s²
        private float _half;
        private float _yaw, _yawRate;
        private float _squash, _squashVel;
        private float _fall;
        private float _hitTilt, _hitVel, _hitSum;
        /// <summary>
        /// int.MinValue marks that no health has been read yet, so the first reading only records a
        /// baseline.
        /// </summary>
        private int _hp = int.MinValue;
        private float _flashUntil;
        /// <summary>
        /// _hitAt starts in the past so the first hit is not held back by the 0.15 s gap; _top is
        /// the highest health seen and sets the hit thresholds.
        /// </summary>
        private float _freezeUntil, _hitAt = -9f, _top;
        private float _walked;
        private BossVoice.Gait? _gait;
        private float _growlAt, _criedAt = -9f;

        private const float W = 16f;       // squash spring frequency
        private const float Damp = 0.32f;  // squash spring damping
        private const float HitW = 30f;    // recoil spring frequency
        /// <summary>
        /// Shared by every body: for each minion kind, the time before which no further footstep of
        /// that kind plays.
        /// </summary>
        private static readonly Dictionary<EnemyKind, float> MinionStep = new Dictionary<EnemyKind, float>();
        /// <summary>
        /// One white property block, created on first use and shared by all bodies.
        /// </summary>
        private static MaterialPropertyBlock _white;

        public static BossBody Of(int id)
        {
            Transform t = BossFx.BodyOf(id);
            return t && t ? t.GetComponent<BossBody>() : null;
        }

        private void Start()
        {
            _last = transform.position; _born = Time.time;
            _me = GetComponent<Creature>();
            // These kinds are posed about the bottom of their bounds; the rest pivot about the
            // bounds centre.
            _grounded = Kind == EnemyKind.Warden || Kind == EnemyKind.Urchin || Kind == EnemyKind.Steed || Kind == EnemyKind.Stonefish;
            _gait = BossVoice.GaitOf(Kind); _growlAt = Time.time + Random.Range(12f, 18f);
            _steed = GetComponent<BossSteed>();
            _rig = GetComponent<BossRig>();
            // Bodies driven by a steed, rig or eye component get no sway list, though they still
            // lean, squash and recoil.
            if (_steed || _rig || GetComponent<BossEye>()) return;
            int i = 0;
            foreach (HingeJoint joint in GetComponentsInChildren<HingeJoint>())
                _swing.Add((joint.transform, joint.transform.localRotation, joint.axis, i++ * 0.8f, Kind == EnemyKind.Urchin ? 0f : 0.25f + 0.25f * i));
            if (_swing.Count == 0)
            {
                // no hinge joints: sway the bones named leg* instead, a quarter turn apart
                foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>())
                    foreach (Transform b in r.bones.Where(b => b && b.name.StartsWith("leg")))
                        _swing.Add((b, b.localRotation, Vector3.forward, i++ * Mathf.PI * 0.5f, 0f));
            }
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime; if (dt <= 0) return;
            float now = Time.time;
            Vector3 step = transform.position - _last; _last = transform.position;
            // A move of more than 8 m in one frame (64 is 8 squared) is treated as a jump and kept
            // out of speed and velocity.
            bool jumped = step.sqrMagnitude > 64f;  // teleport or respawn: not real motion
            // Frame-rate independent smoothing: at dt = 0.02 the new sample gets weight 1 −
            // e^−0.08 ≈ 0.077.
            if (!jumped) _speed = Mathf.Lerp(_speed, step.magnitude / dt, 1 - Mathf.Exp(-4f * dt));
            // The sway phase runs at 2 rad/s at rest and at most 12 rad/s; while Frozen it holds,
            // so the pose stalls.
            if (!Frozen) _t += dt * (2f + Mathf.Min(10f, _speed * 1.2f)) * (Second ? 1.25f : 1f);
            // Swing amplitude in degrees, from 12 at rest to 28 at 6 m/s or faster.
            float amp = Mathf.Lerp(12f, 28f, Mathf.Clamp01(_speed / 6f)) * (Second ? 1.35f : 1f);

            Vector3 fwd = transform.forward.Flat();
            float target = fwd.sqrMagnitude > 1e-4f ? Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg : _yaw;
            // A jump zeroes the turn rate so a respawn's facing change does not spike the
            // trailing.
            _yawRate = jumped ? 0 : Mathf.Lerp(_yawRate, Mathf.DeltaAngle(_yaw, target) / dt, 1 - Mathf.Exp(-10f * dt));
            _yaw = target;
            // yaw against motion: the rump trails through a turn, per tailward weight, trailing segments most
            float yawLag = Mathf.Clamp(-_yawRate * 0.06f, -20f, 20f);
            foreach (var (t, rest, axis, phase, tailward) in _swing)
                if (t) t.localRotation = (tailward > 0 && t.parent ? Quaternion.AngleAxis(yawLag * tailward, t.parent.InverseTransformDirection(Vector3.up)) : Quaternion.identity) * rest * Quaternion.AngleAxis(Mathf.Sin(_t + phase) * amp, axis);

            if (Time.time >= _nextAura) { _nextAura = Time.time + (Second ? 0.08f : 0.12f); Aura(); }
            // Until the spawn pose has settled, only sway and aura run; Feel is skipped.
            if (!_measured) { if (now - _born >= 0.6f) Measure(); return; }
            // dt is capped at 0.05 s so a frame hitch cannot make the springs overshoot.
            Feel(Mathf.Min(dt, 0.05f), step, jumped, now);
        }

        private int Id => _me ? _me.ObjectId : 0;
        public bool Frozen => Time.time < _freezeUntil;

        /// <summary>stop animating for a beat and flash</summary>
        public void Stagger()
        {
            _freezeUntil = Time.time + 0.14f;
            Flash(0.14f);
            // A 420°/s recoil impulse; it adds to any recoil already under way.
            _hitVel += 14 * HitW;
            // Negative squash velocity flattens the body, and the spring then snaps it back.
            _squashVel -= W * 0.12f;      // flattened the tick it's struck, so the snap back off reads
        }

        // put every bone left posed back to its rest pose, unless something else has moved it since
        public void Unpose()
        {
            foreach (Part p in _parts)
                if (p.T && p.Posed)
                {
                    // Restores a part only if it still holds exactly what Pose wrote; a part
                    // something else has moved is left alone.
                    if (p.T.localPosition == p.PosedPos && p.T.localRotation == p.PosedRot && p.T.localScale == p.PosedScale)
                    { p.T.localPosition = p.Pos; p.T.localRotation = p.Rot; p.T.localScale = p.Scale; }
                    p.Posed = false;
                }
        }

        private void OnDisable() { Unpose(); if (_flashing) Unflash(); }

        // everything under the root that isn't a gear mount: the creature's own rig, there since boot
        private void Measure()
        {
            _measured = true;
            // Only direct children of the root are collected; deeper bones move with them.
            foreach (Transform t in transform)
                if (!t.GetComponent<BossGear>())
                    _parts.Add(new Part { T = t });
            _skin = GetComponentsInChildren<Renderer>()
                .Where(r => !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !r.forceRenderingOff && !r.GetComponentInParent<BossGear>()).ToArray();
            Bounds b = BossLooks.WorldBounds(transform);
            _center = transform.InverseTransformPoint(b.center);
            _half = b.extents.y;
            // Horizontal size, never below 1, used to scale landing dust.
            _size = Mathf.Max(1f, b.extents.x, b.extents.z);
            _last = transform.position;  // don't let the frames since measure show up as speed
        }

        private void Feel(float dt, Vector3 step, bool jumped, float now)
        {
            if (jumped) { _vel = _acc = Vector3.zero; _fall = 0; }
            else
            {
                // Velocity is clamped to 40 m/s before smoothing, and acceleration comes from the
                // change in the smoothed velocity.
                Vector3 vel = Vector3.Lerp(_vel, Vector3.ClampMagnitude(step / dt, 40f), 1 - Mathf.Exp(-12f * dt));
                _acc = Vector3.Lerp(_acc, (vel - _vel) / dt, 1 - Mathf.Exp(-8f * dt));
                _vel = vel;
            }

            Vector3 at = transform.TransformPoint(_center);
            Vector3 feet = at + Vector3.down * _half;
            // Height of the bounds' bottom above the ground; it is negative when below the ground.
            float gap = feet.y - BossFx.Ground(feet);
            // While falling faster than 1 m/s this keeps the peak fall speed; once the fall stops,
            // it lands if that peak exceeded 3.5 m/s and the feet are within −1 to 1.2 m of the
            // ground.
            if (_vel.y < -1f) _fall = Mathf.Max(_fall, -_vel.y);
            else if (_fall > 0f) { if (_fall > 3.5f && gap is > -1 and < 1.2f) Land(feet, _fall); _fall = 0; }

            // Because of the && order, distance counts toward a stride only while the body is
            // moving, no jump happened and, for footed gaits, the feet are near the ground.
            if (_gait is BossVoice.Gait g && !jumped && _speed > 0.5f && (!g.Feet || gap < 0.6f) && (_walked += step.Flat().magnitude) >= g.Stride)
            {
                _walked = 0;
                // minions of one kind share a single footstep every 0.3 s
                bool minion = BossVoice.Minion(Kind);
                // A minion plays only if no footstep of its kind has been booked yet or the 0.3 s
                // hold has passed.
                if (!minion || !MinionStep.TryGetValue(Kind, out float last) || now >= last)
                {
                    if (minion) MinionStep[Kind] = now + 0.3f;
                    // Feet less than 0.2 m above the water surface swap the gait sound for a water
                    // step.
                    bool wade = g.Feet && feet.y < WaterManager.GetWaterHeight(feet) + 0.2f;
                    BossAudio.Pitched(wade ? "Footstep_Water_V" : g.Clip, wade ? 5 : g.N, g.Feet ? feet : at, g.Vol, g.Pitch * Random.Range(0.94f, 1.06f));
                }
            }
            if (now >= _growlAt)
            {
                BossVoice.Say(transform, transform.position, Kind, Id, BossVoice.Call.Idle, Second);
                _growlAt = now + Random.Range(7f, 13f);
            }

            // recoil off damage, scaled by how much of it came
            Hurt(now, dt);

            if (!Frozen)
            {
                // squash springs toward a target set by vertical speed; recoil springs back upright
                float slam = Mathf.Clamp(Mathf.Abs(_vel.y) * 0.01f, 0f, 0.14f) * (Kind == EnemyKind.Eye ? 0.5f : 1f);
                // Damped spring toward slam: stiffness 16² = 256 and damping 2·16·0.32; the
                // literal 16 matches W.
                _squashVel += (16 * 16 * (slam - _squash) - 2 * 16 * Damp * _squashVel) * dt;
                _squash = Mathf.Clamp(_squash + _squashVel * dt, -0.3f, 0.3f);
                // Recoil spring with damping ratio 0.4, pulling the tilt back to zero, so an
                // impulse becomes a brief wobble.
                _hitVel += (-HitW * HitW * _hitTilt - 2 * HitW * 0.4f * _hitVel) * dt;
                _hitTilt = Mathf.Clamp(_hitTilt + _hitVel * dt, -12f, 12f);
            }
            if (_flashing && now >= _flashUntil) Unflash();

            Pose(_grounded ? feet : at);
        }

        // touchdown after a fast fall: squash, thud, dust and camera shake scaled by the impact speed
        private void Land(Vector3 at, float impact)
        {
            if (Kind is EnemyKind.Eye or EnemyKind.Voxel or EnemyKind.Glitch or EnemyKind.Kraken or EnemyKind.Squadron) return;
            // Example: landing at 10 m/s adds −min(0.22, 0.16)·16 = −2.56 to the squash velocity.
            _squashVel -= Mathf.Min(0.22f, impact * 0.016f) * W;  // added to any snap back still rolling
            // Strength is 0 at a 3.5 m/s impact and reaches 1 at 15.5 m/s; 9.5 m/s gives 0.5.
            float strength = Mathf.Clamp01((impact - 3.5f) / 12f);
            BossAudio.Sound(impact >= 8f ? "DeadPlayerImpactHard" : "DeadPlayerImpactMedium", at, Mathf.Lerp(0.5f, 0.9f, strength));
            if (impact >= 14f) BossAudio.SoundRandom("LavaWhaleLanding_0", 1, 3, at, 0.7f);
            BossVfx.Dust(at, _size * 0.8f, 3 + Mathf.RoundToInt(5 * strength));
            BossMoves.Shake(at, Mathf.Lerp(0.08f, 0.45f, strength));
        }

        private void Hurt(float now, float dt)
        {
            if (!_me) return;
            int hp = _me._hp.Value;
            _hitSum *= Mathf.Exp(-2.8f * dt);
            // The first reading, or any rise or steady value, only updates the baseline and _top;
            // only a drop reacts.
            if (_hp == int.MinValue || hp >= _hp) { _hp = hp; _top = Mathf.Max(_top, hp); return; }
            // Accumulated damage halves in about 0.25 s, so only damage that arrives close
            // together adds up.
            _hitSum += _hp - hp;  // small ticks add up before they decay
            _hp = hp;
            // Needs 0.15 s since the last reaction and at least 0.5% of top health (minimum 1);
            // with top 2000 that is 10 damage.
            if (now - _hitAt < 0.15f || _hitSum < Mathf.Max(1f, _top * 0.005f)) return;
            // Full strength at 3% of top health: with top 2000, 60 damage gives 1 and 30 damage
            // gives 0.5.
            float strength = Mathf.Clamp01(_hitSum / Mathf.Max(1f, _top * 0.03f)); _hitSum = 0;
            _hitAt = now;
            Flash(0.05f + 0.04f * strength);
            // cry out only for real chunks, at most once every five seconds
            if (strength >= 0.8f && now - _criedAt >= 5f)
            { _criedAt = now; BossVoice.Say(transform, transform.position, Kind, Id, BossVoice.Call.Hurt, Second); }
            Camera cam = GameInfo.CurCamera;
            Vector3 away = cam ? (transform.position - cam.transform.position).Flat() : -transform.forward.Flat();
            // The tilt axis is horizontal and perpendicular to the line from the camera, so the
            // recoil shows side-on; if that line has no horizontal part, the previous axis is
            // kept.
            if (away.sqrMagnitude > 1e-4f) _hitAxis = Vector3.Cross(Vector3.up, away.normalized);
            // Between 60 and 260°/s of recoil velocity, depending on strength.
            _hitVel += 60f + 200f * strength;  // a jerk impulse the recoil spring winds back, not a set tilt to hold
        }

        private void Flash(float seconds)
        {
            // A new flash can extend the end time but never shorten it.
            _flashUntil = Mathf.Max(_flashUntil, Time.time + seconds);
            if (_flashing) return;
            if (_white == null) { _white = new MaterialPropertyBlock(); _white.SetTexture("_Colors", Texture2D.whiteTexture); _white.SetFloat("_Emission", 0.6f); }
            foreach (Renderer r in _skin) if (r) r.SetPropertyBlock(_white);
            _flashing = true;
        }

        private void Unflash()
        {
            // A null block drops the white override and returns each renderer to its own material
            // values.
            foreach (Renderer r in _skin) if (r) r.SetPropertyBlock(null);
            _flashing = false;
        }

        // every Part posed from its rest pose, so no frame accumulates into it: lean into acceleration,
        // recoil tilt and squash, all about the pivot
        private void Pose(Vector3 pivot)
        {
            Vector3 ahead = transform.forward.Flat(); ahead = ahead.sqrMagnitude > 1e-4f ? ahead.normalized : Vector3.forward;
            Vector3 beside = Vector3.Cross(Vector3.up, ahead);
            // Urchins never lean; Eye and Kraken lean at 0.4 and 0.5 of full.
            float scale = Kind is EnemyKind.Urchin ? 0 : Kind == EnemyKind.Eye ? 0.4f : Kind == EnemyKind.Kraken ? 0.5f : 1f;
            bool drift = Kind is EnemyKind.Skyfish or EnemyKind.Squadron or EnemyKind.Koi;
            // 0.5° of pitch per m/s² of forward acceleration, up to ±7°; roll is 0.6° per m/s²
            // sideways, up to ±10°, and 1.4 times more for drifting kinds.
            float pitch = Mathf.Clamp(Vector3.Dot(_acc, ahead) * 0.5f, -7f, 7f) * scale;
            float roll = -Mathf.Clamp(Vector3.Dot(_acc, beside) * 0.6f, -10f, 10f) * scale * (drift ? 1.4f : 1f);
            Quaternion tilt = Quaternion.AngleAxis(pitch, beside) * Quaternion.AngleAxis(roll, ahead) * Quaternion.AngleAxis(_hitTilt, _hitAxis);
            // Converts the world-space tilt into the root's local frame, which is the frame child
            // transforms use.
            Quaternion invert = Quaternion.Inverse(transform.rotation), local = invert * tilt * transform.rotation;
            Vector3 p = transform.InverseTransformPoint(pivot);
            Vector3 up = invert * Vector3.up;
            // Volume is kept (sy·sxz² = 1 while sy ≥ 0.5): a squash of −0.1 gives sy 0.9 and sxz ≈
            // 1.054.
            float sy = 1 + _squash, sxz = 1 / Mathf.Sqrt(Mathf.Max(0.5f, sy));

            foreach (Part part in _parts)
            {
                Transform t = part.T; if (!t) continue;
                // The rest pose is captured again whenever a part was not posed last frame or
                // something else has moved it since.
                if (!part.Posed || t.localPosition != part.PosedPos || t.localRotation != part.PosedRot || t.localScale != part.PosedScale)
                { part.Pos = t.localPosition; part.Rot = t.localRotation; part.Scale = t.localScale; }
                Vector3 o = part.Pos - p;
                // The offset from the pivot is scaled by sy along up and by sxz across it, then
                // the tilt is applied.
                part.PosedPos = p + local * (sxz * o + (sy - sxz) * Vector3.Dot(o, up) * up);
                // each local axis scales by sqrt(sxz² + (sy² - sxz²) cos²), cos being its alignment with up
                part.PosedRot = local * part.Rot;
                part.PosedScale = Vector3.Scale(part.Scale, new Vector3(Stretch(part.Rot * Vector3.right, up, sxz, sy), Stretch(part.Rot * Vector3.up, up, sxz, sy), Stretch(part.Rot * Vector3.forward, up, sxz, sy)));
                t.localPosition = part.PosedPos; t.localRotation = part.PosedRot; t.localScale = part.PosedScale;
                // The value is read back so the exact-equality checks here and in Unpose compare
                // against what the transform really stores.
                part.PosedRot = t.localRotation;  // posed as the quaternion Unity actually holds
                part.Posed = true;
            }
        }

        // sqrt(sx² + (sy² − sx²)(a·u)²)
        private static float Stretch(Vector3 a, Vector3 u, float sx, float sy) { float d = Vector3.Dot(a, u); return Mathf.Sqrt(sx * sx + (sy * sy - sx * sx) * d * d); }

        private sealed class Part
        {
            public Transform T;
            public Vector3 Pos, Scale, PosedPos, PosedScale;
            public Quaternion Rot, PosedRot;
            public bool Posed;
        }

        private void Aura()
        {
            Color c = BossLooks.Colour(Kind);
            // Rig and steed supply their own point; otherwise the point is random around the root,
            // within 4 m for an Eye.
            Vector3 at = _rig ? _rig.AuraPoint() : _steed ? _steed.AuraPoint()
                : transform.position + Random.insideUnitSphere * (Kind == EnemyKind.Eye ? 4f : 1.5f * transform.lossyScale.x * 0.1f);
            switch (Kind)
            {
                case EnemyKind.Urchin: case EnemyKind.Koi: case EnemyKind.Eye:
                    WeaponFx.Emit(BossVfx.Sparks(c), at, 1, Vector3.up, null, 0.12f, null, 0.8f);
                    break;
                case EnemyKind.Angler: case EnemyKind.Kraken:
                    WeaponFx.Emit(WeaponFx.Bubbles, at, 1, Vector3.up);
                    break;
                case EnemyKind.Stonefish:
                    WeaponFx.Emit(BossVfx.Sparks(c), at, 1, Vector3.up, null, 0.1f, null, 0.9f);
                    break;
                // These kinds emit no aura particles.
                case EnemyKind.Squadron: case EnemyKind.Glitch: break;
                default:
                    WeaponFx.Emit(BossVfx.Sparks(c), at, 1, Vector3.up, null, 0.08f, null, 0.6f);
                    break;
            }
        }
    }
}
