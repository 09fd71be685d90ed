/*
 * Lists each operation a VaultRequest can name. As a byte enum, each value is its position, with
 * Merge as 0.
 */
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;

namespace BranoVo
{
	public enum VaultAction : byte { Merge, EquipFortress, EquipPersonal, UnequipFortress, UnequipPersonal, Salvage, Ascend, Enhance, Deposit, Take, Expand, TakeItem, Buy, StoreSlot, Mod, SellAll, BuyItem, MergeAll, Sync }
}
