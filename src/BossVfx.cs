/*
 * Builds procedural low-poly meshes and tinted materials, caches them, and plays short timed boss
 * effects with them in a Unity scene. Mesh builders and material factories store their results in
 * two static dictionaries keyed by a name plus a variant, radius or colour, so repeated calls
 * share one asset. For that reason effects destroy only their per-call Wash materials and spawned
 * objects, never cached meshes or Solid and Glow materials. Timed effects are iterators run as
 * coroutines on BossFx.Instance. Composite effects such as Impact and Spires combine the smaller
 * flash, shockwave, debris, dust and scorch routines. Tube stands apart: each instance owns its
 * mesh and rebuilds it on every Set call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo;

// The boss visual language: faceted low-poly meshes for rock and crystal,
// glowing and tinted materials, ground shockwaves, flashes and set pieces.
public static class BossVfx
{
    // A tube swept along a path with a regular polygonal cross-section,
    // rebuilt in place whenever the path changes.
    public class Tube
    {
        /// <summary>
        /// Root transform of the created object; callers position it, and Destroy removes it.
        /// </summary>
        public readonly Transform      T;
        private readonly int           _sides;
        private readonly Mesh          _mesh = new() { name = "BossVfxTube" };
        /// <summary>
        /// Vertex and index buffers kept between Set calls, so each rebuild clears and refills them
        /// instead of allocating new lists.
        /// </summary>
        private readonly List<Vector3> _v    = [];
        private readonly List<int>     _t    = [];

        /// <summary>
        /// Creates an unparented object that uses mat with shadows off; sides sets the polygon of
        /// every ring, so the default 7 gives a heptagonal tube.
        /// </summary>
        public Tube(Material mat, int sides = 7)
        {
            _sides = sides;
            T      = new GameObject("BossVfxTube", typeof(MeshFilter),
                typeof(MeshRenderer)).transform;

            T.GetComponent<MeshFilter>()  .sharedMesh       = _mesh;
            T.GetComponent<MeshRenderer>().sharedMaterial    = mat;
            T.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Flags the mesh as frequently updated, since Set rewrites it wholesale.
            _mesh.MarkDynamic();
        }

        // Sweep a polygonal cross-section along a path; radius tapers root to tip.
        public void Set(IList<Vector3> path, float root, float tip)
        {
            _v.Clear();
            _t.Clear();

            int          n = path.Count;
            Vector3      u = Vector3.forward;
            var          rings = new List<Vector3[]>();

            for (int i = 0; i < n; i++)
            {
                // The tangent is a central difference of the neighbouring points, one-sided at the
                // two ends; for points (0,0,0), (0,1,0), (0,2,0) every tangent is up. Repeated
                // points give a zero tangent, which falls back to up.
                Vector3 f = (path[Mathf.Min(n - 1, i + 1)]
                             - path[Mathf.Max(0, i - 1)]).normalized;
                if (f.sqrMagnitude < 1e-6f) f = Vector3.up;

                // Strips the tangent component from the previous ring's up vector, carrying the
                // frame along the path without twisting. For a vertical path the first ring keeps
                // u = forward: cross(up, forward) is right, and cross(right, up) is forward again.
                u = Vector3.Cross(Vector3.Cross(f, u), f).normalized;
                // If u has become parallel to the tangent, a perpendicular is rebuilt from the
                // world right axis.
                if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(f, Vector3.right).normalized;

                Vector3 side = Vector3.Cross(f, u);
                // Radius runs linearly from root at the first point to tip at the last; with 5
                // points, root 0.4 and tip 0.1, the middle ring (i = 2) gets 0.25.
                float   rad  = Mathf.Lerp(root, tip, (float)i / (n - 1));
                var     ring = new Vector3[_sides];
                for (int j = 0; j < _sides; j++)
                {
                    float a = j * Mathf.PI * 2f / _sides;
                    ring[j] = path[i] + (u * Mathf.Cos(a) + side * Mathf.Sin(a)) * rad;
                }
                rings.Add(ring);
            }

            // Each pair of adjacent rings becomes sides quads of two triangles, with k wrapping
            // the last side back to vertex 0. n points give (n - 1) * sides * 2 triangles, and
            // none when there are fewer than two points.
            for (int i = 0; i + 1 < n; i++)
                for (int j = 0; j < _sides; j++)
                {
                    int k = (j + 1) % _sides;
                    Vector3[] quad =
                    {
                        rings[i][j], rings[i+1][j], rings[i][k],
                        rings[i][k], rings[i+1][j], rings[i+1][k],
                    };
                    // Every corner gets its own vertex, so RecalculateNormals gives flat faces
                    // like the other faceted meshes.
                    foreach (Vector3 q in quad)
                    { _t.Add(_v.Count); _v.Add(q); }
                }

            // Clearing first drops the old triangles, so a smaller new vertex count does not clash
            // with indices from the previous shape.
            _mesh.Clear();
            _mesh.SetVertices(_v);
            _mesh.SetTriangles(_t, 0);
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Removes the object and this tube's own mesh; the material passed to the constructor is
        /// left to its owner.
        /// </summary>
        public void Destroy()
        {
            if (T) UnityEngine.Object.Destroy(T.gameObject);
            UnityEngine.Object.Destroy(_mesh);
        }
    }

    // Unwelded vertices, three per triangle, make hard-edged low-poly shapes.
    private static readonly Dictionary<string, Mesh>     Meshes = new();
    /// <summary>
    /// Both caches last for the whole program. Solid and Glow rebuild an entry whose material Unity
    /// has destroyed, while cached meshes are returned as stored.
    /// </summary>
    private static readonly Dictionary<string, Material> Mats   = new();

    /// <summary>
    /// tris must hold a multiple of three points; index n maps to vertex n, and because no vertex
    /// is shared each triangle gets its own flat normal.
    /// </summary>
    private static Mesh Faceted(string name, List<Vector3> tris)
    {
        var m = new Mesh { name = "BossVfx" + name };
        var i = new int[tris.Count];
        for (var n = 0; n < i.Length; n++) i[n] = n;
        m.SetVertices(tris);
        m.SetTriangles(i, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    // ---- meshes ----------------------------------------------------------------

    // A jagged stone: ring radii and heights jittered per vertex, vertices not
    // welded, open at the base. Each variant is seeded, so it is always the same stone.
    public static Mesh Rock(int variant)
    {
        string key = "Rock" + variant;
        if (Meshes.TryGetValue(key, out Mesh m)) return m;
        // A fixed seed per variant replays the same jitter sequence, so the stone is the same
        // every time; variant 4 uses seed 141 and key "Rock4".
        var rng = new System.Random(17 + variant * 31);
        float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        // For non-negative variants this cycles through 5, 6 and 7 sides; variant 4 gives 6.
        int sides = 5 + variant % 3;
        var rings = new List<Vector3[]>();
        float[] heights = { 0f, 0.35f, 0.68f };
        float[] widths  = { 0.5f, 0.36f, 0.2f };
        // skew is multiplied by each ring's height, so the base ring at height 0 stays centred
        // while the upper rings lean sideways.
        var skew = new Vector2(R(-0.12f, 0.12f), R(-0.12f, 0.12f));
        foreach ((float h, float w) in heights.Zip(widths))
        {
            var ring = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                // Each corner angle is jittered by up to a fifth of a side step, its radius by
                // 0.75 to 1.15 of the ring width, and its height by ±0.04.
                float a = (i + R(-0.2f, 0.2f)) * Mathf.PI * 2f / sides;
                float r = w * R(0.75f, 1.15f);
                ring[i] = new Vector3(Mathf.Cos(a) * r + skew.x * h,
                                      h + R(-0.04f, 0.04f),
                                      Mathf.Sin(a) * r + skew.y * h);
            }
            rings.Add(ring);
        }

        // At height 1 the apex continues the lean a little past the top ring, using 1.1 times the
        // skew.
        var apex = new Vector3(skew.x * 1.1f, 1f, skew.y * 1.1f);
        var v    = new List<Vector3>();
        // Three rings make two side bands. With the cap fan, a 5-sided rock has 2*5*2 + 5 = 25
        // triangles and 75 vertices, and no triangles close the base.
        for (int k = 0; k + 1 < rings.Count; k++)
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                v.AddRange(new[] { rings[k][i],   rings[k+1][i], rings[k][j],
                                   rings[k][j],   rings[k+1][i], rings[k+1][j] });
            }
        var top = rings[^1];
        for (int i = 0; i < sides; i++)
            v.AddRange(new[] { top[i], apex, top[(i + 1) % sides] });
        return Meshes[key] = Faceted(key, v);
    }

    // Six-sided crystal shard: bipyramid, tapered and offset from its origin.
    public static Mesh Shard
    {
        get
        {
            // The shard runs from a point at the origin to a point at height 1 and is widest at
            // height 0.28, where a six-vertex ring of radius 0.2 sits.
            if (Meshes.TryGetValue("Shard", out Mesh m)) return m;
            var v  = new List<Vector3>();
            var lo = Vector3.zero;
            var hi = Vector3.up;
            var ring = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f;
                ring[i] = new Vector3(Mathf.Cos(a) * 0.2f, 0.28f, Mathf.Sin(a) * 0.2f);
            }
            for (int i = 0; i < 6; i++)
            {
                int j = (i + 1) % 6;
                // One triangle per side goes to the top point and one to the bottom point, with
                // the vertex order reversed between the halves; 12 triangles in all.
                v.AddRange(new[] { ring[i], hi, ring[j], ring[j], lo, ring[i] });
            }
            return Meshes["Shard"] = Faceted("Shard", v);
        }
    }

    // A long five-sided spike pointing along local +Z.
    public static Mesh Spike
    {
        get
        {
            if (Meshes.TryGetValue("Spike", out Mesh m)) return m;
            var v   = new List<Vector3>();
            // A ring of radius 0.08 lies in the z = 0 plane. Each side gets a triangle to the cap
            // at z = 1 and one to the ring's centre, which closes the base flat; 10 triangles.
            var cap = Vector3.forward;
            var lo  = Vector3.zero;
            var ring = new Vector3[5];
            for (int i = 0; i < 5; i++)
            {
                float a = i * Mathf.PI * 2f / 5f;
                ring[i] = new Vector3(Mathf.Cos(a) * 0.08f, Mathf.Sin(a) * 0.08f, 0f);
            }
            for (int i = 0; i < 5; i++)
            {
                int j = (i + 1) % 5;
                v.AddRange(new[] { ring[i], ring[j], cap, ring[j], ring[i], lo });
            }
            return Meshes["Spike"] = Faceted("Spike", v);
        }
    }

    // Oval torus loop around the Z axis, for chains and binding links.
    public static Mesh Link
    {
        get
        {
            if (Meshes.TryGetValue("Link", out Mesh m)) return m;
            const int   major = 10, minor = 5;
            // P puts minor-circle point j around major point i of an ellipse 0.4 across x and 0.55
            // along y, with tube radius 0.12. Because cos and sin repeat, i = major and j = minor
            // give the same points as 0, so both loops close without a modulo.
            static Vector3 P(int i, int j)
            {
                float a = i * Mathf.PI * 2f / major;
                float b = j * Mathf.PI * 2f / minor;
                var   o = new Vector3(Mathf.Cos(a) * 0.4f, Mathf.Sin(a) * 0.55f, 0f);
                var   n = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                return o + (n * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b)) * 0.12f;
            }
            var v = new List<Vector3>();
            // 10 by 5 quads give 100 triangles and 300 vertices.
            for (int i = 0; i < major; i++)
                for (int j = 0; j < minor; j++)
                    v.AddRange(new[] { P(i, j), P(i+1, j), P(i, j+1),
                                       P(i, j+1), P(i+1, j), P(i+1, j+1) });
            return Meshes["Link"] = Faceted("Link", v);
        }
    }

    // Flat ring on the XZ plane from `inner` to 1 with vertex alpha: the inner
    // edge transparent, the outer edge opaque white, so a tinted Sprites/Default
    // material draws a soft radial ramp. 48 segments, cached per inner radius.
    public static Mesh Ring(float inner)
    {
        // The key holds inner in hundredths, so 0.75 gives "Ring75", and radii that round to the
        // same hundredth share one mesh.
        string key = "Ring" + Mathf.RoundToInt(inner * 100);
        if (Meshes.TryGetValue(key, out Mesh m)) return m;

        var v = new List<Vector3>();
        var c = new List<Color>();
        var t = new List<int>();
        const int Seg = 48;
        // Seg + 1 spokes: the last repeats the first angle so the strip closes without wrapping
        // indices. Vertices alternate inner (even) and outer (odd), hence k = i * 2, giving 98
        // vertices and 96 triangles.
        for (int i = 0; i <= Seg; i++)
        {
            float a = i * Mathf.PI * 2f / Seg;
            Vector3 d = new(Mathf.Cos(a), 0f, Mathf.Sin(a));
            v.Add(d * inner); c.Add(new Color(1f, 1f, 1f, 0f));
            v.Add(d);         c.Add(Color.white);
            if (i < Seg)
            {
                int k = i * 2;
                t.AddRange(new[] { k, k + 1, k + 2, k + 2, k + 1, k + 3 });
            }
        }
        m = new Mesh { name = "BossVfx" + key };
        m.SetVertices(v);
        m.SetColors(c);
        m.SetTriangles(t, 0);
        // Only the bounds are computed; the mesh carries positions, colours and triangles but no
        // normals.
        m.RecalculateBounds();
        return Meshes[key] = m;
    }

    // ---- materials / particles -----------------------------------------------

    // Shared low-poly solid, cached per colour.
    public static Material Solid(Color c)
    {
        // The key uses RGB only, so colours that differ only in alpha share one material.
        string key = "Solid" + ColorUtility.ToHtmlStringRGB(c);
        // !m catches a cached material that Unity has since destroyed.
        if (!Mats.TryGetValue(key, out Material m) || !m)
            Mats[key] = m = Models.Make(c);
        return m;
    }

    // Emissive material cached per colour and strength; the base colour is a
    // dim tenth of the tint.
    public static Material Glow(Color c, float glow = 4f)
    {
        // The glow value is appended as text, so each colour and strength pair gets its own
        // material.
        string key = "Glow" + ColorUtility.ToHtmlStringRGB(c) + glow;
        if (Mats.TryGetValue(key, out Material m) && m) return m;

        // Instantiate makes a copy, so the tint changes below do not alter the material that
        // WeaponFx.Emissive returns.
        m = UnityEngine.Object.Instantiate(WeaponFx.Emissive("BossVfxBase", Color.white, 1f));
        m.name = "Fortress" + key;
        if (m.HasProperty("_BaseColorAddSubDiff"))
            m.SetVector("_BaseColorAddSubDiff", Vector4.zero);
        {
            // Glow 1 maps to 0.6 and glow 8 maps to 1.3, clamped outside that range. The default 4
            // gives 0.6 + 0.7 * 3/7 = 0.9, and 7 gives 1.2.
            float emission = Mathf.Lerp(0.6f, 1.3f, Mathf.InverseLerp(1f, 8f, glow));
            // Multiplying the whole colour also brings its alpha down to a tenth.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c * 0.1f);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * emission);
        }
        return Mats[key] = m;
    }

    // Unlit transparent tint (Sprites/Default), a new instance per call.
    public static Material Wash(Color c) =>
        new(Shader.Find("Sprites/Default")) { color = c, renderQueue = 3015 };

    // Small glowing cube sparks, one cached system per colour.
    public static ParticleSystem Sparks(Color c) => WeaponFx.System("BossSparks" + ColorUtility.ToHtmlStringRGB(c), () => new()
    {
        Mat = Glow(c, 3f), Mesh = WeaponFx.Cube,
        Life = new(.25f, .55f), Speed = new(3f, 8f), Size = new(.06f, .12f),
        Gravity = 1.2f, Drag = 1.5f,
        SizeOverLife = WeaponFx.Curve(0, 1, 0.6f, 0.8f, 1, 0),
        Shape = UnityEngine.ParticleSystemShapeType.Cone, Angle = 50, Radius = 0.02f, Max = 800
    });

    /// <summary>
    /// One random direction is drawn per call and passed for all n sparks, using the colour's
    /// system from Sparks.
    /// </summary>
    public static void Burst(Vector3 at, Color c, int n, float size = 0.12f) =>
        WeaponFx.Emit(Sparks(c), at, n, UnityEngine.Random.onUnitSphere, size: size);

    // ---- effects --------------------------------------------------------------

    // Shockwave: a disc ring that expands flat on the ground, decelerating,
    // while it fades.
    private static void Run(IEnumerator e) { if (BossFx.Instance) BossFx.Instance.StartCoroutine(e); }

    /// <summary>
    /// Runs ShockRun through Run, which needs a live BossFx.Instance; without one nothing is shown.
    /// inner picks which cached Ring mesh is used.
    /// </summary>
    public static void Shock(Vector3 at, float radius, Color c,
        float seconds = 0.5f, float inner = 0.75f) =>
        Run(ShockRun(at, radius, c, seconds, inner));

    private static IEnumerator ShockRun(Vector3 at, float radius, Color c,
        float seconds, float inner)
    {
        // The Ring mesh is shared through the cache, so only the fresh Wash material is destroyed
        // at the end.
        var t   = WeaponFx.Piece(Ring(inner), Wash(c));
        var mat = t.GetComponent<MeshRenderer>().sharedMaterial;
        // The ring sits 0.12 above BossFx.Ground at that x and z, whatever height at had.
        t.position = new Vector3(at.x, BossFx.Ground(at) + 0.12f, at.z);
        // The loop also ends early if the object is destroyed elsewhere.
        for (float s = 0; s < seconds && t; s += Time.deltaTime)
        {
            float a = s / seconds;
            // This is an ease-out curve. At half time, a = 0.5 gives e = 0.75, so the ring is at
            // three quarters of its radius and its alpha is 0.9 * (1 - 0.25) = 0.675.
            float e = 1 - (1 - a) * (1 - a);
            // The 0.05 floor keeps the first frame's scale above zero.
            float r = Mathf.Max(0.05f, e);
            t.localScale = new Vector3(radius * r, 1f, radius * r);
            mat.color    = new Color(c.r, c.g, c.b, 0.9f * (1 - a * a));
            yield return null;
        }
        UnityEngine.Object.Destroy(mat);
        if (t) UnityEngine.Object.Destroy(t.gameObject);
    }

    // Short pulse: a bright shrinking core with a wider expanding halo and light.
    // This is cosmetic only; no nearby actor is damaged or moved.
    public static void Flash(Vector3 at, float size, Color c, float seconds = 0.25f) =>
        Run(FlashRun(at, size, c, seconds));

    private static IEnumerator FlashRun(Vector3 at, float size, Color c, float seconds)
    {
        // The core uses a cached Glow material, lightened 30% toward white at strength 7, and is
        // left alone at the end; only the halo's per-call Wash material is destroyed.
        var core = WeaponFx.Piece(WeaponFx.Ball, Glow(Color.Lerp(c, Color.white, 0.3f), 7f));
        var halo = WeaponFx.Piece(WeaponFx.Ball, Wash(new Color(c.r, c.g, c.b, 0.45f)));
        var hm = halo.GetComponent<MeshRenderer>().sharedMaterial;
        core.position = halo.position = at;
        var l = new GameObject("BossVfxLight").AddComponent<Light>();
        // Light range is four times size, and its intensity falls linearly from 3 to 0 over the
        // flash.
        l.type = LightType.Point; l.color = c; l.range = size * 4;
        l.shadows = LightShadows.None;
        l.transform.position = at;

        // Timing follows the core only; the halo and light are cleaned up whether or not they
        // still exist.
        for (float s = 0; s < seconds && core; s += Time.deltaTime)
        {
            float progress = s / seconds, eased = 1 - (1 - progress) * (1 - progress);
            // The core shrinks linearly from 0.35 × size to nothing. The halo grows from 0.45 to
            // 1.0 of size on the eased curve, so at progress 0.5 it reaches 0.45 + 0.55 * 0.75 ≈
            // 0.86 of size.
            core.localScale = Vector3.one * size * 0.35f * (1 - progress);
            halo.localScale = Vector3.one * size * (0.45f + 0.55f * eased);
            hm.color = new Color(c.r, c.g, c.b, 0.45f * (1 - progress));
            l.intensity = 3f * (1 - progress);
            yield return null;
        }
        if (core) UnityEngine.Object.Destroy(core.gameObject);
        if (halo) UnityEngine.Object.Destroy(halo.gameObject);
        UnityEngine.Object.Destroy(hm);
        if (l) UnityEngine.Object.Destroy(l.gameObject);
    }

    // Stone chips flung up and out with heavy gravity.
    public static void Debris(Vector3 at, int n, Color c,
        float speed = 6f, float size = 0.25f)
    {
        var ps = WeaponFx.System("BossDebris" + ColorUtility.ToHtmlStringRGB(c), () => new()
        {
            Mat = Solid(c), Mesh = WeaponFx.Cube,
            Life = new(.9f, 1.6f), Speed = new(3f, 8f), Size = new(.12f, .3f),
            Gravity = 2.2f, Drag = 0.2f,
            SizeOverLife = WeaponFx.Curve(0, 1, 0.75f, 1, 1, 0),
            Shape = UnityEngine.ParticleSystemShapeType.Cone, Angle = 40, Radius = 0.3f, Max = 600
        });
        // Chips are emitted one at a time, so each gets its own direction, a size of 0.6 to 1.4
        // times size and a speed of 0.6 to 1.2 times speed.
        for (int i = 0; i < n; i++)
        {
            // The upward 1.4 term outweighs the random part from VecExt.Flat, keeping chips thrown
            // mostly upward.
            Vector3 dir = (Vector3.up * 1.4f + VecExt.Flat(UnityEngine.Random.insideUnitSphere))
                          .normalized;
            WeaponFx.Emit(ps, at + Vector3.up * 0.2f, 1, dir,
                 size: size * UnityEngine.Random.Range(0.6f, 1.4f),
                 velocity: dir * speed * UnityEngine.Random.Range(0.6f, 1.2f));
        }
    }

    // Low ground dust clinging near the surface.
    public static void Dust(Vector3 at, float radius, int n)
    {
        // Each of the n sample points lies within radius and is set 0.2 above its own ground
        // height, then emits 2 dust particles, so n = 5 gives 10.
        for (int i = 0; i < n; i++)
        {
            Vector3 p = at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * radius;
            p.y = BossFx.Ground(p) + 0.2f;
            WeaponFx.Emit(WeaponFx.Dust, p, 2, Vector3.up);
        }
    }

    // Scorch mark: a circle decal whose opaque vertices take a darkened tint and
    // the rest a charcoal colour, fading out over its last 1.5 seconds.
    public static void Scar(Vector3 at, float radius, Color c, float seconds = 6f) =>
        Run(ScarRun(at, radius, c, seconds));

    private static IEnumerator ScarRun(Vector3 at, float radius, Color c, float seconds)
    {
        var go   = BossFx.Decal("circle", at, at + Vector3.forward, radius, 0, c);
        var mr   = go.GetComponent<MeshRenderer>();
        var mat  = mr.sharedMaterial;
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        var cols = new List<Color>();
        mesh.GetColors(cols);
        // Vertices with alpha above 0.6 take the tint at 60% brightness and half alpha; all others
        // become near-black charcoal at 0.55 alpha.
        for (int i = 0; i < cols.Count; i++)
            cols[i] = cols[i].a > 0.6f
                ? new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 0.5f)
                : new Color(0.08f, 0.06f, 0.05f, 0.55f);
        mesh.SetColors(cols);

        for (float s = 0; s < seconds && go; s += Time.deltaTime)
        {
            // Alpha is (seconds - s) / 1.5 clamped to 1, so it stays full until the last 1.5 s;
            // with 6 s it is 0.5 at 5.25 s.
            mat.color = new Color(1, 1, 1, Mathf.Clamp01((seconds - s) / 1.5f));
            yield return null;
        }
        UnityEngine.Object.Destroy(mat);
        if (go) UnityEngine.Object.Destroy(go);
    }

    // ---- set pieces -----------------------------------------------------------

    // Spires burst out of the ground at the given points in sequence, each with
    // an optional glowing crystal cap, then hold a moment before sinking back.
    public static void Spires(IList<Vector3> points, float height,
        Color rock, Color tip, float hold = 1.6f, float every = 0.03f) =>
        Run(SpiresRun(points, height, rock, tip, hold, every));

    private static IEnumerator SpiresRun(IList<Vector3> points, float height,
        Color rock, Color tip, float hold, float every)
    {
        // Each spire is stored with its target scale so the sink phase can shrink it from that
        // size.
        var made    = new List<(Transform t, Vector3 full)>();
        // A cached shared material, so it is not destroyed with the spires.
        var rockMat = Solid(rock);
        for (int i = 0; i < points.Count; i++)
        {
            Vector3 at = points[i];
            at.y = BossFx.Ground(at) - 0.3f;     // start buried

            // Variants cycle 0 to 5, so consecutive spires get 5, 6, 7, 5, 6 and 7 sided stones.
            var t = WeaponFx.Piece(Rock(i % 6), rockMat);
            t.position = at;
            // Each spire tilts up to 14 degrees on x and z and faces any heading.
            t.rotation = Quaternion.Euler(UnityEngine.Random.Range(-14f, 14f),
                UnityEngine.Random.value * 360f, UnityEngine.Random.Range(-14f, 14f));
            // The rock mesh is 1 tall, so the y scale is the spire's height, 0.75 to 1.2 times
            // height; the widths vary from 0.8 to 1.2.
            var full = new Vector3(UnityEngine.Random.Range(0.8f, 1.2f),
                height * UnityEngine.Random.Range(0.75f, 1.2f), UnityEngine.Random.Range(0.8f, 1.2f));
            made.Add((t, full));

            // A tip colour with zero alpha turns the cap off.
            if (tip.a > 0)   // glowing crystal cap on the boss's spires
            {
                // Parented to the rock, so the cap grows and sinks with it and is destroyed with
                // it; at 0.82 it sits below the rock's apex at height 1.
                var gem = WeaponFx.Piece(Shard, Glow(tip, 3f), parent: t);
                gem.localPosition = new Vector3(0, 0.82f, 0);
                gem.localScale    = new Vector3(0.45f, 0.35f, 0.45f);
            }

            // Each spire grows on its own coroutine over 0.12 s while this loop moves on to the
            // next point.
            BossFx.Instance.StartCoroutine(Grow(t, full, 0.12f));
            Debris(at, 4, rock, 5f, 0.22f);
            WeaponFx.Emit(WeaponFx.Dust, at + Vector3.up * 0.3f, 4, Vector3.up);
            // Sound plays on every third spire: indices 0, 3, 6 and so on.
            if ((i % 3) == 0)
                Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 0.5f, AudioDistance.Far);

            // An every of zero or less raises all spires in one frame; otherwise the hold begins
            // count × every seconds after the start.
            if (every > 0) yield return new WaitForSeconds(every);
        }

        yield return new WaitForSeconds(hold);

        // Sink phase: each height drops linearly from its full value to zero over 0.5 s, widths
        // unchanged.
        for (float s = 0; s < 0.5f; s += Time.deltaTime)
        {
            foreach ((Transform t, Vector3 full) in made)
                if (t)
                    t.localScale = new Vector3(full.x, full.y * (1 - s / 0.5f), full.z);
            yield return null;
        }
        // Spires destroyed elsewhere are skipped; the rest leave one dust puff each and are
        // removed.
        foreach ((Transform t, Vector3 _) in made)
        {
            if (!t) continue;
            Dust(t.position, 0.3f, 1);
            UnityEngine.Object.Destroy(t.gameObject);
        }
    }

    private static IEnumerator Grow(Transform t, Vector3 to, float seconds)
    {
        for (float s = 0; s < seconds && t; s += Time.deltaTime)
        {
            float a = s / seconds;
            // Only the height eases in; the widths are at full size from the first frame.
            t.localScale = new Vector3(to.x, to.y * (1 - (1 - a) * (1 - a)), to.z);
            yield return null;
        }
        // The loop can stop before a reaches 1, so the exact target scale is set at the end.
        if (t) t.localScale = to;
    }

    // A heavy landing: flash, shockwave, debris, dust and an optional scorch mark.
    public static void Impact(Vector3 at, float radius, Color c, Color rock, bool scar = true)
    {
        // Everything is based at ground height. For radius 2 this gives a flash of size 1.8 raised
        // 0.6, a shockwave of radius 3.2, 14 chips at speed 7 and size 0.3, 10 dust points within
        // 1.6, and a scorch of radius 1.8 lasting 5 s.
        var p = new Vector3(at.x, BossFx.Ground(at), at.z);
        Flash(p + Vector3.up * 0.6f, radius * 0.9f, c, 0.3f);
        Shock(p, radius * 1.6f, c, 0.45f, 0.75f);
        Debris(p, Mathf.RoundToInt(6 + radius * 4), rock, 4f + radius * 1.5f, 0.2f + radius * 0.05f);
        Dust(p, radius * 0.8f, Mathf.RoundToInt(4 + radius * 3));
        if (scar) Scar(p, radius * 0.9f, c, 5f);
    }
}
