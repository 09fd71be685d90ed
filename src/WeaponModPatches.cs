/*
 * Harmony patches that apply each holder's weapon mod levels to the game's own guns where the game
 * reads their stats. Each patch asks WeaponMods.Level for one track. A result of -1 means the
 * weapon is not a modded game gun, and the patch leaves the game alone. The postfixes rewrite a
 * returned damage, magazine size, reload sound speed or bow draw speed. The Shoot prefix rewrites
 * the weapon's fields from its prefab just before each shot.
 */
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
	/// <summary>
	/// Applies the weapon mod levels where the game reads the stats. Each track scales the
	/// field the game already uses, then steps out of the way.
	/// </summary>
	[HarmonyPatch(typeof(Weapon), nameof(Weapon.GetShotDamage))]
	internal static class ModBullets
	{
		private static void Postfix(Weapon __instance, ref int __result)
		{
			var lvl = WeaponMods.Level(__instance, WeaponMods.Bullets, out _);
			// Level 0 keeps the game's own damage; only a bought level replaces it.
			if (lvl > 0)
				__result = WeaponMods.BulletDamage(__instance.Attachments, __instance.Attachments.AmmoType, lvl);
		}
	}

	[HarmonyPatch(typeof(Weapon), nameof(Weapon.Shoot))]
	internal static class ModFireRate
	{
		private static void Prefix(Weapon __instance)
		{
			// Spread, projectile speed and interval are rebuilt from the common-rarity prefab on
			// every shot, so mods never compound on values already scaled. At level 0 this
			// restores the base values.
			var lvl = WeaponMods.Level(__instance, WeaponMods.Rate, out var defining);
			var prefab = lvl >= 0 ? WeaponItems.Prefab(defining, Rarity.Common) as Weapon : null;
			if (prefab is null)
				return;
			float reach = WeaponMods.ReachMult(WeaponMods.Level(__instance, WeaponMods.Reach, out var _));
			WeaponMods.Spread(__instance) = WeaponMods.Spread(prefab) / reach;
			WeaponMods.ShotSpeed(__instance) = WeaponMods.ShotSpeed(prefab) * reach;
			// The bow's rate comes from ModDraw instead, so its interval is left alone.
			if (defining == Gear.Bow)
				return;
			// Level 5 gives t = 0.6: the interval shrinks to 60%, and the fire animations play at
			// about 1.67 speed to keep up.
			float t = WeaponMods.TimeMult(lvl);
			WeaponMods.Interval(__instance) = WeaponMods.Interval(prefab) * t;
			var anim = WeaponMods.Anim(__instance);
			if (!anim || !WeaponMods.AnimGated(__instance))
				return;
			foreach (string name in new[] { "Fire", "FireLast" })
			{
				var state = anim[name];
				if (state)
					state.speed = 1f / t;
			}
		}
	}

	[HarmonyPatch(typeof(Attachments), nameof(Attachments.AmmoPerMag), MethodType.Getter)]
	internal static class ModMagazine
	{
		private static void Postfix(Attachments __instance, ref int __result)
		{
			var lvl = WeaponMods.Level(__instance.Weapon, WeaponMods.Magazine, out var _);
			if (lvl > 0)
				__result += WeaponMods.MagAdd(__result, lvl);
		}
	}

	[HarmonyPatch(typeof(Weapon), nameof(Weapon.Reload))]
	internal static class ModReload
	{
		private static void Postfix(Weapon __instance)
		{
			var lvl = WeaponMods.Level(__instance, WeaponMods.Magazine, out var g);
			var anim = WeaponMods.Anim(__instance);
			var name = WeaponMods.ReloadAnim(__instance);
			if (lvl < 0 || g == Gear.Bow || !anim || string.IsNullOrEmpty(name))
				return;
			var state = anim[name];
			if (state)
				state.speed = 1f / WeaponMods.TimeMult(lvl);
		}
	}

	[HarmonyPatch(typeof(Weapon), nameof(Weapon.GetReloadAudioSequenceSpeedMultiplier))]
	internal static class ModReloadSound
	{
		private static void Postfix(Weapon __instance, ref float __result)
		{
			var lvl = WeaponMods.Level(__instance, WeaponMods.Magazine, out var g);
			if (lvl > 0 && g != Gear.Bow)
				__result /= WeaponMods.TimeMult(lvl);
		}
	}

	[HarmonyPatch(typeof(Attachments), nameof(Attachments.ChargeSpeed), MethodType.Getter)]
	internal static class ModDraw
	{
		// The bow's fire rate: how long an arrow takes to draw.
		private static void Postfix(Attachments __instance, ref float __result)
		{
			var lvl = WeaponMods.Level(__instance.Weapon, WeaponMods.Rate, out var g);
			if (lvl > 0 && g == Gear.Bow)
				__result /= WeaponMods.TimeMult(lvl);
		}
	}
}
