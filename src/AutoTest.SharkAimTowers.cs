/*
 * Adds two scripted checks to `AutoTest`, each waiting for the fortress island, setting god mode,
 * ignoring other players and hiding tips before it runs. `SharkAimScenario` stands 15 m out along
 * the first gap and, once per rarity, arms, turns, aims, fires and notes how far the shark
 * surfaced from the aim mark. `TowersScenario` starts a round and builds guns of set levels and a
 * second-branch cannon, logging their state, costs and stats and photographing them. It then moves
 * the Lv10 gun and shows its menu, clears the field and sets one gun against two slowed runners.
 * Its local `Place` turns a placement into a piece id that later steps use.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo;

public partial class AutoTest : MonoBehaviour
{
	/// <summary>
	/// Stands at the island's first gap with a rare and then a legendary shark gun, aims, fires, and
	/// notes how far the shark surfaced from the aim mark.
	/// </summary>
	IEnumerator SharkAimScenario()
	{
		var island = FortressIsland.Instance;
		yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
		if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
		IgnorePlayers = true;
		Tips.Show.Value = false;
		var me = Player.LocalPlayer;
		Vector3 center = island.Center;
		// Direction of the first gap as a flat unit vector; for a gap at 0 degrees `outward` is
		// (1, 0, 0).
		float gap = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
		Vector3 outward = new Vector3(Mathf.Cos(gap), 0f, Mathf.Sin(gap));
		Vector3 feet = center + outward * 15f;
		// Casts down from 20 m above, over 40 m on the level layer, and puts `feet` on the ground
		// it hits; with no hit the island's own height is kept.
		if (Physics.Raycast(feet + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 40f, (int)GameInfo.LevelLayer))
			feet.y = hit.point.y;
		// Rare is fired straight out along the gap, legendary 25 degrees further round.
		var runs = new (Rarity rarity, float yawOffset, string label)[] { (Rarity.Rare, 0f, "rare"), (Rarity.Legendary, 25f, "legend") };
		foreach (var (rarity, yawOffset, label) in runs)
		{
			Arm(rarity);
			// Yaw from `Atan2(x, z)` measures from +z towards +x; for outward (1, 0, 0) this gives
			// 90 degrees, plus the run's offset.
			me.LocalTeleport(feet + Vector3.up * 1.1f, Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg + yawOffset, true);
			yield return null;
			Aim(Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg + yawOffset, 14f);
			yield return new WaitForSecondsRealtime(1.5f);
			// The aim mark is read after 1.5 s of aiming, before firing, so the shot is compared
			// with where the aim pointed.
			Vector3 mark = Weapons.Instance.DebugCastMark;
			FortressPlugin.Shot("shark_aim_" + label, 0f);
			yield return new WaitForSecondsRealtime(0.3f);
			Transform cam = GameInfo.CurCamera.transform;
			// Fires from the current camera's position and facing rather than from the player's
			// body.
			Weapons.Instance.ServerFire(me, new WeaponFire { Phase = 0, Origin = cam.position, Dir = cam.forward });
			yield return new WaitForSecondsRealtime(0.5f);
			Vector3 shark = Weapons.Instance.DebugLastShark;
			// Both distances are flat, so only horizontal distance counts against the 1.5 m
			// expectation.
			Note(string.Format("{0}: mark at {1:0.0} m from the island's middle, the shark surfaced {2:0.0} m from the mark (expect under 1.5)",
				label, VecExt.Flat(mark - center).magnitude, VecExt.Flat(shark - mark).magnitude));
			yield return new WaitForSecondsRealtime(0.8f);
			FortressPlugin.Shot("shark_aim_" + label + "_cooling", 0f);
			yield return new WaitForSecondsRealtime(0.3f);
		}

		// Hands the local player a weapon of the given rarity at `feet`, once at the start of each
		// run.
		void Arm(Rarity rarity) => Weapons.Instance.DebugGive(me, rarity, feet);
	}

	/// <summary>
	/// Builds a row of guns from Lv1 to Lv10 and a second-branch cannon, notes their state, costs and
	/// stats, moves the Lv10 gun, shows its menu, then checks that a lone gun hurts two slowed runners.
	/// </summary>
	IEnumerator TowersScenario()
	{
		var island = FortressIsland.Instance;
		var plugin = FortressPlugin.Instance;
		yield return Until(() => (island = FortressIsland.Instance) != null, 30f, "fortress island");
		if (!PlayerManager.InGodMode) PlayerManager.ToggleGodMode();
		IgnorePlayers = true;
		Tips.Show.Value = false;
		Player me = Player.LocalPlayer;
		Vector3 center = island.Center;
		// Teleports to the ready spot, sends F9 and waits for the round to run and then for build
		// time.
		me.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * 1.1f, 0f, true);
		plugin.TestKey(UnityEngine.InputSystem.Key.F9, false, false);
		yield return Until(() => plugin.Running, 15f, "round start");
		yield return Until(() => plugin.InBuildTime, 5f, "build time");
		plugin.DebugExtendBuild(900f);
		yield return new WaitForSecondsRealtime(3f);
		Siege.Instance.ServerAddCoins(Siege.Money(200000));
		BuildSystem B = BuildSystem.Instance;
		float gap = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
		Vector3 outward = new Vector3(Mathf.Cos(gap), 0f, Mathf.Sin(gap));
		Vector3 side = Vector3.Cross(Vector3.up, outward);
		var guns = new List<(int id, int level, int branch)>();
		int[] levels = { 1, 2, 3, 5, 10 };
		for (int i = 0; i < levels.Length; i++)
		{
			// Five guns 9 m out along the gap, spread 3 m apart sideways at offsets -6, -3, 0, 3
			// and 6 m.
			int id = Place(PieceType.Gun, center + outward * 9f + side * (i - 2) * 3f + Vector3.up * 1.2f);
			// A gun starts at Lv1, so `levels[i] - 1` branch-1 upgrades bring it to the listed
			// level; the Lv10 gun gets 9.
			for (int l = 1; l < levels[i]; l++)
				B.ServerUpgrade(id, 1, false);
			guns.Add((id, levels[i], 1));
		}
		int cannon = Place(PieceType.Cannon, center + outward * 12f + Vector3.up * 1.2f);
		// Five branch-2 upgrades take the cannon from Lv1 to Lv6, matching the "lv6B" shot name.
		for (int l = 1; l < 6; l++)
			B.ServerUpgrade(cannon, 2, false);
		yield return new WaitForSecondsRealtime(1f);
		foreach (var gun in guns)
		{
			int id = gun.id;
			// For each gun, logs its stored level, branch and max hp, the "Barrel" children of its
			// "Head" other than "BarrelCrystal", and its "RankStuds" children; a missing object
			// gives blank barrels and 0 studs.
			Note(string.Format("gun {0}: {1}, barrels {2}, studs {3}", id,
				B.TryGetState(id, out PieceState s) ? string.Format("Lv{0} branch {1} hp {2}", s.Level, s.Branch, s.MaxHp) : "missing",
				B.PieceObject(id)?.transform.Find("Head")?.Cast<Transform>().Count(t => t.name.StartsWith("Barrel") && t.name != "BarrelCrystal"),
				B.PieceObject(id)?.transform.Find("RankStuds")?.childCount ?? 0));
		}
		Note("gun costs to the next level: " + string.Join(", ", Enumerable.Range(1, 12)
			.Select(l => string.Format("Lv{0}->{1} ${2}", l, l + 1, Catalog.UpgradeCost(PieceType.Gun, l)))));
		Note("gun stats: " + string.Join("; ", new[] { 1, 3, 4, 5, 10, 15 }.Select(l =>
		{
			Catalog.TurretStats stats = Catalog.Turret(PieceType.Gun, l, 1);
			return string.Format("Lv{0} dmg {1} every {2:0.00}s range {3:0.0} targets {4}", l, stats.Damage, stats.Interval, stats.Range, stats.Targets);
		})));
		Vector3 rowEye = center + outward * 4.5f + Vector3.up * 1.6f;
		yield return Look(rowEye, YawTo(rowEye, center + outward * 9f), "towers_row", 1.5f);
		// 4.5 m sideways places the view midway between the Lv5 gun at 3 m and the Lv10 gun at 6
		// m.
		Vector3 pairEye = center + outward * 6.2f + side * 1.5f * 3f;
		yield return Look(pairEye, YawTo(pairEye, center + outward * 9f + side * 1.5f * 3f), "towers_lv5_lv10", 1.5f);
		Vector3 cannonAt = center + outward * 12f;
		yield return Look(cannonAt - outward * 3.2f + side * 1.2f, YawTo(cannonAt - outward * 3.2f + side * 1.2f, cannonAt), "towers_cannon_lv6B", 1.5f);

		// `guns[4]` is the Lv10 gun at the +6 m end of the row.
		int moved = guns[4].id;
		B.TryGetState(moved, out PieceState before);
		// The target is 6 m further along the row; its height comes from a downward cast from 5 m
		// above over 12 m.
		Vector3 target = before.Pos + side * 2f * 3f;
		if (Physics.Raycast(target + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 12f, (int)GameInfo.LevelLayer))
			target.y = hit.point.y;
		bool movedOk = B.ServerMove(moved, target, 90f);
		// Moving the Lv1 gun onto the target the Lv10 gun now occupies should fail, so a false
		// return counts as the refusal.
		bool takenRefused = !B.ServerMove(guns[0].id, target, 0f);
		yield return new WaitForSecondsRealtime(1f);
		B.TryGetState(moved, out PieceState after);
		GameObject movedObject = B.PieceObject(moved);
		// Level and hp should carry across the move; the last figure shows how far the object sits
		// from its stored position.
		Note(string.Format("moved Lv10 gun: ok {0}, onto a taken spot refused {1}, Lv{2}->Lv{3}, hp {4}->{5}, now {6:0.0} m away, object at {7} m from its state",
			movedOk, takenRefused, before.Level, after.Level, before.Hp, after.Hp, (after.Pos - before.Pos).magnitude,
			movedObject ? (movedObject.transform.position - after.Pos).magnitude.ToString("0.00") : "-"));
		Vector3 movedEye = after.Pos - outward * 4f + Vector3.up * 1.2f;
		yield return Look(movedEye, YawTo(movedEye, after.Pos), "towers_moved", 1.5f);
		B.DebugSetBuilding(true, PieceType.Gun);
		Aim(YawTo(movedEye, after.Pos), 10f);
		yield return new WaitForSecondsRealtime(1f);
		FortressPlugin.Shot("towers_look", 0f);
		yield return new WaitForSecondsRealtime(0.6f);
		PieceMenu.Instance.Open(moved, false);
		yield return new WaitForSecondsRealtime(1f);
		FortressPlugin.Shot("towers_menu", 0f);
		yield return new WaitForSecondsRealtime(0.6f);
		PieceMenu.Instance.Close();
		B.StopBuilding();
		B.ServerClearAll();
		yield return new WaitForSecondsRealtime(0.5f);

		// A lone gun is upgraded 4 times to Lv5 for the runner check.
		int lone = Place(PieceType.Gun, center + outward * 9f + Vector3.up * 1.2f);
		for (int l = 1; l < 5; l++)
			B.ServerUpgrade(lone, 1, false);
		PieceState loneState = B.ServerPieces.FirstOrDefault(p => p.Id == lone);
		// Two runners 6 m beyond the gun, 2.5 m either side of its line, so both start on
		// different sides of it.
		Creature fishA = plugin.ServerSpawnMinion(EnemyKind.Runner, loneState.Pos + outward * 6f + side * 2.5f + Vector3.up * 1f);
		Creature fishB = plugin.ServerSpawnMinion(EnemyKind.Runner, loneState.Pos + outward * 6f - side * 2.5f + Vector3.up * 1f);
		foreach (Creature fish in new[] { fishA, fishB })
		{
			if (fish)
			{
				Siege.Instance.Slow(fish, 1f, 300f);
				fish.ServerChangeHp(-100000);
			}
		}
		yield return new WaitForSecondsRealtime(0.3f);
		// Starting hp is read 0.3 s after spawning, or -1 for a runner that was not spawned.
		int hpA = fishA ? fishA._hp.Value : -1;
		int hpB = fishB ? fishB._hp.Value : -1;
		yield return new WaitForSecondsRealtime(1.5f);
		// A runner gone by the end reports 0 hp.
		Note(string.Format("lone Lv{0} gun on two fish: A {1} -> {2}, B {3} -> {4} (both should drop)",
			loneState.Level, hpA, fishA ? fishA._hp.Value : 0, hpB, fishB ? fishB._hp.Value : 0));

		// After a successful placement the largest id in `ServerPieces` is taken as the new
		// piece's id; a failed placement gives 0.
		int Place(PieceType type, Vector3 at) => B.ServerPlace(type, at, 0f) ? B.ServerPieces.Max(p => p.Id) : 0;
	}
}
