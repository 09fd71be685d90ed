/*
 * Turns queued boss events into client-side effects; the simulation decides everything, and these
 * effects only show it. Send queues an event, and Play later routes it by its key. Keys starting
 * with "w." draw a ground warning and turn the boss toward it, named keys start effects or
 * coroutines, and any other key goes to BossMoves.Play and is logged if that also declines it.
 * Shared state links the effects: a "broken" event records a time that ends any windup begun
 * earlier. Night, red sky and blackout all feed one Mood coroutine, and every overlay run reuses
 * one lazily built canvas.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo
{
    /// Boss effects on the client: warning decals for the shape of an attack,
    /// eyes, particles, sounds, the place's mood (sun, fog and sky dimming
    /// together) and screen washes. Nothing here decides anything; the
    /// simulation holds the truth.
    public class BossFx : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at whichever instance woke last.
        /// </summary>
        public static BossFx Instance;

        private void Awake() { Instance = this; }

        /// <summary>
        /// Shared buffer for Floor's raycast; RaycastNonAlloc fills at most 12 entries, so a
        /// thirteenth surface along one ray is never considered.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[12];

        /// <summary>
        /// Boss id to the Time.time its guard last broke; Winding compares it with its own start
        /// time, so only a break after the windup began stops it. Entries are overwritten per id.
        /// </summary>
        readonly Dictionary<int, float> _brokeAt = new Dictionary<int, float>();
        /// <summary>
        /// Ten glitch bars created with the canvas on the first overlay and reused by every later
        /// run.
        /// </summary>
        readonly List<Image> _bars = new List<Image>();
        Canvas _canvas;
        Image _overlay;

        // ------------------------------------------------------------ intake
        public static void Send(string key, Creature boss, Vector3 a, Vector3 b, int arg = 0, int who = 0)
        {
            // A null or destroyed boss sends id 0, which BodyOf turns into no body. Arg and Who
            // carry packed integers that Play unpacks: most keys read Arg as milliseconds, "died"
            // reads it in hundredths, and a warning packs its extra value and its size in
            // hundredths into Who, so extra 30 with size 2.5 gives 30 * 100000 + 250 = 3000250.
            Fx.Queue(new FxEvent { Kind = FxKind.BossFx, Key = key, From = a, To = b,
                                   PieceId = boss ? boss.ObjectId : 0, Arg = arg, Who = who });
        }

        /// The boss's body on this client, if it is spawned here.
        public static Transform BodyOf(int id)
        {
            // Returns null for id 0, for no client manager, or for an id that is not spawned or
            // whose object is gone.
            var cm = InstanceFinder.ClientManager;
            if (id == 0 || cm == null || !cm.Objects.Spawned.TryGetValue(id, out NetworkObject nob) || !nob)
                return null;
            return nob.transform;
        }

        internal static EnemyKind KindOf(int id)
        {
            // When there is no Enemies instance or no tag for the id, the kind falls back to
            // Runner, so the colour and recolour lookups still get a kind.
            var tag = Enemies.Instance ? Enemies.Instance.ClientTagOf(id) : null;
            return tag?.Kind ?? EnemyKind.Runner;
        }

        public static Color ColourOf(int id) => BossLooks.Colour(KindOf(id));

        // ----------------------------------------------------------- dispatch
        public void Play(FxEvent e)
        {
            // A null key becomes empty, matches no case and ends at the logged warning.
            string key = e.Key ?? "";
            if (key.StartsWith("w."))
            {
                // The boss calls out and looks at where it is about to hit.
                BossVoice.Say(e.PieceId, BossVoice.Call.Attack);
                // Substring(2) drops the "w." prefix and leaves the shape name; Arg is
                // milliseconds, so 1500 gives the boss 1.5 s of focus.
                Focus(e.PieceId, key.Substring(2), e.From, e.To, e.Arg / 1000f);
                // Unpacks Who as Send packs it: for 3000250, 3000250 % 100000 = 250 gives size 2.5
                // and 3000250 / 100000 = 30 gives extra by integer division. The warning runs for
                // the same seconds as the focus.
                StartCoroutine(Warning(key.Substring(2), e.From, e.To, e.Who % 100000 / 100f,
                                       e.Who / 100000, e.Arg / 1000f, ColourOf(e.PieceId)));
                return;
            }
            switch (key)
            {
                case "winding": StartCoroutine(Winding(e.PieceId, e.Arg / 1000f));
                    BossVoice.Say(e.PieceId, BossVoice.Call.Roar); break;
                case "broken":
                    // Recorded before anything else, so a Winding already running for this boss
                    // sees a break time later than its own start on its next frame and stops.
                    _brokeAt[e.PieceId] = Time.time;
                    StartCoroutine(Dizzy(e.PieceId, e.Arg / 1000f));
                    BossAudio.Sound("Hitmarker", e.From, 1f, AudioDistance.Boss);
                    Burst(e.From, "Gold", 40, 0.18f);
                    // The eyes reel for the same Arg / 1000 seconds that the stars circle in
                    // Dizzy.
                    BossEye.Of(e.PieceId)?.Reel(e.Arg / 1000f);
                    BossBody.Of(e.PieceId)?.Stagger();
                    BossVoice.Say(e.PieceId, BossVoice.Call.Hurt);
                    BossAudio.SoundRandom("MetallicItemImpact_V", 1, 3, e.From, 1f, AudioDistance.Boss);
                    BossAudio.SoundRandom("ItemImpactHeavy_V", 1, 3, e.From, 0.9f, AudioDistance.Boss);
                    BossMoves.Shake(e.From, 0.5f);
                    break;
                // A lighter hit than "broken": it records no break time and starts no Dizzy, so a
                // windup in progress carries on.
                case "bar":
                    // The body gives and the voice grunts.
                    BossBody.Of(e.PieceId)?.Stagger();
                    BossVoice.Say(e.PieceId, BossVoice.Call.Hurt);
                    BossAudio.Sound("Hitmarker", e.From, 0.9f, AudioDistance.Boss);
                    BossAudio.SoundRandom("MetallicItemImpact_V", 1, 3, e.From, 0.9f, AudioDistance.Boss);
                    Burst(e.From, "White", 28, 0.15f);
                    BossMoves.Shake(e.From, 0.25f);
                    break;
                case "stomp":
                    WeaponFx.Emit(WeaponFx.Dust, e.From, 8, Vector3.up);
                    BossAudio.SoundRandom("ItemImpactHeavy_V", 1, 3, e.From, 0.7f, AudioDistance.Far);
                    break;
                case "phase2": StartCoroutine(Transform2(e.PieceId)); break;
                case "secondform": StartCoroutine(SecondFormFx(e.PieceId)); break;
                // Arg is in hundredths here: 350 scatters the death bursts within 3.5 units.
                case "died": StartCoroutine(Death(e.PieceId, e.From, e.Arg / 100f));
                    BossVoice.Say(e.PieceId, BossVoice.Call.Death, e.From); break;
                // Any positive Arg turns night on; zero or less only clears the flag, and the
                // running Mood fades the place back.
                case "dark": Night(e.Arg > 0); break;
                // Only the low eight bits of Who become the kind.
                case "trophy": StartCoroutine(Trophy(e.From, (EnemyKind)(byte)e.Who)); break;
                default:
                    // BossMoves.Play gets every key not handled here; a false return means no
                    // effect exists for the key, and the warning is logged.
                    if (BossMoves.Play(this, e)) break;
                    BuildSystem.Log.LogWarning("BossFx: no effect " + key);
                    break;
            }
        }

        // -------------------------------------------------------- telegraphs
        /// Mesh blooming on the ground until the attack lands.
        ///
        /// Shapes are flat meshes on the ground: a circle within `size` of its
        /// centre, a cone within `extra` degrees (at least 5) of the aim at up
        /// to `range`, a lane `size` wide along the line, a ring between its
        /// radii; anything else is a square around the centre.
        IEnumerator Warning(string shape, Vector3 a, Vector3 b, float size, int extra,
                            float seconds, Color edge)
        {
            var go = Decal(shape, a, b, size, extra, edge);
            if (!go) yield break;
            // This material was created by Decal for this decal alone, so tinting it touches no
            // other warning; it is destroyed at the end.
            var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
            var shape_ = go.GetComponent<DropMesh>();
            var cols = new List<Color>();
            // The colours are read once; each frame rewrites them in place and pushes the whole
            // list back to the mesh.
            shape_.Mesh.GetColors(cols);
            float t = 0f;
            // The rim pulses, faster as the thing lands, and stays mostly
            // opaque while everything else stays see-through.
            while (t < seconds && go)
            {
                float f = t / seconds;
                // The beat quickens with the square of progress: 3 rad/s at the start, 3 + 11 *
                // 0.25 = 5.75 at halfway, 14 at the hit, and the rim alpha swings between 0.7 and
                // 1.
                float pulse = Mathf.Lerp(3f, 14f, f * f);
                float beat = 0.5f + 0.5f * Mathf.Sin(t * pulse);
                for (int i = 0; i < cols.Count; i++)
                {
                    if (shape_.Rim[i])
                    {
                        cols[i] = new Color(cols[i].r, cols[i].g, cols[i].b, 0.7f + 0.3f * beat);
                        continue;
                    }
                    // A wave runs out from the middle. `u` is how far the
                    // vertex is from the middle; `f` is how far the wave has got.
                    float u = shape_.U[i];
                    // Fill behind the wave ramps to full over 0.05 of u; at f = 0.5 the front sits
                    // at 0.515, so u = 0.3 gives 1, u = 0.5 gives 0.3 and u = 0.6 gives 0.
                    float drop = Mathf.Clamp01((f * 1.03f - u) / 0.05f);     // behind the wave
                    // A narrow bump centred on the front: at 0.04 from it, burn is exp(-1), about
                    // 0.37.
                    float burn = Mathf.Exp(-((u - f) * (u - f)) / 0.0016f);  // the wave front
                    // Fill vertices are rewritten from scratch, so Decal's fill colour only shows
                    // before the first frame. The front turns orange as green rises, and alpha
                    // runs from 0.26 up to 0.91 where drop and burn are both full.
                    cols[i] = new Color(0.95f, 0.05f + 0.35f * burn, 0.03f,
                                        0.26f + 0.30f * drop + 0.35f * burn);
                }
                shape_.Mesh.SetColors(cols);
                // The material colour multiplies every vertex colour, so the whole decal fades in
                // over its first 0.12 s.
                mat.color = new Color(1f, 1f, 1f, Mathf.Clamp01(t / 0.12f));
                yield return null;
                // Time advances after the yield, so the first frame is drawn at t = 0.
                t += Time.deltaTime;
            }
            // If the decal was destroyed while pulsing, there is nothing left to fade.
            if (!go) yield break;
            t = 0f;
            // After the hit time the vertex colours freeze and the whole decal fades out over 0.25
            // s.
            while (t < 0.25f && go)
            {
                mat.color = new Color(1f, 1f, 1f, 1f - t / 0.25f);
                yield return null;
                t += Time.deltaTime;
            }
            // Destroying the GameObject does not free a material made with new, so it is destroyed
            // here; DropMesh frees the mesh.
            Destroy(mat);
            Destroy(go);
        }

        /// The flat mesh on the ground that a shape's warning is drawn into:
        /// coloured for fill or for the rim, on a Sprites/Default material, and
        /// the `DropMesh` side table that records which vertices are rim and how
        /// far each one is from the middle.
        /// <paramref name="fillAt"/> overrides that last measure for grids that
        /// are not measured along their rows (the square default measures from
        /// its middle).
        internal static GameObject Decal(string shape, Vector3 a, Vector3 b, float size, int extra, Color edge)
        {
            var fill = new Color(0.95f, 0.05f, 0.03f, 0.50f);
            // The edge colour is moved a quarter of the way toward a bright red and made opaque,
            // so edge (0, 0, 1) gives (0.25, 0.0375, 0.775, 1).
            var rim = new Color(Mathf.Lerp(edge.r, 1f, 0.25f), Mathf.Lerp(edge.g, 0.15f, 0.25f),
                                Mathf.Lerp(edge.b, 0.1f, 0.25f), 1f);
            // When the two points are nearly on top of each other in the direction returned by
            // Flat, forward falls back to world forward, so right stays well defined.
            var fwd = (b - a).Flat(); fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            var m = new Mesh { name = "BossWarning" };
            var pts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            var us = new List<float>();
            var rims = new List<bool>();
            float len, half, range, r0, band;

            // Builds a (rows + 1) by (columns + 1) vertex grid, with u running from 0 to 1 along
            // rows and v along columns. Each vertex sits 0.08 above Floor at its own spot, so the
            // decal follows the level, and it gets a colour, a rim flag and a wave measure at the
            // same index. Grids append, so indices are offset by the count already present.
            void grid(int rows, int columns, System.Func<float, float, Vector3> at,
                      System.Func<float, float, bool> onRim, bool wrap = false,
                      System.Func<float, float, float> fillAt = null)
            {
                int before = pts.Count;
                for (int r = 0; r <= rows; r++)
                    for (int c = 0; c <= columns; c++)
                    {
                        float u = r / (float)rows, v = c / (float)columns;
                        var p = at(u, v);
                        // One Floor raycast per vertex: a 41 by 41 circle grid casts 1681 rays.
                        p.y = Floor(p) + 0.08f;
                        pts.Add(p);
                        bool rimV = onRim(u, v);
                        cols.Add(rimV ? rim : fill);
                        rims.Add(rimV);
                        us.Add(fillAt != null ? fillAt(u, v) : u);
                    }
                // Two triangles per cell; with 2 columns the stride is 3, and the first cell gives
                // (0, 3, 1) and (1, 3, 4).
                int stride = columns + 1;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        int i = before + r * stride + c;
                        tris.AddRange(new[] { i, i + stride, i + 1, i + 1, i + stride, i + stride + 1 });
                    }
            }

            // A square of side 2 * size centred on a and turned to face fwd; u = 0 lies size
            // behind a along fwd.
            Vector3 at(float u, float v) => a + fwd * (u - 0.5f) * 2f * size + right * (v - 0.5f) * 2f * size;
            switch (shape)
            {
                case "circle":
                case "ring":
                    // The ring's inner radius is extra in hundredths; the circle starts at 0. The
                    // band is never under 0.6, so ring size 5 with extra 300 gives r0 = 3 and band
                    // = 2.
                    r0 = shape == "ring" ? extra / 100f : 0f; band = Mathf.Max(0.6f, size - r0);
                    // One row per 0.3 units of band, clamped to 4 to 40 (band 2 gives 7), and 40
                    // columns of 9 degrees. The last column repeats the first angle, closing the
                    // seam with duplicate vertices. The outer 0.28 units are rim, and so are the
                    // inner 0.2 units of a ring.
                    grid(Mathf.Clamp(Mathf.CeilToInt(band / 0.3f), 4, 40), 40,
                         (u, v) => a + Quaternion.Euler(0f, v * 360f, 0f) * Vector3.forward
                                    * Mathf.Lerp(r0, size, u),
                         (u, v) => u > 1f - 0.28f / band || (r0 > 0f && u < 0.2f / band), wrap: true); break;
                case "lane":
                    // The lane starts at a and runs the flat distance to b, size wide in all; it
                    // gets one row per 0.8 units clamped to 2 to 90, and ten columns. The side
                    // edges and the far 0.30 units are rim.
                    len = (b - a).Flat().magnitude;
                    grid(Mathf.Clamp(Mathf.CeilToInt(len / 0.8f), 2, 90), 10,
                         (u, v) => a + fwd * len * u + right * (v - 0.5f) * size,
                         (u, v) => v < 0.05f || v > 0.95f || u > 1f - 0.30f / Mathf.Max(1f, len)); break;
                case "cone":
                    // The cone reaches from a to b, spreading half degrees to each side of fwd, so
                    // extra 30 gives a 60 degree fan. u is the distance out, so the wave runs from
                    // the apex.
                    range = (b - a).Flat().magnitude;
                    half = Mathf.Max(5f, extra);
                    grid(Mathf.Clamp(Mathf.CeilToInt(range / 0.6f), 3, 50), 28,
                         (u, v) => a + Quaternion.AngleAxis((v - 0.5f) * 2f * half, Vector3.up) * fwd * range * u,
                         (u, v) => u > 1f - 0.30f / Mathf.Max(1f, range) || v < 0.02f || v > 0.98f); break;
                default:
                    // Rows and columns each get one per 0.6 units of the 2 * size side, clamped to
                    // 2 to 40. The wave measure is the larger offset from the centre times two, so
                    // it grows as squares around the middle: 0 at the centre, 1 on every edge.
                    grid(Mathf.Clamp(Mathf.CeilToInt(size * 2f / 0.6f), 2, 40),
                         Mathf.Clamp(Mathf.CeilToInt(size * 2f / 0.6f), 2, 40),
                         at, (u, v) => u < 0.03f || u > 0.97f || v < 0.03f || v > 0.97f,
                         fillAt: (u, v) => Mathf.Max(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 2f); break;
            }
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
            m.indexFormat = pts.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.vertices = pts.ToArray(); m.colors = cols.ToArray(); m.triangles = tris.ToArray();
            m.RecalculateBounds();
            var go = new GameObject("BossWarning", typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = m;
            var mr = go.GetComponent<MeshRenderer>();
            // Queue 3010 draws after the standard transparent queue at 3000.
            var mat = new Material(Shader.Find("Sprites/Default")) { renderQueue = 3010 };
            mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            var tag = go.AddComponent<DropMesh>();
            // U and Rim are parallel to the mesh's vertex order; Warning relies on that when it
            // indexes them together.
            tag.Mesh = m; tag.U = us; tag.Rim = rims;
            return go;
        }

        /// <summary>
        /// Its OnDestroy frees the generated mesh, so destroying the decal's GameObject cleans up
        /// both.
        /// </summary>
        internal class DropMesh : MonoBehaviour
        {
            public Mesh Mesh;
            public List<float> U;
            public List<bool> Rim;
            void OnDestroy() { if (Mesh) Destroy(Mesh); }
        }

        // --------------------------------------------------------- highlight
        public static float Ground(Vector3 p)
        {
            // The water or the level under the point, whichever is higher.
            float y = WaterManager.GetWaterHeight(p);
            // The ray starts 25 above the point and runs 60 down, so only level surfaces from 25
            // above to 35 below count; with no hit the water height stands.
            if (Physics.Raycast(new Vector3(p.x, p.y + 25f, p.z), Vector3.down, out var hit, 60f, GameInfo.LevelLayer))
                y = Mathf.Max(y, hit.point.y);
            return y;
        }

        /// Like Ground, but hits that belong to a fortress piece are skipped, so
        /// the mark lies on the level rather than on the fortress.
        public static float Floor(Vector3 p)
        {
            float y = WaterManager.GetWaterHeight(p);
            // Walks each hit's own transform and its parents; a hit is skipped if any of them is
            // named "FortressPiece", and the highest remaining surface or the water wins.
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, p.y + 25f, p.z), Vector3.down, Hits, 60f, GameInfo.LevelLayer);
            for (int i = 0; i < n; i++)
            {
                Transform up = Hits[i].collider.transform; bool mine = false;
                while (up && !mine) { mine = up.name == "FortressPiece"; up = up.parent; }
                if (!mine) y = Mathf.Max(y, Hits[i].point.y);
            }
            return y;
        }

        /// Turn the body to face the tile and narrow the eyes while the shape is
        /// up, so the boss is *watching* you when it hits.
        static void Focus(int id, string shape, Vector3 a, Vector3 b, float seconds)
        {
            // Lanes are watched at their midpoint, cones 60% of the way out, and anything else at
            // its centre.
            var aim = shape == "lane" ? (a + b) * 0.5f
                    : shape == "cone" ? Vector3.Lerp(a, b, 0.6f) : a;
            BossIk.Of(id)?.Focus(aim, seconds);
            BossEye.Of(id)?.LookAt(aim, seconds);
        }

        // -------------------------------------------------------- attack FX
        IEnumerator Winding(int id, float seconds)
        {
            // With no body spawned here, no ring is made.
            var body = BodyOf(id);
            if (!body) yield break;
            // The start time is compared with _brokeAt, so only a break after this windup began
            // ends it.
            float start = Time.time;
            // The swing sound plays once, just before the windup ends.
            bool swung = false;
            BossAudio.SoundRandom("BowDrawbackLong_0", 1, 5, body.position, 0.9f, AudioDistance.Boss);
            var ring = WeaponFx.Piece(WeaponFx.Torus, BossVfx.Glow(new Color(1f, 0.8f, 0.25f), 6f));
            // Measured once; the ring stays at this height above the body even if the bounds
            // change.
            float top = Top(body);
            float t = 0f;
            while (t < seconds && ring && body)
            {
                // It broke: stop winding and let the player have the moment.
                if (_brokeAt.TryGetValue(id, out float brokeAt) && brokeAt >= start) break;
                // Fires once on the first frame within 0.14 s of the end, or on the very first
                // frame if the windup is shorter than that; a break before then means it never
                // plays.
                if (!swung && t >= seconds - 0.14f)
                {
                    swung = true;
                    BossAudio.Sound("PunchSwoosh", body.position, 1f, AudioDistance.Boss);
                }
                float f = t / seconds;
                ring.position = new Vector3(body.position.x, body.position.y + top + 0.6f, body.position.z);
                // Lies flat and spins at 180 degrees per second, shrinking from 3.2 to 0.6 across
                // the windup with an 8% wobble.
                ring.rotation = Quaternion.Euler(90f, t * 180f, 0f);
                ring.localScale = Vector3.one * Mathf.Lerp(3.2f, 0.6f, f) * (1f + 0.08f * Mathf.Sin(t * 30f));
                yield return null; t += Time.deltaTime;
            }
            // Reached on timeout, on a break, or when the body despawns.
            if (ring) Destroy(ring.gameObject);
        }

        IEnumerator Dizzy(int id, float seconds)
        {
            var body = BodyOf(id);
            if (!body) yield break;
            var stars = new List<Transform>();
            // All five stars share this one material.
            var mat = BossVfx.Glow(new Color(1f, 0.9f, 0.35f), 7f);
            for (int i = 0; i < 5; i++)
            {
                var s = WeaponFx.Piece(WeaponFx.Cube, mat);
                s.localScale = Vector3.one * 0.35f; stars.Add(s);
            }
            float top = Top(body);
            // Ends when the time is up or the body despawns.
            for (float t = 0f; t < seconds && body; t += Time.deltaTime)
            {
                for (int i = 0; i < stars.Count; i++)
                {
                    // Five stars spaced 72 degrees apart orbit at 4 rad/s on a 1.4 radius above
                    // the head, each bobbing at its own phase.
                    float a = t * 4f + i * Mathf.PI * 2f / stars.Count;
                    stars[i].position = body.position + new Vector3(Mathf.Cos(a) * 1.4f,
                        top + 0.4f + 0.15f * Mathf.Sin(t * 6f + i), Mathf.Sin(a) * 1.4f);
                    stars[i].rotation = Quaternion.Euler(t * 300f, t * 200f, 45f);
                }
                yield return null;
            }
            foreach (var s in stars) if (s) Destroy(s.gameObject);
        }

        IEnumerator SecondFormFx(int id)
        {
            var body = BodyOf(id);
            if (!body) yield break;
            var kind = KindOf(id);
            // Recolours the spawned body right away, before the bursts.
            BossLooks.Recolor(body, kind, true);
            var c = ColourOf(id);
            float top = Top(body);
            BossAudio.Sound("BossFightIntro", body.position, 1f, AudioDistance.Boss);
            BossVoice.Say(id, BossVoice.Call.Roar);
            // Four pulses 0.22 s apart alternate gold and red bursts; the last ring argument grows
            // by 5: 7, 12, 17, 22.
            for (int i = 0; i < 4; i++)
            {
                // The body can despawn during a wait, so it is checked before each pulse.
                if (!body) yield break;
                Burst(body.position + Vector3.up * top * 0.55f, i % 2 == 0 ? "Gold" : "Red", 26, 0.18f);
                WeaponFx.Emit(WeaponFx.Rings, body.position + Vector3.up * 0.5f, 1, Vector3.up, c, 7f + 5f * i);
                yield return new WaitForSeconds(0.22f);
            }
        }

        IEnumerator Transform2(int id)
        {
            var body = BodyOf(id);
            if (!body) yield break;
            var c = ColourOf(id);
            BossAudio.Sound("BossFightIntro", body.position, 1f, AudioDistance.Boss);
            BossVoice.Say(id, BossVoice.Call.Roar);
            float top = Top(body);
            // Three gold pulses 0.35 s apart, the ring argument growing by 6: 10, 16, 22.
            for (int i = 0; i < 3; i++)
            {
                if (!body) yield break;
                Burst(body.position + Vector3.up * top * 0.6f, "Gold", 30, 0.2f);
                WeaponFx.Emit(WeaponFx.Rings, body.position + Vector3.up * 0.5f, 1, Vector3.up, c,
                              10f + 6f * i);
                yield return new WaitForSeconds(0.35f);
            }
        }

        IEnumerator Death(int id, Vector3 at, float size)
        {
            // Works from the sent position rather than the body, so it plays after the boss has
            // despawned.
            var c = ColourOf(id);
            BossAudio.Sound("Explosion", at, 1f, AudioDistance.Boss);
            // Any exception from VFXManager is swallowed so the bursts still play.
            try { VFXManager.Play("LavaExplosion", at); } catch { }
            // The boss is dead already; this is the spectacle.
            for (int i = 0; i < 4; i++)
            {
                // Four waves 0.2 s apart, with confetti alternating between plain and red.
                Burst(at + UnityEngine.Random.insideUnitSphere * size, "Gold", 30, 0.25f);
                WeaponFx.Emit(WeaponFx.Rings, at, 1, Vector3.up, c, 6f + 6f * i);
                WeaponFx.Game(i % 2 == 0 ? "Confetti" : "RedConfetti", at + Vector3.up * 2f, Vector3.up);
                yield return new WaitForSeconds(0.2f);
            }
        }

        // ------------------------------------------------------------- night
        bool _night, _red;
        /// <summary>
        /// Ramps from 0 to 1 that follow the flags; Mood keeps running until they return to 0.
        /// </summary>
        float _nightK, _redK;
        /// <summary>
        /// The one running Mood, or null. Night and RedSky start it only when switching on;
        /// switching off only clears the flag and lets the loop fade out.
        /// </summary>
        Coroutine _mood;
        // Blackout: hold the place dark for a few seconds, then let it come back.
        float _blackUntil;
        /// <summary>
        /// Blackout ramp; _blackUntil is replaced by each call, so a later, shorter call can end
        /// the dark sooner.
        /// </summary>
        float _blackK;

        public void Night(bool on)
        {
            _night = on;
            if (on && _mood == null) _mood = StartCoroutine(Mood());
        }

        public void RedSky(bool on)
        {
            _red = on;
            if (on && _mood == null) _mood = StartCoroutine(Mood());
        }

        /// Dim everything for a few seconds: the dark washes in over a quarter of
        /// a second and lifts over about 0.6 s.
        public void Blackout(float seconds)
        {
            _blackUntil = Time.time + seconds;
            if (_mood == null) _mood = StartCoroutine(Mood());
        }

        /// Something is fading the place (night, red sky or blackout).
        public bool Moody => _mood != null;

        /// The lighting, the fog and the sky, worked together.
        ///
        /// Dimming the sun on its own leaves a bright fog and sky behind it, so
        /// every piece is taken along: less sun, tinted; a dimmer ambient;
        /// darker fog packed closer in; and a skybox that dims with everything
        /// else. All of it is set back when the mood is over.
        IEnumerator Mood()
        {
            // Falls back to the brightest enabled directional light found once at the start;
            // lights that appear later are not dimmed.
            var sun = RenderSettings.sun
                ? RenderSettings.sun
                : Object.FindObjectsOfType<Light>().Where(l => l.type == LightType.Directional && l.enabled)
                        .OrderByDescending(l => l.intensity).FirstOrDefault();
            // Values captured at the start of this run are the base for every frame and are put
            // back at the end, so the scaling never compounds.
            float sunI0 = sun ? sun.intensity : 1f, fogD0 = RenderSettings.fogDensity;
            float fogEnd0 = RenderSettings.fogEndDistance;
            var sunC0 = sun ? sun.color : Color.white;
            var fogC0 = RenderSettings.fogColor;
            var amb0 = RenderSettings.ambientProbe;
            // Its own copy of the skybox, dimmed every frame and set back on
            // the way out.
            var sky0 = RenderSettings.skybox;
            var sky = sky0 ? new Material(sky0) : null;
            var skyColours = new List<(string name, Color c)>();
            if (sky)
            {
                RenderSettings.skybox = sky;
                // Every colour property's original value is read from the untouched skybox, so
                // each frame scales from the originals.
                for (int i = 0; i < sky.shader.GetPropertyCount(); i++)
                    if (sky.shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                        skyColours.Add((sky.shader.GetPropertyName(i), sky0.GetColor(sky.shader.GetPropertyName(i))));
            }
            // -1 marks a skybox without _Exposure.
            float exposure0 = sky && sky.HasProperty("_Exposure") ? sky0.GetFloat("_Exposure") : -1f;
            // Night and red sky tints, applied on top of the dim.
            var nightTint = new Color(0.30f, 0.36f, 0.62f);
            var redTint = new Color(1f, 0.32f, 0.26f);
            // Runs while a flag is on, any ramp is above zero or blackout time remains.
            while (_night || _red || _nightK > 0f || _redK > 0f || _blackK > 0f || Time.time < _blackUntil)
            {
                bool black = Time.time < _blackUntil;
                // Night takes 1.5 s to turn fully, red 1.2 s; the blackout falls in 0.25 s and
                // lifts in 0.6 s.
                _nightK = Mathf.MoveTowards(_nightK, _night ? 1f : 0f, Time.deltaTime / 1.5f);
                _redK = Mathf.MoveTowards(_redK, _red ? 1f : 0f, Time.deltaTime / 1.2f);
                _blackK = Mathf.MoveTowards(_blackK, black ? 1f : 0f, Time.deltaTime / (black ? 0.25f : 0.6f));
                float night = Mathf.SmoothStep(0f, 1f, _nightK);
                // Night suppresses red: at full night red adds nothing.
                float red = Mathf.SmoothStep(0f, 1f, _redK) * (1f - night);
                float black_ = Mathf.Lerp(1f, 0.30f, Mathf.SmoothStep(0f, 1f, _blackK));
                // Night ~10% of day, red sky ~80% with a rose tint, blackout
                // most of the way down.
                var tint = Color.Lerp(Color.Lerp(Color.white, redTint, red), nightTint, night);
                // Full night alone gives bright 0.10 and ambient 0.15; full red alone gives 0.8
                // and 0.7; a full blackout alone gives 0.30 to both.
                float bright = Mathf.Lerp(1f, 0.10f, night) * Mathf.Lerp(1f, 0.8f, red) * black_;
                float ambient = Mathf.Lerp(1f, 0.15f, night) * Mathf.Lerp(1f, 0.7f, red) * black_;
                if (sun)
                {
                    sun.intensity = sunI0 * bright;
                    sun.color = sunC0 * tint;
                }
                // The ambient probe scales about neutral grey per channel.
                var harmonics = amb0;
                for (int ch = 0; ch < 3; ch++)
                    for (int k = 0; k < 9; k++)
                        harmonics[ch, k] *= tint[ch] * Mathf.Lerp(1f, 0.3f, night) * black_;
                RenderSettings.ambientProbe = harmonics;
                RenderSettings.fogColor = Color.Lerp(Color.Lerp(fogC0, new Color(0.4f, 0.05f, 0.05f), red),
                                                     new Color(0.02f, 0.03f, 0.08f), night);
                // Full night packs fog to 3.5 times its density plus 0.01; full red gives 3.5
                // times alone; the end distance drops to 40%.
                RenderSettings.fogDensity = fogD0 * (1f + 2.5f * Mathf.Max(night, red)) + 0.01f * night;
                RenderSettings.fogEndDistance = fogEnd0 * Mathf.Lerp(1f, 0.4f, Mathf.Max(night, red));
                if (sky)
                {
                    // Sky colours take the tint and the ambient dim; alpha is kept.
                    foreach (var (p, colour) in skyColours)
                        sky.SetColor(p, new Color(colour.r * tint.r * ambient,
                                                  colour.g * tint.g * ambient,
                                                  colour.b * tint.b * ambient, colour.a));
                    if (exposure0 >= 0f)
                        sky.SetFloat("_Exposure", exposure0 * ambient);
                }
                yield return null;
            }
            if (sun) { sun.intensity = sunI0; sun.color = sunC0; }
            RenderSettings.ambientProbe = amb0;
            RenderSettings.fogColor = fogC0;
            RenderSettings.fogDensity = fogD0;
            RenderSettings.fogEndDistance = fogEnd0;
            // The original skybox goes back only if ours is still set, and the copy is always
            // destroyed; _mood is cleared last so a later call starts a fresh run.
            if (sky) { if (RenderSettings.skybox == sky) RenderSettings.skybox = sky0; Destroy(sky); }
            _mood = null;
        }

        // ------------------------------------------------------------ trophy
        /// A glowing pillar in the captured kind's colour rising at its spot,
        /// thinning as it goes, with gold sparks along it.
        IEnumerator Trophy(Vector3 at, EnemyKind k)
        {
            var c = BossLooks.Colour(k);
            var pillar = WeaponFx.Piece(WeaponFx.Cyl, BossVfx.Glow(c, 6f));
            // Random.Range with ints excludes the upper bound, so the suffix is 1 to 3.
            BossAudio.Sound("ShinyCreatureCaught_0" + UnityEngine.Random.Range(1, 4), at, 1f, AudioDistance.Boss);
            var ground = new Vector3(at.x, Ground(at), at.z);
            for (float t = 0f; t < 2.5f && pillar; t += Time.deltaTime)
            {
                float f = t / 2.5f;
                // Full width at the start, thinned to a spire by the end.
                float w = 0.5f * (1f - f) + 0.05f;
                pillar.position = ground; pillar.localScale = new Vector3(w, 8f, w);
                // About half the frames add two gold sparks at a random height between 0.5 and 10.
                if (UnityEngine.Random.value < 0.5f)
                    Burst(ground + Vector3.up * UnityEngine.Random.Range(0.5f, 10f) + UnityEngine.Random.insideUnitSphere.Flat() * 0.6f, "Gold", 2, 0.1f);
                yield return null;
            }
            if (pillar) Destroy(pillar.gameObject);
        }

        /// The height of the bounds top above where the boss stands.
        public static float Top(Transform body)
        {
            // Used to place rings, stars and bursts over the head whatever the boss's size.
            return BossLooks.WorldBounds(body).max.y - body.position.y;
        }

        /// <summary>
        /// The colour name is turned into a colour by WeaponFx.SparkColour.
        /// </summary>
        public static void Burst(Vector3 at, string colour, int n, float size)
            => BossVfx.Burst(at, WeaponFx.SparkColour(colour), n, size);

        // --------------------------------------------------- overlay layers
        public void Overlay(OverlayKind kind, float seconds) => StartCoroutine(OverlayRun(kind, seconds));

        IEnumerator OverlayRun(OverlayKind kind, float seconds)
        {
            // Built once on first use and reused by every later run.
            if (!_canvas)
            {
                Hud.Canvas("Over99BossScreen", 850, ref _canvas);
                var wash = Hud.Node(_canvas.transform, "Wash", Vector2.zero, Vector2.zero, Vector2.zero);
                // The anchors stretch the wash across the whole canvas.
                wash.anchorMin = Vector2.zero; wash.anchorMax = Vector2.one;
                _overlay = wash.gameObject.AddComponent<Image>(); _overlay.raycastTarget = false;
                for (int i = 0; i < 10; i++)
                {
                    var b = Hud.Node(_canvas.transform, "Glitch", new Vector2(0.5f, 0.5f),
                                     Vector2.zero, new Vector2(4000f, 30f));
                    var bi = b.gameObject.AddComponent<Image>();
                    bi.raycastTarget = false; _bars.Add(bi);
                }
            }
            _canvas.gameObject.SetActive(true);
            float t = 0f;
            while (t < seconds)
            {
                // Holds 1 until the last min(0.6, seconds / 2) seconds, then falls to 0: for 2 s,
                // t = 1.7 gives 0.3 / 0.6 = 0.5.
                float a = Mathf.Clamp01((seconds - t) / Mathf.Min(0.6f, seconds * 0.5f));
                switch (kind)
                {
                    case OverlayKind.White: _overlay.color = new Color(1f, 1f, 1f, 0.95f * a); break;
                    case OverlayKind.Glint: _overlay.color = new Color(0.7f, 1f, 1f, 0.35f * a); break;
                    case OverlayKind.Ink:
                        // A dark wash that flickers slightly and never blocks
                        // the input.
                        _overlay.color = new Color(0.03f, 0.02f, 0.05f, 0.82f * a * (0.9f + 0.1f * Mathf.Sin(t * 5f)));
                        break;
                    default:
                        // rgb glitch: per-channel colour + shifted bars
                        _overlay.color = new Color(UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.4f,
                                                   UnityEngine.Random.value * 0.2f, 0.15f * a);
                        foreach (var b in _bars)
                        {
                            // Each frame every bar shows with 60% odds and jumps to a new place
                            // and height. The colour is magenta at 0.33, otherwise green or blue
                            // at even odds, about a third each.
                            b.gameObject.SetActive(UnityEngine.Random.value < 0.6f);
                            b.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-200f, 200f),
                                                                           UnityEngine.Random.Range(-600f, 600f));
                            b.rectTransform.sizeDelta = new Vector2(4000f, UnityEngine.Random.Range(6f, 60f));
                            b.color = UnityEngine.Random.value < 0.33f ? new Color(1f, 0f, 0.4f, 0.5f * a)
                                    : UnityEngine.Random.value < 0.5f ? new Color(0f, 1f, 0.5f, 0.5f * a)
                                    : new Color(0.2f, 0.4f, 1f, 0.5f * a);
                        }
                        break;
                }
                yield return null; t += Time.deltaTime;
            }
            // Clears the wash and hides the bars at the end, though a later overlapping run may
            // show them again.
            _overlay.color = Color.clear;
            foreach (var b in _bars) b.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------- sky task
        /// A lightning stroke: a world-space line from the sky to the spot,
        /// flashing twice.
        public static IEnumerator Lightning(Vector3 at, Color c)
        {
            // The bolt starts 45 above the spot, up to 6 units aside.
            var top = at + Vector3.up * 45f + UnityEngine.Random.insideUnitSphere.Flat() * 6f;
            var line = WeaponFx.Line("BossLightning", BossVfx.Glow(c, 9f), 0.35f);
            line.positionCount = 9;
            // Nine points: the ends stay fixed and the seven inner ones jitter up to 2.2 units,
            // which makes the bolt jagged.
            for (int i = 0; i < 9; i++)
                line.SetPosition(i, Vector3.Lerp(top, at, i / 8f)
                        + (i > 0 && i < 8 ? UnityEngine.Random.insideUnitSphere * 2.2f : Vector3.zero));
            var flash = new GameObject("BossLightningFlash").AddComponent<Light>();
            flash.type = LightType.Point; flash.color = c; flash.range = 60f; flash.intensity = 6f;
            flash.transform.position = at + Vector3.up * 8f;
            WeaponFx.Emit(WeaponFx.Sparks("Cyan"), at, 20, Vector3.up, c, 0.1f);
            BossAudio.Sound("Explosion", at, 0.5f, AudioDistance.Boss);
            // The line shows for 0.08 s, hides for 0.05 s and shows for 0.1 s; the point light
            // stays lit throughout, then both are destroyed.
            yield return new WaitForSeconds(0.08f); if (line) line.enabled = false;
            yield return new WaitForSeconds(0.05f); if (line) line.enabled = true;
            yield return new WaitForSeconds(0.1f);
            if (line) Destroy(line.gameObject);
            if (flash) Destroy(flash.gameObject);
        }
    }
}
