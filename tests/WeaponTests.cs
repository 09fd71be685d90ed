// The mod weapons, the absorber, weapon mods on the game's guns and the actives (jobs 18-21), driven through the
// plug-in in the stand-in game by a player holding each weapon and firing at fish; then the rules they rest on:
// star value, heat and overheat, magazine and cooldown.
using System.Linq;
using BranoVo;
using FishNet;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Fortress.Tests
{
    public class WeaponTests
    {
        // A fresh game with the local player holding one copy of the line.
        static Player Holding(Gear g, Rarity r = Rarity.Common, int stars = 0)
        {
            // Boot.Game starts a new game and hands back its local player, so each test and each
            // loop pass starts from a fresh state.
            var me = Boot.Game();
            // The weapon is spawned one metre in front of the player with the requested rarity and
            // star count and is picked up at once, so it becomes the held item.
            WeaponItems.ServerSpawn(g, r, me.Transform.position + Vector3.forward, stars).PickUp(me, true, true);
            return me;
        }

        // A fish on the ground `ahead` metres in front of the player, held still (it would flop about), aimed at.
        static Creature Foe(Player me, float ahead, string kind = "shark")
        {
            var c = (Creature)Put(me, ahead, kind);
            // Kinematic keeps the fish where it was put, so the yaw and pitch computed by Aim stay
            // on target for the whole test.
            c.Rig.isKinematic = true;
            // Aims half a metre above the fish's origin, so shots hit its body rather than the
            // ground at its base.
            Aim(me, c.transform.position + Vector3.up * 0.5f);
            return c;
        }

        static Item Put(Player me, float ahead, string kind)
        {
            var it = ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable(kind), me.Transform.position + Vector3.forward * ahead, Quaternion.identity);
            // Half a second passes before the item is returned, so it exists in the running game
            // when the caller aims at it.
            Boot.Run(0.5f);
            return it;
        }

        // Turns the camera onto a point with the mouse, as a player would.
        static void Aim(Player me, Vector3 at)
        {
            var d = at - me.CamObject.position;
            // Yaw comes from atan2(dx, dz) and is set directly by teleporting in place; only the
            // pitch goes through the mouse.
            me.LocalTeleport(me.Transform.position, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            // Pitch is negative when the point is above the camera. Example: a point 1 m up and 1
            // m away gives -45.
            float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            // A 2000-pixel upward move pins the camera at its upper limit, so the next move starts
            // from a known angle whatever the current one is.
            Mouse.current.SetPosition(Mouse.current.position.ReadValue() + new Vector2(0f, 2000f));
            Boot.Run(Host.Step);
            // The offset assumes the limit is -89 degrees and a tenth of a degree per pixel.
            // Example: a level target (pitch 0) moves the mouse down 890 pixels; pitch -45 moves
            // it down 440.
            Mouse.current.SetPosition(Mouse.current.position.ReadValue() - new Vector2(0f, (pitch + 89f) * 10f));
            Boot.Run(Host.Step);
        }

        /// <summary>
        /// Button 0 fires and button 1 absorbs, as the tests use them. The extra 0.05 s lets the
        /// release be processed before the caller checks anything.
        /// </summary>
        static void Hold(int button, float seconds) { Mouse.current.Set(button, true); Boot.Run(seconds); Mouse.current.Set(button, false); Boot.Run(0.05f); }

        static void Press(Key key, bool shift = false)
        {
            // Shift is pressed together with the key for one step, which makes Press(Key.K, shift:
            // true) a distinct action, and it is always released again afterwards.
            Keyboard.current.Set(Key.LeftShift, shift);
            Keyboard.current.Set(key, true);
            Boot.Run(Host.Step);
            Keyboard.current.Set(key, false);
            Keyboard.current.Set(Key.LeftShift, false);
            Boot.Run(0.05f);
        }

        /// <summary>
        /// Matches a substring of any visible UI text, so "8 / 8" also matches inside longer
        /// labels.
        /// </summary>
        static bool Shows(string text) => UiHost.VisibleTexts().Any(t => t.Contains(text));

        [Fact]
        public void EveryThemedGunHurtsTheFishItIsFiredAtOrLeavesItsStatus()
        {
            // Each entry gives the gear, the rarity to spawn it at, and a check for the status it
            // should leave. A null check means the test looks at damage instead.
            var guns = new (Gear g, Rarity r, System.Func<Creature, bool> left)[]
            {
                (Gear.Laser, Rarity.Common, null), (Gear.PoisonGas, Rarity.Common, Weapons.IsPoisoned),
                (Gear.Boomerang, Rarity.Common, null), (Gear.SharkWhistle, Rarity.Common, null),
                (Gear.BubbleGun, Rarity.Common, c => Siege.Instance.IsBubbled(c)), (Gear.Hook, Rarity.Common, null),
                (Gear.Whirlpool, Rarity.Common, null), (Gear.Conch, Rarity.Common, null),
                (Gear.NetLauncher, Rarity.Legendary, Weapons.IsNetted), (Gear.JellyGun, Rarity.Common, null),
                (Gear.WaterCannon, Rarity.Common, Weapons.IsWet), (Gear.PufferBomb, Rarity.Common, Weapons.IsPoisoned),
                (Gear.StarThrower, Rarity.Common, null), (Gear.LobsterClaw, Rarity.Common, null),
                (Gear.Rocket, Rarity.Common, null), (Gear.Gatling, Rarity.Common, null),
            };
            foreach (var (g, r, left) in guns)
            {
                var me = Holding(g, r);
                var foe = Foe(me, 6f);
                // Laser, WaterCannon and Gatling fire while the button is held, so they get a full
                // second; every other gun gets a 0.05 s tap.
                Hold(0, g is Gear.Laser or Gear.WaterCannon or Gear.Gatling ? 1f : 0.05f);
                if (left != null) Boot.Until(() => left(foe), 3f, g + "'s status");
                else Boot.Until(() => foe._hp.Value < 80, 3f, g + "'s damage");
                // The card for the held gear must show its catalog name.
                Assert.True(Shows(GearCatalog.Name(g)), g + "'s card");
                Assert.Equal(0, Host.Exceptions);
            }
        }

        [Fact]
        public void MagazineGunCountsItsRoundsOnTheCardReloadsItselfAndOnR()
        {
            var me = Holding(Gear.StarThrower, Rarity.Rare);
            Assert.Equal(GearCatalog.Label(Gear.StarThrower, Rarity.Rare), me.Holding.HeldItem.GetName());
            // The lava whale is placed 20 m away, which is far enough that a single star should
            // not kill it.
            var foe = Foe(me, 20f, "lavawhale");
            // A rare star thrower shows a full magazine of eight rounds.
            Assert.True(Shows("8 / 8"));
            Hold(0, 0.05f);
            Assert.True(Shows("7 / 8") && foe._hp.Value < foe.MaxHp);
            // The 0.3 s gap lets the last shot finish before R forces a reload of the partly used
            // magazine.
            Boot.Run(0.3f);
            Press(Key.R);
            Assert.True(Shows("reloading"));
            Boot.Until(() => Shows("8 / 8"), 3.2f, "the reload");
            // Eight spaced taps empty the magazine, and the reload then starts by itself.
            for (int i = 0; i < 8; i++) { Hold(0, 0.05f); Boot.Run(0.3f); }
            Assert.True(Shows("reloading"));
            int hp = foe._hp.Value;
            Hold(0, 0.05f);
            // A tap during the reload deals no damage.
            Assert.Equal(hp, foe._hp.Value);
            Boot.Until(() => Shows("8 / 8"), 3.2f, "the reload after the last round");
        }

        [Fact]
        public void AbsorberSucksAnItemInShootsItSpitsItOutAndCopiesAWeapon()
        {
            var me = Holding(Gear.Absorber);
            var vault = Loot.Instance.Vault;
            var bottle = Put(me, 3f, "moneyinabottle");
            Aim(me, bottle.transform.position);
            // A 0.3 s hold of the right button draws in the bottle that is being aimed at. The
            // vault records it under this player's key, and the world object is destroyed.
            Hold(1, 0.3f);
            Boot.Run(0.5f);
            Assert.Equal(bottle.ID, vault.AbsorbedOf(Loot.KeyOf(me)).Id);
            // Unity's bool conversion is false for a destroyed object.
            Assert.False(bottle);
            var foe = Foe(me, 8f);
            Hold(0, 0.05f);
            // Firing shoots the absorbed item and damages the shark.
            Assert.True(foe._hp.Value < 80);
            Press(Key.R);
            Boot.Run(0.2f);
            Assert.Null(vault.AbsorbedOf(Loot.KeyOf(me)));
            // R spits the item back out: the vault entry is cleared and exactly one spawned item
            // carries the bottle's original ID.
            Assert.Single(ItemManager.Items.Values, i => i.ID == bottle.ID && i.IsSpawned);
            var rocket = WeaponItems.ServerSpawn(Gear.Rocket, Rarity.Common, me.Transform.position + Vector3.forward * 3f);
            Boot.Run(0.5f);
            Aim(me, rocket.transform.position);
            // Absorbing a weapon copies it, so the next left click fires a rocket instead of an
            // item.
            Hold(1, 0.3f);
            foe = Foe(me, 8f, "lavawhale");
            Hold(0, 0.05f);
            Boot.Until(() => foe._hp.Value < foe.MaxHp, 2f, "the copied rocket");
            Assert.Equal(0, Host.Exceptions);
        }

        [Fact]
        public void ModLevelsBoughtInTheVaultChangeTheGameGunsShot()
        {
            var me = Holding(Gear.Pistol);
            var gun = (Weapon)me.Holding.HeldItem;
            // The scales balance lets all three mod purchases go through.
            Loot.Instance.Vault.Scales = 1000;
            var foe = Foe(me, 6f, "lavawhale");
            Hold(0, 0.05f);
            // plain is the damage of one unmodded shot and mag is the stock magazine size, used
            // below as baselines.
            int plain = foe.MaxHp - foe._hp.Value, mag = gun.Attachments.AmmoPerMag;
            // _timeBetweenShots is private, so it is read through a Harmony field reference.
            float interval = AccessTools.FieldRefAccess<Weapon, float>("_timeBetweenShots")(gun);
            foreach (var track in new[] { WeaponMods.Bullets, WeaponMods.FireRate, WeaponMods.Magazine })
                InstanceFinder.ClientManager.Broadcast(new VaultRequest { Action = VaultAction.Mod, Gear = Gear.Pistol, Slot = (byte)track });
            Boot.Run(0.5f);
            int hp = foe._hp.Value;
            Hold(0, 0.05f);
            Assert.True(hp - foe._hp.Value > plain);
            Assert.True(AccessTools.FieldRefAccess<Weapon, float>("_timeBetweenShots")(gun) < interval);
            Assert.True(gun.Attachments.AmmoPerMag > mag);
            Assert.True(gun.GetReloadAudioSequenceSpeedMultiplier() > 1f);
            // A single purchase on the Bullets track shows as level 1.
            Assert.True(Shows("Bullets Lv1"));
        }

        [Fact]
        public void KUsesTheActiveWithACooldownPanelAndShiftKCycles()
        {
            // Each tuple is a config section, key and value.
            var me = Boot.Game(("Island", "Unlock", "Always"), ("Island", "RevealSeen", "true"));
            Boot.Until(() => FortressIsland.Instance.Exists, 10f, "the island");
            FortressPlugin.Instance.StartRound(FortressIsland.Instance.CorePos);
            var vault = Loot.Instance.Vault;
            vault.Add(Gear.Overclock, Rarity.Rare);
            vault.Add(Gear.Decoy, Rarity.Common, 2);
            vault.Add(Gear.Shockwave, Rarity.Common);
            // Sync pushes the vault contents to the client so the actives panel can show them.
            InstanceFinder.ClientManager.Broadcast(new VaultRequest { Action = VaultAction.Sync });
            Boot.Run(0.5f);
            // Overclock is first of three actives and ready.
            Assert.True(Shows("Overclock") && Shows("ready") && Shows("1/3"));
            Press(Key.K);
            Boot.Run(0.2f);
            Assert.True(Turrets.OverclockUntil > Time.time);
            Assert.Equal(0, vault.Count(Gear.Overclock, Rarity.Rare));
            // With the Overclock spent, the panel moves to Decoy and shows the remaining shared
            // cooldown.
            Assert.True(Shows("Decoy") && Shows("3s"));
            Press(Key.K);
            Boot.Run(0.2f);
            // K during the cooldown spends nothing, so both decoys remain.
            Assert.Equal(2, vault.Count(Gear.Decoy, Rarity.Common));
            Press(Key.K, shift: true);
            // Only two actives remain, so Shift+K steps to Shockwave as 2/2 and then wraps back to
            // Decoy as 1/2.
            Assert.True(Shows("Shockwave") && Shows("2/2"));
            Press(Key.K, shift: true);
            Assert.True(Shows("Decoy") && Shows("1/2"));
            Boot.Until(() => Shows("ready"), 3f, "the cooldown");
            Press(Key.K);
            Boot.Run(0.2f);
            Assert.Equal(1, vault.Count(Gear.Decoy, Rarity.Common));
        }

        [Fact]
        public void AWalkerLuredByADecoyLeavesTheCoreAlone()
        {
            Boot.Game(("Island", "Unlock", "Always"), ("Island", "RevealSeen", "true"));
            Boot.Until(() => FortressIsland.Instance.Exists, 10f, "the island");
            FortressPlugin.Instance.StartRound(FortressIsland.Instance.CorePos);
            var lure = FortressIsland.Instance.Center + new Vector3(12f, 1f, 12f);
            // The lure is placed off to the side of the island's centre. The runner is spawned
            // five metres from it.
            Siege.Instance.ServerDecoy(lure, 30f);
            int core = Siege.Instance.CoreHp;
            FortressPlugin.Instance.ServerSpawnMinion(EnemyKind.Runner, lure + new Vector3(5f, 0f, 0f));
            Boot.Run(8f);
            // The core's hp is unchanged after eight seconds.
            Assert.Equal(core, Siege.Instance.CoreHp);
        }

        [Fact]
        public void TheHeldCopysStarsElseTheVaultsBestStarRaiseTheShot()
        {
            var me = Holding(Gear.Rocket, Rarity.Common, stars: 3);
            var foe = Foe(me, 10f, "lavawhale");
            Hold(0, 0.05f);
            Boot.Run(0.5f);
            // A held copy with three stars turns a 40 hit into round(40 × 1.24) = round(49.6) =
            // 50, which is 8 % per star.
            Assert.Equal(Mathf.RoundToInt(40f * 1.24f), foe.MaxHp - foe._hp.Value);
            me.Holding.HeldItem.DestroyItem();
            Loot.Instance.Vault.AddStar(Gear.Rocket, Rarity.Common, 2);
            // The new copy is spawned with no star count, so the vault's best of two stars
            // applies: round(40 × 1.16) = round(46.4) = 46.
            WeaponItems.ServerSpawn(Gear.Rocket, Rarity.Common, me.Transform.position).PickUp(me, true, true);
            // The 1.6 s wait lets the previous shot's cooldown run out before the next shot.
            Boot.Run(1.6f);
            Aim(me, foe.transform.position + Vector3.up * 0.5f);
            int hp = foe._hp.Value;
            Hold(0, 0.05f);
            Boot.Run(0.5f);
            Assert.Equal(Mathf.RoundToInt(40f * 1.16f), hp - foe._hp.Value);
        }

        [Fact]
        public void LaserRampsUpThenOverheatsForTwoSecondsAndFiresAgain()
        {
            var me = Holding(Gear.Laser);
            var foe = Foe(me, 8f, "lavawhale");
            Mouse.current.Set(0, true);
            Boot.Run(1f);
            int first = foe.MaxHp - foe._hp.Value, hp = foe._hp.Value;
            Boot.Run(1f);
            // The second second of holding deals more damage than the first, which shows the ramp.
            Assert.True(hp - foe._hp.Value > first);
            Boot.Run(2.7f);
            hp = foe._hp.Value;
            // By 4.7 s the laser has overheated, so 1.6 s of holding deals nothing.
            Boot.Run(1.6f);
            Assert.Equal(hp, foe._hp.Value);
            Boot.Run(0.5f);
            // Half a second later the laser is firing again.
            Assert.True(foe._hp.Value < hp);
            Mouse.current.Set(0, false);
        }

        [Fact]
        public void ACooldownHoldsTheNextShotAndTheRateModShortensIt()
        {
            var me = Holding(Gear.Rocket);
            var foe = Foe(me, 10f, "lavawhale");
            var at = foe.transform.position;
            int Shot()
            {
                // Each Shot call takes about 0.55 s in all: the 0.05 s hold, the 0.05 s release
                // and the 0.45 s wait.
                foe.transform.position = at;   // back from where the last blast threw it
                int hp = foe._hp.Value;
                Hold(0, 0.05f);
                Boot.Run(0.45f);
                return hp - foe._hp.Value;
            }
            Assert.True(Shot() > 0);
            // A second shot about 0.55 s after the first is held back by the cooldown.
            Assert.Equal(0, Shot());
            Boot.Run(0.7f);
            // After a further 0.7 s the next shot goes off.
            Assert.True(Shot() > 0);
            // Rate level 5 is written straight into the vault's mod table under this player's key.
            Loot.Instance.Vault.Mods[(Loot.KeyOf(me), Gear.Rocket, WeaponMods.Rate)] = 5;
            Boot.Run(1.6f);
            Assert.True(Shot() > 0);
            Boot.Run(0.45f);
            // With the rate mod, a shot about 1 s after the previous one hits.
            Assert.True(Shot() > 0);
        }

        [Fact]
        public void ARocketBlastSetsOffThePoisonCloudItHitsAndThrowsLooseItems()
        {
            var me = Holding(Gear.PoisonGas);
            var foe = Foe(me, 10f, "lavawhale");
            // The bottle lies 2 m beside the fish so the blast can reach it.
            var bottle = ItemManager.Instance.SpawnNewItem(GameInfo.GetSpawnable("moneyinabottle"), foe.transform.position + Vector3.right * 2f, Quaternion.identity);
            Hold(0, 0.05f);
            Boot.Until(() => Weapons.IsPoisoned(foe), 2f, "the poison");
            me.Holding.HeldItem.DestroyItem();
            WeaponItems.ServerSpawn(Gear.Rocket, Rarity.Common, me.Transform.position).PickUp(me, true, true);
            Aim(me, foe.transform.position + Vector3.up * 0.5f);
            var lying = bottle.transform.position;
            int hp = foe._hp.Value;
            Hold(0, 0.05f);
            Boot.Until(() => hp - foe._hp.Value >= 40, 1f, "the blast");
            // The hit must reach the rocket's 40 plus round(4.5 × 2.5) = 11 from the poison cloud
            // it set off, so at least 51 in all.
            Assert.True(hp - foe._hp.Value >= 40 + Mathf.RoundToInt(4.5f * 2.5f));
            Boot.Run(0.2f);
            // The blast must have thrown the loose bottle more than half a metre from where it
            // lay.
            Assert.True((bottle.transform.position - lying).magnitude > 0.5f);
        }
    }
}
