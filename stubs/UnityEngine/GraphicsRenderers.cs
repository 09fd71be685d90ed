// Stand-in for UnityEngine (UnityEngine.CoreModule rendering): renderers, mesh filters, cameras and lights. They keep
// their state (materials, bounds from the mesh and the transform, a real perspective projection) and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine {
  public enum LightType { Spot, Directional, Point }
  public enum LightShadows { None, Hard, Soft }
  public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
  public enum LineTextureMode { Stretch, Tile }
  public enum LineAlignment { View, TransformZ }

  public class Renderer : Component {
    Material[] _m = new Material[0], _own = new Material[0];
    Dictionary<int, MaterialPropertyBlock> _blocks = new();
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material sharedMaterial { get => _m.Length > 0 ? _m[0] : null; set { if (_m.Length == 0) _m = new Material[1]; _m[0] = value; } }
    public Material[] sharedMaterials { get => (Material[])_m.Clone(); set => _m = (Material[])value.Clone(); }
    // Reading materials gives the renderer its own copy of each shared material (once); assigned ones count as its own.
    public Material[] materials {
      get {
        Array.Resize(ref _own, _m.Length);
        for (int i = 0; i < _m.Length; i++)
          if (_m[i] && !ReferenceEquals(_own[i], _m[i])) _m[i] = _own[i] = new Material(_m[i]) { name = _m[i].name + " (Instance)" };
        return (Material[])_m.Clone();
      }
      set { _m = (Material[])value.Clone(); _own = (Material[])value.Clone(); }
    }
    internal override void Added() => _own = new Material[0];   // a clone's materials are shared ones again
    public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
      if (properties == null) _blocks.Remove(materialIndex);
      else _blocks[materialIndex] = new MaterialPropertyBlock { _p = new(properties._p) };
    }
    public void GetPropertyBlock(MaterialPropertyBlock properties) => properties._p = _blocks.TryGetValue(-1, out var b) ? new(b._p) : new();

    public Bounds bounds => World();
    internal virtual Bounds World() => new(transform.position, Vector3.zero);
    /// <summary>
    /// Unity's isVisible tells whether the renderer was drawn in a rendered frame, including for
    /// shadows. This stub instead tests the current bounds against the frustum of every enabled
    /// camera, right now, and ignores culling masks and shadow casting.
    /// </summary>
    public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy && Camera.allCameras.Any(c => c.Sees(bounds));

    // The world box around a local box moved by m.
    internal static Bounds Xf(Matrix4x4 m, Bounds b) {
      Vector3 e = b.extents;
      var x = new Vector3(Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
        Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z, Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
      return new Bounds(m.MultiplyPoint3x4(b.center), x * 2f);
    }
  }

  public class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
  }

  public class MeshRenderer : Renderer {
    internal override Bounds World() => GetComponent<MeshFilter>() is { } f && f.sharedMesh ? Xf(transform.localToWorldMatrix, f.sharedMesh.bounds) : base.World();
  }

  public class SkinnedMeshRenderer : Renderer {
    Bounds? _lb;
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
    public Transform rootBone { get; set; }
    public bool updateWhenOffscreen { get; set; }
    public Bounds localBounds { get => _lb ?? (sharedMesh ? sharedMesh.bounds : default); set => _lb = value; }
    internal override Bounds World() => Xf((rootBone ? rootBone : transform).localToWorldMatrix, localBounds);
    // No bone weights are kept, so the baked mesh is the shared mesh in its bind pose.
    public void BakeMesh(Mesh mesh) { if (sharedMesh) sharedMesh.Copy(mesh); else mesh.Clear(); }
  }

  public class LineRenderer : Renderer {
    Vector3[] _pos = { Vector3.zero, Vector3.forward };
    public int positionCount { get => _pos.Length; set => Array.Resize(ref _pos, Math.Max(0, value)); }
    public void SetPosition(int index, Vector3 position) => _pos[index] = position;
    public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, _pos.Length); i++) _pos[i] = positions[i]; }
    public Vector3 GetPosition(int index) => _pos[index];
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get; set; } = new(new Keyframe(0f, 1f));
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public LineTextureMode textureMode { get; set; }
    public LineAlignment alignment { get; set; }
    public bool useWorldSpace { get; set; } = true;
    public int numCapVertices { get; set; }
    internal override Bounds World() {
      if (_pos.Length == 0) return base.World();
      var m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
      var b = new Bounds(m.MultiplyPoint3x4(_pos[0]), Vector3.zero);
      foreach (var p in _pos) b.Encapsulate(m.MultiplyPoint3x4(p));
      b.Expand(widthMultiplier);
      return b;
    }
  }

  /// <summary>
  /// Unlike Unity's TrailRenderer, this one adds nothing to Renderer. It has no trail settings such
  /// as time or width, and it records no trail.
  /// </summary>
  public class TrailRenderer : Renderer {}

  public class Light : Behaviour {
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
  }

  // Eye space looks down -Z (as Unity's worldToCameraMatrix); the projection is OpenGL-style, as Unity's.
  public class Camera : Behaviour {
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float depth { get; set; }
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
    public RenderTexture targetTexture { get; set; }
    /// <summary>
    /// No viewport rect is kept, so the camera always spans its whole target texture or the whole
    /// screen. In Unity, pixelWidth and pixelHeight shrink with Camera.rect.
    /// </summary>
    public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
    public float aspect => pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;

    public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
    /// <summary>
    /// When no enabled camera has the MainCamera tag, this falls back to the first enabled camera.
    /// Unity's Camera.main gives null in that case.
    /// </summary>
    public static Camera main { get { var all = allCameras; return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault(); } }

    public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;
    public Matrix4x4 projectionMatrix {
      get {
        if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        float d = farClipPlane - nearClipPlane;
        return new Matrix4x4 { m00 = 1f / (orthographicSize * aspect), m11 = 1f / orthographicSize, m22 = -2f / d, m23 = -(farClipPlane + nearClipPlane) / d, m33 = 1f };
      }
    }
    // x and y in 0..1 across the view, z the distance in front of the camera.
    public Vector3 WorldToViewportPoint(Vector3 position) {
      Vector3 e = worldToCameraMatrix.MultiplyPoint3x4(position);
      Vector4 c = projectionMatrix * new Vector4(e.x, e.y, e.z, 1f);
      float w = orthographic ? 1f : c.w;
      return new Vector3((c.x / w + 1f) * 0.5f, (c.y / w + 1f) * 0.5f, -e.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
    Vector3 ViewportToWorld(Vector3 v) {
      float h = orthographic ? orthographicSize : v.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
      return transform.position + transform.rotation * new Vector3((v.x * 2f - 1f) * h * aspect, (v.y * 2f - 1f) * h, v.z);
    }
    public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorld(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
    public Ray ViewportPointToRay(Vector3 position) {
      var a = ViewportToWorld(new Vector3(position.x, position.y, nearClipPlane));
      return new Ray(a, orthographic ? transform.forward : a - transform.position);
    }
    public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 0f));
    // Nothing is drawn; a solid-colour clear still fills the target texture.
    public void Render() { if (targetTexture && clearFlags == CameraClearFlags.SolidColor) Array.Fill(targetTexture.Px, backgroundColor); }
    internal bool Sees(Bounds b) {
      var planes = new Plane[6];
      GeometryUtility.CalculateFrustumPlanes(projectionMatrix * worldToCameraMatrix, planes);
      return GeometryUtility.TestPlanesAABB(planes, b);
    }
  }
}
