/*
 * Answers gear-effect queries from Loot's Vault. Fortress values and legendary flags are cached
 * and cleared by Fresh when the frame number or Vault instance changes; personal values are read
 * on each call. It also throttles proc effects per gear, discounts build costs by ToolBelt and
 * raises wood HP by Rebar.
 */
using System.Collections.Generic;
using System.Linq;

namespace BranoVo
{
    public static class Perks
    {
        private static int _frame = -1;
        private static VaultData _of;
        private static readonly Dictionary<Gear, float> TeamNow = new Dictionary<Gear, float>();
        private static readonly Dictionary<Gear, bool> LegendNow = new Dictionary<Gear, bool>();
        private static readonly Dictionary<Gear, float> LastProc = new Dictionary<Gear, float>();

        private static VaultData V => Loot.Instance ? Loot.Instance.Vault : null;

        private static void Fresh()
        {
            var v = V;
            // Cached answers hold only within one frame and for the same Vault object.
            if (UnityEngine.Time.frameCount == _frame && ReferenceEquals(v, _of)) return;
            _frame = UnityEngine.Time.frameCount;
            _of = v;
            TeamNow.Clear();
            LegendNow.Clear();
        }

        /// <summary>要塞（Team）の値。毎回走査せず、フレーム単位で引く</summary>
        public static float Team(Gear g)
        {
            Fresh();
            // With no Vault the value 0 is cached for the rest of the frame.
            if (!TeamNow.TryGetValue(g, out var v)) TeamNow[g] = v = V?.FortressValue(g) ?? 0f;
            return v;
        }

        public static float Of(Player p, Gear g)
            => p && V != null ? V.PersonalValue(Loot.KeyOf(p), g) : 0f;
        public static float Of(int playerObjectId, Gear g)
        {
            // An unknown id gives a null player, so the result is 0 or false.
            var p = PlayerManager.Players.FirstOrDefault(x => x && x.ObjectId == playerObjectId);
            return Of(p, g);
        }

        public static bool TeamLegend(Gear g)
        {
            Fresh();
            if (!LegendNow.TryGetValue(g, out var v)) LegendNow[g] = v = V != null && V.Fortress.Any(f => f.Item1 == g && f.Item2 == Rarity.Legendary);
            return v;
        }

        public static bool Legend(Player p, Gear g)
            => p && V != null && V.Personal.TryGetValue(Loot.KeyOf(p), out var l) && l.Any(x => x.Item1 == g && x.Item2 == Rarity.Legendary);
        public static bool Legend(int playerObjectId, Gear g)
        {
            var p = PlayerManager.Players.FirstOrDefault(x => x && x.ObjectId == playerObjectId);
            return Legend(p, g);
        }

        public static void Proc(Gear g, UnityEngine.Vector3 at)
        {
            // At most one effect per gear each second, shared across all players.
            if (LastProc.TryGetValue(g, out var t) && UnityEngine.Time.time - t < 1f) return;
            LastProc[g] = UnityEngine.Time.time;
            Fx.Send(FxKind.Proc, at, at, 0, (byte)g);
        }

        public static int Cost(int baseCost, Player builder)
            => Discount(baseCost, Of(builder, Gear.ToolBelt));
        /// <summary>
        /// Reads ClientVault here, unlike Cost, which goes through Vault.
        /// </summary>
        public static int MyCost(int baseCost)
            => Discount(baseCost, Player.LocalPlayer && Loot.Instance ? Loot.Instance.ClientVault.PersonalValue(Loot.KeyOf(Player.LocalPlayer), Gear.ToolBelt) : 0f);

        /// <summary>
        /// 25 at 0.3 off gives ceil(17.5) = 18; the result never drops below 1, and off ≤ 0 leaves
        /// the cost unchanged.
        /// </summary>
        private static int Discount(int c, float off) => off <= 0 ? c : UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(c * (1f - off)));

        /// <summary>木材だけが補正の対象</summary>
        public static int MaxHp(PieceType t, int level)
        {
            if (t != PieceType.Wood) return Catalog.MaxHp(t, level);
            // 200 HP with a Rebar value of 0.15 rounds to 230.
            return UnityEngine.Mathf.RoundToInt(Catalog.MaxHp(t, level) * (1 + Team(Gear.Rebar)));
        }
    }
}
