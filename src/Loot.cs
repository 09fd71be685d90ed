/*
 * Runs a server-authoritative loot economy for a fortress-defense mode and mirrors it as visuals
 * on every client. The server keeps enemy drops, scale piles and chests as records in dictionaries
 * keyed by one shared id counter. Each change goes out as a LootEvent that clients turn into
 * spinning views, chat lines and sounds. The per-save vault is loaded lazily by EnsureLoaded and
 * broadcast as VaultState at most every half second. It is written to disk through WriteSafely,
 * which never leaves a truncated file. Clients act by sending VaultRequest and LootPick
 * broadcasts, and the handlers for these are registered in Update whenever a new NetworkManager
 * appears. Update also drives the 0.2 s server tick, the delayed vault sends, view animation and
 * the scales HUD.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BranoVo
{
    // Everything here is server-authoritative. Loot lives in two forms:
    //   - an enemy drop, scale pile or chest is a record + a world view, re-sent to
    //     late joiners and cleared with the world;
    //   - the vault (VaultData) is saved in fortress-vault/<save>.txt beside the
    //     world save.
    public class Loot : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; static helpers such as ArchiveVault and ServerDropScales reach the live
        /// component through it and check it for null first.
        /// </summary>
        public static Loot Instance;
        /// <summary>
        /// The server's authoritative vault for the save named in _loadedFor. EnsureLoaded,
        /// ArchiveVault and the wipe path replace it as a whole object rather than clearing it.
        /// </summary>
        public VaultData Vault { get; private set; } = new VaultData();
        /// <summary>
        /// Non-weapon gear lying on the ground, keyed by event id. expires is a Time.time deadline
        /// set DropLife (90 s) after the drop, and ServerTick removes the entry once that deadline
        /// passes.
        /// </summary>
        readonly Dictionary<int, (Gear gear, Rarity rarity, Vector3 pos, float expires)> _drops = new Dictionary<int, (Gear, Rarity, Vector3, float)>();
        /// <summary>
        /// Unopened chests with their ground position and the wave they spawned in; the wave later
        /// decides prize count, prize quality and the chest's look.
        /// </summary>
        readonly Dictionary<int, (Vector3 pos, int wave)> _chests = new Dictionary<int, (Vector3, int)>();
        /// <summary>
        /// One counter feeds drops, scale piles and chests, so an id names at most one record
        /// across all three dictionaries. The LootPick handler relies on this when it tries _drops
        /// first and then _chests. Server start clears the records but not this counter.
        /// </summary>
        int _nextId = 1;

        /// <summary>
        /// The last vault this client received through a VaultState broadcast. The scales HUD reads
        /// it, and ServerDropScales falls back to its ScaleMult when no server is running.
        /// </summary>
        public VaultData ClientVault { get; private set; } = new VaultData();
        /// <summary>
        /// Client-side views keyed by the same ids the server uses in LootEvents. OnLoot fills
        /// them, and the Cleared event and ClearViews empty them.
        /// </summary>
        readonly Dictionary<int, GameObject> _dropViews = new Dictionary<int, GameObject>();
        readonly Dictionary<int, GameObject> _scaleViews = new Dictionary<int, GameObject>();
        readonly Dictionary<int, GameObject> _chestViews = new Dictionary<int, GameObject>();

        // Scales: the loot's cash, lying on the ground until picked up.
        readonly Dictionary<int, (Vector3 pos, int value)> _scales = new Dictionary<int, (Vector3, int)>();
        // Weapons spawned as loot: stored into the vault when a player walks over them.
        readonly HashSet<Item> _lootWeapons = new HashSet<Item>();
        /// <summary>
        /// For each free item, the time it was first seen at roughly its current spot. ServerLying
        /// rebuilds this dictionary on every refresh, so items no longer seen drop out of it.
        /// </summary>
        Dictionary<Item, (float since, Vector3 pos)> _still = new Dictionary<Item, (float since, Vector3 pos)>();
        /// <summary>
        /// Cached result of ServerLying. Between the 2 s refreshes every caller gets this same list
        /// instance back.
        /// </summary>
        readonly List<Lying> _lying = new List<Lying>();
        /// <summary>
        /// Items helpers must leave alone, mapped to the Time.time when they may collect them
        /// again. Wait sets 180 s, and ServerLying prunes expired or destroyed entries.
        /// </summary>
        readonly Dictionary<Item, float> _helpersWait = new Dictionary<Item, float>();
        /// <summary>
        /// PickRadius (1.2) is the walk-over distance in ServerTick; ReachRadius (4) limits an
        /// explicit LootPick request; DropLife is how many seconds a gear record stays before it
        /// vanishes unstored.
        /// </summary>
        const float PickRadius = 1.2f, ReachRadius = 4f, DropLife = 90f;
        /// <summary>
        /// Chance per opened chest of an extra prize. OpenChest turns half of these hits into one
        /// of the game's guns, so each outcome comes up about 15% of the time.
        /// </summary>
        public const float GameItemChance = 0.3f;
        public const float ScaleRadius = 1.5f;
        public const float EliteScaleChance = 0.25f;
        /// <summary>
        /// Written into LootEvent.Who for helper pickups; OnLoot compares Who against it and shows
        /// the localized helper label instead of a player name.
        /// </summary>
        public const string HelperWho = "\u0001helper";
        /// <summary>
        /// Seconds a free item must stay within 0.5 units of one spot before ServerLying offers it
        /// to helpers.
        /// </summary>
        public const float LieStill = 15f;
        /// <summary>
        /// Base shop prices, all passed through Siege.Money before use. SpecialBest and GatlingBest
        /// are the best wave a vault needs before special gear goes on sale, and GatlingBest also
        /// marks the top chest tier.
        /// </summary>
        public const int WeaponPrice = 300;
        public const int SpecialPrice = 5000;
        public const int SpecialBest = 10;
        public const int GatlingBest = 80;
        public const int ActivePrice = 150;
        /// <summary>
        /// Fraction of a milestone's base souls that SoulReward pays out. For example, wave 40 has
        /// a base of 20 souls, so it pays 6.
        /// </summary>
        public const float RecordShare = 0.3f;
        /// <summary>
        /// Name of the save whose vault is in Vault. While it is null or empty, SaveVault,
        /// FlushVault and Snapshot do nothing.
        /// </summary>
        string _loadedFor;
        float _nextTick;
        float _nextLying;
        float _nextFull;
        /// <summary>
        /// The NetworkManager the broadcast handlers were registered on; Update compares against it
        /// so registration happens once per manager instance.
        /// </summary>
        NetworkManager _registeredOn;

        /// <summary>
        /// Spawnable names looked up with GameInfo.GetSpawnable. The chosen name also travels to
        /// clients as "name:0" and is localized there under the key "item_" plus the name.
        /// </summary>
        static readonly string[] GameItems = { "knife", "brassknuckles", "dynamite", "disc", "moneyinabottle" };
        /// <summary>
        /// Built once, at type initialization, from every weapon kind that GearCatalog.IsGameGun
        /// accepts; OpenChest picks from it uniformly.
        /// </summary>
        static readonly Gear[] GameGuns = GearCatalog.WeaponKinds.Where(GearCatalog.IsGameGun).ToArray();
        /// <summary>
        /// Items the server just handed to a player, mapped to an expiry time. Storable refuses
        /// them until then, so the vault and the helpers don't swallow an item before the player
        /// has picked it up.
        /// </summary>
        static readonly Dictionary<Item, float> HandedOut = new Dictionary<Item, float>();
        /// <summary>
        /// Reflective handle to the game's item-to-save converter. When the lookup fails it is
        /// null, and SavedOf then returns null instead of throwing.
        /// </summary>
        static readonly System.Reflection.MethodInfo ToSaved = AccessTools.Method(typeof(SaveManager), "ItemToSavedItem");
        /// <summary>
        /// The game's private base worth of an item, read by ItemWorth to value stored items for
        /// selling.
        /// </summary>
        static readonly System.Reflection.FieldInfo WorthField = AccessTools.Field(typeof(Item), "_worth");
        /// <summary>
        /// One material per rarity, shared by all drop views so the discs under drops don't create
        /// a new material each time.
        /// </summary>
        static readonly Dictionary<Rarity, Material> BeamMats = new Dictionary<Rarity, Material>();
        static readonly System.Reflection.MethodInfo StartEatingMethod = AccessTools.Method(typeof(PlayerEating), "StartEating");
        /// <summary>
        /// Lazily filled by ShopItems; an empty list is treated as not yet found and the scan runs
        /// again.
        /// </summary>
        static List<byte> _explosives;
        static bool _noneLogged;

        /// <summary>
        /// Registers FishNet serializers for the four broadcast structs before any broadcast is
        /// sent. Each reader must consume fields in exactly the order its writer emits them.
        /// </summary>
        static Loot()
        {
            // A pick request carries only the record id; the server finds the sender from the
            // connection itself.
            GenericWriter<LootPick>.SetWrite((w, v) => w.WriteInt32(v.Id));
            GenericReader<LootPick>.SetRead(r => new LootPick { Id = r.ReadInt32() });
            // A null Data string is sent as an empty string, so the receiver never parses null.
            GenericWriter<VaultState>.SetWrite((w, v) => w.WriteString(v.Data ?? ""));
            GenericReader<VaultState>.SetRead(r => new VaultState { Data = r.ReadString() });
            // A VaultRequest packs into eight bytes, and every field is cast to a byte. Count,
            // Slot, Into and Stars therefore hold 0–255, and larger enum values keep only their
            // low eight bits.
            GenericWriter<VaultRequest>.SetWrite((w, v) =>
            {
                w.WriteByte((byte)v.Action);
                w.WriteByte((byte)v.Gear);
                w.WriteByte((byte)v.Rarity);
                w.WriteByte(v.Slot);
                w.WriteByte(v.Item);
                w.WriteByte(v.Count);
                w.WriteByte(v.Into);
                w.WriteByte(v.Stars);
            });
            GenericReader<VaultRequest>.SetRead(r => new VaultRequest
            {
                Action = (VaultAction)r.ReadByte(), Gear = (Gear)r.ReadByte(), Rarity = (Rarity)r.ReadByte(),
                Slot = r.ReadByte(), Item = r.ReadByte(), Count = r.ReadByte(), Into = r.ReadByte(), Stars = r.ReadByte(),
            });
            // Id, kind, position, gear, rarity and three strings. Null strings go out as empty
            // ones, which is why receivers test Who and Data with string.IsNullOrEmpty.
            GenericWriter<LootEvent>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.Id);
                w.WriteByte((byte)v.What);
                w.WriteVector3(v.Pos);
                w.WriteByte((byte)v.Gear);
                w.WriteByte((byte)v.Rarity);
                w.WriteString(v.Who ?? "");
                w.WriteString(v.Data ?? "");
                w.WriteString(v.Item ?? "");
            });
            GenericReader<LootEvent>.SetRead(r => new LootEvent
            {
                Id = r.ReadInt32(), What = (LootWhat)r.ReadByte(), Pos = r.ReadVector3(), Gear = (Gear)r.ReadByte(),
                Rarity = (Rarity)r.ReadByte(), Who = r.ReadString(), Data = r.ReadString(), Item = r.ReadString(),
            });
        }

        /// <summary>
        /// The key a player's vault entries are filed under. It is the SteamID when there is one;
        /// otherwise the network object id is widened through uint, so ObjectId 7 gives key 7.
        /// </summary>
        public static ulong KeyOf(Player p)
        {
            return p.SteamID != 0 ? p.SteamID : (uint)p.ObjectId;
        }

        /// <summary>
        /// Zero when there is no local player, so callers can compare keys without a null check.
        /// </summary>
        public static ulong MyKey => Player.LocalPlayer ? KeyOf(Player.LocalPlayer) : 0UL;

        /// <summary>
        /// Display name used as LootEvent.Who. Clients compare it with their own NameOf result to
        /// decide whether a pickup was theirs; without a Steam name it becomes "Player " followed
        /// by the object id.
        /// </summary>
        internal static string NameOf(Player p)
        {
            return !string.IsNullOrEmpty(p.SteamName) ? p.SteamName : "Player " + p.ObjectId;
        }

        // --- Packing/unpacking for broadcasts -------------------------------

        static string Pack(IEnumerable<(Gear, Rarity)> items)
        {
            // Encodes prizes as "gear:rarity" pairs of enum numbers joined by commas; for example,
            // gear 3 at rarity 2 followed by gear 5 at rarity 0 gives "3:2,5:0".
            return string.Join(",", System.Linq.Enumerable.Select(items, i => (int)i.Item1 + ":" + (int)i.Item2));
        }

        /// <summary>
        /// Lazily decodes Pack's format. A null or empty string yields one empty piece, which has a
        /// single field and is skipped. Each number passes through byte, so only its low eight bits
        /// reach the enum.
        /// </summary>
        static IEnumerable<(Gear gear, Rarity rarity)> Unpack(string s)
        {
            var pieces = (s ?? "").Split(',');
            foreach (string piece in pieces)
            {
                var fields = piece.Split(':');
                if (fields.Length != 2)
                {
                    continue;
                }
                // int.Parse throws on a non-numeric field, and it does so while the caller is
                // enumerating, not when Unpack is called.
                yield return ((Gear)(byte)int.Parse(fields[0]), (Rarity)(byte)int.Parse(fields[1]));
            }
        }

        /// <summary>
        /// Turns a packed prize list into a line of localized gear labels for chat messages.
        /// </summary>
        static string Labels(string packed)
        {
            return string.Join("、", System.Linq.Enumerable.Select(Unpack(packed),
                i => GearCatalog.Label(i.gear, i.rarity)));
        }

        // --- Lifecycle ------------------------------------------------------

        void Awake()
        {
            // Whichever Loot component wakes last becomes the one the static members reach.
            Instance = this;
        }

        void Update()
        {
            // Re-register when a new NetworkManager appears (a new host/client).
            var nm = InstanceFinder.NetworkManager;
            // Registration runs only when the manager instance changes, such as a new host or
            // client session. Handlers from an earlier manager are not removed here.
            if (nm && nm != _registeredOn)
            {
                _registeredOn = nm;
                // Replaces the whole client copy on every state message; nothing is merged.
                nm.ClientManager.RegisterBroadcast<VaultState>((s, c) => { ClientVault = VaultData.Read(s.Data); });
                nm.ClientManager.RegisterBroadcast<LootEvent>((e, c) => OnLoot(e));
                // A request is tied to the player whose Owner is the sending connection.
                // Connections that own no player are ignored, so a client can't act for someone
                // else.
                nm.ServerManager.RegisterBroadcast<VaultRequest>(Net.Safe<VaultRequest>((conn, req, c) =>
                {
                    var who = System.Linq.Enumerable.FirstOrDefault(PlayerManager.Players, p => p && p.Owner == conn);
                    if (who)
                    {
                        ServerRequest(who, req);
                    }
                }));
                // The drop is tried first, within ReachRadius (4 units, compared as 16 squared).
                // Because ids are shared, an id that names a drop can't also name a chest, so
                // falling through to the chest test is safe.
                nm.ServerManager.RegisterBroadcast<LootPick>(Net.Safe<LootPick>((conn, req, c) =>
                {
                    var who = System.Linq.Enumerable.FirstOrDefault(PlayerManager.Players, p => p && p.Owner == conn);
                    if (!who || !who.Transform)
                    {
                        return;
                    }
                    // Picking stores the gear or salvages it, and then the vault change is queued
                    // for broadcast.
                    if (_drops.TryGetValue(req.Id, out var d) && (d.pos - who.Transform.position).sqrMagnitude < ReachRadius * ReachRadius)
                    {
                        ServerPick(req.Id, who);
                        SaveVault();
                        return;
                    }
                    // Chests allow 5 units (25 squared). Opening one saves through OpenChest
                    // itself.
                    if (_chests.TryGetValue(req.Id, out var chest)
                        && (chest.pos - who.Transform.position).sqrMagnitude < 25f)
                    {
                        OpenChest(who, req.Id);
                    }
                }));
                // Late joiners get the vault and then every live record, re-sent exactly as if it
                // had just been created. Weapon drops are real network items, so they are not part
                // of this replay.
                nm.SceneManager.OnClientLoadedStartScenes += (conn, asServer) =>
                {
                    if (!asServer)
                    {
                        return;
                    }
                    SendVault(conn);
                    foreach (var kv in _drops)
                    {
                        InstanceFinder.ServerManager.Broadcast(conn, new LootEvent
                        {
                            Id = kv.Key, What = LootWhat.Drop, Pos = kv.Value.pos,
                            Gear = kv.Value.gear, Rarity = kv.Value.rarity,
                        });
                    }
                    foreach (var kv in _chests)
                    {
                        InstanceFinder.ServerManager.Broadcast(conn, new LootEvent
                        {
                            Id = kv.Key, What = LootWhat.Chest, Pos = kv.Value.pos,
                            Data = kv.Value.wave.ToString(),
                        });
                    }
                    foreach (var kv in _scales)
                    {
                        InstanceFinder.ServerManager.Broadcast(conn, new LootEvent
                        {
                            Id = kv.Key, What = LootWhat.Scales, Pos = kv.Value.pos, Data = kv.Value.value.ToString(),
                        });
                    }
                };
                // A server that starts begins without the last world's drops and chests.
                nm.ServerManager.OnServerConnectionState += a =>
                {
                    // Clears only on Starting, so a world's records never carry over into the next
                    // hosted session.
                    if (a.ConnectionState == LocalConnectionState.Starting)
                    {
                        _drops.Clear();
                        _scales.Clear();
                        _chests.Clear();
                    }
                };
                nm.ClientManager.OnClientConnectionState += a =>
                {
                    // A client starting a connection drops every view and its vault copy, so
                    // nothing from a previous server lingers.
                    if (a.ConnectionState == LocalConnectionState.Starting)
                    {
                        ClearViews();
                    }
                };
            }

            // Server logic runs at most five times a second, and this timer is independent of the
            // send throttle.
            if (InstanceFinder.IsServerStarted && Time.time >= _nextTick)
            {
                _nextTick = Time.time + 0.2f;
                ServerTick();
            }
            // Sends the trailing change. When SaveVault was called inside the 0.5 s window it only
            // set _unsent, so the last change reaches clients at most half a second late.
            if (_unsent && Time.time >= _nextSend)
            {
                SendChange();
            }
            // Runs on every instance, host included, because views exist wherever a client is
            // connected.
            AnimateViews();
            DrawScalesHud();
        }

        // --- Saving + sync --------------------------------------------------

        // Once per save and session, the world save and its vault are copied to
        // fortress-backups; the ten newest copies are kept.
        static readonly HashSet<string> BackedUp = new HashSet<string>();

        /// <summary>
        /// Copies the world save and its vault to fortress-backups once per save name per process;
        /// BackedUp.Add returns false for a name already handled.
        /// </summary>
        static void BackupSave(string save)
        {
            if (!BackedUp.Add(save))
            {
                return;
            }
            try
            {
                var root = Path.Combine(BepInEx.Paths.BepInExRootPath, "fortress-backups");
                Directory.CreateDirectory(root);
                // Each character that is invalid in file names becomes '_', so the save name can
                // be part of a backup file name.
                var name = string.Concat(save.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                // Fixed-width timestamp, so copies made at different times sort in time order by
                // name.
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var saves = Path.Combine(Application.persistentDataPath, "Saves");
                // Every Saves subfolder holding this save's .txt is copied, with the parent
                // folder's name added so copies from different folders don't overwrite each other.
                foreach (var path in Directory.Exists(saves) ? Directory.GetFiles(saves, save + ".txt", SearchOption.AllDirectories) : new string[0])
                {
                    File.Copy(path, Path.Combine(root, name + "-" + stamp + "-" + Path.GetFileName(Path.GetDirectoryName(path)) + ".txt"), true);
                }
                if (File.Exists(FilePath(save)))
                {
                    File.Copy(FilePath(save), Path.Combine(root, name + "-" + stamp + "-vault.txt"), true);
                }
                // Pruning sorts this save's files (the name prefix followed by a timestamp) in
                // descending order and deletes everything after the first ten. It counts files, not
                // backup runs: one run that copies a world and a vault adds two files, and Snapshot
                // files share the same prefix, so they count too.
                var old = Directory.GetFiles(root, name + "-*").Where(f =>
                {
                    var rest = Path.GetFileName(f).Substring(name.Length + 1);
                    return rest.Length > 15 && rest[15] == '-' && DateTime.TryParseExact(rest.Substring(0, 15), "yyyyMMdd-HHmmss",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
                }).ToArray();
                foreach (var f in System.Linq.Enumerable.Skip(System.Linq.Enumerable.OrderByDescending(old, f => f), 10))
                {
                    File.Delete(f);
                }
            }
            catch (Exception e)
            {
                // A failure stops the backup partway. The save is already in BackedUp, so it is
                // not tried again this session.
                BuildSystem.Log.LogWarning("Save backup failed: " + e.Message);
            }
        }

        /// <summary>
        /// The vault lives in fortress-vault under the BepInEx root, one .txt per sanitized save
        /// name.
        /// </summary>
        static string FilePath(string save)
        {
            return Path.Combine(BepInEx.Paths.BepInExRootPath, "fortress-vault", Safe(save) + ".txt");
        }

        static string Safe(string save)
        {
            return string.Concat(save.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }

        // Loads the vault for the current world (server-side).
        void EnsureLoaded()
        {
            // Does nothing until the server has a named save, and again when that save is already
            // loaded. Server entry points can therefore call it freely, even every tick.
            var save = SaveManager.CurServerSave?.Name;
            if (string.IsNullOrEmpty(save) || save == _loadedFor)
            {
                return;
            }
            // Marked before reading, so a failed read still counts as loaded and leaves an empty
            // vault in place.
            _loadedFor = save;
            BackupSave(save);
            // ReadSafely falls back to the .backup file and returns null when both files are
            // missing or blank; a new empty vault is used then.
            var text = ReadSafely(FilePath(save));
            Vault = text != null ? VaultData.Read(text) : new VaultData();
            BuildSystem.Log.LogInfo(string.Format("Vault for save '{0}': {1} gear and weapons, {2} of the game's items, {3}/{4} slots, {5} fortress slots in use.",
                save, System.Linq.Enumerable.Sum(Vault.Owned.Values), Vault.Items.Count,
                Vault.SlotsUsed, Vault.StorageSlots, Vault.Fortress.Count));
            // Every client receives the newly loaded vault at once.
            SendVault(null);
        }

        // Records a vault change. On the server the change is sent to the clients
        // (at most twice a second); without a server the file is written at once.
        internal void SaveVault()
        {
            // Without a loaded save there is nothing to record, and the change stays in memory
            // only.
            if (string.IsNullOrEmpty(_loadedFor))
            {
                return;
            }
            // Without a server (singleplayer tools or tests) there is no one to broadcast to, so
            // the file is written immediately.
            if (!InstanceFinder.IsServerStarted)
            {
                FlushVault();
                return;
            }
            // On a server only the broadcast is scheduled; the file is written only by FlushVault.
            // For example, a change at t=10.0 sends at once and sets the window to 10.5; a change
            // at 10.2 only sets _unsent, and Update sends it at 10.5.
            _unsent = true;
            if (Time.time >= _nextSend)
            {
                SendChange();
            }
        }

        void SendChange()
        {
            // Clears the flag first, so changes made during the send are scheduled anew, and opens
            // the next 0.5 s window.
            _unsent = false;
            _nextSend = Time.time + 0.5f;
            SendVault(null);
        }

        /// <summary>
        /// Writes the vault to its file and returns false, keeping the old file, when the write
        /// can't be confirmed. The file form comes from Write(false), while broadcasts use
        /// Write(true).
        /// </summary>
        internal bool FlushVault()
        {
            if (string.IsNullOrEmpty(_loadedFor))
            {
                return false;
            }
            bool done = WriteSafely(FilePath(_loadedFor), Vault.Write(false));
            if (!done)
            {
                BuildSystem.Log.LogError("The vault of '" + _loadedFor + "' couldn't be written: the last good one is kept.");
            }
            return done;
        }

        // Writes text to path without ever leaving a truncated file: the new text
        // lands on a temp file, is read back, and swapped in. The file being
        // replaced is kept as path.backup.
        public static bool WriteSafely(string path, string text)
        {
            // The temp file sits beside the target so the swap stays inside one directory.
            var temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, text);
                // Reading the text back catches a short or failed write before the good file is
                // touched; in that case false is returned and the old file stays as it was.
                if (File.ReadAllText(temp) != text)
                {
                    return false;
                }
                if (!File.Exists(path))
                {
                    File.Move(temp, path);
                }
                else
                {
                    // When an old file exists, File.Replace swaps the temp in and moves the old
                    // file to .backup, but only if the old file has text. A blank file therefore
                    // never overwrites a good backup.
                    File.Replace(temp, path, string.IsNullOrWhiteSpace(File.ReadAllText(path)) ? null : path + ".backup");
                }
                return true;
            }
            catch (Exception e)
            {
                BuildSystem.Log?.LogWarning("Writing " + path + ": " + e.Message);
                return false;
            }
            finally
            {
                // Runs on every exit, including an early false return, so a stale .tmp never
                // remains; errors from the cleanup are ignored.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            }
        }

        // The last good copy of a document: its file, or the .backup beside it.
        public static string ReadSafely(string path)
        {
            // The main file is tried first, then the .backup. A blank file counts as missing, and
            // an exception on one candidate is logged before the next one is tried.
            foreach (var candidate in new[] { path, path + ".backup" })
            {
                try
                {
                    var text = File.Exists(candidate) ? File.ReadAllText(candidate) : null;
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }
                    if (candidate != path)
                    {
                        BuildSystem.Log?.LogWarning(path + " is missing or empty: read its backup instead.");
                    }
                    return text;
                }
                catch (Exception e)
                {
                    BuildSystem.Log?.LogWarning("Reading " + candidate + ": " + e.Message);
                }
            }
            return null;
        }

        // A deleted world's vault is archived out of the way, never deleted.
        internal static void ArchiveVault(string save)
        {
            try
            {
                // Moves a deleted world's vault to fortress-backups under a name starting with
                // "deleted-", which BackupSave's pruning prefix doesn't match.
                var path = FilePath(save);
                var archive = Path.Combine(BepInEx.Paths.BepInExRootPath, "fortress-backups");
                // When the archived save is the loaded one, the vault is forgotten, so the next
                // EnsureLoaded for that name starts from scratch.
                if (Instance && Instance._loadedFor == save)
                {
                    Instance._loadedFor = null;
                    Instance.Vault = new VaultData();
                }
                // When the main file is missing the method returns here, before the .backup delete
                // is reached.
                if (!File.Exists(path))
                {
                    return;
                }
                Directory.CreateDirectory(archive);
                File.Move(path, Path.Combine(archive, string.Format("deleted-{0}-{1:yyyyMMdd-HHmmss}-vault.txt", Safe(save), DateTime.Now)));
                // Its backup would resurface this vault if the save comes back.
                if (File.Exists(path + ".backup"))
                {
                    File.Delete(path + ".backup");
                }
                BuildSystem.Log.LogInfo("Save '" + save + "' deleted: its vault moved to " + archive + ".");
            }
            catch (Exception e)
            {
                BuildSystem.Log.LogWarning("Archiving the vault of '" + save + "': " + e.Message);
            }
        }

        /// <summary>
        /// A client's request for a fresh copy. The server answers with SendVault(null), which
        /// reaches every client.
        /// </summary>
        public void RequestVaultSync()
        {
            if (InstanceFinder.ClientManager)
            {
                InstanceFinder.ClientManager.Broadcast(new VaultRequest { Action = VaultAction.Sync });
            }
        }

        /// <summary>
        /// A null connection broadcasts to all clients; a given connection gets a private copy,
        /// which late joiners use. Off the server it does nothing.
        /// </summary>
        void SendVault(NetworkConnection to)
        {
            if (!InstanceFinder.IsServerStarted)
            {
                return;
            }
            var s = new VaultState { Data = Vault.Write(true) };
            if (to != null)
            {
                InstanceFinder.ServerManager.Broadcast(to, s);
            }
            else
            {
                InstanceFinder.ServerManager.Broadcast(s);
            }
        }

        /// <summary>
        /// Off the server nothing is sent, but the callers still change their records, so server
        /// logic keeps working without clients.
        /// </summary>
        static void Broadcast(LootEvent e)
        {
            if (InstanceFinder.IsServerStarted)
            {
                InstanceFinder.ServerManager.Broadcast(e);
            }
        }

        // The scales earned and spent this round.
        public int RoundScaleIncome { get; private set; }
        /// <summary>
        /// Both counters are reset by ServerNewRound. ServerRequest splits each vault scale change
        /// into income or spending.
        /// </summary>
        public int RoundScaleSpent { get; private set; }

        /// <summary>
        /// Drops made this round. DropChance guarantees the first drop from wave 2 on while this is
        /// zero.
        /// </summary>
        int _roundDrops;

        /// <summary>Round start: weapons kept in personal slots appear around the
        /// ready circle, and players who never had one get a starter rocket. Server.</summary>
        public void ServerNewRound()
        {
            // Counters are reset before any early return, so a round never inherits the last
            // round's totals.
            _roundDrops = 0;
            RoundScaleIncome = 0;
            RoundScaleSpent = 0;
            EnsureLoaded();
            var fort = FortressIsland.Instance;
            // Spawning needs the weapon prefabs and an island; without them no weapons are handed
            // out and no starter is granted.
            if (!WeaponItems.Ready || !fort || !fort.Exists)
            {
                return;
            }
            var circle = fort.Center + FortressIsland.ReadyLocal;
            int n = 0; bool subsequent = false;
            // Each call moves 40° around a 3-unit circle, 0.8 units up. Call 0 lands straight
            // ahead and call 1 at 40°; the tenth call comes back to the first spot.
            Vector3 Where() => circle + Quaternion.Euler(0f, 40f * n++, 0f) * Vector3.forward * 3f + Vector3.up * 0.8f;
            foreach (var owned in Vault.Personal.Values)
            {
                // ToList is needed because each weapon is removed from the list being read.
                foreach (var w in owned.Where(x => GearCatalog.IsWeapon(x.Item1)).ToList())
                {
                    // The spawned weapon is marked so helpers leave it alone for 180 s and players
                    // can pick it up.
                    var spawned = WeaponItems.ServerSpawn(w.Item1, w.Item2, Where(), 0);
                    Wait(spawned);
                    if (!spawned)
                    {
                        continue;
                    }
                    owned.Remove(w);
                    subsequent = true;
                }
            }
            bool first = false;
            // A rocket each, once per player ever.
            foreach (var p in PlayerManager.Players.Where(p => p))
            {
                var key = KeyOf(p);
                // Vault.Starter is persistent, so each player key gets a rocket once ever, and
                // only when the player carries no weapon at that moment.
                if (!Vault.Starter.Contains(key) && !WeaponItems.Carries(p))
                {
                    var rocket = WeaponItems.ServerSpawn(Gear.Rocket, Rarity.Common, Where(), 0);
                    if (!rocket)
                    {
                        continue;
                    }
                    Vault.Starter.Add(key);
                    Wait(rocket);
                    subsequent = first = true;
                    AutoTest.Count("starter_weapon", 1);
                }
            }
            // Saves only when the vault changed; the announcement plays only when a starter rocket
            // was granted.
            if (subsequent) SaveVault();
            if (first) Fx.Announce("starterWeapon", 0);
        }

        /// <summary>
        /// Public and static so tests can change the base chances; DropChance reads them on every
        /// kill.
        /// </summary>
        public static float NormalDrop = 0.06f, EliteDrop = 0.35f;

        /// <summary>The drop chance for one kill: bosses always drop, and from wave 2
        /// on a round's first drop is guaranteed; luck multiplies it. Pure, for the tests.</summary>
        public static float DropChance(EnemyKind kind, bool elite, int wave, int roundDrops, float luck)
        {
            // Bosses have chance 1, elites 0.35 and others 0.06. For example, a normal kill at
            // wave 1 gives 0.06.
            float chance = EnemyCatalog.IsBoss(kind) ? 1f : elite ? EliteDrop : NormalDrop;
            // From wave 2 the round's first drop is certain: a normal kill at wave 3 with no drops
            // yet this round gives 1.
            if (roundDrops == 0 && wave >= 2)
            {
                chance = 1f;
            }
            // Luck below 1 never lowers the chance (0.5 becomes 1). Luck 2 doubles an elite's
            // chance to 0.7. Results above 1 simply mean a certain drop.
            return chance * Mathf.Max(1f, luck);
        }

        public void ServerOnKill(Vector3 pos, EnemyKind kind, bool elite, int killerId, int wave)
        {
            // The killer is found by object id. The killer's Lucky Charm value from their personal
            // slots serves as luck, and 0 is used when no player matches.
            var killer = System.Linq.Enumerable.FirstOrDefault(PlayerManager.Players, p => p && p.ObjectId == killerId);
            float chance = DropChance(kind, elite, wave, _roundDrops,
                killer ? Vault.PersonalValue(KeyOf(killer), Gear.LuckyCharm) : 0f);
            // A boss always unlocks a blueprint and drops legendary gear, and it returns before
            // the scale and normal drop rolls.
            if (EnemyCatalog.IsBoss(kind))
            {
                ServerUnlockRandom(killer);
                Drop(GearCatalog.RandomGear(), Rarity.Legendary, pos);
                _roundDrops++;
                AutoTest.Count("boss_legendary_drop", 1);
                return;
            }
            // Elites sometimes drop a scale pile; other enemies a smaller one, more
            // likely in later waves.
            if (elite && !EnemyCatalog.IsBoss(kind) && UnityEngine.Random.value < EliteScaleChance)
            {
                ServerDropScales(pos, 2 + Mathf.Max(0, wave) / 5, 1, 0f);
            }
            else if (!EnemyCatalog.IsBoss(kind) && UnityEngine.Random.value < Mathf.Min(0.4f, 0.1f + Mathf.Max(0, wave) * 0.002f))
            {
                ServerDropScales(pos, 1 + Mathf.Max(0, wave) / 15, 1, 0.9f);
            }
            // The gear roll is independent of the scale roll, so one kill can leave both.
            if (UnityEngine.Random.value >= chance)
            {
                return;
            }
            // Rarity rolls with the wave; a legendary Lucky Charm nudges it one step up.
            var rarity = EnemyCatalog.IsBoss(kind) ? Rarity.Legendary : GearCatalog.Roll(wave, Rarity.Common);
            // A legendary Lucky Charm raises the rarity byte by one, but only below 3, so a byte 2
            // roll becomes 3 and a 3 stays.
            if (killer && Perks.Legend(killer, Gear.LuckyCharm) && (byte)rarity < 3)
            {
                rarity = (Rarity)((byte)rarity + 1);
                Perks.Proc(Gear.LuckyCharm, pos);
            }
            Drop(GearCatalog.RandomGear(), rarity, pos);
            _roundDrops++;
        }

        // The ground top under a point, skipping walls and the fortress core.
        internal static bool Ground(Vector3 from, float depth, out Vector3 at)
        {
            // RaycastAll returns hits in no set order, so they are sorted nearest-first. The first
            // hit that is neither a wall nor the fortress core counts as ground.
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, depth, (int)GameInfo.LevelLayer).OrderBy(h => h.distance))
            {
                if (!BuildSystem.IsWall(hit.collider) && hit.collider.gameObject.name != "FortressCore")
                {
                    at = hit.point;
                    return true;
                }
            }
            // On a miss the start point comes back unchanged along with false, so callers that
            // ignore the result still get a usable position.
            at = from;
            return false;
        }

        void Drop(Gear g, Rarity r, Vector3 pos)
        {
            // The ray starts 2 units above the kill and searches 40 units down; the record sits
            // 0.5 above the ground it finds.
            if (Ground(pos + Vector3.up * 2f, 40f, out var ground))
            {
                pos = ground + Vector3.up * 0.5f;
            }
            // Never under water.
            pos.y = Mathf.Max(pos.y, WaterManager.GetWaterHeight(pos) + 0.3f);
            // A weapon drop is a real item on the ground; other gear stays a record
            // with a view.
            if (GearCatalog.IsWeapon(g))
            {
                // Weapons spawn 0.5 higher as real items and are tracked in _lootWeapons for
                // walk-over storing. When the spawn fails, the code falls through and makes a gear
                // record instead.
                var item = WeaponItems.ServerSpawn(g, r, pos + Vector3.up * 0.5f, 0);
                if (item)
                {
                    _lootWeapons.Add(item);
                    AutoTest.Count("loot_dropped", 1);
                    return;
                }
            }
            // A non-weapon drop becomes a record that expires after DropLife seconds, and every
            // client is told to show it.
            int id = _nextId++;
            _drops[id] = (g, r, pos, Time.time + DropLife);
            Broadcast(new LootEvent { Id = id, What = LootWhat.Drop, Pos = pos, Gear = g, Rarity = r });
            AutoTest.Count("loot_dropped", 1);
        }

        public bool ServerUnlockRandom(Player who)
        {
            EnsureLoaded();
            // Picks uniformly among piece types the vault can't build yet, and returns false once
            // every type is unlocked.
            var remaining = Enum.GetValues(typeof(PieceType)).Cast<PieceType>().Where(t => !Vault.CanBuild(t)).ToList();
            if (remaining.Count == 0)
            {
                return false;
            }
            var pick = remaining[UnityEngine.Random.Range(0, remaining.Count)];
            Vault.Unlocked.Add(pick);
            SaveVault();
            // With no player the Who field is empty, and clients then show the team version of the
            // message.
            Broadcast(new LootEvent { What = LootWhat.Blueprint, Who = who ? NameOf(who) : "", Data = pick.ToString() });
            Fx.Announce("blueprintBanner", 0);
            AutoTest.Count("blueprints", 1);
            return true;
        }

        public void ServerSpawnChest(int wave)
        {
            var fort = FortressIsland.Instance;
            // Chests need the island because their position is built from its centre.
            if (fort == null || !fort.Exists)
            {
                return;
            }
            // Spread around the fortress centre on a spiral, on the ground.
            int n = _chests.Count;
            // Chests follow a spiral: each one turns 2.39996 rad more. The radius is 3.2 for chest
            // counts 0–5, 4.3 for 6–11 and 5.4 for 12–17, and then it starts over. n is the
            // current count, so after openings a new chest can reuse an earlier spot.
            float angle = n * 2.39996f; float radius = 3.2f + 1.1f * (n / 6 % 3);
            var ground = fort.Center + new Vector3(Mathf.Cos(angle) * radius, 4f, Mathf.Sin(angle) * radius - 3f);
            // The ray starts 4 units above the ring and searches 10 down. If it finds no ground,
            // the chest stays at that starting height.
            Ground(ground, 10f, out var pos);
            int id = _nextId++;
            _chests[id] = (pos, wave);
            Broadcast(new LootEvent { Id = id, What = LootWhat.Chest, Pos = pos, Data = wave.ToString() });
            Fx.Announce("chestBanner", 0);
            AutoTest.Count("chests", 1);
        }

        /// <summary>How many prizes a chest holds and what quality: more in later
        /// waves, rolled a little above the wave. Pure, for the tests.</summary>
        public static List<(Gear gear, Rarity rarity)> ChestRoll(int wave)
        {
            // Two prizes, three from wave 10 and four from wave 20. Each is rolled as if five
            // waves later, so at wave 15 three prizes are rolled at wave 20 quality.
            int count = 2 + (wave >= 10 ? 1 : 0) + (wave >= 20 ? 1 : 0);
            var prizes = new List<(Gear gear, Rarity rarity)>();
            for (int i = 0; i < count; i++)
            {
                prizes.Add((GearCatalog.RandomGear(), GearCatalog.Roll(wave + 5, Rarity.Common)));
            }
            return prizes;
        }

        void OpenChest(Player who, int id)
        {
            if (!_chests.TryGetValue(id, out var chest))
            {
                return;
            }
            var prizes = ChestRoll(chest.wave);
            // ForceGameItem forces a game item and skips the swap to a gun, so tests always see
            // the item path.
            bool gameItem = UnityEngine.Random.value < GameItemChance || AutoTest.ForceGameItem;
            // Half the game-item chances become one of the game's own guns instead.
            if (gameItem && !AutoTest.ForceGameItem && UnityEngine.Random.value < 0.5f)
            {
                // The game gun is added as a normal prize, so it is spawned, counted in best and
                // listed in the chest message.
                prizes.Add((GameGuns[UnityEngine.Random.Range(0, GameGuns.Length)], GearCatalog.Roll(chest.wave + 5, Rarity.Common)));
                gameItem = false;
            }
            // Only weapon prizes advance n, so weapons land at 90° steps 0.8 units around the
            // chest, 1.2 up.
            int n = 0;
            foreach (var prize in prizes)
            {
                // A chest opened without a player (the round-end sweep) stores its weapons too.
                if (GearCatalog.IsWeapon(prize.gear) && who)
                {
                    var item = WeaponItems.ServerSpawn(prize.gear, prize.rarity,
                        chest.pos + Quaternion.Euler(0f, 90f * n++, 0f) * Vector3.forward * 0.8f + Vector3.up * 1.2f, 0);
                    if (item)
                    {
                        _lootWeapons.Add(item);
                        continue;
                    }
                }
                // Non-weapons and weapons that failed to spawn go into the vault, or are salvaged
                // for scales when it is full.
                ServerStore(prize.gear, prize.rarity);
            }
            // The scale bonus is 2 + wave/4 split into three piles spread up to 1.6 units. At wave
            // 12 that is 5, split 2, 2 and 1 when the multiplier is 1.
            ServerDropScales(chest.pos, 2 + Mathf.Max(0, chest.wave) / 4, 3, 1.6f);
            SaveVault();
            // From wave 10 a chest also unlocks a blueprint 60% of the time; ServerUnlockRandom
            // saves on its own.
            if (chest.wave >= 10 && (UnityEngine.Random.value < 0.6f || AutoTest.ForceGameItem))
            {
                ServerUnlockRandom(who);
            }
            string itemText = "";
            if (gameItem)
            {
                var name = GameItems[UnityEngine.Random.Range(0, GameItems.Length)];
                var prefab = GameInfo.GetSpawnable(name);
                if (prefab)
                {
                    var spawned = Instantiate(prefab, chest.pos + Vector3.up * 1.2f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    Server.Instance.Spawn(spawned.gameObject);
                    // Sent as "name:level". The 0 is read by clients as a rarity byte when they
                    // colour the chat line.
                    itemText = name + ":0";
                    AutoTest.Count("game_item_" + name, 1);
                }
            }
            // The best prize rarity picks the opening effect's look and is sent with the event;
            // the game item plays no part in it.
            var best = Rarity.Common;
            foreach (var prize in prizes)
            {
                if ((byte)prize.rarity > (byte)best)
                {
                    best = prize.rarity;
                }
            }
            Fx.Send(FxKind.ChestOpen, chest.pos, chest.pos, 0, (byte)best, 0, null);
            Broadcast(new LootEvent
            {
                Id = id, What = LootWhat.ChestGone, Pos = chest.pos, Who = who ? NameOf(who) : "",
                Data = Pack(prizes), Item = itemText, Rarity = best,
            });
            // The record is removed only after the broadcast, so a second pick request for this id
            // finds nothing.
            _chests.Remove(id);
            AutoTest.Count("chests_opened", 1);
        }

        /// <summary>Collects everything still lying around: scales go to the vault,
        /// drops are stored (or salvaged when the vault is full), unopened chests open into it.</summary>
        public void ServerCollectAll()
        {
            foreach (var id in _chests.Keys.ToList())
            {
                OpenChest(null, id);
            }
            // The total is summed before picking, because ServerPickScales removes each pile.
            int total = _scales.Values.Sum(x => x.value);
            foreach (var id in _scales.Keys.ToList())
            {
                // Passing no player leaves Who empty, so clients remove the pile silently; the
                // single "*" event below then reports the whole sweep.
                ServerPickScales(id, null);
            }
            if (total > 0)
            {
                Broadcast(new LootEvent { What = LootWhat.ScalesGone, Data = total.ToString(), Who = "*" });
            }
            // Leftover gear is copied out first, because the records are cleared before storing.
            // Each removal event has no Who, so clients post no chat line for it.
            var left = _drops.Values.Select(d => (d.gear, d.rarity)).ToList();
            foreach (var id in _drops.Keys.ToList())
            {
                Broadcast(new LootEvent { Id = id, What = LootWhat.DropGone });
            }
            _drops.Clear();
            if (left.Count > 0)
            {
                foreach (var (g, r) in left)
                {
                    ServerStore(g, r);
                }
                SaveVault();
                // One summary lists all leftovers. Weapon items lying on the ground are not
                // collected here.
                Broadcast(new LootEvent { What = LootWhat.Leftovers, Data = Pack(left) });
            }
        }

        // Into the vault if it fits, otherwise salvaged for scales.
        bool ServerStore(Gear g, Rarity r)
        {
            // Stores one piece when it fits. Otherwise the piece is salvaged for SalvageScales at
            // the rarity's index, which also counts as round income.
            if (Vault.Fits(g, r, 0))
            {
                Vault.Add(g, r, 1);
                return true;
            }
            Vault.Scales += GearCatalog.SalvageScales[(int)r];
            RoundScaleIncome += GearCatalog.SalvageScales[(int)r];
            // Data carries the storage slot count, which the client shows in the overflow message.
            Broadcast(new LootEvent { What = LootWhat.Overflow, Gear = g, Rarity = r, Data = Vault.StorageSlots.ToString() });
            AutoTest.Count("overflow_salvaged", 1);
            return false;
        }

        public static int BossScales(int wave)
        {
            // 60 scales at wave 1, growing 6% per wave after it: wave 11 gives 60 × 1.7908 ≈ 107.
            return Mathf.Max(25, Mathf.RoundToInt(60f * Mathf.Pow(1.06f, Mathf.Max(0, wave - 1))));
        }

        public void ServerDropScales(Vector3 at, int total, int pieces, float spread)
        {
            // Zero or negative totals create nothing.
            if (total <= 0)
            {
                return;
            }
            // On a server the live vault's ScaleMult applies; on a client its last received copy
            // does.
            var v = Instance ? (InstanceFinder.IsServerStarted ? Vault : ClientVault) : null;
            if (v != null)
            {
                // The multiplier is applied before splitting, with a floor of 1: a total of 4 with
                // multiplier 1.3 becomes 5.
                total = Mathf.Max(1, Mathf.RoundToInt(total * v.ScaleMult));
            }
            // There are never more piles than scales, so every pile is worth at least 1.
            pieces = Mathf.Clamp(pieces, 1, total);
            for (int i = 0; i < pieces; i++)
            {
                // Remainders go to the first piles: a total of 7 in 3 piles gives 3, 2 and 2.
                int value = total / pieces + (i < total % pieces ? 1 : 0);
                // Piles are spaced evenly around the point with ±20° jitter, at a random distance
                // between 40% and 100% of spread. A single pile sits on the point itself.
                var pos = at + Quaternion.Euler(0f, i * 360f / pieces + UnityEngine.Random.Range(-20f, 20f), 0f) * Vector3.forward
                    * (pieces == 1 ? 0f : UnityEngine.Random.Range(spread * 0.4f, spread));
                // Each pile is grounded from 3 units above, 0.35 over the surface, and then lifted
                // above water like drops.
                if (Ground(pos + Vector3.up * 3f, 40f, out var ground))
                {
                    pos = ground + Vector3.up * 0.35f;
                }
                pos.y = Mathf.Max(pos.y, WaterManager.GetWaterHeight(pos) + 0.3f);
                int id = _nextId++;
                _scales[id] = (pos, value);
                Broadcast(new LootEvent { Id = id, What = LootWhat.Scales, Pos = pos, Data = value.ToString() });
            }
            // The count uses the multiplied total, not the requested one.
            AutoTest.Count("scales_dropped", total);
        }

        /// <summary>
        /// who names the collector when no player is given. An empty name makes clients remove the
        /// pile without float text or sound.
        /// </summary>
        void ServerPickScales(int id, Player p, string who = "")
        {
            if (!_scales.TryGetValue(id, out var s))
            {
                return;
            }
            // Removal comes first, so a second call for the same id returns at the lookup.
            _scales.Remove(id);
            Vault.Scales += s.value;
            RoundScaleIncome += s.value;
            Broadcast(new LootEvent { Id = id, What = LootWhat.ScalesGone, Pos = s.pos, Data = s.value.ToString(), Who = p ? NameOf(p) : who });
            if (p)
            {
                AutoTest.Count("scales_picked", s.value);
            }
        }

        /// <summary>
        /// Callers in this class always pass a live player, because NameOf reads its fields.
        /// </summary>
        void ServerPick(int id, Player p)
        {
            if (!_drops.TryGetValue(id, out var d))
            {
                return;
            }
            _drops.Remove(id);
            ServerStore(d.gear, d.rarity);
            Broadcast(new LootEvent { Id = id, What = LootWhat.DropGone, Pos = d.pos, Gear = d.gear, Rarity = d.rarity, Who = NameOf(p) });
            AutoTest.Count("loot_picked", 1);
        }

        // Expires old drops and picks up whatever a living player walks over.
        void ServerTick()
        {
            // Called every tick so the vault follows a save change without any other trigger.
            EnsureLoaded();
            // Expired drops are removed and announced without a Who, so clients drop the view
            // silently. The gear is lost, not stored.
            foreach (var kv in _drops.Where(d => Time.time > d.Value.expires).ToList())
            {
                _drops.Remove(kv.Key);
                Broadcast(new LootEvent { Id = kv.Key, What = LootWhat.DropGone });
            }
            bool changed = false;
            foreach (var p in PlayerManager.AlivePlayers)
            {
                if (!p || !p.Transform)
                {
                    continue;
                }
                var pos = p.Transform.position;
                // Drops within 1.2 units and piles within 1.5 of a living player are picked;
                // ToList lets the loop remove entries as it goes.
                foreach (var kv in _drops.Where(d => (d.Value.pos - pos).sqrMagnitude < PickRadius * PickRadius).ToList())
                {
                    ServerPick(kv.Key, p);
                    changed = true;
                }
                foreach (var kv in _scales.Where(s => (s.Value.pos - pos).sqrMagnitude < ScaleRadius * ScaleRadius).ToList())
                {
                    ServerPickScales(kv.Key, p);
                    changed = true;
                }
                foreach (var item in _lootWeapons.ToList())
                {
                    // Weapons that someone took, that were destroyed or that were despawned stop
                    // being tracked, and they won't be auto-stored later.
                    if (!item || item.IsDestroying || !item.IsSpawned || item.Holder || item.SyncedHolder || item.IsInInventory)
                    {
                        _lootWeapons.Remove(item);
                        continue;
                    }
                    // A weapon is stored only if it lies within 1.2 units and the vault has room.
                    // When full, it stays on the ground as an ordinary item.
                    if ((item.transform.position - pos).sqrMagnitude < PickRadius * PickRadius
                        && WeaponItems.Is(item, out var g, out var r) && Vault.Fits(g, r, 0))
                    {
                        _lootWeapons.Remove(item);
                        Vault.Add(g, r, 1);
                        Broadcast(new LootEvent { What = LootWhat.DropGone, Pos = item.transform.position, Gear = g, Rarity = r, Who = NameOf(p) });
                        item.DestroyItem(0, 255);
                        AutoTest.Count("weapon_auto_stored", 1);
                        changed = true;
                    }
                }
            }
            // At most one vault save per tick, however many things were picked.
            if (changed)
            {
                SaveVault();
            }
        }

        // Helpers leave a freshly handed-out weapon alone for a while.
        void Wait(Item it)
        {
            if (it)
            {
                _helpersWait[it] = Time.time + 180f;
            }
        }

        /// <summary>
        /// Boss trophies always fit. Fortress weapons are checked as gear, and anything else by the
        /// game item id.
        /// </summary>
        bool FitsVault(Item it)
        {
            if (BossTrophies.Is(it, out EnemyKind _))
            {
                return true;
            }
            if (WeaponItems.AsFortress(it, out var g, out var r))
            {
                return Vault.Fits(g, r, 0);
            }
            return Vault.FitsItem(it.ID);
        }

        /// <summary>
        /// A thing helpers can fetch: a record id, or a real item. Key returns the item when set
        /// and otherwise the boxed id, and ServerHelperPick tells them apart by type. Last is set
        /// for boss trophies.
        /// </summary>
        public struct Lying
        {
            public int Id;
            public Item Item;
            public Vector3 Pos;
            public bool Last;
            public object Key => Item ?? (object)Id;
        }

        /// <summary>What lies on the island for the helpers to collect: drops, scales,
        /// and game items that have lain still for LieStill seconds. Refreshed every 2 s.</summary>
        public List<Lying> ServerLying()
        {
            var fort = FortressIsland.Instance;
            // Between refreshes, and when there is no island, the cached list comes back
            // unchanged.
            if (Time.time < _nextLying || !fort || !fort.Exists)
            {
                return _lying;
            }
            _nextLying = Time.time + 2f;
            _lying.Clear();
            foreach (var kv in _drops)
            {
                _lying.Add(new Lying { Id = kv.Key, Pos = kv.Value.pos });
            }
            foreach (var kv in _scales)
            {
                _lying.Add(new Lying { Id = kv.Key, Pos = kv.Value.pos });
            }
            var corpses = new HashSet<Creature>(FortressNet.Instance.ServerCorpses());
            // Expired or destroyed entries are pruned here, because nothing else shrinks the
            // helpers' wait list.
            foreach (var item in _helpersWait.Where(kv => !kv.Key || Time.time >= kv.Value).Select(kv => kv.Key).ToList())
            {
                _helpersWait.Remove(item);
            }
            var still = new Dictionary<Item, (float since, Vector3 pos)>();
            foreach (var item in ItemManager.Items.Values)
            {
                if (!item || item.IsDestroying || item.IsDeinitializing || item.IsInInventory || item.Holder || item.SyncedHolder)
                {
                    continue;
                }
                var creature = item.Creature;
                // Creatures are skipped unless they are dead, not in the server's corpse set, not
                // a boss and worth more than 0.
                if (creature && !(creature.IsDead && !corpses.Contains(creature) && creature.BossType == BossType.None && item.TotalWorth > 0))
                {
                    continue;
                }
                if (_helpersWait.ContainsKey(item) || !fort.OnIsland(item.transform.position, 40f) || !Storable(item))
                {
                    continue;
                }
                // Items riding a boat aren't collected.
                if (item.RigidbodySync && item.RigidbodySync.OnBoat)
                {
                    continue;
                }
                // Non-creature items must fit the vault; eligible creatures are listed without a
                // fit check.
                if (!creature && !FitsVault(item))
                {
                    continue;
                }
                var pos = item.transform.position;
                // Moving less than 0.5 units (0.25 squared) keeps the first-seen time; larger
                // moves restart the clock. An item at rest from t=100 is listed at the first
                // refresh from t=115 on.
                var entry = _still.TryGetValue(item, out var was) && (was.pos - pos).sqrMagnitude < 0.25f ? was : (since: Time.time, pos);
                still[item] = entry;
                if (Time.time - entry.since >= LieStill)
                {
                    _lying.Add(new Lying { Item = item, Pos = pos, Last = BossTrophies.Is(item, out EnemyKind _) });
                }
            }
            _still = still;
            return _lying;
        }

        /// <summary>
        /// Collects drops and piles whose horizontal distance is within radius, so height is
        /// ignored.
        /// </summary>
        public void ServerBoomerangPick(Vector3 at, float radius)
        {
            float r2 = radius * radius;
            List<int> drops = null;
            List<int> scales = null;
            // Ids are gathered before anything is removed, because changing a dictionary while
            // enumerating it throws.
            foreach (var kv in _drops)
            {
                if (VecExt.Flat(kv.Value.pos - at).sqrMagnitude <= r2)
                {
                    if (drops == null) drops = new List<int>();
                    drops.Add(kv.Key);
                }
            }
            foreach (var kv in _scales)
            {
                if (VecExt.Flat(kv.Value.pos - at).sqrMagnitude <= r2)
                {
                    if (scales == null) scales = new List<int>();
                    scales.Add(kv.Key);
                }
            }
            if (drops != null)
            {
                foreach (var id in drops)
                {
                    if (_drops.TryGetValue(id, out var d))
                    {
                        _drops.Remove(id);
                        ServerStore(d.gear, d.rarity);
                        // No Who is set, so clients remove the view without a chat line.
                        Broadcast(new LootEvent { Id = id, What = LootWhat.DropGone, Pos = d.pos, Gear = d.gear, Rarity = d.rarity });
                        AutoTest.Count("boomerang_loot", 1);
                    }
                }
            }
            if (scales != null)
            {
                foreach (var id in scales)
                {
                    ServerPickScales(id, null);
                }
            }
            if (drops != null || scales != null)
            {
                SaveVault();
            }
        }

        /// <summary>A helper carries one lying thing (see ServerLying) into the vault.</summary>
        public bool ServerHelperPick(object key, Vector3 basket)
        {
            // The vault must be loaded before anything is added to it.
            EnsureLoaded();
            // Ids are unique across kinds, so only one of the two int branches can match.
            if (key is int id && _drops.TryGetValue(id, out var d))
            {
                _drops.Remove(id);
                ServerStore(d.gear, d.rarity);
                Broadcast(new LootEvent { Id = id, What = LootWhat.DropGone, Pos = d.pos, Gear = d.gear, Rarity = d.rarity, Who = HelperWho });
                Fx.Send(FxKind.Scoop, d.pos, basket, 0, 0, 0, null);
            }
            else if (key is int scaleId && _scales.TryGetValue(scaleId, out var s))
            {
                // HelperWho makes clients show the helper's label in the float text.
                ServerPickScales(scaleId, null, HelperWho);
                Fx.Send(FxKind.Scoop, s.pos, basket, 0, 0, 0, null);
            }
            else if (key is Item item && Storable(item) && FitsVault(item))
            {
                var pos = item.transform.position;
                if (WeaponItems.AsFortress(item, out var g, out var r))
                {
                    Vault.Add(g, r, 1);
                    Broadcast(new LootEvent { What = LootWhat.DropGone, Pos = pos, Gear = g, Rarity = r, Who = HelperWho });
                }
                else
                {
                    var saved = SavedOf(item);
                    // If the item can't be converted it stays in the world and false is returned.
                    if (saved == null)
                    {
                        return false;
                    }
                    Vault.AddItem(new StoredItem { Saved = saved, Dead = item.Creature && item.Creature.IsDead });
                }
                Fx.Send(FxKind.Scoop, pos, basket, 0, 0, 0, null);
                // The item is destroyed only after its copy is in the vault.
                item.DestroyItem(0, 255);
            }
            else
            {
                // The thing is already gone or no longer storable, so the helper gets false.
                return false;
            }
            SaveVault();
            return true;
        }

        public void ServerRequest(Player who, VaultRequest req)
        {
            // Requests from a missing player are ignored.
            if (!who)
            {
                return;
            }
            EnsureLoaded();
            // A sync needs no checks and triggers a full broadcast to everyone.
            if (req.Action == VaultAction.Sync)
            {
                SendVault(null);
                return;
            }
            // A request made against an outdated view of the vault is dropped.
            if (req.Action == VaultAction.Expand && req.Count != Vault.BoughtOf((Expansion)req.Slot))
            {
                return;
            }
            if (req.Action == VaultAction.Enhance && req.Count != Vault.EnhanceOf(req.Gear))
            {
                return;
            }
            var key = KeyOf(who);
            if (req.Action == VaultAction.Mod && req.Count != (byte)Vault.ModOf(key, req.Gear, req.Slot))
            {
                return;
            }
            // Scales before the action, so any change can be booked as income or spending
            // afterwards.
            int before = Vault.Scales;
            bool done;
            if (req.Action == VaultAction.Deposit)
            {
                done = ServerDeposit(who, req.Gear, req.Rarity, req.Stars);
            }
            else if (req.Action == VaultAction.Take)
            {
                // Count is at least 1. Into is sent as slot+1, so 0 becomes -1, meaning no
                // particular slot.
                done = ServerTake(who, req.Gear, req.Rarity, Mathf.Max(1, (int)req.Count), req.Into - 1, req.Stars);
            }
            else if (req.Action == VaultAction.TakeItem)
            {
                done = ServerTakeItem(who, req.Item, Mathf.Max(1, (int)req.Count), req.Into - 1);
            }
            else if (req.Action == VaultAction.StoreSlot)
            {
                done = ServerStoreSlot(who, req.Slot);
            }
            else if (req.Action == VaultAction.Buy)
            {
                done = ServerBuy(who, req.Gear);
            }
            else if (req.Action == VaultAction.BuyItem)
            {
                done = ServerBuyItem(who, req.Item);
            }
            else if (req.Action == VaultAction.SellAll)
            {
                // A Count of 1 means every colour (null); any other Count sells only req.Rarity.
                done = ServerSellAll(who, req.Slot, req.Count != 1 ? req.Rarity : (Rarity?)null);
            }
            else if (req.Action == VaultAction.MergeAll)
            {
                done = Vault.MergeAll() > 0;
            }
            else
            {
                // Every other action is handled by the vault itself, using the requester's key for
                // personal slots.
                done = Vault.Apply(req.Action, req.Gear, req.Rarity, req.Slot, key, req.Stars);
            }
            if (!done)
            {
                return;
            }
            // A positive delta adds to the round's income and a negative one to its spending.
            int delta = Vault.Scales - before;
            if (delta > 0)
            {
                RoundScaleIncome += delta;
            }
            else if (delta < 0)
            {
                RoundScaleSpent += -delta;
            }
            if (req.Action == VaultAction.EquipPersonal || req.Action == VaultAction.Mod)
            {
                // The display name is stored with the key so views can name whose personal gear
                // this is.
                Vault.Names[key] = NameOf(who);
            }
            if (req.Action == VaultAction.Mod)
            {
                // Mods skip the save throttle: the vault is sent now and the next window is only
                // 0.25 s.
                _unsent = false;
                _nextSend = Time.time + 0.25f;
                SendVault(null);
                return;
            }
            SaveVault();
        }

        // A weapon from the player's hotbar (or hand) onto the rack.
        bool ServerDeposit(Player who, Gear g, Rarity r, int stars = 0)
        {
            if (!GearCatalog.IsWeapon(g) || !who.Inventory)
            {
                return false;
            }
            // A matching hotbar copy other than the held one is preferred; the held item is used
            // only when no other copy matches.
            var held = who.Holding ? who.Holding.HeldItem : null;
            // Gear, rarity and stars must all match what the client asked for.
            bool Matches(Item i) => i && !i.IsDestroying && WeaponItems.Is(i, out var ig, out var ir) && ig == g && ir == r && WeaponItems.StarsOf(i) == stars;
            var item = who.Inventory._items.Values.FirstOrDefault(i => Matches(i) && i != held) ?? (Matches(held) ? held : null);
            if (!item || !Vault.Fits(g, r, 0))
            {
                return false;
            }
            // The item leaves the inventory before it is destroyed, and then the vault gains it.
            who.Inventory.RemoveItem(item);
            item.DestroyItem(0, 255);
            Vault.AddStar(g, r, stars, 1);
            AutoTest.Count("weapon_racked", 1);
            return true;
        }

        public void ServerDepositThrown(Item item, Gear g, Rarity r, Vector3 into)
        {
            // An item already being swallowed is ignored, so one throw can't be stored twice.
            if (!item || item.IsDestroying || Swallow.IsGoing(item))
            {
                return;
            }
            EnsureLoaded();
            int stars = WeaponItems.StarsOf(item);
            // When full, a notice is shown and the item stays where it is.
            if (!Vault.Fits(g, r, stars))
            {
                VaultFullNotice();
                return;
            }
            Vault.AddStar(g, r, stars, 1);
            // The vault is credited before the swallow effect, which carries the item into the
            // forge spot.
            Swallow.Server(item, into, Gulp.Forge);
            AutoTest.Count("weapon_racked", 1);
            SaveVault();
        }

        public void ServerStoreThrown(Item item, Vector3 into)
        {
            // Items that are held, already swallowed, living creatures or just handed out are
            // ignored.
            if (!Storable(item))
            {
                return;
            }
            EnsureLoaded();
            // Boss trophies are stored without a fit check.
            if (BossTrophies.Is(item, out EnemyKind _))
            {
                var saved = SavedOf(item);
                if (saved == null)
                {
                    BuildSystem.Log.LogWarning("Couldn't turn " + item.name + " into a stored item");
                    return;
                }
                Vault.AddItem(new StoredItem { Saved = saved });
            }
            else if (WeaponItems.AsFortress(item, out var g, out var r))
            {
                int stars = WeaponItems.StarsOf(item);
                if (!Vault.Fits(g, r, stars))
                {
                    VaultFullNotice();
                    return;
                }
                Vault.AddStar(g, r, stars, 1);
            }
            else
            {
                var saved = SavedOf(item);
                if (saved == null)
                {
                    return;
                }
                if (!Vault.FitsItem(item.ID))
                {
                    VaultFullNotice();
                    return;
                }
                Vault.AddItem(new StoredItem { Saved = saved, Dead = item.Creature && item.Creature.IsDead });
            }
            // Only an item that was actually recorded reaches the swallow, which removes it from
            // the world.
            Swallow.Server(item, into, Gulp.Vault);
            AutoTest.Count("vault_stored", 1);
            SaveVault();
        }

        // A free item nobody holds, carries or just got handed.
        internal static bool Storable(Item item)
        {
            // Any tie to a holder, inventory, bird, rod, dead player or quest makes an item
            // unstorable.
            if (!item || !item.IsSpawned || item.IsDestroying || item.IsDeinitializing || Swallow.IsGoing(item)
                || item.Holder || item.SyncedHolder || item.IsInInventory || item.BirdHolder || item.AttachedRod
                || item.DeadPlayer || item.IsQuestItem)
            {
                return false;
            }
            if (item.Creature && !item.Creature.IsDead)
            {
                return false;
            }
            // Items handed out in the last 4 s stay with the player.
            if (HandedOut.TryGetValue(item, out var until) && Time.time < until)
            {
                return false;
            }
            // Items that Weapons.OnLine reports are excluded as well.
            return !Weapons.OnLine(item);
        }

        static void JustOut(Item item)
        {
            if (!item)
            {
                return;
            }
            // Expired or destroyed entries are pruned on each call, which keeps the table small.
            foreach (var old in HandedOut.Where(kv => !kv.Key || Time.time > kv.Value).Select(kv => kv.Key).ToList())
            {
                HandedOut.Remove(old);
            }
            // A 4 s window protects the new item.
            HandedOut[item] = Time.time + 4f;
        }

        internal static SavedItem SavedOf(Item item)
        {
            try
            {
                // Invokes the game's converter with a byte 0 and the item. Reflection wraps
                // errors, so the base exception supplies the message.
                return ToSaved?.Invoke(null, new object[] { (byte)0, item }) as SavedItem;
            }
            catch (Exception e)
            {
                BuildSystem.Log.LogWarning("Can't store " + item.name + ": " + e.GetBaseException().Message);
                return null;
            }
        }

        void VaultFullNotice()
        {
            // At most one full-vault notice every 5 s, however often storing fails.
            if (Time.time < _nextFull)
            {
                return;
            }
            _nextFull = Time.time + 5f;
            Fx.Announce("vaultFullNotice", Vault.StorageSlots);
        }

        static Vector3 AtFeet(Player who)
        {
            if (!who || !who.Transform)
            {
                // Without a player transform, items appear at the vault door instead.
                return HandOut(0);
            }
            // 1.2 units above the player, with up to 0.2 of random sideways offset so several
            // items don't stack exactly.
            return who.Transform.position + Vector3.up * 1.2f
                + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0f, UnityEngine.Random.Range(-0.2f, 0.2f));
        }

        static void GiveTo(Player who, Item it, int slot = -1)
        {
            // Only the owner's client is told; it then picks the item up in TakeInHand. An empty
            // Data means no slot.
            if (who && it && InstanceFinder.IsServerStarted)
            {
                InstanceFinder.ServerManager.Broadcast(who.Owner, new LootEvent
                {
                    What = LootWhat.Give, Id = it.ObjectId, Data = slot >= 0 ? slot.ToString() : "",
                });
            }
        }

        internal static void HandToEat(Player who, Item it)
        {
            if (who && it && InstanceFinder.IsServerStarted)
            {
                // "eat" doesn't parse as a slot, so the client gets slot -1 with eating on.
                InstanceFinder.ServerManager.Broadcast(who.Owner, new LootEvent
                {
                    What = LootWhat.Give, Id = it.ObjectId, Data = "eat",
                });
            }
        }

        // An item from the player's hotbar into the vault.
        bool ServerStoreSlot(Player who, byte slot)
        {
            // Empty slots, quest items, dead players' items and living creatures are refused
            // before anything else.
            if (!who.Inventory || !who.Inventory._items.TryGetValue(slot, out var item) || !item || item.IsDestroying
                || item.IsQuestItem || item.DeadPlayer || (item.Creature && !item.Creature.IsDead))
            {
                return false;
            }
            EnsureLoaded();
            if (BossTrophies.Is(item, out EnemyKind _))
            {
                var saved = SavedOf(item);
                if (saved == null)
                {
                    return false;
                }
                Vault.AddItem(new StoredItem { Saved = saved });
            }
            else if (WeaponItems.AsFortress(item, out var g, out var r))
            {
                int stars = WeaponItems.StarsOf(item);
                if (!Vault.Fits(g, r, stars))
                {
                    VaultFullNotice();
                    return false;
                }
                Vault.AddStar(g, r, stars, 1);
            }
            else
            {
                var saved = SavedOf(item);
                if (saved == null)
                {
                    return false;
                }
                if (!Vault.FitsItem(item.ID))
                {
                    VaultFullNotice();
                    return false;
                }
                Vault.AddItem(new StoredItem { Saved = saved, Dead = item.Creature && item.Creature.IsDead });
            }
            // The item leaves the hotbar only after the vault accepted it.
            who.Inventory.RemoveItem(item);
            item.DestroyItem(0, 255);
            AutoTest.Count("hotbar_stored", 1);
            return true;
        }

        static Vector3 HandOut(int desk)
        {
            var fort = FortressIsland.Instance;
            // Desk 1 is the smithy counter; any other value means 0.9 units above the vault door.
            // Both get a small random offset.
            return (desk == 1 ? fort.SmithyCounter : fort.VaultDoor + Vector3.up * 0.9f)
                + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(0f, 0.3f), UnityEngine.Random.Range(-0.35f, 0.35f));
        }

        bool ServerTake(Player who, Gear g, Rarity r, int n, int slot = -1, int stars = 0)
        {
            var fort = FortressIsland.Instance;
            // Only weapons with at least one stored copy at these stars can be taken, and the
            // island must exist.
            if (!GearCatalog.IsWeapon(g) || Vault.Count(g, r, stars) < 1 || !fort || !fort.Exists)
            {
                return false;
            }
            // A request for more than is stored is clamped: asking for 5 with 3 stored spawns 3.
            n = Mathf.Min(n, Vault.Count(g, r, stars));
            int given = 0;
            for (int i = 0; i < n; i++)
            {
                var item = WeaponItems.ServerSpawn(g, r, AtFeet(who), stars);
                if (item)
                {
                    JustOut(item);
                    // Only the first item goes to the requested slot; the others are handed over
                    // without one.
                    GiveTo(who, item, i == 0 ? slot : -1);
                    given++;
                }
            }
            // Only items that really spawned are subtracted, so a failed spawn leaves its copy in
            // the vault.
            Vault.AddStar(g, r, stars, -given);
            AutoTest.Count("weapon_taken", given);
            return given > 0;
        }

        // --- Shop -----------------------------------------------------------

        public static int ShopPrice(Gear g)
        {
            // Special gear costs SpecialPrice and other weapons WeaponPrice, both through
            // Siege.Money.
            return Siege.Money(GearCatalog.IsSpecial(g) ? SpecialPrice : WeaponPrice);
        }

        public static int UnlockBest(Gear g)
        {
            // The Gatling needs a best wave of 80, every other special 10.
            return g == Gear.Gatling ? GatlingBest : SpecialBest;
        }

        public static bool ForSale(Gear g, VaultData v)
        {
            // Non-special weapons are always for sale; specials need the vault's best wave to
            // reach their threshold.
            return !GearCatalog.IsSpecial(g) || v.Best >= UnlockBest(g);
        }

        public static int ActiveShopPrice(int best)
        {
            // The price grows 10% per best wave in integer steps: best 0 gives 150 and best 25
            // gives 150 × 35 / 10 = 525. Negative bests count as 0.
            return Siege.Money(ActivePrice * (10 + Mathf.Max(0, best)) / 10);
        }

        public static int ShopPrice(Gear g, VaultData v)
        {
            // Active gear is priced by the vault's best wave, and everything else by ShopPrice(g).
            return GearCatalog.IsActive(g) ? ActiveShopPrice(v.Best) : ShopPrice(g);
        }

        public static bool Buyable(Gear g, VaultData v)
        {
            if (GearCatalog.IsWeapon(g))
            {
                return ForSale(g, v);
            }
            // Active gear sells only while a common copy fits the vault; other non-weapon gear is
            // never buyable.
            return GearCatalog.IsActive(g) && v.Fits(g, Rarity.Common, 0);
        }

        bool ServerBuy(Player who, Gear g)
        {
            var fort = FortressIsland.Instance;
            // The money is spent once the checks pass and a weapon has spawned, so nothing is
            // charged when a check or the spawn fails.
            if (!Buyable(g, Vault) || !fort || !fort.Exists)
            {
                return false;
            }
            var item = GearCatalog.IsActive(g) ? null : WeaponItems.ServerSpawn(g, Rarity.Common, AtFeet(who), 0);
            if ((!GearCatalog.IsActive(g) && !item) || !Siege.Instance.ServerTrySpend(ShopPrice(g, Vault), true))
            {
                if (item)
                {
                    item.DestroyItem(0, 255);
                }
                return false;
            }
            if (GearCatalog.IsActive(g))
            {
                // Active gear goes straight into the vault, while weapons spawn at the buyer's
                // feet and are handed to them.
                Vault.Add(g, Rarity.Common, 1);
            }
            else
            {
                JustOut(item);
                GiveTo(who, item);
            }
            AutoTest.Count("weapon_bought", 1);
            return true;
        }

        // The game's explosives, sold at the smithy.
        public static List<byte> ShopItems
        {
            get
            {
                // The game's item table may not be filled yet, so an empty result makes the next
                // read scan again.
                if (_explosives == null || _explosives.Count <= 0)
                {
                    return _explosives = FindExplosives();
                }
                return _explosives;
            }
        }

        static List<byte> FindExplosives()
        {
            // Reads the game's private item table; when the field is missing or of another type,
            // the list stays empty.
            var all = typeof(GameInfo).GetField("_allItems", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                ?.GetValue(null) as Dictionary<byte, Item>;
            var ids = all == null ? new List<byte>()
                : all.Values.Where(i => i is Explosive).Select(i => i.ID).Distinct().OrderBy(id => id).ToList();
            if (ids.Count > 0)
            {
                BuildSystem.Log.LogInfo("The smithy sells the game's explosives: "
                    + string.Join(", ", ids.Select(id => string.Format("{0} {1} ${2}", id, all[id].name, ItemPrice(id)))));
            }
            else if (!_noneLogged && all != null && all.Count > 0)
            {
                _noneLogged = true;
                BuildSystem.Log.LogWarning(string.Format("No explosive among the game's {0} items: the smithy sells none.", all.Count));
            }
            return ids;
        }

        public static int ItemPrice(byte id)
        {
            // Unknown ids cost 0.
            var prefab = GameInfo.GetSpawnable(id);
            if (!prefab)
            {
                return 0;
            }
            // Items that don't cost money, or cost nothing, are priced at twice their default
            // worth with a floor of Siege.Money(10); a worth of 30 gives at least 60.
            if (prefab.Currency != Currency.Money || prefab.Cost <= 0)
            {
                return Mathf.Max(Siege.Money(10), 2 * prefab.DefaultWorth);
            }
            return prefab.Cost;
        }

        bool ServerBuyItem(Player who, byte id)
        {
            var fort = FortressIsland.Instance;
            var prefab = GameInfo.GetSpawnable(id);
            // Only the smithy's explosives can be bought, and the money is spent last.
            if (!ShopItems.Contains(id) || !prefab || !fort || !fort.Exists || !Siege.Instance.ServerTrySpend(ItemPrice(id), true))
            {
                return false;
            }
            // Spawned under the server's dynamic objects holder, then handed to the buyer.
            var item = Instantiate(prefab, AtFeet(who), Quaternion.identity, Server.Instance.DynamicObjectsHolder);
            Server.Instance.Spawn(item.gameObject);
            JustOut(item);
            GiveTo(who, item);
            AutoTest.Count("item_bought", 1);
            return true;
        }

        bool ServerSellAll(Player who, int tab, Rarity? colour)
        {
            var fort = FortressIsland.Instance;
            if (!fort || !fort.Exists)
            {
                return false;
            }
            // The snapshot is taken before selling even when nothing ends up sold.
            Snapshot("pre-sell");
            // ItemWorth values the stored game items. The vault returns the money, the scales and
            // the number of items sold.
            var (money, scales, count) = Vault.SellAll(tab, colour, ItemWorth);
            if (count == 0)
            {
                // Nothing matched, so nothing was paid and the request counts as not done.
                return false;
            }
            Siege.Instance.ServerPay(money);
            Fx.Send(FxKind.Sell, fort.VaultDoor, fort.VaultDoor, 0, money, 0, null);
            Fx.Announce("vaultSellAllDone", count);
            BuildSystem.Log.LogInfo(string.Format("sell all by {0}: {1} items, ${2}, {3} scales", NameOf(who), count, money, scales));
            AutoTest.Count("vault_sold", count);
            return true;
        }

        // A copy of the vault in fortress-backups before a risky change.
        internal bool Snapshot(string tag)
        {
            // Without a loaded save there is nothing to copy, and false tells callers such as
            // ServerResetVault to stop.
            if (string.IsNullOrEmpty(_loadedFor))
            {
                return false;
            }
            try
            {
                var root = Path.Combine(BepInEx.Paths.BepInExRootPath, "fortress-backups");
                Directory.CreateDirectory(root);
                // Snapshot names begin with the same sanitized save name as BackupSave's copies,
                // so they count toward its ten-file limit.
                var path = Path.Combine(root, string.Format("{0}-{1:yyyyMMdd-HHmmss}-{2}-vault.txt", Safe(_loadedFor), DateTime.Now, tag));
                File.WriteAllText(path, Vault.Write(false));
                BuildSystem.Log.LogInfo("Vault snapshot before " + tag + ": " + path);
                return true;
            }
            catch (Exception e)
            {
                BuildSystem.Log.LogWarning("Vault snapshot (" + tag + ") failed: " + e.Message);
                return false;
            }
        }

        static int ItemWorth(StoredItem s)
        {
            // Unknown prefabs, or a missing worth field, make an item worth 0.
            var prefab = GameInfo.GetSpawnable(s.Id);
            if (!prefab || WorthField == null)
            {
                return 0;
            }
            var saved = s.Saved;
            // A weight of 0 or less counts as 1.
            float weight = saved.Weight > 0f ? saved.Weight : 1f;
            // Truncated twice. With worth 20, weight 1.5, cook curve 1 and betting 2, the first
            // product is 60, and a kill score of 1.5 then gives 90.
            return (int)((int)((int)WorthField.GetValue(prefab) * weight * GameInfo.CooknessWorthCurve.Evaluate(saved.Cookness)
                * saved.BettingMultiplier) * saved.KillScoreMultiplier);
        }

        bool ServerTakeItem(Player who, byte id, int n, int slot = -1)
        {
            var fort = FortressIsland.Instance;
            // Only a count of at least 1 is checked here; the loop stops on its own when the vault
            // runs out.
            if (Vault.CountItem(id) < 1 || !fort || !fort.Exists)
            {
                return false;
            }
            int given = 0;
            for (int i = 0; i < n; i++)
            {
                var stored = Vault.TakeItem(id);
                if (stored == null)
                {
                    break;
                }
                var item = Spawn(stored, AtFeet(who));
                if (!item)
                {
                    // A failed spawn puts the taken entry back and stops the loop, so nothing is
                    // lost.
                    Vault.AddItem(stored);
                    break;
                }
                JustOut(item);
                // The first item goes to the requested slot, the rest into any free space.
                GiveTo(who, item, i == 0 ? slot : -1);
                given++;
            }
            AutoTest.Count("item_taken", given);
            return given > 0;
        }

        internal static Item Spawn(StoredItem s, Vector3 at)
        {
            var prefab = GameInfo.GetSpawnable(s.Id);
            if (!prefab)
            {
                return null;
            }
            var item = Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), Server.Instance.DynamicObjectsHolder);
            // The saved state is loaded before the network spawn, so clients get the object with
            // that state applied.
            item.LoadFromSave(s.Saved);
            if (item.Creature)
            {
                if (s.Dead)
                {
                    // Creatures stored dead come back dead.
                    item.Creature.ServerKillOnSpawn();
                }
                if (s.Saved.IsDripCreature)
                {
                    item.Creature.SetDrip();
                }
            }
            Server.Instance.Spawn(item.gameObject);
            return item;
        }

        public int ServerClearDrops()
        {
            // Counts and clears the records, and removes the loose items (weapons, dead bodies) lying on the island.
            int n = _drops.Count + _scales.Count + _chests.Count;
            _drops.Clear();
            _scales.Clear();
            _chests.Clear();
            var fort = FortressIsland.Instance;
            foreach (var item in ItemManager.Items.Values.ToList())
                if (fort && item && item.IsSpawned && !item.IsDestroying && !item.Holder && !item.IsInInventory
                    && (!item.Creature || item.Creature.IsDead) && fort.OnIsland(item.transform.position, 51f)) { item.DestroyItem(0, 255); n++; }
            Broadcast(new LootEvent { What = LootWhat.Cleared });
            return n;
        }

        // --- Souls: the keeper tree -----------------------------------------

        public static int SoulUpgradeCost(int kind, int level)
        {
            // Kind 1 starts at 2 souls and grows 8% per level: level 10 costs 2 × 2.159 ≈ 4.
            if (kind == 1)
            {
                return Mathf.RoundToInt(2f * Mathf.Pow(1.08f, Mathf.Max(0, level)));
            }
            // Other kinds use their base from the table times 1.15 per level: kind 0 costs 10 at
            // level 0 and 20 at level 5. Kinds outside 0–8 would index past the table, which
            // ServerBuySoulUpgrade prevents by checking first.
            return Mathf.RoundToInt(new[] { 10, 5, 5, 8, 8, 24, 16, 12, 12 }[kind] * Mathf.Pow(1.15f, Mathf.Max(0, level)));
        }

        public static int SoulMaxLevel(int kind)
        {
            // Kind 5 stops at 22 and kind 1 at 50; every other kind has no practical cap.
            switch (kind)
            {
                case 5:
                    return 22;
                case 1:
                    return 50;
                default:
                    return int.MaxValue;
            }
        }

        public static int RunSouls(int cleared)
        {
            // Souls for a run are the waves cleared, never below 0.
            return Mathf.Max(0, cleared);
        }

        public static string SoulNow(int kind, int lvl)
        {
            // Text for a kind's current effect. Kind 0 at level 5 shows 1.15^5 − 1 ≈ 101%, and
            // kind 1 at level 3 shows "+6%".
            int Pct(float f) => Mathf.RoundToInt(f * 100f);
            switch (kind)
            {
                case 0:
                    return "+" + Pct(Mathf.Pow(1.15f, lvl) - 1f) + "%";
                case 1:
                    return "+" + 2 * lvl + "%";
                case 2:
                    return "+" + 10 * lvl + "%";
                case 3:
                case 4:
                    return "×" + Mathf.Pow(1.15f, lvl).ToString("0.00");
                case 5:
                    // The discount shown comes from VaultData.DiscountAt at this level.
                    return "-" + Pct(1f - VaultData.DiscountAt(lvl)) + "%";
                case 6:
                    return "×" + Mathf.Pow(1.1f, lvl).ToString("0.00");
                case 7:
                    return "+" + 25 * lvl + "%";
                default:
                    return "+" + 10 * lvl + "%";
            }
        }

        public static int SoulCategory(int kind)
        {
            // Kinds 0, 1 and 8 fall in category 0, kinds 2 and 3 in category 2, and all others in
            // category 1.
            if (kind == 0 || kind == 1 || kind == 8)
            {
                return 0;
            }
            return kind == 2 || kind == 3 ? 2 : 1;
        }

        public static int SoulLevel(VaultData v, int kind)
        {
            switch (kind)
            {
                case 0: return v.SoulDmg;
                case 1: return v.SoulCrit;
                case 2: return v.SoulCoins;
                case 3: return v.SoulScales;
                case 4: return v.SoulCore;
                case 5: return v.SoulDiscount;
                case 6: return v.SoulTurretDmg;
                case 7: return v.SoulKnock;
                // Kind 8, and any kind past the listed ones, reads the health level.
                default: return v.SoulHealth;
            }
        }

        public bool ServerBuySoulUpgrade(int kind)
        {
            if (!InstanceFinder.IsServerStarted)
            {
                return false;
            }
            EnsureLoaded();
            // The range is checked before the cost, so SoulUpgradeCost never sees a kind outside
            // its table.
            if (kind < 0 || kind > 8)
            {
                return false;
            }
            int level = SoulLevel(Vault, kind);
            int cost = SoulUpgradeCost(kind, level);
            // The upgrade needs enough souls and a level below the kind's cap.
            if (Vault.Souls < cost || level >= SoulMaxLevel(kind))
            {
                return false;
            }
            Vault.Souls -= cost;
            // Spent souls are tracked beside the balance; the tree reset reads them when it
            // refunds.
            Vault.SoulsSpent += cost;
            switch (kind)
            {
                case 0: Vault.SoulDmg++; break;
                case 1: Vault.SoulCrit++; break;
                case 2: Vault.SoulCoins++; break;
                case 3: Vault.SoulScales++; break;
                case 4: Vault.SoulCore++; break;
                case 5: Vault.SoulDiscount++; break;
                case 6: Vault.SoulTurretDmg++; break;
                case 7: Vault.SoulKnock++; break;
                default: Vault.SoulHealth++; break;
            }
            SaveVault();
            AutoTest.Count("soul_upgrade_" + kind, 1);
            return true;
        }

        public static int SoulReward(int wave)
        {
            // Waves of 0 or less pay nothing.
            if (wave <= 0)
            {
                return 0;
            }
            // Below wave 100 the base is 5 per full ten waves (wave 40 gives 20). From wave 100 it
            // is 100 growing 15% per ten waves (wave 120 gives 132.25). After RecordShare the
            // result is at least 1, so wave 5 still pays 1.
            float souls = wave >= 100 ? 100f * Mathf.Pow(1.15f, (wave - 100) / 10f) : wave / 10 * 5;
            return Mathf.Max(1, Mathf.RoundToInt(souls * RecordShare));
        }

        /// <summary>
        /// The tree can be reset only while no run is going, or when no plugin instance exists.
        /// </summary>
        public static bool CanResetTree => !FortressPlugin.Instance || !FortressPlugin.Instance.Running;

        public int ServerResetTree()
        {
            // Clients, and servers in the middle of a run, get 0 and nothing changes.
            if (!InstanceFinder.IsServerStarted || !CanResetTree)
            {
                return 0;
            }
            EnsureLoaded();
            int souls = Vault.ResetTree();
            SaveVault();
            BuildSystem.Log.LogInfo(string.Format("keeper tree reset: +{0} souls (have {1})", souls, Vault.Souls));
            AutoTest.Count("soul_reset", 1);
            return souls;
        }

        public void ServerAddSouls(int n)
        {
            EnsureLoaded();
            // n is added as given, with no check.
            Vault.Souls += n;
            SaveVault();
        }

        /// <summary>A new best wave: every tenth wave passed for the first time pays souls.</summary>
        public bool ServerRecord(int waves)
        {
            EnsureLoaded();
            // Only a new best counts; equal or lower results return false.
            if (waves <= Vault.Best)
            {
                return false;
            }
            int old = Vault.Best;
            int souls = 0;
            // Pays for every tenth wave beyond the old best, starting no lower than 10. From a
            // best of 23 to 47, waves 30 and 40 pay; wave 20 was paid before, so it is not paid
            // again.
            for (int w = Mathf.Max(10, (old / 10 + 1) * 10); w <= waves; w += 10)
            {
                souls += SoulReward(w);
            }
            // The best is raised even when the gap crossed no tenth wave.
            Vault.Best = waves;
            Vault.Souls += souls;
            if (souls > 0)
            {
                BuildSystem.Log.LogInfo(string.Format("record {0}: +{1} souls (have {2})", waves, souls, Vault.Souls));
            }
            SaveVault();
            return true;
        }

        public void ServerWin(string team)
        {
            EnsureLoaded();
            // A win is recorded with the current date and the team name.
            Vault.Wins.Add((DateTime.Now.ToString("yyyy-MM-dd"), team));
            SaveVault();
        }

        public bool ServerResetVault()
        {
            EnsureLoaded();
            // Without a successful snapshot nothing is wiped and false is returned.
            if (!Snapshot("reset"))
            {
                return false;
            }
            ServerWipeVaultForTest();
            return true;
        }

        public void ServerWipeVaultForTest()
        {
            var save = SaveManager.CurServerSave?.Name;
            if (!string.IsNullOrEmpty(save))
            {
                // The file and its backup are both deleted, so ReadSafely finds nothing to
                // restore.
                foreach (var path in new[] { FilePath(save), FilePath(save) + ".backup" })
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }
            // Forgetting the loaded name makes EnsureLoaded load again, now starting from an empty
            // vault that it broadcasts. Nothing reaches disk until the next flush.
            _loadedFor = null;
            EnsureLoaded();
        }

        public string ServerVaultFile => !string.IsNullOrEmpty(_loadedFor) ? FilePath(_loadedFor) : null;

        /// <summary>The chest's look by wave: 20, 40, 60 and GatlingBest step it up.</summary>
        public static int ChestTier(int wave)
        {
            // Waves 20, 40, 60 and 80 (GatlingBest) each raise the tier by one.
            if (wave >= GatlingBest) return 4;
            if (wave >= 60) return 3;
            if (wave >= 40) return 2;
            if (wave >= 20) return 1;
            return 0;
        }

        static GameObject MakeChestView(int id, Vector3 pos, int wave)
        {
            var root = new GameObject("FortressChest");
            root.transform.position = pos;
            int tier = ChestTier(wave);
            // Each tier makes the chest 5.5% bigger, so tier 4 is 1.22 times the base size.
            float scale = 1f + 0.055f * tier;
            var box = Models.Attach("Chest", root.transform, new Vector3(1.0f, 0.7f, 0.7f) * scale,
                new Vector3(0f, 0.35f, 0f), false, false);
            // Tier 0 keeps the model's own look and gets no straps or orb.
            var tint = tier switch
            {
                3 => new Color(0.15f, 0.25f, 0.33f),
                2 => new Color(0.84f, 0.6f, 0.18f),
                1 => new Color(0.58f, 0.62f, 0.68f),
                0 => (Color?)null,                    // the model's own look
                _ => new Color(0.86f, 0.84f, 0.72f),
            };
            if (tint is Color c)
            {
                Models.Paint(box, c);
                var gold = Models.MakeShared(tier >= 3 ? new Color(0.35f, 0.9f, 1f) : new Color(0.95f, 0.76f, 0.28f),
                    tier >= 3 ? new Color(0.1f, 0.5f, 0.7f) : Color.black);
                // Straps 0 and 1 run front to back at x = ±0.38; straps 2 and 3 run side to side
                // at z = ∓0.28.
                for (int i = 0; i < 4; i++)
                {
                    var strap = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    UnityEngine.Object.Destroy(strap.GetComponent<Collider>());
                    strap.transform.SetParent(root.transform, false);
                    float sx = i < 2 ? 0.1f : 0.9f, sz = i < 2 ? 0.9f : 0.1f;
                    strap.transform.localPosition = new Vector3((i % 2 == 0 ? -0.38f : 0.38f) * (i < 2 ? 1f : 0f),
                        0.28f, i < 2 ? 0f : (i == 2 ? -0.28f : 0.28f));
                    strap.transform.localScale = new Vector3(sx * scale, 0.055f, sz * scale);
                    strap.GetComponent<Renderer>().sharedMaterial = gold;
                }
                // Tiers 3 and 4 add an orb above the lid, larger at tier 4.
                if (tier >= 3)
                {
                    // A glowing orb above the lid.
                    var glitch = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(glitch.GetComponent<Collider>());
                    glitch.transform.SetParent(root.transform, false);
                    glitch.transform.localPosition = new Vector3(0f, 0.78f * scale, 0f);
                    glitch.transform.localScale = Vector3.one * (tier >= 4 ? 0.24f : 0.16f);
                    glitch.GetComponent<Renderer>().sharedMaterial = Models.MakeShared(
                        new Color(0.5f, 0.95f, 1f), new Color(0.1f, 0.8f, 1f));
                }
            }

            var grab = new GameObject("Grab");
            // The grab object stays inactive until its private Interactable fields are set.
            // Activation comes last, so its setup on enable sees the collider, text target and
            // outline model.
            grab.SetActive(false);
            grab.transform.SetParent(root.transform, false);
            grab.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            grab.layer = LayerMask.NameToLayer("Interactable");
            grab.tag = "Interactable";
            var col = grab.AddComponent<BoxCollider>();
            // The interaction box is PickRadius wide, along the chest's long side.
            col.size = new Vector3(PickRadius, 0.9f, 0.9f);
            var g = grab.AddComponent<LootGrab>();
            g.Id = id;
            g.Chest = true;
            AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(g, col);
            AccessTools.Field(typeof(Interactable), "_textTarget").SetValue(g, root.transform);
            AccessTools.Field(typeof(Interactable), "_modelsToOutline").SetValue(g, new[] { box.gameObject });
            grab.SetActive(true);
            return root;
        }

        /// <summary>The chest lifts, turns and swells, then goes.</summary>
        static System.Collections.IEnumerator OpenChestView(GameObject chest)
        {
            // Lifts 0.35 units, turns 120° with an 8° tilt and grows to 1.2 times over 0.32 s,
            // then destroys the chest. It stops early if the chest is already gone.
            var p0 = chest.transform.position;
            var r0 = chest.transform.rotation;
            for (float t = 0f; t < 0.32f && chest; t += Time.deltaTime)
            {
                float a = t / 0.32f;
                chest.transform.position = p0 + Vector3.up * (0.35f * a);
                chest.transform.rotation = r0 * Quaternion.Euler(0f, 120f * a, 8f * a);
                chest.transform.localScale = Vector3.one * (1f + 0.2f * a);
                yield return null;
            }
            if (chest)
            {
                UnityEngine.Object.Destroy(chest);
            }
        }

        /// <summary>A scale pile: up to three scales.</summary>
        static GameObject MakeScaleView(Vector3 pos, int n)
        {
            var root = new GameObject("FortressScales");
            root.transform.position = pos;
            var spin = new GameObject("Spin").transform;
            spin.SetParent(root.transform, false);
            // A pile shows one to three scales, whatever its value, so a 40-scale pile looks like
            // a 3-scale pile.
            int shown = Mathf.Clamp(n, 1, 3);
            for (int i = 0; i < shown; i++)
            {
                // The game's own fish scale mesh: the drop is money, not steel.
                var m = Models.Attach("FishScale", spin, Vector3.one * 0.35f);
                // Three scales sit at x = −0.17, 0 and 0.17, each a little higher, smaller and
                // more turned than the one before.
                m.transform.localPosition = new Vector3((i - (shown - 1) * 0.5f) * 0.17f, i * 0.05f, (i % 2) * 0.09f);
                m.transform.localRotation = Quaternion.Euler(0f, 35f * i, 8f - 4f * i);
                m.transform.localScale = Vector3.one * (0.95f - 0.12f * i);
            }
            // AnimateViews reaches the spin object through GetChild(0), so it must stay the root's
            // first child.
            return root;
        }

        /// <summary>Picks up an item the server handed to the local player: into the
        /// given hotbar slot if it is empty, or straight to eating.</summary>
        static IEnumerator TakeInHand(int objectId, int slot = -1, bool eat = false)
        {
            // Tries for about 3 s at 0.1 s steps, because the handed item may not have spawned on
            // this client yet.
            for (float t = 0f; t < 3f; t += 0.1f)
            {
                var me = Player.LocalPlayer;
                var cm = FishNet.InstanceFinder.ClientManager;
                if (me && cm != null && cm.Objects.Spawned.TryGetValue(objectId, out var no) && no)
                {
                    var it = no.GetComponent<Item>();
                    // An item someone already holds or keeps in an inventory is left alone, and
                    // the loop waits.
                    if (it && !it.Holder && !it.IsInInventory)
                    {
                        // Clear the hand first so the picked item becomes the held one.
                        bool into = slot >= 0 && me.Inventory && SlotEmpty(me, slot);
                        Item before = me.Holding ? me.Holding.HeldItem : null;
                        // The hand is emptied first for eating or slotting, so the picked item
                        // becomes the held one.
                        if ((into || eat) && me.Holding && me.Holding.HeldItem)
                        {
                            me.Inventory.LocalTrySelectSlot(-1);
                            yield return null;
                        }
                        try { it.PickUp(me, true, true); }
                        catch (Exception e) { BuildSystem.Log.LogWarning("Couldn't hand over " + it.name + ": " + e.Message); yield break; }
                        if (eat)
                        {
                            yield return EatHeld(me, it, before);
                            yield break;
                        }
                        if (!into)
                        {
                            yield break;
                        }
                        // Waits up to 2 s for the item to be fully in hand, then 0.15 s more, and
                        // selects the slot only if it is still empty.
                        for (float w = 0f; w < 2f && (me.Holding.HeldItem != it || me.Holding.UninitializedHeldItem); w += Time.deltaTime)
                        {
                            yield return null;
                        }
                        yield return new WaitForSeconds(0.15f);
                        if (me.Holding.HeldItem == it && SlotEmpty(me, slot))
                        {
                            me.Inventory.LocalTrySelectSlot(slot);
                            AutoTest.Count("hotbar_into", 1);
                        }
                        yield break;
                    }
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        // Eats the food once it is in hand, then goes back to the item held before.
        static IEnumerator EatHeld(Player me, Item food, Item before)
        {
            // Waits up to 2 s for the food to be fully in hand.
            for (float t = 0f; t < 2f && me && (me.Holding.HeldItem != food || me.Holding.UninitializedHeldItem); t += Time.deltaTime)
            {
                yield return null;
            }
            var eating = me ? me.GetComponentInChildren<PlayerEating>(true) : null;
            if (!eating || !food || me.Holding.HeldItem != food)
            {
                yield break;
            }
            // A short pause before eating starts through the game's private method.
            yield return new WaitForSeconds(0.2f);
            try
            {
                StartEatingMethod?.Invoke(eating, null);
            }
            catch (Exception e)
            {
                BuildSystem.Log.LogWarning("Couldn't start eating: " + e.Message);
                yield break;
            }
            AutoTest.Count("food_eating", 1);
            // Waits up to 8 s for the food to be used up.
            for (float t = 0f; t < 8f && food && !food.IsDestroying; t += Time.deltaTime)
            {
                yield return null;
            }
            // If the hand is still empty, the slot holding the previous item is selected again.
            if (!before || !me || !me.Inventory || me.Holding.HeldItem)
            {
                yield break;
            }
            foreach (var kv in me.Inventory._items)
            {
                if (kv.Value == before)
                {
                    me.Inventory.LocalTrySelectSlot(kv.Key);
                    break;
                }
            }
        }

        static bool SlotEmpty(Player me, int slot)
        {
            // A missing key and a destroyed item both count as an empty slot.
            return !me.Inventory._items.TryGetValue((byte)slot, out var it) || !it;
        }

        /// <summary>A short text rising off a pickup spot, facing the camera.</summary>
        static readonly List<GameObject> Floating = new List<GameObject>();
        static IEnumerator FloatText(Vector3 at, string text)
        {
            // Never too many texts in the air at once.
            Floating.RemoveAll(x => !x);
            // At most 3 texts in the air with reduced settings, otherwise 8; extra ones are
            // skipped.
            bool reduced = ClientSettings.Reduced;
            if (!Hud.Font || Floating.Count >= (reduced ? 3 : 8))
            {
                yield break;
            }
            var go = new GameObject("FortressFloatText");
            Floating.Add(go);
            var t = go.AddComponent<TextMeshPro>();
            t.font = Hud.Font;
            t.text = text;
            t.fontSize = 6f;
            t.alignment = TextAlignmentOptions.Center;
            t.fontStyle = FontStyles.Bold;
            t.outlineWidth = 0.2f;
            t.outlineColor = new Color32(0, 0, 0, 255);
            float life = 0f;
            while (life < 1.2f && go)
            {
                // Rises 1.2 units per second over 1.2 s.
                go.transform.position = at + Vector3.up * life * 1.2f;
                var cam = GameInfo.CurCamera;
                if (cam)
                {
                    // Looks from the camera through the text, so the text's front faces the
                    // camera.
                    go.transform.rotation = Quaternion.LookRotation(go.transform.position - cam.transform.position);
                }
                // Fully visible until the last 0.4 s, then fades: at life 1.0 the alpha is 0.5.
                t.alpha = Mathf.Clamp01((1.2f - life) / 0.4f);
                yield return null;
                life += Time.deltaTime;
            }
            UnityEngine.Object.Destroy(go);
        }

        public static string DropModel(Gear g)
        {
            // Game guns return null, which makes MakeDropView build them from the game's own
            // model.
            if (GearCatalog.IsGameGun(g))
            {
                return null;
            }
            if (GearCatalog.IsWeapon(g))
            {
                return Weapons.ModelName(g);
            }
            switch (g)
            {
                case Gear.BigNet:
                    return "HandNetBag";
                case Gear.Decoy:
                    return "Decoy";
                default:
                    // Other gear uses a model named "Gear" followed by the enum name.
                    return "Gear" + g;
            }
        }

        static GameObject MakeDropView(int id, Vector3 pos, Gear g, Rarity r)
        {
            var root = new GameObject("FortressLoot");
            root.transform.position = pos;
            // Everything visual tilts with the spin; the pick-up volume stays flat.
            var spin = new GameObject("Spin").transform;
            spin.SetParent(root.transform, false);
            // A game gun lies as its own model.
            var gameGun = DropModel(g) == null ? WeaponItems.GameGunModel(g, spin) : null;
            GameObject model;
            if (gameGun)
            {
                model = gameGun;
                model.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            else
            {
                var common = GearCatalog.IsWeapon(g) && r != Rarity.Common;
                // The last Attach argument is the negation of common; for weapons other than
                // Common rarity, RarityLook then styles the model.
                model = Models.Attach(DropModel(g) ?? Weapons.ModelName(g), spin, Vector3.one * 0.4f, default, false, !common);
                if (common)
                {
                    WeaponItems.RarityLook(model, g, r, 0);
                }
            }
            var f = model.GetComponent<MeshFilter>();
            if (f && f.sharedMesh)
            {
                var b = f.sharedMesh.bounds;
                // Scales the longest mesh side to DropLength: a 2-unit mesh with a DropLength of
                // 0.8 gets scale 0.4. A floor of 0.05 avoids dividing by zero.
                model.transform.localScale = Vector3.one * (WeaponItems.DropLength(g, r) / Mathf.Max(0.05f, Mathf.Max(b.size.x, b.size.y, b.size.z)));
                var rb = model.GetComponent<Renderer>().bounds;
                // Shifts the model so its rendered bottom rests at pos and its centre sits over
                // it.
                model.transform.position += new Vector3(pos.x - rb.center.x, pos.y - rb.min.y, pos.z - rb.center.z);
            }
            else
            {
                // Without a mesh, the model is painted the rarity's colour instead.
                Models.Paint(model, GearCatalog.Color(r));
            }
            // A flat disc in the rarity's colour under the drop.
            if (!BeamMats.TryGetValue(r, out var m))
            {
                BeamMats[r] = m = Models.Make(GearCatalog.Color(r), GearCatalog.Color(r) * 1.2f);
            }
            // A thin disc 0.42 below the root, in the rarity's shared material.
            Part(PrimitiveType.Cylinder, root.transform, new Vector3(0f, -0.42f, 0f), new Vector3(0.7f, 0.01f, 0.7f), m);
            var gem = root.AddComponent<RarityGem>();
            gem.Rarity = r;
            gem.Height = 0.35f;
            var grab = new GameObject("Grab");
            // As with chests, the grab stays inactive until its Interactable fields are set, then
            // is activated.
            grab.SetActive(false);
            grab.transform.SetParent(root.transform, false);
            grab.layer = LayerMask.NameToLayer("Interactable");
            grab.tag = "Interactable";
            var col = grab.AddComponent<SphereCollider>();
            col.radius = 0.55f;
            var g2 = grab.AddComponent<LootGrab>();
            g2.Id = id;
            g2.Gear = g;
            g2.Rarity = r;
            AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(g2, col);
            AccessTools.Field(typeof(Interactable), "_textTarget").SetValue(g2, root.transform);
            AccessTools.Field(typeof(Interactable), "_modelsToOutline").SetValue(g2, new[] { model });
            grab.SetActive(true);
            return root;
        }

        // A colliderless, shadowless primitive under a view.
        static void Part(PrimitiveType type, Transform parent, Vector3 at, Vector3 scale, Material m)
        {
            // Creates a colliderless, shadowless primitive under a view, using a shared material.
            var p = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(p.GetComponent<Collider>());
            p.transform.SetParent(parent, false);
            p.transform.localPosition = at;
            p.transform.localScale = scale;
            var rend = p.GetComponent<Renderer>();
            rend.sharedMaterial = m;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // --- Client side: visuals only -------------------------------------

        public int ClientScaleViews => _scaleViews.Count;
        public bool ClientHasDrops => _dropViews.Count > 0;
        public bool ClientHasScales => _scaleViews.Count > 0;
        public int ClientDropViews => _dropViews.Count;
        public IEnumerable<Vector3> ServerDropPositions => _drops.Values.Select(d => d.pos);
        public int ServerDropCount => _drops.Count;
        /// <summary>
        /// These read the first entry of a dictionary, which has no guaranteed order.
        /// </summary>
        public Vector3? ServerChestPos => _chests.Count > 0 ? _chests.Values.First().pos : (Vector3?)null;
        public Vector3? ClientChestPos => _chestViews.Count > 0 ? _chestViews.Values.First().transform.position : (Vector3?)null;
        public void DebugDrop(Gear g, Rarity r, Vector3 pos) => Drop(g, r, pos);
        public List<Vector3> DebugScales => _scales.Values.Select(v => v.pos).ToList();
        public (int id, Vector3 pos) DebugChest => _chests.Count > 0 ? (_chests.Keys.First(), _chests.Values.First().pos) : (0, Vector3.zero);

        public void DebugEquip(Player who, Gear g, Rarity r)
        {
            EnsureLoaded();
            // The player's personal slot list, changed in place by the branch below.
            var slots = Vault.Slots(KeyOf(who));
            if (GearCatalog.IsActive(g))
            {
                Vault.Add(g, r, 1);
            }
            else if (GearCatalog.IsFortress(g))
            {
                // Fortress gear: one of each kind.
                Vault.Fortress.RemoveAll(f => f.Item1 == g);
                // Fortress gear holds one of each kind, so any copy of this gear is replaced.
                Vault.Fortress.Add((GearKey)(g, r));
            }
            else
            {
                // Personal gear replaces whatever fills the same slot kind.
                slots.RemoveAll(s => GearCatalog.SlotKind(s.Item1) == GearCatalog.SlotKind(g));
                slots.Add((GearKey)(g, r));
            }
            SaveVault();
        }

        /// <summary>Sets the best wave directly, for tests.</summary>
        public void DebugBest(int waves)
        {
            EnsureLoaded();
            Vault.Best = waves;
            SaveVault();
        }

        public void ServerGive(Gear g, Rarity r, int n = 1)
        {
            EnsureLoaded();
            Vault.Add(g, r, n);
            SaveVault();
        }

        void OnLoot(LootEvent e)
        {
            switch (e.What)
            {
                case LootWhat.Drop:
                    // A repeated Drop event for an id, as when records are re-sent, replaces the
                    // view instead of adding a second one.
                    if (_dropViews.TryGetValue(e.Id, out var existing) && existing)
                    {
                        Destroy(existing);
                    }
                    _dropViews[e.Id] = MakeDropView(e.Id, e.Pos, e.Gear, e.Rarity);
                    break;
                case LootWhat.DropGone:
                    if (_dropViews.TryGetValue(e.Id, out var view))
                    {
                        Destroy(view);
                        _dropViews.Remove(e.Id);
                    }
                    // Only named pickups get a chat line, sound and card; expiry and sweeps remove
                    // views silently.
                    if (!string.IsNullOrEmpty(e.Who))
                    {
                        ChatManager.ChatMessage(L10n.T("lootPicked", e.Who == HelperWho ? L10n.T("helperWho") : e.Who, GearCatalog.Label(e.Gear, e.Rarity)));
                        // High rarities get the reward sound.
                        Fx.Sound((byte)e.Rarity >= 2 ? "QuestReceived"
                                                     : "PickupGrab", e.Pos, 1f,
                            AudioDistance.Hundred);
                        // The gear card appears only for the player whose name matches Who.
                        if (Player.LocalPlayer && e.Who == NameOf(Player.LocalPlayer))
                        {
                            GearCards.Instance.ShowGear(e.Gear, e.Rarity);
                        }
                    }
                    break;
                case LootWhat.Chest:
                    if (_chestViews.TryGetValue(e.Id, out var oldChest) && oldChest)
                    {
                        Destroy(oldChest);
                    }
                    // An unreadable wave falls back to 0, which means the plain tier 0 chest.
                    int wave = int.TryParse(e.Data, out int w) ? w : 0;
                    _chestViews[e.Id] = MakeChestView(e.Id, e.Pos, wave);
                    break;
                case LootWhat.ChestGone:
                    if (_chestViews.TryGetValue(e.Id, out var gone) && gone)
                    {
                        // The view plays its opening animation, which destroys it, and leaves the
                        // dictionary at once.
                        StartCoroutine(OpenChestView(gone));
                        _chestViews.Remove(e.Id);
                    }
                    // An empty Who means the chest opened without a player.
                    ChatManager.ChatMessage(string.IsNullOrEmpty(e.Who)
                        ? L10n.T("chestAuto", Labels(e.Data))
                        : L10n.T("chestOpened", e.Who, Labels(e.Data)));
                    // "name:level": the chest's game item, if any.
                    var gi = (e.Item ?? "").Split(':');
                    // The level part is read as a rarity byte to colour the item's name.
                    if (gi.Length == 2 && int.TryParse(gi[1], out int gl))
                    {
                        ChatManager.ChatMessage(L10n.T("chestGameItem",
                            "<color=#" + GearCatalog.Hex((Rarity)(byte)gl) + ">[" + GearCatalog.RarityName((Rarity)(byte)gl)
                            + "] " + L10n.T("item_" + gi[0]) + "</color>"));
                    }
                    Fx.Sound("CasinoWinEpic", e.Pos, 1f, AudioDistance.Kilometer);
                    // The open-chest reveal of every prize.
                    GearCards.Instance.ShowChest(Unpack(e.Data).ToList(),
                        gi.Length == 2 && int.TryParse(gi[1], out int gl2) ? L10n.T("item_" + gi[0]) + "|" + gl2 : null);
                    break;
                case LootWhat.Blueprint:
                    if (Enum.TryParse<PieceType>(e.Data, out var piece))
                    {
                        // Without a player name the team version of the blueprint message is
                        // shown.
                        ChatManager.ChatMessage(L10n.T(string.IsNullOrEmpty(e.Who) ? "blueprintFoundTeam" : "blueprintFound",
                            e.Who, BuildSystem.PieceName(piece, 1)));
                    }
                    break;
                case LootWhat.Give:
                    // The server handed this item to us: pick it up once it spawns.
                    StartCoroutine(TakeInHand(e.Id, int.TryParse(e.Data, out int slot) ? slot : -1, e.Data == "eat"));
                    break;
                case LootWhat.Scales:
                    // Unlike drops, a repeated Scales event for a known id is ignored, so the
                    // existing view stays.
                    if (!_scaleViews.ContainsKey(e.Id))
                    {
                        int v = int.TryParse(e.Data, out int sv) ? sv : 1;
                        _scaleViews[e.Id] = MakeScaleView(e.Pos, v);
                    }
                    break;
                case LootWhat.ScalesGone:
                    if (_scaleViews.TryGetValue(e.Id, out var sc))
                    {
                        Destroy(sc);
                        _scaleViews.Remove(e.Id);
                    }
                    // "*" marks a full sweep and gets one chat line with the total; a named pickup
                    // gets float text and a sound.
                    if (e.Who == "*")
                    {
                        ChatManager.ChatMessage(L10n.T("scalesSwept", e.Data));
                    }
                    else if (!string.IsNullOrEmpty(e.Who))
                    {
                        StartCoroutine(FloatText(e.Pos + Vector3.up * 0.6f, "<color=#7fd0ff>+" + e.Data + " " + L10n.T("scalesName") + "</color>"));
                        Fx.Sound("PickupGrab", e.Pos, 1f, AudioDistance.Hundred);
                    }
                    break;
                // Removes every view of every kind, for the server's ServerClearDrops.
                case LootWhat.Cleared:
                    foreach (var v in _dropViews.Values)
                    {
                        if (v)
                        {
                            Destroy(v);
                        }
                    }
                    _dropViews.Clear();
                    foreach (var v in _scaleViews.Values)
                    {
                        if (v)
                        {
                            Destroy(v);
                        }
                    }
                    _scaleViews.Clear();
                    foreach (var v in _chestViews.Values)
                    {
                        if (v)
                        {
                            Destroy(v);
                        }
                    }
                    _chestViews.Clear();
                    break;
                case LootWhat.Leftovers:
                    ChatManager.ChatMessage(L10n.T("lootLeftovers", Labels(e.Data)));
                    break;
                case LootWhat.Overflow:
                    // Data carries the storage slot count; the salvage amount is looked up from
                    // the rarity.
                    ChatManager.ChatMessage(L10n.T("lootOverflow", e.Data, GearCatalog.Label(e.Gear, e.Rarity),
                        GearCatalog.SalvageScales[(int)e.Rarity]));
                    break;
            }
        }

        void ClearViews()
        {
            foreach (var v in _dropViews.Values)
            {
                if (v)
                {
                    Destroy(v);
                }
            }
            _dropViews.Clear();
            foreach (var v in _scaleViews.Values)
            {
                if (v)
                {
                    Destroy(v);
                }
            }
            _scaleViews.Clear();
            foreach (var v in _chestViews.Values)
            {
                if (v)
                {
                    Destroy(v);
                }
            }
            _chestViews.Clear();
            // Besides the views, the vault copy resets, so the HUD shows 0 until the next state
            // message.
            ClientVault = new VaultData();
        }

        // --- Scale HUD ------------------------------------------------------

        TextMeshProUGUI _scalesHud;
        UnityEngine.UI.Image _scaleIcon;
        float _scalesBump;

        void DrawScalesHud()
        {
            // Hidden without a font, island or local player, or while a modal is open.
            bool show = Hud.Font && FortressIsland.Instance && FortressIsland.Instance.Exists && Player.LocalPlayer && !Hud.ModalOpen;
            if (!show)
            {
                if (_scalesHud)
                {
                    _scalesHud.gameObject.SetActive(false);
                }
                if (_scaleIcon)
                {
                    _scaleIcon.gameObject.SetActive(false);
                }
                return;
            }
            if (!_scalesHud)
            {
                // Created on first use; its position is replaced by ScalesY on the same frame.
                _scalesHud = Hud.Label(Hud.Root, "", 26f, Vector2.zero, new Vector2(48f, 182f), new Vector2(300f, 36f),
                    TextAlignmentOptions.Left, Color.white, true, true, Vector2.zero);
            }
            if (!_scaleIcon)
            {
                _scaleIcon = Hud.Picture(Hud.Root, "ScaleCurrency", Vector2.zero, new Vector2(14f, 182f), new Vector2(32f, 32f), Vector2.zero);
            }
            _scalesHud.gameObject.SetActive(true);
            if (_scaleIcon)
            {
                _scaleIcon.gameObject.SetActive(true);
            }
            _scalesHud.rectTransform.anchoredPosition = new Vector2(48f, ScalesY());
            if (_scaleIcon)
            {
                _scaleIcon.rectTransform.anchoredPosition = new Vector2(13f, ScalesY() + 1f);
            }
            int shown = ClientVault.Scales;
            if (shown != _scalesShown)
            {
                // _scalesShown starts at -1, so the first value shown doesn't bump; only increases
                // do.
                if (_scalesShown >= 0 && shown > _scalesShown)
                {
                    _scalesBump = 1f;
                }
                _scalesShown = shown;
                _scalesHud.text = string.Format("{0} <size=70%>{1}</size>", shown, L10n.T("scalesName"));
            }
            // The bump decays at 2.5 per second, so it lasts 0.4 s and swells the text up to 1.25
            // times.
            _scalesBump = Mathf.MoveTowards(_scalesBump, 0f, Time.deltaTime * 2.5f);
            _scalesHud.transform.localScale = Vector3.one * (1f + 0.25f * _scalesBump);
        }

        // The scales line lives just under the game's money box, wherever it is;
        // its rect is mapped into the HUD canvas's units. Without the box a fixed
        // line is used.
        RectTransform _moneyBox;

        float ScalesY()
        {
            var box = _moneyBox;
            if (!box || !box.gameObject.activeInHierarchy)
            {
                _moneyBox = null;
                // Follows private fields from the player UI to the money box; a missing field at
                // any step gives null.
                object pui = AccessTools.Field(typeof(PlayerUI), "_instance")?.GetValue(null);
                object moneyUI = pui != null ? AccessTools.Field(typeof(PlayerUI), "_moneyUI")?.GetValue(pui) : null;
                box = moneyUI != null ? AccessTools.Field(typeof(MoneyUI), "_moneyTextHolder")?.GetValue(moneyUI) as RectTransform : null;
                if (!box || !box.gameObject.activeInHierarchy)
                {
                    if (!_scalesLogged)
                    {
                        _scalesLogged = true;
                        BuildSystem.Log.LogInfo("scales HUD: the game's money box wasn't found; line at 214");
                    }
                    // Without the box, a fixed line at 214 is used.
                    return 214f;
                }
                _moneyBox = box;
            }
            float boxTop = Top(box);
            // The panel behind the box is used when it sits higher and has an image, since that is
            // what shows on screen.
            if (box.parent is RectTransform panel && panel.gameObject.activeInHierarchy
                && panel.GetComponent<UnityEngine.UI.Image>())
            {
                boxTop = Mathf.Max(boxTop, Top(panel)); // the backing panel is what sits on screen
            }
            var canvas = Hud.RootCanvas;
            float scale = canvas && canvas.scaleFactor > 0.01f ? canvas.scaleFactor : 1f;
            // Divides by the canvas scale to get canvas units, adds 70 and clamps to 260–420. A
            // top of 300 px at scale 1.5 gives 200 + 70 = 270.
            float y = Mathf.Clamp(boxTop / scale + 70f, 260f, 420f);
            // _scalesLogged is shared with the fallback message, so only the first of the two log
            // lines ever appears.
            if (!_scalesLogged)
            {
                _scalesLogged = true;
                BuildSystem.Log.LogInfo(string.Format("scales HUD: money top {0} px, canvas scale {1:0.##}, line at {2} (old fixed spot 182)",
                    Mathf.RoundToInt(boxTop), scale, Mathf.RoundToInt(y)));
            }
            return y;
        }

        /// <summary>
        /// A reused buffer, so Top doesn't allocate on every frame.
        /// </summary>
        static readonly Vector3[] ScaleCorners = new Vector3[4];

        static float Top(RectTransform rt)
        {
            rt.GetWorldCorners(ScaleCorners);
            // The highest of the four corners, which also holds for rotated rects.
            return Mathf.Max(Mathf.Max(ScaleCorners[0].y, ScaleCorners[1].y), Mathf.Max(ScaleCorners[2].y, ScaleCorners[3].y));
        }
        bool _scalesLogged;
        int _scalesShown = -1;

        // --- Animation ------------------------------------------------------

        float _nextCull;
        /// <summary>
        /// Views farther than 90 units from the local player are hidden.
        /// </summary>
        const float CullDistance = 90f;

        // Every client: spin and bob the views, hiding those far from the local player.
        void AnimateViews()
        {
            float t = Time.time;
            // The distance check runs only every 0.25 s of unscaled time; on other frames every
            // non-null view is animated.
            bool cull = Time.unscaledTime >= _nextCull;
            if (cull)
            {
                _nextCull = Time.unscaledTime + 0.25f;
            }
            // Without a local player, distances are measured from the world origin.
            var lp = Player.LocalPlayer && Player.LocalPlayer.Transform
                ? Player.LocalPlayer.Transform.position : Vector3.zero;
            foreach (var kv in _scaleViews)
            {
                var go = kv.Value;
                if (go)
                {
                    if (cull)
                    {
                        bool near = (go.transform.position - lp).sqrMagnitude < CullDistance * CullDistance;
                        if (go.activeSelf != near) go.SetActive(near);
                        if (!near) continue;
                    }
                    var spin = go.transform.GetChild(0);
                    // The id offsets the bob and spin phase, so neighbouring piles don't move in
                    // step.
                    spin.localPosition = Vector3.up * (0.1f * Mathf.Sin(t * 3f + kv.Key));
                    spin.localRotation = Quaternion.Euler(0f, t * 90f + kv.Key * 53f, 0f);
                }
            }
            foreach (var kv in _dropViews)
            {
                var go = kv.Value;
                if (go)
                {
                    if (cull)
                    {
                        bool near = (go.transform.position - lp).sqrMagnitude < CullDistance * CullDistance;
                        if (go.activeSelf != near) go.SetActive(near);
                        if (!near) continue;
                    }
                    var spin = go.transform.GetChild(0);
                    spin.localPosition = Vector3.up * (0.15f * Mathf.Sin(t * 2.5f + kv.Key));
                    spin.localRotation = Quaternion.Euler(0f, t * 70f + kv.Key * 37f, 0f);
                }
            }
        }

        /// <summary>
        /// Together with _unsent, this is the throttle SaveVault and Update share: _nextSend is
        /// when the next send may happen.
        /// </summary>
        float _nextSend;
        bool _unsent;
    }
}
