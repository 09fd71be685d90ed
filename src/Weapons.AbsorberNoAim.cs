/*
 * Harmony prefix skips Weapon.SecondaryInput only for Absorber gear; every other weapon runs it
 * normally.
 */
using HarmonyLib;
using UnityEngine;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
}

[HarmonyPatch(typeof(Weapon), "SecondaryInput")]
static class AbsorberNoAim
{
    static bool Prefix(Weapon __instance)
    {
        // Returning false skips the original; weapons that WeaponItems.Is does not resolve return
        // true.
        return !WeaponItems.Is(__instance, out Gear g, out _) || g != Gear.Absorber;
    }
}
