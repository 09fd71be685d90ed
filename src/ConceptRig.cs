/*
 * Gives one placed turret its animated model and its shot effects. Make adds the component, builds
 * the Head and Kick nodes and calls Set, which looks up the slot for a level and branch and, on a
 * new model, runs Build to make one node per moving part and merge the motionless base parts into
 * one mesh. Game events arrive through Play: the turret's own shot kind is queued, and Drain
 * releases each shot once the gun is within its cone or a short wait runs out, while other kinds
 * go to the hook. Every frame Update runs timers, steers Yaw and Pitch, poses the parts, drains
 * the queue and plays glow, fly-in and shard animations. Hook timers, hook state and props belong
 * to the current model and are dropped whenever it is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace BranoVo
{
    /// <summary>
    /// What one deployed concept turret runs. Every turret on the map has one,
    /// and it is this object, not the Turrets coroutine, that decides
    /// what a shot looks like, what the gun tracks, and how it breaks.
    ///
    /// The model is made of named parts. Each part declares its own transform,
    /// so a barrel can spin around its axis, a gorilla can punch forward, a
    /// mortar tube lifts on a hinge. Meshes reuse the blob models Models
    /// already holds, so the look stays consistent with the rest of the mod.
    ///
    /// Visual only. Targeting, damage and the network still belong to the
    /// game: Turrets keeps doing that, and asks us only where the gun
    /// should point and what a hit should look like.
    /// </summary>
    public class ConceptRig : MonoBehaviour
    {
        /// <summary>
        /// Seconds a recoil jolt takes to reach full travel in Jolt1, before its recovery of length
        /// back begins; it is also used as the small height the ground rings are placed at.
        /// </summary>
        internal const float Rise = 0.02f;

        #region State

        /// <summary>
        /// The public ones the screens and the service ledger read.
        /// </summary>
        public PieceType Type { get; private set; }
        /// <summary>
        /// Set writes Level and Branch before it knows whether a slot exists, so they can name a
        /// level that has no model data; a Still rig is always level 1, branch 0.
        /// </summary>
        public int Level { get; private set; }
        public int Branch { get; private set; }
        /// <summary>
        /// Set compares this by reference to decide whether a level needs a new model or only shows
        /// more parts of the current one.
        /// </summary>
        public ConceptSlotData Slot { get; private set; }
        public string Key => Slot?.Key;
        /// <summary>
        /// Null when the slot's model data or its meshes are missing; Update, Play and Pose then do
        /// nothing.
        /// </summary>
        public ConceptModelData Model { get; private set; }
        /// <summary>
        /// Chosen once in Make from the piece type and never replaced, so it survives every
        /// rebuild.
        /// </summary>
        public ConceptHook Hook { get; private set; }
        /// <summary>
        /// Refreshed on every Set from Catalog.Turret, even when the level has no slot; Interval
        /// and InRange read it.
        /// </summary>
        public Catalog.TurretStats Stats { get; private set; }
        /// <summary>
        /// A Still rig is pinned to level 1, merges none of its parts, skips hook setup, and
        /// ignores events and frames.
        /// </summary>
        public bool Still { get; private set; }
        public Transform Root => transform;

        /// <summary>
        /// Degrees about the up axis relative to the turret root, with zero looking along local +z,
        /// the same convention Dir and Want use.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// Current yaw rate in degrees per second, eased toward a capped target rate by AimStep and
        /// zeroed by Snap and Build.
        /// </summary>
        public float YawV;
        /// <summary>
        /// Absolute pitch in degrees; TiltTurn turns the Tilt node only by how far this is from
        /// Model.Raised, and Build resets it to that rest value.
        /// </summary>
        public float Pitch;
        /// <summary>
        /// Pitch rate in degrees per second, driven only while the model has a Tilt node.
        /// </summary>
        public float PitchV;
        public Func<Vector3> TetherFrom;

        /// <summary>
        /// The whole upper body under one root, so the gun turn is one
        /// rotation. PieceObject parents
        /// shots and lights here, so firing from Head sets out where the
        /// muzzle is rather than where the tower is standing.
        /// </summary>
        public Transform Head { get; private set; }

        /// <summary>
        /// The recoil node: the whole gun kicks back on it, and every part
        /// re-derives its own pose on top of it each frame.
        /// </summary>
        public Transform KickNode { get; private set; }

        /// <summary>
        /// The node the gun tilts on, sitting on KickNode at the model's
        /// pivot. Null on a model without a pivot.
        /// </summary>
        public Transform Tilt { get; private set; }
        /// <summary>
        /// Sits under Tilt at minus the pivot, so gun parts keep the positions the model authored
        /// while Tilt turns them about the pivot.
        /// </summary>
        public Transform TiltIn { get; private set; }

        /// <summary>
        /// True when any part is not a base part; without it the yaw is set directly each frame and
        /// shots never wait for the gun.
        /// </summary>
        public bool Turns { get; private set; }

        /// <summary>
        /// Every timer, fire time and animation start in the rig is compared against this clock.
        /// </summary>
        public float T => Time.time;

        /// <summary>
        /// When lane k last fired, -9 if it never has.
        /// </summary>
        public float LastFire(int k = 0) => _lastFire[Mathf.Clamp(k, 0, 15)];

        /// <summary>
        /// Set only by a main shot in Play, and cleared by AimStep once it leaves the foe list or
        /// nothing has been seen for Track seconds.
        /// </summary>
        public Transform Target { get; private set; }
        /// <summary>
        /// Incremented by every Shoot and used modulo the muzzle count, so muzzles take turns;
        /// reset to zero by Clear.
        /// </summary>
        public int NextMuzzle { get; private set; }

        /// <summary>
        /// Stats.Interval with a fallback of one second, halved while Turrets.OverclockUntil is
        /// still ahead: an interval of 0.8 becomes 0.4 during overclock.
        /// </summary>
        public float Interval => (Stats.Interval > 0 ? Stats.Interval : 1f)
            * (T < Turrets.OverclockUntil ? 0.5f : 1f);
        /// <summary>
        /// Based on lane 0 only.
        /// </summary>
        public float NextFire => LastFire() + Interval;

        /// <summary>
        /// The pitch the gun rests at, zero without a model.
        /// </summary>
        public float Raised => Model?.Raised ?? 0f;
        /// <summary>
        /// The recoil node's z offset, which KickAt keeps at zero or below.
        /// </summary>
        public float KickZ => KickNode ? KickNode.localPosition.z : 0f;

        /// <summary>
        /// One slot per lane; LastFire clamps any lane into 0 to 15, so lanes above 15 share the
        /// last slot. Starting at -9 makes every lane read as long idle.
        /// </summary>
        readonly float[] _lastFire = Enumerable.Repeat(-9f, 16).ToArray();

        /// <summary>
        /// Every named part of the current model.
        /// </summary>
        public IReadOnlyList<ConceptPart> Parts => _parts;

        /// <summary>
        /// Kept in the model's part order; Pose, Shade and the upgrades walk it.
        /// </summary>
        readonly List<ConceptPart> _parts = new();
        /// <summary>
        /// Lookup by part name; a later part with the same name replaces the earlier entry.
        /// </summary>
        readonly Dictionary<string, ConceptPart> _named = new();

        /// <summary>
        /// Null for a null or unknown name, which the callers below treat as the turret root.
        /// </summary>
        public ConceptPart Part(string name)
            => name != null && _named.TryGetValue(name, out var p) ? p : null;

        /// <summary>
        /// An empty array rather than null without a model, so callers can count and index it
        /// directly.
        /// </summary>
        public IReadOnlyList<ConceptMuzzleData> MuzzleData =>
            Model?.Muzzles ?? System.Array.Empty<ConceptMuzzleData>();

        /// <summary>
        /// Ship-space local coordinates for one of our authored models:
        /// the geometry is authored right-handed and flipped to the
        /// game's flipped-Z ship, so a right/forward/up triple maps to
        /// x = -right, y = up, z = -forward.
        /// </summary>
        public static Vector3 V3(float x, float y, float z) => new Vector3(-x, z, -y);

        /// <summary>
        /// Where a point a part is holding in a pose lands.
        /// </summary>
        public Vector3 At(string n, Vector3 p)
        {
            // An unknown part, or a part with no node of its own (merged into the still mesh or
            // broken off), resolves against the root.
            var q = Part(n);
            // The node sits at the part's hinge, so the hinge is subtracted first: with hinge
            // (0,1,0), a point at (0,1.5,0) is (0,0.5,0) in node space.
            return q == null ? Root.TransformPoint(p)
                : q.Node ? q.Node.TransformPoint(p - q.Data.Hinge) : Root.TransformPoint(p);
        }

        /// <summary>
        /// Where a direction a part is holding in a pose points.
        /// </summary>
        public Vector3 Turn(string n, Vector3 d)
        {
            // Unlike At there is no hinge to subtract, since a direction does not depend on where
            // the node sits.
            var q = Part(n);
            return q?.Node ? q.Node.TransformDirection(d) : Root.TransformDirection(d);
        }

        /// <summary>
        /// A named part's bounds.
        /// </summary>
        public Bounds Box(string n)
        {
            var q = Part(n);
            // An unknown part falls back to the whole model's box, and to an empty default with no
            // model.
            return q != null ? q.Data.Box : (Model?.Box ?? default);
        }

        /// <summary>
        /// Every muzzle posed at this moment, in the model's muzzle order.
        /// </summary>
        public ConceptMuzzle[] Muzzles() =>
            MuzzleData.Select(Posed).ToArray();

        public ConceptMuzzle? Muzzle(string part)
        {
            // Only the first muzzle listed on the part is used; null when the part holds none.
            var z = MuzzleData.FirstOrDefault(m => m.Part == part);
            return z != null ? Posed(z) : (ConceptMuzzle?)null;
        }

        /// <summary>
        /// Dir is normalised so the authored length of a muzzle direction never matters.
        /// </summary>
        ConceptMuzzle Posed(ConceptMuzzleData z) => new ConceptMuzzle
        {
            Part = z.Part,
            From = At(z.Part, z.P),
            Dir = Turn(z.Part, z.D).normalized,
        };

        /// <summary>
        /// When the part holding muzzle <paramref name="i"/> last fired,
        /// -9 if it never has.
        /// </summary>
        public float MuzzleLastFire(int i)
        {
            // An index outside the muzzle list reads the same as a muzzle that never fired.
            if (i < 0 || i >= MuzzleData.Count)
            {
                return -9f;
            }
            // The time is kept on the holding part, so muzzles on one part share it.
            return Part(MuzzleData[i].Part)?.LastFire ?? -9f;
        }

        /// <summary>
        /// Where a named part is right now, shake and recoil included. Falls
        /// back to the rest pose when the part is unknown or has no renderer.
        /// </summary>
        public Bounds Bounds(string n)
        {
            var q = Part(n);
            // A live renderer gives the posed bounds this frame; otherwise the rest box is carried
            // into world space by the root alone.
            if (q?.Renderer)
            {
                return q.Renderer.bounds;
            }
            var b = Box(n);
            var w = new Bounds(Root.TransformPoint(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                w.Encapsulate(Root.TransformPoint(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            }
            return w;
        }

        /// <summary>
        /// A copy of one material's triangles of a part, worn with another
        /// material and riding the part, which is how a part takes on
        /// another look.
        /// </summary>
        public GameObject CopyOf(string n, string material, Material m)
        {
            // Null when the part is unknown, there is no model, or no mesh is registered under the
            // part's name.
            var q = Part(n);
            var all = Model != null ? ConceptData.Parts(Model) : null;
            if (q == null || all == null || !all.TryGetValue(n, out var p))
            {
                return null;
            }
            // The material name's position in the part's names list is the sub-mesh index to copy.
            int i = System.Array.IndexOf(p.Names, material);
            if (i < 0)
            {
                return null;
            }
            // Cached per source mesh and sub-mesh index for every rig; an entry whose mesh has
            // been destroyed is built again.
            if (!Copies.TryGetValue((p.Mesh, i), out var mesh) || !mesh)
            {
                Copies[(p.Mesh, i)] = mesh = Submesh(p.Mesh, i);
            }
            var go = new GameObject("Copy." + n + "." + material);
            go.layer = Root.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Parented like the part's own model, offset by minus the hinge, so it lines up with
            // the part and follows its pose; with no part node it sits at the root.
            go.transform.SetParent(q.Node ? q.Node : Root, false);
            go.transform.localPosition = q.Node ? -q.Data.Hinge : Vector3.zero;
            // Registering it as a prop means Clear destroys it when the model is rebuilt.
            return Add(go);
        }

        /// <summary>
        /// Static, so rigs of the same model share copied meshes across rebuilds.
        /// </summary>
        static readonly Dictionary<(Mesh, int), Mesh> Copies = new();

        /// <summary>
        /// One material's triangles as their own mesh. Its vertices go out a
        /// hair along their normals so a glow layered over the part it came
        /// from wins the depth test without being told to.
        /// </summary>
        static Mesh Submesh(Mesh src, int sub)
        {
            // Only the triangles of the chosen sub-mesh are read; their vertices are copied once
            // each and re-indexed.
            var v = src.vertices;
            var nv = src.normals;
            var tris = src.GetTriangles(sub);
            var map = new Dictionary<int, int>();
            var vs = new List<Vector3>();
            var ns = new List<Vector3>();
            var ts = new int[tris.Length];
            for (int i = 0; i < tris.Length; i++)
            {
                // Indices are compacted in order of first use: triangles 5, 9, 5 become vertices
                // v5 and v9 and indices 0, 1, 0.
                if (!map.TryGetValue(tris[i], out int idx))
                {
                    map[tris[i]] = idx = vs.Count;
                    // Normals are trusted only when there is one per vertex; without them the
                    // vertices are not pushed out and no normals are set.
                    bool smooth = nv.Length == v.Length;
                    vs.Add(v[tris[i]] + (smooth ? nv[tris[i]] * 0.002f : Vector3.zero));
                    if (smooth)
                    {
                        ns.Add(nv[tris[i]]);
                    }
                }
                ts[i] = idx;
            }
            var m = new Mesh { name = src.name + "." + sub };
            // Sixteen-bit indices cannot address this many vertices, so the copy switches to
            // 32-bit ones.
            if (vs.Count > 65000)
            {
                m.indexFormat = IndexFormat.UInt32;
            }
            m.SetVertices(vs);
            // Normals are written only when every copied vertex received one.
            if (ns.Count == vs.Count)
            {
                m.SetNormals(ns);
            }
            m.SetTriangles(ts, 0);
            // Bounds are recomputed because the vertices were moved out along their normals.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A world-space direction from a yaw and a pitch, the way the gun is
        /// held. Both in degrees, like the editor's sliders.
        /// </summary>
        public Vector3 Dir(float yaw, float pitch = 0f)
        {
            // Yaw turns away from local +z toward +x and pitch raises toward +y: yaw 90 with pitch
            // 0 gives local (1,0,0) before it is carried into world space.
            float y = yaw * Mathf.Deg2Rad, p = pitch * Mathf.Deg2Rad;
            return Root.TransformDirection(new Vector3(
                Mathf.Sin(y) * Mathf.Cos(p), Mathf.Sin(p), Mathf.Cos(y) * Mathf.Cos(p)));
        }

        /// <summary>
        /// The gun's eye: on the turret's axis, at the height aiming is
        /// measured from.
        /// </summary>
        public Vector3 Eye => Root.TransformPoint(new Vector3(0f, _eyeY, 0f));

        /// <summary>
        /// Unity's shared random value in the range 0 to 1, used for every random choice in the
        /// effects.
        /// </summary>
        public float Rand() => UnityEngine.Random.value;

        /// <summary>
        /// The enemies this turret can shoot at right now.
        /// </summary>
        public IEnumerable<Transform> Foes() =>
            ConceptFx.FoesNow().Where(f => f && InRange(f.position));

        /// <summary>
        /// A full 3D distance from any point, unlike InRange, which ignores height and measures
        /// from the root.
        /// </summary>
        public IEnumerable<Transform> Near(Vector3 p, float r) =>
            ConceptFx.FoesNow().Where(f => f && (f.position - p).sqrMagnitude <= r * r);

        public bool InRange(Vector3 p)
        {
            // Height is dropped so range is measured flat on the ground.
            var d = p - Root.position;
            d.y = 0;
            // A range of zero or less falls back to 20.
            float r = Stats.Range > 0 ? Stats.Range : 20f;
            // Inner and outer bounds are both inclusive: with Range 10 and MinRange 2, a point 1
            // away is out and one 2 away is in.
            return d.sqrMagnitude <= r * r && d.sqrMagnitude >= Stats.MinRange * Stats.MinRange;
        }

        /// <summary>
        /// The height aiming is measured from; 1 until Build derives it from the model.
        /// </summary>
        float _eyeY = 1f;

        /// <summary>
        /// Timers and state a hook keeps for the current model, cleared when
        /// the model is rebuilt.
        /// </summary>
        readonly List<(float t, Action fn)> _timers = new();
        /// <summary>
        /// One instance per state type, made on first request by State and dropped when the model
        /// is rebuilt.
        /// </summary>
        readonly Dictionary<Type, object> _state = new();
        /// <summary>
        /// Hook timers run in RunTimers after the upgrade timers and are cleared on rebuild, so
        /// none outlives the model it was set for.
        /// </summary>
        public void After(float s, Action fn) => _timers.Add((T + s, fn));
        public TState State<TState>() where TState : class, new()
        {
            if (!_state.TryGetValue(typeof(TState), out var s))
            {
                _state[typeof(TState)] = s = new TState();
            }
            return (TState)s;
        }
        /// <summary>
        /// Destroyed by Clear when the model is rebuilt.
        /// </summary>
        readonly List<GameObject> _props = new();

        /// <summary>
        /// Parented under the rig root so it shares a lifetime with the turret
        /// and so IsProp skips it - it must not be destroyed as scenery.
        /// </summary>
        public GameObject Add(GameObject go)
        {
            // A null or destroyed object is handed back untouched.
            if (!go)
            {
                return go;
            }
            // An object that already has a parent keeps it; a loose one moves under the root,
            // keeping its world position.
            if (!go.transform.parent)
            {
                go.transform.SetParent(Root, true);
            }
            // The marker is added only once, however often the object is added.
            if (!go.GetComponent<ConceptProp>())
            {
                go.AddComponent<ConceptProp>();
            }
            _props.Add(go);
            return go;
        }

        /// <summary>
        /// Where the editor's aim ball is, this frame. Null with the gizmo
        /// off, after which the rig tracks a target again.
        /// </summary>
        public void AimAt(Vector3? at) => _aimAt = at;

        /// <summary>
        /// While set it wins over the tracked target in AimPoint, but not over a shot that is
        /// waiting on the gun.
        /// </summary>
        Vector3? _aimAt;

        /// <summary>
        /// The two most recent kick times, so a second kick does not cut the first one's recovery
        /// short.
        /// </summary>
        float _kick0 = -9f, _kick1 = -9f;

        /// <summary>
        /// The newer time shifts down: kicks at 1.0 and 1.05 leave the pair at 1.0 and 1.05, and a
        /// third at 1.1 drops 1.0.
        /// </summary>
        public void Kick() { _kick0 = _kick1; _kick1 = T; }

        /// <summary>
        /// Kicks every recoiling part that no muzzle drives; a part holding a
        /// muzzle recoils when its own muzzle fires.
        /// </summary>
        public void Recoil()
        {
            // Parts holding a muzzle are skipped, since Shoot fires the holder of the muzzle it
            // used.
            foreach (var p in _parts)
            {
                if (p.Data.Recoil > 0 && !p.Muzzled)
                {
                    p.Fire(T);
                }
            }
        }

        /// <summary>
        /// Puts a rig on a placed piece, at level one.
        /// </summary>
        public static ConceptRig Make(GameObject piece, PieceType type, bool still)
        {
            // Head and Kick must exist before Set, because Build parents parts and the tilt nodes
            // under them.
            var r = piece.AddComponent<ConceptRig>();
            r.Type = type;
            r.Still = still;
            r.Hook = ConceptHook.For(type);
            r.Head = Node("Head", piece.transform);
            r.KickNode = Node("Kick", r.Head);
            // Not live, so the first model is built without breaking anything or playing upgrade
            // effects.
            r.Set(1, 0, live: false);
            return r;
        }

        /// <summary>
        /// New nodes take their parent's layer, so renderers hung under them draw on the turret's
        /// layer.
        /// </summary>
        static Transform Node(string name, Transform parent)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.gameObject.layer = parent.gameObject.layer;
            return t;
        }

        /// <summary>
        /// The rig of a deployed turret, looked up from the id PieceObject
        /// keeps for its object.
        /// </summary>
        public static ConceptRig Of(int pieceId)
        {
            // Null when there is no build system, no object for the id, or no rig on it.
            var go = BuildSystem.Instance ? BuildSystem.Instance.PieceObject(pieceId) : null;
            return go ? go.GetComponent<ConceptRig>() : null;
        }

        /// <summary>
        /// The level the model is for, and the branch. A new model is rebuilt,
        /// breaking the old one when it is a live upgrade; within a model the
        /// level only decides which parts are shown.
        /// </summary>
        public void Set(int level, int branch, bool live)
        {
            // A Still rig is always shown at level 1 on branch 0, with no upgrade effects.
            if (Still)
            {
                level = 1;
                branch = 0;
                live = false;
            }
            // Level, Branch and Stats are updated even when this level has no slot, and then the
            // current model is left as it was.
            var slot = ConceptData.Slot(Type, level, branch);
            int was = Level;
            Level = level;
            Branch = branch;
            Stats = Catalog.Turret(Type, level, branch);
            if (slot == null)
            {
                return;
            }

            // A new slot object means a new model; the same slot at another level only changes
            // which parts show.
            bool newModel = !ReferenceEquals(slot, Slot);
            // Upgrade effects play only for a one-level step from a built model: 4 to 5 is live, 4
            // to 6 is not.
            live &= Slot != null && Model != null && level == was + 1;
            // Flights in progress are landed and old shards removed before anything new breaks or
            // is built; the old box is kept for Promote's column height.
            EndAnims();
            var oldBox = Model?.Box ?? default;

            if (newModel)
            {
                if (live)
                {
                    // Break must run before Build: it detaches the parts still shown as shards and
                    // clears their nodes, so Build's Clear destroys only the rest.
                    Break();
                }
                Build(slot);
                if (Model == null)
                {
                    return;
                }
            }

            // Steps past the slot's first level: with slot level 3 at level 5, parts with step 0
            // to 2 show; a level below the slot's gives 0.
            int shown = level - Mathf.Min(slot.Level, level);
            foreach (var q in _parts)
            {
                q.Visible = q.Data.Step <= shown;
            }

            bool shoots = Catalog.Shoots(Type);
            // Maxed means level 20 or more; a shooting turret then overdrives, and any other
            // turret is marked maxed instead.
            _over = level >= 20 && shoots;
            _max = level >= 20 && !shoots;
            if (!live)
            {
                // Outside a live upgrade the charge is set at once; during one it keeps its old
                // value and Update eases it toward the new one.
                _chg = Charge(level);
            }
            else
            {
                if (newModel)
                {
                    Promote(oldBox);
                }
                else
                {
                    LevelUp(level);
                }
                if (level >= 20)
                {
                    if (shoots)
                    {
                        Overdrive();
                    }
                    else
                    {
                        Maxed();
                    }
                }
            }
            // Posing and shading now lets the new model show correctly on this frame rather than
            // the next.
            Pose(T);
            ShadeAll(T);
        }
        #endregion

        #region Build

        /// <summary>
        /// One material per colour pair, shared by the rig's parts and owned
        /// by the rig so it goes with it.
        /// </summary>
        readonly Dictionary<(Color, Color), Material> _matOf = new();
        /// <summary>
        /// Created on first use and holds every material this rig makes, which is how those
        /// materials go with the rig.
        /// </summary>
        Models.OwnMaterials _own;

        Material Mat(Color kd, Color ke)
        {
            // A cached material that has since been destroyed is made again.
            if (_matOf.TryGetValue((kd, ke), out var m) && m)
            {
                return m;
            }
            m = Models.Make(kd, ke);
            if (!_own)
            {
                _own = gameObject.AddComponent<Models.OwnMaterials>();
            }
            _own.Mats.Add(m);
            return _matOf[(kd, ke)] = m;
        }

        /// <summary>
        /// How far each group of parts starts from where it lands when it
        /// flies in: a lift, then a spread away from the group's centre.
        /// </summary>
        static readonly Dictionary<ConceptRole, (float, float)> Exploded = new()
        {
            [ConceptRole.Base] = (0f, 0.35f),
            [ConceptRole.Turn] = (0.3f, 0.2f),
            [ConceptRole.Gun] = (0.65f, 0.4f),
        };

        /// <summary>
        /// Clears the current model first, so hook state, props, streams and queued shots never
        /// carry over to a new one.
        /// </summary>
        void Build(ConceptSlotData slot)
        {
            Clear();
            Slot = slot;
            Model = ConceptData.Model(slot.Model);
            var all = Model != null ? ConceptData.Parts(Model) : null;
            if (Model == null || all == null)
            {
                // With no model data or meshes, Model stays null and the rig shows nothing until a
                // later Set finds a model.
                BuildSystem.Log?.LogWarning("Concept model " + slot.Model + " missing");
                Model = null;
                return;
            }
            if (Model.Pivot is Vector3 pivot)
            {
                // Two nodes stack on the recoil node: the outer one sits on the
                // pivot and turns, the inner one puts the parts back where the
                // model placed them.
                Tilt = Node("Tilt", KickNode);
                // The outer node sits on the pivot and turns; the inner node undoes the offset so
                // parts stay where the model placed them.
                Tilt.localPosition = pivot;
                TiltIn = Node("TiltIn", Tilt);
                TiltIn.localPosition = -pivot;
            }
            // Parts the hook claims are never merged, so the hook can still reach and move them.
            var own = Hook.OwnParts(slot.Key);
            var still = new List<Models.Part>();
            foreach (var pd in Model.Parts)
            {
                // Every part gets an entry, even without a mesh, so names resolve in At, Turn and
                // Box; such parts have no node.
                var cp = new ConceptPart(pd);
                _parts.Add(cp);
                _named[pd.Name] = cp;
                if (!all.TryGetValue(pd.Name, out var mesh))
                {
                    continue;
                }
                cp.Materials = mesh.Names;
                cp._kd = mesh.Colors;
                cp._ke = mesh.Emits;
                // Only a part that can never move, glow, step in later or be claimed by the hook
                // is merged, and a Still rig merges nothing.
                if (!Still && pd.Role == ConceptRole.Base && pd.Step == 0
                    && pd.Recoil == 0 && pd.Flicker == 0 && pd.Pulse == 0
                    && pd.Spin == null && pd.Joint == null
                    && mesh.Emits.All(e => e.maxColorComponent == 0)
                    && (own == null || !own.Contains(pd.Name)))
                {
                    // A merged part keeps no node, so At and Turn resolve it against the root and
                    // Pose skips it.
                    still.Add(mesh);
                    continue;
                }
                // Gun parts ride the Tilt node when the model has a pivot,
                // base parts the root, everything else the recoil node.
                cp.Node = Node("Part." + pd.Name, pd.Role == ConceptRole.Base ? Root
                    : pd.Role == ConceptRole.Gun && TiltIn ? TiltIn : KickNode);
                // The model is shifted by minus the hinge, so the node's own position is the hinge
                // and any rotation turns the part about it.
                cp.Model = Models.AttachPart(mesh, pd.Name, cp.Node, Mat, true);
                cp.Model.transform.localPosition = -pd.Hinge;
                cp.Renderer = cp.Model.GetComponent<Renderer>();
                // Each material's authored emission is captured once, so Shade can scale it rather
                // than overwrite it.
                cp._e0 = cp.Renderer.sharedMaterials
                    .Select(m => m && m.HasProperty(EmissionId) ? m.GetFloat(EmissionId) : 0f)
                    .ToArray();
            }
            if (still.Count > 0)
            {
                // The motionless parts go out as one merged mesh, so a base of
                // a dozen pieces is one renderer rather than a dozen.
                var merged = Models.MergeParts(Model.Name + ".Still:"
                    + string.Join(",", still.Select(m => m.Name)), still);
                // The merged mesh hangs straight off the root with no offset, and takes no yaw,
                // tilt or kick.
                Models.AttachPart(merged, "Part.Still", Root, Mat, true).transform.localPosition = Vector3.zero;
            }
            // Where each part starts its fly-in: spread out from its group's
            // centre and lifted by the group's own amount.
            foreach (var g in _parts.GroupBy(q => q.Role))
            {
                // The group's centre is the mean of its parts' box centres.
                var c = g.Aggregate(Vector3.zero, (s, q) => s + q.Data.Box.center) / g.Count();
                // The first value is the lift and the second the spread away from the group's
                // centre.
                var (over, sag) = Exploded[g.Key];
                foreach (var q in g)
                {
                    // A gun part 0.5 to the right of its group's centre starts 0.2 right and 0.65
                    // up from where it lands.
                    q._off = (q.Data.Box.center - c) * sag + Vector3.up * over;
                }
            }
            // The first muzzle on a part decides which way that part recoils.
            foreach (var z in Model.Muzzles)
            {
                // Only the first muzzle listed for a part sets its recoil direction, straight back
                // along that muzzle.
                var q = Part(z.Part);
                if (q != null && !q.Muzzled)
                {
                    q.Muzzled = true;
                    q.Back = -z.D.normalized;
                }
            }

            Turns = Model.Parts.Any(p => p.Role != ConceptRole.Base);
            // Eye height is the pivot's, else the mean muzzle height, else 80% of the box top:
            // muzzles at 1.2 and 1.6 put it at 1.4.
            _eyeY = Model.Pivot is Vector3 pt ? pt.y
                : Model.Muzzles.Length > 0 ? Model.Muzzles.Average(z => z.P.y)
                : Model.Box.max.y * 0.8f;
            // One past the highest part step after the slot's first level: slot level 10 with a
            // highest step of 4 gives 15, so levels 15 to 19 charge.
            _chargeFrom = slot.Level + (Model.Parts.Select(p => p.Step).DefaultIfEmpty(0).Max()) + 1;
            // The gun starts at rest, with both rates zeroed.
            Pitch = Model.Raised;
            YawV = PitchV = 0f;
            if (!Still)
            {
                // A throwing hook is logged and the model is kept as built.
                try
                {
                    Hook.Setup(this);
                }
                catch (Exception x)
                {
                    Warn($"{Type} {slot.Key} setup", x);
                }
            }
        }

        void Clear()
        {
            // Broken parts had their node cleared by Break and are skipped here; their shards run
            // out on their own.
            foreach (var p in _parts)
            {
                if (p.Node)
                {
                    Destroy(p.Node.gameObject);
                }
            }
            foreach (var o in _props)
            {
                if (o)
                {
                    Destroy(o);
                }
            }
            // Found by name, so a still body that Break renamed to Broken is not destroyed here.
            var still = Root.Find("Part.Still");
            if (still)
            {
                Destroy(still.gameObject);
            }
            // The tilt/turn nodes live above the recoil node, which is fixed
            // and never rebuilt, so a model switch would otherwise stack new
            // ones on top of the last.
            if (Tilt)
            {
                Destroy(Tilt.gameObject);
            }
            Tilt = TiltIn = null;
            _parts.Clear();
            _named.Clear();
            _props.Clear();
            _timers.Clear();
            _state.Clear();
            // Queued shots die with the model, so they are never fired from a model that no longer
            // exists.
            _queue.Clear();

            _anims.Clear();
            for (int i = 0; i < _streams.Length; i++)
            {
                _streams[i] = null;
            }
            // A negative deadline means no shot is waiting on the gun. Upgrade timers and shards
            // are not reset here, so effects scheduled across a rebuild still play.
            _waitUntil = -1f;
            NextMuzzle = 0;
        }

        /// <summary>
        /// Removes the part nodes and props when the turret's object goes.
        /// </summary>
        void OnDestroy() => Clear();
        #endregion

        #region Events

        /// <summary>
        /// Seconds a main shot waits for the gun before Snap turns it onto the aim.
        /// </summary>
        const float AimWait = 0.12f;
        /// <summary>
        /// Degrees of yaw error within which the gun counts as on its aim.
        /// </summary>
        const float Cone = 5f;
        /// <summary>
        /// Seconds without a main shot before the gun lets go of its target and starts to wander.
        /// </summary>
        const float Track = 2f;

        /// <summary>
        /// Each entry holds the event, the time it arrived and the target found for it then.
        /// </summary>
        readonly List<(FxEvent e, float when, Transform t)> _queue = new();
        float _waitUntil = -1f;
        Vector3 _waitAt;
        /// <summary>
        /// Time of the last main shot; -9 makes a fresh rig count as idle at once.
        /// </summary>
        float _seen = -9f;
        /// <summary>
        /// Where the last main shot was aimed, tracked when its target is unknown.
        /// </summary>
        Vector3? _lastTo;
        /// <summary>
        /// Centre of the idle sway, chosen as the sway begins so it starts from the current
        /// heading.
        /// </summary>
        float _rest;
        /// <summary>
        /// Last frame's idle state, so the start of idling is caught once.
        /// </summary>
        bool _idle;
        /// <summary>
        /// Running count that numbers every shot this rig fires.
        /// </summary>
        int _shots;

        /// <summary>
        /// How long a shot had been waiting, so the upgrades can say the shot
        /// had to wait rather than guess at it. Zero the rest of the time.
        /// </summary>
        public float Waited { get; private set; }

        /// <summary>
        /// Returns true when the rig has shown the event itself; false leaves it to the game's own
        /// effect.
        /// </summary>
        public bool Play(ref FxEvent e)
        {
            if (Still || Model == null)
            {
                return false;
            }
            try
            {
                // Events other than the turret's own shot kind go to the hook first; types with no
                // shot kind send every event here.
                if (e.Kind != ShotKind(Type))
                {
                    Waited = 0f;
                    if (Hook.OnEvent(this, ref e))
                    {
                        return true;
                    }
                    // A nova blast carries its radius in hundredths: an Arg of 720 gives a ring of
                    // 7.2.
                    if (e.Kind == FxKind.Blast && e.Key == "nova" && e.Arg > 0)
                    {
                        Nova(e.Arg / 100f);
                        return true;
                    }
                    return false;
                }

                Transform t = null;
                // Only a main shot moves the target the gun tracks.
                if (Main(e))
                {
                    // Only a main shot moves the target, the arrival time and the last aim point.
                    Target = t = TargetNear(e.To);
                    _seen = T;
                    _lastTo = e.To;
                }
                _queue.Add((e, T, t));
                // Drained at once, so a gun already on target fires on the same frame.
                Drain();
                return true;
            }
            catch (Exception x)
            {
                // A throwing event is logged once and handled as one the rig does not show.
                Warn($"{Type} {Key} event {e.Kind}", x);
                return false;
            }
        }

        /// <summary>
        /// A shot on the first lane that is not a linked one.
        /// </summary>
        static bool Main(FxEvent e) => (e.Who & 255) == 0 && (e.Who & 1024) == 0;

        /// <summary>
        /// Starts queued shots while the gun is on them. A turret with no
        /// wait fires all it was asked to at once; the ones with one start a
        /// shot as soon as the gun is on that shot's target and play the rest
        /// after their game delays.
        /// </summary>
        void Drain()
        {
            // Strictly in order: a shot waiting on the gun holds back every shot queued behind it.
            while (_queue.Count > 0)
            {
                var (e, when, t) = _queue[0];
                // A target that has left the foe list is dropped, and the shot aims at its event
                // point instead.
                if (!Alive(t))
                {
                    t = null;
                }

                // Only a main shot on a turning model waits; every other shot plays at once.
                if (Turns && Main(e))
                {
                    // The shot waits a short while for the gun to come round,
                    // and snaps it onto the aim if it has not by then.
                    _waitAt = WaitPoint(e, t);
                    // The deadline is set once per waiting shot, so later frames do not push it
                    // back.
                    if (_waitUntil < 0)
                    {
                        _waitUntil = T + AimWait;
                    }
                    bool on = Aimed(_waitAt);
                    if (!on && T < _waitUntil)
                    {
                        return;
                    }
                    if (!on)
                    {
                        // Past the deadline the gun is snapped onto the aim, so the shot leaves
                        // from where it points.
                        Snap(_waitAt);
                    }
                }
                _waitUntil = -1f;
                _queue.RemoveAt(0);
                // How long the shot sat in the queue, readable by the hook while it plays, then
                // reset to zero.
                Waited = T - when;
                try
                {
                    Round(e, t);
                }
                finally
                {
                    Waited = 0f;
                }
            }
        }

        /// <summary>
        /// Where the edited upgrade takes the shot from: an aim point, a
        /// target's chest, or the place a targeted event was squarely on.
        /// </summary>
        Vector3 WaitPoint(FxEvent e, Transform target)
        {
            // The hook's aim point comes first; it falls back to the target's chest, 0.4 above its
            // position, then to the event point.
            Vector3? at = null;
            try
            {
                at = Hook.AimFor(this, e);
            }
            catch (Exception x)
            {
                // A throwing AimFor is logged once and the fallback point is used.
                Warn($"{Type} {Key} aim", x);
            }
            return at ?? (target ? target.position + Vector3.up * 0.4f : e.To);
        }

        void Round(FxEvent e, Transform target)
        {
            // A shot fired without its target being recorded still comes out
            // somewhere that is not on the corpse of whatever it hit.
            if (!Main(e))
            {
                // Linked and side-lane shots find their target from the event point here, since
                // Play did not record one.
                target = TargetNear(e.To);
            }

            // A turret with a cadence of its own keeps each lane going as a
            // stream: an event on a running stream only refreshes where it
            // aims, and the first one starts it.
            if (Hook.Cadence)
            {
                // Lanes are clamped to the 16 streams, and the stream remembers the offset from
                // its target so later shots follow it.
                int k = Mathf.Clamp(e.Who & 255, 0, 15);
                var s = _streams[k] ??= new Stream();
                // A stream still inside its window only takes the refreshed event and returns;
                // otherwise its next shot is set one interval out and this event fires now.
                bool first = T <= s.Until;
                s.E = e;
                s.Target = target;
                s.Off = target ? e.To - target.position : Vector3.zero;
                // Each event keeps its stream open for 0.2 seconds more.
                s.Until = T + 0.2f;
                if (first)
                {
                    return;
                }
                s.Next = T + Interval;
            }

            bool done;
            try
            {
                // The hook can draw the round itself; when it returns false the default shot is
                // fired.
                done = Hook.OnEvent(this, ref e);
            }
            catch (Exception x)
            {
                // A throwing hook counts as having handled the round, so no default shot follows
                // it.
                done = true;
                Warn($"{Type} {Key} round", x);
            }
            if (!done)
            {
                Shoot(e, target);
            }
        }

        void Streams()
        {
            for (int k = 0; k < _streams.Length; k++)
            {
                var s = _streams[k];
                // Streams more than half a second past their window are left alone until a new
                // event restarts them.
                if (s == null || T > s.Until + 0.5f)
                {
                    continue;
                }
                // A stream that never had a target keeps going; one whose target has left the foe
                // list ends at once.
                if (!ReferenceEquals(s.Target, null) && !Alive(s.Target))
                {
                    s.Target = null;
                    s.Until = -9f;
                    continue;
                }
                // At most three catch-up shots a frame, and only while the next shot falls inside
                // the window.
                for (int i = 0; i < 3 && T >= s.Next && s.Next <= s.Until; i++)
                {
                    var fxe = s.E;
                    if (s.Target)
                    {
                        // The shot follows its target, keeping the offset the event had from it.
                        fxe.To = s.Target.position + s.Off;
                    }
                    s.Next += Interval;
                    Shoot(fxe, s.Target);
                }
                // Still more than an interval behind, the stream drops its backlog and restarts
                // from now.
                if (s.Next < T - Interval)
                {
                    s.Next = T;
                }
            }
        }

        /// <summary>
        /// Null for other piece types, which can never match an event kind, so all their events go
        /// to the hook.
        /// </summary>
        public static FxKind? ShotKind(PieceType t) => t switch
        {
            PieceType.Gun => FxKind.Tracer,
            PieceType.Cannon => FxKind.Cannonball,
            PieceType.Harpoon => FxKind.Harpoon,
            PieceType.Mortar => FxKind.Mortar,
            PieceType.Tesla => FxKind.Zap,
            PieceType.Flame => FxKind.Flame,
            PieceType.Sniper => FxKind.Snipe,
            _ => null,
        };

        /// <summary>
        /// Where a shot really starts and what it really travels to, taken
        /// from the model itself. The game describes both through the gun's
        /// own origin and the turret's forward, which only agree with a gun
        /// held on the centre line.
        /// </summary>
        public Shot Shoot(FxEvent e) => Shoot(e, TargetNear(e.To));

        Shot Shoot(FxEvent e, Transform target)
        {
            // Bits of Who: the low 8 give the lane, then 256, 512, 1024 and 2048 flag plate, wet,
            // link and boss; Who of 2 plus 512 is a wet shot on lane 2.
            var shot = new Shot
            {
                I = _shots++,
                K = e.Who & 255,
                To = e.To,
                Plate = (e.Who & 256) != 0,
                Wet = (e.Who & 512) != 0,
                Link = (e.Who & 1024) != 0,
                Boss = (e.Who & 2048) != 0,
                Event = e,
                Target = target,
            };
            var z = MuzzleData;
            if (z.Count > 0)
            {
                // Round robin: with 3 muzzles and NextMuzzle at 4, muzzle 1 fires.
                var pick = z[NextMuzzle++ % z.Count];
                var holder = Part(pick.Part);
                shot.Part = pick.Part;
                shot.From = At(pick.Part, pick.P);
                shot.Dir = Turn(pick.Part, pick.D).normalized;
                if (holder != null)
                {
                    // The holding part recoils away from this muzzle.
                    holder.Fire(T);
                }
            }
            else
            {
                // Without muzzles the shot leaves the eye straight at its end point.
                shot.From = Eye;
                shot.Dir = (shot.To - shot.From).normalized;
            }
            Recoil();
            // A part that indexes on firing steps on by its own amount each shot.
            foreach (var q in _parts)
            {
                // Indexed spin parts step on by their own amount every shot; SpinStep eases them
                // there.
                if (q.Data.Spin?.Index is float step)
                {
                    q.IndexTo += step;
                }
            }
            Kick();
            // The lane's fire time is recorded before the hook runs, so the hook already sees this
            // shot.
            _lastFire[Mathf.Clamp(shot.K, 0, 15)] = T;
            try
            {
                // A throwing hook is logged once and the shot is still returned.
                Hook.Fire(this, shot);
            }
            catch (Exception x)
            {
                Warn($"{Type} {Key} fire", x);
            }
            return shot;
        }

        /// <summary>
        /// A transform must both exist and still be in the current foe list to count as alive.
        /// </summary>
        static bool Alive(Transform t) => t && ConceptFx.FoesNow().Contains(t);

        /// <summary>
        /// Whoever the event was aimed at, when they are still around. With
        /// none, the hook sees null and treats that as having fallen.
        /// </summary>
        Transform TargetNear(Vector3 to)
        {
            // The nearest foe within 1.5 of the point is taken.
            var t = Nearest(to, 1.5f);
            // Null when Enemies reports a corpse near the point within that foe's distance, so the
            // shot does not pass to a bystander.
            return t && Enemies.Instance && Enemies.Instance.ClientCorpseNear(to, (t.position - to).magnitude)
                ? null : t;
        }
        #endregion

        #region Checkers

        public Transform Nearest(Vector3 p, float r)
        {
            Transform best = null;
            // Only foes strictly closer than r count; on a tie the earlier foe is kept.
            float d = r * r;
            foreach (var f in ConceptFx.FoesNow())
            {
                if (!f)
                {
                    continue;
                }
                float q = (f.position - p).sqrMagnitude;
                if (q < d)
                {
                    d = q;
                    best = f;
                }
            }
            return best;
        }

        internal static void Warn(string site, Exception x)
        {
            // Each site and message pair is logged once, and after 512 different pairs nothing
            // more is logged.
            if (Warned.Count < 512 && Warned.Add(site + "\n" + x.Message))
            {
                BuildSystem.Log?.LogWarning($"Concept {site}: {x}");
            }
        }
        static readonly HashSet<string> Warned = new();
        #endregion

        #region Tick

        void Update()
        {
            try
            {
                if (Still || Model == null)
                {
                    return;
                }
                // The step is capped at 0.1 seconds, so a long frame does not swing the gun or the
                // spins by a large jump.
                float dt = Mathf.Min(Time.deltaTime, 0.1f);
                RunTimers();
                // Timers run any code, so the model is checked again before anything reads it.
                if (Model == null)
                {
                    return;
                }
                AimStep(dt);
                // Engaged while there is a target or a main shot came in the last half second;
                // free spins wind up only then.
                bool engaged = Target || T - _seen < 0.5f;
                foreach (var p in _parts)
                {
                    SpinStep(p, dt, engaged);
                }
                // Posed before draining, so Aimed and a shot's muzzles read this frame's heading.
                Pose(T);
                Drain();
                if (Hook.Cadence)
                {
                    Streams();
                }
                try
                {
                    Hook.Step(this, dt);
                }
                catch (Exception x)
                {
                    Warn($"{Type} {Key} step", x);
                }
                // The charge eases toward its level's value at about three per second: from 0
                // toward 0.4 with dt 0.1 it moves to 0.12.
                _chg += (Charge(Level) - _chg) * Mathf.Min(1f, dt * 3f);
                if (_over || _max || _chg > 0.004f)
                {
                    GlowUp(dt);
                }
                else
                {
                    // With nothing to glow the multipliers return to neutral, so Shade lets the
                    // parts go back to their authored look.
                    _glowUp = 1f;
                    _heatUp = 0f;
                }
                // Fly-in offsets are added on top of the pose just set, so they must run after
                // Pose and before shading.
                StepAnims();
                ShadeAll(T);
            }
            catch (Exception e)
            {
                Warn($"{Type} {Key} frame", e);
            }
        }

        /// <summary>
        /// Upgrade timers first, hook timers after, each one run once when
        /// its time has come.
        /// </summary>
        void RunTimers()
        {
            float t = T;
            // Upgrade timers run before hook timers; both lists are read fresh on each pass, so a
            // timer added by a callback and already due runs in the same pass.
            for (int i = 0; i < _upTimers.Count; i++)
            {
                var u = _upTimers[i];
                if (u.t > t)
                {
                    continue;
                }
                // The index steps back after removal so the next timer is not skipped.
                _upTimers.RemoveAt(i--);
                try
                {
                    u.fn();
                }
                catch (Exception e)
                {
                    Warn($"{Type} upgrade timer", e);
                }
            }
            for (int i = 0; i < _timers.Count; i++)
            {
                var x = _timers[i];
                if (x.t > t)
                {
                    continue;
                }
                _timers.RemoveAt(i--);
                try
                {
                    x.fn();
                }
                catch (Exception e)
                {
                    Warn($"{Type} {Key} timer", e);
                }
            }
        }

        /// <summary>
        /// What the barrel is tracking this frame, or null to let it rest.
        /// </summary>
        Vector3? AimPoint
        {
            get
            {
                // A shot waiting on the gun wins, then the editor's aim ball, then the target's
                // chest, then the last aim point.
                if (_waitUntil >= 0)
                {
                    return _waitAt;
                }
                return _aimAt ?? (Target ? Target.position + Vector3.up * 0.4f : (Vector3?)_lastTo);
            }
        }

        void AimStep(float dt)
        {
            // A target that is gone is let go of at once.
            if (!ReferenceEquals(Target, null) && !Alive(Target))
            {
                // A target that has left the foe list is let go of at once, along with the point
                // it was seen at.
                Target = null;
                _lastTo = null;
            }
            // With nothing seen for a while the gun starts to wander about
            // the heading it was left on.
            bool gone = T - _seen > Track;
            // On the first idle frame the sway's centre is set so the sway begins at the current
            // yaw and the gun does not jump.
            if (gone && !_idle)
            {
                Target = null;
                _lastTo = null;
                _rest = Yaw - 28.65f * Mathf.Sin(T * 0.45f);
            }
            // Idle means more than Track seconds since the last main shot.
            _idle = gone;

            var aim = AimPoint;
            // With no aim and not idle, the wanted angles are the current ones, so the gun holds
            // its heading.
            float yaw = Yaw, pitch = Pitch;
            Vector3 p;
            if (aim != null)
            {
                p = aim.Value;
                Want(p, out yaw, out pitch);
            }
            else if (gone)
            {
                // The idle sway swings 28.65 degrees either side of its centre with a period of
                // about 14 seconds, at the rest pitch.
                yaw = _rest + 28.65f * Mathf.Sin(T * 0.45f);
                pitch = Model.Raised;
            }
            if (!Turns)
            {
                // A model with no turning parts points straight at its aim, with no easing; its
                // pitch never changes.
                Yaw = yaw;
                return;
            }
            // A shot that is waiting on the gun makes it turn three times as
            // fast, and a gun with nothing to aim at turns no faster than 60
            // degrees a second.
            float haste = _waitUntil >= 0 ? 3f : 1f;
            // A waiting shot triples both the easing rate and the turn cap.
            float acc = Slot.Accel * haste;
            // Without an aim the cap is no more than 60 degrees a second.
            float cap = (aim != null ? Slot.Turn : Mathf.Min(Slot.Turn, 60f)) * haste;
            // Velocity toward the wanted angle, capped, so a hard swing eases
            // into the motion rather than starting and stopping dead, and the
            // cap is a property of the gun rather than of how far away the
            // wanted angle happens to be.
            float err = Mathf.DeltaAngle(Yaw, yaw);
            // The wanted rate is seven times the error, capped: with 30 degrees of error and a cap
            // of 90, it wants 90, and YawV moves toward it by a share of dt times Accel.
            YawV += (Mathf.Clamp(err * 7f, -cap, cap) - YawV) * Mathf.Min(1f, dt * acc);
            Yaw += YawV * dt;
            if (Tilt)
            {
                // Pitch is held within the model's Lo and Hi and turns at most 60% of the yaw cap;
                // it moves only on a model with a pivot.
                float elev = Mathf.Clamp(pitch, Model.Lo, Model.Hi) - Pitch;
                PitchV += (Mathf.Clamp(elev * 7f, -cap * 0.6f, cap * 0.6f) - PitchV) * Mathf.Min(1f, dt * acc);
                Pitch += PitchV * dt;
            }
        }

        void Want(Vector3 p, out float yaw, out float pitch)
        {
            // Measured from the eye in the root's own frame, so yaw and pitch match what Pose
            // applies.
            var d = Root.InverseTransformPoint(p) - new Vector3(0, _eyeY, 0);
            yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // The hook can supply the pitch; otherwise it is the angle above the flat distance: a
            // point 3 out and 3 over at eye height gives yaw 45 and pitch 0.
            pitch = Hook.Elev(this, p)
                ?? Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        }

        bool Aimed(Vector3 p)
        {
            Want(p, out float yaw, out float pitch);
            // On target means within 5 degrees of yaw and, with a tilt, within 10 degrees of pitch
            // after clamping.
            return Mathf.Abs(Mathf.DeltaAngle(Yaw, yaw)) < Cone
                && (!Tilt || Mathf.Abs(Mathf.Clamp(pitch, Model.Lo, Model.Hi) - Pitch) < 10f);
        }

        void Snap(Vector3 p)
        {
            Want(p, out var yaw, out var pitch);
            Yaw = yaw;
            if (Tilt)
            {
                Pitch = Mathf.Clamp(pitch, Model.Lo, Model.Hi);
            }
            // Rates are zeroed so the gun does not overshoot after the jump.
            YawV = PitchV = 0f;
            // Posed at once, so the shot fired right after leaves from the new heading.
            Pose(T);
        }
        #endregion

        #region Parts

        /// <summary>
        /// Winds a spinning part: an indexed one eases on to its next stop, a
        /// free one spins up while the turret is engaged and winds down after.
        /// </summary>
        internal static void SpinStep(ConceptPart q, float dt, bool active)
        {
            // Parts with no spin are left alone.
            var s = q.Data.Spin;
            if (s == null)
            {
                return;
            }
            if (s.Index != null)
            {
                // An indexed part closes on its stop with a 0.035-second time constant: at dt
                // 0.016 it covers about 37% of the gap.
                q.Spin += (q.IndexTo - q.Spin) * (1f - Mathf.Exp(-dt / 0.035f));
                return;
            }
            // The spin level rises from 0 to 1 over Up seconds while engaged and falls over Down
            // seconds after.
            q._level = Mathf.Clamp01(q._level + (active ? dt / s.Up : -dt / s.Down));
            // Rate is in turns per second, eased by Smooth of the level, so it winds up and down
            // softly.
            q.Spin += Smooth(q._level) * s.Rate * 360f * dt;
        }

        /// <summary>
        /// Every part from its offsets, and the kick on top of both nodes.
        /// </summary>
        void Pose(float t)
        {
            if (Model == null)
            {
                return;
            }
            // The whole head turns by the yaw, while base parts under the root stay put.
            Head.localRotation = BossRig.Turn(Vector3.up, Yaw);
            if (Tilt)
            {
                // At pitch 30 with a rest of 10 the tilt is 20 degrees; at rest it is zero.
                Tilt.localRotation = TiltTurn(Pitch, Model.Raised);
            }
            // The kick moves the whole gun back, on top of which each part poses.
            KickNode.localPosition = KickAt(Model, t, _kick0, _kick1);
            foreach (var q in _parts)
            {
                if (!q.Node)
                {
                    continue;
                }
                // A part held for its fly-in stays hidden until its flight starts.
                bool on = q.Visible && !q._hold;
                // Activation is touched only when it changes.
                if (q.Node.gameObject.activeSelf != on)
                {
                    q.Node.gameObject.SetActive(on);
                }
                PoseOf(q, t, out var pos, out var rot, out var scale);
                q.Node.localPosition = pos;
                q.Node.localRotation = rot;
                q.Node.localScale = scale;
            }
        }

        /// <summary>
        /// The gun tilts by how far its pitch is from the pitch it rests at,
        /// so at rest it is not turned at all.
        /// </summary>
        internal static Quaternion TiltTurn(float pitch, float raised)
            => BossRig.Turn(Vector3.right, -(pitch - raised));

        /// <summary>
        /// The recoil node moves back along -z by Kick times the stronger jolt; a model with no
        /// kick never moves.
        /// </summary>
        internal static Vector3 KickAt(ConceptModelData m, float t, float k0, float k1)
            => new Vector3(0f, 0f, m.Kick > 0 ? -m.Kick * Jolt(k0, k1, t, m.KickBack) : 0f);

        /// <summary>
        /// Where one part is posed at a time, kept off the rig so it can be
        /// tested without a Unity object.
        /// </summary>
        internal static void PoseOf(ConceptPart q, float t,
            out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            var d = q.Data;
            // The rest position is the hinge plus any offset the hook has set.
            pos = d.Hinge + q.Offset;
            if (d.Recoil > 0)
            {
                // Recoil travels along Back, the reverse of the part's first muzzle.
                pos += q.Back * (d.Recoil * Jolt(q._fires0, q._fires1, t, d.RecoilBack));
            }
            // Spin wins over a joint; a joint's angle is clamped to its limits.
            rot = d.Spin != null ? BossRig.Turn(d.Spin.Axis, q.Spin)
                : d.Joint != null ? BossRig.Turn(d.Joint.Axis,
                    Mathf.Clamp(q.Joint, d.Joint.Lo, d.Joint.Hi))
                : Quaternion.identity;
            if (q.Rot is Quaternion r)
            {
                // An extra rotation from the hook is applied on top of the spin or joint.
                rot = r * rot;
            }
            if (q.About is Quaternion a)
            {
                // A pivot the hook sets turns the part's position and rotation together about
                // AboutAt.
                pos = q.AboutAt + a * (pos - q.AboutAt);
                rot = a * rot;
            }
            // 6.2832 turns Hz into radians per second: a pulse of 0.1 at 2 Hz scales between 0.9
            // and 1.1, twice a second.
            float k = q.Scale * (d.Pulse != 0 ? 1f + d.Pulse * Mathf.Sin(t * d.PulseHz * 6.2832f) : 1f);
            // Scale never reaches zero, even when the pulse would take it there.
            scale = Vector3.one * Mathf.Max(0.0001f, k);
        }

        internal static Vector3 Posed(ConceptModelData m, ConceptPart q, Vector3 p,
            float t, float yaw, float pitch, float k0 = -9f, float k1 = -9f)
        {
            // Mirrors the node chain without touching it: the part's pose, then the gun tilt about
            // the pivot, then the kick, then the yaw, in root space.
            PoseOf(q, t, out var pos, out var rot, out var scale);
            var w = pos + rot * Vector3.Scale(scale, p - q.Data.Hinge);
            if (q.Role == ConceptRole.Base)
            {
                // Base parts hang off the root, so no yaw, tilt or kick applies to them.
                return w;
            }
            if (q.Role == ConceptRole.Gun && m.Pivot is Vector3 v)
            {
                w = v + TiltTurn(pitch, m.Raised) * (w - v);
            }
            w += KickAt(m, t, k0, k1);
            return BossRig.Turn(Vector3.up, yaw) * w;
        }

        /// <summary>
        /// The stronger of the last two jolts, so a second shot does not cut
        /// the first one's recovery short.
        /// </summary>
        internal static float Jolt(float f0, float f1, float t, float back)
            => Mathf.Max(Jolt1(f0, t, back), Jolt1(f1, t, back));

        static float Jolt1(float f, float t, float back)
        {
            // Seconds since that fire time.
            float k = t - f;
            // Zero before the fire and once Rise plus back has passed, so an unfired -9 never
            // jolts.
            if (k < 0 || k > Rise + back)
            {
                return 0;
            }
            // Eases up over Rise, then falls back squared: with back 0.2, 0.12 seconds in gives (1
            // - 0.1/0.2) squared, 0.25.
            return k < Rise ? Smooth(k / Rise) : Mathf.Pow(1f - (k - Rise) / back, 2f);
        }

        internal static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            // Smoothstep: 0.5 gives 0.5 and 0.25 gives about 0.156.
            return k * k * (3f - 2f * k);
        }

        static float EaseOut(float k)
        {
            k = 1f - Mathf.Clamp01(k);
            // Cubic ease-out: 0.5 gives 0.875, so most of a flight happens early.
            return 1f - k * k * k;
        }
        #endregion

        #region Shade

        static int ColorsId
        {
            get
            {
                // Looked up once, on first use; -1 marks not yet looked up.
                if (_colorsId < 0)
                {
                    _colorsId = Shader.PropertyToID("_Colors");
                }
                return _colorsId;
            }
        }
        static int EmissionId
        {
            get
            {
                if (_emissionId < 0)
                {
                    _emissionId = Shader.PropertyToID("_Emission");
                }
                return _emissionId;
            }
        }
        static int _colorsId = -1, _emissionId = -1;
        /// <summary>
        /// One block shared by every rig, cleared before each sub-mesh, so nothing leaks from one
        /// part to another.
        /// </summary>
        static MaterialPropertyBlock _block;

        void ShadeAll(float t)
        {
            foreach (var q in _parts)
            {
                Shade(q, t);
            }
        }

        void Shade(ConceptPart q, float t)
        {
            var r = q.Renderer;
            if (!r)
            {
                return;
            }
            var d = q.Data;
            // Glow times the rig's multiplier, with an optional flicker of two sines at different
            // rates around 1.
            float g = q.Glow * _glowUp * (d.Flicker != 0
                ? 1f + d.Flicker * (0.6f * Mathf.Sin(t * d.FlickerHz * 6.2832f)
                    + 0.4f * Mathf.Sin(t * d.FlickerHz * 15.71f + 1.3f))
                : 1f);
            // Muzzled parts take the rig's extra heat as well as their own, held to 0 to 1.
            float hot = Mathf.Clamp01(Mathf.Max(q.Heat, q.Muzzled ? _heatUp : 0f));
            // Any emitter with an amount set keeps the part lit.
            bool any = false;
            if (q._emitAmount != null)
            {
                foreach (float x in q._emitAmount)
                {
                    any |= x > 0;
                }
            }
            // Lit when the glow is off 1, when there is heat, or when any emitter is set.
            bool lit = Mathf.Abs(g - 1f) > 0.001f || hot > 0f || any;
            // An unlit part is skipped, except for the first unlit frame, when the pass below
            // writes empty blocks to undo the last lit look.
            if (!lit && !q._lit)
            {
                return;
            }
            q._lit = lit;

            var b = _block ??= new MaterialPropertyBlock();
            // Bounded by both arrays, so a part with fewer captured emissions than colours is not
            // overrun.
            for (int i = 0; i < q._kd.Length && i < q._e0.Length; i++)
            {
                b.Clear();
                if (lit)
                {
                    float amt = q._emitAmount != null ? q._emitAmount[i] : 0f;
                    // Authored emission is scaled by the glow, then heat and extra emission are
                    // added.
                    b.SetFloat(EmissionId, q._e0[i] * g + hot + amt);
                    // Holding a swatch is only worth its upload for a sub-mesh
                    // that is heated or emits a colour of its own.
                    if (hot > 0f || amt > 0f)
                    {
                        // A swatch is set only for a sub-mesh that is heated or emits a colour.
                        b.SetTexture(ColorsId, Swatch(q._kd[i], q._ke[i], hot, amt > 0 ? q._emitColor[i] : 0, amt));
                    }
                }
                // Blocks go per material slot, so each sub-mesh keeps its own look.
                r.SetPropertyBlock(b, i);
            }
        }

        /// <summary>
        /// A sub-mesh's colour stepped towards the heat colour and an emitted
        /// colour, in sixteenths, shared by every rig that asks for the same.
        /// </summary>
        static readonly Dictionary<(Color, int, int, int, int), Texture2D> Swatches = new();
        Texture2D Swatch(Color kd, Color ke, float heat, int color, float amount)
        {
            // A colour that Models.Glows treats as glowing starts halfway to its emission colour;
            // others start from the diffuse.
            var c = Models.Glows(kd, ke) ? Color.Lerp(kd, ke, 0.5f) : kd;
            // Heat and amount are rounded to sixteenths, which bounds the cache: heat 0.4 becomes
            // 6 of 16.
            int h = Mathf.RoundToInt(heat * 16f);
            int e = Mathf.RoundToInt(Mathf.Clamp01(amount) * 16f);
            // The heat colour is part of the key, so turrets with different heat colours never
            // share a swatch.
            var key = (c, HeatColor, h, color, e);
            // Shared by every rig; a destroyed texture is made again.
            if (Swatches.TryGetValue(key, out var t) && t)
            {
                return t;
            }
            // Blended toward the heat colour first, then toward the emitted colour.
            var x = Color.Lerp(Color.Lerp(c, ConceptFx.Col(HeatColor), h / 16f),
                ConceptFx.Col(color), e / 16f);
            // A tiny, point-filtered, clamped texture of one colour.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ConceptSwatch" };
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels(new[] { x, x, x, x });
            t.Apply(false);
            return Swatches[key] = t;
        }

        /// <summary>
        /// A turret's heating colour is the slot's own when it has one.
        /// </summary>
        int HeatColor => Slot?.Heat ?? 0xFF5A1E;
        int Ember0 => Slot?.Heat ?? 0xFF7A2A;
        /// <summary>
        /// With a slot heat colour the second ember is that colour blended 45% of the way to white.
        /// </summary>
        int Ember1 => Slot?.Heat is int h ? Mix(h, 0xFFFFFF, 0.45f) : 0xFFB05A;

        static int Mix(int a, int b, float k)
        {
            // Blended in linear space and turned back to gamma, so a half blend of black and white
            // is brighter than a plain average.
            var x = (ConceptFx.Col(a).linear + ((ConceptFx.Col(b).linear - ConceptFx.Col(a).linear) * k)).gamma;
            // Packed back as 0xRRGGBB.
            return Mathf.RoundToInt(x.r * 255f) << 16 | Mathf.RoundToInt(x.g * 255f) << 8 | Mathf.RoundToInt(x.b * 255f);
        }
        #endregion

        #region Fx

        /// <summary>
        /// Root-local with x negated and y and z kept: P(1,2,3) lands at (-1,2,3).
        /// </summary>
        Vector3 P(float x, float y, float z) => Root.TransformPoint(new Vector3(-x, y, z));
        #endregion

        #region Upgrades

        /// <summary>
        /// The colour of upgrade effects and of harmless turrets.
        /// </summary>
        const int Gold = 0xFFD08A;

        /// <summary>
        /// Charge from 0 to 1, eased toward the level's value each frame.
        /// </summary>
        float _chg;
        bool _over;
        bool _max;
        /// <summary>
        /// Extra heat on muzzle parts, set by GlowUp only on shooting turrets.
        /// </summary>
        float _heatUp;

        /// <summary>
        /// The first level that charges the glow, once the model has no
        /// steps left to add.
        /// </summary>
        int _chargeFrom = 20;

        /// <summary>
        /// With charge starting at 15, n is 5: level 15 gives 0.2, level 19 gives 1, level 20 gives
        /// 0.
        /// </summary>
        float Charge(int level)
        {
            int n = 20 - _chargeFrom;
            // A model whose steps reach level 20 has no charge levels at all.
            return level >= 20 || n <= 0 ? 0f : (float)Mathf.Clamp(level - _chargeFrom + 1, 0, n) / n;
        }

        /// <summary>
        /// How much brighter than authored the parts glow.
        /// </summary>
        float _glowUp = 1f;

        /// <summary>
        /// A game delay rather than a wall clock, run before the hook's own
        /// timers.
        /// </summary>
        void UpAfter(float s, Action fn) => _upTimers.Add((T + s, fn));

        /// <summary>
        /// One part flies back in: it is held where the level change left it,
        /// turns on the way and ends on its own pose, so where it lands needs
        /// no second source of truth.
        /// </summary>
        void FlyIn(ConceptPart q, float delay, float dur)
        {
            // Held hidden until its flight starts, so it does not pop in at its landing point
            // first.
            q._hold = true;
            // It starts 2.2 times its offset out and lifted by 0.9 plus its own lift, turned about
            // 57 to 92 degrees either way.
            _anims.Add(new Anim
            {
                Q = q,
                T0 = T + delay,
                Dur = dur,
                From = q._off * 2.2f + Vector3.up * (0.9f + q._off.y),
                Turn = (Rand() < 0.5f ? -1f : 1f) * (1f + Rand() * 0.6f) * Mathf.Rad2Deg,
            });
        }

        /// <summary>
        /// A built level's new parts fly in around it; a level that adds no
        /// part shows its charge instead.
        /// </summary>
        void LevelUp(int level)
        {
            // Which step this level adds: slot level 10 at level 12 adds step 2.
            int step = level - Slot.Level;
            // How many charge levels have been reached, zero from level 20.
            int want = level < 20 ? level - _chargeFrom + 1 : 0;

            // A ring and a burst say the level has begun before any part
            // arrives.
            ConceptFx.Ring(P(0, Rise, 0), new FxOpt
            {
                R0 = 0.5f,
                R1 = 1.5f,
                Life = 0.6f,
                Color = Gold,
                Alpha = 0.6f,
            });
            ConceptFx.Burst(P(0, Model.Box.max.y * 0.6f, 0), new FxOpt
            {
                N = 10,
                Color = Gold,
                Speed = 1.2f,
                Up = 1.2f,
                Size = 0.05f,
                Life = 0.7f,
                Drag = 1.5f,
            });

            // Counts parts flown in, and spaces their starts 0.12 seconds apart.
            int staggered = 0;
            foreach (var q in _parts)
            {
                // Only parts with a node of their own can fly in.
                if (q.Node && q.Data.Step == step)
                {
                    FlyIn(q, 0.05f + staggered++ * 0.12f, 0.6f);
                }
            }
            // The charge effect plays only on a level with no new part and in the charge range.
            if (staggered == 0 && want >= 1)
            {
                ChargeUp();
            }
        }

        void ChargeUp()
        {
            bool shoots = Catalog.Shoots(Type);
            int col = shoots ? Ember0 : Gold;
            int sub = shoots ? Ember1 : 0xFFF0C0;
            // A shooting turret flares at up to six muzzles; a harmless one at one point at 75% of
            // its height.
            var holds = shoots
                ? Muzzles().Take(6).Select(z => z.From).ToList()
                : new List<Vector3> { P(0, Model.Box.max.y * 0.75f, 0) };
            foreach (var p in holds)
            {
                ConceptFx.Glow(p, new FxOpt
                {
                    Color = sub,
                    Size = 0.12f,
                    Grow = 0.25f,
                    Life = 0.3f,
                    Alpha = 0.9f,
                });
                ConceptFx.Burst(p, new FxOpt
                {
                    N = 5,
                    Color = col,
                    Speed = 0.9f,
                    Up = 1.1f,
                    Size = 0.04f,
                    Life = 0.8f,
                    Drag = 1.4f,
                });
            }
            ConceptFx.Ring(P(0, Rise, 0), new FxOpt
            {
                R0 = 0.3f,
                R1 = 2.1f,
                Life = 0.8f,
                Color = col,
                Alpha = 0.55f,
            });
            ConceptFx.Light(P(0, Model.Box.max.y * 0.7f, 0.5f), new FxOpt
            {
                Color = col,
                Intensity = 1.8f,
                Distance = 5f,
                Life = 0.5f,
            });
        }

        /// <summary>
        /// The old model comes apart: the still body and every shown part
        /// fall away as shards.
        /// </summary>
        void Break()
        {
            // The merged still body breaks as stone, heavy and low.
            var still = Root.Find("Part.Still");
            if (still)
            {
                var r = still.GetComponent<Renderer>();
                if (r != null)
                {
                    // Breaking renames it, so Clear no longer finds it under its old name.
                    Shatter(still, r.bounds.center, true);
                }
            }
            foreach (var q in _parts)
            {
                // Only shown parts break; hidden ones are destroyed by Clear instead.
                if (!q.Node || !q.Node.gameObject.activeSelf)
                {
                    continue;
                }
                Shatter(q.Node, q.Node.TransformPoint(q.Data.Box.center - q.Data.Hinge),
                    q.Role == ConceptRole.Base);
                // The node now belongs to the shard, so Clear will not destroy it.
                q.Node = null;
            }
        }

        void Shatter(Transform node, Vector3 p, bool stone)
        {
            // The flat direction out from the model's centre.
            var d = Root.InverseTransformPoint(p) - Model.Box.center;
            d.y = 0;
            if (d.sqrMagnitude < 0.0001f)
            {
                // A part right at the centre gets a random flat direction.
                d = new Vector3(Rand() - 0.5f, 0, Rand() - 0.5f);
            }
            // Stone drifts 0.3 to 0.6 out and 0.6 to 1.0 up; other parts fly 1.1 to 2.0 out and
            // 1.9 to 2.8 up.
            var vel = d.normalized * (stone ? 0.3f + Rand() * 0.3f : 1.1f + Rand() * 0.9f)
                + Vector3.up * (stone ? 0.6f + Rand() * 0.4f : 1.9f + Rand() * 0.9f);
            // Moved under the root, keeping its world pose, so it no longer follows the head.
            node.SetParent(Root, true);
            node.name = "Broken";
            node.gameObject.AddComponent<ConceptProp>();
            _shards.Add(new Shard
            {
                Node = node,
                Pos = node.localPosition,
                Rot = node.localRotation,
                Scale = node.localScale,
                Vel = vel,
                T0 = T,
                Axis = UnityEngine.Random.onUnitSphere,
                Spin = (stone ? 0.8f + Rand() : 3f + Rand() * 4f) * Mathf.Rad2Deg,
            });
            // Stone smoke is kept near the ground, no higher than 0.4 above the root.
            ConceptFx.Smoke(stone
                ? new Vector3(p.x, Mathf.Min(p.y, Root.position.y + 0.4f), p.z)
                : p, new FxOpt
                {
                    N = stone ? 3 : 1,
                    Color = 0x9A948C,
                    Size = stone ? 0.22f : 0.18f,
                    Grow = 0.6f,
                    Alpha = 0.3f,
                    Life = 0.9f,
                    Spread = 1.2f,
                });
        }

        /// <summary>
        /// A new model replaces the old one: its first parts fly in one after
        /// another, base first, under a column of light.
        /// </summary>
        void Promote(Bounds old)
        {
            // The parts of the first step fly in in order of their role, so
            // what stands on something arrives after it.
            var ps = _parts.Where(q => q.Node && q.Data.Step is 0).OrderBy(q => (int)q.Role).ToList();
            // Parts are ordered by role value and start 0.09 seconds apart, beginning at 0.45.
            for (int i = 0; i < ps.Count; i++)
            {
                FlyIn(ps[i], 0.45f + i * 0.09f, 0.6f);
            }
            // The still body is hidden until the first part starts.
            var still = Root.Find("Part.Still");
            if (still)
            {
                still.gameObject.SetActive(false);
                UpAfter(0.45f, () =>
                {
                    // It may have been destroyed by a rebuild before this runs, since upgrade
                    // timers survive Clear.
                    if (still)
                    {
                        still.gameObject.SetActive(true);
                    }
                });
            }

            // The column clears the taller of the old and new models.
            float top = Mathf.Max(old.max.y, Model.Box.max.y);
            ConceptFx.Column(P(0, 0, 0), new FxOpt
            {
                Color = Gold,
                R = 0.95f,
                H = top + 2.6f,
                Life = 1.7f,
                Alpha = 0.45f,
            });
            ConceptFx.Ring(P(0, Rise, 0), new FxOpt
            {
                R0 = 0.3f,
                R1 = 2.6f,
                Life = 0.9f,
                Color = Gold,
            });
            UpAfter(0.28f, () =>
            {
                ConceptFx.Ring(P(0, Rise, 0), new FxOpt
                {
                    R0 = 0.2f,
                    R1 = 1.8f,
                    Life = 0.8f,
                    Color = Gold,
                    Alpha = 0.7f,
                });
            });
            ConceptFx.Light(P(0, top * 0.6f, 0.6f), new FxOpt
            {
                Color = Gold,
                Intensity = 3f,
                Distance = 6f,
                Life = 1f,
            });
            ConceptFx.Burst(P(0, 0.3f, 0), new FxOpt
            {
                N = 40,
                Color = Gold,
                Speed = 1.3f,
                Up = 2.2f,
                Size = 0.06f,
                Life = 1.4f,
                Drag = 1.2f,
                Spread = 1f,
            });

            // A closing ring and flash once the last part has landed.
            float total = 0.45f + ps.Count * 0.09f + 0.6f;
            // The closing effect comes after the last landing: five parts give 0.45 plus 0.45 plus
            // 0.6, 1.5 seconds.
            UpAfter(total, () =>
            {
                ConceptFx.Ring(P(0, Rise, 0), new FxOpt
                {
                    R0 = 0.6f,
                    R1 = 1.4f,
                    Life = 0.5f,
                    Color = Gold,
                    Alpha = 0.7f,
                });
                ConceptFx.Flash(P(0, top * 0.7f, 0.4f), new FxOpt
                {
                    Color = Gold,
                    Size = 0.9f,
                    Intensity = 1.5f,
                    Life = 0.25f,
                });
            });
        }

        /// <summary>
        /// Maxed, and firing at double speed. A heavier beam, ring, light and
        /// burst, all at once, so the state is something seen rather than a
        /// panel that says it.
        /// </summary>
        void Overdrive()
        {
            // Overdrive uses the turret's ember colours rather than gold.
            float top = Model.Box.max.y;
            int c = Ember0;
            int c1 = Ember1;
            ConceptFx.Column(P(0, 0, 0), new FxOpt
            {
                Color = c,
                R = 1.05f,
                H = top + 3.2f,
                Life = 2f,
                Alpha = 0.6f,
            });
            ConceptFx.Ring(P(0, Rise, 0), new FxOpt
            {
                R0 = 0.3f,
                R1 = 3.2f,
                Life = 1f,
                Color = c,
            });
            UpAfter(0.3f, () =>
            {
                ConceptFx.Ring(P(0, Rise, 0), new FxOpt
                {
                    R0 = 0.2f,
                    R1 = 2.2f,
                    Life = 0.9f,
                    Color = c1,
                    Alpha = 0.7f,
                });
            });
            ConceptFx.Light(P(0, top * 0.6f, 0.6f), new FxOpt
            {
                Color = c,
                Intensity = 3.5f,
                Distance = 7f,
                Life = 1.4f,
            });
            ConceptFx.Burst(P(0, 0.4f, 0), new FxOpt
            {
                N = 60,
                Color = c,
                Speed = 1.6f,
                Up = 2.6f,
                Size = 0.06f,
                Life = 1.6f,
                Drag = 1.1f,
                Spread = 1f,
            });
        }

        /// <summary>
        /// Maxed on a harmless turret: the same kind of arrival in gold and a
        /// little quieter, since there is no overdrive to announce.
        /// </summary>
        void Maxed()
        {
            // The same sequence in gold, with a fainter column, a weaker light and fewer sparks.
            float top = Model.Box.max.y;
            ConceptFx.Column(P(0, 0, 0), new FxOpt
            {
                Color = Gold,
                R = 1f,
                H = top + 3f,
                Life = 1.8f,
                Alpha = 0.38f,
            });
            ConceptFx.Ring(P(0, Rise, 0), new FxOpt
            {
                R0 = 0.3f,
                R1 = 3f,
                Life = 1f,
                Color = Gold,
            });
            UpAfter(0.3f, () =>
            {
                ConceptFx.Ring(P(0, Rise, 0), new FxOpt
                {
                    R0 = 0.2f,
                    R1 = 2f,
                    Life = 0.9f,
                    Color = 0xFFF0C0,
                    Alpha = 0.7f,
                });
            });
            ConceptFx.Light(P(0, top * 0.6f, 0.6f), new FxOpt
            {
                Color = Gold,
                Intensity = 2f,
                Distance = 7f,
                Life = 1.2f,
            });
            ConceptFx.Burst(P(0, 0.4f, 0), new FxOpt
            {
                N = 50,
                Color = Gold,
                Speed = 1.4f,
                Up = 2.4f,
                Size = 0.06f,
                Life = 1.6f,
                Drag = 1.1f,
                Spread = 1f,
            });
        }

        void Nova(float radius)
        {
            // Scale grows past a radius of 3.6: a radius of 7.2 gives 2, a burst speed of 10 and
            // an inner ring of 4.8.
            float k = Mathf.Max(1f, radius / 3.6f);
            int c = Ember0;
            int c1 = Ember1;
            ConceptFx.Ring(P(0, 0.03f, 0), new FxOpt
            {
                R0 = 0.4f,
                R1 = radius,
                Life = 0.9f,
                Color = c,
            });
            ConceptFx.Ring(P(0, 0.03f, 0), new FxOpt
            {
                R0 = 0.2f,
                R1 = radius * 2.4f / 3.6f,
                Life = 0.75f,
                Color = c1,
                Alpha = 0.6f,
            });
            // Flash size and reach stop growing at twice their base.
            ConceptFx.Flash(P(0, Model.Box.max.y * 0.55f, 0), new FxOpt
            {
                Color = c,
                Size = 1.4f * Mathf.Min(k, 2f),
                Intensity = 2.5f,
                Distance = 6f * Mathf.Min(k, 2f),
                Life = 0.3f,
            });
            ConceptFx.Burst(P(0, 0.25f, 0), new FxOpt
            {
                N = 54,
                Color = c,
                Speed = 5f * k,
                Size = 0.08f,
                Life = 0.6f,
                Drag = 3f,
                Dir = new Vector3(0, 0.15f, 0),
                Spread = 6f,
            });
        }

        /// <summary>
        /// The charge that builds between levels, and the glow of a maxed
        /// turret. A shooting turret heats its muzzle parts and sheds embers
        /// from its muzzles; a harmless one glows brighter and sheds motes
        /// around its body.
        /// </summary>
        void GlowUp(float dt)
        {
            // A maxed turret glows in full; otherwise it follows the eased charge.
            float want = _over || _max ? 1f : _chg;
            if (Catalog.Shoots(Type))
            {
                // Overdrive reads as heat, so a gun's muzzle parts are heated
                // rather than brightened, and embers rise from its muzzles.
                _glowUp = 1f;
                // Overdrive heat pulses between 0.22 and 0.58; charge heat reaches at most 0.16.
                _heatUp = _over ? 0.4f + 0.18f * Mathf.Sin(T * 4.2f) : 0.16f * want;
                var z = MuzzleData;
                // The chance each frame is dt times a rate, so about nine embers a second in
                // overdrive, and 3.5 at half charge.
                if (z.Count > 0 && Rand() < dt * (_over ? 9f : 1f + 5f * want))
                {
                    // Min keeps a random value of exactly 1 from indexing past the last muzzle.
                    var m = z[Mathf.Min(z.Count - 1, (int)(Rand() * z.Count))];
                    ConceptFx.Glow(At(m.Part, m.P) + new Vector3(Rand() - 0.5f, 0, Rand() - 0.5f) * 0.3f,
                        new FxOpt
                        {
                            Vel = new Vector3(0f, 0.5f + Rand() * 0.4f, 0f),
                            Color = Rand() < 0.5f ? Ember0 : Ember1,
                            Size = 0.04f,
                            Life = 1.1f,
                            Alpha = 0.9f,
                        });
                }
                return;
            }
            // A harmless turret brightens its own glow and sheds gold motes
            // around its body.
            _heatUp = 0f;
            // Maxed glow pulses between 1.55 and 1.85; charging glow reaches 1.6.
            _glowUp = _max ? 1.7f + 0.15f * Mathf.Sin(T * 2.4f) : 1f + 0.6f * want;
            // About ten motes a second when maxed, and two to seven while charging.
            if (Rand() < dt * (_max ? 10f : 2f + 5f * want))
            {
                var b = Model.Box;
                float a = Rand() * 6.2832f;
                // Motes ring the body at 0.75 to 1.1 times half its wider footprint.
                float r = 0.5f * Mathf.Max(b.size.x, b.size.z) * (0.75f + 0.35f * Rand());
                var p = Root.TransformPoint(new Vector3(
                    Mathf.Sin(a) * r, b.min.y + b.size.y * 0.8f * Rand(), Mathf.Cos(a) * r));
                ConceptFx.Glow(p, new FxOpt
                {
                    Vel = Vector3.up * (0.35f + 0.3f * Rand()),
                    Color = Rand() < 0.5f ? Gold : 0xFFF0C0,
                    Size = 0.045f,
                    Life = 1.3f,
                    Alpha = 0.85f,
                });
            }
        }
        #endregion

        #region Animations

        /// <summary>
        /// Seconds a shard lasts before it is destroyed.
        /// </summary>
        const float BreakTime = 0.8f;

        void StepAnims()
        {
            // A part is released from its hold when its flight starts, and
            // its flight is dropped when it lands.
            for (int i = 0; i < _anims.Count; i++)
            {
                var a = _anims[i];
                var q = a.Q;
                // Share of the flight done; below zero the part has not started and stays held.
                float u = (T - a.T0) / a.Dur;
                if (u < 0f)
                {
                    continue;
                }
                // A part whose node was destroyed drops its flight.
                if (!q.Node)
                {
                    _anims.RemoveAt(i--);
                    continue;
                }
                if (q._hold)
                {
                    // Released at the start of its flight, shown only if its level shows it.
                    q._hold = false;
                    q.Node.gameObject.SetActive(q.Visible);
                }
                if (u >= 1f)
                {
                    _anims.RemoveAt(i--);
                    // Landing effects rise from the part's box centre, and base parts add smoke at
                    // ground level.
                    var end = q.Node.TransformPoint(q.Data.Box.center - q.Data.Hinge);
                    ConceptFx.Burst(end, new FxOpt
                    {
                        N = 8,
                        Color = Gold,
                        Speed = 1.4f,
                        Size = 0.045f,
                        Life = 0.45f,
                    });
                    ConceptFx.Sparks(end, new FxOpt
                    {
                        N = 4,
                        Color = 0xFFD9A0,
                        Speed = 2.2f,
                        Life = 0.3f,
                    });
                    if (q.Role == ConceptRole.Base)
                    {
                        ConceptFx.Smoke(new Vector3(end.x, Root.position.y + 0.05f, end.z), new FxOpt
                        {
                            N = 3,
                            Color = 0xA79F94,
                            Size = 0.2f,
                            Grow = 0.6f,
                            Alpha = 0.28f,
                            Speed = 0.5f,
                            Spread = 1f,
                        });
                    }
                    continue;
                }
                float k = EaseOut(u), inv = 1f - k;
                var n = q.Node;
                // The offsets are added on top of the pose set this frame, and shrink to nothing
                // as the flight ends.
                n.localPosition += a.From * inv;
                n.localRotation = Quaternion.AngleAxis(a.Turn * inv, Vector3.up) * n.localRotation;
                // Scale grows from 0.6 to 1, with a small overshoot in the last 15%: at u 0.925 it
                // is about 1.05.
                n.localScale *= 0.6f + 0.4f * k + (u > 0.85f
                    ? 0.05f * Mathf.Sin((u - 0.85f) / 0.15f * Mathf.PI) : 0f);
            }
            // A broken part flies off, spins and shrinks away, and is gone
            // once its time is up.
            for (int i = 0; i < _shards.Count; i++)
            {
                var s = _shards[i];
                // Share of the shard's life that has passed.
                float u = (T - s.T0) / BreakTime;
                float t = Mathf.Min(u, 1f) * BreakTime;
                // A shard whose node is gone, or whose time is up, is removed.
                if (!s.Node || u >= 1f)
                {
                    if (s.Node)
                    {
                        Destroy(s.Node.gameObject);
                    }
                    _shards.RemoveAt(i--);
                    continue;
                }
                // A ballistic fall: starting velocity minus 1.7 times time squared.
                s.Node.localPosition = s.Pos + s.Vel * t + Vector3.down * (1.7f * t * t);
                s.Node.localRotation = Quaternion.AngleAxis(s.Spin * t, s.Axis) * s.Rot;
                // Shrinks from a quarter of its life until 95%: at u 0.6 it is half size.
                s.Node.localScale = s.Scale * Mathf.Max(0.001f, 1f - Smooth((u - 0.25f) / 0.7f));
            }
        }

        /// <summary>
        /// A rebuild ends whatever was still in hand, and a part that was
        /// flying back in goes straight onto its pose so the model it belongs
        /// to is whole.
        /// </summary>
        void EndAnims()
        {
            foreach (var a in _anims)
            {
                // A part still flying is put straight onto its pose and shown if its level shows
                // it.
                if (a.Q.Node)
                {
                    a.Q._hold = false;
                    a.Q.Node.gameObject.SetActive(a.Q.Visible);
                }
            }
            _anims.Clear();
            foreach (var s in _shards)
            {
                // Shards of an earlier break are removed at once.
                if (s.Node)
                {
                    Destroy(s.Node.gameObject);
                }
            }
            _shards.Clear();
        }

        /// <summary>
        /// One part flying in: when it starts, how long it takes, and how far
        /// it is offset and turned at the start.
        /// </summary>
        sealed class Anim
        {
            public ConceptPart Q;
            /// <summary>
            /// Turn is the starting yaw offset in degrees.
            /// </summary>
            public float T0, Dur, Turn;
            public Vector3 From;
        }

        /// <summary>
        /// What one stream took its last shot for, kept until it has been
        /// quiet for longer than a pause can run, so the next event continues
        /// it or gets its own.
        /// </summary>
        sealed class Stream
        {
            public FxEvent E;
            public Transform Target;
            public Vector3 Off;
            /// <summary>
            /// Next is the next shot time; Until is the end of the stream's window, 0.2 seconds
            /// after its last event.
            /// </summary>
            public float Next, Until;
        }
        /// <summary>
        /// One stream per lane, 0 to 15.
        /// </summary>
        readonly Stream[] _streams = new Stream[16];

        /// <summary>
        /// A part that has come off the model: it falls and spins from where
        /// it broke off until it is gone.
        /// </summary>
        sealed class Shard
        {
            public Transform Node;
            /// <summary>
            /// Pos and Scale are the pose at the break.
            /// </summary>
            public Vector3 Pos, Scale, Vel, Axis;
            public Quaternion Rot;
            /// <summary>
            /// Spin is in degrees per second.
            /// </summary>
            public float T0, Spin;
        }

        /// <summary>
        /// The parts being flown in by an upgrade.
        /// </summary>
        readonly List<Anim> _anims = new();

        /// <summary>
        /// The parts of a broken model still falling.
        /// </summary>
        readonly List<Shard> _shards = new();

        /// <summary>
        /// Not cleared by Clear, so they outlive a rebuild; they run before the hook's timers.
        /// </summary>
        readonly List<(float t, Action fn)> _upTimers = new();
        #endregion
    }
}
