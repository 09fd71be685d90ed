// Stand-in for the game's Assembly-CSharp: items, creatures, weapons and tools, explosions, water, audio and effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public enum ItemType { Misc, Fish, Weapon, Melee, Explosive, Valuable }
public enum BossType { None, NotABoss = None, LavaWhale, Lobster, SeaUrchin, Anglerfish, Seahorse, Stonefish, Flyingfish, Squid, Voxelfish, Koifish, Footsnail }
public enum DestroyReason : byte { Despawned = 0, Eaten = 3, WorldReset = 255 }
public enum AudioDistance { Regular, Medium, Far, Boss, Near, Normal, Close, Short, Long, Item, World, Hundred, Kilometer, Self, Announce }

public class SavedItem
{
    public bool Exists;
    public byte ItemID, SkinIndex, Sharpness, Quiver, Sight, BarrelAttachment, AmmoType;
    public float Cookness, BettingMultiplier = 1f, Weight = 1f, KillScoreMultiplier = 1f;
    public bool IsDripCreature, ExtendedMag, LaserSight;
}

public class Item : NetworkBehaviour
{
    static int _nextKey;
    internal int Key;
    float _nextLevelCheck;
    new byte _id;
    int _worth;
    Mesh _mesh;
    Vector3 _inventoryMeshPos, _inventoryMeshRot;
    float _inventoryMeshScale = 1f;
    ItemType _type;
    public int Cost;
    public Currency Currency;
    public byte SkinIndex;
    public float RandomizedWeight = 1f, BettingMultiplier = 1f, KillScoreMultiplier = 1f;
    public SyncVar<float> _cookness = new SyncVar<float>();

    public byte ID => _id;
    public ItemType Type => _type;
    public int DefaultWorth => _worth;
    public int TotalWorth => (int)((int)(_worth * RandomizedWeight * GameInfo.CooknessWorthCurve.Evaluate(Cookness) * BettingMultiplier) * KillScoreMultiplier);
    public float Cookness => _cookness.Value;
    public Mesh Mesh => _mesh;
    public Vector3 InventoryMeshPos => _inventoryMeshPos;
    public Vector3 InventoryMeshRot => _inventoryMeshRot;
    public float InventoryMeshScale => _inventoryMeshScale;
    public Transform HandModelRight => transform.Find("HandModelRight");
    public Rigidbody Rig => GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();
    public Creature Creature => this as Creature;
    public Explosive Explosive => this as Explosive;
    public DeadPlayer DeadPlayer => this as DeadPlayer;
    public virtual ExplosionInfo GetExplosionInfo() => null;
    public bool IsQuestItem { get; private set; }
    public Player Holder => PlayerHolding.HolderOf(this);
    public Player SyncedHolder => Holder;
    public Player LastHolder { get; private set; }
    public Player LastPlayer { get; private set; }
    public bool IsInInventory => PlayerInventory.OwnerOf(this);
    public float LastInteractionTime { get; private set; }
    public bool IsDestroying { get; private set; }
    public Creature BirdHolder { get; private set; }
    public Tool AttachedRod { get; private set; }

    internal void Setup(byte id, int worth, ItemType type, Mesh mesh)
    {
        _id = id; _worth = worth; _type = type; _mesh = mesh;
    }

    internal void MakeQuestItem() => IsQuestItem = true;

    protected virtual void Awake()
    {
        Key = ++_nextKey;
        _nextLevelCheck = Time.time + 2f;   // the first look comes after physics has pushed a new item out of what it started in
        float cook = _cookness.Value;
        _cookness = new SyncVar<float>();
        _cookness.Value = cook;
        ItemManager.Items[Key] = this;
    }

    protected virtual void Update()
    {
        var h = Holder;
        if (h) LastHolder = LastPlayer = h;
        else if (Time.time >= _nextLevelCheck && Rig && !Rig.isKinematic)
        {
            _nextLevelCheck = Time.time + 2f;
            DazedUtils.TryMoveItemFromUnderLevel(this);
        }
    }

    protected virtual void OnDestroy()
    {
        ItemManager.Items.Remove(Key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => name.Replace("(Clone)", "");

    public void WasInteractedWith() => LastInteractionTime = Time.time;

    public void PickUp(Player player, bool toHand, bool playSound)
    {
        if (!player || Holder || IsInInventory || IsDestroying) return;
        if (playSound) AudioManager.PlayRandomClipAt("PickUp_V", 1, 3, transform.position, true, AudioDistance.Close, 1f, 0.1f);
        LastHolder = LastPlayer = player;
        player.Holding.Hold(this);
    }

    public void DestroyItem(byte despawnType = 0, byte reason = 0)
    {
        if (IsDestroying) return;
        IsDestroying = true;
        var owner = Holder ? Holder : PlayerInventory.OwnerOf(this);
        if (owner) owner.Inventory.RemoveItem(this);
        ItemManager.Items.Remove(Key);
        if (IsSpawned) NetworkObject.Despawn(despawnType == (byte)DespawnType.Pool ? DespawnType.Pool : DespawnType.Destroy);
        else Destroy(gameObject);
    }

    public virtual void LoadFromSave(SavedItem saved)
    {
        if (saved == null || !saved.Exists) return;
        _cookness.Value = saved.Cookness;
        RandomizedWeight = saved.Weight > 0f ? saved.Weight : 1f;
        BettingMultiplier = saved.BettingMultiplier;
        KillScoreMultiplier = saved.KillScoreMultiplier;
        SkinIndex = saved.SkinIndex;
    }

    public virtual SavedItem ToSavedItem() => new SavedItem
    {
        Exists = true, ItemID = _id, Cookness = Cookness, Weight = RandomizedWeight, BettingMultiplier = BettingMultiplier,
        KillScoreMultiplier = KillScoreMultiplier, SkinIndex = SkinIndex
    };
}

public class Creature : Item
{
    public SyncVar<int> _hp = new SyncVar<int>();
    internal int _maxHp = 20;
    bool _isGrounded;
    bool _isDrip;
    public BossType BossType;
    public float BossHpMultiplier = 1f, BossTimeInSeconds;
    public int FullnessToRestore = 20, HpToRestore = 10;
    public float SightRange = 25f;

    public int MaxHp => _maxHp;
    public bool IsDead { get; private set; }
    public bool Boss => BossType != BossType.None;

    protected override void Awake()
    {
        base.Awake();
        RandomizedWeight = Random.Range(0.8f, 1.25f);
        _hp = new SyncVar<int>();
        _hp.Value = Boss ? Mathf.RoundToInt(_maxHp * BossHpMultiplier) : _maxHp;
        CreatureManager.Register(this);
        if (Boss) BossManager.StartFight(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        CreatureManager.Unregister(this);
        if (BossManager.Boss == this) BossManager.Boss = null;
    }

    public int GetHealth() => _hp.Value;
    public int Hp => _hp.Value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerChangeHp(int damage)
    {
        if (IsDead || damage == 0) return;
        _hp.Value = Mathf.Max(0, _hp.Value - damage);
        if (_hp.Value <= 0) Die();
    }

    public void ServerKillOnSpawn()
    {
        _hp.Value = 0;
        Die();
    }

    public void SetDrip() => _isDrip = true;

    void Die()
    {
        if (IsDead) return;
        IsDead = true;
        CreatureManager.Unregister(this);
        if (BossManager.Boss == this) BossManager.Boss = null;
        var rig = Rig;
        if (rig && rig.isKinematic && !Holder && !IsInInventory && RigidbodySync) RigidbodySync.SetKinematic(false);
        if (rig) rig.angularVelocity = Vector3.zero;
        AudioManager.PlayRandomClipAt("CreatureDeath_V", 1, 3, transform.position, true, AudioDistance.Medium, 1f, 0.1f);
    }

    protected virtual void FixedUpdate()
    {
        if (IsDead || Holder || IsInInventory || !InstanceFinder.IsServerStarted) return;
        var at = transform.position;
        var col = GetComponent<Collider>();
        float below = col ? at.y - col.bounds.min.y : 0f;
        _isGrounded = Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out RaycastHit _, below + 0.5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        var rig = Rig;
        if (rig && !rig.isKinematic && InWater)
        {
            var v = rig.linearVelocity;
            v.y = Mathf.MoveTowards(v.y, (WaterManager.GetWaterHeight(at) - 0.4f - at.y) * 2f, 30f * Time.fixedDeltaTime);
            rig.linearVelocity = v;
        }
        UpdateMovement();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateMovement() {}

    internal bool Grounded => _isGrounded;
    internal bool InWater => transform.position.y < WaterManager.GetWaterHeight(transform.position);

    internal Player NearestPlayer(float within)
    {
        Player best = null;
        float bestD = within * within;
        foreach (var p in PlayerManager.AlivePlayers)
        {
            if (!p || !p.Transform) continue;
            float d = (p.Transform.position - transform.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    internal void Steer(Vector3 dir, float speed, bool face = true)
    {
        var rig = Rig;
        if (!rig || rig.isKinematic) return;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();
        var v = dir * speed;
        rig.linearVelocity = new Vector3(v.x, rig.linearVelocity.y, v.z);
        if (face) transform.rotation = Quaternion.LookRotation(dir);
    }

    public override void LoadFromSave(SavedItem saved)
    {
        base.LoadFromSave(saved);
        if (saved != null && saved.IsDripCreature) _isDrip = true;
    }

    public override SavedItem ToSavedItem()
    {
        var s = base.ToSavedItem();
        s.IsDripCreature = _isDrip;
        return s;
    }
}

public class Fish : Creature
{
    float _nextFlop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateMovement()
    {
        var rig = Rig;
        if (!rig || rig.isKinematic || Time.time < _nextFlop) return;
        _nextFlop = Time.time + Random.Range(0.8f, 2f);
        var dir = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
        if (InWater) Steer(dir, 1.5f);
        else if (Grounded) rig.linearVelocity = dir.normalized * 0.8f + Vector3.up * 2.5f;
    }
}

public class AttackingFish : Fish
{
    public int BiteDamage = 10;
    public float SwimSpeed = 4f;
    float _nextBite;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateMovement()
    {
        var prey = NearestPlayer(SightRange);
        if (!prey || !InWater) { base.UpdateMovement(); return; }
        var to = prey.Transform.position - transform.position;
        Steer(to, SwimSpeed);
        if (to.sqrMagnitude < 1.5f * 1.5f) OnCollision(prey);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollision(Player player)
    {
        if (!player || Time.time < _nextBite) return;
        _nextBite = Time.time + 1f;
        var dir = (player.Transform.position - transform.position).normalized;
        Server.Instance.HitPlayer(player, BiteDamage, dir * 3f, player.Transform.position, 1);
        AudioManager.PlayRandomClipAt("FishBite_V", 1, 3, transform.position, true, AudioDistance.Medium, 1f, 0.1f);
    }
}

public class Crab : Creature
{
    public float WalkSpeed = 1.2f;
    float _side = 1f, _turnAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateMovement()
    {
        if (!Grounded) return;
        if (Time.time > _turnAt) { _turnAt = Time.time + Random.Range(1f, 3f); _side = -_side; }
        Steer(transform.right * _side, WalkSpeed, false);
    }
}

public class RunningFish : Creature
{
    float _runSpeed = 3.5f;
    public int AttackDamage = 8;
    float _nextAttack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateMovement()
    {
        var prey = NearestPlayer(SightRange);
        if (!prey || !Grounded) return;
        var to = prey.Transform.position - transform.position;
        Steer(to, _runSpeed);
        if (to.sqrMagnitude < 1.3f * 1.3f && Time.time >= _nextAttack)
        {
            _nextAttack = Time.time + 1.2f;
            Server.Instance.HitPlayer(prey, AttackDamage, to.normalized * 2f, prey.Transform.position, 1);
        }
    }
}

public class CreatureManager : MonoBehaviour
{
    public static CreatureManager Instance;
    readonly List<Creature> _aliveCreatures = new List<Creature>();

    void Awake() => Instance = this;

    internal static void Register(Creature c) { if (Instance && !Instance._aliveCreatures.Contains(c)) Instance._aliveCreatures.Add(c); }
    internal static void Unregister(Creature c) { if (Instance) Instance._aliveCreatures.Remove(c); }
}

public class BossManager : MonoBehaviour
{
    public static Creature Boss;
    public static int BossMaxHp;
    static float _since;

    internal static void StartFight(Creature boss)
    {
        Boss = boss;
        BossMaxHp = boss._hp.Value;
        _since = Time.time;
        PlayerUI.ToggleBossUI(true);
    }

    void Update()
    {
        if (Boss && Boss.BossTimeInSeconds > 0f && Time.time - _since > Boss.BossTimeInSeconds) Boss.DestroyItem();
        if (!Boss && PlayerUI.BossUIShown) PlayerUI.ToggleBossUI(false);
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    public static readonly Dictionary<int, Item> Items = new Dictionary<int, Item>();

    void Awake() => Instance = this;

    public static Item Get(Collider col) => col ? col.GetComponentInParent<Item>() : null;

    public Item SpawnNewItem(Item item, Vector3 pos, Quaternion rot)
    {
        if (!item) return null;
        var parent = Server.Instance ? Server.Instance.DynamicObjectsHolder : null;
        var spawned = Instantiate(item, pos, rot, parent);
        if (Server.Instance) Server.Instance.Spawn(spawned.gameObject);
        return spawned;
    }
}

public class SpawnManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 GetPlayerSpawnPos(Vector3 deathPos) => Island.SpawnPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetPlayerSpawnRot(Vector3 deathPos) => 0f;
}

public class RigidbodySync : MonoBehaviour
{
    public bool IsSendingUpdates { get; private set; } = true;

    public bool OnBoat
    {
        get
        {
            foreach (var h in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 1.5f, ~0, QueryTriggerInteraction.Ignore))
                if (BoatManager.ColToBoat.ContainsKey(h.collider)) return true;
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSimulateLocal(Vector3 pos, Quaternion rot)
    {
        var rig = GetComponent<Rigidbody>();
        if (rig && rig.isKinematic && !GetComponent<Item>().Holder) SetKinematic(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetKinematic(bool kinematic)
    {
        var rig = GetComponent<Rigidbody>();
        if (!rig) return;
        rig.isKinematic = kinematic;
        if (kinematic) rig.linearVelocity = Vector3.zero;
    }
}

public static class RigidbodyManager
{
    public static readonly Dictionary<Collider, Rigidbody> Debris = new Dictionary<Collider, Rigidbody>();
}

public static class DazedUtils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryMoveItemFromUnderLevel(Item item)
    {
        if (!item) return false;
        var at = item.transform.position;
        if (!Physics.Raycast(at + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 50f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) return false;
        if (hit.point.y <= at.y) return false;
        item.transform.position = hit.point + Vector3.up * 0.5f;
        if (item.Rig) { item.Rig.position = item.transform.position; item.Rig.linearVelocity = Vector3.zero; }
        return true;
    }
}

public class Tool : Item
{
    protected Animation anim;
    protected Animation _anim;

    protected override void Awake()
    {
        base.Awake();
        anim = _anim = GetComponent<Animation>();
    }

    public virtual void PrimaryInput() {}
    public virtual void SecondaryInput() {}
    public virtual void ReloadInput() {}
    public virtual void InspectInput() { SetInspectAnim(true); }

    void SetInspectAnim(bool on)
    {
        if (!anim) return;
        if (on) anim.Play("Inspect");
        else anim.Stop();
    }
}

public class Resource : Item {}
public class Builder : Item {}

public class Melee : Tool
{
    public int Damage = 15;
    public float Reach = 2.2f, Interval = 0.6f;
    public byte Sharpness;
    float _next;

    public override void PrimaryInput()
    {
        if (Time.time < _next || !Holder) return;
        _next = Time.time + Interval;
        var eye = Holder.Camera.CamTransform;
        if (WorldHost.Cast(eye.position, eye.forward, Reach, Holder, out var hit, out var creature, out var player))
        {
            if (creature) Server.Instance.HitCreature(creature, Holder, Damage, eye.forward * 3f);
            else if (player) Server.Instance.HitPlayer(player, Damage, eye.forward * 2f, hit.point, 0);
            AudioManager.PlayRandomClipAt("KnifeHit_0", 1, 4, hit.point, true, AudioDistance.Medium, 1f, 0.1f);
        }
    }

    public override void LoadFromSave(SavedItem saved) { base.LoadFromSave(saved); if (saved != null) Sharpness = saved.Sharpness; }
    public override SavedItem ToSavedItem() { var s = base.ToSavedItem(); s.Sharpness = Sharpness; return s; }
}

public class BulletUpgrade
{
    public int Damage;
}

public class Attachments : MonoBehaviour
{
    int _defaultAmmoPerMag = 12, _extendedAmmoPerMag = 18;
    float _chargeSpeed;
    BulletUpgrade[] _bulletUpgrades = { new BulletUpgrade { Damage = 20 } };
    public bool ExtendedMag, LaserSight;
    public byte AmmoType, Sight, BarrelAttachment, Quiver;

    public Weapon Weapon => GetComponentInParent<Weapon>();
    public int AmmoPerMag { [MethodImpl(MethodImplOptions.NoInlining)] get => ExtendedMag ? _extendedAmmoPerMag : _defaultAmmoPerMag; }
    public float ChargeSpeed { [MethodImpl(MethodImplOptions.NoInlining)] get => _chargeSpeed; }
    internal int BulletDamage => _bulletUpgrades.Length == 0 ? 0 : _bulletUpgrades[Mathf.Clamp(AmmoType, 0, _bulletUpgrades.Length - 1)].Damage;

    internal void Setup(int mag, int extended, float chargeSpeed, params int[] damages)
    {
        _defaultAmmoPerMag = mag; _extendedAmmoPerMag = extended; _chargeSpeed = chargeSpeed;
        _bulletUpgrades = new BulletUpgrade[damages.Length];
        for (int i = 0; i < damages.Length; i++) _bulletUpgrades[i] = new BulletUpgrade { Damage = damages[i] };
    }
}

public class Weapon : Tool
{
    float _timeBetweenShots = 0.25f, _spread = 1f, _projSpeed = 300f, _reloadTime = 1.5f;
    int _pellets = 1;
    bool _automatic, _noShootingDuringShootAnim;
    string _activeReloadAnimName = "Reload";
    string _shootSound = "PistolFireOutside_0";
    AudioSequence reloadSounds = new AudioSequence();
    float _nextShot, _reloadEnds = -1f, _chargeEnds = -1f;
    int _primaryFrame = -2;
    bool _adsHeld, _reloadByAnim;
    public int Damage = 20;

    public int Ammo { get; private set; }
    public bool IsAds { get; private set; }
    public bool IsReloading => _reloadEnds >= 0f;
    public Attachments Attachments => GetComponentInChildren<Attachments>(true);

    internal void Setup(float interval, float spread, int pellets, bool automatic, bool gated, string sound)
    {
        _timeBetweenShots = interval; _spread = spread; _pellets = pellets; _automatic = automatic;
        _noShootingDuringShootAnim = gated; _shootSound = sound;
    }

    protected override void Awake()
    {
        base.Awake();
        if (Attachments) Ammo = Attachments.AmmoPerMag;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void PrimaryInput()
    {
        bool held = _primaryFrame == Time.frameCount - 1;
        _primaryFrame = Time.frameCount;
        if ((held && !_automatic) || IsReloading || Time.time < _nextShot || _chargeEnds >= 0f) return;
        if (_noShootingDuringShootAnim && anim && (anim.IsPlaying("Fire") || anim.IsPlaying("FireLast"))) return;
        if (Ammo <= 0) { ReloadInput(); return; }
        var charge = Attachments ? Attachments.ChargeSpeed : 0f;
        if (charge > 0f) _chargeEnds = Time.time + charge;
        else Shoot();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SecondaryInput() => _adsHeld = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReloadInput()
    {
        if (!IsReloading && Attachments && Ammo < Attachments.AmmoPerMag) LocalReload();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void InspectInput()
    {
        if (!IsReloading && !IsAds) base.InspectInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetShotDamage() => Attachments ? Attachments.BulletDamage : Damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
        if (Ammo <= 0) return;
        Ammo--;
        _nextShot = Time.time + _timeBetweenShots;
        if (anim) anim.Play(Ammo == 0 ? "FireLast" : "Fire");
        int damage = GetShotDamage();
        var eye = Holder && Holder.Camera ? Holder.Camera.CamTransform : transform;
        AudioManager.PlayRandomClipAt(_shootSound, 1, 4, eye.position, true, AudioDistance.Far, 1f, 0.1f);
        float spread = IsAds ? _spread * 0.3f : _spread;
        for (int i = 0; i < _pellets; i++)
        {
            var dir = eye.rotation * Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * Vector3.forward;
            if (!WorldHost.Cast(eye.position, dir, _projSpeed * 0.5f, Holder, out var hit, out var creature, out var player)) continue;
            if (creature) Server.Instance.HitCreature(creature, Holder, damage, dir * 2f);
            else if (player) Server.Instance.HitPlayer(player, damage, dir * 2f, hit.point, 2);
            else if (ItemManager.Get(hit.collider) is Explosive bomb) { bomb.PlayerWhoForcedExplosion = Holder; bomb.Explode(); }
            ParticleManager.Play("BulletImpact", hit.point, hit.normal);
        }
    }

    public void LocalReload()
    {
        if (IsReloading) return;
        if (anim && anim.IsPlaying("Inspect")) anim.Stop();
        Reload();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reload()
    {
        float speed = GetReloadAudioSequenceSpeedMultiplier();
        _reloadEnds = Time.time + _reloadTime / Mathf.Max(0.01f, speed);
        _reloadByAnim = anim && anim.Play(_activeReloadAnimName);
        _chargeEnds = -1f;
        AudioSequenceManager.PlayPlayerSequence(reloadSounds, Holder, gameObject, speed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetReloadAudioSequenceSpeedMultiplier() => 1f;

    protected override void Update()
    {
        base.Update();
        if (IsReloading && (_reloadByAnim ? !anim.IsPlaying(_activeReloadAnimName) : Time.time >= _reloadEnds))
        {
            _reloadEnds = -1f;
            if (Attachments) Ammo = Attachments.AmmoPerMag;
        }
        var h = Holder;
        if (!h) { _chargeEnds = -1f; return; }
        if (_chargeEnds >= 0f && Time.time >= _chargeEnds) { _chargeEnds = -1f; Shoot(); }
        if (h == Player.LocalPlayer && !h.BlockInputs && Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame) ReloadInput();
    }

    void LateUpdate()
    {
        IsAds = _adsHeld && Holder;
        _adsHeld = false;
    }

    public override void LoadFromSave(SavedItem saved)
    {
        base.LoadFromSave(saved);
        var a = Attachments;
        if (saved == null || !a) return;
        a.ExtendedMag = saved.ExtendedMag; a.LaserSight = saved.LaserSight; a.AmmoType = saved.AmmoType;
        a.Sight = saved.Sight; a.BarrelAttachment = saved.BarrelAttachment; a.Quiver = saved.Quiver;
        Ammo = a.AmmoPerMag;
    }

    public override SavedItem ToSavedItem()
    {
        var s = base.ToSavedItem();
        var a = Attachments;
        if (!a) return s;
        s.ExtendedMag = a.ExtendedMag; s.LaserSight = a.LaserSight; s.AmmoType = a.AmmoType;
        s.Sight = a.Sight; s.BarrelAttachment = a.BarrelAttachment; s.Quiver = a.Quiver;
        return s;
    }
}

public class ExplosionInfo
{
    public int Damage = 60;
    public float DamageRadius = 4f, ForceRadius = 7f, ItemForce = 1200f, BoatForce = 1500f;
}

public class Explosive : Tool
{
    ExplosionInfo _info = new ExplosionInfo();
    float _fuse = 3f, _litAt = -1f;
    public Player PlayerWhoForcedExplosion;

    public override ExplosionInfo GetExplosionInfo() => _info;
    public bool IsLit => _litAt >= 0f;

    public override void PrimaryInput()
    {
        if (IsLit) return;
        _litAt = Time.time;
        AudioManager.PlayClipAt("Ignite", transform.position, true, AudioDistance.Medium, 1f, 0.1f);
    }

    protected override void Update()
    {
        base.Update();
        if (IsLit && Time.time >= _litAt + _fuse) Explode();
    }

    public void Explode()
    {
        if (IsDestroying || !ExplosionManager.Instance) return;
        if (!InstanceFinder.IsServerStarted) return;
        ExplosionManager.Instance.ServerExplode(this, _info);
        DestroyItem();
    }
}

public class ExplosionManager : MonoBehaviour
{
    public static ExplosionManager Instance;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerExplode(Item item, ExplosionInfo info)
    {
        var at = item.transform.position;
        VFXManager.Play("Explosion", at);
        AudioManager.PlayClipAt("Explosion", at, true, AudioDistance.Far, 1f, 0.1f);
        var who = item.Explosive && item.Explosive.PlayerWhoForcedExplosion ? item.Explosive.PlayerWhoForcedExplosion : item.LastPlayer;
        var seen = new HashSet<Item>();
        foreach (var col in Physics.OverlapSphere(at, info.ForceRadius, GameInfo.AffectedByExplosionLayer))
        {
            if (RigidbodyManager.Debris.TryGetValue(col, out var debris) && debris) debris.AddExplosionForce(info.ItemForce, at, info.ForceRadius);
            if (BoatManager.ColToBoat.TryGetValue(col, out var boat) && boat && boat.HiddenPhysicsRig) boat.HiddenPhysicsRig.AddExplosionForce(info.BoatForce, at, info.ForceRadius, 2f);
            var other = ItemManager.Get(col);
            if (!other || other == item || !seen.Add(other) || other.Holder || other.IsInInventory) continue;
            var d = other.transform.position - at;
            if (other.Creature && !other.Creature.IsDead && d.magnitude <= info.DamageRadius)
                other.Creature.ServerChangeHp(Mathf.RoundToInt(info.Damage * (1f - d.magnitude / info.DamageRadius * 0.5f)));
            if (other.Explosive && !other.Explosive.IsLit) { other.Explosive.PlayerWhoForcedExplosion = who; other.Explosive.PrimaryInput(); }
            if (!other.Rig || !other.RigidbodySync || (other.Creature && !other.Creature.IsDead)) continue;
            other.RigidbodySync.StartSimulateLocal(other.transform.position, other.transform.rotation);
            other.Rig.AddForce((d + Vector3.up * 2f).normalized * info.ItemForce);
        }
        foreach (var p in new List<Player>(PlayerManager.AlivePlayers))
        {
            if (!p || !p.Transform) continue;
            var d = p.Transform.position - at;
            if (d.magnitude <= info.DamageRadius)
                Server.Instance.HitPlayer(p, Mathf.RoundToInt(info.Damage * (1f - d.magnitude / info.DamageRadius * 0.5f)), d.normalized * 8f, p.Transform.position, 3);
        }
    }
}

public static class WaterManager
{
    public static float GetWaterHeight(Vector3 pos) => 0f;
}

public class Interactable : MonoBehaviour
{
    protected bool _isHovering;
    Collider _interactCol;
    Transform _textTarget;
    GameObject[] _modelsToOutline;

    public Transform TextTarget => _textTarget ? _textTarget : transform;

    public virtual void Hover() => _isHovering = true;
    public virtual void UnHover() => _isHovering = false;
    public virtual void Interact(Player player) {}
    protected virtual void OnDestroy() { if (_isHovering) UnHover(); }
}

public class InstanceManager : MonoBehaviour
{
    public class InstanceType
    {
        public Mesh Mesh;
        public Material Material;
    }

    static readonly Dictionary<string, InstanceType> _instanceTypeDic = new Dictionary<string, InstanceType>();

    // The game's catalog of instanced plants; the stand-in's are a cylinder and a sphere.
    internal static void Register(string name, PrimitiveType shape)
    {
        var go = GameObject.CreatePrimitive(shape);
        _instanceTypeDic[name] = new InstanceType { Mesh = go.GetComponent<MeshFilter>().sharedMesh, Material = go.GetComponent<MeshRenderer>().sharedMaterial };
        Object.Destroy(go);
    }
}

public class AudioManager : MonoBehaviour
{
    static readonly Dictionary<string, AudioClip> _realClips = new Dictionary<string, AudioClip>();

    internal static void AddClip(string name) => _realClips[name] = AudioClip.Create(name, 44100, 1, 44100, false);
    internal static void Clear() => _realClips.Clear();

    public static AudioClip GetClip(string name) => name != null && _realClips.TryGetValue(name, out var c) ? c : null;
    public static void PlayClipAt(string clip, Vector3 pos, bool networked, AudioDistance distance, float volume, float pitchRandomness) {}
    public static void PlayRandomClipAt(string prefix, int min, int max, Vector3 pos, bool networked, AudioDistance distance, float volume, float pitchRandomness) {}
    public static void PlayGlobalClip(string clip, bool networked, float volume, float pitchRandomness, bool ignorePause) {}
    public static void PlayRandomGlobalClip(string prefix, int min, int max, bool networked, float volume, float pitchRandomness) {}
}

public class AudioSequence {}

public static class AudioSequenceManager
{
    public static void PlayPlayerSequence(AudioSequence sequence, Player player, GameObject obj, float speed) {}
}

public class MusicManager : MonoBehaviour
{
    static MusicManager _instance;
    AudioSource _musicSourceLooping;

    void Awake()
    {
        _instance = this;
        _musicSourceLooping = gameObject.AddComponent<AudioSource>();
    }

    public static void PlayMusic(string music, string intro, float fadeTime, bool loop)
    {
        if (!_instance) return;
        var clip = AudioManager.GetClip(music);
        if (!clip) { AudioManager.AddClip(music); clip = AudioManager.GetClip(music); }
        _instance._musicSourceLooping.clip = clip;
        _instance._musicSourceLooping.loop = loop;
        _instance._musicSourceLooping.Play();
    }

    public static void StopMusic(string music, string outro)
    {
        if (!_instance || !_instance._musicSourceLooping.clip || _instance._musicSourceLooping.clip.name != music) return;
        _instance._musicSourceLooping.Stop();
        _instance._musicSourceLooping.clip = null;
    }
}

public static class VFXManager
{
    public static void Play(string name, Vector3 pos) {}
}

public static class ParticleManager
{
    public static void Play(string name, Vector3 pos, Vector3 dir) {}
}

public static class DecalManager
{
    public static bool UseDamageNumbers { get; private set; } = true;
    public static void ToggleDamageNumbers(bool on) => UseDamageNumbers = on;
}

public static class ShaderManager
{
    public static void SetPlayerColors(SkinnedMeshRenderer renderer, Vector3 skinColor, Vector3 hairColor, Vector3 shirtColor, Vector3 pantsColor) {}
}
