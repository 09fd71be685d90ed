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
	private sealed partial class ir : IEnumerator<object>, IEnumerator, IDisposable
	{
		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return cjm;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return cjm;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			throw new NotSupportedException();
		}

		bool IEnumerator.MoveNext()
		{
			int num = cjl;
			AutoTest autoTest = cjn;
			switch (num)
			{
			default:
				return false;
			case 0:
				cjl = -1;
				cjo = new ho();
				cjo.island = FortressIsland.Instance;
				cjo.plugin = FortressPlugin.Instance;
				cjp = Loot.Instance;
				cjm = autoTest.Until(cjo.ceg, 30f, "fortress island");
				cjl = 1;
				return true;
			case 1:
				cjl = -1;
				if (PlayerManager.InGodMode)
				{
					PlayerManager.ToggleGodMode();
				}
				IgnorePlayers = true;
				Tips.Show.Value = false;
				cjm = autoTest.Revive();
				cjl = 2;
				return true;
			case 2:
			{
				cjl = -1;
				cjq = Player.LocalPlayer;
				cjr = cjo.island.Center;
				float num2 = 1.1f;
				cjs = cjp.Vault.Best;
				cjp.Vault.Best = 0;
				cjp.SaveVault();
				cjq.LocalTeleport(cjr + FortressIsland.ReadyLocal + Vector3.up * num2);
				cjo.plugin.TestKey(Key.F9);
				cjm = autoTest.Until(cjo.ceh, 15f, "round start");
				cjl = 3;
				return true;
			}
			case 3:
			{
				cjl = -1;
				Siege.Instance.ServerAddCoins(Siege.Money(1000000));
				if (autoTest._arg == "hook")
				{
					return StartHookTest();
				}
				cjo.plugin.SkipBuildTime();
				cjm = autoTest.Until(cjo.cei, 15f, "wave 1");
				cjl = 4;
				return true;
			}
			case 4:
				cjl = -1;
				cjm = new WaitForSecondsRealtime(8f);
				cjl = 5;
				return true;
			case 5:
				cjl = -1;
				cke = 0;
				return KillUntilBuildTime(20, 6, 7);
			case 6:
				cjl = -1;
				cke++;
				return KillUntilBuildTime(20, 6, 7);
			case 7:
				cjl = -1;
				autoTest.Note(string.Format("record mid-round: cleared {0}, the save's best {1} (expect {2}), the client's {3}", cjo.plugin.Cleared, cjp.Vault.Best, cjo.plugin.Cleared, cjp.ClientVault.Best));
				cjo.plugin.SkipBuildTime();
				cjm = autoTest.Until(cjo.cej, 15f, "wave 2");
				cjl = 8;
				return true;
			case 8:
				cjl = -1;
				cjm = autoTest.Until(cjo.cek, 20f, "wave 2 landed");
				cjl = 9;
				return true;
			case 9:
				cjl = -1;
				cjt = FortressPlugin.Alive.Count((Creature c) => c && c._hp.Value > 0);
				cju = Siege.Instance.ServerCoins;
				cjo.plugin.DebugCallNext();
				cjm = new WaitForSecondsRealtime(9f);
				cjl = 10;
				return true;
			case 10:
				cjl = -1;
				autoTest.Note(string.Format("called early: wave {0} (expect 3), fish {1} -> {2}, calls {3}; can call a boss wave: {4}", cjo.plugin.Wave, cjt, FortressPlugin.Alive.Count((Creature c) => c && c._hp.Value > 0), AutoTest.acy("wave_called_early"), (cjo.plugin.Wave + 1) % 10 == 0 && cjo.plugin.CanCallNext));
				cke = 0;
				return KillUntilBuildTime(25, 11, 12);
			case 11:
				cjl = -1;
				cke++;
				return KillUntilBuildTime(25, 11, 12);
			case 12:
			{
				cjl = -1;
				int num4 = Siege.Instance.ServerCoins - cju;
				autoTest.Note(string.Format("both cleared: cleared {0}, money +{1} (both bonuses {2} and the kills)", cjo.plugin.Cleared, num4, FortressPlugin.WaveBonus(2) + FortressPlugin.WaveBonus(3)));
				return StartHookTest();
			}
			case 13:
			{
				cjl = -1;
				float f = FortressIsland.GapAngles[0] * ((float)Math.PI / 180f);
				cjv = new Vector3(Mathf.Cos(f), 0f, Mathf.Sin(f));
				cjw = AutoTest.acz(cjr + cjv * 6f);
				cjx = cjw + Vector3.up * 1.6f;
				cjy = AutoTest.acz(cjr + cjv * 11f);
				cjz = AutoTest.acz(cjr + cjv * 18f);
				cjq.LocalTeleport(cjw + Vector3.up * 0.2f, AutoTest.YawTo(cjx, cjy));
				foreach (Item item in cjq.Inventory._items.Values.Append(cjq.Holding.HeldItem).Where((Item i) => i).Distinct()
					.ToList())
				{
					cjq.Inventory.RemoveItem(item);
					item.DestroyItem();
				}
				cka = WeaponItems.ServerSpawn(Gear.Hook, Rarity.Common, cjx + cjv * 0.6f);
				cjm = new WaitForSecondsRealtime(0.4f);
				cjl = 14;
				return true;
			}
			case 14:
				cjl = -1;
				if (cka)
				{
					Server.Instance.RpcLogic___SetItemHolder___3876263354(cka, cjq);
				}
				ckb = BossTrophies.ServerSpawn(EnemyKind.Warden, cjy + Vector3.up * 0.6f);
				cjm = new WaitForSecondsRealtime(2f);
				cjl = 15;
				return true;
			case 15:
				cjl = -1;
				ckc = cjo.plugin.ServerSpawnMinion(EnemyKind.Tank, cjz + Vector3.up * 1.5f);
				if (ckc)
				{
					Siege.Instance.Slow(ckc, 1f, 60f);
				}
				cjm = new WaitForSecondsRealtime(1f);
				cjl = 16;
				return true;
			case 16:
			{
				cjl = -1;
				Vector3 dir = ((!ckb) ? cjv : (((Component)ckb).transform.position + Vector3.up * 0.2f - cjx).normalized);
				autoTest.Note("hook sweep toward the trophy: " + Weapons.Instance.DebugHookScan(cjx, dir, cjq));
				Weapons.Instance.ServerFire(cjq, new WeaponFire
				{
					Phase = 0,
					Origin = cjx,
					Dir = dir
				});
				cjm = new WaitForSecondsRealtime(1f);
				cjl = 17;
				return true;
			}
			case 17:
				cjl = -1;
				autoTest.Note(string.Format("hooked: '{0}' worth {1}, on the line {2}, {3:0.0} m from my eyes, hooked {4}", ckb ? ckb.GetName() : "nothing", ckb ? ckb.TotalWorth : 0, Weapons.OnLine(ckb), ckb ? (((Component)ckb).transform.position - cjx).magnitude : (-1f), AutoTest.acy("hooked_item")));
				FortressPlugin.Shot("hook_holding");
				cjm = new WaitForSecondsRealtime(2.5f);
				cjl = 18;
				return true;
			case 18:
			{
				cjl = -1;
				ckd = ((!ckc) ? 0 : ckc._hp.Value);
				Vector3 dir2 = ((!ckc) ? cjv : (((Component)ckc).transform.position + Vector3.up * 0.5f - cjx).normalized);
				Weapons.Instance.ServerFire(cjq, new WeaponFire
				{
					Phase = 0,
					Origin = cjx,
					Dir = dir2
				});
				FortressPlugin.Shot("hook_fling", 0.25f);
				cjm = new WaitForSecondsRealtime(2f);
				cjl = 19;
				return true;
			}
			case 19:
				cjl = -1;
				autoTest.Note(string.Format("flung: hits {0}, tank health {1} -> {2} (the hook alone does {3:0}, x{4:0.0} for its worth), the trophy now {5:0.0} m from the tank", new object[6]
				{
					AutoTest.acy("hook_fling_hit"),
					ckd,
					ckc ? ckc._hp.Value : 0,
					GearCatalog.Value(Gear.Hook, Rarity.Common),
					Weapons.FlingMult(ckb ? ckb.TotalWorth : 0),
					ckb ? (((Component)ckb).transform.position - cjz).magnitude : (-1f)
				}));
				if (ckc)
				{
					ckc.ServerChangeHp(999999);
				}
				if (autoTest._arg == "hook")
				{
					cjo.plugin.DebugStopRound();
					cjp.Vault.Best = Mathf.Max(cjs, cjp.Vault.Best);
					cjp.SaveVault();
					return false;
				}
				ckf = GearCatalog.Rarities;
				cke = 0;
				return NextRarity();
			case 20:
				cjl = -1;
				foreach (Item item2 in cjq.Inventory._items.Values.Append(cjq.Holding.HeldItem).Where((Item i) => i).Distinct()
					.ToList())
				{
					cjq.Inventory.RemoveItem(item2);
					item2.DestroyItem();
				}
				ckh = WeaponItems.ServerSpawn(Gear.Laser, ckg, cjx + cjv * 0.6f);
				cjm = new WaitForSecondsRealtime(0.4f);
				cjl = 21;
				return true;
			case 21:
			{
				cjl = -1;
				if (ckh)
				{
					Server.Instance.RpcLogic___SetItemHolder___3876263354(ckh, cjq);
				}
				cki = cjo.plugin.ServerSpawnMinion(EnemyKind.Tank, cjz + Vector3.up * 1.5f);
				if (cki)
				{
					Siege.Instance.Slow(cki, 1f, 60f);
				}
				cjq.LocalTeleport(cjw + Vector3.up * 0.2f, AutoTest.YawTo(cjx, cjz) + 25f);
				cjm = new WaitForSecondsRealtime(1.2f);
				cjl = 22;
				return true;
			}
			case 22:
			{
				cjl = -1;
				ckj = ((!cki) ? cjv : (((Component)cki).transform.position + Vector3.up * 0.5f - cjx).normalized);
				Weapons.Instance.ServerFire(cjq, new WeaponFire
				{
					Phase = 0,
					Origin = cjx,
					Dir = ckj
				});
				ckk = 0f;
				return HoldLaser();
			}
			case 23:
				cjl = -1;
				ckk += 0.1f;
				return HoldLaser();
			case 24:
				cjl = -1;
				Weapons.Instance.ServerFire(cjq, new WeaponFire
				{
					Phase = 2,
					Origin = cjx,
					Dir = ckj
				});
				if (cki)
				{
					cki.ServerChangeHp(999999);
				}
				ckh = null;
				cki = null;
				cke++;
				return NextRarity();
			case 25:
				cjl = -1;
				StallMenu.Instance.Open();
				cjm = new WaitForSecondsRealtime(1f);
				cjl = 26;
				return true;
			case 26:
				cjl = -1;
				FortressPlugin.Shot("stall_helpers");
				cjm = new WaitForSecondsRealtime(0.5f);
				cjl = 27;
				return true;
			case 27:
				cjl = -1;
				StallMenu.Instance.Close();
				autoTest.Note(string.Format("helpers out: {0} (expect 7)", Helpers.Instance.DebugCount));
				cjo.plugin.DebugStopRound();
				cjm = new WaitForSecondsRealtime(2f);
				cjl = 28;
				return true;
			case 28:
				cjl = -1;
				autoTest.Note(string.Format("after the round: best {0} (was {1} before the test), errors {2}", cjp.Vault.Best, cjs, AutoTest.acy("errors")));
				cjp.Vault.Best = Mathf.Max(cjs, cjp.Vault.Best);
				cjp.SaveVault();
				return false;
			}
		}

		private bool KillUntilBuildTime(int tries, int again, int done)
		{
			if (cke < tries && !cjo.plugin.InBuildTime)
			{
				cjo.plugin.DebugKillAll();
				cjm = new WaitForSecondsRealtime(1f);
				cjl = again;
				return true;
			}
			cjm = new WaitForSecondsRealtime(1f);
			cjl = done;
			return true;
		}

		private bool StartHookTest()
		{
			cjo.plugin.DebugKillAll();
			cjm = new WaitForSecondsRealtime(1f);
			cjl = 13;
			return true;
		}

		private bool NextRarity()
		{
			if (cke < ckf.Length)
			{
				ckg = ckf[cke];
				cjo.plugin.DebugKillAll();
				cjm = new WaitForSecondsRealtime(0.5f);
				cjl = 20;
				return true;
			}
			ckf = null;
			cjp.Vault.Helpers = 7;
			cjp.Vault.HelperSpeed = 12;
			cjp.Vault.HelperLoad = 40;
			cjp.SaveVault();
			cjm = new WaitForSecondsRealtime(2f);
			cjl = 25;
			return true;
		}

		private bool HoldLaser()
		{
			if (ckk < 2.4f)
			{
				Weapons.Instance.ServerFire(cjq, new WeaponFire
				{
					Phase = 1,
					Origin = cjx,
					Dir = ckj
				});
				if (ckk < 0.15f)
				{
					FortressPlugin.Shot("laser_" + ckg.ToString() + "_first");
				}
				cjm = new WaitForSecondsRealtime(0.1f);
				cjl = 23;
				return true;
			}
			FortressPlugin.Shot("laser_" + ckg.ToString() + "_held");
			cjm = new WaitForSecondsRealtime(0.2f);
			cjl = 24;
			return true;
		}
	}

	private sealed class iu : IEnumerator<object>, IEnumerator, IDisposable
	{
		private int state;

		private object current;

		public AutoTest ckn;

		private gy scope;

		private Player player;

		private Dictionary<string, Item> spawnables;

		private Vector3 outward;

		private Vector3 spot;

		private Vector3 eye;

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

		[DebuggerHidden]
		public iu(int state)
		{
			this.state = state;
		}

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
			AutoTest autoTest = ckn;
			switch (num)
			{
			default:
				return false;
			case 0:
				state = -1;
				scope = new gy();
				scope.island = FortressIsland.Instance;
				current = autoTest.Until(scope.ccr, 30f, "fortress island");
				state = 1;
				return true;
			case 1:
			{
				state = -1;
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
				spot = center + outward * 21f;
				eye = center + outward * 8f + Vector3.up * 3.6f;
				groundY = ((!Physics.Raycast(spot + Vector3.up * 20f, Vector3.down, out var hitInfo, 40f, GameInfo.LevelLayer)) ? spot.y : hitInfo.point.y);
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
				string arg = ((componentInChildren && componentInChildren.runtimeAnimatorController) ? string.Join(" ", componentInChildren.parameters.Select((AnimatorControllerParameter p) => p.name + ":" + p.type)) : "-");
				string arg2 = string.Join(", ", (from m in renderers.SelectMany((Renderer r) => r.sharedMaterials)
					where (bool)m
					select m.name + "/" + (m.shader ? m.shader.name : "-") + (m.HasProperty("_Colors") ? "[Colors]" : (m.HasProperty("_BaseMap") ? "[BaseMap]" : ""))).Distinct());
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
				scale = 7f / Mathf.Max(0.05f, size);
				body = UnityEngine.Object.Instantiate(value, spot + Vector3.up * 2f, Quaternion.LookRotation(-outward));
				((Component)body).transform.localScale = Vector3.one * scale;
				renderers = (from r in ((Component)body).GetComponentsInChildren<Renderer>()
					where r.enabled && !(r is ParticleSystemRenderer)
					select r).ToArray();
				if (renderers.Length != 0)
				{
					bounds = renderers[0].bounds;
					Renderer[] array = renderers;
					foreach (Renderer val2 in array)
					{
						bounds.Encapsulate(val2.bounds);
					}
					((Component)body).transform.position += spot - new Vector3(bounds.center.x, spot.y, bounds.center.z) + Vector3.up * (groundY + 0.2f - bounds.min.y);
				}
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
		private int cld;

		private object cle;

		public AutoTest clf;

		private gv clg;

		private gw clh;

		private Vector3 cli;

		private List<EnemyKind> clj;

		private Vector3 clk;

		private IEnumerator<EnemyKind> cll;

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
				return cle;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return cle;
			}
		}

		[DebuggerHidden]
		public iv(int state)
		{
			cld = state;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			int num = cld;
			if (num == -3 || (uint)(num - 5) <= 78u)
			{
				try
				{
				}
				finally
				{
					clx();
				}
			}
			clg = null;
			clh = null;
			clj = null;
			cll = null;
			clm = null;
			clq = null;
			clv = null;
			cld = -2;
		}

		private void clx()
		{
			cld = -1;
			if (cll != null)
			{
				cll.Dispose();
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
		private int cmk;

		private object cml;

		public AutoTest cmm;

		private gm cmn;

		private gn cmo;

		private gr cmp;

		private float cmq;

		private float cmr;

		private Vector3 cms;

		private int cmt;

		[DebuggerHidden]
		public ix(int state)
		{
			cmk = state;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			cmn = null;
			cmo = null;
			cmp = null;
			cmk = -2;
		}
	}
}
