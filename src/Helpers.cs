/*
 * Hired helpers (skeleton; filled in below).
 */
using UnityEngine;

namespace BranoVo;

public class Helpers : MonoBehaviour
{
    public static Helpers Instance;
    public int DebugCount;
    public int ViewCount;

    private void Awake() { Instance = this; }
    public static int PriceOf(byte what, VaultData v) { return -1; }
    public static float Speed(int level) { return 1f; }
    public static int Basket(int level) { return 1; }
}
