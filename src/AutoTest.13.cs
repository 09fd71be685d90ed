/*
 * Runs a scripted walk through the fortress village as a resumable sequence. Each MoveNext call
 * does one step, stores what to wait on next in current (an Until check, a camera Look or a
 * realtime delay) and sets state to the step to resume at. Whatever drives the enumerator has to
 * wait on current before calling MoveNext again. Steps share data through locals and the fields
 * smithKeeper, lighthouseKeeper, rareBefore, rackSpot and spawned. When a keeper is missing, the
 * steps that need it are skipped by calling the helper that picks the following step. The order
 * is: wait for the island, turn on god mode, photograph the stations, exercise the smith rack
 * (spawn, merge, take, deposit), the market stall and the help panel, then fall below the island,
 * die and respawn.
 */
namespace BranoVo;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// scripted in-game checks that log notes and take screenshots
public partial class AutoTest : MonoBehaviour {
	private sealed partial class VillageScenarioRun : IEnumerator<object>, IEnumerator, IDisposable {
		/// <summary>
		/// Every step sets state to -1 before doing its work, so a step that throws falls to the
		/// default case and ends the run instead of running again. Returning true means wait for
		/// current and then resume at the new state; returning false ends the run.
		/// </summary>
		bool IEnumerator.MoveNext() {
			switch (state) {
				case 0: {
						state = -1;
						locals = new VillageLocals();
						FortressIsland island = locals.island = FortressIsland.Instance;
						// Waits up to 30 seconds for the fortress island before the setup step
						// runs.
						current = self.Until(locals.IslandExists, 30f, "fortress island");
						state = 1;
						return true;
					}
				case 1: {
						state = -1;
						// IgnorePlayers stays set for the rest of the run, and BossBrains.Spots
						// reads it to leave players out of boss targets. God mode is toggled a
						// second time in step 24, just before the lethal damage.
						PlayerManager.ToggleGodMode();
						IgnorePlayers = true;
						Tips.Show.Value = false;
						Player me = locals.me = Player.LocalPlayer;
						Loot loot = locals.loot = Loot.Instance;
						ClearLooseWeapons();
						current = new WaitForSecondsRealtime(1f);
						state = 2;
						return true;
					}
				case 2: {
						state = -1;
						self.Note("keepers: " + string.Join(", ", locals.island.Keepers.Select(locals.DescribeKeeper)));
						// Station positions are logged relative to the island centre with one
						// decimal, so the notes do not depend on where the island sits in the
						// world.
						self.Note($"stations: market {locals.island.MarketPos - locals.island.Center:F1}, smithy {locals.island.SmithyPos - locals.island.Center:F1}, vault {locals.island.VaultPos - locals.island.Center:F1}, crate {locals.island.CounterPos - locals.island.Center:F1}");
						Vector3 center = locals.island.Center;
						// The overview camera sits 6.5 m toward -Z from the centre at 2.3 m height
						// and aims at a point 16 m toward -Z.
						current = locals.Look(center + new Vector3(0f, 2.3f, -6.5f), center + new Vector3(0f, 0f, -16f), "village_overview", 12f);
						state = 3;
						return true;
					}
				case 3: {
						state = -1;
						current = locals.Look(adj(locals.island.MarketPos, -90f, 5f), locals.island.MarketPos + Vector3.up * 1.2f, "village_market", 8f);
						state = 4;
						return true;
					}
				case 4: {
						state = -1;
						current = locals.Look(adj(locals.island.SmithyPos, -90f, 5.5f), locals.island.SmithyPos + Vector3.up * 1.4f, "village_smithy", 8f);
						state = 5;
						return true;
					}
				case 5: {
						state = -1;
						// Quaternion.Euler(0, 90, 0) turns (1.5, 0, 0) into (0, 0, -1.5), so the
						// vault camera is moved 1.5 m toward -Z.
						current = locals.Look(adj(locals.island.VaultPos, 90f, 5f) + Quaternion.Euler(0f, 90f, 0f) * new Vector3(1.5f, 0f, 0f), locals.island.VaultPos + Vector3.up * 1.2f, "village_vault", 8f);
						state = 6;
						return true;
					}
				case 6: {
						state = -1;
						lighthouseKeeper = locals.island.Keepers.FirstOrDefault(k => k.Role == "Lighthouse");
						// Without a keeper whose role is "Lighthouse", the photo is skipped.
						// lighthouseKeeper then stays null, and VisitLighthouse later skips the
						// help step as well.
						if (lighthouseKeeper) {
							current = locals.Look(lighthouseKeeper.transform.position + new Vector3(1.2f, 0.3f, -3.2f), lighthouseKeeper.transform.position + Vector3.up * 1.2f, "village_lighthouse_keeper", 5f);
							state = 7;
							return true;
						}

						return LookAtSmith();
					}
				case 7: {
						state = -1;
						return LookAtSmith();
					}
				case 8: {
						state = -1;
						// Reads the private _interactable field of the player's Holding object by
						// reflection to report what is hovered. The null-conditional turns a
						// missing field into the note "nothing".
						object? value = AccessTools.Field(locals.me.Holding.GetType(), "_interactable")?.GetValue(locals.me.Holding);
						self.Note("looking at the smith: hovering " + ((value != null) ? value.GetType().Name : "nothing"));
						// smithKeeper is non-null here because state 8 is only set by LookAtSmith
						// after it finds the keeper.
						smithKeeper.Said();
						current = new WaitForSecondsRealtime(1f);
						state = 9;
						return true;
					}
				case 9: {
						state = -1;
						self.Note($"smith desk open {VaultUI.IsOpen} ({VaultUI.Instance.CurrentDesk})");
						FortressPlugin.Shot("village_smith_ui_empty");
						current = new WaitForSecondsRealtime(0.6f);
						state = 10;
						return true;
					}
				case 10: {
						state = -1;
						return FillRack();
					}
				case 11: {
						state = -1;
						// spawned is increased only after the 0.3 s wait, and then SpawnLaser
						// decides whether another laser is needed.
						spawned++;
						return SpawnLaser();
					}
				case 12: {
						state = -1;
						// locals.before is the common count recorded in FillRack, so three spawned
						// lasers that reach the rack show up as +3.
						self.Note($"rack: common lasers {locals.before} -> {locals.loot.Vault.Count(Gear.Laser, Rarity.Common)} (expect +3)");
						locals.loot.ServerRequest(locals.me, new VaultRequest {
							Action = VaultAction.Merge,
							Gear = Gear.Laser,
							Rarity = Rarity.Common
						});
						// The forge note is written in the same step as the merge request, with no
						// wait in between.
						self.Note($"forged: rare lasers {rareBefore} -> {locals.loot.Vault.Count(Gear.Laser, Rarity.Rare)} (expect +1), common {locals.loot.Vault.Count(Gear.Laser, Rarity.Common)}");
						// Selects rare lasers in the vault UI so the next screenshot shows the
						// forged result.
						VaultUI.Instance.DebugSelect(Gear.Laser, Rarity.Rare);
						current = new WaitForSecondsRealtime(1f);
						state = 13;
						return true;
					}
				case 13: {
						state = -1;
						FortressPlugin.Shot("village_smith_ui");
						current = new WaitForSecondsRealtime(0.6f);
						state = 14;
						return true;
					}
				case 14: {
						state = -1;
						locals.loot.ServerRequest(locals.me, new VaultRequest {
							Action = VaultAction.Take,
							Gear = Gear.Laser,
							Rarity = Rarity.Rare
						});
						current = new WaitForSecondsRealtime(1.5f);
						state = 15;
						return true;
					}
				case 15: {
						state = -1;
						// Searches the whole scene for spawned items that WeaponItems.Is reports
						// as rare lasers, which is how the taken laser is found.
						List<Item> list = FindObjectsOfType<Item>().Where((Item x) => x && x.IsSpawned && WeaponItems.Is(x, out var gear, out var rarity) && gear == Gear.Laser && rarity == Rarity.Rare).ToList();
						self.Note($"taken: rare lasers on the rack {locals.loot.Vault.Count(Gear.Laser, Rarity.Rare)}, in the world {list.Count} at {string.Join(" ", list.Select(locals.WhereIs))}");
						VaultUI.Instance.Close();
						// If a rare laser lies in the world, the player picks it up (dropping
						// anything held) and deposits it in step 16; otherwise the run goes
						// straight to the rack shot.
						if (list.Count > 0) {
							list[0].PickUp(locals.me, dropCurrent: true, syncCurrent: true);
							current = new WaitForSecondsRealtime(1f);
							state = 16;
							return true;
						}

						return ShowRack();
					}
				case 16: {
						state = -1;
						self.Note("holding " + (locals.me.Holding.HeldItem ? locals.me.Holding.HeldItem.GetName() : "nothing"));
						locals.loot.ServerRequest(locals.me, new VaultRequest {
							Action = VaultAction.Deposit,
							Gear = Gear.Laser,
							Rarity = Rarity.Rare
						});
						current = new WaitForSecondsRealtime(1f);
						state = 17;
						return true;
					}
				case 17: {
						state = -1;
						self.Note($"racked from the hand: rare lasers on the rack {locals.loot.Vault.Count(Gear.Laser, Rarity.Rare)}, holding {(locals.me.Holding.HeldItem ? locals.me.Holding.HeldItem.GetName() : "nothing")}");
						return ShowRack();
					}
				case 18: {
						state = -1;
						marketKeeper = locals.island.Keepers.FirstOrDefault(k => k.Role == "Market");
						if (!marketKeeper) {
							return VisitLighthouse();
						}

						current = locals.Look(adj(marketKeeper.transform.position, -90f, 2.2f), marketKeeper.transform.position + Vector3.up * 1.3f, "village_market_hover", 6f);
						state = 19;
						return true;
					}
				case 19: {
						state = -1;
						marketKeeper.Said();
						current = new WaitForSecondsRealtime(1f);
						state = 20;
						return true;
					}
				case 20: {
						state = -1;
						self.Note($"stall open {StallMenu.IsOpen}");
						FortressPlugin.Shot("village_stall");
						current = new WaitForSecondsRealtime(0.6f);
						state = 21;
						return true;
					}
				case 21: {
						state = -1;
						StallMenu.Instance.Close();
						return VisitLighthouse();
					}
				case 22: {
						state = -1;
						self.Note($"help open {Tips.Instance.HelpOpen}");
						FortressPlugin.Shot("village_help");
						current = new WaitForSecondsRealtime(0.6f);
						state = 23;
						return true;
					}
				case 23: {
						state = -1;
						Tips.Instance.ToggleHelp();
						return DiveBelow();
					}
				case 24: {
						state = -1;
						self.Note($"under the island: now at {locals.me.Transform.position - locals.island.Center:F1}, rescued {adk("rescued_from_below")}");
						PlayerManager.ToggleGodMode();
						// With god mode now off, 9999 damage is dealt as a headshot, and the run
						// waits up to 5 seconds for death.
						locals.me.Vitals.TakeDamage(9999, locals.me.Transform.position, Vector3.zero, headshot: true);
						current = self.Until(locals.Died, 5f, "death");
						state = 25;
						return true;
					}
				case 25: {
						state = -1;
						current = new WaitForSecondsRealtime(2f);
						state = 26;
						return true;
					}
				case 26: {
						state = -1;
						// LocalRespawn is a non-public method of PlayerDying, so it is called by
						// reflection with no arguments; respawn then gets up to 15 seconds.
						HarmonyLib.AccessTools.Method(typeof(PlayerDying), "LocalRespawn").Invoke(locals.me.Dying, null);
						current = self.Until(locals.Respawned, 15f, "respawn");
						state = 27;
						return true;
					}
				case 27: {
						state = -1;
						current = new WaitForSecondsRealtime(3f);
						state = 28;
						return true;
					}
				case 28: {
						state = -1;
						locals.back = locals.me.Transform.position;
						RaycastHit hitInfo;
						// Casts 3 m down from 0.3 m above the respawn position on the level layer,
						// to report whether ground lies under the player.
						bool flag = Physics.Raycast(locals.back + Vector3.up * 0.3f, Vector3.down, out hitInfo, 3f, GameInfo.LevelLayer);
						self.Note($"respawned {Vector3.Distance(locals.back, locals.island.RespawnPos):F1} m from the spot, at y {locals.back.y - locals.island.Center.y:F1}, ground {(flag ? (hitInfo.point.y - locals.island.Center.y).ToString("F1") : "none")} below, rescued {adk("rescued_from_below")}");
						IEnumerable<string> values = from c in locals.me.GetComponentsInChildren<CapsuleCollider>()
						                             select locals.DescribeCapsule(c);
						self.Note("player body: " + string.Join("; ", values));
						FortressPlugin.Shot("village_respawn");
						current = new WaitForSecondsRealtime(0.6f);
						state = 29;
						return true;
					}
				// Step 29 follows the last 0.6 s screenshot delay and ends the run; the default
				// case covers -1 and any finished state.
				case 29:
					state = -1;
					return false;
				default:
					return false;
			}
		}

		/// <summary>
		/// Finds the keeper whose role is "Smith". If there is none, steps 8 and 9 (hover note and
		/// empty desk shot) are skipped and the rack is filled directly.
		/// </summary>
		private bool LookAtSmith() {
			smithKeeper = locals.island.Keepers.FirstOrDefault(k => k.Role == "Smith");
			if (smithKeeper) {
				Vector3 vector = adj(smithKeeper.transform.position, -90f, 2.2f);
				current = locals.Look(vector, smithKeeper.transform.position + Vector3.up * 1.3f, "village_smith_hover", 6f);
				state = 8;
				return true;
			}

			return FillRack();
		}

		/// <summary>
		/// Records the common and rare laser counts before anything is spawned, so the notes in
		/// steps 12 and 15 show differences. The rack offset (-0.2, 1.6, 0.45) turned by -90° about
		/// Y becomes (-0.45, 1.6, -0.2) from SmithyPos.
		/// </summary>
		private bool FillRack() {
			locals.before = locals.loot.Vault.Count(Gear.Laser, Rarity.Common);
			rareBefore = locals.loot.Vault.Count(Gear.Laser, Rarity.Rare);
			rackSpot = locals.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-0.2f, 1.6f, 0.45f);
			spawned = 0;
			return SpawnLaser();
		}

		/// <summary>
		/// Loops through state 11: with spawned at 0, 1 and 2, the lasers appear 0, 0.3 and 0.6 m
		/// above rackSpot, 0.3 s apart. At 3, the run waits up to 6 seconds for LasersOnRack and
		/// then continues at step 12.
		/// </summary>
		private bool SpawnLaser() {
			if (spawned < 3) {
				WeaponItems.ServerSpawn(Gear.Laser, Rarity.Common, rackSpot + Vector3.up * 0.3f * spawned);
				current = new WaitForSecondsRealtime(0.3f);
				state = 11;
				return true;
			}

			current = self.Until(locals.LasersOnRack, 6f, "lasers on the rack");
			state = 12;
			return true;
		}

		/// <summary>
		/// Both camera points are smithy offsets turned by -90° about Y, like rackSpot. After the
		/// shot, the run continues at the market step 18.
		/// </summary>
		private bool ShowRack() {
			Vector3 vector2 = locals.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-1.2f, 1.22f, 0.9f);
			current = locals.Look(vector2, locals.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-0.75f, 1.6f, -1.3f), "village_rack", -5f);
			state = 18;
			return true;
		}

		/// <summary>
		/// Talks to the lighthouse keeper and, after 0.8 s, photographs the help panel in step 22.
		/// If that keeper was never found, the run goes on to the dive.
		/// </summary>
		private bool VisitLighthouse() {
			if (lighthouseKeeper) {
				lighthouseKeeper.Said();
				current = new WaitForSecondsRealtime(0.8f);
				state = 22;
				return true;
			}

			return DiveBelow();
		}

		/// <summary>
		/// Teleports the player 1 m below the island centre's height, offset 3 m on X and 9 m on Z.
		/// Step 24 then logs where the player ended up after 2 seconds.
		/// </summary>
		private bool DiveBelow() {
			locals.me.LocalTeleport(locals.island.Center + new Vector3(3f, -1f, 9f), 0f, snap: true);
			current = new WaitForSecondsRealtime(2f);
			state = 24;
			return true;
		}

		object IEnumerator<object>.Current {
			[DebuggerHidden]
			get {
				return current;
			}
		}

		/// <summary>
		/// The run cannot be restarted; a fresh instance is needed.
		/// </summary>
		[DebuggerHidden]
		void IEnumerator.Reset() {
			throw new NotSupportedException();
		}

		object? IEnumerator.Current {
			[DebuggerHidden]
			get {
				return current;
			}
		}
	}
	private sealed partial class ky : IEnumerator<object>, IEnumerator, IDisposable {
		private int state;
		private object? current;
		public AutoTest self;
		private gh dis;
		private gi dit;
		private Loot diu;
		private Vector3 div;
		private Vector3 diw;
		private Vector3 dix;
		private Item? diy;
		private Weapon? diz;
		private Item? dja;
		private Transform? djb;
		private Item? djc;
		private List<Creature> djd;
		private List<Item> dje;
		private List<Creature> djf;
		private int djg;
		private IEnumerator<Gear> gearEnumerator;
		private Gear dji;
		private List<Creature> djj;
		private Item djk;
		private int djl;
		private Vector3 djm;
		private int djn;
		private (string, float, Vector3)[] djo;
		private string djp;
		private Gear[] djq;

		/// <summary>
		/// Only stores the starting state; the remaining fields are filled as the run advances.
		/// </summary>
		[DebuggerHidden]
		public ky(int state) {
			this.state = state;
		}

		/// <summary>
		/// In state -3 or states 4 to 9 the gear enumerator may still be open, so it is disposed
		/// inside a finally. The held references are then dropped and state becomes -2, after which
		/// the enumerator is finished.
		/// </summary>
		[DebuggerHidden]
		void IDisposable.Dispose() {
			switch (state) {
				case -3:
				case 4:
				case 5:
				case 6:
				case 7:
				case 8:
				case 9: {
						try {
						} finally {
							DisposeGearEnumerator();
						}

						break;
					}
			}

			dis = null;
			dit = null;
			diu = null;
			diy = null;
			diz = null;
			dja = null;
			djb = null;
			djc = null;
			djd = null;
			dje = null;
			djf = null;
			gearEnumerator = null;
			djj = null;
			djk = null;
			djo = null;
			djp = null;
			djq = null;
			state = -2;
		}

		/// <summary>
		/// Sets state to -1 before disposing, so the enumerator no longer counts as inside the gear
		/// loop.
		/// </summary>
		private void DisposeGearEnumerator() {
			state = -1;
			if (gearEnumerator != null) {
				gearEnumerator.Dispose();
			}
		}

		object IEnumerator<object>.Current {
			[DebuggerHidden]
			get {
				return current;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset() {
			throw new NotSupportedException();
		}

		object? IEnumerator.Current {
			[DebuggerHidden]
			get {
				return current;
			}
		}
	}
}
