/*
 * Accumulates frame timing in unscaled time, so pause or slow motion do not skew it, and writes
 * one log line per ten-second window before resetting. Because _next starts at zero, the first
 * Update logs at once and covers a single frame. Enemy and helper counts come from server-side
 * lists on a host and from client views otherwise. The shared effects counter is read and zeroed
 * here, so each line reports effects queued since the previous one.
 */
using BepInEx;
using FishNet;
using System;
using UnityEngine;

namespace BranoVo
{
    // Every ten seconds logs fps, the worst frame with the managed memory total at that moment, and
    // the current counts of enemies, helpers, drops, pieces, effects, corpses, items and turrets.
    public class PerfLog : MonoBehaviour
    {
        private float _window;
        private float _worst;
        private float _frames;
        private float _next;
        /// <summary>
        /// Managed memory in KB, sampled on the slowest frame so far in the window.
        /// GetTotalMemory(false) does not force a collection first.
        /// </summary>
        private long _worstAtMem;

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            _window += dt;
            _frames += 1f;
            if (dt > _worst)
            {
                _worst = dt;
                _worstAtMem = GC.GetTotalMemory(false) / 1024;
            }
            if (Time.unscaledTime < _next) { return; }
            _next = Time.unscaledTime + 10f;
            // Host and client both started reports as host, since the server check comes first.
            string sides = InstanceFinder.IsServerStarted ? "host" : InstanceFinder.IsClientStarted ? "client" : "solo";
            int wave = Siege.Instance ? Siege.Instance.View.Wave : 0;
            bool server = InstanceFinder.IsServerStarted;
            int enemies = server ? FortressPlugin.Alive.Count : Enemies.Instance ? Enemies.Instance.ClientCount : 0;
            int helpers = Helpers.Instance ? (server ? Helpers.Instance.DebugCount : Helpers.Instance.ViewCount) : 0;
            int drops = Loot.Instance ? Loot.Instance.ClientDropViews : 0;
            int scales = Loot.Instance ? Loot.Instance.ClientScaleViews : 0;
            int pieces = BuildSystem.Instance ? BuildSystem.Instance.PieceCount : 0;
            // Frames over elapsed seconds; for example, 600 frames in 10.0 s gives 60. The guard
            // avoids dividing by zero.
            float fps = _window > 0f && _frames > 0f ? _frames / _window : 0f;
            int fx = Fx.Queued;
            Fx.Queued = 0;
            int corpses = 0;
            int items = 0;
            int turrets = 0;
            if (InstanceFinder.IsServerStarted && FortressNet.Instance)
            {
                foreach (Creature c in FortressNet.Instance.ServerCorpses()) { corpses++; }
            }
            if (ItemManager.Items != null) { items = ItemManager.Items.Count; }
            if (BuildSystem.Instance)
            {
                // Counts turrets by piece type across every server piece.
                foreach (PieceState pc in BuildSystem.Instance.ServerPieces) { if (Catalog.IsTurret(pc.Type)) { turrets++; } }
            }
            BuildSystem.Log.LogInfo(string.Format(
                "perf {0}: {1} fps, worst frame {2} ms at {3} KB, wave {4}, enemies {5}, helpers {6}, drops {7}, scales {8}, pieces {9}, fx {10}/10s, corpses {11}, items {12}, turrets {13}",
                sides, Mathf.RoundToInt(fps), Mathf.RoundToInt(_worst * 1000f), _worstAtMem, wave, enemies, helpers, drops, scales, pieces, fx, corpses, items, turrets));
            // _worstAtMem is not reset. It is replaced as soon as a frame in the new window beats
            // the zeroed _worst.
            _window = 0f;
            _worst = 0f;
            _frames = 0f;
        }
    }
}
