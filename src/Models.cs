/*
 * Reads .obj meshes and .mtl colours from Dir, caches them by name, and spawns renderers whose
 * materials are copies of a game material found at run time, each with a 2x2 swatch texture
 * holding its colour. Load and Parse give whole models with one submesh per material; Parts and
 * ReadParts give the same file split by object; AttachAll and MergeParts join several into one
 * submesh per distinct colour and emit pair. Each spawned renderer's colours go into two static
 * tables, BaseColors for the current designed look and Originals for the file's colours, and Tint,
 * SetLevelLook, Recolor and Paint all act through SetMatColor. OwnMaterials on each spawned object
 * removes those entries and destroys unshared materials when the object goes away. The mesh and
 * model caches are never cleared in this class, so they last the whole session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BranoVo;

public static class Models
{
    /// <summary>
    /// Folder the .obj and .mtl files are read from; when null, paths are just the file name, which
    /// resolves against the process's working directory.
    /// </summary>
    public static string Dir;

    /// <summary>
    /// Cached game material that Make clones; Unity's bool test treats a destroyed material as
    /// missing, so Template searches again after one is destroyed, and on every call while none has
    /// been found.
    /// </summary>
    private static Material _template;

    private static Material Template()
    {
        if (_template) return _template;

        // Scans every loaded material, not just those in the scene, so the result depends on what
        // the game has loaded by the first call.
        var mats = Resources.FindObjectsOfTypeAll<Material>();

        // Prefers the game's own shader graph, then any material whose shader name contains Lit
        // and that the current platform supports.
        var fortress = mats.FirstOrDefault(m => m && m.shader && m.shader.name == "Shader Graphs/DefaultShader");
        fortress ??= mats.FirstOrDefault(m => m && m.shader && m.shader.name.Contains("Lit") && m.shader.isSupported);
        _template = fortress;

        if (_template)
        {
            var sh = _template.shader;
            // Logging each shader property with its type shows which names Make's texture and
            // colour matching will hit.
            var props = Enumerable.Range(0, sh.GetPropertyCount()).Select(i => $"{sh.GetPropertyName(i)}:{sh.GetPropertyType(i)}");
            BuildSystem.Log.LogInfo($"Material template '{_template.name}' shader '{sh.name}': {string.Join(", ", props)}");
        }
        else
        {
            BuildSystem.Log.LogWarning("No game material found to copy; models may render magenta.");
        }

        return _template;
    }

    // Two shape factories can ask for the same colour; they must share one material so that
    // repainting or recolouring one shape repaints every piece of the same colour in the game.
    private static readonly Dictionary<(Color color, Color emit), Material> SharedMats = new();
    private static readonly HashSet<Material> SharedSet = new();

    public static Material MakeShared(Color color, Color emit = default)
    {
        // The key is the exact colour and emit pair, so one colour with and without glow gets two
        // materials; a cached material destroyed elsewhere fails the bool test and is rebuilt.
        if (SharedMats.TryGetValue((color, emit), out var m) && m) return m;
        m = Make(color, emit);
        SharedMats[(color, emit)] = m;
        // SharedSet lets OwnMaterials skip these when a piece is destroyed, since other pieces
        // still draw with them.
        SharedSet.Add(m);
        return m;
    }

    /// <summary>The game glows a colour when its emissive component is large enough.</summary>
    public static bool Glows(Color color, Color emit) => emit.maxColorComponent > 0.25f * color.maxColorComponent;

    /// <summary>The shade Make paints: a glowing colour halfway to its emission, any other as it is.</summary>
    static Color Shade(Color color, Color emit) => Glows(color, emit) ? Color.Lerp(color, emit, 0.5f) : color;

    /// <summary>A material that lets the game's white→model tint work: the shader multiplies
    /// the texture by a colour property, and the model's own colour goes on the texture.</summary>
    public static Material Make(Color color, Color emit = default)
    {
        var mat = Template();
        // Each call clones, so every Make result is a new material that its owner or OwnMaterials
        // has to destroy; with no template it uses the URP Lit shader.
        var m = mat ? new Material(mat) : new Material(Shader.Find("Universal Render Pipeline/Lit"));

        // SetMatColor fills this texture with one flat colour; it is put in Swatch before
        // SetMatColor runs so the first call already paints it.
        var swatch = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        Swatch[m] = swatch;

        var sh = m.shader;
        for (int i = 0; i < sh.GetPropertyCount(); i++)
        {
            var name = sh.GetPropertyName(i);
            var low = name.ToLowerInvariant();
            // Only texture properties count; any whose lowercase name is _colors or contains main,
            // base or albedo gets the swatch, so several slots of one shader can all show the
            // colour.
            if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
            if (low == "_colors" || low.Contains("main") || low.Contains("base") || low.Contains("albedo"))
                m.SetTexture(name, swatch);
        }

        // Glows compares the largest channels: colour (1,0,0) with emit (0.3,0,0) glows since 0.3
        // > 0.25, but emit (0.2,0,0) does not.
        if (Glows(color, emit))
        {
            if (m.HasProperty("_Emission")) m.SetFloat("_Emission", 1f);
            m.EnableKeyword("_EMISSION");
            // A glowing colour is drawn halfway to its emission, so red (1,0,0) with blue emit
            // (0,0,1) is painted (0.5,0,0.5).
            color = Color.Lerp(color, emit, 0.5f);
        }
        else if (m.HasProperty("_Emission"))
        {
            // Emission is switched off explicitly because the clone copies whatever value the
            // template had.
            m.SetFloat("_Emission", 0f);
        }

        SetMatColor(m, color);

        return m;
    }

    /// <summary>
    /// One colour per material slot: BaseColors is the look Tint blends towards and SetLevelLook
    /// rewrites, while Originals keeps the file's colours as the start for every level change.
    /// </summary>
    private static readonly Dictionary<Renderer, Color[]> BaseColors = new();
    private static readonly Dictionary<Renderer, Color[]> Originals = new();
    /// <summary>
    /// Swatch maps each Make material to its texture; Painted holds the last colour written so
    /// SetMatColor can skip repeats.
    /// </summary>
    private static readonly Dictionary<Material, Texture2D> Swatch = new();
    private static readonly Dictionary<Material, Color> Painted = new();

    /// <summary>
    /// Returns the stored array itself, so a caller's edits change what Tint uses.
    /// </summary>
    public static Color[] ColorsOf(Renderer r) => BaseColors.TryGetValue(r, out var c) ? c : Array.Empty<Color>();
    /// <summary>Changes a renderer's factory colours.</summary>
    public static void Recolor(Renderer r, int i, Color c)
    {
        // Both tables are updated so the new colour survives later Tint and SetLevelLook calls; an
        // index past an array's end is skipped for that array.
        if (BaseColors.TryGetValue(r, out var b) && i < b.Length) b[i] = c;
        if (Originals.TryGetValue(r, out var orig) && i < orig.Length) orig[i] = c;
        var mats = r.sharedMaterials;
        if (i < mats.Length && mats[i]) SetMatColor(mats[i], c);
    }
    internal static void SetMatColor(Material m, Color c)
    {
        // The cache is per material, so a shared material painted by one piece is not rewritten
        // when the next piece asks for the same colour.
        if (Painted.TryGetValue(m, out var cur) && cur == c) return;
        Painted[m] = c;
        // Apply(false) uploads without mipmaps; the colour goes both on the swatch and on
        // whichever of _BaseColor or _Color the shader has, covering shaders that read either.
        if (Swatch.TryGetValue(m, out var tex) && tex) { tex.SetPixels(new[] { c, c, c, c }); tex.Apply(false); }
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
    }

    /// <summary>Shows a named model as the piece's look, or a brown crate if there's no file.
    /// <paramref name="share"/> uses one material for every shape with that colour; other
    /// shapes own theirs.</summary>
    public static GameObject Attach(string name, Transform parent, Vector3 fallbackSize, Vector3 fallbackOffset = default, bool shadows = true, bool share = false)
        => Spawn(Load(name), name + "Model", parent, fallbackSize, fallbackOffset, shadows, share);

    /// <summary>Whether there is a model for this name at all.</summary>
    public static bool Has(string name)
    {
        // A cached null means a load already failed or found no file, so this stays false for the
        // session even if the file appears later.
        if (Cache.TryGetValue(name, out var m)) return m != null;
        return File.Exists(Path.Combine(Dir ?? "", name + ".obj"));
    }

    /// <summary>The group names a model's file uses, so shape editors can paint by group.</summary>
    public static string[] NamesOf(string name) => Load(name)?.Names ?? Array.Empty<string>();

    /// <summary>Swaps the model shown on an existing object; its materials are its own, so
    /// shapes that share the generic look are not recoloured.</summary>
    public static void Swap(GameObject go, string name)
    {
        // Returns quietly for a missing model or destroyed object; go must already have a
        // MeshFilter and a Renderer.
        var model = Load(name);
        if (model == null || !go) return;

        go.GetComponent<MeshFilter>().sharedMesh = model.Mesh;
        var r = go.GetComponent<Renderer>();
        // Always fresh Make copies, even when the object was spawned with shared materials.
        var mats = model.Colors.Select((c, i) => Make(c, model.Emits[i])).ToArray();
        var own = go.GetComponent<OwnMaterials>();
        // The new materials are added after any earlier ones, so all of them are destroyed with
        // the object.
        if (own) own.Mats.AddRange(mats);
        r.sharedMaterials = mats;
        // Both tables restart from the new file's colours, dropping any level look set before.
        BaseColors[r] = model.Colors.ToArray();
        Originals[r] = model.Colors.ToArray();
    }

    private static readonly Dictionary<string, Model> Merged = new();
    private static readonly Dictionary<string, Mesh> Colliders = new();

    /// <summary>All the named models as one object, with one material per distinct colour.</summary>
    public static GameObject AttachAll(IList<string> names, Transform parent, string name)
    {
        // Names with no file are left out, so a list of only missing names gives an empty mesh
        // rather than the crate.
        if (names.Count == 0) return null;
        // The key keeps list order, e.g. ["a","b"] gives "a+b", so the same names in another order
        // build a second mesh.
        var key = string.Join("+", names);
        if (!Merged.TryGetValue(key, out var model))
        {
            var groups = new List<(Color, Color)>();
            var subs = new List<List<CombineInstance>>();
            foreach (var m in names.Select(Load).Where(m => m != null))
                for (int i = 0; i < m.Mesh.subMeshCount; i++)
                {
                    // Two files that both use (0.6,0.45,0.3) with no glow land in one group and
                    // later share one material slot.
                    int g = groups.IndexOf((m.Colors[i], m.Emits[i]));
                    if (g < 0) { groups.Add((m.Colors[i], m.Emits[i])); subs.Add(new List<CombineInstance>()); g = subs.Count - 1; }
                    subs[g].Add(new CombineInstance { mesh = m.Mesh, subMeshIndex = i, transform = Matrix4x4.identity });
                }

            // Combine per colour first, then join the single-material parts.
            var parts = subs.Select(g =>
            {
                // 32-bit indices because a whole colour group can pass the 65535 vertices that
                // 16-bit indices reach.
                var part = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                part.CombineMeshes(g.ToArray(), mergeSubMeshes: true, useMatrices: true);
                return part;
            }).ToList();

            var mesh = new Mesh { name = key, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // The first pass flattens each colour group into a single-submesh mesh; joining those
            // with mergeSubMeshes false gives exactly one submesh per group, in group order, so
            // submesh i lines up with Colors[i] and the materials Spawn builds.
            mesh.CombineMeshes(parts.Select(part => new CombineInstance { mesh = part, transform = Matrix4x4.identity }).ToArray(), mergeSubMeshes: false, useMatrices: true);
            // The intermediate meshes were only inputs; CombineMeshes has already copied their
            // data, and Destroy runs at the end of the frame.
            foreach (var part in parts) UnityEngine.Object.Destroy(part);
            mesh.RecalculateBounds();
            // Merged models have no file group names, so they are labelled merged0, merged1 and so
            // on.
            Merged[key] = model = new Model { Mesh = mesh, Colors = groups.Select(c => c.Item1).ToArray(), Emits = groups.Select(c => c.Item2).ToArray(), Names = groups.Select((c, i) => $"merged{i}").ToArray() };
        }
        // The fallback size is never used here because model is always set.
        return Spawn(model, name, parent, Vector3.one * 0.2f, default, true, false);
    }

    private static GameObject Spawn(Model model, string name, Transform parent, Vector3 fallbackSize, Vector3 fallbackOffset, bool shadows, bool share)
    {
        GameObject go;
        if (model != null)
        {
            go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            // Material i colours submesh i; with share, equal colours reuse one material across
            // pieces.
            go.AddComponent<MeshRenderer>().sharedMaterials = model.Colors.Select((c, i) => share ? MakeShared(c, model.Emits[i]) : Make(c, model.Emits[i])).ToArray();
        }
        else
        {
            go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The crate keeps the cube's mesh and renderer but not its collider, so it adds no
            // collision.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.localScale = fallbackSize;
            go.GetComponent<Renderer>().sharedMaterial = share ? MakeShared(new Color(0.6f, 0.45f, 0.3f)) : Make(new Color(0.6f, 0.45f, 0.3f));
        }
        // Shared materials are listed too; OwnMaterials filters them out through SharedSet when
        // destroying.
        go.AddComponent<OwnMaterials>().Mats.AddRange(go.GetComponent<Renderer>().sharedMaterials);
        go.transform.SetParent(parent, false);
        // A model's own coordinates already place it, so only the crate is offset and scaled.
        go.transform.localPosition = model != null ? Vector3.zero : fallbackOffset;
        // parent must be non-null; copying its layer makes layer-based culling and raycasts treat
        // the model like the parent.
        go.layer = parent.gameObject.layer;

        var r = go.GetComponent<Renderer>();
        if (!shadows) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
        // Originals gets its own copy so edits to one table leave the other intact.
        var colors = model != null ? model.Colors.Select((c, i) => Shade(c, model.Emits[i])).ToArray() : new[] { new Color(0.6f, 0.45f, 0.3f) };
        BaseColors[r] = colors;
        Originals[r] = colors.ToArray();
        return go;
    }

    /// <summary>The model's mesh with the pieces listed in <paramref name="notSolid"/> removed,
    /// so the collider matches the visible solid parts.</summary>
    public static Mesh ColliderOf(string name, params string[] notSolid)
    {
        // Cached by name plus the excluded group names in order, e.g. "Wall|glass,door".
        var key = name + "|" + string.Join(",", notSolid);
        if (Colliders.TryGetValue(key, out var c)) return c;
        var model = Load(name);
        if (model == null) return null;
        var src = model.Mesh;
        var mesh = new Mesh { name = src.name + "Collider", indexFormat = src.indexFormat };
        // All vertices are kept even if only excluded groups used them; only the triangle lists
        // are filtered.
        mesh.SetVertices(src.vertices);

        var tris = new List<int>();
        for (int i = 0; i < src.subMeshCount; i++)
            if (!notSolid.Contains(model.Names[i]))
                tris.AddRange(src.GetTriangles(i));
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();

        return Colliders[key] = mesh;
    }

    /// <summary>Blends a model's designed colours towards a shade (0 = the shade, 1 = original).</summary>
    public static void Tint(GameObject root, float t)
    {
        // Only renderers this class registered are touched; t=1 restores the bases, t=0 gives dark
        // red (0.5,0.08,0.08), and t=0.5 on white gives (0.75,0.54,0.54).
        foreach (var r in root.GetComponentsInChildren<Renderer>())
        {
            if (!BaseColors.TryGetValue(r, out var bases)) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length && i < bases.Length; i++)
                SetMatColor(mats[i], Color.Lerp(new Color(0.5f, 0.08f, 0.08f), bases[i], t));
        }
    }

    /// <summary>Sets structural pieces' base colours by level after an upgrade: metal above level 1.</summary>
    public static void SetLevelLook(GameObject root, PieceType type, int level)
    {
        // Always rebuilt from Originals, so level changes never compound; no material is repainted
        // here, and the new bases show on the next Tint.
        foreach (var r in root.GetComponentsInChildren<Renderer>())
        {
            if (!Originals.TryGetValue(r, out var orig)) continue;
            BaseColors[r] = orig.Select(c => LevelColor(c, type, level)).ToArray();
        }
    }

    /// <summary>
    /// Level 1 or below and turret types keep their colour; otherwise the colour's grey is pulled
    /// 75% towards the level's metal and scaled by 0.7 plus that grey. For (0.6,0.45,0.3) at level
    /// 2 the grey is about 0.478, red becomes 0.478 + 0.75 × (0.58 − 0.478) ≈ 0.555, then × 1.178 ≈
    /// 0.653.
    /// </summary>
    private static Color LevelColor(Color c, PieceType type, int level)
    {
        if (level <= 1) return c;
        float lum = c.grayscale;
        if (Catalog.IsTurret(type)) return c;
        var metal = level == 2 ? new Color(0.58f, 0.58f, 0.6f) : new Color(0.38f, 0.43f, 0.52f);
        return Color.Lerp(new Color(lum, lum, lum), metal, 0.75f) * (0.7f + lum);
    }

    /// <summary>Paints every material of a model, so shared materials carry the colour to other shapes.</summary>
    public static void Paint(GameObject root, Color c)
    {
        // Writes straight to the materials without touching BaseColors, so a later Tint replaces
        // the paint with the bases.
        foreach (var r in root.GetComponentsInChildren<Renderer>())
            foreach (var m in r.sharedMaterials)
                SetMatColor(m, c);
    }

    /// <summary>One group of a per-group model: its mesh, name and colours.</summary>
    public sealed class Part
    {
        /// <summary>
        /// Names holds each submesh's material name; Colors and Emits are indexed the same way.
        /// </summary>
        public string Name;
        public Mesh Mesh;
        public Color[] Colors;
        public Color[] Emits;
        public string[] Names;
    }

    /// <summary>A model's mesh split per group, parsed from the .obj (whose object names carry
    /// the group after the first ".").</summary>
    private static readonly Dictionary<string, Dictionary<string, Part>> PartCache = new();
    /// <summary>
    /// Keyed only by the caller's key, so a later call with that key returns the first result
    /// whatever parts it passes.
    /// </summary>
    private static readonly Dictionary<string, Part> MergedParts = new();

    /// <summary>
    /// Caches per name, null included when reading throws, so a bad or missing file is logged once
    /// and then always gives null. A missing .mtl is no failure: every submesh is then grey with no
    /// glow.
    /// </summary>
    public static Dictionary<string, Part> Parts(string name)
    {
        if (PartCache.TryGetValue(name, out var d)) return d;
        Dictionary<string, Part> parts = null;
        var path = Path.Combine(Dir ?? "", name + ".obj");
        try
        {
            var (kd, ke) = ParseMtl(Path.ChangeExtension(path, ".mtl"));
            parts = new Dictionary<string, Part>();
            foreach (var (n, verts, subs, matNames) in ReadParts(path))
            {
                var mesh = new Mesh { name = name + "." + n };
                // Every triangle gets three fresh vertices, so the vertex count equals the largest
                // index plus one.
                if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts);
                mesh.subMeshCount = subs.Count;
                for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
                // Normals computed from unshared vertices make every face flat-shaded.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // Objects with the same name after the dot overwrite each other, and the last one
                // read wins.
                parts[n] = new Part
                {
                    Name = n,
                    Mesh = mesh,
                    Names = matNames.ToArray(),
                    Colors = matNames.Select(nm => kd.TryGetValue(nm, out var c) ? c : Color.gray).ToArray(),
                    Emits = matNames.Select(nm => ke.TryGetValue(nm, out var c) ? c : Color.black).ToArray(),
                };
            }
        }
        catch (Exception e) { BuildSystem.Log.LogWarning($"Failed to load parts {path}: {e.Message}"); parts = null; }
        return PartCache[name] = parts;
    }

    /// <summary>Splits an .obj into its objects (groups) by material use.</summary>
    internal static List<(string Name, List<Vector3> Verts, List<List<int>> Subs, List<string> Mats)> ReadParts(string path)
    {
        // Invariant culture so decimal points parse the same under any system locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Positions are kept across objects because face indices count over the whole file.
        var src = new List<Vector3>();
        var parts = new List<(string, List<Vector3>, List<List<int>>, List<string>)>();
        string current = "default";
        int currentSub = -1;
        foreach (var ln in File.ReadLines(path))
        {
            // Splitting with null separators splits on any whitespace and drops empty tokens.
            var t = ln.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            if (t[0] == "o")
            {
                var name = t.Length > 1 ? t[1] : "";
                // Only the text after the first dot names the part: "Wall.Door" gives "Door",
                // "a.b.c" gives "b.c", and a name with no dot stays whole since IndexOf returns
                // −1.
                parts.Add((name.Substring(name.IndexOf('.') + 1), new(), new(), new()));
                // Resetting the submesh makes the next face look up or add the current material in
                // the new part, while the material itself carries over until the next usemtl.
                currentSub = -1;
            }
            else if (t[0] == "v")
                src.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv)));
            else if (t[0] == "usemtl") { current = t[1]; currentSub = -1; }
            else if (t[0] == "f" && parts.Count > 0)
            {
                // Faces before the first o line have no part and are skipped. The tuple copy still
                // holds the stored part's lists, so adding to them changes that part.
                var part = parts[parts.Count - 1];
                if (currentSub < 0)
                {
                    // A material used again within one part goes back to its submesh, keeping one
                    // submesh per material per part.
                    currentSub = part.Item4.IndexOf(current);
                    if (currentSub < 0) { part.Item4.Add(current); part.Item3.Add(new List<int>()); currentSub = part.Item3.Count - 1; }
                }
                // Only the position index before any slash is read; indices are 1-based, and
                // negatives count back from the vertices read so far, so −1 is the last one.
                var idx = t.Skip(1).Select(s => int.Parse(s.Split('/')[0], inv)).Select(i => i > 0 ? i - 1 : src.Count + i).ToArray();
                // Faces are fanned from their first corner: quad 1 2 3 4 gives (1,3,2) and
                // (1,4,3). Each pair is swapped because negating X mirrors the mesh and would
                // otherwise turn faces inside out.
                for (int i = 1; i + 1 < idx.Length; i++)
                {
                    int v = part.Item2.Count;
                    part.Item2.Add(src[idx[0]]); part.Item2.Add(src[idx[i + 1]]); part.Item2.Add(src[idx[i]]);
                    part.Item3[currentSub].Add(v); part.Item3[currentSub].Add(v + 1); part.Item3[currentSub].Add(v + 2);
                }
            }
        }
        return parts;
    }

    /// <summary>One part per material across the given source parts: vertices are kept as they
    /// are, so merged pieces keep their positions.</summary>
    public static Part MergeParts(string key, IList<Part> parts)
    {
        // The caller has to make key unique to the set of parts, since only the key is checked.
        if (MergedParts.TryGetValue(key, out var existing)) return existing;
        var groups = new List<(Color, Color, string)>();
        var subs = new List<List<CombineInstance>>();
        foreach (var p in parts)
            for (int i = 0; i < p.Mesh.subMeshCount; i++)
            {
                // Groups match on exact colour and emit; the material name of the first part in a
                // group is kept for it.
                int g = groups.FindIndex(c => c.Item1 == p.Colors[i] && c.Item2 == p.Emits[i]);
                if (g < 0) { groups.Add((p.Colors[i], p.Emits[i], p.Names[i])); subs.Add(new()); g = subs.Count - 1; }
                subs[g].Add(new CombineInstance { mesh = p.Mesh, subMeshIndex = i, transform = Matrix4x4.identity });
            }
        var combined = subs.Select(gr =>
        {
            var part = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            part.CombineMeshes(gr.ToArray(), true, true);
            return part;
        }).ToList();
        var mesh = new Mesh { name = key, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // The same two-pass combine as AttachAll, leaving submesh i for group i.
        mesh.CombineMeshes(combined.Select(s => new CombineInstance { mesh = s, transform = Matrix4x4.identity }).ToArray(), false, true);
        foreach (var cm in combined) UnityEngine.Object.Destroy(cm);
        // Normals come over from the source parts through CombineMeshes, so only bounds are
        // recomputed.
        mesh.RecalculateBounds();
        return MergedParts[key] = new Part
        {
            Name = key,
            Mesh = mesh,
            Colors = groups.Select(c => c.Item1).ToArray(),
            Emits = groups.Select(c => c.Item2).ToArray(),
            Names = groups.Select(c => c.Item3).ToArray(),
        };
    }

    /// <summary>A renderer for one part, with materials from <paramref name="mat"/>.</summary>
    public static GameObject AttachPart(Part part, string name, Transform parent, Func<Color, Color, Material> mat, bool shadows = true)
    {
        // mat decides ownership: OwnMaterials is added empty, so it destroys none of these
        // materials and only clears the colour tables when the object goes.
        var go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = part.Colors.Select((c, i) => mat(c, part.Emits[i])).ToArray();
        go.AddComponent<OwnMaterials>();
        go.transform.SetParent(parent, false);
        go.layer = parent.gameObject.layer;
        if (!shadows) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
        // Glowing colours are stored already blended halfway to their emit, as Make paints them,
        // so Tint at t=1 restores that shade.
        var baseColors = part.Colors.Select((c, i) => Shade(c, part.Emits[i])).ToArray();
        BaseColors[r] = baseColors;
        Originals[r] = baseColors.ToArray();
        return go;
    }

    /// <summary>
    /// A whole file as one mesh, with Colors, Emits and Names indexed by submesh.
    /// </summary>
    private sealed class Model { public Mesh Mesh; public Color[] Colors; public Color[] Emits; public string[] Names; }
    /// <summary>
    /// Holds null for missing or broken files so each is tried and logged only once.
    /// </summary>
    private static readonly Dictionary<string, Model> Cache = new();

    /// <summary>Destroys the materials a piece cloned, so respawned pieces don't pile up.</summary>
    internal sealed class OwnMaterials : MonoBehaviour
    {
        public readonly List<Material> Mats = new();
        private void OnDestroy()
        {
            // Dropping this renderer's entries keeps the static tables from holding destroyed
            // renderers.
            var r = GetComponent<Renderer>();
            if (r) { BaseColors.Remove(r); Originals.Remove(r); }
            foreach (var m in Mats)
                if (m && !SharedSet.Contains(m))
                {
                    // Shared materials are skipped since other pieces still draw with them; for
                    // the rest, the swatch and the Painted entry go with the material.
                    if (Swatch.TryGetValue(m, out var tex)) { if (tex) UnityEngine.Object.Destroy(tex); Swatch.Remove(m); }
                    Painted.Remove(m);
                    UnityEngine.Object.Destroy(m);
                }
        }
    }

    private static Model Load(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        Model model = null;
        var path = Path.Combine(Dir ?? "", name + ".obj");
        // A missing file or a parse error logs a warning and caches null, which Spawn turns into
        // the crate.
        if (File.Exists(path))
        {
            try { model = Parse(path); }
            catch (Exception e) { BuildSystem.Log.LogWarning($"Failed to load {path}: {e.Message}"); }
        }
        else BuildSystem.Log.LogWarning($"Model not found: {path}");
        Cache[name] = model;
        return model;
    }

    private static Model Parse(string path)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var src = new List<Vector3>();      // X negated: Blender's +X is Unity's -X
        var verts = new List<Vector3>();
        // One triangle list per distinct material, in order of first use.
        var groups = new List<List<int>>();
        var matNames = new List<string>();
        int current = -1;

        foreach (var line in File.ReadLines(path))
        {
            var tok = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length == 0) continue;
            if (tok[0] == "v")
                src.Add(new Vector3(-float.Parse(tok[1], inv), float.Parse(tok[2], inv), float.Parse(tok[3], inv)));
            else if (tok[0] == "usemtl")
            {
                // A repeated usemtl goes back to its existing submesh instead of adding another.
                current = matNames.IndexOf(tok[1]);
                if (current < 0) { matNames.Add(tok[1]); groups.Add(new List<int>()); current = groups.Count - 1; }
            }
            else if (tok[0] == "f")
            {
                // Fan every face (quads and the odd n-gon).
                if (current < 0) { matNames.Add("default"); groups.Add(new List<int>()); current = 0; }
                // Faces before any usemtl go into a group named default at index 0, which is the
                // first group because usemtl always sets current; the fan and swapped winding
                // match ReadParts.
                var idx = tok.Skip(1).Select(s => int.Parse(s.Split('/')[0], inv)).Select(i => i > 0 ? i - 1 : src.Count + i).ToArray();
                for (int i = 1; i + 1 < idx.Length; i++)
                {
                    int v = verts.Count;
                    verts.Add(src[idx[0]]); verts.Add(src[idx[i + 1]]); verts.Add(src[idx[i]]);
                    groups[current].Add(v); groups[current].Add(v + 1); groups[current].Add(v + 2);
                }
            }
        }

        var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
        if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.subMeshCount = groups.Count;
        for (int i = 0; i < groups.Count; i++) mesh.SetTriangles(groups[i], i);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        // A material with no Kd is grey and one with no Ke is black, which Glows rejects for any
        // non-negative colour.
        var (kd, ke) = ParseMtl(Path.ChangeExtension(path, ".mtl"));
        return new Model
        {
            Mesh = mesh,
            Colors = matNames.Select(n => kd.TryGetValue(n, out var c) ? c : Color.gray).ToArray(),
            Emits = matNames.Select(n => ke.TryGetValue(n, out var c) ? c : Color.black).ToArray(),
            Names = matNames.ToArray(),
        };
    }

    /// <summary>
    /// Returns empty tables when the .mtl is missing. Lines before the first newmtl are ignored,
    /// only the first three values of Kd or Ke are read, and a material defined twice keeps its
    /// last values.
    /// </summary>
    private static (Dictionary<string, Color> Kd, Dictionary<string, Color> Ke) ParseMtl(string path)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var kd = new Dictionary<string, Color>();
        var ke = new Dictionary<string, Color>();
        if (!File.Exists(path)) return (kd, ke);

        string current = null;
        foreach (var line in File.ReadLines(path))
        {
            var tok = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length == 0) continue;
            if (tok[0] == "newmtl") current = tok[1];
            else if (current != null && (tok[0] == "Kd" || tok[0] == "Ke") && tok.Length >= 4)
            {
                var c = new Color(float.Parse(tok[1], inv), float.Parse(tok[2], inv), float.Parse(tok[3], inv));
                (tok[0] == "Kd" ? kd : ke)[current] = c;
            }
        }
        return (kd, ke);
    }
}
