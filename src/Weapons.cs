/*
 * Runs the absorber weapon on the server and holds the tuning constants its shots use.
 * AbsorberFire is the entry point and branches on the input phase. The spit key ejects the stored
 * item, and the right button sucks in a new one. Primary fire either fires as the copied weapon or
 * turns the stored item or boss trophy into a shot with a cooldown. Each player's stored item
 * lives in the vault's Absorbed map under Loot.KeyOf and is saved after every change. Cooldowns
 * sit in per-player Gun entries keyed by ObjectId and gear, while _nextSuck separately throttles
 * successful sucks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Object.Synchronizing.Internal;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
    public static Weapons Instance;
    public static ConfigEntry<Key> NetKey;
    public static ConfigEntry<float> DamageMultiplier;

    NetworkManager _registeredOn;
    public const float FlingSpeed = 30f, FlingRadius = 1.2f;
    /// <summary>
    /// SuckRange is scaled by the reach mod in SuckReach, and the trait mod adds degrees to
    /// SuckAngle. SuckEvery is the gap enforced only after a successful grab.
    /// </summary>
    public const float SuckRange = 8f, SuckAngle = 30f, SuckEvery = 0.5f;
    public const float AbsorberBoost = 2.5f;
    /// <summary>
    /// Phases 0 to 2 are primary fire; AbsorberFire never lets phases from RightUp upward fire a
    /// shot, and SpitKey is checked before anything else.
    /// </summary>
    public const byte RightDown = 3, RightHeld = 4, RightUp = 5, SpitKey = 6;
    private static readonly Vector3 DomeAt = new(0f, 0.46f, 0.16f);
    private const float DomeR = 0.055f;
    private static Material _glass;
    private Image _absTop; private TextMeshProUGUI _absTopText;
    private bool _rightHeld;
    private float _nextRight;
    private Transform _castRing, _castMark, _castMark2, _castCone;
    private Material _castRingMat, _castMarkMat;

    public const float LaserRange = 30f, LaserRadius = 0.8f, LaserRampSeconds = 2f, LaserMaxRamp = 3f,
        OverheatLock = 2f, HeatCoolPerSecond = 0.35f;
    public static readonly float[] LaserHeatSeconds = { 4.5f, 5.5f, 6.5f, 8f };
    public const float GasRange = 24f, GasRadius = 3f, GasLife = 6f, PoisonLinger = 4f, LobFlight = 0.6f;
    /// <summary>
    /// Envenom caps the stack count here however many stacks a single call adds.
    /// </summary>
    public const int MaxPoisonStacks = 5;

    /// <summary>A copy keeps its own rarity unless the absorber is BETTER — then the weak side is lifted up to the absorber's tier.</summary>
    public static Rarity CopyRarity(Rarity copied, Rarity absorber) => (Rarity)Mathf.Max((int)copied, (int)absorber);

    public const float BoomerangRange = 18f, BoomerangLeg = 0.55f, BoomerangHitRadius = 1.3f,
        BoomerangSlow = 0.4f, WetSeconds = 5f, WetMult = 1.5f, SharkLeap = 0.55f;
    public const int BeamTop = 20;

    public static readonly float[] SharkLife = { WaterRange, 17f, BubblePop, 25f };
    public const float SharkSpeed = 7f, SharkBiteEvery = 1.2f, SharkReach = 2.6f, SharkSight = 14f, SeaRing = 27.5f;
    public const float ShotRange = 25f, ShotRadius = 0.8f, LobRadius = 1.2f;
    public const float WhirlRange = 24f, WhirlRadius = 6f, WhirlDps = 5f, WhirlBurst = 40f;
    public const float ConchRange = 10f, ConchHalfAngle = 30f, ConchDamage = 10f, BubblePop = 20f;
    public const float NetRange = 24f, NetRadius = 3.5f, NetDamage = 8f, NettedMult = 1.3f;
    public const float JellyRange = 24f, JellyRadius = 3f, JellyLife = 6f, JellySlow = 0.35f, JellyHover = 1.3f;
    public const float WaterRange = 15f, WaterRadius = 1.3f, WaterHurt = 0.6f, WaterPushMax = 25f;
    public static readonly float[] WaterTankSeconds = { 3.5f, 4f, 4.5f, 5.5f };
    public const float PufferRange = 24f, PufferRadius = 3.5f, PufferFuse = 1.2f;
    public static readonly int[] StarCount = { 3, 3, 4, 5 };
    public const float StarRange = 25f, StarSpread = 9f;
    public const float ClawRange = 12f, ClawAim = 1.1f, ClawClose = 3.5f, ClawCone = 60f, ClawSpeed = 60f,
        ClawMiss = 0.5f, ClawThrow = 8f, ClawFlight = 0.5f, ClawSplash = 2.5f;
    public const float RocketRange = 40f, RocketRadius = 3f, RocketSpeed = 32f, RocketSpread = 14f;
    public const float GatlingRange = 30f, GatlingRate = 12f, GatlingSpinUp = 2f, GatlingSpinDown = 1.5f,
        GatlingFloor = 0.25f, GatlingBounce = 6f;
    public const int GatlingBarrelBase = 10;
    public const float GatlingSpread = 0.6f;

    private float _nextHalfSecond;
    private float _nextSharkSend;
    private bool _wasActive;
    private static readonly AccessTools.FieldRef<CreatureManager, List<Creature>> Wild = AccessTools.FieldRefAccess<CreatureManager, List<Creature>>("_aliveCreatures");
    private static readonly List<Creature> _targets = new();
    private static readonly HashSet<Creature> _targetSeen = new();
    private static float _nextTargets;
    private static readonly Dictionary<Creature, (float, Bounds)> BossBoxes = new();
    private static readonly HashSet<Item> _blown = new();
    private static float _itemForce = -1f;
    private static float _boatForce;

    private bool _drawn, _wasHolding, _handEmptied;
    private Item _heldAtDraw;
    private static readonly System.Reflection.MethodInfo OpenSlotMethod =
        AccessTools.Method(typeof(PlayerHand), "PlayerTryOpenSlot", new[] { typeof(int) });
    private float _kick;
    private float _nextSend;
    private Item _hiddenItem;
    private static System.Reflection.MethodInfo _toolHands;
    private Item _heldModelOf;
    private Transform _heldModel;
    private Vector3 _heldModelHome;
    private static readonly AccessTools.FieldRef<Tool, Animation> AnimOf = AccessTools.FieldRefAccess<Tool, Animation>("anim");
    private static readonly AccessTools.FieldRef<Weapon, AudioSequence> ReloadSounds = AccessTools.FieldRefAccess<Weapon, AudioSequence>("reloadSounds");
    private static readonly MethodInfo InspectAnim = AccessTools.Method(typeof(Tool), "SetInspectAnim");

    private float _reloadFor, _reloadEnds;
    private Gear _reloadGear;
    private Weapon _reloading;
    private Image _hud, _hudPic;
    private TextMeshProUGUI _hudText;
    private Hud.Bar _hudBar;
    private TextMeshProUGUI _hudAmmo;
    private (Gear, Rarity)? _hudShownGear;
    private bool _hudCompact;
    private const float HudPic = 64f;
    private float _nextBoomerangPick;
    private float _nextBeamSound;
    private float _nextWake;
    public const float RainbowHeat = 5f;
    private static readonly Color[] HeatStops = { new(1f, 0.22f, 0.18f), new(0.3f, 1f, 0.35f), new(0.3f, BoomerangLeg, 1f), new(0.75f, 0.35f, 1f), Color.white };
    public const int BeamStreaks = 3;
    public const float StreakSpeed = 160f, StreakLength = 3f;
    public const int RainbowBands = 12;
    private static readonly string[] BeamSparks = { "Red", "Green", "Blue", "Violet" };
    private static readonly string[] HotBeamSparks = { "Red", "Orange", "Gold", "Green", "Cyan" };
    private float _nextStarSound;
    private float _nextSpraySound;
    public const int WaterJetDrops = 10;
    public const float RocketPuffEvery = 0.03f;
    private int _onHook;
    public const float BulletSpeed = 240f, BulletLength = 2.5f;
    private const int MaxBullets = 40;
    private int _nextShot;
    private float _nextGatlingSound;
    private float _mySpin;
    private bool _net;
    private GameObject _netView;
    private Transform _bag;
    private Transform _contents;
    private float _swing;
    private float _nextSwing;
    private const int MaxShownFish = 12;
    private static readonly Vector3 NetHoop = new(0f, -0.12f, 0.962f);
    private static readonly Vector3 NetHang = new Vector3(0f, -0.954f, -0.301f).normalized;

    private static bool HoldsAbsorber(Player p) => p && WeaponItems.Held(p, out var g, out _) && g == Gear.Absorber;

    /// <summary>
    /// Damage grows with the logarithm of worth: 1 + log2(1 + worth/50). Worth 50 gives 2, worth
    /// 150 gives 3, and worth 0 or a negative worth gives 1.
    /// </summary>
    public static float ShotMult(int worth) => 1f + Mathf.Log(1f + Mathf.Max(0, worth) / 50f, 2f);

    /// <summary>
    /// Per-boss timing table; any kind not listed falls back to 8 seconds.
    /// </summary>
    public static float MoveSeconds(EnemyKind boss) => boss switch
    {
        EnemyKind.Warden => 2.5f,
        EnemyKind.Urchin => 2.6f,
        EnemyKind.Angler => 6f,
        EnemyKind.Steed => 3.5f,
        EnemyKind.Stonefish => 3.5f,
        EnemyKind.Skyfish => 5f,
        EnemyKind.Kraken => 6f,
        EnemyKind.Voxel => 7f,
        EnemyKind.Koi => 5f,
        _ => 8f,
    };

    /// <summary>
    /// Per-boss multiplier table; any kind not listed falls back to 6.
    /// </summary>
    public static float MoveMult(EnemyKind boss) => boss switch
    {
        EnemyKind.Warden => 6f,
        EnemyKind.Urchin => 1.6f,
        EnemyKind.Angler => 4f,
        EnemyKind.Steed => 5f,
        EnemyKind.Stonefish => 2.5f,
        EnemyKind.Skyfish => 2.5f,
        EnemyKind.Kraken => 1.5f,
        EnemyKind.Voxel => 5f,
        EnemyKind.Koi => 1f,
        _ => 6f,
    };

    /// <summary>
    /// Creates the entry on first use and then returns the same instance, so ReadyAt persists
    /// between shots for that player and gear.
    /// </summary>
    private Gun GunOf(Player who, Gear g)
    {
        if (!_guns.TryGetValue((who.ObjectId, g), out var gun))
            _guns[(who.ObjectId, g)] = gun = new Gun { Gear = g };
        return gun;
    }

    /// <summary>
    /// Clears every cooldown this player has on any gear and drops the suck throttle, so the next
    /// fire and the next suck both happen at once.
    /// </summary>
    public void DebugReady(Player who)
    {
        foreach (var entry in _guns.Where(kv => kv.Key.Item1 == who.ObjectId))
            entry.Value.ReadyAt = 0f;
        _nextSuck.Remove(who.ObjectId);
    }

    /// <summary>Puts a shark whistle of this rarity, spawned at the spot, in the player's hands, ready to fire.</summary>
    public void DebugGive(Player who, Rarity r, Vector3 at)
    {
        var item = WeaponItems.ServerSpawn(Gear.SharkWhistle, r, at);
        if (item) item.PickUp(who, true, true);
        DebugReady(who);
    }

    /// <summary>
    /// Only ordinary weapon items are copyable; game guns and special gear fall through to the
    /// item-shot path instead.
    /// </summary>
    internal static bool Copies(Item prefab, out Gear g, out Rarity r) => WeaponItems.Is(prefab, out g, out r) && !GearCatalog.IsGameGun(g) && !GearCatalog.IsSpecial(g);

    /// <summary>
    /// True when g is held directly, or when the absorber is held and its stored item copies as g.
    /// In the copy case r is overwritten with the stored item's rarity.
    /// </summary>
    private static bool Wields(Player who, Gear g)
    {
        if (!WeaponItems.Held(who, out var held, out var r)) return false;
        if (held == g) return true;
        StoredItem absorbed = held == Gear.Absorber && Loot.Instance ? Loot.Instance.Vault.AbsorbedOf(Loot.KeyOf(who)) : null;
        return absorbed != null && Copies(GameInfo.GetSpawnable(absorbed.Id), out var copied, out r) && copied == g;
    }

    /// <summary>
    /// Precedence matters here. Spit wins first, then any right-button phase sucks, and an empty
    /// absorber also sucks on phase 0 or 1. Only after that does a stored item fire.
    /// </summary>
    private void AbsorberFire(Player who, byte phase, Vector3 o, Vector3 d, Rarity r)
    {
        var vault = Loot.Instance.Vault;
        ulong key = Loot.KeyOf(who);
        StoredItem held = vault.AbsorbedOf(key);
        if (phase == SpitKey)
        {
            if (held == null) return;
            // The item leaves the slot before it is spawned, and the vault is saved once it has
            // been spat.
            vault.Absorbed.Remove(key);
            SpitOut(who, held, Muzzle(who, o, d), d, r);
            Loot.Instance.SaveVault();
            return;
        }
        if (phase == RightDown || phase == RightHeld || held == null && phase <= 1)
        {
            Suck(who, key, o, d, r, held);
            return;
        }
        if (phase >= RightUp || held == null) return;

        Item prefab = GameInfo.GetSpawnable(held.Id);
        // A copied weapon fires through FireAs at the higher of its own and the absorber's rarity,
        // and never touches the absorber's own cooldown.
        if (Copies(prefab, out var g, out var copied))
        {
            FireAs(who, phase, o, d, g, CopyRarity(copied, r));
            if (phase == 0) AutoTest.Count("absorber_copy_" + g, 1);
            return;
        }

        Gun gun = GunOf(who, Gear.Absorber);
        // Item and trophy shots fire only on phases 0 and 1, and only once the cooldown has
        // passed.
        if (phase == 2 || Time.time < gun.ReadyAt) return;
        float v = vault.WeaponValue(key, Gear.Absorber, r, 0) * Scale;
        float seconds = BossTrophies.Is(prefab, out var boss) ? TrophyMove(boss, who, o, d, v) : ItemShot(who, held, o, d, v);
        // The shot's seconds are rescaled from Common to this rarity, then multiplied by the time
        // mod. Take ItemShot, which returns the Common cooldown C: the ratio cancels, so ReadyAt
        // becomes now + Cooldown(r) × TimeMult.
        gun.ReadyAt = Time.time + seconds * GearCatalog.Cooldown(Gear.Absorber, r) / GearCatalog.Cooldown(Gear.Absorber, Rarity.Common)
            * WeaponMods.TimeMult(vault.ModOf(key, Gear.Absorber, 1));
        SendState(who, gun);
        AutoTest.Count(BossTrophies.Is(prefab, out _) ? "absorber_move_" + boss : "absorber_shot", 1);
    }

    /// <summary>
    /// While the button is held the suck effect repeats every 0.25 s, whether or not anything is
    /// caught. A failed search sets no throttle, so it retries on the next call. A catch replaces
    /// the stored item and spits the old one out.
    /// </summary>
    private void Suck(Player who, ulong key, Vector3 o, Vector3 d, Rarity r, StoredItem held)
    {
        float now = Time.time;
        var vault = Loot.Instance.Vault;
        float reach = SuckReach(vault, key);
        float cone = SuckAngle + WeaponMods.TraitAdd(Gear.Absorber, vault.ModOf(key, Gear.Absorber, 2));
        Vector3 muzzle = Muzzle(who, o, d);
        if (!_nextSuckFx.TryGetValue(who.ObjectId, out var fxAt) || now >= fxAt)
        {
            _nextSuckFx[who.ObjectId] = now + 0.25f;
            AbsFx("suck", muzzle, muzzle + d * reach, who);
        }
        // The throttle is checked after the effect is queued, so the visual keeps playing during
        // the SuckEvery gap.
        if (_nextSuck.TryGetValue(who.ObjectId, out var readyAt) && now < readyAt) return;

        Item target = SuckTarget(o, d, reach, cone, who);
        SavedItem saved = target ? Loot.SavedOf(target) : null;
        if (saved is null) return;

        _nextSuck[who.ObjectId] = now + SuckEvery;
        // The new item overwrites the slot before the old one is spat. Dead records whether a
        // caught creature was already dead.
        vault.Absorbed[key] = new StoredItem { Saved = saved, Dead = target.Creature && target.Creature.IsDead, Worth = target.TotalWorth };
        Swallow.Server(target, muzzle, Gulp.Absorber);
        if (held != null) SpitOut(who, held, muzzle, d, r);
        Loot.Instance.SaveVault();
        AutoTest.Count("absorbed", 1);
    }

    private static float SuckReach(VaultData vault, ulong key) => SuckRange * WeaponMods.ReachMult(vault.ModOf(key, Gear.Absorber, 3));

    /// <summary>
    /// Picks the catchable item that best balances aim and nearness, using angle plus twice the
    /// distance. An item at 10° and 3 m scores 16 and beats one at 2° and 8 m, which scores 18.
    /// </summary>
    private Item SuckTarget(Vector3 o, Vector3 d, float reach, float cone, Player who)
    {
        Item best = null;
        float bestScore = float.MaxValue;
        foreach (Collider col in Physics.OverlapSphere(o, reach, -1, QueryTriggerInteraction.Ignore))
        {
            Item it = ItemManager.Get(col);
            if (!it || !Hookable(it, who)) continue;
            if (WeaponItems.Is(it, out var g, out _) && GearCatalog.IsSpecial(g)) continue;
            Vector3 to = it.transform.position - o;
            float angle = Vector3.Angle(d, to);
            // The sphere query finds colliders, but the item's own position may still lie outside
            // reach, so distance is checked again.
            if (to.magnitude > reach || angle > cone) continue;
            float score = angle + to.magnitude * 2f;
            if (score < bestScore)
            {
                best = it;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Spawns 0.4 units past the muzzle. The spit count is recorded even when spawning fails, and
    /// damage comes from the absorber's own weapon value.
    /// </summary>
    private void SpitOut(Player who, StoredItem s, Vector3 muzzle, Vector3 d, Rarity r)
    {
        Item it = Loot.Spawn(s, muzzle + d * 0.4f);
        AutoTest.Count("absorber_spat", 1);
        if (!it) return;
        float dmg = Loot.Instance.Vault.WeaponValue(Loot.KeyOf(who), Gear.Absorber, r, 0) * Scale;
        StartCoroutine(SpitNext(who, it, muzzle, d, dmg, r == Rarity.Legendary));
    }

    /// <summary>
    /// Waits one frame before simulating and flinging. It gives up if the item, its rigidbody, its
    /// sync or the player is gone by then.
    /// </summary>
    private IEnumerator SpitNext(Player who, Item it, Vector3 from, Vector3 d, float dmg, bool legend)
    {
        yield return null;
        if (!it || !it.Rig || !it.RigidbodySync || !who) yield break;
        it.RigidbodySync.StartSimulateLocal(default(Vector3), default(Quaternion));
        FlingOut(who, it, from, d, dmg, legend);
    }

    /// <summary>
    /// Hits only the first creature along a 25-unit line of radius 1. Damage is scaled by the
    /// stored item's worth, and only non-bosses are pushed back 2.5 units horizontally. The Common
    /// cooldown is returned so AbsorberFire can rescale it.
    /// </summary>
    private float ItemShot(Player who, StoredItem held, Vector3 o, Vector3 d, float v)
    {
        Vector3 end = Reach(o, d, ShotRange);
        Creature hit = Along(o, end, 1f).FirstOrDefault();
        AbsFx("shot", Muzzle(who, o, d), hit ? Body(hit) : end, who, held.Id);
        if (hit)
        {
            HitNumber(hit, Hurt(hit, v * ShotMult(held.Worth), who));
            if (!IsBoss(hit)) Siege.Instance.ServerPush(hit, VecExt.Flat(d).normalized * 2.5f, 0f);
        }
        return GearCatalog.Cooldown(Gear.Absorber, Rarity.Common);
    }

    /// <summary>
    /// Uses the plugin's recorded max HP for the creature when one exists, otherwise the creature's
    /// own MaxHp.
    /// </summary>
    private static int MaxOf(Creature c)
    {
        if (!FortressPlugin.Instance || !FortressPlugin.Instance.MaxHpOf.TryGetValue(c, out var hp)) return c.MaxHp;
        return hp;
    }

    /// <summary>
    /// Casts down 60 units from 20 above the point onto the level layer. If the ray misses, the
    /// point keeps its height. Either way it is raised to the water surface, so it never lies
    /// underwater.
    /// </summary>
    private static Vector3 Ground(Vector3 p)
    {
        if (Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out var hit, 60f, GameInfo.LevelLayer)) p = hit.point;
        p.y = Mathf.Max(p.y, WaterManager.GetWaterHeight(p));
        return p;
    }

    /// <summary>
    /// Compares horizontal distance only, so a creature far above or below still counts.
    /// </summary>
    private List<Creature> Within(Vector3 at, float r) =>
        Targets().Where(c => VecExt.Flat(c.transform.position - at).sqrMagnitude <= r * r).ToList();

    /// <summary>
    /// Stacks add up to the cap, and every call restarts the linger to 4 s and the next stack tick
    /// to 1 s. Dps keeps the higher of the old value and dmg × 0.04 / Scale; for example, dmg 50 at
    /// Scale 1 gives 2. The owner becomes the latest applier.
    /// </summary>
    private void Envenom(Creature c, int stacks, float dmg, Player who)
    {
        float now = Time.time;
        if (!_poison.TryGetValue(c, out var p)) _poison[c] = p = new Poison();
        p.Stacks = Mathf.Min(MaxPoisonStacks, p.Stacks + stacks);
        p.Until = now + PoisonLinger;
        p.NextStack = now + 1f;
        // Scale is floored at 0.01 so a zero Scale cannot divide by zero.
        p.Dps = Mathf.Max(p.Dps, dmg * 0.04f / Mathf.Max(0.01f, Scale));
        p.Owner = who ? who.ObjectId : 0;
    }

    /// <summary>
    /// Deals six pulses 0.25 s apart to every target within 12 m horizontally (144 is 12 squared)
    /// and within 25° of fwd.
    /// </summary>
    private IEnumerator Breathe(Vector3 from, Vector3 fwd, float hit, Player who)
    {
        for (int i = 0; i < 6; i++)
        {
            foreach (Creature c in Targets())
            {
                Vector3 to = VecExt.Flat(c.transform.position - from);
                if (to.sqrMagnitude <= 144f && Vector3.Angle(fwd, to) <= 25f)
                    HitNumber(c, Hurt(c, hit, who));
            }
            yield return new WaitForSeconds(0.25f);
        }
    }

    /// <summary>
    /// Queues an absorber effect between two points; Who is 0 when no player is given.
    /// </summary>
    private static void AbsFx(string key, Vector3 a, Vector3 b, Player who, int pieceId = 0, int arg = 0) =>
        Fx.Queue(new FxEvent { Kind = FxKind.Absorber, Key = key, From = a, To = b, PieceId = pieceId, Arg = arg, Who = who ? who.ObjectId : 0 });
}
