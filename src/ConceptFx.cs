/*
 * Draws all of the mod's short-lived visual effects from one persistent runner object, which
 * advances them once per frame in LateUpdate. Glows, smoke and sparks are motes: plain arrays that
 * are stepped on the CPU and then handed to three non-simulating particle systems. Rings, columns,
 * beams, arcs, muzzle flashes, debris, cards, decals and lines are pooled GameObjects that Take
 * hands out and Release returns; each one carries a Tick callback and a lifetime. Projectiles are
 * stepped in the same frame, carry their own pooled mesh and streak, and report back through
 * callbacks. Textures, meshes and materials are built on first use and cached in static fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BranoVo {
public static class ConceptFx {
    /// <summary>
    /// Created lazily by Home. Every pooled object, light and particle system is parented under its
    /// GameObject, which survives scene loads.
    /// </summary>
    private static Runner _runner;
    private const float Bright = 1.5f;
    /// <summary>
    /// Sentinel floor height. A mote whose floor is this low never bounces, so it stands for "no
    /// ground under this point".
    /// </summary>
    private const float NoFloor = -1e9f;

    /// <summary>
    /// Unpacks 0xRRGGBB into a Color. For example, 0x336699 gives r=51/255=0.2, g=102/255=0.4 and
    /// b=153/255=0.6.
    /// </summary>
    public static Color Col(int hex, float a = 1f) => new Color((hex >> 16 & 255) / 255f, (hex >> 8 & 255) / 255f, (hex & 255) / 255f, a);
    static float R() => Random.value;
    static bool Reduced => ClientSettings.Reduced;
    /// <summary>
    /// Trims a requested particle count through WeaponFx.Thin, passing a random roll and the
    /// reduced-effects setting.
    /// </summary>
    static int Thin(int n) => WeaponFx.Thin(n, R(), Reduced);
    /// <summary>
    /// Smoothstep on the clamped input: 0 at k&lt;=0, 1 at k&gt;=1, and 0.5 at k=0.5.
    /// </summary>
    internal static float Smooth(float k) { k = Mathf.Clamp01(k); return k * k * (3f - 2f * k); }
    /// <summary>
    /// Cubic ease-out on the clamped input: it rises fast and then settles. EaseOut(0.5) is
    /// 1-0.5³=0.875.
    /// </summary>
    internal static float EaseOut(float k) { k = 1f - Mathf.Clamp01(k); return 1f - k * k * k; }

    /// <summary>
    /// Returns a unit direction. It takes a random point in the cube [-1,1]³ and normalises it;
    /// when dir is given, that random vector is scaled by spread and added to dir before
    /// renormalising. Spread 0 therefore returns dir exactly, and larger spread widens the cone. A
    /// null or zero-length dir yields the purely random direction.
    /// </summary>
    static Vector3 RandDir(Vector3? dir, float spread) {
        var r = new Vector3(R() * 2f - 1f, R() * 2f - 1f, R() * 2f - 1f);
        // Guards the rare near-zero random vector, which could not be normalised.
        if (r.sqrMagnitude < 1e-6f) r = Vector3.up;
        r.Normalize();
        if (!dir.HasValue || dir.Value.sqrMagnitude < 1e-9f) return r;
        return (r * spread + dir.Value.normalized).normalized;
    }

    /// <summary>
    /// Lazily creates the runner. The check uses Unity's overloaded bool, so a destroyed runner is
    /// also recreated.
    /// </summary>
    static Transform Home {
        get {
            if (!_runner) {
                var go = new GameObject("FortressConceptFx");
                Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
            return _runner.transform;
        }
    }

    /// <summary>
    /// Called once per frame by Runner. The order is: move motes, advance projectiles, age pooled
    /// items, fade lamps, then upload motes. Motes are drawn last so that any spawned by projectile
    /// or Tick callbacks this frame show up immediately.
    /// </summary>
    static void Step(float dt) {
        Glows.Step(dt); Smokes.Step(dt); Streaks.Step(dt);
        for (int i = 0; i < _flying.Count; i++) {
            bool alive;
            // A throwing projectile is logged, has its pooled pieces released and is dropped, so
            // one bad callback cannot stall the others.
            try { alive = StepProj(_flying[i], dt); } catch (System.Exception e) { ConceptRig.Warn("shot " + _flying[i].O.Shot, e); End(_flying[i]); alive = false; }
            // Swap-remove: the last projectile moves into slot i, and i-- makes sure that moved
            // entry is stepped this same frame.
            if (!alive) { _flying[i] = _flying[_flying.Count - 1]; _flying.RemoveAt(_flying.Count - 1); i--; }
        }
        foreach (var group in Pools.Values) for (int i = 0; i < group.Count; i++) {
            // Manual items (projectile meshes and streaks, lines) are owned by their callers and
            // are never aged or expired here.
            var x = group[i]; if (!x.Alive || x.Manual) continue;
            x.Age += dt;
            if (x.Age >= x.Life) Release(x);
            else if (x.Tick != null) { try { x.Tick.Invoke(x, x.Age / x.Life, dt); } catch (System.Exception e) { ConceptRig.Warn("fx " + x.Kind, e); Release(x); } }
        }
        foreach (var l in Lamps) {
            if (l == null || !l.L || l.Life <= 0f) continue;
            l.Age += dt;
            // Setting Life to 0 marks the lamp slot idle, so later frames skip it until Light
            // reuses it.
            if (l.Age >= l.Life) { l.Life = 0; l.L.enabled = false; continue; }
            // Quadratic fade: at half of its life the lamp shines at 0.25 of its start intensity.
            float k = 1f - l.Age / l.Life; l.L.intensity = l.I0 * k * k;
        }
        Glows.Draw(); Smokes.Draw(); Streaks.Draw();
    }

    /// <summary>
    /// Enemy list cached per rendered frame. Projectile steps and Alive checks all share one
    /// rebuild, and null or destroyed transforms are filtered out.
    /// </summary>
    internal static List<Transform> FoesNow() {
        if (_foesAt == Time.frameCount) return Foes;
        _foesAt = Time.frameCount; Foes.Clear();
        var e = Enemies.Instance; if (e) foreach (var t in e.ClientEnemies()) if (t) Foes.Add(t);
        return Foes;
    }

    /// <summary>
    /// Ground height is the higher of the water surface and the first level hit by a ray cast down
    /// up to 60 units from just above p, so effects rest on water as well as on terrain.
    /// </summary>
    static float GroundAt(Vector3 p) {
        float g = WaterManager.GetWaterHeight(p);
        if (Physics.Raycast(p + Vector3.up * 0.05f, Vector3.down, out var h, 60f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) g = Mathf.Max(g, h.point.y);
        return g;
    }

    /// <summary>
    /// Gives a resting height slightly above the ground, but only when the point is not already
    /// below it. A spawn point under the ground returns NoFloor, so its motes are not snapped up to
    /// the surface.
    /// </summary>
    static float FloorAt(Vector3 p) {
        float g = GroundAt(p);
        return g <= p.y ? g + 0.012f : NoFloor;
    }

    /// <summary>
    /// A single glow mote that grows from Size to Grow over its life. With no Grow set it keeps its
    /// size.
    /// </summary>
    public static void Glow(Vector3 p, FxOpt o = null) {
        // In reduced mode only about 40% of glows are emitted.
        if (Reduced && R() > 0.4f) return;
        float size = o?.Size ?? 0.2f, grav = o?.Grav ?? 0f;
        // The floor raycast is only paid for motes that fall.
        Glows.Add(p, o?.Vel ?? Vector3.zero, o?.Color ?? 0xffffff, o?.Life ?? 0.2f, size, o?.Grow ?? size, o?.Alpha ?? 1f, o?.Drag ?? 0f, grav, grav > 0 ? FloorAt(p) : NoFloor);
    }

    /// <summary>
    /// Spawns a cluster of glow motes. Each one's speed is Speed times a random factor in
    /// [0.45,1.2]; Up is added straight to the vertical velocity, and size varies by ±30%.
    /// </summary>
    public static void Burst(Vector3 p, FxOpt o = null) {
        o = o ?? new FxOpt();
        float grav = o.Grav ?? 0f, floor = grav > 0 ? FloorAt(p) : NoFloor;
        for (int i = 0, n = Thin(o.N ?? 8); i < n; i++) {
            var v = RandDir(o.Dir, o.Spread ?? 0.5f) * ((o.Speed ?? 2f) * (0.45f + R() * 0.75f));
            v.y += o.Up ?? 0f;
            float s = (o.Size ?? 0.08f) * (0.7f + R() * 0.6f);
            Glows.Add(p, v, o.Color ?? 0xffffff, (o.Life ?? 0.4f) * (0.6f + R() * 0.6f), s, o.Grow ?? s, o.Alpha ?? 1f, o.Drag ?? 2f, grav, floor);
        }
    }

    /// <summary>
    /// Each spark is a stretched streak plus a glow with the same start, velocity, life, drag and
    /// gravity. The two travel together until a bounce, where the streak rebounds slightly harder.
    /// </summary>
    public static void Sparks(Vector3 p, FxOpt o = null) {
        o = o ?? new FxOpt();
        // Sparks fall by default, so their floor is usually looked up.
        float grav = o.Grav ?? 9f, drag = o.Drag ?? 1.5f, floor = grav > 0 ? FloorAt(p) : NoFloor, size = o.Size ?? 0.035f;
        int c = o.Color ?? 0xFFC46A;
        for (int i = 0, n = Thin(o.N ?? 6); i < n; i++) {
            var v = RandDir(o.Dir, o.Spread ?? 0.6f) * ((o.Speed ?? 5f) * (0.45f + R() * 0.8f));
            float life = (o.Life ?? 0.25f) * (0.6f + R() * 0.7f);
            Streaks.Add(p, v, c, life, 0.025f, 0.025f, 1f, drag, grav, floor);
            Glows.Add(p, v, c, life, size, size, 0.9f, drag, grav, floor);
        }
    }

    /// <summary>
    /// Puffs leave from points jittered within a cube Jitter wide around p. Rise is passed as
    /// negative gravity, so smoke accelerates upward, and smoke never takes a floor.
    /// </summary>
    public static void Smoke(Vector3 p, FxOpt o = null) {
        o = o ?? new FxOpt();
        float jit = o.Jitter ?? 0.08f;
        for (int i = 0, n = Thin(o.N ?? 3); i < n; i++) {
            var v = RandDir(o.Dir ?? Vector3.up, o.Spread ?? 0.8f) * ((o.Speed ?? 0.4f) * (0.5f + R()));
            var at = p + new Vector3(R() - 0.5f, R() - 0.5f, R() - 0.5f) * jit;
            // Speed factor is 0.5–1.5, life factor 0.7–1.3, and start and end size factors are
            // each 0.8–1.2.
            Smokes.Add(at, v, o.Color ?? 0x8F8A83, (o.Life ?? 0.9f) * (0.7f + R() * 0.6f), (o.Size ?? 0.15f) * (0.8f + R() * 0.4f),
                (o.Grow ?? 0.6f) * (0.8f + R() * 0.4f), o.Alpha ?? 0.35f, o.Drag ?? 2f, -(o.Rise ?? 0.25f), NoFloor);
        }
    }

    /// <summary>
    /// Reuses one of three point lights in round-robin order, so a fourth call takes over the
    /// oldest light wherever it is. Reduced mode skips lights entirely.
    /// </summary>
    public static void Light(Vector3 p, FxOpt o = null) {
        if (Reduced) return;
        int i = _lamp++ % Lamps.Length;
        var l = Lamps[i] ?? (Lamps[i] = new Lamp());
        // A light slot's GameObject is created on first use, or again if it was destroyed.
        if (!l.L) {
            var go = new GameObject("FortressConceptLight");
            go.transform.SetParent(Home, false);
            l.L = go.AddComponent<UnityEngine.Light>();
            l.L.type = LightType.Point;
            l.L.shadows = LightShadows.None;
        }
        l.L.transform.position = p;
        l.L.color = Col(o?.Color ?? 0xFFC46A);
        l.L.range = o?.Distance ?? 4f;
        l.I0 = o?.Intensity ?? 1.5f;
        l.L.intensity = l.I0;
        l.L.enabled = true;
        l.Age = 0f;
        l.Life = o?.Life ?? 0.08f;
    }

    /// <summary>
    /// A glow that swells to 1.3× its size, plus a matching light.
    /// </summary>
    public static void Flash(Vector3 p, FxOpt o = null) {
        o = o ?? new FxOpt();
        float life = o.Life ?? 0.1f, size = o.Size ?? 0.6f;
        // Light is nullable, so the light is added unless the caller sets it to exactly 0.
        if (o.Light != 0f) Light(p, new FxOpt { Color = o.Color, Intensity = o.Intensity ?? 2f, Distance = o.Distance ?? 4f, Life = life });
        Glows.Add(p, Vector3.zero, o.Color ?? 0xFFD08A, life, size, o.Grow ?? size * 1.3f, o.Alpha ?? 0.9f, 0f, 0f, NoFloor);
    }

    /// <summary>
    /// A flat expanding ring. Without a Normal it lies horizontally and is lifted to at least 0.02
    /// above the ground; with a Normal it sits exactly at p and faces along it.
    /// </summary>
    public static FxItem Ring(Vector3 p, FxOpt o = null) {
        o = o ?? new FxOpt();
        var m = Take("ring", () => Piece("Ring", RingMesh, Glowing(RingTex)));
        var t = m.Obj.transform;
        t.position = o.Normal.HasValue ? p : new Vector3(p.x, Mathf.Max(p.y, GroundAt(p) + 0.02f), p.z);
        t.rotation = Quaternion.FromToRotation(Vector3.forward, o.Normal.HasValue && o.Normal.Value.sqrMagnitude > 1e-9f ? o.Normal.Value.normalized : Vector3.up);
        int c = o.Color ?? 0xFFD08A;
        m.Life = o.Life ?? 0.5f;
        float r0 = o.R0 ?? 0.2f, r1 = o.R1 ?? 1.5f, alpha = o.Alpha ?? 0.9f;
        // The radius eases from R0 to R1 while the alpha falls as (1-u)^1.5. With R0 0.2 and R1
        // 1.5, at u=0.5 the scale is 0.2+1.3×0.875≈1.34.
        m.Tick = (x, u, dt) => {
            x.Obj.transform.localScale = Vector3.one * Mathf.Max(0.001f, r0 + (r1 - r0) * EaseOut(u));
            Tint(x.Mat, c, alpha * Mathf.Pow(1f - u, 1.5f));
        };
        // Running Tick once at u=0 poses and tints the item before its first render, since Step
        // only ticks it from the next frame on.
        m.Tick(m, 0, 0);
        return m;
    }

    /// <summary>
    /// An upright open cylinder of light. Its height shoots up to H by u≈0.29 (u×3.5 reaches 1),
    /// its width grows from 0.55R to R by u=0.5, and its alpha fades in over the first 12% of life
    /// and out after that.
    /// </summary>
    public static FxItem Column(Vector3 p, FxOpt o = null) {
        o = o ?? new FxOpt();
        var m = Take("column", () => Piece("Column", ColumnMesh, Glowing(ColumnTex)));
        m.Obj.transform.SetPositionAndRotation(p, Quaternion.identity);
        int c = o.Color ?? 0xFFD08A;
        m.Life = o.Life ?? 1.4f;
        float r = o.R ?? 0.9f, h = o.H ?? 4f, alpha = o.Alpha ?? 0.8f;
        m.Tick = (x, u, dt) => {
            float w = r * (0.55f + 0.45f * EaseOut(u * 2f));
            x.Obj.transform.localScale = new Vector3(w, Mathf.Max(0.001f, h * EaseOut(Mathf.Min(1f, u * 3.5f))), w);
            Tint(x.Mat, c, alpha * Smooth(u / 0.12f) * Mathf.Pow(1f - u, 1.3f));
        };
        m.Tick(m, 0, 0);
        return m;
    }

    /// <summary>
    /// A straight streak from a to b. The streak mesh spans z from -1 to 0, so placing it at b,
    /// facing along a→b, and scaling z by the length stretches it back exactly to a.
    /// </summary>
    public static FxItem Beam(Vector3 a, Vector3 b, FxOpt o = null) {
        o = o ?? new FxOpt();
        var m = TakeStreak();
        var d = b - a; float len = Mathf.Max(0.001f, d.magnitude);
        float w = o.Width ?? 0.05f, al = o.Alpha ?? 1f, spread = o.Spread ?? 0f;
        m.Obj.transform.SetPositionAndRotation(b, Quaternion.LookRotation(d / len));
        m.Obj.transform.localScale = new Vector3(w, w, len);
        int c = o.Color ?? 0xFFD08A;
        m.Life = o.Life ?? 0.15f;
        m.Tick = (x, u, dt) => {
            Tint(x.Mat, c, al * Mathf.Pow(1f - u, 1.5f));
            var s = x.Obj.transform.localScale;
            // Spread widens the beam linearly over its life; spread 1 doubles the width by the
            // end.
            s.x = s.y = w * (1f + u * spread);
            x.Obj.transform.localScale = s;
        };
        m.Tick(m, 0, 0);
        return m;
    }

    /// <summary>
    /// A jagged lightning arc built from Segs streaks between a and b, all with one life, which
    /// re-randomises its shape every 0.04 seconds.
    /// </summary>
    public static FxItem[] Arc(Vector3 a, Vector3 b, FxOpt o = null) {
        o = o ?? new FxOpt();
        int segs = Mathf.Max(1, o.Segs ?? 8);
        int c = o.Color ?? 0xBFE6FF; float w = o.Width ?? 0.045f, jag = o.Jag ?? 0.18f, al = o.Alpha ?? 1f;
        float life = o.Life ?? 0.12f;
        var parts = new FxItem[segs];
        for (int i = 0; i < segs; i++) { parts[i] = TakeStreak(); parts[i].Life = life; }
        var d = b - a; float dl = d.magnitude;
        // Uses a fallback side axis when a→b is vertical and its cross product with up vanishes.
        var side = Vector3.Cross(d, Vector3.up); if (side.sqrMagnitude < 1e-6f) side = Vector3.right; side.Normalize();
        var up2 = Vector3.Cross(side, d).normalized; var pts = new Vector3[segs + 1]; float next = 0;
        void Redo(float age) {
            pts[0] = a; pts[segs] = b;
            // Jitter is zero at both ends and largest at mid-span (sin(πt)), scaled by Jag and by
            // the arc length. With Jag 0.18 and length 4, the midpoint moves up to 0.18 along each
            // axis.
            for (int i = 1; i < segs; i++) { float t = (float)i / segs; float amp = Mathf.Sin(t * Mathf.PI) * jag * dl * 0.25f;
                pts[i] = a + d * t + side * ((R() * 2 - 1) * amp) + up2 * ((R() * 2 - 1) * amp); }
            for (int i = 0; i < segs; i++) { var q = pts[i + 1] - pts[i]; float m = Mathf.Max(0.001f, q.magnitude);
                parts[i].Obj.transform.SetPositionAndRotation(pts[i + 1], Quaternion.LookRotation(q / m));
                // Each segment is 8% longer than its gap, so neighbouring pieces overlap at the
                // joints.
                parts[i].Obj.transform.localScale = new Vector3(w, w, m * 1.08f); }
            next = age + 0.04f;
        }
        for (int i = 0; i < segs; i++) {
            bool first = i == 0;
            // Only the first segment's Tick triggers Redo, so the shared points move once per
            // interval. Every segment flickers its own alpha between 70% and 100%.
            parts[i].Tick = (f, u, dt) => { if (first && f.Age >= next) Redo(f.Age); Tint(f.Mat, c, al * Mathf.Pow(1f - u, 0.8f) * (0.7f + 0.3f * R())); };
        }
        Redo(0);
        foreach (var x in parts) x.Tick(x, 0, 0);
        return parts;
    }

    /// <summary>
    /// Convenience overload that takes origin and direction from a Shot.
    /// </summary>
    public static FxItem MuzzleFlash(Shot sh, FxOpt o = null) => MuzzleFlash(sh.From, sh.Dir, o);

    public static FxItem MuzzleFlash(Vector3 from, Vector3 dir, FxOpt o = null) {
        o = o ?? new FxOpt();
        // A zero direction falls back to forward so that LookRotation stays valid.
        if (dir.sqrMagnitude < 1e-9f) dir = Vector3.forward;
        dir.Normalize();
        // The muzzle object is a flame cross plus a star card. They are tinted together through
        // Mat and Mat2.
        var m = Take("muzzle", MakeMuzzle);
        float size = o.Size ?? 0.3f, len = size * (o.Len ?? 1.6f), life = o.Life ?? 0.05f;
        int c = o.Color ?? 0xFFC46A;
        // A random roll around the barrel axis makes successive flashes look different.
        m.Obj.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir) * Quaternion.AngleAxis(R() * 360f, Vector3.forward));
        m.Life = life;
        m.Tick = (x, u, dt) => {
            float s = 0.8f + 0.4f * u;
            float a = Mathf.Pow(1f - u, 1.2f);
            // Over its life the flash widens from 0.8× to 1.2× and lengthens from 0.9× to 1.2× of
            // Len×Size.
            x.Obj.transform.localScale = new Vector3(size * s, size * s, len * (0.9f + 0.3f * u));
            Tint(x.Mat, c, a);
            Tint(x.Mat2, c, a);
        };
        m.Tick(m, 0, 0);
        Glows.Add(from + dir * (size * 0.4f), Vector3.zero, c, life * 1.4f, size * 1.5f, size * 1.9f, 0.8f, 0f, 0f, NoFloor);
        // As in Flash, the light is on unless Light is exactly 0, and a non-zero Light value
        // doubles as its intensity.
        if (o.Light != 0f) Light(from, new FxOpt { Color = c, Intensity = o.Light ?? 1.4f, Distance = o.Distance ?? 3f, Life = life * 1.3f });
        if ((o.Smoke ?? 0) > 0)
            Smoke(from + dir * 0.1f, new FxOpt { N = o.Smoke, Dir = dir, Spread = 0.5f, Speed = 0.6f, Size = 0.08f + size * 0.2f, Grow = 0.25f + size, Life = 0.7f, Alpha = 0.28f });
        return m;
    }

    /// <summary>
    /// Tumbling cubes that fall under gravity, bounce on the ground and shrink away over the last
    /// 30% of their life. All pieces of one call share a single material.
    /// </summary>
    public static FxItem[] Debris(Vector3 p, FxOpt o = null) {
        o = o ?? new FxOpt();
        int n = Thin(o.N ?? 3);
        var items = new FxItem[n];
        var mat = Models.MakeShared(Col(o.Color ?? 0x6B6258), default(Color));
        var size = o.Size3 ?? Vector3.one * (o.Size ?? 0.05f);
        // The floor lookup is skipped when thinning leaves no pieces. Subtracting 0.012 takes back
        // FloorAt's lift, and DebrisTick then adds half the cube height so the cube rests on the
        // surface.
        float floor = n > 0 ? FloorAt(p) - 0.012f : 0f;
        for (int i = 0; i < n; i++) {
            var x = Take("debris", () => Piece("Debris", WeaponFx.Cube, null, true));
            // Pooled debris may carry another call's material, so it is swapped only when it
            // differs.
            if (x.Rend.sharedMaterial != mat) x.Rend.sharedMaterial = mat;
            x.S = size * (0.75f + R() * 0.5f);
            x.Obj.transform.SetPositionAndRotation(p, Quaternion.AngleAxis(R() * 360f, RandDir(null, 0f)));
            x.Obj.transform.localScale = x.S;
            x.V = (o.Vel ?? Vector3.zero) + RandDir(o.Dir ?? Vector3.up, o.Spread ?? 0.7f) * ((o.Speed ?? 2f) * (0.5f + R() * 0.7f));
            x.W = RandDir(null, 0f) * ((o.Spin ?? 12f) * (0.5f + R()));
            x.Life = (o.Life ?? 0.9f) * (0.8f + R() * 0.4f);
            x.Floor = floor;
            x.Tick = DebrisTick;
            items[i] = x;
        }
        return items;
    }

    /// <summary>
    /// Starts a tracked projectile. The end point comes from To if given, otherwise from the
    /// target's position, otherwise from the origin plus Dir×Range (20 by default).
    /// </summary>
    public static Projectile Fly(FlyOpt o) {
        var pr = new Projectile { O = o, From = o.From, Pos = o.From, Target = o.Target };
        pr.To = o.To ?? (o.Target ? o.Target.position : o.From + (o.Dir ?? Vector3.forward).normalized * (o.Range ?? 20f));
        // With both a target and an explicit point, the offset keeps the aim point relative to the
        // moving target.
        if (o.Target && o.To.HasValue) pr.Off = o.To.Value - o.Target.position;
        // A piercing shot with a Dir flies along that direction and not toward To.
        var d = o.Pierce && o.Dir.HasValue ? o.Dir.Value : pr.To - o.From;
        pr.Dir = d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.forward;
        if (!string.IsNullOrEmpty(o.Shot)) {
            string name = o.Shot;
            pr.Mesh = Take("shot:" + name, () => ShotPiece(name));
            // The mesh and streak are Manual, so only StepProj and End control their lifetime.
            pr.Mesh.Manual = true;
            pr.Mesh.Obj.transform.localScale = Vector3.one * (o.Scale ?? 1f);
        }
        if (o.Streak != null) {
            pr.Streak = TakeStreak();
            pr.Streak.Manual = true;
            Tint(pr.Streak.Mat, o.Streak.Color ?? 0xFFC46A, o.Streak.Alpha ?? 1f);
        }
        _flying.Add(pr);
        // Posed once right away so the mesh does not show at a stale pooled position for a frame.
        PoseProj(pr);
        return pr;
    }

    /// <summary>
    /// A target counts only while it is still in this frame's enemy list.
    /// </summary>
    static bool Alive(Transform t) => t && FoesNow().Contains(t);

    static void PoseProj(Projectile pr) {
        if (pr.Mesh != null) pr.Mesh.Obj.transform.SetPositionAndRotation(pr.Pos, Quaternion.LookRotation(pr.Dir));
        if (pr.Streak != null) {
            var s = pr.O.Streak;
            // The streak trails behind the projectile at its Len, but is never longer than the
            // distance already flown, so it does not reach back past the muzzle.
            float len = Mathf.Max(0.001f, Mathf.Min(s.Len ?? 1f, Vector3.Distance(pr.Pos, pr.From)));
            float w = s.Width ?? 0.05f;
            pr.Streak.Obj.transform.SetPositionAndRotation(pr.Pos, Quaternion.LookRotation(pr.Dir));
            pr.Streak.Obj.transform.localScale = new Vector3(w, w, len);
        }
    }

    /// <summary>
    /// Returns the pooled pieces and clears the references, so a second End is harmless.
    /// </summary>
    static void End(Projectile pr) {
        if (pr.Mesh != null) Release(pr.Mesh);
        if (pr.Streak != null) Release(pr.Streak);
        pr.Mesh = pr.Streak = null;
    }

    /// <summary>
    /// Advances one projectile and returns false once it has finished. A timed flight lerps from
    /// From to To over Time seconds; a piercing one flies straight; otherwise it chases To at Speed
    /// (60 by default) until it lands.
    /// </summary>
    static bool StepProj(Projectile pr, float dt) {
        var o = pr.O;
        var was = pr.Pos;
        pr.Age += dt;
        bool timed = o.Time > 0f;
        bool arrived = false;
        if (timed) {
            float k = Mathf.Min(1f, pr.Age / o.Time.Value);
            // Timed shots re-aim at a moving target only when Home is set.
            if (o.Home && Alive(pr.Target)) pr.To = pr.Target.position + pr.Off;
            // Arc adds a parabolic lift of 4·Arc·k(1-k), which is 0 at both ends and exactly Arc
            // at k=0.5.
            pr.Pos = Vector3.Lerp(pr.From, pr.To, k) + Vector3.up * ((o.Arc ?? 0f) * 4f * k * (1f - k));
            var mv = pr.Pos - was;
            // The heading follows the actual motion, so a mesh on an arcing path pitches over.
            if (mv.sqrMagnitude > 1e-12f) pr.Dir = mv.normalized;
        } else if (o.Pierce) {
            float step = (o.Speed ?? 60f) * dt, rad = o.Radius ?? 0.7f;
            pr.Pos += pr.Dir * step;
            pr.Dist += step;
            // Uses the swept segment from the previous to the new position, so fast shots do not
            // skip through foes. Each foe is reported to OnPass at most once per shot.
            if (o.OnPass != null) foreach (var t in FoesNow()) {
                if (!t || pr.Hits.Contains(t)) continue;
                var q = ClosestOnSeg(was, pr.Pos, t.position);
                if ((q - t.position).sqrMagnitude <= rad * rad) { pr.Hits.Add(t); o.OnPass(pr, t, q); }
            }
        } else {
            if (Alive(pr.Target)) pr.To = pr.Target.position + pr.Off;
            var to = pr.To - pr.Pos;
            float dist = to.magnitude, step = (o.Speed ?? 60f) * dt;
            // Snaps to the target when this frame's step would overshoot it. For example, with
            // Speed 60 and dt 0.02 the step is 1.2.
            if (dist <= step) { pr.Pos = pr.To; arrived = true; }
            else { pr.Dir = to / dist; pr.Pos += pr.Dir * step; }
        }
        // The per-frame callback runs after moving and before the end checks, so it still sees the
        // shot on its final frame.
        o.Step?.Invoke(pr, dt);
        // A piercing shot ends when it has flown Range, and it reports OnEnd, not OnHit.
        if (o.Pierce && !timed && pr.Dist >= (o.Range ?? 20f)) {
            End(pr);
            o.OnEnd?.Invoke(pr, pr.Pos);
            return false;
        }
        if (timed ? pr.Age >= o.Time.Value : arrived) {
            End(pr);
            // OnHit receives the target only if it is still alive at impact, otherwise null.
            o.OnHit?.Invoke(pr, Alive(pr.Target) ? pr.Target : null, pr.Pos);
            return false;
        }
        PoseProj(pr);
        return true;
    }

    static Vector3 ClosestOnSeg(Vector3 a, Vector3 b, Vector3 p) {
        var ab = b - a;
        // Projects p onto segment a-b and clamps to its ends. The Max guard keeps a zero-length
        // segment from dividing by zero and makes it return a.
        float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-9f, ab.sqrMagnitude));
        return a + ab * t;
    }

    /// <summary>
    /// Plays a sound at a point by passing the same position as both ends to Fx.ShotSound.
    /// </summary>
    public static void Sound(FxKind kind, Vector3 at) => Fx.ShotSound(kind, at, at);

    // The look's own shapes and gradients, drawn once on the CPU.
    static Texture2D Mask(string name, int w, int h, System.Func<float, float, float> f, bool glow = true, float rgb = 1f) {
        // Builds each named mask once and caches it. The callback gets pixel-centre UVs in (0,1)
        // and returns coverage. Glow masks store coverage in both colour and alpha; the others use
        // a flat grey level rgb, with coverage only in alpha.
        if (Texes.TryGetValue(name, out var t) && t) return t;
        t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "FortressConcept" + name };
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                float c = Mathf.Clamp01(f((x + 0.5f) / w, (y + 0.5f) / h));
                var v = (byte)(255 * (glow ? c : rgb));
                px[y * w + x] = new Color32(v, v, v, (byte)(255 * c));
            }
        t.SetPixels32(px);
        // Uploads without mipmaps and drops the CPU-side copy, which makes the texture
        // non-readable afterwards.
        t.Apply(false, true);
        return Texes[name] = t;
    }

    /// <summary>
    /// Integer hash to a value in [0,1] for each (x,y) cell. It gives the smoke and scorch textures
    /// fixed blotchy noise.
    /// </summary>
    static float Hash(int x, int y) { unchecked { int h = x * 374761393 + y * 668265263; h = (h ^ (h >> 13)) * 1274126177; return ((h ^ (h >> 16)) & 65535) / 65535f; } }

    /// <summary>
    /// Gaussian across u with a thinner bright hairline in the middle, brightening toward v=1. On
    /// the streak mesh v=1 is the z=0 end, so the head at the object's position is the brightest
    /// part.
    /// </summary>
    public static Texture2D Streak => Mask("Streak", 32, 128, (u, v) => {
        float core = Mathf.Exp(-Mathf.Pow((u - 0.5f) / 0.17f, 2f));
        float hair = Mathf.Exp(-Mathf.Pow((u - 0.5f) / 0.06f, 2f));
        return core * Mathf.Pow(v, 1.4f) * (0.5f + 0.5f * hair);
    });

    public static Texture2D Tongue => Mask("Tongue", 64, 128, (u, v) => {
        // The half-width shrinks to zero at v=1, so the tongue tapers to a point along the flash
        // direction.
        var half = 0.5f * (1f - v) * (0.5f + 0.5f * Mathf.Sin(Mathf.Min(1f, v * 3.2f) * Mathf.PI / 2f));
        var d = Mathf.Abs(u - 0.5f);
        return d < half ? Mathf.Pow(1f - d / half, 1.4f) * (1f - v * 0.5f) * Smooth(v / 0.06f + 0.3f) : 0f;
    });

    /// <summary>
    /// A round radial falloff plus six narrow spikes: |cos 3θ| peaks six times around the circle.
    /// </summary>
    public static Texture2D Star => Mask("Star", 128, 128, (u, v) => {
        var dx = u - 0.5f; var dy = v - 0.5f;
        var d = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
        float ang = Mathf.Atan2(dy, dx);
        return Mathf.Pow(Mathf.Max(0f, 1f - d), 2.4f) + Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 3f)), 14f) * Mathf.Pow(Mathf.Max(0f, 1f - d), 1.2f) * 0.8f;
    });

    public static Texture2D RingTex => Mask("Ring", 128, 128, (u, v) => {
        float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;   // 1 at the rim
        float edge = Mathf.Exp(-Mathf.Pow((r - 0.86f) / 0.06f, 2f));                    // a crisp annular rim
        float middle = r < 0.86f ? 0.18f * Mathf.Pow(r / 0.86f, 3f) : 0f;              // a faint inner wash
        return edge + middle;
    });
    /// <summary>
    /// Brightest at the column's base and fading upward, with a soft rise over the bottom 3%.
    /// </summary>
    public static Texture2D ColumnTex => Mask("Column", 16, 128, (u, v) => Mathf.Pow(1f - v, 1.8f) * Smooth(v / 0.03f));
    /// <summary>
    /// A round blob with coverage (1-r²)² that reaches zero at the circle's edge.
    /// </summary>
    public static Texture2D Soft => Mask("Soft", 64, 64, (u, v) => { var dx = u * 2 - 1; var dy = v * 2 - 1; var r = 1 - (dx * dx + dy * dy); return r <= 0 ? 0 : r * r * (0.7f + 0.3f * r); });
    /// <summary>
    /// The width and centre line wobble sinusoidally with height, which gives the flame its
    /// flickering outline.
    /// </summary>
    public static Texture2D Flame => Mask("Flame", 64, 128, (u, v) => {
        float half = 0.42f * Mathf.Pow(1f - v, 0.7f) * (0.75f + 0.25f * Mathf.Sin(v * 9));
        float d = Mathf.Abs(u - 0.5f - 0.06f * Mathf.Sin(v * 7) * v);
        return d < half ? Mathf.Pow(1f - d / half, 1.2f) * Smooth(v / 0.08f) * (1f - 0.4f * v) : 0f;
    });
    public static Texture2D SmokeTex => Mask("Smoke", 64, 64, (u, v) => {
        var dx = u * 2 - 1; var dy = v * 2 - 1; var r = 1 - (dx * dx + dy * dy);
        // Noise is sampled in 8×8 cells, which makes each puff lumpy.
        float lump = 0.75f + 0.25f * Hash((int)(u * 8), (int)(v * 8));
        return r <= 0 ? 0 : r * (0.6f + 0.4f * r) * lump;
    }, false);
    /// <summary>
    /// The rim radius varies with angle, so the edge is ragged. rgb 0 makes the mark dark, and its
    /// darkness is carried by alpha alone.
    /// </summary>
    public static Texture2D Scorch => Mask("Scorch", 64, 64, (u, v) => {
        var dx = u * 2 - 1; var dy = v * 2 - 1; var r = Mathf.Sqrt(dx * dx + dy * dy);
        float edge = 0.75f + 0.2f * Hash((int)(Mathf.Atan2(dy, dx) * 5f + 20f), 3);
        return r < edge ? Mathf.Pow(1f - r / edge, 0.6f) * (0.8f + 0.2f * Hash((int)(u * 16), (int)(v * 16))) : 0f;
    }, false, 0f);

    /// <summary>
    /// Hands out a pooled item of a kind: the first dead one whose GameObject still exists.
    /// Otherwise it purges destroyed entries and builds a new one with make. Every field a caller
    /// might rely on is reset, so Life defaults to 1 and Tick to null.
    /// </summary>
    static FxItem Take(string kind, System.Func<FxItem> make) {
        if (!Pools.TryGetValue(kind, out var list)) Pools[kind] = list = new List<FxItem>();
        FxItem it = null;
        foreach (var x in list) if (!x.Alive && x.Obj) { it = x; break; }
        if (it == null) {
            list.RemoveAll(x => !x.Obj);
            it = make();
            it.Kind = kind;
            if (!it.Rend) it.Rend = it.Obj.GetComponent<Renderer>();
            list.Add(it);
        }
        it.Alive = true; it.Age = 0f; it.Life = 1f; it.Manual = false; it.Tick = null;
        it.Obj.SetActive(true);
        return it;
    }

    /// <summary>
    /// Builds a mesh child under Home. Only lit pieces, such as debris, cast shadows.
    /// </summary>
    static FxItem Piece(string name, Mesh mesh, Material mat, bool lit = false) {
        var t = WeaponFx.Piece(mesh, mat, Home); t.name = "FortressConcept" + name;
        var r = t.GetComponent<MeshRenderer>();
        if (lit) r.shadowCastingMode = ShadowCastingMode.On;
        return new FxItem { Obj = t.gameObject, Mat = mat, Rend = r };
    }

    /// <summary>
    /// All streaks share one pool, whichever caller uses them.
    /// </summary>
    static FxItem TakeStreak() => Take("streak", () => Piece("Streak", CrossMesh(-1, 0), Glowing(Streak)));

    static FxItem MakeMuzzle() {
        var go = new GameObject("FortressConceptMuzzle");
        go.transform.SetParent(Home, false);
        var tongue = Glowing(Tongue);
        var star = Glowing(Star);
        // The tongue's cross mesh spans z 0 to 1, so the flame extends forward of the muzzle
        // point.
        WeaponFx.Piece(CrossMesh(0, 1), tongue, go.transform);
        WeaponFx.Piece(QuadMesh, star, go.transform).localPosition = new Vector3(0, 0, 0.02f);
        return new FxItem { Obj = go, Mat = tongue, Mat2 = star };
    }

    static FxItem ShotPiece(string name) {
        // A shot model is attached under Home at a fixed base scale of 0.08; Fly then scales the
        // whole object by Scale.
        var go = Models.Attach(name, Home, Vector3.one * 0.08f, default(Vector3), false, true);
        go.name = "FortressConceptShot" + name;
        return new FxItem { Obj = go };
    }

    /// <summary>
    /// A camera-facing card. Additive and alpha-blended cards are pooled under separate keys
    /// because their materials blend differently, and the texture is swapped on reuse.
    /// </summary>
    public static FxItem Card(Vector3 p, FxOpt o) {
        o = o ?? new FxOpt();
        bool add = o.Additive ?? true;
        bool top = o.OnTop ?? false;
        var m = Take(add ? "card+" : "card", () => Piece("Card", QuadMesh, add ? Glowing(Soft) : Alpha(Soft)));
        var tex = o.Tex ? o.Tex : (Texture)Soft;
        if (m.Mat.mainTexture != tex) m.Mat.mainTexture = tex;

        float size = o.Size ?? 0.5f, grow = o.Grow ?? size, life = Mathf.Max(0.01f, o.Life ?? 0.3f);
        float fin = o.FadeIn ?? 0f, fout = o.FadeOut ?? life, alpha = o.Alpha ?? 1f, rise = o.Rise ?? 0f;
        // Spin is given in radians per second. A random start angle keeps stacked cards from
        // lining up.
        float spin = (o.Spin ?? 0f) * Mathf.Rad2Deg, turn = R() * 360f;
        int c = o.Color ?? 0xffffff;
        var at = p;
        m.V = o.Vel ?? Vector3.zero;
        m.Life = life;
        m.Tick = (x, u, dt) => {
            float age = u * life;
            // Rise builds up vertical velocity, so a card can drift up faster and faster.
            x.V.y += rise * dt;
            at += x.V * dt;
            float s = Mathf.Lerp(size, grow, u);
            var pos = at;
            var cam = GameInfo.CurCamera;
            if (cam) {
                var t = cam.transform;
                // OnTop moves the card toward the camera by half the distance, at most 1 unit, and
                // shrinks it by the same ratio so it looks the same size while drawing in front of
                // nearby geometry. At distance 4 it moves 1 unit and is scaled by 3/4.
                if (top) {
                    float dist = Vector3.Distance(t.position, at);
                    float h = Mathf.Min(1f, dist * 0.5f);
                    pos = Vector3.MoveTowards(at, t.position, h);
                    s *= (dist - h) / Mathf.Max(0.001f, dist);
                }
                x.Obj.transform.rotation = t.rotation * Quaternion.AngleAxis(turn + spin * age, Vector3.forward);
            }
            x.Obj.transform.position = pos;
            x.Obj.transform.localScale = Vector3.one * Mathf.Max(0.001f, s);
            // Alpha ramps in over FadeIn seconds and out over the last FadeOut seconds. Because
            // FadeOut defaults to the whole life, a card fades linearly from the start.
            float fi = fin > 0 ? Mathf.Clamp01(age / fin) : 1f;
            float fo = fout > 0 ? Mathf.Clamp01((life - age) / fout) : 1f;
            Tint(x.Mat, c, alpha * fi * fo);
        };
        m.Tick(m, 0, 0);
        return m;
    }

    /// <summary>
    /// A flat mark lifted 0.02 along the surface normal, with a random twist about that normal.
    /// Unlike cards it defaults to alpha blending and a 4-second life.
    /// </summary>
    public static FxItem Decal(Vector3 p, FxOpt o) {
        o = o ?? new FxOpt();
        bool add = o.Additive ?? false;
        var m = Take(add ? "decal+" : "decal", () => Piece("Decal", QuadMesh, add ? Glowing(Soft) : Alpha(Soft)));
        var tex = o.Tex ? o.Tex : (Texture)Soft;
        if (m.Mat.mainTexture != tex) m.Mat.mainTexture = tex;

        float size = o.Size ?? 1f, grow = o.Grow ?? size, life = Mathf.Max(0.01f, o.Life ?? 4f);
        float fin = o.FadeIn ?? 0.1f, fout = o.FadeOut ?? 1f, alpha = o.Alpha ?? 0.6f;
        int c = o.Color ?? 0;
        var n = (o.Normal ?? Vector3.up); n = n.sqrMagnitude > 1e-9f ? n.normalized : Vector3.up;
        m.Obj.transform.SetPositionAndRotation(p + n * 0.02f,
            Quaternion.AngleAxis(R() * 360f, n) * Quaternion.FromToRotation(Vector3.forward, n));
        m.Life = life;
        m.Tick = (x, u, dt) => {
            float age = u * life;
            float fi = fin > 0 ? Mathf.Clamp01(age / fin) : 1f;
            float fo = fout > 0 ? Mathf.Clamp01((life - age) / fout) : 1f;
            x.Obj.transform.localScale = Vector3.one * Mathf.Max(0.001f, Mathf.Lerp(size, grow, u));
            Tint(x.Mat, c, alpha * fi * fo);
        };
        m.Tick(m, 0, 0);
        return m;
    }

    /// <summary>
    /// A pooled LineRenderer whose colour and opacity come only from the material tint; the vertex
    /// colours are kept white.
    /// </summary>
    public static FxItem Line(FxOpt o) {
        o = o ?? new FxOpt();
        bool add = o.Additive ?? true;
        var m = Take(add ? "line+" : "line", () => {
            var mat = add ? Glowing(null) : Alpha(null);
            var l = WeaponFx.Line("ConceptLine", mat, 0.03f);
            l.transform.SetParent(Home, false); l.textureMode = LineTextureMode.Stretch;
            return new FxItem { Obj = l.gameObject, Mat = mat, Line = l, Rend = l };
        });
        var tex = o.Tex ? o.Tex : Texture2D.whiteTexture;
        if (m.Mat.mainTexture != tex) m.Mat.mainTexture = tex;
        m.Line.widthMultiplier = o.Width ?? 0.03f;
        m.Line.startColor = m.Line.endColor = Color.white;
        Tint(m.Mat, o.Color ?? 0xffffff, o.Alpha ?? 1f);
        m.Manual = true; // the caller poses it every frame and calls Release; Step must not age it out
        return m;
    }

    /// <summary>
    /// Returns an item to its pool without destroying it, so Take can hand it out again. The Tick
    /// is cleared so a stale closure never runs.
    /// </summary>
    public static void Release(FxItem it) {
        if (it == null) return;
        it.Alive = false;
        it.Tick = null;
        if (it.Obj) it.Obj.SetActive(false);
    }

    // === PROP CONSTRUCTION ===
    // The caller owns the life.
    public static GameObject Card(Material m, Transform parent = null) {
        // Unlike the pooled Card, this builds a fresh quad that is not tracked or expired here; it
        // is tagged with ConceptProp.
        var t = WeaponFx.Piece(QuadMesh, m, parent); t.name = "FortressConceptCard";
        t.gameObject.AddComponent<ConceptProp>();
        return t.gameObject;
    }

    public static GameObject Decal(Vector3 at, float size, Material m, Transform parent = null) {
        var t = WeaponFx.Piece(QuadMesh, m, parent); t.name = "FortressConceptDecal";
        t.gameObject.AddComponent<ConceptProp>();
        // Lays the quad flat 0.02 above the given point and scales it to the given size.
        t.SetPositionAndRotation(at + Vector3.up * 0.02f, Quaternion.Euler(90, 0, 0));
        t.localScale = Vector3.one * size;
        return t.gameObject;
    }

    /// <summary>
    /// A free-standing line for callers that manage it themselves. It is reparented only when a
    /// parent is given.
    /// </summary>
    public static LineRenderer Line(Material m, float width, Transform parent = null) {
        var l = WeaponFx.Line("ConceptLine", m, width);
        if (parent) l.transform.SetParent(parent, false);
        l.textureMode = LineTextureMode.Stretch;
        l.gameObject.AddComponent<ConceptProp>();
        return l;
    }

    public static Material Additive(Texture tex = null) => Blended(tex, true);
    public static Material Alpha(Texture tex = null) => Blended(tex, false);

    /// <summary>
    /// Registers the material in Adding, so every later Tint on it multiplies the colour by Bright.
    /// </summary>
    static Material Glowing(Texture tex) {
        var m = Blended(tex, true);
        Adding.Add(m);
        Tint(m, 0xffffff);
        return m;
    }

    /// <summary>
    /// Clamps alpha but not colour, so additive materials can exceed 1. White at alpha 1 on a
    /// glowing material becomes (1.5,1.5,1.5,1).
    /// </summary>
    public static void Tint(Material m, int color, float alpha = 1f) {
        if (!m) return;
        var c = Col(color, Mathf.Clamp01(alpha));
        if (Adding.Contains(m)) { c.r *= Bright; c.g *= Bright; c.b *= Bright; }
        m.color = c;
    }

    // One builder for the game's two ways of blending a sprite, so the whole look can be pointed at a different
    // renderer in exactly one place.
    static Material Blended(Texture tex, bool add) {
        // The shader lookup runs once. If the URP unlit particle shader is missing or unsupported,
        // later calls fall back to Sprites/Default.
        if (!_looked) {
            _looked = true;
            _unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (_unlit && !_unlit.isSupported) _unlit = null;
        }
        Material m;
        if (_unlit) {
            m = new Material(_unlit);
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", add ? 2f : 0f);
            m.SetFloat("_SrcBlend", 5f); // SrcAlpha
            m.SetFloat("_DstBlend", add ? 1f : 10f); // One : OneMinusSrcAlpha
            // No depth writes and no culling, so transparent quads overlap freely and show from
            // both sides.
            m.SetFloat("_ZWrite", 0f); m.SetFloat("_Cull", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.mainTexture = tex ? tex : Texture2D.whiteTexture;
        } else {
            m = new Material(Shader.Find("Sprites/Default")) { mainTexture = tex };
        }
        m.name = add ? "FortressConceptAdd" : "FortressConceptSeeThrough";
        // Additive effects sort after alpha-blended ones, so glows draw over smoke and decals.
        m.renderQueue = add ? 3100 : 3050;
        Tint(m, 0xffffff);
        return m;
    }

    /// <summary>
    /// Square unit cards, built once. RingMesh is the same quad, only wider.
    /// </summary>
    static Mesh QuadMesh => _quad ? _quad : (_quad = Card2(1f, "Quad"));
    static Mesh RingMesh => _ring ? _ring : (_ring = Card2(2.33f, "Ring"));

    /// <summary>
    /// A w×w quad centred on the origin in the XY plane, facing along z, with UVs covering the full
    /// texture.
    /// </summary>
    static Mesh Card2(float w, string name) {
        float h = w * 0.5f;
        var m = new Mesh { name = "FortressConcept" + name };
        m.SetVertices(new List<Vector3> { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(h, h, 0), new Vector3(-h, h, 0) });
        m.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
        m.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// Two perpendicular quads sharing the z axis from z0 to z1, so a streak still shows width when
    /// seen edge-on. Cached per (z0,z1) pair.
    /// </summary>
    static Mesh CrossMesh(float z0, float z1) {
        if (Crosses.TryGetValue((z0, z1), out var cached) && cached) return cached;
        var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
        for (int k = 0; k < 2; k++) {
            int b = verts.Count;
            var half = k == 0 ? new Vector3(0.5f, 0, 0) : new Vector3(0, 0.5f, 0);
            verts.Add(-half + Vector3.forward * z0);
            verts.Add(half + Vector3.forward * z0);
            verts.Add(half + Vector3.forward * z1);
            verts.Add(-half + Vector3.forward * z1);
            // Along each quad, v runs from 0 at z0 to 1 at z1.
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
            tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
        }
        var m = new Mesh { name = "FortressConceptCross" };
        m.SetVertices(verts);
        m.SetUVs(0, uvs);
        m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return Crosses[(z0, z1)] = m;
    }

    /// <summary>
    /// An open 28-sided cylinder of radius 1 from y=0 to y=1, built once. Column scales it to its
    /// width and height.
    /// </summary>
    static Mesh ColumnMesh {
        get {
            if (_column) return _column;
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            const int sides = 28;
            // Loops to sides inclusive, so the seam has duplicated vertices with u=0 and u=1 and
            // the texture wraps without a visible jump.
            for (int i = 0; i <= sides; i++) {
                float a = i * Mathf.PI * 2f / sides;
                var rim = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                verts.Add(rim);
                verts.Add(rim + Vector3.up);
                uvs.Add(new Vector2(i / (float)sides, 0));
                uvs.Add(new Vector2(i / (float)sides, 1));
                if (i < sides) { int b = i * 2; tris.AddRange(new[] { b, b + 1, b + 3, b, b + 3, b + 2 }); }
            }
            _column = new Mesh { name = "FortressConceptColumn" };
            _column.SetVertices(verts);
            _column.SetUVs(0, uvs);
            _column.SetTriangles(tris, 0);
            _column.RecalculateNormals();
            _column.RecalculateBounds();
            return _column;
        }
    }

    /// <summary>
    /// Counts up forever; Light takes it modulo the lamp count to pick a slot.
    /// </summary>
    static int _lamp;
    static Shader _unlit;
    static bool _looked;
    static Mesh _quad, _ring, _column;

    /// <summary>
    /// _foesAt records the frame the list was filled, and -1 makes sure the first call fills it.
    /// </summary>
    static readonly List<Transform> Foes = new List<Transform>(); static int _foesAt = -1;
    /// <summary>
    /// Fixed mote capacities. When a pool is full, the newest mote overwrites the oldest slot in
    /// ring order.
    /// </summary>
    static readonly Motes Glows = new Motes(2400, false, false, () => Glowing(Soft));
    static readonly Motes Smokes = new Motes(700, true, false, () => Alpha(SmokeTex));
    static readonly Motes Streaks = new Motes(500, false, true, () => Glowing(Soft));
    static readonly Lamp[] Lamps = new Lamp[3];

    /// <summary>
    /// Shared tick for debris. It applies gravity, then on touching the floor bounces with 35% of
    /// the vertical speed, keeps 55% of the horizontal speed and 60% of the spin.
    /// </summary>
    static readonly System.Action<FxItem, float, float> DebrisTick = (x, u, dt) => {
        var t = x.Obj.transform;
        x.V.y -= 9.8f * dt;
        var p = t.position + x.V * dt;
        float floor = x.Floor + x.S.y * 0.5f;
        if (p.y < floor) { p.y = floor; x.V.y *= -0.35f; x.V.x *= 0.55f; x.V.z *= 0.55f; x.W *= 0.6f; }
        t.position = p;
        float w = x.W.magnitude;
        if (w > 0.0001f) t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, x.W / w) * t.rotation;
        // Full size until u=0.7, then smoothly shrinks to near zero by the end.
        t.localScale = x.S * Mathf.Max(0.001f, 1f - Smooth((u - 0.7f) / 0.3f));
    };

    static readonly List<Projectile> _flying = new List<Projectile>();
    static readonly Dictionary<string, Texture2D> Texes = new Dictionary<string, Texture2D>();
    static readonly Dictionary<string, List<FxItem>> Pools = new Dictionary<string, List<FxItem>>();
    static readonly HashSet<Material> Adding = new HashSet<Material>();
    static readonly Dictionary<(float, float), Mesh> Crosses = new Dictionary<(float, float), Mesh>();

    /// <summary>
    /// Clamps the frame step to 0.05 seconds, so a hitch does not fling motes and projectiles far
    /// in one jump. Any exception is logged, and stepping resumes on the next frame.
    /// </summary>
    sealed class Runner : MonoBehaviour { void LateUpdate() { try { Step(Mathf.Min(Time.deltaTime, 0.05f)); } catch (System.Exception e) { ConceptRig.Warn("fx frame", e); } } }

    // A mote is a position, a velocity, an age and a life. The pools step them and hand the renderer one
    // Particle per mote per frame.
    sealed class Motes {
        /// <summary>
        /// Struct-of-arrays storage indexed by slot. A life of 0 or less marks a free slot.
        /// </summary>
        readonly int _max; readonly bool _smoke, _stretch;
        readonly Vector3[] _p, _v; readonly Color32[] _c; readonly float[] _age, _life, _s0, _s1, _a0, _drag, _grav, _floor;
        readonly ParticleSystem.Particle[] _out; readonly System.Func<Material> _mat;
        ParticleSystem _ps; int _next, _drawn;

        public Motes(int max, bool smoke, bool stretch, System.Func<Material> mat) {
            _max = max; _smoke = smoke; _stretch = stretch; _mat = mat;
            _p = new Vector3[max]; _v = new Vector3[max]; _c = new Color32[max];
            _age = new float[max]; _life = new float[max];
            _s0 = new float[max]; _s1 = new float[max]; _a0 = new float[max];
            _drag = new float[max]; _grav = new float[max]; _floor = new float[max];
            _out = new ParticleSystem.Particle[max];
        }

        public void Add(Vector3 p, Vector3 v, int color, float life, float size, float grow, float alpha, float drag, float grav, float floor) {
            // _next wraps around, so a full pool overwrites the oldest mote and never grows.
            int i = _next; _next = (_next + 1) % _max;
            // Life is floored at 0.01 so the later Age/Life division stays finite.
            _p[i] = p; _v[i] = v; _c[i] = Col(color); _age[i] = 0; _life[i] = Mathf.Max(0.01f, life);
            _s0[i] = size; _s1[i] = grow; _a0[i] = alpha;
            _drag[i] = drag; _grav[i] = grav; _floor[i] = floor;
        }

        public void Step(float dt) {
            for (int i = 0; i < _max; i++) {
                if (_life[i] <= 0) continue;
                if ((_age[i] += dt) >= _life[i]) { _life[i] = 0; continue; }
                // Exponential drag scaled by dt: drag 2 over one 0.02-second frame keeps
                // e^-0.04≈96% of the velocity.
                float d = _drag[i] > 0 ? Mathf.Exp(-_drag[i] * dt) : 1f;
                var v = _v[i]; v.x *= d; v.z *= d; v.y = v.y * d - _grav[i] * dt;
                var p = _p[i] + v * dt;
                // A mote bounces only while moving down through its floor, which prevents repeated
                // snapping while it rises.
                if (p.y < _floor[i] && v.y < 0) { p.y = _floor[i]; v.y *= _stretch ? -0.35f : -0.3f; v.x *= 0.6f; v.z *= 0.6f; }
                _p[i] = p; _v[i] = v;
            }
        }

        public void Draw() {
            int n = 0;
            for (int i = 0; i < _max; i++) {
                if (_life[i] <= 0) continue;
                float k = _age[i] / _life[i];
                float a;
                var c = _c[i];
                // Sparks fade on a fixed curve; smoke fades in over the first sixth of its life
                // before fading out; glows fade by their start alpha.
                if (_stretch) a = Mathf.Pow(1f - k, 1.2f);
                else if (_smoke) a = _a0[i] * Mathf.Min(1f, k * 6f) * Mathf.Pow(1f - k, 1.4f);
                else a = _a0[i] * Mathf.Pow(1f - k, ConceptFx.Bright);
                c.a = (byte)(Mathf.Clamp01(a) * 255);
                _out[n++] = new ParticleSystem.Particle {
                    position = _p[i],
                    velocity = _stretch ? _v[i] : Vector3.zero,
                    startColor = c,
                    startSize = _stretch ? _s0[i] : Mathf.Max(0.001f, _s0[i] + (_s1[i] - _s0[i]) * (_smoke ? Mathf.Sqrt(k) : k)),
                    rotation = _smoke ? i * 137.5f % 360f : 0f,
                    startLifetime = 1000f, remainingLifetime = 1000f, randomSeed = (uint)i,
                };
            }
            if (n == 0 && _drawn == 0) return; // nothing has ever lived here; do not load its shader for nothing
            // Remembering the last count means one more upload with zero particles once the last
            // mote dies, which clears the leftovers from the screen.
            _drawn = n;
            var ps = Ps();
            if (ps) ps.SetParticles(_out, n);
        }

        /// <summary>
        /// Builds the display-only particle system. It never emits or simulates on its own
        /// (emission and shape are off and simulation speed is almost zero); it only shows the
        /// particles set each frame in world space.
        /// </summary>
        ParticleSystem Ps() {
            if (_ps) return _ps;
            var go = new GameObject(_smoke ? "FortressConceptSmoke" : _stretch ? "FortressConceptSparks" : "FortressConceptGlow");
            go.transform.SetParent(Home, false);
            _ps = go.AddComponent<ParticleSystem>();
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = _max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.simulationSpeed = 0.0001f;
            main.startLifetime = 1000f; main.startSpeed = 0f; main.gravityModifier = 0f;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            var em = _ps.emission; em.enabled = false;
            var sh = _ps.shape; sh.enabled = false;
            var rn = go.GetComponent<ParticleSystemRenderer>();
            rn.sharedMaterial = _mat();
            rn.renderMode = _stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // Stretched sparks take their drawn length from velocity, so faster sparks show
            // longer.
            if (_stretch) { rn.velocityScale = 0.022f; rn.lengthScale = 1f; }
            rn.alignment = ParticleSystemRenderSpace.View;
            rn.shadowCastingMode = ShadowCastingMode.Off; rn.receiveShadows = false;
            _ps.Play();
            return _ps;
        }
    }

    /// <summary>
    /// One reusable light slot: its light, its age and life in seconds, and its start intensity I0
    /// for the fade.
    /// </summary>
    sealed class Lamp { public UnityEngine.Light L; public float Age, Life, I0; }
}
}
