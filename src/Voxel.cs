/*
 * Drives a hovering boss that blinks to a fresh hover spot before each attack, runs one weighted
 * move and then drifts sideways for Breath seconds. Copy summons GlitchCopy brains, which run
 * their own Act: a delayed, warned bolt and an occasional blink. Copy's weight drops to 0 once
 * enough glitches exist (2, or 4 in Phase2). Undo needs health below 85% and stops after three
 * uses, counted in _undos. Delete, Bolts and Tiles place all their warnings, wait through one
 * blocking Warn or Posed, and only then apply damage or scrambling.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    /// <summary>
    /// Voxel. Hovers above the ground and blinks to a new spot before every
    /// move, facing the Core. He copies himself into glitches, deletes boxes
    /// of the base, undoes, fires bolts and scrambles turrets with tiles.
    /// </summary>
    internal class Voxel : BossBrain
    {
        const float Hover = 2.5f;     // metres he sits off the ground

        /// <summary>
        /// Number of Undo casts so far. Act stops weighting Undo once this reaches 3.
        /// </summary>
        int _undos;

        /// <summary>
        /// Shows the load cue at Home, waits 0.9 s, then places him at Home facing Center.
        /// </summary>
        protected override IEnumerator Entrance(float seconds)
        {
            Send("voxel.load", Home, Home, 900, 0);
            yield return 0.9f;
            Put(Home, Facing(Center - Home));
            Send("voxel.in", Home, Home, 0, 0);
        }

        /// <summary>
        /// Sends the out cue, waits 0.15 s, places him facing Core rather than Center, and then
        /// waits Over before the caller continues.
        /// </summary>
        IEnumerator Blink(Vector3 to)
        {
            Send("voxel.out", Pos, Pos, 0, 0);
            yield return 0.15f;
            Put(to, Facing(Core - to));
            Send("voxel.in", to, to, 0, 0);
            yield return Over;
        }

        /// <summary>
        /// Takes a SpotNear point around Center with 12 and 22, then lifts it to ground height plus
        /// Foot plus Hover.
        /// </summary>
        Vector3 HoverSpot()
        {
            var p = SpotNear(Center, 12, 22);
            p.y = GroundY(p) + Foot + Hover;
            return p;
        }

        protected override IEnumerator Act()
        {
            yield return Blink(HoverSpot());
            // Counts the non-boss Glitch entries in Bosses.Instance.All.
            var glitches = Bosses.Instance.All.Count(b => !b.IsBoss && b.Kind == EnemyKind.Glitch);
            // For example, in phase 1 with two glitches already out, Copy's weight is 0. Undo's
            // weight needs Hp01 below 0.85 and fewer than three undos.
            switch (Pick(glitches < (Phase2 ? 4 : 2) ? 3 : 0, 4, Hp01 < 0.85f && _undos < 3 ? 2f : 0, 3, Phase2 ? 3 : 0))
            {
                case 0: yield return Copy(Phase2 ? 4 : 2); break;
                case 1: yield return Delete(Phase2 ? 2 : 1); break;
                case 2: yield return Undo(); break;
                case 3: yield return Bolts(Phase2 ? 14 : 9); break;
                default: yield return Tiles(); break;
            }
            yield return Prowl(Breath);
        }

        protected override IEnumerator NewMove() => Tiles();

        // He drifts sideways while he decides.
        protected override IEnumerator Prowl(float seconds)
            => Sidestep(seconds, Center, 1.2f, 3, 0.09f);

        // Creates n glitches, each on its own hover spot.
        IEnumerator Copy(int n)
        {
            Shout("voxelCopy", false);
            Send("voxel.copy", Pos + Vector3.up * (Height + 1), Pos, 900, 0);
            // Posed holds for 0.9 s while the lean toward Core winds up.
            yield return Posed(0.9f, Coil(Lean(Core, 6, 0, 0.6f), 0.9f, 0.12f));
            for (int i = 0; i < n; i++)
            {
                var to = HoverSpot();
                // A glitch is summoned with the hover height taken off the spot. A failed Summon
                // skips only its in cue, and the counter still reports n.
                if (!Summon(EnemyKind.Glitch, to - Vector3.up * Hover, new GlitchCopy(), 1f)) continue;
                Send("voxel.in", to, to, 0, 0);
            }
            AutoTest.Count("voxel_copies", n);
            yield return Blink(HoverSpot());
        }

        // Selects boxes around the densest clusters of pieces, centres kept
        // more than 8m apart, and deletes them: pieces, the Core and players
        // inside are hurt.
        IEnumerator Delete(int boxes)
        {
            var centres = new System.Collections.Generic.List<(Vector3 c, Vector3 turn)>();
            // This snapshot is used only to choose centres; the damage pass reads Pieces again
            // after the warning.
            var ps = Pieces.ToList();
            for (int k = 0; k < boxes; k++)
            {
                // Ranks each piece position by how many pieces lie within 4 m on the flat, plus a
                // random fraction that orders ties. With no pieces, the result is Vector3.zero.
                var best = ps.Select(p => p.Pos)
                    .OrderByDescending(p => ps.Count(q => (q.Pos - p).Flat().magnitude < 4f) + Random.value).FirstOrDefault();
                // Falls back to a spot near Core when there was no piece or when the chosen point
                // is within 8 m of an earlier centre.
                var c = best != Vector3.zero && centres.All(x => (x.c - best).Flat().magnitude > 8f)
                    ? best : SpotNear(Core, 3, 12);
                c.y = GroundY(c);
                // turn is a point 1 m from c at a random yaw of 0 to 90 degrees, and it sets the
                // box's facing.
                var turn = c + Quaternion.Euler(0, Random.Range(0f, 90f), 0) * Vector3.forward;
                centres.Add((c, turn));
                WarnOnly("box", c, turn, 4, 1.6f, 0);
                // The 4 m half-length of the box is sent in hundredths, as 400.
                Send("voxel.select", c, turn, 1600, Mathf.RoundToInt(4 * 100));
            }
            Shout("voxelDelete", true);
            var stoop = Lean(centres[0].c, 10, 0, 0.8f);
            // The blocking 1.6 s warning under him matches the box warnings, so all boxes resolve
            // together.
            yield return Warn("circle", new Vector3(Pos.x, GroundY(Pos), Pos.z), Pos, 2f, 1.6f, true, 0.5f, 0,
                Coil(stoop, 1.6f, 0.12f));
            stoop(-0.3f, 1);
            foreach (var (c, turn) in centres)
            {
                var f = (turn - c).Flat().normalized;
                // The Lane runs from 4 m behind c to 4 m ahead of it along f, with width 8.
                var inBox = Lane(c - f * 4, c + f * 4, 8);
                foreach (var p in Pieces.Where(p => inBox(p.Pos)).ToList())
                    BuildSystem.Instance.ServerDamagePiece(p.Id, Mathf.Max(ScaledPiece(140f), Mathf.RoundToInt(p.MaxHp * 0.45f)));
                if (inBox(Core)) Siege.Instance.DamageCore(Scaled(60f));
                BossBrain.HurtPlayers(inBox, Mathf.Min(80, Scaled(25f)), c, 6);
                Send("voxel.delete", c, turn, 0, Mathf.RoundToInt(4 * 100));
            }
            AutoTest.Count("voxel_delete", 1);
            yield return Recoil(stoop, 0.5f, 0.1f);
        }

        // He spins once in place behind a ring warning, then changes his
        // health by a twelfth of its maximum.
        IEnumerator Undo()
        {
            _undos++;
            Shout("voxelUndo", true);
            Send("voxel.undo", Pos, Pos, 3000, 0);
            var of = new Vector3(Pos.x, GroundY(Pos), Pos.z);
            var r0 = T.rotation;
            // A ring warning of radius Reach + 3 lasts 3 s, and during it he turns a full circle
            // through Ease(k). The Put after it restores his starting rotation exactly.
            yield return Warn("ring", of, of, Reach + 3, 3, true, 0.4f, Mathf.RoundToInt((Reach + 1) * 100),
                k => Put(Pos, r0 * Quaternion.Euler(0, -360 * Ease(k), 0)));
            Put(Pos, r0);
            // Passes minus 12% of MaxHp, rounded, to ServerChangeHp; for example, MaxHp 5000 gives
            // -600.
            Body.ServerChangeHp(-Mathf.RoundToInt(MaxHp * 0.12f));
            Send("voxel.restored", Pos, Pos, 0, 0);
            AutoTest.Count("voxel_undo", 1);
        }

        // n bolts on spots around him, each warned before it lands.
        IEnumerator Bolts(int n)
        {
            // Picks n spots within 24 m of him (9, or 14 in Phase2). He leans at their average
            // point, or straight ahead if none came back.
            var spots = BossBrains.Spots(Pos, n, 24);
            foreach (var s in spots) WarnOnly("circle", s, s, 1.3f, 0.8f, 0);
            var aim = Lean(spots.Count > 0 ? spots.Aggregate(Vector3.zero, (sum, q) => sum + q) / spots.Count : Pos + Forward,
                           10, 0.6f, 0);
            yield return Posed(0.8f, Coil(aim, 0.8f, 0.12f));
            aim(-0.3f, 1);
            // Bolt cues start ahead of him, and their hits land 0.35 s later, after the recoil.
            foreach (var s in spots)
                Send("voxel.bolt", Pos + Forward * Reach * 0.7f, s, 0, 0);
            yield return Recoil(aim, 0.35f, 0.1f);
            foreach (var s in spots)
                Hit(Circle(s, 1.3f), 35, 14, 18, s, 4);
            AutoTest.Count("voxel_bolts", 1);
        }

        // Up to five turned squares around the Core; turrets inside are
        // scrambled for 1.5s.
        IEnumerator Tiles()
        {
            // Up to five spots within 24 m of Core. When none come back, nothing happens.
            var spots = BossBrains.Spots(Core, 5, 24);
            if (spots.Count == 0) yield break;
            var turns = spots.Select(c => c + Quaternion.Euler(0, Random.Range(0f, 90f), 0) * Vector3.forward).ToList();
            // Only spot 0 gets the blocking Warn; the others get WarnOnly boxes of the same size
            // and duration.
            for (int i = 1; i < spots.Count; i++) WarnOnly("box", spots[i], turns[i], 2.4f, 1.2f, 0);
            Shout("voxelTiles", false);
            var cast = Lean(spots[0], 8, 0, 0.6f);
            yield return Warn("box", spots[0], turns[0], 2.4f, 1.2f, false, 0.5f, 0, Coil(cast, 1.2f, 0.12f));
            cast(-0.3f, 1);
            int scrambled = 0;
            for (int t = 0; t < spots.Count; t++)
            {
                var c = spots[t];
                var f = (turns[t] - c).Flat().normalized;
                var inBox = Lane(c - f * 2.4f, c + f * 2.4f, 4.8f);   // the 4.8m square of the warning
                Send("voxel.tile", c, turns[t], 1500, Mathf.RoundToInt(48 * 5));
                foreach (var p in Pieces.Where(p => Catalog.IsTurret(p.Type) && inBox(p.Pos)).ToList())
                {
                    Bosses.Instance.Scramble(p.Id, 1.5f);
                    // Counts every turret scrambled across all tiles for the test counter.
                    scrambled++;
                }
            }
            AutoTest.Count("voxel_tiles", 1);
            AutoTest.Count("voxel_scrambled", scrambled);
            yield return Recoil(cast, Over, 0.1f);
        }

        // Phase 2: he holds where he is and shakes, harder as it goes on.
        protected override IEnumerator SecondForm()
        {
            Shout("voxelPhase2", false);
            Send("voxel.fatal", Pos, Pos, 2500, 0);
            var at = Pos;
            var f0 = T.rotation;
            // Runs for Hover seconds, 2.5 s. Every 0.06 to 0.14 s he jumps to a random offset
            // whose size grows from 0.15 to 0.7 m, with a yaw of up to 25 degrees times that size,
            // which is 17.5 degrees at the end.
            for (float t = 0, next = 0; t < Hover && Alive; t += Time.deltaTime)
            {
                if (t >= next)
                {
                    var amp = Mathf.Lerp(0.15f, 0.7f, t / Hover);
                    Put(at + Random.insideUnitSphere * amp, f0 * Quaternion.Euler(0, Random.Range(-25f, 25f) * amp, 0));
                    next = t + Random.Range(0.06f, 0.14f);
                }
                yield return null;
            }
            // Restores the position and rotation held before the shaking.
            if (Alive) Put(at, f0);
        }
    }

    /// <summary>
    /// One of Voxel's copies: fires a single warned bolt and sometimes blinks
    /// to a new hover spot.
    /// </summary>
    internal class GlitchCopy : BossBrain
    {
        protected override IEnumerator Act()
        {
            yield return Random.Range(1.5f, 3f);                // copies do not act in lockstep
            // One spot within 20 m. An empty result gives Vector3.zero and ends the act.
            var spot = BossBrains.Spots(Pos, 1, 20).FirstOrDefault();
            if (spot == Vector3.zero) yield break;
            yield return Warn("circle", spot, spot, 1.3f, 0.8f, false, 0.5f, 0, null);
            Send("voxel.bolt", Pos, spot, 0, 0);
            yield return 0.35f;
            // The hit lands 0.35 s after the bolt cue, with lower values than Voxel's own bolts.
            Hit(Circle(spot, 1.3f), 30, 12, 15, spot, 4);
            // With 35% chance he blinks at once, with no wait, to a spot at the same 2.5 m hover
            // height Voxel uses.
            if (Random.value < 0.35f)
            {
                var to = SpotNear(Center, 12, 22);
                to.y = GroundY(to) + Foot + 2.5f;
                Send("voxel.out", Pos, Pos, 0, 0);
                Put(to, Facing(Core - to));
                Send("voxel.in", to, to, 0, 0);
            }
        }
    }
}
