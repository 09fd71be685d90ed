/*
 * Runs camera cinematics on the local player's spectator camera: the fortress island rising out of
 * the sea, a circling victory shot around the lighthouse, and staged boss entrances with a
 * manga-style title card. Begin takes the camera over, hides the root HUD canvases, thins the fog,
 * shows the overlay canvas and slides letterbox bars in. Each sequence then moves the camera frame
 * by frame through Over or its own loop, and afterwards goes through Finish. Finish fades to
 * black, puts back the island height, held items, hidden renderers, fog, props, the player's
 * camera and the HUD, then fades in. The static Playing flag keeps takes from overlapping, and
 * _skip, set by holding a key or by Skip, cuts the moving part of a take short.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo;

/// <summary>The cinematics: the fortress rising out of the sea, boss arrivals and the
/// victory circle. Camera takeovers run on the spectator camera so the player keeps
/// their own, and skipping never leaves the island half-risen.</summary>
public class Reveal : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to whichever component's Awake ran last.
    /// </summary>
    public static Reveal Instance;
    /// <summary>
    /// True from a successful Begin until Finish clears it; Update, Replay, Victory, TestView and
    /// BossEntrance all check it so two camera takes never drive the spectator camera at once.
    /// </summary>
    public static bool Playing { get; private set; }

    /// <summary>
    /// Once true, Update stops starting the reveal on its own; only a pending Queue call or an
    /// explicit Replay brings it back. Rise sets it as soon as it starts, so an interrupted reveal
    /// is not retried.
    /// </summary>
    public static ConfigEntry<bool> Seen;

    /// <summary>How far under the world the fortress sleeps.</summary>
    private const float Depth = 12f;
    /// <summary>
    /// Set by Queue and cleared in Update once the calm wait passes; while set, the reveal starts
    /// after 2 calm seconds instead of 5, plays even if Seen is already true, and the on-island
    /// shortcut shows the unlock banner.
    /// </summary>
    private bool _queued;
    /// <summary>Set once the player has held <b>Space</b> or <b>Enter</b> long enough, or <see cref="Skip"/> was called.</summary>
    private bool _skip;
    /// <summary>Seconds <b>Space</b> has been held, for the on-screen hold meter.</summary>
    private const float SkipHold = 3f;
    /// <summary>
    /// Accumulated with unscaled delta time, so the hold meter still fills when the time scale is
    /// zero; it drops straight back to 0 on any frame neither key is down.
    /// </summary>
    private float _held;
    /// <summary>
    /// The skip meter's track and fill, built in Overlay; Update sizes the fill from _held.
    /// </summary>
    private Image _skipTrack, _skipFill;
    /// <summary>
    /// Time at which every start condition first held in a row; -1 means no calm window is running,
    /// and any blocking condition in Update resets it to -1.
    /// </summary>
    private float _calmSince = -1f;

    // -- camera ------------------------------------------------------------

    private Camera _cam;
    /// <summary>
    /// _fov is the player camera's field of view captured by Begin and used as the start of the
    /// rise's zoom; _camFov is the spectator camera's own value, restored in Finish.
    /// </summary>
    private float _fov, _camFov;
    /// <summary>
    /// The overlay canvas; created once by Overlay and then only switched on and off.
    /// </summary>
    private Canvas _canvas;
    /// <summary>
    /// Reflection handles on EndGameUI's private singleton and its canvas; AccessTools.Field gives
    /// null when a field is missing, and Ending's ?. calls then read that as not ending.
    /// </summary>
    private static readonly FieldInfo EndUi = AccessTools.Field(typeof(EndGameUI), "_instance");
    private static readonly FieldInfo EndCanvas = AccessTools.Field(typeof(EndGameUI), "_endGameCanvas");
    /// <summary>
    /// Colour names handed to WeaponFx.Sparks, one picked at random per firework in Burst.
    /// </summary>
    private static readonly string[] Colours = { "Gold", "Pink", "Cyan", "Green", "Orange" };

    /// <summary>
    /// Rigidbodies that Freeze made kinematic; Finish turns them back and clears the list.
    /// </summary>
    readonly List<Rigidbody> _frozen = new();
    /// <summary>
    /// Renderers that Freeze switched off; Finish switches them back on.
    /// </summary>
    readonly List<Renderer> _unseen = new();
    /// <summary>
    /// Objects created by LightUp; Finish destroys them, which also ends the Lit coroutine.
    /// </summary>
    readonly List<GameObject> _props = new();

    void Awake() => Instance = this;

    public void Queue() => _queued = true;

    /// <summary>True while the run's win is being shown: the game's end flags, or its
    /// win overlay's panel being active (read directly, since the flags differ
    /// between versions).</summary>
    private static bool Ending()
    {
        // Either game flag alone is enough; the reflected panel below is only consulted when both
        // are false.
        if (EndGameUI.IsShowingEndGame || EndGameEffects.IsShowingEndGame) return true;
        // With no reflected field, or a null instance, the check gives up and reports no ending.
        if (EndUi?.GetValue(null) is not { } ui) return false;
        // The repeated go test uses Unity's overloaded bool, so a destroyed canvas object counts
        // as absent before activeInHierarchy is read.
        return EndCanvas?.GetValue(ui) is GameObject { } go && go && go.activeInHierarchy;
    }

    /// <summary>The rise-in, on demand — bypasses the queue and the seen flag.</summary>
    public void Replay()
    {
        // Starts Rise straight away without the calm wait, the queue or the Seen check; Rise still
        // sets Seen when it begins.
        if (!Playing) StartCoroutine(Rise());
    }

    /// <summary>Put the camera at <paramref name="eye"/>, looking at <paramref name="look"/>,
    /// for a visual check. Returns false when no view could be started.</summary>
    public bool TestView(Vector3 eye, Vector3 look)
    {
        // Only takes the camera over when no take is running; during a running take it just
        // repositions the camera. Returns false when Begin refuses, with nothing changed.
        if (!Playing && !Begin(Player.LocalPlayer)) return false;
        // Points the camera from eye toward look at the fixed 55-degree field of view used by the
        // rise shots.
        Aim(eye, Quaternion.LookRotation(look - eye));
        _cam.fieldOfView = 55f;
        return true;
    }
    public void TestViewEnd()
    {
        // Runs the normal Finish with no banner, so the camera and HUD come back exactly as after
        // a cinematic.
        if (Playing) StartCoroutine(Finish(Player.LocalPlayer, null));
    }

    /// <summary>
    /// Only sets the flag; Over and the boss loop notice it on their next frame and stop moving the
    /// camera.
    /// </summary>
    public void Skip() => _skip = true;

    void Update()
    {
        var kb = Keyboard.current;
        if (Playing)
        {
            // Either Space or Enter counts; with no keyboard the hold never starts.
            bool holding = kb != null && (kb[Key.Space].isPressed || kb[Key.Enter].isPressed);
            // For example, holding for 1.5 seconds at 60 fps adds about 90 frames of roughly
            // 0.0167 s each.
            _held = holding ? _held + Time.unscaledDeltaTime : 0f;
            // Reaching SkipHold (3 s) sets _skip; it stays set until the next Begin clears it.
            if (_held >= SkipHold) _skip = true;
            if (_skipTrack)
            {
                _skipTrack.gameObject.SetActive(_held > 0f);
                // Fill width is SkipBarWidth times the held fraction: 1.5 s of a 3 s hold gives
                // 160 × 0.5 = 80 px.
                _skipFill.rectTransform.sizeDelta = new Vector2(SkipBarWidth * Mathf.Clamp01(_held / SkipHold), 6f);
            }
            // While a take plays, none of the auto-start checks below run.
            return;
        }
        var island = FortressIsland.Instance;
        var me = Player.LocalPlayer;
        // Resetting _calmSince here means the calm wait restarts from zero once the ending screen
        // is gone.
        if (Ending()) { _calmSince = -1f; return; }      // the win itself; see Ending()
        // Without a queue, a reveal already seen never starts again from here; a missing or
        // not-yet-existing island also blocks it.
        if ((!_queued && Seen.Value) || island == null || !island.Exists) { _calmSince = -1f; return; }
        // Never over a dead player (the camera would leave them on the glass),
        // an open menu, a paused game, or one of the boss's own camera moments.
        if (!me || !me.Transform || me.Dying.IsDead || Hud.ModalOpen || PauseManager.IsPaused
            || (Siege.Instance && Siege.Instance.ViewActive) || BossManager.Boss || Boat.IsDrivingLocally
            || SelfDrivingBoat.IsDriving || AutoTest.Running) { _calmSince = -1f; return; }

        // A queued reveal waits less than one that was never asked for.
        if (_calmSince < 0f) _calmSince = Time.time;
        // For example, a queued reveal with conditions first met at 10.0 s starts on the first
        // frame at or after 12.0 s; an unqueued one waits until 15.0 s.
        if (Time.time - _calmSince < (_queued ? 2f : 5f)) return;
        // Reset before anything else so a later call starts a fresh calm window whichever branch
        // follows.
        _calmSince = -1f;

        // The queue flag is read here and consumed at once, so the banner below shows only for a
        // queued reveal.
        var cued = _queued;
        _queued = false;
        // Already sitting by it (map spawn): nothing to rise, nothing to break.
        if (island.OnIsland(me.Transform.position, 66f))
        {
            // Marks the reveal seen even though nothing plays, so a player who spawns by the
            // island is not shown it later.
            Seen.Value = true;
            // A queued reveal that cannot play still tells the player the island is open.
            if (cued) Hud.Banner(L10n.T("islandUnlocked"));
            return;
        }
        // Rise re-checks the island and runs Begin, so conditions that changed this frame still
        // stop it there.
        StartCoroutine(Rise());
    }

    // -- the rise ------------------------------------------------------------

    IEnumerator Rise()
    {
        // The player and island are read again here because Rise can also be started from Replay
        // without Update's checks.
        var me = Player.LocalPlayer;
        var island = FortressIsland.Instance;
        // Begin fails when another take is playing, the player is dead, or the spectator camera or
        // HUD font is missing.
        if (island == null || !island.Exists || !Begin(me))
        {
            // Broken state: still tell them where the shore is.
            Hud.Banner(L10n.T("islandUnlocked"), 8f);
            // Nothing was changed yet, so leaving without Finish is enough.
            yield break;
        }
        // Set before any camera move so even a skipped or interrupted reveal counts as seen.
        Seen.Value = true;
        // AutoTest counters bracket the run; reveal_done is only reached after Finish returns.
        AutoTest.Count("reveal_started");

        // The camera path is built around the island centre: eye and eyeRot are where the player
        // was looking from when Begin copied their view.
        Vector3 c = island.Center;
        Vector3 eye = _cam.transform.position;
        var eyeRot = _cam.transform.rotation;
        // Only the horizontal direction from island to camera is kept, so heights come from the
        // fixed offsets below.
        Vector3 away = eye - c; away.y = 0;
        // When the camera is within one unit of the centre horizontally (squared length at most 1)
        // there is no usable direction, so the shots fall back to Vector3.back.
        away = away.sqrMagnitude > 1f ? away.normalized : Vector3.back;
        // side is horizontal and at right angles to away, giving the shots a sideways offset.
        Vector3 side = Vector3.Cross(Vector3.up, away);
        // Every rise shot looks at a point 3 units above the centre.
        Vector3 look = c + Vector3.up * 3f;
        // The wide shot sits 72 out, 12 to the side (the Depth constant reused as a distance) and
        // 22 up; the close shot below is 44 out, 16 to the other side and 11 up.
        Vector3 far = c + away * 72f + side * Depth + Vector3.up * 22f;
        Vector3 close = c + away * 44f - side * 16f + Vector3.up * 11f;

        // When OnIsland accepts the player's position at radius 41 the island is not sunk, so
        // nothing is dropped out from under someone standing on or beside it; the shot then only
        // moves the camera.
        bool rise = !island.OnIsland(me.Transform.position, 41f);
        if (rise)
        {
            // Items are hidden and held before the island is lowered, so they do not fall or show
            // while it climbs.
            Freeze(island);
            // Start the island under the sea.
            island.Sink = Depth;
        }
        // The camera arcs from the player's eye to the wide shot: sin(k·π)·14 lifts it 14 units at
        // the midpoint and 0 at both ends.
        yield return Over(2.8f, k => // the pull from where you were, to the sea
        {
            float e = Ease(k);
            Vector3 p = Vector3.Lerp(eye, far, e) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 14f;
            // The rotation uses k·1.3 clamped to 1, so the turn toward the island finishes at
            // about k = 0.77, before the position arrives.
            Aim(p, Quaternion.Slerp(eyeRot, Quaternion.LookRotation(look - p), Ease(Mathf.Clamp01(k * 1.3f))));
            // Zooms from the player's field of view to 55 with the same easing as the move.
            _cam.fieldOfView = Mathf.Lerp(_fov, 55f, e);
        });
        // FortressPlugin.Shot is called only when AutoTest.Running is set.
        if (AutoTest.Running) FortressPlugin.Shot("reveal_sea");
        // Skipped reveals skip the stinger too.
        if (!_skip) Sting("BossFightIntro", 0.9f);

        // The island comes up out of the water, throwing spray and rumbling as
        // it breaks the surface.
        float nextSplash = 0f, nextRumble = 0f;
        // Counts FortressPlugin.Shot calls during the climb; at most two are made.
        int shots = 0;
        // Seven seconds when the island actually rises, 2.5 when it is only a camera move.
        yield return Over(rise ? 7f : 2.5f, k =>
        {
            // Sink follows Depth·(1−k)²: 12 at k = 0, 3 at k = 0.5, 0.48 at k = 0.8 and 0 at k =
            // 1, so the climb slows as it breaks the surface.
            if (rise) island.Sink = Depth * (1f - k) * (1f - k);
            // A little shake while it climbs.
            Vector3 p = Vector3.Lerp(far, close, Ease(k)) + (rise ? UnityEngine.Random.insideUnitSphere * 0.35f * (1f - k) : Vector3.zero);
            // The shake added to p shrinks from 0.35 units to nothing as k reaches 1, and is zero
            // when there is no rise.
            Aim(p, Quaternion.LookRotation(look - p));

            // Spray is thrown every 0.09 seconds of game time until 90% of the climb.
            if (rise && k < 0.9f && Time.time >= nextSplash)
            {
                nextSplash = Time.time + 0.09f;
                Surge(c, k);
            }
            // A rumble every 0.8 seconds until 85% of the climb; the audio call's exceptions are
            // swallowed so a missing clip cannot stop the coroutine.
            if (rise && k < 0.85f && Time.time >= nextRumble)
            {
                nextRumble = Time.time + 0.8f;
                try { AudioManager.PlayRandomGlobalClip("WhaleLanding_0", 1, 3, false, 0.8f, 0.1f); } catch { }
            }
            // The first call comes once k passes 0.3 and the second once k passes 0.7; the
            // pre-increment names them reveal_rising1 and reveal_rising2.
            if (AutoTest.Running && shots < 2 && k > 0.3f + 0.4f * shots) FortressPlugin.Shot("reveal_rising" + ++shots);
        });
        // Over skips its final step when skipped, so the island is forced fully up here as well as
        // in Finish.
        island.Sink = 0f;

        // Same 4.86-unit lantern height above the lighthouse position that Circle uses above the
        // lighthouse foot.
        Vector3 lantern = island.LighthousePos + Vector3.up * 4.86f;
        // Lantern on before the title so the card reads against a lit island.
        if (!_skip) { LightUp(lantern); Sting("QuestFinished", 1f); }

        // Tier 0 gives the gold title look at 172 pt.
        Style(0);
        Title(L10n.T("revealTitle"), L10n.T("revealSub"), L10n.T("revealLine"));
        // The island-relative offset of the close shot, which the orbit below rotates.
        Vector3 from = close - c;
        // 4.6 seconds, matching the multiplier passed to ShowCard so the card's timing runs in
        // seconds.
        yield return Over(4.6f, k =>
        {
            // A slow turn around the island with its lantern burning, and its name on it.
            Vector3 p = c + Quaternion.Euler(0f, -14f * k, 0f) * from + Vector3.up * (2f * k);
            // The view aims 35% of the way from the look point toward the lantern, as the camera
            // turns 14 degrees around the island and rises 2 units.
            Aim(p, Quaternion.LookRotation(Vector3.Lerp(look, lantern, 0.35f) - p));
            // k·4.6 turns progress back into seconds, so the title fades in over the first 0.6 s
            // and the lines follow at 0.5 s and 1.0 s.
            ShowCard(k * 4.6f);
            // _cardShot keeps the call to one per run; it is reset after the shot so Replay can
            // make it again.
            if (AutoTest.Running && k > 0.6f && !_cardShot) { _cardShot = true; FortressPlugin.Shot("reveal_title"); }
        });
        _cardShot = false;
        // The unlock banner is passed to Finish so it shows only after the fade back in.
        yield return Finish(me, L10n.T("islandUnlocked"));

        AutoTest.Count("reveal_done");
    }

    /// <summary>Hide loose items on the island while it rises and, on the server, hold
    /// them in place; <see cref="Finish"/> brings them back.</summary>
    void Freeze(FortressIsland island)
    {
        // Only a started server changes physics; other peers just hide renderers.
        bool auth = InstanceFinder.IsServerStarted;
        // FindObjectsOfType scans the whole scene once; only spawned items that nobody is holding
        // and that OnIsland accepts at radius 36 are affected.
        foreach (var it in FindObjectsOfType<Item>())
            if (it && it.IsSpawned && !it.Holder && island.OnIsland(it.transform.position, 36f))
            {
                // Only renderers that were enabled are switched off and recorded, so Finish never
                // turns on one that was already hidden.
                foreach (var r in it.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; _unseen.Add(r); }
                // Only non-kinematic bodies are recorded, so Finish does not hand physics to an
                // item that was kinematic to begin with.
                if (auth && it.Rig && !it.Rig.isKinematic) { it.Rig.isKinematic = true; _frozen.Add(it.Rig); }
            }
        // Logs only when something was actually held.
        if (_frozen.Count > 0) BuildSystem.Log.LogInfo($"Reveal: {_frozen.Count} things on the island held in place while it rises.");
    }

    /// <summary>Spray and splashes thrown up around the rising island.</summary>
    static void Surge(Vector3 c, float k)
    {
        // Two splashes per call; Rise calls this every 0.09 s, so about 22 splashes a second.
        for (int i = 0; i < 2; i++)
        {
            // A random angle all the way round the island.
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Splashes land on a ring 27 to 36 units from the centre.
            float r = UnityEngine.Random.Range(27f, 36f);
            Vector3 p = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            // Each splash is dropped onto the water surface at its point.
            p.y = WaterManager.GetWaterHeight(p);
            // Spray shoots mostly up with a 0.4 outward lean away from the centre, so it falls
            // away from the island.
            WeaponFx.Emit(Spray, p, 2, Vector3.up + new Vector3(p.x - c.x, 0f, p.z - c.z).normalized * 0.4f);
            // A coin flip between two game effects for variety.
            WeaponFx.Game(UnityEngine.Random.value < 0.5f ? "WaterExplosionWhite" : "WaterExplosion", p, Vector3.up);
        }
    }

    /// <summary>
    /// A property, so each use goes through WeaponFx.System with the name RevealSpray and a factory
    /// describing the particle system.
    /// </summary>
    static ParticleSystem Spray => WeaponFx.System("RevealSpray", () => new WeaponFx.Spec
    {
        Mat = WeaponFx.Splat("Foam", new Color(0.95f, 0.98f, 1f, 1f), "SplashParticle"),
        Life = new Vector2(1.3f, 2.3f),
        Speed = new Vector2(7f, 14f),
        Size = new Vector2(1.4f, 3f),
        Gravity = 1f,
        Color = WeaponFx.Fade(Color.white, Color.white, 0.6f),
        SizeOverLife = WeaponFx.Curve(new[] { 0f, 0.5f, 1f, 1.4f }),
        Spin = new Vector2(-0.5f, 0.5f),
        Shape = ParticleSystemShapeType.Cone,
        Angle = 18f,
        Radius = 2f,
        Max = 1500,
    });

    // -- victory ------------------------------------------------------------

    /// <summary>The victory circle around the lighthouse, with the players' names and
    /// the date on the card.</summary>
    public void Victory(Vector3 lighthouseFoot)
    {
        // The victory circle always uses the local player's camera.
        var me = Player.LocalPlayer;
        // Skipped silently while another take plays, or when there is no local player or that
        // player is dead.
        if (!Playing && me && !me.Dying.IsDead) StartCoroutine(Circle(me, lighthouseFoot));
    }

    IEnumerator Circle(Player me, Vector3 foot)
    {
        // If Begin refuses, nothing was changed and the coroutine just ends.
        if (!Begin(me)) yield break;
        AutoTest.Count("victory_camera");
        // eye is where the player was looking from; the lantern is 4.86 units above the foot,
        // matching the rise.
        Vector3 eye = _cam.transform.position, lantern = foot + Vector3.up * 4.86f;
        var eyeRot = _cam.transform.rotation;
        Vector3 d0 = eye - foot;
        // a0 is the camera's current angle around the foot, measured from the x axis, so the
        // circle starts on the player's side of the lighthouse.
        float a0 = Mathf.Atan2(d0.z, d0.x);
        // The lantern is lit before the camera moves, so the pull-back already shows it burning.
        LightUp(lantern);

        // Pull back and up, the lighthouse and its lantern in frame.
        Vector3 At(float a, float r, float h) => foot + new Vector3(Mathf.Cos(a) * r, h, Mathf.Sin(a) * r);
        // Over 1.8 s the camera moves from the player's eye to radius 17, 8 units up, turning to
        // face the lantern.
        yield return Over(1.8f, k =>
        {
            Vector3 p = Vector3.Lerp(eye, At(a0, 17f, 8f), Ease(k));
            Aim(p, Quaternion.Slerp(eyeRot, Quaternion.LookRotation(lantern - p), Ease(k)));
        });

        // Destroyed or null players are filtered out; names are joined with an ideographic comma.
        string names = string.Join("、", PlayerManager.Players.Where(p => p).Select(Loot.NameOf));
        // Tier 0 gives the gold title look.
        Style(0);
        // The third line reads the names, a middle dot padded with ideographic spaces, then
        // today's local date as year-month-day.
        Title(L10n.T("revealTitle"), L10n.T("victorySub"), names + "\u3000·\u3000" + DateTime.Now.ToString("yyyy-MM-dd"));
        // Then circle the lantern under fireworks.
        float nextBurst = 0f;
        // Keeps the FortressPlugin.Shot call in this circle to one.
        bool shot = false;
        // 7.5 seconds, matching the multiplier passed to ShowCard.
        yield return Over(7.5f, k =>
        {
            // Over the take the camera sweeps 0.85π (153 degrees) while the radius narrows from 17
            // to 13 and the height climbs from 8 to 11.
            Vector3 p = At(a0 + k * Mathf.PI * 0.85f, 17f - 4f * k, 8f + 3f * k);
            Aim(p, Quaternion.LookRotation(lantern - p));
            // Offset by 0.6 s, so for the first 0.6 s ShowCard gets a negative time and keeps the
            // title at zero alpha.
            ShowCard(k * 7.5f - 0.6f);
            // One firework every 0.35 s, about 21 over the circle.
            if (Time.time >= nextBurst)
            {
                nextBurst = Time.time + 0.35f;
                Burst(lantern);
            }
            if (AutoTest.Running && !shot && k > 0.45f) { shot = true; FortressPlugin.Shot("victory_circle"); }
        });
        // No banner after the victory; Finish restores the camera and HUD.
        yield return Finish(me, null);
    }

    /// <summary>One firework near the lantern.</summary>
    static void Burst(Vector3 lantern)
    {
        // A random point up to 9 units off horizontally and 5 to 12 units above the lantern.
        Vector3 at = lantern + new Vector3(UnityEngine.Random.Range(-9f, 9f), UnityEngine.Random.Range(5f, 12f), UnityEngine.Random.Range(-9f, 9f));
        var sparks = WeaponFx.Sparks(Colours[UnityEngine.Random.Range(0, Colours.Length)]);
        // Six emits of 14 sparks, each in its own random direction, so the burst spreads all
        // round.
        for (int i = 0; i < 6; i++)
            WeaponFx.Emit(sparks, at, 14, UnityEngine.Random.onUnitSphere, null, 0.22f, null, 1.1f);
        WeaponFx.Game(UnityEngine.Random.value < 0.5f ? "Confetti" : "RedConfetti", at, Vector3.up);
        // Random.Range with integers excludes the upper bound, so this picks variant 1, 2 or 3.
        Fx.Sound("ItemImpactHeavy_V" + UnityEngine.Random.Range(1, 4), at, 0.5f, AudioDistance.Far);
    }

    static Vector3 Ground(Vector3 p)
    {
        // Starts from the water height, so a point over open sea lands on the surface.
        float y = WaterManager.GetWaterHeight(p);
        // The ray starts 30 above p and runs 60 down, so level geometry from 30 above to 30 below
        // p counts; the higher of water and geometry wins.
        if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var h, 60f, GameInfo.LevelLayer)) y = Mathf.Max(y, h.point.y);
        // Only the height changes; x and z stay as given.
        return new(p.x, y, p.z);
    }

    /// <summary>A turn around the target that gives the camera a clear line to it;
    /// 0 is the given eye, and 0 too when no turn is clear.</summary>
    static float OpenTurn(Vector3 look, Vector3 eye)
    {
        // Tries no turn first, then widening turns alternating sides in 30-degree steps, ending at
        // 180.
        foreach (float turn in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 120f, -120f, 150f, -150f, 180f })
        {
            // Each candidate swings the eye around look about the vertical axis, keeping its
            // distance.
            Vector3 p = look + (Quaternion.Euler(0f, turn, 0f) * (eye - look));
            // Candidates under the ground are lifted to 0.4 above it before testing, as Clear does
            // later.
            p.y = Mathf.Max(p.y, Ground(p).y + 0.4f);
            // The first candidate with no level geometry on the line from the target wins.
            if (!Physics.Linecast(look, p, GameInfo.LevelLayer))
                return turn;
        }
        // When every turn is blocked this returns 0, which leaves the eye unturned; Clear then
        // pulls it in front of the obstacle.
        return 0f;
    }

    static Vector3 Clear(Vector3 look, Vector3 eye)
    {
        // A blocked line moves the eye to just in front of the first hit: 0.5 toward the target
        // and 0.3 up.
        if (Physics.Linecast(look, eye, out var hit, GameInfo.LevelLayer))
            eye = hit.point + (look - eye).normalized * 0.5f + Vector3.up * 0.3f;
        // The eye then never sits lower than 0.4 above the ground or water under it.
        float floor = Ground(eye).y + 0.4f;
        if (eye.y < floor) eye.y = floor;
        return eye;
    }

    // -- boss arrival ---------------------------------------------------------

    /// <summary>Tiers run 1–10 by wave.</summary>
    static int Tier(int wave) => Mathf.Clamp(wave / 10, 1, 10);

    /// <summary>Seconds from Begin to the boss's spawn, and its full budget.</summary>
    public static float BossSpawnAt(int wave) => 1.4f + 0.15f * Tier(wave);
    /// <summary>
    /// Tier is wave/10 clamped to 1–10. For wave 25: tier 2, spawn at 1.4 + 0.3 = 1.7 s, and a
    /// total of 1.7 + 4.6 + 0.6 = 6.9 s. Waves below 20 share tier 1 and waves of 100 or more share
    /// tier 10.
    /// </summary>
    public static float BossSeconds(int wave) => BossSpawnAt(wave) + 4.6f + 0.3f * Tier(wave);

    /// <summary>A boss arrives: its card, effects and, where possible, a camera sequence.</summary>
    public void Boss(EnemyKind kind, Vector3 at, Vector3 center, int wave)
    {
        // Each call starts its own coroutine; a second boss while a camera take plays still gets
        // the overlay-only path, or nothing if Playing blocks both.
        StartCoroutine(BossEntrance(kind, at, center, wave));
    }

    /// <summary>
    /// Runs a boss intro for its time budget. Wave 25 gives arrive 1.7, roar 2.7, hero shot 4.1,
    /// pull-out 5.8 and end 6.9 seconds. The card, glyphs, lines and effects run either way; the
    /// camera shots only run when this call took the camera with Begin.
    /// </summary>
    IEnumerator BossEntrance(EnemyKind kind, Vector3 at, Vector3 center, int wave)
    {
        int tier = Tier(wave);
        float total = BossSeconds(wave);
        float arrive = BossSpawnAt(wave);
        // The roar comes 1 s after the spawn, the hero shot 1.4 s after that, and the pull-out
        // fills the last 1.1 s.
        float roarAt = arrive + 1f, heroAt = roarAt + 1.4f, outAt = total - 1.1f;

        // The camera is only taken when the player is alive, no menu is open,
        // AutoTest.SkipBossCamera is off and Begin succeeds.
        var me = Player.LocalPlayer;
        // Without the camera the card still plays, on the overlay alone.
        bool cam = !Playing && me && !me.Dying.IsDead && !Hud.ModalOpen
            && !AutoTest.SkipBossCamera && Begin(me);
        // When another take holds the camera, this intro shows nothing at all, card included.
        if (!cam && Playing) yield break;
        // Without a camera take, the overlay is shown on its own and _skip cleared, so an earlier
        // skip does not cut this card short.
        if (!cam) { Overlay(); _skip = false; }

        AutoTest.Count("boss_intro_" + kind);
        // The card's texts and tier styling are set now but stay hidden until the roar.
        BossCard(kind, wave, tier);
        // Only tiers 6 and above darken the fog, for the whole budget plus its 1.5 s recovery.
        if (tier >= 6) StartCoroutine(Storm(total, tier));
        // The stir effects run until the spawn time.
        StartCoroutine(BossStir(kind, at, tier, arrive));

        // toward is the horizontal direction from the spawn point to the island centre; shots
        // stand on that side of the boss, facing it.
        Vector3 toward = VecExt.Flat(center - at);
        // A spawn on the centre itself has no direction, so Vector3.forward stands in.
        toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, toward);
        // The camera stands farther off for higher tiers: tier 2 gives 17.4, tier 10 gives 27.
        float reach = 15f + 1.2f * tier;
        // far and near frame the approach shot; near is 10 units closer, lower, and less to the
        // side than far.
        Vector3 far = at + toward * (reach + 14f) + side * reach * 0.5f + Vector3.up * (7f + 0.5f * tier);
        Vector3 near = at + toward * (reach + 4f) + side * reach * 0.35f + Vector3.up * (4f + 0.4f * tier);

        // Filled in once the spawned boss is found.
        Transform boss = null;
        // arrived and roared make the spawn and roar effects fire once; pickTurn asks for a fresh
        // OpenTurn at the next shot's start.
        bool arrived = false, roared = false, pickTurn = false;
        // -1 makes the first frame count as a new shot.
        int shotNo = -1;
        float shotAt = 0f, shake = 0f, shotTurn = 0f;
        // The hero turn's side flips every ten waves: waves 20–29 turn +38 degrees, waves 10–19
        // turn −38.
        float heroYaw = (wave / 10 % 2 == 0 ? 1f : -1f) * 38f;
        // Camera position at the start of the current shot; the pull-out shot moves from it.
        Vector3 cutFrom = Vector3.zero;
        // Uses scaled delta time, unlike the skip hold in Update.
        for (float t = 0f; t < total; t += Time.deltaTime)
        {
            // Without a camera take, Fine is not consulted, so the overlay card plays out even
            // over a dead player; a skip ends either path.
            if (_skip || (cam && !Fine())) break;
            if (!arrived && t >= arrive)
            {
                arrived = true;
                // Spawn effects depend on the body type: dust for land, splash and foam for sea,
                // none for the rest.
                BossArrival(kind, at);
            }
            // Looked up each frame from the spawn on until the boss is found.
            if (arrived && !boss && Enemies.Instance) boss = Enemies.Instance.ClientFind(kind);
            // Until the boss is found, a 3-unit box centred 1.5 above the spawn point stands in
            // for its bounds.
            Bounds b = boss ? BoundsOf(boss) : new Bounds(at + Vector3.up * 1.5f, Vector3.one * 3f);
            if (!roared && t >= roarAt)
            {
                roared = true;
                // Starts between 0.42 at tier 1 and 1.05 at tier 10; the decay below leaves about
                // 3% after one second (e^−3.5 ≈ 0.03).
                shake = 0.35f + 0.07f * tier;
                BossRoar(kind, boss, b, tier);
            }
            // Glyph strength ramps to full over the first 60% of the time to arrival (about 1.02 s
            // for wave 25), holds, then falls to 0 over the last 1.1 s.
            Menace(t < outAt ? Mathf.Clamp01(t / (arrive * 0.6f)) : 1f - (t - outAt) / 1.1f, t);
            // Both take time relative to the roar; negative values before it keep the lines off
            // and the card hidden.
            Lines(t - roarAt);
            CardSlam(t - roarAt);
            // Fires only on the one frame whose step crosses 0.35 s after the roar; the next test
            // does the same 1 s into the hero shot.
            if (AutoTest.Running && t >= roarAt + 0.35f && t - Time.deltaTime < roarAt + 0.35f)
                FortressPlugin.Shot("boss_intro_" + kind);
            if (AutoTest.Running && t >= heroAt + 1f && t - Time.deltaTime < heroAt + 1f)
                FortressPlugin.Shot("boss_hero_" + kind);

            // Without a camera take only the overlay animates; the camera shots below are skipped.
            if (!cam) { yield return null; continue; }

            // Shots: the approach, the rise from its feet, the close-up, the hero turn, and out.
            int shot = t < arrive ? 0 : t < roarAt ? 1 : t < heroAt ? 2 : t < outAt ? 3 : 4;
            // On the first frame of each shot the start time and current camera position are
            // recorded.
            if (shot != shotNo)
            {
                shotNo = shot;
                shotAt = t;
                cutFrom = _cam.transform.position;
                // Only shots 0 to 3 choose a new clear turn; the pull-out keeps the turn chosen
                // for the hero shot.
                pickTurn = shot < 4;
            }
            // Seconds since the current shot began.
            float inShot = t - shotAt;
            // Framing distances scale with the boss's size, never below 2.5.
            float size = Mathf.Max(2.5f, b.extents.magnitude);
            // How deep the bounds reach along the toward direction, so the face point sits on the
            // front of large bodies.
            Vector3 depth = Vector3.Scale(b.extents, new Vector3(Mathf.Abs(toward.x), 0f, Mathf.Abs(toward.z)));
            // face is just in front of the bounds, on the island side, a third of the way up.
            Vector3 face = b.center + toward * depth.magnitude * 0.6f + Vector3.up * b.extents.y * 0.35f;
            Vector3 eye, look;
            // Shots set their own field of view; roll is zero except in the hero shot.
            float fov = 50f, roll = 0f;
            switch (shot)
            {
                case 0:
                    // The approach eases from far to near over the whole time before the spawn,
                    // aiming 1.5 above the spawn point.
                    eye = Vector3.Lerp(far, near, Ease(Mathf.Clamp01(inShot / arrive)));
                    look = at + Vector3.up * 1.5f;
                    fov = 55f;
                    break;
                case 1:
                    // A low shot from ground level plus 0.7, beside and in front of the boss,
                    // creeping 0.6 units per second toward the island side.
                    eye = Ground(b.center + toward * size * 1.5f + side * size * 0.9f) + Vector3.up * 0.7f + toward * inShot * 0.6f;
                    // The aim tilts from the boss's feet up to half its height over the seconds
                    // between spawn and roar.
                    look = Vector3.Lerp(new Vector3(b.center.x, b.min.y, b.center.z), b.center + Vector3.up * b.extents.y * 0.5f,
                        Ease(Mathf.Clamp01(inShot / (roarAt - arrive))));
                    fov = 62f;
                    break;
                case 2:
                    // A close shot on the face, slightly to the side; the field of view opens from
                    // 38 to 50 over the first quarter second.
                    eye = face + toward * size * 1.15f - side * size * 0.18f + Vector3.up * size * 0.05f;
                    look = face;
                    fov = Mathf.Lerp(38f, 50f, Ease(Mathf.Clamp01(inShot / 0.25f)));
                    break;
                case 3:
                    // An orbit starting at heroYaw and drifting 9 degrees per second in the same
                    // direction, 2.3 sizes out, lower for taller bosses.
                    eye = b.center + Quaternion.Euler(0f, heroYaw + inShot * 9f * Mathf.Sign(heroYaw), 0f) * (toward * size * 2.3f)
                        + Vector3.up * (0.9f - b.extents.y * 0.25f);
                    look = b.center + Vector3.up * b.extents.y * 0.3f;
                    fov = 52f;
                    // The roll leans the same way as the turn, 7 degrees.
                    roll = 7f * Mathf.Sign(heroYaw);
                    break;
                default:
                    // A point 9 units back from the island centre on the boss's side, raised more
                    // for higher tiers and bigger bosses.
                    Vector3 overIsland = center - toward * 9f + Vector3.up * (12f + 0.6f * tier + size * 0.5f);
                    // Eases from wherever the hero shot left the camera over the final 1.1 s.
                    eye = Vector3.Lerp(cutFrom, overIsland, Ease(Mathf.Clamp01(inShot / 1.1f)));
                    // The aim slides from the boss toward a point 35% of the way to the island
                    // centre.
                    look = Vector3.Lerp(b.center, Vector3.Lerp(b.center, center, 0.35f), Ease(Mathf.Clamp01(inShot / 1.1f)));
                    fov = 55f;
                    break;
            }
            if (pickTurn)
            {
                pickTurn = false;
                // Chosen once per shot and kept, so the camera does not hop between sides from
                // frame to frame.
                shotTurn = OpenTurn(look, eye);
            }
            // A zero turn leaves the computed eye untouched.
            if (shotTurn != 0f) eye = look + Quaternion.Euler(0f, shotTurn, 0f) * (eye - look);
            // Applied every frame, after the turn, so moving bounds cannot put the camera inside
            // the level.
            eye = Clear(look, eye);
            // Frame-rate independent decay of the roar's shake.
            shake *= Mathf.Exp(-3.5f * Time.deltaTime);
            eye += UnityEngine.Random.insideUnitSphere * shake;
            // The roll is applied about the view axis after aiming.
            Aim(eye, Quaternion.LookRotation(look - eye) * Quaternion.Euler(0f, 0f, roll));
            _cam.fieldOfView = fov;
            yield return null;
        }
        // Clears the glyphs and hides the lines whether the loop ran out or was broken early.
        Menace(0f, 0f);
        Lines(-1f);
        // Finish also clears the title card; the boss card is cleared just below.
        if (cam) yield return Finish(me, null);
        else
        {
            // The overlay-only path fades the boss card over 0.4 s and then hides the canvas
            // itself, as there is no Finish.
            for (float t = 0f; t < 0.4f; t += Time.deltaTime)
            {
                if (_bossCard) _bossCard.alpha = 1f - t / 0.4f;
                yield return null;
            }
            if (_canvas) _canvas.gameObject.SetActive(false);
        }
        // Guarantees the boss card ends hidden on both paths.
        if (_bossCard) _bossCard.alpha = 0f;
    }

    static Bounds BoundsOf(Transform t) => BossLooks.WorldBounds(t);

    static Color ColourOf(EnemyKind k) => BossLooks.Colour(k);

    /// <summary>The place stirring before the boss shows: dust, foam and bubbles, or sparks.</summary>
    IEnumerator BossStir(EnemyKind kind, Vector3 at, int tier, float until)
    {
        // The point on the water surface above or below the spawn.
        Vector3 sea = new(at.x, WaterManager.GetWaterHeight(at), at.z);
        var body = EnemyCatalog.BodyOf(kind);
        // A tick every 0.15 s until the spawn time; with wave 25's 1.7 s that is 12 ticks.
        for (float t = 0f; t < until; t += 0.15f)
        {
            // k runs from 0 toward 1 over the wait and grows each effect.
            float k = t / until;
            switch (body)
            {
                case EnemyCatalog.Body.Land:
                    // Dust spreads from 1 to 4 units around the spot, and its count rises from 1
                    // toward 4 particles per tick.
                    WeaponFx.Emit(WeaponFx.Dust, at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * (1f + 3f * k), 1 + (int)(4f * k), Vector3.up);
                    break;
                case EnemyCatalog.Body.Sea:
                    // A foam ring widening from 1.5 to 7.5 units, with bubbles within 4 units.
                    Ring(sea, 1.5f + 6f * k, 10, WeaponFx.Foam, 1);
                    WeaponFx.Emit(WeaponFx.Bubbles, sea + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 4f, 5, Vector3.up);
                    break;
                default:
                    // Koi and Angler get a smaller water stir; other kinds get occasional falling
                    // sparks in the boss's colour, 30% of ticks.
                    if (kind == EnemyKind.Koi || kind == EnemyKind.Angler)
                    {
                        Ring(sea, 1.5f + 5f * k, 8, WeaponFx.Foam, 1);
                        WeaponFx.Emit(WeaponFx.Bubbles, sea + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 3f, 3, Vector3.up);
                    }
                    else if (UnityEngine.Random.value < 0.3f)
                        WeaponFx.Emit(BossVfx.Sparks(ColourOf(kind)), at + UnityEngine.Random.insideUnitSphere * 6f, 2, Vector3.down, size: 0.12f);
                    // From tier 7 up, about one tick in eight adds a strike up to 18 units away
                    // and 14 below the spawn.
                    if (tier >= 7 && UnityEngine.Random.value < 0.12f)
                        StartCoroutine(Lightning(at + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 18f - Vector3.up * 14f));
                    break;
            }
            yield return new WaitForSeconds(0.15f);
        }
    }

    /// <summary>
    /// Land bodies get a tight dust ring and sea bodies a splash and foam ring; other body types
    /// get nothing here.
    /// </summary>
    static void BossArrival(EnemyKind kind, Vector3 at)
    {
        Vector3 sea = new(at.x, WaterManager.GetWaterHeight(at), at.z);
        switch (EnemyCatalog.BodyOf(kind))
        {
            case EnemyCatalog.Body.Land:
                Ring(at, 1.5f, 10, WeaponFx.Dust, 2);
                break;
            case EnemyCatalog.Body.Sea:
                WeaponFx.Game("WaterSplashWhite", sea, Vector3.up);
                Ring(sea, 2.5f, 12, WeaponFx.Foam, 2);
                break;
        }
    }

    /// <summary>
    /// Plays the roar at the moment the card slams in: a shockwave from the ground under the boss,
    /// then sounds and effects chosen by kind, then a screen flash in the boss's colour.
    /// </summary>
    void BossRoar(EnemyKind kind, Transform boss, Bounds b, int tier)
    {
        // Errors from VFXManager are swallowed so a missing effect cannot stop the roar.
        void Vfx(string name, Vector3 at) { try { VFXManager.Play(name, at); } catch { } }
        // Effect points come from the bounds: centre, top, foot, water surface and ground under
        // the centre.
        Vector3 c = b.center, top = c + Vector3.up * b.extents.y;
        Vector3 foot = new(c.x, b.min.y, c.z);
        Vector3 sea = new(c.x, WaterManager.GetWaterHeight(c), c.z);
        Vector3 ground = new(c.x, BossFx.Ground(c), c.z);
        // The boss's network object id, or 0 when it has not been found or has no NetworkObject;
        // sent with every BossFx event.
        int id = boss ? boss.GetComponent<NetworkObject>()?.ObjectId ?? 0 : 0;

        // Each clip plays twice: once globally over everything and once positioned at the boss;
        // errors from the global call are swallowed.
        void clip(string name, float vol = 1f)
        {
            try { AudioManager.PlayGlobalClip(name, false, vol, 0.1f, false); } catch { }
            Fx.Sound(name, c, vol, AudioDistance.Far);
        }
        void fx(string key, Vector3 a, Vector3 bb, int arg = 0, int who = 0)
        {
            var f = BossFx.Instance;
            // Nothing plays when no BossFx instance exists.
            if (f) f.Play(new FxEvent { Kind = FxKind.BossFx, Key = key, From = a, To = bb, PieceId = id, Arg = arg, Who = who });
        }
        // The camera's right vector, or world right when no camera is set, so side effects land to
        // one side of the frame.
        Vector3 AimRight() => _cam ? _cam.transform.right : Vector3.right;

        // The shockwave's reach grows with the boss's size: 3 plus 0.6 of the bounds' extent.
        StartCoroutine(Shockwave(ground, 3f + 0.6f * b.extents.magnitude, kind));
        switch (kind)
        {
            case EnemyKind.Warden:
                // Three snips 0.16 s apart, each with a burst of 25 particles at the top.
                StartCoroutine(Repeat(3, 0.16f, () =>
                {
                    clip("SpiderCrabSnip_V" + UnityEngine.Random.Range(1, 4));
                    BossVfx.Burst(top, ColourOf(kind), 25, 0.12f);
                }));
                clip("MetallicItemImpact_V2");
                Vfx("Angry", top);
                break;
            case EnemyKind.Urchin:
                clip("Pufferfish");
                fx("urchin.bristle", c, c, 900, 0);
                BossVfx.Burst(c, ColourOf(kind), 80, 0.16f);
                Vfx("Angry", top);
                break;
            case EnemyKind.Angler:
                clip("WhaleNoise_02");
                fx("angler.lure", c, c, 900, 0);
                // The flash follows the lure by half a second.
                StartCoroutine(After(0.5f, () => fx("angler.flash", top, c)));
                break;
            case EnemyKind.Steed:
                clip("QuestFinished");
                clip("BoatLandCollisionMedium_V2");
                BossVfx.Burst(top, ColourOf(kind), 70, 0.16f);
                StartCoroutine(Lightning(c + AimRight() * 5f));
                break;
            case EnemyKind.Stonefish:
                clip("LavaEruption_01");
                // Ten spires ring the feet, just outside the bounds, for 2.2 s.
                StartCoroutine(Spires(foot, b.extents.magnitude + 2f, 10, 2.2f, new Color(0.4f, 0.9f, 0.3f)));
                Ring(ground + Vector3.up * 0.5f, b.extents.magnitude + 1f, 16, WeaponFx.Gas, 2);
                break;
            case EnemyKind.Skyfish:
                clip("IntroCrash");
                clip("PunchSwoosh");
                WeaponFx.Emit(WeaponFx.Rings, c, 1, AimRight(), Color.white, 14f);
                StartCoroutine(Lightning(c + AimRight() * 7f - Vector3.up * 6f));
                break;
            case EnemyKind.Kraken:
                clip("LavaWhaleNoise_02");
                // The tentacles start 2 units on the far side of the water point from the island
                // centre and reach toward the centre.
                fx("kraken.tentacles", sea - VecExt.Flat(Center(c) - sea).normalized * 2f, Center(c), 1800, 4);
                Vfx("WaterExplosion", sea);
                break;
            case EnemyKind.Voxel:
                clip("Error");
                fx("voxel.fatal", c, c, 900, 0);
                fx("voxel.in", c, c, 0, 0);
                break;
            case EnemyKind.Koi:
                clip("WhaleNoise_05");
                Vfx("WaterExplosion", sea);
                WeaponFx.Game("WaterExplosionWhite", sea, Vector3.up);
                BossVfx.Burst(c, ColourOf(kind), 60, 0.15f);
                break;
            default:
                clip("LavaWhaleNoise_04");
                // The second cry comes half a second after the first.
                StartCoroutine(After(0.5f, () => clip("LavaWhaleDeathCry_02", 0.9f)));
                fx("eye.open", c, c, 1800, 0);
                // Four strikes at right angles, 9 units out and 10 below the centre.
                for (int i = 0; i < 4; i++)
                    StartCoroutine(Lightning(c + Quaternion.Euler(0, 90 * i, 0) * Vector3.forward * 9f - Vector3.up * 10f));
                Sting("BossFightIntro", 1f);
                break;
        }
        // CardSlam reads this flash every frame and fades it.
        Flash(ColourOf(kind));
    }

    /// <summary>
    /// Falls back to the given point when no island instance exists.
    /// </summary>
    static Vector3 Center(Vector3 near) => FortressIsland.Instance ? FortressIsland.Instance.Center : near;

    /// <summary>
    /// Runs the action n times, waiting between runs (including after the last).
    /// </summary>
    IEnumerator Repeat(int n, float every, Action a) { for (int i = 0; i < n; i++) { a(); yield return new WaitForSeconds(every); } }
    /// <summary>
    /// Waits, then runs the action once.
    /// </summary>
    IEnumerator After(float seconds, Action a) { yield return new WaitForSeconds(seconds); a(); }

    // -- cast ------------------------------------------------------------

    IEnumerator Shockwave(Vector3 at, float reach, EnemyKind kind)
    {
        // Counts as wet when the point is no more than 0.6 above the water surface, which picks
        // foam over dust.
        bool wet = at.y <= WaterManager.GetWaterHeight(at) + 0.6f;
        // Ten rings, one every 0.06 s, growing to about 1 + reach·2.2·0.9 for the last.
        for (float t = 0; t < 0.6f; t += 0.06f)
        {
            Ring(at, 1f + reach * (t / 0.6f) * 2.2f, 16, wet ? WeaponFx.Foam : WeaponFx.Dust, 1);
            yield return new WaitForSeconds(0.06f);
        }
    }

    /// <summary>A ring of spray spreading out over the water.</summary>
    IEnumerator TideRing(Vector3 at, float seconds)
    {
        // A ring every 0.08 s whose radius grows from 3 toward 43 units.
        for (float t = 0; t < seconds; t += 0.08f)
        {
            // The water height is read again on every ring.
            Ring(new Vector3(at.x, WaterManager.GetWaterHeight(at), at.z),
                3f + 40f * (t / seconds), 28, Spray, 1);
            yield return new WaitForSeconds(0.08f);
        }
    }

    /// <summary>A ring at <paramref name="at"/>'s own height, spokes at evenly
    /// spaced angles with a little jitter.</summary>
    static void Ring(Vector3 at, float radius, int n, ParticleSystem ps, int each)
    {
        for (int i = 0; i < n; i++)
        {
            // Spokes are evenly spaced with up to half a step of jitter; for n = 10, one every 36
            // degrees, each shifted by 0 to 18.
            float a = (i + UnityEngine.Random.value * 0.5f) * Mathf.PI * 2f / n;
            // Each spoke emits at the given height, along the horizontal ring.
            WeaponFx.Emit(ps, at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius, each, Vector3.up);
        }
    }

    /// <summary>
    /// One lightning strike: a jagged line from 45 units above the point, a point light, sparks and
    /// a sound, shown for about a quarter second with one blink.
    /// </summary>
    IEnumerator Lightning(Vector3 at)
    {
        // One flash, drawn a zigzag from the sky.
        Vector3 from = at + Vector3.up * 45f + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 6f;
        // The line uses an emissive material at strength 9 and width 0.35.
        var line = WeaponFx.Line("Lightning", WeaponFx.Emissive("Lightning", new Color(0.75f, 0.85f, 1f), 9f), 0.35f);
        line.positionCount = 9;
        // Nine points from sky to ground; only the seven inner ones are jittered, so both ends
        // stay exact.
        for (int k = 0; k < 9; k++)
            line.SetPosition(k, Vector3.Lerp(from, at, k / 8f) + (k is > 0 and < 8 ? UnityEngine.Random.insideUnitSphere * 2.2f : Vector3.zero));
        // A temporary point light 8 units above the strike, destroyed with the line.
        var flash = new GameObject("LightningFlash").AddComponent<Light>();
        flash.type = LightType.Point; flash.color = new Color(0.8f, 0.88f, 1f);
        flash.range = 60f; flash.intensity = 6f;
        flash.transform.position = at + Vector3.up * 8f;
        WeaponFx.Emit(WeaponFx.Sparks("Cyan"), at, 20, Vector3.up, size: .1f);
        Fx.Sound("Explosion", at, 0.5f, AudioDistance.Far);

        // Two strobes per flash, as lightning does.
        yield return new WaitForSeconds(0.08f);
        // The line is hidden for 0.05 s and shown again for 0.1 s before both objects are
        // destroyed; each step checks the objects still exist.
        if (line) line.GetComponent<Renderer>().enabled = false;
        yield return new WaitForSeconds(0.05f);
        if (line) line.GetComponent<Renderer>().enabled = true;
        yield return new WaitForSeconds(0.1f);
        if (line) Destroy(line.gameObject);
        if (flash) Destroy(flash.gameObject);
    }

    /// <summary>
    /// Raises n glowing cylinders in a ring around a point, grows and shrinks them over the given
    /// seconds, then destroys them.
    /// </summary>
    IEnumerator Spires(Vector3 at, float radius, int n, float seconds, Color c)
    {
        var mat = BossVfx.Glow(c, 4f);
        var spires = new List<Transform>();
        for (int i = 0; i < n; i++)
        {
            // Evenly spaced around the ring, with no jitter.
            float a = i * Mathf.PI * 2f / n;
            var s = WeaponFx.Piece(WeaponFx.Cyl, mat);
            s.position = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            // Each spire leans up to 12 degrees on two axes.
            s.rotation = Quaternion.Euler(UnityEngine.Random.Range(-12f, 12f), 0f, UnityEngine.Random.Range(-12f, 12f));
            spires.Add(s);
        }
        for (float t = 0; t < seconds; t += Time.deltaTime)
        {
            float f = t / seconds;
            // Height eases in over the first 75% of the time and shrinks linearly over the last
            // 25%.
            float grow = f < 0.75f ? Mathf.SmoothStep(0f, 1f, f / 0.75f) : 1f - (f - 0.75f) / 0.25f;
            for (int i = 0; i < spires.Count; i++)
                if (spires[i]) spires[i].localScale = new Vector3(0.45f, 3.2f * grow * (0.7f + 0.3f * Mathf.Sin(i * 1.7f)), 0.45f);
            yield return null;
        }
        // Every spire is destroyed once the time is up.
        foreach (var s in spires) if (s) Destroy(s.gameObject);
    }

    /// <summary>
    /// Darkens and thickens the fog for the boss budget and then restores it; tier 10 turns it red.
    /// </summary>
    IEnumerator Storm(float seconds, int tier)
    {
        // Visibility going down, slowly, and not coming up for several seconds.
        float d0 = RenderSettings.fogDensity;
        // _fog is the pre-thinning density while a take has fog thinned, or −1 otherwise.
        float clear = _fog;   // the density before a running take thinned it, if one did
        var c0 = RenderSettings.fogColor;
        var to = tier >= 10 ? new Color(0.35f, 0.04f, 0.04f) : new Color(0.16f, 0.18f, 0.24f);
        // The fog thickens by 2.2 times, or 3.2 at tier 10, from wherever it stands now.
        float dTo = d0 * (tier >= 10 ? 3.2f : 2.2f);
        for (float t = 0; t < seconds + 1.5f; t += Time.deltaTime)
        {
            // Ramps in over the first half of the budget, holds to the end, then clears over 1.5
            // s.
            float f = t < seconds * 0.5f ? t / (seconds * 0.5f) : t < seconds ? 1f : 1f - (t - seconds) / 1.5f;
            RenderSettings.fogDensity = Mathf.Lerp(d0, dTo, f);
            RenderSettings.fogColor = Color.Lerp(c0, to, f);
            yield return null;
        }
        // For example, level fog 0.02, thinned by a take to 0.007, storms from 0.007; after the
        // take has ended, Finish's check no longer matches, so the storm restores 0.02 instead of
        // 0.007.
        RenderSettings.fogDensity = clear >= 0f && _fog < 0f ? clear : d0;
        RenderSettings.fogColor = c0;
    }

    // -- lighthouse -----------------------------------------------------------

    /// <summary>The lantern lit: a warm light, two slowly turning beams and a flare.
    /// All of it is cleared away by <see cref="Finish"/>.</summary>
    void LightUp(Vector3 lantern)
    {
        // All the lantern objects go into _props so Finish destroys them.
        var go = new GameObject("RevealLight");
        go.transform.position = lantern;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.88f, 0.62f);
        light.range = 45f;
        // Lit raises the intensity from 0 to 9 in a quarter second, then settles to 4.
        light.intensity = 0f;                    // grows in, see Lit
        light.shadows = LightShadows.None;
        _props.Add(go);

        // Two beams, slowly turning.
        var beams = new GameObject("RevealBeams").transform;
        beams.position = lantern;
        _props.Add(beams.gameObject);
        var mat = WeaponFx.Sprite("RevealBeam", Texture2D.whiteTexture, new Color(1f, 0.93f, 0.7f, 1f));
        // Two beams opposite each other, so one is always on each side.
        foreach (float yaw in new[] { 0f, 180f })
        {
            var ray = new GameObject("Beam");
            ray.transform.SetParent(beams, false);
            // The 4-degree pitch tilts each beam slightly downward.
            ray.transform.localRotation = Quaternion.Euler(4f, yaw, 0f);   // a shallow slant, down the sea
            // The cone mesh has a unit radius at unit length, so this makes each beam 3.2 wide and
            // 42 long.
            ray.transform.localScale = new Vector3(3.2f, 3.2f, 42f);
            // Every beam shares the one cached cone mesh.
            ray.AddComponent<MeshFilter>().sharedMesh = Cone;
            var mr = ray.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // A flare bursting at the flip, scaled away as the light settles.
        var flash = WeaponFx.Piece(WeaponFx.Ball, WeaponFx.Emissive("RevealFlash", new Color(1f, 0.9f, 0.6f), 6f));
        flash.position = lantern;
        _props.Add(flash.gameObject);

        // Lit runs until Finish destroys the light or beams.
        StartCoroutine(Lit(light, beams, flash));
    }

    /// <summary>
    /// Runs until the light or the beam root is destroyed; t starts at 0 and advances after each
    /// frame.
    /// </summary>
    IEnumerator Lit(Light l, Transform beams, Transform flash)
    {
        float t = 0f;
        while (l && beams)
        {
            // Intensity: 0 to 9 over 0.25 s, then down to 4 over the next 1.2 s, and held there.
            l.intensity = t < 0.25f ? Mathf.Lerp(0f, 9f, t / 0.25f) : Mathf.Lerp(9f, 4f, Mathf.Clamp01((t - 0.25f) / 1.2f));
            // The beams turn 75 degrees per second, a full turn in 4.8 s.
            beams.rotation = Quaternion.Euler(0f, t * 75f, 0f);
            if (flash)
            {
                // The flare swells from 0.3 to 5 in 0.2 s, then shrinks toward 0 by 0.7 s.
                float f = t < 0.2f ? Mathf.Lerp(0.3f, 5f, t / 0.2f) : Mathf.Lerp(5f, 0f, (t - 0.2f) / 0.5f);
                flash.localScale = Vector3.one * Mathf.Max(0f, f);
                // Destroyed once past 0.7 s; the flash check above then skips it.
                if (t > 0.7f) Destroy(flash.gameObject);
            }
            yield return null;
            t += Time.deltaTime;
        }
    }

    /// <summary>One ray: a cone, its apex at the lamp and its far edge fading to
    /// nothing so it reads as light in air rather than a solid.</summary>
    static Mesh Cone
    {
        // Built once and kept in the static field, so every beam shares one mesh.
        get
        {
            if (_cone) return _cone;
            // 18 rim vertices around the apex.
            const int n = 18;
            var v = new List<Vector3>(n + 1) { Vector3.zero };
            // The apex carries vertex alpha 0.5 and every rim vertex alpha 0, so the colour fades
            // along the beam.
            var c = new List<Color>(n + 1) { new(1f, 1f, 1f, 0.5f) };
            var t = new List<int>(n * 3);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                // Rim points lie on a unit circle at z = 1, so the cone opens along +z from the
                // apex at the origin.
                v.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 1f));
                c.Add(new Color(1f, 1f, 1f, 0f));
                // A triangle fan from the apex; the modulo closes the last triangle back onto the
                // first rim vertex.
                t.AddRange(new[] { 0, 1 + i, 1 + (i + 1) % n });
            }
            _cone = new Mesh { name = "RevealCone" };
            _cone.SetVertices(v);
            _cone.SetColors(c);
            _cone.SetTriangles(t, 0);
            _cone.RecalculateNormals();
            _cone.RecalculateBounds();
            return _cone;
        }
    }
    /// <summary>
    /// Cached cone mesh, created on first use.
    /// </summary>
    static Mesh _cone;

    // -- shared camera / fade / card ------------------------------------------

    bool Begin(Player me)
    {
        // Refuses while another take plays, without a live player with camera and spectator
        // camera, or before the HUD font is loaded; nothing is changed in those cases.
        if (Playing || !me || !me.Camera || !me.DeathCam || me.Dying.IsDead || !Hud.Font) return false;
        // The spectator camera is read from the private field _deathCam on PlayerDeathCam by
        // reflection; a missing field gives null and Begin refuses.
        _cam = typeof(PlayerDeathCam).GetField("_deathCam", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.GetValue(me.DeathCam) as Camera;
        if (!_cam) return false;

        var srcCam = me.Camera.CamTransform;
        _fov = me.Camera.Cam.fieldOfView;
        _camFov = _cam.fieldOfView;
        // The spectator camera starts exactly at the player's view and field of view, so the take
        // opens without a jump.
        _cam.transform.SetPositionAndRotation(srcCam.position, srcCam.rotation);
        _cam.fieldOfView = _fov;
        _cam.gameObject.SetActive(true);
        me.SetCurCam(_cam);                          // all weapon/body logic reads this
        me.Camera.Cam.enabled = false;               // our own render order, not the player camera's

        // Everything after this is undone by Finish.
        Playing = true;
        // A skip or hold left from an earlier take does not carry over.
        _skip = false; _held = 0f;
        // The overlay canvas is excluded from hiding, so it stays visible.
        HideHud(true);
        Fog(true);
        Overlay();
        // The bars slide in while the first shot already moves.
        StartCoroutine(Bars(true));
        return true;
    }

    void Aim(Vector3 pos, Quaternion rot)
    {
        // Does nothing when no spectator camera has been taken.
        if (_cam) _cam.transform.SetPositionAndRotation(pos, rot);
    }

    /// <param name="banner">Shown once the fade lifts — the banner must wait for it,
    /// or it plays behind the black and is read after it has gone.</param>
    IEnumerator Finish(Player me, string banner)
    {
        // Everything is put back behind full black, after 0.45 s.
        yield return Fade(0f, 1f, 0.45f);
        var island = FortressIsland.Instance;
        if (island) island.Sink = 0f;                // always land fully up, on every exit
        // Held items get physics back, and hidden items reappear.
        foreach (var rb in _frozen) if (rb) rb.isKinematic = false;
        foreach (var r in _unseen) if (r) r.enabled = true;  // and the things we hid
        // Both lists are cleared so the next take starts empty.
        _frozen.Clear(); _unseen.Clear();
        // Only restores the fog if nothing else changed it meanwhile; see Fog.
        Fog(false);
        // Destroying the lantern props also ends the Lit coroutine.
        foreach (var p in _props) if (p) Destroy(p);
        _props.Clear();
        // Hides the title card; the boss card is handled by BossEntrance.
        if (_card) _card.alpha = 0f;

        // The player camera renders again even for a dead player.
        if (me && me.Camera)
        {
            me.Camera.Cam.enabled = true;
            // A dead player keeps the spectator camera as current and active, so their death view
            // carries on.
            if (!me.Dying.IsDead)
            {
                me.SetCurCam(me.Camera.Cam);
                if (_cam) _cam.gameObject.SetActive(false);
            }
        }
        if (_cam) _cam.fieldOfView = _camFov;        // before any corpse takes the spectator camera back
        HideHud(false);
        // Playing clears before the fade-in ends, so Update can start checking for the reveal
        // again during the last 0.6 s.
        Playing = false;
        StartCoroutine(Bars(false));

        yield return Fade(1f, 0f, 0.6f);
        // The overlay canvas switches off once fully clear.
        if (_canvas) _canvas.gameObject.SetActive(false);
        // The island is risen and readable now — so is the text.
        if (banner != null) Hud.Banner(banner);
    }

    /// <summary>
    /// Keeps Rise's title FortressPlugin.Shot to one call per run; Rise resets it after the orbit.
    /// </summary>
    bool _cardShot;
    /// <summary>
    /// Drives a shot: step gets progress from 0 toward 1 each frame, then exactly 1 at the end so
    /// the shot lands on its final pose. A skip or Fine failure ends it early without the final
    /// step; the caller then continues to its next shot, which also ends at once.
    /// </summary>
    IEnumerator Over(float seconds, Action<float> step)
    {
        for (float t = 0; t < seconds; t += Time.deltaTime)
        {
            if (_skip || !Fine()) yield break;
            step(t / seconds);
            yield return null;
        }
        if (!_skip && Fine()) step(1f);
    }

    /// <summary>Hide the root screen-space canvases for the take and remember which,
    /// to bring them back afterwards.</summary>
    readonly List<Canvas> _hidden = new();   // roots we switch off, to bring back

    /// <summary>
    /// Hiding collects root canvases that are enabled, not world-space, and not the overlay;
    /// showing re-enables exactly those still alive and forgets them.
    /// </summary>
    void HideHud(bool hide)
    {
        if (hide)
        {
            // The list is reset on each hide, so only the latest take's canvases are brought back.
            _hidden.Clear();
            foreach (var c in FindObjectsOfType<Canvas>())
                if (c.isRootCanvas && c.enabled && c.renderMode != RenderMode.WorldSpace && c != _canvas)
                { c.enabled = false; _hidden.Add(c); }
            return;
        }
        foreach (var c in _hidden) if (c) c.enabled = true;
        _hidden.Clear();
    }

    /// <summary>Push the fog thinner for the take and put it back.</summary>
    float _fog = -1f;
    /// <summary>
    /// Thinning records the current density and cuts it to 35%: 0.02 becomes 0.007. Restoring puts
    /// 0.02 back only if the density is still about 0.007; either way the record is cleared.
    /// </summary>
    void Fog(bool thin)
    {
        if (thin) { _fog = RenderSettings.fogDensity; RenderSettings.fogDensity = _fog * 0.35f; }
        else if (_fog >= 0f)
        {
            // Do not clobber a fog the level changed itself — only put back our own change.
            if (Mathf.Approximately(RenderSettings.fogDensity, _fog * 0.35f)) RenderSettings.fogDensity = _fog;
            // −1 marks that no thinning is in effect, which Storm reads.
            _fog = -1f;
        }
    }

    /// <summary>
    /// A take carries on only while the local player is alive and the spectator camera still exists
    /// and is active itself.
    /// </summary>
    bool Fine()
    {
        var me = Player.LocalPlayer;
        return me && !me.Dying.IsDead && _cam && _cam.gameObject.activeSelf;
    }

    /// <summary>
    /// Cubic ease in and out: Ease(0.25) = 0.0625, Ease(0.5) = 0.5, Ease(0.75) = 0.9375, Ease(1) =
    /// 1.
    /// </summary>
    static float Ease(float k) => k < 0.5f ? 4f * k * k * k : 1f - Mathf.Pow(-2f * k + 2f, 3f) / 2f;

    /// <summary>A stinger over everything.</summary>
    static void Sting(string clip, float volume)
    {
        // Audio errors are swallowed so a missing clip cannot break a take.
        try { AudioManager.PlayGlobalClip(clip, false, volume, 0.1f, false); } catch { }
    }

    // -- overlay ------------------------------------------------------------

    /// <summary>The overlay canvas: the title card on its shaded band, the boss card,
    /// the letterbox bars, the skip hint with its hold meter, and the fade.</summary>
    void Overlay()
    {
        // Built once; later calls only switch the canvas on, hide the title card and clear the
        // fade.
        if (!_canvas)
        {
            // The canvas is created through Hud.Canvas with the name Over99Reveal and the value
            // 900, and stored in _canvas by reference.
            Hud.Canvas("Over99Reveal", 900, ref _canvas);
            var root = _canvas.transform;
            var centre = new Vector2(0.5f, 0.5f);
            // The title card sits 150 px above the screen centre; the card's group alpha shows or
            // hides all of its parts together.
            var card = Hud.Node(root, "Card", centre, new Vector2(0f, 150f), new Vector2(1400f, 420f));
            _card = card.gameObject.AddComponent<CanvasGroup>();
            // The shaded band is wider than the card and sits behind the text, which is added
            // after it.
            var band = Hud.Node(card, "Band", centre, new Vector2(0f, -20f), new Vector2(2400f, 380f)).gameObject.AddComponent<RawImage>();
            band.texture = Shade;
            band.raycastTarget = false;
            // The title's gradient runs light gold at the top to orange at the bottom; Style later
            // changes it per tier.
            _title = Hud.Label(card, "", 172f, centre, new Vector2(0f, 70f), new Vector2(1400f, 210f),
                TextAlignmentOptions.Center, Color.white, true, false);
            _title.enableVertexGradient = true;
            _title.colorGradient = new VertexGradient(new Color(1f, 0.95f, 0.7f), new Color(1f, 0.95f, 0.7f),
                new Color(1f, 0.62f, 0.18f), new Color(1f, 0.62f, 0.18f));
            _title.characterSpacing = 6f;
            _title.outlineWidth = 0.14f;
            _title.outlineColor = new Color32(70, 34, 6, 255);
            // A thin gold rule between the title and the subtitle.
            Hud.Box(card, centre, new Vector2(0f, -38f), new Vector2(460f, 5f), Hud.Gold, 2.5f, "Ui");
            _sub = Hud.Label(card, "", 50f, centre, new Vector2(0f, -88f), new Vector2(1400f, 64f),
                TextAlignmentOptions.Center, null, true, true);
            _line = Hud.Label(card, "", 33f, centre, new Vector2(0f, -148f), new Vector2(1400f, 48f),
                TextAlignmentOptions.Center, Color.white, false, true);

            // Built before the bars, skip hint and fade, which come later among the root's
            // children and so draw on top of it.
            BuildJoJo(root);
            _barTop = Strip(root, true);
            _barBottom = Strip(root, false);

            // The skip hint is anchored to the bottom-right corner, its pivot on its right edge.
            Hud.Label(root, Hud.Keys(L10n.T("revealSkip")), 22f, new Vector2(1f, 0f), new Vector2(-40f, 44f), new Vector2(400f, 40f),
                TextAlignmentOptions.Right, Hud.Muted, false, false).rectTransform.pivot = new Vector2(1f, 0.5f);
            // The meter's track sits under the hint, 160 px wide; Update shows it only while a key
            // is held.
            _skipTrack = Hud.Box(root, new Vector2(1f, 0f), new Vector2(-40f, 18f), new Vector2(SkipBarWidth, 6f),
                new Color(1f, 1f, 1f, 0.25f), 3f, "Ui", new Vector2(1f, 0.5f));
            // The fill is pivoted on its left edge so changing its width grows it to the right.
            _skipFill = Hud.Box(_skipTrack.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(0f, 6f),
                Hud.Gold, 3f, "Ui", new Vector2(0f, 0.5f));
            _skipTrack.gameObject.SetActive(false);

            // Added last so the fade covers everything on the overlay; its anchors stretch it
            // across the screen.
            var fade = Hud.Node(root, "Fade", Vector2.zero, Vector2.zero, Vector2.zero);
            fade.anchorMin = Vector2.zero; fade.anchorMax = Vector2.one;
            _fade = fade.gameObject.AddComponent<Image>();
            _fade.color = Color.clear;
            _fade.raycastTarget = false;
        }
        // Runs on every call, built or not.
        _canvas.gameObject.SetActive(true);
        _card.alpha = 0f;
        _fade.color = Color.clear;
    }

    /// <summary>A soft dark band behind the title, darkest in the middle.</summary>
    static Texture2D Shade
    {
        get
        {
            // Built once and kept in the static field.
            if (_shade) return _shade;
            _shade = new Texture2D(64, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "RevealShade" };
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++)
            {
                // u and v run from 1 at an edge to 0 at the centre.
                float u = Mathf.Abs(x / 63f * 2f - 1f);
                float v = Mathf.Abs(y / 31f * 2f - 1f);
                // Alpha is 0.42·(1−u²)·(1−v²): 0.42 at the centre, 0 on every edge; halfway out on
                // both axes it is 0.42·0.75·0.75 ≈ 0.24.
                _shade.SetPixel(x, y, new Color(0f, 0f, 0f, 0.42f * (1f - u * u) * (1f - v * v)));
            }
            _shade.Apply();
            return _shade;
        }
    }
    /// <summary>
    /// Cached band texture, created on first use.
    /// </summary>
    static Texture2D _shade;

    // -- skip hold ------------------------------------------------------------

    const float SkipBarWidth = 160f;

    /// <summary>
    /// Letterbox bars and the full-screen fade image, built in Overlay.
    /// </summary>
    Image _barTop, _barBottom, _fade;
    /// <summary>
    /// Group alpha of the title card, set by ShowCard and cleared in Overlay and Finish.
    /// </summary>
    CanvasGroup _card;
    TextMeshProUGUI _title, _sub, _line;
    /// <summary>
    /// Roots of the glyphs, the speed lines and the boss card, built in BuildJoJo.
    /// </summary>
    RectTransform _menaceRoot, _linesRoot, _bossCardRt;
    /// <summary>
    /// The screen flash image and its timing; CardSlam derives the colour from the time since Flash
    /// set _flashAt.
    /// </summary>
    Image _flashImg;
    Color _flashColour;
    /// <summary>
    /// Starting 10 s in the past means no flash shows until Flash is called.
    /// </summary>
    float _flashAt = -10f;
    /// <summary>
    /// Group alpha of the boss card, set by CardSlam and faded by BossEntrance.
    /// </summary>
    CanvasGroup _bossCard;
    TextMeshProUGUI _bossEpithet, _bossName, _bossQuote, _bossWave;
    /// <summary>
    /// The menace glyphs, animated by Menace.
    /// </summary>
    readonly List<TextMeshProUGUI> _gogo = new();
    /// <summary>
    /// Each speed line's transform and image, re-randomised by Lines every frame.
    /// </summary>
    readonly List<(RectTransform, Image)> _streaks = new();

    /// <summary>The boss card and its manga dressing: menace glyphs down both sides,
    /// speed lines and a flash, laid out from a fixed seed so it reads the same every time.</summary>
    void BuildJoJo(Transform root)
    {
        var centre = new Vector2(0.5f, 0.5f);
        var corner = Vector2.zero;
        // A fixed seed gives the same glyph and line layout on every build.
        var rng = new System.Random(5);
        float R() => (float)rng.NextDouble();

        // Labels on the boss card, anchored to its bottom-left; autosizing shrinks them down to
        // min instead of wrapping.
        TextMeshProUGUI Line(float size, float min, Vector2 pos, Vector2 box)
        {
            // Lines sit from the card's corner.
            var t = Hud.Label(_bossCardRt, "", size, corner, pos, box, TextAlignmentOptions.BottomLeft, Color.white, true, false);
            t.fontStyle = FontStyles.Bold | FontStyles.Italic;
            t.enableWordWrapping = false;         // size to fit, never wrap
            t.enableAutoSizing = true; t.fontSizeMin = min; t.fontSizeMax = size;
            return t;
        }

        // The glyphs fill the screen, under the card.
        _menaceRoot = Hud.Node(root, "Menace", centre, Vector2.zero, Vector2.zero);
        // The glyph root stretches over the whole screen.
        _menaceRoot.anchorMin = Vector2.zero; _menaceRoot.anchorMax = Vector2.one;
        // Falls back to a second glyph when the HUD font lacks the first; with no font the
        // fallback is used.
        string word = Hud.Font && Hud.Font.HasCharacter('ゴ', true, false) ? "ゴ" : "轟";
        for (int i = 0; i < 12; i++)
        {
            // Seven glyphs hang from the right edge, 110 px apart from 320 below centre; the other
            // five hang from the left edge, 85 px apart from 30 above centre, each pushed 105 to
            // 185 px inward.
            bool left = i < 7;                     // two columns, down each side
            int row = left ? i : i - 7;
            var anchor = new Vector2(left ? 1f : 0f, 0.5f);
            float x = left ? -(105f + R() * 80f) : 105f + R() * 80f;
            float yy = left ? -320f + 110f * row + R() * 25f : 30f + 85f * row + R() * 20f;
            // Sizes range from 66 to 122, each tilted up to 15 degrees, all starting invisible.
            var g = Hud.Label(_menaceRoot, word, 66f + R() * 56f, anchor, new Vector2(x, yy),
                new Vector2(180f, 180f), TextAlignmentOptions.Center, Color.white, true, false, centre);
            g.enableVertexGradient = true;
            // Purple in a white ring — the manga's sfx colour.
            g.colorGradient = new VertexGradient(new Color(0.9f, 0.4f, 1f), new Color(0.9f, 0.4f, 1f),
                new Color(0.35f, 0.02f, 0.5f), new Color(0.35f, 0.02f, 0.5f));
            g.outlineWidth = 0.22f; g.outlineColor = new Color32(255, 255, 255, 235);
            g.rectTransform.localRotation = Quaternion.Euler(0, 0, R() * 30f - 15f);
            g.alpha = 0f;
            _gogo.Add(g);
        }

        // And concentration lines behind the card while it sits.
        _linesRoot = Hud.Node(root, "SpeedLines", centre, Vector2.zero, Vector2.zero);
        // 64 lines, one every 5.625 degrees plus up to 4 degrees of jitter, pivoted on their inner
        // end so they radiate from the centre.
        for (int i = 0; i < 64; i++)
        {
            var line = Hud.Node(_linesRoot, "Line", centre, Vector2.zero, new Vector2(1000f, 8f),
                new Vector2(0f, 0.5f));
            line.localRotation = Quaternion.Euler(0, 0, i * 360f / 64f + R() * 4f);
            var img = line.gameObject.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.6f);
            img.raycastTarget = false;
            _streaks.Add((line, img));
        }
        // Hidden until Lines switches the root on after the roar.
        _linesRoot.gameObject.SetActive(false);

        // A flash over everything, drawn on the beat.
        var flash = Hud.Node(root, "Flash", Vector2.zero, Vector2.zero, Vector2.zero);
        // A full-screen flash image, clear until Flash is called.
        flash.anchorMin = Vector2.zero; flash.anchorMax = Vector2.one;
        _flashImg = flash.gameObject.AddComponent<Image>();
        _flashImg.color = Color.clear; _flashImg.raycastTarget = false;

        // The card: wave, epithet, name and a quotation, stamped in.
        _bossCardRt = Hud.Node(root, "BossCard", corner, CardAt, new Vector2(980f, 330f));
        // The boss card is tilted 4 degrees and starts hidden.
        _bossCardRt.localRotation = Quaternion.Euler(0f, 0f, 4f);
        _bossCard = _bossCardRt.gameObject.AddComponent<CanvasGroup>();
        _bossCard.alpha = 0f;

        // The wave line sits near the top of the card and the quotation near the bottom.
        _bossWave = Line(28f, 18f, new Vector2(24f, 282f), new Vector2(600f, 40f));
        _bossWave.fontStyle = FontStyles.Bold;
        _bossWave.color = new Color(0.9f, 0.92f, 1f);
        _bossWave.outlineWidth = 0.18f; _bossWave.outlineColor = new Color(0, 0, 0, 0.85f);
        _bossEpithet = Line(44f, 26f, new Vector2(20f, 218f), new Vector2(940f, 62f));
        _bossEpithet.enableVertexGradient = true;
        _bossEpithet.colorGradient = new VertexGradient(
            new Color(1f, 0.95f, 0.65f), new Color(1f, 0.95f, 0.65f),
            new Color(1f, 0.6f, 0.15f), new Color(1f, 0.6f, 0.15f));
        _bossEpithet.outlineWidth = 0.2f; _bossEpithet.outlineColor = new Color32(40, 14, 0, 255);
        // The name is the largest line, autosizing between 64 and 140.
        _bossName = Line(140f, 64f, new Vector2(0f, 62f), new Vector2(980f, 158f));
        _bossName.outlineWidth = 0.24f;
        _bossQuote = Line(30f, 18f, new Vector2(44f, 12f), new Vector2(920f, 48f));
        _bossQuote.outlineWidth = 0.18f; _bossQuote.outlineColor = new Color(0, 0, 0, 0.85f);
    }

    /// <summary>
    /// Fills the boss card from localisation keys built from the enemy kind, styles the name by
    /// tier, and resets the card and flash so nothing shows until the roar.
    /// </summary>
    void BossCard(EnemyKind kind, int wave, int tier)
    {
        _bossWave.text = L10n.T("bossIntroWave", wave);
        _bossEpithet.text = "『" + L10n.T("bossEpithet" + kind) + "』";
        _bossName.text = L10n.T("bossName" + kind);
        _bossQuote.text = "「" + L10n.T("bossQuote" + kind) + "」";
        Style(_bossName, tier);
        // Style sets 118 + 6·tier (130 at tier 2, 178 at tier 10); this caps the autosize maximum
        // at 140.
        _bossName.fontSizeMax = Mathf.Min(140f, _bossName.fontSize);
        _bossCard.alpha = 0f;
        _flashImg.color = Color.clear; _flashAt = -10f;
    }

    /// <summary>ゴゴゴ, slow and staggered, over the world before the boss is in it.</summary>
    void Menace(float level, float t)
    {
        for (int i = 0; i < _gogo.Count; i++)
        {
            var g = _gogo[i];
            // Each glyph flickers between 80% and 100% of the level, out of step by its index; its
            // size breathes by ±12%.
            g.alpha = level * (0.8f + 0.2f * Mathf.Sin(t * 7f + i));
            // Breathing slower than the card's slam, so the two read as separate.
            g.rectTransform.localScale = Vector3.one * (1f + 0.12f * Mathf.Sin(t * 9f + i * 1.7f));
        }
    }

    /// <summary>Lines radiating out from the card, and flickering while it holds.</summary>
    void Lines(float t)
    {
        // The lines show only for the first 0.9 s after the roar.
        bool on = t >= 0f && t < 0.9f;
        if (_linesRoot.gameObject.activeSelf != on) _linesRoot.gameObject.SetActive(on);
        if (!on) return;
        // Opacity starts at 0.65 and falls linearly to 0 at 0.9 s.
        float a = 0.65f * (1f - t / 0.9f);
        foreach (var (rt, img) in _streaks)
        {
            // Every line is re-placed each frame, 320 to 480 px out along its own angle, 3 to 15
            // px thick, with its opacity varying by up to 40%.
            float inner = 320f + UnityEngine.Random.value * 160f;     // start well out from the middle
            rt.anchoredPosition = rt.localRotation * Vector3.right * inner;
            rt.sizeDelta = new Vector2(1000f, 3f + UnityEngine.Random.value * 12f);
            img.color = new Color(0f, 0f, 0f, a * (0.6f + 0.4f * UnityEngine.Random.value));
        }
    }

    /// <summary>
    /// Only records the time and colour; CardSlam draws the flash.
    /// </summary>
    void Flash(Color c)
    {
        _flashAt = Time.time;
        _flashColour = c;
    }

    /// <summary>The card itself: an overshoot slam in, a drift while it holds.</summary>
    void CardSlam(float t)
    {
        // The flash: white, then fading out in the boss's colour.
        float flash = Time.time - _flashAt;
        // Pure white at 0.85 for 0.06 s, then the boss's colour at half opacity fading to clear by
        // 0.6 s.
        _flashImg.color = flash < 0.06f ? new Color(1f, 1f, 1f, 0.85f)
            : flash < 0.6f ? new Color(_flashColour.r, _flashColour.g, _flashColour.b, 0.5f * (1f - (flash - 0.06f) / 0.54f))
            : Color.clear;

        // Before the roar the card stays hidden.
        if (t < 0f) { _bossCard.alpha = 0f; return; }
        _bossCard.alpha = 1f;
        float a = Mathf.Clamp01(t / 0.18f);
        // An ease-out from 1.35 to 1 over the first 0.18 s after the roar.
        _bossCardRt.localScale = Vector3.one * Mathf.Lerp(1.35f, 1f, 1f - (1f - a) * (1f - a));
        // The card drifts right 5 px per second, stopping after 6 s at 30 px.
        _bossCardRt.anchoredPosition = CardAt + new Vector2(Mathf.Min(t, 6f) * 5f, 0f);
    }

    /// <summary>Letterbox bars above and below the view.</summary>
    const float Bar = 120f;

    /// <summary>
    /// Builds one letterbox bar, 120 px tall, stretched along the top or bottom edge; its pivot
    /// puts it just off-screen at zero offset, so Bars moves it in by its height.
    /// </summary>
    static Image Strip(Transform root, bool top)
    {
        var rt = Hud.Node(root, top ? "BarTop" : "BarBottom", Vector2.zero, Vector2.zero, new Vector2(0f, Bar));
        rt.anchorMin = new Vector2(0f, top ? 1f : 0f);
        rt.anchorMax = new Vector2(1f, top ? 1f : 0f);
        rt.pivot = new Vector2(0.5f, top ? 0f : 1f);
        var img = rt.gameObject.AddComponent<Image>();
        img.color = Color.black;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// Slides both bars in or out over 0.7 s with the cubic ease; fully shown is 120 px in from
    /// each edge.
    /// </summary>
    IEnumerator Bars(bool show)
    {
        const float seconds = 0.7f;
        for (float t = 0; t <= seconds; t += Time.deltaTime)
        {
            float k = Ease(Mathf.Clamp01(t / seconds));
            float pull = (show ? k : 1f - k) * Bar;
            if (_barTop) _barTop.rectTransform.anchoredPosition = new Vector2(0f, -pull);
            if (_barBottom) _barBottom.rectTransform.anchoredPosition = new Vector2(0f, pull);
            yield return null;
        }
    }

    /// <summary>
    /// Fades the overlay to black or back over the given seconds; the last set makes the end value
    /// exact even when the loop stops short.
    /// </summary>
    IEnumerator Fade(float from, float to, float seconds)
    {
        for (float t = 0; t < seconds; t += Time.deltaTime)
        {
            if (_fade) _fade.color = new Color(0f, 0f, 0f, Mathf.Lerp(from, to, t / seconds));
            yield return null;
        }
        if (_fade) _fade.color = new Color(0f, 0f, 0f, to);
    }

    // ---------------------------------------------------------------- card

    static readonly Vector2 CardAt = new(64f, 146f);

    /// <summary>Style the title card for a tier.</summary>
    void Style(int tier) => Style(_title, tier);

    /// <summary>Colour and size text by tier: gold at 0, then silver, amber, red and
    /// crimson, larger as the tier climbs.</summary>
    static void Style(TMPro.TMP_Text text, int tier)
    {
        // Tier 0 is gold; 1–3 silver, 4–6 amber, 7–9 red, and 10 or more crimson.
        Color top, bot;
        if (tier == 0) { top = new Color(1f, 0.95f, 0.7f); bot = new Color(1f, 0.62f, 0.18f); }   // gold
        else if (tier <= 3) { top = Color.white; bot = new Color(0.62f, 0.72f, 0.82f); }          // silver
        else if (tier <= 6) { top = new Color(1f, 0.93f, 0.6f); bot = new Color(0.95f, 0.55f, 0.12f); }
        else if (tier <= 9) { top = new Color(1f, 0.75f, 0.4f); bot = new Color(0.85f, 0.2f, 0.08f); }
        else { top = new Color(1f, 0.35f, 0.3f); bot = new Color(0.45f, 0f, 0.02f); }              // crimson

        text.enableVertexGradient = true;
        text.colorGradient = new VertexGradient(top, top, bot, bot);
        // Tier 0 keeps 172; other tiers grow 6 per tier from 118, so tier 1 is 124 and tier 10 is
        // 178.
        text.fontSize = tier == 0 ? 172f : 118f + 6f * tier;
        // Tier 10 and up gets a near-black red outline, the rest a dark brown one.
        text.outlineColor = tier >= 10 ? new Color32(30, 0, 0, 255) : new Color32(70, 34, 6, 255);
    }

    /// <summary>
    /// Sets the three card texts only; visibility comes from ShowCard.
    /// </summary>
    void Title(string title, string sub, string line)
    {
        _title.text = title; _sub.text = sub; _line.text = line;
    }

    /// <summary>
    /// Reveals the title card from t seconds into its take: the title over 0.6 s, scaling from 1.25
    /// to 1, then the subtitle from 0.5 s and the last line from 1.0 s, each over half a second. A
    /// negative t keeps all three at zero alpha.
    /// </summary>
    void ShowCard(float t)
    {
        if (!_card) return;
        _card.alpha = 1f;
        float a = Mathf.Clamp01(t / 0.6f);
        _title.alpha = a;
        _title.transform.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, 1f - (1f - a) * (1f - a));
        _sub.alpha = Mathf.Clamp01((t - 0.5f) / 0.5f);
        _line.alpha = Mathf.Clamp01((t - 1f) / 0.5f);
    }
}
