/*
 * Footsteps and calls of the puppet bodies: the bosses and the minions they summon. GaitOf gives a
 * kind's footstep (BossBody plays it once per stride), and Say plays a call in the kind's voice. A
 * voice is one of the game's creature clips at the kind's own pitch; each call shapes it: idle
 * growls are quiet, hurt cries high and short, roars and the death cry deep and long, and the
 * second form sounds a little deeper and louder. A body calls at most once per gap, a death always
 * gets through, and all minions of a kind share one voice slot, so a swarm does not drown the
 * fight. The voice follows the body while it lives; a death cry stays where the body fell.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BranoVo
{
    // Puppet footsteps and voice lines, client side.
    public static class BossVoice
    {
        public struct Gait
        {
            public string Clip;    // the step clip, or the prefix of its numbered variants
            public int N;          // variants 1..N; 0 plays Clip as named
            public bool Feet;      // a walker: steps sound at the feet, and only near the ground
            public float Vol, Pitch;
            public float Stride;   // metres travelled between two steps
        }

        public enum Call { Idle, Hurt, Attack, Roar, Death }

        /// <summary>Summoned kinds come in numbers, so they share their steps and voice.</summary>
        public static bool Minion(EnemyKind kind) => !EnemyCatalog.IsBoss(kind);

        /// <summary>A kind's footstep; null for kinds that move without a sound (the Eye).</summary>
        public static Gait? GaitOf(EnemyKind kind) => kind switch
        {
            EnemyKind.Warden => new Gait { Clip = "SpidercrabWalk_V", N = 8, Feet = true, Vol = 0.8f, Pitch = 0.6f, Stride = 1.6f },
            EnemyKind.Urchin => new Gait { Clip = "ArrowHitSand_0", N = 5, Feet = true, Vol = 0.6f, Pitch = 0.7f, Stride = 2.2f },
            EnemyKind.Steed => new Gait { Clip = "Footstep_Sand_V", N = 5, Feet = true, Vol = 1f, Pitch = 0.55f, Stride = 2.4f },
            EnemyKind.Stonefish => new Gait { Clip = "ArrowHitStone_0", N = 5, Feet = true, Vol = 0.8f, Pitch = 0.5f, Stride = 3f },
            EnemyKind.Angler => new Gait { Clip = "ItemHitWaterLight_V", N = 3, Feet = false, Vol = 0.5f, Pitch = 0.7f, Stride = 5f },
            EnemyKind.Kraken => new Gait { Clip = "ItemHitWaterMedium_V", N = 3, Feet = false, Vol = 0.6f, Pitch = 0.6f, Stride = 6f },
            // Fliers beat the air: a slow whoosh per wing stroke.
            EnemyKind.Skyfish => new Gait { Clip = "PickupWhoosh", N = 0, Feet = false, Vol = 0.5f, Pitch = 0.6f, Stride = 9f },
            EnemyKind.Koi => new Gait { Clip = "PickupWhoosh", N = 0, Feet = false, Vol = 0.5f, Pitch = 0.5f, Stride = 8f },
            EnemyKind.Squadron => new Gait { Clip = "PickupWhoosh", N = 0, Feet = false, Vol = 0.3f, Pitch = 1.3f, Stride = 7f },
            // The voxel kinds tick like a keyboard as they move.
            EnemyKind.Voxel => new Gait { Clip = "TypingClick", N = 3, Feet = false, Vol = 0.6f, Pitch = 0.7f, Stride = 3f },
            EnemyKind.Glitch => new Gait { Clip = "TypingClick", N = 3, Feet = false, Vol = 0.35f, Pitch = 1.2f, Stride = 2.5f },
            _ => null,
        };

        struct Voice
        {
            public string Clip;
            public int N;
            public float Pitch, Vol;
        }

        static Voice? VoiceOf(EnemyKind kind) => kind switch
        {
            EnemyKind.Warden => new Voice { Clip = "LavaWhaleNoise_0", N = 4, Pitch = 1.25f, Vol = 0.8f },
            EnemyKind.Urchin => new Voice { Clip = "Pufferfish", Pitch = 0.75f, Vol = 0.9f },
            EnemyKind.Angler => new Voice { Clip = "LavaWhaleNoise_0", N = 4, Pitch = 0.8f, Vol = 1f },
            EnemyKind.Steed => new Voice { Clip = "Seagull_V", N = 11, Pitch = 0.5f, Vol = 0.9f },
            EnemyKind.Stonefish => new Voice { Clip = "LavaWhaleNoise_0", N = 4, Pitch = 0.6f, Vol = 1f },
            EnemyKind.Skyfish => new Voice { Clip = "AlbatrossScreamTakeDamage", Pitch = 0.8f, Vol = 0.9f },
            EnemyKind.Kraken => new Voice { Clip = "WhaleNoise_03", Pitch = 0.65f, Vol = 1f },
            EnemyKind.Voxel => new Voice { Clip = "Error", Pitch = 0.7f, Vol = 0.8f },
            EnemyKind.Koi => new Voice { Clip = "LavaWhaleNoise_0", N = 4, Pitch = 1.45f, Vol = 0.9f },
            EnemyKind.Eye => new Voice { Clip = "WhaleNoise_03", Pitch = 0.45f, Vol = 1f },
            EnemyKind.Squadron => new Voice { Clip = "Seagull_V", N = 11, Pitch = 1.4f, Vol = 0.4f },
            EnemyKind.Glitch => new Voice { Clip = "Error", Pitch = 1.5f, Vol = 0.4f },
            _ => null,
        };

        /// <summary>How a call shapes the voice: volume and pitch factors, the quiet gap after it, and its longest play.</summary>
        static (float vol, float pitch, float gap, float max) Shape(Call call) => call switch
        {
            Call.Idle => (0.55f, 1f, 4f, 2.5f),
            Call.Hurt => (0.9f, 1.2f, 0.6f, 1.5f),
            Call.Attack => (0.85f, 1.08f, 0.8f, 2f),
            Call.Roar => (1f, 0.85f, 1.2f, 3.5f),
            _ => (1f, 0.7f, 0f, 5f),
        };

        /// <summary>Per body id, or per minion kind (as -1 - kind), the time until which it keeps quiet.</summary>
        static readonly Dictionary<int, float> QuietUntil = new Dictionary<int, float>();

        /// <summary>A call from `body` (may be null), heard at `at`.</summary>
        public static void Say(Transform body, Vector3 at, EnemyKind kind, int id, Call call, bool second)
        {
            if (VoiceOf(kind) is not Voice v) return;
            var (vol, pitch, gap, max) = Shape(call);
            float now = Time.time;
            int key = Minion(kind) ? -1 - (int)kind : id;
            if (call != Call.Death && QuietUntil.TryGetValue(key, out float until) && now < until) return;
            QuietUntil[key] = now + gap;
            if (second) { vol *= 1.1f; pitch *= 0.9f; }
            string clip = v.N > 0 ? v.Clip + Random.Range(1, v.N + 1) : v.Clip;
            // The dying body is removed soon, and a voice riding on it would go with it.
            BossAudio.Play(clip, at, call == Call.Death ? null : body, v.Vol * vol, v.Pitch * pitch * Random.Range(0.95f, 1.05f), max);
        }

        /// <summary>
        /// A call from the boss with this object id. Without its body here it is heard only when
        /// `at` says where (a death, where the body may already be gone).
        /// </summary>
        public static void Say(int pieceId, Call call, Vector3? at = null)
        {
            Transform body = BossFx.BodyOf(pieceId);
            if (!body && at == null) return;
            var look = body ? body.GetComponent<BossBody>() : null;
            Say(body, at ?? body.position, BossFx.KindOf(pieceId), pieceId, call, look && look.Second);
        }
    }
}
