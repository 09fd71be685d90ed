/*
 * Harmony patches that send player spawns near an existing fortress island to its respawn point
 * with rotation 0. A respawn that happens while no player is alive moves the boat to its berth
 * half a second later. A separate patch skips the boat's return force while its physics rig is
 * within Reach of the island.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    [HarmonyPatch]
    static class RespawnAtFortress
    {
        static bool Near(Vector3 pos)
        {
            return FortressIsland.Instance != null && FortressIsland.Instance.Exists
                && FortressIsland.Instance.OnIsland(pos, 70f);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SpawnManager), "GetPlayerSpawnPos")]
        static void PlayerPos(Vector3 __0, ref Vector3 __result)
        {
            if (Near(__0)) __result = FortressIsland.Instance.RespawnPos;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SpawnManager), "GetPlayerSpawnRot")]
        static void PlayerRot(Vector3 __0, ref float __result)
        {
            if (Near(__0)) __result = 0f;
        }

        /// <summary>
        /// The alive count is read before the original respawn runs, and Harmony hands __state to
        /// WipeEnd.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Server), "RpcLogic___RespawnPlayer___2210451296")]
        static void WipeStart(Vector3 __1, out bool __state)
        {
            __state = PlayerManager.AlivePlayers.Count == 0 && Near(__1);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Server), "RpcLogic___RespawnPlayer___2210451296")]
        static void WipeEnd(bool __state)
        {
            if (__state) FortressIsland.Instance.StartCoroutine(MoveBoatToBerth());
        }

        /// <summary>
        /// The coroutine runs on the island, so the delayed move stops if that object is destroyed
        /// or disabled.
        /// </summary>
        static IEnumerator MoveBoatToBerth()
        {
            yield return new WaitForSeconds(0.5f);
            FortressIsland.Instance.ServerMoveBoatToBerth();
        }
    }

    [HarmonyPatch(typeof(Boat), "ApplyReturnForce")]
    static class BoatStaysAtFortress
    {
        public const float Reach = 66f;

        /// <summary>
        /// Returning false skips the original ApplyReturnForce.
        /// </summary>
        static bool Prefix(Boat __instance)
        {
            return !FortressIsland.Instance
                || !FortressIsland.Instance.Exists
                || !__instance.HiddenPhysicsRig
                || !FortressIsland.Instance.OnIsland(__instance.HiddenPhysicsRig.position, Reach);
        }
    }
}
