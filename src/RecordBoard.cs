/*
 * Builds a wooden notice board in Start from cubes without colliders, adds one box collider for
 * the whole frame and a world-space text canvas. Update rewrites the text whenever the client
 * vault object differs from the one last drawn. The text shows the best result and the win count,
 * then the four most recent wins, newest first. With no wins it shows a placeholder line instead.
 */
using System;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

namespace BranoVo;

/// <summary>木制记录板：写着最佳成绩、胜场数和最近四次胜利。</summary>
internal class RecordBoard : MonoBehaviour
{
    /// <summary>
    /// Compared by reference, so a redraw happens only when Loot supplies a different VaultData
    /// object.
    /// </summary>
    private VaultData _drawn;
    private TextMeshProUGUI _text;

    private void Start()
    {
        Material wood = Models.Make(new Color(0.45f, 0.31f, 0.18f));
        Material dark = Models.Make(new Color(0.3f, 0.2f, 0.12f));
        gameObject.AddComponent<Models.OwnMaterials>().Mats.AddRange(new[] { wood, dark });

        Block(new Vector3(-0.85f, 1.05f, 0f), new Vector3(0.1f, 2.1f, 0.1f), wood);
        Block(new Vector3(0.85f, 1.05f, 0f), new Vector3(0.1f, 2.1f, 0.1f), wood);
        Block(new Vector3(0f, 1.45f, 0f), new Vector3(1.9f, 1.25f, 0.08f), wood);
        Block(new Vector3(0f, 2.16f, -0.05f), new Vector3(2.1f, 0.08f, 0.36f), dark);
        // One box collider spans posts and panel (1.9×2.2 m, centred 1.1 m up), since the cubes'
        // own colliders are removed.
        BoxCollider col = gameObject.AddComponent<BoxCollider>();
        col.size = new Vector3(1.9f, 2.2f, 0.2f);
        col.center = new Vector3(0f, 1.1f, 0f);

        GameObject go = new("RecordBoardText", typeof(RectTransform), typeof(Canvas));
        go.transform.SetParent(transform, false);
        go.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        RectTransform rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(850f, 540f);
        rt.localPosition = new Vector3(0f, 1.45f, -0.045f);
        // At 0.002 scale the 850×540 canvas is 1.7×1.08 m, inside the 1.9×1.25 panel; z -0.045
        // places it just outside the panel's front face at -0.04.
        rt.localScale = Vector3.one * 0.002f;
        Hud.Box(rt, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(850f, 540f), new Color(0.9f, 0.85f, 0.72f), 6f);
        _text = Hud.Label(rt, "", 40f, new Vector2(0.5f, 0.5f), new Vector2(0f, -6f), new Vector2(800f, 510f),
            TextAlignmentOptions.Top, new Color(0.2f, 0.13f, 0.07f), false);
        _text.lineSpacing = 4f;
    }

    private void Block(Vector3 at, Vector3 size, Material m)
    {
        GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Destroy(c.GetComponent<Collider>());
        c.transform.SetParent(transform, false);
        c.transform.localPosition = at;
        c.transform.localScale = size;
        c.GetComponent<Renderer>().sharedMaterial = m;
    }

    private void Update()
    {
        VaultData vault = Loot.Instance ? Loot.Instance.ClientVault : null;
        // Also waits for the text and the font; _drawn stays unset in that case, so drawing is
        // retried every frame until both exist.
        if (vault == null || ReferenceEquals(vault, _drawn) || !_text || !Hud.Font) return;
        _drawn = vault;
        StringBuilder sb = new();
        sb.Append("<size=145%><b>" + L10n.T("boardTitle") + "</b></size>\n");
        // The 40% line is a small spacer between the title and the best result.
        sb.Append("<size=40%> </size>\n<b>" + L10n.T("boardBest", vault.Best) + "</b>\n");
        if (vault.Wins.Count == 0)
        {
            sb.Append("<color=#6b5a46>" + L10n.T("boardNone") + "</color>");
        }
        else
        {
            sb.Append("<color=#a35a00><b>" + L10n.T("boardWins", vault.Wins.Count) + "</b></color>\n<size=82%>");
            // Takes the last four entries and reverses them: with 6 wins, entries 3 to 6 are
            // listed as 6, 5, 4, 3.
            foreach ((string day, string island) in vault.Wins.Skip(Mathf.Max(0, vault.Wins.Count - 4)).Reverse())
                sb.Append("★ " + day + "　" + island + "\n");
            sb.Append("</size>");
        }
        _text.text = sb.ToString();
    }
}
