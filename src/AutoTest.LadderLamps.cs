/*
 * Holds two scripted coroutines, one for the lighthouse ladder and one for the gun level lamps.
 * LadderScenario moves the player by writing the private _moveInput of PlayerMovement each frame,
 * pushing forward until a height and grounded condition holds or 10 s pass: first up the ladder
 * onto the gallery, then off the gallery back to the ground. LampsScenario starts a round, places
 * five guns in a row along the first gap direction, and upgrades each one to a target level. It
 * then reports how many lamps BuildSystem says are lit against the expected count and flies the
 * camera along the row for screenshots.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    public partial class AutoTest : MonoBehaviour
    {
        private IEnumerator LadderScenario()
        {
            // Wait for the fortress to build after joining instead of stepping onto a void.
            yield return Until(() => FortressIsland.Instance != null, 30f, "fortress island");
            if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;
            var me = Player.LocalPlayer;
            var lh = Siege.Instance.Lighthouse;
            // FieldRefAccess gives a by-ref accessor, so set(me.Movement) = v writes the private
            // input directly, as if the stick were held.
            var set = AccessTools.FieldRefAccess<PlayerMovement, Vector2>("_moveInput");
            // Stand below the ladder's foot, facing the lighthouse.
            var bottom = lh.TransformPoint(new Vector3(-2.92f, 1.2f, 0f));
            // The flattened direction toward the lighthouse gives a yaw with no tilt, so forward
            // input walks into the ladder.
            me.LocalTeleport(
                bottom, Quaternion.LookRotation(VecExt.Flat(lh.position - bottom)).eulerAngles.y, true);
            yield return new WaitForSecondsRealtime(1.5f);   // let it land before climbing

            // Each phase keeps pushing forward until the movement has happened or 10 s have passed.
            FortressPlugin.Shot("ladder_foot");
            float start = Time.time;
            bool climbed = false;
            // Keeps pushing while the player is at or below 4.36 m, airborne, or still on the
            // ladder, so it ends only when standing on the gallery, or after 10 s.
            while (Time.time - start < 10f && (me.Transform.position.y <= 4.36f || !me.Movement.Grounded || Ladder.Climbing))
            {
                set(me.Movement) = new Vector2(0f, 1);
                // Records whether Ladder.Climbing was ever true during the push, not just at the
                // end.
                climbed |= Ladder.Climbing;
                // Takes the mid-climb screenshot on every frame that falls inside the 1.2–1.3 s
                // window.
                if (Time.time - start > 1.2f && Time.time - start < 1.3f) FortressPlugin.Shot("ladder_climbing");
                yield return null;
            }
            set(me.Movement) = Vector2.zero;
            Note($"up: climbed {climbed}, {Time.time - start:0.0} s, now at {me.Transform.position:F2} on the gallery {me.Transform.position.y > 4.36f} (climb starts {Tally("ladder_climb")})");
            yield return new WaitForSecondsRealtime(1f);

            FortressPlugin.Shot("ladder_top");
            Vector3 top = me.Transform.position;
            // Faces away from the lighthouse (top minus its position) so forward input steps off
            // the gallery.
            me.LocalTeleport(
                top, Quaternion.LookRotation(VecExt.Flat(top - lh.position)).eulerAngles.y, true);
            yield return new WaitForSecondsRealtime(0.5f);   // turned away from the lighthouse, walk off the gallery
            start = Time.time;
            // Ends once the player is below 1 m and grounded, or after 10 s.
            while (Time.time - start < 10f && (me.Transform.position.y >= 1f || !me.Movement.Grounded))
            {
                set(me.Movement) = new Vector2(0f, 1);
                if (Time.time - start > 1.5f && Time.time - start < 1.6f) FortressPlugin.Shot("ladder_down");
                yield return null;
            }
            set(me.Movement) = Vector2.zero;
            Note($"down: {Time.time - start:0.0} s, now at {me.Transform.position:F2} (expect the ground in front of the ladder)");
        }

        private IEnumerator LampsScenario()
        {
            var island = FortressIsland.Instance;
            var plugin = FortressPlugin.Instance;
            // The lambda reassigns island, so after the wait it holds the instance that now exists
            // even if it was null at the start.
            yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
            if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
            IgnorePlayers = true;
            Tips.Show.Value = false;
            var me = Player.LocalPlayer;
            Vector3 center = island.Center;

            me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 1.1f, 0f, true);
            // F9 starts the round at once; the player is first placed at the ready spot.
            plugin.TestKey(Key.F9, false, false);   // start the game now
            yield return Until(() => plugin.Running, 15f, "round start");

            // Extend the build time, add coins, then put one gun of every tested level
            // off the north spawn in a row and upgrade each to its level.
            plugin.DebugExtendBuild(900f);
            yield return new WaitForSecondsRealtime(3f);
            Siege.Instance.ServerAddCoins(Siege.Money(3000000));
            var bs = BuildSystem.Instance;
            // gd is a flat unit vector along the first gap angle and side is perpendicular to it
            // on the ground; together they lay out the row.
            float ag = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            Vector3 gd = new Vector3(Mathf.Cos(ag), 0, Mathf.Sin(ag));
            Vector3 side = Vector3.Cross(Vector3.up, gd);
            // Expected lamps are min(17, level − 3): Lv3 gives 0, Lv12 gives 9, Lv20 gives 17, and
            // Lv25 is capped at 17.
            int[] levels = { 3, 4, 12, 20, 25 };
            List<int> ids = new List<int>();
            for (int i = 0; i < levels.Length; i++)
            {
                // The highest id before and after placing identifies the new gun; if it didn't
                // grow, placement failed, no upgrades run and 0 is recorded.
                int before = bs.ServerPieces.Select(x => x.Id).DefaultIfEmpty(0).Max();
                bs.ServerPlace(
                    PieceType.Gun, NorthSpot(i) + Vector3.up * 1.2f, 0f);
                int tower = bs.ServerPieces.Select(x => x.Id).DefaultIfEmpty(0).Max();
                // Applies levels[i] − 1 one-step upgrades, so a gun meant for Lv3 gets two.
                for (int u = 1; u < levels[i] && tower > before; u++) bs.ServerUpgrade(tower, 1, false);
                ids.Add(tower > before ? tower : 0);
            }
            yield return new WaitForSecondsRealtime(1f);
            foreach (int id in ids)
            {
                bs.TryGetState(id, out PieceState st);
                // Looks for a LevelLook child holding LampsDim and LampsLit; RankStuds is expected
                // to be absent.
                var lookd = bs.PieceObject(id)?.transform.Find("LevelLook");
                Note($"gun {id}: Lv{st.Level}, lamps lit {BuildSystem.LampsLit(st.Level)}/{17} (expect {Mathf.Min(17, st.Level - 3)}), dim {(lookd && lookd.Find("LampsDim") ? "yes" : "no")}, lit {(lookd && lookd.Find("LampsLit") ? "yes" : "no")}, studs {(bs.PieceObject(id)?.transform.Find("RankStuds") ? "yes" : "no")} (expect no)");
            }
            // NorthSpot(2) is the middle of the row; spots 0 to 4 sit 6 m left to 6 m right of it,
            // 9 m out from the centre.
            yield return Fly(center + gd * 4f, NorthSpot(2), "lamps_row", 14f);
            // Close-ups visit spots 1–4 (Lv4, 12, 20, 25); spot 0 (Lv3) is only seen in the
            // overview shot.
            int[] at = { 1, 2, 3, 4 };
            for (int j = 0; j < at.Length; j++)
            {
                int i = at[j];
                yield return Fly(
                    NorthSpot(i) - gd * 2.6f + side * 0.5f, NorthSpot(i),
                    "lamps_lv" + levels[i], 32f);
            }

            // The i-th spot of the row, 9 m out along the first gap, 3 m apart.
            Vector3 NorthSpot(int i) => center + gd * 9f + side * (i - 2) * 3f;
        }
    }
}
