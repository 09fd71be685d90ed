/*
 * Draws the client-side weapon visuals and the held net. AnimateViews runs each frame: it moves
 * the beams, sweeps pooled tracer rounds along their lines, and flies each shark view through a
 * leap and then a pursuit with foam wakes. GatlingViews spins the barrel of every held Gatling,
 * using local heat for the local player and decaying remote heat for everyone else. UpdateNetView
 * and NetHud read FortressNet.Instance.ClientNet each tick to size, sag and fill the camera-held
 * net and to refresh its readout; OnScoop and AddCatch add the cosmetic fish. ClearViews tears
 * down beams, sharks and effects and puts the net away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization;
using UnityEngine.UI;
using TMPro;

namespace BranoVo;

public partial class Weapons : MonoBehaviour {
    readonly Dictionary<int, float> _nextSuck = new Dictionary<int, float>();
    readonly Dictionary<int, float> _nextSuckFx = new Dictionary<int, float>();
    readonly Dictionary<Transform, (byte, Transform)> _chambers = new Dictionary<Transform, (byte, Transform)>();
    int _coneHalf = -1;
    readonly Dictionary<(int, Gear), Gun> _guns = new Dictionary<(int, Gear), Gun>();
    readonly List<Cloud> _clouds = new List<Cloud>();
    readonly Dictionary<Creature, float> _bubbleDamage = new Dictionary<Creature, float>();
    readonly Dictionary<Creature, Poison> _poison = new Dictionary<Creature, Poison>();
    readonly List<Vortex> _vortices = new List<Vortex>();
    readonly List<Shark> _sharks = new List<Shark>();
    readonly List<Jelly> _jellies = new List<Jelly>();
    readonly Dictionary<Creature, float> _netted = new Dictionary<Creature, float>();
    readonly Dictionary<int, Item> _hooked = new Dictionary<int, Item>();
    readonly List<Fling> _flung = new List<Fling>();
    int _nextShark = 1;
    readonly Dictionary<Creature, float> _wet = new Dictionary<Creature, float>();
    readonly List<Renderer> _hidden = new List<Renderer>();
    readonly Dictionary<Gear, (float HeatN, float Until, float Cool, int Ammo, bool Infinite)> _mine = new Dictionary<Gear, (float HeatN, float Until, float Cool, int Ammo, bool Infinite)>();
    float _reloadAt = -1f;
    float _hudShownAt = -10f;
    readonly Dictionary<int, BeamView> _beams = new Dictionary<int, BeamView>();
    readonly Dictionary<int, SharkView> _sharkViews = new Dictionary<int, SharkView>();
    readonly List<GasShown> _gasShown = new List<GasShown>();
    /// <summary>
    /// A ring pool of tracer rounds. Bullet reuses slots once MaxBullets exist, and AnimateBullets
    /// deactivates each round when its sweep ends.
    /// </summary>
    readonly List<Shot> _shots = new List<Shot>();
    /// <summary>
    /// Last heat reported for each remote player, keyed by ObjectId, with the time it was seen.
    /// GatlingViews subtracts elapsed time divided by 1.5 s, so these values decay without further
    /// updates.
    /// </summary>
    readonly Dictionary<int, (float heat, float seenAt)> _spins = new Dictionary<int, (float heat, float seenAt)>();
    /// <summary>
    /// Cosmetic fish in the net. The mesh is non-null only when AddCatch baked it, and then
    /// DropCatch destroys it together with the object.
    /// </summary>
    readonly List<(GameObject, Mesh)> _catch = new List<(GameObject, Mesh)>();

    // Pooled tracer rounds: a fresh one until MaxBullets, then the next one in the ring.
    void Bullet(Vector3 a, Vector3 b) {
        Shot s;
        // While the pool is short, each call builds a fresh emissive cylinder. After that the
        // index wraps modulo MaxBullets, so a round still in flight can be taken over and
        // restarted.
        if (_shots.Count < MaxBullets) {
            var t = WeaponFx.Piece(WeaponFx.Cyl, WeaponFx.Emissive("GatlingBullet", new Color(1f, 0.82f, 0.4f), 6f));
            // Pooled rounds survive scene loads. AnimateBullets still skips any whose transform
            // has been destroyed.
            UnityEngine.Object.DontDestroyOnLoad(t.gameObject);
            _shots.Add(s = new Shot { T = t });
        } else s = _shots[_nextShot = (_nextShot + 1) % MaxBullets];
        s.A = a; s.B = b; s.Start = Time.time;
        s.T.gameObject.SetActive(true);
    }

    void AnimateBullets(float now) {
        foreach (var s in _shots) {
            if (!s.T || !s.T.gameObject.activeSelf) continue;
            var d = s.B - s.A;
            float len = d.magnitude;
            // Example: with len 10 and head 6, tail is 3.5, so the cylinder starts 3.5 along A→B
            // and is 2.5 long. Once head reaches 12.5, tail passes len and the round is switched
            // off.
            float head = (now - s.Start) * BulletSpeed;               // the head sweeps end to end
            float tail = Mathf.Max(0, head - 2.5f);                   // a short trail behind it
            if (tail >= len) { s.T.gameObject.SetActive(false); continue; }              // spent
            // The Max guard avoids a divide by zero on a zero-length shot, and its up axis then
            // defaults to world up.
            s.T.SetPositionAndRotation(s.A + d / Mathf.Max(1e-4f, len) * tail, Quaternion.FromToRotation(Vector3.up, len > 1e-4f ? d : Vector3.up));
            s.T.localScale = new Vector3(0.035f, Mathf.Max(0.01f, Mathf.Min(len, head) - tail), 0.035f);
        }
    }

    // Feel of a Gatling is a stream, not a laser: each round leaves its own barrel along a
    // jittered line, on its own timing.
    IEnumerator GatlingVolley(Vector3 from, Vector3 to, int count) {
        // At most 12 rounds fire, but barrels keeps the raw count (at least 1) for the offsets. A
        // count of 0 still fires one round from a single barrel.
        int n = Mathf.Clamp(count, 1, 12), barrels = Mathf.Max(1, count);
        for (int i = 0; i < n; i++) {
            var off = GatlingOffset(i, barrels, to - from);
            // Each impact point is scattered within 0.35 of the target.
            Bullet(from + off, to + UnityEngine.Random.insideUnitSphere * 0.35f);
            // About half the rounds wait one frame and the rest wait up to 0.05 s, which keeps the
            // spacing uneven.
            if (UnityEngine.Random.value < 0.5f) yield return null; else yield return new WaitForSeconds(UnityEngine.Random.value * 0.05f);
        }
    }

    // ---- client views ---------------------------------------------------------------------------

    // Gatling spin: the local spin ramps up while firing and winds down over 1.5 s; everyone
    // else's decays from the last heat seen.
    void GatlingViews(bool firing) {
        float dt = Time.deltaTime;
        var vault = Loot.Instance ? Loot.Instance.ClientVault : null;
        // The spin-up time is 2 s minus the trait bonus for the local player's Gatling mod,
        // never below 0.15 s. With no vault the mod is 0. Example: a bonus of 0.5 gives 1.5 s, so
        // _mySpin rises by dt/1.5 each frame.
        float time = Mathf.Max(0.15f, 2f - WeaponMods.TraitAdd(Gear.Gatling, vault != null ? vault.ModOf(Loot.MyKey, Gear.Gatling, 2) : 0));
        // Winding down from full always takes 1.5 s, whatever the spin-up time.
        _mySpin = firing ? Mathf.Min(1f, _mySpin + dt / time) : Mathf.Max(0f, _mySpin - dt / 1.5f);
        foreach (var p in PlayerManager.Players) {
            var o = p && p.Holding ? p.Holding.HeldItem : null;
            // Skips players holding nothing, a non-weapon or another gear, as well as models
            // without a GatlingSpin child.
            if (!WeaponItems.Is(o, out var gear, out _) || gear != Gear.Gatling) continue;
            var m = WeaponItems.ModelOf(o);
            var cf = m != null ? m.Find("GatlingSpin") : null;
            if (cf == null) continue;
            // Example for a remote player: heat 0.9 seen 0.6 s ago gives 0.9 − 0.4 = 0.5. Players
            // with no entry don't spin.
            float sp = p == Player.LocalPlayer ? _mySpin
                : _spins.TryGetValue(p.ObjectId, out var w) ? Mathf.Max(0f, w.heat - (Time.time - w.seenAt) / 1.5f) : 0f;
            // At full heat the barrel turns 1100 degrees per second about its local z axis.
            if (sp > 0) cf.Rotate(0, 0, sp * 1100f * dt, Space.Self);
        }
    }

    void AnimateViews() {
        float t = Time.time;
        AnimateBeams(t);
        AnimateBullets(t);
        // Wake foam is throttled to one emission frame every 0.04 s, shared by all sharks.
        bool wake = t >= _nextWake;
        if (wake) _nextWake = t + 0.04f;

        // The loop runs over a copy because entries are removed inside it.
        foreach (var kv in _sharkViews.ToList()) {
            var v = kv.Value; var tr = v.T;
            // A view is dropped, and its object destroyed, once its transform is gone or it has
            // gone 2 s without being seen.
            if (!tr || t - v.Seen > 2f) { if (tr) UnityEngine.Object.Destroy(tr.gameObject); _sharkViews.Remove(kv.Key); continue; }

            // The first 0.55 s after Born is the leap; a bite lasts while BiteUntil is still
            // ahead.
            bool leap = t - v.Born < 0.55f, bite = t < v.BiteUntil;
            if (leap) {
                // The leap: a fast arc from where it jumped to where it lands.
                float k = Mathf.Clamp01((t - v.Born) / 0.55f);
                // The arc rises above the landing height by sin(kπ)·SharkReach, peaking at the
                // full SharkReach when k is 0.5.
                var p = Vector3.Lerp(v.JumpFrom, v.JumpTo, k); p.y = v.JumpTo.y + Mathf.Sin(k * Mathf.PI) * SharkReach;
                tr.position = p;
                var hop = (v.JumpTo - v.JumpFrom).Flat();
                // The shark starts pitched 55 degrees about x and levels out as k reaches 1.
                // Near-vertical hops keep their previous heading.
                if (hop.sqrMagnitude > 0.01f) tr.rotation = Quaternion.LookRotation(hop) * Quaternion.Euler(-55f * (1f - k), 0, 0);
                if (wake) WeaponFx.Emit(WeaponFx.Foam, p + UnityEngine.Random.insideUnitSphere * 0.4f, 3, Vector3.up);
            } else {
                // Pursues at data pace 7, 1.5x.
                var np = Vector3.MoveTowards(tr.position, v.Pos, Time.deltaTime * 7f * 1.5f);
                // The shark rides 0.1 above the higher of the water surface and its data height.
                // The 0.06 bob is phased by the key so that sharks don't bob in step.
                np.y = Mathf.Max(WaterManager.GetWaterHeight(np), v.Pos.y) + 0.1f + Mathf.Sin(t * 3f + kv.Key) * 0.06f;
                if (bite) {                   // shove it nose first at the current thing it is eating
                    var d = (v.Face - np).Flat();
                    if (d.sqrMagnitude > 0.01f) np += d.normalized * 0.55f;   // a visible lunge
                    np.y += 0.35f;
                }
                var move = np - tr.position; bool swam = move.sqrMagnitude > 0.00001f;
                tr.position = np;
                var look = (v.Face - np).Flat();
                // The shark turns toward Face, faster while biting (14 against 6) and tilted 22
                // degrees about x during a bite.
                if (look.sqrMagnitude > 0.01f) tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.LookRotation(look) * (bite ? Quaternion.Euler(-22f, 0, 0) : Quaternion.identity), Time.deltaTime * (bite ? 14f : 6f));
                // Foam appears only on wake frames, and only when the shark actually moved or is
                // biting.
                if (wake && (swam || bite)) {
                    var back = -tr.forward; var side = tr.right;
                    for (int s = -1; s <= 1; s += 2) // a wake either side of the tail
                        WeaponFx.Emit(WeaponFx.Foam, np + back * 0.6f + side * s * 0.3f, 1, default,
                            null, UnityEngine.Random.Range(0.4f, 0.7f), (back * 0.8f + side * s) * 1.6f, 1.1f);
                    if (bite) WeaponFx.Emit(WeaponFx.Drops, np + tr.forward * 1.2f, 6, Vector3.up);       // the bite, at its mouth
                    if (UnityEngine.Random.value < 0.35f) WeaponFx.Emit(WeaponFx.Drops, np + tr.forward * 0.9f, 2, Vector3.up + side * UnityEngine.Random.Range(-1f, 1f));   // dripping off it
                }
            }
        }
    }

    void ClearViews() {
        // Each beam's Beam, Core and Hit objects are destroyed before the map is cleared.
        foreach (var b in _beams.Values) foreach (var t in new[] { b.Beam, b.Core, b.Hit }) if (t) UnityEngine.Object.Destroy(t.gameObject);
        _beams.Clear();
        foreach (var v in _sharkViews.Values) if (v.T) UnityEngine.Object.Destroy(v.T.gameObject);
        _sharkViews.Clear();
        if (WeaponFx.Instance) WeaponFx.Instance.Clear();
        // The net is put away along with the other views.
        Holster(false);
    }

    // ---- the net -------------------------------------------------------------------------------

    void UpdateNetView() {
        var cam = GameInfo.CurCamera;
        if (!cam) return;
        if (!_netView) BuildNetView();
        // When the camera changes, the net is moved under the new one; passing false keeps the
        // net's local pose.
        if (_netView.transform.parent != cam.transform) _netView.transform.SetParent(cam.transform, false);
        _netView.SetActive(true);
        // Without a FortressNet instance the view shows an empty net of capacity 5.
        var (used, cap, tier) = FortressNet.Instance ? FortressNet.Instance.ClientNet : (0, 5, 0);
        // Example: if cap is at least Capacity[2], step is 2 and the hoop is drawn at 1.4 times
        // its size.
        int step = cap >= FortressNet.Capacity[2] ? 2 : cap >= FortressNet.Capacity[1] ? 1 : 0;   // tier = hoop size
        // A zero capacity counts as empty rather than dividing by zero.
        float fill = cap > 0 ? Mathf.Clamp01((float)used / cap) : 0;              // = sag
        _netView.transform.localScale = Vector3.one * (1f + 0.2f * step);
        // A full net stretches the bag to 1.4 times its length and 1.08 times its width. Scaling
        // the pivot makes the bag stretch from the hoop.
        _bag.localScale = new Vector3(1f + 0.08f * fill, 1f + 0.4f * fill, 1f + 0.08f * fill);

        // Occupants: one cosmetic fish per caught one, up to 12.
        while (_catch.Count > used) DropCatch(_catch.Count - 1);
        while (_catch.Count < Mathf.Min(used, 12)) AddCatch(null);

        // Swing back toward the pose; jiggle at rest.
        _swing = Mathf.MoveTowards(_swing, 0, Time.deltaTime * 3.2f);
        // _swing falls from 1 to 0 in about 0.31 s (1/3.2). dip = sin(swing·π) goes 0 → 1 → 0 over
        // that time, so the dip peaks mid-swing.
        float dip = Mathf.Sin(_swing * Mathf.PI), idle = Mathf.Sin(Time.time * 2.2f) * 0.006f;
        // At peak dip the net drops 0.12 and is pushed forward by GatlingFloor.
        _netView.transform.localPosition = new Vector3(0.3f, -0.3f + idle - dip * 0.12f, 0.45f + dip * GatlingFloor);
        // At mid-swing the net pitches up to 55 degrees beyond its resting −10.
        _netView.transform.localRotation = Quaternion.Euler(-10f + dip * 55f, -12f, 0);
    }

    void BuildNetView() {
        _netView = new GameObject("FortressNetView");
        UnityEngine.Object.DontDestroyOnLoad(_netView);
        // HandNet with the ring up so it reads as a flat hoop in the right hand.
        Models.Attach("HandNet", _netView.transform, new Vector3(0.05f, 0.05f, 0.8f), new Vector3(0, 0, 0.4f), shadows: false);
        // The bag is created first and later moved under the pivot.
        var bag = Models.Attach("HandNetBag", _netView.transform, new Vector3(0.4f, 0.4f, 0.35f), new Vector3(0, -0.3f, 0.9f), shadows: false);
        // The bag hangs below the hoop: a pivot on the rim frame with the bag under it, rotated so it
        // hangs along NetHang.
        _bag = new GameObject("Bag").transform;
        _bag.SetParent(_netView.transform, false);
        _bag.localPosition = NetHoop;
        _bag.localRotation = Quaternion.FromToRotation(Vector3.down, NetHang);
        // Because the world pose is kept, the bag stays where it was attached, and later scaling
        // of _bag stretches it about the hoop point.
        bag.transform.SetParent(_bag, true);
        _contents = new GameObject("Catch").transform;
        _contents.SetParent(_netView.transform, false);
        // The catch sits 0.22 down the hang axis and shares the bag's rotation.
        _contents.localPosition = NetHoop + NetHang * 0.22f;   // strung along the bag's axis
        _contents.localRotation = _bag.localRotation;
        // None of the net's renderers cast shadows.
        foreach (var r in _netView.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.Off;
    }

    // One scoop: a copy of the caught fish's own model mounted in the bag, or a stock fish when
    // there is none.
    void AddCatch(Transform source) {
        // Nothing is added before the net is built or once it holds 12 fish, so extra catches are
        // silently ignored.
        if (!_contents || _catch.Count >= 12) return;
        var go = new GameObject("Fish");
        go.transform.SetParent(_contents, false);
        Mesh baked = null;
        var skin = source ? source.GetComponentInChildren<SkinnedMeshRenderer>() : null;
        // A MeshFilter is looked for only when there is no skinned renderer.
        var mf = source && !skin ? source.GetComponentInChildren<MeshFilter>() : null;
        if (skin) {                                    // skinned fish are baked to a plain mesh
            // The baked mesh belongs to this view and is stored in _catch so that DropCatch can
            // destroy it. Shared meshes are stored as null and left alone.
            baked = new Mesh(); skin.BakeMesh(baked);
            Mount(go, baked, skin.sharedMaterials);
        } else if (mf && mf.sharedMesh && mf.GetComponent<MeshRenderer>())
            Mount(go, mf.sharedMesh, mf.GetComponent<MeshRenderer>().sharedMaterials);
        else
            Models.Attach("NetFish", go.transform, new Vector3(0.06f, 0.05f, 0.2f), default, shadows: false);
        // Spread along the hoop's radius (golden-angle steps so no two lie together).
        int k = _catch.Count; float ang = k * 137.5f * Mathf.Deg2Rad, rad = 0.02f + 0.01f * k;
        // Example: at k = 3 the angle is 412.5° (52.5° once wrapped), the radius 0.05 and the
        // height −0.024. Each later fish sits 0.022 higher and a little further out.
        go.transform.localPosition = new Vector3(Mathf.Cos(ang) * rad, -0.09f + 0.022f * k, Mathf.Sin(ang) * rad);
        go.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(70f, 110f));
        foreach (var r in go.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.Off;
        _catch.Add((go, baked));
    }

    static void Mount(GameObject go, Mesh mesh, Material[] mats) {
        var cm = new GameObject("Mesh"); cm.transform.SetParent(go.transform, false);
        cm.AddComponent<MeshFilter>().sharedMesh = mesh;
        cm.AddComponent<MeshRenderer>().sharedMaterials = mats;
        var b = mesh.bounds;   // self-scaled: big fish fit the net, sardines don't vanish
        // The largest side is scaled to 0.18. Example: a 1.2 m fish gets 0.15 and a 0.05 m sardine
        // gets 3.6. The 0.01 floor caps the scale for degenerate meshes.
        float s = 0.18f / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.y, b.size.z));
        cm.transform.localScale = Vector3.one * s;
        // Offsetting by the scaled bounds center puts the mesh's middle on the fish's origin.
        cm.transform.localPosition = -b.center * s;
    }

    void DropCatch(int i) {
        var (go, mesh) = _catch[i];
        if (go) UnityEngine.Object.Destroy(go);
        if (mesh) UnityEngine.Object.Destroy(mesh);
        _catch.RemoveAt(i);
    }

    // Clicking while the net is out swings it down: a dip, a whoosh, and the swing sent on.
    void HandleNetMouse() {
        var m = Mouse.current;
        // A swing needs a fresh left press this frame with the cursor locked and chat closed.
        if (m == null || !m.leftButton.wasPressedThisFrame || Cursor.lockState != CursorLockMode.Locked || ChatManager.IsTyping) return;
        // Swings are limited to one every 0.45 s.
        if (Time.time < _nextSwing) return;
        // Setting _swing to 1 starts the dip that UpdateNetView plays out.
        _nextSwing = Time.time + 0.45f; _swing = 1f;
        Fx.Sound("PunchSwoosh", Player.LocalPlayer.Transform.position, 0.6f);
        var cam = GameInfo.CurCamera;
        // Nothing is sent without a started client or a camera, but the sound still plays.
        if (cam && InstanceFinder.IsClientStarted)
            // Broadcast: swings render for everyone through the server relay.
            InstanceFinder.ClientManager.Broadcast(new NetSwing { Origin = cam.transform.position, Dir = cam.transform.forward });
    }

    // The post-yank FxEvent (Who = yanker's id).
    public bool OnScoop(FxEvent e) {
        // It returns false for events about other players, so those are not taken as handled here.
        if (!Player.LocalPlayer || e.Who != Player.LocalPlayer.ObjectId) return false;
        if (!NetOut || !_contents) return false;    // removed mid-yank
        // If FishView finds no model, AddCatch falls back to the stock fish.
        AddCatch(FishView(e.PieceId));
        return true;
    }

    // ---- HUD ------------------------------------------------------------------------------------

    // The net's readout: count, cap, gold and keys, refreshed every tick.
    void NetHud() {
        // The third value of ClientNet is read as gold. Without an instance the HUD shows 0/5 and
        // $0.
        var (used, cap, gold) = FortressNet.Instance ? FortressNet.Instance.ClientNet : (0, 5, 0);
        string line = Hud.Keys($"<b>{L10n.T("netTitle")}</b> {used}/{cap}  <color={Hud.Hex(Hud.Gold)}>${gold}</color>　{L10n.T("netKeys", NetKey.Value)}");
        // The box is measured and resized only when the text changes: at least 460 wide, or the
        // text width plus 48, and HudPic is then added.
        if (_hudText.text != line) {
            _hudText.text = line;
            _hud.rectTransform.sizeDelta = new Vector2(Mathf.Max(460f, _hudText.GetPreferredValues(line).x + 48f) + HudPic, 70f);
        }
        // Fill = caught/cap, shown as bad once full.
        float f = cap > 0 ? (float)used / cap : 0;
        // Example: at 5/5 the bar is full and drawn in the Bad color; a zero capacity shows an
        // empty bar in that color.
        _hudBar.Set(f, used >= cap ? Hud.Bad : Hud.Accent);
    }

    // Counts and distances of the live clouds, poisons, sharks and vortices, in one line.
    public string DebugState(Vector3 at) =>
        $"clouds {_clouds.Count} [{string.Join(", ", _clouds.Select(c => $"{VecExt.Flat(c.At - at).magnitude:F1}m"))}], " +
        $"poisoned {_poison.Count} [{string.Join(", ", _poison.Values.Select(p => p.Stacks))}], " +
        $"sharks {_sharks.Count} [{string.Join(", ", _sharks.Select(s => $"{VecExt.Flat(s.Pos - at).magnitude:F1}m from, {VecExt.Flat(s.Pos - (FortressIsland.Instance ? FortressIsland.Instance.Center : Vector3.zero)).magnitude:F1}m out"))}], " +
        $"vortices {_vortices.Count}";

    public void DebugNet(bool on) { if (on) Draw(true); else Holster(true); }
    public void DebugForgetHeld() => _heldModelOf = null;

    /// <summary>
    /// Only active objects are switched off, so objects that are already hidden are left untouched.
    /// </summary>
    internal static void HideAll(params Transform[] ts) {
        foreach (var t in ts)
            if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
    }

    class Gun {
        public Gear Gear;
        public float ReadyAt;
        public float Heat;
        public float RampStart;
        public float NextState;
        public float NumberDmg;
        public float NextNumber;
        public float Rounds;
        public bool Overheated;
        public bool Reloading;
        public float LastTick = -10f;
        public int Loaded = -1;
    }

    class Cloud {
        public Vector3 At;
        public float Radius;
        public float Until;
        public float Dps;
        public int Owner;
        public bool Legend;
    }

    class Poison {
        public int Stacks;
        public int Owner;
        public float Until;
        public float NextStack;
        public float Dps;
        public float NextNumber;
        public bool Legend;
    }

    class Vortex {
        public Vector3 At;
        public float Until;
        public float Dps;
        public float NextNumber;
        public float NumberDmg;
        public int Owner;
        public bool Legend;
    }

    class Shark {
        public int Id;
        public int Owner;
        public Vector3 Home;
        public Vector3 Pos;
        public Vector3 Face;
        public float Until;
        public float Landed;
        public float NextBite;
        public float Dmg;
        public float Sight = 14f;
        public float Size = 1.85f;
    }

    class Jelly {
        public Vector3 At;
        public float Radius;
        public float Until;
        public float Dps;
        public float NextNumber;
        public float NumberDmg;
        public int Owner;
        public bool Legend;
    }

    class Fling {
        public Item Item;
        public Player By;
        public float Dmg;
        public float Until;
        public int Left;
        public readonly HashSet<Creature> Hit = new HashSet<Creature>();
    }

    class BeamView {
        public Transform Beam;
        public Transform Core;
        public Transform Hit;
        public Transform HaloIn;
        public Transform HaloOut;
        public Transform[] Streaks;
        public Transform[] Bands;
        public Material Sheath;
        public Material Glow;
        public Material HaloInMat;
        public Material HaloOutMat;
        public Material[] BandMats;
        public Vector3 A;
        public Vector3 B;
        public float Width;
        public float Until;
        public float NextFlash;
        public float NextSmoke;
        public float Heat;
        public Func<Vector3> Muzzle;
    }

    class SharkView {
        public Transform T;
        public Vector3 Pos;
        public Vector3 Face;
        public Vector3 JumpFrom;
        public Vector3 JumpTo;
        public float Born;
        public float Seen;
        public float BiteUntil;
    }

    class GasShown {
        public Vector3 At;
        public float Radius;
        public float Until;
        public bool Burst;
    }

    class Shot {
        public Transform T;
        public Vector3 A;
        public Vector3 B;
        public float Start;
    }
}
