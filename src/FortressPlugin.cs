/*
 * The plug-in's start. BepInEx loads it; Awake sets the shared statics (Instance, the log, the
 * model folder), binds every config entry that the rest of the mod reads, applies the Harmony
 * patches and adds the managers that nothing else adds, all on this plug-in's own object, which
 * BepInEx keeps alive across scenes. The members here are the round's state and the test hooks
 * that the managers, menus and AutoTest call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo
{
    [BepInPlugin(GUID, "Fortress", Version)]
    public partial class FortressPlugin : BaseUnityPlugin
    {
        public const string GUID = "dev.tortenex.fortress";
        public const string Version = "0.2.8";

        public static FortressPlugin Instance;

        /// <summary>Live wave enemies on the host; the spawner adds them, bosses and Siege remove them.</summary>
        public static readonly List<Creature> Alive = new List<Creature>();
        /// <summary>Battle freeze (Shift+F11).</summary>
        public static bool Frozen;
        /// <summary>Multiplier on fist hits against fortress enemies.</summary>
        public static ConfigEntry<float> HandDamage;
        /// <summary>Creatures posed by DebugShowcase, kept still.</summary>
        public static readonly HashSet<Creature> Showcase = new HashSet<Creature>();

        ConfigEntry<bool> _testKeys, _verbose;
        ConfigEntry<Key> _toggleKey, _menuKey, _readyKey;
        ConfigEntry<int> _corpseCap;
        ConfigEntry<float> _menuScale;
        ConfigEntry<string> _creaturePool;

        public bool TestKeysOn => _testKeys.Value;
        public bool VerboseLogs => _verbose.Value;
        public int CorpseCapValue => _corpseCap.Value;
        public Key ToggleKey => _toggleKey.Value;
        public Key MenuKey => _menuKey.Value;
        public string ReadyKeyName => _readyKey.Value.ToString();
        public float MenuScale { get => _menuScale.Value; set => _menuScale.Value = Mathf.Clamp(value, 0.5f, 2f); }

        /// <summary>A round is running.</summary>
        public bool Running { get; private set; }
        /// <summary>Current wave.</summary>
        public int WaveNow { get; private set; }
        /// <summary>In the build pause between waves.</summary>
        public bool InBuildTime { get; private set; }
        /// <summary>HP multiplier of the current wave.</summary>
        public float WaveHpMult { get; private set; } = 1f;
        /// <summary>Spawn-time max HP of each enemy.</summary>
        public readonly Dictionary<Creature, int> MaxHpOf = new Dictionary<Creature, int>();
        /// <summary>The host may call the next wave early.</summary>
        public bool CanCallNext => Running && !InBuildTime;

        void Awake()
        {
            Instance = this;
            BuildSystem.Log = Logger;
            Models.Dir = Path.GetDirectoryName(typeof(FortressPlugin).Assembly.Location);

            L10n.Language = Config.Bind("General", "Language", LanguageSetting.Auto, "Language of the mod's texts (Auto follows the system).");
            FortressIsland.Unlock = Config.Bind("Island", "Unlock", IslandUnlock.AfterFinalBoss, "When the fortress island appears.");
            Reveal.Seen = Config.Bind("Island", "RevealSeen", false, "The island's entrance has been shown once.");
            Siege.CoreMaxHp = Config.Bind("Balance", "CoreMaxHp", 1000, "The lighthouse core's health.");
            Siege.WalkerDamage = Config.Bind("Balance", "WalkerDamage", 20, "Base damage of a walker's hit.");
            Siege.MoneyScaleEntry = Config.Bind("Balance", "MoneyScale", Siege.DefaultMoneyScale, "Multiplier on every amount of money paid or charged.");
            Turrets.DamageMultiplier = Config.Bind("Balance", "TurretDamage", 1f, "Multiplier on turret damage.");
            Weapons.DamageMultiplier = Config.Bind("Balance", "WeaponDamage", 1f, "Multiplier on the mod weapons' damage.");
            HandDamage = Config.Bind("Balance", "HandDamage", 1f, "Multiplier on fist hits against fortress enemies.");
            _corpseCap = Config.Bind("Balance", "CorpseCap", 160, "Most corpses kept lying around.");
            _creaturePool = Config.Bind("Balance", "CreaturePool", "runningfish", "Spawnable creatures that walkers are made from, comma-separated.");
            BuildSystem.BuildKey = Config.Bind("Keys", "Build", Key.G, "Enters and leaves build mode.");
            Weapons.NetKey = Config.Bind("Keys", "Net", Key.F, "Draws and holsters the fish net.");
            Unstuck.UnstuckKey = Config.Bind("Keys", "Unstuck", Key.O, "Hold to be moved to a free dry spot.");
            _readyKey = Config.Bind("Keys", "Ready", Key.N, "Host: starts the next wave now.");
            _toggleKey = Config.Bind("Keys", "Round", Key.F9, "Test key: starts or ends a round.");
            _menuKey = Config.Bind("Keys", "CheatMenu", Key.Backquote, "Opens the cheat menu (test keys on).");
            Markers.Show = Config.Bind("Display", "TeamMarkers", true, "Markers over teammates.");
            Tips.Show = Config.Bind("Display", "Tips", true, "Tip cards the first time something happens.");
            Tips.Reset = Config.Bind("Display", "ResetTips", false, "Shows every tip again.");
            _menuScale = Config.Bind("Display", "MenuScale", 1f, "Scale of the cheat menu.");
            _testKeys = Config.Bind("Test", "TestKeys", false, "Test keys F1-F11 and the cheat menu.");
            _verbose = Config.Bind("Test", "VerboseLogs", false, "A line of frame and object counts every ten seconds.");
            ClientSettings.Bind(Config);
            ClientSettings.Add("setTeamMarkers", Markers.Show);

            if (!Harmony.HasAnyPatches(GUID)) new Harmony(GUID).PatchAll(typeof(FortressPlugin).Assembly);

            foreach (var t in new[] {
                typeof(Fx), typeof(WeaponFx), typeof(Siege), typeof(Enemies), typeof(Bosses), typeof(BossFx),
                typeof(BuildSystem), typeof(Construction), typeof(Turrets), typeof(Weapons), typeof(Actives),
                typeof(Loot), typeof(GearCards), typeof(FortressNet), typeof(FortressIsland), typeof(Reveal),
                typeof(VersionCheck), typeof(PieceMenu), typeof(KeeperMenu), typeof(StallMenu), typeof(VaultUI),
                typeof(Helpers), typeof(CheatMenu), typeof(Tips), typeof(Markers), typeof(Unstuck),
                typeof(HotbarBadges), typeof(ItemIcons), typeof(PerfLog), typeof(AutoTest) })
                gameObject.AddComponent(t);
            Logger.LogInfo("Fortress " + Version + " loaded.");
        }

        /// <summary>Money paid when a wave is cleared.</summary>
        public static int WaveBonus(int wave) => Siege.Money(10 + 2 * wave);

        /// <summary>Run-end bonus carried to the next run, for the waves cleared.</summary>
        public static int SettleBonus(int waves) => Siege.Money(5 * waves);

        /// <summary>Test screenshot into BepInEx/fortress-shots, taken after the given delay.</summary>
        public static void Shot(string name, float delay = 0f)
        {
            if (!Instance) return;
            Instance.StartCoroutine(Capture(name, delay));
        }

        static System.Collections.IEnumerator Capture(string name, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            yield return new WaitForEndOfFrame();
            var dir = Path.Combine(Paths.BepInExRootPath, "fortress-shots");
            Directory.CreateDirectory(dir);
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
        }

        public void DebugSouls(int n) => Loot.Instance.ServerAddSouls(n);
        public void DebugScales(int n) { Loot.Instance.Vault.Scales += n; Loot.Instance.SaveVault(); }
        public void DebugGear(int n) { for (int i = 0; i < n; i++) Loot.Instance.ServerGive(GearCatalog.RandomGear(), GearCatalog.Roll(WaveNow)); }
        public void DebugUnlockAll()
        {
            foreach (PieceType t in System.Enum.GetValues(typeof(PieceType))) Loot.Instance.Vault.Unlocked.Add(t);
            Loot.Instance.SaveVault();
        }
        public bool DebugResetProgress() => Loot.Instance.ServerResetVault();
    }
}
