/*
 * Drives the purely visual side of three fortress weapons: a jellyfish that arcs onto a hover
 * point above the target and zaps around it, a one-frame water spout burst, and a puffer that arcs
 * down, swells over its fuse and is removed. The jellyfish and puffer coroutines share LobKeep for
 * the arc, then animate their own transform and destroy it. The puffer's pop is a separate static
 * effect, PufferBurstView. WaterView is called per frame and spaces its spray sound through the
 * shared _nextSpraySound time.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;
using static BranoVo.Log;
using static BranoVo.FishActions;

namespace BranoVo
{
    public partial class Weapons : MonoBehaviour
    {
        // ---- jellyfish: lands above the foe, hangs, zaps
        private IEnumerator JellyView(Vector3 a, Vector3 b, float life)
        {
            Transform jelly = new GameObject("FortressJelly").transform;
            // Only lives strictly over 4 get the big jelly: life 5 gives 1.3, life 4 gives 0.85.
            float size = life > 4f ? 1.3f : 0.85f;
            Models.Attach("Jellyfish", jelly, Vector3.one * 0.5f).transform.localScale = Vector3.one * size;
            Vector3 hang = b + Vector3.up * 1.3f;
            yield return LobKeep(jelly, a, hang);
            float nextZap = 0f;
            for (float t = 0f; t < life && jelly; t += Time.deltaTime)
            {
                float pulse = 1f + 0.12f * Mathf.Sin(t * 5f);
                // Scale is rewritten from scratch each frame, so the fade-out shrink below never
                // compounds; pulse 1.12 gives (1.12, 0.88, 1.12).
                jelly.localScale = new Vector3(pulse, 2f - pulse, pulse);
                jelly.position = hang + Vector3.up * 0.15f * Mathf.Sin(t * 1.7f);
                jelly.Rotate(0, 25f * Time.deltaTime, 0);
                if (t >= nextZap)
                {
                    nextZap = t + 0.3f;
                    // Zap radius is 3 × size × 0.75, which is 2.925 for the big jelly and about
                    // 1.91 for the small one.
                    Vector3 zapTo = b + (Random.insideUnitCircle * 3f * size * 0.75f).X0Y() + Vector3.up * 0.2f;
                    WeaponFx.Emit(WeaponFx.Bolts("Pink"), Vector3.Lerp(jelly.position, zapTo, 0.5f), 3,
                        (zapTo - jelly.position).normalized);
                    WeaponFx.Emit(WeaponFx.Sparks("Pink"), zapTo, 3, Vector3.up);
                }
                // Over the last 0.4 s the jelly shrinks linearly, for example to half size at life
                // − 0.2, floored at 0.01.
                if (t > life - 0.4f) jelly.localScale *= Mathf.Max(0.01f, (life - t) / 0.4f);
                yield return null;
            }
            if (jelly) Object.Destroy(jelly.gameObject);
        }

        IEnumerator LobKeep(Transform t, Vector3 a, Vector3 b)
        {
            // k grows by deltaTime/0.6, so the arc takes about 0.6 s and peaks 1.6 above the
            // straight line at k = 0.5; it ends early if the transform is destroyed.
            for (float k = 0f; k < 1f && t; k += Time.deltaTime / 0.6f)
            {
                t.position = Vector3.Lerp(a, b, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.6f;
                yield return null;
            }
            // The last loop step stops short of k = 1, so the position is snapped onto b.
            if (t) t.position = b;
        }

        // ---- water spout: a column up, droplets fall back
        void WaterView(Vector3 a, Vector3 b)
        {
            Vector3 jet = b - a;
            for (int i = 0; i < 6; i++)
            {
                float f = Random.value;
                WeaponFx.Emit(WeaponFx.Drops, a + jet * f + Random.insideUnitSphere * 0.08f, 1, default, null,
                    Random.Range(0.08f, 0.16f), jet.normalized * Random.Range(8f, 14f) + Random.insideUnitSphere, 0.35f);
            }
            WeaponFx.Emit(WeaponFx.Foam, b + Vector3.up * 0.1f, 3, Vector3.up);
            // the splash comes now and then; the sound is throttled
            if (Random.value < 0.3f) WeaponFx.Game("WaterSplash", b);
            // _nextSpraySound persists across calls, so frequent calls play this sound at most
            // once per 0.35 s.
            if (Time.time >= _nextSpraySound)
            {
                _nextSpraySound = Time.time + 0.35f;
                Fx.SoundRandom("ItemHitWaterLight_V", 1, 3, b, 0.6f, AudioDistance.Medium);
            }
        }

        // ---- puffer bomb: lob, balloon, POP
        IEnumerator PufferView(Vector3 a, Vector3 b, float fuse)
        {
            Transform puff = new GameObject("FortressPuffer").transform;
            Models.Attach("PufferBomb", puff, Vector3.one * 0.25f).transform.localScale = Vector3.one * 1.3f;
            yield return LobKeep(puff, a, b + Vector3.up * 0.3f);
            Fx.SoundRandom("ItemImpactHeavy_V", 1, 3, b, 0.6f, AudioDistance.Medium);
            for (float t = 0f; t < fuse && puff; t += Time.deltaTime)
            {
                float k = t / fuse;
                // Squaring k keeps early growth slow: halfway through the fuse the scale is 1.55,
                // reaching 3.2 at the end.
                puff.localScale = Vector3.one * Mathf.Lerp(1f, 3.2f, k * k);
                // The puffer rises from 0.3 to 0.7 above b, and its jitter grows with k.
                puff.position = b + Vector3.up * (0.3f + 0.4f * k) + Random.insideUnitSphere * 0.04f * k;
                puff.Rotate(0, 200f * Time.deltaTime, 0);
                yield return null;
            }
            if (puff) Object.Destroy(puff.gameObject);
        }
        static void PufferBurstView(Vector3 at)
        {
            WeaponFx.Game("SmallExplosion", at + Vector3.up * 0.5f, Vector3.up);
            Fx.Sound("Explosion", at, 0.6f, AudioDistance.Far);
            for (int i = 0; i < 24; i++)
                WeaponFx.Emit(WeaponFx.Sparks("Gold"), at + Vector3.up * 0.6f, 1, default, null,
                    0.12f, Random.onUnitSphere.Flat().normalized * Random.Range(8f, 13f) + Vector3.up * Random.Range(0f, 3f), 0.35f);
            for (int i = 0; i < 14; i++)
                WeaponFx.Emit(WeaponFx.Gas, at + Vector3.up * 0.4f, 1, default, null,
                    Random.Range(0.6f, 1.1f), Random.onUnitSphere.Flat().normalized * Random.Range(1f, 3f) + Vector3.up * 0.6f, 1f);
        }

    }
}
