using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BranoVo
{
    // Marks an item clone as one of the fortress weapons, with its line and rarity.
    public class FortressWeaponItem : MonoBehaviour
    {
        public Gear Gear;
        public Rarity Rarity;
        // Star tier of this copy, 0 to 3; set by the server when it spawns the copy.
        public int Stars;
    }

    // Ours carry ids from bands the game leaves free.
    public static class WeaponItems
    {
        public const byte FirstId = 200; public const byte SecondId = 150; public const byte ThirdId = 190;
        public const float GunCrit = 0.15f;
        public const string GatlingSpin = "GatlingSpin";
        // The bore in the gatling model: past BarrelFrom along Z, within BarrelRadius of the axis.
        private const float BarrelFrom = 0.1f, BarrelRadius = 0.056f;
        public const string ModelName = "FortressModel";
        private const float Across = 0.15f;
        public static bool Ready { get; private set; }
        public static byte IdOf(Gear g, Rarity r) =>
            (byte)(g < Gear.Rocket ? FirstId + (byte)(g - Gear.Laser) * 4 + (byte)r :
                g < Gear.Absorber ? SecondId + (byte)(g - Gear.Rocket) * 4 + (byte)r :
                ThirdId + (byte)(g - Gear.Absorber) * 4 + (byte)r);
        public static string GameName(Gear g) => g == Gear.Rifle ? "assaultrifle" : g == Gear.Sniper ? "sniperrifle" : g.ToString().ToLower();
        // The game's own id for a line it also has; 0 when it has none.
        public static byte GameId(Gear g)
        {
            var spawnable = GameInfo.GetSpawnable(GameName(g));
            return spawnable == null || !spawnable ? (byte)0 : spawnable.ID;
        }
        // What a weapon item is: one of ours, or the game's own gun of a line we also have.
        public static bool AsFortress(Item item, out Gear g, out Rarity r)
        {
            if (Is(item, out g, out r)) return true;

            r = Rarity.Common;
            foreach (var c in Kinds)
                if (GearCatalog.IsGameGun(c) && item && item.ID == GameId(c))
                { g = c; return true; }
            return false;
        }
        // A line's damage, scaled by its share of the game's weapon damage, never below its own value.
        public static float GunDamage(Gear g, Rarity r) => GunDamage(GearCatalog.Value(g, r), g, Weapons.Scale);
        public static float GunDamage(float value, Gear g, float scale) =>
            value * Mathf.Max(1f, GunShare(g) * scale);
        public static float GunShare(Gear g) => g switch
        {
            Gear.Pistol or Gear.Shotgun => 0.7f,
            Gear.Rifle => 0.16f,
            Gear.Sniper => 0.34f,
            Gear.Smg => 0.22f,
            _ => 0.24f,
        };
        public static int Worth(Rarity r) => (new[] { 400, 1200, 3500, 9000 })[(int)r];

        public static bool Is(Item item, out Gear g, out Rarity r)
        {
            var ours = item ? item.GetComponent<FortressWeaponItem>() : null;
            g = ours ? ours.Gear : Gear.Gunpowder;
            r = ours ? ours.Rarity : Rarity.Common;
            return ours;
        }

        private static readonly Dictionary<(Gear, Rarity), Item> Prefabs = new Dictionary<(Gear, Rarity), Item>();
        public static readonly Gear[] Kinds = GearCatalog.All.Where(GearCatalog.IsWeapon).ToArray();
        private static readonly Vector3 GatlingAxis = new Vector3(0f, 0.11f, 0f);

        // How a model is held: the size of its longest axis and its offset from the hand.
        public struct Grip { public float Longest; public Vector3 FromHand; }
        public static readonly Grip InHand = new Grip { Longest = 0.22f, FromHand = new Vector3(-0.03f, 0.03f, 0.05f) };

        public static Item Prefab(Gear g, Rarity r) => Prefabs.TryGetValue((g, r), out var item) ? item : null;

        // Built once the game has its prefab list: one clone of a game weapon per line and rarity,
        // registered as an item and as a network prefab.
        public static bool TryRegister()
        {
            // Ready lasts while the game's tables still list ours: a GameInfo that wakes again brings fresh tables.
            if (Ready && (Prefabs.Count == 0 || GameInfo.GetSpawnable(IdOf(Kinds[0], Rarity.Common)) is { } first
                    && first == Prefab(Kinds[0], Rarity.Common)))
                return true;
            Prefabs.Clear();
            Ready = false;
            // Needs the game's own prefabs: spawnables filled by GameInfo.Awake, network prefabs by NetworkManager.Awake.
            var pistol = GameInfo.GetSpawnable("pistol");
            var network = FishNet.InstanceFinder.NetworkManager;
            if (!pistol || !network || network.SpawnablePrefabs is not FishNet.Managing.Object.SinglePrefabObjects game)
                return false;

            var names = (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
            var byId = (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_idToSpawnable").GetValue(null);
            var all = (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_allItems").GetValue(null);
            var idField = AccessTools.Field(typeof(Item), "_id");
            var worthField = AccessTools.Field(typeof(Item), "_worth");
            if (Kinds.Any(g => GearCatalog.Rarities.Any(r => byId.ContainsKey(IdOf(g, r)) &&
                !Is(byId[IdOf(g, r)], out _, out _))))
            {
                BuildSystem.Log.LogError("Item ids 150-177, 190-197 or 200-255 are taken by the game: fortress weapons can't be items.");
                Ready = true;
                return true;
            }

            var holder = new GameObject("FortressWeaponItems");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            foreach (var g in Kinds)
                foreach (var r in GearCatalog.Rarities)
                {
                    var donor = GearCatalog.IsGameGun(g) ? GameInfo.GetSpawnable(GameName(g)) : pistol;
                    if (donor == null || !donor)
                    {
                        BuildSystem.Log.LogError($"No {GameName(g)} in the game: fortress {g} can't be an item.");
                        continue;
                    }
                    var go = UnityEngine.Object.Instantiate(donor.gameObject, holder.transform);
                    go.name = $"Fortress{g}{r}";
                    var item = go.GetComponent<Item>();
                    var id = IdOf(g, r);
                    idField.SetValue(item, id);
                    worthField.SetValue(item, Worth(r));
                    var ours = go.AddComponent<FortressWeaponItem>();
                    ours.Gear = g; ours.Rarity = r;
                    if (GearCatalog.IsGameGun(g))
                        go.AddComponent<RarityGem>().Rarity = r;
                    else Dress(go, item, g, r, pistol);

                    game.AddObject(go.GetComponent<FishNet.Object.NetworkObject>(), true, true);
                    names[go.name.ToLower()] = item;
                    byId[id] = item;
                    all[id] = item;
                    Prefabs[(g, r)] = item;
                }
            Ready = true;
            BuildSystem.Log.LogInfo($"Fortress weapons registered as items {FirstId}-{IdOf(Gear.LobsterClaw, Rarity.Legendary)} and " +
                $"{SecondId}-{IdOf(Gear.Bow, Rarity.Legendary)}, {ThirdId}-{IdOf(Kinds.Last(), Rarity.Legendary)} " +
                $"(network prefabs up to {game.GetObjectCount() - 1}).");
            return true;
        }

        // The donor's renderers hidden and our model attached in their place, so the donor's behaviour rides along.
        private static void Dress(GameObject go, Item item, Gear g, Rarity r, Item pistol)
        {
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
                rend.enabled = false;
            var grip = item.HandModelRight;
            var model = Models.Attach(Weapons.ModelName(g), grip && grip.parent ? grip.parent : go.transform,
                new Vector3(0.12f, 0.12f, 0.45f), default, true, false);
            model.name = WeaponItems.ModelName;
            RarityLook(model, g, r, 0);
            Place(model.transform, grip, go.transform, InHand);
            if (g == Gear.Gatling)
                model.transform.localScale *= 1.5f;
            Icon(item, model, pistol, g);
            if (g == Gear.Gatling)
                Gatling(model);
            go.AddComponent<RarityGem>().Rarity = r;
        }

        // Whether a vertex lies in the bore: past BarrelFrom along Z, within BarrelRadius of the axis.
        public static bool GatlingBarrel(Vector3 p) => p.z > BarrelFrom &&
            new Vector2(p.x, p.y - GatlingAxis.y).sqrMagnitude < BarrelRadius * BarrelRadius;

        // Strips the static bore's triangles and attaches a spinning barrel set in their place.
        private static void Gatling(GameObject model)
        {
            var mesh = (model.GetComponent<MeshFilter>())?.sharedMesh;
            if (!mesh) return;
            var v = mesh.vertices;
            bool Barrel(int i) => GatlingBarrel(v[i]);

            var stripped = UnityEngine.Object.Instantiate(mesh);
            for (var sub = 0; sub < mesh.subMeshCount; sub++)
            {
                var t = mesh.GetTriangles(sub);
                var kept = new List<int>(t.Length);
                for (var i = 0; i < t.Length; i += 3)
                    if (!Barrel(t[i]) || !Barrel(t[i + 1]) || !Barrel(t[i + 2]))
                    { kept.Add(t[i]); kept.Add(t[i + 1]); kept.Add(t[i + 2]); }
                stripped.SetTriangles(kept, sub);
            }
            stripped.bounds = mesh.bounds;
            model.GetComponent<MeshFilter>().sharedMesh = stripped;

            var spin = Models.Attach("GatlingBarrels", model.transform, Vector3.zero);
            spin.name = GatlingSpin;
            spin.transform.localPosition = GatlingAxis;
        }

        // Emissive materials take the rarity colour, bright legendary ones lean to gold; then rarity bands
        // (on a gatling at the rear, clear of the spinning barrels) and, for legendary, a crest. Each star
        // adds a gold stud along the top, Common copies included.
        public static void RarityLook(GameObject model, Gear g, Rarity r, int stars)
        {
            var colour = GearCatalog.Color(r);
            var renderer = model.GetComponent<Renderer>();
            var mesh = (model.GetComponent<MeshFilter>())?.sharedMesh;
            if (!renderer || !mesh) return;
            var gold = new Color(1f, 0.78f, 0.3f);
            var box = mesh.bounds;
            if (stars > 0)
            {
                var shine = Models.Make(gold, gold);
                model.AddComponent<Models.OwnMaterials>().Mats.Add(shine);
                for (var i = 0; i < Mathf.Min(stars, 3); i++)
                {
                    var stud = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    UnityEngine.Object.DestroyImmediate(stud.GetComponent<Collider>());
                    stud.name = "StarStud";
                    stud.transform.SetParent(model.transform, false);
                    stud.transform.localPosition = new Vector3(box.center.x, box.max.y, box.min.z + box.size.z * (0.15f + 0.1f * i));
                    stud.transform.localRotation = Quaternion.Euler(45f, 0f, 45f);
                    stud.transform.localScale = Vector3.one * Mathf.Min(box.size.x, box.size.y) * 0.18f;
                    stud.GetComponent<Renderer>().sharedMaterial = shine;
                }
            }
            if (r == Rarity.Common) return;

            var theirs = Models.ColorsOf(renderer);
            var mats = renderer.sharedMaterials;
            for (var i = 0; i < mats.Length && i < theirs.Length; i++)
            {
                var paint = mats[i] && mats[i].IsKeywordEnabled("_EMISSION") ? colour
                    : r == Rarity.Legendary && theirs[i].maxColorComponent > 0.25f ? Color.Lerp(theirs[i], gold, 0.4f)
                    : theirs[i];
                if (paint != theirs[i]) Models.Recolor(renderer, i, paint);
            }

            var bounds = mesh.bounds;
            var metal = Models.Make(colour, colour);
            model.AddComponent<Models.OwnMaterials>().Mats.Add(metal);

            var around = Mathf.Min(bounds.size.x, bounds.size.y) * 0.95f;
            var slot = 0;
            foreach (var depth in r >= Rarity.Rare ? new[] { 0.32f, 0.58f } : new[] { 0.45f })
            {
                var band = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(band.GetComponent<Collider>());
                band.name = "RarityBand";
                band.transform.SetParent(model.transform, false);
                band.transform.localPosition = g == Gear.Gatling ? new Vector3(0f, GatlingAxis.y, -0.02f - 0.07f * slot++) // one behind the other
                    : new Vector3(bounds.center.x, bounds.center.y, bounds.min.z + bounds.size.z * depth);
                band.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); // Their cylinder's axis is Y, the gun runs along Z
                band.transform.localScale = new Vector3(around, bounds.size.z * 0.025f, around);
                band.GetComponent<Renderer>().sharedMaterial = metal;
            }
            if (r == Rarity.Legendary)
            {
                var crest = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.DestroyImmediate(crest.GetComponent<Collider>());
                crest.name = "RarityCrest";
                crest.transform.SetParent(model.transform, false);
                crest.transform.localPosition = new Vector3(bounds.center.x, bounds.max.y + bounds.size.y * 0.08f, bounds.center.z);
                crest.transform.localRotation = Quaternion.Euler(45f, 0f, 45f);
                crest.transform.localScale = Vector3.one * Mathf.Min(bounds.size.x, bounds.size.y) * 0.3f;
                crest.GetComponent<Renderer>().sharedMaterial = metal;
            }
        }

        // Stars of a copy of ours; 0 for anything else, the game's own guns included.
        public static int StarsOf(Item item)
        {
            var ours = item ? item.GetComponent<FortressWeaponItem>() : null;
            return ours ? ours.Stars : 0;
        }

        // A game gun as the game draws it: its mesh in a fresh object under the parent, with the materials
        // of the renderer that draws it, turned so its long axis runs along the barrel. Null for any other
        // line, and for a gun the game lacks.
        public static GameObject GameGunModel(Gear g, Transform parent)
        {
            if (!GearCatalog.IsGameGun(g)) return null;
            Item proto = GameInfo.GetSpawnable(GameName(g));
            if (!proto || !proto.Mesh) return null;
            var drawn = proto.GetComponentsInChildren<Renderer>(true)
                .FirstOrDefault(r => r is SkinnedMeshRenderer sk ? sk.sharedMesh == proto.Mesh
                                     : r.GetComponent<MeshFilter>()?.sharedMesh == proto.Mesh);
            var go = new GameObject($"Gun{g}", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            Vector3 ex = proto.Mesh.bounds.size;   // aim the long axis along the barrel
            go.transform.localRotation = ex.x >= ex.y && ex.x >= ex.z ? Quaternion.Euler(0, 90, 0)
                                       : ex.y >= ex.z ? Quaternion.Euler(90, 0, 0) : Quaternion.identity;
            go.GetComponent<MeshFilter>().sharedMesh = proto.Mesh;
            go.GetComponent<MeshRenderer>().sharedMaterials = drawn
                ? drawn.sharedMaterials
                : new[] { Models.Make(new Color(0.25f, 0.25f, 0.28f)) };
            return go;
        }

        // Where a shot leaves the model, in the world: the front (+Z) face of its mesh, on the bore's axis
        // for the gatling and at the middle of the face for the rest.
        public static Vector3 MuzzleOf(Transform model, Gear g)
        {
            var mesh = model.GetComponent<MeshFilter>()?.sharedMesh;
            var box = mesh ? mesh.bounds : new Bounds(Vector3.zero, new Vector3(0.12f, 0.12f, 0.45f));
            return model.TransformPoint(g == Gear.Gatling ? new Vector3(GatlingAxis.x, GatlingAxis.y, box.max.z)
                : new Vector3(box.center.x, box.center.y, box.max.z));
        }

        // How long a dropped piece lies, its longest side: weapons bigger than trinkets, the gatling and the
        // rocket launcher bigger still, the pistol smaller; each rarity up a tenth more, so better drops read from afar.
        public static float DropLength(Gear g, Rarity r) =>
            (!GearCatalog.IsWeapon(g) ? 0.5f : g == Gear.Gatling || g == Gear.Rocket ? 1.1f : g == Gear.Pistol ? 0.6f : 0.8f)
            * (1f + 0.1f * (int)r);

        // Ours is the 'FortressModel' child.
        public static Transform ModelOf(Item item) =>
            item ? item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == ModelName) : null;

        // Scales the model to the grip and lays it along the item, offset from the hand.
        public static void Place(Transform model, Transform hand, Transform item, Grip grip)
        {
            var mesh = model.GetComponent<MeshFilter>()?.sharedMesh;
            var size = mesh ? mesh.bounds.size : new Vector3(0.12f, 0.12f, 0.45f);
            var k = Mathf.Min(1f, Mathf.Min(grip.Longest / Mathf.Max(0.01f, Mathf.Max(size.x, Mathf.Max(size.y, size.z))),
                GunCrit / Mathf.Max(0.01f, Mathf.Min(size.x, size.y))));
            var p = model.parent.lossyScale; // Under any parent stretch too
            model.localScale = new Vector3(k / p.x, k / p.y, k / p.z);
            model.rotation = item.rotation;
            model.position = (hand ? hand.position : item.position) + item.rotation * grip.FromHand;
        }

        // The slot icon: the pistol's inventory pose carried over to our mesh, at the pistol mesh's size.
        private static void Icon(Item item, GameObject model, Item pistol, Gear g)
        {
            var mesh = model.GetComponent<MeshFilter>().sharedMesh;
            var theirs = pistol.Mesh;
            AccessTools.Field(typeof(Item), "_mesh").SetValue(item, mesh);
            if (!mesh || !theirs) return;
            var shown = pistol.GetComponentsInChildren<Renderer>(true).FirstOrDefault(rd =>
                rd is SkinnedMeshRenderer skinned ? skinned.sharedMesh == theirs
                    : rd.GetComponent<MeshFilter>() is { } filter && filter.sharedMesh == theirs);
            float Big(Bounds box) => Mathf.Max(0.001f, Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)));

            var meshTurn = shown ? Quaternion.Inverse(pistol.transform.rotation) * shown.transform.rotation : Quaternion.identity;
            var slotTurn = Quaternion.Euler(pistol.InventoryMeshRot);
            var turn = slotTurn * Quaternion.Inverse(meshTurn) * (g == Gear.Boomerang ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity);
            var theirScale = pistol.InventoryMeshScale;
            var scale = theirScale * Big(theirs.bounds) / Big(mesh.bounds);
            var centre = pistol.InventoryMeshPos + slotTurn * (theirs.bounds.center * theirScale);
            AccessTools.Field(typeof(Item), "_inventoryMeshPos").SetValue(item, centre - turn * (mesh.bounds.center * scale));
            AccessTools.Field(typeof(Item), "_inventoryMeshRot").SetValue(item, turn.eulerAngles);
            AccessTools.Field(typeof(Item), "_inventoryMeshScale").SetValue(item, scale);
        }

        // Our line's model materials for an item, or null when it isn't ours.
        public static Material[] Colours(Item item) =>
            Is(item, out var g, out var r) && ModelOf(Prefab(g, r)) is Transform hand &&
            hand.GetComponent<Renderer>() is { } renderer ? renderer.sharedMaterials : null;
        public static string DescribeBase()
        {
            var pistol = GameInfo.GetSpawnable("pistol");
            if (!pistol) return "no pistol";
            var text = $"pistol scale {pistol.transform.localScale}, mesh {(pistol.Mesh ? $"{pistol.Mesh.name} {pistol.Mesh.bounds.center}/{pistol.Mesh.bounds.size}" : "-")}, slot pos {pistol.InventoryMeshPos} rot {pistol.InventoryMeshRot} scale {pistol.InventoryMeshScale}, hand {(pistol.HandModelRight ? pistol.HandModelRight.name : "-")}";
            foreach (var t in pistol.GetComponentsInChildren<Transform>(true))
                text += $"\n    {t.name}: pos {t.localPosition:F3} rot {t.localEulerAngles:F0} scale {t.localScale:F3} layer {t.gameObject.layer}" +
                    (t.GetComponent<Renderer>() is { } rend ? " [" + rend.GetType().Name + "]" : "");
            return text;
        }

        // A ground copy of one line, with its stars, at a random heading.
        public static Item ServerSpawn(Gear g, Rarity r, Vector3 at, int stars = 0)
        {
            var prefab = Prefab(g, r);
            if (!prefab || !ItemManager.Instance) return null;
            var item = ItemManager.Instance.SpawnNewItem(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var ours = item ? item.GetComponent<FortressWeaponItem>() : null;
            if (ours) ours.Stars = Mathf.Clamp(stars, 0, 3);
            AutoTest.Count("weapon_item_spawned");
            return item;
        }

        // Whether the player holds one of ours, and whether one is held or anywhere in the inventory.
        public static bool Held(Player p, out Gear g, out Rarity r) =>
            Is(p && p.Holding ? p.Holding.HeldItem : null, out g, out r);
        public static bool Carries(Player p) => p && p.Inventory &&
            (Is(p.Holding ? p.Holding.HeldItem : null, out _, out _) ||
            p.Inventory._items.Values.Any(i => i && i.GetComponent<FortressWeaponItem>()));
    }

    // Once the game's item tables are filled.
    [HarmonyLib.HarmonyPatch(typeof(GameInfo), "Awake")]
    static class RegisterWeaponItems
    {
        private static void Postfix() => WeaponItems.TryRegister();
    }
}
