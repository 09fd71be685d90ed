/*
 * Turns the cannon's fire and impact events into visual effects. OnEvent staggers the balls of a
 * volley so that all of them land within the Budget window. Shoot passes the planned landing time
 * through St.LandAt to Launch, which fires the muzzle effects and flies each Ball along a Path.
 * Land then plays one of four impact kinds. Per-rig state in St (wheels, spring, burning patches,
 * dazed targets) is set up by Ready and advanced each frame by Tick. The smoke-ring and ember-bed
 * masks are generated once and cached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BranoVo
{
// CONCEPT cannonball muzzle signature recipe.
// Impact kinds: Blast, Slam, Quake, Fire.

public sealed class ConceptCannon : ConceptHook
{
    /// <summary>
    /// Selects which branch of Land runs when a ball hits; Look.Lands holds the choice for each
    /// slot.
    /// </summary>
    enum Impact { Blast, Slam, Quake, Fire }

    /// <summary>
    /// Colours are packed 0xRRGGBB ints handed to FxOpt.Color; they are shared by every slot.
    /// </summary>
    const int FLASH = 0xFFD9A0, GOLD = 0xFFC46A, ORANGE = 0xFF8C26;
    const int DIRT = 0x5A4A3A, SAND = 0xB3A48E, DUST = 0xB9AE9D;
    const int SOOT = 0x3D3732, SMOKE = 0xD6D0C6;
    const int STONE = 0x6B645B, GREY = 0xA8A198;
    const int FIRE = 0xFF7A2A, FLAME = 0xFFA040, CORE = 0xFFD27A, EMBER = 0xFFB050;
    /// <summary>
    /// OnEvent uses this as the time window for a whole volley, measured from when waiting began,
    /// but it is also reused as a plain size, alpha, life and offset in many effects. Changing it
    /// alters volley timing and those visuals together.
    /// </summary>
    const float Budget = 0.4f;

    /// <summary>
    /// Per-slot tuning. Bang scales the muzzle effects, Blast scales the impact, Gap is the
    /// preferred delay between balls of a volley, Foot is the radius of the ground puffs from a
    /// heavy shot, and FireR, FlameH and Tongues shape a burning patch. Springs is the coil's rest
    /// height and divides in Bounce, so it must be above zero whenever it is used.
    /// </summary>
    sealed class Look
    {
        public string Shot = "ShotCannonBall";
        public float Scale = 1f, Bang = 1f, Blast = 1f, RingAlpha = 0.3f, Puff = 1f, Foot = 0.8f;
        public float Gap = 0.09f, FlashLen = 1.4f;
        public int Chips = 2, Smoke = SMOKE;
        public Impact Lands = Impact.Blast;
        public bool FireBall, Wheels;
        public float Springs, Squeeze, RingSmoke;
        public float FireR, FlameH;
        public int Tongues;
        public StreakOpt Streak;
    }

    /// <summary>
    /// Per-rig state obtained through rig.State&lt;St&gt;(). Wheels and Radii are parallel lists
    /// and always grow together. X and V are the spring's displacement and velocity.
    /// </summary>
    sealed class St
    {
        public Look C;
        /// <summary>
        /// Reach is the farthest muzzle z offset, used by Lob. LandAt is non-zero only while Shoot
        /// is running.
        /// </summary>
        public float Reach, LandAt;
        public readonly List<ConceptPart> Wheels = new List<ConceptPart>();
        public readonly List<float> Radii = new List<float>();
        public readonly List<ConceptPart> Dip = new List<ConceptPart>();
        public readonly List<ConceptPart> Gun = new List<ConceptPart>();
        public ConceptPart Coil;
        public float X, V;
        public readonly List<Blaze> Blazes = new List<Blaze>();
        /// <summary>
        /// Dazed is capped at 16 entries by Catch. Blazes has its live count limited by Ignite.
        /// </summary>
        public readonly List<Daze> Dazed = new List<Daze>();
    }

    /// <summary>
    /// One flying ball. Flight is its travel time in seconds, and Puff counts down to the next
    /// trail emission.
    /// </summary>
    sealed class Ball
    {
        public ConceptRig Rig;
        public Look C;
        public Path P;
        public Vector3 At;
        public bool Wet;
        public float Flight, Puff;
    }

    /// <summary>
    /// One burning patch. Ta, Ga, Ea and Sa carry the fractional emission counts of tongues, glows,
    /// embers and smoke between frames, and N picks the pattern of the next tongue.
    /// </summary>
    sealed class Blaze
    {
        public Look C;
        public Vector3 At;
        public float T0, Life = 4f;
        public float Ta, Ga, Ea, Sa;
        public int N;
    }

    /// <summary>
    /// Until is when the daze ends. Ring is the time of the next ring pulse; it starts at zero, so
    /// the first pulse comes on the first step.
    /// </summary>
    sealed class Daze
    {
        public Transform F;
        public float Until, Ring;
    }

    // Arc from the muzzle to the landing point, leaving along the barrel.
    sealed class Path
    {
        /// <summary>
        /// The curve is from + l*u lifted by sin(pi*u)*H, where u runs from 0 to 1.
        /// </summary>
        readonly Vector3 _from, _dir, _l;
        readonly float _s;
        public readonly float H;
        public Path(Vector3 from, Vector3 dir, Vector3 to)
        {
            _from = from;
            _dir = dir;
            _l = to - from;
            float d = new Vector2(_l.x, _l.z).magnitude;
            // a is the barrel's rise per unit of horizontal travel. The horizontal part is floored
            // at 0.2, so a near-vertical barrel cannot divide by almost zero.
            float a = dir.y / Mathf.Max(0.2f, new Vector2(dir.x, dir.z).magnitude);
            // The curve's starting tangent is (d, l.y + pi*H) per unit u. Solving (l.y + pi*H)/d =
            // a makes that tangent match the barrel slope. Example: d=10, a=0.5, l.y=0 gives
            // H=5/pi≈1.59. The 0.3 floor keeps a visible arc when the barrel points at or below
            // the target, and then the tangent no longer matches.
            H = Mathf.Max(0.3f, (d * a - _l.y) / Mathf.PI);
            // _s is the length of that starting tangent, so the straight-line blend in At moves at
            // the same speed as the arc near u=0. In the example above, sqrt(100+25)≈11.18.
            _s = new Vector2(d, _l.y + H * Mathf.PI).magnitude;
        }
        public Vector3 At(float u)
        {
            var p = _from + _l * u + Vector3.up * (Mathf.Sin(u * Mathf.PI) * H);
            // Over the first quarter of flight the point is pulled towards a straight run along
            // the barrel, with weight (1-4u)^2. At u=0 it sits fully on the barrel line; at u=0.1
            // the weight is 0.36; from u=0.25 on it is pure arc.
            if (u < 0.25f)
            {
                float w = 1f - 4f * u;
                p = Vector3.Lerp(p, _from + _dir * (_s * u), w * w);
            }
            return p;
        }
    }

    public override PieceType Type => PieceType.Cannon;
    /// <summary>
    /// Launch and Land play their own cannon and explosion sounds.
    /// </summary>
    public override bool OwnSounds => true;

    /// <summary>
    /// Wires the setup, fire, per-frame and elevation hooks, and registers one Look per slot key.
    /// </summary>
    public ConceptCannon()
    {
        Defaults.Setup = Ready;
        Defaults.Fire = Launch;
        Defaults.Step = Tick;
        Defaults.Elev = Lob;
        Defaults.Cfg = new Look();
        Slots["default"] = Slot(new Look
        {
            Bang = 1.1f, Blast = 1.25f,
            Streak = Tail(0.5f, 0.09f, 0xFFE2B8, 0.22f)
        });
        Slots["a"] = Slot(Small(0.09f));
        Slots["a1"] = Slot(Small(0.07f));
        // The fire variant lands as Impact.Fire, which also leaves a burning patch that Singe and
        // BlazeStep read.
        Slots["a2"] = Slot(new Look
        {
            Shot = "ShotCannonFire", Lands = Impact.Fire, FireBall = true,
            Bang = 0.8f, Blast = 0.8f, RingAlpha = 0.22f, Chips = 1, Smoke = 0x9A8F86,
            FireR = 1.2f, FlameH = 0.7f, Tongues = 4,
            Streak = Tail(0.9f, 0.12f, FIRE, 0.75f)
        });
        Slots["b"] = Slot(Heavy("ShotCannonHeavy"));
        // Only this slot turns its wheels. Its Gap of 0.26 still gives way to the volley budget in
        // OnEvent.
        Slots["b1"] = Slot(Heavy("ShotCannonSiege", l => { l.Bang = 2f; l.Blast = 1.6f; l.Gap = 0.26f; l.Wheels = true; }));
        // The quake variant drives the carriage spring; Squeeze is the velocity kick each shot
        // adds to it.
        Slots["b2"] = Slot(Heavy("ShotCannonHeavy", l =>
        {
            l.Lands = Impact.Quake; l.Springs = 0.27f; l.Squeeze = 1.07f;
            l.RingSmoke = 0.27f; l.FlashLen = 0.9f; l.Bang = 1.6f; l.Gap = 0.24f;
        }));
    }

    static ConceptSlot Slot(Look l) => new ConceptSlot { Cfg = l };
    static StreakOpt Tail(float len, float width, int color, float alpha) =>
        new StreakOpt { Len = len, Width = width, Color = color, Alpha = alpha };
    static Look Small(float gap) => new Look
    {
        Shot = "ShotCannonSmall", Bang = 0.75f, Blast = 0.72f, RingAlpha = 0.2f,
        Chips = 1, Puff = 0.8f, Gap = gap,
        Streak = Tail(Budget, 0.07f, 0xFFE2B8, 0.2f)
    };
    /// <summary>
    /// The set callback runs after the heavy defaults, so any field it assigns overrides them.
    /// </summary>
    static Look Heavy(string shot, System.Action<Look> set = null)
    {
        var l = new Look
        {
            Shot = shot, Lands = Impact.Slam, Bang = 1.7f, Blast = 1.35f,
            Puff = 1.4f, Foot = 0.8f, Streak = Tail(0.6f, 0.12f, 0xFFD8A8, 0.18f)
        };
        set?.Invoke(l);
        return l;
    }

    /// <summary>
    /// Reduced halves the tongue rate in BlazeStep and lowers the live-blaze cap in Ignite from 6
    /// to 3.
    /// </summary>
    static bool Reduced => ClientSettings.Reduced;

    // setup

    void Ready(ConceptRig rig)
    {
        // Caches the slot config in st.C. Tick does nothing until this holds a value.
        var st = rig.State<St>();
        var c = st.C = Cfg<Look>(rig);
        if (c == null) return;
        foreach (var ms in rig.MuzzleData)
            st.Reach = Mathf.Max(st.Reach, ms.P.z);
        // A wheel is added only when its part exists, and its radius is added with it, so the
        // index i in Tick stays aligned.
        if (c.Wheels)
            for (int i = 0; i < WheelParts.Length; i++)
            {
                var w = rig.Part(WheelParts[i]);
                if (w != null) { st.Wheels.Add(w); st.Radii.Add(WheelRadii[i]); }
            }
        // The spring runs only when the rig has a "Springs" part. Bounce is gated on st.Coil, so
        // without that part the Dip and Gun lists stay empty.
        if (c.Springs > 0f)
        {
            var coil = rig.Part("Springs");
            if (coil != null)
            {
                st.Coil = coil;
                foreach (var n in Dips)
                {
                    var p = rig.Part(n);
                    if (p != null) st.Dip.Add(p);
                }
                foreach (var p in rig.Parts)
                    if (p.Role == ConceptRole.Gun) st.Gun.Add(p);
            }
        }
    }

    static float Lob(ConceptRig rig, Vector3 at)
    {
        var d = at - rig.Root.position; d.y = 0f;
        // Returns an elevation value from the horizontal distance beyond the muzzle reach: 4 + 0.6
        // per unit, capped at 18. Example: target 20 away with reach 2 gives 4 + 0.6*18 = 14.8.
        return Mathf.Min(18f, 4f + 0.6f * Mathf.Max(0f, d.magnitude - rig.State<St>().Reach));
    }

    public override bool OnEvent(ConceptRig rig, ref FxEvent e)
    {
        var st = rig.State<St>();
        var c = st.C ?? Cfg<Look>(rig);
        if (c == null) return false;
        if (e.Kind == FxKind.Burn)
        {
            // Ground burns are handled only by fire-landing slots. Returning false leaves other
            // burns to whatever else handles the event.
            if (e.Key != "ground" || c.Lands != Impact.Fire) return false;
            Singe(rig, st, e.To);
            return true;
        }
        if (e.Kind != FxKind.Cannonball) return false;
        int shots = Mathf.Max(1, rig.Stats.Shots);
        // The low byte of Who is taken as the ball's index within the volley.
        int idx = e.Who & 255;
        var d = e.To - e.From; d.y = 0f;
        // Every ball of the volley must land by rig.T + left. The flight takes what it needs up to
        // left, and the rest is shared out as stagger. Example: Waited 0 and distance 10 give
        // flight 0.26 and spare 0.14. With 3 shots, gap = min(0.09, 0.07) = 0.07, so ball 2 waits
        // 0.14 and lands at T+0.4.
        float left = Budget - rig.Waited;
        float flight = Mathf.Min(Flight(d.magnitude), left);
        float spare = Mathf.Max(0f, left - flight);
        float gap = shots > 1 ? Mathf.Min(c.Gap, spare / (shots - 1)) : 0f;
        float wait = Mathf.Min(idx * gap, spare);
        float land = rig.T + wait + flight;
        // The ref parameter cannot be captured by the lambda, so a copy is taken.
        var ev = e;
        if (wait <= 0f)
        {
            Shoot(rig, ev, land);
        }
        else
        {
            rig.After(wait, () => Shoot(rig, ev, land));
        }
        return true;
    }

    /// <summary>
    /// Scales linearly with distance but is clamped. Up to 6 units the flight takes 0.22 s, from 14
    /// units on it takes 0.3 s, and 10 units gives 0.26 s.
    /// </summary>
    static float Flight(float d) => Mathf.Clamp(0.16f + 0.01f * d, 0.22f, 0.3f);

    static void Shoot(ConceptRig rig, FxEvent e, float land)
    {
        var st = rig.State<St>();
        // Launch reads LandAt to time this ball's flight. The finally block resets it even if
        // rig.Shoot throws, so later shots fall back to Flight().
        st.LandAt = land;
        try { rig.Shoot(e); }
        finally { st.LandAt = 0f; }
    }

    void Launch(ConceptRig rig, Shot sh)
    {
        var st = rig.State<St>();
        var c = st.C ?? Cfg<Look>(rig);
        // Without a config the stock firing path runs and none of the effects below are played.
        if (c == null) { DefaultFire(rig, sh); return; }
        // Each shot adds to the spring velocity, so quick shots stack before damping settles them.
        if (st.Coil != null) st.V += c.Squeeze;
        Bang(rig, sh, c);
        ConceptFx.Sound(FxKind.Cannonball, sh.From);
        // Snaps the target to the ground and notes whether it is under water.
        var at = Ground(sh.To, out bool wet);
        var d = at - sh.From; d.y = 0f;
        var to = at + Vector3.up * 0.1f;
        var ball = new Ball
        {
            Rig = rig, C = c, At = at, Wet = wet,
            P = new Path(sh.From, sh.Dir, to),
            Flight = st.LandAt > 0f ? Mathf.Max(0.12f, st.LandAt - rig.T) : Flight(d.magnitude)
        };
        var proj = ConceptFx.Fly(new FlyOpt
        {
            From = sh.From, To = to, Time = ball.Flight, Arc = ball.P.H,
            Shot = c.Shot, Scale = c.Scale, Streak = c.Streak,
            Step = (p, dt) => Fly(p, ball, dt),
            OnHit = (p, foe, w) => Land(ball)
        });
        // Points the projectile along the barrel at once instead of waiting for the first Step.
        if (proj != null) proj.Dir = sh.Dir;
    }

    // The burst of gunpowder at the barrel.
    static void Bang(ConceptRig rig, Shot sh, Look c)
    {
        var f = sh.Dir;
        var o = sh.From;
        float b = c.Bang;
        ConceptFx.MuzzleFlash(o, f, new FxOpt
        {
            Size = 0.3f * b, Len = c.FlashLen, Color = FLASH, Light = 1f + b,
            Distance = 2.5f + 2f * b, Life = 0.05f + 0.025f * b
        });
        ConceptFx.Burst(o + f * 0.05f, new FxOpt
        {
            N = Mathf.RoundToInt(4f + 3f * b), Dir = f, Spread = 0.45f,
            Speed = 2.2f * b, Color = c.FireBall ? 0xFF9A40 : 0xFFB868,
            Size = 0.08f * b, Grow = 0.16f * b, Life = 0.14f, Drag = 7f
        });
        ConceptFx.Smoke(o + f * (0.1f * b), new FxOpt
        {
            N = Mathf.RoundToInt(2f + 2f * b), Dir = f, Spread = 0.3f,
            Speed = 1.5f * b, Size = 0.09f * b, Grow = 0.45f * b, Alpha = 0.34f,
            Life = 1.2f + 0.3f * b, Drag = 1.7f, Rise = 0.2f, Color = c.Smoke
        });
        if (c.FireBall)
            ConceptFx.Sparks(o, new FxOpt
            {
                N = 4, Dir = f, Spread = 0.35f, Speed = 4.5f,
                Color = EMBER, Life = 0.45f, Grav = 4f
            });
        else
            ConceptFx.Sparks(o, new FxOpt
            {
                N = 2, Dir = f, Spread = 0.3f, Speed = 4f,
                Color = GOLD, Life = 0.22f
            });
        // Only heavy slots reach this (Bang 1.6 to 2): a pressure ring and three ground puffs
        // behind the gun.
        if (b >= 1.5f)
        {
            ConceptFx.Ring(o + f * 0.06f, new FxOpt
            {
                Normal = f, R0 = 0.08f * b, R1 = 0.36f * b, Life = 0.16f,
                Color = 0xFFE2B0, Alpha = 0.5f
            });
            for (int i = 0; i < 3; i++)
            {
                // The angle is the rig yaw plus 180 with up to ±72 degrees of jitter, since
                // (Rand-0.5)*144 spans -72 to 72. The point is then placed at radius Foot through
                // the root transform.
                float a = (rig.Yaw + 180f + (rig.Rand() - 0.5f) * 4f * 36f) * Mathf.Deg2Rad;
                var l = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                ConceptFx.Smoke(rig.Root.TransformPoint(l * c.Foot + Vector3.up * 0.06f), new FxOpt
                {
                    N = 1, Dir = rig.Root.TransformDirection(l + Vector3.up * 0.25f).normalized,
                    Spread = 0.3f, Speed = 0.9f, Size = 0.12f, Grow = Budget, Alpha = 0.2f,
                    Life = 0.9f, Color = SAND, Rise = 0.05f, Drag = 2f
                });
            }
        }
        // Only the quake slot sets RingSmoke, and it scales the card's start size and growth.
        if (c.RingSmoke > 0f)
            ConceptFx.Card(o + f * 0.04f, new FxOpt
            {
                Tex = SmokeRing, Additive = false, Color = SMOKE, Alpha = 0.55f,
                Size = 2.2f * c.RingSmoke, Grow = 4.8f * c.RingSmoke, Life = 0.9f,
                Vel = f, Rise = 0.74f, FadeIn = 0.06f, Spin = rig.Rand() - 0.5f
            });
    }

    // The ball in flight along its arc, trailing smoke.
    static void Fly(Projectile p, Ball b, float dt)
    {
        // Position comes from the path at the normalised age, not from integrating velocity, so
        // the ball is always on the arc.
        float u = Mathf.Min(1f, p.Age / b.Flight);
        var at = b.P.At(u);
        // Heading is a finite difference 0.01 ahead. At u=1 both samples coincide, and the check
        // keeps the last heading.
        var dir = b.P.At(Mathf.Min(1f, u + 0.01f)) - at;
        p.Pos = at;
        if (dir.sqrMagnitude > 1e-9f) p.Dir = dir.normalized;
        // Trail puffs come at most once per interval, every 0.04 s for fire balls and 0.06 s for
        // others, with no catch-up for missed time.
        if ((b.Puff -= dt) > 0f) return;
        var c = b.C;
        b.Puff = c.FireBall ? 0.04f : 0.06f;
        var back = -p.Dir;
        var o = at + back * (0.1f * c.Scale);
        if (c.FireBall)
        {
            // The trail options are shared statics, mutated just before each emit. Fields set here
            // stay set for the next ball.
            TrailSoot.Dir = back;
            ConceptFx.Smoke(o, TrailSoot);
            TrailLick.Vel = back * 0.6f;
            ConceptFx.Glow(o, TrailLick);
            TrailEmber.Vel = new Vector3(Random.value - 0.5f, -0.3f, Random.value - 0.5f);
            TrailEmber.Color = Random.value < 0.5f ? EMBER : FIRE;
            ConceptFx.Glow(o, TrailEmber);
        }
        else
        {
            TrailPuff.Dir = back;
            TrailPuff.Size = 0.05f * c.Puff;
            TrailPuff.Grow = 0.22f * c.Puff;
            ConceptFx.Smoke(o, TrailPuff);
            TrailSpark.Dir = back;
            ConceptFx.Sparks(o, TrailSpark);
        }
    }

    static Vector3 Ground(Vector3 to, out bool wet)
    {
        // The target snaps to the floor only when it is within 1.5 units of it, so points well
        // above the floor keep their height. The spot counts as wet when water is at or above the
        // floor, within 0.05.
        float floor = BossFx.Floor(to);
        wet = WaterManager.GetWaterHeight(to) >= floor - 0.05f;
        var at = Mathf.Abs(to.y - floor) < 1.5f ? floor : to.y;
        return new Vector3(to.x, at, to.z);
    }

    // Impacts

    static void Land(Ball b)
    {
        var c = b.C;
        var rig = b.Rig;
        Fx.Sound("Explosion", b.At, 0.6f, AudioDistance.Far);
        // Splash radius comes from the rig's stats, or 3 when the rig is missing or has no splash.
        // It sets how far the outer impact ring reaches.
        float r = rig && rig.Stats.Splash > 0f ? rig.Stats.Splash : 3f;
        switch (c.Lands)
        {
            case Impact.Slam:
                Slam(b.At, b.Wet, c, r);
                break;
            case Impact.Quake:
                Quake(rig, b.At, b.Wet, r);
                break;
            case Impact.Fire:
                Blast(b.At, b.Wet, c, r, true);
                // A patch is recorded only when the rig still exists, because the blaze list lives
                // in its state.
                if (rig) Ignite(rig, b.At, c, b.Wet);
                break;
            default:
                Blast(b.At, b.Wet, c, r, false);
                break;
        }
    }

    static void Blast(Vector3 at, bool wet, Look c, float splash, bool fire)
    {
        // Every size, speed and count here scales with Blast. For example, Blast 1.25 gives 15
        // flame particles and 8 sparks.
        float b = c.Blast;
        ConceptFx.Flash(at + Vector3.up * (0.35f * b), new FxOpt
        {
            Color = fire ? 0xFFA050 : 0xFFB060, Size = 1.1f * b, Intensity = 2.4f * b,
            Distance = 4f + 2f * b, Life = 0.14f
        });
        ConceptFx.Burst(at + Vector3.up * (0.3f * b), new FxOpt
        {
            N = Mathf.RoundToInt(12f * b), Color = fire ? 0xFF8A30 : FLAME,
            Speed = 2.2f * b, Up = 1.4f * b, Size = 0.26f * b, Grow = 0.55f * b,
            Life = 0.36f, Drag = 4f
        });
        ConceptFx.Burst(at + Vector3.up * (0.22f * b), new FxOpt
        {
            N = 5, Color = 0xFFE2A8, Speed = 1.1f * b, Up = 0.8f,
            Size = 0.18f * b, Grow = 0.2f * b, Life = 0.2f, Drag = 4f
        });
        // The outer ring shows the damage radius; the inner flash ring scales with Blast instead.
        ConceptFx.Ring(at + Vector3.up * 0.03f, new FxOpt
        {
            R0 = 0.3f, R1 = splash, Life = 0.5f,
            Color = fire ? 0xFF7A30 : ORANGE,
            Alpha = c.RingAlpha
        });
        ConceptFx.Ring(at + Vector3.up * 0.04f, new FxOpt
        {
            R0 = 0.2f, R1 = 1.1f * b, Life = 0.28f,
            Color = FLASH, Alpha = 0.7f
        });
        ConceptFx.Sparks(at + Vector3.up * 0.2f, new FxOpt
        {
            N = Mathf.RoundToInt(6f * b), Color = ORANGE, Speed = 5.5f * b,
            Dir = Vector3.up, Spread = 0.9f, Life = Budget
        });
        ConceptFx.Smoke(at + Vector3.up * (Budget * b), new FxOpt
        {
            N = 4, Color = fire ? SOOT : 0x4F4842, Size = 0.34f * b,
            Grow = 1.2f * b, Alpha = 0.5f, Life = 1.6f, Speed = 0.7f,
            Rise = 0.6f, Spread = 0.6f
        });
        // Water gets a splash instead of dirt chips and a dust skirt.
        if (wet)
            Fx.Splash(at, 1.2f * b);
        else
        {
            ConceptFx.Debris(at + Vector3.up * 0.1f, new FxOpt
            {
                N = c.Chips, Color = DIRT, Size = 0.06f * b, Speed = 3.6f * b,
                Dir = Vector3.up, Spread = 0.6f, Life = 0.9f, Spin = 10f
            });
            // A nearly flat direction with a wide spread throws the dust sideways along the
            // ground.
            ConceptFx.Smoke(at + Vector3.up * 0.1f, new FxOpt
            {
                N = 4, Dir = new Vector3(0f, 0.12f, 0f), Spread = 6f,
                Speed = 2.4f * b, Color = SAND, Size = 0.22f * b,
                Grow = 0.6f * b, Alpha = 0.24f, Life = 0.9f, Rise = 0.08f, Drag = 3f
            });
        }
    }

    // The ball drilling the ground.
    static void Slam(Vector3 at, bool wet, Look c, float splash)
    {
        // A heavier version of Blast, with more sparks, darker and taller smoke, stone chunks, and
        // a scorch scar on dry ground.
        float b = c.Blast;
        ConceptFx.Flash(at + Vector3.up * 0.3f, new FxOpt
        {
            Color = 0xFFE0B0, Size = 1.3f * b, Intensity = 3.2f, Distance = 7f, Life = 0.16f
        });
        ConceptFx.Burst(at + Vector3.up * (0.3f * b), new FxOpt
        {
            N = Mathf.RoundToInt(14f * b), Color = 0xFF7A26, Speed = 2.8f * b,
            Up = 1.8f, Size = 0.24f * b, Grow = 0.45f * b, Life = 0.34f, Drag = 3.5f
        });
        ConceptFx.Burst(at + Vector3.up * (0.2f * b), new FxOpt
        {
            N = 6, Color = 0xFFF0D0, Speed = 1.4f * b, Up = 1f,
            Size = 0.16f * b, Life = 0.14f, Drag = 4f
        });
        ConceptFx.Ring(at + Vector3.up * 0.03f, new FxOpt
        {
            R0 = Budget, R1 = splash, Life = 0.55f,
            Color = 0xD09060, Alpha = 0.36f
        });
        ConceptFx.Ring(at + Vector3.up * 0.04f, new FxOpt
        {
            R0 = 0.2f, R1 = 1.3f * b, Life = 0.3f,
            Color = FLASH, Alpha = 0.8f
        });
        ConceptFx.Sparks(at + Vector3.up * 0.2f, new FxOpt
        {
            N = Mathf.RoundToInt(7f * b), Color = ORANGE, Speed = 7f * b,
            Dir = Vector3.up, Spread = 0.8f, Life = 0.5f
        });
        ConceptFx.Smoke(at + Vector3.up * 0.5f, new FxOpt
        {
            N = Mathf.RoundToInt(4f * b), Color = 0x2E2A27, Size = Budget * b,
            Grow = 1.4f * b, Alpha = 0.62f, Life = 2.2f, Speed = 0.7f,
            Rise = 1.3f, Spread = 0.35f
        });
        if (wet)
            Fx.Splash(at, 1.6f * b);
        else
        {
            ConceptFx.Debris(at + Vector3.up * 0.15f, new FxOpt
            {
                N = Mathf.RoundToInt(3f * b), Color = STONE,
                Size3 = new Vector3(0.12f, 0.08f, 0.1f), Speed = 5.5f,
                Dir = Vector3.up, Spread = 0.5f, Life = 1.4f, Spin = 9f
            });
            ConceptFx.Debris(at + Vector3.up * 0.1f, new FxOpt
            {
                N = 3, Color = DIRT, Size = 0.07f, Speed = 4f,
                Dir = Vector3.up, Spread = 0.8f, Life = 1.1f, Spin = 12f
            });
            ConceptFx.Smoke(at + Vector3.up * 0.12f, new FxOpt
            {
                N = Mathf.RoundToInt(7f * b), Dir = new Vector3(0f, 0.1f, 0f),
                Spread = 6f, Speed = 3f * b, Color = DUST, Size = 0.3f * b,
                Grow = 0.9f * b, Alpha = 0.38f, Life = 1.3f, Rise = 0.1f, Drag = 2.6f
            });
            // The scar radius follows Blast, so at Blast 1.35 the dark decal is about 2.6 units
            // across.
            Scar(at, 0.75f * b);
        }
    }

    static void Scar(Vector3 at, float r)
    {
        // A dark scorch lasts 3.6 s, while a brief additive orange glow on top fades within 0.8 s.
        ConceptFx.Decal(at, new FxOpt
        {
            Tex = ConceptFx.Scorch, Size = 2.6f * r, Color = 0x1C1410, Alpha = 0.7f,
            Life = 3.6f, FadeIn = 0.08f, FadeOut = 1.4f
        });
        ConceptFx.Decal(at + Vector3.up * 0.004f, new FxOpt
        {
            Tex = ConceptFx.Soft, Additive = true, Size = 1.2f * r, Color = 0xFF8A3A, Alpha = 0.9f,
            Life = 0.8f, FadeIn = 0f, FadeOut = 0.8f
        });
    }

    static void Quake(ConceptRig rig, Vector3 at, bool wet, float r)
    {
        // Quake sizes are fixed and ignore Blast; only the ground rings and the dust speed follow
        // the splash radius r.
        ConceptFx.Flash(at + Vector3.up * 0.3f, new FxOpt
        {
            Color = 0xFFC890, Size = 0.8f, Intensity = 1.8f, Distance = 6f, Life = 0.1f
        });
        ConceptFx.Burst(at + Vector3.up * 0.25f, new FxOpt
        {
            N = 8, Color = 0xFF9A40, Speed = 2f, Up = 1f,
            Size = 0.16f, Grow = 0.3f, Life = 0.22f, Drag = 4f
        });
        ConceptFx.Ring(at + Vector3.up * 0.03f, new FxOpt
        {
            R0 = 0.5f, R1 = r, Life = 0.7f,
            Color = 0x8F8576, Alpha = 0.55f
        });
        ConceptFx.Ring(at + Vector3.up * 0.04f, new FxOpt
        {
            R0 = 0.2f, R1 = 1.4f, Life = 0.3f,
            Color = FLASH, Alpha = 0.6f
        });
        ConceptFx.Smoke(at + Vector3.up * Budget, new FxOpt
        {
            N = 3, Color = 0x6A645E, Size = 0.32f, Grow = 1f, Alpha = Budget,
            Life = 1.4f, Speed = 0.5f, Rise = 0.6f, Spread = 0.5f
        });
        // A second, smaller ring follows 0.1 s later as an aftershock. It needs the rig to
        // schedule it.
        if (rig)
            rig.After(0.1f, () => ConceptFx.Ring(at + Vector3.up * 0.035f, new FxOpt
            {
                R0 = 0.3f, R1 = r * 0.7f, Life = 0.6f, Color = 0x7D7468, Alpha = 0.3f
            }));
        // Targets inside r are dazed before the wet check, so hits on water still daze.
        if (rig) Catch(rig, at, r);
        if (wet)
        {
            Fx.Splash(at, 2f);
            return;
        }
        // 44 puffs fill a circle, one per equal slice with a random offset inside it. Each starts
        // 0.3 to 0.9 units out and runs outward faster on a wider splash.
        for (int i = 0; i < 44; i++)
        {
            float a = (i + Random.value) / 44f * Mathf.PI * 2f;
            float d = 0.3f + 0.6f * Random.value;
            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            ConceptFx.Smoke(at + dir * d + Vector3.up * 0.12f, new FxOpt
            {
                N = 1, Dir = dir + Vector3.up * 0.05f, Spread = 0.08f,
                Speed = r * (1.2f + 0.7f * Random.value), Size = 0.36f, Grow = 1.1f,
                Alpha = 0.32f, Life = 1f, Drag = 2.4f, Rise = 0.04f, Color = DUST
            });
        }
        ConceptFx.Debris(at + Vector3.up * 0.1f, new FxOpt
        {
            N = 3, Color = DIRT, Size = 0.07f, Speed = 4f,
            Dir = Vector3.up, Spread = 0.7f, Life = 1f, Spin = 12f
        });
    }

    // The shock leaves those in the ring slowed and dazed.
    static void Catch(ConceptRig rig, Vector3 at, float r)
    {
        var st = rig.State<St>();
        // The daze lasts the rig's SlowTime, or 1.2 s when that is unset.
        float end = rig.T + (rig.Stats.SlowTime > 0f ? rig.Stats.SlowTime : 1.2f);
        foreach (var t in rig.Near(at, r))
        {
            var d = st.Dazed.Find(x => x.F == t);
            // A target already dazed has its end time pushed out rather than being added again.
            // New targets are dropped silently once 16 are held.
            if (d != null) { d.Until = end; continue; }
            if (st.Dazed.Count < 16) st.Dazed.Add(new Daze { F = t, Until = end });
        }
    }

    // molten ground

    static void Ignite(ConceptRig rig, Vector3 at, Look c, bool wet)
    {
        var st = rig.State<St>();
        // A blaze counts as live unless it is already in its final 0.7 s fade.
        int cap = Reduced ? 3 : 6;
        int live = 0;
        Blaze oldest = null;
        foreach (var b in st.Blazes)
        {
            if (b.T0 + b.Life <= rig.T + 0.7f) continue;
            live++;
            if (oldest == null || b.T0 < oldest.T0) oldest = b;
        }
        // At the cap, the oldest live blaze is given a life that ends 0.7 s from now, so it fades
        // out smoothly instead of vanishing.
        if (live >= cap && oldest != null) oldest.Life = rig.T - oldest.T0 + 0.7f;
        // The blaze is recorded before the wet check, so it ticks even on water. Only the scorch
        // and ember decals are skipped there.
        st.Blazes.Add(new Blaze { C = c, At = at, T0 = rig.T });
        if (wet) return;
        ConceptFx.Decal(at, new FxOpt
        {
            Tex = ConceptFx.Scorch, Size = 2.7f * c.FireR, Color = 0x1C1410, Alpha = 0.85f,
            Life = 5.6f, FadeIn = 0.25f, FadeOut = 1.6f
        });
        ConceptFx.Decal(at + Vector3.up * 0.004f, new FxOpt
        {
            Tex = EmberBed, Additive = true, Size = 2.2f * c.FireR, Color = 0xFF6A20,
            Alpha = 0.34f, Life = 4f, FadeIn = 0.18f, FadeOut = 0.7f
        });
    }

    // A burn on the coals scorches whoever stands near it.
    static void Singe(ConceptRig rig, St st, Vector3 at)
    {
        bool hot = false;
        foreach (var b in st.Blazes)
        {
            var a = b.At - at; a.y = 0f;
            // A burn counts only if it lies within 1 unit of a recorded blaze, measured
            // horizontally.
            if (a.sqrMagnitude < 1f) { hot = true; break; }
        }
        if (!hot) return;
        // The scorch radius is 0.8 of the splash, or 0.8 × 4 = 3.2 with no splash. At most 6
        // targets get flames.
        float r = (rig.Stats.Splash > 0f ? rig.Stats.Splash : 4f) * 0.8f;
        int n = 0;
        foreach (var t in rig.Near(at, r))
        {
            if (++n > 6) break;
            var p = t.position + Vector3.up * Budget;
            ConceptFx.Burst(p, new FxOpt
            {
                N = 6, Color = FLAME, Speed = 0.5f, Up = 1.1f,
                Size = 0.1f, Grow = 0.03f, Life = Budget, Drag = 1f
            });
            ConceptFx.Burst(p, new FxOpt
            {
                N = 3, Color = CORE, Speed = Budget, Up = 1.3f,
                Size = 0.1f, Grow = 0.03f, Life = 0.35f, Drag = 1f
            });
        }
    }

    // Embers, a flicker of flame and a wisp of smoke until the fire dies out.

    static readonly FxOpt BlazeLick = new FxOpt { Grow = 0.05f, Life = 0.4f, Drag = 1.2f };
    /// <summary>
    /// Shared options that BlazeStep mutates before each emit.
    /// </summary>
    static readonly FxOpt BlazeEmber = new FxOpt
    {
        Color = EMBER, Size = 0.035f, Life = 1.1f, Drag = 0.6f, Grav = -0.3f
    };
    static readonly FxOpt BlazeSmoke = new FxOpt
    {
        N = 1, Dir = Vector3.up, Spread = 0.3f, Speed = 0.5f, Size = 0.28f,
        Grow = 1f, Life = 1.8f, Rise = 0.9f, Color = SOOT
    };

    static void BlazeStep(ConceptRig rig, St st, float dt)
    {
        float scale = Reduced ? 0.5f : 1f;
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = st.Blazes.Count - 1; i >= 0; i--)
        {
            var b = st.Blazes[i];
            var c = b.C;
            float age = rig.T - b.T0;
            float R = c.FireR;
            if (age > b.Life)
            {
                st.Blazes.RemoveAt(i);
                continue;
            }
            // The envelope ramps from 0 to 1 over the first 0.18 s and back to 0 over the final
            // 0.7 s. Example: Life 4 and age 3.65 give (3.65-4+0.7)/0.7 = 0.5, so env is 0.5.
            float env = Mathf.Min(1f, age / 0.18f) * (1f - Mathf.Clamp01((age - b.Life + 0.7f) / 0.7f));
            // Each stream adds its rate times dt to an accumulator and emits one item per whole
            // unit, carrying the fraction over. With Tongues 4 that is 5.6 tongues a second, or
            // 2.8 when reduced.
            b.Ta += c.Tongues * 1.4f * scale * dt;
            while (b.Ta >= 1f) { Tongue(b, env); b.Ta--; }
            b.Ga += 14f * dt;
            while (b.Ga >= 1f)
            {
                // g is the shared BlazeLick instance, not a copy; its fields are overwritten on
                // every glow.
                var g = BlazeLick;
                g.Vel = new Vector3(0f, 1.3f + Random.value * 1.1f, 0f);
                g.Color = Random.value < 0.3f ? FLAME : FIRE;
                g.Size = 0.13f + Random.value * 0.1f;
                g.Alpha = 0.6f * env;
                ConceptFx.Glow(Spot(b.At, R * 0.9f, 0.08f), g);
                b.Ga--;
            }
            b.Ea += 7f * dt;
            while (b.Ea >= 1f)
            {
                BlazeEmber.Vel = new Vector3((Random.value - 0.5f) * 0.6f,
                    1.8f + Random.value * 1.6f, (Random.value - 0.5f) * 0.6f);
                BlazeEmber.Alpha = 0.95f * env;
                ConceptFx.Glow(Spot(b.At, R, 0.15f), BlazeEmber);
                b.Ea--;
            }
            b.Sa += 3f * dt;
            while (b.Sa >= 1f)
            {
                BlazeSmoke.Alpha = 0.28f * env;
                ConceptFx.Smoke(Spot(b.At, R * 0.6f, 0.5f + R * 0.3f), BlazeSmoke);
                b.Sa--;
            }
        }
    }

    // A flame tongue licking up from the coals. Every fourth one is a shorter,
    // additive tongue in the core colour.
    static void Tongue(Blaze b, float env)
    {
        var c = b.C;
        // The counter cycles 0 to 3. Tongues 0 and 1 stay within 0.3 of the radius and 2 and 3
        // within 0.85, while 0 is the short additive core.
        int k = b.N++ % 4;
        bool core = k == 0;
        float a = Random.value * Mathf.PI * 2f;
        // Taking the square root of the random value spreads points evenly over the disc area
        // rather than bunching them at the centre.
        float d = c.FireR * Mathf.Sqrt(Random.value) * (k < 2 ? 0.3f : 0.85f);
        // Height shrinks by up to 35% towards the rim, and by a further 30% for the core tongue.
        float h = c.FlameH * (0.55f + Random.value * 0.7f)
            * (1f - 0.35f * d / c.FireR) * (core ? 0.7f : 1f);
        var t = TongueCard;
        t.Tex = ConceptFx.Flame;
        t.Additive = core;
        t.Color = core ? CORE : k == 2 ? FLAME : FIRE;
        t.Alpha = (core ? 0.6f : 0.85f) * env;
        t.Size = h;
        t.Grow = h * 0.6f;
        t.Life = 0.45f + Random.value * 0.3f;
        // The card is lifted by nearly half its height so it rises from the coals rather than
        // sinking into them.
        ConceptFx.Card(b.At + new Vector3(Mathf.Cos(a) * d, h * 0.45f, Mathf.Sin(a) * d), t);
    }

    static readonly FxOpt TongueCard = new FxOpt
    {
        Vel = Vector3.up * 0.3f, Rise = 0.8f, FadeIn = 0.08f, FadeOut = 0.3f
    };

    /// <summary>
    /// Returns a point spread evenly over a disc of radius r around at, lifted by y.
    /// </summary>
    static Vector3 Spot(Vector3 at, float r, float y)
    {
        float a = Random.value * Mathf.PI * 2f;
        float d = r * Mathf.Sqrt(Random.value);
        return at + new Vector3(Mathf.Cos(a) * d, y, Mathf.Sin(a) * d);
    }

    // The bounce of the carriage and the going-out of the fire.

    static readonly string[] WheelParts = { "WheelsF", "WheelsB" };
    static readonly string[] Dips = { "Cradle", "Hubs", "CradleBolts" };
    /// <summary>
    /// Radii match WheelParts by index.
    /// </summary>
    static readonly float[] WheelRadii = { 0.2645f, 0.184f };

    void Tick(ConceptRig rig, float dt)
    {
        var st = rig.State<St>();
        var c = st.C;
        if (c == null) return;
        // A wheel rolling a distance KickZ turns KickZ/radius radians. Example: 0.05 on the front
        // wheel gives 0.189 rad, about 10.8°.
        for (int i = 0; i < st.Wheels.Count; i++)
            st.Wheels[i].Joint = rig.KickZ / st.Radii[i] * Mathf.Rad2Deg;
        if (st.Coil != null) Bounce(rig, c, st, dt);
        if (st.Blazes.Count > 0) BlazeStep(rig, st, dt);
        if (st.Dazed.Count > 0) DazeStep(rig, st, dt);
        // Smolder runs for every slot; the other systems run only when they have something to do.
        Smolder(rig, c, dt);
    }

    // A damped spring for the standing carriage: firing wakes it, quick taps add up.
    static void Bounce(ConceptRig rig, Look c, St st, float dt)
    {
        // The step is capped at 0.033 s, so a long frame cannot make the spring blow up.
        var k = Mathf.Min(dt, 0.033f);
        // The natural frequency is 3.2 Hz. A damping term of 0.64w means a ratio of 0.32, so a
        // kick settles after a few visible bounces.
        var w = 2f * Mathf.PI * 3.2f;
        var pitch = (rig.Pitch - rig.Raised) * Mathf.Deg2Rad;
        // V is updated first and X then uses the new V, which keeps the spring stable at these
        // step sizes.
        st.V += (-w * w * st.X - 0.64f * w * st.V) * k;
        // Only X is clamped, to between 0.012 up and 0.045 down. V keeps its value at the limit.
        st.X = Mathf.Clamp(st.X + st.V * k, -0.012f, 0.045f);
        foreach (var p in st.Dip)
            p.Offset = new Vector3(0f, -st.X, 0f);
        // Gun parts move along their pitched axis, where the pitch is the current pitch minus the
        // raised angle, so the barrel sinks along its own line.
        foreach (var p in st.Gun)
            p.Offset = new Vector3(0f, -st.X * Mathf.Cos(pitch), -st.X * Mathf.Sin(pitch));
        if (st.Coil.Node)
            st.Coil.Node.localScale = new Vector3(1f, (c.Springs - st.X) / c.Springs, 1f);
    }

    // Catches tick dust until the daze wears off.
    static void DazeStep(ConceptRig rig, St st, float dt)
    {
        float t = rig.T;
        for (int i = st.Dazed.Count - 1; i >= 0; i--)
        {
            var d = st.Dazed[i];
            // Drops entries whose transform is destroyed, inactive or past its end time, walking
            // backwards for safe removal.
            if (!d.F || !d.F.gameObject.activeInHierarchy || t > d.Until)
            {
                st.Dazed.RemoveAt(i);
                continue;
            }
            var at = d.F.position;
            // Puffs dust with probability 10·dt per frame, about ten a second, up to 0.2 units off
            // in x and z.
            if (rig.Rand() < dt * 10f)
                ConceptFx.Smoke(at + new Vector3((rig.Rand() - 0.5f) * Budget, 0.05f,
                    (rig.Rand() - 0.5f) * Budget), DazeDust);
            // The grey ring pulses every 0.45 s.
            if (t < d.Ring) continue;
            d.Ring = t + 0.45f;
            ConceptFx.Ring(at + Vector3.up * 0.03f, DazeRing);
        }
    }

    static readonly FxOpt DazeDust = new FxOpt
    {
        N = 1, Dir = Vector3.up, Spread = 0.6f, Speed = 0.4f, Size = 0.1f,
        Grow = 0.3f, Alpha = 0.32f, Life = 0.6f, Rise = 0.15f, Color = DUST
    };
    static readonly FxOpt DazeRing = new FxOpt
    {
        R0 = 0.2f, R1 = 0.6f, Life = 0.4f, Color = GREY, Alpha = 0.5f
    };

    // Greying heat at the mouth while the barrel is still warm.
    static void Smolder(ConceptRig rig, Look c, float dt)
    {
        var ms = rig.MuzzleData;
        // Tries with probability 8·dt per frame, picking one muzzle at random. The Min guards
        // against Rand returning 1.
        if (ms.Count == 0 || rig.Rand() >= dt * 8f) return;
        int i = Mathf.Min(ms.Count - 1, (int)(rig.Rand() * ms.Count));
        float since = rig.T - rig.MuzzleLastFire(i);
        float b = c.Bang;
        // Smokes only between 0.25 s and 1.8 s after that muzzle fired. Alpha falls linearly, so
        // at 1 s it is 0.22 × 0.444 ≈ 0.098.
        if (since <= 0.25f || since >= 1.8f) return;
        var o = MouthSmoke;
        o.Size = 0.04f * b;
        o.Grow = 0.22f * b;
        o.Alpha = 0.22f * (1f - since / 1.8f);
        ConceptFx.Smoke(rig.At(ms[i].Part, ms[i].P), o);
    }

    /// <summary>
    /// Trail options shared by all balls and mutated in Fly before each emit.
    /// </summary>
    static readonly FxOpt TrailPuff = new FxOpt
    {
        N = 1, Spread = 0.4f, Speed = 0.2f, Alpha = 0.2f,
        Life = 0.6f, Rise = 0.15f, Color = 0xC9C3B9, Jitter = 0.02f
    };
    static readonly FxOpt TrailSpark = new FxOpt
    {
        N = 1, Spread = 0.6f, Speed = 1.4f, Color = 0xFF8C26, Life = 0.16f
    };
    static readonly FxOpt TrailSoot = new FxOpt
    {
        N = 1, Spread = 0.4f, Speed = 0.25f, Size = 0.07f, Grow = 0.35f, Alpha = 0.3f,
        Life = 0.8f, Rise = 0.2f, Color = 0x3D3732, Jitter = 0.03f
    };
    static readonly FxOpt TrailLick = new FxOpt
    {
        Color = FLAME, Size = 0.13f, Grow = 0.05f, Life = 0.13f,
        Alpha = 0.75f, Drag = 2f
    };
    static readonly FxOpt TrailEmber = new FxOpt
    {
        Size = 0.045f, Life = 0.5f, Alpha = 0.9f, Drag = 1.5f, Grav = 1.5f
    };
    static readonly FxOpt MouthSmoke = new FxOpt
    {
        N = 1, Dir = Vector3.up, Spread = 0.3f, Speed = 0.12f,
        Life = 1.3f, Rise = 0.35f, Jitter = 0.02f, Color = 0xBDB7AE
    };

    /// <summary>
    /// Built on first use and cached. The implicit Unity bool check rebuilds a texture that has
    /// since been destroyed.
    /// </summary>
    static Texture2D _ring, _bed;

    static Texture2D SmokeRing
    {
        get
        {
            if (_ring) return _ring;
            return _ring = Mask(64, (u, v) =>
            {
                // r is 0 at the centre and 1 at the middle of each edge.
                float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                float th = Mathf.Atan2(v - 0.5f, u - 0.5f);
                // A Gaussian band peaks at r=0.62 with width 0.2. A three-lobed sine varies it by
                // ±12% around the circle so the ring is not perfectly even.
                return Mathf.Exp(-((r - 0.62f) / 0.2f) * ((r - 0.62f) / 0.2f))
                    * (0.88f + 0.12f * Mathf.Sin(th * 3f + 1f));
            });
        }
    }

    static Texture2D EmberBed
    {
        get
        {
            if (_bed) return _bed;
            float[] blobs = new float[3 * 70];
            // A fixed-seed multiplicative generator makes the same 70 blobs on every run.
            long q = 7;
            float fry() { q = q * 16807L % 2147483647L; return q / 2147483648f; }
            for (int i = 0; i < blobs.Length / 3; i++)
            {
                // Blob centres are spread evenly over a disc of radius 0.42, with radius s from
                // 0.03 to 0.09.
                float a = fry() * 6.2832f, d = 0.42f * Mathf.Sqrt(fry()), s = fry();
                blobs[i * 3] = 0.5f + d * Mathf.Cos(a);
                blobs[i * 3 + 1] = 0.5f + d * Mathf.Sin(a);
                blobs[i * 3 + 2] = 0.03f + 0.06f * s;
            }
            return _bed = Mask(128, (u, v) =>
            {
                float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                // Pixels outside the inscribed circle are fully transparent.
                if (r >= 1f) return 0f;
                float w = 0f;
                for (int i = 0; i < blobs.Length; i += 3)
                {
                    float dx = u - blobs[i], dy = v - blobs[i + 1], s = blobs[i + 2] * blobs[i + 2];
                    // Only blobs within 3·s of the pixel contribute, which skips negligible
                    // Gaussian tails.
                    if (dx * dx + dy * dy < 9f * s) w += Mathf.Exp(-(dx * dx + dy * dy) / s);
                }
                // Blob weight is capped at 1 and then faded towards the rim by (1-r)^0.9.
                return Mathf.Pow(1f - r, 0.9f) * Mathf.Min(1f, w);
            });
        }
    }

    // A white texture; the card draws the colour, the alpha cuts the shape.
    static Texture2D Mask(int size, System.Func<float, float, float> f)
    {
        // No mipmaps are made. Clamp wrapping stops the edges of a card bleeding in from the
        // opposite side.
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "CannonMask" };
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                px[y * size + x] = new Color32(255, 255, 255,
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(f((x + 0.5f) / size, (y + 0.5f) / size)) * 255f));
        t.SetPixels32(px);
        // Uploads the pixels and drops the CPU-side copy, so the texture cannot be read or edited
        // afterwards.
        t.Apply(false, true);
        return t;
    }
}
}
