// Stand-in for TMPro (TextMeshPro): text components that hold their text and settings, measure it roughly and draw nothing.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro {
  // Every font asset stands for the game's SDF font of Latin glyphs (no fallback fonts).
  public class TMP_FontAsset : ScriptableObject {
    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
      => character < '\u0250' || character >= '\u2000' && character < '\u2070';
  }

  public enum TextAlignmentOptions {
    TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
  }

  [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

  public struct VertexGradient {
    public Color topLeft, topRight, bottomLeft, bottomRight;
    public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
    public VertexGradient(Color color0, Color color1, Color color2, Color color3) {
      topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3;
    }
  }

  public class TMP_TextInfo {
    public int characterCount;
  }

  public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic {
    static readonly Regex Tags = new("<[^<>]+>");
    public string text { get; set; } = "";
    static TMP_FontAsset _default;
    // A new text gets the default font asset, as TMP_Settings gives it.
    public TMP_FontAsset font { get; set; } = _default ? _default : _default = Default();
    static TMP_FontAsset Default() { var f = ScriptableObject.CreateInstance<TMP_FontAsset>(); f.name = "LiberationSans SDF"; return f; }
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public float characterSpacing { get; set; }
    public float lineSpacing { get; set; }
    public float outlineWidth { get; set; }
    public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
    public bool enableVertexGradient { get; set; }
    public VertexGradient colorGradient { get; set; } = new(Color.white);
    public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
    public TMP_TextInfo textInfo => new() { characterCount = Plain.Length };
    internal string Plain => Tags.Replace(text ?? "", "");

    // A rough layout: glyphs of about half the font size (full size for CJK), lines of 1.2 sizes, words wrapped at
    // the width when wrapping is on. Auto-sized text is measured at its largest size.
    public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
    public Vector2 GetPreferredValues(string text, float width, float height) {
      float size = enableAutoSizing ? fontSizeMax : fontSize, space = Glyph(' ', size);
      float wrap = enableWordWrapping && width > 0f ? width : float.MaxValue, widest = 0f;
      int lines = 0;
      foreach (var para in Tags.Replace(text ?? "", "").Split('\n')) {
        float line = 0f;
        lines++;
        foreach (var word in para.Split(' ')) {
          float w = 0f;
          foreach (char ch in word) w += Glyph(ch, size);
          if (line > 0f && line + space + w > wrap) { widest = Mathf.Max(widest, line); lines++; line = 0f; }
          for (; w > wrap; w -= wrap) lines++;
          line += (line > 0f ? space : 0f) + w;
        }
        widest = Mathf.Max(widest, line);
      }
      return new Vector2(widest, lines * size * (1.2f + lineSpacing / 100f));
    }
    float Glyph(char c, float size) =>
      size * (c >= '\u2e80' ? 1f : char.IsUpper(c) ? 0.62f : 0.5f) * ((fontStyle & FontStyles.Bold) != 0 ? 1.05f : 1f) + characterSpacing * size / 100f;
  }

  public class TextMeshProUGUI : TMP_Text {}

  // World-space text; it lives on a RectTransform as in TextMeshPro.
  public class TextMeshPro : TMP_Text {}
}
