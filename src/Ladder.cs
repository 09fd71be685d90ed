/*
 * The ladder on the lighthouse's east side, up to the gallery (L10n "ladderHint", "helpLadder":
 * [W] up, [S] down, [Space] let go). Walking into it while facing the lighthouse takes hold; the
 * body is then held (kinematic) and moved along the rungs by the forward input, steps onto the
 * gallery at the top and stands again on the ground at the bottom. Climbing is true while the local
 * player is on it: Unstuck leaves a climbing player alone, and AutoTest's ladder scenario watches it.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo;

public class Ladder : MonoBehaviour
{
    /// <summary>The local player is on the ladder.</summary>
    public static bool Climbing;

    // In the lighthouse's frame (turned 180°, so -x is east): the climber's line outside the
    // gallery's edge under the gap in its rail, the gallery floor and the spot stepped onto.
    const float Line = -2.05f, Reach = 0.6f, Gallery = 4.36f, Speed = 2.2f, OnGallery = -1.1f;
    static readonly AccessTools.FieldRef<PlayerMovement, Rigidbody> Rig = AccessTools.FieldRefAccess<PlayerMovement, Rigidbody>("_rig");
    static readonly AccessTools.FieldRef<PlayerMovement, Vector2> Input = AccessTools.FieldRefAccess<PlayerMovement, Vector2>("_moveInput");

    void Update()
    {
        var me = Player.LocalPlayer;
        var lh = Siege.Instance ? Siege.Instance.Lighthouse : null;
        if (!me || !me.Movement || me.Dying.IsDead) { Climbing = false; return; }
        if (!lh) { if (Climbing) Let(me); return; }
        var at = lh.InverseTransformPoint(me.Transform.position);
        float top = Gallery + FortressIsland.StandHeight;
        if (!Climbing && (Mathf.Abs(at.x - Line) > Reach || Mathf.Abs(at.z) > Reach || at.y > top)) return;
        Hud.Prompt(Hud.Keys(L10n.T("ladderHint")));
        float push = me.BlockInputs ? 0f : Input(me.Movement).y;
        if (!Climbing)
        {
            if (push < 0.5f || Vector3.Dot(me.CurPlayerRot * Vector3.forward, (lh.position - me.Transform.position).Flat().normalized) < 0.5f) return;
            Climbing = true;
            Rig(me.Movement).isKinematic = true;
            AutoTest.Count("ladder_climb");
        }
        if (!me.BlockInputs && Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame) { Let(me); return; }
        float y = at.y + push * Speed * Time.deltaTime;
        if (y >= top) { me.LocalTeleport(lh.TransformPoint(new Vector3(OnGallery, top, 0f))); Let(me); return; }
        if (push < 0f && Physics.Raycast(me.Transform.position, Vector3.down, FortressIsland.StandHeight + 0.05f, GameInfo.LevelLayer)) { Let(me); return; }
        me.LocalTeleport(lh.TransformPoint(new Vector3(Line, y, 0f)));
    }

    static void Let(Player me)
    {
        Climbing = false;
        var rig = Rig(me.Movement);
        rig.isKinematic = false;
        rig.linearVelocity = Vector3.zero;
    }

    void OnDisable() { if (Climbing && Player.LocalPlayer) Let(Player.LocalPlayer); Climbing = false; }
}
