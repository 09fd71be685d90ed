using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// Server side of the bosses: keeps their brains, runs them, handles the dark and their deaths.
    /// </summary>
    public class Bosses : MonoBehaviour
    {
        public static Bosses Instance;
        public const float CrashAfter = 200f;

        private readonly Dictionary<Creature, BossBrain> _brains = new();
        /// <summary>Scratch copy of _brains so iterating can Remove without allocating a snapshot array per frame.</summary>
        private readonly List<KeyValuePair<Creature, BossBrain>> _brainsScratch = new();
        /// <summary>Every body driven by a brain.</summary>
        internal static readonly HashSet<Creature> Puppets = new();
        private float _nextAura;

        private void Awake() { Instance = this; }
        /// <summary>While on, turrets outside the light reach of the core lose half their range.</summary>
        public static bool Dark;
        public const float LightReach = 10f;
        /// <summary>The brain driving this body, or null.</summary>
        public static BossBrain Of(Creature c) => Instance && c && Instance._brains.TryGetValue(c, out var b) ? b : null;
        /// <summary>Every brain being run.</summary>
        public IEnumerable<BossBrain> All => _brains.Values;
        /// <summary>Whether this body is driven by a brain.</summary>
        public static bool IsPuppet(Creature c) => c && Puppets.Contains(c);
        /// <summary>Server: a boss body appears and is brought on.</summary>
        public void ServerAdd(Creature c, EnemyKind kind, int wave, float hold, Vector3 home)
        {
            BossBrain b = BossBrains.Make(kind);
            b.Init(c, kind, wave, home);
            _brains[c] = b;
            Puppets.Add(c);
            b.Hold(hold);
        }

        /// <summary>Server: a body that is not a boss is brought on with a brain of its own.</summary>
        public void ServerAddMinion(Creature c, BossBrain b, EnemyKind kind, int wave)
        {
            b.IsBoss = false;
            b.Init(c, kind, wave, c.transform.position);
            _brains[c] = b;
            Puppets.Add(c);
            b.Hold(0);
        }
        /// <summary>Silenced pieces and the time their silence ends.</summary>
        private readonly Dictionary<int, float> _silenced = new();

        public void ServerClear()
        {
            foreach (BossBrain b in _brains.Values) b.Stop();
            _brains.Clear();
            _silenced.Clear();
            Dark = false;
            BossFx.Send("dark", null, Vector3.zero, Vector3.zero, 0);
        }
        public void DebugAge(float seconds) { foreach (var b in _brains.Values) b.Age(seconds); }

        /// <summary>🟨  Tries to break a boss's hold; counts it when it breaks.</summary>
        public void Interrupt(Creature c)
        {
            BossBrain b = Of(c);
            if (b == null || !b.TryBreak(interrupted: true)) return;
            AutoTest.Count("boss_interrupted");
        }

        /// <summary>Silences a piece for some seconds.</summary>
        public void Silence(int pieceId, float seconds)
            => _silenced[pieceId] = Mathf.Max(_silenced.TryGetValue(pieceId, out float t) ? t : 0f, Time.time + seconds);
        public bool IsSilenced(int pieceId) => _silenced.TryGetValue(pieceId, out float t) && Time.time < t;

        /// <summary>Multiplier applied to turret range by the dark relative to a position. 1 in normal light, 0.5 outside
        /// the light reach while the dark is on.</summary>
        public static float RangeAt(Vector3 turret) => Dark && Siege.Instance && (turret - Siege.Instance.CorePos).Flat().sqrMagnitude > LightReach * LightReach ? .5f : 1f;

        /// <summary>True while a boss body is still in its entrance.</summary>
        public static bool Entering(Creature c) { var b = Of(c); return b != null && b.IsBoss && !b.IsLive; }
        internal static bool TestKill;

        /// <summary>Damage a brain-driven body actually takes: none for a boss still entering, otherwise scaled and
        /// credited to turrets or players.</summary>
        internal static int OnHurt(Creature c, int dmg)
        {
            if (dmg <= 0) return dmg;
            BossBrain b = Of(c); if (b == null) return dmg;
            if (b.IsBoss && !b.IsLive && !TestKill) { AutoTest.Count("boss_hit_in_entrance"); return 0; }
            float m = b.TakeMult * (Turrets.Firing ? b.TurretMult : 1f);
            int applied = Mathf.Max(1, Mathf.RoundToInt(dmg * m));
            if (Turrets.Firing) b.ByTurrets += applied;
            else { b.ByPlayers += applied; b.PlayerDamage(applied); }
            return applied;
        }

        private void Update()
        {
            if (!InstanceFinder.IsServerStarted || _brains.Count == 0) return;
            // Under the freeze nothing runs and no new damage lands: keep the sync alive and the beat untouched.
            if (FortressPlugin.Frozen)
            {
                foreach (Creature fc in _brains.Keys) if (fc) Siege.Synced(fc);
                return;
            }
            bool aura = Time.time >= _nextAura;
            if (aura) _nextAura = Time.time + .5f;
            _brainsScratch.Clear();
            _brainsScratch.AddRange(_brains);
            foreach (var kv in _brainsScratch)
            {
                BossBrain b = kv.Value;
                if (!kv.Key || kv.Key._hp.Value <= 0 || !Siege.Instance.ServerActive)
                {
                    b.Stop();
                    _brains.Remove(kv.Key);
                    if (kv.Key && kv.Key._hp.Value <= 0)
                    {
                        if (b.IsBoss) { b.Report(true); b.Died(); BossTrophies.ServerDrop(b.Kind, kv.Key.transform.position, b.Wave); }
                        StartCoroutine(Gone(kv.Key, b.IsBoss ? 1.8f : .5f));
                    }
                    continue;
                }
                b.Tick();
                if (aura && b.IsBoss) b.Aura();
                if (AutoTest.Running && Time.time >= b.NextTrace)
                {
                    b.NextTrace = Time.time + 3f;
                    BuildSystem.Log.LogInfo($"boss trace {b.Trace()}");
                }
            }
            if (!_brains.Values.Any(b => b.IsBoss) && Dark)
            {
                Dark = false;
                BossFx.Send("dark", null, Vector3.zero, Vector3.zero, 0);
            }
        }

        /// <summary>Server: the body sinks into the ground, then is destroyed.</summary>
        private static IEnumerator Gone(Creature c, float seconds)
        {
            Vector3 from = c.transform.position;
            Vector3 to = from + Vector3.down * Mathf.Max(3f, from.y - BossFx.Ground(from) + 3f);
            for (float t = 0; t < seconds && c; t += Time.deltaTime) { float a = t / seconds; if (c.Rig) c.Rig.MovePosition(Vector3.Lerp(from, to, a * a)); Siege.Synced(c); yield return null; }
            if (c && c.IsSpawned && !c.IsDestroying) c.DestroyItem((byte)0, (byte)255);
        }

        private void LateUpdate()
        {
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + 3f;
            Puppets.RemoveWhere(c => !c);
        }

        private float _nextPrune;
    }
}
