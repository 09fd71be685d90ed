using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace BranoVo
{
    /// <summary>
    /// During a siege a kill popup is only added while none is queued, so kills don't pile up a
    /// backlog of popups.
    /// </summary>
    [HarmonyPatch(typeof(PlayerKillScore), nameof(PlayerKillScore.AddKillScore))]
    internal static class FewerKillScorePopups
    {
        private static FieldInfo _queue;

        private static bool Prefix(PlayerKillScore __instance)
        {
            if (!Siege.Instance || !Siege.Instance.ViewActive) return true;
            _queue ??= AccessTools.Field(typeof(PlayerKillScore), "_killScoreQueue");
            return !(_queue?.GetValue(__instance) is ICollection q) || q.Count <= 0;
        }
    }
}
