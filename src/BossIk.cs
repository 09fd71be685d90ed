/*
 * Steers a boss's head and limb bone chains toward the nearest living player every frame, or
 * toward a spot set through Focus for a few seconds. Start turns itself off for Eye and Steed
 * bosses, for bosses with a BossRig, and when no usable bones are found. Otherwise it finds the
 * head and chain bones once from the skinned meshes. LateUpdate then blends them toward a smoothed
 * aim point, after the animation has posed the bones.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace BranoVo
{
    /// <summary>Give bone-rig bosses something to do with their hands: head and reach chains steered toward the nearest survivor.
    /// Bosses with a <see cref="BossRig"/> are left alone.</summary>

    public class BossIk : MonoBehaviour
    {
        /// <summary>
        /// Read only in Start, so it must be assigned before Start runs.
        /// </summary>
        public EnemyKind Kind;

        readonly List<Chain> _chains = new List<Chain>();
        Transform _head;
        Quaternion _headRest;
        BossBody _body;
        Vector3 _aim, _aimSmooth;
        float _weight, _weightTarget, _nextAim;
        /// <summary>
        /// While Time.time is below _focusUntil, _focus replaces the nearest-player aim.
        /// </summary>
        Vector3 _focus; float _focusUntil;

        public static BossIk Of(int id)
        {
            Transform b = BossFx.BodyOf(id);
            // The Unity bool cast treats a destroyed body as missing, so this returns null for it.
            return b == null || !(bool)(Object)b ? null : b.GetComponent<BossIk>();
        }
        /// <summary>Gesture toward something for a few seconds: "here I come" and warnings.</summary>
        public void Focus(Vector3 at, float seconds) { _focus = at; _focusUntil = Time.time + seconds; }

        void Start()
        {
            _body = GetComponent<BossBody>();
            if (Kind == EnemyKind.Eye || Kind == EnemyKind.Steed || (bool)(Object)GetComponent<BossRig>()) { enabled = false; return; }
            Collect();
            // Disabling stops LateUpdate from running for a boss with nothing to move.
            if (_chains.Count == 0 && !_head) { enabled = false; return; }
            // Seeds the aim 6 units ahead so the first frames don't swing in from the world
            // origin.
            _aimSmooth = transform.position + transform.forward * 6f;
            _aim = _aimSmooth;
        }

        // ---- one-time discovery of the rig's reach chains (by bone-name pattern, depth order, verified as a physical chain) ----

        static readonly string[] ReachPrefixes = { "claw", "arm", "hand", "tentacle", "tent", "jaw", "pincer", "whip" };
        sealed class Chain { public readonly List<Transform> Bones = new List<Transform>(); public readonly List<Quaternion> Rest = new List<Quaternion>(); }

        void Collect()
        {
            List<Transform> bones = new List<Transform>();
            // The bones of all skinned meshes are merged without duplicates, since meshes often
            // share one skeleton.
            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (Transform b in smr.bones) if ((bool)(Object)b && !bones.Contains(b)) bones.Add(b);
            foreach (IGrouping<string, Transform> group in bones.GroupBy(Prefix))
            {
                // Keys under three characters are dropped because they are too short to match the
                // name patterns reliably.
                if (group.Key.Length < 3) continue;
                // Substring tests, so "forearm" counts as reach and "neckbase" counts as head.
                bool reach = ReachPrefixes.Any(p => group.Key.Contains(p)), head = group.Key.Contains("head") || group.Key.Contains("neck");
                if (!reach && !head) continue;
                List<Transform> ordered = group.OrderBy(Depth).ToList();
                // A reach group needs at least three bones, each a descendant of the one before it
                // in depth order. A group that fails this but also matches "head" or "neck" can
                // still supply the head.
                if (reach && ordered.Count >= 3 && IsChain(ordered))
                {
                    var c = new Chain();
                    foreach (Transform b in ordered) { c.Bones.Add(b); c.Rest.Add(b.localRotation); }
                    _chains.Add(c);
                }
                else if (head && !_head && ordered.Count > 0) { _head = ordered[ordered.Count - 1]; _headRest = _head.localRotation; }
            }
            if (!_head)
            {
                // Fallback when no group supplied a head: the first bone whose name contains
                // "head".
                Transform h = bones.FirstOrDefault(b => b && b.name.ToLowerInvariant().Contains("head"));
                if ((bool)(Object)h) { _head = h; _headRest = h.localRotation; }
            }
        }

        static string Prefix(Transform b)
        {
            string n = b.name.ToLowerInvariant();
            // Strips trailing digits, underscores, dots and spaces, so "Tentacle_12" and
            // "tentacle.3" both group under "tentacle".
            int i = n.Length; while (i > 0 && (char.IsDigit(n[i - 1]) || n[i - 1] == '_' || n[i - 1] == '.' || n[i - 1] == ' ')) i--;
            return n.Substring(0, i);
        }
        static int Depth(Transform b) { int d = 0; for (Transform t = b; (bool)(Object)t; t = t.parent) d++; return d; }
        static bool IsChain(List<Transform> bones)
        {
            for (int i = 1; i < bones.Count; i++) if (!bones[i].IsChildOf(bones[i - 1])) return false;
            return true;
        }

        // ---- per frame: weight in, gaze slewed (reaction times), nearest survivor as the aim ----

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Returns before touching any bone, so a frozen pose or a paused game (zero delta) is
            // kept exactly.
            if (dt <= 0f || (bool)(Object)_body && _body.Frozen) return;   // leave the frozen pose alone
            // Focus takes over at once. Otherwise the nearest-player target is refreshed only
            // every 0.1 s.
            bool focused = Time.time < _focusUntil;
            if (focused) _aim = _focus;
            else if (Time.time >= _nextAim) { _nextAim = Time.time + 0.1f; _aim = NearestPlayer(transform.position); }
            // Frame-rate-independent easing: at rate 6 and 60 fps, each frame closes about 9.5% of
            // the gap.
            _aimSmooth = Vector3.Lerp(_aimSmooth, _aim, 1f - Mathf.Exp(-(focused ? 12f : 6f) * dt));
            _weightTarget = focused || (bool)(Object)_body && _body.Second ? 1f : 0.55f;
            // At 1.5 per second, weight rises from 0 to 0.55 in about 0.37 s.
            _weight = Mathf.MoveTowards(_weight, _weightTarget, dt * (focused ? 4f : 1.5f));
            if ((bool)(Object)_head) LookAt(_head, _aimSmooth, 0.8f * _weight);
            foreach (Chain c in _chains) Reach(c, _aimSmooth, _weight);
        }

        static Vector3 NearestPlayer(Vector3 from)
        {
            // With no players, it aims 6 units along world forward from the boss.
            Vector3 best = from + Vector3.forward * 6f; float bestSq = float.MaxValue;
            List<Player> alive = PlayerManager.AlivePlayers;
            if (alive == null) return best;
            foreach (Player p in alive)
            {
                if (!(bool)(Object)p || !(bool)(Object)p.Transform) continue;
                float sq = (p.Transform.position - from).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = p.Transform.position + Vector3.up * 1.2f; }
            }
            return best;
        }

        static void LookAt(Transform bone, Vector3 target, float weight)
        {
            Vector3 d = target - bone.position;
            if (d.sqrMagnitude < 0.01f || weight <= 0.001f) return;
            Quaternion want = Quaternion.LookRotation(d.normalized);
            // The nested slerps turn the bone 0.35 × weight of the way per frame. At weight 0.44
            // that is about 15%.
            bone.rotation = Quaternion.Slerp(bone.rotation, Quaternion.Slerp(bone.rotation, want, weight), 0.35f);
        }

        // ---- crude CCD over the extracted chain: each joint is turned to point the chain's tip at the target ----

        void Reach(Chain c, Vector3 target, float weight)
        {
            // Each joint turns so the direction to its next bone points at the target. Root-first
            // order lets the later joints work from the already moved positions.
            for (int pass = 0; pass < c.Bones.Count - 1; pass++)
            {
                Transform joint = c.Bones[pass]; if (!(bool)(Object)joint) continue;
                Vector3 current = c.Bones[pass + 1].position - joint.position, wanted = target - joint.position;
                if (current.sqrMagnitude < 0.0001f || wanted.sqrMagnitude < 0.0001f) continue;
                Quaternion turn = Quaternion.FromToRotation(current, wanted) * joint.rotation;
                // Deeper joints turn less. At weight 1 the per-frame fraction is 0.22 for the
                // root, 0.11 for the next joint and 0.073 for the third.
                float amount = weight * 0.55f / (pass + 1);
                joint.rotation = Quaternion.Slerp(joint.rotation, Quaternion.Slerp(joint.rotation, turn, amount), 0.4f);
            }
        }
    }
}
