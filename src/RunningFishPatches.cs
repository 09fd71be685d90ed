using FishNet;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    [HarmonyPatch(typeof(RunningFish), nameof(RunningFish.UpdateMovement))]
    internal static class RunningFishSteerPatch
    {
        private static bool Prefix(RunningFish __instance)
        {
            return !Siege.Instance || !Siege.Instance.Steer(__instance);
        }
    }

    /// <summary>
    /// On a client, a living creature that belongs to the fortress does not start simulating
    /// locally; the server keeps driving it.
    /// </summary>
    [HarmonyPatch(typeof(RigidbodySync), nameof(RigidbodySync.StartSimulateLocal))]
    internal static class HostKeepsFortressFish
    {
        private static bool Prefix(RigidbodySync __instance)
        {
            if (InstanceFinder.IsServerStarted || !Enemies.Instance) return true;
            var c = __instance.GetComponentInParent<Creature>();
            return !c || c.IsDead || !Enemies.Instance.ClientIsFortress(c.ObjectId);
        }
    }

    /// <summary>
    /// While a siege is shown, the game's boss bar is not opened; our own bar stands in for it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerUI), nameof(PlayerUI.ToggleBossUI))]
    internal static class OurBossBarInRounds
    {
        private static bool Prefix(bool __0) => !__0 || !Siege.Instance || !Siege.Instance.ViewActive;
    }
}
