using System.Linq;
using TMPro;
using UnityEngine;

namespace BranoVo;

/// <summary>The vault's other half: three shelves of up to 21 guns, with a sign stating the
/// price.</summary>
internal class WeaponRack : MonoBehaviour
{
    private bool _built;
    private const float SlotZ = -1.22f, Length = 0.3f;
    private static readonly float[] SlotY = [2.44f, 1.89f, 1.34f];
    private static float SlotX(int k) => 0.15f - k * 0.33f;

    private void Update()
    {
        if (_built || !WeaponItems.Ready || !Hud.Font) return;
        _built = true;
        int n = 0;
        foreach (Gear g in WeaponItems.Kinds.Take(21))
        {
            var slot = new GameObject($"Rack{g}").transform;
            slot.SetParent(transform, false);
            slot.localPosition = new Vector3(SlotX(n % 7), SlotY[n / 7], SlotZ);
            slot.localRotation = Quaternion.Euler(0, 90, 0);   // barrels point into the room
            GameObject model = Model(g, slot);
            Mesh mesh = model && model.GetComponent<MeshFilter>() ? model.GetComponent<MeshFilter>().sharedMesh : null;
            if (mesh)   // fit the model to a fixed slot length
            {
                Bounds b = mesh.bounds;
                float scale = Length / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.y, b.size.z));
                model.transform.localScale = Vector3.one * scale;
                model.transform.localPosition = -(model.transform.localRotation * b.center) * scale
                                               + Vector3.up * b.extents.y * scale;
            }
            n++;
        }
        Sign();
    }

    /// <summary>The gun as the engine builds it, its mesh placed into an empty with the
    /// materials of the renderer that draws it; guns that are not the game's own use the
    /// owned model.</summary>
    private static GameObject Model(Gear g, Transform slot)
    {
        if (!GearCatalog.IsGameGun(g))       // the owned model
            return Models.Attach(Weapons.ModelName(g), slot,
                                 new Vector3(0.1f, 0.1f, Length), Vector3.zero, @static: true);
        return WeaponItems.GameGunModel(g, slot);
    }

    private void Sign()
    {
        var plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Destroy(plank.GetComponent<Collider>());
        plank.transform.SetParent(transform, false);
        plank.transform.localPosition = new Vector3(-0.85f, 2.78f, -1.30f);
        plank.transform.localScale = new Vector3(1.5f, 0.24f, 0.04f);
        var mat = Models.Make(new Color(0.42f, 0.29f, 0.18f));
        plank.GetComponent<Renderer>().sharedMaterial = mat;
        plank.AddComponent<Models.OwnMaterials>().Mats.Add(mat);

        var go = new GameObject("RackPrice", typeof(RectTransform), typeof(Canvas));
        go.transform.SetParent(transform, false);
        go.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        RectTransform cr = (RectTransform)go.transform;
        cr.sizeDelta = new Vector2(720, 110);
        cr.localPosition = new Vector3(-0.85f, 2.78f, -1.275f);   // just proud of the plank, facing in
        cr.localRotation = Quaternion.Euler(0, 180, 0);
        cr.localScale = Vector3.one * 0.002f;
        Hud.Label(cr, L10n.T("rackSign", Siege.Money(300)), 64, new Vector2(0.5f, 0.5f),
                  Vector2.zero, new Vector2(720, 110), TextAlignmentOptions.Center,
                  new Color(0.96f, 0.86f, 0.60f), bold: true);
    }
}

/// <summary>The wall record board: the best result and the latest wins. Plain boards, no models.</summary>
internal class RecordBoard : MonoBehaviour
{
    private VaultData _drawn;
    private TextMeshProUGUI _text;

    private void Start()
    {
        var wood  = Models.Make(new Color(0.45f, 0.31f, 0.18f));
        var wood2 = Models.Make(new Color(0.30f, 0.20f, 0.12f));
        gameObject.AddComponent<Models.OwnMaterials>().Mats.AddRange(new[] { wood, wood2 });
        // two posts, a board, a header
        Block(new Vector3(-0.85f, 1.05f, 0), new Vector3(0.1f, 2.1f, 0.1f), wood);
        Block(new Vector3(0.85f, 1.05f, 0), new Vector3(0.1f, 2.1f, 0.1f), wood);
        Block(new Vector3(0, 1.45f, 0), new Vector3(1.9f, 1.25f, 0.08f), wood);
        Block(new Vector3(0, 2.16f, -0.05f), new Vector3(2.1f, 0.08f, 0.36f), wood2);
        // a collider that is the whole board (the children aren't colliders, so a click
        // anywhere on the board finds it)
        BoxCollider bc = gameObject.AddComponent<BoxCollider>();
        bc.size = new Vector3(1.9f, 2.2f, 0.2f);
        bc.center = new Vector3(0, 1.1f, 0);

        var go = new GameObject("RecordBoardText", typeof(RectTransform), typeof(Canvas));
        go.transform.SetParent(transform, false);
        go.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        RectTransform cr = (RectTransform)go.transform;
        cr.sizeDelta = new Vector2(850, 540);
        cr.localPosition = new Vector3(0, 1.45f, -0.045f);
        cr.localScale = Vector3.one * 0.002f;
        Hud.Box(cr, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(850, 540),
                new Color(0.90f, 0.85f, 0.72f));                    // parchment
        _text = Hud.Label(cr, "", 40, new Vector2(0.5f, 0.5f), new Vector2(0, -6),
                          new Vector2(800, 510), TextAlignmentOptions.Top,
                          new Color(0.20f, 0.13f, 0.07f));           // dark ink
        _text.lineSpacing = 4;
    }

    private void Block(Vector3 at, Vector3 size, Material m)
    {
        var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Destroy(b.GetComponent<Collider>());
        b.transform.SetParent(transform, false);
        b.transform.localPosition = at;
        b.transform.localScale = size;
        b.GetComponent<Renderer>().sharedMaterial = m;
    }

    /// <summary>Drawn from whatever the server last sent: no vault, nothing drawn; redrawn
    /// whenever a fresh copy arrives.</summary>
    private void Update()
    {
        VaultData v = Loot.Instance ? Loot.Instance.ClientVault : null;
        if (v == null || (object)v == _drawn || !_text || !Hud.Font) return;
        _drawn = v;
        var sb = new System.Text.StringBuilder();
        sb.Append("<size=145%><b>" + L10n.T("boardTitle") + "</b></size>\n");
        sb.Append("<size=40%> </size>\n");
        sb.Append("<b>" + L10n.T("boardBest", v.Best) + "</b>\n");
        if (v.Wins.Count == 0)
            sb.Append("<color=#6b5a46>" + L10n.T("boardNone") + "</color>");
        else
        {
            sb.Append("<color=#a35a00><b>" + L10n.T("boardWins", v.Wins.Count) + "</b></color>\n");
            sb.Append("<size=82%>");
            foreach ((string holder, string when) in v.Wins.Skip(Mathf.Max(0, v.Wins.Count - 4)).Reverse())
                sb.Append("★ " + holder + "\u3000" + when + "\n");
            sb.Append("</size>");
        }
        _text.text = sb.ToString();
    }
}
