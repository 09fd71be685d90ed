/*
 * Turns each networked FxEvent into sounds, particles and temporary scene objects, choosing the
 * routine from the event's Kind and reading Arg and PieceId differently for each kind. Beams are
 * kept per shooter in _beams: Beam only refreshes a view's endpoints and expiry, and AnimateBeams,
 * given the current time, shows, shapes and colours every view whose expiry has not passed. Lobbed
 * effects such as gas and nets run as coroutines, first flying a shell along Lob's arc and then
 * playing the landing effect. Gas clouds are tracked in _gasShown so that later bursts can merge
 * into them or be thinned out, and timestamp fields rate-limit the repeated sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using static BranoVo.VecExt;

namespace BranoVo
{
    public partial class Weapons : MonoBehaviour
    {
        /// <summary>
        /// Reads e.From, e.To, e.Arg and e.PieceId per kind, so the same field can mean a width, a
        /// lifetime in milliseconds, a count or a mode. Effects from the local shooter start at
        /// MyMuzzle instead of the sent point, and they set _kick.
        /// </summary>
        public void PlayFx(FxEvent e)
        {
            // The event only counts as the local player's own when its origin lies within 2 units
            // of this camera (squared distance under 4); Shark and WeaponHit events never count.
            var cam = GameInfo.CurCamera;
            // From the beam's own muzzle..
            bool fromMe = Player.LocalPlayer && e.Who == Player.LocalPlayer.ObjectId && e.Kind != FxKind.Shark
                && e.Kind != FxKind.WeaponHit && cam && (e.From - cam.transform.position).sqrMagnitude < 4f;
            // Beam and Gatling events raise _kick to at least 0.3 and never lower a larger kick
            // that is still pending. Every other kind of local shot sets it to 1.
            if (fromMe)
                _kick = e.Kind == FxKind.Beam || e.Kind == FxKind.Gatling ? Mathf.Max(_kick, 0.3f) : 1f;
            Vector3 from = fromMe ? MyMuzzle(e.From) : e.From;
            // Each call evaluates the closure again, so HookView and ClawView can keep following
            // the local gun while it moves. For other shooters it returns the fixed point.
            Func<Vector3> muzzle = () => fromMe ? MyMuzzle(from) : from;
            switch (e.Kind)
            {
                case FxKind.Beam:
                {
                    // The width grows with Arg between 100 and 300: Arg 100 gives 0.07, Arg 200
                    // gives 0.11, and Arg 300 or more caps at 0.15. The heat is PieceId / 100, so
                    // 450 becomes 4.5.
                    Beam(e.Who, from, e.To, 0.07f + 0.04f * Mathf.Clamp(e.Arg / 100f - 1f, 0, 2), e.PieceId / 100f);
                    // One timestamp is shared by all shooters, so the ignite sound plays at most
                    // once every 0.3 s however many beams are firing.
                    if (Time.time >= _nextBeamSound) { _nextBeamSound = Time.time + 0.3f; Fx.Sound("Ignite", from, GatlingFloor, AudioDistance.World); }
                    break;
                }
                case FxKind.Gas:
                {
                    Fx.SoundRandom("PiranhaVomit_V", 1, 3, from, 0.7f);
                    StartCoroutine(GasView(from, e.To, e.Arg / 1000f));
                    break;
                }
                case FxKind.Boomerang:
                {
                    Fx.Sound("PunchSwoosh", from, 0.9f);
                    StartCoroutine(BoomerangView(from, e.To));
                    break;
                }
                // Uses the raw e.From, not the muzzle point, and clamps the count to 1 to 12.
                case FxKind.Soul: SoulView(e.From, e.To, Mathf.Clamp(e.Arg, 1, 12)); break;
                case FxKind.Shark: OnSharkFx(e); break;
                case FxKind.Bubble:
                {
                    // Arg 0 only pops at the target. Any other Arg flies a bubble for Arg / 1000
                    // seconds, with PieceId passed on to BubbleView.
                    if (e.Arg == 0)
                    {
                        Fx.SoundRandom("ItemHitWaterLight_V", 1, 3, e.To);
                        Pop(e.To, 2f);
                    }
                    else
                    {
                        Fx.SoundRandom("BaitLeaveWater_V", 1, 3, from, 0.7f);
                        StartCoroutine(BubbleView(from, e.To, e.PieceId, e.Arg / 1000f));
                    }
                    break;
                }
                case FxKind.Hook:
                {
                    bool mine = Player.LocalPlayer && e.Who == Player.LocalPlayer.ObjectId;
                    // Arg 2 only plays a swoosh and, for the local player, clears _onHook. Arg 1
                    // from the local player stores PieceId in _onHook before the hook flies, and
                    // it passes true to HookView.
                    if (e.Arg == 2)
                    {
                        Fx.Sound("PunchSwoosh", from);
                        if (mine) _onHook = 0;
                        break;
                    }
                    if (e.Arg == 1 && mine) _onHook = e.PieceId;
                    Fx.SoundRandom("FishingrodCast_V", 1, 2, from, 0.8f);
                    StartCoroutine(HookView(muzzle, e.To, e.PieceId, e.Arg == 1));
                    break;
                }
                case FxKind.Whirl:
                {
                    Fx.Sound("BoatFire", from, 0.5f);
                    StartCoroutine(WhirlView(from, e.To, e.Arg / 1000f));
                    break;
                }
                case FxKind.Sonic:
                {
                    Fx.Sound("WhaleNoise_03", from, BoomerangLeg, AudioDistance.Announce);
                    // A non-positive Arg falls back to 30.
                    StartCoroutine(SonicView(from, e.To, e.Arg > 0 ? e.Arg : 30f));
                    break;
                }
                case FxKind.Net:
                {
                    Fx.Sound("BoatFire", from, BoomerangSlow);
                    // The hold time is |Arg| / 1000 seconds, and PieceId / 100 is the radius;
                    // NetView uses 3.5 when this radius is zero or less.
                    StartCoroutine(NetView(from, e.To, Mathf.Abs(e.Arg) / 1000f, e.PieceId / 100f));
                    break;
                }
                case FxKind.Jelly:
                {
                    Fx.SoundRandom("BaitLeaveWater_V", 1, 3, from, 0.7f);
                    StartCoroutine(JellyView(from, e.To, e.Arg / 1000f));
                    break;
                }
                case FxKind.Water: WaterView(from, e.To); break;
                case FxKind.Drip: WeaponFx.Emit(WeaponFx.Drops, from + UnityEngine.Random.insideUnitSphere * 0.3f, 3, Vector3.down); break;
                case FxKind.Gatling:
                {
                    // A negative PieceId draws one bullet from the raw origin and skips the spin
                    // record. Otherwise the shooter's spin (Arg / 100) is stored with its time,
                    // and PieceId 0 stops there, so it only updates the spin.
                    if (e.PieceId < 0) { Bullet(e.From, e.To); break; }
                    _spins[e.Who] = (e.Arg / 100f, Time.time);
                    if (e.PieceId == 0) break;
                    Vector3 d = e.To - from;
                    // PieceId is the volley size here; the impact sparks are capped at 8.
                    StartCoroutine(GatlingVolley(from, e.To, e.PieceId));
                    // Rate-limited to one shot sound every 0.07 s across all shooters.
                    if (Time.time >= _nextGatlingSound) { _nextGatlingSound = Time.time + 0.07f; Fx.SoundRandom("SMGFireOutside_V", 1, 4, from, 0.5f); }
                    WeaponFx.Game("PistolFire", from, d.normalized);
                    WeaponFx.Emit(WeaponFx.Sparks("Gold"), e.To, Mathf.Min(e.PieceId, 8), -d.normalized + Vector3.up * 0.5f);
                    break;
                }
                case FxKind.Rocket:
                {
                    Fx.Sound("BoatFire", from, BoomerangLeg);
                    StartCoroutine(RocketView(from, e.To, e.Arg / 1000f));
                    break;
                }
                // Arg = 0 is the burst on its own.
                case FxKind.Puffer:
                {
                    if (e.Arg == 0) { PufferBurstView(e.To); break; }
                    Fx.Sound("PunchSwoosh", from, 0.7f);
                    StartCoroutine(PufferView(from, e.To, e.Arg / 1000f));
                    break;
                }
                case FxKind.Star:
                {
                    // The swoosh is limited to one every 0.05 s, but every star still gets its own
                    // flight.
                    if (Time.time >= _nextStarSound) { _nextStarSound = Time.time + 0.05f; Fx.Sound("PunchSwoosh", from, 0.5f); }
                    StartCoroutine(StarView(from, e.To));
                    break;
                }
                case FxKind.Claw:
                {
                    Fx.Sound("PunchSwoosh", from, 0.8f);
                    StartCoroutine(ClawView(muzzle, e.To, e.PieceId));
                    break;
                }
                // A damage number and sparks, or with no damage just a thud and a mark.
                case FxKind.WeaponHit:
                {
                    if (e.Arg > 0)
                    {
                        // Any exception from the damage-number UI is swallowed, so the sparks and
                        // hit effect still play.
                        try { PlayerUI.AddDamageNumber(e.To + Vector3.up * 0.8f, e.Arg, false); } catch { }
                        WeaponFx.Emit(WeaponFx.Sparks("Gold"), e.To, 8, Vector3.up);
                        WeaponFx.Game("BulletHit", e.To, Vector3.up);
                    }
                    else { Fx.SoundRandom("FishBite_V", 1, 3, e.To, 0.9f); WeaponFx.Game("WaterSplash", e.To); WeaponFx.Game("BloodSmall", e.To, Vector3.up); }
                    break;
                }
            }
        }

        // =============================================== THE SAME BEAM,  EVERYWHERE, BEAUTIFULLY
        public static float BeamHeat(Rarity r, float bite, float maxBite) => (byte)r + Mathf.Clamp01(Mathf.Log(Mathf.Max(1, bite)) / Mathf.Log(Mathf.Max(1.01f, maxBite)));
        /// <summary>
        /// BeamHeat adds to the rarity's byte value a fraction from 0 to 1 that grows with
        /// log(bite) / log(maxBite); rarity 2 with bite 10 and maxBite 100 gives 2 + 0.5 = 2.5. For
        /// a Legendary at full, the heat becomes 5 + 0.99·(heat − 3), which reaches the range of 5
        /// and up that AnimateBeams draws as a rainbow whenever the base heat is 3 or more.
        /// </summary>
        public static float BeamShown(Rarity r, float bite, float maxBite, bool full) =>
            !full || r != Rarity.Legendary ? BeamHeat(r, bite, maxBite) : 5 + 0.99f * (BeamHeat(r, bite, maxBite) - 3);
        /// <summary>
        /// Blends between neighbouring HeatStops, so HeatStops needs at least five entries. Heat
        /// 1.25 lies a quarter of the way from stop 1 to stop 2; heat below 0 gives stop 0, and
        /// heat of 4 or more gives stop 4.
        /// </summary>
        private static Color HeatColour(float heat)
        {
            int b = Mathf.Clamp(Mathf.FloorToInt(heat), 0, 3);
            return Color.Lerp(HeatStops[b], HeatStops[b + 1], Mathf.Clamp01(heat - b));
        }
        private static Material LaserMat => WeaponFx.Emissive("Laser", new Color(0.35f, 0.9f, 1f), 5);
        private static Material BeamMat()
        {
            // Each beam gets its own copy, so the per-frame SetColor calls recolour only that
            // beam.
            var m = new Material(LaserMat);
            if (m.HasProperty("_BaseColorAddSubDiff")) m.SetVector("_BaseColorAddSubDiff", Vector4.zero);
            return m;
        }
        /// <summary>
        /// Yields the five fixed pieces and then the streaks. Rainbow bands are not included, so
        /// they are switched on and off on their own.
        /// </summary>
        private static IEnumerable<Transform> Parts(BeamView b)
        {
            yield return b.Beam; yield return b.Core; yield return b.Hit; yield return b.HaloIn; yield return b.HaloOut;
            foreach (var s in b.Streaks) yield return s;
        }
        private void Beam(int who, Vector3 a, Vector3 b, float width, float heat)
        {
            // A shooter's view is rebuilt when it is missing or when its Beam transform has been
            // destroyed; otherwise all its pieces and materials are reused.
            if (!_beams.TryGetValue(who, out var v) || !v.Beam)
            {
                v = new BeamView
                {
                    Sheath = BeamMat(), Glow = BeamMat(),
                    HaloInMat = BossVfx.Wash(Color.white), HaloOutMat = BossVfx.Wash(Color.white),
                };
                v.Beam = WeaponFx.Piece(WeaponFx.Cyl, v.Sheath);
                v.Core = WeaponFx.Piece(WeaponFx.Cyl, v.Glow);
                v.Hit = WeaponFx.Piece(WeaponFx.Cube, v.Glow);
                v.HaloIn = WeaponFx.Piece(WeaponFx.Cyl, v.HaloInMat);
                v.HaloOut = WeaponFx.Piece(WeaponFx.Cyl, v.HaloOutMat);
                v.Streaks = Enumerable.Range(0, 3).Select(_ => WeaponFx.Piece(WeaponFx.Cyl, v.Glow)).ToArray();
                // The pieces survive scene loads and are never destroyed here; a view is hidden,
                // not removed, when it expires.
                foreach (var t in Parts(v)) DontDestroyOnLoad(t.gameObject);
                _beams[who] = v;
            }
            // The beam stays live for 0.22 s after the last event, so a held beam must keep
            // sending events to stay visible.
            v.A = a; v.B = b; v.Width = width; v.Heat = heat; v.Until = Time.time + 0.22f;
        }

        // Past full heat, 12 cylinders, one colour each, tile the beam from its end to its length, and the hues run along it.
        private void AnimateBeams(float now)
        {
            // Views whose Beam has been destroyed are skipped, but they stay in the dictionary
            // until Beam replaces them.
            foreach (var v in _beams.Values) if (v.Beam)
            {
                bool live = now <= v.Until;
                float burst = v.Heat - 5;            // the overshoot past a full white-hot
                bool rainbow = live && burst >= 0;
                // The twelve bands are created the first time a beam turns rainbow and are kept
                // afterwards, only shown or hidden.
                if (rainbow && v.Bands == null)
                {
                    v.BandMats = Enumerable.Range(0, 12).Select(_ => BeamMat()).ToArray();
                    v.Bands = v.BandMats.Select(m => WeaponFx.Piece(WeaponFx.Cyl, m)).ToArray();
                    foreach (var t in v.Bands) DontDestroyOnLoad(t.gameObject);
                }
                foreach (var t in Parts(v)) t.gameObject.SetActive(live && (!rainbow || t != v.Beam));  // the sheath is a flat colour, the bands take it over
                if (v.Bands != null) foreach (var t in v.Bands) t.gameObject.SetActive(rainbow);
                // An expired beam is hidden above and gets no further updates.
                if (!live) continue;
                Vector3 axis = v.B - v.A;
                // When the endpoints nearly coincide, the rotation falls back to up, so
                // FromToRotation never gets a zero vector.
                var rot = Quaternion.FromToRotation(Vector3.up, axis.sqrMagnitude > 1e-4f ? axis : Vector3.up);
                // A beam never holds still, however hard the trigger does.
                float flicker = 1 + 0.3f * Mathf.Sin(now * 47) + 0.15f * Mathf.Sin(now * 83);
                v.Beam.SetPositionAndRotation(v.A, rot);
                v.Beam.localScale = new Vector3(v.Width * flicker, axis.magnitude, v.Width * flicker);
                v.Core.SetPositionAndRotation(v.A + axis.normalized * 0.02f, rot);
                v.Core.localScale = new Vector3(v.Width * 0.35f, axis.magnitude, v.Width * 0.35f);
                // The hit cube sits at the far end and tumbles on two axes.
                v.Hit.SetPositionAndRotation(v.B, Quaternion.Euler(now * 900, now * 700, 0));
                v.Hit.localScale = Vector3.one * v.Width * 2.4f * flicker;
                // A halo around it, a tighter one and a fainter one further out.
                v.HaloIn.SetPositionAndRotation(v.A, rot);
                v.HaloIn.localScale = new Vector3(v.Width * 2.2f * flicker, axis.magnitude, v.Width * 2.2f * flicker);
                v.HaloOut.SetPositionAndRotation(v.A, rot);
                v.HaloOut.localScale = new Vector3(v.Width * 4 * flicker, axis.magnitude, v.Width * 4 * flicker);
                // A rainbow beam's hue goes round the colour wheel every 2 s; otherwise the colour
                // comes from the heat ramp. The glow colour is the heat colour halfway to white,
                // or pure white for a rainbow.
                var c = rainbow ? Color.HSVToRGB(Mathf.Repeat(now * 0.5f, 1), 0.8f, 1) : HeatColour(v.Heat);
                var lit = rainbow ? Color.white : Color.Lerp(c, Color.white, 0.5f);
                // The sheath carries the heat's own colour, while the core glows brighter and whiter.
                v.Sheath.SetColor("_BaseColor", c * 0.15f); v.Sheath.SetColor("_EmissionColor", c * 3.2f);
                v.Glow.SetColor("_BaseColor", lit * 0.15f); v.Glow.SetColor("_EmissionColor", lit * 4.5f);
                v.HaloInMat.color = new Color(c.r, c.g, c.b, 0.28f);
                // In rainbow mode the outer halo takes the opposite hue from the inner one.
                var cc = rainbow ? Color.HSVToRGB(Mathf.Repeat(now * 0.5f + 0.5f, 1), 0.8f, 1) : c;
                v.HaloOutMat.color = new Color(cc.r, cc.g, cc.b, 0.1f);
                Vector3 dir = axis.normalized;

                // Each beam places a muzzle flash every 0.07 s and smoke and dust at the far end
                // every 0.3 s, timed by fields on the view itself.
                if (now >= v.NextFlash) { v.NextFlash = now + 0.07f; WeaponFx.Game("PistolFire", v.A, dir); }
                if (now >= v.NextSmoke) { v.NextSmoke = now + 0.3f; WeaponFx.Game("SmallSmoke", v.B); WeaponFx.Emit(WeaponFx.Dust, v.B, 1, Vector3.up); }
                {
                    if (rainbow)
                    {
                        // Each of the twelve cylinders holds one hue of the sweep, walking a step down it each frame so the
                        // sweep flows from the gun to the mark. It only runs while the beam does.
                        float len = axis.magnitude / 12f;
                        // Saturation is BoomerangLeg + BoomerangSlow·burst. The hue scroll speed
                        // runs from 0.6 cycles/s at burst 0 to about 1.99 at burst 0.99, and the
                        // glow strength also grows with burst.
                        float slowing = BoomerangLeg + BoomerangSlow * burst;
                        float faster = 0.6f + 1.4f * burst;
                        float glow = 3.2f + 1.5f * burst;
                        for (int i = 0; i < 12; i++)
                        {
                            v.Bands[i].SetPositionAndRotation(v.A + dir * len * i, rot);
                            v.Bands[i].localScale = new Vector3(v.Width * flicker, len, v.Width * flicker);
                            // Band i starts at hue i/12; subtracting the time term moves each hue
                            // toward higher band indices.
                            var g = Color.HSVToRGB(Mathf.Repeat((float)i / 12 - now * faster, 1), slowing, 1);
                            v.BandMats[i].SetColor("_BaseColor", g * 0.15f); v.BandMats[i].SetColor("_EmissionColor", g * glow);
                        }
                    }
                    // Each streak is a segment trail long (at most 3, or half the beam) that
                    // travels past the beam's end, and cycle spreads the streaks out evenly. With
                    // full 10: trail is 3, cycle is 13, and the three streaks start 13/3 apart.
                    float full = axis.magnitude, trail = Mathf.Min(3, full * 0.5f), cycle = full + trail;
                    for (int i = 0; i < v.Streaks.Length; i++)
                    {
                        float ahead = Mathf.Repeat(now * StreakSpeed + i * cycle / v.Streaks.Length, cycle);
                        // Clipping to the beam, a streak with ahead 1 shows 0 to 1, and one with
                        // ahead 12 shows 9 to 10.
                        float from = Mathf.Max(0, ahead - trail), to = Mathf.Min(full, ahead);    // the part still on the beam
                        var t = v.Streaks[i];
                        // Streaks shorter than 0.02, such as those in the gap past the end, are
                        // hidden.
                        t.gameObject.SetActive(to - from > 0.02f);
                        t.SetPositionAndRotation(v.A + dir * from, rot);
                        t.localScale = new Vector3(v.Width * 0.5f, to - from, v.Width * 0.5f);
                    }
                    // Sparks at the hot end, coloured by the heat.
                    string[] ladder = ["Red", "Green", "Blue", "Violet"];
                    // At heat 3.5 or more the spark colour steps through five colours at BubblePop
                    // steps per second. Below that the rounded heat picks from ladder, so heat 1.4
                    // gives Green.
                    WeaponFx.Emit(WeaponFx.Sparks(v.Heat >= 3.5f
                        ? new[] { "Red", "Gold", "Green", "Cyan", "Violet" }[(int)(now * BubblePop) % 5]
                        : ladder[Mathf.Clamp(Mathf.RoundToInt(v.Heat), 0, 3)]), v.B, 2, -dir + Vector3.up * 0.5f);
                }
            }
        }

        // ======================================================================== THE BLOWUP
        private static void Pop(Vector3 at, float size)
        {
            // Eighteen bubbles fly out in random directions, with size and speed scaled by size;
            // the drop count is 10·size rounded, so size 2 gives 20.
            for (int i = 0; i < 18; i++)
                WeaponFx.Emit(WeaponFx.Bubbles, at, 1, default, null, UnityEngine.Random.Range(0.12f, 0.28f) * size,
                    UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.5f, 3.5f) * size, UnityEngine.Random.Range(BoomerangSlow, 0.8f));
            WeaponFx.Emit(WeaponFx.Drops, at, Mathf.RoundToInt(10 * size), Vector3.up);
            WeaponFx.Game("WaterSplash", at);
        }

        // A short parabola tumbling as it goes
        private IEnumerator Lob(Transform shell, Vector3 a, Vector3 b, Action<Vector3> trail, bool tumble = true)
        {
            // Covers a to b in 0.6 s with a sine arc peaking 2.5 units up at the midpoint. The
            // trail callback runs every 0.02 s at most. The shell is destroyed at the end, and the
            // loop stops early if the shell is already gone.
            float next = 0;
            // The tumble axis lies across the flight path; the shell spins 900 degrees per second
            // around it.
            var spinAxis = Vector3.Cross(b - a, Vector3.up).normalized;
            for (float t = 0; t < 0.6f && shell; t += Time.deltaTime)
            {
                float u = t / 0.6f;
                shell.position = Vector3.Lerp(a, b, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 2.5f;
                if (tumble) shell.Rotate(spinAxis, 900 * -Time.deltaTime, Space.World);
                if (t >= next) { next = t + 0.02f; trail(shell.position); }
                yield return null;
            }
            if (shell) Destroy(shell.gameObject);
        }

        // ======================================================================== THE GAS         Arg = heat * 1000
        private IEnumerator GasView(Vector3 a, Vector3 b, float life)
        {
            // When the throw lands within 0.1 of where it starts, there is no canister flight and
            // the cloud opens at once.
            if ((a - b).sqrMagnitude > 0.01f)
            {
                var can = new GameObject("FortressGasCan").transform;
                Models.Attach("GasCanister", can, new Vector3(0.18f, 0.36f, 0.18f)).transform.localScale = Vector3.one * 1.4f;
                yield return Lob(can, a, b, p => WeaponFx.Emit(WeaponFx.Gas, p, 1, default, null,
                    UnityEngine.Random.Range(0.35f, 0.6f), UnityEngine.Random.insideUnitSphere * BoomerangSlow, 0.7f));
            }
            Fx.SoundRandom("BaitHitWater_V", 1, 3, b, 0.6f);
            // A cloud lasting more than 4 s gets radius 3, and k scales its puffs by 1. Shorter
            // ones count as bursts with radius 2 and k = 2/3.
            float radius = life > 4 ? 3 : 2;
            float k = radius / 3;
            // Expired clouds are pruned first, so they neither merge nor count toward the limit.
            _gasShown.RemoveAll(x => Time.time > x.Until);
            bool burst = life <= 4;
            // Merging only happens between bursts, with the distance checked on the horizontal
            // plane against the older cloud's radius.
            var same = burst ? _gasShown.FirstOrDefault(x => x.Burst && VecExt.Flat(b - x.At).sqrMagnitude <= x.Radius * x.Radius) : null;
            // A burst over one already showing, or with too many showing, throws fewer puffs and adds no cloud.
            bool packed = _gasShown.Count >= (ClientSettings.Reduced ? 3 : 8);
            for (int i = 0, n = same != null || packed ? 8 : 24; i < n; i++)
                WeaponFx.Emit(WeaponFx.Gas, b + Vector3.up * 0.3f, 1, default, null, UnityEngine.Random.Range(0.8f, 1.5f) * k,
                    (VecExt.Flat(UnityEngine.Random.onUnitSphere).normalized * UnityEngine.Random.Range(1.5f, 3.5f) + Vector3.up * UnityEngine.Random.Range(0.3f, 1.2f)) * k,
                    UnityEngine.Random.Range(0.9f, 1.4f));
            WeaponFx.Emit(WeaponFx.Sparks("Green"), b + Vector3.up * 0.2f, 12, Vector3.up);
            WeaponFx.Emit(WeaponFx.Dust, b, 6, Vector3.up);
            // A merged burst lengthens the existing cloud, which may still be running its loop,
            // instead of starting a second one.
            if (same != null) { same.Until = Mathf.Max(same.Until, Time.time + life); yield break; }
            // Over the limit, the burst plays only its opening puffs and is never tracked.
            if (packed)
                yield break;
            var shown = new GasShown { At = b, Radius = radius, Until = Time.time + life, Burst = burst };
            _gasShown.Add(shown);
            // Puffs, bubbles and skulls over and over for the seconds it lasts.
            float nextPuff = 0, nextBubble = 0, nextSkull = 0.8f;
            // Runs until shown.Until, which later merged bursts can push further out. The t timer
            // counts up by frame time for the puff, bubble and skull timers.
            for (float t = 0; Time.time < shown.Until; t += Time.deltaTime)
            {
                // Nothing new is poured in the last seconds.
                if (shown.Until - Time.time < 1.2f) { yield return null; continue; }
                // Puffs come every 0.05 s from points inside 85% of the radius.
                if (t >= nextPuff)
                {
                    nextPuff = t + 0.05f;
                    Vector3 from = b + VecExt.X0Y(UnityEngine.Random.insideUnitCircle * radius * 0.85f) + Vector3.up * UnityEngine.Random.Range(0.3f, 1.3f);
                    WeaponFx.Emit(WeaponFx.Gas, from, 1, default, null,
                        UnityEngine.Random.Range(1.2f, 2.3f) * k,
                        UnityEngine.Random.insideUnitSphere * GatlingFloor, UnityEngine.Random.Range(1.4f, 2.4f));
                }
                if (t >= nextBubble)
                {
                    nextBubble = t + 0.15f;
                    WeaponFx.Emit(WeaponFx.Bubbles, b + VecExt.X0Y(UnityEngine.Random.insideUnitCircle * radius * 0.7f) + Vector3.up * 0.1f, 1, default,
                        new Color(0.7f, 1f, 0.45f), UnityEngine.Random.Range(0.15f, 0.3f),
                        Vector3.up * UnityEngine.Random.Range(0.6f, 1.4f), 1.2f);
                }
                // The first skull appears after 0.8 s, and then one every 1.6 s.
                if (t >= nextSkull)
                {
                    nextSkull = t + 1.6f;
                    var p = b + VecExt.X0Y(UnityEngine.Random.insideUnitCircle * radius * 0.5f) + Vector3.up * 0.8f;
                    WeaponFx.Game("Skull", p);
                }
                yield return null;
            }
        }

        // ======================================================================== THE NET
        private IEnumerator NetView(Vector3 a, Vector3 b, float hold, float radius)
        {
            var ball = new GameObject("FortressNetBall").transform;
            Models.Attach("NetBall", ball, Vector3.one * 0.5f);
            yield return Lob(ball, a, b, p => WeaponFx.Emit(WeaponFx.Dust, p, 1, default,
                new Color(0.8f, 0.7f, 0.5f), 0.15f, Vector3.zero, BoomerangSlow));
            Fx.SoundRandom("BaitHitWater_V", 1, 3, b, 0.7f);
            WeaponFx.Emit(WeaponFx.Dust, b, 10, Vector3.up);
            // The diameter is twice the radius, so the 3.5 fallback gives a net 7 across.
            float across = 2 * (radius > 0 ? radius : 3.5f);
            var net = new GameObject("FortressNet").transform;
            Models.Attach("NetSpread", net, new Vector3(1, 0.05f, 1));
            net.position = b + Vector3.up * 0.06f;
            net.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
            for (float t = 0; t < 0.2f && net; t += Time.deltaTime)    // a net opening
            { net.localScale = Vector3.one * across * Mathf.Lerp(0.2f, 1, t / 0.2f); yield return null; }
            if (net) net.localScale = Vector3.one * across;
            // The 0.2 s opening and 0.4 s closing are taken out of hold, so the net lasts about
            // hold seconds in all; a hold under 0.6 s gives no pause.
            yield return new WaitForSeconds(Mathf.Max(0, hold - 0.6f));
            for (float t = 0; t < 0.4f && net; t += Time.deltaTime)    // a net shutting off
            { net.localScale = Vector3.one * across * (1 - t / 0.4f); yield return null; }
            if (net) Destroy(net.gameObject);
        }
    }
}
