using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using UnityEngine;

namespace BranoVo;

/// <summary>Turret brain — server only. Picks targets, fires by type, mends, ticks spikes and burns, reads bubble shields.</summary>
public class Turrets : MonoBehaviour
{
	public static ConfigEntry<float> DamageMultiplier;
	public static float OverclockUntil;
	public static bool Firing {get;private set;}
	readonly Dictionary<int,float> _nextFire=new(); // piece id -> next shot
	readonly Dictionary<int,(float t,int sum)> _tracer=new();
	void Update()
	{
		if (!InstanceFinder.IsServerStarted || !Siege.Instance.ServerActive||FortressPlugin.Frozen) return;
		if (Time.time>=_nextMend){_nextMend=Time.time+1f;Mend();}
		var alive=FortressPlugin.Alive;
		if (alive.Count==0) return;
		Firing=true;try{
		foreach (var p in BuildSystem.Instance.ServerPieces)
		{
			if (!Catalog.IsTurret(p.Type)||Bosses.Instance.IsSilenced(p.Id)) continue;
			Fire(p,alive);
		}
		if (Time.time>=_nextSpikeTick){_nextSpikeTick=Time.time+0.5f;Spikes(alive);BurnTick();}
		}finally{Firing=false;}
	}

	/// <summary>2.1.1:dormant bosses never take hits -- the victory poll counts them as dead.</summary>
	static bool Alive(Creature c)=>c&&c._hp.Value>0&&!Siege.Instance.IsHidden(c)&&!Bosses.Entering(c);
	/// <summary>Card-2 multiplier plus the vault's damage mult and crit — after Stats.TurretHit so the kill is credited.</summary>
	int _owner=-1;
	int Dmg(int baseDmg,Creature c,Catalog.TurretStats s)
	{
		Stats.TurretHit(c,_owner);
		var vault=Loot.Instance?Loot.Instance.Vault:null;
		float dmg=baseDmg*DamageMultiplier.Value*(vault!=null?vault.DamageMult:1f)*(1f+Perks.Team(Gear.Gunpowder));
		if (vault!=null&&vault.CritChance>0&&Random.value<vault.CritChance)dmg*=2;
		if (Perks.TeamLegend(Gear.Scope)&&Random.value<0.10f){dmg*=3;AutoTest.Count("legend_crits",1);Perks.Proc(Gear.Scope,c.transform.position);}
		if (Perks.TeamLegend(Gear.FrostCore)&&Random.value<0.06f&&Siege.Instance.TryFreeze(c)){AutoTest.Count("legend_freezes",1);Perks.Proc(Gear.FrostCore,c.transform.position);}
		// Shield: a round hitting the front arc is cut to 20% — unless the card punches shields.
		if (Enemies.Instance.TryGet(c,out var tag)&&tag.Kind==EnemyKind.Shield)
		{
			var toShot=_from-c.transform.position;toShot.y=0;
			if (toShot.sqrMagnitude>0.01f&&Vector3.Angle(c.transform.forward,toShot)<70)
			{
				if (Perks.TeamLegend(Gear.ApRounds))Perks.Proc(Gear.ApRounds,c.transform.position);
				else{dmg*=0.2f;AutoTest.Count("shield_blocks",1);}
			}
		}
		if (Enemies.Instance.TryGet(c,out var et)&&(et.Kind==EnemyKind.Tank||EnemyCatalog.IsBoss(et.Kind)))dmg*=s.BossMult*(1f+Perks.Team(Gear.ApRounds));
		Siege.Instance.Slow(c,Perks.Team(Gear.FrostCore),1.5f);
		Ignite(c);
		if (s.WaterMult!=1&&c.transform.position.y<WaterManager.GetWaterHeight(c.transform.position)+0.3f) dmg*=s.WaterMult;
		if (Siege.Instance.IsBubbled(c)) dmg*=1.5f; // a bubble marks its targets
		if (Weapons.IsNetted(c)) dmg*=1.3f; // netted = held still
		return Mathf.Max(1,Mathf.RoundToInt(dmg));
	}
	// ---------- incendiary DoT ----------
	readonly Dictionary<Creature,(float dps,float until,int owner)> _burning=new();
	/// <summary>Team incendiary rolls on every hit; legend also sparks a neighbour within 2.5m.</summary>
	void Ignite(Creature c,bool spread=true)
	{
		float dps=Perks.Team(Gear.Incendiary);
		if (dps<=0||!Alive(c))return;
		SetBurn(c,dps);
		if (spread&&Perks.TeamLegend(Gear.Incendiary))
		{
			var near=FortressPlugin.Alive.Where(x=>x!=c&&Alive(x)&&!_burning.ContainsKey(x)&&(x.transform.position-c.transform.position).sqrMagnitude<6.25f).FirstOrDefault();
			if (near){Ignite(near,false);Perks.Proc(Gear.Incendiary,near.transform.position);}
		}
	}
	void SetBurn(Creature c,float dps)
	{
		if (dps<=0||!Alive(c))return;
		// 2.3.1: two towers must not stack independent 3 s timers -- the stronger burn wins.
		if (_burning.TryGetValue(c,out var cur)&&cur.dps>dps&&cur.until>Time.time)return;
		_burning[c]=(dps,Time.time+3f,_owner);
	}
	float _nextMend;int _mendPulse;
	void Mend()
	{
		int pulse=++_mendPulse;bool heal=(pulse&1)==0;
		foreach (var m in BuildSystem.Instance.ServerPieces.Where(x=>x.Type==PieceType.Mender).ToList())
		{
			if (Bosses.Instance.IsSilenced(m.Id)) continue;
			var s=Catalog.Turret(m.Type,m.Level,m.Branch);
			var mended=BuildSystem.Instance.ServerMendArea(m.Pos,s.Range,s.Damage,m.Id);
			var core=Siege.Instance.CorePos;
			if ((core-m.Pos).Flat().sqrMagnitude<=s.Range*s.Range&&Siege.Instance.ServerHealCore(s.Damage*0.5f/Mathf.Max(1,Siege.Instance.CoreMax))>0)mended.Add(core+Vector3.up*2f);
			if (mended.Count==0)continue;
			AutoTest.Count("mended",1);
			if (heal)foreach (var at in mended.Take(3))Fx.Send(FxKind.Mend,m.Pos+Vector3.up*1.4f,at+Vector3.up*0.6f,m.Id,0,0);
		}
	}


	/// <summary>Highest bubble shield protecting a point (2.0.8: shields wait in line before HP).</summary>
	public static float ShieldAt(Vector3 pos)
	{
		float best=0;
		foreach (var p in BuildSystem.Instance.ServerPieces)
		{
			if (p.Type!=PieceType.Bubble)continue;
			var s=Catalog.Turret(p.Type,p.Level,p.Branch);
			if ((p.Pos-pos).sqrMagnitude<=s.Range*s.Range)best=Mathf.Max(best,s.Shield);
		}
		return best;
	}

	/// <summary>2.0.10: Powder Keg -- a lethal Legend blow detonates: 30% damage and a visible burst.</summary>
	bool _bursting;
	void Hit(Creature c,int dmg)
	{
		c.ServerChangeHp(dmg);
		if (c._hp.Value>0||_bursting||!Perks.TeamLegend(Gear.Gunpowder))return;
		_bursting=true;
		var at=c.transform.position;
		foreach (var n in FortressPlugin.Alive.Where(x=>x!=c&&Alive(x)&&(x.transform.position-at).sqrMagnitude<6.25f).ToList())
			n.ServerChangeHp(Mathf.Max(1,Mathf.RoundToInt(dmg*0.3f)));
		Fx.Send(FxKind.Blast,at,at);
		Perks.Proc(Gear.Gunpowder,at);
		AutoTest.Count("legend_bursts",1);
		_bursting=false;
	}
	void BurnTick()
	{
		bool show=(++_burnTicks&1)==0; // the fire shows every other tick; damage lands every tick
		foreach (var kv in _burning.ToList())
		{
			var c=kv.Key;
			if (!Alive(c)||Time.time>kv.Value.until){_burning.Remove(c);continue;}
			Stats.TurretHit(c,kv.Value.owner); // the burn's owner gets the kill credit
			Hit(c,Mathf.Max(1,Mathf.RoundToInt(kv.Value.dps*0.5f*DamageMultiplier.Value)));
			if (show)Fx.Send(FxKind.Burn,c.transform.position,c.transform.position);
			AutoTest.Count("burn_ticks",1);
		}
	}
	int _burnTicks;
	IEnumerator MortarLands(Vector3 at,Catalog.TurretStats s,int owner,Vector3 from){
		yield return new WaitForSeconds(1.3f);
		if (!Siege.Instance.ServerActive)yield break;
		// Each landing restores its own caller context, so the damage
		// dealt through Hit credits the tower that fired the shell.
		_owner=owner;_from=from;
		Splash(FortressPlugin.Alive,at,s.Splash,s.Damage,s);
		// Napalm: a mortar WITH a burn rate leaves the ground on fire after
		// the blast -- 4 s, a dose every half second over 80% of the blast radius.
		if (s.Burn<=0)yield break;
		for (float t=0f;t<4f&&Siege.Instance.ServerActive;t+=0.5f)
		{
			Fx.Send(FxKind.Burn,at,at); // every dose of damage has its visual
			_owner=owner;_from=from;
			Splash(FortressPlugin.Alive,at,s.Splash*0.8f,Mathf.RoundToInt(s.Burn*0.5f),s);
			yield return new WaitForSeconds(0.5f);
		}
	}
	/// <summary>2.0.9: floor spikes — a 3x3 damage-and-slow patch around each set piece, every tick.</summary>
	void Spikes(List<Creature> alive)
	{
		foreach (var p in BuildSystem.Instance.ServerPieces)
		{
			if (p.Type!=PieceType.Spikes)continue;
			foreach (var c in alive)
			{
				if (!Alive(c))continue;
				float scale=1f;
				if (Enemies.Instance.TryGet(c,out var t))
				{
					if (EnemyCatalog.BodyOf(t.Kind)==EnemyCatalog.Body.Sky)continue;
					scale=Enemies.StatsOf(t).Scale;
				}
				// 2.1.2: the tile forgave every creature above the 1.0-scale mark -- the
				// bigger a boss the further its feet sat above the strip. A fatter body
				// stands on the spikes, so its box widens with it (1.5 -> 1.95 at scale 2).
				float half=1.5f+0.45f*(Mathf.Max(1,scale)-1f);
				var d=c.transform.position-p.Pos;
				if (Mathf.Abs(d.x)<=half&&Mathf.Abs(d.z)<=half
					&&d.y>-0.6f&&d.y<2.5f)
				{   // the box reaches BELOW the floor too -- ground-spawned
					// creatures can sit slightly under a floor placed at y=0. The upper
					// bound lets a jumping creature clear the spikes.
					Stats.TurretHit(c,BuildSystem.Instance.OwnerOf(p.Id)); // the spikes' owner gets the credit
					int dmg=Mathf.RoundToInt(Catalog.SpikeDamage(p.Level)*DamageMultiplier.Value);
					c.ServerChangeHp(dmg);
					Siege.Instance.Slow(c,0.45f,0.9f);
					Fx.Send(FxKind.WeaponHit,c.transform.position,c.transform.position,0,dmg,0);
					AutoTest.Count("spike_hits",1);
				}
			}
		}
	}
	/// <summary>Picks a target and fires by type; gun tracers are coalesced over 0.5s so a rapid turret shows one starter per window.</summary>
	void Fire(PieceState p,List<Creature> alive)
	{
		if (!Catalog.Shoots(p.Type))return; // the Core is a turret by room type but never shoots
		_nextFire.TryGetValue(p.Id,out float readyAt);
		if (Time.time<readyAt)return;
		var s=Catalog.Turret(p.Type,p.Level,p.Branch);
		// Scope widens the whole tower.
		s.Range*=(1f+Perks.Team(Gear.Scope))*Bosses.RangeAt(p.Pos);
		// Overclock doubles the fire rate.
		if (Time.time<OverclockUntil)s.Interval*=0.5f;
		if (p.Type==PieceType.Tesla)s.Chain+=Mathf.RoundToInt(Perks.Team(Gear.TeslaCoil));
		_owner=BuildSystem.Instance.OwnerOf(p.Id);
		var muzzle=p.Pos+Vector3.up*1.1f;
		_from=p.Pos;
		// nearest target; the minimum range is a dead zone around the tower
		Creature tgt=null;float bestD=s.Range*s.Range;
		float minD=s.MinRange*s.MinRange;
		foreach (var c in alive)
		{
			if (!Alive(c))continue;
			float d2=Flat2(c.transform.position-muzzle);
			if (d2<bestD&&d2>=minD){bestD=d2;tgt=c;}
		}
		// the sniper takes the toughest target in range instead
		if (p.Type==PieceType.Sniper)
		{
			int best=-1;
			for (int ci=0;ci<alive.Count;ci++){var c=alive[ci];if(!Alive(c)||Flat2(c.transform.position-muzzle)>=s.Range*s.Range||Flat2(c.transform.position-muzzle)<minD)continue;if(c._hp.Value>best){best=c._hp.Value;tgt=c;}}
		}
		if (!tgt) return;
		_nextFire[p.Id]=Time.time+s.Interval;
		var at=tgt.transform.position;
		AutoTest.Count("shots_"+p.Type,1);
		switch (p.Type)
		{
		case PieceType.Gun:
			int gd=Dmg(s.Damage,tgt,s);
			Hit(tgt,gd);
			// the first round in a 0.5s gap fires a starter with the volley's total damage
			_tracer.TryGetValue(p.Id,out var tr);
			if (Time.time-tr.t>0.5f)tr.sum=0;
			tr.sum+=gd;
			bool starter=Time.time>=tr.t;
			if (starter){Fx.Send(FxKind.Tracer,muzzle,at,p.Id,tr.sum);tr=(Time.time+0.15f,0);}
			_tracer[p.Id]=tr;
			// piercing: shots beyond the first also hit further targets in the same line
			foreach (var c in Others(alive,tgt,muzzle,s,false))
			{
				Hit(c,Dmg(s.Damage,c,s));
				if (starter)Fx.Send(FxKind.Tracer,muzzle,c.transform.position);
			}
			break;
		case PieceType.Flame:
			Vector3 fwd=(at-muzzle).Flat().normalized;
			foreach (var c in alive.Where(Alive).ToList())
			{
				var to=(c.transform.position-muzzle).Flat();
				if (to.sqrMagnitude>s.Range*s.Range||Vector3.Angle(fwd,to)>s.Cone)continue;
				Hit(c,Dmg(s.Damage,c,s));SetBurn(c,s.Burn);
			}
			Fx.Send(FxKind.Flame,muzzle,muzzle+fwd*s.Range*0.9f,p.Id);break;
		case PieceType.Sniper:
			int sd=Dmg(s.Damage,tgt,s);
			Hit(tgt,sd);Fx.Send(FxKind.Snipe,muzzle,at,p.Id,sd); // the snipe's ribbon carries its damage
			foreach (var c in Others(alive,tgt,muzzle,s,true))
			{
				int rd=Dmg(s.Damage,c,s);Hit(c,rd);
				Fx.Send(FxKind.Snipe,muzzle,c.transform.position,0,rd);
			}
			break;
		case PieceType.Cannon:
			for (int i=0;i<s.Shots;i++)
			{   // the base round lands at the lock-on, each extra round scattered within 3m of it
				var o=i==0?at:at+Random.insideUnitSphere.Flat()*3f;
				Splash(alive,o,s.Splash,s.Damage,s);Fx.Send(FxKind.Explode,muzzle,o,i==0?p.Id:0,Mathf.RoundToInt(s.Damage*DamageMultiplier.Value));
			}
			break;
		case PieceType.Harpoon:
			var fwdH=(at-muzzle).Flat().normalized;
			for (int i=0;i<s.Shots;i++)
			{
				var dir=Quaternion.Euler(0,(i-(s.Shots-1)*0.5f)*12f,0)*fwdH;
				var end=muzzle+dir*s.Range;
				foreach (var c in alive.Where(Alive).ToList())
				{
					if (DistToSegment(c.transform.position,muzzle,end)<1f)
					{Hit(c,Dmg(s.Damage,c,s));Siege.Instance.Slow(c,s.Slow,s.SlowTime);}
				}
				Fx.Send(FxKind.Harpoon,muzzle,end,i==0?p.Id:0);
			}
			break;
		case PieceType.Mortar:
			for (int i=0;i<s.Shots;i++)
			{
				var land=i==0?at:at+Random.insideUnitSphere.Flat()*2.5f;
				Fx.Send(FxKind.Arc,muzzle,land,i==0?p.Id:0);
				StartCoroutine(MortarLands(land,s,_owner,_from));
			}
			break;
		case PieceType.Tesla:
			var done=new HashSet<Creature>();Creature cur=tgt;Vector3 scurve=muzzle+Vector3.up*0.3f; // the arc starts at the tower's source, not its feet
			for (int i=0;i<s.Chain&&cur;i++)
			{
				done.Add(cur);
				int td=Dmg(s.Damage,cur,s);
				if (Weapons.IsWet(cur))td=Mathf.RoundToInt(td*1.5f); // the arc loathes water: 54->81, 92->138 (2.0.8)
				Hit(cur,td);
				if (Perks.TeamLegend(Gear.TeslaCoil)){Siege.Instance.Slow(cur,1f,0.35f);Perks.Proc(Gear.TeslaCoil,cur.transform.position);}
				var curvePoint=cur.transform.position+Vector3.up*0.4f;
				Fx.Send(FxKind.Lightning,scurve,curvePoint,i==0?p.Id:0,td);scurve=curvePoint;
				Creature next=null;float nd=36f; // the arc jumps at most 6m
				foreach (var c in alive)if(Alive(c)&&!done.Contains(c)){var d=(c.transform.position-scurve).sqrMagnitude;if(d<nd){nd=d;next=c;}}
				cur=next;
			}
			break;
		}
	}

	/// <summary>Extra targets in range for a piercing shot: the toughest first, or the nearest.</summary>
	IEnumerable<Creature> Others(List<Creature> alive,Creature first,Vector3 muzzle,Catalog.TurretStats s,bool toughest)
	{
		if (s.Targets<=1)return Enumerable.Empty<Creature>();
		var ahead=alive.Where(c=>c!=first&&Alive(c)&&Flat2(c.transform.position-muzzle)<s.Range*s.Range
			&&Flat2(c.transform.position-muzzle)>=s.MinRange*s.MinRange);
		IOrderedEnumerable<Creature> pick=toughest
			?ahead.OrderByDescending(c=>c._hp.Value)
			:ahead.OrderBy(c=>Flat2(c.transform.position-muzzle));
		var list=new List<Creature>(s.Targets-1);
		foreach (var c in pick){if(list.Count>=s.Targets-1)break;list.Add(c);}
		return list;
	}
	static float Flat2(Vector3 v)=>v.x*v.x+v.z*v.z;
	void Splash(List<Creature> alive,Vector3 at,float radius,int dmg,Catalog.TurretStats s)
	{
		float r2=radius*radius; // squared distances: no sqrt per creature
		foreach (var c in alive.Where(Alive).ToList())
			if (Alive(c)&&(c.transform.position-at).sqrMagnitude<=r2)Hit(c,Dmg(dmg,c,s));
	}
	float _nextSpikeTick;
	Vector3 _from;
	static float DistToSegment(Vector3 p,Vector3 a,Vector3 b)
	{
		var ab=(b-a).Flat();var ap=(p-a).Flat();
		float t=Mathf.Clamp01(Vector3.Dot(ap,ab)/Mathf.Max(0.0001f,ab.sqrMagnitude));
		return (ap-ab*t).magnitude;
	}
}
