/*
 * Scripts a hovering boss: each Act glides her 20–25 units from Center, faces Core and runs Veil,
 * Lure or Devour. Veil and SecondForm clear the shared Bosses.Dark flag through Lights. Tick
 * relights once the 15-second _veilUntil deadline passes outside Phase2, and OnStop relights if it
 * is still dark.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

// THE ANGLER. She hovers, lures with her lantern, and can put the lights out.
internal class Angler : BossBrain
{
    private const float Hover = 3.5f;
    /// <summary>
    /// Time.time when a Veil ends; 0 means none is pending.
    /// </summary>
    private float _veilUntil;

    /// <summary>
    /// With Reach 4 and Height 6 this point sits 3.4 ahead and 3.3 up.
    /// </summary>
    private Vector3 Lantern => Pos + Forward * Reach * 0.85f + Vector3.up * Height * 0.55f;

    protected override IEnumerator Entrance(float seconds)
    {
        // The lure comes ON first — she announces herself by light.
        Send("angler.lure", Home, Home, 2200, 0);
        var from = Pos;
        for (var t = 0f; t < 1.8f && Alive; t += Time.deltaTime) { Put(Vector3.Lerp(from, Home, Mathf.SmoothStep(0f, 1f, t / 1.8f))); yield return null; }
        // The loop ends just short of 1.8 s, so this snaps her exactly onto Home.
        Put(Home);
    }

    public override void Tick()
    {
        base.Tick();
        // In Phase2 the dark is permanent, so an expired timer is ignored there.
        if (_veilUntil > 0f && Time.time > _veilUntil && !Phase2)
        {
            _veilUntil = 0f;
            Lights(true);
        }
    }

    protected override void OnStop() { if (Bosses.Dark) { Lights(true); } }

    private void Lights(bool on)
    {
        Bosses.Dark = !on;
        // Sends 1 for lights off and 0 for lights on.
        Send("dark", Pos, Pos, on ? 0 : 1, 0);
    }

    protected override IEnumerator Act()
    {
        // A move to a new point around the centre, then she faces the core.
        var a = Mathf.Atan2(Pos.z - Center.z, Pos.x - Center.x) + Random.Range(-0.9f, 0.9f);
        var spot = Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(20f, 25f);
        spot.y = GroundY(spot) + Foot + Hover;
        yield return Glide(spot, Hover);
        yield return Turn(Core, 0.5f);

        // While it is already dark, the Veil slot gets 0 instead of 3; Hover doubles as the Devour
        // value.
        switch (Pick(Bosses.Dark ? 0f : 3f, 4f, Hover))
        {
            case 0:
                yield return Veil();
                break;
            case 1:
                yield return Lure();
                break;
            default:
                yield return Devour(Phase2 ? 2 : 1);
                break;
        }

        yield return Breath;
    }

    // Her signature: she KILLS THE LIGHT for 15 s (Bosses.Dark).
    private IEnumerator Veil()
    {
        Send("angler.lure", Pos, Pos, 1200, 0);
        yield return 1.2f;
        Lights(false);
        _veilUntil = Time.time + 15f;
        Shout("anglerVeil");
        AutoTest.Count("angler_veil", 1);
    }

    // She dazzles whoever is looking at her lantern.
    private IEnumerator Lure()
    {
        Shout("anglerLure", true);
        Send("angler.lure", Pos, Pos, 1700, 0);
        yield return Warn("circle", new Vector3(Pos.x, GroundY(Pos), Pos.z), Pos, Reach + 1f, 1.7f);
        // Read once, so the flash and every gaze test share one point.
        var lantern = Lantern;
        Send("angler.flash", lantern, Pos, 0, 0);
        var charmed = 0;
        foreach (var p in Targets.ToList())
        {
            // Falls back to a point 1.6 above the feet and the body's facing when the player has
            // no camera object.
            var eye = p.CamObject ? p.CamObject.position : p.Transform.position + Vector3.up * 1.6f;
            var aim = p.CamObject ? p.CamObject.forward : p.Transform.forward;
            var to = lantern - eye;
            // A player is spared when farther than 45, when the lantern is more than 50 degrees
            // off their view, or when level geometry lies between eye and lantern.
            if (to.magnitude > 45f || Vector3.Angle(aim, to) > 50f || Physics.Linecast(eye, lantern, (int)GameInfo.LevelLayer)) { continue; }
            // Whoever looks at her is hurt and pulled toward her.
            Siege.HurtPlayer(p, Mathf.Min(70, Scaled(18f)), VecExt.Flat(Pos - p.Transform.position).normalized * 16f + Vector3.up * 5f);
            charmed++;
        }
        AutoTest.Count("angler_lure", 1);
        AutoTest.Count("angler_charmed", charmed);
        yield return 0.6f;
    }

    // She SWOOPS: down through the line and back up — and she eats the creatures her mouth touches.
    private IEnumerator Devour(int times)
    {
        for (var i = 0; i < times && Alive; i++)
        {
            var to = Heart();
            var a = VecExt.Flat(to - Pos).normalized;
            var start = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            // Overshoots the target by 6 and is capped at 26: a target 15 away gives 21, and one
            // 30 away gives 26.
            var end = start + a * Mathf.Min(26f, VecExt.Flat(to - Pos).magnitude + 6f);
            end.y = GroundY(end);
            yield return Turn(to, 0.4f);
            yield return Warn("lane", start, end, 5f, 1.3f);
            // Fresh sets for each swoop, kept across its frames, so nothing recorded in them
            // carries into the next swoop.
            var hit = new System.Collections.Generic.HashSet<int>();
            var hurt = new System.Collections.Generic.HashSet<Player>();
            var from0 = Pos;
            // Only 0.8 rather than Hover above ground plus Foot, so the lunge dips low.
            var to0 = new Vector3(end.x, GroundY(end) + Foot + 0.8f, end.z);
            Send("angler.lunge", from0, to0, 700, 0);
            for (float t = 0f; t < 0.7f && Alive; t += Time.deltaTime)
            {
                var p = Vector3.Lerp(from0, to0, t / 0.7f);
                Put(p, Facing(a));
                HitOnce(hit, hurt, Circle(p, 3f), 110f, 32f, 50f, p, 10f);
                // ToList materialises the matches before the loop removes them from
                // FortressPlugin.Alive.
                foreach (var f in FortressPlugin.Alive.Where(c => c && c != Body && c._hp.Value > 0
                             && !EnemyCatalog.IsPuppet(KindOf(c)) && VecExt.Flat(c.transform.position - p).magnitude < 3.2f).ToList())
                {
                    Send("angler.gulp", f.transform.position, p, 0, 0);
                    FortressPlugin.Alive.Remove(f);
                    f.DestroyItem(0, 255);
                    // A MaxHp of 2000 passes -30, and CeilToInt makes any share at least 1.
                    Body.ServerChangeHp(-Mathf.CeilToInt(MaxHp * 0.015f)); // she keeps what she eats
                    AutoTest.Count("angler_ate", 1);
                }
                yield return null;
            }
            AutoTest.Count("angler_devour", 1);
            // Climbs back to her station.
            yield return Glide(new Vector3(Pos.x, GroundY(Pos) + Foot + Hover, Pos.z), 6f);
        }
    }

    // Second form: the lights go out and stay out.
    protected override IEnumerator SecondForm()
    {
        Shout("anglerPhase2");
        Send("phase2", Pos, Pos, 0, 0);
        Send("angler.lure", Pos, Pos, 1500, 0);
        yield return 1.5f;
        Lights(false);
        // Leaves no timed Veil pending.
        _veilUntil = 0f;
    }
}
