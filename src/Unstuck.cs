using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo
{
    /// <summary>
    /// Hold the key if you're stuck: you're taken to the nearest spot you fit. Standing inside a piece for a
    /// moment, or pushing at something that won't move while most ways around are shut, does the same on its own.
    /// A spot is found by casting down onto level, dry ground on the island and checking that the player's
    /// own capsule fits there; when the way out may pass through timber, only spots behind it are tried first.
    /// </summary>
    public class Unstuck : MonoBehaviour
    {
        public static ConfigEntry<Key> UnstuckKey;

        public const float StuckAfter = 1.8f;   // not moving, but pushing, for this long means stuck, not resting
        public const float Hold = 1.5f;         // holding the key takes this long: a tap may be a door on the way past
        public const float MoveTolerance = 0.25f; // drift caused by nudging should not count as moving
        public const float Rest = 3f;           // after freeing: do not look for a short while
        public const float InsideFor = 0.35f;   // after this long with a piece around you, that is stuck too
        public const int Blocked = 6;           // out of 8 ways shut
        private static readonly float[] Rings = { 0.7f, 1.1f, 1.6f, 2.2f, 3f, 4f, 5.5f };
        public static readonly float[] Levels = { 1.2f, 4.2f };

        private static readonly AccessTools.FieldRef<PlayerMovement, Rigidbody> Rig = AccessTools.FieldRefAccess<PlayerMovement, Rigidbody>("_rig");
        private static readonly AccessTools.FieldRef<PlayerMovement, CapsuleCollider> Col = AccessTools.FieldRefAccess<PlayerMovement, CapsuleCollider>("_col");
        private static readonly AccessTools.FieldRef<PlayerMovement, Vector2> Input = AccessTools.FieldRefAccess<PlayerMovement, Vector2>("_moveInput");
        private static readonly Collider[] Hits = new Collider[16];
        private static readonly Vector3[] Eight = new Vector3[8];

        static Unstuck()
        {
            for (int j = 0; j < 8; j++)
                Eight[j] = new Vector3(Mathf.Sin(j * Mathf.PI / 4f), 0f, Mathf.Cos(j * Mathf.PI / 4f));
        }
        public struct Spot { public Vector2 Offset; public bool Through; }

        private float _held, _readyAt, _pushedFor, _insideSince = -1f, _nextLook;
        private Vector3 _pushFrom;
        private bool _pushing, _broken;

        // Whether the body counts as stuck. Inside a piece is stuck at once; otherwise it is pushing for a
        // while without moving, with most ways around shut and at least one of them by a piece.
        public static bool Stuck(bool inside, bool pushing, float moved, float pushedFor, int blocked, bool byPiece)
        {
            if (inside) return true;
            return pushing && moved < MoveTolerance && pushedFor >= StuckAfter && blocked >= Blocked && byPiece;
        }

        public static System.Collections.Generic.List<Spot> Candidates(Vector2 dir, bool through)
        {
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.up;
            float a0 = Mathf.Atan2(dir.y, dir.x);
            Vector2 Way(int j)
            {
                int k = (j + 1) / 2 * (j % 2 == 0 ? -1 : 1);
                float a = a0 + k * Mathf.PI / 6f; return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            var list = new List<Spot>();
            if (through)
                for (int j = 0; j < 12; j++)
                    for (float d = 0.75f; d <= 4.51f; d += 0.375f)
                        list.Add(new Spot { Offset = Way(j) * d, Through = true });
            foreach (float d in Rings)
                for (int k = 0; k < 12; k++)
                    list.Add(new Spot { Offset = Way(k) * d });
            return list;
        }

        public static Vector3? FindFree(Vector3 feet, Vector2 dir, bool through, float body,
            Func<Vector3, Vector3?> ground, Func<Vector3, bool> room, Func<Vector3, Vector3, bool> inWay)
        {
            var spots = Candidates(dir, through);
            foreach (float at in Levels)
                foreach (var spot in spots)
                {
                    var p = ground(new Vector3(feet.x + spot.Offset.x, feet.y + at, feet.z + spot.Offset.y));
                    if (p == null || (spot.Through && !inWay(feet + Vector3.up * body, p.Value + Vector3.up * body))) continue;
                    if (room(p.Value)) return p;
                }
            return null;
        }

        private void Update()
        {
            if (_broken) return;
            try { Tick(); }
            catch (Exception e) { _broken = true; BuildSystem.Log.LogError("Unstuck off: " + e); }
        }

        private void Tick()
        {
            var me = Player.LocalPlayer;
            var island = FortressIsland.Instance;
            var movement = me ? me.Movement : null;
            var rig = movement ? Rig(movement) : null;
            var col = movement ? Col(movement) : null;
            if (!rig || !col || !me.Transform || !me.Transform.gameObject.activeInHierarchy || island == null || !island.Exists
                || movement.OnBoat || Ladder.Climbing || (me.Dying && me.Dying.IsDead))
            { Clear(); return; }

            var b = col.bounds;
            var feet = new Vector3(b.center.x, b.min.y, b.center.z);
            if (!island.OnIsland(feet, 35f)) { Clear(); return; }
            float r = Mathf.Max(0.2f, b.extents.x), h = Mathf.Max(r * 2f + 0.2f, b.size.y);
            bool playing = !ChatManager.IsTyping && !Hud.ModalOpen && !me.BlockInputs;
            var forward = me.CurPlayerRot * Vector3.forward;

            // ---- the key ----
            bool pressed = Keyboard.current is { } kb && UnstuckKey != null && kb[UnstuckKey.Value].isPressed;
            if (playing && pressed && Time.time >= _readyAt)
            {
                _held += Time.deltaTime;
                Hud.Ring(_held / Hold, L10n.T("unstuckHolding"));
                if (_held >= Hold) { _held = 0f; Free(me, rig, feet, r, h, new Vector2(forward.x, forward.z), true, "key"); }
                return;
            }
            _held = 0f;
            if (Time.time < _readyAt) return;

            // ---- with a piece around you for a short while, that is being stuck ----
            int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * (r + 0.2f),
                feet + Vector3.up * Mathf.Max(r + 0.2f, h - r - 0.1f), r - 0.08f, Hits, Mask, QueryTriggerInteraction.Ignore);
            bool inside = false;
            for (int j = 0; j < n; j++)
                if (Hits[j].attachedRigidbody != rig && IsPiece(Hits[j])) { inside = true; break; }
            if (!inside) _insideSince = -1f;
            else if (_insideSince < 0f) _insideSince = Time.time;
            if (inside && Time.time - _insideSince >= InsideFor)
            { Free(me, rig, feet, r, h, new Vector2(forward.x, forward.z), false, "inside"); return; }

            // ---- otherwise: pressing at something that won't move, for a while ----
            var pushInput = playing ? Input(movement) : Vector2.zero;
            bool pushingNow = pushInput.sqrMagnitude > 0.09f;
            var moved = feet - _pushFrom; moved.y = 0f;
            if (!pushingNow || !_pushing || moved.magnitude > MoveTolerance) { _pushFrom = feet; _pushedFor = 0f; }
            else _pushedFor += Time.deltaTime;
            _pushing = pushingNow;

            if (_pushedFor < StuckAfter || Time.time < _nextLook) return;
            _nextLook = Time.time + 0.25f;
            int blocked = 0; bool byPiece = false;
            var capA = feet + Vector3.up * (r + 0.2f); var capB = feet + Vector3.up * Mathf.Max(r + 0.2f, h - r - 0.05f);
            foreach (var d in Eight)
                if (Physics.CapsuleCast(capA, capB, r - 0.03f, d, out var hit, InsideFor, Mask, QueryTriggerInteraction.Ignore) && hit.collider.attachedRigidbody != rig)
                { blocked++; byPiece |= IsPiece(hit.collider); }
            if (!Stuck(false, pushingNow, moved.magnitude, _pushedFor, blocked, byPiece)) return;
            var dir = me.CurPlayerRot * new Vector3(pushInput.x, 0f, pushInput.y);
            Free(me, rig, feet, r, h, new Vector2(dir.x, dir.z), true, $"pushing, {blocked} of 8 ways shut");
        }

        private void Clear() { _held = _pushedFor = 0f; _pushing = false; _insideSince = -1f; }

        private void Free(Player me, Rigidbody rig, Vector3 feet, float r, float h, Vector2 dir, bool through, string why)
        {
            _readyAt = Time.time + Rest; Clear();
            var island = FortressIsland.Instance;
            var spot = FindFree(feet, dir, through, h * 0.5f,
                p => Ground(p, island), p => Room(p, r, h, rig), InWay);
            if (spot == null)
            {
                Hud.Banner(Hud.Keys(L10n.T("unstuckNowhere")), 3f);
                BuildSystem.Log.LogInfo($"Unstuck ({why}): no room near {feet - island.Center:F1}.");
                return;
            }
            me.LocalTeleport(spot.Value + Vector3.up * (rig.position.y - feet.y + 0.08f),
                me.CurPlayerRot.eulerAngles.y, true);
            Hud.Banner(L10n.T("unstuckDone"), 1.6f);
            Fx.Sound("PickupGrab", spot.Value, 0.6f);
            BuildSystem.Log.LogInfo($"Unstuck ({why}): {feet - island.Center:F1} -> {spot.Value - island.Center:F1}.");
            AutoTest.Count(why == "key" ? "unstuck_key" : "unstuck_auto");
        }

        // Casts down onto the ground below the point: steep ground, points under water or off the island, and
        // uneven footing (any of four sides more than 0.4 off the point) are refused, so the next spot is tried.
        private static Vector3? Ground(Vector3 from, FortressIsland island)
        {
            if (!Physics.Raycast(from, Vector3.down, out var hit, 6f, Mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.55f) return null;
            var p = hit.point;
            if (p.y < WaterManager.GetWaterHeight(p) + 0.05f || !island.OnIsland(p, 37f)) return null;
            for (int j = 0; j < 8; j += 2)
                if (!Physics.Raycast(p + Eight[j] * 0.3f + Vector3.up * 0.5f, Vector3.down, out var around, 1f, Mask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(around.point.y - p.y) > 0.4f) return null;
            return p;
        }

        private static bool Room(Vector3 feet, float r, float h, Rigidbody self)
        {
            int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * (r + 0.06f), feet + Vector3.up * Mathf.Max(r + 0.06f, h - r),
                r, Hits, Mask, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < n; j++)
                if (Hits[j].attachedRigidbody != self || !self) return false;
            return true;
        }

        // Whether anything on the level layer lies between the two points.
        private static bool InWay(Vector3 a, Vector3 b)
            => Physics.Linecast(a, b, Mask, QueryTriggerInteraction.Ignore);
        public static bool IsPiece(Collider c) => c != null && c.gameObject.name.StartsWith("FortressPiece_", StringComparison.Ordinal);
        private static int Mask => GameInfo.LevelLayer.value;
    }
}
