using UnityEngine;

namespace BranoVo;

/// <summary>Tags a prop as the boss's gear: it is left out of the body's
/// bounds, its collider fit and its repaint.</summary>
public class BossGear : MonoBehaviour { }
