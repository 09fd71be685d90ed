/*
 * Holds a list of settings rows, each a key with a getter and setter delegate, and fills it in
 * Bind with one game setting and three BepInEx config options. Config-backed rows read and write
 * the ConfigEntry directly, so toggling such a row changes the stored config value. Bind must run
 * before Reduced can report true.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo
{
    // Extra rows for the game's own Settings screen plus three
    // fortress-only config options.
    public static class ClientSettings
    {
        /// <summary>
        /// Key is the name the row is registered under, On reads the current state and Set applies
        /// a new one.
        /// </summary>
        public struct Row
        {
            public string Key;
            public Func<bool> On;
            public Action<bool> Set;
        }

        public static readonly List<Row> Rows = new List<Row>();

        public static ConfigEntry<bool> ReducedEffects;
        public static ConfigEntry<bool> AutoEatHungry;
        public static ConfigEntry<bool> AutoEatLowHealth;

        /// <summary>
        /// False until Bind has created the entry.
        /// </summary>
        public static bool Reduced => ReducedEffects != null && ReducedEffects.Value;

        public static void Add(string key, Func<bool> on, Action<bool> set)
        {
            Rows.Add(new Row { Key = key, On = on, Set = set });
        }

        public static void Add(string key, ConfigEntry<bool> entry)
        {
            // Wraps the entry in delegates, so reading or setting the row goes straight to the
            // config value.
            Add(key, () => entry.Value, v => entry.Value = v);
        }

        public static void Bind(ConfigFile config)
        {
            ReducedEffects = config.Bind("Display", "ReducedEffects", false,
                "This screen only: fewer particles, shorter gas clouds and " +
                "fewer leftover effects (for lag in the late waves).");
            AutoEatHungry = config.Bind("Food", "AutoEatWhenHungry", true,
                "Eat a belt grilled fish when hunger is below 10%.");
            AutoEatLowHealth = config.Bind("Food", "AutoEatBelow50Health", false,
                "Eat a belt grilled fish when health is below 50%.");
            // Game's own damage-number setting, driven through the
            // settings' own logic
            Add("setDamageNumbers", () => DecalManager.UseDamageNumbers, DamageNumbers);

            // Rows keep insertion order, so the damage-number row comes first, then these three
            // config rows.
            Add("setReducedFx", ReducedEffects);
            Add("setAutoEatHungry", AutoEatHungry);
            Add("setAutoEatLowHealth", AutoEatLowHealth);
        }

        private static void DamageNumbers(bool on)
        {
            PlayerPrefs.SetInt("DamageNumbers", on ? 1 : 0);
            DecalManager.ToggleDamageNumbers(on);
            // Keep the game row in sync if the settings screen is open right now
            try
            {
                // Reads the settings screen's private singleton and its toggle by reflection; a
                // null at either step leaves the toggle untouched, and reflection errors are
                // swallowed because the preference and decal state are already applied above.
                var inst = AccessTools.Field(typeof(ButtonManager), "_instance")?.GetValue(null);
                var row = inst == null ? null
                    : AccessTools.Field(typeof(ButtonManager), "_damageNumbersToggle")
                        ?.GetValue(inst) as Toggle;
                // The Unity null check also skips a destroyed toggle, and SetIsOnWithoutNotify
                // updates the visible state without invoking the toggle's change listeners.
                if (row && row != null) row.SetIsOnWithoutNotify(on);
            }
            catch (Exception) { }
        }
    }
}
