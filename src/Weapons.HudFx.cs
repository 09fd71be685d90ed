/*
 * Draws the equipped weapon's HUD card and plays networked weapon effects, and both sides share
 * this component's state. DrawHud rebuilds the card each call from catalog, vault and mod data,
 * and reads the per-gear cooldown and heat entries in _mine for the bar and ammo label. PlayFx
 * turns each FxEvent into sounds, particles and coroutine views. Before that it calls Origin,
 * which moves the start point onto a muzzle and sets _kick for the local player. Hook events store
 * the hooked object id in _onHook, and DrawHud resolves that id through FishView and clears it
 * once the item is out of reach. Beam keeps one reusable beam view per player id, and each call
 * renews that view's lifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet;
using FishNet.CodeGenerating;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;

namespace BranoVo
{
    // ---------------- weapons ----------------

    public partial class Weapons : MonoBehaviour
    {
        // ----- HUD -----

        void DrawHud((Gear g, Rarity r)? eq)
        {
            bool show = (_drawn || eq.HasValue) && Hud.Font && !Hud.ModalOpen && !BuildSystem.Building;
            // When show is true and _drawn is false, eq.HasValue must be true, so the
            // short-circuit keeps eq.Value from being read on an empty value; every path other
            // than an equipped Absorber with a Loot instance clears the absorber top.
            if (!show || _drawn || eq.Value.g != Gear.Absorber || !Loot.Instance) AbsorberTop(null);
            if (!show)
            {
                if (_hud) _hud.gameObject.SetActive(false);
                return;
            }
            // The card and its parts are built once, on first display, and afterwards only shown,
            // hidden or resized.
            if (!_hud)
            {
                _hud = Hud.Box(Hud.Root, new Vector2(0.5f, 0f), new Vector2(0f, 232f), new Vector2(560f, 70f), Hud.Panel, 18, "Ui");
                _hudPic = Hud.PictureSlot(_hud.transform, new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(58f, 58f));
                _hudText = Hud.Label(_hud.transform, "", 21, new Vector2(0.5f, 1f), new Vector2(32f, -8f), new Vector2(1200f, 32f), TextAlignmentOptions.Top);
                _hudBar = Hud.Bar.Make(_hud.transform, new Vector2(0.5f, 0f), new Vector2(32f, 12f), new Vector2(400f, 10f), Hud.Accent);
                // right of the bar so it never overlaps the text above or the key hint below, and sits
                // on the bar's line rather than half-way up the text
                _hudAmmo = Hud.Label(_hud.transform, "", 16, new Vector2(1f, 0f), new Vector2(-12f, 5f), new Vector2(110f, 24f), TextAlignmentOptions.Right, Hud.Gold, true, false, new Vector2(1f, 0f));
            }
            _hud.gameObject.SetActive(true);

            // While _drawn is set, the card shows the net picture and NetHud fills it, skipping
            // all the gear text below.
            if (_drawn) { Hud.ShowPicture(_hudPic, "GearBigNet"); NetHud(); return; }
            var (g, r) = eq.Value;
            // The show time restarts only when the gear or the rarity changes, so the full card
            // stays up for 3 seconds after a switch and then shrinks to the compact bar.
            if (!_hudShownGear.HasValue || _hudShownGear.Value.Item1 != g || _hudShownGear.Value.Item2 != r)
            {
                _hudShownGear = (g, r);
                _hudShownAt = Time.time;
            }
            bool compact = Time.time - _hudShownAt > 3;
            if (_hudCompact != compact)
            {
                _hudCompact = compact;
                if (!compact) _hudText.text = "";   // force a rebuild on a card we skipped
            }
            _hudText.gameObject.SetActive(!compact);
            _hudPic.gameObject.SetActive(!compact);
            if (compact)
                _hud.rectTransform.sizeDelta = new Vector2(470, 32);
            Hud.ShowPicture(_hudPic, "Gear" + g);

            var vault = Loot.Instance ? Loot.Instance.ClientVault : null;
            string markSheet = null;
            // The key hint is chosen in order: the Absorber first, then game guns, then any gear
            // with a magazine, then the generic hint.
            string keys = g == Gear.Absorber ? "absorberKeys"
                        : GearCatalog.IsGameGun(g) ? "weaponKeysGun"
                        : GearCatalog.Magazine(g) > 0 ? "weaponKeysMag"
                        : "weaponKeys";
            string label = Hud.Keys("<color=#" + GearCatalog.Hex(r) + "><b>" + GearCatalog.Name(g) + "</b></color>\u3000" + L10n.T(keys))
                         + "\n<size=78%><color=#c9d1db>"
                         + (g == Gear.Absorber && vault != null ? AbsorberLines(r, out markSheet)
                            : vault != null ? vault.EffectFor(Loot.MyKey, g, r)
                            : GearCatalog.Effect(g, r))
                         + "</color></size>"
                         + (vault != null && WeaponMods.Summary(vault, Loot.MyKey, g) is string mods && mods.Length > 0
                             ? "\n<size=78%><color=" + Hud.Hex(Hud.Gold) + ">" + L10n.T("modCard", mods) + "</color></size>" : "")
                         + (r == Rarity.Legendary ? "\n<size=78%><color=#" + GearCatalog.Hex(r) + ">★ " + L10n.T("gearLegend" + g) + "</color></size>" : "");
            // The spray and beam weapons have no per-shot cooldown, so they get no fire-rate line.
            if (GearCatalog.IsWeapon(g) && g != Gear.WaterCannon && g != Gear.Laser && g != Gear.Gatling)
            {
                float cd = GearCatalog.Cooldown(g, r);
                if (cd > 0.01f && vault != null)
                {
                    // A shot waits cd × TimeMult: with a cooldown of 0.5 s and a time multiplier of
                    // 0.6, the rate is 1 / 0.3 = 3.33 shots per second.
                    float per = 1f / (cd * WeaponMods.TimeMult(vault.ModOf(Loot.MyKey, g, 1)));
                    label += "\n<size=78%><color=#9aa4b0>" + L10n.T("weaponRate", per.ToString("0.##")) + "</color></size>";
                }
            }
            if (GearCatalog.IsWeapon(g) && g != Gear.WaterCannon)
            {
                // The laser shows two DPS figures, one from DpsNow with false and one with true,
                // while other weapons show a single figure and only when it is above zero.
                if (g == Gear.Laser)
                    label += "\n<size=78%><color=#9aa4b0>"
                           + L10n.T("weaponDpsLaser", DpsNow(Loot.MyKey, g, r, false), DpsNow(Loot.MyKey, g, r, true))
                           + "</color></size>";
                else
                {
                    int dpsNow = DpsNow(Loot.MyKey, g, r, false);
                    if (dpsNow > 0) label += "\n<size=78%><color=#9aa4b0>" + L10n.T("weaponDpsNow", dpsNow) + "</color></size>";
                }
            }
            if (g == Gear.Hook && _onHook != 0)
            {
                // The id comes from a Hook event in PlayFx, and FishView returns null if that
                // object is no longer spawned.
                Transform view = FishView(_onHook);
                // The C# null check comes before the Unity check so that a destroyed transform
                // also counts as empty.
                Item held = view != null && view ? view.GetComponent<Item>() : null;
                var game = GameInfo.CurCamera;
                // The line shows only while the item is within 4 units of the camera (squared
                // distance at most 16); otherwise the hook is treated as empty and _onHook is
                // cleared.
                if (held && game && (held.transform.position - game.transform.position).sqrMagnitude <= 16f)
                    label += "\n<size=78%><color=" + Hud.Hex(Hud.Gold) + ">" + L10n.T("hookHolding", held.GetName(), held.TotalWorth.ToString("N0"), FlingMult(held.TotalWorth).ToString("0.#")) + "</color></size>";
                else _onHook = 0;
            }
            // game guns: what the next shot will hit for. The DPS gear scales them, so without this the bonus is invisible.
            if (GearCatalog.IsGameGun(g) && Player.LocalPlayer.Holding.HeldItem is Weapon held2)
            {
                var sh = Siege.Instance;
                // The shot value is the held gun's mod shot damage times the gun damage scaled
                // from this gear's catalog value, rounded for display.
                float shot = WeaponMods.ShotDamage(held2) * WeaponItems.GunDamage(GearCatalog.Value(g, r), g, Scale);
                label += "\n<size=78%><color=#c9d1db>" + L10n.T("gunNow", Mathf.RoundToInt(shot)) + "</color></size>";
            }
            // markSheet is filled only by AbsorberLines, which runs only when a vault exists, so
            // without a vault this passes null.
            if (g == Gear.Absorber) AbsorberTop(markSheet);

            // Measuring and resizing happen only when the text changes: the width is at least 460
            // plus the picture slot, and the height is at least 70, with padding around the
            // measured text.
            if (_hudText.text != label)
            {
                _hudText.text = label;
                var w = _hudText.GetPreferredValues(label);
                _hudText.rectTransform.sizeDelta = new Vector2(1200, w.y + 4);
                _hud.rectTransform.sizeDelta = new Vector2(Mathf.Max(460, w.x + 48) + HudPic, Mathf.Max(70, w.y + 36));
            }
            // Applied again after the resize above, which would otherwise stretch a compact card
            // back to full size.
            if (compact)
                _hud.rectTransform.sizeDelta = new Vector2(470, 32);
            // From here on, g is whatever BarGear returns, and it alone picks the cooldown entry,
            // the bar style and the magazine.
            g = BarGear(g);

            // A missing entry leaves m at its default value.
            _mine.TryGetValue(g, out var m);
            float cool = m.Until - Time.time;
            // For heat weapons, an active lockout fills the bar in the bad colour; otherwise the
            // bar shows HeatN, shading from good towards gold as heat rises.
            if (g == Gear.Laser || g == Gear.WaterCannon || g == Gear.Gatling)
                _hudBar.Set(cool > 0 ? 1f : m.HeatN, cool > 0 ? Hud.Bad : Color.Lerp(Hud.Good, Hud.Gold, m.HeatN));
            else
                _hudBar.Set(cool > 0 ? 1f - cool / Mathf.Max(0.1f, m.Cool) : 1f, cool > 0 ? (m.Infinite ? Hud.Gold : Hud.Accent) : Hud.Good);

            int mag = GearCatalog.Magazine(g);
            // With a magazine, the bar narrows from 400 to 320 and moves 40 left, leaving room for
            // the ammo label on the right of the card.
            _hudBar.Back.rectTransform.sizeDelta = new Vector2(mag > 0 ? 320f : 400f, 10f);
            _hudBar.Back.rectTransform.anchoredPosition = new Vector2(32f - (mag > 0 ? 40f : 0f), 12f);
            _hudAmmo.gameObject.SetActive(mag > 0);
            if (mag > 0)
            {
                // An Infinite cooldown that is still running shows the reloading text; otherwise
                // the label shows the current ammo over the magazine size.
                string ammo = m.Infinite && cool > 0 ? L10n.T("weaponReloading") : AmmoOf(g) + " / " + mag;
                if (_hudAmmo.text != ammo) _hudAmmo.text = ammo;
            }
        }

        /// <summary>
        /// Looks up a networked object by id among the client's spawned objects; it returns null
        /// for id 0, for no client manager, for an unknown id or for a destroyed object.
        /// </summary>
        internal static Transform FishView(int objectId)
        {
            var cm = InstanceFinder.ClientManager;
            return objectId != 0 && cm != null && cm.Objects.Spawned.TryGetValue(objectId, out var no) && no
                ? no.transform : null;
        }

        /// <summary>
        /// Calling this for its position still has Origin's side effect of setting _kick.
        /// </summary>
        public Vector3 Origin(FxEvent e) => Origin(e, out _);

        private Vector3 Origin(FxEvent e, out Func<Vector3> follow)
        {
            var cam = GameInfo.CurCamera;
            // An event counts as the local player's own only if its From lies within 2 units of
            // the camera (squared distance under 4); shark and hit events never count.
            bool fromMe = Player.LocalPlayer && e.Who == Player.LocalPlayer.ObjectId
                && e.Kind != FxKind.Shark && e.Kind != FxKind.WeaponHit && cam
                && (e.From - cam.transform.position).sqrMagnitude < 4f;
            // Beam and Gatling fire raise the kick to at least 0.3 and keep any larger value,
            // while every other local shot sets it to 1.
            if (fromMe) _kick = e.Kind == FxKind.Beam || e.Kind == FxKind.Gatling ? Mathf.Max(_kick, 0.3f) : 1f;
            // Shark, hit and soul events keep their raw From; other players' shots start at that
            // player's held muzzle, falling back to e.From.
            bool remote = !fromMe && e.Kind != FxKind.Shark && e.Kind != FxKind.WeaponHit && e.Kind != FxKind.Soul;
            var who = remote ? PlayerById(e.Who) : null;
            Vector3 from = fromMe ? MyMuzzle(e.From) : who
                ? HeldMuzzle(who, e.From, 1.5f) ?? e.From : e.From;
            // The delegate is evaluated again on later frames so that beams, hooks and claws keep
            // tracking a muzzle that moves.
            follow = () => fromMe ? MyMuzzle(from) : who ? HeldMuzzle(who, from, 1.5f) ?? from : from;
            return from;
        }

        public void PlayFx(FxEvent e)
        {
            var from = Origin(e, out var follow);
            switch (e.Kind)
            {
                case FxKind.Beam:
                    // Width grows with Arg above 100: Arg 200 gives 0.07 + 0.04 × 1 = 0.11, Arg of
                    // 100 or less gives 0.07, and Arg of 300 or more caps it at 0.15.
                    Beam(e.Who, from, e.To, 0.07f + 0.04f * Mathf.Clamp(e.Arg / 100f - 1, 0, 2),
                         e.PieceId / 100f, follow);
                    // A held beam sends events continuously, so its ignite sound plays at most
                    // once every 0.3 s.
                    if (Time.time >= _nextBeamSound) { _nextBeamSound = Time.time + 0.3f; Fx.Sound("Ignite", from, 0.25f, AudioDistance.Short); }
                    break;
                case FxKind.Whirl:
                    Fx.Sound("BoatFire", from, 0.5f);
                    StartCoroutine(WhirlView(from, e.To, e.Arg / 1000f));
                    break;
                case FxKind.Sonic:
                    Fx.Sound("WhaleNoise_03", from, 0.55f, AudioDistance.Far);
                    StartCoroutine(SonicView(from, e.To, e.Arg > 0 ? e.Arg : 30f));
                    break;
                case FxKind.Net:
                    Fx.Sound("BoatFire", from, 0.4f);
                    StartCoroutine(NetView(from, e.To, Mathf.Abs(e.Arg) / 1000f, e.PieceId / 100f));
                    break;
                case FxKind.Jelly:
                    Fx.SoundRandom("BaitLeaveWater_V", 1, 3, from, 0.7f);
                    StartCoroutine(JellyView(from, e.To, e.Arg / 1000f));
                    break;
                case FxKind.Water: WaterView(from, e.To); break;
                case FxKind.Gas:
                    Fx.SoundRandom("PiranhaVomit_V", 1, 3, from, 0.7f);
                    StartCoroutine(GasView(from, e.To, e.Arg / 1000f));
                    break;
                case FxKind.Drip:
                    WeaponFx.Emit(WeaponFx.Drops, from + UnityEngine.Random.insideUnitSphere * 0.3f, 3, Vector3.down);
                    break;
                case FxKind.Gatling:
                    // A single bullet is drawn from the raw e.From rather than the muzzle-adjusted
                    // start.
                    if (e.PieceId < 0) { Bullet(e.From, e.To); break; }   // negative: one bullet
                    // The spin rate and the time it was set are recorded per shooter, even for the
                    // zero-volley start event.
                    _spins[e.Who] = (e.Arg / 100f, Time.time);
                    if (e.PieceId != 0)                               // 0: just started turning, no volley yet
                    {
                        var d = e.To - from;
                        StartCoroutine(GatlingVolley(from, e.To, e.PieceId));
                        if (Time.time >= _nextGatlingSound)
                        {
                            _nextGatlingSound = Time.time + 0.07f;
                            Fx.Rapid("SMGFireOutside_V", 1, 4, from, 0.5f);
                        }
                        // same muzzle sprites and impact sparks the game's own revolver gets, so it reads as a gun
                        WeaponFx.Game("PistolFire", from, d.normalized);
                        // PieceId is the volley's bullet count here, so the impact sparks are
                        // capped at 8.
                        WeaponFx.Emit(WeaponFx.Sparks("Gold"), e.To, Mathf.Min(e.PieceId, 8), -d.normalized + Vector3.up * 0.5f);
                    }
                    break;
                case FxKind.Rocket:
                    Fx.Sound("BoatFire", from, 0.55f);
                    StartCoroutine(RocketView(from, e.To, e.Arg / 1000f));
                    break;
                case FxKind.Hook:
                    bool mine = Player.LocalPlayer && e.Who == Player.LocalPlayer.ObjectId;
                    // Hook Arg 2 is the retract swoosh and releases the local hook, and Arg 1 from
                    // the local player records PieceId as the hooked object for the HUD.
                    if (e.Arg == 2)
                    {
                        Fx.Sound("PunchSwoosh", from, 1f);
                        if (mine) _onHook = 0;
                        break;
                    }
                    if (e.Arg == 1 && mine) _onHook = e.PieceId;
                    Fx.SoundRandom("FishingrodCast_V", 1, 2, from, 0.8f);
                    StartCoroutine(HookView(follow, e.To, e.PieceId, e.Arg == 1));
                    break;
                case FxKind.Puffer:
                    // A burst event carries its size in Arg/100, and a zero Arg falls back to a
                    // fixed 3.5 burst with no throw.
                    if (e.Key == "Burst") { PufferBurstView(e.To, e.Arg / 100f); break; }
                    if (e.Arg == 0) { PufferBurstView(e.To, 3.5f); break; }
                    Fx.Sound("PunchSwoosh", from, 0.7f);
                    StartCoroutine(PufferView(e.Who, from, e.To, e.Arg / 1000f));
                    break;
                case FxKind.Star:
                    if (Time.time >= _nextStarSound) { _nextStarSound = Time.time + 0.05f; Fx.Sound("PunchSwoosh", from, 0.5f); }
                    StartCoroutine(StarView(from, e.To));
                    break;
                case FxKind.Claw:
                    Fx.Sound("PunchSwoosh", from, 0.8f);
                    StartCoroutine(ClawView(e.Who, follow, e.To, e.PieceId));
                    break;
                case FxKind.Boomerang:
                    Fx.Sound("PunchSwoosh", from, 0.9f);
                    StartCoroutine(BoomerangView(e.Who, from, e.To));
                    break;
                case FxKind.Soul:
                    // Soul events use the raw From, and the count is kept between 1 and 12.
                    SoulView(e.From, e.To, Mathf.Clamp(e.Arg, 1, 12));
                    break;
                case FxKind.Bubble:
                    // A bubble event with zero Arg is the pop at the target; any other Arg is the
                    // flight time in thousandths.
                    if (e.Arg == 0)            // the pop
                    {
                        Fx.SoundRandom("ItemHitWaterLight_V", 1, 3, e.To);
                        Pop(e.To, 2f);
                        break;
                    }
                    Fx.SoundRandom("BaitLeaveWater_V", 1, 3, from, 0.7f);
                    StartCoroutine(BubbleView(from, e.To, e.PieceId, e.Arg / 1000f));
                    break;
                case FxKind.Shark:
                    OnSharkFx(e);
                    break;
                case FxKind.WeaponHit: // a hit: e.Arg is the damage, 0 for a chomp
                    if (e.Arg > 0)
                    {
                        // it's the same "taking N damage" the game puts on enemies, and reads on yourself too
                        try { PlayerUI.AddDamageNumber(e.To + Vector3.up * 0.8f, e.Arg); } catch { }
                        WeaponFx.Emit(WeaponFx.Sparks("Gold"), e.To, 8, Vector3.up);
                        WeaponFx.Game("BulletHit", e.To, Vector3.up);
                    }
                    else
                    {
                        SharkBite(e.To);
                        Fx.SoundRandom("FishBite_V", 1, 3, e.To);
                        WeaponFx.Game("WaterSplash", e.To, default);
                        WeaponFx.Game("BloodSmall", e.To, Vector3.up);
                    }
                    break;
                default:
                    break;
            }
        }

        // ---------------- laser ----------------
        // Heat is +1 per tier and only the log of the value on top of it.
        public static float BeamHeat(Rarity r, float bite, float maxBite)
            => (int)r + Mathf.Clamp01(Mathf.Log(Mathf.Max(1, bite)) / Mathf.Log(Mathf.Max(1.01f, maxBite)));

        /// <summary>
        /// For a full Legendary beam, the heat is shifted down by 3, scaled by 0.99 and placed
        /// above 5: a heat of 4.5 shows as 5 + 1.5 × 0.99 = 6.485.
        /// </summary>
        public static float BeamShown(Rarity r, float bite, float maxBite, bool full)
            => full && r == Rarity.Legendary ? 5f + (BeamHeat(r, bite, maxBite) - 3f) * 0.99f
                                             : BeamHeat(r, bite, maxBite);

        static Color HeatColour(float heat)
        {
            // The base index is clamped to 0..3, and the next stop is read, so HeatStops needs at
            // least five entries: a heat of 2.25 blends a quarter of the way from stop 2 to stop
            // 3, and a heat of 6 gives stop 4.
            int i = Mathf.Clamp(Mathf.FloorToInt(heat), 0, 3);
            // clamped: past the last stop the top colour holds instead of extrapolating off it
            return Color.Lerp(HeatStops[i], HeatStops[i + 1], Mathf.Clamp01(heat - i));
        }

        static Material LaserMat => WeaponFx.Emissive("Laser", new Color(0.35f, 0.9f, 1f), 5f);
        /// <summary>
        /// Each beam gets its own copy of the laser material so that its colour can be set without
        /// touching the shared one, and any add-subtract tint on that copy is zeroed.
        /// </summary>
        static Material BeamMat()
        {
            var m = new Material(LaserMat);
            if (m.HasProperty("_BaseColorAddSubDiff")) m.SetVector("_BaseColorAddSubDiff", Vector4.zero);
            return m;
        }

        /// <summary>
        /// Gathers every transform one beam view owns, with the streaks last, so a caller can act
        /// on them all in one loop.
        /// </summary>
        static IEnumerable<Transform> Parts(BeamView v) =>
            new[] { v.Beam, v.Core, v.Hit, v.HaloIn, v.HaloOut }.Concat(v.Streaks);

        /// <summary>
        /// Keeps one view per player id and builds a new one when none exists or its beam object
        /// has been destroyed; the pieces survive scene loads.
        /// </summary>
        void Beam(int who, Vector3 a, Vector3 b, float width, float heat, Func<Vector3> muzzle = null)
        {
            if (!_beams.TryGetValue(who, out var v) || !v.Beam)
            {
                v = new BeamView { Sheath = BeamMat(), Glow = BeamMat(),
                    HaloInMat = BossVfx.Wash(Color.white), HaloOutMat = BossVfx.Wash(Color.white) };
                v.Beam = WeaponFx.Piece(WeaponFx.Cyl, v.Sheath, null);
                v.Core = WeaponFx.Piece(WeaponFx.Cyl, v.Glow, null);
                v.Hit = WeaponFx.Piece(WeaponFx.Cube, v.Glow, null);
                v.HaloIn = WeaponFx.Piece(WeaponFx.Cyl, v.HaloInMat, null);
                v.HaloOut = WeaponFx.Piece(WeaponFx.Cyl, v.HaloOutMat, null);
                v.Streaks = Enumerable.Range(0, 3).Select(_ => WeaponFx.Piece(WeaponFx.Cyl, v.Glow, null)).ToArray();
                foreach (var p in Parts(v)) DontDestroyOnLoad(p.gameObject);
                _beams[who] = v;
            }
            // Each call moves the endpoints and pushes the lifetime 0.22 s ahead, so the beam
            // persists only while events keep arriving.
            v.A = a; v.B = b; v.Width = width; v.Heat = heat; v.Until = Time.time + 0.22f;
            v.Muzzle = muzzle;
        }
    }
}
