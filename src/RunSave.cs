/*
 * Writes the host's run state to a plain text file named after the active server save, and reads
 * it back into a Snapshot. Save, Load, Clear and Exists all resolve the same path through
 * FilePath, so each one does nothing or returns false while no save is active. The file is
 * line-based: a version line, keyed lines for next wave, coins, core HP and max, a piece count,
 * and one line per piece, with numbers in invariant culture so the space-separated fields read
 * back the same on any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FishNet;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    // Crash insurance: the next wave, coins, core HP and every placed piece,
    // keyed to the active Manage save (the HOST's, via
    // SaveManager.CurServerSave.Name).
    public static class RunSave
    {
        /// <summary>
        /// Written as the first line "v 1", and Load rejects any file whose first line differs, so
        /// changing this value makes existing checkpoints unreadable.
        /// </summary>
        private const int Version = 1;
        public struct Snapshot
        {
            public int NextWave;
            public int Coins;
            public int CoreHp;
            public int CoreMax;
            public List<PieceState> Pieces;
        }

        /// <summary>
        /// Replaces every character the platform rejects in file names with an underscore, so a
        /// save called "My:Run" becomes "My_Run" on Windows.
        /// </summary>
        private static string Safe(string save)
        {
            return string.Concat(System.Linq.Enumerable.Select(save, c =>
                System.Linq.Enumerable.Contains(Path.GetInvalidFileNameChars(), c) ? '_' : c));
        }

        /// <summary>
        /// Returns null when no save is active, which makes every caller skip its file work;
        /// otherwise the file sits in a fortress-runs folder under the BepInEx root.
        /// </summary>
        private static string FilePath()
        {
            var key = ManageSaveName();
            if (string.IsNullOrEmpty(key)) return null;
            return Path.Combine(BepInEx.Paths.BepInExRootPath,
                "fortress-runs", Safe(key) + ".txt");
        }

        // Host's active Manage save name (null while off-run/hub).
        internal static string ManageSaveName()
        {
            try
            {
                return SaveManager.CurServerSave != null
                    ? SaveManager.CurServerSave.Name : null;
            }
            catch { return null; }
        }

        public static bool Exists
        {
            get
            {
                var p = FilePath();
                return p != null && File.Exists(p);
            }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Save(int nextWave)
        {
            // Only the server writes, and only while both the build and siege singletons exist,
            // since coins, core HP and pieces are read from them.
            if (!InstanceFinder.IsServerStarted || !BuildSystem.Instance || !Siege.Instance)
                return;
            var p = FilePath();
            if (string.IsNullOrEmpty(p)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                var sb = new StringBuilder();
                sb.AppendLine("v " + Version);
                sb.AppendLine("next " + nextWave);
                sb.AppendLine("coins " + Siege.Instance.ServerCoins);
                sb.AppendLine("core " + Siege.Instance.CoreHp + " " + Siege.Instance.CoreMax);
                var pieces = BuildSystem.Instance.ServerPieces;
                sb.AppendLine("pieces " + pieces.Count);
                foreach (var q in pieces)
                    sb.AppendLine(string.Format(
                        "piece {0} {1} {2} {3} {4} {5} {6} {7} {8}",
                        (int)q.Type,
                        F(q.Pos.x), F(q.Pos.y), F(q.Pos.z), F(q.RotY),
                        q.Level, q.Branch, q.Hp, q.MaxHp));
                // tmp+rename so a crash can't leave a half-written
                // checkpoint that reads as present-but-corrupt
                var tmp = p + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                // File.Move throws when the target already exists, so the previous checkpoint has
                // to be removed first.
                if (File.Exists(p)) File.Delete(p);
                File.Move(tmp, p);
            }
            catch (Exception e)
            {
                // Failures are logged rather than thrown, so a disk error does not propagate to
                // the caller.
                BuildSystem.Log.LogWarning("Run checkpoint save failed: " + e.Message);
            }
        }

        /// <summary>
        /// Rounds to at most three decimals and drops trailing zeros, so 1.23456 gives "1.235" and
        /// 2.0 gives "2".
        /// </summary>
        private static string F(float v) => v.ToString("0.###", Inv);
        private static float F(string s) => float.Parse(s, Inv);

        public static bool Load(out Snapshot snap)
        {
            snap = default;
            var p = FilePath();
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) return false;
            try
            {
                var lines = File.ReadAllLines(p);
                // Fewer than five lines cannot hold the version, next, coins, core and pieces
                // lines, so such a file is rejected without parsing.
                if (lines.Length < 5 || lines[0].Trim() != "v " + Version) return false;
                snap.Pieces = new List<PieceState>();
                foreach (var line in lines)
                {
                    var f = line.Split(new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0) continue;
                    // Lines starting with "v", "pieces" or any unknown key fall through the switch
                    // and are ignored, so the piece count comes from the piece lines themselves.
                    switch (f[0])
                    {
                        case "next":  snap.NextWave = int.Parse(f[1], Inv); break;
                        case "coins": snap.Coins = int.Parse(f[1], Inv); break;
                        case "core":
                            snap.CoreHp = int.Parse(f[1], Inv);
                            snap.CoreMax = int.Parse(f[2], Inv);
                            break;
                        case "piece":
                            // A piece line needs the keyword plus nine values; a shorter one is
                            // dropped rather than failing the whole load.
                            if (f.Length < 10) break;
                            snap.Pieces.Add(new PieceState
                            {
                                Type = (PieceType)(byte)int.Parse(f[1], Inv),
                                Pos = new Vector3(F(f[2]), F(f[3]), F(f[4])),
                                RotY = F(f[5]),
                                Level = int.Parse(f[6], Inv),
                                Branch = int.Parse(f[7], Inv),
                                Hp = int.Parse(f[8], Inv),
                                MaxHp = int.Parse(f[9], Inv),
                            });
                            break;
                    }
                }
                // A file with no "next" or "core" line leaves these at zero and is reported as
                // missing.
                return snap.NextWave > 0 && snap.CoreMax > 0;
            }
            catch (Exception e)
            {
                // A malformed number or a missing field in the next, coins or core lines throws,
                // so the whole checkpoint is rejected.
                BuildSystem.Log.LogWarning("Run checkpoint read failed: " + e.Message);
                return false;
            }
        }

        public static void Clear()
        {
            var p = FilePath();
            if (string.IsNullOrEmpty(p)) return;
            try
            {
                if (File.Exists(p)) File.Delete(p);
                // Also removes a temporary file left by a save that stopped between writing and
                // renaming.
                if (File.Exists(p + ".tmp")) File.Delete(p + ".tmp");
            }
            catch (Exception e)
            {
                BuildSystem.Log.LogWarning("Run checkpoint delete failed: " + e.Message);
            }
        }
    }
}
