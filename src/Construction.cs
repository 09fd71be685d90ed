/*
 * Turns players' held aim into shared construction sites: clients broadcast a BuildWork message
 * each frame while working a spot, and the server matches it to a site within 0.1 units or charges
 * the cost and opens a new one. Every server frame advances each site's progress from how many
 * players worked it in the last WorkGap seconds, then places the real piece, refunds an abandoned
 * site or broadcasts a SiteState snapshot. Clients keep one View per site id, drawing a growing
 * ghost, scaffolding, chips, hammer sounds and labels from the latest snapshot. A snapshot with a
 * nonzero End code removes the view.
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
using TMPro;
using UnityEngine;

namespace BranoVo;

/// <summary>Turret/wall construction (DESIGN §1): any player works a site by holding an
/// aim at it. Sites hold their own state (progress + workers); the server ticks them
/// and shows them as a ghost that gains substance up to the real placement. Wood sites
/// clatter with wood hits, turret sites clank and throw metal chips.</summary>
public class Construction : MonoBehaviour
{
    public static Construction Instance;
    public const float TeamBonus = 0.6f; // extra pace per additional worker
    /// <summary>
    /// A worker counts as active while their last work stamp is younger than this many seconds; the
    /// client's LocalWorking uses the same window.
    /// </summary>
    public const float WorkGap = 0.35f;
    /// <summary>
    /// Seconds with no work before an idle site is ended with a refund.
    /// </summary>
    public const float Abandon = 1f;
    public const float SendEvery = 0.15f;
    private readonly Dictionary<int, Site> _sites = new();
    private int _nextId = 1;

    static Construction()
    {
        // Reader and writer must keep the same field order and widths; Type and Workers travel as
        // single bytes, so piece types and worker counts above 255 would wrap.
        GenericWriter<BuildWork>.SetWrite((w, v) => { w.WriteByte((byte)v.Type); w.WriteVector3(v.Pos); w.WriteSingle(v.RotY); });
        GenericReader<BuildWork>.SetRead(r => new BuildWork { Type = (PieceType)r.ReadByte(), Pos = r.ReadVector3(), RotY = r.ReadSingle() });
        GenericWriter<SiteState>.SetWrite((w, v) =>
        {
            w.WriteInt32(v.Id); w.WriteByte((byte)v.Type); w.WriteVector3(v.Pos); w.WriteSingle(v.RotY);
            w.WriteSingle(v.Progress); w.WriteByte(v.Workers); w.WriteByte(v.End);
        });
        GenericReader<SiteState>.SetRead(r => new SiteState
        {
            Id = r.ReadInt32(), Type = (PieceType)r.ReadByte(), Pos = r.ReadVector3(), RotY = r.ReadSingle(),
            Progress = r.ReadSingle(), Workers = r.ReadByte(), End = r.ReadByte(),
        });
    }

    /// <summary>
    /// Divides the pace in ServerTick, so one worker finishes a turret in 1 second and a wall in
    /// 0.4 seconds.
    /// </summary>
    public static float BuildTime(PieceType t) => Catalog.IsTurret(t) ? 1f : t == PieceType.Spikes ? TeamBonus : 0.4f; // DESIGN §1

    private void Awake() => Instance = this;

    private NetworkManager _registeredOn;
    /// <summary>
    /// Handlers are registered once per NetworkManager instance, compared by reference, so a
    /// replaced manager gets fresh registrations.
    /// </summary>
    private void Update()
    {
        var nm = InstanceFinder.NetworkManager;
        if (nm && nm != _registeredOn)
        {
            _registeredOn = nm;
            nm.ServerManager.RegisterBroadcast<BuildWork>(Net.Safe<BuildWork>(
                (conn, w, _) =>
                {
                    // Work is credited to the player object owned by the sending connection;
                    // messages from connections with no player are dropped.
                    var p = PlayerManager.Players.FirstOrDefault(x => x && x.Owner == conn);
                    if (p) ServerWork(p.ObjectId, w);
                }), true);
            nm.ClientManager.RegisterBroadcast<SiteState>((s, _) => OnSite(s));
            nm.SceneManager.OnClientLoadedStartScenes += (conn, server) =>
            {
                if (!server) return;
                // Sends every live site to a client that just finished loading, so a late joiner
                // sees ghosts already in progress.
                foreach (var s in _sites.Values) InstanceFinder.ServerManager.Broadcast(conn, StateOf(s, 0));
            };
            nm.ServerManager.OnServerConnectionState += args =>
            {
                // A fresh server start drops all sites left from a previous session.
                if (args.ConnectionState == LocalConnectionState.Starting) _sites.Clear();
            };
            nm.ClientManager.OnClientConnectionState += args =>
            {
                if (args.ConnectionState == LocalConnectionState.Starting) ClearViews();
            };
        }
        if (InstanceFinder.IsServerStarted) ServerTick();
        ClientTick();
    }

    // ---- client: pick what the crosshair is on and keep working it -----------

    private int _localSite;
    private float _lastLocalWork = -10f;
    public void Work(PieceType type, Vector3 pos, float rotY)
    {
        // Stamps local work for LocalWorking, which hides this site's label and shows the progress
        // ring.
        _lastLocalWork = Time.time;
        // The server knows what's there already if a site exists; this is how a new one
        // starts (first work after pressing place). Sends every frame while held.
        var view = _views.Values.FirstOrDefault(v => (v.S.Pos - pos).sqrMagnitude < 0.01f);
        _localSite = view != null ? view.S.Id : 0;
        // On an existing site the site's own type and rotation are sent, so the message matches
        // the server's record and cannot restart it as another piece.
        if (view != null) { type = view.S.Type; rotY = view.S.RotY; }
        if (InstanceFinder.IsClientStarted)
            InstanceFinder.ClientManager.Broadcast(new BuildWork { Type = type, Pos = pos, RotY = rotY });
    }

    /// <summary>The site under the aim, if any.</summary>
    public bool SiteUnderAim(Ray ray, float reach, out SiteState site)
    {
        site = default;
        // Also the cutoff: a site whose point passes more than 1.3 units from the ray is never
        // chosen.
        float best = 1.3f;
        foreach (var v in _views.Values)
        {
            // Turrets and spikes are aimed at 0.6 units above their base, other pieces at their
            // base.
            var top = v.S.Pos + Vector3.up * (Catalog.IsTurret(v.S.Type) || v.S.Type == PieceType.Spikes ? 0.6f : 0f);
            // Distance along the ray to the closest point; Unity rays hold a normalized direction,
            // so the cross product below is the sideways distance. A point 5 ahead and 0.5 to the
            // side scores 0.5.
            float d = Vector3.Dot(top - ray.origin, ray.direction);
            if (d < 0 || d > reach) continue;
            float off = Vector3.Cross(ray.direction, top - ray.origin).magnitude;
            if (off < best) { best = off; site = v.S; }
        }
        return best < 1.3f;
    }

    /// <summary>A site, already paid for, stands at this spot.</summary>
    public bool SiteAt(Vector3 pos) => _views.Values.Any(v => (v.S.Pos - pos).sqrMagnitude < 0.01f);

    public bool LocalWorking => Time.time - _lastLocalWork < WorkGap;
    /// <summary>
    /// True when any site exists while the local player is not working, or when any site other than
    /// the one being worked exists.
    /// </summary>
    public bool ClientOthersBuilding => _views.Values.Any(v => !LocalWorking || v.S.Id != _localSite);

    // ---- server --------------------------------------------------------------

    public void ServerWork(int playerId, BuildWork w)
    {
        // Sites are found by position within 0.1 units, not by id, so work on the same spot always
        // joins the same site.
        var site = _sites.Values.FirstOrDefault(s => (s.Pos - w.Pos).sqrMagnitude < 0.01f);
        if (site == null)
        {
            // A new site needs a valid spot and a successful spend of the owner's perk-adjusted
            // cost; if either fails nothing is created and the work is ignored.
            if (!BuildSystem.Instance.ServerCanPlace(w.Type, w.Pos)) return;
            var owner = PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == playerId);
            int paid = Perks.Cost(Catalog.BuildCost(w.Type), owner);
            if (!Siege.Instance.ServerTrySpend(paid, false)) return;
            site = new Site { Id = _nextId++, Owner = playerId, Paid = paid, Type = w.Type, Pos = w.Pos, RotY = w.RotY };
            _sites[site.Id] = site;
            AutoTest.Count("sites_started");
        }
        // Records each player's latest work time; repeated messages only refresh the stamp.
        site.Work[playerId] = Time.time;
    }

    private void ServerTick()
    {
        if (_sites.Count == 0) return;
        float now = Time.time;
        // Iterates a copy because End removes entries from _sites.
        foreach (var s in _sites.Values.ToList())
        {
            // Outside an active siege every site ends without a refund.
            if (!Siege.Instance.ServerActive) { End(s, 2, false); continue; }
            var active = s.Work.Values.Count(t => now - t < WorkGap);
            if (active == 0)
            {
                // Idle sites wait for Abandon seconds after the newest stamp before ending with a
                // refund.
                if (now - (s.Work.Values.DefaultIfEmpty(0).Max()) > Abandon) { End(s, 2, true); AutoTest.Count("sites_abandoned"); }
                continue;
            }
            // Anyone working counts; any legendary Tool Belt on it doubles the pace (§2 synergies).
            bool builder = s.Work.Any(kv => now - kv.Value < WorkGap && Perks.Legend(kv.Key, Gear.ToolBelt));
            if (builder) Perks.Proc(Gear.ToolBelt, s.Pos);
            // Example: two workers on a wall without a Tool Belt gain (1 + 0.6) / 0.4 = 4 progress
            // per second and finish in 0.25 seconds; a legendary Tool Belt doubles that to 8.
            s.Progress += Time.deltaTime * (1f + TeamBonus * (active - 1)) * (builder ? 2f : 1f) / BuildTime(s.Type);
            if (s.Progress >= 1f)
            {
                // If the real placement fails the site ends with code 2 and the cost is returned.
                if (BuildSystem.Instance.ServerPlace(s.Type, s.Pos, s.RotY, s.Owner, s.Paid)) End(s, 1, false);
                else End(s, 2, true);
            }
            else if (now - s.LastSent > 0.1f || active != s.LastWorkers)
            {
                s.LastSent = now; s.LastWorkers = (byte)active;
                InstanceFinder.ServerManager.Broadcast(StateOf(s, 0));
            }
        }
    }

    /// <summary>
    /// End codes: 1 means placed, 2 means cancelled or failed; 0 in a snapshot means still
    /// building.
    /// </summary>
    private void End(Site s, byte how, bool refund)
    {
        _sites.Remove(s.Id);
        if (refund) Siege.Instance.ServerAddCoins(s.Paid);
        InstanceFinder.ServerManager.Broadcast(StateOf(s, how));
    }

    private static SiteState StateOf(Site s, byte end) => new()
    {
        Id = s.Id, Type = s.Type, Pos = s.Pos, RotY = s.RotY, Progress = Mathf.Clamp01(s.Progress),
        Workers = s.LastWorkers, End = end,
    };

    public int ServerSiteCount => _sites.Count;

    // ---- client: ghost + scaffolding + chips + labels ------------------------

    private readonly Dictionary<int, View> _views = new();
    private readonly List<(Transform T, Vector3 V, float Die)> _chips = new();

    private void OnSite(SiteState s)
    {
        _views.TryGetValue(s.Id, out var v);
        if (s.End != 0)
        {
            // A finished piece bursts 14 chips, a cancelled one 6.
            if (v != null) { Burst(v, s.End == 1 ? 14 : 6); Destroy(v.Root); _views.Remove(s.Id); }
            if (s.End == 2) Fx.Sound("PickupWhoosh", s.Pos, 0.5f);
            return;
        }
        if (v == null)
        {
            v = new View { Root = new GameObject("FortressSite") };
            // Ghosts live outside any scene, so scene loads do not remove them; they are cleared
            // only by end snapshots or a client restart.
            DontDestroyOnLoad(v.Root);
            v.Root.transform.position = s.Pos;
            // Ramps are tilted 45 degrees about X to match the placed piece; other pieces turn
            // only about Y.
            v.Root.transform.rotation = s.Type == PieceType.Ramp ? Quaternion.Euler(-45f, s.RotY, 0f) : Quaternion.Euler(0f, s.RotY, 0f);
            v.Model = BuildSystem.CreatePieceVisual(s.Type);
            v.Model.transform.SetParent(v.Root.transform, false);
            Models.Paint(v.Model, new Color(0.78f, 0.86f, 1f)); // DESIGN §1: lighter while building
            Scaffold(v.Root.transform, s.Type);
            _views[s.Id] = v;
        }
        // The view always takes the latest snapshot, which ClientTick reads each frame.
        v.S = s;
    }

    private void ClientTick()
    {
        float now = Time.time;
        foreach (var v in _views.Values)
        {
            float p = v.S.Progress;
            bool wall = v.S.Type == PieceType.Wall;
            // The ghost grows in height with progress, never flatter than 4 percent.
            v.Model.transform.localScale = new Vector3(1f, Mathf.Max(0.04f, p), 1f);
            // Rises only where a wall really stands; turrets keep their base offset.
            v.Model.transform.localPosition = wall ? Vector3.down * (1f - p) * 3f * 0.5f : Vector3.zero;
            if (now >= v.NextChip)
            {
                // About 14 chips per second per site, subject to the chip cap.
                v.NextChip = now + 0.07f;
                Chip(v.S.Pos + UnityEngine.Random.insideUnitSphere * 1.1f + Vector3.up * 0.3f, Catalog.IsTurret(v.S.Type));
            }
            if (now >= v.NextHammer)
            {
                // DESIGN §1: the sound of the build grinding along; turrets clank.
                v.NextHammer = now + 0.26f;
                if (Catalog.IsTurret(v.S.Type)) Fx.SoundRandom("MetallicItemImpact_V", 1, 2, v.S.Pos, 0.45f);
                else Fx.SoundRandom("WoodItemImpact_V", 1, 3, v.S.Pos, 0.45f);
            }
        }
        // Backward loop so RemoveAt does not skip entries.
        for (int i = _chips.Count - 1; i >= 0; i--)
        {
            // Chips whose object was destroyed elsewhere or whose time ran out are removed.
            var (t, vel, die) = _chips[i];
            if (!t || now > die)
            {
                if (t) Destroy(t.gameObject);
                _chips.RemoveAt(i);
                continue;
            }
            vel += Physics.gravity * Time.deltaTime;
            t.position += vel * Time.deltaTime;
            t.Rotate(400 * Time.deltaTime, 230 * Time.deltaTime, 0f);
            // Tuples are values, so the updated velocity must be written back to the list.
            _chips[i] = (t, vel, die);
        }
        DrawLabels();
    }

    private void Chip(Vector3 at, bool metal)
    {
        // Caps live chips near 80; new ones are skipped while the list is full.
        if (_chips.Count > 80) return;
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Destroy(g.GetComponent<Collider>());
        g.transform.position = at;
        g.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.06f, 0.12f);
        // Both chip materials are created once and shared by all chips.
        if (!_woodChip)
        {
            _woodChip = Models.Make(new Color(0.72f, 0.55f, 0.33f));
            _metalChip = Models.Make(new Color(0.75f, 0.75f, 0.72f));
        }
        g.GetComponent<Renderer>().sharedMaterial = metal && UnityEngine.Random.value < TeamBonus ? _metalChip : _woodChip;
        // Each chip starts with an upward speed of 2 to 4 and a sideways spread of up to 1.5 per
        // axis.
        _chips.Add((g.transform, new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(2f, 4f), UnityEngine.Random.Range(-1.5f, 1.5f)), Time.time + TeamBonus));
    }

    private void Burst(View v, int n)
    {
        for (int i = 0; i < n; i++) Chip(v.S.Pos + UnityEngine.Random.insideUnitSphere * 1.2f + Vector3.up * 0.5f, Catalog.IsTurret(v.S.Type));
    }

    private static Material _woodChip, _metalChip, _scaffold;

    // Scaffolding as bar frames sized to the piece.
    private static void Scaffold(Transform root, PieceType t)
    {
        // A 0.2 margin keeps the frame just outside the piece.
        var size = Catalog.Size(t) + new Vector3(0.2f, 0.2f, 0.2f);
        // The raise for turrets and spikes uses the catalog size plus margin, taken before the
        // turret override below.
        var up = Catalog.IsTurret(t) || t == PieceType.Spikes ? Vector3.up * size.y * 0.5f : Vector3.zero;
        void Bar(Vector3 a, Vector3 b)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(root, false);
            // Each bar is a cube centred between its two ends and stretched along the axis they
            // differ on; the other axes stay 0.06 thick.
            g.transform.localPosition = up + (a + b) * 0.5f;
            var d = b - a;
            g.transform.localScale = new Vector3(Mathf.Max(0.06f, Mathf.Abs(d.x)), Mathf.Max(0.06f, Mathf.Abs(d.y)), Mathf.Max(0.06f, Mathf.Abs(d.z)));
            g.GetComponent<Renderer>().sharedMaterial = _scaffold;
        }
        if (Catalog.IsTurret(t)) size = new Vector3(1.8f, 2f, 1.8f);
        if (!_scaffold) _scaffold = Models.Make(new Color(0.55f, 0.4f, 0.24f));
        var h = size * 0.5f;
        // Four edges at the bottom and four at the top, then four uprights at the corners: twelve
        // bars forming a box outline.
        foreach (float y in new[] { -h.y, h.y })
        {
            Bar(new Vector3(-h.x, y, -h.z), new Vector3(h.x, y, -h.z));
            Bar(new Vector3(-h.x, y, h.z), new Vector3(h.x, y, h.z));
            Bar(new Vector3(-h.x, y, -h.z), new Vector3(-h.x, y, h.z));
            Bar(new Vector3(h.x, y, -h.z), new Vector3(h.x, y, h.z));
        }
        foreach (float x in new[] { -h.x, h.x })
            foreach (float z in new[] { -h.z, h.z })
                Bar(new Vector3(x, -h.y, z), new Vector3(x, h.y, z));
    }

    // ---- UI: world labels + small ring for the local site --------------------

    private readonly List<TextMeshProUGUI> _labels = new();
    private void DrawLabels()
    {
        // Labels are pooled: the first used entries are reused in order and the rest are hidden
        // after the loop.
        int used = 0;
        var cam = GameInfo.CurCamera;
        if (cam && Hud.Font)
            foreach (var v in _views.Values)
            {
                // The site being worked locally shows in the ring instead of a floating label.
                if (LocalWorking && v.S.Id == _localSite) continue;
                var at = v.S.Pos + Vector3.up * (v.S.Type == PieceType.Wall ? 2f : 2.3f);
                // Labels appear only within 30 units of the camera and only in front of it.
                if ((at - cam.transform.position).sqrMagnitude > 900f) continue;
                var s = cam.WorldToScreenPoint(at);
                if (s.z < 0) continue;
                if (used >= _labels.Count)
                    _labels.Add(Hud.Label(Hud.Root, "", 22, anchor: new Vector2(0.5f, 0.5f)));
                var tl = _labels[used++];
                tl.gameObject.SetActive(true);
                // Anchors the label at the site's normalized screen position.
                tl.rectTransform.anchorMin = tl.rectTransform.anchorMax = new Vector2(s.x / Screen.width, s.y / Screen.height);
                tl.rectTransform.anchoredPosition = Vector2.zero;
                // the crew's pace bonus shows right on the site for everybody (DESIGN §1)
                string boost = v.S.Workers > 1 ? $"  <color={Hud.Hex(Hud.Good)}>×{1 + TeamBonus * (v.S.Workers - 1):0.#}</color>" : "";
                tl.text = L10n.T("siteLabel", Mathf.RoundToInt(v.S.Progress * 100f)) + boost;
            }
        for (int i = used; i < _labels.Count; i++) if (_labels[i]) _labels[i].gameObject.SetActive(false);
        // The ring follows the site matched in Work when its view exists.
        if (LocalWorking && _views.TryGetValue(_localSite, out var s1))
            Hud.Ring(s1.S.Progress, L10n.T("siteLabel", Mathf.RoundToInt(s1.S.Progress * 100f)));
        else if (LocalWorking && _views.Count > 0)
        {
            // Just started: the nearest site to us is what we're holding.
            var near = _views.Values.OrderBy(v => (v.S.Pos - (Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero)).sqrMagnitude).FirstOrDefault();
            if (near != null) { _localSite = near.S.Id; Hud.Ring(near.S.Progress, L10n.T("siteLabel", Mathf.RoundToInt(near.S.Progress * 100f))); }
        }
    }

    private void ClearViews()
    {
        // Roots may already be gone, so each is checked before destroying.
        foreach (var v in _views.Values) if (v.Root) Destroy(v.Root);
        _views.Clear();
    }

    private class Site
    {
        /// <summary>
        /// Owner and Paid are passed to the real placement, and Paid is returned on refund.
        /// </summary>
        public int Id, Owner, Paid;
        public PieceType Type;
        public Vector3 Pos;
        public float RotY, Progress, LastSent;
        public byte LastWorkers;
        /// <summary>
        /// Player ObjectId to that player's latest work time on this site.
        /// </summary>
        public readonly Dictionary<int, float> Work = new();
    }
    private class View
    {
        public SiteState S;
        public GameObject Root, Model;
        /// <summary>
        /// Times at which the next chip and the next hammer sound are due.
        /// </summary>
        public float NextChip, NextHammer;
    }
}
