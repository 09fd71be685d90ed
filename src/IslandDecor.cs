using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BranoVo;

/// Props around the island made of real game plants, and tide pools, all
/// read from a text file, so the look is data, not code. They follow the
/// object they are attached to and are drawn instanced each frame.
public class IslandDecor : MonoBehaviour
{
    public readonly List<(Vector3 Local, float Radius)> Pools = new();
    private readonly List<(string Kind, Matrix4x4 Local)> _wanted = new();
    private readonly List<(Mesh, Material, List<Matrix4x4>)> _batches = new();
    private bool _built;
    private Vector3 _builtAt;

    public void Load(string file) {
        if (!File.Exists(file)) {
            BuildSystem.Log.LogWarning($"No island decor file: {file}");
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        foreach (string line in File.ReadAllLines(file)) {
            var t = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 6 || t[0].StartsWith("#")) continue;
            var p = new Vector3(float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv));
            float yaw = float.Parse(t[4], inv), size = float.Parse(t[5], inv);
            if (t[0] == "Pool") Pools.Add((p, size));
            else _wanted.Add((t[0], Matrix4x4.TRS(p, Quaternion.Euler(0f, yaw, 0f), Vector3.one * size)));
        }
    }

    public bool InPool(Vector3 world) {
        Vector3 pt = world - transform.position;
        foreach (var (pos, r) in Pools) {
            if (pt.y >= pos.y + 1.2f) continue;
            var d = new Vector2(pt.x - pos.x, pt.z - pos.z);
            if (d.sqrMagnitude < r * r) return true;
        }
        return false;
    }

    /// The island's flora is the game's own: meshes and materials pulled
    /// from the game's InstanceManager catalog by their asset names.
    private static Dictionary<string, InstanceManager.InstanceType> Types() =>
        AccessTools.Field(typeof(InstanceManager), "_instanceTypeDic")?.GetValue(null)
            as Dictionary<string, InstanceManager.InstanceType>;

    private void Build() {
        var types = Types();
        if (types == null || types.Count == 0) return;
        _built = true;
        _builtAt = transform.position;
        _batches.Clear();
        Matrix4x4 origin = Matrix4x4.TRS(transform.position, Quaternion.identity, Vector3.one);
        foreach (var grp in _wanted.GroupBy(w => w.Kind)) {
            if (!types.TryGetValue(grp.Key, out var type) || !type.Mesh || !type.Material) {
                BuildSystem.Log.LogWarning($"No game plant {grp.Key}");
                continue;
            }
            var mats = grp.Select(w => origin * w.Local).ToList();
            for (int i = 0; i < mats.Count; i += 1000)
                _batches.Add((type.Mesh, type.Material, mats.GetRange(i, Mathf.Min(1000, mats.Count - i))));
        }
        if (!Reveal.Playing)
            BuildSystem.Log.LogInfo($"Island decor: {_wanted.Count} plants in {_batches.Count} batches, {Pools.Count} tide pools.");
    }

    private void LateUpdate() {
        if (!_built || transform.position != _builtAt) Build();
        Camera cam = GameInfo.CurCamera;
        // Not drawn when the camera is more than 260 units away. The intro
        // keeps it whole: there the camera looks at the island from afar.
        if (cam && !Reveal.Playing && (cam.transform.position - transform.position).sqrMagnitude > 260f * 260f) return;
        foreach (var (mesh, mat, mats) in _batches)
            Graphics.DrawMeshInstanced(mesh, 0, mat, mats);
    }
}
