/*
 * Maps each enemy kind to a fixed stat record, with unlisted kinds falling back to a default.
 * Bosses share one template built by Boss that varies only base health, scale and reward. Boss and
 * puppet checks depend on where the kinds sit in the enum's order, and BossFor picks bosses from
 * BossOrder by wave.
 */
using UnityEngine;
using FishNet.Object;

namespace BranoVo;

/// <summary>Per-kind enemy stats. Bosses (DESIGN §4) share one template with their
/// own size and reward, and come in a fixed order every ten waves.</summary>
public static class EnemyCatalog
{
    public const int FinalWave = 100; // DESIGN §6
    public const float EliteHp = 3f, EliteDamage = 1.5f, EliteScale = 1.3f;
    public const int EliteReward = 3;

    /// <summary>
    /// Kinds whose FirstWave is 999, beyond FinalWave, never reach it by wave number and must be
    /// spawned another way.
    /// </summary>
    public static EnemyStats Of(EnemyKind k) => k switch
    {
        // Ground ------------------- BaseHp, Speed, Hp, Dmg, WallMult, Scale, Reward, Gear, Wave
        EnemyKind.Charger => new() { BaseHp = 15, Speed = 1.8f, Hp = 0.5f, Damage = 0.6f, WallMult = 1f, Scale = 0.75f, Reward = 2, Gear = "Helmet", FirstWave = 3 },
        EnemyKind.Spitter => new() { BaseHp = 40, Speed = 0f, Hp = 1.2f, Damage = 1f, WallMult = 1f, Scale = 1.1f, Reward = 5, Gear = "SpitterCannon", FirstWave = 5 },
        EnemyKind.Bomber => new() { BaseHp = 40, Speed = 1.2f, Hp = 1.1f, Damage = 8f, WallMult = 1f, Scale = 1f, Reward = 4, Gear = "Bomb", FirstWave = 6 },
        EnemyKind.Tank => new() { BaseHp = 150, Speed = 0.5f, Hp = 5f, Damage = 2.5f, WallMult = 2f, Scale = 1.8f, Reward = 10, Gear = "Shell", FirstWave = 8 },
        EnemyKind.Thief => new() { BaseHp = 25, Speed = 2f, Hp = 0.8f, Damage = 0.3f, WallMult = 1f, Scale = 0.8f, Reward = 6, Gear = "ThiefSack", FirstWave = 4 },
        EnemyKind.Shield => new() { BaseHp = 60, Speed = 0.8f, Hp = 2f, Damage = 1f, WallMult = 1f, Scale = 1.15f, Reward = 6, Gear = "ShieldBoard", FirstWave = 7 },
        EnemyKind.Digger => new() { BaseHp = 35, Speed = 1.1f, Hp = 1.2f, Damage = 1f, WallMult = 1f, Scale = 0.9f, Reward = 5, Gear = "MinerHat", FirstWave = 9 },
        EnemyKind.Healer => new() { BaseHp = 40, Speed = 0.85f, Hp = 1.2f, Damage = 0.5f, WallMult = 1f, Scale = 0.95f, Reward = 7, Gear = "HealerStaff", FirstWave = 6 },
        EnemyKind.Splitter => new() { BaseHp = 45, Speed = 0.9f, Hp = 1.5f, Damage = 1f, WallMult = 1f, Scale = 1.25f, Reward = 4, Gear = "SplitterBubbles", FirstWave = 5 },
        EnemyKind.Mini => new() { BaseHp = 8, Speed = 1.6f, Hp = 0.3f, Damage = 0.4f, WallMult = 1f, Scale = 0.55f, Reward = 1, Gear = null, FirstWave = 999 },
        EnemyKind.Warden => Boss(650, 18, 120),
        EnemyKind.Urchin => Boss(750, 22, 160),
        EnemyKind.Angler => Boss(900, 10, 200),
        EnemyKind.Steed => Boss(950, 4.2f, 240),
        EnemyKind.Stonefish => Boss(1000, 9, 280),
        EnemyKind.Skyfish => Boss(1050, 11, 320),
        EnemyKind.Kraken => Boss(1150, 14, 360),
        EnemyKind.Voxel => Boss(1200, 10, 420),
        EnemyKind.Koi => Boss(1300, 12, 500),
        EnemyKind.Eye => Boss(1600, 95, 1000),
        EnemyKind.Squadron => new() { BaseHp = 14, Speed = 1f, Hp = 0.5f, Damage = 1f, WallMult = 1f, Scale = 3f, Reward = 3, Gear = null, FirstWave = 999 },
        EnemyKind.Glitch => new() { BaseHp = 40, Speed = 1f, Hp = 1f, Damage = 1f, WallMult = 1f, Scale = 6f, Reward = 4, Gear = null, FirstWave = 999 },
        _ => new() { BaseHp = 30, Speed = 1f, Hp = 1f, Damage = 1f, WallMult = 1f, Scale = 1f, Reward = 3, Gear = null, FirstWave = 1 },
    };

    /// <summary>
    /// Every boss moves at base speed, has a health factor of 40 and doubles its wall damage
    /// factor.
    /// </summary>
    private static EnemyStats Boss(float baseHp, float scale, int reward) => new()
    { BaseHp = baseHp, Speed = 1f, Hp = 40f, Damage = 1f, WallMult = 2f, Scale = scale, Reward = reward, Gear = null, FirstWave = 999 };

    /// <summary>
    /// Relies on the enum declaring every boss from Warden to Eye in one contiguous run.
    /// </summary>
    public static bool IsBoss(EnemyKind k) => k >= EnemyKind.Warden && k <= EnemyKind.Eye;

    /// <summary>Bosses and every kind after them use a puppet body.</summary>
    public static bool IsPuppet(EnemyKind k) => k >= EnemyKind.Warden;

    /// <summary>How each puppet swims/flies; the rest stay ground-bound.</summary>
    public enum Body { Land, Sea, Sky }
    /// <summary>
    /// Sea and Sky are listed here; every other kind is Land.
    /// </summary>
    public static Body BodyOf(EnemyKind k) => k switch
    {
        EnemyKind.Kraken or EnemyKind.Angler => Body.Sea,
        EnemyKind.Skyfish or EnemyKind.Voxel or EnemyKind.Koi or EnemyKind.Eye
        or EnemyKind.Squadron or EnemyKind.Glitch => Body.Sky,
        _ => Body.Land,
    };

    /// <summary>One boss every ten waves, cycling through the order.</summary>
    public static EnemyKind BossFor(int wave) => BossOrder[(Mathf.Max(1, wave / 10) - 1) % BossOrder.Length];

    public static readonly EnemyKind[] BossOrder =
    {
        EnemyKind.Warden, EnemyKind.Urchin, EnemyKind.Angler, EnemyKind.Steed, EnemyKind.Stonefish,
        EnemyKind.Skyfish, EnemyKind.Kraken, EnemyKind.Voxel, EnemyKind.Koi, EnemyKind.Eye,
    };
}
