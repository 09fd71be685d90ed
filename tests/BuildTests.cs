// Build mode, the piece actions, the turrets and loot (jobs 12-15), driven through the plug-in in the stand-in game,
// and the rules they rest on: placement, costs and refunds, branch codes, guard and mend stacking, drop odds.
using System.Collections.Generic;
using System.Linq;
using BranoVo;
using FishNet;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Fortress.Tests
{
    /// <summary>
    /// Every test boots a fresh game through Boot, whose assembly attribute turns off xUnit
    /// parallelization. The tests therefore run one at a time, which matters for the static
    /// Loot.NormalDrop that the loot test changes and puts back.
    /// </summary>
    public class BuildTests
    {
        // A running round on the island, with money in hand.
        static Player Round()
        {
            // Unlock = Always is written to the plug-in's config before the boot. The wait lets
            // the island appear before its CorePos is read to start the round.
            var me = Boot.Game(("Island", "Unlock", "Always"));
            Boot.Until(() => FortressIsland.Instance.Exists, 10f, "the island");
            FortressPlugin.Instance.StartRound(FortressIsland.Instance.CorePos);
            // A large purse, so that no build, upgrade or repair below runs short, except in the
            // first test, which sets the money itself.
            Siege.Instance.ServerPay(10_000_000);
            Boot.Run(0.5f);
            return me;
        }

        // The island's ground at (x, z) from its centre.
        static Vector3 Spot(float x, float z)
        {
            // Casts 60 units down from 30 above the island centre offset by (x, z), hitting only
            // the level layer. The hit is not checked, and a miss would leave hit.point at zero,
            // so each spot used must lie on the island.
            Physics.Raycast(FortressIsland.Instance.Center + new Vector3(x, 30f, z), Vector3.down, out var hit, 60f, GameInfo.LevelLayer);
            return hit.point;
        }

        // Stands the player on the ground at `feet`, facing +z and looking `pitch` degrees down.
        static void Stand(Player me, Vector3 feet, float pitch)
        {
            me.LocalTeleport(feet + Vector3.up, 0f, true);
            // The large upward move first drives the view to its upper limit, so the second move
            // starts from a known angle. For a pitch of 30 it then moves down (30 + 89) * 10 =
            // 1190 pixels, which lands 30 degrees down if the look turns a tenth of a degree per
            // pixel from a limit of 89.
            Mouse.current.SetPosition(Mouse.current.position.ReadValue() + new Vector2(0f, 2000f));
            // One short run between the two moves lets the game read the first one on its own.
            Boot.Run(0.02f);
            Mouse.current.SetPosition(Mouse.current.position.ReadValue() - new Vector2(0f, (pitch + 89f) * 10f));
            Boot.Run(0.1f);
        }

        static void Tap(Key key, bool shift = false)
        {
            // Shift goes down before the key and comes up after it, so the game sees them held
            // together; repairing everything with Shift+J relies on this.
            Keyboard.current.Set(Key.LeftShift, shift);
            Keyboard.current.Set(key, true);
            Boot.Run(0.05f);
            Keyboard.current.Set(key, false);
            Keyboard.current.Set(Key.LeftShift, false);
            // The extra 0.1 s lets the game act on the key before the caller asserts.
            Boot.Run(0.1f);
        }

        static void Click(int button)
        {
            Mouse.current.Set(button, true);
            Boot.Run(0.05f);
            Mouse.current.Set(button, false);
            // The 0.2 s after release gives the click time to take effect before the next step.
            Boot.Run(0.2f);
        }

        /// <summary>
        /// Single throws unless exactly one server piece exists, so each read also asserts that
        /// there is only one.
        /// </summary>
        static PieceState Only => BuildSystem.Instance.ServerPieces.Single();
        static ConceptRig Rig(int id) => BuildSystem.Instance.PieceObject(id).GetComponent<ConceptRig>();
        /// <summary>
        /// Throws unless exactly one wall exists, even when another piece such as the bubble or the
        /// mender stands beside it.
        /// </summary>
        static PieceState Wall() => BuildSystem.Instance.ServerPieces.Single(p => p.Type == PieceType.Wall);

        [Fact]
        public void BuildModeStartsASiteThatHoldingTheButtonBuildsForMoney()
        {
            var me = Round();
            Stand(me, Spot(6.8f, 6f), 30f); // the aim off the cell's centre, beside the site that starts there
            // Half a gun more than one gun costs, so one build can be paid and a second cannot.
            MoneyManager.Instance._money.Value = Catalog.BuildCost(PieceType.Gun) * 3 / 2; // short of a second one once paid
            // Read after the money is set, so the final check compares against that amount.
            int coins = Siege.Instance.ServerCoins;
            Tap(Key.G);
            for (int i = 0; i < 4; i++) Tap(Key.T);
            Mouse.current.Set(0, true);
            Boot.Until(() => Construction.Instance.ServerSiteCount == 1, 2f, "a site");
            // While only the site exists, no piece is counted yet; the button stays held until the
            // site becomes a piece.
            Assert.Equal(0, BuildSystem.Instance.PieceCount);
            Boot.Until(() => BuildSystem.Instance.PieceCount == 1, 5f, "the site built");
            Mouse.current.Set(0, false);
            Assert.Equal(PieceType.Gun, Only.Type);
            // Exactly one gun's cost is taken, so holding the button on did not start another
            // build.
            Assert.Equal(coins - Catalog.BuildCost(PieceType.Gun), Siege.Instance.ServerCoins);
            Assert.Equal(0, Host.Exceptions);
        }

        [Fact]
        public void PieceKeysUpgradeSpecialiseRepairMoveAndRemove()
        {
            var me = Round();
            var at = Spot(6f, 8f);
            Assert.True(BuildSystem.Instance.ServerPlace(PieceType.Gun, at, 0f));
            Stand(me, at - new Vector3(0f, 0f, 3f), 17f);
            Tap(Key.U);
            // One upgrade takes the gun from level 1 to 2.
            Assert.Equal(2, Only.Level);
            Tap(Key.U); // the fork opens the menu
            // UiHost.Click returns false when no shown text matches, so this also checks that the
            // menu is on screen with the fork's entry.
            Assert.True(UiHost.Click(L10n.T("menuPickNamed", L10n.T("GunB"))));
            Boot.Run(0.1f);
            Assert.Equal((3, 2), (Only.Level, Only.Branch));
            Click(1); // closes the menu
            // Five taps, one for each level from 3 to 7, bring the gun from 3 to 8.
            for (int level = 3; level < 8; level++) Tap(Key.U);
            Assert.Equal(8, Only.Level);
            Tap(Key.U); // the second split opens the menu again
            Assert.True(UiHost.Click(L10n.T("menuPickNamed", L10n.T("GunB1"))));
            Boot.Run(0.1f);
            Assert.Equal((9, Catalog.BranchCode(2, 1)), (Only.Level, Only.Branch));
            Assert.Equal("b1", Rig(Only.Id).Slot.Key); // the split's model
            Click(1); // closes the menu

            BuildSystem.Instance.ServerDamagePiece(Only.Id, 200);
            // Hp is read after the damage, so the expected cost is the repair from that hp up to
            // max.
            int coins = Siege.Instance.ServerCoins, hurt = Only.Hp;
            Tap(Key.J);
            Assert.Equal(Only.MaxHp, Only.Hp);
            Assert.Equal(coins - Catalog.RepairCost(hurt, Only.MaxHp), Siege.Instance.ServerCoins);
            BuildSystem.Instance.ServerDamagePiece(Only.Id, 200);
            Tap(Key.J, shift: true); // repair everything
            Assert.Equal(Only.MaxHp, Only.Hp);

            Tap(Key.E);
            // IsOpen is one of the statics that Boot clears between tests.
            Assert.True(PieceMenu.IsOpen);
            Click(1); // closes the menu
            Tap(Key.M);
            Stand(me, at - new Vector3(6f, 0f, 3f), 30f);
            Click(0); // puts it down there
            // The moved piece keeps its level, and its new place lies more than 3 units from the
            // old one.
            Assert.Equal(9, Only.Level);
            Assert.True(Vector3.Distance(Only.Pos, at) > 3f);

            Stand(me, Only.Pos - new Vector3(0f, 0f, 3f), 17f);
            coins = Siege.Instance.ServerCoins;
            // The estimate is read before the removal, while the piece still exists.
            int back = BuildSystem.RefundEstimate(Only);
            // H is held rather than tapped, and the wait ends as soon as the piece is gone.
            Keyboard.current.Set(Key.H, true);
            Boot.Until(() => BuildSystem.Instance.ServerPieces.Count == 0, 2f, "the piece taken down");
            Keyboard.current.Set(Key.H, false);
            Assert.Equal(coins + back, Siege.Instance.ServerCoins);
            Assert.Equal(0, Host.Exceptions);
        }

        [Fact]
        public void EveryTurretHurtsShieldsOrMendsWhatIsInRange()
        {
            Round();
            // Unlocks every blueprint; without this the Flame cannot be placed, as the placement
            // test shows.
            FortressPlugin.Instance.DebugUnlockAll();
            var at = Spot(6f, 6f);
            foreach (var type in new[] { PieceType.Gun, PieceType.Cannon, PieceType.Harpoon, PieceType.Mortar, PieceType.Tesla, PieceType.Flame, PieceType.Sniper })
            {
                Assert.True(BuildSystem.Instance.ServerPlace(type, at, 0f));
                Boot.Run(0.05f);
                Assert.True(Rig(Only.Id).Parts.Any(p => p.Renderer && p.Role != ConceptRole.Base), type + " shows no turning parts");
                // The runner stands 4 units off, except for the mortar, whose runner stands 10
                // units off.
                var foe = FortressPlugin.Instance.ServerSpawnMinion(EnemyKind.Runner, at + new Vector3(type == PieceType.Mortar ? 10f : 4f, 0.5f, 0f));
                int hp = foe._hp.Value;
                // The wait also ends when the runner is destroyed, since a destroyed Unity object
                // compares as false.
                Boot.Until(() => !foe || foe._hp.Value < hp, 5f, type + " hurting the runner");
                FortressPlugin.Instance.DebugKillAll();
                // Clearing the foes and the pieces leaves the next turret as the only piece, so
                // Only can find it.
                BuildSystem.Instance.ServerClearAll();
            }

            // A wall in a bubble takes 30% less; a damaged wall beside a mender gets its health back.
            Assert.True(BuildSystem.Instance.ServerPlace(PieceType.Bubble, at, 0f));
            Assert.True(BuildSystem.Instance.ServerPlace(PieceType.Wall, at + new Vector3(2f, 1.5f, 0f), 0f));
            int whole = Wall().Hp;
            BuildSystem.Instance.ServerDamagePiece(Wall().Id, 100);
            // Damage of 100, reduced by 30%, comes to 70.
            Assert.Equal(whole - 70, Wall().Hp);
            BuildSystem.Instance.ServerClearAll();
            Assert.True(BuildSystem.Instance.ServerPlace(PieceType.Mender, at, 0f));
            Assert.True(BuildSystem.Instance.ServerPlace(PieceType.Wall, at + new Vector3(2f, 1.5f, 0f), 0f));
            BuildSystem.Instance.ServerDamagePiece(Wall().Id, 100);
            int damaged = Wall().Hp;
            // The mender gets 2.5 s to restore some of the wall's health.
            Boot.Run(2.5f);
            Assert.True(Wall().Hp > damaged);
            Assert.Equal(0, Host.Exceptions);
        }

        [Fact]
        public void AKillDropsLootThatThePlayerWalkingOverPicksUp()
        {
            var me = Round();
            float was = Loot.NormalDrop;
            // A chance of 1 makes the kill's drop certain; the finally block restores the old
            // value even when an assertion fails.
            Loot.NormalDrop = 1f;
            try
            {
                var foe = FortressPlugin.Instance.ServerSpawnMinion(EnemyKind.Runner, Spot(-6f, 6f) + Vector3.up * 0.5f);
                Boot.Run(0.3f);
                var where = foe.transform.position;
                int owned = Loot.Instance.Vault.Owned.Values.Sum();
                FortressPlugin.Instance.DebugKillAll();
                Boot.Run(1.5f);
                // Nothing is added before the player walks over the drop, so the pickup is not
                // counted at the kill.
                Assert.Equal(owned, Loot.Instance.Vault.Owned.Values.Sum());
                me.LocalTeleport(where + Vector3.up, 0f, true);
                Boot.Until(() => Loot.Instance.Vault.Owned.Values.Sum() == owned + 1, 3f, "the drop picked up");
            }
            finally { Loot.NormalDrop = was; }
            Assert.Equal(0, Host.Exceptions);
        }

        [Fact]
        public void EOpensAChestAndTheRoundEndSweepsAnUnopenedOneIntoTheVault()
        {
            var me = Round();
            var loot = Loot.Instance;
            loot.ServerSpawnChest(5);
            Boot.Run(0.2f);
            // Stands 2 units short of the chest along z, facing it and looking 25 degrees down, so
            // that E reaches it.
            Stand(me, loot.ServerChestPos.Value - new Vector3(0f, 0f, 2f), 25f);
            Tap(Key.E);
            // Opening the chest clears its position.
            Assert.Null(loot.ServerChestPos);
            loot.ServerSpawnChest(5);
            int owned = loot.Vault.Owned.Values.Sum();
            FortressPlugin.Instance.DebugStopRound();
            Assert.Null(loot.ServerChestPos);
            // The unopened chest is swept into the vault when the round stops.
            Assert.True(loot.Vault.Owned.Values.Sum() >= owned + 2); // its two prizes (a game gun may come on top)
            Assert.Equal(0, Host.Exceptions);
        }

        [Fact]
        public void PlacingNeedsARoundTheIslandAFreeSpotAndABlueprint()
        {
            Round();
            var at = Spot(6f, 6f);
            var b = BuildSystem.Instance;
            // A spot 60 units from the centre is off the island.
            Assert.False(b.ServerCanPlace(PieceType.Wall, FortressIsland.Instance.Center + new Vector3(60f, 0f, 0f)));
            // No blueprint for the Flame has been unlocked in this test.
            Assert.False(b.ServerCanPlace(PieceType.Flame, at));
            Assert.True(b.ServerPlace(PieceType.Gun, at, 0f));
            // A spot 0.1 units off the gun is still taken.
            Assert.False(b.ServerCanPlace(PieceType.Cannon, at + new Vector3(0.1f, 0f, 0f)));
            // A Floor fits at the gun's spot, and a Gun fits one cell above it.
            Assert.True(b.ServerCanPlace(PieceType.Floor, at));
            Assert.True(b.ServerCanPlace(PieceType.Gun, at + Vector3.up * BuildSystem.Cell));
            FortressPlugin.Instance.DebugStopRound();
            // Once the round is stopped, even a free spot refuses a Wall.
            Assert.False(b.ServerCanPlace(PieceType.Wall, at + new Vector3(3f, 0f, 0f)));
        }

        [Fact]
        public void UpgradesCostTheirPriceAndTakingDownRefundsHalfOfAllPaid()
        {
            Round();
            var at = Spot(6f, 6f);
            var b = BuildSystem.Instance;
            int coins = Siege.Instance.ServerCoins;
            Assert.True(b.ServerPlace(PieceType.Cannon, at, 0f));
            // The two upgrades cost UpgradeCost at levels 1 and 2, which the sum below adds to the
            // build cost.
            b.ServerUpgrade(Only.Id, 1);
            b.ServerUpgrade(Only.Id, 1);
            int paid = Catalog.BuildCost(PieceType.Cannon) + Catalog.UpgradeCost(PieceType.Cannon, 1) + Catalog.UpgradeCost(PieceType.Cannon, 2);
            Assert.Equal(coins - paid, Siege.Instance.ServerCoins);
            // Integer halving: a paid total of 301, for example, refunds 150.
            Assert.Equal(paid / 2, BuildSystem.RefundEstimate(Only));
            // A piece brought back by a resumed run refunds what the removal promises as well.
            b.ServerRestorePieces(new[] { Only });
            Boot.Run(0.1f);
            coins = Siege.Instance.ServerCoins;
            InstanceFinder.ClientManager.Broadcast(new PieceRemoveRequest { Id = Only.Id });
            Boot.Run(0.1f);
            Assert.Empty(b.ServerPieces);
            Assert.Equal(coins + paid / 2, Siege.Instance.ServerCoins);
        }

        [Fact]
        public void BranchCodesForkAtThreeAndSplitOnceAtNine()
        {
            foreach (int first in new[] { 1, 2 })
                foreach (int second in new[] { 1, 2 })
                {
                    // Each fork with each split gives a code of at least 3 that FirstOf and
                    // SecondOf read back.
                    int code = Catalog.BranchCode(first, second);
                    Assert.True(code >= 3);
                    Assert.Equal((first, second), (Catalog.FirstOf(code), Catalog.SecondOf(code)));
                }
            // A plain fork code of 2 has a first branch of 2 and no split.
            Assert.Equal((2, 0), (Catalog.FirstOf(Catalog.BranchCode(2, 0)), Catalog.SecondOf(2)));
            Assert.Equal("MortarB1", Catalog.BranchKey(PieceType.Mortar, Catalog.BranchCode(2, 1)));

            Round();
            var b = BuildSystem.Instance;
            Assert.True(b.ServerPlace(PieceType.Tesla, Spot(6f, 6f), 0f));
            void Ask(int branch, bool only) =>
                InstanceFinder.ClientManager.Broadcast(new PieceUpgradeRequest { Id = Only.Id, Branch = branch, FromLevel = Only.Level, BranchOnly = only });
            Ask(Catalog.BranchCode(1, 1), true);
            Boot.Run(0.1f);
            // A split asked at level 1 is ignored.
            Assert.Equal(0, Only.Branch); // no split before Lv9
            // Eight requests on fork 2 take the Tesla from level 1 to 9.
            for (int i = 0; i < 8; i++) { Ask(2, false); Boot.Run(0.05f); }
            Assert.Equal((9, 2), (Only.Level, Only.Branch));
            // A split under fork 1 is refused, because the piece is on fork 2.
            Ask(Catalog.BranchCode(1, 2), true);
            Boot.Run(0.1f);
            Assert.Equal(2, Only.Branch); // the split stays within the fork
            Ask(Catalog.BranchCode(2, 2), true);
            Boot.Run(0.1f);
            Assert.Equal(Catalog.BranchCode(2, 2), Only.Branch);
            Ask(Catalog.BranchCode(2, 1), true);
            Boot.Run(0.1f);
            // Once a split is taken, a later one is refused.
            Assert.Equal(Catalog.BranchCode(2, 2), Only.Branch); // and comes once
        }

        [Fact]
        public void OverhealGuardsAFullPieceToItsCapTakesHitsFirstAndDrainsWithoutTheMender()
        {
            Round();
            var b = BuildSystem.Instance;
            var at = Spot(6f, 6f);
            Assert.True(b.ServerPlace(PieceType.Mender, at, 0f));
            int mender = Only.Id;
            // The first seven upgrades use fork 2, and the eighth, reaching Lv9, takes split (2,
            // 1).
            for (int i = 0; i < 8; i++) b.ServerUpgrade(mender, i == 7 ? Catalog.BranchCode(2, 1) : 2); // Lv9 Overheal
            Assert.True(b.ServerPlace(PieceType.Wall, at + new Vector3(2f, 1.5f, 0f), 0f));
            // The 12 s let the mender heal the wall fully and fill its guard to the cap.
            Boot.Run(12f);
            var wall = Wall();
            Assert.Equal((wall.MaxHp, Catalog.GuardCap(wall.MaxHp)), (wall.Hp, wall.Guard));
            Assert.NotNull(b.PieceObject(wall.Id).transform.Find("GuardFilm"));
            b.ServerDamagePiece(wall.Id, 30);
            // A hit of 30 comes off the guard while the hp stays at max.
            Assert.Equal((wall.MaxHp, wall.Guard - 30), (Wall().Hp, Wall().Guard));
            b.ServerTakePiece(mender);
            Boot.Run(1.5f);
            Assert.True(Wall().Guard < wall.Guard - 30);
            // Menders on one target stack strongest first: 100%, 60%, 36%.
            Assert.Equal(1f + 0.6f * 0.5f + 0.36f * 0.25f, Catalog.MendStack(new List<float> { 0.25f, 1f, 0.5f }), 4);
        }

        [Fact]
        public void DropOddsBossesAlwaysFirstDropFromWaveTwoLuckNeverLowers()
        {
            // A Warden drops every time, even at wave 1 with a fourth argument of 5.
            Assert.Equal(1f, Loot.DropChance(EnemyKind.Warden, false, 1, 5, 0f));
            Assert.Equal(Loot.NormalDrop, Loot.DropChance(EnemyKind.Runner, false, 1, 0, 0f));
            // The same runner with a fourth argument of 0 drops for certain at wave 2, while at
            // wave 1 it gets only NormalDrop.
            Assert.Equal(1f, Loot.DropChance(EnemyKind.Runner, false, 2, 0, 0f));
            // A luck of 0.5 leaves the elite chance as it is, while a luck of 2 doubles it.
            Assert.Equal(Loot.EliteDrop, Loot.DropChance(EnemyKind.Runner, true, 2, 1, 0.5f));
            Assert.Equal(Loot.EliteDrop * 2f, Loot.DropChance(EnemyKind.Runner, true, 2, 1, 2f));
        }
    }
}
