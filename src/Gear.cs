using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BranoVo;

/// Equipment definitions, by rarity.
public static class GearCatalog {
    public const int FortressSlots = 4, PersonalSlots = 2, ActiveSlots = 1, WeaponSlots = 0;
    public const int StorageBase = 30, StorageStep = 10; // base storage slots; +10 per upgrade
    public static readonly (int chips, int coins)[] TeamSlotPrices =
        { (40, 0), (100, 0), (200, 0), (350, 0) };
    public static readonly (int chips, int coins)[] PersonalSlotPrices = { (60, 0), (180, 0) };
    public static readonly (int chips, int coins)[] StoragePrices = {
        (20, 0), (30, 0), (45, 0), (60, 0), (80, 0), (100, 0), (125, 0), (150, 0), (180, 0), (220, 0) };
    public static (int chips, int coins)[] PricesOf(Expansion e) =>
        e == Expansion.TeamSlot ? TeamSlotPrices : e == Expansion.PersonalSlot ? PersonalSlotPrices : StoragePrices;
    public static (int chips, int coins)? NextPrice(Expansion e, int bought) {
        var prices = PricesOf(e);
        return bought < prices.Length ? prices[bought] : null; // caps at the tier
    }
    public const int Stack = 50, MaxEnhance = 5;
    public const float EnhanceStep = 0.1f;
    // [Common, Rare, Epic, Legendary]
    static readonly float[][] Values = {
        new[] { 0.08f, 0.15f, 0.25f, 0.40f }, // Copper Armor DEF
        new[] { 0.08f, 0.15f, 0.22f, 0.30f }, // Stout Hide DEF (flat)
        new[] { 0.20f, 0.40f, 0.70f, 1.00f }, // Medic Kit heal share
        new[] { 2f, 4f, 7f, 12f },            // Friendship Bracelet chips
        new[] { 0.10f, 0.15f, 0.20f, 0.30f }, // Iron Claw CRIT
        new[] { 1f, 2f, 3f, 4f },             // Protein Bar lives
        new[] { 0.15f, 0.30f, 0.50f, 0.80f }, // Spyglass RNG
        new[] { 0.20f, 0.40f, 0.70f, 1.00f }, // Bounty Notice coins
        new[] { 0.25f, 0.50f, 0.80f, 1.20f }, // Fireworks fortress crit
        new[] { 0.15f, 0.30f, 0.50f, 0.80f }, // Armor Plating turret max hp
        new[] { 0.05f, 0.10f, 0.15f, 0.25f }, // Repair Kit repair discount
        new[] { 20f, 30f, 45f, 60f },         // Hourglass boss crash delay (s)
        new[] { 0.10f, 0.20f, 0.30f, 0.45f }, // Shark Armor DR
        new[] { 3f, 6f, 10f, 15f },           // Tool Belt fortress max hp
        new[] { 0.10f, 0.20f, 0.35f, 0.50f }, // Lucky Charm reroll chance
        new[] { 0.15f, 0.30f, 0.50f, 0.80f }, // Field Repair heal share
        new[] { 0.05f, 0.10f, 0.15f, 0.25f }, // Snowglobe slow
        new[] { 1.25f, 1.5f, 2f, 3f },        // Disco Ball field haste mult
        new[] { 7f, 8.5f, 10f, 12f },         // Roller Skates move speed
        new[] { 0.40f, 0.50f, 0.60f, 0.80f }, // Steel Horseshoe push resist
        new[] { 10f, 12f, 14f, 16f },         // Candy Jar max hp
        new[] { 12f, 14f, 16f, 20f },         // Tough Wrap frontline max hp
        new[] { 1.5f, 1.8f, 2.2f, 3f },       // Kitty Giveaway kitty mult
        new[] { 30f, 40f, 54f, 72f },         // Tesla Coil self shields (%)
        new[] { 4.5f, 6.5f, 9.5f, 15f },      // Reserve Tank extra hp
        new[] { 24f, 28f, 34f, 46f },         // Incendiary splash %
        new[] { 60f, 78f, 102f, 105f },       // Frost Core kill freeze %
        new[] { 2f, 2.5f, 3f, 3.5f },         // Bear Mug heal your side
        new[] { 23f, 30f, 39f, 51f },         // Big Net self shield %
        new[] { 3f, 3.5f, 4f, 5f },           // Coin Magnet
        new[] { 4f, 4.5f, 5f, 6f },           // Siege Powder
        new[] { 2.5f, 3f, 3.5f, 4.5f },       // Daring Trinket
        new[] { 12f, 16f, 22f, 32f },         // Battle Drum
        new[] { 6f, 7f, 8.5f, 10f },          // Quest Compass
        new[] { 60f, 82f, 112f, 115f },       // Reinforce Beacon
        new[] { 13f, 17f, 21f, 27f },         // War Paint
        new[] { 90f, 126f, 174f, 180f },      // Coop Hand refund %
        new[] { 40f, 54f, 72f, 73f },         // Golden Bell
        new[] { 1f, 1.4f, 1.9f, 2.6f },       // ink rifle Totem
        new[] { 1f, 1.4f, 1.9f, 2.6f },       // ink shotgun Influencer
        new[] { 1f, 1.4f, 1.9f, 2.6f },       // sperm rifle Hatman
        new[] { 1f, 1.4f, 1.9f, 2.6f },       // sperm shotgun Dead Ringer
        new[] { 1f, 1.4f, 1.9f, 2.6f },       // liquid rifle Pomson
        new[] { 1f, 1.4f, 1.9f, 2.6f },       // liquid shotgun Phlogistinator
        new[] { 18f, 24f, 31f, 40f },         // nova reserve charge
        new[] { 11.5f, 15f, 19f, 24f },       // Molotov pack
    };
    public static readonly Gear[] All = (Gear[])Enum.GetValues(typeof(Gear));
    public static readonly Rarity[] Rarities = (Rarity[])Enum.GetValues(typeof(Rarity));

    public static bool IsFortress(Gear g) => g <= Gear.Hourglass;
    public static bool IsActive(Gear g) => g >= Gear.Overclock && g <= Gear.Shockwave;
    public static bool IsWeapon(Gear g) => g >= Gear.Laser;
    public static bool IsGameGun(Gear g) => g >= Gear.Pistol && g <= Gear.Bow;
    public static bool IsSpecial(Gear g) => g >= Gear.Absorber;
    public static readonly Gear[] WeaponKinds = All.Where(IsWeapon).ToArray();
    /// Wave-drop pool: every weapon kind except the Special Issues.
    public static readonly Gear[] Droppable = WeaponKinds.Where(g => !IsSpecial(g)).ToArray();
    public static int SlotKind(Gear g) => IsFortress(g) ? 0 : IsActive(g) ? 2 : IsWeapon(g) ? 3 : 1;
    public static int SlotsOf(int kind) => kind == 0 ? FortressSlots : kind == 1 ? PersonalSlots :
        kind == 2 ? ActiveSlots : WeaponSlots;

    /// Activation cooldown in seconds per rarity; zero where a weapon has none.
    static readonly float[][] WeaponCooldowns = {
        new float[4],
        new[] { 2.2f, 2.0f, 1.8f, 1.5f },
        new float[4],
        new[] { 34f, 30f, 26f, 22f },
        new[] { 0.9f, 0.8f, 0.75f, 0.6f },
        new[] { 2.2f, 2f, 1.7f, 1.2f },
        new[] { 9f, 8f, 7f, 5.5f },
        new[] { 4.5f, 4f, 3.5f, 2.6f },
        new[] { 7f, 6f, 5.2f, 4f },
        new[] { 3.8f, 3.4f, 3f, 2.4f },
        new float[4],
        new[] { 3.8f, 3.4f, 3f, 2.6f },
        new[] { 0.7f, 0.6f, 0.52f, 0.42f },
        new[] { 1.9f, 1.7f, 1.4f, 1.1f },
        new[] { 1.6f, 1.45f, 1.3f, 1.2f },
        new float[4], new float[4], new float[4], new float[4], new float[4], new float[4],
        new[] { 0.9f, 0.8f, 0.7f, 0.55f },
        new float[4],
    };
    public static float Cooldown(Gear g, Rarity r) =>
        IsWeapon(g) ? WeaponCooldowns[g - Gear.Laser][(byte)r] : 0f; // weapons ride their own clocks
    /// Rounds a mod gun fires before it reloads; 0 for the guns that only cool down.
    public static int Magazine(Gear g) => g switch { Gear.BubbleGun => 6, Gear.StarThrower => 8, _ => 0 };
    /// A magazine's shots go off at half the cooldown, so the reload takes the rest of a full
    /// load's time: magazine × cooldown in all. A magazine of 6 at 1 s: five shots 0.5 s apart, a 3.5 s reload.
    public static float ReloadTime(Gear g, float cooldown) => Magazine(g) > 1 ? cooldown * (Magazine(g) + 1) / 2f : cooldown;
    /// Gear that is no longer offered: never stocked, dropped or loaded again (the Fish Cannon,
    /// which no active slot uses any more).
    public static bool Retired(Gear g) => g == Gear.NetCannon;

    public static float Stacked(Gear g, IEnumerable<float> worn) {
        float plus = 0, keep = 1; int n = 0;
        foreach (var w in worn) { n++; plus += g == Gear.LuckyCharm ? w - 1 : w; keep *= 1 - w; }
        if (n == 0) return 0;
        return g switch {
            Gear.SharkArmor or Gear.ToolBelt or Gear.FrostCore => 1 - keep, // these multiply out
            Gear.LuckyCharm => 1 + plus,                  // extra ×mult stack
            _ => plus,
        };
    }
    public static float Value(Gear g, Rarity r) => Values[(int)g][(byte)r];
    public static readonly int[] SalvageScales = { 1, 3, 8, 20 };
    // Ascend cost per rank; Legendary can't ascend
    public static readonly int[] AscendCosts = { 4, 10, 50 };
    public static int AscendCost(Rarity r) => r >= Rarity.Legendary ? -1 : AscendCosts[(byte)r];
    // Enhance price per further level
    public static readonly int[] EnhanceCosts = { 15, 25, 40, 60, 90 };
    public static string FormatValue(Gear g, Rarity r) => FormatValue(g, Value(g, r));
    public static string FormatValue(Gear g, float v) {
        if (IsPercent(g)) return Mathf.RoundToInt(v * 100) + "%";
        if (g == Gear.LuckyCharm || IsGameGun(g)) return "×" + v.ToString("0.##");
        if (g == Gear.BigNet || g == Gear.TeslaCoil) return Mathf.RoundToInt(v).ToString();
        return v.ToString("0.#");
    }
    static bool IsPercent(Gear g) => !(g is Gear.Incendiary or Gear.TeslaCoil or Gear.BigNet or Gear.LuckyCharm or Gear.Hourglass) &&
        !(IsActive(g) && g != Gear.FieldRepair) && !IsWeapon(g);
    public static string Name(Gear g) => L10n.T("gear" + g);
    public static string RarityName(Rarity r) => L10n.T("rarity" + r);
    public static string Effect(Gear g, Rarity r) => Effect(g, r, Value(g, r));
    public static string Effect(Gear g, Rarity r, float v, float cooldownMult = 1f) =>
        L10n.T("gearFx" + g, FormatValue(g, v)) + (Cooldown(g, r) > 0
            ? $"<size=85%><color=#9aa4b0>　{L10n.T("cooldown", (Cooldown(g, r) * cooldownMult).ToString("0.#"))}</color></size>" : "");

    public static Color Color(Rarity r) => r == Rarity.Legendary ? new Color(1, .71f, .18f) :
        r == Rarity.Epic ? new Color(.71f, .36f, 1) : r == Rarity.Rare ? new Color(.29f, .64f, 1) : new Color(.91f, .91f, .91f);
    public static string Hex(Rarity r) => ColorUtility.ToHtmlStringRGB(Color(r));
    public static string Label(Gear g, Rarity r) =>
        $"<color=#{Hex(r)}>[{RarityName(r)}] {Name(g)}</color>";

    /// <summary>
    /// Rarity weights at the first wave and from wave 20 on.
    /// </summary>
    public static readonly float[] RollFirst = { 70, 22, 7, 1 }, RollLate = { 35, 35, 22, 8 };

    public static Rarity Roll(int wave, Rarity atLeast = Rarity.Common) {
        float t = Mathf.Clamp01((wave - 1) / 19f);
        var w = new[] { Mathf.Lerp(RollFirst[0], RollLate[0], t), Mathf.Lerp(RollFirst[1], RollLate[1], t),
            Mathf.Lerp(RollFirst[2], RollLate[2], t), Mathf.Lerp(RollFirst[3], RollLate[3], t) };
        for (int i = 0; i < (byte)atLeast; i++) w[i] = 0; // a floor zeroes every rarity below it
        float pick = Random.value * w.Sum();
        for (int i = 0; i < 4; i++) { if (pick < w[i]) return (Rarity)i; pick -= w[i]; }
        return Rarity.Legendary;
    }
    /// A random piece of equipment; weapons are drawn from the drop pool.
    public static Gear RandomGear() {
        Gear g;
        do g = All[Random.Range(0, (int)Gear.Rocket)]; while (Retired(g));
        return IsWeapon(g) ? Droppable[Random.Range(0, Droppable.Length)] : g;
    }
}

/// <summary>
/// An item held in storage, written to and read from one line of text.
/// </summary>
public class StoredItem {
    public SavedItem Saved;
    public bool Dead;
    public int Worth;
    public byte Id => Saved.ItemID;
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    static string F(float f) => f.ToString("R", Inv);
    static string B(bool b) => b ? "1" : "0";
    public string Write() {
        var s = Saved;
        return $"{s.ItemID} {B(Dead)} {F(s.Cookness)} {F(s.BettingMultiplier)} {F(s.Weight)} {F(s.KillScoreMultiplier)} {B(s.IsDripCreature)} " +
               $"{s.SkinIndex} {s.Sharpness} {s.Quiver} {s.Sight} {s.BarrelAttachment} {s.AmmoType} {B(s.ExtendedMag)} {B(s.LaserSight)}";
    }
    public static StoredItem Read(string id, string dead, string rest) {
        string[] f = rest.Split(' ');
        float P(int i) => float.Parse(f[i], Inv);
        byte Y(int i) => byte.Parse(f[i], Inv);
        return new() {
            Dead = dead == "1",
            Saved = new() { Exists = true, ItemID = byte.Parse(id, Inv),
                Cookness = P(0), BettingMultiplier = P(1), Weight = P(2), KillScoreMultiplier = P(3),
                IsDripCreature = f[4] == "1", SkinIndex = Y(5), Sharpness = Y(6), Quiver = Y(7), Sight = Y(8),
                BarrelAttachment = Y(9), AmmoType = Y(10), ExtendedMag = f[11] == "1", LaserSight = f[12] == "1" }
        };
    }
}
