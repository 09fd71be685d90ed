using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Component.Animating;
using FishNet.Managing.Client;
using FishNet.Object;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// What took an item in; picks the effect it plays out with.
    /// </summary>
    public enum Gulp : byte { Tribute, Vault, Forge, Absorber, Crate }

    /// <summary>
    /// An item taken in by something. The server freezes it, turns its colliders off and removes
    /// it once the effect has played; every client plays a spinning, shrinking copy flying into
    /// the target, then a puff there.
    /// </summary>
    public static class Swallow
    {
        /// <summary>Server: items already on their way in; a second take of the same item is
        /// skipped.</summary>
        private static readonly HashSet<Item> Going = new HashSet<Item>();

        public static bool IsGoing(Item i) => i && Going.Contains(i);

        public const float Seconds = 0.45f;

        /// <summary>Server: the actual disappearance, after everyone's effect has played.</summary>
        public static void Server(Item item, Vector3 into, Gulp how)
        {
            if (!item || item.IsDestroying || !Going.Add(item)) return;
            // Freeze it in place and turn its colliders off while the effect plays.
            if (item.Rig)
            {
                item.Rig.linearVelocity = Vector3.zero;
                item.Rig.isKinematic = true;
            }
            foreach (var c in item.GetComponentsInChildren<UnityEngine.Collider>()) c.enabled = false;
            Fx.Send(FxKind.Absorb, item.transform.position, into, item.ObjectId, (byte)how);
            Fx.Instance.StartCoroutine(Gone(item));
        }

        private static IEnumerator Gone(Item item)
        {
            yield return new WaitForSeconds(Seconds);
            Going.Remove(item);
            if (item && !item.IsDestroying) item.DestroyItem();
        }

        /// <summary>Client: a copy of the item's visible meshes flies into the target, spinning and
        /// shrinking, then the puff plays there.</summary>
        public static IEnumerator View(FxEvent e)
        {
            var how = (Gulp)e.Arg;
            var src = InstanceFinder.ClientManager is ClientManager cm
                      && cm.Objects.Spawned.TryGetValue(e.PieceId, out var no) && no ? no.transform : null;
            var baked = new List<Mesh>();
            var copy = src ? Copy(src, baked) : null;
            if (copy)
            {
                var from = copy.position;
                var scale = copy.localScale;
                var turn = copy.rotation;
                for (float t = 0; t < Seconds && copy; t += Time.deltaTime)
                {
                    float f = t / Seconds, ease = f * f;
                    copy.position = Vector3.Lerp(from, e.To, ease) + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 0.3f);
                    copy.rotation = Quaternion.Euler(0f, 720f * ease, 0f) * turn;
                    copy.localScale = scale * Mathf.Lerp(1f, 0.06f, ease);
                    // A tribute trails a few cyan sparks as it goes.
                    if (how == Gulp.Tribute && Random.value < 0.5f)
                        WeaponFx.Emit(WeaponFx.Sparks("Cyan"), copy.position, 1, Random.onUnitSphere, null, 0.05f, null, 0.3f);
                    // A crate sheds money drops on the way.
                    if (how == Gulp.Crate && Random.value < 0.4f)
                        WeaponFx.Emit(WeaponFx.Drops, copy.position, 1, Vector3.up);
                    yield return null;
                }
                if (copy) Object.Destroy(copy.gameObject);
            }
            foreach (var m in baked) if (m) Object.Destroy(m);
            Puff(e.To, how);
        }

        private static void Puff(Vector3 at, Gulp how)
        {
            switch (how)
            {
                case Gulp.Vault:   // cyan and blue sparks
                    WeaponFx.Emit(WeaponFx.Sparks("Cyan"), at, 16, Vector3.up, null, 0.07f);
                    WeaponFx.Emit(WeaponFx.Sparks("Blue"), at, 8, Vector3.up, null, 0.05f);
                    Fx.Sound("Swallow", at, 0.9f); break;
                case Gulp.Forge:   // orange sparks, dust and a metal clang
                    WeaponFx.Emit(WeaponFx.Sparks("Orange"), at, 22, Vector3.up, null, 0.06f);
                    WeaponFx.Emit(WeaponFx.Dust, at + Vector3.up * 0.2f, 8, Vector3.up);
                    Fx.SoundRandom("MetallicItemImpact_V", 1, 3, at, 0.8f); break;
                case Gulp.Absorber: // pink sparks sinking, white ones rising
                    WeaponFx.Emit(WeaponFx.Sparks("Pink"), at, 14, -Vector3.up, null, 0.05f);
                    WeaponFx.Emit(WeaponFx.Sparks("White"), at, 8, Vector3.up, null, 0.04f);
                    Fx.Sound("Swallow", at); break;
                default:           // drops, a little foam and a splash
                    WeaponFx.Emit(WeaponFx.Drops, at, 18, Vector3.up);
                    WeaponFx.Emit(WeaponFx.Foam, at, 6, Vector3.up);
                    Fx.SoundRandom("ItemHitWaterMedium_V", 1, 3, at, 0.8f); break;
            }
        }

        /// <summary>Every visible mesh under the item, copied onto a new parent at the same pose.
        /// A skinned mesh is baked at whatever pose it is in right now.</summary>
        private static Transform Copy(Transform src, List<Mesh> baked)
        {
            var copy = new GameObject("Swallowed").transform;
            copy.SetPositionAndRotation(src.position, src.rotation);
            int n = 0;
            foreach (var r in src.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer
                    || r is LineRenderer || r is TrailRenderer) continue;
                Mesh m = null;
                if (r is SkinnedMeshRenderer skin)
                {
                    m = new Mesh();
                    skin.BakeMesh(m);
                    baked.Add(m);
                }
                else if (r.GetComponent<MeshFilter>() is { } mf) m = mf.sharedMesh;
                if (!m) continue;
                var part = new GameObject("Part", typeof(MeshFilter), typeof(MeshRenderer));
                part.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                part.transform.localScale = r.transform.lossyScale;
                part.transform.SetParent(copy, true);
                part.GetComponent<MeshFilter>().sharedMesh = m;
                var mr = part.GetComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The original renderer is hidden while the copy flies.
                r.enabled = false;
                n++;
            }
            if (n == 0) { Object.Destroy(copy.gameObject); return null; }
            return copy;
        }
    }
}
