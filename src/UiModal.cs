namespace BranoVo;

using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A vault tile that passes pointer, click and drag events on to its callbacks.
/// </summary>
internal class VaultTile : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Action Enter, Exit, Left, Right, Double, BeginDrag, EndDrag;

    public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();

    public void OnPointerExit(PointerEventData e) => Exit?.Invoke();

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Right) Right?.Invoke();
        else if (e.button == PointerEventData.InputButton.Left)
        {
            if (e.clickCount >= 2 && Double != null) Double();
            else Left?.Invoke();
        }
    }

    public void OnBeginDrag(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left) BeginDrag?.Invoke();
    }

    public void OnDrag(PointerEventData e) { }

    public void OnEndDrag(PointerEventData e) => EndDrag?.Invoke();
}

/// <summary>Something you can drop a tile onto.</summary>
internal class VaultDrop : MonoBehaviour, IDropHandler
{
    public Action Dropped;

    public void OnDrop(PointerEventData e) => Dropped?.Invoke();
}

/// <summary>Blocks the player's inputs while one of our screens is open.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.BlockInputs), MethodType.Getter)]
internal static class BlockInputsWhileVaultOpen
{
    private static void Postfix(ref bool __result)
    {
        if (Hud.ModalOpen) __result = true;
    }
}

/// <summary>Keeps the cursor free while one of our screens is open.</summary>
[HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ToggleMouse))]
internal static class FreeMouseWhileVaultOpen
{
    private static void Prefix(ref bool __0)
    {
        if (Hud.ModalOpen) __0 = true;
    }
}

/// <summary>Esc closes one of ours before it gets to the game's menu.</summary>
[HarmonyPatch(typeof(PauseManager), nameof(PauseManager.PauseInput))]
internal static class EscClosesVault
{
    /// <summary>Returning false keeps the game from opening its pause menu over one of ours.</summary>
    private static bool Prefix()
    {
        if (Reveal.Playing)
        {
            Reveal.Instance.Skip();
            return false;
        }

        if (FortressIsland.Instance && FortressIsland.Instance.ResultsShowing && !Hud.ModalOpen)
        {
            FortressIsland.Instance.CloseResults();
            return false;
        }

        if (!Hud.ModalOpen) return true;

        if (Tips.HelpShown) Tips.Instance.CloseHelp();
        if (VaultUI.IsOpen) VaultUI.Instance.Close();
        if (PieceMenu.IsOpen) PieceMenu.Instance.Close();
        if (StallMenu.IsOpen) StallMenu.Instance.Close();
        if (KeeperMenu.IsOpen) KeeperMenu.Instance.Close();
        if (CheatMenu.IsOpen) CheatMenu.Instance.Close();
        return false;
    }
}
