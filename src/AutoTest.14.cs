/*
 * Runs a scripted end-to-end test only when a trigger file is present in the BepInEx root. Start
 * reads a scenario name and an argument from that file, deletes it, sets Running and hooks Unity's
 * log, then starts the Run coroutine. Run waits for the menu, hosts an offline lobby on the
 * "FortressTest" save, waits for the world and the local player, calls Probe to dump world facts
 * and several listing files, runs the named scenario, and calls Finish. Note, the error hook and
 * Count all write into the shared _report and Counters. Until, Look, Aim and the other helpers
 * serve the scenario coroutines of this partial class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BranoVo;

/// <summary>
/// Headless end-to-end test. Enabled only when a file named
/// "fortress-autotest.txt" sits in the game's BepInEx folder; that file names one of
/// the scenarios of this class. The file is deleted on first load, so
/// a crashed run cannot trap the player in an infinite test loop.
/// Findings are collected in a report and the log.
/// </summary>
public partial class AutoTest : MonoBehaviour
{
    /// <summary>
    /// Set true in Start only after the trigger file is found, so Count and the error hook do
    /// nothing during normal play.
    /// </summary>
    public static bool Running { get; private set; }

    // Scenario-tuning switches
    public static bool IgnorePlayers;   // the giant should not stop at the lone tester
    public static bool SkipBossCamera;  // reach the boss without the cinematic frozen on us
    public static bool ForceGameItem;   // inspect GameInfo items even off an island

    /// <summary>
    /// The trigger file and every dump file written here (sounds, items, UI) live in this folder.
    /// </summary>
    static string Root => Paths.BepInExRootPath;

    /// <summary>
    /// First line of the trigger file; an unknown name falls through to IslandScenario in Run's
    /// switch.
    /// </summary>
    string _scenario;
    /// <summary>
    /// Second line of the trigger file, or an empty string when it has only one line.
    /// </summary>
    string _arg;
    /// <summary>
    /// Realtime at the start of Run; Note stamps each line with the seconds elapsed since then.
    /// </summary>
    float _t0;

    /// <summary>Bumps a named counter; does nothing when no test is running.</summary>
    public static void Count(string key, int n = 1)
    {
        if (!Running) return;
        // TryGetValue leaves v at 0 for a new key, so the first Count("errors") stores 1 and the
        // second stores 2.
        Counters.TryGetValue(key, out int v);
        Counters[key] = v + n;
    }

    void Start()
    {
        string file = Path.Combine(Root, "fortress-autotest.txt");
        if (!File.Exists(file)) return;
        var lines = File.ReadAllLines(file);
        // An empty file yields null and so "probe". A blank first line trims to "", which matches
        // no case and runs IslandScenario.
        _scenario = lines.FirstOrDefault()?.Trim() ?? "probe";
        _arg = lines.Skip(1).FirstOrDefault()?.Trim() ?? "";
        // The file is deleted before Running is set, so a crash anywhere later still leaves no
        // trigger for the next launch.
        File.Delete(file);
        Running = true;
        FortressIsland.ForceForTest = true;   // the season island is ours to claim
        // every run edits the saved settings; don't write them to disk on each edit
        FortressPlugin.Instance.Config.SaveOnConfigSet = false;
        // Subscribed after Running is set, so Count inside OnLog always records and
        // Counters["errors"] exists by the time it is read.
        Application.logMessageReceived += OnLog;
        StartCoroutine(Run());
    }

    void Note(string line)
    {
        // The stamp is right-aligned to six characters with one decimal. For example, 12.345
        // seconds becomes "[  12.3s]".
        string full = $"[{Time.realtimeSinceStartup - _t0,6:0.0}s] {line}";
        _report.AppendLine(full);
        BuildSystem.Log.LogInfo($"AutoTest {full}");
    }

    void OnLog(string msg, string stack, LogType type)
    {
        // Warnings and plain logs are ignored; only errors and exceptions are counted.
        if (type != LogType.Exception && type != LogType.Error) return;
        Count("errors");
        // Every error is counted, but only the first 15 are copied into the report. Each copy
        // keeps just the first line of the message and of the stack.
        if (Counters["errors"] <= 15)
            _report.AppendLine($"  ! {type}: {msg.Split('\n')[0]} @ {stack.Split('\n').FirstOrDefault()}");
    }

    /// <summary>Waits for a condition, with a hard timeout so a bad run cannot hang.</summary>
    IEnumerator Until(Func<bool> cond, float timeout, string what)
    {
        // Real time is used, so a paused or slowed game clock cannot stretch or shrink the
        // timeout.
        float end = Time.realtimeSinceStartup + timeout;
        while (Time.realtimeSinceStartup < end)
        {
            bool ok;
            // A condition that throws, such as one touching a player not yet spawned, counts as
            // not met and is polled again.
            try { ok = cond(); } catch { ok = false; }
            if (ok) yield break;
            // The condition is polled every half second rather than every frame.
            yield return new WaitForSecondsRealtime(0.5f);
        }
        // A timeout only adds a note; the caller's coroutine carries on as if the wait had
        // succeeded.
        Note($"TIMEOUT waiting for {what}");
    }

    IEnumerator Run()
    {
        // The time origin is reset here, so report stamps measure from the start of the run, not
        // from game start.
        _t0 = Time.realtimeSinceStartup;
        Note($"scenario = {_scenario}");

        // wait for the game to boot to its main menu
        yield return Until(() => ConnectionManager.Instance != null && Time.realtimeSinceStartup - _t0 > 6f,
            60f, "main menu");

        // host an offline session, exactly like the vanilla singleplayer option
        try
        {
            // The server list must be loaded before the lookup by name. Otherwise a test save
            // already on disk could be missed and a second one created.
            SaveManager.LoadAllServers();
            if (SaveManager.ServerSaves.Any(s => s.Name == "FortressTest"))
                SaveManager.SelectServer("FortressTest");
            else
                SaveManager.CreateServer("FortressTest", false, false, Difficulty.Normal);
            // The lobby is created before OnServerLoaded, matching the order the game's own
            // singleplayer path uses according to the comment above.
            ConnectionManager.Instance.CreateOfflineLobby();
            SaveManager.OnServerLoaded();
            Note("hosting offline lobby on save FortressTest");
        }
        catch (Exception e) { Note("FAILED to host: " + e); }

        // Up to 400 seconds is allowed for the island to finish loading. A further 6-second pause
        // follows so the spawn can settle before probing.
        yield return Until(() => Player.LocalPlayer && Player.LocalPlayer.Transform
            && IslandManager.IsInitialized && !IslandManager.IsLoading && Island.CurIsland,
            400f, "world + local player");
        yield return new WaitForSecondsRealtime(6f);

        // Probe runs for every scenario; for "probe" it is the only work before Finish.
        Probe();
        FortressPlugin.Shot("test_spawn");
        yield return new WaitForSecondsRealtime(2f);

        switch (_scenario)
        {
            case "siege": yield return SiegeScenario(); break;
            case "enemies": yield return EnemiesScenario(); break;
            case "build": yield return BuildScenario(); break;
            case "balance": yield return BalanceScenario(); break;
            case "boss": yield return BossScenario(); break;
            case "coop": yield return CoopScenario(); break;
            case "cheats": yield return CheatsScenario(); break;
            case "loot": yield return LootScenario(); break;
            case "gear": yield return GearScenario(); break;
            case "ui": yield return UiScenario(); break;
            case "construct": yield return ConstructScenario(); break;
            case "newfoes": yield return NewFoesScenario(); break;
            case "gear2": yield return Gear2Scenario(); break;
            case "tips": yield return TipsScenario(); break;
            case "gear3": yield return Gear3Scenario(); break;
            case "weapons": yield return WeaponsScenario(); break;
            case "fx": yield return FxScenario(); break;
            case "npc": yield return NpcScenario(); break;
            case "village": yield return VillageScenario(); break;
            case "towers": yield return TowersScenario(); break;
            case "lamps": yield return LampsScenario(); break;
            case "absorber": yield return AbsorberScenario(); break;
            case "people": yield return PeopleScenario(); break;
            case "shopref": yield return ShopRefScenario(); break;
            case "stall": yield return StallLookScenario(); break;
            case "branchwalk": yield return BranchWalkScenario(); break;
            case "sharkaim": yield return SharkAimScenario(); break;
            case "ladder": yield return LadderScenario(); break;
            case "bossprobe": yield return BossProbeScenario(); break;
            case "bosses": yield return BossesScenario(); break;
            case "loot2": yield return Loot2Scenario(); break;
            case "rarity": yield return RarityScenario(); break;
            case "reveal": yield return RevealScenario(); break;
            case "vault2": yield return Vault2Scenario(); break;
            case "bossintro": yield return BossIntroScenario(); break;
            case "bodies": yield return BodiesScenario(); break;
            case "bossfx": yield return BossFxScenario(); break;
            case "playtest": yield return PlaytestScenario(); break;
            case "guns": yield return GunsScenario(); break;
            case "helpers": yield return HelpersScenario(); break;
            case "helperlook": yield return HelperLookScenario(); break;
            case "npcref": yield return NpcRefScenario(); break;
            case "worldref": yield return WorldRefScenario(); break;
            case "townref": yield return TownRefScenario(); break;
            case "cabinref": yield return CabinRefScenario(); break;
            case "villagelook": yield return VillageLookScenario(); break;
            case "hotbardrag": yield return HotbarDragScenario(); break;
            case "mods": yield return ModsScenario(); break;
            case "bossguard": yield return BossGuardScenario(); break;
            case "batch8": yield return Batch8Scenario(); break;
            case "prices": yield return PricesScenario(); break;
            // "hook" reuses Batch8Scenario with its argument overwritten, so any second line in
            // the trigger file is ignored.
            case "hook": _arg = "hook"; yield return Batch8Scenario(); break; // just the scroll-wheel scenario
            case "probe": break;   // probe already wrote the report
            default: yield return IslandScenario(); break;
        }
        // Finish is reached after every case, including timeouts, because none of the waits above
        // abort the run.
        Finish();
    }

    void Probe()
    {
        // Relies on the local player and current island that the earlier wait in Run looked for.
        Vector3 p = Player.LocalPlayer.Transform.position;
        Note($"player at {p}, water there {WaterManager.GetWaterHeight(p):0.00}, " +
             $"ground layer mask {GameInfo.LevelLayer.value}, piece layer {BuildSystem.PieceLayer}");
        Note($"current island '{Island.CurIsland.name}' at {Island.IslandPos} size {Island.IslandSize}; " +
             $"CurIsland idx {OnlineIslandManager.CurIsland}, max unlocked {OnlineIslandManager.MaxIslandUnlocked}, " +
             $"total {IslandManager.TotalIslands}");
        DumpGameFx();

        // which meshes on deck are the palm / tree prefabs
        var trees = UnityEngine.Resources.FindObjectsOfTypeAll<MeshFilter>()
            .Where(f => f && f.sharedMesh && f.gameObject.scene.IsValid() &&
                        System.Text.RegularExpressions.Regex.IsMatch(f.name + " " + f.sharedMesh.name, @"(?i)palm|tree|coconut|leaf|trunk"))
            .GroupBy(f => f.sharedMesh.name)
            .Select(g => $"{g.Key} x{g.Count()} (e.g. {abr(g.First().transform)})").Take(15);
        Note("game trees: " + string.Join("; ", trees));

        // the islands the game keeps tucked away, whose spawn we want to steal
        for (int i = 0; i < 12; i++)
        {
            IslandInfo info = null;
            try { info = IslandManager.GetIslandInfo(i); } catch { }
            if (info == null) break;
            string pos = "";
            // The position getter is guarded on its own, so one failing island still logs its
            // archived position, with "n/a" for the spawn.
            try { pos = info.IslandPosition.ToString(); } catch { pos = "n/a"; }
            Note($"  island info {i}: spawn {pos}, archived {info.ArchivedIslandPosition}");
        }
        Note("final boss killed: " + (NPCManager.Instance ? NPCManager.Instance.FinalBossKilled.ToString() : "no NPCManager"));
        Models.Make(Color.white, default);

        // A private static dictionary is read by reflection. If the field is missing or is not an
        // IDictionary, no sound file is written and the count reads -1.
        var clips = typeof(AudioManager).GetField("_realClips",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Collections.IDictionary;
        if (clips != null) File.WriteAllText(Path.Combine(Root, "fortress-sounds.txt"),
            string.Join("\n", clips.Keys.Cast<object>().Select(k => k.ToString()).OrderBy(k => k)));
        Note("sound clips: " + (clips?.Count ?? -1));

        // game items the test forms can lean on (and the skeleton borrows for bones)
        var items = ((Dictionary<string, Item>)typeof(GameInfo).GetField("_nameToSpawnable",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
            .Where(kv => kv.Value && !kv.Value.GetComponent<Creature>())
            .OrderBy(kv => kv.Key)
            .Select(kv => $"{kv.Key}|{kv.Value.Type}|{kv.Value.DefaultWorth}|" +
                string.Join(",", kv.Value.GetComponents<MonoBehaviour>().Select(m => m.GetType().Name)
                    .Where(n => n != "Item" && !n.StartsWith("Network")).Distinct()));
        File.WriteAllText(Path.Combine(Root, "fortress-items.txt"), string.Join("\n", items));

        // the Dripper's shader, for building a faithful copy of it
        Item dripper = ((Dictionary<string, Item>)typeof(GameInfo).GetField("_nameToSpawnable",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
            .TryGetValue("dripper", out var dr) ? dr : null;
        if (dripper)
            foreach (var r in dripper.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials.Where(x => x))
                {
                    var sh = m.shader;
                    // Each shader property becomes "name:type". Texture properties also get "="
                    // plus the bound texture's name, or "null" when none is set.
                    var props = Enumerable.Range(0, sh.GetPropertyCount())
                        .Select(i => sh.GetPropertyName(i) + ":" + sh.GetPropertyType(i)
                            + (sh.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture
                                ? "=" + (m.GetTexture(sh.GetPropertyName(i)) ? m.GetTexture(sh.GetPropertyName(i)).name : "null") : ""));
                    Note($"dripper renderer {r.name} ({r.GetType().Name}) material {m.name} shader {sh.name}: {string.Join(", ", props)}");
                }

        // the HUD: sprites and the fonts behind its text
        var sprites = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>().Where(i => i.sprite)
            .Select(i => $"{i.sprite.name}|{i.sprite.rect.width}x{i.sprite.rect.height}|border {i.sprite.border}|{i.type}|{i.color}|{abr(i.transform)}")
            .Distinct().OrderBy(x => x);
        var fonts = UnityEngine.Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>().Select(f => "FONT " + f.name);
        // Font lines are written first, then the sorted, de-duplicated sprite lines of every UI
        // Image that has a sprite.
        File.WriteAllText(Path.Combine(Root, "fortress-ui.txt"), string.Join("\n", fonts.Concat(sprites)));
    }

    /// <summary>
    /// Starts a round at the player, fences the core with walls and two guns, then skips build time
    /// and watches waves for up to 150 real seconds.
    /// </summary>
    IEnumerator SiegeScenario()
    {
        var p = FortressPlugin.Instance;
        p.StartRound(Player.LocalPlayer.Transform.position);
        yield return new WaitForSecondsRealtime(1f);
        Vector3 core = Siege.Instance.CorePos;
        Note($"round started, core at {core}");

        // build a small box around the core, on world cells like a player would
        float s = 3f;
        // Snaps the core onto a 3-unit grid: x and z to cell centres, y down to the cell floor
        // after a 0.25 lift. For example, x = 4.0 gives floor(1.33) = 1, so (1 + 0.5) * 3 = 4.5,
        // and y = 2.9 gives floor(3.15 / 3) = 1, so 3.
        Vector3 cell = new Vector3((Mathf.Floor(core.x / s) + 0.5f) * s, Mathf.Floor((core.y + 0.25f) / s) * s, (Mathf.Floor(core.z / s) + 0.5f) * s);
        int ok = 0;
        // Three passes of four walls give 12 wall placements. The side walls are turned 90
        // degrees. ok counts only the placements ServerPlace accepted, at most 14 with the gun and
        // cannon.
        for (int i = -1; i <= 1; i++)
        {
            ok += BuildSystem.Instance.ServerPlace(PieceType.Wall, cell + new Vector3(i * s, s * 0.5f, 2.5f * s), 0f, -1, -1) ? 1 : 0;
            ok += BuildSystem.Instance.ServerPlace(PieceType.Wall, cell + new Vector3(i * s, s * 0.5f, -1.5f * s), 0f, -1, -1) ? 1 : 0;
            ok += BuildSystem.Instance.ServerPlace(PieceType.Wall, cell + new Vector3(2.5f * s, s * 0.5f, i * s), 90f, -1, -1) ? 1 : 0;
            ok += BuildSystem.Instance.ServerPlace(PieceType.Wall, cell + new Vector3(-1.5f * s, s * 0.5f, i * s), 90f, -1, -1) ? 1 : 0;
        }
        ok += BuildSystem.Instance.ServerPlace(PieceType.Gun, cell + new Vector3(s, 0.2f, 0f), 0f, -1, -1) ? 1 : 0;
        ok += BuildSystem.Instance.ServerPlace(PieceType.Cannon, cell + new Vector3(-s, 0.2f, s), 0f, -1, -1) ? 1 : 0;
        Note($"placed {ok} pieces, coins left {Siege.Instance.ServerCoins}");

        // stand inside, looking out
        Player.LocalPlayer.LocalTeleport(core + new Vector3(0f, 0.5f, -9f), 0f, true);
        yield return new WaitForSecondsRealtime(2f);
        FortressPlugin.Shot("test_built");

        p.SkipBuildTime();
        float end = Time.realtimeSinceStartup + 150f;
        // Starting at 0 makes the first spawned wave differ and get logged.
        int lastWave = 0;
        while (Time.realtimeSinceStartup < end && p.Running)
        {
            if (p.Wave != lastWave)
            {
                lastWave = p.Wave;
                Note($"wave {lastWave} spawned: {FortressPlugin.Alive.Count} alive, core {Siege.Instance.CoreHp}");
            }
            // The loop stops on the first build pause from wave 3 on. Before that, build pauses
            // are skipped so waves keep coming.
            if (p.InBuildTime && p.Wave >= 3) break;   // cleared a few waves, good enough
            if (p.InBuildTime) p.SkipBuildTime();      // the round itself, not the pause between waves
            yield return new WaitForSecondsRealtime(1f);
            // Real time advances about a second per pass, so a screenshot lands roughly every 12
            // seconds, whenever the whole second is a multiple of 12.
            if (Mathf.FloorToInt(Time.realtimeSinceStartup) % 12 == 0) FortressPlugin.Shot("test_fight");
        }
        Note($"end of fight: wave {p.Wave}, alive {FortressPlugin.Alive.Count}, core {Siege.Instance.CoreHp}, " +
             $"coins {Siege.Instance.ServerCoins}, running {p.Running}");
        FortressPlugin.Shot("test_end");
        yield return new WaitForSecondsRealtime(2f);
    }

    /// <summary>
    /// Teleports the player, waits for the view to settle, optionally screenshots, then waits half
    /// a second more.
    /// </summary>
    IEnumerator Look(Vector3 pos, float yaw, string shot, float settle = 1.5f)
    {
        // keep him standing on ground, whatever the corner being shown
        if (Physics.Raycast(new Vector3(pos.x, pos.y + 40f, pos.z), Vector3.down, out var hg, 80f, GameInfo.LevelLayer))
            pos.y = hg.point.y + 1.1f;
        Player.LocalPlayer.LocalTeleport(pos, yaw, true);
        yield return new WaitForSecondsRealtime(settle);
        if (shot != null) FortressPlugin.Shot(shot);
        yield return new WaitForSecondsRealtime(0.5f);
    }

    static float YawTo(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        // Yaw is measured from +z toward +x, so looking from the origin to (1, 0, 0) gives 90
        // degrees and to (0, 0, -1) gives 180.
        return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Logs the camera settings, then every visible renderer whose bounds centre sits close to the
    /// eye, with its path, layer, screen spot, size and material.
    /// </summary>
    void DumpView(string tag)
    {
        var cam = GameInfo.CurCamera;
        if (!cam) { Note(tag + ": no camera"); return; }
        Note($"{tag}: camera {cam.name} near {cam.nearClipPlane:F2} fov {cam.fieldOfView:F0} mask {cam.cullingMask:X} " +
             $"scale {cam.transform.lossyScale.x:F2}; cameras {string.Join(", ", UnityEngine.Camera.allCameras.Select(c => $"{c.name} d{c.depth} m{c.cullingMask:X}"))}");
        foreach (var r in Object.FindObjectsOfType<Renderer>())
        {
            if (!r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
            Bounds b = r.bounds;
            Vector3 lp = cam.transform.InverseTransformPoint(b.center);
            // lp is in camera space, so z below -0.3 is behind the eye, and anything farther than
            // 2.5 units is skipped.
            if (lp.z < -0.3f || lp.magnitude > 2.5f) continue;   // behind us, or right on top of the eyes
            Vector3 vp = cam.WorldToViewportPoint(b.center);
            Material m = r.sharedMaterial;
            Note($"    {PathOf(r.transform)} [{r.GetType().Name} layer {r.gameObject.layer}] cam {lp:F2} screen ({vp.x:F2}, {vp.y:F2}) " +
                 $"size {b.size.magnitude:F2} box {b.size:F2}, {(m ? $"{m.name}/{m.shader.name} q{m.renderQueue}" : "-")}, shadows {r.shadowCastingMode}");
        }
    }

    /// <summary>
    /// Builds the root-first hierarchy path, for example "Root/Arm/Hand".
    /// </summary>
    static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

    /// <summary>Aims the local camera, pitch/yaw in degrees, through the PlayerCamera itself.</summary>
    static void Aim(float yaw, float pitch)
    {
        var pc = Player.LocalPlayer ? Player.LocalPlayer.Camera : null;
        var rot = pc ? AccessTools.Field(typeof(PlayerCamera), "_rot") : null;
        // The private rotation field is written as (pitch, yaw, 0). With no local player, rot is
        // null and nothing is set.
        rot?.SetValue(pc, new Vector3(pitch, yaw, 0f));
    }

    /// <summary>Removes every loose weapon, so a shot only measures the new ones.</summary>
    static void ClearLooseWeapons()
    {
        // Only spawned items that no one holds and that WeaponItems.Is accepts are destroyed.
        foreach (var it in Object.FindObjectsOfType<Item>())
            if (it && it.IsSpawned && !it.Holder && WeaponItems.Is(it, out _, out _))
                it.DestroyItem();
    }

    /// <summary>Saves a texture next to the logs, for the label renderings.</summary>
    static void SaveTexture(Texture tex, string path)
    {
        // Blitting into a temporary ARGB32 target lets any texture be read back, even one that is
        // not CPU-readable.
        var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(tex, rt);
        var prev = RenderTexture.active;
        // ReadPixels reads from the active render target, so it is swapped in here and the
        // previous one restored afterwards.
        RenderTexture.active = rt;
        var png = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        png.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
        png.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        File.WriteAllBytes(path, png.EncodeToPNG());
        // The readback texture and the temporary target are both released, so repeated saves do
        // not pile up GPU or CPU copies.
        Object.Destroy(png);
    }
}
