namespace BranoVo;

using FishNet;
using UnityEngine;

/// <summary>Where a weapon can be handed in: a trigger that deposits loose fortress weapons thrown onto it.</summary>
internal class SmithyCounter : MonoBehaviour
{
    private void OnTriggerStay(Collider other)
    {
        if (!InstanceFinder.IsServerStarted || !Loot.Instance) return;
        Item item = ItemManager.Get(other);
        if (!item || item.Holder || item.IsDeinitializing || item.IsDestroying || !WeaponItems.AsFortress(item, out Gear gear, out Rarity rare)) return;
        Loot.Instance.ServerDepositThrown(item, gear, rare, transform.TransformPoint(0f, 1f, 0.55f));
    }
}
