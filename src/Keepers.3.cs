/*
 * Builds talking keeper characters and drives their behaviour each frame. Keepers.Make assembles a
 * keeper GameObject with a Person, a Keeper component, a voice source copied from a scene NPC, and
 * a collider carrying a KeeperTalk interactable. When the local player interacts, KeeperTalk calls
 * Keeper.Said. Said sets a talk deadline that LateUpdate reads to shake the head and to stop the
 * looping voice. Between talks, LateUpdate turns the body and head towards the local player's
 * camera when it is close.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BranoVo
{
    public static class Keepers
    {
        public static Keeper Make(Transform parent, Vector3 pos, float yaw, string clothes, string role, Action talk)
        {
            var go = new GameObject("Keeper_" + role);
            go.SetActive(false); // off until everything below is in place
            // worldPositionStays is true, so pos and yaw are treated as world-space values.
            go.transform.SetParent(parent, true);
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            var person = Person.Make(go.transform, role);
            var keeper = go.AddComponent<Keeper>();
            keeper.Role = role;
            keeper.Talk = talk;
            keeper.Person = person;
            keeper.Voice = Voice(go);

            // A Hover/Interact so the Interactable prompt lets you talk to them; the visible head
            // stays free to turn (Interactable doesn't drive the head, Person.Pose does).
            var body = new GameObject("Talk");
            body.transform.SetParent(go.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            body.layer = LayerMask.NameToLayer("Interactable");
            body.tag = "Interactable";
            var col = body.AddComponent<CapsuleCollider>();
            col.center = Vector3.zero;
            col.height = 1.9f;
            col.radius = 0.45f;
            var target = new GameObject("TextTarget").transform;
            target.SetParent(go.transform, false);
            target.localPosition = new Vector3(0f, 2.15f, 0f);
            var talkable = body.AddComponent<KeeperTalk>();
            talkable.Keeper = keeper;
            // These field names must match Interactable's own fields. The outline reuses the
            // renderers of the Person built above.
            AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(talkable, col);
            AccessTools.Field(typeof(Interactable), "_textTarget").SetValue(talkable, target);
            AccessTools.Field(typeof(Interactable), "_modelsToOutline").SetValue(talkable, person.Renderers);

            // Activating the object only now means the Awake and OnEnable of the added components
            // run after their fields are assigned.
            go.SetActive(true);
            return keeper;
        }

        // A copy of the first scene NPC's voice source, with its settings and a random pitch.
        private static AudioSource Voice(GameObject on)
        {
            // IsValid keeps only NPCs in a loaded scene, which excludes assets. Children are
            // searched even when inactive, and the first source with a clip wins.
            var proto = Resources.FindObjectsOfTypeAll<NPC>()
                .Where(n => n && n.gameObject.scene.IsValid())
                .Select(n => n.GetComponentInChildren<AudioSource>(true))
                .FirstOrDefault(a => a && a.clip);
            // With no prototype the keeper has no Voice, and Said falls back to the Pop sound.
            if (!proto) return null;
            var a = on.AddComponent<AudioSource>();
            a.clip = proto.clip;
            a.outputAudioMixerGroup = proto.outputAudioMixerGroup;
            a.spatialBlend = proto.spatialBlend;
            a.rolloffMode = proto.rolloffMode;
            a.minDistance = proto.minDistance;
            a.maxDistance = proto.maxDistance;
            a.volume = proto.volume;
            // The pitch is rolled once per keeper, so keepers sound different from one another.
            a.pitch = UnityEngine.Random.Range(0.85f, 1.2f);
            a.playOnAwake = false;
            return a;
        }
    }

    public class Keeper : MonoBehaviour
    {
        public string Role;
        public Action Talk;
        public Person Person;
        public AudioSource Voice; // looped, played from a random point while talking

        private float _yaw, _baseYaw;
        private float _talkUntil;
        private float _lookYaw, _lookPitch;

        private const float SeeRange = 7f;
        private const float MaxTurn = 70f;

        private void Start()
        {
            // The turn limit is measured from the facing the keeper has at Start.
            _baseYaw = _yaw = transform.eulerAngles.y;
            if (Voice) { Voice.Stop(); Voice.loop = true; }
        }

        // One sentence: the voice plays from a random point and the head shakes with it;
        // without a clip a Pop plays instead.
        public void Said()
        {
            // Each call pushes the talk window 1.1 s past now, so repeated talks extend it.
            _talkUntil = Time.time + 1.1f;
            if (Voice && Voice.clip)
            {
                // Starting at a random offset into a looped clip makes each sentence sound
                // different.
                Voice.time = UnityEngine.Random.Range(0f, Voice.clip.length);
                Voice.volume = 0.75f;
                Voice.Play();
            }
            else
                Fx.Sound("Pop", transform.position + Vector3.up * 1.6f, 0.5f, AudioDistance.Medium);
            Talk?.Invoke();
        }

        private void LateUpdate()
        {
            if (!Person) return;
            var cam = Player.LocalPlayer ? Player.LocalPlayer.Camera : null;
            Vector3? eye = cam ? cam.CamTransform.position : (Vector3?)null;
            // The distance is compared squared: 7 units becomes 49.
            bool seen = eye.HasValue && (eye.Value - transform.position).sqrMagnitude < SeeRange * SeeRange;

            // The body turns towards a nearby player within MaxTurn; the head follows the eye.
            float want = _baseYaw, yaw = 0f, pitch = 0f;
            if (seen)
            {
                var to = eye.Value - transform.position;
                float world = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                // For example, with a base yaw of 0 and the player at 120, DeltaAngle gives 120,
                // which is clamped to 70. With the player at 190, it gives -170, which is clamped
                // to -70.
                want = _baseYaw + Mathf.Clamp(Mathf.DeltaAngle(_baseYaw, world), -MaxTurn, MaxTurn);
                // The eye position is taken in the Person's local space relative to Person.Eyes.
                // The head yaw is limited to ±40 and the pitch to ±25, with the sign flipped so a
                // player above gives a negative pitch.
                Vector3 local = Person.transform.InverseTransformPoint(eye.Value) - Person.Eyes;
                yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -40f, 40f);
                pitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -25f, 25f);
            }
            // The body turns at most 140 degrees per second.
            _yaw = Mathf.MoveTowardsAngle(_yaw, want, 140f * Time.deltaTime);
            Person.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // This smoothing does not depend on frame rate. At 60 fps, k ≈ 1 − e^−0.133 ≈ 0.125
            // per frame.
            float k = 1f - Mathf.Exp(-8f * Time.deltaTime);
            _lookYaw = Mathf.Lerp(_lookYaw, yaw, k);
            _lookPitch = Mathf.Lerp(_lookPitch, pitch, k);
            bool talking = Time.time < _talkUntil;
            // While talking, the pitch swings ±6 degrees at 14 rad/s, about 2.2 times a second.
            Person.Pose(0f, 0f, false, talking ? 1f : 0f,
                _lookYaw, _lookPitch + (talking ? Mathf.Sin(Time.time * 14f) * 6f : 0f));

            // The voice loops, so it is stopped here once the talk window has passed.
            if (Voice && Voice.isPlaying && !talking) Voice.Stop();
        }
    }

    // One keeper as an interactable, so the prompt lets you talk to them; the head turns on its own.
    public class KeeperTalk : Interactable
    {
        public Keeper Keeper;

        private string _text;
        public override void Hover()
        {
            // The prompt is built once, when hovering begins, and kept in _text so UnHover can
            // hide the same string.
            if (!_isHovering)
            {
                _text = L10n.T("keeper" + Keeper.Role) + "\n" + L10n.T("keeperTalk") + " " + SpriteManager.GetPickUpInput();
                PlayerUI.SetLookAtText(_text, base.TextTarget, default(Vector3), false);
            }
            base.Hover();
        }

        public override void UnHover()
        {
            PlayerUI.HideLookAtText(_text);
            base.UnHover();
        }

        public override void Interact(Player player)
        {
            // The base Interact runs for every player. Only the local player clears the prompt and
            // makes the keeper speak.
            base.Interact(player);
            if (player != Player.LocalPlayer) return;
            UnHover();
            Keeper.Said();
        }
    }
}
