// Stand-in for UnityEngine (UnityEngine.CoreModule): the frame loop (Host, not Unity API), time, coroutines, logging,
// application, screen, cursor, player prefs, resources, scenes and UnityEvents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public enum LogType { Error, Assert, Warning, Log, Exception }
  public enum CursorLockMode { None, Locked, Confined }

  // The host's driver: one call of Frame is one frame of simulated time (Step seconds). Order in a frame:
  // BeforeFrame, time advance, Start of new behaviours, fixed steps (FixedUpdate, then physics and OnTriggerStay),
  // Start of behaviours added meanwhile, Update, coroutines, LateUpdate, WaitForEndOfFrame coroutines, pending
  // Destroys, AfterFrame. Exceptions from behaviours and coroutines are logged and counted in Exceptions.
  public static class Host {
    public static float Step = 1f / 60f;
    public static int Exceptions;
    public static event Action BeforeFrame, AfterFrame, OnReset;

    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<Component> Scripts = new();
    internal static readonly List<Coroutine> Routines = new();
    internal static readonly List<(Object obj, double at)> Pending = new();
    static readonly List<Component> _starts = new();

    public static void Frame() {
      BeforeFrame?.Invoke();
      Time.frameCount++;
      Time.unscaledDeltaTime = Step;
      Time.deltaTime = Step * Time.timeScale;
      Time._t += Time.deltaTime;
      Time._ut += Step;
      Starts();
      for (int n = 0; Time.timeScale > 0f && Time._ft + Time.fixedDeltaTime <= Time._t + 1e-6; n++) {
        // Catch-up stops after eight fixed steps in one frame: fixed time then jumps to game time
        // and the backlog is dropped. Unity instead limits catch-up through Time.maximumDeltaTime.
        if (n == 8) { Time._ft = Time._t; break; }
        Time._ft += Time.fixedDeltaTime;
        var (dt, t) = (Time.deltaTime, Time._t);
        (Time.deltaTime, Time._t) = (Time.fixedDeltaTime, Time._ft);
        Each(FixedUpdate);
        Physics.Simulate(Time.fixedDeltaTime);
        (Time.deltaTime, Time._t) = (dt, t);
      }
      Starts();
      Each(Update);
      Resume(0);
      Each(LateUpdate);
      Resume(1);
      for (int i = 0; i < Pending.Count; i++)
        if (Pending[i].at <= Time._t + 1e-6) { var o = Pending[i].obj; Pending.RemoveAt(i--); Kill(o); }
      Objects.RemoveAll(g => g._dead);
      Scripts.RemoveAll(c => c._dead);
      Routines.RemoveAll(c => c._done);
      AfterFrame?.Invoke();
    }

    // Makes a new GameObject (call it before adding components) a prefab asset, as the game's loaded prefabs are: not in
    // the scene (scene.IsValid() is false, never active in the hierarchy, no messages), found only by
    // Resources.FindObjectsOfTypeAll, and Instantiate puts live copies into the scene.
    public static void Prefab(GameObject go) { if (go.activeInHierarchy) Activation(go, false); go._asset = true; }

    public static void Run(float seconds) { for (int i = 0, n = (int)Math.Ceiling(seconds / Step - 1e-4); i < n; i++) Frame(); }

    public static void Reset() {
      foreach (var g in Objects.ToArray()) if (!g._dead && g._t._parent is null) Kill(g);
      foreach (var g in Objects.ToArray()) Kill(g);
      Objects.Clear(); Scripts.Clear(); _starts.Clear(); Routines.Clear(); Pending.Clear();
      Physics.Reset();
      Time._t = Time._ut = Time._ft = 0;
      Time.frameCount = 0;
      Time.deltaTime = Time.unscaledDeltaTime = Step;
      Time.timeScale = 1f;
      Time.fixedDeltaTime = 0.02f;
      Screen.width = 1920; Screen.height = 1080;
      Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
      PlayerPrefs._values.Clear();
      Application.Clear();
      Exceptions = 0;
      OnReset?.Invoke();
    }

    // ---- messages ----
    internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, FixedUpdate = 5, OnDisable = 6, OnDestroy = 7, OnTriggerStay = 8;
    static readonly string[] Names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnDisable", "OnDestroy", "OnTriggerStay" };
    static readonly Dictionary<Type, MethodInfo[]> _msgs = new();

    static MethodInfo[] Msgs(Type t) {
      if (_msgs.TryGetValue(t, out var m)) return m;
      m = new MethodInfo[Names.Length];
      for (int i = 0; i < Names.Length; i++)
        for (var b = t; b != null && b != typeof(Component) && m[i] == null; b = b.BaseType)
          m[i] = b.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
            null, i == OnTriggerStay ? new[] { typeof(Collider) } : Type.EmptyTypes, null);
      return _msgs[t] = m;
    }
    static bool Scripted(Component c) => c._m[Start] != null || c._m[Update] != null || c._m[LateUpdate] != null || c._m[FixedUpdate] != null;

    internal static object Send(Component c, int msg, object arg = null) {
      var mi = c._m[msg];
      if (mi == null) return null;
      try { return mi.Invoke(c, msg == OnTriggerStay ? new[] { arg } : null); }
      catch (TargetInvocationException e) { Fail(e.InnerException); }
      catch (Exception e) { Fail(e); }
      return null;
    }
    internal static void Fail(Exception e) { Exceptions++; Debug.LogException(e); }

    static void Each(int msg) {
      for (int i = 0, n = Scripts.Count; i < n; i++) {
        var c = Scripts[i];
        if (!c._dead && c._live && c._started && c._m[msg] != null) Send(c, msg);
      }
    }

    static void Starts() {
      while (_starts.Count > 0) {
        var q = _starts.ToArray();
        _starts.Clear();
        foreach (var c in q) {
          if (c._dead || c._started || !c._live) continue;
          c._started = true;
          if (Send(c, Start) is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
        }
      }
    }

    static void Resume(int phase) {
      for (int i = 0, n = Routines.Count; i < n; i++) {
        var co = Routines[i];
        if (co._done || co._phase != phase || phase == 0 && co._frame == Time.frameCount) continue;
        if (co._owner._dead) { co._done = true; continue; }
        if (co._wait != null && !co._wait._done || co._until > Time._t + 1e-6) continue;
        co.Step();
      }
    }

    // ---- lifecycle ----
    internal static void Added(Component c) {
      c._m = Msgs(c.GetType());
      c.Added();
      if (Scripted(c)) Scripts.Add(c);
    }

    internal static void Wake(Component c) {
      if (!c._awoken) { c._awoken = true; Send(c, Awake); }
      if (!c._live && !c._dead && (c is not Behaviour b || b._enabled) && c._go.activeInHierarchy) Enable(c);
    }
    static void Enable(Component c) {
      c._live = true;
      Send(c, OnEnable);
      if (!c._started && Scripted(c)) _starts.Add(c);
    }
    static void Disable(Component c) {
      c._live = false;
      Send(c, OnDisable);
    }
    internal static void EnabledChanged(Behaviour b) {
      if (b._dead || !b._awoken || !b._go.activeInHierarchy) return;
      if (b._enabled && !b._live) Enable(b);
      else if (!b._enabled && b._live) Disable(b);
    }

    internal static void Activation(GameObject g, bool on) {
      foreach (var c in g._comps.ToArray()) {
        if (c._dead) continue;
        if (on) Wake(c);
        else { if (c._live) Disable(c); (c as MonoBehaviour)?.StopAllCoroutines(); }
      }
      foreach (var ch in g._t._children.ToArray()) if (ch._go._active) Activation(ch._go, on);
    }

    internal static void Kill(Object o) {
      if (o is null || o._dead) return;
      switch (o) {
        case GameObject g:
          g._t._parent?._children.Remove(g._t);
          var all = g.Tree(true).ToList();
          foreach (var x in all)
            foreach (var c in x._comps.ToArray()) { if (c._live) Disable(c); (c as MonoBehaviour)?.StopAllCoroutines(); }
          foreach (var x in all) { foreach (var c in x._comps.ToArray()) Gone(c); x._dead = true; }
          break;
        case Transform:
          Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
          break;
        case Component c:
          if (c._live) Disable(c);
          (c as MonoBehaviour)?.StopAllCoroutines();
          Gone(c);
          c._go._comps.Remove(c);
          break;
        default: o._dead = true; break;
      }
    }
    static void Gone(Component c) {
      if (c._dead) return;
      if (c._awoken) Send(c, OnDestroy);
      c._dead = true;
      c.Removed();
    }
  }

  public static class Time {
    internal static double _t, _ut, _ft;
    public static float time => (float)_t;
    public static float unscaledTime => (float)_ut;
    /// <summary>
    /// This is the simulated unscaled time, so it advances by exactly Step each frame and stands
    /// still between frames. In Unity it is wall-clock time since startup.
    /// </summary>
    public static float realtimeSinceStartup => (float)_ut;
    public static float deltaTime { get; internal set; } = 1f / 60f;
    public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; internal set; }
  }

  // ---- coroutines ----
  public class YieldInstruction {}
  public sealed class WaitForSeconds : YieldInstruction {
    internal readonly float _s;
    public WaitForSeconds(float seconds) => _s = seconds;
  }
  public sealed class WaitForEndOfFrame : YieldInstruction {}

  public abstract class CustomYieldInstruction : IEnumerator {
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() {}
  }
  public class WaitForSecondsRealtime : CustomYieldInstruction {
    double _end = -1;
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) => waitTime = time;
    public override bool keepWaiting {
      get {
        if (_end < 0) _end = Time._ut + waitTime;
        if (Time._ut + 1e-6 < _end) return true;
        _end = -1;
        return false;
      }
    }
  }
  public sealed class WaitUntil : CustomYieldInstruction {
    readonly Func<bool> _p;
    public WaitUntil(Func<bool> predicate) => _p = predicate;
    public override bool keepWaiting => !_p();
  }
  public sealed class WaitWhile : CustomYieldInstruction {
    readonly Func<bool> _p;
    public WaitWhile(Func<bool> predicate) => _p = predicate;
    public override bool keepWaiting => _p();
  }

  // A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested at once). It resumes after Update
  // (null, WaitForSeconds, custom instructions, another Coroutine) or at the end of the frame (WaitForEndOfFrame).
  public sealed class Coroutine : YieldInstruction {
    readonly Stack<IEnumerator> _stack = new();
    List<Coroutine> _waiters;
    internal readonly MonoBehaviour _owner;
    internal bool _done;
    internal Coroutine _wait;
    internal double _until;
    internal int _phase, _frame;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

    internal void Step() {
      _wait = null; _until = 0; _phase = 0; _frame = Time.frameCount;
      while (!_done && _stack.Count > 0) {
        var top = _stack.Peek();
        bool more;
        try { more = top.MoveNext(); }
        catch (Exception e) { Host.Fail(e); break; }
        if (!more) { _stack.Pop(); continue; }
        switch (top.Current) {
          case IEnumerator e: _stack.Push(e); continue;
          case Coroutine c when !c._done: _wait = c; (c._waiters ??= new()).Add(this); return;
          case Coroutine: continue;
          case WaitForSeconds w: _until = Time._t + w._s; return;
          case WaitForEndOfFrame: _phase = 1; return;
          default: return;
        }
      }
      if (_done) return;
      _done = true;
      if (_waiters != null) foreach (var w in _waiters) if (!w._done && w._wait == this) w.Step();
    }
  }

  // ---- logging and application ----
  public static class Debug {
    public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
    public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
    public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
    public static void LogException(Exception exception) =>
      Write(LogType.Exception, $"{exception.GetType().FullName}: {exception.Message}", exception.StackTrace ?? "", exception.ToString());
    static void Write(LogType type, string message, string stack, string text = null) {
      Console.WriteLine(type == LogType.Log ? message : $"[{type}] {text ?? message}");
      Application.Raise(message, stack, type);
    }
  }

  public static class Application {
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    internal static void Raise(string condition, string stack, LogType type) => logMessageReceived?.Invoke(condition, stack, type);
    internal static void Clear() => logMessageReceived = null;
    // Settable so the host can choose the folder (Unity's is read-only).
    public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityStandIn", "persistent");
    /// <summary>
    /// Only prints the URL to the console, where Unity opens it in the browser or the registered
    /// handler.
    /// </summary>
    public static void OpenURL(string url) => Console.WriteLine($"[Application] OpenURL {url}");
  }

  public static class Screen {
    /// <summary>
    /// Both sizes are settable here and Host.Reset sets them back to 1920 by 1080. In Unity both
    /// are read-only and report the real window size.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
  }

  public static class Cursor {
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
  }

  /// <summary>
  /// Values live only in memory and Host.Reset wipes them. Unity writes them to disk and also
  /// offers float and string keys, which this stub does not.
  /// </summary>
  public static class PlayerPrefs {
    internal static readonly Dictionary<string, int> _values = new();
    public static void SetInt(string key, int value) => _values[key] = value;
    public static int GetInt(string key, int defaultValue = 0) => _values.TryGetValue(key, out var v) ? v : defaultValue;
  }

  public static class Resources {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
  }
}

namespace UnityEngine.SceneManagement {
  public struct Scene {
    readonly bool _valid;
    internal Scene(bool valid) => _valid = valid;
    public bool IsValid() => _valid;
    /// <summary>
    /// Every scene here is named Main, and GetActiveScene always returns a valid one. In Unity the
    /// name is that of the loaded scene.
    /// </summary>
    public string name => _valid ? "Main" : null;
    public GameObject[] GetRootGameObjects() => _valid ? Host.Objects.Where(g => !g._dead && !g._asset && g._t._parent is null).ToArray() : new GameObject[0];
  }
  public static class SceneManager {
    public static Scene GetActiveScene() => new(true);
  }
}

namespace UnityEngine.Events {
  public delegate void UnityAction();
  public delegate void UnityAction<T0>(T0 arg0);
  public abstract class UnityEventBase {}
  public class UnityEvent : UnityEventBase {
    readonly List<UnityAction> _calls = new();
    public void AddListener(UnityAction call) => _calls.Add(call);
    public void RemoveListener(UnityAction call) => _calls.Remove(call);
    public void RemoveAllListeners() => _calls.Clear();
    public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
  }
  public class UnityEvent<T0> : UnityEventBase {
    readonly List<UnityAction<T0>> _calls = new();
    public void AddListener(UnityAction<T0> call) => _calls.Add(call);
    public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
    public void RemoveAllListeners() => _calls.Clear();
    public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
  }
}
