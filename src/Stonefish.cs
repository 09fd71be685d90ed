using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

// THE STONEFISH — camouflaged and venomous; he moves by BURROWING.
internal class Stonefish : BossBrain
{
    protected override IEnumerator Entrance(float seconds)
    {
        // He is already there: he rises out of the floor.
        Send("stone.rise", Home, Home, 0, Mathf.RoundToInt(Reach * 100f));
        yield return Surface(Home, 0.7f);
    }

    private IEnumerator Surface(Vector3 to, float seconds)
    {
        var from = Pos;
        // Rises a little above the spot, then settles: he “appears from the rock”.
        var over = to + Vector3.up * 1.5f;
        for (var t = 0f; t < seconds && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(from, over, t / seconds));
            yield return null;
        }
        for (var t = 0f; t < 0.3f && Alive; t += Time.deltaTime) { Put(Vector3.Lerp(over, to, t / 0.3f)); yield return null; }
        Put(to);
    }

    protected override IEnumerator Act()
    {
        // Usually prepares underneath — watch the floor — then comes up.
        if (Random.value < 0.75f)
        {
            yield return Burrow(SpotNear(Heart(), 7f, 14f));
        }

        switch (Pick(4f, 3.5f, 2.5f))
        {
            case 0:
                yield return Spires(Phase2 ? 5 : 3);
                break;
            case 1:
                yield return Venom(Phase2 ? 8 : 5);
                break;
            default:
                yield return Gaze();
                break;
        }

        yield return Breath;
    }

    // Move by burrowing: the whole model sinks below the floor and emerges at the new spot with
    // the ground ring announcing the arrival — comes up under and around you.
    private IEnumerator Burrow(Vector3 to)
    {
        to = Stand(to);
        var from = Pos;
        var under = Pos + Vector3.down * (Height + 1.5f);
        var under2 = to + Vector3.down * (Height + 1.5f);
        Send("stone.dig", new Vector3(from.x, GroundY(from), from.z), from, 0, 0);
        for (var t = 0f; t < 0.6f && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(from, under, t / 0.6f));
            yield return null;
        }
        // Submerged: hidden until he re-emerges.
        Siege.Instance.Hide(Body, true);
        var time = Mathf.Max(0.6f, VecExt.Flat(to - from).magnitude / 9f);
        Send("stone.tunnel", from, to, Mathf.RoundToInt(time * 1000f), 0);
        for (var t = 0f; t < time && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(under, under2, t / time));
            yield return null;
        }
        yield return Warn("circle", new Vector3(to.x, GroundY(to), to.z), to, Reach + 1.5f, 0.8f, false, 0.04f, 0, null);
        Siege.Instance.Hide(Body, false);
        Send("stone.rise", to, to, 0, Mathf.RoundToInt(Reach * 100f));
        yield return Surface(to, 0.35f);
        Hit(Circle(to, Reach + 1.5f), 70f, 28f, 30f, to, 10f);
        AutoTest.Count("stone_burrow", 1);
    }

    // Interrupted while hidden below the floor: bring him back up.
    protected override void Interrupted()
    {
        base.Interrupted();
        if (Siege.Instance.IsHidden(Body))
        {
            Siege.Instance.Hide(Body, false);
            Put(Stand(Pos));
        }
    }

    // Spires: stone pillars burst out along a fan of lines.
    private IEnumerator Spires(int lines)
    {
        var side = VecExt.Flat(Heart() - Pos).normalized;
        var at = new Vector3(Pos.x, GroundY(Pos), Pos.z);
        var ends = new List<Vector3>();
        for (var i = 0; i < lines; i++)
        {
            // Fanned around the heart.
            var a = at + Quaternion.Euler(0f, (i - (lines - 1) * 0.5f) * (lines > 3 ? 34f : 30f), 0f) * side * 18f;
            a.y = GroundY(a);
            ends.Add(a);
            WarnOnly("lane", at, a, 2.4f, 1.3f);
        }
        Shout("stoneSpires");
        Send("stone.rumble", at, at, 1300, 0);
        yield return Warn("circle", at, at, Reach + 0.5f, 1.3f);
        foreach (var e in ends)
        {
            Send("stone.spires", at, e, 0, 0);
            Hit(Lane(at, e, 2.4f), 85f, 30f, 40f, at, 10f);
        }
        AutoTest.Count("stone_spires", 1);
        yield return 0.6f;
    }

    // Venom: spat spines leave poison pools where they land, hurting whoever stays in them.
    private IEnumerator Venom(int n)
    {
        var spots = BossBrains.Spots(Pos, n, 22f, 16f);
        var r = Phase2 ? 3.2f : 2.4f;
        Send("stone.spines", Pos, Pos, 1000, 0);
        foreach (var s in spots) { WarnOnly("circle", s, s, r, 1f); }
        yield return 1f;
        var from = Pos + Vector3.up * Height * 0.4f + Forward * Reach * 0.5f;
        foreach (var s in spots) { Send("stone.spit", from, s, 0, 0); }
        yield return 0.5f;
        foreach (var s in spots)
        {
            Hit(Circle(s, r), 40f, 14f, 18f, s, 4f);
            Send("stone.pool", s, s, 7000, Mathf.RoundToInt(r * 100f));
            Hazard(s, r, 7f, Scaled(4f), Scaled(5f));
        }
        AutoTest.Count("stone_venom", 1);
    }

    // Gaze: his head turns and a cone opens — turrets inside it are petrified for a while.
    private IEnumerator Gaze()
    {
        var dir = VecExt.Flat(Heart() - Pos).normalized;
        var at = new Vector3(Pos.x, GroundY(Pos), Pos.z);
        yield return Turn(Pos + dir, 0.4f);
        Shout("stoneGaze");
        Send("stone.eyes", Pos, Pos, 1500, 0);
        yield return Warn("cone", at, at + dir * 22f, 0f, 1.5f, true, 0.04f, 35, null);
        Send("stone.gaze", Pos + Vector3.up * Height * 0.5f, at + dir * 22f, 0, 35);
        var cone = Cone(at, dir, 22f, 35f);
        var dur = 7f + Tier * 0.3f;
        foreach (var s in Pieces.Where(p => Catalog.IsTurret(p.Type) && cone(p.Pos)).ToList())
        {
            Bosses.Instance.Silence(s.Id, dur);
            Send("stone.petrify", s.Pos, Pos, Mathf.RoundToInt(dur * 1000f), s.Id);
            AutoTest.Count("stone_petrified", 1);
        }
        HurtPlayers(cone, Mathf.Min(70, Scaled(24f)), Pos, 5f);
        AutoTest.Count("stone_gaze", 1);
        yield return 0.5f;
    }
}
