using System.Linq;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// Server: records who hit a creature, and scales hits on fortress enemies by the hand damage
    /// setting, the player's perks, a bubbled target and a held gun's damage.
    /// </summary>
    [HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___HitCreature___215526726))]
    internal static class RecordHandHits
    {
        private static void Prefix(Creature __0, Player __1, ref int __2)
        {
            Stats.HandHit(__0, __1);
            if (!__0 || !Enemies.Instance || !Enemies.Instance.TryGet(__0, out _)) return;
            float mul = FortressPlugin.HandDamage.Value
                        * (1f + Perks.Of(__1, Gear.Gauntlet))
                        * (Siege.Instance.IsBubbled(__0) ? 1.5f : 1f);
            // A held gun scales the hit by its own damage; a legendary one now and then triples it.
            if (WeaponItems.Held(__1, out var gun, out var gr) && GearCatalog.IsGameGun(gun))
            {
                mul *= WeaponItems.GunDamage(gun, gr);
                if (gr == Rarity.Legendary && Random.value < 0.15f) { mul *= 3f; Perks.Proc(gun, __0.transform.position); }
            }
            __2 = Mathf.Max(1, Mathf.RoundToInt(__2 * mul));
            if (Perks.Legend(__1, Gear.Gauntlet) && IsMelee(__1))
            {
                Siege.Instance.Slow(__0, 1f, 0.6f);
                Perks.Proc(Gear.Gauntlet, __0.transform.position);
            }
        }

        private static bool IsMelee(Player p)
        {
            var it = p && p.Holding ? p.Holding.HeldItem : null;
            return !it || it is Melee;
        }
    }

    /// <summary>
    /// Server: during a siege, every living creature within an explosion's damage radius is
    /// credited to the player who set it off, or else to the last player who held the item.
    /// </summary>
    [HarmonyPatch(typeof(ExplosionManager), nameof(ExplosionManager.ServerExplode))]
    internal static class CreditExplosions
    {
        private static void Prefix(Item item, ExplosionInfo info)
        {
            if (!item || info == null || !Siege.Instance || !Siege.Instance.ServerActive) return;
            Player who = item.Explosive && item.Explosive.PlayerWhoForcedExplosion
                ? item.Explosive.PlayerWhoForcedExplosion
                : item.LastPlayer;
            if (!who) return;
            float r2 = info.DamageRadius * info.DamageRadius;
            foreach (var c in FortressPlugin.Alive)
                if (c && (c.transform.position - item.transform.position).sqrMagnitude <= r2)
                    Stats.HandHit(c, who);
        }
    }
}
