// Stand-in for UnityEngine (UnityEngine.CoreModule rendering): shaders, materials, textures, meshes, Graphics,
// RenderSettings and ScreenCapture. Data holders that keep their state and draw nothing; textures keep real pixels, so
// Blit, ReadPixels and EncodeToPNG work on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine {
  public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
  public enum TextureWrapMode { Repeat, Clamp, Mirror }
  public enum FilterMode { Point, Bilinear, Trilinear }
  public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
  public enum RenderTextureReadWrite { Default, Linear, sRGB }

  // Shaders are found by name (one object per name). The known ones declare Unity's properties; any other shader
  // declares the properties its materials are given.
  public class Shader : Object {
    static readonly Dictionary<string, Shader> _byName = new();
    static readonly Dictionary<string, int> _ids = new();
    static readonly List<string> _names = new();
    const string Urp = "_BaseMap:T _BaseColor:C _EmissionColor:C _EmissionMap:T _Surface:F _Blend:F _SrcBlend:F _DstBlend:F _ZWrite:F _Cull:F _Cutoff:F";
    static readonly Dictionary<string, string> Known = new() {
      ["Universal Render Pipeline/Lit"] = Urp + " _Smoothness:F _Metallic:F _BumpMap:T",
      ["Universal Render Pipeline/Particles/Lit"] = Urp + " _Smoothness:F _Metallic:F",
      ["Universal Render Pipeline/Particles/Unlit"] = Urp,
      ["Sprites/Default"] = "_MainTex:T _Color:C",
      ["UI/Default"] = "_MainTex:T _Color:C",
    };
    internal readonly List<(string name, ShaderPropertyType type)> _props = new();
    internal bool _open;

    /// <summary>
    /// Never returns null: an unknown name gives a new shader with no declared properties, which
    /// learns them as its materials set values. Unity returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name) {
      if (_byName.TryGetValue(name, out var s) && s) return s;
      s = new Shader { name = name, _open = !Known.ContainsKey(name) };
      if (!s._open)
        foreach (var p in Known[name].Split(' ')) s._props.Add((p[..^2], p[^1] switch { 'T' => ShaderPropertyType.Texture, 'C' => ShaderPropertyType.Color, _ => ShaderPropertyType.Float }));
      return _byName[name] = s;
    }
    public static int PropertyToID(string name) {
      if (!_ids.TryGetValue(name, out int id)) { _ids[name] = id = _names.Count; _names.Add(name); }
      return id;
    }
    internal static string NameOf(int id) => _names[id];
    /// <summary>
    /// Always true here, where Unity reports false when the shader cannot run on the current GPU.
    /// </summary>
    public bool isSupported => true;
    public int GetPropertyCount() => _props.Count;
    public string GetPropertyName(int propertyIndex) => _props[propertyIndex].name;
    public ShaderPropertyType GetPropertyType(int propertyIndex) => _props[propertyIndex].type;
    internal bool Has(string n) => _props.Any(p => p.name == n);
    internal void Learn(int id, object v) {
      string n = NameOf(id);
      if (_open && !Has(n)) _props.Add((n, v switch { Color => ShaderPropertyType.Color, Vector4 => ShaderPropertyType.Vector, Texture => ShaderPropertyType.Texture, _ => ShaderPropertyType.Float }));
    }
  }

  // Property values keyed by Shader.PropertyToID. An unset colour reads white (black for emission), as shader defaults do.
  public class Material : Object {
    internal Dictionary<int, object> _p = new();
    internal List<string> _kw = new();
    int _rq = -1;
    public Material(Shader shader) { this.shader = shader; name = ""; }
    public Material(Material source) {
      shader = source.shader; name = source.name; _rq = source._rq;
      _p = new(source._p); _kw = new(source._kw);
    }
    public Shader shader { get; set; }
    /// <summary>
    /// An unset queue reads 2000 whatever the shader is. Unity returns the shader's own queue, so a
    /// transparent shader would give 3000 there.
    /// </summary>
    public int renderQueue { get => _rq >= 0 ? _rq : 2000; set => _rq = value; }
    string ColorName => shader && shader.Has("_BaseColor") && !shader.Has("_Color") ? "_BaseColor" : "_Color";
    string TexName => shader && shader.Has("_BaseMap") && !shader.Has("_MainTex") ? "_BaseMap" : "_MainTex";
    public Color color { get => GetColor(ColorName); set => SetColor(ColorName, value); }
    public Texture mainTexture { get => GetTexture(TexName); set => SetTexture(TexName, value); }
    Vector4 ST => Get(TexName + "_ST", null) is Vector4 v ? v : new Vector4(1, 1, 0, 0);
    public Vector2 mainTextureOffset { get => new(ST.z, ST.w); set { var v = ST; v.z = value.x; v.w = value.y; Set(TexName + "_ST", v); } }

    object Get(string n, object d) => _p.TryGetValue(Shader.PropertyToID(n), out var v) ? v : d;
    object Get(int id, object d) => _p.TryGetValue(id, out var v) ? v : d;
    void Set(string n, object v) => Set(Shader.PropertyToID(n), v);
    void Set(int id, object v) { _p[id] = v; shader?.Learn(id, v); }
    public bool HasProperty(string name) => _p.ContainsKey(Shader.PropertyToID(name)) || shader && shader.Has(name);
    public bool HasProperty(int nameID) => _p.ContainsKey(nameID) || shader && shader.Has(Shader.NameOf(nameID));
    public void SetColor(string name, Color value) => Set(name, value);
    public Color GetColor(string name) => (Color)Get(name, name.Contains("Emission") ? Color.black : Color.white);
    public void SetFloat(string name, float value) => Set(name, value);
    public void SetFloat(int nameID, float value) => Set(nameID, value);
    public float GetFloat(string name) => Get(name, 0f) is float f ? f : 0f;
    public float GetFloat(int nameID) => Get(nameID, 0f) is float f ? f : 0f;
    public void SetVector(string name, Vector4 value) => Set(name, value);
    public void SetTexture(string name, Texture value) => Set(name, value);
    public void SetTexture(int nameID, Texture value) => Set(nameID, value);
    public Texture GetTexture(string name) => Get(name, null) as Texture;
    public void EnableKeyword(string keyword) { if (!_kw.Contains(keyword)) _kw.Add(keyword); }
    public bool IsKeywordEnabled(string keyword) => _kw.Contains(keyword);
  }

  // Values applied over a renderer's materials (kept, not drawn).
  public class MaterialPropertyBlock {
    internal Dictionary<int, object> _p = new();
    public void Clear() => _p.Clear();
    public void SetFloat(string name, float value) => _p[Shader.PropertyToID(name)] = value;
    public void SetFloat(int nameID, float value) => _p[nameID] = value;
    public void SetTexture(string name, Texture value) => _p[Shader.PropertyToID(name)] = value;
    public void SetTexture(int nameID, Texture value) => _p[nameID] = value;
  }

  public class Texture : Object {
    internal int _w, _h;
    internal Color[] _px;
    public int width => _w;
    public int height => _h;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapModeU { get; set; }
    public TextureWrapMode wrapModeV { get; set; }
    public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
    internal Color[] Px => _px ??= new Color[_w * _h];
  }

  public class Texture2D : Texture {
    static Texture2D _white;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) {}
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) {}
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { _w = width; _h = height; }
    public static Texture2D whiteTexture {
      get {
        if (_white) return _white;
        _white = new Texture2D(4, 4) { name = "UnityWhite" };
        Array.Fill(_white.Px, Color.white);
        return _white;
      }
    }
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _w && y < _h) Px[y * _w + x] = color; }
    /// <summary>
    /// Out-of-range coordinates are always clamped here, where Unity clamps or repeats them
    /// according to the texture's wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) => Px[Math.Clamp(y, 0, _h - 1) * _w + Math.Clamp(x, 0, _w - 1)];
    public void SetPixels(Color[] colors) => Array.Copy(colors, Px, Px.Length);
    public Color[] GetPixels() => (Color[])Px.Clone();
    public void SetPixels32(Color32[] colors) { var p = Px; for (int i = 0; i < p.Length; i++) p[i] = colors[i]; }
    public Color32[] GetPixels32() => Px.Select(c => (Color32)c).ToArray();
    /// <summary>
    /// Does nothing, because pixels are kept only on the CPU and later reads already see them.
    /// Unity uploads them to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) {}
    // Copies from RenderTexture.active (the screen, which is blank, when none).
    public void ReadPixels(Rect source, int destX, int destY) {
      var rt = RenderTexture.active;
      for (int y = 0; y < (int)source.height; y++)
        for (int x = 0; x < (int)source.width; x++) {
          int sx = (int)source.x + x, sy = (int)source.y + y;
          // With no active render texture every pixel becomes Color.clear, so alpha is zero too,
          // where Unity reads back the screen.
          SetPixel(destX + x, destY + y, rt && sx < rt._w && sy < rt._h ? rt.Px[sy * rt._w + sx] : Color.clear);
        }
    }
    public byte[] EncodeToPNG() => Png.Encode(_w, _h, Px);
  }

  public class RenderTexture : Texture {
    static readonly List<RenderTexture> _free = new();
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) {
      _w = width; _h = height; _depth = depth; _format = format;
    }
    readonly int _depth;
    readonly RenderTextureFormat _format;
    public static RenderTexture active { get; set; }
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
        RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) {
      var rt = _free.FirstOrDefault(t => t && t._w == width && t._h == height && t._depth == depthBuffer && t._format == format);
      if (rt) { _free.Remove(rt); return rt; }
      return new RenderTexture(width, height, depthBuffer, format, readWrite);
    }
    public static void ReleaseTemporary(RenderTexture temp) { if (temp && !_free.Contains(temp)) _free.Add(temp); }
  }

  public class Sprite : Object {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector4 border { get; private set; }
    /// <summary>
    /// The pivot and pixels-per-unit are not stored and border is always zero. Unity keeps them and
    /// derives the sprite's geometry from them.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
      => new() { texture = texture, rect = rect, name = "" };
  }

  public struct CombineInstance {
    public Mesh mesh { get; set; }
    public int subMeshIndex { get; set; }
    public Matrix4x4 transform { get; set; }
  }

  public class Mesh : Object {
    Vector3[] _v = new Vector3[0], _n = new Vector3[0];
    Vector2[] _uv = new Vector2[0];
    Color[] _c = new Color[0];
    List<int[]> _sub = new() { new int[0] };
    public Mesh() => name = "";
    public Bounds bounds { get; set; }
    public IndexFormat indexFormat { get; set; }
    /// <summary>
    /// Always true, where Unity gives false for meshes imported without read/write enabled.
    /// </summary>
    public bool isReadable => true;
    public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
    public Color[] colors { get => (Color[])_c.Clone(); set => _c = (Color[])value.Clone(); }
    public Color32[] colors32 { get => _c.Select(c => (Color32)c).ToArray(); set => _c = value.Select(c => (Color)c).ToArray(); }
    public int[] triangles { get => _sub.SelectMany(t => t).ToArray(); set { _sub = new() { (int[])value.Clone() }; RecalculateBounds(); } }
    public int subMeshCount {
      get => _sub.Count;
      set { while (_sub.Count > Math.Max(1, value)) _sub.RemoveAt(_sub.Count - 1); while (_sub.Count < value) _sub.Add(new int[0]); }
    }
    public void Clear() { _v = new Vector3[0]; _n = new Vector3[0]; _uv = new Vector2[0]; _c = new Color[0]; _sub = new() { new int[0] }; bounds = default; }
    public void MarkDynamic() {}
    public void SetVertices(List<Vector3> inVertices) => _v = inVertices.ToArray();
    public void SetVertices(Vector3[] inVertices) => _v = (Vector3[])inVertices.Clone();
    public void SetNormals(List<Vector3> inNormals) => _n = inNormals.ToArray();
    /// <summary>
    /// Only channel 0 is kept and other channels are ignored, where Unity stores UVs in up to eight
    /// channels.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
    public void SetColors(List<Color> inColors) => _c = inColors.ToArray();
    public void SetColors(List<Color32> inColors) => _c = inColors.Select(c => (Color)c).ToArray();
    public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(_c); }
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) {
      subMeshCount = Math.Max(subMeshCount, submesh + 1);
      _sub[submesh] = (int[])triangles.Clone();
      if (calculateBounds) RecalculateBounds();
    }
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
    public int[] GetTriangles(int submesh) => (int[])_sub[submesh].Clone();

    public void RecalculateBounds() {
      if (_v.Length == 0) { bounds = default; return; }
      Vector3 a = _v[0], b = _v[0];
      foreach (var p in _v) { a = Vector3.Min(a, p); b = Vector3.Max(b, p); }
      var r = new Bounds(); r.SetMinMax(a, b); bounds = r;
    }
    // Area-weighted face normals summed at each vertex.
    public void RecalculateNormals() {
      var n = new Vector3[_v.Length];
      foreach (var t in _sub)
        for (int i = 0; i + 2 < t.Length; i += 3) {
          var f = Vector3.Cross(_v[t[i + 1]] - _v[t[i]], _v[t[i + 2]] - _v[t[i]]);
          n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
        }
      for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
      _n = n;
    }

    // Each instance brings its vertices (moved by its matrix) and the triangles of its sub-mesh.
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true) {
      var ci = combine.Where(c => c.mesh).ToArray();
      bool hasN = ci.Any(c => c.mesh._n.Length > 0), hasUv = ci.Any(c => c.mesh._uv.Length > 0), hasC = ci.Any(c => c.mesh._c.Length > 0);
      List<Vector3> v = new(), n = new(); List<Vector2> uv = new(); List<Color> col = new(); var subs = new List<List<int>>();
      foreach (var c in ci) {
        var m = c.mesh; int at = v.Count; var x = useMatrices ? c.transform : Matrix4x4.identity;
        for (int i = 0; i < m._v.Length; i++) {
          v.Add(x.MultiplyPoint3x4(m._v[i]));
          if (hasN) n.Add(i < m._n.Length ? ((Vector3)(x * (Vector4)m._n[i])).normalized : Vector3.zero);
          if (hasUv) uv.Add(i < m._uv.Length ? m._uv[i] : Vector2.zero);
          if (hasC) col.Add(i < m._c.Length ? m._c[i] : Color.white);
        }
        if (!mergeSubMeshes || subs.Count == 0) subs.Add(new List<int>());
        subs[^1].AddRange(m._sub[Math.Min(c.subMeshIndex, m._sub.Count - 1)].Select(k => k + at));
      }
      _v = v.ToArray(); _n = n.ToArray(); _uv = uv.ToArray(); _c = col.ToArray();
      _sub = subs.Count > 0 ? subs.Select(s => s.ToArray()).ToList() : new() { new int[0] };
      RecalculateBounds();
    }
    internal Mesh Copy(Mesh to) {
      to._v = _v; to._n = _n; to._uv = _uv; to._c = _c; to._sub = _sub.ToList(); to.bounds = bounds; to.indexFormat = indexFormat;
      return to;
    }
  }

  public static class Graphics {
    // Copies the pixels (nearest sample when sizes differ), multiplied by the material's colour when one is given.
    public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
    public static void Blit(Texture source, RenderTexture dest, Material mat) {
      if (!dest || !source) return;
      Color tint = mat ? mat.color : Color.white;
      var s = source.Px; var d = dest.Px;
      for (int y = 0; y < dest._h; y++)
        for (int x = 0; x < dest._w; x++)
          d[y * dest._w + x] = s.Length == 0 ? Color.clear : s[y * source._h / dest._h * source._w + x * source._w / dest._w] * tint;
    }
    public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices) {}
  }

  public static class RenderSettings {
    static RenderSettings() => Host.OnReset += Defaults;
    static void Defaults() { sun = null; skybox = null; fogColor = new Color(0.5f, 0.5f, 0.5f); fogDensity = 0.01f; fogEndDistance = 300f; ambientProbe = default; }
    public static Light sun { get; set; }
    public static Material skybox { get; set; }
    public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f);
    public static float fogDensity { get; set; } = 0.01f;
    public static float fogEndDistance { get; set; } = 300f;
    public static SphericalHarmonicsL2 ambientProbe { get; set; }
  }

  public static class ScreenCapture {
    // Nothing is drawn, so the shot is a blank (black) PNG of the screen's size.
    public static void CaptureScreenshot(string filename, int superSize = 1) {
      int w = Screen.width * Math.Max(1, superSize), h = Screen.height * Math.Max(1, superSize);
      File.WriteAllBytes(filename, Png.Encode(w, h, null));
    }
  }

  // RGBA8 PNG writer (rows bottom-up in Unity's pixel order, written top-down). Null pixels: opaque black.
  public static class ImageConversion {
    /// <summary>
    /// Only PNG data that Png.Decode accepts can be read, and a failure returns before the
    /// texture's size or pixels change. Unity's LoadImage also reads JPG.
    /// </summary>
    public static bool LoadImage(Texture2D tex, byte[] data) {
      var px = Png.Decode(data, out int w, out int h);
      if (px == null) return false;
      tex._w = w; tex._h = h; tex._px = null;
      tex.SetPixels(px);
      return true;
    }
  }

  static class Png {
    static uint[] _crc;
    // 8-bit greyscale, RGB or RGBA, not interlaced; null for anything else.
    internal static Color[] Decode(byte[] b, out int w, out int h) {
      w = h = 0;
      if (b == null || b.Length < 33 || b[1] != 'P' || b[2] != 'N' || b[3] != 'G') return null;
      int type = 0, pos = 8; var idat = new MemoryStream();
      while (pos + 8 <= b.Length) {
        int len = (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];
        string t = System.Text.Encoding.ASCII.GetString(b, pos + 4, 4);
        if (t == "IHDR") { w = (b[pos + 8] << 24) | (b[pos + 9] << 16) | (b[pos + 10] << 8) | b[pos + 11]; h = (b[pos + 12] << 24) | (b[pos + 13] << 16) | (b[pos + 14] << 8) | b[pos + 15]; type = b[pos + 17]; if (b[pos + 16] != 8 || b[pos + 20] != 0) return null; }
        else if (t == "IDAT") idat.Write(b, pos + 8, len);
        pos += len + 12;
      }
      int n = type == 6 ? 4 : type == 2 ? 3 : type == 0 ? 1 : 0;
      if (n == 0 || w <= 0 || h <= 0) return null;
      idat.Position = 0;
      var raw = new MemoryStream();
      using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
      var r = raw.ToArray(); int stride = w * n;
      var px = new Color[w * h]; var prev = new byte[stride]; var cur = new byte[stride];
      for (int y = 0; y < h; y++) {
        int f = r[y * (stride + 1)];
        Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
        for (int i = 0; i < stride; i++) {
          int a = i >= n ? cur[i - n] : 0, up = prev[i], c = i >= n ? prev[i - n] : 0, p = a + up - c;
          int pa = Math.Abs(p - a), pb = Math.Abs(p - up), pc = Math.Abs(p - c);
          cur[i] += (byte)(f == 1 ? a : f == 2 ? up : f == 3 ? (a + up) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? up : c) : 0);
        }
        for (int x = 0; x < w; x++) {
          int o = x * n;
          px[(h - 1 - y) * w + x] = n == 1 ? new Color32(cur[o], cur[o], cur[o], 255) : new Color32(cur[o], cur[o + 1], cur[o + 2], n == 4 ? cur[o + 3] : (byte)255);
        }
        (prev, cur) = (cur, prev);
      }
      return px;
    }
    internal static byte[] Encode(int w, int h, Color[] px) {
      var raw = new byte[(w * 4 + 1) * h];
      for (int y = 0; y < h; y++)
        for (int x = 0, o = (w * 4 + 1) * y + 1; x < w; x++, o += 4) {
          Color32 c = px != null ? px[(h - 1 - y) * w + x] : Color.black;
          raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
        }
      var z = new MemoryStream();
      using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
      var png = new MemoryStream();
      png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
      var ihdr = new byte[13];
      Be(ihdr, 0, (uint)w); Be(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
      Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
      return png.ToArray();
    }
    static void Be(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    static void Chunk(Stream s, string type, byte[] data) {
      var b = new byte[data.Length + 12];
      Be(b, 0, (uint)data.Length);
      for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
      data.CopyTo(b, 8);
      if (_crc == null) {
        _crc = new uint[256];
        for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; _crc[n] = c; }
      }
      uint crc = 0xFFFFFFFFu;
      for (int i = 4; i < b.Length - 4; i++) crc = _crc[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
      Be(b, b.Length - 4, ~crc);
      s.Write(b);
    }
  }
}

namespace UnityEngine.Rendering {
  public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
  public enum IndexFormat { UInt16, UInt32 }
  public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

  // Nine coefficients for each of red, green and blue, indexed [channel, coefficient]; a value type, as in Unity.
  public struct SphericalHarmonicsL2 {
    [InlineArray(27)] struct Coefficients { float _e; }
    Coefficients _c;
    public float this[int rgb, int coefficient] { get => _c[rgb * 9 + coefficient]; set => _c[rgb * 9 + coefficient] = value; }
  }
}
