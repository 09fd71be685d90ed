/*
 * Holds the game's balance rules and keeps the player's held-item and punch actions from firing
 * while building or while a weapon is drawn; the three input hooks also wait while a modal is
 * open. Catalog is a set of stateless static functions. Cost, health and turret numbers come from
 * three-row tables picked by level, and levels past 3 then scale by fixed factors. Turret stats
 * are layered in order: table row, first branch, second split, then level growth and milestone
 * bonuses. Branch codes pack both forks into one int, which BranchCode, FirstOf, SecondOf and
 * BranchKey convert between.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original method. These three input prefixes
    /// let PrimaryInput, SecondaryInput and PunchInput run only when not building, with no weapon
    /// drawn and no modal open.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHolding), "PrimaryInput")]
    internal static class BlockPrimaryWhileBuilding
    {
        private static bool Prefix()
        {
            return !BuildSystem.Building && !Weapons.Drawn && !Hud.ModalOpen;
        }
    }

    /// <summary>
    /// Same gate as the primary input hook, applied to SecondaryInput.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHolding), "SecondaryInput")]
    internal static class BlockSecondaryWhileBuilding
    {
        private static bool Prefix()
        {
            return !BuildSystem.Building && !Weapons.Drawn && !Hud.ModalOpen;
        }
    }

    /// <summary>
    /// Same gate for PunchInput, so no punch starts from input while building, armed or behind a
    /// modal.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPunching), "PunchInput")]
    internal static class BlockPunchWhileBuilding
    {
        private static bool Prefix()
        {
            return !BuildSystem.Building && !Weapons.Drawn && !Hud.ModalOpen;
        }
    }

    [HarmonyPatch(typeof(PlayerPunching), "CanPunch")]
    internal static class NoHeldPunchWhileBuilding
    {
        /// <summary>
        /// While building or with a weapon drawn, writes false into __result and skips the
        /// original, so CanPunch reports false. Otherwise it returns true and the original decides.
        /// Unlike the input hooks, it does not check Hud.ModalOpen.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!BuildSystem.Building && !Weapons.Drawn) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Costs, hit points and turret statistics of every piece type, per level and upgrade branch.</summary>
    public static class Catalog
    {
        /// <summary>
        /// Level at which MuzzleHeight adds the 0.15 m offset.
        /// </summary>
        public const int BranchLevel = 3;
        /// <summary>The level a turret takes its second split within its branch.</summary>
        public const int SplitLevel = 9;
        /// <summary>
        /// Per-level factors past level 3: damage ×1.2, health ×1.15, upgrade cost ×1.5, and range
        /// +0.4 m per level, with the total range bonus capped at 4 m.
        /// </summary>
        public const float BeyondDamage = 1.2f;
        public const float BeyondHp = 1.15f;
        public const float BeyondCost = 1.5f;
        public const float BeyondRange = 0.4f;
        public const float BeyondRangeMax = 4f;
        public const int TypeCount = 13;
        public const float MendCore = 0.5f;

        /// <summary>
        /// Relies on the PieceType declaration order: Gun through Tesla, plus every value from
        /// Flame onward, count as turrets.
        /// </summary>
        public static bool IsTurret(PieceType t)
        {
            return (t >= PieceType.Gun && t <= PieceType.Tesla) || t >= PieceType.Flame;
        }
        /// <summary>
        /// Also order-based: every type from Flame on except Mender needs a blueprint.
        /// </summary>
        public static bool NeedsBlueprint(PieceType t)
        {
            return t >= PieceType.Flame && t != PieceType.Mender;
        }
        public static bool Shoots(PieceType t)
        {
            // Bubble and Mender are turrets that fire nothing, so they are excluded here.
            return IsTurret(t) && t != PieceType.Bubble && t != PieceType.Mender;
        }
        public static bool HasBranches(PieceType t) { return IsTurret(t); }
        /// <summary>Every branching turret splits once more at <see cref="SplitLevel"/> (L10n GunA1 ... MenderB2).</summary>
        public static bool HasSecondBranch(PieceType t) { return HasBranches(t); }

        // A piece's Branch is 0 before the fork, 1 (A) or 2 (B) after it, and after the second split
        // first * 2 + second: 3 = A1, 4 = A2, 5 = B1, 6 = B2.
        public static int BranchCode(int first, int second) { return second > 0 ? first * 2 + second : first; }
        /// <summary>
        /// Inverse of BranchCode for the first fork. Codes up to 2 already are the first fork, and
        /// negatives become 0. Higher codes give (code − 1) / 2, so 3 and 4 map to 1, and 5 and 6
        /// map to 2.
        /// </summary>
        public static int FirstOf(int branch) { return branch <= 2 ? Mathf.Max(0, branch) : (branch - 1) / 2; }
        /// <summary>
        /// Second fork: 0 for codes up to 2, otherwise (code − 1) % 2 + 1, so 3 → 1, 4 → 2, 5 → 1,
        /// 6 → 2.
        /// </summary>
        public static int SecondOf(int branch) { return branch <= 2 ? 0 : (branch - 1) % 2 + 1; }

        /// <summary>Overheal guard tops out at a quarter of the piece's health (L10n MenderB1_d).</summary>
        public static int GuardCap(int maxHp) { return Mathf.RoundToInt(maxHp * 0.25f); }

        /// <summary>Height of the muzzle over the piece: 1.1 m, higher on the branch model (Lv3) and again on the split model (Lv9).</summary>
        public static float MuzzleHeight(PieceType t, int level)
        {
            return 1.1f + (level >= SplitLevel ? 0.3f : level >= BranchLevel ? 0.15f : 0f);
        }

        /// <summary>The overdrive blast reaches 30% of the turret's range, at least 3.6 m and at most 9 m.</summary>
        public static float NovaRadius(float range) { return Mathf.Clamp(range * 0.3f, 3.6f, 9f); }

        /// <summary>
        /// Bosses feel 35% of a turret's tank bonus: ×3 on tanks is ×1.7 on bosses and ×2 is ×1.35
        /// (L10n GunB_d, SniperA_d).
        /// </summary>
        public static float VsBoss(float bossMult) { return 1f + (bossMult - 1f) * 0.35f; }

        /// <summary>
        /// Menders on one target stack strongest first at 100%, 60%, 36%, ... of their shares
        /// (L10n pieceDescMender). Sorts the list it is given.
        /// </summary>
        public static float MendStack(List<float> shares)
        {
            // Descending order puts the strongest share at full weight; the caller's list is
            // reordered in place.
            shares.Sort((a, b) => b.CompareTo(a));
            float sum = 0f, weight = 1f;
            foreach (float share in shares)
            {
                sum += share * weight;
                // Each following share counts at 0.6 of the previous weight. Shares 0.5 and 1.0
                // sort to 1.0, 0.5 and give 1.0 + 0.5 × 0.6 = 1.3. An empty list returns 0.
                weight *= 0.6f;
            }
            return sum;
        }
        /// <summary>
        /// Model name is the type name plus Head, e.g. Gun gives GunHead.
        /// </summary>
        public static string HeadModel(PieceType t) { return t.ToString() + "Head"; }

        /// <summary>
        /// Base price from the switch below, passed through Siege.Money.
        /// </summary>
        public static int BuildCost(PieceType t) { return Siege.Money(BaseCost(t)); }

        private static int BaseCost(PieceType t)
        {
            // Types without a case, Spikes among them, cost 25.
            switch (t)
            {
                case PieceType.Wall: return 10;
                case PieceType.Floor:
                case PieceType.Ramp: return 8;
                case PieceType.Gun: return 50;
                case PieceType.Cannon: return 80;
                case PieceType.Harpoon: return 70;
                case PieceType.Mortar: return 110;
                case PieceType.Tesla: return 90;
                case PieceType.Flame: return 100;
                case PieceType.Sniper: return 120;
                case PieceType.Bubble: return 130;
                case PieceType.Mender: return 120;
                default: return 25;
            }
        }

        // Levels past the third keep growing by a fixed factor each
        public static int Beyond(int level) { return Mathf.Max(0, level - 3); }
        /// <summary>
        /// Raises per to the number of levels past 3. The result is 1 up to level 3; with the 1.2
        /// damage factor it is 1.44 at level 5. The 1e6 cap keeps the products that use it finite
        /// at very high levels.
        /// </summary>
        private static float Grow(float per, int level) { return Mathf.Min(1e6f, Mathf.Pow(per, Beyond(level))); }
        /// <summary>
        /// Maps a level to a row of the three-entry tables: levels 1, 2, 3 give rows 0, 1, 2.
        /// Anything below 1 uses row 0, and anything above 3 uses row 2.
        /// </summary>
        private static int Table(int level) { return Mathf.Clamp(level, 1, 3) - 1; }

        public static int UpgradeCost(PieceType t, int level)
        {
            int step;
            switch (t)
            {
                case PieceType.Wall: step = 15; break;
                case PieceType.Gun: step = 40; break;
                case PieceType.Cannon: step = 60; break;
                case PieceType.Harpoon: step = 50; break;
                case PieceType.Mortar: step = 80; break;
                case PieceType.Tesla: step = 70; break;
                case PieceType.Spikes: step = 15; break;
                case PieceType.Flame: step = 70; break;
                case PieceType.Sniper: step = 80; break;
                case PieceType.Bubble: step = 90; break;
                case PieceType.Mender: step = 80; break;
                default: step = 10; break;
            }
            // Below level 3 the cost rises linearly (Gun: 40, then 80). From level 3 it is step ×
            // 3 times 1.5 per level past 3, so a Gun costs 120 at level 3 and 270 at level 5.
            // Level 0 costs 0. The 1e8 cap keeps the rounded value within int range.
            float cost = level < 3 ? step * level : step * 3 * Mathf.Pow(BeyondCost, level - 3);
            return Siege.Money(Mathf.RoundToInt(Mathf.Min(cost, 1e8f)));
        }

        public static int RepairCost(int hp, int maxHp)
        {
            // One coin per 10 missing hit points, rounded up, and at least 1 even at full health.
            // For example, 195 of 300 hp costs ceil(10.5) = 11 before Siege.Money.
            return Siege.Money(Mathf.Max(1, Mathf.CeilToInt((maxHp - hp) / 10f)));
        }

        public static int MaxHp(PieceType t, int level)
        {
            int row = Table(level);
            int hp;
            switch (t)
            {
                case PieceType.Wall: hp = new[] { 200, 400, 650 }[row]; break;
                case PieceType.Floor:
                case PieceType.Ramp: hp = new[] { 100, 200, 350 }[row]; break;
                case PieceType.Spikes: hp = new[] { 120, 200, 300 }[row]; break;
                // All other types, turrets included, share the 300/450/600 row.
                default: hp = new[] { 300, 450, 600 }[row]; break;
            }
            // Levels past 3 multiply the level-3 value by 1.15 each, so a level-5 wall has 650 ×
            // 1.3225 ≈ 860 hp.
            return Mathf.RoundToInt(Mathf.Min(1e8f, hp * Grow(BeyondHp, level)));
        }

        public static TurretStats Turret(PieceType t, int level, int branch)
        {
            // Starts from the table row for the level, with branch and split already applied.
            // Levels up to 3 return it unchanged.
            TurretStats s = TableTurret(t, level, branch);
            if (Beyond(level) == 0) return s;
            float grow = Grow(BeyondDamage, level);
            s.Damage = Mathf.RoundToInt(Mathf.Min(1e8f, s.Damage * grow));
            // Firing speeds up 3% per level past 3, but the gap between shots never drops below
            // 0.05 s.
            s.Interval = Mathf.Max(0.05f, s.Interval * Mathf.Pow(0.97f, Beyond(level)));
            s.Burn *= grow;
            // Range bonus: level 5 adds 0.8 m, and from level 13 on the bonus stays at 4 m.
            s.Range += Mathf.Min(BeyondRangeMax, BeyondRange * Beyond(level));
            // Shield grows 0.025 per level past 3. It is capped at 0.9 for the BubbleB1 split and
            // at 0.85 for every other branch, and the cap also applies to the table value.
            if (t == PieceType.Bubble) s.Shield = Mathf.Min(BranchKey(t, branch) == "BubbleB1" ? 0.9f : 0.85f, s.Shield + 0.025f * Beyond(level));
            // Worked example, a level-5 Gun with no branch: row 2 gives 13 damage, 0.15 s and 20
            // m. Growth of 1.44 makes that 19 damage, about 0.141 s and 20.8 m, and one milestone
            // raises Targets from 1 to 2.
            int m = Milestones(level);
            switch (t)
            {
                case PieceType.Gun:
                case PieceType.Sniper:
                    s.Targets += m;
                    break;
                case PieceType.Cannon:
                case PieceType.Harpoon:
                case PieceType.Mortar:
                    s.Shots += m;
                    break;
                case PieceType.Tesla:
                    s.Chain += 2 * m;
                    break;
                case PieceType.Flame:
                    // The cone widens 10° per milestone but never past 90°.
                    s.Cone = Mathf.Min(90f, s.Cone + 10f * m);
                    break;
                case PieceType.Bubble:
                case PieceType.Mender:
                    s.Range += 2f * m;
                    break;
            }
            return s;
        }

        /// <summary>
        /// One milestone every five levels, at most three: level 4 → 0, 5 → 1, 10 → 2, 15 and up →
        /// 3.
        /// </summary>
        public static int Milestones(int level) { return Mathf.Min(3, level / 5); }

        private static TurretStats TableTurret(PieceType t, int level, int branch)
        {
            int row = Table(level);
            // Keeps the full code for the second split, while branch is reduced to the first fork
            // for the checks below.
            int split = branch;
            branch = FirstOf(branch);
            // Counts and multipliers start at 1. Fields a case does not set stay 0, so types
            // without a case (walls, floors, ramps, spikes) get zero damage, interval and range.
            TurretStats s = new TurretStats { Shots = 1, Targets = 1, BossMult = 1f, WaterMult = 1f };
            switch (t)
            {
                case PieceType.Gun:
                    s.Damage = new[] { 6, 9, 13 }[row];
                    s.Interval = new[] { 0.25f, 0.2f, 0.15f }[row];
                    s.Range = new[] { 16f, 18f, 20f }[row];
                    if (branch == 1) s.Interval *= 0.5f;
                    if (branch == 2) s.BossMult = 3f;
                    break;
                case PieceType.Cannon:
                    s.Damage = new[] { 25, 40, 60 }[row];
                    s.Interval = new[] { 2f, 1.7f, 1.4f }[row];
                    s.Range = new[] { 18f, 21f, 24f }[row];
                    s.Splash = 3f;
                    if (branch == 1)
                    {
                        s.Splash = 5f;
                        s.Shots = 3;
                        // Three shells at 60% each, so a level-3 cannon fires three shots of 36
                        // instead of one of 60.
                        s.Damage = Mathf.RoundToInt(s.Damage * 0.6f);
                    }
                    if (branch == 2) s.Damage = Mathf.RoundToInt(s.Damage * 2.5f);
                    break;
                case PieceType.Harpoon:
                    s.Damage = new[] { 18, 28, 40 }[row];
                    s.Interval = new[] { 1.6f, 1.4f, 1.2f }[row];
                    s.Range = new[] { 20f, 23f, 26f }[row];
                    s.Pierce = true;
                    s.Slow = 0.35f;
                    s.SlowTime = 2f;
                    if (branch == 1) s.Shots = 3;
                    if (branch == 2)
                    {
                        s.Slow = 0.7f;
                        s.SlowTime = 3.5f;
                    }
                    break;
                case PieceType.Mortar:
                    s.Damage = new[] { 35, 55, 80 }[row];
                    s.Interval = new[] { 3.5f, 3f, 2.6f }[row];
                    s.Range = new[] { 32f, 36f, 40f }[row];
                    s.MinRange = 8f;
                    s.Splash = 4f;
                    if (branch == 1) s.Burn = 12f;
                    if (branch == 2) s.Shots = 3;
                    break;
                case PieceType.Flame:
                    s.Damage = new[] { 6, 9, 13 }[row];
                    s.Interval = new[] { 0.2f, 0.18f, 0.15f }[row];
                    s.Range = new[] { 7f, 8f, 9f }[row];
                    s.Cone = 35f;
                    s.Burn = new[] { 5f, 8f, 12f }[row];
                    if (branch == 1) s.Burn *= 2f;
                    if (branch == 2)
                    {
                        s.Cone = 60f;
                        s.Range += 2f;
                    }
                    break;
                case PieceType.Sniper:
                    s.Damage = new[] { 80, 120, 180 }[row];
                    s.Interval = new[] { 3f, 2.6f, 2.2f }[row];
                    s.Range = new[] { 40f, 45f, 50f }[row];
                    if (branch == 1) s.BossMult = 2f;
                    if (branch == 2) s.Interval *= 0.6f;
                    break;
                case PieceType.Bubble:
                    s.Damage = 0;
                    s.Interval = 1f;
                    s.Range = new[] { 8f, 9f, 10f }[row];
                    s.Shield = new[] { 0.3f, 0.4f, 0.5f }[row];
                    if (branch == 1) s.Range += 4f;
                    if (branch == 2) s.Shield = 0.65f;
                    break;
                case PieceType.Mender:
                    // Heal is a share of the target's health per Interval: 0.8-1.2% a second, the core a quarter of that.
                    s.Heal = new[] { 0.008f, 0.01f, 0.012f }[row];
                    s.Interval = 1f;
                    s.CoreMend = 0.25f;
                    s.Range = new[] { 7f, 8f, 9f }[row];
                    if (branch == 1) s.Range += 4f;
                    if (branch == 2)
                    {
                        s.Heal *= 1.6f;
                        s.Surge = true;
                    }
                    break;
                case PieceType.Tesla:
                    s.Damage = new[] { 14, 22, 33 }[row];
                    s.Interval = new[] { 1.2f, 1f, 0.85f }[row];
                    s.Range = new[] { 11f, 13f, 15f }[row];
                    s.Chain = new[] { 3, 4, 5 }[row];
                    s.WaterMult = 2f;
                    if (branch == 1) s.Chain += 3;
                    if (branch == 2)
                    {
                        s.Damage *= 2;
                        s.Interval *= 1.5f;
                    }
                    break;
            }
            // Split modifiers apply on top of the branch values, so multipliers compound. A
            // level-3 GunA1 waits 0.15 × 0.5 × 0.6 = 0.045 s between shots.
            if (SecondOf(split) > 0) Split(BranchKey(t, split), ref s);
            return s;
        }

        /// <summary>The second split on top of the branch, as its L10n text (key + "_d") tells it.</summary>
        private static void Split(string key, ref TurretStats s)
        {
            // Keys not listed leave the stats unchanged.
            switch (key)
            {
                case "GunA1": s.Interval *= 0.6f; s.Targets += 1; break;
                case "GunA2": s.Interval *= 0.72f; s.Slow = 0.35f; s.SlowTime = 1.5f; s.Damage = Scale(s.Damage, 0.85f); break;
                case "GunB1": s.Pierce = true; s.BossMult *= 2f; s.Damage = Scale(s.Damage, 1.3f); break;
                case "GunB2": s.Damage = Scale(s.Damage, 1.6f); s.Interval *= 1.2f; break;
                case "CannonA1": s.Shots += 2; s.Splash += 1f; s.Damage = Scale(s.Damage, 0.75f); break;
                case "CannonA2": s.Burn = 12f; s.Splash += 1f; break;
                case "CannonB1": s.Damage = Scale(s.Damage, 1.4f); s.Splash += 1.5f; s.Interval *= 1.1f; break;
                case "CannonB2": s.Splash *= 2f; s.Slow = 0.4f; s.SlowTime = 1.2f; s.Damage = Scale(s.Damage, 0.85f); break;
                case "HarpoonA1": s.Shots += 2; s.Damage = Scale(s.Damage, 0.8f); break;
                // Sets Chain outright; harpoon rows leave it 0, so this split is a harpoon's only
                // chain source.
                case "HarpoonA2": s.Chain = 2; break;
                case "HarpoonB1": s.Slow = 0.9f; s.SlowTime = 5f; s.Range += 2f; break;
                case "HarpoonB2": s.Damage = Scale(s.Damage, 1.6f); s.BossMult *= 1.5f; break;
                case "MortarA1": s.Burn *= 2f; s.Splash += 1f; break;
                case "MortarA2": s.Burn *= 1.5f; s.Splash += 2f; s.Interval *= 1.2f; break;
                case "MortarB1": s.Shots += 2; s.Interval *= 0.9f; break;
                case "MortarB2": s.Shots += 1; s.Splash += 2f; s.Damage = Scale(s.Damage, 0.8f); break;
                case "TeslaA1": s.Chain += 4; s.Damage = Scale(s.Damage, 0.85f); break;
                case "TeslaA2": s.WaterMult = 3f; s.Slow = 0.2f; s.SlowTime = 1.5f; s.Chain += 1; break;
                case "TeslaB1": s.Damage = Scale(s.Damage, 1.5f); s.Interval *= 1.1f; break;
                case "TeslaB2": s.Splash = 3f; s.Chain += 2; s.Damage = Scale(s.Damage, 0.8f); break;
                case "FlameA1": s.Burn *= 2f; s.Damage = Scale(s.Damage, 1.2f); break;
                case "FlameA2": s.BossMult = 2.5f; s.Burn *= 1.5f; break;
                case "FlameB1": s.Cone += 15f; s.Range += 2f; s.Burn *= 1.2f; break;
                case "FlameB2": s.Slow = 0.4f; s.SlowTime = 2f; s.Burn *= 0.8f; break;
                case "SniperA1": s.BossMult *= 3f; s.Damage = Scale(s.Damage, 1.2f); break;
                case "SniperA2": s.Pierce = true; s.Range += 8f; s.Damage = Scale(s.Damage, 1.1f); break;
                case "SniperB1": s.Interval *= 0.55f; break;
                case "SniperB2": s.Damage = Scale(s.Damage, 1.5f); s.Interval *= 1.2f; break;
                case "BubbleA1": s.Range += 3f; s.Shield += 0.1f; break;
                case "BubbleA2": s.Shield += 0.15f; s.Range += 1f; break;
                // BubbleB1 caps its own shield at 0.9 here, the same cap Turret applies to it when
                // levels grow.
                case "BubbleB1": s.Shield = Mathf.Min(0.9f, s.Shield + 0.2f); break;
                case "BubbleB2": s.Range += 2f; s.Shield += 0.1f; break;
                case "MenderA1": s.Range += 4f; s.Heal *= 1.3f; break;
                // CoreMend triples from the 0.25 default to 0.75.
                case "MenderA2": s.Range += 2f; s.Heal *= 1.5f; s.CoreMend *= 3f; break;
                case "MenderB1": s.Heal *= 1.4f; s.Overheal = true; break;
                case "MenderB2": s.Interval *= 0.8f; s.Range += 2f; s.Cleanse = true; break;
            }
        }

        /// <summary>
        /// Rounds scaled damage to an int, e.g. 60 × 0.75 = 45.
        /// </summary>
        private static int Scale(int damage, float by) { return Mathf.RoundToInt(damage * by); }

        /// <summary>The L10n key of a branch: type + A or B, + 1 or 2 after the second split (GunA, GunA1).</summary>
        public static string BranchKey(PieceType t, int branch)
        {
            // Code 0 has no fork yet, so there is no key.
            if (branch == 0) return null;
            int second = SecondOf(branch);
            // A first fork of 1 gives A and any other value gives B. For a Gun, code 4 gives GunA2
            // and code 2 gives GunB.
            return t.ToString() + (FirstOf(branch) == 1 ? "A" : "B") + (second > 0 ? second.ToString() : "");
        }

        /// <summary>
        /// Only positive codes are looked up; 0 and negative codes give an empty string.
        /// </summary>
        public static string BranchName(PieceType t, int branch) { return branch > 0 ? L10n.T(BranchKey(t, branch)) : ""; }

        public static Vector3 Size(PieceType t)
        {
            // Every type without a case shares a 1.6 m cube.
            switch (t)
            {
                case PieceType.Wall: return new Vector3(3f, 3f, 0.3f);
                case PieceType.Floor: return new Vector3(3f, 0.3f, 3f);
                case PieceType.Ramp: return new Vector3(3f, 0.3f, 4.2426f);
                case PieceType.Spikes: return new Vector3(3f, 0.15f, 3f);
                default: return new Vector3(1.6f, 1.6f, 1.6f);
            }
        }

        public static int SpikeDamage(int level)
        {
            // Same table-then-growth scheme as health, but using the damage factor: level-5 spikes
            // deal 11 × 1.44 ≈ 16.
            return Mathf.RoundToInt(Mathf.Min(1e8f, new[] { 4, 7, 11 }[Table(level)] * Grow(BeyondDamage, level)));
        }

        public static string Stars(int level, string dim = "#FFFFFF40")
        {
            // Up to three filled stars, the rest of the three in the dim color, then +n for levels
            // past 3. Level 2 gives two stars and one dim star; level 5 gives three stars and +2.
            // Level must not be negative, because new string with a negative count throws.
            return new string('★', Mathf.Min(level, 3))
                + (level < 3 ? "<color=" + dim + ">" + new string('★', 3 - level) + "</color>" : "")
                + (Beyond(level) > 0 ? string.Format("<size=85%>+{0}</size>", Beyond(level)) : "");
        }

        /// <summary>
        /// A struct: each call to Turret builds and returns its own copy, and Split edits that copy
        /// through ref.
        /// </summary>
        public struct TurretStats
        {
            public int Damage;
            public float Interval;
            public float Range;
            public float MinRange;
            public float Splash;
            public int Chain;
            public int Shots;
            public int Targets;
            public bool Pierce;
            public float Slow;
            public float SlowTime;
            public float Burn;
            public float BossMult;
            public float WaterMult;
            public float Cone;
            public float Shield;
            public float Heal;        // share of the target's max HP mended per Interval
            public bool Surge;        // mends twice as much on targets under 30% health
            public bool Overheal;     // mending past full health builds guard up to GuardCap
            public bool Cleanse;      // frees turrets a boss silenced
            public float CoreMend;    // the core gets this part of the mender's share
        }
    }
}
