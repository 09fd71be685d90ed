/*
 * Carries gameplay effects from the server to every client and turns each one into local visuals
 * and sound. On the server, events from Send, Announce and BossFight go into one static pending
 * list. Update sends that list once per frame, or sooner once it holds 256 events, as one FxBatch
 * broadcast, using the serializers that the static constructor registers. On each client, Update
 * registers a batch handler once per NetworkManager and passes every event to Play. Play either
 * hands the event to another system or starts a coroutine that draws pooled shapes and plays
 * throttled sounds. Shared static state holds the sound throttle, the shape pools and the
 * boss-music flags, and per-instance dictionaries keyed by piece ids hold rattles and tethers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BranoVo
{
    /// <summary>
    /// One component serves both sides: the static members queue and send on the server, and the
    /// instance plays events on each client. Awake records the instance in _instance.
    /// </summary>
    public class Fx : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, so the most recently woken Fx wins. BossFightMusic needs it to start the
        /// resume coroutine from static code.
        /// </summary>
        private static Fx _instance;
        /// <summary>
        /// The manager that already has the batch handler, so Update registers it only once per
        /// manager and again when a new manager appears.
        /// </summary>
        NetworkManager _registeredOn;

        // Shared effect materials: cheap particles and simple flying shapes.
        Material _tracer, _ball, _blast, _spit, _bolt;
        // Electric arc: a blue bolt instead of the Sniper's white core.
        Material _zap;
        /// <summary>
        /// All these materials start unset and are built together the first time Play reaches its
        /// fallback drawing path; _tracer serves as the flag for that.
        /// </summary>
        Material _fire, _heal, _mendGlow, _surgeCore;
        // Shooter identity: brown dust looks like what hit, not like a muzzle.
        Material _dust, _water, _stone, _shell, _sniperTracer, _flameCore;
        static Mesh _flameMesh;

        // ---- Flush aggregation (the server decides; clients only render) ----
        // A tower with a few idols fired a few times a second, and each shot was
        // its own packet to every player. Effects now queue and leave as one
        // batch; nothing gameplay depends on when they arrive, so the only
        // effect of batching is how many packets it takes.
        static readonly List<FxEvent> _pending = new List<FxEvent>(128);
        /// <summary>
        /// Counts every event Queue accepted. Flush never lowers it, and nothing shown here resets
        /// it.
        /// </summary>
        public static int Queued;

        /// <summary>
        /// Each entry holds where a player went down, the Time.time at which the mark expires (120
        /// s later) and their name. DeathPillar adds the entry and removes it again when the pillar
        /// ends.
        /// </summary>
        public static readonly List<(Vector3, float, string)> DeathMarks = new List<(Vector3, float, string)>();

        /// <summary>
        /// Built by ScreenPulse on first use and kept for every later pulse.
        /// </summary>
        Canvas _pulseCanvas;
        Image _pulse;

        /// <summary>
        /// Flight times in seconds: Arc gets SpitFlight for spit and MortarFlight for mortar
        /// shells.
        /// </summary>
        public const float SpitFlight = 0.8f, MortarFlight = 1.3f;
        /// <summary>
        /// Audible mutes a rattle once this many other rattles are closer to the camera, so only
        /// the nearest two rattles are heard.
        /// </summary>
        const int AudibleRattles = 2;
        /// <summary>
        /// Caps how many new TetherRun coroutines Mending starts; refreshing a tether that already
        /// exists is never blocked by this cap.
        /// </summary>
        const int MaxTethers = 30;
        /// <summary>
        /// Number of points sampled along MendArc for each tether line.
        /// </summary>
        const int ArcPoints = 14;
        /// <summary>
        /// TetherHold is how long a tether stays at full strength after its last refresh, and
        /// TetherFade is the fade that follows. BeadFlight is one bead's travel time, and
        /// LighthouseRadius sizes the lighthouse target column and its ring of plus-signs.
        /// </summary>
        const float TetherHold = 1.25f, TetherFade = 0.3f, BeadFlight = 0.45f, LighthouseRadius = 2.6f;
        /// <summary>
        /// Radius used for a Blast with no explicit radius, before the per-level growth is applied.
        /// </summary>
        public const float BlastDefault = 2f;
        static readonly Color SeaBlue = new Color(0.5f, 0.78f, 1f);

        /// <summary>
        /// Registers FishNet writers and readers, so FxEvent and FxBatch go over the wire in the
        /// compact layout of WriteEvent and ReadEvent. It runs before anything else touches the Fx
        /// type.
        /// </summary>
        static Fx()
        {
            GenericWriter<FxEvent>.SetWrite((w, v) => WriteEvent(w, v));
            GenericReader<FxEvent>.SetRead(r => ReadEvent(r));
            GenericWriter<FxBatch>.SetWrite((w, v) =>
            {
                // A null event array goes out as count 0, so the receiver gets an empty array
                // rather than null.
                int count = v.Events?.Length ?? 0;
                w.WriteInt32(count);
                for (int i = 0; i < count; i++) WriteEvent(w, v.Events[i]);
            });
            GenericReader<FxBatch>.SetRead(r =>
            {
                // The reader mirrors the writer: an Int32 count, then that many events in
                // WriteEvent's layout.
                int count = r.ReadInt32();
                // Every event takes at least one byte, so a count beyond what is left cannot be real.
                if (count < 0 || count > r.Remaining)
                    throw new System.IO.InvalidDataException("FxBatch event count " + count + " does not fit the remaining " + r.Remaining + " bytes.");
                var events = new FxEvent[count];
                for (int i = 0; i < events.Length; i++) events[i] = ReadEvent(r);
                return new FxBatch { Events = events };
            });
        }

        /// <summary>
        /// The wire layout is kind as one byte, then From, To, PieceId, Key, Arg and Who. ReadEvent
        /// must read the fields in exactly this order. A null Key goes out as an empty string, so a
        /// receiver cannot tell null from empty.
        /// </summary>
        static void WriteEvent(Writer w, FxEvent v)
        {
            w.WriteByte((byte)v.Kind);
            w.WriteVector3(v.From);
            w.WriteVector3(v.To);
            w.WriteInt32(v.PieceId);
            w.WriteString(v.Key ?? "");
            w.WriteInt32(v.Arg);
            w.WriteInt32(v.Who);
        }

        /// <summary>
        /// The exact inverse of WriteEvent; any field added there must be read here at the same
        /// position.
        /// </summary>
        static FxEvent ReadEvent(Reader r) => new FxEvent
        {
            Kind = (FxKind)r.ReadByte(),
            From = r.ReadVector3(),
            To = r.ReadVector3(),
            PieceId = r.ReadInt32(),
            Key = r.ReadString(),
            Arg = r.ReadInt32(),
            Who = r.ReadInt32(),
        };

        /// <summary>
        /// On a machine that is not running a server the event is dropped silently, so clients can
        /// call this without effect. The 256-event limit keeps a single batch bounded within a busy
        /// frame; otherwise Update sends once per frame.
        /// </summary>
        public static void Queue(FxEvent e)
        {
            if (!InstanceFinder.IsServerStarted) return;
            Queued++;
            _pending.Add(e);
            if (_pending.Count >= 256) Flush();
        }
        /// <summary>
        /// The pending list is copied to an array before it is cleared, so the broadcast batch owns
        /// its own events. The host's local client receives the batch through the same handler as
        /// everyone else.
        /// </summary>
        static void Flush()
        {
            if (_pending.Count == 0) return;
            var batch = _pending.ToArray();
            _pending.Clear();
            InstanceFinder.ServerManager.Broadcast(new FxBatch { Events = batch });
        }
        /// <summary>
        /// The damage value travels in Arg, and Play shows it as a floating number for most kinds.
        /// </summary>
        public static void Send(FxKind kind, Vector3 from, Vector3 to, int pieceId = 0, int damage = 0, int who = 0, string key = null)
            => Queue(new FxEvent { Kind = kind, From = from, To = to, PieceId = pieceId, Arg = damage, Who = who, Key = key });
        /// <summary>
        /// Clients show a banner with the localized key formatted with Arg, unless the key is one
        /// of the boss-fight keys.
        /// </summary>
        public static void Announce(string key, int arg = 0) => Queue(new FxEvent { Kind = FxKind.Announce, Key = key, Arg = arg });
        /// <summary>
        /// Packs five values into fields that mean other things elsewhere: seconds in Arg, the
        /// players' percentage in PieceId, the boss kind as a byte in Who, and the taken percentage
        /// in From.x. Play unpacks them and also passes 100 minus the players' share; for example,
        /// 70 becomes 70 and 30.
        /// </summary>
        public static void BossFight(EnemyKind kind, bool down, int seconds, int playersPct, int takenPct)
            => Queue(new FxEvent
            {
                Kind = FxKind.Announce,
                Key = down ? "bossFightDown" : "bossFightCrashed",
                Arg = seconds,
                PieceId = playersPct,
                Who = (byte)kind,
                From = new Vector3(takenPct, 0, 0),
            });
        /// <summary>
        /// Number of sounds let through in the current quarter-second window, which starts at
        /// _windowAt.
        /// </summary>
        static int _inWindow;
        static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();
        static float _windowAt = float.MinValue;
        public const float SameGap = 0.06f, Window = 0.25f;
        public const int PerWindow = 12;
        // One sound per 60 ms per clip, and a hard cap on sounds per quarter
        // second overall.
        public static bool MayPlay(string clip, float now)
        {
            if (LastPlayed.TryGetValue(clip ?? "", out float t) && now - t < SameGap && now >= t) return false;
            if (now - _windowAt >= Window || now < _windowAt) { _windowAt = now; _inWindow = 0; }
            if (_inWindow >= PerWindow) return false;
            _inWindow++;
            LastPlayed[clip ?? ""] = now;
            return true;
        }
        public Fx() { }
        public static Fx Instance => _instance;

        /// <summary>
        /// Makes this component the one that Instance returns.
        /// </summary>
        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Does two jobs every frame. It hooks the client side of each new NetworkManager and plays
        /// every event of an arriving batch in order. On the server, it sends whatever was queued
        /// before this Update ran; events queued later in the frame leave on the next frame.
        /// </summary>
        private void Update()
        {
            // Host is both server and client: register the client end whenever
            // the manager appears (it lives only while playing).
            var nm = InstanceFinder.NetworkManager;
            if (nm && nm != _registeredOn)
            {
                _registeredOn = nm;
                nm.ClientManager.RegisterBroadcast<FxBatch>((batch, _) =>
                {
                    if (batch.Events == null) return;
                    for (int i = 0; i < batch.Events.Length; i++) Play(batch.Events[i]);
                });
            }
            if (InstanceFinder.IsServerStarted && _pending.Count > 0) Flush();
        }

        /// <summary>
        /// Puts a glowing gold pillar, 15 units tall, where a player went down and publishes a
        /// matching DeathMarks entry. Every 0.25 s it pulses the pillar's width for up to 120 s. It
        /// ends early only when the player is found alive on one check and, on a later check,
        /// within 3 flat units of the spot, so the pillar lasts at least one tick. The mark is
        /// removed and the pillar destroyed however the loop ends.
        /// </summary>
        IEnumerator DeathPillar(Vector3 at, int playerId)
        {
            var who = PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == playerId);
            // The name stays empty when no player has that object id.
            string name = who ? Loot.NameOf(who) : "";
            var mark = (at, Time.time + 120f, name);
            DeathMarks.Add(mark);
            var pillar = WeaponFx.Piece(WeaponFx.Cyl,
                BossVfx.Glow(new Color(1f, 0.78f, 0.25f), 4f));
            pillar.position = at;
            pillar.localScale = new Vector3(0.18f, 15f, 0.18f);
            bool backAlive = false;
            // The loop also stops if something else has destroyed the pillar.
            for (float t = 0; t < 120f && pillar; t += 0.25f)
            {
                pillar.localScale = new Vector3(0.18f + 0.04f * Mathf.Sin(t * 3), 15f,
                    0.18f + 0.04f * Mathf.Sin(t * 3));
                // End early only once they are alive again and back at the spot.
                if (who && who.Transform && !who.Dying.IsDead)
                {
                    if (backAlive && (who.Transform.position - at).Flat().magnitude < 3f) break;
                    backAlive = true;
                }
                yield return new WaitForSeconds(0.25f);
            }
            DeathMarks.Remove(mark);
            if (pillar) Destroy(pillar.gameObject);
        }

        // Losses inside one window read as one sentence.
        readonly List<string> _lost = new List<string>();
        /// <summary>
        /// True while FlushLost is waiting, so further losses only append to _lost instead of
        /// starting a second coroutine.
        /// </summary>
        bool _flushing;
        /// <summary>
        /// Waits half a second, then posts every collected loss as one red chat line joined with
        /// "、" and plays the Error sound at the local player, or at the origin when there is none.
        /// Example: three towers lost within 0.5 s give one message naming all three. The list is
        /// cleared and the flag dropped only after the message goes out.
        /// </summary>
        IEnumerator FlushLost()
        {
            _flushing = true;
            yield return new WaitForSeconds(0.5f);
            ChatManager.ChatMessage("<color=#ff6b5e>" + L10n.T("towersLost", string.Join("、", _lost)) + "</color>");
            // Audible: the chat line alone is easy to miss while combat music is up.
            var at = Player.LocalPlayer && Player.LocalPlayer.Transform ? Player.LocalPlayer.Transform.position : Vector3.zero;
            Sound("Error", at, 0.6f);
            _lost.Clear();
            _flushing = false;
        }

        /// <summary>
        /// Flashes a full-screen tint whose alpha falls off quadratically over 0.28 s of unscaled
        /// time, so it still runs when the game's time scale changes. It does nothing until the Hud
        /// font exists. Example at strength 0.22: at t = 0.14, k = 0.5 and alpha = 0.055.
        /// Overlapping pulses all write to the same image.
        /// </summary>
        IEnumerator ScreenPulse(Color colour, float strength)
        {
            if (!Hud.Font) yield break;
            var canvas = Hud.Canvas("FortressPulse", 880, ref _pulseCanvas);
            if (!_pulse)
            {
                // Made once at 4000×3000 so it covers any screen, and it never takes raycasts, so
                // clicks pass through.
                _pulse = Hud.Box(canvas.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000f, 3000f), colour, 0f, "Ui");
                _pulse.raycastTarget = false;
            }
            for (float t = 0; t < 0.28f; t += Time.unscaledDeltaTime)
            {
                float k = 1f - t / 0.28f;
                _pulse.color = new Color(colour.r, colour.g, colour.b, strength * k * k);
                yield return null;
            }
            // Ends fully transparent and keeps the image for the next pulse instead of destroying
            // it.
            _pulse.color = new Color(colour.r, colour.g, colour.b, 0f);
        }

        /// <summary>
        /// The ending canvas, shared by every final-boss card.
        /// </summary>
        Canvas _endCanvas;

        /// <summary>
        /// Builds a card under one holder that stretches over the whole canvas: a gold flash, black
        /// letterbox bars, a title and a subtitle. It plays a fanfare and a big explosion at the
        /// boss. For 3.2 s of unscaled time it animates everything, then destroys the holder, which
        /// takes all the children with it.
        /// </summary>
        IEnumerator FinalBossCard(Vector3 at)
        {
            var canvas = Hud.Canvas("FortressEnding", 900, ref _endCanvas);
            canvas.gameObject.SetActive(true);
            var holder = new GameObject("FinalBossCard", typeof(RectTransform), typeof(CanvasGroup));
            holder.transform.SetParent(canvas.transform, false);
            var rt = (RectTransform)holder.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Zero offsets with anchors at 0 and 1 make the holder fill its parent exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var group = holder.GetComponent<CanvasGroup>();

            var flash = Hud.Box(holder.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000f, 3000f), new Color(1f, 0.85f, 0.4f, 0.28f), 0f, "Ui");
            flash.raycastTarget = false;
            // Letterbox bars slide in from the top and bottom edges.
            var top = Hud.Box(holder.transform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(5000f, 230f), new Color(0f, 0f, 0f, 0.92f), 0f, "Ui");
            var bottom = Hud.Box(holder.transform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(5000f, 230f), new Color(0f, 0f, 0f, 0.92f), 0f, "Ui");

            var title = Hud.Label(holder.transform, L10n.T("finalBossDown"), 86f, new Vector2(0.5f, 0.5f), new Vector2(0f, 96f), new Vector2(1800f, 150f),
                TextAlignmentOptions.Center, null, true, false);
            title.color = Hud.Gold;
            // Auto-sizing keeps long translations on one line, between 46 and 96 points.
            title.enableAutoSizing = true;
            title.fontSizeMin = 46f;
            title.fontSizeMax = 96f;
            Hud.Label(holder.transform, L10n.T("finalBossSub"), 30f, new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(1600f, 70f),
                TextAlignmentOptions.Center, Hud.Muted, true, false);

            Sound("CasinoWinEpic", at, 1f, AudioDistance.Far);
            WeaponFx.Game("BigExplosion", at, Vector3.up);

            for (float t = 0; t < 3.2f; t += Time.unscaledDeltaTime)
            {
                // Fades in over the first 0.25 s and out over the last 0.5 s. Example: at t = 3.0
                // the alpha is 1 × 0.4 = 0.4.
                group.alpha = Mathf.Clamp01(t / 0.25f) * Mathf.Clamp01((3.2f - t) / 0.5f);
                // The bars start 230 units off their edges, their own height, and ease into place
                // over 0.35 s.
                float slide = Mathf.Lerp(230f, 0f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.35f)));
                top.rectTransform.anchoredPosition = new Vector2(0f, slide);
                bottom.rectTransform.anchoredPosition = new Vector2(0f, -slide);
                title.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.5f)));
                flash.color = new Color(1f, 0.85f, 0.4f, Mathf.Lerp(0.28f, 0f, Mathf.Clamp01(t / 0.8f)));
                yield return null;
            }
            if (holder) Destroy(holder);
        }

        /// <summary>
        /// Falls back to level 1 when there is no build system or no state for the id, so every
        /// (level − 1) growth term becomes zero.
        /// </summary>
        static int TurretLevel(int id)
        {
            if (!BuildSystem.Instance || !BuildSystem.Instance.TryGetState(id, out var ps)) return 1;
            return ps.Level;
        }

        /// <summary>
        /// Picks the flame colour from the piece's branch. A missing piece or an unknown branch
        /// gets the default orange, and branch 6 is the only blue one.
        /// </summary>
        internal static Color FlameColour(int id)
        {
            int branch = BuildSystem.Instance && BuildSystem.Instance.TryGetState(id, out var ps) ? ps.Branch : 0;
            switch (branch)
            {
                case 1: return new Color(1f, 0.18f, 0.06f);
                case 2: return new Color(1f, 0.48f, 0.08f);
                case 3: return new Color(1f, 0.1f, 0.03f);
                case 4: return new Color(1f, 0.85f, 0.45f);
                case 5: return new Color(1f, 0.62f, 0.1f);
                case 6: return new Color(0.18f, 0.62f, 1f);
                default: return new Color(1f, 0.52f, 0.12f);
            }
        }

        /// <summary>
        /// Order matters here. Kinds that other systems own return first, then the personal-weapon
        /// range, then tower rigs. After those come the damage number, a sound-only path for
        /// rig-drawn shots, and finally the generic drawing switch. An event handled early never
        /// reaches the damage number or the switch.
        /// </summary>
        void Play(FxEvent e)
        {
            if (e.Kind == FxKind.FinalBoss)
            {
                StartCoroutine(FinalBossCard(e.To));
                return;
            }
            if (e.Kind == FxKind.DeathMark)
            {
                StartCoroutine(DeathPillar(e.From, e.Who));
                // The id is copied into a local before the lambda captures it.
                int id = e.Who;
                var down = PlayerManager.Players.FirstOrDefault(p => p && p.ObjectId == id);
                if (down == Player.LocalPlayer)
                    ChatManager.ChatMessage(L10n.T("prefix") + " " + L10n.T("downSelf"));
                else if (down)
                    ChatManager.ChatMessage(L10n.T("prefix") + " " + L10n.T("downOther", Loot.NameOf(down)));
                return;
            }
            if (e.Kind == FxKind.PieceLost)
            {
                // For this kind, Arg carries the piece type as a byte and Who the level, so an
                // entry reads like "Name Lv7".
                _lost.Add(BuildSystem.PieceName((PieceType)(byte)e.Arg, e.Who) + " Lv" + e.Who);
                if (!_flushing) StartCoroutine(FlushLost());
                return;
            }
            if (e.Kind == FxKind.Announce)
            {
                if (e.Key == "bossFightDown" || e.Key == "bossFightCrashed")
                {
                    // Formats the boss name, the seconds, the players' share, the remainder to 100
                    // and the taken share rounded from From.x. Example: PieceId 70 and From.x 41.6
                    // give 70, 30 and 42.
                    ChatManager.ChatMessage(L10n.T(e.Key, L10n.T("bossName" + (EnemyKind)(byte)e.Who),
                        e.Arg, e.PieceId, 100 - e.PieceId, Mathf.RoundToInt(e.From.x)));
                    return;
                }
                // Any other announcement shows a banner for 3.5 s. Only "clearedBanner" plays
                // WinRound; every other key plays QuestReceived at the local player.
                if (FortressIsland.Instance) FortressIsland.Instance.Banner(L10n.T(e.Key, e.Arg), 3.5f);
                var me = Player.LocalPlayer && Player.LocalPlayer.Transform ? Player.LocalPlayer.Transform.position : Vector3.zero;
                if (e.Key == "clearedBanner") Sound("WinRound", me, 0.8f, AudioDistance.Far);
                else Sound("QuestReceived", me, 0.9f, AudioDistance.Far);
                return;
            }
            if (e.Kind == FxKind.Absorber)
            {
                // For these keys, From is replaced with the start point Weapons computes before
                // the event goes to the boss code.
                if (Weapons.Instance && (e.Key == "suck" || e.Key == "shot" || e.Key == "warden" || e.Key == "angler" || e.Key == "eye"))
                    e.From = Weapons.Instance.Origin(e);
                if (BossFx.Instance) BossMoves.PlayAbsorber(BossFx.Instance, e);
                return;
            }
            // Personal weapons play their own effects.
            byte kind = (byte)e.Kind;
            // Routing goes by raw byte value: kinds 18–26 and 29–34, plus Rocket, Drip and
            // Gatling, belong to personal weapons. A new FxKind placed in those ranges would
            // silently go to Weapons.
            if ((kind >= 18 && kind <= 26) || (kind >= 29 && kind <= 34)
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
                // Arg carries the boss kind as a byte, and To, From and PieceId are passed through
                // unchanged.
                Reveal.Instance.Boss((EnemyKind)(byte)e.Arg, e.To, e.From, e.PieceId);
                return;
            }
            if (e.Kind == FxKind.BossFx)
            {
                if (BossFx.Instance) BossFx.Instance.Play(e);
                return;
            }
            if (e.Kind == FxKind.Fuse)
            {
                StartCoroutine(Fuse(e.PieceId, e.From));
                return;
            }

            // Only piece events, other than Scoop, look for a tower rig. Play takes the event by
            // ref and may change it before the rest of this method reads it; it returns true when
            // it drew the shot.
            var rig = e.PieceId != 0 && e.Kind != FxKind.Scoop ? ConceptRig.Of(e.PieceId) : null;
            bool drawn = rig && rig.Play(ref e);

            // A positive Arg becomes a floating damage number 0.8 above the target. The excluded
            // kinds and keys use Arg for something else, such as Decoy seconds or the Proc gear.
            // Any error in showing the number is swallowed.
            if (e.Arg > 0 && e.Kind != FxKind.Proc && e.Kind != FxKind.Decoy && e.Kind != FxKind.Shield
                && e.Key != "nova" && e.Key != "arcblast")
            {
                try { PlayerUI.AddDamageNumber(e.To + Vector3.up * 0.8f, e.Arg, false); }
                catch { }
            }

            // The tower's own rig drew the shot: only the sound is left to play here.
            if (drawn)
            {
                // Only the low byte of Who is the variant. For Tracer and Zap, only variant 0
                // plays a sound, and a tracer goes through Rattling with drawing off so the sound
                // keeps the rattle's cadence.
                int variant = e.Who & 255;
                if (e.Kind == FxKind.Tracer)
                {
                    if (variant == 0) Rattling(e.PieceId, e.From, e.To, false);
                }
                else if (e.Kind == FxKind.Zap)
                {
                    if (variant == 0) ShotSound(e.Kind, e.From, e.To);
                }
                else if (e.Kind == FxKind.Blast)
                {
                    ShotSound(e.Kind, e.From, e.To);
                    // Blasts from level 20 and higher also tint the screen orange, except
                    // "arcblast".
                    if (e.Key != "arcblast" && TurretLevel(e.PieceId) >= 20)
                        StartCoroutine(ScreenPulse(new Color(1f, 0.55f, 0.12f), 0.22f));
                }
                else if (!(rig.Hook.OwnSounds && e.Kind == ConceptRig.ShotKind(rig.Type)))
                {
                    // Skipped when the rig's hook plays its own sounds and this event is the rig's
                    // own shot kind.
                    ShotSound(e.Kind, e.From, e.To);
                }
                return;
            }

            // Built once, on the first event that reaches this point; every later event reuses the
            // same materials.
            if (!_tracer)
            {
                _tracer = BossVfx.Glow(new Color(1f, 0.82f, 0.35f), 7f);
                _ball = Models.Make(new Color(0.15f, 0.15f, 0.15f), default);
                _blast = BossVfx.Glow(new Color(1f, 0.55f, 0.12f), 6f);
                _spit = Models.Make(new Color(0.35f, 0.85f, 0.4f), new Color(0.2f, 0.6f, 0.25f));
                _bolt = Models.Make(new Color(0.75f, 0.78f, 0.82f), default);
                _zap = BossVfx.Glow(new Color(0.55f, 0.85f, 1f), 8f);
                _fire = BossVfx.Glow(new Color(1f, 0.42f, 0.08f), 5f);
                _heal = BossVfx.Glow(new Color(0.45f, 1f, 0.5f), 5f);
                _mendGlow = BossVfx.Glow(new Color(0.3f, 0.9f, 0.4f), 2.5f);
                _surgeCore = BossVfx.Glow(new Color(0.85f, 1f, 0.8f), 9f);
                _dust = Models.Make(new Color(0.62f, 0.5f, 0.36f), default);
                _water = Models.Make(new Color(0.55f, 0.8f, 1f), new Color(0.4f, 0.7f, 1f));
                _stone = Models.Make(new Color(0.32f, 0.32f, 0.34f), default);
                _shell = Models.Make(new Color(0.18f, 0.16f, 0.15f), new Color(0.4f, 0.12f, 0.05f));
                _sniperTracer = BossVfx.Glow(new Color(0.6f, 0.92f, 1f), 8f);
                _flameCore = Models.Make(new Color(1f, 0.9f, 0.45f), new Color(1f, 0.7f, 0.15f));
                _flameMesh = BuildFlameMesh();
            }

            // With no rig to turn the head, the turret's Head is yawed toward the target here.
            if (!rig && e.PieceId != 0 && e.Kind != FxKind.Scoop) AimTurret(e.PieceId, e.To);

            switch (e.Kind)
            {
                case FxKind.Tracer:
                    // Piece tracers go through rattle aggregation; a tracer with no piece draws a
                    // single line at level 1.
                    if (e.PieceId != 0) Rattling(e.PieceId, e.From, e.To, true);
                    else StartCoroutine(Tracer(e.From, e.To, e.Key, 1));
                    break;
                case FxKind.Cannonball:
                    // The "Cannon" key gets the stone material and a larger ball, and the size
                    // grows 3.5% per level. Example: at level 11, 0.46 × 1.35 ≈ 0.62.
                    StartCoroutine(Arc(e.From, e.To, e.Key == "Cannon" ? _stone : _ball,
                        (e.Key == "Cannon" ? 0.46f : 0.35f) * (1f + 0.035f * (TurretLevel(e.PieceId) - 1)),
                        0.35f, 1.5f, true, e.Key, TurretLevel(e.PieceId)));
                    SoundRandom("ShotgunFireOutside_0", 1, 4, e.From, 0.8f);
                    break;
                case FxKind.Spit:
                    StartCoroutine(Arc(e.From, e.To, _spit, 0.3f, SpitFlight, 6f, false));
                    SoundRandom("PiranhaVomit_V", 1, 3, e.From, 0.8f);
                    break;
                case FxKind.Blast:
                    // A positive Arg is the radius in hundredths, so 350 gives 3.5, except for
                    // "nova". Otherwise the radius is the default 2, growing 5.5% per level for
                    // piece blasts; at level 11 that is 2 × 1.55 = 3.1.
                    float radius = e.Arg > 0 && e.Key != "nova"
                        ? e.Arg / 100f
                        : BlastDefault * (e.PieceId != 0 ? 1f + 0.055f * (TurretLevel(e.PieceId) - 1) : 1f);
                    Explosion(e.To, radius);
                    if (e.PieceId != 0 && e.Key != "arcblast" && TurretLevel(e.PieceId) >= 20)
                        StartCoroutine(ScreenPulse(new Color(1f, 0.55f, 0.12f), 0.22f));
                    // Piece blasts play at full volume and pieceless ones a little quieter.
                    Sound("Explosion", e.To, e.PieceId != 0 ? 1f : 0.85f, AudioDistance.Far);
                    break;
                case FxKind.Harpoon:
                    StartCoroutine(Bolt(e.From, e.To, e.Key));
                    SoundRandom("BowShoot_0", 1, 4, e.From, 0.9f);
                    break;
                case FxKind.Mortar:
                    // Mortar shells grow 3% per level and peak 9 units above the straight path.
                    StartCoroutine(Arc(e.From, e.To, _shell, 0.45f * (1f + 0.03f * (TurretLevel(e.PieceId) - 1)),
                        MortarFlight, 9f, true, e.Key, TurretLevel(e.PieceId)));
                    Sound("BoatFire", e.From, 0.8f);
                    break;
                case FxKind.Zap:
                    StartCoroutine(Zap(e.From, e.To));
                    if (e.PieceId != 0) Sound("Ignite", e.From, 0.6f);
                    break;
                case FxKind.Scoop:
                    // Weapons gets the first chance to show the scoop; the flying blob only
                    // appears when it declines or does not exist.
                    if (!Weapons.Instance || !Weapons.Instance.OnScoop(e))
                        StartCoroutine(Fly(e.From, e.To + Vector3.up * 1.2f));
                    SoundRandom("PickUp_V", 1, 3, e.To, 0.7f, AudioDistance.Close);
                    break;
                case FxKind.Sell:
                    SoundRandom("Sell_0", 1, 3, e.To, 1f);
                    StartCoroutine(Blast(e.To + Vector3.up, 1.6f, _tracer));
                    break;
                case FxKind.Burn:
                    // The reduced-effects setting drops burn puffs entirely.
                    if (!ClientSettings.Reduced)
                        StartCoroutine(Blast(e.To + UnityEngine.Random.insideUnitSphere * 1.5f, 1.4f, _fire));
                    break;
                case FxKind.Heal:
                    StartCoroutine(Zap(e.From, e.To, _heal));
                    if (!ClientSettings.Reduced) StartCoroutine(Blast(e.To, 0.9f, _heal));
                    Sound("QuestReceived", e.To, 0.25f, AudioDistance.Close);
                    break;
                case FxKind.Mend:
                    // Who carries the building id; "free" releases a turret, and "surge" draws the
                    // stronger mend.
                    if (e.Key == "free") Freeing(e.PieceId, e.Who, e.From, e.To);
                    else Mending(e.PieceId, e.Who, e.From, e.To, e.Key == "surge");
                    break;
                case FxKind.Dust:
                    StartCoroutine(Blast(e.To, 2.2f, _dust));
                    SoundRandom("ItemImpactHeavy_V", 1, 3, e.To, 0.8f);
                    break;
                case FxKind.Wave:
                    Splash(e.To, 3f);
                    SoundRandom("WhaleLanding_0", 1, 3, e.To, 1f, AudioDistance.Far);
                    break;
                case FxKind.Decoy:
                    StartCoroutine(Duck(e.To, e.Arg));
                    break;
                case FxKind.Proc:
                    // Arg carries the gear as a byte.
                    GearCards.Instance.Proc((Gear)(byte)e.Arg, e.To);
                    break;
                case FxKind.Snipe:
                    StartCoroutine(Tracer(e.From, e.To, "Sniper", TurretLevel(e.PieceId)));
                    SoundRandom("SniperrifleFireOutside_V", 1, 4, e.From, 0.9f, AudioDistance.Far);
                    break;
                case FxKind.Flame:
                    StartCoroutine(FlameJet(e.From, e.To, FlameColour(e.PieceId)));
                    if (UnityEngine.Random.value < 0.3f) Sound("Ignite", e.From, 0.5f);
                    break;
                case FxKind.Victory:
                    StartCoroutine(Fireworks(e.To));
                    // The victory reveal sits 6 units below the fireworks point.
                    Reveal.Instance.Victory(e.To - Vector3.up * 6f);
                    break;
                case FxKind.Crash:
                    // A failure in the particle call is swallowed so that both sounds still play.
                    try { ParticleManager.Play("BigExplosion", e.To, Vector3.up); }
                    catch { }
                    Sound("Explosion", e.To, 1f, AudioDistance.Far);
                    SoundRandom("WhaleLanding_0", 1, 3, e.To, 1f, AudioDistance.Far);
                    break;
                case FxKind.ChestOpen:
                    StartCoroutine(ChestBurst(e.To, (Rarity)(byte)e.Arg));
                    break;
                case FxKind.BossMusic:
                    // Arg works as a flag: positive turns the music on, and zero or negative turns
                    // it off.
                    BossFightMusic(e.Arg > 0);
                    break;
                case FxKind.RoundEnd:
                    // A positive Arg shows the victory colour; anything else shows defeat.
                    StartCoroutine(RoundEndScreen(e.Arg > 0));
                    break;
            }
        }

        /// <summary>
        /// Sets off 14 confetti bursts 0.35 s apart, about 4.9 s in all, cycling through the three
        /// colours. Every third burst (i = 0, 3, 6, 9, 12) also thumps, five times in total.
        /// </summary>
        IEnumerator Fireworks(Vector3 at)
        {
            Sound("CasinoWinEpic", at, 1f, AudioDistance.Far);
            var kinds = new[] { "Confetti", "RedConfetti", "GreenConfetti" };
            for (int i = 0; i < 14; i++)
            {
                var p = at + new Vector3(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.Range(0f, 5f), UnityEngine.Random.Range(-6f, 6f));
                try { ParticleManager.Play(kinds[i % kinds.Length], p, Vector3.up); }
                catch { }
                if (i % 3 == 0) SoundRandom("ItemImpactHeavy_V", 1, 3, p, 0.4f);
                yield return new WaitForSeconds(0.35f);
            }
        }

        /// <summary>The firing sound of a shot whose look a tower's rig drew itself.</summary>
        public static void ShotSound(FxKind kind, Vector3 from, Vector3 to)
        {
            // Kinds not listed play nothing. Tracer goes through Rapid, so it skips the MayPlay
            // throttle that the others pass through.
            switch (kind)
            {
                case FxKind.Tracer:
                    Rapid("AssaultrifleFireOutside_0", 1, 4, from, 0.3f);
                    break;
                case FxKind.Cannonball:
                    SoundRandom("ShotgunFireOutside_0", 1, 4, from, 0.8f);
                    break;
                case FxKind.Blast:
                    Sound("Explosion", to, 1f, AudioDistance.Far);
                    break;
                case FxKind.Harpoon:
                    SoundRandom("BowShoot_0", 1, 4, from, 0.9f);
                    break;
                case FxKind.Mortar:
                    Sound("BoatFire", from, 0.8f);
                    break;
                case FxKind.Zap:
                    Sound("Ignite", from, 0.6f);
                    break;
                case FxKind.Snipe:
                    SoundRandom("SniperrifleFireOutside_V", 1, 4, from, 0.9f, AudioDistance.Far);
                    break;
                case FxKind.Flame:
                    if (UnityEngine.Random.value < 0.3f) Sound("Ignite", from, 0.5f);
                    break;
            }
        }

        // ---- Boss fight music: every player hears it while one is up ----
        static bool _bossMusicOn;
        /// <summary>
        /// The clip that was playing when boss music began, or null when none was known or it was
        /// already the boss track.
        /// </summary>
        static string _musicBeforeBoss;

        /// <summary>
        /// Reads the music manager's private looping source by reflection. It returns null when
        /// there is no manager or the field is not found.
        /// </summary>
        static AudioSource MusicSource()
        {
            var mm = Object.FindObjectOfType<MusicManager>();
            if (!mm)
            {
                return null;
            }
            var f = typeof(MusicManager).GetField("_musicSourceLooping", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return f?.GetValue(mm) as AudioSource;
        }

        /// <summary>
        /// Plays BossFight1's original music and restores what was playing
        /// before once the fight is over. Client-side only: every player
        /// hears it, nobody else's game is touched.
        /// </summary>
        static void BossFightMusic(bool on)
        {
            // Nothing happens without a MusicManager in the scene. _bossMusicOn makes repeated on
            // or off events harmless.
            if (!Object.FindObjectOfType<MusicManager>()) return;
            if (on)
            {
                if (_bossMusicOn) return;
                _bossMusicOn = true;
                var src = MusicSource();
                // Remembers the clip to return to, but never BossFight1 itself, so a restart
                // cannot resume into the boss track.
                _musicBeforeBoss = src && src.clip && src.clip.name != "BossFight1" ? src.clip.name : null;
                MusicManager.PlayMusic("BossFight1", "BossFightIntro", 5f, true);
            }
            else
            {
                if (!_bossMusicOn) return;
                _bossMusicOn = false;
                MusicManager.StopMusic("BossFight1", "BossFightOutro");
                // Without an Instance to run the coroutine, the earlier music is not resumed.
                if (Instance) Instance.StartCoroutine(ResumeAfterBoss());
            }
        }

        /// <summary>
        /// Waits 1.4 s of real time, then restarts the remembered clip. It skips the restart if
        /// boss music came back on meanwhile, and clears the remembered name either way.
        /// </summary>
        static IEnumerator ResumeAfterBoss()
        {
            yield return new WaitForSecondsRealtime(1.4f);
            if (!_bossMusicOn && !string.IsNullOrEmpty(_musicBeforeBoss))
            {
                MusicManager.PlayMusic(_musicBeforeBoss, "", 5f, true);
            }
            _musicBeforeBoss = null;
        }

        /// <summary>
        /// A full-screen wash, gold for victory and dark red for defeat. It fades in to 0.48 alpha
        /// over 0.55 s, holds for 0.45 s and fades out over 0.7 s, all in real time, about 1.7 s in
        /// total.
        /// </summary>
        IEnumerator RoundEndScreen(bool victory)
        {
            var colour = victory ? new Color(1f, 0.72f, 0.18f) : new Color(0.65f, 0.06f, 0.04f);
            var fade = Hud.Box(Hud.Root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000f, 3000f),
                new Color(colour.r, colour.g, colour.b, 0f), 0f, "Ui");
            fade.raycastTarget = false;
            for (float t = 0; t < 0.55f; t += Time.unscaledDeltaTime)
            {
                fade.color = new Color(colour.r, colour.g, colour.b, 0.48f * Mathf.Clamp01(t / 0.55f));
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.45f);
            for (float t = 0; t < 0.7f; t += Time.unscaledDeltaTime)
            {
                fade.color = new Color(colour.r, colour.g, colour.b, 0.48f * (1f - Mathf.Clamp01(t / 0.7f)));
                yield return null;
            }
            if (fade) Destroy(fade.gameObject);
        }

        /// <summary>
        /// The rarity's byte value is the tier, and every size grows with it. Tiers below 3 play
        /// one of three shiny-catch clips; higher tiers play the fanfare. Example at tier 2: flash
        /// 6.2, shock 6.1 and 60 gold particles. Four rings then rise 0.25 apart, 0.06 s between
        /// each.
        /// </summary>
        IEnumerator ChestBurst(Vector3 at, Rarity rarity)
        {
            var c = GearCatalog.Color(rarity);
            int tier = (byte)rarity;
            Sound(tier < 3 ? "ShinyCreatureCaught_0" + UnityEngine.Random.Range(1, 4) : "CasinoWinEpic", at, 1f, AudioDistance.Far);
            BossVfx.Flash(at + Vector3.up * 1.4f, 3f + tier * 1.6f, c, 0.55f);
            BossVfx.Shock(at + Vector3.up * 0.25f, 3.5f + tier * 1.3f, c, 0.6f);
            BossFx.Burst(at + Vector3.up * 0.8f, "Gold", 24 + tier * 18, 0.22f);
            for (int i = 0; i < 4; i++)
            {
                WeaponFx.Emit(WeaponFx.Rings, at + Vector3.up * (0.5f + i * 0.25f), 1, Vector3.up, c, 4f + tier * 1.4f + i * 1.2f);
                yield return new WaitForSeconds(0.06f);
            }

            // A beam of the rarity's colour rises from the chest, then thins away.
            float w = 0.4f + tier * 0.18f, alpha = 0.55f;
            // Beam width and height come from the tier. Example at tier 2: width 0.76, and the top
            // sits 11 units above the chest.
            var shaft = WeaponFx.Line("ChestBeam", BossVfx.Wash(new Color(c.r, c.g, c.b, alpha)), w);
            var core = WeaponFx.Line("ChestBeamCore", BossVfx.Glow(c, 4f + tier), w * 0.28f);
            foreach (var line in new[] { shaft, core })
            {
                line.positionCount = 2;
                line.SetPosition(0, at + Vector3.up * 0.3f);
                line.SetPosition(1, at + Vector3.up * (7f + tier * 2f));
                line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.45f);
            }
            // The shaft material's colour is animated directly, and the material is destroyed once
            // the beam is gone.
            var shaftMat = shaft.sharedMaterial;
            yield return new WaitForSeconds(0.35f);
            // The shaft narrows along a smoothstep, while the core and the alpha fall
            // quadratically. The loop stops early if either line is destroyed.
            for (float s = 0; s < 1.1f && shaft && core; s += Time.deltaTime)
            {
                float k = s / 1.1f;
                float eased = k * k * (3f - 2f * k);
                shaft.widthMultiplier = w * (1f - eased);
                core.widthMultiplier = w * 0.28f * (1f - k) * (1f - k);
                shaftMat.color = new Color(c.r, c.g, c.b, alpha * (1f - k) * (1f - k));
                yield return null;
            }
            Destroy(shaftMat);
            if (shaft) Destroy(shaft.gameObject);
            if (core) Destroy(core.gameObject);
        }

        /// <summary>
        /// Goes through MayPlay on unscaled time, so the throttle keeps working when the game's
        /// time scale changes. Errors from the audio manager are swallowed.
        /// </summary>
        public static void Sound(string clip, Vector3 at, float volume = 1f, AudioDistance dist = AudioDistance.Regular)
        {
            // Looping clips are never played as one-shots.
            if (clip == "SizzlingLoop" || clip == "FireLoop") return;
            if (!MayPlay(clip, UnityEngine.Time.unscaledTime)) return;
            try { AudioManager.PlayClipAt(clip, at, true, dist, volume, 0.1f); }
            catch { }
        }

        public static void SoundRandom(string prefix, int min, int max, Vector3 at, float volume = 1f, AudioDistance dist = AudioDistance.Regular)
        {
            // The throttle key is the prefix, so all the numbered variants share one throttle
            // slot.
            if (!MayPlay(prefix, UnityEngine.Time.unscaledTime)) return;
            try { AudioManager.PlayRandomClipAt(prefix, min, max, at, true, dist, volume, 0.1f); }
            catch { }
        }

        // Rapid-fire single hits: the weapons' own gunshot clips, made for
        // back-to-back use.
        public static void Rapid(string prefix, int min, int max, Vector3 at, float volume)
        {
            // Never passes through MayPlay; RattleLoop limits these with Audible instead.
            try { AudioManager.PlayRandomClipAt(prefix, min, max, at, true, AudioDistance.Regular, volume, 0f); }
            catch { }
        }

        /// <summary>
        /// Turns only the yaw, which keeps the head level. A target within 0.1 m of the head is
        /// ignored, so LookRotation never gets a near-zero vector.
        /// </summary>
        static void AimTurret(int pieceId, Vector3 target)
        {
            // Only turrets have a Head to turn; walls and traps are fixed.
            var go = BuildSystem.Instance.PieceObject(pieceId);
            var head = go ? go.transform.Find("Head") : null;
            if (!head) return;
            var d = target - head.position;
            d.y = 0;
            if (d.sqrMagnitude > 0.01f) head.rotation = Quaternion.LookRotation(d);
        }

        // Effect blocks return to a pool when finished instead of being
        // destroyed: every shot, step and hit used to create and destroy an
        // object, and turrets, enemies and devices all share these two.
        static readonly Stack<GameObject> Cubes = new Stack<GameObject>();
        /// <summary>
        /// Done sends everything not named as a cube here, so only objects made by Shape belong in
        /// these pools.
        /// </summary>
        static readonly Stack<GameObject> Spheres = new Stack<GameObject>();

        /// <summary>
        /// Pops until it finds an entry that still exists, skipping any that were destroyed, or
        /// else makes a fresh one that survives scene loads. It then sets the material, resets the
        /// scale to one and activates the object. Position and rotation keep whatever the last user
        /// left, so callers set them.
        /// </summary>
        static GameObject Shape(PrimitiveType type, Material mat)
        {
            var pool = type == PrimitiveType.Cube ? Cubes : Spheres;
            GameObject o = null;
            while (pool.Count > 0 && !o) o = pool.Pop();
            if (!o)
            {
                o = WeaponFx.Piece(type == PrimitiveType.Cube ? WeaponFx.Cube : WeaponFx.Ball, mat).gameObject;
                o.name = type == PrimitiveType.Cube ? "FortressFxCube" : "FortressFxBall";
                DontDestroyOnLoad(o);
            }
            o.GetComponent<Renderer>().sharedMaterial = mat;   // small types share a pool
            o.transform.localScale = Vector3.one;
            o.SetActive(true);
            return o;
        }

        /// <summary>
        /// Picks the pool by the object's name. Each pool holds at most 200 objects, and any extra
        /// object is destroyed instead of pooled.
        /// </summary>
        static void Done(GameObject go)
        {
            if (!go) return;
            go.SetActive(false);
            var pool = go.name == "FortressFxCube" ? Cubes : Spheres;
            if (pool.Count < 200) pool.Push(go);
            else Destroy(go);
        }

        // A turret out strafing every few frames is not one shot each time:
        // send the first and refresh its line for as long as it keeps firing.
        class Rattle
        {
            /// <summary>
            /// The latest shot's endpoints, which every new shot overwrites.
            /// </summary>
            public Vector3 From, To;
            /// <summary>
            /// Until is when the rattle stops unless refreshed; Beat is the time between drawn
            /// tracers.
            /// </summary>
            public float Until, Beat;
            public int Level;
            public bool Draw;
        }
        /// <summary>
        /// One rattle per piece id; an id gets a fresh rattle only after its previous one has
        /// expired.
        /// </summary>
        readonly Dictionary<int, Rattle> _rattles = new Dictionary<int, Rattle>();

        /// <summary>
        /// The first shot creates the rattle, taking its level and its firing interval clamped to
        /// 0.07–0.12 s, and starts its loop. Every shot then moves the endpoints and extends the
        /// life by 0.25 s. Example: an interval of 0.05 s becomes 0.07 s, about 14 tracers a
        /// second.
        /// </summary>
        void Rattling(int id, Vector3 from, Vector3 to, bool draw = true)
        {
            if (!_rattles.TryGetValue(id, out var r))
            {
                // Level comes from the tower's own state; the beat matches
                // the weapon's firing rate.
                r = new Rattle { Level = 1, Beat = 0.12f };
                if (BuildSystem.Instance && BuildSystem.Instance.TryGetState(id, out var ps))
                {
                    r.Level = ps.Level;
                    r.Beat = Mathf.Clamp(Catalog.Turret(ps.Type, ps.Level, ps.Branch).Interval, 0.07f, 0.12f);
                }
                _rattles[id] = r;
                StartCoroutine(RattleLoop(id, r));
            }
            r.From = from; r.To = to; r.Until = Time.time + 0.25f; r.Draw = draw;
        }
        /// <summary>
        /// Fires at most once per frame. A loop that falls more than a beat behind restarts its
        /// timing from now rather than firing a burst of late tracers to catch up. The entry is
        /// removed once no shot has refreshed it for 0.25 s.
        /// </summary>
        IEnumerator RattleLoop(int id, Rattle r)
        {
            float next = Time.time;
            while (Time.time < r.Until)
            {
                if (Time.time >= next)
                {
                    next += r.Beat;
                    if (next < Time.time) next = Time.time + r.Beat;
                    if (r.Draw) StartCoroutine(Tracer(r.From, r.To + UnityEngine.Random.insideUnitSphere * 0.25f, "Gun", r.Level));
                    if (Audible(r)) Rapid("AssaultrifleFireOutside_0", 1, 4, r.From, 0.3f);
                }
                yield return null;
            }
            _rattles.Remove(id);
        }

        // Only the rattles nearest the camera are heard.
        bool Audible(Rattle r)
        {
            // Counts the other rattles closer to the camera. Example: with rattles at 10, 20 and
            // 30 m, the first two are heard and the third is not. Without a camera nothing is
            // heard.
            var cam = GameInfo.CurCamera;
            if (!cam) return false;
            var p = cam.transform.position;
            float mine = (r.From - p).sqrMagnitude;
            int closer = 0;
            foreach (var other in _rattles.Values)
                if (other != r && (other.From - p).sqrMagnitude < mine && ++closer >= AudibleRattles) return false;
            return true;
        }

        /// <summary>
        /// Looks up the body every frame and stops as soon as it is gone. For 0.5 s it flashes red
        /// every 1/6 s, about three flashes, and emits sparks every frame.
        /// </summary>
        IEnumerator Fuse(int fish, Vector3 at)
        {
            Sound("Ignite", at, 1f);                           // the gill flare must read as a warning
            var red = new Color(1f, 0.15f, 0.1f);
            float end = Time.time + 0.5f, blink = 0;
            while (Time.time < end)
            {
                var body = BossFx.BodyOf(fish);
                if (!body) yield break;
                var c = body.position + Vector3.up * 0.7f;
                if (Time.time >= blink)
                {
                    blink = Time.time + 0.16666667f;
                    BossVfx.Flash(c, 1.8f, red, 0.12f);
                }
                WeaponFx.Emit(WeaponFx.Sparks("Gold"), c, 2, Vector3.up);
                yield return null;
            }
        }

        /// <summary>
        /// The thickness grows 4.5% per level above 1. Example: at level 21, s = 1.9, so a sniper
        /// line is 0.0665 thick. The line lives 0.09 s for the sniper and 0.05 s otherwise, then
        /// returns to the pool.
        /// </summary>
        IEnumerator Tracer(Vector3 from, Vector3 to, string key = null, int level = 1)
        {
            // The line thickens with the tower's level.
            float s = 1f + 0.045f * (Mathf.Max(1, level) - 1);
            var delta = to - from;
            bool sniper = key == "Sniper";
            bool gun = key == "Gun";
            var go = Shape(PrimitiveType.Cube, sniper ? _sniperTracer : _tracer);
            go.transform.SetPositionAndRotation(from + delta * 0.5f, Quaternion.LookRotation(delta));
            float thick = (sniper ? 0.035f : gun ? 0.06f : 0.05f) * s;   // real rays are thin
            go.transform.localScale = new Vector3(thick, thick, delta.magnitude);
            // Sparks leave the muzzle along the ray, tinted to the weapon, and a
            // small burst kicks back off the far end.
            if (gun)
            {
                // Muzzle sparks scale with level. Example: level 20 gives round(5) = 5.
                WeaponFx.Emit(WeaponFx.Sparks("Gold"), from, Mathf.RoundToInt(2f + level * 0.15f), delta.normalized);
                WeaponFx.Emit(WeaponFx.Sparks("Gold"), to, 2, -delta.normalized + Vector3.up * 0.5f);
            }
            else if (sniper)
            {
                WeaponFx.Emit(WeaponFx.Sparks("Cyan"), from, Mathf.RoundToInt(6f + level * 0.5f), delta.normalized);
                WeaponFx.Emit(WeaponFx.Sparks("Cyan"), to, 6, -delta.normalized + Vector3.up * 0.5f);
            }
            yield return new WaitForSeconds(sniper ? 0.09f : 0.05f);
            Done(go);
        }

        /// <summary>
        /// Particle counts follow the radius within fixed limits. Example: radius 3 gives 12 foam
        /// and 18 drops.
        /// </summary>
        public static void Splash(Vector3 at, float radius)
        {
            BossVfx.Shock(at, radius, SeaBlue, 0.5f);
            WeaponFx.Emit(WeaponFx.Foam, at + Vector3.up * 0.2f, Mathf.Clamp(Mathf.RoundToInt(radius * 4f), 6, 16), Vector3.up);
            WeaponFx.Emit(WeaponFx.Drops, at + Vector3.up * 0.3f, Mathf.Clamp(Mathf.RoundToInt(radius * 6f), 8, 24), Vector3.up);
            WeaponFx.Game("WaterSplash", at);
        }

        /// <summary>
        /// A 0.3 s hop that peaks 1.2 units high and shrinks to 40% by the end.
        /// </summary>
        IEnumerator Fly(Vector3 from, Vector3 to)
        {
            var go = Shape(PrimitiveType.Sphere, _spit);
            go.transform.localScale = Vector3.one * 0.35f;
            float t = 0;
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
        /// Flies for 0.3 s and lingers 0.08 s at the target before returning to the pool. The
        /// harpoon is thinner and longer than other bolts, and its rope ends 0.9 behind the shaft's
        /// centre.
        /// </summary>
        IEnumerator Bolt(Vector3 from, Vector3 to, string key = null)
        {
            var go = Shape(PrimitiveType.Cube, _bolt);
            go.transform.localScale = key == "Harpoon" ? new Vector3(0.06f, 0.06f, 1.8f) : new Vector3(0.08f, 0.08f, 1.4f);
            go.transform.rotation = Quaternion.LookRotation(to - from);
            // A harpoon trails a rope that follows the shaft.
            var rope = key == "Harpoon" ? WeaponFx.Line("HarpoonRope", WeaponFx.RopeMat, 0.035f) : null;
            if (rope)
            {
                rope.positionCount = 2;
                rope.SetPosition(0, from);
                rope.SetPosition(1, from);
            }
            for (float t = 0; t < 0.3f; t += Time.deltaTime)
            {
                go.transform.position = Vector3.Lerp(from, to, t / 0.3f);
                if (rope) rope.SetPosition(1, go.transform.position - go.transform.forward * 0.9f);
                if (key == "Harpoon" && Random.value < 0.25f) WeaponFx.Emit(WeaponFx.Sparks("Gray"), go.transform.position, 1, Vector3.up);
                yield return null;
            }
            WeaponFx.Emit(WeaponFx.Drops, to, 6, Vector3.up);
            yield return new WaitForSeconds(0.08f);
            Done(go);
            if (rope) Destroy(rope.gameObject);
        }

        /// <summary>
        /// The decoy is its own GameObject rather than a pooled shape, and it is destroyed at the
        /// end. It shrinks over its last 0.5 s; for example, with 4 s at t = 3.75, the factor is
        /// 0.5.
        /// </summary>
        IEnumerator Duck(Vector3 at, float seconds)
        {
            var go = new GameObject("FortressDecoy");
            go.transform.position = at;
            Models.Attach("Decoy", go.transform, new Vector3(0.8f, 0.8f, 0.8f), new Vector3(0, 0.4f, 0));
            Sound("QuestReceived", at, 0.6f);
            for (float t = 0; t < seconds && go; t += Time.deltaTime)
            {
                // A little bounce and sway so it reads as a call sound made
                // visible, not a speaker icon.
                go.transform.localScale = Vector3.one * (1f + 0.06f * Mathf.Sin(t * 9f)) * Mathf.Min(1f, (seconds - t) * 2f);
                go.transform.rotation = Quaternion.Euler(0, Mathf.Sin(t * 2f) * 25f, Mathf.Sin(t * 5f) * 6f);
                yield return null;
            }
            if (go) Destroy(go);
        }

        /// <summary>
        /// Three segments, where the two inner joints are jittered up to 0.5 and the last ends
        /// exactly on the target. All three are held 0.09 s, then returned to the pool.
        /// </summary>
        IEnumerator Zap(Vector3 from, Vector3 to, Material mat = null)
        {
            // Arcs jump rather than render a straight line.
            var parts = new GameObject[3];
            Vector3 a = from;
            for (int i = 0; i < 3; i++)
            {
                var b = i == 2 ? to : Vector3.Lerp(from, to, (i + 1) / 3f) + UnityEngine.Random.insideUnitSphere * 0.5f;
                var go = Shape(PrimitiveType.Cube, mat ? mat : _zap);
                var d = b - a;
                go.transform.SetPositionAndRotation(a + d * 0.5f, Quaternion.LookRotation(d));
                go.transform.localScale = new Vector3(0.07f, 0.07f, d.magnitude);
                parts[i] = go;
                a = b;
            }
            yield return new WaitForSeconds(0.09f);
            foreach (var p in parts) Done(p);
        }

        /// <summary>A point along a curve from a to b that rises above the line, so the arc reads as an arc.</summary>
        public static Vector3 MendArc(Vector3 a, Vector3 b, float k)
        {
            // A quadratic Bézier curve whose control point rises 0.4 plus 0.15 per unit of
            // distance. Example: for a distance of 10 the lift is 1.9, and at k = 0.5 the point
            // sits 0.95 above the midpoint.
            var mid = (a + b) * 0.5f + Vector3.up * (0.4f + 0.15f * Vector3.Distance(a, b));
            return Vector3.Lerp(Vector3.Lerp(a, mid, k), Vector3.Lerp(mid, b, k), k);
        }

        /// <summary>
        /// Aims at a point a quarter of the box's half-height above the building's centre. The
        /// tower id goes in the key's high 32 bits, and the uint cast keeps the building id from
        /// sign-extending into them; for example, tower 5 and building 7 give (5 &lt;&lt; 32) | 7.
        /// Beads fly on every call, even when the cap blocks a new tether.
        /// </summary>
        void Mending(int tower, int building, Vector3 from, Vector3 to, bool surge)
        {
            var box = MendBounds(building, to);
            if (building != 0) to = box.center + Vector3.up * box.extents.y * 0.25f;   // over it, not into it

            // One tower mends one building at a time, and re-applied effects land here
            // more than once: restart the line rather than stack a second pair.
            long key = ((long)tower << 32) | (uint)building;
            if (_tethers.TryGetValue(key, out var old) && old.Core)
            {
                old.From = from; old.To = to; old.Until = Time.time + TetherHold; old.Surge = surge;
            }
            else if (_tethers.Count < MaxTethers)
            {
                StartCoroutine(TetherRun(key, from, to, surge));
            }
            StartCoroutine(Beads(from, to, box, building == 0, surge));
        }

        // The live tethers, keyed by caster and target.
        readonly Dictionary<long, Tether> _tethers = new Dictionary<long, Tether>();

        /// <summary>
        /// A live tether. Mending rewrites From, To, Until and Surge on a refresh, and TetherRun
        /// reads them every frame.
        /// </summary>
        class Tether
        {
            public LineRenderer Glow, Core;
            public Vector3 From, To;
            public float Until;
            public bool Surge;
        }

        // ---- Freeing a turret ----
        // The turret is released with a surge tether, a flash where it lifted
        // off and a ring on the ground.
        void Freeing(int tower, int turret, Vector3 from, Vector3 to)
        {
            // Frees the turret, then draws a surge mend to it, then adds the flash, the ground
            // ring and the sparks at its bounds.
            BossMoves.Free(turret);
            Mending(tower, turret, from, to, true);

            var box = MendBounds(turret, to);
            BossVfx.Flash(box.center, 2.6f, new Color(0.85f, 1f, 0.85f), 0.3f);
            BossVfx.Shock(new Vector3(box.center.x, box.min.y + 0.1f, box.center.z), 3f, new Color(0.55f, 1f, 0.6f), 0.45f);
            WeaponFx.Emit(WeaponFx.Sparks("Green"), box.center, ClientSettings.Reduced ? 6 : 16, Vector3.up);
            Sound("ShinyCreatureCaught_0" + UnityEngine.Random.Range(1, 4), box.center, 0.8f, AudioDistance.Far);
        }

        /// <summary>
        /// An existing piece uses its look bounds; a missing piece gets a 1.4 cube at the point. Id
        /// 0 means the lighthouse: a column 5.2 wide and 7.8 tall, centred 0.5 above the point.
        /// </summary>
        static Bounds MendBounds(int building, Vector3 at)
        {
            var go = building != 0 && BuildSystem.Instance ? BuildSystem.Instance.PieceObject(building) : null;
            if (go) return BuildSystem.LookBounds(go);
            return building != 0
                ? new Bounds(at, Vector3.one * 1.4f)
                // No building: the lighthouse is the target, a column around its footing.
                : new Bounds(at + Vector3.up * 0.5f, new Vector3(2f, 3f, 2f) * LighthouseRadius);
        }

        /// <summary>
        /// Both lines start at zero width and are registered under the key before the loop, so a
        /// refresh that arrives during the loop finds them. The caster's rig is looked up from the
        /// key's high 32 bits. The tether stays alive until Until plus the fade; the refreshes
        /// Mending makes are what push Until out.
        /// </summary>
        IEnumerator TetherRun(long key, Vector3 from, Vector3 to, bool surge)
        {
            var t = new Tether { From = from, To = to, Until = Time.time + TetherHold, Surge = surge, Glow = WeaponFx.Line("MendGlow", _mendGlow, 0f), Core = WeaponFx.Line("MendCore", _heal, 0f) };
            t.Glow.positionCount = t.Core.positionCount = ArcPoints;
            _tethers[key] = t;
            var pts = new Vector3[ArcPoints];
            float born = Time.time;
            float sk = surge ? 1f : 0f;
            // A caster with a tether point of its own keeps the ray's start on it.
            var rig = ConceptRig.Of((int)(key >> 32));

            // The ray fades in, breathes while held, and fades out after its hold.
            while (t.Core && t.Glow && Time.time < t.Until + TetherFade)
            {
                if (rig && rig.TetherFrom != null) t.From = rig.TetherFrom();
                // Fades in over 0.15 s, fades out over TetherFade and breathes by ±15%.
                float k = Mathf.Clamp01((Time.time - born) / 0.15f) *
                          Mathf.Clamp01((t.Until + TetherFade - Time.time) / TetherFade) *
                          (0.85f + 0.15f * Mathf.Sin((Time.time - born) * 8f));
                // The surge blend moves at 4 per second, so a switch takes about 0.25 s. At full
                // surge the widths reach 1.7 times normal, for example a glow width of 0.408.
                sk = Mathf.MoveTowards(sk, t.Surge ? 1f : 0f, Time.deltaTime * 4f);
                // Surge in effect: the ray swells and switches to the hotter core
                k *= 1f + 0.7f * sk;
                var core = sk > 0.5f ? _surgeCore : _heal;
                if (t.Core.sharedMaterial != core) t.Core.sharedMaterial = core;
                for (int i = 0; i < ArcPoints; i++) pts[i] = MendArc(t.From, t.To, i / (float)(ArcPoints - 1));
                t.Glow.SetPositions(pts);
                t.Core.SetPositions(pts);
                t.Glow.widthMultiplier = 0.24f * k;   // one plane wide: a ray, not a ribbon
                t.Core.widthMultiplier = 0.06f * k;
                yield return null;
            }
            // The entry is removed only if it is still this tether, so a newer tether under the
            // same key is not dropped.
            if (_tethers.TryGetValue(key, out var cur) && cur == t) _tethers.Remove(key);
            if (t.Glow) Destroy(t.Glow.gameObject);
            if (t.Core) Destroy(t.Core.gameObject);
        }

        IEnumerator Beads(Vector3 from, Vector3 to, Bounds body, bool lighthouse, bool surge)
        {
            // Example for a surge: 3 beads that start 0.15 s apart, so the span is 0.75 s and the
            // last bead flies from 0.3 s to 0.75 s. Bead sizes are 0.2, 0.14 and 0.08, and a bead
            // has zero scale outside its flight.
            int n = ClientSettings.Reduced ? 1 : (surge ? 3 : 2);
            var beads = new GameObject[n];
            for (int i = 0; i < n; i++) beads[i] = Shape(PrimitiveType.Sphere, _heal);

            float span = BeadFlight + 0.15f * (n - 1);
            for (float t = 0; t < span; t += Time.deltaTime)
            {
                for (int i = 0; i < n; i++)
                {
                    if (!beads[i]) continue;
                    float k = Mathf.Clamp01((t - 0.15f * i) / BeadFlight);
                    var q = k * k * (3f - 2f * k);                      // ease in and out; bare Lerp reads robotic
                    beads[i].transform.position = MendArc(from, to, q);
                    beads[i].transform.localScale = Vector3.one *
                        (k <= 0 || k >= 1 ? 0f : 0.2f - 0.06f * i);
                }
                yield return null;
            }
            foreach (var b in beads) Done(b);
            // The burst waits until every bead has landed.
            MendBurst(body, lighthouse);
        }

        // The building mends visibly: plus-signs climb off it and a handful of
        // sparks lift off it. Cheap on purpose -- the beam and the healing itself
        // are what carry the meaning.
        static void MendBurst(Bounds b, bool lighthouse)
        {
            // Four plus-signs rise with random upward speeds, followed by four green sparks.
            var e = b.extents;
            var up = new Vector3(b.center.x, b.max.y, b.center.z);
            var at = up;
            for (int i = 0; i < 4; i++)
            {
                // A lighthouse column has no one roof: the plus-signs rise off a
                // ring of its radius instead.
                if (lighthouse)
                {
                    float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                    at = b.center + new Vector3(Mathf.Cos(ang) * LighthouseRadius,
                        UnityEngine.Random.Range(-0.5f, 1.5f), Mathf.Sin(ang) * LighthouseRadius);
                }
                else at = up + new Vector3(UnityEngine.Random.Range(-e.x, e.x) * 0.8f,
                    UnityEngine.Random.Range(-0.3f, 0.2f), UnityEngine.Random.Range(-e.z, e.z) * 0.8f);
                WeaponFx.Emit(WeaponFx.Pluses, at, 1, default,
                    null, -1, Vector3.up * UnityEngine.Random.Range(1f, 1.7f));
            }
            // On a lighthouse the sparks appear at the last plus-sign's point on the ring, since a
            // column has no roof.
            WeaponFx.Emit(WeaponFx.Sparks("Green"), lighthouse ? at : up, 4, Vector3.up);
        }

        /// <summary>
        /// A sine hop over the straight line, shedding trail particles every 0.06 s. A blast
        /// landing grows 5% per level and is capped at 3.5; level 20 gives 3.04 and level 30 gives
        /// the cap. Otherwise it splashes and waits for the green blast.
        /// </summary>
        IEnumerator Arc(Vector3 from, Vector3 to, Material mat, float size, float flight, float height, bool blastAtEnd, string key = null, int level = 1)
        {
            var ball = Shape(PrimitiveType.Sphere, mat);
            ball.transform.localScale = Vector3.one * size;
            float next = 0;
            for (float t = 0; t < flight; t += Time.deltaTime)
            {
                float k = t / flight;
                ball.transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * height;
                if (t >= next)
                {
                    next = t + 0.06f;
                    // Cannonballs shed sparks and smoke in flight; mortar shells
                    // trail smoke only.
                    if (key == "Cannon")
                    {
                        WeaponFx.Emit(WeaponFx.Sparks("Orange"), ball.transform.position, 3, Vector3.up);
                        WeaponFx.Emit(WeaponFx.Dust, ball.transform.position, 1, Vector3.up);
                    }
                    else if (key == "Mortar")
                    {
                        WeaponFx.Emit(WeaponFx.Dust, ball.transform.position, 2, Vector3.up);
                    }
                }
                yield return null;
            }
            Done(ball);
            if (blastAtEnd)
            {
                // The landing blast grows with the tower's level, capped.
                Sound("Explosion", to, 0.6f);
                Explosion(to, Mathf.Min(3.5f, 1.6f * (1f + 0.05f * (Mathf.Max(1, level) - 1))));
            }
            else
            {
                SoundRandom("ItemHitWaterMedium_V", 1, 3, to, 0.8f);
                yield return Blast(to, 1.2f, _spit);
            }
        }

        // A real explosion is a fireball, a shock ring walking away, sparks and
        // a few smoke puffs.

        static readonly Color BlastOrange = new Color(1f, 0.55f, 0.15f);

        static readonly Color Smoke = new Color(0.36f, 0.33f, 0.3f, 0.85f);

        // The fireball IS the explosion: an unbounded one swallows the arena
        // whatever its damage does.
        public const float BlastCoreMax = 2.4f;

        /// <summary>What one blast looks like, from its radius alone.
        /// Returns (core size, fireball spread, sparks, smoke columns).</summary>
        public static (float core, float spread, int sparks, int smoke) BlastLook(float radius)
        {
            // Example: radius 2 gives core 2.2, spread 2, 16 sparks and 7 smoke puffs. Radius 5
            // gives core 2.4 (capped), spread 5, 28 sparks and 10 puffs (capped from 13).
            return (
                Mathf.Clamp(radius * 1.1f, 0.8f, BlastCoreMax),
                Mathf.Max(0.6f, radius),
                Mathf.Clamp(Mathf.RoundToInt(8 + radius * 4f), 8, 32),
                Mathf.Clamp(Mathf.RoundToInt(3 + radius * 2f), 3, 10));
        }

        /// <summary>
        /// The smoke size follows the radius and is capped at 1.6. Each puff flies outward in a
        /// random flat direction and upward.
        /// </summary>
        public static void Explosion(Vector3 at, float radius)
        {
            var (core, spread, sparks, smoke) = BlastLook(radius);
            BossVfx.Flash(at + Vector3.up * 0.3f, core, BlastOrange, 0.22f);
            BossVfx.Shock(at, spread, BlastOrange, 0.45f);   // the shock ring is the blast's own shape, not the ground's
            WeaponFx.Emit(WeaponFx.Sparks("Orange"), at + Vector3.up * 0.3f, sparks, Vector3.up);
            // Example: radius 2 gives 0.6 + 0.5 = 1.1.
            float dust = Mathf.Min(1.6f, 0.6f + radius * 0.25f);
            for (int i = 0; i < smoke; i++)
                WeaponFx.Emit(WeaponFx.Dust, at + Vector3.up * 0.4f, 1, Vector3.up,
                    Smoke, UnityEngine.Random.Range(0.6f, 1.1f) * dust,
                    UnityEngine.Random.onUnitSphere.Flat().normalized * UnityEngine.Random.Range(1f, 2.5f) +
                    Vector3.up * UnityEngine.Random.Range(1f, 2.5f),
                    UnityEngine.Random.Range(0.6f, 1f));
        }

        /// <summary>
        /// Builds 5 rings × 14 sides = 70 vertices and 4 × 14 × 2 = 112 triangles, one unit long
        /// along z. Both ends are left open.
        /// </summary>
        static Mesh BuildFlameMesh()
        {
            // A cone of stacked rings, widening along +z.
            const int sides = 14, rings = 5;
            var radii = new[] { 0.05f, 0.14f, 0.25f, 0.38f, 0.5f };
            var verts = new Vector3[rings * sides];
            var tris = new int[(rings - 1) * sides * 6];
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < sides; s++)
                {
                    float ang = s * Mathf.PI * 2f / sides;
                    verts[r * sides + s] = new Vector3(Mathf.Cos(ang) * radii[r], Mathf.Sin(ang) * radii[r], r / (float)(rings - 1));
                }
            int n = 0;
            for (int r = 0; r < rings - 1; r++)
                for (int s = 0; s < sides; s++)
                {
                    int next = (s + 1) % sides;
                    int a = r * sides + s, b = r * sides + next;
                    int c = (r + 1) * sides + s, d = (r + 1) * sides + next;
                    tris[n++] = a; tris[n++] = b; tris[n++] = c;
                    tris[n++] = b; tris[n++] = d; tris[n++] = c;
                }
            var mesh = new Mesh { name = "FortressFlameCone", vertices = verts, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Emits every puff in a single frame. Each puff starts within the first 28% of the reach
        /// and gets a speed that carries it the full length within its life. Example: length 6 with
        /// a life of 0.3 gives about 20 units/s. Every fifth puff adds dust, six in all at full
        /// detail.
        /// </summary>
        IEnumerator FlameJet(Vector3 from, Vector3 to, Color flame)
        {
            var delta = to - from;
            float length = Mathf.Max(0.5f, delta.magnitude);
            // A target almost on the nozzle falls back to forward, so the direction is never near
            // zero.
            var dir = delta.sqrMagnitude > 0.01f ? delta.normalized : Vector3.forward;
            int count = ClientSettings.Reduced ? 10 : 26;
            for (int i = 0; i < count; i++)
            {
                // Each puff starts near the nozzle and flies the full reach within its life.
                float k = UnityEngine.Random.value * 0.28f;
                var at = from + dir * (length * k) + UnityEngine.Random.insideUnitSphere * (0.08f + 0.18f * k);
                var heading = Quaternion.Euler(UnityEngine.Random.Range(-9f, 9f), UnityEngine.Random.Range(-9f, 9f), 0f) * dir;
                float life = UnityEngine.Random.Range(0.22f, 0.45f);
                float speed = length / life * UnityEngine.Random.Range(0.82f, 1.08f);
                var tint = Color.Lerp(Color.Lerp(Color.white, flame, 0.25f), flame, UnityEngine.Random.value);
                WeaponFx.Emit(WeaponFx.FlameFor(flame), at, 1, heading, tint, UnityEngine.Random.Range(0.35f, 0.75f), heading * speed, life);
                if (i % 5 == 0)
                    WeaponFx.Emit(WeaponFx.Dust, Vector3.Lerp(from, to, UnityEngine.Random.Range(0.25f, 0.9f)), 1, dir,
                        new Color(0.3f, 0.22f, 0.16f, 0.6f), UnityEngine.Random.Range(0.25f, 0.55f),
                        dir * UnityEngine.Random.Range(3f, 6f), UnityEngine.Random.Range(0.35f, 0.7f));
            }
            BossVfx.Flash(from + dir * 0.2f, 1.3f, flame, 0.09f);
            yield return null;
        }

        /// <summary>
        /// Grows for 0.18 s from 0.4 towards maxSize, with the growth damped by up to 30%, so it is
        /// close to 0.7 of maxSize at the end. It then returns to the pool.
        /// </summary>
        IEnumerator Blast(Vector3 at, float maxSize, Material mat = null)
        {
            var blast = Shape(PrimitiveType.Sphere, mat ? mat : _blast);
            blast.transform.position = at;
            for (float t = 0; t < 0.18f; t += Time.deltaTime)
            {
                float k = t / 0.18f;
                blast.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, maxSize, k) * (1 - k * 0.3f);
                yield return null;
            }
            Done(blast);
        }
    }
}
