/*
 * Server-side trigger that, on each physics step while a collider overlaps it, turns a loose item
 * into a sale through the network singleton.
 */
using FishNet;
using UnityEngine;

namespace BranoVo
{
    internal class SellCounter : MonoBehaviour
    {
        private void OnTriggerStay(Collider other)
        {
            if (!InstanceFinder.IsServerStarted || !FortressNet.Instance)
            {
                return;
            }
            Item component = ItemManager.Get(other);
            // Skips items that are held, being torn down or tied to a dead player, and creatures
            // that are still alive.
            if (!component || component.Holder || component.IsDeinitializing || component.IsDestroying || component.DeadPlayer || ((bool)component.Creature && !component.Creature.IsDead))
            {
                return;
            }
            // The sale is placed 0.9 units above the counter's origin.
            FortressNet.Instance.ServerSellThrown(component, base.transform.position + Vector3.up * 0.9f);
        }
    }
}
