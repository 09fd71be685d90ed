// One actor: the game's own person body wearing a helper's clothes, with limb control
// and greeting waves. If the game's layout can't be found it falls back to the CC0
// modelled body from the asset pack.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// Builds and poses one figure. Make first tries Dress, which clones the game's template rig,
    /// swaps in the clothing meshes, records the bones, and lets Stand set and ground a rest pose.
    /// If that fails, Make builds the fallback parts with Modelled instead. Pose is meant to run
    /// every frame: it resets each recorded bone to rest, then layers gait, carry, cup, wave, talk,
    /// head and eye aim on top. When no rig body exists it hands off to PoseModelled. HoldCup
    /// creates or hides the cup, and Pose places it.
    /// </summary>
    public class Person : MonoBehaviour
    {
        // The head sits just under this point, so one spot serves both the body
        // (which holds it) and eye contact between two people.
        public static readonly Vector3 Eyes = new Vector3(0f, 1.58f, 0f);

        // Neatest uniform for the few with a job of work.
        private static readonly Dictionary<string, string> Keepers = new Dictionary<string, string>
        {
            { "Market", "_kioskLady" }, { "Smith", "_grillmaster" },
            { "Vault", "_military" }, { "Lighthouse", "_lighthouseKeeper" }
        };
        /// <summary>
        /// Helpers are picked by number: index is (seat - 1) mod 8, so Helper1 gets the first entry
        /// and Helper9 wraps back to it.
        /// </summary>
        private static readonly string[] HelperClothes = { "_swampLady", "_tourist", "_scaredGuyInShorts",
                                          "_jacob", "_archer", "_andrei", "_gunStoreClerc", "_scientist" };

        /// <summary>
        /// These stay null on the fallback path, and a null _body is what sends Pose to
        /// PoseModelled.
        /// </summary>
        private Transform _body, _head, _armUL, _armLL, _armUR, _armLR, _legUL, _legLL, _legUR, _legLR, _mouth;
        /// <summary>
        /// Starts empty rather than null, so the eye loop and the eye-height check simply skip when
        /// a rig has no eyes.
        /// </summary>
        private Transform[] _eyes = new Transform[0];
        private Transform _handR;
        private Transform _cup;
        private const float CupScale = 1.3f;  // in scale with the body it's held in
        /// <summary>
        /// The body's grounded local position from Stand; Pose adds bob and breath to it afresh
        /// each frame, so offsets never accumulate.
        /// </summary>
        private Vector3 _bodyRest;
        /// <summary>
        /// Rest local rotations captured in Stand. Turn and Reset act only on bones found here; any
        /// other bone is silently left alone.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _rest = new Dictionary<Transform, Quaternion>();

        // -------------------------------------------------------- build

        public static Person Make(Transform parent, string id)
        {
            var root = new GameObject("Person" + id).transform;
            root.SetParent(parent, false);
            var p = root.gameObject.AddComponent<Person>();
            bool dressed = false;
            // Any exception while dressing is logged and treated as a plain failure, so Make falls
            // back instead of throwing.
            try { dressed = p.Dress(id); }
            catch (Exception ex) { BuildSystem.Log.LogWarning("Couldn't dress " + id + " in the game's body: " + ex); }
            if (!dressed)
            {
                // No half-built people: clear anything dressing left behind.
                foreach (Transform bone in root.Cast<Transform>().ToList())
                    DestroyImmediate(bone.gameObject);
                // Clearing _body routes Pose to the fallback. Destroyed rig bones test false in
                // Unity, so HoldCup's _handR check also falls through to the fallback arm.
                p._body = null;
                p.Modelled(id);
            }
            return p;
        }

        /// <summary>
        /// Includes inactive renderers, such as hidden clothing slots.
        /// </summary>
        public GameObject[] Renderers =>
            GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject).ToArray();

        // The game's humanoid rig, once: its primitive body wearing a helper's clothes.
        private static GameObject _template;
        /// <summary>
        /// Shared, inactive and kept across scene loads. A clone instantiated under it stays
        /// inactive, so its scripts do not wake up before they are stripped.
        /// </summary>
        private static GameObject _holder;

        private static GameObject Template()
        {
            // Caches only a successful find; a miss searches again on the next call. The query
            // keeps head renderers whose parent has both an Armature and an Outfit child. Sorting
            // on the LeftHand test puts rigs with hands first, but a rig without hands is still
            // used.
            if (_template) return _template;
            // The shipped data can hold a pristine copy of the person or a prefab
            // inside the Resources folder under a generated name (or none at all),
            // so don't look it up by name. A prefab has no scene, the piece we keep
            // has one - that tells the two apart without ever using the name.
            _template = Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>()
                .Where(r => r && r.sharedMesh && r.sharedMesh.name == "CharacterHead"
                            && !r.gameObject.scene.IsValid()
                            && r.transform.parent && r.transform.parent.Find("Armature")
                            && r.transform.parent.Find("Outfit"))
                .Select(r => r.transform.parent.gameObject)
                .OrderByDescending(c => c.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                          .Any(h => h.sharedMesh && h.sharedMesh.name == "LeftHand"))
                .FirstOrDefault();
            return _template;
        }

        private bool Dress(string id)
        {
            var template = Template();
            // Reads the game's SkinManager instance through its private static field; both it and
            // the template must exist, or the fallback body is used.
            var skin = AccessTools.Field(typeof(SkinManager), "_instance").GetValue(null) as SkinManager;
            if (!template || !skin) return false;

            string field;
            if (!Keepers.TryGetValue(id, out field))
            {
                int n;
                // Worked: "Helper3" gives seat 3, index 2, "_scaredGuyInShorts"; "Helper12" gives
                // index 11 % 8 = 3, "_jacob"; "Helper0" is clamped to seat 1. Any id that does not
                // parse also gets seat 1.
                int seat = int.TryParse(id.Replace("Helper", ""), out n) ? Mathf.Max(1, n) : 1;
                field = HelperClothes[(seat - 1) % HelperClothes.Length];
            }
            // The clothes set is a field looked up by name. A missing field, or a value that is
            // not Clothes, yields null and the fallback.
            var cloth = AccessTools.Field(typeof(SkinManager), field)?.GetValue(skin) as Clothes;
            if (!cloth) return false;

            if (!_holder)
            {
                _holder = new GameObject("FortressPersonHolder");
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
            }
            var inst = Instantiate(template, _holder.transform, false);
            inst.name = "Character";
            // Strip everything but the visible body: no game scripts, rigidbodies or colliders.
            foreach (var c in inst.GetComponentsInChildren<Component>(true).Reverse())
                if (c && !(c is Transform) && !(c is SkinnedMeshRenderer)) DestroyImmediate(c);
            // Drops every subtree whose name contains "Canvas". The if (t) skips entries already
            // destroyed along with a parent Canvas earlier in the list.
            foreach (var t in inst.GetComponentsInChildren<Transform>(true).Where(t => t.name.Contains("Canvas")).ToList())
                if (t) DestroyImmediate(t.gameObject);
            // Kept inactive while the meshes are swapped, and only shown again once every slot is
            // set.
            inst.SetActive(false);
            inst.transform.SetParent(transform, false);
            inst.transform.localPosition = Vector3.zero;
            inst.transform.localRotation = Quaternion.identity;
            // Uses the template's world scale as local scale, so the clone is as large relative to
            // this person as the template is in the world.
            inst.transform.localScale = template.transform.lossyScale;

            foreach (var r in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only the Outfit, Hat and Accessory renderers take clothing; any other renderer
                // keeps its own mesh.
                var mesh = r.name == "Outfit" ? cloth.OutfitMesh : r.name == "Hat" ? cloth.HatMesh
                         : r.name == "Accessory" ? cloth.AccessoryMesh : r.sharedMesh;
                if (!mesh) { r.gameObject.SetActive(false); continue; }  // nothing worn in that slot
                r.sharedMesh = mesh;
                // The skin cancels the scale the rig brings with it (the swap scene stretches
                // it grotesquely), so the bounds cover a five-unit area in model units.
                var root = r.rootBone ? r.rootBone : r.transform;
                // Worked: a root bone at world scale 0.01 and a renderer at 1 give sc = 0.01 and
                // bounds 500 units across, which is five world units. Abs copes with mirrored
                // scales, and the 0.001 floor keeps the division finite.
                float sc = Mathf.Max(0.001f, Mathf.Min(Mathf.Abs(root.lossyScale.x), Mathf.Abs(r.transform.lossyScale.x)));
                r.localBounds = new Bounds(Vector3.zero, Vector3.one * (5f / sc));
                r.updateWhenOffscreen = false;  // driven by code, which stops when culled off-screen
                ShaderManager.SetPlayerColors(r, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
            }
            inst.SetActive(true);

            // Grouping by name keeps the first transform of each name in hierarchy order, so
            // duplicate names cannot make ToDictionary throw.
            var bones = inst.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            Transform B(string n) => bones.TryGetValue(n, out var t) ? t : null;
            _body = B("Body"); _head = B("Head"); _mouth = B("MouthLower");
            _armUL = B("ArmUpper_L"); _armLL = B("ArmLower_L"); _armUR = B("ArmUpper_R"); _armLR = B("ArmLower_R");
            _legUL = B("LegUpper_L"); _legLL = B("LegLower_L"); _legUR = B("LegUpper_R"); _legLR = B("LegLower_R");
            _handR = B("Hand_R");
            _eyes = new[] { B("Eye_L"), B("Eye_R") }.Where(e => e).ToArray();
            // Only these bones are required. The mouth, hand, lower limbs and eyes may be missing,
            // because Point, Turn and the eye loop all skip nulls.
            if (!_body || !_head || !_armUL || !_armUR || !_legUL || !_legUR) { Destroy(inst); return false; }
            // May pass null if no CharacterHead mesh is found; Stand then skips the bind-pose
            // step.
            Stand(inst.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.sharedMesh && r.sharedMesh.name == "CharacterHead"));
            return true;
        }

        // Put the body under its feet. The head and the mouth come from the game's
        // own bind poses - where the clothing meshes are made to sit, jaw included;
        // the limbs point down and are then settled until nothing sticks through
        // the ground.
        private void Stand(SkinnedMeshRenderer head)
        {
            // Turns a direction given in this person's frame, where the rig faces +Z, into a
            // world-space unit vector.
            Vector3 Down(float x, float y, float z) => transform.TransformDirection(new Vector3(x, y, z).normalized);
            // Swings the bone so its local up axis lies along dir, applied in world space on top
            // of its current rotation, by the shortest arc.
            void Point(Transform b, Vector3 dir)
            {
                if (b) b.rotation = Quaternion.FromToRotation(b.up, dir) * b.rotation;
            }
            float Low()
            {
                // Returns MaxValue when no active skinned mesh exists, which is why both callers
                // test against it.
                float m = float.MaxValue;
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                      .Where(r => r.gameObject.activeSelf && r.sharedMesh))
                {
                    // BakeMesh captures the current deformed pose, so the lowest point reflects
                    // the pose just set. Each temporary mesh is destroyed once it has been read.
                    var baked = new Mesh();
                    r.BakeMesh(baked);
                    foreach (var v in baked.vertices) m = Mathf.Min(m, r.transform.TransformPoint(v).y);
                    Destroy(baked);
                }
                return m;
            }

            // The head and the mouth inside it - where the clothes are modelled to sit,
            // jaw included - straight from the game.
            if (head && head.sharedMesh && head.sharedMesh.bindposes.Length == head.bones.Length)
            {
                var poses = head.sharedMesh.bindposes;
                // Parents are placed before their children; otherwise setting a parent would drag
                // an already placed child out of its bind pose.
                foreach (var k in head.bones.Select((b, i) => new { b, i }).Where(x => x.b)
                                         .OrderBy(x => Depth(x.b)).ToList())
                {
                    // Inverting a bind pose gives the bone's placement relative to the mesh when
                    // it was modelled. Multiplying by the head renderer's matrix turns that into
                    // the world placement now.
                    var world = head.transform.localToWorldMatrix * poses[k.i].inverse;
                    k.b.SetPositionAndRotation(world.GetColumn(3), world.rotation);
                }
            }
            // Limbs: start pointing down, then scaled (see below) and settled until
            // nothing reaches through the ground.
            Point(_legUL, Down(-0.04f, -1f, 0f));
            Point(_legLL, Down(0f, -1f, 0f));
            Point(_legUR, Down(0.04f, -1f, 0f));
            Point(_legLR, Down(0f, -1f, 0f));
            // Upper arms lean 0.22 outward and 0.04 forward; the lower arms lean 0.22 forward, so
            // the elbows rest slightly bent.
            Point(_armUL, Down(-0.22f, -1f, 0.04f));
            Point(_armLL, Down(-0.06f, -1f, 0.22f));
            Point(_armUR, Down(0.22f, -1f, 0.04f));
            Point(_armLR, Down(0.06f, -1f, 0.22f));
            // Rest rotations are taken after pointing and before scaling; scaling does not change
            // local rotations, so they stay valid.
            foreach (var b in new[] { _body, _head, _mouth, _armUL, _armLL, _armUR, _armLR, _legUL, _legLL, _legUR, _legLR }.Concat(_eyes)
                                 .Where(b => b)) _rest[b] = b.localRotation;
            _bodyRest = _body.localPosition;

            // Once the model stands, the other stories are modelled too big for it:
            // when the eyes are more than thirty centimetres above the feet, that
            // whole part of the rig is scaled so they sit at eye height.
            var part = (_body.parent && _body.parent.parent) ? _body.parent.parent : _body.parent;
            float feet = Low();
            if (feet < float.MaxValue && _eyes.Length > 0)
            {
                // Worked: eyes 3.16 above the lowest vertex give rise 3.16, so the part is scaled
                // by 1.58 / 3.16 = 0.5. The feet are then measured again at the new size.
                float rise = _eyes.Average(e => e.position.y) - feet;
                if (rise > 0.30f) part.localScale *= Eyes.y / rise;
                feet = Low();
            }
            if (feet < float.MaxValue)
                _body.position += Vector3.up * (transform.position.y - feet);
            // Stored again after the shift, because Pose offsets from this value.
            _bodyRest = _body.localPosition;
        }

        /// <summary>
        /// Counts ancestors up to the scene root.
        /// </summary>
        private static int Depth(Transform t) { int d = 0; while (t.parent) { t = t.parent; d++; } return d; }

        /// <summary>
        /// Rotates a bone away from its rest by degrees about an axis given in this person's frame.
        /// The axis is carried into the bone's rest frame, so the same angle means the same motion
        /// whatever way the bone's own axes point. Because it always starts from rest, a later Turn
        /// on the same bone replaces an earlier one.
        /// </summary>
        private void Turn(Transform b, float degrees, Vector3 axis)
        {
            Quaternion rest;
            if (!b || !_rest.TryGetValue(b, out rest)) return;
            Quaternion world = (b.parent ? b.parent.rotation : Quaternion.identity) * rest;
            b.localRotation = rest * Quaternion.AngleAxis(degrees, Quaternion.Inverse(world) * transform.TransformDirection(axis));
        }

        private void Reset(Transform b)
        {
            Quaternion rest;
            if (b && _rest.TryGetValue(b, out rest)) b.localRotation = rest;
        }

        // ------------------------------------------------------- actions

        // The palm centre and the direction the fingers grip, from the skinned
        // hand mesh: a held object must sit against the flesh, not spear through
        // the wrist. The glass is laid along the fingers, its stem where they
        // meet the palm.
        private static readonly Vector3 Palm = new Vector3(0.005f, 0.083f, 0.006f);
        /// <summary>
        /// Palm is a point in the hand bone's space. CupGrip is the spot on the cup, in cup-size
        /// units, that should sit on that point.
        /// </summary>
        private static readonly Vector3 CupGrip = new Vector3(0.055f, 0.047f, 0f);

        /// <summary>
        /// Turning the cup off only hides it, so it can be shown again later. The colour is applied
        /// only when the cup is first made.
        /// </summary>
        public void HoldCup(bool on, Color color)
        {
            if (!on)
            {
                if (_cup && _cup.gameObject.activeSelf) _cup.gameObject.SetActive(false);
                return;
            }
            if (!_cup)
            {
                // Prefers the rig's right hand, then the fallback right arm, then the root itself.
                Transform hand = _handR ? _handR : _oArmR ? _oArmR : transform;
                _cup = Models.Attach("CoffeeCup", hand, new Vector3(0.08f, 0.09f, 0.08f),
                                     new Vector3(0f, 0.045f, 0f), false, false).transform;
                var r = _cup.GetComponent<Renderer>();
                if (r != null) Models.Recolor(r, 0, color);
            }
            if (!_cup.gameObject.activeSelf) _cup.gameObject.SetActive(true);
        }

        // Each story points its own way: the game's rig faces +Z, the pack's figure -Z.
        // walk: gait phase; wave: greeting amount; lookYaw/lookPitch: aim; talk: mouth moving.
        public void Pose(float walk, float stride, bool carry, float wave, float lookYaw,
                         float lookPitch, bool cup = false, float lift = 0f, float talk = 0f)
        {
            if (!_body) { PoseModelled(walk, stride, carry, wave, lookYaw, lookPitch, cup, lift); return; }
            // Resets every recorded bone each call, so all the turns below are absolute rather
            // than piling up from frame to frame.
            foreach (var b in _rest.Keys) Reset(b);
            // Worked: walk = π/2 and stride 1 give leg = 30, so the left thigh turns -30 and the
            // right +30.
            float leg = Mathf.Sin(walk) * 30 * stride;
            Turn(_legUL, -leg, Vector3.right); Turn(_legUR, leg, Vector3.right);
            // Max(0) lets each knee bend only one way. The opposite signs give each knee its own
            // half of the cycle, 1.2 radians after the thigh.
            Turn(_legLL, Mathf.Max(0, Mathf.Sin(walk + 1.2f)) * 40 * stride, Vector3.right);
            Turn(_legLR, Mathf.Max(0, -Mathf.Sin(walk + 1.2f)) * 40 * stride, Vector3.right);
            if (carry)
            {
                // Carrying holds a fixed arm pose that ignores the gait.
                Turn(_armUL, -72, Vector3.right); Turn(_armUR, -72, Vector3.right);
                Turn(_armLL, -18, Vector3.right); Turn(_armLR, -18, Vector3.right);
            }
            else
            {
                // The arms swing opposite to the legs at 0.8 of their angle, and the elbows bend
                // more as the swing grows.
                Turn(_armUL, leg * 0.8f, Vector3.right); Turn(_armUR, -leg * 0.8f, Vector3.right);
                Turn(_armLL, -8 - Mathf.Abs(leg) * 0.3f, Vector3.right);
                Turn(_armLR, -8 - Mathf.Abs(leg) * 0.3f, Vector3.right);
            }
            // These turns start from rest, so they replace the right arm's walking swing rather
            // than adding to it.
            if (cup && !carry)
            {
                Turn(_armUR, -10 - lift, Vector3.right);      // mug held up to the mouth
                Turn(_armLR, -90 - lift * 0.6f, Vector3.right);
            }
            if (wave > 0)
            {
                // Arm raised about the body's forward axis from the rig's own rest
                // transforms, as far as the greeting amount takes it.
                Quaternion raise = Quaternion.AngleAxis((150 + Mathf.Sin(Time.time * 12) * 15) * wave, transform.forward);
                // Sets the upper arm's world rotation directly, so the raise is about the person's
                // forward axis. At wave 1 it swings 150 ± 15 degrees at about 1.9 Hz and overrides
                // any swing or cup pose.
                Quaternion parent = _armUR.parent ? _armUR.parent.rotation : Quaternion.identity;
                _armUR.rotation = raise * (parent * _rest[_armUR]);
                Turn(_armLR, -25 * wave, Vector3.right);
                if (_mouth) Turn(_mouth, Mathf.Abs(Mathf.Sin(Time.time * 15)) * 22 * wave, Vector3.right);
            }
            // Skipped while waving, so the waving mouth motion wins.
            if (talk > 0 && _mouth && wave <= 0)
                Turn(_mouth, Mathf.Abs(Mathf.Sin(Time.time * 13)) * 18 * talk, Vector3.right);
            // The head is rebuilt from rest each frame: yaw about the person's up, then pitch
            // about its right.
            Quaternion head = (_head.parent ? _head.parent.rotation : Quaternion.identity) * _rest[_head];
            _head.rotation = Quaternion.AngleAxis(lookYaw, transform.up)
                           * Quaternion.AngleAxis(lookPitch, transform.right) * head;
            // The eyes track the player like the head does, a little short of
            // dead centre - watching without staring - and only someone standing
            // close enough to look them in the eye.
            var aim = GameInfo.CurCamera;
            foreach (var eye in _eyes)
            {
                var fwd = eye.up;  // the direction the primitive eyeball is modelled to face
                var target = aim ? aim.transform.position - eye.position : fwd;
                // The eyes aim only when the camera is within 7 units, and each turns at most 40
                // degrees toward it. Otherwise they keep the rest pose restored above.
                if (aim && target.magnitude < 7f)
                    eye.rotation = Quaternion.FromToRotation(fwd,
                        Vector3.RotateTowards(fwd, target.normalized, 40f * Mathf.Deg2Rad, 0f)) * eye.rotation;
            }
            // A little weight that rises and falls with every step, and the quiet
            // rise and fall of drawing breath - so a standing person never reads
            // as frozen. Body and head only: the head holds the eyes, and they
            // track the player from where they now stand.
            _body.localPosition = _bodyRest
                + _body.parent.InverseTransformVector(transform.up
                    * (Mathf.Abs(Mathf.Sin(walk)) * 0.035f * stride + 0.006f * Mathf.Sin(Time.time * 2.1f)));
            // Placed after the bob has moved the body, so the cup follows the hand's final
            // position. At stride 1 the bob peaks at 0.035 on each step, plus a breath of ±0.006.
            if (cup && _handR) PlaceCup(_handR.TransformPoint(Palm));
        }

        private void PlaceCup(Vector3 grip)
        {
            // Does nothing while the cup is absent or hidden.
            if (!_cup || !_cup.gameObject.activeSelf) return;
            // World-space size against the world-space grip: the determinant sign
            // of the rigs would turn a local offset around, and against
            // the hand's scale it would be laughably large.
            Quaternion look = Quaternion.LookRotation(transform.forward, transform.up);
            // Worked: a root at world scale 1 gives size 1.3.
            float size = Mathf.Abs(transform.lossyScale.x) * CupScale;
            _cup.rotation = look;
            // Dividing by the parent's world scale makes the cup's world size equal size; a hand
            // at world scale 0.01 needs local scale 130.
            _cup.localScale = Vector3.one * (size / Mathf.Max(0.0001f, Mathf.Abs(_cup.parent.lossyScale.x)));
            // Shifts the cup by its rotated grip offset, (0.0715, 0.0611, 0) at size 1.3, so that
            // point of the cup lands on the grip.
            _cup.position = grip - look * (CupGrip * size);
        }

        // --------------------------------------------- the asset pack (fallback)

        private Transform _oBody, _oHead, _oArmL, _oArmR, _oLegL, _oLegR;

        private void Modelled(string id)
        {
            // Helper instances cycle through the three HelperN looks.
            int n;
            // Worked: "Helper5" gives (5 - 1) % 3 + 1 = 2, "Helper2"; a bare "Helper" fails to
            // parse and becomes Helper1. Other ids are used as they are, so "Market" loads
            // "PersonMarketBody".
            string part = id.StartsWith("Helper") ? "Helper" + ((Mathf.Max(1, int.TryParse(id.Substring(6), out n) ? n : 1) - 1) % 3 + 1)
                                                  : id;
            // The pack's figures stand facing -Z (toward the greeting, like the game's
            // customers); pivots stay where their story positions the root: feet.
            Transform Part(string name, Vector3 at)
            {
                // Each part is an empty pivot placed at its joint, with the mesh under it, so
                // rotating the pivot swings the limb about that joint.
                var t = new GameObject(name).transform;
                t.SetParent(transform, false);
                t.localPosition = at;
                Models.Attach("Person" + part + name, t, Vector3.one * 0.2f, default, true, false);
                return t;
            }
            _oBody = Part("Body", Vector3.zero);
            _oHead = Part("Head", new Vector3(0f, 1.45f, 0f));
            // Shoulders sit at 1.38 and hips at 0.92, each just off the centre line.
            _oArmL = Part("ArmL", new Vector3(-0.19f, 1.38f, 0f));
            _oArmR = Part("ArmR", new Vector3(0.19f, 1.38f, 0f));
            _oLegL = Part("LegL", new Vector3(-0.085f, 0.92f, 0f));
            _oLegR = Part("LegR", new Vector3(0.085f, 0.92f, 0f));
        }

        private void PoseModelled(float walk, float stride, bool carry, float wave,
                                  float lookYaw, float lookPitch, bool cup, float lift)
        {
            // Does nothing unless the fallback parts were built.
            if (!_oBody) return;
            float leg = Mathf.Sin(walk) * 28 * stride;
            _oLegL.localRotation = Quaternion.Euler(leg, 0, 0);
            _oLegR.localRotation = Quaternion.Euler(-leg, 0, 0);
            // Carrying lifts both arms together to a fixed -60 degrees.
            if (carry) _oArmL.localRotation = _oArmR.localRotation = Quaternion.Euler(-60, 0, 0);
            else
            {
                _oArmL.localRotation = Quaternion.Euler(-leg * 0.8f, 0, -6);
                // Holding a cup raises the right arm to -55 degrees minus lift instead of swinging
                // it.
                _oArmR.localRotation = Quaternion.Euler(cup ? -55 - lift : leg * 0.8f, 0, 6);
            }
            // Blends the right arm toward a sideways raise of 150 ± 18 degrees by the greeting
            // amount; at wave 0.5 it goes halfway.
            if (wave > 0)
                _oArmR.localRotation = Quaternion.Slerp(_oArmR.localRotation,
                                           Quaternion.Euler(0, 0, 150 + Mathf.Sin(Time.time * 12) * 18), wave);
            // The fallback head has no rest pose; its rotation is set straight from pitch and yaw.
            _oHead.localRotation = Quaternion.Euler(lookPitch, lookYaw, 0);
            _oBody.localPosition = Vector3.up * Mathf.Abs(Mathf.Sin(walk)) * 0.035f * stride;
            // The grip is 0.6 units down the right arm pivot's own axis, in that pivot's space.
            if (cup) PlaceCup(_oArmR.TransformPoint(0f, -0.6f, 0f));
        }
    }
}
