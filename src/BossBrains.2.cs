/*
 * Picks a boss brain for each enemy kind and gathers the ground positions that boss attacks aim
 * at. Spots mixes nearby build pieces (turrets usually first), up to two living players and random
 * open points near the island centre, then snaps every point to the ground. The Warden brain rises
 * to its home, then repeatedly walks toward the heart and chooses a guillotine strike, chains on
 * turrets or a shell walk onto the core, with stronger versions in Phase2.
 */
namespace BranoVo;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// one brain per boss kind
public static class BossBrains {
	/// <summary>
	/// Any kind without its own case gets an Eye brain.
	/// </summary>
	public static BossBrain Make(EnemyKind k) {
		switch (k) {
			case EnemyKind.Warden: return new Warden();
			case EnemyKind.Urchin: return new Urchin();
			case EnemyKind.Angler: return new Angler();
			case EnemyKind.Steed: return new Steed();
			case EnemyKind.Stonefish: return new Stonefish();
			case EnemyKind.Skyfish: return new Skyfish();
			case EnemyKind.Kraken: return new Kraken();
			case EnemyKind.Voxel: return new Voxel();
			case EnemyKind.Koi: return new Koi();
			default: return new Eye();
		}
	}

	/// what a boss is after: mostly the turrets in range, then the players, then open ground in the village
	internal static List<Vector3> Spots(Vector3 from, int n, float range, float spread = 16f) {
		// Pieces take at most two-thirds of n, rounded down: n = 6 allows 4, n = 1 allows none. A
		// turret scores 2 plus a random value up to 2, against only the random part for other
		// pieces, so turrets usually rank first but not always.
		List<Vector3> spots = (from p in BuildSystem.Instance.ServerPieces
		                       where (p.Pos - @from).Flat().magnitude < range
		                       orderby (Catalog.IsTurret(p.Type) ? 2f : 0f) + Random.value * 2f descending
		                       select p.Pos).Take(n * 2 / 3).ToList();
		foreach (Player p in PlayerManager.AlivePlayers.Where(p => p && p.Transform && !AutoTest.IgnorePlayers
		                                                           && (p.Transform.position - from).Flat().magnitude
		                                                           < range).Take(2)) {
			spots.Add(p.Transform.position);
		}

		// Random points between 4 m and spread away are kept only within 28 m (flat) of the island
		// centre. The n*4 tries cap means the list can stay shorter than n.
		for (int tries = 0; spots.Count < n && tries < n * 4; tries++) {
			Vector3 c = from + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) *
			            Vector3.forward * Random.Range(4f, spread);
			if ((c - FortressIsland.Instance.Center).Flat().magnitude < 28f) {
				spots.Add(c);
			}
		}

		for (int i = 0; i < spots.Count; i++) {
			Vector3 v = spots[i];
			v.y = BossFx.Ground(v);
			spots[i] = v;
		}

		// Pieces plus players can exceed n (n = 1 allows up to two players), so the list is
		// trimmed to n.
		return spots.Take(n).ToList();
	}
}

/// <summary>The Warden: guillotines down on the things in front of it, reaches out with chains to silence
/// and hurt the nearest turrets, or settles into its shell while it walks on the core.</summary>
internal class Warden : BossBrain {
	/// <summary>
	/// Eases from the current position to Home over 1.1 s with 1-(1-e)², while the forward tilt
	/// shrinks from 30°. At e = 0.5 the boss is 75% of the way with 15° of tilt. It stops early if
	/// the boss dies and then snaps to Home.
	/// </summary>
	protected override System.Collections.IEnumerator Entrance(float seconds) {
		Send("warden.rise", Home, Home, 0, Mathf.RoundToInt(Reach * 100f));
		Vector3 from = Pos;
		Quaternion face = T.rotation;
		for (float t = 0f; t < 1.1f && Alive; t += Time.deltaTime) {
			float e = t / 1.1f;
			Put(Vector3.Lerp(from, Home, 1f - (1f - e) * (1f - e)), face * Quaternion.Euler(-30f * (1f - e), 0f, 0f));
			yield return null;
		}

		Put(Home, face);
	}

	/// <summary>
	/// After walking toward the heart, the index Pick returns chooses guillotine (0), shackles (1)
	/// or shell (anything else). Phase2 lowers the shell weight and raises strike counts, chain
	/// counts and shell time.
	/// </summary>
	protected override System.Collections.IEnumerator Act() {
		yield return WalkTo(Heart(), 2.4f, 6.5f, Phase2 ? 2.5f : 4f);
		switch (Pick(4f, 3f, Phase2 ? 1.5f : 2.2f)) {
			case 0:
				yield return Guillotine(Phase2 ? 2 : 1);
				break;
			case 1:
				yield return Shackles(Phase2 ? 3 : 2);
				break;
			default:
				yield return Shell(Phase2 ? 5f : 4f);
				break;
		}

		yield return Breath;
	}

	/// <summary>
	/// Each strike turns toward the target, shows a 2.6 m warning circle for 1.3 s while tilting
	/// back up to 22°, tips forward, hits the circle, and after 0.45 s restores its facing.
	/// </summary>
	private System.Collections.IEnumerator Guillotine(int times) {
		for (int i = 0; i < times && Alive; i++) {
			Vector3 at = Target();
			yield return Turn(at, 0.35f);
			Quaternion face = Facing(at - Pos);
			Shout("wardenGuillotine");
			yield return Warn("circle", at, at, 2.6f, 1.3f, true, 0.04f, 0, k => {
				Put(Pos, face * Quaternion.Euler(
					    -22f * Mathf.Sin(k * Mathf.PI * 0.5f), 0f, 0f));
			});
			Put(Pos, face * Quaternion.Euler(6f, 0f, 0f));
			Hit(Circle(at, 2.6f), 170f, 30f, 45f, at, 9f);
			Send("warden.snap", at, Pos);
			AutoTest.Count("warden_guillotine");
			yield return 0.45f;
			Put(Pos, face);
		}
	}

	private Vector3 Target() {
		// Among pieces within 11 m, the score is MaxHp, plus 200 for turrets, minus 10 per metre.
		// A 300 hp turret at 5 m scores 450; a 600 hp wall at 2 m scores 580 and wins.
		PieceState? turret = Best(x => (x.Pos - Pos).Flat().magnitude < 11f,
			x => x.MaxHp + (Catalog.IsTurret(x.Type) ? 200f : 0f) - (x.Pos - Pos).Flat().magnitude * 10f);
		// A core within 11 m is chosen when no piece qualifies, or with 40% chance otherwise; with
		// neither, the point Reach + 3 m ahead on the ground is used.
		if ((Core - Pos).Flat().magnitude < 11f && (turret == null || Random.value < 0.4f)) {
			return Core;
		}

		if (turret != null) {
			return turret.Value.Pos;
		}

		Vector3 c = Pos + Forward * (Reach + 3f);
		c.y = GroundY(c);
		return c;
	}

	private System.Collections.IEnumerator Shackles(int n) {
		List<PieceState> turrets = TurretsNear(18f).OrderBy(p => (p.Pos - Pos).sqrMagnitude).Take(n).ToList();
		// With no turret within 18 m, a single guillotine strike is used instead.
		if (turrets.Count == 0) {
			yield return Guillotine(1);
			yield break;
		}

		foreach (PieceState p in turrets) {
			WarnOnly("lane", Pos, p.Pos, 0.9f, 0.9f);
		}

		Send("warden.swing", Pos, Pos, 900);
		yield return 0.9f;
		// Silence lasts 6 s plus 0.3 s per tier, so Tier 5 gives 7.5 s, sent as 7500 ms.
		float seconds = 6f + Tier * 0.3f;
		foreach (PieceState p in turrets) {
			Bosses.Instance.Silence(p.Id, seconds);
			BuildSystem.Instance.ServerDamagePiece(p.Id, Scaled(35f));
			Send("warden.chain", Pos, p.Pos, Mathf.RoundToInt(seconds * 1000f), p.Id);
		}

		Shout("wardenChains");
		AutoTest.Count("warden_shackles", turrets.Count);
		yield return 0.5f;
	}

	private System.Collections.IEnumerator Shell(float seconds) {
		// Turret multiplier drops to a quarter during the shell walk toward the core and returns
		// to 1 once WalkTo finishes.
		TurretMult = 0.25f;
		Send("warden.shell", Pos, Pos, Mathf.RoundToInt(seconds * 1000f));
		Shout("wardenShell");
		AutoTest.Count("warden_shell");
		yield return WalkTo(Core, 1.6f, 4f, seconds);
		TurretMult = 1f;
	}
}
