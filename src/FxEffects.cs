/*
 * Declares the option bags and live handles for the effect calls: FxOpt for bursts, StreakOpt for
 * streaks and FlyOpt for flying projectiles. Almost every option is nullable, so an unset value
 * stays distinct from zero or false. A Projectile carries its FlyOpt with its position, heading,
 * age and distance, and owns two FxItem handles. An FxItem wraps one spawned object with its
 * materials, lifetime and an optional per-frame Tick callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using UnityEngine;
using UnityEngine.Rendering;

namespace BranoVo
{
	/// <summary>Options for <see cref="Fx.Burst" />.</summary>
	public sealed class FxOpt
	{
		/// <summary>
		/// Nullable like the fields below, so null means the caller left this option unset.
		/// </summary>
		public int? N;

		public Vector3? Dir;

		public float? Spread;

		public float? Speed;

		public float? Up;

		public float? Life;

		public float? Size;

		public Vector3? Size3;

		/// <summary>Scale to (size+grow) at end of life. 1 (default) = no grow, 0 = shrink away.</summary>
		public float? Grow;

		/// <summary>Palette.* 0x rgb override (default: tint by dmg type).</summary>
		public int? Color;

		/// <summary>0..1.</summary>
		public float? Alpha;

		public float? Drag;

		/// <summary>Downward accel (default 9.81).</summary>
		public float? Grav;

		public Vector3? Vel;

		public float? Jitter;

		/// <summary>Constant upward accel (embers/smoke).</summary>
		public float? Rise;

		/// <summary>Light.Spot(intensity) flash at pos.</summary>
		public float? Intensity;

		/// <summary>Light range (default auto).</summary>
		public float? Distance;

		/// <summary>Shadow-less pool under origin on floor (blood/goop).</summary>
		public float? Light;

		public Vector3? Normal;

		public float? R0;

		public float? R1;

		public float? R;

		public float? H;

		public float? Width;

		public int? Segs;

		public float? Jag;

		public float? Len;

		public float? Spin;

		public int? Smoke;

		public Texture Tex;

		/// <summary>
		/// Nullable bool, so unset stays distinct from an explicit false.
		/// </summary>
		public bool? Additive;

		public bool? OnTop;

		public float? FadeIn;

		public float? FadeOut;
	}

	/// <summary>Options for <see cref="Fx.Streak" />.</summary>
	public sealed class StreakOpt
	{
		public float? Len;

		public float? Width;

		/// <summary>0..1.</summary>
		public float? Alpha;

		/// <summary>Palette.* 0x rgb override.</summary>
		public int? Color;
	}

	/// <summary>Options for <see cref="Fx.Fly" />.</summary>
	public sealed class FlyOpt
	{
		/// <summary>From → To (or Target).</summary>
		public Vector3 From;

		public Vector3? To;

		public Transform Target;

		/// <summary>Instead of To: dir * Range.</summary>
		public Vector3? Dir;

		/// <summary>m/s.</summary>
		public float? Speed;

		/// <summary>Fixed flight-time (overrides Speed).</summary>
		public float? Time;

		/// <summary>Arc height 0..1 of dist.</summary>
		public float? Arc;

		public bool Home;

		/// <summary>Continue through targets (trail).</summary>
		public bool Pierce;

		public float? Range;

		/// <summary>Sweep radius for hit detect (default extent).</summary>
		public float? Radius;

		/// <summary>"rocket"|"arrow"|"tracer" + tint+additive. null = bare streak.</summary>
		public string Shot;

		public float? Scale;

		/// <summary>
		/// A nested StreakOpt, so a projectile's streak takes the same options as a standalone
		/// streak.
		/// </summary>
		public StreakOpt Streak;

		/// <summary>
		/// Each callback receives the Projectile itself, so it can reach that projectile's options,
		/// position and Hits set.
		/// </summary>
		public Action<Projectile, Transform, Vector3> OnHit;

		public Action<Projectile, Transform, Vector3> OnPass;

		public Action<Projectile, Vector3> OnEnd;

		public Action<Projectile, float> Step;
	}

	/// <summary>A live flying projectile (Fx.Fly handle).</summary>
	public sealed class Projectile
	{
		/// <summary>
		/// Holds the FlyOpt whose settings and callbacks apply to this Projectile.
		/// </summary>
		public FlyOpt O;

		public Vector3 From;

		public Vector3 Pos;

		public Vector3 To;

		/// <summary>Unit heading.</summary>
		public Vector3 Dir;

		/// <summary>Fwd-relative yaw/pitch (home re-aim).</summary>
		public Vector3 Off;

		public Transform Target;

		public float Age;

		public float Dist;

		/// <summary>
		/// A HashSet, so each Transform is stored once however often it is added; it is initialised
		/// here and is never null on a new Projectile.
		/// </summary>
		public readonly HashSet<Transform> Hits = new HashSet<Transform>();

		/// <summary>
		/// Two separate handles, so the body mesh and the streak each keep their own object,
		/// materials and age.
		/// </summary>
		public FxItem Mesh;

		public FxItem Streak;

		public object Tag;
	}

	/// <summary>Handle to a spawned effect (particle cluster, light, sprite, stretched mesh, or streak). Set <see cref="Tick" /> to drive, call <see cref="Destroy" /> to kill. Alpha auto-fades to Floor.</summary>
	public sealed class FxItem
	{
		public GameObject Obj;

		public Material Mat;

		public Material Mat2;

		/// <summary>
		/// Starts at 1 rather than 0, so a handle whose Life is never set still has a nonzero
		/// lifetime.
		/// </summary>
		public float Life = 1f;

		public float Age;

		public bool Alive;

		/// <summary>Inside-tick Destroy = handle is being reused; skip the idle return.</summary>
		public bool Manual;

		public Action<FxItem, float, float> Tick;

		public Vector3 V;

		public Vector3 W;

		public Vector3 S;

		public float Floor;

		public LineRenderer Line;

		internal string Kind;

		internal Renderer Rend;
	}
}
