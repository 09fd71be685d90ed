/*
 * Builds the firing effects for the gun piece. The constructor registers Fired as the per-shot
 * hook and Wisps as the per-step hook, then stores one Look per slot. Fired reads the rig's Look
 * and sends the shot down one of four paths by Round. Tracer is driven by the Look's fields; the
 * Ap, Rail and Heavy paths use fixed values and read only Round. Casing ejection and hit effects
 * are shared helpers. Wisps keeps a per-rig Heat value between steps, so barrel smoke follows how
 * long the gun has been firing.
 */
using UnityEngine;
namespace BranoVo {

public sealed class ConceptGun : ConceptHook {
  enum Round { Tracer, Ap, Rail, Heavy }
  const int GOLD = 0xFFC46A, BRASS = 0xC9A45A, ICE = 0xBFEAFF, AP = 0xFF7A2E, RAIL = 0x9FE4FF, HOT = 0xFFDCA0, WHITE = 0xFFF0C0;
  /// <summary>
  /// Tuning for one slot. The defaults give a plain gold tracer with no casing and no smoke. For
  /// the Ap, Rail and Heavy rounds every field except Round is ignored.
  /// </summary>
  sealed class Look { public Round Round; public float Flash = 0.3f, Light = 1.4f, Speed = 110f; public int Smoke, Casing, FlashColor = GOLD, SparkEvery = 1, Chips = 2; public bool Ice; public string Shot = "ShotGunBrass"; public StreakOpt Streak = Tail(1.1f, 0.06f, GOLD); }
  /// <summary>
  /// Heat held per rig. H counts seconds of recent firing and is kept between 0 and 3.
  /// </summary>
  sealed class Heat { public float H; }
  public override PieceType Type => PieceType.Gun;
  public override bool Cadence => true;

  public ConceptGun() {
    Defaults.Fire = Fired;
    Defaults.Step = Wisps;
    Defaults.Cfg = new Look();
    // Defaults.Cfg leaves Casing at 0, so no casings are ejected. The "default" slot ejects one
    // casing per shot, adds muzzle smoke and throws three chips on each hit.
    Slots["default"] = new ConceptSlot { Cfg = new Look { Smoke = 1, Casing = 1, Chips = 3 } };
    Slots["a"] = new ConceptSlot { Cfg = Storm("ShotGunStorm", 2) };
    Slots["a1"] = new ConceptSlot { Cfg = Storm("ShotGunTyphoon", 3) };
    Slots["a2"] = new ConceptSlot { Cfg = new Look { Flash = .24f, FlashColor = 0xD8F4FF, Light = .9f, SparkEvery = 3, Speed = 120f, Shot = "ShotGunHail", Streak = Tail(1.2f, .05f, ICE), Ice = true } };
    Slots["b"] = new ConceptSlot { Cfg = new Look { Round = Round.Ap } };
    Slots["b1"] = new ConceptSlot { Cfg = new Look { Round = Round.Rail } };
    Slots["b2"] = new ConceptSlot { Cfg = new Look { Round = Round.Heavy } };
  }

  /// <summary>
  /// Casing is an interval here: with 2, a casing comes out on shots 0, 2, 4 and so on.
  /// </summary>
  static Look Storm(string shot, int casing) => new Look { Flash = 0.24f, Light = 1f, SparkEvery = 2, Casing = casing, Speed = 130f, Shot = shot, Streak = Tail(1.3f, 0.045f, GOLD) };

  static StreakOpt Tail(float len, float width, int color) => new StreakOpt { Len = len, Width = width, Color = color };

  void Fired(ConceptRig rig, Shot sh) {
    var c = Cfg<Look>(rig);
    switch (c.Round) {
      case Round.Ap: Ap(rig, sh); return;
      case Round.Rail: Rail(rig, sh); return;
      case Round.Heavy: Heavy(rig, sh); return;
      default: Tracer(rig, sh, c); return;
    }
  }

  static void Tracer(ConceptRig rig, Shot sh, Look c) {
    if (c.Ice && sh.I % 3 == 0)
      ConceptFx.Smoke(sh.From, new FxOpt { N = 1, Color = 0xEAF7FF, Size = 0.06f, Grow = 0.3f, Alpha = 0.32f, Life = 0.7f, Dir = sh.Dir, Speed = 0.6f, Rise = 0.05f });
    ConceptFx.MuzzleFlash(sh, new FxOpt { Size = c.Flash, Color = c.FlashColor, Light = c.Light, Smoke = c.Smoke });
    if (sh.I % c.SparkEvery == 0)
      ConceptFx.Sparks(sh.From, new FxOpt { N = 1, Dir = sh.Dir, Spread = 0.3f, Speed = 6f, Color = GOLD, Life = .12f });
    // The guard skips ejection when Casing is 0, which also keeps Eject from computing a modulo by
    // zero.
    if (c.Casing > 0) Eject(rig, sh, c.Casing, false);
    // The hit effect is picked once per shot. Ice shots burst pale flakes back along the shot; all
    // others throw c.Chips sparks. The cast gives the conditional a type, since both branches are
    // lambdas.
    System.Action<Projectile, Transform, Vector3> hit = c.Ice
      ? (pr, f, p) => ConceptFx.Burst(p, new FxOpt { N = 4, Color = 0xE6F7FF, Speed = 2.2f, Size = .04f, Life = .35f, Grav = 5f, Dir = -sh.Dir, Spread = .8f })
      : (System.Action<Projectile, Transform, Vector3>)((pr, f, p) => Chips(p, sh, c.Chips));
    ConceptFx.Fly(new FlyOpt { From = sh.From, To = sh.To, Target = sh.Target, Speed = c.Speed, Shot = c.Shot, Streak = c.Streak, OnHit = hit });
  }

  static void Ap(ConceptRig rig, Shot sh) {
    ConceptFx.MuzzleFlash(sh, new FxOpt { Size = .34f, Color = 0xFFB070, Light = 1.6f, Smoke = 1 });
    ConceptFx.Sparks(sh.From, new FxOpt { N = 1, Dir = sh.Dir, Spread = .3f, Speed = 6f, Color = GOLD, Life = .12f });
    Eject(rig, sh, 1, true);
    // On a plated target, Armour adds ricochet sparks first, then Punch draws the longer white
    // plate streak.
    ConceptFx.Fly(new FlyOpt { From = sh.From, To = sh.To, Target = sh.Target, Speed = 90f, Shot = "ShotGunAP", Scale = 1.25f, Streak = Tail(.6f, .075f, AP), OnHit = (pr, f, p) => { if (sh.Plate) Armour(p, pr.Dir); Punch(p, pr.Dir, sh.Plate); } });
  }

  static void Rail(ConceptRig rig, Shot sh) {
    ConceptFx.MuzzleFlash(sh, new FxOpt { Size = .3f, Len = 1.2f, Color = RAIL, Light = 1.8f });
    // One ring flares just ahead of the muzzle and a smaller, fainter one 0.28 back along the
    // barrel.
    ConceptFx.Ring(sh.From + sh.Dir * .04f, new FxOpt { Normal = sh.Dir, R0 = .05f, R1 = .24f, Life = .12f, Color = RAIL });
    ConceptFx.Ring(sh.From - sh.Dir * .28f, new FxOpt { Normal = sh.Dir, R0 = .05f, R1 = .17f, Life = .1f, Color = RAIL, Alpha = .7f });
    var dir = (sh.To - sh.From).normalized;
    // The round flies along a fixed direction and pierces, with range capped at 18 even if the
    // stats allow more. OnPass sparks at each point it passes; OnEnd leaves a beam from the muzzle
    // to where it stopped.
    ConceptFx.Fly(new FlyOpt { From = sh.From, Dir = dir, Pierce = true, Range = Mathf.Min(rig.Stats.Range, 18f), Radius = .6f, Speed = 170f,
      Shot = "ShotGunRail", Streak = Tail(2.2f, .07f, RAIL),
      OnPass = (pr, f, p) => ConceptFx.Sparks(p, new FxOpt { N = 5, Color = 0xD8F6FF, Speed = 5f, Dir = dir, Spread = .8f, Life = .25f }),
      OnEnd = (pr, p) => ConceptFx.Beam(sh.From, p, new FxOpt { Color = RAIL, Width = .035f, Life = .3f, Alpha = .55f }) });
  }

  static void Heavy(ConceptRig rig, Shot sh) {
    // Horizontal vector at right angles to the shot. It is used to blow side puffs out to the left
    // and right.
    var side = Vector3.Cross(sh.Dir, Vector3.up).normalized;
    ConceptFx.MuzzleFlash(sh, new FxOpt { Size = .48f, Len = 1.4f, Color = HOT, Light = 2.4f, Distance = 4f, Smoke = 2 });
    // Runs for d = -1 and d = 1, making two puffs placed 0.1 out on each side.
    for (int d = -1; d <= 1; d += 2)
      ConceptFx.Smoke(sh.From + side * (d * .1f), new FxOpt { N = 1, Dir = side * d, Spread = .3f, Speed = 1.4f, Size = .07f, Grow = .35f, Alpha = .3f, Life = .55f, Rise = .1f });
    // Every second shot kicks up dust 0.06 above the rig root, under the muzzle.
    if (sh.I % 2 == 0)
      ConceptFx.Smoke(new Vector3(sh.From.x, rig.Root.position.y + .06f, sh.From.z), new FxOpt { N = 3, Dir = new Vector3(0, .15f, 0), Spread = 4f, Speed = 1.1f, Color = 0xB9AE9D, Size = .14f, Grow = .45f, Alpha = .22f, Life = .6f, Rise = .05f });
    Eject(rig, sh, 1, true);
    ConceptFx.Fly(new FlyOpt { From = sh.From, To = sh.To, Target = sh.Target, Speed = 95f, Shot = "ShotGunHeavy", Streak = Tail(1.4f, .09f, HOT),
      OnHit = (pr, f, p) => {
        ConceptFx.Flash(p, new FxOpt { Color = 0xFFD9A0, Size = .5f, Intensity = 1.6f, Distance = 3f, Life = .08f });
        ConceptFx.Sparks(p, new FxOpt { N = 7, Color = GOLD, Speed = 4.5f, Dir = -sh.Dir + new Vector3(0, .7f, 0), Spread = .9f, Life = .3f });
        // The debris colour depends on whether the target is plated.
        ConceptFx.Debris(p, new FxOpt { N = 1, Color = sh.Plate ? 0xB45A33 : 0x5A8794, Size = .05f, Speed = 2.4f, Life = .7f });
        if (sh.Plate) Punch(p, pr.Dir, true);
      } });
  }

  static void Eject(ConceptRig rig, Shot sh, int every, bool big) {
    // Only shots whose index is a multiple of every eject a casing.
    if (sh.I % every != 0) return;
    var bb = rig.Box("Receiver");
    var vel = rig.Turn("Receiver", new Vector3(1.4f + rig.Rand() * .8f, 1.3f + rig.Rand() * .8f, -.5f + rig.Rand() * .4f));
    // The casing spawns just past the receiver's max-x face, slightly above its centre. Its random
    // start velocity goes through rig.Turn before use. A big casing is larger on every axis.
    ConceptFx.Debris(rig.At("Receiver", new Vector3(bb.max.x + .02f, bb.center.y + .04f, bb.center.z)),
      new FxOpt { N = 1, Color = BRASS, Size3 = big ? new Vector3(.03f, .03f, .08f) : new Vector3(.02f, .02f, .055f), Vel = vel, Speed = .3f, Life = .9f, Spin = 20f });
  }

  static void Chips(Vector3 p, Shot sh, int n) =>
    ConceptFx.Sparks(p, new FxOpt { N = n, Dir = -sh.Dir + new Vector3(0, .6f, 0), Spread = .7f, Speed = 3.2f, Color = GOLD, Life = .22f });

  /// <summary>
  /// Plated hits get a longer, wider white streak (1.1) and three sparks. Others get a 0.7 streak
  /// in the AP colour and two sparks.
  /// </summary>
  static void Punch(Vector3 p, Vector3 dir, bool plate) {
    int c = plate ? WHITE : AP;
    ConceptFx.Beam(p, p + dir * (plate ? 1.1f : .7f), new FxOpt { Color = c, Width = plate ? .05f : .035f, Life = .09f, Alpha = .85f });
    ConceptFx.Sparks(p + dir * .12f, new FxOpt { N = plate ? 3 : 2, Color = c, Speed = 6.5f, Dir = dir, Spread = .3f, Life = .2f });
  }

  static void Armour(Vector3 p, Vector3 dir) {
    // Reverses the shot direction and tilts it upward, so sparks bounce back off the plate.
    var back = -dir + new Vector3(0, .5f, 0);
    ConceptFx.Sparks(p, new FxOpt { N = 3, Color = WHITE, Speed = 6.5f, Dir = back, Spread = .8f, Life = .25f });
    ConceptFx.Sparks(p, new FxOpt { N = 3, Color = 0xFFA850, Speed = 4.5f, Dir = back, Spread = 1f, Life = .35f });
    ConceptFx.Flash(p, new FxOpt { Color = 0xFFE6B0, Size = .35f, Intensity = 1.2f, Distance = 2.5f, Life = .06f });
    ConceptFx.Debris(p, new FxOpt { N = 1, Color = 0x3B3F45, Size = .035f, Speed = 2.2f, Life = .6f });
  }

  /// <summary>
  /// Firing within the last 0.3 s adds dt to H; otherwise dt is taken off. For example, after 2 s
  /// of firing H is 2, and wisps keep coming for about 1.5 s after firing stops, until H falls to
  /// 0.5.
  /// </summary>
  static void Wisps(ConceptRig rig, float dt) {
    var h = rig.State<Heat>();
    bool hot = rig.T - rig.LastFire(0) < .3f;
    h.H = Mathf.Clamp(h.H + (hot ? dt : -dt), 0, 3f);
    // Wisps appear only while cooling and above 0.5 heat. They are gated by chance at dt*9 per
    // step, so the rate holds across frame times (dt 0.02 gives a threshold of 0.18).
    if (hot || h.H <= .5f || rig.Rand() >= dt * 9f) return;
    // Each muzzle gets a puff. Its alpha starts fading once H drops below 1.
    foreach (var m in rig.MuzzleData)
      ConceptFx.Smoke(rig.At(m.Part, m.P), new FxOpt { N = 1, Color = 0xBDB7AE, Size = .035f, Grow = .2f, Alpha = .2f * Mathf.Min(1f, h.H), Life = 1.3f, Speed = .12f, Rise = .4f, Jitter = .02f });
  }
}
}
