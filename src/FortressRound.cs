/*
 * The round loop, run by the host in the plug-in's Update. A round starts with a build phase;
 * when its countdown ends (or the host's ready key ends it) a wave spawns from EnemyCatalog, with
 * a boss every tenth wave. Every walker is tagged, registered with Siege and kept in Alive and
 * MaxHpOf; a kill pays the walker's reward, rolls loot, counts for the stats and leaves a corpse.
 * A cleared wave pays its bonus, checkpoints the run and starts the next build phase. The round
 * ends when the core falls, everyone is down, the last wave is cleared or the host stops it; then
 * the run is settled and a RoundResult goes to every client. The test keys live here too: polled
 * each frame, sent to the host from a client, and run by HostTestKey.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo
{
    public partial class FortressPlugin
    {
        /// <summary>
        /// Each frame on the host, Update moves the round between a build countdown and a fight.
        /// The countdown is the absolute deadline _buildUntil. StartWave launches the SpawnWave
        /// coroutine, and ReapDead moves creatures whose health ran out from Alive into OnKilled. A
        /// fight ends through WaveCleared once spawning has finished and Alive is empty. _round is
        /// a generation counter: EndRound and DebugJumpToWave bump it, so spawn coroutines still
        /// waiting stop adding enemies. _practice is set by every cheat path and changes how the
        /// run is saved and settled. TestKey routes each test key, locally or over the network,
        /// into HostTestKey.
        /// </summary>
        public const float FirstBuildSeconds = 45f, BuildSeconds = 30f;
        /// <summary>
        /// SpawnGap is the wait in seconds between two walkers in SpawnWave, so a 20-walker wave
        /// takes about 7 seconds to spawn fully.
        /// </summary>
        const float SpawnGap = 0.35f, ReadyHold = 1f;   // during a fight the ready key is held this long: a tap does nothing

        /// <summary>
        /// _buildUntil is compared with Time.time, not counted down. _readyHeld holds the seconds
        /// the ready key has been held during a fight, and PollKeys resets it to zero on release or
        /// in build time.
        /// </summary>
        float _buildUntil, _readyHeld;
        /// <summary>
        /// _cleared is the last wave counted as done and feeds the checkpoint and settlement.
        /// _pendingBonus holds bonuses of waves called early until the next clear. _lastTestBoss
        /// stays -1 until the first F1 boss. _round is the generation each coroutine captures.
        /// </summary>
        int _cleared, _pendingBonus, _lastTestBoss = -1, _round;
        /// <summary>
        /// _practice is reset only by StartRound. While it is set, WaveCleared clears the save
        /// instead of writing it and EndRound grants no souls. _spawning keeps Update from reading
        /// an empty Alive as a cleared wave while walkers are still to come.
        /// </summary>
        bool _practice, _spawning;
        /// <summary>
        /// _kinds lets OnKilled look up the kind and elite flag of a dead creature. Its entries go
        /// on kill, when the creature is found destroyed, or when the whole round is wiped.
        /// </summary>
        readonly Dictionary<Creature, (EnemyKind kind, bool elite)> _kinds = new Dictionary<Creature, (EnemyKind, bool)>();

        /// <summary>How many walkers a wave brings, bosses aside.</summary>
        public static int WaveSize(int wave) => Mathf.Min(6 + 2 * wave, 60);

        /// <summary>HP multiplier of a wave: a tenth more for each wave after the first.</summary>
        public static float HpMultOf(int wave) => 1f + 0.1f * (wave - 1);

        /// <summary>Waves ending in 5 bring elites: every fourth walker of them.</summary>
        public static bool EliteWave(int wave) => wave % 10 == 5;

        /// <summary>The walker kinds a wave may bring: those whose first wave has come.</summary>
        public static EnemyKind[] KindsFor(int wave) => System.Enum.GetValues(typeof(EnemyKind)).Cast<EnemyKind>()
            .Where(k => !EnemyCatalog.IsPuppet(k) && EnemyCatalog.Of(k).FirstWave <= wave).ToArray();

        /// <summary>The kinds of one wave, in spawn order, with the elite flag.</summary>
        public static List<(EnemyKind kind, bool elite)> Composition(int wave, System.Random rng)
        {
            // The kinds are worked out once per wave, and each slot then draws one uniformly with
            // replacement, so the same rng seed gives the same list.
            var kinds = KindsFor(wave);
            var list = new List<(EnemyKind, bool)>();
            // For wave 5: WaveSize is 16 and the wave is elite, so slots 3, 7, 11 and 15 are
            // elite. From wave 27 on the size stays at the cap of 60.
            for (int i = 0; i < WaveSize(wave); i++)
                list.Add((kinds[rng.Next(kinds.Length)], EliteWave(wave) && i % 4 == 3));
            return list;
        }

        /// <summary>
        /// PollKeys runs first and on every instance, so keys and the panel work on clients and
        /// between rounds. Everything after it is host round logic.
        /// </summary>
        void Update()
        {
            PollKeys();
            if (!Running) return;
            // When the server is gone, the round only stops running here; the steps of EndRound
            // are not run.
            if (!InstanceFinder.IsServerStarted) { Running = false; Say("notHost"); return; }
            // Kills of this frame are paid before the core and wipe checks below can end the
            // round.
            ReapDead();
            Stats.TrackDowns();
            if (Siege.Instance.CoreDestroyed) { Say("coreDown"); Fx.Announce("coreDown"); EndRound(true, false); return; }
            // The Players.Count guard keeps an empty player list from counting as a wipe.
            if (PlayerManager.Players.Count > 0 && PlayerManager.AlivePlayers.Count == 0) { Say("wipe"); Fx.Announce("wipe"); EndRound(false, false); return; }
            if (InBuildTime)
            {
                // While frozen, the deadline moves forward by each frame's time, so the remaining
                // build time stays the same.
                if (Frozen) _buildUntil += Time.deltaTime;
                else if (Time.time >= _buildUntil) StartWave(WaveNow + 1);
            }
            else if (!_spawning && Alive.Count == 0) WaveCleared();
            // The countdown is rounded up: 12.2 seconds left shows as 13. During a fight it is
            // sent as 0.
            Siege.Instance.ServerProgress(WaveNow, Alive.Count, InBuildTime, InBuildTime ? Mathf.CeilToInt(_buildUntil - Time.time) : 0);
        }

        /// <summary>
        /// Each message gets the localized prefix and goes to the game chat.
        /// </summary>
        static void Say(string key, params object[] args) => ChatManager.ChatMessage(L10n.T("prefix") + " " + L10n.T(key, args));

        /// <summary>Starts a round around the core spot, or resumes a checkpointed run there.</summary>
        public void StartRound(Vector3 near)
        {
            // A second call while a round runs, or a call on a client, does nothing.
            if (Running || !InstanceFinder.IsServerStarted) return;
            Running = true;
            // Round counters, tracked enemies, freeze and boss grace are reset before the siege
            // starts, so nothing carries over from an earlier round.
            _cleared = 0; _pendingBonus = 0; _practice = false;
            Alive.Clear(); MaxHpOf.Clear(); _kinds.Clear();
            Frozen = false;
            Bosses.GraceUsed = false;
            Stats.Reset();
            Siege.Instance.ServerStart(near);
            Loot.Instance.ServerNewRound();
            // A checkpoint found by RunSave.Load replaces the fresh start: pieces, core health and
            // coins are restored before the build phase.
            if (RunSave.Load(out var snap))
            {
                BuildSystem.Instance.ServerClearAll();
                BuildSystem.Instance.ServerRestorePieces(snap.Pieces);
                // The core is damaged by the missing health: CoreMax 1000 and a saved 600 deal
                // 400. A saved value above the maximum is clamped, so it deals 0.
                Siege.Instance.ServerDamageCoreForTest(Siege.Instance.CoreMax - Mathf.Min(snap.CoreHp, Siege.Instance.CoreMax));
                // Coins are only topped up to the saved amount, never taken away.
                if (snap.Coins > Siege.Instance.ServerCoins) Siege.Instance.ServerPay(snap.Coins - Siege.Instance.ServerCoins);
                // A saved NextWave of 7 sets _cleared to 6, so the build phase leads into wave 7.
                _cleared = snap.NextWave - 1;
                BeginBuild(_cleared, BuildSeconds);
                Say("runResumed", snap.NextWave);
                Fx.Announce("runResumedShort", snap.NextWave);
            }
            else
            {
                BeginBuild(0, FirstBuildSeconds);
                Say("start", Loot.Instance.Vault.Best);
                Say("startHint", BuildSystem.BuildKey.Value, ReadyKeyName);
            }
            Logger.LogInfo("Round started at " + Siege.Instance.CorePos);
        }

        /// <summary>
        /// BeginBuild takes the last cleared wave and keeps it as WaveNow. WaveHpMult already
        /// previews the next wave: BeginBuild(4) gives HpMultOf(5) = 1.4.
        /// </summary>
        void BeginBuild(int wave, float seconds)
        {
            WaveNow = wave;
            WaveHpMult = HpMultOf(Mathf.Max(1, wave + 1));
            InBuildTime = true;
            // Update starts wave WaveNow + 1 once Time.time reaches this deadline.
            _buildUntil = Time.time + seconds;
        }

        /// <summary>Ends the build phase now.</summary>
        public void SkipBuildTime() { if (Running && InBuildTime) _buildUntil = Time.time; }

        /// <summary>
        /// Max makes an extension after a passed deadline count from now: deadline 10 s ago plus 20
        /// gives now + 20.
        /// </summary>
        public void DebugExtendBuild(float seconds) { if (Running && InBuildTime) _buildUntil = Mathf.Max(_buildUntil, Time.time) + seconds; }

        /// <summary>
        /// SpawnWave, ReapDead and OnKilled all read WaveNow and WaveHpMult, so StartWave sets both
        /// before anything spawns.
        /// </summary>
        void StartWave(int wave)
        {
            WaveNow = wave;
            WaveHpMult = HpMultOf(wave);
            InBuildTime = false;
            // A fresh seed from Unity's random number generator gives each wave a new composition.
            var list = Composition(wave, new System.Random(Random.Range(0, int.MaxValue)));
            // The announced count includes the boss on every tenth wave: wave 10 reports 26
            // walkers plus 1.
            Say("wave", wave, list.Count + (wave % 10 == 0 ? 1 : 0), WaveHpMult.ToString("0.0"));
            Fx.Announce(EliteWave(wave) ? "eliteBanner" : "waveBanner", wave);
            // The coroutine gets the current _round so it can tell when this round has been ended
            // or replaced.
            StartCoroutine(SpawnWave(wave, list, _round));
        }

        IEnumerator SpawnWave(int wave, List<(EnemyKind kind, bool elite)> list, int round)
        {
            _spawning = true;
            // The boss comes first. The walkers wait until SpawnBoss has finished, including its
            // reveal delay.
            if (wave % 10 == 0) yield return SpawnBoss(EnemyCatalog.BossFor(wave), wave, round);
            // gap is the spawn point index passed to WalkerSpawn. It starts at 0, 1 or 2 and goes
            // up by one per walker.
            int gap = Random.Range(0, 3);
            foreach (var (kind, elite) in list)
            {
                // A bumped _round or a stopped round ends the coroutine at once. EndRound and
                // DebugJumpToWave clear _spawning themselves.
                if (!Running || round != _round) yield break;
                var island = FortressIsland.Instance;
                // A failure stops the rest of the wave with break, so _spawning is still cleared
                // and walkers already out keep fighting.
                if (!island || !island.WalkerSpawn(gap++, out var at)) { Say("noLand"); break; }
                if (!SpawnWalker(kind, elite, at)) { Say("noCreatures"); break; }
                yield return new WaitForSeconds(SpawnGap);
            }
            _spawning = false;
        }

        /// <summary>The RunningFish spawnables that walkers are made from.</summary>
        List<Item> WalkerPool() => _creaturePool.Value.Split(',').Select(n => GameInfo.GetSpawnable(n.Trim()))
            .Where(i => i && i.GetComponent<RunningFish>()).ToList();

        /// <summary>
        /// SpawnBody creates the body under the server's dynamic holder and spawns it on the
        /// network. Only then are health and max health set, and MaxHpOf stores the max.
        /// </summary>
        Creature SpawnBody(Item prefab, Vector3 at, Quaternion rot, int hp)
        {
            var item = Instantiate(prefab, at, rot, Server.Instance.DynamicObjectsHolder);
            Server.Instance.Spawn(item.gameObject);
            var c = item.Creature;
            c._hp.Value = hp;
            MaxHpOf[c] = hp;
            return c;
        }

        /// <summary>
        /// Every tracked enemy passes through here, so the tag, the siege registration, Alive and
        /// _kinds stay in step.
        /// </summary>
        void Register(Creature c, EnemyKind kind, bool elite)
        {
            Enemies.Instance.ServerTag(c, kind, elite);
            Siege.Instance.RegisterWalker(c);
            Alive.Add(c);
            _kinds[c] = (kind, elite);
        }

        /// <summary>
        /// SpawnWalker rebuilds the walker pool from the configured list on each call. An empty
        /// pool returns false, and SpawnWave then stops with "noCreatures".
        /// </summary>
        bool SpawnWalker(EnemyKind kind, bool elite, Vector3 at)
        {
            var pool = WalkerPool();
            if (pool.Count == 0) return false;
            var stats = EnemyCatalog.Of(kind);
            // With BaseHp 20 on a non-elite walker at multiplier 1.4: 20 × 1.4 = 28 HP. The result
            // is never below 1.
            int hp = Mathf.Max(1, Mathf.RoundToInt(stats.BaseHp * WaveHpMult * (elite ? EnemyCatalog.EliteHp : 1f)));
            // The walker faces the core along the flattened direction. The sqrMagnitude test falls
            // back to no rotation when it stands within 0.1 units of the core.
            var toCore = (Siege.Instance.CorePos - at).Flat();
            var c = SpawnBody(pool[Random.Range(0, pool.Count)], at, toCore.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toCore) : Quaternion.identity, hp);
            Register(c, kind, elite);
            return true;
        }

        /// <summary>Spawns and registers one enemy of a kind, at the wave's HP.</summary>
        public Creature ServerSpawnMinion(EnemyKind kind, Vector3 at)
        {
            // Puppets take the wave multiplier but never the elite factor.
            if (EnemyCatalog.IsPuppet(kind))
                return ServerSpawnPuppet(kind, at, Quaternion.identity, Mathf.Max(1, Mathf.RoundToInt(EnemyCatalog.Of(kind).BaseHp * WaveHpMult)));
            // The new creature is the last entry of Alive. The result is null when the spawn
            // failed and Alive did not grow.
            int before = Alive.Count;
            return SpawnWalker(kind, false, at) && Alive.Count > before ? Alive[Alive.Count - 1] : null;
        }

        /// <summary>A puppet body for a boss or a boss's summon, tagged and counted as alive.</summary>
        public Creature ServerSpawnPuppet(EnemyKind kind, Vector3 at, Quaternion rot, int hp)
        {
            // With no spawnable for the kind's body, nothing is spawned or registered and the
            // caller gets null.
            var prefab = GameInfo.GetSpawnable(BossLooks.BodyOf(kind));
            if (!prefab) return null;
            var c = SpawnBody(prefab, at, rot, hp);
            Register(c, kind, false);
            return c;
        }

        /// <summary>Sends the boss's entrance for its spawn point and spawns it there Reveal.BossSpawnAt(wave) seconds later.</summary>
        IEnumerator SpawnBoss(EnemyKind kind, int wave, int round)
        {
            var core = Siege.Instance.CorePos;
            // Land bosses use a walker spawn if the island gives one. Otherwise they use the
            // island's sea spawn, or 30 units forward of the core when there is no island.
            var at = EnemyCatalog.BodyOf(kind) == EnemyCatalog.Body.Land && FortressIsland.Instance && FortressIsland.Instance.WalkerSpawn(out var land)
                ? land : FortressIsland.Instance ? FortressIsland.Instance.SeaSpawn() : core + Vector3.forward * 30f;
            Fx.Send(FxKind.BossIntro, core, at, wave, (int)kind);
            // The intro effect plays during this wait. The round is checked again afterwards,
            // because it may have ended meanwhile.
            yield return new WaitForSeconds(Reveal.BossSpawnAt(wave));
            if (!Running || round != _round) yield break;
            var toCore = (core - at).Flat();
            var c = ServerSpawnPuppet(kind, at, toCore.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toCore) : Quaternion.identity,
                Mathf.Max(1, Mathf.RoundToInt(EnemyCatalog.Of(kind).BaseHp * HpMultOf(wave))));
            if (c) Bosses.Instance.ServerAdd(c, kind, wave, 3f, at);
        }

        /// <summary>Handles every registered enemy whose health ran out since the last frame.</summary>
        void ReapDead()
        {
            // The walk runs backwards so RemoveAt keeps earlier indices valid. Minis spawned by a
            // Splitter are appended past i and are checked next frame.
            for (int i = Alive.Count - 1; i >= 0; i--)
            {
                var c = Alive[i];
                // A destroyed creature fails the first test and is removed without any reward.
                if (c && c._hp.Value > 0) continue;
                Alive.RemoveAt(i);
                if (!c) { _kinds.Remove(c); continue; }
                OnKilled(c);
            }
        }

        void OnKilled(Creature c)
        {
            // A creature without a _kinds entry pays as a plain Runner.
            var (kind, elite) = _kinds.TryGetValue(c, out var k) ? k : (EnemyKind.Runner, false);
            _kinds.Remove(c);
            MaxHpOf.Remove(c);
            var stats = Enemies.StatsOf(new EnemyTag { Kind = kind, Elite = elite });
            // Stats.Killed returns the killer id that the loot roll is credited to.
            int killer = Stats.Killed(c);
            Siege.Instance.ServerAddCoins(Siege.Money(stats.Reward));
            Loot.Instance.ServerOnKill(c.transform.position, kind, elite, killer, WaveNow);
            Enemies.Instance.ServerForget(c);
            // Only walkers leave a corpse; puppets such as bosses do not.
            if (!EnemyCatalog.IsPuppet(kind)) FortressNet.Instance.ServerAddCorpse(c, Siege.Money(stats.Reward));
            // A Splitter leaves two Minis, 0.8 units in front of and behind its body, rotated 0
            // and 180 degrees about the vertical axis.
            if (kind == EnemyKind.Splitter)
                for (int i = 0; i < 2; i++)
                    SpawnWalker(EnemyKind.Mini, false, c.transform.position + Quaternion.Euler(0f, 180f * i, 0f) * Vector3.forward * 0.8f);
            AutoTest.Count("kill", 1);
        }

        void WaveCleared()
        {
            // _cleared moves forward before the final-wave check, so a victory settles with the
            // final wave counted.
            _cleared = WaveNow;
            // Bonuses deferred by CallNext are paid here: calling early on wave 3 and then
            // clearing 4 pays bonus(4) + bonus(3).
            int bonus = WaveBonus(WaveNow) + _pendingBonus;
            _pendingBonus = 0;
            Siege.Instance.ServerPay(bonus);
            if (WaveNow >= EnemyCatalog.FinalWave)
            {
                Say("victory");
                Fx.Announce("victoryBanner");
                if (!_practice) Loot.Instance.ServerWin(string.Join(", ", PlayerManager.Players.Where(p => p).Select(p => p.SteamName)));
                EndRound(false, true);
                return;
            }
            // Every fifth cleared wave spawns a chest.
            if (WaveNow % 5 == 0) Loot.Instance.ServerSpawnChest(WaveNow);
            Fx.Announce("clearedBanner", WaveNow);
            Say("cleared", WaveNow, bonus, (int)BuildSeconds, ReadyKeyName);
            // A practice run clears the checkpoint, so cheated progress is never resumed. A normal
            // run saves the next wave as the resume point.
            if (_practice) RunSave.Clear(); else RunSave.Save(WaveNow + 1);
            // BeginBuild keeps WaveNow, so Update next starts wave WaveNow + 1 after BuildSeconds.
            BeginBuild(WaveNow, BuildSeconds);
        }

        /// <summary>The host's ready key: starts the wave now, or calls the next one on top of this one.</summary>
        void CallNext()
        {
            if (!Running) return;
            if (InBuildTime) { SkipBuildTime(); return; }
            // While a wave is still spawning, the key does nothing, so only fully spawned waves
            // can be stacked.
            if (_spawning) return;
            // The current wave is counted as cleared with its enemies still alive. Its bonus waits
            // in _pendingBonus, and Alive then holds both waves.
            _pendingBonus += WaveBonus(WaveNow);
            _cleared = WaveNow;
            Say("calledEarly", WaveNow + 1);
            Fx.Announce("callingNext", WaveNow + 1);
            StartWave(WaveNow + 1);
        }

        void ClearEnemies()
        {
            // Bosses.TestKill is raised only for these health changes. ReapDead then runs at once,
            // so the kills pay out in this frame.
            Bosses.TestKill = true;
            foreach (var c in Alive.ToList()) if (c) c.ServerChangeHp(c._hp.Value);
            Bosses.TestKill = false;
            ReapDead();
        }

        /// <summary>Ends the round: settles the run, tells every client and stops the siege.</summary>
        void EndRound(bool coreLost, bool victory)
        {
            // The guard makes a second end in the same round do nothing.
            if (!Running) return;
            Running = false;
            InBuildTime = false;
            // Bumping _round stops every spawn coroutine still pending for this round.
            _round++;
            _spawning = false;
            // Enemies are destroyed, not killed, so nothing pays out for them.
            foreach (var c in Alive.ToList()) if (c) c.DestroyItem();
            Alive.Clear(); MaxHpOf.Clear(); _kinds.Clear();
            var loot = Loot.Instance;
            // Best and souls are taken before settlement, so the result can report what this round
            // changed.
            int oldBest = loot.Vault.Best, soulsBefore = loot.Vault.Souls;
            bool record = false;
            var lines = new List<string>();
            if (!_practice)
            {
                int run = Loot.RunSouls(_cleared);
                if (run > 0) { loot.ServerAddSouls(run); lines.Add(L10n.T("soulSettleRun", _cleared, run)); }
                int beforeRecord = loot.Vault.Souls;
                record = loot.ServerRecord(_cleared);
                // A new record may add souls. Only the difference is reported as a block line.
                if (loot.Vault.Souls > beforeRecord) lines.Add(L10n.T("soulSettleBlock", _cleared, loot.Vault.Souls - beforeRecord));
            }
            int settleBase = SettleBonus(_cleared);
            // With a settlement base of 200 and SettleMult 1.25, the bonus is 50 and 250 is paid.
            // A multiplier of 1 adds nothing.
            int settleBonus = Mathf.RoundToInt(settleBase * (loot.Vault.SettleMult - 1f));
            Siege.Instance.ServerPay(settleBase + settleBonus);
            AutoTest.Count("settle_bonus", settleBase + settleBonus);
            if (settleBase + settleBonus > 0) Say("settleBonus", _cleared, settleBase + settleBonus);
            loot.ServerCollectAll();
            var rows = Stats.Parse(Stats.Table());
            var result = new RoundResult
            {
                Waves = _cleared, Kills = rows.Sum(r => r.Kills + r.TurretKills), Built = rows.Sum(r => r.Built),
                Best = loot.Vault.Best, NewRecord = record, CoreLost = coreLost, Victory = victory, Table = Stats.Table(),
                Souls = loot.Vault.Souls - soulsBefore, SoulsTotal = loot.Vault.Souls, SoulsFrom = oldBest,
                SoulLines = string.Join("\n", lines), Wins = loot.Vault.Wins.Count, SettleBase = settleBase,
                SettleBonus = settleBonus, ScaleGain = loot.RoundScaleIncome, ScaleSpent = loot.RoundScaleSpent, Practice = _practice,
            };
            ChatManager.ChatMessage(L10n.T("result", L10n.T("prefix"), _cleared) + (record ? L10n.T("newRecord") : "") + (_practice ? L10n.T("practice") : ""));
            // Each client receives the RoundResult assembled above.
            InstanceFinder.ServerManager.Broadcast(result);
            Fx.Send(FxKind.RoundEnd, Siege.Instance.CorePos, Siege.Instance.CorePos, 0, victory ? 1 : 0);
            // The checkpoint is cleared after every ending, so a finished run is not resumed.
            RunSave.Clear();
            Siege.Instance.ServerStop();
            Enemies.Instance.ServerClear();
            Logger.LogInfo($"Round over after {_cleared} waves ({(victory ? "victory" : coreLost ? "core lost" : "wipe")}).");
        }

        /// <summary>The host stops the round; it settles as a loss of the core would not.</summary>
        public void DebugStopRound()
        {
            if (!Running) return;
            Say("stopped");
            EndRound(false, false);
        }

        public void DebugKillAll() => ClearEnemies();

        /// <summary>
        /// The jump wipes the field without rewards, bumps _round and opens a 3-second build before
        /// the target. Jumping to 20 leaves WaveNow and _cleared at 19.
        /// </summary>
        public void DebugJumpToWave(int wave)
        {
            if (!Running) return;
            _practice = true;
            Say("testJump", wave);
            foreach (var c in Alive.ToList()) if (c) c.DestroyItem();
            Alive.Clear(); MaxHpOf.Clear(); _kinds.Clear();
            _round++;
            _spawning = false;
            _cleared = wave - 1;
            BeginBuild(wave - 1, 3f);
        }

        /// <summary>Host only, in build time: with a best of 100 or more and a soul, jump to the next tenth wave.</summary>
        public bool ServerSkipTenWaves()
        {
            var loot = Loot.Instance;
            // Calls from a client, outside a round, during a fight, below a best of 100 or without
            // a soul all return false and change nothing.
            if (!InstanceFinder.IsServerStarted || !Running || !InBuildTime || loot.Vault.Best < 100 || loot.Vault.Souls < 1) return false;
            loot.ServerAddSouls(-1);
            // The target is the next multiple of ten above WaveNow: 13 gives 20, and 20 gives 30.
            // One soul is spent.
            int to = (WaveNow / 10 + 1) * 10;
            _cleared = to - 1;
            BeginBuild(to - 1, BuildSeconds);
            Say("skipWaveDone", to, loot.Vault.Souls);
            return true;
        }

        // ---------------------------------------------------------------- test keys

        void PollKeys()
        {
            var kb = Keyboard.current;
            // While typing or with a modal open, no key is read and the ready timer is left as it
            // is. Only the panel is hidden when the cheat menu is open.
            if (kb == null || ChatManager.IsTyping || Hud.ModalOpen) { if (CheatMenu.IsOpen) KeysPanel(false); return; }
            bool shift = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed;
            bool ctrl = kb[Key.LeftCtrl].isPressed || kb[Key.RightCtrl].isPressed || kb[Key.LeftAlt].isPressed;
            var ready = kb[_readyKey.Value];
            float held = _readyHeld;
            // held keeps last frame's time so the hold check below can see the moment ReadyHold is
            // crossed.
            _readyHeld = ready.isPressed && !InBuildTime ? held + Time.deltaTime : 0f;
            // A client never calls CallNext. It only shows a banner when its siege view is active.
            if (!InstanceFinder.IsServerStarted) { if (ready.wasPressedThisFrame && Siege.Instance && Siege.Instance.View.Active) Hud.Banner(L10n.T("onlyHost"), 2f); }
            else if (InBuildTime ? ready.wasPressedThisFrame : held < ReadyHold && _readyHeld >= ReadyHold) CallNext();
            // A client shows the keys when the host's siege view reports them on.
            bool on = TestKeysOn || (!InstanceFinder.IsServerStarted && Siege.Instance && Siege.Instance.View.TestKeys);
            KeysPanel(on);
            if (!on) return;
            // Each listed key pressed this frame is run with the current modifiers. Alt counts as
            // ctrl.
            foreach (var k in new[] { Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F10, Key.F11, ToggleKey })
                if (kb[k].wasPressedThisFrame) TestKey(k, shift, ctrl);
        }

        GameObject _keysPanel;

        /// <summary>The test keys' list in a corner while they are on, with a click that opens the cheat menu.</summary>
        void KeysPanel(bool on)
        {
            // The panel is built once, and only after the HUD font exists. Later calls only show
            // or hide it.
            if (on && !_keysPanel && Hud.Font)
            {
                var box = Hud.Box(Hud.Root, new Vector2(0f, 1f), new Vector2(16f, -120f), new Vector2(520f, 470f), Hud.Panel, 14f);
                _keysPanel = box.gameObject;
                Hud.Label(box.transform, L10n.T("testKeys"), 17f, new Vector2(0f, 1f), new Vector2(14f, -10f), new Vector2(492f, 420f), TMPro.TextAlignmentOptions.TopLeft);
                var click = Hud.Box(box.transform, new Vector2(0f, 0f), new Vector2(14f, 8f), new Vector2(492f, 30f), Hud.Raised, 8f);
                click.raycastTarget = true;
                click.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => CheatMenu.Instance.Toggle());
                Hud.Label(click.transform, L10n.T("testKeysClick"), 16f, box: new Vector2(492f, 30f));
            }
            // The panel stays hidden while the cheat menu is open.
            if (_keysPanel) _keysPanel.SetActive(on && !CheatMenu.IsOpen);
        }

        /// <summary>Runs one test key; a client's key goes to the host. F4 moves this player.</summary>
        public void TestKey(Key key, bool shift = false, bool ctrl = false)
        {
            // F4 acts only on this player and never reaches the host.
            if (key == Key.F4) { BackToIsland(); return; }
            var r = new TestKeyRequest { Key = (int)key, Shift = shift, Ctrl = ctrl };
            // The host runs its own keys directly with own = true, which lets AutoTest pass the
            // gate in HostTestKey.
            if (InstanceFinder.IsServerStarted) HostTestKey(r, true);
            else InstanceFinder.ClientManager.Broadcast(r);
        }

        void BackToIsland()
        {
            var island = FortressIsland.Instance;
            var me = Player.LocalPlayer;
            if (!me) return;
            if (!island || !island.Exists) { Hud.Banner(L10n.T(FortressIsland.HostUnlocked || !InstanceFinder.IsServerStarted ? "islandNotReady" : "testNoIsland"), 3f); return; }
            // A safe spot near the respawn point is used when one is found, otherwise the respawn
            // point itself.
            me.LocalTeleport(island.TrySafePlayerSpot(island.RespawnPos, out var spot) ? spot : island.RespawnPos, float.NaN, true);
        }

        /// <summary>Host side of a test key. Does nothing while test keys are off, unless it is the host's own key sent by a running AutoTest.</summary>
        public void HostTestKey(TestKeyRequest r, bool own = false)
        {
            if (!(TestKeysOn || own && AutoTest.Running) || !InstanceFinder.IsServerStarted) return;
            var key = (Key)r.Key;
            // The toggle key stops a running round or starts one at the island core.
            if (key == ToggleKey)
            {
                if (Running) DebugStopRound();
                else if (FortressIsland.Instance && FortressIsland.Instance.Exists) StartRound(FortressIsland.Instance.CorePos);
                else Hud.Banner(L10n.T("testNoIsland"), 3f);
                return;
            }
            // Every other key marks a running round as practice, even one refused below.
            if (Running) _practice = true;
            switch (key)
            {
                case Key.F5:
                    // Ctrl pays 50 000 000, shift 5 000 000, and a plain press 50 000, all through
                    // Siege.Money.
                    Siege.Instance.ServerPay(Siege.Money(r.Ctrl ? 50_000_000 : r.Shift ? 5_000_000 : 50_000));
                    return;
                case Key.F6:
                    PlayerManager.ToggleGodMode();
                    Hud.Banner(L10n.T(PlayerManager.InGodMode ? "testGodOn" : "testGodOff"), 2f);
                    return;
                case Key.F10:
                    Reveal.Instance.Queue();
                    return;
                case Key.F11:
                    // F11 without shift only shows a hint.
                    if (!r.Shift) { Hud.Banner(L10n.T("testFreezeShift"), 2f); return; }
                    Frozen = !Frozen;
                    Hud.Banner(L10n.T(Frozen ? "testFrozen" : "testUnfrozen"), 2f);
                    return;
                case Key.F7 when r.Shift:
                    // Shift+F7 clears ground drops only between rounds.
                    if (Running) { Hud.Banner(L10n.T("testNotDuringRound"), 2f); return; }
                    Hud.Banner(L10n.T("testCleared", Loot.Instance.ServerClearDrops()), 3f);
                    AutoTest.Count("ground_cleared", 1);
                    return;
                case Key.F3 when r.Shift:
                    foreach (var boss in EnemyCatalog.BossOrder)
                        BossTrophies.ServerDrop(boss, Siege.Instance.CorePos + Random.insideUnitSphere.Flat() * 4f, EnemyCatalog.FinalWave);
                    return;
            }
            // The keys below need a running round.
            if (!Running) { Hud.Banner(L10n.T("testNotRunning"), 2f); return; }
            switch (key)
            {
                case Key.F1:
                    // With WaveNow 13 and no earlier boss, F1 gives (13 / 10 + 1) × 10 = 20. The
                    // next F1 gives 30. Shift repeats the last one.
                    int wave = r.Shift && _lastTestBoss > 0 ? _lastTestBoss : (Mathf.Max(WaveNow, _lastTestBoss) / 10 + 1) * 10;
                    _lastTestBoss = wave;
                    var kind = EnemyCatalog.BossFor(wave);
                    StartCoroutine(SpawnBoss(kind, wave, _round));
                    Say("testBoss", L10n.T("bossName" + kind), wave);
                    break;
                case Key.F2:
                    foreach (var b in Bosses.Instance.All.Where(b => b.IsBoss).ToList())
                    {
                        if (r.Shift) { b.DebugBreak(); continue; }
                        var body = b.Body;
                        // Each boss body drops to a quarter of its recorded max HP, or of its
                        // current HP when none is recorded. It never goes below 1.
                        if (body) body.ServerChangeHp(Mathf.Max(1, Mathf.RoundToInt((MaxHpOf.TryGetValue(body, out var m) ? m : body._hp.Value) * 0.25f)));
                    }
                    break;
                case Key.F3:
                    Siege.Instance.ServerHealCore(1f);
                    // The core is healed, and pieces within 1000 units of it are repaired.
                    BuildSystem.Instance.ServerRepairArea(Siege.Instance.CorePos, 1000f, 1f);
                    Say("testMended");
                    break;
                case Key.F7:
                    if (r.Ctrl) DebugSpawnHorde(200);
                    else ClearEnemies();
                    break;
                case Key.F8:
                    // F8 with ctrl jumps to the next tenth wave, with shift jumps five waves
                    // ahead, and plain ends the build phase.
                    if (r.Ctrl) DebugJumpToWave((WaveNow / 10 + 1) * 10);
                    else if (r.Shift) DebugJumpToWave(WaveNow + 5);
                    else SkipBuildTime();
                    break;
            }
        }

        /// <summary>Cheat: a stress-test horde of walkers around the core.</summary>
        public void DebugSpawnHorde(int n)
        {
            if (!InstanceFinder.IsServerStarted || !Running) { Hud.Banner(L10n.T("testNotRunning"), 2f); return; }
            _practice = true;
            int made = 0;
            // The loop stops at the first spawn point the island cannot give. made counts only the
            // walkers that actually spawned.
            for (int i = 0; i < n && FortressIsland.Instance && FortressIsland.Instance.WalkerSpawn(i, out var at); i++)
                if (SpawnWalker(EnemyKind.Runner, false, at)) made++;
            Say("testHorde", made);
        }
    }
}
