using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>
/// The Kraken. Lives in the sea and surfaces at the gaps around the island, moving to another
/// gap every few attacks. Sweeps a cone with its tentacles, grabs the nearest turrets,
/// inks turrets into silence, and at phase two opens a whirlpool.
/// </summary>
internal class Kraken : BossBrain
{
    private int _gap, _moves;
    private bool _moving;   // from the start of a Move until he has risen at the new gap

    private Vector3 SeaSpot(int gap)
    {
        Vector3 s = Center + GapDir(gap) * 31f;
        s.y = WaterManager.GetWaterHeight(s) - Height * 0.3f + Foot;   // the mouth just above the surface
        return s;
    }

    protected override IEnumerator Entrance(float seconds)
    {
        _gap = NearestGap(Home);
        Vector3 up = SeaSpot(_gap);
        Send("kraken.rise", up, up, 1600);
        yield return 0.5f;
        Vector3 from = Pos;
        for (float t = 0f; t < 1.3f && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(from, up, Mathf.SmoothStep(0f, 1f, t / 1.3f)), Facing(Center - up));
            yield return null;
        }
        Put(up, Facing(Center - up));
    }

    protected override IEnumerator Act()
    {
        if (++_moves % 3 == 0)
            yield return Move((_gap + (UnityEngine.Random.value < 0.5f ? 1 : 2)) % 3);
        switch (Pick(4f, 3f, 3f, Phase2 ? 2.5f : 0f))
        {
            case 0: yield return Sweep(); break;
            case 1: yield return Grab(Phase2 ? 2 : 1); break;
            case 2: yield return Ink(); break;
            default: yield return Whirl(); break;
        }
        yield return Breath;
    }

    // Sink, move under water, come up at another gap.
    private IEnumerator Move(int gap)
    {
        _moving = true;
        Vector3 from = Pos, deep = Pos + Vector3.down * (Height + 2f);
        Send("kraken.dive", from, from);
        for (float t = 0f; t < 0.8f && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(from, deep, t / 0.8f));
            yield return null;
        }
        Siege.Instance.Hide(Body, true);
        _gap = gap;
        Vector3 up = SeaSpot(gap);
        Vector3 under = up + Vector3.down * (Height + 2f);
        Put(under, Facing(Center - up));
        yield return 1f;
        Send("kraken.rise", up, up, 900);
        yield return 0.4f;
        Siege.Instance.Hide(Body, false);
        for (float t = 0f; t < 0.9f && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(under, up, Mathf.SmoothStep(0f, 1f, t / 0.9f)));
            yield return null;
        }
        _moving = false;
        AutoTest.Count("kraken_moved");
    }

    protected override void Interrupted()
    {
        base.Interrupted();
        if (_moving || Siege.Instance.IsHidden(Body))
        {
            _moving = false;
            Siege.Instance.Hide(Body, false);
            Put(SeaSpot(_gap));
        }
    }

    private Vector3 Shore => new Vector3(Pos.x, WaterManager.GetWaterHeight(Pos), Pos.z);

    // Tentacle sweep — a cone toward the centre, 21 m long, 38° wide (50° at phase two).
    private IEnumerator Sweep()
    {
        Vector3 dir = (Center - Pos).Flat().normalized;
        float range = 21f, half = Phase2 ? 50f : 38f;
        Shout("krakenSweep");
        Send("kraken.tentacles", Shore, Shore + dir * range, 1400, Phase2 ? 5 : 3);
        yield return Warn("cone", Shore, Shore + dir * range, 0f, 1.4f, grow: 0.04f, half: Mathf.RoundToInt(half));
        Hit(Cone(Shore, dir, range, half), 95f, 30f, 45f, Shore, 12f);
        Send("kraken.sweep", Shore, Shore + dir * range, 0, Mathf.RoundToInt(half));
        AutoTest.Count("kraken_sweep");
        yield return 0.6f;
    }

    // Grab — reaches for the nearest turrets in range and takes those still standing after the warning.
    private IEnumerator Grab(int n)
    {
        var turrets = Pieces
            .Where(p => Catalog.IsTurret(p.Type) && (p.Pos - Pos).Flat().magnitude < 26f)
            .OrderBy(p => (p.Pos - Pos).sqrMagnitude).Take(n).ToList();
        if (turrets.Count == 0)
        {
            yield return Sweep();   // nothing to grab — sweep instead
            yield break;
        }
        Shout("krakenGrab", true);
        foreach (var target in turrets)
            Send("kraken.reach", target.Pos, Shore, 2000, target.Id);
        foreach (var target in turrets.Skip(1))
            WarnOnly("circle", target.Pos, target.Pos, 2.2f, 2f);
        yield return Warn("circle", turrets[0].Pos, turrets[0].Pos, 2.2f, 2f, grow: 0.05f);
        var live = new System.Collections.Generic.HashSet<int>(Pieces.Select(p => p.Id));
        foreach (var target in turrets)
            if (live.Contains(target.Id))
            {
                Send("kraken.grab", target.Pos, Shore, 0, target.Id);
                BuildSystem.Instance.ServerTakePiece(target.Id);
                AutoTest.Count("kraken_grab");
            }
        yield return 0.8f;
    }

    // Ink — a cloud lands toward the centre: turrets in it go quiet for six seconds,
    // and it stays as a hazard for as long.
    private IEnumerator Ink()
    {
        Vector3 at = Pos + (Center - Pos).Flat().normalized * 14f;
        at.y = GroundY(at);
        float r = 7f + Tier * 0.1f;
        yield return Warn("circle", at, at, r);
        Send("kraken.ink", at, Shore, 6000, Mathf.RoundToInt(r * 100f));
        foreach (var t in Pieces.Where(p => Catalog.IsTurret(p.Type) && (p.Pos.Flat() - at.Flat()).magnitude <= r).ToList())
            Bosses.Instance.Silence(t.Id, 6f);
        Hazard(at, r, 6f, Scaled(2f));
        Shout("krakenInk");
        AutoTest.Count("kraken_ink");
    }

    // Whirlpool — opens beside itself; anyone near gets dragged toward it, and hurt at its middle.
    private IEnumerator Whirl()
    {
        Vector3 at = Shore + (Center - Pos).Flat().normalized * 5f;
        at.y = WaterManager.GetWaterHeight(at);
        Shout("krakenWhirl");
        Send("kraken.whirl", at, at, 7000, 1500);
        for (float t = 0f; t < 7f && Alive; t += 0.5f)
        {
            foreach (var p in Targets.ToList())
            {
                Vector3 d = (at - p.Transform.position).Flat();
                if (d.magnitude > 16f) continue;
                if (d.magnitude < 4f) Siege.HurtPlayer(p, Mathf.Min(70, Scaled(6f)), Vector3.up * 4f);
                else Siege.HurtPlayer(p, 1, d.normalized * 7f + Vector3.up);
            }
            yield return 0.5f;
        }
        AutoTest.Count("kraken_whirl");
    }
}
