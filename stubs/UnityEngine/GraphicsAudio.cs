// Stand-in for UnityEngine (UnityEngine.AudioModule and the legacy UnityEngine.AnimationModule) and the Localization
// package: audio sources and animations keep their playing state on simulated time and play nothing.
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace UnityEngine {
  public enum AudioRolloffMode { Logarithmic, Linear, Custom }

  public class AudioClip : Object {
    public int samples { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? samples / (float)frequency : 0f;
    /// <summary>
    /// The channels and stream arguments are ignored here, unlike Unity, where the clip keeps its
    /// channel count.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
      => new() { name = name, samples = lengthSamples, frequency = frequency };
  }

  // Playing lasts the clip's length (scaled by pitch) unless looped; time set before Play is where it starts.
  public class AudioSource : Behaviour {
    float _start, _pos;
    bool _playing;
    public AudioClip clip { get; set; }
    public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public AudioRolloffMode rolloffMode { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    float Played => (Time.time - _start) * pitch;
    public bool isPlaying => _playing && clip && (loop || Played < clip.length);
    public float time {
      get => !_playing ? _pos : clip && clip.length > 0f ? (loop ? Played % clip.length : Mathf.Min(Played, clip.length)) : 0f;
      set { if (_playing) _start = Time.time - value / (pitch != 0f ? pitch : 1f); else _pos = value; }
    }
    public void Play() { _start = Time.time - _pos / (pitch != 0f ? pitch : 1f); _pos = 0f; _playing = true; }
    public void Stop() { _playing = false; _pos = 0f; }
  }

  public class AnimationClip : Object {
    public float length { get; set; }
    public WrapMode wrapMode { get; set; }
  }
  public enum WrapMode { Default = 0, Once = 1, Loop = 2, ClampForever = 8 }

  public sealed class AnimationState {
    internal float _start;
    internal bool _on;
    public AnimationClip clip { get; internal set; }
    public string name { get; internal set; }
    public float speed { get; set; } = 1f;
    public float length => clip.length;
    public static implicit operator bool(AnimationState s) => s != null;
  }

  // Legacy animation: clips by name; a state plays for its clip's length over its speed unless it loops.
  public class Animation : Behaviour {
    readonly Dictionary<string, AnimationState> _states = new();
    public AnimationState this[string name] => _states.TryGetValue(name, out var s) ? s : null;
    public void AddClip(AnimationClip clip, string newName) => _states[newName] = new AnimationState { clip = clip, name = newName };
    public bool Play(string animation) {
      if (this[animation] is not { } s) return false;
      foreach (var o in _states.Values) o._on = false;
      s._on = true; s._start = Time.time;
      return true;
    }
    /// <summary>
    /// Only Loop keeps a state playing here, so a ClampForever clip stops counting as playing once
    /// its length has passed, unlike Unity, where it goes on playing its last frame.
    /// </summary>
    public bool IsPlaying(string name) => this[name] is { _on: true } s
      && (s.clip.wrapMode == WrapMode.Loop || s.speed != 0f && (Time.time - s._start) * Mathf.Abs(s.speed) < s.length);
    public void Stop() { foreach (var o in _states.Values) o._on = false; }
    internal override void Added() { foreach (var k in _states.Keys.ToList()) _states[k] = new AnimationState { clip = _states[k].clip, name = k, speed = _states[k].speed }; }
  }
}

namespace UnityEngine.Audio {
  public class AudioMixerGroup : Object {}
}

namespace UnityEngine.Localization {
  public struct LocaleIdentifier {
    public LocaleIdentifier(string code) => Code = code;
    public string Code { get; }
    public CultureInfo CultureInfo => new(Code);
  }
  public class Locale : ScriptableObject {
    public LocaleIdentifier Identifier { get; set; }
    public static Locale CreateLocale(string code) { var l = CreateInstance<Locale>(); l.Identifier = new LocaleIdentifier(code); l.name = code; return l; }
  }
}

namespace UnityEngine.Localization.Settings {
  // The selected locale starts as the system's UI language.
  public class LocalizationSettings : ScriptableObject {
    static Locale _selected;
    public static Locale SelectedLocale { get => _selected ??= Locale.CreateLocale(CultureInfo.CurrentUICulture.Name is { Length: > 0 } n ? n : "en"); set => _selected = value; }
  }
}
