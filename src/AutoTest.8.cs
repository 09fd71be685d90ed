/*
 * Runs two scripted checks as coroutines, so every wait takes effect only when a MonoBehaviour
 * drives them. Run starts a fortress round, lines enemy kinds up in two galleries for screenshots,
 * then spawns single minions and waits on counted events to show each behaviour: a thief stealing
 * and escaping, a healer healing, a splitter dropping minis, a digger burrowing past walls and a
 * shield blocking turret fire. ProbeNpcSkins logs how head meshes, dead players, NPCs, player skin
 * fields and clothing sets are built, then clones one NPC down to its renderers and photographs it
 * in several outfits and skin tones. Both report through Note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BranoVo;

public partial class AutoTest : MonoBehaviour
{
    /// <summary>
    /// The steps run in a fixed order, and each later step reuses the island centre, the plugin and
    /// the local player fetched at the start.
    /// </summary>
    private IEnumerator Run()
    {
        var island = FortressIsland.Instance;
        var plugin = FortressPlugin.Instance;
        // The lambda writes to island on each poll, so once the wait ends island holds the live
        // instance and not the value read before it.
        yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
        PlayerManager.ToggleGodMode();
        IgnorePlayers = true;
        var local = Player.LocalPlayer;
        var center = island.Center;
        // Puts the player half a metre above the ready point, relative to the island centre.
        local.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 0.5f, 0f, true);

        // Waits for the round to start and then for the build phase, so the debug extension and
        // the coins apply inside that phase.
        yield return Until(() => FortressPlugin.RoundInProgress, 15f, "round start");
        yield return Until(() => FortressPlugin.Building, 5f, "build time");
        plugin.DebugExtendBuild(300f);
        Siege.Instance.ServerAddCoins(Siege.Money(500));

        // The first gallery is a row 4.5 m along z from the centre, 0.3 m above core height.
        var gallery = center + new Vector3(0f, FortressIsland.CoreLocal.y + 0.3f, 4.5f);
        var foes = new[]
        {
            EnemyKind.Thief, EnemyKind.Shield,
            EnemyKind.Digger, EnemyKind.Healer,
            EnemyKind.Splitter, EnemyKind.Mini
        };
        var shown = new List<Creature>();
        // The offsets centre the row: (i - 2.5) * 1.6 gives x = -4, -2.4, -0.8, 0.8, 2.4 and 4 for
        // the six kinds.
        for (int i = 0; i < foes.Length; i++)
            shown.Add(plugin.DebugShowcase(foes[i], false,
                gallery + new Vector3((i - 2.5f) * 1.6f, 0f, 0f), 180f));
        yield return new WaitForSecondsRealtime(0.8f);
        // The camera stands 3.8 m past the row and turns to yaw 180, facing the creatures that
        // were also placed at yaw 180.
        yield return Look(gallery + new Vector3(0f, 0.3f, 3.8f), 180f, "foes_gallery", 0.6f);
        // A showcase call may return null, so each creature is checked before the same large HP
        // change the splitter step uses later.
        foreach (var creature in shown)
            if (creature != null)
                creature.ServerChangeHp(1_000_000);

        local.LocalTeleport(center + new Vector3(0f, 2f, 0f), 0f, true);
        var moreGallery = center + new Vector3(0f, FortressIsland.CoreLocal.y + 0.3f, -9f);
        var more = new List<Creature>();
        var moreFoes = new[]
        {
            EnemyKind.Runner, EnemyKind.Thief,
            EnemyKind.Healer, EnemyKind.Splitter
        };
        // Four kinds at (i - 1.5) * 1.3 give x = -1.95, -0.65, 0.65 and 1.95 around a point 9 m
        // the other way along z, this time at yaw 0.
        for (int i = 0; i < moreFoes.Length; i++)
            more.Add(plugin.DebugShowcase(moreFoes[i], false,
                moreGallery + new Vector3((i - 1.5f) * 1.3f, 0f, 0f), 0f));
        yield return new WaitForSecondsRealtime(0.8f);
        yield return Look(moreGallery + new Vector3(0f, 0.4f, 3f), 180f, "foes_dyes", 0.6f);
        foreach (var creature in more)
            if (creature != null)
                creature.ServerChangeHp(1_000_000);

        // Takes a snapshot of the coin count before the thief spawns, so the note can show the
        // coins before and after the theft.
        int coins = Siege.Instance.ServerCoins;
        plugin.ServerSpawnMinion(EnemyKind.Thief, island.CounterPos + new Vector3(4f, 2f, 3f));
        yield return Until(() => EventCount("thief_stole") > 0, 15f, "thief steals");
        Note($"thief stole: coins {coins} -> {Siege.Instance.ServerCoins}");
        yield return Until(() => EventCount("thief_escaped") > 0, 25f, "thief escapes");
        Note($"thief escaped {EventCount("thief_escaped")}");

        // The healer spawns 1.5 m to the runner's right, so the runner is close to it when it
        // takes damage.
        var runner = plugin.ServerSpawnMinion(EnemyKind.Runner, GapPoint(center, 1, 12f));
        plugin.ServerSpawnMinion(EnemyKind.Healer, GapPoint(center, 1, 12f) + Vector3.right * 1.5f);
        yield return new WaitForSecondsRealtime(0.5f);
        // Integer math: with 100 HP the value passed is 100 * 7 / 10 = 70.
        if (runner != null)
            runner.ServerChangeHp(runner._hp.Value * 7 / 10);
        // -1 marks a runner that failed to spawn, so the note still prints.
        int runnerHp = runner != null ? runner._hp.Value : -1;
        yield return Until(() => EventCount("healed") > 0, 8f, "healer heals");
        Note($"healer: runner hp {runnerHp} -> {(runner != null ? runner._hp.Value : -1)}, heals {EventCount("healed")}");

        var splitter = plugin.ServerSpawnMinion(EnemyKind.Splitter, GapPoint(center, 2, 14f));
        yield return new WaitForSecondsRealtime(1f);
        if (splitter != null)
            splitter.ServerChangeHp(1_000_000);
        yield return new WaitForSecondsRealtime(1f);
        Note($"splitter: minis spawned {EventCount("spawned_Mini")}");

        // The outward vector is the unit direction of the first gap in the XZ plane. For angle 0
        // it is (1,0,0), and up × outward then gives side = (0,0,-1).
        float angle = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
        var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        var side = Vector3.Cross(Vector3.up, outward);
        // Five walls sit 15 m out, 3 m apart along side (offsets -6 to 6 m), across the first
        // gap's line.
        for (int k = -2; k <= 2; k++)
            WallAt(center + outward * 15f + side * (k * 3f) + Vector3.up * 1.2f, outward);
        // The digger starts at 21 m, beyond the walls. Its later distance shows whether it passed
        // the 15 m line.
        var digger = plugin.ServerSpawnMinion(EnemyKind.Digger, GapPoint(center, 0, 21f));
        yield return Until(() => EventCount("digger_burrowed") > 0, 20f, "digger burrows");
        yield return new WaitForSecondsRealtime(3f);
        // Unity's overloaded != also treats a destroyed digger as null, so a killed digger prints
        // "dead".
        Note($"digger: burrowed {EventCount("digger_burrowed")}, now {(digger != null ? Vector3.Distance(digger.transform.position, center).ToString("F1") : "dead")} m from the lighthouse (walls at 15 m)");

        // The gun stands at 10 m, inside the wall line. The shield minion comes in at 22 m,
        // shifted 2 m sideways.
        TurretAt(PieceType.Gun, center + outward * 10f + Vector3.up * 1.2f);
        plugin.ServerSpawnMinion(EnemyKind.Shield, GapPoint(center, 0, 22f) + side * 2f);
        yield return Until(() => EventCount("shield_blocks") > 5, 20f, "shield blocks");
        Note($"shield: blocked {EventCount("shield_blocks")} hits");
        // Clears every remaining minion and then leaves a second for the removal to settle.
        plugin.DebugKillAll();
        yield return new WaitForSecondsRealtime(1f);
    }

    private IEnumerator ProbeNpcSkins()
    {
        var island = FortressIsland.Instance;
        yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
        PlayerManager.ToggleGodMode();
        // Hides tips, which keeps them out of the photos taken later in this method.
        Tips.Show.Value = false;
        var local = Player.LocalPlayer;

        // FindObjectsOfTypeAll also returns inactive objects and prefab assets. Rigs are grouped
        // by root name, and only the first 30 groups are logged.
        foreach (var rig in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>()
            .Where(r => r && r.sharedMesh && r.sharedMesh.name == "CharacterHead")
            .GroupBy(r => r.transform.root.name)
            .Take(30))
        {
            // The first renderer stands for the group, and Count gives the group size. A head with
            // no valid scene belongs to an asset and prints "-".
            var head = rig.First();
            var scene = head.gameObject.scene;
            Note(string.Format("rig: {0} x{1} scene {2} active {3} bones {4} [{5}] siblings [{6}]",
                PathOf(head.transform), rig.Count(), scene.IsValid() ? scene.name : "-",
                head.gameObject.activeInHierarchy, head.bones.Length,
                string.Join(",", head.bones.Select(b => b ? b.name : "null")),
                string.Join(",", head.transform.parent
                    ? head.transform.parent.Cast<Transform>().Select(t => t.name)
                    : new string[0])));
        }

        foreach (var dead in Resources.FindObjectsOfTypeAll<DeadPlayer>().Take(5))
            Note("dead player " + PathOf(dead.transform)
                + " scene " + (dead.gameObject.scene.IsValid() ? "yes" : "prefab")
                + " comps [" + string.Join(",", dead.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct()) + "]");

        // Only NPCs placed in a loaded scene are listed. Prefab copies are left out.
        foreach (var npc in Resources.FindObjectsOfTypeAll<NPC>().Where(n => n && n.gameObject.scene.IsValid()))
        {
            Note(string.Format("npc {0} id {1} at {2} active {3} comps [{4}]",
                npc.name, npc.ID, npc.transform.position, npc.gameObject.activeInHierarchy,
                string.Join(",", npc.GetComponents<Component>().Select(c => c.GetType().Name))));
            foreach (var renderer in npc.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                Note("    " + Describe(renderer));
            Note("    children [" + string.Join(",", npc.transform.Cast<Transform>().Select(t => t.name)) + "]");
        }

        // The skin component is found by its type name as a string, so no reference to its type is
        // needed.
        var skin = local.GetComponentsInChildren<Component>(true)
            .FirstOrDefault(c => c && c.GetType().Name == "PlayerSkin");
        Note("player skin component: " + (skin ? skin.GetType().FullName + " on " + PathOf(skin.transform) : "none"));
        if (skin)
        {
            // Lists each private instance field that holds a SkinnedMeshRenderer, to show which
            // renderer fills each slot.
            foreach (var field in skin.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(SkinnedMeshRenderer)))
                Note("    " + field.Name + ": " + Describe(field.GetValue(skin) as SkinnedMeshRenderer));
        }

        // Reads the private static _instance through Harmony. Unity's bool conversion skips the
        // block when it is missing or destroyed.
        var sm = AccessTools.Field(typeof(SkinManager), "_instance").GetValue(null) as SkinManager;
        if (sm)
        {
            foreach (var field in typeof(SkinManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(Clothes)))
            {
                var clothes = field.GetValue(sm) as Clothes;
                Note("clothes " + field.Name
                    + ": hat " + (clothes && clothes.HatMesh ? clothes.HatMesh.name : "-")
                    + ", outfit " + (clothes && clothes.OutfitMesh ? clothes.OutfitMesh.name : "-")
                    + ", accessory " + (clothes && clothes.AccessoryMesh ? clothes.AccessoryMesh.name : "-"));
            }
        }

        // PlayerSkin components with no valid scene are the prefab versions, logged for comparison
        // with the live one.
        foreach (var prefab in Resources.FindObjectsOfTypeAll<Component>()
            .Where(c => c && c.GetType().Name == "PlayerSkin" && !c.gameObject.scene.IsValid()))
        {
            Note("prefab skin on " + PathOf(prefab.transform));
            foreach (var field in prefab.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(SkinnedMeshRenderer)))
                Note("    " + field.Name + ": " + Describe(field.GetValue(prefab) as SkinnedMeshRenderer));
        }

        // With no NPC in a scene there is nothing to clone, so the probe ends here.
        var source = Resources.FindObjectsOfTypeAll<NPC>().FirstOrDefault(n => n && n.gameObject.scene.IsValid());
        if (!source)
            yield break;
        // The unboxing cast only works if _skinColor really holds a Vector3.
        var skinColor = (Vector3)AccessTools.Field(typeof(NPC), "_skinColor").GetValue(source);
        Note($"cloning {source.name}, skin {skinColor}");

        // The inactive holder makes the copy inactive from the start, so its scripts are not woken
        // before they are stripped.
        var holder = new GameObject("NpcProbeHolder");
        holder.SetActive(false);
        var copy = Instantiate(source.gameObject, holder.transform);
        // ToList takes a snapshot of the children, because destroying them while iterating the
        // transform would change the list being walked.
        foreach (var child in copy.transform.Cast<Transform>().ToList())
            if (child.name != "Character" && !child.name.StartsWith("Hand"))
                DestroyImmediate(child.gameObject);
        // Leaves only transforms, renderers and mesh filters. DestroyImmediate makes the "copy
        // keeps" note show the result right away.
        foreach (var component in copy.GetComponentsInChildren<Component>(true))
            if (component && !(component is Transform) && !(component is Renderer) && !(component is MeshFilter))
                DestroyImmediate(component);
        Note("copy keeps [" + string.Join(",", copy.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct())
            + "], tree [" + string.Join(",", copy.GetComponentsInChildren<Transform>(true).Select(t => t.name)) + "]");

        var spot = island.VaultPos + new Vector3(3.5f, 0f, -1.5f);
        // Casts down 30 m from 10 m above onto the level layer to put the copy on the ground. If
        // nothing is hit, the vault offset is kept.
        if (Physics.Raycast(spot + Vector3.up * 10f, Vector3.down, out var hit, 30f, GameInfo.LevelLayer))
            spot = hit.point;
        // The copy is unparented before the holder is destroyed, so it outlives the holder.
        copy.transform.SetParent(null, false);
        copy.transform.SetPositionAndRotation(spot, Quaternion.Euler(0f, 180f, 0f));
        Destroy(holder);
        // Starting from a zero-size box at spot keeps spot inside the logged bounds.
        var bounds = new Bounds(spot, Vector3.zero);
        foreach (var renderer in copy.GetComponentsInChildren<Renderer>())
            bounds.Encapsulate(renderer.bounds);
        Note(string.Format("copy at {0}, bounds {1} size {2}, source scale {3}, source rot {4}",
            spot, bounds.center, bounds.size, source.transform.lossyScale, source.transform.eulerAngles));
        // The copy faces yaw 180, toward -z, so standing 2.4 m to -z puts the player in front of
        // it. The yield gives the teleport one frame.
        local.LocalTeleport(spot + new Vector3(0f, 0f, -2.4f), 0f, true);
        yield return null;

        Aim(0f, 4f);
        yield return new WaitForSecondsRealtime(1.5f);
        FortressPlugin.Shot("npc_copy_plain", 0f);
        // Seven outfits cycle through three tones by next % 3. The first, fourth and seventh
        // outfits use the NPC's own skin colour.
        var skins = new[] { skinColor, new Vector3(0.55f, 0.36f, 0.25f), new Vector3(0.95f, 0.78f, 0.62f) };
        int next = 0;
        foreach (var outfit in new[] { "_gunStoreClerc", "_kioskLady", "_military", "_scientist", "_grillmaster", "_swampMan", "_storeGrandma" })
        {
            DressCopy(sm, copy, outfit, skins[next++ % skins.Length]);
            yield return new WaitForSecondsRealtime(0.6f);
            FortressPlugin.Shot("npc_copy" + outfit, 0f);
        }
    }
}
