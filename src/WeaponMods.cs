/*
 * Holds the rules of the weapon mod tracks: coin costs per level, the curves that turn a level
 * into a multiplier or bonus, the localized names and previews for each track, and helpers for the
 * game's own guns. Levels come from the client vault through Level, which returns -1 for anything
 * that is not a held game gun. The Harmony patches apply these curves to live weapons, and
 * TrackValue runs the same curves for a preview. Private game fields are reached by name through
 * Harmony field refs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
	/// <summary>
	/// Weapon modding: four tracks per weapon, bought with coins, that scale its power
	/// (or bullets), rate, reach and trait (or magazine).
	/// </summary>
	public static class WeaponMods
	{
		public const int Tracks = 4;
		public const int Power = 0;
		public const int Rate = 1;
		public const int Trait = 2;
		public const int Reach = 3;
		/// <summary>
		/// Game guns reuse track indices 0 to 2 under these names, so Bullets is Power and Magazine
		/// is Trait.
		/// </summary>
		public const int Bullets = 0;
		public const int FireRate = 1;
		public const int Magazine = 2;
		public const double CostGrowth = 1.12;
		public const float BulletStep = 0.1f;

		/// <summary>
		/// Display order, in which reach is listed before trait.
		/// </summary>
		public static readonly int[] Shown = { Power, Rate, Reach, Trait };

		private static readonly int[] FirstCosts = { 8, 15, 25, 40, 60 };
		private static readonly AccessTools.FieldRef<Attachments, BulletUpgrade[]> Tiers = AccessTools.FieldRefAccess<Attachments, BulletUpgrade[]>("_bulletUpgrades");
		private static readonly AccessTools.FieldRef<Attachments, int> DefaultMagRef = AccessTools.FieldRefAccess<Attachments, int>("_defaultAmmoPerMag");
		private static readonly AccessTools.FieldRef<Attachments, int> ExtendedMagRef = AccessTools.FieldRefAccess<Attachments, int>("_extendedAmmoPerMag");
		internal static readonly AccessTools.FieldRef<Weapon, float> Interval = AccessTools.FieldRefAccess<Weapon, float>("_timeBetweenShots");
		internal static readonly AccessTools.FieldRef<Weapon, float> Spread = AccessTools.FieldRefAccess<Weapon, float>("_spread");
		internal static readonly AccessTools.FieldRef<Weapon, float> ShotSpeed = AccessTools.FieldRefAccess<Weapon, float>("_projSpeed");
		internal static readonly AccessTools.FieldRef<Weapon, bool> AnimGated = AccessTools.FieldRefAccess<Weapon, bool>("_noShootingDuringShootAnim");
		internal static readonly AccessTools.FieldRef<Weapon, string> ReloadAnim = AccessTools.FieldRefAccess<Weapon, string>("_activeReloadAnimName");
		internal static readonly AccessTools.FieldRef<Tool, Animation> Anim = AccessTools.FieldRefAccess<Tool, Animation>("anim");
		private static MethodInfo _setAmmo;

		/// <summary>
		/// Levels 0 to 4 read the table. Later levels grow 12% each from 60, so level 5 costs
		/// round(67.2) = 67 and level 6 costs 75. Negative levels cost 0, and the result is capped
		/// at int.MaxValue.
		/// </summary>
		public static int Cost(int lvl) =>
			lvl >= 0
				? lvl < FirstCosts.Length
					? FirstCosts[lvl]
					: (int)System.Math.Min(int.MaxValue, System.Math.Round(FirstCosts[FirstCosts.Length - 1] * System.Math.Pow(CostGrowth, lvl - FirstCosts.Length + 1)))
				: 0;

		/// <summary>
		/// Only weapons have tracks, and the bow has no trait track.
		/// </summary>
		public static bool Has(Gear g, int track) => GearCatalog.IsWeapon(g) && track >= 0 && track < Tracks && (g != Gear.Bow || track != Trait);

		/// <summary>First five levels add in full, then each adds less, approaching fifteen.</summary>
		public static float Soft(int lvl) => lvl > 5 ? 5f + 10f * (lvl - 5) / (lvl + 5f) : Mathf.Max(0, lvl);

		public static bool IsControl(Gear g) => g == Gear.Whirlpool || g == Gear.Conch || g == Gear.WaterCannon || g == Gear.BubbleGun || g == Gear.NetLauncher;
		/// <summary>
		/// Control gear uses the softened level: level 10 gives Soft = 5 + 10·5/15 ≈ 8.33, so
		/// 1.83×, where other gear gets 2×. The Laser default makes a call without a gear linear.
		/// </summary>
		public static float PowerMult(int lvl, Gear g = Gear.Laser) => 1f + BulletStep * (IsControl(g) ? Soft(lvl) : Mathf.Max(0, lvl));
		/// <summary>
		/// 1 at level 0 and 0.6 at level 5, and never below 0.2. It multiplies times, so a rate can
		/// at most quintuple.
		/// </summary>
		public static float TimeMult(int lvl) => 0.2f + 0.8f / (1f + 0.2f * Mathf.Max(0, lvl));
		/// <summary>
		/// Approaches 2; level 10 gives 1.5.
		/// </summary>
		public static float ReachMult(int lvl) => 1f + Mathf.Max(0, lvl) / (Mathf.Max(0, lvl) + 10f);
		/// <summary>
		/// Each soft level adds a fifth of the base magazine, and at least one round. A 30-round
		/// magazine at level 3 gains 18; a 2-round one gains 3.
		/// </summary>
		public static int MagAdd(int mag, int lvl) => Mathf.RoundToInt(Mathf.Max(1, Mathf.RoundToInt(mag * 0.2f)) * Soft(lvl));

		/// <summary>
		/// Gear not listed gets 0, so its trait preview reads 0.
		/// </summary>
		public static float TraitStep(Gear g) => g == Gear.Laser ? 0.2f
			: g == Gear.PoisonGas ? 1.2f
			: g == Gear.Boomerang ? 0.3f
			: g == Gear.SharkWhistle ? 3f
			: g == Gear.BubbleGun ? 3f
			: g == Gear.Hook ? 0.3f
			: g == Gear.Whirlpool ? 4f
			: g == Gear.Conch ? 3f
			: g == Gear.NetLauncher ? 0.5f
			: g == Gear.JellyGun ? 1.2f
			: g == Gear.WaterCannon ? 0.5f
			: g == Gear.PufferBomb ? 0.5f
			: g == Gear.StarThrower ? 1f
			: g == Gear.LobsterClaw ? 0.5f
			: g == Gear.Rocket ? 0.4f
			: g == Gear.Absorber ? 3f
			: g == Gear.Gatling ? BulletStep
			: 0f;
		public static float TraitAdd(Gear g, int lvl) => TraitStep(g) * Soft(lvl);
		private static string TraitUnit(Gear g) => g == Gear.Laser ? "modUnitTimes"
			: g == Gear.StarThrower ? "modUnitFish"
			: g == Gear.BubbleGun || g == Gear.Whirlpool ? "modUnitDamage"
			: g == Gear.Gatling ? "modUnitSecondsLess"
			: g == Gear.Conch || g == Gear.Absorber ? "modUnitDegrees"
			: g == Gear.PoisonGas || g == Gear.SharkWhistle || g == Gear.Hook || g == Gear.JellyGun || g == Gear.Boomerang || g == Gear.WaterCannon ? "modUnitSeconds"
			: "modUnitMetres";

		/// <summary>
		/// Pouring gear previews its rate track as extra output rather than less time between
		/// shots.
		/// </summary>
		public static bool Pours(Gear g) => g == Gear.Laser || g == Gear.WaterCannon || Lingers(g);
		public static bool Lingers(Gear g) => g == Gear.PoisonGas || g == Gear.JellyGun;
		private static bool Lobs(Gear g) => g == Gear.PoisonGas || g == Gear.Whirlpool || g == Gear.NetLauncher || g == Gear.JellyGun || g == Gear.PufferBomb;

		public static string TrackName(Gear g, int t) => L10n.T(t == Reach ? "modRange" : GearCatalog.IsGameGun(g) ? (new[] { "modBullets", "modFireRate", "modMagazine" })[t] : (new[] { "modPower", "modFireRate", "modTrait" })[t]);

		/// <summary>What the track does.</summary>
		public static string TrackWhat(Gear g, int t) => t == Reach ? L10n.T(!GearCatalog.IsGameGun(g) ? g == Gear.Absorber ? "modRangeWhatAbsorber" : g == Gear.SharkWhistle ? "modRangeWhatShark" : Lobs(g) ? "modRangeWhatLob" : "modRangeWhat" : "modRangeWhatGun")
			: GearCatalog.IsGameGun(g) ? L10n.T(t == Rate ? (g == Gear.Bow ? "modDrawWhat" : "modFireRateWhat") : t == Bullets ? "modBulletsWhat" : "modMagazineWhat")
			: t == Power ? L10n.T("modPowerWhat") : t == Rate ? L10n.T(g == Gear.WaterCannon ? "modRateWhatWater" : g == Gear.Laser ? "modRateWhatLaser" : Lingers(g) ? "modRateWhatLinger" : "modFireRateWhat") : L10n.T("modTrait" + g);

		/// <summary>A preview of what this level gives.</summary>
		public static string TrackValue(Gear g, int t, int lvl)
		{
			int pct(float f) => Mathf.RoundToInt(f * 100f);
			// Level 5 reads 40, the percentage of time cut by TimeMult.
			string rate = L10n.T(g == Gear.Bow ? "modDrawValue" : "modRateValue", pct(1f - TimeMult(lvl)));
			// For a game gun at level 10, this previews 33% less spread and 50% faster shots. That
			// matches how ModFireRate divides spread and multiplies speed by ReachMult.
			if (t == Reach)
				return GearCatalog.IsGameGun(g) ? L10n.T("modRangeGunValue", pct(1f - 1f / ReachMult(lvl)), pct(ReachMult(lvl) - 1f)) : L10n.T("modRangeValue", (Weapons.RangeOf(g) * ReachMult(lvl)).ToString("0.#"));
			if (GearCatalog.IsGameGun(g))
			{
				var a = PrefabAttachments(g);
				if (t == Bullets)
					return L10n.T("modBulletsValue", a ? BulletDamage(a, a.AmmoType, lvl) : 0);
				if (t == Rate)
					return rate;
				// The magazine preview starts from the default size, not the extended one.
				int mag = a ? DefaultMag(a) : 0;
				return L10n.T("modMagazineValue", mag + MagAdd(mag, lvl), pct(1f - TimeMult(lvl)));
			}
			if (t == Power)
				return "+" + pct(PowerMult(lvl, g) - 1f) + "%";
			if (t == Rate)
				return Pours(g) ? L10n.T("modRatePourValue", pct(1f / TimeMult(lvl) - 1f)) : rate;
			return L10n.T(TraitUnit(g), TraitAdd(g, lvl).ToString("0.#"));
		}

		/// <summary>Your build on this weapon, e.g. "Power Lv3 · Fire rate Lv2", for the listing.</summary>
		public static string Summary(VaultData v, ulong player, Gear g)
		{
			var s = new List<string>();
			// Follows Shown order and skips tracks at level 0.
			foreach (int t in Shown)
				if (Has(g, t) && v.ModOf(player, g, t) > 0)
					s.Add($"{TrackName(g, t)} Lv{v.ModOf(player, g, t)}");
			return string.Join(" · ", s);
		}

		public static int DefaultMag(Attachments a) => DefaultMagRef(a);

		/// <summary>The gun's data prefab (stats & name).</summary>
		public static Attachments PrefabAttachments(Gear g)
		{
			var item = WeaponItems.Prefab(g, Rarity.Common);
			// Searches inactive children too, so an unspawned prefab still yields its data.
			return item ? item.GetComponentInChildren<Attachments>(true) : null;
		}

		/// <summary>Damage at a summed level: the exact authored tier clamped to the last, then
		/// a smooth addition once past it (so the bonus never stops growing).</summary>
		public static int BulletDamage(Attachments a, int have, int lvl)
		{
			var tiers = Tiers(a);
			if (tiers == null || tiers.Length == 0)
				return 0;
			var max = tiers.Length - 1;
			// have is the ammo tier in use, and the sum picks a tier clamped to the last one. With
			// four tiers, tier 1 at level 4 reaches index 3 with 2 levels over, so it deals 1.2×
			// that tier's damage.
			int i = Mathf.Clamp(have + lvl, 0, max);
			return Mathf.RoundToInt(tiers[i].Damage * (1f + BulletStep * Mathf.Max(0, have + lvl - max)));
		}

		/// <summary>This gun's level for its holder, and the defining gear -- else -1.</summary>
		internal static int Level(Weapon w, int track, out Gear g)
		{
			g = Gear.Gunpowder;
			// Each holder's own key is read, so one player's mods never apply to another's gun. A
			// result of -1 tells callers to leave the weapon untouched, while 0 lets ModFireRate
			// reset it to base.
			if (!w || !w.Holder || !Loot.Instance || !WeaponItems.Is(w, out g, out var _) || !GearCatalog.IsGameGun(g))
				return -1;
			return Loot.Instance.ClientVault.ModOf(Loot.KeyOf(w.Holder), g, track);
		}

		// A held weapon's full magazine is topped up to the modded size, once per weapon.
		private static readonly HashSet<Weapon> Filled = new HashSet<Weapon>();

		/// <summary>
		/// Add fails for a weapon already seen, so each weapon is handled once. RemoveWhere then
		/// drops destroyed weapons, which Unity compares equal to null.
		/// </summary>
		public static void TopUp(Weapon w)
		{
			if (!w || !w.Holder || !Filled.Add(w))
				return;
			Filled.RemoveWhere(x => !x);

			int full = w.Attachments.ExtendedMag ? ExtendedMagRef(w.Attachments) : DefaultMagRef(w.Attachments);
			// Only a magazine still at its unmodded full size is raised, so a partly spent one is
			// not refilled. The Ammo setter is fetched once by reflection and cached.
			if (w.Ammo == full && w.Attachments.AmmoPerMag > full)
				(_setAmmo ?? (_setAmmo = AccessTools.PropertySetter(typeof(Weapon), nameof(Weapon.Ammo)))).Invoke(w, new object[] { w.Attachments.AmmoPerMag });
		}

		public static int ShotDamage(Weapon w)
		{
			var lvl = Level(w, Bullets, out var g);
			// Falls back to the weapon's own damage at level 0, or when the weapon is not a game
			// gun.
			return lvl > 0 ? BulletDamage(w.Attachments, w.Attachments.AmmoType, lvl) : w.Damage;
		}
	}
}
