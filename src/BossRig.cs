/*
 * Turns a text description into a tree of transforms under a spawned boss. Each part gets a mesh,
 * and parts marked mirrored get an x-flipped copy. Dress reads the description with Read, refuses
 * it unless every part has both a normal and a "Hot" model, builds the nodes parent-first, and
 * hides the old renderers. Only after that does it add the boss's own behaviour class. Form later
 * swaps every node between the two models. AuraPoint samples the built nodes. Flipped meshes sit
 * in one static cache that every rig shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace BranoVo;

/// <summary>A boss built from movable parts instead of one mesh.
/// 
/// <para>The model is drawn from a small tree read from text
/// (<c>Boss&lt;kind&gt;.rig.txt</c>): a name, the part it shows, the part it
/// hangs from, where it hangs, and how it starts.</para></summary>
public class BossRig : MonoBehaviour
{
    /// <summary>the enemy a boss model is worn on, or null for none. Squadron and
    /// Glitch borrow another boss's rig. Eye and Steed take nothing.</summary>
    public static EnemyKind? ModelOf(EnemyKind k) => k switch
    {
        EnemyKind.Squadron => EnemyKind.Skyfish,
        EnemyKind.Glitch => EnemyKind.Voxel,
        EnemyKind.Steed or EnemyKind.Eye => null,
        _ => EnemyCatalog.IsBoss(k) ? k : null,
    };

    /// <summary>dress a spawned enemy as a rigged boss if it is one and there is a
    /// description for it. Returns the rig, or null if that boss has none - which
    /// is not an error: a boss without a description is drawn as it always was.</summary>
    public static BossRig? Dress(Transform root, EnemyKind kind)
    {
        // Calling Dress twice on the same root returns the first rig instead of building a second
        // one.
        if (root.GetComponent<BossRig>() is { } done) return done;
        if (ModelOf(kind) is not { } k || !File.Exists(AssetPath($"Boss{k}.rig.txt"))) return null;
        var nodes = Read(AssetPath($"Boss{k}.rig.txt"));
        // Both the normal and the "Hot" model are checked for every part up front, so Form can
        // later swap any node to either form.
        if (nodes.Count == 0 || nodes.Any(n => !File.Exists(AssetPath(n.Part + ".obj")) || !File.Exists(AssetPath(n.Part + "Hot.obj")))) return null;
        // The behaviour class is looked up by name as Boss plus the model kind, in this assembly;
        // if no such MonoBehaviour exists, nothing is built.
        var type = typeof(BossRig).Assembly.GetType("BranoVo.Boss" + k);
        if (type == null || !typeof(MonoBehaviour).IsAssignableFrom(type)) return null;

        var rs = root.GetComponentsInChildren<Renderer>()
            .Where(r => r is not ParticleSystemRenderer).ToList();
        // The rig takes the layer of the first non-particle renderer, so it draws and collides
        // like the mesh it replaces.
        var layer = rs.Count > 0 ? rs[0].gameObject.layer : root.gameObject.layer;
        var top = new GameObject($"Boss{k}Rig").transform;
        top.SetParent(root, false);
        // a rig is drawn at the model's own size - shrink it back to the enemy's scale
        top.localScale = Vector3.one / EnemyCatalog.Of(k).Scale;
        top.gameObject.layer = layer;
        var r = root.gameObject.AddComponent<BossRig>();
        r.Top = top;

        foreach (var n in nodes)
        {
            n.T = new GameObject(n.Name).transform;
            // A parent is found only among nodes already built, so the description must list each
            // parent above its children or the dictionary lookup throws; a duplicate name makes
            // later children attach to the last node with that name.
            n.T.SetParent(n.Parent is "-" ? top : r._named[n.Parent].T, false);
            n.T.gameObject.layer = layer;
            n.T.localPosition = n.At;
            n.T.localRotation = n.Rest;
            n.Model = Models.Attach(n.Part, n.T, Vector3.one, Vector3.zero);
            if (n.Mirrored) Mirror(n.Model);
            r.Nodes.Add(n);
            r._named[n.Name] = n;
        }
        // the old mesh stays where it is; it is simply not shown
        foreach (var m in rs) m.forceRenderingOff = true;
        BossLooks.FitCollider(root, top);
        // The behaviour is added last; Unity runs its Awake inside AddComponent, and by then the
        // rig and all its nodes already exist.
        root.gameObject.AddComponent(type);
        return r;
    }

    /// <summary>a rig node, by name</summary>
    public Node? this[string name] => _named.TryGetValue(name, out var n) ? n : null;

    /// <summary>read a rig description. A node is "Name Part Parent X Y Z Rx Ry Rz
    /// Rw Mirrored"; <c>-</c> for the parent is the root. Lines starting with
    /// <c>#</c> and lines with fewer than eleven fields are skipped.</summary>
    public static List<Node> Read(string path)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var ns = new List<Node>();
        foreach (var t in File.ReadLines(path))
        {
            // A null separator array splits on any whitespace, and empty entries are dropped, so
            // runs of spaces or tabs count as one gap.
            var q = t.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            // Numbers are parsed only for lines that pass the field test, and a malformed number
            // there throws instead of skipping the line.
            float F(int i) => float.Parse(q[i], inv);
            if (q.Length >= 11 && !q[0].StartsWith("#"))
                ns.Add(new Node
                {
                    Name = q[0], Part = q[1], Parent = q[2],
                    At = new Vector3(F(3), F(4), F(5)),
                    Rest = new Quaternion(F(6), F(7), F(8), F(9)),
                    Mirrored = q[10] == "1",
                });
        }
        return ns;
    }

    public Transform? Top { get; private set; }
    /// <summary>whether the second form is shown</summary>
    public bool Second { get; private set; }

    /// <summary>Swap in the second form by swapping each node's part.</summary>
    public void Form(bool second)
    {
        if (second == Second) return;
        Second = second;
        foreach (var n in Nodes)
        {
            Models.Swap(n.Model, n.Part + (second ? "Hot" : ""));
            if (n.Mirrored) Mirror(n.Model);
        }
    }

    /// <summary>a random point within the bounds of a random part of the boss</summary>
    public Vector3 AuraPoint()
    {
        // The integer overload of Range excludes its upper end, so every node can be picked.
        var n = Nodes[UnityEngine.Random.Range(0, Nodes.Count)];
        var b = n.Model.GetComponent<Renderer>().bounds;
        // For example, centre (0,1,0), extents (1,2,1) and random factors (0.5,-1,0) give
        // (0.5,-1,0), a point inside the part's world-space box.
        return b.center + Vector3.Scale(b.extents,
            new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)));
    }

    /// <summary>a rotation of <c>deg</c> about a unit axis</summary>
    public static Quaternion Turn(Vector3 axis, float deg)
    {
        axis = axis.normalized;
        // Uses the half angle: 90 degrees about y gives (0, 0.7071, 0, 0.7071).
        var h = deg * Mathf.Deg2Rad * 0.5f; var s = Mathf.Sin(h);
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(h));
    }
    /// <summary>the same rotation as seen in a mirror that flips x</summary>
    public static Quaternion Mirror(Quaternion q) => new Quaternion(q.x, -q.y, -q.z, q.w);

    /// <summary>The mesh mirrored in x: every triangle reversed and the horizontal
    /// position flipped. Cached per source mesh.</summary>
    public static Mesh Mirrored(Mesh m)
    {
        // The extra truth test rebuilds the copy if Unity has destroyed the cached mesh.
        if (Mirrors.TryGetValue(m, out var got) && got) return got;
        var r = UnityEngine.Object.Instantiate(m);
        r.name = m.name + "Right";
        r.SetVertices(m.vertices.Select(v => new Vector3(-v.x, v.y, v.z)).ToList());
        for (int s = 0; s < m.subMeshCount; s++)
            r.SetTriangles(m.GetTriangles(s).Reverse().ToArray(), s);
        // The normals are rebuilt from the flipped positions, because the copied normals still
        // point the old way in x.
        r.RecalculateNormals();
        r.RecalculateBounds();
        return Mirrors[m] = r;
    }
    static void Mirror(GameObject model)
    {
        var f = model.GetComponent<MeshFilter>();
        if (f && f.sharedMesh) f.sharedMesh = Mirrored(f.sharedMesh);
    }

    public readonly List<Node> Nodes = new();
    readonly Dictionary<string, Node> _named = new();

    /// <summary>
    /// This cache is keyed by source mesh and shared by all rigs, so each part is flipped only
    /// once, however often forms are swapped.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> Mirrors = new();
    /// <summary>
    /// When Models.Dir is null, the path is just the file name.
    /// </summary>
    internal static string AssetPath(string name) => Path.Combine(Models.Dir ?? "", name);

    /// <summary>one part's place in the tree and its starting pose</summary>
    public sealed class Node
    {
        public string Name, Part, Parent;
        public Vector3 At;
        public Quaternion Rest;
        public bool Mirrored;
        /// <summary>
        /// T and Model stay null after Read; Dress fills them in when it builds the node.
        /// </summary>
        public Transform? T;
        public GameObject? Model;
    }

    /// <summary>the boss's own reactions to effect events</summary>
    public interface IMoves
    {
        void Move(FxEvent e);
    }

    /// <summary>one pose: a rotation of the whole body, and a rotation and
    /// position for each part</summary>
    public struct Moment
    {
        public string Name;
        public Quaternion Root;
        public Quaternion[] Turn;
        public Vector3[] At;
    }
}
