/*
 * Boss sounds on the client. Sound and SoundRandom hand on to Fx's throttled one-shots, heard from
 * boss distance unless told otherwise. Pitched plays one of the game's clips on its own 3-D audio
 * source, which is what a pitch change and a capped play time need: n picks a random numbered
 * variant 1..n of the name (0 plays the name as given), and a cap cuts the sound short with a fade.
 * A clip whose name says it is a loop (SizzlingLoop, FireLoop) repeats until its cap, which is how
 * those are played at all; Fx refuses them as one-shots. The source can ride on a transform, so a
 * voice follows the body that makes it. After runs a callback a little later on BossFx.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BranoVo
{
    // Boss one-shots, pitched sources and delays.
    public static class BossAudio
    {
        public static void Sound(string clip, Vector3 at, float vol = 1f, AudioDistance dist = AudioDistance.Boss)
            => Fx.Sound(clip, at, vol, dist);

        public static void SoundRandom(string prefix, int min, int max, Vector3 at, float vol = 1f, AudioDistance dist = AudioDistance.Boss)
            => Fx.SoundRandom(prefix, min, max, at, vol, dist);

        /// <summary>
        /// `prefix` itself when n is 0, else `prefix`1 to `prefix`n at random, at `pitch` times its
        /// speed; `max` above 0 caps the play time in seconds, and a loop clip repeats up to it.
        /// </summary>
        public static void Pitched(string prefix, int n, Vector3 at, float vol, float pitch, float max = 0f)
            => Play(n > 0 ? prefix + Random.Range(1, n + 1) : prefix, at, null, vol, pitch, max);

        /// <summary>Runs `then` after `seconds`, on BossFx; at once when there is no BossFx.</summary>
        public static void After(float seconds, Action then)
        {
            if (BossFx.Instance) BossFx.Instance.StartCoroutine(Later(seconds, then));
            else then();
        }

        static IEnumerator Later(float seconds, Action then)
        {
            yield return new WaitForSeconds(seconds);
            then();
        }

        /// <summary>
        /// Lookups of the game's clips by name; a clip the game does not have is remembered as
        /// null and stays silent.
        /// </summary>
        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        static AudioClip Clip(string name)
        {
            if (Clips.TryGetValue(name, out AudioClip c) && c) return c;
            try { c = AudioManager.GetClip(name); }
            catch { c = null; }
            Clips[name] = c;
            return c;
        }

        /// <summary>
        /// One clip on a throwaway 3-D source at `at`, riding on `follow` when given. Full volume
        /// within 6 m, silent past 140 m. A sound cut short fades over its last quarter second.
        /// </summary>
        internal static void Play(string clip, Vector3 at, Transform follow, float vol, float pitch, float max)
        {
            AudioClip c = Clip(clip);
            if (!c) return;
            var go = new GameObject("BossSound " + clip);
            go.transform.position = at;
            if (follow) go.transform.SetParent(follow, true);
            var src = go.AddComponent<AudioSource>();
            src.clip = c;
            src.volume = Mathf.Clamp01(vol);
            src.pitch = Mathf.Clamp(pitch, 0.1f, 3f);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 6f;
            src.maxDistance = 140f;
            src.playOnAwake = false;
            float length = c.length / src.pitch;
            src.loop = max > 0f && clip.IndexOf("loop", StringComparison.OrdinalIgnoreCase) >= 0;
            float life = src.loop ? max : max > 0f ? Mathf.Min(max, length) : length;
            src.Play();
            if ((src.loop || life < length) && BossFx.Instance) BossFx.Instance.StartCoroutine(FadeOut(src, life));
            Object.Destroy(go, life + 0.1f);
        }

        static IEnumerator FadeOut(AudioSource src, float life)
        {
            const float Fade = 0.25f;
            yield return new WaitForSeconds(Mathf.Max(0f, life - Fade));
            float from = src ? src.volume : 0f;
            for (float t = 0f; t < Fade && src; t += Time.deltaTime)
            {
                src.volume = from * (1f - t / Fade);
                yield return null;
            }
        }
    }
}
