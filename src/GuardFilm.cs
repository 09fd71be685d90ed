/*
 * Lays a fading green film over a structure by giving each readable, enabled mesh a slightly
 * enlarged twin skin that shares one film material. Set is the entry point: it creates the film as
 * a child named GuardFilm, or updates the existing one, and sets the alpha it should move toward.
 * LateUpdate eases the shown alpha toward that target, runs Fit at most once a second, and
 * destroys the film once both values reach zero. Fit builds skins from PushedOf (one cached offset
 * mesh per source mesh) and Faded (a per-skin copy with height-based vertex alpha).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
// hook: public static void Set(GameObject piece, float full)
//  – called once per ConceptProp the frame set_enabled turns one on; `full` is the 0..1
//    green-belt share of that structure's finished seconds. Refreshes an existing film in
//    place (just the target), spawns it on a first nonzero.
namespace BranoVo
{
    /// <summary>A film over a finished structure: its readable, enabled meshes get pushed-out twin skins whose vertex alpha fades with height above the structure's foot, tinted green and pulsing. Alpha follows the target share.</summary>
    public class GuardFilm : MonoBehaviour
    {
        /// <summary>
        /// Colour passed to ConceptFx.Tint with the pulsing alpha.
        /// </summary>
        private const int Green = 0x73_FF_80;
        private const float Alpha = 0.3f;

        /// <summary>
        /// Shared by every film. It also caches null for unreadable meshes, so those are never
        /// checked again.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Pushed = new();
        /// <summary>
        /// Scratch list reused by Fit and cleared after each pass.
        /// </summary>
        private static readonly List<MeshRenderer> Found = new();
        /// <summary>
        /// Pairs each source renderer with its skin. A null skin marks a renderer that is fully
        /// faded, so Has skips it on later refits.
        /// </summary>
        private readonly List<(MeshRenderer, GameObject)> _skins = new();
        private Material _mat;
        private float _now, _target, _fitAt;
        
        // ---------------------------------------------------------------------------- //

        /// <summary>Called once per ConceptProp that this frame's set_enabled turned on (conceptprop.patch). `full` is that structure's green-belt share of its finished seconds – this film's alpha. Refreshes an existing one in place, spawns on a first nonzero.</summary>
        public static void Set(GameObject piece, float full)
        {
            var item = piece.transform.Find("GuardFilm");
            var film = item ? item.GetComponent<GuardFilm>() : null;
            if (!film)
            {
                // A first call with zero share creates nothing. An existing film given zero fades
                // out and then removes itself in LateUpdate.
                if (full <= 0f) return;
                film = new GameObject("GuardFilm").AddComponent<GuardFilm>();
                film.transform.SetParent(piece.transform, false);
                film._mat = ConceptFx.Additive();
            }
            film._target = Mathf.Clamp01(full);
            // Zero makes the next LateUpdate refit at once instead of waiting out the one-second
            // interval.
            film._fitAt = 0f;
        }

        private void Fit()
        {
            var piece = transform.parent;

            // Walks backward so RemoveAt does not shift entries not yet visited.
            for (var i = _skins.Count - 1; i >= 0; --i)
            {
                var (r, s) = _skins[i];
                if (!r || BuildSystem.Around(r.transform, piece))
                {
                    Drop(s);
                    _skins.RemoveAt(i);
                }
            }
            piece.GetComponentsInChildren(Found);
            // the full extent, not the mesh-skinned box – this runs as the first lamp enables, ahead of the SkinnedMeshRenderer.Update that grounds the meshes.
            var box = BuildSystem.LookBounds(piece.gameObject);
            foreach (var r in Found)
            {
                if (!r.enabled || Has(r) || BuildSystem.Around(r.transform, transform.parent)) continue;
                var src = r.TryGetComponent(out MeshFilter f) && f.sharedMesh ? PushedOf(f.sharedMesh) : null;
                var mesh = src ? Faded(src, r.transform, box.min.y, box.size.y) : null;
                if (!mesh)
                {
                    if (src) _skins.Add((r, null)); // invisible all the way down – not retried each refit
                    continue;
                }
                var s = new GameObject("GuardSkin") { layer = r.gameObject.layer };
                s.transform.SetParent(r.transform, false);
                s.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = s.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                s.AddComponent<ConceptProp>(); // sized to the lamp group for the warp
                _skins.Add((r, s));
            }
            Found.Clear();
        }

        private bool Has(MeshRenderer r)
        {
            foreach (var (m, _) in _skins) if (m == r) return true;
            return false;
        }

        /// <summary>Vertex positions pushed out along their smoothed normals so the skin does not draw coplanar with what it skins and z-fight. One shared copy per source mesh, pushed once. Null on an unreadable mesh – those renderers are left out.</summary>
        private static Mesh PushedOf(Mesh src)
        {
            if (Pushed.TryGetValue(src, out var mesh)) return mesh;
            // Null is stored as well, so an unreadable mesh is checked only once.
            if (!src.isReadable) return Pushed[src] = null;

            var v = src.vertices;
            var n = src.normals;
            // Keyed by position, so vertices split at hard edges add up their normals and move in
            // the same direction, which keeps the skin from tearing at seams.
            var sum = new Dictionary<Vector3, Vector3>();
            // If the normal count differs from the vertex count, the sum stays empty and every
            // vertex keeps its place.
            if (n.Length == v.Length)
                for (var i = 0; i < v.Length; ++i)
                {
                    sum.TryGetValue(v[i], out var acc);
                    sum[v[i]] = acc + n[i];
                }
            var pushed = new Vector3[v.Length];
            for (var i = 0; i < v.Length; ++i)
                pushed[i] = sum.TryGetValue(v[i], out var acc) ? v[i] + acc.normalized * 0.015f : v[i];

            mesh = new Mesh
            {
                name = src.name + ".Guard",
                indexFormat = v.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            mesh.vertices = pushed;
            mesh.triangles = src.triangles;
            mesh.RecalculateBounds();
            return Pushed[src] = mesh;
        }

        /// <summary>Alpha of a surface by how far Up (0..1 of its piece's height above its foot) it rises: full up to 15%, fading smoothly to none by 40%.</summary>
        public static float Fade(float up)
        {
            // The curve is flat outside 0.15 to 0.4, so a negative Up gives full alpha. For
            // example, Up 0.275 gives an InverseLerp of 0.5, a SmoothStep of 0.5, and an alpha of
            // 0.5.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.4f, up));
        }

        /// <summary>A copy of the pushed mesh with vertex colours set to its vertices' faded alpha. Null once nothing on it is left to show.</summary>
        private static Mesh Faded(Mesh pushed, Transform at, float foot, float height)
        {
            var v = pushed.vertices;
            var c = new Color32[v.Length];
            var kept = false;
            for (var i = 0; i < v.Length; ++i)
            {
                // The Max guard keeps a flat box from dividing by zero. A foot of 2, a height of 4
                // and a world y of 3.1 give an Up of 0.275.
                var up = (at.TransformPoint(v[i]).y - foot) / Mathf.Max(height, 0.1f);
                // With a fade of 0.5, 127.5 truncates to 127.
                var a = (byte)(255f * Fade(up));
                c[i] = new Color32(a, a, a, a);
                kept |= a > 0;
            }
            if (!kept) return null;
            // Each skin gets its own copy, so its colours depend on where its renderer sits, while
            // the cached pushed mesh is left untouched.
            var m = Object.Instantiate(pushed);
            m.colors32 = c;
            return m;
        }

        private static void Drop(GameObject skin)
        {
            if (!skin) return;
            // Destroys only the skin's own Faded copy, never the shared cached mesh.
            Object.Destroy(skin.GetComponent<MeshFilter>().sharedMesh);
            Object.Destroy(skin);
        }

        private void LateUpdate()
        {
            // The alpha moves at 1.5 per second, so going from 0 to 1 takes about 0.67 s.
            _now = Mathf.MoveTowards(_now, _target, Time.deltaTime * 1.5f);
            if (_now <= 0f && _target <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            if (Time.time >= _fitAt)
            {
                _fitAt = Time.time + 1f;
                Fit();
            }
            // a skin's shown while its source is enabled.
            foreach (var (r, s) in _skins)
                if (r && s && s.activeSelf != r.enabled) s.SetActive(r.enabled);
            // A 0.8 Hz sine moves the alpha by ±25%, so at full share it swings between 0.225 and
            // 0.375.
            ConceptFx.Tint(_mat, Green, Alpha * _now * (1f + 0.25f * Mathf.Sin(Time.time * 0.8f * 2f * Mathf.PI)));
        }

        private void OnDestroy()
        {
            foreach (var (_, s) in _skins) Drop(s);
            // The material was created per film in Set, so the film destroys it here.
            if (_mat) Destroy(_mat);
        }
    }
}
