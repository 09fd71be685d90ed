/*
 * Lets the local player use one-shot gear from the vault with K, or cycle the selection with
 * Shift+K, and draws a panel showing the selected item and its cooldown. The client sends only the
 * gear kind, as a one-byte broadcast. The server works out the rarity and star tier from its own
 * vault, checks round state, liveness and a per-player cooldown, applies the effect, spends one
 * item and broadcasts the new cooldown. Owned builds the list that the server, the cycling and the
 * panel all index into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    public class Actives : MonoBehaviour
    {
        public static Actives Instance;
        public const Key UseKey = Key.K;
        /// <summary>
        /// Seconds between successful uses; it is both the server's gate and the Cooldown sent to
        /// clients for the bar.
        /// </summary>
        public const float Lock = 3f;

        static Actives()
        {
            // Serializers so these structs can travel as broadcasts: ActiveUse as one gear byte,
            // ActiveState as an int32 player id then a float; each reader must keep its writer's
            // field order.
            FishNet.Serializing.GenericWriter<ActiveUse>.SetWrite((w, v) => { w.WriteByte((byte)v.Gear); });
            FishNet.Serializing.GenericReader<ActiveUse>.SetRead(r => new ActiveUse { Gear = (Gear)r.ReadByte() });
            FishNet.Serializing.GenericWriter<ActiveState>.SetWrite((w, v) => { w.WriteInt32(v.PlayerId); w.WriteSingle(v.Cooldown); });
            FishNet.Serializing.GenericReader<ActiveState>.SetRead(r => new ActiveState { PlayerId = r.ReadInt32(), Cooldown = r.ReadSingle() });
        }

        /// <summary>
        /// Server side: the Time.time after which each player, keyed by Loot.KeyOf, may use again.
        /// </summary>
        readonly Dictionary<ulong, float> _readyAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Local player's cooldown end and length from the last ActiveState; the length starts at 1
        /// and is floored at 0.1 because the bar divides by it.
        /// </summary>
        float _myReadyAt, _myCooldown = 1f;
        (int, int, Gear, Rarity, int, int) _shown;
        /// <summary>
        /// _shown holds the last drawn (index, count, gear, rarity, extras, seconds left); this
        /// timer still forces a relabel every half second.
        /// </summary>
        float _relabelAt;
        static readonly List<(Gear, Rarity, int)> NoneOwned = new List<(Gear, Rarity, int)>();
        /// <summary>
        /// Kept as a gear kind, not an index, so it keeps pointing at the same item as others run
        /// out; a null or unowned kind falls back to entry 0.
        /// </summary>
        static Gear? _picked;

        UnityEngine.UI.Image _panel, _pic;
        TextMeshProUGUI _label, _count;
        Hud.Bar _bar;
        FishNet.Managing.NetworkManager _registeredOn;

        void Awake() { Instance = this; }
        public bool ClientHasActive => Loot.Instance && Owned(Loot.Instance.ClientVault).Count > 0;

        // Each kind's highest arrival stands for it, so the whole row can be spent down.
        public static List<(Gear, Rarity, int)> Owned(VaultData v)
        {
            // At most one entry per kind, taken from the highest rarity held and the highest star
            // tier with a count. With Decoy held only at rarity 2, stars 0 and 1, the entry is
            // (Decoy, 2, 1), and ServerUse spends from that tier.
            var o = new List<(Gear, Rarity, int)>();
            foreach (var g in GearCatalog.All)
            {
                if (!GearCatalog.IsActive(g) || g == Gear.NetCannon) continue;
                for (var ri = 3; ri >= 0; ri--)
                {
                    var r = (Rarity)ri;
                    var at = 0;
                    for (var s = 3; s >= 0; s--)
                        if (v.Count(g, r, s) > 0) { at = s; break; }
                    // A rarity also counts when any vault key names this gear and rarity, in which
                    // case the star stays 0.
                    if (v.Count(g, r, 0) > 0 || AnyStars(v, g, r)) { o.Add((g, r, at)); break; }
                }
            }
            return o;
        }
        static bool AnyStars(VaultData v, Gear g, Rarity r)
        {
            foreach (var key in v.Owned.Keys) if (key.Item1 == g && key.Item2 == r) return true;
            return false;
        }

        static int PickedIndex(List<(Gear, Rarity, int)> owned)
        {
            if (_picked is Gear g) for (var i = 0; i < owned.Count; i++) if (owned[i].Item1 == g) return i;
            return 0;
        }

        void Update()
        {
            var nm = FishNet.InstanceFinder.NetworkManager;
            if (nm && nm != _registeredOn)
            {
                _registeredOn = nm;
                // Maps the sending connection to the player it owns and drops messages with no
                // player; the flag accepts only authenticated clients. A refusal sends nothing
                // back.
                nm.ServerManager.RegisterBroadcast<ActiveUse>(Net.Safe<ActiveUse>(
                    (conn, u, ch) =>
                    {
                        var who = PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
                        if (who) ServerUse(who, u.Gear);
                    }), true);
                nm.ClientManager.RegisterBroadcast<ActiveState>(
                    (s, ch) =>
                    {
                        if (!Player.LocalPlayer || s.PlayerId != Player.LocalPlayer.ObjectId) return;
                        _myCooldown = Mathf.Max(0.1f, s.Cooldown);
                        // ActiveState reaches every client, so each keeps only its own; the
                        // countdown starts on the local clock when the message arrives.
                        _myReadyAt = Time.time + s.Cooldown;
                    });
            }

            var kb = Keyboard.current;
            if (kb != null && kb[UseKey].wasPressedThisFrame && !ChatManager.IsTyping
                && !Hud.ModalOpen && InstanceFinder.IsClientStarted)
            {
                var owned = Owned(Loot.Instance.ClientVault);
                if (owned.Count == 0) Hud.Banner(Hud.Keys(L10n.T("activeNone")));
                else if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)
                {
                    // Wraps around: with 3 owned and index 2 selected, (2 + 1) % 3 selects 0.
                    var next = (PickedIndex(owned) + 1) % owned.Count;
                    _picked = owned[next].Item1;
                    Hud.Banner(Hud.Keys(L10n.T("activePicked",
                        GearCatalog.Label(owned[next].Item1, owned[next].Item2)
                        + (owned[next].Item3 > 0 ? " " + new string('★', owned[next].Item3) : ""),
                        next + 1, owned.Count)), 1.5f);
                    Fx.Sound("EquipItem", Player.LocalPlayer ? Player.LocalPlayer.Transform.position
                                                             : Vector3.zero, 0.6f);
                }
                // A consumable only means anything while someone is being asked to
                // fight; held past the asking wave it would fire at setup and do
                // nothing. Held is held, so this is the honest answer to "why".
                else if (!Siege.Instance.ViewActive)
                    Hud.Banner(L10n.T("activeRoundOnly"), 2f);
                else InstanceFinder.ClientManager.Broadcast(
                    new ActiveUse { Gear = owned[PickedIndex(owned)].Item1 });
            }
            DrawHud();
        }

        // ---------------------------------------------------- server

        public bool ServerUse(Player who, Gear g)
        {
            if (!Siege.Instance.ServerActive || !who || !who.Transform || !PlayerManager.AlivePlayers.Contains(who)) return false;
            var owned = Owned(Loot.Instance.Vault);
            // Rarity and star come from the server's own list, so the client cannot choose which
            // tier is spent.
            var at = owned.FindIndex(x => x.Item1 == g);
            if (at < 0) return false;
            var r = owned[at].Item2;
            var s = owned[at].Item3;
            var k = Loot.KeyOf(who);
            if (_readyAt.TryGetValue(k, out var ra) && Time.time < ra) return false;

            var value = Loot.Instance.Vault.ValueOf(g, r, s);
            var p = who.Transform.position;
            // If the player looks straight up or down, the flattened facing is near zero and the
            // decoy falls back to world forward.
            var fwd = who.Transform.forward; fwd.y = 0f;

            switch (g)
            {
                case Gear.Overclock:
                    // Max extends a running overclock and never shortens it: with 4 s left and a
                    // value of 10, it ends 10 s from now.
                    Turrets.OverclockUntil = Mathf.Max(Turrets.OverclockUntil, Time.time + value);
                    Fx.Announce("activeOverclock", Mathf.RoundToInt(value));
                    break;
                case Gear.FieldRepair:
                    // Repairs within 10 units; a core within 12 flat units is also healed by half
                    // the value, and becomes a beam target only if health was restored.
                    var touched = BuildSystem.Instance.ServerRepairArea(p, 10f, value);
                    var have = VecExt.Flat(Siege.Instance.CorePos - p);
                    if (have.magnitude <= 12f && Siege.Instance.ServerHealCore(value * 0.5f) > 0)
                        touched.Add(Siege.Instance.CorePos + Vector3.up * 2f);
                    // A full bar, a full core and no wreckage is a wasted consumable,
                    // not a felt one.
                    if (touched.Count == 0) return false;
                    foreach (var tp in touched) Fx.Send(FxKind.Heal, p + Vector3.up, tp + Vector3.up * 0.5f, 0, 0, 0);
                    Fx.Send(FxKind.Sell, p, p, 0, 0, 0);
                    break;
                case Gear.Decoy:
                    Siege.Instance.ServerDecoy(p + (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) * 2.5f, value);
                    break;
                case Gear.NetCannon: return false;
                case Gear.Shockwave:
                    // A shockwave that reports zero spends nothing and starts no cooldown.
                    if (Siege.Instance.ServerShockwave(p, 6f, value,
                        Mathf.RoundToInt(40f * FortressPlugin.Instance.WaveHpMult), who) == 0) return false;
                    break;
            }
            Loot.Instance.Vault.AddStar(g, r, s, -1);
            Loot.Instance.SaveVault();
            // The cooldown starts only after an effect succeeded, and the broadcast is how clients
            // learn of it.
            _readyAt[k] = Time.time + Lock;
            InstanceFinder.ServerManager.Broadcast(
                new ActiveState { PlayerId = who.ObjectId, Cooldown = Lock }, true);
            AutoTest.Count("active_" + g, 1);
            return true;
        }

        /// <summary>
        /// Lets the player's next ServerUse pass the cooldown check at once.
        /// </summary>
        public void DebugResetCooldown(Player who) => _readyAt.Remove(Loot.KeyOf(who));

        // ---------------------------------------------------- hud

        void DrawHud()
        {
            var owned = Player.LocalPlayer && Loot.Instance ? Owned(Loot.Instance.ClientVault) : NoneOwned;
            // Hidden, not destroyed, while nothing is owned, no round is in view or the HUD font
            // isn't loaded.
            if (owned.Count <= 0 || !Siege.Instance || !Siege.Instance.ViewActive || !Hud.Font)
            {
                if (_panel) _panel.gameObject.SetActive(false);
                return;
            }
            // Built once; resetting _relabelAt forces the label to be written this frame.
            if (!_panel)
            {
                _panel = Hud.Box(Hud.Root, new Vector2(1, 0), new Vector2(-24, 264),
                    new Vector2(320, 62), Hud.Panel, 16f);
                _pic = Hud.PictureSlot(_panel.transform, new Vector2(0, .5f), new Vector2(6, 0), new Vector2(52, 52));
                _label = Hud.Label(_panel.transform, "", 21f, new Vector2(0, 1),
                    new Vector2(64, -8), new Vector2(200, 30),
                    TextAlignmentOptions.TopLeft, pivot: new Vector2(0, 1));
                _label.enableWordWrapping = false; _label.enableAutoSizing = true;
                _label.fontSizeMin = 14f; _label.fontSizeMax = 21f;
                _count = Hud.Label(_panel.transform, "", 16f, new Vector2(1, 1),
                    new Vector2(-10, -10), new Vector2(50, 26),
                    TextAlignmentOptions.TopRight, Hud.Muted, pivot: new Vector2(1, 1));
                _bar = Hud.Bar.Make(_panel.transform, new Vector2(0, 0),
                    new Vector2(64, 12), new Vector2(242, 10), Hud.Accent);
                _relabelAt = 0f;
            }
            _panel.gameObject.SetActive(true);
            var i = PickedIndex(owned);
            var (g, r, star) = owned[i];
            var rem = _myReadyAt - Time.time;
            var ready = rem <= 0f;
            var extras = 0;
            // The ×N count sums star-0 copies of the chosen kind over every rarity, so starred
            // copies are left out.
            foreach (var rr in GearCatalog.Rarities) extras += Loot.Instance.ClientVault.Count(g, rr, 0);
            // Seconds round up, so this tuple changes once per whole second: 2.3 s left shows 3s.
            var now = (i, owned.Count, g, r, extras, ready ? 0 : Mathf.CeilToInt(rem));
            if (!now.Equals(_shown) || Time.time >= _relabelAt)
            {
                _shown = now; _relabelAt = Time.time + .5f;
                _count.text = owned.Count > 1 ? $"{i + 1}/{owned.Count}" : "";
                Hud.ShowPicture(_pic, "Gear" + g);
                var t = ready ? "<color=" + Hud.Hex(Hud.Good) + ">" + L10n.T("activeReady") + "</color>"
                              : $"<color={Hud.Hex(Hud.Muted)}>{Mathf.CeilToInt(rem)}s</color>";
                _label.text = Hud.Keys($"[K] <color=#{GearCatalog.Hex(r)}>{GearCatalog.Name(g)}</color> ×{extras}  {t}");
            }
            // Fills over the cooldown: with 3 s total and 1.2 s left, 1 - 1.2 / 3 = 0.6.
            _bar.Set(ready ? 1f : 1f - rem / _myCooldown, ready ? Hud.Good : Hud.Accent);
        }
    }
}
