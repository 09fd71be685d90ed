/*
 * Runs the server's timed area effects for the fish guns and the local player's handling of a
 * drawn net gun or a held fish gun. On the server, ServerTick clears every effect list once when
 * the siege stops. It runs the shark and catch ticks each frame and calls HalfSecondTick twice a
 * second, which stacks and ticks poison, damages with jelly and whirlpools, expires nets and wet
 * status, and spawns Legendary follow-ups. ServerPull lets a whirlpool steer a running fish. On
 * the client, ClientTick sends fire and reload input as WeaponFire broadcasts, and OnState stores
 * the server's replies in _mine, which drive ammo counts and the timed reload clip.
 */
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace BranoVo
{
    /// <summary>Fish guns: straight-line shooting plus area weapons (cloud, jelly, whirlpool).</summary>
    public partial class Weapons : MonoBehaviour
    {
        /// <summary>Half-second tick: stacking poison, jelly and whirlpool damage.</summary>
        private void HalfSecondTick(float now)
        {
            // Every amount below is a per-second Dps times s times 0.5, because this tick runs
            // every half second.
            float s = Scale;
            // Expired clouds are dropped first, so neither stacking nor the Legendary kill search
            // below can use them.
            _clouds.RemoveAll(c => now > c.Until);
            if (_clouds.Count > 0)
            {
                foreach (Creature c in Targets())
                {
                    // Only the first containing cloud in list order counts, so overlapping clouds
                    // add no extra stacks.
                    Cloud x = _clouds.FirstOrDefault(k => InCloud(c, k));
                    if (x == null) continue;
                    // The new Poison object is both stored and held in ps, so edits to ps persist
                    // in the dictionary.
                    if (!_poison.TryGetValue(c, out Poison ps)) _poison[c] = ps = new Poison();
                    // The tick runs every half second but NextStack moves a full second ahead, so
                    // stacks grow once per second up to 5: one stack on entry, five after four
                    // more seconds.
                    if (now >= ps.NextStack)
                    {
                        ps.Stacks = Mathf.Min(5, ps.Stacks + 1);
                        ps.NextStack = now + 1f;          // a fresh gust every second thickens it
                    }
                    // Each tick in the gas pushes the end 4 s ahead, so poison outlasts leaving
                    // the cloud by up to 4 s.
                    ps.Until = now + 4f;                  // you have to keep standing in the gas
                    // Dps only rises while the record lives, and the owner credited is that of the
                    // latest cloud.
                    ps.Dps = Mathf.Max(ps.Dps, x.Dps);
                    ps.Owner = x.Owner;
                    ps.Legend |= x.Legend; // any Legendary gust keeps the growth going
                    // The slow grows 0.07 per stack up to 0.35, e.g. 0.21 at three stacks, and is
                    // renewed every tick spent in the gas.
                    Siege.Instance.Slow(c, Mathf.Min(0.35f, 0.07f * ps.Stacks), 0.7f);
                }
            }
            // Tick every poisoned creature — in or out of the gas.
            foreach (KeyValuePair<Creature, Poison> kv in _poison.ToList())
            {
                // The loop walks a ToList copy, so entries can be removed while iterating.
                Creature c = kv.Key;
                Poison ps = kv.Value;
                // Destroyed creatures and expired poison are removed without a final tick.
                if (!c || now > ps.Until) { _poison.Remove(c); continue; }
                if (c._hp.Value > 0)
                {
                    // Per tick: Dps 4 with 3 stacks and s 1 gives round(6) = 6 every half second;
                    // the Max keeps weak poison at 1 or more.
                    int tick = Mathf.Max(1, Mathf.RoundToInt(ps.Dps * ps.Stacks * s * 0.5f));
                    Hurt(c, tick, PlayerById(ps.Owner));
                    // Damage lands every half second, but the number shows the full per-second
                    // figure once a second.
                    if (now >= ps.NextNumber)
                    {
                        ps.NextNumber = now + 1f;
                        HitNumber(c, Mathf.RoundToInt(ps.Dps * ps.Stacks * s));
                    }
                }
                // Legendary gas: a kill keeps a nearby cloud going, or leaves a fresh one
                // where the foe fell.
                if (c._hp.Value <= 0)
                {
                    // Removing the record on death means a fallen creature spawns at most one
                    // follow-up.
                    _poison.Remove(c);
                    if (ps.Legend)
                    {
                        Vector3 at = c.transform.position;
                        // Only a plain cloud covering the death point horizontally is extended;
                        // follow-up clouds are never Legendary, so the chain keeps spreading only
                        // while poison also carries a Legendary gust's flag.
                        Cloud gust = _clouds.FirstOrDefault(x => !x.Legend && (at - x.At).Flat().sqrMagnitude <= x.Radius * x.Radius);
                        // The found cloud lasts at least 3 s more and takes the higher Dps;
                        // otherwise a new 2 m plain cloud lasts 3 s.
                        if (gust != null) { gust.Until = Mathf.Max(gust.Until, now + 3f); gust.Dps = Mathf.Max(gust.Dps, ps.Dps); }
                        else _clouds.Add(new Cloud { At = at, Radius = 2f, Until = now + 3f, Dps = ps.Dps, Owner = ps.Owner, Legend = false });
                        Fx.Send(FxKind.Gas, at, at, 0, 3000, ps.Owner);
                        Perks.Proc(Gear.PoisonGas, at);
                    }
                }
            }
            // Jellyblast: slows, and hits harder when wet.
            foreach (Jelly j in _jellies.ToList())
            {
                // The owner is looked up once per jelly and credited for all its hits.
                Player owner = PlayerById(j.Owner);
                if (now > j.Until)
                {
                    _jellies.Remove(j);
                    // Legendary jelly: the slime splits into three fresh blobs.
                    if (j.Legend)
                        for (int k = 0; k < 3; k++)
                        {
                            // The blobs sit 2.2 m from the old centre at 0, 120 and 240 degrees.
                            // Each has half the Dps, radius 1.95 and 3 s of life, and carries no
                            // Legend flag, so it never splits again.
                            Vector3 at = j.At + Quaternion.Euler(0f, k * 120f, 0f) * Vector3.forward * 2.2f;
                            _jellies.Add(new Jelly { At = at, Radius = 1.95f, Until = now + 3f, Dps = j.Dps * 0.5f, Owner = j.Owner });
                            Fx.Send(FxKind.Jelly, j.At + Vector3.up * 1.3f, at, 0, 3000, j.Owner);
                            Perks.Proc(Gear.JellyGun, at);
                        }
                    // An expiring jelly does no damage on this tick.
                    continue;
                }
                Creature shown = null;
                // The radius test is horizontal only; unlike clouds, height is ignored.
                foreach (Creature c in Targets().Where(x => (x.transform.position - j.At).Flat().sqrMagnitude <= j.Radius * j.Radius))
                {
                    // The first creature hit carries the number for the whole blob.
                    if (!shown) shown = c;
                    // Wet targets take 1.5 times the damage: Dps 10 at s 1 gives 5 per tick, 7.5
                    // when wet. NumberDmg sums what Hurt returns across every target.
                    j.NumberDmg += Hurt(c, j.Dps * s * 0.5f * (IsWet(c) ? 1.5f : 1f), owner);
                    Siege.Instance.Slow(c, 0.35f, 0.7f);
                }
                // Damage from all targets is shown as one number on one creature, at most every
                // half second, then reset.
                if (shown && now >= j.NextNumber && j.NumberDmg > 0f)
                {
                    HitNumber(shown, Mathf.RoundToInt(j.NumberDmg));
                    j.NumberDmg = 0f;
                    j.NextNumber = now + 0.5f;
                }
            }
            // Nets wear off on their own.
            foreach (KeyValuePair<Creature, float> kv in _netted.Where(kv => !kv.Key || now > kv.Value).ToList()) _netted.Remove(kv.Key);
            foreach (KeyValuePair<Creature, float> kv in _wet.Where(kv => !kv.Key || now > kv.Value).ToList()) _wet.Remove(kv.Key);

            // Bubbles rise off everything wet.
            foreach (Creature c in _wet.Keys)
                Fx.Send(FxKind.Drip, Body(c), Body(c));

            // Whirlpools: damage everything inside, and burst for a hefty hit at the end.
            foreach (Vortex v in _vortices.ToList())
            {
                // The 6 m radius is fixed for all whirlpools. Collecting the list before the
                // expiry check lets the final burst hit whoever is inside as the pool ends.
                var inside = Targets().Where(c => (c.transform.position - v.At).Flat().sqrMagnitude <= 6f * 6f).ToList();
                Player owner = PlayerById(v.Owner);
                if (now > v.Until)
                {
                    // A plain whirlpool just vanishes at expiry; only a Legendary one bursts.
                    _vortices.Remove(v);
                    // Legendary whirlpool: the spin snaps shut, everyone inside takes the hit.
                    if (v.Legend)
                    {
                        // Each creature inside takes 40 times s and shows its own number.
                        foreach (Creature c in inside) HitNumber(c, Hurt(c, 40f * s, owner));
                        Fx.Send(FxKind.Blast, v.At, v.At);
                        Perks.Proc(Gear.Whirlpool, v.At);
                    }
                }
                else
                {
                    // While active, the pool ticks Dps times s times 0.5 per creature and shows
                    // combined damage the same way jelly does.
                    Creature shown = null;
                    foreach (Creature c in inside)
                    {
                        if (!shown) shown = c;
                        v.NumberDmg += Hurt(c, v.Dps * s * 0.5f, owner);
                        // Only bosses are slowed here.
                        if (IsBoss(c)) Siege.Instance.Slow(c, 0.5f, 0.6f);     // gravity bites hardest
                    }
                    if (shown && now >= v.NextNumber && v.NumberDmg > 0f)
                    {
                        HitNumber(shown, Mathf.RoundToInt(v.NumberDmg));
                        v.NumberDmg = 0f;
                        v.NextNumber = now + 0.5f;
                    }
                }
            }
        }

        /// <summary>A whirlpool drags a running fish toward its center and spins it.</summary>
        public bool ServerPull(RunningFish fish, Rigidbody rig)
        {
            if (_vortices.Count == 0) return false;
            Vector3 fp = fish.transform.position;
            // 36 is 6 squared, the same radius that whirlpool damage uses; the first matching pool
            // in list order wins.
            Vortex v = _vortices.FirstOrDefault(x => (fp - x.At).Flat().sqrMagnitude <= 36f);
            if (v == null) return false;
            Vector3 to = (v.At - fp).Flat();
            // Inside 0.8 m the pull stops, so the fish settles near the centre instead of
            // overshooting back and forth; outside, it moves at a constant speed of 4.
            float pull = to.magnitude < 0.8f ? 0f : 4f;
            Vector3 vel = to.sqrMagnitude > 0.01f ? to.normalized * pull : Vector3.zero;
            // Keeping the vertical velocity lets falling and gravity go on while the horizontal
            // motion is replaced.
            vel.y = rig.linearVelocity.y;
            rig.linearVelocity = vel;
            // Physics spin is cleared and a steady 360 degrees per second turn is applied to the
            // transform instead.
            rig.angularVelocity = Vector3.zero;
            fish.transform.Rotate(0f, 360f * Time.deltaTime, 0f);
            Siege.Synced(fish);
            // True tells the caller that a whirlpool took over this fish's motion this frame.
            return true;
        }

        /// <summary>True while a creature is wet (only the server fills the lists).</summary>
        public static bool IsWet(Creature c) => Instance && c && Instance._wet.TryGetValue(c, out float until) && Time.time <= until;
        public static bool IsNetted(Creature c) => Instance && c && Instance._netted.TryGetValue(c, out float until) && Time.time <= until;

        /// <summary>
        /// The cloud is a cylinder: horizontal radius, plus 2.4 m above or below its centre.
        /// </summary>
        private static bool InCloud(Creature c, Cloud x)
        {
            Vector3 d = c.transform.position - x.At;
            return d.Flat().sqrMagnitude <= x.Radius * x.Radius && Mathf.Abs(d.y) <= 2.4f;
        }
        /// <summary>
        /// Poison counts only with at least one stack and before its end time.
        /// </summary>
        public static bool IsPoisoned(Creature c) => Instance && c && Instance._poison.TryGetValue(c, out Poison ps) && ps.Stacks > 0 && Time.time <= ps.Until;

        // ---------------- server ----------------
        private void ServerTick()
        {
            // _wasActive makes the cleanup run once, on the step from active to inactive.
            bool active = Siege.Instance && Siege.Instance.ServerActive;
            if (!active && _wasActive)        // game over: nothing may stay behind
            {
                // Each shark is sent with false before the list is emptied.
                foreach (Shark s in _sharks) SendShark(s, false);
                _sharks.Clear();
                _clouds.Clear();
                _poison.Clear();
                _bubbleDamage.Clear();
                _vortices.Clear();
                _guns.Clear();
                _jellies.Clear();
                _netted.Clear();
                _wet.Clear();
            }
            _wasActive = active;
            float now = Time.time;
            if (_sharks.Count > 0) SharkTick(now);
            if (_hooked.Count > 0 || _flung.Count > 0) CatchTick();
            // Half-second effects run on their own clock, independent of the frame rate.
            if (now >= _nextHalfSecond)
            {
                _nextHalfSecond = now + 0.5f;
                HalfSecondTick(now);
            }
        }

        /// <summary>
        /// A coroutine helper that waits the given seconds, then calls the action.
        /// </summary>
        private static System.Collections.IEnumerator After(float seconds, Action then)
        {
            yield return new WaitForSeconds(seconds);
            then();
        }

        /// <summary>An empty inventory slot, or -1 (never panic over a full pack).</summary>
        private static int OpenSlot(PlayerInventory inv)
        {
            // The reflected method is the player's hand's, and gets -1 as its argument; a missing
            // method or hand, or any exception, reads as no open slot.
            try { return OpenSlotMethod != null ? (int)OpenSlotMethod.Invoke(inv.GetComponentInChildren<PlayerHand>(), new object[] { -1 }) : -1; }
            catch { return -1; }
        }

        // ---------------- client hand ----------------

        public bool ClientHasWeapon => WeaponItems.Carries(Player.LocalPlayer);

        private void ClientTick()
        {
            Player me = Player.LocalPlayer;
            // Alive means the local player is listed among the living players.
            bool alive = (bool)me && PlayerManager.AlivePlayers.Contains(me);
            FortressIsland f = FortressIsland.Instance;
            // On the island means within 42 units of it, as judged by the island's OnIsland check.
            bool onIsland = (bool)me && me.Transform
                && (bool)f && f.Exists && f.OnIsland(me.Transform.position, 42f);
            Item held = me && me.Holding ? me.Holding.HeldItem : null;
            // Once the hand is seen empty while drawn, the latch stays set until the next draw;
            // Holster(back) relies on it.
            if (_drawn && !held) _handEmptied = true;
            // Holster the moment the fight can't see you: off the island, knocked down,
            // a menu open, or the hand changed since the draw.
            if (_drawn && (!onIsland || !alive || Hud.ModalOpen
                          || (held && (held != _heldAtDraw || _handEmptied))))
                Holster();

            // The net key toggles the gun: holstering returns the earlier item, and drawing needs
            // the player alive. Chat, menus, being off the island or no client all block it.
            Keyboard kb = Keyboard.current;
            if (kb != null && !ChatManager.IsTyping && !Hud.ModalOpen
                && InstanceFinder.IsClientStarted && onIsland && NetKey != null && kb[NetKey.Value].wasPressedThisFrame)
            {
                if (_drawn) Holster(back: true);
                else if (alive) Draw(net: true);
            }
            // These defaults stand when the short-circuit skips Held, in which case carrying is
            // false.
            Gear gun = Gear.Gunpowder;
            Rarity rarity = Rarity.Common;
            // Carrying is false while the net gun is drawn, so the drawn gun and a held gun never
            // both read input.
            bool carrying = !_drawn && InstanceFinder.IsClientStarted
                            && alive && WeaponItems.Held(me, out gun, out rarity);

            // If neither branch applies and the trigger was down last frame, phase 2 is sent once
            // so firing stops.
            if (_drawn)
            {
                HideHeld();
                // The held item's renderers and your own hands stay hidden while drawn.
                if (me.Hands) me.Hands.ToggleHandMeshes(false);
                UpdateNetView();
                HandleNetMouse();
            }
            else if (carrying && !GearCatalog.IsGameGun(gun))
            {
                // The game's own guns are skipped here; they handle their own firing.
                HandleMouse(absorber: gun == Gear.Absorber);
                KickHeld();                // firing a held gun steps it back
                // The Absorber takes no reload key.
                if (gun != Gear.Absorber) ReloadKey(gun);
            }
            else if (_wasHolding) { Send(2); _wasHolding = false; }

            // A null gun still lets a finished reload end, but a staged reload only plays for the
            // matching gun.
            HandsTick(carrying && !_drawn ? gun : (Gear?)null);
            GatlingViews(carrying && gun == Gear.Gatling && _wasHolding);
            // The game's own guns get their magazines topped up here.
            if (carrying && GearCatalog.IsGameGun(gun) && held is Weapon topUp)
                WeaponMods.TopUp(topUp);
            // The HUD and cast indicator get null when nothing of ours is held.
            DrawHud(carrying ? (gun, rarity) : ((Gear, Rarity)?)null);
            CastIndicator(carrying ? gun : (Gear?)null, rarity);
            AbsorberViews();
            AnimateViews();
        }

        /// <summary>Draw the net gun: the item in your hand is put away.</summary>
        public void Draw(bool net)
        {
            // Drawing again while drawn first stows the current view.
            if (_drawn) Stow();
            _net = true;
            _drawn = true;
            Player me = Player.LocalPlayer;
            // The item in hand at draw time is remembered, so ClientTick can holster when the hand
            // changes.
            _heldAtDraw = me && me.Holding ? me.Holding.HeldItem : null;
            _handEmptied = false;
            // Slot -1 is selected only when the held item is already in the inventory or a free
            // slot exists.
            if (_heldAtDraw && me.Inventory
                && (me.Inventory.HasItemInInventory(_heldAtDraw) || OpenSlot(me.Inventory) >= 0))
                me.Inventory.LocalTrySelectSlot(-1);
            // Drawing the gun mid-build cancels the build — the gun wins the hand.
            if (BuildSystem.Instance) BuildSystem.Instance.StopBuilding();
            // The sound plays at the player, or at the origin if there is no local player.
            Fx.Sound("EquipItem", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.7f);
            AutoTest.Count("weapon_drawn");
        }

        /// <summary>Holster it; back puts the tool in your hand again.</summary>
        public void Holster(bool back = false)
        {
            // Holstering when nothing is drawn does nothing, so it is safe to call every frame.
            if (!_drawn) return;
            Stow();
            // Only renderers this code switched off are switched back on.
            foreach (Renderer r in _hidden) if (r) r.forceRenderingOff = false;
            _hidden.Clear();
            _hiddenItem = null;
            RestoreHands();
            Player me = Player.LocalPlayer;
            // The old slot is reselected only when asked to, when the hand was emptied during the
            // draw and is still empty. The inventory is searched for the same item.
            if (back && _handEmptied && _heldAtDraw && me && me.Holding
                && !me.Holding.HeldItem && me.Inventory)
                foreach (KeyValuePair<byte, Item> kv in me.Inventory._items)
                    if (kv.Value == _heldAtDraw) { me.Inventory.LocalTrySelectSlot(kv.Key); break; }
            Fx.Sound("UnequipItem", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.7f);
        }

        /// <summary>Bring your own hands back after the draw hid them.</summary>
        private static void RestoreHands()
        {
            Player me = Player.LocalPlayer;
            // Hands are not restored for a missing or dead player.
            if (!me || !me.Hands || !PlayerManager.AlivePlayers.Contains(me)) return;
            // The reflected method is cached in a static field; it is looked up again only while
            // it is still null.
            if (_toolHands == null)
                _toolHands = typeof(PlayerHands).GetMethod("ToggleToolHands",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                // If the tool hands toggle fails or is missing, the plain hand meshes are shown
                // instead.
                if (_toolHands != null) { _toolHands.Invoke(me.Hands, new object[] { true }); return; }
            }
            catch { }
            me.Hands.ToggleHandMeshes(true);
        }

        /// <summary>Stowed: the next model-moving frame sees _drawn false and it all goes.</summary>
        private void Stow()
        {
            // Stow only hides the net view; Holster also restores the renderers and hands.
            _drawn = false;
            if (_netView) _netView.SetActive(false);
        }

        /// <summary>Turn off the held item's renderers while the gun is out.</summary>
        private void HideHeld()
        {
            Player me = Player.LocalPlayer;
            Item held = me && me.Holding ? me.Holding.HeldItem : null;
            // Work happens only when the held item changes; the item is remembered even when it is
            // null.
            if (held == _hiddenItem) return;
            _hiddenItem = held;
            if (!held) return;
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>())
                if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    _hidden.Add(r);
                }
        }

        /// <summary>
        /// Phases used here: 0 trigger down, 1 still held, 2 released, 3 reload. The camera
        /// supplies aim origin and direction.
        /// </summary>
        private void Send(byte phase)
        {
            Camera cam = GameInfo.CurCamera;
            if (!cam || !InstanceFinder.IsClientStarted) return;
            InstanceFinder.ClientManager.Broadcast(new WeaponFire
            {
                Phase = phase, Origin = cam.transform.position, Dir = cam.transform.forward
            });
        }

        private void HandleMouse(bool absorber)
        {
            Mouse m = Mouse.current;
            // Input counts only with the cursor locked and no chat, build mode or menu active.
            bool ok = m != null && Cursor.lockState == CursorLockMode.Locked
                      && !ChatManager.IsTyping && !BuildSystem.Building && !Hud.ModalOpen;
            if (absorber) AbsorberKeys(ok);
            bool on = ok && m.leftButton.isPressed;
            if (on && !_wasHolding) StopInspect();      // the first round ends the intro
            // A fresh press is sent at once, and a held trigger repeats at most every 0.1 s;
            // release sends phase 2 once.
            if (on && (!_wasHolding || Time.time >= _nextSend))
            {
                Send((byte)(_wasHolding ? 1 : 0));
                _nextSend = Time.time + 0.1f;
            }
            else if (!on && _wasHolding) Send(2);
            _wasHolding = on;
        }

        /// <summary>The held item's model (cached with its resting position).</summary>
        private Transform HeldModel()
        {
            Item held = Player.LocalPlayer && Player.LocalPlayer.Holding
                ? Player.LocalPlayer.Holding.HeldItem : null;
            // The resting position is captured the first time an item is seen, so the kick always
            // measures from its home pose.
            if (held != _heldModelOf)
            {
                _heldModelOf = held;
                _heldModel = WeaponItems.ModelOf(held);
                if (_heldModel) _heldModelHome = _heldModel.localPosition;
            }
            return _heldModel;
        }

        /// <summary>Fire kick on the held gun: it steps back along its barrel and settles home.</summary>
        private void KickHeld()
        {
            Transform m = HeldModel();
            // The kick fades at 5 per second, so a kick of 1 settles in 0.2 s; at 1 the model sits
            // 0.06 back along its forward axis.
            _kick = Mathf.MoveTowards(_kick, 0f, Time.deltaTime * 5f);
            if (m)
                m.position = m.parent.TransformPoint(_heldModelHome) - m.forward * 0.06f * _kick;
        }

        private Vector3 MyMuzzle(Vector3 fallback)
        {
            Transform m = HeldModel();
            // The fallback is used when there is no model or the item is not one of these guns.
            return m && WeaponItems.Is(_heldModelOf, out Gear g, out _)
                ? WeaponItems.MuzzleOf(m, g) : fallback;
        }

        private void OnState(WeaponState s)
        {
            // States for other players are ignored.
            if (!(bool)Player.LocalPlayer || s.PlayerId != Player.LocalPlayer.ObjectId) return;
            // A missing entry starts as a default tuple: heat, ready time, cooldown length, ammo,
            // reloading.
            _mine.TryGetValue(s.Gear, out var v);
            v.Item1 = s.Heat;
            // heat / cooldown: the ready time only moves while the gun is busy
            if (s.ReadyIn > 0.05f) { v.Item2 = Time.time + s.ReadyIn; v.Item3 = s.ReadyIn; }
            v.Item4 = s.Ammo;
            v.Item5 = s.Reloading;
            _mine[s.Gear] = v;
            if (s.ReadyIn > 0.05f) ReloadLater(s.Gear, s.ReadyIn, s.Reloading);
        }

        /// <summary>Rounds in hand: the server's count, or a full magazine once the reload has run out.</summary>
        private int AmmoOf(Gear g)
        {
            // The magazine is assumed full when there is no entry, or when a reload's ready time
            // has passed; otherwise the server's count is used.
            if (_mine.TryGetValue(g, out var v) && !(v.Item5 && Time.time >= v.Item2)) return v.Item4;
            return GearCatalog.Magazine(g);
        }

        /// <summary>Cooldown guns whose cooldown plays the reload clip.</summary>
        private static bool ReloadsInCooldown(Gear g) => g is Gear.PoisonGas or Gear.Hook or Gear.NetLauncher
            or Gear.JellyGun or Gear.PufferBomb or Gear.LobsterClaw or Gear.Whirlpool;

        private void ReloadLater(Gear g, float readyIn, bool reload)
        {
            // A state for a gun that isn't in hand stages nothing.
            if (!WeaponItems.Held(Player.LocalPlayer, out Gear held, out _) || held != g) return;
            // A real reload starts now and lasts the whole wait.
            if (reload)
            {
                // the reload animation, timed so the new magazine lands as the clip ends
                _reloadAt = Time.time;
                _reloadFor = readyIn;
            }
            else if (ReloadsInCooldown(g) && readyIn >= 1.2f)
            {
                // A long cooldown: the reload clip plays so it ends as the gun is ready again.
                Weapon w = HeldWeapon();
                // For a 3 s cooldown with a 1.2 s clip, the clip lasts 1.2 s and starts 1.8 s from
                // now; it falls back to 1.5 s when there is no clip.
                Animation a = w != null ? AnimOf(w) : null;
                AnimationState rc = (a != null && (bool)a) ? a["Reload"] : null;
                _reloadFor = Mathf.Min(readyIn, rc ? rc.length : 1.5f);
                _reloadAt = Time.time + readyIn - _reloadFor;
            }
            else return;
            // Short cooldowns return early and leave the staged gear unchanged.
            _reloadGear = g;
        }

        private static Weapon HeldWeapon()
        {
            Player me = Player.LocalPlayer;
            if (!me || !me.Holding) return null;
            return me.Holding.HeldItem as Weapon;
        }

        /// <summary>Ends a reload whose clip has run out, and starts the staged reload once its time comes.</summary>
        private void HandsTick(Gear? held)
        {
            // A finished reload is ended first, which restores the clip's speed.
            if (_reloading && Time.time >= _reloadEnds) EndReload();
            if (_reloadAt < 0f || Time.time < _reloadAt) return;
            // Lateness is subtracted, so a reload seen 0.1 s late plays 0.1 s faster. It is
            // skipped if the gun changed or under 0.3 s remains.
            float left = _reloadFor - (Time.time - _reloadAt);
            _reloadAt = -1f;
            if (held == _reloadGear && left > 0.3f) PlayReload(left);
        }

        /// <summary>Drive the held gun's "Reload" clip so it lasts the given time.</summary>
        private void PlayReload(float seconds)
        {
            Weapon w = HeldWeapon();
            Animation a = w ? AnimOf(w) : null;
            AnimationState st = a ? a["Reload"] : null;
            // Without a Reload clip, or while aiming down sights, nothing plays.
            if (!st || w.IsAds) return;                 // ads owns the view: the mag clicks home unseen
            EndReload();
            // The clip is stretched to fit: a 2 s clip with 1 s left plays at speed 2, and the
            // reload sounds use the same speed.
            st.speed = st.length / seconds;
            a.Stop();
            a.Play("Reload");
            var rs = ReloadSounds(w);
            if (rs != null)
                AudioSequenceManager.PlayPlayerSequence(rs, Player.LocalPlayer, w.gameObject, st.speed);
            // let the game's server know the weapon is reloading
            try { Server.Instance.ReloadWeapon(w); } catch { }
            _reloading = w;
            // HandsTick ends the reload at this time.
            _reloadEnds = Time.time + seconds;
            AutoTest.Count("weapon_reload_anim");
        }

        private void EndReload()
        {
            Animation a = _reloading ? AnimOf(_reloading) : null;
            // Speed goes back to 1, so the game's own reloads play at normal pace.
            if (a) { AnimationState st = a["Reload"]; if (st != null) st.speed = 1f; }
            _reloading = null;
        }

        /// <summary>R reloads a gun short of rounds, or plays the inspect clip when it is full.</summary>
        private void ReloadKey(Gear g)
        {
            Keyboard kb = Keyboard.current;
            if (kb == null || !kb.rKey.wasPressedThisFrame || ChatManager.IsTyping
                || Hud.ModalOpen || Cursor.lockState != CursorLockMode.Locked) return;
            // Guns with no magazine never reload on R; they only inspect.
            int mag = GearCatalog.Magazine(g);
            if (mag > 0 && AmmoOf(g) < mag)
            {
                // Mid-reload the key means nothing — re-sending would restart the reaction.
                if (!_mine.TryGetValue(g, out var v) || Time.time >= v.Item2) Send(3);
                return;
            }
            Weapon w = HeldWeapon();
            Animation a = w ? AnimOf(w) : null;
            // No inspect while aiming or while a Reload or Inspect clip is playing.
            if (!a || w.IsAds || a.IsPlaying("Reload") || a.IsPlaying("Inspect")) return;
            try { InspectAnim?.Invoke(w, new object[] { true }); AutoTest.Count("weapon_inspect"); }
            catch { }
        }

        /// <summary>Firing (or anything else) interrupts the intro.</summary>
        private void StopInspect()
        {
            Weapon w = HeldWeapon();
            Animation a = w ? AnimOf(w) : null;
            // The idle clip replaces the stopped inspect so the gun doesn't freeze.
            if (a && a.IsPlaying("Inspect")) { a.Stop(); a.Play("Idle"); }
        }

        /// <summary>Tooltip DPS at the best star and the equipped fire-rate mod.</summary>
        public static int DpsNow(ulong key, Gear g, Rarity r, bool atFull = false)
        {
            // The server reads its own vault and a client reads its copy; with neither, DPS is 0.
            VaultData v = Loot.Instance ? (FishNet.InstanceFinder.IsServerStarted ? Loot.Instance.Vault : Loot.Instance.ClientVault) : null;
            if (v == null) return 0;
            // Base damage is the weapon value at its best star times the DamageMultiplier setting,
            // or 1 when that is unset.
            float bonus = v.WeaponValue(key, g, r, v.BestStar(key, g, r)) * (DamageMultiplier?.Value ?? 1f);
            // The fire rate is the inverse of the mod's time multiplier: 0.8 gives 1.25.
            float firerate = 1f / WeaponMods.TimeMult(v.ModOf(key, g, 1));
            if (g == Gear.Gatling)
                return Mathf.RoundToInt(bonus * 12f * GatlingBarrels(r) * firerate);
            if (g == Gear.Laser)
                return Mathf.RoundToInt(bonus * firerate * (atFull ? 3f : 2f));
            float cd = GearCatalog.Cooldown(g, r);
            if (cd <= 0.01f || g == Gear.WaterCannon) return 0;
            // Other guns deal bonus per shortened cooldown: bonus 30, cooldown 1.5 and fire rate
            // 1.25 give 30 / 1.2 = 25. A near-zero cooldown or the WaterCannon gives 0.
            return Mathf.RoundToInt(bonus / (cd / firerate));
        }
    }
}
