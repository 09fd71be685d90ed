using System.IO;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    // A boss dressed as a single eye: a ball that tracks the camera or a
    // given point, lids that blink, squint and widen, and a halo and a
    // ring of shards that spin around it.
    public class BossEye : MonoBehaviour
    {
        public static readonly string[] Parts = new[]
        {
            "BossEyeShell", "BossEyeBall", "BossEyeLidTop", "BossEyeLidBottom",
            "BossEyeHalo", "BossEyeShards"
        };

        public const float TopOpen = -58f, BottomOpen = 42f;
        public const float Wide = 1.25f;
        public const float Squint = 0.18f;
        public const float MaxLook = 32f;
        public const float ShardTilt = -24f;
        public const float WakeAfter = 12f;

        // The pupil is a point on the ball, ahead of its middle.
        const float PupilAhead = 2.4f;

        Transform _ball, _top, _bottom, _halo, _shards;
        Light _light;
        float _born, _open, _wideUntil, _squintUntil;
        float _blinkAt, _blinkUntil, _lookUntil, _haloTurn, _shardTurn;
        bool _awake, _rage;
        Vector3 _lookAt;

        public static BossEye Of(int id)
        {
            var body = BossFx.BodyOf(id);
            return body == null ? null : body.GetComponent<BossEye>();
        }

        // Builds the eye's parts under the boss, hides the boss's own
        // renderers and moves its glow light into the eye. Fails when any
        // part model is missing.
        public static bool Dress(Transform root)
        {
            if (root.GetComponent<BossEye>()) return true;
            if (Parts.Any(p => !File.Exists(Path.Combine(Models.Dir ?? "", p + ".obj"))))
                return false;

            var renderers = root.GetComponentsInChildren<Renderer>()
                .Where(r => r is not ParticleSystemRenderer).ToList();

            Transform Part(string name, Transform parent)
                => Models.Attach(name, parent, Vector3.one, default).transform;

            // Wrapped so every part sits under one child of the body.
            var wrap = new GameObject("BossEyeBody").transform;
            wrap.SetParent(root, false);
            // Undoes the root's scale so the parts keep their own size.
            wrap.localScale = Vector3.one / root.localScale.x;
            wrap.gameObject.layer = renderers.Count > 0
                ? renderers[0].gameObject.layer : root.gameObject.layer;

            var eye = root.gameObject.AddComponent<BossEye>();
            Part("BossEyeShell", wrap);
            eye._ball = Part("BossEyeBall", wrap);
            eye._top = Part("BossEyeLidTop", wrap);
            eye._bottom = Part("BossEyeLidBottom", wrap);

            // The spinning parts sit in their own child.
            var gear = new GameObject("BossEyeGear", typeof(BossGear)).transform;
            gear.SetParent(wrap, false);
            gear.gameObject.layer = wrap.gameObject.layer;

            eye._halo = Part("BossEyeHalo", gear);

            // Shards circle in a tilted plane.
            var tilt = new GameObject("BossEyeShardTilt").transform;
            tilt.SetParent(gear, false);
            tilt.localRotation = Quaternion.Euler(ShardTilt, 0, 0);
            eye._shards = Part("BossEyeShards", tilt);

            // The boss's own model is hidden.
            foreach (var r in renderers) r.forceRenderingOff = true;

            // The body's glow light moves into the eye.
            var glow = root.Find("BossGlow");
            if (glow)
            {
                var light = glow.GetComponent<Light>();
                if (light)
                {
                    glow.SetParent(wrap, false);
                    glow.localPosition = Vector3.forward * 3.6f;
                    light.range = 16;
                    eye._light = light;
                }
            }
            BossLooks.FitCollider(root, wrap);
            return true;
        }

        // Clamps a direction to within maxDeg of forward: anything further
        // off comes back on that cone's rim.
        public static Vector3 Look(Vector3 dir, float maxDeg)
        {
            float len = dir.magnitude;
            if (len < 1e-5f) return Vector3.forward;
            dir /= len;

            float cone = maxDeg * Mathf.Deg2Rad;
            if (dir.z >= Mathf.Cos(cone)) return dir;

            var side = new Vector3(dir.x, dir.y, 0);
            side = side.sqrMagnitude < 1e-8f ? Vector3.up : side.normalized;
            return Vector3.forward * Mathf.Cos(cone) + side * Mathf.Sin(cone);
        }

        public Vector3 Pupil => _ball
            ? _ball.TransformPoint(Vector3.forward * PupilAhead)
            : transform.position;

        public void Flare(float seconds)
        {
            _awake = true;
            _wideUntil = Mathf.Max(_wideUntil, Time.time + seconds);
        }

        public void Reel(float seconds) => _squintUntil = Time.time + seconds;
        public void Rage(bool on) => _rage = on;

        // Holds the gaze on a point for a while; otherwise the eye follows
        // the camera.
        public void LookAt(Vector3 at, float seconds)
        {
            _lookAt = at;
            _lookUntil = Time.time + seconds;
        }

        void Start()
        {
            _born = Time.time;
            _blinkAt = _born + WakeAfter + Random.Range(2f, 5f);
        }

        void LateUpdate()
        {
            float t = Time.time, dt = Time.deltaTime;
            if (dt <= 0 || !_ball) return;

            if (!_awake && t - _born > WakeAfter) _awake = true;

            bool wide = t < _wideUntil || _rage;
            bool squint = t < _squintUntil;
            if (_awake && !wide && !squint && t > _blinkAt)
            {
                _blinkUntil = t + 0.13f;
                _blinkAt = t + Random.Range(3.5f, 7.5f);
            }

            float target =
                !_awake || t < _blinkUntil ? 0f :
                squint ? Squint :
                wide ? Wide : 1f;
            _open = Mathf.Lerp(_open, target, 1f - Mathf.Exp(-(target < _open ? 30f : 8f) * dt));

            // A shiver of the lids while squinting.
            float shake = squint ? Mathf.Sin(t * 45f) * 1.5f : 0f;
            _top.localRotation = Quaternion.Euler(TopOpen * _open + shake, 0, 0);
            _bottom.localRotation = Quaternion.Euler(BottomOpen * _open - shake, 0, 0);

            var cam = GameInfo.CurCamera;
            Vector3 at = t < _lookUntil
                ? _lookAt
                : (cam ? cam.transform.position : _ball.position + transform.forward);
            var want = Look(_ball.parent.InverseTransformDirection(at - _ball.position), MaxLook);
            _ball.localRotation = Quaternion.Slerp(
                _ball.localRotation,
                Quaternion.LookRotation(want, Vector3.up),
                1f - Mathf.Exp(-(t < _lookUntil ? 14f : 5f) * dt));

            // The halo and shards spin, faster in a rage.
            float speed = _rage ? 2.2f : 1f;
            _haloTurn += 7f * speed * dt;
            _shardTurn += 14f * speed * dt;
            _halo.localRotation = Quaternion.AngleAxis(_haloTurn, Vector3.forward);
            _shards.localRotation = Quaternion.AngleAxis(_shardTurn, Vector3.up);

            if (_light) _light.intensity = Mathf.Lerp(
                _light.intensity, !_awake ? 0.8f : wide ? 4.0f : 1.8f,
                1f - Mathf.Exp(-4f * dt));
        }
    }
}
