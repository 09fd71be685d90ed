using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// The stats page's table, kept by the server. One {name, kills, turret kills, fish coins,
    /// pieces placed, downs} row per player; "|" and a newline are the only separators, so names
    /// get scrubbed.
    /// </summary>
    public static class Stats
    {
        public class Row
        {
            public string Name;
            public int Kills, TurretKills, Fished, Built, Downs;
        }

        private static readonly Dictionary<int, Row> Rows = new Dictionary<int, Row>();

        /// <summary>Who swung on each enemy last, and when.</summary>
        private static readonly Dictionary<Creature, (int who, float t)> LastHand = new Dictionary<Creature, (int, float)>();

        private static readonly Dictionary<Creature, int> LastTurretOwner = new Dictionary<Creature, int>();
        private static readonly HashSet<int> WasAlive = new HashSet<int>();

        /// <summary>Appends a line to the fight journal, fortress-journal.txt in the BepInEx folder.</summary>
        public static void Journal(string line)
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fortress-journal.txt"), line + "\n");
        }

        /// <summary>Starts a fresh table.</summary>
        public static void Reset()
        {
            Rows.Clear();
            LastHand.Clear();
            LastTurretOwner.Clear();
            WasAlive.Clear();
            // Every player gets a row, even at 0.
            foreach (var p in PlayerManager.Players)
                if (p) RowOf(p.ObjectId);
        }

        private static Row RowOf(int playerId)
        {
            if (!Rows.TryGetValue(playerId, out var r))
            {
                var p = PlayerManager.Players.FirstOrDefault(x => x && x.ObjectId == playerId);
                Rows[playerId] = r = new Row { Name = p ? (string.IsNullOrEmpty(p.SteamName) ? "Player " + playerId : p.SteamName) : "Player " + playerId };
            }
            return r;
        }

        /// <summary>Records who hit an enemy last, and when.</summary>
        public static void HandHit(Creature c, Player p)
        {
            if (c && p) LastHand[c] = (p.ObjectId, Time.time);
        }

        public static void TurretHit(Creature c, int ownerId)
        {
            if (c && ownerId >= 0) LastTurretOwner[c] = ownerId;
        }

        public static void Built(int ownerId) { if (ownerId >= 0) RowOf(ownerId).Built++; }

        public static void Fished(int playerId, int coins) => RowOf(playerId).Fished += coins;

        /// <summary>Who to count: a hit in the last 4 seconds, else the turret's owner, else nobody.</summary>
        public static int Killed(Creature c)
        {
            int who = -1;
            if (LastHand.TryGetValue(c, out var hand) && Time.time - hand.t < 4f) RowOf(who = hand.who).Kills++;
            else if (LastTurretOwner.TryGetValue(c, out var gun)) RowOf(who = gun).TurretKills++;
            LastHand.Remove(c);
            LastTurretOwner.Remove(c);
            return who;
        }

        /// <summary>Counts a down each time a player who was alive drops out of
        /// PlayerManager.AlivePlayers.</summary>
        public static void TrackDowns()
        {
            foreach (var p in PlayerManager.Players)
            {
                if (!p) continue;
                if (PlayerManager.AlivePlayers.Contains(p)) WasAlive.Add(p.ObjectId);
                else if (WasAlive.Remove(p.ObjectId))
                {
                    RowOf(p.ObjectId).Downs++;
                    AutoTest.Count("player_downed");
                }
            }
        }

        public static string Table() => string.Join("\n", Rows.Values.Select(r =>
            $"{r.Name.Replace("|", "/").Replace("\n", " ")}|{r.Kills}|{r.TurretKills}|{r.Fished}|{r.Built}|{r.Downs}"));

        public static List<Row> Parse(string table)
        {
            var result = new List<Row>();
            foreach (var line in (table ?? "").Split('\n'))
            {
                var f = line.Split('|');
                if (f.Length < 6) continue;
                int.TryParse(f[1], out int k);
                int.TryParse(f[2], out int tk);
                int.TryParse(f[3], out int fi);
                int.TryParse(f[4], out int bu);
                int.TryParse(f[5], out int dw);
                result.Add(new Row { Name = f[0], Kills = k, TurretKills = tk, Fished = fi, Built = bu, Downs = dw });
            }
            return result;
        }
    }
}
