/*
 * Replaces a mount's visible renderers with a jointed winged horse built from mesh parts, then
 * drives its joints every frame from the root's own motion. Dress checks that every part mesh
 * exists, builds the rig under the root, hides the old renderers and adds this component, whose
 * Bind caches the joints by the names Dress gave them. LateUpdate estimates ground speed, nose
 * pitch and clearance above the ground, and eases run, fly and rear weights. It blends four pose
 * functions into one shared array of angles and offsets and writes that array to the transforms.
 * Form swaps every part between the plain and "Hot" mesh sets, and Phantom clones the body under a
 * new root that animates itself.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    // Winged horse rig: rests when idle, gallops when running, spreads the wings in the air
    // and rears when the mount pitches up.
    public class BossSteed : MonoBehaviour
    {
        /// <summary>
        /// Subtracted from the root height in LateUpdate, together with the ground height, to get
        /// how far the hooves are off the ground.
        /// </summary>
        public const float Hooves = 5.7f;
        /// <summary>
        /// Forward shift for the "Horse" child; Dress divides it by the root's z scale.
        /// </summary>
        public const float HorseShift = 6.88f;

        private Transform _body, _head, _tail;
        /// <summary>
        /// Leg arrays are indexed FL, FR, HL, HR as in Legs; wing 0 is left and wing 1 is right.
        /// </summary>
        private readonly Transform[] _upper = new Transform[4], _lower = new Transform[4], _wings = new Transform[2];
        /// <summary>
        /// Renderers of both wings, head and tail, in that order; AuraPoint samples only these.
        /// </summary>
        private Renderer[] _sparkle;
        private Vector3 _last;
        /// <summary>
        /// _stride is the gallop phase, kept in [0,1) by Mathf.Repeat.
        /// </summary>
        private float _speed, _stride, _run, _fly, _rear;
        private bool _second;

        /// <summary>
        /// Each name must exist as an .obj for Dress, and with a "Hot" suffix for Form.
        /// </summary>
        public static readonly string[] Parts = { "BossSteedBody", "BossSteedHead", "BossSteedTail",
            "BossSteedForeArm", "BossSteedForeShin", "BossSteedThigh", "BossSteedHindShin", "BossSteedWing" };

        public static readonly Vector3 Neck = new Vector3(0f, -0.2f, 2.9f), Dock = new Vector3(0f, -0.15f, -3.62f);
        public static readonly Vector3 Wing = new Vector3(-0.7f, 0.55f, 1.5f);
        /// <summary>
        /// Shoulder and Hip are written for legs 0 and 2; Knee and Hock are offsets from the upper
        /// leg part.
        /// </summary>
        public static readonly Vector3 Shoulder = new Vector3(-0.62f, -1.3f, 2.55f), Knee = new Vector3(0f, -2.7f, 0.07f);
        public static readonly Vector3 Hip = new Vector3(-0.66f, -0.75f, -2.35f), Hock = new Vector3(0f, -3f, -0.65f);
        private static readonly string[] Legs = { "FL", "FR", "HL", "HR" };
        /// <summary>
        /// Per-leg phase offsets in the gallop cycle, so the forelegs trail the hind legs by about
        /// half a stride.
        /// </summary>
        private static readonly float[] Stride = { 0.45f, 0.55f, 0f, 0.1f };

        /// <summary>
        /// Slots 0–3 hold upper leg angles and 4–7 lower leg angles, in Legs order; N is the array
        /// length.
        /// </summary>
        public const int Pitch = 8, Bob = 9, NeckTurn = 10, TailLift = 11, Raise = 12, Sweep = 13, Tilt = 14, N = 15;
        /// <summary>
        /// _pose collects the blended result; _other is scratch that each layer is written into
        /// before it is mixed in.
        /// </summary>
        private readonly float[] _pose = new float[N], _other = new float[N];

        // Builds the rig from the part meshes and hides the original renderers.
        public static bool Dress(Transform root)
        {
            // Returns true when a rig already exists, so a second call builds nothing.
            if (root.GetComponent<BossSteed>()) return true;
            // Returns false before changing anything if any part is missing; a null Dir becomes an
            // empty string, so the path is relative.
            if (Parts.Any(p => !File.Exists(Path.Combine(Models.Dir ?? "", p + ".obj")))) return false;
            // Collected before the rig exists, so only the original renderers are hidden later;
            // particle renderers are left drawing.
            var skin = root.GetComponentsInChildren<Renderer>().Where(r => !(r is ParticleSystemRenderer)).ToList();

            Transform Part(string model, Transform parent, string name, Vector3 at)
            {
                var t = Models.Attach(model, parent, Vector3.one).transform;
                t.name = name;
                t.localPosition = at;
                return t;
            }

            var rig = new GameObject("BossSteedRig").transform;
            rig.SetParent(root, false);
            // Uses the x scale as the uniform factor; a root scale of 2 gives 0.5 here, so the
            // parts show at their modelled size.
            rig.localScale = Vector3.one / root.localScale.x;        // parts at unscaled size
            rig.gameObject.layer = skin.Count > 0 ? skin[0].gameObject.layer : root.gameObject.layer;
            var body = Part("BossSteedBody", rig, "Body", Vector3.zero);
            Part("BossSteedHead", body, "Head", Neck);
            Part("BossSteedTail", body, "Tail", Dock);
            for (int i = 0; i < 4; i++)
            {
                // Legs 0 and 2 keep the x of Shoulder or Hip, and legs 1 and 3 flip it to the
                // other side.
                var d = new Vector3(i % 2 == 0 ? 1f : -1f, 1f, 1f);
                var up = Part(i < 2 ? "BossSteedForeArm" : "BossSteedThigh", body, Legs[i], Vector3.Scale(i < 2 ? Shoulder : Hip, d));
                Part(i < 2 ? "BossSteedForeShin" : "BossSteedHindShin", up, "Shin", i < 2 ? Knee : Hock);
            }
            // Runs after the body, head, tail and legs are attached, but before the wings.
            BossLooks.FitCollider(root, rig);
            Part("BossSteedWing", body, "WingL", Wing);              // modelled on the left side
            var right = Part("BossSteedWing", body, "WingR", Vector3.Scale(Wing, new Vector3(-1f, 1f, 1f)));
            // The right wing reuses the left wing's mesh, so its mesh is replaced with a mirrored
            // copy.
            right.GetComponent<MeshFilter>().sharedMesh = BossRig.Mirrored(right.GetComponent<MeshFilter>().sharedMesh);

            foreach (var r in skin) r.forceRenderingOff = true;
            var horse = root.Find("Horse");
            if (horse != null) horse.localPosition += Vector3.forward * (HorseShift / root.localScale.z);
            var glow = root.Find("BossGlow");                        // the glow moves into the body
            var light = glow ? glow.GetComponent<Light>() : null;
            // The glow is moved only when it carries a Light; it then sits under the rig, outside
            // the body that Phantom clones.
            if (light)
            {
                glow.SetParent(rig, false);
                glow.localPosition = Vector3.up * 2.5f;
                light.range = 14f;
            }

            root.gameObject.AddComponent<BossSteed>().Bind(body);
            return true;
        }

        /// <summary>
        /// Relies on the child names set in Dress; clones keep those names, so Phantom can bind
        /// too, but a missing leg would throw at its Shin lookup.
        /// </summary>
        void Bind(Transform body)
        {
            _body = body;
            _head = body.Find("Head");
            _tail = body.Find("Tail");
            for (int i = 0; i < 4; i++)
            {
                _upper[i] = body.Find(Legs[i]);
                _lower[i] = _upper[i].Find("Shin");
            }
            _wings[0] = body.Find("WingL");
            _wings[1] = body.Find("WingR");
            _sparkle = new Transform[] { _wings[0], _wings[1], _head, _tail }.Select(t => t.GetComponent<Renderer>()).ToArray();
            // Seeds the last position so the first frame does not read as a jump from the origin.
            _last = transform.position;
        }

        // A copy of the rig in the given material, animated on its own.
        public Transform Phantom(Material mat)
        {
            var root = new GameObject("BossSteedPhantom").transform;
            root.SetPositionAndRotation(transform.position, transform.rotation);
            var body = Instantiate(_body, root, false);
            body.localPosition = Vector3.zero;
            body.localRotation = Quaternion.identity;
            body.localScale = Vector3.one;
            foreach (var r in body.GetComponentsInChildren<Renderer>())
            {
                // Every material slot is replaced, so multi-material parts do not keep their
                // original materials.
                r.sharedMaterials = Enumerable.Repeat(mat, r.sharedMaterials.Length).ToArray();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The copy has its own component, so it animates from its own root's motion; a root
            // that never moves settles into Rest.
            root.gameObject.AddComponent<BossSteed>().Bind(body);
            return root;
        }

        public bool Form(bool second)
        {
            void Reskin(Transform t, string part, bool mirrored = false)
            {
                Models.Swap(t.gameObject, part + (second ? "Hot" : ""));
                if (mirrored)
                {
                    var f = t.GetComponent<MeshFilter>();
                    if (f != null) f.sharedMesh = BossRig.Mirrored(f.sharedMesh);
                }
            }
            // Both directions require the full Hot set, and nothing changes when any file is
            // missing.
            if (Parts.Any(p => !File.Exists(Path.Combine(Models.Dir ?? "", p + "Hot.obj"))))
                return false;
            // Asking for the current form is a no-op that still reports success.
            if (second == _second) return true;
            _second = second;
            Reskin(_body, "BossSteedBody");
            Reskin(_head, "BossSteedHead");
            Reskin(_tail, "BossSteedTail");
            for (int i = 0; i < 4; i++)
            {
                Reskin(_upper[i], i < 2 ? "BossSteedForeArm" : "BossSteedThigh");
                Reskin(_lower[i], i < 2 ? "BossSteedForeShin" : "BossSteedHindShin");
            }
            Reskin(_wings[0], "BossSteedWing");
            // The right wing is mirrored again because the swap installs the unmirrored mesh.
            Reskin(_wings[1], "BossSteedWing", true);
            return true;
        }

        public Vector3 AuraPoint()
        {
            // The Random.Range integer form excludes its upper bound, so any of the four renderers
            // can be picked; the point is random within that part's world-space bounding box.
            var b = _sparkle[UnityEngine.Random.Range(0, _sparkle.Length)].bounds;
            return b.center + Vector3.Scale(b.extents, new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)));
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime, t = Time.time;
            // Skips paused frames, where dt is zero and the velocity division would fail, and rigs
            // whose body is gone.
            if (dt <= 0 || !_body) return;
            var p = transform.position;
            var v = (p - _last) / dt;
            _last = p;
            // Horizontal speed only, capped at 60; the smoothing factor depends on dt, so the lag
            // is the same at any frame rate.
            _speed = Mathf.Lerp(_speed, Mathf.Min(60f, new Vector2(v.x, v.z).magnitude), 1f - Mathf.Exp(-6f * dt));
            // Degrees of nose pitch, positive when the nose is up.
            float attitude = Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float ground = BossFx.Ground(p);
            float talaria = p.y - Hooves - ground;
            // Rear weight reaches 1 at 28° of pitch; 14° aims it at 0.5.
            Ease(ref _rear, Mathf.Clamp01(attitude / 28f), 8f, dt);
            // Flight needs more than one unit of clearance and no more than 10° of nose-up pitch.
            Ease(ref _fly, talaria > 1f && attitude < 10f ? 1f : 0f, 5f, dt);
            // Run weight rises from speed 1.5 to 5.5.
            Ease(ref _run, Mathf.Clamp01((_speed - 1.5f) / 4f), 4f, dt);
            // Cycles per second are speed/9, clamped to 0.8–2.4; speed 18 gives 2 gallop cycles a
            // second.
            _stride = Mathf.Repeat(_stride + dt * Mathf.Clamp(_speed / 9f, 0.8f, 2.4f), 1f);

            Rest(_pose, t);
            // Layers are applied in order, so rearing overrides flight and flight overrides the
            // gallop; pitch also fades the gallop directly.
            Gallop(_other, _stride); Mix(_pose, _other, _run * (1f - Mathf.Clamp01(attitude / 28f)));
            Leap(_other, t);         Mix(_pose, _other, _fly);
            Rear(_other, t);         Mix(_pose, _other, _rear);

            // When pitched up, bend the hind legs against the pitch and lift the body a little.
            float pitch = Mathf.Max(0f, attitude), s2 = (-0.66f + 0.0016f * pitch) * pitch;
            _pose[2] += s2; _pose[3] += s2;
            _pose[6] += pitch - s2; _pose[7] += pitch - s2;
            _pose[9] += (0.0092f - 0.00045f * pitch) * pitch;

            // Bob and Pitch are assigned outright each frame, so the ground lift below never
            // builds up over frames.
            _body.localPosition = Vector3.up * _pose[Bob];
            _body.localRotation = Quaternion.AngleAxis(_pose[Pitch], Vector3.right);
            _head.localRotation = Quaternion.AngleAxis(_pose[NeckTurn], Vector3.right);
            _tail.localRotation = Quaternion.AngleAxis(_pose[TailLift], Vector3.right);
            for (int i = 0; i < 4; i++)
            {
                _upper[i].localRotation = Quaternion.AngleAxis(_pose[i], Vector3.right);
                _lower[i].localRotation = Quaternion.AngleAxis(_pose[4 + i], Vector3.right);
            }
            var wing = Quaternion.AngleAxis(_pose[Tilt], Vector3.right)
                     * Quaternion.AngleAxis(-_pose[Sweep], Vector3.up)
                     * Quaternion.AngleAxis(_pose[Raise], Vector3.forward);
            _wings[0].localRotation = wing;
            // Negating y and z reflects the rotation across the body's mid-plane for the mirrored
            // right wing.
            _wings[1].localRotation = new Quaternion(wing.x, -wing.y, -wing.z, wing.w);

            // Lift the body when any hoof would sink below the ground.
            float need = 0f;
            for (int i = 0; i < 4; i++)
            {
                float y = i < 2 ? -1.7f : -1.95f;
                need = Mathf.Max(need, Mathf.Max(ground - _lower[i].TransformPoint(new Vector3(0, y, i < 2 ? 0.57f : 0.61f)).y,
                                                 ground - _lower[i].TransformPoint(new Vector3(0, y, i < 2 ? -0.23f : -0.19f)).y));
            }
            if (need > 0f) _body.position += Vector3.up * need;
        }

        /// <summary>
        /// Moves v toward the target by a fraction 1-exp(-rate·dt), which is independent of frame
        /// rate.
        /// </summary>
        static void Ease(ref float v, float to, float rate, float dt) => v = Mathf.Lerp(v, to, 1f - Mathf.Exp(-rate * dt));
        /// <summary>
        /// k of 0 leaves the pose unchanged, and 1 replaces it with the layer.
        /// </summary>
        static void Mix(float[] into, float[] from, float k) { for (int i = 0; i < N; i++) into[i] = Mathf.Lerp(into[i], from[i], k); }

        // Idle: breathing, slow neck and tail sway, folded wings and a paw of the foreleg every seven seconds.
        public static void Rest(float[] o, float t)
        {
            System.Array.Clear(o, 0, N);
            // day is the position in a seven-second cycle; pawing takes its first 1.2 seconds.
            float sigh = Mathf.Sin(t * 1.3f), day = Mathf.Repeat(t, 7f);
            o[Bob] = 0.02f * (1f + sigh);
            o[NeckTurn] = 4f + 3f * Mathf.Sin(t * 0.45f);
            o[TailLift] = 4f + 4f * Mathf.Sin(t * 0.8f);
            o[Raise] = -45f + 3f * sigh;
            o[Sweep] = 30f;
            o[Tilt] = -30f;
            if (day < 1.2f)          // pawing
            {
                // A half sine rises from 0 to 1 and back, so the front-left leg lifts and returns
                // smoothly.
                float hand = Mathf.Sin(day / 1.2f * Mathf.PI);
                o[0] = (-18f + 10f * Mathf.Sin(day * 9f)) * hand;
                o[4] = 75f * hand;
            }
        }

        /// <summary>
        /// Writes every slot, so it needs no clear.
        /// </summary>
        public static void Gallop(float[] o, float u)
        {
            for (int i = 0; i < 4; i++)
            {
                float ph = 2f * Mathf.PI * (u - Stride[i]);
                // Nonzero only in the half of the cycle where the cosine is negative, so each shin
                // folds once per stride.
                float plant = Mathf.Pow(Mathf.Max(0f, -Mathf.Cos(ph)), 0.7f);
                o[i] = (i < 2 ? 28f : 26f) * Mathf.Sin(ph);
                o[4 + i] = i < 2 ? 75f * plant : -45f * plant;
            }
            o[Pitch] = 4f * Mathf.Sin(2f * Mathf.PI * (u - 0.3f));
            // The 4π term gives two bounces per stride.
            o[Bob] = 0.12f + 0.18f * Mathf.Sin(4f * Mathf.PI * (u + 0.1f));
            o[NeckTurn] = 10f + 6f * Mathf.Sin(2f * Mathf.PI * (u - 0.45f));
            o[TailLift] = 40f + 6f * Mathf.Sin(2f * Mathf.PI * u);
            o[Raise] = -25f;
            o[Sweep] = 55f;
            o[Tilt] = -10f;
        }

        // In the air: legs tucked, tail up, wings beating.
        public static void Leap(float[] o, float t)
        {
            System.Array.Clear(o, 0, N);
            o[0] = -50f; o[4] = 110f; o[1] = -45f; o[5] = 105f;
            o[2] = 40f; o[6] = 25f; o[3] = 35f; o[7] = 20f;
            o[Pitch] = -6f;
            o[NeckTurn] = -4f;
            o[TailLift] = 50f;
            // 14 rad/s is about 2.2 wing beats per second; Sweep and Tilt stay at zero from the
            // clear.
            o[Raise] = -20f + 35f * Mathf.Sin(t * 14f);
        }

        // Rearing: the forelegs lash, the neck lifts, the wings rise.
        public static void Rear(float[] o, float t)
        {
            System.Array.Clear(o, 0, N);
            // Forelegs 0 and 1 swing with opposite signs of lash, so they alternate; the hind legs
            // and body pitch stay at zero.
            float lash = Mathf.Sin(t * 9f);
            o[0] = -35f + 20f * lash; o[4] = 80f;
            o[1] = -20f - 20f * lash; o[5] = 100f;
            o[NeckTurn] = 22f;
            o[TailLift] = 50f;
            o[Raise] = -55f + 4f * lash;
            o[Sweep] = 5f;
        }
    }
}
