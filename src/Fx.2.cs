/*
 * Collects visual and audio effect events on the server and delivers them to every client, where
 * each one is played locally. Queue, Send, Announce and BossFight add to a static pending list
 * only while the server is started; Update flushes that list as one reliable FxBatch broadcast
 * each frame, or Queue flushes it early once it holds 256 events. On each client, Update registers
 * a batch handler once per NetworkManager, and Play dispatches each event by kind: to chat
 * messages, to other systems, or to local coroutines that animate pooled cubes and spheres. Sounds
 * go through MayPlay, whose static state limits how often clips may start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BranoVo;

// Server-side effect queue, flushed to every client as one batch per frame.
public class Fx : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened instance is the one other code reaches.
    /// </summary>
    private static Fx _instance;
    /// <summary>
    /// The NetworkManager that already has the batch handler; if a different manager appears,
    /// Update registers the handler on it as well.
    /// </summary>
    private NetworkManager _registeredOn;
    /// <summary>
    /// All ten materials are created together in Play on the first visual event, and a missing
    /// _tracer is the signal that none exist yet.
    /// </summary>
    private Material _tracer;
    private Material _ball;
    private Material _blast;
    private Material _spit;
    private Material _bolt;
    private Material _zap;
    private Material _fire;
    private Material _heal;
    private Material _dust;
    private Material _water;

    /// <summary>
    /// Static and server-side; it is shared by every instance, and Flush empties it.
    /// </summary>
    private static readonly List<FxEvent> _pending = new List<FxEvent>(128);
    /// <summary>
    /// Counts every event accepted by Queue; it is never reset here.
    /// </summary>
    public static int Queued;

    /// <summary>
    /// Seconds of unscaled time that must pass before the same clip or prefix may play again.
    /// </summary>
    public const float SameGap = 0.06f;
    public const float Window = 0.25f;
    public const int PerWindow = 12;
    private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();
    /// <summary>
    /// Starting at float.MinValue makes the first MayPlay call open a fresh window, because now -
    /// MinValue is always at least Window.
    /// </summary>
    private static float _windowAt = float.MinValue;
    private static int _inWindow;

    /// <summary>
    /// Each entry holds the position, the Time.time when it expires (120 seconds after creation)
    /// and the downed player's name; DeathPillar adds and removes it.
    /// </summary>
    public static readonly List<(Vector3, float, string)> DeathMarks = new List<(Vector3, float, string)>();
    /// <summary>
    /// True while FlushLost is waiting, so that later PieceLost events join the pending line
    /// instead of starting another coroutine.
    /// </summary>
    private bool _flushing;
    private readonly List<string> _lost = new List<string>();

    /// <summary>
    /// Flight time in seconds that Play passes to Arc for spit; MortarFlight does the same for
    /// mortar shells.
    /// </summary>
    public const float SpitFlight = 0.8f;
    public const float MortarFlight = 1.3f;

    /// <summary>
    /// Inactive shapes waiting for reuse; Done chooses the stack by the object's name.
    /// </summary>
    private static readonly Stack<GameObject> Cubes = new Stack<GameObject>();
    private static readonly Stack<GameObject> Spheres = new Stack<GameObject>();

    /// <summary>
    /// Registers the wire format. Fields are written in a fixed order and must be read back in that
    /// same order, so adding a field means changing every writer and reader here. A null Key is
    /// sent as an empty string, so receivers never see a null Key.
    /// </summary>
    static Fx()
    {
        GenericWriter<FxEvent>.SetWrite((writer, value) =>
        {
            writer.WriteByte((byte)value.Kind);
            writer.WriteVector3(value.From);
            writer.WriteVector3(value.To);
            writer.WriteInt32(value.PieceId);
            writer.WriteString(value.Key ?? "");
            writer.WriteInt32(value.Arg);
            writer.WriteInt32(value.Who);
        });
        GenericReader<FxEvent>.SetRead(reader => new FxEvent
        {
            Kind = (FxKind)reader.ReadByte(),
            From = reader.ReadVector3(),
            To = reader.ReadVector3(),
            PieceId = reader.ReadInt32(),
            Key = reader.ReadString(),
            Arg = reader.ReadInt32(),
            Who = reader.ReadInt32(),
        });
        // A batch is an Int32 count followed by each event in the single-event layout; a null
        // Events array is sent as count 0 and is read back as an empty array, not as null.
        GenericWriter<FxBatch>.SetWrite((writer, value) =>
        {
            int count = value.Events?.Length ?? 0;
            writer.WriteInt32(count);
            for (int i = 0; i < count; i++)
            {
                FxEvent ev = value.Events[i];
                writer.WriteByte((byte)ev.Kind);
                writer.WriteVector3(ev.From);
                writer.WriteVector3(ev.To);
                writer.WriteInt32(ev.PieceId);
                writer.WriteString(ev.Key ?? "");
                writer.WriteInt32(ev.Arg);
                writer.WriteInt32(ev.Who);
            }
        });
        GenericReader<FxBatch>.SetRead(reader =>
        {
            int count = reader.ReadInt32();
            // The array is sized from the count read off the wire; a negative count throws here.
            var events = new FxEvent[count];
            for (int i = 0; i < count; i++)
            {
                events[i] = new FxEvent
                {
                    Kind = (FxKind)reader.ReadByte(),
                    From = reader.ReadVector3(),
                    To = reader.ReadVector3(),
                    PieceId = reader.ReadInt32(),
                    Key = reader.ReadString(),
                    Arg = reader.ReadInt32(),
                    Who = reader.ReadInt32(),
                };
            }
            return new FxBatch { Events = events };
        });
    }

    private void Awake()
    {
        _instance = this;
    }

    public static Fx Instance => _instance;

    /// <summary>
    /// Events queued while the server is not started are dropped without notice.
    /// </summary>
    public static void Queue(FxEvent e)
    {
        if (!InstanceFinder.IsServerStarted) return;
        Queued++;
        _pending.Add(e);
        // Bounds the size of a batch. For example, 300 events in one frame go out as one batch of
        // 256 here and 44 more from Update.
        if (_pending.Count >= 256) Flush();
    }

    /// <summary>
    /// The list is copied to an array before it is cleared, so the broadcast keeps its own snapshot
    /// while new events start a fresh list.
    /// </summary>
    private static void Flush()
    {
        if (_pending.Count == 0) return;
        FxEvent[] events = _pending.ToArray();
        _pending.Clear();
        InstanceFinder.ServerManager.Broadcast(new FxBatch { Events = events }, true, Channel.Reliable);
    }

    /// <summary>
    /// The damage value travels in Arg; on clients, Play shows it as a floating number when it is
    /// above zero, except for Proc and Decoy events.
    /// </summary>
    public static void Send(FxKind kind, Vector3 from, Vector3 to, int pieceId = 0, int damage = 0, int who = 0)
    {
        Queue(new FxEvent { Kind = kind, From = from, To = to, PieceId = pieceId, Arg = damage, Who = who });
    }

    /// <summary>
    /// Plays only on this machine and is not networked; any exception from the audio call is
    /// swallowed so that a bad clip cannot break the caller.
    /// </summary>
    public static void Sound(string clip, Vector3 at, float volume = 1f, AudioDistance dist = AudioDistance.Medium)
    {
        if (!MayPlay(clip, Time.unscaledTime)) return;
        try { AudioManager.PlayClipAt(clip, at, true, dist, volume, 0.1f); }
        catch { }
    }

    /// <summary>
    /// The rate limit is keyed by the prefix, so every numbered variant shares one SameGap slot.
    /// </summary>
    public static void SoundRandom(string prefix, int min, int max, Vector3 at, float volume = 1f, AudioDistance dist = AudioDistance.Medium)
    {
        if (!MayPlay(prefix, Time.unscaledTime)) return;
        try { AudioManager.PlayRandomClipAt(prefix, min, max, at, true, dist, volume, 0.1f); }
        catch { }
    }

    // The same clip at most once per SameGap, and at most PerWindow clips per Window.
    public static bool MayPlay(string clip, float now)
    {
        // Blocks a repeat inside SameGap; the now >= last check stops a clock that moved backwards
        // from muting the clip. For example, with last = 1.00, a call at 1.04 is refused and one
        // at 1.07 passes.
        if (LastPlayed.TryGetValue(clip ?? "", out float last) && now - last < SameGap && now >= last) return false;
        // Starts a new window when Window has elapsed or the time moved backwards. Calls refused
        // above never count toward the window.
        if (now - _windowAt >= Window || now < _windowAt)
        {
            _windowAt = now;
            _inWindow = 0;
        }
        // The 13th clip inside one 0.25-second window is refused, and it does not update
        // LastPlayed.
        if (_inWindow >= PerWindow) return false;
        _inWindow++;
        LastPlayed[clip ?? ""] = now;
        return true;
    }

    // A glowing pillar where a player went down; it stays until they are back on their feet at that spot, or 2 minutes pass.
    private IEnumerator DeathPillar(Vector3 at, int playerId)
    {
        // If no player has that ObjectId, who is null, the name stays empty and the pillar simply
        // lasts until its time runs out.
        Player who = PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == playerId);
        string name = who ? Loot.NameOf(who) : "";
        var mark = (at, Time.time + 120f, name);
        DeathMarks.Add(mark);
        // A cylinder raised 15 units above the spot and stretched to 15 on the Y axis, glowing in
        // amber.
        Transform pillar = WeaponFx.Piece(WeaponFx.Cyl, BossVfx.Glow(new Color(1f, 0.78f, 0.25f), 4f), null);
        pillar.position = at + Vector3.up * 15f;
        pillar.localScale = new Vector3(0.18f, 15f, 0.18f);
        // The first tick on which the player is alive only sets this flag; a later alive tick
        // within 3 flat units of the spot ends the pillar. Alive ticks farther away keep it
        // standing.
        bool backAlive = false;
        // 480 ticks of 0.25 seconds make 120 seconds; the loop also stops if the pillar object has
        // been destroyed.
        for (float t = 0f; t < 120f && pillar; t += 0.25f)
        {
            // The width pulses by ±0.04 around 0.18.
            pillar.localScale = new Vector3(0.18f + 0.04f * Mathf.Sin(t * 3f), 15f, 0.18f + 0.04f * Mathf.Sin(t * 3f));
            if (who && who.Transform && !who.Dying.IsDead)
            {
                if (backAlive && VecExt.Flat(who.Transform.position - at).magnitude < 3f) break;
                backAlive = true;
            }
            yield return new WaitForSeconds(0.25f);
        }
        // Removes the matching tuple by value equality, so the mark is gone before the pillar is.
        DeathMarks.Remove(mark);
        if (pillar) Destroy(pillar.gameObject);
    }

    // Lost towers are gathered for half a second and reported in one line.
    private IEnumerator FlushLost()
    {
        _flushing = true;
        yield return new WaitForSeconds(0.5f);
        // Every gathered tower name goes into one localized chat line.
        ChatManager.ChatMessage("<color=#ff6b5e>" + L10n.T("towersLost", string.Join("、", _lost)) + "</color>");
        // The error sound plays at the local player, or at the world origin when there is none.
        Vector3 at = Player.LocalPlayer && Player.LocalPlayer.Transform ? Player.LocalPlayer.Transform.position : Vector3.zero;
        Sound("Error", at, 0.6f, AudioDistance.Medium);
        // The list is cleared and the flag reset only after reporting, so a PieceLost event that
        // arrives afterwards starts a new half-second gathering.
        _lost.Clear();
        _flushing = false;
    }

    public static void Announce(string key, int arg = 0)
    {
        Queue(new FxEvent { Kind = FxKind.Announce, Key = key, Arg = arg });
    }

    /// <summary>
    /// Packs a boss report into the announce fields: seconds in Arg, playersPct in PieceId, the
    /// kind's byte in Who and takenPct in From.x. Play unpacks them in that order.
    /// </summary>
    public static void BossFight(EnemyKind kind, bool down, int seconds, int playersPct, int takenPct)
    {
        Queue(new FxEvent
        {
            Kind = FxKind.Announce,
            Key = down ? "bossFightDown" : "bossFightCrashed",
            Arg = seconds,
            PieceId = playersPct,
            Who = (byte)kind,
            From = new Vector3(takenPct, 0f, 0f),
        });
    }

    /// <summary>
    /// Runs on every peer; it registers the client handler and, on the server, sends whatever was
    /// queued this frame.
    /// </summary>
    private void Update()
    {
        NetworkManager manager = InstanceFinder.NetworkManager;
        if (manager && manager != _registeredOn)
        {
            _registeredOn = manager;
            // Plays the events in the order they were queued; on a host, the server's own
            // broadcasts also arrive here.
            manager.ClientManager.RegisterBroadcast<FxBatch>((batch, channel) =>
            {
                if (batch.Events == null) return;
                for (int i = 0; i < batch.Events.Length; i++) Play(batch.Events[i]);
            });
        }
        // Flushing from Update sends all events of a frame as one batch instead of one message per
        // event.
        if (InstanceFinder.IsServerStarted && _pending.Count > 0) Flush();
    }

    /// <summary>
    /// The order of the checks matters: kinds handled by chat or other systems return first, then
    /// damage numbers, lazy materials and turret aiming apply to the rest before the switch picks
    /// the local animation.
    /// </summary>
    private void Play(FxEvent e)
    {
        if (e.Kind == FxKind.DeathMark)
        {
            StartCoroutine(DeathPillar(e.From, e.Who));
            Player player = PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == e.Who);
            if (player == Player.LocalPlayer)
            {
                ChatManager.ChatMessage(L10n.T("prefix") + " " + L10n.T("downSelf"));
                return;
            }
            if (player) ChatManager.ChatMessage(L10n.T("prefix") + " " + L10n.T("downOther", Loot.NameOf(player)));
            return;
        }
        if (e.Kind == FxKind.PieceLost)
        {
            // Arg supplies the piece type and Who supplies the level, which is used both for the
            // name lookup and for the "Lv" suffix.
            _lost.Add(BuildSystem.PieceName((PieceType)(byte)e.Arg, e.Who) + " Lv" + e.Who.ToString());
            if (!_flushing) StartCoroutine(FlushLost());
            return;
        }
        if (e.Kind == FxKind.Announce)
        {
            if (e.Key == "bossFightDown" || e.Key == "bossFightCrashed")
            {
                // The boss name is looked up under "bossName" plus the enum name. The players'
                // share and the rest share add up to 100; for example, PieceId 70 yields 70 and
                // 30.
                ChatManager.ChatMessage(L10n.T(e.Key, L10n.T("bossName" + ((EnemyKind)(byte)e.Who).ToString()),
                    e.Arg, e.PieceId, 100 - e.PieceId, Mathf.RoundToInt(e.From.x)));
                return;
            }
            // Any other key is shown as a banner for 3.5 seconds, with Arg as its parameter.
            if (FortressIsland.Instance) FortressIsland.Instance.Banner(L10n.T(e.Key, e.Arg), 3.5f);
            Vector3 here = Player.LocalPlayer && Player.LocalPlayer.Transform ? Player.LocalPlayer.Transform.position : Vector3.zero;
            if (e.Key == "clearedBanner")
            {
                Sound("WinRound", here, 0.8f, AudioDistance.Far);
                return;
            }
            Sound("QuestReceived", here, 0.9f, AudioDistance.Far);
            return;
        }
        if (e.Kind == FxKind.Absorber)
        {
            if (BossFx.Instance) BossMoves.PlayAbsorber(BossFx.Instance, e);
            return;
        }
        byte kind = (byte)e.Kind;
        // Kinds whose byte values fall in 18–26 or 29–34, plus Rocket, Drip and Gatling, are
        // handed to Weapons; && binds tighter than ||, so the two ranges are tested separately.
        if (kind >= 18 && kind <= 26 || kind >= 29 && kind <= 34
            || e.Kind == FxKind.Rocket || e.Kind == FxKind.Drip || e.Kind == FxKind.Gatling)
        {
            if (Weapons.Instance) Weapons.Instance.PlayFx(e);
            return;
        }
        if (e.Kind == FxKind.Absorb)
        {
            StartCoroutine(Swallow.View(e));
            return;
        }
        if (e.Kind == FxKind.BossIntro)
        {
            Reveal.Instance.Boss((EnemyKind)(byte)e.Arg, e.To, e.From, e.PieceId);
            return;
        }
        if (e.Kind == FxKind.BossFx)
        {
            if (BossFx.Instance) BossFx.Instance.Play(e);
            return;
        }
        // The number appears 0.8 units above the target point.
        if (e.Arg > 0 && e.Kind != FxKind.Proc && e.Kind != FxKind.Decoy)
        {
            try { PlayerUI.AddDamageNumber(e.To + Vector3.up * 0.8f, e.Arg, false); }
            catch { }
        }
        if (!_tracer)
        {
            _tracer = Models.Make(new Color(1f, 0.85f, 0.4f), new Color(1f, 0.7f, 0.2f));
            _ball = Models.Make(new Color(0.15f, 0.15f, 0.15f), default);
            _blast = Models.Make(new Color(1f, 0.55f, 0.1f), new Color(1f, 0.5f, 0.1f));
            _spit = Models.Make(new Color(0.35f, 0.85f, 0.4f), new Color(0.2f, 0.6f, 0.25f));
            _bolt = Models.Make(new Color(0.75f, 0.78f, 0.82f), default);
            _zap = Models.Make(new Color(0.55f, 0.85f, 1f), new Color(0.4f, 0.8f, 1f));
            _fire = Models.Make(new Color(1f, 0.45f, 0.1f), new Color(1f, 0.4f, 0.05f));
            _heal = Models.Make(new Color(0.45f, 1f, 0.5f), new Color(0.3f, 1f, 0.4f));
            _dust = Models.Make(new Color(0.62f, 0.5f, 0.36f), default);
            _water = Models.Make(new Color(0.55f, 0.8f, 1f), new Color(0.4f, 0.7f, 1f));
        }
        // Turns the firing piece's head toward the target; Scoop is excluded because its PieceId
        // is not used for aiming.
        if (e.PieceId != 0 && e.Kind != FxKind.Scoop) AimTurret(e.PieceId, e.To);

        switch (e.Kind)
        {
            case FxKind.Tracer:
                StartCoroutine(Tracer(e.From, e.To));
                SoundRandom("SMGFireOutside_V", 1, 4, e.From, 0.35f, AudioDistance.Medium);
                return;
            case FxKind.Cannonball:
                // A 0.35-second arc peaking 1.5 units above the straight line, followed by an
                // impact blast.
                StartCoroutine(Arc(e.From, e.To, _ball, 0.35f, 0.35f, 1.5f, true));
                SoundRandom("ShotgunFireOutside_0", 1, 4, e.From, 0.8f, AudioDistance.Medium);
                return;
            case FxKind.Spit:
                StartCoroutine(Arc(e.From, e.To, _spit, 0.3f, SpitFlight, 2.5f, false));
                SoundRandom("PiranhaVomit_V", 1, 3, e.From, 0.8f, AudioDistance.Medium);
                return;
            case FxKind.Blast:
                StartCoroutine(Blast(e.To, 3.5f));
                Sound("Explosion", e.To, 1f, AudioDistance.Far);
                return;
            case FxKind.Harpoon:
                StartCoroutine(Bolt(e.From, e.To));
                SoundRandom("BowShoot_0", 1, 4, e.From, 0.9f, AudioDistance.Medium);
                return;
            case FxKind.Mortar:
                StartCoroutine(Arc(e.From, e.To, _ball, 0.45f, MortarFlight, 9f, true));
                Sound("BoatFire", e.From, 0.8f, AudioDistance.Medium);
                return;
            case FxKind.Zap:
                StartCoroutine(Zap(e.From, e.To));
                // The ignite sound plays only when a piece fired the zap.
                if (e.PieceId != 0) Sound("Ignite", e.From, 0.6f, AudioDistance.Medium);
                return;
            case FxKind.Scoop:
                // Weapons may take over the scoop; if it does not, or if it is absent, a small
                // ball hops to 1.2 units above the target.
                if (!Weapons.Instance || !Weapons.Instance.OnScoop(e))
                    StartCoroutine(Fly(e.From, e.To + Vector3.up * 1.2f));
                SoundRandom("PickUp_V", 1, 3, e.To, 0.7f, AudioDistance.Near);
                return;
            case FxKind.Sell:
                SoundRandom("Sell_0", 1, 3, e.To, 1f, AudioDistance.Medium);
                StartCoroutine(Blast(e.To + Vector3.up, 1.6f, _tracer));
                return;
            case FxKind.Burn:
                // In reduced mode, burn effects show nothing.
                if (!ClientSettings.Reduced) StartCoroutine(Blast(e.To + Random.insideUnitSphere * 1.5f, 1.4f, _fire));
                return;
            case FxKind.Heal:
                StartCoroutine(Zap(e.From, e.To, _heal));
                if (!ClientSettings.Reduced) StartCoroutine(Blast(e.To, 0.9f, _heal));
                Sound("QuestReceived", e.To, 0.25f, AudioDistance.Near);
                return;
            case FxKind.Mend:
                AimTurret(e.PieceId, e.To);
                StartCoroutine(Zap(e.From, e.To, _heal));
                if (!ClientSettings.Reduced) StartCoroutine(Blast(e.To, 0.6f, _heal));
                return;
            case FxKind.Dust:
                StartCoroutine(Blast(e.To, 2.2f, _dust));
                SoundRandom("ItemImpactHeavy_V", 1, 3, e.To, 0.8f, AudioDistance.Medium);
                return;
            case FxKind.Wave:
                StartCoroutine(Blast(e.To, 6f, _water));
                SoundRandom("WhaleLanding_0", 1, 3, e.To, 1f, AudioDistance.Far);
                return;
            case FxKind.Decoy:
                // Arg gives the decoy's lifetime in seconds.
                StartCoroutine(Duck(e.To, e.Arg));
                return;
            case FxKind.Proc:
                GearCards.Instance.Proc((Gear)(byte)e.Arg, e.To);
                return;
            case FxKind.Snipe:
                StartCoroutine(Tracer(e.From, e.To));
                SoundRandom("SniperrifleFireOutside_V", 1, 4, e.From, 0.9f, AudioDistance.Far);
                return;
            case FxKind.Flame:
                // Normally three blasts at 1/3, 2/3 and the full distance, sized 0.95, 1.3 and
                // 1.65; in reduced mode, only the last one plays.
                for (int i = ClientSettings.Reduced ? 3 : 1; i <= 3; i++)
                    StartCoroutine(Blast(Vector3.Lerp(e.From, e.To, i / 3f), 0.6f + 0.35f * i, _fire));
                // About 30 percent of flame events make a sound, which limits repeats.
                if (Random.value < 0.3f) Sound("Ignite", e.From, 0.5f, AudioDistance.Medium);
                return;
            case FxKind.Victory:
                StartCoroutine(Fireworks(e.To));
                Reveal.Instance.Victory(e.To - Vector3.up * 6f);
                return;
            case FxKind.Crash:
                try { ParticleManager.Play("BigExplosion", e.To, Vector3.up); }
                catch { }
                Sound("Explosion", e.To, 1f, AudioDistance.Far);
                SoundRandom("WhaleLanding_0", 1, 3, e.To, 1f, AudioDistance.Far);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// 14 bursts 0.35 seconds apart, about 4.9 seconds in all, cycling through the three confetti
    /// kinds, with a thud on every third burst (five in total).
    /// </summary>
    private IEnumerator Fireworks(Vector3 at)
    {
        Sound("CasinoWinEpic", at, 1f, AudioDistance.Far);
        string[] kinds = { "Confetti", "RedConfetti", "GreenConfetti" };
        for (int i = 0; i < 14; i++)
        {
            Vector3 spot = at + new Vector3(Random.Range(-6f, 6f), Random.Range(0f, 5f), Random.Range(-6f, 6f));
            try { ParticleManager.Play(kinds[i % kinds.Length], spot, Vector3.up); }
            catch { }
            if (i % 3 == 0) SoundRandom("ItemImpactHeavy_V", 1, 3, spot, 0.4f, AudioDistance.Medium);
            yield return new WaitForSeconds(0.35f);
        }
    }

    /// <summary>
    /// Turns the piece's "Head" child about the vertical axis only; pieces without a head are
    /// ignored.
    /// </summary>
    private static void AimTurret(int pieceId, Vector3 target)
    {
        GameObject piece = BuildSystem.Instance.PieceObject(pieceId);
        Transform head = piece ? piece.transform.Find("Head") : null;
        if (!head) return;
        Vector3 dir = target - head.position;
        dir.y = 0f;
        // Skips targets within 0.1 flat units, where the direction is too short for a meaningful
        // rotation.
        if (dir.sqrMagnitude > 0.01f) head.rotation = Quaternion.LookRotation(dir);
    }

    // Pooled primitives, so frequent shots don't allocate new objects.
    private static GameObject Shape(PrimitiveType type, Material mat)
    {
        // Popping continues past entries that were destroyed while pooled, such as by a scene
        // change.
        Stack<GameObject> pool = type == PrimitiveType.Cube ? Cubes : Spheres;
        GameObject go = null;
        while (pool.Count > 0 && !go) go = pool.Pop();
        if (!go)
        {
            go = WeaponFx.Piece(type == PrimitiveType.Cube ? WeaponFx.Cube : WeaponFx.Ball, mat, null).gameObject;
            go.name = type == PrimitiveType.Cube ? "FortressFxCube" : "FortressFxBall";
            // Pooled shapes must outlive scene loads, because the static stacks keep them.
            DontDestroyOnLoad(go);
        }
        // The material and scale are reset on every reuse, because a pooled object keeps the
        // previous user's settings.
        go.GetComponent<Renderer>().sharedMaterial = mat;
        go.transform.localScale = Vector3.one;
        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// Hides the object and returns it to its pool; once a pool holds 200, extra objects are
    /// destroyed.
    /// </summary>
    private static void Done(GameObject go)
    {
        if (!go) return;
        go.SetActive(false);
        Stack<GameObject> pool = go.name == "FortressFxCube" ? Cubes : Spheres;
        if (pool.Count < 200)
        {
            pool.Push(go);
            return;
        }
        Destroy(go);
    }

    /// <summary>
    /// A thin cube stretched exactly from the start to the end point, shown for 0.05 seconds.
    /// </summary>
    private IEnumerator Tracer(Vector3 from, Vector3 to)
    {
        GameObject go = Shape(PrimitiveType.Cube, _tracer);
        Vector3 span = to - from;
        go.transform.SetPositionAndRotation(from + span * 0.5f, Quaternion.LookRotation(span));
        go.transform.localScale = new Vector3(0.05f, 0.05f, span.magnitude);
        yield return new WaitForSeconds(0.05f);
        Done(go);
    }

    /// <summary>
    /// Over 0.3 seconds, the ball hops in a 1.2-unit sine arc and shrinks to 40 percent of its
    /// starting size.
    /// </summary>
    private IEnumerator Fly(Vector3 from, Vector3 to)
    {
        GameObject go = Shape(PrimitiveType.Sphere, _spit);
        go.transform.localScale = Vector3.one * 0.35f;
        float t = 0f;
        while (t < 0.3f)
        {
            float k = t / 0.3f;
            go.transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
            go.transform.localScale = Vector3.one * 0.35f * (1f - k * 0.6f);
            yield return null;
            t += Time.deltaTime;
        }
        Done(go);
    }

    /// <summary>
    /// A 1.4-unit bar aimed along the path slides from the start to the end in 0.3 seconds.
    /// </summary>
    private IEnumerator Bolt(Vector3 from, Vector3 to)
    {
        GameObject go = Shape(PrimitiveType.Cube, _bolt);
        go.transform.localScale = new Vector3(0.08f, 0.08f, 1.4f);
        go.transform.rotation = Quaternion.LookRotation(to - from);
        for (float t = 0f; t < 0.3f; t += Time.deltaTime)
        {
            go.transform.position = Vector3.Lerp(from, to, t / 0.3f);
            yield return null;
        }
        Done(go);
    }

    /// <summary>
    /// Not pooled: a new object is built for each decoy and destroyed at the end. The last Min
    /// factor shrinks it during its final half second; with 0.2 seconds left, the scale is 0.4.
    /// </summary>
    private IEnumerator Duck(Vector3 at, float seconds)
    {
        var go = new GameObject("FortressDecoy");
        go.transform.position = at;
        Models.Attach("Decoy", go.transform, new Vector3(0.8f, 0.8f, 0.8f), new Vector3(0f, 0.4f, 0f), true, false);
        Sound("QuestReceived", at, 0.6f, AudioDistance.Medium);
        for (float t = 0f; t < seconds && go; t += Time.deltaTime)
        {
            go.transform.localScale = Vector3.one * (1f + 0.06f * Mathf.Sin(t * 9f)) * Mathf.Min(1f, (seconds - t) * 2f);
            go.transform.rotation = Quaternion.Euler(0f, Mathf.Sin(t * 2f) * 25f, Mathf.Sin(t * 5f) * 6f);
            yield return null;
        }
        if (go) Destroy(go);
    }

    /// <summary>
    /// Three cube segments form a jagged line; the two inner joints are offset by up to 0.5 units
    /// at random, while the last segment ends exactly at the target. Each segment is shown for 0.09
    /// seconds.
    /// </summary>
    private IEnumerator Zap(Vector3 from, Vector3 to, Material mat = null)
    {
        var parts = new GameObject[3];
        Vector3 start = from;
        for (int i = 0; i < 3; i++)
        {
            Vector3 end = i == 2 ? to : Vector3.Lerp(from, to, (i + 1) / 3f) + Random.insideUnitSphere * 0.5f;
            GameObject go = Shape(PrimitiveType.Cube, mat ? mat : _zap);
            Vector3 span = end - start;
            go.transform.SetPositionAndRotation(start + span * 0.5f, Quaternion.LookRotation(span));
            go.transform.localScale = new Vector3(0.07f, 0.07f, span.magnitude);
            parts[i] = go;
            start = end;
        }
        yield return new WaitForSeconds(0.09f);
        foreach (GameObject go in parts) Done(go);
    }

    /// <summary>
    /// The height follows sin(kπ), so the ball peaks at the midpoint, height units above the
    /// straight line. The closing blast runs as a nested coroutine inside this one.
    /// </summary>
    private IEnumerator Arc(Vector3 from, Vector3 to, Material mat, float size, float flight, float height, bool blastAtEnd)
    {
        GameObject ball = Shape(PrimitiveType.Sphere, mat);
        ball.transform.localScale = Vector3.one * size;
        float t = 0f;
        while (t < flight)
        {
            float k = t / flight;
            ball.transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * height;
            yield return null;
            t += Time.deltaTime;
        }
        Done(ball);
        if (blastAtEnd)
        {
            Sound("Explosion", to, 0.6f, AudioDistance.Medium);
            yield return Blast(to, 2.5f);
        }
        else
        {
            SoundRandom("ItemHitWaterMedium_V", 1, 3, to, 0.8f, AudioDistance.Medium);
            yield return Blast(to, 1.2f, _spit);
        }
    }

    /// <summary>
    /// The sphere grows from 0.4 toward maxSize over 0.18 seconds while a (1 - 0.3k) factor damps
    /// it; with a maxSize of 3.5, it ends near 2.45.
    /// </summary>
    private IEnumerator Blast(Vector3 at, float maxSize, Material mat = null)
    {
        GameObject blast = Shape(PrimitiveType.Sphere, mat ? mat : _blast);
        blast.transform.position = at;
        for (float t = 0f; t < 0.18f; t += Time.deltaTime)
        {
            float k = t / 0.18f;
            blast.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, maxSize, k) * (1f - k * 0.3f);
            yield return null;
        }
        Done(blast);
    }
}
