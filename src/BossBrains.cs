/*
 * Picks a routine object for each boss kind and implements two of them: the Warden walks to the
 * towers, and the Urchin rolls there. Each routine's Act walks or rolls toward a tower point,
 * picks one attack from Pick's result, then runs Prowl for Breath seconds. Every attack follows
 * the same order: place warnings, hold a windup pose, apply damage or effects, send the matching
 * effect message, count it for AutoTest, then recoil. Spots is shared by both routines and builds
 * target points from pieces, players and random fill. SecondForm plays a telegraphed flourish when
 * phase two begins.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static BranoVo.BossFx;
using static BranoVo.Catalog;
using static BranoVo.VecExt;

namespace BranoVo;

public static class BossBrains
{
	/// <summary>
	/// Any kind without its own case, including ones added later, falls through to Eye.
	/// </summary>
	public static BossBrain Make(EnemyKind k) => k switch
	{
		EnemyKind.Warden => new Warden(),
		EnemyKind.Urchin => new Urchin(),
		EnemyKind.Angler => new Angler(),
		EnemyKind.Steed => new Steed(),
		EnemyKind.Stonefish => new Stonefish(),
		EnemyKind.Skyfish => new Skyfish(),
		EnemyKind.Kraken => new Kraken(),
		EnemyKind.Voxel => new Voxel(),
		EnemyKind.Koi => new Koi(),
		_ => new Eye(),
	};

	/// <summary>
	/// Returns up to n ground-snapped points near from: first defence pieces, then live players,
	/// then random fill points.
	/// </summary>
	internal static List<Vector3> Spots(Vector3 from, int n, float range, float spread = 16f)
	{
		// A turret scores between 2 and 4 and any other piece between 0 and 2, so turrets always
		// rank first. Random order only applies within each group. Integer division keeps pieces
		// to two thirds, for example 7 of 11.
		var r = BuildSystem.Instance.ServerPieces
			.Where(p => (p.Pos - from).Flat().magnitude < range)
			.OrderByDescending(p => (IsTurret(p.Type) ? 2f : 0f) + Random.value * 2f)
			.Take(n * 2 / 3).Select(p => p.Pos).ToList();
		// At most two players are added, and none while AutoTest.IgnorePlayers is set.
		foreach (var p in PlayerManager.AlivePlayers
			.Where(p => p && p.Transform && !AutoTest.IgnorePlayers && (p.Transform.position - from).Flat().magnitude < range).Take(2))
			r.Add(p.Transform.position);
		// Random fill points are kept only if they lie within 28 of the fortress centre. Tries are
		// capped at n*4, so fewer than n points can come back.
		for (int tries = 0; r.Count < n && tries < n * 4; tries++)
		{
			var p = from + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(4f, spread);
			if ((p - FortressIsland.Instance.Center).Flat().magnitude < 28f) r.Add(p);
		}
		for (int i = 0; i < r.Count; i++) { var p = r[i]; p.y = Ground(p); r[i] = p; }
		// Players can push the count past n, so the list is trimmed here.
		return r.Take(n).ToList();
	}
}

internal class Warden : BossBrain
{
	protected override IEnumerator Entrance(float seconds)
	{
		Send("warden.rise", Home, Home, 0, Mathf.RoundToInt(Reach * 100));
		var from = Pos;
		var r0 = T.rotation;
		// The rise runs for a fixed 1.1 s and ignores seconds. It uses an ease-out curve, and a
		// backward tilt of 30 degrees shrinks to zero. Death ends the loop early, and the line
		// after it snaps to the final pose.
		for (float t = 0; t < 1.1f && Alive; t += Time.deltaTime)
		{
			float k = t / 1.1f;
			Put(Vector3.Lerp(from, Home, 1 - (1 - k) * (1 - k)), r0 * Quaternion.Euler(-30 * (1 - k), 0, 0));
			yield return null;
		}
		Put(Stand(Home), r0);
	}

	protected override bool Grounded => true;

	protected override IEnumerator Act()
	{
		yield return WalkTo(TowerPoint(34f), 5f, 2.8f, Phase2 ? 3.2f : 5f);
		// The fourth argument is 0 outside Phase2. Any index past 2 goes to Anvil.
		switch (Pick(4f, 3f, Phase2 ? 1.5f : 2.2f, Phase2 ? 3f : 0))
		{
			case 0: yield return Guillotine(Phase2 ? 2 : 1); break;
			case 1: yield return Shackles(Phase2 ? 3 : 2); break;
			case 2: yield return Shell(Phase2 ? 5f : 4f); break;
			default: yield return Anvil(); break;
		}
		yield return Prowl(Breath);
	}

	protected override IEnumerator NewMove() => Anvil();

	private IEnumerator Anvil()
	{
		// Only the band between inner and R is hit, so standing close in is safe. For example,
		// Reach 10 gives a band from 6 to 15.5.
		float R = Reach + 5.5f, inner = Reach * 0.6f;
		var g = new Vector3(Pos.x, BossBrain.GroundY(Pos), Pos.z);
		var claws = Lean(Pos + Forward, 28, 0, 0);
		Shout("wardenAnvil");
		Send("warden.heat", Pos, Pos, 1400);
		yield return Warn("ring", g, g, R, 1.4f, true, 0.5f, Mathf.RoundToInt(inner * 100), Coil(claws, 1.4f));
		claws(-0.3f, 1);
		var disc = Circle(g, R);
		Hit(p => disc(p) && (p - g).Flat().sqrMagnitude >= inner * inner, 90, 28, 40, g, 11f);
		Send("warden.anvil", g, Pos + Forward * Reach * 0.8f, 0, Mathf.RoundToInt(R * 100));
		AutoTest.Count("warden_anvil");
		yield return Recoil(claws);
	}

	private IEnumerator Guillotine(int times)
	{
		for (int i = 0; i < times && Alive; i++)
		{
			// Each strike picks a fresh target and turns to face it, so repeated strikes can land
			// on different spots.
			var at = Target();
			yield return Turn(at, 0.35f);
			var claws = Lean(at, 22, 0, 0);
			Shout("wardenGuillotine");
			yield return Warn("circle", at, at, 2.6f, 1.3f, true, 0.5f, 0, Coil(claws, 1.3f));
			claws(-0.3f, 1);
			Hit(Circle(at, 2.6f), 170, 30, 45, at, 9f);
			Send("warden.snap", at, Pos, 0, 0);
			AutoTest.Count("warden_guillotine");
			yield return Recoil(claws, 0.45f);
		}
	}

	private Vector3 Target()
	{
		// FirstOrDefault on an empty sequence gives a default value whose Id is 0, which means no
		// turret is within 11.
		var t = TurretsNear(11f).OrderBy(x => (x.Pos - Pos).sqrMagnitude).FirstOrDefault();
		if (t.Id != 0) return t.Pos;
		// Score is MaxHp, plus 200 for a turret, minus 10 per unit of distance.
		var best = BossBrain.Best(x => (x.Pos - Pos).Flat().magnitude < 11f,
			x => x.MaxHp + (IsTurret(x.Type) ? 200f : 0) - (x.Pos - Pos).Flat().magnitude * 10f);
		// When the core is within 11, it is taken if no piece scored, or 40% of the time
		// otherwise.
		if ((Core - Pos).Flat().magnitude < 11f && (best == null || Random.value < 0.4f)) return Core;
		if (best != null) return best.Value.Pos;
		// If nothing is in reach, the strike lands on the ground Reach+3 ahead.
		var p = Pos + Forward * (Reach + 3); p.y = BossBrain.GroundY(p); return p;
	}

	private IEnumerator Shackles(int n)
	{
		var turrets = TurretsNear(18f).OrderBy(p => (p.Pos - Pos).sqrMagnitude).Take(n).ToList();
		// With no turret within 18, a single Guillotine is used instead.
		if (turrets.Count == 0) { yield return Guillotine(1); yield break; }
		foreach (var p in turrets) WarnOnly("lane", Pos, p.Pos, 0.9f, 0.9f);
		Send("warden.swing", Pos, Pos, 900);
		// The boss leans toward the average position of the chosen turrets.
		var throwing = Lean(turrets.Aggregate(Vector3.zero, (s, t) => s + t.Pos) / turrets.Count, 16, 0.4f, 0);
		yield return Posed(0.9f, Coil(throwing, 0.9f));
		throwing(-0.3f, 1);
		// For example, Tier 2 with Over 1.5 gives 9 s.
		float lock_ = 6f + Tier * Over;
		foreach (var t in turrets)
		{
			bool cut = Bosses.Instance.Silence(t.Id, lock_);
			BuildSystem.Instance.ServerDamagePiece(t.Id, ScaledPiece(35));
			// The duration is sent in milliseconds only if Silence returned true. Otherwise a 400
			// ms value is sent.
			Send("warden.chain", Pos, t.Pos, cut ? Mathf.RoundToInt(lock_ * 1000) : 400, t.Id);
		}
		Shout("wardenChains");
		AutoTest.Count("warden_shackles", turrets.Count);
		yield return Recoil(throwing, 0.5f);
	}

	private IEnumerator Shell(float seconds)
	{
		// TurretMult stays at 0.25 for the whole shelled walk and is set back to 1 after it.
		TurretMult = 0.25f;
		Send("warden.shell", Pos, Pos, Mathf.RoundToInt(seconds * 1000));
		Shout("wardenShell");
		AutoTest.Count("warden_shell");
		yield return WalkTo(TowerPoint(28f), 3.6f, 2.2f, seconds);
		TurretMult = 1f;
	}

	/// <summary>
	/// Only a windup and snap message are played here. Nothing in this method deals damage.
	/// </summary>
	protected override IEnumerator SecondForm()
	{
		Shout("wardenPhase2");
		Send("phase2", Pos, Pos);
		Send("warden.heat", Pos, Pos, 1300);
		var claws = Lean(Pos + Forward, 30, 0, 0);
		yield return Posed(1.3f, Coil(claws, 1.3f));
		claws(-0.3f, 1);
		Send("warden.snap", Pos + Forward * Reach * 0.8f, Pos);
		yield return Recoil(claws);
	}
}

internal class Urchin : BossBrain
{
	/// <summary>
	/// Holds the rolling orientation that has built up. Every Put in this class passes it, so the
	/// roll carries on between moves.
	/// </summary>
	private Quaternion _spin = Quaternion.identity;
	private float Radius => Mathf.Max(1f, Height * 0.5f);

	/// <summary>
	/// This is rolling without slipping: the turn angle is distance over radius. For example,
	/// moving π units with radius 1 turns 180°. The axis is perpendicular to the flat motion.
	/// </summary>
	private void RollTo(Vector3 p)
	{
		var d = (p - Pos).Flat();
		// This guard keeps a near-zero move from normalizing a zero vector.
		if (d.sqrMagnitude > 1e-6f)
			_spin = Quaternion.AngleAxis(d.magnitude / Radius * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, d.normalized)) * _spin;
		Put(p, _spin);
	}

	protected override Vector3 Stand(Vector3 p)
	{
		var rig = T.GetComponent<BossRig>();
		// The ground offset is 2.68 times the rig top's scale and applies only when both BossRig
		// and BossUrchin are present.
		if (!rig || !T.GetComponent<BossUrchin>()) return base.Stand(p);
		return new Vector3(p.x, BossBrain.GroundY(p) + 2.68f * rig.Top.lossyScale.x, p.z);
	}

	private void Spin(Vector3 dir, float degPerSec)
	{
		// Spins in place around the axis perpendicular to dir without moving the boss.
		_spin = Quaternion.AngleAxis(degPerSec * Time.deltaTime, Vector3.Cross(Vector3.up, dir)) * _spin;
		Put(Pos, _spin);
	}

	protected override IEnumerator Entrance(float seconds)
	{
		_spin = T.rotation;
		var from = Pos;
		// The boss drops in over 0.75 s with an ease-in curve while spinning at 500°/s. It then
		// hops on a parabola that peaks 2.5 units up at mid-hop.
		for (float t = 0; t < 0.75f && Alive; t += Time.deltaTime)
		{
			float k = t / 0.75f;
			Spin(Vector3.forward, 500);
			Put(Vector3.Lerp(from, Home, k * k), _spin);
			yield return null;
		}
		Put(Home, _spin);
		Send("urchin.land", Home, Home, 0, Mathf.RoundToInt(Reach * 130));
		for (float t = 0; t < 0.5f && Alive; t += Time.deltaTime)
		{
			float k = t / 0.5f;
			Put(Home + Vector3.up * 10f * k * (1 - k), _spin);
			yield return null;
		}
		Put(Home, _spin);
		Send("urchin.land", Home, Home, 0, Mathf.RoundToInt(Reach * 80));
	}

	protected override bool Grounded => true;

	protected override IEnumerator Prowl(float seconds)
		=> Sidestep(seconds, TowerPoint(30f), 1.6f, 4f, 0f, (p, r) => RollTo(p));

	protected override IEnumerator Sag(float seconds)
	{
		yield return seconds;
	}

	private System.Action<float, float> Squat(float depth)
	{
		var p0 = Pos;
		// p0 is captured once, so every call offsets from where the squat began. A negative x
		// lifts the boss above it.
		return (x, _) => Put(p0 - Vector3.up * depth * x, _spin);
	}

	protected override IEnumerator Act()
	{
		var goal = TowerPoint(30f);
		// Speed starts from the current flat velocity and ramps toward 4.5 at 8 per second
		// squared. From a standstill this takes about 0.56 s.
		var v = Vel.Flat().magnitude;
		// The roll ends on a time budget, on death, or within 4.5 of the goal.
		for (float t = 0; (t < (Phase2 ? 2.5f : 3.5f)) && Alive && (goal - Pos).Flat().magnitude > 4.5f; t += Time.deltaTime)
		{
			var dir = (goal - Pos).Flat().normalized;
			var wall = WallAhead(dir);
			if (wall != null)
			{
				BuildSystem.Instance.ServerDamagePiece(wall.Value.Id, ScaledPiece(40));
				Send("stomp", wall.Value.Pos, wall.Value.Pos);
				// The 0.5 pause adds only one frame's deltaTime to t, because continue runs the
				// loop's increment once.
				v = 0; yield return 0.5f;
				continue;
			}
			v = Mathf.MoveTowards(v, 4.5f, 8f * Time.deltaTime);
			RollTo(Stand(Pos + dir * v * SlowFactor * Time.deltaTime));
			yield return null;
		}
		yield return Pick(4f, 3.5f, 2.5f, Phase2 ? 3f : 0) switch
		{
			0 => Crush(Phase2 ? 2 : 1),
			1 => Volley(Phase2 ? 20 : 11 + Tier / 2),
			2 => Bloom(Phase2 ? 4 : 3),
			_ => Nova(),
		};
		yield return Prowl(Breath);
	}

	protected override IEnumerator NewMove() => Nova();

	private IEnumerator Crush(int lanes)
	{
		var dir = (TowerPoint(30f) - Pos).Flat().normalized;
		for (int i = 0; i < lanes && Alive; i++)
		{
			var a = Pos;
			// dir is then taken from the real end point b, so the roll follows the lane that was
			// warned.
			var b = BossBrain.Across(a, dir, 32f, 27f);
			dir = (b - a).Flat().normalized;
			Shout("urchinCrush");
			var d0 = dir;
			yield return Warn("lane", new Vector3(a.x, BossBrain.GroundY(a), a.z), b, Radius * 2f + 1.2f, 1.4f, true, 0.5f, 0,
				k => { Spin(d0, 200 + 900 * k); Put(Stand(a - d0 * 1.1f * Mathf.Max(0, BossBrain.Windup(k, 1.4f))), _spin); });
			// New sets for each lane let every target be hit once per lane.
			var hit = new HashSet<int>();
			var hurt = new HashSet<Player>();
			float len = (b - a).Flat().magnitude;
			// The duration matches the roll speed of 16. For example, a 32-unit lane gives 2000
			// ms.
			Send("urchin.roll", a, b, Mathf.RoundToInt(len / 16f * 1000f));
			for (float d = 0; d < len && Alive; d += 16f * SlowFactor * Time.deltaTime)
			{
				var p = Stand(a + dir * d);
				RollTo(p);
				HitOnce(hit, hurt, Circle(p, Radius + 0.8f), 95, 28, 45, p, 12f);
				yield return null;
			}
			AutoTest.Count("urchin_crush");
			// The next lane reverses direction and turns 50° either way.
			dir = Quaternion.Euler(0, Random.value < 0.5f ? 50 : -50, 0) * -dir;
			yield return Over;
		}
	}

	private IEnumerator Volley(int n)
	{
		var spots = BossBrains.Spots(Pos, n, 20f);
		Send("urchin.bristle", Pos, Pos, 1100);
		foreach (var p in spots) WarnOnly("circle", p, p, 1.3f, 1.1f);
		var squat = Squat(0.5f);
		// Spikes are launched only after the squat windup, and damage waits until after the
		// recoil.
		yield return Posed(1.1f, Coil(squat, 1.1f));
		squat(-0.3f, 1);
		var from = Pos + Vector3.up * Radius;
		foreach (var p in spots) Send("urchin.spike", from, p);
		yield return Recoil(squat, 0.45f);
		foreach (var p in spots)
		{
			Hit(Circle(p, 1.3f), 45f, 16f, 20f, p, 5f);
			Send("urchin.caltrop", p, p, 9000);
			Hazard(p, 1.1f, 9f, Scaled(4f));
		}
		AutoTest.Count("urchin_volley");
	}

	private IEnumerator Bloom(int pulses)
	{
		Shout("urchinBloom");
		for (int i = 0; i < pulses && Alive; i++)
		{
			// Each pulse reaches 0.9 further. With Radius 2 the pulses reach 6, 6.9 and 7.8. Only
			// the first pulse gets the longer 1.1 s warning.
			float r = Radius + 4f + i * 0.9f;
			float y = i == 0 ? 1.1f : 0.65f;
			var squat = Squat(0.4f);
			yield return Warn("ring", Pos, Pos, r, y, i == 0, 0.5f, Mathf.RoundToInt(Radius * 100), Coil(squat, y));
			squat(-0.3f, 1);
			var inside = Circle(Pos, r);
			// Targets inside 0.8 of Radius are spared.
			Hit(p => inside(p) && (p - Pos).Flat().magnitude >= Radius * 0.8f, 50, 22, 25, Pos, 10f);
			Send("urchin.bloom", Pos, Pos, 0, Mathf.RoundToInt(r * 100));
			AutoTest.Count("urchin_bloom");
			yield return Recoil(squat);
		}
	}

	private IEnumerator Nova()
	{
		float r = Radius + 6f;
		var g = new Vector3(Pos.x, BossBrain.GroundY(Pos), Pos.z);
		var spots = new List<Vector3>();
		float a = Random.Range(0f, 360f);
		for (int i = 0; i < 8; i++)
		{
			// Eight caltrop spots sit 45° apart just outside the ring, starting at a random angle.
			// Spots farther than 28 from the centre are dropped.
			var p = g + Quaternion.Euler(0, a + i * 45, 0) * Vector3.forward * (r + 1.6f);
			if ((p - BossBrain.Center).Flat().magnitude > 28) continue;
			p.y = BossBrain.GroundY(p);
			spots.Add(p);
			WarnOnly("circle", p, p, 1.1f, 1.2f);
		}
		Shout("urchinNova");
		Send("urchin.bristle", Pos, Pos, 1200);
		var d0 = (BossBrain.Core - Pos).Flat().normalized;
		var squat = Squat(0.6f);
		yield return Warn("ring", g, g, r, 1.2f, true, 0.5f, Mathf.RoundToInt(Radius * 100), k =>
		{
			Spin(d0, 60 + 300 * k);
			squat(BossBrain.Windup(k, 1.2f), 1);
		});
		squat(-0.3f, 1);
		var inside = Circle(g, r);
		Hit(p => inside(p) && (p - g).Flat().magnitude >= Radius * 0.8f, 65, 24, 30, g, 11f);
		Send("urchin.nova", g, g, 0, Mathf.RoundToInt(r * 100));
		foreach (var p in spots)
		{
			Hit(Circle(p, 1.1f), 35f, 12f, 15f, p, 5f);
			Send("urchin.caltrop", p, p, 6000);
			Hazard(p, 1.1f, 6f, Scaled(4f));
		}
		AutoTest.Count("urchin_nova");
		yield return Recoil(squat, 0.4f);
	}

	protected override IEnumerator SecondForm()
	{
		Shout("urchinPhase2");
		Send("phase2", Pos, Pos);
		Send("urchin.bristle", Pos, Pos, 1400);
		var d = (BossBrain.Core - Pos).Flat().normalized;
		var squat = Squat(0.7f);
		for (float t = 0; t < 1.4f && Alive; t += Time.deltaTime)
		{
			// The spin ramps from 200 to 1400°/s over the 1.4 s windup.
			Spin(d, 200 + 1200 * t / 1.4f);
			squat(BossBrain.Windup(t / 1.4f, 1.4f), 1);
			yield return null;
		}
		squat(-0.3f, 1);
		Send("urchin.bloom", Pos, Pos, 0, Mathf.RoundToInt((Radius + 5f) * 100));
		yield return Recoil(squat, 0.5f);
	}
}
