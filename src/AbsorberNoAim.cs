/*
 * Harmony prefix that skips Weapon.SecondaryInput, by returning false, when WeaponItems.Is
 * identifies the weapon as Absorber gear.
 */
using Assets.Scripts.Items;
using HarmonyLib;
using Siege;

namespace BranoVo
{
    [HarmonyPatch(typeof(Weapon), "SecondaryInput")]
    internal static class AbsorberNoAim
    {
        static bool Prefix(Weapon __instance)
        {
            // The absorber has no secondary fire.
            return !(WeaponItems.Is(__instance, out var g, out _) && g == Gear.Absorber);
        }
    }
}
