/*
 * Sets the light's intensity each frame to about 75–120% of its starting value using Perlin noise,
 * seeded randomly so lights don't pulse together.
 */
using UnityEngine;

namespace BranoVo;

internal class Flicker : MonoBehaviour
{
    private Light _light;
    private float _base;
    private float _seed;
    private void Start()
    {
        _light = GetComponent<Light>();
        _base = _light.intensity;
        _seed = Random.value * 100f;
    }

    private void Update()
    {
        _light.intensity = _base * (0.75f + 0.45f * Mathf.PerlinNoise(_seed, Time.time * 3f));
    }
}
