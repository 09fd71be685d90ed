/*
 * On the server, any item in the trigger that nobody holds, isn't being torn down and maps to a
 * fortress gear and rarity goes into the vault, with a point 1 m up and 0.55 m forward passed
 * along.
 */
using FishNet;
using UnityEngine;

namespace BranoVo;

/// <summary>铁匠铺柜台：扔进来且没人拿着的武器，认得出来的就收进藏宝。</summary>
internal class SmithyCounter : MonoBehaviour
{
    private void OnTriggerStay(Collider other)
    {
        if (!InstanceFinder.IsServerStarted || !Loot.Instance) return;
        Item item = ItemManager.Get(other);
        if (!item || item.Holder || item.IsDeinitializing || item.IsDestroying) return;
        if (!WeaponItems.AsFortress(item, out Gear gear, out Rarity rarity)) return;
        Loot.Instance.ServerDepositThrown(item, gear, rarity, transform.TransformPoint(0f, 1f, 0.55f));
    }
}
