/*
 * Runs the armament logic on two sides. The server side clears all armament state once when the
 * siege stops, then runs a per-frame tick and a tick every half second. The client side decides
 * each frame whether the net is drawn, a custom weapon is held, or neither, and sends input, hides
 * items, runs views and updates the HUD to match. Fire input goes out as WeaponFire broadcasts
 * with phase 0 on press, 1 while held and 2 on release. Incoming WeaponState messages for the
 * local player fill _mine, and the HUD's cooldown or heat bar reads from it.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
    #region armament
    void ServerTick()
    {
        // Active needs both a Siege instance and its ServerActive flag, so a missing instance
        // counts as stopped.
        var active = Siege.Instance && Siege.Instance.ServerActive;
        // This is a falling edge: the clear runs once on the frame the siege goes from active to
        // inactive, not on every idle frame.
        if (!active && _wasActive)
        {
            // Each shark is sent a false state before the set is cleared, because after Clear its
            // keys are gone.
            foreach (var k in _sharks) SendShark(k, false);
            _sharks.Clear(); _clouds.Clear(); _poison.Clear(); _bubbleDamage.Clear();
            _vortices.Clear(); _guns.Clear(); _jellies.Clear(); _netted.Clear(); _wet.Clear();
        }
        _wasActive = active;

        var t = Time.time;
        if (_sharks.Count > 0) SharkTick(t);
        if (_hooked.Count > 0 || _flung.Count > 0) CatchTick();
        // Half-second throttle: at t=10.2 with _nextHalfSecond=10.5 the method returns, and at
        // t=10.5 the next tick is set for 11.0. Time lost to a slow frame is not caught up.
        if (t < _nextHalfSecond) return;
        _nextHalfSecond = t + 0.5f;
        HalfSecondTick(t);
    }

    /// <summary>
    /// This only yields, so the caller must run it with StartCoroutine. The action runs once, after
    /// at least the given number of seconds.
    /// </summary>
    static System.Collections.IEnumerator After(float seconds, System.Action then)
    {
        yield return new WaitForSeconds(seconds);
        then();
    }

    static int OpenSlot(PlayerInventory inv)
    {
        // The method is called through reflection with -1 as its argument. A missing method or any
        // exception gives -1, so callers treat only values of 0 or more as an open slot.
        try { return OpenSlotMethod != null ? (int)OpenSlotMethod.Invoke(inv, new object[] { -1 }) : -1; }
        catch { return -1; }
    }
    #endregion

    #region client
    public bool ClientHasWeapon => WeaponItems.Carries(Player.LocalPlayer);

    void ClientTick()
    {
        var me = Player.LocalPlayer;
        var alive = me && PlayerManager.AlivePlayers.Contains(me);
        var isl = FortressIsland.Instance;
        // On deck means the local player is within 42 units of an existing fortress island, and
        // the net is allowed only there.
        var onDeck = me && me.Transform && isl && isl.Exists && isl.OnIsland(me.Transform.position, 42f);
        var is_ = me && me.Holding ? me.Holding.HeldItem : null;
        // The flag latches once the hand goes empty while the net is out. After that, any item
        // coming back into the hand holsters the net, even the same item that was held at draw.
        if (_drawn && !is_) _handEmptied = true;
        if (_drawn && (!onDeck || !alive || Hud.ModalOpen ||
            (is_ && (is_ != _heldAtDraw || _handEmptied))))
            Holster();
        var kb = Keyboard.current;
        // The toggle key is ignored while chatting, while a modal is open, off deck, or when no
        // key is configured.
        if (kb != null && !ChatManager.IsTyping && !Hud.ModalOpen && FishNet.InstanceFinder.IsClientStarted && onDeck && NetKey != null && kb[NetKey.Value].wasPressedThisFrame)
        {
            if (_drawn) Holster(true); else if (alive) Draw(true);
        }
        // These are placeholders for the out parameters. They only count when armed is true.
        Gear g0 = Gear.Gunpowder;
        Rarity r0 = Rarity.Common;
        // Armed excludes the drawn net, so only one of the three branches below runs each frame.
        var armed = !_drawn && FishNet.InstanceFinder.IsClientStarted && alive
            && WeaponItems.Held(me, out g0, out r0);
        if (_drawn)
        {
            HideHeld();
            if (me.Hands) me.Hands.ToggleHandMeshes(false);
            UpdateNetView();
            HandleNetMouse();
        }
        else if (armed && !GearCatalog.IsGameGun(g0))
        {
            HandleMouse(g0 == Gear.Absorber);
            KickHeld();
        }
        else if (_wasHolding)
        {
            Send(2);
            _wasHolding = false;
        }
        GatlingViews(armed && g0 == Gear.Gatling && _wasHolding);
        if (armed && GearCatalog.IsGameGun(g0) && is_ is Weapon gw) WeaponMods.TopUp(gw);
        // Passing null hides the HUD unless the net is drawn.
        DrawHud(armed ? (g0, r0) : null);
        CastIndicator(armed ? g0 : null, r0);
        AbsorberViews();
        AnimateViews();
    }

    public void Draw(bool net)
    {
        // Drawing again first stows the net, which resets its view before the state is rebuilt.
        if (_drawn) Stow();
        _net = true;
        _drawn = true;
        var me0 = Player.LocalPlayer;
        _heldAtDraw = me0 && me0.Holding ? me0.Holding.HeldItem : null;
        _handEmptied = false;
        // The held slot is cleared only if the item is in the inventory or a slot is open for it.
        if (_heldAtDraw && me0.Inventory
            && (me0.Inventory.HasItemInInventory(_heldAtDraw) || OpenSlot(me0.Inventory) >= 0))
            me0.Inventory.LocalTrySelectSlot(-1);
        if (BuildSystem.Instance) BuildSystem.Instance.StopBuilding();
        Fx.Sound("EquipItem", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.7f);
        AutoTest.Count("weapon_drawn");
    }

    public void Holster(bool back = false)
    {
        if (!_drawn) return;
        Stow();
        // This turns back on only the renderers that HideHeld switched off. Ones that were already
        // off stay off.
        foreach (var r in _hidden) if (r) r.forceRenderingOff = false;
        _hidden.Clear();
        _hiddenItem = null;
        RestoreHands();
        var me = Player.LocalPlayer;
        // Slot reselection happens only on a key holster, after the hand went empty during the
        // draw and is still empty. It selects the first inventory slot holding the item that was
        // in hand at draw.
        if (back && _handEmptied && _heldAtDraw && me && me.Holding
            && !me.Holding.HeldItem && me.Inventory)
            foreach (var kv in me.Inventory._items)
                if (kv.Value == _heldAtDraw)
                {
                    me.Inventory.LocalTrySelectSlot(kv.Key);
                    break;
                }
        Fx.Sound("UnequipItem", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.7f);
    }

    /// <summary>
    /// Hands come back the way core does it: toolhands first, hand meshes as the fallback.
    /// </summary>
    static void RestoreHands()
    {
        var me = Player.LocalPlayer;
        if (!me || !me.Hands || !PlayerManager.AlivePlayers.Contains(me)) return;
        // The reflected method is looked up once and cached in a static field. If it is missing or
        // throws, the code falls back to hand meshes.
        if (_toolHands == null)
            _toolHands = typeof(PlayerHands).GetMethod("ToggleToolHands",
                BindingFlags.NonPublic | BindingFlags.Instance);
        try { if (_toolHands != null) { _toolHands.Invoke(me.Hands, new object[] { true }); return; } }
        catch { }
        me.Hands.ToggleHandMeshes(true);
    }

    void Stow()
    {
        // Stow only clears the flag and hides the net view. Renderers and hands are restored by
        // Holster.
        _drawn = false;
        if (_netView) _netView.SetActive(false);
    }

    void HideHeld()
    {
        var me = Player.LocalPlayer;
        var it = me && me.Holding ? me.Holding.HeldItem : null;
        // The renderer walk happens only when the held item changes. Renderers hidden on an
        // earlier item stay in _hidden until Holster.
        if (it == _hiddenItem) return;
        _hiddenItem = it;
        if (!it) return;
        foreach (var r in it.GetComponentsInChildren<Renderer>())
            if (!r.forceRenderingOff) { r.forceRenderingOff = true; _hidden.Add(r); }
    }

    void Send(byte phase)
    {
        var cam = GameInfo.CurCamera;
        if (!cam || !FishNet.InstanceFinder.IsClientStarted) return;
        FishNet.InstanceFinder.ClientManager.Broadcast(
            new WeaponFire { Phase = phase, Origin = cam.transform.position, Dir = cam.transform.forward });
    }

    void HandleMouse(bool absorber)
    {
        var mouse = Mouse.current;
        // Input counts only while the cursor is locked and no chat, build mode or modal is active.
        var free = mouse != null && Cursor.lockState == CursorLockMode.Locked && !ChatManager.IsTyping
            && !BuildSystem.Building && !Hud.ModalOpen;
        if (absorber) AbsorberKeys(free);
        var holding = free && mouse.leftButton.isPressed;
        if (holding)
        {
            // The first frame of a press sends phase 0. After that, phase 1 goes out at most every
            // 0.1 s, so a press at 5.00 repeats at 5.10 or later.
            if (!_wasHolding || Time.time >= _nextSend)
            {
                Send((byte)(_wasHolding ? 1 : 0));
                _nextSend = Time.time + 0.1f;
            }
        }
        else if (_wasHolding) Send(2);
        _wasHolding = holding;
    }

    Transform HeldModel()
    {
        // Per-item cache.
        var it = Player.LocalPlayer && Player.LocalPlayer.Holding ? Player.LocalPlayer.Holding.HeldItem : null;
        // The model and its resting local position are looked up again only when the held item
        // changes.
        if (it != _heldModelOf)
        {
            _heldModelOf = it;
            _heldModel = WeaponItems.ModelOf(it);
            if (_heldModel) _heldModelHome = _heldModel.localPosition;
        }
        return _heldModel;
    }

    void KickHeld()
    {
        var m = HeldModel();
        // The kick decays by 5 per second, so a kick of 1 returns to rest in 0.2 s. The offset is
        // rebuilt from the home position each frame, so it never builds up.
        _kick = Mathf.MoveTowards(_kick, 0f, Time.deltaTime * 5f);
        if (m)
            m.position = m.parent.TransformPoint(_heldModelHome) - m.forward * 0.06f * _kick;
    }

    /// <summary>Where my blast starts: the front of the held model's mesh.</summary>
    Vector3 MyMuzzle(Vector3 fallback)
    {
        var m = HeldModel();
        var mesh = m ? m.GetComponent<MeshFilter>()?.sharedMesh : null;
        if (!mesh) return fallback;
        var b = mesh.bounds;
        // Returns the mesh bounds' centre in x and y at its far z face, turned into world space.
        return m.TransformPoint(new Vector3(b.center.x, b.center.y, b.max.z));
    }

    void OnState(WeaponState s)
    {
        // Only the local player's states are kept.
        if (Player.LocalPlayer == null || s.PlayerId != Player.LocalPlayer.ObjectId) return;
        _mine.TryGetValue(s.Gear, out var cur);
        cur.Heat = s.Heat;
        // A ReadyIn of 0.05 or less updates heat only, so the last cooldown and ready time stay as
        // they were.
        if (s.ReadyIn > 0.05f) { cur.ReadyAt = Time.time + s.ReadyIn; cur.Cooldown = s.ReadyIn; }
        _mine[s.Gear] = cur;
    }

    /// <summary>What it deals now, in damage a second.</summary>
    public static int DpsNow(ulong key, Gear g, Rarity r, bool atFull = false)
    {
        // The server reads Vault and a client reads ClientVault. Without Loot the result is 0.
        var vd = Loot.Instance
            ? (FishNet.InstanceFinder.IsServerStarted ? Loot.Instance.Vault : Loot.Instance.ClientVault)
            : null;
        if (vd == null) return 0;
        float dmg = vd.WeaponValue(key, g, r)
            * (DamageMultiplier != null ? DamageMultiplier.Value : 1f);
        float tm = 1f / WeaponMods.TimeMult(vd.ModOf(key, g, 1));
        // Gatling damage a second is dmg × 12 × barrels × tm. For example, dmg 10 with 2 barrels
        // and tm 1 gives 240.
        if (g == Gear.Gatling) return Mathf.RoundToInt(dmg * 12f * GatlingBarrels(r) * tm);
        // Laser shows 2× damage, or 3× at full.
        if (g == Gear.Laser) return Mathf.RoundToInt(dmg * tm * (atFull ? 3f : 2f));
        float cd = GearCatalog.Cooldown(g, r);
        // Water cannon and near-zero cooldowns give 0, which the HUD hides. Otherwise dmg 30 with
        // a 1.5 s cooldown and tm 1 gives 20.
        if (cd <= 0.01f || g == Gear.WaterCannon) return 0;
        return Mathf.RoundToInt(dmg / (cd / tm));
    }

    void DrawHud((Gear, Rarity)? eq)
    {
        var show = (_drawn || eq.HasValue) && Hud.Font && !Hud.ModalOpen && !BuildSystem.Building;
        // The absorber's top readout is cleared unless the HUD shows a held absorber. eq.Value is
        // read here only when show holds and the net is not drawn, which means eq has a value.
        if (!show || _drawn || eq.Value.Item1 != Gear.Absorber || !Loot.Instance)
            AbsorberTop(null);
        if (!show)
        {
            if (_hud) _hud.gameObject.SetActive(false);
            return;
        }
        // The HUD is built lazily the first time it has to show.
        if (!_hud)
        {
            _hud = Hud.Box(Hud.Root, new Vector2(0.5f, 0f), new Vector2(0, 232f),
                new Vector2(560, 70), Hud.Panel, 18f, "Ui");
            _hudPic = Hud.PictureSlot(_hud.transform, new Vector2(0f, 0.5f), new Vector2(10, 0), new Vector2(58, 58));
            _hudText = Hud.Label(_hud.transform, "", 21, new Vector2(0.5f, 1f), new Vector2(32f, -8), new Vector2(1200, 32f),
                TextAlignmentOptions.Top);
            _hudBar = Hud.Bar.Make(_hud.transform, new Vector2(0.5f, 0f), new Vector2(32f, 12), new Vector2(400, 10), Hud.Accent);
        }
        _hud.gameObject.SetActive(true);
        if (_drawn)
        {
            Hud.ShowPicture(_hudPic, "GearBigNet");
            NetHud();
            return;
        }
        var (g, r) = eq.Value;
        // A new gear or rarity restarts the timer, so the full text shows for 3 s before
        // collapsing to the compact bar.
        var times = _hudShownGear == null || _hudShownGear.Value.Item1 != g || _hudShownGear.Value.Item2 != r;
        if (times)
        {
            _hudShownGear = (g, r);
            _hudShownAt = Time.time;
        }
        bool compact = Time.time - _hudShownAt > 3f;
        if (_hudCompact != compact)
        {
            _hudCompact = compact;
            // Emptying the text when leaving compact makes the comparison below differ, which
            // forces the box to be resized again.
            if (!compact) _hudText.text = "";
        }
        _hudText.gameObject.SetActive(!compact);
        _hudPic.gameObject.SetActive(!compact);
        if (compact) _hud.rectTransform.sizeDelta = new Vector2(470, 32f);
        Hud.ShowPicture(_hudPic, "Gear" + g);
        var vd = Loot.Instance ? Loot.Instance.ClientVault : null;
        string absBars = null;
        var text = Hud.Keys($"<color=#{GearCatalog.Hex(r)}><b>{GearCatalog.Name(g)}</b></color>　" +
            L10n.T(g == Gear.Absorber ? "absorberKeys" : "weaponKeys")) +
            "\n<size=78%><color=#c9d1db>" +
            (g == Gear.Absorber && vd != null ? AbsorberLines(r, out absBars) : vd != null ? vd.EffectFor(Loot.MyKey, g, r) : GearCatalog.Effect(g, r)) +
            $"</color></size>" +
            (vd != null && (WeaponMods.Summary(vd, Loot.MyKey, g) is { Length: > 0 } ms)
                ? "\n<size=78%><color=" + Hud.Hex(Hud.Gold) + ">" + L10n.T("modCard", ms) + "</color></size>"
                : "") +
            (r == Rarity.Legendary ? $"\n<size=78%><color=#{GearCatalog.Hex(r)}>★ {L10n.T("gearLegend" + g)}</color></size>" : "");
        // The fire rate, as numbers: the charge weapons show theirs on the bar.
        if (GearCatalog.IsWeapon(g) && g != Gear.WaterCannon && g != Gear.Laser && g != Gear.Gatling)
        {
            float cdNow = GearCatalog.Cooldown(g, r);
            if (cdNow > 0.01f && vd != null)
                text += "\n<size=78%><color=#9aa4b0>" +
                    L10n.T("weaponRate", (1f / (cdNow / (1f / WeaponMods.TimeMult(vd.ModOf(Loot.MyKey, g, 1))))).ToString("0.##")) + "</color></size>";
        }
        // Damage a second.
        if (GearCatalog.IsWeapon(g) && g != Gear.WaterCannon)
        {
            if (g == Gear.Laser)
                text += "\n<size=78%><color=#9aa4b0>" + L10n.T("weaponDpsLaser",
                        DpsNow(Loot.MyKey, g, r, false), DpsNow(Loot.MyKey, g, r, true)) + "</color></size>";
            else if (DpsNow(Loot.MyKey, g, r) is var dpsNow && dpsNow > 0)
                text += "\n<size=78%><color=#9aa4b0>" + L10n.T("weaponDpsNow", dpsNow) + "</color></size>";
        }
        // The hook line shows only while the hooked fish exists within 4 units of the camera (a
        // sqrMagnitude of 16).
        if (g == Gear.Hook && _onHook != 0 && FishView(_onHook) is { } fishT &&
            fishT && fishT.GetComponent<Item>() is { } fish && fish &&
            GameInfo.CurCamera && (fish.transform.position - GameInfo.CurCamera.transform.position).sqrMagnitude <= 16f)
            text += "\n<size=78%><color=" + Hud.Hex(Hud.Gold) + ">" +
                L10n.T("hookHolding", fish.GetName(), fish.TotalWorth.ToString("N0"),
                    FlingMult(fish.TotalWorth).ToString("0.#")) + "</color></size>";
        else
        {
            // Gone, or too far away: the word must not outlive either.
            if (g == Gear.Hook) _onHook = 0;
        }
        if (GearCatalog.IsGameGun(g) && Player.LocalPlayer.Holding.HeldItem is Weapon held)
        {
            float allHere = WeaponMods.ShotDamage(held) * WeaponItems.GunDamage(GearCatalog.Value(g, r), g, Scale);
            text += "\n<size=78%><color=#c9d1db>" + L10n.T("gunNow", Mathf.RoundToInt(allHere)) + "</color></size>";
        }
        if (g == Gear.Absorber) AbsorberTop(absBars);
        if (_hudText.text != text)
        {
            _hudText.text = text;
            var v = _hudText.GetPreferredValues(text);
            // The box wraps the text, with room kept for the picture.
            _hudText.rectTransform.sizeDelta = new Vector2(1200, v.y + 4);
            // For example, text 500 by 60 gives a box of 548 + HudPic by 96, with minimums of 460
            // + HudPic by 70.
            _hud.rectTransform.sizeDelta = new Vector2(Mathf.Max(460, v.x + 48) + HudPic, Mathf.Max(70, v.y + 36));
        }
        // Compact size is set again after the resize so that the resize cannot override it.
        if (compact) _hud.rectTransform.sizeDelta = new Vector2(470, 32f);
        g = BarGear(g);
        _mine.TryGetValue(g, out var cur);
        var cd = cur.ReadyAt - Time.time;
        // For these gears the bar shows a full bar in the bad colour while not ready, otherwise
        // the heat blended from good to gold.
        if (g == Gear.Laser || g == Gear.WaterCannon || g == Gear.Gatling)
        {
            bool prep = cd > 0;
            _hudBar.Set(prep ? 1f : cur.Heat, prep ? Hud.Bad : Color.Lerp(Hud.Good, Hud.Gold, cur.Heat));
        }
        else
            _hudBar.Set(cd > 0 ? 1 - cd / Mathf.Max(0.1f, cur.Cooldown) : 1f, cd > 0 ? Hud.Accent : Hud.Good);
    }

    internal static Transform FishView(int objectId)
    {
        var cm = FishNet.InstanceFinder.ClientManager;
        // An id of 0 means no object. A missing client manager or an unspawned or destroyed object
        // also gives null.
        if (objectId == 0 || cm == null || !cm.Objects.Spawned.TryGetValue(objectId, out var nob) || !nob)
            return null;
        return nob.transform;
    }
    #endregion
}
