/*
 * Shows the gate's look-at prompt from the siege view and asks the server to act on the gate when
 * the local player uses it. Hover chooses cancel or pull before a siege (by countdown), a priced
 * repair while the core is damaged, or full. Interact sends Pull 1 outside a siege, 2 during one.
 */
using System;
using FishNet;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// The gate's interactable: before a siege it pulls the gate or cancels the countdown, during
    /// one it repairs a damaged core.
    /// </summary>
    public class LighthouseDoor : Interactable
    {
        /// <summary>
        /// Text currently shown in the look-at UI, or null; it is the key passed to HideLookAtText.
        /// </summary>
        private string _text;

        public override void Hover()
        {
            var s = Siege.Instance ? Siege.Instance.View : default;
            var text = !s.Active
                ? L10n.T(s.ReadyCountdown > 0 ? "gateCancel" : "gatePull") + " " + SpriteManager.GetPickUpInput()
                : s.CoreHp < s.CoreMax
                    ? L10n.T("coreRepair", Perks.MyCost(Siege.CoreRepairCost(s.CoreMax))) + " " + SpriteManager.GetPickUpInput()
                    : L10n.T("coreFull");
            // The prompt is replaced only when the text changes, hiding the old one first.
            if (text != _text)
            {
                if (_text != null) PlayerUI.HideLookAtText(_text);
                _text = text;
                if (_text != null) PlayerUI.SetLookAtText(_text, TextTarget, default, false);
            }
            base.Hover();
        }

        public override void UnHover()
        {
            if (_text != null) PlayerUI.HideLookAtText(_text);
            _text = null;
            base.UnHover();
        }

        public override void Interact(Player player)
        {
            base.Interact(player);
            if (player != Player.LocalPlayer || !Siege.Instance) return;
            // Clearing the prompt makes the next Hover rebuild it from the updated siege state.
            UnHover();
            if (InstanceFinder.IsClientStarted)
                InstanceFinder.ClientManager.Broadcast(new GateRequest { Pull = (byte)(Siege.Instance.View.Active ? 2 : 1) });
            AutoTest.Count("gate_e");
        }
    }
}
