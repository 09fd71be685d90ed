using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    [HarmonyPatch(typeof(PlayerHolding), "PrimaryInput")]
    internal static class BlockPrimaryWhileBuilding
    {
        private static bool Prefix()
        {
            return !BuildSystem.Building && !Weapons.Drawn && !Hud.ModalOpen;
        }
    }

    [HarmonyPatch(typeof(PlayerHolding), "SecondaryInput")]
    internal static class BlockSecondaryWhileBuilding
    {
        private static bool Prefix()
        {
            return !BuildSystem.Building && !Weapons.Drawn && !Hud.ModalOpen;
        }
    }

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
        public const int BranchLevel = 3;
        public const float BeyondDamage = 1.2f;
        public const float BeyondHp = 1.15f;
        public const float BeyondCost = 1.5f;
        public const float BeyondRange = 0.4f;
        public const float BeyondRangeMax = 4f;
        public const int TypeCount = 13;
        public const float MendCore = 0.5f;

        public static bool IsTurret(PieceType t)
        {
            return (t >= PieceType.Gun && t <= PieceType.Tesla) || t >= PieceType.Flame;
        }
        public static bool NeedsBlueprint(PieceType t)
        {
            return t >= PieceType.Flame && t != PieceType.Mender;
        }
        public static bool Shoots(PieceType t)
        {
            return IsTurret(t) && t != PieceType.Bubble && t != PieceType.Mender;
        }
        public static bool HasBranches(PieceType t) { return IsTurret(t); }
        public static string HeadModel(PieceType t) { return t.ToString() + "Head"; }

        public static int BuildCost(PieceType t) { return Siege.Money(BaseCost(t)); }

        private static int BaseCost(PieceType t)
        {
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
        private static float Grow(float per, int level) { return Mathf.Min(1e6f, Mathf.Pow(per, Beyond(level))); }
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
            float cost = level < 3 ? step * level : step * 3 * Mathf.Pow(BeyondCost, level - 3);
            return Siege.Money(Mathf.RoundToInt(Mathf.Min(cost, 1e8f)));
        }

        public static int RepairCost(int hp, int maxHp)
        {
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
                default: hp = new[] { 300, 450, 600 }[row]; break;
            }
            return Mathf.RoundToInt(Mathf.Min(1e8f, hp * Grow(BeyondHp, level)));
        }

        public static TurretStats Turret(PieceType t, int level, int branch)
        {
            TurretStats s = TableTurret(t, level, branch);
            if (Beyond(level) == 0) return s;
            float grow = Grow(BeyondDamage, level);
            s.Damage = Mathf.RoundToInt(Mathf.Min(1e8f, s.Damage * grow));
            s.Interval = Mathf.Max(0.05f, s.Interval * Mathf.Pow(0.97f, Beyond(level)));
            s.Burn *= grow;
            s.Range += Mathf.Min(BeyondRangeMax, BeyondRange * Beyond(level));
            if (t == PieceType.Bubble) s.Shield = Mathf.Min(0.85f, s.Shield + 0.025f * Beyond(level));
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
                    s.Cone = Mathf.Min(90f, s.Cone + 10f * m);
                    break;
                case PieceType.Bubble:
                case PieceType.Mender:
                    s.Range += 2f * m;
                    break;
            }
            return s;
        }

        public static int Milestones(int level) { return Mathf.Min(3, level / 5); }

        private static TurretStats TableTurret(PieceType t, int level, int branch)
        {
            int row = Table(level);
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
                    s.Damage = new[] { 5, 8, 12 }[row];
                    s.Interval = 1f;
                    s.Range = new[] { 7f, 8f, 9f }[row];
                    if (branch == 1) s.Range += 4f;
                    if (branch == 2) s.Damage *= 2;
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
            return s;
        }

        public static string BranchKey(PieceType t, int branch)
        {
            if (branch == 0) return null;
            return t.ToString() + (branch == 1 ? "A" : "B");
        }

        public static Vector3 Size(PieceType t)
        {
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
            return Mathf.RoundToInt(Mathf.Min(1e8f, new[] { 4, 7, 11 }[Table(level)] * Grow(BeyondDamage, level)));
        }

        public static string Stars(int level, string dim = "#FFFFFF40")
        {
            return new string('★', Mathf.Min(level, 3))
                + (level < 3 ? "<color=" + dim + ">" + new string('★', 3 - level) + "</color>" : "")
                + (Beyond(level) > 0 ? string.Format("<size=85%>+{0}</size>", Beyond(level)) : "");
        }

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
        }
    }
}
