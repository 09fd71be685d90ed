/*
 * Tests weapon mod tracks from start to finish. After waiting for the island and reviving, it
 * clears the local player's mods, sets scales to 5000, and logs the base stats of every game gun.
 * It then starts a round and measures, with mods at level 0 and at 5: rocket shots against two
 * Tank minions, SMG damage, fire interval, magazine size and reload, and bow draw speed, plus a
 * mod the bow should refuse. Next it presses the smithy mods tab buttons and checks their cost in
 * scales, and puts modded weapons on the hotbar to read their badges. Mods are written on the
 * host's VaultData V and then compared with loot.ClientVault after waits; the local ClearMods and
 * SetMod share key, V and loot with the coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo
{
    public partial class AutoTest : MonoBehaviour
    {
        System.Collections.IEnumerator ModsScenario()
        {
            FortressIsland island = FortressIsland.Instance;
            FortressPlugin plugin = FortressPlugin.Instance;
            Loot loot = Loot.Instance;
            // A Unity object converts to bool, so this waits until the island exists, then reads
            // it again.
            yield return Until(() => FortressIsland.Instance, 30f, "fortress island");
            island = FortressIsland.Instance;
            if (!PlayerManager.InGodMode)
            {
                PlayerManager.ToggleGodMode();
            }
            IgnorePlayers = true;
            Tips.Show.Value = false;
            yield return Revive();
            Player me = Player.LocalPlayer;
            // V.Mods is keyed by (player key, gear, track), so this key selects only the local
            // player's entries.
            ulong key = Loot.KeyOf(me);
            VaultData V = loot.Vault;
            Vector3 c = island.Center;
            float r = 1.1f;
            // Keys are copied with ToList before removal, since removing from a dictionary while
            // enumerating its keys throws.
            foreach ((ulong, Gear, int) k in V.Mods.Keys.Where(m => m.Item1 == key).ToList())
            {
                V.Mods.Remove(k);
            }
            // Scales are set to a known amount so the scale cost of the buttons pressed later can
            // be checked.
            V.Scales = 5000;
            loot.SaveVault();
            foreach (Gear kind in GearCatalog.WeaponKinds.Where(GearCatalog.IsGameGun))
            {
                Attachments att = WeaponMods.PrefabAttachments(kind);
                Weapon w = WeaponItems.Prefab(kind, Rarity.Common) as Weapon;
                // Bullet damage of track 0 at levels 0–5, or "no attachments" when the prefab has
                // none.
                string dmg = att ? string.Join(" / ", Enumerable.Range(0, 6).Select(l => WeaponMods.BulletDamage(att, 0, l))) : "no attachments";
                Note(string.Format("{0}: bullets Lv0-5 {1}; mag {2}, every {3:0.###} s, waits for its shot's animation {4}", kind, dmg,
                    att ? WeaponMods.DefaultMag(att) : -1, w ? WeaponMods.Interval(w) : -1f, w && WeaponMods.AnimGated(w))
                    + (kind == Gear.Bow && att ? string.Format(", draw speed {0:0.##}", att.ChargeSpeed) : ""));
            }
            me.LocalTeleport(c + FortressIsland.ReadyLocal + Vector3.up * r, 0f, true);
            plugin.TestKey(Key.F9, false, false);
            // Waits for build time as well as a running round; build time is then extended so it
            // can't run out during the test.
            yield return Until(() => plugin.Running && plugin.InBuildTime, 15f, "round start");
            plugin.DebugExtendBuild(3000f);
            float ga = FortressIsland.GapAngles[0] * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(ga), 0f, Mathf.Sin(ga));
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Each pass clears rocket mods, raises tracks 0–2 to the level, clears enemies and
            // resets, then fires at two Tanks.
            int[] levels = new int[] { 0, 5 };
            foreach (int lv in levels)
            {
                ClearMods(Gear.Rocket);
                if (lv > 0)
                {
                    yield return SetMod(Gear.Rocket, 0, lv);
                    yield return SetMod(Gear.Rocket, 1, lv);
                    yield return SetMod(Gear.Rocket, 2, lv);
                }
                plugin.DebugKillAll();
                FortressNet.Instance.ServerReset(false);
                yield return new WaitForSecondsRealtime(0.8f);
                Vector3 spot = GroundAt(c + dir * 6f);
                Vector3 eye = spot + UnityEngine.Vector3.up * 1.6f;
                // The neighbour stands 4.2 m to the side of the aimed target, to tell whether the blast reaches it.
                Vector3 targ = GroundAt(c + dir * 20f);
                me.LocalTeleport(spot + UnityEngine.Vector3.up * 0.2f, YawTo(eye, targ), true);
                // a stands on the aimed target and b is 4.2 m to the side; both are slowed through
                // Siege before the shots.
                Creature a = plugin.ServerSpawnMinion(EnemyKind.Tank, targ + UnityEngine.Vector3.up * 1.5f);
                Creature b = plugin.ServerSpawnMinion(EnemyKind.Tank, GroundAt(targ + side * 4.2f) + UnityEngine.Vector3.up * 1.5f);
                foreach (Creature c2 in new Creature[] { a, b })
                {
                    if (c2)
                    {
                        Siege.Instance.Slow(c2, 1f, 60f);
                    }
                }
                Equip(Gear.Rocket, eye + dir * 0.6f);
                yield return new WaitForSecondsRealtime(1.5f);
                int haA = a ? a._hp.Value : 0;
                int haB = b ? b._hp.Value : 0;
                int shotsBefore = Tally("weapon_Rocket");
                // The distance between the two Tanks, compared with the blast radius 3 + TraitAdd
                // to decide whether b should lose hp.
                float gap = a && b ? (b.transform.position - a.transform.position).magnitude : -1f;
                Vector3 aim = (a ? a.transform.position : targ) + UnityEngine.Vector3.up * 0.5f - eye;
                // Two shots 1.1 s apart from eye height; the note expects both to go off only with
                // mods (2) and one without (1).
                Weapons.Instance.ServerFire(me, new WeaponFire { Phase = 0, Origin = eye, Dir = aim.normalized });
                yield return new WaitForSecondsRealtime(1.1f);
                Weapons.Instance.ServerFire(me, new WeaponFire { Phase = 0, Origin = eye, Dir = aim.normalized });
                yield return new WaitForSecondsRealtime(1.2f);
                int haA2 = a ? a._hp.Value : 0;
                int haB2 = b ? b._hp.Value : 0;
                float bonus = WeaponMods.TraitAdd(Gear.Rocket, lv);
                // For example, at Lv5 with a bonus of 1.5 the blast is 4.5 m, so a gap of 4.2 m
                // expects "some" damage to b; at Lv0 the blast is 3 m and b should lose none.
                Note(string.Format("rocket mods Lv{0}: shots that went off {1}/2 (expect {2}), the fish it hit lost {3}, the one {4:0.0} m off lost {5} (blast {6:0.#} m: expect {7})",
                    lv, Tally("weapon_Rocket") - shotsBefore, lv > 0 ? 2 : 1, haA - haA2, gap, haB - haB2, 3f + bonus, gap <= 3f + bonus ? "some" : "none"));
                if (lv > 0)
                {
                    FortressPlugin.Shot("mods_rocket", 0f);
                }
                foreach (Creature c2 in new Creature[] { a, b })
                {
                    if (c2)
                    {
                        c2.ServerChangeHp(99999);
                    }
                }
            }
            foreach (int lv in new int[] { 0, 5 })
            {
                ClearMods(Gear.Smg);
                if (lv > 0)
                {
                    // All four SMG tracks are raised to the level, unlike the three rocket tracks.
                    for (int path = 0; path < 4; path++)
                    {
                        yield return SetMod(Gear.Smg, path, lv);
                    }
                }
                Vector3 spot = GroundAt(c + dir * 6f);
                Vector3 eye = spot + UnityEngine.Vector3.up * 1.6f;
                me.LocalTeleport(spot + UnityEngine.Vector3.up * 0.2f, YawTo(eye, eye + dir), true);
                Equip(Gear.Smg, eye + dir * 0.6f);
                yield return Until(() => me.Holding.HeldItem is Weapon, 5f, "the SMG in hand");
                List<string> ammo = new List<string>();
                // Six ammo samples 0.2 s apart over the first second in hand, marking any moment
                // the weapon has no holder.
                for (int t = 0; t < 6; t++)
                {
                    if (me.Holding.HeldItem is Weapon inHand)
                    {
                        ammo.Add(string.Format("{0}{1}", inHand.Ammo, inHand.Holder ? "" : "(no holder)"));
                    }
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                Note(string.Format("  SMG Lv{0} ammo in the first second: {1}", lv, string.Join(" ", ammo)));
                Weapon w = me.Holding.HeldItem as Weapon;
                // Without a weapon in hand the rest of the pass is skipped and the next level is
                // tried.
                if (w is null)
                {
                    Note("no SMG in hand");
                    continue;
                }
                // GetShotDamage, Shoot and LocalReload are private, and the Ammo setter is reached
                // by reflection as well.
                int damage = (int)AccessTools.Method(typeof(Weapon), "GetShotDamage").Invoke(w, null);
                int fresh = w.Ammo;
                // Ammo is set to 5 and one shot fired, so the reload has something to refill; the
                // wait ends when ammo equals AmmoPerMag, timed from the reload call.
                AccessTools.Property(typeof(Weapon), "Ammo").SetValue(w, 5);
                AccessTools.Method(typeof(Weapon), "Shoot").Invoke(w, null);
                float interval = WeaponMods.Interval(w);
                yield return new WaitForSecondsRealtime(0.6f);
                float reloadStart = Time.time;
                AccessTools.Method(typeof(Weapon), "LocalReload").Invoke(w, null);
                Animation anim = WeaponMods.Anim(w);
                string clip = WeaponMods.ReloadAnim(w);
                // The reload clip's speed, or -1 when there is no animation or no such clip.
                float speed = anim && !string.IsNullOrEmpty(clip) && anim[clip] ? anim[clip].speed : -1f;
                yield return Until(() => w.Ammo == w.Attachments.AmmoPerMag, 8f, "the reload");
                Note(string.Format("SMG mods Lv{0}: a shot {1} (HUD {2}), every {3:0.###} s, a load {4} (fresh in hand {5}, after reloading {6}), reload {7:0.00} s at {8:0.00}x",
                    lv, damage, WeaponMods.ShotDamage(w), interval, w.Attachments.AmmoPerMag, fresh, w.Ammo, Time.time - reloadStart, speed));
                if (lv > 0)
                {
                    FortressPlugin.Shot("mods_smg_hud", 0f);
                }
            }
            ClearMods(Gear.Bow);
            Vector3 bowEye = GroundAt(c + dir * 6f) + UnityEngine.Vector3.up * 1.6f;
            Equip(Gear.Bow, bowEye + dir * 0.6f);
            yield return Until(() => me.Holding.HeldItem is Weapon, 5f, "the bow in hand");
            yield return new WaitForSecondsRealtime(1f);
            // Draw speed of the held bow before and after raising track 1 to Lv5; the note expects
            // it scaled by 1 / TimeMult(5).
            float drawBefore = me.Holding.HeldItem is Weapon bowBefore ? bowBefore.Attachments.ChargeSpeed : -1f;
            yield return SetMod(Gear.Bow, 1, 5);
            float drawAfter = me.Holding.HeldItem is Weapon bowAfter ? bowAfter.Attachments.ChargeSpeed : -1f;
            // Applies a track 2 mod straight on V; a false result is reported as refused.
            bool refused = !V.Apply(VaultAction.Mod, Gear.Bow, Rarity.Common, 2, key);
            Note(string.Format("bow: draw speed {0:0.##} -> {1:0.##} at Lv5 (expect x{2:0.##}); a magazine mod refused {3}",
                drawBefore, drawAfter, 1f / WeaponMods.TimeMult(5), refused));
            ClearMods(Gear.Rocket);
            Vector3 look = island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(-0.2f, 1.6f, 0.45f);
            Vector3 stand = island.SmithyPos + Quaternion.Euler(0f, -90f, 0f) * new Vector3(0.6f, r + 0.2f, 2.6f);
            me.LocalTeleport(stand, YawTo(stand, look), true);
            yield return new WaitForSecondsRealtime(1f);
            VaultUI.Instance.Open(VaultUI.Desk.Smith);
            VaultUI.Instance.DebugTab(3);
            yield return new WaitForSecondsRealtime(1f);
            FortressPlugin.Shot("mods_tab_empty", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            VaultUI.Instance.DebugSelect(Gear.Rocket, Rarity.Common);
            yield return new WaitForSecondsRealtime(1f);
            int scalesBefore = loot.ClientVault.Scales;
            Button[] buttons = VaultUI.Instance.DebugButtons();
            Note(string.Format("mods tab: {0} buttons: {1}", buttons.Length,
                string.Join(" | ", buttons.Select(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text))));
            // The first button should buy rocket track 0 Lv1; the wait checks the client's copy
            // for it.
            if (buttons.Length != 0)
            {
                buttons[0].onClick.Invoke();
            }
            yield return Until(() => loot.ClientVault.ModOf(key, Gear.Rocket, 0) == 1, 5f, "power Lv1 from the button");
            Button[] more = VaultUI.Instance.DebugButtons();
            // Button 3 is pressed twice 0.6 s apart, re-read after the first press; the note
            // expects tracks 1/0/2/0. That is two first-level buys and one second-level buy,
            // costing Cost(0) × 2 + Cost(1).
            if (more.Length > 3)
            {
                more[3].onClick.Invoke();
                yield return new WaitForSecondsRealtime(0.6f);
                VaultUI.Instance.DebugButtons()[3].onClick.Invoke();
            }
            yield return new WaitForSecondsRealtime(1.5f);
            Note(string.Format("mods tab: rocket now {0}/{1}/{2}/{3} (expect 1/0/2/0), scales {4} -> {5} (expect -{6})",
                loot.ClientVault.ModOf(key, Gear.Rocket, 0), loot.ClientVault.ModOf(key, Gear.Rocket, 1),
                loot.ClientVault.ModOf(key, Gear.Rocket, 2), loot.ClientVault.ModOf(key, Gear.Rocket, 3),
                scalesBefore, loot.ClientVault.Scales, WeaponMods.Cost(0) * 2 + WeaponMods.Cost(1)));
            FortressPlugin.Shot("mods_tab_rocket", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            VaultUI.Instance.DebugSelect(Gear.Smg, Rarity.Common);
            yield return new WaitForSecondsRealtime(1f);
            FortressPlugin.Shot("mods_tab_smg", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            VaultUI.Instance.DebugSelect(Gear.Bow, Rarity.Common);
            yield return new WaitForSecondsRealtime(1f);
            FortressPlugin.Shot("mods_tab_bow", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            VaultUI.Instance.DebugTab(0);
            // A legendary laser is added on the host and saved, then awaited in the client's copy
            // before the bench screenshot.
            V.Add(Gear.Laser, Rarity.Legendary, 1);
            loot.SaveVault();
            yield return Until(() => loot.ClientVault.Count(Gear.Laser, Rarity.Legendary) > 0, 5f, "a legendary laser in the vault");
            VaultUI.Instance.DebugSelect(Gear.Laser, Rarity.Legendary);
            yield return new WaitForSecondsRealtime(1f);
            FortressPlugin.Shot("mods_bench_legend", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            VaultUI.Instance.Close();
            // The held item is added to the inventory items, nulls are dropped and Distinct keeps
            // an item listed in both from being destroyed twice; ToList copies first since the
            // inventory is changed in the loop.
            foreach (Item item in me.Inventory._items.Values.Append(me.Holding.HeldItem).Where(i => i).Distinct().ToList())
            {
                me.Inventory.RemoveItem(item);
                item.DestroyItem(0, 255);
            }
            V.Add(Gear.Rocket, Rarity.Legendary, 1);
            V.Add(Gear.Smg, Rarity.Epic, 1);
            V.Add(Gear.Bow, Rarity.Rare, 1);
            loot.SaveVault();
            Vector3 vaultSpot = island.VaultPos + Quaternion.Euler(0f, 90f, 0f) * new Vector3(-0.3f, 0.5f, 0.8f);
            me.LocalTeleport(vaultSpot, YawTo(vaultSpot, island.VaultPos), true);
            yield return new WaitForSecondsRealtime(1.5f);
            VaultUI.Instance.Open(VaultUI.Desk.Quartermaster);
            yield return new WaitForSecondsRealtime(1f);
            List<int> slots = VaultUI.Instance.DebugHotbarSlots;
            (Gear, Rarity)[] takes = new (Gear, Rarity)[] { (Gear.Rocket, Rarity.Legendary), (Gear.Smg, Rarity.Epic), (Gear.Bow, Rarity.Rare) };
            // Each weapon is paired with a hotbar slot by index, stopping at whichever list is
            // shorter.
            for (int n = 0; n < takes.Length && n < slots.Count; n++)
            {
                VaultUI.Instance.DebugHotbarTake(takes[n].Item1, takes[n].Item2, slots[n]);
                yield return new WaitForSecondsRealtime(2.5f);
            }
            VaultUI.Instance.Close();
            yield return new WaitForSecondsRealtime(1f);
            // Only active images named FortressBadge are counted; each is reported by its colour
            // as hex and its text.
            List<Image> badges = FindObjectsOfType<Image>().Where(i => i.name == "FortressBadge" && i.gameObject.activeInHierarchy).ToList();
            Note(string.Format("hotbar: {0}; badges showing {1}: ", string.Join(", ", slots.Select(slot => slot.ToString())), badges.Count)
                + string.Join(", ", badges.Select(b => ColorUtility.ToHtmlStringRGB(b.color) + " '" + b.GetComponentInChildren<TextMeshProUGUI>()?.text + "'")));
            FortressPlugin.Shot("mods_hotbar", 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            Note(string.Format("modded {0} times; errors {1}", Tally("modded"), Tally("errors")));

            // My mods on one weapon line, all gone.
            void ClearMods(Gear g)
            {
                // Matches on both the local key and the gear, so other players' and other weapons'
                // mods stay; ToList again allows removal.
                foreach ((ulong, Gear, int) k in V.Mods.Keys.Where(m => m.Item1 == key && m.Item2 == g).ToList())
                {
                    V.Mods.Remove(k);
                }
                loot.SaveVault();
            }

            // One Mod request per level from where the track stands up to lv, as the smithy's button
            // would send them, then a wait for the clients' copy to show lv.
            IEnumerator SetMod(Gear g, int track, int lv)
            {
                // Starts from the host's current level and sends one request per level with Count
                // set to that level: for a track at 2 with lv 5 it sends 2, 3 and 4. A track
                // already at lv or above sends nothing, and the wait still requires exactly lv.
                for (int n = V.ModOf(key, g, track); n < lv; n++)
                {
                    loot.ServerRequest(me, new VaultRequest { Action = VaultAction.Mod, Gear = g, Slot = (byte)track, Count = (byte)n });
                }
                yield return Until(() => loot.ClientVault.ModOf(key, g, track) == lv, 5f, g + " track " + track + " at Lv" + lv);
            }
        }
    }
}
