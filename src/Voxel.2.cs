/*
 * Voxel teleports to a random hover spot 12 to 22 m from the centre at the start of every Act,
 * then makes one weighted pick. It can copy itself into GlitchCopy minions (only while fewer than
 * 2 exist, or 4 in phase two), delete box areas of the fortress, undo, or fire bolts. Undo becomes
 * possible below 85% health and is limited to three uses by _undos. GlitchCopy brains repeat a
 * pause, one bolt and a 35% chance to teleport.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>
/// The Voxel Monitor. Hovers and teleports around the arena. Copies itself into Glitches,
/// deletes box-shaped chunks of the fortress, undoes, and fires bolts.
/// </summary>
internal class Voxel : BossBrain
{
    /// <summary>
    /// Hover is the height above ground plus Foot. It also serves as the 2.5-second wait in
    /// SecondForm.
    /// </summary>
    private const float Hover = 2.5f;
    private int _undos;

    protected override IEnumerator Entrance(float seconds)
    {
        Send("voxel.load", Home, Home, 900);
        yield return 0.9f;
        Put(Home, Facing(Center - Home));
        Send("voxel.in", Home, Home);
    }

    /// <summary>
    /// The teleport plays the out effect, waits 0.15 s, moves the body to face the core, plays the
    /// in effect, then waits 0.3 s.
    /// </summary>
    private IEnumerator Blink(Vector3 to)
    {
        Send("voxel.out", Pos, Pos);
        yield return 0.15f;
        Put(to, Facing(Core - to));
        Send("voxel.in", to, to);
        yield return 0.3f;
    }

    private Vector3 HoverSpot()
    {
        Vector3 s = SpotNear(Center, 12f, 22f);
        s.y = GroundY(s) + Foot + Hover;
        return s;
    }

    protected override IEnumerator Act()
    {
        yield return Blink(HoverSpot());
        int glitches = Bosses.Instance.All.Count(b => !b.IsBoss && b.Kind == EnemyKind.Glitch);
        switch (Pick(glitches < (Phase2 ? 4 : 2) ? 3f : 0f, 4f, Hp01 < 0.85f && _undos < 3 ? 2f : 0f, 3f))
        {
            case 0: yield return Copy(Phase2 ? 4 : 2); break;
            case 1: yield return Delete(Phase2 ? 2 : 1); break;
            case 2: yield return Undo(); break;
            default: yield return Bolts(Phase2 ? 14 : 9); break;
        }
        yield return Breath;
    }

    // Copy — spawns n Glitches at hover spots around the centre.
    private IEnumerator Copy(int n)
    {
        Shout("voxelCopy");
        Send("voxel.copy", Pos + Vector3.up * (Height + 1f), Pos, 900);
        yield return 0.9f;
        for (int i = 0; i < n; i++)
        {
            Vector3 at = HoverSpot();
            // Summons a Glitch Hover metres below the spot and plays the in effect only if the
            // summon succeeds.
            if (Summon(EnemyKind.Glitch, at - Vector3.up * Hover, new GlitchCopy()))
                Send("voxel.in", at, at);
        }
        AutoTest.Count("voxel_copies", n);
        yield return Blink(HoverSpot());
    }

    // Delete — a few box-sized chunks where the pieces are densest.
    // Big damage to pieces, also hits the core and players inside.
    private IEnumerator Delete(int boxes)
    {
        var centres = new System.Collections.Generic.List<(Vector3 a, Vector3 b)>();
        var pieces = Pieces.ToList();
        for (int i = 0; i < boxes; i++)
        {
            // Density is the number of pieces within 4 m on the flat, plus a random value under 1,
            // which only reorders ties. Each box scans every pair of pieces.
            Vector3 best = pieces.OrderByDescending(p => pieces.Count(q => (q.Pos - p.Pos).Flat().magnitude < 4f) + Random.value)
                .Select(p => p.Pos).FirstOrDefault();
            // A zero result (no pieces), or one within 8 m of an earlier box, falls back to a spot
            // 3 to 12 m from the core.
            Vector3 at = best != default && centres.All(x => (x.a - best).Flat().magnitude > 8f) ? best : SpotNear(Core, 3f, 12f);
            // to lies 1 m from at, at a random yaw between 0 and 90°. It only sets the box's
            // orientation.
            at.y = GroundY(at); Vector3 to = at + Quaternion.Euler(0f, Random.Range(0f, 90f), 0f) * Vector3.forward;
            centres.Add((at, to));
            WarnOnly("box", at, to, 4f, 1.6f);
            Send("voxel.select", at, to, 1600, Mathf.RoundToInt(4f * 100f));
        }
        Shout("voxelDelete", true);
        yield return Warn("circle", new Vector3(Pos.x, GroundY(Pos), Pos.z), Pos, 2f, 1.6f, grow: 0.04f);
        foreach (var (a, b) in centres)
        {
            Vector3 d = (b - a).Flat().normalized;
            // The box runs 4 m either side of its centre along d, with 8 passed as the width.
            var box = Lane(a - d * 4f, a + d * 4f, 8f);
            foreach (var p in Pieces.Where(p => box(p.Pos)).ToList())
                BuildSystem.Instance.ServerDamagePiece(p.Id, Mathf.Max(Scaled(140f), Mathf.RoundToInt(p.MaxHp * 0.45f)));
            if (box(Core)) Siege.Instance.DamageCore(Scaled(60f));
            HurtPlayers(box, Mathf.Min(70, Scaled(25f)), a, 6f);
            Send("voxel.delete", a, b, 0, Mathf.RoundToInt(4f * 100f));
        }
        AutoTest.Count("voxel_delete");
        yield return 0.5f;
    }

    // Undo — a ring warning around itself, then its HP changes by 12% of its maximum.
    private IEnumerator Undo()
    {
        _undos++;
        Shout("voxelUndo", true);
        Send("voxel.undo", Pos, Pos, 3000);
        Vector3 at = new Vector3(Pos.x, GroundY(Pos), Pos.z);
        yield return Warn("ring", at, at, Reach + 3f, 3f, grow: 0.03f, half: Mathf.RoundToInt((Reach + 1f) * 100f));
        // Passes minus 12% of MaxHp, rounded. With MaxHp 5000 that is −600.
        Body.ServerChangeHp(-Mathf.RoundToInt(MaxHp * 0.12f));
        Send("voxel.restored", Pos, Pos);
        AutoTest.Count("voxel_undo");
    }

    private IEnumerator Bolts(int n)
    {
        var spots = Spots(Pos, n, 24f, 16f);
        foreach (var t in spots) WarnOnly("circle", t, t, 1.3f, 0.8f);
        yield return 0.8f;
        // Bolts leave from a point 0.7 Reach in front of the boss, 0.8 s after the warnings. Hits
        // land 0.35 s later.
        foreach (var t in spots) Send("voxel.bolt", Pos + Forward * Reach * 0.7f, t);
        yield return 0.35f;
        foreach (var t in spots) Hit(Circle(t, 1.3f), 35f, 14f, 18f, t, 4f);
        AutoTest.Count("voxel_bolts");
    }

    protected override IEnumerator SecondForm()
    {
        Shout("voxelPhase2");
        Send("voxel.fatal", Pos, Pos, 2500);
        yield return Hover;
    }
}

/// <summary>A Glitch. Fires a single bolt after a pause and sometimes blinks to a new spot.</summary>
internal class GlitchCopy : BossBrain
{
    protected override IEnumerator Act()
    {
        yield return Random.Range(1.5f, 3f);
        Vector3 spot = BossBrains.Spots(Pos, 1, 20f, 16f).FirstOrDefault();
        // A zero spot means none was found, and this Act ends without firing.
        if (spot == default) yield break;
        yield return Warn("circle", spot, spot, 1.3f, 0.8f);
        Send("voxel.bolt", Pos, spot);
        yield return 0.35f;
        Hit(Circle(spot, 1.3f), 30f, 12f, 15f, spot, 4f);
        if (Random.value < 0.35f)
        {
            Vector3 at = SpotNear(Center, 12f, 22f);
            // 2.5 matches Voxel's Hover height.
            at.y = GroundY(at) + Foot + 2.5f;
            Send("voxel.out", Pos, Pos);
            Put(at, Facing(Core - at));
            Send("voxel.in", at, at);
        }
    }
}
