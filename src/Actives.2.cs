using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    // Actives are consumables kept in the vault like any gear. During a round the player presses K to spend one: a server-authoritative effect.
    // Overclock speeds up turrets for a while, FieldRepair patches sockets near you (and the core when close), a Decoy draws the wave away,
    // a NetCannon scoops nets into the cannon loader, a Shockwave knocks back everything around you.
    public class Actives : MonoBehaviour
    {
        public static Actives Instance;
        public const Key UseKey = Key.K;                       // client press -> server
        public const float Lock = 3f;                            // per-player cooldown once used

        private readonly Dictionary<ulong, float> _readyAt = new Dictionary<ulong, float>();
        private float _myReadyAt, _myCooldown = 1f;              // client mirror for the HUD
        private static Gear? _picked;                             // client-side display preference

        static Actives()
        {
            GenericWriter<ActiveUse>.SetWrite((w, v) => w.WriteByte((byte)v.Gear));
            GenericReader<ActiveUse>.SetRead(r => new ActiveUse { Gear = (Gear)r.ReadByte() });
            GenericWriter<ActiveState>.SetWrite((w, v) => { w.WriteInt32(v.PlayerId); w.WriteSingle(v.Cooldown); });
            GenericReader<ActiveState>.SetRead(r => new ActiveState { PlayerId = r.ReadInt32(), Cooldown = r.ReadSingle() });
        }

        private void Awake()
        {
            Instance = this;
        }

        public bool ClientHasActive => Loot.Instance && Owned(Loot.Instance.ClientVault).Count > 0;          // some vault copy is an active

        // Best owned rarity per active, in catalog order.
        public static List<(Gear g, Rarity r)> Owned(VaultData v)
        {
            var list = new List<(Gear, Rarity)>();
            foreach (var g in GearCatalog.All.Where(GearCatalog.IsActive))
                for (int r = 3; r >= 0; r--)
                    if (v.Count(g, (Rarity)(byte)r) > 0) { list.Add((g, (Rarity)(byte)r)); break; }
            return list;
        }

        // The one you spend next: your pick if you still own it, else the first owned.
        private static int PickedIndex(List<(Gear g, Rarity r)> owned) => Mathf.Max(0, _picked == null ? 0 : owned.FindIndex(x => x.g == _picked.Value));

        private void Update()
        {
            // ---- one-time registrations per NetworkManager -------
            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm && nm != _registeredOn)
            {
                _registeredOn = nm;
                nm.ServerManager.RegisterBroadcast<ActiveUse>(Net.Safe<ActiveUse>((conn, u, ch) =>
                {
                    // Spend by WHO (the conn's player object), not who the client claims.
                    Player p = PlayerManager.Players.FirstOrDefault(x => x && x.Owner == conn);
                    if (p) ServerUse(p, u.Gear);
                }));
                nm.ClientManager.RegisterBroadcast<ActiveState>((s, ch) =>
                {
                    if (!Player.LocalPlayer || s.PlayerId != Player.LocalPlayer.ObjectId) return;
                    _myCooldown = Mathf.Max(0.1f, s.Cooldown);
                    _myReadyAt = Time.time + s.Cooldown;
                });
            }

            // ---- input: K spends; SHIFT+K cycles which active K fires next (your pick among several owned) ---------
            Keyboard kb = Keyboard.current;
            if (kb != null && kb[UseKey].wasPressedThisFrame && !ChatManager.IsTyping && !Hud.ModalOpen && InstanceFinder.IsClientStarted)
            {
                var owned = Owned(Loot.Instance.ClientVault);
                if (owned.Count == 0) Hud.Banner(Hud.Keys(L10n.T("activeNone")), 2.5f);
                else if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)
                {
                    int next = (PickedIndex(owned) + 1) % owned.Count;
                    _picked = owned[next].g;
                    Hud.Banner(Hud.Keys(L10n.T("activePicked", GearCatalog.Label(owned[next].g, owned[next].r), next + 1, owned.Count)), 1.5f);
                    Fx.Sound("EquipItem", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.6f);
                }
                else if (!Siege.Instance.ViewActive) Hud.Banner(L10n.T("activeRoundOnly"), 2f);
                else InstanceFinder.ClientManager.Broadcast(new ActiveUse { Gear = owned[PickedIndex(owned)].g });     // server re-validates EVERYTHING
            }

            DrawHud();
        }

        // ---- server --------------------------------------------------------------------------------------------------
        public bool ServerUse(Player who, Gear g)
        {
            if (!Siege.Instance.ServerActive || !who || !who.Transform || !PlayerManager.AlivePlayers.Contains(who)) return false;
            int idx = Owned(Loot.Instance.Vault).FindIndex(x => x.g == g);
            if (idx < 0) return false;                                                                   // none owned, no cast
            Rarity r = Owned(Loot.Instance.Vault)[idx].r;
            ulong key = Loot.KeyOf(who);
            if (_readyAt.TryGetValue(key, out float at) && Time.time < at) return false;

            float v = Loot.Instance.Vault.ValueOf(g, r);
            Vector3 pos = who.Transform.position;
            Vector3 fwd = who.Transform.forward; fwd.y = 0;

            switch (g)
            {
                case Gear.Overclock:                                                                     // every turret overclocked for a stretch
                    Turrets.OverclockUntil = Mathf.Max(Turrets.OverclockUntil, Time.time + v);
                    Fx.Announce("activeOverclock", Mathf.RoundToInt(v));
                    break;

                case Gear.FieldRepair:                                                                   // patches sockets in range, free; heals the core if you're near it
                {
                    List<Vector3> fixedAt = BuildSystem.Instance.ServerRepairArea(pos, 10f, v);
                    Vector3 toCore = (Siege.Instance.CorePos - pos).Flat();
                    if (toCore.magnitude <= 12f && Siege.Instance.ServerHealCore(v * 0.5f) > 0) fixedAt.Add(Siege.Instance.CorePos + Vector3.up * 2);
                    if (fixedAt.Count == 0) return false;                                                // nothing in range needed it — don't eat the lock
                    foreach (var p in fixedAt) Fx.Send(FxKind.Heal, pos + Vector3.up, p + Vector3.up * 0.5f);
                    Fx.Send(FxKind.Sell, pos, pos);
                    break;
                }

                case Gear.Decoy:                                                                          // a decoy a few steps in front of you
                    Siege.Instance.ServerDecoy(pos + (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) * 2.5f, v);
                    break;

                case Gear.NetCannon:                                                                      // scoop into the cannon's net loader
                    if (FortressNet.Instance.ServerNetCount(who.ObjectId) >= FortressNet.Instance.ServerCapOf(who.ObjectId)) return false;      // already at the loader cap — don't eat the lock either
                    FortressNet.Instance.ServerScoopAround(who, v);
                    break;

                case Gear.Shockwave:                                                                      // knocks back what's around you; nothing hit, nothing spent
                    if (Siege.Instance.ServerShockwave(pos, 6f, v, Mathf.RoundToInt(40 * FortressPlugin.Instance.WaveHpMult), who) == 0) return false;
                    break;
            }

            Loot.Instance.Vault.Add(g, r, -1);                                                           // spent — the active, every time
            Loot.Instance.SaveVault();
            _readyAt[key] = Time.time + Lock;
            InstanceFinder.ServerManager.Broadcast(new ActiveState { PlayerId = who.ObjectId, Cooldown = Lock });
            AutoTest.Count("active_" + g, 1);
            return true;
        }

        public void DebugResetCooldown(Player who) => _readyAt.Remove(Loot.KeyOf(who));

        // ---- client HUD: one panel, hidden while there's nothing to spend -----------------------
        private Image _panel, _pic;
        private TextMeshProUGUI _label, _count;
        private Hud.Bar _bar;
        private NetworkManager _registeredOn;                 // which NetworkManager already has our broadcasts (re-register when it changes)

        private void DrawHud()
        {
            List<(Gear g, Rarity r)> owned = Player.LocalPlayer && Loot.Instance ? Owned(Loot.Instance.ClientVault) : new List<(Gear, Rarity)>();
            if (owned.Count == 0 || !Siege.Instance || !Siege.Instance.ViewActive || !Hud.Font)
            {
                if (_panel) _panel.gameObject.SetActive(false);
                return;
            }
            if (!_panel)
            {
                _panel = Hud.Box(Hud.Root, new Vector2(1, 0), new Vector2(-24, 264), new Vector2(320f, 62f), Hud.Panel, 16f);
                _pic = Hud.PictureSlot(_panel.transform, new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(52f, 52f));
                _label = Hud.Label(_panel.transform, "", 21f, new Vector2(0, 1), new Vector2(64, -8), new Vector2(200f, 30f), TextAlignmentOptions.TopLeft, null, false, false, new Vector2(0, 1));
                _label.enableWordWrapping = false;
                _label.enableAutoSizing = true;
                _label.fontSizeMin = 14f;
                _label.fontSizeMax = 21f;
                _count = Hud.Label(_panel.transform, "", 16f, new Vector2(1, 1), new Vector2(-10, -10), new Vector2(50f, 26f), TextAlignmentOptions.TopRight, Hud.Muted, false, false, new Vector2(1, 1));
                _bar = Hud.Bar.Make(_panel.transform, new Vector2(0f, 0f), new Vector2(64f, 12f), new Vector2(242f, 10f), Hud.Accent);
            }
            _panel.gameObject.SetActive(true);
            int i = PickedIndex(owned);
            var (g, r) = owned[i];
            _count.text = owned.Count > 1 ? $"{i + 1}/{owned.Count}" : "";
            Hud.ShowPicture(_pic, "Gear" + g);
            float left = _myReadyAt - Time.time;
            bool ready = left <= 0;
            string state = ready ? $"<color={Hud.Hex(Hud.Good)}>{L10n.T("activeReady")}</color>" : $"<color={Hud.Hex(Hud.Muted)}>{Mathf.CeilToInt(left)}s</color>";
            int have = GearCatalog.Rarities.Sum(x => Loot.Instance.ClientVault.Count(g, x));               // any rarity
            _label.text = Hud.Keys($"[K] <color=#{GearCatalog.Hex(r)}>{GearCatalog.Name(g)}</color> ×{have}  {state}");
            _bar.Set(ready ? 1f : 1f - left / _myCooldown, ready ? Hud.Good : Hud.Accent);
        }
    }
}
