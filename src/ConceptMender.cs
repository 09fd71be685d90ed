/*
 * Animates a mender from mend events. Each event arriving more than 0.3s after the last starts a
 * beat, which moves the active tool round-robin through the muzzle list, flashes it and resets
 * target scoring. Per-rig state S carries the beat time, current and next tool, and aim, and every
 * slot's Step reads it through Live. Swing turns beat timing into a signed curve, and each Work
 * method maps that curve onto joints, offsets, glow and heat of named parts. Elev callbacks read
 * the Swing value that their slot's Work method stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo
{
  // Mender variants:
  //  a   Claw pinches on the beat
  //  a1  Injector and Cross push down together; a steel Rod extends below the Hub
  //  a2  Core pulses and heats on the beat while the arms swing
  //  b2  both lower arms chain their tools
  public sealed class ConceptMender : ConceptHook
  {
    public override PieceType Type { get { return PieceType.Mender; } }
    /// <summary>
    /// Held per rig through rig.State, so every slot and callback on one rig shares the same beat
    /// and aim.
    /// </summary>
    sealed class S
    {
      /// <summary>
      /// Last is the current beat's start, Cast the latest free event, and SurgeAt the beat that
      /// already flashed a surge. The -9 defaults make the first mend event start a beat and keep
      /// every age large until then. AimV is the best score seen this beat.
      /// </summary>
      public float Last = -9f, Cast = -9f, SurgeAt = -9f, AimV, Swing;
      /// <summary>
      /// Aim is the targeted id or -1, Prev is the previous beat's target, and N counts beats to
      /// pick tools round-robin.
      /// </summary>
      public int Aim = -1, Prev = -1, N;
      /// <summary>
      /// Tool fires this beat; Next is the tool that winds up before the next beat.
      /// </summary>
      public ConceptMuzzleData Tool, Next;
      public Transform Rod;
      public float RodTop;
    }
    /// <summary>
    /// Expected beat spacing, used only to time wind-ups; actual beats start from mend events.
    /// </summary>
    const float Beat = 1f;
    const int MendCore = 0x73FF80, MendSurge = 0xD9FFCC;
    /// <summary>
    /// Unit push directions for the Injector in a2 and b2.
    /// </summary>
    static readonly Vector3 InjA2 = new Vector3(0.287f, -0.958f, 0f).normalized;
    static readonly Vector3 InjB2 = new Vector3(0.09f, -1f, 0f).normalized;
    static readonly string[] B2Own = { "Injector" };

    public ConceptMender()
    {
      // a1 sets its own Setup, which runs Begin and then builds the Rod.
      Defaults.Setup = Begin;

      // Every Step goes through Live first, so a stale aim is cleared before animating; dt is
      // unused.
      Slots["default"] = new ConceptSlot { Step = (r, dt) => WorkDefault(r, Live(r)) };
      // Claw pinches on the beat.
      Slots["a"] = new ConceptSlot { Step = (r, dt) => WorkA(r, Live(r)), Elev = ClawElev };
      // From the Swing stored by WorkB, b sits at 24 at rest, dips to 12 at the peak stroke and
      // rises to 30 at full wind-up.
      Slots["b"] = new ConceptSlot { Step = (r, dt) => WorkB(r, Live(r)),
        Elev = (r, at) => Dip(r, 24f, 12f, 6f) };

      // A1: Injector and Cross push down together; the Rod extends from just below the Hub.
      Slots["a1"] = new ConceptSlot { Setup = r => { Begin(r); Rod(r); }, Step = (r, dt) => WorkA1(r, Live(r)) };
      // A2: the Core pulses on the beat while the arms swing.
      Slots["a2"] = new ConceptSlot { Step = (r, dt) => WorkA2(r, Live(r)) };

      // Gentler Dip: 14 at rest, 5 at the peak stroke, 19 at full wind-up.
      Slots["b1"] = new ConceptSlot { Step = (r, dt) => WorkB1(r, Live(r)),
        Elev = (r, at) => Dip(r, 14f, 9f, 5f) };
      Slots["b2"] = new ConceptSlot { Step = (r, dt) => WorkB2(r, Live(r)) };
    }
    // b2 drives the Injector itself.
    public override ICollection<string> OwnParts(string slot) { return slot == "b2" ? B2Own : null; }

    // first tool; the tether starts at its muzzle
    static void Begin(ConceptRig rig)
    {
      var s = rig.State<S>();
      var ms = rig.MuzzleData;
      // Before any beat, the first muzzle is both current and next. With no muzzles both are null
      // and no tether is set.
      s.Tool = s.Next = ms.Count > 0 ? ms[0] : null;
      rig.TetherFrom = null;
      // The lambda reads s.Tool on each call, so the tether follows whichever tool the latest beat
      // chose.
      if (s.Tool != null) rig.TetherFrom = () => rig.At(s.Tool.Part, s.Tool.P);
    }
    // a mend event starts a new beat unless one started within the last 0.3s
    public override bool OnEvent(ConceptRig rig, ref FxEvent e)
    {
      if (e.Kind != FxKind.Mend) return false;
      var s = rig.State<S>();
      // Events within 0.3s of the beat join it, so a volley across several targets counts as one
      // beat and one aim contest.
      if (rig.T - s.Last > 0.3f) Tick(rig, s);
      if (s.Tool == null) return false;
      Vector3 from = rig.At(s.Tool.Part, s.Tool.P), to = e.To;
      e.From = from;
      // A free event only stamps Cast, which b2 uses to raise both arms, and flashes the muzzle;
      // it never competes for the aim.
      if (e.Key == "free")
      {
        s.Cast = rig.T;
        ConceptFx.Glow(from, new FxOpt { Color = MendSurge, Size = 0.45f, Grow = 0.7f, Life = 0.3f, Alpha = 0.9f });
        ConceptFx.Burst(from, new FxOpt { N = 14, Color = MendSurge, Speed = 2.2f, Spread = 0.9f, Size = 0.05f, Life = 0.45f, Drag = 1.5f });
        return false;
      }
      Aim(rig, s, e.Who, to);
      if (e.Key == "surge")
      {
        // once per beat
        if (s.SurgeAt != s.Last)
        {
          s.SurgeAt = s.Last;
          ConceptFx.Glow(from, new FxOpt { Color = MendSurge, Size = 0.36f, Grow = 0.5f, Life = 0.25f, Alpha = 0.85f });
          ConceptFx.Burst(from, new FxOpt { N = 8, Color = MendSurge, Speed = 1.6f, Spread = 0.8f, Size = 0.05f, Life = 0.4f, Drag = 2f });
        }
        // The target glow is delayed 0.45s and uses the position captured now.
        rig.After(0.45f, () =>
        {
          ConceptFx.Glow(to, new FxOpt { Color = MendSurge, Size = 1.4f, Grow = 0.8f, Life = 0.3f, Alpha = 0.55f });
        });
      }
      return false;
    }
    static void Tick(ConceptRig rig, S s)
    {
      var ms = rig.MuzzleData;
      if (ms.Count == 0) return;
      // Takes the tool at N and advances, then Next looks one ahead. With 3 muzzles the first beat
      // uses 0 with next 1, and the third uses 2 with next 0.
      s.Tool = ms[s.N++ % ms.Count];
      s.Next = ms[s.N % ms.Count];
      s.Last = rig.T;
      // Resetting AimV makes the first Aim of the new beat always win; Prev keeps the old target
      // for the stickiness bonus.
      s.Prev = s.Aim;
      s.AimV = float.MaxValue;
      Vector3 at = rig.At(s.Tool.Part, s.Tool.P);
      ConceptFx.Glow(at, new FxOpt { Color = MendCore, Size = 0.24f, Grow = 0.3f, Life = 0.2f, Alpha = 0.8f });
      ConceptFx.Burst(at, new FxOpt
      {
        N = 5, Color = MendCore, Speed = 1.1f, Dir = rig.Turn(s.Tool.Part, s.Tool.D).normalized,
        Spread = 0.7f, Size = 0.045f, Life = 0.35f, Drag = 2,
      });
      if (rig.Key == "a2")
      {
        var core = rig.Part("Core");
        if (core != null)
          ConceptFx.Light(rig.At("Core", core.Data.Hinge), new FxOpt
          { Color = 0x7DFF8A, Intensity = 2.4f, Distance = 5, Life = 0.35f });
      }
    }
    // aim at the most damaged target of this beat; the previous target is slightly preferred
    static void Aim(ConceptRig rig, S s, int id, Vector3 at)
    {
      // The lower score wins, and the previous beat's target gets 0.12 taken off. A previous
      // target at 0.6 scores 0.48 and beats a newcomer at 0.5; ties keep the earlier target.
      float frac = Health(id) - (id == s.Prev ? 0.12f : 0f);
      if (frac >= s.AimV) return;
      s.AimV = frac;
      s.Aim = id;
      rig.AimAt(at);
    }
    // id 0 is the Core; anything else is a built piece
    static float Health(int id)
    {
      if (id == 0)
      {
        var s = Siege.Instance ? Siege.Instance.View : new SiegeState();
        // A zero CoreMax counts as full health and avoids dividing by zero.
        return s.CoreMax > 0 ? s.CoreHp / (float)s.CoreMax : 1f;
      }
      PieceState st;
      // Guard counts as health, so a shielded piece can score above 1; unknown ids score 1.
      return BuildSystem.Instance && BuildSystem.Instance.TryGetState(id, out st) && st.MaxHp > 0
        ? (st.Hp + st.Guard) / (float)st.MaxHp : 1f;
    }
    // the aim is dropped once the last beat is more than 2s old
    static S Live(ConceptRig rig)
    {
      var s = rig.State<S>();
      // Runs on every Step, so the rig drops its target 2s after the last beat.
      if (s.Aim != -1 && rig.T - s.Last > 2f)
      {
        rig.AimAt(null);
        s.Aim = -1;
      }
      return s;
    }
    /// <summary>
    /// Positive after a beat for the part that is Tool: it sweeps from -1 to 1 in the first 0.07s,
    /// then its fall argument runs from 0 to 1 by age back. Negative in the lead seconds before the
    /// next beat for the part that is Next. If one part is both, Min lets the wind-up win.
    /// </summary>
    static float Swing(ConceptRig rig, S s, string part, float lead, float back)
    {
      float k = 0f;
      // to counts down to the expected next beat and goes negative when no event arrives.
      float age = rig.T - s.Last, to = s.Last + Beat - rig.T;
      if (s.Tool?.Part == part && age < back)
        k = age < 0.07f ? Smooth(age / 0.07f) * 2f - 1f
                        : 1f - Smooth((age - 0.07f) / (back - 0.07f));
      // wind up ahead of the next beat
      if (s.Next?.Part == part && to < lead) k = Mathf.Min(k, -Smooth(1f - to / lead) * Late(to));
      return k;
    }
    /// <summary>
    /// Damps an overdue wind-up: the Smooth argument is negative until to reaches -0.1 and reaches
    /// 1 at -0.4.
    /// </summary>
    static float Late(float to) { return 1f - Smooth((-to - 0.1f) / 0.3f); }
    // A child part turns with its parent's current joint angle.
    static void Chain(ConceptRig rig, string child, string parent, Vector3 push = default(Vector3))
    {
      // Sets the child's offset first (zero by default, which clears any earlier push), then turns
      // the child about the parent's hinge by the parent's joint angle clamped to its limits.
      // Callers set the parent's Joint beforehand. Does nothing if either part or the joint data
      // is missing.
      var p = rig.Part(parent);
      var c = p != null ? p.Data.Joint : null;
      var wrist = rig.Part(child);
      if (c == null || wrist == null) return;
      wrist.Offset = push;
      wrist.TurnAbout(BossRig.Turn(c.Axis, Mathf.Clamp(p.Joint, c.Lo, c.Hi)), p.Data.Hinge);
    }
    static void WorkDefault(ConceptRig rig, S s)
    {
      float w = Swing(rig, s, "Wrench", 0.35f, 0.55f), j = Swing(rig, s, "Injector", 0.35f, 0.55f);
      float t = rig.T;
      // The small sine terms keep idle motion going between beats.
      Joint(rig, "ForearmL", -24f * Wind(w) + 7f * Hit(w) + 2.5f * Mathf.Sin(t * 2.3f));
      Joint(rig, "Wrench", 36f * Hit(w) - 14f * Wind(w));
      Chain(rig, "Wrench", "ForearmL");
      // The Injector strokes further (22) than it winds up (12).
      Joint(rig, "Injector", (j > 0f ? 22f : 12f) * j + 2f * Mathf.Sin(t * 1.9f + 1f));
      Glow(rig, "Injector", 1f + 2.5f * Hit(j));
    }
    static void WorkA(ConceptRig rig, S s)
    {
      // Pinch on the beat.
      float k = s.Swing = Swing(rig, s, "Claw", 0.45f, 0.45f);
      // The wind-up swings both fingers by up to 28 degrees, while the stroke moves them only 3.
      float open = k < 0 ? 28f * k : 3f * k;
      Joint(rig, "FingerL", open);
      Joint(rig, "FingerR", open);
    }
    static float ClawElev(ConceptRig rig, Vector3 at)
    {
      // Pitch starts at 4 and grows by 2.4 per unit of horizontal distance, capped at 30. A target
      // 5 units away gives 16, plus up to 7 on the wind-up and minus up to 3 on the stroke.
      Vector3 d = at - rig.Root.position; d.y = 0;
      float k = rig.State<S>().Swing;  // ClawElev only fires while A's slot is live
      return Mathf.Clamp(4f + 2.4f * d.magnitude, 0f, 30f) + 7f * Wind(k) - 3f * Hit(k);
    }
    static float Dip(ConceptRig rig, float rest, float down, float up)
    {
      float k = rig.State<S>().Swing;
      return rest - down * Hit(k) + up * Wind(k);
    }
    static void WorkA1(ConceptRig rig, S s)
    {
      float age = rig.T - s.Last, to = s.Last + Beat - rig.T;
      // Not tied to the active tool: k ramps up in the last 0.3s before the expected beat, holds
      // at 1 for 0.12s after it, then fades over 0.4s.
      float k = Mathf.Max(to < 0.3f ? Smooth(1f - to / 0.3f) * Late(to) : 0f,
                          age < 0.12f ? 1f : 1f - Smooth((age - 0.12f) / 0.4f));
      // Injector and Cross share the push.
      var shove = new Vector3(0, -0.3f * k, 0);
      Offset(rig, "Injector", shove);
      Offset(rig, "Cross", shove);
      // Glow falls linearly from 3.2 to 1 over 0.3s after the beat.
      Glow(rig, "Injector", 1f + 2.2f * (age < 0.3f ? 1f - age / 0.3f : 0f));
      // The Rod follows the push and hides while retracted.
      if (s.Rod == null) return;
      bool show = -shove.y > 0.01f;
      if (s.Rod.gameObject.activeSelf != show) s.Rod.gameObject.SetActive(show);
      // Unity's cylinder primitive is 2 units tall, so a y scale of len*0.5 gives length len, and
      // centring it len/2 below RodTop keeps its top fixed. At full push len is 0.34, the scale
      // 0.17, the centre RodTop-0.17.
      float len = -shove.y + 0.04f;
      s.Rod.localScale = new Vector3(0.07f, len * 0.5f, 0.07f);
      s.Rod.localPosition = new Vector3(0, s.RodTop - len * 0.5f, 0);
    }
    static void Rod(ConceptRig rig)
    {
      // Reuse the rig's iron material.
      Material steel = null;
      foreach (var p in rig.Parts)
      {
        // Finds the part material slot named T5Iron and takes the shared renderer material at that
        // index.
        int i = Array.IndexOf(p.Materials, "T5Iron");
        if (i >= 0 && p.Renderer != null && i < p.Renderer.sharedMaterials.Length) { steel = p.Renderer.sharedMaterials[i]; break; }
      }
      // Without that material no rod is built, and WorkA1 skips the rod.
      if (steel == null) return;
      var cap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
      UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
      cap.name = "Rod";
      cap.layer = rig.gameObject.layer;
      cap.GetComponent<Renderer>().sharedMaterial = steel;
      // Parented without keeping world position, so WorkA1's localPosition is relative to Root;
      // the rod stays hidden until the first push.
      cap.transform.SetParent(rig.Root, false);
      cap.SetActive(false);
      var s = rig.State<S>();
      s.Rod = rig.Add(cap).transform;
      // The rod's top sits 0.02 above the Hub box's lowest point.
      s.RodTop = rig.Box("Hub").min.y + 0.02f;
    }
    static void WorkA2(ConceptRig rig, S s)
    {
      // The Core moves only on beats where it is the Tool or Next muzzle part.
      float k = Swing(rig, s, "Core", 0.35f, 0.6f);
      float hit = Hit(k), wind = Wind(k);
      float t = rig.T;
      // Core swells and heats on the beat.
      var core = rig.Part("Core");
      if (core != null)
      {
        // Swells up to 10% on the stroke and shrinks 3% on the wind-up; heat idles near 0.12 with
        // a small sine.
        core.Scale = 1f + 0.1f * hit - 0.03f * wind;
        core.Heat = 0.12f + 0.05f * Mathf.Sin(t * 3f) + 0.9f * hit;
      }
      Joint(rig, "ArmR", 14f * hit - 12f * wind);
      Joint(rig, "WrenchR", 30f * hit - 8f * wind);
      Chain(rig, "WrenchR", "ArmR");
      Joint(rig, "WrenchB", 14f * Mathf.Sin(t * 1.6f) + 20f * hit);
      Offset(rig, "Injector", InjA2 * (0.07f * hit - 0.02f * wind));
      Glow(rig, "Injector", 1f + 1.5f * hit);
    }
    static void WorkB(ConceptRig rig, S s)
    {
      // Dart on the beat.
      float k = s.Swing = Swing(rig, s, "Injector", 0.35f, 0.55f);
      var ms = rig.MuzzleData;
      if (ms.Count > 0)
        Offset(rig, "Injector", ms[0].D.normalized * (0.1f * Hit(k) - 0.03f * Wind(k)));
      Glow(rig, "Injector", 1f + 2f * Hit(k));
    }
    static void WorkB1(ConceptRig rig, S s)
    {
      // Wrench turns on the beat: +34 on the stroke, -22 on the wind-up.
      float k = s.Swing = Swing(rig, s, "Wrench", 0.35f, 0.55f);
      Joint(rig, "Wrench", k > 0 ? 34f * k : 22f * k);
    }
    static void WorkB2(ConceptRig rig, S s)
    {
      float k = Swing(rig, s, "Claw", 0.3f, 0.45f);
      float j = Swing(rig, s, "Injector", 0.3f, 0.45f);
      float t = rig.T;
      float age = t - s.Cast;
      // Follows the latest free cast: it rises over 0.15s, and its fall term's argument runs from
      // 0 at 0.5s to 1 at 1.1s.
      float lift = age < 0.15f ? Smooth(age / 0.15f) : 1f - Smooth((age - 0.5f) / 0.6f);
      // Each arm carries its tool: Claw on ArmL, Injector on ArmR.
      Joint(rig, "ArmL", 16f * Wind(k) - 5f * Hit(k) + 28f * lift + 2f * Mathf.Sin(t * 1.9f));
      Joint(rig, "Claw", 38f * Hit(k) - 10f * Wind(k));
      Chain(rig, "Claw", "ArmL");
      // ArmR mirrors ArmL, so a cast spreads both arms by 28 in opposite directions.
      Joint(rig, "ArmR", -16f * Wind(j) + 5f * Hit(j) - 28f * lift + 2f * Mathf.Sin(t * 1.7f + 1f));
      // The Injector's stroke push is passed into Chain, because Chain overwrites the offset.
      Chain(rig, "Injector", "ArmR", InjB2 * (0.09f * Hit(j)));
      Glow(rig, "Injector", 1f + 2f * Hit(j));
    }
    /// <summary>
    /// Hit and Wind split a swing value into its stroke and wind-up magnitudes, each 0 on the other
    /// side.
    /// </summary>
    static float Hit(float v) { return Mathf.Max(0, v); }
    static float Wind(float v) { return Mathf.Max(0, -v); }
    static float Smooth(float k) { return ConceptRig.Smooth(k); }
    /// <summary>
    /// These helpers skip missing parts, so a variant without a named part still animates the rest.
    /// </summary>
    static void Joint(ConceptRig rig, string n, float deg) { var p = rig.Part(n); if (p != null) p.Joint = deg; }
    static void Glow(ConceptRig rig, string n, float glow) { var p = rig.Part(n); if (p != null) p.Glow = glow; }
    static void Offset(ConceptRig rig, string n, Vector3 d) { var p = rig.Part(n); if (p != null) p.Offset = d; }
  }
}
