/*
 * Gear-derived numbers for the rest of the mod, read from the vault on Loot.Instance:
 * Fortress-wide values, a player's personal values, legendary checks, and build, tower upgrade and
 * repair prices. Team and TeamLegend cache their answers per gear, and Fresh empties both caches
 * whenever the frame number or the vault object changes. Server prices read that vault, while
 * MyCost, MyTowerUpgradeCost and a client's Repair read ClientVault. Proc throttles effect
 * messages to one a second per gear.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Connection;

namespace BranoVo;

/// <summary>Numbers that come from gear. Ask here. Everything reads through here so rebalancing is one file.</summary>
public static class Perks
{
    /// <summary>
    /// Frame and vault the caches were filled for; -1 matches no frame, so the first call always
    /// clears them.
    /// </summary>
    private static int _frame = -1;
    private static VaultData _of;
    // Answers are cached per gear and cleared once a frame, or sooner when
    // the vault itself changes, so repeated questions in the same frame are
    // answered from here instead of walking the Fortress again.
    private static readonly Dictionary<Gear, float> TeamNow = new Dictionary<Gear, float>();
    private static readonly Dictionary<Gear, bool> LegendNow = new Dictionary<Gear, bool>();
    /// <summary>
    /// Null whenever Loot.Instance is missing, so every reader below falls back to 0, false or the
    /// unchanged price.
    /// </summary>
    private static VaultData V => Loot.Instance ? Loot.Instance.Vault : null;

    private static void Fresh()
    {
        var v = V;
        if (Time.frameCount == _frame && v == _of) return;
        _frame = Time.frameCount; _of = v;
        TeamNow.Clear(); LegendNow.Clear();
    }

    /// <summary>What this gear gives the whole Fortress.</summary>
    public static float Team(Gear g)
    {
        Fresh();
        // A missing vault caches 0 too, and that answer stays until the next frame or until a
        // vault appears.
        if (!TeamNow.TryGetValue(g, out var n)) TeamNow[g] = n = V?.FortressValue(g) ?? 0f;
        return n;
    }

    /// <summary>What this gear gives the player who owns it.</summary>
    public static float Of(Player p, Gear g) => p ? V?.PersonalValue(Loot.KeyOf(p), g) ?? 0f : 0f;
    /// <summary>
    /// No live player with that ObjectId gives null, which the overload above turns into 0.
    /// </summary>
    public static float Of(int playerObjectId, Gear g) =>
        Of(PlayerManager.Players.FirstOrDefault(x => x && x.ObjectId == playerObjectId), g);

    /// <summary>Whether the Fortress holds this gear at legendary rarity.</summary>
    public static bool TeamLegend(Gear g)
    {
        Fresh();
        if (!LegendNow.TryGetValue(g, out var v)) LegendNow[g] = v = HasLegend(g);
        return v;
    }
    private static bool HasLegend(Gear g) =>
        V != null && V.Fortress.Any(f => f.Item1 == g && f.Item2 == Rarity.Legendary);
    public static bool Legend(Player p, Gear g) =>
        p && V != null && V.Personal.TryGetValue(Loot.KeyOf(p), out var l) && l.Any(x => x.Item1 == g && x.Item2 == Rarity.Legendary);
    public static bool Legend(int playerObjectId, Gear g) =>
        Legend(PlayerManager.Players.FirstOrDefault(x => x && x.ObjectId == playerObjectId), g);

    private static readonly Dictionary<Gear, float> LastProc = new Dictionary<Gear, float>();

    /// <summary>Once every second an effect can fire, or it chatters.</summary>
    public static void Proc(Gear g, Vector3 at)
    {
        // One timestamp per gear, whatever the position: fired at 10.0, a call at 10.6 is dropped
        // and one at 11.0 goes out.
        if (LastProc.TryGetValue(g, out var t) && Time.time - t < 1f) return;
        LastProc[g] = Time.time;
        Fx.Send(FxKind.Proc, at, at, 0, (byte)g);
    }

    /// <summary>Building cost after the builder's own gear discount, capped.</summary>
    public static int Cost(int baseCost, Player builder) => Discount(baseCost, Of(builder, Gear.ToolBelt));
    /// <summary>The same, for what the player is seeing. Server code talks to Cost.</summary>
    public static int MyCost(int baseCost) =>
        Discount(baseCost, Player.LocalPlayer && Loot.Instance ? Loot.Instance.ClientVault.PersonalValue(Loot.KeyOf(Player.LocalPlayer), Gear.ToolBelt) : 0f);

    /// <summary>Knockback multiplier from the vault that counts; 1 without one.</summary>
    public static float Knockback => V?.KnockbackMult ?? 1f;

    /// <summary>Tower upgrades take the builder's discount, then the vault's
    /// tower discount on top.</summary>
    public static int TowerUpgradeCost(int baseCost, Player builder) => Discount(Cost(baseCost, builder), V != null ? 1f - V.TowerDiscount : 0f);
    /// <summary>
    /// Same steps as TowerUpgradeCost, but on ClientVault. Passing 1 - TowerDiscount as the share
    /// off multiplies the price by TowerDiscount: 10 at 0.8 becomes ceil(8) = 8, and a
    /// TowerDiscount of 1 or more leaves the price as it is.
    /// </summary>
    public static int MyTowerUpgradeCost(int baseCost)
    {
        var scaled = MyCost(baseCost);
        var v = Loot.Instance ? Loot.Instance.ClientVault : null;
        return Discount(scaled, v != null ? 1f - v.TowerDiscount : 0f);
    }
    /// <summary>
    /// Rounds up and never goes below 1: 10 with 0.25 off is ceil(7.5) = 8, and 1.0 or more off
    /// still costs 1. Zero or negative off returns the price untouched rather than raising it.
    /// </summary>
    private static int Discount(int c, float off) =>
        off > 0f ? Mathf.Max(1, Mathf.CeilToInt(c * (1f - Mathf.Clamp01(off)))) : c;

    /// <summary>Rebar for walls, Plating for turrets. One place, so the
    /// field, the base, and the HUD can never disagree.</summary>
    public static int MaxHp(PieceType t, int level) =>
        t == PieceType.Wall ? Mathf.RoundToInt(Catalog.MaxHp(t, level) * (1f + Team(Gear.Rebar)))
        : Catalog.IsTurret(t) ? Mathf.RoundToInt(Catalog.MaxHp(t, level) * (1f + Team(Gear.Plating)))
        : Catalog.MaxHp(t, level);
    /// <summary>What a repair costs: the server reads the vault that counts,
    /// a client the one it last heard.</summary>
    public static int Repair(int cost)
    {
        var v = InstanceFinder.IsServerStarted ? V : Loot.Instance ? Loot.Instance.ClientVault : null;
        // The RepairKit Fortress value is used directly as the share off: a cost of 20 at 0.3
        // becomes 14.
        return Discount(cost, v != null ? v.FortressValue(Gear.RepairKit) : 0f);
    }
}
