using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    // Our items are named by their line and rarity.
    [HarmonyPatch(typeof(Item), nameof(Item.GetName))]
    static class WeaponItemName
    {
        private static void Postfix(Item __instance, ref string __result)
        {
            if (WeaponItems.Is(__instance, out var g, out var r))
                __result = GearCatalog.Label(g, r);
        }
    }

    // Slots show our items and boss trophies in their own materials, and give other items back theirs.
    [HarmonyPatch(typeof(InventorySlot), nameof(InventorySlot.SetItem))]
    static class WeaponItemSlotColours
    {
        private static readonly System.Collections.Generic.Dictionary<Renderer, Material[]> Plain = new System.Collections.Generic.Dictionary<Renderer, Material[]>();

        // A slot reused for another item gets its original materials back.
        private static void Prefix(Item item, Renderer ____renderer)
        {
            if (!____renderer || WeaponItems.Is(item, out _, out _) || BossTrophies.Is(item, out _))
                return;
            if (Plain.TryGetValue(____renderer, out var own))
            {
                ____renderer.sharedMaterials = own;
                Plain.Remove(____renderer);
            }
        }

        private static void Postfix(Item item, Renderer ____renderer)
        {
            var colours = WeaponItems.Colours(item) ?? BossTrophies.Colours(item);
            if (!____renderer || colours == null) return;
            if (!Plain.ContainsKey(____renderer))
                Plain[____renderer] = ____renderer.sharedMaterials;
            ____renderer.sharedMaterials = colours;
        }
    }

    // Lines dressed on a pistol clone don't fire, reload or inspect it; game guns of a line work as ever.
    [HarmonyPatch(typeof(Weapon), nameof(Weapon.PrimaryInput))]
    static class WeaponItemNoShoot
    {
        internal static bool Ours(Weapon w) => w.GetComponent<FortressWeaponItem>() is { } fw && fw && !GearCatalog.IsGameGun(fw.Gear);
        private static bool Prefix(Weapon __instance) => !Ours(__instance);
    }

    [HarmonyPatch(typeof(Weapon), nameof(Weapon.ReloadInput))]
    static class WeaponItemNoReload
    {
        private static bool Prefix(Weapon __instance) => !WeaponItemNoShoot.Ours(__instance);
    }

    [HarmonyPatch(typeof(Weapon), nameof(Weapon.InspectInput))]
    static class WeaponItemNoInspect
    {
        private static bool Prefix(Weapon __instance) => !WeaponItemNoShoot.Ours(__instance);
    }

}
