/*
 * Holds a Gear and a Rarity as public fields on whatever GameObject carries it; with no methods,
 * it only stores data for other code.
 */
using UnityEngine;
using BepInEx;
using HarmonyLib;
using FishNet;
using System;
using FishNet.Object;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;
using FishNet.Connection;
using FishNet.Managing;
using System.Security.Cryptography;
using FishNet.Transporting;
using Object = UnityEngine.Object;

namespace BranoVo
{
    public class FortressWeaponItem : MonoBehaviour
    {
        public Gear Gear;
        public Rarity Rarity;
    }
}
