// Stand-in for UnityEngine (RectTransform of UnityEngine.CoreModule; Canvas, CanvasGroup, CanvasRenderer of UnityEngine.UIModule): real rect layout, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine {
  /// <summary>
  /// Gives RectTransform Unity's anchor, pivot and size arithmetic, and places a root screen-space
  /// Canvas so that world units are pixels; CanvasGroup and CanvasRenderer only hold their
  /// settings.
  /// </summary>
  public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

  // localPosition holds the state; anchoredPosition is read against the parent's rect. Changing a size, anchor or
  // pivot keeps the anchoredPosition of this rect and of every rect below it, as Unity does.
  public class RectTransform : Transform {
    Vector2 _aMin = new(0.5f, 0.5f), _aMax = new(0.5f, 0.5f), _size = new(100f, 100f), _pivot = new(0.5f, 0.5f);

    public Vector2 anchorMin { get => _aMin; set => Keep(() => _aMin = value); }
    public Vector2 anchorMax { get => _aMax; set => Keep(() => _aMax = value); }
    public Vector2 sizeDelta { get => _size; set => Keep(() => _size = value); }
    public Vector2 pivot { get => _pivot; set => Keep(() => _pivot = value); }
    public Vector2 anchoredPosition {
      get { var r = Ref(); return new Vector2(_lp.x - r.x, _lp.y - r.y); }
      set { var r = Ref(); _lp = new Vector3(r.x + value.x, r.y + value.y, _lp.z); }
    }
    public Vector2 offsetMin {
      get => anchoredPosition - _size * _pivot;
      set { var d = value - offsetMin; var a = anchoredPosition; sizeDelta = _size - d; anchoredPosition = a + d * (Vector2.one - _pivot); }
    }
    public Vector2 offsetMax {
      get => anchoredPosition + _size * (Vector2.one - _pivot);
      set { var d = value - offsetMax; var a = anchoredPosition; sizeDelta = _size + d; anchoredPosition = a + d * _pivot; }
    }
    public Rect rect { get { var s = Size(); return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y); } }

    // Corners in world space, clockwise from bottom-left. A screen-space canvas is placed so that world units are pixels.
    public void GetWorldCorners(Vector3[] fourCornersArray) {
      for (Transform t = this; t != null; t = t._parent) t.GetComponent<Canvas>()?.Place();
      var r = rect;
      fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
      fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
      fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
      fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }

    Vector2 Size() {
      var c = GetComponent<Canvas>();
      if (c && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace) return new Vector2(Screen.width, Screen.height) / c.scaleFactor;
      return ParentSize() * (_aMax - _aMin) + _size;
    }
    Vector2 ParentSize() => _parent is RectTransform p ? p.Size() : Vector2.zero;
    Vector2 Ref() {
      if (_parent is not RectTransform p) return Vector2.zero;
      var r = p.rect;
      return new Vector2(r.x + r.width * (_aMin.x + (_aMax.x - _aMin.x) * _pivot.x), r.y + r.height * (_aMin.y + (_aMax.y - _aMin.y) * _pivot.y));
    }
    void Keep(System.Action change) {
      var all = new List<(RectTransform, Vector2)>();
      void Collect(RectTransform t) { all.Add((t, t.anchoredPosition)); foreach (var c in t._children) if (c is RectTransform k) Collect(k); }
      Collect(this);
      change();
      foreach (var (t, a) in all) t.anchoredPosition = a;
    }
  }

  public class Canvas : Behaviour {
    float _scale = 1f;
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public float scaleFactor {
      get => GetComponent<UI.CanvasScaler>() is { } s && s.enabled ? s.Factor() : _scale;
      set => _scale = value;
    }
    public bool isRootCanvas => _go._t._parent?._go.GetComponentInParent<Canvas>(true) == null;
    internal override void Fit() { if (transform is not RectTransform) _go.AddComponent<RectTransform>(); }
    internal void Place() {
      if (!isRootCanvas || renderMode == RenderMode.WorldSpace) return;
      // A Screen Space - Camera canvas is placed here like an overlay, centred on the screen in
      // pixels, whereas Unity, once that canvas has a camera, puts it in front of the camera at
      // its plane distance.
      transform.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
      transform.localScale = Vector3.one * scaleFactor;
    }
  }

  public class CanvasGroup : Behaviour {
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
  }

  public sealed class CanvasRenderer : Component {
    public bool cull { get; set; }
  }
}
