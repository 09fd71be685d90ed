/*
 * Shared value types for the mod: byte-backed enums naming pieces, gear, enemies, effects and
 * vault actions, and the structs sent as FishNet broadcasts. Each IBroadcast struct is a plain
 * message, and its public fields are what gets serialized, so both ends need the same definitions.
 * GearKey is the one type with behaviour. It is a value key for vault gear that compares and
 * hashes by gear, rarity and stars together.
 */
using FishNet.Broadcast;
using UnityEngine;

namespace BranoVo
{
	public enum Expansion : byte { TeamSlot, PersonalSlot, Storage }

	public enum PieceType : byte { Wall, Floor, Ramp, Gun, Cannon, Harpoon, Mortar, Tesla, Spikes, Flame, Sniper, Bubble, Mender }

	public enum Rarity : byte { Common, Rare, Epic, Legendary }

	/// <summary>
	/// Byte-backed like the other enums here, so each name's value is its position: Gunpowder is 0
	/// and Gatling is 45. Inserting a name shifts every later value carried in a broadcast.
	/// </summary>
	public enum Gear : byte
	{
		Gunpowder,
		Scope,
		ApRounds,
		Incendiary,
		FrostCore,
		TeslaCoil,
		Rebar,
		CoreShield,
		WarChest,
		Plating,
		RepairKit,
		Hourglass,
		SharkArmor,
		BigNet,
		FishGloves,
		Gauntlet,
		ToolBelt,
		LuckyCharm,
		Overclock,
		FieldRepair,
		Decoy,
		NetCannon,
		Shockwave,
		Laser,
		PoisonGas,
		Boomerang,
		SharkWhistle,
		BubbleGun,
		Hook,
		Whirlpool,
		Conch,
		NetLauncher,
		JellyGun,
		WaterCannon,
		PufferBomb,
		StarThrower,
		LobsterClaw,
		Rocket,
		Pistol,
		Shotgun,
		Smg,
		Sniper,
		Rifle,
		Bow,
		Absorber,
		Gatling
	}


	public enum EnemyKind : byte
	{
		Runner,
		Charger,
		Spitter,
		Bomber,
		Tank,
		Thief,
		Shield,
		Digger,
		Healer,
		Splitter,
		Mini,
		Warden,
		Urchin,
		Angler,
		Steed,
		Stonefish,
		Skyfish,
		Kraken,
		Voxel,
		Koi,
		Eye,
		Squadron,
		Glitch
	}

	/// <summary>
	/// A plain stat row, not a broadcast. Unlike the message structs, it carries its gear as a
	/// string rather than a Gear value.
	/// </summary>
	public struct EnemyStats
	{
		public float Speed;
		public float Hp;
		public float Damage;
		public float WallMult;
		public float Scale;
		public float BaseHp;
		public int Reward;
		public string Gear;
		public int FirstWave;
	}

	/// <summary>
	/// Pairs an object id with an enemy kind and an elite flag.
	/// </summary>
	public struct EnemyTag : IBroadcast
	{
		public int ObjectId;
		public EnemyKind Kind;
		public bool Elite;
	}

	public enum FxKind : byte
	{
		Tracer,
		Cannonball,
		Blast,
		Spit,
		Announce,
		Harpoon,
		Mortar,
		Zap,
		Burn,
		Scoop,
		Sell,
		Heal,
		Dust,
		Wave,
		Decoy,
		Snipe,
		Flame,
		Proc,
		Beam,
		Gas,
		Boomerang,
		Shark,
		Bubble,
		Hook,
		Whirl,
		Sonic,
		WeaponHit,
		Victory,
		Crash,
		Net,
		Jelly,
		Water,
		Puffer,
		Star,
		Claw,
		Absorb,
		PieceLost,
		DeathMark,
		BossIntro,
		BossFx,
		Rocket,
		Mend,
		Absorber,
		Drip,
		Gatling,
		Soul,
		BossMusic,
		FinalBoss,
		Fuse,
		RoundEnd,
		ChestOpen,
		Shield
	}

	/// <summary>
	/// One effect request. Every FxKind shares this same set of fields.
	/// </summary>
	public struct FxEvent : IBroadcast
	{
		public FxKind Kind;
		public Vector3 From;
		public Vector3 To;
		public int PieceId;
		public string Key;
		public int Arg;
		public int Who;
	}

	/// <summary>
	/// Lets several FxEvents travel in one broadcast instead of one message each.
	/// </summary>
	public struct FxBatch : IBroadcast { public FxEvent[] Events; }

	public enum OverlayKind { White, Glint, Ink, Glitch }

	public enum LanguageSetting { Auto, English, TraditionalChinese, SimplifiedChinese }

	public struct ActiveState : IBroadcast
	{
		public int PlayerId;
		public float Cooldown;
	}

	public struct ActiveUse : IBroadcast { public Gear Gear; }

	public struct BuildWork : IBroadcast
	{
		public PieceType Type;
		public Vector3 Pos;
		public float RotY;
	}

	public struct HookYank : IBroadcast { public Vector3 To; }

	public struct ModHello : IBroadcast { public string Build; }

	public struct PieceState : IBroadcast
	{
		public int Id;
		public PieceType Type;
		public Vector3 Pos;
		public float RotY;
		public bool Removed;
		public int Hp;
		public int MaxHp;
		public int Level;
		public int Branch;
		public int Guard;
	}

	public struct PieceUpgradeRequest : IBroadcast
	{
		public int Id;
		public int Branch;
		public bool Repair;
		public int FromLevel;
		public bool BranchOnly;
	}

	public struct PiecePlaceRequest : IBroadcast
	{
		public PieceType Type;
		public Vector3 Pos;
		public float RotY;
	}

	public struct PieceMoveRequest : IBroadcast
	{
		public int Id;
		public Vector3 Pos;
		public float RotY;
	}

	public struct PieceRemoveRequest : IBroadcast
	{
		public int Id;
	}

	public struct GateRequest : IBroadcast { public byte Pull; }

	public struct SiteState : IBroadcast
	{
		public int Id;
		public PieceType Type;
		public Vector3 Pos;
		public float RotY;
		public float Progress;
		public byte Workers;
		public byte End;
	}
	public struct LootEvent : IBroadcast
	{
		public int Id;
		public LootWhat What;
		public Vector3 Pos;
		public Gear Gear;
		public Rarity Rarity;
		public string Who;
		public string Data;
		public string Item;
	}

	public enum LootWhat : byte { Drop, DropGone, Chest, ChestGone, Leftovers, Blueprint, Overflow, Cleared, Scales, ScalesGone, Give }

	public struct LootPick : IBroadcast { public int Id; }

	public struct NetState : IBroadcast
	{
		public int PlayerId;
		public int Count;
		public int Capacity;
		public int Value;
	}

	public struct NetSwing : IBroadcast
	{
		public Vector3 Origin;
		public Vector3 Dir;
	}
	public struct NetRequest : IBroadcast { public bool Sell; public int Level; public bool Food; }

	public struct RoundResult : IBroadcast
	{
		public int Waves;
		public int Kills;
		public int Built;
		public int Best;
		public bool NewRecord;
		public bool CoreLost;
		public bool Victory;
		public string Table;
		public int Souls, SoulsTotal;
		public int SoulsFrom;
		public string SoulLines;
		public int Wins, SettleBase, SettleBonus, ScaleGain, ScaleSpent;
		public bool Practice;
	}

	public struct SiegeState : IBroadcast
	{
		public bool Active;
		public Vector3 CorePos;
		public int CoreHp;
		public int CoreMax;
		public int Wave;
		public int Remaining;
		public int Coins;
		public bool Building;
		public int Countdown;
		public int ReadyTotal;
		public int ReadyIn;
		public int ReadyCountdown;
		public int BossHp;
		public int BossMax;
		public byte BossKind;
		public int BossCrashIn;
		public bool IslandOpen;
		public bool TestKeys;
	}

	public struct TestKeyRequest : IBroadcast { public int Key; public bool Shift; public bool Ctrl; }

	public struct HelperBuy : IBroadcast { public byte What; }

	/// <summary>
	/// Not a broadcast on its own: views travel as the array inside HelperViews. Load, Cap, Hp,
	/// State and Kind are bytes, so each holds 0 to 255.
	/// </summary>
	public struct HelperView { public byte Id; public Vector3 Pos; public float Yaw; public byte Load, Cap, Hp, State, Kind; }
	public struct HelperViews : IBroadcast { public HelperView[] Views; }

	public struct IslandPlacement : IBroadcast { public Vector3 Center; }

	/// Phases 0-3 are the trigger (press, hold, release, reload); above that, the absorber.
	public struct WeaponFire : IBroadcast
	{
		public byte Phase;
		public Vector3 Origin;
		public Vector3 Dir;
	}

	public struct WeaponState : IBroadcast
	{
		public int PlayerId;
		public Gear Gear;
		public float Heat;
		public float ReadyIn;
		public byte Ammo;
		public bool Reloading;
	}

	/// <summary>
	/// One request shape for every VaultAction. Each byte field holds 0 to 255.
	/// </summary>
	public struct VaultRequest : IBroadcast
	{
		public VaultAction Action;
		public Gear Gear;
		public Rarity Rarity;
		public byte Slot, Item, Count, Into, Stars;
	}

	public struct VaultState : IBroadcast { public string Data; }

	/// One kind of gear in the vault: gear, rarity and ascension stars. Item1/Item2 keep the names
	/// of the (Gear, Rarity) pair it grew out of.
	public readonly struct GearKey : System.IEquatable<GearKey>
	{
		public readonly Gear G;
		public readonly Rarity R;
		public readonly int S;
		public GearKey(Gear g, Rarity r, int stars = 0) { G = g; R = r; S = stars; }
		public Gear Item1 => G;
		public Rarity Item2 => R;
		public int Stars => S;
		/// <summary>
		/// Converting a (Gear, Rarity) pair always gives stars 0, which is the un-ascended key.
		/// </summary>
		public static explicit operator GearKey((Gear g, Rarity r) t) => new GearKey(t.g, t.r);
		/// <summary>
		/// All three parts must match, so the same gear and rarity at different stars are different
		/// keys.
		/// </summary>
		public bool Equals(GearKey o) => G == o.G && R == o.R && S == o.S;
		public override bool Equals(object o) => o is GearKey k && Equals(k);
		/// <summary>
		/// Packs gear into bits 16 and up, rarity into bits 8 to 15 and stars into the low byte.
		/// Scope (1), Rare (1) at two stars gives 65536 + 256 + 2 = 65794. Stars above 255 spill
		/// into the rarity bits, which only costs a collision, since Equals still decides.
		/// </summary>
		public override int GetHashCode() => ((int)G << 16) | ((int)R << 8) | S;
		/// <summary>
		/// Prints, for example, "Scope Rare" at zero stars and "Scope Rare +2" at two.
		/// </summary>
		public override string ToString() => S > 0 ? G + " " + R + " +" + S : G + " " + R;
	}

	/// A muzzle of a turret model, posed in world space: the part that holds it, where a round
	/// comes out and which way.
	public struct ConceptMuzzle
	{
		public string Part;
		public Vector3 From;
		public Vector3 Dir;
	}

	public enum ConceptRole { Base, Turn, Gun, Static }
}
