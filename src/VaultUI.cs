/*
 * The vault and smithy window (skeleton; filled in below).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo;

public class VaultUI : MonoBehaviour
{
    public enum Desk { Smith, Quartermaster }

    public static VaultUI Instance;
    public static bool IsOpen { get; private set; }
    public Desk CurrentDesk { get; private set; }
    public List<int> DebugHotbarSlots = new List<int>();

    private void Awake() { Instance = this; }
    public void Open(Desk desk) { CurrentDesk = desk; IsOpen = true; }
    public void Close() { IsOpen = false; }
    public void DebugSelect(Gear g, Rarity r) { }
    public void DebugTab(int tab) { }
    public Button[] DebugButtons() { return new Button[0]; }
    public void DebugHotbarTake(Gear g, Rarity r, int slot) { }
}
