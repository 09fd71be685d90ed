/*
 * Draws the client-side weapon effects each frame: pooled gatling tracers, spinning gatling
 * barrels, shark models gliding along the water, and the hand-held fishing net with its carried
 * fish and HUD readout. GatlingVolley feeds tracers into the _shots pool through Bullet, and
 * AnimateViews moves beams, tracers and sharks each frame. UpdateNetView builds the net on first
 * use, parents it to the camera, and resizes it from the client's net data. It also keeps _catch
 * in step with the carried count through AddCatch and DropCatch, while OnScoop adds a fish shaped
 * like the scooped piece. ClearViews destroys the beams and sharks and clears the pooled effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{

    /// <summary>The client's half: a shark appearing at the origin and swimming for the aim, then diving away.</summary>

    private void Bullet(Vector3 a, Vector3 b)
    {
        // Tracers are pooled: new ones are made until MaxBullets exist, and after that they are
        // reused round-robin. _nextShot advances before indexing, so a reused tracer may still be
        // in flight and simply restarts from the new origin.
        Shot s;
        if (_shots.Count < MaxBullets)
        {
            s = new Shot
            {
                T = WeaponFx.Piece(WeaponFx.Cyl, WeaponFx.Emissive("GatlingBullet",
                    new Color(1f, .82f, BoomerangSlow), 6f), null)
            };
            // Pooled tracers persist across scene loads, because _shots keeps referring to them.
            DontDestroyOnLoad(s.T.gameObject);
            _shots.Add(s);
        }
        else s = _shots[_nextShot = (_nextShot + 1) % MaxBullets];
        // Resetting Start restarts the streak animation that AnimateBullets computes from elapsed
        // time.
        s.A = a; s.B = b; s.Start = Time.time;
        s.T.gameObject.SetActive(true);
    }

    private void AnimateBullets(float now)
    {
        foreach (Shot s in _shots)
        {
            if (!s.T || !s.T.gameObject.activeSelf) continue;
            Vector3 path = s.B - s.A;
            float length = path.magnitude;
            // The head advances at BulletSpeed and the tail trails 2.5 units behind, clamped at
            // the origin. On a 10-unit path the tracer hides once the tail reaches 10.
            float head = (now - s.Start) * BulletSpeed;
            float tail = Mathf.Max(0f, head - 2.5f);
            if (tail >= length)
            {
                s.T.gameObject.SetActive(false);
                continue;
            }
            // The streak starts at the tail point, and the length floor avoids dividing by zero.
            // The rotation turns the cylinder's up axis along the path, falling back to up for a
            // zero-length path.
            s.T.SetPositionAndRotation(s.A + path / Mathf.Max(0.0001f, length) * tail,
                Quaternion.FromToRotation(Vector3.up, length > 0.0001f ? path : Vector3.up));
            // The Y scale is the visible streak length, with the head clamped to the path end. On
            // a 10-unit path: head 4 gives tail 1.5 and scale 2.5; head 11 gives tail 8.5 and
            // scale 1.5.
            s.T.localScale = new Vector3(0.035f, Mathf.Max(0.01f, Mathf.Min(length, head) - tail), 0.035f);
        }
    }

    private IEnumerator GatlingVolley(Vector3 from, Vector3 to, int count)
    {
        // At most 12 tracers are fired, but barrels keeps the unclamped count. With count 20,
        // shots 0 to 11 are spread as if there were 20 barrels.
        int n = Mathf.Clamp(count, 1, 12);
        int barrels = Mathf.Max(1, count);
        for (int i = 0; i < n; i++)
        {
            // Each target is jittered within a 0.35-unit sphere so the tracers fan out.
            Bullet(from + GatlingOffset(i, barrels, to - from),
                to + UnityEngine.Random.insideUnitSphere * 0.35f);
            // Half the shots wait one frame; the rest wait a random 0 to 0.05 seconds.
            if (UnityEngine.Random.value < 0.5f) yield return null;         // the very next frame
            else yield return new WaitForSeconds(UnityEngine.Random.value * 0.05f);
        }
    }

    private void GatlingViews(bool firing)
    {
        float dt = Time.deltaTime;
        Gear gear; Rarity carriedRarity;
        VaultData me = Loot.Instance ? Loot.Instance.ClientVault : null;
        // Interval is the time in seconds to reach full spin: 2 minus the spin trait bonus, with a
        // floor of 0.15. A bonus of 0.5 gives 1.5 seconds.
        float interval = Mathf.Max(0.15f, 2f - WeaponMods.TraitAdd(Gear.GatlingSpin,
            me != null ? me.ModOf(Loot.MyKey, Gear.Gatling, 2) : 0));
        // _mySpin stays within 0 to 1. It rises while firing and decays over 1.5 seconds
        // otherwise.
        _mySpin = firing ? Mathf.Min(1f, _mySpin + dt / interval) : Mathf.Max(0f, _mySpin - dt / 1.5f);
        foreach (Player p in PlayerManager.Players)
        {
            if (!p || !p.Holding || !WeaponItems.Is(p.Holding.HeldItem, out gear, out carriedRarity)
                || gear != Gear.Gatling) continue;
            Transform model = WeaponItems.ModelOf(p.Holding.HeldItem);
            if (model is null) continue;        // not built yet, so there is nothing to spin
            Transform spin = model.Find("GatlingSpin");
            if (spin is null) continue;
            // Remote players use their last recorded spin, decayed at the same 1.5-second rate
            // since it was recorded. Players with no record get 0.
            float sp = p == Player.LocalPlayer ? _mySpin
                : _spins.TryGetValue(p.ObjectId, out var rec)
                    ? Mathf.Max(0f, rec.Spin - (Time.time - rec.At) / 1.5f) : 0f;
            // Full spin turns the barrels 1100 degrees per second about their local Z axis.
            if (sp > 0f)
                spin.Rotate(0f, 0f, sp * 1100f * dt, Space.Self);
        }
    }

    private void AnimateViews()
    {
        float now = Time.time;
        AnimateBeams(now);
        AnimateBullets(now);
        // Wake effects are throttled to one burst per 0.04 seconds, at most 25 per second.
        bool wake = now >= _nextWake;
        if (wake) _nextWake = now + 0.04f;
        // The loop walks a copy so entries can be removed from _sharkViews during it.
        foreach (var kv in _sharkViews.ToList())
        {
            (Transform t, Vector3 to, Vector3 aim, float t0) = kv.Value;
            // A shark model lasts at most 2 seconds, and its entry is also dropped if its
            // transform was destroyed.
            if (!t || now - t0 > 2f)
            {
                if (t) Destroy(t.gameObject);
                _sharkViews.Remove(kv.Key);
                continue;
            }
            // The shark moves toward its target at 10.5 units per second.
            Vector3 pos = Vector3.MoveTowards(t.position, to, Time.deltaTime * 7f * 1.5f);
            // Height is pinned 0.1 above the water surface. The ±0.06 bob is phase-shifted by the
            // key so sharks do not bob in unison.
            pos.y = WaterManager.GetWaterHeight(pos) + 0.1f + Mathf.Sin(now * 3f + kv.Key) * .06f;
            Vector3 step = pos - t.position;
            t.position = pos;
            Vector3 forward = (aim - pos).Flat();
            // Turning is skipped for a near-zero direction so LookRotation never gets a zero
            // vector. Otherwise the shark eases toward the aim at rate 6 per second.
            if (forward.sqrMagnitude > 0.01f)
                t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(forward), Time.deltaTime * 6f);
            // Foam appears only on a wake tick and only if the shark actually moved this frame.
            if (wake && step.sqrMagnitude > 1e-5f)
            {
                Vector3 aft = -t.forward, alongside = t.right;
                // Side runs -1 then +1, giving one foam puff behind each flank.
                for (int side = -1; side <= 1; side += 2)
                    WeaponFx.Emit(WeaponFx.Foam, pos + aft * .6f + alongside * side * .3f, 1,
                        Vector3.zero, null, UnityEngine.Random.Range(BoomerangSlow, 0.7f),
                        (aft * .8f + alongside * side) * 1.6f, ClawAim);
                // Spray appears on roughly 35% of wake ticks.
                if (UnityEngine.Random.value < 0.35f)
                    WeaponFx.Emit(WeaponFx.Drops, pos + t.forward * .9f, 2,
                        Vector3.up + alongside * UnityEngine.Random.Range(-1f, 1f));
            }
        }
    }

    /// <summary>Drops the beams, the sharks and the pooled effects, and stows the net.</summary>
    private void ClearViews()
    {
        // Each beam owns three transforms, and all are destroyed.
        foreach (var b in _beams.Values) foreach (Transform t in new[] { b.Beam, b.Core, b.Hit })
                if (t) Destroy(t.gameObject);
        _beams.Clear();
        foreach ((Transform t, _, _, _) in _sharkViews.Values) if (t) Destroy(t.gameObject);
        _sharkViews.Clear();
        if (WeaponFx.Instance) WeaponFx.Instance.Clear();
        Holster(false);
    }

    /// <summary>The fishing net in hand, attached to the camera and sized and filled by the carried catch.</summary>
    private void UpdateNetView()
    {
        var cam = GameInfo.CurCamera;
        if (!cam) return;
        if (!_netView) BuildNetView();
        // The net is reparented only when its parent differs, without keeping world position, so
        // the local offsets below are camera-relative.
        if (_netView.transform.parent != cam.transform) _netView.transform.SetParent(cam.transform, false);
        _netView.SetActive(true);
        (int current, int capacity, _) = FortressNet.Instance ? FortressNet.Instance.ClientNet : (0, 5, 0);
        // The tier comes from the capacity thresholds and scales the net by 1, 1.2 or 1.4.
        int tier = capacity >= FortressNet.Capacity[2] ? 2 : capacity >= FortressNet.Capacity[1] ? 1 : 0;
        // A capacity of 0 gives an empty fill instead of a division by zero.
        float fill = capacity > 0 ? Mathf.Clamp01(current / (float)capacity) : 0f;
        _netView.transform.localScale = Vector3.one * (1f + 0.2f * tier);
        _bag.localScale = new Vector3(1f + 0.08f * fill, 1f + BoomerangSlow * fill, 1f + 0.08f * fill);
        while (_catch.Count > current) DropCatch(_catch.Count - 1);
        while (_catch.Count < Mathf.Min(current, 12)) AddCatch(null);
        // A click sets _swing to 1, and it decays to 0 in about 0.31 seconds. Its sine is 0 at
        // both ends and peaks mid-swing, so the net lunges and returns.
        _swing = Mathf.MoveTowards(_swing, 0f, Time.deltaTime * 3.2f);
        float drive = Mathf.Sin(_swing * Mathf.PI);
        float bob = Mathf.Sin(Time.time * 2.2f) * 0.006f;
        // At the peak of the swing the net drops 0.12 and pushes forward by GatlingFloor.
        _netView.transform.localPosition = new Vector3(0.3f, -0.3f + bob - drive * 0.12f, 0.45f + drive * GatlingFloor);
        _netView.transform.localRotation = Quaternion.Euler(-10f + drive * 55f, -12f, 0f);
    }

    private void BuildNetView()
    {
        _netView = new GameObject("FortressNetView");
        DontDestroyOnLoad(_netView);
        Models.Attach("HandNet", _netView.transform, new Vector3(0.05f, 0.05f, 0.8f), new Vector3(0f, 0f, BoomerangSlow));
        GameObject bag = Models.Attach("HandNetBag", _netView.transform,
            new Vector3(BoomerangSlow, BoomerangSlow, 0.35f), new Vector3(0f, -0.3f, 0.9f));
        _bag = new GameObject("Bag").transform;
        _bag.SetParent(_netView.transform, false);
        _bag.localPosition = NetHoop;
        // The pivot is turned so its down axis points along NetHang.
        _bag.localRotation = Quaternion.FromToRotation(Vector3.down, NetHang);
        // The bag keeps its world pose while moving under _bag, so UpdateNetView's fill scaling
        // swells it about the hoop.
        bag.transform.SetParent(_bag, true);
        // where the carried fish sit
        _contents = new GameObject("Catch").transform;
        _contents.SetParent(_netView.transform, false);
        // Fish sit 0.22 along the hang direction from the hoop, matching the bag's tilt.
        _contents.localPosition = NetHoop + NetHang * 0.22f;
        _contents.localRotation = _bag.localRotation;
        foreach (var r in _netView.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>Another carried fish, made from the given fish's own mesh, or a stand-in without one.</summary>
    private void AddCatch(Transform source)
    {
        // The cap of 12 matches UpdateNetView's refill limit, and nothing is added before
        // BuildNetView has run.
        if (!_contents || _catch.Count >= 12) return;
        var go = new GameObject("Fish");
        go.transform.SetParent(_contents, false);
        Mesh mesh = null;
        var skinned = source ? source.GetComponentInChildren<SkinnedMeshRenderer>() : null;
        // A MeshFilter is consulted only when there is no skinned renderer.
        var plain = source && !skinned ? source.GetComponentInChildren<MeshFilter>() : null;
        if (skinned)
        {
            // Only this baked mesh is recorded in _catch; shared meshes are stored as null, so
            // DropCatch never destroys them.
            mesh = new Mesh();                    // baked once, so it stays frozen
            skinned.BakeMesh(mesh);
            Mount(go, mesh, skinned.sharedMaterials);
        }
        else if (plain && plain.sharedMesh && plain.GetComponent<MeshRenderer>())
            Mount(go, plain.sharedMesh, plain.GetComponent<MeshRenderer>().sharedMaterials);
        else Models.Attach("NetFish", go.transform, new Vector3(0.06f, 0.05f, 0.2f));  // a stand-in
        // a golden angle round, stepping up
        int slot = _catch.Count;
        // Slots follow a golden-angle spiral. Slot 0 sits at angle 0, radius 0.02 and height
        // -0.09; slot 1 at 137.5°, radius 0.03 and height -0.068.
        float ang = slot * 137.5f * Mathf.Deg2Rad, radius = 0.02f + 0.01f * slot;
        go.transform.localPosition = new Vector3(Mathf.Cos(ang) * radius, -0.09f + 0.022f * slot, Mathf.Sin(ang) * radius);
        go.transform.localRotation = Quaternion.Euler(
            UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(0f, 360f),
            UnityEngine.Random.Range(70f, 110f));
        foreach (var r in go.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.Off;
        _catch.Add((go, mesh));
    }

    /// <summary>Draws a mesh under the given object, centred and scaled to fit the net.</summary>
    private static void Mount(GameObject go, Mesh mesh, Material[] mats)
    {
        var holder = new GameObject("Mesh");
        holder.transform.SetParent(go.transform, false);
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        holder.AddComponent<MeshRenderer>().sharedMaterials = mats;
        Bounds b = mesh.bounds;
        // The largest dimension is fitted to 0.18, so a 0.9-unit fish gets scale 0.2. The 0.01
        // floor guards against an empty mesh.
        float scale = 0.18f / Mathf.Max(0.01f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
        holder.transform.localScale = Vector3.one * scale;
        // The offset moves the scaled mesh's centre onto the holder's parent.
        holder.transform.localPosition = -b.center * scale;
    }

    /// <summary>The net gives one up: its drawing goes, and the baked mesh with it.</summary>
    private void DropCatch(int i)
    {
        (GameObject go, Mesh mesh) = _catch[i];
        if (go) Destroy(go);
        if (mesh) Destroy(mesh);
        _catch.RemoveAt(i);
    }

    /// <summary>A click swings the net and sends the swing to the server.</summary>
    private void HandleNetMouse()
    {
        Mouse m = Mouse.current;
        // A swing needs a fresh left click, a locked cursor, closed chat and an elapsed cooldown.
        if (m is null || !m.leftButton.wasPressedThisFrame
            || Cursor.lockState != CursorLockMode.Locked || ChatManager.IsTyping
            || Time.time < _nextSwing) return;
        // The 0.45-second cooldown and the local swing start before the connection check, so the
        // animation plays even offline.
        _nextSwing = Time.time + 0.45f;
        _swing = 1f;
        Fx.Sound("PunchSwoosh", Player.LocalPlayer.Transform.position, 0.6f);
        var cam = GameInfo.CurCamera;
        if (!cam || !InstanceFinder.IsClientStarted) return;
        Transform t = cam.transform;
        InstanceFinder.ClientManager.Broadcast(new NetSwing { Origin = t.position, Dir = t.forward });
    }

    public bool OnScoop(FxEvent e)
    {
        // False means the event was not handled here: it belongs to another player, or the net is
        // stowed or not yet built.
        if (!Player.LocalPlayer || e.Who != Player.LocalPlayer.ObjectId || !NetOut || !_contents) return false;
        AddCatch(FishView(e.PieceId));
        return true;
    }

    /// <summary>The net's own readout: what is being carried of how much, what it's worth, and the keys that use it.</summary>
    private void NetHud()
    {
        (int net, int cap, int gold) = FortressNet.Instance ? FortressNet.Instance.ClientNet : (0, 5, 0);
        // The text is rebuilt every frame but only written to the HUD when it changes, and the
        // resize happens then too.
        string text = Hud.Keys($"<b>{L10n.T("netTitle")}</b> {net}/{cap}  " +
            $"<color={Hud.Hex(Hud.Gold)}>${gold}</color>\u3000{L10n.T("netKeys", NetKey.Value)}");
        if (_hudText.text != text)
        {
            _hudText.text = text;
            // The width is at least 460, or the text width plus 48, plus room for HudPic.
            _hud.rectTransform.sizeDelta = new Vector2(
                Mathf.Max(460f, _hudText.GetPreferredValues(text).x + 48f) + HudPic, 70f);
        }
        float fill = cap > 0 ? (float)net / cap : 0f;
        // The bar switches to the warning colour once the net is full.
        _hudBar.Set(fill, net >= cap ? Hud.Bad : Hud.Accent);
    }

    /// <summary>The state of the hazards near a point, for bug reports.</summary>
    public string DebugState(Vector3 at) =>
        $"clouds {_clouds.Count} [{string.Join(", ", _clouds.Select(c => $"{(c.At - at).Flat().magnitude:F1}m"))}], " +
        $"poisoned {_poison.Count} [{string.Join(", ", _poison.Values.Select(p => p.Stacks))}], " +
        $"sharks {_sharks.Count} [{string.Join(", ", _sharks.Select(s => $"{(s.Pos - at).Flat().magnitude:F1}m from, {(s.Pos - (FortressIsland.Instance ? FortressIsland.Instance.Center : Vector3.zero)).Flat().magnitude:F1}m out"))}], " +
        $"vortices {_vortices.Count}";

    /// <summary>Arms or stows the net by hand.</summary>
    public void DebugNet(bool on)
    {
        if (on) Draw(true); else Holster(true);
    }
}
