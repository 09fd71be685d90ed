/*
 * Turns each boss attack event into visuals and sound. Play and PlayAbsorber store the host in H,
 * read the event's From and To points, turn Arg (milliseconds) into seconds and Who (hundredths)
 * into a size, then switch on the event key. Short effects fire at once, while longer ones are
 * coroutines started through Run on the host, so every timed effect depends on H having been set
 * by the latest Play call. Four static dictionaries (Freed, Lanterns, Holding, Pupils) carry state
 * between events, keyed by piece or boss id. They let a later event, such as a grab, a squeeze, a
 * free or a repeated pupil, take over or end what an earlier event started.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;
using Light = UnityEngine.Light;
using LightType = UnityEngine.LightType;
using LightShadows = UnityEngine.LightShadows;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Transform = UnityEngine.Transform;

namespace BranoVo;

/// <summary>How each boss move looks and sounds &#8212; a strip of colour, a ring on the ground, a
/// burst of motes.</summary>
internal static class BossMoves
{
    /// <summary>
    /// Set at the top of every Play and PlayAbsorber call and used by Run and by every nested
    /// StartCoroutine here, so a coroutine always runs on the host of the event that was dispatched
    /// most recently.
    /// </summary>
    static BossFx H;
    /// <summary>
    /// Cycled by Gaze(a, b) with the index (wave + segment) % 5, so each wave shifts every segment
    /// by one colour and the bands appear to travel along the beam over the six waves.
    /// </summary>
    static readonly Color[] Rainbow =
    {
        new(1.00f, 0.25f, 0.20f), new(1.00f, 0.75f, 0.20f), new(0.35f, 1.00f, 0.40f),
        new(0.30f, 0.60f, 1.00f), new(0.75f, 0.40f, 1.00f)
    };
    /// <summary>
    /// The shared palette. Each element keeps one colour across its glow materials, shocks, debris,
    /// scars and sparks, so every part of a move reads the same way; changing one value here
    /// recolours every move that uses it.
    /// </summary>
    static readonly Color Sand = new(0.86f, 0.76f, 0.55f), Basalt = new(0.20f, 0.21f, 0.19f),
        Venom = new(0.50f, 1.00f, 0.30f), Gold = new(1.00f, 0.80f, 0.30f),
        Pink = new(1.00f, 0.35f, 0.85f), Violet = new(0.22f, 0.06f, 0.28f), Cyan = new(0.40f, 1.00f, 1.00f),
        Crimson = new(0.62f, 0.05f, 0.12f), Water = new(0.50f, 0.78f, 1.00f), Fire = new(1.00f, 0.5f, 0.12f),
        Blood = new(1.00f, 0.08f, 0.12f), Shadow = new(0.35f, 0.02f, 0.16f), Iron = new(0.32f, 0.32f, 0.34f), Stone = new(0.55f, 0.55f, 0.52f),
        Pixel = new(0.40f, 1.00f, 0.60f);

    /// <summary>
    /// Handles the short set of plain keys and returns false for any other key so the caller can
    /// try another handler; true means the key was recognised, not that anything was drawn. Unlike
    /// Play it does not look up the boss body or scale Who, and PieceId is reused per key as an
    /// item id, a needle count or a size in hundredths.
    /// </summary>
    public static bool PlayAbsorber(BossFx host, FxEvent e)
    {
        // Must come before any Run call, because Run starts coroutines on H and would otherwise
        // use the host of an earlier event.
        H = host;
        var a = e.From;
        var b = e.To;
        switch (e.Key)
        {
            case "suck": SuckIn(a, b); break;
            // PieceId carries the item id here and is cast to byte; in the default unchecked
            // context, values above 255 keep only their low eight bits.
            case "shot": Run(ItemShot(a, b, (byte)e.PieceId)); break;
            case "bomb": Explode(a, 2.6f); break;
            case "warden":
                // Both ends are lowered by 0.6 because Streak lifts its points by 0.6, so the
                // chain streak is drawn at the given heights instead of above them.
                Run(Streak(a - Vector3.up * 0.6f, b - Vector3.up * 0.6f, 0.1f, Iron, 0.18f));
                BossVfx.Impact(b, 1.6f, Fire, Sand); BossFx.Burst(b + Vector3.up * 0.4f, "Orange", 28, 0.12f);
                Sound("SpiderCrabSnip_V", 1, 3, b, 1f); Sound("MetallicItemImpact_V", 1, 3, b, 0.9f); Shake(b, 0.2f);
                break;
            // PieceId is the needle count; Mathf.Max keeps it at least 1, so the 360 * i / n
            // spacing in Needles never divides by zero and at least one spike flies.
            case "urchin": Needles(a, b, Mathf.Max(1, e.PieceId)); break;
            case "angler": Run(Lantern(a, b)); break;
            case "kraken": Run(Grasp(b, 3f)); break;
            case "steed":
                BossVfx.Impact(a, 2.4f, Gold, Sand, true); BossVfx.Shock(a, 5.5f, Gold, 0.55f, 0.85f);
                // Ten spires on a ring of radius 3.6 around the landing point, each point jittered
                // by Circle in angle and distance.
                BossVfx.Spires(Circle(a, 3.6f, 10), 1.3f, Sand * 0.9f, new Color(0, 0, 0, 0), 0.6f, 0f);
                BossFx.Burst(a + Vector3.up, "Gold", 30, 0.14f);
                Sound("ItemImpactHeavy_V", 1, 3, a, 1f); Sound("BoatLandCollisionMedium_V", 1, 3, a, 0.7f); Shake(a, 0.35f);
                break;
            case "stone":
                // Spires follow the straight line from a to b, one every 1.2 units with up to 0.4
                // of sideways jitter; Line starts 1.2 units out, so none rise on the caster.
                BossVfx.Spires(Line(a, b, 1.2f, 0.4f), 2.2f, Basalt, Venom, 1.4f, 0.03f);
                BossVfx.Shock(a, 3f, Venom, 0.4f);
                Fx.Sound("LavaEruption_01", a, 0.7f, AudioDistance.Far);
                break;
            case "voxel":
                // PieceId / 100 is the half-width of the selected square: 250 gives 2.5, so
                // Selection draws a square 5 units across; the blink runs for a fixed 0.8 s.
                Run(Selection(a, b, e.PieceId / 100f, 0.8f));
                // Random.Range with int bounds excludes the upper one, so this picks one of
                // TypingClick1 to TypingClick3.
                Fx.Sound("TypingClick" + Random.Range(1, 4), a, 1f, AudioDistance.Far);
                break;
            case "voxelDelete":
                // The same PieceId / 100 half-width as the select step, so the motes fill the
                // square that was just outlined.
                Run(Pixelate(a, b, e.PieceId / 100f));
                BossVfx.Flash(a + Vector3.up, 3f, Pixel, 0.2f);
                Fx.Sound("Error", a, 0.9f, AudioDistance.Far);
                break;
            case "spear":
                // The spear starts 30 units above the target with up to 3 units of flat scatter
                // and falls in a straight line (arc height 0) over 0.55 s; upright keeps the shard
                // pointed along its path while it spins.
                Run(Fly(a + Vector3.up * 30f + (Vector3)(VecExt.Flat(Random.insideUnitSphere) * 3f), a,
                    BossVfx.Shard, BossVfx.Glow(Blood, 4f), new Vector3(0.6f, 2f, 0.6f), 0.55f, 0f, Blood,
                    () => { BossVfx.Impact(a, 1.4f, Blood, Basalt, true); Sound("ItemImpactHeavy_V", 1, 3, a, 0.7f); }, upright: true));
                break;
            case "sky":
                Run(Streak(a, b, 0.3f, Color.white, 0.7f));
                // The ring starts 0.6 units along the streak and is given (b - a) / 0.5 as motion,
                // which scales with the length of the shot, so a long and a short pass both span
                // their streak.
                WeaponFx.Emit(WeaponFx.Rings, a + ((Vector3)(b - a)).normalized * 0.6f, 1,
                    ((Vector3)(b - a)).normalized, Color.white, 5f, (b - a) / 0.5f, 0.5f);
                Fx.Sound("PunchSwoosh", a, 1f, AudioDistance.Far);
                Sound("Seagull_V", 1, 11, a, 0.8f);
                break;
            case "koi":
                // Arg is in milliseconds for this key too; 25 is the fixed half-angle of the fire
                // cone in degrees, so the spray spans 50 degrees.
                Run(Breath(a, b, e.Arg / 1000f, 25));
                Fx.Sound("Ignite", a, 0.7f, AudioDistance.Far);
                break;
            case "eye":
                Run(Gaze(a, b));
                break;
            // Unknown keys fall through to false so the caller can hand the event to Play or
            // ignore it.
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Makes twelve motes appear inside a cone in front of the muzzle and sends each one back
    /// toward the muzzle, as if air were pulled in along the direction to far.
    /// </summary>
    static void SuckIn(Vector3 muzzle, Vector3 far)
    {
        var d = far - muzzle;
        var dist = d.magnitude;
        // Below 0.1 units there is no usable direction to divide by, and Random.Range(1.2f, dist)
        // would have its bounds reversed, so nothing is drawn.
        if (dist < 0.1f) return;
        d /= dist;
        // Horizontal axis across the shot, used as the pitch axis so motes spread up and down as
        // well as sideways.
        var side = Vector3.Cross(Vector3.up, d).normalized;
        var motes = BossVfx.Sparks(new Color(0.85f, 0.95f, 1f));
        for (var i = 0; i < 12; i++)
        {
            // Each mote is turned up to 28 degrees left or right and 18 up or down, then placed
            // between 1.2 units and the full distance: a 10-unit shot puts motes 1.2 to 10 units
            // out.
            var at = muzzle + Quaternion.AngleAxis(Random.Range(-28f, 28f), Vector3.up)
                * Quaternion.AngleAxis(Random.Range(-18f, 18f), side) * d * Random.Range(1.2f, dist);
            // Each mote points at the muzzle and moves by its own gap divided by 0.3, with 0.3
            // passed last, so near and far motes close in on the same timescale.
            WeaponFx.Emit(motes, at, 1, muzzle - at, null, 0.07f, (muzzle - at) / 0.3f, 0.3f);
        }
    }

    /// <summary>
    /// Flies the item's look model from a to b at 35 units per second while it tumbles, then
    /// removes the model and bursts, dusts and thuds at b.
    /// </summary>
    static IEnumerator ItemShot(Vector3 a, Vector3 b, byte id)
    {
        var look = Weapons.LookOf(id, 0.55f);
        // Flight time is distance / 35 with a 0.08 s floor: a 14-unit throw takes 0.4 s, and a
        // zero-length one still takes 0.08 s, so t / secs never divides by zero.
        var secs = Mathf.Max(0.08f, (b - a).magnitude / 35f);
        Fx.Sound("PunchSwoosh", a, 0.8f, AudioDistance.Medium);
        // The loop also stops if the look object disappears; the landing burst and sound below
        // still play in that case.
        for (var t = 0f; t < secs && look; t += Time.deltaTime)
        {
            look.position = Vector3.Lerp(a, b, t / secs);
            // Spins 900 degrees per second about x and 600 about y, based on elapsed time rather
            // than distance.
            look.rotation = Quaternion.Euler(t * 900f, t * 600f, 0f);
            yield return null;
        }
        // The Unity truth test covers both a missing and an already destroyed object, so this
        // never destroys twice.
        if (look) Object.Destroy(look.gameObject);
        BossFx.Burst(b, "Pink", 14, 0.08f);
        WeaponFx.Emit(WeaponFx.Dust, b, 4, Vector3.up);
        Sound("ItemImpactHeavy_V", 1, 3, b, 0.6f);
    }

    /// <summary>
    /// Fires n spikes evenly around a full circle, 14 units out, starting from the flat direction
    /// toward ahead, with a pink flash and shock at the centre.
    /// </summary>
    static void Needles(Vector3 at, Vector3 ahead, int n)
    {
        // Flattening removes height before normalising, so spikes fly level even when ahead is
        // above or below the urchin.
        var d = ((Vector3)VecExt.Flat(ahead - at)).normalized;
        BossVfx.Flash(at, 2.4f, Pink, 0.2f); BossVfx.Shock(at - Vector3.up, 4f, Pink, 0.35f);
        Fx.Sound("Pufferfish", at, 1f, AudioDistance.Far);
        for (var i = 0; i < n; i++)
        {
            // Angles are 360 * i / n degrees from d: with n = 4, spikes go out at 0, 90, 180 and
            // 270 degrees.
            var end = at + Quaternion.AngleAxis(360f * i / n, Vector3.up) * d * 14f;
            // Each spike arcs 0.3 units high over 0.3 s. Because end is declared inside the loop,
            // each landing lambda captures its own endpoint, so every flash happens where its own
            // spike lands.
            Run(Fly(at, end, BossVfx.Spike, BossVfx.Glow(Pink, 3f), new Vector3(0.45f, 0.45f, 0.9f), 0.3f,
                0.3f, Pink, () => BossVfx.Flash(end, 0.6f, Pink, 0.15f)));
        }
    }

    /// <summary>
    /// Lobs a cyan ball to 1.6 above the target, then grows a lamp there while motes stream in from
    /// around the target, and finally pops it with a flash, rings, a burst and a sound.
    /// </summary>
    static IEnumerator Lantern(Vector3 from, Vector3 at)
    {
        var top = at + Vector3.up * 1.6f;
        var mat = BossVfx.Glow(Cyan, 5f);
        // Waiting on the inner coroutine holds the lamp back until the flight ends; Fly destroys
        // its own ball, so a new piece with the same material takes its place.
        yield return H.StartCoroutine(Fly(from, top, WeaponFx.Ball, mat, Vector3.one * 0.45f, 0.35f, 1.5f, Cyan, null));
        var lamp = WeaponFx.Piece(WeaponFx.Ball, mat);
        lamp.position = top;
        Fx.Sound("RadarPing", at, 1f, AudioDistance.Far);
        var motes = BossVfx.Sparks(Cyan);
        // The loop stops early if the lamp is removed; the pop below still plays at top.
        for (var t = 0f; t < 0.45f && lamp; t += Time.deltaTime)
        {
            // Scale climbs from 0.45 to 0.99 over the 0.45 s charge (0.45 + 0.45 * 1.2).
            lamp.localScale = Vector3.one * (0.45f + t * 1.2f);
            var src = at + Random.onUnitSphere * 7f;
            // Sources are clamped to at least 0.3 above the target, so no mote starts below the
            // ground level at that point.
            src.y = Mathf.Max(src.y, at.y + 0.3f);
            WeaponFx.Emit(motes, src, 1, top - src, null, 0.12f, (top - src) * 2.5f, 0.4f);
            yield return null;
        }
        if (lamp) Object.Destroy(lamp.gameObject);
        BossVfx.Flash(top, 4f, Cyan, 0.35f);
        // Three rings with random facings and growing sizes of 5, 8 and 11.
        for (var i = 0; i < 3; i++) WeaponFx.Emit(WeaponFx.Rings, top, 1, Random.onUnitSphere, Cyan, 5f + 3f * i);
        BossFx.Burst(top, "Cyan", 40, 0.14f);
        Fx.Sound("ShinyCreatureCaught_0" + Random.Range(1, 4), at, 1f, AudioDistance.Far);
    }

    /// <summary>
    /// Raises three tentacles 120 degrees apart around the target, each jittered by up to 15
    /// degrees and rooted 3.4 units out and 0.2 below the ground. They rise, lash at the centre,
    /// hold for the given time and sink over half a second.
    /// </summary>
    static IEnumerator Grasp(Vector3 at, float seconds)
    {
        var arms = new List<(Tentacle claw, Vector3 root)>();
        for (var i = 0; i < 3; i++)
        {
            var root = at + Quaternion.Euler(0f, i * 120f + Random.Range(-15f, 15f), 0f) * Vector3.forward * 3.4f;
            // Roots sit 0.2 below the ground so the base of each tube is hidden in the sand.
            root.y = BossFx.Ground(root) - 0.2f;
            arms.Add((new Tentacle(3.6f), root));
            BossVfx.Impact(root, 1.2f, Crimson, Sand);
        }
        BossVfx.Shock(at, 4.5f, Crimson, 0.45f);
        Sound("ItemHitWaterHeavy_V", 1, 3, at, 0.9f);
        for (var t = 0f; t < seconds + 0.5f; t += Time.deltaTime)
        {
            // rise goes from 0 to 1 in the first 0.35 s, holds, then falls to 0 over the 0.5 s
            // after seconds; with seconds = 3, at t = 3.25 rise is 0.5.
            var rise = t < seconds ? Mathf.Clamp01(t / 0.35f) : 1f - Mathf.Clamp01((t - seconds) / 0.5f);
            // lash starts at 0.3 s and is complete by 0.5 s, so the arms are nearly out of the
            // ground before they strike toward the centre.
            var lash = Mathf.Clamp01((t - 0.3f) / 0.2f);
            foreach (var (claw, root) in arms) claw.Pose(root, at, rise, lash, t);
            yield return null;
        }
        // Each tentacle owns its tube and sucker objects, so every arm must be destroyed here or
        // they stay in the scene.
        foreach (var (claw, _) in arms) claw.Destroy();
    }

    /// <summary>
    /// Starts a 0.7 s white beam that runs alongside, then draws six waves of rainbow bursts every
    /// 2.5 units along the line, 0.1 s apart, and ends with an impact at b about 0.6 s later.
    /// </summary>
    static IEnumerator Gaze(Vector3 a, Vector3 b)
    {
        // Started without being waited on, so the beam fades while the bursts below keep going.
        H.StartCoroutine(Beam(a, b, Color.white, 0.45f, 0.7f));
        Fx.Sound("Ignite", a, 1f, AudioDistance.Far);
        Fx.Sound("LavaWhaleNoise_0" + Random.Range(1, 5), b, 0.6f, AudioDistance.Far);
        var len = (b - a).magnitude;
        for (var wave = 0; wave < 6; wave++)
        {
            // If a and b coincide, len is 0 and the inner loop does not run, so t / len is never
            // computed.
            for (var t = 0f; t < len; t += 2.5f)
                BossVfx.Burst(Vector3.Lerp(a, b, t / len) + Random.insideUnitSphere * 0.3f,
                    Rainbow[(wave + (int)(t / 2.5f)) % Rainbow.Length], 2, 0.08f);
            yield return new WaitForSeconds(0.1f);
        }
        BossVfx.Impact(b, 1.8f, Color.white, Basalt, true);
    }

    /// <summary>
    /// Main dispatcher for the 'boss.move' keys. It turns Arg from milliseconds into seconds and
    /// Who from hundredths into megas, the size most area moves use as a radius. PieceId names the
    /// boss body for body-bound effects. Before the switch, the body's IMoves component gets the
    /// event, so the rig animates even for keys that return false here.
    /// </summary>
    public static bool Play(BossFx host, FxEvent e)
    {
        H = host;
        var a = e.From;
        var b = e.To;
        // Most keys read Arg as milliseconds; sky.ring reads it as hundredths and eye.red only
        // tests its sign.
        var seconds = e.Arg / 1000f;
        // Who = 800 gives megas = 8. The kraken grab, reach and squeeze, warden.chain and
        // stone.petrify instead read Who as a piece id, and several keys read it as a count or an
        // angle.
        var megas = e.Who / 100f;
        // Computed on every event but only read by warden.shell.
        var c = BossFx.ColourOf(e.PieceId);
        var body = BossFx.BodyOf(e.PieceId);
        // The first test checks the plain reference and the second Unity's destroyed state; ?.
        // then skips bodies that have no IMoves component.
        if (body != null && body) body.GetComponent<BossRig.IMoves>()?.Move(e);
        switch (e.Key)
        {
            case "warden.rise":
                // Erupt uses megas as its radius, so the shock reaches 2.2 times the move's size.
                Erupt(a, megas, Sand); Sound("SpidercrabWalk_V", 1, 8, a, 1f); Sound("CrabSnip", a);
                break;
            case "warden.snap":
                BossVfx.Impact(a, 2.6f, Fire, Sand, true);
                BossFx.Burst(a + Vector3.up * 0.8f, "Orange", 40, 0.14f);
                Sound("MetallicItemImpact_V", 1, 3, a, 1f); Sound("SpiderCrabSnip_V", 1, 3, a, 1f); Shake(a, 0.4f);
                break;
            case "steed.stomp":
                // Every part scales with megas: Who = 800 gives an impact of 4, a shock of 8.8 and
                // spires on a ring of radius 6.
                BossVfx.Impact(a, megas * 0.5f, Gold, Sand, true); BossVfx.Shock(a, megas * 1.1f, Gold, 0.6f, 0.85f);
                BossVfx.Spires(Circle(a, megas * 0.75f, 12), 1.8f, Sand * 0.9f, new Color(0, 0, 0, 0), 0.8f, 0f);
                Shake(a, 0.6f); Sound("ItemImpactHeavy_V", 1, 3, a, 1f);
                break;
            case "kraken.rise":
                Run(SeaBurst(a, seconds));
                break;
            case "urchin.roll":
                // PieceId is the rolling body; Roll follows it for the given time and stops early
                // if the body goes.
                Run(Roll(e.PieceId, seconds));
                BossAudio.Sound("PufferfishRoll", a, 1f, AudioDistance.Far);
                break;
            case "urchin.land":
                // The impact never drops below 2, so a small urchin still lands visibly; above 2.5
                // megas it grows by 0.8 per unit.
                BossVfx.Impact(a, Mathf.Max(2f, megas * 0.8f), Pink, Sand, true); Shake(a, 0.5f);
                Sound("ItemImpactHeavy_V", 1, 3, a, 1f);
                break;
            case "urchin.spike":
                Pitched("PunchSwoosh", 0, a, 0.8f, 0.8f);
                // A big spike (1.4 by 1.6) on a 4-unit arc over 0.45 s; the landing lambda reads
                // b, which stays fixed for this call.
                Run(Fly(a, b, BossVfx.Spike, BossVfx.Glow(Pink, 3f), new Vector3(1.4f, 1.4f, 1.6f),
                    0.45f, 4f, Pink, () =>
                    {
                        BossVfx.Flash(b + Vector3.up * 0.3f, 0.8f, Pink, 0.2f); BossVfx.Debris(b, 4, Sand, 3f, 0.15f);
                        Pitched("ArrowHitSand_0", 5, b, 1f, 0.8f);
                    }));
                break;
            case "urchin.nova":
                // The nova uses 40 spikes tilted up to 0.9 before normalising, against 22 and 0.35
                // for urchin.bloom, so the nova throws more spikes and throws them higher.
                Run(Bloom(a, megas, 40, 0.9f));
                BossVfx.Flash(a + Vector3.up * 1.5f, megas * 0.6f, Pink, 0.3f);
                BossVfx.Shock(a, megas * 1.25f, Violet, 0.6f, 0.85f); Shake(a, 0.6f);
                Sound("Slap_0", 1, 3, a, 1f); Sound("ItemImpactHeavy_V", 1, 3, a, 1f);
                BossAudio.Sound("Pufferfish", a, 1f, AudioDistance.Far);
                break;
            case "koi.thunder":
                // Lightning is a coroutine supplied by BossFx and started here on the host like
                // any other.
                Run(BossFx.Lightning(a, new Color(0.75f, 0.85f, 1f)));
                BossVfx.Impact(a, 2.6f, new Color(0.6f, 0.8f, 1f), Basalt, true);
                break;
            case "angler.lure":
                // PieceId names the angler; Lure makes its lamp on first use and keeps it
                // afterwards.
                Run(Lure(e.PieceId, seconds));
                BossAudio.Sound("RadarPing", a, 1f, AudioDistance.Far);
                break;
            case "angler.gulp":
                BossAudio.Sound("Eat_V" + Random.Range(1, 4), a, 1f, AudioDistance.Medium);
                WeaponFx.Game("BloodSmall", a, Vector3.up);
                BossVfx.Flash(a + Vector3.up * 0.6f, 1f, Cyan, 0.15f);
                break;
            case "angler.lunge":
                BossAudio.Sound("Swallow", a, 1f, AudioDistance.Far);
                // Four bubble particles every 0.05 s under the lunging body, for the given time.
                Run(Trail(e.PieceId, seconds, WeaponFx.Bubbles, 4));
                WeaponFx.Game("WaterSplashWhite", a, Vector3.up);
                break;
            case "angler.blackout":
                // Darkens the screen through the host and hides the lamp and glow for the given
                // time.
                Run(Blackout(e.PieceId, seconds));
                BossAudio.Sound("LavaWhaleNoise_0" + Random.Range(1, 5), a, 0.8f, AudioDistance.Far);
                break;
            case "kraken.grab":
                // Who carries the grabbed piece id here. Dragged takes over the tentacle a
                // kraken.reach left in Holding.
                Run(Dragged(e.Who, a, b));
                break;
            case "kraken.reach":
                // Registers a new holding tentacle for the piece in Who; a later grab or squeeze
                // with the same id ends this one.
                Run(Reach(e.Who, a, b, seconds));
                Pitched("BaitLeaveWater_V", 3, a, 1f, 0.6f); Pitched("ItemImpactHeavy_V", 3, a, 0.8f, 1f);
                break;
            case "kraken.squeeze":
                Run(Squeeze(e.Who, a, b));
                break;
            case "kraken.tentacles":
                // Who is the tentacle count, raised to at least 2.
                Run(Tentacles(a, b, seconds, Mathf.Max(2, e.Who)));
                break;
            case "kraken.sweep":
                // Who is the half-angle of the cone in degrees.
                Run(SweepFx(a, b, e.Who, Water));
                break;
            case "kraken.whirl":
                Run(Whirl(a, megas, seconds));
                break;
            case "eye.open":
                // An eye with its own BossEye flares itself; without one the generic glowing eyes
                // are drawn in blood red.
                var ey = BossEye.Of(e.PieceId);
                if (ey is not null) ey.Flare(seconds);
                else Run(Eyes(e.PieceId, seconds, Blood));
                BossAudio.Sound("LavaWhaleNoise_0" + Random.Range(1, 5), a, 1f, AudioDistance.Far);
                break;
            case "eye.verdict":
                Verdict(a, megas);
                break;
            case "eye.red":
                // A positive Arg turns the red sky and the eye's rage on; zero or negative turns
                // both off.
                H.RedSky(e.Arg > 0);
                BossEye.Of(e.PieceId)?.Rage(e.Arg > 0);
                // Only turning red plays the eruption rumble; clearing it is silent.
                if (e.Arg > 0) Pitched("LavaEruption_01", 0, a, 1f, 0.5f, 3f);
                break;
            case "voxel.fatal":
                // Shows the glitch overlay for the move's time; it is a screen effect, so every
                // client plays it whatever its position.
                H.Overlay(OverlayKind.Glitch, seconds);
                BossAudio.Sound("Error", a, 1f, AudioDistance.Far);
                BossAudio.Sound("RadioNoise_loop", a, 0.8f, AudioDistance.Far);
                break;
            case "eye.descend":
                // The sky turns red at once and clears 2.5 s after the lightning ends.
                Run(Descend(a, seconds));
                break;
            case "warden.swing":
                Sound("SpiderCrabSnip_V", 1, 3, a, 1f);
                break;
            case "warden.heat":
                Run(Charge(e.PieceId, seconds, Fire));
                Sound("SpiderCrabSnip_V", 1, 3, a, 1f);
                break;
            case "warden.chain":
                // PieceId is the boss, Who the chained piece, and To the piece's position, which
                // the chain hooks 1.3 above.
                Run(Chain(e.PieceId, e.Who, b, seconds));
                Sound("MetallicItemImpact_V", 1, 3, b, 0.9f);
                break;
            case "warden.anvil":
                // megas sets the size of the shock rings and of the spire ring; b is where the
                // claws come down.
                Anvil(a, b, megas);
                break;
            case "warden.shell":
                // c is the colour BossFx.ColourOf gives for this PieceId.
                Run(Shell(e.PieceId, seconds, c));
                Sound("MetallicItemImpact_V", 1, 3, a, 1f);
                break;
            case "urchin.bristle":
                // Two coroutines on the same body: a quick swell of up to 12% and motes pulled in.
                Run(Throb(e.PieceId, seconds, 0.12f));
                Run(Charge(e.PieceId, seconds, Pink));
                BossAudio.Sound("Pufferfish", a, 1f, AudioDistance.Far);
                break;
            case "urchin.bloom":
                Run(Bloom(a, megas, 22, 0.35f));
                Sound("Slap_0", 1, 3, a, 1f); Sound("ItemImpactHeavy_V", 1, 3, a, 0.8f);
                break;
            case "urchin.caltrop":
                // The spikes stay for the given time and sink during its last 0.5 s.
                Run(Caltrops(a, seconds));
                Pitched("ArrowHitStone_0", 5, a, 0.8f, 1.1f);
                // The sand hit follows the stone hit by 0.08 s, so the two layer into one landing.
                BossAudio.After(0.08f, () => Pitched("ArrowHitSand_0", 5, a, 0.8f, 1f));
                break;
            case "angler.flash":
                LureFlash(a);
                break;
            case "steed.charge":
                // The overload with two points draws the gold charge lane and the ghost trail
                // behind the moving body.
                Run(Charge(e.PieceId, a, b, seconds));
                Sound("Footstep_Sand_V", 1, 5, a, 1f);
                break;
            case "steed.splash":
                WeaponFx.Emit(WeaponFx.Foam, a, 3, Vector3.up);
                WeaponFx.Emit(WeaponFx.Drops, a, 4, Vector3.up);
                // Only about one splash in four plays a sound, so a stream of hoof splashes does
                // not stack a clip per step.
                if (Random.value < 0.25f) Pitched("ItemHitWaterLight_V", 3, a, 0.6f, 0.9f);
                break;
            case "steed.rear":
                BossAudio.Sound("BoatLandCollisionMedium_V" + Random.Range(1, 4), a, 1f, AudioDistance.Far);
                BossFx.Burst(a + Vector3.up * 3f, "Gold", 24, 0.14f);
                break;
            case "steed.golden":
                // GoldenSpin has no time limit; its rings stay until the body is destroyed.
                Run(GoldenSpin(e.PieceId));
                Pitched("ShinyCreatureCaught_0", 3, a, 1f, 0.85f);
                break;
            case "steed.phantom":
                // a and b are the start and end of the phantom's run over the given time.
                Run(Phantom(e.PieceId, a, b, seconds));
                break;
            case "steed.fissure":
                Run(Fissure(a, b, seconds));
                Pitched("ItemImpactHeavy_V", 3, a, 1f, 0.6f);
                // The rumble is placed at the middle of the crack and capped at 1.6 s.
                Pitched("LavaEruption_01", 0, Vector3.Lerp(a, b, 0.5f), 0.7f, 1.3f, 1.6f);
                break;
            case "stone.rise":
                // Spires stand on a ring 1.2 units outside the move's radius, so they circle the
                // erupting area instead of filling it.
                BossVfx.Spires(Circle(a, megas + 1.2f, 9), 2.4f, Basalt, Venom, 1.2f, 0.02f);
                Erupt(a, megas, Basalt); Shake(a, 0.5f);
                Sound("ItemImpactHeavy_V", 1, 3, a, 1f);
                break;
            case "stone.spires":
                // Spires every 1.4 units along the line, jittered by up to 0.5 sideways.
                BossVfx.Spires(Line(a, b, 1.4f, 0.5f), 2.8f, Basalt, Venom, 1.8f, 0.03f);
                BossVfx.Shock(a, 4f, Venom, 0.4f);
                BossAudio.Sound("LavaEruption_01", a, 0.8f, AudioDistance.Far);
                break;
            case "stone.spines":
                // A smaller throb (8%) than the urchin's, plus venom motes drawn in for the same
                // time.
                Run(Throb(e.PieceId, seconds, 0.08f));
                Run(Charge(e.PieceId, seconds, Venom));
                Pitched("Ignite", 0, a, 0.8f, 0.55f);
                break;
            case "stone.spit":
                // A venom ball on a 4-unit arc over half a second; on landing it flashes and
                // releases gas at b.
                Run(Fly(a, b, WeaponFx.Ball, BossVfx.Glow(Venom, 2.5f), Vector3.one * 0.7f, 0.5f, 4f, Venom,
                    () => { BossVfx.Flash(b + Vector3.up * 0.3f, 1.2f, Venom, 0.2f); WeaponFx.Emit(WeaponFx.Gas, b, 4, Vector3.up); }));
                Sound("PiranhaVomit_V", 1, 3, a, 0.8f);
                break;
            case "stone.pool":
                // megas is the pool's radius.
                Run(Pool(a, megas, seconds));
                Pitched("FishSplatHard", 0, a, 1f, 0.6f);
                // The hiss is capped at 3 s even when the pool lasts longer.
                Pitched("SizzlingLoop", 0, a, 0.45f, 0.9f, Mathf.Min(seconds, 3f));
                break;
            case "stone.eyes":
                Run(Eyes(e.PieceId, seconds, Venom));
                Pitched("RadarPing", 0, a, 1f, 0.45f);
                break;
            case "stone.gaze":
                // The overload with an int takes Who as the cone's half-angle and flashes a cone
                // decal from the ground under the eye.
                Run(Gaze(a, b, e.Who));
                BossAudio.Sound("Ignite", a, 1f, AudioDistance.Far);
                break;
            case "stone.vent":
                // The vent scar lasts 0.3 s longer than the bubbling.
                Run(Vent(a, seconds));
                Pitched("SizzlingLoop", 0, a, 0.7f, 0.75f, seconds);
                break;
            case "stone.geyser":
                Run(Geyser(a, megas));
                BossAudio.Sound("LavaEruption_01", a, 0.7f, AudioDistance.Far);
                Sound("PiranhaVomit_V", 1, 3, a, 0.8f);
                break;
            case "stone.dig":
                // A fixed radius of 3 instead of megas, so every dig looks the same size.
                Erupt(a, 3f, Basalt);
                Pitched("ArrowHitSand_0", 5, a, 1f, 0.6f); Pitched("ItemImpactHeavy_V", 3, a, 0.9f, 0.55f);
                break;
            case "stone.tunnel":
                Run(Tunnel(a, b, seconds));
                break;
            case "stone.rumble":
                Shake(a, 0.3f);
                BossAudio.Sound("LavaEruption_01", a, 0.6f, AudioDistance.Far);
                break;
            case "stone.petrify":
                Run(Petrify(e.Who, a, b, seconds));
                break;
            case "steed.land":
                // The shock radius (4) and dust (radius 2, 6 puffs) are fixed, not scaled by
                // megas.
                BossVfx.Shock(a, 4f, Gold, 0.35f); BossVfx.Dust(a, 2f, 6);
                Sound("ItemImpactHeavy_V", 1, 3, a, 0.9f);
                break;
            case "koi.charge":
                Run(Charge(e.PieceId, seconds, new Color(0.7f, 0.85f, 1f)));
                // The underwater sound is capped at the charge's own length.
                Pitched("UnderwaterOnEnter_0", 2, a, 0.9f, 1.2f, seconds);
                break;
            case "kraken.dive":
                WeaponFx.Game("WaterExplosionWhite", a, Vector3.up);
                BossVfx.Shock(a, 7f, Water, 0.6f);
                BossAudio.Sound("ItemHitWaterHeavy_V1", a, 1f, AudioDistance.Far);
                break;
            case "koi.splash":
                WeaponFx.Game("WaterExplosionWhite", a, Vector3.up);
                // A VFXManager exception is caught and dropped so the shock, debris, foam and
                // shake below still play.
                try { VFXManager.Play("WaterExplosion", a); } catch { }
                BossVfx.Shock(a, megas * 2f, Water, 0.6f);
                BossVfx.Debris(a, 12, Sand, 7f, 0.25f);
                // Three foam particles at each of sixteen points on a ring at the splash's radius.
                Ring(a, megas, WeaponFx.Foam, 3);
                Shake(a, 0.6f);
                BossAudio.Sound("WhaleLanding_0" + Random.Range(1, 4), a, 1f, AudioDistance.Far);
                break;
            case "koi.dragon":
                // Four lightning strikes, then the body is dressed in its dragon form.
                Run(Dragon(e.PieceId, seconds));
                break;
            case "koi.breath":
                // Who is the half-angle of the fire cone in degrees.
                Run(Breath(a, b, seconds, e.Who));
                BossAudio.Sound("Ignite", a, 0.8f, AudioDistance.Far);
                break;
            case "koi.jet":
                // Who is the sweep in degrees to each side.
                Run(Jet(a, b, seconds, e.Who));
                BossAudio.Sound("ItemHitWaterHeavy_V2", a, 1f, AudioDistance.Far);
                break;
            case "koi.flame":
                Run(FlameLine(a, b, seconds));
                BossAudio.Sound("Ignite", a, 0.9f, AudioDistance.Far);
                BossAudio.Sound("LavaEruption_01", b, 0.5f, AudioDistance.Far);
                break;
            case "koi.burn":
                Run(Burning(a, seconds));
                Pitched("Ignite", 0, a, 0.8f, 0.8f);
                Pitched("FireLoop", 0, a, 0.5f, 1f, Mathf.Min(seconds, 2.5f));
                break;
            case "koi.drop":
                Pitched("PickupWhoosh", 0, a + Vector3.up * 12f, 0.8f, 0.5f);
                // The drop starts 30 units above the target with up to 3 units of scatter in any
                // direction and falls straight (arc 0) over 0.6 s.
                Run(Fly(a + Vector3.up * 30f + (Vector3)(Random.insideUnitSphere * 3f), a, WeaponFx.Ball,
                    WeaponFx.Water("BossDrop", new Color(0.55f, 0.8f, 1f, 0.85f)), Vector3.one * 1.3f, 0.6f,
                    0f, Water, () =>
                    {
                        WeaponFx.Game("WaterSplashWhite", a, Vector3.up); WeaponFx.Emit(WeaponFx.Drops, a, 12, Vector3.up);
                        BossVfx.Shock(a, 3f, Water, 0.35f); Pitched("ItemHitWaterHeavy_V", 3, a, 1f, 1f);
                    }));
                break;
            case "koi.call":
                Sound("ItemHitWaterLight_V", 1, 3, a, 1f);
                Run(Charge(e.PieceId, seconds, Water));
                break;
            case "kraken.ink":
                // megas is the radius of the ink; a local player standing within it is inked once.
                Run(Ink(a, megas, seconds));
                break;
            case "koi.gate":
                // The gate faces away from the island centre and stays for the given time.
                Run(Gate(a, seconds));
                break;
            case "sky.fall":
                BossAudio.Sound("AlbatrossScreamTakeDamage", a, 1f, AudioDistance.Far);
                // Smoke follows the falling body for 0.8 s or until it is gone.
                Run(Smoke(e.PieceId, 0.8f));
                break;
            case "sky.pass":
                BossAudio.Sound("PunchSwoosh", a, 1f, AudioDistance.Far);
                Shake(a, 0.3f);
                BossVfx.Shock(a, 6f, Color.white, 0.4f);
                break;
            case "sky.bomb":
                Explode(a, 2.6f);
                break;
            case "sky.boom":
                // Ring stations spread along a to b over the given time, with the boom at the
                // midpoint after the last one.
                Run(Boom(a, b, seconds));
                break;
            case "sky.ring":
                // Arg here is hundredths, not milliseconds: Arg = 400 gives an inner radius of 4,
                // and megas is the outer radius.
                SonicRing(a, e.Arg / 100f, megas);
                break;
            case "sky.call":
                Sound("Seagull_V", 1, 11, a, 1f);
                break;
            case "eye.spears":
                // Only a sound: each spear then comes as its own eye.spear event.
                BossAudio.Sound("BowCharge", a, 1f, AudioDistance.Far);
                break;
            case "eye.spear":
                Pitched("PickupWhoosh", 0, a + Vector3.up * 14f, 0.8f, 0.5f);
                // Same fall as the absorber's spear but from 35 units, with up to 4 units of flat
                // scatter and a larger shard.
                Run(Fly(a + Vector3.up * 35f + (Vector3)(VecExt.Flat(Random.insideUnitSphere) * 4f), a,
                    BossVfx.Shard, BossVfx.Glow(Blood, 4f), new Vector3(0.9f, 3f, 0.9f), 0.55f, 0f, Blood,
                    () => { BossVfx.Impact(a, 1.6f, Blood, Basalt, true);
                        Pitched("ArrowHitStone_0", 5, a, 1f, 0.7f); Pitched("ItemImpactHeavy_V", 3, a, 0.9f, 0.7f); }, upright: true));
                break;
            case "eye.pupil":
                (BossEye.Of(e.PieceId))?.Flare(seconds);
                Run(SecondPupil(e.PieceId, seconds + 0.3f));
                BossAudio.Sound("LavaWhaleNoise_0" + Random.Range(1, 5), a, 1f, AudioDistance.Far);
                break;
            case "eye.echo":
                BossVfx.Impact(a, megas, Shadow, new Color(0.1f, 0.05f, 0.1f), true);
                WeaponFx.Game("BlackConfetti", a, Vector3.up);
                Sound("ItemImpactHeavy_V", 1, 3, a, 0.8f);
                break;
            case "eye.echoLane":
                Run(Streak(a, b, 0.5f, Shadow, 1.6f));
                BossVfx.Impact(b, 2f, Shadow, new Color(0.1f, 0.05f, 0.1f), true);
                Pitched("PunchSwoosh", 0, a, 1f, 0.5f);
                Pitched("ItemImpactHeavy_V", 3, b, 0.9f, 0.6f);
                break;
            case "eye.echoCone":
                Run(SweepFx(a, b, e.Who, Shadow));
                break;
            case "eye.beam":
                // One beam from the pupil; Who is the sweep in degrees to each side.
                Run(Gaze(e.PieceId, a, b, seconds, e.Who, pupils: false));
                break;
            case "eye.twin":
                (BossEye.Of(e.PieceId))?.Flare(seconds);
                Run(SecondPupil(e.PieceId, seconds));
                Run(Gaze(e.PieceId, a, b, seconds, e.Who, pupils: true));
                break;
            case "eye.judgment":
                // megas is the field radius for the lightning, raised to at least 12 inside
                // Judgment.
                Run(Judgment(e.PieceId, a, b, seconds, megas));
                break;
            case "voxel.select":
                // megas is the half-width of the square and seconds its blink time.
                Run(Selection(a, b, megas, seconds));
                Pitched("Select", 0, a, 1f, 0.8f); Pitched("TypingClick", 3, a, 0.8f, 1f);
                break;
            case "voxel.delete":
                Run(Pixelate(a, b, megas));
                BossVfx.Flash(a + Vector3.up, megas, Blood, 0.25f);
                BossAudio.Sound("Error", a, 1f, AudioDistance.Far);
                break;
            case "voxel.load":
                Run(Load(a, seconds));
                break;
            case "voxel.out":
                Cubes(a, 50, inward: false);
                BossAudio.Sound("Error", a, 0.6f, AudioDistance.Far);
                break;
            case "voxel.in":
                Cubes(a, 50, inward: true);
                BossVfx.Flash(a, 2f, Pixel, 0.2f);
                BossAudio.Sound("TypingClick" + Random.Range(1, 4), a, 1f, AudioDistance.Far);
                break;
            case "voxel.tile":
                Run(Tile(a, b, megas, seconds));
                BossAudio.Sound("Error", a, 0.6f, AudioDistance.Far);
                break;
            case "voxel.copy":
                // The words stay 0.8 s longer than the move so they can be read after it ends.
                Run(Words(a, "Ctrl+C  Ctrl+V", Pixel, seconds + 0.8f));
                BossAudio.Sound("Typing" + Random.Range(1, 4), a, 1f, AudioDistance.Far);
                break;
            case "voxel.undo":
                Run(Words(a + Vector3.up * 6f, "Ctrl+Z", new Color(0.4f, 0.8f, 1f), seconds));
                // Motes circle the body backwards while the Ctrl+Z text floats 6 above.
                Run(Rewind(e.PieceId, seconds));
                Pitched("Typing", 3, a, 1f, 1f);
                // Three key sounds at 0, 0.12 and 0.25 s make one undo stroke.
                BossAudio.After(0.12f, () => Pitched("Typing", 3, a, 1f, 1f));
                BossAudio.After(0.25f, () => Pitched("Back", 0, a, 1f, 0.8f));
                break;
            case "voxel.restored":
                // More motes (70) than voxel.in, drawn inward, plus a blue flash.
                Cubes(a, 70, inward: true);
                BossVfx.Flash(a, 3f, new Color(0.4f, 0.8f, 1f), 0.3f);
                BossAudio.Sound("QuestFinished", a, 0.7f, AudioDistance.Far);
                break;
            case "voxel.bolt":
                Pitched("Error", 0, a, 0.6f, 1.5f);
                // The colour is picked once per bolt, so its glow is either all pixel green or all
                // pink.
                Run(Fly(a, b, WeaponFx.Cube, BossVfx.Glow(Random.value < 0.5f ? Pixel : Pink, 4f), Vector3.one * 0.5f,
                    0.35f, 1.2f, Pixel, () => { Cubes(b, 14, false); BossVfx.Shock(b, 2.5f, Pixel, 0.3f);
                        Pitched("Error", 0, b, 0.8f, 0.8f); Pitched("ItemImpactLight_V", 3, b, 0.8f, 1f); }));
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Every coroutine runs on the host of the latest event, and stopping that host stops all of
    /// them.
    /// </summary>
    static void Run(IEnumerator e) => H.StartCoroutine(e);
    /// <summary>
    /// Picks one numbered clip of the prefix in min to max through BossAudio at far range; whether
    /// max itself is included is decided there.
    /// </summary>
    static void Sound(string prefix, int min, int max, Vector3 at, float vol) => BossAudio.SoundRandom(prefix, min, max, at, vol, AudioDistance.Far);
    static void Sound(string clip, Vector3 at) => BossAudio.Sound(clip, at, 1f, AudioDistance.Far);
    /// <summary>
    /// max defaults to 0 and is passed through unchanged; the callers give a duration there for
    /// looping clips.
    /// </summary>
    static void Pitched(string prefix, int n, Vector3 at, float vol, float pitch, float max = 0f) => BossAudio.Pitched(prefix, n, at, vol, pitch, max);

    /// <summary>
    /// Shakes only the local player's camera, with a strength scaled by 900: 0.3 gives 270, 1 gives
    /// 900.
    /// </summary>
    internal static void Shake(Vector3 at, float amount)
    {
        var p = Player.LocalPlayer;
        // Skips the shake when there is no local player, no transform or no screen shake
        // component, so a dedicated host or loading screen plays nothing.
        if (!p || !p.Transform || !p.ScreenShake) return;
        // Any exception from the shake is swallowed so the rest of the effect still plays.
        try { p.ScreenShake.ShakeAt(at, 2, 900f * amount, 8f, 45f); } catch { }
    }
    /// <summary>
    /// Sixteen points 22.5 degrees apart on a circle. The 0.2 in the vector is scaled by radius
    /// too, so the ring floats 0.2 * radius up: 1 unit for a radius of 5.
    /// </summary>
    static void Ring(Vector3 at, float radius, ParticleSystem ps, int each)
    {
        for (var i = 0; i < 16; i++)
        {
            var a = i * Mathf.PI / 8;
            WeaponFx.Emit(ps, at + new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)) * radius, each, Vector3.up);
        }
    }
    static void Erupt(Vector3 at, float radius, Color rock)
    {
        // The shock reaches 2.2 times the radius and uses a slightly brighter rock colour; the
        // debris count is fixed at 18.
        BossVfx.Shock(at, radius * 2.2f, rock * 1.1f, 0.5f);
        BossVfx.Debris(at, 18, rock, 6f, 0.3f);
        BossVfx.Dust(at, radius, 14);
    }

    /// <summary>The game's own explosion burst with an impact, a boom and a shake on top.</summary>
    static void Explode(Vector3 at, float r)
    {
        // Only r above 3 switches to the big explosion; both callers here pass 2.6, so they get
        // the small one.
        WeaponFx.Game(r > 3f ? "BigExplosion" : "SmallExplosion", at + Vector3.up * 0.3f, Vector3.up);
        BossVfx.Impact(at, r, Fire, Basalt, true);
        BossAudio.Sound("Explosion", at, 0.8f, AudioDistance.Far);
        Shake(at, 0.3f);
    }

    /// <summary>Points scattered roughly evenly around a centre.</summary>
    static List<Vector3> Circle(Vector3 c, float r, int n) => Enumerable.Range(0, n)
        .Select(i => c + Quaternion.Euler(0f, i * 360f / n + Random.Range(-8f, 8f), 0f) * Vector3.forward * r * Random.Range(0.85f, 1.1f)).ToList();

    /// <summary>
    /// Points along the flat path from a toward b every step units, starting 1.2 in so none land on
    /// the caster, each shifted sideways by up to jitter. With a distance of 5 and a step of 1.2
    /// this gives 1.2, 2.4, 3.6 and 4.8, and a distance under 1.2 gives an empty list.
    /// </summary>
    static List<Vector3> Line(Vector3 a, Vector3 b, float step, float jitter)
    {
        var pts = new List<Vector3>();
        // Both length and direction are flattened, so height differences never stretch the line or
        // tilt it.
        var dist = VecExt.Flat(b - a).magnitude;
        var dir = VecExt.Flat(b - a).normalized;
        var side = Vector3.Cross(Vector3.up, dir);
        for (var t = 1.2f; t < dist; t += step) pts.Add(a + dir * t + side * Random.Range(-jitter, jitter));
        return pts;
    }

    /// <summary>
    /// Moves a mesh piece from 'from' to 'to' over 'seconds', arcing by 'height', with a glowing
    /// tail of its last six positions. Afterwards it destroys the piece and the tail and calls
    /// land. Callers start it through Run or wait on it, as Lantern does.
    /// </summary>
    static IEnumerator Fly(Vector3 from, Vector3 to, Mesh mesh, Material mat, Vector3 scale, float seconds, float height, Color tail,
        System.Action land, bool upright = false)
    {
        var t = WeaponFx.Piece(mesh, mat);
        t.localScale = scale;
        // Tail width starts at 0.25 and is rescaled each frame by the piece's x scale.
        var line = WeaponFx.Line("BossTail", BossVfx.Glow(tail, 2f), 0.25f);
        line.positionCount = 6;
        var trail = new Queue<Vector3>();
        var last = from;
        // The flight also ends early if the piece is destroyed elsewhere; land is still called.
        for (var s = 0f; s < seconds && t; s += Time.deltaTime)
        {
            var f = s / seconds;
            // 4f(1 - f) is 0 at both ends and 1 at f = 0.5, so height is the apex above the
            // straight path: a height of 4 puts the piece 4 units up halfway.
            var at = Vector3.Lerp(from, to, f) + Vector3.up * height * 4 * f * (1 - f);
            t.position = at;
            // Upright pieces point their local up back along the path (from the new position
            // toward the last) and spin 400 degrees per second about it; with no movement they
            // stay vertical.
            if (upright) t.rotation = Quaternion.FromToRotation(Vector3.up, (last - at).sqrMagnitude > 1e-6f ? (last - at).normalized : Vector3.up) * Quaternion.Euler(0f, s * 400f, 0f);
            else if ((at - last).sqrMagnitude > 1e-6f) t.rotation = Quaternion.LookRotation(at - last);
            trail.Enqueue(at);
            while (trail.Count > 6) trail.Dequeue();
            var pts = trail.ToArray();
            // The count is reset each frame, so early frames with fewer than six points draw no
            // stale vertices.
            line.positionCount = pts.Length;
            line.SetPositions(pts);
            line.widthMultiplier = 0.25f * scale.x;
            last = at;
            yield return null;
        }
        if (t) Object.Destroy(t.gameObject);
        if (line) Object.Destroy(line.gameObject);
        // land runs after the cleanup, so an impact it spawns does not overlap the flying piece.
        land?.Invoke();
    }

    /// <summary>A line of colour drawn over time, then pulled in from its start.</summary>
    static IEnumerator Streak(Vector3 a, Vector3 b, float seconds, Color c, float width = 0.9f)
    {
        // The line is lifted 0.6 units so it clears the ground; the absorber's warden chain lowers
        // its points first to make up for this.
        var line = WeaponFx.Line("BossStreak", BossVfx.Glow(c, 3f), width);
        line.positionCount = 2;
        a += Vector3.up * 0.6f; b += Vector3.up * 0.6f;
        for (var t = 0f; t < seconds + 0.4f && line; t += Time.deltaTime)
        {
            // The tail stays at a until 'seconds' have passed, then catches up over 0.4 s; with
            // seconds = 0.3, at t = 0.5 the tail is halfway to b.
            line.SetPosition(0, Vector3.Lerp(a, b, Mathf.Clamp01((t - seconds) / 0.4f)));
            // The head reaches b at 'seconds'; the 0.05 floor keeps a zero time from dividing by
            // zero and makes the line appear in one frame.
            line.SetPosition(1, Vector3.Lerp(a, b, Mathf.Clamp01(t / Mathf.Max(0.05f, seconds))));
            yield return null;
        }
        if (line) Object.Destroy(line.gameObject);
    }

    /// <summary>
    /// Swells and shrinks the body by up to 'amount' times its scale using |sin(14t)|, about 4.5
    /// pulses per second, then puts back the scale read at the start.
    /// </summary>
    static IEnumerator Throb(int id, float seconds, float amount)
    {
        var body = BossFx.BodyOf(id);
        // Nothing to animate without a body; the yield break ends the coroutine at once.
        if (!body) yield break;
        var s0 = body.localScale;
        for (var t = 0f; t < seconds && body; t += Time.deltaTime)
        {
            body.localScale = s0 * (1 + amount * Mathf.Abs(Mathf.Sin(t * 14f)));
            yield return null;
        }
        // Skipped if the body was destroyed meanwhile, since there is nothing left to restore.
        if (body) body.localScale = s0;
    }

    /// <summary>
    /// Pulls three motes every 0.05 s toward the centre of the body's world bounds, each starting 3
    /// to 6 units out, until the time runs out or the body is gone.
    /// </summary>
    static IEnumerator Charge(int id, float seconds, Color c)
    {
        var body = BossFx.BodyOf(id);
        var ps = BossVfx.Sparks(c);
        // t advances by 0.05 per tick rather than by real time, and each wait is at least 0.05 s,
        // so the effect lasts at least 'seconds'.
        for (var t = 0f; t < seconds && body; t += 0.05f)
        {
            // The bounds are read every tick, so the motes follow the body as it moves or changes
            // shape.
            var centre = BossLooks.WorldBounds(body).center;
            for (var i = 0; i < 3; i++)
            {
                var at = centre + Random.onUnitSphere * Random.Range(3f, 6f);
                WeaponFx.Emit(ps, at, 1, centre - at, null, 0.14f, (centre - at) * 2.2f, 0.45f);
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>A trail of <paramref name="each"/> particles every twentieth of a second while the given body is alive.</summary>
    static IEnumerator Trail(int id, float seconds, ParticleSystem ps, int each)
    {
        var body = BossFx.BodyOf(id);
        float t = 0f;
        while (t < seconds && body)
        {
            // Particles come from ground height under the body plus 0.3, scattered within 1.5
            // units, so a body high above the ground still trails at the surface.
            WeaponFx.Emit(ps, new Vector3(body.position.x, BossFx.Ground(body.position) + 0.3f, body.position.z)
                + Random.insideUnitSphere * 1.5f, each, Vector3.up);
            yield return new WaitForSeconds(0.05f);
            t += 0.05f;
        }
    }

    /// <summary>Two glowing eyes and a light that open on the front of the body.</summary>
    static IEnumerator Eyes(int id, float seconds, Color c)
    {
        // Draws two glowing balls and a point light on the front of the body, recomputing their
        // place from its bounds every frame so they follow it.
        var body = BossFx.BodyOf(id);
        if (!body) yield break;
        var light = new GameObject("BossEyes").AddComponent<Light>();
        light.type = LightType.Point; light.color = c; light.range = 14f; light.shadows = LightShadows.None;
        var l = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(c, 8f));
        var r = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(c, 8f));
        for (var t = 0f; t < seconds && body; t += Time.deltaTime)
        {
            var b = BossLooks.WorldBounds(body);
            var forward = ((Vector3)VecExt.Flat(body.forward)).normalized;
            var side = Vector3.Cross(Vector3.up, forward);
            // The middle sits on the front face, 0.8 of the larger horizontal extent along the
            // flat forward and 0.3 of the half-height up.
            var middle = b.center + forward * Mathf.Max(b.extents.x, b.extents.z) * 0.8f + Vector3.up * b.extents.y * 0.3f;
            // grow reaches 0.85 at 60% of the time; with seconds = 2, at t = 0.6 it is 0.25 + 0.6
            // * 0.5 = 0.55.
            var grow = 0.25f + 0.6f * Mathf.Clamp01(t / (seconds * 0.6f));
            var pulse = grow * (1f + 0.15f * Mathf.Sin(t * 30f));
            // The light brightens to full intensity 4 over the same 60% of the time.
            light.transform.position = middle; light.intensity = 4f * Mathf.Clamp01(t / (seconds * 0.6f));
            // The eyes sit a quarter of the x extent to each side, at least 0.4, so small bodies
            // still show two separate eyes.
            l.position = middle + side * Mathf.Max(0.4f, b.extents.x * 0.25f); l.localScale = Vector3.one * pulse;
            r.position = middle - side * Mathf.Max(0.4f, b.extents.x * 0.25f); r.localScale = Vector3.one * pulse;
            yield return null;
        }
        Object.Destroy(light.gameObject);
        if (l) Object.Destroy(l.gameObject);
        if (r) Object.Destroy(r.gameObject);
    }

    /// <summary>A still copy of a body's visible meshes &#8212; on the given material, or on its own ones when none is given.</summary>
    static Transform Ghost(Transform body, Material mat)
    {
        // Builds a still snapshot of every visible mesh under the body as a new object tree at the
        // same pose; the caller owns the result and must destroy it.
        var ghost = new GameObject("BossGhost").transform;
        ghost.SetPositionAndRotation(body.position, body.rotation);
        foreach (var r in body.GetComponentsInChildren<Renderer>())
        {
            // Disabled, force-hidden, particle and line renderers are skipped, since they have no
            // mesh to copy.
            if (!r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer || r is LineRenderer) continue;
            Mesh mesh = null;
            // Skinned meshes are baked into a new mesh at their current pose; plain renderers
            // reuse their shared mesh.
            if (r is SkinnedMeshRenderer sk) { mesh = new Mesh(); sk.BakeMesh(mesh); }
            else if (r.GetComponent<MeshFilter>() is { } mf) mesh = mf.sharedMesh;
            // Renderers with neither a skinned mesh nor a MeshFilter mesh are left out.
            if (!mesh) continue;
            var part = new GameObject("Part", typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
            // Baked parts get unit scale and plain parts take the renderer's lossy scale; the
            // parent is set with world position kept, so the ghost root's transform does not
            // change them.
            part.transform.localScale = r is SkinnedMeshRenderer ? Vector3.one : r.transform.lossyScale;
            part.transform.SetParent(ghost, true);
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = part.GetComponent<MeshRenderer>();
            // A given material is repeated once per submesh. With none given, each original
            // material is kept unless it is missing, has no shader, is unsupported or uses the
            // internal error shader; those are replaced by solid iron.
            mr.sharedMaterials = mat
                ? Enumerable.Repeat(mat, mesh.subMeshCount).ToArray()
                : r.sharedMaterials.Select(m => m && m.shader && m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader"
                    ? m : BossVfx.Solid(Iron)).ToArray();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // DropMesh is attached only to parts whose mesh was baked here; meshes shared from
            // MeshFilters get nothing attached.
            if (r is SkinnedMeshRenderer) part.AddComponent<BossFx.DropMesh>().Mesh = mesh;
        }
        return ghost;
    }

    /// <summary>
    /// The time each piece was last freed. Entries are only overwritten, never removed, so holders
    /// compare against the moment they started.
    /// </summary>
    static readonly Dictionary<int, float> Freed = new();
    /// <summary>Marks a piece as freed, so a chain or stone still holding it lets go.</summary>
    public static void Free(int pieceId) => Freed[pieceId] = Time.time;
    /// <summary>
    /// True only for a free at or after 'since', so an old free from an earlier hold never releases
    /// a newer chain or stone.
    /// </summary>
    static bool FreedSince(int pieceId, float since) => Freed.TryGetValue(pieceId, out var at) && at >= since;

    /// <summary>A chain of iron links from the boss to a piece, locked on until the time runs out or the piece is freed.</summary>
    static IEnumerator Chain(int bossId, int pieceId, Vector3 to, float seconds)
    {
        // The boss body is read once; if it is destroyed later the chain swings its start to the
        // piece position.
        var body = BossFx.BodyOf(bossId);
        var iron = BossVfx.Solid(Iron);
        var links = new List<Transform>();
        // Sixteen links, all starting at zero scale so they appear one by one as the chain
        // unrolls.
        const int n = 16;
        for (var i = 0; i < n; i++) { var l = WeaponFx.Piece(BossVfx.Link, iron); l.localScale = Vector3.zero; links.Add(l); }
        var lockRing = WeaponFx.Piece(BossVfx.Link, BossVfx.Glow(Fire, 3f)); lockRing.localScale = Vector3.zero;
        var top = to + Vector3.up * 1.3f;
        var locked = false;
        var began = Time.time;
        // The chain holds until 'seconds' run out or the piece is freed after the chain began;
        // either way it then breaks apart below.
        for (var t = 0f; t < seconds && !FreedSince(pieceId, began); t += Time.deltaTime)
        {
            var src = body ? body.position + Vector3.up * 1.2f : to;
            // The chain unrolls over 0.3 s: at t = 0.15, links 0 to 7 are shown.
            var unroll = Mathf.Clamp01(t / 0.3f) * n;
            for (var i = 0; i < n; i++)
            {
                var f = (i + 0.5f) / n;
                // The sag is sin(f * pi) times 1.4 plus a small wobble, deepest at the middle link
                // and zero at both ends.
                var at = Vector3.Lerp(src, top, f) + Vector3.down * Mathf.Sin(f * Mathf.PI) * (1.4f + 0.15f * Mathf.Sin(t * 2f + i * 0.4f));
                // ahead is the next link's place without the wobble, used only to aim each link
                // along the chain.
                var ahead = Vector3.Lerp(src, top, f + 1f / n) + Vector3.down * Mathf.Sin((f + 1f / n) * Mathf.PI) * 1.4f;
                links[i].position = at;
                // Every second link gets an extra 90 degree roll so neighbouring links interlock.
                links[i].rotation = Quaternion.LookRotation((ahead - at).sqrMagnitude > 1e-6f ? ahead - at : Vector3.forward)
                    * Quaternion.Euler(0f, 0f, i % 2 == 0 ? 0f : 90f) * Quaternion.Euler(90f, 0f, 0f);
                links[i].localScale = i < unroll ? Vector3.one * 0.38f : Vector3.zero;
            }
            // The lock fires once, at 0.3 s, which is when the last link appears.
            if (t >= 0.3f && !locked)
            {
                locked = true;
                BossVfx.Flash(top, 1.2f, Fire, 0.2f); BossFx.Burst(top, "Orange", 24, 0.1f);
                BossAudio.SoundRandom("MetallicItemImpact_V", 1, 3, top, 1f, AudioDistance.Medium);
            }
            if (locked)
            {
                lockRing.position = top + Vector3.up * 0.2f;
                lockRing.rotation = Quaternion.Euler(0f, t * 60f, 0f);
                lockRing.localScale = Vector3.one * (1.6f + 0.08f * Mathf.Sin(t * 8f));
            }
            yield return null;
        }
        BossFx.Burst(top, "Orange", 20, 0.1f);
        BossVfx.Debris(top, 8, Iron, 4f, 0.15f);
        BossAudio.SoundRandom("MetallicItemImpact_V", 1, 3, top, 0.8f, AudioDistance.Medium);
        // The links fall faster over time (9 * t per second) and shrink by 3% each frame, so the
        // shrink depends on frame rate.
        for (var t = 0f; t < 0.6f; t += Time.deltaTime)
        {
            foreach (var l in links) if (l) { l.position += Vector3.down * 9f * t * Time.deltaTime; l.localScale *= 0.97f; }
            yield return null;
        }
        foreach (var l in links) if (l) Object.Destroy(l.gameObject);
        if (lockRing) Object.Destroy(lockRing.gameObject);
    }

    /// <summary>
    /// Covers the body with a pulsing translucent dome and sets the metallic value of its materials
    /// to 1 for the time, then restores them and shatters the dome.
    /// </summary>
    static IEnumerator Shell(int id, float seconds, Color c)
    {
        var body = BossFx.BodyOf(id);
        if (!body) yield break;
        var dome = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Wash(new Color(1f, 0.6f, 0.2f, 0.22f)));
        // The dome's own material is read here so its colour can pulse, and it is destroyed at the
        // end.
        var mat = dome.GetComponent<MeshRenderer>().sharedMaterial;
        // Reading Renderer.materials gives each renderer its own material instances, so the
        // metallic change does not reach other objects that share the material.
        var mats = body.GetComponentsInChildren<Renderer>().Where(r => r is not ParticleSystemRenderer)
            .SelectMany(r => r.materials).Where(m => m.HasProperty("_MetallicMetallicness")).ToList();
        // The old values are stored in the same order as mats, so the restore below pairs each
        // material with its own value.
        var was = mats.Select(m => m.GetFloat("_MetallicMetallicness")).ToList();
        foreach (var m in mats) m.SetFloat("_MetallicMetallicness", 1f);
        for (var t = 0f; t < seconds && body; t += Time.deltaTime)
        {
            var b = BossLooks.WorldBounds(body);
            dome.position = b.center;
            // The dome is 1.25 times the bounds with a 3% pulse, so it stays clear of the body
            // however the body moves.
            dome.localScale = b.size * 1.25f * (1f + 0.03f * Mathf.Sin(t * 6f));
            mat.color = new Color(1f, 0.6f, 0.2f, 0.16f + 0.08f * Mathf.Sin(t * 6f));
            if (Random.value < 0.15f) BossFx.Burst(b.center + Random.onUnitSphere * b.extents.magnitude, "Orange", 2, 0.08f);
            yield return null;
        }
        // Restored by index; materials destroyed meanwhile are skipped.
        for (var i = 0; i < mats.Count; i++) if (mats[i]) mats[i].SetFloat("_MetallicMetallicness", was[i]);
        if (dome)
        {
            BossVfx.Debris(dome.position, 16, new Color(1f, 0.6f, 0.25f), 6f, 0.2f);
            Object.Destroy(dome.gameObject);
        }
        Object.Destroy(mat);
    }

    /// <summary>
    /// The anvil blow: 'at' is the centre of the area, 'claws' the point of contact, and r is
    /// megas. The shocks reach 1.1 r and 0.75 r, and the iron spires stand on a ring of 0.8 r.
    /// </summary>
    static void Anvil(Vector3 at, Vector3 claws, float r)
    {
        BossVfx.Impact(claws, 2.4f, Fire, Sand, true);
        BossVfx.Shock(at, r * 1.1f, Fire, 0.55f, 0.85f); BossVfx.Shock(at, r * 0.75f, Sand, 0.45f);
        BossVfx.Spires(Circle(at, r * 0.8f, 10), 1.4f, Iron, Fire, 0.6f, 0f);
        BossFx.Burst(claws + Vector3.up * 0.8f, "Orange", 50, 0.16f);
        BossVfx.Dust(at, r * 0.8f, 14);
        Shake(at, 0.7f);
        Sound("MetallicItemImpact_V", 1, 3, claws, 1f); Sound("ItemImpactHeavy_V", 1, 3, at, 1f);
    }

    /// <summary>
    /// Leaves dust and pink motes under the rolling body every 0.05 s, and a scar with debris every
    /// 2.5 units it travels.
    /// </summary>
    static IEnumerator Roll(int id, float seconds)
    {
        var body = BossFx.BodyOf(id);
        // Starts at the world origin, so the first tick already leaves a scar unless the body is
        // within 2.5 units of it.
        Vector3 lastMark = Vector3.zero;
        for (var t = 0f; t < seconds && body; t += 0.05f)
        {
            var at = new Vector3(body.position.x, BossFx.Ground(body.position), body.position.z);
            BossVfx.Dust(at, 1.5f, 2);
            if (Random.value < 0.6f) BossFx.Burst(at + Vector3.up * 0.5f, "Pink", 2, 0.1f);
            // 6.25 is 2.5 squared, so the squared distance check needs no square root.
            if ((at - lastMark).sqrMagnitude > 6.25f)
            {
                lastMark = at;
                BossVfx.Scar(at, 1.8f, Pink, 4f);
                BossVfx.Debris(at, 3, Sand, 4f, 0.2f);
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>
    /// Plants four violet spikes with glowing tips within 0.8 units of the point, leaning up to 35
    /// degrees, and sinks them during the last half second.
    /// </summary>
    static IEnumerator Caltrops(Vector3 at, float seconds)
    {
        var spikes = new List<Transform>();
        for (var i = 0; i < 4; i++)
        {
            var s = WeaponFx.Piece(BossVfx.Spike, BossVfx.Solid(Violet));
            // The bulb is a child of the spike at local z = 1, the tip along the spike's forward
            // axis, so it moves and sinks with the spike.
            var bulb = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(Pink, 4f), s);
            bulb.localPosition = new Vector3(0f, 0f, 1f); bulb.localScale = Vector3.one * 0.18f;
            var at2 = at + VecExt.Flat(Random.insideUnitSphere) * 0.8f;
            // Spikes sit 0.15 below the ground so their bases are hidden.
            at2.y = BossFx.Ground(at2) - 0.15f;
            s.position = at2;
            s.rotation = Quaternion.LookRotation(Quaternion.Euler(Random.Range(-35f, 35f), Random.value * 360f, 0f) * Vector3.up);
            s.localScale = new Vector3(1.6f, 1.6f, 1.1f);
            spikes.Add(s);
        }
        // With a time under 0.5 s there is no hold and the sinking starts at once.
        yield return new WaitForSeconds(Mathf.Max(0f, seconds - 0.5f));
        for (var t = 0f; t < 0.5f; t += Time.deltaTime)
        {
            // Two units per second for 0.5 s, so each spike drops about 1 unit before it is
            // removed.
            foreach (var s in spikes) if (s) s.position += Vector3.down * Time.deltaTime * 2f;
            yield return null;
        }
        foreach (var s in spikes) if (s) Object.Destroy(s.gameObject);
    }

    /// <summary>
    /// One lamp and light per angler, keyed by boss id; made by Lure, moved and finally removed by
    /// Follow.
    /// </summary>
    static readonly Dictionary<int, (Transform lamp, Light light)> Lanterns = new();
    /// <summary>
    /// The bulb's offset in the space of the rig's lure joint.
    /// </summary>
    static readonly Vector3 LureBulb = new(0f, -0.42f, 0.02f);

    /// <summary>The angler's lure swells and brightens over the wind-up; the lamp is made once per boss and kept.</summary>
    static IEnumerator Lure(int id, float seconds)
    {
        var body = BossFx.BodyOf(id);
        if (!body) yield break;
        // The lamp is made on first use, or again when the old lamp was destroyed; Follow starts
        // only then, so each lamp has one follower.
        if (!Lanterns.TryGetValue(id, out var lantern) || !lantern.lamp)
        {
            var l = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(Cyan, 7f));
            var light = new GameObject("BossLanternLight").AddComponent<Light>();
            light.type = LightType.Point; light.color = Cyan; light.shadows = LightShadows.None;
            light.transform.SetParent(l, false);
            // The light is a child of the lamp, so it moves with it and goes when the lamp is
            // destroyed.
            Lanterns[id] = lantern = (l, light);
            H.StartCoroutine(Follow(id, body));
        }
        var motes = BossVfx.Sparks(Cyan);
        for (var t = 0f; t < seconds && lantern.lamp; t += Time.deltaTime)
        {
            var grow = t / seconds;
            // Scale grows with the square of progress: at half time it is 0.6 + 1.6 * 0.25 = 1.0,
            // with a 6% flicker on top.
            lantern.lamp.localScale = Vector3.one * (0.6f + 1.6f * grow * grow) * (1 + 0.06f * Mathf.Sin(t * 25f));
            // Intensity goes from 2 to 8 and range from 14 to 38 over the wind-up.
            lantern.light.intensity = 2f + 6f * grow; lantern.light.range = 14f + 24f * grow;
            if (Random.value < 0.6f)
            {
                var src = lantern.lamp.position + Random.onUnitSphere * 5f;
                WeaponFx.Emit(motes, src, 1, lantern.lamp.position - src, null, 0.12f, (lantern.lamp.position - src) * 2.5f, 0.4f);
            }
            yield return null;
        }
        // After the wind-up the lamp settles to a resting size and brightness a little above its
        // starting values.
        if (lantern.lamp) { lantern.lamp.localScale = Vector3.one * 0.6f; lantern.light.intensity = 2.5f; lantern.light.range = 16f; }
    }

    /// <summary>Keeps the lamp on the rig's lure joint, or in front of and above the body when there is none, for as long as
    /// the body lives; then removes it.</summary>
    static IEnumerator Follow(int id, Transform body)
    {
        // The lure joint is looked up once; when the rig has one, the lamp follows that joint for
        // the rest of the body's life.
        var lure = body ? body.GetComponent<BossRig>()?["Lure"]?.T : null;
        // The loop ends when the body is gone, the entry is removed, or the lamp is destroyed.
        while (body && Lanterns.TryGetValue(id, out var lantern) && lantern.lamp)
        {
            if (lure) lantern.lamp.position = lure.TransformPoint(LureBulb);
            else
            {
                var b = BossLooks.WorldBounds(body);
                // Without a lure joint the lamp hangs in front of the body's bounds at 0.95 of the
                // larger horizontal extent and just above its top.
                lantern.lamp.position = b.center + body.forward * Mathf.Max(b.extents.x, b.extents.z) * 0.95f + Vector3.up * b.extents.y * 1.05f;
            }
            yield return null;
        }
        // Destroying the lamp also destroys its child light.
        if (Lanterns.TryGetValue(id, out var gone) && gone.lamp) Object.Destroy(gone.lamp.gameObject);
        Lanterns.Remove(id);
    }

    /// <summary>
    /// A flash, rings and a burst at the lure. The local player is inked if the flash is in view,
    /// and gets a short white flash otherwise.
    /// </summary>
    static void LureFlash(Vector3 at)
    {
        BossVfx.Flash(at, 4f, Cyan, 0.35f);
        for (var i = 0; i < 3; i++) WeaponFx.Emit(WeaponFx.Rings, at, 1, Random.onUnitSphere, Cyan, 8f + 5f * i);
        BossFx.Burst(at, "Cyan", 50, 0.15f);
        var p = Player.LocalPlayer; var cam = GameInfo.CurCamera;
        // No local player or camera means no overlay; the visible flash above still plays.
        if (!p || !cam) return;
        var d = at - cam.transform.position;
        // In view means within 45 units, less than 50 degrees from the camera's forward, and with
        // no level geometry on the line between them.
        var seen = d.magnitude < 45f && Vector3.Angle(cam.transform.forward, d) < 50f
            && !Physics.Linecast(cam.transform.position, at, GameInfo.LevelLayer);
        // Seen flashes ink the screen for 1.2 s; unseen ones only whiten it for 0.3 s.
        H.Overlay(seen ? OverlayKind.Ink : OverlayKind.White, seen ? 1.2f : 0.3f);
        BossAudio.Sound("ShinyCreatureCaught_0" + Random.Range(1, 4), at, 1f, AudioDistance.Far);
    }

    /// <summary>
    /// Darkens the screen through the host for the given time and hides the angler's lamp and glow
    /// meanwhile, then relights them with a flash.
    /// </summary>
    static IEnumerator Blackout(int id, float seconds)
    {
        var body = BossFx.BodyOf(id);
        if (!body) yield break;
        H.Blackout(seconds);
        // With no entry the tuple stays at its default, so lantern.lamp is null and both lamp
        // steps below are skipped.
        Lanterns.TryGetValue(id, out var lantern);
        // A child named BossGlow with a Light is dimmed too; without one only the lamp goes dark.
        var glow = body.Find("BossGlow")?.GetComponent<Light>();
        if (lantern.lamp) lantern.lamp.gameObject.SetActive(false);
        if (glow) glow.enabled = false;
        yield return new WaitForSeconds(seconds);
        if (glow) glow.enabled = true;
        // If the lamp was destroyed during the blackout, no relight flash plays.
        if (!lantern.lamp) yield break;
        lantern.lamp.gameObject.SetActive(true);
        BossVfx.Flash(lantern.lamp.position, 4f, Cyan, 0.3f);
        WeaponFx.Emit(WeaponFx.Rings, lantern.lamp.position, 1, Vector3.up, Cyan, 9f);
        BossAudio.Sound("ShinyCreatureCaught_0" + Random.Range(1, 4), lantern.lamp.position, 1f, AudioDistance.Far);
    }

    /// <summary>
    /// The steed's charge: a gold lane from a to b, with a translucent ghost of the body dropped
    /// every 0.08 s that shrinks to 70% over 0.45 s and is then removed.
    /// </summary>
    static IEnumerator Charge(int id, Vector3 a, Vector3 b, float seconds)
    {
        var body = BossFx.BodyOf(id);
        H.StartCoroutine(Streak(a, b, seconds, Gold, 1.2f));
        var ghostMat = BossVfx.Wash(new Color(1f, 0.85f, 0.4f, 0.4f));
        var ghosts = new List<(Transform t, float spawned)>();
        var next = 0f;
        // The extra half second lets the last ghosts shrink and go after the body stops.
        for (var t = 0f; t < seconds + 0.5f; t += Time.deltaTime)
        {
            // New ghosts stop at 'seconds' or when the body is gone; the ghosts already made keep
            // fading.
            if (body && t < seconds && t >= next)
            {
                next = t + 0.08f;
                ghosts.Add((Ghost(body, ghostMat), t));
                var at = new Vector3(body.position.x, BossFx.Ground(body.position), body.position.z);
                BossFx.Burst(at + Vector3.up * 0.3f, "Gold", 4, 0.1f);
                BossVfx.Dust(at, 1.2f, 2);
            }
            foreach (var (g, spawned) in ghosts)
                if (g) g.localScale = Vector3.one * (1f - Mathf.Clamp01((t - spawned) / 0.45f) * 0.3f);
            // The list is walked backwards so RemoveAt does not skip an entry.
            for (var i = ghosts.Count - 1; i >= 0; i--)
                if (t - ghosts[i].spawned > 0.45f)
                {
                    if (ghosts[i].t) Object.Destroy(ghosts[i].t.gameObject);
                    ghosts.RemoveAt(i);
                }
            yield return null;
        }
        foreach (var (g, _) in ghosts) if (g) Object.Destroy(g.gameObject);
        // The wash material is shared by every ghost and made here, so it is destroyed once at the
        // end.
        Object.Destroy(ghostMat);
    }

    /// <summary>
    /// A pale copy of the steed gallops from a to b along a lane over the given time and fades out
    /// during the last 0.3 s.
    /// </summary>
    static IEnumerator Phantom(int id, Vector3 a, Vector3 b, float seconds)
    {
        var body = BossFx.BodyOf(id);
        var mat = BossVfx.Wash(new Color(0.85f, 0.92f, 1f, 0.5f));
        var steed = body ? body.GetComponent<BossSteed>() : null;
        // Uses the steed's own phantom when the body has a BossSteed, a Ghost copy otherwise, and
        // nothing if there is no body.
        var ghost = steed ? steed.Phantom(mat) : body ? Ghost(body, mat) : null;
        var dir = ((Vector3)VecExt.Flat(b - a)).normalized;
        BossAudio.Sound("Footstep_Sand_V" + Random.Range(1, 6), a, 1f, AudioDistance.Far);
        H.StartCoroutine(Streak(a, b, seconds, new Color(0.7f, 0.85f, 1f), 0.6f));
        if (ghost) ghost.position = new Vector3(a.x, ghost.position.y, a.z);
        // The gap between the body's pivot and its lowest point, so the copy's feet meet the
        // ground instead of its pivot.
        var yOff = ghost && body ? body.position.y - BossLooks.WorldBounds(body).min.y : 0f;
        for (var t = 0f; t < seconds; t += Time.deltaTime)
        {
            var at = Vector3.Lerp(a, b, t / seconds);
            // Non-steed copies bob up to 0.8 units with |sin(12t)|; a steed's phantom stays level.
            at.y = BossFx.Ground(at) + yOff + (steed ? 0f : Mathf.Abs(Mathf.Sin(t * 12f)) * 0.8f);
            // BossLooks.Turn corrects the model's own facing so the copy faces along the run.
            if (ghost) ghost.SetPositionAndRotation(at, Quaternion.LookRotation(dir) * BossLooks.Turn(EnemyKind.Steed));
            if (Random.value < 0.5f) BossFx.Burst(at + Vector3.up, "Cyan", 2, 0.1f);
            BossVfx.Dust(at, 0.6f, 1);
            // Alpha holds at 0.5 until 0.3 s before the end, then falls to 0.
            mat.color = new Color(0.85f, 0.92f, 1f, 0.5f * Mathf.Min(1f, (seconds - t) / 0.3f));
            yield return null;
        }
        if (ghost) Object.Destroy(ghost.gameObject);
        Object.Destroy(mat);
    }

    /// <summary>
    /// Three gold rings spin around the body for as long as it exists; there is no time limit, so
    /// they end only when the body is destroyed.
    /// </summary>
    static IEnumerator GoldenSpin(int id)
    {
        var body = BossFx.BodyOf(id);
        if (!body) yield break;
        var rings = new List<Transform>();
        for (var i = 0; i < 3; i++) rings.Add(WeaponFx.Piece(WeaponFx.Torus, BossVfx.Glow(Gold, 4f)));
        BossVfx.Flash(body.position + Vector3.up * 2f, 5f, Gold, 0.4f);
        for (var t = 0f; body; t += Time.deltaTime)
        {
            var b = BossLooks.WorldBounds(body);
            for (var i = 0; i < 3; i++)
            {
                rings[i].position = b.center;
                // Each ring has its own tilt and speeds, so the three never line up.
                rings[i].rotation = Quaternion.Euler(60f * i + t * (40f), t * (120f + 40f * i), 30f * i);
                // The rings scale with the body's bounds, 1.5 to 1.8 times its half-diagonal.
                rings[i].localScale = Vector3.one * b.extents.magnitude * (1.5f + 0.15f * i);
            }
            if (Random.value < 0.3f) BossFx.Burst(b.center + Random.onUnitSphere * b.extents.magnitude, "Gold", 1, 0.12f);
            yield return null;
        }
        foreach (var r in rings) if (r) Object.Destroy(r.gameObject);
    }

    /// <summary>
    /// A glowing crack that crawls from a to b over 0.25 s, sparks while it stays open, and fades
    /// over the last second.
    /// </summary>
    static IEnumerator Fissure(Vector3 a, Vector3 b, float seconds)
    {
        var dist = VecExt.Flat(b - a);
        // One point every 1.2 units plus one, held between 3 and 24: a 10-unit crack gets
        // ceil(8.33) + 1 = 10 points.
        var n = Mathf.Clamp(Mathf.CeilToInt(dist.magnitude / 1.2f) + 1, 3, 24);
        var dir = ((Vector3)VecExt.Flat(b - a)).normalized;
        var side = Vector3.Cross(Vector3.up, dir);
        var pts = new Vector3[n];
        for (var i = 0; i < n; i++)
        {
            // The first point is never jittered, so the crack starts exactly at a; the rest move
            // up to 0.4 sideways.
            var at = Vector3.Lerp(a, b, i / (n - 1f)) + side * (i == 0 ? 0f : Random.Range(-0.4f, 0.4f));
            at.y = BossFx.Ground(at) + 0.12f;
            pts[i] = at;
        }
        var glow = WeaponFx.Line("BossFissure", BossVfx.Glow(Gold, 4f), 0.6f);
        var core = WeaponFx.Line("BossFissureCore", BossVfx.Glow(new Color(1f, 0.95f, 0.7f), 7f), 0.18f);
        glow.positionCount = core.positionCount = 0;
        var sparks = BossVfx.Sparks(Gold);
        for (var t = 0f; t < seconds && glow && core; t += Time.deltaTime)
        {
            // At least 2 points so the line can draw; with n = 10, at t = 0.1 the crack shows
            // ceil(4) = 4 points.
            var crawled = Mathf.Clamp(Mathf.CeilToInt(n * t / 0.25f), 2, n);
            // Positions and debris are updated only when the count changes, so each newly revealed
            // point throws debris once.
            if (glow.positionCount != crawled)
            {
                glow.positionCount = core.positionCount = crawled;
                for (var i = 0; i < crawled; i++) { glow.SetPosition(i, pts[i]); core.SetPosition(i, pts[i]); }
                BossVfx.Debris(pts[crawled - 1], 2, Sand, 4f, 0.15f);
            }
            // fade is 1 until the last second and then falls to 0, shrinking both lines to
            // nothing.
            var fade = Mathf.Clamp01((seconds - t) / 1f);
            glow.widthMultiplier = 0.6f * fade * (0.85f + 0.15f * Mathf.Sin(t * 9f));
            core.widthMultiplier = 0.18f * fade;
            if (Random.value < 0.25f) WeaponFx.Emit(sparks, pts[Random.Range(0, crawled)], 1, Vector3.up, null, 0.1f, Vector3.up * 2.5f, 0.5f);
            yield return null;
        }
        if (glow) Object.Destroy(glow.gameObject);
        if (core) Object.Destroy(core.gameObject);
    }

    /// <summary>
    /// Dust and debris travel along the ground from a to b, one stop every 0.07 s, as something
    /// digs beneath.
    /// </summary>
    static IEnumerator Tunnel(Vector3 a, Vector3 b, float seconds)
    {
        Shake(a, 0.2f);
        for (var t = 0f; t < seconds; t += 0.07f)
        {
            // t / seconds divides by seconds; the loop does not run at all for zero or negative
            // times.
            var at = Vector3.Lerp(a, b, t / seconds);
            at.y = BossFx.Ground(at);
            BossVfx.Dust(at, 1.2f, 2);
            BossVfx.Debris(at, 2, Basalt, 3.5f, 0.2f);
            if (Random.value < 0.2f) BossAudio.SoundRandom("ItemImpactLight_V", 1, 3, at, 0.6f, AudioDistance.Medium);
            yield return new WaitForSeconds(0.07f);
        }
    }

    /// <summary>
    /// Lays a venom-coloured circle decal of radius r that pulses, bubbles and fades during its
    /// last 0.8 s, then destroys its material and object.
    /// </summary>
    static IEnumerator Pool(Vector3 at, float r, float seconds)
    {
        var go = BossFx.Decal("circle", at, at + Vector3.forward, r, extra: 0, Venom);
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        var cols = new List<Color>();
        mesh.GetColors(cols);
        // Vertices the decal made with alpha above 0.6 get the bright tint and the rest the darker
        // one, keeping its two-tone split in new colours.
        for (var i = 0; i < cols.Count; i++)
            cols[i] = cols[i].a > 0.6f ? new Color(0.7f, 1f, 0.45f, 0.95f) : new Color(0.30f, 0.75f, 0.15f, 0.70f);
        mesh.SetColors(cols);
        var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
        BossVfx.Flash(at + Vector3.up * 0.3f, r, Venom, 0.25f);
        for (var t = 0f; t < seconds && go; t += Time.deltaTime)
        {
            // Alpha pulses between 0.6 and 0.9 and then fades to 0 over the last 0.8 s.
            mat.color = new Color(1, 1, 1, (0.75f + 0.15f * Mathf.Sin(t * 4f)) * Mathf.Clamp01((seconds - t) / 0.8f));
            if (Random.value < 0.3f) WeaponFx.Emit(WeaponFx.Bubbles, at + (Vector3)(VecExt.Flat(Random.insideUnitSphere) * r * 0.8f) + Vector3.up * 0.1f, 1, Vector3.up, new Color(0.6f, 1f, 0.4f));
            if (Random.value < 0.06f) BossVfx.Burst(at + (Vector3)(VecExt.Flat(Random.insideUnitSphere) * r * 0.7f) + Vector3.up * 0.15f, Venom, 5, 0.07f);
            yield return null;
        }
        Object.Destroy(mat);
        Object.Destroy(go);
    }

    /// <summary>
    /// Flashes a venom cone decal from the ground under the eye toward far, with half as its
    /// half-angle, and fades it over 0.6 s.
    /// </summary>
    static IEnumerator Gaze(Vector3 eye, Vector3 far, int half)
    {
        var a = new Vector3(eye.x, BossFx.Ground(eye), eye.z);
        var go = BossFx.Decal("cone", a, far, size: 0f, half, Venom);
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        var cols = new List<Color>();
        mesh.GetColors(cols);
        for (var i = 0; i < cols.Count; i++)
            cols[i] = new Color(0.6f, 1f, 0.4f, cols[i].a > 0.6f ? 0.9f : 0.45f);
        mesh.SetColors(cols);
        var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
        BossVfx.Flash(eye, 2.5f, Venom, 0.3f);
        for (var t = 0f; t < 0.6f && go; t += Time.deltaTime)
        {
            mat.color = new Color(1, 1, 1, 1f - t / 0.6f);
            yield return null;
        }
        Object.Destroy(mat);
        Object.Destroy(go);
    }

    /// <summary>A piece turns to stone: rock slabs rise around its foot while its parts go grey from the bottom up, then the
    /// crust bursts and the piece gets its own materials back.</summary>
    static IEnumerator Petrify(int pieceId, Vector3 at, Vector3 boss, float seconds)
    {
        // Without a build system or a matching piece, the effect plays around a default box 1.6
        // wide and 2 tall at the target.
        var piece = BuildSystem.Instance ? BuildSystem.Instance.PieceObject(pieceId) : null;
        var bounds = piece ? BossLooks.WorldBounds(piece.transform) : new Bounds(at + Vector3.up, new Vector3(1.6f, 2f, 1.6f));
        var began = Time.time;
        // Started without waiting; the beam comes from 2 above the boss and fades over 0.5 s while
        // the crust builds.
        H.StartCoroutine(Beam(boss + Vector3.up * 2f, bounds.center, Venom, 0.3f, 0.5f));
        yield return new WaitForSeconds(0.12f);
        BossVfx.Flash(bounds.center, 2.6f, Venom, 0.3f);
        BossFx.Burst(bounds.center, "Green", 30, 0.12f);
        BossAudio.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 0.9f, AudioDistance.Medium);
        // Sorted by their lowest point, so the greying below goes from the bottom up.
        var rends = piece ? piece.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r is not ParticleSystemRenderer and not LineRenderer).OrderBy(r => r.bounds.min.y).ToArray() : new Renderer[0];
        // The original material arrays, saved in the same order so each renderer gets its own back
        // at the end.
        var was = rends.Select(r => r.sharedMaterials).ToArray();
        var stone = BossVfx.Solid(Stone);
        var rock = new Color(0.42f, 0.43f, 0.4f);
        var rockMat = BossVfx.Solid(rock);
        // w and h have floors of 0.5 and 1, so tiny pieces still get a visible crust.
        var w = Mathf.Max(0.5f, Mathf.Max(bounds.extents.x, bounds.extents.z));
        var h = Mathf.Max(1f, bounds.size.y);
        var feet = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        var crust = new List<(Transform slab, Vector3 size, float delay)>();
        for (var i = 0; i < 9; i++)
        {
            var angle = i * Mathf.PI * 2f / 9f + Random.Range(-0.15f, 0.15f);
            var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var slab = WeaponFx.Piece(BossVfx.Rock(i % 6), rockMat);
            // Nine slabs around the feet, 0.85 of the half-width out and 0.1 below the foot.
            slab.position = feet + outward * w * 0.85f + Vector3.down * 0.1f;
            // Each slab is tilted 18 to 32 degrees about a horizontal axis across its outward
            // direction and turned at random about its own up.
            slab.rotation = Quaternion.AngleAxis(Random.Range(18f, 32f), Vector3.Cross(Vector3.up, -outward)) * Quaternion.Euler(0f, Random.value * 360f, 0f);
            var size = new Vector3(w * Random.Range(0.6f, 0.85f), h * Random.Range(0.45f, 0.7f), w * Random.Range(0.55f, 0.8f));
            slab.localScale = Vector3.zero;
            // Each slab waits up to 0.15 s before growing, so they do not pop in together.
            crust.Add((slab, size, Random.Range(0f, 0.15f)));
            // Every third slab gets a glowing venom vein as a child, so it scales and moves with
            // the slab.
            if (i % 3 == 0)
            {
                var vein = WeaponFx.Piece(BossVfx.Shard, BossVfx.Glow(Venom, 3f), slab);
                vein.localPosition = new Vector3(0.18f, 0.5f, 0f);
                vein.localRotation = Quaternion.Euler(0f, 0f, -35f);
                vein.localScale = new Vector3(0.55f, 0.6f, 0.55f);
            }
        }
        var greyed = 0;
        for (var t = 0f; t < 0.8f; t += Time.deltaTime)
        {
            foreach (var (slab, size, delay) in crust)
            {
                if (!slab) continue;
                var k = Mathf.Clamp01((t - delay) / 0.35f);
                // Ease-out growth: halfway through its 0.35 s the slab is already 75% of its size.
                slab.localScale = size * (1f - (1f - k) * (1f - k));
            }
            // Renderers turn grey in proportion between 0.1 and 0.7 s: with 10 renderers at t =
            // 0.4, ceil(10 * 0.5) = 5 are grey.
            var due = Mathf.Min(rends.Length, Mathf.CeilToInt(rends.Length * Mathf.Clamp01((t - 0.1f) / 0.6f)));
            // greyed only counts up, so each renderer is greyed once even if frames skip ahead.
            while (greyed < due)
            {
                var r = rends[greyed];
                if (r)
                {
                    r.sharedMaterials = Enumerable.Repeat(stone, r.sharedMaterials.Length).ToArray();
                    if (greyed % 2 == 0) BossVfx.Debris(r.bounds.center, 2, Stone, 1.5f, 0.1f);
                }
                greyed++;
            }
            yield return null;
        }
        BossAudio.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 0.7f, AudioDistance.Medium);
        BossVfx.Dust(at, w * 1.2f, 8);
        // The hold lasts until 0.3 s before the end, or ends early when the piece is freed after
        // this effect began.
        for (var t = 0.8f; t < seconds - 0.3f && !FreedSince(pieceId, began); t += 0.25f)
        {
            if (Random.value < 0.4f) BossVfx.Debris(bounds.center + Vector3.up * h * 0.3f, 1, Stone, 1.5f, 0.12f);
            if (Random.value < 0.3f) BossFx.Burst(bounds.center + Random.insideUnitSphere * w, "Green", 1, 0.06f);
            yield return new WaitForSeconds(0.25f);
        }
        BossVfx.Flash(bounds.center, 2f, Venom, 0.2f);
        foreach (var (slab, size, _) in crust)
            if (slab) BossVfx.Debris(slab.position + Vector3.up * size.y * 0.4f, 4, rock, 6f, 0.26f);
        BossVfx.Debris(bounds.center, 12, Stone, 5f, 0.2f);
        BossVfx.Dust(at, w * 1.4f, 12);
        BossVfx.Shock(at, w * 3f, Stone, 0.4f);
        BossAudio.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 1f, AudioDistance.Medium);
        foreach (var (slab, _, _) in crust) if (slab) Object.Destroy(slab.gameObject);
        // Materials come back in reverse order, top first, two renderers per frame.
        for (var i = rends.Length - 1; i >= 0; i--)
        {
            if (rends[i]) rends[i].sharedMaterials = was[i];
            if (i % 2 == 0) yield return null;
        }
    }

    /// <summary>
    /// Two lines from a to b, a wide glow and a thin core lightened toward white, both narrowing
    /// linearly to nothing over the given time.
    /// </summary>
    static IEnumerator Beam(Vector3 a, Vector3 b, Color c, float width, float seconds)
    {
        var glow = WeaponFx.Line("BossBeam", BossVfx.Glow(c, 3f), width * 2.5f);
        var core = WeaponFx.Line("BossBeamCore", BossVfx.Glow(Color.Lerp(c, Color.white, 0.6f), 6f), width);
        foreach (var l in new[] { glow, core }) { l.positionCount = 2; l.SetPosition(0, a); l.SetPosition(1, b); }
        // Ends early if the core line is destroyed; the glow is then destroyed too.
        for (var t = 0f; t < seconds && core; t += Time.deltaTime)
        {
            var fade = 1f - t / seconds;
            glow.widthMultiplier = width * 2.5f * fade;
            core.widthMultiplier = width * fade;
            yield return null;
        }
        if (glow) Object.Destroy(glow.gameObject);
        if (core) Object.Destroy(core.gameObject);
    }

    /// <summary>
    /// A venom scar that outlasts the vent by 0.3 s, with bubbles growing from 1 to 4 per tick and
    /// a gas chance rising from 20% to 70%.
    /// </summary>
    static IEnumerator Vent(Vector3 at, float seconds)
    {
        BossVfx.Scar(at, 1.4f, Venom, seconds + 0.3f);
        for (var t = 0f; t < seconds; t += 0.08f)
        {
            var f = t / seconds;
            WeaponFx.Emit(WeaponFx.Bubbles, at + (Vector3)(VecExt.Flat(Random.insideUnitSphere) * 1.2f) + Vector3.up * 0.1f, 1 + Mathf.RoundToInt(f * 3f), Vector3.up, new Color(0.6f, 1f, 0.4f));
            if (Random.value < 0.2f + 0.5f * f) WeaponFx.Emit(WeaponFx.Gas, at + Vector3.up * 0.3f, 1, Vector3.up, new Color(0.45f, 0.8f, 0.3f));
            yield return new WaitForSeconds(0.08f);
        }
    }

    /// <summary>A green column of venom shoots up from the vent and sinks back, throwing droplets off its top.</summary>
    static IEnumerator Geyser(Vector3 at, float r)
    {
        // The column's colour; its alpha fades with time below.
        var color = new Color(0.55f, 1f, 0.35f, 0.55f);
        var col = WeaponFx.Piece(WeaponFx.Cyl, BossVfx.Wash(color));
        var mat = col.GetComponent<MeshRenderer>().sharedMaterial;
        var drops = BossVfx.Sparks(Venom);
        BossVfx.Flash(at + Vector3.up, r * 1.4f, Venom, 0.25f);
        BossVfx.Shock(at, r * 1.6f, Venom, 0.4f);
        WeaponFx.Emit(WeaponFx.Gas, at + Vector3.up * 0.5f, 6, Vector3.up, new Color(0.45f, 0.8f, 0.3f));
        for (var t = 0f; t < 0.9f && col; t += Time.deltaTime)
        {
            var f = t / 0.9f;
            // The height rises to 7 by f = 1 / 2.2 and is then pulled down by (1 - f squared): at
            // f = 0.45 it is about 5.6, and it reaches 0 at the end.
            var height = 7f * Mathf.Sin(Mathf.Min(1f, f * 2.2f) * Mathf.PI * 0.5f) * (1f - f * f);
            // The width shrinks to 60% of 0.9 r over the burst.
            var radius = r * 0.9f * (1f - 0.4f * f);
            // The height is floored at 0.05, so the scale never reaches zero on y.
            col.position = at; col.localScale = new Vector3(radius, Mathf.Max(0.05f, height), radius);
            col.rotation = Quaternion.Euler(0f, t * 300f, 0f);
            mat.color = new Color(color.r, color.g, color.b, color.a * (1f - f));
            if (Random.value < 0.6f) WeaponFx.Emit(drops, at + Vector3.up * height, 2, Vector3.up, null, 0.16f, (Vector3)(VecExt.Flat(Random.insideUnitSphere) * 2.5f) + Vector3.up * 3f, 0.7f);
            yield return null;
        }
        Object.Destroy(mat);
        if (col) Object.Destroy(col.gameObject);
    }

    /// <summary>
    /// Eleven stations from a to b, each with a ring, shock, dust and debris, seconds / 10 apart,
    /// then a boom and a strong shake at the midpoint.
    /// </summary>
    static IEnumerator Boom(Vector3 a, Vector3 b, float seconds)
    {
        H.StartCoroutine(Streak(a, b, seconds, Color.white, 1.4f));
        BossAudio.Sound("IntroCrash", Vector3.Lerp(a, b, 0.5f), 1f, AudioDistance.Far);
        for (var i = 0; i <= 10; i++)
        {
            var at = Vector3.Lerp(a, b, i / 10f);
            var g = new Vector3(at.x, BossFx.Ground(at), at.z);
            WeaponFx.Emit(WeaponFx.Rings, at, 1, ((Vector3)(b - a)).normalized, Color.white, 9f);
            BossVfx.Shock(g, 5f, Color.white, 0.4f);
            BossVfx.Dust(g, 3f, 5);
            BossVfx.Debris(g, 4, Sand, 6f, 0.2f);
            // The wait also follows the last station, so the boom comes 1.1 * seconds after the
            // start.
            yield return new WaitForSeconds(seconds / 10f);
        }
        BossAudio.Sound("Explosion", Vector3.Lerp(a, b, 0.5f), 1f, AudioDistance.Far);
        Shake(Vector3.Lerp(a, b, 0.5f), 0.8f);
    }

    /// <summary>
    /// A sonic boom on the ground under at: two shocks at the outer radius and 1.15 times it, three
    /// rising rings, and dust on a ring 60% of the way from inner to outer.
    /// </summary>
    static void SonicRing(Vector3 at, float inner, float outer)
    {
        // Everything is placed on the ground, so a boom high in the air still marks the sand
        // beneath it.
        var ground = new Vector3(at.x, BossFx.Ground(at), at.z);
        BossVfx.Shock(ground, outer, Color.white, 0.45f, 0.85f);
        BossVfx.Shock(ground, outer * 1.15f, new Color(0.75f, 0.9f, 1f), 0.6f, 0.92f);
        for (var i = 0; i < 3; i++)
            WeaponFx.Emit(WeaponFx.Rings, ground + Vector3.up * (2f + 2f * i), 1, Vector3.up, Color.white, outer * (1.2f + 0.4f * i));
        foreach (var p in Circle(ground, Mathf.Lerp(inner, outer, 0.6f), 12))
            BossVfx.Dust(p, 1.2f, 2);
        BossVfx.Debris(ground, 10, Sand, 6f, 0.2f);
        BossAudio.Sound("IntroCrash", ground, 1f, AudioDistance.Far);
        BossAudio.Sound("Explosion", ground, 0.7f, AudioDistance.Far);
        Shake(ground, 0.7f);
    }

    static IEnumerator Smoke(int id, float seconds)
    {
        var body = BossFx.BodyOf(id);
        for (var t = 0f; t < seconds && body; t += 0.05f)
        {
            WeaponFx.Emit(WeaponFx.Gas, body.position, 2, Vector3.up, new Color(0.25f, 0.25f, 0.25f));
            BossFx.Burst(body.position, "Orange", 2, 0.1f);
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>
    /// Churns the water for the given time with bubbles every 0.1 s, blood and red rings at random,
    /// then a white burst and a large shock as the body surfaces.
    /// </summary>
    static IEnumerator SeaBurst(Vector3 at, float seconds)
    {
        // bubbles, blood and red rings churn the water before the body breaks the surface
        for (var t = 0f; t < seconds; t += 0.1f)
        {
            WeaponFx.Emit(WeaponFx.Bubbles, at + (Vector3)(VecExt.Flat(Random.insideUnitSphere) * 6f), 6, Vector3.up);
            if (Random.value < 0.3f) WeaponFx.Game("BloodSmall", at + (Vector3)(VecExt.Flat(Random.insideUnitSphere) * 6f), Vector3.up);
            // The red rings range from 3 to 11 units at random.
            if (Random.value < 0.15f) BossVfx.Shock(at, 8f * Random.value + 3f, Crimson, 0.6f);
            yield return new WaitForSeconds(0.1f);
        }
        WeaponFx.Game("WaterExplosionWhite", at, Vector3.up);
        // A VFXManager exception is caught and dropped, so the shock and sound below still play.
        try { VFXManager.Play("WaterExplosion", at); } catch { }
        BossVfx.Shock(at, 12f, Water, 0.7f);
        BossAudio.Sound("LavaWhaleNoise_0" + Random.Range(1, 5), at, 1f, AudioDistance.Far);
    }

    /// <summary>
    /// The yaw in degrees that BossEye.PupilAt takes for the second pupil. SecondPupil draws there
    /// and the twin gaze fires from there, so both must use this same value.
    /// </summary>
    const float SecondPupilYaw = 32f;

    /// <summary>Tentacles rise out of the water at the shore and lash forward onto the land.</summary>
    static IEnumerator Tentacles(Vector3 shore, Vector3 toward, float seconds, int n)
    {
        // Roots form a row along the shore across the direction of attack.
        var dir = ((Vector3)VecExt.Flat(toward - shore)).normalized;
        var side = Vector3.Cross(Vector3.up, dir);
        var arms = new List<(Tentacle claw, Vector3 root)>();
        for (var i = 0; i < n; i++)
        {
            // Roots are 3.6 apart and centred on the shore: for n = 3 the offsets are -3.6, 0 and
            // 3.6.
            var root = shore + dir * 3f + side * ((i - (n - 1) * 0.5f) * 3.6f);
            // Roots sit 0.3 below the water surface so the arms rise out of the sea.
            root.y = WaterManager.GetWaterHeight(root) - 0.3f;
            // Each arm is 8 to 10 units long, so they do not strike in step.
            arms.Add((new Tentacle(Random.Range(8f, 10f)), root));
            WeaponFx.Game("WaterSplashWhite", root, Vector3.up);
            BossVfx.Shock(root, 3f, Water, 0.4f);
        }
        BossAudio.Sound("ItemHitWaterHeavy_V" + Random.Range(1, 4), shore, 1f, AudioDistance.Far);
        var slammed = false;
        for (var t = 0f; t < seconds + 0.6f; t += Time.deltaTime)
        {
            var rise = Mathf.Clamp01(t / 0.5f);
            // The strike begins at 'seconds' and is complete 0.22 s later.
            var strike = Mathf.Clamp01((t - seconds) / 0.22f);
            foreach (var (claw, root) in arms) claw.Pose(root, root + dir * 12f, rise, strike, t);
            // Impacts play once, on the first frame the strike is complete.
            if (strike >= 1f && !slammed)
            {
                slammed = true;
                foreach (var (_, root) in arms)
                {
                    var to = root + dir * 9f;
                    to.y = BossFx.Ground(to);
                    WeaponFx.Game("WaterExplosionWhite", to, Vector3.up);
                    BossVfx.Impact(to, 2.2f, Crimson, Sand);
                }
            }
            yield return null;
        }
        foreach (var (claw, _) in arms) claw.Destroy();
    }

    /// <summary>A heavy landing at the apex plus splashes walking across the cone from one edge to the other.</summary>
    static IEnumerator SweepFx(Vector3 apex, Vector3 far, int half, Color c)
    {
        // Thirteen splashes walk across the cone from -half to +half degrees, 0.025 s apart, at
        // 75% of its range, then the shake follows.
        var dir = ((Vector3)VecExt.Flat(far - apex)).normalized;
        var range = VecExt.Flat(far - apex).magnitude;
        BossAudio.Sound("WhaleLanding_0" + Random.Range(1, 4), apex, 1f, AudioDistance.Far);
        for (var i = 0; i <= 12; i++)
        {
            var at = apex + Quaternion.Euler(0f, Mathf.Lerp(-half, half, i / 12f), 0f) * dir * range * 0.75f;
            at.y = BossFx.Ground(at);
            // A water burst plays where the point is within 0.2 of the water surface, and at every
            // third point anyway.
            if (at.y <= WaterManager.GetWaterHeight(at) + 0.2f || i % 3 == 0) WeaponFx.Game("WaterExplosionWhite", at, Vector3.up);
            BossVfx.Shock(at, 3f, c, 0.35f);
            BossVfx.Debris(at, 4, Sand, 5f, 0.2f);
            yield return new WaitForSeconds(0.025f);
        }
        Shake(apex, 0.5f);
    }

    /// <summary>
    /// Which tentacle holds each piece. A newer Reach replaces the entry, and Dragged or Squeeze
    /// removes it, which ends the older Reach loop without destroying an arm that is being reused.
    /// </summary>
    static readonly Dictionary<int, Tentacle> Holding = new();

    /// <summary>A tentacle rises out of the ground beside a piece and holds it until a grab or squeeze takes it over,
    /// or the time runs out.</summary>
    static IEnumerator Reach(int pieceId, Vector3 at, Vector3 shore, float seconds)
    {
        // Registered before the loop, so an earlier Reach for the same piece sees its entry
        // replaced and stops.
        var arm = new Tentacle(9f);
        // An arm still registered here belongs only to the earlier Reach, which stops without
        // destroying it, so it is destroyed before being replaced.
        if (Holding.TryGetValue(pieceId, out var old)) old.Destroy();
        Holding[pieceId] = arm;
        var dir = ((Vector3)VecExt.Flat(at - shore)).normalized;
        // The root is 2.2 units back toward the shore from the piece and 0.4 into the ground.
        var root = at - dir * 2.2f;
        root.y = BossFx.Ground(root) - 0.4f;
        BossVfx.Debris(root, 10, Sand, 6f, 0.25f);
        BossVfx.Dust(root, 1.5f, 8);
        // Holds until 1.4 s after the move's time, or until another effect takes the entry over.
        for (var t = 0f; t < seconds + 1.4f && Holding.TryGetValue(pieceId, out var held) && held == arm; t += Time.deltaTime)
        {
            // The lash is capped at 0.85 so the arm wraps the piece instead of lying flat past it.
            arm.Pose(root, at, Mathf.Clamp01(t / 0.4f), Mathf.Clamp01((t - 0.4f) / 0.5f) * 0.85f, t * 3f);
            yield return null;
        }
        // Only the owner removes and destroys the arm; an arm taken over by Dragged or Squeeze is
        // left to it.
        if (Holding.TryGetValue(pieceId, out var left) && left == arm)
        {
            Holding.Remove(pieceId);
            arm.Destroy();
        }
    }

    /// <summary>The grab connecting: the real piece is hidden and a copy of it is dragged in an arc into the sea, with the
    /// holding tentacle following it.</summary>
    static IEnumerator Dragged(int pieceId, Vector3 at, Vector3 sea)
    {
        // Takes over the tentacle Reach registered, hides the real piece's renderers and drags a
        // Ghost copy in an arc into the sea over 1.3 s.
        var real = BuildSystem.Instance ? BuildSystem.Instance.PieceObject(pieceId) : null;
        Holding.TryGetValue(pieceId, out var held);
        // Removing the entry ends the Reach loop without destroying the arm, which this coroutine
        // now drives and destroys.
        Holding.Remove(pieceId);
        Transform copy = null;
        if (real)
        {
            copy = Ghost(real.transform, null);
            // The real piece is hidden, not moved; the copy stands in for it in the drag.
            foreach (var r in real.GetComponentsInChildren<Renderer>()) r.enabled = false;
        }
        BossAudio.SoundRandom("WoodItemImpact_V", 1, 3, at, 1f, AudioDistance.Medium);
        BossVfx.Debris(at, 14, Sand, 7f, 0.25f);
        var from = copy ? copy.position : at;
        for (var t = 0f; t < 1.3f; t += Time.deltaTime)
        {
            var p = t / 1.3f;
            // p squared starts slow and speeds up toward a point 3 below the sea mark, with an arc
            // up to 6 high halfway.
            var to = Vector3.Lerp(from, sea + Vector3.down * 3, p * p) + Vector3.up * Mathf.Sin(p * Mathf.PI) * 6f;
            if (copy)
            {
                copy.position = to;
                copy.rotation = Quaternion.Euler(p * 200f, p * 120f, p * 60f);
            }
            // held may be null when no Reach ran for this piece; the copy is then dragged without
            // an arm.
            held?.Pose(sea, to, 1f, 0.85f, t * 3f);
            yield return null;
        }
        WeaponFx.Game("WaterExplosionWhite", sea, Vector3.up);
        BossVfx.Shock(sea, 6f, Water, 0.5f);
        BossAudio.Sound("ItemHitWaterHeavy_V2", sea, 1f, AudioDistance.Far);
        held?.Destroy();
        if (copy) Object.Destroy(copy.gameObject);
    }

    /// <summary>The held tentacle squeezes the piece and then sinks back into the ground.</summary>
    static IEnumerator Squeeze(int key, Vector3 at, Vector3 shore)
    {
        // Without a holding arm for the piece, the squeeze draws nothing.
        if (!Holding.TryGetValue(key, out var arm)) yield break;
        // Removing the entry ends the Reach loop, so this coroutine alone poses and destroys the
        // arm.
        Holding.Remove(key);
        var dir = ((Vector3)VecExt.Flat(at - shore)).normalized;
        var root = at - dir * 2.2f;
        root.y = BossFx.Ground(root) - 0.4f;
        BossVfx.Impact(at, 1.8f, Crimson, Sand);
        WeaponFx.Game("BloodSmall", at + Vector3.up, Vector3.up);
        BossAudio.SoundRandom("WoodItemImpact_V", 1, 3, at, 1f, AudioDistance.Medium);
        BossAudio.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 0.8f, AudioDistance.Medium);
        for (var t = 0f; t < 0.9f; t += Time.deltaTime)
        {
            var p = t / 0.9f;
            // rise holds for 40% of the 0.9 s, then sinks. The lash bumps to 1 at p = 0.2 and is
            // back at 0.85 by p = 0.4.
            arm.Pose(root, at, 1f - Mathf.Clamp01((p - 0.4f) / 0.6f), 0.85f + 0.15f * Mathf.Sin(Mathf.Min(1f, p * 2.5f) * Mathf.PI), t * 3f);
            yield return null;
        }
        arm.Destroy();
    }

    /// <summary>
    /// Six dark splats of radius 1.2 to 2.6 within 0.7 r, gas clouds for the given time, and a
    /// one-time ink overlay for a local player standing within r.
    /// </summary>
    static IEnumerator Ink(Vector3 at, float r, float seconds)
    {
        BossAudio.Sound("PiranhaVomit_V" + Random.Range(1, 4), at, 1f, AudioDistance.Far);
        var splats = new List<(GameObject go, Material mat)>();
        for (var i = 0; i < 6; i++)
        {
            var c = at + VecExt.Flat(Random.insideUnitSphere) * r * 0.7f;
            var go = BossFx.Decal("circle", c, c + Vector3.forward, Random.Range(1.2f, 2.6f), 0, new Color(0.05f, 0.02f, 0.08f));
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            var cols = new List<Color>();
            mesh.GetColors(cols);
            // Every vertex gets the same dark colour, so the decal's own split is removed.
            for (var j = 0; j < cols.Count; j++) cols[j] = new Color(0.03f, 0.01f, 0.05f, 0.85f);
            mesh.SetColors(cols);
            splats.Add((go, go.GetComponent<MeshRenderer>().sharedMaterial));
        }
        var blinded = false;
        for (var t = 0f; t < seconds; t += 0.1f)
        {
            for (var i = 0; i < 6; i++)
                WeaponFx.Emit(WeaponFx.Gas, at + VecExt.Flat(Random.insideUnitSphere) * r + Vector3.up * Random.Range(0.3f, 2.5f), 1, Vector3.up, new Color(0.06f, 0.03f, 0.08f));
            foreach (var (_, m) in splats)
                if (m) m.color = new Color(1, 1, 1, Mathf.Clamp01((seconds - t) / 1f));
            var p = Player.LocalPlayer;
            // The distance is measured flat, so height does not matter; blinded stops a repeat
            // overlay for the rest of the effect.
            if (p && p.Transform && VecExt.Flat(p.Transform.position - at).magnitude < r && !blinded)
            {
                blinded = true;
                // The overlay lasts for the ink's remaining time, but at least 1.5 s.
                H.Overlay(OverlayKind.Ink, Mathf.Max(1.5f, seconds - t));
            }
            yield return new WaitForSeconds(0.1f);
        }
        foreach (var (go, m) in splats)
        {
            if (m) Object.Destroy(m);
            if (go) Object.Destroy(go);
        }
    }

    /// <summary>A spinning whirlpool funnel with orbiting foam that opens and closes over the move.</summary>
    static IEnumerator Whirl(Vector3 at, float r, float seconds)
    {
        // A spinning funnel and orbiting foam that open over 0.8 s, hold, and close over the last
        // 0.8 s, with random water shocks.
        var funnel = WeaponFx.Piece(WeaponFx.Funnel, WeaponFx.Water("BossWhirl", new Color(0.45f, 0.12f, 0.22f, 0.8f), WeaponFx.SpiralTex));
        funnel.position = at;
        var foam = WeaponFx.Orbit(at + Vector3.up * 0.1f, r * 0.7f);
        BossAudio.Sound("UnderwaterLoop", at, 1f, AudioDistance.Far);
        for (var t = 0f; t < seconds && funnel; t += Time.deltaTime)
        {
            // open is the product of the fade in and fade out: with seconds = 4, at t = 0.4 it is
            // 0.5.
            var open = Mathf.Min(1f, t / 0.8f) * Mathf.Min(1f, (seconds - t) / 0.8f);
            // The funnel is r * 2 wide and 2.4 deep at full size.
            funnel.localScale = new Vector3(r * 2f * open, 2.4f * open, r * 2f * open);
            funnel.rotation = Quaternion.Euler(0f, -t * 220f, 0f);
            if (Random.value < 0.1f) BossVfx.Shock(at, r * Random.Range(0.6f, 1f), Water, 0.6f);
            yield return null;
        }
        if (funnel) Object.Destroy(funnel.gameObject);
        if (foam) Object.Destroy(foam.gameObject);
    }

    /// <summary>A burst of pink and green pixel motes, drawn in to a point or thrown out from it.</summary>
    static void Cubes(Vector3 at, int n, bool inward)
    {
        // Each mote gets its own spark system, picked at random as pink or pixel green.
        for (var i = 0; i < n; i++)
        {
            var ps = BossVfx.Sparks(Random.value < 0.5f ? Pink : Pixel);
            if (inward)
            {
                // Inward motes start on a 4-unit sphere and move by their gap times 3 with 0.33
                // passed last, so all close in on the same timescale.
                var from = at + Random.onUnitSphere * 4f;
                WeaponFx.Emit(ps, from, 1, at - from, null, 0.35f, (at - from) * 3f, 0.33f);
            }
            else
            {
                var d = Random.onUnitSphere;
                // Outward motes start 0.5 out and fly away at 3 to 8 units per unit of direction.
                WeaponFx.Emit(ps, at + d * 0.5f, 1, d, null, 0.35f, d * Random.Range(3f, 8f), 0.6f);
            }
        }
    }

    /// <summary>
    /// Glitch overlay, radio noise and a floating loading label, with eight motes drawn inward
    /// every 0.06 s for the given time.
    /// </summary>
    static IEnumerator Load(Vector3 at, float seconds)
    {
        H.Overlay(OverlayKind.Glitch, 0.6f);
        BossAudio.Sound("RadioNoise_loop", at, 0.8f, AudioDistance.Far);
        // The label stays 0.4 s after the motes stop.
        H.StartCoroutine(Words(at + Vector3.up * 7f, "NOW LOADING... 99%", Pixel, seconds + 0.4f));
        for (var t = 0f; t < seconds; t += 0.06f)
        {
            Cubes(at, 8, true);
            yield return new WaitForSeconds(0.06f);
        }
    }

    /// <summary>Flickering words floating in the world, turned to face the camera.</summary>
    static IEnumerator Words(Vector3 at, string text, Color c, float seconds)
    {
        // Without the HUD font no label is made and nothing else happens.
        if (!Hud.Font) yield break;
        var go = new GameObject("BossWords");
        var label = go.AddComponent<TextMeshPro>();
        label.font = Hud.Font;
        label.text = text;
        label.fontSize = 14f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = c;
        label.fontStyle = FontStyles.Bold;
        label.outlineWidth = 0.2f;
        label.outlineColor = new Color32(0, 0, 0, 255);
        go.transform.position = at;
        for (var s = 0f; s < seconds && go; s += Time.deltaTime)
        {
            var cam = GameInfo.CurCamera;
            // Turned each frame to look away from the camera, along the camera's line of sight.
            if (cam) go.transform.rotation = Quaternion.LookRotation(go.transform.position - cam.transform.position);
            // Fades in over 0.15 s and out over the last 0.25 s, with an 8% chance each frame of
            // dropping to 30% for a flicker.
            label.alpha = Mathf.Clamp01(Mathf.Min(s / 0.15f, (seconds - s) / 0.25f)) * (Random.value < 0.08f ? 0.3f : 1f);
            yield return null;
        }
        Object.Destroy(go);
    }

    /// <summary>A blinking red selection box over a square patch of ground, asking to delete it.</summary>
    static IEnumerator Selection(Vector3 c, Vector3 to, float half, float seconds)
    {
        // f and r are the square's axes, f toward 'to', so the box turns to face the move's
        // direction.
        var f = VecExt.Flat(to - c).normalized;
        var r = Vector3.Cross(Vector3.up, f);
        var y = BossFx.Ground(c);
        // Corners in order around the square, 2 * half on each side.
        var corners = new[] { c + f * half + r * half, c + f * half - r * half, c - f * half - r * half, c - f * half + r * half };
        var lines = new List<LineRenderer>();
        var mat = BossVfx.Glow(new Color(1f, 0.3f, 0.3f), 4f);
        // Each side is drawn twice, 0.15 and 3.2 above the ground, making a box of eight edges.
        for (var i = 0; i < 4; i++)
            foreach (var lift in new[] { 0.15f, 3.2f })
            {
                var edge = WeaponFx.Line("BossSelect", mat, 0.1f);
                edge.positionCount = 2;
                edge.SetPosition(0, new Vector3(corners[i].x, y + lift, corners[i].z));
                edge.SetPosition(1, new Vector3(corners[(i + 1) % 4].x, y + lift, corners[(i + 1) % 4].z));
                lines.Add(edge);
            }
        // Four posts join the lower and upper squares at the corners.
        for (var i = 0; i < 4; i++)
        {
            var post = WeaponFx.Line("BossSelect", mat, 0.1f);
            post.positionCount = 2;
            post.SetPosition(0, new Vector3(corners[i].x, y + 0.15f, corners[i].z));
            post.SetPosition(1, new Vector3(corners[i].x, y + 3.2f, corners[i].z));
            lines.Add(post);
        }
        H.StartCoroutine(Words(c + Vector3.up * 4.2f, "DELETE?", new Color(1f, 0.3f, 0.3f), seconds));
        for (var t = 0f; t < seconds; t += Time.deltaTime)
        {
            // The blink speeds up from 6 to 30 radians per second, and the box shows while the
            // sine is above -0.3, so it is lit more often than dark.
            var on = Mathf.Sin(t * Mathf.Lerp(6f, 30f, t / seconds)) > -0.3f;
            foreach (var l in lines) if (l) l.enabled = on;
            yield return null;
        }
        foreach (var l in lines) if (l) Object.Destroy(l.gameObject);
    }

    /// <summary>A square of ground flickering in glitch colours; the local player standing in it gets the glitch overlay.</summary>
    static IEnumerator Tile(Vector3 c, Vector3 to, float half, float seconds)
    {
        // A box decal that flickers in glitch colours and throws motes, and gives the glitch
        // overlay once to a local player who steps inside.
        var go = BossFx.Decal("box", c, to, half, 0, Pixel);
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
        var cols = new List<Color>();
        mesh.GetColors(cols);
        var pink = BossVfx.Sparks(Pink);
        var green = BossVfx.Sparks(Pixel);
        var f = VecExt.Flat(to - c).normalized;
        var r = Vector3.Cross(Vector3.up, f);
        var glitched = false;
        Cubes(c, 24, false);
        for (float t = 0f, next = 0f; t < seconds && go; t += Time.deltaTime)
        {
            // Vertex colours are rerolled every 0.08 s, not every frame.
            if (t >= next)
            {
                next = t + 0.08f;
                for (var i = 0; i < cols.Count; i++)
                {
                    var roll = Random.value;
                    cols[i] = roll < 0.33f ? new Color(1f, 0f, 0.4f, 0.7f) : roll < 0.66f ? new Color(0f, 1f, 0.5f, 0.6f) : new Color(0.2f, 0.4f, 1f, 0.6f);
                }
                mesh.SetColors(cols);
                var at = c + f * Random.Range(-half, half) + r * Random.Range(-half, half);
                at.y = BossFx.Ground(at) + 0.2f;
                WeaponFx.Emit(Random.value < 0.5f ? pink : green, at, 2, Vector3.up, null, 0.3f, Vector3.up * Random.Range(1.5f, 4f), 0.5f);
            }
            // Fades in over 0.1 s and out over the last 0.3 s, with a 10% flicker each frame.
            mat.color = new Color(1, 1, 1, Mathf.Clamp01(Mathf.Min(t / 0.1f, (seconds - t) / 0.3f)) * (Random.value < 0.1f ? 0.3f : 1f));
            var p = Player.LocalPlayer;
            if (!glitched && p && p.Transform)
            {
                var d = VecExt.Flat(p.Transform.position - c);
                // The inside test runs in the square's own axes: both flat offsets must be under
                // half.
                if (Mathf.Abs(Vector3.Dot(d, f)) < half && Mathf.Abs(Vector3.Dot(d, r)) < half)
                {
                    glitched = true;
                    // The overlay lasts for the tile's remaining time, but at least 0.5 s.
                    H.Overlay(OverlayKind.Glitch, Mathf.Max(0.5f, seconds - t));
                }
            }
            yield return null;
        }
        Object.Destroy(mat);
        if (go) Object.Destroy(go);
    }

    /// <summary>
    /// Eight waves of fourteen motes, 0.05 s apart, rising at random inside the square of the given
    /// half-width.
    /// </summary>
    static IEnumerator Pixelate(Vector3 c, Vector3 to, float half)
    {
        var f = VecExt.Flat(to - c).normalized;
        var r = Vector3.Cross(Vector3.up, f);
        for (var wave = 0; wave < 8; wave++)
        {
            for (var i = 0; i < 14; i++)
            {
                var at = c + f * Random.Range(-half, half) + r * Random.Range(-half, half);
                // Motes start 0.1 to 2.6 above the ground.
                at.y = BossFx.Ground(at) + Random.Range(0.1f, 2.6f);
                WeaponFx.Emit(BossVfx.Sparks(Random.value < 0.5f ? new Color(1f, 0.3f, 0.3f) : Pixel), at, 1, Vector3.up, null, 0.35f,
                    Vector3.up * Random.Range(2f, 6f) + Random.insideUnitSphere, 0.9f);
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>Motes circling the body backwards while it is undone.</summary>
    static IEnumerator Rewind(int id, float seconds)
    {
        // Four motes 90 degrees apart circle the body every 0.05 s at its half-diagonal plus 1.
        var body = BossFx.BodyOf(id);
        var ps = BossVfx.Sparks(new Color(0.4f, 0.8f, 1f));
        for (var t = 0f; t < seconds && body; t += 0.05f)
        {
            var b = BossLooks.WorldBounds(body);
            for (var i = 0; i < 4; i++)
            {
                // The angle decreases with time, so the motes turn the opposite way to an
                // increasing angle.
                var angle = -t * 6f + i * Mathf.PI / 2f;
                var at = b.center + new Vector3(Mathf.Cos(angle), Mathf.Sin(t * 3f + i) * 0.3f, Mathf.Sin(angle)) * (b.extents.magnitude + 1f);
                WeaponFx.Emit(ps, at, 1, Vector3.up, null, 0.3f, Vector3.zero, 0.5f);
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>A jet of water from the mouth that sweeps across the ground, leaving wet marks.</summary>
    static IEnumerator Jet(Vector3 mouth, Vector3 far, float seconds, int sweep)
    {
        // Two lines from the mouth to a ground point that sweeps from -sweep to +sweep degrees
        // over the given time, spraying foam and drops where it hits.
        var outer = WeaponFx.Line("BossJet", WeaponFx.Water("BossJet", new Color(0.55f, 0.85f, 1f, 0.9f)), 1.6f);
        var core = WeaponFx.Line("BossJetCore", BossVfx.Glow(new Color(0.85f, 0.95f, 1f), 3f), 0.45f);
        outer.positionCount = core.positionCount = 2;
        // The sweep pivots on the ground under the mouth, while the lines start at the mouth
        // itself.
        var g = new Vector3(mouth.x, BossFx.Ground(mouth), mouth.z);
        var dir = VecExt.Flat(far - g).normalized;
        var range = VecExt.Flat(far - g).magnitude;
        var lastMark = Vector3.zero;
        for (var t = 0f; t < seconds && outer; t += Time.deltaTime)
        {
            var end = g + Quaternion.Euler(0f, Mathf.Lerp(-sweep, sweep, t / seconds), 0f) * dir * range;
            end.y = BossFx.Ground(end);
            outer.SetPosition(0, mouth); outer.SetPosition(1, end);
            core.SetPosition(0, mouth); core.SetPosition(1, end);
            outer.widthMultiplier = 1.6f + 0.2f * Mathf.Sin(t * 40f);
            WeaponFx.Emit(WeaponFx.Drops, end, 6, Vector3.up);
            WeaponFx.Emit(WeaponFx.Foam, end, 1, Vector3.up);
            // A wet scar every 2 units the jet's end travels (4 is 2 squared).
            if ((end - lastMark).sqrMagnitude > 4f)
            {
                lastMark = end;
                BossVfx.Scar(end, 1.3f, Water, 3f);
            }
            yield return null;
        }
        if (outer) Object.Destroy(outer.gameObject);
        if (core) Object.Destroy(core.gameObject);
    }

    /// <summary>A cone of fire sprayed from the mouth, lit by a flickering light and scorching the ground.</summary>
    static IEnumerator Breath(Vector3 mouth, Vector3 far, float seconds, int half)
    {
        // Eight fire particles every 0.04 s from the mouth toward random points in the cone, with
        // a flickering light and random scorch marks.
        var g = new Vector3(mouth.x, BossFx.Ground(mouth), mouth.z);
        var dir = VecExt.Flat(far - g).normalized;
        var range = VecExt.Flat(far - g).magnitude;
        var fire = BossVfx.Sparks(Fire);
        var hot = BossVfx.Sparks(new Color(1f, 0.85f, 0.3f));
        var light = new GameObject("BossFireLight").AddComponent<Light>();
        // The light's range equals the cone's length and it sits 40% along it, 2 up.
        light.type = LightType.Point; light.color = Fire; light.range = range; light.shadows = LightShadows.None;
        light.transform.position = g + dir * range * 0.4f + Vector3.up * 2f;
        for (var t = 0f; t < seconds; t += 0.04f)
        {
            light.intensity = 2.5f + Random.value * 1.5f;
            for (var i = 0; i < 8; i++)
            {
                var aim = Quaternion.Euler(0f, Random.Range(-half, half), 0f) * dir;
                // Targets land 30% to 100% along the range, 0.5 up, so the spray covers the whole
                // cone.
                var to = g + aim * range * Random.Range(0.3f, 1f) + Vector3.up * 0.5f;
                WeaponFx.Emit(Random.value < 0.4f ? hot : fire, mouth, 1, to - mouth, null, Random.Range(0.3f, 0.6f), (to - mouth) * 1.7f, 0.6f);
            }
            // Each tick has a 35% chance of a ground poof and scar somewhere in the cone.
            if (Random.value < 0.35f)
            {
                var at = g + Quaternion.Euler(0f, Random.Range(-half, half), 0f) * dir * range * Random.Range(0.3f, 1f);
                at.y = BossFx.Ground(at);
                WeaponFx.Game("LavaPoof", at, Vector3.up);
                BossVfx.Scar(at, 1.6f, Fire, 5f);
            }
            yield return new WaitForSeconds(0.04f);
        }
        Object.Destroy(light.gameObject);
    }

    static IEnumerator Burning(Vector3 at, float seconds)
    {
        // Three sparks every 0.2 s around 0.8 up, with a 30% chance of smoke above.
        for (var t = 0f; t < seconds; t += 0.2f)
        {
            WeaponFx.Emit(BossVfx.Sparks(Fire), at + Vector3.up * 0.8f + Random.insideUnitSphere * 0.6f, 3, Vector3.up, null, 0.18f, Vector3.up * 2f, 0.6f);
            if (Random.value < 0.3f) WeaponFx.Emit(WeaponFx.Gas, at + Vector3.up * 1.5f, 1, Vector3.up, new Color(0.2f, 0.2f, 0.2f));
            yield return new WaitForSeconds(0.2f);
        }
    }

    /// <summary>A line of flame from the mouth down to the ground and along it, burning marks as it runs out.</summary>
    static IEnumerator FlameLine(Vector3 mouth, Vector3 far, float seconds)
    {
        // The flame runs in three points: from the mouth, down to a landing point on the ground,
        // then along the ground to an end that runs out to full length.
        var outer = WeaponFx.Line("BossFlame", BossVfx.Glow(Fire, 5f), 2.2f);
        var core = WeaponFx.Line("BossFlameCore", BossVfx.Glow(new Color(1f, 0.9f, 0.55f), 8f), 0.7f);
        outer.positionCount = core.positionCount = 3;
        var g = new Vector3(mouth.x, BossFx.Ground(mouth), mouth.z);
        var dir = VecExt.Flat(far - g).normalized;
        var len = VecExt.Flat(far - g).magnitude;
        // The landing point is 30% of the length ahead, at most 4 units, and 0.5 above the ground.
        var land = g + dir * Mathf.Min(4f, len * 0.3f);
        land.y = BossFx.Ground(land) + 0.5f;
        var fire = BossVfx.Sparks(Fire);
        var light = new GameObject("BossFlameLight").AddComponent<Light>();
        light.type = LightType.Point; light.color = Fire; light.range = len; light.shadows = LightShadows.None;
        var lastMark = Vector3.zero;
        for (var t = 0f; t < seconds && outer && core; t += Time.deltaTime)
        {
            // The end starts just past the landing point and runs out to full length in 0.35 s:
            // with len = 20, it starts at 4.5 and reaches 20 at t = 0.35.
            var end = g + dir * Mathf.Max(Mathf.Min(4f, len * 0.3f) + 0.5f, len * Mathf.Clamp01(t / 0.35f));
            end.y = BossFx.Ground(end) + 0.5f;
            outer.SetPosition(0, mouth); outer.SetPosition(1, land); outer.SetPosition(2, end);
            core.SetPosition(0, mouth); core.SetPosition(1, land); core.SetPosition(2, end);
            outer.widthMultiplier = 2.2f + 0.4f * Mathf.Sin(t * 45f);
            light.transform.position = Vector3.Lerp(land, end, 0.5f) + Vector3.up * 2f;
            light.intensity = 3f + Random.value * 1.5f;
            WeaponFx.Emit(fire, end, 6, Vector3.up, null, 0.4f, Vector3.up * 3f + dir * 4f, 0.5f);
            // A scar and a lava poof every 2.2 units the end travels (4.84 is 2.2 squared).
            if ((end - lastMark).sqrMagnitude > 4.84f)
            {
                lastMark = end;
                BossVfx.Scar(end, 1.5f, Fire, 5f);
                WeaponFx.Game("LavaPoof", end, Vector3.up);
            }
            yield return null;
        }
        if (outer) Object.Destroy(outer.gameObject);
        if (core) Object.Destroy(core.gameObject);
        Object.Destroy(light.gameObject);
    }

    /// <summary>Lightning strikes the koi four times, then it is dressed in its dragon form.</summary>
    static IEnumerator Dragon(int id, float seconds)
    {
        // Four lightning strikes on the body seconds / 5 apart; the dragon dressing comes after
        // the fourth wait, at four fifths of the time.
        var body = BossFx.BodyOf(id);
        if (!body) yield break;
        for (var i = 0; i < 4; i++)
        {
            // Checked before each strike, so a body destroyed midway ends the effect without
            // dressing.
            if (!body) yield break;
            // Strikes land within 4 units of the body, each with a larger flash than the last.
            H.StartCoroutine(BossFx.Lightning(body.position + Random.insideUnitSphere * 4f, new Color(1f, 0.85f, 0.4f)));
            BossFx.Burst(body.position, "Gold", 40, 0.2f);
            BossVfx.Flash(body.position, 4f + i, Gold, 0.3f);
            yield return new WaitForSeconds(seconds / 5f);
        }
        if (!body) yield break;
        // The third argument set to true selects the dragon form for this koi.
        BossLooks.Dress(body, EnemyKind.Koi, true);
        BossVfx.Flash(body.position, 9f, Gold, 0.5f);
        for (var i = 0; i < 3; i++) WeaponFx.Emit(WeaponFx.Rings, body.position, 1, Random.onUnitSphere, Gold, 14f + 6f * i);
        BossAudio.Sound("BossFightIntro", body.position, 1f, AudioDistance.Far);
        BossAudio.Sound("LavaWhaleNoise_03", body.position, 1f, AudioDistance.Far);
    }

    /// <summary>
    /// Turns the sky red and strikes red lightning every 0.45 s within 18 units of home, 10 below
    /// it, then clears the sky 2.5 s after the strikes stop.
    /// </summary>
    static IEnumerator Descend(Vector3 home, float seconds)
    {
        H.RedSky(true);
        BossAudio.Sound("LavaWhaleNoise_04", home, 1f, AudioDistance.Far);
        for (var t = 0f; t < seconds; t += 0.45f)
        {
            H.StartCoroutine(BossFx.Lightning(home + VecExt.Flat(Random.insideUnitSphere) * 18f + Vector3.down * 10f, new Color(1f, 0.25f, 0.25f)));
            yield return new WaitForSeconds(0.45f);
        }
        yield return new WaitForSeconds(2.5f);
        H.RedSky(false);
    }

    /// <summary>A ring of spikes bursts out of the body and flies outward.</summary>
    static IEnumerator Bloom(Vector3 at, float radius, int n = 22, float rise = 0.35f)
    {
        // Flash and shock at once, then n spikes fly outward for half a second and pop where they
        // end.
        BossVfx.Flash(at + Vector3.up * 1.5f, 3f, Pink, 0.25f);
        BossVfx.Shock(at, radius * 1.1f, Pink, 0.45f);
        var spikes = new List<(Transform spike, Vector3 velocity)>();
        var mat = BossVfx.Glow(Pink, 3f);
        for (var i = 0; i < n; i++)
        {
            // Each spike's direction is level plus an upward part of 0.05 to 'rise' before
            // normalising, so a higher rise throws spikes more steeply.
            var dir = Quaternion.Euler(0f, i * 360f / n + Random.Range(-6f, 6f), 0f) * new Vector3(0f, Random.Range(0.05f, rise), 1f).normalized;
            var s = WeaponFx.Piece(BossVfx.Spike, mat);
            s.position = at + Vector3.up * 1.5f + dir * 1.5f;
            s.rotation = Quaternion.LookRotation(dir);
            s.localScale = new Vector3(1.4f, 1.4f, 1.6f);
            // Speed is radius * 2.4, so over the 0.5 s flight the spikes travel 1.2 times the
            // radius.
            spikes.Add((s, dir * radius * 2.4f));
        }
        for (var t = 0f; t < 0.5f; t += Time.deltaTime)
        {
            foreach (var (spike, velocity) in spikes)
                if (spike) { spike.position += velocity * Time.deltaTime; spike.localScale *= 0.985f; }
            yield return null;
        }
        foreach (var (spike, _) in spikes)
            if (spike) { BossFx.Burst(spike.position, "Pink", 2, 0.08f); Object.Destroy(spike.gameObject); }
    }

    /// <summary>A red gate rises out of the water facing away from the island, with a waterfall pouring through it, then sinks.</summary>
    static IEnumerator Gate(Vector3 at, float seconds)
    {
        // Two posts, two beams and a gold trim as separate pieces, with a waterfall column; the
        // gate rises over 0.6 s and sinks over the last 0.6 s.
        var lacquer = BossVfx.Solid(new Color(0.8f, 0.12f, 0.08f));
        var trim = BossVfx.Glow(Gold, 2f);
        var parts = new List<(Transform piece, Vector3 offset, Vector3 scale)>();
        // Stores each piece with its offset and size, so all of them can be placed from 'at' every
        // frame.
        void Add(Mesh m, Material mat, Vector3 pos, Vector3 size) => parts.Add((WeaponFx.Piece(m, mat), pos, size));
        // Points away from the island centre; without an island it falls back to a point one unit
        // forward, so the gate then faces back along -forward.
        var away = VecExt.Flat(at - (FortressIsland.Instance ? FortressIsland.Instance.Center : at + Vector3.forward));
        var side = Vector3.Cross(Vector3.up, away.normalized);
        Add(WeaponFx.Cube, lacquer, side * 4f + Vector3.up * 5f, new Vector3(0.9f, 10f, 0.9f));
        Add(WeaponFx.Cube, lacquer, -side * 4f + Vector3.up * 5f, new Vector3(0.9f, 10f, 0.9f));
        Add(WeaponFx.Cube, lacquer, Vector3.up * 9.6f, new Vector3(11f, 0.7f, 1f));
        Add(WeaponFx.Cube, trim, Vector3.up * 10.2f, new Vector3(12f, 0.35f, 1.2f));
        Add(WeaponFx.Cube, lacquer, Vector3.up * 8f, new Vector3(9f, 0.5f, 0.7f));
        var fall = WeaponFx.Piece(WeaponFx.Cyl, BossVfx.Wash(new Color(0.55f, 0.82f, 1f, 0.5f)));
        var fallMat = fall.GetComponent<MeshRenderer>().sharedMaterial;
        BossAudio.Sound("ItemHitWaterHeavy_V3", at, 1f, AudioDistance.Far);
        // The gate faces along the horizontal axis at right angles to 'side', so its posts stand
        // across that axis.
        var facing = Quaternion.LookRotation(Vector3.Cross(side, Vector3.up));
        for (var t = 0f; t < seconds; t += Time.deltaTime)
        {
            var open = Mathf.Min(1f, t / 0.6f) * Mathf.Min(1f, (seconds - t) / 0.6f);
            foreach (var (piece, offset, scale) in parts)
            {
                // When closed the pieces sit 11 units lower, below the water.
                piece.position = at + offset - Vector3.up * 11f * (1f - open);
                piece.rotation = facing;
                piece.localScale = scale;
            }
            if (fall)
            {
                // The waterfall column rises and lengthens with open, spinning at 200 degrees per
                // second.
                fall.position = at + Vector3.up * 9f * open;
                fall.localScale = new Vector3(3f, 9f * open + 0.01f, 3f);
                fall.rotation = Quaternion.Euler(0f, t * 200f, 0f);
            }
            WeaponFx.Emit(WeaponFx.Foam, at + VecExt.Flat(Random.insideUnitSphere) * 3f, 2, Vector3.up);
            if (Random.value < 0.5f) WeaponFx.Emit(WeaponFx.Drops, at + Vector3.up * 18f * open, 3, Vector3.up);
            yield return null;
        }
        foreach (var (piece, _, _) in parts) if (piece) Object.Destroy(piece.gameObject);
        if (fall) Object.Destroy(fall.gameObject);
        Object.Destroy(fallMat);
    }

    /// <summary>A blood-red beam from the eye's pupil that sweeps across the ground, scorching it; with
    /// <paramref name="pupils"/> a second beam from the second pupil sweeps the other way.</summary>
    static IEnumerator Gaze(int id, Vector3 eye, Vector3 far, float seconds, int sweep, bool pupils = false)
    {
        // The second pair of lines exists only for the twin beam and is destroyed at the end if it
        // was made.
        var glow = WeaponFx.Line("BossGaze", BossVfx.Glow(Blood, 6f), 2.6f);
        var core = WeaponFx.Line("BossGazeCore", BossVfx.Glow(new Color(1f, 0.85f, 0.8f), 8f), 0.6f);
        glow.positionCount = core.positionCount = 2;
        LineRenderer glow2 = null, core2 = null;
        if (pupils)
        {
            glow2 = WeaponFx.Line("BossGaze", BossVfx.Glow(Blood, 6f), 2.6f);
            core2 = WeaponFx.Line("BossGazeCore", BossVfx.Glow(new Color(1f, 0.85f, 0.8f), 8f), 0.6f);
            glow2.positionCount = core2.positionCount = 2;
        }
        var body = BossFx.BodyOf(id);
        var seer = body ? body.GetComponent<BossEye>() : null;
        var sparks = BossVfx.Sparks(Fire);
        var start = new Vector3(eye.x, BossFx.Ground(eye), eye.z);
        var forward = ((Vector3)VecExt.Flat(far - start)).normalized;
        var dist = VecExt.Flat(far - start).magnitude;
        BossAudio.Sound("Ignite", far, 0.7f, AudioDistance.Far);
        Vector3 lastMark = Vector3.zero, lastMark2 = Vector3.zero;
        for (var t = 0f; t < seconds && core; t += Time.deltaTime)
        {
            // The first beam sweeps from -sweep to +sweep degrees over the time, and end2 mirrors
            // it from +sweep to -sweep.
            var end = start + Quaternion.Euler(0f, Mathf.Lerp(-sweep, sweep, t / seconds), 0f) * forward * dist;
            end.y = BossFx.Ground(end);
            var end2 = start + Quaternion.Euler(0f, Mathf.Lerp(sweep, -sweep, t / seconds), 0f) * forward * dist;
            end2.y = BossFx.Ground(end2);
            // The eye looks at the first beam's end, or at the midpoint of both ends for the twin,
            // turning with a rate of 0.2.
            if (seer) seer.LookAt(pupils ? Vector3.Lerp(end, end2, 0.5f) : end, 0.2f);
            // The beam starts at the eye's pupil when it has a BossEye, otherwise at the body, and
            // otherwise at the given eye point.
            var origin = seer ? seer.Pupil : body ? body.position : eye;
            glow.SetPosition(0, origin); glow.SetPosition(1, end);
            core.SetPosition(0, origin); core.SetPosition(1, end);
            glow.widthMultiplier = 2.2f + 0.5f * Mathf.Sin(t * 40f);
            WeaponFx.Emit(sparks, end, 4, Vector3.up, null, 0.14f);
            BossVfx.Dust(end, 0.6f, 1);
            // A scar every 1.8 units the end travels (3.24 is 1.8 squared), for each beam
            // separately.
            if ((end - lastMark).sqrMagnitude > 3.24f)
            {
                lastMark = end;
                BossVfx.Scar(end, 1.2f, Blood, 6f);
            }
            if (pupils && core2)
            {
                // Without a BossEye the second beam starts from the same origin as the first.
                var origin2 = seer ? seer.PupilAt(SecondPupilYaw) : origin;
                glow2.SetPosition(0, origin2); glow2.SetPosition(1, end2);
                core2.SetPosition(0, origin2); core2.SetPosition(1, end2);
                glow2.widthMultiplier = 2.2f + 0.5f * Mathf.Sin(t * 40f + 1.7f);
                WeaponFx.Emit(sparks, end2, 4, Vector3.up, null, 0.14f);
                if ((end2 - lastMark2).sqrMagnitude > 3.24f)
                {
                    lastMark2 = end2;
                    BossVfx.Scar(end2, 1.2f, Blood, 6f);
                }
            }
            yield return null;
        }
        if (glow) Object.Destroy(glow.gameObject);
        if (core) Object.Destroy(core.gameObject);
        if (glow2) Object.Destroy(glow2.gameObject);
        if (core2) Object.Destroy(core2.gameObject);
    }

    /// <summary>A second pupil opens beside the eye's own and closes once its time runs out; a repeat call only extends
    /// the time.</summary>
    static readonly Dictionary<int, float> Pupils = new();
    /// <summary>
    /// Only the first call for an id draws; repeat calls only raise the time in Pupils and return.
    /// </summary>
    static IEnumerator SecondPupil(int id, float seconds)
    {
        var busy = Pupils.ContainsKey(id);
        // Max means a repeat can only extend the pupil's time, never shorten it.
        Pupils[id] = Mathf.Max(busy ? Pupils[id] : 0f, Time.time + seconds);
        if (busy) yield break;
        var eye = BossEye.Of(id);
        // Without an eye there is nothing to draw on, so the entry is removed at once and a later
        // call can try again.
        if (!eye) { Pupils.Remove(id); yield break; }
        var iris = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(Blood, 6f));
        var slit = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Solid(new Color(0.04f, 0.01f, 0.02f)));
        var rim = WeaponFx.Piece(WeaponFx.Torus, BossVfx.Glow(new Color(1f, 0.85f, 0.75f), 8f));
        var grow = 0f;
        for (var t = 0f; eye; t += Time.deltaTime)
        {
            // The loop ends once the time is past and the pupil has shrunk to almost nothing, or
            // when the entry has gone.
            if (!Pupils.TryGetValue(id, out var until) || Time.time >= until && grow <= 0.01f) break;
            // The pupil opens fully in 0.5 s and closes in 0.25 s.
            grow = Mathf.MoveTowards(grow, Time.time < until ? 1f : 0f, Time.deltaTime / (Time.time < until ? 0.5f : 0.25f));
            var s = Mathf.SmoothStep(0f, 1f, grow) * (1f + 0.06f * Mathf.Sin(t * 20f));
            var at = eye.PupilAt(SecondPupilYaw);
            // Outward from the eye's middle through the second pupil's spot, so the iris, slit and
            // rim lie flat on the eye's surface.
            var outward = ((Vector3)(at - eye.Middle)).normalized;
            var aim = Quaternion.LookRotation(outward);
            iris.SetPositionAndRotation(at - outward * 0.1f, aim);
            iris.localScale = new Vector3(1.1f, 1.1f, 0.14f) * s;
            slit.SetPositionAndRotation(at - outward * 0.05f, aim);
            slit.localScale = new Vector3(0.35f, 0.8f, 0.16f) * s;
            rim.SetPositionAndRotation(at - outward * 0.08f, aim);
            rim.localScale = Vector3.one * 1.3f * s;
            yield return null;
        }
        Pupils.Remove(id);
        if (iris) Object.Destroy(iris.gameObject);
        if (slit) Object.Destroy(slit.gameObject);
        if (rim) Object.Destroy(rim.gameObject);
    }

    /// <summary>The sky goes red and a blood sun swells above the target, fed by a beam from the eye, while lightning
    /// strikes around the field.</summary>
    static IEnumerator Judgment(int id, Vector3 eye, Vector3 core, float seconds, float field)
    {
        // The field is at least 12, so the lightning always spreads over a sizeable area.
        field = Mathf.Max(12f, field);
        H.RedSky(true);
        BossAudio.Sound("BossFightIntro", core, 1f, AudioDistance.Far);
        var sun = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(Blood, 5f));
        var beam = WeaponFx.Line("BossJudgment", BossVfx.Glow(Blood, 6f), 0.2f);
        beam.positionCount = 2;
        var body = BossFx.BodyOf(id);
        // The sun hangs 9 units above the target.
        var over = core + Vector3.up * 9f;
        for (var t = 0f; t < seconds && sun; t += Time.deltaTime)
        {
            var grow = t / seconds;
            sun.position = over;
            // The sun grows with the square of progress, from 0.5 to 6.5, with a slight pulse.
            sun.localScale = Vector3.one * (0.5f + 6f * grow * grow) * (1 + 0.04f * Mathf.Sin(t * 30f));
            // The eye is looked up every frame, so a BossEye added or lost during the move is
            // picked up.
            var seer = body ? body.GetComponent<BossEye>() : null;
            if (seer) seer.LookAt(over, 0.2f);
            beam.SetPosition(0, seer ? seer.Pupil : body ? body.position : eye);
            beam.SetPosition(1, over);
            beam.widthMultiplier = 0.2f + 1.6f * grow;
            // The strike chance per frame rises from 8% to 38% as the sun grows.
            if (Random.value < 0.08f + 0.3f * grow)
                H.StartCoroutine(BossFx.Lightning(core + (Vector3)VecExt.Flat(Random.insideUnitSphere) * field, new Color(1f, 0.2f, 0.2f)));
            if (Random.value < 0.3f)
            {
                var src = over + Random.onUnitSphere * 10f;
                WeaponFx.Emit(BossVfx.Sparks(Blood), src, 1, over - src, null, 0.2f, (over - src) * 2f, 0.5f);
            }
            yield return null;
        }
        if (sun) Object.Destroy(sun.gameObject);
        if (beam) Object.Destroy(beam.gameObject);
    }

    /// <summary>
    /// The final blow at the centre: game explosions, a shock at least 28 across, and eight extra
    /// lightning impacts across a field larger than 12.
    /// </summary>
    static void Verdict(Vector3 core, float field)
    {
        // A VFXManager exception is caught and dropped, so the rest of the blow still plays.
        try { VFXManager.Play("LavaExplosion", core); VFXManager.Play("VolcanoEruption", core); } catch { }
        WeaponFx.Game("BiggestExplosion", core + Vector3.up * 2f, Vector3.up);
        BossVfx.Impact(core, 6f, Blood, Basalt, true);
        BossVfx.Shock(core, Mathf.Max(28f, field), Blood, 0.9f, 0.85f);
        // Fields of 12 or less get no extra strikes.
        for (var i = 0; i < (field > 12f ? 8 : 0); i++)
        {
            var at = core + (Vector3)VecExt.Flat(Random.insideUnitSphere) * field * 0.85f; at.y = BossFx.Ground(at);
            H.StartCoroutine(BossFx.Lightning(at, new Color(1f, 0.2f, 0.2f)));
            BossVfx.Impact(at, 2f, Blood, Basalt, true);
        }
        BossAudio.Sound("LavaWhaleDeathExplosion", core, 1f, AudioDistance.Far);
        Shake(core, 1f);
        // The white overlay goes to every client, whatever its distance.
        H.Overlay(OverlayKind.White, 0.6f);
    }

    /// <summary>A fleshy tentacle drawn as a tube along a bent path, with suckers down its underside.</summary>
    class Tentacle
    {
        /// <summary>
        /// Sets the curl height when raised and the full length when laid flat.
        /// </summary>
        public readonly float Length;
        /// <summary>
        /// A random phase offset, so arms made together do not sway in step.
        /// </summary>
        public readonly float Seed;
        readonly BossVfx.Tube _tube = new(BossVfx.Solid(new Color(0.55f, 0.06f, 0.12f)), 7);
        readonly List<Transform> _suckers = new();
        /// <summary>
        /// Twelve points along the arm, rewritten on every Pose.
        /// </summary>
        readonly Vector3[] _path = new Vector3[12];

        /// <summary>
        /// Makes six sucker balls that Pose positions; they belong to the tentacle until Destroy.
        /// </summary>
        public Tentacle(float length)
        {
            Length = length;
            Seed = Random.value * 10f;
            for (var i = 0; i < 6; i++)
                _suckers.Add(WeaponFx.Piece(WeaponFx.Ball, BossVfx.Solid(new Color(1f, 0.65f, 0.65f))));
        }

        /// <summary>Bends the arm from <paramref name="root"/> toward a point: <paramref name="rise"/> lifts it out of the
        /// ground, <paramref name="lash"/> lays it out flat toward the point.</summary>
        public void Pose(Vector3 root, Vector3 toward, float rise, float lash, float t)
        {
            var fwd = VecExt.Flat(toward - root).normalized;
            var side = Vector3.Cross(Vector3.up, fwd);
            for (var i = 0; i < _path.Length; i++)
            {
                var f = (float)i / (_path.Length - 1);
                // The height blends from a raised curl, up to 0.85 of the length, to a low arch
                // 0.4 to 2.4 high as lash goes from 0 to 1.
                var height = Mathf.Lerp(Mathf.Sin(f * Mathf.PI * 0.55f) * Length * 0.85f, 0.4f + Mathf.Sin(f * Mathf.PI) * 2f, lash);
                // Unlashed, the reach curls back: at f = 1 it is -0.05 of the length, behind the
                // root. Lashed, it runs the full length ahead.
                var reach = Mathf.Lerp(f * Length * 0.25f - f * f * Length * 0.3f, f * Length, lash);
                // The sway grows toward the tip and is zero at the root, so the base stays put.
                var sway = side * Mathf.Sin(t * 2.4f + Seed + f * 3f) * f * 1.2f;
                // At rise 0 the whole arm sits 3 units below the root, hidden in the ground or
                // water.
                _path[i] = root + Vector3.up * (height * rise - (1f - rise) * 3f) + fwd * reach + sway;
            }
            _tube.Set(_path, 0.75f, 0.06f);
            for (var i = 0; i < _suckers.Count; i++)
            {
                // Suckers sit on path points 2 to 7, so neither the base nor the tip gets one.
                var j = 2 + i;
                var at = _path[j];
                // The normal is at right angles to both the segment and the side axis, so each
                // sucker sits on one face of the tube.
                var normal = Vector3.Cross(_path[j + 1] - at, side).normalized;
                // Suckers shrink and sit closer to the tube toward the tip: 0.7 out at the base
                // end, 0.1 near the tip.
                _suckers[i].position = at + normal * Mathf.Lerp(0.7f, 0.1f, j / 11f);
                _suckers[i].localScale = Vector3.one * Mathf.Lerp(0.38f, 0.12f, j / 11f);
            }
        }

        /// <summary>
        /// Frees the tube and every sucker; the arm must not be posed again afterwards.
        /// </summary>
        public void Destroy()
        {
            _tube.Destroy();
            foreach (var s in _suckers) if (s) Object.Destroy(s.gameObject);
        }
    }
}
