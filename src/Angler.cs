/*
 * Drives a hovering boss whose every Act finds the nearest player in the arena, glides to a spot
 * beside them, faces them, runs one weighted attack and then prowls. Darkness is the Bosses.Dark
 * flag, shared outside this class. Veil and the second form turn it on through Lights; Tick lifts
 * a first-form veil when its timer runs out, and OnStop lifts it when the fight stops. The three
 * lunges share one pattern: a warning, an eased straight run with per-lunge hit sets, then a glide
 * back up to hover height.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>The Angler.</summary>
/// <remarks>
/// Lunges along a lane at its prey, darkens the fight, and flashes a lure
/// that hurts and draws in whoever looks at it.
/// </remarks>
internal class Angler : BossBrain
{
    /// <summary>
    /// Height kept above ground plus Foot between attacks; the same 3.5 is also passed as the pick
    /// weight for Lure and Devour in Act.
    /// </summary>
    private const float Hover = 3.5f;

    /// <summary>
    /// Time at which Veil's darkness ends; zero means no relight is pending, so Tick ignores it.
    /// </summary>
    private float _veilUntil;

    /// <summary>The lantern dangling off the snout, where the light starts.</summary>
    private Vector3 Lantern => Pos + Forward * Reach * 0.85f + Vector3.up * Height * 0.55f;

    protected override IEnumerator Entrance(float seconds)
    {
        Send("angler.lure", Home, Home, 2200);
        var from = Pos;

        // Eases from the spawn position to Home over 1.8 seconds; the loop usually stops a frame
        // short, or early if the boss dies, so Put(Home) afterwards places it exactly.
        for (var t = 0f; t < 1.8f && Alive; t += Time.deltaTime)
        {
            Put(Vector3.Lerp(from, Home, Mathf.SmoothStep(0, 1, t / 1.8f)));
            yield return null;
        }

        Put(Home);
    }

    public override void Tick()
    {
        base.Tick();

        // Only first-form veils time out; once Phase2 is set the darkness stays until OnStop.
        if (_veilUntil > 0f && Time.time > _veilUntil && !Phase2)
        {
            _veilUntil = 0f;
            Lights(true);
        }
    }

    protected override void OnStop()
    {
        // Without this the arena would stay dark after the boss stops during a veil or in its
        // second form.
        if (Bosses.Dark)
        {
            Lights(true);
        }
    }

    /// <summary>Darken the fight, or light it again.</summary>
    private void Lights(bool on)
    {
        // The message carries 1 when darkening and 0 when lighting.
        Bosses.Dark = !on;
        Send("dark", Pos, Pos, on ? 0 : 1);
    }

    /// <summary>The nearest player inside the arena.</summary>
    private Player Prey() =>
        Targets
            .Where(p => (p.Transform.position - Center).Flat().magnitude < 34f)
            .OrderBy(p => (p.Transform.position - Pos).Flat().sqrMagnitude)
            .FirstOrDefault();

    /// <summary>The prey's position half the time, the heart otherwise.</summary>
    private Vector3 Mark(Player who) =>
        who != null && Random.value < 0.5f ? who.Transform.position : Heart();

    protected override IEnumerator Act()
    {
        // Prey keeps players within 34 units horizontally of Center and takes the one nearest the
        // boss. When none qualify it is null, and Act hovers near a tower point instead.
        var who = Prey();

        var prey = who != null ? who.Transform.position : TowerPoint(40f);
        var away = (Pos - prey).Flat();

        // When the boss is almost on top of the prey (squared distance 0.01 or less) the direction
        // is undefined, so it backs off opposite its own facing.
        away =
            away.sqrMagnitude > 0.01f ? away.normalized : -Forward.Flat().normalized;

        // The hover spot is 9 to 12 units from the prey on the boss's side, swung up to 35 degrees
        // either way. For example, prey at the origin with the boss due east gives a point 9 to 12
        // units east, turned randomly.
        var hover =
            prey + Quaternion.Euler(0, Random.Range(-35f, 35f), 0) * away * Random.Range(9f, 12f);

        hover.y = GroundY(hover) + Foot + Hover;

        yield return Glide(hover, 6f);
        yield return Turn(who != null ? who.Transform.position : prey, 0.4f);

        // Weights follow the case order. Veil gets 0 when already dark, Lure and Devour get 3.5
        // each, Snap gets 0 without prey, and Blackout gets 0 before the second form.
        switch (
            Pick(
                !Bosses.Dark ? 2.5f : 0f,
                Hover,
                Hover,
                who != null ? 4f : 0f,
                Phase2 ? 3f : 0f
            )
        )
        {
            case 0:
                yield return Veil();
                break;
            case 1:
                yield return Lure();
                break;
            case 2:
                yield return Devour(Phase2 ? 2 : 1, who);
                break;
            case 3:
                yield return Snap(who);
                break;
            default:
                yield return Blackout(who);
                break;
        }

        yield return Prowl(Breath);
    }

    protected override IEnumerator NewMove() => Blackout(Prey());

    /// <summary>Sidestep around the prey, turning to face them.</summary>
    protected override IEnumerator Prowl(float seconds)
    {
        var who = Prey();

        // Without prey it circles Core. With prey it circles them and turns toward them by 1 -
        // exp(-6·dt) each frame, about 0.095 at 60 frames per second, so the turn rate does not
        // depend on frame rate.
        return who == null
            ? Sidestep(seconds, Core, 1.2f, Hover)
            : Sidestep(seconds, who.Transform.position, 1.6f, 4f, put: (p, r) =>
                Put(p, who != null ? Quaternion.Slerp(T.rotation, Facing(who.Transform.position - p),
                    1f - Mathf.Exp(-6f * Time.deltaTime)) : r));
    }

    /// <summary>Snap one jaw at the prey, on the ground, for a bite.</summary>
    private IEnumerator Snap(Player who)
    {
        if (who == null)
        {
            yield break;
        }

        var at = who.Transform.position;
        // Dropped to ground level so the warning circle sits on the floor; the lunge itself aims
        // 0.8 above foot height there.
        at.y = GroundY(at);
        yield return Turn(at, 0.25f);

        yield return Warn("circle", at, Pos, 3f, 0.9f, false, 0.5f, 0,
            Coil(Lean(at, 14f, 1.2f), 0.9f));

        // Fresh sets for each lunge, so HitOnce strikes each target at most once during this
        // lunge.
        var hit = new System.Collections.Generic.HashSet<int>();
        var hurt = new System.Collections.Generic.HashSet<Player>();
        var from = Pos;
        var to = new Vector3(at.x, at.y + Foot + 0.8f, at.z);
        var dir = (to - from).Flat().normalized;
        Send("angler.lunge", from, to, 450);

        for (var t = 0f; t < 0.45f && Alive; t += Time.deltaTime)
        {
            // Lunge eases out, so Lunge(0.5) = 0.75: three quarters of the path is covered in the
            // first half of the time.
            var p = Vector3.Lerp(from, to, Lunge(t / 0.45f));
            Put(p, Facing(dir));
            HitOnce(hit, hurt, Circle(p, 2.5f), 70, 16f, 0f, p, 9f);
            yield return null;
        }

        AutoTest.Count("angler_snap");
        // Rises back to hover height over the spot where the bite ended.
        yield return Glide(new Vector3(Pos.x, GroundY(Pos) + Foot + Hover, Pos.z), 9f);
    }

    /// <summary>Put the lights out for fifteen seconds.</summary>
    private IEnumerator Veil()
    {
        Send("angler.lure", Pos, Pos, 1200);

        yield return Posed(1.2f, Coil(Lean(Core, 12f, 0.8f, 0.4f), 1.2f));

        Lights(false);
        // Tick relights once Time.time passes this mark, unless the second form begins first.
        _veilUntil = Time.time + 15f;

        Shout("anglerVeil");
        AutoTest.Count("angler_veil");
    }

    /// <summary>Flash the lantern: whoever looks at it from nearby is hurt and drawn in.</summary>
    private IEnumerator Lure()
    {
        Shout("anglerLure", true);
        Send("angler.lure", Pos, Pos, 1700);

        var rear = Lean(Core, 14f, 1f);

        yield return Warn("circle", new Vector3(Pos.x, GroundY(Pos), Pos.z), Pos,
            Reach + 1f, 1.7f, true, during: Coil(rear, 1.7f));

        rear(-0.3f, 1f);

        var lure = Lantern;
        Send("angler.flash", lure, Pos);
        var charmed = 0;

        // ToList iterates a copy of Targets. A player counts only if within 45 units of the
        // lantern, looking within 50 degrees of it, and with no level geometry between eyes and
        // lantern.
        foreach (var who in Targets.ToList())
        {
            // Uses the camera when there is one, else a point 1.6 above the player's position.
            var eyes = who.CamObject
                ? who.CamObject.position
                : who.Transform.position + Vector3.up * 1.6f;

            var gaze = who.CamObject ? who.CamObject.forward : who.Transform.forward;
            var want = lure - eyes;

            if (
                want.magnitude > 45f
                || Vector3.Angle(gaze, want) > 50f
                || Physics.Linecast(eyes, lure, (int)GameInfo.LevelLayer)
            )
            {
                continue;
            }

            // Damage is Scaled(18) capped at 80. The push is 16 horizontally toward the boss plus
            // 5 upward, which is what draws the player in.
            Siege.HurtPlayer(who, Mathf.Min(80, Scaled(18)), (Pos - who.Transform.position).Flat().normalized * 16f
                + Vector3.up * 5f);

            charmed++;
        }

        AutoTest.Count("angler_lure");
        AutoTest.Count("angler_charmed", charmed);

        yield return Recoil(rear, 0.6f);
    }

    /// <summary>Ease-out curve for the lunge.</summary>
    private static float Lunge(float k) => 1f - (1f - k) * (1f - k);

    /// <summary>Lunge down a lane, swallowing any other creature in the way.</summary>
    private IEnumerator Devour(int times, Player who)
    {
        for (var i = 0; i < times && Alive; i++)
        {
            // Mark is re-rolled for each lunge, so in the second form one lunge can aim at the
            // player and the next at the heart.
            var target = Mark(who);
            var dir = (target - Pos).Flat().normalized;
            var a = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            // The lane overshoots the target by 6 units but never exceeds 26: a target 10 away
            // gives 16, one 25 away gives 26.
            var b = a + dir * Mathf.Min(26f, (target - Pos).Flat().magnitude + 6f);
            b.y = GroundY(b);

            yield return Turn(target, 0.4f);

            yield return Warn("lane", a, b, 5f, 1.3f, true, 0.5f, 0,
                Coil(Lean(target, 12f), 1.3f));

            var hit = new System.Collections.Generic.HashSet<int>();
            var hurt = new System.Collections.Generic.HashSet<Player>();
            var from = Pos;
            var to = new Vector3(b.x, GroundY(b) + Foot + 0.8f, b.z);
            Send("angler.lunge", from, to, 700);

            for (var t = 0f; t < 0.7f && Alive; t += Time.deltaTime)
            {
                var p = Vector3.Lerp(from, to, Lunge(t / 0.7f));
                Put(p, Facing(dir));
                HitOnce(hit, hurt, Circle(p, 3f), 110, 32f, 50f, p, 10f);

                // Other live creatures within 3.2 units horizontally are swallowed, except puppets
                // and the boss's own body. The matches are copied with ToList first because the
                // loop removes from Alive.
                foreach (var bug in FortressPlugin.Alive.Where(c =>
                             c &&
                             c != Body &&
                             c._hp.Value > 0 &&
                             !EnemyCatalog.IsPuppet(KindOf(c)) &&
                             (c.transform.position - p).Flat().magnitude < 3.2f)
                             .ToList())
                {
                    Send("angler.gulp", bug.transform.position, p);
                    // Removed from Alive before DestroyItem, so later queries this frame no longer
                    // see it.
                    FortressPlugin.Alive.Remove(bug);

                    bug.DestroyItem();

                    // Each swallow changes the boss's hp by minus 1.5% of MaxHp, rounded up; with
                    // MaxHp 5000 that is -75.
                    Body.ServerChangeHp(-Mathf.CeilToInt(MaxHp * 0.015f));
                    AutoTest.Count("angler_ate");
                }

                yield return null;
            }

            AutoTest.Count("angler_devour");
            yield return Glide(new Vector3(Pos.x, GroundY(Pos) + Foot + Hover, Pos.z), 9f);
        }
    }

    /// <summary>A long-warned lunge down a lane.</summary>
    private IEnumerator Blackout(Player who)
    {
        var target = Mark(who);
        var dir = (target - Pos).Flat().normalized;
        var a = new Vector3(Pos.x, GroundY(Pos), Pos.z);
        // Same lane as Devour but capped at 24 units, and the warning lasts 2 seconds instead of
        // 1.3.
        var b = a + dir * Mathf.Min(24f, (target - Pos).Flat().magnitude + 6f);
        b.y = GroundY(b);

        yield return Turn(target, 0.4f);
        Shout("anglerBlackout");

        Send("angler.blackout", Pos, Pos, 2000);

        yield return Warn("lane", a, b, 4.5f, 2f, false, 0.5f, 0,
            Coil(Lean(target, 12f), 2f));

        var hit = new System.Collections.Generic.HashSet<int>();
        var hurt = new System.Collections.Generic.HashSet<Player>();
        var from = Pos;
        var to = new Vector3(b.x, GroundY(b) + Foot + 0.8f, b.z);
        Send("angler.lunge", from, to, 600);

        for (var t = 0f; t < 0.6f && Alive; t += Time.deltaTime)
        {
            var p = Vector3.Lerp(from, to, Lunge(t / 0.6f));
            Put(p, Facing(dir));
            HitOnce(hit, hurt, Circle(p, 3f), 90, 28f, 40f, p, 10f);
            yield return null;
        }

        AutoTest.Count("angler_blackout");
        yield return Glide(new Vector3(Pos.x, GroundY(Pos) + Foot + Hover, Pos.z), 9f);
    }

    protected override IEnumerator SecondForm()
    {
        Shout("anglerPhase2");
        Send("phase2", Pos, Pos);
        Send("angler.lure", Pos, Pos, 1500);

        yield return Posed(1.5f, Coil(Lean(Core, 16f, 1f, 0.6f), 1.5f));

        // Second-form darkness has no timer: zeroing _veilUntil and the Phase2 check in Tick keep
        // it on until OnStop.
        Lights(false);
        _veilUntil = 0f;
    }
}
