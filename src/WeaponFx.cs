/*
 * Builds and caches visual effect pieces: pixel textures drawn from character grids or computed
 * per pixel, materials copied from game materials found by name and recoloured, procedural meshes,
 * and world-space particle systems that only fire in bursts. Each builder stores its result in a
 * static dictionary or field under a key and hands back that object while it still exists. A later
 * call with the same key therefore gets the first result, whatever arguments it passes. Callers
 * fetch a shared burst system by key, then fire particles into it with Emit, which moves and aims
 * the system and thins the count when ClientSettings.Reduced is set. Other helpers make one-off
 * objects: mesh pieces, billboards, lines, an orbiting ring system and a Verlet-simulated Rope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BranoVo;

// =============================================================
// WeaponFx
// -------------------------------------------------------------
// The effects of the mod's weapons. It uses pixel-art textures,
// recoloured copies of the game's materials, meshes built here,
// and shared particle bursts.
// ClientSettings.Reduced keeps ReducedShare of the particles.
// =============================================================
public class WeaponFx : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it holds the most recently awakened component; the instance method Clear is
    /// reached through it.
    /// </summary>
    public static WeaponFx Instance;
    /// <summary>
    /// Fraction of particles Thin keeps in reduced mode, e.g. a request for 3 keeps 1.2 on average.
    /// </summary>
    public const float ReducedShare = 0.4f;
    private void Awake() => Instance = this;

    // --- game particles --------------------------------------
    public static void Game(string particle, Vector3 at, Vector3 dir = default)
    {
        // Throttling applies only in reduced mode; otherwise every request plays.
        if (ClientSettings.Reduced)
        {
            var now = Time.unscaledTime;
            // Drops a repeat of the same particle name within 0.1 s of the last play. For example,
            // plays at 5.00 and 5.06 mean the second is dropped, and a play at 5.12 goes through.
            // If the clock reads earlier than the stored time, the throttle is skipped rather than
            // blocking.
            if (GameLast.TryGetValue(particle, out var last) && now - last < 0.1f && now >= last)
                return;
            // The time is stored only for plays that pass, and before the attempt, so a play that
            // throws still counts for the throttle.
            GameLast[particle] = now;
        }
        // Any exception from the game's particle call is swallowed, so a missing effect never
        // interrupts the caller.
        try { ParticleManager.Play(particle, at, dir); } catch { /* asset not loaded */ }
    }

    /// <summary>
    /// Last unscaled play time per particle name, read and written only by Game in reduced mode.
    /// </summary>
    static readonly Dictionary<string, float> GameLast = new Dictionary<string, float>();

    // --- textures: tiny hand-drawn pixel art, built in memory ---
    static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Turns a grid of characters into a point-filtered texture, cached by name; each character
    /// picks its colour from the palette.
    /// </summary>
    static Texture2D Pixels(string name, string[] rows, Dictionary<char, Color> palette, bool repeat = false)
    {
        // The truthiness check is Unity's object check, so a texture destroyed elsewhere is
        // rebuilt instead of returned.
        if (Textures.TryGetValue(name, out var t) && t) return t;
        // Width comes from the first row, so every row must be at least that long or indexing
        // throws.
        var H = rows.Length; var W = rows[0].Length;
        // The stored texture name gets a fixed prefix, while the cache key stays the bare name.
        t = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "Fortress" + name };
        t.filterMode = FilterMode.Point;
        t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
        var px = new Color[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // A character missing from the palette leaves the default colour, fully
                // transparent black, which is how the '.' cells become clear.
                palette.TryGetValue(rows[y][x], out var c);
                // SetPixels fills from the bottom row up, so grid row y lands at texture row
                // H-1-y; with 16 rows, row 0 goes to index 15.
                px[(H - 1 - y) * W + x] = c; // rows[0] is the top of the picture
            }
        t.SetPixels(px);
        // No mipmaps are built, and the CPU copy is released, so the pixels cannot be read back
        // from script afterwards.
        t.Apply(false, true);
        Textures[name] = t;
        return t;
    }

    /// <summary>
    /// Palette colours for the bubble grid: rim, highlight, faint inner fill and a tinted edge.
    /// </summary>
    static readonly Color Rim     = new Color(0.85f, 0.97f, 1f, 1f);
    static readonly Color Shine   = Color.white;
    static readonly Color Inner   = new Color(0.6f, 0.85f, 1f, 0.18f);
    static readonly Color Tint    = new Color(0.75f, 0.92f, 1f, 0.55f);

    /// <summary>
    /// A getter, so every read goes through the cache lookup; the grid is only converted on the
    /// first read.
    /// </summary>
    public static Texture2D BubbleTex => Pixels("Bubble", new[] {
        "................",
        ".....oooooo.....",
        "...oo::::::oo...",
        "..o::ww::::::o..",
        "..o:www::::::o..",
        ".o::ww::::::::o.",
        ".o::::::::::::o.",
        ".o::::::::::::o.",
        ".o::::::::::::o.",
        ".o:::::::::::to.",
        ".o::::::::::tto.",
        "..o::::::::tto..",
        "..o::::::::to...",
        "...oo::::::oo...",
        ".....oooooo.....",
        "................"},
        new System.Collections.Generic.Dictionary<char, UnityEngine.Color> {
            {'o', Rim}, {':', Inner}, {'w', Shine}, {'t', Tint}});

    // a music note
    public static Texture2D NoteTex => Pixels("Note", new[] {
        "..........",
        ".....##...",
        ".....###..",
        ".....#.##.",
        ".....#..#.",
        ".....#....",
        ".....#....",
        "..####....",
        ".#####....",
        ".####.....",
        "..##......"},
        new System.Collections.Generic.Dictionary<char, UnityEngine.Color> { {'#', Color.white} });

    // a plus sign: the mark of a mend
    public static Texture2D PlusTex => Pixels("Plus", new[] {
        "..####..",
        "..#::#..",
        "###::###",
        "#::::::#",
        "#::::::#",
        "###::###",
        "..#::#..",
        "..####.."},
        new Dictionary<char, Color> {
            { '#', new Color(0.2f, 0.55f, 0.15f) },
            { ':', new Color(0.6f, 1f, 0.45f) } });

    // a diagonal stripe, tiled down the line's length
    public static Texture2D RopeTex => Pixels("Rope", new[] {
            "aabbaabb",
            "abbaabba",
            "bbaabbaa",
            "baabbaab"},
        new Dictionary<char, Color> {
            { 'a', new Color(0.78f, 0.62f, 0.40f) },
            { 'b', new Color(0.55f, 0.40f, 0.24f) } }, repeat: true);

    // a blue swirl with three arms
    public static Texture2D SpiralTex
    {
        // Computes each pixel from polar coordinates instead of a grid, and caches the result
        // under "Spiral" like the grid textures.
        get
        {
            if (Textures.TryGetValue("Spiral", out var t) && t) return t;
            const int N = 48;
            t = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "FortressSpiral" };
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Pixel centres are mapped to -0.5..0.5 around the middle of the texture.
                    float cx = (x + 0.5f) / N - 0.5f, cy = (y + 0.5f) / N - 0.5f;
                    float r = Mathf.Sqrt(cx * cx + cy * cy) * 2f;         // 0 middle, 1 edge
                    float a = Mathf.Atan2(cy, cx);
                    // Multiplying the angle by 3 gives three arms, and adding 10·r twists them as
                    // they go out. For example, at angle 0 and r = 0.5 the wave is sin(5) ≈ -0.96,
                    // which falls in the darkest band.
                    float wave = Mathf.Sin(a * 3f + r * 10f);
                    // Four colour bands are chosen by thresholds on the wave, lighter and more
                    // opaque toward the crest.
                    Color c =
                        wave > 0.75f ? new Color(0.92f, 0.98f, 1f, 0.95f) :
                        wave > 0.2f  ? new Color(0.45f, 0.75f, 1f, 0.75f) :
                        wave > -0.4f ? new Color(0.22f, 0.50f, 0.9f, 0.65f) : new Color(0.10f, 0.30f, 0.7f, 0.60f);
                    if (r > 0.9f) c.a *= 0.5f; // soft rim, no circle edge
                    // The square's corners reach r ≈ 1.41, so everything outside the unit circle
                    // is cleared.
                    if (r > 1f) c = Color.clear;
                    // Rows are written without flipping; row y of the loop is texture row y from
                    // the bottom.
                    px[y * N + x] = c;
                }
            t.SetPixels(px);
            t.Apply(false, true);
            Textures["Spiral"] = t;
            return t;
        }
    }

    // --- game materials --------------------------------------
    /// <summary>
    /// Clone a material the game uses for particles, recolour it,
    /// and swap its texture. We mutate a copy, not theirs.
    /// </summary>
    public static Material Splat(string key, Color c, string from = "DustParticles",
        Texture tex = null)
        => Cached("Splat" + key, () =>
        {
            // Falls back first to the dust material and then to the default sprite shader, so a
            // material is still produced when the game's assets are not loaded.
            var src = GameMat(from) ?? GameMat("DustParticles");
            Material m;
            if (src)
            {
                // The new material is a copy, so recolouring it leaves the game's source material
                // untouched.
                m = new Material(src);
                // Each property is set only if the copied shader has it, since source materials
                // may use different shaders.
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                if (tex && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            else
            {
                m = new Material(Shader.Find("Sprites/Default"));
                // Queue 3050 sits in Unity's transparent range (from 3000), so it draws after
                // opaque geometry.
                m.mainTexture = tex; m.color = c; m.renderQueue = 3050;
            }
            return m;
        });

    /// <summary>
    /// Glowing material: a copy of the game's emissive particle
    /// material, or the URP lit particle shader when it is missing.
    /// </summary>
    public static Material Emissive(string key, Color c, float glow)
        => Cached("Emit" + key, () =>
        {
            // The colour and glow only matter on the first call for a key; later calls return the
            // cached material unchanged.
            var src = GameMat("EmissiveParticle");
            var m = src ? new Material(src)
                : new Material(Shader.Find("Universal Render Pipeline/Particles/Lit"));
            // White base and emission maps make the output colour come purely from _BaseColor and
            // _EmissionColor.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            // The glow factor scales the emission above 1 for a bloom-style look; for example,
            // Bolts' cyan (0.4, 0.95, 1) times 9 gives (3.6, 8.55, 9).
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * glow);
            // The keyword switches the emission path on in the shader; without it, _EmissionColor
            // would have no effect.
            m.EnableKeyword("_EMISSION");
            return m;
        });

    /// <summary>The game's own water material recoloured via
    /// its _BaseColor.</summary>
    public static Material Water(string key, Color c, Texture tex = null)
        => Cached("Water" + key, () =>
        {
            var src = GameMat("WaterParticle");
            // Without the game's water material, the result is a Splat copy of the splash
            // material, cached under both the Splat and the Water key.
            if (!src) return Splat(key, c, "SplashParticle", tex);
            var m = new Material(src);
            m.SetColor("_BaseColor", c);
            m.SetTexture("_BaseMap", tex ? tex : (Texture)Texture2D.whiteTexture);
            // A low cutoff keeps nearly transparent texels, a high smoothness makes it shiny, and
            // a cull value of 0 draws both faces.
            m.SetFloat("_Cutoff", 0.05f);
            m.SetFloat("_Smoothness", 0.85f);
            m.SetFloat("_Cull", 0f);
            return m;
        });

    /// <summary>Pixel art sprite on the default sprite shader.</summary>
    public static Material Sprite(string key, Texture tex, Color c)
        => Cached("Sprite" + key, () =>
            new Material(Shader.Find("Sprites/Default"))
            { mainTexture = tex, color = c, renderQueue = 3060 });

    /// <summary>
    /// A material with the tiled rope stripe, used by every Rope line; the line's Tile texture mode
    /// repeats it along the length.
    /// </summary>
    public static Material RopeMat
        => Cached("Rope", () =>
            new Material(Shader.Find("Sprites/Default")) { mainTexture = RopeTex });

    /// <summary>
    /// Shared cache for every material builder; the factory runs only on a miss or after the cached
    /// material was destroyed.
    /// </summary>
    static Material Cached(string key, Func<Material> make)
    {
        if (Mats.TryGetValue(key, out var m) && m) return m;
        m = make();
        // A null factory result is stored as it is, so the next call tries to build it again.
        if (m) m.name = "Fortress" + key;
        // Cached materials live for the whole session; nothing here removes them.
        Mats[key] = m;
        return m;
    }

    /// <summary>
    /// Searches every loaded Material, assets included, by exact name and takes the first match;
    /// this scan runs only on cache misses.
    /// </summary>
    static Material GameMat(string name)
        => Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m && m.name == name);

    static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

    // --- meshes ----------------------------------------------
    public static Mesh Cube => _cube ? _cube : _cube = PrimitiveMesh(PrimitiveType.Cube);
    /// <summary>
    /// Each mesh property builds its mesh once and rebuilds only if the cached mesh was destroyed.
    /// </summary>
    public static Mesh Quad => _quad ? _quad : _quad = PrimitiveMesh(PrimitiveType.Quad);
    /// <summary>
    /// Six sides give a hexagonal prism.
    /// </summary>
    public static Mesh Cyl => _cyl ? _cyl : _cyl = BuildCyl(6);
    /// <summary>
    /// A thin ring of radius 0.5 with a four-sided tube, used by the Rings burst.
    /// </summary>
    public static Mesh Torus => _torus ? _torus : _torus = BuildTorus(0.5f, 0.028f, 32, 4);
    public static Mesh Ball => _ball ? _ball : _ball = PrimitiveMesh(PrimitiveType.Sphere);
    /// <summary>
    /// _funnel is filled by the Funnel property below, not by these expression properties.
    /// </summary>
    static Mesh _cube, _torus, _cyl, _quad, _funnel, _ball;

    // ---- shared burst systems --------------------------------
    public static ParticleSystem Bolts(string colour) => System("Bolts" + colour, () => new Spec
    {
        Mat = Emissive("Bolt" + colour, SparkColour(colour), 9f),
        Mesh = Cube, Life = new Vector2(0.2f, 0.2f), Speed = Vector2.zero,
        Size = new Vector2(0.06f, 0.1f),
        Shape = ParticleSystemShapeType.Sphere, Radius = 0.01f, Max = 400,
    });

    /// <summary>
    /// A quad carrying a sprite material; the caller turns it with Face to keep it toward the
    /// camera.
    /// </summary>
    public static Transform Billboard(Texture tex, string key, Color c)
        => Piece(Quad, Sprite(key, tex, c));

    /// <summary>Turn a transform to face the player's camera.</summary>
    public static void Face(Transform t)
    {
        var cam = GameInfo.CurCamera;
        // Copies the camera's rotation instead of looking at the camera, so every billboard lies
        // parallel to the screen; nothing happens when either object is missing.
        if (t && cam) t.rotation = cam.transform.rotation;
    }

    private static Mesh PrimitiveMesh(PrimitiveType type)
    {
        // Creating a primitive is the simplest way to obtain Unity's built-in mesh; the temporary
        // object is destroyed and only its shared mesh is kept.
        var go = GameObject.CreatePrimitive(type);
        var m = go.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(go);
        return m;
    }

    /// <summary>
    /// Treats every three consecutive points as one triangle with no shared vertices.
    /// RecalculateNormals therefore gives each face its own flat normal, which suits the faceted
    /// look. The list length must be a multiple of three.
    /// </summary>
    private static Mesh Flat(List<Vector3> tris)
    {
        var m = new Mesh();
        m.SetVertices(tris);
        m.SetTriangles(Enumerable.Range(0, tris.Count).ToArray(), 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// Diameter 1, spanning y = 0 to 1 with the pivot at the base centre; each side adds 12
    /// vertices, so 6 sides give 72.
    /// </summary>
    private static Mesh BuildCyl(int sides)
    {
        var v = new List<Vector3>();
        for (int i = 0; i < sides; i++)
        {
            float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides;
            Vector3 p0 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.5f;
            Vector3 p1 = new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b)) * 0.5f;
            // Per side, two wall triangles, one top-cap triangle to the centre at y = 1, and one
            // bottom-cap triangle to the origin.
            v.AddRange(new[] { p0, p0 + Vector3.up, p1 + Vector3.up,
                               p0, p1 + Vector3.up, p1,
                               Vector3.up, p1 + Vector3.up, p0 + Vector3.up,
                               Vector3.zero, p0, p1 });
        }
        return Flat(v);
    }

    /// <summary>
    /// The ring lies in the XY plane, and the tube's cross-section bulges along Z.
    /// </summary>
    private static Mesh BuildTorus(float R, float r, int segs, int sides)
    {
        Vector3 P(int i, int j)
        {
            float u = i * Mathf.PI * 2f / segs, w = j * Mathf.PI * 2f / sides;
            // Index segs or sides wraps to 0 because sine and cosine are periodic, so the last
            // quad closes the ring without special cases.
            return new Vector3(Mathf.Cos(u), Mathf.Sin(u), 0) * (R + r * Mathf.Cos(w))
                 + Vector3.forward * r * Mathf.Sin(w);
        }
        var v = new List<Vector3>();
        // 32 segments times 4 sides gives 128 quads, or 768 unshared vertices.
        for (int i = 0; i < segs; i++)
            for (int j = 0; j < sides; j++)
                v.AddRange(new[] { P(i, j), P(i + 1, j + 1), P(i, j + 1), P(i, j), P(i + 1, j), P(i + 1, j + 1) });
        return Flat(v);
    }

    /// <summary>
    /// Funnel dish: rings that sink from the flat outer edge
    /// down toward the centre.
    /// </summary>
    public static Mesh Funnel
    {
        get
        {
            // Built once, like the other cached meshes.
            if (_funnel) return _funnel;
            const int rings = 8, sides = 40;
            var v = new List<Vector3>(); var uv = new List<Vector2>();
            // Nine rings of 41 vertices each; the last vertex of each ring repeats the first angle
            // so the quad loop needs no wrap-around index.
            for (int k = 0; k <= rings; k++)
            {
                float t = (float)k / rings;
                float r = Mathf.Lerp(0.08f, 1f, t);
                // A quadratic drop: the outer edge (t = 1) lies at y = 0, and the inner ring (t =
                // 0) at -0.6. For example, k = 4 gives t = 0.5, r ≈ 0.54 and y = -0.15.
                float y = -0.6f * (1f - t) * (1f - t); // sinks toward the centre
                for (int i = 0; i <= sides; i++)
                {
                    float a = i * Mathf.PI * 2f / sides;
                    var p = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                    v.Add(p);
                    // A planar top-down projection maps x and z from -1..1 onto 0..1, so a texture
                    // lays flat over the dish.
                    uv.Add(new Vector2(0.5f + p.x * 0.5f, 0.5f + p.z * 0.5f));
                }
            }
            var tri = new List<int>();
            for (int k = 0; k < rings; k++)
                for (int i = 0; i < sides; i++)
                {
                    // Vertex a and its neighbour on the next ring outward, b, are one row of
                    // sides+1 apart; each cell adds two triangles.
                    int a = k * (sides + 1) + i, b = a + sides + 1;
                    tri.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            _funnel = new Mesh();
            // Unlike Flat, vertices are shared, so the recalculated normals are smooth across the
            // dish.
            _funnel.SetVertices(v); _funnel.SetUVs(0, uv); _funnel.SetTriangles(tri, 0);
            _funnel.RecalculateNormals(); _funnel.RecalculateBounds();
            return _funnel;
        }
    }

    /// <summary>An object holding one mesh and one material, optionally
    /// parented.</summary>
    public static Transform Piece(Mesh mesh, Material mat, Transform parent = null)
    {
        // Every call creates a new object; it is not cached, and it is never destroyed here.
        var go = new GameObject("FortressFx");
        // Parenting without keeping world position puts the piece at the parent's origin with
        // identity local rotation.
        if (parent) go.transform.SetParent(parent, false);
        // Shared mesh and material are assigned, so the piece uses the cached assets rather than
        // per-object copies.
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go.transform;
    }

    /// <summary>Sparks: glowing cubes sprayed in a cone, falling and shrinking.</summary>
    public static ParticleSystem Sparks(string colour) => System("Sparks" + colour, () => new Spec
    {
        Mat = Emissive("Spark" + colour, SparkColour(colour), 7f),
        Mesh = Cube, Life = new Vector2(0.2f, 0.45f), Speed = new Vector2(3f, 8f),
        Size = new Vector2(0.05f, 0.1f), Gravity = 1.2f, Drag = 1.5f,
        SizeOverLife = Curve(0f, 1f, 0.6f, 0.8f, 1f, 0f),
        Shape = ParticleSystemShapeType.Cone, Angle = 50f, Radius = 0.02f,
        Max = 600,
    });

    /// <summary>
    /// Maps a colour name to an RGB value; an unknown name gets a warm white.
    /// </summary>
    public static Color SparkColour(string c) => c switch
    {
        "Cyan"   => new Color(0.4f, 0.95f, 1f),
        "Gold"   => new Color(1f, 0.78f, 0.3f),
        "Green"  => new Color(0.55f, 1f, 0.3f),
        "Blue"   => new Color(0.4f, 0.7f, 1f),
        "Pink"   => new Color(1f, 0.5f, 0.95f),
        "Orange" => new Color(1f, 0.55f, 0.2f),
        "Red"    => new Color(1f, 0.28f, 0.22f),
        "Violet" => new Color(0.65f, 0.45f, 1f),
        _        => new Color(1f, 0.95f, 0.8f),
    };

    /// <summary>Burst rings: torus meshes that grow outward.</summary>
    public static ParticleSystem Rings => System("Rings", () => new Spec
    {
        Mat = Emissive("Ring", new Color(1f, 0.62f, 0.25f), 1.1f),
        Mesh = Torus, FaceSystem = true,
        Life = new Vector2(0.5f, 0.5f), Speed = Vector2.zero, Size = new Vector2(1f, 1f),
        SizeOverLife = Curve(0f, 0.12f, 0.8f, 0.9f, 1f, 1f),
        Max = 40,
    });

    /// <summary>Gas cloud: puffs drifting up, growing, rolling slowly.</summary>
    public static ParticleSystem Gas => System("Gas", () => new Spec
    {
        Mat = Splat("Gas", new Color(0.55f, 0.95f, 0.25f, 1f)),
        Life = new Vector2(1.4f, 2.4f), Speed = new Vector2(0.1f, 0.4f),
        Size = new Vector2(1f, 2f), Gravity = -0.03f,
        Color = Fade(new Color(1f, 1f, 1f, 1f), new Color(0.70f, 0.85f, 0.55f, 0f), 0.55f),
        SizeOverLife = Curve(0f, 0.5f, 0.4f, 1f, 1f, 1.2f),
        Spin = new Vector2(-0.6f, 0.6f), Noise = 0.25f,
        Max = 500,
    });

    /// <summary>A puff of tan dust that grows and settles.</summary>
    public static ParticleSystem Dust => System("Dust", () => new Spec
    {
        Mat = Splat("Dust", new Color(0.62f, 0.58f, 0.50f), "DustParticles"),
        Life = new Vector2(0.5f, 0.9f), Speed = new Vector2(0.5f, 2f),
        Size = new Vector2(0.4f, 0.8f), Gravity = 0.15f, Drag = 2f,
        Color = Fade(Color.white, Color.white, 0.4f),
        SizeOverLife = Curve(0f, 0.6f, 1f, 1.3f),
        Max = 300,
    });

    /// <summary>Foam: soft white blobs that spin and grow.</summary>
    public static ParticleSystem Foam => System("Foam", () => new Spec
    {
        Mat = Splat("Foam", new Color(0.95f, 0.98f, 1f, 1f), "SplashParticle"),
        Life = new Vector2(0.5f, 1f), Speed = new Vector2(0.3f, 1.2f),
        Size = new Vector2(0.35f, 0.7f),
        Color = Fade(new Color(1,1,1,0.55f), new Color(1,1,1,0f), 0.5f),
        SizeOverLife = Curve(0f, 0.7f, 1f, 1.2f),
        Spin = new Vector2(-1f, 1f),
        Max = 700,
    });

    /// <summary>Thin falling drops, no cloud.</summary>
    public static ParticleSystem Drops => System("Drops", () => new Spec
    {
        Mat = Splat("Drop", new Color(0.4f, 0.68f, 1f, 1f), "SplashParticle"),
        Life = new Vector2(0.4f, 0.8f), Speed = new Vector2(2f, 5f),
        Size = new Vector2(0.12f, 0.24f), Gravity = 1.4f,
        Color = Fade(new Color(1,1,1,0.6f), new Color(1,1,1,0f), 0.6f),
        Shape = ParticleSystemShapeType.Cone, Angle = 35f,
        Max = 700,
    });

    /// <summary>Rising bubbles drawn from the pixel-art bubble texture.</summary>
    public static ParticleSystem Bubbles => System("Bubbles", () => new Spec
    {
        Mat = Sprite("Bubble", BubbleTex, Color.white),
        Life = new Vector2(0.6f, 1.2f), Speed = new Vector2(0.3f, 1f),
        Size = new Vector2(0.12f, 0.25f), Gravity = -0.25f,
        Color = Fade(new Color(1,1,1,0.75f), new Color(1,1,1,0f), 0.75f),
        Noise = 0.5f,
        Max = 500,
    });

    /// <summary>Golden music notes that drift and spin.</summary>
    public static ParticleSystem Notes => System("Notes", () => new Spec
    {
        Mat = Sprite("Note", NoteTex, new Color(1f, 0.9f, 0.55f, 1f)),
        Life = new Vector2(0.8f, 1.2f), Speed = new Vector2(3f, 6f),
        Size = new Vector2(0.6f, 0.9f),
        Color = Fade(Color.white, new Color(1f, 0.8f, 0.4f, 0f), 0.7f),
        Spin = new Vector2(-1.5f, 1.5f), Noise = 1f, Drag = 1.2f,
        Shape = ParticleSystemShapeType.Cone, Angle = 28f,
        Max = 200,
    });

    /// <summary>Green plus signs that rise, slow and fade: a mend.</summary>
    public static ParticleSystem Pluses => System("Pluses", () => new Spec
    {
        Mat = Sprite("Plus", PlusTex, Color.white),
        Life = new Vector2(0.7f, 1.1f), Speed = new Vector2(0.5f, 1f),
        Size = new Vector2(0.25f, 0.4f), Gravity = -0.05f, Drag = 0.8f,
        Color = Fade(Color.white, new Color(1f, 1f, 1f, 0f), 0.6f),
        SizeOverLife = Curve(0f, 0.6f, 0.3f, 1f, 1f, 0.8f),
        Max = 200,
    });

    /// <summary>Flame puffs glowing in one flame colour, one system per colour: they swell, rise a
    /// little and burn out.</summary>
    public static ParticleSystem FlameFor(Color flame)
    {
        // The key uses RGB hex only, so flames differing just in alpha share one system, e.g. pure
        // red gives "FlameFF0000".
        string key = "Flame" + ColorUtility.ToHtmlStringRGB(flame);
        return System(key, () => new Spec
        {
            Mat = Emissive(key, flame, 3f),
            Life = new Vector2(0.22f, 0.45f), Speed = new Vector2(4f, 8f),
            Size = new Vector2(0.35f, 0.75f), Gravity = -0.2f,
            Color = Fade(Color.white, new Color(flame.r, flame.g * 0.5f, flame.b * 0.5f, 0f), 0.5f),
            SizeOverLife = Curve(0f, 0.5f, 0.5f, 1.2f, 1f, 0.7f),
            Spin = new Vector2(-2f, 2f),
            Shape = ParticleSystemShapeType.Cone, Angle = 8f,
            Max = 600,
        });
    }

    // ---- a line stretched between two points ------------------
    public static LineRenderer Line(string name, Material mat, float width)
    {
        // The caller owns the returned line and sets its points; it is not cached.
        var go = new GameObject("FortressFx" + name);
        var l = go.AddComponent<LineRenderer>();
        l.sharedMaterial = mat;
        // World-space points let the line be stretched between two world positions without moving
        // the object.
        l.useWorldSpace = true;
        l.textureMode = LineTextureMode.Tile;
        l.alignment = LineAlignment.View;
        l.numCapVertices = 2;
        l.widthMultiplier = width;
        l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        l.receiveShadows = false;
        return l;
    }

    /// <summary>A ring of specks circling a point, flat in the floor.</summary>
    public static ParticleSystem Orbit(Vector3 at, float radius)
    {
        // Unlike System, this creates a new, uncached system on every call; it is not kept across
        // scene loads, and the caller must remove it.
        var go = new GameObject("FortressFxOrbit");
        go.transform.position = at;
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped before configuring, because some main-module settings such as duration cannot be
        // changed while the system plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main;
        m.playOnAwake = false; m.loop = true; m.duration = 1f;
        // Local simulation keeps the ring attached to the object if it moves.
        m.simulationSpace = ParticleSystemSimulationSpace.Local;
        m.maxParticles = 300;
        m.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.6f);
        m.startSpeed = 0f;
        m.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.42f);
        m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // At 45 per second with lifetimes up to 1.6 s, about 72 particles are alive at once, well
        // under the 300 cap.
        var e = ps.emission; e.rateOverTime = new ParticleSystem.MinMaxCurve(45f);
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Circle;
        // A thickness of 0.55 spawns particles across the outer part of the circle rather than
        // only on its edge.
        sh.radius = radius; sh.radiusThickness = 0.55f;
        // Turning the circle shape -90° about X lays it flat in the XZ plane.
        sh.rotation = new Vector3(-90f, 0f, 0f);
        // orbit flat in the floor, drawn inward
        var v = ps.velocityOverLifetime;
        v.enabled = true;
        v.space = ParticleSystemSimulationSpace.Local;
        v.x = v.z = v.y = 0f;
        v.orbitalX = 0f; v.orbitalZ = 0f;
        // Orbital speed about Y spins the specks around the centre, while the negative radial
        // speed pulls them inward.
        v.orbitalY = 2.6f;
        v.radial = new ParticleSystem.MinMaxCurve(-0.9f);
        var col = ps.colorOverLifetime; col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(Fade(
            new Color(1f, 1f, 1f, 0.6f), new Color(1f, 1f, 1f, 0f), 0.6f));
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Splat("Foam", new Color(0.95f, 0.98f, 1f, 1f), "SplashParticle");
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        ps.Play();
        return ps;
    }

    /// <summary>
    /// Shared burst systems by name; filled by System and cleared of particles by Clear.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.ParticleSystem> Systems =
        new System.Collections.Generic.Dictionary<string, UnityEngine.ParticleSystem>();

    /// <summary>The settings of one shared burst system.</summary>
    public class Spec
    {
        public Material Mat;
        public Mesh Mesh;
        /// <summary>
        /// Each Vector2 holds a min/max range from which a particle picks its start value at
        /// random.
        /// </summary>
        public Vector2 Life = new Vector2(0.3f, 0.6f);
        public Vector2 Speed = new Vector2(1f, 3f);
        public Vector2 Size = new Vector2(0.1f, 0.2f);
        public Gradient Color;
        public AnimationCurve SizeOverLife;
        public Vector2 Spin = Vector2.zero;
        public float Gravity;
        public float Drag;
        public float Noise;
        public int Max = 400;
        public ParticleSystemShapeType Shape;
        public float Radius = 0.05f;
        public float Angle = 25f;
        /// <summary>
        /// When true, the particle is not given a random start rotation, and mesh orientation
        /// follows the system's transform instead of the camera.
        /// </summary>
        public bool FaceSystem; // align to the system's own transform
    }

    /// <summary>
    /// Colour runs from a to b while alpha stays full until hold and then falls to 0 at the end.
    /// Only the RGB of a and b enters the gradient, because the alpha comes from the separate keys.
    /// </summary>
    public static Gradient Fade(Color a, Color b, float hold = 0.6f)
    {
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, hold),
                    new GradientAlphaKey(0f, 1f) });
        return g;
    }

    /// <summary>
    /// Reads the arguments as time/value pairs; Curve(0, 1, 0.6, 0.8, 1, 0) gives keys (0, 1),
    /// (0.6, 0.8) and (1, 0), and an odd trailing number is ignored.
    /// </summary>
    public static AnimationCurve Curve(params float[] kv)
    {
        var c = new AnimationCurve();
        for (int i = 0; i + 1 < kv.Length; i += 2)
            c.AddKey(kv[i], kv[i + 1]);
        return c;
    }

    /// <summary>
    /// Returns the cached system for a name, or builds one from the spec, which runs only on a
    /// miss. DontDestroyOnLoad keeps it alive across scene loads.
    /// </summary>
    public static ParticleSystem System(string name, Func<Spec> spec)
    {
        if (Systems.TryGetValue(name, out var existing) && existing) return existing;
        var s = spec();
        var go = new GameObject("FortressFx" + name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main;
        m.playOnAwake = false; m.loop = true; m.duration = 1f;
        // World simulation leaves emitted particles where they were born, so Emit can move the
        // system for the next burst without dragging the earlier ones along.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.maxParticles = s.Max;
        m.startLifetime = new ParticleSystem.MinMaxCurve(s.Life.x, s.Life.y);
        m.startSpeed = new ParticleSystem.MinMaxCurve(s.Speed.x, s.Speed.y);
        m.startSize = new ParticleSystem.MinMaxCurve(s.Size.x, s.Size.y);
        // An aligned system gets zero start rotation so its meshes match the transform that Emit
        // aims.
        if (s.FaceSystem) m.startRotation = 0f;
        // mesh particles tumble on all three axes
        else if (s.Mesh)
        {
            m.startRotation3D = true;
            m.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        }
        else m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        m.gravityModifier = s.Gravity;
        // Shape scaling lets transform scale resize only the spawn shape, not particle size or
        // speed.
        m.scalingMode = ParticleSystemScalingMode.Shape;
        // The system loops and plays with emission off, so it keeps simulating whatever Emit feeds
        // it but spawns nothing on its own.
        var e = ps.emission; e.enabled = false; // bursts only
        var sh = ps.shape;
        sh.enabled = true; sh.shapeType = s.Shape;
        // The angle only affects cone shapes, and the radius sets the spawn area.
        sh.radius = s.Radius; sh.angle = s.Angle;
        if (s.Color != null)
        {
            var c = ps.colorOverLifetime; c.enabled = true;
            c.color = new ParticleSystem.MinMaxGradient(s.Color);
        }
        if (s.SizeOverLife != null)
        {
            var z = ps.sizeOverLifetime; z.enabled = true;
            // The curve multiplies the start size over each particle's normalized lifetime.
            z.size = new ParticleSystem.MinMaxCurve(1f, s.SizeOverLife);
        }
        if (s.Drag > 0f)
        {
            // dust and gas settle instead of ballooning
            var l = ps.limitVelocityOverLifetime; l.enabled = true;
            l.drag = s.Drag; l.multiplyDragByParticleSize = false;
            // Drag grows with velocity, so fast particles slow hardest, and particle size does not
            // change it.
            l.multiplyDragByParticleVelocity = true;
        }
        if (s.Spin != Vector2.zero)
        {
            var r = ps.rotationOverLifetime; r.enabled = true;
            // Spin is a random rate in radians per second about the view axis, chosen per particle
            // within the range.
            r.z = new ParticleSystem.MinMaxCurve(s.Spin.x, s.Spin.y);
        }
        if (s.Noise > 0f)
        {
            var n = ps.noise; n.enabled = true;
            n.strength = s.Noise; n.frequency = 0.6f;
            n.scrollSpeed = 0.4f; n.quality = ParticleSystemNoiseQuality.Low;
        }
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = s.Mat;
        // A mesh in the spec switches to mesh rendering; otherwise particles are camera-facing
        // quads.
        pr.renderMode = s.Mesh ? ParticleSystemRenderMode.Mesh
                                : ParticleSystemRenderMode.Billboard;
        if (s.Mesh) pr.mesh = s.Mesh;
        pr.alignment = s.FaceSystem ? ParticleSystemRenderSpace.Local
                                    : ParticleSystemRenderSpace.View;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;
        ps.Play();
        Systems[name] = ps;
        return ps;
    }

    /// <summary>Fire one burst where something landed. Direction lets
    /// the spray follow the thing that hit.</summary>
    public static void Emit(ParticleSystem ps, Vector3 at, int n,
        Vector3 dir = default, Color? color = default, float size = -1f,
        Vector3? velocity = default, float life = -1f)
    {
        // Unity's object check also covers a system that was destroyed.
        if (!ps) return;
        // Thinning happens before anything moves, so a burst reduced to zero leaves the system
        // untouched.
        n = Thin(n, UnityEngine.Random.value, ClientSettings.Reduced);
        if (n <= 0) return;
        // The shape's forward axis is aimed along dir, so cone sprays and aligned rings follow the
        // hit direction; a near-zero dir leaves the rotation at identity.
        ps.transform.SetPositionAndRotation(at,
            dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir)
                                     : Quaternion.identity);
        // Particles spawn within the shape at the new position, and each override below replaces
        // the spec's random range only when it is given.
        var p = new ParticleSystem.EmitParams { applyShapeToPosition = true };
        if (color.HasValue) p.startColor = color.Value;
        // The -1 defaults mean no override; any size or lifetime of 0 or less keeps the spec's
        // range.
        if (size > 0f) p.startSize = size;
        if (velocity.HasValue) p.velocity = velocity.Value;
        if (life > 0f) p.startLifetime = life;
        ps.Emit(p, n);
    }

    /// <summary>One particle with its size (lifeScale), velocity and lifetime (speed) set.</summary>
    public static void Emit(ParticleSystem ps, Vector3 at, float lifeScale, Vector3 velocity, float speed)
        => Emit(ps, at, 1, default, null, lifeScale, velocity, speed);

    // keeps ReducedShare of the particles; the fraction is rounded up by the roll
    public static int Thin(int n, float roll, bool reduced)
    {
        // Outside reduced mode, and for zero or negative counts, the request passes through
        // unchanged.
        if (!reduced || n <= 0) return n;
        float keep = n * ReducedShare;
        // Keeps the whole part and adds one more when the roll falls below the fractional part, so
        // the average equals the exact share. For example, n = 3 keeps 1, or 2 with probability
        // about 0.2; n = 1 keeps 0, or 1 with probability about 0.4.
        return (int)keep + (roll < keep - (int)keep ? 1 : 0);
    }

    public void Clear()
    {
        // Clears live particles of every cached burst system; Orbit systems are not in the cache
        // and are left alone.
        foreach (var ps in Systems.Values)
            if (ps) ps.Clear();
    }

    // =============================================================
    // Rope: a sagging rope between two points, simulated with
    // Verlet steps and drawn as a line.
    // =============================================================
    public class Rope
    {
        private readonly LineRenderer _line;
        private readonly Vector3[] _p, _old;
        public Rope(int points, float width)
        {
            // Each rope owns its own line object, sharing the cached rope material.
            _line = WeaponFx.Line("Rope", WeaponFx.RopeMat, width);
            _line.positionCount = points;
            // _old holds each point's previous position, and the gap between the two is the
            // implied Verlet velocity.
            _p = new Vector3[points]; _old = new Vector3[points];
        }
        public void Start(Vector3 a, Vector3 b)
        {
            // Lays the points evenly on the straight line from a to b with equal old and new
            // positions, so the rope starts at rest. It needs at least two points, or the divisor
            // is zero.
            for (int i = 0; i < _p.Length; i++)
                _p[i] = _old[i] = Vector3.Lerp(a, b, (float)i / (_p.Length - 1));
        }
        public void Step(Vector3 a, Vector3 b, float slack)
        {
            int N = _p.Length;
            // Capping the step at 0.033 s keeps a long frame from throwing the rope with one huge
            // gravity step.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            for (int i = 1; i < N - 1; i++)
            {
                // Only interior points move freely; the 0.9 factor keeps 90% of the last step's
                // motion, damping swings.
                var v = (_p[i] - _old[i]) * 0.9f;
                _old[i] = _p[i];
                _p[i] += v + Vector3.down * 9.8f * dt * dt;
            }
            // The ends are pinned to the caller's points after integration, so they follow a and b
            // exactly.
            _p[0] = a; _p[N - 1] = b;
            // Rest length per segment is the straight distance stretched by slack. For example, 4
            // apart with slack 0.25 and 11 points gives 5 / 10 = 0.5.
            float seg = (b - a).magnitude * (1f + slack) / (N - 1);
            // Twelve relaxation passes pull segments back toward rest length; more passes make the
            // rope stiffer.
            for (int pass = 0; pass < 12; pass++)
                for (int i = 0; i < N - 1; i++)
                {
                    var d = _p[i+1] - _p[i]; float L = d.magnitude;
                    // Only segments longer than rest are corrected, so the rope can bunch and sag
                    // but not stretch.
                    if (L < 1e-5f || L <= seg) continue;
                    var k = d * ((L - seg) / L);
                    bool f0 = i == 0, f1 = i + 1 == N - 1;
                    // A segment touching a pinned end moves only its free point by the whole
                    // excess; an interior segment splits it evenly; a two-point rope moves neither
                    // end.
                    if (f0 && !f1) _p[i+1] -= k;
                    else if (f1 && !f0) _p[i] += k;
                    else if (!f0) { _p[i] += k * 0.5f; _p[i+1] -= k * 0.5f; }
                }
            // Positions are copied to the line every step, so the drawn rope matches the
            // simulation.
            _line.SetPositions(_p);
        }
        public void Destroy()
        {
            // Removes the line object; the rope's arrays stay but are no longer drawn.
            if (_line) Object.Destroy(_line.gameObject);
        }
    }
}
