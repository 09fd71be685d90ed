/*
 * Make assembles a keeper under a parent: an inactive root, the Person model, a Keeper component
 * holding the role, the talk callback and the voice, and a child collider on the Interactable
 * layer that carries a KeeperTalk. Voice copies audio settings from a scene NPC, so greetings use
 * the game's own NPC sound.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BranoVo;

// Spawns a stationary keeper NPC (Person) and fits the game Interactable so it can be talked to.
public static class Keepers
{
    public static Keeper Make(Transform parent, Vector3 pos, float yaw,
        string clothes, string role, System.Action talk)
    {
        var go = new GameObject("Keeper_" + role);
        // The object is kept inactive while its components and reflected fields are filled in, so
        // nothing wakes before it is complete.
        go.SetActive(false);
        go.transform.SetParent(parent, true);
        go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));

        var person = Person.Make(go.transform, role);
        var keeper = go.AddComponent<Keeper>();
        keeper.Role = role; keeper.Talk = talk; keeper.Person = person;
        keeper.Voice = Voice(go);

        // The talk target is a child centred at 0.95; its 1.9-tall capsule spans from the keeper's
        // feet up to 1.9 units.
        var target = new GameObject("Talk");
        target.transform.SetParent(go.transform, false);
        target.transform.localPosition = new Vector3(0, 0.95f, 0);
        target.layer = LayerMask.NameToLayer("Interactable");
        target.tag = "Interactable";
        var col = target.AddComponent<CapsuleCollider>();
        col.center = Vector3.zero; col.height = 1.9f; col.radius = 0.45f;

        // An anchor 2.15 units up, just above the top of the capsule, which is assigned as
        // Interactable's _textTarget.
        var textTarget = new GameObject("TextTarget").transform;
        textTarget.SetParent(go.transform, false);
        textTarget.localPosition = new Vector3(0, 2.15f, 0);

        var talker = target.AddComponent<KeeperTalk>();
        talker.Keeper = keeper;
        // Interactable keeps these as private fields, so reflection sets them to point the
        // component at this collider, the text anchor and the Person's renderers.
        AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(talker, col);
        AccessTools.Field(typeof(Interactable), "_textTarget").SetValue(talker, textTarget);
        AccessTools.Field(typeof(Interactable), "_modelsToOutline").SetValue(talker, person.Renderers);

        go.SetActive(true);
        return keeper;
    }

    // The greeting borrows the game's own NPC voice, copied from the first scene NPC that has one;
    // each keeper gets its own pitch.
    static AudioSource Voice(GameObject on)
    {
        // scene.IsValid() skips NPC objects outside a loaded scene, such as prefabs; the first NPC
        // with a child AudioSource holding a clip is used.
        var jog = Resources.FindObjectsOfTypeAll<NPC>()
            .Where(n => n && n.gameObject.scene.IsValid())
            .Select(n => n.GetComponentInChildren<AudioSource>(true))
            .FirstOrDefault(a => a && a.clip);
        // With no such NPC the keeper gets no AudioSource, and Keeper.Voice stays null.
        if (!jog) return null;

        var src = on.AddComponent<AudioSource>();
        src.clip = jog.clip;
        src.outputAudioMixerGroup = jog.outputAudioMixerGroup;
        src.spatialBlend = jog.spatialBlend; src.rolloffMode = jog.rolloffMode;
        src.minDistance = jog.minDistance; src.maxDistance = jog.maxDistance;
        // Pitch is drawn per keeper from 0.85 to 1.2, so keepers sound different from each other.
        src.volume = jog.volume; src.pitch = Random.Range(0.85f, 1.2f);
        src.playOnAwake = false;
        return src;
    }
}
