/*
 * Lays a trained mesh over each foe while keeping its colliders. Dress finds the foe's skin mesh
 * and hides every renderer under the foe, then attaches the kind's model under that skin, turned
 * and sized by Snap and Fit. It then gilds minibosses, adds Boots, and places gear and a crown at
 * points TopAt finds along the model's top. Vertex arrays are cached per mesh in a shared
 * dictionary that is only ever added to.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BranoVo;

// Dress the foes in trained meshes. The colliders stay, and the meshes are laid
// over the foe's own skin, which is hidden. Each kind uses `Foe<Kind>.obj`;
// EnemyKind.Mini uses Splitter's mesh. Without an object for the kind, the foe
// keeps its own look.
public static class FoeBodies {

    // Mini uses Splitter's form.
    public static string ModelOf(EnemyKind k) => "Foe" + (k == EnemyKind.Mini ? EnemyKind.Splitter : k);

    static readonly Color Gilt = new(0.98f, 0.8f, 0.32f);
    /// <summary>
    /// Vertex arrays used by TopAt, keyed by mesh so each mesh's vertices are fetched once; entries
    /// are never removed.
    /// </summary>
    static readonly Dictionary<Mesh, Vector3[]> Verts = new();

    // Where a piece of gear sits on the mesh: how far along its length, how far
    // below the top, and how large relative to the head.
    static (float fwd, float up, float scale) Anchor(string gear) {
        if (gear == "Helmet" || gear == "MinerHat") return (0.27f, 0.04f, 1f);
        if (gear == "ShieldBoard") return (0.33f, 0f, 1f);
        if (gear == "ThiefSack") return (-0.12f, 0.02f, 1f);
        if (gear == "Shell") return (0f, 0.12f, 1f);
        if (gear == "HealerStaff") return (0.3f, 0.02f, 1.5f);
        // Any other gear gets no forward offset, sits 3% of the height below the top, and keeps
        // head scale.
        return (0f, 0.03f, 1f);
    }

    // Two small boots in the kind's colour, darkened, at the mesh's lowest point.
    static void Boots(Transform body, Mesh mesh, EnemyKind kind) {
        Color dye = Enemies.DyeOf(kind);
        // Near-black or near-white dyes fall back to a plain blue.
        if (dye.maxColorComponent < 0.05f || (dye.r > 0.92f && dye.g > 0.92f && dye.b > 0.92f)) dye = new Color(0.22f, 0.62f, 0.9f);
        var mat = Models.MakeShared(Color.Lerp(dye, Color.black, 0.28f), default);
        var b = mesh.bounds;
        // These are in the model mesh's local space, so the boots follow the fitted model's scale;
        // halved, each box measures 0.075 by 0.07 by 0.17.
        float boot = b.min.y + 0.045f, hop = -0.16f;
        foreach (float side in new[] { -0.085f, 0.085f }) {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(box.GetComponent<Collider>());
            box.name = "FoeBoot";
            box.transform.SetParent(body, false);
            box.transform.localPosition = new Vector3(side, boot, hop);
            box.transform.localScale = new Vector3(0.15f, 0.14f, 0.34f) * 0.5f;
            var r = box.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }

    // Dress `root` — the foe's materialised prefab — facing where it walks.
    // The foe's own renderers are hidden and the trained mesh laid in their stead.
    public static bool Dress(Transform root, EnemyKind kind, bool elite, string gear) {
        string obj = ModelOf(kind);
        if (!File.Exists(Path.Combine(Models.Dir ?? "", obj + ".obj"))) return false;

        MeshFilter ours = null;
        var panels = new List<Renderer>();
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            if (mf.sharedMesh && mf.sharedMesh.name.StartsWith("DripFish"))
                if (!ours || mf.sharedMesh.name == "DripFish") ours = mf;   // the base first
        if (!ours) return false;
        // Renderers are gathered before the model is attached, so hiding them leaves the new
        // model, boots and gear visible.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true)) if (r) panels.Add(r);

        // Where the foe points, in the skin's space, snapped to an axis.
        var d = ours.transform;
        var fwd = Snap(d.InverseTransformDirection(root.forward));
        var up = Snap(d.InverseTransformDirection(root.up));

        var go = Models.Attach(obj, d, Vector3.one * 0.5f, default, true, false);
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        var (sc, at) = Fit(fwd, up, ours.sharedMesh.bounds, mesh.bounds, Enemies.ShapeOf(kind));
        go.transform.localRotation = Quaternion.LookRotation(fwd, up);
        go.transform.localScale = sc; go.transform.localPosition = at;

        foreach (var r in panels) r.forceRenderingOff = true;

        // A miniboss's colours turn toward gilt without losing what they are.
        var rend = go.GetComponent<Renderer>();
        if (elite) {
            var colours = Models.ColorsOf(rend);
            // Only colours with some channel above 0.1 shift, so dark tones stay dark; pure red
            // (1,0,0) becomes about (0.99,0.36,0.14).
            for (int i = 0; i < colours.Length; i++)
                if (colours[i].maxColorComponent > 0.1f)
                    Models.Recolor(rend, i, Color.Lerp(colours[i], Gilt, 0.45f));
        }

        Boots(go.transform, mesh, kind);
        var b = mesh.bounds;
        // The gear, then the miniboss's crown above any helmet or miner's hat.
        float head = Mathf.Max(b.size.x, 0.3f * b.size.z), hatLift = 0f;
        if (gear != null) {
            var (fwdOff, upOff, scale) = Anchor(gear);
            Enemies.Wear(go.transform, gear, TopAt(mesh, fwdOff) - Vector3.up * upOff * b.size.y, head * scale);
            if (gear == "Helmet" || gear == "MinerHat")
                hatLift = (gear == "Helmet" ? 0.4f : 0.55f) * head;
        }
        // The crown sits at the helmet's spot, lifted 0.4 head widths over a helmet or 0.55 over a
        // miner's hat.
        if (elite) Enemies.Wear(go.transform, "Crown", TopAt(mesh, Anchor("Helmet").fwd) + Vector3.up * hatLift, head * 0.7f);

        return true;
    }

    // The scale and position that lay `fwd` along our Z and `up` along Y,
    // sized to the game mesh's length and lifted slightly.
    public static (Vector3 scale, Vector3 pos) Fit(Vector3 fwd, Vector3 up, Bounds game, Bounds ours, Vector3 shape) {
        // Local X is up × fwd, as in Quaternion.LookRotation, so the model's scaled centre maps
        // onto side, up and fwd. Example: game size (1,0.5,2) with fwd (0,0,1) gives target 2; a
        // model 4 long gives sx 0.5, shape (1,1,1) keeps scale 0.5 on every axis, and the lift is
        // 0.06.
        var side = Vector3.Cross(up, fwd);
        float target = Mathf.Abs(Vector3.Dot(game.size, fwd));
        float sx = target / Mathf.Max(0.01f, ours.size.z);
        var scale = new Vector3(sx * shape.z / shape.x, sx * shape.z / shape.y, sx);
        var anchor = Vector3.Scale(ours.center, scale);
        return (scale, game.center - (side * anchor.x + up * anchor.y + fwd * anchor.z) + up * (0.03f * target));
    }

    // The dominant axis of `v`, as a unit vector with its sign.
    public static Vector3 Snap(Vector3 v) {
        float ax = Mathf.Abs(v.x), ay = Mathf.Abs(v.y), az = Mathf.Abs(v.z);
        // Ties go to X, then Y; a zero vector gives (1,0,0), since Mathf.Sign(0) is 1.
        if (ax >= ay && ax >= az) return new Vector3(Mathf.Sign(v.x), 0, 0);
        if (ay >= az)             return new Vector3(0, Mathf.Sign(v.y), 0);
        return new Vector3(0, 0, Mathf.Sign(v.z));
    }

    // The uppermost vertex of one cross-section of `m` at `along`.
    static Vector3 TopAt(Mesh m, float along) {
        if (!Verts.TryGetValue(m, out var vs)) Verts[m] = vs = m.vertices;
        var b = m.bounds;
        float z = b.center.z + along * b.size.z, top = b.center.y;
        foreach (var v in vs)
            if (Mathf.Abs(v.z - z) < 0.06f * b.size.z && Mathf.Abs(v.x) > 0.02f && v.y > top) top = v.y;
        return new Vector3(0, top, z);
    }
}
