using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    /// <summary>The team's vault: owned gear, what is worn, upgrades and stored relics, saved as text lines.</summary>
    public class VaultData
    {
        public readonly Dictionary<(Gear, Rarity), int> Owned = new();
        public readonly List<(Gear gear, Rarity rarity)> Fortress = new();
        public readonly Dictionary<ulong, List<(Gear, Rarity)>> Personal = new();
        public readonly Dictionary<ulong, string> Names = new();
        public readonly HashSet<PieceType> Unlocked = new(); // only kits that need a blueprint
        public readonly Dictionary<Gear, int> Enhance = new();
        /// <summary>Per (player, weapon, track): the player's module level. 0 power · 1 tempo.</summary>
        public readonly Dictionary<(ulong, Gear, int), int> Mods = new();
        public int Scales;
        public int Best;
        public int Souls, SoulDmg, SoulCrit, SoulCoins, SoulScales, SoulCore; // souls total · damage, crit, start coins, scales, core upgrades
        public readonly HashSet<ulong> Starter = new(); // got the head start
        public readonly Dictionary<Expansion, int> Bought = new();
        public int Helpers, HelperSpeed, HelperLoad; // count · speed · carry
        public readonly List<(string name, string wave)> Wins = new();
        public readonly List<string> Unknown = new(); // unparsed lines, written back verbatim
        public readonly List<StoredItem> Items = new();
        /// <summary>How many of each relic are in the storage.</summary>
        public readonly Dictionary<byte, int> ItemCount = new();
        /// <summary>The kept drop per player.</summary>
        public readonly Dictionary<ulong, StoredItem> Absorbed = new();
        public bool Oven;

        /// <summary>The save format version for the weapon modules.</summary>
        public const int ModVersion = 2;

        /// <summary>Range weapons whose third module moved from track 2 to track 3.</summary>
        private static readonly Gear[] RangeTraits = { Gear.Boomerang, Gear.Conch, Gear.WaterCannon, Gear.Absorber };

        public float DamageMult => Mathf.Pow(1.15f, Mathf.Max(0, SoulDmg));
        public float CritChance => Mathf.Min(1f, 0.02f * Mathf.Max(0, SoulCrit));
        public float ScaleMult => Mathf.Pow(1.15f, Mathf.Max(0, SoulScales));
        public float CoreMult => Mathf.Pow(1.15f, Mathf.Max(0, SoulCore));
        public int StartCoins => Mathf.Max(0, SoulCoins) * 500;

        public int BoughtOf(Expansion e) => Bought.TryGetValue(e, out int n) ? n : 0;

        /// <summary>How many of a kind you can carry, bought bigger.</summary>
        public int SlotsOf(int kind) => kind switch
        {
            1 => 2 + BoughtOf(Expansion.PersonalSlot),
            0 => 4 + BoughtOf(Expansion.TeamSlot),
            _ => GearCatalog.SlotsOf(kind)
        };

        public int StorageSlots => 30 + 10 * BoughtOf(Expansion.Storage);

        const int CrateSize = 50;
        static int Stacks(int n) => (n + CrateSize - 1) / CrateSize;

        public int SlotsUsed => Owned.Values.Sum(Stacks) + ItemCount.Values.Sum(Stacks);
        public bool VaultFull => SlotsUsed >= StorageSlots;
        public bool Fits(Gear g, Rarity r) => Count(g, r) % CrateSize != 0 || !VaultFull;

        public bool FitsItem(byte id) => CountItem(id) % CrateSize != 0 || !VaultFull;

        public int CountItem(byte id) => ItemCount.TryGetValue(id, out int n) ? n : 0;

        public void AddItem(StoredItem s)
        {
            Items.Add(s);
            ItemCount[s.Id] = CountItem(s.Id) + 1;
        }

        public StoredItem AbsorbedOf(ulong player) => Absorbed.TryGetValue(player, out var s) ? s : null;

        /// <summary>Takes the last stored copy of a relic out of the storage.</summary>
        public StoredItem TakeItem(byte id)
        {
            int i = Items.FindLastIndex(x => x.Id == id);
            if (i < 0) return null;
            var s = Items[i];
            Items.RemoveAt(i);
            if ((ItemCount[id] = CountItem(id) - 1) <= 0) ItemCount.Remove(id);
            return s;
        }

        /// <summary>Level of an item's enhancement (0 none).</summary>
        public int EnhanceOf(Gear g) => Enhance.TryGetValue(g, out int n) ? n : 0;

        /// <summary>Strength of an owned item: the catalog value, boosted per enhancement (+10% each).</summary>
        public float ValueOf(Gear g, Rarity r) => GearCatalog.Value(g, r) * (r == Rarity.Legendary ? 1f + 0.1f * EnhanceOf(g) : 1f);

        /// <summary>What a kit reads as where it is worn or kept: its name, or with its level when it has one.</summary>
        public string LabelOf(Gear g, Rarity r, ulong player = 0UL)
        {
            string name = GearCatalog.Label(g, r);
            int n = PlusOf(g, r, player);
            return name + (n > 0 ? $"<color=#{GearCatalog.Hex(r)}> +{n}</color>" : "");
        }

        /// <summary>The level a kit reads as: module total on a weapon, enhancement on a Legendary.</summary>
        public int PlusOf(Gear g, Rarity r, ulong player) =>
            GearCatalog.IsWeapon(g) ? ModTotal(player, g) : r == Rarity.Legendary ? EnhanceOf(g) : 0;

        /// <summary>One player's module level on a weapon's track.</summary>
        public int ModOf(ulong player, Gear g, int track) => Mods.TryGetValue((player, g, track), out int n) ? n : 0;
        public int ModTotal(ulong player, Gear g) => Enumerable.Range(0, 4).Sum(t => ModOf(player, g, t));

        /// <summary>What a weapon does now, power module included; the game's own guns keep their value.</summary>
        public float WeaponValue(ulong player, Gear g, Rarity r) => ValueOf(g, r) * (GearCatalog.IsGameGun(g) ? 1f : WeaponMods.PowerMult(ModOf(player, g, 0), g));
        public string EffectFor(ulong player, Gear g, Rarity r)
        {
            if (GearCatalog.IsWeapon(g))
                return GearCatalog.Effect(g, r, WeaponValue(player, g, r), WeaponMods.TimeMult(ModOf(player, g, 1)));
            return GearCatalog.Effect(g, r, ValueOf(g, r), 1f);
        }

        /// <summary>Do you have a Legendary of this kit: in the vault, worn to the fortress, or in a personal slot?</summary>
        public bool OwnsLegendary(Gear g)
            => Count(g, Rarity.Legendary) > 0 ||
               Fortress.Exists(f => f == (g, Rarity.Legendary)) ||
               Personal.Values.Any(l => l.Exists(x => x == (g, Rarity.Legendary)));

        /// <summary>Whether a tab's selection covers this kit: tab 1 leaves weapons out, tab 2 takes only weapons, tab 3 only the relics.</summary>
        static bool OnSale(Gear g, Rarity r, int tab, Rarity? colour)
            => tab switch
            {
                3 => false,
                1 when GearCatalog.IsWeapon(g) => false,
                2 when !GearCatalog.IsWeapon(g) => false,
                _ => colour is null || colour == r,
            };

        /// <summary>Whether the selection reaches the relics at all: everything covers them, a color does not name a rarity of theirs.</summary>
        static bool ItemsOnSale(int tab, Rarity? colour) => colour is null && tab is 0 or 3;

        /// <summary>What selling the ticked kits would bring in and take out, before it happens.</summary>
        public (int coins, int scales, int count) SaleOf(int tab, Rarity? colour)
        {
            int coins = 0, scales = 0, count = 0;
            foreach (var kv in Owned.Where(kv => OnSale(kv.Key.Item1, kv.Key.Item2, tab, colour)))
            {
                if (GearCatalog.IsWeapon(kv.Key.Item1))
                    coins += WeaponItems.Worth(kv.Key.Item2) * kv.Value;
                else
                    scales += GearCatalog.SalvageScales[(int)kv.Key.Item2] * kv.Value;
                count += kv.Value;
            }
            // ^ weapons are the only selling that pays out Coins
            if (ItemsOnSale(tab, colour))
                count += ItemCount.Values.Sum();
            return (coins, scales, count);
        }

        /// <summary>
        /// Sell a tab's selection: the checked kits and, when they are covered, the relics.
        /// The coins are returned rather than counted by the caller, so what the selection
        /// brings in cannot drift from what it took out.
        /// </summary>
        public (int coins, int scales, int count) SellAll(int tab, Rarity? colour, Func<StoredItem, int> worth)
        {
            (int coins, int scales, int count) sold = SaleOf(tab, colour);
            foreach (var k in Owned.Keys.Where(k => OnSale(k.Item1, k.Item2, tab, colour)).ToList())
                Owned.Remove(k);
            if (ItemsOnSale(tab, colour))
            {
                sold.coins += Items.Sum(worth);
                Items.Clear(); // only the relics
                ItemCount.Clear();
            }
            Scales += sold.scales;
            // ^ weapons pay out Coins, not Scales
            return sold;
        }

        /// <summary>Gear that needs its blueprint before it can be built; the rest are standard.</summary>
        public bool CanBuild(PieceType t) => !Catalog.NeedsBlueprint(t) || Unlocked.Contains(t);

        public int Count(Gear g, Rarity r) => Owned.TryGetValue((g, r), out int n) ? n : 0;

        public void Add(Gear g, Rarity r, int n = 1)
        {
            int c = Count(g, r) + n;
            if (c <= 0) Owned.Remove((g, r));
            else Owned[(g, r)] = c;
        }

        public List<(Gear gear, Rarity rarity)> Slots(ulong player)
            => Personal.TryGetValue(player, out var l) ? l : Personal[player] = [];

        /// <summary>Stats of gear worn in the team fortress: each piece adds its rolled value, capped so effects never blow up.</summary>
        public float FortressValue(Gear g) => GearCatalog.Stacked(g, Fortress.Where(x => x.Item1 == g).Select(x => ValueOf(g, x.Item2)));

        /// <summary>Stats of gear a player wears: each piece adds its rolled value.</summary>
        public float PersonalValue(ulong player, Gear g) => Personal.TryGetValue(player, out var l)
            ? GearCatalog.Stacked(g, l.Where(x => x.Item1 == g).Select(x => ValueOf(g, x.Item2)))
            : 0f;

        /// <summary>The vault as text lines; the clients' copy has relic counts instead of the relics and leaves the unknown lines out.</summary>
        public string Write(bool forClients = false)
        {
            var lines = new List<string>();
            foreach (var kv in Owned)
                lines.Add($"own {kv.Key.Item1} {kv.Key.Item2} {kv.Value}");
            foreach (var f in Fortress)
                lines.Add($"fort {f.gear} {f.rarity}");
            foreach (var kv in Personal)
                foreach (var w in kv.Value)
                    lines.Add($"pers {kv.Key} {w.gear} {w.rarity}");
            foreach (var kv in Names)
                lines.Add($"name {kv.Key} {kv.Value.Replace("\n", " ")}");
            foreach (var t in Unlocked)
                lines.Add($"unlock {t} 1");
            lines.Add($"scales {Scales} 0");
            foreach (var kv in Enhance)
                lines.Add($"enh {kv.Key} {kv.Value}");
            foreach (var kv in Mods)
                lines.Add($"mod {kv.Key.Item1} {kv.Key.Item2} {kv.Key.Item3} {kv.Value}");
            lines.Add($"best {Best} 0");
            lines.Add($"souls {Souls} 0");
            lines.Add($"soulup {SoulDmg} {SoulCrit} {SoulCoins} {SoulScales} {SoulCore}");
            foreach (ulong p in Starter) lines.Add($"starter {p} 1");
            foreach (var kv in Bought) lines.Add($"buy {kv.Key} {kv.Value}");
            foreach (var w in Wins) lines.Add($"win {w.name} {w.wave.Split('、').Length} {w.wave.Replace("\n", " ")}");
            lines.Add($"helpers {Helpers} {HelperSpeed} {HelperLoad}");
            lines.Add($"oven {(Oven ? 1 : 0)} 0");
            lines.Add($"modv {ModVersion} 0");
            foreach (var kv in Absorbed)
                lines.Add(forClients
                    ? $"absorbn {kv.Key} {kv.Value.Id} {kv.Value.Worth}"
                    : $"absorb {kv.Key} {kv.Value.Worth} {kv.Value.Write()}");
            if (forClients)
            {
                foreach (var kv in ItemCount)
                    lines.Add($"itemn {kv.Key} {kv.Value}");
            }
            else
            {
                foreach (var s in Items)
                    lines.Add($"item {s.Write()}");
            }
            if (!forClients)
                lines.AddRange(Unknown);
            return string.Join("\n", lines);
        }
        /// <summary>How many merges the owned gear allows right now: three of a rarity make one of the next.</summary>
        public int Mergeable()
        {
            int n = 0;
            foreach (var kv in Owned)
                if (kv.Key.Item2 < Rarity.Legendary)
                    n += kv.Value / 3;
            return n;
        }

        /// <summary>Combine every three of a kind into the next rarity, cascading upward. Returns how many were made.</summary>
        public int MergeAll()
        {
            int made = 0;
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var k in Owned.Keys.ToList())
                {
                    if (k.Item2 >= Rarity.Legendary) continue;
                    while (Count(k.Item1, k.Item2) >= 3)
                    {
                        Add(k.Item1, k.Item2, -3);
                        Add(k.Item1, k.Item2 + 1, 1);
                        made++;
                        any = true;
                    }
                }
            }
            if (made > 0) AutoTest.Count("merged", made);
            return made;
        }
        /// <summary>
        /// One vault move. Returns false if the guards refuse, so a stale client click
        /// or a second player's action can never lose anything.
        /// </summary>
        public bool Apply(VaultAction action, Gear g, Rarity r, int slot, ulong key)
        {
            switch (action)
            {
                case VaultAction.MergeAll:
                    return MergeAll() > 0;
                case VaultAction.Merge:
                    if (r >= Rarity.Legendary || Count(g, r) < 3) return false;
                    Add(g, r, -3);
                    Add(g, r + 1, 1);
                    AutoTest.Count("merged", 1);
                    return true;
                case VaultAction.EquipFortress:
                    if (!GearCatalog.IsFortress(g) || Count(g, r) < 1 || Fortress.Count >= SlotsOf(0)) return false;
                    Add(g, r, -1);
                    Fortress.Add((g, r));
                    return true;
                case VaultAction.EquipPersonal:
                    var mine = Slots(key);
                    int kind = GearCatalog.SlotKind(g);
                    if (kind == 0 || kind == 2 || Count(g, r) < 1 || mine.Count(s => GearCatalog.SlotKind(s.Item1) == kind) >= SlotsOf(kind)) return false;
                    Add(g, r, -1);
                    mine.Add((g, r));
                    return true;
                case VaultAction.Salvage:
                    if (Count(g, r) <= 0) return false;
                    Add(g, r, -1);
                    Scales += GearCatalog.SalvageScales[(int)r];
                    AutoTest.Count("salvaged", 1);
                    return true;
                case VaultAction.Ascend:
                    int cost = GearCatalog.AscendCost(r);
                    if (cost < 0 || Count(g, r) <= 0 || Scales < cost) return false;
                    Add(g, r, -1);
                    Add(g, r + 1, 1);
                    Scales -= cost;
                    AutoTest.Count("ascended", 1);
                    return true;
                case VaultAction.Enhance:
                    int n = EnhanceOf(g);
                    if (GearCatalog.IsWeapon(g) || !OwnsLegendary(g) || n >= 5 || Scales < GearCatalog.EnhanceCosts[n]) return false;
                    Scales -= GearCatalog.EnhanceCosts[n];
                    Enhance[g] = n + 1;
                    AutoTest.Count("enhanced", 1);
                    return true;
                case VaultAction.Mod:
                    int cur = ModOf(key, g, slot), modCost = WeaponMods.Cost(cur);
                    if (!WeaponMods.Has(g, slot) || Scales < modCost) return false;
                    Scales -= modCost;
                    Mods[(key, g, slot)] = cur + 1;
                    AutoTest.Count("modded", 1);
                    return true;
                case VaultAction.Expand:
                    Expansion exp = (Expansion)(byte)slot;
                    if (!Enum.IsDefined(typeof(Expansion), exp)) return false;
                    var price = GearCatalog.NextPrice(exp, BoughtOf(exp));
                    if (price is null || Scales < price.Value.Item1 || Best < price.Value.Item2) return false;
                    Scales -= price.Value.Item1;
                    Bought[exp] = BoughtOf(exp) + 1;
                    AutoTest.Count($"expanded_{exp}", 1);
                    return true;
                case VaultAction.UnequipFortress:
                {
                    int i = Fortress.FindIndex(f => f == (g, r));
                    if (i < 0) return false;
                    Fortress.RemoveAt(i);
                    Add(g, r);
                    return true;
                }
                case VaultAction.UnequipPersonal:
                {
                    var slots = Slots(key);
                    int i = slots.FindIndex(x => x == (g, r));
                    if (i < 0) return false;
                    slots.RemoveAt(i);
                    Add(g, r);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>Reads a saved vault; lines it cannot parse are kept as they are.</summary>
        public static VaultData Read(string text)
        {
            var v = new VaultData();
            int mods = 1;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string[] f = line.Split(' ', 4);
                bool ok = f.Length >= 3;
                if (ok) try
                {
                    switch (f[0])
                    {
                        case "own": v.Add(P<Gear>(f[1]), P<Rarity>(f[2]), int.Parse(f[3])); break;
                        case "fort": v.Fortress.Add((P<Gear>(f[1]), P<Rarity>(f[2]))); break;
                        case "pers":
                        {
                            var g = P<Gear>(f[2]);
                            var rarity = P<Rarity>(f[3]);
                            if (GearCatalog.IsActive(g)) v.Add(g, rarity, 1);
                            else v.Slots(ulong.Parse(f[1])).Add((g, rarity));
                            break;
                        }
                        case "name": v.Names[ulong.Parse(f[1])] = f.Length > 3 ? $"{f[2]} {f[3]}" : f[2]; break;
                        case "unlock": v.Unlocked.Add(P<PieceType>(f[1])); break;
                        case "scales": v.Scales = int.Parse(f[1]); break;
                        case "enh": v.Enhance[P<Gear>(f[1])] = int.Parse(f[2]); break;
                        case "mod":
                        {
                            var m = f[3].Split(' ');
                            v.Mods[(ulong.Parse(f[1]), P<Gear>(f[2]), int.Parse(m[0]))] = int.Parse(m[1]);
                            break;
                        }
                        case "best": v.Best = int.Parse(f[1]); break;
                        case "souls": v.Souls = int.Parse(f[1]); break;
                        case "soulup":
                        {
                            var t = f[3].Split(' ');
                            v.SoulDmg = int.Parse(f[1]);
                            v.SoulCrit = Mathf.Max(0, int.Parse(f[2]));
                            v.SoulCoins = Mathf.Max(0, int.Parse(t[0]));
                            v.SoulScales = Mathf.Max(0, int.Parse(t[1]));
                            v.SoulCore = Mathf.Max(0, int.Parse(t[2]));
                            break;
                        }
                        case "starter": v.Starter.Add(ulong.Parse(f[1])); break;
                        case "buy": v.Bought[P<Expansion>(f[1])] = int.Parse(f[2]); break;
                        case "win": v.Wins.Add((f[1], f.Length > 3 ? f[3] : "")); break;
                        case "helpers":
                            v.Helpers = int.Parse(f[1]);
                            v.HelperSpeed = int.Parse(f[2]);
                            v.HelperLoad = f.Length > 3 ? int.Parse(f[3]) : 0;
                            break;
                        case "oven": v.Oven = f[1] == "1"; break;
                        case "modv": mods = int.Parse(f[1]); break;
                        case "item":
                            if (f.Length > 3) v.AddItem(StoredItem.Read(f[1], f[2], f[3]));
                            break;
                        case "itemn": v.ItemCount[byte.Parse(f[1])] = int.Parse(f[2]); break;
                        case "absorb":
                        {
                            string[] m = f[3].Split(' ', 3);
                            var s = StoredItem.Read(m[0], m[1], m[2]);
                            s.Worth = int.Parse(f[2]);
                            v.Absorbed[ulong.Parse(f[1])] = s;
                            break;
                        }
                        case "absorbn": // by-id form the client reads
                            v.Absorbed[ulong.Parse(f[1])] = new StoredItem { Saved = new SavedItem { Exists = true, ItemID = byte.Parse(f[2]) }, Worth = int.Parse(f[3]) };
                            break;
                        default: ok = false; break;
                    }
                }
                catch
                {
                    ok = false;
                }
                if (!ok) v.Unknown.Add(line);
            }
            // ^ weapons are no longer enhanced: their old level becomes each known player's power module
            foreach (var kv in v.Enhance.Where(kv => GearCatalog.IsWeapon(kv.Key)).ToList())
            {
                foreach (ulong player in v.Starter.Concat(v.Names.Keys).Concat(v.Personal.Keys).Distinct())
                    v.Mods[(player, kv.Key, 0)] = Math.Max(v.ModOf(player, kv.Key, 0), Math.Min(5, kv.Value));
                v.Enhance.Remove(kv.Key);
            }
            if (mods < 2)
            {
                // range weapons kept their extra module on track 2; it now sits on track 3
                foreach (var k in v.Mods.Keys.Where(key => key.Item3 == 2 && RangeTraits.Contains(key.Item2)).ToList())
                {
                    v.Mods[(k.Item1, k.Item2, 3)] = v.Mods[k];
                    v.Mods.Remove(k);
                }
            }
            return v;
        }

        private static T P<T>(string s) => (T)Enum.Parse(typeof(T), s);
    }
}
