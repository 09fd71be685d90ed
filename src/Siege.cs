/*
 * Runs a tower-defence siege on the host and mirrors its state to every client for display. On the
 * host, the `SiegeState` held in `_server` carries the core's position and health, the wave,
 * money, the ready countdown and the boss row. `Update` regenerates the core, picks a shared
 * breach wall and the biggest living boss, then `Send` broadcasts the state, throttled and only
 * when it changed. Registered walkers are driven each step through `Steer`, which keeps per-fish
 * timers in a set of dictionaries that `ClearFish` empties together; coroutines move kinematic
 * fish by hand and call `Synced` so they still replicate. Clients store each broadcast in `_view`,
 * and `LateUpdate` builds the lighthouse model and the HUD from it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using FishNet;
using FishNet.Object;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace BranoVo
{
    // A descend-the-hill wave siege around a sea-mounted core. Spawn at the rim, walk to the core,
    // attack, win; the core takes damage; players walk up and repair between waves. Wrecks stay.
    public class Siege : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it points at whichever siege component woke last.
        /// </summary>
        public static Siege Instance;

        // All competitive numbers live in the config.
        public static ConfigEntry<int> CoreMaxHp;
        /// <summary>
        /// Base hit strength; TryAttack, Explode, SteerSpitter and the bomber paths in Steer
        /// multiply it by the enemy's stats.Damage.
        /// </summary>
        public static ConfigEntry<int> WalkerDamage;
        /// <summary>
        /// May be null before the config is bound, in which case MoneyScale falls back to
        /// DefaultMoneyScale.
        /// </summary>
        public static ConfigEntry<float> MoneyScaleEntry;
        public const float DefaultMoneyScale = 30f;

        // Every money amount is given in coins and multiplied by this factor when it is paid or charged.
        public static float MoneyScale
        {
            get { return MoneyScaleEntry != null ? MoneyScaleEntry.Value : DefaultMoneyScale; }
        }
        /// <summary>
        /// The product is taken in double and capped at int.MaxValue before the cast, so a huge
        /// coin count cannot overflow. Math.Round here rounds halves to even: at scale 30,
        /// Money(20) is 600; at scale 2.5, Money(1) is 2.5, which rounds to 2.
        /// </summary>
        public static int Money(int coins) { return (int)System.Math.Round(System.Math.Min(coins * (double)MoneyScale, int.MaxValue)); }

        /// <summary>
        /// Also sets the core's capsule radius and, times five, the height of the regen proc
        /// effect.
        /// </summary>
        const float CoreRadius = 0.8f;
        const float CoreHitRange = 2.1f;     // distance at which a walker swings at the core
        /// <summary>
        /// One swing per second per fish: TryAttack stores now plus this in _nextAttack.
        /// </summary>
        const float AttackInterval = 1f;
        #region Server (authoritative siege state)

        /// <summary>
        /// The fish the siege drives; Steer returns false for any fish not in this set. Fish leave
        /// it when found dead, when they explode, when a spitter retreats or when a thief escapes.
        /// </summary>
        readonly HashSet<RunningFish> _walkers = new HashSet<RunningFish>();
        /// <summary>
        /// Earliest time of the next swing or bite; a missing key reads as 0, so a fish's first
        /// attack is never delayed.
        /// </summary>
        readonly Dictionary<RunningFish, float> _nextAttack = new Dictionary<RunningFish, float>();
        /// <summary>
        /// Decoy positions with their expiry times; expired ones are pruned lazily by DecoyNear.
        /// </summary>
        readonly List<(Vector3, float)> _decoys = new List<(Vector3, float)>();
        /// <summary>
        /// Bubble entries; the Float coroutine removes its own entry when the bubble ends.
        /// </summary>
        readonly Dictionary<Creature, Bubble> _bubbled = new Dictionary<Creature, Bubble>();
        /// <summary>
        /// Fish being moved by Reel; bubbles and further pulls refuse them, and Steer leaves them
        /// alone.
        /// </summary>
        readonly HashSet<Creature> _reeled = new HashSet<Creature>();
        /// <summary>
        /// Thieves that have picked something up, with the amount. A zero entry still counts as
        /// loaded for SteerThief.
        /// </summary>
        readonly Dictionary<Creature, int> _carry = new Dictionary<Creature, int>();
        /// <summary>
        /// Thief hop cooldown, 1.2 s.
        /// </summary>
        readonly Dictionary<RunningFish, float> _nextHop = new Dictionary<RunningFish, float>();
        /// <summary>
        /// Healer pulse cooldown, 2.5 s.
        /// </summary>
        readonly Dictionary<RunningFish, float> _nextHeal = new Dictionary<RunningFish, float>();
        /// <summary>
        /// Fish that Steer holds still and skips entirely: burrowing diggers and anything passed to
        /// Hide.
        /// </summary>
        readonly HashSet<Creature> _hidden = new HashSet<Creature>();
        /// <summary>
        /// Diggers that have already burrowed; a digger burrows only while it is absent from this
        /// set.
        /// </summary>
        readonly HashSet<RunningFish> _dug = new HashSet<RunningFish>();
        /// <summary>
        /// Speed factor and end time; 0 means stopped, 1 means full speed.
        /// </summary>
        readonly Dictionary<Creature, (float, float)> _slow = new Dictionary<Creature, (float, float)>();
        /// <summary>
        /// Earliest next freeze per creature, so TryFreeze can be applied at most once every
        /// FreezeCooldown seconds.
        /// </summary>
        readonly Dictionary<Creature, float> _freezeNext = new Dictionary<Creature, float>();
        /// <summary>
        /// When a wall first stopped the fish; used for the 3 s give-up-and-flank rule.
        /// </summary>
        readonly Dictionary<RunningFish, float> _blockedSince = new Dictionary<RunningFish, float>();
        /// <summary>
        /// Sideways direction and end time of an active flank.
        /// </summary>
        readonly Dictionary<RunningFish, (Vector3, float)> _flank = new Dictionary<RunningFish, (Vector3, float)>();
        /// <summary>
        /// Last position that counted as progress and when it was reached; drives the 6 s unstuck
        /// nudge.
        /// </summary>
        readonly Dictionary<RunningFish, (Vector3, float)> _progress = new Dictionary<RunningFish, (Vector3, float)>();
        /// <summary>
        /// When the fish was first seen off the ground; drives the 8 s airborne drop.
        /// </summary>
        readonly Dictionary<RunningFish, float> _airborne = new Dictionary<RunningFish, float>();
        /// <summary>
        /// Spitter fire cooldown, 4 s.
        /// </summary>
        readonly Dictionary<RunningFish, float> _nextSpit = new Dictionary<RunningFish, float>();
        /// <summary>
        /// When a spitter may next move to a new spot; 0 means it has never been scheduled.
        /// </summary>
        readonly Dictionary<RunningFish, float> _nextMove = new Dictionary<RunningFish, float>();
        /// <summary>
        /// When the spitter was first steered; it leaves SpitterStay seconds after that.
        /// </summary>
        readonly Dictionary<RunningFish, float> _spitterBorn = new Dictionary<RunningFish, float>();
        /// <summary>
        /// Only meaningful on the host; it is what Send broadcasts.
        /// </summary>
        SiegeState _server;          // host's truth
        /// <summary>
        /// Copy of the last broadcast; compared with Equals so unchanged state is not resent.
        /// </summary>
        SiegeState _lastSent;
        /// <summary>
        /// Non-forced sends happen at most every 0.2 s.
        /// </summary>
        float _nextSend;
        /// <summary>
        /// Last known boss maximum, used as the fallback when MaxHpOf has no entry; reset to 0 once
        /// no boss row is shown.
        /// </summary>
        int _bossMax;
        // Last seen money total; _coinPop is the floating "+$..." shown beside the counter.
        int _lastCoins;
        /// <summary>
        /// False right after a siege starts, so the first reading only sets the baseline and shows
        /// no "+$" pop.
        /// </summary>
        bool _lastCoinsKnown;
        string _coinPop = "";
        float _coinPopUntil;
        /// <summary>
        /// Last ready countdown seen, so the click plays once per change rather than every frame.
        /// </summary>
        int _lastReady;
        /// <summary>
        /// Previous frame's Active flag, used to detect the start of a siege on the client.
        /// </summary>
        bool _wasActive;
        #endregion

        #region Breach

        // The wall all walkers break together; 0 when there is none.
        int _breachId;
        /// <summary>
        /// Where walkers blocked by some other wall head instead.
        /// </summary>
        Vector3 _breachPos;
        /// <summary>
        /// The breach is recomputed at most every 0.5 s while one exists.
        /// </summary>
        float _nextBreach;

        /// <summary>
        /// Scores every living wall by the squared distance to its nearest living walker. The
        /// nearest wall wins, and walls within 0.04 of the best score are decided by lower HP, so
        /// all walkers converge on one target.
        /// </summary>
        void UpdateBreach()
        {
            // With no breach the early return never fires, so the search reruns every frame until
            // a wall is found.
            if (Time.time < _nextBreach && _breachId != 0) return;
            _nextBreach = Time.time + 0.5f;
            BuildSystem build = BuildSystem.Instance;
            // No build system or no walkers means no breach.
            if (!build || _walkers.Count == 0) { _breachId = 0; return; }
            int bestId = 0;
            float bestDist = float.MaxValue;
            int bestHp = int.MaxValue;
            Vector3 bestPos = default(Vector3);
            foreach (PieceState piece in build.ServerPieces)
            {
                if (piece.Hp <= 0 || piece.Type != PieceType.Wall) continue;
                float nearest = float.MaxValue;
                foreach (RunningFish fish in _walkers)
                {
                    if (!fish || fish.IsDead) continue;
                    float sq = (fish.transform.position - piece.Pos).sqrMagnitude;
                    if (sq < nearest) nearest = sq;
                }
                // Every walker was dead or destroyed, so this wall cannot be scored.
                if (nearest == float.MaxValue) continue;
                // Nearest wall wins; among walls about as near, the weakest one.
                if (nearest < bestDist - 0.04f || Mathf.Abs(nearest - bestDist) <= 0.04f && piece.Hp < bestHp)
                {
                    // The scores are squared, so the tolerance is in square metres. With a best of
                    // 9.00 (3 m), a wall at 9.03 replaces it only if it has less HP, a wall at
                    // 8.95 wins outright, and one at 9.05 never does.
                    bestDist = nearest;
                    bestHp = piece.Hp;
                    bestId = piece.Id;
                    bestPos = piece.Pos;
                }
            }
            // Logged only when the chosen wall changes.
            if (bestId != _breachId) BuildSystem.Log.LogInfo(string.Format("breach: walkers break wall {0} at {1}", bestId, bestPos));
            _breachId = bestId;
            _breachPos = bestPos;
        }

        /// <summary>
        /// Reads the piece id from the collider's object name as the third underscore-separated
        /// part. For example "a_b_12" gives 12. Names with fewer parts or a non-numeric third part
        /// never match.
        /// </summary>
        bool IsBreach(Collider col)
        {
            if (_breachId == 0 || !col) return false;
            string[] parts = col.gameObject.name.Split('_');
            return parts.Length >= 3 && int.TryParse(parts[2], out int id) && id == _breachId;
        }
        #endregion

        #region Client (render/HUD only)

        /// <summary>
        /// Last state received from the host; it stays at its default until the first broadcast,
        /// which HasView reports.
        /// </summary>
        SiegeState _view;
        public bool HasView { get; private set; }
        /// <summary>
        /// The lighthouse object; it is destroyed and rebuilt when its gold look changes.
        /// </summary>
        GameObject _core;
        RectTransform _top;          // wave | HP bar | count | $total
        // A second row for a boss: its type, its bar, and how long until it charges the wall.
        GameObject _roundGroup;
        /// <summary>
        /// Created by EnsureHud; LateUpdate only writes them after EnsureHud succeeds.
        /// </summary>
        TMP_Text _waveText, _hpText, _enemyText, _coinText, _phaseText, _titleText, _bossText;
        Hud.Bar _hpBar, _bossBar;
        Image _phaseBox, _bossBox;
        /// <summary>
        /// Previous core HP, so a drop can flash the bar white.
        /// </summary>
        int _lastCoreHp;
        float _hpFlashUntil;
        /// <summary>
        /// The NetworkManager the handlers are registered on; a different manager causes a fresh
        /// registration.
        /// </summary>
        NetworkManager _registeredOn;
        #endregion

        #region Server API

        /// <summary>
        /// Registers FishNet serializers for both broadcast types. The reader must consume fields
        /// in exactly the order the writer emits them, so a new field must be added at the same
        /// position in both lists.
        /// </summary>
        static Siege()
        {
            GenericWriter<SiegeState>.SetWrite((w, v) =>
            {
                w.WriteBoolean(v.Active);
                w.WriteVector3(v.CorePos);
                w.WriteInt32(v.CoreHp);
                w.WriteInt32(v.CoreMax);
                w.WriteInt32(v.Wave);
                w.WriteInt32(v.Remaining);
                w.WriteInt32(v.Coins);
                w.WriteBoolean(v.Building);
                w.WriteInt32(v.Countdown);
                w.WriteInt32(v.ReadyTotal);
                w.WriteInt32(v.ReadyIn);
                w.WriteInt32(v.ReadyCountdown);
                w.WriteInt32(v.BossHp);
                w.WriteInt32(v.BossMax);
                w.WriteByte(v.BossKind);
                w.WriteInt32(v.BossCrashIn);
                w.WriteBoolean(v.IslandOpen);
                w.WriteBoolean(v.TestKeys);
            });
            // Same field order as the writer above.
            GenericReader<SiegeState>.SetRead(r => new SiegeState
            {
                Active = r.ReadBoolean(),
                CorePos = r.ReadVector3(),
                CoreHp = r.ReadInt32(),
                CoreMax = r.ReadInt32(),
                Wave = r.ReadInt32(),
                Remaining = r.ReadInt32(),
                Coins = r.ReadInt32(),
                Building = r.ReadBoolean(),
                Countdown = r.ReadInt32(),
                ReadyTotal = r.ReadInt32(),
                ReadyIn = r.ReadInt32(),
                ReadyCountdown = r.ReadInt32(),
                BossHp = r.ReadInt32(),
                BossMax = r.ReadInt32(),
                BossKind = r.ReadByte(),
                BossCrashIn = r.ReadInt32(),
                IslandOpen = r.ReadBoolean(),
                TestKeys = r.ReadBoolean()
            });
            // A host-bound request carrying a key code and its Shift and Ctrl flags.
            GenericWriter<TestKeyRequest>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.Key);
                w.WriteBoolean(v.Shift);
                w.WriteBoolean(v.Ctrl);
            });
            GenericReader<TestKeyRequest>.SetRead(r => new TestKeyRequest { Key = r.ReadInt32(), Shift = r.ReadBoolean(), Ctrl = r.ReadBoolean() });
        }

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// False outside a siege even when the stored HP is 0.
        /// </summary>
        public bool CoreDestroyed { get { return _server.Active && _server.CoreHp <= 0; } }
        public Vector3 CorePos { get { return _server.CorePos; } }
        public bool ServerActive { get { return _server.Active; } }
        public bool ViewActive { get { return _view.Active; } }
        /// <summary>
        /// The shared money value from MoneyManager wins whenever that manager exists; the
        /// broadcast Coins is used only without it. ServerCoins below follows the same rule.
        /// </summary>
        public int ViewCoins { get { return MoneyManager.Instance ? MoneyManager.Money : _view.Coins; } }
        public int ServerCoins { get { return MoneyManager.Instance ? MoneyManager.Instance._money.Value : _server.Coins; } }
        public SiegeState View { get { return _view; } }
        public int CoreHp { get { return _server.CoreHp; } }
        public int CoreMax { get { return _server.CoreMax; } }

        /// <summary>
        /// Clamped at zero; it does not update _lastCoreHit, so the regen delay does not restart.
        /// </summary>
        public void ServerDamageCoreForTest(int dmg)
        {
            _server.CoreHp = Mathf.Max(0, _server.CoreHp - dmg);
        }

        /// <summary>
        /// Stored only; the next throttled Send in Update carries it to clients.
        /// </summary>
        public void ServerReady(int total, int inCircle, int countdown)
        {
            _server.ReadyTotal = total;
            _server.ReadyIn = inCircle;
            _server.ReadyCountdown = countdown;
        }

        // Outside a siege everything is free unless `always` is set.
        public bool ServerTrySpend(int cost, bool always = false)
        {
            // Purchases outside a siege cost nothing unless the caller forces payment.
            if (!_server.Active && !always) return true;
            // No partial payment: with 500 available and a cost of 600, nothing is charged and the
            // call returns false.
            if (ServerCoins < cost) return false;
            if (MoneyManager.Instance) MoneyManager.Instance._money.Value -= cost;
            else _server.Coins -= cost;
            // Forced so clients see the new total at once rather than after the throttle.
            Send(true);
            return true;
        }

        /// <summary>
        /// Non-positive amounts are ignored. With a MoneyManager the pay goes through even outside
        /// a siege; without one it is dropped unless the siege is active.
        /// </summary>
        public void ServerPay(int amount)
        {
            if (amount <= 0) return;
            if (MoneyManager.Instance) { MoneyManager.Instance._money.Value += amount; return; }
            if (_server.Active) _server.Coins += amount;
        }

        /// <summary>
        /// Unlike ServerPay, this adds nothing at all while the siege is inactive.
        /// </summary>
        public void ServerAddCoins(int amount)
        {
            if (!_server.Active || amount <= 0) return;
            if (MoneyManager.Instance) { MoneyManager.Instance._money.Value += amount; return; }
            _server.Coins += amount;
        }

        /// <summary>
        /// Snaps the core onto level geometry found within 6 m below a point 2 m above the host,
        /// then lifts it to the water surface if the ground is lower. A new state replaces the old
        /// one, so wave, coins, boss and ready fields all start at zero.
        /// </summary>
        public void ServerStart(Vector3 near)
        {
            Vector3 at = near;
            if (Physics.Raycast(near + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, GameInfo.LevelLayer)) at = hit.point;
            at.y = Mathf.Max(at.y, WaterManager.GetWaterHeight(at));
            BuildSystem.Log.LogInfo(string.Format("Core placed at {0} (host at {1}).", at, near));
            // Max HP is fixed here from CoreShielded, so perk or vault changes during the siege do
            // not change it.
            _server = new SiegeState { Active = true, CorePos = at, CoreHp = CoreShielded, CoreMax = CoreShielded, Building = true };
            // Drops all tracking; the fish objects themselves are not destroyed here.
            ClearFish();
            Send(true);
        }

        /// <summary>
        /// Bosses are cleared first; the core position and HP are kept and only Active is switched
        /// off.
        /// </summary>
        public void ServerStop()
        {
            Bosses.Instance.ServerClear();
            _server.Active = false;
            ClearFish();
            Send(true);
        }

        /// <summary>
        /// Empties every per-fish collection declared above, so a new per-fish collection needs a
        /// line here as well.
        /// </summary>
        void ClearFish()
        {
            _walkers.Clear();
            _nextAttack.Clear();
            _progress.Clear();
            _blockedSince.Clear();
            _flank.Clear();
            _slow.Clear();
            _airborne.Clear();
            _freezeNext.Clear();
            _carry.Clear();
            _nextHop.Clear();
            _nextHeal.Clear();
            _hidden.Clear();
            _dug.Clear();
            _nextSpit.Clear();
            _nextMove.Clear();
            _spitterBorn.Clear();
            _decoys.Clear();
            _bubbled.Clear();
            _reeled.Clear();
        }

        /// <summary>
        /// Written by the wave logic and sent by the next throttled broadcast.
        /// </summary>
        public void ServerProgress(int wave, int remaining, bool building, int countdown)
        {
            _server.Wave = wave;
            _server.Remaining = remaining;
            _server.Building = building;
            _server.Countdown = countdown;
        }

        /// <summary>
        /// Only RunningFish can be steered; other creatures are ignored.
        /// </summary>
        public void RegisterWalker(Creature c)
        {
            if (c is RunningFish fish) _walkers.Add(fish);
        }

        /// <summary>
        /// The island and test-key flags are refreshed before the equality check, so a change to
        /// either triggers a broadcast on its own. A forced send skips both the 0.2 s throttle and
        /// the equality check.
        /// </summary>
        void Send(bool force)
        {
            if (!InstanceFinder.IsServerStarted) return;
            _server.IslandOpen = FortressIsland.HostUnlocked;
            _server.TestKeys = FortressPlugin.Instance && FortressPlugin.Instance.TestKeysOn;
            if (!force && (Time.time < _nextSend || _server.Equals(_lastSent))) return;
            _nextSend = Time.time + 0.2f;
            _lastSent = _server;
            InstanceFinder.ServerManager.Broadcast(_server);
        }

        /// <summary>
        /// Handler registration runs everywhere; everything after the server check runs on the host
        /// only.
        /// </summary>
        void Update()
        {
            EnsureRegistered();
            if (!InstanceFinder.IsServerStarted) return;
            CoreRegen();
            // Boss fields are zeroed every frame and refilled below, so the boss row disappears on
            // the first frame with no living boss.
            _server.BossHp = 0;
            _server.BossMax = 0;
            _server.BossCrashIn = 0;
            int biggest = 0;
            if (_server.Active)
            {
                UpdateBreach();
                // The biggest living boss owns the boss row.
                foreach (var pair in Enemies.Instance.ServerAll)
                {
                    // Only living bosses compete for the row.
                    if (!EnemyCatalog.IsBoss(pair.Value.Kind) || pair.Key._hp.Value <= 0) continue;
                    // Uses the recorded max HP when there is one, otherwise the larger of the last
                    // known max and the current HP. That way a bar never shows more than full.
                    int max = FortressPlugin.Instance.MaxHpOf.TryGetValue(pair.Key, out int known) ? known : Mathf.Max(_bossMax, pair.Key._hp.Value);
                    // Only strictly smaller maxima are skipped, so between two bosses of 5000 the
                    // one enumerated last owns the row.
                    if (max < biggest) continue;
                    biggest = max;
                    _server.BossKind = (byte)pair.Value.Kind;
                    _server.BossHp = pair.Key._hp.Value;
                    _server.BossMax = max;
                    _bossMax = max;
                    BossBrain brain = Bosses.Of(pair.Key);
                    // Seconds until the charge, rounded up, or 0 if the boss has no brain.
                    _server.BossCrashIn = brain != null ? Mathf.CeilToInt(brain.CrashIn) : 0;
                }
            }
            if (_server.BossMax == 0) _bossMax = 0;
            Send(false);
        }
        #endregion

        #region Shared

        /// <summary>
        /// Reflective access to the fish's private run speed, so steered walkers keep their own
        /// base speed.
        /// </summary>
        static readonly AccessTools.FieldRef<RunningFish, float> RunSpeed =
            AccessTools.FieldRefAccess<RunningFish, float>("_runSpeed");
        /// <summary>
        /// Reflective access to the creature's private grounded flag, read by Steer's airborne
        /// check.
        /// </summary>
        static readonly AccessTools.FieldRef<Creature, bool> Grounded =
            AccessTools.FieldRefAccess<Creature, bool>("_isGrounded");

        // Bound by reflection once; where the setter is missing it becomes a no-op.
        static System.Action<RigidbodySync, bool> _setSending;
        /// <summary>
        /// Seconds between freezes on one creature.
        /// </summary>
        public const float FreezeCooldown = 4f;
        /// <summary>
        /// Extra speed multiplier while a creature stands in the island's pool.
        /// </summary>
        public const float PoolSlow = 0.55f;

        // A kinematic fish moved by hand still has to send its position to the clients.
        internal static void Synced(Item fish)
        {
            // Fish without a RigidbodySync are skipped.
            if (!fish || !fish.RigidbodySync) return;
            // The setter is looked up once, including non-public setters, and cached as a
            // delegate.
            if (_setSending == null)
            {
                MethodInfo setter = typeof(RigidbodySync).GetProperty("IsSendingUpdates")?.GetSetMethod(true);
                _setSending = setter != null
                    ? (System.Action<RigidbodySync, bool>)System.Delegate.CreateDelegate(typeof(System.Action<RigidbodySync, bool>), setter)
                    : (s, v) => { };
            }
            // Re-enables position updates on every call, since the coroutines call this each frame
            // they move a fish.
            _setSending(fish.RigidbodySync, true);
        }

        /// <summary>
        /// A fraction of 1 stops the creature (factor 0) and 0.45 leaves factor 0.55. A stronger
        /// slow still running keeps its factor, but the end time is always replaced: an active 0.2
        /// slow hit by a 0.5 slow for 1 s stays at 0.2 and expires in 1 s.
        /// </summary>
        public void Slow(Creature c, float fraction, float seconds)
        {
            // Zero or negative fractions are ignored.
            if (fraction <= 0f) return;
            float factor = 1f - fraction;
            // A stronger slow that is still running is kept.
            if (_slow.TryGetValue(c, out var current) && current.Item2 > Time.time && current.Item1 < factor) factor = current.Item1;
            _slow[c] = (factor, Time.time + seconds);
        }

        /// <summary>
        /// The cooldown is set before the slow is applied, so even a freeze on a boss uses it up. A
        /// wet non-boss stops fully for 2.6 s; a dry boss is only halved for 1.5 s, which IsFrozen
        /// does not count as frozen.
        /// </summary>
        public bool TryFreeze(Creature c)
        {
            if (!c || c.IsDead) return false;
            if (_freezeNext.TryGetValue(c, out float next) && Time.time < next) return false;
            _freezeNext[c] = Time.time + FreezeCooldown;
            bool boss = Enemies.Instance.TryGet(c, out EnemyTag tag) && EnemyCatalog.IsBoss(tag.Kind);
            bool wet = Weapons.IsWet(c);
            Slow(c, boss ? 0.5f : 1f, wet ? 2.6f : 1.5f);
            return true;
        }

        public float SlowOf(Creature c) { return SlowFactor(c); }

        /// <summary>
        /// Near-stopped counts as frozen; a factor of 0 stays 0 in the pool.
        /// </summary>
        public bool IsFrozen(Creature c) { return c && SlowOf(c) <= 0.05f; }

        /// <summary>
        /// Expired entries stay in the dictionary but read as 1. The pool multiplies on top, so a
        /// 0.5 slow in the pool gives 0.275.
        /// </summary>
        float SlowFactor(Creature c)
        {
            float slow = _slow.TryGetValue(c, out var entry) && entry.Item2 > Time.time ? entry.Item1 : 1f;
            return slow * (FortressIsland.Instance && FortressIsland.Instance.InPool(c.transform.position) ? PoolSlow : 1f);
        }

        /// <summary>
        /// Probes a sphere in front of the fish, scaled by its size. At scale 1 it sits 0.6 m ahead
        /// and 0.4 m up with radius 0.45; at scale 2 it is 1.2 m ahead, 0.8 m up, radius 0.72. Only
        /// the piece layer is tested, and trigger colliders are ignored.
        /// </summary>
        static Collider WallAhead(Vector3 pos, Vector3 dir, EnemyStats stats)
        {
            int mask = 1 << BuildSystem.PieceLayer;
            float radius = 0.45f * Mathf.Max(1f, stats.Scale * 0.8f);
            // At most eight overlaps are stored in the shared buffer; any beyond that are not
            // examined.
            int n = Physics.OverlapSphereNonAlloc(pos + dir * (0.6f * stats.Scale) + Vector3.up * 0.4f * stats.Scale, radius, WallAheadHits, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (BuildSystem.IsWall(WallAheadHits[i])) return WallAheadHits[i];
            return null;
        }

        /// <summary>
        /// Vertical velocity is kept so the fish still falls.
        /// </summary>
        static void Halt(Rigidbody rig)
        {
            rig.linearVelocity = new Vector3(0f, rig.linearVelocity.y, 0f);
        }

        /// <summary>
        /// Chargers and bosses notice players from 7 m, tanks from 4 m, all others from 5 m.
        /// </summary>
        static float AggroRange(EnemyKind k)
        {
            if (k == EnemyKind.Charger || EnemyCatalog.IsBoss(k)) return 7f;
            return k == EnemyKind.Tank ? 4f : 5f;
        }

        /// <summary>
        /// Empty while the automated test ignores players.
        /// </summary>
        static IEnumerable<Player> Targets
        {
            get { return AutoTest.IgnorePlayers ? Enumerable.Empty<Player>() : PlayerManager.AlivePlayers; }
        }

        /// <summary>
        /// Nearest living player within aggro range and less than 3 m above or below; on equal
        /// distance the first found is kept.
        /// </summary>
        static Player Prey(Vector3 pos, EnemyKind kind)
        {
            float range = AggroRange(kind);
            float best = range * range;
            Player prey = null;
            foreach (Player p in Targets)
            {
                if (!p || !p.Transform) continue;
                float sq = (p.Transform.position - pos).sqrMagnitude;
                if (sq < best && Mathf.Abs(p.Transform.position.y - pos.y) < 3f)
                {
                    best = sq;
                    prey = p;
                }
            }
            return prey;
        }

        /// <summary>
        /// The armour perk's fraction is taken off, then the vault multiplier applies, with at
        /// least 1 damage. For example 20 with armour 0.3 and a vault factor of 1.5 gives 21.
        /// Nothing happens without a server instance.
        /// </summary>
        public static void HurtPlayer(Player p, int dmg, Vector3 force)
        {
            if (!p || !Server.Instance) return;
            dmg = Mathf.Max(1, Mathf.RoundToInt(dmg * (1f - Perks.Of(p, Gear.SharkArmor))
                * (Loot.Instance && Loot.Instance.Vault != null ? Loot.Instance.Vault.HealthTakenMult : 1f)));
            Server.Instance.HitPlayer(p, dmg, force, p.Transform.position, 3);
            AutoTest.Count("player_hits", 1);
        }

        /// <summary>
        /// Works on a list copy of the targets; players closer than the radius are knocked outward
        /// and upward.
        /// </summary>
        static void HurtPlayersAround(Vector3 at, float radius, int dmg)
        {
            foreach (Player p in Targets.ToList())
            {
                if (!p || !p.Transform) continue;
                if ((p.Transform.position - at).sqrMagnitude <= radius * radius)
                    HurtPlayer(p, dmg, (p.Transform.position - at).normalized * 6f + Vector3.up * 3f);
            }
        }

        static readonly Collider[] WallAheadHits = new Collider[8];
        #endregion

        #region Towers and walls

        /// <summary>
        /// Regen waits 5 s after the last hit and then ticks once per second.
        /// </summary>
        float _lastCoreHit, _nextRegen;
        /// <summary>
        /// One percent of max HP per tick.
        /// </summary>
        const float CoreRegenPerSec = 0.01f;

        // Returns true when the siege drives this fish; false hands it back to the game's own AI.
        public bool Steer(RunningFish fish)
        {
            // Showcase fish are always held kinematic and claimed, even outside a siege.
            if (FortressPlugin.Showcase.Contains(fish)) { fish.Rig.isKinematic = true; return true; }
            // Anything not registered, or any fish while the siege is off, is handed back to the
            // game's AI.
            if (!_server.Active || !_walkers.Contains(fish)) return false;
            // A global freeze halts every walker in place.
            if (FortressPlugin.Frozen) { Halt(fish.Rig); return true; }
            // Dead fish are dropped from the set and handed back.
            if (fish.IsDead) { _walkers.Remove(fish); return false; }
            // Bubble and reel coroutines move these fish; claiming them keeps the game's AI off.
            if (IsBubbled(fish) || _reeled.Contains(fish)) return true;
            // If the fish has no tag, tag keeps its default value and steering continues with the
            // stats for that.
            Enemies.Instance.TryGet(fish, out EnemyTag tag);
            EnemyStats stats = Enemies.StatsOf(tag);
            Rigidbody rig = fish.Rig;
            // Spitters are handled before the hidden and airborne checks.
            if (tag.Kind == EnemyKind.Spitter) { SteerSpitter(fish, rig, stats); return true; }
            if (_hidden.Contains(fish)) return true;
            // A thief that just escaped has been destroyed, so nothing more is done with it.
            if (tag.Kind == EnemyKind.Thief && ThiefEscaped(fish)) return true;
            // The healer pulses and then keeps walking like any other walker.
            if (tag.Kind == EnemyKind.Healer) HealAround(fish);

            // Stuck in the air for too long: drop it on the ground a bit closer to the core.
            if (!Grounded(fish) && !rig.isKinematic && !fish.AttachedRod)
            {
                // Remembers when the fish left the ground.
                if (!_airborne.TryGetValue(fish, out float since)) _airborne[fish] = since = Time.time;
                // After 8 s in the air it is moved toward the core by half the distance, at most 6
                // m: 20 m away gives 6 m, 8 m away gives 4 m. It is then set on the ground found
                // below, 0.3 + 0.3 × scale above it, or kept at its own height if the ray misses.
                if (Time.time - since > 8f)
                {
                    Vector3 at = fish.transform.position;
                    Vector3 toCore = _server.CorePos - at;
                    toCore.y = 0f;
                    Vector3 drop = at + toCore.normalized * Mathf.Min(6f, toCore.magnitude * 0.5f);
                    if (Physics.Raycast(drop + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 40f, GameInfo.LevelLayer))
                        drop = hit.point + Vector3.up * (0.3f + 0.3f * stats.Scale);
                    rig.position = drop;
                    fish.transform.position = drop;
                    rig.velocity = Vector3.zero;
                    _airborne.Remove(fish);
                    AutoTest.Count("unstuck_afloat", 1);
                }
                // Claimed while airborne so no velocity is applied in mid-air.
                return true;
            }
            // Touching ground resets the airborne timer.
            _airborne.Remove(fish);
            // Fish on a rod or held kinematic by something else are claimed but left untouched.
            if (fish.AttachedRod || rig.isKinematic) return true;
            // Non-bosses are first offered to the weapons' pull; if it takes them, nothing more is
            // done this step.
            if (!EnemyCatalog.IsBoss(tag.Kind) && Weapons.Instance && Weapons.Instance.ServerPull(fish, rig)) return true;
            if (tag.Kind == EnemyKind.Thief) { SteerThief(fish, rig, stats); return true; }

            // No progress for 6 s: nudge it toward the core.
            Vector3 pos = fish.transform.position;
            // Moving more than 0.5 m (0.25 squared), or being fully stopped by a slow, resets the
            // clock, so a frozen fish is not treated as stuck. TryAttack and Bite also refresh it,
            // so attacking fish are never nudged.
            if (!_progress.TryGetValue(fish, out var progress) || (pos - progress.Item1).sqrMagnitude > 0.25f || SlowFactor(fish) <= 0f)
            {
                _progress[fish] = (pos, Time.time);
            }
            else if (Time.time - progress.Item2 > 6f)
            {
                // After 6 s without progress the fish jumps toward the core by half the distance,
                // at most 2.5 m, and lands on the ground below.
                Vector3 toCore = _server.CorePos - pos;
                toCore.y = 0f;
                Vector3 nudge = pos + toCore.normalized * Mathf.Min(2.5f, toCore.magnitude * 0.5f);
                if (Physics.Raycast(nudge + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 16f, GameInfo.LevelLayer))
                    nudge = hit.point + Vector3.up * (0.3f + 0.3f * stats.Scale);
                rig.position = nudge;
                fish.transform.position = nudge;
                _progress[fish] = (nudge, Time.time);
                BuildSystem.Log.LogInfo(string.Format("unstuck {0} from {1}", tag.Kind, pos));
                AutoTest.Count("unstuck", 1);
                return true;
            }

            Player prey = Prey(pos, tag.Kind);
            // A bomber within 1.8 m of a player blows up at once; with atBuilding false the blast
            // spares pieces and the core.
            if (prey && tag.Kind == EnemyKind.Bomber && (prey.Transform.position - pos).sqrMagnitude < 1.8f * 1.8f)
            {
                Explode(fish, Mathf.RoundToInt(WalkerDamage.Value * stats.Damage), false);
                return true;
            }
            // Non-bombers chase a nearby player; bombers keep heading for the core.
            Vector3 goal = prey && tag.Kind != EnemyKind.Bomber ? prey.Transform.position : _server.CorePos;
            // A decoy within 15 m overrides both the core and any prey.
            bool decoyed = DecoyNear(pos, out Vector3 decoy);
            if (decoyed)
            {
                goal = decoy;
                prey = null;
            }
            Vector3 flat = goal - pos;
            flat.y = 0f;
            float dist = flat.magnitude;
            // When already on the goal, the current facing is kept to avoid dividing by zero.
            Vector3 dir = dist > 0.01f ? flat / dist : fish.transform.forward;
            fish.transform.forward = dir;
            // The stopping distance at a decoy grows with size: 1.5 m at scale 1, 2 m at scale 2.
            // Bombers explode there; others just wait.
            if (decoyed && dist <= 1.5f + 0.5f * (stats.Scale - 1f))
            {
                Halt(rig);
                if (tag.Kind == EnemyKind.Bomber) Explode(fish, Mathf.RoundToInt(WalkerDamage.Value * stats.Damage), false);
                AutoTest.Count("decoyed", 1);
                return true;
            }
            if (prey && tag.Kind != EnemyKind.Bomber)
            {
                // Bite range is 1.3 m at scale 1, plus 0.5 m per extra unit of scale.
                if (dist <= 1.3f + 0.5f * (stats.Scale - 1f))
                {
                    Halt(rig);
                    Bite(fish, prey, stats);
                    return true;
                }
            }
            else
            {
                // Core reach is 2.1 m at scale 1 and 2.9 m at scale 3. This branch also covers
                // bombers, since they never take the prey branch.
                float reach = CoreHitRange + 0.4f * (stats.Scale - 1f);
                if (!decoyed && dist <= reach)
                {
                    Halt(rig);
                    TryAttack(fish, null, tag, stats);
                    return true;
                }
            }

            // An active flank replaces the goal direction until it times out.
            bool flanking = _flank.TryGetValue(fish, out var flank) && Time.time < flank.Item2;
            if (flanking) dir = flank.Item1;
            fish.transform.forward = dir;
            Collider wall = WallAhead(pos, dir, stats);
            // A digger facing a wall burrows under it, once.
            if (wall && tag.Kind == EnemyKind.Digger && !_dug.Contains(fish))
            {
                StartCoroutine(Burrow(fish, rig, dir));
                return true;
            }
            // Any other wall in the way: head for the breach instead when it is free to reach.
            if (wall && _breachId != 0 && !IsBreach(wall) && !decoyed && prey == null)
            {
                // Horizontal vector to the shared breach wall.
                Vector3 toBreach = _breachPos - pos;
                toBreach.y = 0f;
                // Skipped when already within 0.2 m of the breach position.
                if (toBreach.sqrMagnitude > 0.04f)
                {
                    Vector3 breachDir = toBreach.normalized;
                    Collider breach = WallAhead(pos, breachDir, stats);
                    // The breach wall is right ahead along that heading, so it is hit.
                    if (breach && IsBreach(breach))
                    {
                        fish.transform.forward = breachDir;
                        Halt(rig);
                        TryAttack(fish, breach, tag, stats);
                        AutoTest.Count("breach_hit", 1);
                        return true;
                    }
                    // The way to the breach is open, so the fish runs there. If some other wall
                    // blocks even that heading, it falls through to the flank-or-attack logic
                    // below.
                    if (!breach)
                    {
                        fish.transform.forward = breachDir;
                        Vector3 v = breachDir * RunSpeed(fish) * stats.Speed * SlowFactor(fish);
                        v.y = rig.linearVelocity.y;
                        rig.linearVelocity = v;
                        rig.angularVelocity = Vector3.zero;
                        return true;
                    }
                }
            }
            if (wall)
            {
                // Running into a wall while flanking ends the flank and the fish attacks instead.
                if (flanking)
                {
                    _flank.Remove(fish);
                    _blockedSince.Remove(fish);
                }
                else
                {
                    // Starts the blocked clock on the first frame a wall stops the fish.
                    if (!_blockedSince.TryGetValue(fish, out float blocked)) _blockedSince[fish] = blocked = Time.time;
                    // Blocked for 3 s: small walkers try to go around for a while.
                    if (Time.time - blocked > 3f && tag.Kind != EnemyKind.Bomber && tag.Kind != EnemyKind.Tank && !EnemyCatalog.IsBoss(tag.Kind))
                    {
                        // The side comes from the object id's parity: an even id turns 80° right,
                        // an odd id such as 7 turns 80° left, for 2.5 s. No attack happens on the
                        // frame the flank starts.
                        float side = (fish.ObjectId & 1) == 0 ? 1f : -1f;
                        _flank[fish] = (Quaternion.Euler(0f, 80f * side, 0f) * dir, Time.time + 2.5f);
                        _blockedSince.Remove(fish);
                        AutoTest.Count("flanks", 1);
                        return true;
                    }
                }
                // Otherwise the blocking wall is attacked.
                Halt(rig);
                TryAttack(fish, wall, tag, stats);
                return true;
            }
            // A clear path resets the blocked clock.
            if (!flanking) _blockedSince.Remove(fish);
            // Speed is the fish's own run speed times its stat multiplier times the current slow
            // factor.
            Vector3 run = dir * RunSpeed(fish) * stats.Speed * SlowFactor(fish);
            run.y = rig.linearVelocity.y;
            rig.linearVelocity = run;
            rig.angularVelocity = Vector3.zero;
            return true;
        }

        /// <summary>
        /// The decoy is snapped to ground found within 10 m below a point 4 m above; otherwise the
        /// given point is used.
        /// </summary>
        public void ServerDecoy(Vector3 pos, float seconds)
        {
            if (Physics.Raycast(pos + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 10f, GameInfo.LevelLayer)) pos = hit.point;
            _decoys.Add((pos, Time.time + seconds));
            Fx.Send(FxKind.Decoy, pos, pos, 0, Mathf.RoundToInt(seconds), 0);
        }

        /// <summary>
        /// Prunes expired decoys and returns the nearest one within 15 m.
        /// </summary>
        bool DecoyNear(Vector3 pos, out Vector3 at)
        {
            _decoys.RemoveAll(d => Time.time > d.Item2);
            at = default(Vector3);
            float best = 15f * 15f;
            bool found = false;
            foreach (var decoy in _decoys)
            {
                float sq = (decoy.Item1 - pos).sqrMagnitude;
                if (sq < best)
                {
                    best = sq;
                    at = decoy.Item1;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Hits registered walkers within the horizontal radius only. Each is pushed 3 m outward
        /// onto the ground and stopped for the stun time, then passed the damage amount through
        /// ServerChangeHp. A fish exactly at the centre is pushed along +z; kinematic fish are not
        /// moved but are still stunned and damaged. Returns how many walkers were hit.
        /// </summary>
        public int ServerShockwave(Vector3 at, float radius, float stun, int dmg, Player by = null)
        {
            int hits = 0;
            foreach (RunningFish fish in _walkers.ToList())
            {
                if (!fish || fish.IsDead) continue;
                Vector3 away = fish.transform.position - at;
                away.y = 0f;
                if (away.sqrMagnitude > radius * radius) continue;
                Vector3 to = fish.transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 3f;
                if (Physics.Raycast(to + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 10f, GameInfo.LevelLayer))
                    to = hit.point + Vector3.up * 0.4f;
                if (!fish.Rig.isKinematic)
                {
                    fish.Rig.position = to;
                    fish.transform.position = to;
                }
                // A fraction of 1 sets the factor to 0, a full stop.
                Slow(fish, 1f, stun);
                if (by) Stats.HandHit(fish, by);
                fish.ServerChangeHp(dmg);
                hits++;
            }
            if (hits > 0) Fx.Send(FxKind.Blast, at, at);
            return hits;
        }

        public bool IsBubbled(Creature c)
        {
            // Expired bubbles still in the dictionary read as not bubbled.
            return c && _bubbled.TryGetValue(c, out Bubble bubble) && Time.time < bubble.Until;
        }

        public float BubbleRiseOf(Creature c)
        {
            // Returns the stored rise even after the bubble has expired.
            if (!c || !_bubbled.TryGetValue(c, out Bubble bubble)) return 0f;
            return bubble.Rise;
        }

        // Lifts a fish in a bubble; bosses are only slowed. A second bubble extends the first.
        public void ServerBubble(Creature c, float seconds, float rise, System.Action<Vector3> onPop)
        {
            // Dead, rigless or reeled creatures cannot be bubbled.
            if (c is null || c.IsDead || !c.Rig || _reeled.Contains(c)) return;
            // Bosses never float; they get a 50 % slow for the same time instead.
            if (Enemies.Instance.TryGet(c, out EnemyTag tag) && EnemyCatalog.IsBoss(tag.Kind))
            {
                Slow(c, 0.5f, seconds);
                return;
            }
            // Bubble is a reference type, so these edits change the stored entry in place. The end
            // time restarts from now, the rise only grows, and the pop action is replaced only
            // when a new one is given; no second coroutine starts.
            if (_bubbled.TryGetValue(c, out Bubble bubble))
            {
                bubble.Until = Time.time + seconds;
                bubble.Rise = Mathf.Max(bubble.Rise, rise);
                if (onPop != null) bubble.Pop = onPop;
                AutoTest.Count("bubbled", 1);
                return;
            }
            // A new bubble lifts at least 1.4 m.
            _bubbled[c] = new Bubble { Until = Time.time + seconds, Rise = Mathf.Max(1.4f, rise), Pop = onPop };
            StartCoroutine(Float(c));
            AutoTest.Count("bubbled", 1);
        }

        /// <summary>
        /// Holds the creature kinematic and raises it from its starting point to the full rise
        /// within 0.5 s, bobbing ±0.12 m. With rise 2 at t = 0.25 it is 1 m up plus the bob. The
        /// rise is re-read each frame, so an extended bubble can lift higher.
        /// </summary>
        IEnumerator Float(Creature fish)
        {
            Rigidbody rig = fish.Rig;
            bool wasKinematic = rig.isKinematic;
            rig.isKinematic = true;
            Vector3 start = fish.transform.position;
            float t = 0f;
            while (fish && !fish.IsDead && IsBubbled(fish))
            {
                float rise = _bubbled.TryGetValue(fish, out Bubble b) ? b.Rise : 1.4f;
                rig.MovePosition(start + Vector3.up * (Mathf.Min(1f, t * 2f) * rise + Mathf.Sin(t * 3f) * 0.12f));
                Synced(fish);
                yield return null;
                t += Time.deltaTime;
            }
            // The entry is read before removal so its pop action can still run.
            _bubbled.TryGetValue(fish, out Bubble popped);
            _bubbled.Remove(fish);
            if (!fish) yield break;
            // Physics is restored only if the creature was not kinematic before the bubble.
            if (!wasKinematic)
            {
                rig.isKinematic = false;
                rig.linearVelocity = Vector3.zero;
            }
            // The pop action fires at the final position, and only if the creature survived.
            if (!fish.IsDead && popped != null) popped.Pop?.Invoke(fish.transform.position);
        }

        public void ServerPull(Creature c, Vector3 to, float seconds, bool onWater = false, float arc = 1.2f)
        {
            // Reeled or bubbled creatures cannot be pulled again until that ends.
            if (c is null || c.IsDead || !c.Rig || _reeled.Contains(c) || IsBubbled(c)) return;
            Vector3 from = c.transform.position;
            // The end point is pulled back in front of any wall on the way.
            to = StopAtWall(from, to);
            // The target is set on the water surface, or on ground found below it plus 0.4 m; if
            // no ground is found the target height stays.
            if (onWater) to.y = WaterManager.GetWaterHeight(to);
            else if (Loot.Ground(to + Vector3.up * 4f, 12f, out Vector3 ground)) to = ground + Vector3.up * 0.4f;
            StartCoroutine(Reel(c, from, to, seconds, arc));
        }

        /// <summary>
        /// Moves the creature kinematically along a straight line with a sine arc that peaks at the
        /// midpoint. With arc 1.2 over 0.25 s, it is 1.2 m above the line at 0.125 s.
        /// </summary>
        IEnumerator Reel(Creature fish, Vector3 from, Vector3 to, float seconds, float arc)
        {
            _reeled.Add(fish);
            Rigidbody rig = fish.Rig;
            bool wasKinematic = rig.isKinematic;
            rig.isKinematic = true;
            float t = 0f;
            while (t < seconds && fish && !fish.IsDead)
            {
                rig.MovePosition(Vector3.Lerp(from, to, t / seconds) + Vector3.up * Mathf.Sin(t / seconds * Mathf.PI) * arc);
                Synced(fish);
                yield return null;
                t += Time.deltaTime;
            }
            // The creature leaves the reeled set first, whether it survived or not.
            _reeled.Remove(fish);
            if (!fish) yield break;
            if (!fish.IsDead)
            {
                // The loop stops before t reaches the full time, so the fish is snapped onto the
                // exact end point.
                rig.position = to;
                fish.transform.position = to;
                Synced(fish);
            }
            if (!wasKinematic)
            {
                rig.isKinematic = false;
                rig.linearVelocity = Vector3.zero;
            }
        }

        // A pull ends just short of the first wall on the way.
        static Vector3 StopAtWall(Vector3 from, Vector3 to)
        {
            Vector3 flat = to - from;
            flat.y = 0f;
            float dist = flat.magnitude;
            if (dist < 0.01f) return to;
            var hits = Physics.RaycastAll(from + Vector3.up * 0.5f, flat / dist, dist, 1 << BuildSystem.PieceLayer, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
                if (BuildSystem.IsWall(hit.collider)) return from + flat / dist * Mathf.Max(0f, hit.distance - 0.7f);
            return to;
        }

        // A push is a short pull along the ground; arc is how high it throws the fish on the way.
        public void ServerPush(Creature c, Vector3 push, float arc = 1.2f)
        {
            // Tiny pushes and spitters are ignored; only the horizontal part of the push is used.
            if (!c || push.sqrMagnitude < 0.01f || Enemies.Instance.TryGet(c, out EnemyTag tag) && tag.Kind == EnemyKind.Spitter) return;
            // A push is a 0.25 s pull to the offset point.
            ServerPull(c, c.transform.position + new Vector3(push.x, 0f, push.z), 0.25f, false, arc);
        }

        public void Interrupt(Creature c)
        {
            Bosses.Instance.Interrupt(c);
        }

        void TryAttack(RunningFish fish, Collider wall, EnemyTag tag, EnemyStats stats)
        {
            // Damage is only dealt on the host.
            if (!InstanceFinder.IsServerStarted) return;
            _nextAttack.TryGetValue(fish, out float next);
            if (Time.time < next) return;
            _nextAttack[fish] = Time.time + AttackInterval;
            _progress[fish] = (fish.transform.position, Time.time);
            // Damage rises 8 % per wave after the first. WalkerDamage 10, stats.Damage 1.5 at wave
            // 6 gives 10 × 1.5 × 1.4 = 21.
            int dmg = Mathf.RoundToInt(WalkerDamage.Value * stats.Damage * (1f + 0.08f * Mathf.Max(0, _server.Wave - 1)));
            if (tag.Kind == EnemyKind.Bomber)
            {
                // A bomber's attack is its own explosion.
                Explode(fish, dmg, true);
                return;
            }
            if (wall)
            {
                // Walls take the damage times the enemy's wall multiplier.
                BuildSystem.Instance.ServerDamage(wall, Mathf.RoundToInt(dmg * stats.WallMult));
                AutoTest.Count("walker_hit_piece", 1);
                if (Perks.TeamLegend(Gear.Rebar))
                {
                    // With the team's Rebar legend, the attacker takes back 30 % of what it dealt
                    // to the wall, at least 1.
                    fish.ServerChangeHp(Mathf.Max(1, Mathf.RoundToInt(dmg * stats.WallMult * 0.3f)));
                    AutoTest.Count("legend_thorns", 1);
                    Perks.Proc(Gear.Rebar, fish.transform.position);
                }
            }
            else
            {
                // The core takes half, at least 1, before its shield is applied.
                DamageCore(Mathf.Max(1, dmg / 2));
                AutoTest.Count("walker_hit_core", 1);
            }
        }

        /// <summary>
        /// Bites every 1.2 s for 12 × stats.Damage, plus 5 % per wave after the first, capped at
        /// 60. Damage 2 at wave 11 gives 12 × 2 × 1.5 = 36. The knockback follows the fish's
        /// facing.
        /// </summary>
        void Bite(RunningFish fish, Player prey, EnemyStats stats)
        {
            _nextAttack.TryGetValue(fish, out float next);
            if (Time.time < next) return;
            _nextAttack[fish] = Time.time + 1.2f;
            _progress[fish] = (fish.transform.position, Time.time);
            int dmg = Mathf.Min(60, Mathf.RoundToInt(12f * stats.Damage * (1f + 0.05f * Mathf.Max(0, _server.Wave - 1))));
            HurtPlayer(prey, dmg, fish.transform.forward * 4f + Vector3.up * 2f);
            if (Perks.Legend(prey, Gear.SharkArmor))
            {
                // The shark-armour legend hits the biter for 25.
                fish.ServerChangeHp(25);
                AutoTest.Count("legend_biteback", 1);
                Perks.Proc(Gear.SharkArmor, fish.transform.position);
            }
        }

        /// <summary>
        /// Positive damage is reduced by the turret shield at the core, with at least 1 getting
        /// through. 10 with a 0.75 shield gives 2.5, which Mathf.RoundToInt rounds to even, so 2.
        /// Negative values skip the shield and heal, clamped to max. Any call restarts the regen
        /// delay.
        /// </summary>
        public void DamageCore(int dmg)
        {
            if (dmg > 0) dmg = Mathf.Max(1, Mathf.RoundToInt(dmg * (1f - Turrets.ShieldAt(_server.CorePos))));
            _server.CoreHp = Mathf.Clamp(_server.CoreHp - dmg, 0, _server.CoreMax);
            _lastCoreHit = Time.time;
        }

        /// <summary>A boss crashing into the core takes this share of its full health, past any shield.</summary>
        public void SmashCore(float share)
        {
            // Bypasses the shield: a share of 0.25 on a 1000 HP core removes 250, rounded up.
            _server.CoreHp = Mathf.Clamp(_server.CoreHp - Mathf.CeilToInt(_server.CoreMax * share), 0, _server.CoreMax);
            _lastCoreHit = Time.time;
        }

        /// <summary>The late ramp: one percent more damage to pieces for each wave past the fiftieth.</summary>
        public static float Late(int wave) => 1f + 0.01f * Mathf.Max(0, wave - 50);

        /// <summary>
        /// Repair price is a tenth of max HP divided by four, rounded up, at least 1, in coins,
        /// then scaled. A 1000 HP core costs 25 coins, which is 750 at scale 30.
        /// </summary>
        public static int CoreRepairCost(int coreMax)
        {
            return Money(Mathf.Max(1, Mathf.CeilToInt(coreMax * 0.1f / 4f)));
        }

        #endregion

        #region Spitters and bombers

        // How long a spitter holds its ground before it leaves.
        const float SpitterStay = 75f;

        /// <summary>
        /// With atBuilding, pieces within 3.5 m take dmg and the core takes half through DamageCore
        /// if within 4.5 m. Players within 3.5 m always take a fixed 35. The fish is then removed
        /// from tracking and destroyed.
        /// </summary>
        void Explode(RunningFish fish, int dmg, bool atBuilding = true)
        {
            Vector3 at = fish.transform.position + Vector3.up * 0.5f;
            if (atBuilding)
            {
                BuildSystem.Instance.ServerDamageArea(at, 3.5f, dmg);
                if ((at - _server.CorePos).sqrMagnitude < 4.5f * 4.5f) DamageCore(dmg / 2);
            }
            HurtPlayersAround(at, 3.5f, 35);
            Fx.Send(FxKind.Blast, at, at);
            FortressPlugin.Alive.Remove(fish);
            _walkers.Remove(fish);
            fish.DestroyItem(0, 255);
            AutoTest.Count("bomber_exploded", 1);
        }

        // Spitters float in the water, move to a new spot now and then, and lob spit at the nearest
        // piece, the core, or sometimes a player.
        void SteerSpitter(RunningFish fish, Rigidbody rig, EnemyStats stats)
        {
            // Spitters are always kinematic and placed by hand.
            if (!rig.isKinematic) rig.isKinematic = true;
            // The stay clock starts on the first steer.
            if (!_spitterBorn.TryGetValue(fish, out float born)) _spitterBorn[fish] = born = Time.time;
            // After SpitterStay seconds the spitter is removed and destroyed.
            if (Time.time - born > SpitterStay)
            {
                _walkers.Remove(fish);
                _spitterBorn.Remove(fish);
                fish.DestroyItem(0, 255);
                AutoTest.Count("spitter_retreated", 1);
                return;
            }
            Vector3 pos = fish.transform.position;
            float water = WaterManager.GetWaterHeight(pos);
            bool frozen = SlowFactor(fish) <= 0f;
            _nextMove.TryGetValue(fish, out float moveAt);
            // Relocation needs the island and a spitter that is not frozen. On the very first call
            // moveAt is 0, so only the timer is scheduled and the spawn spot is kept.
            if (Time.time > moveAt && FortressIsland.Instance.Exists && !frozen)
            {
                // The next move comes 12 to 18 s later.
                _nextMove[fish] = Time.time + Random.Range(12f, 18f);
                if (moveAt > 0f) pos = FortressIsland.Instance.SpitterSpot();
            }
            // Floats just above the water with a bob phased by the object id, so spitters do not
            // bob in step. A frozen spitter still bobs but does nothing else.
            pos.y = water + 0.05f + Mathf.Sin(Time.time * 2f + fish.ObjectId) * 0.12f;
            rig.MovePosition(pos);
            Synced(fish);
            if (frozen) return;

            // Aims at the core by default, or at the nearest piece within 30 m (900 squared).
            Vector3 target = _server.CorePos + Vector3.up * 1.5f;
            float best = float.MaxValue;
            foreach (PieceState piece in BuildSystem.Instance.ServerPieces)
            {
                float sq = (piece.Pos - pos).sqrMagnitude;
                if (sq < best && sq < 900f)
                {
                    best = sq;
                    target = piece.Pos;
                }
            }
            // Picks a random player within 25 m, who is targeted 40 % of the time.
            Player victim = Targets
                .Where(p => p && p.Transform && (p.Transform.position - pos).sqrMagnitude < 625f)
                .OrderBy(_ => Random.value)
                .FirstOrDefault();
            if (victim && Random.value < 0.4f) target = victim.Transform.position;
            Vector3 look = target - pos;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f) fish.transform.rotation = Quaternion.LookRotation(look);
            // The 4 s cooldown is taken even when the target turns out to be too far.
            _nextSpit.TryGetValue(fish, out float spitAt);
            if (Time.time < spitAt) return;
            _nextSpit[fish] = Time.time + 4f;
            // Targets beyond 34 m are not spat at.
            if ((target - pos).sqrMagnitude > 34f * 34f) return;
            Vector3 mouth = pos + Vector3.up * (0.8f * stats.Scale) + fish.transform.forward * 0.5f;
            Fx.Send(FxKind.Spit, mouth, target);
            // Spit damage has no wave ramp.
            StartCoroutine(SpitLands(target, Mathf.RoundToInt(WalkerDamage.Value * stats.Damage)));
            AutoTest.Count("spits", 1);
        }

        /// <summary>
        /// Damage lands 0.8 s after the spit and is dropped if the siege has ended by then. Pieces
        /// within 1.6 m take dmg, the core takes the full amount within 2.5 m, and players within 2
        /// m take 15.
        /// </summary>
        IEnumerator SpitLands(Vector3 at, int dmg)
        {
            yield return new WaitForSeconds(0.8f);
            if (!_server.Active) yield break;
            BuildSystem.Instance.ServerDamageArea(at, 1.6f, dmg);
            if ((at - _server.CorePos).sqrMagnitude < 2.5f * 2.5f) DamageCore(dmg);
            HurtPlayersAround(at, 2f, 15);
        }
        #endregion
        #region Healer, Hider, Digger

        // A thief that carries loot is gone once it leaves the island or drops into the water.
        bool ThiefEscaped(RunningFish fish)
        {
            // Only loaded thieves can escape.
            if (!_carry.TryGetValue(fish, out int carried)) return false;
            Vector3 pos = fish.transform.position;
            Vector3 off = pos - FortressIsland.Instance.Center;
            off.y = 0f;
            // Still inside 26 m of the island centre, and above the water by more than 0.05 m,
            // means still on the island.
            if (off.magnitude < 26f && pos.y > WaterManager.GetWaterHeight(pos) + 0.05f) return false;
            _carry.Remove(fish);
            _walkers.Remove(fish);
            fish.DestroyItem(0, 255);
            // The loot goes with it; the announcement is skipped when the thief carried nothing.
            if (carried > 0) Fx.Announce("thiefEscaped", carried);
            AutoTest.Count("thief_escaped", 1);
            return true;
        }

        public int ServerTakeCarried(Creature c)
        {
            // Returns the loot once and clears it; non-thieves give 0.
            if (!c || !_carry.TryGetValue(c, out int carried)) return 0;
            _carry.Remove(c);
            return carried;
        }

        // Empty-handed, a thief goes for the nearest corpse or the counter's money; loaded, it runs
        // for the nearest gap in the island and hops over walls on the way.
        void SteerThief(RunningFish fish, Rigidbody rig, EnemyStats stats)
        {
            FortressIsland island = FortressIsland.Instance;
            Vector3 pos = fish.transform.position;
            Vector3 goal;
            if (_carry.ContainsKey(fish))
            {
                // Horizontal offset from the island centre.
                Vector3 off = pos - island.Center;
                off.y = 0f;
                // Picks the gap whose bearing is closest to the thief's own. If there are no gaps,
                // the thief simply runs outward.
                float bestAngle = float.MaxValue;
                Vector3 gap = off.normalized;
                foreach (float deg in FortressIsland.GapAngles)
                {
                    Vector3 d = new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad), 0f, Mathf.Sin(deg * Mathf.Deg2Rad));
                    float angle = Vector3.Angle(d, off);
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        gap = d;
                    }
                }
                // The gap mouth sits 17 m out. Once the thief is more than 16 m out along the gap
                // and within 20° of it, the goal moves to 34 m, past the 26 m escape line.
                Vector3 mouth = island.Center + gap * 17f;
                goal = Vector3.Dot(off, gap) > 16f && Vector3.Angle(off, gap) < 20f ? island.Center + gap * 34f : mouth;
            }
            else
            {
                // Corpses within 45 m come first; otherwise the thief heads for the money counter.
                Creature corpse = FortressNet.Instance.ServerNearestCorpse(pos, 45f);
                goal = corpse ? corpse.transform.position : island.CounterPos;
                // Within 1.5 m it scoops the corpse and its value becomes the load.
                if (corpse && (goal - pos).sqrMagnitude < 2.25f)
                {
                    _carry[fish] = FortressNet.Instance.ServerTakeCorpse(corpse);
                    Fx.Send(FxKind.Scoop, goal, pos);
                    Fx.Announce("thiefStole", _carry[fish]);
                    AutoTest.Count("thief_stole", 1);
                    return;
                }
                // Within 2.4 m of the counter it takes Money(20 + 2 × wave), limited to what is
                // there. At wave 5 and scale 30 that is 900, or 500 if only 500 is held. A failed
                // or empty take is stored as 0 and still counts as loaded.
                if (!corpse && (goal - pos).sqrMagnitude < 5.76f)
                {
                    int take = Mathf.Min(ServerCoins, Money(20 + 2 * _server.Wave));
                    _carry[fish] = take > 0 && ServerTrySpend(take) ? take : 0;
                    if (_carry[fish] > 0)
                    {
                        Fx.Announce("thiefCoins", take);
                        AutoTest.Count("thief_stole", 1);
                    }
                    return;
                }
            }
            Vector3 flat = goal - pos;
            flat.y = 0f;
            Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : fish.transform.forward;
            fish.transform.forward = dir;
            _nextHop.TryGetValue(fish, out float hopAt);
            // A thief facing a wall hops 2.6 m forward onto the ground instead of attacking, once
            // every 1.2 s.
            if (Time.time >= hopAt && WallAhead(pos, dir, stats))
            {
                _nextHop[fish] = Time.time + 1.2f;
                Vector3 land = pos + dir * 2.6f;
                if (Physics.Raycast(land + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 12f, GameInfo.LevelLayer))
                    land = hit.point + Vector3.up * 0.4f;
                rig.position = land;
                fish.transform.position = land;
                Fx.Send(FxKind.Dust, pos, pos);
                AutoTest.Count("thief_hops", 1);
                return;
            }
            // Loaded thieves run at 60 % speed.
            float load = _carry.ContainsKey(fish) ? 0.6f : 1f;
            Vector3 v = dir * RunSpeed(fish) * stats.Speed * SlowFactor(fish) * load;
            v.y = rig.linearVelocity.y;
            rig.linearVelocity = v;
            rig.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Every 2.5 s, heals living creatures within 6 m that are not poisoned and have a recorded
        /// max above their HP. Each gets 12 % of max, rounded up, but never more than it is
        /// missing: max 200 at 190 HP gets 10. A negative change heals. The healer never heals
        /// itself.
        /// </summary>
        void HealAround(RunningFish fish)
        {
            _nextHeal.TryGetValue(fish, out float next);
            if (Time.time < next) return;
            _nextHeal[fish] = Time.time + 2.5f;
            Vector3 pos = fish.transform.position;
            foreach (Creature c in FortressPlugin.Alive)
            {
                if (!c || c == fish || c._hp.Value <= 0) continue;
                if ((c.transform.position - pos).sqrMagnitude > 36f || Weapons.IsPoisoned(c)
                    || !FortressPlugin.Instance.MaxHpOf.TryGetValue(c, out int max) || c._hp.Value >= max) continue;
                c.ServerChangeHp(-Mathf.Min(max - c._hp.Value, Mathf.CeilToInt(max * 0.12f)));
                Fx.Send(FxKind.Heal, pos + Vector3.up * 0.8f, c.transform.position + Vector3.up * 0.6f);
                AutoTest.Count("healed", 1);
            }
        }

        public bool IsHidden(Creature c) { return _hidden.Contains(c); }

        /// <summary>
        /// Hidden fish are held still by Steer until unhidden.
        /// </summary>
        public void Hide(Creature c, bool hidden)
        {
            if (hidden) _hidden.Add(c);
            else _hidden.Remove(c);
        }

        // A digger goes kinematic, sinks under the wall and comes up 5.5 m further on.
        IEnumerator Burrow(RunningFish fish, Rigidbody rig, Vector3 dir)
        {
            // Marked as dug so it never burrows again, and hidden so Steer does not touch it while
            // the coroutine moves it.
            _dug.Add(fish);
            _hidden.Add(fish);
            rig.isKinematic = true;
            Vector3 start = fish.transform.position;
            Fx.Send(FxKind.Dust, start, start);
            AutoTest.Count("digger_burrowed", 1);
            // Sinks 1.8 m, travels 5.5 m under the wall, and rises onto ground found at the far
            // end.
            Vector3 down = start + Vector3.down * 1.8f;
            Vector3 end = start + dir * 5.5f;
            if (Physics.Raycast(end + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 12f, GameInfo.LevelLayer))
                end = hit.point + Vector3.up * 0.4f;
            // Over 2.4 s it spends the first 20 % sinking, 65 % crossing under and the last 15 %
            // rising. At half time it is (0.5 − 0.2) / 0.65 ≈ 46 % of the way across.
            for (float t = 0f; t < 2.4f && fish && !fish.IsDead; t += Time.deltaTime)
            {
                float k = t / 2.4f;
                Vector3 under = end + Vector3.down * 1.8f;
                Vector3 at = k < 0.2f ? Vector3.Lerp(start, down, k / 0.2f)
                    : k < 0.85f ? Vector3.Lerp(down, under, (k - 0.2f) / 0.65f)
                    : Vector3.Lerp(under, end, (k - 0.85f) / 0.15f);
                rig.MovePosition(at);
                Synced(fish);
                yield return null;
            }
            // Unhidden even if it died on the way.
            _hidden.Remove(fish);
            if (!fish || fish.IsDead) yield break;
            Fx.Send(FxKind.Dust, end, end);
            // Physics is switched back on regardless of the fish's state before the burrow.
            rig.isKinematic = false;
        }

        /// <summary>
        /// Configured max HP times one plus the team's core-shield perk, times the vault
        /// multiplier. 1000 with a 0.2 perk and a 1.5 vault gives 1800.
        /// </summary>
        static int CoreShielded
        {
            get
            {
                return Mathf.RoundToInt(CoreMaxHp.Value
                    * (1f + Perks.Team(Gear.CoreShield))
                    * (Loot.Instance && Loot.Instance.Vault != null ? Loot.Instance.Vault.CoreMult : 1f));
            }
        }
        /// <summary>
        /// Charges the price adjusted for the buyer's perks and heals a tenth of max HP; a full
        /// core or an unaffordable price does nothing.
        /// </summary>
        public void ServerRepairCore(Player who)
        {
            if (!_server.Active || _server.CoreHp >= _server.CoreMax) return;
            int cost = Perks.Cost(CoreRepairCost(_server.CoreMax), who);
            if (!ServerTrySpend(cost)) return;
            ServerHealCore(0.1f);
            Fx.Send(FxKind.Heal, _server.CorePos + Vector3.up * 6f, _server.CorePos + Vector3.up * 2f);
            AutoTest.Count("core_repaired", 1);
        }
        // Returns how much HP was restored.
        public int ServerHealCore(float share)
        {
            // Returns 0 when inactive or already full.
            if (!_server.Active || _server.CoreHp >= _server.CoreMax) return 0;
            int before = _server.CoreHp;
            // Rounded up, then capped at max: a share of 0.1 on 1800 max restores up to 180.
            _server.CoreHp = Mathf.Min(_server.CoreMax, _server.CoreHp + Mathf.CeilToInt(_server.CoreMax * share));
            return _server.CoreHp - before;
        }

        /// <summary>
        /// Only with the team's core-shield legend, after 5 s without a hit, adding 1 % of max per
        /// second rounded up: 18 per second on an 1800 max.
        /// </summary>
        void CoreRegen()
        {
            if (!_server.Active || Time.time < _nextRegen || Time.time - _lastCoreHit < 5f) return;
            if (_server.CoreHp >= _server.CoreMax || !Perks.TeamLegend(Gear.CoreShield)) return;
            _nextRegen = Time.time + 1f;
            _server.CoreHp = Mathf.Min(_server.CoreMax, _server.CoreHp + Mathf.CeilToInt(_server.CoreMax * CoreRegenPerSec));
            AutoTest.Count("legend_regen", 1);
            Perks.Proc(Gear.CoreShield, _server.CorePos + Vector3.up * CoreRadius * 5f);
        }

        #endregion

        #region View

        /// <summary>
        /// Height of the lamp above the core's base; the rail colliders sit at the same height.
        /// </summary>
        public const float LanternHeight = 4.86f;
        // Gold once the vault holds a win; the core is rebuilt when that changes.
        bool _coreGold;
        /// <summary>
        /// Created with the core; its colour and brightness are driven each frame by ShowCore.
        /// </summary>
        Light _lamp;
        Light _pearlLight;
        Color _lampColor;
        float _lampIntensity;
        // Next time the moving gate may make its noise.
        float _gateNoise;
        /// <summary>
        /// Created with the core and animated by ShowCore.
        /// </summary>
        Transform _gate, _lid, _pearl;
        bool _gateOpen;
        /// <summary>
        /// The gate sits at GateShut and slides 1.72 m down to GateOpen; at GateSpeed this takes
        /// about 4.5 s.
        /// </summary>
        static readonly Vector3 GateShut = new Vector3(0f, 0.45f, 1.42f);
        static readonly Vector3 GateOpen = new Vector3(0f, -1.27f, 1.42f);
        const float GateSpeed = 0.38f;
        /// <summary>
        /// Local pivot of the clam base and lid.
        /// </summary>
        static readonly Vector3 Hinge = new Vector3(0f, 1.06f, 1.03f);
        static readonly Vector3 PearlAt = new Vector3(0f, 1.093f, 1.25f);
        /// <summary>
        /// HUD text is rewritten at most ten times a second.
        /// </summary>
        float _nextHud;

        public Transform Lighthouse
        {
            // Null while no lighthouse model exists.
            get { return _core ? _core.transform : null; }
        }

        /// <summary>
        /// Builds the lighthouse once, or again when its gold look changes. Every frame it places
        /// and tints it, slides the gate toward open or shut, animates the clam and pearl, and
        /// flashes the lamp during the ready countdown.
        /// </summary>
        void ShowCore(Vector3 pos, float health)
        {
            bool gold = Loot.Instance && Loot.Instance.ClientVault != null && Loot.Instance.ClientVault.Wins.Count > 0;
            // Destroyed here so the block below rebuilds it with the new colours.
            if (_core && _coreGold != gold) Destroy(_core);
            // Open during a siege and also while the countdown to the next one runs.
            bool open = _view.Active || _view.ReadyCountdown > 0;   // set up for the next one early
            if (!_core)
            {
                _core = new GameObject("FortressCore");
                // Placed on the same layer as built pieces.
                _core.layer = BuildSystem.PieceLayer;
                var cap = _core.AddComponent<CapsuleCollider>();
                // A 3.3 m capsule centred 1.65 m up, so its base sits at the pivot.
                cap.radius = CoreRadius; cap.height = 3.3f; cap.center = new Vector3(0f, 1.65f, 0f);

                var model = Models.Attach("Core", _core.transform, new Vector3(1.6f, 3f, 1.6f), new Vector3(0f, 1.5f, 0f), true, false);

                _core.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

                var lanternGo = new GameObject("Lantern");
                lanternGo.transform.SetParent(_core.transform, false);
                lanternGo.transform.localPosition = Vector3.up * LanternHeight;
                _lamp = lanternGo.AddComponent<Light>();
                _lamp.type = LightType.Point;
                _lamp.color = new Color(1f, 0.86f, 0.6f);
                _lamp.range = 9f;
                _lamp.intensity = 1.2f;
                _lamp.shadows = LightShadows.None;
                // Kept across scene loads.
                DontDestroyOnLoad(_core);
                _coreGold = gold;
                // Gilding happens before the lamp's colour and brightness are cached, so the gold
                // values become the resting ones.
                if (gold) Gild(model.GetComponent<Renderer>(), _lamp);
                _lampColor = _lamp.color;
                _lampIntensity = _lamp.intensity;
                Door(_core.transform, model);
                Solids(_core.transform);
                Shrine(_core.transform);
                _gate = Gate(_core.transform);
                // A fresh core starts at its target gate position without animating.
                _gateOpen = open;
                _gate.localPosition = open ? GateOpen : GateShut;
            }
            _core.transform.position = pos;
            Models.Tint(_core, health);
            // World position of the shut gate, where sounds and dust play.
            Vector3 dock = _core.transform.TransformPoint(GateShut);
            Vector3 want = open ? GateOpen : GateShut;
            // A change of state clears the noise timer so the first sound plays at once.
            if (open != _gateOpen)
            {
                _gateOpen = open;
                _gateNoise = 0f;
            }
            if (_gate.localPosition != want)
            {
                // Moves at GateSpeed metres per second.
                _gate.localPosition = Vector3.MoveTowards(_gate.localPosition, want, Time.deltaTime * GateSpeed);
                if (Time.time >= _gateNoise)
                {
                    _gateNoise = Time.time + 1.4f;
                    Fx.Sound("CrabFishingRodReelIn", dock, 0.9f, AudioDistance.Near);
                    WeaponFx.Emit(WeaponFx.Dust, dock, 4, Vector3.up, null, -1f);
                }
                // Runs only on the frame the gate arrives: opening ends in a pearl burst and a
                // chime, shutting in a metal clank.
                if (_gate.localPosition == want && open)
                {
                    Fx.Sound("ShinyCreatureCaught_0" + Random.Range(1, 4), dock, 0.9f, AudioDistance.Normal);
                    BossFx.Burst(_pearl.position, "Pink", 24, 0.08f);
                }
                else if (_gate.localPosition == want)
                {
                    Fx.SoundRandom("MetallicItemImpact_V", 1, 3, dock, 0.8f, AudioDistance.Near);
                }
            }
            // t goes from 0 when shut to 1 when open; it swings the lid from 40° to 70° and sets
            // the pearl's bob. The pearl light grows from 0.6 to 2.6 and scales with health
            // between 0.3 and 1. At full open and half health that is 2.6 × 0.65 ≈ 1.69, before a
            // ±8 % flicker.
            float t = Mathf.InverseLerp(GateShut.y, GateOpen.y, _gate.localPosition.y);
            _lid.localRotation = Quaternion.Euler(-Mathf.Lerp(40f, 70f, t), 0f, 0f);
            _pearl.localPosition = PearlAt + Vector3.up * (0.02f * t * Mathf.Sin(Time.time * 2f));
            _pearl.localRotation = Quaternion.Euler(0f, Time.time * 25f, 0f);
            _pearlLight.intensity = Mathf.Lerp(0.6f, 2.6f, t) * (0.3f + 0.7f * health) * (1f + 0.08f * Mathf.Sin(Time.time * 3f));
            // The pearl is always tinted as healthy.
            Models.Tint(_pearl.gameObject, 1f);
            // The lantern flashes red while the ready countdown runs.
            bool alarm = !_view.Active && _view.ReadyCountdown > 0;
            // The cached resting colour and brightness return when the alarm ends.
            _lamp.color = alarm ? new Color(1f, 0.22f, 0.12f) : _lampColor;
            _lamp.intensity = alarm ? 2.5f + 1.5f * Mathf.Sin(Time.time * 12f) : _lampIntensity;
        }

        static void Door(Transform core, GameObject model)
        {
            var go = new GameObject("LighthouseDoor");
            go.SetActive(false); // the Interactable fields are set before it wakes
            go.transform.SetParent(core, false);
            // Sits in front of the tower at the doorway, with its prompt target higher up.
            go.transform.localPosition = new Vector3(0f, 0.95f, 1.62f);
            go.layer = LayerMask.NameToLayer("Interactable");
            go.tag = "Interactable";
            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(1.3f, 1.9f, 0.3f);
            var text = new GameObject("TextTarget").transform;
            text.SetParent(core, false);
            text.localPosition = new Vector3(0f, 2.2f, 1.62f);
            var door = go.AddComponent<LighthouseDoor>();
            // These private fields are set by name through reflection, so the names must match
            // Interactable's own fields.
            AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(door, col);
            AccessTools.Field(typeof(Interactable), "_textTarget").SetValue(door, text);
            AccessTools.Field(typeof(Interactable), "_modelsToOutline").SetValue(door, new GameObject[] { model });
            go.SetActive(true);
        }

        // Colliders for the lighthouse: the doorway block, the catwalk, the lantern column and the rail.
        static void Solids(Transform core)
        {
            // Each solid is a child on the core's layer, named like the core.
            GameObject Part(Vector3 at, Quaternion rot)
            {
                GameObject g = new GameObject("FortressCore") { layer = core.gameObject.layer };
                g.transform.SetParent(core, false);
                g.transform.localPosition = at;
                g.transform.localRotation = rot;
                return g;
            }
            // Blocks the doorway.
            Part(new Vector3(0f, 1.4f, 1.1f), Quaternion.identity)
                .AddComponent<BoxCollider>().size = new Vector3(1.3f, 2.8f, 0.9f);
            // A thin disc at 4.3 m: a temporary cylinder lends its mesh to a convex collider and
            // is then destroyed.
            var catwalk = Part(new Vector3(0f, 4.3f, 0f), Quaternion.identity);
            catwalk.transform.localScale = new Vector3(3.1f, 0.06f, 3.1f);
            var slab = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            var box = catwalk.AddComponent<MeshCollider>();
            box.sharedMesh = slab.GetComponent<MeshFilter>().sharedMesh;
            box.convex = true;
            Object.Destroy(slab);
            // The lantern column.
            var cap = Part(new Vector3(0f, 5.15f, 0f), Quaternion.identity).AddComponent<CapsuleCollider>();
            cap.radius = 0.52f; cap.height = 1.6f;            // the column
            // Posts 1 to 15 give 14 rail segments around the catwalk, each a 1 m high box centred
            // at lantern height and 0.05 m longer than its chord. The 45° arc between posts 15 and
            // 16 is left open.
            for (int i = 1; i < 15; i++)
            {
                Vector3 a = RailPost(i), b = RailPost(i + 1);
                Part((a + b) / 2f + Vector3.up * LanternHeight, Quaternion.LookRotation(b - a)).AddComponent<BoxCollider>().size = new Vector3(0.1f, 1f, (b - a).magnitude + 0.05f);
            }
        }

        /// <summary>
        /// Points on a 1.5 m circle in sixteenths of a turn; post 0 lies on the local −x side.
        /// </summary>
        static Vector3 RailPost(int i)
        {
            float D = 1.5f;
            return new Vector3(-D * Mathf.Cos(i * Mathf.PI / 8f), 0f, -D * Mathf.Sin(i * Mathf.PI / 8f));
        }

        // The clam with its pearl; the lid opens with the gate.
        void Shrine(Transform core)
        {
            // The clam base sits at the hinge; the lid hangs from its own hinge transform so
            // rotating _lid swings it.
            Models.Attach("ClamBase", core, Vector3.one * 0.3f, default(Vector3), true, false).transform.localPosition = Hinge;
            _lid = new GameObject("ClamHinge").transform;
            _lid.SetParent(core, false);
            _lid.localPosition = Hinge;
            Models.Attach("ClamLid", _lid, Vector3.one * 0.3f, default(Vector3), true, false);
            _pearl = Models.Attach("Pearl", core, Vector3.one * 0.24f, default(Vector3), true, false).transform;
            _pearl.localPosition = PearlAt;
            // Its brightness is set every frame by ShowCore.
            _pearlLight = _pearl.gameObject.AddComponent<Light>();
            _pearlLight.type = LightType.Point;
            _pearlLight.color = new Color(1f, 0.84f, 0.95f);
            _pearlLight.range = 4f;
            _pearlLight.shadows = LightShadows.None;
        }

        // An iron portcullis that slides down into the ground to open.
        static Transform Gate(Transform core)
        {
            Transform gate = new GameObject("Gate").transform;
            gate.SetParent(core, false);
            // One material shared by all bars and recorded on the gate object.
            var iron = Models.Make(new Color(0.24f, 0.24f, 0.27f));
            // Each bar loses its collider, so the gate has no collision.
            void Bar(Vector3 at, Vector3 size)
            {
                var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(b.GetComponent<Collider>());
                b.transform.SetParent(gate, false);
                b.transform.localPosition = at;
                b.transform.localScale = size;
                b.GetComponent<Renderer>().sharedMaterial = iron;
            }
            gate.gameObject.AddComponent<Models.OwnMaterials>().Mats.Add(iron);
            // Seven bars from x = −0.36 to 0.36, each cut to 1.2 m plus the height of a 0.43 m
            // radius arch (0.1849 is 0.43 squared). The middle bar is 1.6 m and the outer bars
            // about 1.405 m. Each is centred at half its height so it stands on the gate's base.
            for (int i = 0; i < 7; i++)      // verticals
            {
                float x = -0.36f + 0.12f * i;
                float straight = 1.2f + Mathf.Sqrt(0.1849f - x * x) - 0.03f;
                Bar(new Vector3(x, straight / 2f, 0f), new Vector3(0.035f, straight, 0.035f));
            }
            // Four cross rails at 0.25, 0.6, 0.95 and 1.3 m.
            for (int i = 0; i < 4; i++)      // rails
                Bar(new Vector3(0f, 0.25f + 0.35f * i, 0.02f), new Vector3(0.84f, 0.035f, 0.035f));
            return gate;
        }

        /// <summary>
        /// Recolours strongly blue material slots to light gold and bright grey ones to darker
        /// gold, leaving the rest, then makes the lamp warmer and brighter.
        /// </summary>
        static void Gild(Renderer r, Light lamp)
        {
            if (!r) return;
            var cols = Models.ColorsOf(r);
            for (int i = 0; i < cols.Length; i++)
            {
                Color c = cols[i];
                if (c.b > c.r + 0.3f)
                {
                    Models.Recolor(r, i, new Color(1f, 0.82f, 0.4f));
                }
                else if (c.grayscale > 0.7f)
                {
                    Models.Recolor(r, i, new Color(0.9f, 0.66f, 0.24f));
                }
            }
            lamp.color = new Color(1f, 0.78f, 0.35f);
            lamp.intensity = 2f;
        }
        // HUD

        void LateUpdate()
        {
            // Clicks once each time the countdown changes to a positive value.
            if (_view.ReadyCountdown != _lastReady)
            {
                if (_view.ReadyCountdown > 0) Fx.Sound("Click", _view.CorePos, 1f, AudioDistance.Normal);
                _lastReady = _view.ReadyCountdown;
            }
            // Plays when a siege starts and resets the coin baseline so the opening total shows no
            // pop.
            if (_view.Active && !_wasActive)
            {
                Fx.Sound("QuestFinished", _view.CorePos, 1f, AudioDistance.Normal);
                _lastCoinsKnown = false;
            }
            _wasActive = _view.Active;
            // Between sieges only the standby title and ready prompt are shown, and only near the
            // island.
            if (!_view.Active)
            {
                // Standby: the island keeps its lighthouse, held at full health.
                var quiet = FortressIsland.Instance;
                // The lighthouse stays at full health while the island exists; otherwise it is
                // removed.
                if (quiet && quiet.Exists) ShowCore(quiet.LighthousePos, 1f);
                else if (_core) Destroy(_core);
                // Counts as home within 42 m of the island.
                bool home = FortressIsland.Instance && Player.LocalPlayer && Player.LocalPlayer.Transform
                    ? FortressIsland.Instance.OnIsland(Player.LocalPlayer.Transform.position, 42f) : false;
                // EnsureHud fails until the HUD font is available, and the HUD stays hidden until
                // then.
                if (!home || !EnsureHud()) { ShowHud(false); return; }
                ShowHud(true);
                _roundGroup.SetActive(false);
                _bossBox.gameObject.SetActive(false);
                _titleText.gameObject.SetActive(true);
                if (Time.time >= _nextHud)
                {
                    _nextHud = Time.time + 0.1f;
                    _titleText.text = L10n.T("islandName");
                    SetPhase(_view.ReadyCountdown > 0
                        ? "<color=" + Hud.Hex(Hud.Accent) + "><b>" + L10n.T("readyCountdown", _view.ReadyCountdown) + "</b></color>　" + Hud.Keys(L10n.T("gateCancelHint"))
                        : Hud.Keys(L10n.T("readyPrompt")) + "　" + L10n.T("helpHint"));
                }
                return;
            }
            // Health reads as full while CoreMax is still 0.
            ShowCore(_view.CorePos, _view.CoreMax > 0 ? (float)_view.CoreHp / _view.CoreMax : 1f);
            if (!EnsureHud()) return;
            ShowHud(true);
            _roundGroup.SetActive(true);
            _titleText.gameObject.SetActive(false);
            // Only increases after the baseline pop: 1200 to 1800 shows "+$600" for 1.2 s.
            if (ViewCoins > _lastCoins && _lastCoinsKnown)
            {
                _coinPop = "+$" + (ViewCoins - _lastCoins);
                _coinPopUntil = Time.time + 1.2f;
            }
            _lastCoins = ViewCoins;
            _lastCoinsKnown = true;

            // A drop in core HP flashes the bar white for 0.25 s.
            if (_view.CoreHp < _lastCoreHp) _hpFlashUntil = Time.time + 0.25f;
            _lastCoreHp = _view.CoreHp;
            if (Time.time >= _nextHud)
            {
                _nextHud = Time.time + 0.1f;
                float hp = _view.CoreMax > 0 ? (float)_view.CoreHp / _view.CoreMax : 1f;
                _waveText.text = L10n.T("hudWave", _view.Wave);
                _hpBar.Set(hp, Time.time < _hpFlashUntil ? Color.white : Hud.HealthColor(hp));
                _hpText.text = _view.CoreHp + "<size=70%><color=" + Hud.Hex(Hud.Muted) + "> / " + _view.CoreMax + "</color></size>";
                _enemyText.text = _view.Remaining.ToString();
                _coinText.text = "$" + ViewCoins + (Time.time < _coinPopUntil ? " <size=72%><color=" + Hud.Hex(Hud.Good) + ">" + _coinPop + "</color></size>" : "");
                bool isHost = InstanceFinder.IsServerStarted;
                // The repair-all bill is shown only in the build phase and only when something
                // needs repair.
                int bill = _view.Building && BuildSystem.Instance ? BuildSystem.Instance.ClientRepairAllCost : 0;
                SetPhase(_view.Building
                    ? L10n.T("buildPhase", _view.Countdown) + (isHost ? "　" + L10n.T("phaseSkip", FortressPlugin.Instance.ReadyKeyName) : "") + "　" + L10n.T("phaseBuildKey", BuildSystem.BuildKey.Value) + (bill > 0 ? "　" + L10n.T("phaseRepairAll", bill) : "")
                    : "<color=" + Hud.Hex(Hud.Accent) + ">" + L10n.T("fightPhase") + "</color>" + (isHost && FortressPlugin.Instance.CanCallNext ? "　" + L10n.T("phaseCallNext", FortressPlugin.Instance.ReadyKeyName) : ""));

                // A boss round shows its own row: the boss's name, its health, and when it charges.
                bool boss = _view.BossMax > 0;
                // The boss row appears whenever the host reports a boss maximum.
                _bossBox.gameObject.SetActive(boss);
                if (boss)
                {
                    // Shown as minutes and seconds, in the alarm colour at 30 s or less; 95
                    // becomes 1 and "35".
                    int crash = _view.BossCrashIn;
                    string info = crash > 0
                        ? "  <size=75%><color=" + Hud.Hex(crash <= 30 ? Hud.Bad : Hud.Muted) + ">" + L10n.T("bossCrashIn", crash / 60, (crash % 60).ToString("00")) + "</color></size>"
                        : "";
                    // The localisation key is built from the enum name of the boss kind.
                    _bossText.text = L10n.T("bossName" + ((EnemyKind)_view.BossKind).ToString()) + info;
                    _bossBar.Set((float)_view.BossHp / _view.BossMax, null);
                }
            }
            else if (_view.BossMax <= 0 && _bossBox.gameObject.activeSelf) { _bossBox.gameObject.SetActive(false); }
        }

        void ShowHud(bool on)
        {
            // Turning the HUD off also hides the boss box; turning it on leaves the boss box to
            // LateUpdate.
            if (_top) _top.gameObject.SetActive(on);
            if (_phaseBox) _phaseBox.gameObject.SetActive(on);
            if (_bossBox && !on) _bossBox.gameObject.SetActive(false);
        }

        void SetPhase(string text)
        {
            // Key markup is converted first so the comparison uses the final string.
            text = Hud.Keys(text);
            if (_phaseText.text == text) return;
            _phaseText.text = text;
            // Resized only when the text changes, to the text's width plus 48 px.
            _phaseBox.rectTransform.sizeDelta = new Vector2(_phaseText.GetPreferredValues(text).x + 48f, 42f);
        }

        // One row: five stats, the control hint under them. Built lazily on the first client update.
        bool EnsureHud()
        {
            // Built once and then reused.
            if (_top) return true;
            // Without the font nothing is built, and the next frame tries again.
            if (!Hud.Font) return false;

            Transform root = Hud.Root;
            var left = new Vector2(0f, 0.5f);
            var center = new Vector2(0.5f, 0.5f);
            // A 890 × 62 strip hanging 14 px below the top centre.
            _top = Hud.Box(root, new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(890f, 62f),
                Hud.Panel, 18f).rectTransform;
            // Stretched over the whole strip so the round stats can be hidden as one while the
            // standby title shows.
            _roundGroup = Hud.Node(_top, "Round", Vector2.zero, Vector2.zero, Vector2.zero).gameObject;
            var round = (RectTransform)_roundGroup.transform;
            round.anchorMin = Vector2.zero;
            round.anchorMax = Vector2.one;
            var badge = Hud.Box(round, left, new Vector2(9f, 0f), new Vector2(150f, 46f), Hud.Accent, 14f);
            _waveText = Hud.Label(badge.transform, "", 26f, center, Vector2.zero, new Vector2(150f, 46f),
                TextAlignmentOptions.Center, new Color(0.13f, 0.08f, 0.02f), true);

            // The stats sit at fixed offsets from the strip's left edge: wave badge, label, HP
            // bar, HP text, enemy count, money.
            Hud.Label(round, L10n.T("hudLighthouse"), 22f, left, new Vector2(176f, 0f), new Vector2(70f, 40f), TextAlignmentOptions.Left, Hud.Muted);
            _hpBar = Hud.Bar.Make(round, left, new Vector2(248f, 0f), new Vector2(220f, 16f), Hud.Good);
            _hpText = Hud.Label(round, "", 24f, left, new Vector2(480f, 0f), new Vector2(130f, 40f),
                TextAlignmentOptions.Left, null, true);

            Hud.Icon(round, "Skull", left, new Vector2(612f, 0f), new Vector2(28f, 28f), Hud.Bad);
            _enemyText = Hud.Label(round, "", 24f, left, new Vector2(648f, 0f), new Vector2(70f, 40f),
                TextAlignmentOptions.Left, null, true);
            Hud.Icon(round, "Money", left, new Vector2(716f, 0f), new Vector2(32f, 20f), Hud.Gold);
            _coinText = Hud.Label(round, "", 24f, left, new Vector2(756f, 0f), new Vector2(130f, 40f),
                TextAlignmentOptions.Left, Hud.Gold, true);

            // Standby title spans the strip's own width.
            _titleText = Hud.Label(_top, "", 28f, center, Vector2.zero, new Vector2(860f, 60f),
                TextAlignmentOptions.Center, null, true);

            // Phase hint box 84 px down; SetPhase sets its width.
            _phaseBox = Hud.Box(root, new Vector2(0.5f, 1f), new Vector2(0f, -84f), new Vector2(400f, 42f),
                Hud.Panel, 21f);
            _phaseText = Hud.Label(_phaseBox.transform, "", 22f, center, Vector2.zero, new Vector2(1400f, 42f),
                TextAlignmentOptions.Center);

            // Boss row 136 px down; the name comes first, then the health bar.
            _bossBox = Hud.Box(root, new Vector2(0.5f, 1f), new Vector2(0f, -136f), new Vector2(660f, 46f),
                Hud.Panel, 16f);
            _bossText = Hud.Label(_bossBox.transform, "", 22f, left, new Vector2(18f, 0f), new Vector2(190f, 40f),
                TextAlignmentOptions.Left, Hud.Bad, true);
            _bossBar = Hud.Bar.Make(_bossBox.transform, left, new Vector2(206f, 0f), new Vector2(436f, 18f), Hud.Bad);
            return true;
        }

        /// <summary>
        /// Registers handlers once per NetworkManager. Clients store each received state, and the
        /// host passes test-key requests to the plugin. Clients that finish loading their start
        /// scenes get the current state straight away. When either side stops, its state is reset,
        /// and on the server stop only the walker set is cleared.
        /// </summary>
        void EnsureRegistered()
        {
            var nm = InstanceFinder.NetworkManager;
            if (!nm || nm == _registeredOn) return;
            _registeredOn = nm;
            nm.ClientManager.RegisterBroadcast<SiegeState>((s, ch) => { _view = s; HasView = true; });
            nm.ServerManager.RegisterBroadcast<TestKeyRequest>(Net.Safe<TestKeyRequest>((conn, r, ch) =>
            {
                if (FortressPlugin.Instance) FortressPlugin.Instance.HostTestKey(r);
            }), true);
            nm.SceneManager.OnClientLoadedStartScenes += (conn, asServer) =>
            {
                if (asServer) InstanceFinder.ServerManager.Broadcast(conn, _server);
            };
            nm.ClientManager.OnClientConnectionState += a => { if (a.ConnectionState == LocalConnectionState.Stopping) { _view = default(SiegeState); HasView = false; } };
            nm.ServerManager.OnServerConnectionState += a => { if (a.ConnectionState == LocalConnectionState.Stopping) { _server = default(SiegeState); _walkers.Clear(); } };
        }
        #endregion

        /// <summary>
        /// A reference type, so ServerBubble can change the stored entry in place without writing
        /// it back.
        /// </summary>
        class Bubble
        {
            /// <summary>
            /// Time at which the bubble pops.
            /// </summary>
            public float Until;
            /// <summary>
            /// Height the fish is lifted to.
            /// </summary>
            public float Rise;
            /// <summary>
            /// Called with the fish's position when a surviving fish's bubble ends.
            /// </summary>
            public System.Action<Vector3> Pop;
        }
    }
}
