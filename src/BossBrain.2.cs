using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BranoVo
{
    /// <summary>
    /// What one boss does: its attack loop, how it moves, its telegraphs and
    /// the fight around them.
    /// </summary>
    public abstract class BossBrain
    {
        public Creature Body;
        public EnemyKind Kind;
        public int Wave;
        public int Tier;
        public int MaxHp;
        public bool Phase2;

        protected float Born;
        // Where the body sits relative to its model, measured once in Init.
        protected float Foot;
        protected float Reach;
        protected float Height;
        protected Vector3 Home;

        bool _warned;
        bool _stunned;
        int _breakDealt;
        int _breakAt;
        bool _breakable;

        internal float NextTrace;

        bool _live;
        float _liveAt;

        internal long ByPlayers;
        internal long ByTurrets;

        Vector3 _detourDir;
        float _detourUntil;
        float _nextTrample;
        float _nextHazard;

        protected abstract IEnumerator Act();

        protected bool Broken { get; private set; }

        /// <summary>Open while a breakable wind-up is under way.</summary>
        public bool Winding => _breakable;

        /// <summary>What the boss is doing right now, for debugging.</summary>
        internal string Trace()
        {
            return $"{Kind} at {Pos:F1} (home {Home:F1}), kinematic {(Rig ? Rig.isKinematic.ToString() : "-")}, alive {Alive}, live {_live}, hp {Body._hp.Value}/{MaxHp}, doing {Run.Doing}";
        }

        /// <summary>Breaks it at once, without the damage a break normally needs.</summary>
        public void DebugBreak()
        {
            _breakable = true;
            TryBreak(true);
        }

        /// <summary>Moves the start of the clock back by the given seconds.</summary>
        internal void Age(float seconds) => Born -= seconds;

        protected Transform T => Body.transform;
        protected Rigidbody Rig => Body.Rig;
        public Vector3 Pos => T.position;

        protected static FortressIsland Isle => FortressIsland.Instance;
        protected static Vector3 Center => FortressIsland.Instance.Center;
        protected static Vector3 Core => Siege.Instance.CorePos;

        protected bool Alive => Body && Body._hp.Value > 0 && Siege.Instance.ServerActive;
        protected float Hp01 => MaxHp > 0 ? (float)Body._hp.Value / MaxHp : 1f;
        protected float SlowFactor => Siege.Instance.SlowOf(Body);

        /// <summary>
        /// Which way a body should look for a direction it is about to move
        /// in, with the model's own turn applied.
        /// </summary>
        protected Quaternion Facing(Vector3 dir)
        {
            Vector3 d = dir.Flat();
            return Quaternion.LookRotation(d.sqrMagnitude > 0.0001f ? d : Forward.Flat()) * BossLooks.Turn(Kind);
        }

        /// <summary>
        /// Straight ahead, in the world frame, with the model's turn undone.
        /// </summary>
        protected Vector3 Forward => T.rotation * Quaternion.Inverse(BossLooks.Turn(Kind)) * Vector3.forward;

        /// <summary>
        /// Joins a live body to a fight: measures the model and freezes its
        /// rigidbodies. When the body may begin is <see cref="Hold"/>'s business.
        /// </summary>
        public void Init(Creature c, EnemyKind kind, int wave, Vector3 home)
        {
            Body = c;
            Kind = kind;
            Wave = wave;
            Tier = Mathf.Clamp(wave / 10, 1, 10);
            Home = home;
            MaxHp = FortressPlugin.Instance.MaxHpOf.TryGetValue(c, out int m) ? m : c._hp.Value;
            Born = Time.time;

            // Nothing moves one of these but the brain.
            foreach (var b in c.GetComponentsInChildren<Rigidbody>())
            {
                b.isKinematic = true;
            }

            var box = BossLooks.WorldBounds(T);
            Foot = T.position.y - box.min.y;
            Reach = Mathf.Max(0.5f, Mathf.Max(box.extents.x, box.extents.z));
            Height = Mathf.Max(0.5f, box.size.y);
        }

        /// <summary>
        /// Runs the entrance, waits out the rest of <paramref name="seconds"/>,
        /// then starts the attack loop.
        /// </summary>
        public void Hold(float seconds)
        {
            Run.Start(HoldThen(seconds));
        }

        IEnumerator HoldThen(float seconds)
        {
            float t0 = Time.time;

            yield return Entrance(seconds);

            float rest = seconds - (Time.time - t0);
            if (rest > 0f)
            {
                yield return rest;
            }

            if (IsBoss)
            {
                Fx.Announce("bossHint" + Kind, 0);
            }

            Run.Start(Live());
        }

        public bool IsLive => _live;

        IEnumerator Live()
        {
            if (!_live) _liveAt = Time.time;
            _live = true;
            while (true)
            {
                yield return Act();
                yield return null;
            }
        }

        /// <summary>
        /// Logs and reports what a fight cost: how long it took, how much of
        /// the boss was taken and who did the damage.
        /// </summary>
        internal void Report(bool down)
        {
            if (!IsBoss || !_live)
            {
                return;
            }
            int seconds = Mathf.RoundToInt(Time.time - _liveAt);
            long total = ByPlayers + ByTurrets;
            int players = total > 0 ? (int)(ByPlayers * 100 / total) : 0;

            int cost = down ? 100
                : MaxHp > 0 && Body ? Mathf.Clamp(Mathf.RoundToInt(100f * (MaxHp - Body._hp.Value) / MaxHp), 0, 100)
                : 0;

            BuildSystem.Log.LogInfo(
                $"Boss fight: {Kind}, wave {Wave}, {PlayerManager.Players.Count} players, {MaxHp} health: " +
                $"{(down ? "down" : "rammed the lighthouse")} after {seconds} s, " +
                $"{cost}% taken (players {ByPlayers}, turrets {ByTurrets}).");

            Fx.BossFight(Kind, down, seconds, players, cost);
        }

        /// <summary>Undoes what an interrupted attack left behind.</summary>
        protected virtual void Interrupted()
        {
            TurretMult = 1f;
        }

        /// <summary>
        /// Where a boss stops relative to the point it was told to go to.
        /// </summary>
        public static Vector3 ArrivalOffset(EnemyKind k, Vector3 at, Vector3 center)
        {
            var away = (at - center).Flat().normalized;
            var left = Vector3.Cross(Vector3.up, away);
            switch (k)
            {
                case EnemyKind.Warden:   return Vector3.down * 7f;
                case EnemyKind.Urchin:   return Vector3.up * 22f;
                case EnemyKind.Angler:   return away * 7f + Vector3.down * 10f;
                case EnemyKind.Kraken:   return Vector3.down * 10f;
                case EnemyKind.Stonefish:return Vector3.down * 8f;
                case EnemyKind.Eye:      return Vector3.up * 35f;
                case EnemyKind.Koi:      return away * 6f + Vector3.down * 9f;
                case EnemyKind.Voxel:    return Vector3.down * 40f;
                case EnemyKind.Steed:    return away * 30f + Vector3.up * (WaterManager.GetWaterHeight(at + away * 30f) - at.y);
                case EnemyKind.Skyfish:  return away * 45f + left * 12f + Vector3.up * 9f;
                default:                 return Vector3.zero;
            }
        }

        /// <summary>
        /// Eases the body from where it is to its home point.
        /// </summary>
        protected virtual IEnumerator Entrance(float seconds)
        {
            var from = Pos;
            var r0 = T.rotation;
            for (float t = 0f; t < 0.8f && Alive; t += Time.deltaTime)
            {
                float f = t / 0.8f;
                float ease = 1f - (1f - f) * (1f - f);
                Put(Vector3.Lerp(from, Home, ease), r0);
                yield return null;
            }
            Put(Home, r0);
        }

        public virtual void Died() { Send("died", Pos, Pos, Mathf.RoundToInt(Reach * 100f), 0); AutoTest.Count("boss_died_" + Kind, 1); }

        public void Stop()
        {
            Run.Stop();
            OnStop();
        }

        /// <summary>Something the brain put down for itself and must take back when stopped.</summary>
        protected virtual void OnStop() { }

        /// <summary>The announcement of the second form.</summary>
        protected virtual IEnumerator SecondForm()
        {
            Shout("bossPhase2");
            Send("phase2", Pos, Pos, 0, 0);
            yield return 1.5f;
        }

        /// <summary>
        /// One frame of the fight: the break check, the second form, the crash
        /// clock, the attack loop and the lingering hazards.
        /// </summary>
        public virtual void Tick()
        {
            if (_breakable && _breakDealt >= _breakAt)
            {
                TryBreak(false);
            }

            if (!Phase2 && Hp01 <= 0.5f && !_stunned && _live)
            {
                Phase2 = true;
                AutoTest.Count("boss_phase2_" + Kind, 1);
                Interrupted();
                Run.Start(Then(SecondForm(), Live()));
            }

            var life = Time.time - Born;
            if (life > 170f && !_warned)
            {
                _warned = true;
                Fx.Announce("bossCrashSoon", 30);
            }
            if (life > 200f)
            {
                Crash();
                return;
            }

            Run.Tick();
            Hazards();

            Siege.Synced(Body);
        }

        static IEnumerator Then(IEnumerator a, IEnumerator b) { yield return a; yield return b; }

        /// <summary>Counts player damage toward a break while a breakable wind-up is open.</summary>
        internal void PlayerDamage(int d)
        {
            if (_breakable)
            {
                _breakDealt += d;
            }
        }

        /// <summary>Breaks the boss once the open wind-up has taken its share.</summary>
        /// <param name="byConch">Break it at once, whatever has been dealt.</param>
        internal bool TryBreak(bool byConch)
        {
            if (!_breakable || (!byConch && _breakDealt < _breakAt))
            {
                return false;
            }
            _breakable = false;
            Broken = true;
            AutoTest.Count("boss_broken_" + Kind, 1);
            Interrupted();
            Run.Start(Then(Reel(), Live()));
            return true;
        }

        /// <summary>An interruption, not a death: stunned and taking extra
        /// damage for a while before it is back.</summary>
        protected virtual IEnumerator Reel()
        {
            _stunned = true;
            Fx.Announce("bossBroken", 0);
            Send("broken", Pos + Vector3.up * (Reach + 0.5f), Pos, 3000, 0);
            TakeMult = 1.5f;
            yield return Fall();
            yield return 3f;
            TakeMult = 1f;
            _stunned = false;
            yield return Recover();
        }

        /// <summary>What the body is doing while it cannot do anything.</summary>
        protected virtual IEnumerator Fall() { yield break; }
        protected virtual IEnumerator Recover() { yield break; }

        // ------------------------------------------------------------------
        // Movement.
        // ------------------------------------------------------------------

        protected void Put(Vector3 p, Quaternion r)
        {
            if (!Rig) { T.SetPositionAndRotation(p, r); return; }
            Rig.MovePosition(p);
            Rig.MoveRotation(r);
        }

        protected void Put(Vector3 p) => Put(p, T.rotation);

        protected static float GroundY(Vector3 p)
        {
            float g = WaterManager.GetWaterHeight(p);
            if (Physics.Raycast(new Vector3(p.x, p.y + 30f, p.z), Vector3.down, out var hit, 80f, GameInfo.LevelLayer))
            {
                g = Mathf.Max(g, hit.point.y);
            }
            return g;
        }

        /// <summary>Where the level is under <paramref name="p"/>, or the water
        /// height where there is none.</summary>
        protected static float LandY(Vector3 p)
        {
            if (!Physics.Raycast(new Vector3(p.x, p.y + 30f, p.z), Vector3.down, out var hit, 80f, GameInfo.LevelLayer))
            {
                return WaterManager.GetWaterHeight(p);
            }
            return hit.point.y;
        }

        protected Vector3 Stand(Vector3 p) => new Vector3(p.x, GroundY(p) + Foot, p.z);

        bool TryDetour(Vector3 dir, out Vector3 move)
        {
            move = Vector3.zero;
            if (Time.time < _detourUntil && _detourDir.sqrMagnitude > 0.01f && !WallAhead(_detourDir).HasValue)
            {
                move = _detourDir;
                return true;
            }
            for (int i = 0; i < 8; i++)
            {
                float angle = (i % 2 == 0 ? 1f : -1f) * (40f + 25f * (i / 2));
                var bearing = (Quaternion.Euler(0, angle, 0) * dir).Flat().normalized;
                if (WallAhead(bearing).HasValue || Mathf.Abs(LandY(Pos + bearing * 1.4f) - LandY(Pos)) > 2.5f)
                {
                    continue;
                }
                _detourDir = bearing;
                _detourUntil = Time.time + 0.8f;
                move = bearing;
                return true;
            }
            return false;
        }

        protected IEnumerator WalkTo(Vector3 goal, float speed, float stopAt, float seconds)
        {
            float t = 0f;
            while (t < seconds && Alive)
            {
                var step = (goal - Pos).Flat();
                if (step.magnitude <= stopAt)
                {
                    yield break;
                }
                var dir = step.normalized;
                var r = Quaternion.RotateTowards(T.rotation, Facing(dir), 220f * Time.deltaTime);

                if (WallAhead(dir) is { } wall)
                {
                    if (TryDetour(dir, out var around))
                    {
                        var p = Pos + around * speed * SlowFactor * Time.deltaTime;
                        Put(Stand(p), Quaternion.RotateTowards(T.rotation, Facing(around), 260f * Time.deltaTime));
                        yield return null;
                    }
                    else
                    {
                        Put(Pos, r);
                        yield return Trample(wall);
                    }
                }
                else
                {
                    var next = Pos + dir * speed * SlowFactor * Time.deltaTime;

                    // Refuse a step that would drop or lift the body too far.
                    if (Mathf.Abs(LandY(next) - LandY(Pos)) > 2.5f)
                    {
                        yield break;
                    }

                    Put(Stand(next), r);
                    yield return null;
                }
                t += Time.deltaTime;
            }
        }

        IEnumerator Trample(PieceState wall)
        {
            if (Time.time >= _nextTrample)
            {
                _nextTrample = Time.time + 0.55f;
                BuildSystem.Instance.ServerDamagePiece(wall.Id, Scaled(55f));
                Send("stomp", wall.Pos, wall.Pos, 0, 0);
            }
            yield return null;
        }

        /// <summary>The wall or turret just ahead of the body in
        /// <paramref name="dir"/>, if any.</summary>
        protected PieceState? WallAhead(Vector3 dir)
        {
            Vector3 ahead = Pos.Flat() + dir * (Reach * 0.8f + 0.8f);
            foreach (var p in BuildSystem.Instance.ServerPieces)
            {
                if (p.Type == PieceType.Wall || Catalog.IsTurret(p.Type))
                {
                    var d = p.Pos.Flat() - ahead;
                    if (d.sqrMagnitude < 1.6f * 1.6f)
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        protected IEnumerator Leap(Vector3 to, float height, float seconds, bool face = true)
        {
            var from = Pos;
            var r0 = T.rotation;
            var r1 = face && (to - from).Flat().sqrMagnitude > 0.01f ? Facing(to - from) : r0;
            for (float t = 0f; t < seconds && Alive; t += Time.deltaTime)
            {
                float f = t / seconds;
                Put(Vector3.Lerp(from, to, f) + Vector3.up * height * 4f * f * (1f - f), Quaternion.Slerp(r0, r1, Mathf.Clamp01(f * 3f)));
                yield return null;
            }
            Put(to, r1);
        }

        protected IEnumerator Glide(Vector3 to, float speed, float bank = 0f)
        {
            while (Alive)
            {
                var dir = to - Pos;
                float step = speed * SlowFactor * Time.deltaTime;
                if (dir.magnitude <= step)
                {
                    Put(to);
                    yield break;
                }
                var r = dir.Flat().sqrMagnitude > 0.01f
                    ? Facing(dir) * Quaternion.Euler(0f, 0f, bank)
                    : T.rotation;
                Put(Pos + dir.normalized * step, Quaternion.RotateTowards(T.rotation, r, 120f * Time.deltaTime));
                yield return null;
            }
        }

        /// <summary>Holds still and turns toward a point.</summary>
        protected IEnumerator Turn(Vector3 toward, float seconds)
        {
            var r0 = T.rotation;
            var r1 = Facing(toward - Pos);
            for (float t = 0f; t < seconds && Alive; t += Time.deltaTime)
            {
                Put(Pos, Quaternion.Slerp(r0, r1, t / seconds));
                yield return null;
            }
            Put(Pos, r1);
        }

        // ------------------------------------------------------------------
        // Telegraphs.
        // ------------------------------------------------------------------

        /// <summary>
        /// Shows a warning for <paramref name="seconds"/>; a breakable one
        /// opens a break window for that long.
        /// </summary>
        protected IEnumerator Warn(string shape, Vector3 a, Vector3 b, float size, float seconds,
                                   bool breakable = false, float breakShare = 0.04f, int extra = 0,
                                   Action<float> during = null)
        {
            Broken = false;
            Send("w." + shape, a, b, Mathf.RoundToInt(seconds * 1000f), Mathf.RoundToInt(size * 100f) + extra * 100000);
            if (breakable)
            {
                _breakable = true;
                _breakDealt = 0;
                _breakAt = Mathf.Max(1, Mathf.RoundToInt(MaxHp * breakShare));
                Send("winding", Pos + Vector3.up * (Reach + 0.3f), Pos, Mathf.RoundToInt(seconds * 1000f), 0);
            }
            if (during == null)
            {
                yield return seconds;
            }
            else
            {
                for (float t = 0f; t < seconds; t += Time.deltaTime)
                {
                    during(t / seconds);
                    yield return null;
                }
            }
            _breakable = false;
        }

        /// <summary>Telegraph only — no break window is opened.</summary>
        protected void WarnOnly(string shape, Vector3 a, Vector3 b, float size, float seconds, int extra = 0)
        {
            Send("w." + shape, a, b, Mathf.RoundToInt(seconds * 1000f), Mathf.RoundToInt(size * 100f) + extra * 100000);
        }

        /// <summary>
        /// Damage that grows with the wave.
        /// </summary>
        protected int Scaled(float baseDmg) => Mathf.Max(1, Mathf.RoundToInt(baseDmg * (1f + 0.06f * (Wave - 1))));

        protected static IEnumerable<PieceState> Pieces => BuildSystem.Instance.ServerPieces;

        protected int Hit(Func<Vector3, bool> inside, float pieceDmg, float playerDmg, float coreDmg,
                          Vector3 from, float knock = 6f)
        {
            int ws = 0;
            if (pieceDmg > 0f)
            {
                foreach (var p in Pieces.Where(p => inside(p.Pos)).ToList())
                {
                    BuildSystem.Instance.ServerDamagePiece(p.Id, Scaled(pieceDmg));
                    ws++;
                }
            }
            if (coreDmg > 0f && inside(Core))
            {
                Siege.Instance.DamageCore(Scaled(coreDmg));
            }
            if (playerDmg > 0f)
            {
                HurtPlayers(inside, Scaled(playerDmg), from, knock);
            }
            return ws;
        }

        /// <summary>Hurts and knocks back every target inside, at most 70 each.</summary>
        protected static void HurtPlayers(Func<Vector3, bool> inside, int dmg, Vector3 from, float knock)
        {
            foreach (var p in Targets.ToList())
            {
                if (inside(p.Transform.position))
                {
                    var away = (p.Transform.position - from).Flat();
                    Siege.HurtPlayer(p, Mathf.Min(70, dmg), (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * knock + Vector3.up * knock * 0.5f);
                }
            }
        }

        /// <summary>Every living player, unless the test harness ignores players.</summary>
        protected static IEnumerable<Player> Targets => AutoTest.IgnorePlayers
            ? Enumerable.Empty<Player>()
            : PlayerManager.AlivePlayers.Where(p => p && p.Transform);

        protected static Func<Vector3, bool> Circle(Vector3 c, float r) =>
            p => (p - c).Flat().sqrMagnitude <= r * r;

        protected static Func<Vector3, bool> Lane(Vector3 a, Vector3 b, float width)
        {
            var d = (b - a).Flat();
            float len = d.magnitude;
            var dir = len > 0.01f ? d / len : Vector3.forward;
            return p =>
            {
                var rel = (p - a).Flat();
                float along = Vector3.Dot(rel, dir);
                return along >= -0.5f && along <= len + 0.5f
                    && (rel - dir * along).sqrMagnitude <= width * width * 0.25f;
            };
        }

        protected static Func<Vector3, bool> Cone(Vector3 apex, Vector3 dir, float range, float halfAngle)
        {
            var d = dir.Flat().normalized;
            return p =>
            {
                var rel = (p - apex).Flat();
                return rel.sqrMagnitude <= range * range && Vector3.Angle(d, rel) <= halfAngle;
            };
        }

        /// <summary>Strike once per body, pieces and players separately — a
        /// sweep that crosses over itself should not count double.</summary>
        protected void HitOnce(HashSet<int> done, HashSet<Player> hurt, Func<Vector3, bool> inside,
                               float pieceDmg, float playerDmg, float coreDmg, Vector3 from, float knock = 6f)
        {
            foreach (var p in Pieces.Where(p => pieceDmg > 0f && !done.Contains(p.Id) && inside(p.Pos)).ToList())
            {
                done.Add(p.Id);
                BuildSystem.Instance.ServerDamagePiece(p.Id, Scaled(pieceDmg));
            }
            if (coreDmg > 0f && !done.Contains(-1) && inside(Core))
            {
                done.Add(-1);
                Siege.Instance.DamageCore(Scaled(coreDmg));
            }
            foreach (var p in Targets.ToList())
            {
                if (playerDmg > 0f && !hurt.Contains(p) && inside(p.Transform.position))
                {
                    hurt.Add(p);
                    var away = (p.Transform.position - from).Flat();
                    Siege.HurtPlayer(p, Mathf.Min(70, Scaled(playerDmg)), (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * knock + Vector3.up * knock * 0.5f);
                }
            }
        }

        int _lastPick = -1;

        /// <summary>
        /// What to use next, by weight — never the same as last time while
        /// there is another choice.
        /// </summary>
        protected int Pick(params float[] w)
        {
            float total = 0f;
            for (int i = 0; i < w.Length; i++)
            {
                if (i == _lastPick && w.Count(x => x > 0f) > 1) continue;
                total += Mathf.Max(0f, w[i]);
            }
            float roll = Random.value * total;
            for (int i = 0; i < w.Length; i++)
            {
                if (i == _lastPick && w.Count(x => x > 0f) > 1) continue;
                if (w[i] <= 0f) continue;
                roll -= w[i];
                if (roll <= 0f)
                {
                    return _lastPick = i;
                }
            }
            return _lastPick = Array.FindLastIndex(w, x => x > 0f);
        }

        /// <summary>
        /// Seconds of quiet between attacks: 3.2 → 1.6 over the tiers, ×0.7 in
        /// the second form.
        /// </summary>
        protected float Breath => Mathf.Lerp(3.2f, 1.6f, (Tier - 1) / 9f) * (Phase2 ? 0.7f : 1f);

        /// <summary>Far enough to clear the island from wherever the lane
        /// starts, capped at <paramref name="max"/>.</summary>
        protected static Vector3 Across(Vector3 a, Vector3 dir, float max, float edge = 27f)
        {
            dir = dir.Flat().normalized;
            var rel = (a - Center).Flat();
            float t = Vector3.Dot(rel, dir), disc = rel.sqrMagnitude - edge * edge;
            float reach = t * t - disc > 0f ? -t + Mathf.Sqrt(t * t - disc) : max;
            var p = a + dir * Mathf.Clamp(reach, 6f, max);
            p.y = GroundY(p);
            return p;
        }

        /// <summary>A point around <paramref name="near"/> that is still this island.</summary>
        protected static Vector3 SpotNear(Vector3 near, float min, float max)
        {
            for (int i = 0; i < 12; i++)
            {
                var p = near + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(min, max);
                if ((p - Center).Flat().magnitude <= 25f && LandY(p) > WaterManager.GetWaterHeight(p) + 0.3f)
                {
                    p.y = LandY(p);
                    return p;
                }
            }
            var f = Vector3.Lerp(near, Center, 0.3f);
            f.y = GroundY(f);
            return f;
        }

        protected static EnemyKind KindOf(Creature c)
        {
            return Enemies.Instance.TryGet(c, out EnemyTag t) ? t.Kind : EnemyKind.Runner;
        }

        /// <summary>
        /// The piece with the highest score among those that qualify.
        /// </summary>
        protected static PieceState? Best(Func<PieceState, bool> where, Func<PieceState, float> score)
        {
            PieceState? best = null;
            float bestScore = float.MinValue;
            foreach (var p in Pieces)
            {
                if (!where(p))
                {
                    continue;
                }
                float s = score(p);
                if (s > bestScore)
                {
                    bestScore = s;
                    best = p;
                }
            }

            return best;
        }

        protected PieceState? NearestPiece(float range, Func<PieceState, bool> where = null)
        {
            return Best(p => (where == null || where(p)) && (p.Pos - Pos).Flat().magnitude <= range, p => -(p.Pos - Pos).Flat().sqrMagnitude);
        }

        protected IEnumerable<PieceState> TurretsNear(float range)
        {
            return Pieces.Where(p => Catalog.IsTurret(p.Type) && (p.Pos - Pos).Flat().magnitude <= range);
        }

        protected static Player SomePlayer(Vector3 near, float range)
        {
            return Targets.Where(p => (p.Transform.position - near).Flat().magnitude <= range).OrderBy(_ => Random.value).FirstOrDefault();
        }

        /// <summary>
        /// What the boss should go for: most of the time the best-placed
        /// turret, otherwise the core.
        /// </summary>
        protected Vector3 Heart()
        {
            var turret = Best(p => Catalog.IsTurret(p.Type),
                p => -(p.Pos - Pos).Flat().sqrMagnitude * 0.3f - (p.Pos - Core).Flat().sqrMagnitude);
            return turret is { } t && Random.value < 0.7f ? t.Pos : Core;
        }

        protected static Vector3 GapDir(int gap)
        {
            float angle = FortressIsland.GapAngles[(gap % 3 + 3) % 3] * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }

        protected static int NearestGap(Vector3 p)
        {
            var away = (p - Center).Flat();
            int best = 0;
            float bestA = 999f;
            for (int i = 0; i < 3; i++)
            {
                float a = Vector3.Angle(away, GapDir(i));
                if (a < bestA)
                {
                    bestA = a;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// A pool that keeps hurting until its time runs out.
        /// </summary>
        readonly List<(Vector3 center, float r, float until, int playerDmg, int pieceDmg)> _hazards = new List<(Vector3, float, float, int, int)>();

        protected void Hazard(Vector3 at, float r, float seconds, int playerDmg, int pieceDmg)
            => _hazards.Add((at, r, Time.time + seconds, playerDmg, pieceDmg));

        /// <summary>
        /// Applies every live pool twice a second and drops the ones that are over.
        /// </summary>
        void Hazards()
        {
            if (_hazards.Count == 0 || Time.time < _nextHazard)
            {
                return;
            }
            _nextHazard = Time.time + 0.5f;
            _hazards.RemoveAll(h => Time.time > h.until);
            foreach (var h in _hazards)
            {
                if (h.pieceDmg > 0)
                {
                    foreach (var p in Pieces.Where(p => (p.Pos - h.center).Flat().sqrMagnitude <= h.r * h.r).ToList())
                    {
                        BuildSystem.Instance.ServerDamagePiece(p.Id, h.pieceDmg);
                    }
                }
                if (h.playerDmg > 0)
                {
                    foreach (var p in Targets.ToList())
                    {
                        if ((p.Transform.position - h.center).Flat().sqrMagnitude <= h.r * h.r
                            && Mathf.Abs(p.Transform.position.y - h.center.y) < 3f)
                        {
                            Siege.HurtPlayer(p, h.playerDmg, Vector3.up);
                        }
                    }
                }
            }
        }

        protected Creature Summon(EnemyKind kind, Vector3 at, BossBrain brain, float hpShare)
        {
            int hp = Mathf.Max(1, Mathf.RoundToInt(EnemyCatalog.Of(kind).BaseHp * FortressPlugin.Instance.WaveHpMult * hpShare));
            var c = FortressPlugin.Instance.ServerSpawnPuppet(kind, at, Quaternion.LookRotation((Core - at).Flat().sqrMagnitude > 0.01f ? (Core - at).Flat() : Vector3.forward), hp);
            if (c)
            {
                Bosses.Instance.ServerAddMinion(c, brain, kind, Wave);
            }
            return c;
        }

        /// <summary>One boss effect, sent on behalf of this body.</summary>
        protected void Send(string key, Vector3 a, Vector3 b, int arg = 0, int who = 0)
        {
            BossFx.Send(key, Body, a, b, arg, who);
        }

        /// <summary>Announces a line once per boss, or every time when <paramref name="always"/>.</summary>
        protected void Shout(string key, bool always = false) { if (_shouted.Add(key) | always) Fx.Announce(key, 0); }

        readonly HashSet<string> _shouted = new HashSet<string>();

        /// <summary>
        /// What a body on the ground does to the board around it and, when
        /// close, to the core.
        /// </summary>
        public void Aura()
        {
            if (Pos.y - GroundY(Pos) > Foot + 2.5f)
            {
                return;
            }
            float r = Reach + 0.6f;
            BuildSystem.Instance.ServerDamageArea(Pos, r, Mathf.RoundToInt((15 + Wave) * 0.5f));
            if ((Core - Pos).Flat().magnitude < r + 2f)
            {
                Siege.Instance.DamageCore(Mathf.RoundToInt((20 + Wave) * 0.5f));
            }
        }

        /// <summary>
        /// Rams the lighthouse: the more health is left, the more of the core
        /// it takes. Then the body is removed.
        /// </summary>
        void Crash()
        {
            float share = MaxHp > 0 ? Mathf.Clamp01((float)Body._hp.Value / MaxHp) : 1f;
            Siege.Instance.DamageCore(Mathf.RoundToInt(Siege.Instance.CoreMax * Mathf.Lerp(0.15f, 0.6f, share)));
            Fx.Send(FxKind.Crash, Core + Vector3.up * 2f, Core + Vector3.up * 2f, 0, 0, 0);
            Fx.Announce("bossCrashed", 0);
            Report(false);
            AutoTest.Count("boss_crashed", 1);
            Stop();
            Body.DestroyItem(0, 255);
        }

        public float CrashIn => Mathf.Max(1f, Born + 200f - Time.time);

        public bool IsBoss = true;
        public float TakeMult = 1f;
        public float TurretMult = 1f;
        internal readonly Runner Run = new Runner();
    }
}
