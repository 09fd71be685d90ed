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
            float size = life > 4f ? 1.3f : 0.85f;
            Models.Attach("Jellyfish", jelly, Vector3.one * 0.5f).transform.localScale = Vector3.one * size;
            Vector3 hang = b + Vector3.up * 1.3f;
            yield return LobKeep(jelly, a, hang);
            float nextZap = 0f;
            for (float t = 0f; t < life && jelly; t += Time.deltaTime)
            {
                float pulse = 1f + 0.12f * Mathf.Sin(t * 5f);
                jelly.localScale = new Vector3(pulse, 2f - pulse, pulse);
                jelly.position = hang + Vector3.up * 0.15f * Mathf.Sin(t * 1.7f);
                jelly.Rotate(0, 25f * Time.deltaTime, 0);
                if (t >= nextZap)
                {
                    nextZap = t + 0.3f;
                    Vector3 zapTo = b + (Random.insideUnitCircle * 3f * size * 0.75f).X0Y() + Vector3.up * 0.2f;
                    WeaponFx.Emit(WeaponFx.Bolts("Pink"), Vector3.Lerp(jelly.position, zapTo, 0.5f), 3,
                        (zapTo - jelly.position).normalized);
                    WeaponFx.Emit(WeaponFx.Sparks("Pink"), zapTo, 3, Vector3.up);
                }
                if (t > life - 0.4f) jelly.localScale *= Mathf.Max(0.01f, (life - t) / 0.4f);
                yield return null;
            }
            if (jelly) Object.Destroy(jelly.gameObject);
        }

        IEnumerator LobKeep(Transform t, Vector3 a, Vector3 b)
        {
            for (float k = 0f; k < 1f && t; k += Time.deltaTime / 0.6f)
            {
                t.position = Vector3.Lerp(a, b, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.6f;
                yield return null;
            }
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
                puff.localScale = Vector3.one * Mathf.Lerp(1f, 3.2f, k * k);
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

        // ---- rocket: big fast shell, spins, explosion crowns it
        IEnumerator RocketView(Vector3 a, Vector3 b, float flight)
        {
            Transform rocket = new GameObject("FortressRocket").transform;
            Models.Attach("RocketShell", rocket, new Vector3(0.12f, 0.12f, 0.5f));
            Vector3 dir = (b - a).sqrMagnitude > 0.01f ? (b - a).normalized : Vector3.forward;
            rocket.rotation = Quaternion.LookRotation(dir);
            float nextPuff = 0f;
            for (float t = 0f; t < flight && rocket; t += Time.deltaTime)
            {
                rocket.position = Vector3.Lerp(a, b, t / flight);
                rocket.Rotate(0, 0, 720f * Time.deltaTime, Space.Self);   // the RPG spin
                if (t >= nextPuff)
                {
                    nextPuff = t + 0.025f;
                    Vector3 tail = rocket.position - dir * 0.3f;
                    WeaponFx.Emit(WeaponFx.Sparks("Orange"), tail, 2, -dir);
                    WeaponFx.Emit(WeaponFx.Dust, tail, 1, -dir,
                        new Color(0.75f, 0.75f, 0.75f), Random.Range(0.35f, 0.6f),
                        -dir * 0.6f + Random.insideUnitSphere * 0.4f, 0.9f);
                }
                yield return null;
            }
            if (rocket) Object.Destroy(rocket.gameObject);
            WeaponFx.Game("SmallExplosion", b + Vector3.up * 0.3f, Vector3.up);
            Fx.Sound("Explosion", b, 0.55f, AudioDistance.Far);
            for (int i = 0; i < 16; i++)
                WeaponFx.Emit(WeaponFx.Sparks("Orange"), b + Vector3.up * 0.4f, 1, default, null,
                    0.12f, Random.onUnitSphere * Random.Range(6f, 11f) + Vector3.up * 2f, 0.3f);
            if (b.y <= WaterManager.GetWaterHeight(b) + 0.2f) WeaponFx.Game("WaterSplash", b);
        }

        // ---- starfish bullet: a spinning star, point first
        IEnumerator StarView(Vector3 a, Vector3 b)
        {
            Transform star = new GameObject("FortressStar").transform;
            Models.Attach("Starfish", star, Vector3.one * 0.3f).transform.localScale = Vector3.one * 1.4f;
            float time = Mathf.Clamp((b - a).magnitude / 40f, 0.08f, 0.4f);
            for (float t = 0f; t < time && star; t += Time.deltaTime)
            {
                star.position = Vector3.Lerp(a, b, t / time);
                star.rotation = Quaternion.LookRotation((b - a).normalized) * Quaternion.Euler(90f, 0f, t * 2400f);
                yield return null;
            }
            if (star) Object.Destroy(star.gameObject);
            WeaponFx.Emit(WeaponFx.Sparks("Orange"), b, 6, Vector3.up);
        }

        // ---- lobster claw: out on a rope, snap, a fish is flung
        private IEnumerator ClawView(System.Func<Vector3> muzzle, Vector3 b, int fishId)
        {
            Vector3 a = muzzle();
            Transform claw = new GameObject("FortressClawShot").transform;
            Models.Attach("LobsterClaw", claw, new Vector3(0.12f, 0.12f, 0.45f)).transform.localScale = Vector3.one * 1.6f;
            var rope = new WeaponFx.Rope(18, 0.05f);
            rope.Start(a, a);
            float outTime = Mathf.Clamp((b - a).magnitude / 60f, 0.05f, 0.45f);
            for (float t = 0f; t < outTime && claw; t += Time.deltaTime)
            {
                Vector3 at = Vector3.Lerp(a, b, t / outTime);
                claw.SetPositionAndRotation(at, Quaternion.LookRotation(b - a));
                rope.Step(muzzle(), at - claw.forward * 0.25f,
                    0.1f);
                yield return null;
            }
            Fx.SoundRandom("KnifeHit_0", 1, 4, b, 0.9f, AudioDistance.Medium);
            WeaponFx.Emit(WeaponFx.Sparks("Orange"), b, fishId != 0 ? 10 : 4, Vector3.up);
            if (fishId != 0)
            {                           // the hug, then the fling
                WeaponFx.Game("BloodSmall", b, Vector3.up);
                StartCoroutine(FlungView(fishId));
            }
            else WeaponFx.Emit(WeaponFx.Dust, b, 3, Vector3.up);
            for (float t = 0f; t < 0.2f && claw; t += Time.deltaTime)
            {
                Vector3 at = Vector3.Lerp(b, muzzle(), t * t / 0.04f);
                claw.position = at;
                rope.Step(muzzle(), at - claw.forward * 0.25f, 0.2f);
                yield return null;
            }
            if (claw) Object.Destroy(claw.gameObject);
            rope.Destroy();
        }

        IEnumerator FlungView(int fishId)
        {
            for (float t = 0f; t < 0.6f; t += 0.03f)
            {
                Transform f = FishView(fishId);
                if (f) WeaponFx.Emit(WeaponFx.Drops, f.position + Vector3.up * 0.5f, 2, Vector3.up);
                yield return new WaitForSeconds(0.03f);
            }
        }

        // ---- boomerang: real loot is gathered as it sweeps
        IEnumerator BoomerangView(Vector3 a, Vector3 b)
        {
            GameObject root = new GameObject("FortressBoomerang");
            Models.Attach("Boomerang", root.transform, new Vector3(0.6f, 0.08f, 0.2f));
            float next = 0f, t = 0f;
            while (t < Weapons.ClawAim && root)
            {
                Vector3 at = BoomerangAt(a, b, t);
                // loot along the sweep is picked up, a few times a second
                if (Time.time >= _nextBoomerangPick)
                {
                    _nextBoomerangPick = Time.time + 0.12f;
                    if (Loot.Instance) Loot.Instance.ServerBoomerangPick(at, 1.8f);
                }
                root.transform.position = at;
                root.transform.rotation = Quaternion.Euler(0, t * 1300f, 0);
                if (t >= next)
                {
                    next = t + 0.015f;
                    Vector3 tip = at + root.transform.right * 0.3f;
                    WeaponFx.Emit(WeaponFx.Drops, tip, 1, default, null, -1f, root.transform.forward * 3f + Vector3.up, 0.5f);
                    WeaponFx.Emit(WeaponFx.Foam, at, 1, default, null, Random.Range(0.18f, 0.3f), Vector3.zero, 0.25f);
                }
                yield return null;
                t += Time.deltaTime;
            }
            if (root)
            {
                Fx.Sound("PickupWhoosh", root.transform.position, 0.7f, AudioDistance.Medium);
                WeaponFx.Emit(WeaponFx.Drops, root.transform.position, 10, Vector3.up);
                Object.Destroy(root);
            }
        }

        // ---- bubble blower: a globe floats out, inflates on a fish, pops
        private IEnumerator BubbleView(Vector3 a, Vector3 b, int fishId, float seconds)
        {
            Transform shot = WeaponFx.Billboard(WeaponFx.BubbleTex, "Bubble", Color.white);
            float next = 0f;
            for (float t = 0f; t < 0.3f && shot; t += Time.deltaTime)
            {
                shot.position = Vector3.Lerp(a, b, t / 0.3f)
                    + Vector3.up * Mathf.Sin(t * 26f) * 0.06f;
                WeaponFx.Face(shot);
                float wob = Mathf.Sin(t * 38f) * 0.12f;
                shot.localScale = new Vector3(1f + wob, 1f - wob, 1f) * 0.55f;
                if (t >= next)
                {
                    next = t + 0.02f;
                    WeaponFx.Emit(WeaponFx.Bubbles, shot.position, 1, default, null,
                        Random.Range(0.1f, 0.2f), Random.insideUnitSphere * 0.6f + Vector3.up * 0.4f, 0.6f);
                }
                yield return null;
            }
            if (shot) Object.Destroy(shot.gameObject);
            Transform fish = FishView(fishId);
            if (!fish)
            {
                Pop(b, 0.6f);
                yield break;
            }
            float size = 2f * Mathf.Max(0.6f, fish.localScale.y);
            Transform bubble = WeaponFx.Billboard(WeaponFx.BubbleTex, "Bubble", Color.white);
            next = 0f;
            for (float t = 0f; t < seconds && fish && bubble; t += Time.deltaTime)
            {
                bubble.position = fish.position + Vector3.up * 0.6f * fish.localScale.y;
                WeaponFx.Face(bubble);
                float sway = Mathf.Sin(t * 5f) * 0.05f;
                bubble.localScale = new Vector3(1f + sway, 1f - sway, 1f)
                    * size * Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t * 5f));
                if (t >= next)
                {
                    next = t + 0.2f;
                    WeaponFx.Emit(WeaponFx.Bubbles, bubble.position + Random.insideUnitSphere * size * 0.4f, 1, default, null,
                        Random.Range(0.12f, 0.22f), Vector3.up * Random.Range(0.5f, 1f), 1.2f);
                }
                yield return null;
            }
            if (bubble)
            {
                Fx.SoundRandom("ItemHitWaterLight_V", 1, 3, bubble.position, 0.8f, AudioDistance.Medium);
                Pop(bubble.position, size * 0.6f);
                Object.Destroy(bubble.gameObject);
            }
        }

        // ---- crab hook: a claw on a line. a fish is held and reeled; the ground
        // just catches the claw before it comes back.
        IEnumerator HookView(System.Func<Vector3> muzzle, Vector3 b, int fishId, bool item = false)
        {
            Vector3 a = muzzle();
            Vector3 dir = (b - a).sqrMagnitude > 0.0001f ? (b - a).normalized : Vector3.forward;
            WeaponFx.Game("PistolFire", a, dir);
            Transform claw = new GameObject("FortressClaw").transform;
            Models.Attach("GrappleClaw", claw, new Vector3(0.12f, 0.12f, 0.4f)).transform.localScale = Vector3.one * 1.5f;
            var rope = new WeaponFx.Rope(18, 0.04f);
            rope.Start(a, a);
            Transform fish = FishView(fishId);
            Vector3 aim = fish ? fish.position + Vector3.up * 0.5f : b;
            float outTime = Mathf.Clamp((aim - a).magnitude / 60f, 0.1f, 0.35f);
            for (float t = 0f; t < outTime && claw; t += Time.deltaTime)
            {
                Vector3 at = Vector3.Lerp(a, aim, t / outTime);
                claw.SetPositionAndRotation(at, Quaternion.LookRotation(aim - a));
                rope.Step(muzzle(), at - claw.forward * 0.3f, 0.12f);
                yield return null;
            }
            if (fish)
            {                              // the catch: cling, then reel in
                Fx.Sound("CrabFishingRodReelIn", a, 0.8f, AudioDistance.Medium);
                WeaponFx.Game("BulletHit", aim, -dir);
                if (!item) WeaponFx.Game("BloodSmall", aim, Vector3.up);    // an item's not hurt - it's claimed
                WeaponFx.Emit(WeaponFx.Sparks("Gold"), aim, 10, -dir);
                for (float t = 0f; t < 0.75f && fish && claw; t += Time.deltaTime)
                {
                    Vector3 at = fish.position + Vector3.up * 0.5f;
                    claw.SetPositionAndRotation(at, Quaternion.LookRotation(at - muzzle()));
                    rope.Step(muzzle(), at - claw.forward * 0.3f, 0f);
                    yield return null;
                }
            }
            else
            {                              // the ground: the claw bites, then comes back
                WeaponFx.Game("BulletHit", aim, -dir);
                WeaponFx.Emit(WeaponFx.Sparks("Gold"), aim, 6, -dir);
                WeaponFx.Emit(WeaponFx.Dust, aim, 3, Vector3.up);
                for (float t = 0f; t < 0.12f; t += Time.deltaTime)
                {
                    rope.Step(muzzle(), aim - claw.forward * 0.3f,
                        0.3f);
                    yield return null;
                }
                for (float t = 0f; t < 0.35f && claw; t += Time.deltaTime) // reel the claw back in
                {
                    Vector3 at = Vector3.Lerp(aim, muzzle(), t * t / 0.1225f);
                    claw.position = at;
                    rope.Step(muzzle(), at - claw.forward * 0.3f, 0.3f * (1f - t / 0.35f));
                    yield return null;
                }
            }
            if (claw) Object.Destroy(claw.gameObject);
            rope.Destroy();
        }
    }
}
