using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BranoVo
{
    // Puts the Foe* models onto the vanilla drip-fish bodies of the enemies and hides the
    // vanilla meshes, instead of building new enemy prefabs.
    public static class FoeBodies
    {
        // Vertex arrays cached per mesh, keyed on the Mesh itself.
        static readonly Dictionary<Mesh, Vector3[]> Verts = new Dictionary<Mesh, Vector3[]>();

        // Minis share the Splitter's model.
        public static string ModelOf(EnemyKind k) => "Foe" + (k == EnemyKind.Mini ? EnemyKind.Splitter : k).ToString();

        static readonly Color Gilt = new Color(0.98f, 0.80f, 0.32f);

        public static bool Dress(Transform root, EnemyKind kind, bool elite, string gear)
        {
            var model = ModelOf(kind);
            if (!File.Exists(Path.Combine(Models.Dir ?? "", model + ".obj"))) return false;

            // The drip-fish mesh the model is fitted to: the one named "DripFish" if present,
            // otherwise the first DripFish* mesh. All of their renderers get hidden.
            MeshFilter src = null; var srcs = new List<Renderer>();
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh && mf.sharedMesh.name.StartsWith("DripFish"))
                {
                    if (!src || mf.sharedMesh.name == "DripFish") src = mf;
                    var r = mf.GetComponent<Renderer>();
                    if (r != null) srcs.Add(r);
                }
            if (!src) return false;

            var st = src.transform;
            var fwd = Snap(st.InverseTransformDirection(root.forward));
            var up = Snap(st.InverseTransformDirection(root.up));
            var head = Models.Attach(model, st, Vector3.one * 0.5f);
            var fm = head.GetComponent<MeshFilter>().sharedMesh;

            var (scale, offset) = Fit(fwd, up, src.sharedMesh.bounds, fm.bounds, Enemies.ShapeOf(kind));
            head.transform.localRotation = Quaternion.LookRotation(fwd, up);
            head.transform.localScale = scale;
            head.transform.localPosition = offset;
            foreach (var r in srcs) r.forceRenderingOff = true;

            var hr = head.GetComponent<Renderer>();
            // Elites get every colour that isn't near black tinted towards gilt.
            if (elite)
            {
                var cols = Models.ColorsOf(hr);
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i].maxColorComponent > 0.1f) Models.Recolor(hr, i, Color.Lerp(cols[i], Gilt, 0.45f));
            }

            // Gear is sized and placed in the model's own mesh space.
            var half = fm.bounds;
            var cap = Mathf.Max(half.size.x, 0.3f * half.size.z);
            float faceUp = 0;

            if (gear != null)
            {
                var seat = Anchor(gear);
                Enemies.Wear(head.transform, gear,
                    TopAt(fm, seat.along) - Vector3.up * seat.droop * half.size.y, cap * seat.size);
                if (gear == "Helmet" || gear == "MinerHat")
                    faceUp = (gear == "Helmet" ? 0.4f : 0.55f) * cap;
            }
            if (elite)
                Enemies.Wear(head.transform, "Crown", TopAt(fm, 0.27f) + Vector3.up * faceUp, cap * 0.7f);
            return true;
        }

        // Where each piece of gear sits along the body, how far it droops below the top,
        // and its size relative to the body's width.
        static (float along, float droop, float size) Anchor(string gear) => gear switch
        {
            "Helmet" or "MinerHat" => (0.27f, 0.04f, 1f),
            "ShieldBoard" => (0.33f, 0f, 1f),
            "ThiefSack" => (-0.12f, 0.02f, 1f),
            "Shell" => (0f, 0.12f, 1f),
            "HealerStaff" => (0.30f, 0.02f, 1.5f),
            _ => (0f, 0.03f, 1f),
        };

        // The scale that matches the model's length to the game mesh along the body's axis,
        // stretched to the kind's shape, and the offset that puts its middle on the game
        // mesh's middle, raised slightly.
        public static (Vector3 scale, Vector3 offset) Fit(Vector3 fwd, Vector3 up, Bounds game, Bounds ours, Vector3 shape)
        {
            var right = Vector3.Cross(up, fwd);
            var len = Mathf.Abs(Vector3.Dot(game.size, fwd));
            var k = len / Mathf.Max(0.01f, ours.size.z);
            var scale = new Vector3(k * shape.z / shape.x, k * shape.z / shape.y, k);
            var c = Vector3.Scale(ours.center, scale);
            return (scale, game.center - (right * c.x + up * c.y + fwd * c.z) + up * (0.03f * len));
        }

        // Snaps a direction to its dominant axis.
        public static Vector3 Snap(Vector3 v)
        {
            float ax = Mathf.Abs(v.x), ay = Mathf.Abs(v.y), az = Mathf.Abs(v.z);
            if (ax >= ay && ax >= az) return new Vector3(Mathf.Sign(v.x), 0, 0);
            if (ay >= az) return new Vector3(0, Mathf.Sign(v.y), 0);
            return new Vector3(0, 0, Mathf.Sign(v.z));
        }

        // The top of the mesh at a chosen place along its body, as a fraction of its length
        // from the centre.
        static Vector3 TopAt(Mesh m, float along)
        {
            if (!Verts.TryGetValue(m, out var vs)) Verts[m] = vs = m.vertices;
            var b = m.bounds;
            float z = b.center.z + along * b.size.z;
            float top = b.center.y;
            foreach (var p in vs)
                if (Mathf.Abs(p.z - z) < 0.06f * b.size.z && Mathf.Abs(p.x) > 0.02f && p.y > top) top = p.y;
            return new Vector3(0, top, z);
        }
    }
}
