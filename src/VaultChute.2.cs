namespace BranoVo;

using FishNet;
using UnityEngine;

/// <summary>A trigger that stores loose items thrown into the vault.</summary>
internal class VaultChute : MonoBehaviour
{
    private void OnTriggerStay(Collider other)
    {
        if (!InstanceFinder.IsServerStarted || !Loot.Instance) return;
        Item item = ItemManager.Get(other);
        if (Loot.Storable(item)) Loot.Instance.ServerStoreThrown(item, transform.position);
    }
}
