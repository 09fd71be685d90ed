/*
 * Runs a one-shot scripted test when a trigger file is present at startup. Start reads and deletes
 * the trigger, turns on Running and hooks Unity's log, then starts the Run coroutine. Run waits
 * for the menu, hosts an offline lobby on the FortressTest save, waits for the world and local
 * player, and dumps boot facts to the report and to text files beside BepInEx. It then picks one
 * scenario coroutine by name and calls Finish. Every step goes through Note, so the report and the
 * plugin log share one timeline measured from _t0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FishNet;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BranoVo;

/// Dev-only harness: when <BepInEx>/fortress-autotest.txt holds "<scenario>"
/// (optionally "\n<argument>") at startup, the game hosts an offline lobby on a test save
/// and runs the scenario end to end, noting each step via BuildSystem.Log.LogInfo.
public partial class AutoTest : MonoBehaviour {
    public static bool Running { get; private set; }
    public static bool IgnorePlayers, SkipBossCamera;
    public static bool ForceGameItem;
    /// <summary>Named counters that the mod bumps through Count while a test runs.</summary>
    private static readonly Dictionary<string, int> Counters = new();
    /// <summary>
    /// Adds n to a named counter, but only while a test is running. TryGetValue leaves v at 0 for a
    /// new key, so the first Count("x", 3) stores 3.
    /// </summary>
    public static void Count(string key, int n = 1) {
        if (!Running) return;
        Counters.TryGetValue(key, out int v);
        Counters[key] = v + n;
    }
    /// <summary>
    /// Scenario name from the first trigger line. It picks the branch in Run.
    /// </summary>
    private string _scenario;
    /// <summary>
    /// Optional second trigger line, or "" when there is none.
    /// </summary>
    private string _arg;
    /// <summary>
    /// Real time at which Run began; Note subtracts it from every timestamp.
    /// </summary>
    private float _t0;
    /// <summary>Every noted line, written out by Finish.</summary>
    private readonly System.Text.StringBuilder _report = new();
    /// <summary>The BepInEx root folder.</summary>
    private static string Root => Paths.BepInExRootPath;

    private void Start() {
        string trigger = Path.Combine(Root, "fortress-autotest.txt");
        // With no trigger file the component does nothing, so normal play is untouched.
        if (!File.Exists(trigger)) return;
        string[] lines = File.ReadAllLines(trigger);
        // An empty trigger file falls back to "probe", which runs only the boot probe.
        _scenario = lines.FirstOrDefault()?.Trim() ?? "probe";
        _arg = lines.Skip(1).FirstOrDefault()?.Trim() ?? "";
        // The trigger is deleted before the test runs, so the next launch starts normally unless a
        // new trigger is written.
        File.Delete(trigger);
        // Running must be true before OnLog is hooked, because OnLog reads the "errors" counter
        // that only Count creates.
        Running = true;
        FortressIsland.ForceForTest = true;
        FortressPlugin.Instance.Config.SaveOnConfigSet = false; // don't write test changes to the config file
        Application.logMessageReceived += OnLog;
        StartCoroutine(Run());
    }

    private void Note(string line) {
        // The elapsed time is right-aligned in six characters with one decimal, so 12.34 s prints
        // as "[  12.3s]".
        string entry = $"[{Time.realtimeSinceStartup - _t0,6:0.0}s] {line}";
        _report.AppendLine(entry);
        BuildSystem.Log.LogInfo("AutoTest " + entry);
    }

    private void OnLog(string msg, string stack, LogType type) {
        // Only errors and exceptions are counted; warnings and info are ignored.
        if (type == LogType.Exception || type == LogType.Error) {
            Count("errors");
            // Count runs first, so the 16th and later errors are still counted but left out of the
            // report. Only the first line of the message and of the stack is kept.
            if (Counters["errors"] <= 15) {
                _report.AppendLine($"  ! {type}: {msg.Split('\n')[0]} @ {stack.Split('\n').FirstOrDefault()}");
            }
        }
    }

    /// <summary>
    /// Polls cond on real time every half second until it holds or the timeout passes. A throwing
    /// cond counts as false, so it can touch objects that don't exist yet. A timeout is only noted;
    /// the caller carries on regardless.
    /// </summary>
    private IEnumerator Until(Func<bool> cond, float timeout, string what) {
        float end = Time.realtimeSinceStartup + timeout;
        while (Time.realtimeSinceStartup < end) {
            bool ok;
            try { ok = cond(); } catch { ok = false; }
            if (ok) yield break;
            yield return new WaitForSecondsRealtime(0.5f);
        }
        Note($"TIMEOUT waiting for {what}");
    }

    private IEnumerator Run() {
        _t0 = Time.realtimeSinceStartup;
        Note("scenario = " + _scenario);
        // Besides waiting for the connection manager, this forces at least six seconds after
        // start, so the menu has time to settle before a lobby is hosted.
        yield return Until(() => ConnectionManager.Instance != null && Time.realtimeSinceStartup - _t0 > 6f,
            60f, "main menu");
        // Host an offline lobby on the test save, creating the save if it is missing.
        try {
            SaveManager.LoadAllServers();
            // An existing FortressTest save is reused; otherwise a new Normal-difficulty save is
            // created.
            if (SaveManager.ServerSaves.Any(s => s.Name == "FortressTest")) SaveManager.SelectServer("FortressTest");
            else SaveManager.CreateServer("FortressTest", false, false, Difficulty.Normal);
            ConnectionManager.Instance.CreateOfflineLobby();
            SaveManager.OnServerLoaded();
            Note("hosting offline lobby on save FortressTest");
        } catch (Exception e) { Note("FAILED to host: " + e); }
        yield return Until(() => Player.LocalPlayer && Player.LocalPlayer.Transform
            && IslandManager.IsInitialized && !IslandManager.IsLoading && Island.CurIsland,
            400f, "world + local player");
        // Extra settle time after loading, before the probe reads the world.
        yield return new WaitForSecondsRealtime(6f);
        if (!Player.LocalPlayer || !Player.LocalPlayer.Transform || !Island.CurIsland) {
            Note("world or local player not ready, ending test");
            Finish();
            yield break;
        }
        Probe();
        FortressPlugin.Shot("test_spawn");
        yield return new WaitForSecondsRealtime(2f);
        switch (_scenario) {
            case "siege": yield return SiegeScenario(); break;
            case "construct": yield return ConstructScenario(); break;
            case "gear3": yield return Gear3Scenario(); break;
            case "fx": yield return FxScenario(); break;
            case "towers": yield return TowersScenario(); break;
            case "lamps": yield return LampsScenario(); break;
            case "sharkaim": yield return SharkAimScenario(); break;
            case "ladder": yield return LadderScenario(); break;
            case "bossprobe": yield return BossProbeScenario(); break;
            case "reveal": yield return RevealScenario(); break;
            case "bossintro": yield return BossIntroScenario(); break;
            case "playtest": yield return PlaytestScenario(); break;
            case "mods": yield return ModsScenario(); break;
            case "probe": break;
            // Any unknown scenario name falls through to the island scenario.
            default: yield return IslandScenario(); break;
        }
        Finish();
    }

    /// <summary>
    /// Notes every counter, writes the report to fortress-autotest-report.txt beside BepInEx, and
    /// ends the test: Count stops counting and Unity's log is unhooked.
    /// </summary>
    private void Finish() {
        Note("counters: " + string.Join(", ", Counters.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} {kv.Value}")));
        Note("done");
        File.WriteAllText(Path.Combine(Root, "fortress-autotest-report.txt"), _report.ToString());
        Application.logMessageReceived -= OnLog;
        Running = false;
    }

    /// <summary>A counter's value, 0 when nothing has counted it.</summary>
    private static int Tally(string key) => Counters.TryGetValue(key, out int v) ? v : 0;
    /// <summary>The same reading as Tally.</summary>
    private static int Stat(string key) => Tally(key);

    /// <summary>Boot-time facts a later batch can target: game fx, level layers, pieces.</summary>
    private void Probe() {
        Vector3 p = Player.LocalPlayer.Transform.position;
        Note($"player at {p}, water there {WaterManager.GetWaterHeight(p):0.00}, ground layer mask {GameInfo.LevelLayer.value}, piece layer {BuildSystem.PieceLayer}");
        Note($"current island '{Island.CurIsland.name}' at {Island.IslandPos} size {Island.IslandSize}; CurIsland idx {OnlineIslandManager.CurIsland}, max unlocked {OnlineIslandManager.MaxIslandUnlocked}, total {IslandManager.TotalIslands}");
        DumpGameFx();
        // FindObjectsOfTypeAll also returns assets that are not in a scene; the scene check keeps
        // only live objects. The regex is case-insensitive, and the results are grouped by mesh
        // with at most 15 groups.
        var trees = Resources.FindObjectsOfTypeAll<MeshFilter>()
            .Where(f => f && f.sharedMesh && f.gameObject.scene.IsValid()
                && System.Text.RegularExpressions.Regex.IsMatch(f.name + " " + f.sharedMesh.name, "(?i)palm|tree|coconut|leaf|trunk"))
            .GroupBy(f => f.sharedMesh.name).Select(g => $"{g.Key} x{g.Count()} (e.g. {PathOf(g.First().transform)})").Take(15);
        Note("game trees: " + string.Join("; ", trees));
        // Reads at most 12 island entries and stops at the first one that throws or is null. A
        // position that throws shows as "n/a" without ending the loop.
        for (int i = 0; i < 12; i++) {
            IslandInfo info = null;
            try { info = IslandManager.GetIslandInfo(i); } catch { }
            if (info == null) break;
            string where = ""; try { where = info.IslandPosition.ToString(); } catch { where = "n/a"; }
            Note($"  island info {i}: spawn {where}, archived {info.ArchivedIslandPosition}");
        }
        Note("final boss killed: " + (!NPCManager.Instance ? "no NPCManager" : NPCManager.Instance.FinalBossKilled.ToString()));
        Models.Make(Color.white, default);
        // Reads the private static clip dictionary by reflection. If it is missing, no sound file
        // is written and the count prints as -1.
        var clips = AccessTools.Field(typeof(AudioManager), "_realClips")?.GetValue(null) as IDictionary;
        if (clips != null)
            File.WriteAllText(Path.Combine(Root, "fortress-sounds.txt"),
                string.Join("\n", clips.Keys.Cast<object>().Select(k => k.ToString()).OrderBy(k => k)));
        Note("sound clips: " + (clips?.Count ?? -1));
        // Writes one line per spawnable item, excluding creatures, as name|type|worth|components.
        // The Item component and any component whose name starts with Network are dropped from the
        // list.
        var items = ((Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null))
            .Where(kv => kv.Value && !kv.Value.GetComponent<Creature>())
            .OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}|{kv.Value.Type}|{kv.Value.DefaultWorth}|" +
                string.Join(",", kv.Value.GetComponents<MonoBehaviour>().Select(m => m.GetType().Name)
                    .Where(n => n != "Item" && !n.StartsWith("Network")).Distinct()));
        File.WriteAllText(Path.Combine(Root, "fortress-items.txt"), string.Join("\n", items));
        if (((Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null)).TryGetValue("dripper", out Item drip) && drip) {
            foreach (Renderer r in drip.GetComponentsInChildren<Renderer>(true)) {
                foreach (Material m in r.sharedMaterials) {
                    if (!m) continue;
                    Shader sh = m.shader;
                    // Lists every shader property as name:type. Texture properties also get "="
                    // plus the bound texture's name, or "null" when none is bound.
                    IEnumerable<string> props = Enumerable.Range(0, sh.GetPropertyCount()).Select(i =>
                        sh.GetPropertyName(i) + ":" + sh.GetPropertyType(i) + (sh.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture ? "=" + (m.GetTexture(sh.GetPropertyName(i)) ? m.GetTexture(sh.GetPropertyName(i)).name : "null") : ""));
                    Note($"dripper renderer {r.name} ({r.GetType().Name}) material {m.name} shader {sh.name}: {string.Join(", ", props)}");
                }
            }
        }
        // Font names come first, unsorted. Only the image sprite lines are de-duplicated and
        // sorted.
        var ui = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Select(f => "FONT " + f.name)
            .Concat(Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>().Where(i => i.sprite)
                .Select(i => $"{i.sprite.name}|{i.sprite.rect.width}x{i.sprite.rect.height}|border {i.sprite.border}|{i.type}|{i.color}|{PathOf(i.transform)}")
                .Distinct().OrderBy(x => x));
        File.WriteAllText(Path.Combine(Root, "fortress-ui.txt"), string.Join("\n", ui));
    }

    /// <summary>
    /// The game's own particle effects, one hierarchy path a line in fortress-fx.txt beside BepInEx,
    /// so a later batch can reuse them by name.
    /// </summary>
    private void DumpGameFx() {
        var fx = Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(p => p).Select(p => PathOf(p.transform))
            .Distinct().OrderBy(x => x).ToList();
        File.WriteAllText(Path.Combine(Root, "fortress-fx.txt"), string.Join("\n", fx));
        Note("game fx: " + fx.Count);
    }

    /// <summary>Start a round, ring the core with walls and two weapons, skip build time
    /// and let up to three waves play out; the report notes waves, core health, coins.</summary>

    // ---- Scenario drivers ----
    private IEnumerator SiegeScenario() {
        FortressPlugin plugin = FortressPlugin.Instance;
        plugin.StartRound(FortressIsland.Instance.CorePos);
        Siege.Instance.ServerAddCoins(Siege.Money(2000));
        yield return new WaitForSecondsRealtime(1f);
        Vector3 c = Siege.Instance.CorePos;
        Note($"round started, core at {c}");
        float g = 3f;
        // Snaps the core to the centre of a 3-unit grid cell in x and z, and to a cell floor in y.
        // For example, c = (4, 2.9, -1) gives home = (4.5, 3, -1.5). The +0.25 lets a core just
        // under a grid line snap up to it.
        Vector3 home = new Vector3((Mathf.Floor(c.x / g) + 0.5f) * g, Mathf.Floor((c.y + 0.25f) / g) * g, (Mathf.Floor(c.z / g) + 0.5f) * g); // cell center
        int built = 0;
        // Three walls per side, raised half a cell. The z sides sit at +2.5 and -1.5 cells and the
        // x sides are turned 90 degrees. built counts successful placements, so a full ring plus
        // both weapons gives 14.
        for (int s = -1; s <= 1; s++) {
            built += BuildSystem.Instance.ServerPlace(PieceType.Wall, home + new Vector3(s * g, g * 0.5f, 2.5f * g), 0, -1) ? 1 : 0;
            built += BuildSystem.Instance.ServerPlace(PieceType.Wall, home + new Vector3(s * g, g * 0.5f, -1.5f * g), 0, -1) ? 1 : 0;
            built += BuildSystem.Instance.ServerPlace(PieceType.Wall, home + new Vector3(2.5f * g, g * 0.5f, s * g), 90, -1) ? 1 : 0;
            built += BuildSystem.Instance.ServerPlace(PieceType.Wall, home + new Vector3(-1.5f * g, g * 0.5f, s * g), 90, -1) ? 1 : 0;
        }
        built += BuildSystem.Instance.ServerPlace(PieceType.Gun, home + new Vector3(g, 0.2f, 0), 0, -1) ? 1 : 0;
        built += BuildSystem.Instance.ServerPlace(PieceType.Cannon, home + new Vector3(-g, 0.2f, g), 0, -1) ? 1 : 0;
        Note($"placed {built} pieces, coins left {Siege.Instance.ServerCoins}");
        // Watch the fight from outside the ring.
        Player.LocalPlayer.LocalTeleport(c + new Vector3(0, 0.5f, -9f), 0f);
        yield return new WaitForSecondsRealtime(2f);
        FortressPlugin.Shot("test_built");
        plugin.SkipBuildTime();
        float end = Time.realtimeSinceStartup + 150f;
        int lastWave = 0;
        // Runs until the round stops, 150 real seconds pass, or build time comes back after wave
        // 3. Build time before wave 3 is skipped at once, so waves follow each other quickly.
        while (Time.realtimeSinceStartup < end && plugin.Running) {
            // Notes each wave once, when the wave number changes.
            if (plugin.WaveNow != lastWave) {
                lastWave = plugin.WaveNow;
                Note($"wave {lastWave} spawned: {FortressPlugin.Alive.Count} alive, core {Siege.Instance.CoreHp}");
            }
            if (plugin.InBuildTime && plugin.WaveNow >= 3) break;
            if (plugin.InBuildTime) plugin.SkipBuildTime();
            yield return new WaitForSecondsRealtime(1f);
            // The loop ticks about once a second, so this takes a screenshot roughly every 12
            // seconds.
            if (Mathf.FloorToInt(Time.realtimeSinceStartup) % 12 == 0) FortressPlugin.Shot("test_fight");
        }
        Note($"end of fight: wave {plugin.WaveNow}, alive {FortressPlugin.Alive.Count}, core {Siege.Instance.CoreHp}, coins {Siege.Instance.ServerCoins}, running {plugin.Running}");
        FortressPlugin.Shot("test_end");
        yield return new WaitForSecondsRealtime(2f);
    }

    // ---- Viewing helpers ----
    private IEnumerator Look(Vector3 pos, float yaw, string shot, float settle = 1.5f) {
        // Casts down from 40 above through 80 units of level geometry. On a hit the view goes to
        // eye height over the ground; on a miss, pos is used as given.
        if (Physics.Raycast(pos + Vector3.up * 40f, Vector3.down, out RaycastHit gh, 80f, GameInfo.LevelLayer))
            pos.y = gh.point.y + 1.1f; // eye height above the ground
        Player.LocalPlayer.LocalTeleport(pos, yaw);
        yield return new WaitForSecondsRealtime(settle);
        // A null shot name only moves and waits.
        if (shot != null) FortressPlugin.Shot(shot);
        yield return new WaitForSecondsRealtime(0.5f);
    }

    /// <summary>
    /// Stands at eye facing at, pitches the camera one frame later, waits, and takes the shot unless
    /// it is null.
    /// </summary>
    private IEnumerator Fly(Vector3 eye, Vector3 at, string shot, float pitch, float wait = 1.2f) {
        Player.LocalPlayer.LocalTeleport(eye, YawTo(eye, at), true);
        yield return null;
        Aim(YawTo(eye, at), pitch);
        yield return new WaitForSecondsRealtime(wait);
        if (shot == null) yield break;
        FortressPlugin.Shot(shot, 0f);
        yield return new WaitForSecondsRealtime(0.4f);
    }

    /// <summary>
    /// Gets the local player back up if an earlier test left them down, through the death screen's
    /// own respawn click.
    /// </summary>
    private IEnumerator Revive() {
        Player me = Player.LocalPlayer;
        var click = AccessTools.Method(typeof(PlayerDying), "MouseClick");
        yield return Until(() => {
            if (me.Dying.IsDead) click.Invoke(me.Dying, null);
            return !me.Dying.IsDead;
        }, 10f, "the player back up");
    }

    /// <summary>The point on the ground or the water under p (BossFx.Ground).</summary>
    private static Vector3 GroundAt(Vector3 p) { p.y = BossFx.Ground(p); return p; }
    /// <summary>Like GroundAt, but through fortress pieces to the level under them (BossFx.Floor).</summary>
    private static Vector3 FloorAt(Vector3 p) { p.y = BossFx.Floor(p); return p; }

    /// <summary>
    /// Spawns a weapon of the line at the spot and puts it in the local player's hands.
    /// </summary>
    private static void Equip(Gear g, Vector3 at, Rarity r = Rarity.Common) {
        Item item = WeaponItems.ServerSpawn(g, r, at);
        if (item) item.PickUp(Player.LocalPlayer, true, true);
    }

    /// <summary>
    /// Yaw in degrees measured from +z toward +x. A target along +x gives 90; one along -z gives
    /// 180.
    /// </summary>
    private static float YawTo(Vector3 from, Vector3 to) {
        Vector3 d = to - from;
        return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Logs the active camera and every camera's depth and culling mask. It then lists enabled,
    /// visible renderers whose bounds centre is within 2.5 units of the camera and no more than 0.3
    /// behind it, to find what sits right in front of the lens.
    /// </summary>
    private void DumpView(string tag) {
        Camera cam = GameInfo.CurCamera;
        if (!cam) { Note(tag + ": no camera"); return; }
        Note($"{tag}: camera {cam.name} near {cam.nearClipPlane:F2} fov {cam.fieldOfView:F0} mask {cam.cullingMask:X} scale {cam.transform.lossyScale.x:F2}; cameras {string.Join(", ", Camera.allCameras.Select(c => $"{c.name} d{c.depth} m{c.cullingMask:X}"))}");
        foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>()) {
            if (!r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
            Bounds b = r.bounds;
            Vector3 local = cam.transform.InverseTransformPoint(b.center);
            if (local.z < -0.3f || local.magnitude > 2.5f) continue;
            Vector3 vp = cam.WorldToViewportPoint(b.center);
            Material m = r.sharedMaterial;
            Note($"    {PathOf(r.transform)} [{r.GetType().Name} layer {r.gameObject.layer}] cam {local:F2} screen ({vp.x:F2}, {vp.y:F2}) size {b.size.magnitude:F2} box {b.size:F2}, {(m ? $"{m.name}/{m.shader.name} q{m.renderQueue}" : "-")}, shadows {r.shadowCastingMode}");
        }
    }

    /// <summary>
    /// Builds the full hierarchy path by recursing to the root, e.g. "Root/Arm/Hand".
    /// </summary>
    private static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

    /// Point the player camera: its rotation field is pitch x, yaw y.
    private static void Aim(float yaw, float pitch) {
        // Does nothing when there is no local player or the _rot field can't be found.
        PlayerCamera pc = Player.LocalPlayer ? Player.LocalPlayer.Camera : null;
        var rot = pc ? AccessTools.Field(typeof(PlayerCamera), "_rot") : null;
        if (rot != null) rot.SetValue(pc, new Vector3(pitch, yaw, 0));
    }

    /// Destroy any free-lying game weapon pickups.
    private static void ClearLooseWeapons() {
        // Only spawned, unheld items that WeaponItems.Is accepts are destroyed, so weapons being
        // held stay.
        foreach (Item it in UnityEngine.Object.FindObjectsOfType<Item>())
            if (it && it.IsSpawned && !it.Holder && WeaponItems.Is(it, out _, out _)) it.DestroyItem();
    }

    /// <summary>
    /// Blits the texture into a temporary render texture so that textures the CPU can't read
    /// directly can still be read back. The previously active render texture is restored and the
    /// temporary one released before the PNG is written.
    /// </summary>
    private static void SaveTexture(Texture tex, string path) {
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height); Graphics.Blit(tex, rt);
        RenderTexture old = RenderTexture.active; RenderTexture.active = rt;
        Texture2D copy = new(tex.width, tex.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); copy.Apply();
        RenderTexture.active = old; RenderTexture.ReleaseTemporary(rt);
        // The CPU copy is destroyed after encoding so repeated saves don't pile up textures.
        File.WriteAllBytes(path, copy.EncodeToPNG()); UnityEngine.Object.Destroy(copy);
    }
}
