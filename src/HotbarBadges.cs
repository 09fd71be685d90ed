/*
 * Keeps a ring-and-number badge on each hotbar slot that holds one of the mod's weapons, in step
 * with the local player's vault. Update polls every 0.2 seconds and walks the inventory's private
 * slot list. For each slot it forms a key from rarity and mod total. Make builds a slot's badge
 * lazily and hidden, and Update only touches its colour and text when that key changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo
{
	/// <summary>
	/// A small badge on the hotbar for each of our weapons: a ring in its rarity's colour
	/// and its total mod level. Polled rather than hooked: the hotbar is rebuilt off many
	/// paths, and a badge a slot behind is a small price.
	/// </summary>
	public class HotbarBadges : MonoBehaviour
	{
		private static readonly AccessTools.FieldRef<PlayerInventory, List<InventorySlot>> Slots = AccessTools.FieldRefAccess<PlayerInventory, List<InventorySlot>>("_itemSlots");
		private static readonly AccessTools.FieldRef<InventorySlot, RectTransform> Frame = AccessTools.FieldRefAccess<InventorySlot, RectTransform>("_slot");
		private readonly Dictionary<InventorySlot, Badge> _badges = new();
		private float _next;

		private class Badge
		{
			public GameObject Root;
			public Image Ring;
			public TMPro.TextMeshProUGUI Plus;
			public string Shown;
		}

		private void Update()
		{
			if (Time.unscaledTime < _next)
				return;
			// Unscaled time keeps polling going while the time scale is zero.
			_next = Time.unscaledTime + 0.2f;
			var me = Player.LocalPlayer;
			// Null, and so no work this tick, until the local player, its inventory, the HUD font
			// and Loot all exist.
			var slots = me && me.Inventory && Hud.Font && Loot.Instance ? Slots(me.Inventory) : null;
			if (slots == null)
				return;
			var vault = Loot.Instance.ClientVault;
			foreach (var slot in slots)
			{
				if (!slot)
					continue;
				Gear g = Gear.Gunpowder;
				Rarity r = Rarity.Common;
				bool ours = slot.Item && WeaponItems.Is(slot.Item, out g, out r);
				int m = ours && vault != null ? vault.ModTotal(Loot.MyKey, g) : 0;
				string state = ours ? $"{r} {m}" : null;
				// A badge whose GameObject was destroyed is rebuilt in place.
				if (!_badges.TryGetValue(slot, out var b) || !b.Root)
					_badges[slot] = b = Make(slot);
				// For an empty or foreign slot the state is null, which matches a fresh badge's
				// Shown, so the badge stays hidden without being touched.
				if (state == b.Shown)
					continue;
				b.Shown = state;
				b.Root.SetActive(ours);
				if (ours)
				{
					// Common rings are drawn at 0.45 alpha, and every other rarity at 0.95.
					b.Ring.color = GearCatalog.Color(r) * new Color(1f, 1f, 1f, r == Rarity.Common ? 0.45f : 0.95f);
					b.Plus.text = m > 0 ? "+" + m : "";
				}
			}
		}

		private static Badge Make(InventorySlot slot)
		{
			var frame = Frame(slot) ? Frame(slot) : (RectTransform)slot.transform;
			var go = new GameObject("FortressBadge", typeof(RectTransform));
			var rt = go.GetComponent<RectTransform>();
			rt.SetParent(frame, false);
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.offsetMin = new Vector2(3, 3);
			rt.offsetMax = new Vector2(-3, -3);
			var ring = go.AddComponent<Image>();
			ring.raycastTarget = false;
			Hud.Round(ring, 10, "Ui_outline");
			var plus = Hud.Label(rt, "", 17, new Vector2(1, 1), new Vector2(-3, -1), new Vector2(60, 22), TMPro.TextAlignmentOptions.TopRight, Hud.Gold, true, true, new Vector2(1, 1));
			go.SetActive(false);
			return new Badge { Root = go, Ring = ring, Plus = plus };
		}
	}
}
