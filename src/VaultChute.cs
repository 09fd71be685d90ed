/*
 * On the server, each physics step, every item in the trigger that Loot.Storable accepts is
 * stored, with the chute's position passed along.
 */
using FishNet;
using UnityEngine;

namespace BranoVo;

/// <summary>藏宝投放口：扔进来的可存放物品收进藏宝，其余不碰。</summary>
internal class VaultChute : MonoBehaviour
{
    private void OnTriggerStay(Collider other)
    {
        if (!InstanceFinder.IsServerStarted || !Loot.Instance) return;
        Item item = ItemManager.Get(other);
        if (Loot.Storable(item)) Loot.Instance.ServerStoreThrown(item, transform.position);
    }
}
