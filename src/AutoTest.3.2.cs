/*
 * Hand-written coroutine state machines that drive automated in-game test scenarios on the
 * fortress island. Each MoveNext call does one step: it sets state to -1, does its work, then
 * stores a yield instruction in current and the next step's number in state before returning true.
 * Helper methods choose the next state when a step loops or branches. The Batch8 run zeroes the
 * saved best record, plays through waves, tests the hook and the laser, then restores the record.
 * The bodies run spawns each named creature prefab at a fixed size in front of the camera,
 * screenshots it and logs what it is built from.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using FishNet.Object;
using HarmonyLib;
namespace BranoVo;

public partial class AutoTest : MonoBehaviour
{
	private sealed partial class Batch8ScenarioRun : IEnumerator<object>, IEnumerator, IDisposable
	{
		/// <summary>
		/// Returns the last yielded instruction (a realtime wait, an Until routine or null). The
		/// Unity coroutine runner waits on it before calling MoveNext again.
		/// </summary>
		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		/// <summary>
		/// Reset is not supported, so rerunning a scenario needs a new instance.
		/// </summary>
		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Setting state to -1 at the start of every step means that if a step throws, the next
		/// MoveNext hits the default case and ends the run.
		/// </summary>
		bool IEnumerator.MoveNext()
		{
			int num = state;
			AutoTest autoTest = self;
			switch (num)
			{
			// Any state not listed ends the run, including -1 after the last step and -2 after
			// disposal.
			default:
				return false;
			case 0:
				state = -1;
				locals = new Batch8Locals();
				locals.island = FortressIsland.Instance;
				locals.plugin = FortressPlugin.Instance;
				loot = Loot.Instance;
				current = autoTest.Until(locals.IslandExists, 30f, "fortress island");
				state = 1;
				return true;
			case 1:
				state = -1;
				// This run makes sure god mode is off, whereas the bodies scenario makes sure it
				// is on.
				if (PlayerManager.InGodMode)
				{
					PlayerManager.ToggleGodMode();
				}
				IgnorePlayers = true;
				Tips.Show.Value = false;
				current = autoTest.Revive();
				state = 2;
				return true;
			case 2:
			{
				state = -1;
				player = Player.LocalPlayer;
				center = locals.island.Center;
				float num2 = 1.1f;
				// The real record is kept in savedBest before being zeroed, so cases 19 and 28 can
				// restore it. Without this, the test would leave the player's best at whatever
				// this short round reached.
				savedBest = loot.Vault.Best;
				loot.Vault.Best = 0;
				loot.SaveVault();
				// The player is placed 1.1 units above the ready spot, then a simulated F9 press
				// is expected to start the round within 15 seconds.
				player.LocalTeleport(center + FortressIsland.ReadyLocal + Vector3.up * num2);
				locals.plugin.TestKey(Key.F9);
				current = autoTest.Until(locals.RoundStarted, 15f, "round start");
				state = 3;
				return true;
			}
			case 3:
			{
				state = -1;
				Siege.Instance.ServerAddCoins(Siege.Money(1000000));
				// With the "hook" argument the wave checks are skipped, and StartHookTest jumps
				// straight to state 13.
				if (autoTest._arg == "hook")
				{
					return StartHookTest();
				}
				locals.plugin.SkipBuildTime();
				current = autoTest.Until(locals.AtWave1, 15f, "wave 1");
				state = 4;
				return true;
			}
			case 4:
				state = -1;
				current = new WaitForSecondsRealtime(8f);
				state = 5;
				return true;
			case 5:
				state = -1;
				// index counts kill attempts. KillUntilBuildTime loops back to state 6 until build
				// time begins or 20 attempts pass, then moves on to state 7.
				index = 0;
				return KillUntilBuildTime(20, 6, 7);
			case 6:
				state = -1;
				index++;
				return KillUntilBuildTime(20, 6, 7);
			case 7:
				state = -1;
				// Since the best was zeroed in case 2, the saved best should now equal the cleared
				// count.
				autoTest.Note(string.Format("record mid-round: cleared {0}, the save's best {1} (expect {2}), the client's {3}", locals.plugin.Cleared, loot.Vault.Best, locals.plugin.Cleared, loot.ClientVault.Best));
				locals.plugin.SkipBuildTime();
				current = autoTest.Until(locals.AtWave2, 15f, "wave 2");
				state = 8;
				return true;
			case 8:
				state = -1;
				current = autoTest.Until(locals.Wave2Landed, 20f, "wave 2 landed");
				state = 9;
				return true;
			case 9:
				state = -1;
				// The `c &&` test uses Unity's object truthiness, so destroyed creatures are
				// skipped along with dead ones.
				fishBefore = FortressPlugin.Alive.Count((Creature c) => c && c._hp.Value > 0);
				coinsBefore = Siege.Instance.ServerCoins;
				locals.plugin.DebugCallNext();
				current = new WaitForSecondsRealtime(9f);
				state = 10;
				return true;
			case 10:
				state = -1;
				// The boss check treats a wave as a boss wave when its number is a multiple of 10;
				// e.g. Wave 9 gives (9+1)%10 == 0, so the line reports whether wave 10 can be
				// called early.
				autoTest.Note(string.Format("called early: wave {0} (expect 3), fish {1} -> {2}, calls {3}; can call a boss wave: {4}", locals.plugin.Wave, fishBefore, FortressPlugin.Alive.Count((Creature c) => c && c._hp.Value > 0), AutoTest.acy("wave_called_early"), (locals.plugin.Wave + 1) % 10 == 0 && locals.plugin.CanCallNext));
				index = 0;
				return KillUntilBuildTime(25, 11, 12);
			case 11:
				state = -1;
				index++;
				return KillUntilBuildTime(25, 11, 12);
			case 12:
			{
				state = -1;
				// coinsBefore was read in case 9, so this difference covers both waves' bonuses
				// and every kill made since.
				int num4 = Siege.Instance.ServerCoins - coinsBefore;
				autoTest.Note(string.Format("both cleared: cleared {0}, money +{1} (both bonuses {2} and the kills)", locals.plugin.Cleared, num4, FortressPlugin.WaveBonus(2) + FortressPlugin.WaveBonus(3)));
				return StartHookTest();
			}
			case 13:
			{
				state = -1;
				// The first gap angle is converted from degrees to radians and turned into a flat
				// unit vector. For an angle of 0, outward is (1,0,0): the player stands 6 units
				// out, the trophy sits 11 units out and the tank 18 units out, each passed through
				// acz.
				float f = FortressIsland.GapAngles[0] * ((float)Math.PI / 180f);
				outward = new Vector3(Mathf.Cos(f), 0f, Mathf.Sin(f));
				standAt = AutoTest.acz(center + outward * 6f);
				eye = standAt + Vector3.up * 1.6f;
				trophySpot = AutoTest.acz(center + outward * 11f);
				tankSpot = AutoTest.acz(center + outward * 18f);
				player.LocalTeleport(standAt + Vector3.up * 0.2f, AutoTest.YawTo(eye, trophySpot));
				// The inventory and the held item are gathered, truthiness-filtered and
				// de-duplicated, then copied with ToList before removal. The copy keeps the
				// dictionary from being changed during enumeration, and Distinct keeps an item
				// held and stored from being destroyed twice.
				foreach (Item item in player.Inventory._items.Values.Append(player.Holding.HeldItem).Where((Item i) => i).Distinct()
					.ToList())
				{
					player.Inventory.RemoveItem(item);
					item.DestroyItem();
				}
				hook = WeaponItems.ServerSpawn(Gear.Hook, Rarity.Common, eye + outward * 0.6f);
				current = new WaitForSecondsRealtime(0.4f);
				state = 14;
				return true;
			}
			case 14:
				state = -1;
				// Each spawned object is tested before use, so a failed spawn skips that action
				// rather than passing a missing object on.
				if (hook)
				{
					Server.Instance.RpcLogic___SetItemHolder___3876263354(hook, player);
				}
				trophy = BossTrophies.ServerSpawn(EnemyKind.Warden, trophySpot + Vector3.up * 0.6f);
				current = new WaitForSecondsRealtime(2f);
				state = 15;
				return true;
			case 15:
				state = -1;
				tank = locals.plugin.ServerSpawnMinion(EnemyKind.Tank, tankSpot + Vector3.up * 1.5f);
				if (tank)
				{
					Siege.Instance.Slow(tank, 1f, 60f);
				}
				current = new WaitForSecondsRealtime(1f);
				state = 16;
				return true;
			case 16:
			{
				state = -1;
				// The shot aims at a point 0.2 above the trophy, or straight outward if no trophy
				// exists, so the fire and the log still happen.
				Vector3 dir = ((!trophy) ? outward : (((Component)trophy).transform.position + Vector3.up * 0.2f - eye).normalized);
				autoTest.Note("hook sweep toward the trophy: " + Weapons.Instance.DebugHookScan(eye, dir, player));
				// This Phase 0 fire hooks the trophy; the second fire in case 18 flings it at the
				// tank.
				Weapons.Instance.ServerFire(player, new WeaponFire
				{
					Phase = 0,
					Origin = eye,
					Dir = dir
				});
				current = new WaitForSecondsRealtime(1f);
				state = 17;
				return true;
			}
			case 17:
				state = -1;
				// When no trophy exists, the name is "nothing", the worth is 0 and the distance is
				// -1.
				autoTest.Note(string.Format("hooked: '{0}' worth {1}, on the line {2}, {3:0.0} m from my eyes, hooked {4}", trophy ? trophy.GetName() : "nothing", trophy ? trophy.TotalWorth : 0, Weapons.OnLine(trophy), trophy ? (((Component)trophy).transform.position - eye).magnitude : (-1f), AutoTest.acy("hooked_item")));
				FortressPlugin.Shot("hook_holding");
				current = new WaitForSecondsRealtime(2.5f);
				state = 18;
				return true;
			case 18:
			{
				state = -1;
				// The tank's health is stored before the fling so case 19 can report the change.
				tankHpBefore = ((!tank) ? 0 : tank._hp.Value);
				Vector3 dir2 = ((!tank) ? outward : (((Component)tank).transform.position + Vector3.up * 0.5f - eye).normalized);
				Weapons.Instance.ServerFire(player, new WeaponFire
				{
					Phase = 0,
					Origin = eye,
					Dir = dir2
				});
				FortressPlugin.Shot("hook_fling", 0.25f);
				current = new WaitForSecondsRealtime(2f);
				state = 19;
				return true;
			}
			case 19:
				state = -1;
				autoTest.Note(string.Format("flung: hits {0}, tank health {1} -> {2} (the hook alone does {3:0}, x{4:0.0} for its worth), the trophy now {5:0.0} m from the tank", new object[6]
				{
					AutoTest.acy("hook_fling_hit"),
					tankHpBefore,
					tank ? tank._hp.Value : 0,
					GearCatalog.Value(Gear.Hook, Rarity.Common),
					Weapons.FlingMult(trophy ? trophy.TotalWorth : 0),
					trophy ? (((Component)trophy).transform.position - tankSpot).magnitude : (-1f)
				}));
				if (tank)
				{
					tank.ServerChangeHp(999999);
				}
				// A hook-only run stops the round here and restores the best record, the same
				// cleanup case 28 does for a full run.
				if (autoTest._arg == "hook")
				{
					locals.plugin.DebugStopRound();
					loot.Vault.Best = Mathf.Max(savedBest, loot.Vault.Best);
					loot.SaveVault();
					return false;
				}
				// index is reused as the position in the rarity list; each pass through cases 20
				// to 24 tests the laser at one rarity.
				rarities = GearCatalog.Rarities;
				index = 0;
				return NextRarity();
			case 20:
				state = -1;
				foreach (Item item2 in player.Inventory._items.Values.Append(player.Holding.HeldItem).Where((Item i) => i).Distinct()
					.ToList())
				{
					player.Inventory.RemoveItem(item2);
					item2.DestroyItem();
				}
				laser = WeaponItems.ServerSpawn(Gear.Laser, rarity, eye + outward * 0.6f);
				current = new WaitForSecondsRealtime(0.4f);
				state = 21;
				return true;
			case 21:
			{
				state = -1;
				if (laser)
				{
					Server.Instance.RpcLogic___SetItemHolder___3876263354(laser, player);
				}
				laserTank = locals.plugin.ServerSpawnMinion(EnemyKind.Tank, tankSpot + Vector3.up * 1.5f);
				if (laserTank)
				{
					Siege.Instance.Slow(laserTank, 1f, 60f);
				}
				// The view is turned 25 degrees off the tank, but every laser fire passes laserDir
				// explicitly from eye.
				player.LocalTeleport(standAt + Vector3.up * 0.2f, AutoTest.YawTo(eye, tankSpot) + 25f);
				current = new WaitForSecondsRealtime(1.2f);
				state = 22;
				return true;
			}
			case 22:
			{
				state = -1;
				laserDir = ((!laserTank) ? outward : (((Component)laserTank).transform.position + Vector3.up * 0.5f - eye).normalized);
				// The laser is driven in three phases: Phase 0 here, Phase 1 repeated by HoldLaser
				// every 0.1 s, and Phase 2 in case 24.
				Weapons.Instance.ServerFire(player, new WeaponFire
				{
					Phase = 0,
					Origin = eye,
					Dir = laserDir
				});
				heldFor = 0f;
				return HoldLaser();
			}
			case 23:
				state = -1;
				// heldFor grows by 0.1 per tick, matching the 0.1 s wait, until HoldLaser sees it
				// reach 2.4.
				heldFor += 0.1f;
				return HoldLaser();
			case 24:
				state = -1;
				Weapons.Instance.ServerFire(player, new WeaponFire
				{
					Phase = 2,
					Origin = eye,
					Dir = laserDir
				});
				if (laserTank)
				{
					laserTank.ServerChangeHp(999999);
				}
				// The laser and its tank are cleared so the next rarity starts with fresh spawns.
				laser = null;
				laserTank = null;
				index++;
				return NextRarity();
			case 25:
				state = -1;
				StallMenu.Instance.Open();
				current = new WaitForSecondsRealtime(1f);
				state = 26;
				return true;
			case 26:
				state = -1;
				FortressPlugin.Shot("stall_helpers");
				current = new WaitForSecondsRealtime(0.5f);
				state = 27;
				return true;
			case 27:
				state = -1;
				StallMenu.Instance.Close();
				// Seven helpers are expected because NextRarity wrote Helpers = 7 into the vault
				// before the stall menu opened.
				autoTest.Note(string.Format("helpers out: {0} (expect 7)", Helpers.Instance.DebugCount));
				locals.plugin.DebugStopRound();
				current = new WaitForSecondsRealtime(2f);
				state = 28;
				return true;
			case 28:
				state = -1;
				autoTest.Note(string.Format("after the round: best {0} (was {1} before the test), errors {2}", loot.Vault.Best, savedBest, AutoTest.acy("errors")));
				// The larger value is kept; e.g. a saved best of 12 and a test best of 3 restores
				// 12, while a real best of 0 keeps the test's 3.
				loot.Vault.Best = Mathf.Max(savedBest, loot.Vault.Best);
				loot.SaveVault();
				return false;
			}
		}

		/// <summary>
		/// Each call either kills everything and returns to `again`, or goes to `done` once build
		/// time starts or `index` reaches `tries`. With tries = 20, there are at most 20
		/// DebugKillAll calls, each followed by a one-second wait.
		/// </summary>
		private bool KillUntilBuildTime(int tries, int again, int done)
		{
			if (index < tries && !locals.plugin.InBuildTime)
			{
				locals.plugin.DebugKillAll();
				current = new WaitForSecondsRealtime(1f);
				state = again;
				return true;
			}
			current = new WaitForSecondsRealtime(1f);
			state = done;
			return true;
		}

		/// <summary>
		/// Shared by the hook-argument shortcut in case 3 and the end of the wave checks in case
		/// 12. It clears the field one second before the hook setup in state 13.
		/// </summary>
		private bool StartHookTest()
		{
			locals.plugin.DebugKillAll();
			current = new WaitForSecondsRealtime(1f);
			state = 13;
			return true;
		}

		/// <summary>
		/// While rarities remain, it clears the field and goes to state 20 for the next one.
		/// Afterwards it writes the helper counts and stats into the vault, saves, and goes to the
		/// stall test in state 25.
		/// </summary>
		private bool NextRarity()
		{
			if (index < rarities.Length)
			{
				rarity = rarities[index];
				locals.plugin.DebugKillAll();
				current = new WaitForSecondsRealtime(0.5f);
				state = 20;
				return true;
			}
			rarities = null;
			loot.Vault.Helpers = 7;
			loot.Vault.HelperSpeed = 12;
			loot.Vault.HelperLoad = 40;
			loot.SaveVault();
			current = new WaitForSecondsRealtime(2f);
			state = 25;
			return true;
		}

		/// <summary>
		/// Phase 1 fires repeat until heldFor reaches 2.4, then one "_held" screenshot is taken.
		/// The "_first" screenshot is taken while heldFor is below 0.15, which covers the ticks at
		/// 0 and at 0.1.
		/// </summary>
		private bool HoldLaser()
		{
			if (heldFor < 2.4f)
			{
				Weapons.Instance.ServerFire(player, new WeaponFire
				{
					Phase = 1,
					Origin = eye,
					Dir = laserDir
				});
				if (heldFor < 0.15f)
				{
					FortressPlugin.Shot("laser_" + rarity.ToString() + "_first");
				}
				current = new WaitForSecondsRealtime(0.1f);
				state = 23;
				return true;
			}
			FortressPlugin.Shot("laser_" + rarity.ToString() + "_held");
			current = new WaitForSecondsRealtime(0.2f);
			state = 24;
			return true;
		}
	}

	/// <summary>
	/// Each listed creature is tested in turn; NextBody sets one up and cases 2 to 4 frame it, log
	/// it and remove it.
	/// </summary>
	private sealed class BodiesScenarioRun : IEnumerator<object>, IEnumerator, IDisposable
	{
		/// <summary>
		/// A value of 0 starts the run, -1 means a step is running or the run has finished, and -2
		/// means disposed.
		/// </summary>
		private int state;

		private object current;

		public AutoTest self;

		private BodiesLocals scope;

		private Player player;

		/// <summary>
		/// Maps spawnable names to prefabs, read by reflection from a static field of GameInfo.
		/// </summary>
		private Dictionary<string, Item> spawnables;

		private Vector3 outward;

		private Vector3 spot;

		private Vector3 eye;

		/// <summary>
		/// The ground height under the display spot, used to rest each body's lowest point just
		/// above it.
		/// </summary>
		private float groundY;

		private string[] names;

		private int index;

		private string name;

		private Creature creature;

		private float size;

		private float scale;

		private Item body;

		private Renderer[] renderers;

		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		/// <summary>
		/// Created with state 0 so the first MoveNext runs the setup step.
		/// </summary>
		[DebuggerHidden]
		public BodiesScenarioRun(int state)
		{
			this.state = state;
		}

		/// <summary>
		/// Drops references so the spawned objects and lists are not held after the run; state -2
		/// makes any further MoveNext return false.
		/// </summary>
		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			scope = null;
			player = null;
			spawnables = null;
			names = null;
			name = null;
			creature = null;
			body = null;
			renderers = null;
			state = -2;
		}

		bool IEnumerator.MoveNext()
		{
			int num = state;
			AutoTest autoTest = self;
			switch (num)
			{
			default:
				return false;
			case 0:
				state = -1;
				scope = new BodiesLocals();
				scope.island = FortressIsland.Instance;
				current = autoTest.Until(scope.IslandExists, 30f, "fortress island");
				state = 1;
				return true;
			case 1:
			{
				state = -1;
				// This run needs god mode on, the opposite of the Batch8 run.
				if (!PlayerManager.InGodMode)
				{
					PlayerManager.ToggleGodMode();
				}
				IgnorePlayers = true;
				Tips.Show.Value = false;
				player = Player.LocalPlayer;
				spawnables = (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
				Vector3 center = scope.island.Center;
				float angle = FortressIsland.GapAngles[0] * ((float)Math.PI / 180f);
				outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
				// Bodies are shown 21 units out along the first gap, viewed from 8 units out and
				// 3.6 units up.
				spot = center + outward * 21f;
				eye = center + outward * 8f + Vector3.up * 3.6f;
				// The ray is cast down from 20 units above the spot for up to 40 units against the
				// level layer; with no hit, the spot's own height is used.
				groundY = ((!Physics.Raycast(spot + Vector3.up * 20f, Vector3.down, out var hitInfo, 40f, GameInfo.LevelLayer)) ? spot.y : hitInfo.point.y);
				// A non-empty argument replaces the default list with its own comma-separated
				// names.
				names = ((autoTest._arg.Length > 0) ? autoTest._arg : "dripper,anglerfish,oarfish,squid,lobster,browncrab,rockcrab,seahorse,starfish,stonefish,blobfish,eel,flyingfish,seagull,footsnail,tripodfish,sengarat,voxelfish,leech,clam,seaurchin,halibut,pike,bingbong,dogfish,gar,catfish,needlefish,triggerfish,tigerfish,koifish,goldfish,sponge,shrimp,mahi-mahi,spidercrab,pufferfish,manta,albatross,bowheadwhale,giantpiranha,mutatedbowheadwhale,goblinshark,theoldpike").Split(',');
				index = 0;
				return NextBody(autoTest);
			}
			case 2:
			{
				state = -1;
				AutoTest.Aim(AutoTest.YawTo(eye, spot), 8f);
				current = new WaitForSecondsRealtime(1.3f);
				state = 3;
				return true;
			}
			case 3:
			{
				state = -1;
				FortressPlugin.Shot("body_" + name);
				Animator componentInChildren = ((Component)body).GetComponentInChildren<Animator>();
				// Lists the animator's parameters as name:type, or "-" when there is no animator
				// or no controller.
				string arg = ((componentInChildren && componentInChildren.runtimeAnimatorController) ? string.Join(" ", componentInChildren.parameters.Select((AnimatorControllerParameter p) => p.name + ":" + p.type)) : "-");
				// Each distinct material is logged with its shader and with whether it has a
				// _Colors or a _BaseMap property, in that order of preference.
				string arg2 = string.Join(", ", (from m in renderers.SelectMany((Renderer r) => r.sharedMaterials)
					where (bool)m
					select m.name + "/" + (m.shader ? m.shader.name : "-") + (m.HasProperty("_Colors") ? "[Colors]" : (m.HasProperty("_BaseMap") ? "[BaseMap]" : ""))).Distinct());
				// Includes inactive components, and drops types whose names start with "Network".
				string arg3 = string.Join(",", ((Component)body).GetComponentsInChildren<MonoBehaviour>(true).Select((MonoBehaviour m) => m.GetType().Name).Where((string n) => !n.StartsWith("Network"))
					.Distinct());
				autoTest.Note(string.Format("{0}: {1} {2}, size {3:F2} x{4:F1}, max hp {5}, renderers {6} ({7}), animator {8} [{9}], comps {10}; mats {11}", new object[12]
				{
					name,
					creature ? creature.GetType().Name : "?",
					creature ? creature.BossType.ToString() : "",
					size,
					scale,
					creature ? creature.MaxHp : 0,
					string.Join(",", (from r in renderers
						select r.GetType().Name).Distinct()),
					renderers.Length,
					componentInChildren ? componentInChildren.name : "-",
					arg,
					arg3,
					arg2
				}));
				// The body is destroyed, and after 0.4 s case 4 clears its references and moves to
				// the next name.
				body.DestroyItem();
				current = new WaitForSecondsRealtime(0.4f);
				state = 4;
				return true;
			}
			case 4:
				state = -1;
				creature = null;
				body = null;
				renderers = null;
				name = null;
				index++;
				return NextBody(autoTest);
			}
		}

		/// <summary>
		/// Unknown or missing names are logged and skipped inside the loop without yielding. If no
		/// names remain, names is cleared and false ends the run.
		/// </summary>
		private bool NextBody(AutoTest autoTest)
		{
			while (index < names.Length)
			{
				name = names[index];
				if (!spawnables.TryGetValue(name, out var value) || !value)
				{
					autoTest.Note(name + ": no such spawnable");
					index++;
					continue;
				}
				creature = ((Component)value).GetComponent<Creature>();
				// The prefab is measured from a zero-size box at its position, grown by every
				// renderer except particle systems.
				Bounds bounds = new Bounds(((Component)value).transform.position, Vector3.zero);
				Renderer[] componentsInChildren = ((Component)value).GetComponentsInChildren<Renderer>(true);
				foreach (Renderer val in componentsInChildren)
				{
					if (!(val is ParticleSystemRenderer))
					{
						bounds.Encapsulate(val.bounds);
					}
				}
				size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
				// Scaling makes the largest side about 7 units; e.g. a size of 0.5 gives a scale
				// of 14. The 0.05 floor caps the scale at 140 for tiny or empty bounds.
				scale = 7f / Mathf.Max(0.05f, size);
				// The body faces back along -outward, toward the viewing spot.
				body = UnityEngine.Object.Instantiate(value, spot + Vector3.up * 2f, Quaternion.LookRotation(-outward));
				((Component)body).transform.localScale = Vector3.one * scale;
				renderers = (from r in ((Component)body).GetComponentsInChildren<Renderer>()
					where r.enabled && !(r is ParticleSystemRenderer)
					select r).ToArray();
				if (renderers.Length != 0)
				{
					// Bounds are measured again on the scaled instance from its enabled renderers.
					// The body is then shifted so their centre sits over the spot and their bottom
					// rests 0.2 above groundY; e.g. min.y 5 with groundY 1 moves it down 3.8.
					bounds = renderers[0].bounds;
					Renderer[] array = renderers;
					foreach (Renderer val2 in array)
					{
						bounds.Encapsulate(val2.bounds);
					}
					((Component)body).transform.position += spot - new Vector3(bounds.center.x, spot.y, bounds.center.z) + Vector3.up * (groundY + 0.2f - bounds.min.y);
				}
				// Rigidbodies are made kinematic so physics does not move the body before the
				// screenshot.
				Rigidbody[] componentsInChildren2 = ((Component)body).GetComponentsInChildren<Rigidbody>();
				foreach (Rigidbody obj in componentsInChildren2)
				{
					obj.isKinematic = true;
				}
				Creature component = ((Component)body).GetComponent<Creature>();
				if ((bool)component)
				{
					Bosses.Puppets.Add(component);
				}
				((NetworkBehaviour)Server.Instance).Spawn(((Component)body).gameObject);
				player.LocalTeleport(eye, AutoTest.YawTo(eye, spot));
				// A null yield waits one frame before the aiming step.
				current = null;
				state = 2;
				return true;
			}
			names = null;
			return false;
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}
	}

	private sealed partial class iv : IEnumerator<object>, IEnumerator, IDisposable
	{
		private int _state;

		private object current;

		public AutoTest self;

		private gv clg;

		private gw clh;

		private Vector3 cli;

		private List<EnemyKind> clj;

		private Vector3 clk;

		/// <summary>
		/// The enumerator over clj, which Dispose must release if disposal happens during the
		/// states that use it.
		/// </summary>
		private IEnumerator<EnemyKind> kindEnumerator;

		private BossBrain clm;

		private Vector3 cln;

		private Bounds clo;

		private float clp;

		private LineRenderer clq;

		private Vector3 clr;

		private Vector3 cls;

		private Vector3 clt;

		private float clu;

		private List<Vector3> clv;

		private Vector3 clw;

		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return current;
			}
		}

		[DebuggerHidden]
		public iv(int state)
		{
			_state = state;
		}

		/// <summary>
		/// The unsigned test is true only for states 5 to 83, since a negative difference wraps to
		/// a large value; e.g. state 4 gives (uint)(-1), which is above 78. Together with -3, those
		/// are the states in which kindEnumerator is disposed.
		/// </summary>
		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			int num = _state;
			if (num == -3 || (uint)(num - 5) <= 78u)
			{
				try
				{
				}
				finally
				{
					DisposeKindEnumerator();
				}
			}
			clg = null;
			clh = null;
			clj = null;
			kindEnumerator = null;
			clm = null;
			clq = null;
			clv = null;
			_state = -2;
		}

		/// <summary>
		/// Sets _state to -1 before disposing, so the machine is left stopped even if the
		/// enumerator's Dispose throws.
		/// </summary>
		private void DisposeKindEnumerator()
		{
			_state = -1;
			if (kindEnumerator != null)
			{
				kindEnumerator.Dispose();
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}
	}

	private sealed partial class ix : IEnumerator<object>, IEnumerator, IDisposable
	{
		private int _state;

		private object cml;

		public AutoTest self;

		private gm cmn;

		private gn cmo;

		private gr cmp;

		private float cmq;

		private float cmr;

		private Vector3 cms;

		private int cmt;

		/// <summary>
		/// Stores the starting state given by the caller.
		/// </summary>
		[DebuggerHidden]
		public ix(int state)
		{
			_state = state;
		}

		/// <summary>
		/// Drops the three held references and marks the machine disposed with -2.
		/// </summary>
		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			cmn = null;
			cmo = null;
			cmp = null;
			_state = -2;
		}
	}
}
