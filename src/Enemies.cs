/*
 * Gives fortress enemies their kinds, looks and on-screen markings. On the server, ServerTag
 * records a creature's kind and elite flag and broadcasts the tag to clients, and a client that
 * finishes loading later is sent every tag still held. Each client queues incoming tags for up to
 * five seconds until the object has spawned locally, then TryDress reshapes, tints and equips the
 * body and records its object id in _dressed and _clientTags. Every frame, LateUpdate draws edge
 * markers and DrawPlates draws name plates, reading those two id maps. Every five seconds, Update
 * prunes ids whose objects are gone, together with their cached health maximum and height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BranoVo
{
    // Fortress enemies. The server tags each creature it spawns with a kind; clients receive the tags,
    // dress the bodies (shape, tint, gear) and draw edge markers and name plates for them.
    public class Enemies : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it holds whichever instance woke last.
        /// </summary>
        public static Enemies Instance;
        /// <summary>
        /// The network manager whose broadcast handlers are registered; Update compares against it
        /// so each new manager gets the handlers exactly once.
        /// </summary>
        NetworkManager _registeredOn;
        /// <summary>
        /// Server side only: filled by ServerTag and emptied by ServerForget or ServerClear, and
        /// replayed to clients that load late.
        /// </summary>
        readonly Dictionary<Creature, EnemyTag> _tags = new Dictionary<Creature, EnemyTag>();
        /// <summary>
        /// Received tags waiting for their object to spawn on this client, each with the time after
        /// which it is dropped.
        /// </summary>
        readonly List<(EnemyTag tag, float until)> _pending = new List<(EnemyTag, float)>();
        /// <summary>
        /// Object ids already dressed; TryDress checks this first, so a repeated tag, such as a
        /// late-join replay, never scales or tints a body twice.
        /// </summary>
        readonly HashSet<int> _dressed = new HashSet<int>();
        /// <summary>
        /// Pool of marker images reused frame to frame; it grows only when more than the current
        /// count is needed, up to twelve.
        /// </summary>
        readonly List<Image> _markers = new List<Image>();
        float _nextPrune;
        /// <summary>
        /// Pool of plates, reused the same way and capped at twenty-four.
        /// </summary>
        readonly List<(RectTransform root, TextMeshProUGUI name, Hud.Bar hp)> _plates = new List<(RectTransform, TextMeshProUGUI, Hud.Bar)>();
        /// <summary>
        /// Highest health seen per object id, used as the bar's full mark.
        /// </summary>
        readonly Dictionary<int, int> _seenMax = new Dictionary<int, int>();
        /// <summary>
        /// Per object id, the height of the body's top above its pivot, and the time that cached
        /// value expires.
        /// </summary>
        readonly Dictionary<int, (float top, float validUntil)> _tops = new Dictionary<int, (float, float)>();

        // How a tag travels: its object id, its kind as a byte and the elite flag.
        static Enemies()
        {
            // The field order written here must match the order read back below: int id, then kind
            // byte, then bool.
            GenericWriter<EnemyTag>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.ObjectId);
                w.WriteByte((byte)v.Kind);
                w.WriteBoolean(v.Elite);
            });
            GenericReader<EnemyTag>.SetRead(r => new EnemyTag { ObjectId = r.ReadInt32(), Kind = (EnemyKind)r.ReadByte(), Elite = r.ReadBoolean() });
        }

        void Awake() { Instance = this; }

        /// <summary>
        /// Filled only by ServerTag, so on a client that is not also the server this always returns
        /// false.
        /// </summary>
        public bool TryGet(Creature c, out EnemyTag tag) { return _tags.TryGetValue(c, out tag); }

        // Client view, for the HUD.
        public int ClientCount { get { return _clientTags.Count; } }
        public bool ClientIsFortress(int objectId) { return _clientTags.ContainsKey(objectId); }
        /// <summary>
        /// Returns a nullable so callers can tell "no tag" apart from a tag whose fields are
        /// default.
        /// </summary>
        public EnemyTag? ClientTagOf(int objectId)
        {
            EnemyTag t;
            return _clientTags.TryGetValue(objectId, out t) ? t : (EnemyTag?)null;
        }

        // The first live fortress enemy of a kind.
        public Transform ClientFind(EnemyKind kind)
        {
            var cm = InstanceFinder.ClientManager;
            if (cm == null) return null;
            // Dictionary enumeration order decides which match counts as first, not spawn order.
            foreach (var kv in _clientTags)
            {
                if (kv.Value.Kind != kind) continue;
                NetworkObject no;
                // The `!no` test also rejects objects that Unity has destroyed but that are still
                // in the map.
                if (!cm.Objects.Spawned.TryGetValue(kv.Key, out no) || !no) continue;
                var cr = no.GetComponent<Creature>();
                // A creature without a Creature component still qualifies; only one known to be
                // dead is skipped.
                if (cr != null && cr.IsDead) continue;
                return no.transform;
            }
            return null;
        }

        // A kind's stats; an elite has triple health and reward, hits harder and is larger.
        public static EnemyStats StatsOf(EnemyTag t)
        {
            var s = EnemyCatalog.Of(t.Kind);
            // Example: a kind with Hp 100, Damage 10, Scale 1 and Reward 5 becomes Hp 300, Damage
            // 15, Scale 1.3 and Reward 15 as an elite.
            if (t.Elite) { s.BaseHp *= 3f; s.Hp *= 3f; s.Damage *= 1.5f; s.Scale *= 1.3f; s.Reward *= 3; }
            return s;
        }

        public void ServerTag(Creature c, EnemyKind kind, bool elite)
        {
            var t = new EnemyTag { ObjectId = c.ObjectId, Kind = kind, Elite = elite };
            _tags[c] = t;
            // A host's own client receives this broadcast too and dresses the body through the
            // same pending queue.
            InstanceFinder.ServerManager.Broadcast(t, true);
        }
        public void ServerForget(Creature c) { _tags.Remove(c); }
        public void ServerClear() { _tags.Clear(); }
        /// <summary>
        /// Lazily filtered on each enumeration, which drops destroyed creatures and those at zero
        /// health.
        /// </summary>
        public IEnumerable<KeyValuePair<Creature, EnemyTag>> ServerAll { get { return _tags.Where(kv => kv.Key && kv.Key._hp.Value > 0); } }

        // The dressed enemies that are still alive.
        public IEnumerable<Transform> ClientEnemies()
        {
            var cm = InstanceFinder.ClientManager;
            if (cm == null) yield break;
            // A lazy iterator, so spawn and health checks run at the moment the caller enumerates.
            foreach (var id in _dressed)
            {
                NetworkObject no;
                if (!cm.Objects.Spawned.TryGetValue(id, out no) || !no) continue;
                var cr = no.GetComponent<Creature>();
                if (cr == null || cr.Hp <= 0) continue;
                yield return no.transform;
            }
        }

        // Whether a dead fortress enemy lies within reach of a point.
        public bool ClientCorpseNear(Vector3 pos, float r)
        {
            var cm = InstanceFinder.ClientManager;
            if (cm == null) return false;
            foreach (var id in _dressed)
            {
                NetworkObject no;
                if (!cm.Objects.Spawned.TryGetValue(id, out no) || !no) continue;
                var cr = no.GetComponent<Creature>();
                if (cr == null || cr._hp.Value > 0) continue;
                // Compares squared distances, avoiding a square root; a corpse exactly at radius r
                // does not count.
                if ((no.transform.position - pos).sqrMagnitude < r * r) return true;
            }
            return false;
        }

        // The kinds of the living fortress enemies about a point.
        public IEnumerable<EnemyKind> ClientKindsNear(Vector3 pos, float r)
        {
            var cm = InstanceFinder.ClientManager;
            if (cm == null) yield break;
            foreach (var id in _dressed)
            {
                EnemyTag t;
                NetworkObject no;
                // An id needs both a received tag and a spawned object to yield its kind.
                if (!_clientTags.TryGetValue(id, out t)) continue;
                if (!cm.Objects.Spawned.TryGetValue(id, out no) || !no) continue;
                var cr = no.GetComponent<Creature>();
                if (cr == null || cr._hp.Value <= 0) continue;
                if ((no.transform.position - pos).sqrMagnitude < r * r) yield return t.Kind;
            }
        }
        // Red markers on the screen edge pointing at enemies off screen, only while the siege view is active.
        void LateUpdate()
        {
            int n = 0;
            var cam = GameInfo.CurCamera;
            if (cam && Siege.Instance && Siege.Instance.ViewActive)
            {
                var me = cam.transform.position;
                foreach (var t in ClientEnemies())
                {
                    // At most twelve markers, taken in the order of _dressed.
                    if (n >= 12) break;
                    // Aims one unit above the pivot rather than at the feet.
                    var world = t.position + Vector3.up;
                    float dist = Vector3.Distance(world, me);
                    if (dist > 70f) continue;
                    var vp = cam.WorldToViewportPoint(world);
                    // Counts as on screen only when in front of the camera and inside a 2% margin
                    // on each side.
                    bool on = vp.z > 0 && vp.x > 0.02f && vp.x < 0.98f && vp.y > 0.02f && vp.y < 0.98f;
                    if (on) continue;
                    var dir = new Vector2(vp.x - 0.5f, vp.y - 0.5f);
                    // For a point behind the camera the viewport coordinates come out mirrored, so
                    // the direction is flipped to point the right way.
                    if (vp.z < 0) dir = -dir;
                    // A point dead centre gives no direction, so the marker falls back to the
                    // bottom edge.
                    if (dir.sqrMagnitude < 0.0001f) dir = Vector2.down;
                    dir = dir.normalized;
                    if (n >= _markers.Count) _markers.Add(Hud.CreateMarker("EnemyMarker", new Color(1f, 0.25f, 0.2f, 0.9f), 34f));
                    var m = _markers[n++];
                    m.gameObject.SetActive(true);
                    // Scales the direction so its larger part reaches a box 0.46 wide and 0.44
                    // high around the centre; for dir (0.6, 0.8), k = max(1.30, 1.82) = 1.82 and
                    // the anchor is about (0.83, 0.94).
                    float k = Mathf.Max(Mathf.Abs(dir.x) / 0.46f, Mathf.Abs(dir.y) / 0.44f);
                    m.rectTransform.anchorMin = m.rectTransform.anchorMax = new Vector2(0.5f + dir.x / k, 0.5f + dir.y / k);
                    m.rectTransform.anchoredPosition = Vector2.zero;
                    // 57.29578 turns radians into degrees, and the marker is rotated a further
                    // half turn from the direction's angle.
                    m.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * 57.29578f + 180f);
                    // Opacity fades from 1 at the camera to 0.35 at 70 units; at 35 units it is
                    // 0.675.
                    m.color = new Color(1f, 0.25f, 0.2f, Mathf.Lerp(1f, 0.35f, dist / 70f));
                }
            }
            // Hides the pooled markers not used this frame; the null check skips images Unity has
            // destroyed.
            for (int i = n; i < _markers.Count; i++) if (_markers[i]) _markers[i].gameObject.SetActive(false);
            // Runs even when the siege view is off, so that DrawPlates can hide its plates.
            DrawPlates(cam);
        }

        // A name and a health bar over each body: elites, bosses and the later kinds are named,
        // and any hurt one shows its bar up close.
        static bool Named(EnemyTag t) { return t.Elite || EnemyCatalog.IsBoss(t.Kind) || (byte)t.Kind >= 5 && t.Kind != EnemyKind.Mini; }

        void DrawPlates(Camera cam)
        {
            int n = 0;
            var cm = InstanceFinder.ClientManager;
            if (cam && cm != null && Hud.Font && Siege.Instance && Siege.Instance.ViewActive)
            {
                foreach (var id in _dressed)
                {
                    if (n >= 24) break;
                    NetworkObject no;
                    if (!cm.Objects.Spawned.TryGetValue(id, out no) || !no) continue;
                    var cr = no.GetComponent<Creature>();
                    EnemyTag t;
                    if (cr == null || !_clientTags.TryGetValue(id, out t)) continue;
                    int hp = cr._hp.Value;
                    if (hp <= 0) continue;
                    int seen;
                    // The first sighting counts as full health; if 40 is seen first and 60 later,
                    // the maximum becomes 60.
                    int max = _seenMax.TryGetValue(id, out seen) ? Mathf.Max(seen, hp) : hp;               // we start seeing them half dead
                    _seenMax[id] = max;
                    bool show = Named(t);
                    bool hurt = hp < max;
                    float dist = Vector3.Distance(cam.transform.position, no.transform.position);
                    // Named enemies show within 35 units; others show only once hurt and within 22
                    // units.
                    if (!(show && dist < 35f || hurt && dist < 22f)) continue;
                    (float top, float validUntil) tp;
                    if (!_tops.TryGetValue(id, out tp) || Time.time >= tp.validUntil)
                    {
                        // Measures only renderers that draw, and leaves out anything under
                        // BossGear so that held gear does not lift the plate.
                        var rs = no.GetComponentsInChildren<Renderer>().Where(r => !r.forceRenderingOff && !r.GetComponentInParent<BossGear>()).ToArray();
                        // Falls back to one unit when nothing renders, and keeps the measurement
                        // for one second to spare a renderer search every frame.
                        tp = (rs.Length > 0 ? rs.Max(r => r.bounds.max.y) - no.transform.position.y : 1f, Time.time + 1f);
                        _tops[id] = tp;
                    }
                    var a = cam.WorldToScreenPoint(no.transform.position + Vector3.up * (tp.top + 0.35f));
                    // A negative depth means the point is behind the camera.
                    if (a.z < 0) continue;
                    if (n >= _plates.Count)
                    {
                        var root = Hud.Node(Hud.Root, "Plate", Vector2.zero, Vector2.zero, new Vector2(160, 40), new Vector2(0.5f, 0f));
                        var label = Hud.Label(root, "", 18, new Vector2(0.5f, 0f), new Vector2(0, 12f), new Vector2(240, 26f), TextAlignmentOptions.Bottom,
                            null, true, true);                                                             // size to the name: a fixed box cut the longer ones off
                        var hp_ = Hud.Bar.Make(root, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(74, 9f), Hud.Bad);
                        _plates.Add((root, label, hp_));
                    }
                    var (pr, name, hb) = _plates[n++];
                    pr.gameObject.SetActive(true);
                    // Converts screen pixels to normalised anchors, so the plate follows the body
                    // on any resolution.
                    pr.anchorMin = pr.anchorMax = new Vector2(a.x / Screen.width, a.y / Screen.height);
                    pr.anchoredPosition = Vector2.zero;
                    // Near plates grow and far ones shrink: at 10 units 1.4 clamps to 1.15, at 20
                    // units the scale is 0.7, and at 28 units 0.5 clamps to 0.65, with bosses 1.4
                    // times larger.
                    float s = Mathf.Clamp(14f / Mathf.Max(1f, dist), 0.65f, 1.15f) * (EnemyCatalog.IsBoss(t.Kind) ? 1.4f : 1f);
                    pr.localScale = Vector3.one * s;
                    name.gameObject.SetActive(show);
                    if (show)
                    {
                        // The localisation key is "enemy" followed by the kind's enum name.
                        var right = L10n.T("enemy" + t.Kind);
                        var txt = (t.Elite ? "★ " : "") + right;
                        // Text and colour are assigned only when they change, so the label is not
                        // rebuilt every frame.
                        if (name.text != txt) name.text = txt;
                        var col = t.Elite || EnemyCatalog.IsBoss(t.Kind) ? Hud.Gold : Color.Lerp(Color.white, DyeOf(t.Kind), 0.8f);
                        if (name.color != col) name.color = col;
                    }
                    // Max(1, max) keeps the fraction finite should the maximum be zero.
                    hb.Set((float)hp / Mathf.Max(1, max), Hud.Bad);
                }
            }
            // Hides the pooled plates not used this frame.
            for (int i = n; i < _plates.Count; i++) if (_plates[i].root) _plates[i].root.gameObject.SetActive(false);
        }

        void Update()
        {
            var nm = InstanceFinder.NetworkManager;
            if (nm && nm != _registeredOn)
            {
                _registeredOn = nm;
                // Tags are queued rather than applied at once because the tagged object may not
                // have spawned on this client yet.
                nm.ClientManager.RegisterBroadcast<EnemyTag>((t, ch) => _pending.Add((t, Time.time + 5f)));
                // A client that finishes loading gets the tags of every enemy still present.
                nm.SceneManager.OnClientLoadedStartScenes += (conn, as_server) =>
                {
                    // The same event fires on clients; only the server side replays tags.
                    if (!as_server) return;
                    // Sends to the loading connection only, skipping creatures that have been
                    // destroyed.
                    foreach (var kv in _tags) if (kv.Key) InstanceFinder.ServerManager.Broadcast(conn, kv.Value, true);
                };
            }

            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var (t, until) = _pending[i];
                // A tag is dropped once dressed or after five seconds; an expired tag is never
                // applied.
                if (TryDress(t) || Time.time > until) _pending.RemoveAt(i);
            }

            // Bodies the game has removed forget their tags, or the maps grow for the whole siege.
            var cm = InstanceFinder.ClientManager;
            if (cm != null && Time.time >= _nextPrune)
            {
                _nextPrune = Time.time + 5f;
                // Ids leave _dressed once their object is no longer spawned here.
                _dressed.RemoveWhere(id => !cm.Objects.Spawned.ContainsKey(id));
                // ToList copies the keys so that entries can be removed during the loop.
                foreach (var id in _clientTags.Keys.Where(id => !_dressed.Contains(id)).ToList())
                {
                    _clientTags.Remove(id); _seenMax.Remove(id); _tops.Remove(id);
                }
            }
        }

        // The tags this client has received, by object id.
        readonly Dictionary<int, EnemyTag> _clientTags = new Dictionary<int, EnemyTag>();

        bool TryDress(EnemyTag tag)
        {
            // Returning true for an already dressed id clears its duplicate from the queue.
            if (_dressed.Contains(tag.ObjectId)) return true;
            var cm = InstanceFinder.ClientManager;
            NetworkObject no;
            // False keeps the tag queued until its object appears.
            if (cm == null || !cm.Objects.Spawned.TryGetValue(tag.ObjectId, out no) || !no) return false;
            var st = StatsOf(tag);
            var tr = no.transform;
            // Puppet kinds keep uniform proportions and take only the stats' scale.
            tr.localScale = (EnemyCatalog.IsPuppet(tag.Kind) ? Vector3.one : ShapeOf(tag.Kind)) * st.Scale;

            if (EnemyCatalog.IsPuppet(tag.Kind))
            {
                // Puppets get no tint or gear; they join Bosses.Puppets and BossLooks dresses
                // them.
                _clientTags[tag.ObjectId] = tag;
                var cr = no.GetComponent<Creature>();
                if (cr != null) Bosses.Puppets.Add(cr);
                BossLooks.Dress(tr, tag.Kind);
                _dressed.Add(tag.ObjectId);
                AutoTest.Count("dressed_" + tag.Kind, 1);
                return true;
            }

            _clientTags[tag.ObjectId] = tag;
            var theirs = FoeBodies.Dress(tr, tag.Kind, tag.Elite, st.Gear);
            if (!theirs)                                                      // no body to borrow: tint this one and hang the gear on it
            {
                var rs = tr.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
                // World-space bounds over every enabled renderer, or a unit box at the pivot when
                // there are none.
                var b = rs.Length > 0 ? rs[0].bounds : new Bounds(tr.position, Vector3.one);
                foreach (var r in rs) b.Encapsulate(r.bounds);
                // The footprint is the smaller horizontal side, never below 0.3.
                float size = Mathf.Max(0.3f, Mathf.Min(b.size.x, b.size.z));
                // The top centre is held in local space, so gear parented under the scaled
                // transform sits on the body's crown.
                var topOf = tr.InverseTransformPoint(new Vector3(b.center.x, b.max.y, b.center.z));
                Tint(tr, tag.Kind, tag.Elite);
                // Sizes and offsets are divided by the stats' scale because the gear inherits it
                // as a child; gear whose name ends in "Shell" is lowered by 35% of the body's
                // height, other gear by 0.05.
                if (st.Gear != null) Wear(tr, st.Gear, topOf - Vector3.up * (st.Gear.EndsWith("Shell") ? 0.35f * b.size.y / st.Scale : 0.05f), size / st.Scale);
                // An elite also gets a crown on top, 70% of the footprint wide.
                if (tag.Elite) Wear(tr, "Crown", topOf, size * 0.7f / st.Scale);
            }
            _dressed.Add(tag.ObjectId);
            AutoTest.Count("dressed_" + tag.Kind, 1);
            return true;
        }

        // Each kind's proportions, applied before its stats' scale.
        public static Vector3 ShapeOf(EnemyKind k)
        {
            // Kinds not listed keep their proportions.
            switch (k)
            {
                case EnemyKind.Charger: return new Vector3(0.85f, 0.8f, 1.35f);
                case EnemyKind.Tank: return new Vector3(1.30f, 1.05f, 1.10f);
                case EnemyKind.Thief: return new Vector3(0.75f, 1.10f, 0.95f);
                case EnemyKind.Shield: return new Vector3(1.25f, 1.00f, 0.95f);
                case EnemyKind.Digger: return new Vector3(1.15f, 0.75f, 1.15f);
                case EnemyKind.Healer: return new Vector3(0.85f, 1.30f, 0.85f);
                case EnemyKind.Bomber: return new Vector3(1.15f, 1.10f, 1.00f);
                case EnemyKind.Splitter: return new Vector3(1.15f, 0.90f, 1.15f);
                default: return Vector3.one;
            }
        }

        // Multiplied into an elite's dye. Tinting repaints the colour texture itself: a blit through
        // a material whose colour is the tint multiplies every texel by it.
        internal static readonly UnityEngine.Color EliteDye = new UnityEngine.Color(1f, 0.85f, 0.42f);

        // Each kind's colour, for its tint and its name plate.
        public static UnityEngine.Color DyeOf(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.Charger: return new UnityEngine.Color(1f, 0.50f, 0.44f);
                case EnemyKind.Bomber:  return new UnityEngine.Color(0.55f, 0.55f, 0.66f);
                case EnemyKind.Tank:   return new UnityEngine.Color(0.88f, 0.76f, 0.52f);
                case EnemyKind.Thief:  return new UnityEngine.Color(0.74f, 0.52f, 1.00f);
                case EnemyKind.Shield: return new UnityEngine.Color(0.55f, 0.74f, 1.00f);
                case EnemyKind.Digger: return new UnityEngine.Color(0.96f, 0.68f, 0.38f);
                case EnemyKind.Healer: return new UnityEngine.Color(0.50f, 1.00f, 0.58f);
                case EnemyKind.Splitter: case EnemyKind.Mini: return new UnityEngine.Color(0.78f, 1f, 0.34f);
                default: return UnityEngine.Color.white;
            }
        }

        /// <summary>
        /// Keyed by source texture, kind and elite, so each texture is dyed once per pairing and
        /// the result is shared by every body using it.
        /// </summary>
        static readonly Dictionary<System.ValueTuple<Texture, EnemyKind, bool>, Texture> Tinted =
            new Dictionary<(Texture, EnemyKind, bool), Texture>();
        static Material _blit;       // a UI/Default material, used only to run the tinting blit

        static void Tint(Transform root, EnemyKind kind, bool elite)
        {
            // Example: an elite Charger gets (1, 0.5, 0.44) times (1, 0.85, 0.42), which is about
            // (1, 0.425, 0.185); alpha is forced to 1.
            var tint = DyeOf(kind) * (elite ? EliteDye : Color.white); tint.a = 1f;
            // A white tint would change nothing, so those bodies skip the blit.
            if (tint == Color.white) return;
            if (!_blit)
            {
                var sh = Shader.Find("UI/Default");
                // Without the shader no tint is applied.
                if (!sh) return;
                _blit = new Material(sh);
            }
            // Collects the per-renderer material copies made below.
            var own = root.gameObject.AddComponent<Models.OwnMaterials>();
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                var mats = r.materials;                                               // the per-renderer copies, painted in place
                own.Mats.AddRange(mats);
                // Tints the first of these properties that holds a texture.
                foreach (var m in mats) foreach (var prop in new[] { "_Colors", "_BaseMap", "_MainTex" })
                {
                    if (!m.HasProperty(prop)) continue;
                    var tex = m.GetTexture(prop);
                    if (tex == null) continue;
                    Texture dyed;
                    if (!Tinted.TryGetValue((tex, kind, elite), out dyed))
                    {
                        // Same size as the source, colour only with no depth buffer, and sampling
                        // settings copied, so the dyed texture maps like the original.
                        var rt = new RenderTexture(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                        rt.filterMode = tex.filterMode; rt.wrapMode = tex.wrapMode;
                        _blit.color = tint; Graphics.Blit(tex, rt, _blit);
                        Tinted[(tex, kind, elite)] = dyed = rt;
                    }
                    m.SetTexture(prop, dyed);
                    break;          // one colour map each, so the multiply must not happen twice
                }
                // Assigns the edited array back to the renderer.
                r.materials = mats;
            }
        }

        internal static void Wear(Transform root, string model, Vector3 localPos, float size)
        {
            // A wrapper object parented without keeping world position, so localPos and size are
            // measured in the root's space.
            var go = new GameObject(model + "Gear");
            go.transform.SetParent(root, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * size;
            var g = Models.Attach(model, go.transform, Vector3.one * 0.5f);
            // Matches the root's layer so the gear is drawn and culled like the body.
            g.layer = root.gameObject.layer;
        }

    }
}
