using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo;

/// Real icons for loot: each item is copied onto a stage, shot once by an
/// orthographic camera into a render texture, cut out from its backdrop and
/// kept as a sprite.
public class ItemIcons : MonoBehaviour
{
    public static ItemIcons Instance;
    public static event Action Ready;

    private static readonly Dictionary<byte, Sprite> Done = new();
    private static readonly List<byte> Wanted = new();
    /// Far from the island on purpose, so the shot sees only the item.
    private static readonly Vector3 Stage = new Vector3(0f, 6000f, 0f);
    private static readonly Color Key = new Color(0.16f, 0.18f, 0.22f, 1f);
    const int Layer = 31;
    const int Size = 160;
    private bool _busy;

    private void Awake() => Instance = this;

    /// The finished sprite, or null while it is being drawn (a request queues).
    public static Sprite Of(byte id) {
        if (Done.TryGetValue(id, out Sprite s)) return s;
        if (!Wanted.Contains(id)) Wanted.Add(id);
        return null;
    }

    private void Update() {
        if (_busy || Wanted.Count == 0) return;
        byte id = Wanted[0];
        Wanted.RemoveAt(0);
        StartCoroutine(Take(id));
    }

    private IEnumerator Take(byte id) {
        _busy = true;
        Item prefab = GameInfo.GetSpawnable(id);
        GameObject root = prefab ? Pose(prefab) : null;
        if (!root) {
            BuildSystem.Log.LogInfo($"Item icon {id} ({(prefab ? prefab.name : "no prefab")}): nothing to draw");
            Done[id] = null; _busy = false; yield break;
        }
        Bounds b = Bounds(root);
        Texture2D tex = null;
        int drawn = 0;
        // Drawn on the default layer first; if nothing comes out there, once
        // more on a layer of its own.
        foreach (int layer in new[] { 0, Layer }) {
            foreach (Transform tr in root.GetComponentsInChildren<Transform>()) tr.gameObject.layer = layer;
            RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
            var camGO = new GameObject("ItemIconCamera");
            var cam = camGO.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Key;
            cam.cullingMask = 1 << layer;
            cam.orthographic = true;
            cam.orthographicSize = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)) * 1.15f + 0.01f;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 50f;
            cam.targetTexture = rt;
            // From above, to the left and in front, so no item is seen
            // straight on as a flat line.
            Vector3 dir = new Vector3(-0.8f, 0.65f, -1f).normalized;
            cam.transform.position = b.center + dir * 10f;
            cam.transform.LookAt(b.center);
            yield return new WaitForEndOfFrame();
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            if (tex) Destroy(tex);
            tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "ItemIcon" + id };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(camGO);
            // Every pixel whose channels, summed, differ from the backdrop
            // colour by more than a little is item and made opaque; the
            // backdrop becomes transparent.
            Color32[] px = tex.GetPixels32();
            Color32 key = px[0];
            drawn = 0;
            for (int i = 0; i < px.Length; i++) {
                if (Mathf.Abs(px[i].r - key.r) + Mathf.Abs(px[i].g - key.g) + Mathf.Abs(px[i].b - key.b) > 6) {
                    px[i].a = 255; drawn++;
                } else px[i] = new Color32(0, 0, 0, 0);
            }
            tex.SetPixels32(px);
            tex.Apply();
            BuildSystem.Log.LogInfo($"Item icon {id} ({prefab.name}) on layer {layer}: {root.transform.childCount} meshes, size {b.size:F2}, {drawn} of {Size * Size} pixels drawn");
            if (drawn > 0) break;
        }
        Destroy(root);
        if (drawn == 0 && tex) Destroy(tex);
        Done[id] = drawn > 0 ? Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f) : null;
        _busy = false;
        Ready?.Invoke();
    }

    /// A plain copy of an item's visible meshes on the stage, placed as they
    /// sit relative to the item's root and keeping their materials. Particle,
    /// line and trail renderers are left out.
    // A weapon whose own mesh is shown by one of its renderers is drawn from
    // those renderers alone, since its prefab carries other models as well.
    private static GameObject Pose(Item prefab) {
        var stage = new GameObject("ItemIconStage");
        stage.transform.position = Stage;
        Matrix4x4 toIcon = prefab.transform.worldToLocalMatrix;
        int n = 0;
        Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
        bool model = prefab is Weapon && prefab.Mesh
                     && System.Linq.Enumerable.Any(renderers, r => ItemIcons.MeshOf(r) == prefab.Mesh);
        foreach (Renderer r in renderers) {
            if (model ? ItemIcons.MeshOf(r) != prefab.Mesh :
                (!r.enabled || !ItemIcons.ActiveInPrefab(r.transform, prefab.transform) || r is ParticleSystemRenderer or LineRenderer or TrailRenderer)) continue;
            Mesh mesh = ItemIcons.MeshOf(r);
            if (!mesh) continue;
            var go = new GameObject("Part", typeof(MeshFilter), typeof(MeshRenderer)) { layer = Layer };
            go.transform.SetParent(stage.transform, false);
            Matrix4x4 m = toIcon * r.transform.localToWorldMatrix;
            go.transform.localPosition = m.GetColumn(3);
            go.transform.localRotation = m.rotation;
            go.transform.localScale = m.lossyScale;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterials = r.sharedMaterials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            n++;
        }
        if (n > 0) return stage;
        Destroy(stage);
        return null;
    }

    /// True if this part and every parent up to the root are active.
    private static bool ActiveInPrefab(Transform t, Transform root) {
        for (; t; t = t.parent) {
            if (!t.gameObject.activeSelf) return false;
            if (t == root) return true;
        }
        return true;
    }

    private static Bounds Bounds(GameObject root) {
        Renderer[] rs = root.GetComponentsInChildren<Renderer>();
        Bounds b = rs[0].bounds;
        foreach (Renderer r in rs) b.Encapsulate(r.bounds);
        return b;
    }

    /// The mesh a renderer shows: a skinned mesh's own, or its mesh filter's.
    internal static Mesh MeshOf(Renderer r) {
        if (r is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
        MeshFilter filter = r.GetComponent<MeshFilter>();
        return filter is null ? null : filter.sharedMesh;
    }
}
