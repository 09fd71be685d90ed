// Stand-in for UnityEngine (UnityEngine.ParticleSystemModule): a particle system that keeps real particles (emitted from
// its shape, moved by speed, gravity and drag, aged and removed) and draws nothing. It is simulated lazily up to
// Time.time whenever it is used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
  public enum ParticleSystemSimulationSpace { Local, World }
  public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
  public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
  public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
  public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
  public enum ParticleSystemNoiseQuality { Low, Medium, High }
  public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
  public enum ParticleSystemGradientMode { Color, Gradient }

  public class ParticleSystemRenderer : Renderer {
    public ParticleSystemRenderMode renderMode { get; set; }
    public Mesh mesh { get; set; }
    public float velocityScale { get; set; }
    public float lengthScale { get; set; } = 2f;
    public ParticleSystemRenderSpace alignment { get; set; }
    /// <summary>
    /// These bounds enclose particle centres only, unlike Unity, whose particle bounds also cover
    /// each particle's size.
    /// </summary>
    internal override Bounds World() {
      var ps = GetComponent<ParticleSystem>();
      var p = ps ? ps.World().ToList() : new List<Vector3>();
      if (p.Count == 0) return base.World();
      var b = new Bounds(p[0], Vector3.zero);
      foreach (var q in p) b.Encapsulate(q);
      return b;
    }
  }

  public class ParticleSystem : Component {
    // Modules are views of the system's settings, as in Unity (here small classes, copied for each system).
    public sealed class MainModule {
      public float duration { get; set; } = 5f;
      public bool loop { get; set; } = true;
      public bool playOnAwake { get; set; } = true;
      public int maxParticles { get; set; } = 1000;
      public ParticleSystemSimulationSpace simulationSpace { get; set; }
      public float simulationSpeed { get; set; } = 1f;
      public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
      public MinMaxCurve startLifetime { get; set; } = 5f;
      public MinMaxCurve startSpeed { get; set; } = 5f;
      public MinMaxCurve startSize { get; set; } = 1f;
      public MinMaxCurve startRotation { get; set; } = 0f;
      public bool startRotation3D { get; set; }
      public MinMaxCurve startRotationX { get; set; } = 0f;
      public MinMaxCurve startRotationY { get; set; } = 0f;
      public MinMaxCurve startRotationZ { get; set; } = 0f;
      public MinMaxCurve gravityModifier { get; set; } = 0f;
    }
    public sealed class EmissionModule {
      public bool enabled { get; set; } = true;
      public MinMaxCurve rateOverTime { get; set; } = 10f;
    }
    public sealed class ShapeModule {
      public bool enabled { get; set; } = true;
      public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
      public float radius { get; set; } = 1f;
      public float radiusThickness { get; set; } = 1f;
      public float angle { get; set; } = 25f;
      public Vector3 rotation { get; set; }
    }
    public sealed class VelocityOverLifetimeModule {
      public bool enabled { get; set; }
      public ParticleSystemSimulationSpace space { get; set; }
      public MinMaxCurve x { get; set; } = 0f;
      public MinMaxCurve y { get; set; } = 0f;
      public MinMaxCurve z { get; set; } = 0f;
      public MinMaxCurve orbitalX { get; set; } = 0f;
      public MinMaxCurve orbitalY { get; set; } = 0f;
      public MinMaxCurve orbitalZ { get; set; } = 0f;
      public MinMaxCurve radial { get; set; } = 0f;
    }
    public sealed class ColorOverLifetimeModule {
      public bool enabled { get; set; }
      public MinMaxGradient color { get; set; } = Color.white;
    }
    public sealed class SizeOverLifetimeModule {
      public bool enabled { get; set; }
      public MinMaxCurve size { get; set; } = 1f;
    }
    public sealed class LimitVelocityOverLifetimeModule {
      public bool enabled { get; set; }
      public MinMaxCurve drag { get; set; } = 0f;
      public bool multiplyDragByParticleSize { get; set; } = true;
      public bool multiplyDragByParticleVelocity { get; set; }
    }
    public sealed class RotationOverLifetimeModule {
      public bool enabled { get; set; }
      public MinMaxCurve z { get; set; } = 0f;
    }
    /// <summary>
    /// Noise settings are never read here, nor are colour or size over lifetime, so they change
    /// nothing, unlike Unity.
    /// </summary>
    public sealed class NoiseModule {
      public bool enabled { get; set; }
      public MinMaxCurve strength { get; set; } = 1f;
      public float frequency { get; set; } = 0.5f;
      public MinMaxCurve scrollSpeed { get; set; } = 0f;
      public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
    }

    /// <summary>
    /// TwoCurves mode gives constantMax here, where Unity picks a random point between the two
    /// curves. Start values and the emission rate are read at t = 0, so their curves give only
    /// their first value.
    /// </summary>
    public struct MinMaxCurve {
      public ParticleSystemCurveMode mode { get; set; }
      public float constant { get => constantMax; set => constantMax = value; }
      public float constantMin { get; set; }
      public float constantMax { get; set; }
      public AnimationCurve curve { get; set; }
      public float curveMultiplier { get; set; }
      public MinMaxCurve(float constant) : this() => this.constant = constant;
      public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
      public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
      public static implicit operator MinMaxCurve(float constant) => new(constant);
      // A value at time t (0..1 of a lifetime or cycle); two constants give a random one between them.
      internal float Pick(float t = 0f) => mode switch {
        ParticleSystemCurveMode.TwoConstants => Random.Range(constantMin, constantMax),
        ParticleSystemCurveMode.Curve => curve != null ? curve.Evaluate(t) * curveMultiplier : curveMultiplier,
        _ => constantMax,
      };
    }

    public struct MinMaxGradient {
      public ParticleSystemGradientMode mode { get; set; }
      public Color color { get; set; }
      public Gradient gradient { get; set; }
      public MinMaxGradient(Color color) : this() => this.color = color;
      public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
      public static implicit operator MinMaxGradient(Color color) => new(color);
      public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }

    public struct Particle {
      public Vector3 position { get; set; }
      public Vector3 velocity { get; set; }
      public Color32 startColor { get; set; }
      public float startSize { get; set; }
      public float rotation { get; set; }
      public float startLifetime { get; set; }
      public float remainingLifetime { get; set; }
      public uint randomSeed { get; set; }
    }

    // What is not set comes from the system's settings.
    public struct EmitParams {
      internal Vector3? _pos, _vel; internal Color32? _col; internal float? _size, _life;
      public Vector3 position { get => _pos ?? default; set => _pos = value; }
      public bool applyShapeToPosition { get; set; }
      public Vector3 velocity { get => _vel ?? default; set => _vel = value; }
      public Color32 startColor { get => _col ?? default; set => _col = value; }
      public float startSize { get => _size ?? 0f; set => _size = value; }
      public float startLifetime { get => _life ?? 0f; set => _life = value; }
    }

    MainModule _main = new();
    EmissionModule _emission = new();
    ShapeModule _shape = new();
    VelocityOverLifetimeModule _vol = new();
    ColorOverLifetimeModule _col = new();
    SizeOverLifetimeModule _sol = new();
    LimitVelocityOverLifetimeModule _lim = new();
    RotationOverLifetimeModule _rot = new();
    NoiseModule _noise = new();
    List<Particle> _ps = new();
    bool _playing, _emitting;
    float _last, _age, _due;
    public MainModule main => _main;
    public EmissionModule emission => _emission;
    public ShapeModule shape => _shape;
    public VelocityOverLifetimeModule velocityOverLifetime => _vol;
    public ColorOverLifetimeModule colorOverLifetime => _col;
    public SizeOverLifetimeModule sizeOverLifetime => _sol;
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => _lim;
    public RotationOverLifetimeModule rotationOverLifetime => _rot;
    public NoiseModule noise => _noise;

    static readonly MethodInfo Dup = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    static T Own<T>(T m) => (T)Dup.Invoke(m, null);
    // A new or cloned system gets modules of its own, needs a renderer (as [RequireComponent]) and plays on awake.
    internal override void Added() {
      _main = Own(_main); _emission = Own(_emission); _shape = Own(_shape); _vol = Own(_vol); _col = Own(_col);
      _sol = Own(_sol); _lim = Own(_lim); _rot = Own(_rot); _noise = Own(_noise); _ps = new(_ps);
      _last = Time.time;
      if (_main.playOnAwake) { _playing = _emitting = true; _age = 0f; }
    }
    internal override void Fit() { if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }

    public bool isPlaying { get { Sync(); return _playing; } }
    public int particleCount { get { Sync(); return _ps.Count; } }
    public void Play(bool withChildren = true) { Sync(); if (!_playing) _age = 0f; _playing = _emitting = true; }
    /// <summary>
    /// withChildren is ignored here, as it is in Play and Clear, so child systems keep running,
    /// unlike Unity.
    /// </summary>
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) {
      Sync(); _emitting = false;
      if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { _ps.Clear(); _playing = false; }
    }
    public void Clear(bool withChildren = true) { Sync(); _ps.Clear(); }
    public void Emit(int count) => Emit(new EmitParams(), count);
    public void Emit(EmitParams emitParams, int count) {
      Sync();
      for (int i = 0; i < count && _ps.Count < _main.maxParticles; i++) _ps.Add(New(emitParams));
    }
    public void SetParticles(Particle[] particles, int size) { Sync(); _ps = particles.Take(Math.Min(size, _main.maxParticles)).ToList(); }
    public int GetParticles(Particle[] particles) { Sync(); int n = Math.Min(particles.Length, _ps.Count); _ps.CopyTo(0, particles, 0, n); return n; }

    Particle New(EmitParams e) {
      var (pos, dir) = Shape();
      bool world = _main.simulationSpace == ParticleSystemSimulationSpace.World;
      if (world) { pos = transform.TransformPoint(pos); dir = transform.rotation * dir; }
      if (e._pos.HasValue) pos = e._pos.Value + (e.applyShapeToPosition ? pos - (world ? transform.position : Vector3.zero) : Vector3.zero);
      float life = e._life ?? _main.startLifetime.Pick();
      return new Particle {
        position = pos, velocity = e._vel ?? dir * _main.startSpeed.Pick(),
        startColor = e._col ?? (Color32)Color.white, startSize = e._size ?? _main.startSize.Pick(),
        rotation = (_main.startRotation3D ? _main.startRotationZ : _main.startRotation).Pick() * Mathf.Rad2Deg,
        startLifetime = life, remainingLifetime = life, randomSeed = (uint)Random.Range(0, int.MaxValue),
      };
    }

    // A local start point and direction from the shape (cones and circles lie in local XY and cones open along +Z).
    (Vector3, Vector3) Shape() {
      var s = _shape;
      if (!s.enabled) return (Vector3.zero, Vector3.forward);
      float a = Random.Range(0f, 2f * Mathf.PI), r = s.radius * Mathf.Lerp(1f, Mathf.Sqrt(Random.value), s.radiusThickness);
      var ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
      Vector3 p, d;
      switch (s.shapeType) {
        case ParticleSystemShapeType.Sphere: case ParticleSystemShapeType.Hemisphere:
          d = Random.onUnitSphere;
          if (s.shapeType == ParticleSystemShapeType.Hemisphere) d.z = Mathf.Abs(d.z);
          p = d * r; break;
        case ParticleSystemShapeType.Box: p = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f)); d = Vector3.forward; break;
        case ParticleSystemShapeType.Circle: p = ring * r; d = ring; break;
        default:
          p = ring * r;
          float spread = s.angle * Mathf.Deg2Rad * (s.radius > 0f ? r / s.radius : 1f);
          d = ring * Mathf.Sin(spread) + Vector3.forward * Mathf.Cos(spread); break;
      }
      var q = Quaternion.Euler(s.rotation);
      return (q * p, q * d);
    }

    // Particle positions in world space.
    internal IEnumerable<Vector3> World() {
      Sync();
      bool world = _main.simulationSpace == ParticleSystemSimulationSpace.World;
      return _ps.Select(p => world ? p.position : transform.TransformPoint(p.position));
    }

    // Runs the system from the last use up to Time.time: emission over time, ageing, gravity, velocity and drag.
    void Sync() {
      float dt = (Time.time - _last) * _main.simulationSpeed;
      _last = Time.time;
      if (dt <= 0f || !_playing) return;
      _age += dt;
      if (!_main.loop && _age > _main.duration) _emitting = false;
      var g = Physics.gravity * _main.gravityModifier.Pick() * dt;
      // multiplyDragByParticleSize and multiplyDragByParticleVelocity are ignored here, unlike
      // Unity, where they scale drag for each particle.
      float drag = _lim.enabled ? Mathf.Exp(-_lim.drag.Pick() * dt) : 1f;
      for (int i = _ps.Count - 1; i >= 0; i--) {
        var p = _ps[i];
        p.remainingLifetime -= dt;
        if (p.remainingLifetime <= 0f) { _ps.RemoveAt(i); continue; }
        float t = 1f - p.remainingLifetime / p.startLifetime;
        var v = (p.velocity + g) * drag;
        // The space, orbital and radial settings are ignored here, unlike Unity. x, y and z are
        // added as they are, in whatever space the particles are kept.
        var extra = _vol.enabled ? new Vector3(_vol.x.Pick(t), _vol.y.Pick(t), _vol.z.Pick(t)) : Vector3.zero;
        p.velocity = v;
        p.position += (v + extra) * dt;
        if (_rot.enabled) p.rotation += _rot.z.Pick(t) * Mathf.Rad2Deg * dt;
        _ps[i] = p;
      }
      if (_emitting && _emission.enabled) {
        _due += _emission.rateOverTime.Pick() * dt;
        int n = (int)_due; _due -= n;
        for (int i = 0; i < n && _ps.Count < _main.maxParticles; i++) _ps.Add(New(new EmitParams()));
      }
      if (!_emitting && _ps.Count == 0) _playing = false;
    }
  }
}
