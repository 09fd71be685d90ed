/*
 * Drives every visual of a mortar piece: it rocks and spins the gun's parts, staggers a salvo,
 * flies shells along arcs, and draws blasts and lingering fires. The constructor plugs Ready,
 * Launch and Tick into the rig hooks and gives each slot a Look tuned from the Iron or Incendiary
 * base. OnEvent spreads a salvo over time and routes each shell through Shoot, which briefly sets
 * St.LandAt so Launch can size the arc to a shared landing moment. Launch kicks the rock spring,
 * draws the muzzle effects and starts a Shell that Fly moves along its Path. Landing, or a cluster
 * Split, calls Blast, and incendiary hits add Burning entries that Tick's BurnStep emits from
 * until they expire. All per-rig state sits in St, and the two mask textures are built once and
 * cached statically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;

namespace BranoVo
{
    // The mortar: iron, cluster and incendiary shells, each with its own look.
    public sealed class ConceptMortar : ConceptHook
    {
        public override PieceType Type => PieceType.Mortar;

        /// <summary>
        /// Launch and Land call the sound helpers themselves, so this reports the concept as
        /// playing its own sounds.
        /// </summary>
        public override bool OwnSounds => true;

        public ConceptMortar()
        {
            // Ready, Launch and Tick share their state through rig.State<St>(), so every rig gets
            // its own spring, gears and burns.
            Defaults.Setup = Ready;
            Defaults.Fire = Launch;
            Defaults.Step = Tick;
            // The base look is plain iron. Ready and Launch also fall back to Iron() when
            // Cfg<Look> yields null.
            Defaults.Cfg = Iron();
            // Each setter runs after the factory defaults, so it changes only the fields it names.
            // Here the slot keeps the iron streak but rocks 2.2 instead of 2 and kicks dust 0.75
            // from the root instead of 0.85.
            Slots["default"] = new ConceptSlot { Cfg = Iron(l => { l.Rock = 2.2f; l.Foot = 0.75f; }) };
            // The incendiary base already turns on Embers, so these slots take the fire muzzle,
            // the ember trail and the burning landing path; the setter only resizes the fire.
            Slots["a"] = new ConceptSlot { Cfg = Incendiary(l => { l.Shot = "ShotMortarFire"; l.Rock = 1.6f; l.Gear = 2.0f;
                                            l.FireR = 1.6f; l.Tongues = 9; l.FlameH = 0.9f; }) };
            Slots["a1"] = new ConceptSlot { Cfg = Incendiary(l => { l.Shot = "ShotMortarNapalm"; l.Rock = 1.4f; l.Gap = 0.30f;
                                            l.FireR = 1.9f; l.Tongues = 12; l.FlameH = 1.2f; l.Power = 1.7f;
                                            l.Splatter = 6; l.Sooty = true; }) };
            Slots["a2"] = new ConceptSlot { Cfg = Incendiary(l => { l.Shot = "ShotMortarStorm"; l.Rock = 1.2f; l.Gap = 0.35f;
                                            l.Blast = 1.35f; l.Column = true; l.FireR = 2.4f; l.Tongues = 15;
                                            l.FlameH = 1.6f; l.Power = 1.5f; l.Vortex = true; }) };
            // Still names parts that Ready keeps out of the rocking set, so a part named "Crate"
            // stays put while the barrel rocks.
            Slots["b"]  = new ConceptSlot { Cfg = Iron(l => { l.Shot = "ShotMortarRound"; l.Rock = 1.8f; l.Gap = 0.22f; l.Still = new[] { "Crate", "Shells" }; }) };
            Slots["b1"] = new ConceptSlot { Cfg = Iron(l => { l.Shot = "ShotMortarRound"; l.Scale = 0.9f; l.Rock = 2.4f; l.Gap = 0.13f; l.Still = new[] { "Crate", "Corners", "Shells" }; l.Foot = 0.7f; }) };
            // BurstAt = Burst (0.78) makes Fly split this shell at 78% of its flight time.
            // Bomblets keeps its default of 4.
            Slots["b2"] = new ConceptSlot { Cfg = Iron(l => { l.Shot = "ShotMortarCluster"; l.Rock = 2.0f; l.Gap = 0.17f; l.Still = new[] { "Shells" }; l.BurstAt = Burst; l.Foot = 0.7f; l.Streak = new StreakOpt { Len = 1f, Width = 0.07f, Color = 0xFFF0D8, Alpha = 0.35f }; }) };
        }

        /// <summary>
        /// Each call builds a fresh Look before applying the setter, so no two slots share or
        /// change each other's instance.
        /// </summary>
        static Look Iron(Action<Look> set = null)
        {
            var l = new Look { Streak = new StreakOpt { Len = 1.1f, Width = 0.07f, Color = 0xFFF0D8, Alpha = 0.35f } };
            set?.Invoke(l);
            return l;
        }

        /// <summary>
        /// Besides Embers, this base sets a different flash colour, muzzle smoke colour and a
        /// wider, more opaque fire streak.
        /// </summary>
        static Look Incendiary(Action<Look> set = null)
        {
            var l = new Look { Embers = true, FlashColor = 0xFFA860, Smoke = 0x9A8F86,
                               Streak = new StreakOpt { Len = 1.5f, Width = 0.13f, Color = Fire, Alpha = 0.95f } };
            set?.Invoke(l);
            return l;
        }

        static Vector3 Up(float y) => new Vector3(0f, y, 0f);

        /// <summary>
        /// Read on every use, so a settings change applies to the next emission without a rebuild.
        /// </summary>
        static bool Reduced => ClientSettings.Reduced;

        /// <summary>
        /// Per-slot tuning that is read by Launch, Muzzle, Fly, Land, Burn and BurnStep. Ready
        /// stores it in St.C.
        /// </summary>
        sealed class Look
        {
            public string Shot = "ShotMortarIron";
            public StreakOpt Streak;
            public float Scale = 1f;
            /// <summary>
            /// Seconds between shells of one salvo. OnEvent caps it so the whole salvo fits inside
            /// Ripple.
            /// </summary>
            public float Gap = 0.2f;
            /// <summary>
            /// Launch converts Rock from degrees into a velocity kick on the rock spring. RockHz is
            /// the spring's frequency, and Gear multiplies the yaw rate when the gear joints spin.
            /// </summary>
            public float Rock = 2f, RockHz = 3.2f, Gear = 3f;
            /// <summary>
            /// Distance from the root, in root space, at which Muzzle kicks up the rear dust.
            /// </summary>
            public float Foot = 0.85f;
            /// <summary>
            /// Size factor passed to Blast as s; it scales the flash, fireball, sparks and smoke.
            /// </summary>
            public float Blast = 1f;
            public bool Embers, Column, Vortex, Sooty;
            public int Splatter;
            public int FlashColor = 0xFFD9A0, Smoke = 0xD2CCC2;
            /// <summary>
            /// Fraction of flight time at which Fly splits the shell into bomblets. A value of 0
            /// never splits.
            /// </summary>
            public float BurstAt;
            public string[] Still = new string[0];
            /// <summary>
            /// FireR is the radius of a large burn, FlameH the height of its tongues, Power a
            /// multiplier on tip and ember rates, and BurnFor the burn's life in seconds.
            /// </summary>
            public float FireR = 1.3f, FlameH = 0.8f, Power = 1f, BurnFor = 4f;
            /// <summary>
            /// Tongues sets the flame rate of a large burn: BurnStep emits Tongues × 1.4 cards per
            /// second. Bomblets is how many pieces Split throws.
            /// </summary>
            public int Tongues = 7, Bomblets = 4;
        }

        const int Flash = 0xFFD9A0, Gold = 0xFFC46A, Dirt = 0x8A7660, Sand = 0xB3A48E, Soot = 0x3D3732;
        const int Fire = 0xFF7A2A, Flame = 0xFFA040, Core = 0xFFD27A, Ember = 0xFFB050;
        /// <summary>
        /// Arc is the apex height for a 1.3 s flight. Ripple is the most time, in seconds, a salvo
        /// may be spread over. Burst is the cluster split fraction, and Muzzle also uses it as the
        /// ring card's speed.
        /// </summary>
        const float Arc = 9f, Ripple = 0.4f, Burst = 0.78f;

        // ---- rig state --------------------------------------------------

        sealed class St
        {
            public Look C;                              // the look, resolved once at Setup
            /// <summary>
            /// Parts that Tick rotates about Heel. Gears can overlap with it, because Ready sorts
            /// parts into the two lists independently.
            /// </summary>
            public readonly List<ConceptPart> Rock = new List<ConceptPart>();
            public readonly List<ConceptPart> Gears = new List<ConceptPart>();
            /// <summary>
            /// Pivot for the rock, in the space of the parts' boxes.
            /// </summary>
            public Vector3 Heel;
            /// <summary>
            /// Ra is the rock angle in radians and Rv its angular velocity. Launch adds to Rv, and
            /// Tick integrates both.
            /// </summary>
            public float Ra, Rv;
            public bool Rocked;                         // still planting the home rotation
            public float LandAt;                        // set by Shoot around rig.Shoot
            /// <summary>
            /// Live fires of this rig. Burn appends them, and BurnStep emits from them and removes
            /// them once expired.
            /// </summary>
            public readonly List<Burning> Burns = new List<Burning>();
        }

        /// <summary>
        /// State for one flight, shared by Fly, Land and the bomblet closures. Split stops a split
        /// shell from also landing, and Boomed limits a cluster to one explosion sound.
        /// </summary>
        sealed class Shell
        {
            public ConceptRig Rig;
            public Look C;
            public Path P;
            public Vector3 To;
            public float Flight;
            /// <summary>
            /// Countdown to the next trail puff. It starts at 0, so the first Fly step puffs at
            /// once.
            /// </summary>
            public float Puff;
            public bool Split;
            public bool Boomed;
        }

        // The shell's arc: a sine hump over the straight line, eased out of
        // the bore direction over the first quarter.
        sealed class Path
        {
            readonly Vector3 _from, _dir, _l;
            readonly float _apex, _s;

            public Path(Vector3 from, Vector3 dir, Vector3 to, float apex)
            {
                _from = from;
                _dir = dir;
                _l = to - from;
                _apex = apex;
                // A length scale that adds apex × π to the vertical leg of the chord. At uses it
                // as the distance travelled along the bore direction, so the early, bore-aligned
                // position keeps pace with the arc.
                _s = new Vector3(_l.x, _l.y + apex * Mathf.PI, _l.z).magnitude;
            }

            public Vector3 At(float u)
            {
                // Chord plus sine hump: u = 0 gives from, u = 1 gives to, and u = 0.5 sits apex
                // above the chord's midpoint.
                Vector3 pos = _from + _l * u + Vector3.up * (Mathf.Sin(u * Mathf.PI) * _apex);
                if (u < 0.25f)
                {
                    // k falls from 1 at u = 0 to 0 at u = 0.25, and squaring it fades the bore
                    // pull quickly. At u = 0.125, k = 0.5, so the weight toward the straight bore
                    // line is 0.25. The weight reaches 0 at the boundary, so the path has no jump
                    // there.
                    float k = 1f - 4f * u;
                    pos = Vector3.Lerp(pos, _from + _dir * (_s * u), k * k);
                }
                return pos;
            }
        }

        // ==================================================================
        // Setup / Fire / Step
        // ==================================================================

        void Ready(ConceptRig rig)
        {
            var st = rig.State<St>();
            // Resolves the look once, so Tick can skip work until this has run.
            var c = st.C = Cfg<Look>(rig) ?? Iron();
            Bounds? heel = null;
            foreach (ConceptPart p in rig.Parts)
            {
                // Any part with a joint spins as a gear, even one that is static or excluded from
                // rocking.
                if (p.Data.Joint != null) st.Gears.Add(p);
                // Static parts and parts named in Still are skipped for rocking and do not widen
                // the heel box.
                if (p.Role == ConceptRole.Static || Array.IndexOf(c.Still, p.Name) >= 0) continue;
                st.Rock.Add(p);
                // Only Turn parts shape the pivot: their boxes are merged into one bound.
                if (p.Role == ConceptRole.Turn)
                {
                    if (heel == null) heel = p.Data.Box;
                    else { Bounds b = heel.Value; b.Encapsulate(p.Data.Box); heel = b; }
                }
            }
            // The pivot is the bottom-back edge of that bound (its lowest y and z, at x = 0). With
            // no rocking Turn part it falls back to the origin.
            st.Heel = heel != null ? new Vector3(0f, heel.Value.min.y, heel.Value.min.z) : Vector3.zero;
        }

        // Gears spin off the turn rate; the rock is a damped spring.
        void Tick(ConceptRig rig, float dt)
        {
            St st = rig.State<St>();
            // Does nothing until Ready has stored a look.
            Look c = st.C; if (c == null) return;
            foreach (var g in st.Gears)
            {
                // The gear angle runs against the yaw rate and wraps into [0, 360). For example,
                // YawV 30, Gear 3 and dt 0.02 take off 1.8 degrees.
                g.Joint = Mathf.Repeat(g.Joint - rig.YawV * c.Gear * dt, 360f);
            }
            // Angular frequency of the spring. RockHz 3.2 gives w ≈ 20.1 rad/s.
            float w = 2f * Mathf.PI * c.RockHz;
            // Steps are capped at 33 ms so a long frame cannot blow up the explicit integration.
            float h = Mathf.Min(dt, 0.033f);
            // Semi-implicit Euler: velocity updates first and the angle uses the new value. The
            // damping term 0.6·w gives a damping ratio of 0.3, so the rock rings a few times
            // before settling.
            st.Rv += (-w * w * st.Ra - 0.6f * w * st.Rv) * h;
            st.Ra += st.Rv * h;

            // Both thresholds must hold, so a swing passing through zero at speed does not count
            // as at rest. Rocked makes the reset to home happen only once.
            if (Mathf.Abs(st.Ra) < 2e-5f && Mathf.Abs(st.Rv) < 2e-4f)
            {
                // Once at rest, return to the home rotation.
                if (st.Rocked) { foreach (ConceptPart p in st.Rock) p.TurnAbout(null, Vector3.zero); st.Rocked = false; }
            }
            else
            {
                st.Rocked = true;
                // Negative angle about the X axis, applied about Heel. Each part is given the
                // absolute rotation, not an increment.
                Quaternion r = Quaternion.AngleAxis(-st.Ra * Mathf.Rad2Deg, Vector3.right);
                foreach (ConceptPart p in st.Rock) p.TurnAbout(r, st.Heel);
            }
            // Fires step every tick, even while the rig is at rest.
            BurnStep(rig, st, dt);
        }

        // ==================================================================
        // Events: burn flares, and the mortar salvo spread over time.
        // ==================================================================

        public override bool OnEvent(ConceptRig rig, ref FxEvent e)
        {
            // Burn events keyed "ground" are consumed with nothing drawn. Other burn keys go to
            // Flare, which handles only "burn".
            if (e.Kind == FxKind.Burn) return e.Key == "ground" || Flare(e);
            if (e.Kind != FxKind.Mortar) return false;
            // An event can arrive before Ready has stored the look, so this falls back the same
            // way Launch does.
            Look c = rig.State<St>().C ?? Cfg<Look>(rig) ?? Iron();
            // At least one shot, so the divisions below never see zero or a negative count.
            int total = Math.Max(1, rig.Stats.Shots);
            // The shell's place in the salvo is the low 8 bits of Who, from 0 to 255.
            int seq = e.Who & 255;
            // The salvo is spread here, capped under the ripple window.
            float gap = total > 1 ? Mathf.Min(c.Gap, Ripple / (total - 1)) : 0f;
            // A seq past total − 1 is still clamped to Ripple.
            float delay = total > 1 ? Mathf.Min(Ripple, seq * gap) : 0f;
            // One landing time for the whole salvo, so shells fired later fly shorter and flatter
            // and arrive together.
            float land = rig.T - rig.Waited + 1.3f;
            // A lambda cannot capture a ref parameter, so the delayed call closes over this copy.
            FxEvent spawned = e;
            if (delay <= 0f) Shoot(rig, spawned, land);
            else rig.After(delay, () => Shoot(rig, spawned, land));
            return true;
        }

        /// <summary>
        /// LandAt is set only for the span of rig.Shoot, so a Launch running inside this call sees
        /// the salvo time. The finally clears it even if rig.Shoot throws, and any other Launch
        /// falls back to 1.3 s.
        /// </summary>
        static void Shoot(ConceptRig rig, FxEvent e, float land)
        {
            St st = rig.State<St>();
            st.LandAt = land;
            try { rig.Shoot(e); }
            finally { st.LandAt = 0f; }
        }

        // One shell: muzzle effects, recoil kick, and an arced flight.
        void Launch(ConceptRig rig, Shot sh)
        {
            St st = rig.State<St>();
            Look c = st.C ?? Cfg<Look>(rig) ?? Iron();

            // Flight time is whatever is left before the shared landing, but never under 0.5 s.
            // Outside a salvo it is 1.3 s.
            float time = st.LandAt > 0f ? Mathf.Max(0.5f, st.LandAt - rig.T) : 1.3f;
            float span = time / 1.3f;
            // The apex scales with the square of the flight time. With 1.0 s left, span ≈ 0.769
            // and apex ≈ 9 × 0.59 ≈ 5.3.
            float apex = Arc * span * span;    // height and hang time move together
            // A velocity kick on the rock spring, added to any swing already running so rapid
            // shots stack. Rock 2 at 3.2 Hz adds about 2 × 0.01745 × 20.1 × 1.6 ≈ 1.12 rad/s.
            st.Rv += c.Rock * Mathf.Deg2Rad * 2f * Mathf.PI * c.RockHz * 1.6f;

            Muzzle(rig, sh, c);
            ConceptFx.Sound(FxKind.Mortar, sh.From);

            // The shell keeps its own Path, and Fly uses it to set the projectile's position every
            // step.
            var sim = new Shell { Rig = rig, C = c, P = new Path(sh.From, sh.Dir, sh.To, apex),
                                  To = sh.To, Flight = time };
            Projectile bullet = ConceptFx.Fly(new FlyOpt
            {
                From = sh.From, To = sh.To, Time = time, Arc = apex,
                Shot = c.Shot, Scale = c.Scale, Streak = c.Streak,
                Step = (p, dt) => Fly(p, sim, dt),
                OnHit = (p, foe, at) => Land(sim),
            });
            // When Fly returns no projectile, the muzzle effects have still played but nothing
            // flies.
            if (bullet == null) return;
            bullet.Dir = sh.Dir;
            // The Shell rides on the projectile's Tag.
            bullet.Tag = sim;
        }

        // ---- muzzle -----------------------------------------------------

        static void Muzzle(ConceptRig rig, Shot sh, Look c)
        {
            Vector3 dir = sh.Dir;
            Vector3 from = sh.From;
            // A side axis perpendicular to the bore. The cross product switches to Vector3.right
            // for near-vertical bores, where the cross with up would collapse to zero.
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.right : Vector3.up).normalized;
            // Completes the frame, so side and up span the plane around the bore.
            Vector3 up = Vector3.Cross(dir, side);

            ConceptFx.MuzzleFlash(from, dir, new FxOpt
            {
                Size = 0.7f, Len = 0.85f, Color = c.FlashColor,
                Light = 2f, Distance = 5f, Life = 0.09f,
            });
            ConceptFx.Burst(from + dir * 0.08f, new FxOpt
            {
                N = 8, Dir = dir, Spread = 0.45f, Speed = 2.6f, Color = c.Embers ? 0xFF9A40 : 0xFFB868,
                Size = 0.12f, Grow = 0.22f, Life = 0.16f, Drag = 7f,
            });
            // The ring card at the bore.
            ConceptFx.Card(from + dir * 0.04f, new FxOpt
            {
                Tex = RingTex, Additive = false, Color = 0xD6D0C6, Alpha = 0.70f,
                Size = 0.44f, Grow = 1.28f, Life = 1.15f, Vel = dir * Burst, Rise = 0.45f,
                FadeIn = 0.08f, Spin = rig.Rand() - 0.5f,
            });
            // The cone of smoke around the bore.
            const float reach = 1.6f;
            // Reduced settings halve the smoke rays from 8 to 4.
            int rays = Reduced ? 4 : 8;
            for (int i = 0; i < rays; i++)
            {
                // Rays are spaced evenly around the bore, each jittered by up to 0.3 rad.
                float a = i * 2f * Mathf.PI / rays + rig.Rand() * 0.3f;
                Vector3 side2 = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                // Each puff starts 0.2 out from the bore and flares outward, mostly sideways,
                // because the side vector is weighted by reach 1.6 against the bore direction.
                ConceptFx.Smoke(from + side2 * 0.20f, new FxOpt
                {
                    N = 1, Dir = (side2 * reach + dir).normalized, Spread = 0.05f, Speed = 0.9f,
                    Size = 0.07f, Grow = 0.3f, Alpha = 0.30f, Life = 1.0f, Drag = 2.6f,
                    Rise = 0.12f, Jitter = 0.01f, Color = c.Smoke,
                });
            }
            // And the whole sheet under it.
            ConceptFx.Smoke(from + dir * 0.15f, new FxOpt
            {
                N = 3, Dir = dir, Spread = 0.25f, Speed = 1.6f, Size = 0.16f, Grow = 0.55f,
                Alpha = 0.34f, Life = 1.30f, Drag = 1.5f, Rise = 0.25f, Color = c.Smoke,
            });

            // Embers for incendiary shells, gold sparks for iron.
            if (c.Embers)
                ConceptFx.Sparks(from, new FxOpt { N = 5, Dir = dir, Spread = 0.35f, Speed = 4.5f, Color = Ember, Life = 0.5f, Grav = 4f });
            else
                ConceptFx.Sparks(from, new FxOpt { N = 2, Dir = dir, Spread = 0.3f, Speed = 4f, Color = Gold, Life = 0.25f });

            // Dust kicked up behind the mortar's feet.
            for (int i = 0; i < 3; i++)
            {
                // Behind the gun is yaw + 180°, spread ±72° with the random factor. The result is
                // in radians for the sine and cosine below.
                float a = (rig.Yaw + 180f + (rig.Rand() - 0.5f) * 144f) * Mathf.Deg2Rad;
                Vector3 aft = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                // The point is built in root space at radius Foot and 6 cm up, then moved to world
                // space.
                ConceptFx.Smoke(rig.Root.TransformPoint(aft * c.Foot + Up(0.06f)), new FxOpt
                {
                    N = 1, Dir = rig.Root.TransformDirection(aft + Up(0.25f)).normalized, Spread = 0.3f,
                    Speed = 0.9f, Size = 0.12f, Grow = 0.4f, Alpha = 0.2f, Life = 0.9f,
                    Color = Sand, Rise = 0.05f, Drag = 2f,
                });
            }
        }

        // ==================================================================
        // Shell flight, burst, and landing.
        // ==================================================================

        static void Fly(Projectile p, Shell s, float dt)
        {
            Look c = s.C;
            // Progress comes from the projectile's age against the planned flight, clamped at the
            // end.
            float u = Mathf.Min(1f, p.Age / s.Flight);
            Vector3 pos = s.P.At(u);
            // Looks ahead 0.01 in u to get a heading. Once u reaches 1 the step is zero, and the
            // check below keeps the last direction.
            Vector3 step = s.P.At(Mathf.Min(1f, u + 0.01f)) - pos;
            p.Pos = pos;
            if (step.sqrMagnitude > 1e-9f) p.Dir = step.normalized;

            s.Puff -= dt;
            if (s.Puff <= 0f)
            {
                // The puff interval is 0.04 s for fire shells and 0.055 s for iron, doubled on
                // Reduced settings.
                s.Puff = (c.Embers ? 0.04f : 0.055f) * (Reduced ? 2f : 1f);
                FxOpt puff = TrailPuff;
                puff.Dir = -p.Dir;
                puff.Grow = c.Embers ? 0.4f : 0.3f;
                puff.Alpha = c.Embers ? 0.32f : 0.26f;
                puff.Life = c.Embers ? 0.9f : 0.75f;
                puff.Color = c.Embers ? Soot : 0xC9C3B9;
                ConceptFx.Smoke(pos - p.Dir * 0.12f, puff);
                if (c.Embers)
                {
                    FxOpt ember = TrailEmber;
                    ember.Vel = new Vector3(UnityEngine.Random.value - 0.5f, -0.3f, UnityEngine.Random.value - 0.5f);
                    ember.Color = UnityEngine.Random.value < 0.5f ? Ember : Fire;
                    ConceptFx.Glow(pos - p.Dir * 0.1f, ember);
                }
            }

            // The split fires once, at Flight × BurstAt. A 1.3 s flight with BurstAt 0.78 splits
            // at about 1.01 s.
            if (c.BurstAt > 0f && !s.Split && p.Age >= s.Flight * c.BurstAt) Split(p, s);
        }

        // Where a burst lies, and whether that place is water.
        static Vector3 Ground(Vector3 to, out bool wet)
        {
            // Floor height below the target.
            float f = BossFx.Floor(to);
            // Counts as water when the water surface is at or above the floor, less 5 cm.
            wet = WaterManager.GetWaterHeight(to) >= f - 0.05f;
            // Snaps to the floor only when the target is within 1.5 of it; otherwise the target's
            // own height is kept.
            return new Vector3(to.x, Mathf.Abs(to.y - f) < 1.5f ? f : to.y, to.z);
        }

        // The arc is done and the round bursts.
        static void Land(Shell s)
        {
            // A split shell already burst into bomblets, so it gets no landing blast.
            if (s.Split) return;
            bool wet;
            Vector3 at = Ground(s.To, out wet);
            Look c = s.C;
            Fx.Sound("Explosion", at, 0.6f, AudioDistance.Far);
            // Blast ring radius, never below 1. It uses 4 when the shell has no rig.
            float splash = Mathf.Max(1f, s.Rig != null ? s.Rig.Stats.Splash : 4f);

            // Iron shells end with the plain blast.
            if (!c.Embers) { Blast(at, wet, splash, c.Blast, false); return; }

            // Fire shells reuse the blast with fire colours and soot smoke.
            Blast(at, wet, splash, c.Blast, false, 0xFF8A30, 0xFFA050, Soot, 0xFF7A30);
            if (c.Column)
                ConceptFx.Column(at, new FxOpt { Color = 0xFF6A20, R = 0.75f, H = 5.5f, Life = 0.9f, Alpha = 0.5f });

            // Burns live in the rig's state, so without a rig the fire shell shows only its blast.
            if (s.Rig == null) return;

            // The main burn is added even on water. Burn then skips only the decals.
            Burn(s.Rig, at, c, small: false, wet);
            if (c.Splatter <= 0 || Reduced) return;
            // The splatter: droplets flung radially from the centre, each
            // lighting a small fire where it lands.
            for (int i = 0; i < c.Splatter; i++)
            {
                // Each droplet lands 1.2 to 2.8 away in a random direction, snapped to the floor
                // by Ground.
                float a = UnityEngine.Random.value * 2f * Mathf.PI;
                float reach = 1.2f + UnityEngine.Random.value * 1.6f;
                Vector3 land = Ground(at + new Vector3(Mathf.Cos(a) * reach, 0f, Mathf.Sin(a) * reach), out bool blobWet);
                // Each droplet's closure keeps its own landing point and wetness from this
                // iteration.
                ConceptRig blobOwner = s.Rig;
                ConceptFx.Fly(new FlyOpt
                {
                    From = at + Up(0.35f), To = land,
                    Time = 0.32f + UnityEngine.Random.value * 0.18f, Arc = 0.7f + UnityEngine.Random.value * 0.6f,
                    Streak = new StreakOpt { Len = 0.4f, Width = 0.16f, Color = Flame, Alpha = 0.95f },
                    OnHit = (p, foe, w) => { if (blobOwner != null) Burn(blobOwner, land, c, small: true, blobWet); },
                });
            }
        }

        // ==================================================================
        // The blast at the epicentre; bomblets call the small variant.
        // ==================================================================

        static void Blast(Vector3 at, bool wet, float splash, float s, bool small,
                          int fire = 0xFFA040, int flash = 0xFFC070, int soot = 0x5D5852, int ring = 0xFFB060)
        {
            // s scales the whole blast. The flash sits 0.45 × s above the ground.
            Vector3 mid = at + Up(0.45f * s);

            // Small blasts pass Light 0. Large ones pass null, leaving the light to the flash's
            // default.
            ConceptFx.Flash(mid, new FxOpt { Color = flash, Size = s, Intensity = 2.2f, Distance = 6f, Light = small ? 0f : (float?)null, Life = 0.12f });
            // The ball: flame inside, hotter core.
            ConceptFx.Burst(at + Up(0.30f * s), new FxOpt { N = Mathf.RoundToInt(14 * s), Color = fire, Speed = 2.6f * s, Up = 1.6f * s, Size = 0.20f * s, Grow = 0.36f * s, Life = 0.32f, Drag = 3.5f });
            // A short burst from a hotter core inside the fireball.
            ConceptFx.Burst(at + Up(0.25f * s), new FxOpt { N = 6, Color = 0xFFE2A8, Speed = 1.4f * s, Up = 1f, Size = 0.14f * s, Life = 0.18f, Drag = 4f });
            // The shock rings on the ground.
            if (!small)
            {
                // The outer ring spreads to the splash radius, so its size follows the stats, not
                // s.
                ConceptFx.Ring(at + Up(0.03f), new FxOpt
                    { R0 = 0.3f, R1 = splash, Life = 0.55f, Color = ring, Alpha = 0.32f });
                ConceptFx.Ring(at + Up(0.04f), new FxOpt { R0 = 0.2f, R1 = 1.3f * s, Life = 0.30f, Color = Flash, Alpha = 0.75f });
            }
            // The spark count scales with s: s = 1 gives 7, and a bomblet's s = 0.6 gives 4.
            ConceptFx.Sparks(at + Up(0.20f), new FxOpt { N = Mathf.RoundToInt(7 * s), Color = Gold, Speed = 6f * s, Dir = Vector3.up, Spread = 0.9f, Life = 0.45f });
            // Dry ground: dirt debris.
            if (!small && !wet) ConceptFx.Debris(at + Up(0.12f), new FxOpt { N = 3, Color = Dirt, Size = 0.09f, Speed = 4.2f, Dir = Vector3.up, Spread = 0.55f, Life = 1.1f, Spin = 10f });
            // Smoke above the fireball.
            ConceptFx.Smoke(at + Up(0.4f * s), new FxOpt
            {
                N = small ? 1 : 4, Color = soot, Size = 0.4f * s, Grow = 1.3f * s, Alpha = 0.42f,
                Life = 1.7f, Speed = 0.8f, Rise = 0.6f, Spread = 0.7f,
            });

            // On water, large blasts splash and small ones add nothing more. Both stop before the
            // sand.
            if (wet) { if (!small) Fx.Splash(at, 1.6f * s); return; }
            // Sand kicked up from dry ground.
            ConceptFx.Smoke(at + Up(0.10f), new FxOpt
            {
                N = small ? 2 : 6, Dir = Up(0.12f), Spread = 6f, Speed = 2.6f * s, Color = Sand,
                Size = 0.26f * s, Grow = 0.7f * s, Alpha = 0.26f, Life = 1.0f, Rise = 0.08f, Drag = 3f,
            });
        }

        // A cluster shell opens mid-air and scatters its bomblets around the target.
        static void Split(Projectile p, Shell s)
        {
            // Set first, so Fly never splits twice and Land skips this shell.
            s.Split = true;
            // Remaining flight, at least 0.1 s, sets how long the bomblets take to reach the
            // ground.
            float left = Mathf.Max(0.1f, s.Flight - p.Age);
            // Pushes the age to the end, so Fly's progress reads 1 from here on.
            p.Age = s.Flight;
            Vector3 at = p.Pos;
            ConceptFx.Flash(at, new FxOpt { Color = 0xFFE0A8, Size = 0.6f, Intensity = 1.4f, Distance = 4f, Life = 0.08f });
            ConceptFx.Smoke(at, new FxOpt { N = 3, Color = 0xA8A198, Size = 0.25f, Grow = 0.8f, Alpha = 0.4f, Life = 1.1f, Speed = 0.6f, Rise = 0.2f });
            ConceptFx.Sparks(at, new FxOpt { N = 6, Color = Gold, Speed = 3.5f, Life = 0.35f });
            ConceptFx.Debris(at, new FxOpt { N = 2, Color = 0xC9A45A, Size3 = new Vector3(0.1f, 0.03f, 0.05f), Speed = 2.5f, Life = 0.8f, Spin = 18f });

            int n = s.C.Bomblets;
            // The bomblet scatter is 0.55 × splash. The default splash of 6 with no rig gives 3.3.
            float spread = Mathf.Max(1f, s.Rig != null ? s.Rig.Stats.Splash : 6f) * 0.55f;
            for (int i = 0; i < n; i++)
            {
                // Directions are spaced evenly around the target, each jittered up to 0.8 rad.
                float ang = i * 2f * Mathf.PI / n + UnityEngine.Random.value * 0.8f;
                // The radius runs from 0.25 to 1 of the spread, and the square root pushes picks
                // outward, toward an even spread over area.
                float rad = spread * (0.25f + 0.75f * Mathf.Sqrt(UnityEngine.Random.value));
                Vector3 to = Ground(s.To + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad), out bool wet);
                // Each bomblet flies from the burst point to its snapped ground spot in 0.85 to
                // 1.15 of the remaining time.
                ConceptFx.Fly(new FlyOpt
                {
                    From = at, To = to, Time = left * (0.85f + 0.3f * UnityEngine.Random.value), Arc = 0.4f,
                    Shot = "ShotMortarBomblet",
                    OnHit = (b, foe, w) =>
                    {
                        // Boomed is shared by all of one shell's bomblets, so only the first hit
                        // plays a sound while every hit still blasts.
                        if (!s.Boomed)
                        {
                            s.Boomed = true;
                            Fx.Sound("Explosion", to, 0.6f, AudioDistance.Far);
                        }
                        Blast(to, wet, 1.7f, 0.6f, true);
                    },
                });
            }
        }

        // ==================================================================
        // Burns — scorch under / fire inside / smoke above the blast.
        // ==================================================================

        sealed class Burning
        {
            public Look C;
            public Vector3 At;
            /// <summary>
            /// R is the fire radius, T0 its start time on the rig clock and Life its length in
            /// seconds. BurnStep removes the fire once the age passes Life.
            /// </summary>
            public float R, T0, Life;
            /// <summary>
            /// Fractional accumulators: each collects rate × dt, and one particle goes out per
            /// whole unit, so the remainder carries into the next tick.
            /// </summary>
            public float Fa, Ga, Ea, Sa, Va;    // flame / tip / ember / smoke / swirl emitters
            public bool Small;
            public int N;                       // tongues so far, for the palette cycle
        }

        // One fire per burst; past the cap the oldest live fire is cut short.
        static void Burn(ConceptRig rig, Vector3 at, Look c, bool small, bool wet)
        {
            St st = rig.State<St>();
            // At most 6 large or 12 small fires are live at once. Reduced settings halve this to 3
            // and 6.
            int cap = (small ? 12 : 6) / (Reduced ? 2 : 1);
            int live = 0;
            Burning oldest = null;
            // Counts only fires of the same size with more than 0.7 s left, so fires already
            // fading out are not counted.
            foreach (Burning prev in st.Burns)
                if (prev.Small == small && prev.T0 + prev.Life > rig.T + 0.7f)
                {
                    live++;
                    if (oldest == null || prev.T0 < oldest.T0) oldest = prev;
                }
            // Only one fire is cut per new burn: the oldest is set to end 0.7 s from now, which
            // starts its fade-out envelope at once.
            if (live >= cap && oldest != null) oldest.Life = rig.T - oldest.T0 + 0.7f;

            // Small fires have radius 0.35 and live 0.4 s less than BurnFor, so the default gives
            // 3.6 s.
            float r = small ? 0.35f : c.FireR, life = small ? c.BurnFor - 0.4f : c.BurnFor;
            st.Burns.Add(new Burning { C = c, At = at, R = r,
                T0 = rig.T, Life = life, Small = small });
            // Splatter fires and wet burns get no scorch or glow decal.
            if (small || wet) return;

            // The scorch outlasts the fire by 1.6 s and fades over that time.
            ConceptFx.Decal(at, new FxOpt
            {
                Tex = ConceptFx.Scorch, Size = r * 2.7f, Color = 0x1C1410, Alpha = 0.75f,
                Life = life + 1.6f, FadeIn = 0.25f, FadeOut = 1.6f,
            });
            // Lifted 4 mm so the glow draws over the scorch it shares a spot with.
            ConceptFx.Decal(at + Up(0.004f), new FxOpt
            {
                Tex = EmberTex, Additive = true, Size = r * 2.2f, Color = 0xFF6A20, Alpha = 0.75f,
                Life = life, FadeIn = 0.18f, FadeOut = 0.7f,
            });
        }

        // Emits each live fire's flames, tips, embers, smoke and swirl; rates
        // are halved on Reduced settings.
        static void BurnStep(ConceptRig rig, St st, float dt)
        {
            // The budget halves every emission rate on Reduced settings.
            float budget = Reduced ? 0.5f : 1f;
            // Walks backward so RemoveAt does not skip the next fire.
            for (int i = st.Burns.Count - 1; i >= 0; i--)
            {
                Burning b = st.Burns[i];
                Look c = b.C;
                float age = rig.T - b.T0;
                if (age > b.Life) { st.Burns.RemoveAt(i); continue; }
                // The envelope ramps from 0 to 1 over the first 0.18 s and falls to 0 over the
                // last 0.7 s. With Life 4 at age 3.65, (3.65 − 3.3) / 0.7 = 0.5, so env is 0.5.
                float warm = Mathf.Min(1f, age / 0.18f), env = warm * (1f - Mathf.Clamp01((age - (b.Life - 0.7f)) / 0.7f));

                // The flame floor...
                b.Fa += (b.Small ? 2f : c.Tongues * 1.4f) * budget * dt;
                // Tongues 9 gives 12.6 cards per second. At dt 0.02 that is 0.252 per tick, so a
                // card goes out about every fourth tick.
                while (b.Fa >= 1f) { Tongue(b, c, env); b.Fa--; }
                // ...and its tips.
                b.Ga += (b.Small ? 3f : 10f * c.Power) * budget * dt;
                // Tips emit at 10 × Power per second for large fires and 3 for small, as glows
                // rising 1.3 to 2.5 × Power.
                while (b.Ga >= 1f)
                {
                    FxOpt mote = FireMote;
                    mote.Vel = Up(1.3f + UnityEngine.Random.value * 1.2f * c.Power);
                    mote.Color = UnityEngine.Random.value < 0.35f ? Core : Flame;
                    mote.Size = 0.16f + UnityEngine.Random.value * 0.14f;
                    mote.Alpha = 0.75f * env;
                    ConceptFx.Glow(Spot(b.At, b.R * 0.9f, 0.08f), mote);
                    b.Ga--;
                }
                // Embers rising off the fire.
                b.Ea += (b.Small ? 2f : 6f * c.Power) * budget * dt;
                // Embers go out at 6 × Power per second for large fires and 2 for small, drifting
                // up at 1.8 to 3.4.
                while (b.Ea >= 1f)
                {
                    FxOpt ember = FireEmber;
                    ember.Vel = new Vector3((UnityEngine.Random.value - 0.5f) * 0.6f, 1.8f + UnityEngine.Random.value * 1.6f, (UnityEngine.Random.value - 0.5f) * 0.6f);
                    ember.Alpha = 0.95f * env;
                    ConceptFx.Glow(Spot(b.At, b.R, 0.15f), ember);
                    b.Ea--;
                }
                // Small fires stop here, with no smoke or vortex.
                if (b.Small) continue;
                // Smoke above the fire.
                b.Sa += (c.Sooty ? 5f : 3f) * budget * dt;
                // Smoke rises from above the fire, higher for wider fires.
                while (b.Sa >= 1f)
                {
                    FxOpt smoke = FireSmoke;
                    smoke.Alpha = 0.30f * env;
                    smoke.Color = c.Sooty ? 0x2A2522 : Soot;
                    ConceptFx.Smoke(Spot(b.At, b.R * 0.6f, 0.5f + b.R * 0.3f), smoke);
                    b.Sa--;
                }
                // The vortex: glows on a ring about the burn, moving along
                // the tangent and upward.
                if (!c.Vortex) continue;
                // The vortex emits 14 glows per second, halved on Reduced settings.
                b.Va += 14f * budget * dt;
                while (b.Va >= 1f)
                {
                    float ang = UnityEngine.Random.value * 2f * Mathf.PI;
                    float rad = b.R * (0.4f + 0.5f * UnityEngine.Random.value);
                    float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                    FxOpt swirl = FireSwirl;
                    // The offset from the centre is (−cos, sin) × rad. The horizontal velocity
                    // moves 2.4 along the tangent, and its dot product with that offset is −0.6 ×
                    // rad, so the swirl drifts inward as it turns and rises.
                    swirl.Vel = new Vector3(sin * 2.4f + cos * 0.6f, 2.4f + UnityEngine.Random.value * 1.5f, cos * 2.4f - sin * 0.6f);
                    swirl.Color = UnityEngine.Random.value < 0.5f ? Ember : Flame;
                    swirl.Alpha = env;
                    ConceptFx.Glow(b.At + new Vector3(-cos * rad, 0.2f, sin * rad), swirl);
                    b.Va--;
                }
            }
        }

        // One licking flame card, cycling through the core, flame and fire colours.
        static void Tongue(Burning b, Look c, float env)
        {
            float ang = UnityEngine.Random.value * 2f * Mathf.PI;
            // Every fourth card stays within 0.3 of the radius to keep the centre filled. The
            // square root spreads picks evenly over the disc's area.
            float rad = b.R * Mathf.Sqrt(UnityEngine.Random.value) * (b.N % 4 == 0 ? 0.3f : 0.85f);
            // Cards shrink toward the rim: at the full radius they are 35% smaller.
            float size = (b.Small ? 0.55f : c.FlameH) * (0.55f + UnityEngine.Random.value * 0.7f)
                       * (1f - 0.35f * rad / b.R);
            // which cycles 0, 1, 2 for core, flame and fire. N also drives the every-fourth rule
            // above, so the two patterns drift against each other.
            int which = b.N++ % 3;
            FxOpt tongue = FireTongue;
            tongue.Tex = ConceptFx.Flame;
            tongue.Color = which == 0 ? Core : which == 1 ? Flame : Fire;
            tongue.Alpha = 0.85f * env;
            // Core cards are drawn at 70% size.
            tongue.Size = which == 0 ? size * 0.7f : size;
            tongue.Grow = size * 0.6f;
            tongue.Life = 0.45f + UnityEngine.Random.value * 0.3f;
            // Raised by 0.42 of the size, so the card's lower edge sits near the ground.
            ConceptFx.Card(b.At + new Vector3(Mathf.Cos(ang) * rad, size * 0.42f, Mathf.Sin(ang) * rad), tongue);
        }

        static Vector3 Spot(Vector3 at, float r, float y)
        {
            // A uniform point in a disc of radius r, set y above the centre.
            float ang = UnityEngine.Random.value * 2f * Mathf.PI, d = r * Mathf.Sqrt(UnityEngine.Random.value);
            return at + new Vector3(Mathf.Cos(ang) * d, y, Mathf.Sin(ang) * d);
        }

        // A burn hit flares with a small burst of flame and embers.
        static bool Flare(FxEvent e)
        {
            // Only "burn" keys flare. Any other key returns false so the event is not consumed.
            if (e.Key != "burn") return false;
            // Reduced settings consume the event but draw nothing.
            if (Reduced) return true;
            Vector3 at = e.To + Up(0.1f);
            ConceptFx.Burst(at, new FxOpt { N = 6, Color = Flame, Speed = 0.9f, Up = 0.9f, Size = 0.1f, Grow = 0.03f, Life = 0.35f, Drag = 1f });
            ConceptFx.Burst(at, new FxOpt { N = 4, Color = Ember, Speed = 1.2f, Up = 1.4f, Grav = 3f, Size = 0.045f, Life = 0.8f, Drag = 1.2f });
            return true;
        }

        // ==================================================================
        // Generated mask textures.
        // ==================================================================

        static Texture2D _ring, _embers;

        // A soft ring, modulated around its circumference.
        static Texture2D RingTex => _ring ? _ring : _ring = Mask(64, (u, v) =>
        {
            // r is 0 at the centre and 1 at the middle of each edge. th is the polar angle.
            float r = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) * 2f, th = Mathf.Atan2(v - .5f, u - .5f);
            // A Gaussian band peaking at r = 0.62 with width 0.17. The sine product ranges from −1
            // to 1, so the band's strength varies between 0.4 and 1.0 around the circle.
            return Mathf.Exp(-((r - .62f) / .17f) * ((r - .62f) / .17f)) * (.7f + .3f * Mathf.Sin(th * 7f) * Mathf.Sin(th * 3f + 1f));
        });

        // A radial falloff broken up by noise, for the glowing ember decal.
        static Texture2D EmberTex => _embers ? _embers : _embers = Mask(128, (u, v) =>
        {
            // r is the distance from the centre, normalised to 1 at the middle of each edge.
            float r = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) * 2f;
            // Zero beyond r = 1. Inside, a (1 − r)^1.5 falloff is multiplied by 1.6n − 0.45, so
            // noise below about 0.28 leaves holes and Mask clamps the top to 1.
            return r >= 1f ? 0 : Mathf.Pow(1f - r, 1.5f) * Mathf.Max(0f, Noise(u, v, 2.2f) * 1.6f - 0.45f);
        });

        /// <summary>
        /// Stays within 0 to 1: 0.5 plus two terms of at most 0.25 each.
        /// </summary>
        static float Noise(float u, float v, float s) => 0.5f +
            0.25f * Mathf.Sin(u * 17.3f * s + v * 5.1f) * Mathf.Sin(v * 13.7f * s - u * 3.3f) +
            0.25f * Mathf.Sin((u + v) * 29f * s);

        // A white texture whose alpha is the mask function.
        static Texture2D Mask(int size, Func<float, float, float> f)
        {
            // Built once per cached property. RingTex and EmberTex test their cache with Unity's
            // object truth check, so a destroyed texture is rebuilt on next use.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "MortarMask", wrapMode = TextureWrapMode.Repeat };
            // Rows are stored one after another, and each pixel is sampled at its centre, (x +
            // 0.5) / size.
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(f((x + .5f) / size, (y + .5f) / size)) * 255f));
            t.SetPixels32(px);
            // Uploads without mipmaps and makes the texture no longer readable, releasing its
            // CPU-side copy.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Base options that the emitters start from before setting direction, colour, size, alpha
        /// or velocity per particle.
        /// </summary>
        static readonly FxOpt TrailPuff = new FxOpt { N = 1, Spread = 0.4f, Speed = 0.25f, Size = 0.08f, Rise = 0.2f, Jitter = 0.03f };
        static readonly FxOpt TrailEmber = new FxOpt { Size = 0.05f, Life = 0.55f, Alpha = 0.9f, Drag = 1.5f, Grav = 1.5f };
        static readonly FxOpt FireTongue = new FxOpt { Additive = true, Vel = new Vector3(0f, 0.3f, 0f), Rise = 0.8f, FadeIn = 0.08f, FadeOut = 0.3f };
        static readonly FxOpt FireMote = new FxOpt { Grow = 0.06f, Life = 0.42f, Drag = 1.2f };
        static readonly FxOpt FireEmber = new FxOpt { Color = Ember, Size = 0.035f, Life = 1.1f, Drag = 0.6f, Grav = -0.3f };
        static readonly FxOpt FireSmoke = new FxOpt { N = 1, Dir = Vector3.up, Spread = 0.3f, Speed = 0.5f, Size = 0.3f, Grow = 1.1f, Life = 1.9f, Rise = 0.9f };
        static readonly FxOpt FireSwirl = new FxOpt { Size = 0.05f, Life = 1.2f, Drag = 0.4f, Grav = -0.4f };
    }
}
