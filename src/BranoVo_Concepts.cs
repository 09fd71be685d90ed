/*
 * Describes weapon and chassis parts as plain data records, and pairs each record with the live
 * Unity objects and animation state of a running rig. ConceptPartData stores positions, numbers
 * and strings in keyed dictionaries, and its accessors read them without failing when something is
 * missing. ConceptPart wraps one data record with its node, model, renderer, last fire times and
 * per-material emission overrides, which the module then reads. ConceptHook holds one instance per
 * PieceType in a static registry built by reflection on first use. Its Setup, Fire, Step and Elev
 * each run the delegate of the rig's slot (looked up by rig.Key) if there is one, otherwise the
 * hook's Defaults, and firing finally falls back to DefaultFire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace BranoVo
{
    // The SAME part set a rig gets, as data — points/angles/booleans instead of
    // live objects.
    public sealed class ConceptSpin
    {
        // Degrees
        // Rev per second
        // Back up to wind, forward to spin
        // After a shot, before a reindex may act
        public Vector3 Axis;
        public float Rate = 3.0f;
        public float Up = 0.5f;
        public float Down = 1.5f;
        public float? Index;
    }
    public sealed class ConceptJoint
    {
        // Degrees
        // At spawn / on getting hit / up close
        public Vector3 Axis;
        public float Lo;
        public float Hi;
    }
    public sealed class ConceptPartData
    {
        public string Name;
        public ConceptRole Role;
        // 1..3 evolution step
        public int Step;
        public Vector3 Hinge;
        // Model-local, NODE space — identical at every step
        public Bounds Box;
        public float Recoil;
        // Metres back (before the hinge math)
        public float RecoilBack = 0.12f;
        // 0..1; 0 = off
        public float Flicker;
        public float FlickerHz;
        public float Pulse;
        public float PulseHz;
        public ConceptSpin Spin;
        public ConceptJoint Joint;
        /// <summary>
        /// Maps each key to an array of positions; Point and PointsOf below are the null-safe way
        /// to read it, next to Values and Names.
        /// </summary>
        public Dictionary<string, UnityEngine.Vector3[]> Points;
        public Dictionary<string, float> Values;
        public Dictionary<string, string> Names;
        /// <summary>
        /// Gives only the first entry of the key's array. Returns null when Points is null, the key
        /// is absent or the array is empty, so callers check HasValue instead of catching an
        /// exception.
        /// </summary>
        public Vector3? Point(string key)
        {
            UnityEngine.Vector3[] p;
            if (this.Points == null || !this.Points.TryGetValue(key, out p) || p.Length == 0) return null;
            return p[0];
        }
        /// <summary>
        /// Hands back the stored array itself, not a copy, so writing into it changes this part's
        /// data. A missing key gives a new empty array, so callers can loop over the result without
        /// a null check.
        /// </summary>
        public Vector3[] PointsOf(string key)
        {
            UnityEngine.Vector3[] p;
            if (this.Points == null || !this.Points.TryGetValue(key, out p)) return new UnityEngine.Vector3[0];
            return p;
        }
        /// <summary>
        /// Returns null rather than 0 for a missing key, so a stored 0 can be told apart from an
        /// absent value.
        /// </summary>
        public float? Value(string key)
        {
            float v;
            if (this.Values == null || !this.Values.TryGetValue(key, out v)) return null;
            return v;
        }
        /// <summary>
        /// A missing key or a null Names dictionary both give null.
        /// </summary>
        public string Text(string key)
        {
            string v;
            if (this.Names == null || !this.Names.TryGetValue(key, out v)) return null;
            return v;
        }
    }
    public sealed class ConceptMuzzleData
    {
        // Where a round comes out, as DATA: the live rig does not guess it. Which
        // part holds the barrel for this slot/step (its own model-local point and
        // its own pose at the time); the module then turns it by the part's own
        // measured turn, so it stays on the barrel through the spin wind-up and
        // through the step swap instead of being a fixed offset off the part.
        public string Part;
        public Vector3 P;
        public Vector3 D;
    }
    public sealed class ConceptModelData
    {
        public string Name;
        public ConceptPartData[] Parts;
        // Where a round comes out, per facing — model-local (to the Model's root,
        // hinges unposed). The decode draws one stick-out line at the same
        // points, so the shot is the barrel, not a guess on it. Empty for a
        // module that bankrolls no ammunition of its own.
        public ConceptMuzzleData[] Muzzles;
        public Vector3? Pivot;
        public float Raised;
        public float Kick;
        // Deg, the arm's own
        public float KickBack = 0.12f;
        // Metres (so a scripted posing reproduces live motion)
        public float Lo = -20f;
        public float Hi = 35f;
        public Bounds Box;
    }
    public sealed class ConceptSlotData
    {
        public string Key;
        public string Model;
        public int Level;
        public int? Heat;
        public float Turn = 150f;
        public float Accel = 9f;
    }
    // One shot the player will take while an indicator sits over this module
    public sealed class Shot
    {
        public int I;
        public int K;
        public Vector3 From;
        public Vector3 Dir;
        public Vector3 To;
        public string Part;
        public bool Plate;
        // The shot's foe (primary) becomes wet armor here
        public bool Wet;
        public bool Link;
        // Everything the engine would check about what the cycle does to that foe,
        // worked out BEFORE the projectile moves
        public bool Boss;
        // NOT step-bound: the engine credits inc.link to EVERY foe the round crosses,
        // whatever step those foes stand at — so no module that pierces the full
        // armor list (the taser) may shed it by the foe's step alone.
        public Transform Target;
        public FxEvent Event;
    }
    // A prop's own neon. It exists so an indicator shared with other parts can't be
    // customized — the render module itself is, so it goes on the prop, not the
    // rig's shared Draw.
    public sealed class ConceptProp : MonoBehaviour { }
    public sealed class ConceptPart
    {
        /// <summary>
        /// Set once by the constructor. Name and Role read straight through it, so a part built
        /// with null data throws as soon as either one is read.
        /// </summary>
        public readonly ConceptPartData Data;
        // The Holder clone
        public UnityEngine.Transform Node;
        // The per-instance clone under it
        public UnityEngine.GameObject Model;
        public string Name { get { return this.Data.Name; } }
        public ConceptRole Role { get { return this.Data.Role; } }
        // The live parameters
        public UnityEngine.Renderer Renderer;
        /// <summary>
        /// Starts empty, so SetEmission finds no index and does nothing until the module fills this
        /// in.
        /// </summary>
        public string[] Materials = new string[0];
        // Radians right now, degrees in the scripted posing
        public float Joint;
        // It recolours the module, it doesn't add one — default it on
        public float Glow = 1.0f;
        // Scale of the whole prop (mesh and graphic)
        public float Scale = 1.0f;
        public float Spin;
        public float IndexTo;
        public float Heat;
        public UnityEngine.Vector3 Offset;
        public UnityEngine.Vector3 Back = new UnityEngine.Vector3(0, 0, -1);
        // A local rotation on top of this part's own pose, around its own node's
        // origin — nothing else in the pose datum composes with anything, so a view
        // rotation has no other place to go. Null means none.
        public UnityEngine.Quaternion? Rot;
        // A rotation applied AT a point — there is no TurnAbout in Unity, so it's
        // built out of what there is: a pivot node inserted between the part's node
        // and its parent, carrying this rotation, with the node's own position
        // overridden by hand on top of it. Null means none.
        public UnityEngine.Quaternion? About;
        public UnityEngine.Vector3 AboutAt;
        public bool Visible = true;
        public bool Muzzled;
        // 0 or 1, ANIMATED — a shot turns it to 1 (an instant), the decay in
        // FireConcepts brings it back. Lerped per frame onto the model's color.
        internal float _level;
        internal int[] _emitColor;
        internal float[] _emitAmount;
        // A prop's OWN neon, not its module's. LevelColor already writes one
        // color onto the whole module per frame; g.emit then rewrites the ONE
        // render module's, unconditionally, last-writer-wins. Everything that
        // was not the shared render part therefore recoloured the
        // render module — a supposed no-op. Only when an entry exists does
        // the prop own a color, and only for materials the profile names.
        internal bool _lit;
        internal bool _hold;
        // The moves a prop owns, set by a per-prop forward — read by the module, same as Joint and Heat
        // the offset the prop is LAID DOWN by rather than the mesh's Offset, which
        // the prop still owns. Without this a move handed to it would displace
        // it OFF the sight it has to sit on
        internal UnityEngine.Vector3 _off;
        /// <summary>
        /// Both fire times start at -9, so before any shot the part looks as if it last fired long
        /// ago. Fire moves the newer time into _fires0 before storing the new one.
        /// </summary>
        internal float _fires0 = -9.0f;
        internal float _fires1 = -9.0f;
        internal Color[] _kd = new Color[0];
        internal Color[] _ke = new Color[0];
        // the authored color, so the animation has somewhere to read from after the
        // first write — without this a second shot fades up from whatever the
        // last write left behind
        internal float[] _e0 = new float[0];
        /// <summary>
        /// Returns the most recent time passed to Fire, or -9 if Fire was never called.
        /// </summary>
        public float LastFire { get { return this._fires1; } }
        public ConceptPart(ConceptPartData d) { this.Data = d; }
        /// <summary>
        /// Keeps the last two shot times: after Fire(2) and then Fire(3), _fires0 is 2 and _fires1
        /// (LastFire) is 3.
        /// </summary>
        public void Fire(float t) { this._fires0 = this._fires1; this._fires1 = t; }
        /// <summary>
        /// Only stores the two values. Passing null clears About but still overwrites AboutAt with
        /// the new point.
        /// </summary>
        public void TurnAbout(UnityEngine.Quaternion? q, UnityEngine.Vector3 at)
        {
            this.About = q; this.AboutAt = at;
        }
        /// <summary>
        /// Records an emission colour and strength for one named material of this part. A material
        /// name that is not in Materials is ignored.
        /// </summary>
        public void SetEmission(string material, int color, float amount)
        {
            var i = System.Array.IndexOf(this.Materials, material);
            if (i < 0) return;      // a surface the profile doesn't carry: nothing to repaint
            // Both arrays are created together on the first hit, sized to Materials at that
            // moment; only _emitAmount is checked, because the two are always allocated as a pair.
            if (this._emitAmount == null)
            {
                this._emitAmount = new float[this.Materials.Length];
                this._emitColor = new int[this.Materials.Length];
            }
            this._emitColor[i] = color;
            // Negative strengths are raised to zero, so an amount of -0.5 is stored as 0; values
            // above 1 are kept unchanged.
            this._emitAmount[i] = UnityEngine.Mathf.Max(0.0f, amount);
        }
    }
    // Anything here may be left null to fall back to the hook's defaults
    public sealed class ConceptSlot
    {
        // The hook's role and part names are fixed
        public System.Action<ConceptRig> Setup;
        public System.Action<ConceptRig, Shot> Fire;
        public System.Action<ConceptRig, float> Step;
        public System.Func<ConceptRig, UnityEngine.Vector3, float> Elev;
        /// <summary>
        /// An untyped object that the hook reads back through Cfg&lt;T&gt;. If it is not of the
        /// requested type, the hook's Defaults.Cfg is tried next.
        /// </summary>
        public object Cfg;
    }
    // One engine-side type = one of these.
    public abstract class ConceptHook
    {
        /// <summary>
        /// Shared by every hook type. It is filled once by For and then maps each PieceType to a
        /// single instance.
        /// </summary>
        private static Dictionary<PieceType, ConceptHook> _all;

        public abstract PieceType Type { get; }
        public virtual bool OwnSounds { get { return false; } }

        // Fires `cadence` times a second while the indicator is held
        public virtual bool Cadence { get { return false; } }

        // Parts this module's Setup owns that are NOT obtainable from the slot's
        // piece profile. A piece profile is a chassis's OR a weapon's, and this
        // lists the parts that type owns regardless of which kind of piece it
        // is — a mantlet only a gun has, an ammo rack only something with a
        // cooldown has, a leg only something that moves has. Null means none, and
        // the decode takes none either: what it reports is exactly what the port
        // instantiates.
        public virtual System.Collections.Generic.ICollection<string> OwnParts(string slot) { return null; }

        /// <summary>
        /// Used when the rig has no slot entry, or when its slot leaves a delegate null.
        /// </summary>
        protected readonly ConceptSlot Defaults = new ConceptSlot();
        /// <summary>
        /// Keyed by ConceptRig.Key. A rig with a null Key never matches an entry, so it always uses
        /// Defaults.
        /// </summary>
        protected readonly Dictionary<string, ConceptSlot> Slots = new Dictionary<string, ConceptSlot>();

        // Called from the engine's reconcile. Return true if you took the event —
        // set e.Cancel to stop the engine running its own vfx too (or instead).
        public virtual bool OnEvent(ConceptRig rig, ref FxEvent e) { return false; }
        // Where a concept's gun fires from, measured off the model and passed
        // through onto Shot.From — null leaves the engine's own andoraFire position
        // alone (the torrent hook's, whose guns are walls, not spinning weapons).
        public virtual Vector3? AimFor(ConceptRig rig, FxEvent e) { return null; }

        /// <summary>
        /// Runs the slot's Setup if there is one, otherwise Defaults.Setup. When both are null,
        /// nothing runs.
        /// </summary>
        public virtual void Setup(ConceptRig rig) { var f = this.SlotOf(rig) != null && this.SlotOf(rig).Setup != null ? this.SlotOf(rig).Setup : this.Defaults.Setup; if (f != null) f(rig); }
        // The fallback runs the ENGINE's own shot vfx, not a placeholder —
        // otherwise the r21 scene's slot 5 and the torrent core would go silent
        // the moment this file took over their firing.
        public virtual void Fire(ConceptRig rig, Shot sh) { var f = this.SlotOf(rig) != null && this.SlotOf(rig).Fire != null ? this.SlotOf(rig).Fire : this.Defaults.Fire ?? DefaultFire; f(rig, sh); }
        public virtual void Step(ConceptRig rig, float dt) { var f = this.SlotOf(rig) != null && this.SlotOf(rig).Step != null ? this.SlotOf(rig).Step : this.Defaults.Step; if (f != null) f(rig, dt); }
        /// <summary>
        /// Returns null, not 0, when neither the slot nor Defaults supplies an Elev. That lets
        /// callers tell "no opinion" apart from a zero result.
        /// </summary>
        public virtual float? Elev(ConceptRig rig, UnityEngine.Vector3 at) { var f = this.SlotOf(rig) != null && this.SlotOf(rig).Elev != null ? this.SlotOf(rig).Elev : this.Defaults.Elev; return f == null ? (float?)null : f(rig, at); }

        /// <summary>
        /// The standard shot: a muzzle flash at size 0.30, then a streaked projectile from sh.From
        /// to sh.To at speed 90 that can follow sh.Target.
        /// </summary>
        public static void DefaultFire(ConceptRig rig, Shot sh)
        {
            ConceptFx.MuzzleFlash(sh, new FxOpt { Size = 0.30f });
            ConceptFx.Fly(new FlyOpt
            {
                From = sh.From, To = sh.To, Target = sh.Target, Speed = 90, Streak = new StreakOpt { Len = 1.0f, Width = 0.05f, Color = 0xffc46a },
                OnHit = delegate(Projectile pr, Transform foe, Vector3 p) { ConceptFx.Sparks(p, new FxOpt { N = 3, Dir = -sh.Dir }); }
            });
        }
        /// <summary>
        /// Returns null when the rig has no Key or its Key has no slot. The dispatchers above then
        /// fall back to Defaults.
        /// </summary>
        protected ConceptSlot SlotOf(ConceptRig rig) { ConceptSlot s; return rig.Key != null && this.Slots.TryGetValue(rig.Key, out s) ? s : null; }
        /// <summary>
        /// Falls back to Defaults.Cfg when the slot is missing or its Cfg is not a T. Returns null
        /// when neither one matches.
        /// </summary>
        protected T Cfg<T>(ConceptRig rig) where T : class { var s = this.SlotOf(rig); var v = s != null ? s.Cfg as T : null; return v != null ? v : this.Defaults.Cfg as T; }

        // Unknown types still get a neutral renderer so the register page isn't
        // left with holes.
        private sealed class Plain : ConceptHook { private readonly PieceType _t; public Plain(PieceType t) { this._t = t; } public override PieceType Type { get { return this._t; } } }
        /// <summary>
        /// Builds the registry on the first call only. Later calls just look it up, and a PieceType
        /// with no hook gets a Plain that is cached, so repeated calls return the same instance.
        /// </summary>
        public static ConceptHook For(PieceType t)
        {
            if (_all == null)
            {
                _all = new Dictionary<PieceType, ConceptHook>();
                System.Type[] all;
                try { all = typeof(ConceptHook).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException err) { all = err.Types.Where(x => x != null).ToArray(); }
                foreach (var ty in all)
                {
                    if (ty.IsAbstract || !typeof(ConceptHook).IsAssignableFrom(ty)) continue;
                    // Only hooks with a public parameterless constructor are created here. Plain
                    // takes a PieceType in its constructor, so the scan skips it.
                    if (ty.GetConstructor(System.Type.EmptyTypes) == null) continue;
                    // The key comes from the instance's own Type property. If two classes report
                    // the same PieceType, the one enumerated later replaces the earlier one, and a
                    // hook whose constructor throws is logged and left out.
                    try { var h = (ConceptHook)Activator.CreateInstance(ty); _all[h.Type] = h; }
                    catch (Exception e) { ConceptRig.Warn("hook " + ty.Name, e); }
                }
            }
            ConceptHook r;
            if (!_all.TryGetValue(t, out r)) { var plain = new Plain(t); _all[t] = plain; return plain; }
            return r;
        }
    }
}
