/*
 * Runs the server's turret combat each frame, but only while the siege is active and not frozen.
 * Mending runs once a second; then, if raiders are alive, every turret that isn't silenced picks a
 * target and fires. Spike contact and burn damage run every half second. Fire stamps the firing
 * piece's owner, position and id into shared fields, which Dmg, SetBurn and later coroutines read;
 * coroutines stamp their own saved values again before they deal damage. Turret damage goes
 * through Dmg for modifiers and through Hit for the HP change, and a kill in Hit can set off the
 * Gunpowder legendary burst.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using UnityEngine;

namespace BranoVo;

/// <summary>Server-side turret behaviour: targeting, damage, burns, repairs and shields.
/// Visuals go out as FX messages.</summary>
public class Turrets : MonoBehaviour
{
    /// <summary>
    /// Scales every turret, spike and burn hit, and is read through Value at each hit.
    /// </summary>
    public static ConfigEntry<float> DamageMultiplier;

    /// <summary>True while turrets are dealing damage on the server.</summary>
    public static bool Firing { get; private set; }
    /// <summary>
    /// A Time.time deadline: until it passes, Fire halves every turret's interval, which doubles
    /// the fire rate.
    /// </summary>
    public static float OverclockUntil;

    /// <summary>
    /// Maps a piece id to the earliest Time.time it may fire again. Fire only writes it once a
    /// target is found, so an idle turret shoots as soon as a raider enters range.
    /// </summary>
    readonly Dictionary<int, float> _nextFire = new();
    readonly Dictionary<int, float> _nova = new();        // piece → next overload pulse (s)
    /// <summary>
    /// Per gun, holds the end of its tracer window and the damage gathered while the window was
    /// shut, so one tracer message stands for several hits.
    /// </summary>
    readonly Dictionary<int, (float last, int acc)> _tracer = new();   // gun → hit coalescing
    /// <summary>
    /// These three fields are shared by every damage path, and coroutines that resume later
    /// overwrite them with their saved values before they deal damage.
    /// </summary>
    int _owner = -1;                                      // owner of the firing piece (kill credit)
    Vector3 _from;                                        // position of the firing piece
    int _piece;                                           // id of the firing piece
    readonly Stack<List<Creature>> _spareLists = new();   // reused Living() buffers
    static readonly List<Creature> NoOthers = new();      // immutable-by-contract empty result
    /// <summary>
    /// Holds one burn per raider: its damage per second, its expiry, and the owner and piece that
    /// get the credit.
    /// </summary>
    readonly Dictionary<Creature, (float dps, float until, int owner, int piece)> _burning = new();
    static readonly Dictionary<PieceType, string> KeyNames = new();

    void Update()
    {
        // Clients, and servers with no active siege, return here.
        if (!InstanceFinder.IsServerStarted || !Siege.Instance.ServerActive) return;
        if (FortressPlugin.Frozen) return;
        // Mending runs even when no raiders are standing — its job is aftermath.
        if (Time.time >= _nextMend) { _nextMend = Time.time + 1f; Mend(); }
        List<Creature> alive = FortressPlugin.Alive;
        if (alive.Count == 0) return;
        // The finally block resets Firing even if a Fire call throws, so the flag can't stay on.
        Firing = true; try
        {
        foreach (PieceState p in BuildSystem.Instance.ServerPieces)
        {
            // Silenced turrets are skipped; pieces that aren't turrets fall through the check on
            // the next line.
            if (Catalog.IsTurret(p.Type) && Bosses.Instance.IsSilenced(p.Id)) continue;
            if (Catalog.IsTurret(p.Type))
                Fire(p, alive);
        }
        if (Time.time >= _nextSpikeTick)
        {
            // Spikes and burns share this 2 Hz timer, which is why BurnTick deals half the burn
            // rate per tick.
            _nextSpikeTick = Time.time + 0.5f;
            Spikes(alive);
            BurnTick();
        }
        } finally { Firing = false; }
    }

    /// <summary>
    /// The implicit Unity bool on c is false for destroyed objects. Hidden raiders and bosses that
    /// are still entering count as not alive, so nothing targets or damages them.
    /// </summary>
    static bool Alive(Creature c) => c && c._hp.Value > 0 && !Siege.Instance.IsHidden(c) && !Bosses.Entering(c);

    internal static bool IsBoss(Creature c) => Enemies.Instance.TryGet(c, out EnemyTag tag) && EnemyCatalog.IsBoss(tag.Kind);

    /// <summary>Low byte is the shot index; flag bits mark tanks/bosses (0x100),
    /// submerged targets (0x200) and bosses (0x800).</summary>
    static int Who(Creature c, int k)
    {
        // Only the low byte of the shot index is kept, and 0x400 is left free for ChainHarpoon's
        // arc mark. For example, k = 3 on a submerged tank gives 3 | 0x100 | 0x200 = 0x303.
        int kind = k & 0xFF;
        if (!c) return kind;
        if (Enemies.Instance.TryGet(c, out EnemyTag tag))
        {
            if (tag.Kind == EnemyKind.Tank || EnemyCatalog.IsBoss(tag.Kind)) kind |= 0x100;
            if (EnemyCatalog.IsBoss(tag.Kind)) kind |= 0x800;
        }
        // A raider counts as submerged up to 0.3 above the water height at its position.
        if (c.transform.position.y < WaterManager.GetWaterHeight(c.transform.position) + 0.3f) kind |= 0x200;
        return kind;
    }

    /// <summary>
    /// Used where damage is built outside Dmg, for the cannon FX number, burns and spikes. It is 1
    /// when there is no loot instance or no vault.
    /// </summary>
    static float SoulTurretMult => Loot.Instance && Loot.Instance.Vault != null
        ? Loot.Instance.Vault.TurretDamageMult : 1f;

    /// <summary>
    /// Multiplies the base damage by the config, vault and Gunpowder factors, then by crits, shield
    /// facing, tank or boss, water, bubble and net factors. Along the way it records the hit, slows
    /// the raider, may freeze it and ignites it, so every call counts as a hit. For example, base
    /// 10 × 1 × 1.2 vault × 1.25 Gunpowder = 15; a frontal hit on a Shield raider without the AP
    /// legendary cuts that to 3. The result is rounded, with a floor of 1.
    /// </summary>
    int Dmg(int baseDmg, Creature c, Catalog.TurretStats s)
    {
        Stats.TurretHit(c, _owner);
        VaultData v = Loot.Instance ? Loot.Instance.Vault : null;
        float m = baseDmg * DamageMultiplier.Value * (v != null ? v.TurretDamageMult : 1f)
                  * (1f + Perks.Team(Gear.Gunpowder));
        if (v != null && v.CritChance > 0f && Random.value < v.CritChance) m *= 2f;   // banked team crit
        // The Scope legendary rolls on its own, apart from the vault crit, so both can land for 2
        // × 3 = 6 times the damage.
        if (Perks.TeamLegend(Gear.Scope) && Random.value < 0.1f) { m *= 3f; AutoTest.Count("legend_crits", 1); Perks.Proc(Gear.Scope, c.transform.position); }
        // The Frost Core legendary rolls at 6% and only counts and procs when TryFreeze reports a
        // freeze.
        if (Perks.TeamLegend(Gear.FrostCore) && Random.value < 0.06f
            && Siege.Instance.TryFreeze(c)) { AutoTest.Count("legend_freezes", 1); Perks.Proc(Gear.FrostCore, c.transform.position); }
        if (Enemies.Instance.TryGet(c, out EnemyTag shieldTag) && shieldTag.Kind == EnemyKind.Shield)
        {
            // The vector runs from the raider to the firing piece's base, flattened. A frontal hit
            // is within 70° of the raider's facing. A near-zero vector, with the piece on top of
            // the raider, skips the test.
            Vector3 from = _from - c.transform.position; from.y = 0f;
            // Hits from the front are blocked unless AP Rounds is legendary.
            if (from.sqrMagnitude > 0.01f && Vector3.Angle(c.transform.forward, from) < 70f)
            { if (Perks.TeamLegend(Gear.ApRounds)) Perks.Proc(Gear.ApRounds, c.transform.position); else { m *= 0.2f; AutoTest.Count("shield_blocks", 1); } }
        }
        // Tanks take the turret's BossMult directly and bosses take it through Catalog.VsBoss;
        // either factor is then raised by the AP Rounds perk.
        if (Enemies.Instance.TryGet(c, out EnemyTag tag)
            && (tag.Kind == EnemyKind.Tank || EnemyCatalog.IsBoss(tag.Kind)))
            m *= (tag.Kind == EnemyKind.Tank ? s.BossMult : Catalog.VsBoss(s.BossMult))
                 * (1f + Perks.Team(Gear.ApRounds));
        // Both slows are applied on every hit, whatever the damage comes to: first the Frost Core
        // perk's slow for 1.5 s, then the turret's own slow.
        Siege.Instance.Slow(c, Perks.Team(Gear.FrostCore), 1.5f);
        Siege.Instance.Slow(c, s.Slow, s.SlowTime);
        Ignite(c);
        // Submerged targets.
        if (s.WaterMult != 1f && c.transform.position.y < WaterManager.GetWaterHeight(c.transform.position) + 0.3f) m *= s.WaterMult;
        // Player-field synergies: exposed raiders take bonus damage.
        if (Siege.Instance.IsBubbled(c)) m *= 1.5f;
        // The bubble and net bonuses stack, so a raider that is both bubbled and netted takes 1.5
        // × 1.3 = 1.95 times the damage.
        if (Weapons.IsNetted(c)) m *= 1.3f;
        return Mathf.Max(1, Mathf.RoundToInt(m));
    }

    /// <summary>
    /// Returns while the turret is cooling down. Otherwise it derives this shot's stats with the
    /// perk, range and overclock modifiers and picks a target. The cooldown is armed only once a
    /// target is found. It then runs the attack for the piece type and, from level 20, the Overload
    /// pulse.
    /// </summary>
    void Fire(PieceState p, List<Creature> alive)
    {
        if (!Catalog.Shoots(p.Type)) return;
        if (_nextFire.TryGetValue(p.Id, out float t) && Time.time < t) return;
        Catalog.TurretStats s = Catalog.Turret(p.Type, p.Level, p.Branch);
        // For example, a Scope bonus of 0.2 with a local modifier of 1 turns a range of 10 into
        // 12.
        s.Range *= (1f + Perks.Team(Gear.Scope)) * Bosses.RangeAt(p.Pos);   // Scope perk, local range modifier
        if (Time.time < OverclockUntil) s.Interval *= 0.5f;                 // Overclock event
        // The perk value is rounded, so a Tesla Coil value of 1.4 adds one link.
        if (p.Type == PieceType.Tesla) s.Chain += Mathf.RoundToInt(Perks.Team(Gear.TeslaCoil));   // Tesla Coil adds chain links
        _owner = BuildSystem.Instance.OwnerOf(p.Id);   // stamp for kill credit
        _from = p.Pos;
        _piece = p.Id;
        // The muzzle is raised for FX origins; flat distances from it equal flat distances from
        // the piece.
        Vector3 muzzle = p.Pos + Vector3.up * Catalog.MuzzleHeight(p.Type, p.Level);
        Creature target = null;
        float best = float.MaxValue;
        float minDist = s.MinRange * s.MinRange;
        float range2 = s.Range * s.Range;
        // With a range of 10, ordinary raiders must be within 10 m, while bosses count out to 16 m
        // (256 against 100 squared).
        float Limit(Creature it) => IsBoss(it) ? range2 * 2.56f : range2;   // 1.6² for bosses
        bool scramble = Bosses.Instance.IsScrambled(p.Id);
        int seen = 0;                                           // reservoir pick among valids
        foreach (Creature c in alive)
        {
            if (!Alive(c)) continue;
            float d = Flat2(c.transform.position - muzzle);
            // When scrambled, the turret uses reservoir sampling: the k-th valid raider replaces
            // the pick with chance 1/k, so every valid raider is equally likely. With three valid
            // raiders, the third is kept with chance 1/3.
            if (scramble) { if (d < Limit(c) && d >= minDist && Random.Range(0, ++seen) == 0) target = c; continue; }
            // Without scrambling, the turret takes the nearest raider that lies between the
            // minimum range and the limit.
            if (d < Limit(c) && d >= minDist && d < best) { best = d; target = c; }
        }
        // The second pass replaces the nearest pick with the raider that has the highest current
        // HP within the limit; on a tie, the first one found is kept.
        if (p.Type == PieceType.Sniper && !scramble)
        {
            // Snipers take the toughest raider in range.
            int bestHp = -1;
            foreach (Creature c in alive)
                if (Alive(c) && Flat2(c.transform.position - muzzle) < Limit(c) && Flat2(c.transform.position - muzzle) >= minDist && c._hp.Value > bestHp)
                { bestHp = c._hp.Value; target = c; }
        }
        // With no target there is no shot, no cooldown and no Overload pulse.
        if (!target) return;
        // The cooldown uses the interval after the overclock, so it may be halved.
        _nextFire[p.Id] = Time.time + s.Interval;
        Vector3 at = target.transform.position;
        if (AutoTest.Running) AutoTest.Count("shots_" + p.Type, 1);
        switch (p.Type)
        {
            case PieceType.Gun:
            {
                int fired = Dmg(s.Damage, target, s);
                Hit(target, fired);
                Pierce(alive, muzzle, target, s);
                // Coalesced tracer: the volley rides on the first shot that opens the window.
                (float until, int acc) = _tracer.TryGetValue(p.Id, out var tr) ? tr : (0f, 0);
                if (Time.time - until > 0.5f) acc = 0;   // re-arm after fire stops
                acc += fired;
                // Window trace: with no entry, a 0.5 s gap resets the count, a hit of 8 opens the
                // window, the tracer carries 8 and the window runs until now + 0.15. A hit 0.1 s
                // later only adds to the count (8). A hit 0.2 s after the first opens a new tracer
                // that carries 16.
                bool opens = Time.time >= until;
                if (opens) { Fx.Send(FxKind.Tracer, muzzle, at, p.Id, acc, Who(target, 0), Key(p.Type)); (until, acc) = (Time.time + 0.15f, 0); }
                _tracer[p.Id] = (until, acc);
                // Single-target guns get the shared empty list, which is only read here.
                List<Creature> extra = Others(alive, target, muzzle, s, false);   // empty most ticks: no alloc
                if (extra.Count > 0)
                {
                    // Burst damage is rolled now, under the current stamp and modifiers; only the
                    // Hit calls are delayed.
                    var burst = new List<(Creature c, int d)>(extra.Count);
                    foreach (Creature c in extra) burst.Add((c, Dmg(s.Damage, c, s)));
                    // Follow-up tracers are shown only when this shot opened a tracer window, so
                    // they appear together with the main one.
                    StartCoroutine(GunBurst(muzzle, burst, opens, p.Id, Key(p.Type)));
                }
                break;
            }
            case PieceType.Flame:
            {
                // The cone's axis points at the chosen target, flattened.
                Vector3 fwd = (at - muzzle).Flat().normalized;
                List<Creature> close = Living(alive);   // snapshot: Hit() can change the list
                foreach (Creature c in close)
                {
                    Vector3 to = (c.transform.position - muzzle).Flat();
                    // Bosses are reached from further out.
                    float reach = Enemies.Instance.TryGet(c, out EnemyTag tg) && EnemyCatalog.IsBoss(tg.Kind) ? s.Range * 1.6f : s.Range;
                    // The cone value is compared with the flat angle from the axis, so it is a
                    // half-angle in degrees.
                    if (!Alive(c) || to.sqrMagnitude > reach * reach || Vector3.Angle(fwd, to) > s.Cone) continue;
                    Hit(c, Dmg(s.Damage, c, s));
                    // Dmg may already have set an Incendiary burn; SetBurn keeps whichever burn is
                    // stronger.
                    SetBurn(c, s.Burn);
                }
                Done(close);
                // The flame FX is always drawn to full range, whether or not anyone was hit.
                Fx.Send(FxKind.Flame, muzzle, muzzle + fwd * s.Range, p.Id, 0, Who(target, 0), Key(p.Type));
                break;
            }
            case PieceType.Sniper:
            {
                // The sniper fires one heavy shot with optional pierce, then follow-ups 0.13 s
                // apart on the toughest other raiders in range.
                int hit = Dmg(s.Damage, target, s);
                Hit(target, hit);
                Pierce(alive, muzzle, target, s);
                Fx.Send(FxKind.Snipe, muzzle, at, p.Id, hit, Who(target, 0), Key(p.Type));
                List<Creature> extra = Others(alive, target, muzzle, s, true);
                if (extra.Count > 0)
                {
                    var follow = new List<(Creature c, int d)>(extra.Count);
                    foreach (Creature c in extra) follow.Add((c, Dmg(s.Damage, c, s)));
                    StartCoroutine(SniperBurst(muzzle, follow, p.Id, Key(p.Type)));
                }
                break;
            }
            case PieceType.Cannon:
            {
                for (int i = 0; i < s.Shots; i++)
                {
                    Vector3 hit = i == 0 ? at : at + Random.insideUnitSphere.Flat() * 3f;   // burst fans round the first target
                    Splash(alive, hit, s.Splash, s.Damage, s);
                    // Each shell splashes at once; with a Burn stat, a ground fire coroutine
                    // starts with the owner and piece saved now.
                    if (s.Burn > 0f) StartCoroutine(GroundFire(hit, s, _owner, _from, _piece));
                    // The FX number is the base damage scaled only by the config and vault
                    // factors, not the per-target modifiers.
                    Fx.Send(FxKind.Cannonball, muzzle, hit, p.Id, Mathf.RoundToInt(s.Damage * DamageMultiplier.Value * SoulTurretMult), Who(target, i), Key(p.Type));
                }
                break;
            }
            case PieceType.Harpoon:
            {
                Vector3 dir = (at - muzzle).Flat().normalized;
                for (int i = 0; i < s.Shots; i++)
                {
                    // With 3 shots the offsets are −12°, 0° and +12°; with 2 shots they are −6°
                    // and +6°.
                    Vector3 aim = Quaternion.Euler(0f, (i - (s.Shots - 1) * 0.5f) * 12f, 0f) * dir;   // fan each volley
                    Vector3 end = muzzle + aim * s.Range;
                    // Each harpoon line takes a fresh snapshot, so a raider near two lines is hit
                    // by both.
                    List<Creature> h2 = Living(alive);
                    Creature first = null; float bestDot = -1f;
                    foreach (Creature c in h2)
                        if (Alive(c) && DistToSegment(c.transform.position, muzzle, end) < 1f)
                        {
                            Hit(c, Dmg(s.Damage, c, s));
                            float along = Vector3.Dot((c.transform.position - muzzle).Flat(), aim);
                            if (along > bestDot) { bestDot = along; first = c; }
                        }
                    Done(h2);
                    Fx.Send(FxKind.Harpoon, muzzle, end, p.Id, 0, Who(target, i), Key(p.Type));
                    if (s.Chain > 0 && first) ChainHarpoon(alive, first, s, p.Id, Key(p.Type));
                }
                break;
            }
            case PieceType.Mortar:
            {
                for (int i = 0; i < s.Shots; i++)
                {
                    // Extra shells land scattered around the target.
                    Vector3 land = i == 0 ? at : at + Random.insideUnitSphere.Flat() * 2.5f;
                    Fx.Send(FxKind.Mortar, muzzle, land, p.Id, 0, Who(target, i), Key(p.Type));
                    // The shell's FX goes out now, and its damage lands 1.3 s later under the
                    // owner and piece saved here.
                    StartCoroutine(MortarLands(land, s, _owner, _from, _piece));
                }
                break;
            }
            case PieceType.Tesla:
            {
                // Each link hits the current raider, then moves on to the nearest raider not yet
                // hit within 6 m of the point where the link ended. For example, with Chain 3 the
                // turret hits the target, then its nearest neighbour, then that raider's
                // neighbour, and stops early when none is close enough.
                HashSet<Creature> hit = new();
                Creature prev = target;
                Vector3 from = muzzle;
                for (int link = 0; link < s.Chain && prev; link++)
                {
                    hit.Add(prev);
                    int d = Dmg(s.Damage, prev, s);
                    // For example, a wet raider takes 20 × 1.5 = 30.
                    if (Weapons.IsWet(prev)) d = Mathf.RoundToInt(d * 1.5f);   // wet conduction
                    Hit(prev, d);
                    if (s.Splash > 0f) ArcBlast(alive, prev, s, p.Id, link == 0);   // blast shown on the first link only
                    if (Perks.TeamLegend(Gear.TeslaCoil))   // Tesla Coil legendary: brief stall on every hit
                    { Siege.Instance.Slow(prev, 1f, 0.35f); Perks.Proc(Gear.TeslaCoil, prev.transform.position); }
                    Vector3 end = prev.transform.position + Vector3.up * 0.4f;
                    Fx.Send(FxKind.Zap, from, end, p.Id, d, Who(prev, link), Key(p.Type));
                    from = end;   // next hop starts from the creature it just struck
                    Creature next = null;
                    float r2 = 36f;   // 6m to the next link
                    foreach (Creature c in alive)
                        if (Alive(c) && !hit.Contains(c))
                        {
                            // The next link is measured in 3D from 0.4 m above the last raider,
                            // unlike the flat turret range.
                            float space = (c.transform.position - from).sqrMagnitude;
                            if (space < r2) { r2 = space; next = c; }
                        }
                    prev = next;
                }
                break;
            }
        }

        // Overload is tracked per piece and only runs after a shot with a target, so the first
        // pulse fires on the first shot at level 20.
        if (p.Level >= 20 && (!_nova.TryGetValue(p.Id, out float nt) || Time.time >= nt))   // Overload — every 4.5 s
        { _nova[p.Id] = Time.time + 4.5f; Nova(p, s, muzzle, alive); }
    }

    /// <summary>Overload pulse: every raider within the nova radius takes 1.6× damage.</summary>
    void Nova(PieceState p, Catalog.TurretStats s, Vector3 muzzle, List<Creature> alive)
    {
        // The pulse is centred 0.6 m above the piece, and its radius comes from the modified
        // range. With damage 10, each raider in range takes Dmg on a base of 16. The raider list
        // is copied first because Hit runs inside the loop.
        Vector3 at = p.Pos + Vector3.up * 0.6f;
        float r = Catalog.NovaRadius(s.Range);
        foreach (Creature c in alive.Where(c => Alive(c) && (c.transform.position - at).Flat().sqrMagnitude <= r * r).ToList())
        {
            if (!Alive(c)) continue;
            Hit(c, Dmg(Mathf.RoundToInt(s.Damage * 1.6f), c, s));
            Fx.Send(FxKind.Blast, c.transform.position + Vector3.up * 0.3f, c.transform.position, p.Id, 0, 0, "nova");
        }
        // The ring's FX value is the radius in centimetres, so 7.5 m is sent as 750.
        Fx.Send(FxKind.Blast, at, at, p.Id, Mathf.RoundToInt(r * 100f), 0, "nova");   // expanding ring
        AutoTest.Count("turret_nova", 1);
    }

    /// <summary>Follow-up hits on extra targets, spaced out in time.</summary>
    IEnumerator GunBurst(Vector3 muzzle, List<(Creature c, int d)> shots, bool show, int pieceId, string key)
    {
        // Each follow-up waits 35 ms before it lands, so with three extra targets the last hit
        // lands about 105 ms later. Raiders that have died or are hidden by then are skipped. The
        // shot index i + 1 marks each follow-up's FX.
        for (int i = 0; i < shots.Count; i++)
        {
            (Creature c, int dmg) = shots[i];
            yield return new WaitForSeconds(0.035f);
            if (!Alive(c) || c._hp.Value <= 0) continue;
            Hit(c, dmg);
            if (show) Fx.Send(FxKind.Tracer, muzzle, c.transform.position, pieceId, 0, Who(c, i + 1), key);
        }
    }

    /// <summary>
    /// Same as GunBurst, but with 0.13 s spacing, and each follow-up always sends its own snipe FX
    /// with its damage.
    /// </summary>
    IEnumerator SniperBurst(Vector3 muzzle, List<(Creature c, int d)> shots, int pieceId, string key)
    {
        for (int i = 0; i < shots.Count; i++)
        {
            (Creature c, int dmg) = shots[i];
            yield return new WaitForSeconds(0.13f);
            if (!Alive(c) || c._hp.Value <= 0) continue;
            Hit(c, dmg);
            Fx.Send(FxKind.Snipe, muzzle, c.transform.position, pieceId, dmg, Who(c, i + 1), key);
        }
    }

    /// <summary>Extra targets beyond the first, or none when the turret hits a single target.</summary>
    List<Creature> Others(List<Creature> alive, Creature first, Vector3 muzzle, Catalog.TurretStats s, bool toughest)
    {
        if (s.Targets <= 1) return NoOthers;
        return OthersInRange(alive, first, muzzle, s, toughest);
    }

    /// <summary>
    /// Sorting by the bool puts raiders within 35° of the aim line first, then orders them by
    /// highest HP or by nearest, and takes Targets − 1 of them. For example, with Targets = 3, two
    /// raiders close to the aim line beat a nearer raider off to the side.
    /// </summary>
    List<Creature> OthersInRange(List<Creature> alive, Creature first, Vector3 muzzle, Catalog.TurretStats s, bool toughest)
    {
        Vector3 aim = (first.transform.position - muzzle).Flat();
        // Targets near the aim line first, then toughest (sniper) or closest (gun).
        IOrderedEnumerable<Creature> picks = alive
            .Where(c => c != first && Alive(c) && Flat2(c.transform.position - muzzle) < s.Range * s.Range && Flat2(c.transform.position - muzzle) >= s.MinRange * s.MinRange)
            .OrderBy(c => Vector3.Angle(aim, (c.transform.position - muzzle).Flat()) > 35f);
        picks = toughest ? picks.ThenByDescending(c => c._hp.Value) : picks.ThenBy(c => Flat2(c.transform.position - muzzle));
        var pile = new List<Creature>(s.Targets - 1);
        foreach (Creature c in picks)
        {
            if (pile.Count >= s.Targets - 1) break;             // baseline shot already hit `first`
            pile.Add(c);
        }
        return pile;
    }

    /// <summary>
    /// Squared horizontal distance, ignoring height.
    /// </summary>
    static float Flat2(Vector3 v) => v.x * v.x + v.z * v.z;

    /// <summary>
    /// Splash uses 3D distance, and every raider inside the radius gets its own Dmg roll.
    /// </summary>
    void Splash(List<Creature> alive, Vector3 at, float radius, int dmg, Catalog.TurretStats s)
    {
        float r2 = radius * radius;
        List<Creature> close = Living(alive);
        foreach (Creature c in close)
            if (Alive(c) && (c.transform.position - at).sqrMagnitude <= r2)
                Hit(c, Dmg(dmg, c, s));
        Done(close);
    }

    /// <summary>
    /// Each call pops a separate list, so nested uses such as a Tesla link's Splash don't share a
    /// buffer. Every use should end with Done so the list goes back to the pool.
    /// </summary>
    List<Creature> Living(List<Creature> alive)   // copies: Hit() can change membership mid-iteration
    {
        var l = _spareLists.Count > 0 ? _spareLists.Pop() : new List<Creature>();
        foreach (Creature c in alive) if (Alive(c)) l.Add(c);
        return l;
    }
    /// <summary>
    /// The list is cleared before it is pooled, so the next Living starts empty.
    /// </summary>
    void Done(List<Creature> l) { l.Clear(); _spareLists.Push(l); }
    static string Key(PieceType t) =>
        KeyNames.TryGetValue(t, out string s) ? s : KeyNames[t] = t.ToString();   // cached: no per-shot Enum.ToString()

    /// <summary>
    /// The team's Incendiary value becomes the burn damage per second. The spread flag stops a
    /// spread burn from spreading again.
    /// </summary>
    void Ignite(Creature c, bool spread = true)
    {
        float b = Perks.Team(Gear.Incendiary);
        if (b <= 0f || !Alive(c)) return;
        SetBurn(c, b);
        if (spread && Perks.TeamLegend(Gear.Incendiary)) Spread(c);
    }

    /// <summary>Incendiary legendary: the fire spreads to one nearby raider.</summary>
    void Spread(Creature c)
    {
        // The spread picks the first raider in list order within 2.5 m (6.25 squared) that isn't
        // already burning.
        Creature other = FortressPlugin.Alive
            .Where(x => x != c && Alive(x) && !_burning.ContainsKey(x) && (x.transform.position - c.transform.position).sqrMagnitude < 6.25f).FirstOrDefault();
        if (other) { Ignite(other, false); Perks.Proc(Gear.Incendiary, other.transform.position); }   // one hop only
    }

    /// <summary>
    /// A current burn is kept only if it is stronger and still running; otherwise the burn resets
    /// to 3 s under the current stamp. For example, while a 5 dps burn runs, a new 3 dps burn is
    /// ignored, but a new 5 dps burn refreshes it and moves the credit to the piece now firing.
    /// </summary>
    void SetBurn(Creature c, float dps)
    {
        if (dps <= 0f || !Alive(c)) return;
        if (_burning.TryGetValue(c, out var cur) && cur.dps > dps && cur.until > Time.time) return;
        _burning[c] = (dps, Time.time + 3f, _owner, _piece);
    }

    /// <summary>
    /// Counts burn ticks; its parity decides which ticks draw FX.
    /// </summary>
    int _burnTicks;
    float _nextMend;
    bool _bursting;   // Powder Burst recursion guard
    /// <summary>
    /// Holds the ids reached by an Overheal mender in this pulse and is rebuilt on every Mend call.
    /// </summary>
    readonly HashSet<int> _guarded = new();
    /// <summary>
    /// Scratch list of shares passed to Catalog.MendStack.
    /// </summary>
    readonly List<float> _stack = new();

    /// <summary>
    /// Runs once a second. Each mender that isn't silenced records a share for every other piece
    /// within its flat range, and for the core. The shares for each target are combined by
    /// Catalog.MendStack and applied once, and FX credit goes only to menders whose target was
    /// actually repaired.
    /// </summary>
    void Mend()
    {
        List<PieceState> menders = BuildSystem.Instance.ServerPieces.Where(x => x.Type == PieceType.Mender && !Bosses.Instance.IsSilenced(x.Id)).ToList();
        List<PieceState> all = BuildSystem.Instance.ServerPieces.ToList();
        var reached = new Dictionary<int, List<(float share, int by, bool surge)>>();   // key 0 = core
        void Reach(int id, float share, int by, bool surge)
        {
            if (!reached.TryGetValue(id, out var l)) reached[id] = l = new();
            l.Add((surge ? share * 2f : share, by, surge));   // Surge doubles the share for badly damaged targets
        }
        _guarded.Clear();
        Vector3 core = Siege.Instance.CorePos;
        // For example, with a core maximum of 1000, Surge applies to the core below 300.
        bool corePanic = Siege.Instance.CoreHp < Siege.Instance.CoreMax * 0.3f;
        foreach (PieceState m in menders)
        {
            Catalog.TurretStats s = Catalog.Turret(m.Type, m.Level, m.Branch);
            // For example, Heal 6 every 2 s gives 3; since Mend runs once a second, each pulse
            // applies one second's worth.
            float rate = s.Heal / s.Interval;   // hull-equivalent per second
            float r2 = s.Range * s.Range;
            foreach (PieceState target in all)
            {
                // A mender never mends itself, but it does mend other menders.
                if (target.Id == m.Id) continue;
                if ((target.Pos - m.Pos).Flat().sqrMagnitude > r2) continue;
                Reach(target.Id, rate, m.Id, s.Surge && target.Hp < target.MaxHp * 0.3f);
                if (s.Overheal) _guarded.Add(target.Id);
                // Cleanse frees a turret that has been silenced for at least 1 s, unless it was
                // released in the last 10 s.
                if (s.Cleanse && Catalog.IsTurret(target.Type) && Bosses.Instance.SilencedFor(target.Id) >= 1f
                    && Time.time >= Bosses.Instance.FreedAt(target.Id) + 10f)   // 10s after the last release
                {
                    Bosses.Instance.Free(target.Id);
                    Fx.Send(FxKind.Mend, Muzzle(m), target.Pos + Vector3.up * 0.6f, m.Id, 0, target.Id, "free");
                    AutoTest.Count("cleansed", 1);
                }
            }
            // The core uses the same range check, with the share scaled by the mender's CoreMend.
            if ((core - m.Pos).Flat().sqrMagnitude <= r2) Reach(0, rate * s.CoreMend, m.Id, s.Surge && corePanic);
        }
        BuildSystem.Instance.ServerFadeGuards(_guarded);   // out of range or stopped → guard drains again
        // Each mender's icons fly to the sink of the piece it helped.
        var healed = new Dictionary<int, List<(Vector3 sink, int from, bool surge)>>();
        foreach (var (id, bids) in reached)
        {
            _stack.Clear();
            foreach ((float sh, int _, bool _) in bids) _stack.Add(sh);
            float stacked = Catalog.MendStack(_stack);
            // Core FX aim 2 m above the core; ServerMend supplies the sink for pieces.
            Vector3 sink = core + Vector3.up * 2f;
            // Core healing counts as applied when ServerHealCore returns more than zero.
            bool applied = id == 0 ? Siege.Instance.ServerHealCore(stacked) > 0
                                   : BuildSystem.Instance.ServerMend(id, stacked, _guarded.Contains(id), out sink);
            if (!applied) continue;
            // Every mender that contributed a share gets an FX entry for this target.
            foreach ((float _, int from, bool surge) in bids) { if (!healed.TryGetValue(from, out var l)) healed[from] = l = new(); l.Add((sink, id, surge)); }
        }
        foreach (PieceState m in menders)   // FX only: the repair HP already landed above
            if (healed.TryGetValue(m.Id, out var who))
            {
                AutoTest.Count("mended", 1);
                // Icons per mender are capped.
                foreach ((Vector3 sink, int helpedId, bool surge) in who.Take(MendShown))
                    Fx.Send(FxKind.Mend, Muzzle(m), sink + Vector3.up * 0.6f, m.Id, 0, helpedId, surge ? "surge" : null);
            }
    }

    static Vector3 Muzzle(PieceState m) => m.Pos + Vector3.up * Catalog.MuzzleHeight(m.Type, m.Level);   // rises with the level

    const int MendShown = 10;   // icons per mender per pulse

    /// <summary>Best shield fraction of any bubble covering a point.</summary>
    public static float ShieldAt(Vector3 pos) => ShieldAt(pos, out _);

    /// <summary>
    /// Returns the highest Shield value among the bubbles whose 3D range covers the point, with the
    /// first one found winning a tie. With no bubble in range it returns 0 and a default tower.
    /// </summary>
    public static float ShieldAt(Vector3 pos, out PieceState tower)
    {
        float best = 0f; tower = default;
        foreach (PieceState p in BuildSystem.Instance.ServerPieces)
        {
            if (p.Type != PieceType.Bubble) continue;
            Catalog.TurretStats s = Catalog.Turret(p.Type, p.Level, p.Branch);
            if ((p.Pos - pos).sqrMagnitude <= s.Range * s.Range && s.Shield > best) { best = s.Shield; tower = p; }
        }
        return best;
    }

    /// <summary>Strongest shield covering a point, reduced.</summary>
    public static int Shielded(Vector3 pos, int dmg)
    {
        // For example, 20 damage under a 0.4 shield becomes 12, with 8 absorbed; the result never
        // drops below 1.
        int reduced = Mathf.Max(1, Mathf.RoundToInt(dmg * (1f - ShieldAt(pos, out PieceState tower))));
        // FX are sent only when something was absorbed, at most once per 0.5 s for each bubble.
        if (dmg - reduced > 0 && (!ShieldShown.TryGetValue(tower.Id, out float t) || Time.time >= t))
        { ShieldShown[tower.Id] = Time.time + 0.5f; Fx.Send(FxKind.Shield, tower.Pos, pos + Vector3.up, tower.Id, dmg - reduced); }
        return reduced;
    }

    /// <summary>
    /// Maps a bubble id to the time its next shield FX is allowed.
    /// </summary>
    static readonly Dictionary<int, float> ShieldShown = new();

    void Hit(Creature c, int dmg)
    {
        c.ServerChangeHp(dmg);
        // Gunpowder legendary: a kill bursts onto nearby raiders; _bursting stops chains.
        if (c._hp.Value > 0 || _bursting || !Perks.TeamLegend(Gear.Gunpowder)) return;
        Burst(c, dmg);
    }

    /// <summary>
    /// Deals 30% of the killing hit to every raider within 2.5 m, with a floor of 1, so a killing
    /// hit of 40 deals 12. The raider list is copied before any damage.
    /// </summary>
    void Burst(Creature c, int dmg)
    {
        _bursting = true;
        Vector3 at = c.transform.position;
        foreach (Creature m in FortressPlugin.Alive.Where(x => x != c && Alive(x) && (x.transform.position - at).sqrMagnitude < 6.25f).ToList())
            m.ServerChangeHp(Mathf.Max(1, Mathf.RoundToInt(dmg * 0.3f)));   // 30% of the killing hit
        Fx.Send(FxKind.Blast, at, at, 0, 0, 0, null);
        Perks.Proc(Gear.Gunpowder, at);
        AutoTest.Count("legend_bursts", 1);
        _bursting = false;
    }

    /// <summary>
    /// Every half second, burns on dead raiders and expired burns are removed; each remaining burn
    /// deals half its rate, credited to its stored owner. For example, a burn of 8 dps with both
    /// multipliers at 1 deals 4 per tick. The loop runs over a copy so entries can be removed
    /// inside it.
    /// </summary>
    void BurnTick()
    {
        bool draw = (++_burnTicks & 1) == 0;   // FX at half rate; damage runs at 2 Hz
        foreach (var kv in _burning.ToList())
        {
            Creature c = kv.Key;
            if (!Alive(c) || Time.time > kv.Value.until) { _burning.Remove(c); continue; }
            Stats.TurretHit(c, kv.Value.owner);
            Hit(c, Mathf.Max(1, Mathf.RoundToInt(kv.Value.dps * 0.5f * DamageMultiplier.Value * SoulTurretMult)));
            if (draw) Fx.Send(FxKind.Burn, c.transform.position, c.transform.position, kv.Value.piece, 0, Who(c, 0), "burn");
            AutoTest.Count("burn_ticks", 1);
        }
    }

    /// <summary>
    /// Waits out the shell's flight and stops if the siege has ended. It then stamps the firing
    /// piece again, splashes, and runs any ground fire inline.
    /// </summary>
    IEnumerator MortarLands(Vector3 at, Catalog.TurretStats s, int owner, Vector3 from, int piece)
    {
        yield return new WaitForSeconds(1.3f);            // projectile flight: marker on ground, then impact
        if (!Siege.Instance.ServerActive) yield break;
        _owner = owner; _from = from; _piece = piece;     // restore the firing piece for kill credit
        Splash(FortressPlugin.Alive, at, s.Splash, s.Damage, s);
        if (s.Burn > 0f) yield return GroundFire(at, s, owner, from, piece);
    }

    /// <summary>
    /// Burns for 4 s as 8 pulses 0.5 s apart. Each pulse stamps the firing piece again, because
    /// other turrets fire in between. For example, with Burn 10 and Splash 3, each pulse deals Dmg
    /// on a base of 5 within 2.4 m.
    /// </summary>
    IEnumerator GroundFire(Vector3 at, Catalog.TurretStats s, int owner, Vector3 from, int piece)
    {
        float t = 0f;
        while (t < 4f && Siege.Instance.ServerActive)     // leftover fire — gone when the run ends
        {
            Fx.Send(FxKind.Burn, at, at, piece, 0, 0, "ground");
            _owner = owner; _from = from; _piece = piece;
            Splash(FortressPlugin.Alive, at, s.Splash * 0.8f, Mathf.RoundToInt(s.Burn * 0.5f), s);
            yield return new WaitForSeconds(0.5f);
            t += 0.5f;
        }
    }

    float _nextSpikeTick;

    /// <summary>
    /// Each spike piece hits raiders inside a square footprint from 0.6 m below to 2.5 m above the
    /// piece. The half-width is 1.5 m at scale 1 and 1.5 + 0.45 × 2 = 2.4 m at scale 3; scales
    /// below 1 count as 1. Damage is applied directly, without Dmg's perks or Hit's Gunpowder
    /// burst.
    /// </summary>
    void Spikes(List<Creature> alive)
    {
        // Hit box half-extent grows with the raider's size.
        foreach (PieceState p in BuildSystem.Instance.ServerPieces)
        {
            if (p.Type != PieceType.Spikes) continue;
            foreach (Creature c in alive)
            {
                if (!Alive(c)) continue;
                float sc = 1f;
                if (Enemies.Instance.TryGet(c, out EnemyTag st))
                {
                    if (EnemyCatalog.BodyOf(st.Kind) == EnemyCatalog.Body.Sky) continue;   // fliers are too high to hit
                    sc = Enemies.StatsOf(st).Scale;
                }
                float r = 1.5f + 0.45f * (Mathf.Max(1f, sc) - 1f);
                Vector3 d = c.transform.position - p.Pos;
                if (Mathf.Abs(d.x) <= r && Mathf.Abs(d.z) <= r && d.y > -0.6f && d.y < 2.5f)
                {
                    Stats.TurretHit(c, BuildSystem.Instance.OwnerOf(p.Id));
                    int dmg = Mathf.RoundToInt(Catalog.SpikeDamage(p.Level) * DamageMultiplier.Value * SoulTurretMult);
                    c.ServerChangeHp(dmg);
                    Siege.Instance.Slow(c, 0.45f, 0.9f);
                    Fx.Send(FxKind.WeaponHit, c.transform.position, c.transform.position, 0, dmg);
                    AutoTest.Count("spike_hits", 1);
                }
            }
        }
    }

    /// <summary>
    /// Only when the Pierce stat is set: every raider other than the first that lies within 1 m of
    /// the flat line out to full range takes its own hit.
    /// </summary>
    void Pierce(List<Creature> alive, Vector3 muzzle, Creature first, Catalog.TurretStats s)
    {
        if (!s.Pierce) return;
        Vector3 dir = (first.transform.position - muzzle).Flat().normalized;
        Vector3 end = muzzle + dir * s.Range;
        List<Creature> close = Living(alive);
        foreach (Creature c in close)
            if (c != first && Alive(c) && DistToSegment(c.transform.position, muzzle, end) < 1f)
                Hit(c, Dmg(s.Damage, c, s));
        Done(close);
    }

    /// <summary>
    /// Starting at the farthest raider the harpoon struck, each link jumps to the nearest raider
    /// not yet hit within 6 m (3D), for at most Chain links, and stops when none is near.
    /// </summary>
    void ChainHarpoon(List<Creature> alive, Creature from, Catalog.TurretStats s, int pieceId, string key)
    {
        var done = new HashSet<Creature> { from };
        for (int link = 0; link < s.Chain && from; link++)
        {
            Creature next = null; float best = 36f;       // 6m to the next victim
            foreach (Creature c in alive)
                if (Alive(c) && !done.Contains(c))
                {
                    float space = (c.transform.position - from.transform.position).sqrMagnitude;
                    if (space < best) { best = space; next = c; }
                }
            if (!next) break;
            Fx.Send(FxKind.Harpoon, from.transform.position + Vector3.up * 0.5f,
                next.transform.position + Vector3.up * 0.5f, pieceId, 0, Who(next, link + 1) | 0x400, key);  // arc bit
            Hit(next, Dmg(s.Damage, next, s));
            done.Add(next);
            from = next;
        }
    }

    /// <summary>
    /// The blast deals half damage around the struck raider, and that raider is inside its own
    /// blast, so it takes this hit as well.
    /// </summary>
    void ArcBlast(List<Creature> alive, Creature at, Catalog.TurretStats s, int pieceId, bool show)
    {
        Vector3 p = at.transform.position;
        Splash(alive, p, s.Splash, Mathf.RoundToInt(s.Damage * 0.5f), s);
        if (show) Fx.Send(FxKind.Blast, p, p, pieceId, Mathf.RoundToInt(s.Splash * 100f), 0, "arcblast");
        AutoTest.Count("arc_blasts", 1);
    }

    /// <summary>
    /// Projects p onto the flat segment, clamped to its ends. The minimum divisor guards against a
    /// zero-length segment. For example, with a = (0,0,0), b = (10,0,0) and p = (4,5,3), t = 0.4
    /// and the distance is 3.
    /// </summary>
    static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = (b - a).Flat(), ap = (p - a).Flat();   // flat distance, height ignored
        float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
        return (ap - ab * t).magnitude;
    }
}
