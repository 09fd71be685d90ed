// Stand-in host entry (not game API) for the game's Assembly-CSharp world: builds the managers, the spawnable prefabs and the clip list.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Builds a persistent "World" object carrying the game managers, registers audio clips and two
/// primitive instances, and creates inactive item and creature prefabs under a hidden persistent
/// holder, adding each one to GameInfo.Prefabs. Start runs only while _holder is unset, and Reset,
/// which is hooked to Host.OnReset when the module loads, clears manager statics and _holder so
/// that a later Start builds everything again. Series pairs a clip stem with a count, so "Eat_V 3"
/// registers Eat_V1, Eat_V2 and Eat_V3. Cast sorts every raycast hit by distance and skips the
/// shooter and any held or inventory item. It returns the nearest remaining hit, with its creature
/// only when that creature is alive.
/// </summary>
public static class WorldHost
{
    static GameObject _holder;

    const string Clips = "AlbatrossScreamTakeDamage BoatFire BossFight1 BossFightIntro BossFightOutro BowCharge Buy_01 Buy_02 CasinoWinEpic Click " +
        "CrabFishingRodReelIn CrabSnip EquipItem Error Explosion FishCaught_Splash Hitmarker Ignite IntroCrash LavaEruption_01 " +
        "LavaWhaleDeathExplosion LavaWhaleNoise_01 LavaWhaleNoise_02 LavaWhaleNoise_03 LavaWhaleNoise_04 Outro PickupGrab PickupWhoosh Pop " +
        "Pufferfish PufferfishRoll PunchSwoosh QuestFinished QuestReceived RadarPing RadioNoise_loop ShinyCreatureCaught_01 " +
        "ShinyCreatureCaught_02 ShinyCreatureCaught_03 Slap_01 Swallow UnderwaterLoop UnequipItem WhaleNoise_03 WinRound";
    const string Series = "AssaultrifleFireOutside_0 4 BaitHitWater_V 3 BaitLeaveWater_V 3 BoatLandCollisionMedium_V 3 BowDrawbackLong_0 5 " +
        "BowShoot_0 4 CreatureDeath_V 3 Eat_V 3 FishBite_V 3 FishingrodCast_V 2 Footstep_Sand_V 5 ItemHitWaterHeavy_V 3 ItemHitWaterLight_V 3 " +
        "ItemHitWaterMedium_V 3 ItemImpactHeavy_V 3 ItemImpactLight_V 3 KnifeHit_0 4 LavaWhaleLanding_0 3 MetallicItemImpact_V 3 PickUp_V 3 " +
        "PiranhaVomit_V 3 PistolFireOutside_0 4 Seagull_V 3 Sell_0 3 ShotgunFireOutside_0 4 SMGFireOutside_V 4 SniperrifleFireOutside_V 4 " +
        "SpiderCrabSnip_V 3 SpidercrabWalk_V 3 Typing 3 TypingClick 3 WhaleLanding_0 3 WoodItemImpact_V 3";

    public static void Start()
    {
        if (_holder) return;
        var root = new GameObject("World");
        Object.DontDestroyOnLoad(root);
        root.AddComponent<ItemManager>();
        root.AddComponent<CreatureManager>();
        root.AddComponent<BossManager>();
        root.AddComponent<ExplosionManager>();
        root.AddComponent<MusicManager>();

        foreach (var c in Clips.Split(' ')) AudioManager.AddClip(c);
        InstanceManager.Register("Palm", PrimitiveType.Cylinder);
        InstanceManager.Register("Tree", PrimitiveType.Sphere);
        var s = Series.Split(' ');
        for (int i = 0; i < s.Length; i += 2)
            for (int n = 1; n <= int.Parse(s[i + 1]); n++) AudioManager.AddClip(s[i] + n);

        _holder = new GameObject("WorldPrefabs");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);
        Gun("pistol", 1, 250, 12, 18, 0f, 0.25f, 1.5f, 1, false, false, "PistolFireOutside_0", 20, 26, 34);
        Gun("shotgun", 2, 600, 6, 9, 0f, 0.9f, 6f, 8, false, true, "ShotgunFireOutside_0", 12, 15, 19);
        Gun("smg", 3, 700, 30, 45, 0f, 0.08f, 3f, 1, true, false, "SMGFireOutside_V", 9, 12, 15);
        Gun("assaultrifle", 4, 900, 30, 40, 0f, 0.12f, 2f, 1, true, false, "AssaultrifleFireOutside_0", 14, 18, 23);
        Gun("sniperrifle", 5, 1200, 5, 8, 0f, 1.3f, 0.2f, 1, false, true, "SniperrifleFireOutside_V", 80, 100, 130);
        Gun("bow", 6, 300, 1, 1, 0.8f, 0.3f, 0.5f, 1, false, false, "BowShoot_0", 35, 45, 60);
        Make<Melee>("knife", 7, 60, ItemType.Melee, new Vector3(0.05f, 0.05f, 0.3f), 0.3f).Damage = 15;
        Make<Melee>("brassknuckles", 8, 80, ItemType.Melee, new Vector3(0.1f, 0.05f, 0.1f), 0.3f).Damage = 10;
        var dynamite = Make<Explosive>("dynamite", 9, 30, ItemType.Explosive, new Vector3(0.05f, 0.05f, 0.25f), 0.3f);
        dynamite.Cost = 50;
        Make<Item>("disc", 10, 20, ItemType.Misc, new Vector3(0.3f, 0.03f, 0.3f), 0.2f);
        Make<Item>("moneyinabottle", 11, 150, ItemType.Valuable, new Vector3(0.1f, 0.3f, 0.1f), 0.5f);
        Make<Item>("spidercrabshell", 12, 40, ItemType.Misc, new Vector3(0.6f, 0.3f, 0.6f), 2f).MakeQuestItem();
        Beast<Fish>("bass", 20, 30, 20, 0.5f);
        Beast<Fish>("dripper", 21, 60, 20, 0.5f).SetDrip();
        Beast<AttackingFish>("shark", 22, 120, 80, 1.2f);
        Beast<Crab>("crab", 23, 25, 15, 0.4f);
        Beast<RunningFish>("runningfish", 24, 35, 30, 0.6f);
        var whale = Beast<AttackingFish>("lavawhale", 25, 0, 2000, 6f);
        whale.BossType = BossType.LavaWhale;
        whale.BossTimeInSeconds = 600f;
        byte id = 30;
        foreach (var boss in "lobster seaurchin anglerfish seahorse stonefish flyingfish squid voxelfish koifish footsnail".Split(' '))
            Beast<Fish>(boss, id++, 0, 500, 2.5f).BossType = System.Enum.Parse<BossType>(boss, true);
    }

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Hook() => Host.OnReset += Reset;

    static void Reset()
    {
        ItemManager.Items.Clear();
        RigidbodyManager.Debris.Clear();
        BossManager.Boss = null;
        BossManager.BossMaxHp = 0;
        AudioManager.Clear();
        DecalManager.ToggleDamageNumbers(true);
        ItemManager.Instance = null;
        CreatureManager.Instance = null;
        ExplosionManager.Instance = null;
        _holder = null;
    }

    static T Make<T>(string name, byte id, int worth, ItemType type, Vector3 size, float mass) where T : Item
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<RigidbodySync>();
        var mesh = new Mesh { name = name };
        var h = size * 0.5f;
        mesh.SetVertices(new List<Vector3> { -h, h, new Vector3(h.x, -h.y, h.z), new Vector3(-h.x, h.y, -h.z) });
        mesh.RecalculateBounds();
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>();
        var item = go.AddComponent<T>();
        item.Setup(id, worth, type, mesh);
        GameInfo.Prefabs.Add(item);
        return item;
    }

    static void Gun(string name, byte id, int worth, int mag, int extended, float charge, float interval, float spread, int pellets,
        bool automatic, bool gated, string sound, params int[] damage)
    {
        var gun = Make<Weapon>(name, id, worth, ItemType.Weapon, new Vector3(0.08f, 0.15f, 0.4f), 1f);
        var anim = gun.gameObject.AddComponent<Animation>();
        foreach (var (clip, length) in new[] { ("Fire", interval), ("FireLast", interval), ("Reload", 1.5f), ("Inspect", 2f), ("Idle", 1f) })
            anim.AddClip(new AnimationClip { name = clip, length = length, wrapMode = clip == "Idle" ? WrapMode.Loop : WrapMode.Once }, clip);
        new GameObject("HandModelRight").transform.SetParent(gun.transform, false);
        gun.gameObject.AddComponent<Attachments>().Setup(mag, extended, charge, damage);
        gun.Setup(interval, spread, pellets, automatic, gated, sound);
        gun.Damage = damage[0];
    }

    static T Beast<T>(string name, byte id, int worth, int hp, float size) where T : Creature
    {
        var c = Make<T>(name, id, worth, ItemType.Fish, new Vector3(size * 0.4f, size * 0.4f, size), size * 2f);
        c._maxHp = hp;
        return c;
    }

    internal static bool Cast(Vector3 from, Vector3 dir, float range, Player shooter, out RaycastHit hit, out Creature creature, out Player player)
    {
        var hits = Physics.RaycastAll(from, dir, range, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var h in hits)
        {
            var p = h.collider.GetComponentInParent<Player>();
            var it = ItemManager.Get(h.collider);
            if ((p && p == shooter) || (it && (it.Holder || it.IsInInventory))) continue;
            hit = h;
            player = p;
            creature = it && it.Creature && !it.Creature.IsDead ? it.Creature : null;
            return true;
        }
        hit = default;
        creature = null;
        player = null;
        return false;
    }
}
