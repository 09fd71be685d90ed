/*
 * The members of Weapons that the rest of its files call but that stood only in its other, older
 * version: the client views of the rocket, star, claw, boomerang, bubble, hook, whirlpool, sonic
 * and soul shots, the shark's client half, and the absorber's boss-trophy move with the segment
 * test it aims by.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
    // ---- rocket: big fast shell, spins, explosion crowns it
    IEnumerator RocketView(Vector3 a, Vector3 b, float flight)
    {
        // Flies the shell in a straight line from a to b at constant speed over flight seconds,
        // then plays the impact at b. The impact plays even if the shell object was destroyed
        // early, because the loop only stops on a missing transform and the effects below are not
        // guarded by it.
        Transform rocket = new GameObject("FortressRocket").transform;
        Models.Attach("RocketShell", rocket, new Vector3(0.12f, 0.12f, 0.5f));
        // Below a 0.1-unit gap (squared 0.01) the direction falls back to world forward, so
        // LookRotation never gets a zero vector.
        Vector3 dir = (b - a).sqrMagnitude > 0.01f ? (b - a).normalized : Vector3.forward;
        rocket.rotation = Quaternion.LookRotation(dir);
        float nextPuff = 0f;
        for (float t = 0f; t < flight && rocket; t += Time.deltaTime)
        {
            rocket.position = Vector3.Lerp(a, b, t / flight);
            rocket.Rotate(0, 0, 720f * Time.deltaTime, Space.Self);   // the RPG spin
            // Puffs are timed by flight time, not frames: one every 0.025 s, so at 60 fps (about
            // 0.017 s a frame) roughly every second frame emits, and a slow frame emits at most
            // once.
            if (t >= nextPuff)
            {
                nextPuff = t + 0.025f;
                // The tail point sits 0.3 units behind the shell along the reversed flight
                // direction, so the trail leaves from its back end.
                Vector3 tail = rocket.position - dir * 0.3f;
                WeaponFx.Emit(WeaponFx.Sparks("Orange"), tail, 2, -dir);
                WeaponFx.Emit(WeaponFx.Dust, tail, 1, -dir,
                    new Color(0.75f, 0.75f, 0.75f), Random.Range(0.35f, 0.6f),
                    -dir * 0.6f + Random.insideUnitSphere * 0.4f, 0.9f);
            }
            yield return null;
        }
        if (rocket) Object.Destroy(rocket.gameObject);
        WeaponFx.Game("SmallExplosion", b + Vector3.up * 0.3f, Vector3.up);
        Fx.Sound("Explosion", b, 0.55f, AudioDistance.Far);
        // Each of the 16 sparks gets its own velocity: a random unit direction times 6 to 11, plus
        // 2 upward, so the burst leans upward.
        for (int i = 0; i < 16; i++)
            WeaponFx.Emit(WeaponFx.Sparks("Orange"), b + Vector3.up * 0.4f, 1, default, null,
                0.12f, Random.onUnitSphere * Random.Range(6f, 11f) + Vector3.up * 2f, 0.3f);
        // The splash plays only when the impact point is no more than 0.2 above the water surface
        // sampled at b.
        if (b.y <= WaterManager.GetWaterHeight(b) + 0.2f) WeaponFx.Game("WaterSplash", b);
    }

    // ---- starfish bullet: a spinning star, point first
    IEnumerator StarView(Vector3 a, Vector3 b)
    {
        Transform star = new GameObject("FortressStar").transform;
        // The model is attached, and then its own scale is set to 1.4 on every axis.
        Models.Attach("Starfish", star, Vector3.one * 0.3f).transform.localScale = Vector3.one * 1.4f;
        // Flight time follows distance at 40 units per second, clamped to 0.08 to 0.4 s: 10 units
        // gives 0.25 s, 2 units gives 0.08 s and 30 units gives 0.4 s.
        float time = Mathf.Clamp((b - a).magnitude / 40f, 0.08f, 0.4f);
        for (float t = 0f; t < time && star; t += Time.deltaTime)
        {
            star.position = Vector3.Lerp(a, b, t / time);
            // The path heading is tilted 90 degrees about x and then spun about z by 2400 degrees
            // per second of flight.
            star.rotation = Quaternion.LookRotation((b - a).normalized) * Quaternion.Euler(90f, 0f, t * 2400f);
            yield return null;
        }
        if (star) Object.Destroy(star.gameObject);
        WeaponFx.Emit(WeaponFx.Sparks("Orange"), b, 6, Vector3.up);
    }

    // ---- lobster claw: out on a rope, snap, a fish is flung
    private IEnumerator ClawView(int who, System.Func<Vector3> muzzle, Vector3 b, int fishId)
    {
        // muzzle is called again on every frame, so the rope's near end follows a moving shooter.
        // a only fixes where the outbound flight starts.
        Vector3 a = muzzle();
        Transform claw = new GameObject("FortressClawShot").transform;
        Models.Attach("LobsterClaw", claw, new Vector3(0.12f, 0.12f, 0.45f)).transform.localScale = Vector3.one * 1.6f;
        var rope = new WeaponFx.Rope(18, 0.05f);
        rope.Start(a, a);
        // Travels at 60 units per second, clamped to 0.05 to 0.45 s. For example, 15 units gives
        // 0.25 s.
        float outTime = Mathf.Clamp((b - a).magnitude / 60f, 0.05f, 0.45f);
        for (float t = 0f; t < outTime && claw; t += Time.deltaTime)
        {
            Vector3 at = Vector3.Lerp(a, b, t / outTime);
            claw.SetPositionAndRotation(at, Quaternion.LookRotation(b - a));
            // The rope's far end is 0.25 behind the claw along its facing, so the line meets the
            // claw's back. The last argument is 0.1 on the way out and 0.2 on the way back.
            rope.Step(muzzle(), at - claw.forward * 0.25f,
                0.1f);
            yield return null;
        }
        Fx.SoundRandom("KnifeHit_0", 1, 4, b, 0.9f, AudioDistance.Medium);
        // A fish hit gets 10 sparks and a miss gets 4. fishId 0 counts as a miss.
        WeaponFx.Emit(WeaponFx.Sparks("Orange"), b, fishId != 0 ? 10 : 4, Vector3.up);
        if (fishId != 0)
        {                           // the hug, then the fling
            WeaponFx.Game("BloodSmall", b, Vector3.up);
            // The fling runs as its own coroutine, so the claw starts back at once instead of
            // waiting for it.
            StartCoroutine(FlungView(fishId));
        }
        else WeaponFx.Emit(WeaponFx.Dust, b, 3, Vector3.up);
        // The return eases in: t*t/0.04 is (t/0.2) squared, so at t = 0.1 the claw is a quarter of
        // the way. It aims at the current muzzle each frame.
        for (float t = 0f; t < 0.2f && claw; t += Time.deltaTime)
        {
            Vector3 at = Vector3.Lerp(b, muzzle(), t * t / 0.04f);
            claw.position = at;
            rope.Step(muzzle(), at - claw.forward * 0.25f, 0.2f);
            yield return null;
        }
        if (claw) Object.Destroy(claw.gameObject);
        // The rope is torn down even when the claw was destroyed elsewhere.
        rope.Destroy();
    }

    /// <summary>
    /// Runs about 20 steps of 0.03 s. It looks up the fish view anew on each step, so the drops
    /// follow the fish and are skipped once it is gone, while the loop still runs its full length.
    /// </summary>
    IEnumerator FlungView(int fishId)
    {
        for (float t = 0f; t < 0.6f; t += 0.03f)
        {
            Transform f = FishView(fishId);
            if (f) WeaponFx.Emit(WeaponFx.Drops, f.position + Vector3.up * 0.5f, 2, Vector3.up);
            yield return new WaitForSeconds(0.03f);
        }
    }

    // ---- boomerang: real loot is gathered as it sweeps
    IEnumerator BoomerangView(int who, Vector3 a, Vector3 b)
    {
        // Sweeps along BoomerangAt for Weapons.ClawAim seconds, or until the root is destroyed.
        GameObject root = new GameObject("FortressBoomerang");
        Models.Attach("Boomerang", root.transform, new Vector3(0.6f, 0.08f, 0.2f));
        // t is advanced after the yield, so the first frame is drawn at t = 0.
        float next = 0f, t = 0f;
        while (t < Weapons.ClawAim && root)
        {
            Vector3 at = BoomerangAt(a, b, t);
            // loot along the sweep is picked up, a few times a second
            if (Time.time >= _nextBoomerangPick)
            {
                _nextBoomerangPick = Time.time + 0.12f;
                if (Loot.Instance) Loot.Instance.ServerBoomerangPick(at, 1.8f);
            }
            root.transform.position = at;
            // Spins 1300 degrees per second about the vertical axis.
            root.transform.rotation = Quaternion.Euler(0, t * 1300f, 0);
            if (t >= next)
            {
                // The trail emits every 0.015 s of flight, from a tip 0.3 units along the
                // boomerang's right side, plus foam at its centre.
                next = t + 0.015f;
                Vector3 tip = at + root.transform.right * 0.3f;
                WeaponFx.Emit(WeaponFx.Drops, tip, 1, default, null, -1f, root.transform.forward * 3f + Vector3.up, 0.5f);
                WeaponFx.Emit(WeaponFx.Foam, at, 1, default, null, Random.Range(0.18f, 0.3f), Vector3.zero, 0.25f);
            }
            yield return null;
            t += Time.deltaTime;
        }
        // If the root was destroyed elsewhere, the closing whoosh and drops are skipped.
        if (root)
        {
            Fx.Sound("PickupWhoosh", root.transform.position, 0.7f, AudioDistance.Medium);
            WeaponFx.Emit(WeaponFx.Drops, root.transform.position, 10, Vector3.up);
            Object.Destroy(root);
        }
    }

    // ---- bubble blower: a globe floats out, inflates on a fish, pops
    private IEnumerator BubbleView(Vector3 a, Vector3 b, int fishId, float seconds)
    {
        // First the shot takes a fixed 0.3 s from a to b, whatever the distance. Then, if a fish
        // view exists, a bubble grows over the fish for seconds and pops.
        Transform shot = WeaponFx.Billboard(WeaponFx.BubbleTex, "Bubble", Color.white);
        float next = 0f;
        for (float t = 0f; t < 0.3f && shot; t += Time.deltaTime)
        {
            // Bobs vertically by up to 0.06 units, at 26 radians per second.
            shot.position = Vector3.Lerp(a, b, t / 0.3f)
                + Vector3.up * Mathf.Sin(t * 26f) * 0.06f;
            WeaponFx.Face(shot);
            float wob = Mathf.Sin(t * 38f) * 0.12f;
            // Width grows as height shrinks. At wob 0.12 the scale is (0.672, 0.484, 0.55), and
            // 0.55 is the base size.
            shot.localScale = new Vector3(1f + wob, 1f - wob, 1f) * 0.55f;
            if (t >= next)
            {
                next = t + 0.02f;
                WeaponFx.Emit(WeaponFx.Bubbles, shot.position, 1, default, null,
                    Random.Range(0.1f, 0.2f), Random.insideUnitSphere * 0.6f + Vector3.up * 0.4f, 0.6f);
            }
            yield return null;
        }
        if (shot) Object.Destroy(shot.gameObject);
        // The fish is looked up only after the shot lands. With no view, for example fishId 0 or a
        // fish already gone, a small pop at b ends the effect.
        Transform fish = FishView(fishId);
        if (!fish)
        {
            Pop(b, 0.6f);
            yield break;
        }
        // Twice the fish's height scale, but at least 1.2. A fish with y scale 1.5 gets 3.
        float size = 2f * Mathf.Max(0.6f, fish.localScale.y);
        Transform bubble = WeaponFx.Billboard(WeaponFx.BubbleTex, "Bubble", Color.white);
        next = 0f;
        // Ends after seconds, or earlier if the fish or the bubble disappears. A vanished fish
        // still leaves the bubble to pop below.
        for (float t = 0f; t < seconds && fish && bubble; t += Time.deltaTime)
        {
            bubble.position = fish.position + Vector3.up * 0.6f * fish.localScale.y;
            WeaponFx.Face(bubble);
            float sway = Mathf.Sin(t * 5f) * 0.05f;
            // Smoothly inflates from zero over the first 0.2 s, because t*5 reaches 1 there. It
            // then sways by up to 5 percent.
            bubble.localScale = new Vector3(1f + sway, 1f - sway, 1f)
                * size * Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t * 5f));
            if (t >= next)
            {
                // Rising bubbles are emitted every 0.2 s, scattered within 0.4 of the bubble's
                // size around it.
                next = t + 0.2f;
                WeaponFx.Emit(WeaponFx.Bubbles, bubble.position + Random.insideUnitSphere * size * 0.4f, 1, default, null,
                    Random.Range(0.12f, 0.22f), Vector3.up * Random.Range(0.5f, 1f), 1.2f);
            }
            yield return null;
        }
        if (bubble)
        {
            Fx.SoundRandom("ItemHitWaterLight_V", 1, 3, bubble.position, 0.8f, AudioDistance.Medium);
            Pop(bubble.position, size * 0.6f);
            Object.Destroy(bubble.gameObject);
        }
    }

    // ---- crab hook: a claw on a line. a fish is held and reeled; the ground
    // just catches the claw before it comes back.
    IEnumerator HookView(System.Func<Vector3> muzzle, Vector3 b, int fishId, bool item = false)
    {
        // item only changes whether blood plays on a catch. All other steps are shared.
        Vector3 a = muzzle();
        Vector3 dir = (b - a).sqrMagnitude > 0.0001f ? (b - a).normalized : Vector3.forward;
        WeaponFx.Game("PistolFire", a, dir);
        Transform claw = new GameObject("FortressClaw").transform;
        Models.Attach("GrappleClaw", claw, new Vector3(0.12f, 0.12f, 0.4f)).transform.localScale = Vector3.one * 1.5f;
        var rope = new WeaponFx.Rope(18, 0.04f);
        rope.Start(a, a);
        // The fish is looked up once, at launch. The claw flies to a fixed point 0.5 above where
        // the fish was then, even if it moves during the flight.
        Transform fish = FishView(fishId);
        Vector3 aim = fish ? fish.position + Vector3.up * 0.5f : b;
        // Travels at 60 units per second, clamped to 0.1 to 0.35 s.
        float outTime = Mathf.Clamp((aim - a).magnitude / 60f, 0.1f, 0.35f);
        for (float t = 0f; t < outTime && claw; t += Time.deltaTime)
        {
            Vector3 at = Vector3.Lerp(a, aim, t / outTime);
            claw.SetPositionAndRotation(at, Quaternion.LookRotation(aim - a));
            rope.Step(muzzle(), at - claw.forward * 0.3f, 0.12f);
            yield return null;
        }
        if (fish)
        {                              // the catch: cling, then reel in
            Fx.Sound("CrabFishingRodReelIn", a, 0.8f, AudioDistance.Medium);
            WeaponFx.Game("BulletHit", aim, -dir);
            if (!item) WeaponFx.Game("BloodSmall", aim, Vector3.up);    // an item's not hurt - it's claimed
            WeaponFx.Emit(WeaponFx.Sparks("Gold"), aim, 10, -dir);
            // For 0.75 s the claw rides 0.5 above the fish as it moves, facing away from the
            // muzzle. The rope's last argument is 0 here.
            for (float t = 0f; t < 0.75f && fish && claw; t += Time.deltaTime)
            {
                Vector3 at = fish.position + Vector3.up * 0.5f;
                claw.SetPositionAndRotation(at, Quaternion.LookRotation(at - muzzle()));
                rope.Step(muzzle(), at - claw.forward * 0.3f, 0f);
                yield return null;
            }
        }
        else
        {                              // the ground: the claw bites, then comes back
            WeaponFx.Game("BulletHit", aim, -dir);
            WeaponFx.Emit(WeaponFx.Sparks("Gold"), aim, 6, -dir);
            WeaponFx.Emit(WeaponFx.Dust, aim, 3, Vector3.up);
            // A 0.12 s bite pause: the claw stays at the aim point while the rope keeps stepping.
            for (float t = 0f; t < 0.12f; t += Time.deltaTime)
            {
                rope.Step(muzzle(), aim - claw.forward * 0.3f,
                    0.3f);
                yield return null;
            }
            for (float t = 0f; t < 0.35f && claw; t += Time.deltaTime) // reel the claw back in
            {
                // 0.1225 is 0.35 squared, so this is (t/0.35) squared: an eased-in return aimed at
                // the current muzzle.
                Vector3 at = Vector3.Lerp(aim, muzzle(), t * t / 0.1225f);
                claw.position = at;
                // The last rope argument fades linearly from 0.3 to 0 over the return.
                rope.Step(muzzle(), at - claw.forward * 0.3f, 0.3f * (1f - t / 0.35f));
                yield return null;
            }
        }
        if (claw) Object.Destroy(claw.gameObject);
        rope.Destroy();
    }

    /// <summary>
    /// An orb is lobbed from a to b. After it lands, two counter-scaled water funnels and a foam
    /// ring spin at b for seconds.
    /// </summary>
    private IEnumerator WhirlView(Vector3 a, Vector3 b, float seconds)
    {
        Vector3 dir = (b - a).normalized;
        WeaponFx.Game("ShotgunFire", a, dir);
        WeaponFx.Emit(WeaponFx.Drops, a, GatlingBarrelBase,
            dir + Vector3.up * 0.3f, null, -1f, null, -1f);
        Transform orb = new GameObject("FortressWhirlOrb").transform;
        WeaponFx.Piece(WeaponFx.Ball, WeaponFx.Water("Orb", new Color(0.30f, 0.60f, 1f, .85f)), orb).localScale = Vector3.one * 0.45f;
        WeaponFx.Piece(WeaponFx.Cube, WeaponFx.Emissive("OrbCore",
                new Color(BoomerangSlow, 0.75f, 1f), 4f), orb).localScale = Vector3.one * 0.18f;
        // yield return waits for the Lob coroutine to finish before the impact plays. The callback
        // emits a trail at each position p that Lob passes it.
        yield return Lob(orb, a, b, p =>
        {
            WeaponFx.Emit(WeaponFx.Drops, p, 1, Vector3.zero, null, -1f, UnityEngine.Random.insideUnitSphere * 1.5f);
            WeaponFx.Emit(WeaponFx.Foam, p, 1, Vector3.zero, null, GatlingFloor, Vector3.zero, .3f);
        }, true);
        Fx.SoundRandom("ItemHitWaterHeavy_V", 1, 3, b, .9f, AudioDistance.Far);
        WeaponFx.Game("WaterExplosion", b);
        WeaponFx.Game("WaterSplash", b);
        Transform funnel = WeaponFx.Piece(WeaponFx.Funnel,
            WeaponFx.Water("Whirl", new Color(.7f, .88f, 1f, 1f), WeaponFx.SpiralTex));
        Transform inner = WeaponFx.Piece(WeaponFx.Funnel,
            WeaponFx.Water("WhirlInner", new Color(.45f, .65f, 1f, 1f), WeaponFx.SpiralTex));
        ParticleSystem foam = WeaponFx.Orbit(b + Vector3.up * .32f, 5.4f);
        float nextDrop = 0f, spin = 0f;
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            // Grows over the first 0.4 s and shrinks over the last 0.5 s. With seconds = 3, t =
            // 0.2 gives 0.5 and t = 2.75 gives 0.5. If seconds is under 0.9, the ramps overlap and
            // full size is never reached.
            float scale = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t * 2.5f))
                * Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, (seconds - t) * 2f));
            // Both funnels turn the same way. The inner one turns 1.7 times as fast, offset by 40
            // degrees.
            spin += Time.deltaTime * 150f;
            if (funnel)
            {
                funnel.SetPositionAndRotation(b + Vector3.up * 0.3f, Quaternion.Euler(0f, -spin, 0f));
                funnel.localScale = new Vector3(6f, 0.72f, 6f) * scale;
            }
            if (inner)
            {
                inner.SetPositionAndRotation(b + Vector3.up * 0.26f, Quaternion.Euler(0f, -spin * 1.7f + 40f, 0f));
                inner.localScale = new Vector3(3.3f, 0.6f, 3.3f) * scale;
            }
            if (foam) foam.transform.localScale = Vector3.one * Mathf.Max(.05f, scale);
            // Foam emission stops in the last 0.6 s, so the existing particles fade out before the
            // system is destroyed 1.8 s after the loop.
            if (t > seconds - .6f && foam)
            {
                var emission = foam.emission;
                emission.enabled = false;
            }
            // While the funnel is over half size, 3 drops fly every 0.1 s from a random point on
            // its rim. The rim radius is 6*scale, matching the funnel's x and z scale.
            if (t >= nextDrop && scale > .5f)
            {
                nextDrop = t + 0.1f;
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                WeaponFx.Emit(WeaponFx.Drops,
                    b + outward * 6f * scale + Vector3.up * 0.3f, 3,
                    outward + Vector3.up * 1.5f);
            }
            yield return null;
        }
        // The loop always runs the full seconds. These guards cover pieces destroyed elsewhere in
        // the meantime.
        if (funnel) Destroy(funnel.gameObject);
        if (inner) Destroy(inner.gameObject);
        if (foam) Destroy(foam.gameObject, 1.8f);
        WeaponFx.Game("WaterSplash", b);
    }

    private IEnumerator SonicView(Vector3 a, Vector3 b, float half)
    {
        // Works on the horizontal direction only. If a and b differ by less than 0.1 horizontally,
        // nothing plays.
        Vector3 dir = (b - a).Flat().normalized;
        if (dir.sqrMagnitude < 0.01f) yield break;
        float reach = Mathf.Max(1f, (b - a).Flat().magnitude);
        // end is the cone's width at its reach, with the half angle capped at 80 degrees. Reach 10
        // at a 30-degree half angle gives 2*10*0.577, about 11.5.
        float end = 2f * reach * Mathf.Tan(Mathf.Min(80f, half) * Mathf.Deg2Rad);
        WeaponFx.Emit(WeaponFx.Notes, a + dir * BoomerangSlow, 12, dir);
        // Dust is emitted only if ground lies within 3 units below a, at 1.8, 3.6, 5.4 and 7.2
        // units along the direction.
        if (UnityEngine.Physics.Raycast(a, Vector3.down, out var ground, 3f, GameInfo.LevelLayer))
            for (int d = 1; d <= 4; d++)
                WeaponFx.Emit(WeaponFx.Dust, ground.point + dir * d * 1.8f, 3, dir + Vector3.up);
        // Four rings go out 0.07 s apart. Each moves at reach/0.48 for 0.48 s, so it covers the
        // reach: reach 10 gives about 20.8 units per second.
        for (int i = 0; i < 4; i++)
        {
            WeaponFx.Emit(WeaponFx.Rings, a + dir * BoomerangSlow, 1, dir, null, end, dir * (reach / .48f), .48f);
            yield return new WaitForSeconds(.07f);
        }
    }

    /// <summary>
    /// Places n orbs around from, 37 degrees apart at random radii of 0.3 to 1.4. Each floats in
    /// its own coroutine, 0.08 s longer than the one before: orb 0 takes 1.2 s and orb 5 takes 1.6
    /// s. If n is 0 or less, nothing is made.
    /// </summary>
    private void SoulView(Vector3 from, Vector3 to, int n)
    {
        for (int i = 0; i < n; i++)
        {
            Transform t = new GameObject("FortressSoul").transform;
            DontDestroyOnLoad(t.gameObject);
            Models.Attach("SoulOrb", t, Vector3.one * 0.2f, Vector3.zero, true, false);
            t.position = from + Quaternion.Euler(0f, i * 37f, 0f) * Vector3.forward
                * UnityEngine.Random.Range(0.3f, 1.4f);
            StartCoroutine(SoulFloat(t, to, 1.2f + i * 0.08f));
        }
    }

    private IEnumerator SoulFloat(Transform t, Vector3 to, float seconds)
    {
        Vector3 start = t.position;
        // k runs from 0 to 1 over seconds. Squaring k eases the move in, and the sine adds an arc
        // that peaks halfway. The loop ends just short of k = 1, and the orb is destroyed there.
        for (float k = 0f; k < 1f && t; k += Time.deltaTime / seconds)
        {
            t.position = Vector3.Lerp(start, to, k * k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * BoomerangSlow;
            t.Rotate(0f, 180f * Time.deltaTime, 0f);
            yield return null;
        }
        if (t) Destroy(t.gameObject);
    }

    /// <summary>The client's half: a shark leaping up at the origin, then swimming where the host says.</summary>
    private void OnSharkFx(FxEvent e)
    {
        // Arg 0 means the shark is gone. A live view splashes and dives, and the entry is removed
        // either way.
        if (e.Arg == 0)
        {
            if (_sharkViews.TryGetValue(e.PieceId, out var dying) && dying.T)
            {
                WeaponFx.Game("WaterSplash", dying.T.position);
                WeaponFx.Emit(WeaponFx.Foam, dying.T.position, GatlingBarrelBase, Vector3.up);
                StartCoroutine(Dive(dying.T));
            }
            _sharkViews.Remove(e.PieceId);
            return;
        }
        // A missing entry, or one whose transform was destroyed, gets a new view with its leap
        // from From to To. JumpFrom, JumpTo and Born are only set here, so later events do not
        // change them.
        if (!_sharkViews.TryGetValue(e.PieceId, out var s) || !s.T)
        {
            Transform t = new GameObject("FortressShark").transform;
            DontDestroyOnLoad(t.gameObject);
            Models.Attach("Shark", t, new Vector3(0.5f, 0.6f, 2f), Vector3.zero, true, false);
            t.position = e.From;
            s = new SharkView { T = t, JumpFrom = e.From, JumpTo = e.To, Born = Time.time };
            Fx.Sound("FishCaught_Splash", e.From, 0.9f, AudioDistance.Long);
            WeaponFx.Game("WaterExplosion", e.From);
            WeaponFx.Game("WaterSplash", e.From);
        }
        // Every non-zero event refreshes the position, the facing and the Seen time. The
        // write-back stores new views and replaces destroyed ones.
        s.Pos = e.From; s.Face = e.To; s.Seen = Time.time;
        _sharkViews[e.PieceId] = s;
    }

    /// <summary>A chomp at a spot: the shark view nearest to it lunges there.</summary>
    private void SharkBite(Vector3 at)
    {
        // Views with destroyed transforms are skipped. The nearest one, by squared distance, is
        // turned to face the spot and given a 0.35 s bite window. With no live view, nothing
        // happens.
        var v = _sharkViews.Values.Where(x => x.T).OrderBy(x => (x.T.position - at).sqrMagnitude).FirstOrDefault();
        if (v == null) return;
        v.Face = at;
        v.BiteUntil = Time.time + 0.35f;
    }

    /// <summary>
    /// Sinks at 2.5 units per second for 0.6 s, about 1.5 units, then is destroyed.
    /// </summary>
    private static IEnumerator Dive(Transform t)
    {
        for (float k = 0f; k < 1f && t; k += Time.deltaTime / 0.6f)
        {
            t.position += Vector3.down * Time.deltaTime * 2.5f;
            yield return null;
        }
        if (t) Destroy(t.gameObject);
    }

    /// <summary>
    /// Projects p onto segment ab, clamps the projection to the segment, and compares the squared
    /// distance with r squared. For a = (0,0,0), b = (10,0,0), p = (4,0,1) and r = 1.3: t = 0.4,
    /// the closest point is (4,0,0), and 1 &lt;= 1.69 gives true. A segment shorter than 0.01 tests
    /// the distance to a.
    /// </summary>
    static bool NearSegment(Vector3 p, Vector3 a, Vector3 b, float r)
    {
        var ab = VecExt.Flat(b - a);
        var ap = VecExt.Flat(p - a);
        var t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
        return (ap - ab * t).sqrMagnitude <= r * r;
    }

    float TrophyMove(EnemyKind boss, Player who, Vector3 o, Vector3 d, float v)
    {
        var muzzle = Muzzle(who, o, d);
        // Falls back to the player's facing when the aim direction has almost no horizontal part.
        var fwd = VecExt.Flat(d).sqrMagnitude > 0.0001f ? VecExt.Flat(d).normalized : VecExt.Flat(who.Transform.forward).normalized;
        // hit is scaled once here. The delayed closures below capture it and who, and choose their
        // targets only when they fire.
        var hit = v * MoveMult(boss);
        switch (boss)
        {
            case EnemyKind.Warden:
            {
                // Hits the first target within 1 of a 16-unit ray. With none, the move ends early
                // and returns 1 instead of MoveSeconds.
                var end = Reach(o, d, 16f);
                var first = Along(o, end, 1f).FirstOrDefault();
                AbsFx("warden", muzzle, first ? Body(first) : end, who);
                if (!first) return 1f;
                HitNumber(first, Hurt(first, hit, who));
                // The first check repeats because Hurt may have destroyed the target. A non-boss
                // left below a third of its maximum is finished off: hp 90 of 300 gives 270 < 300,
                // so it takes 90 more.
                if (first && first._hp.Value > 0 && !IsBoss(first) && first._hp.Value * 3 < MaxOf(first))
                    HitNumber(first, Hurt(first, first._hp.Value, who));
                break;
            }
            case EnemyKind.Urchin:
            {
                var at = who.Transform.position + Vector3.up;
                // Twelve 14-unit spokes, 30 degrees apart, start from chest height, with spoke 0
                // along fwd. Each spoke hits up to the 2 nearest targets within 1.3 of it, so a
                // target near the centre can be hit by several spokes.
                for (var k = 0; k < 12; k++)
                {
                    var end = at + Quaternion.AngleAxis(360f * k / 12f, Vector3.up) * fwd * 14f;
                    foreach (var it in Targets().Where(c => NearSegment(c.transform.position, at, end, 1.3f))
                                 .OrderBy(c => (c.transform.position - at).sqrMagnitude).Take(2))
                        HitNumber(it, Hurt(it, hit, who));
                }
                AbsFx("urchin", at, at + fwd, who, 12);
                break;
            }
            case EnemyKind.Angler:
            {
                // Non-bosses within 10 of the landing point that stand more than 1.8 from it are
                // pulled to the 1.8 ring.
                var at = Land(o, d, 20f);
                AbsFx("angler", muzzle, at, who);
                foreach (var it in Within(at, 10f).Where(c => !IsBoss(c)))
                {
                    var off = VecExt.Flat(it.transform.position - at);
                    if (off.magnitude > 1.8f) Siege.Instance.ServerPull(it, at + off.normalized * 1.8f, 0.6f, false);
                }
                StartCoroutine(After(0.8f, () =>
                {
                    // The burst hits and then holds what it drew in for 1.5 s (a boss only slowed).
                    foreach (var it in Within(at, 1.8f))
                    {
                        HitNumber(it, Hurt(it, hit, who));
                        Siege.Instance.Slow(it, IsBoss(it) ? 0.5f : 1f, 1.5f);
                    }
                }));
                break;
            }
            case EnemyKind.Steed:
            {
                // Everything within 5 is hurt. Non-bosses are pushed 7 outward, or along fwd when
                // within 0.1 of the centre.
                var at = Land(o, d, 18f);
                AbsFx("steed", at, at, who);
                foreach (var it in Within(at, 5f))
                {
                    HitNumber(it, Hurt(it, hit, who));
                    var off = VecExt.Flat(it.transform.position - at);
                    if (!IsBoss(it)) Siege.Instance.ServerPush(it, (off.sqrMagnitude > 0.01f ? off.normalized : fwd) * 7f);
                }
                break;
            }
            case EnemyKind.Stonefish:
            {
                // Both ends are grounded. Targets within 1.5 of the 14-unit line are hurt and
                // envenomed.
                var from = Ground(who.Transform.position + fwd * 1.5f);
                var to = Ground(from + fwd * 14f);
                AbsFx("stone", from, to, who);
                foreach (var it in Targets().Where(c => NearSegment(c.transform.position, from, to, 1.5f)))
                {
                    HitNumber(it, Hurt(it, hit, who));
                    Envenom(it, 3, hit, who);
                }
                break;
            }
            case EnemyKind.Skyfish:
            {
                // Six points lie 3, 5.5, 8, 10.5, 13 and 15.5 ahead. The bombs fall from 0.35 s to
                // 0.95 s, 0.12 s apart. p is copied per pass, so each closure keeps its own point.
                var points = Enumerable.Range(0, 6).Select(k => Ground(who.Transform.position + fwd * (3f + 2.5f * k))).ToList();
                AbsFx("sky", points[0] + Vector3.up * 6f, points[5] + Vector3.up * 6f, who);
                for (var k = 0; k < points.Count; k++)
                {
                    var p = points[k];
                    StartCoroutine(After(0.35f + 0.12f * k, () =>
                    {
                        // Each bomb bursts where it lands and hits everything within 3 m.
                        AbsFx("bomb", p, p, who);
                        foreach (var it in Within(p, 3f)) HitNumber(it, Hurt(it, hit, who));
                    }));
                }
                break;
            }
            case EnemyKind.Kraken:
            {
                var at = Land(o, d, 18f);
                AbsFx("kraken", at - fwd * 3f, at, who);
                // Everything within 5 is slowed for 3 s, bosses by the smaller value. A 3-second
                // vortex is recorded with damage per second of hit/Scale, and the 0.01 floor stops
                // a division by zero.
                foreach (var it in Within(at, 5f)) Siege.Instance.Slow(it, IsBoss(it) ? 0.5f : 1f, 3f);
                _vortices.Add(new Vortex { At = at, Until = Time.time + 3f, Dps = hit / Mathf.Max(0.01f, Scale), Owner = who.ObjectId });
                break;
            }
            case EnemyKind.Voxel:
            {
                var at = Land(o, d, 20f);
                // side is perpendicular to fwd on the ground plane. The box has a half-extent of 4
                // along both side and fwd.
                var side = Vector3.Cross(Vector3.up, fwd);
                AbsFx("voxel", at, at + fwd, who, 400);
                StartCoroutine(After(0.8f, () =>
                {
                    // The box is 8 m across, as drawn. A fish with less health than ten of these hits
                    // is deleted outright (never a boss); the rest take the hit.
                    var boxed = Targets().Where(c =>
                    {
                        var off = VecExt.Flat(c.transform.position - at);
                        return Mathf.Abs(Vector3.Dot(off, side)) <= 4f && Mathf.Abs(Vector3.Dot(off, fwd)) <= 4f;
                    }).ToList();
                    // A non-boss is deleted when its hp is under ten hits: with hit 50, hp 499 is
                    // deleted and hp 500 takes 50. Deleted targets take their whole current hp.
                    var deleted = boxed.Where(c => !IsBoss(c) && c._hp.Value < hit * 10f).ToList();
                    foreach (var it in boxed) HitNumber(it, Hurt(it, deleted.Contains(it) ? it._hp.Value : hit, who));
                    if (deleted.Count > 0) AbsFx("voxelDelete", at, at + fwd, who, 400);
                }));
                break;
            }
            case EnemyKind.Koi:
            {
                // The breath starts from the player's position at cast time, and Breathe deals its
                // damage.
                var from = who.Transform.position;
                AbsFx("koi", muzzle + fwd * 1.5f, muzzle + fwd * 12f, who, 0, 1500);
                StartCoroutine(Breathe(from, fwd, hit, who));
                break;
            }
            default:
            {
                // Everything within 1.6 of a 45-unit ray is hit. Then the 5 targets nearest the
                // ray's end are each marked and hit again after BoomerangLeg seconds, if they
                // still exist. ToList fixes that set before the delays start.
                var end = Reach(o, d, 45f);
                foreach (var it in Along(o, end, 1.6f)) HitNumber(it, Hurt(it, hit, who));
                AbsFx("eye", muzzle, end, who);
                foreach (var target in Targets().OrderBy(c => (c.transform.position - end).sqrMagnitude).Take(5).ToList())
                {
                    AbsFx("spear", target.transform.position, target.transform.position, who);
                    StartCoroutine(After(BoomerangLeg, () =>
                    {
                        if (target) HitNumber(target, Hurt(target, hit, who));
                    }));
                }
                break;
            }
        }
        // Every case except a Warden miss returns the boss's move time.
        return MoveSeconds(boss);
    }
}
