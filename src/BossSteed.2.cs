using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BranoVo
{
    public class BossSteed : MonoBehaviour
    {
        public const float Hooves = 5.7f;     // height from the rig's origin down to the hooves
        public const float HorseShift = 6.88f; // forward offset for the boss's own "Horse" child

        private Transform _body;
        private Transform _head;
        private Transform _tail;
        private readonly Transform[] _upper = new Transform[4];
        private readonly Transform[] _lower = new Transform[4];
        private readonly Transform[] _wings = new Transform[2];
        private Renderer[] _sparkle;
        private Vector3 _last;
        private float _speed;
        private float _stride;
        private float _run;
        private float _fly;
        private float _rear;

        public static readonly string[] Parts =
        {
            "BossSteedBody", "BossSteedHead", "BossSteedTail", "BossSteedForeArm",
            "BossSteedForeShin", "BossSteedThigh", "BossSteedHindShin", "BossSteedWing"
        };
        public static readonly Vector3 Neck = new Vector3(0f, -0.2f, 2.9f);
        public static readonly Vector3 Dock = new Vector3(0f, -0.15f, -3.62f);
        public static readonly Vector3 Wing = new Vector3(-0.7f, 0.55f, 1.5f);
        public static readonly Vector3 Shoulder = new Vector3(-0.62f, -1.3f, 2.55f);
        public static readonly Vector3 Knee = new Vector3(0f, -2.7f, 0.07f);
        public static readonly Vector3 Hip = new Vector3(-0.66f, -0.75f, -2.35f);
        public static readonly Vector3 Hock = new Vector3(0f, -3f, -0.65f);
        private static readonly string[] Legs = { "FL", "FR", "HL", "HR" };
        // phase of each leg in the stride: { FL, FR, HL, HR }
        private static readonly float[] Stride = { 0.45f, 0.55f, 0.00f, 0.10f };

        // ------------------------------------------------------------ poses

        public const int Pitch = 8, Bob = 9, NeckTurn = 10, TailLift = 11;
        public const int Raise = 12, Sweep = 13, Tilt = 14;
        public const int N = 15;

        private readonly float[] _pose = new float[N];
        private readonly float[] _other = new float[N];

        static Mesh _mirrored;
        public static bool Dress(Transform root)
        {
            if (root.GetComponent<BossSteed>()) return true;
            if (Parts.Any(p => !System.IO.File.Exists(System.IO.Path.Combine(Models.Dir ?? "", p + ".obj")))) return false;
            var skin = root.GetComponentsInChildren<Renderer>().Where(r => !(r is ParticleSystemRenderer)).ToList();
            Transform Part(string model, Transform parent, string name, Vector3 at)
            {
                var t = Models.Attach(model, parent, Vector3.one, default, linked: true).transform;
                t.name = name;
                t.localPosition = at;
                return t;
            }
            var rig = new GameObject("BossSteedRig").transform;
            rig.SetParent(root, false);
            rig.localScale = Vector3.one / root.localScale.x;
            rig.gameObject.layer = skin.Count > 0 ? skin[0].gameObject.layer : root.gameObject.layer;
            var body = Part("BossSteedBody", rig, "Body", Vector3.zero);
            Part("BossSteedHead", body, "Head", Neck);
            Part("BossSteedTail", body, "Tail", Dock);
            for (var i = 0; i < 4; i++)
            {
                var side = new Vector3(i % 2 == 0 ? 1 : -1, 1, 1);
                var thigh = Part(i < 2 ? "BossSteedForeArm" : "BossSteedThigh", body, Legs[i], Vector3.Scale(i < 2 ? Shoulder : Hip, side));
                Part(i < 2 ? "BossSteedForeShin" : "BossSteedHindShin", thigh, "Shin", i < 2 ? Knee : Hock);
            }
            BossLooks.FitCollider(root, rig);
            Part("BossSteedWing", body, "WingL", Wing);
            var wr = Part("BossSteedWing", body, "WingR", Vector3.Scale(Wing, new Vector3(-1, 1, 1))).GetComponent<MeshFilter>();
            wr.sharedMesh = Mirrored(wr.sharedMesh);
            foreach (var r in skin) r.forceRenderingOff = true;
            var horse = root.Find("Horse");
            if (horse != null) horse.localPosition += Vector3.forward * (HorseShift / root.localScale.z);
            var glow = root.Find("BossGlow");
            if (glow != null)
            {
                var l = glow.GetComponent<Light>();
                if (l != null) { glow.SetParent(rig, false); glow.localPosition = Vector3.up * 2.5f; l.range = 14f; }
            }
            root.gameObject.AddComponent<BossSteed>().Bind(body);
            return true;
        }

        // The right wing is the left wing mirrored in x; mirroring flips the winding,
        // so the triangles are reversed to keep the faces pointing outwards.
        static Mesh Mirrored(Mesh m)
        {
            if (_mirrored) return _mirrored;
            var mirror = Object.Instantiate(m);
            mirror.name = m.name + "Right";
            mirror.SetVertices(m.vertices.Select(v => new Vector3(-v.x, v.y, v.z)).ToList());
            for (var i = 0; i < m.subMeshCount; i++)
                mirror.SetTriangles(m.GetTriangles(i).Reverse().ToArray(), i);
            mirror.RecalculateNormals();
            mirror.RecalculateBounds();
            return _mirrored = mirror;
        }

        void Bind(Transform body)
        {
            _body = body;
            _head = body.Find("Head");
            _tail = body.Find("Tail");
            for (var i = 0; i < 4; i++)
            {
                _upper[i] = body.Find(Legs[i]);
                _lower[i] = _upper[i].Find("Shin");
            }
            _wings[0] = body.Find("WingL");
            _wings[1] = body.Find("WingR");
            // the aura comes off the wings, head and tail
            _sparkle = new[] { _wings[0], _wings[1], _head, _tail }.Select(t => t.GetComponent<Renderer>()).ToArray();
            _last = transform.position;
        }

        // A copy of the rig drawn in one material, without shadows or collider.
        public Transform Phantom(Material mat)
        {
            var ghost = new GameObject("BossSteedPhantom").transform;
            ghost.SetPositionAndRotation(transform.position, transform.rotation);
            var body = Object.Instantiate(_body, ghost, false);
            body.localPosition = Vector3.zero;
            body.localRotation = Quaternion.identity;
            body.localScale = Vector3.one;
            foreach (var r in body.GetComponentsInChildren<Renderer>())
            {
                r.sharedMaterials = Enumerable.Repeat(mat, r.sharedMaterials.Length).ToArray();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            ghost.gameObject.AddComponent<BossSteed>().Bind(body);
            return ghost;
        }

        public Vector3 AuraPoint()
        {
            var r = _sparkle[Random.Range(0, _sparkle.Length)];
            var b = r.bounds;
            return b.center + Vector3.Scale(b.extents, new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)));
        }

        void LateUpdate()
        {
            var dt = Time.deltaTime;
            var t = Time.time;
            if (dt <= 0f || !_body) return;

            var pos = transform.position;
            var vel = (pos - _last) / dt;
            _last = pos;
            _speed = Mathf.Lerp(_speed, Mathf.Min(60f, new Vector2(vel.x, vel.z).magnitude), 1f - Mathf.Exp(-6f * dt));

            var pitch = Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            var gap = pos.y - Hooves - BossFx.Ground(pos);
            Ease(ref _rear, Mathf.Clamp01(pitch / 28f), 8f, dt);
            Ease(ref _fly, gap > 1f && pitch < 10f ? 1f : 0f, 5f, dt);
            Ease(ref _run, Mathf.Clamp01((_speed - 1.5f) / 4f), 4f, dt);
            _stride = Mathf.Repeat(_stride + dt * Mathf.Clamp(_speed / 9f, 0.8f, 2.4f), 1f);

            Rest(_pose, t);
            Gallop(_other, _stride);
            Mix(_pose, _other, _run);
            Leap(_other, t);
            Mix(_pose, _other, _fly);
            Rear(_other, t);
            Mix(_pose, _other, _rear);

            _body.localPosition = Vector3.up * _pose[Bob];
            _body.localRotation = Quaternion.AngleAxis(_pose[Pitch], Vector3.right);
            _head.localRotation = Quaternion.AngleAxis(_pose[NeckTurn], Vector3.right);
            _tail.localRotation = Quaternion.AngleAxis(_pose[TailLift], Vector3.right);

            for (var i = 0; i < 4; i++)
            {
                _upper[i].localRotation = Quaternion.AngleAxis(_pose[i], Vector3.right);
                _lower[i].localRotation = Quaternion.AngleAxis(_pose[4 + i], Vector3.right);
            }
            // tilt turns about x, sweep about y and raise about z;
            // the right wing gets the mirror image of the left one's rotation
            var l = Quaternion.AngleAxis(_pose[Tilt], Vector3.right)
                  * Quaternion.AngleAxis(-_pose[Sweep], Vector3.up)
                  * Quaternion.AngleAxis(_pose[Raise], Vector3.forward);
            _wings[0].localRotation = l;
            _wings[1].localRotation = new Quaternion(l.x, -l.y, -l.z, l.w);
        }

        static void Ease(ref float v, float to, float rate, float dt) => v = Mathf.Lerp(v, to, 1f - Mathf.Exp(-rate * dt));

        static void Mix(float[] into, float[] from, float k)
        {
            for (var i = 0; i < N; i++) into[i] = Mathf.Lerp(into[i], from[i], k);
        }

        // At rest: it breathes, and now and then paws the ground with the left front hoof.
        public static void Rest(float[] o, float t)
        {
            System.Array.Clear(o, 0, N);
            var breath = Mathf.Sin(t * 1.3f);
            var w = Mathf.Repeat(t, 7f);
            o[Bob] = 0.04f * breath;
            o[NeckTurn] = 4f + 3f * Mathf.Sin(t * 0.45f);
            o[TailLift] = 4f + 4f * Mathf.Sin(t * 0.8f);
            o[Raise] = -45f + 3f * breath;
            o[Sweep] = 30f;
            o[Tilt] = -30f;
            if (w < 1.2f)
            {
                var k = Mathf.Sin(w / 1.2f * Mathf.PI);
                o[0] = (-18f + 10f * Mathf.Sin(w * 9f)) * k;
                o[4] = 75f * k;
            }
        }

        // u in [0, 1): where this hoof is in its stride.
        public static void Gallop(float[] o, float u)
        {
            for (var i = 0; i < 4; i++)
            {
                var c = 2 * Mathf.PI * (u - Stride[i]);
                var g = Mathf.Pow(Mathf.Max(0f, -Mathf.Cos(c)), 0.7f);
                o[i] = (i < 2 ? 28f : 26f) * Mathf.Sin(c);
                o[4 + i] = i < 2 ? 75f * g : -45f * g;
            }
            o[Pitch] = 4f * Mathf.Sin(2 * Mathf.PI * (u - 0.30f));
            o[Bob] = 0.3f * Mathf.Sin(4 * Mathf.PI * u);
            o[NeckTurn] = 10f + 6f * Mathf.Sin(2 * Mathf.PI * (u - 0.45f));
            o[TailLift] = 40f + 6f * Mathf.Sin(2 * Mathf.PI * u);
            o[Raise] = -25f;
            o[Sweep] = 55f;
            o[Tilt] = -10f;
        }

        public static void Leap(float[] o, float t)
        {
            System.Array.Clear(o, 0, N);
            o[0] = -50f; o[4] = 110f;   // front feet forward
            o[1] = -45f; o[5] = 105f;
            o[2] = 40f; o[6] = 25f;     // hind feet back
            o[3] = 35f; o[7] = 20f;
            o[Pitch] = -6f;
            o[NeckTurn] = -4f;
            o[TailLift] = 50f;
            o[Raise] = -20f + 35f * Mathf.Sin(t * 14f);
        }

        public static void Rear(float[] o, float t)
        {
            System.Array.Clear(o, 0, N);
            var beat = Mathf.Sin(t * 9f);
            o[0] = -35f + 20f * beat; o[4] = 80f;
            o[1] = -20f - 20f * beat; o[5] = 100f;
            o[NeckTurn] = 22f;
            o[TailLift] = 10f;
            o[Raise] = -55f + 4f * beat;
            o[Sweep] = 5f;
        }
    }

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
            if (Ready) return true;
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
            var model = Models.Attach(ModelOf(k), go.transform, Vector3.one * .4f, default, linked: true);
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
