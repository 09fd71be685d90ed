using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    // Scripted boss creatures are moved by the server alone: the stock
    // movement, biting and item-surfacing logic is skipped for them.
    [HarmonyPatch]
    internal static class BossPuppetPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Fish), nameof(Fish.UpdateMovement))]
        static bool FishMovement(Fish __instance) => !Bosses.IsPuppet(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(AttackingFish), nameof(AttackingFish.UpdateMovement))]
        static bool Attacking(AttackingFish __instance) => !Bosses.IsPuppet(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(AttackingFish), nameof(AttackingFish.OnCollision))]
        static bool Bite(AttackingFish __instance) => !Bosses.IsPuppet(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(Crab), nameof(Crab.UpdateMovement))]
        static bool CrabMovement(Crab __instance) => !Bosses.IsPuppet(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(DazedUtils), nameof(DazedUtils.TryMoveItemFromUnderLevel))]
        static bool Surface(Item item, ref bool __result)
        {
            if (!item || !item.Creature || !Bosses.IsPuppet(item.Creature)) return true;
            __result = false;
            return false;
        }

        // Keeping a puppet's rigidbody kinematic pins its collider where
        // the server moved it.
        [HarmonyPrefix, HarmonyPatch(typeof(RigidbodySync), nameof(RigidbodySync.SetKinematic))]
        static void StayKinematic(RigidbodySync __instance, ref bool kinematic)
        {
            if (kinematic) return;
            var creature = __instance.GetComponent<Creature>();
            if (creature != null && Bosses.IsPuppet(creature)) kinematic = true;
        }

        // Damage to a creature passes through the boss logic first.
        [HarmonyPrefix, HarmonyPatch(typeof(Creature), nameof(Creature.ServerChangeHp))]
        static void Hurt(Creature __instance, ref int damage)
        {
            damage = Bosses.OnHurt(__instance, damage);
        }
    }
}
