/*
 * Plays the client side of boss fights: ground telegraphs, effects on a boss's body, a night or
 * red-sky grade of the scene's lighting, and full-screen overlays. Events queued by Send come back
 * through Play, which switches on the event key and starts a coroutine for each effect; keys it
 * does not know go to BossMoves. Telegraph keys prefixed "w." build a vertex-coloured ground mesh
 * in Decal, and Warning then animates a fill that washes across it. Night and RedSky only set
 * flags; a single Mood coroutine eases both and restores the lighting once they have faded.
 * Overlays share one canvas that is built on first use and kept afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using UnityEngine;
using UnityEngine.Rendering;

namespace BranoVo;

/// <summary>Screen + ground effects and the night grade.</summary>
public class BossFx : MonoBehaviour
{
    /// <summary>
    /// Set by Awake, so it refers to whichever BossFx woke most recently.
    /// </summary>
    public static BossFx Instance;
    private void Awake() { Instance = this; }

    /// <summary>
    /// Packs a boss effect into an FxEvent, using the boss's ObjectId, or 0 when boss is null or
    /// destroyed. For telegraphs Play reads Arg as milliseconds and Who as size in hundredths plus
    /// extra times 100000. For example, size 3.5 and extra 40 give Who 4000350.
    /// </summary>
    public static void Send(string key, Creature boss, Vector3 a, Vector3 b, int arg = 0, int who = 0)
        => Fx.Queue(new FxEvent
        {
            Kind = FxKind.BossFx, Key = key, From = a, To = b,
            PieceId = boss ? boss.ObjectId : 0, Arg = arg, Who = who
        });

    /// <summary>
    /// Resolves a network object id to a transform on this client. Returns null for id 0, when
    /// there is no client manager, or when the object is not spawned or has been destroyed.
    /// </summary>
    public static Transform BodyOf(int id)
    {
        var cm = FishNet.InstanceFinder.ClientManager;
        return id != 0 && cm != null && cm.Objects.Spawned.TryGetValue(id, out var o) && o
            ? o.transform : null;
    }
    /// <summary>
    /// Falls back to Runner when there is no Enemies instance or it has no tag for the id.
    /// </summary>
    private static EnemyKind KindOf(int id)
        => Enemies.Instance && Enemies.Instance.ClientTagOf(id) is { } t ? t.Kind : EnemyKind.Runner;
    public static Color ColourOf(int id) => BossLooks.Colour(KindOf(id));

    /// <summary>
    /// Entry point for every queued BossFx event. Most keys start a coroutine and return at once.
    /// </summary>
    public void Play(FxEvent e)
    {
        // A null key becomes empty, so it falls through to the default branch.
        var key = e.Key ?? "";
        // Telegraphs. "w.key" projects the decal of a move; the bare key plays its visual.
        if (key.StartsWith("w."))
        {
            // Decodes what Send packed. For example, Who 4000350 gives size 350/100 = 3.5 and
            // extra 40, and Arg 1500 gives 1.5 seconds.
            StartCoroutine(Warning(key[2..], e.From, e.To, e.Who % 100000 / 100f,
                e.Who / 100000, e.Arg / 1000f, ColourOf(e.PieceId)));
            return;
        }
        switch (key)
        {
            // Arg is in milliseconds here and in "broken".
            case "winding": StartCoroutine(Winding(e.PieceId, e.Arg / 1000f)); break;
            case "broken":
                StartCoroutine(Dizzy(e.PieceId, e.Arg / 1000f));
                Fx.Sound("Hitmarker", e.From, 1, AudioDistance.Medium);
                Burst(e.From, "Gold", 40, 0.18f);
                // Reel only runs if a BossEye exists for this piece.
                BossEye.Of(e.PieceId)?.Reel(e.Arg / 1000f);
                break;
            case "stomp":
                WeaponFx.Emit(WeaponFx.Dust, e.From, 8, Vector3.up);
                Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, e.From, 0.7f, AudioDistance.Short);
                break;
            case "phase2": StartCoroutine(Transform2(e.PieceId)); break;
            // "died" carries its size in hundredths rather than thousandths.
            case "died": StartCoroutine(Death(e.PieceId, e.From, e.Arg / 100f)); break;
            // Any positive Arg turns night on; zero or a negative value starts the fade back.
            case "dark": Night(e.Arg > 0); break;
            case "trophy": StartCoroutine(Trophy(e.From, (EnemyKind)e.Who)); break;
            // BossMoves gets the event first and returns true when it handled it; only unhandled
            // keys are logged.
            default: if (BossMoves.Play(this, e)) return; BuildSystem.Log.LogWarning("BossFx: no effect " + key); break;
        }
    }

    // ---------- telegraphs ----------
    private IEnumerator Warning(string shape, Vector3 a, Vector3 b, float size, int extra,
                                float seconds, Color edge)
    {
        var go = Decal(shape, a, b, size, extra, edge);
        if (!go) yield break;

        // The material is the decal's own, created in Decal. Sprites/Default multiplies its colour
        // by the vertex colours, so its alpha fades the whole mesh.
        var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
        var shape_ = go.GetComponent<DropMesh>();
        var cols = new List<Color>();
        // Colours are read once and rewritten in place every frame. Index i lines up with U and
        // Rim because Decal added all three lists vertex by vertex.
        shape_.Mesh.GetColors(cols);

        float t = 0;
        // Stops early if the decal is destroyed elsewhere.
        while (t < seconds && go)
        {
            float k = t / seconds;
            // Flicker speed grows with the square of progress, from 3 to 14 rad/s. Halfway through
            // it is 3 + 11 × 0.25 = 5.75.
            float flick = Mathf.Lerp(3f, 14f, k * k);
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * flick);

            for (int i = 0; i < cols.Count; i++)
            {
                // Outline vertices keep their colour, and only their alpha pulses, between 0.7 and
                // 1.0.
                if (shape_.Rim[i])
                {
                    var c = cols[i];
                    cols[i] = new Color(c.r, c.g, c.b, 0.7f + 0.3f * pulse);
                    continue;
                }
                // Fill: solid behind the arrival, empty ahead. Only surface the incoming
                // hit has already reached pulses hot — the rest of the wash simmers.
                float u = shape_.U[i];
                // Ramps from 0 to 1 over a 0.05 stretch of u behind the front. The 1.03 lets the
                // front clear u = 1 before time runs out. At k = 0.5, u = 0.4 gives 1, while u =
                // 0.5 gives 0.3.
                float done = Mathf.Clamp01((k * 1.03f - u) / 0.05f);
                // A narrow Gaussian peak centred on the front u = k. At 0.04 from the front it is
                // exp(-1), about 0.37.
                float crest = Mathf.Exp(-((u - k) * (u - k)) / 0.0016f);
                cols[i] = new Color(0.95f, 0.05f + 0.35f * crest, 0.03f,
                                    0.26f + 0.3f * done + 0.35f * crest);
            }
            shape_.Mesh.SetColors(cols);
            // Fades the whole decal in over its first 0.12 s.
            mat.color = new Color(1, 1, 1, Mathf.Clamp01(t / 0.12f));
            yield return null;
            // Time advances after the yield, so the first frame is drawn at t = 0.
            t += Time.deltaTime;
        }
        if (!go) yield break;
        // After the telegraph ends, the decal fades out over 0.25 s.
        t = 0;
        while (t < 0.25f && go)
        {
            mat.color = new Color(1, 1, 1, 1 - t / 0.25f);
            yield return null;
            t += Time.deltaTime;
        }
        // The mesh is not destroyed here; DropMesh.OnDestroy frees it along with the object.
        Destroy(mat);
        Destroy(go);
    }

    /// <summary>One ground mesh per warning. Every shape shares the same fill, rim and
    /// pulse — only the outline the vertices trace differs.</summary>
    internal static GameObject Decal(string shape, Vector3 a, Vector3 b, float size, int extra, Color edge)
    {
        // pts, cols, us and rims each gain one entry per vertex, in the same order; tris holds
        // indices into pts.
        var pts = new List<Vector3>();
        var cols = new List<Color>();
        var tris = new List<int>();

        // The fill washes the way the hit arrives.
        var us = new List<float>();
        var rims = new List<bool>();

        var fill = new Color(0.95f, 0.05f, 0.03f, 0.5f);
        var rim = new Color(Mathf.Lerp(edge.r, 1, 0.25f), Mathf.Lerp(edge.g, 0.15f, 0.25f),
                            Mathf.Lerp(edge.b, 0.1f, 0.25f), 1);
        // at(u, v) maps a unit square onto the ground; onRim reports whether the vertex
        // belongs to the outline; fillAt gives the wash coordinate, defaulting to the row.
        void Band(int rows, int columns, System.Func<float, float, Vector3> at,
                  System.Func<float, float, bool> onRim, bool wrap, System.Func<float, float, float> fillAt = null)
        {
            // New vertex indices are offset by the vertices already present.
            int first = pts.Count;
            for (int r = 0; r <= rows; r++)
                for (int c = 0; c <= columns; c++)
                {
                    float u = (float)r / rows, v = (float)c / columns;
                    var p = at(u, v);
                    // Each vertex is dropped to Floor at its own spot and lifted 0.08 so it sits
                    // just over the surface.
                    p.y = Floor(p) + 0.08f;
                    pts.Add(p);
                    bool outline = onRim(u, v);
                    cols.Add(outline ? rim : fill);
                    rims.Add(outline);
                    us.Add(fillAt != null ? fillAt(u, v) : u);
                }
            // A grid of (rows+1)×(columns+1) vertices with two triangles per cell. For example,
            // 2×2 cells give 9 vertices and 8 triangles.
            int stride = columns + 1;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                {
                    int i = first + r * stride + c;
                    tris.AddRange(new[] { i, i + stride, i + 1, i + 1, i + stride, i + stride + 1 });
                }
        }

        // Direction is taken in the horizontal plane. When a and b coincide horizontally it falls
        // back to world forward.
        var fwd = VecExt.Flat(b - a);
        fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
        var right = Vector3.Cross(Vector3.up, fwd);
        // Maps the unit square to a square of half-width size centred on a and turned to face fwd.
        Vector3 At(float u, float v)
            => a + fwd * (u - 0.5f) * 2f * size + right * (v - 0.5f) * 2f * size;

        bool ring = shape == "ring";
        switch (shape)
        {
            case "circle": case "ring":
            {
                // A ring's hole has radius `r0`; the outline runs along the outer edge and the hole's edge.
                float r0 = ring ? extra / 100f : 0;
                // The band between hole and edge is at least 0.6 wide, with about one row per 0.3
                // m, clamped to 4–40. For size 5 and extra 200, r0 = 2, band = 3 and there are 10
                // rows. The outer rim is then u > 0.907 and the inner rim u < 0.067.
                float band = Mathf.Max(0.6f, size - r0);
                Band(Mathf.Clamp(Mathf.CeilToInt(band / 0.3f), 4, 40), 40,
                     (u, v) => a + Quaternion.Euler(0, v * 360f, 0) * Vector3.forward
                                * Mathf.Lerp(r0, size, u),
                     (u, v) => u > 1f - 0.28f / band || (r0 > 0 && u < 0.2f / band), true);
                break;
            }
            case "lane":
            {
                // A strip `size` wide running from a to b, outlined along both sides and the far end.
                float len = VecExt.Flat(b - a).magnitude;
                // About one row per 0.8 m of length, clamped to 2–90, across 10 columns. Here size
                // is the full width, not a half-width as in At. Max(1, len) keeps the far-end rim
                // from widening past the strip on short lanes.
                Band(Mathf.Clamp(Mathf.CeilToInt(len / 0.8f), 2, 90), 10,
                     (u, v) => a + fwd * len * u + right * (v - 0.5f) * size,
                     (u, v) => v < 0.05f || v > 0.95f || u > 1f - 0.3f / Mathf.Max(1, len), false);
                break;
            }
            case "cone":
            {
                // Apex at a, spreading `extra` degrees (at least 5) to either side.
                float range = VecExt.Flat(b - a).magnitude;
                // Rows run every 0.6 m of range, clamped to 3–50. All vertices at u = 0 meet at
                // the apex.
                float half = Mathf.Max(5f, extra);
                Band(Mathf.Clamp(Mathf.CeilToInt(range / 0.6f), 3, 50), 28,
                     (u, v) => a + Quaternion.AngleAxis((v - 0.5f) * 2f * half, Vector3.up)
                                * fwd * range * u,
                     (u, v) => u > 1f - 0.3f / Mathf.Max(1, range) || v < 0.02f || v > 0.98f, false);
                break;
            }
            default:
                // A square around a, washing outward from its centre.
                Band(Mathf.Clamp(Mathf.CeilToInt(size * 2 / 0.6f), 2, 40),
                     Mathf.Clamp(Mathf.CeilToInt(size * 2 / 0.6f), 2, 40), At,
                     (u, v) => u < 0.03f || u > 0.97f || v < 0.03f || v > 0.97f,
                     false, (u, v) => Mathf.Max(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 2f);
                break;
        }

        var mesh = new Mesh { name = "BossWarning" };
        // 16-bit indices address at most 65536 vertices, so larger meshes switch to 32-bit.
        mesh.indexFormat = pts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(pts);
        mesh.SetColors(cols);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();

        var go = new GameObject("BossWarning", typeof(MeshFilter), typeof(MeshRenderer));
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.GetComponent<MeshRenderer>();
        // Each decal gets its own material so its fade never touches other decals. The queue puts
        // it after the ordinary transparent geometry.
        var mat = mr.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
                { renderQueue = (int)RenderQueue.Transparent + 10 };
        mr.shadowCastingMode = ShadowCastingMode.Off;   // a translucent quad casts nothing, ever
        mr.receiveShadows = false;
        // Gives Warning the per-vertex wash data and ties the mesh's lifetime to the object.
        var db = go.AddComponent<DropMesh>();
        db.Mesh = mesh; db.U = us; db.Rim = rims;
        return go;
    }

    /// <summary>Lowest surface a decal should rest on: the water if a pool is there,
    /// otherwise the nearest ground or ramp under it.</summary>
    public static float Ground(Vector3 p)
    {
        // Starts from the water height. A downward ray from 25 above p, up to 60 long, can only
        // raise the result. With no hit, the water height is returned.
        float h = WaterManager.GetWaterHeight(p);
        if (Physics.Raycast(new Vector3(p.x, p.y + 25, p.z), Vector3.down, out var hit, 60,
                            GameInfo.LevelLayer))
            h = Mathf.Max(h, hit.point.y);
        return h;
    }

    /// <summary>
    /// A shared buffer, so at most 12 hits per query are considered.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[12];
    /// <summary>Like <see cref="Ground"/>, but ignores anything that is part of a placed
    /// fortress piece, so a decal lies on the level itself.</summary>
    public static float Floor(Vector3 p)
    {
        float h = WaterManager.GetWaterHeight(p);
        // Hits come back unordered, so the loop keeps the highest one that is not part of a placed
        // piece.
        int n = Physics.RaycastNonAlloc(new Vector3(p.x, p.y + 25, p.z), Vector3.down,
                                        Hits, 60, GameInfo.LevelLayer);
        for (int i = 0; i < n; i++)
        {
            bool placed = false;
            // A hit is excluded if its collider or any of its ancestors is named "FortressPiece".
            for (var t = Hits[i].collider.transform; t && !placed; t = t.parent)
                placed = t.name == "FortressPiece";
            if (!placed) h = Mathf.Max(h, Hits[i].point.y);
        }
        return h;
    }

    /// <summary>
    /// A ring above the body shrinks from scale 3.2 to 0.6 over seconds, with an 8% wobble at 30
    /// rad/s. It follows the body and stops if either the ring or the body is gone.
    /// </summary>
    private static IEnumerator Winding(int id, float seconds)
    {
        var body = BodyOf(id);
        if (!body) yield break;
        // A shrinking ring spinning above its head.
        var disc = WeaponFx.Piece(WeaponFx.Torus, BossVfx.Glow(new Color(1, 0.8f, 0.25f), 6), null);
        // The height above the pivot is measured once, at the start.
        float top = Top(body);
        for (float t = 0; t < seconds && disc && body; t += Time.deltaTime)
        {
            float k = t / seconds;
            disc.position = new Vector3(body.position.x, body.position.y + top + 0.6f, body.position.z);
            disc.rotation = Quaternion.Euler(90, t * 180, 0);
            disc.localScale = Vector3.one * Mathf.Lerp(3.2f, 0.6f, k) * (1 + 0.08f * Mathf.Sin(t * 30));
            yield return null;
        }
        if (disc) Destroy(disc.gameObject);
    }

    /// <summary>
    /// Five gold cubes orbit 1.4 m out, spaced 2π/5 apart at 4 rad/s. When the loop ends, whether
    /// by timeout or because the body was destroyed, every surviving cube is removed.
    /// </summary>
    private static IEnumerator Dizzy(int id, float seconds)
    {
        var body = BodyOf(id);
        if (!body) yield break;
        var stars = new List<Transform>();
        var gold = BossVfx.Glow(new Color(1f, 0.9f, 0.35f), 7);
        for (int i = 0; i < 5; i++)
        {
            var s = WeaponFx.Piece(WeaponFx.Cube, gold, null);
            s.localScale = Vector3.one * 0.35f;
            stars.Add(s);
        }
        float top = Top(body);
        for (float t = 0; t < seconds && body; t += Time.deltaTime)
        {
            // An orbit around the body a little outside it, with a small bob.
            for (int i = 0; i < stars.Count; i++)
            {
                float a = t * 4f + i * Mathf.PI * 2 / stars.Count;
                stars[i].position = body.position + new Vector3(Mathf.Cos(a) * 1.4f, top + 0.4f + 0.15f * Mathf.Sin(t * 6 + i), Mathf.Sin(a) * 1.4f);
                stars[i].rotation = Quaternion.Euler(t * 300, t * 200, 45);
            }
            yield return null;
        }
        foreach (var s in stars) if (s) Destroy(s.gameObject);
    }

    /// <summary>The body change: gold bursts and rings in the kind's colour, three times.</summary>
    private static IEnumerator Transform2(int id)
    {
        // Three pulses 0.35 s apart. Each checks the body still exists, and the ring emission's
        // last argument grows from 10 by 6 each pulse.
        var body = BodyOf(id);
        if (!body) yield break;
        var col = ColourOf(id);
        Fx.Sound("BossFightIntro", body.position, 1, AudioDistance.Medium);
        float top = Top(body);
        for (int i = 0; i < 3; i++)
        {
            if (!body) yield break;
            Burst(body.position + Vector3.up * top * 0.6f, "Gold", 30, 0.2f);
            WeaponFx.Emit(WeaponFx.Rings, body.position + Vector3.up * 0.5f, 1, Vector3.up, col, 10 + 6 * i);
            yield return new WaitForSeconds(0.35f);
        }
    }

    /// <summary>
    /// Four rounds 0.2 s apart. Gold bursts are scattered within a sphere of radius size, and the
    /// confetti alternates between the two effects.
    /// </summary>
    private static IEnumerator Death(int id, Vector3 at, float size)
    {
        var col = ColourOf(id);
        Fx.Sound("Explosion", at, 1, AudioDistance.Medium);
        // An explosion effect underneath, if the game provides one.
        try { VFXManager.Play("LavaExplosion", at); } catch { }
        for (int i = 0; i < 4; i++)
        {
            Burst(at + Random.insideUnitSphere * size, "Gold", 30, 0.25f);
            WeaponFx.Emit(WeaponFx.Rings, at, 1, Vector3.up, col, 6 + 6 * i);
            WeaponFx.Game(i % 2 == 0 ? "Confetti" : "RedConfetti", at + Vector3.up * 2f, Vector3.up);
            yield return new WaitForSeconds(0.2f);
        }
    }

    // ---------- night ----------
    /// Night and red sky are separate flags; one running coroutine eases both in and out.
    public void Night(bool on) { _night = on; if (on && _mood == null) _mood = StartCoroutine(Mood()); }
    /// <summary>
    /// Starts Mood only when none is running, so there is never more than one.
    /// </summary>
    public void RedSky(bool on) { _red = on; if (on && _mood == null) _mood = StartCoroutine(Mood()); }
    /// <summary>
    /// Stays true through the fade-out as well, until Mood has restored everything.
    /// </summary>
    public bool Moody => _mood != null;

    /// Darkens or reddens the scene by scaling the sun, ambient light, fog and a copy of
    /// the skybox. Everything is restored once both flags have cleared.
    private IEnumerator Mood()
    {
        // Without RenderSettings.sun, the brightest enabled directional light is used; there may
        // be none.
        var sun = RenderSettings.sun ? RenderSettings.sun
                : UnityEngine.Object.FindObjectsOfType<Light>()
                    .Where(l => l.type == LightType.Directional && l.enabled)
                    .OrderByDescending(l => l.intensity).FirstOrDefault();
        // Baselines are captured once per run, and every frame scales from them. At the end these
        // exact values are written back.
        float sunI0 = sun ? sun.intensity : 1f;
        float fogD0 = RenderSettings.fogDensity, fogEnd0 = RenderSettings.fogEndDistance;
        Color sunC0 = sun ? sun.color : Color.white, fogC0 = RenderSettings.fogColor;
        SphericalHarmonicsL2 amb0 = RenderSettings.ambientProbe;

        // The skybox is tinted through a copy, so the original material is left untouched.
        var sky0 = RenderSettings.skybox;
        var sky = sky0 ? new Material(sky0) : null;
        var skyColours = new List<(string, Color)>();
        if (sky)
        {
            RenderSettings.skybox = sky;
            // Records each colour property of the skybox shader with its original value from the
            // untouched material.
            for (int i = 0; i < sky.shader.GetPropertyCount(); i++)
                if (sky.shader.GetPropertyType(i) == ShaderPropertyType.Color)
                    skyColours.Add((sky.shader.GetPropertyName(i), sky0.GetColor(sky.shader.GetPropertyName(i))));
        }
        // -1 means the skybox has no exposure property to scale.
        float exposure0 = sky && sky.HasProperty("_Exposure") ? sky0.GetFloat("_Exposure") : -1;
        var nightTint = new Color(0.3f, 0.36f, 0.62f);
        var redTint = new Color(1f, 0.32f, 0.26f);

        // Keeps running while either flag is on or either weight is above zero, so the fade-out
        // finishes before the restore.
        while (_night || _red || _nightK > 0 || _redK > 0)
        {
            // A full change takes 1.5 s for night and 1.2 s for red.
            _nightK = Mathf.MoveTowards(_nightK, _night ? 1f : 0f, Time.deltaTime / 1.5f);
            _redK = Mathf.MoveTowards(_redK, _red ? 1f : 0f, Time.deltaTime / 1.2f);
            float nk = Mathf.SmoothStep(0, 1, _nightK), rk = Mathf.SmoothStep(0, 1, _redK);
            // For example, with red fully on and night halfway, k = 1 × 0.5 = 0.5.
            float k = rk * (1 - nk);   // the night takes the sky back from the boss
            var tint = Color.Lerp(Color.Lerp(Color.white, redTint, k), nightTint, nk);
            // The sun keeps 10% at full night and 80% at full red. Full night forces k to 0, so
            // the two never stack.
            float dim = Mathf.Lerp(1f, 0.1f, nk) * Mathf.Lerp(1f, 0.8f, k);
            // The skybox colour and exposure factor falls to 0.15 at full night and to 0.7 at full
            // red.
            float century = Mathf.Lerp(1f, 0.15f, nk) * Mathf.Lerp(1f, 0.7f, k);
            if (sun) { sun.intensity = sunI0 * dim; sun.color = sunC0 * tint; }
            // SphericalHarmonicsL2 is a struct, so each frame starts from a fresh copy of the
            // baseline and the scaling never compounds.
            var amb = amb0;
            for (int rgb = 0; rgb < 3; rgb++)
                for (int i = 0; i < 9; i++) amb[rgb, i] *= tint[rgb] * Mathf.Lerp(1f, 0.3f, nk);
            RenderSettings.ambientProbe = amb;
            RenderSettings.fogColor = Color.Lerp(Color.Lerp(fogC0, new Color(0.4f, 0.05f, 0.05f), k), new Color(0.02f, 0.03f, 0.08f), nk);
            // Fog becomes up to 3.5 times as dense, plus 0.01 at night, and its end distance
            // shrinks to 40%.
            RenderSettings.fogDensity = fogD0 * (1 + 2.5f * Mathf.Max(nk, k)) + 0.01f * nk;
            RenderSettings.fogEndDistance = fogEnd0 * Mathf.Lerp(1f, 0.4f, Mathf.Max(nk, k));
            if (sky)
            {
                foreach (var (name, c) in skyColours)
                    sky.SetColor(name, new Color(c.r * tint.r * century, c.g * tint.g * century, c.b * tint.b * century, c.a));
                if (exposure0 >= 0) sky.SetFloat("_Exposure", exposure0 * century);
            }
            yield return null;
        }
        if (sun) { sun.intensity = sunI0; sun.color = sunC0; }
        RenderSettings.ambientProbe = amb0;
        RenderSettings.fogColor = fogC0;
        RenderSettings.fogDensity = fogD0;
        RenderSettings.fogEndDistance = fogEnd0;
        if (sky)
        {
            // The original skybox goes back only if nothing else has replaced the copy in the
            // meantime.
            if (RenderSettings.skybox == sky) RenderSettings.skybox = sky0;
            UnityEngine.Object.Destroy(sky);
        }
        // Clearing this lets the next Night or RedSky start a fresh run that captures new
        // baselines.
        _mood = null;
    }

    private bool _night;
    private bool _red;
    /// <summary>
    /// Eased weights from 0 to 1. They live on the component, so they persist between runs.
    /// </summary>
    private float _nightK, _redK;
    private Coroutine _mood;
    /// <summary>
    /// Built on the first overlay and reused after that.
    /// </summary>
    private Canvas _canvas;
    private UnityEngine.UI.Image _overlay;

    /// A narrowing pillar of light where a monster was taken, with gold sparks rising
    /// along it.
    private static IEnumerator Trophy(Vector3 at, EnemyKind k)
    {
        // A pillar centred 6 m above the ground narrows from 0.55 to 0.05 over 2.5 s. The sound
        // suffix is 1, 2 or 3, since the integer Range excludes its maximum.
        var col = BossLooks.Colour(k);
        var pillar = WeaponFx.Piece(WeaponFx.Cyl, BossVfx.Glow(col, 6), null);
        Fx.Sound("ShinyCreatureCaught_0" + UnityEngine.Random.Range(1, 4), at, 1, AudioDistance.Medium);
        // On the ground under the body, not its middle.
        var ground = new Vector3(at.x, Ground(at), at.z);
        float life = 2.5f;
        for (float t = 0; t < life && pillar; t += Time.deltaTime)
        {
            float k2 = t / life;
            float width = 0.5f * (1 - k2) + 0.05f;
            pillar.position = ground + Vector3.up * 6;
            pillar.localScale = new Vector3(width, 6f, width);
            // On about half the frames, two sparks appear at a random height of 0.5–10 m, within
            // 0.6 m sideways of the pillar.
            if (UnityEngine.Random.value < 0.5f)
                Burst(ground + Vector3.up * UnityEngine.Random.Range(0.5f, 10f) + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 0.6f, "Gold", 2, 0.1f);
            yield return null;
        }
        if (pillar) Destroy(pillar.gameObject);
    }

    // ---------- helpers ----------
    public static float Top(Transform body)
        => BossLooks.WorldBounds(body).max.y - body.position.y;

    /// <summary>
    /// Turns a colour name into a spark colour for BossVfx.
    /// </summary>
    public static void Burst(Vector3 at, string colour, int n, float size)
        => BossVfx.Burst(at, WeaponFx.SparkColour(colour), n, size);

    // ---------- full-screen choices ----------
    /// Plays one screen-covering overlay for `seconds`: a white flash, a cyan glint, dark
    /// ink or the glitch's flickering bands. All share one canvas that fades out over its
    /// last moments.
    public void Overlay(OverlayKind kind, float seconds) => StartCoroutine(OverlayRun(kind, seconds));

    /// <summary>
    /// Ten strips, created with the canvas and reused by every glitch overlay.
    /// </summary>
    private readonly List<UnityEngine.UI.Image> _bars = new List<UnityEngine.UI.Image>();

    private IEnumerator OverlayRun(OverlayKind kind, float seconds)
    {
        // The canvas, wash image and strips are created only once and then reused.
        if (!_canvas)
        {
            Hud.Canvas("Over99BossScreen", 850, ref _canvas);
            var wash = Hud.Node(_canvas.transform, "Wash", Vector2.zero, Vector2.zero, Vector2.zero);
            wash.anchorMin = Vector2.zero; wash.anchorMax = Vector2.one;
            _overlay = wash.gameObject.AddComponent<UnityEngine.UI.Image>();
            _overlay.raycastTarget = false;

            // Ten band strips, repositioned and recoloured every tick.
            for (int i = 0; i < 10; i++)
            {
                var bar = Hud.Node(_canvas.transform, "Glitch", new Vector2(0.5f, 0.5f), Vector2.zero,
                                   new Vector2(4000, 30)).gameObject
                          .AddComponent<UnityEngine.UI.Image>();
                bar.raycastTarget = false;
                _bars.Add(bar);
            }
        }
        _canvas.gameObject.SetActive(true);

        float t = 0;
        while (t < seconds)
        {
            // Stays at 1 until the last min(0.6, seconds/2) seconds, then falls linearly to 0.
            // With seconds = 2 and t = 1.7, a = 0.3 / 0.6 = 0.5.
            float a = Mathf.Clamp01((seconds - t) / Mathf.Min(0.6f, seconds * 0.5f));
            switch (kind)
            {
                case OverlayKind.White:
                    _overlay.color = new Color(1, 1, 1, 0.95f * a);
                    break;
                case OverlayKind.Glint:
                    _overlay.color = new Color(0.7f, 1, 1, 0.35f * a);
                    break;
                case OverlayKind.Ink:
                    // Near-opaque ink with a slow shiver; deliberately follows the fade so
                    // escaping actually reveals.
                    _overlay.color = new Color(0.03f, 0.02f, 0.05f, 0.82f * a
                                               * (0.9f + 0.1f * Mathf.Sin(t * 5)));
                    break;
                default:
                    // A dim flickering green cast plus ten randomly placed coloured strips.
                    _overlay.color = new Color(UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.4f, UnityEngine.Random.value * 0.2f, 0.15f * a);
                    foreach (var bar in _bars)
                    {
                        // Each strip shows on a given frame with 60% chance.
                        bar.gameObject.SetActive(UnityEngine.Random.value < 0.6f);
                        bar.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-200f, 200f), UnityEngine.Random.Range(-600f, 600f));
                        bar.rectTransform.sizeDelta = new Vector2(4000, UnityEngine.Random.Range(6f, 60f));
                        // About a third of the strips get each colour: 0.33 pink, then half of the
                        // rest green and half blue.
                        bar.color = UnityEngine.Random.value < 0.33f ? new Color(1f, 0f, 0.4f, 0.5f * a)
                                  : UnityEngine.Random.value < 0.5f ? new Color(0f, 1f, 0.5f, 0.5f * a)
                                  : new Color(0.2f, 0.4f, 1f, 0.5f * a);
                    }
                    break;
            }
            yield return null;
            t += Time.deltaTime;
        }
        // Clears the wash and hides the strips; the canvas itself stays active.
        _overlay.color = Color.clear;
        foreach (var bar in _bars) bar.gameObject.SetActive(false);
    }

    /// A bolt from the sky with a brief point light, sparks and a thunder sound. The
    /// zigzag is visual only.
    public static IEnumerator Lightning(Vector3 at, Color c)
    {
        // The bolt's top is 45 m up, offset up to 6 m sideways.
        var top = at + Vector3.up * 45 + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 6;
        var line = WeaponFx.Line("BossLightning", BossVfx.Glow(c, 9), 0.35f);
        // Nine points from top to ground. The seven inner ones are jittered by up to 2.2 m, and
        // the ends stay exact.
        line.positionCount = 9;
        for (int i = 0; i < 9; i++)
            line.SetPosition(i, Vector3.Lerp(top, at, i / 8f) + (i > 0 && i < 8
                ? UnityEngine.Random.insideUnitSphere * 2.2f : Vector3.zero));

        var flash = new GameObject("BossLightningFlash").AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = c;
        flash.range = 60;
        flash.intensity = 6;
        flash.transform.position = at + Vector3.up * 8;

        WeaponFx.Emit(WeaponFx.Sparks("Cyan"), at, 20, Vector3.up, c, 0.1f);
        Fx.Sound("Explosion", at, 0.5f, AudioDistance.Medium);
        // The whole bolt lasts about 0.23 s: 0.08 s on, 0.05 s off, 0.1 s on. The light stays at
        // full intensity throughout.
        yield return new WaitForSeconds(0.08f);
        if (line) line.enabled = false;
        yield return new WaitForSeconds(0.05f);   // drop out once so the eye reads a flicker
        if (line) line.enabled = true;
        yield return new WaitForSeconds(0.1f);
        if (line) Destroy(line.gameObject);
        if (flash) Destroy(flash.gameObject);
    }

    /// Holds a warning's mesh and its per-vertex wash data; frees the mesh with the object.
    internal class DropMesh : MonoBehaviour
    {
        /// <summary>
        /// U and Rim hold one entry per vertex of Mesh, in vertex order.
        /// </summary>
        public Mesh Mesh;
        public List<float> U;
        public List<bool> Rim;

        private void OnDestroy()
        {
            if (Mesh) Destroy(Mesh);
        }
    }
}
