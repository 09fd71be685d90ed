/*
 * Unity calls Update every frame, and it accumulates unscaled frame time, frame count and the
 * slowest frame into instance fields until the ten-second deadline in _next passes. At that point
 * it reads whichever singletons exist, treating a missing one as zero, and builds one log line. It
 * then clears the window. Fx.Queued is read and zeroed here, so each report counts only effects
 * queued since the previous report.
 */
using System;
using FishNet;
using FishNet.Managing;
using UnityEngine;

namespace BranoVo;

// Verbose-run performance logger: every ten seconds, when VerboseLogs is on, writes one line of frame
// rate, the worst single frame in that window (and the memory at that frame), the live wave state, and
// host/client entity counts.
public class PerfLog : MonoBehaviour
{
    /// <summary>
    /// _window sums unscaled seconds, _frames counts frames, _worst holds the longest delta, and
    /// _next is the unscaledTime at which the next report is due.
    /// </summary>
    private float _window, _worst, _frames, _next;
    private long _worstAtMem;

    private void Update()
    {
        if (FortressPlugin.Instance == null || !FortressPlugin.Instance.VerboseLogs)
        {
            // Resetting while disabled makes the first report after enabling cover a fresh full
            // window.
            _window = _worst = 0; _frames = 0; _next = Time.unscaledTime + 10f;
            return;
        }
        float dt = Time.unscaledDeltaTime;
        _window += dt; _frames++;
        if (dt > _worst)
        {
            _worst = dt;
            // Reads the heap size without forcing a collection and divides by 1024 to give KB.
            _worstAtMem = GC.GetTotalMemory(false) / 1024;
        }
        if (Time.unscaledTime < _next)
        {
            return;
        }
        _next = Time.unscaledTime + 10f;

        string role = InstanceFinder.IsServerStarted ? "host" : InstanceFinder.IsClientStarted ? "client" : "solo";
        int wave = Siege.Instance ? Siege.Instance.View.Wave : 0;
        bool host = InstanceFinder.IsServerStarted;
        // The host counts its own alive list, while clients use the replicated count.
        int enemies = host ? FortressPlugin.Alive.Count : (Enemies.Instance ? Enemies.Instance.ClientCount : 0);
        int helpers = Helpers.Instance ? (host ? Helpers.Instance.DebugCount : Helpers.Instance.ViewCount) : 0;
        int drops = Loot.Instance ? Loot.Instance.ClientDropViews : 0;
        int scales = Loot.Instance ? Loot.Instance.ClientScaleViews : 0;
        int pieces = BuildSystem.Instance ? BuildSystem.Instance.PieceCount : 0;
        // For example, 600 frames over 10.0 s gives 60 fps; the guard avoids division by zero.
        float fps = _window > 0 && _frames > 0 ? _frames / _window : 0;
        int fx = Fx.Queued;
        Fx.Queued = 0;
        int corpses = 0, items = 0, turrets = 0;
        if (InstanceFinder.IsServerStarted && FortressNet.Instance)
        {
            foreach (Creature c in FortressNet.Instance.ServerCorpses()) corpses++;
        }
        if (ItemManager.Items != null) items = ItemManager.Items.Count;
        if (BuildSystem.Instance)
        {
            foreach (PieceState p in BuildSystem.Instance.ServerPieces) if (Catalog.IsTurret(p.Type)) turrets++;
        }
        BuildSystem.Log.LogInfo($"perf {role}: {Mathf.RoundToInt(fps)} fps, worst frame {Mathf.RoundToInt(_worst * 1000)} ms at {_worstAtMem} KB, wave {wave}, enemies {enemies}, helpers {helpers}, drops {drops}, scales {scales}, pieces {pieces}, fx {fx}/10s, corpses {corpses}, items {items}, turrets {turrets}");
        _window = _worst = 0; _frames = 0;
    }
}
