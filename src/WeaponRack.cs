/*
 * Fills a wall rack once: Update waits until the weapon list and the HUD font are ready, then
 * hangs the first 21 weapon kinds in three rows of seven. Each model is scaled so its longest side
 * is 0.30 m. A wooden sign with a world-space price label goes above the top row.
 */
using System.Linq;
using UnityEngine;

namespace BranoVo;

/// <summary>墙上的武器架：前 21 种武器按七格一行挂出来，上方挂一块价目牌。</summary>
internal class WeaponRack : MonoBehaviour
{
    private bool _built;
    private static readonly float[] SlotY = { 2.44f, 1.89f, 1.34f };   // 三行
    private const float SlotZ = -1.22f;
    private const float Length = 0.30f;                                 // 武器长度

    /// <summary>
    /// Columns step 0.33 m leftwards from 0.15: k = 0 gives 0.15 and k = 6 gives -1.83.
    /// </summary>
    private static float SlotX(int k) => 0.15f - k * 0.33f;             // 七格一行

    private void Update()
    {
        if (_built || !WeaponItems.Ready || !Hud.Font) return;
        _built = true;

        int i = 0;
        foreach (Gear g in WeaponItems.Kinds.Take(21))
        {
            Transform slot = new GameObject("Rack" + g).transform;
            slot.SetParent(transform, false);
            // Slots fill rows left to right: i = 9 sits in column 2 of row 1, at x = -0.51, y =
            // 1.89.
            slot.localPosition = new Vector3(SlotX(i % 7), SlotY[i / 7], SlotZ);
            slot.localRotation = Quaternion.Euler(0f, 90f, 0f);

            GameObject m = Model(g, slot);
            Mesh mesh = m && m.GetComponent<MeshFilter>() ? m.GetComponent<MeshFilter>().sharedMesh : null;
            if (mesh)
            {
                Bounds b = mesh.bounds;                                 // 先看清它多长，再定缩放，枪管一律 Length 米
                // A mesh whose longest side is 1.2 gets s = 0.25; the 0.01 floor stops a flat or
                // empty mesh from dividing by zero.
                float s = Length / Mathf.Max(0.01f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
                m.transform.localScale = Vector3.one * s;
                // Moves the rotated mesh centre onto the slot origin, then lifts the mesh by half
                // its scaled height so it rests on the slot instead of straddling it.
                m.transform.localPosition = -(m.transform.localRotation * b.center) * s + Vector3.up * b.extents.y * s;
            }
            i++;
        }
        Sign();
    }

    /// <summary>游戏自带的枪用游戏自己的模型，其余按模型名挂上。</summary>
    private static GameObject Model(Gear g, Transform slot) =>
        GearCatalog.IsGameGun(g)
            ? WeaponItems.GameGunModel(g, slot)
            : Models.Attach(Weapons.ModelName(g), slot, fallbackSize: new Vector3(0.1f, 0.1f, Length));

    private void Sign()
    {
        // 牌子板
        GameObject board = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Collider removed so the board is only visual.
        Destroy(board.GetComponent<Collider>());
        board.transform.SetParent(transform, false);
        board.transform.localPosition = new Vector3(-0.85f, SlotY[0] + 0.34f, SlotZ - 0.08f);
        board.transform.localScale = new Vector3(1.5f, 0.24f, 0.04f);
        Material wood = Models.Make(new Color(0.42f, 0.29f, 0.18f));
        board.GetComponent<Renderer>().sharedMaterial = wood;
        board.AddComponent<Models.OwnMaterials>().Mats.Add(wood);

        GameObject go = new("RackPrice", typeof(RectTransform), typeof(Canvas));
        go.transform.SetParent(transform, false);
        go.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        RectTransform rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(720f, 110f);
        rt.localPosition = new Vector3(-0.85f, SlotY[0] + 0.34f, SlotZ - 0.055f);
        rt.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // At 0.002 scale the 720×110 canvas is 1.44×0.22 m, just inside the 1.5×0.24 board, and it
        // sits 0.005 m past the board's face at z -0.06.
        rt.localScale = Vector3.one * 0.002f;
        Hud.Label(rt, L10n.T("rackSign", Siege.Money(300)), 64f, new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(720f, 110f), color: new Color(0.96f, 0.86f, 0.6f));
    }
}
