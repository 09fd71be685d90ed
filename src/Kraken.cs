/*
 * Drives a boss that sits in the water off one of three wall gaps. Entrance raises it at the gap
 * nearest Home. After that, each Act call moves it to another gap on every third call, runs one
 * weighted attack and ends with a Prowl of Breath seconds. SeaSpot, Move and Interrupted all read
 * _gap, so Move updates it before placing the body at the new gap. Attacks that find no turret or
 * player within 26 m fall back to Sweep. Phase2 widens the sweep, doubles the grab count and gives
 * the whirlpool and two-arm attacks a weight.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// The Kraken. Surfaces in the water off one of three gaps and moves
    /// between them. He sweeps the shallows, reaches for turrets and players,
    /// spreads ink that silences turrets and, in phase 2, stirs up a whirlpool.
    /// </summary>
    internal class Kraken : BossBrain
    {
        /// <summary>
        /// Gap index 0 to 2. Move is always called with (_gap + 1 or 2) % 3, so he never resurfaces
        /// at the gap he left.
        /// </summary>
        private int _gap;
        /// <summary>
        /// Counts Act calls. It is pre-incremented, so the first Move happens on the third call.
        /// </summary>
        private int _moves;
        /// <summary>
        /// Counter for player squeezes. TwoArm uses its negated pre-incremented value as the cue
        /// key, giving -1, -2 and so on.
        /// </summary>
        private int _grip;
        /// <summary>
        /// True from the start of a Move until he has risen at the new gap.
        /// </summary>
        private bool _moving;

        /// <summary>
        /// Point 31 m out from Center along the gap's direction, at the water height there minus
        /// Height * Over plus Foot. The same gap always yields the same spot.
        /// </summary>
        Vector3 SeaSpot(int gap)
        {
            var p = Center + GapDir(gap) * 31f;
            p.y = WaterManager.GetWaterHeight(p) - Height * Over + Foot;
            return p;
        }

        /// <summary>
        /// Sends the rise cue and waits half a second. It then eases from the current position to
        /// the sea spot over 1.3 s with SmoothStep. The final Put places him exactly even if death
        /// or frame timing cut the loop short.
        /// </summary>
        protected override IEnumerator Entrance(float seconds)
        {
            _gap = NearestGap(Home);
            var from = SeaSpot(_gap);
            Send("kraken.rise", from, from, 1600, 0);
            yield return 0.5f;
            var b = Pos;
            for (float t = 0; t < 1.3f && Alive; t += Time.deltaTime)
            {
                Put(Vector3.Lerp(b, from, Mathf.SmoothStep(0, 1, t / 1.3f)), Facing(Center - from));
                yield return null;
            }
            Put(from, Facing(Center - from));
        }

        protected override IEnumerator Act()
        {
            // Adding 1 or 2 modulo 3 always picks a different gap; for example, from gap 2, adding
            // 2 gives gap 1.
            if (++_moves % 3 == 0) yield return Move((_gap + (Random.value < 0.5f ? 1 : 2)) % 3);
            // Weights for sweep, grab, ink, whirl and two-arm. The last two are 0 outside Phase2.
            switch (Pick(4, 3, 3, Phase2 ? 2.5f : 0, Phase2 ? 2.5f : 0))
            {
                case 0: yield return Sweep(); break;
                case 1: yield return Grab(Phase2 ? 2 : 1); break;
                case 2: yield return Ink(); break;
                case 3: yield return Whirl(); break;
                default: yield return TwoArm(); break;
            }
            yield return Prowl(Breath);
        }

        protected override IEnumerator NewMove() => TwoArm();

        // He sways side to side and bobs while turning to face the centre.
        protected override IEnumerator Prowl(float seconds)
        {
            // _sway flips sign on every call, so successive prowls swing to opposite sides. The
            // 1.6 m amplitude shrinks for prowls under 2.5 s; for example, a 1.25 s prowl sways
            // 0.8 m.
            var a = Pos;
            var side = Vector3.Cross(Vector3.up, (Center - a).Flat().normalized) * ((_sway = -_sway) * 1.6f
                * Mathf.Min(1f, seconds / 2.5f));
            for (float t = 0; t < seconds && Alive; t += Time.deltaTime)
            {
                var c = t / seconds;
                // arc rises from 0 to 1 and back, so both the sway and the bob start and end at
                // the anchor a, while the sway term itself runs one full sine cycle.
                var arc = Mathf.Sin(Mathf.PI * c);
                var pos = a + side * (Mathf.Sin(Mathf.PI * 2 * c) * arc)
                    + Vector3.up * (0.35f * arc * Mathf.Sin(t * 2.6f));
                // The Slerp factor 1 - exp(-5 dt) turns him toward the centre at a rate that does
                // not depend on frame rate.
                Put(pos, Quaternion.Slerp(T.rotation, Facing(Center - pos),
                    1 - Mathf.Exp(-5 * Time.deltaTime)));
                yield return null;
            }
            // Snaps him back to his starting pose so the next attack begins from his sea spot.
            if (Alive) Put(a, Facing(Center - a));
        }

        // He swims under, surfaces on another gap.
        IEnumerator Move(int gap)
        {
            _moving = true;
            var from = Pos;
            var down = Pos + Vector3.down * (Height + 2);       // under the map
            Send("kraken.dive", from, from, 0, 0);
            // The k * k easing makes the dive start slowly and speed up.
            for (float t = 0; t < 0.8f && Alive; t += Time.deltaTime)
            {
                var k = t / 0.8f;
                Put(Vector3.Lerp(from, down, k * k));
                yield return null;
            }
            // The body is hidden before it jumps to the other gap, and Interrupted checks this
            // hidden flag to restore him.
            Siege.Instance.Hide(Body, true);
            // _gap changes before the body moves, so an interruption from here on restores him at
            // the destination gap.
            _gap = gap;
            var to = SeaSpot(gap);
            var under = to + Vector3.down * (Height + 2);
            Put(under, Facing(Center - to));
            // He waits 1 s underwater, sends the rise cue, unhides 0.4 s later and then eases up
            // over 0.9 s.
            yield return 1f;
            Send("kraken.rise", to, to, 900, 0);
            yield return 0.4f;
            Siege.Instance.Hide(Body, false);
            for (float t = 0; t < 0.9f && Alive; t += Time.deltaTime)
            {
                Put(Vector3.Lerp(under, to, Mathf.SmoothStep(0, 1, t / 0.9f)));
                yield return null;
            }
            _moving = false;
            AutoTest.Count("kraken_moved");
        }

        /// <summary>
        /// If an attack is cut off while he is mid-Move, this unhides him and places him at
        /// the sea spot of the current _gap.
        /// </summary>
        protected override void Interrupted()
        {
            base.Interrupted();
            if (!_moving && !Siege.Instance.IsHidden(Body)) return;
            _moving = false;
            Siege.Instance.Hide(Body, false);
            Put(SeaSpot(_gap));
        }

        // The water surface under him.
        Vector3 Shore => new Vector3(Pos.x, WaterManager.GetWaterHeight(Pos), Pos.z);

        // Tentacles sweeping a cone toward the centre.
        IEnumerator Sweep()
        {
            // au is the flat unit direction toward Center. The cone starts at the water point
            // under him and reaches 21 m.
            var au = (Center - Pos).Flat().normalized;
            var o = Shore;
            const float len = 21f;
            // The half value (38, or 50 in Phase2) goes unrounded to Cone and rounded to the
            // warning and the sweep cue.
            var half = Phase2 ? 50f : 38f;
            Shout("krakenSweep", false);
            Send("kraken.tentacles", o, o + au * len, 1400, Phase2 ? 5 : 3);
            // The same rear handle is passed to Coil during the warning, called with (-0.3, 1) at
            // the strike and handed to Recoil, so wind-up, strike and recovery share one pose.
            var rear = Lean(Center, 14f, 0.8f, 1.2f);
            yield return Warn("cone", o, o + au * len, 0, 1.4f, true, 0.5f, Mathf.RoundToInt(half),
                Coil(rear, 1.4f, 0.12f));
            rear(-0.3f, 1);
            // Damage lands only after the 1.4 s warning, using the o and au captured before it.
            Hit(Cone(o, au, len, half), 95, 30, 45, o, 12);
            Send("kraken.sweep", o, o + au * len, 0, Mathf.RoundToInt(half));
            AutoTest.Count("kraken_sweep");
            yield return Recoil(rear, 0.6f, 0.1f);
        }

        // Reaches for the nearest turrets and takes them.
        IEnumerator Grab(int n)
        {
            // Keeps up to n turrets within 26 m on the flat, nearest first. The range check
            // ignores height, but the ordering uses full 3D distance.
            var grabs = Pieces.Where(p => Catalog.IsTurret(p.Type) && (p.Pos - Pos).Flat().magnitude < 26f)
                              .OrderBy(p => (p.Pos - Pos).sqrMagnitude).Take(n).ToList();
            if (grabs.Count == 0) { yield return Sweep(); yield break; }   // nothing to take
            Shout("krakenGrab", true);
            var o = Shore;
            foreach (var g in grabs) Send("kraken.reach", g.Pos, o, 2000, g.Id);
            // Only the first target gets the blocking Warn. The others get WarnOnly circles of the
            // same 2.2 m radius.
            foreach (var g in grabs.Skip(1)) WarnOnly("circle", g.Pos, g.Pos, 2.2f, 2, 0);
            var haul = Lean(grabs[0].Pos, 10, 0.5f, 1f);
            yield return Warn("circle", grabs[0].Pos, grabs[0].Pos, 2.2f, 2, true, 0.6f, 0, Coil(haul, 2f, 0.12f));
            haul(-0.3f, 1);
            // Piece ids are snapshotted after the windup, so a target destroyed during the warning
            // is skipped instead of being passed to ServerTakePiece.
            var have = new System.Collections.Generic.HashSet<int>(
                BossBrain.Pieces.Select(p => p.Id));
            foreach (var g in grabs)
            {
                if (!have.Contains(g.Id)) continue;             // destroyed during the windup
                Send("kraken.grab", g.Pos, o, 0, g.Id);
                BuildSystem.Instance.ServerTakePiece(g.Id);
                AutoTest.Count("kraken_grab");
            }
            yield return Recoil(haul, 0.8f, 0.1f);
        }

        // An ink cloud between him and the centre: turrets inside are silenced
        // for six seconds and the cloud stays as a hazard.
        IEnumerator Ink()
        {
            // The cloud centre sits 14 m from him toward Center, at ground height. Its radius
            // grows by 0.1 m per Tier; for example, Tier 10 gives 8 m.
            var at = Pos + (Center - Pos).Flat().normalized * 14f;
            at.y = GroundY(at);
            var r = 7f + Tier * 0.1f;
            var o = Shore;
            yield return Warn("circle", at, at, r, 1, false, 0.5f, 0, Coil(Lean(at, 10, 0.5f, 0.6f), 1f, 0.12f));
            // The radius is sent in hundredths, so 8 m goes out as 800.
            Send("kraken.ink", at, o, 6000, Mathf.RoundToInt(r * 100));
            // Only turrets standing inside the radius when the cloud lands are silenced; the
            // Hazard stays behind afterwards.
            foreach (var p in Pieces.Where(p => Catalog.IsTurret(p.Type) && (p.Pos - at).Flat().magnitude <= r).ToList())
                Bosses.Instance.Silence(p.Id, 6);
            Hazard(at, r, 6, Scaled(2), 0);
            Shout("krakenInk", false);
            AutoTest.Count("kraken_ink");
        }

        // A whirlpool off the shore for seven seconds: players close to its
        // middle are hurt, the rest within reach are pulled toward it.
        IEnumerator Whirl()
        {
            // The whirlpool sits 5 m from the water point under him toward Center, at water height
            // there.
            var at = Shore + (Center - Pos).Flat().normalized * 5f;
            at.y = WaterManager.GetWaterHeight(at);
            Shout("krakenWhirl", false);
            Send("kraken.whirl", at, at, 7000, 1500);
            // Ticks every 0.5 s for 7 s, which makes fourteen ticks if he stays alive.
            for (float t = 0; t < 7f && Alive; t += 0.5f)
            {
                foreach (var pl in Targets.ToList())
                {
                    var d = (at - pl.Transform.position).Flat();
                    if (d.magnitude > 16f) continue;
                    // Within 4 m on the flat, a player takes Scaled(6) damage capped at 80 with an
                    // upward push. From 4 to 16 m, the player takes 1 damage with a push of 7
                    // toward the whirlpool plus 1 up. Beyond 16 m nothing happens.
                    if (d.magnitude < 4f) Siege.HurtPlayer(pl, Mathf.Min(80, Scaled(6f)), Vector3.up * 4f);
                    else Siege.HurtPlayer(pl, 1, d.normalized * 7f + Vector3.up);
                }
                yield return 0.5f;
            }
            AutoTest.Count("kraken_whirl");
        }

        // Both arms at once: one squeezes the nearest player, the other a
        // turret (or two turrets if nobody is in reach).
        IEnumerator TwoArm()
        {
            // Each pick holds a ground point, a piece id (0 for a player) and the key shared by
            // its reach and squeeze cues.
            var picks = new System.Collections.Generic.List<(Vector3 from, int pid, int key)>();
            // The nearest player within 26 m takes one arm, so Take(2 - picks.Count) leaves room
            // for one turret, or for two when no player is near.
            var near = Targets.Where(p => (p.Transform.position - Pos).Flat().magnitude < 26f)
                              .OrderBy(p => (p.Transform.position - Pos).sqrMagnitude).FirstOrDefault();
            if (near)
            {
                var at = near.Transform.position;
                at.y = GroundY(at);
                picks.Add((at, 0, -++_grip));                    // unique key per squeeze
            }
            foreach (var g in Pieces.Where(p => Catalog.IsTurret(p.Type) && (p.Pos - Pos).Flat().magnitude < 26f)
                                    .OrderBy(p => (p.Pos - Pos).sqrMagnitude).Take(2 - picks.Count).ToList())
                picks.Add((g.Pos, g.Id, g.Id));
            // With neither a player nor a turret in reach, he sweeps instead.
            if (picks.Count == 0) { yield return Sweep(); yield break; }
            Shout("krakenTwoArm", true);
            var o = Shore;
            foreach (var x in picks)
                Send("kraken.reach", x.from, o, 2000, x.key);
            for (int i = 1; i < picks.Count; i++) WarnOnly("circle", picks[i].from, picks[i].from, 2.2f, 2, 0);
            var twist = Lean(picks[0].from, 10, 0.5f, 1f);
            yield return Warn("circle", picks[0].from, picks[0].from, 2.2f, 2, true, 0.6f, 0, Coil(twist, 2f, 0.12f));
            twist(-0.3f, 1);
            foreach (var x in picks)
            {
                Send("kraken.squeeze", x.from, o, 0, x.key);
                // A piece is damaged only if pid is non-zero and the piece still exists after the
                // windup. Every pick also hurts players within 2.2 m, using a point 3 m past the
                // target on the side away from o.
                if (x.pid != 0 && BossBrain.Pieces.Any(p => p.Id == x.pid)) BuildSystem.Instance.ServerDamagePiece(x.pid, ScaledPiece(150f));
                BossBrain.HurtPlayers(BossBrain.Circle(x.from, 2.2f), Scaled(26f),
                    x.from + (x.from - o).Flat().normalized * 3, 12);
                AutoTest.Count("kraken_twoarm");
            }
            yield return Recoil(twist, 0.8f, 0.1f);
        }

        /// <summary>
        /// Rises 1.6 m and sinks back along a half sine over 1.9 s, then snaps to the starting
        /// point.
        /// </summary>
        protected override IEnumerator SecondForm()
        {
            Shout("krakenPhase2", false);
            Send("phase2", Pos, Pos, 0, 0);
            Send("kraken.rise", Shore, Shore, 1700, 0);
            // The tentacle cue ends 12 m from the water point, on the side away from Center.
            Send("kraken.tentacles", Shore, Shore - (Center - Pos).Flat().normalized * 12, 1300, 4);
            var from = Pos;
            var up = Pos + Vector3.up * 1.6f;
            for (float t = 0; t < 1.9f && Alive; t += Time.deltaTime)
            {
                Put(Vector3.Lerp(from, up, Mathf.Sin(t / 1.9f * Mathf.PI)));
                yield return null;
            }
            Put(from);
        }

        /// <summary>
        /// Starts at 1. Prowl negates it before use, so the first prowl sways with factor -1.
        /// </summary>
        float _sway = 1;
    }
}
