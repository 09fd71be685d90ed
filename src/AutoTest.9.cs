/*
 * Runs a scripted photo session of the game's characters as a coroutine. It waits for the island,
 * turns on god mode and empties the local player's hands and inventory, then spawns figures beside
 * an NPC and in a two-row line-up for screenshots. Every shot follows the same order: teleport,
 * wait a frame, aim, wait, shoot. Afterwards it photographs the island's keepers, sets the vault
 * helper count, starts a round with a simulated key press and photographs up to three helpers
 * before stopping the round. _line and _posing are shared with HoldLineUp while the line-up
 * stands.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BranoVo;

public partial class AutoTest : MonoBehaviour
{
    private IEnumerator Run()
    {
        FortressIsland island = FortressIsland.Instance;
        FortressPlugin plugin = FortressPlugin.Instance;
        Loot loot = Loot.Instance;
        yield return Until(() => FortressIsland.Instance != null, 30, "fortress island");
        // Read again after the wait, because the value taken at the start may still have been
        // null.
        island = FortressIsland.Instance;
        // Toggled only when off, so a run that starts in god mode doesn't switch it off.
        if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
        IgnorePlayers = true;
        Tips.Show.Value = false;
        Player me = Player.LocalPlayer;
        yield return new WaitForSecondsRealtime(2f);
        // The held item is appended and duplicates removed so an item that is both held and stored
        // is destroyed once. ToList copies the items first, so RemoveItem does not change the
        // collection being looped over.
        foreach (Item stale in me.Inventory._items.Values.Append(me.Holding.HeldItem)
            .Where(item => item != null).Distinct().ToList())
        {
            me.Inventory.RemoveItem(stale);
            stale.DestroyItem(0, 255);
        }
        // FindObjectsOfTypeAll also returns inactive objects. If no NPC has that name, the
        // comparison shot is skipped.
        NPC keeper = Resources.FindObjectsOfTypeAll<NPC>().FirstOrDefault(n => n.name == "Karl");
        if (keeper != null)
        {
            Transform k = keeper.transform;
            Person a = Person.Make(new GameObject("CompareA").transform, "Helper1");
            Person b = Person.Make(new GameObject("CompareB").transform, "Helper1");
            // Person.Make puts the figure under the new holder, so the holder is moved, one metre
            // to either side of the NPC.
            a.transform.parent.SetPositionAndRotation(
                k.position + k.right * 1f, k.rotation);
            b.transform.parent.SetPositionAndRotation(
                k.position - k.right * 1f, k.rotation);
            Vector3 stand = AboveGround(k.position + k.forward * 3.2f);
            me.LocalTeleport(stand, YawTo(stand, k.position), true);
            // A frame passes after the teleport before the camera is aimed.
            yield return null;
            Aim(YawTo(stand, k.position), 4f);
            yield return new WaitForSecondsRealtime(1.5f);
            FortressPlugin.Shot("people_compare", 0f);
            yield return new WaitForSecondsRealtime(0.4f);
            Destroy(a.transform.parent.gameObject);
            Destroy(b.transform.parent.gameObject);
        }
        Vector3 start = AboveGround(island.Center + FortressIsland.ReadyLocal) - Vector3.up * 1.1f;
        Vector3 axis = Vector3.right, cross = Vector3.forward;
        string[] roles =
        {
            "Market", "Smith", "Vault", "Lighthouse", "Helper1", "Helper2",
            "Helper3", "Helper4", "Helper5", "Helper6", "Helper7", "Helper8"
        };
        _line = new List<Person>();
        for (int index = 0; index < roles.Length; index++)
        {
            Transform holder = new GameObject("Lineup" + roles[index]).transform;
            // Six figures per row, spaced 1.1 m apart and centred on start. For example, index 7
            // is in column 1, giving (1 - 2.5) * 1.1 = -1.65 m along x, and in row 1, which is 2.2
            // m back along -z.
            Vector3 at = start + axis * (index % 6 - 2.5f) * 1.1f - cross * (index / 6) * 2.2f;
            // Casts from 10 m above, 30 m down against the level layer, to put the feet on the
            // ground. On a miss the computed height stays.
            if (Physics.Raycast(at + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f,
                (int)GameInfo.LevelLayer))
            {
                at.y = hit.point.y;
            }
            holder.SetPositionAndRotation(at, Quaternion.LookRotation(cross));
            Person person = Person.Make(holder, roles[index]);
            _line.Add(person);
            // Height is the top of the highest renderer bound minus the feet. With no renderers,
            // DefaultIfEmpty gives 0.
            float top = person.GetComponentsInChildren<Renderer>()
                .Select(part => part.bounds.max.y).DefaultIfEmpty(at.y).Max();
            Note(string.Format("line-up {0}: {1}, {2:0.00} m tall", roles[index],
                person.transform.Find("Character") != null ? "the game's body" : "modelled",
                top - at.y));
        }
        // HoldLineUp keeps the figures in _line posed until _posing is cleared after the side
        // shot.
        _posing = true;
        StartCoroutine(HoldLineUp());
        Vector3 spot = AboveGround(start + cross * 4.2f - axis * 0.6f);
        me.LocalTeleport(spot, YawTo(spot, start - cross * 1f), true);
        yield return null;
        Aim(YawTo(spot, start - cross * 1f), 8f);
        yield return new WaitForSecondsRealtime(1.5f);
        FortressPlugin.Shot("people_lineup", 0f);
        yield return new WaitForSecondsRealtime(0.4f);
        // Close-ups of the first four roles, aimed 1.45 m above the feet from 1.5 m in front.
        for (int index = 0; index < 4; index++)
        {
            Transform person = _line[index].transform;
            Vector3 target = person.position + Vector3.up * 1.45f;
            Vector3 there = AboveGround(person.position + cross * 1.5f);
            me.LocalTeleport(there, YawTo(there, target), true);
            yield return null;
            Aim(YawTo(there, target), 2f);
            yield return new WaitForSecondsRealtime(1.2f);
            FortressPlugin.Shot("people_close_" + roles[index], 0f);
            yield return new WaitForSecondsRealtime(0.3f);
        }
        Vector3 side = AboveGround(start + axis * 5f + cross * 1.5f);
        me.LocalTeleport(side, YawTo(side, start), true);
        yield return null;
        Aim(YawTo(side, start), 8f);
        yield return new WaitForSecondsRealtime(1.2f);
        FortressPlugin.Shot("people_lineup_side", 0f);
        yield return new WaitForSecondsRealtime(0.4f);
        _posing = false;
        foreach (Person made in _line)
        {
            // The null check skips figures that are already gone.
            if (made != null) Destroy(made.transform.parent.gameObject);
        }
        foreach (Keeper talking in island.Keepers)
        {
            Person sample = talking.Person;
            Note(string.Format("{0}: {1}, parts {2}, {3:0.00} m tall", talking.Role,
                sample.transform.Find("Character") != null ? "the game's body" : "modelled",
                string.Join(", ", sample.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(all => all != null).Select(all => all.name)),
                PersonHalfHeight(sample)));
            // Each keeper is shot twice: the face from close up, then the whole figure from
            // farther away.
            yield return Seen(talking.transform, 1.9f, 4f,
                "people_" + talking.Role + "_face");
            yield return Seen(talking.transform, 3.6f, 14f, "people_" + talking.Role);
        }
        Keeper talker = island.Keepers.FirstOrDefault(talking => talking.Role == "Market");
        if (talker != null)
        {
            // Sets the private _talkUntil field by reflection to four seconds ahead, so the Market
            // keeper is in its talking state during the shot.
            AccessTools.Field(typeof(Keeper), "_talkUntil").SetValue(talker, Time.time + 4f);
            yield return Seen(talker.transform, 2.6f, 8f, "people_talking");
        }
        // The helper count is saved before the round starts.
        loot.Vault.Helpers = 8;
        loot.SaveVault();
        me.LocalTeleport(island.Center + FortressIsland.ReadyLocal + Vector3.up * 1.1f, 0f, true);
        // F9 starts the round. Until waits up to 15 s for RoundRunning, then six more seconds pass
        // so helpers can appear.
        plugin.TestKey(Key.F9, false, false);
        yield return Until(() => plugin.RoundRunning, 15f, "round start");
        yield return new WaitForSecondsRealtime(6f);
        List<Person> helpers = FindObjectsOfType<Person>()
            .Where(person => person.name.Contains("Helper")).ToList();
        Note(string.Format("helpers: {0}: {1}", helpers.Count,
            string.Join(", ", helpers.Select(person => person.name))));
        // At most three helpers, fewer if fewer were found.
        for (int index = 0; index < Mathf.Min(3, helpers.Count); index++)
        {
            Transform helper = helpers[index].transform;
            // Camera sits 3.2 m out along the helper's forward direction, turned a little to its
            // right.
            Vector3 near = AboveGround(helper.position
                + (helper.forward + helper.right * 0.4f).normalized * 3.2f);
            me.LocalTeleport(near, YawTo(near, helper.position), true);
            yield return null;
            Aim(YawTo(near, helper.position), 12f);
            yield return new WaitForSecondsRealtime(0.8f);
            FortressPlugin.Shot("people_helper" + index, 0f);
            yield return new WaitForSecondsRealtime(0.3f);
        }
        plugin.DebugStopRound();
    }
}
