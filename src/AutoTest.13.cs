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
	private sealed partial class kx : IEnumerator<object>, IEnumerator, IDisposable {
		bool IEnumerator.MoveNext() {
			switch (did) {
				case 0: {
						did = -1;
						dig = new ie();
						FortressIsland island = dig.island = FortressIsland.Instance;
						die = dif.Until(dig.cgd, 30f, "fortress island");
						did = 1;
						return true;
					}
				case 1: {
						did = -1;
						PlayerManager.ToggleGodMode();
						IgnorePlayers = true;
						Tips.Show.Value = false;
						Player me = dig.me = Player.LocalPlayer;
						Loot loot = dig.loot = Loot.Instance;
						ClearLooseWeapons();
						die = new WaitForSecondsRealtime(1f);
						did = 2;
						return true;
					}
				case 2: {
						did = -1;
						dif.Note("keepers: " + string.Join(", ", dig.island.Keepers.Select(dig.cge)));
						dif.Note($"stations: market {dig.island.MarketPos - dig.island.Center:F1}, smithy {dig.island.SmithyPos - dig.island.Center:F1}, vault {dig.island.VaultPos - dig.island.Center:F1}, crate {dig.island.CounterPos - dig.island.Center:F1}");
						Vector3 center = dig.island.Center;
						die = dig.cgf(center + new Vector3(0f, 2.3f, -6.5f), center + new Vector3(0f, 0f, -16f), "village_overview", 12f);
						did = 3;
						return true;
					}
				case 3: {
						did = -1;
						die = dig.cgf(adj(dig.island.MarketPos, -90f, 5f), dig.island.MarketPos + Vector3.up * 1.2f, "village_market", 8f);
						did = 4;
						return true;
					}
				case 4: {
						did = -1;
						die = dig.cgf(adj(dig.island.SmithyPos, -90f, 5.5f), dig.island.SmithyPos + Vector3.up * 1.4f, "village_smithy", 8f);
						did = 5;
						return true;
					}
				case 5: {
						did = -1;
						die = dig.cgf(adj(dig.island.VaultPos, 90f, 5f) + Quaternion.Euler(0f, 90f, 0f) * new Vector3(1.5f, 0f, 0f), dig.island.VaultPos + Vector3.up * 1.2f, "village_vault", 8f);
						did = 6;
						return true;
					}
				case 6: {
						did = -1;
						dih = dig.island.Keepers.FirstOrDefault(k => k.Role == "Lighthouse");
						if (dih) {
							die = dig.cgf(dih.transform.position + new Vector3(1.2f, 0.3f, -3.2f), dih.transform.position + Vector3.up * 1.2f, "village_lighthouse_keeper", 5f);
							did = 7;
							return true;
						}

						return LookAtSmith();
					}
				case 7: {
						did = -1;
						return LookAtSmith();
					}
				case 8: {
						did = -1;
						object? value = AccessTools.Field(dig.me.Holding.GetType(), "_interactable")?.GetValue(dig.me.Holding);
						dif.Note("looking at the smith: hovering " + ((value != null) ? value.GetType().Name : "nothing"));
						dii.Said();
						die = new WaitForSecondsRealtime(1f);
						did = 9;
						return true;
					}
				case 9: {
						did = -1;
						dif.Note($"smith desk open {VaultUI.IsOpen} ({VaultUI.Instance.CurrentDesk})");
						FortressPlugin.Shot("village_smith_ui_empty");
						die = new WaitForSecondsRealtime(0.6f);
						did = 10;
						return true;
					}
				case 10: {
						did = -1;
						return FillRack();
					}
				case 11: {
						did = -1;
						din++;
						return SpawnLaser();
					}
				case 12: {
						did = -1;
						dif.Note($"rack: common lasers {dig.before} -> {dig.loot.Vault.Count(Gear.Laser, Rarity.Common)} (expect +3)");
						dig.loot.ServerRequest(dig.me, new VaultRequest {
							Action = VaultAction.Merge,
							Gear = Gear.Laser,
							Rarity = Rarity.Common
						});
						dif.Note($"forged: rare lasers {dij} -> {dig.loot.Vault.Count(Gear.Laser, Rarity.Rare)} (expect +1), common {dig.loot.Vault.Count(Gear.Laser, Rarity.Common)}");
						VaultUI.Instance.DebugSelect(Gear.Laser, Rarity.Rare);
						die = new WaitForSecondsRealtime(1f);
						did = 13;
						return true;
					}
				case 13: {
						did = -1;
						FortressPlugin.Shot("village_smith_ui");
						die = new WaitForSecondsRealtime(0.6f);
						did = 14;
						return true;
					}
				case 14: {
						did = -1;
						dig.loot.ServerRequest(dig.me, new VaultRequest {
							Action = VaultAction.Take,
							Gear = Gear.Laser,
							Rarity = Rarity.Rare
						});
						die = new WaitForSecondsRealtime(1.5f);
						did = 15;
						return true;
					}
				case 15: {
						did = -1;
						List<Item> list = FindObjectsOfType<Item>().Where((Item x) => x && x.IsSpawned && WeaponItems.Is(x, out var gear, out var rarity) && gear == Gear.Laser && rarity == Rarity.Rare).ToList();
						dif.Note($"taken: rare lasers on the rack {dig.loot.Vault.Count(Gear.Laser, Rarity.Rare)}, in the world {list.Count} at {string.Join(" ", list.Select(dig.cgh))}");
						VaultUI.Instance.Close();
						if (list.Count > 0) {
							list[0].PickUp(dig.me, dropCurrent: true, syncCurrent: true);
							die = new WaitForSecondsRealtime(1f);
							did = 16;
							return true;
						}

						return ShowRack();
					}
				case 16: {
						did = -1;
						dif.Note("holding " + (dig.me.Holding.HeldItem ? dig.me.Holding.HeldItem.GetName() : "nothing"));
						dig.loot.ServerRequest(dig.me, new VaultRequest {
							Action = VaultAction.Deposit,
							Gear = Gear.Laser,
							Rarity = Rarity.Rare
						});
						die = new WaitForSecondsRealtime(1f);
						did = 17;
						return true;
					}
				case 17: {
						did = -1;
						dif.Note($"racked from the hand: rare lasers on the rack {dig.loot.Vault.Count(Gear.Laser, Rarity.Rare)}, holding {(dig.me.Holding.HeldItem ? dig.me.Holding.HeldItem.GetName() : "nothing")}");
						return ShowRack();
					}
				case 18: {
						did = -1;
						dil = dig.island.Keepers.FirstOrDefault(k => k.Role == "Market");
						if (!dil) {
							return VisitLighthouse();
						}

						die = dig.cgf(adj(dil.transform.position, -90f, 2.2f), dil.transform.position + Vector3.up * 1.3f, "village_market_hover", 6f);
						did = 19;
						return true;
					}
				case 19: {
						did = -1;
						dil.Said();
						die = new WaitForSecondsRealtime(1f);
						did = 20;
						return true;
					}
				case 20: {
						did = -1;
						dif.Note($"stall open {StallMenu.IsOpen}");
						FortressPlugin.Shot("village_stall");
						die = new WaitForSecondsRealtime(0.6f);
						did = 21;
						return true;
					}
				case 21: {
						did = -1;
						StallMenu.Instance.Close();
						return VisitLighthouse();
					}
				case 22: {
						did = -1;
						dif.Note($"help open {Tips.Instance.HelpOpen}");
						FortressPlugin.Shot("village_help");
						die = new WaitForSecondsRealtime(0.6f);
						did = 23;
						return true;
					}
				case 23: {
						did = -1;
						Tips.Instance.ToggleHelp();
						return DiveBelow();
					}
				case 24: {
						did = -1;
						dif.Note($"under the island: now at {dig.me.Transform.position - dig.island.Center:F1}, rescued {adk("rescued_from_below")}");
						PlayerManager.ToggleGodMode();
						dig.me.Vitals.TakeDamage(9999, dig.me.Transform.position, Vector3.zero, headshot: true);
						die = dif.Until(dig.cgi, 5f, "death");
						did = 25;
						return true;
					}
				case 25: {
						did = -1;
						die = new WaitForSecondsRealtime(2f);
						did = 26;
						return true;
					}
				case 26: {
						did = -1;
						HarmonyLib.AccessTools.Method(typeof(PlayerDying), "LocalRespawn").Invoke(dig.me.Dying, null);
						die = dif.Until(dig.cgj, 15f, "respawn");
						did = 27;
						return true;
					}
				case 27: {
						did = -1;
						die = new WaitForSecondsRealtime(3f);
						did = 28;
						return true;
					}
				case 28: {
						did = -1;
						dig.back = dig.me.Transform.position;
						RaycastHit hitInfo;
						bool flag = Physics.Raycast(dig.back + Vector3.up * 0.3f, Vector3.down, out hitInfo, 3f, GameInfo.LevelLayer);
						dif.Note($"respawned {Vector3.Distance(dig.back, dig.island.RespawnPos):F1} m from the spot, at y {dig.back.y - dig.island.Center.y:F1}, ground {(flag ? (hitInfo.point.y - dig.island.Center.y).ToString("F1") : "none")} below, rescued {adk("rescued_from_below")}");
						IEnumerable<string> values = from c in dig.me.GetComponentsInChildren<CapsuleCollider>()
						                             select dig.cgk(c);
						dif.Note("player body: " + string.Join("; ", values));
						FortressPlugin.Shot("village_respawn");
						die = new WaitForSecondsRealtime(0.6f);
						did = 29;
						return true;
					}
				case 29:
					did = -1;
					return false;
				default:
					return false;
			}
		}

		private bool LookAtSmith() {
			dii = dig.island.Keepers.FirstOrDefault(k => k.Role == "Smith");
			if (dii) {
				Vector3 vector = adj(dii.transform.position, -90f, 2.2f);
				die = dig.cgf(vector, dii.transform.position + Vector3.up * 1.3f, "village_smith_hover", 6f);
				did = 8;
				return true;
			}

			return FillRack();
		}

		private bool FillRack() {
			dig.before = dig.loot.Vault.Count(Gear.Laser, Rarity.Common);
			dij = dig.loot.Vault.Count(Gear.Laser, Rarity.Rare);
			dik = dig.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-0.2f, 1.6f, 0.45f);
			din = 0;
			return SpawnLaser();
		}

		private bool SpawnLaser() {
			if (din < 3) {
				WeaponItems.ServerSpawn(Gear.Laser, Rarity.Common, dik + Vector3.up * 0.3f * din);
				die = new WaitForSecondsRealtime(0.3f);
				did = 11;
				return true;
			}

			die = dif.Until(dig.cgg, 6f, "lasers on the rack");
			did = 12;
			return true;
		}

		private bool ShowRack() {
			Vector3 vector2 = dig.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-1.2f, 1.22f, 0.9f);
			die = dig.cgf(vector2, dig.island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-0.75f, 1.6f, -1.3f), "village_rack", -5f);
			did = 18;
			return true;
		}

		private bool VisitLighthouse() {
			if (dih) {
				dih.Said();
				die = new WaitForSecondsRealtime(0.8f);
				did = 22;
				return true;
			}

			return DiveBelow();
		}

		private bool DiveBelow() {
			dig.me.LocalTeleport(dig.island.Center + new Vector3(3f, -1f, 9f), 0f, snap: true);
			die = new WaitForSecondsRealtime(2f);
			did = 24;
			return true;
		}

		object IEnumerator<object>.Current {
			[DebuggerHidden]
			get {
				return die;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset() {
			throw new NotSupportedException();
		}

		object? IEnumerator.Current {
			[DebuggerHidden]
			get {
				return die;
			}
		}
	}
	private sealed partial class ky : IEnumerator<object>, IEnumerator, IDisposable {
		private int dio;
		private object? dip;
		public AutoTest diq;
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
		private IEnumerator<Gear> djh;
		private Gear dji;
		private List<Creature> djj;
		private Item djk;
		private int djl;
		private Vector3 djm;
		private int djn;
		private (string, float, Vector3)[] djo;
		private string djp;
		private Gear[] djq;

		[DebuggerHidden]
		public ky(int dio) {
			this.dio = dio;
		}

		[DebuggerHidden]
		void IDisposable.Dispose() {
			switch (dio) {
				case -3:
				case 4:
				case 5:
				case 6:
				case 7:
				case 8:
				case 9: {
						try {
						} finally {
							djr();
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
			djh = null;
			djj = null;
			djk = null;
			djo = null;
			djp = null;
			djq = null;
			dio = -2;
		}

		private void djr() {
			dio = -1;
			if (djh != null) {
				djh.Dispose();
			}
		}

		object IEnumerator<object>.Current {
			[DebuggerHidden]
			get {
				return dip;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset() {
			throw new NotSupportedException();
		}

		object? IEnumerator.Current {
			[DebuggerHidden]
			get {
				return dip;
			}
		}
	}
}
