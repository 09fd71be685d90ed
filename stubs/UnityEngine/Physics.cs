// Stand-in for UnityEngine (UnityEngine.PhysicsModule): colliders as boxes, spheres and capsules in world space (a mesh
// collider is its mesh's bounds box), a ground plane, raycasts, overlaps and sweeps against them, rigidbodies that
// fall and slide each fixed step, and OnTriggerStay.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
  /// <summary>
  /// Keeps static lists of colliders and rigidbodies that components join and leave as they are
  /// added and removed, and answers every query by walking those lists and testing each collider's
  /// world shape, rebuilt on each call. Simulate takes one snapshot of all colliders each fixed
  /// step, moves each free body through Integrate against that snapshot, and then sends
  /// OnTriggerStay from bounds overlaps.
  /// </summary>
  public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

  public struct RaycastHit {
    internal Collider _c;
    internal bool _inside;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => _c;
    public Rigidbody rigidbody => _c ? _c.attachedRigidbody : null;
    public Transform transform => rigidbody ? rigidbody.transform : _c ? _c.transform : null;
  }

  // A collider's world shape. K: 0 none, 1 box (C, R, half extents H), 2 sphere (C, Rad), 3 capsule (A to B, Rad),
  // 4 the ground plane.
  struct Shape { public int K; public Vector3 C, A, B, H; public Quaternion R; public float Rad; }

  public class Collider : Component {
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody {
      get { for (var t = transform; t is not null; t = t._parent) foreach (var c in t._go._comps) if (c is Rigidbody r && !r._dead) return r; return null; }
    }
    public Bounds bounds => Physics.BoundsOf(World());
    internal virtual Shape World() => default;
    internal override void Added() => Physics._colliders.Add(this);
    internal override void Removed() => Physics._colliders.Remove(this);
    internal Bounds? MeshBounds => GetComponent<MeshFilter>() is { } f && f.sharedMesh ? f.sharedMesh.bounds : null;
  }

  public class BoxCollider : Collider {
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override void Fit() { if (MeshBounds is { } b) { center = b.center; size = b.size; } }
    internal override Shape World() => Physics.Box(transform, center, size * 0.5f);
  }

  public class SphereCollider : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override void Fit() { if (MeshBounds is { } b) { center = b.center; radius = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)); } }
    internal override Shape World() {
      var s = Physics.Abs(transform.lossyScale);
      return new Shape { K = 2, C = transform.TransformPoint(center), Rad = radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)) };
    }
  }

  public class CapsuleCollider : Collider {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override void Fit() { if (MeshBounds is { } b) { center = b.center; height = b.size.y; radius = Mathf.Max(b.extents.x, b.extents.z); } }
    internal override Shape World() {
      var s = Physics.Abs(transform.lossyScale);
      var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
      float along = s[direction], across = Mathf.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]), r = radius * across;
      var half = transform.rotation * axis * Mathf.Max(0f, height * along * 0.5f - r);
      var c = transform.TransformPoint(center);
      return new Shape { K = 3, A = c - half, B = c + half, Rad = r };
    }
  }

  public class MeshCollider : Collider {
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    internal override void Fit() => sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;
    internal override Shape World() {
      if (!sharedMesh) return default;
      var b = sharedMesh.bounds;
      return Physics.Box(transform, b.center, b.extents);
    }
  }

  sealed class GroundCollider : Collider {
    internal override Shape World() => new() { K = 4 };
  }

  /// <summary>
  /// Holds only an axis and constrains nothing here, whereas a Unity HingeJoint makes its body
  /// rotate about that axis.
  /// </summary>
  public class HingeJoint : Component {
    public Vector3 axis { get; set; } = Vector3.right;
  }

  public class Rigidbody : Component {
    public Vector3 velocity { get; set; }
    public Vector3 linearVelocity { get => velocity; set => velocity = value; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public float mass { get; set; } = 1f;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// MovePosition and MoveRotation set the transform at once here, whereas Unity moves the body
    /// during the next physics step.
    /// </summary>
    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    /// <summary>
    /// Velocity changes at once here, so the new value can be read back straight away, whereas
    /// Unity gathers forces and applies them in the next simulation step.
    /// </summary>
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
      velocity += mode switch {
        ForceMode.Force => force * (Time.fixedDeltaTime / mass),
        ForceMode.Acceleration => force * Time.fixedDeltaTime,
        ForceMode.Impulse => force / mass,
        _ => force,
      };
    public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force) {
      var d = position - (explosionPosition - Vector3.up * upwardsModifier);
      float dist = d.magnitude;
      if (explosionRadius > 0f && dist > explosionRadius) return;
      AddForce((dist > 1e-6f ? d / dist : Vector3.up) * (explosionForce * (explosionRadius > 0f ? 1f - dist / explosionRadius : 1f)), mode);
    }
    internal override void Added() => Physics._bodies.Add(this);
    internal override void Removed() => Physics._bodies.Remove(this);

    // One fixed step: a body whose middle is inside another solid collider (or under the ground plane) is first pushed
    // out of it the shortest way, as PhysX depenetrates (a concave mesh is only its surface there, so it pushes nothing;
    // another body counts where it stands now, so two bodies spawned in one spot part instead of moving off together);
    // then gravity into velocity, velocity into the pose; a body moving down stops on the first solid collider (or the
    // ground plane) under the lowest point of its own colliders, and slides with friction there.
    internal void Integrate(float dt, List<Physics.Entry> world) {
      var v = velocity;
      var p = transform.position;
      var own = new HashSet<Collider>(GetComponentsInChildren<Collider>(true).Where(c => c.attachedRigidbody == this));
      var solid = own.Where(c => c.enabled && !c.isTrigger && c.World().K != 0).Select(c => c.bounds).ToList();
      if (solid.Count > 0) {
        var b = solid[0];
        foreach (var o in solid) b.Encapsulate(o);
        var mid = b.center;
        foreach (var snap in world)
          if ((snap.rb ? Physics.Now(snap) : snap) is var e
              && !e.c.isTrigger && !e.c._dead && e.c is not MeshCollider { convex: false } && !own.Contains(e.c)
              && (e.s.K == 4 || mid.x >= e.min.x && mid.x <= e.max.x && mid.y >= e.min.y && mid.y <= e.max.y && mid.z >= e.min.z && mid.z <= e.max.z)
              && Physics.Exit(e.s, mid, out var dir, out float depth)) {
            var push = dir * (depth + Vector3.Dot(Physics.Abs(dir), b.extents));
            mid += push; p += push;
            v -= dir * Mathf.Min(0f, Vector3.Dot(v, dir));
          }
      }
      if (useGravity) v += Physics.gravity * dt;
      var step = v * dt;
      if (step.y <= 0f) {
        float bottom = float.PositiveInfinity;
        foreach (var c in own) if (c.enabled && !c.isTrigger && c.World() is { K: not 0 } s) bottom = Mathf.Min(bottom, Physics.BoundsOf(s).min.y);
        if (bottom == float.PositiveInfinity) bottom = p.y;
        else bottom += p.y - transform.position.y;
        const float skin = 0.05f;
        if (Physics.Floor(world, own, new Vector3(p.x, bottom + skin, p.z), skin - step.y, out float y)) {
          step.y = y - bottom; v.y = 0f;
          float f = Mathf.Clamp01(1f - 4f * dt); v.x *= f; v.z *= f;
          angularVelocity *= f;
        }
      }
      velocity = v;
      transform.position = p + step;
      var w = angularVelocity;
      if (w.sqrMagnitude > 1e-12f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
    }
  }

  public static class Physics {
    // The stand-in's ground plane: a flat floor under every x and z at GroundHeight, on layer GroundLayer (a GameObject
    // "Ground" with an internal collider), that rays, overlaps and falling bodies meet. The game's water is at y 0 and
    // its terrain is made of colliders; this floor stands for the sea bed, 10 m under the water.
    public static float GroundHeight = -10f;
    public static int GroundLayer = 0;
    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

    const int DefaultRaycastLayers = ~4, AllLayers = ~0;
    const float Inf = float.PositiveInfinity;
    internal static readonly List<Collider> _colliders = new();
    internal static readonly List<Rigidbody> _bodies = new();
    static GroundCollider _ground;

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Nearest(Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction), out hitInfo);
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).Where(h => !h._inside).ToArray();
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
    // Colliders that the sphere overlaps at the start come first with distance 0 and point zero, as in Unity.
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction)
        .Select(h => h._inside ? new RaycastHit { _c = h._c, normal = -direction.normalized } : h).ToArray();
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Nearest(Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction), out hitInfo);
    // The capsule sweeps as spheres along its axis; colliders that it overlaps at the start are not hit.
    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
      int n = Mathf.Clamp(Mathf.CeilToInt((point2 - point1).magnitude / Mathf.Max(radius, 1e-3f)), 1, 8);
      var hits = new List<RaycastHit>();
      for (int i = 0; i <= n; i++) hits.AddRange(Cast(Vector3.Lerp(point1, point2, i / (float)n), direction, maxDistance, radius, layerMask, queryTriggerInteraction));
      var inside = new HashSet<Collider>(hits.Where(h => h._inside).Select(h => h._c));
      return Nearest(hits.Where(h => !inside.Contains(h._c)).ToList(), out hitInfo);
    }
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);
    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
      => Fill(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results);

    static int Fill<T>(IList<T> found, T[] results) {
      int n = Mathf.Min(found.Count, results.Length);
      for (int i = 0; i < n; i++) results[i] = found[i];
      return n;
    }
    static bool Nearest(List<RaycastHit> hits, out RaycastHit hit) {
      hit = default;
      foreach (var h in hits) if (!h._inside && (hit._c is null || h.distance < hit.distance)) hit = h;
      return hit._c is not null;
    }

    static IEnumerable<(Collider c, Shape s)> Near(int mask, QueryTriggerInteraction q) {
      if (!_ground) _ground = new GameObject("Ground").AddComponent<GroundCollider>();
      _ground._go.layer = GroundLayer;
      for (int i = 0; i < _colliders.Count; i++) {
        var c = _colliders[i];
        if (!c.enabled || c._dead || (mask & (1 << c._go.layer)) == 0 || c.isTrigger && q == QueryTriggerInteraction.Ignore || !c._go.activeInHierarchy) continue;
        var s = c.World();
        if (s.K != 0) yield return (c, s);
      }
    }

    static List<RaycastHit> Cast(Vector3 o, Vector3 d, float max, float rad, int mask, QueryTriggerInteraction q) {
      var hits = new List<RaycastHit>();
      float len = d.magnitude;
      if (len < 1e-9f) return hits;
      d /= len;
      foreach (var (c, s) in Near(mask, q)) {
        int r = Ray(s, o, d, rad, out float t, out var n);
        if (r == 2) hits.Add(new RaycastHit { _c = c, _inside = true });
        else if (r == 1 && t <= max) hits.Add(new RaycastHit { _c = c, point = o + d * t - n * rad, normal = n, distance = t });
      }
      return hits;
    }

    static List<Collider> Overlap(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q) {
      var found = new List<Collider>();
      int n = Mathf.Min(Mathf.CeilToInt((b - a).magnitude / Mathf.Max(r * 0.5f, 1e-3f)), 32);
      foreach (var (c, s) in Near(mask, q))
        for (int i = 0; i <= n; i++) {
          var p = n == 0 ? a : Vector3.Lerp(a, b, i / (float)n);
          if ((Closest(s, p) - p).sqrMagnitude <= r * r) { found.Add(c); break; }
        }
      return found;
    }

    // 0: missed; 1: hit at distance t with normal n; 2: the ray starts inside. rad > 0 sweeps a sphere of that radius
    // (boxes are grown by it on every side).
    static int Ray(in Shape s, Vector3 o, Vector3 d, float rad, out float t, out Vector3 n) {
      t = 0f; n = -d;
      switch (s.K) {
        case 1: {
          var iq = Quaternion.Inverse(s.R);
          Vector3 lo = iq * (o - s.C), ld = iq * d, h = s.H + Vector3.one * rad;
          float tmin = float.NegativeInfinity, tmax = Inf, sg = 0f;
          int ax = -1;
          for (int i = 0; i < 3; i++) {
            if (Mathf.Abs(ld[i]) < 1e-9f) { if (Mathf.Abs(lo[i]) > h[i]) return 0; continue; }
            float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tmin) { tmin = t1; ax = i; sg = -Mathf.Sign(ld[i]); }
            tmax = Mathf.Min(tmax, t2);
            if (tmin > tmax || tmax < 0f) return 0;
          }
          if (tmin < 0f) return 2;
          var ln = Vector3.zero; ln[ax] = sg;
          n = s.R * ln; t = tmin;
          return 1;
        }
        case 2: return Sphere(s.C, s.Rad + rad, o, d, out t, out n);
        case 3: {
          float r = s.Rad + rad;
          if ((Seg(o, s.A, s.B) - o).sqrMagnitude <= r * r) return 2;
          int got = 0; t = Inf;
          var ab = s.B - s.A; float L = ab.magnitude;
          if (L > 1e-6f) {
            var u = ab / L; var m = o - s.A;
            Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
            float a = dp.sqrMagnitude, b = Vector3.Dot(mp, dp), c = mp.sqrMagnitude - r * r, disc = b * b - a * c;
            if (a > 1e-12f && disc >= 0f) {
              float tc = (-b - Mathf.Sqrt(disc)) / a;
              var p = o + d * tc; float k = Vector3.Dot(p - s.A, u);
              if (tc >= 0f && k >= 0f && k <= L) { t = tc; n = (p - (s.A + u * k)).normalized; got = 1; }
            }
          }
          if (Sphere(s.A, r, o, d, out float ta, out var na) == 1 && ta < t) { t = ta; n = na; got = 1; }
          if (Sphere(s.B, r, o, d, out float tb, out var nb) == 1 && tb < t) { t = tb; n = nb; got = 1; }
          return got;
        }
        case 4: {
          float g = GroundHeight + rad;
          if (o.y <= g) return 2;
          if (d.y >= 0f) return 0;
          t = (g - o.y) / d.y; n = Vector3.up;
          return 1;
        }
      }
      return 0;
    }

    static int Sphere(Vector3 c, float r, Vector3 o, Vector3 d, out float t, out Vector3 n) {
      t = 0f; n = -d;
      var m = o - c;
      float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
      if (cc <= 0f) return 2;
      float disc = b * b - cc;
      if (b > 0f || disc < 0f) return 0;
      t = -b - Mathf.Sqrt(disc); n = (o + d * t - c).normalized;
      return 1;
    }

    static Vector3 Closest(in Shape s, Vector3 p) {
      switch (s.K) {
        case 1: {
          var l = Quaternion.Inverse(s.R) * (p - s.C);
          return s.C + s.R * new Vector3(Mathf.Clamp(l.x, -s.H.x, s.H.x), Mathf.Clamp(l.y, -s.H.y, s.H.y), Mathf.Clamp(l.z, -s.H.z, s.H.z));
        }
        case 2: return Toward(s.C, s.Rad, p);
        case 3: return Toward(Seg(p, s.A, s.B), s.Rad, p);
        default: return p.y <= GroundHeight ? p : new Vector3(p.x, GroundHeight, p.z);
      }
    }
    // For a point inside a solid shape: the way out that is shortest, and how deep the point lies along it.
    internal static bool Exit(in Shape s, Vector3 p, out Vector3 dir, out float depth) {
      dir = Vector3.up; depth = 0f;
      switch (s.K) {
        case 1: {
          var l = Quaternion.Inverse(s.R) * (p - s.C);
          int ax = -1;
          for (int i = 0; i < 3; i++) {
            float d = s.H[i] - Mathf.Abs(l[i]);
            if (d < 0f) return false;
            if (ax < 0 || d < depth) { ax = i; depth = d; }
          }
          var n = Vector3.zero; n[ax] = l[ax] < 0f ? -1f : 1f;
          dir = s.R * n;
          return true;
        }
        case 2: case 3: {
          var c = s.K == 2 ? s.C : Seg(p, s.A, s.B);
          var v = p - c;
          if (v.sqrMagnitude >= s.Rad * s.Rad) return false;
          // A point on a capsule's axis leaves it sideways.
          if (v.sqrMagnitude > 1e-12f) dir = v.normalized;
          else if (s.K == 3 && (s.B - s.A).sqrMagnitude > 1e-12f) dir = Vector3.Cross(s.B - s.A, Mathf.Abs((s.B - s.A).normalized.x) < 0.9f ? Vector3.right : Vector3.forward).normalized;
          depth = s.Rad - v.magnitude;
          return true;
        }
        case 4: depth = GroundHeight - p.y; return depth > 0f;
      }
      return false;
    }
    static Vector3 Toward(Vector3 c, float r, Vector3 p) { var v = p - c; return v.sqrMagnitude <= r * r ? p : c + v.normalized * r; }
    static Vector3 Seg(Vector3 p, Vector3 a, Vector3 b) {
      var ab = b - a; float l2 = ab.sqrMagnitude;
      return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
    }

    internal static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    internal static Shape Box(Transform t, Vector3 center, Vector3 half) =>
      new() { K = 1, C = t.TransformPoint(center), R = t.rotation, H = Abs(Vector3.Scale(t.lossyScale, half)) };

    internal static Bounds BoundsOf(in Shape s) {
      var b = new Bounds();
      switch (s.K) {
        case 1:
          var e = Abs(s.R * new Vector3(s.H.x, 0f, 0f)) + Abs(s.R * new Vector3(0f, s.H.y, 0f)) + Abs(s.R * new Vector3(0f, 0f, s.H.z));
          return new Bounds(s.C, e * 2f);
        case 2: return new Bounds(s.C, Vector3.one * (2f * s.Rad));
        case 3: b.SetMinMax(Vector3.Min(s.A, s.B) - Vector3.one * s.Rad, Vector3.Max(s.A, s.B) + Vector3.one * s.Rad); return b;
        case 4: return new Bounds(new Vector3(0f, GroundHeight - 500f, 0f), new Vector3(1e6f, 1000f, 1e6f));
      }
      return new Bounds(default, default);
    }

    internal struct Entry { public Collider c; public Shape s; public Vector3 min, max; public Rigidbody rb; public bool stay; }
    // A collider of a body as it stands now, after the bodies before it in this step have moved.
    internal static Entry Now(Entry e) { e.s = e.c.World(); var b = BoundsOf(e.s); e.min = b.min; e.max = b.max; return e; }

    // A fixed step: bodies move, then every trigger that overlaps (by bounds) another collider, one of the two with a
    // rigidbody, gets OnTriggerStay on both sides.
    internal static void Simulate(float dt) {
      // Only OnTriggerStay is sent here, whereas Unity also sends OnTriggerEnter, OnTriggerExit
      // and the OnCollision messages.
      if (_bodies.Count == 0 && !_colliders.Any(c => c.isTrigger)) return;
      var world = Near(AllLayers, QueryTriggerInteraction.Collide).Select(x => {
        var rb = x.c.attachedRigidbody;
        var b = BoundsOf(x.s);
        return new Entry { c = x.c, s = x.s, min = b.min, max = b.max, rb = rb, stay = Stays(x.c._go) || rb && Stays(rb._go) };
      }).ToList();
      foreach (var r in _bodies.ToArray()) if (!r._dead && !r.isKinematic && r._go.activeInHierarchy) r.Integrate(dt, world);
      for (int i = 0; i < world.Count; i++) {
        if (!world[i].c.isTrigger) continue;
        var tb = BoundsOf(world[i].c.World());
        for (int j = 0; j < world.Count; j++) {
          var (t, o) = (world[i], world[j]);
          if (i == j || !t.stay && !o.stay || !t.rb && !o.rb || t.rb && t.rb == o.rb) continue;
          if (!tb.Intersects(o.c.isTrigger || o.rb ? BoundsOf(o.c.World()) : new Bounds((o.min + o.max) * 0.5f, o.max - o.min))) continue;
          Tell(t, o.c); Tell(o, t.c);
        }
      }
    }
    static bool Stays(GameObject g) { foreach (var c in g._comps) if (c._m[Host.OnTriggerStay] != null) return true; return false; }
    static void Tell(Entry e, Collider other) {
      if (!e.stay || e.c._dead || other._dead) return;
      foreach (var g in e.rb && e.rb._go != e.c._go ? new[] { e.c._go, e.rb._go } : new[] { e.c._go })
        foreach (var c in g._comps.ToArray()) if (c._awoken && !c._dead && c._m[Host.OnTriggerStay] != null) Host.Send(c, Host.OnTriggerStay, other);
    }

    internal static bool Floor(List<Entry> world, HashSet<Collider> own, Vector3 from, float len, out float y) {
      float best = Inf;
      foreach (ref readonly var e in System.Runtime.InteropServices.CollectionsMarshal.AsSpan(world)) {
        if (e.c.isTrigger || e.c._dead) continue;
        if (e.s.K != 4 && (from.x < e.min.x || from.x > e.max.x || from.z < e.min.z || from.z > e.max.z || e.min.y > from.y || e.max.y < from.y - len)) continue;
        if (!own.Contains(e.c) && Ray(e.s, from, Vector3.down, 0f, out float t, out _) == 1 && t <= len && t < best) best = t;
      }
      y = from.y - best;
      return best < Inf;
    }

    internal static void Reset() {
      _colliders.Clear(); _bodies.Clear(); _ground = null;
      GroundHeight = -10f; GroundLayer = 0;
      gravity = new(0f, -9.81f, 0f);
    }
  }
}
