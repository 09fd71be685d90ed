/*
 * Small scope classes nested in AutoTest hold the state and steps of in-game test coroutines. The
 * caller fills each scope's public fields (island, local player, loot, plugin and so on) before
 * using it, and the predicates read those fields every time a wait polls them. The Look coroutines
 * teleport the player, wait one frame, aim and take a screenshot. HoldLine and Equip send vault
 * requests through Loot. Build keeps working a piece until the server lists it or four seconds
 * pass, then reports the time through a callback.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BranoVo;

public partial class AutoTest : MonoBehaviour
{
    private sealed partial class LineScope
    {
        /// <summary>
        /// Starts at the current level that V.ModOf gives and sends one Mod request per step, with
        /// Count holding the level being left. For example, from 1 to 4 it sends 1, 2 and 3. If the
        /// level is already at or above to, it sends nothing. Slot and Count are cast to byte, so
        /// values above 255 wrap.
        /// </summary>
        internal IEnumerator HoldLine(Gear g, int track, int to)
        {
            for (int n = V.ModOf(key, g, track); n < to; n++)
                loot.ServerRequest(me, new VaultRequest { Action = VaultAction.Mod, Gear = g, Slot = (byte)track, Count = (byte)n });
            // The wait reads loot.ClientVault, not V, and gives up after 5 seconds with the given
            // label.
            yield return csy.Until(() => loot.ClientVault.ModOf(key, g, track) == to, 5f, $"{g} line {track} at {to}");
        }
    }

    private sealed class BulletScope
    {
        public Attachments att;

        internal int DamageAt(int l)
        {
            // The second argument is always 0 here; only the attachments and the level vary.
            return WeaponMods.BulletDamage(att, 0, l);
        }
    }

    private sealed class ReloadScope
    {
        public Weapon w;

        internal bool NotReloading()
        {
            // True once the value alt returns for the weapon's _isReloading field is false.
            return !alt<bool>(w, "_isReloading");
        }
    }

    private sealed class FishScope
    {
        public FortressIsland island;
        public Player me;
        public Item fishKind;
        public float weight;
        public FortressPlugin plugin;

        internal bool IslandExists()
        {
            return island.Exists;
        }

        /// <summary>
        /// Aim is applied one frame after the teleport. WaitForSecondsRealtime keeps the waits in
        /// real time even if Time.timeScale changes. A null shot skips both the screenshot and its
        /// 0.4 s wait.
        /// </summary>
        internal IEnumerator Look(Vector3 eye, Vector3 at, string shot, float pitch, float wait = 1.2f)
        {
            me.LocalTeleport(eye, YawTo(eye, at), true);
            yield return null;
            Aim(YawTo(eye, at), pitch);
            yield return new WaitForSecondsRealtime(wait);
            if (shot != null)
            {
                FortressPlugin.Shot(shot, 0f);
                yield return new WaitForSecondsRealtime(0.4f);
            }
        }

        internal int LooseFishCount()
        {
            // Counts every spawned item that is not being destroyed, not held, not in an
            // inventory, and is either no creature or a dead one, within 51 units on the island.
            // It is not limited to fish.
            return FindObjectsOfType<Item>().Count(i =>
                i && i.IsSpawned && !i.IsDestroying && !i.Holder && !i.IsInInventory &&
                (!i.Creature || i.Creature.IsDead) && island.OnIsland(i.transform.position, 51f));
        }

        internal Item SpawnDeadFish(Vector3 at)
        {
            // The copy is parented under DynamicObjectsHolder and killed before Server.Spawn, so
            // it enters the network already dead.
            Item fish = Instantiate(fishKind, at, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
            fish.Creature.ServerKillOnSpawn();
            Server.Instance.Spawn(fish.gameObject, null, default(Scene));
            return fish;
        }

        internal bool IsWeighedFish(Item i)
        {
            // Matches on item ID plus RandomizedWeight within 0.001, which singles out a fish
            // whose weight the caller stored in weight.
            return i && i.IsSpawned && i.ID == fishKind.ID && Mathf.Abs(i.RandomizedWeight - weight) < 0.001f;
        }

        internal bool IsAtMarket(Item i)
        {
            // A squared distance under 16 means within 4 units of MarketPos.
            return i && i.IsSpawned && i.Creature && i.Creature.IsDead &&
                   (i.transform.position - island.MarketPos).sqrMagnitude < 16f;
        }

        internal bool Running()
        {
            return plugin.Running;
        }

        internal bool Stopped()
        {
            return !plugin.Running;
        }
    }

    private sealed class ViewScope
    {
        public FortressIsland island;
        public Player me;

        internal bool IslandExists()
        {
            return island.Exists;
        }

        internal IEnumerator Look(Vector3 eye, Vector3 at, string shot, float pitch)
        {
            me.LocalTeleport(eye, YawTo(eye, at), true);
            yield return null;
            Aim(YawTo(eye, at), pitch);
            yield return new WaitForSecondsRealtime(1.5f);
            FortressPlugin.Shot(shot, 0f);
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }

    private sealed class SmithyScope
    {
        public FortressIsland island;
        public Player me;
        public Loot loot;
        public int before;
        public Vector3 back;

        internal bool IslandExists()
        {
            return island.Exists;
        }

        internal string Describe(Keeper k)
        {
            // The position is given relative to the island center, to one decimal.
            return $"{k.Role} at {k.transform.position - island.Center:F1}";
        }

        internal IEnumerator Look(Vector3 eye, Vector3 at, string shot, float pitch = 8f)
        {
            me.LocalTeleport(eye, YawTo(eye, at), true);
            yield return null;
            Aim(YawTo(eye, at), pitch);
            yield return new WaitForSecondsRealtime(1.2f);
            FortressPlugin.Shot(shot, 0f);
            yield return new WaitForSecondsRealtime(0.4f);
        }

        internal bool GotThreeMore()
        {
            // Counts common ingots at level 0. The caller must set before to the earlier count,
            // and this turns true once it has grown by three or more.
            return loot.Vault.Count(Gear.Ingot, Rarity.Common, 0) >= before + 3;
        }

        internal string DistanceFromCounter(Item x)
        {
            return (x.transform.position - island.SmithyCounter).magnitude.ToString("0.0") + "m from the counter";
        }

        internal bool IsDead()
        {
            return !PlayerManager.AlivePlayers.Contains(me);
        }

        internal bool IsAlive()
        {
            return PlayerManager.AlivePlayers.Contains(me);
        }

        internal string DescribeCapsule(CapsuleCollider cc)
        {
            // Y values are relative to back.y, so back must be set first.
            return $"{PathOf(cc.transform)} center {cc.center.y:F2} height {cc.height:F2} r {cc.radius:F2} scale {cc.transform.lossyScale.y:F2} at {cc.transform.position.y - back.y:F2}";
        }
    }

    private sealed class SkinScope
    {
        public FortressIsland island;
        public SkinManager sm;
        public GameObject copy;

        internal bool IslandExists()
        {
            return island.Exists;
        }

        internal void Dress(string clothes, Vector3 skin)
        {
            // The clothes argument must name a Clothes field of SkinManager. Renderers are matched
            // by exact name, but every renderer gets the skin color, with the other three colors
            // set to zero.
            Clothes outfit = AccessTools.Field(typeof(SkinManager), clothes).GetValue(sm) as Clothes;
            foreach (SkinnedMeshRenderer r in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.name == "Outfit")
                    r.sharedMesh = outfit.OutfitMesh;
                if (r.name == "Hat")
                    r.sharedMesh = outfit.HatMesh;
                if (r.name == "Accessory")
                    r.sharedMesh = outfit.AccessoryMesh;
                ShaderManager.SetPlayerColors(r, skin, default(Vector3), default(Vector3), default(Vector3));
            }
        }
    }

    private sealed class GapScope
    {
        public FortressIsland island;
        public FortressPlugin plugin;
        public Vector3 center;

        internal bool IslandExists()
        {
            return island.Exists;
        }

        internal bool Running()
        {
            return plugin.Running;
        }

        internal bool InBuildTime()
        {
            return plugin.InBuildTime;
        }

        internal Vector3 GapPoint(int i, float r)
        {
            // Takes an angle in degrees from GapAngles and returns a point r units out from
            // center, raised 3 units. For example, 90° with r = 10 gives roughly center + (0, 3,
            // 10).
            float a = FortressIsland.GapAngles[i] * Mathf.Deg2Rad;
            return center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r + Vector3.up * 3f;
        }
    }

    private sealed class BuildScope
    {
        public FortressIsland island;
        public FortressPlugin plugin;
        public float c;
        public BuildSystem bs;
        public Construction con;
        public float tw;
        public float tg;
        public float tc;
        public Vector3 gunPos;
        public int gunId;
        public Vector3 wallPos;
        public int wallId;

        internal bool IslandExists()
        {
            return island.Exists;
        }

        internal bool Running()
        {
            return plugin.Running;
        }

        internal Vector3 Snap(Vector3 w)
        {
            // Moves x and z to the middle of their c-sized cell. With c = 2 and x = 3.1,
            // floor(1.55) = 1, giving 1.5 × 2 = 3. A ray from 5 units above, 12 units long on the
            // level layer, sets y. On a miss, y stays at w.y + 5.
            Vector3 p = new Vector3((Mathf.Floor(w.x / c) + 0.5f) * c, w.y + 5f, (Mathf.Floor(w.z / c) + 0.5f) * c);
            if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 12f, (int)GameInfo.LevelLayer))
                p.y = hit.point.y;
            return p;
        }

        internal bool Placed(Vector3 pos)
        {
            // A piece counts as placed when any server piece lies within 0.1 units (squared 0.01).
            return bs.ServerPieces.Any(p => (p.Pos - pos).sqrMagnitude < 0.01f);
        }

        internal IEnumerator Build(PieceType t, Vector3 pos, bool teammate, string shotAt, Action<float> done)
        {
            float t0 = Time.time;
            float next = 0f;
            bool shot = false;
            // Every 0.15 s it works the piece locally. With teammate set, it also sends server
            // work under id 777777 as a second builder. It takes one screenshot after 0.45 s. It
            // stops once the piece is placed or after 4 s of scaled Time.time, then passes the
            // elapsed seconds, or -1 if nothing was placed, to done.
            while (!Placed(pos) && Time.time - t0 < 4f)
            {
                if (Time.time >= next)
                {
                    next = Time.time + 0.15f;
                    con.Work(t, pos, 0f);
                    if (teammate)
                        con.ServerWork(777777, new BuildWork { Type = t, Pos = pos, RotY = 0f });
                }
                if (shotAt != null && !shot && Time.time - t0 > 0.45f)
                {
                    shot = true;
                    FortressPlugin.Shot(shotAt, 0f);
                }
                yield return null;
            }
            done(Placed(pos) ? Time.time - t0 : -1f);
        }

        /// <summary>
        /// StoreTw, StoreTg and StoreTc serve as Build's done callbacks, so each can hold -1.
        /// </summary>
        internal void StoreTw(float x)
        {
            tw = x;
        }

        internal void StoreTg(float x)
        {
            tg = x;
        }

        internal void StoreTc(float x)
        {
            tc = x;
        }

        internal bool IsAtGun(PieceState p)
        {
            // Matches positions within 0.1 units, the same tolerance as Placed.
            return (p.Pos - gunPos).sqrMagnitude < 0.01f;
        }

        internal bool IsGun(PieceState p)
        {
            return p.Id == gunId;
        }

        internal bool IsAtWall(PieceState p)
        {
            return (p.Pos - wallPos).sqrMagnitude < 0.01f;
        }

        internal bool IsWall(PieceState p)
        {
            return p.Id == wallId;
        }

        internal bool IsWallPiece(PieceState p)
        {
            // Same test as IsWall.
            return p.Id == wallId;
        }
    }

    private sealed class EquipScope
    {
        public FortressIsland island;
        public Loot loot;
        public Player me;
        public FortressPlugin plugin;

        internal bool IslandExists()
        {
            return island.Exists;
        }

        internal void Equip(params Gear[] gear)
        {
            foreach (Gear g in gear)
            {
                // Each gear gets one legendary copy, then a request to equip it in the fortress or
                // personal slot that GearCatalog.IsFortress picks, in the order given.
                loot.ServerGive(g, Rarity.Legendary, 1);
                loot.ServerRequest(me, new VaultRequest
                {
                    Action = GearCatalog.IsFortress(g) ? VaultAction.EquipFortress : VaultAction.EquipPersonal,
                    Gear = g,
                    Rarity = Rarity.Legendary
                });
            }
        }

        internal bool Running()
        {
            return plugin.Running;
        }

        internal bool StillRunning()
        {
            // Same check as Running.
            return plugin.Running;
        }
    }
}
