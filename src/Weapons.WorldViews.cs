/*
 * Draws weapon visuals in the world: beams that are re-posed every frame, and thrown objects that
 * are animated over time and leave effects where they land. AnimateBeams is meant to run every
 * frame with the current time, and it rebuilds each cable's transforms, colours and particles from
 * that cable's own state and timers. The gas, net, jelly and puffer coroutines first move their
 * object along an arc, using Lob or LobKeep, and then hold an effect at the landing point. Lob
 * destroys the object it carries, while LobKeep leaves it at the end point so the caller can go on
 * animating it. GasView keeps _gasShown across calls so it can merge overlapping bursts and cap
 * how many clouds are shown, and WaterView uses _nextSpraySound to limit how often its sound
 * plays.
 */
using System.Linq;
using UnityEngine;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
    /// <summary>
    /// Runs once per frame for every cable, with `now` as the shared clock. A cable whose Until has
    /// passed only has its pieces hidden and is skipped, so a cable with no Beam is the only kind
    /// that is left untouched.
    /// </summary>
    private void AnimateBeams(float now)
    {
        foreach (var cable in _beams.Values)
        {
            if (!cable.Beam)
            {
                continue;
            }
            // Everything below depends on `live`: transforms are placed only while it is true, and
            // at every other time the pieces are simply switched off.
            var live = now <= cable.Until;

            // Beamers point where they're aiming, every frame.
            if (live && cable.Muzzle != null)
            {
                var tip = cable.Muzzle();
                // The start point jumps to the muzzle only if the tip is finite and lies within
                // 1.5 units of A (1.5 squared is 2.25). A NaN tip or a large sudden jump leaves A
                // where it was.
                if (Finite(tip) && (tip - cable.A).sqrMagnitude < 2.25f)
                {
                    cable.A = tip;
                }
            }

            // Firing begins at Heat 5, and `heat` is the amount above that. For example, Heat 6
            // gives heat 1, which later sets the band speed to 2 and the band emission to 4.7.
            var heat = cable.Heat - 5f;
            var fire = live && heat >= 0f;
            // The bands are created on the first frame that fires and reused after that, so a beam
            // that never fires never allocates them.
            if (fire && cable.Bands == null)
            {
                // One material per segment, so each takes its own colour.
                cable.BandMats = [.. Enumerable.Range(0, 12).Select(_ => BeamMat())];
                cable.Bands = [.. cable.BandMats.Select(m => WeaponFx.Piece(WeaponFx.Cyl, m, null))];
                foreach (var cloth in cable.Bands)
                {
                    Object.DontDestroyOnLoad(cloth.gameObject);
                }
            }

            foreach (var piece in Parts(cable))
            {
                // While firing, the plain Beam is hidden and the twelve bands take its place;
                // every other part stays visible whenever the cable is live.
                piece.gameObject.SetActive(live && (!fire || piece != cable.Beam));
            }
            if (cable.Bands != null)
            {
                foreach (var cloth in cable.Bands)
                {
                    cloth.gameObject.SetActive(fire);
                }
            }
            // A dead cable has now been hidden, so it goes no further and emits no sparks, flashes
            // or smoke.
            if (!live)
            {
                continue;
            }

            // A tiny, fast flicker so the beam still reads as a solid surface.
            var d = cable.B - cable.A;
            // When A and B are within 0.01 units of each other, the direction is replaced with
            // straight up, so FromToRotation never gets a zero vector.
            var rot = Quaternion.FromToRotation(Vector3.up, d.sqrMagnitude > 1e-4f ? d : Vector3.up);
            // Two sines at different rates keep the width factor between 0.55 and 1.45, and every
            // width-scaled piece is multiplied by it.
            var flux = 1f + .3f * Mathf.Sin(now * 47f) + .15f * Mathf.Sin(now * 83f);
            cable.Beam.SetPositionAndRotation(cable.A, rot);
            cable.Beam.localScale = new Vector3(cable.Width * flux, d.magnitude, cable.Width * flux);
            cable.Core.SetPositionAndRotation(cable.A + d.normalized * .02f, rot);
            cable.Core.localScale = new Vector3(cable.Width * .35f, d.magnitude, cable.Width * .35f);
            cable.Hit.SetPositionAndRotation(cable.B, Quaternion.Euler(now * 900f, now * 700f, 0f));
            cable.Hit.localScale = Vector3.one * cable.Width * 2.4f * flux;

            // The haloes take the heat's colour.
            cable.HaloIn.SetPositionAndRotation(cable.A, rot);
            cable.HaloIn.localScale = new Vector3(cable.Width * 2.2f * flux, d.magnitude, cable.Width * 2.2f * flux);
            cable.HaloOut.SetPositionAndRotation(cable.A, rot);
            cable.HaloOut.localScale = new Vector3(cable.Width * 4f * flux, d.magnitude, cable.Width * 4f * flux);
            // While firing, the hue goes all the way round every 2 seconds; otherwise the colour
            // comes from HeatColour, and the core colour sits halfway between it and white.
            var glow = fire ? Color.HSVToRGB(Mathf.Repeat(now * .5f, 1f), .8f, 1f) : HeatColour(cable.Heat);
            var hot = fire ? Color.white : Color.Lerp(glow, Color.white, .5f);
            cable.Sheath.SetColor("_BaseColor", glow * .15f);
            cable.Sheath.SetColor("_EmissionColor", glow * 3.2f);
            cable.Glow.SetColor("_BaseColor", hot * .15f);
            cable.Glow.SetColor("_EmissionColor", hot * 4.5f);
            cable.HaloInMat.color = new Color(glow.r, glow.g, glow.b, .28f);
            // The outer halo's hue is offset by half a turn, so while firing it always shows the
            // opposite colour from the inner one.
            var halo = fire ? Color.HSVToRGB(Mathf.Repeat(now * .5f + .5f, 1f), .8f, 1f) : glow;
            cable.HaloOutMat.color = new Color(halo.r, halo.g, halo.b, .1f);

            // Bands rippling along it and drifting toward the target.
            var along = d.normalized;
            if (fire)
            {
                // The beam is split into 12 equal lengths laid end to end from A. A 6-unit beam,
                // for example, gets 0.5-unit bands at 0, 0.5 and so on up to 5.5.
                var every = d.magnitude / 12f;
                var saturation = .55f + BoomerangSlow * heat;
                var speed = .6f + 1.4f * heat;
                var glow2 = 3.2f + 1.5f * heat;
                for (var i = 0; i < 12; i++)
                {
                    cable.Bands[i].SetPositionAndRotation(cable.A + along * every * i, rot);
                    cable.Bands[i].localScale = new Vector3(cable.Width * flux, every, cable.Width * flux);
                    // Each band's hue is offset by i/12, and `now * speed` scrolls that rainbow
                    // along the beam, faster as the heat rises.
                    var color = Color.HSVToRGB(Mathf.Repeat(i / 12f - now * speed, 1f), saturation, 1f);
                    cable.BandMats[i].SetColor("_BaseColor", color * .15f);
                    cable.BandMats[i].SetColor("_EmissionColor", color * glow2);
                }
            }

            // Streaks racing along the beam toward where the shot lands.
            var length = d.magnitude;
            // The lead is the streak length: at most 3, and only half the beam on short beams. One
            // cycle is the beam length plus the lead, so a streak can fully enter and fully leave.
            var lead = Mathf.Min(3f, length * .5f);
            var cycle = length + lead;
            for (var i = 0; i < cable.Streaks.Length; i++)
            {
                // The streaks are spaced evenly through the cycle. With length 10, lead 3 and
                // cycle 13: ahead 1 gives 0 to 1 (growing in), ahead 8 gives 5 to 8, and ahead 12
                // gives 9 to 10 (shrinking out at B).
                var ahead = Mathf.Repeat(now * StreakSpeed + i * cycle / cable.Streaks.Length, cycle);
                var from = Mathf.Max(0f, ahead - lead);
                var to = Mathf.Min(length, ahead);
                var star = cable.Streaks[i];
                // A streak shorter than 0.02 is hidden, which covers the moments when it is
                // clipped to nothing at either end.
                star.gameObject.SetActive(to - from > .02f);
                star.SetPositionAndRotation(cable.A + along * from, rot);
                star.localScale = new Vector3(cable.Width * .5f, to - from, cable.Width * .5f);
            }
            // From Heat 3.5 up, the spark set rotates through the five HotBeamSparks over time.
            // Below that, the rounded heat is clamped to 0–3, so Heat 2.6 picks index 3 and any
            // negative heat picks 0.
            WeaponFx.Emit(
                WeaponFx.Sparks(cable.Heat >= 3.5f ? HotBeamSparks[(int)(now * BubblePop) % 5] : BeamSparks[Mathf.Clamp(Mathf.RoundToInt(cable.Heat), 0, 3)]),
                cable.B, 2, -along + Vector3.up * .5f);
            // NextFlash and NextSmoke are timers stored on each cable, so every beam flashes at
            // most every 0.07 s and smokes every 0.3 s, however high the frame rate is.
            if (now >= cable.NextFlash)
            {
                cable.NextFlash = now + .07f;
                WeaponFx.Game("PistolFire", cable.A, along);
            }
            if (now >= cable.NextSmoke)
            {
                cable.NextSmoke = now + .3f;
                WeaponFx.Game("SmallSmoke", cable.B, default);
                WeaponFx.Emit(WeaponFx.Dust, cable.B, 1, Vector3.up);
            }
        }
    }

    // --------------------------------------------------------------- bubbles

    private static void Pop(Vector3 at, float size)
    {
        // Eighteen bubbles fly out in random directions, and `size` scales both how far they go
        // and how long they last.
        for (var i = 0; i < 18; i++)
        {
            WeaponFx.Emit(
                WeaponFx.Bubbles,
                at,
                lifeScale: Random.Range(.12f, .28f) * size,
                velocity: Random.onUnitSphere * Random.Range(1.5f, 3.5f) * size,
                speed: Random.Range(BoomerangSlow, .8f));
        }
        // The number of drops also follows the size: size 1 gives 10 drops, and size 0.5 gives 5.
        WeaponFx.Emit(WeaponFx.Drops, at, Mathf.RoundToInt(10f * size), Vector3.up);
        WeaponFx.Game("WaterSplash", at, default);
    }

    // ------------------------------------------------------------ animation

    // Lob something between two points, spinning, leaving a trail.
    private System.Collections.IEnumerator Lob(
        Transform shell, Vector3 a, Vector3 b, System.Action<Vector3> trail, bool tumble = true)
    {
        var next = 0f;
        // The spin axis is horizontal and at right angles to the throw, so the tumble rolls
        // forward along the path.
        var spinAxis = Vector3.Cross(b - a, Vector3.up).normalized;
        // The flight always lasts 0.6 s. The height is sin(π·t/0.6)·2.5, which is 0 at both ends
        // and peaks at 2.5 halfway. The loop stops early if the shell is destroyed elsewhere.
        for (var t = 0f; t < .6f && shell; t += Time.deltaTime)
        {
            shell.position = Vector3.Lerp(a, b, t / .6f) + Vector3.up * Mathf.Sin(t / .6f * Mathf.PI) * 2.5f;
            if (tumble)
            {
                shell.Rotate(spinAxis, -900f * Time.deltaTime);
            }
            // The trail is sampled every 0.02 s of flight time rather than every frame, which
            // keeps the particle count the same at any frame rate.
            if (t >= next)
            {
                next = t + .02f;
                trail(shell.position);
            }
            yield return null;
        }
        if (shell)
        {
            // Lob owns the shell and destroys it on landing, so callers must not use it after the
            // yield.
            Destroy(shell.gameObject);
        }
    }

    // A gas canister lobbed from a to b, then a cloud hanging there for its life.
    private System.Collections.IEnumerator GasView(Vector3 a, Vector3 b, float life)
    {
        // The throw is skipped when the start and end are within 0.1 units, and the cloud then
        // appears at b straight away.
        if ((a - b).sqrMagnitude > .01f)
        {
            var can = new GameObject("FortressGasCan").transform;
            Models.Attach("GasCanister", can, new Vector3(.18f, .36f, .18f), default).transform.localScale = Vector3.one * 1.4f;
            yield return Lob(
                can, a, b,
                p => WeaponFx.Emit(WeaponFx.Gas, p, lifeScale: Random.Range(.35f, .6f), velocity: Random.insideUnitSphere * BoomerangSlow, speed: .7f),
                tumble: true);
        }

        // It hits the ground and lets out; THEN it's gas.
        Fx.SoundRandom("BaitHitWater_V", 1, 3, b, .6f, AudioDistance.Normal);
        // A life over 4 s gives a radius of 3 and size 1; a shorter life gives radius 2 and a size
        // of about 0.67, which scales every later particle.
        var radius = life > 4f ? 3f : 2f;
        var size = radius / 3f;

        // A burst landing inside one already showing, or one too many clouds,
        // gets a lighter puff and no cloud of its own.
        _gasShown.RemoveAll(x => Time.time > x.Until);
        var burst = life <= 4f;
        // Only short bursts merge. One is absorbed by an existing burst cloud whose horizontal
        // distance from b is within that cloud's radius.
        var near = burst ? _gasShown.FirstOrDefault(x => x.Burst && (b - x.At).Flat().sqrMagnitude <= x.Radius * x.Radius) : null;
        // With reduced settings at most 3 clouds are tracked, and 8 otherwise; once that count is
        // reached, new canisters only puff.
        var busy = _gasShown.Count >= (ClientSettings.Reduced ? 3 : 8);

        // Most of a dense cloud is alpha cards stacked on one spot, and those
        // cost here. After that, what's added is only the bursts that land
        // away from one already showing: those still read.
        for (var i = 0; i < (near != null || busy ? 8 : 24); i++)
        {
            WeaponFx.Emit(
                WeaponFx.Gas,
                b + Vector3.up * .3f,
                lifeScale: Random.Range(.8f, 1.5f) * size,
                velocity: (Random.onUnitSphere.Flat().normalized * Random.Range(1.5f, 3.5f) + Vector3.up * Random.Range(.3f, 1.2f)) * size,
                speed: Random.Range(.9f, 1.4f));
        }

        // What came up, in colour, where everyone can see it. Something
        // already hanging there just stays up for longer.
        WeaponFx.Emit(WeaponFx.Sparks("Green"), b + Vector3.up * .2f, 12, Vector3.up);
        WeaponFx.Emit(WeaponFx.Dust, b, 6, Vector3.up);
        if (near != null)
        {
            // The existing cloud keeps the later of its own end time and this burst's, so a stream
            // of bursts keeps one cloud alive without stacking clouds.
            near.Until = Mathf.Max(near.Until, Time.time + life);
            yield break;
        }
        if (busy)
        {
            yield break;
        }
        // The entry is shared through _gasShown, so later canisters can find it while this loop
        // runs and push its Until further out.
        var shown = new GasShown { At = b, Radius = radius, Until = Time.time + life, Burst = burst };
        _gasShown.Add(shown);
        var nextPuff = 0f;
        var nextBubble = 0f;
        var nextSkull = .8f;
        // The loop checks Until on every frame because another canister can extend it partway
        // through.
        for (var t = 0f; Time.time < shown.Until; t += Time.deltaTime)
        {
            // For the last 1.2 s nothing new is emitted, so the particles already out fade away
            // before the cloud's entry ends.
            if (shown.Until - Time.time < 1.2f)
            {
                yield return null;
                continue;
            }
            // Puffs come every 0.05 s, bubbles every 0.15 s, and skulls every 1.6 s starting at
            // 0.8 s, all timed from when the cloud starts.
            if (t >= nextPuff)
            {
                nextPuff = t + .05f;
                var at = b
                    + Random.insideUnitCircle.X0Y() * radius * .85f
                    + Vector3.up * Random.Range(.3f, 1.3f);
                WeaponFx.Emit(WeaponFx.Gas, at, lifeScale: Random.Range(1.2f, 2.3f) * size, velocity: Random.insideUnitSphere * GatlingFloor, speed: Random.Range(1.4f, 2.4f));
            }
            if (t >= nextBubble)
            {
                nextBubble = t + .15f;
                var at = b + Random.insideUnitCircle.X0Y() * radius * .7f + Vector3.up * .1f;
                WeaponFx.Emit(WeaponFx.Bubbles, at, 1, default, new Color(.7f, 1f, .45f), Random.Range(.15f, .3f), Vector3.up * Random.Range(.6f, 1.4f), 1.2f);
            }
            if (t >= nextSkull)
            {
                nextSkull = t + 1.6f;
                WeaponFx.Game("Skull", b + Random.insideUnitCircle.X0Y() * radius * .5f + Vector3.up * .8f, default);
            }
            yield return null;
        }
    }

    // A net ball lobbed to b, then a net spread on the ground for the hold.
    private System.Collections.IEnumerator NetView(Vector3 a, Vector3 b, float hold, float radius)
    {
        var ball = new GameObject("FortressNetBall").transform;
        Models.Attach("NetBall", ball, Vector3.one * .5f, default);
        yield return Lob(ball, a, b, p => WeaponFx.Emit(WeaponFx.Dust, p, 1, default, new Color(.8f, .7f, .5f), .15f, Vector3.zero, BoomerangSlow));
        Fx.SoundRandom("BaitHitWater_V", 1, 3, b, .7f, AudioDistance.Normal);
        WeaponFx.Emit(WeaponFx.Dust, b, 10, Vector3.up);

        // The net opening out across the ground, then shrinking away when the
        // hold runs out.
        var across = 2f * (radius > 0f ? radius : 3.5f);
        // A radius of zero or less falls back to 3.5, which gives a net 7 units across, and that
        // width is the full scale used below.
        var net = new GameObject("FortressNet").transform;
        Models.Attach("NetSpread", net, new Vector3(1f, .05f, 1f), default);
        net.position = b + Vector3.up * .06f;
        net.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        // The net opens over 0.2 s from 20% to full size, and the next line sets full size exactly
        // in case the last frame fell short of it.
        for (var t = 0f; t < .2f && net; t += Time.deltaTime)
        {
            net.localScale = Vector3.one * across * Mathf.Lerp(.2f, 1f, t / .2f);
            yield return null;
        }
        if (net)
        {
            net.localScale = Vector3.one * across;
        }
        // The hold minus 0.6 s, never less than zero, is spent waiting at full size; a hold of 5
        // waits 4.4 s before the net shrinks.
        yield return new WaitForSeconds(Mathf.Max(0f, hold - .6f));
        for (var t = 0f; t < BoomerangSlow && net; t += Time.deltaTime)
        {
            net.localScale = Vector3.one * across * (1f - t / BoomerangSlow);
            yield return null;
        }
        if (net)
        {
            Destroy(net.gameObject);
        }
    }

    // A jellyfish lobbed to b, hovering and pulsing there for its life and
    // zapping the ground around it.
    private System.Collections.IEnumerator JellyView(Vector3 a, Vector3 b, float life)
    {
        var jelly = new GameObject("FortressJelly").transform;
        // A life over 4 s gives the bigger 1.3 jellyfish model, and this size also sets the zap
        // radius below.
        var size = life > 4f ? 1.3f : .85f;
        Models.Attach("Jellyfish", jelly, Vector3.one * .5f, default).transform.localScale = Vector3.one * size;
        var hang = b + Vector3.up * 1.3f;
        // LobKeep is used here because the jellyfish has to remain at the hover point once it
        // arrives.
        yield return LobKeep(jelly, a, hang, p => WeaponFx.Emit(WeaponFx.Bubbles, p, 1, default, new Color(1f, .45f, .85f), Random.Range(.12f, .22f), Random.insideUnitSphere * BoomerangSlow, .8f));
        var nextZap = 0f;
        for (var t = 0f; t < life && jelly; t += Time.deltaTime)
        {
            var s = 1f + .12f * Mathf.Sin(t * 5f);
            // Width and height move in opposite directions around 1: when s is 1.12, the height is
            // 0.88, so the body squashes and stretches.
            jelly.localScale = new Vector3(s, 2f - s, s);
            jelly.position = hang + Vector3.up * .15f * Mathf.Sin(t * 1.7f);
            jelly.Rotate(0f, 25f * Time.deltaTime, 0f);

            // The zaps land on the ground around her, not on her.
            if (t >= nextZap)
            {
                nextZap = t + .3f;
                // Zaps land within 2.25 × size of b, which is about 2.9 for the big jellyfish and
                // 1.9 for the small one, and the bolt is drawn at the midpoint.
                var on = b + Random.insideUnitCircle.X0Y() * 3f * size * .75f + Vector3.up * .2f;
                WeaponFx.Emit(WeaponFx.Bolts("Pink"), Vector3.Lerp(jelly.position, on, .5f), 3, (on - jelly.position).normalized);
                WeaponFx.Emit(WeaponFx.Sparks("Pink"), on, 3, Vector3.up);
            }
            if (t > life - BoomerangSlow)
            {
                // The scale is set fresh at the start of every frame, so this multiplier does not
                // build up; it shrinks the body toward 1% as the life runs out.
                jelly.localScale *= Mathf.Max(.01f, (life - t) / BoomerangSlow);
            }
            yield return null;
        }
        if (jelly)
        {
            Destroy(jelly.gameObject);
        }
    }

    /// <summary>
    /// Moves t over 0.6 s along an arc 1.6 high, places it exactly on b at the end, and leaves it
    /// alive for the caller. The trail is optional and is sampled at most every 0.04 s.
    /// </summary>
    private System.Collections.IEnumerator LobKeep(Transform t, Vector3 a, Vector3 b, System.Action<Vector3> trail = null)
    {
        var next = 0f;
        for (var k = 0f; k < 1f && t; k += Time.deltaTime / .6f)
        {
            t.position = Vector3.Lerp(a, b, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.6f;
            if (trail != null && Time.time >= next)
            {
                next = Time.time + .04f;
                trail(t.position);
            }
            yield return null;
        }
        if (t)
        {
            t.position = b;
        }
    }

    // How long the jet takes to cross the given reach.
    public static float WaterJetLife(float reach)
    {
        // The jet moves at 16 units per second, within the bounds: a reach of 8 gives 0.5 s, and a
        // reach of 16 or more is capped at 0.7 s.
        return Mathf.Clamp(reach / 16f, GatlingFloor, .7f);
    }

    /// <summary>
    /// Plays one pulse of the jet in a single call with no coroutine, so it gives a stream when it
    /// is called repeatedly.
    /// </summary>
    private void WaterView(Vector3 a, Vector3 b)
    {
        // Drops leaving the start and flying along the jet to where it lands.
        var reach = b - a;
        var dist = reach.magnitude;
        var life = WaterJetLife(dist);
        // Both ends in nearly the same place would make the division by zero, so forward is used
        // as the direction instead.
        var dir = dist > .001f ? reach / dist : Vector3.forward;
        for (var i = 0; i < 10; i++)
        {
            // Each drop starts at a random fraction of the way along the jet, and its speed is the
            // reach divided by the jet's life, so it reaches b at about the same time as the jet.
            var t = Random.value * GatlingFloor;

            WeaponFx.Emit(
                WeaponFx.Drops,
                a + reach * t + Random.insideUnitSphere * .05f,
                lifeScale: Random.Range(.1f, .18f),
                velocity: dir * (dist / life) * Random.Range(.9f, ClawAim) + Random.insideUnitSphere * .6f,
                speed: life);
        }

        // The wide sparkly foam rolling along under the stream.
        WeaponFx.Emit(
            WeaponFx.Foam, a + reach * Random.Range(.3f, .8f), 1, default,
            new Color(.85f, .95f, 1f, .6f), Random.Range(.25f, .4f), dir * 2f, .3f);

        // And where it lands.
        WeaponFx.Emit(WeaponFx.Foam, b + Vector3.up * .1f, 3, Vector3.up);
        WeaponFx.Emit(WeaponFx.Drops, b + Vector3.up * .1f, 3, Vector3.up);
        if (Random.value < .3f)
        {
            WeaponFx.Game("WaterSplash", b, default);
        }
        // _nextSpraySound is shared by every call, so all the jets together play this sound at
        // most once every 0.35 s.
        if (Time.time >= _nextSpraySound)
        {
            _nextSpraySound = Time.time + .35f;
            Fx.SoundRandom("ItemHitWaterLight_V", 1, 3, b, .6f, AudioDistance.Normal);
        }
    }

    // A puffer lobbed to b, swelling and spinning there until its fuse runs out.
    private System.Collections.IEnumerator PufferView(int who, Vector3 a, Vector3 b, float fuse)
    {
        var puff = new GameObject("FortressPuffer").transform;
        Thrown(who, "PufferBomb", puff, Vector3.one * GatlingFloor).transform.localScale = Vector3.one * 1.3f;
        // The puffer is thrown to 0.3 above b and kept there for the swell.
        yield return LobKeep(puff, a, b + Vector3.up * .3f, p => WeaponFx.Emit(WeaponFx.Sparks("Gold"), p, 1, Vector3.up));
        Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, b, .6f, AudioDistance.Normal);
        for (var t = 0f; t < fuse && puff; t += Time.deltaTime)
        {
            var p = t / fuse;
            // The growth follows p², so it is slow at first and fast near the end: halfway through
            // the fuse the scale is only 1.55, reaching 3.2 at the end.
            puff.localScale = Vector3.one * Mathf.Lerp(1f, 3.2f, p * p);
            // The rise and the random jitter, up to 0.04, both grow with p, so the shaking gets
            // stronger toward the end of the fuse.
            puff.position = b + Vector3.up * (.3f + BoomerangSlow * p) + Random.insideUnitSphere * .04f * p;
            puff.Rotate(0f, 200f * Time.deltaTime, 0f);
            yield return null;
        }
        if (puff)
        {
            Destroy(puff.gameObject);
        }
    }

    // The puffer's boom: gold sparks and a gas cloud, scaled to the radius;
    // 3.5 is the size the effect was built at.
    private static void PufferBurstView(Vector3 at, float radius = 3.5f)
    {
        // The size is the radius divided by 3.5, clamped to 0.5–6. A radius of 7 gives 2, and a
        // radius of 1 is raised from 0.29 to 0.5.
        var size = Mathf.Clamp(radius / 3.5f, .5f, 6f);
        WeaponFx.Game("SmallExplosion", at + Vector3.up * .5f, Vector3.up);
        Fx.Sound("Explosion", at, .6f);
        for (var i = 0; i < 24; i++)
        {
            WeaponFx.Emit(
                WeaponFx.Sparks("Gold"),
                at + Vector3.up * .6f,
                lifeScale: .12f,
                velocity: Random.onUnitSphere.Flat().normalized * Random.Range(8f, 13f) * size + Vector3.up * Random.Range(0f, 3f),
                speed: .35f);
        }
        for (var i = 0; i < 14; i++)
        {
            WeaponFx.Emit(
                WeaponFx.Gas,
                at + Vector3.up * BoomerangSlow,
                lifeScale: Random.Range(.6f, ClawAim),
                velocity: Random.onUnitSphere.Flat().normalized * Random.Range(1f, 3f) * size + Vector3.up * .6f,
                speed: 1f);
        }
    }
}
