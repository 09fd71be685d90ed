/*
 * Holds the shared vault and progression state in public collections and counters, derives
 * multipliers and slot limits from them, and changes them through methods such as Apply, MergeAll
 * and SellAll that check a request before acting. Apply returns false and leaves every field
 * untouched whenever a test fails, so one call serves a local button and the host re-checking a
 * guest's request. Write turns the state into one space-separated line per fact, and Read parses
 * that text back, keeping lines it cannot handle in Unknown so that a later Write emits them
 * again. After parsing, Read also moves weapon enhance levels into power mods, prices a missing
 * spent-soul total from the levels, and shifts old mod rows to a new track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    /// Fortress Vault + upgrade tree wallet as line-readable data. The roster/tree UI asks `Apply`
    /// "can this happen?" before it mutates anything, rather than carrying its own copy of the rules.
    public class VaultData
    {
        /// <summary>
        /// Key is gear, colour and stars, value the copies in stock. AddStar, the only writer in
        /// this class, removes a key whose count falls to zero or below, so stored counts stay
        /// positive.
        /// </summary>
        public readonly Dictionary<GearKey, int> Owned = new Dictionary<GearKey, int>(); // stock at large
        /// <summary>
        /// Equipped copies are not counted in Owned: EquipFortress moves one unit out of Owned into
        /// this list and UnequipFortress moves it back. SlotsOf(0) caps the length when equipping.
        /// </summary>
        public readonly List<GearKey> Fortress = new List<GearKey>();                    // shared passives on the rig
        /// <summary>
        /// One list per player id, created on first use by Slots. When equipping, only entries of
        /// the same slot kind count against SlotsOf for that kind.
        /// </summary>
        public readonly Dictionary<ulong, List<GearKey>> Personal = new Dictionary<ulong, List<GearKey>>();
        public readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        public readonly HashSet<PieceType> Unlocked = new HashSet<PieceType>();
        public int Scales;
        /// <summary>
        /// Keyed by gear alone, so one level covers every legendary copy of that gear at any star.
        /// Read moves any weapon entries into Mods.
        /// </summary>
        public readonly Dictionary<Gear, int> Enhance = new Dictionary<Gear, int>(); // legendary gear +10%/level, max 5
        /// <summary>
        /// ModTotal reads tracks 0 to 3. Track 0 feeds the power multiplier in WeaponValue and
        /// track 1 the time multiplier in EffectFor.
        /// </summary>
        public readonly Dictionary<(ulong player, Gear gun, int track), int> Mods = new Dictionary<(ulong, Gear, int), int>(); // per player, weapon and track
        /// <summary>
        /// Gears whose track 2 mod rows Read moves to track 3 when the data's modv is below 2.
        /// </summary>
        private static readonly Gear[] RangeTraits = { Gear.Boomerang, Gear.Conch, Gear.WaterCannon, Gear.Absorber };
        public int Best; public int Souls;                 // best run / unspent souls
        public int SoulDmg; public int SoulCrit;           // +15% gun damage/level, +2% crit/level
        public int SoulCoins; public int SoulScales;       // sell-all bonus +10%/level, Scale bonus +15%/level
        public int SoulCore;                               // +15% cores restored per level
        public int SoulDiscount;                           // -10%/level off new towers, 90% at level 1
        public int SoulTurretDmg; public int SoulKnock; public int SoulHealth; // +10%/lvl, +25%/lvl, +10% less/lvl
        public int SoulsSpent;
        public int Helpers;
        public int HelperSpeed;
        public int HelperLoad;
        public bool Oven;
        /// <summary>
        /// Written as the modv line. Read treats data without that line as version 1.
        /// </summary>
        public const int ModVersion = 2;
        /// <summary>
        /// Read counts these ids as known players when it turns weapon enhance levels into mods.
        /// </summary>
        public readonly HashSet<ulong> Starter = new HashSet<ulong>();
        public readonly Dictionary<Expansion, int> Bought = new Dictionary<Expansion, int>();
        /// <summary>
        /// Write adds a names count by splitting on '、'. Read skips that column and keeps the rest
        /// of the line as the names.
        /// </summary>
        public readonly List<(string vm, string names)> Wins = new List<(string, string)>();
        /// <summary>
        /// Filled only by Read and written back only in the host copy, after all known lines.
        /// </summary>
        public readonly List<string> Unknown = new List<string>();
        public readonly List<StoredItem> Items = new List<StoredItem>();          // loose pile, host to clients
        /// <summary>
        /// AddItem and TakeItem keep this in step with Items. A client copy gets only these counts
        /// through itemn lines, so its Items can be empty while ItemCount is not.
        /// </summary>
        public readonly Dictionary<byte, int> ItemCount = new Dictionary<byte, int>(); // node-stack sizes, every machine
        public readonly Dictionary<ulong, StoredItem> Absorbed = new Dictionary<ulong, StoredItem>(); // each player's in-limbo item

        /// <summary>
        /// Compounds 15% per level: SoulDmg 2 gives 1.15² = 1.3225. Negative levels clamp to 0, so
        /// the result never drops below 1.
        /// </summary>
        public float DamageMult => Mathf.Pow(1.15f, Mathf.Max(0, SoulDmg));
        /// <summary>
        /// Adds 2% per level, capped at 1, so level 50 reaches certainty.
        /// </summary>
        public float CritChance => Mathf.Min(1f, 0.02f * Mathf.Max(0, SoulCrit));
        public float ScaleMult => Mathf.Pow(1.15f, Mathf.Max(0, SoulScales));

        public float CoreMult => Mathf.Pow(1.15f, Mathf.Max(0, SoulCore));
        public float TowerDiscount => DiscountAt(SoulDiscount);
        /// <summary>
        /// The price factor is 0.9 to the power of the level, floored at 0.1. Level 1 gives 0.9 and
        /// level 3 gives 0.729. The floor takes over at level 22, since 0.9²² ≈ 0.098.
        /// </summary>
        public static float DiscountAt(int lvl) => Mathf.Max(0.1f, Mathf.Pow(0.9f, Mathf.Max(0, lvl)));
        public float TurretDamageMult => Mathf.Pow(1.1f, Mathf.Max(0, SoulTurretDmg));
        /// <summary>
        /// Linear rather than compounding: level 2 gives 1.5.
        /// </summary>
        public float KnockbackMult => 1f + 0.25f * Mathf.Max(0, SoulKnock);
        /// <summary>
        /// Level 5 gives 1/1.5 ≈ 0.667. It keeps shrinking with level but never reaches zero.
        /// </summary>
        public float HealthTakenMult => 1f / (1f + 0.1f * Mathf.Max(0, SoulHealth));
        public float SettleMult => 1f + 0.1f * Mathf.Max(0, SoulCoins);

        /// Refunds the tree in full: every spent soul comes back and every level drops to zero.
        public int ResetTree()
        {
            // The refund is SoulsSpent as recorded. For data without a soulspent line, Read fills
            // it from OldTreePrice, so a reset still returns what the levels cost.
            int back = SoulsSpent;
            Souls += back;
            // The chained assignment zeroes the nine branch levels and SoulsSpent together. Best,
            // helpers and unspent Souls are left as they are, apart from the refund.
            SoulsSpent = SoulDmg = SoulCrit = SoulCoins = SoulScales = SoulCore = SoulDiscount =
                SoulTurretDmg = SoulKnock = SoulHealth = 0;
            return back;
        }

        /// What the current tree levels cost. A desk from an older build carries no `soulspent`
        /// line, so its spent souls are priced from the levels it holds.
        int OldTreePrice()
        {
            // One base price per branch index 0 to 8. Level i of a branch costs base × 1.15^i,
            // rounded. For example, a branch with base 5 at two levels costs 5 + round(5.75) = 11.
            int[] cost = { 10, 5, 5, 8, 8, 12, 8, 12, 12 };
            int total = 0;
            // Branch levels come from Loot.SoulLevel by index, so this bound must match the length
            // of the cost array.
            for (int b = 0; b < 9; b++)
                for (int i = 0; i < Loot.SoulLevel(this, b); i++)
                    total += Mathf.RoundToInt(cost[b] * Mathf.Pow(1.15f, i));
            return total;
        }

        /// What `Bought` holds is a level, not a count, so every derived number and every check reads here.
        public int BoughtOf(Expansion e) => Bought.TryGetValue(e, out int n) ? n : 0;

        /// <summary>
        /// Kind 1 (personal) starts at 2 slots and kind 0 (team) at 4, each plus its bought
        /// expansion level. Other kinds take their count from GearCatalog.
        /// </summary>
        public int SlotsOf(int kind) => kind == 1 ? 2 + BoughtOf(Expansion.PersonalSlot)
            : kind == 0 ? 4 + BoughtOf(Expansion.TeamSlot) : GearCatalog.SlotsOf(kind);
        /// <summary>
        /// Two Storage levels give 60 + 30 = 90 slots.
        /// </summary>
        public int StorageSlots => 60 + 15 * BoughtOf(Expansion.Storage);
        /// <summary>
        /// Ceiling division into stacks of 50: 1 to 50 items take 1 slot, 51 take 2, and 0 take
        /// none.
        /// </summary>
        static int Stacks(int n) => (n + 50 - 1) / 50;
        /// One slot per gear and colour, whatever its stars and count, plus one per item stack.
        public int SlotsUsed => Owned.Keys.Select(k => (k.G, k.R)).Distinct().Count() + ItemCount.Values.Sum(Stacks);
        /// <summary>
        /// Full once usage reaches capacity. For example, 58 gear groups plus 120 of one item (3
        /// stacks) uses 61 of 60 slots.
        /// </summary>
        public bool VaultFull => SlotsUsed >= StorageSlots;

        bool HasGroup(Gear g, Rarity r) => Owned.Keys.Any(k => k.G == g && k.R == r);
        /// <summary>
        /// A copy whose gear and colour group already exists needs no new slot, so it fits even in
        /// a full vault.
        /// </summary>
        public bool Fits(Gear g, Rarity r, int stars = 0) => HasGroup(g, r) || !VaultFull;
        /// <summary>
        /// A count that is not a multiple of 50 leaves room in the last stack: 49 fits anywhere,
        /// while 0 or 50 needs a new slot and so needs a vault that is not full.
        /// </summary>
        public bool FitsItem(byte id) => CountItem(id) % 50 != 0 || !VaultFull;
        public int CountItem(byte id) => ItemCount.TryGetValue(id, out int n) ? n : 0;

        /// <summary>
        /// No capacity check is made here, so callers test FitsItem first.
        /// </summary>
        public void AddItem(StoredItem s)
        {
            Items.Add(s);
            ItemCount[s.Id] = CountItem(s.Id) + 1;
        }

        public StoredItem AbsorbedOf(ulong player) => Absorbed.TryGetValue(player, out var s) ? s : null;

        /// Takes the newest item of this kind off the pile, or null when there is none.
        public StoredItem TakeItem(byte id)
        {
            // FindLastIndex picks the most recently added item with this id.
            int at = Items.FindLastIndex(x => x.Id == id);
            if (at < 0) return null;
            var item = Items[at];
            Items.RemoveAt(at);
            // Assigns the lowered count, then drops the key at zero, so that Stacks never sums an
            // empty entry.
            if ((ItemCount[id] = CountItem(id) - 1) <= 0) ItemCount.Remove(id);
            return item;
        }

        public int EnhanceOf(Gear g) => Enhance.TryGetValue(g, out int n) ? n : 0;
        /// <summary>
        /// Stars are clamped to 0 to 3, adding 8% each: 3 stars gives 1.24.
        /// </summary>
        public static float StarMult(int stars) => 1f + 0.08f * Mathf.Clamp(stars, 0, 3);
        /// <summary>
        /// For example, a legendary with catalog value 10, 2 stars and enhance level 3 gives 10 ×
        /// 1.16 × 1.3 = 15.08.
        /// </summary>
        public float ValueOf(Gear g, Rarity r, int stars = 0) =>
            GearCatalog.Value(g, r) * StarMult(stars) * (r == Rarity.Legendary ? 1f + 0.1f * EnhanceOf(g) : 1f);

        public string LabelOf(Gear g, Rarity r, ulong player = 0)
        {
            // When PlusOf is positive, a " +n" suffix is added in a rich-text colour tag using the
            // colour's hex from GearCatalog. Otherwise the bare label is returned.
            string label = GearCatalog.Label(g, r);
            int plus = PlusOf(g, r, player);
            return label + (plus > 0 ? string.Format("<color=#{0}> +{1}</color>", GearCatalog.Hex(r), plus) : "");
        }

        /// Weapons show their mod levels, legendary gear its enhance level.
        public int PlusOf(Gear g, Rarity r, ulong player)
        {
            // A weapon's plus is its total across all four mod tracks for this player, whatever
            // its colour.
            if (GearCatalog.IsWeapon(g)) return ModTotal(player, g);
            return r == Rarity.Legendary ? EnhanceOf(g) : 0;
        }

        public int ModOf(ulong player, Gear g, int track) => Mods.TryGetValue((player, g, track), out int n) ? n : 0;
        /// <summary>
        /// Sums tracks 0 to 3. A missing entry counts as 0.
        /// </summary>
        public int ModTotal(ulong player, Gear g) => Enumerable.Range(0, 4).Sum(t => ModOf(player, g, t));

        /// <summary>
        /// Game guns keep their plain value. Other guns are scaled by the player's track 0 power
        /// level.
        /// </summary>
        public float WeaponValue(ulong player, Gear g, Rarity r, int stars = 0) =>
            ValueOf(g, r, stars) * (GearCatalog.IsGameGun(g) ? 1f : WeaponMods.PowerMult(ModOf(player, g, 0), g));

        public string EffectFor(ulong player, Gear g, Rarity r)
        {
            // Weapons show the player's modded value and track 1 time multiplier. Other gear shows
            // its zero-star value with a time multiplier of 1.
            if (GearCatalog.IsWeapon(g))
                return GearCatalog.Effect(g, r, WeaponValue(player, g, r, 0), WeaponMods.TimeMult(ModOf(player, g, 1)));
            return GearCatalog.Effect(g, r, ValueOf(g, r, 0), 1f);
        }

        /// Highest star of this gear and colour among the player's slots and the stock.
        public int BestStar(ulong player, Gear g, Rarity r)
        {
            // Looks at this player's slots and the stock but not the shared rig. It returns 0 when
            // no copy is found.
            int best = 0;
            if (Personal.TryGetValue(player, out var l))
                foreach (var k in l)
                    if (k.Item1 == g && k.Item2 == r) best = Mathf.Max(best, k.Stars);
            foreach (var kv in Owned)
                if (kv.Key.Item1 == g && kv.Key.Item2 == r) best = Mathf.Max(best, kv.Key.Stars);
            return best;
        }

        /// <summary>
        /// Searches stock, rig and every player's slots. Apply's Enhance case needs this to be
        /// true.
        /// </summary>
        public bool OwnsLegendary(Gear g) =>
            Owned.Keys.Any(k => k.Item1 == g && k.Item2 == Rarity.Legendary)
            || Fortress.Any(f => f.Item1 == g && f.Item2 == Rarity.Legendary)
            || Personal.Values.Any(l => l.Any(x => x.Item1 == g && x.Item2 == Rarity.Legendary));

        /// <summary>
        /// Tab 0 takes all gear, tab 1 non-weapons only, tab 2 weapons only, and tab 3 no gear. A
        /// given colour narrows the sale to that colour.
        /// </summary>
        static bool OnSale(Gear g, Rarity r, int tab, Rarity? colour)
        {
            if (tab == 3) return false;
            if (tab == 1 && GearCatalog.IsWeapon(g)) return false;
            if (tab == 2 && !GearCatalog.IsWeapon(g)) return false;
            return colour == null || colour == r;
        }

        /// <summary>
        /// Loose items are sold only on tabs 0 and 3, and only when no colour filter is set.
        /// </summary>
        static bool ItemsOnSale(int tab, Rarity? colour) => colour == null && (tab == 0 || tab == 3);

        /// What selling the tab would pay, without selling anything.
        public (int weapons, int scales, int items) SaleOf(int tab, Rarity? colour)
        {
            // sum collects weapon coin, pay collects non-weapon scales, and gone counts units
            // removed.
            int sum = 0, pay = 0, gone = 0;
            bool here(KeyValuePair<GearKey, int> kv) => OnSale(kv.Key.Item1, kv.Key.Item2, tab, colour);
            foreach (var kv in Owned.Where(here))
            {
                if (GearCatalog.IsWeapon(kv.Key.Item1))
                { // each star pays 25% more, and every unit in stock counts
                    // Each unit's worth is rounded before it is multiplied by the count. For
                    // example, worth 10 at 2 stars gives round(15) × copies.
                    sum += Mathf.RoundToInt(WeaponItems.Worth(kv.Key.Item2) * (1 + 0.25f * kv.Key.Stars)) * kv.Value;
                }
                else pay += Mathf.RoundToInt(GearCatalog.SalvageScales[(int)kv.Key.Item2] * (1 + 0.5f * kv.Key.Stars)) * kv.Value;
                gone += kv.Value;
            }
            // Items add only to the count here. Their coin worth is added in SellAll through the
            // worth delegate, which SaleOf does not have.
            if (ItemsOnSale(tab, colour)) gone += ItemCount.Values.Sum();
            return (sum, pay, gone);
        }

        public (int weapons, int scales, int items) SellAll(int tab, Rarity? colour, Func<StoredItem, int> worth)
        {
            // Totals are taken before anything is removed. The ToList snapshot below is needed
            // because removing from Owned while enumerating it would throw.
            var made = SaleOf(tab, colour);
            foreach (var k in Owned.Keys.Where(k => OnSale(k.Item1, k.Item2, tab, colour)).ToList()) Owned.Remove(k);
            if (ItemsOnSale(tab, colour))
            {
                // The caller's delegate prices each loose item, and that value is added to the
                // weapons (coin) total.
                made.weapons += Items.Sum(worth);
                Items.Clear(); ItemCount.Clear();
            }
            // Only scales are credited here. Coin is returned for the caller to apply.
            Scales += made.scales;
            return made;
        }
        public bool CanBuild(PieceType t) => !Catalog.NeedsBlueprint(t) || Unlocked.Contains(t);
        /// <summary>
        /// Returns 0 for a key that is not present.
        /// </summary>
        public int Count(Gear g, Rarity r, int stars = 0) => Owned.TryGetValue(new GearKey(g, r, stars), out int n) ? n : 0;
        public int Count(GearKey k) => Owned.TryGetValue(k, out int n) ? n : 0;
        /// <summary>
        /// Positive n adds and negative n removes. Retired gear is ignored silently, so it never
        /// enters stock again.
        /// </summary>
        public void AddStar(Gear g, Rarity r, int stars, int n = 1)
        {
            if (GearCatalog.Retired(g)) return;
            var k = new GearKey(g, r, stars);
            int c = Count(k) + n;
            // A count at or below zero removes the key. SlotsUsed and Mergeable rely on Owned
            // holding no empty entries.
            if (c <= 0) Owned.Remove(k); else Owned[k] = c;
        }
        public void Add(Gear g, Rarity r, int n = 1) => AddStar(g, r, 0, n);
        public void Add(GearKey k, int n = 1) => AddStar(k.G, k.R, k.S, n);
        public List<GearKey> Slots(ulong player)
        {
            // The first lookup stores an empty list, so even a read call leaves an entry for that
            // player in Personal.
            return Personal.TryGetValue(player, out var l) ? l : Personal[player] = new List<GearKey>();
        }

        // Copies of one gear on the rig stack best first, each worth half the one before it
        // (A, A, A = 100% + 50% + 25%).
        public float FortressValue(Gear g) =>
            GearCatalog.Stacked(g, Fortress.Where(x => x.Item1 == g).Select(x => ValueOf(g, x.Item2, x.Stars))
                .OrderByDescending(v => v).Select((v, i) => v * Mathf.Pow(0.5f, i)));
        /// <summary>
        /// Unlike FortressValue, copies are not halved. Every matching value goes to
        /// GearCatalog.Stacked as it is, and a player without slots gets 0.
        /// </summary>
        public float PersonalValue(ulong player, Gear g)
        {
            return Personal.TryGetValue(player, out var l)
                ? GearCatalog.Stacked(g, l.Where(x => x.Item1 == g).Select(x => ValueOf(g, x.Item2, x.Stars)))
                : 0;
        }

        /// One line per fact. The client copy carries item stack counts instead of the pile.
        public string Write(bool forClients = false)
        {
            // Each line is a keyword followed by space-separated fields, which Read splits back
            // apart.
            var lines = new List<string>();
            foreach (var kv in Owned)
                lines.Add(string.Format("own {0} {1} {2} {3}", kv.Key.Item1, kv.Key.Item2, kv.Key.Stars, kv.Value));
            foreach (var k in Fortress) lines.Add(string.Format("fort {0} {1} {2}", k.Item1, k.Item2, k.Stars));
            foreach (var kv in Personal)
                foreach (var k in kv.Value) lines.Add(string.Format("pers {0} {1} {2} {3}", kv.Key, k.Item1, k.Item2, k.Stars));
            // Newlines in names are turned into spaces so that each fact stays on one line.
            foreach (var kv in Names) lines.Add(string.Format("name {0} {1}", kv.Key, kv.Value.Replace("\n", " ")));
            foreach (var p in Unlocked) lines.Add(string.Format("unlock {0} 1", p));
            // The trailing 0 pads single-value facts to three fields, because Read treats lines
            // with fewer fields as unknown.
            lines.Add(string.Format("scales {0} 0", Scales));
            foreach (var kv in Enhance) lines.Add(string.Format("enh {0} {1}", kv.Key, kv.Value));
            foreach (var kv in Mods) lines.Add(string.Format("mod {0} {1} {2} {3}", kv.Key.player, kv.Key.gun, kv.Key.track, kv.Value));
            lines.Add(string.Format("best {0} 0", Best));
            lines.Add(string.Format("souls {0} 0", Souls));
            // The field order must match Read's soulup case: damage, crit, coins, scales, core,
            // discount, turret, knockback, health.
            lines.Add(string.Format("soulup {0} {1} {2} {3} {4} {5} {6} {7} {8}", SoulDmg, SoulCrit, SoulCoins, SoulScales, SoulCore, SoulDiscount, SoulTurretDmg, SoulKnock, SoulHealth));
            lines.Add(string.Format("soulspent {0} 0", SoulsSpent));
            foreach (ulong s in Starter) lines.Add(string.Format("starter {0} 1", s));
            foreach (var kv in Bought) lines.Add(string.Format("buy {0} {1}", kv.Key, kv.Value));
            // The middle field is the number of names, counted by splitting on '、'.
            foreach (var w in Wins) lines.Add(string.Format("win {0} {1} {2}", w.vm, w.names.Split('、').Length, w.names.Replace("\n", " ")));
            lines.Add(string.Format("helpers {0} {1} {2}", Helpers, HelperSpeed, HelperLoad));
            lines.Add(string.Format("oven {0} 0", Oven ? 1 : 0));
            lines.Add(string.Format("modv {0} 0", ModVersion));
            // Clients get only each absorbed item's id and worth. The host copy keeps worth plus
            // the full item text for StoredItem.Read.
            foreach (var kv in Absorbed)
                lines.Add(forClients
                    ? string.Format("absorbn {0} {1} {2}", kv.Key, kv.Value.Id, kv.Value.Worth)
                    : string.Format("absorb {0} {1} {2}", kv.Key, kv.Value.Worth, kv.Value.Write()));
            // Clients get only stack counts. The host copy lists every item so the pile can be
            // rebuilt.
            if (forClients)
                foreach (var kv in ItemCount)
                    lines.Add(string.Format("itemn {0} {1}", kv.Key, kv.Value));
            else
                foreach (var s in Items) lines.Add("item " + s.Write());
            // The desk is the save. Lines this build does not read are carried along unread.
            if (!forClients) lines.AddRange(Unknown);
            // Joined with \n. Read splits on \n and trims any \r.
            return string.Join("\n", lines);
        }
        // Merges the stock allows as it stands, before any cascade (legendary at three stars stops).
        public int Mergeable()
        {
            // Counts only the triples in stock now, without the cascade. For example, a key with 7
            // copies adds 2.
            int n = 0;
            foreach (var kv in Owned)
            {
                if (kv.Value < 3) continue;
                // A legendary at 3 stars cannot merge further. Lower colours at 3 stars still
                // promote to the next colour.
                if (kv.Key.Stars >= 3 && kv.Key.Item2 >= Rarity.Legendary) continue;
                n += kv.Value / 3;
            }
            return n;
        }

        /// Merges every group of three, lowest star first; a star that lands folds back into its
        /// group and may merge again, so one press can cascade.
        public int MergeAll()
        {
            // Passes repeat until one makes no merge, since a merge can create or grow a key that
            // was not in the current snapshot.
            int n = 0;
            for (bool acted = true; acted;)
            {
                acted = false;
                // The snapshot lets Owned change inside the loop. Lowest stars are taken first so
                // their results can merge again in the same press.
                foreach (var k in Owned.Keys.OrderBy(k => k.Stars).ThenBy(k => k.Item2).ToList())
                {
                    if (k.Stars >= 3 && k.Item2 >= Rarity.Legendary) continue;
                    while (Count(k) >= 3)
                    {
                        // For example, 9 copies at 0 stars become 3 copies at 1 star, which merge
                        // on a later pass into one copy at 2 stars: n = 4.
                        Add(k, -3);
                        if (k.Stars < 3) AddStar(k.G, k.R, k.Stars + 1);
                        else AddStar(k.G, k.Item2 + 1, 0);
                        n++; acted = true;
                    }
                }
            }
            // Counted once per press with the total merges.
            if (n > 0) AutoTest.Count("merged", n);
            return n;
        }

        /// Moves one item if legal right now and changes nothing otherwise, so local buttons and
        /// the host re-checking what a guest sent speak one test.
        /// `key` is the player whose slots or mods change; `slot` is the mod track or the expansion.
        public bool Apply(VaultAction action, Gear g, Rarity r, int slot, ulong key, int stars = 0)
        {
            // This is checked before any case, so Apply refuses even a MergeAll when g is retired.
            if (GearCatalog.Retired(g)) return false; // a merged-away key must never mint again
            switch (action)
            {
                case VaultAction.MergeAll: return MergeAll() > 0;
                case VaultAction.Merge:
                    // Needs three copies with exactly these stars. Copies at other stars are
                    // separate keys.
                    if (Count(g, r, stars) < 3) return false;
                    if (stars >= 3 && r >= Rarity.Legendary) return false;
                    AddStar(g, r, stars, -3);
                    if (stars < 3) AddStar(g, r, stars + 1);
                    else AddStar(g, r + 1, 0);
                    AutoTest.Count("merged", 1);
                    return true;
                case VaultAction.EquipFortress:
                    // The rig must have a free slot, and the copy must be in stock at exactly
                    // these stars.
                    if (!GearCatalog.IsFortress(g) || Count(g, r, stars) < 1
                        || Fortress.Count >= SlotsOf(0)) return false;
                    AddStar(g, r, stars, -1); Fortress.Add(new GearKey(g, r, stars)); return true;
                case VaultAction.EquipPersonal:
                    var list = Slots(key);
                    // Only kinds other than 0 and 2 can go into a personal slot.
                    int kind = GearCatalog.SlotKind(g); // 0 team, 1 personal, 2 none
                    if (kind == 0 || kind == 2 || Count(g, r, stars) < 1
                        || list.Count(s => GearCatalog.SlotKind(s.G) == kind) >= SlotsOf(kind)) return false;
                    AddStar(g, r, stars, -1); list.Add(new GearKey(g, r, stars)); return true;
                case VaultAction.Salvage:
                    if (Count(g, r, stars) < 1) return false;
                    AddStar(g, r, stars, -1);
                    // Salvage pays 50% more per star. For example, a colour value of 6 at 1 star
                    // gives 9 scales.
                    Scales += Mathf.RoundToInt(GearCatalog.SalvageScales[(int)r] * (1 + 0.5f * stars));
                    AutoTest.Count("salvaged", 1);
                    return true;
                case VaultAction.Ascend:
                    // A negative cost means this colour cannot ascend. Only 0-star copies qualify,
                    // and the new colour is added at 0 stars.
                    int cost = GearCatalog.AscendCost(r);
                    if (cost < 0 || Count(g, r, 0) < 1 || Scales < cost) return false;
                    Add(g, r, -1); Add(g, r + 1, 1); Scales -= cost;
                    AutoTest.Count("ascended", 1);
                    return true;
                case VaultAction.Enhance:
                    int at = EnhanceOf(g);
                    if (GearCatalog.IsWeapon(g) || !OwnsLegendary(g) || at >= 5
                        || Scales < GearCatalog.EnhanceCosts[at]) return false;
                    Scales -= GearCatalog.EnhanceCosts[at]; Enhance[g] = at + 1;
                    AutoTest.Count("enhanced", 1);
                    return true;
                case VaultAction.Mod:
                    // Here slot is the mod track, and the weapon must have that track.
                    if (!WeaponMods.Has(g, slot)) return false;
                    int level = ModOf(key, g, slot);
                    // The price depends on the current level. No level cap is tested here.
                    int price = WeaponMods.Cost(level);
                    if (Scales < price) return false;
                    Scales -= price; Mods[(key, g, slot)] = level + 1;
                    AutoTest.Count("modded", 1);
                    return true;
                case VaultAction.Expand: // a spot bought, priced by what is bought
                    // Here slot carries the expansion id. It is narrowed to a byte and then
                    // rejected unless it names a defined value.
                    var next = (Expansion)(byte)slot;
                    if (!Enum.IsDefined(typeof(Expansion), next)) return false;
                    // A null price means there is no further level. Item1 is the scale cost and
                    // Item2 the minimum Best needed.
                    var px = GearCatalog.NextPrice(next, BoughtOf(next));
                    if (px == null || Scales < px.Value.Item1 || Best < px.Value.Item2) return false;
                    Scales -= px.Value.Item1; Bought[next] = BoughtOf(next) + 1;
                    AutoTest.Count("expanded_" + next, 1);
                    return true;
                case VaultAction.UnequipFortress:
                    // Removes the first matching copy. Duplicates with the same gear, colour and
                    // stars stay behind.
                    int fi = Fortress.FindIndex(f => f.Item1 == g && f.Item2 == r && f.Stars == stars);
                    if (fi < 0) return false;
                    Fortress.RemoveAt(fi); AddStar(g, r, stars);
                    return true;
                case VaultAction.UnequipPersonal:
                    var mine = Slots(key);
                    int li = mine.FindIndex(x => x.Item1 == g && x.Item2 == r && x.Stars == stars);
                    if (li < 0) return false;
                    mine.RemoveAt(li); AddStar(g, r, stars);
                    return true;
            }
            // Any action not handled above changes nothing.
            return false;
        }

        /// Lines this build does not read are kept verbatim and written back untouched.
        public static VaultData Read(string text)
        {
            var d = new VaultData();
            int modv = 1; // saves without a `modv` line are version 1
            bool souls = false; // only saves with the line track the spent price exactly
            // Null text reads as empty and yields empty defaults. Trim strips a \r left by \r\n
            // endings.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Splits into at most four parts, so p[3] keeps the rest of the line, spaces
                // included, for later splitting.
                string[] p = line.Split(new[] { ' ' }, 4);
                bool known = p.Length >= 3;
                // Any parse error, such as a bad enum name, a bad number or a missing field, marks
                // the line unknown so that it is kept for writing back.
                if (known) try
                    {
                        switch (p[0])
                        {
                            case "own":
                                { // the star column came later; an old row holds only the count
                                    var g = P<Gear>(p[1]); var r = P<Rarity>(p[2]);
                                    if (GearCatalog.Retired(g)) break;
                                    // A 3-field own row has no p[3] and throws, so that row goes
                                    // to Unknown.
                                    var tail = p[3].Split(' ');
                                    if (tail.Length >= 2) d.AddStar(g, r, int.Parse(tail[0]), int.Parse(tail[1]));
                                    else d.Add(g, r, int.Parse(tail[0]));
                                    break;
                                }
                            case "fort":
                                {
                                    var g = P<Gear>(p[1]); var r = P<Rarity>(p[2]);
                                    if (GearCatalog.Retired(g)) break;
                                    // Rig rows without a star column load at 0 stars.
                                    int s = p.Length > 3 ? int.Parse(p[3]) : 0;
                                    d.Fortress.Add(new GearKey(g, r, s)); break;
                                }
                            case "pers":
                                {
                                    var tail = p[3].Split(' ');
                                    var g = P<Gear>(p[2]);
                                    var r = P<Rarity>(tail[0]);
                                    int s = tail.Length > 1 ? int.Parse(tail[1]) : 0;
                                    if (GearCatalog.Retired(g)) break;
                                    // A row by a type now routed elsewhere files in the owned pool rather
                                    // than retiring: the gear was already earned.
                                    if (GearCatalog.IsActive(g)) d.AddStar(g, r, s, 1);
                                    else d.Slots(ulong.Parse(p[1])).Add(new GearKey(g, r, s));
                                    break;
                                }
                            case "name":
                                // Rejoins a name split across p[2] and p[3]. Write has already
                                // turned newlines into spaces.
                                d.Names[ulong.Parse(p[1])] = p.Length > 3 ? p[2] + " " + p[3] : p[2]; break;
                            case "unlock":
                                d.Unlocked.Add(P<PieceType>(p[1])); break;
                            case "scales": d.Scales = int.Parse(p[1]); break;
                            case "enh":
                                d.Enhance[P<Gear>(p[1])] = int.Parse(p[2]);
                                break;
                            case "mod":
                                {
                                    var tail = p[3].Split(' ');
                                    d.Mods[(ulong.Parse(p[1]), P<Gear>(p[2]), int.Parse(tail[0]))] = int.Parse(tail[1]);
                                    break;
                                }
                            case "best": d.Best = int.Parse(p[1]); break;
                            case "souls": d.Souls = int.Parse(p[1]); break;
                            // A negative total is clamped to 0. Seeing this line stops
                            // OldTreePrice from overwriting it later.
                            case "soulspent": d.SoulsSpent = Math.Max(0, int.Parse(p[1])); souls = true; break;
                            case "soulup":
                                {
                                    var tail = p[3].Split(' ');
                                    // Only this level is stored unclamped. The multiplier
                                    // properties clamp it when read.
                                    d.SoulDmg = int.Parse(p[1]);
                                    d.SoulCrit = Mathf.Max(0, int.Parse(p[2]));
                                    d.SoulCoins = Mathf.Max(0, int.Parse(tail[0]));
                                    d.SoulScales = Mathf.Max(0, int.Parse(tail[1]));
                                    d.SoulCore = Mathf.Max(0, int.Parse(tail[2]));
                                    // Rows from before these columns existed load the missing
                                    // levels as 0.
                                    d.SoulDiscount = tail.Length > 3 ? Mathf.Max(0, int.Parse(tail[3])) : 0;
                                    d.SoulTurretDmg = tail.Length > 4 ? Mathf.Max(0, int.Parse(tail[4])) : 0;
                                    d.SoulKnock = tail.Length > 5 ? Mathf.Max(0, int.Parse(tail[5])) : 0;
                                    d.SoulHealth = tail.Length > 6 ? Mathf.Max(0, int.Parse(tail[6])) : 0;
                                    break;
                                }
                            case "starter": d.Starter.Add(ulong.Parse(p[1])); break;
                            case "buy": d.Bought[P<Expansion>(p[1])] = int.Parse(p[2]); break;
                            // p[2], the names count, is skipped.
                            case "win": d.Wins.Add((p[1], p.Length > 3 ? p[3] : "")); break;
                            case "helpers":
                                d.Helpers = int.Parse(p[1]);
                                d.HelperSpeed = int.Parse(p[2]);
                                // Rows without the load column default to 0.
                                d.HelperLoad = p.Length > 3 ? int.Parse(p[3]) : 0; break;
                            case "oven": d.Oven = p[1] == "1"; break;
                            // Read here but only used after the loop, for the track migration.
                            case "modv": modv = int.Parse(p[1]); break;
                            case "item":
                                // Item rows need all four parts, and shorter ones are dropped
                                // without being kept.
                                if (p.Length > 3) d.AddItem(StoredItem.Read(p[1], p[2], p[3]));
                                break;
                            // Client copies rebuild stack counts directly, without the items.
                            case "itemn": d.ItemCount[byte.Parse(p[1])] = int.Parse(p[2]); break;
                            case "absorb":
                                {
                                    // The body is id, then the rest split in three for
                                    // StoredItem.Read, and worth is set from p[2].
                                    var body = p[3].Split(new[] { ' ' }, 3);
                                    var held = StoredItem.Read(body[0], body[1], body[2]);
                                    held.Worth = int.Parse(p[2]);
                                    d.Absorbed[ulong.Parse(p[1])] = held; break;
                                }
                            case "absorbn":
                                d.Absorbed[ulong.Parse(p[1])] = new StoredItem
                                { Saved = new SavedItem { Exists = true, ItemID = byte.Parse(p[2]) }, Worth = int.Parse(p[3]) };
                                break;
                            // The line counts as known, so it is never copied into Unknown and
                            // disappears on the next Write.
                            case "pity": break; // read and dropped
                            default: known = false; break;
                        }
                    }
                    catch (Exception) { known = false; }
                // Unknown lines are stored trimmed.
                if (!known) d.Unknown.Add(line);
            }
            // An enhance level held by a weapon moves to every known player's power mod, and the
            // enhance row goes.
            foreach (var kv in d.Enhance.Where(kv => GearCatalog.IsWeapon(kv.Key)).ToList())
            {
                // Each known player's power mod becomes the larger of its current level and the
                // enhance level capped at 5. For example, enhance 7 with an existing mod of 2
                // gives 5.
                foreach (ulong who in d.Starter.Concat(d.Names.Keys).Concat(d.Personal.Keys).Distinct())
                    d.Mods[(who, kv.Key, 0)] = Math.Max(d.ModOf(who, kv.Key, 0), Math.Min(5, kv.Value));
                // Removing the row keeps a weapon from being counted as both enhanced and modded.
                d.Enhance.Remove(kv.Key);
            }
            // Runs after every line is read, so the pricing sees the final tree levels.
            if (!souls) d.SoulsSpent = d.OldTreePrice();
            if (modv < 2)
            {
                // Range weapons' track 2 rows move to track 3.
                foreach (var k in d.Mods.Keys.Where(k => k.track == 2 && RangeTraits.Contains(k.gun)).ToList())
                {
                    // Copies the value to track 3, overwriting any track 3 row for that player and
                    // weapon, then drops the track 2 row.
                    d.Mods[(k.player, k.gun, 3)] = d.Mods[k];
                    d.Mods.Remove(k);
                }
            }
            return d;
        }

        /// <summary>
        /// Enum.Parse throws on a name it does not know, and Read's catch turns that line into an
        /// unknown one.
        /// </summary>
        static T P<T>(string s) => (T)Enum.Parse(typeof(T), s);
    }
}
