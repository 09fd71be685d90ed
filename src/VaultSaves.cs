using HarmonyLib;

namespace BranoVo
{
    // The vault follows the host's save: it is flushed when the server saves, and archived
    // when that save is deleted. Only a manual save announces itself in chat.
    [HarmonyPatch]
    static class VaultSaves
    {
        [HarmonyPostfix, HarmonyPatch(typeof(SaveManager), "SaveServer", new[] { typeof(bool) })]
        static void Saved(bool autoSave)
        {
            if (Loot.Instance
                && Loot.Instance.FlushVault()
                && !autoSave)
                ChatManager.ChatMessage(
                    "<i>" + L10n.T("vaultSaved") + "</i>");
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SaveSystem), "DeleteServer")]
        static void Deleted(string name)
        {
            Loot.ArchiveVault(name);
        }
    }
}
