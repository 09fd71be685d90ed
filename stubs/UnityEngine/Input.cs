// Stand-in for UnityEngine.InputSystem (the Input System package): keyboard and mouse whose state the host sets between frames.
using System.Collections.Generic;

namespace UnityEngine.InputSystem {
  public enum Key {
    None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
    LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock,
    PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
  }

  // isPressed is the state now; wasPressed/wasReleasedThisFrame tell of a change since the end of the last frame (so a
  // press and release between two frames still counts as pressed this frame).
  public class ButtonControl {
    internal bool _down, _pressed, _released;
    public bool isPressed => _down;
    public bool wasPressedThisFrame => _pressed;
    public bool wasReleasedThisFrame => _released;
    internal void Set(bool down) {
      if (down == _down) return;
      _down = down;
      if (down) _pressed = true; else _released = true;
    }
    internal void Frame() => _pressed = _released = false;
  }

  public class KeyControl : ButtonControl {}

  public class Vector2Control {
    internal Vector2 _v;
    public Vector2 ReadValue() => _v;
  }

  public class Keyboard {
    readonly Dictionary<Key, KeyControl> _keys = new();
    /// <summary>
    /// Never null here, because a keyboard always exists and a reset replaces it. In the Input
    /// System, Keyboard.current is null when no keyboard is present.
    /// </summary>
    public static Keyboard current { get; private set; } = new();
    static Keyboard() {
      Host.AfterFrame += () => { foreach (var k in current._keys.Values) k.Frame(); };
      Host.OnReset += () => current = new();
    }

    public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();
    // Stand-in for the host: press (down) or release a key.
    public void Set(Key key, bool down) => this[key].Set(down);

    public KeyControl spaceKey => this[Key.Space];
    public KeyControl escapeKey => this[Key.Escape];
    public KeyControl leftShiftKey => this[Key.LeftShift];
    public KeyControl rightShiftKey => this[Key.RightShift];
    public KeyControl leftAltKey => this[Key.LeftAlt];
    public KeyControl aKey => this[Key.A];
    public KeyControl dKey => this[Key.D];
    public KeyControl eKey => this[Key.E];
    public KeyControl gKey => this[Key.G];
    public KeyControl hKey => this[Key.H];
    public KeyControl jKey => this[Key.J];
    public KeyControl mKey => this[Key.M];
    public KeyControl qKey => this[Key.Q];
    public KeyControl rKey => this[Key.R];
    public KeyControl sKey => this[Key.S];
    public KeyControl tKey => this[Key.T];
    public KeyControl uKey => this[Key.U];
    public KeyControl wKey => this[Key.W];
    public KeyControl yKey => this[Key.Y];
    public KeyControl digit1Key => this[Key.Digit1];
    public KeyControl digit2Key => this[Key.Digit2];
    public KeyControl digit3Key => this[Key.Digit3];
    public KeyControl digit4Key => this[Key.Digit4];
    public KeyControl digit5Key => this[Key.Digit5];
  }

  public class Mouse {
    /// <summary>
    /// Never null here, unlike the Input System, where Mouse.current is null when no mouse is
    /// present.
    /// </summary>
    public static Mouse current { get; private set; } = new();
    static Mouse() {
      Host.AfterFrame += () => {
        var m = current;
        m.leftButton.Frame(); m.rightButton.Frame(); m.middleButton.Frame();
        m.delta._v = m.scroll._v = Vector2.zero;
      };
      Host.OnReset += () => current = new();
    }

    public ButtonControl leftButton { get; } = new();
    public ButtonControl rightButton { get; } = new();
    public ButtonControl middleButton { get; } = new();
    public Vector2Control position { get; } = new();
    public Vector2Control delta { get; } = new();
    public Vector2Control scroll { get; } = new();

    // Stand-in for the host: button 0 left, 1 right, 2 middle; moves add up to this frame's delta, as does the scroll.
    public void Set(int button, bool down) => (button == 0 ? leftButton : button == 1 ? rightButton : middleButton).Set(down);
    public void SetPosition(Vector2 position) { delta._v += position - this.position._v; this.position._v = position; }
    public void SetScroll(Vector2 scroll) => this.scroll._v += scroll;
  }
}

namespace UnityEngine.InputSystem.UI {
  /// <summary>
  /// Empty in this stub. Unlike the Input System's module, it holds no actions and sends no UI
  /// events.
  /// </summary>
  public class InputSystemUIInputModule : EventSystems.BaseInputModule {}
}
