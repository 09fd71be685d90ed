// The vault and the market stall, through the plug-in in the stand-in game: the vault window at the smith and the
// quartermaster, the vault kept per save, weapon mods, the stall's belt fish and the hired helpers; then the rules
// under them: prices and maxed rows, requests the server drops, and what the window greys out.
using System.IO;
using System.Linq;
using BepInEx;
using BranoVo;
using FishNet;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Fortress.Tests
{
    /// <summary>
    /// Each test either boots a game and works the vault through keepers, keys and UI clicks, or
    /// checks the price and request rules on their own. Scales and money are always set before the
    /// check, so only the changes they cause are compared.
    /// </summary>
    public class VaultTests
    {
        /// <summary>
        /// L is short for the loot instance that owns the vault.
        /// </summary>
        static Loot L => Loot.Instance;

        /// <summary>
        /// The island is forced unlocked and its reveal is marked seen. The player is left where
        /// the game spawned them.
        /// </summary>
        static Player OnIsland()
        {
            var me = Boot.Game(("Island", "Unlock", "Always"), ("Island", "RevealSeen", "true"));
            Boot.Until(() => FortressIsland.Instance.Exists, 5f, "the island");
            Boot.Run(0.5f);
            return me;
        }

        /// Stands in front of a keeper, looking at it, and presses E.
        static void Talk(Player me, string role)
        {
            var keeper = FortressIsland.Instance.Keepers.Single(k => k.Role == role);
            // The spot is 1.5 units in front of the keeper. The yaw points back at the keeper so
            // the E press reaches them, after a 0.2 s pause to settle.
            var at = keeper.transform.position + keeper.transform.forward * 1.5f;
            me.LocalTeleport(at, Quaternion.LookRotation(keeper.transform.position - at).eulerAngles.y, true);
            Boot.Run(0.2f);
            Press(Key.E);
            Boot.Run(0.3f);
        }

        /// <summary>
        /// Sends the matching build so the client is not kicked, then spawns a player for it. Tests
        /// use it to read what the server broadcasts to other clients.
        /// </summary>
        static RemoteClient Guest()
        {
            var guest = NetworkHost.AddRemoteClient();
            guest.Send(new ModHello { Build = VersionCheck.Build });
            GameHost.SpawnPlayer(guest.Connection, "Mate");
            Boot.Run(0.2f);
            return guest;
        }

        static void Press(Key key) { Keyboard.current.Set(key, true); Boot.Run(Host.Step); Keyboard.current.Set(key, false); Boot.Run(Host.Step); }

        /// <summary>
        /// Calls the button's pointer-click handler directly with a left-button event. It reaches
        /// buttons found through DebugButtons rather than by their visible text.
        /// </summary>
        static void Press(Button b) => b.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

        static bool Shows(string text) => UiHost.VisibleTexts().Any(t => t.Contains(text));

        /// <summary>
        /// The vault file is kept per save, named after the save "Test".
        /// </summary>
        static string VaultFile => Path.Combine(Paths.BepInExRootPath, "fortress-vault", "Test.txt");

        // ------------------------------------------------------------------ the jobs

        [Fact]
        public void QuartermasterWindowEquipsGearOnTheServerAndTheSavedVaultFileHoldsIt()
        {
            var me = OnIsland();
            // Two Rare Gunpowder are given. The Vault keeper must open the Quartermaster desk, and
            // equipping moves one into the fortress slots at level 0 while one stays in storage.
            L.ServerGive(Gear.Gunpowder, Rarity.Rare, 2);
            Talk(me, "Vault");
            Assert.True(VaultUI.IsOpen && VaultUI.Instance.CurrentDesk == VaultUI.Desk.Quartermaster);
            VaultUI.Instance.DebugSelect(Gear.Gunpowder, Rarity.Rare);
            Assert.True(UiHost.Click(L10n.T("vaultEquipFortress")));
            Boot.Run(0.5f);
            Assert.Equal(new GearKey(Gear.Gunpowder, Rarity.Rare, 0), L.Vault.Fortress.Single());
            Assert.Equal(1, L.Vault.Count(Gear.Gunpowder, Rarity.Rare));
            // The row must read 1 of 4 fortress slots. The saved file must then hold the line
            // "fort Gunpowder Rare 0".
            Assert.True(Shows(L10n.T("vaultRowFortressCount", 1, 4)));
            SaveManager.SaveServer(true);
            Assert.Contains("fort Gunpowder Rare 0", File.ReadAllLines(VaultFile));
            Press(Key.Escape);
            Assert.False(VaultUI.IsOpen || PauseManager.IsPaused);
        }

        [Fact]
        public void VaultTakesWhatTheChuteSwallowsIsSavedWithItsSaveAndArchivedWhenTheSaveIsDeleted()
        {
            var me = OnIsland();
            var fort = FortressIsland.Instance;
            var bottle = ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable("moneyinabottle"), me.Transform.position, Quaternion.identity);
            bottle.PickUp(me, true, true);
            // The spot is 1.2 units beyond the vault door, on the line from the vault, facing the
            // vault. Pressing G there must store the held bottle, counted by its item ID, within 3
            // s.
            var stand = fort.VaultDoor + (fort.VaultDoor - fort.VaultPos).normalized * 1.2f;
            me.LocalTeleport(stand, Quaternion.LookRotation(fort.VaultPos - stand).eulerAngles.y, true);
            Boot.Run(0.2f);
            Press(Key.G);
            Boot.Until(() => L.Vault.CountItem(bottle.ID) == 1, 3f, "the chute storing the bottle");

            // Escape opens the pause menu that holds "Save game". Saving must post vaultSaved and
            // write an "item" line for the bottle.
            Press(Key.Escape);
            Assert.True(UiHost.Click("Save game"));
            Assert.Contains(ChatManager.Messages, m => m.Contains(L10n.T("vaultSaved")));
            Assert.Contains(File.ReadAllLines(VaultFile), l => l.StartsWith("item " + bottle.ID + " "));
            Press(Key.Escape);

            // Backing up "Other" prunes its own copies, not those of "Other-2", whose name starts the same.
            var backups = Path.Combine(Paths.BepInExRootPath, "fortress-backups");
            Directory.CreateDirectory(backups);
            // Twelve backups named for "Other-2" are made, with zero-padded indices 00 to 11.
            for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(backups, $"Other-2-20260101-0000{i:00}-vault.txt"), "");
            SaveManager.CreateServer("Other", false, false, Difficulty.Normal);
            Boot.Run(0.5f);
            // All twelve must remain after "Other" is created. The new save's vault must not hold
            // the bottle, and selecting "Test" again must bring it back.
            Assert.Equal(12, Directory.GetFiles(backups, "Other-2-*").Length);
            Assert.Equal(0, L.Vault.CountItem(bottle.ID));
            SaveManager.SelectServer("Test");
            Boot.Run(0.5f);
            Assert.Equal(1, L.Vault.CountItem(bottle.ID));

            // Deleting the save must remove its vault file and leave a single "deleted-Test-*"
            // archive that still holds the bottle's line.
            SaveManager.DeleteSave("Test");
            Assert.False(File.Exists(VaultFile));
            var archived = Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "fortress-backups"), "deleted-Test-*");
            Assert.Contains(File.ReadAllLines(archived.Single()), l => l.StartsWith("item " + bottle.ID + " "));
        }

        [Fact]
        public void SmithSellsABulletsModThatRaisesTheHeldPistolsDamage()
        {
            var me = OnIsland();
            FortressPlugin.Instance.DebugScales(20);
            var gun = (Weapon)WeaponItems.ServerSpawn(Gear.Pistol, Rarity.Common, me.Transform.position + Vector3.forward);
            gun.PickUp(me, true, true);
            // Damage is read at ammo type 0 and 1, then set back to 0 so the purchase is measured
            // from the base tier.
            int damage = gun.GetShotDamage();
            gun.Attachments.AmmoType = 1;
            int nextTier = gun.GetShotDamage();
            gun.Attachments.AmmoType = 0;
            Talk(me, "Smith");
            // Tab 3 with the Common Pistol selected, and the first button buys Bullets. This sets
            // the local player's mod to level 1 and takes 8 scales, so 20 becomes 12.
            VaultUI.Instance.DebugTab(3);
            VaultUI.Instance.DebugSelect(Gear.Pistol, Rarity.Common);
            Press(VaultUI.Instance.DebugButtons()[0]);
            Boot.Run(0.5f);
            Assert.Equal((1, 12), (L.Vault.ModOf(Loot.KeyOf(me), Gear.Pistol, WeaponMods.Bullets), L.Vault.Scales));
            Assert.True(gun.GetShotDamage() > damage);
            // The level bought adds to the ammo tier that the gun already has.
            gun.Attachments.AmmoType = 1;
            Assert.True(gun.GetShotDamage() > nextTier);
        }

        [Fact]
        public void HiredHelperFetchesADropIntoTheVault()
        {
            var me = OnIsland();
            // Money is set to 1000. The hire button priced 150 must add one helper and leave 850.
            MoneyManager.Instance._money.Value = Siege.Money(1000);
            Talk(me, "Market");
            Assert.True(StallMenu.IsOpen);
            Assert.True(UiHost.Click("$" + Siege.Money(150)));
            Boot.Run(0.5f);
            Assert.Equal((1, Siege.Money(850)), (L.Vault.Helpers, MoneyManager.Money));
            Boot.Until(() => Helpers.Instance.ViewCount == 1, 1f, "the helper shown");
            // The Epic Scope is dropped 6 units across and 5 ahead of the market. The helper must
            // bring it into the vault within 20 s.
            L.DebugDrop(Gear.Scope, Rarity.Epic, FortressIsland.Instance.MarketPos + new Vector3(6f, 0.3f, 5f));
            Boot.Until(() => L.Vault.Count(Gear.Scope, Rarity.Epic) == 1, 20f, "the helper bringing the drop");
        }

        [Fact]
        public void BeltFishBoughtAtTheStallAreEatenWhenHungry()
        {
            var me = OnIsland();
            MoneyManager.Instance._money.Value = Siege.Money(100);
            Talk(me, "Market");
            // Buying five belt fish for 100 shows 5 on the client at once, before any time passes.
            // After the server's answer there are still 5 and no money left.
            Assert.True(UiHost.Click("$" + Siege.Money(100)));
            Assert.Equal(5, FortressNet.Instance.ClientBackup);
            Boot.Run(0.5f);
            Assert.Equal((5, 0), (FortressNet.Instance.ClientBackup, MoneyManager.Money));
            Assert.True(Shows(L10n.T("stallBackupTitle", 5)));
            // Fullness is dropped to 5 so a belt fish is eaten within 8 s, raising it above 10 and
            // leaving 4.
            me.Vitals.Fullness = 5f;
            Boot.Until(() => me.Vitals.Fullness > 10f, 8f, "a belt fish eaten");
            Assert.Equal(4, FortressNet.Instance.ClientBackup);

            // A body scooped by the net's swing fills one place at its corpse worth.
            var body = (Creature)ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable("runningfish"), me.Transform.position + me.Transform.forward * 1.5f, Quaternion.identity);
            body.ServerKillOnSpawn();
            // The corpse is registered at a worth of 3. Escape closes the stall, F is pressed and
            // a left click swings, after which the net must hold one body worth 3.
            FortressNet.Instance.ServerAddCorpse(body, 3);
            Press(Key.Escape);
            Press(Key.F);
            Mouse.current.Set(0, true); Boot.Run(0.1f); Mouse.current.Set(0, false); Boot.Run(0.3f);
            Assert.Equal((1, 3), (FortressNet.Instance.ClientNet.count, FortressNet.Instance.ClientNet.value));
        }

        // ------------------------------------------------------------------ the rules under them

        [Fact]
        public void HelperPricesRiseToTheSeagullsAndMaxedRowsAreNeitherOfferedNorSold()
        {
            // A negative price means the row is not on offer. At 4 helpers the four rows cost 350,
            // 40, 50 and 800, and the hire price rises to 500 at 5 helpers.
            var v = new VaultData { Helpers = 4 };
            Assert.Equal((350, 40, 50, 800), (Helpers.PriceOf(0, v), Helpers.PriceOf(1, v), Helpers.PriceOf(2, v), Helpers.PriceOf(3, v)));
            v.Helpers = 5;
            Assert.Equal(500, Helpers.PriceOf(0, v));
            // At 10 helpers, speed and load at 40 and the oven owned, every row is refused. Row 4
            // is refused even on a fresh vault.
            v.Helpers = 10;
            v.HelperSpeed = v.HelperLoad = 40;
            v.Oven = true;
            Assert.All(new byte[] { 0, 1, 2, 3, 5 }, w => Assert.True(Helpers.PriceOf(w, v) < 0));
            Assert.True(Helpers.PriceOf(4, new VaultData()) < 0);

            var me = OnIsland();
            var guest = Guest();
            MoneyManager.Instance._money.Value = Siege.Money(100000);
            // The live vault is maxed the same way and synced before the market window opens.
            L.Vault.Helpers = 10;
            L.Vault.HelperSpeed = L.Vault.HelperLoad = 40;
            L.Vault.Oven = true;
            L.RequestVaultSync();
            Talk(me, "Market");
            Assert.True(Shows(L10n.T("helperHireShort", 6)));
            // Three rows must read helperMaxed, and neither a maxed nor an owned label may be
            // clickable.
            Assert.Equal(3, UiHost.VisibleTexts().Count(t => t == L10n.T("helperMaxed")));
            Assert.False(UiHost.Click(L10n.T("helperMaxed")) || UiHost.Click(L10n.T("helperOwned")));
            // Buy requests sent straight to the server for rows 0 to 3 must change nothing and
            // cost nothing. The guest's last HelperViews must list five helpers of kind 0 followed
            // by five of kind 1.
            for (byte w = 0; w < 4; w++) InstanceFinder.ClientManager.Broadcast(new HelperBuy { What = w });
            Boot.Run(0.5f);
            Assert.Equal((10, 40, 40, Siege.Money(100000)), (L.Vault.Helpers, L.Vault.HelperSpeed, L.Vault.HelperLoad, MoneyManager.Money));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 1, 1, 1, 1, 1 }, guest.Last<HelperViews>().Views.Select(h => h.Kind));
        }

        [Fact]
        public void ServerDropsModExpandAndEnhanceRequestsMadeOnAStaleView()
        {
            var me = OnIsland();
            // There are 100 scales to spend, and a Legendary Scope is given so it can be enhanced.
            FortressPlugin.Instance.DebugScales(100);
            L.ServerGive(Gear.Scope, Rarity.Legendary);
            // A double click: both sent before the vault's answer came back.
            for (int i = 0; i < 2; i++)
            {
                // Each request carries Count 0, the level the client last saw. The first of each
                // pair moves that level to 1, so the copy sent on the same view is dropped.
                InstanceFinder.ClientManager.Broadcast(new VaultRequest { Action = VaultAction.Mod, Gear = Gear.Pistol, Slot = WeaponMods.Bullets, Count = 0 });
                InstanceFinder.ClientManager.Broadcast(new VaultRequest { Action = VaultAction.Expand, Slot = (byte)Expansion.Storage, Count = 0 });
                InstanceFinder.ClientManager.Broadcast(new VaultRequest { Action = VaultAction.Enhance, Gear = Gear.Scope, Rarity = Rarity.Legendary, Count = 0 });
            }
            Boot.Run(0.5f);
            Assert.Equal((1, 1, 1), (L.Vault.ModOf(Loot.KeyOf(me), Gear.Pistol, WeaponMods.Bullets), L.Vault.BoughtOf(Expansion.Storage), L.Vault.EnhanceOf(Gear.Scope)));
            // Only one buy of each kind is charged: 100 − 8 − 20 − 15 = 57 scales remain.
            Assert.Equal(100 - 8 - 20 - 15, L.Vault.Scales);
        }

        [Fact]
        public void SellAllTakesTheHostsSecondClickAndCountsItsScalesOnce()
        {
            var me = OnIsland();
            L.ServerGive(Gear.Scope, Rarity.Epic, 2);
            Talk(me, "Vault");
            // The first click only asks for confirmation, so both Epic Scopes are still there. The
            // confirm button is labelled with the count 2.
            Assert.True(UiHost.Click(L10n.T("vaultSellEverything")));
            Boot.Run(0.3f);
            Assert.Equal(2, L.Vault.Count(Gear.Scope, Rarity.Epic));
            Assert.True(UiHost.Click(L10n.T("vaultSellAgain", 2)));
            Boot.Run(0.5f);
            // After the confirm, nothing is owned. The 16 scales show once in the vault and once
            // in the round's income, not doubled.
            Assert.Equal((0, 16, 16), (L.Vault.Owned.Count, L.Vault.Scales, L.RoundScaleIncome));
        }

        [Fact]
        public void WindowGreysOutWhatTheVaultWouldRefuseAndOffersItOnceItWouldNot()
        {
            var me = OnIsland();
            // Two Common Scopes are given. The merge and ascend buttons are shown but must refuse
            // clicks.
            L.ServerGive(Gear.Scope, Rarity.Common, 2);
            Talk(me, "Smith");
            VaultUI.Instance.DebugSelect(Gear.Scope, Rarity.Common);
            string merge = L10n.T("smithMerge", 2), ascend = L10n.T("vaultAscend", 4);
            Assert.True(Shows(merge) && Shows(ascend));
            Assert.False(UiHost.Click(merge));
            Assert.False(UiHost.Click(ascend));
            // Salvaging one scope leaves one scope and one scale. Ascend still refuses until
            // DebugScales(3) has run.
            Assert.True(UiHost.Click(L10n.T("vaultSalvage", 1)));
            Boot.Run(0.5f);
            Assert.Equal((1, 1), (L.Vault.Count(Gear.Scope, Rarity.Common), L.Vault.Scales));
            Assert.False(UiHost.Click(ascend));
            FortressPlugin.Instance.DebugScales(3);
            Boot.Run(0.5f);
            // Ascend then uses the last Common to make a Rare and leaves no scales.
            Assert.True(UiHost.Click(ascend));
            Boot.Run(0.5f);
            Assert.Equal((0, 1, 0), (L.Vault.Count(Gear.Scope, Rarity.Common), L.Vault.Count(Gear.Scope, Rarity.Rare), L.Vault.Scales));
        }
    }
}
