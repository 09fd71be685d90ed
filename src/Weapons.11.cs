/*
 * Tuning constants for many weapons, plus the Absorber gear as one part of the Weapons behaviour.
 * On the server side, AbsorberFire reads the player's stored item from the vault and picks one
 * path. It can suck a new item in with Suck and SuckTarget, spit the stored item out with SpitOut
 * and SpitNext, fire as the copied gear, or do a trophy move or ItemShot under a per-player,
 * per-gear cooldown kept in Gun objects. Suck and cooldown timers are keyed by the player's
 * ObjectId, and every change to the vault is followed by SaveVault. On the client side,
 * AbsorberViews shows each absorber's stored item in its chamber, and the file also holds shared
 * helpers for poison, ground snapping, radius queries and a breath attack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    public partial class Weapons : MonoBehaviour
    {
        /// <summary>
        /// Suck tuning: reach in units, which is later scaled by the reach mod; cone half-angle in
        /// degrees, which is widened by a trait mod; and the minimum seconds between successful
        /// sucks.
        /// </summary>
        public const float SuckRange = 8f;
        public const float SuckAngle = 30f;
        public const float SuckEvery = 0.5f;
        public const float AbsorberBoost = 2.5f;
        /// <summary>
        /// Phase codes for AbsorberFire. Phases 0 to 2 are ordinary fire phases. 3 and 4 suck, 5
        /// and above do nothing except 6, which spits the stored item and is checked first.
        /// </summary>
        public const byte RightDown = 3, RightHeld = 4, RightUp = 5, SpitKey = 6;
        static readonly Vector3 DomeAt;
        const float DomeR = 0.055f;
        static Material _glass;
        Image _absTop;
        TextMeshProUGUI _absTopText;
        bool _rightHeld;
        float _nextRight;
        Transform _castRing, _castMark, _castMark2, _castCone;
        Material _castRingMat, _castMarkMat;

        public static Weapons Instance;
        public static ConfigEntry<Key> NetKey;
        public static ConfigEntry<float> DamageMultiplier;

        public const float LaserRange = 30;
        public const float LaserRadius = 0.8f;
        public const float LaserRampSeconds = 2f, LaserMaxRamp = 3f;
        public const float OverheatLock = 2f, HeatCoolPerSecond = 0.35f;
        public static readonly float[] LaserHeatSeconds = { 0.8f, 1.6f, 2.6f, 4f, 5f, 6f };
        public const float GasRange = 24, GasRadius = 3, GasLife = 6;
        public const float PoisonLinger = 4;
        public const float LobFlight = 0.6f;
        public const int MaxPoisonStacks = 5;
        public const float BoomerangRange = 18, BoomerangLeg = 0.55f, BoomerangHitRadius = 1.3f;
        public const float BoomerangSlow = 0.4f;
        public static readonly float[] SharkLife;
        public const float SharkSpeed = 7f, SharkBiteEvery = 1.2f, SharkReach = 2.6f, SharkSight = 14f;
        public const float SeaRing = 27.5f;
        public const float ShotRange = 25f, ShotRadius = 0.8f;
        public const float LobRadius = 1.2f;
        public const float WhirlRange = 24f, WhirlRadius = 6f, WhirlDps = 5f, WhirlBurst = 40f;
        public const float ConchRange = 10f, ConchHalfAngle = 30f, ConchDamage = 10f;
        public const float BubblePop = 20f;
        public const float NetRange = 24f, NetRadius = 3.5f, NetDamage = 8f;
        public const float NettedMult = 1.3f;
        public const float JellyRange = 24f, JellyRadius = 3f, JellyLife = 6f, JellySlow = 0.35f, JellyHover = 1.3f;
        public const float WaterRange = 15f, WaterRadius = 1.3f, WaterHurt = 0.6f, WaterPushMax = 25f;
        public static readonly float[] WaterTankSeconds = { 2.5f, 4f, 6.5f, 10f, 15f, 22f };
        public const float PufferRange = 24f, PufferRadius = 3.5f, PufferFuse = 1.2f;
        public static readonly int[] StarCount = { 20, 30, 40, 50, 60, 80 };
        public const float StarRange = 25f, StarSpread = 9f;
        public const float ClawRange = 12f, ClawAim = 1.1f, ClawClose = 3.5f, ClawCone = 60f, ClawSpeed = 60f, ClawMiss = 0.5f;
        public const float ClawThrow = 8f, ClawFlight = 0.5f, ClawSplash = 2.5f;
        public const float RocketRange = 40, RocketRadius = 3, RocketSpeed = 32, RocketSpread = 14;
        public const float GatlingRange = 30, GatlingRate = 12, GatlingSpinUp = 2, GatlingSpinDown = 1.5f;
        public const float GatlingFloor = 0.25f;
        public const float GatlingBounce = 6f;
        public const int GatlingBarrelBase = 10;
        public const float GatlingSpread = 0.6f;

        private FishNet.Managing.NetworkManager _registeredOn;
        public const float FlingSpeed = 30f, FlingRadius = 1.2f;
        float _nextHalfSecond, _nextSharkSend;
        bool _wasActive;
        static readonly AccessTools.FieldRef<CreatureManager, List<Creature>> Wild;
        static readonly List<Creature> _targets = new List<Creature>();
        static readonly HashSet<Creature> _targetSeen = new HashSet<Creature>();
        static float _nextTargets;
        static readonly Dictionary<Creature, (float, Bounds)> BossBoxes = new Dictionary<Creature, (float, Bounds)>();
        public const int BeamTop = 20;
        public const float WetSeconds = 5f, WetMult = 1.5f;
        bool _drawn;
        bool _wasHolding;
        bool _handEmptied;
        Item _heldAtDraw;
        static readonly MethodInfo OpenSlotMethod;
        float _kick;
        float _nextSend;
        Item _hiddenItem;
        static MethodInfo _toolHands;
        Item _heldModelOf;
        Transform _heldModel;
        Vector3 _heldModelHome;
        Image _hud;
        Image _hudPic;
        TextMeshProUGUI _hudText;
        Hud.Bar _hudBar;
        (Gear, Rarity)? _hudShownGear;
        bool _hudCompact;
        const float HudPic = 64f;
        float _nextBoomerangPick;
        float _nextBeamSound;
        float _nextWake;
        public const float RainbowHeat = 5f;
        static readonly Color[] HeatStops;
        public const int BeamStreaks = 3;
        public const float StreakSpeed = 160f, StreakLength = 3f;
        public const int RainbowBands = 12;
        float _nextStarSound;
        float _nextSpraySound;
        int _onHook;
        public const float BulletSpeed = 240f, BulletLength = 2.5f;
        const int MaxBullets = 40;
        int _nextShot;
        float _nextGatlingSound;
        float _mySpin;
        bool _net;
        GameObject _netView;
        Transform _bag;
        Transform _contents;
        float _swing;
        float _nextSwing;
        const int MaxShownFish = 12;
        static readonly Vector3 NetHoop;
        static readonly Vector3 NetHang;

        /// <summary>
        /// True only when the player exists and is holding a weapon item whose gear is the
        /// Absorber.
        /// </summary>
        static bool HoldsAbsorber(Player p) => p && WeaponItems.Held(p, out var g, out _) && g == Gear.Absorber;

        /// <summary>
        /// Logarithmic damage multiplier from item worth, with negative worth clamped to 0. Worth 0
        /// gives 1; worth 50 gives 1 + log2(2) = 2; worth 150 gives 1 + log2(4) = 3.
        /// </summary>
        public static float ShotMult(int worth) => 1f + Mathf.Log(1f + Mathf.Max(0, worth) / 50f, 2f);

        /// <summary>
        /// Per-boss duration in seconds; any kind not listed gets 8.
        /// </summary>
        public static float MoveSeconds(EnemyKind boss)
        {
            switch (boss)
            {
                case EnemyKind.Warden:    return 2.5f;
                case EnemyKind.Urchin:    return 2.6f;
                case EnemyKind.Angler:    return 6f;
                case EnemyKind.Steed:     return 3.5f;
                case EnemyKind.Stonefish: return 3.5f;
                case EnemyKind.Skyfish:   return 5f;
                case EnemyKind.Kraken:    return 6f;
                case EnemyKind.Voxel:     return 7f;
                case EnemyKind.Koi:       return 5f;
                default:                  return 8f;
            }
        }

        /// <summary>
        /// Per-boss multiplier; any kind not listed gets 6.
        /// </summary>
        public static float MoveMult(EnemyKind boss)
        {
            switch (boss)
            {
                case EnemyKind.Warden:    return 6f;
                case EnemyKind.Urchin:    return 1.6f;
                case EnemyKind.Angler:    return 4f;
                case EnemyKind.Steed:     return 5f;
                case EnemyKind.Stonefish: return 2.5f;
                case EnemyKind.Skyfish:   return 2.5f;
                case EnemyKind.Kraken:    return 1.5f;
                case EnemyKind.Voxel:     return 5f;
                case EnemyKind.Koi:       return 1f;
                default:                  return 6f;
            }
        }

        /// <summary>
        /// Creates a Gun the first time a (player ObjectId, gear) pair is seen and returns that
        /// same instance afterwards, so cooldowns are tracked separately for each gear of each
        /// player.
        /// </summary>
        Gun GunOf(Player who, Gear g)
        {
            var key = (who.ObjectId, g);
            if (!_guns.TryGetValue(key, out var gun)) _guns[key] = gun = new Gun { Gear = g };
            return gun;
        }

        /// <summary>
        /// Zeroes every cooldown this player has and clears their suck timer, so the next fire and
        /// suck can happen at once; the suck effect throttle is left as it is.
        /// </summary>
        public void DebugReady(Player who)
        {
            foreach (var kv in _guns.Where(kv => kv.Key.Item1 == who.ObjectId)) kv.Value.ReadyAt = 0f;
            _nextSuck.Remove(who.ObjectId);
        }

        /// <summary>
        /// An item can be copied only if it is a weapon item whose gear is neither a game gun nor
        /// special.
        /// </summary>
        internal static bool Copies(Item prefab, out Gear g, out Rarity r)
            => WeaponItems.Is(prefab, out g, out r) && !GearCatalog.IsGameGun(g) && !GearCatalog.IsSpecial(g);

        /// <summary>
        /// Returns whichever rarity has the larger underlying byte value.
        /// </summary>
        public static Rarity CopyRarity(Rarity copied, Rarity absorber) => (Rarity)Mathf.Max((byte)copied, (byte)absorber);

        /// <summary>
        /// True when the held gear is g itself, or when the held gear is the Absorber and its
        /// stored item copies g; without a Loot instance only the direct match counts.
        /// </summary>
        static bool Wields(Player who, Gear g)
        {
            if (!WeaponItems.Held(who, out var held, out _)) return false;
            if (held == g) return true;
            var stored = held == Gear.Absorber && Loot.Instance ? Loot.Instance.Vault.AbsorbedOf(Loot.KeyOf(who)) : null;
            return stored != null && Copies(GameInfo.GetSpawnable(stored.Id), out var copied, out _) && copied == g;
        }

        /// <summary>
        /// Order matters here: a spit is handled first, then a suck, then a copy fire, then an item
        /// or trophy shot.
        /// </summary>
        void AbsorberFire(Player who, byte phase, Vector3 o, Vector3 d, Rarity r)
        {
            var vault = Loot.Instance.Vault;
            var key = Loot.KeyOf(who);
            var held = vault.AbsorbedOf(key);
            if (phase == SpitKey)
            {
                // Spitting with nothing stored does nothing. Otherwise the slot is cleared before
                // the spawn and the vault is saved afterwards.
                if (held == null) return;
                vault.Absorbed.Remove(key);
                SpitOut(who, held, Muzzle(o, d), d, r);
                Loot.Instance.SaveVault();
                return;
            }
            // With an empty absorber, fire phases 0 and 1 also suck, so pressing fire on an empty
            // absorber pulls items in.
            if (phase == RightDown || phase == RightHeld || held == null && phase <= 1)
            {
                Suck(who, key, o, d, r, held);
                return;
            }
            if (phase >= RightUp || held == null) return;
            var prefab = GameInfo.GetSpawnable(held.Id);
            if (Copies(prefab, out var copied, out var copiedRarity))
            {
                // Copy fire defers to the copied gear's own logic at the higher of the two
                // rarities, so the Absorber's own cooldown is not used on this path.
                FireAs(who, phase, o, d, copied, CopyRarity(copiedRarity, r));
                if (phase == 0) AutoTest.Count("absorber_copy_" + copied, 1);
                return;
            }
            var gun = GunOf(who, Gear.Absorber);
            // Item shots ignore phase 2 and are blocked while the Absorber's cooldown runs.
            if (phase == 2 || Time.time < gun.ReadyAt) return;
            var value = vault.WeaponValue(key, Gear.Absorber, r) * Scale;
            var seconds = BossTrophies.Is(prefab, out var boss) ? TrophyMove(boss, who, o, d, value) : ItemShot(who, held, o, d, value);
            // The returned seconds are rescaled by rarity and by the time mod. ItemShot returns
            // the Common cooldown, so the result works out to the rarity's cooldown times
            // TimeMult; a trophy move's seconds are stretched by the same ratio.
            gun.ReadyAt = Time.time + seconds * GearCatalog.Cooldown(Gear.Absorber, r) / GearCatalog.Cooldown(Gear.Absorber, Rarity.Common)
                * WeaponMods.TimeMult(vault.ModOf(key, Gear.Absorber, 1));
            // Sent after ReadyAt is updated so others get the new cooldown.
            SendState(who, gun);
            AutoTest.Count(BossTrophies.Is(prefab, out _) ? "absorber_move_" + boss : "absorber_shot", 1);
        }

        /// <summary>
        /// The beam effect is throttled to once per 0.25 s and runs even during the suck cooldown.
        /// The cooldown starts only once a target with saved data is found, so failed attempts try
        /// again on every call.
        /// </summary>
        void Suck(Player who, ulong key, Vector3 o, Vector3 d, Rarity r, StoredItem held)
        {
            var now = Time.time;
            var vault = Loot.Instance.Vault;
            var reach = SuckReach(vault, key);
            var cone = SuckAngle + WeaponMods.TraitAdd(Gear.Absorber, vault.ModOf(key, Gear.Absorber, 2));
            var muzzle = Muzzle(o, d);
            if (!_nextSuckFx.TryGetValue(who.ObjectId, out var fxAt) || now >= fxAt)
            {
                _nextSuckFx[who.ObjectId] = now + 0.25f;
                AbsFx("suck", muzzle, muzzle + d * reach, who);
            }
            if (_nextSuck.TryGetValue(who.ObjectId, out var suckAt) && now < suckAt) return;
            var target = SuckTarget(o, d, reach, cone, who);
            var saved = target ? Loot.SavedOf(target) : null;
            if (saved is null) return;
            _nextSuck[who.ObjectId] = now + SuckEvery;
            // The new item takes the slot before the old one, passed in as held, is spat out; the
            // vault is then saved once for both changes.
            vault.Absorbed[key] = new StoredItem { Saved = saved, Dead = target.Creature && target.Creature.IsDead, Worth = target.TotalWorth };
            Swallow.Server(target, muzzle, Gulp.Absorber);
            if (held != null) SpitOut(who, held, muzzle, d, r);
            Loot.Instance.SaveVault();
            AutoTest.Count("absorbed", 1);
        }

        /// <summary>
        /// Base suck range times the reach multiplier from mod slot 3.
        /// </summary>
        static float SuckReach(VaultData vault, ulong key) => SuckRange * WeaponMods.ReachMult(vault.ModOf(key, Gear.Absorber, 3));

        /// <summary>
        /// Picks the lowest score of angle plus twice the distance. For example, an item at 10° and
        /// 3 units scores 16, and one at 2° and 6 units scores 14 and wins. Special-gear weapon
        /// items are skipped.
        /// </summary>
        Item SuckTarget(Vector3 o, Vector3 d, float reach, float cone, Player who)
        {
            Item best = null;
            var bestScore = float.MaxValue;
            foreach (var col in Physics.OverlapSphere(o, reach, -1, QueryTriggerInteraction.Ignore))
            {
                var it = ItemManager.Get(col);
                if (!it || !Hookable(it, who)) continue;
                if (WeaponItems.Is(it, out var g, out _) && GearCatalog.IsSpecial(g)) continue;
                var to = it.transform.position - o;
                var angle = Vector3.Angle(d, to);
                // The sphere test is done on colliders, so the item's own position is checked
                // again against reach and cone.
                if (to.magnitude > reach || angle > cone) continue;
                var score = angle + to.magnitude * 2f;
                if (score < bestScore) { best = it; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// Spawns the stored item 0.4 units past the muzzle. The spat count is added even if
        /// spawning fails, and then nothing is flung.
        /// </summary>
        void SpitOut(Player who, StoredItem s, Vector3 muzzle, Vector3 d, Rarity r)
        {
            var it = Loot.Spawn(s, muzzle + d * 0.4f);
            AutoTest.Count("absorber_spat", 1);
            if (!it) return;
            var dmg = Loot.Instance.Vault.WeaponValue(Loot.KeyOf(who), Gear.Absorber, r) * Scale;
            // Fling damage is the Absorber's vault weapon value times Scale; legendary rarity is
            // passed on as a flag.
            StartCoroutine(SpitNext(who, it, muzzle, d, dmg, r == Rarity.Legendary));
        }

        /// <summary>
        /// Waits one frame, then stops if the item, its rig, its sync component or the player is
        /// gone; otherwise it starts local rigidbody simulation and flings the item.
        /// </summary>
        IEnumerator SpitNext(Player who, Item it, Vector3 from, Vector3 d, float dmg, bool legend)
        {
            yield return null;
            if (!it || !it.Rig || !it.RigidbodySync || !who) yield break;
            it.RigidbodySync.StartSimulateLocal(default, default);
            FlingOut(who, it, from, d, dmg, legend);
        }

        /// <summary>
        /// Hits only the first creature along a line of width 1 up to ShotRange, with damage
        /// multiplied by ShotMult of the item's worth. Non-boss targets are pushed 2.5 along the
        /// flat aim direction. The effect ends at the target's body or at the end of reach.
        /// </summary>
        float ItemShot(Player who, StoredItem held, Vector3 o, Vector3 d, float v)
        {
            var end = Reach(o, d, ShotRange);
            var first = Along(o, end, 1f).FirstOrDefault();
            AbsFx("shot", Muzzle(o, d), first ? Body(first) : end, who, held.Id);
            if (first)
            {
                HitNumber(first, Hurt(first, v * ShotMult(held.Worth), who));
                if (!IsBoss(first)) Siege.Instance.ServerPush(first, VecExt.Flat(d).normalized * 2.5f);
            }
            return GearCatalog.Cooldown(Gear.Absorber, Rarity.Common);
        }

        /// <summary>
        /// Uses the plugin's max-HP table when the plugin exists and has an entry for the creature,
        /// otherwise the creature's own MaxHp.
        /// </summary>
        static int MaxOf(Creature c)
            => FortressPlugin.Instance && FortressPlugin.Instance.MaxHpOf.TryGetValue(c, out var max) ? max : c.MaxHp;

        /// <summary>
        /// Casts from 20 units above p down 60 units on the level layer, which finds ground up to
        /// 40 units below p. The result is then lifted to the water surface if the water is higher;
        /// with no hit, p keeps its height but is still lifted.
        /// </summary>
        static Vector3 Ground(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out var hit, 60f, GameInfo.LevelLayer)) p = hit.point;
            p.y = Mathf.Max(p.y, WaterManager.GetWaterHeight(p));
            return p;
        }

        /// <summary>
        /// Compares horizontal distance only, using squared lengths.
        /// </summary>
        List<Creature> Within(Vector3 at, float r)
            => Targets().Where(c => VecExt.Flat(c.transform.position - at).sqrMagnitude <= r * r).ToList();


        /// <summary>
        /// Stacks add up to a cap of 5, and each call resets the 4 s linger and the next stack tick
        /// to 1 s away. Dps only rises: it becomes the larger of the current value and 4% of dmg
        /// divided by Scale, with Scale floored at 0.01. The latest caster becomes the owner.
        /// </summary>
        void Envenom(Creature c, int stacks, float dmg, Player who)
        {
            var now = Time.time;
            if (!_poison.TryGetValue(c, out var poison)) _poison[c] = poison = new Poison();
            poison.Stacks = Mathf.Min(MaxPoisonStacks, poison.Stacks + stacks);
            poison.Until = now + PoisonLinger;
            poison.NextStack = now + 1f;
            poison.Dps = Mathf.Max(poison.Dps, dmg * 0.04f / Mathf.Max(0.01f, Scale));
            poison.Owner = who ? who.ObjectId : 0;
        }


        /// <summary>
        /// Six ticks 0.25 s apart, about 1.5 s in all. Each tick hurts every target within 12 units
        /// horizontally (144 = 12²) and within 25° of fwd.
        /// </summary>
        IEnumerator Breathe(Vector3 from, Vector3 fwd, float hit, Player who)
        {
            for (var i = 0; i < 6; i++)
            {
                foreach (var it in Targets())
                {
                    var off = VecExt.Flat(it.transform.position - from);
                    if (off.sqrMagnitude <= 144f && Vector3.Angle(fwd, off) <= 25f) HitNumber(it, Hurt(it, hit, who));
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// Queues an Absorber effect event; a missing player is recorded as Who 0.
        /// </summary>
        static void AbsFx(string key, Vector3 a, Vector3 b, Player who, int pieceId = 0, int arg = 0)
        {
            Fx.Queue(new FxEvent { Kind = FxKind.Absorber, Key = key, From = a, To = b, PieceId = pieceId, Arg = arg, Who = who ? who.ObjectId : 0 });
        }

        /// <summary>
        /// Shows the stored item in the model of each player holding an Absorber, or id 0 when that
        /// player has nothing stored. Chambers not shown this call are reset to 0.
        /// </summary>
        void AbsorberViews()
        {
            var vault = Loot.Instance ? Loot.Instance.ClientVault : null;
            var shown = new HashSet<Transform>();
            if (vault != null)
                foreach (var p in PlayerManager.Players)
                {
                    var it = p && p.Holding ? p.Holding.HeldItem : null;
                    if (!WeaponItems.Is(it, out var g, out _) || g != Gear.Absorber) continue;
                    var model = WeaponItems.ModelOf(it);
                    if (model is null) continue;
                    shown.Add(model);
                    Show(model, vault.AbsorbedOf(Loot.KeyOf(p))?.Id ?? 0);
                }
            // Iterates over a copy of the keys so that destroyed transforms can be removed during
            // the loop.
            foreach (var t in _chambers.Keys.ToList())
            {
                if (!t) { _chambers.Remove(t); continue; }
                if (!shown.Contains(t)) Show(t, 0);
                if (_chambers[t].Item2)
                {
                    var look = _chambers[t].Item2.Find("Look");
                    // Tilts the Look child 15° and spins it at 80° per second.
                    if (look is object) look.localRotation = Quaternion.Euler(15f, Time.time * 80f, 0f);
                }
            }
        }
    }
}
