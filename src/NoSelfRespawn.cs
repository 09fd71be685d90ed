/*
 * Harmony runs this prefix before the dying player's mouse-click handler, and its result decides
 * whether the original handler runs, with one static timestamp throttling the hint.
 */
using HarmonyLib;
using UnityEngine;

namespace BranoVo;

/// <summary>
/// While the siege view is active and other players are still alive, a downed
/// player's give-up click is swallowed. A chat hint is shown at most once every
/// four seconds, and each blocked click is counted.
/// </summary>
[HarmonyPatch(typeof(PlayerDying), "MouseClick")]
internal static class NoSelfRespawn
{
    /// <summary>
    /// It starts at zero, so the first blocked click always shows the hint.
    /// </summary>
    static float _nextHint;

    static bool Prefix()
    {
        if (!Siege.Instance || !Siege.Instance.ViewActive || PlayerManager.AlivePlayers.Count == 0)
            return true;
        if (Time.time >= _nextHint)
        {
            _nextHint = Time.time + 4f;
            ChatManager.ChatMessage(L10n.T("prefix") + " " + L10n.T("downNoGiveUp"));
        }
        AutoTest.Count("give_up_blocked");
        // Returning false makes Harmony skip the original click handler.
        return false;
    }
}
