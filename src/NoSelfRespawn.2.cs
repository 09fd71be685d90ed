using HarmonyLib;
using UnityEngine;

namespace BranoVo;

// While teammates are still alive, a downed player can't click to give up and respawn.
[HarmonyPatch(typeof(PlayerDying), "MouseClick")]
internal static class NoSelfRespawn
{
    private static float _nextHint;

    private static bool Prefix()
    {
        if (!Siege.Instance || !Siege.Instance.ViewActive || PlayerManager.AlivePlayers.Count == 0) return true;
        if (Time.time >= _nextHint)
        {
            _nextHint = Time.time + 4f;
            ChatManager.ChatMessage(L10n.T("prefix") + " " + L10n.T("downNoGiveUp"));
        }
        AutoTest.Count("give_up_blocked", 1);
        return false;
    }
}
