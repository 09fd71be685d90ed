/*
 * Drives the boss move effects. Each move arrives as an FxEvent and is keyed by a string:
 * PlayAbsorber handles short keys, and Play handles dotted keys such as "warden.snap". Both store
 * the host in H, read From and To as the two positions, and return false for a key they do not
 * know. Most cases start a coroutine on H through Run. The coroutine builds temporary pieces,
 * lines, lights or decals, moves them frame by frame, then destroys them. The Lanterns and Holding
 * dictionaries keep state between events, keyed by body id and build piece id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BranoVo
{
    /// <summary>
    /// Has no instance state. Every move reads the static H, so Play or PlayAbsorber must store the
    /// host before any helper starts a coroutine.
    /// </summary>
    internal static class BossMoves
    {
        /// <summary>
        /// Set on each Play and PlayAbsorber call. Coroutines that call H.StartCoroutine after a
        /// yield, such as Lantern and Petrify, use whichever host the most recent call stored.
        /// </summary>
        private static BossFx H;
        /// <summary>
        /// The item Gaze beam cycles these five colours. The index is (wave + step) mod 5, so the
        /// colours shift one slot along the line with each wave.
        /// </summary>
        private static readonly Color[] Rainbow = { new Color(1f, 0.25f, 0.2f), new Color(1f, 0.75f, 0.2f), new Color(0.35f, 1f, 0.4f), new Color(0.3f, 0.6f, 1f), new Color(0.75f, 0.4f, 1f) };
        /// <summary>
        /// Ground and rock tints. Sand, Basalt and Stone colour debris, spires and dust, and Venom
        /// is the green glow of the stone moves.
        /// </summary>
        private static readonly Color Sand = new Color(0.86f, 0.76f, 0.55f),
            Basalt = new Color(0.2f, 0.21f, 0.19f),
            Venom = new Color(0.5f, 1f, 0.3f),
            Iron = new Color(0.32f, 0.32f, 0.34f), Stone = new Color(0.55f, 0.55f, 0.52f);
        /// <summary>
        /// One lantern per body id: its transform plus a point light parented to it. Lure creates
        /// the entry and starts Follow for it, and Follow removes the entry once the body or the
        /// lantern object is gone.
        /// </summary>
        private static readonly Dictionary<int, (Transform go, Light light)> Lanterns = new Dictionary<int, (Transform, Light)>();
        /// <summary>
        /// The tentacle gripping each build piece id. Reach stores its arm here, a later Reach for
        /// the same piece destroys the earlier arm, and Dragged takes the entry out and reuses the
        /// arm. Each Reach loop checks that it still owns the entry.
        /// </summary>
        private static readonly Dictionary<int, Tentacle> Holding = new Dictionary<int, Tentacle>();

        /// <summary>
        /// Handles the short keys. It returns true when it played the key, so the caller can tell
        /// handled events from unknown ones. PieceId means something different per key: an item id
        /// cast to byte for "shot", a spike count for "urchin", and hundredths of a metre for the
        /// voxel keys.
        /// </summary>
        public static bool PlayAbsorber(BossFx host, FxEvent e)
        {
            H = host;
            var a = e.From; var b = e.To;
            switch (e.Key)
            {
                case "shot":
                    // The cast keeps only the low eight bits of PieceId, so item ids are expected
                    // in 0–255.
                    Run(ItemShot(a, b, (byte)e.PieceId)); return true;
                case "suck": SuckIn(a, b); return true;
                case "bomb": Explode(a, 2.6f); return true;
                // Clamping to at least one spike keeps Needles from dividing 360 by zero when
                // PieceId is 0 or negative.
                case "urchin": Needles(a, b, Mathf.Max(1, e.PieceId)); return true;
                case "angler": Run(Lantern(a, b)); return true;
                // Unlike "kraken.reach", this grip has a fixed length of 3 seconds and centres on
                // the target point b.
                case "kraken": Run(Grasp(b, 3.0f)); return true;
                // The stomp here uses fixed sizes: a ring of ten spires at radius 3.6 and a shock
                // of 5.5. The steed.stomp case in Play scales the same effects by the event's
                // size.
                case "steed": BossVfx.Impact(a, 2.4f, Gold, Sand, true); BossVfx.Shock(a, 5.5f, Gold, 0.55f, 0.85f); BossVfx.Spires(Circle(a, 3.6f, 10), 1.3f, Sand * 0.9f, new Color(0, 0, 0, 0), 0.6f, 0f); BossFx.Burst(a + Vector3.up, "Gold", 30, 0.14f); Sound("ItemImpactHeavy_V", 1, 3, a, 1f); Sound("BoatLandCollisionMedium_V", 1, 3, a, 0.7f); Shake(a, 0.35f); return true;
                case "stone": BossVfx.Spires(Line(a, b, 1.2f, 0.4f), 2.2f, Basalt, Venom, 1.4f, 0.03f); BossVfx.Shock(a, 3f, Venom, 0.4f); Fx.Sound("LavaEruption_01", a, 0.7f, AudioDistance.Boss); return true;
                // PieceId is read in hundredths. For example, 250 gives a half-width of 2.5, a 5
                // by 5 box. The integer Random.Range(1, 4) picks a clip suffix from 1 to 3.
                case "voxel": Run(Selection(a, b, e.PieceId / 100f, 0.8f)); Fx.Sound("TypingClick" + UnityEngine.Random.Range(1, 4), a, 1f, AudioDistance.Boss); return true;
                case "voxelDelete": Run(Pixelate(a, b, e.PieceId / 100f)); BossVfx.Flash(a + Vector3.up, 3f, Pixel, 0.2f); Fx.Sound("Error", a, 0.9f, AudioDistance.Boss); return true;
                // The spear starts 30 units above a with up to 3 units of horizontal scatter.
                // Height 0 gives a straight drop, and upright keeps the shard pointing along its
                // fall.
                case "spear": Run(Fly(a + Vector3.up * 30 + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 3f, a, BossVfx.Shard, BossVfx.Glow(Blood, 4f), new Vector3(0.6f, 2f, 0.6f), 0.55f, 0f, Blood, () => { BossVfx.Impact(a, 1.4f, Blood, Basalt, true); Sound("ItemImpactHeavy_V", 1, 3, a, 0.7f); }, true)); return true;
                case "warden":
                    // Both ends are lowered by 0.6 because Streak raises them by 0.6 again, so
                    // this streak lies at the height of a and b themselves.
                    Run(Streak(a - Vector3.up * 0.6f, b - Vector3.up * 0.6f, 0.1f, Iron, 0.18f));
                    BossVfx.Impact(b, 1.6f, Fire, Sand, false);
                    BossFx.Burst(b + Vector3.up * 0.4f, "Orange", 28, 0.12f);
                    Sound("SpiderCrabSnip_V", 1, 3, b); Sound("MetallicItemImpact_V", 1, 3, b, 0.9f); Shake(b, 0.2f);
                    return true;
                case "sky":
                    Run(Streak(a, b, 0.3f, Color.white, 0.7f));
                    // The ring is emitted along the a-to-b direction, so it faces the way the dive
                    // travels.
                    WeaponFx.Emit(WeaponFx.Rings, a, 1, (b - a).normalized, Color.white, 5);
                    Fx.Sound("PunchSwoosh", a, 1f, AudioDistance.Boss);
                    Sound("Seagull_V", 1, 11, a, 0.8f);
                    return true;
                // Arg is read in milliseconds, and the breath uses a fixed half-angle of 25
                // degrees instead of the event's Who.
                case "koi": Run(Breath(a, b, e.Arg / 1000f, 25)); Fx.Sound("FireLoop", a, 0.8f, AudioDistance.Boss); return true;
                case "eye": Run(Gaze(a, b)); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Twelve particles are placed inside a cone around the item's axis, within ±28° of yaw and
        /// ±18° of pitch, at 1.2 to len from the muzzle. Each is given a velocity back toward the
        /// muzzle.
        /// </summary>
        private static void SuckIn(Vector3 muzzle, Vector3 far)
        {
            var axis = far - muzzle; var len = axis.magnitude;
            // Returns before the division below when the points nearly coincide, so the axis never
            // gets normalised from a near-zero vector.
            if (len < 0.1f) return;
            axis /= len;
            var side = Vector3.Cross(Vector3.up, axis).normalized;
            var ps = BossVfx.Sparks(new Color(0.85f, 0.95f, 1f));
            // Motes stream in toward the muzzle along the item's axis.
            for (int i = 0; i < 12; i++)
            {
                var at = muzzle + Quaternion.AngleAxis(UnityEngine.Random.Range(-28f, 28f), Vector3.up)
                    * Quaternion.AngleAxis(UnityEngine.Random.Range(-18f, 18f), side) * axis
                    * UnityEngine.Random.Range(1.2f, len);
                // The velocity is the offset divided by 0.3 and the last argument is 0.3, so their
                // product is 1. Lantern, Lure, the body Charge, Cubes and Judgment pair their
                // values the same way.
                WeaponFx.Emit(ps, at, 1, muzzle - at, null, 0.07f, (muzzle - at) / 0.3f, 0.3f);
            }
        }

        /// <summary>
        /// Moves the item's look from a to b at 35 units per second, with at least 0.08 s of
        /// flight. A 14-unit shot takes 0.4 s.
        /// </summary>
        private static IEnumerator ItemShot(Vector3 a, Vector3 b, byte id)
        {
            var look = Weapons.LookOf(id, 0.55f);
            float secs = Mathf.Max(0.08f, (b - a).magnitude / 35f);
            Fx.Sound("PunchSwoosh", a, 0.8f, AudioDistance.Medium);
            // The loop stops early if the look object is destroyed. The impact effects after it
            // still play at b.
            for (float t = 0; t < secs && look; t += Time.deltaTime)
            {
                look.position = Vector3.Lerp(a, b, t / secs);
                // Tumbles the look at 900° per second on x and 600° on z.
                look.rotation = Quaternion.Euler(t * 900, t * 600, 0);
                yield return null;
            }
            // Destroys the look if it still exists.
            if (look) UnityEngine.Object.Destroy(look.gameObject);
            BossFx.Burst(b, "Pink", 14, 0.08f);
            WeaponFx.Emit(WeaponFx.Dust, b, 4, Vector3.up);
            Sound("ItemImpactHeavy_V", 1, 3, b, 0.6f);
        }

        // Spikes fly out in a ring and flash where they land.
        private static void Needles(Vector3 at, Vector3 ahead, int n)
        {
            // Flattening before normalising keeps the ring horizontal even when the target is
            // above or below.
            var outward = VecExt.Flat(ahead - at).normalized;
            BossVfx.Flash(at, 2.4f, Pink, 0.2f);
            BossVfx.Shock(at - Vector3.up, 4f, Pink, 0.35f);
            Fx.Sound("Pufferfish", at, 1f, AudioDistance.Boss);
            for (int i = 0; i < n; i++)
            {
                // Spikes are spread evenly around the vertical axis, starting from the target
                // direction. With n = 8 they are 45° apart, and each flies 14 units.
                Vector3 end = at + Quaternion.AngleAxis(360f * i / n, Vector3.up) * outward * 14f;
                // Each spike flies for 0.3 s with a 0.3 arc and flashes where it lands.
                Run(Fly(at, end, BossVfx.Spike, BossVfx.Glow(Pink, 3f), new Vector3(0.45f, 0.45f, 0.9f), 0.3f, 0.3f, Pink, () =>
                {
                    BossVfx.Flash(end, 0.6f, Pink, 0.15f);
                }));
            }
        }

        // Light arrives, swells above the target and bursts.
        private static IEnumerator Lantern(Vector3 from, Vector3 at)
        {
            // The lamp's hover point is 1.6 above the target.
            Vector3 top = at + Vector3.up * 1.6f;
            var mat = BossVfx.Glow(Cyan, 5f);
            // Yielding on the started coroutine waits for the Fly to finish, so the lamp appears
            // only after the travelling ball has been removed.
            yield return H.StartCoroutine(Fly(from, top, WeaponFx.Ball, mat, Vector3.one * 0.45f, 0.35f, 1.5f, Cyan, null));
            var lamp = WeaponFx.Piece(WeaponFx.Ball, mat);
            lamp.position = top;
            Fx.Sound("RadarPing", at, 1f, AudioDistance.Boss);
            // Motes are drawn in toward the lamp.
            var motes = BossVfx.Sparks(Cyan);
            // Over 0.45 s the lamp grows from 0.45 to about 0.99 (0.45 + 0.45 × 1.2).
            for (float t = 0; t < 0.45f && lamp; t += Time.deltaTime)
            {
                lamp.localScale = Vector3.one * (0.45f + t * 1.2f);
                // A point on a 7-unit sphere around the target, clamped to at least 0.3 above the
                // target's height so that no mote starts below it.
                var p = at + UnityEngine.Random.onUnitSphere * 7f; p.y = Mathf.Max(p.y, at.y + 0.3f);
                // The offset is scaled by 2.5 against a last argument of 0.4, and 2.5 × 0.4 = 1.
                WeaponFx.Emit(motes, p, 1, top - p, null, 0.12f, (top - p) * 2.5f, 0.4f);
                yield return null;
            }
            // The flash, three rings at sizes 5, 8 and 11, and the burst play at the top point
            // even if the lamp was destroyed early.
            if (lamp) UnityEngine.Object.Destroy(lamp.gameObject);
            BossVfx.Flash(top, 4f, Cyan, 0.35f);
            for (int i = 0; i < 3; i++) WeaponFx.Emit(WeaponFx.Rings, top, 1, UnityEngine.Random.onUnitSphere, Cyan, 5 + 3f * i);
            BossFx.Burst(top, "Cyan", 40, 0.14f);
            Fx.Sound("ShinyCreatureCaught_0" + UnityEngine.Random.Range(1, 4), at, 1f, AudioDistance.Boss);
        }

        /// <summary>
        /// Raises three arms around the target that reach over it and then sink away. The total
        /// time is seconds + 0.5.
        /// </summary>
        private static IEnumerator Grasp(Vector3 at, float seconds)
        {
            var arms = new List<(Tentacle t, Vector3 root)>();
            for (int i = 0; i < 3; i++)
            {
                // Roots are 120° apart with ±15° of jitter, 3.4 units from the target, and 0.2
                // below the ground.
                Vector3 root = at + Quaternion.Euler(0, i * 120 + UnityEngine.Random.Range(-15f, 15f), 0) * Vector3.forward * 3.4f;
                root.y = BossFx.Ground(root) - 0.2f;
                arms.Add((new Tentacle(3.6f), root));
                BossVfx.Impact(root, 1.2f, Crimson, Sand, false);
            }
            BossVfx.Shock(at, 4.5f, Crimson, 0.45f);
            Sound("ItemHitWaterHeavy_V", 1, 3, at, 0.9f);
            for (float t = 0; t < seconds + 0.5f; t += Time.deltaTime)
            {
                // Rise reaches 1 after 0.35 s, holds, and then falls to 0 over the last 0.5 s.
                // With seconds = 3, the arms are fully up from 0.35 s to 3.0 s and fully down at
                // 3.5 s.
                float rise = t < seconds ? Mathf.Clamp01(t / 0.35f) : 1f - Mathf.Clamp01((t - seconds) / 0.5f);
                // Lash is 0 until 0.3 s and 1 by 0.5 s, so the arms lean over only once they are
                // up.
                float lash = Mathf.Clamp01((t - 0.3f) / 0.2f);
                foreach (var (arm, root) in arms) arm.Pose(root, at, rise, lash, t);
                yield return null;
            }
            // Tentacle is a plain object, not a component, so its tube and suckers stay in the
            // scene unless Destroy is called.
            foreach (var (arm, _) in arms) arm.Destroy();
        }

        // A rainbow beam from the item to its target.
        private static IEnumerator Gaze(Vector3 a, Vector3 b)
        {
            // The beam runs in its own coroutine and fades over 0.7 s, while this one adds the
            // bursts along it.
            H.StartCoroutine(Beam(a, b, Color.white, 0.45f, 0.7f));
            Fx.Sound("Ignite", a, 1f, AudioDistance.Boss);
            Fx.Sound("LavaWhaleNoise_0" + UnityEngine.Random.Range(1, 5), b, 0.6f, AudioDistance.Boss);
            float len = (b - a).magnitude;
            for (int k = 0; k < 6; k++)
            {
                // Six waves 0.1 s apart place a burst every 2.5 units along the beam. At wave 1,
                // distance 5 uses colour (1 + 2) mod 5 = 3.
                for (float d = 0; d < len; d += 2.5f)
                    BossVfx.Burst(Vector3.Lerp(a, b, d / len) + UnityEngine.Random.insideUnitSphere * 0.3f, Rainbow[(k + (int)(d / 2.5f)) % Rainbow.Length], 2, 0.08f);
                // The final impact at b comes after the six waves, about 0.6 s later.
                yield return new WaitForSeconds(0.1f);
            }
            BossVfx.Impact(b, 1.8f, Color.white, Basalt, true);
        }

        /// <summary>
        /// Handles the dotted keys. Fields are read per move: Arg as milliseconds, Who in
        /// hundredths as a size, or Who as a count, an angle, or a build piece id. PieceId is
        /// usually the body id of the boss that moves.
        /// </summary>
        public static bool Play(BossFx host, FxEvent e)
        {
            H = host;
            var a = e.From; var b = e.To;
            // Arg in milliseconds: 1500 gives 1.5 s.
            float seconds = e.Arg / 1000f;
            // Who in hundredths: 800 gives a size of 8.
            float size = e.Who / 100f;
            // Computed for every key but passed only to Shell.
            Color colour = BossFx.ColourOf(e.PieceId);
            switch (e.Key)
            {
                // ── Warden ───────────────────────────────────────────────
                case "warden.rise": Erupt(a, size, Sand); Sound("SpidercrabWalk_V", 1, 8, a); Sound("CrabSnip", a); return true;
                case "warden.snap":
                    BossVfx.Impact(a, 2.6f, Fire, Sand, true);
                    BossFx.Burst(a + Vector3.up * 0.8f, "Orange", 40, 0.14f);
                    Sound("MetallicItemImpact_V", 1, 3, a); Sound("SpiderCrabSnip_V", 1, 3, a); Shake(a, 0.4f);
                    return true;
                case "warden.swing": Sound("SpiderCrabSnip_V", 1, 3, a); return true;
                case "warden.shell": Run(Shell(e.PieceId, seconds, colour)); Sound("MetallicItemImpact_V", 1, 3, a); return true;
                // PieceId is the boss body the chain hangs from and b is its anchor. The chain
                // falls back to b if the body is gone.
                case "warden.chain": Run(Chain(e.PieceId, e.Who, b, seconds)); Sound("MetallicItemImpact_V", 1, 3, b, 0.9f); return true;

                // ── Urchin ───────────────────────────────────────────────
                case "urchin.land": BossVfx.Impact(a, Mathf.Max(2f, size * 0.8f), Pink, Sand, true); Shake(a, 0.5f); Sound("ItemImpactHeavy_V", 1, 3, a); return true;
                case "urchin.roll": Run(Roll(e.PieceId, seconds)); Fx.Sound("PufferfishRoll", a, 1f, AudioDistance.Boss); return true;
                case "urchin.spike":
                    Run(Fly(a, b, BossVfx.Spike, BossVfx.Glow(Pink, 3f), new Vector3(1.4f, 1.4f, 1.6f), 0.45f, 4f, Pink, () =>
                    {
                        BossVfx.Flash(b + Vector3.up * 0.3f, 0.8f, Pink, 0.2f);
                        BossVfx.Debris(b, 4, Sand, 3f, 0.15f);
                    }));
                    return true;
                case "urchin.bloom": Run(Bloom(a, size)); Sound("Slap_0", 1, 3, a); Sound("ItemImpactHeavy_V", 1, 3, a, 0.8f); return true;
                // Both coroutines run on the same body for the same seconds, so the body pulses
                // while particles gather toward it.
                case "urchin.bristle": Run(Throb(e.PieceId, seconds, 0.12f)); Run(Charge(e.PieceId, seconds, Pink)); Fx.Sound("Pufferfish", a, 1f, AudioDistance.Boss); return true;
                case "urchin.caltrop": Run(Caltrops(a, seconds)); return true;

                // ── Angler ───────────────────────────────────────────────
                case "angler.lure": Run(Lure(e.PieceId, seconds)); Fx.Sound("RadarPing", a, 1f, AudioDistance.Boss); return true;
                case "angler.gulp":
                    Fx.Sound("Eat_V" + UnityEngine.Random.Range(1, 4), a, 1f, AudioDistance.Medium);
                    WeaponFx.Game("BloodSmall", a, Vector3.up);
                    BossVfx.Flash(a + Vector3.up * 0.6f, 1f, Cyan, 0.15f);
                    return true;
                case "angler.flash": LureFlash(a); return true;
                case "angler.lunge":
                    Fx.Sound("Swallow", a, 1f, AudioDistance.Boss);
                    Run(Trail(e.PieceId, seconds, WeaponFx.Bubbles, 4));
                    WeaponFx.Game("WaterSplashWhite", a, Vector3.up);
                    return true;

                // ── Kraken ───────────────────────────────────────────────
                case "kraken.rise": Run(SeaBurst(a, seconds)); return true;
                case "kraken.dive":
                    WeaponFx.Game("WaterExplosionWhite", a, Vector3.up);
                    BossVfx.Shock(a, 7f, Water, 0.6f);
                    Fx.Sound("ItemHitWaterHeavy_V1", a, 1f, AudioDistance.Boss);
                    return true;
                // Who is the build piece id. Dragged takes over any arm a reach left holding that
                // piece.
                case "kraken.grab": Run(Dragged(e.Who, a, b)); return true;
                case "kraken.sweep": Run(SweepFx(a, b, e.Who, Water)); return true;
                case "kraken.reach": Run(Reach(e.Who, a, b, seconds)); return true;
                case "kraken.whirl": Run(Whirl(a, size, seconds)); return true;
                case "kraken.ink": Run(Ink(a, size, seconds)); return true;
                // At least two arms, even when Who is 0 or 1.
                case "kraken.tentacles": Run(Tentacles(a, b, seconds, Mathf.Max(2, e.Who))); return true;

                // ── Steed ────────────────────────────────────────────────
                case "steed.stomp":
                    // Every effect scales with size. Who = 800 gives an impact of 4, a shock of
                    // 8.8, and twelve spires on a circle of radius 6.
                    BossVfx.Impact(a, size * 0.5f, Gold, Sand, true);
                    BossVfx.Shock(a, size * 1.1f, Gold, 0.6f, 0.85f);
                    BossVfx.Spires(Circle(a, size * 0.75f, 12), 1.8f, Sand * 0.9f, new Color(0, 0, 0, 0), 0.8f, 0f);
                    Shake(a, 0.6f);
                    Sound("ItemImpactHeavy_V", 1, 3, a);
                    return true;
                case "steed.splash": WeaponFx.Emit(WeaponFx.Foam, a, 3, Vector3.up); WeaponFx.Emit(WeaponFx.Drops, a, 4, Vector3.up); return true;
                // The overload with two positions leaves afterimages along the path. The
                // three-argument overload only gathers particles toward the body.
                case "steed.charge": Run(Charge(e.PieceId, a, b, seconds)); Sound("Footstep_Sand_V", 1, 5, a); return true;
                case "steed.golden": Run(GoldenSpin(e.PieceId)); return true;
                case "steed.rear":
                    Fx.Sound("BoatLandCollisionMedium_V" + UnityEngine.Random.Range(1, 4), a, 1f, AudioDistance.Boss);
                    BossFx.Burst(a + Vector3.up * 3f, "Gold", 24, 0.14f);
                    return true;
                case "steed.land": BossVfx.Shock(a, 4f, Gold, 0.35f); BossVfx.Dust(a, 2f, 6); Sound("ItemImpactHeavy_V", 1, 3, a, 0.9f); return true;
                case "steed.phantom": Run(Phantom(e.PieceId, a, b, seconds)); return true;

                // ── Stone ────────────────────────────────────────────────
                case "stone.spires":
                    // Spires every 1.4 units along the line, starting 1.2 units past a, with up to
                    // 0.5 of sideways jitter.
                    BossVfx.Spires(Line(a, b, 1.4f, 0.5f), 2.8f, Basalt, Venom, 1.8f, 0.03f);
                    BossVfx.Shock(a, 4f, Venom, 0.4f);
                    Fx.Sound("LavaEruption_01", a, 0.8f, AudioDistance.Boss);
                    return true;
                case "stone.spines": Run(Throb(e.PieceId, seconds, 0.08f)); Run(Charge(e.PieceId, seconds, Venom)); return true;
                case "stone.tunnel": Run(Tunnel(a, b, seconds)); return true;
                case "stone.rumble": Shake(a, 0.3f); Fx.Sound("LavaEruption_01", a, 0.6f, AudioDistance.Boss); return true;
                case "stone.rise":
                    // The spire ring sits 1.2 outside the size radius, so it circles the eruption.
                    BossVfx.Spires(Circle(a, size + 1.2f, 9), 2.4f, Basalt, Venom, 1.2f, 0.02f);
                    Erupt(a, size, Basalt);
                    Shake(a, 0.5f);
                    Sound("ItemImpactHeavy_V", 1, 3, a);
                    return true;
                case "stone.spit":
                    Run(Fly(a, b, WeaponFx.Ball, BossVfx.Glow(Venom, 2.5f), Vector3.one * 0.7f, 0.5f, 4f, Venom, () =>
                    {
                        BossVfx.Flash(b + Vector3.up * 0.3f, 1.2f, Venom, 0.2f);
                        WeaponFx.Emit(WeaponFx.Gas, b, 4, Vector3.up);
                    }));
                    Sound("PiranhaVomit_V", 1, 3, a, 0.8f);
                    return true;
                case "stone.pool": Run(Pool(a, size, seconds)); return true;
                case "stone.eyes": Run(Eyes(e.PieceId, seconds, Venom)); return true;
                // This overload takes Who as the half-angle of a cone decal on the ground.
                case "stone.gaze": Run(Gaze(a, b, e.Who)); Fx.Sound("Ignite", a, 1f, AudioDistance.Boss); return true;
                // Who is the build piece to petrify, and b is where the boss stands.
                case "stone.petrify": Run(Petrify(e.Who, a, b, seconds)); return true;
                case "stone.dig": Erupt(a, 3f, Basalt); return true;

                // ── Voxel ────────────────────────────────────────────────
                case "voxel.fatal":
                    H.Overlay(OverlayKind.Glitch, seconds);
                    Fx.Sound("Error", a, 1f, AudioDistance.Boss);
                    Fx.Sound("RadioNoise_loop", a, 0.8f, AudioDistance.Boss);
                    return true;
                case "voxel.select": Run(Selection(a, b, size, seconds)); return true;
                case "voxel.delete": Run(Pixelate(a, b, size)); BossVfx.Flash(a + Vector3.up, size, Blood, 0.25f); Fx.Sound("Error", a, 1f, AudioDistance.Boss); return true;
                case "voxel.restored":
                    Cubes(a, 70, true);
                    BossVfx.Flash(a, 3f, new Color(0.4f, 0.8f, 1f), 0.3f);
                    Fx.Sound("QuestFinished", a, 0.7f, AudioDistance.Boss);
                    return true;
                case "voxel.load": Run(Load(a, seconds)); return true;
                case "voxel.copy":
                    // The text lingers 0.8 s past the move's length.
                    Run(Words(a, "Ctrl+C  Ctrl+V", Pixel, seconds + 0.8f));
                    Fx.Sound("Typing" + UnityEngine.Random.Range(1, 4), a, 1f, AudioDistance.Boss);
                    return true;
                case "voxel.undo":
                    Run(Words(a + Vector3.up * 6f, "Ctrl+Z", new Color(0.4f, 0.8f, 1f), seconds));
                    // The text floats 6 units above a while the body gets circling particles.
                    Run(Rewind(e.PieceId, seconds));
                    return true;
                case "voxel.bolt":
                    Run(Fly(a, b, WeaponFx.Cube, BossVfx.Glow(UnityEngine.Random.value < 0.5f ? Pixel : Pink, 4f), Vector3.one * 0.5f, 0.35f, 1.2f, Pixel, () =>
                    {
                        Cubes(b, 14, false);
                        BossVfx.Shock(b, 2.5f, Pixel, 0.3f);
                    }));
                    return true;
                case "voxel.out": Cubes(a, 50, false); Fx.Sound("Error", a, 0.6f, AudioDistance.Boss); return true;
                case "voxel.in":
                    Cubes(a, 50, true);
                    BossVfx.Flash(a, 2f, Pixel, 0.2f);
                    Fx.Sound("TypingClick" + UnityEngine.Random.Range(1, 4), a, 1f, AudioDistance.Boss);
                    return true;

                // ── Koi ──────────────────────────────────────────────────
                case "koi.thunder":
                    H.StartCoroutine(BossFx.Lightning(a, new Color(0.75f, 0.85f, 1f)));
                    BossVfx.Impact(a, 2.6f, new Color(0.6f, 0.8f, 1f), Basalt, true);
                    return true;
                case "koi.splash":
                    WeaponFx.Game("WaterExplosionWhite", a, Vector3.up);
                    // Any exception from VFXManager.Play is swallowed, so the effects after it
                    // still run.
                    try { VFXManager.Play("WaterExplosion", a); } catch { }
                    BossVfx.Shock(a, size * 2f, Water, 0.6f);
                    BossVfx.Debris(a, 12, Sand, 7f, 0.25f);
                    // Sixteen points of foam spaced around a circle of the move's size.
                    Ring(a, size, WeaponFx.Foam, 3);
                    Shake(a, 0.6f);
                    Fx.Sound("WhaleLanding_0" + UnityEngine.Random.Range(1, 4), a, 1f, AudioDistance.Boss);
                    return true;
                case "koi.dragon": Run(Dragon(e.PieceId, seconds)); return true;
                case "koi.breath": Run(Breath(a, b, seconds, e.Who)); Fx.Sound("FireLoop", a, 1f, AudioDistance.Boss); return true;
                case "koi.charge": Run(Charge(e.PieceId, seconds, new Color(0.7f, 0.85f, 1f))); return true;
                case "koi.call": Sound("ItemHitWaterLight_V", 1, 3, a); Run(Charge(e.PieceId, seconds, Water)); return true;
                case "koi.drop":
                    Run(Fly(a + Vector3.up * 30f + UnityEngine.Random.insideUnitSphere * 3f, a, WeaponFx.Ball, WeaponFx.Water("BossDrop", new Color(0.55f, 0.8f, 1f, 0.85f)), Vector3.one * 1.3f, 0.6f, 0f, Water, () =>
                    {
                        WeaponFx.Game("WaterSplashWhite", a, Vector3.up);
                        WeaponFx.Emit(WeaponFx.Drops, a, 12, Vector3.up);
                        BossVfx.Shock(a, 3f, Water, 0.35f);
                    }));
                    return true;
                case "koi.gate": Run(Gate(a, seconds)); return true;
                case "koi.burn": Run(Burning(a, seconds)); return true;
                case "koi.jet": Run(Jet(a, b, seconds, e.Who)); Fx.Sound("ItemHitWaterHeavy_V2", a, 1f, AudioDistance.Boss); return true;

                // ── Sky ──────────────────────────────────────────────────
                case "sky.pass": Fx.Sound("PunchSwoosh", a, 1f, AudioDistance.Boss); Shake(a, 0.3f); BossVfx.Shock(a, 6f, Color.white, 0.4f); return true;
                case "sky.bomb": Explode(a, 2.6f); return true;
                case "sky.call": Sound("Seagull_V", 1, 11, a); return true;
                case "sky.fall": Fx.Sound("AlbatrossScreamTakeDamage", a, 1f, AudioDistance.Boss); Run(Smoke(e.PieceId, 0.8f)); return true;
                case "sky.boom": Run(Boom(a, b, seconds)); return true;

                // ── Eye ──────────────────────────────────────────────────
                case "eye.verdict": Verdict(a); return true;
                case "eye.descend": Run(Descend(a, seconds)); return true;
                case "eye.echoLane":
                    Run(Streak(a, b, 0.5f, Shadow, 1.6f));
                    BossVfx.Impact(b, 2f, Shadow, new Color(0.1f, 0.05f, 0.1f), true);
                    return true;
                case "eye.echoCone": Run(SweepFx(a, b, e.Who, Shadow)); return true;
                case "eye.judgment": Run(Judgment(e.PieceId, a, b, seconds)); return true;
                case "eye.spears": Fx.Sound("BowCharge", a, 1f, AudioDistance.Boss); return true;
                case "eye.spear":
                    Run(Fly(a + Vector3.up * 35f + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 4f, a, BossVfx.Shard, BossVfx.Glow(Blood, 4f), new Vector3(0.9f, 3f, 0.9f), 0.55f, 0f, Blood, () =>
                    {
                        BossVfx.Impact(a, 1.6f, Blood, Basalt, true);
                    }, true));
                    return true;
                case "eye.open":
                    // Bodies that have a BossEye flare it. Any other body falls back to the Eyes
                    // coroutine's two glowing orbs.
                    var opened = BossEye.Of(e.PieceId);
                    if (opened is null) Run(Eyes(e.PieceId, seconds, Blood));
                    else opened.Flare(seconds);
                    Fx.Sound("LavaWhaleNoise_0" + UnityEngine.Random.Range(1, 5), a, 1f, AudioDistance.Boss);
                    return true;
                case "eye.beam": Run(Gaze(e.PieceId, a, b, seconds, e.Who)); return true;
                case "eye.echo":
                    BossVfx.Impact(a, size, Shadow, new Color(0.1f, 0.05f, 0.1f), true);
                    WeaponFx.Game("BlackConfetti", a, Vector3.up);
                    Sound("ItemImpactHeavy_V", 1, 3, a, 0.8f);
                    return true;
                case "eye.red":
                    // A positive Arg turns the red sky on, and anything else turns it off. The
                    // same flag sets the eye's rage when the body has one.
                    H.RedSky(e.Arg > 0);
                    var raging = BossEye.Of(e.PieceId);
                    if (!(raging is null)) raging.Rage(e.Arg > 0);
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Flies a temporary mesh from one point to another over the given seconds, draws a short
        /// tail behind it, then destroys both and calls land. The land callback runs even when the
        /// piece was destroyed mid-flight.
        /// </summary>
        private static IEnumerator Fly(Vector3 from, Vector3 to, Mesh mesh, Material mat, Vector3 scale, float seconds, float height, Color tail, Action land, bool upright = false)
        {
            var piece = WeaponFx.Piece(mesh, mat);
            piece.localScale = scale;
            var line = WeaponFx.Line("BossTail", BossVfx.Glow(tail, 2f), 0.25f);
            line.positionCount = 6;
            var trail = new Queue<Vector3>();
            Vector3 last = from;
            // The loop stops at the last frame before seconds, so the piece's final position falls
            // just short of to. The landing callbacks use their own fixed points.
            for (float s = 0; s < seconds && piece; s += Time.deltaTime)
            {
                float u = s / seconds;
                // The parabola 4u(1 − u) is 1 at the midpoint. A height of 4 lifts the piece 4
                // units halfway and returns it to the line at both ends.
                var pos = Vector3.Lerp(from, to, u) + Vector3.up * height * 4f * u * (1f - u);
                piece.position = pos;
                // In upright mode the mesh's up axis points back toward the previous position and
                // spins 400° per second around it. Otherwise the mesh faces its direction of
                // travel once it has moved.
                if (upright)
                    piece.rotation = Quaternion.FromToRotation(Vector3.up, (last - pos).sqrMagnitude > 1e-6f ? (last - pos).normalized : Vector3.up) * Quaternion.Euler(0, s * 400f, 0);
                else if ((pos - last).sqrMagnitude > 1e-6f)
                    piece.rotation = Quaternion.LookRotation(pos - last);
                // The tail holds at most the last six positions.
                trail.Enqueue(pos);
                while (trail.Count > 6) trail.Dequeue();
                var points = trail.ToArray();
                line.positionCount = points.Length;
                line.SetPositions(points);
                // The tail width follows the piece's x scale, so larger projectiles leave wider
                // tails.
                line.widthMultiplier = 0.25f * scale.x;
                last = pos;
                yield return null;
            }
            if (piece) UnityEngine.Object.Destroy(piece.gameObject);
            if (line) UnityEngine.Object.Destroy(line.gameObject);
            land?.Invoke();
        }

        /// <summary>
        /// Draws a line whose head runs from a to b over the given seconds. The tail follows during
        /// the extra 0.4 s, so the line shrinks into b.
        /// </summary>
        private static IEnumerator Streak(Vector3 a, Vector3 b, float seconds, Color c, float width = 0.9f)
        {
            var line = WeaponFx.Line("BossStreak", BossVfx.Glow(c, 3f), width);
            line.positionCount = 2;
            // Both ends are raised 0.6 off the given points.
            a += Vector3.up * 0.6f;
            b += Vector3.up * 0.6f;
            for (float t = 0; t < seconds + 0.4f && line; t += Time.deltaTime)
            {
                // The tail stays at a until seconds and then reaches b 0.4 s later. With seconds =
                // 0.3, the tail moves between 0.3 and 0.7 s.
                line.SetPosition(0, Vector3.Lerp(a, b, Mathf.Clamp01((t - seconds) / 0.4f)));
                // The head uses at least 0.05 s, so a zero-length move avoids dividing by zero.
                line.SetPosition(1, Vector3.Lerp(a, b, Mathf.Clamp01(t / Mathf.Max(0.05f, seconds))));
                yield return null;
            }
            if (line) UnityEngine.Object.Destroy(line.gameObject);
        }

        /// <summary>
        /// Pulses a body's scale and puts the recorded scale back at the end if the body still
        /// exists.
        /// </summary>
        private static IEnumerator Throb(int id, float seconds, float amount)
        {
            var body = BossFx.BodyOf(id);
            if (!body) yield break;
            var s0 = body.localScale;
            for (float t = 0; t < seconds && body; t += Time.deltaTime)
            {
                // |sin| keeps the factor between 1 and 1 + amount, so the body only swells. One
                // pulse lasts π/14, about 0.22 s.
                body.localScale = s0 * (1f + amount * Mathf.Abs(Mathf.Sin(t * 14f)));
                yield return null;
            }
            // Puts back the scale recorded at the start.
            if (body) body.localScale = s0;
        }

        /// <summary>
        /// Draws particles inward toward a body's bounds centre for the given seconds.
        /// </summary>
        private static IEnumerator Charge(int id, float seconds, Color c)
        {
            var body = BossFx.BodyOf(id);
            var ps = BossVfx.Sparks(c);
            // The loop counts 0.05 s per step instead of real time. One second makes 20 steps and
            // 60 particles, and slow frames lengthen the effect.
            for (float t = 0; t < seconds && body; t += 0.05f)
            {
                var center = BossLooks.WorldBounds(body).center;
                for (int i = 0; i < 3; i++)
                {
                    // Particles start 3 to 6 units from the bounds centre.
                    var p = center + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3f, 6f);
                    // 2.2 × 0.45 = 0.99, the same near-1 pairing used by the other inward
                    // emissions.
                    WeaponFx.Emit(ps, p, 1, center - p, null, 0.14f, (center - p) * 2.2f, 0.45f);
                }
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// <summary>
        /// Emits the given particles under a moving body every 0.05 s.
        /// </summary>
        private static IEnumerator Trail(int id, float seconds, ParticleSystem ps, int each)
        {
            var body = BossFx.BodyOf(id);
            for (float t = 0; t < seconds && body; t += 0.05f)
            {
                // Emission points sit 0.3 above the ground under the body, within a 1.5-unit
                // sphere.
                WeaponFx.Emit(ps, new Vector3(body.position.x, BossFx.Ground(body.position) + 0.3f, body.position.z) + UnityEngine.Random.insideUnitSphere * 1.5f, each, Vector3.up);
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// <summary>
        /// Puts two glowing orbs and a point light on the front of a body and grows them in.
        /// </summary>
        private static IEnumerator Eyes(int id, float seconds, Color c)
        {
            var body = BossFx.BodyOf(id);
            if (!body) yield break;
            // The light casts no shadows and is destroyed at the end whether or not the body
            // survived.
            var light = new GameObject("BossEyes").AddComponent<Light>();
            light.type = LightType.Point; light.color = c; light.range = 14f;
            light.shadows = LightShadows.None;
            var left = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(c, 8f));
            var right = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(c, 8f));
            for (float t = 0; t < seconds && body; t += Time.deltaTime)
            {
                var bounds = BossLooks.WorldBounds(body);
                var fwd = VecExt.Flat(body.forward).normalized;
                var side = Vector3.Cross(Vector3.up, fwd);
                // The face point is the bounds centre pushed forward by 0.8 of the larger
                // horizontal extent and raised by 0.3 of the vertical extent.
                var face = bounds.center + fwd * Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.8f + Vector3.up * bounds.extents.y * 0.3f;
                // k reaches 1 after 60% of the duration. With seconds = 2, the eyes are full after
                // 1.2 s.
                float k = Mathf.Clamp01(t / (seconds * 0.6f));
                // The orbs grow from 0.25 to 0.85, with a 15% flicker at 30 radians per second.
                float size = (0.25f + 0.6f * k) * (1f + 0.15f * Mathf.Sin(t * 30f));
                light.transform.position = face;
                light.intensity = 4f * k;
                // The orbs sit either side of the face point, a quarter of the x extent apart but
                // at least 0.4.
                left.position = face + side * Mathf.Max(0.4f, bounds.extents.x * 0.25f);
                left.localScale = Vector3.one * size;
                right.position = face - side * Mathf.Max(0.4f, bounds.extents.x * 0.25f);
                right.localScale = Vector3.one * size;
                yield return null;
            }
            UnityEngine.Object.Destroy(light.gameObject);
            if (left) UnityEngine.Object.Destroy(left.gameObject);
            if (right) UnityEngine.Object.Destroy(right.gameObject);
        }

        // A static copy of the body's visible meshes.
        private static Transform Ghost(Transform body, Material mat)
        {
            // The copy's root takes the body's pose. Each part is placed in world space and then
            // parented with worldPositionStays, so the parts keep their world placement.
            var root = new GameObject("BossGhost").transform;
            root.SetPositionAndRotation(body.position, body.rotation);
            foreach (var rend in body.GetComponentsInChildren<Renderer>())
            {
                // Skips hidden renderers and particle or line renderers, since they have no mesh
                // to copy.
                if (!rend.enabled || rend.forceRenderingOff || rend is ParticleSystemRenderer || rend is LineRenderer) continue;
                Mesh mesh = null;
                // A skinned renderer is baked into a new mesh in its current pose. Other renderers
                // reuse the shared mesh from their MeshFilter.
                if (rend is SkinnedMeshRenderer skinned)
                {
                    mesh = new Mesh();
                    skinned.BakeMesh(mesh);
                }
                else
                {
                    var filter = rend.GetComponent<MeshFilter>();
                    if (!(filter is null)) mesh = filter.sharedMesh;
                }
                if (!mesh) continue;
                var part = new GameObject("Part", typeof(MeshFilter), typeof(MeshRenderer));
                part.transform.SetPositionAndRotation(rend.transform.position, rend.transform.rotation);
                // Baked meshes get unit scale, and other parts copy the source's world scale.
                part.transform.localScale = rend is SkinnedMeshRenderer ? Vector3.one : rend.transform.lossyScale;
                part.transform.SetParent(root, true);
                part.GetComponent<MeshFilter>().sharedMesh = mesh;
                var mr = part.GetComponent<MeshRenderer>();
                // A given material fills every submesh slot. Without one, the original materials
                // are kept, except those with a missing, unsupported or Hidden/InternalErrorShader
                // shader, which become solid iron.
                if (mat)
                    mr.sharedMaterials = Enumerable.Repeat(mat, mesh.subMeshCount).ToArray();
                else
                    mr.sharedMaterials = rend.sharedMaterials.Select(m => m && m.shader && m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader" ? m : BossVfx.Solid(Iron)).ToArray();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // The baked mesh is handed to a BossFx.DropMesh on the part.
                if (rend is SkinnedMeshRenderer) part.AddComponent<BossFx.DropMesh>().Mesh = mesh;
            }
            return root;
        }

        /// <summary>
        /// Hangs a sagging chain of sixteen links from the body to a point above the target, shows
        /// a lock ring, then drops the links.
        /// </summary>
        private static IEnumerator Chain(int bossId, int pieceId, Vector3 to, float seconds)
        {
            var body = BossFx.BodyOf(bossId);
            var iron = BossVfx.Solid(Iron);
            var links = new List<Transform>();
            for (int i = 0; i < 16; i++)
            {
                var link = WeaponFx.Piece(BossVfx.Link, iron);
                link.localScale = Vector3.zero;
                links.Add(link);
            }
            var lockRing = WeaponFx.Piece(BossVfx.Link, BossVfx.Glow(Fire, 3f));
            lockRing.localScale = Vector3.zero;
            var top = to + Vector3.up * 1.3f;
            bool locked = false;
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                // The chain starts 1.2 above the body, or at the target itself once the body is
                // gone.
                var from = body ? body.position + Vector3.up * 1.2f : to;
                // Links appear one by one over 0.3 s. At t = 0.15, the first eight are shown.
                float shown = Mathf.Clamp01(t / 0.3f) * 16f;
                for (int i = 0; i < 16; i++)
                {
                    float u = (i + 0.5f) / 16f;
                    // Each link sags by sin(uπ) × 1.4, deepest mid-chain, with a slow wobble that
                    // differs per link.
                    var p = Vector3.Lerp(from, top, u) + Vector3.down * Mathf.Sin(u * Mathf.PI) * (1.4f + 0.15f * Mathf.Sin(t * 2f + i * 0.4f));
                    // The next sample is one link further on (1/16 = 0.0625), and each link faces
                    // toward it.
                    var next = Vector3.Lerp(from, top, u + 0.0625f) + Vector3.down * Mathf.Sin((u + 0.0625f) * Mathf.PI) * 1.4f;
                    links[i].position = p;
                    // Odd links are rolled 90° so neighbours cross like real chain links.
                    links[i].rotation = Quaternion.LookRotation((next - p).sqrMagnitude > 1e-6f ? next - p : Vector3.forward)
                        * Quaternion.Euler(0, 0, i % 2 == 0 ? 0f : 90f) * Quaternion.Euler(90f, 0, 0);
                    links[i].localScale = i < shown ? Vector3.one * 0.38f : Vector3.zero;
                }
                // The lock flash plays once, on the first frame at or after 0.3 s, when the chain
                // is fully shown.
                if (t >= 0.3f && !locked)
                {
                    locked = true;
                    BossVfx.Flash(top, 1.2f, Fire, 0.2f);
                    BossFx.Burst(top, "Orange", 24, 0.1f);
                    Fx.SoundRandom("MetallicItemImpact_V", 1, 3, top, 1f, AudioDistance.Medium);
                }
                if (locked)
                {
                    lockRing.position = top + Vector3.up * 0.2f;
                    lockRing.rotation = Quaternion.Euler(0, t * 60f, 0);
                    lockRing.localScale = Vector3.one * (1.6f + 0.08f * Mathf.Sin(t * 8f));
                }
                yield return null;
            }
            BossFx.Burst(top, "Orange", 20, 0.1f);
            BossVfx.Debris(top, 8, Iron, 4f, 0.15f);
            Fx.SoundRandom("MetallicItemImpact_V", 1, 3, top, 0.8f, AudioDistance.Medium);
            // For 0.6 s the links fall with a speed of 9t, growing each frame, and shrink by 3%
            // per frame.
            for (float t = 0; t < 0.6f; t += Time.deltaTime)
            {
                foreach (var l in links)
                {
                    if (!l) continue;
                    l.position += Vector3.down * 9f * t * Time.deltaTime;
                    l.localScale *= 0.97f;
                }
                yield return null;
            }
            foreach (var l in links) if (l) UnityEngine.Object.Destroy(l.gameObject);
            if (lockRing) UnityEngine.Object.Destroy(lockRing.gameObject);
        }

        /// <summary>
        /// Wraps a body in a pulsing orange dome and sets the body's metallic property to full.
        /// Both are undone at the end.
        /// </summary>
        private static IEnumerator Shell(int id, float seconds, Color c)
        {
            var body = BossFx.BodyOf(id);
            if (!body) yield break;
            var dome = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Wash(new Color(1f, 0.6f, 0.2f, 0.22f)));
            var mat = dome.GetComponent<MeshRenderer>().sharedMaterial;
            // Only materials that have the _MetallicMetallicness property are changed.
            // Renderer.materials gives the per-renderer material copies.
            var mats = body.GetComponentsInChildren<Renderer>()
                .Where(r => !(r is ParticleSystemRenderer))
                .SelectMany(r => r.materials)
                .Where(m => m.HasProperty("_MetallicMetallicness"))
                .ToList();
            // Old values are stored in the same order as the materials list, so the restore loop
            // can match them by index.
            var was = mats.Select(m => m.GetFloat("_MetallicMetallicness")).ToList();
            foreach (var m in mats) m.SetFloat("_MetallicMetallicness", 1f);
            for (float t = 0; t < seconds && body; t += Time.deltaTime)
            {
                var bounds = BossLooks.WorldBounds(body);
                dome.position = bounds.center;
                // The dome is 1.25 times the body's bounds and breathes by ±3%.
                dome.localScale = bounds.size * 1.25f * (1f + 0.03f * Mathf.Sin(t * 6f));
                mat.color = new Color(1f, 0.6f, 0.2f, 0.16f + 0.08f * Mathf.Sin(t * 6f));
                if (UnityEngine.Random.value < 0.15f)
                    BossFx.Burst(bounds.center + UnityEngine.Random.onUnitSphere * bounds.extents.magnitude, "Orange", 2, 0.08f);
                yield return null;
            }
            // Materials are restored even if the body was destroyed, skipping any that no longer
            // exist.
            for (int i = 0; i < mats.Count; i++)
                if (mats[i]) mats[i].SetFloat("_MetallicMetallicness", was[i]);
            if (dome)
            {
                BossVfx.Debris(dome.position, 16, new Color(1f, 0.6f, 0.25f), 6f, 0.2f);
                UnityEngine.Object.Destroy(dome.gameObject);
            }
            // The dome's material is destroyed separately from the dome object.
            UnityEngine.Object.Destroy(mat);
        }

        /// <summary>
        /// Leaves dust and pink bursts under a rolling body, with a ground scar at least every 2.5
        /// units.
        /// </summary>
        private static IEnumerator Roll(int id, float seconds)
        {
            var body = BossFx.BodyOf(id);
            // lastMark starts at the origin, so the first step leaves a scar unless the body is
            // within 2.5 units of the origin.
            Vector3 lastMark = Vector3.zero;
            for (float t = 0; t < seconds && body; t += 0.05f)
            {
                var ground = new Vector3(body.position.x, BossFx.Ground(body.position), body.position.z);
                BossVfx.Dust(ground, 1.5f, 2);
                if (UnityEngine.Random.value < 0.6f) BossFx.Burst(ground + Vector3.up * 0.5f, "Pink", 2, 0.1f);
                // 6.25 is 2.5 squared, so a new scar and debris appear once the body has moved
                // more than 2.5 units.
                if ((ground - lastMark).sqrMagnitude > 6.25f)
                {
                    lastMark = ground;
                    BossVfx.Scar(ground, 1.8f, Pink, 4f);
                    BossVfx.Debris(ground, 3, Sand, 4f, 0.2f);
                }
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// <summary>
        /// Plants four spikes near a point, each with a glowing tip ball parented to it, and sinks
        /// them at the end.
        /// </summary>
        private static IEnumerator Caltrops(Vector3 at, float seconds)
        {
            var spikes = new List<Transform>();
            for (int i = 0; i < 4; i++)
            {
                var spike = WeaponFx.Piece(BossVfx.Spike, BossVfx.Solid(Violet));
                var tip = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(Pink, 4f), spike);
                tip.localPosition = new Vector3(0, 0, 1f);
                tip.localScale = Vector3.one * 0.18f;
                // Spikes spread up to 0.8 units sideways and sit 0.15 below the ground.
                var p = at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 0.8f;
                p.y = BossFx.Ground(p) - 0.15f;
                spike.position = p;
                // Each spike points upward, tilted up to 35° and turned to a random yaw.
                spike.rotation = Quaternion.LookRotation(Quaternion.Euler(UnityEngine.Random.Range(-35f, 35f), UnityEngine.Random.value * 360f, 0) * Vector3.up);
                spike.localScale = new Vector3(1.6f, 1.6f, 1.1f);
                spikes.Add(spike);
            }
            // The spikes stay for seconds − 0.5, or zero if the move is shorter.
            yield return new WaitForSeconds(Mathf.Max(0f, seconds - 0.5f));
            // Sinks 2 units per second for 0.5 s, 1 unit in all, before removal.
            for (float t = 0; t < 0.5f; t += Time.deltaTime)
            {
                foreach (var s in spikes) if (s) s.position += Vector3.down * Time.deltaTime * 2f;
                yield return null;
            }
            foreach (var s in spikes) if (s) UnityEngine.Object.Destroy(s.gameObject);
        }

        /// <summary>
        /// Fires 22 spikes outward from 1.5 above the point and removes them after half a second.
        /// </summary>
        private static IEnumerator Bloom(Vector3 at, float radius)
        {
            BossVfx.Flash(at + Vector3.up * 1.5f, 3f, Pink, 0.25f);
            BossVfx.Shock(at, radius * 1.1f, Pink, 0.45f);
            var spikes = new List<(Transform spike, Vector3 velocity)>();
            var mat = BossVfx.Glow(Pink, 3f);
            for (int i = 0; i < 22; i++)
            {
                // Spikes are 360/22 ≈ 16.4° apart with ±6° of jitter, tilted slightly upward
                // before normalising.
                var dir = Quaternion.Euler(0, i * 360f / 22f + UnityEngine.Random.Range(-6f, 6f), 0) * new Vector3(0, UnityEngine.Random.Range(0.05f, 0.35f), 1f).normalized;
                var spike = WeaponFx.Piece(BossVfx.Spike, mat);
                spike.position = at + Vector3.up * 1.5f + dir * 1.5f;
                spike.rotation = Quaternion.LookRotation(dir);
                spike.localScale = new Vector3(1.4f, 1.4f, 1.6f);
                // Speed is radius × 2.4, so after 0.5 s a spike has travelled 1.2 × radius beyond
                // its 1.5-unit start offset.
                spikes.Add((spike, dir * radius * 2.4f));
            }
            // Each frame moves every spike by its velocity and shrinks it slightly.
            for (float t = 0; t < 0.5f; t += Time.deltaTime)
            {
                foreach (var (spike, velocity) in spikes)
                {
                    if (!spike) continue;
                    spike.position += velocity * Time.deltaTime;
                    spike.localScale *= 0.985f;
                }
                yield return null;
            }
            foreach (var (spike, _) in spikes)
            {
                if (!spike) continue;
                BossFx.Burst(spike.position, "Pink", 2, 0.08f);
                UnityEngine.Object.Destroy(spike.gameObject);
            }
        }

        /// <summary>
        /// Makes a body's lantern swell for the given seconds, then sets it back to its resting
        /// size and light.
        /// </summary>
        private static IEnumerator Lure(int id, float seconds)
        {
            var body = BossFx.BodyOf(id);
            if (!body) yield break;
            // A lantern is built only when the body has none or its object was destroyed. Follow
            // starts only then, so repeated lures share one lantern and one Follow.
            if (!Lanterns.TryGetValue(id, out var lantern) || !lantern.go)
            {
                var ball = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(Cyan, 7f));
                var glow = new GameObject("BossLanternLight").AddComponent<Light>();
                glow.type = LightType.Point; glow.color = Cyan;
                glow.shadows = LightShadows.None;
                glow.transform.SetParent(ball, false);
                // Stores the new lantern before Follow starts, because Follow looks the entry up
                // by id.
                Lanterns[id] = lantern = (ball, glow);
                H.StartCoroutine(Follow(id, body));
            }
            var motes = BossVfx.Sparks(Cyan);
            for (float t = 0; t < seconds && lantern.go; t += Time.deltaTime)
            {
                float k = t / seconds;
                // Scale grows as 0.6 + 1.6k², reaching 2.2 at the end, with a 6% shimmer.
                lantern.go.localScale = Vector3.one * (0.6f + 1.6f * k * k) * (1f + 0.06f * Mathf.Sin(t * 25f));
                lantern.light.intensity = 2f + 6f * k;
                lantern.light.range = 14f + 24f * k;
                if (UnityEngine.Random.value < 0.6f)
                {
                    var p = lantern.go.position + UnityEngine.Random.onUnitSphere * 5f;
                    WeaponFx.Emit(motes, p, 1, lantern.go.position - p, null, 0.12f, (lantern.go.position - p) * 2.5f, 0.4f);
                }
                yield return null;
            }
            // Resets to the resting values. The lantern keeps hanging until Follow ends.
            if (lantern.go)
            {
                lantern.go.localScale = Vector3.one * 0.6f;
                lantern.light.intensity = 2.5f;
                lantern.light.range = 16f;
            }
        }

        // Keeps the lantern hanging in front of the angler's head.
        private static IEnumerator Follow(int id, Transform body)
        {
            // Ends when the body is destroyed, the entry is removed, or the lantern object is
            // gone. It then destroys whatever lantern is still stored and removes the key.
            while (body && Lanterns.TryGetValue(id, out var lantern) && lantern.go)
            {
                var bounds = BossLooks.WorldBounds(body);
                // The lantern hangs forward by 0.95 of the larger horizontal extent and 1.05 of
                // the vertical extent above the bounds centre.
                lantern.go.position = bounds.center + body.forward * Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.95f + Vector3.up * bounds.extents.y * 1.05f;
                yield return null;
            }
            if (Lanterns.TryGetValue(id, out var left) && left.go) UnityEngine.Object.Destroy(left.go.gameObject);
            Lanterns.Remove(id);
        }

        /// <summary>
        /// Bursts light at a point and picks a strong or mild screen overlay for the local player.
        /// </summary>
        private static void LureFlash(Vector3 at)
        {
            BossVfx.Flash(at, 4f, Cyan, 0.35f);
            for (int i = 0; i < 3; i++) WeaponFx.Emit(WeaponFx.Rings, at, 1, UnityEngine.Random.onUnitSphere, Cyan, 8f + 5f * i);
            BossFx.Burst(at, "Cyan", 50, 0.15f);
            var p = Player.LocalPlayer;
            var cam = GameInfo.CurCamera;
            // With no local player or camera, the method returns before the overlay and the sound.
            if (!p || !cam) return;
            // Blinds only a player who looks at it with nothing in between.
            var toward = at - cam.transform.position;
            // The player counts as seeing the flash within 45 units, within 50° of the camera's
            // forward direction, and with no level geometry on the line to it.
            bool seen = toward.magnitude < 45f && Vector3.Angle(cam.transform.forward, toward) < 50f
                && !Physics.Linecast(cam.transform.position, at, GameInfo.LevelLayer);
            // Seeing the flash gives a 1.2 s white overlay, otherwise a 0.3 s flash.
            H.Overlay(seen ? OverlayKind.White : OverlayKind.Flash, seen ? 1.2f : 0.3f);
            Fx.Sound("ShinyCreatureCaught_0" + UnityEngine.Random.Range(1, 4), at, 1f, AudioDistance.Boss);
        }

        /// <summary>
        /// Draws a gold streak along the charge and leaves fading copies of the body every 0.08 s.
        /// </summary>
        private static IEnumerator Charge(int id, Vector3 a, Vector3 b, float seconds)
        {
            var body = BossFx.BodyOf(id);
            H.StartCoroutine(Streak(a, b, seconds, Gold, 1.2f));
            var ghostMat = BossVfx.Wash(new Color(1f, 0.85f, 0.4f, 0.4f));
            var ghosts = new List<(Transform ghost, float born)>();
            float next = 0f;
            // Runs 0.5 s past the charge so the last copies finish fading.
            for (float t = 0; t < seconds + 0.5f; t += Time.deltaTime)
            {
                // A new copy is made only while the body exists and the charge lasts, 0.08 s after
                // the last one. A 1 s charge makes about 13.
                if (body && t < seconds && t >= next)
                {
                    next = t + 0.08f;
                    ghosts.Add((Ghost(body, ghostMat), t));
                    var ground = new Vector3(body.position.x, BossFx.Ground(body.position), body.position.z);
                    BossFx.Burst(ground + Vector3.up * 0.3f, "Gold", 4, 0.1f);
                    BossVfx.Dust(ground, 1.2f, 2);
                }
                // Each copy shrinks to 70% over 0.45 s from when it was made.
                foreach (var (ghost, born) in ghosts)
                    if (ghost) ghost.localScale = Vector3.one * (1f - Mathf.Clamp01((t - born) / 0.45f) * 0.3f);
                // Iterating backward lets RemoveAt drop expired copies without skipping any.
                for (int i = ghosts.Count - 1; i >= 0; i--)
                {
                    if (t - ghosts[i].born <= 0.45f) continue;
                    if (ghosts[i].ghost) UnityEngine.Object.Destroy(ghosts[i].ghost.gameObject);
                    ghosts.RemoveAt(i);
                }
                yield return null;
            }
            foreach (var (ghost, _) in ghosts) if (ghost) UnityEngine.Object.Destroy(ghost.gameObject);
            // Every copy used this one material, so it is destroyed once, after all copies.
            UnityEngine.Object.Destroy(ghostMat);
        }

        /// <summary>
        /// Runs a translucent copy of the steed along the ground from a to b and fades it out over
        /// the last 0.3 s.
        /// </summary>
        private static IEnumerator Phantom(int id, Vector3 a, Vector3 b, float seconds)
        {
            var body = BossFx.BodyOf(id);
            var mat = BossVfx.Wash(new Color(0.85f, 0.92f, 1f, 0.5f));
            var steed = body ? body.GetComponent<BossSteed>() : null;
            // Uses BossSteed's own phantom when the body has one, and otherwise a static Ghost
            // copy.
            var ghost = steed ? steed.Phantom(mat) : (body ? Ghost(body, mat) : null);
            var dir = VecExt.Flat(b - a).normalized;
            Fx.Sound("Footstep_Sand_V" + UnityEngine.Random.Range(1, 6), a, 1f, AudioDistance.Boss);
            H.StartCoroutine(Streak(a, b, seconds, new Color(0.7f, 0.85f, 1f), 0.6f));
            if (ghost) ghost.position = new Vector3(a.x, ghost.position.y, a.z);
            // yOff is how far the body's pivot sits above its lowest bound, so the copy's feet
            // stay on the ground.
            float yOff = ghost && body ? body.position.y - BossLooks.WorldBounds(body).min.y : 0f;
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                var p = Vector3.Lerp(a, b, t / seconds);
                // Only the Ghost fallback bobs, up to 0.8 units.
                p.y = BossFx.Ground(p) + yOff + (steed ? 0f : Mathf.Abs(Mathf.Sin(t * 12f)) * 0.8f);
                if (ghost) ghost.SetPositionAndRotation(p, Quaternion.LookRotation(dir) * BossLooks.Turn(EnemyKind.Steed));
                if (UnityEngine.Random.value < 0.5f) BossFx.Burst(p + Vector3.up, "Cyan", 2, 0.1f);
                BossVfx.Dust(p, 0.6f, 1);
                // Alpha stays at 0.5 until 0.3 s before the end, then drops to 0.
                mat.color = new Color(0.85f, 0.92f, 1f, 0.5f * Mathf.Min(1f, (seconds - t) / 0.3f));
                yield return null;
            }
            if (ghost) UnityEngine.Object.Destroy(ghost.gameObject);
            UnityEngine.Object.Destroy(mat);
        }

        /// <summary>
        /// Spins three gold rings around a body for as long as the body exists. It has no duration
        /// of its own.
        /// </summary>
        private static IEnumerator GoldenSpin(int id)
        {
            var body = BossFx.BodyOf(id);
            if (!body) yield break;
            var rings = new List<Transform>();
            for (int i = 0; i < 3; i++) rings.Add(WeaponFx.Piece(WeaponFx.Torus, BossVfx.Glow(Gold, 4f)));
            BossVfx.Flash(body.position + Vector3.up * 2f, 5f, Gold, 0.4f);
            // The loop ends only when the body is destroyed.
            for (float t = 0; body; t += Time.deltaTime)
            {
                var bounds = BossLooks.WorldBounds(body);
                for (int i = 0; i < 3; i++)
                {
                    rings[i].position = bounds.center;
                    rings[i].rotation = Quaternion.Euler(60f * i + t * 40f, t * (120f + 40f * i), 30f * i);
                    // Rings scale with the body's bounds at 1.5, 1.65 and 1.8 times the extents'
                    // length.
                    rings[i].localScale = Vector3.one * bounds.extents.magnitude * (1.5f + 0.15f * i);
                }
                if (UnityEngine.Random.value < 0.3f)
                    BossFx.Burst(bounds.center + UnityEngine.Random.onUnitSphere * bounds.extents.magnitude, "Gold", 1, 0.12f);
                yield return null;
            }
            foreach (var r in rings) if (r) UnityEngine.Object.Destroy(r.gameObject);
        }

        /// <summary>
        /// Raises dust and debris along the ground from a to b every 0.07 s.
        /// </summary>
        private static IEnumerator Tunnel(Vector3 a, Vector3 b, float seconds)
        {
            Shake(a, 0.2f);
            // The step counts 0.07 s instead of real time, so slow frames stretch the tunnel past
            // seconds.
            for (float t = 0; t < seconds; t += 0.07f)
            {
                var p = Vector3.Lerp(a, b, t / seconds);
                p.y = BossFx.Ground(p);
                BossVfx.Dust(p, 1.2f, 2);
                BossVfx.Debris(p, 2, Basalt, 3.5f, 0.2f);
                if (UnityEngine.Random.value < 0.2f) Fx.SoundRandom("ItemImpactLight_V", 1, 3, p, 0.6f, AudioDistance.Medium);
                yield return new WaitForSeconds(0.07f);
            }
        }

        /// <summary>
        /// Lays a green circle decal of radius r that bubbles and fades over the last 0.8 s.
        /// </summary>
        private static IEnumerator Pool(Vector3 at, float r, float seconds)
        {
            var go = BossFx.Decal("circle", at, at + Vector3.forward, r, 0, Venom);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            var colors = new List<Color>();
            mesh.GetColors(colors);
            // Vertices with alpha above 0.6 get a bright green and the rest a darker, more
            // transparent green.
            for (int i = 0; i < colors.Count; i++)
                colors[i] = colors[i].a > 0.6f ? new Color(0.7f, 1f, 0.45f, 0.95f) : new Color(0.3f, 0.75f, 0.15f, 0.7f);
            mesh.SetColors(colors);
            var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
            BossVfx.Flash(at + Vector3.up * 0.3f, r, Venom, 0.25f);
            for (float t = 0; t < seconds && go; t += Time.deltaTime)
            {
                // Alpha pulses between 0.6 and 0.9, multiplied by a fade over the last 0.8 s.
                mat.color = new Color(1f, 1f, 1f, (0.75f + 0.15f * Mathf.Sin(t * 4f)) * Mathf.Clamp01((seconds - t) / 0.8f));
                if (UnityEngine.Random.value < 0.3f)
                    WeaponFx.Emit(WeaponFx.Bubbles, at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * r * 0.8f + Vector3.up * 0.1f, 1, Vector3.up, new Color(0.6f, 1f, 0.4f));
                if (UnityEngine.Random.value < 0.06f)
                    BossVfx.Burst(at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * r * 0.7f + Vector3.up * 0.15f, Venom, 5, 0.07f);
                yield return null;
            }
            UnityEngine.Object.Destroy(mat);
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Flashes a cone decal on the ground from the eye toward far and fades it out over 0.6 s.
        /// </summary>
        private static IEnumerator Gaze(Vector3 eye, Vector3 far, int half)
        {
            // The cone starts on the ground under the eye, not at the eye's height.
            var origin = new Vector3(eye.x, BossFx.Ground(eye), eye.z);
            var go = BossFx.Decal("cone", origin, far, 0f, half, Venom);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            var colors = new List<Color>();
            mesh.GetColors(colors);
            for (int i = 0; i < colors.Count; i++)
                colors[i] = new Color(0.6f, 1f, 0.4f, colors[i].a > 0.6f ? 0.9f : 0.45f);
            mesh.SetColors(colors);
            var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
            BossVfx.Flash(eye, 2.5f, Venom, 0.3f);
            // Alpha falls linearly from 1 to 0 over 0.6 s.
            for (float t = 0; t < 0.6f && go; t += Time.deltaTime)
            {
                mat.color = new Color(1f, 1f, 1f, 1f - t / 0.6f);
                yield return null;
            }
            UnityEngine.Object.Destroy(mat);
            UnityEngine.Object.Destroy(go);
        }

        // Turns a build piece to stone for a while, wrapped in a rock crust.
        private static IEnumerator Petrify(int pieceId, Vector3 at, Vector3 boss, float seconds)
        {
            // Without a build system or a found piece, a 1.6 by 2 by 1.6 box above the point
            // stands in for its bounds.
            var piece = BuildSystem.Instance ? BuildSystem.Instance.PieceObject(pieceId) : null;
            // Bounds are read once, so the crust and bursts stay where the piece was when the move
            // began.
            var bounds = piece ? BossLooks.WorldBounds(piece.transform) : new Bounds(at + Vector3.up, new Vector3(1.6f, 2f, 1.6f));
            H.StartCoroutine(Beam(boss + Vector3.up * 2f, bounds.center, Venom, 0.3f, 0.5f));
            yield return new WaitForSeconds(0.12f);
            BossVfx.Flash(bounds.center, 2.6f, Venom, 0.3f);
            BossFx.Burst(bounds.center, "Green", 30, 0.12f);
            Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 0.9f, AudioDistance.Medium);
            // Renderers are sorted by their lowest point so the greying climbs upward.
            var rends = (piece
                    ? piece.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer) && !(r is LineRenderer)).ToArray()
                    : new Renderer[0])
                .OrderBy(r => r.bounds.min.y).ToArray();
            // The original material arrays are stored in the same order and put back at the end.
            var was = rends.Select(r => r.sharedMaterials).ToArray();
            var stone = BossVfx.Solid(Stone);
            var rock = new Color(0.42f, 0.43f, 0.4f);
            var rockMat = BossVfx.Solid(rock);
            // w is at least 0.5 and h at least 1, so even small pieces get a visible crust.
            float w = Mathf.Max(0.5f, Mathf.Max(bounds.extents.x, bounds.extents.z));
            float h = Mathf.Max(1f, bounds.size.y);
            var foot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            var crust = new List<(Transform rock, Vector3 size, float delay)>();
            // Nine rock chunks spaced 40° apart with jitter, set 0.85w out from the foot of the
            // bounds and tilted 18–32°.
            for (int i = 0; i < 9; i++)
            {
                float ang = i * Mathf.PI * 2f / 9f + UnityEngine.Random.Range(-0.15f, 0.15f);
                var outward = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                var chunk = WeaponFx.Piece(BossVfx.Rock(i % 6), rockMat);
                // Chunks sit 0.1 below the bottom of the bounds.
                chunk.position = foot + outward * w * 0.85f + Vector3.down * 0.1f;
                chunk.rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(18f, 32f), Vector3.Cross(Vector3.up, -outward)) * Quaternion.Euler(0, UnityEngine.Random.value * 360f, 0);
                var size = new Vector3(w * UnityEngine.Random.Range(0.6f, 0.85f), h * UnityEngine.Random.Range(0.45f, 0.7f), w * UnityEngine.Random.Range(0.55f, 0.8f));
                chunk.localScale = Vector3.zero;
                // Each chunk stores its full size and a start delay of 0 to 0.15 s. Its scale
                // starts at zero.
                crust.Add((chunk, size, UnityEngine.Random.Range(0f, 0.15f)));
                // Chunks 0, 3 and 6 get a glowing crystal.
                if (i % 3 == 0)
                {
                    var crystal = WeaponFx.Piece(BossVfx.Shard, BossVfx.Glow(Venom, 3f), chunk);
                    crystal.localPosition = new Vector3(0.18f, 0.5f, 0f);
                    crystal.localRotation = Quaternion.Euler(0, 0, -35f);
                    crystal.localScale = new Vector3(0.55f, 0.6f, 0.55f);
                }
            }
            // Crust grows while the piece greys from the bottom up.
            int greyed = 0;
            // For 0.8 s the crust grows while the renderers turn to stone.
            for (float t = 0; t < 0.8f; t += Time.deltaTime)
            {
                foreach (var (chunk, size, delay) in crust)
                {
                    if (!chunk) continue;
                    // Growth eases out as 1 − (1 − k)², reaching full size 0.35 s after each
                    // chunk's delay.
                    float k = Mathf.Clamp01((t - delay) / 0.35f);
                    chunk.localScale = size * (1f - (1f - k) * (1f - k));
                }
                // The count to grey is ceil(n × (t − 0.1)/0.6). With 10 renderers at t = 0.4, five
                // are grey.
                int target = Mathf.Min(rends.Length, Mathf.CeilToInt(rends.Length * Mathf.Clamp01((t - 0.1f) / 0.6f)));
                for (; greyed < target; greyed++)
                {
                    var rend = rends[greyed];
                    if (!rend) continue;
                    rend.sharedMaterials = Enumerable.Repeat(stone, rend.sharedMaterials.Length).ToArray();
                    if (greyed % 2 == 0) BossVfx.Debris(rend.bounds.center, 2, Stone, 1.5f, 0.1f);
                }
                yield return null;
            }
            Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 0.7f, AudioDistance.Medium);
            BossVfx.Dust(at, w * 1.2f, 8);
            // Holds the stone until 0.3 s before the end, with small debris and bursts every 0.25
            // s.
            for (float t = 0.8f; t < seconds - 0.3f; t += 0.25f)
            {
                if (UnityEngine.Random.value < 0.4f) BossVfx.Debris(bounds.center + Vector3.up * h * 0.3f, 1, Stone, 1.5f, 0.12f);
                if (UnityEngine.Random.value < 0.3f) BossFx.Burst(bounds.center + UnityEngine.Random.insideUnitSphere * w, "Green", 1, 0.06f);
                yield return new WaitForSeconds(0.25f);
            }
            BossVfx.Flash(bounds.center, 2f, Venom, 0.2f);
            foreach (var (chunk, size, _) in crust)
                if (chunk) BossVfx.Debris(chunk.position + Vector3.up * size.y * 0.4f, 4, rock, 6f, 0.26f);
            BossVfx.Debris(bounds.center, 12, Stone, 5f, 0.2f);
            BossVfx.Dust(at, w * 1.4f, 12);
            BossVfx.Shock(at, w * 3f, Stone, 0.4f);
            Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, at, 1f, AudioDistance.Medium);
            foreach (var (chunk, _, _) in crust) if (chunk) UnityEngine.Object.Destroy(chunk.gameObject);
            // Materials come back from the top down, two renderers per frame.
            for (int i = rends.Length - 1; i >= 0; i--)
            {
                if (rends[i]) rends[i].sharedMaterials = was[i];
                if (i % 2 == 0) yield return null;
            }
        }

        /// <summary>
        /// Draws a wide glow and a whiter core between two points and narrows both to nothing over
        /// the given seconds.
        /// </summary>
        private static IEnumerator Beam(Vector3 a, Vector3 b, Color c, float width, float seconds)
        {
            var glow = WeaponFx.Line("BossBeam", BossVfx.Glow(c, 3f), width * 2.5f);
            var core = WeaponFx.Line("BossBeamCore", BossVfx.Glow(Color.Lerp(c, Color.white, 0.6f), 6f), width);
            foreach (var l in new[] { glow, core })
            {
                l.positionCount = 2;
                l.SetPosition(0, a);
                l.SetPosition(1, b);
            }
            for (float t = 0; t < seconds && core; t += Time.deltaTime)
            {
                // k falls linearly from 1 to 0, so both widths shrink together.
                float k = 1f - t / seconds;
                glow.widthMultiplier = width * 2.5f * k;
                core.widthMultiplier = width * k;
                yield return null;
            }
            if (glow) UnityEngine.Object.Destroy(glow.gameObject);
            if (core) UnityEngine.Object.Destroy(core.gameObject);
        }

        /// <summary>
        /// Runs a sonic boom along a line in 11 steps and ends with an explosion sound and a screen
        /// shake.
        /// </summary>
        private static IEnumerator Boom(Vector3 a, Vector3 b, float seconds)
        {
            H.StartCoroutine(Streak(a, b, seconds, Color.white, 1.4f));
            var mid = Vector3.Lerp(a, b, 0.5f);
            Fx.Sound("IntroCrash", mid, 1f, AudioDistance.Boss);
            // Eleven points at tenths of the line, i = 0 to 10.
            for (int i = 0; i <= 10; i++)
            {
                var p = Vector3.Lerp(a, b, i / 10f);
                var ground = new Vector3(p.x, BossFx.Ground(p), p.z);
                WeaponFx.Emit(WeaponFx.Rings, p, 1, (b - a).normalized, Color.white, 9f);
                BossVfx.Shock(ground, 5f, Color.white, 0.4f);
                BossVfx.Dust(ground, 3f, 5);
                BossVfx.Debris(ground, 4, Sand, 6f, 0.2f);
                // Each step waits seconds/10, so the whole boom takes 1.1 × seconds.
                yield return new WaitForSeconds(seconds / 10f);
            }
            Fx.Sound("Explosion", mid, 1f, AudioDistance.Boss);
            Shake(mid, 0.8f);
        }

        /// <summary>
        /// Emits grey smoke and orange bursts at a body every 0.05 s until the time runs out or the
        /// body is gone.
        /// </summary>
        private static IEnumerator Smoke(int id, float seconds)
        {
            var body = BossFx.BodyOf(id);
            for (float t = 0; t < seconds && body; t += 0.05f)
            {
                WeaponFx.Emit(WeaponFx.Gas, body.position, 2, Vector3.up, new Color(0.25f, 0.25f, 0.25f));
                BossFx.Burst(body.position, "Orange", 2, 0.1f);
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// <summary>
        /// Bubbles, blood and random shocks well up every 0.1 s before a final water explosion.
        /// </summary>
        private static IEnumerator SeaBurst(Vector3 at, float seconds)
        {
            for (float t = 0; t < seconds; t += 0.1f)
            {
                WeaponFx.Emit(WeaponFx.Bubbles, at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 6f, 6, Vector3.up);
                if (UnityEngine.Random.value < 0.3f)
                    WeaponFx.Game("BloodSmall", at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 6f, Vector3.up);
                if (UnityEngine.Random.value < 0.15f)
                    BossVfx.Shock(at, 8f * UnityEngine.Random.value + 3f, Crimson, 0.6f);
                yield return new WaitForSeconds(0.1f);
            }
            WeaponFx.Game("WaterExplosionWhite", at, Vector3.up);
            try { VFXManager.Play("WaterExplosion", at); } catch { }
            BossVfx.Shock(at, 12f, Water, 0.7f);
            Fx.Sound("LavaWhaleNoise_0" + UnityEngine.Random.Range(1, 5), at, 1f, AudioDistance.Boss);
        }

        // A row of arms rises from the water and slams down onto the shore.
        private static IEnumerator Tentacles(Vector3 shore, Vector3 toward, float seconds, int n)
        {
            // dir is the flat direction from the shore toward the target, and side is
            // perpendicular to it.
            var dir = VecExt.Flat(toward - shore).normalized;
            var side = Vector3.Cross(Vector3.up, dir);
            var arms = new List<(Tentacle arm, Vector3 root)>();
            for (int i = 0; i < n; i++)
            {
                var root = shore + dir * 3f + side * ((i - (n - 1) * 0.5f) * 3.6f);
                // Roots sit 0.3 below the water surface.
                root.y = WaterManager.GetWaterHeight(root) - 0.3f;
                arms.Add((new Tentacle(UnityEngine.Random.Range(8f, 10f)), root));
                WeaponFx.Game("WaterSplashWhite", root, Vector3.up);
                BossVfx.Shock(root, 3f, Water, 0.4f);
            }
            Fx.Sound("ItemHitWaterHeavy_V" + UnityEngine.Random.Range(1, 4), shore, 1f, AudioDistance.Boss);
            // Makes sure the slam effects fire only once.
            bool slammed = false;
            for (float t = 0; t < seconds + 0.6f; t += Time.deltaTime)
            {
                float rise = Mathf.Clamp01(t / 0.5f);
                // Lash starts at seconds and completes 0.22 s later. The arms then lie along dir.
                float lash = Mathf.Clamp01((t - seconds) / 0.22f);
                foreach (var (arm, root) in arms) arm.Pose(root, root + dir * 12f, rise, lash, t);
                // The slam fires on the first frame the lash is full.
                if (lash >= 1f && !slammed)
                {
                    slammed = true;
                    foreach (var (_, root) in arms)
                    {
                        // Hits land 9 units past each root along dir, on the ground.
                        var hit = root + dir * 9f;
                        hit.y = BossFx.Ground(hit);
                        WeaponFx.Game("WaterExplosionWhite", hit, Vector3.up);
                        BossVfx.Impact(hit, 2.2f, Crimson, Sand, false);
                    }
                }
                yield return null;
            }
            foreach (var (arm, _) in arms) arm.Destroy();
        }

        /// <summary>
        /// Sweeps a chain of 13 splashes and shocks across an arc at three quarters of the range,
        /// 25 ms apart.
        /// </summary>
        private static IEnumerator SweepFx(Vector3 apex, Vector3 far, int half, Color c)
        {
            var dir = VecExt.Flat(far - apex).normalized;
            float range = VecExt.Flat(far - apex).magnitude;
            Fx.Sound("WhaleLanding_0" + UnityEngine.Random.Range(1, 4), apex, 1f, AudioDistance.Boss);
            for (int i = 0; i <= 12; i++)
            {
                // Angles run evenly from −half to +half. With half = 60, the points are 10° apart.
                var p = apex + Quaternion.Euler(0, Mathf.Lerp(-half, half, i / 12f), 0) * dir * range * 0.75f;
                p.y = BossFx.Ground(p);
                // Points at or near the water level, within 0.2, splash. So does every third point
                // on land.
                if (p.y <= WaterManager.GetWaterHeight(p) + 0.2f || i % 3 == 0)
                    WeaponFx.Game("WaterExplosionWhite", p, Vector3.up);
                BossVfx.Shock(p, 3f, c, 0.35f);
                BossVfx.Debris(p, 4, Sand, 5f, 0.2f);
                yield return new WaitForSeconds(0.025f);
            }
            Shake(apex, 0.5f);
        }

        // An arm bursts from the sand and holds the piece until it is dragged or released.
        private static IEnumerator Reach(int pieceId, Vector3 at, Vector3 shore, float seconds)
        {
            var arm = new Tentacle(9f);
            // A second reach for the same piece destroys the first arm. The first loop then sees a
            // different arm and exits without touching the new one.
            if (Holding.TryGetValue(pieceId, out var prev)) prev.Destroy();
            Holding[pieceId] = arm;
            var fromShore = VecExt.Flat(at - shore).normalized;
            // The root is 2.2 units from the piece on the shore side, 0.4 below the ground.
            var root = at - fromShore * 2.2f;
            root.y = BossFx.Ground(root) - 0.4f;
            BossVfx.Debris(root, 10, Sand, 6f, 0.25f);
            BossVfx.Dust(root, 1.5f, 8);
            float t = 0f;
            // Holds until seconds + 1.4, or until another reach or Dragged replaces or removes
            // this arm.
            while (t < seconds + 1.4f && Holding.TryGetValue(pieceId, out var held) && held == arm)
            {
                // The arm rises over 0.4 s, then lashes to at most 0.85 over the next 0.5 s, and
                // stays bent over the piece.
                arm.Pose(root, at, Mathf.Clamp01(t / 0.4f), Mathf.Clamp01((t - 0.4f) / 0.5f) * 0.85f, t * 3f);
                yield return null;
                // Time advances after the yield, so the first pose uses t = 0.
                t += Time.deltaTime;
            }
            // The arm is destroyed only if it is still the one stored. If Dragged took it, Dragged
            // destroys it.
            if (Holding.TryGetValue(pieceId, out var still) && still == arm)
            {
                Holding.Remove(pieceId);
                arm.Destroy();
            }
        }

        /// <summary>
        /// Pulls a piece into the sea: hides its renderers, throws a copy in an arc to 3 units
        /// below the sea point, and splashes.
        /// </summary>
        private static IEnumerator Dragged(int pieceId, Vector3 at, Vector3 sea)
        {
            var piece = BuildSystem.Instance ? BuildSystem.Instance.PieceObject(pieceId) : null;
            // Taking the entry out ends Reach's loop, and this coroutine then animates and
            // destroys the arm.
            if (Holding.TryGetValue(pieceId, out var arm)) Holding.Remove(pieceId);
            Transform copy = null;
            if (piece)
            {
                // The copy has no override material, so it keeps the piece's own look.
                copy = Ghost(piece.transform, null);
                foreach (var r in piece.GetComponentsInChildren<Renderer>()) r.enabled = false;
            }
            Fx.SoundRandom("WoodItemImpact_V", 1, 3, at, 1f, AudioDistance.Medium);
            BossVfx.Debris(at, 14, Sand, 7f, 0.25f);
            // Without a piece the arc starts at the given point.
            var start = copy ? copy.position : at;
            for (float t = 0; t < 1.3f; t += Time.deltaTime)
            {
                float k = t / 1.3f;
                // k² makes the pull speed up, and sin(kπ) × 6 lifts the copy up to 6 units
                // mid-flight.
                var p = Vector3.Lerp(start, sea + Vector3.down * 3f, k * k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 6f;
                if (copy)
                {
                    copy.position = p;
                    copy.rotation = Quaternion.Euler(k * 200f, k * 120f, k * 60f);
                }
                // The arm keeps its root at the sea and reaches toward the copy. It is skipped
                // when nothing held the piece.
                arm?.Pose(sea, p, 1f, 0.85f, t * 3f);
                yield return null;
            }
            WeaponFx.Game("WaterExplosionWhite", sea, Vector3.up);
            BossVfx.Shock(sea, 6f, Water, 0.5f);
            Fx.Sound("ItemHitWaterHeavy_V2", sea, 1f, AudioDistance.Boss);
            arm?.Destroy();
            if (copy) UnityEngine.Object.Destroy(copy.gameObject);
        }

        /// <summary>
        /// Spreads six dark splats and ink clouds within r and darkens the local player's screen
        /// once if they stand inside.
        /// </summary>
        private static IEnumerator Ink(Vector3 at, float r, float seconds)
        {
            Fx.Sound("PiranhaVomit_V" + UnityEngine.Random.Range(1, 4), at, 1f, AudioDistance.Boss);
            var splats = new List<(GameObject go, Material mat)>();
            for (int i = 0; i < 6; i++)
            {
                var p = at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * r * 0.7f;
                // Splats fall within 0.7r of the point, with radii of 1.2 to 2.6.
                var go = BossFx.Decal("circle", p, p + Vector3.forward, UnityEngine.Random.Range(1.2f, 2.6f), 0, new Color(0.05f, 0.02f, 0.08f));
                var mesh = go.GetComponent<MeshFilter>().sharedMesh;
                var colors = new List<Color>();
                mesh.GetColors(colors);
                for (int j = 0; j < colors.Count; j++) colors[j] = new Color(0.03f, 0.01f, 0.05f, 0.85f);
                mesh.SetColors(colors);
                splats.Add((go, go.GetComponent<MeshRenderer>().sharedMaterial));
            }
            // Makes sure the overlay is set only once per ink move.
            bool blinded = false;
            for (float t = 0; t < seconds; t += 0.1f)
            {
                for (int i = 0; i < 6; i++)
                    WeaponFx.Emit(WeaponFx.Gas, at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * r + Vector3.up * UnityEngine.Random.Range(0.3f, 2.5f), 1, Vector3.up, new Color(0.06f, 0.03f, 0.08f));
                foreach (var (_, mat) in splats)
                    if (mat) mat.color = new Color(1f, 1f, 1f, Mathf.Clamp01((seconds - t) / 1f));
                var player = Player.LocalPlayer;
                // The test is horizontal distance only, less than r from the centre.
                if (player && player.Transform && VecExt.Flat(player.Transform.position - at).magnitude < r && !blinded)
                {
                    blinded = true;
                    H.Overlay(OverlayKind.Ink, Mathf.Max(1.5f, seconds - t));
                }
                yield return new WaitForSeconds(0.1f);
            }
            foreach (var (go, mat) in splats)
            {
                if (mat) UnityEngine.Object.Destroy(mat);
                if (go) UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Glitches the screen briefly, shows a floating loading text, and draws cubes inward every
        /// 0.06 s.
        /// </summary>
        private static IEnumerator Load(Vector3 at, float seconds)
        {
            H.Overlay(OverlayKind.Glitch, 0.6f);
            Fx.Sound("RadioNoise_loop", at, 0.8f, AudioDistance.Boss);
            // The text stays 0.4 s past the loop.
            H.StartCoroutine(Words(at + Vector3.up * 7f, "NOW LOADING... 99%", Pixel, seconds + 0.4f));
            for (float t = 0; t < seconds; t += 0.06f)
            {
                Cubes(at, 8, true);
                yield return new WaitForSeconds(0.06f);
            }
        }

        // Flickering text in the world that faces the camera.
        private static IEnumerator Words(Vector3 at, string text, Color c, float seconds)
        {
            // With no font the coroutine ends before creating anything.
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
            for (float s = 0; s < seconds && go; s += Time.deltaTime)
            {
                var cam = GameInfo.CurCamera;
                // The text's forward axis points away from the camera, which makes TextMeshPro
                // text read the right way round.
                if (cam) go.transform.rotation = Quaternion.LookRotation(go.transform.position - cam.transform.position);
                // Fades in over 0.15 s and out over the last 0.25 s. About 8% of frames drop to
                // 30% for a flicker.
                label.alpha = Mathf.Clamp01(Mathf.Min(s / 0.15f, (seconds - s) / 0.25f)) * (UnityEngine.Random.value < 0.08f ? 0.3f : 1f);
                yield return null;
            }
            UnityEngine.Object.Destroy(go);
        }

        // A blinking selection box around the target area.
        private static IEnumerator Selection(Vector3 c, Vector3 to, float half, float seconds)
        {
            // The box is a square of side 2 × half around c, turned to face to.
            var fwd = VecExt.Flat(to - c).normalized;
            var side = Vector3.Cross(Vector3.up, fwd);
            float floor = BossFx.Ground(c);
            // Corners go round in order, so each corner joins the next one modulo 4.
            var corners = new[] { c + fwd * half + side * half, c + fwd * half - side * half, c - fwd * half - side * half, c - fwd * half + side * half };
            var lines = new List<LineRenderer>();
            var mat = BossVfx.Glow(new Color(1f, 0.3f, 0.3f), 4f);
            // Eight horizontal edges: a bottom ring 0.15 above the ground and a top ring at 3.2.
            for (int i = 0; i < 4; i++)
            {
                foreach (float y in new[] { 0.15f, 3.2f })
                {
                    var l = WeaponFx.Line("BossSelect", mat, 0.1f);
                    l.positionCount = 2;
                    l.SetPosition(0, new Vector3(corners[i].x, floor + y, corners[i].z));
                    l.SetPosition(1, new Vector3(corners[(i + 1) % 4].x, floor + y, corners[(i + 1) % 4].z));
                    lines.Add(l);
                }
            }
            // Four vertical edges join the rings at each corner.
            for (int i = 0; i < 4; i++)
            {
                var l = WeaponFx.Line("BossSelect", mat, 0.1f);
                l.positionCount = 2;
                l.SetPosition(0, new Vector3(corners[i].x, floor + 0.15f, corners[i].z));
                l.SetPosition(1, new Vector3(corners[i].x, floor + 3.2f, corners[i].z));
                lines.Add(l);
            }
            H.StartCoroutine(Words(c + Vector3.up * 4.2f, "DELETE?", new Color(1f, 0.3f, 0.3f), seconds));
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                // The rate rises from 6 to 30 over the move, so the blinking speeds up. A line is
                // shown while the sine is above −0.3.
                bool on = Mathf.Sin(t * Mathf.Lerp(6f, 30f, t / seconds)) > -0.3f;
                foreach (var l in lines) if (l) l.enabled = on;
                yield return null;
            }
            foreach (var l in lines) if (l) UnityEngine.Object.Destroy(l.gameObject);
        }

        /// <summary>
        /// Sends up eight waves of 14 red or green particles, 0.05 s apart, across the square area.
        /// </summary>
        private static IEnumerator Pixelate(Vector3 c, Vector3 to, float half)
        {
            var fwd = VecExt.Flat(to - c).normalized;
            var right = Vector3.Cross(Vector3.up, fwd);
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 14; j++)
                {
                    // Points fall anywhere in the square of half-width half around c, aligned with
                    // to.
                    var p = c + fwd * UnityEngine.Random.Range(-half, half) + right * UnityEngine.Random.Range(-half, half);
                    p.y = BossFx.Ground(p) + UnityEngine.Random.Range(0.1f, 2.6f);
                    WeaponFx.Emit(BossVfx.Sparks(UnityEngine.Random.value < 0.5f ? new Color(1f, 0.3f, 0.3f) : Pixel), p, 1, Vector3.up, null, 0.35f,
                        Vector3.up * UnityEngine.Random.Range(2f, 6f) + UnityEngine.Random.insideUnitSphere, 0.9f);
                }
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// <summary>
        /// Four particles orbit a body backward every 0.05 s for the given seconds.
        /// </summary>
        private static IEnumerator Rewind(int id, float seconds)
        {
            var body = BossFx.BodyOf(id);
            var ps = BossVfx.Sparks(new Color(0.4f, 0.8f, 1f));
            for (float t = 0; t < seconds && body; t += 0.05f)
            {
                var bounds = BossLooks.WorldBounds(body);
                for (int i = 0; i < 4; i++)
                {
                    // The angle decreases with time, 6 radians per second, and the four points are
                    // 90° apart.
                    float ang = -t * 6f + i * Mathf.PI / 2f;
                    var p = bounds.center + new Vector3(Mathf.Cos(ang), Mathf.Sin(t * 3f + i) * 0.3f, Mathf.Sin(ang)) * (bounds.extents.magnitude + 1f);
                    WeaponFx.Emit(ps, p, 1, Vector3.up, null, 0.3f, Vector3.zero, 0.5f);
                }
                yield return new WaitForSeconds(0.05f);
            }
        }

        // A torii gate rises from the ground with a column of water inside.
        private static IEnumerator Gate(Vector3 at, float seconds)
        {
            // Builds a gate from five pieces that rises from 11 units below, holds, and sinks
            // back, with a spinning water column between the posts.
            var rust = BossVfx.Solid(new Color(0.8f, 0.12f, 0.08f));
            var gold = BossVfx.Glow(Gold, 2f);
            var parts = new List<(Transform t, Vector3 off, Vector3 scale)>();
            // Records each piece with its offset from at and its size. The loop places and scales
            // them.
            void Part(Mesh m, Material mat, Vector3 pos, Vector3 size)
            {
                var t = WeaponFx.Piece(m, mat);
                parts.Add((t, pos, size));
            }
            // Points away from the fortress centre. With no fortress instance it points along
            // −forward.
            var outward = VecExt.Flat(at - (FortressIsland.Instance ? FortressIsland.Instance.Center : at + Vector3.forward));
            var side = Vector3.Cross(Vector3.up, outward.normalized);
            Part(WeaponFx.Cube, rust, side * 4f + Vector3.up * 5, new Vector3(0.9f, 10, 0.9f));
            Part(WeaponFx.Cube, rust, -side * 4f + Vector3.up * 5, new Vector3(0.9f, 10, 0.9f));
            Part(WeaponFx.Cube, rust, Vector3.up * 9.6f, new Vector3(11, 0.7f, 1));
            Part(WeaponFx.Cube, gold, Vector3.up * 10.2f, new Vector3(12, 0.35f, 1.2f));
            Part(WeaponFx.Cube, rust, Vector3.up * 8, new Vector3(9, 0.5f, 0.7f));
            var water = WeaponFx.Piece(WeaponFx.Cyl, BossVfx.Wash(new Color(0.55f, 0.82f, 1f, 0.5f)));
            var waterMat = water.GetComponent<MeshRenderer>().sharedMaterial;
            Fx.Sound("ItemHitWaterHeavy_V3", at, 1f, AudioDistance.Boss);
            // All pieces share one rotation, facing across the gate.
            var rot = Quaternion.LookRotation(Vector3.Cross(side, Vector3.up));
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                // rise and fade both ramp over 0.6 s. k = rise × fade, so the gate is fully up
                // only between them.
                float rise = Mathf.Min(1f, t / 0.6f);
                float fade = Mathf.Min(1f, (seconds - t) / 0.6f);
                float k = rise * fade;
                foreach (var p in parts)
                {
                    // At k = 0 each piece sits 11 units below its place.
                    p.t.position = at + p.off - Vector3.up * 11 * (1 - k);
                    p.t.rotation = rot;
                    p.t.localScale = p.scale;
                }
                if (water)
                {
                    water.position = at + Vector3.up * 9 * k;
                    // The height is 9k + 0.01, so the column never has zero height.
                    water.localScale = new Vector3(3, 9 * k + 0.01f, 3);
                    water.rotation = Quaternion.Euler(0, t * 200, 0);
                }
                WeaponFx.Emit(WeaponFx.Foam, at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 3f, 2, Vector3.up);
                if (UnityEngine.Random.value < 0.5f) WeaponFx.Emit(WeaponFx.Drops, at + Vector3.up * 18 * k, 3, Vector3.up);
                yield return null;
            }
            foreach (var p in parts) if (p.t) UnityEngine.Object.Destroy(p.t.gameObject);
            if (water) UnityEngine.Object.Destroy(water.gameObject);
            UnityEngine.Object.Destroy(waterMat);
        }

        /// <summary>
        /// Sweeps a water jet from the mouth across the floor from −sweep to +sweep degrees,
        /// leaving drops, foam and scars.
        /// </summary>
        private static IEnumerator Jet(Vector3 mouth, Vector3 far, float seconds, int sweep)
        {
            var outer = WeaponFx.Line("BossJet", WeaponFx.Water("BossJet", new Color(0.55f, 0.85f, 1f, 0.9f)), 1.6f);
            var core = WeaponFx.Line("BossJetCore", BossVfx.Glow(new Color(0.85f, 0.95f, 1f), 3f), 0.45f);
            outer.positionCount = core.positionCount = 2;
            var origin = new Vector3(mouth.x, BossFx.Ground(mouth), mouth.z);
            var dir = VecExt.Flat(far - origin).normalized;
            float range = VecExt.Flat(far - origin).magnitude;
            Vector3 lastMark = Vector3.zero;
            for (float t = 0; t < seconds && outer; t += Time.deltaTime)
            {
                // The end point sweeps an arc across the floor at constant range.
                var end = origin + Quaternion.Euler(0, Mathf.Lerp(-sweep, sweep, t / seconds), 0) * dir * range;
                // The end point follows the ground height.
                end.y = BossFx.Ground(end);
                outer.SetPosition(0, mouth); outer.SetPosition(1, end);
                core.SetPosition(0, mouth); core.SetPosition(1, end);
                outer.widthMultiplier = 1.6f + 0.2f * Mathf.Sin(t * 40);
                WeaponFx.Emit(WeaponFx.Drops, end, 6, Vector3.up);
                WeaponFx.Emit(WeaponFx.Foam, end, 1, Vector3.up);
                // 4 is 2 squared, so a new scar appears every 2 units of sweep.
                if ((end - lastMark).sqrMagnitude > 4f) { lastMark = end; BossVfx.Scar(end, 1.3f, Water, 3f); }
                yield return null;
            }
            if (outer) UnityEngine.Object.Destroy(outer.gameObject);
            if (core) UnityEngine.Object.Destroy(core.gameObject);
        }

        // ── Koi breath ───────────────────────────────────────────────────

        private static IEnumerator Breath(Vector3 mouth, Vector3 far, float seconds, int half)
        {
            // Sparks fan out from the mouth toward the ground inside a ±half arc, lit by a
            // flickering fire light.
            var origin = new Vector3(mouth.x, BossFx.Ground(mouth), mouth.z);
            var dir = VecExt.Flat(far - origin).normalized;
            float range = VecExt.Flat(far - origin).magnitude;
            var fire = BossVfx.Sparks(Fire);
            var hot = BossVfx.Sparks(new Color(1f, 0.85f, 0.3f));
            var light = new GameObject("BossFireLight").AddComponent<Light>();
            // The light's range equals the breath's reach.
            light.type = LightType.Point; light.color = Fire; light.range = range;
            light.shadows = LightShadows.None;
            { light.transform.position = origin + dir * range * 0.4f + Vector3.up * 2; }
            // Steps count 0.04 s instead of real time.
            for (float t = 0; t < seconds; t += 0.04f)
            {
                light.intensity = 2.5f + UnityEngine.Random.value * 1.5f;
                // Fan emissions across the arc.
                for (int i = 0; i < 8; i++)
                {
                    // Each spark picks a random angle in the arc and a point 0.3 to 1 of the range
                    // out, 0.5 above the ground.
                    var to = Quaternion.Euler(0, UnityEngine.Random.Range(-half, half), 0) * dir;
                    var dest = origin + to * range * UnityEngine.Random.Range(0.3f, 1f) + Vector3.up * 0.5f;
                    WeaponFx.Emit(UnityEngine.Random.value < 0.4f ? hot : fire, mouth, 1,
                        dest - mouth, null, UnityEngine.Random.Range(0.3f, 0.6f), (dest - mouth) * 1.7f, 0.6f);
                }
                // A 35% chance each step leaves a lava puff and a scorch on the ground.
                if (UnityEngine.Random.value < 0.35f)
                {
                    var dest = origin + Quaternion.Euler(0, UnityEngine.Random.Range(-half, half), 0) * dir * range * UnityEngine.Random.Range(0.3f, 1f);
                    dest.y = BossFx.Ground(dest);
                    WeaponFx.Game("LavaPoof", dest, Vector3.up);
                    BossVfx.Scar(dest, 1.6f, Fire, 5f);
                }
                yield return new WaitForSeconds(0.04f);
            }
            UnityEngine.Object.Destroy(light.gameObject);
        }

        /// <summary>
        /// Small fire and grey smoke rise from one point every 0.2 s.
        /// </summary>
        private static IEnumerator Burning(Vector3 at, float seconds)
        {
            for (float t = 0; t < seconds; t += 0.2f)
            {
                WeaponFx.Emit(BossVfx.Sparks(Fire),
                    at + Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 0.6f,
                    3, Vector3.up, null, 0.18f, Vector3.up * 2, 0.6f);
                if (UnityEngine.Random.value < 0.3f)
                    WeaponFx.Emit(WeaponFx.Gas, at + Vector3.up * 1.5f, 1, Vector3.up,
                        new Color(0.2f, 0.2f, 0.2f));
                yield return new WaitForSeconds(0.2f);
            }
        }

        /// <summary>
        /// Strikes lightning four times at the body, then redresses it as the koi with a golden
        /// flash.
        /// </summary>
        private static IEnumerator Dragon(int id, float seconds)
        {
            var body = BossFx.BodyOf(id);
            if (!body) yield break;
            // Four strikes seconds/5 apart, so the change comes at 0.8 × seconds. Each strike
            // checks that the body still exists.
            for (int i = 0; i < 4; i++)
            {
                if (!body) yield break;
                H.StartCoroutine(BossFx.Lightning(body.position + UnityEngine.Random.insideUnitSphere * 4f, new Color(1f, 0.85f, 0.4f)));
                BossFx.Burst(body.position, "Gold", 40, 0.2f);
                BossVfx.Flash(body.position, 4 + i, Gold, 0.3f);
                yield return new WaitForSeconds(seconds / 5f);
            }
            // Stops before redressing if the body was destroyed during the last wait.
            if (!body) yield break;
            // The transformation, in place.
            BossLooks.Dress(body, EnemyKind.Koi, true);
            BossVfx.Flash(body.position, 9, Gold, 0.5f);
            for (int i = 0; i < 3; i++) WeaponFx.Emit(WeaponFx.Rings, body.position, 1, UnityEngine.Random.onUnitSphere, Gold, 14 + 6f * i);
            Fx.Sound("BossFightIntro", body.position, 1f, AudioDistance.Boss);
            Fx.Sound("LavaWhaleNoise_03", body.position, 1f, AudioDistance.Boss);
        }

        /// <summary>
        /// Turns the sky red, strikes red lightning around the home point every 0.45 s, then clears
        /// the sky 2.5 s after the last strike.
        /// </summary>
        private static IEnumerator Descend(Vector3 home, float seconds)
        {
            H.RedSky(true);
            Fx.Sound("LavaWhaleNoise_04", home, 1f, AudioDistance.Boss);
            // The step counts 0.45 s, so a 2 s descent strikes 5 times.
            for (float t = 0; t < seconds; t += 0.45f)
            {
                H.StartCoroutine(BossFx.Lightning(home + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 18f + Vector3.down * 10f, new Color(1f, 0.25f, 0.25f)));
                yield return new WaitForSeconds(0.45f);
            }
            // The sky stays red 2.5 s after the strikes stop.
            yield return new WaitForSeconds(2.5f);
            H.RedSky(false);
        }

        // ── The gaze ─────────────────────────────────────────────────────

        private static IEnumerator Gaze(int id, Vector3 eye, Vector3 far, float seconds, int sweep)
        {
            // The eye beam sweeps from −sweep to +sweep at a fixed range, burns the ground, and
            // turns the eye to follow it.
            var glow = WeaponFx.Line("BossGaze", BossVfx.Glow(Blood, 6f), 2.6f);
            var core = WeaponFx.Line("BossGazeCore", BossVfx.Glow(new Color(1, 0.85f, 0.8f), 8f), 0.6f);
            glow.positionCount = core.positionCount = 2;
            var body = BossFx.BodyOf(id);
            var origin = new Vector3(eye.x, BossFx.Ground(eye), eye.z);
            var dir = VecExt.Flat(far - origin).normalized;
            float range = VecExt.Flat(far - origin).magnitude;
            Fx.Sound("SizzlingLoop", far, 1f, AudioDistance.Boss);
            Vector3 lastMark = Vector3.zero;
            for (float t = 0; t < seconds && core; t += Time.deltaTime)
            {
                var end = origin + Quaternion.Euler(0, Mathf.Lerp(-sweep, sweep, t / seconds), 0) * dir * range;
                end.y = BossFx.Ground(end);
                var eyes = body ? body.GetComponent<BossEye>() : null;
                if (eyes) eyes.LookAt(end, 0.2f);
                var muzzle = eyes ? eyes.Pupil : (body ? body.position : eye);
                glow.SetPosition(0, muzzle); glow.SetPosition(1, end);
                core.SetPosition(0, muzzle); core.SetPosition(1, end);
                glow.widthMultiplier = 2.2f + 0.5f * Mathf.Sin(t * 40f);
                WeaponFx.Emit(BossVfx.Sparks(Fire), end, 4, Vector3.up, null, 0.14f);
                BossVfx.Dust(end, 0.6f, 1);
                // 3.24 is 1.8 squared, so a scar appears every 1.8 units.
                if ((end - lastMark).sqrMagnitude > 3.24f) { lastMark = end; BossVfx.Scar(end, 1.2f, Blood, 6f); }
                yield return null;
            }
            if (glow) UnityEngine.Object.Destroy(glow.gameObject);
            if (core) UnityEngine.Object.Destroy(core.gameObject);
        }

        // ── Judgment ─────────────────────────────────────────────────────

        private static IEnumerator Judgment(int id, Vector3 eye, Vector3 core, float seconds)
        {
            // Grows a red sun 9 units above the core while a beam from the eye feeds it and
            // lightning falls more and more often.
            H.RedSky(true);
            Fx.Sound("BossFightIntro", core, 1f, AudioDistance.Boss);
            var sun = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Glow(Blood, 5f));
            var beam = WeaponFx.Line("BossJudgment", BossVfx.Glow(Blood, 6f), 0.2f);
            beam.positionCount = 2;
            var body = BossFx.BodyOf(id);
            var over = core + Vector3.up * 9f;
            for (float t = 0; t < seconds && sun; t += Time.deltaTime)
            {
                float k = t / seconds;
                sun.position = over;
                // The sun grows as 0.5 + 6k², slowly at first and reaching 6.5 at the end.
                sun.localScale = Vector3.one * (0.5f + 6f * k * k) * (1 + 0.04f * Mathf.Sin(t * 30f));
                var e = body ? body.GetComponent<BossEye>() : null;
                if (e) e.LookAt(over, 0.2f);
                beam.SetPosition(0, e ? e.Pupil : (body ? body.position : eye));
                beam.SetPosition(1, over);
                beam.widthMultiplier = 0.2f + 1.6f * k;
                // The chance of lightning per frame rises from 8% to 38%.
                if (UnityEngine.Random.value < 0.08f + 0.3f * k)
                    H.StartCoroutine(BossFx.Lightning(core + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 12f, new Color(1f, 0.2f, 0.2f)));
                if (UnityEngine.Random.value < 0.3f)
                {
                    var from = over + UnityEngine.Random.onUnitSphere * 10f;
                    WeaponFx.Emit(BossVfx.Sparks(Blood), from, 1, over - from, null, 0.2f, (over - from) * 2f, 0.5f);
                }
                yield return null;
            }
            if (sun) UnityEngine.Object.Destroy(sun.gameObject);
            if (beam) UnityEngine.Object.Destroy(beam.gameObject);
        }

        private static void Verdict(Vector3 core)
        {
            try { VFXManager.Play("LavaExplosion", core); VFXManager.Play("VolcanoEruption", core); } catch { }
            WeaponFx.Game("BiggestExplosion", core + Vector3.up * 2, Vector3.up);
            BossVfx.Impact(core, 6f, Blood, Basalt, true);
            BossVfx.Shock(core, 28f, Blood, 0.9f, 0.85f);
            Fx.Sound("LavaWhaleDeathExplosion", core, 1f, AudioDistance.Boss);
            Shake(core, 1f);
            H.Overlay(OverlayKind.White, 0.6f);
        }

        // ── Shared ───────────────────────────────────────────────────────
        private static readonly Color Blood = new Color(1f, 0.08f, 0.12f),
            Shadow = new Color(0.35f, 0.02f, 0.16f),
            Water = new Color(0.5f, 0.78f, 1f),
            Fire = new Color(1f, 0.5f, 0.12f), Crimson = new Color(0.62f, 0.05f, 0.12f),
            Gold = new Color(1f, 0.8f, 0.3f), Pink = new Color(1f, 0.35f, 0.85f),
            Cyan = new Color(0.4f, 1f, 1f), Violet = new Color(0.22f, 0.06f, 0.28f),
            Pixel = new Color(0.4f, 1f, 0.6f);

        /// <summary>
        /// Every coroutine runs on the current host.
        /// </summary>
        private static void Run(IEnumerator e) { H.StartCoroutine(e); }
        /// <summary>
        /// Both Sound overloads pass AudioDistance.Boss. This one also passes a variant range.
        /// </summary>
        private static void Sound(string prefix, int min, int max, Vector3 at, float vol = 1f)
            => Fx.SoundRandom(prefix, min, max, at, vol, AudioDistance.Boss);
        private static void Sound(string clip, Vector3 at)
            => Fx.Sound(clip, at, 1f, AudioDistance.Boss);

        /// <summary>
        /// Shakes the local player's screen around a point. Nothing happens without a player,
        /// transform or ScreenShake, and any exception from ShakeAt is swallowed.
        /// </summary>
        private static void Shake(Vector3 at, float amount)
        {
            var p = Player.LocalPlayer;
            if (!p || !p.Transform || !p.ScreenShake) return;
            try { p.ScreenShake.ShakeAt(at, 2, 900f * amount, 8f, 45f); } catch { }
        }

        /// <summary>
        /// Sixteen points 22.5° apart. The y term is also multiplied by radius, so a radius of 5
        /// lifts the points 1 unit.
        /// </summary>
        private static void Ring(Vector3 at, float radius, ParticleSystem ps, int each)
        {
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                WeaponFx.Emit(ps, at + new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)) * radius, each, Vector3.up);
            }
        }

        private static void Erupt(Vector3 at, float radius, Color rock)
        {
            BossVfx.Shock(at, radius * 2.2f, rock * 1.1f, 0.5f);
            BossVfx.Debris(at, 18, rock, 6f, 0.3f);
            BossVfx.Dust(at, radius, 14);
        }

        /// <summary>
        /// Radii above 3 pick the big explosion. Both callers in this class pass 2.6.
        /// </summary>
        private static void Explode(Vector3 at, float r)
        {
            WeaponFx.Game(r > 3f ? "BigExplosion" : "SmallExplosion", at + Vector3.up * 0.3f, Vector3.up);
            BossVfx.Impact(at, r, Fire, Basalt, true);
            Fx.Sound("Explosion", at, 0.8f, AudioDistance.Boss);
            Shake(at, 0.3f);
        }

        /// <summary>
        /// n points around c with ±8° of jitter and radii of 0.85 to 1.1 times r.
        /// </summary>
        private static List<Vector3> Circle(Vector3 c, float r, int n)
            => Enumerable.Range(0, n).Select(i => c + Quaternion.Euler(0, i * 360f / n + UnityEngine.Random.Range(-8f, 8f), 0) * Vector3.forward * r * UnityEngine.Random.Range(0.85f, 1.1f)).ToList();

        /// <summary>
        /// The points are flat and stay at a's height. They start 1.2 units along the line, so a
        /// line of 1.2 or shorter returns an empty list.
        /// </summary>
        private static List<Vector3> Line(Vector3 a, Vector3 b, float step, float jitter)
        {
            var list = new List<Vector3>();
            float len = VecExt.Flat(b - a).magnitude;
            Vector3 dir = VecExt.Flat(b - a).normalized;
            var side = Vector3.Cross(Vector3.up, dir);
            for (float u = 1.2f; u < len; u += step)
                list.Add(a + dir * u + side * UnityEngine.Random.Range(-jitter, jitter));
            return list;
        }

        // A red whirlpool funnel with foam circling it.
        private static IEnumerator Whirl(Vector3 at, float r, float seconds)
        {
            // The funnel grows over 0.8 s, shrinks over the last 0.8 s, and spins at 220° per
            // second. The foam orbits at 0.7 r.
            var funnel = WeaponFx.Piece(WeaponFx.Funnel, WeaponFx.Water("BossWhirl", new Color(0.45f, 0.12f, 0.22f, 0.8f), WeaponFx.SpiralTex));
            funnel.position = at;
            var foam = WeaponFx.Orbit(at + Vector3.up * 0.1f, r * 0.7f);
            Fx.Sound("UnderwaterLoop", at, 1f, AudioDistance.Boss);
            for (float t = 0; t < seconds && funnel; t += Time.deltaTime)
            {
                float up = Mathf.Min(1f, t / 0.8f) * Mathf.Min(1f, (seconds - t) / 0.8f);
                funnel.localScale = new Vector3(r * 2f * up, 2.4f * up, r * 2f * up);
                funnel.rotation = Quaternion.Euler(0, -t * 220f, 0);
                if (UnityEngine.Random.value < 0.1f) BossVfx.Shock(at, r * UnityEngine.Random.Range(0.6f, 1f), Water, 0.6f);
                yield return null;
            }
            if (funnel) UnityEngine.Object.Destroy(funnel.gameObject);
            if (foam) UnityEngine.Object.Destroy(foam.gameObject);
        }

        /// <summary>
        /// Inward particles start 4 units away and converge (3 × 0.33 ≈ 1). Outward ones burst from
        /// 0.5 units at 3 to 8 units per second.
        /// </summary>
        private static void Cubes(Vector3 at, int n, bool inward)
        {
            for (int i = 0; i < n; i++)
            {
                var ps = BossVfx.Sparks(UnityEngine.Random.value < 0.5f ? Pink : Pixel);
                if (inward)
                {
                    var from = at + UnityEngine.Random.onUnitSphere * 4f;
                    WeaponFx.Emit(ps, from, 1, at - from, null, 0.35f, (at - from) * 3f, 0.33f);
                }
                else
                {
                    var d = UnityEngine.Random.onUnitSphere;
                    WeaponFx.Emit(ps, at + d * 0.5f, 1, d, null, 0.35f, d * UnityEngine.Random.Range(3f, 8f), 0.6f);
                }
            }
        }

        /// <summary>
        /// A red arm made of a tube through twelve path points and six sucker balls. Pose moves it
        /// each frame, and Destroy removes its objects.
        /// </summary>
        private class Tentacle
        {
            public readonly float Length;
            /// <summary>
            /// A random phase from 0 to 10 so arms posed at the same t wave out of step.
            /// </summary>
            public readonly float Seed;
            private readonly BossVfx.Tube _tube = new BossVfx.Tube(BossVfx.Solid(new Color(0.55f, 0.06f, 0.12f)), 7);
            private readonly List<Transform> _suckers = new List<Transform>();
            /// <summary>
            /// The twelve points the tube follows, from root to tip.
            /// </summary>
            private readonly Vector3[] _path = new Vector3[12];

            /// <summary>
            /// The suckers are created here, so every Tentacle must be destroyed to remove them.
            /// </summary>
            public Tentacle(float length)
            {
                Length = length;
                Seed = UnityEngine.Random.value * 10;
                for (int i = 0; i < 6; i++)
                {
                    var s = WeaponFx.Piece(WeaponFx.Ball, BossVfx.Solid(new Color(1f, 0.65f, 0.65f)));
                    _suckers.Add(s);
                }
            }

            /// <summary>
            /// Rebuilds the path from root toward the target. lash blends a raised hook into an arm
            /// lying flat along the ground.
            /// </summary>
            public void Pose(Vector3 root, Vector3 toward, float rise, float lash, float t)
            {
                var fwd = VecExt.Flat(toward - root).normalized;
                var side = Vector3.Cross(Vector3.up, fwd);
                for (int i = 0; i < _path.Length; i++)
                {
                    float u = i / (float)(_path.Length - 1);
                    // At lash 0 the height rises to sin(0.55π) × 0.85 × Length at the tip. At lash
                    // 1 it is 0.4 + 2 sin(uπ), a low hump.
                    float up = Mathf.Lerp(Mathf.Sin(u * Mathf.PI * 0.55f) * Length * 0.85f, 0.4f + Mathf.Sin(u * Mathf.PI) * 2f, lash);
                    // At lash 0 the forward reach is 0.25uL − 0.3u²L, which curls back to −0.05L
                    // at the tip. At lash 1 it is uL, straight out.
                    float on = Mathf.Lerp(u * Length * 0.25f - u * u * Length * 0.3f, u * Length, lash);
                    // The sideways wave grows toward the tip, up to 1.2 units.
                    var wave = side * Mathf.Sin(t * 2.4f + Seed + u * 3f) * u * 1.2f;
                    // rise scales the height and sinks the arm 3 × (1 − rise), so at rise 0 the
                    // whole arm is 3 units below its root.
                    _path[i] = root + Vector3.up * (up * rise - (1f - rise) * 3f) + fwd * on + wave;
                }
                _tube.Set(_path, 0.75f, 0.06f);
                for (int i = 0; i < _suckers.Count; i++)
                {
                    // Suckers sit on path points 2 to 7 and shrink from 0.38 toward 0.12 with
                    // k/11.
                    int k = 2 + i;
                    Vector3 mid = _path[k];
                    Vector3 under = Vector3.Cross(_path[k + 1] - mid, side).normalized;
                    // They sit on the underside, further out near the root (0.7) and closer in
                    // near the tip.
                    _suckers[i].position = mid + under * Mathf.Lerp(0.7f, 0.1f, k / 11f);
                    _suckers[i].localScale = Vector3.one * Mathf.Lerp(0.38f, 0.12f, k / 11f);
                }
            }

            /// <summary>
            /// Safe to call twice, since each sucker is checked before destroying.
            /// </summary>
            public void Destroy()
            {
                _tube.Destroy();
                foreach (var s in _suckers) if (s) UnityEngine.Object.Destroy(s.gameObject);
            }
        }
    }
}
