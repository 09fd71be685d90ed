using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo
{

    // ---------------------------------------------------------------- trophies

    /// <summary>Marks an item as the trophy of a boss.</summary>
    public class BossTrophyItem : MonoBehaviour
    {
        public EnemyKind Boss;
    }

    public static class BossTrophies
    {
        // Trophy item ids start here, one per boss.
        public const byte FirstId = 180;
        static readonly Dictionary<EnemyKind, Item> Prefabs = new Dictionary<EnemyKind, Item>();

        public static bool Ready { get; private set; }

        // In boss order, counting up from FirstId.
        public static byte IdOf(EnemyKind k) => (byte)(FirstId + System.Array.IndexOf(EnemyCatalog.BossOrder, k));

        public static int Worth(EnemyKind k) => Siege.Money(Mathf.RoundToInt(500f * Mathf.Pow(1.4f, System.Array.IndexOf(EnemyCatalog.BossOrder, k))));

        public static string ModelOf(EnemyKind k) => "Trophy" + k;

        public static bool Is(Item item, out EnemyKind k)
        {
            var t = item ? item.GetComponent<BossTrophyItem>() : null;
            k = t ? t.Boss : EnemyKind.Runner;
            return t;
        }

        /// <summary>Registers one item per boss by cloning the spider-crab shell and
        /// swapping in the boss's trophy model.</summary>
        public static bool TryRegister()
        {
            // Ready lasts while the game's tables still list the first trophy: a GameInfo that wakes again brings fresh tables.
            if (Ready && GameInfo.GetSpawnable(IdOf(EnemyCatalog.BossOrder[0]))) return true;
            var shell = GameInfo.GetSpawnable("spidercrabshell");
            var net = FishNet.InstanceFinder.NetworkManager;
            if (!shell || !net || !(net.SpawnablePrefabs is FishNet.Managing.Object.SinglePrefabObjects objects)) return false;
            var byName = (Dictionary<string, Item>)HarmonyLib.AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
            var byId = (Dictionary<byte, Item>)HarmonyLib.AccessTools.Field(typeof(GameInfo), "_idToSpawnable").GetValue(null);
            var all = (Dictionary<byte, Item>)HarmonyLib.AccessTools.Field(typeof(GameInfo), "_allItems").GetValue(null);
            if (EnemyCatalog.BossOrder.Any(k => byId.ContainsKey(IdOf(k)) && !Is(byId[IdOf(k)], out _)))
            {
                BuildSystem.Log.LogError("Item ids 180-189 are taken by the game: boss trophies can't be items.");
                return Ready = true;
            }
            var pack = new GameObject("FortressBossTrophies");
            pack.SetActive(false);
            Object.DontDestroyOnLoad(pack);
            foreach (var k in EnemyCatalog.BossOrder)
            {
                var go = Object.Instantiate(shell.gameObject, pack.transform);
                go.name = "FortressTrophy" + k;
                var item = go.GetComponent<Item>();
                HarmonyLib.AccessTools.Field(typeof(Item), "_id").SetValue(item, IdOf(k));
                HarmonyLib.AccessTools.Field(typeof(Item), "_worth").SetValue(item, Worth(k));
                HarmonyLib.AccessTools.Property(typeof(Item), "IsQuestItem").SetValue(item, false);
                go.AddComponent<BossTrophyItem>().Boss = k;
                Dress(go, item, k, shell);
                objects.AddObject(go.GetComponent<FishNet.Object.NetworkObject>(), true, true);
                byName[go.name.ToLower()] = item;
                byId[IdOf(k)] = item;
                all[IdOf(k)] = item;
                Prefabs[k] = item;
            }
            Ready = true;
            BuildSystem.Log.LogInfo($"Boss trophies registered as items {FirstId}-{FirstId + EnemyCatalog.BossOrder.Length - 1}.");
            return true;
        }

        /// <summary>Hides the shell's own renderers and solid colliders and puts the boss's
        /// model, a box collider and the inventory placement in their place.</summary>
        static void Dress(GameObject go, Item item, EnemyKind k, Item shell)
        {
            var hard = go.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => !c.isTrigger);
            float big(Bounds b) => Mathf.Max(.001f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
            var layer = hard ? hard.gameObject.layer : go.layer;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = false;
            var model = Models.Attach(ModelOf(k), go.transform, Vector3.one * .4f, default);
            model.name = "FortressModel";
            var f = model.GetComponent<MeshFilter>();
            var mesh = f?.sharedMesh;
            // Scale the model so its largest side is 0.8 world units, whatever the
            // object's own scale, and centre it on the object.
            float hand = mesh ? Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z)) : .5f;
            float fit = .8f / Mathf.Max(.1f, hand);
            var wsc = go.transform.lossyScale;
            model.transform.localScale = new Vector3(fit / wsc.x, fit / wsc.y, fit / wsc.z);
            model.transform.localPosition = mesh ? -Vector3.Scale(mesh.bounds.center, model.transform.localScale) : Vector3.zero;
            var box = go.AddComponent<BoxCollider>();
            box.size = mesh ? Vector3.Scale(mesh.bounds.size, model.transform.localScale) : Vector3.one * .5f;
            box.center = Vector3.zero; // the model is centred on the object
            // The collider goes on the layer the shell's solid collider was on.
            if (layer != go.layer)
            {
                var c = new GameObject("TrophyCollider") { layer = layer };
                c.transform.SetParent(go.transform, false);
                c.AddComponent<BoxCollider>().size = box.size;
                Object.Destroy(box);
            }
            // Inventory view: same size and placement as the shell's.
            HarmonyLib.AccessTools.Field(typeof(Item), "_mesh").SetValue(item, mesh);
            if (mesh && shell.Mesh)
            {
                var scale = shell.InventoryMeshScale * big(shell.Mesh.bounds) / big(mesh.bounds);
                var rot = Quaternion.Euler(shell.InventoryMeshRot);
                var at = shell.InventoryMeshPos + rot * (shell.Mesh.bounds.center * shell.InventoryMeshScale);
                HarmonyLib.AccessTools.Field(typeof(Item), "_inventoryMeshPos").SetValue(item, at - rot * (mesh.bounds.center * scale));
                HarmonyLib.AccessTools.Field(typeof(Item), "_inventoryMeshScale").SetValue(item, scale);
            }
            go.AddComponent<RarityGem>().Rarity = Rarity.Legendary;
        }

        /// <summary>The materials of the trophy's model, or null (allocates).</summary>
        public static Material[] Colours(Item item)
        {
            if (Is(item, out var k) && Prefabs.TryGetValue(k, out var prefab)
                && WeaponItems.ModelOf(prefab)?.GetComponent<Renderer>()?.sharedMaterials is { } colours)
                return colours;
            return null;
        }

        /// <summary>Drop one trophy. Server only.</summary>
        public static Item ServerSpawn(EnemyKind k, Vector3 at)
        {
            if (!Prefabs.TryGetValue(k, out var prefab) || !prefab || !ItemManager.Instance) return null;
            var item = ItemManager.Instance.SpawnNewItem(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            AutoTest.Count("trophy_spawned", 1);
            return item;
        }

        /// Drops the trophy where the boss died, pulled to within 20 units of the island's
        /// centre and set just above the ground, along with the boss's scales. Server only.
        public static void ServerDrop(EnemyKind k, Vector3 died, int wave)
        {
            var island = FortressIsland.Instance;
            var at = died;
            if (island && island.Exists)
            {
                var r = island.Center;
                var off = (died - r).Flat();
                at = r + (off.magnitude > 1f ? off.normalized : Vector3.forward) * Mathf.Min(off.magnitude, 20f);
            }
            at.y = BossFx.Ground(at) + 2.5f;
            var item = ServerSpawn(k, at);
            if (Loot.Instance) Loot.Instance.ServerDropScales(at, Loot.BossScales(wave), 8, 3.2f);
            BossFx.Send("trophy", null, at, at, 0, (byte)k);
            Fx.Announce("trophyDropped" + k, 0);
            if (item) AutoTest.Count("trophy_dropped_" + k, 1);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameInfo), "Awake")]
    internal static class RegisterBossTrophies
    {
        static void Postfix() => BossTrophies.TryRegister();
    }

    [HarmonyLib.HarmonyPatch(typeof(Item), nameof(Item.GetName))]
    internal static class BossTrophyName
    {
        static void Postfix(Item __instance, ref string __result)
        {
            if (BossTrophies.Is(__instance, out var k)) __result = L10n.T("trophy" + k);
        }
    }
}
