/*
 * Shows a name-and-key prompt for loot or a chest while it is hovered, and when the local player
 * interacts on a started client, sends the server a reliable LootPick broadcast with this Id.
 */
using FishNet;
using FishNet.Transporting;
using TMPro;
using UnityEngine;

namespace BranoVo
{
    // A pickup in the world - loot on the ground or a chest. The local player's take is
    // sent to the server as a broadcast.
    public class LootGrab : Interactable
    {
        public int Id;
        public Gear Gear;
        public Rarity Rarity;
        public bool Chest;

        string _text;

        public override void Hover()
        {
            // The prompt is built only while _isHovering is false, so a continuing hover does not
            // rebuild it each call.
            if (!_isHovering)
            {
                _text = Chest
                    ? L10n.T("chestName") + "\n" + L10n.T("chestOpen") + " " + SpriteManager.GetPickUpInput()
                    : GearCatalog.Label(Gear, Rarity) + "\n" + L10n.T("lootPickUp") + " "
                    + SpriteManager.GetPickUpInput();
                PlayerUI.SetLookAtText(_text, TextTarget, default(Vector3), false);
            }
            base.Hover();
        }

        public override void UnHover()
        {
            PlayerUI.HideLookAtText(_text);
            base.UnHover();
        }

        public override void Interact(Player player)
        {
            base.Interact(player);
            // base.Interact runs for every player, but only the local player's interaction sends
            // the pick.
            if (player != Player.LocalPlayer || !InstanceFinder.IsClientStarted)
                return;
            UnHover();
            InstanceFinder.ClientManager.Broadcast(new LootPick { Id = Id }, Channel.Reliable);
        }

        protected override void OnDestroy()
        {
            // Hides the prompt if the object is destroyed while still hovered.
            PlayerUI.HideLookAtText(_text);
            base.OnDestroy();
        }
    }
}
