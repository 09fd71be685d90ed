// Stand-in for UnityEngine (UnityEngine.CoreModule): objects, the hierarchy, components and behaviours, Instantiate and
// primitives. The frame loop, time and coroutines are in CoreLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
  /// <summary>
  /// Imitates UnityEngine's object model: every Object is kept in a weak table for lookup, and one
  /// that is destroyed compares equal to null. A GameObject owns a component list with its
  /// Transform, and transforms form the parent-child tree that positions, activation and component
  /// searches walk. Instantiate rebuilds a whole hierarchy and points references inside it at the
  /// clones. Additions, activation changes and destruction are passed to Host, which drives the
  /// frame loop.
  /// </summary>
  public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
  public enum Space { World, Self }

  public class Object {
    static int _ids;
    static readonly ConditionalWeakTable<Object, object> _all = new();
    internal int _id;
    internal bool _dead;
    internal string _name;
    public Object() => Register();
    internal void Register() { _id = ++_ids; _all.AddOrUpdate(this, null); }
    internal static IEnumerable<Object> All => _all.Select(kv => kv.Key).Where(o => !o._dead);

    public string name {
      get => this is Component c && c._go is not null ? c._go._name : _name;
      set { if (this is Component c && c._go is not null) c._go._name = value; else _name = value; }
    }
    public int GetInstanceID() => _id;
    public override int GetHashCode() => _id;
    public override bool Equals(object o) => o is Object x ? this == x : o is null && _dead;
    public override string ToString() => _dead ? "null" : $"{name} ({GetType().FullName})";
    static bool Dead(Object o) => o is null || o._dead;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    // Destruction is deferred to the end of the frame (or the first frame end after t seconds), as in Unity.
    public static void Destroy(Object obj, float t = 0f) { if (!Dead(obj)) Host.Pending.Add((obj, Time._t + t)); }
    public static void DestroyImmediate(Object obj) => Host.Kill(obj);
    /// <summary>
    /// The body is empty in this stub, so nothing is marked to survive a scene load, unlike Unity,
    /// which keeps the target's root object across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) {}

    public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null, default);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
      => Clone(original, parent, worldPositionStays, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
      => Clone(original, null, false, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
      => Clone(original, parent, false, position, rotation);

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object {
      if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject))
        return All.OfType<T>().ToArray();
      var live = Host.Objects.Where(g => !g._dead && g.activeInHierarchy);
      return typeof(T) == typeof(GameObject) ? live.Cast<T>().ToArray() : live.SelectMany(g => g._comps).OfType<T>().ToArray();
    }

    // Instantiate: a GameObject hierarchy is rebuilt with fresh component instances. Fields of the stand-in's own
    // classes are all copied (they stand for the engine's native state); fields of other code follow Unity's
    // serialization (public or [SerializeField], not readonly/[NonSerialized], of a serializable type), the rest keep
    // the values the constructor gives. References to objects of the original hierarchy point to the clones.
    static T Clone<T>(T original, Transform parent, bool stays, Vector3? pos, Quaternion rot) where T : Object {
      if (original is not GameObject && original is not Component) {
        var o = (Object)Fresh(original.GetType());
        CopyFields(original, o, original.GetType(), typeof(Object), null);
        o._name = original._name + "(Clone)";
        return (T)o;
      }
      var src = original as GameObject ?? ((Component)(Object)original)._go;
      var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
      var pairs = new List<(Component, Component)>();
      var top = Build(src, map, pairs);
      foreach (var (a, b) in pairs) {
        CopyFields(a, b, a.GetType(), typeof(Component), map);
        Host.Added(b);
      }
      top._name = src._name + "(Clone)";
      var t = top._t;
      t._parent = null;
      if (parent is not null) {
        t.SetParent(parent, false);
        if (stays && pos == null) { t.position = src._t.position; t.rotation = src._t.rotation; }
      } else if (pos == null) { t._lp = src._t.position; t._lr = src._t.rotation; }
      if (pos != null) { t.position = pos.Value; t.rotation = rot; }
      if (top.activeInHierarchy) Host.Activation(top, true);
      return original is GameObject ? (T)(Object)top : (T)map[original];
    }

    static GameObject Build(GameObject g, Dictionary<Object, Object> map, List<(Component, Component)> pairs) {
      var n = new GameObject(g) { _name = g._name, layer = g.layer, tag = g.tag, _active = g._active };
      map[g] = n;
      foreach (var c in g._comps) {
        var k = (Component)Fresh(c.GetType());
        k._go = n; n._comps.Add(k); map[c] = k; pairs.Add((c, k));
      }
      n._t = (Transform)map[g._t];
      foreach (var ch in g._t._children) Build(ch._go, map, pairs);
      return n;
    }

    static object Fresh(Type t) {
      var o = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } k
        ? k.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
      if (((Object)o)._id == 0) ((Object)o).Register();
      return o;
    }

    static void CopyFields(object a, object b, Type t, Type stop, Dictionary<Object, Object> map) {
      for (; t != stop && t != null; t = t.BaseType)
        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          if ((f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
          if (t.Assembly != typeof(Object).Assembly
              && (!(f.IsPublic || f.GetCustomAttributes().Any(x => x.GetType().Name == "SerializeField")) || f.IsInitOnly || !Serializable(f.FieldType)))
            continue;
          f.SetValue(b, Copy(f.GetValue(a), map));
        }
    }

    static bool Serializable(Type t) =>
      t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
      || (t.IsArray ? Serializable(t.GetElementType())
        : t.IsGenericType ? t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
        : !typeof(Delegate).IsAssignableFrom(t) && (t.IsValueType && t.Namespace == "UnityEngine" || (t.Attributes & TypeAttributes.Serializable) != 0));

    static object Copy(object v, Dictionary<Object, Object> map) {
      switch (v) {
        case Object o: return map != null && map.TryGetValue(o, out var m) ? m : o;
        // A copied UnityEvent is replaced by a new, empty instance, so a clone starts with no
        // listeners, unlike Unity's Instantiate, which copies the event's serialized persistent
        // listeners.
        case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
        case Array a:
          var c = (Array)a.Clone();
          if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < c.Length; i++) c.SetValue(Copy(c.GetValue(i), map), i);
          return c;
        case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
          var nl = (IList)Activator.CreateInstance(v.GetType());
          foreach (var x in l) nl.Add(Copy(x, map));
          return nl;
        case IDictionary d when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
          var nd = (IDictionary)Activator.CreateInstance(v.GetType());
          foreach (DictionaryEntry x in d) nd[Copy(x.Key, map)] = Copy(x.Value, map);
          return nd;
        default: return v;
      }
    }
  }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
  }

  public class GameObject : Object {
    internal readonly List<Component> _comps = new();
    internal Transform _t;
    internal bool _active = true, _asset;
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted and stored here, unlike Unity, where assigning a tag that is not
    /// defined in the project throws.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject() : this("New Game Object") {}
    public GameObject(string name) : this(name, null) {}
    public GameObject(string name, params Type[] components) {
      _name = name;
      Host.Objects.Add(this);
      var tt = components?.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
      _t = (Transform)Activator.CreateInstance(tt, true);
      _t._go = this; _comps.Add(_t); Host.Added(_t);
      if (components != null) foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
    }
    internal GameObject(GameObject cloneOf) => Host.Objects.Add(this);

    public GameObject gameObject => this;
    public Transform transform => _t;
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (_t._parent is null ? !_asset : _t._parent._go.activeInHierarchy);
    public SceneManagement.Scene scene => new(!_t.root._go._asset);
    public bool CompareTag(string tag) => this.tag == tag;
    public void SetActive(bool value) {
      if (_active == value || _dead) return;
      bool was = activeInHierarchy;
      _active = value;
      if (was != activeInHierarchy) Host.Activation(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType) {
      if (typeof(Transform).IsAssignableFrom(componentType)) {
        if (_t.GetType() != componentType) {
          var o = _t; var n = (Transform)Activator.CreateInstance(componentType, true);
          n._go = this; n._lp = o._lp; n._lr = o._lr; n._ls = o._ls; n._parent = o._parent; n._children = o._children;
          foreach (var ch in n._children) ch._parent = n;
          if (o._parent is not null) o._parent._children[o._parent._children.IndexOf(o)] = n;
          _comps[0] = _t = n; o._dead = true; Host.Added(n);
        }
        return _t;
      }
      var c = (Component)Activator.CreateInstance(componentType, true);
      c._go = this; _comps.Add(c); Host.Added(c);
      c.Fit();
      if (activeInHierarchy) Host.Wake(c);
      return c;
    }

    public T GetComponent<T>() { foreach (var c in _comps) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) => _comps.FirstOrDefault(type.IsInstanceOfType);
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T[] GetComponents<T>() => _comps.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g._comps).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g._comps).OfType<T>().ToArray();
    public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
    public T GetComponentInParent<T>(bool includeInactive = false) {
      for (var t = _t; t is not null; t = t._parent)
        if ((includeInactive || t._go.activeInHierarchy) && t._go.GetComponent<T>() is { } c) return c;
      return default;
    }
    internal IEnumerable<GameObject> Tree(bool inactive) {
      if (!inactive && !activeInHierarchy) yield break;
      var stack = new Stack<GameObject>();
      stack.Push(this);
      while (stack.Count > 0) {
        var g = stack.Pop();
        yield return g;
        for (int i = g._t._children.Count - 1; i >= 0; i--) if (inactive || g._t._children[i]._go._active) stack.Push(g._t._children[i]._go);
      }
    }

    public static GameObject CreatePrimitive(PrimitiveType type) {
      var go = new GameObject(type.ToString());
      go.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshOf(type);
      go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
      switch (type) {
        case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
        case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
        case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
        default: go.AddComponent<MeshCollider>(); break;
      }
      return go;
    }
  }

  public class Component : Object {
    internal GameObject _go;
    internal bool _awoken, _started, _live;
    internal MethodInfo[] _m;
    internal virtual void Added() {}
    internal virtual void Removed() {}
    internal virtual void Fit() {}

    public GameObject gameObject => _go;
    public Transform transform => _go._t;
    public string tag { get => _go.tag; set => _go.tag = value; }
    public bool CompareTag(string tag) => _go.tag == tag;
    public T GetComponent<T>() => _go.GetComponent<T>();
    public Component GetComponent(Type type) => _go.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
    public T[] GetComponents<T>() => _go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(List<T> results) => _go.GetComponentsInChildren(results);
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
  }

  public class Behaviour : Component {
    internal bool _enabled = true;
    public bool enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; Host.EnabledChanged(this); } } }
    public bool isActiveAndEnabled => _enabled && _go.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour {
    [NonSerialized] internal List<Coroutine> _cos;
    public Coroutine StartCoroutine(IEnumerator routine) {
      if (!_go.activeInHierarchy) {
        Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
        return null;
      }
      var co = new Coroutine(this, routine);
      (_cos ??= new()).Add(co);
      Host.Routines.Add(co);
      co.Step();
      return co;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine._done = true; }
    public void StopAllCoroutines() { if (_cos == null) return; foreach (var c in _cos) c._done = true; _cos.Clear(); }
  }

  public class Transform : Component, IEnumerable {
    internal Vector3 _lp;
    internal Quaternion _lr = Quaternion.identity;
    internal Vector3 _ls = Vector3.one;
    internal Transform _parent;
    internal List<Transform> _children = new();

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public void SetParent(Transform parent, bool worldPositionStays = true) {
      if (ReferenceEquals(parent, _parent)) return;
      bool was = _go.activeInHierarchy;
      Vector3 p = position, s = lossyScale; Quaternion r = rotation;
      _parent?._children.Remove(this);
      _parent = parent;
      parent?._children.Add(this);
      if (worldPositionStays) { position = p; rotation = r; _ls = parent is null ? s : Div(s, parent.lossyScale); }
      if (was != _go.activeInHierarchy) Host.Activation(_go, !was);
    }
    public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public Transform Find(string n) {
      var t = this;
      foreach (var part in n.Split('/')) if ((t = t._children.FirstOrDefault(c => c._go._name == part)) is null) return null;
      return t;
    }
    public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true; return false; }
    public void SetAsLastSibling() { if (_parent is null) return; _parent._children.Remove(this); _parent._children.Add(this); }
    public void SetAsFirstSibling() { if (_parent is null) return; _parent._children.Remove(this); _parent._children.Insert(0, this); }
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = value; }
    public Vector3 localScale { get => _ls; set => _ls = value; }
    public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }
    public Vector3 position {
      get => _parent is null ? _lp : _parent.TransformPoint(_lp);
      set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation {
      get => _parent is null ? _lr : _parent.rotation * _lr;
      set => _lr = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Vector3 TransformPoint(Vector3 position) {
      var l = _lp + _lr * Vector3.Scale(_ls, position);
      return _parent is null ? l : _parent.TransformPoint(l);
    }
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 InverseTransformPoint(Vector3 position) {
      if (_parent is not null) position = _parent.InverseTransformPoint(position);
      return Div(Quaternion.Inverse(_lr) * (position - _lp), _ls);
    }
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public Vector3 TransformVector(Vector3 vector) {
      var l = _lr * Vector3.Scale(_ls, vector);
      return _parent is null ? l : _parent.TransformVector(l);
    }
    public Vector3 InverseTransformVector(Vector3 vector) {
      if (_parent is not null) vector = _parent.InverseTransformVector(vector);
      return Div(Quaternion.Inverse(_lr) * vector, _ls);
    }
    public Matrix4x4 localToWorldMatrix {
      get { var m = Matrix4x4.TRS(_lp, _lr, _ls); return _parent is null ? m : _parent.localToWorldMatrix * m; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
      var d = worldPosition - position;
      if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
    }
    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) {
      var q = Quaternion.Euler(eulers);
      if (relativeTo == Space.Self) _lr *= q; else rotation = q * rotation;
    }
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) {
      var q = Quaternion.AngleAxis(angle, axis);
      if (relativeTo == Space.Self) _lr *= q; else rotation = q * rotation;
    }

    static Vector3 Div(Vector3 v, Vector3 s) => new(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
  }

  // The built-in meshes and the default material that CreatePrimitive gives (Unity's sizes: a unit cube, a sphere
  // of radius 0.5, capsule and cylinder 2 high, a 10×10 plane and a unit quad).
  static class Primitives {
    static readonly Dictionary<PrimitiveType, Mesh> _meshes = new();
    static Material _mat;
    internal static Material DefaultMaterial => _mat ? _mat : _mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };

    internal static Mesh MeshOf(PrimitiveType type) {
      if (_meshes.TryGetValue(type, out var m) && m) return m;
      var v = new List<Vector3>(); var tr = new List<int>();
      void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { int i = v.Count; v.AddRange(new[] { a, b, c, d }); tr.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 }); }
      var ring = new List<Vector2>();
      void Cap(float y0, float from, float to) {
        for (int k = 0; k <= 4; k++) { float a = (from + (to - from) * k / 4f) * Mathf.Deg2Rad; ring.Add(new Vector2(0.5f * Mathf.Cos(a), y0 + 0.5f * Mathf.Sin(a))); }
      }
      switch (type) {
        case PrimitiveType.Cube:
          foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) {
            var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up; var w = Vector3.Cross(n, u);
            Vector3 c = n * 0.5f; u *= 0.5f; w *= 0.5f;
            Quad(c - u - w, c + u - w, c + u + w, c - u + w);
          }
          break;
        case PrimitiveType.Plane: Quad(new(-5, 0, -5), new(-5, 0, 5), new(5, 0, 5), new(5, 0, -5)); break;
        case PrimitiveType.Quad: Quad(new(-0.5f, -0.5f, 0), new(-0.5f, 0.5f, 0), new(0.5f, 0.5f, 0), new(0.5f, -0.5f, 0)); break;
        case PrimitiveType.Sphere: Cap(0f, -90f, 90f); break;
        case PrimitiveType.Capsule: Cap(-0.5f, -90f, 0f); Cap(0.5f, 0f, 90f); break;
        default: ring.AddRange(new Vector2[] { new(0, -1), new(0.5f, -1), new(0.5f, 1), new(0, 1) }); break;
      }
      for (int k = 0; k + 1 < ring.Count; k++)
        for (int s = 0; s < 16; s++) {
          float a0 = s * Mathf.PI / 8f, a1 = (s + 1) * Mathf.PI / 8f;
          Vector3 P(Vector2 p, float a) => new(p.x * Mathf.Cos(a), p.y, p.x * Mathf.Sin(a));
          Quad(P(ring[k], a0), P(ring[k + 1], a0), P(ring[k + 1], a1), P(ring[k], a1));
        }
      // These meshes have only vertices and triangles, with no UVs, and use 16 segments around the
      // axis, far fewer than Unity's built-in primitive meshes, which also carry texture
      // coordinates.
      m = new Mesh { name = type.ToString() };
      m.vertices = v.ToArray(); m.triangles = tr.ToArray();
      m.RecalculateNormals(); m.RecalculateBounds();
      return _meshes[type] = m;
    }
  }
}
