/*
 * Runs one boss on the server as a chain of coroutines on its Runner. Init measures the body, and
 * Hold plays the entrance and then starts the endless Live loop. Live runs the subclass's Act, or
 * NewMove once after the second form. Tick, called each server update, checks for a break, a lost
 * health bar, the half-health turn and the crash clock, then advances the Runner, the lingering
 * hazards and the sync. Moves are built from shared helpers for motion, poses, warnings and damage
 * shapes. Every placement goes through Put, which also records the recent velocity that later
 * walks and flights start from.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Transporting;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using UnityEngine;
using System;
using FishNet.Object.Synchronizing;
using Random = UnityEngine.Random;

namespace BranoVo;

/// <summary>Boss behaviours as a script: each move is a coroutine that winds up, shows its warning, then damages. One brain runs on the server per live boss and writes the Creature's transform.</summary>
public abstract class BossBrain
{
    /// <summary>
    /// The Creature this brain moves; its _hp value feeds Alive, Hp01 and Report.
    /// </summary>
    public Creature Body;
    public EnemyKind Kind;
    public int Wave;
    /// <summary>
    /// One step per ten waves, clamped to 1..10, set in Init.
    /// </summary>
    public int Tier;
    public int MaxHp;
    public bool Phase2;
    /// <summary>
    /// Time.time at Init, pulled earlier by Age; the crash warning, the crash and CrashIn all count
    /// from it.
    /// </summary>
    protected float Born;
    /// <summary>
    /// How far the pivot sits above the lowest bound at Init, added to ground height wherever the
    /// boss should stand on it.
    /// </summary>
    protected float Foot;
    /// <summary>The larger horizontal half-extent of the body.</summary>
    protected float Reach;
    protected float Height;
    /// <summary>
    /// The point the entrance eases to.
    /// </summary>
    protected Vector3 Home;
    /// <summary>
    /// Makes the thirty-second crash warning fire once.
    /// </summary>
    private bool _warned;
    /// <summary>
    /// Set for the Fall and Sag part of a Reel; while set, the half-health turn waits.
    /// </summary>
    private bool _stunned;
    /// <summary>
    /// Player damage gathered in the current break window, compared with _breakAt in Tick.
    /// </summary>
    private int _breakDealt;
    private int _breakAt;
    /// <summary>
    /// Open break window; PlayerDamage only counts while this is set.
    /// </summary>
    private bool _breakable;
    /// <summary>
    /// Until this time after a break, new windows get an unreachable threshold and no winding
    /// marker, so only a conch can break them.
    /// </summary>
    private float _waryUntil;
    public const float WaryFor = 20f;
    internal float NextTrace;
    /// <summary>
    /// Set once Live starts; Report and the half-health turn both require it.
    /// </summary>
    private bool _live;
    /// <summary>
    /// When set in the second form, Live runs NewMove once and clears it.
    /// </summary>
    internal bool CastNew;
    /// <summary>
    /// Start of the fight proper; Report measures the fight length from here.
    /// </summary>
    private float _liveAt;
    /// <summary>
    /// Damage totals split by source; Report turns them into a player share, e.g. 300 by players
    /// and 700 by turrets gives 30.
    /// </summary>
    internal long ByPlayers;
    internal long ByTurrets;
    /// <summary>
    /// Last health bar count seen; starting at 12, the first Tick sends a marker only if fewer bars
    /// remain.
    /// </summary>
    private int _bars = 12;

    /// <summary>
    /// When false, bars, the half-health turn, the hint announcement and Report are all skipped.
    /// </summary>
    public bool IsBoss = true;
    /// <summary>
    /// Raised to 2.5 while reeling, back to 1 after the sag and at the turn.
    /// </summary>
    public float TakeMult = 1f;
    /// <summary>
    /// Reset to 1 by Interrupted and by Transform.
    /// </summary>
    public float TurretMult = 1f;
    /// <summary>
    /// Divides the health shown in Report and multiplies the break threshold in Warn.
    /// </summary>
    public float Armor = 1f;
    /// <summary>
    /// Every move of this boss runs on this Runner, advanced from Tick.
    /// </summary>
    internal readonly Runner Run = new Runner();

    /// <summary>
    /// Set by TryBreak and cleared at the start of each Warn, so a move can check after its warning
    /// whether it was broken.
    /// </summary>
    protected bool Broken { get; private set; }
    public bool Winding => _breakable;
    protected abstract IEnumerator Act();

    /// <summary>
    /// One-line state dump with position, home, physics mode, health and the current Runner
    /// activity.
    /// </summary>
    internal string Trace() => $"{Kind} at {Pos:F1} (home {Home:F1}), kinematic {(Rig ? Rig.isKinematic.ToString() : "-")}, alive {Alive}, live {_live}, hp {Body._hp.Value}/{MaxHp}, doing {Run.Doing}";

    /// <summary>
    /// Opens a window and breaks it by the conch path, which skips the damage threshold and so also
    /// works while wary.
    /// </summary>
    public void DebugBreak()
    {
        _breakable = true;
        TryBreak(true);
    }

    /// <summary>Drop the remaining hold: a boss spawned away from cover is announced and moving almost at once.</summary>
    internal void Age(float seconds) => Born -= seconds;

    // Shared accessors over the Creature the host stamped.
    protected Transform T => Body.transform;
    protected Rigidbody Rig => Body.Rig;
    public Vector3 Pos => T.position;
    protected static FortressIsland Isle => FortressIsland.Instance;
    protected static Vector3 Center => FortressIsland.Instance.Center;
    protected static Vector3 Core => Siege.Instance.CorePos;
    /// <summary>
    /// False once the body is gone, its health is zero or the siege server stops; every motion loop
    /// checks it so a move ends at once.
    /// </summary>
    protected bool Alive => Body && Body._hp.Value > 0 && Siege.Instance.ServerActive;
    /// <summary>
    /// Health as a fraction, e.g. 450 of 900 gives 0.5, which triggers the turn; a MaxHp of zero or
    /// less reads as full health.
    /// </summary>
    protected float Hp01 => MaxHp <= 0 ? 1 : (float)Body._hp.Value / MaxHp;
    
    /// <summary>
    /// Multiplies step lengths in walks and the clock in Glide and FlyOnto, so a slowed flight
    /// takes longer rather than cutting short.
    /// </summary>
    protected float SlowFactor => Siege.Instance.SlowOf(Body);

    /// <summary>
    /// Flattens the direction, falls back to the current heading when it is near zero, then adds
    /// the model's own turn so the mesh faces the way of travel; Forward undoes that turn.
    /// </summary>
    protected Quaternion Facing(Vector3 dir) => Quaternion.LookRotation(dir.Flat().sqrMagnitude > 1E-4f ? dir.Flat() : Forward.Flat()) * BossLooks.Turn(Kind);
    protected Vector3 Forward => T.rotation * Quaternion.Inverse(BossLooks.Turn(Kind)) * Vector3.forward;

    /// <summary>
    /// Must run before Hold or Tick, since it fills the fields that placement and damage read.
    /// </summary>
    public void Init(Creature c, EnemyKind kind, int wave, Vector3 home)
    {
        Body = c; Kind = kind; Wave = wave;
        // E.g. wave 5 gives 1, wave 37 gives 3, wave 120 gives 10.
        Tier = Mathf.Clamp(wave / 10, 1, 10);
        Home = home;
        // The plugin's recorded maximum when it has one, else the health at this moment.
        MaxHp = FortressPlugin.Instance.MaxHpOf.TryGetValue(c, out int m) ? m : c._hp.Value;
        Born = Time.time;
        // One model moves, and damage comes from the server's math rather than from the model touching something.
        foreach (var r in c.GetComponentsInChildren<Rigidbody>()) r.isKinematic = true;
        // Bounds are taken in the spawn pose; Foot and Reach keep those values for the whole
        // fight.
        var b = BossLooks.WorldBounds(T);
        Foot = T.position.y - b.min.y;
        Reach = Mathf.Max(0.5f, Mathf.Max(b.extents.x, b.extents.z));
        Height = Mathf.Max(0.5f, b.size.y);
    }

    /// <summary>Hold where spawned for a beat so the announcement and its caption land before the first move, then fight.</summary>
    public void Hold(float seconds) => Run.Start(HoldThen(seconds));
    /// <summary>
    /// The entrance time counts against the hold, e.g. a 3-second hold with a 0.8-second entrance
    /// leaves 2.2 seconds handed to the Runner as a wait.
    /// </summary>
    private IEnumerator HoldThen(float seconds)
    {
        float t0 = Time.time;
        yield return Entrance(seconds);
        float left = seconds - (Time.time - t0);
        if (left > 0) yield return left;
        if (IsBoss) Fx.Announce("bossHint" + Kind, 0);
        // Live takes over the Runner once the hold and the hint are done.
        Run.Start(Live());
    }

    /// <summary>True once the hold is over and the boss may attack.</summary>
    public bool IsLive => _live;

    /// <summary>
    /// Never ends on its own; it stops only when the Runner is stopped or restarted with another
    /// move.
    /// </summary>
    private IEnumerator Live()
    {
        if (!_live) _liveAt = Time.time;
        _live = true;
        while (true)
        {
            // The new mechanic plays once, followed by a prowl of one Breath, before normal moves
            // resume.
            if (CastNew && Phase2)
            {
                CastNew = false;
                yield return NewMove();
                yield return Prowl(Breath);
            }
            else yield return Act();
            // A null yield between moves leaves at least one frame between them, even when a move
            // finishes at once.
            yield return null;
        }
    }

    /// <summary>The mechanic the boss earns by reaching its second form.</summary>
    protected virtual IEnumerator NewMove() => Act();

    /// <summary>
    /// Down is true when the boss was beaten and false when it reached the core; it runs only for a
    /// boss that went live.
    /// </summary>
    internal void Report(bool down)
    {
        if (!IsBoss || !_live) return;
        int s = Mathf.RoundToInt(Time.time - _liveAt);
        long hitters = ByPlayers + ByTurrets;
        // Integer percent from long totals, zero when nobody dealt damage.
        int share = hitters > 0 ? (int)(ByPlayers * 100 / hitters) : 0;
        // 100 when beaten, else health lost, e.g. MaxHp 1000 with 250 left gives 75, clamped to
        // 0..100.
        int hpShare = down ? 100 : MaxHp > 0 && Body ? Mathf.Clamp(Mathf.RoundToInt(100f * (MaxHp - Body._hp.Value) / MaxHp), 0, 100) : 0;
        string line = $"Boss fight: {Kind}, wave {Wave}, {PlayerManager.Players.Count} players, {(double)MaxHp / Armor:0} health: {(down ? "down" : "rammed the lighthouse")} after {s} s, "
            + $"{hpShare}% taken (players {ByPlayers}, turrets {ByTurrets}).";
        BuildSystem.Log.LogInfo(line);
        Stats.Journal(line);
        Fx.BossFight(Kind, down, s, share, hpShare);
    }

    /// <summary>
    /// Hook for the turn and a break; the base resets the turret multiplier and subclasses add
    /// their own cleanup.
    /// </summary>
    protected virtual void Interrupted() => TurretMult = 1f;

    /// <summary>Where each boss arrives relative to its spawn point before the fight.</summary>
    public static Vector3 ArrivalOffset(EnemyKind k, Vector3 at, Vector3 center)
    {
        // Away points flat from the island centre to the spawn point and side is at right angles
        // to it; kinds not listed get no offset.
        var away = (at - center).Flat().normalized;
        var side = Vector3.Cross(Vector3.up, away);
        return k switch
        {
            EnemyKind.Warden  => Vector3.down * 7f,
            EnemyKind.Urchin  => Vector3.up * 22f,
            EnemyKind.Angler  => away * 7 + Vector3.down * 10f,
            EnemyKind.Kraken  => Vector3.down * 10f,
            EnemyKind.Stonefish => Vector3.down * 8f,
            EnemyKind.Eye     => Vector3.up * 35f,
            EnemyKind.Koi     => away * 6 + Vector3.down * 9f,
            EnemyKind.Voxel   => Vector3.down * 40f,
            // The steed arrives from deep water, level with its surface.
            EnemyKind.Steed   => away * 30f + Vector3.up * (WaterManager.GetWaterHeight(at + away * 30f) - at.y),
            // A skyfish arrives from the open sea, off to one side and above.
            EnemyKind.Skyfish => away * 45f + side * 12f + Vector3.up * 9f,
            _                 => Vector3.zero
        };
    }

    /// <summary>
    /// A 0.8-second ease-out, 1-(1-k)², so half the time covers three quarters of the way.
    /// </summary>
    protected virtual IEnumerator Entrance(float seconds)
    {
        var from = Pos;
        // Eases from where it spawned to its home point, keeping its rotation.
        var r0 = T.rotation;
        for (float t = 0; t < 0.8f && Alive; t += Time.deltaTime) { var k = t / 0.8f; Put(Vector3.Lerp(from, Home, 1 - (1 - k) * (1 - k)), r0); yield return null; }
        // The loop stops short of k=1, so this places the boss exactly on Home.
        Put(Home, r0);
    }

    /// <summary>
    /// Stops the Runner first, then lets the subclass clean up.
    /// </summary>
    public void Stop() { Run.Stop(); OnStop(); }
    protected virtual void OnStop() { }

    /// <summary>
    /// Default second form: a one-time shout, an effect at the boss, then 1.5 seconds.
    /// </summary>
    protected virtual IEnumerator SecondForm()
    {
        Shout("bossPhase2");
        Send("phase2", Pos, Pos, 0, 0);
        yield return 1.5f;
    }

    /// <summary>True while the boss turns into its second form.</summary>
    public bool Transforming { get; private set; }

    /// <summary>How long the metamorphosis lasts before the second form.</summary>
    protected virtual float TransformSeconds => 0.9f;

    /// <summary>The half-health turn: resets the damage multipliers, shows the change, then plays the second form.</summary>
    private IEnumerator Transform()
    {
        // Closing the window means player damage during the change cannot break anything.
        Transforming = true;
        _breakable = false;
        TakeMult = 1f;
        TurretMult = 1f;
        Send("secondform", Pos, Pos, 0, 0);
        // Waits out the change, ending early if the boss dies.
        for (float t = 0; t < TransformSeconds && Alive; t += Time.deltaTime) yield return null;
        yield return SecondForm();
        Transforming = false;
    }

    /// <summary>Server Update: the clock, the phase switch and the host tick.</summary>
    public virtual void Tick()
    {
        // Enough damage while the window is open breaks it.
        if (_breakable && _breakDealt >= _breakAt) TryBreak(false);

        // Each health bar lost shows above the boss.
        int left = Bosses.BarsLeft(Hp01);
        // A marker goes out only when the count drops and bars remain, e.g. 12 to 11 sends 11;
        // _bars follows the count either way.
        if (IsBoss && left < _bars && left > 0)
            Send("bar", Pos + Vector3.up * (Reach + 0.5f), Pos, left);
        _bars = left;

        // The turn needs the boss to be live and not reeling, so a boss that drops below half
        // while stunned changes on a later Tick.
        if (IsBoss && !Phase2 && Hp01 <= 0.5f && !_stunned && _live)
        {
            Phase2 = true;
            AutoTest.Count("boss_phase2_" + Kind, 1);
            Interrupted();
            // The change and then a fresh Live loop are started on the Runner as one sequence.
            Run.Start(Then(Transform(), Live()));
        }
        // The warning goes out thirty seconds before the crash, once.
        if (Time.time - Born > Bosses.CrashTime - 30 && !_warned) { _warned = true; Fx.Announce("bossCrashSoon", 30); }
        // Crash stops and destroys the boss, so the Runner, hazards and sync are skipped on that
        // Tick.
        if (Time.time - Born > Bosses.CrashTime)
        {
            Crash();
        }
        else
        {
            Run.Tick();
            Hazards();
            Siege.Synced(Body);
        }
    }

    /// <summary>
    /// Runs two coroutines one after the other as a single one.
    /// </summary>
    private static IEnumerator Then(IEnumerator a, IEnumerator b) { yield return a; yield return b; }

    /// <summary>A player hit on a boss counts toward a break.</summary>
    internal void PlayerDamage(int d) { if (_breakable) _breakDealt += d; }

    /// <summary>
    /// The conch path skips only the threshold; a closed window still refuses. A break starts the
    /// wary period and plays Reel followed by a fresh Live.
    /// </summary>
    internal bool TryBreak(bool byConch)
    {
        if (!_breakable || (!byConch && _breakDealt < _breakAt)) return false;
        _breakable = false;
        _waryUntil = Time.time + WaryFor;
        Broken = true;
        AutoTest.Count("boss_broken_" + Kind, 1);
        Interrupted();
        Run.Start(Then(Reel(), Live()));
        return true;
    }

    /// <summary>
    /// Doubled-and-a-half damage covers the fall and a three-second sag; the subclass Recover runs
    /// after the multiplier is back to 1.
    /// </summary>
    protected virtual IEnumerator Reel()
    {
        _stunned = true;
        Fx.Announce("bossBroken", 0);
        Send("broken", Pos + Vector3.up * (Reach + 0.5f), Pos, 3000);
        TakeMult = 2.5f;
        yield return Fall();
        yield return Sag(3);
        TakeMult = 1f;
        _stunned = false;
        yield return Recover();
    }

    /// <summary>
    /// Subclass hooks around the sag; both do nothing here.
    /// </summary>
    protected virtual IEnumerator Fall() { yield break; }
    protected virtual IEnumerator Recover() { yield break; }

    /// <summary>
    /// Seconds the sag spends settling before it holds still.
    /// </summary>
    protected const float Over = 0.3f;

    /// <summary>
    /// Settles to the ground and an upright heading over Over seconds, easing in with k², then
    /// waits out the rest.
    /// </summary>
    protected virtual IEnumerator Sag(float seconds)
    {
        var p0 = Pos;
        // Only a grounded boss drops to ground plus Foot; others settle where they broke.
        var p1 = Grounded ? new Vector3(p0.x, GroundY(p0) + Foot, p0.z) : p0;
        var r0 = T.rotation;
        // Facing flattens the direction, so this heading drops any pitch or roll a pose left.
        var r1 = Facing(Forward);
        float t = 0;
        for (; t < Over && Body; t += Time.deltaTime) { float k = t / Over; Put(Vector3.Lerp(p0, p1, k * k), Quaternion.Slerp(r0, r1, Ease(k))); yield return null; }
        if (Body) Put(p1, r1);
        // E.g. a 3-second sag waits 2.7 seconds after the 0.3-second settle.
        yield return Mathf.Max(0, seconds - t);
    }

    /// <summary>True for a boss that rides the terrain on its paws, so a sag rejoins the ground instead of returning to whatever height it broke at.</summary>
    protected virtual bool Grounded => false;

    /// <summary>How fast the boss just moved, from its recent puts.</summary>
    protected Vector3 Vel => Time.time - _putTime < 0.2f ? _vel : Vector3.zero;

    /// <summary>
    /// Last measured speed, clamped to 40 per second and read through Vel for 0.2 seconds after a
    /// put.
    /// </summary>
    private Vector3 _vel;
    /// <summary>
    /// Starting at -1 makes the first put measure a gap of over 0.2 seconds, so the boss starts at
    /// rest.
    /// </summary>
    private float _putTime = -1;
    private Vector3 _putAt;
    private float _side = 1;
    private BossBody _look;

    /// <summary>Rigidbody when there is one, plain transform otherwise: every boss writes its placement here.</summary>
    protected void Put(Vector3 p, Quaternion r)
    {
        // Only the first put in a frame measures speed; later ones in the same frame just move the
        // reference point.
        float dt = Time.time - _putTime;
        if (dt > 0)
        {
            // E.g. 0.5 m in 0.02 s gives 25 m/s, 1 m gives 50 clamped to 40; a gap of 0.2 s or
            // more counts as standing still.
            _vel = dt < 0.2f ? Vector3.ClampMagnitude((p - _putAt) / dt, 40f) : Vector3.zero;
            _putTime = Time.time;
        }
        _putAt = p;
        // A body with a Rigidbody is moved through MovePosition and MoveRotation, which Init left
        // kinematic.
        if (Rig) { Rig.MovePosition(p); Rig.MoveRotation(r); }
        else T.SetPositionAndRotation(p, r);
    }

    /// <summary>
    /// Keeps the current rotation.
    /// </summary>
    protected void Put(Vector3 p) => Put(p, T.rotation);

    /// <summary>Highest of the level surface and the water at a spot.</summary>
    protected static float GroundY(Vector3 p)
    {
        // Casts from 30 m above down 80 m, so surfaces up to 50 m below the point count; water
        // wins when it is higher.
        float best = WaterManager.GetWaterHeight(p);
        if (Physics.Raycast(new Vector3(p.x, p.y + 30, p.z), Vector3.down, out var hit, 80, GameInfo.LevelLayer)) best = Mathf.Max(best, hit.point.y);
        return best;
    }

    /// <summary>The level surface under a spot, or the water where there is none.</summary>
    protected static float LandY(Vector3 p)
    {
        // Unlike GroundY, water is used only where the cast finds no surface, so a seabed under
        // water reads as the seabed; cliff and shore checks rely on that.
        return Physics.Raycast(new Vector3(p.x, p.y + 30, p.z), Vector3.down, out var hit, 80, GameInfo.LevelLayer) ? hit.point.y : WaterManager.GetWaterHeight(p);
    }

    /// <summary>Lifts a ground point so the lowest bound of the boss rests on it.</summary>
    protected virtual Vector3 Stand(Vector3 p)
    {
        // The BossBody is looked up once and cached, and Unpose is called on it before the bounds
        // are measured.
        var g = new Vector3(p.x, GroundY(p), p.z);
        if (_look || (_look = Body.GetComponent<BossBody>())) _look.Unpose();
        var b = BossLooks.WorldBounds(T);
        float bottom = b.min.y - T.position.y;
        // E.g. bounds reaching 2 m below the pivot give a bottom of -2, so the pivot goes 2 m
        // above the ground.
        return g + Vector3.up * (-bottom);
    }

    /// <summary>
    /// The last working detour and its expiry, so the boss keeps one way round for 0.8 seconds
    /// instead of dithering.
    /// </summary>
    private Vector3 _detourDir;
    private float _detourUntil;

    /// <summary>A way round a wall ahead: keeps the last detour for a moment, else tries turns to either side, nearer ones first.</summary>
    private bool TryDetour(Vector3 dir, out Vector3 move)
    {
        move = default;
        // Reuses the held detour while it is still clear.
        if (Time.time < _detourUntil && _detourDir.sqrMagnitude > 0.01f && WallAhead(_detourDir) == null) { move = _detourDir; return true; }
        for (int i = 0; i < 8; i++)
        {
            // 40, 65, 90, 115 degrees, either way, nearer one first.
            float steer = (i % 2 == 0 ? 1 : -1) * (40 + 25 * (i / 2));
            var d = (Quaternion.Euler(0, steer, 0) * dir).Flat().normalized;
            // Clear of pieces and with no step higher than the boss climbs.
            if (WallAhead(d) == null && Mathf.Abs(LandY(Pos + d * 1.4f) - LandY(Pos)) <= 2.5f) { _detourDir = d; _detourUntil = Time.time + 0.8f; move = d; return true; }
        }
        return false;
    }

    /// <summary>Walks toward a ground point for at most the given seconds, going round walls or trampling them.</summary>
    protected IEnumerator WalkTo(Vector3 goal, float speed, float stopAt, float seconds)
    {
        // Speed carries from the last puts, so a boss already moving keeps its pace.
        float v = Mathf.Min(speed, Vel.Flat().magnitude);
        // The clock advances only at the end of each pass, including passes that trample.
        for (float t = 0; t < seconds && Alive;)
        {
            var to = (goal - Pos).Flat();
            // Reaching stopAt ends the walk early.
            if (to.magnitude <= stopAt) break;
            var dir = to.normalized;
            // The target speed shrinks near the goal, e.g. 0.4 m short of stopAt it is capped at
            // 2.
            v = Mathf.MoveTowards(v, Mathf.Min(speed, 1f + 2.5f * (to.magnitude - stopAt)), 9f * Time.deltaTime);
            var r0 = T.rotation;
            // Turns at up to 220 degrees a second toward the way it walks.
            var fr = Quaternion.RotateTowards(r0, Facing(dir), 220f * Time.deltaTime);
            var wall = WallAhead(dir);
            if (wall != null)
            {
                if (TryDetour(dir, out var via))
                {
                    // Rounds the wall.
                    var next = Pos + via * v * SlowFactor * Time.deltaTime;
                    // A detour step turns faster, at 260 degrees a second, toward the way round.
                    Put(Stand(next), Quaternion.RotateTowards(T.rotation, Facing(via), 260f * Time.deltaTime));
                    yield return null;
                }
                else { Put(Pos, fr); v = 0; yield return Trample(wall.Value); }
            }
            else
            {
                var next = Pos + dir * v * SlowFactor * Time.deltaTime;
                // A drop of more than two and a half metres is a cliff a boss does not walk off.
                if (Mathf.Abs(LandY(next) - LandY(Pos)) > 2.5f) break;
                Put(Stand(next), fr);
                yield return null;
            }
            t += Time.deltaTime;
        }
    }

    /// <summary>
    /// Next time a trample may deal damage, so a blocked boss hits the wall every 0.55 seconds
    /// however many frames it pushes.
    /// </summary>
    private float _nextTrample;
    /// <summary>Damages the piece in the way, at most once every 0.55 seconds.</summary>
    private IEnumerator Trample(PieceState wall)
    {
        if (Time.time >= _nextTrample)
        {
            _nextTrample = Time.time + 0.55f;
            // The piece takes wave-scaled damage with the late ramp.
            BuildSystem.Instance.ServerDamagePiece(wall.Id, ScaledPiece(55f));
            Send("stomp", wall.Pos, wall.Pos, 0, 0);
        }
        yield return null;
    }

    /// <summary>The wall or turret just ahead of the boss in a direction, if any.</summary>
    protected PieceState? WallAhead(Vector3 dir)
    {
        // Probes a flat point just past the body's edge; the first wall (default type) or turret
        // within 1.6 m of it, in list order, is returned.
        var probe = Pos.Flat() + dir * (Reach * 0.8f + 0.8f);
        foreach (var p in BuildSystem.Instance.ServerPieces)
            if ((p.Type == default || Catalog.IsTurret(p.Type)) && (p.Pos.Flat() - probe).sqrMagnitude < 1.6f * 1.6f) return p;
        return null;
    }

    /// <summary>An arc from where the boss stands to a point, peaking at the given height.</summary>
    protected IEnumerator Leap(Vector3 to, float height, float seconds, bool face = true)
    {
        var from = Pos;
        var r0 = T.rotation;
        var r1 = face && (to - from).Flat().sqrMagnitude > 0.01f ? Facing(to - from) : r0;
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime)
        {
            float k = t / seconds;
            // A lerp plus a parabola 4k(1-k) that peaks at the given height at the midpoint, e.g.
            // height 5 lifts 3.75 at a quarter; the turn is done by a third of the way.
            Put(Vector3.Lerp(from, to, k) + Vector3.up * height * 4f * k * (1 - k), Quaternion.Slerp(r0, r1, Mathf.Clamp01(k * 3f)));
            yield return null;
        }
        // Ends exactly on the target.
        Put(to, r1);
    }

    /// <summary>Flies to a point at a speed: a smooth curve, or an accelerating dive.</summary>
    protected IEnumerator Glide(Vector3 to, float speed, float bank = 0f, bool dive = false)
    {
        // Duration from distance over speed, with speed floored at 0.1; the plain case is a curve
        // that arrives at rest.
        float seconds = (to - Pos).magnitude / Mathf.Max(0.1f, speed);
        if (!dive) { yield return FlyOnto(to, seconds, Vector3.zero, bank); yield break; }
        var from = Pos;
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime * SlowFactor)
        {
            float k = t / seconds;
            // k(0.4+0.6k) starts at 0.4 of the average speed and ends at 1.6, an accelerating
            // dive.
            Put(Vector3.Lerp(from, to, k * (0.4f + 0.6f * k)), Quaternion.RotateTowards(T.rotation, (to - from).Flat().sqrMagnitude > 0.01f ? Facing(to - from) : T.rotation, 240f * Time.deltaTime));
            yield return null;
        }
        Put(to);
    }

    /// <summary>A curve from the current motion to a point reached with the given velocity, kept above the ground.</summary>
    protected IEnumerator FlyOnto(Vector3 to, float seconds, Vector3 v1, float bank = 0f)
    {
        var from = Pos;
        // Tangents for a cubic Hermite curve: the current velocity and the arrival velocity, each
        // scaled by the duration.
        var m0 = Vel * seconds;
        var m1 = v1 * seconds;
        // A flight under 0.02 seconds just snaps to the target.
        if (seconds < 0.02f) { Put(to); yield break; }
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime * SlowFactor)
        {
            float k = t / seconds, k2 = k * k, k3 = k2 * k;
            // Hermite blend of the ends and tangents; heading below is its derivative, used only
            // for facing.
            var p = (2 * k3 - 3 * k2 + 1) * from + (k3 - 2 * k2 + k) * m0 + (3 * k2 - 2 * k3) * to + (k3 - k2) * m1;
            var heading = (6 * k2 - 6 * k) * (from - to) + (3 * k2 - 4 * k + 1) * m0 + (3 * k2 - 2 * k) * m1;
            // The floor is the lowest of both end heights and ground clearance, e.g. ends at 10
            // and 4 over ground 0 with Foot 1 give 1.5, so a dip below that is lifted.
            float floor = Mathf.Min(from.y, to.y, GroundY(p) + Foot + 0.5f);
            if (p.y < floor) p.y = floor;
            // The bank rolls the boss about its forward axis on top of the heading.
            Put(p, heading.Flat().sqrMagnitude > 0.01f ? Quaternion.RotateTowards(T.rotation, Facing(heading) * Quaternion.Euler(0, 0, bank), 240f * Time.deltaTime) : T.rotation);
            yield return null;
        }
        Put(to);
    }

    /// <summary>
    /// Turns in place with a smoothstep over the given time.
    /// </summary>
    protected IEnumerator Turn(Vector3 toward, float seconds)
    {
        var r0 = T.rotation;
        var r1 = Facing(toward - Pos);
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime) { Put(Pos, Quaternion.Slerp(r0, r1, Ease(t / seconds))); yield return null; }
        Put(Pos, r1);
    }

    /// <summary>
    /// Smoothstep: 0.5 stays 0.5, 0.25 becomes about 0.156.
    /// </summary>
    protected static float Ease(float k) => k * k * (3 - 2 * k);

    /// <summary>A wind-up curve: gathers toward 1 with a slight tremble, then snaps past 0 in the last burst.</summary>
    protected static float Windup(float k, float seconds, float burst = 0.12f)
    {
        // The release fraction, e.g. 1.2 seconds with a 0.12 burst gives 0.9, so the last tenth
        // swings from 1 to -0.3 along s².
        float release = 1 - Mathf.Clamp01(burst / Mathf.Max(0.2f, seconds));
        if (k >= release)
        {
            float s = (k - release) / Mathf.Max(1E-4f, 1 - release);
            return Mathf.Lerp(1f, -0.3f, s * s);
        }
        // Gather eases out to full by halfway and carries 0.85; settle ramps over the second half
        // and carries 0.15, so the curve reaches 1 plus a tremble of up to 0.03.
        float g = k / release;
        float settle = Mathf.Clamp01(g * 2 - 1);
        float gather = 1 - Mathf.Pow(1 - Mathf.Min(1, g * 2), 3);
        return 0.85f * gather + 0.15f * Ease(settle) + 0.03f * settle * Mathf.Sin(k * seconds * 45f);
    }

    /// <summary>
    /// A damped swing from the start value; at k=1 the cosine is zero so it ends at 0, and at k=0.4
    /// it overshoots to about -0.135 of the start.
    /// </summary>
    protected static float Spring(float from, float k) => from * Mathf.Exp(-5f * k) * Mathf.Cos(k * 2.5f * Mathf.PI);

    /// <summary>A pose that rears back, moves away from and rises over a point, scaled by the amount given, while turning toward it.</summary>
    protected System.Action<float, float> Lean(Vector3 at, float rear, float back = 0f, float rise = 0f)
    {
        // The start pose is captured now, so every call of the returned action poses relative to
        // where the boss stood when Lean was made.
        var p0 = Pos;
        var away = (p0 - at).Flat();
        away = away.sqrMagnitude > 0.01f ? away.normalized : -Forward.Flat().normalized;
        var r0 = T.rotation;
        var r1 = (at - p0).Flat().sqrMagnitude > 0.01f ? Facing(at - p0) : Facing(Forward);
        // A negative amount moves toward the point instead of away, but rise applies only to
        // positive amounts; rear pitches by rear times the amount in degrees.
        return (x, turned) => Put(p0 + away * (back * x) + Vector3.up * (rise * Mathf.Max(0, x)), Quaternion.Slerp(r0, r1, turned) * Quaternion.Euler(-rear * x, 0, 0));
    }

    /// <summary>
    /// The turn toward the point is done within the first quarter of the wind-up.
    /// </summary>
    protected static System.Action<float> Coil(System.Action<float, float> lean, float seconds, float burst = 0.12f)
        => k => lean(Windup(k, seconds, burst), Ease(Mathf.Min(1, k * 4)));

    /// <summary>
    /// Holds a -0.3 lunge for the hold time, springs back toward 0, and ends on the rest pose if
    /// the boss is alive.
    /// </summary>
    protected IEnumerator Recoil(System.Action<float, float> lean, float seconds = 0.5f, float hold = 0.1f)
    {
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime)
        {
            lean(t < hold ? -0.3f : Spring(-0.3f, (t - hold) / Mathf.Max(0.05f, seconds - hold)), 1);
            yield return null;
        }
        if (Alive) lean(0, 1);
    }

    /// <summary>
    /// Runs a pose by fraction each frame without checking Alive; the last call comes just short of
    /// 1.
    /// </summary>
    protected static IEnumerator Posed(float seconds, System.Action<float> pose)
    {
        for (float t = 0; t < seconds; t += Time.deltaTime) { pose(t / seconds); yield return null; }
    }

    /// <summary>
    /// By default circles the nearest standing turret within 34 m, or the heart of the defence, at
    /// 1.4 m/s for at most 4 m of arc.
    /// </summary>
    protected virtual IEnumerator Prowl(float seconds) => Sidestep(seconds, TowerPoint(34f), 1.4f, 4f);

    /// <summary>Circles a point for a while, alternating sides, facing it as it goes.</summary>
    protected IEnumerator Sidestep(float seconds, Vector3 at, float speed, float most, float stutter = 0f, System.Action<Vector3, Quaternion> put = null)
    {
        // A caller may route placement elsewhere; by default it goes through Put.
        put = put ?? Put;
        var p0 = Pos;
        var off = (p0 - at).Flat();
        float dist = off.magnitude;
        float span = 0;
        // The side flips on every call, so successive prowls alternate.
        _side = -_side;
        if (dist > 0.5f)
            for (int i = 0; i < 4 && span == 0; i++)
            {
                // Tries the full arc this side, then the other, then half arcs; e.g. most 4, speed
                // 1.4, 2 seconds, radius 10 gives 2.8 m, or 0.28 radians.
                float tryAngle = (i % 2 == 0 ? _side : -_side) * Mathf.Min(most * (i < 2 ? 1 : 0.5f), speed * seconds) / dist;
                if (Clear(at, off, tryAngle)) span = tryAngle;
            }
        // With no clear arc, or closer than 0.5 m, span stays 0 and the boss only turns and bobs
        // in place.
        for (float t = 0; t < seconds && Alive; t += Time.deltaTime)
        {
            // A stutter step holds the arc in jumps of that length.
            float held = stutter > 0 ? Mathf.Floor(t / stutter) * stutter : t;
            // The arc is eased over the first three quarters of the time, then held.
            var p = at + Quaternion.Euler(0, -span * Mathf.Rad2Deg * Ease(Mathf.Min(1, held / (seconds * 0.75f))), 0) * off;
            // Grounded bosses stand on the land; others bob up to 0.3 m, with the bob fading out
            // at both ends.
            p = Grounded ? Stand(new Vector3(p.x, p0.y, p.z)) : new Vector3(p.x, p0.y + 0.3f * Mathf.Sin(t * 2.4f) * Mathf.Sin(Mathf.PI * t / seconds), p.z);
            // Turns toward the centre with frame-rate independent smoothing.
            put(p, Quaternion.Slerp(T.rotation, Facing(at - p), 1 - Mathf.Exp(-6f * Time.deltaTime)));
            yield return null;
        }
    }

    /// <summary>Whether a grounded boss can circle the given angle without meeting a wall, a cliff or the water.</summary>
    private bool Clear(Vector3 at, Vector3 off, float span)
    {
        // Only grounded bosses are checked; anything else may circle freely.
        if (!Grounded) return true;
        float body = Reach * 0.7f + 0.4f;
        float lastY = LandY(Pos);
        for (int i = 1; i <= 5; i++)
        {
            var p = at + Quaternion.Euler(0, -span * Mathf.Rad2Deg * i / 5f, 0) * off;
            foreach (var piece in Pieces)
                if ((piece.Type == default || Catalog.IsTurret(piece.Type)) && (piece.Pos - p).Flat().sqrMagnitude < body * body && (piece.Pos - Pos).Flat().sqrMagnitude >= body * body) return false;
            float y = LandY(p);
            // Fails beyond 29 m from the centre, on a step over 2 m between samples, or where land
            // lies within 0.2 m of the water.
            if ((p - Center).Flat().magnitude > 29f || Mathf.Abs(y - lastY) > 2f || y < WaterManager.GetWaterHeight(p) + 0.2f) return false;
            lastY = y;
        }
        return true;
    }

    /// <summary>Shows a warning shape for the given time; a breakable one opens a window in which enough player damage breaks the move.</summary>
    protected IEnumerator Warn(string shape, Vector3 a, Vector3 b, float size, float seconds, bool breakable = false, float breakShare = 0.5f, int extra = 0, System.Action<float> during = null)
    {
        // Clearing this first stops a break from an earlier move counting for this one.
        Broken = false;
        WarnOnly(shape, a, b, size, seconds, extra);
        if (breakable)
        {
            _breakable = true;
            _breakDealt = 0;
            bool wary = Time.time < _waryUntil;
            // Threshold is PlayerDps times living players (at least 1), seconds, breakShare and
            // Armor, e.g. wave 10, two players, 2 seconds, half share: 55·2·2·0.5 = 110.
            _breakAt = wary ? int.MaxValue : Mathf.Max(1, Mathf.RoundToInt(PlayerDps(Wave) * Mathf.Max(1, PlayerManager.AlivePlayers.Count) * seconds * breakShare * Armor));
            if (!wary) Send("winding", Pos + Vector3.up * (Reach + 0.3f), Pos, Mathf.RoundToInt(seconds * 1000f));
        }
        // Without a callback the whole warning is one wait; with one, it gets the fraction each
        // frame.
        if (during == null) yield return seconds;
        else
            for (float t = 0; t < seconds; t += Time.deltaTime) { during(t / seconds); yield return null; }
        // The window closes when the warning ends; Tick checks the threshold while it is open.
        _breakable = false;
    }

    /// <summary>
    /// Packs the shape: milliseconds in arg, size in hundredths plus extra times 100000, e.g. size
    /// 3.5 with extra 2 gives 200350.
    /// </summary>
    protected void WarnOnly(string shape, Vector3 a, Vector3 b, float size, float seconds, int extra = 0)
        => Send("w." + shape, a, b, Mathf.RoundToInt(seconds * 1000f), Mathf.RoundToInt(size * 100f) + extra * 100000);

    /// <summary>The damage per second one player is expected to deal at a wave.</summary>
    public static float PlayerDps(int wave)
    {
        // Tier is wave over ten, at least 1, and the exponent grows with its log; wave 20 gives
        // about 55·2.145 ≈ 118.
        float tier = Mathf.Max(1f, wave / 10f);
        return 55f * Mathf.Pow(tier, 0.89f + 0.305f * Mathf.Log(tier));
    }

    /// <summary>
    /// Six percent more per wave after the first, e.g. base 50 at wave 11 gives 80, never below 1.
    /// </summary>
    protected int Scaled(float baseDmg) => Mathf.Max(1, Mathf.RoundToInt(baseDmg * (1 + 0.06f * (Wave - 1))));
    /// <summary>
    /// Piece damage also takes the late ramp on top of the wave scaling.
    /// </summary>
    protected int ScaledPiece(float baseDmg) => Mathf.Max(1, Mathf.RoundToInt(Scaled(baseDmg) * Siege.Late(Wave)));

    protected static IEnumerable<PieceState> Pieces => BuildSystem.Instance.ServerPieces;

    /// <summary>All three hits in one place, scaled by wave and the late ramp. Returns how many pieces were hit.</summary>
    protected int Hit(System.Func<Vector3, bool> inside, float pieceDmg, float playerDmg, float coreDmg, Vector3 from, float knock = 6f)
    {
        // Matching pieces are listed first so damage cannot change the collection mid-loop; the
        // core is hit when the shape covers its position.
        int got = 0;
        if (pieceDmg > 0) foreach (var p in Pieces.Where(p => inside(p.Pos)).ToList()) { BuildSystem.Instance.ServerDamagePiece(p.Id, ScaledPiece(pieceDmg)); got++; }
        if (coreDmg > 0 && inside(Core)) Siege.Instance.DamageCore(Scaled(coreDmg));
        if (playerDmg > 0) HurtPlayers(inside, Scaled(playerDmg), from, knock);
        return got;
    }

    /// <summary>
    /// Player damage is capped at 80, with knockback away from the source plus half as much upward,
    /// or world forward when standing on the source.
    /// </summary>
    protected static void HurtPlayers(System.Func<Vector3, bool> inside, int dmg, Vector3 from, float knock)
    {
        foreach (var pl in Targets.ToList())
        {
            if (!inside(pl.Transform.position)) continue;
            var d = (pl.Transform.position - from).Flat();
            Siege.HurtPlayer(pl, Mathf.Min(80, dmg), (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward) * knock + Vector3.up * knock * 0.5f);
        }
    }

    /// <summary>Living players, or none while AutoTest ignores players.</summary>
    protected static IEnumerable<Player> Targets
        => AutoTest.IgnorePlayers ? Enumerable.Empty<Player>() : PlayerManager.AlivePlayers.Where(p => p && p.Transform);

    /// <summary>
    /// Flat tests, so height never takes a target out of a shape.
    /// </summary>
    protected static System.Func<Vector3, bool> Circle(Vector3 c, float r) => p => (p - c).Flat().sqrMagnitude <= r * r;

    protected static System.Func<Vector3, bool> Lane(Vector3 a, Vector3 b, float width)
    {
        var d = (b - a).Flat(); float len = d.magnitude;
        var dir = len > 0.01f ? d / len : Vector3.forward;
        // Half a metre of slack past each end; the width is the full width, compared against its
        // half squared.
        return p => { var q = (p - a).Flat(); float t = Vector3.Dot(q, dir); return t >= -0.5f && t <= len + 0.5f && (q - dir * t).sqrMagnitude <= width * width * 0.25f; };
    }

    protected static System.Func<Vector3, bool> Cone(Vector3 apex, Vector3 dir, float range, float halfAngle)
    {
        var unit = dir.Flat().normalized;
        // The half angle is in degrees, measured on the flat.
        return p => { var q = (p - apex).Flat(); return q.sqrMagnitude <= range * range && Vector3.Angle(unit, q) <= halfAngle; };
    }

    /// <summary>Hit-once by id: sweeps call this every tick and a stored piece reference rots once it is destroyed, so the set is seeded with ids.</summary>
    protected void HitOnce(HashSet<int> done, HashSet<Player> hurt, System.Func<Vector3, bool> inside, float pieceDmg, float playerDmg, float coreDmg, Vector3 from, float knock = 6f)
    {
        // Piece ids and the hurt set carry across ticks, so a sweep damages each piece and player
        // once however many frames it covers them.
        if (pieceDmg > 0) foreach (var p in Pieces.Where(p => !done.Contains(p.Id) && inside(p.Pos)).ToList()) { done.Add(p.Id); BuildSystem.Instance.ServerDamagePiece(p.Id, ScaledPiece(pieceDmg)); }
        // The core is hit once per sweep, marked by the id -1.
        if (coreDmg > 0 && !done.Contains(-1) && inside(Core)) { done.Add(-1); Siege.Instance.DamageCore(Scaled(coreDmg)); }
        foreach (var pl in Targets.ToList())
        {
            if (playerDmg <= 0 || hurt.Contains(pl) || !inside(pl.Transform.position)) continue;
            hurt.Add(pl);
            var d = (pl.Transform.position - from).Flat();
            Siege.HurtPlayer(pl, Mathf.Min(80, Scaled(playerDmg)), (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward) * knock + Vector3.up * knock * 0.5f);
        }
    }

    /// <summary>A choice between options by weight, never the same one twice running when another is available.</summary>
    protected int Pick(params float[] w)
    {
        // The last choice drops out of the total and the walk whenever more than one weight is
        // positive; negative weights count as zero.
        float total = 0;
        for (int i = 0; i < w.Length; i++) if (i != _lastPick || w.Count(x => x > 0) <= 1) total += Mathf.Max(0, w[i]);
        // E.g. weights 3, 1, 2 with 0 last gives a total of 3; r up to 1 picks 1, above picks 2.
        float r = Random.value * total;
        for (int i = 0; i < w.Length; i++)
        {
            if (i == _lastPick && w.Count(x => x > 0) > 1) continue;
            if (w[i] <= 0) continue;
            r -= w[i];
            if (r <= 0) return _lastPick = i;
        }
        // Covers rounding past the end; with no positive weight it returns -1.
        return _lastPick = Array.FindLastIndex(w, x => x > 0);
    }
    /// <summary>
    /// Starting at -1 excludes nothing on the first pick.
    /// </summary>
    private int _lastPick = -1;

    /// <summary>The pause between moves: shorter at higher tiers and in the second form.</summary>
    protected float Breath => Mathf.Lerp(3.2f, 1.6f, (Tier - 1) / 9f) * (Phase2 ? 0.7f : 1);

    /// <summary>A point along a line from <i>a</i> that stays inside the island's edge, so a charge ends on land.</summary>
    protected static Vector3 Across(Vector3 a, Vector3 dir, float max, float edge = 27f)
    {
        // Solves the line against a circle of radius edge round the centre; -along + √disc is the
        // forward exit distance.
        dir = dir.Flat().normalized;
        var o = (a - Center).Flat();
        float along = Vector3.Dot(o, dir);
        float disc = along * along - (o.sqrMagnitude - edge * edge);
        float end = disc > 0 ? -along + Mathf.Sqrt(disc) : max;
        // The distance is clamped to 6..max, and max is used when the line misses the circle, e.g.
        // from the centre with edge 27 and max 40 it stops at 27.
        var p = a + dir * Mathf.Clamp(end, 6f, max);
        p.y = GroundY(p);
        return p;
    }

    /// <summary>A patch of land a few paces from <i>near</i>, for a creature that rests between bouts rather than going back to its spawn point.</summary>
    protected static Vector3 SpotNear(Vector3 near, float min, float max)
    {
        // Up to twelve random tries in the ring round near, rejecting points beyond 25 m of the
        // centre or land within 0.3 m of the water.
        for (int i = 0; i < 12; i++)
        {
            var at = near + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(min, max);
            if ((at - Center).Flat().magnitude > 25f || LandY(at) <= WaterManager.GetWaterHeight(at) + 0.3f) continue;
            at.y = LandY(at);
            return at;
        }
        // With no try landing, falls back to a point 30 percent of the way toward the centre.
        var fallback = Vector3.Lerp(near, Center, 0.3f);
        fallback.y = GroundY(fallback);
        return fallback;
    }

    /// <summary>
    /// A creature not found in the enemy registry reads as a Runner.
    /// </summary>
    protected static EnemyKind KindOf(Creature c) => Enemies.Instance.TryGet(c, out var t) ? t.Kind : EnemyKind.Runner;

    /// <summary>
    /// Highest score wins, ties keep the first; null when nothing matches.
    /// </summary>
    protected static PieceState? Best(System.Func<PieceState, bool> where, System.Func<PieceState, float> score)
    {
        PieceState? best = null; float bestScore = float.MinValue;
        foreach (var p in Pieces) { if (!where(p)) continue; float s = score(p); if (s > bestScore) { bestScore = s; best = p; } }
        return best;
    }

    /// <summary>
    /// Scores by negative squared distance, so the nearest in range wins.
    /// </summary>
    protected PieceState? NearestPiece(float range, System.Func<PieceState, bool> where = null)
        => Best(p => (where == null || where(p)) && (p.Pos - Pos).Flat().magnitude <= range, p => -(p.Pos - Pos).Flat().sqrMagnitude);

    protected IEnumerable<PieceState> TurretsNear(float range)
        => Pieces.Where(p => Catalog.IsTurret(p.Type) && (p.Pos - Pos).Flat().magnitude <= range);

    /// <summary>The nearest standing turret within range, or the heart of the defence when there is none.</summary>
    protected Vector3 TowerPoint(float range = 32)
    {
        // A default PieceState, with Id 0, stands for none found and sends the boss to Heart;
        // turrets with no health are skipped.
        PieceState nearest = default;
        float best = float.MaxValue;
        foreach (var p in Pieces)
        {
            if (!Catalog.IsTurret(p.Type) || p.Hp <= 0) continue;
            float d = (p.Pos - Pos).Flat().sqrMagnitude;
            if (d > range * range || d >= best) continue;
            best = d;
            nearest = p;
        }
        return nearest.Id == 0 ? Heart() : nearest.Pos;
    }

    /// <summary>A random living player within range of a point, or null.</summary>
    protected static Player SomePlayer(Vector3 near, float range) => Targets.Where(p => (p.Transform.position - near).Flat().magnitude <= range).OrderBy(_ => Random.value).FirstOrDefault();

    /// <summary>Usually the turret nearest the core, weighing in its distance from the boss; otherwise the core itself.</summary>
    protected Vector3 Heart() => Best(p => Catalog.IsTurret(p.Type), p => -(p.Pos - Pos).Flat().sqrMagnitude * 0.3f - (p.Pos - Core).Flat().sqrMagnitude) is PieceState t && Random.value < 0.7f ? t.Pos : Core;

    /// <summary>The water direction of a gap of the island.</summary>
    protected static Vector3 GapDir(int gap)
    {
        // Wraps any index into 0..2, negatives too, e.g. -1 gives 2; the stored angle is in
        // degrees, with x from cosine and z from sine.
        float a = FortressIsland.GapAngles[((gap % 3) + 3) % 3] * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
    }
    /// <summary>Which gap of the island a place lies toward.</summary>
    protected static int NearestGap(Vector3 p)
    {
        // Picks the gap whose direction makes the smallest angle with the place as seen from the
        // centre.
        var d = (p - Center).Flat();
        int at = 0;
        float nearest = 999;
        for (int g = 0; g < 3; g++) { float a = Vector3.Angle(d, GapDir(g)); if (a < nearest) { nearest = a; at = g; } }
        return at;
    }

    /// <summary>A patch that keeps hurting players and pieces after the move.</summary>
    private readonly List<(Vector3 at, float r, float until, int playerDmg, int pieceDmg)> _hazards = new();
    /// <summary>
    /// Stores the expiry as an absolute time; player damage is used as given, piece damage gets the
    /// late ramp when applied.
    /// </summary>
    protected void Hazard(Vector3 at, float r, float seconds, int playerDmg, int pieceDmg = 0)
        => _hazards.Add((at, r, Time.time + seconds, playerDmg, pieceDmg));

    /// <summary>
    /// Hazards deal damage every half second, not every frame.
    /// </summary>
    private float _nextHazard;
    private void Hazards()
    {
        if (_hazards.Count == 0 || Time.time < _nextHazard) return;
        _nextHazard = Time.time + 0.5f;
        // Expired patches are removed before damage, so a patch never hits after its time.
        _hazards.RemoveAll(h => Time.time > h.until);
        foreach (var h in _hazards)
        {
            if (h.pieceDmg > 0)
                foreach (var p in Pieces.Where(p => ((p.Pos - h.at).Flat()).sqrMagnitude <= h.r * h.r).ToList()) BuildSystem.Instance.ServerDamagePiece(p.Id, Mathf.RoundToInt(h.pieceDmg * Siege.Late(Wave)));
            if (h.playerDmg > 0)
                foreach (var pl in Targets.ToList()) if (((pl.Transform.position - h.at).Flat()).sqrMagnitude <= h.r * h.r && Mathf.Abs(pl.Transform.position.y - h.at.y) < 3f) Siege.HurtPlayer(pl, h.playerDmg, Vector3.up);
        }
    }

    /// <summary>A lesser creature the boss calls up, registered as a minion of the given brain.</summary>
    protected Creature Summon(EnemyKind kind, Vector3 at, BossBrain brain, float hpShare)
    {
        // Health is base health times the wave multiplier times the share, at least 1; the summon
        // faces the core.
        int hp = Mathf.Max(1, Mathf.RoundToInt(EnemyCatalog.Of(kind).BaseHp * FortressPlugin.Instance.WaveHpMult * hpShare));
        var m = FortressPlugin.Instance.ServerSpawnPuppet(kind, at, Quaternion.LookRotation((Core - at).Flat().sqrMagnitude > 0.01f ? (Core - at).Flat() : Vector3.forward), hp);
        // Registered only when the spawn returned a creature, and that result is returned either
        // way.
        if (m) Bosses.Instance.ServerAddMinion(m, brain, kind, Wave);
        return m;
    }

    /// <summary>
    /// Effects are sent against this boss's body.
    /// </summary>
    protected void Send(string key, Vector3 a, Vector3 b, int arg = 0, int who = 0) => BossFx.Send(key, Body, a, b, arg, who);

    /// <summary>Announced once per boss, unless <i>always</i> is set.</summary>
    protected void Shout(string key, bool always = false) { if (_shouted.Add(key) || always) Fx.Announce(key, 0); }
    /// <summary>
    /// Keys already announced; Add returns false on a repeat, which silences it.
    /// </summary>
    private readonly HashSet<string> _shouted = new();

    /// <summary>Contact damage around a boss on the ground: to the pieces under it and to the core when close.</summary>
    public void Aura()
    {
        // No contact damage more than 2.5 m above standing height.
        if (Pos.y - GroundY(Pos) > Foot + 2.5f) return;
        float r = Reach + 0.6f;
        // Pieces within Reach + 0.6 take half of (15 + wave) with the late ramp, e.g. 22 or so at
        // wave 30 before the ramp.
        BuildSystem.Instance.ServerDamageArea(Pos, r, Mathf.RoundToInt((15 + Wave) * 0.5f * Siege.Late(Wave)));
        // The core takes half of (20 + wave) when within 2 m beyond that radius, e.g. 25 at wave
        // 30.
        if ((Core - Pos).Flat().magnitude < r + 2f) Siege.Instance.DamageCore(Mathf.RoundToInt((20 + Wave) * 0.5f));
    }

    /// <summary>Time is up: the boss smashes the core, halved once per run by the hourglass, and leaves.</summary>
    private void Crash()
    {
        // The final Eye at wave 100 or later is never forgiven.
        bool final = Kind == EnemyKind.Eye && Wave >= 100;
        // Forgiveness needs the once-per-run grace unused and the team holding the Hourglass
        // legend.
        bool forgiven = !final && !Bosses.GraceUsed && Perks.TeamLegend(Gear.Hourglass);
        if (forgiven)
        {
            Bosses.GraceUsed = true;
            Perks.Proc(Gear.Hourglass, Core + Vector3.up * 4f);
        }
        Siege.Instance.SmashCore(forgiven ? 0.5f : 1f);
        Fx.Send(FxKind.Crash, Core + Vector3.up * 2f, Core + Vector3.up * 2f, 0, 0, 0, null);
        Fx.Announce(forgiven ? "bossCrashForgiven" : final ? "finalBossCrash" : "bossCrashed", 0);
        // Report runs before Stop and the destroy, while the body can still be read for the health
        // share.
        Report(false);
        AutoTest.Count("boss_crashed", 1);
        Stop();
        Body.DestroyItem(0, 255);
    }

    /// <summary>
    /// Sends the death effect sized by Reach in hundredths; subclasses add their own handling.
    /// </summary>
    public virtual void Died()
    {
        Send("died", Pos, Pos, Mathf.RoundToInt(Reach * 100f));
        AutoTest.Count("boss_died_" + Kind, 1);
    }

    /// <summary>Seconds left before the boss crashes into the core, at least one.</summary>
    public float CrashIn => Mathf.Max(1f, Born + Bosses.CrashTime - Time.time);

}
