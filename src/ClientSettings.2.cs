/*
 * Keeps an ordered list of named on/off settings, each pairing a getter with a setter, so callers
 * can read and flip them by key. Bind must run first: it creates the reduced-effects entry and
 * registers damage numbers, then reduced effects. The damage-numbers setter saves the choice,
 * applies it and mirrors it onto a HUD toggle found by reflection.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo
{
    public static class ClientSettings
    {
        public struct Row { public string Key; public Func<bool> On; public Action<bool> Set; }
        public static readonly List<Row> Rows = new List<Row>();

        public static ConfigEntry<bool> ReducedEffects;
        /// <summary>
        /// Stays false until Bind creates the entry, so it can be read before config loads.
        /// </summary>
        public static bool Reduced => ReducedEffects != null && ReducedEffects.Value;

        public static void Add(string key, Func<bool> on, Action<bool> set)
            => Rows.Add(new Row { Key = key, On = on, Set = set });

        public static void Add(string key, ConfigEntry<bool> entry)
            => Add(key, () => entry.Value, v =>
            {
                entry.Value = v;
            });

        public static void Bind(ConfigFile config)
        {
            ReducedEffects = config.Bind("Display", "ReducedEffects", false,
                "This screen only: fewer particles, shorter gas clouds and fewer leftover effects (for lag in the late waves).");

            Add("setDamageNumbers", () => DecalManager.UseDamageNumbers, DamageNumbers);
            Add("setReducedFx", ReducedEffects);
        }

        static void DamageNumbers(bool on)
        {
            PlayerPrefs.SetInt("DamageNumbers", on ? 1 : 0);
            DecalManager.ToggleDamageNumbers(on);
            // Keep the HUD toggle in step.
            try
            {
                // If the instance or either field is missing, syncing is skipped, and the empty
                // catch keeps reflection errors from undoing the change.
                var inst = AccessTools.Field(typeof(ButtonManager),
                    "_instance")?.GetValue(null);
                if (inst != null)
                {
                    var toggle = AccessTools.Field(typeof(ButtonManager), "_damageNumbersToggle")
                        ?.GetValue(inst) as Toggle;
                    // Updating without notify keeps the toggle's own change handler from firing
                    // again.
                    if (toggle != null)
                        toggle.SetIsOnWithoutNotify(on);
                }
            }
            catch (Exception) { }
        }
    }
}
