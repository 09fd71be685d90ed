/*
 * Runs boss and minion brains on the server and decides what hits on them do. Bosses maps each
 * creature to its brain. ServerAdd and ServerAddMinion fill that table, and Update steps every
 * brain, drops the dead or inactive ones and sinks their bodies through Gone. OnHurt scales,
 * rounds and blocks damage by the brain's state, and records whether turrets or players dealt it.
 * Runner steps a stack of nested enumerators: yielding an enumerator runs it first, and yielding a
 * float waits that many seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using FishNet;
using FishNet.Object;
using UnityEngine;

namespace BranoVo;
public class Bosses : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; Of and Entering return null or false while it is unset.
    /// </summary>
    public static Bosses Instance;
    /// <summary>Seconds before the crash, extended by the team's hourglass perks.</summary>
    public static float CrashTime => CrashAfter + Perks.Team(Gear.Hourglass);
    public const float CrashAfter = 240f;
    public static bool GraceUsed;
    public const int Bars = 12;
    /// <summary>The bars left, out of <see cref="Bars"/>, for a health fraction.</summary>
    public static int BarsLeft(float hp01) => Mathf.Clamp(Mathf.CeilToInt(hp01 * Bars - 0.001f), 0, Bars);
    readonly Dictionary<Creature, BossBrain> _brains = new();
    /// <summary>
    /// A field, so each Update snapshot reuses one list.
    /// </summary>
    readonly List<KeyValuePair<Creature, BossBrain>> _brainsScratch = new();
    /// <summary>
    /// Holds every creature added as boss or minion. Removing a brain leaves its entry here; only
    /// LateUpdate prunes destroyed creatures.
    /// </summary>
    internal static readonly HashSet<Creature> Puppets = new();
    public static bool IsPuppet(Creature c) => c && Puppets.Contains(c);
    public IEnumerable<BossBrain> All => _brains.Values;
    void Awake() { Instance = this; }
    public static BossBrain Of(Creature c) => Instance && c && Instance._brains.TryGetValue(c, out var b) ? b : null;
    public void ServerAdd(Creature c, EnemyKind kind, int wave, float hold, Vector3 home,
        float armor = 1f)
    {
        // Any brain already registered for c is replaced. Armor is applied after Init and the hold
        // last.
        var brain = BossBrains.Make(kind);
        brain.Init(c, kind, wave, home);
        brain.Armor = armor;
        _brains[c] = brain;
        Puppets.Add(c);
        // Only the first boss of a run sends the music; Update or ServerClear turns it off again.
        if (!_musicOn)
        {
            _musicOn = true;
            Fx.Send(FxKind.BossMusic, c.transform.position, c.transform.position, 0, 1);
        }
        brain.Hold(hold);
    }
    /// <summary>A minion driven by a brain of its own. Not a boss, so nothing it does is
    /// counted or drawn as one.</summary>
    public void ServerAddMinion(Creature c, BossBrain b, EnemyKind kind, int wave)
    {
        // Cleared before Init, and the minion starts from its current position with no hold.
        b.IsBoss = false;
        b.Init(c, kind, wave, c.transform.position);
        _brains[c] = b;
        Puppets.Add(c);
        b.Hold(0f);
    }
    public void ServerClear()
    {
        if (_musicOn)
        {
            _musicOn = false;
            Fx.Send(FxKind.BossMusic, Vector3.zero, Vector3.zero);
        }
        // Every brain is stopped before the table is dropped. The silence, freed, scramble and
        // darkness state is reset with it.
        foreach (var b in _brains.Values) b.Stop();
        _brains.Clear();
        _silenced.Clear();
        _freed.Clear();
        _scrambled.Clear();
        Dark = false;
        BossFx.Send("dark", null, Vector3.zero, Vector3.zero);
    }
    public void DebugAge(float seconds) { foreach (var b in _brains.Values) b.Age(seconds); }
    /// <summary>A shot or a swung weapon reached a boss: its brain is asked to break off
    /// what it is doing, and a successful break is counted.</summary>
    public void Interrupt(Creature c)
    {
        var b = Of(c);
        if (b != null && b.TryBreak(true)) AutoTest.Count("boss_interrupted");
    }

    readonly Dictionary<int, (float, float)> _silenced = new();  // piece -> since, until
    readonly Dictionary<int, float> _freed = new();              // piece -> when

    /// <summary>Put a piece out of the boss's reach for the time asked. An ongoing silence
    /// keeps its start and is only ever extended. False if the piece was freed less than
    /// three seconds ago.</summary>
    public bool Silence(int pieceId, float seconds)
    {
        // A piece freed under three seconds ago is refused. One never freed has negative infinity
        // here, so it always passes.
        if (Time.time < FreedAt(pieceId) + 3f) return false;
        // A live silence keeps its start; an expired one restarts at now. Silenced at 10 until 15,
        // a 5-second call at 12 gives (10, 17).
        var since = _silenced.TryGetValue(pieceId, out var s) && Time.time < s.Item2
            ? s : (Time.time, 0f);
        _silenced[pieceId] = (since.Item1, Mathf.Max(since.Item2, Time.time + seconds));
        return true;
    }
    public bool IsSilenced(int pieceId) =>
        _silenced.TryGetValue(pieceId, out var s) && Time.time < s.Item2;
    /// <summary>How long the piece has been silenced, zero if it is not.</summary>
    public float SilencedFor(int pieceId) =>
        IsSilenced(pieceId) ? Time.time - _silenced[pieceId].Item1 : 0f;

    /// <summary>When a piece was last freed, negative infinity if it never has been.</summary>
    public float FreedAt(int pieceId) =>
        _freed.TryGetValue(pieceId, out float t) ? t : float.NegativeInfinity;

    /// <summary>The piece's silence ends now, and the moment is remembered.</summary>
    public void Free(int pieceId)
    {
        // Dropping the entry ends the silence at once, and the recorded time blocks Silence for
        // three seconds.
        _silenced.Remove(pieceId);
        _freed[pieceId] = Time.time;
    }

    /// <summary>Scramble a piece for the time asked. Extended, never shortened.</summary>
    public void Scramble(int pieceId, float seconds)
    {
        // An expired end time is in the past, so the max falls to now plus seconds. At 20 with 5
        // asked, an old 12 becomes 25.
        _scrambled[pieceId] = Mathf.Max(
            _scrambled.TryGetValue(pieceId, out float u) ? u : 0f, Time.time + seconds);
    }
    public bool IsScrambled(int pieceId) =>
        _scrambled.TryGetValue(pieceId, out float u) && Time.time < u;
    readonly Dictionary<int, float> _scrambled = new();
    bool _musicOn;
    float _nextAura;
    float _nextPrune;

    /// <summary>Whether a boss is still making its entrance.</summary>
    public static bool Entering(Creature c) => Of(c) is { IsBoss: true, IsLive: false };
    public static bool Dark;
    /// <summary>How far this turret's line reaches: in the dark, a turret more than ten
    /// units from the core reaches half as far.</summary>
    public static float RangeAt(Vector3 turret) =>
        Dark && Siege.Instance && (turret - Siege.Instance.CorePos).Flat().sqrMagnitude > 10f * 10f
            ? 0.5f : 1f;
    public const float LightReach = 10f;
    internal static bool TestKill;

    /// <summary>Decides what a hit on a boss does, and records who did it: returns the
    /// damage actually done.</summary>
    internal static int OnHurt(Creature c, int dmg)
    {
        // Zero or negative damage, and creatures without a brain, pass through unchanged.
        if (dmg <= 0 || Of(c) is not { } b) return dmg;
        // A boss in his entrance takes nothing, by anyone.
        if (b.IsBoss && !b.IsLive && !TestKill)
        {
            AutoTest.Count("boss_hit_in_entrance");
            return 0;
        }
        // Nor while he transforms.
        if (b.IsBoss && b.Transforming && !TestKill) { AutoTest.Count("boss_hit_in_transition"); return 0; }
        // The turret multiplier applies only while Turrets.Firing is set.
        float m = dmg * b.TakeMult * b.Armor * (Turrets.Firing ? b.TurretMult : 1f);
        // Random rounding keeps the average exact: 2.3 becomes 3 with a 30% chance, otherwise 2.
        int d = (int)m + (UnityEngine.Random.value < m - (int)m ? 1 : 0);
        // Before the second phase a hit never kills the body: it is left at one.
        if (b.IsBoss && !b.Phase2 && b.Body && b.Body._hp.Value > 0 && b.Body._hp.Value - d <= 0)
            d = b.Body._hp.Value - 1;
        if (d <= 0) return 0;
        // The hit is credited by whether turrets are firing at that moment. Player hits also reach
        // the brain's PlayerDamage.
        if (Turrets.Firing) b.ByTurrets += d;
        else { b.ByPlayers += d; b.PlayerDamage(d); }
        return d;
    }

    void Update()
    {
        // Only the server runs brains.
        if (!InstanceFinder.IsServerStarted || _brains.Count == 0) return;
        if (FortressPlugin.Frozen)
        {
            // While frozen, brains are not stepped; their creatures are only synced.
            foreach (var c in _brains.Keys) if (c) Siege.Synced(c);
            return;
        }
        // One half-second beat is shared, so all bosses run Aura on the same frames.
        bool beat = Time.time >= _nextAura;
        if (beat) _nextAura = Time.time + 0.5f;
        // Snapshot: brains may be removed while the loop runs.
        _brainsScratch.Clear();
        foreach (var kv in _brains) _brainsScratch.Add(kv);
        foreach (var kv in _brainsScratch)
        {
            var b = kv.Value;
            // A brain goes when its creature is destroyed or at zero hp, or when the siege is no
            // longer active.
            if (!kv.Key || kv.Key._hp.Value <= 0 || !Siege.Instance.ServerActive)
            {
                b.Stop();
                _brains.Remove(kv.Key);
                // Only a body at zero hp is reported, sinks and, for bosses, drops trophies. A
                // live creature removed because the siege ended is left in place.
                if (kv.Key && kv.Key._hp.Value <= 0)
                {
                    if (b.IsBoss)
                    {
                        b.Report(true);
                        b.Died();
                        var pos = kv.Key.transform.position;
                        BossTrophies.ServerDrop(b.Kind, pos, b.Wave);
                        // The final Eye's death brings the crash and the final boss effects.
                        if (b.Kind == EnemyKind.Eye && b.Wave >= 100)
                        {
                            Fx.Send(FxKind.Crash, pos, pos);
                            Fx.Send(FxKind.FinalBoss, pos, pos);
                        }
                    }
                    // Bosses sink over 1.8 seconds, minions over 0.5.
                    StartCoroutine(Gone(kv.Key, b.IsBoss ? 1.8f : 0.5f));
                }
                continue;
            }
            b.Tick();
            if (beat && b.IsBoss) b.Aura();
            if (AutoTest.Running && Time.time >= b.NextTrace)
            {
                b.NextTrace = Time.time + 3f;
                BuildSystem.Log.LogInfo("boss trace " + b.Trace());
            }
        }
        // Minions alone do not keep darkness or music on: both end once no boss remains.
        bool any = false;
        foreach (var b in _brains.Values) if (b.IsBoss) { any = true; break; }
        if (any) return;
        if (Dark) { Dark = false; BossFx.Send("dark", null, Vector3.zero, Vector3.zero); }
        if (_musicOn)
        {
            _musicOn = false;
            Fx.Send(FxKind.BossMusic, Vector3.zero, Vector3.zero);
        }
    }

    /// <summary>A body goes down: it sinks into the ground over the time given, and is
    /// then destroyed if it is still spawned.</summary>
    static System.Collections.IEnumerator Gone(Creature c, float seconds)
    {
        var from = c.transform.position;
        // The sink depth is its height above ground plus 3, never under 3. At y 5 over ground at
        // 1, that is 7.
        var to = from + Vector3.down * Mathf.Max(3, from.y - BossFx.Ground(from) + 3);
        // The loop ends early if the creature is destroyed, and p squared makes the sink start
        // slowly.
        for (float t = 0; t < seconds && c; t += Time.deltaTime)
        {
            float p = t / seconds;
            if (c.Rig) c.Rig.MovePosition(Vector3.Lerp(from, to, p * p));
            Siege.Synced(c);
            yield return null;
        }
        // Only a creature still spawned and not already being destroyed is destroyed, so it is
        // never destroyed twice.
        if (c && c.IsSpawned && !c.IsDestroying)
            c.DestroyItem((byte)DespawnType.Destroy, (byte)DestroyReason.WorldReset);
    }

    void LateUpdate()
    {
        if (Time.time < _nextPrune) return;
        // Pruning runs every three seconds, not every frame.
        _nextPrune = Time.time + 3f;
        Puppets.RemoveWhere(c => !c);
    }
}
/// <summary>
/// Drives a brain's scripted steps, one stack per brain, one step per unwaited Tick.
/// </summary>
class Runner
{
    readonly Stack<IEnumerator> _stack = new();
    float _until;
    public bool Idle => _stack.Count == 0;
    /// <summary>The suspended chain, inner to outer.</summary>
    public string Doing => string.Join(" < ",
        _stack.Select(e => e.GetType().Name.Split('>', StringSplitOptions.None)[0].TrimStart('<')));
    /// <param name="e">The chain to run, or null to leave the runner idle.</param>
    public void Start(IEnumerator e)
    {
        // The old chain is dropped and any pending wait cleared, so the new chain steps on the
        // next Tick.
        _stack.Clear();
        if (e != null) _stack.Push(e);
        _until = 0;
    }
    public void Stop() { _stack.Clear(); }
    public void Tick()
    {
        if (Time.time < _until) return;
        // The cap of 64 steps per Tick stops a chain that never waits from holding up a frame.
        for (int guard = 0; _stack.Count > 0 && guard < 64; guard++)
        {
            var top = _stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e)
            {
                // A brain that throws finishes, rather than taking the server down.
                BuildSystem.Log.LogError("boss brain: " + e);
                _stack.Clear();
                break;
            }
            // The step restarted or stopped the runner: the stack is no longer the one
            // that was stepped, so it is read again rather than popped.
            if (_stack.Count == 0 || _stack.Peek() != top)
            {
                // A restarted chain is stepped again in the same Tick unless a wait is pending.
                if (Time.time < _until) return;
                continue;
            }
            // A finished enumerator is popped, and its outer one resumes in the same Tick.
            if (!more) { _stack.Pop(); continue; }
            if (top.Current is IEnumerator inner)
            {
                // The inner chain runs to its end before the outer one resumes.
                _stack.Push(inner);
                continue;
            }
            // A float starts a wait; any other value, null included, resumes on the next Tick.
            if (top.Current is float f) _until = Time.time + f;
            return;
        }
    }
}
