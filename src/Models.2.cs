/*
 * Loads a named model once from a Wavefront text pair, turns each usemtl group into a submesh, and
 * takes each submesh's colour and emission from the matching material file. The parsed result is
 * cached, and a failed load is cached as null. Attach builds an object with one material per
 * submesh, each coloured through a private swatch texture, and records per-renderer colour arrays
 * that Tint, SetLevelLook and Recolor later read or rewrite. SetMatColor is the one place colours
 * reach materials, and it skips unchanged colours by remembering the last colour per material.
 * When an attached object is destroyed, its OwnMaterials component clears that renderer's records
 * and frees the materials and swatches it owns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    // Loads props shipped as .obj + .mtl pairs from Dir, with at-runtime materials copied from the
    // game so they light and shade like the built-in meshes. Each model tags its triangles via usemtl
    // with the .mtl colour, so per-part colours can be read back and recoloured.
    public static class Models
    {
        /// <summary>
        /// Folder searched for the model file. When it is null, Load combines with an empty folder,
        /// so the bare file name is resolved against the process working directory.
        /// </summary>
        public static string Dir;

        /// <summary>
        /// Colors, Emits and Names are parallel arrays indexed by submesh, so entry i of each
        /// describes submesh i of Mesh.
        /// </summary>
        private class Model
        {
            public Mesh Mesh;
            public Color[] Colors;
            public Color[] Emits;   // per-part emission colour per the .mtl (black when none)
            public string[] Names;  // per-part material name
        }

        /// <summary>
        /// Keyed by model name. A null value records a missing or unparsable file, so Load neither
        /// retries nor logs it again.
        /// </summary>
        private static readonly Dictionary<string, Model> Cache = new Dictionary<string, Model>();

        // Current per-part colours and original colours; client-side render state.
        private static readonly Dictionary<Renderer, Color[]> BaseColors = new Dictionary<Renderer, Color[]>();
        /// <summary>
        /// SetLevelLook always rebuilds BaseColors from these unchanged originals, so level changes
        /// never compound. Recolor writes both arrays so a new colour survives a later level
        /// change.
        /// </summary>
        private static readonly Dictionary<Renderer, Color[]> Originals = new Dictionary<Renderer, Color[]>();

        /// <summary>
        /// If no material was found, or the cached one has since been destroyed, Unity's bool check
        /// fails and the search runs again on the next call.
        /// </summary>
        private static Material _template;

        // Any game material to copy the lighting/shader setup from: the game's default shader graph
        // first, else any supported lit material already loaded.
        private static Material Template()
        {
            if (_template) { return _template; }
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            // The named shader graph wins over any other. The fallback also requires isSupported,
            // so a Lit shader the current platform cannot run is not copied.
            _template = all.FirstOrDefault(m => m && m.shader && m.shader.name == "Shader Graphs/DefaultShader")
                ?? all.FirstOrDefault(m => m && m.shader && m.shader.name.Contains("Lit") && m.shader.isSupported);
            if (_template)
            {
                Shader sh = _template.shader;
                // Lists every property as name:type. The log then shows whether any texture slot
                // matches the names Make looks for.
                IEnumerable<string> props = Enumerable.Range(0, sh.GetPropertyCount()).Select(i => sh.GetPropertyName(i) + ":" + sh.GetPropertyType(i));
                BuildSystem.Log.LogInfo("Material template '" + _template.name + "' shader '" + sh.name + "': " + string.Join(", ", props));
            }
            else
            {
                BuildSystem.Log.LogWarning("No game material found to copy; models may render magenta.");
            }
            return _template;
        }

        // A pooled shared material: parts with the same colour and emission share one material.
        public static Material MakeShared(Color color, Color emit = default(Color))
        {
            // The key is the exact pair of colours, so colours that differ only by rounding get
            // separate materials. A pooled material that was destroyed fails the bool check and is
            // replaced in the pool.
            Material m; SharedMats.TryGetValue((color, emit), out m);
            if (m) return m;
            m = Make(color, emit);
            SharedMats[(color, emit)] = m;
            return m;
        }

        // A material that takes its albedo (and any emission) from a private small swatch texture, so a
        // colour change can later be applied by rewriting that texture.
        public static Material Make(Color color, Color emit = default(Color))
        {
            Material template = Template();
            // Copying the template keeps its shader, keywords and settings. The URP Lit shader is
            // used only when Template found nothing.
            Material m = template ? new Material(template) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // All four pixels always hold the same value, and the texture is point-filtered and
            // clamped with no mipmaps, so every UV samples one flat colour.
            var swatch = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            swatch.filterMode = FilterMode.Point;
            swatch.wrapMode = TextureWrapMode.Clamp;
            // Registering the swatch is what lets SetMatColor repaint this material by rewriting
            // pixels.
            Swatch[m] = swatch;
            Shader sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string name = sh.GetPropertyName(i);
                string lower = name.ToLowerInvariant();
                // Only texture slots whose lowercased name is _colors, or contains main, base or
                // albedo, get the swatch. For example, _BaseMap matches through base, while
                // _BumpMap does not.
                if (sh.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture && (lower == "_colors" || lower.Contains("main") || lower.Contains("base") || lower.Contains("albedo")))
                {
                    m.SetTexture(name, swatch);
                }
            }
            // Emission is switched on only when some channel of emit is above zero, so the default
            // black leaves it off.
            if (emit.maxColorComponent > 0f)
            {
                if (m.HasProperty("_Emission")) { m.SetFloat("_Emission", 1f); }
                m.EnableKeyword("_EMISSION");
                // The drawn colour becomes the midpoint of colour and emission. For example, red
                // (1,0,0) with blue emission (0,0,1) draws (0.5,0,0.5). Attach stores the same
                // blend, so stored and drawn colours agree.
                color = Color.Lerp(color, emit, 0.5f);
            }
            SetMatColor(m, color);
            return m;
        }

        /// <summary>
        /// Returns the live stored array, not a copy, so a caller's writes change what Tint later
        /// applies. Unknown renderers get a new empty array.
        /// </summary>
        public static Color[] ColorsOf(Renderer r) => BaseColors.TryGetValue(r, out Color[] c) ? c : new Color[0];

        // Recolour one material of a model, keeping the stored colours in step.
        public static void Recolor(Renderer r, int i, Color c)
        {
            // Each store and the material are bounds-checked separately, so an out-of-range index
            // silently changes nothing there.
            if (BaseColors.TryGetValue(r, out Color[] b) && i < b.Length) { b[i] = c; }
            if (Originals.TryGetValue(r, out Color[] o) && i < o.Length) { o[i] = c; }
            Material[] mats = r.sharedMaterials;
            if (i < mats.Length && mats[i]) { SetMatColor(mats[i], c); }
    	}

        // Setting the same colour again is a no-op.
        internal static void SetMatColor(Material m, Color c)
        {
            // Checked first so that repeating an unchanged colour skips the pixel rewrite and the
            // texture upload.
            if (Painted.TryGetValue(m, out Color last) && last == c) { return; }
            Painted[m] = c;
            if (Swatch.TryGetValue(m, out Texture2D swatch) && swatch)
            {
                // The pixel is moved 15% toward its own grey, scaled by 0.9 and converted to
                // linear space. For example, red (1,0,0) has grey 0.299 and becomes about
                // (0.805,0.040,0.040) before conversion, with alpha also scaled to 0.9.
                Color px = (Color.Lerp(c, new Color(c.grayscale, c.grayscale, c.grayscale), 0.15f) * 0.9f).linear;
                swatch.SetPixels(new[] { px, px, px, px });
                swatch.Apply(false);
            }
            // The raw colour also goes to either common colour property the shader exposes,
            // alongside the swatch.
            if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); }
            if (m.HasProperty("_Color")) { m.SetColor("_Color", c); }
    	}

        // Shared materials by colour and emission, each material's swatch texture, and its last colour.
        private static readonly Dictionary<(Color color, Color emit), Material> SharedMats = new Dictionary<(Color color, Color emit), Material>();
        /// <summary>
        /// Entries in Swatch and Painted are removed only in OwnMaterials.OnDestroy, when the
        /// object owning the material goes.
        /// </summary>
        private static readonly Dictionary<Material, Texture2D> Swatch = new Dictionary<Material, Texture2D>();
        private static readonly Dictionary<Material, Color> Painted = new Dictionary<Material, Color>();

        /// <summary>
        /// Added by Attach. Mats lists the materials this object owns and stays empty for pooled
        /// materials, so destroying one user does not destroy materials others still draw.
        /// </summary>
        internal class OwnMaterials : MonoBehaviour
        {
            public readonly List<Material> Mats = new List<Material>();

            private void OnDestroy()
            {
                var r = GetComponent<Renderer>();
                // Removes this renderer's colour records, which the static dictionaries would
                // otherwise keep.
                if (r) { BaseColors.Remove(r); Originals.Remove(r); }
                foreach (Material m in Mats)
                {
                    if (!m) { continue; }
                    // The swatch texture is destroyed separately because destroying a material
                    // does not free textures created at runtime.
                    if (Swatch.TryGetValue(m, out Texture2D t)) { if (t) { Destroy(t); } Swatch.Remove(m); }
                    Painted.Remove(m);
                    Destroy(m);
                }
            }
        }

        // The object gets its own materials built from the game's shader, so painting or destroying
        // it changes nothing else. A cube stands in when the model is missing. With share set,
        // renderers draw the pooled shared materials instead.
        public static GameObject Attach(string name, Transform parent, Vector3 fallbackSize, Vector3 fallbackOffset = default, bool shadows = true, bool share = false)
        {
            // A missing or broken file comes back as null, and null selects the cube branch.
            Model model = Load(name);
            GameObject go;
            if (model != null)
            {
                go = new GameObject(name + "Model");
                go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
                // One material per submesh in submesh order, so material i draws the parts named
                // Names[i], with Colors[i] and Emits[i].
                go.AddComponent<MeshRenderer>().sharedMaterials = model.Colors.Select((c, i) => share ? MakeShared(c, model.Emits[i]) : Make(c, model.Emits[i])).ToArray();
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.transform.localScale = fallbackSize;
                go.GetComponent<Renderer>().sharedMaterial = share ? MakeShared(new Color(0.6f, 0.45f, 0.3f)) : Make(new Color(0.6f, 0.45f, 0.3f));
            }
            var own = go.AddComponent<OwnMaterials>();
            // With share set, Mats stays empty, so OnDestroy only clears the colour records.
            if (!share) { own.Mats.AddRange(go.GetComponent<Renderer>().sharedMaterials); }
            go.transform.SetParent(parent, false);
            // A loaded mesh sits at the parent's origin. The cube is moved by fallbackOffset and
            // was scaled by fallbackSize.
            go.transform.localPosition = model != null ? Vector3.zero : fallbackOffset;
            // The model takes the parent's layer, so layer-based culling and raycasts treat both
            // alike.
            go.layer = parent.gameObject.layer;
            var gr = go.GetComponent<Renderer>();
            if (!shadows) { gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; gr.receiveShadows = false; }
            // The stored colours repeat Make's emission blend, so Tint at t = 1 restores exactly
            // what Make first drew. The cube stores the same brown it was drawn with.
            Color[] b = model != null ? model.Colors.Select((c, i) => model.Emits[i].maxColorComponent > 0f ? Color.Lerp(c, model.Emits[i], 0.5f) : c).ToArray() : new[] { new Color(0.6f, 0.45f, 0.3f) };
            BaseColors[gr] = b;
            // Originals gets a copy, so when SetLevelLook rewrites BaseColors the originals stay
            // intact.
            Originals[gr] = b.ToArray();
            return go;
        }

        // Collision meshes per model and left-out part list.
        private static readonly Dictionary<string, Mesh> Colliders = new Dictionary<string, Mesh>();

        // A collision mesh of the given model with the named parts left out, so gaps show through.
        public static Mesh ColliderOf(string name, params string[] notSolid)
        {
            // The key keeps the parts in the order given. For example, ("wall", "door") keys as
            // wall|door, and the same parts in another order build a second mesh.
            string key = name + "|" + string.Join(",", notSolid);
            if (Colliders.TryGetValue(key, out Mesh cached)) { return cached; }
            Model model = Load(name);
            // Nothing is cached here, but a retry costs little because Load returns its cached
            // null.
            if (model == null) { return null; }
            Mesh src = model.Mesh;
            // Copies the source's index format, so the indices of a model with many vertices still
            // fit.
            var mesh = new Mesh { name = src.name + "Collider", indexFormat = src.indexFormat };
            // All vertices are copied, even ones used only by left-out parts; only triangles are
            // filtered.
            mesh.SetVertices(src.vertices);
            // The kept submeshes are merged into the single submesh 0.
            mesh.SetTriangles(Enumerable.Range(0, src.subMeshCount)
                .Where(i => !notSolid.Contains(model.Names[i]))
                .SelectMany(i => src.GetTriangles(i)).ToArray(), 0);
            mesh.RecalculateBounds();
            return Colliders[key] = mesh;
        }

        // Blend a renderer's materials from red (t = 0) to their stored colours (t = 1).
        public static void Tint(GameObject root, float t)
        {
            // Renderers Attach never registered are skipped. The loop stops at the shorter of the
            // materials and the stored colours.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (!BaseColors.TryGetValue(r, out Color[] baseColors)) { continue; }
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length && i < baseColors.Length; i++)
                {
                    // For example, a stored white (1,1,1) at t = 0.5 becomes (0.75,0.54,0.54).
                    SetMatColor(mats[i], Color.Lerp(new Color(0.5f, 0.08f, 0.08f), baseColors[i], t));
                }
            }
        }

        // Level looks: from level 2, turrets warm toward gold while other pieces turn toward steel,
        // cooler at level 3. Only the stored colours change.
        public static void SetLevelLook(GameObject root, PieceType type, int level)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (Originals.TryGetValue(r, out Color[] o))
                {
                    // Rebuilt from Originals every time, so going to level 3 and back to 1
                    // restores the original colours. Materials keep their current colour until
                    // Tint or Recolor repaints them.
                    BaseColors[r] = o.Select(c => LevelColor(c, type, level)).ToArray();
                }
            }
        }

        private static Color LevelColor(Color c, PieceType type, int level)
        {
            // Level 1 and below return the colour unchanged.
            if (level <= 1) { return c; }
            float l = c.grayscale;
            // Turrets keep their hue, moving 8% toward gold at level 2 and 16% at any higher
            // level.
            if (Catalog.IsTurret(type)) { return Color.Lerp(c, new Color(1f, 0.85f, 0.45f), level == 2 ? 0.08f : 0.16f); }
            Color steel = level == 2 ? new Color(0.58f, 0.58f, 0.6f) : new Color(0.38f, 0.43f, 0.52f);
            // Other pieces lose their hue: a grey of equal brightness moves 75% toward steel and
            // is then scaled by 0.7 plus that brightness. For example, white at level 2 gives
            // about (1.16,1.16,1.19), above 1.
            return Color.Lerp(new Color(l, l, l), steel, 0.75f) * (0.7f + l);
        }

        /// <summary>
        /// Gives every material of every child renderer one flat colour and leaves the stored
        /// colours alone, so a later Tint brings them back.
        /// </summary>
        public static void Paint(GameObject root, Color c)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                foreach (Material m in r.sharedMaterials) { SetMatColor(m, c); }
            }
        }

        private static Model Load(string name)
        {
            if (Cache.TryGetValue(name, out Model m)) { return m; }
            Model model = null;
            string path = Path.Combine(Dir ?? "", name + ".obj");
            if (File.Exists(path))
            {
                // Parse errors, such as a malformed number or a bad index, are logged and cached
                // as null like a missing file.
                try { model = Parse(path); }
                catch (Exception e) { BuildSystem.Log.LogWarning("Failed to load " + path + ": " + e.Message); }
            }
            else { BuildSystem.Log.LogWarning("Model not found: " + path); }
            Cache[name] = model;
            return model;
        }

        private static Model Parse(string path)
        {
            // Invariant culture makes '.' the decimal separator whatever the system locale.
            CultureInfo inv = CultureInfo.InvariantCulture;
            var src = new List<Vector3>();
            var verts = new List<Vector3>();
            var subs = new List<List<int>>();
            var names = new List<string>();
            // Index of the submesh faces go to; -1 until a usemtl or face line creates one.
            int cur = -1;
            foreach (string line in File.ReadLines(path))
            {
                // Null separators with empty entries removed split on any whitespace, so tabs and
                // repeated spaces both work.
                string[] p = line.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) { continue; }
                if (p[0] == "v")
                {
                    // Wavefront is right-handed; Unity a left-handed mirror of it, so flip X back.
                    src.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv)));
                }
                else if (p[0] == "usemtl")
                {
                    // Reusing a material name reopens its submesh, so separated groups with the
                    // same usemtl merge.
                    cur = names.IndexOf(p[1]);
                    if (cur < 0) { names.Add(p[1]); subs.Add(new List<int>()); cur = subs.Count - 1; }
                }
                else if (p[0] == "f")
                {
                    // Faces before any usemtl go to a submesh named default. Index 0 is correct
                    // because subs is still empty whenever cur is -1.
                    if (cur < 0) { names.Add("default"); subs.Add(new List<int>()); cur = 0; }
                    // Only the position index before the first slash is read. Positive indices are
                    // 1-based, and negative ones count back from the positions read so far; for
                    // example, -1 with 10 positions gives 9.
                    int[] corner = p.Skip(1).Select(t => int.Parse(t.Split('/')[0], inv)).Select(i => i > 0 ? i - 1 : src.Count + i).ToArray();
                    // Reverse the winding with X flipped so faces still point outward.
                    for (int i = 1; i + 1 < corner.Length; i++)
                    {
                        // Polygons fan out from corner 0: a quad a,b,c,d yields a,c,b and a,d,c.
                        // Each triangle gets three fresh vertices, so none are shared and
                        // RecalculateNormals yields flat faces.
                        int b = verts.Count;
                        verts.Add(src[corner[0]]);
                        verts.Add(src[corner[i + 1]]);
                        verts.Add(src[corner[i]]);
                        subs[cur].Add(b);
                        subs[cur].Add(b + 1);
                        subs[cur].Add(b + 2);
                    }
                }
            }
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // 16-bit indices reach at most 65535, so meshes with more than 65000 vertices switch
            // to 32-bit indices.
            if (verts.Count > 65000) { mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
            mesh.SetVertices(verts);
            // One submesh per distinct material name, so submesh i matches names[i].
            mesh.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) { mesh.SetTriangles(subs[i], i); }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            (Dictionary<string, Color> colors, Dictionary<string, Color> emits) = ParseMtl(Path.ChangeExtension(path, ".mtl"));
            // Parts missing from the .mtl default to grey with black emission, so a missing .mtl
            // leaves every part grey.
            return new Model
            {
                Mesh = mesh,
                Colors = names.Select(n => colors.TryGetValue(n, out Color c) ? c : Color.gray).ToArray(),
                Emits = names.Select(n => emits.TryGetValue(n, out Color e) ? e : Color.black).ToArray(),
                Names = names.ToArray()
            };
        }

        private static (Dictionary<string, Color> colors, Dictionary<string, Color> emits) ParseMtl(string path)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var result = new Dictionary<string, Color>();
            var emissive = new Dictionary<string, Color>();
            // A missing file yields two empty dictionaries instead of an error.
            if (!File.Exists(path)) { return (result, emissive); }
            string current = null;
            foreach (string line in File.ReadLines(path))
            {
                string[] p = line.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) { continue; }
                // Kd and Ke lines before any newmtl are ignored, and a later line of the same kind
                // overrides an earlier one for that material.
                if (p[0] == "newmtl") { current = p[1]; }
                else if (current != null && (p[0] == "Kd" || p[0] == "Ke") && p.Length >= 4)
                {
                    // Only the first three values are read, so alpha stays 1.
                    var c = new Color(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv));
                    (p[0] == "Kd" ? result : emissive)[current] = c;
                }
            }
            return (result, emissive);
        }
    }
}
