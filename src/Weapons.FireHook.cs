/*
 * Fires one shot of a themed weapon and returns the cooldown in seconds, then keeps the hook's
 * held and thrown items working on later ticks. Fire picks a case by Gear, sends an Fx message so
 * clients can draw the shot, and applies damage either at once or from an After coroutine delayed
 * to match the shot's travel. Hook state is shared across calls: _hooked maps a player's object id
 * to the item that player holds, and _flung lists thrown items that can still hit. ReelIn fills
 * _hooked, a second hook use moves the item to _flung through FlingOut, and CatchTick must run
 * repeatedly to pin held items and resolve thrown hits.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using static BranoVo.Enemies;
using System.Buffers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace BranoVo;

public partial class Weapons : MonoBehaviour
{
	/// <summary>
	/// Returns the cooldown, or -1 for gear it does not handle. Scale is read once into s so
	/// delayed lambdas use the value from firing time. Hit tests start from o, while visuals start
	/// from the muzzle point b.
	/// </summary>
	float Fire(Gear g, Player who, Vector3 o, Vector3 d, float v, bool legend, Rarity r, float trait, float reach)
	{
		float s = Scale;
		Vector3 b = Muzzle(who, o, d);
		switch (g)
		{
			case Gear.PoisonGas:
			{
				Vector3 at = Land(o, d, 24f * reach);
				float life = 6f + trait;
				// Life is sent as whole milliseconds, so trait 1.5 gives 7.5 s and sends 7500.
				Fx.Send(FxKind.Gas, b, at, 0, Mathf.RoundToInt(life * 1000f), who.ObjectId, "PoisonGas");
				// The 0.6 s delay gives the projectile time to land before the cloud spawns.
				StartCoroutine(After(0.6f, () => _clouds.Add(new Cloud { At = at, Radius = GasRadius, Until = Time.time + life, Dps = v, Owner = who.ObjectId, Legend = legend })));
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.Boomerang:
			{
				float range = BoomerangRange * reach;
				Vector3 from = b;
				// One boomerang flies per fan angle from BoomerangFan, each aim turned about the
				// up axis.
				foreach (float off in BoomerangFan(r))
				{
					Vector3 to = Reach(from, Quaternion.Euler(0f, off, 0f) * d, range);
					Fx.Send(FxKind.Boomerang, from, to, 0, 0, who.ObjectId, "Boomerang");
					StartCoroutine(BoomerangFlight(from, to, v, who, trait));
				}
				// Boomerangs use a fixed cooldown that ignores rarity.
				return 1.25f;
			}
			case Gear.SharkWhistle:
			{
				Vector3 at = Land(o, d, 30f);
				Fx.Send(FxKind.Water, at, at);
				VaultData vault = Loot.Instance ? Loot.Instance.Vault : null;
				ulong key = Loot.KeyOf(who);
				// Vault mod slots 0 and 2 are read as size and speed, and both are zero when no
				// vault exists.
				int size = vault != null ? vault.ModOf(key, Gear.SharkWhistle, 0) : 0, speed = vault != null ? vault.ModOf(key, Gear.SharkWhistle, 2) : 0;
				// Example: size 2, speed 1 and rarity byte 3 give 1.7 + 0.15 + 0.05 + 0.36 = 2.26,
				// which lies inside the 1.7 to 3.4 clamp.
				float grow = Mathf.Clamp(1.7f + 0.075f * size + 0.05f * speed + 0.12f * (byte)r, 1.7f, 3.4f);
				// Invariant culture keeps the decimal point the same for every client that parses
				// this string.
				string growArg = grow.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
				foreach (Vector3 spot in SharkSpots(at, r))
				{
					// Landed and NextBite are both 0.55 s away, so a shark cannot bite during its
					// jump. Its lifetime is the rarity entry of SharkLife plus trait.
					Shark sh = new Shark { Id = _nextShark++, Owner = who.ObjectId, Home = spot, Pos = spot, Face = spot + d.Flat(), Dmg = v, Size = grow,
						Until = Time.time + SharkLife[(byte)r] + trait, Landed = Time.time + 0.55f, NextBite = Time.time + 0.55f, Sight = 14f * reach };
					_sharks.Add(sh);
					// The shark starts 3.2 below its spot so it can leap out, and its Id lets
					// clients track it.
					Fx.Send(FxKind.Shark, spot + Vector3.down * 3.2f, spot, sh.Id, 1, who.ObjectId, growArg);
					Fx.Send(FxKind.Water, spot, spot);
					AutoTest.Count("shark_jump");
				}
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.BubbleGun:
			{
				Vector3 o2 = Reach(o, d, 25f * reach);
				Creature hit = Along(o, o2, 0.8f).FirstOrDefault();
				// Bosses are sent with target id 0. The value is sent in thousandths.
				Fx.Send(FxKind.Bubble, b, hit ? Body(hit) : o2, hit && !IsBoss(hit) ? hit.ObjectId : 0, Mathf.RoundToInt(v * 1000f), who.ObjectId, "BubbleGun");
				float pop = (legend ? BubblePop : 0f) + trait;
				if (hit)
				{
					// Bubble damage builds up per creature across shots, with each hit adding v *
					// s.
					float acc = _bubbleDamage.TryGetValue(hit, out float held) ? held : 0f;
					acc += v * s;
					_bubbleDamage[hit] = acc;
					// Each hit raises the bubble 1.2 higher than the creature's current rise,
					// capped at 9.
					float rise = Mathf.Min(9f, Siege.Instance.BubbleRiseOf(hit) + 1.2f);
					// The creature and the damage total are copied here so the callback uses the
					// values from this shot.
					Creature fish = hit;
					float dmg = acc;
					Siege.Instance.ServerBubble(hit, v, rise, p =>
					{
						if (!fish) return;
						// The build-up is spent when the bubble bursts. With a pop (Legendary or
						// the trait), the accumulated damage plus pop splashes everything within
						// 3 m of the ground under the burst.
						_bubbleDamage.Remove(fish);
						if (pop > 0f) Pop(Ground(p), dmg + pop, who, legend);
					});
				}
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.Hook:
			{
				// Using the hook while holding an item throws that item. If the item is no longer
				// hookable, the entry is only cleared and the shot goes on as a normal cast.
				if (_hooked.TryGetValue(who.ObjectId, out Item held))
				{
					_hooked.Remove(who.ObjectId);
					if (held && Hookable(held, who)) { FlingOut(who, held, b, d, v * s, legend); return GearCatalog.Cooldown(g, r); }
				}
				Vector3 o2 = Reach(o, d, 25f * reach);
				Creature c = Along(o, o2, 0.8f).FirstOrDefault();
				// The item search stops at the first creature in the line, so a creature blocks
				// items behind it.
				Item it = ItemAlong(o, d, c ? (Body(c) - o).magnitude : (o2 - o).magnitude, who);
				if (it)
				{
					Fx.Send(FxKind.Hook, b, it.transform.position, it.ObjectId, 1, who.ObjectId);
					StartCoroutine(ReelIn(who, it));
					AutoTest.Count("hooked_item");
					return 0.6f;
				}
				Fx.Send(FxKind.Hook, b, c ? Body(c) : o2, c ? c.ObjectId : 0, 0, who.ObjectId, "Hook");
				if (!c)
				{
					// On a full miss the player is yanked to a point up to 9 m ahead, dropped onto
					// ground when ground is found, and only when that point is more than 2 m away
					// (squared distance 4).
					Vector3 spot = o + d * Mathf.Min(9f, (o2 - o).magnitude);
					if (Loot.Ground(spot + Vector3.up * 3f, 20f, out Vector3 gp)) spot = gp + Vector3.up * 0.2f;
					if ((spot - o).sqrMagnitude > 4f) InstanceFinder.ServerManager.Broadcast(who.Owner, new HookYank { To = spot }, channel: FishNet.Transporting.Channel.Reliable);
					return 0.6f;
				}
				// A hooked creature is pulled to 2.5 m in front of the player.
				HookFish(c, who, v * s, who.Transform.position + d.Flat().normalized * 2.5f, trait);
				if (legend)
				{
					// A legendary hook chains to the nearest other living creature within 3 m
					// (squared 9) of the first creature's body.
					Creature next = Targets().Where(x => (x.transform.position - Body(c)).sqrMagnitude <= 9f && x != c && x.GetHealth() > 0).OrderBy(x => (x.transform.position - c.transform.position).magnitude).FirstOrDefault();
					if (next)
					{
						Fx.Send(FxKind.Hook, Body(c), Body(next), next.ObjectId, 0, who.ObjectId);
						HookFish(next, who, v * s, who.Transform.position + d.Flat().normalized * 3.5f, trait);
						Perks.Proc(Gear.Hook, next.transform.position);
					}
				}
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.Whirlpool:
			{
				Vector3 at = Land(o, d, 24f * reach);
				Fx.Send(FxKind.Whirl, b, at, 0, Mathf.RoundToInt(v * 1000f), who.ObjectId, "Whirlpool");
				StartCoroutine(After(0.6f, () =>
				{
					// Bosses are caught within about 2.45 m (squared 6) and others within about
					// 0.84 m (squared 0.7). Pull strength is v over max HP, clamped to 0.12 to
					// 0.55, so v 20 against 100 HP gives 0.2.
					foreach (Creature c in Targets().Where(x => (Body(x) - at).sqrMagnitude <= (IsBoss(x) ? 6f : 0.7f)).ToList())
						Siege.Instance.ServerPull(c, at, Mathf.Clamp(v / MaxOf(c), 0.12f, 0.55f), true);
					// The pool then drags and hurts for v seconds; the trait adds to its damage.
					_vortices.Add(new Vortex { At = at, Until = Time.time + v, Dps = WhirlDps + trait, Owner = who.ObjectId, Legend = legend });
				}));
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.NetLauncher:
			{
				Vector3 at = Land(o, d, 24f * reach);
				// Example: trait 0.5 on a legendary gives (3.5 + 0.5) * 1.5 = 6.
				float radius = (3.5f + trait) * (legend ? 1.5f : 1f);
				// The radius is sent in hundredths, and a negative value field tells clients the
				// net is legendary.
				Fx.Send(FxKind.Net, b, at, Mathf.RoundToInt(radius * 100f), Mathf.RoundToInt(v * 1000f) * (legend ? -1 : 1), who.ObjectId, "NetLauncher");
				StartCoroutine(After(0.6f, () =>
				{
					foreach (Creature c in Targets().Where(x => (Body(x) - at).sqrMagnitude <= radius * radius && x.GetHealth() > 0).ToList())
					{
						if (!c.Boss) Siege.Instance.ServerPull(c, at, 0.1f, false);
						// Held fast for the v seconds the client's net lies there; under a
						// Legendary net a fish also takes NettedMult damage from everything.
						Siege.Instance.Slow(c, 1f, v);
						if (legend) _netted[c] = Time.time + v;
						HitNumber(c, Hurt(c, v, who));
					}
				}));
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.JellyGun:
			{
				Vector3 at = Land(o, d, 24f * reach);
				float life = 6f + trait;
				Fx.Send(FxKind.Jelly, b, at, 0, Mathf.RoundToInt(life * 1000f), who.ObjectId, "JellyGun");
				StartCoroutine(After(0.6f, () => _jellies.Add(new Jelly { At = at, Radius = JellyRadius, Until = Time.time + life, Dps = v, Owner = who.ObjectId, Legend = legend })));
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.PufferBomb:
			{
				Vector3 at = Land(o, d, 24f * reach);
				Fx.Send(FxKind.Puffer, b, at, 0, Mathf.RoundToInt(1200f), who.ObjectId, "PufferBomb");
				// The wait is 0.6 s of flight plus a 1.2 s fuse, matching the 1200 sent to
				// clients. The trait widens the burst, and a Legendary one bursts twice.
				StartCoroutine(After(0.6f + 1.2f, () => PufferBurst(at, v * s, who, legend ? 1 : 0, PufferRadius + trait)));
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.StarThrower:
			{
				// Each throw fans StarCount[(byte)r] stars 9° apart around the aim, so a count of
				// 3 gives -9°, 0° and 9°.
				int bounces = StarCount[(byte)r];
				int shards = (legend ? 3 : 2) + Mathf.RoundToInt(trait);
				for (int i = 0; i < bounces; i++)
				{
					Vector3 dir = Quaternion.AngleAxis((i - (bounces - 1) * 0.5f) * 9f, Vector3.up) * d;
					int left = shards;
					// Each star has its own seen set, so one star never hits the same creature
					// twice across bounces, while different stars can.
					HashSet<Creature> seen = new();
					Vector3 from = o;
					// Each star travels at most three segments and stops once it has used all its
					// shards.
					for (int b2 = 0; b2 < 3 && left > 0; b2++)
					{
						Vector3 wall = Reach(from, dir, 25f * reach);
						List<Creature> hit = Along(from, wall, 0.8f).Where(c => seen.Add(c)).Take(left).ToList();
						foreach (Creature c in hit) { HitNumber(c, Hurt(c, v * s, who)); left--; }
						if (legend && hit.Count > 1) Perks.Proc(Gear.StarThrower, hit[^1].transform.position);
						// The first segment is drawn from the muzzle and later segments from the
						// bounce point.
						Fx.Send(FxKind.Star, b2 == 0 ? b : from, hit.Count > 0 ? Body(hit[^1]) : wall, 0, 0, who.ObjectId, "StarThrower");
						if (left <= 0 || !WallBounce(from, wall, out Vector3 normal)) break;
						dir = Vector3.Reflect(dir, normal);
						// Starting 0.1 past the wall keeps the next cast from beginning inside the
						// surface it just hit.
						from = wall + dir * 0.1f;
					}
				}
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.LobsterClaw:
			{
				List<Creature> near = Targets();
				Vector3 wall = Reach(o, d, 12f * reach);
				Vector3 fwd = d.Flat().normalized;
				// ClawPick returns an index into near, or -1 when nothing is picked.
				int i = ClawPick(o, wall, near.Select(Body).ToList());
				Creature first = i >= 0 ? near[i] : null;
				Vector3 look = first ? Body(first) : wall;
				Fx.Send(FxKind.Claw, b, look, first ? first.ObjectId : 0, 0, who.ObjectId, "LobsterClaw");
				if (!first) return 0.5f;
				List<Creature> grabbed = new() { first };
				// A legendary claw also grabs the two creatures nearest the first one, with no
				// distance limit.
				if (legend) grabbed.AddRange(near.Where(x => x != first).OrderBy(x => (x.transform.position - first.transform.position).magnitude).Take(2));
				float dmg = v * s, splash = 2.5f + trait;
				// The claw travels at 60 units per second, so a target 12 m away is flung after
				// 0.2 s.
				StartCoroutine(After((look - b).magnitude / 60f, () =>
				{
					foreach (Creature c in grabbed) ClawFling(c, fwd, dmg, who, splash);
				}));
				if (legend && grabbed.Count > 1) Perks.Proc(Gear.LobsterClaw, first.transform.position);
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.Rocket:
			{
				// A legendary shot fires three rockets at -14°, 0° and 14°.
				float[] spread = legend ? new[] { -14f, 0f, 14f } : new[] { 0f };
				foreach (float off in spread)
				{
					Vector3 dir = Quaternion.AngleAxis(off, Vector3.up) * d;
					Vector3 wall = Reach(o, dir, 40f * reach);
					Creature hit = Along(o, wall, 1.2f).FirstOrDefault();
					float waterY = WaterManager.GetWaterHeight(o);
					if (hit) wall = Body(hit);
					else if (wall.y < waterY && dir.y < -0.01f) wall = o + dir * ((o.y - waterY) / -dir.y);
					// The explosion waits for the rocket's flight time, which is also sent to
					// clients in milliseconds.
					float delay = (wall - b).magnitude / RocketSpeed;
					Fx.Send(FxKind.Rocket, b, wall, 0, Mathf.RoundToInt(delay * 1000f), who.ObjectId, "Rocket");
					Vector3 at = wall;
					// The blast hits everything within RocketRadius, widened by the trait.
					StartCoroutine(After(delay, () => RocketBlast(at, v * s, who, RocketRadius + trait)));
				}
				if (legend) Perks.Proc(Gear.Rocket, o + d * 6f);
				return GearCatalog.Cooldown(g, r);
			}
			case Gear.Conch:
			{
				// The shot is a flat cone with a half angle of 30° + trait and a radius of 10 *
				// reach.
				Vector3 fwd = d.Flat().normalized; float reach2 = 10f * reach, half = 30f + trait;
				Fx.Send(FxKind.Sonic, b, b + fwd * reach2, 0, Mathf.RoundToInt(half), who.ObjectId, "Conch");
				foreach (Creature c in Targets())
				{
					Vector3 off = (c.transform.position - o).Flat();
					if (off.sqrMagnitude > reach2 * reach2 || Vector3.Angle(fwd, off) > half) continue;
					// Damage is a fixed 10 * s, while v sets only the push strength.
					HitNumber(c, Hurt(c, 10f * s, who));
					// Bosses take 30% of the push, and a creature standing at the origin is pushed
					// along the aim instead.
					Siege.Instance.ServerPush(c, (off.sqrMagnitude > 0.01f ? off.normalized : fwd) * (IsBoss(c) ? v * 0.3f : v) * Perks.Knockback);
					Siege.Instance.Interrupt(c);
					if (legend) { Siege.Instance.Slow(c, 1f, 1.5f); Perks.Proc(Gear.Conch, c.transform.position); }
				}
				return GearCatalog.Cooldown(g, r);
			}
			default: return -1f;
		}
	}

	/// <summary>
	/// Throws a grabbed creature 8 m forward and damages it when it lands. Bosses are not thrown;
	/// they are hurt and slowed instead.
	/// </summary>
	void ClawFling(Creature c, Vector3 fwd, float dmg, Player who, float splash)
	{
		if (!c || c._hp.Value <= 0) return;
		if (IsBoss(c)) { HitNumber(c, Hurt(c, dmg, who)); Siege.Instance.Slow(c, 0.5f, 1.5f); return; }
		Vector3 land = Reach(c.transform.position + Vector3.up * 1.5f, fwd, 8f);
		if (Physics.Raycast(land + Vector3.up, Vector3.down, out RaycastHit gh, 30f, GameInfo.LevelLayer)) land = gh.point;
		// The landing point is dropped onto level geometry and never goes below the water surface.
		land.y = Mathf.Max(land.y, WaterManager.GetWaterHeight(land));
		Siege.Instance.ServerPull(c, land, 0.5f, false, 1.2f);
		StartCoroutine(After(0.5f, () =>
		{
			if (c) HitNumber(c, Hurt(c, dmg, who));
			// Other creatures within the splash radius of the landing point take half damage.
			foreach (Creature other in Targets().Where(x => x != c && (x.transform.position - land).sqrMagnitude <= splash * splash))
				HitNumber(other, Hurt(other, dmg * 0.5f, who));
			Fx.Send(FxKind.Dust, land, land, 0, Mathf.RoundToInt(splash * 100f));
		}));
	}

	/// <summary>
	/// An item is hookable when it is spawned and nothing else holds or owns it, any creature on it
	/// is dead, it is not being swallowed, another player's hook does not hold it, and it is not
	/// already in flight. The caller's own held item still passes.
	/// </summary>
	bool Hookable(Item it, Player who) => it && it.Rig && it.RigidbodySync && !it.Holder && !it.SyncedHolder && !it.IsInInventory && it.IsSpawned
		&& !it.IsDestroying && !it.IsDeinitializing && !it.BirdHolder && !it.AttachedRod && !it.DeadPlayer && !it.IsQuestItem
		&& (!it.Creature || it.Creature.IsDead) && !Swallow.IsGoing(it)
		&& !_hooked.Any(kv => kv.Key != who.ObjectId && kv.Value == it) && !_flung.Any(f => f.Item == it);

	Item ItemAlong(Vector3 o, Vector3 d, float max, Player who)
	{
		// Hits are sorted nearest first across all layers with triggers ignored, and the first
		// hookable item is returned.
		foreach (RaycastHit h in Physics.SphereCastAll(o, 0.35f, d, max, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
		{
			Item it = ItemManager.Get(h.collider);
			if (it && Hookable(it, who)) return it;
		}
		return null;
	}

	/// <summary>
	/// Runs the same cast as ItemAlong over a fixed 25 m and lists each hit together with the flags
	/// that Hookable checks.
	/// </summary>
	public string DebugHookScan(Vector3 o, Vector3 d, Player who)
		=> string.Join("; ", Physics.SphereCastAll(o, 0.35f, d, 25f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).Select(h =>
		{
			Item it = ItemManager.Get(h.collider);
			return $"{h.collider.name} (layer {h.collider.gameObject.layer}, {h.distance:0.0} m" + (it
				? $", item {it.name} hookable {Hookable(it, who)}: holder {(bool)it.Holder} synced {(bool)it.SyncedHolder} inv {it.IsInInventory} spawned {it.IsSpawned} destroying {it.IsDestroying}/{it.IsDeinitializing} bird {(bool)it.BirdHolder} rod {(bool)it.AttachedRod} dead {(bool)it.DeadPlayer} quest {it.IsQuestItem} creature {(bool)it.Creature} swallow {Swallow.IsGoing(it)}" : "") + ")";
		}));

	/// <summary>
	/// The held item sits ClawAim ahead of the camera, 0.45 to the right and 0.35 down. The player
	/// transform is used when there is no camera object.
	/// </summary>
	static Vector3 HookHold(Player who)
	{
		Transform cam = who.CamObject ? who.CamObject : who.Transform;
		return cam.position + cam.forward * ClawAim + cam.right * 0.45f + Vector3.down * 0.35f;
	}

	/// <summary>
	/// Drags the item to the hold point as a kinematic body over 0.35 s. Progress is t² / dur², so
	/// halfway through the time the item has moved a quarter of the way.
	/// </summary>
	IEnumerator ReelIn(Player who, Item it)
	{
		it.RigidbodySync.StartSimulateLocal(default, default);
		it.RigidbodySync.SetKinematic(true);
		Vector3 from = it.transform.position;
		const float dur = 0.35f;
		for (float t = 0f; t < dur && it && who && who.Transform; t += Time.deltaTime)
		{
			it.transform.position = Vector3.Lerp(from, HookHold(who), t * t / (dur * dur));
			Siege.Synced(it);
			yield return null;
		}
		// The item goes into _hooked only if both it and the player still exist; otherwise its
		// physics is restored.
		if (it && who) _hooked[who.ObjectId] = it;
		else if (it) it.RigidbodySync.SetKinematic(false);
	}

	/// <summary>
	/// Worth is read before the throw so that FlingMult can scale the damage. A thrown item stays
	/// live for 3 s and can hit 3 creatures when legendary, otherwise 1.
	/// </summary>
	void FlingOut(Player who, Item it, Vector3 from, Vector3 d, float dmg, bool legend)
	{
		int worth = it.TotalWorth;
		it.transform.position = from + d * 0.5f;
		it.RigidbodySync.SetKinematic(false);
		it.Rig.linearVelocity = d * 30f + Vector3.up * 1.5f;
		it.Rig.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
		Siege.Synced(it);
		_flung.Add(new Fling { Item = it, By = who, Dmg = dmg * FlingMult(worth), Until = Time.time + 3f, Left = legend ? 3 : 1 });
		Fx.Send(FxKind.Hook, from, from + d, it.ObjectId, 2, who.ObjectId);
		AutoTest.Count("hook_flung");
	}

	void CatchTick()
	{
		// The loops work on ToList copies because entries are removed inside them.
		foreach (var kv in _hooked.ToList())
		{
			Player holder = PlayerById(kv.Key);
			Item it = kv.Value;
			// A held item is released when its holder is gone or dead, switches away from the
			// hook, or the item stops being hookable.
			if (!it || !holder || !holder.Transform || !PlayerManager.AlivePlayers.Contains(holder) || !Wields(holder, Gear.Hook) || !Hookable(it, holder))
			{
				_hooked.Remove(kv.Key);
				if (it && it.RigidbodySync) it.RigidbodySync.SetKinematic(false);
				continue;
			}
			it.transform.position = HookHold(holder);
			Siege.Synced(it);
		}
		foreach (Fling f in _flung.ToList())
		{
			if (!f.Item || Time.time > f.Until || f.Left <= 0) { _flung.Remove(f); continue; }
			Vector3 pos = f.Item.transform.position;
			// A fling can hit each creature once, for at most Left more hits, within 1.2 times
			// that creature's size.
			foreach (Creature hit in Targets().Where(c => !f.Hit.Contains(c) && (Body(c) - pos).magnitude <= 1.2f * SizeOf(c)).Take(f.Left))
			{
				f.Hit.Add(hit); f.Left--;
				HitNumber(hit, Hurt(hit, f.Dmg, f.By));
				// Knockback is the body's mass times 1.5, clamped to 2 to 9, with a default of 3
				// when there is no rigidbody.
				float knock = Mathf.Clamp(f.Item.Rig ? f.Item.Rig.mass * 1.5f : 3f, 2f, 9f);
				if (!IsBoss(hit)) Siege.Instance.ServerPush(hit, f.Item.Rig ? f.Item.Rig.linearVelocity.Flat().normalized * knock : Vector3.zero);
				Fx.Send(FxKind.Dust, pos, pos);
				AutoTest.Count("hook_fling_hit");
			}
		}
	}

	/// <summary>
	/// Casts along the segment against level geometry and returns the normal of the nearest
	/// surface. Fortress pieces, the fortress core and items are skipped, so stars pass through
	/// them. When nothing is hit, normal stays up and the result is false.
	/// </summary>
	static bool WallBounce(Vector3 a, Vector3 b, out Vector3 normal)
	{
		normal = Vector3.up;
		Vector3 seg = b - a; float len = seg.magnitude;
		// A segment of near-zero length has no direction to cast along, so it counts as no bounce.
		if (len < 0.001f) return false;
		foreach (RaycastHit h in Physics.RaycastAll(a, seg / len, len, GameInfo.LevelLayer).OrderBy(h => h.distance))
		{
			string n = h.collider.gameObject.name;
			if (n.StartsWith("FortressPiece") || n == "FortressCore" || ItemManager.Get(h.collider)) continue;
			normal = h.normal; return true;
		}
		return false;
	}
}
