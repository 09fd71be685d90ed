using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo;

// THE URCHIN. He does not travel: he ROLLS, and the whole arena is his racetrack.
internal class Urchin : BossBrain
{
    private float Radius => Mathf.Max(1f, Height * 0.5f);

    private Quaternion _spin = Quaternion.identity;

    // He rolls: the ball turns by the distance covered over his radius.
    private void RollTo(Vector3 p)
    {
        var d = VecExt.Flat(p - Pos);
        if (d.sqrMagnitude > 1e-6f)
        {
            _spin = Quaternion.AngleAxis((d.magnitude / Radius) * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, d.normalized)) * _spin;
        }
        Put(p, _spin);
    }

    // Spin IN PLACE — his own spikes around his own core, never a translation — about the axis
    // across dir. deg/s is the ANGULAR speed, so it is independent of how far he actually moves.
    private void Spin(Vector3 dir, float degPerSec)
    {
        _spin = Quaternion.AngleAxis((degPerSec * Time.deltaTime), Vector3.Cross(Vector3.up, dir)) * _spin;
        Put(Pos, _spin);
    }

    // He does not walk up the ramp. He comes in spinning, lands over his base, bounces once and
    // lands again.
    protected override IEnumerator Entrance(float seconds)
    {
        _spin = T.rotation;
        var from = Pos;
        for (var t = 0f; t < 0.75f && Alive; t += Time.deltaTime)
        {
            var a = t / 0.75f;
            Spin(Vector3.forward, 500f);
            Put(Vector3.Lerp(from, Home, a * a), _spin);
            yield return null;
        }
        Put(Home, _spin);
        Send("urchin.land", Home, Home, 0, Mathf.RoundToInt(Reach * 130f));
        for (var t = 0f; t < 0.5f && Alive; t += Time.deltaTime)
        {
            var k = t / 0.5f;
            Put(Home + Vector3.up * 10f * k * (1f - k), _spin);

            yield return null;
        }
        Put(Home, _spin);
        Send("urchin.land", Home, Home, 0, Mathf.RoundToInt(Reach * 80f));
    }

    protected override IEnumerator Act()
    {
        var goal = Heart();

        for (var t = 0f; t < (Phase2 ? 2f : 3f) && Alive; t += Time.deltaTime)
        {
            if (VecExt.Flat(goal - Pos).magnitude <= 9f)
            {
                break;
            }
            var d = VecExt.Flat(goal - Pos).normalized;
            if (WallAhead(d) is { } wall)
            {
                // His one counter: head down into it.
                BuildSystem.Instance.ServerDamagePiece(wall.Id, Scaled(40f));
                Send("stomp", wall.Pos, wall.Pos, 0, 0);
                yield return 0.5f;
                continue;
            }
            RollTo(Stand(Pos + d * 3.5f * SlowFactor * Time.deltaTime));
            yield return null;
        }

        switch (Pick(4f, 3.5f, 2.5f))
        {
            case 0:
                yield return Crush(Phase2 ? 2 : 1);
                break;
            case 1:
                yield return Volley(Phase2 ? 20 : 11 + Tier / 2);
                break;
            default:
                yield return Bloom(Phase2 ? 4 : 3);
                break;
        }

        yield return Breath;
    }

    // Lane: he rolls the length of the floor, smashing everything in his path.
    private IEnumerator Crush(int lanes)
    {
        var dir = VecExt.Flat(Heart() - Pos).normalized;
        for (var i = 0; i < lanes && Alive; i++)
        {
            var a = Pos;
            var b = Across(a, dir, 32f, 27f);
            dir = VecExt.Flat(b - a).normalized;
            Shout("urchinCrush");
            var d0 = dir;
            yield return Warn("lane", new Vector3(a.x, GroundY(a), a.z), b, Radius * 2f + 1.2f, 1.4f, true, 0.04f, 0, k => Spin(d0, 200f + 900f * k));

            var hit = new System.Collections.Generic.HashSet<int>();
            var hurt = new System.Collections.Generic.HashSet<Player>();
            var len = VecExt.Flat(b - a).magnitude;
            Send("urchin.roll", a, b, Mathf.RoundToInt(len / 16f * 1000f), 0);
            for (float d = 0; d < len && Alive; d += 16f * SlowFactor * Time.deltaTime)
            {
                var p = Stand(a + dir * d);
                RollTo(p);
                HitOnce(hit, hurt, Circle(p, Radius + 0.8f), 95f, 28f, 45f, p, 12f);
                yield return null;
            }
            AutoTest.Count("urchin_crush", 1);
            dir = Quaternion.Euler(0f, Random.value < 0.5f ? 50f : -50f, 0f) * -dir;
            yield return 0.3f;
        }
    }

    // Split: the ball spits its spike-stars around itself.
    private IEnumerator Volley(int n)
    {
        var spots = BossBrains.Spots(Pos, n, 20f, 16f);
        Send("urchin.bristle", Pos, Pos, 1100, 0);
        foreach (var s in spots) { WarnOnly("circle", s, s, 1.3f, 1.1f); }
        yield return 1.1f;
        var from = Pos + Vector3.up * Radius;
        foreach (var s in spots) { Send("urchin.spike", from, s, 0, 0); }
        // The spikes LAND. They are caltrops, not just shrapnel: they STAY where they sat.
        yield return 0.45f;
        foreach (var s in spots)
        {
            Hit(Circle(s, 1.3f), 45f, 16f, 20f, s, 5f);
            Send("urchin.caltrop", s, s, 9000, 0);
            Hazard(s, 1.1f, 9f, Scaled(4f), 0);
        }
        AutoTest.Count("urchin_volley", 1);
    }

    private IEnumerator Bloom(int pulses)
    {
        Shout("urchinBloom");
        for (var i = 0; i < pulses && Alive; i++)
        {
            var r = Radius + 4f + i * 0.9f;
            yield return Warn("ring", Pos, Pos, r, i == 0 ? 1.1f : 0.65f, i == 0, 0.04f, Mathf.RoundToInt(Radius * 100f), null);
            var ring = Circle(Pos, r);
            Hit(p => ring(p) && VecExt.Flat(p - Pos).magnitude >= Radius * 0.8f, 50f, 22f, 25f, Pos, 10f);
            Send("urchin.bloom", Pos, Pos, 0, Mathf.RoundToInt(r * 100f));
            AutoTest.Count("urchin_bloom", 1);
        }
    }
}
