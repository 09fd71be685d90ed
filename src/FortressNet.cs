using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Broadcast;
using FishNet.Object;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BranoVo
{
    /// <summary>The owner's count of grilled fish on the belt.</summary>
    public struct BeltState : IBroadcast { public int Fish; }

    /// <summary>
    /// Per-player nets for the siege. A swing scoops in corpses and loose fish, and the catch is
    /// held until it is sold at the counter for siege coins. The net's size can be bought up, and
    /// the counter also sells ready-cooked food.
    /// </summary>
    public class FortressNet : MonoBehaviour
    {
        public static FortressNet Instance;
        /// <summary>How many fish the net takes, by rank, server-owned.</summary>
        public static readonly int[] Capacity = { 5, 10, 20 };
        /// <summary>And what it costs to be able to keep more.</summary>
        public static readonly int[] UpgradeCost = { 60, 150 };
        private readonly Dictionary<Creature, (int value, float left)> _corpses = new Dictionary<Creature, (int, float)>();
        private readonly Queue<Creature> _corpseOrder = new Queue<Creature>();
        private readonly Dictionary<int, (int count, int value)> _nets = new Dictionary<int, (int, int)>();
        /// <summary>Fish we bought for people standing at the counter, so Cookness decides when they stop being food.</summary>
        private readonly HashSet<Item> _food = new HashSet<Item>();
        private int _netLevel;
        private float _nextTick;
        private NetState _mine;
        private static int CorpseCap => FortressPlugin.Instance ? FortressPlugin.Instance.CorpseCapValue : 160;
        private FishNet.Managing.NetworkManager _registeredOn;
        public bool ClientNetFull => _mine.Capacity > 0 && _mine.Count >= _mine.Capacity;
        /// <summary>The local player's belt fish, as the server last said, plus what was just bought.</summary>
        public int ClientBackup;
        /// <summary>Shows bought belt fish at once, before the server's count comes back.</summary>
        public void PreviewBackup(int n) => ClientBackup += n;
        /// <summary>Grilled fish on each player's belt, by vault key, server-owned.</summary>
        private readonly Dictionary<ulong, int> _belts = new Dictionary<ulong, int>();
        private float _nextAutoEat;
        /// <summary>Which rank the client holds, counted back off its own Big Net discount.</summary>
        public int ClientNetLevel
        {
            get
            {
                var vault = Loot.Instance ? Loot.Instance.ClientVault : null;
                var p = vault != null && Player.LocalPlayer ? Mathf.RoundToInt(vault.PersonalValue(Loot.KeyOf(Player.LocalPlayer), Gear.BigNet)) : 0;
                return System.Array.IndexOf(Capacity, _mine.Capacity - p);
            }
        }
        private const float CounterRadius = 3f;
        private const float UseRadius = 4.5f;

        static FortressNet()
        {
            GenericWriter<NetState>.SetWrite((w, v) => { w.WriteInt32(v.PlayerId); w.WriteInt32(v.Count); w.WriteInt32(v.Capacity); w.WriteInt32(v.Value); });
            GenericReader<NetState>.SetRead(r => new NetState { PlayerId = r.ReadInt32(), Count = r.ReadInt32(), Capacity = r.ReadInt32(), Value = r.ReadInt32() });
            GenericWriter<NetRequest>.SetWrite((w, v) => { w.WriteBoolean(v.Sell); w.WriteInt32(v.Level); w.WriteBoolean(v.Food); });
            GenericReader<NetRequest>.SetRead(r => new NetRequest { Sell = r.ReadBoolean(), Level = r.ReadInt32(), Food = r.ReadBoolean() });
            GenericWriter<NetSwing>.SetWrite((w, v) => { w.WriteVector3(v.Origin); w.WriteVector3(v.Dir); });
            GenericReader<NetSwing>.SetRead(r => new NetSwing { Origin = r.ReadVector3(), Dir = r.ReadVector3() });
            GenericWriter<BeltState>.SetWrite((w, v) => w.WriteInt32(v.Fish));
            GenericReader<BeltState>.SetRead(r => new BeltState { Fish = r.ReadInt32() });
        }

        private void Awake() => Instance = this;
        /// <summary>The pitch as the server understands it.</summary>
        private int Cap => Capacity[Mathf.Clamp(_netLevel, 0, Capacity.Length - 1)];
        /// <summary>Your own pitch, the shared rank plus your Big Net perk.</summary>
        private int CapOf(int playerId) => Cap + Mathf.RoundToInt(Perks.Of(playerId, Gear.BigNet));
        /// <summary>Registers a corpse the nets can collect; the oldest are swept once there are too many.</summary>
        public void ServerAddCorpse(Creature c, int value)
        {
            if (!c || !c.IsSpawned) return;
            _corpses[c] = (value, Time.time + CorpseLife);
            _corpseOrder.Enqueue(c);
            if (_corpseOrder.Count > CorpseCap)
            {
                var live = _corpseOrder.Where(o => o && _corpses.ContainsKey(o)).Distinct().ToList();
                _corpseOrder.Clear();
                foreach (var o in live) _corpseOrder.Enqueue(o);
            }
            while (_corpses.Count > CorpseCap && _corpseOrder.Count > 0)
            {
                var oldest = _corpseOrder.Dequeue();
                if (!oldest || !_corpses.ContainsKey(oldest)) continue;
                _corpses.Remove(oldest);
                if (oldest.IsSpawned) oldest.DestroyItem();
                AutoTest.Count("corpses_swept", 1);
            }
        }

        /// <summary>Nearest corpse within the given distance.</summary>
        public Creature ServerNearestCorpse(Vector3 pos, float within)
            => _corpses.Keys.Where(c => c && c.IsSpawned && (c.transform.position - pos).sqrMagnitude < within * within)
                .OrderBy(c => (c.transform.position - pos).sqrMagnitude).FirstOrDefault();

        /// <summary>Claim a corpse for the net: removed on the server, its value going to the caller.</summary>
        public int ServerTakeCorpse(Creature c)
        {
            if (!c || !_corpses.TryGetValue(c, out var entry)) return 0;
            _corpses.Remove(c);
            if (c.IsSpawned) c.DestroyItem();
            return entry.value;
        }

        /// <summary>Corpses the net is holding.</summary>
        public IEnumerable<Creature> ServerCorpses() => _corpses.Keys.Where(c => c && c.IsSpawned);
        public IEnumerable<Vector3> ServerCorpsePositions() => _corpses.Keys.Where(c => c && c.IsSpawned).Select(c => c.transform.position);

        /// <summary>What the caller's counter actually holds, their own pitch included.</summary>
        public int ServerCapOf(int playerId) => CapOf(playerId);

        /// <summary>Corpses within reach are dropped into the caller's net, nearest first, until it is full.</summary>
        public int ServerScoopAround(Player p, float radius)
        {
            if (!p || !p.Transform) return 0;
            var pos = p.Transform.position;
            _nets.TryGetValue(p.ObjectId, out var mine);
            var cap = CapOf(p.ObjectId);
            var gathered = 0;
            foreach (var hit in _corpses.Where(kv => kv.Key && (kv.Key.transform.position - pos).sqrMagnitude < radius * radius)
                .OrderBy(kv => (kv.Key.transform.position - pos).sqrMagnitude).ToList())
            {
                if (mine.count >= cap) break;
                mine.count++;
                mine.value += hit.Value.value;
                gathered++;
                if (Perks.Legend(p, Gear.FishGloves)) { Siege.Instance.ServerAddCoins(Siege.Money(1)); Stats.Fished(p.ObjectId, Siege.Money(1)); }
                Fx.Send(FxKind.Scoop, hit.Key.transform.position, pos);
                hit.Key.DestroyItem();
                _corpses.Remove(hit.Key);
            }
            _nets[p.ObjectId] = mine;
            Send(p.ObjectId);
            return gathered;
        }

        public int ServerNetCount(int playerId) => _nets.TryGetValue(playerId, out var v) ? v.count : 0;
        /// <summary>The client's counter: count, capacity, value, for the shop's own receiving-side check.</summary>
        public (int count, int cap, int value) ClientNet => (_mine.Count, _mine.Capacity > 0 ? _mine.Capacity : Capacity[0], _mine.Value);

        public void ServerReset(bool keepSize = false)
        {
            foreach (var c in _corpses.Keys.Where(c => c && c.IsSpawned).ToList()) c.DestroyItem();
            _corpses.Clear();
            _corpseOrder.Clear();
            _nets.Clear();
            if (!keepSize) _netLevel = 0;
            foreach (var p in PlayerManager.Players) if (p) Send(p.ObjectId);
        }

        private void Send(int playerId)
        {
            _nets.TryGetValue(playerId, out var v);
            InstanceFinder.ServerManager.Broadcast(new NetState { PlayerId = playerId, Count = v.count, Capacity = CapOf(playerId), Value = v.value });
        }

        private void Update()
        {
            var nm = InstanceFinder.NetworkManager;
            if (nm && nm != _registeredOn)
            {
                _registeredOn = nm;
                nm.ClientManager.RegisterBroadcast<NetState>((s, ch) =>
                {
                    if (Player.LocalPlayer && s.PlayerId == Player.LocalPlayer.ObjectId) _mine = s;
                });
                nm.ServerManager.RegisterBroadcast<NetRequest>(Net.Safe<NetRequest>((conn, r, ch) =>
                {
                    var who = PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
                    // A food request with a positive Level buys that many belt fish, a negative
                    // one eats one off the belt, and 0 is a meal eaten on the spot.
                    if (r.Food) { if (who) { if (r.Level > 0) ServerBuyBelt(who, r.Level); else if (r.Level < 0) ServerEatBelt(who); else ServerBuyFood(who); } return; }
                    if (!r.Sell) { if (r.Level == _netLevel) ServerUpgrade(); return; }
                    if (who) ServerSell(who);
                }));
                nm.ServerManager.RegisterBroadcast<NetSwing>(Net.Safe<NetSwing>((conn, s, ch) =>
                {
                    var who = PlayerManager.Players.FirstOrDefault(p => p && p.Owner == conn);
                    if (who) ServerSwing(who, s.Origin, s.Dir);
                }));
                nm.ClientManager.RegisterBroadcast<BeltState>((s, ch) => ClientBackup = s.Fish);
                nm.ClientManager.OnClientConnectionState += a => { if (a.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting) { _mine = default; ClientBackup = 0; } };
                nm.ServerManager.OnServerConnectionState += a => { if (a.ConnectionState == FishNet.Transporting.LocalConnectionState.Starting) _belts.Clear(); };
            }
            if (InstanceFinder.IsServerStarted && Time.time >= _nextTick)
            {
                _nextTick = Time.time + 0.25f;
                ServerTick();
            }
            ClientInput();
            AutoEat();
        }

        private const float CorpseLife = 150f;

        private void ServerTick()
        {
            var island = FortressIsland.Instance;
            if (!island || !island.Exists) return;
            foreach (var kv in _corpses.Where(kv => !kv.Key || !kv.Key.IsSpawned || Time.time > kv.Value.left).ToList())
            {
                if (kv.Key && kv.Key.IsSpawned) kv.Key.DestroyItem();
                _corpses.Remove(kv.Key);
            }
            var counter = island.CounterPos;
            foreach (var p in PlayerManager.AlivePlayers)
            {
                if (!p || !p.Transform) continue;
                var pos = p.Transform.position;
                var changed = !_nets.TryGetValue(p.ObjectId, out var mine);
                var cap = CapOf(p.ObjectId);
                if (mine.count >= cap && Perks.Legend(p, Gear.BigNet) && (pos - counter).sqrMagnitude >= 3f * 3f)
                {
                    var coins = Mathf.RoundToInt(mine.value * 0.8f * (1f + Perks.Of(p, Gear.FishGloves)));
                    Siege.Instance.ServerAddCoins(coins);
                    Stats.Fished(p.ObjectId, coins);
                    Fx.Send(FxKind.Sell, pos, pos, 0, coins, 0);
                    AutoTest.Count("legend_autosell", 1);
                    Perks.Proc(Gear.BigNet, pos);
                    mine = default;
                    changed = true;
                }
                _nets[p.ObjectId] = mine;
                if (changed) Send(p.ObjectId);
            }
        }

        public const float SwingReach = 3.2f;
        public const float SwingHalfAngle = 55f;

        /// <summary>A swing of the net: scoop what ran into it, visibly, or sell at the counter when that is where it lands.</summary>
        public void ServerSwing(Player p, Vector3 origin, Vector3 dir)
        {
            var island = FortressIsland.Instance;
            if (!p || !p.Transform || !island || !island.Exists || !PlayerManager.AlivePlayers.Contains(p) || dir.sqrMagnitude < 0.01f) return;
            var pos = p.Transform.position;
            if (!island.OnIsland(pos, 42f)) return;
            if ((origin - pos).sqrMagnitude > 3f * 3f) origin = pos + Vector3.up * 1.6f;
            var flat = new Vector3(dir.x, 0f, dir.z).normalized;
            _nets.TryGetValue(p.ObjectId, out var mine);
            // Held near the counter and swung at it: hand it over.
            if (island && mine.count > 0)
            {
                var toC = island.CounterPos - pos;
                if (toC.sqrMagnitude < UseRadius * UseRadius && Vector3.Angle(flat, new Vector3(toC.x, 0f, toC.z)) < 60f) { ServerSell(p); return; }
            }
            var cap = CapOf(p.ObjectId);
            var seen = new HashSet<Item>(); // a body scooped here is not taken again below as a loose fish
            foreach (var corpse in _corpses.Keys.Where(c => c && c.IsSpawned)
                .Select(c => (corpse: c, rel: c.transform.position - pos))
                .Where(x => x.rel.sqrMagnitude < 3.2f * 3.2f && Mathf.Abs(x.rel.y) < 2.5f
                    && (new Vector2(x.rel.x, x.rel.z).sqrMagnitude < 0.8f || Vector3.Angle(flat, new Vector3(x.rel.x, 0f, x.rel.z)) < SwingHalfAngle))
                .OrderBy(x => x.rel.sqrMagnitude).Select(x => x.corpse).ToList())
            {
                if (mine.count >= cap) break;
                var value = _corpses[corpse].value;
                _corpses.Remove(corpse);
                seen.Add(corpse);
                mine.count++;
                mine.value += value;
                if (Perks.Legend(p, Gear.FishGloves)) { Siege.Instance.ServerAddCoins(Siege.Money(1)); Stats.Fished(p.ObjectId, Siege.Money(1)); Perks.Proc(Gear.FishGloves, pos); }
                Fx.Send(FxKind.Scoop, corpse.transform.position, pos, corpse.ObjectId, 0, p.ObjectId);
                StartCoroutine(Remove(corpse));
                AutoTest.Count("net_scooped", 1);
            }
            foreach (var col in Physics.OverlapSphere(pos + flat * 1.6f + Vector3.up * 0.6f, SwingReach, ~0, QueryTriggerInteraction.Ignore))
            {
                if (mine.count >= cap) break;
                var item = ItemManager.Get(col);
                if (!item || !seen.Add(item) || item.Holder || item.IsDestroying || item.IsDeinitializing || item.DeadPlayer) continue;
                var c = item.Creature;
                if (c && c.BossType == BossType.None && !_corpses.ContainsKey(c) && !FortressPlugin.Alive.Contains(c) && item.TotalWorth > 0)
                {
                    var rel = item.transform.position - pos;
                    if (rel.sqrMagnitude > 3.2f * 3.2f || Mathf.Abs(rel.y) > 2.5f) continue;
                    if (new Vector2(rel.x, rel.z).sqrMagnitude > 0.8f && Vector3.Angle(flat, new Vector3(rel.x, 0f, rel.z)) > SwingHalfAngle) continue;
                    mine.count++;
                    mine.value += item.TotalWorth;
                    Fx.Send(FxKind.Scoop, item.transform.position, pos, item.ObjectId, 0, p.ObjectId);
                    StartCoroutine(Remove(item));
                    AutoTest.Count("net_scooped_fish", 1);
                }
            }
            _nets[p.ObjectId] = mine;
            Send(p.ObjectId);
        }

        private static IEnumerator Remove(Item c)
        {
            yield return new WaitForSeconds(0.15f);
            if (c && c.IsSpawned) c.DestroyItem();
        }

        /// <summary>A crate the shop eats: anything of value is bought, the crate gone either way.</summary>
        public void ServerSellThrown(Item item, Vector3 into)
        {
            if (Swallow.IsGoing(item) || _food.Contains(item)) return;
            if (item is Creature fish && _corpses.TryGetValue(fish, out var entry))
            {
                if (!Siege.Instance.ServerActive) return;
                _corpses.Remove(fish);
                Siege.Instance.ServerAddCoins(entry.value);
                if (item.LastHolder) Stats.Fished(item.LastHolder.ObjectId, entry.value);
                Fx.Send(FxKind.Sell, item.transform.position, item.transform.position, 0, entry.value, 0);
                Swallow.Server(fish, into, Gulp.Crate);
                AutoTest.Count("crate_sold_body", 1);
                return;
            }
            if (item.TotalWorth <= 0) return;
            MoneyManager.SellItem(item);
            Swallow.Server(item, into, Gulp.Crate);
            AutoTest.Count("crate_sold_item", 1);
        }

        public void ServerSell(Player p)
        {
            var island = FortressIsland.Instance;
            if (!p || !p.Transform || !island || !island.Exists || !_nets.TryGetValue(p.ObjectId, out var mine) || mine.count == 0) return;
            if ((p.Transform.position - island.CounterPos).sqrMagnitude > UseRadius * UseRadius) return;
            var coins = Mathf.RoundToInt(mine.value * (1f + Perks.Of(p, Gear.FishGloves)));
            Siege.Instance.ServerPay(coins);
            Stats.Fished(p.ObjectId, coins);
            Fx.Send(FxKind.Sell, island.CounterPos, island.CounterPos, 0, coins, 0);
            AutoTest.Count("net_sold", mine.count);
            _nets[p.ObjectId] = (0, 0);
            Send(p.ObjectId);
        }

        // --- the counter's own stock -------------------------------------------------
        public const int FoodCost = 25;
        public const float FoodGrace = 6f;

        /// <summary>The player buys a cooked bass, handed to them to eat.</summary>
        private void ServerBuyFood(Player who)
        {
            var island = FortressIsland.Instance;
            var bass = GameInfo.GetSpawnable("bass");
            if (!island || !island.Exists || !bass || !who || !who.Transform || !PlayerManager.AlivePlayers.Contains(who)) return;
            if (!Siege.Instance.ServerTrySpend(Siege.Money(FoodCost))) return;
            Serve(who, bass);
            AutoTest.Count("stall_food", 1);
        }

        /// <summary>A cooked bass handed to the player to eat; eaten anyway once it is left over.</summary>
        private void Serve(Player who, Item bass)
        {
            var fish = UnityEngine.Object.Instantiate(bass, who.Transform.position + Vector3.up * 1.2f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), Server.Instance.DynamicObjectsHolder);
            if (fish.Creature) fish.Creature.ServerKillOnSpawn();
            Server.Instance.Spawn(fish.gameObject);
            fish._cookness.Value = 1f;
            _food.Add(fish);
            Loot.HandToEat(who, fish);
            StartCoroutine(EatenAnyway(who, fish));
        }

        // --- belt fish ----------------------------------------------------------
        /// <summary>Five belt fish cost this much (through Siege.Money).</summary>
        private const int BackupCost = 100, BackupCount = 5;

        private int BeltOf(Player who) => _belts.TryGetValue(Loot.KeyOf(who), out var n) ? n : 0;

        /// <summary>Tells the owner how many fish hang on their belt; it also takes back a refused preview.</summary>
        private void SendBelt(Player who) => InstanceFinder.ServerManager.Broadcast(who.Owner, new BeltState { Fish = BeltOf(who) });

        /// <summary>The player buys grilled fish for the belt at the stall.</summary>
        private void ServerBuyBelt(Player who, int n)
        {
            var island = FortressIsland.Instance;
            n = Mathf.Clamp(n, 1, 10);
            if (island && island.Exists && who.Transform && PlayerManager.AlivePlayers.Contains(who)
                && Siege.Instance.ServerTrySpend(Siege.Money(BackupCost * n / BackupCount), true))
            {
                _belts[Loot.KeyOf(who)] = BeltOf(who) + n;
                AutoTest.Count("stall_backup", n);
            }
            SendBelt(who);
        }

        /// <summary>One fish off the belt, handed over to be eaten wherever the player is.</summary>
        private void ServerEatBelt(Player who)
        {
            var bass = GameInfo.GetSpawnable("bass");
            int n = BeltOf(who);
            if (n > 0 && bass && who.Transform && PlayerManager.AlivePlayers.Contains(who))
            {
                _belts[Loot.KeyOf(who)] = n - 1;
                Serve(who, bass);
                AutoTest.Count("belt_eaten", 1);
            }
            SendBelt(who);
        }

        /// <summary>The two food settings: a belt fish when hunger is under 10% or health under half.</summary>
        private void AutoEat()
        {
            var me = Player.LocalPlayer;
            if (ClientBackup <= 0 || Time.time < _nextAutoEat || !me || !me.Vitals || !InstanceFinder.IsClientStarted) return;
            if (me.Dying && me.Dying.IsDead || me.Eating && me.Eating._isEating.Value) return;
            var v = me.Vitals;
            bool hungry = ClientSettings.AutoEatHungry != null && ClientSettings.AutoEatHungry.Value && v.Fullness < 0.1f * v.MaxFullness;
            bool hurt = ClientSettings.AutoEatLowHealth != null && ClientSettings.AutoEatLowHealth.Value && v.Hp < 0.5f * v.MaxHp;
            if (!hungry && !hurt) return;
            // Eating takes a while, so the next fish waits until this one is down.
            _nextAutoEat = Time.time + 10f;
            InstanceFinder.ClientManager.Broadcast(new NetRequest { Food = true, Level = -1 });
        }

        /// <summary>Once the fish is left over, its fullness and health are given to the player and it goes.</summary>
        private IEnumerator EatenAnyway(Player who, Item fish)
        {
            var waited = 0.5f;
            while (true)
            {
                yield return new WaitForSeconds(0.5f);
                if (!fish || !fish.IsSpawned || fish.IsDestroying || fish.IsDeinitializing || fish.IsInInventory) break;
                var eating = who && who.Eating && who.Eating._isEating.Value;
                if (LeftOver(waited, eating))
                {
                    if (fish is not Creature c || !who || !who.Vitals || !PlayerManager.AlivePlayers.Contains(who)) break;
                    var cook = GameInfo.CooknessEatCurve.Evaluate(c.Cookness);
                    who.Vitals.RestoreFullness((int)(c.FullnessToRestore * cook));
                    who.Vitals.Heal((int)(c.HpToRestore * cook));
                    fish.DestroyItem(3);
                    AutoTest.Count("stall_food_finished", 1);
                    break;
                }
                waited += 0.5f;
            }
            _food.Remove(fish);
        }
        /// <summary>When does something in the player's hand stop being food and go? After the grace while they are not eating it, never while they still are.</summary>
        public static bool LeftOver(float waited, bool eating) => waited >= FoodGrace && (!eating || waited >= 20f);

        private void ServerUpgrade()
        {
            if (_netLevel >= UpgradeCost.Length || !Siege.Instance.ServerTrySpend(Siege.Money(UpgradeCost[_netLevel]))) return;
            _netLevel++;
            foreach (var p in PlayerManager.Players) if (p) Send(p.ObjectId);
            Fx.Announce("netUpgraded", Cap);
        }

        // --- client side ---------------------------------------------------------

        private bool NearCounter()
        {
            var island = FortressIsland.Instance;
            return island && island.Exists && Player.LocalPlayer && Player.LocalPlayer.Transform &&
                (Player.LocalPlayer.Transform.position - island.CounterPos).sqrMagnitude < 4.2f * 4.2f;
        }

        private void ClientInput()
        {
            var kb = Keyboard.current;
            if (kb == null || ChatManager.IsTyping || BuildSystem.Building || Hud.ModalOpen) return;
            if (kb.uKey.wasPressedThisFrame && NearCounter() && !BuildSystem.AimingAtPiece && Siege.Instance.ViewActive)
            {
                if (!InstanceFinder.IsClientStarted) return;
                var shifted = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
                if (shifted || _mine.Count > 0)
                    InstanceFinder.ClientManager.Broadcast(new NetRequest { Sell = !shifted, Level = ClientNetLevel });
                return;
            }
        }


        // --- overlay -------------------------------------------------------------

        private Image _panel;
        private TextMeshProUGUI _netTitle, _netCount, _netFull;
        private Hud.Bar _netBar;

        private void LateUpdate()
        {
            // The net is the siege's rule, so it is the siege's place that hides it.
            if (!Siege.Instance || !Siege.Instance.ViewActive || !Hud.Font || BuildSystem.Building)
            {
                if (_panel) _panel.gameObject.SetActive(false);
                return;
            }
            if (!_panel)
            {
                _panel = Hud.Box(Hud.Root, new Vector2(1f, 0f), new Vector2(-24f, CorpseLife), new Vector2(320f, 74f), Hud.Panel);
                _netTitle = Hud.Label(_panel.transform, "", 21f, new Vector2(0f, 1f), new Vector2(16f, -8f), new Vector2(200f, 30f), TextAlignmentOptions.TopLeft);
                _netCount = Hud.Label(_panel.transform, "", 24f, new Vector2(1f, 1f), new Vector2(-16f, -6f), new Vector2(120f, 30f), TextAlignmentOptions.TopRight, null, true);
                _netBar = Hud.Bar.Make(_panel.transform, new Vector2(0f, 0f), new Vector2(16f, 14f), new Vector2(288f, 14f), Hud.Accent);
                _netFull = Hud.Label(_panel.transform, "", 20f, new Vector2(1f, 1f), new Vector2(0f, 30f), new Vector2(560f, 28f), TextAlignmentOptions.BottomRight, Hud.Bad, true, true);
            }
            _panel.gameObject.SetActive(true);
            var cap = _mine.Capacity > 0 ? _mine.Capacity : Capacity[0];
            var full = _mine.Count >= cap;
            _netTitle.text = L10n.T("netTitle") + $"  <size=85%><color={Hud.Hex(Hud.Gold)}>{L10n.T("netWorth", _mine.Value)}</color></size>";
            _netCount.text = $"{_mine.Count}<size=70%><color={Hud.Hex(Hud.Muted)}> / {cap}</color></size>";
            _netCount.color = full ? Hud.Bad : Hud.Ink;
            _netBar.Set(_mine.Count / (float)cap, full ? Hud.Bad : Hud.Accent);
            // The status line is the only one that ever appears and the bar the only thing
            // that should move, so the box has a fixed height and never resizes mid-fight.
            _netFull.gameObject.SetActive(full || _mine.Count == 0);
            _netFull.text = full ? L10n.T("netFullShort") : L10n.T("netHow");
            _netFull.color = full ? Hud.Bad : Hud.Muted;
            if (NearCounter())
            {
                var v = Loot.Instance.ClientVault;
                var me = Loot.KeyOf(Player.LocalPlayer);
                var p = Mathf.RoundToInt(v.PersonalValue(me, Gear.BigNet));
                var level = Array.IndexOf(Capacity, cap - p);
                var coins = Mathf.RoundToInt(_mine.Value * (1f + v.PersonalValue(me, Gear.FishGloves)));
                Hud.Prompt((_mine.Count > 0 ? L10n.T("netSellHint", _mine.Count, coins) : L10n.T("netEmptyHint")) + "　　"
                    + (level >= 0 && level < UpgradeCost.Length ? L10n.T("netUpgradeHint", Capacity[level + 1], Siege.Money(UpgradeCost[level])) : L10n.T("netMax")));
            }
        }
    }
}
