// Stand-in for UnityEngine.UI and UnityEngine.EventSystems (the uGUI package): UI components that hold their state and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
  public class Graphic : UIBehaviour {
    public virtual Color color { get; set; } = Color.white;
    public virtual bool raycastTarget { get; set; } = true;
    public virtual Material material { get; set; }
    public virtual Material materialForRendering => material;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>(true);
    public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? _go.AddComponent<CanvasRenderer>();
    internal override void Fit() { if (transform is not RectTransform) _go.AddComponent<RectTransform>(); }
  }

  public class MaskableGraphic : Graphic {}

  public class Image : MaskableGraphic {
    public enum Type { Simple, Sliced, Tiled, Filled }
    public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
    float _fill = 1f;
    public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
    public int fillOrigin { get; set; }
    public bool fillClockwise { get; set; } = true;
    public bool preserveAspect { get; set; }
    public float pixelsPerUnitMultiplier { get; set; } = 1f;
  }

  public class RawImage : MaskableGraphic {
    public Texture texture { get; set; }
  }

  public struct ColorBlock {
    public Color highlightedColor, pressedColor, disabledColor;
    public static ColorBlock defaultColorBlock => new() {
      highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f) };
  }

  public class Selectable : UIBehaviour {
    public bool interactable { get; set; } = true;
    public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    // Interactable unless an enabled CanvasGroup above it says no.
    public virtual bool IsInteractable() {
      if (!interactable) return false;
      for (var t = transform; t != null; t = t.parent)
        foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
      return true;
    }
  }

  public class Button : Selectable, IPointerClickHandler {
    public class ButtonClickedEvent : Events.UnityEvent {}
    public ButtonClickedEvent onClick { get; set; } = new();
    public virtual void OnPointerClick(PointerEventData eventData) {
      if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) onClick.Invoke();
    }
  }

  public class Toggle : Selectable, IPointerClickHandler {
    public class ToggleEvent : Events.UnityEvent<bool> {}
    bool _on = true;
    public ToggleEvent onValueChanged { get; set; } = new();
    public bool isOn { get => _on; set { if (_on == value) return; SetIsOnWithoutNotify(value); onValueChanged.Invoke(value); } }
    public void SetIsOnWithoutNotify(bool value) => _on = value;
    public virtual void OnPointerClick(PointerEventData eventData) {
      if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && IsInteractable()) isOn = !isOn;
    }
  }

  public class CanvasScaler : UIBehaviour {
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new(800f, 600f);
    public float matchWidthOrHeight { get; set; }
    // Scale with screen size matches width and height in log space, as the real scaler's default match mode does.
    internal float Factor() => uiScaleMode != ScaleMode.ScaleWithScreenSize ? 1f
      : Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(Screen.width / referenceResolution.x, 2f), Mathf.Log(Screen.height / referenceResolution.y, 2f), matchWidthOrHeight));
  }

  public class GraphicRaycaster : BaseRaycaster {}

  // Not Unity API: what the host (example or test) uses to read and work the on-screen UI.
  public static class UiHost {
    // The text of every shown TMP text: its object active, the component enabled, its colour not transparent, every
    // Canvas above it enabled and every enabled CanvasGroup above it with alpha > 0.
    // Rich-text tags are left out.
    public static List<string> VisibleTexts() =>
      Object.FindObjectsOfType<TMP_Text>().Where(t => t.isActiveAndEnabled && t.color.a > 0f && Shown(t.transform))
        .Select(t => t.Plain).Where(s => s.Trim().Length > 0).ToList();

    // Clicks what the shown text that equals the label, or else holds it (case-insensitive), lies on: the nearest object
    // above the text with a pointer-click handler, as the EventSystem sends a click up from what the pointer is over (a
    // Button or Toggle there must be interactable; a left click makes a Button invoke onClick). A left or right click,
    // or a double click: two clicks, the second with clickCount 2.
    public static bool Click(string label, PointerEventData.InputButton button = PointerEventData.InputButton.Left, bool twice = false) {
      var hit = Under<IPointerClickHandler>(label);
      if (hit == null) return false;
      for (int n = 1; n <= (twice ? 2 : 1); n++) {
        var e = new PointerEventData(EventSystem.current) { button = button, clickCount = n };
        foreach (var h in hit.GetComponents<IPointerClickHandler>()) h.OnPointerClick(e);
      }
      return true;
    }

    // A left drag from what one label lies on onto what another lies on, as the EventSystem runs it: begin drag and drag
    // on the nearest drag handler above the first, drop on the nearest drop handler above the second, end drag on the first.
    public static bool Drag(string label, string onto) {
      GameObject from = Under<IDragHandler>(label), to = Under<IDropHandler>(onto);
      if (from == null || to == null) return false;
      var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
      foreach (var h in from.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(e);
      foreach (var h in from.GetComponents<IDragHandler>()) h.OnDrag(e);
      foreach (var h in to.GetComponents<IDropHandler>()) h.OnDrop(e);
      foreach (var h in from.GetComponents<IEndDragHandler>()) h.OnEndDrag(e);
      return true;
    }

    // The nearest object (from the text up) with an enabled T handler, for the first shown text that equals the label or
    // else holds it; a text whose nearest handler is a Button or Toggle that isn't interactable is passed over.
    static GameObject Under<T>(string label) {
      var texts = Object.FindObjectsOfType<TMP_Text>().Where(t => t.isActiveAndEnabled && Shown(t.transform, true)).ToList();
      foreach (var exact in new[] { true, false })
        foreach (var t in texts)
          if (exact ? t.Plain.Trim().Equals(label.Trim(), StringComparison.OrdinalIgnoreCase) : t.Plain.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0)
            for (var up = t.transform; up != null; up = up.parent)
              if (up.GetComponents<T>().OfType<Behaviour>().Any(b => b.isActiveAndEnabled)) {
                if (up.GetComponents<Selectable>().All(b => b.IsInteractable())) return up.gameObject;
                break;
              }
      return null;
    }

    static bool Shown(Transform t, bool raycast = false) {
      for (; t != null; t = t.parent) {
        if (t.GetComponent<Canvas>() is { } c && !c.enabled) return false;
        foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled && (g.alpha <= 0f || raycast && !g.blocksRaycasts)) return false;
      }
      return true;
    }
  }
}

namespace UnityEngine.EventSystems {
  public class UIBehaviour : MonoBehaviour {
    protected virtual void Awake() {}
    protected virtual void OnEnable() {}
    protected virtual void OnDisable() {}
  }

  public class EventSystem : UIBehaviour {
    static readonly List<EventSystem> _live = new();
    public static EventSystem current => _live.Count > 0 ? _live[_live.Count - 1] : null;
    protected override void OnEnable() => _live.Add(this);
    protected override void OnDisable() => _live.Remove(this);
  }

  public abstract class BaseInputModule : UIBehaviour {}
  public abstract class BaseRaycaster : UIBehaviour {}

  public class BaseEventData {
    public BaseEventData(EventSystem eventSystem) {}
  }

  public class PointerEventData : BaseEventData {
    public enum InputButton { Left, Right, Middle }
    public PointerEventData(EventSystem eventSystem) : base(eventSystem) {}
    public InputButton button { get; set; }
    public int clickCount { get; set; }
  }

  public interface IEventSystemHandler {}
  public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
  public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
  public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
  public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
  public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
  public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
  public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
}
