/*
 * Runs the market-stall screen on the client: Open shows a canvas and frees the mouse, and Update
 * closes it when the player walks off or right-clicks. While it is open, Update polls the shown
 * data five times a second and rebuilds the whole panel only when a signature string of that data
 * changes, with at most one rebuild every half second. Each card's button only broadcasts a
 * request to the server and then calls RefreshSoon, so the panel redraws once the synced data
 * comes back. Flicker is a separate light effect that shares the file.
 */
namespace BranoVo;

using System;
using FishNet;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The market stall's menu: sell fish, upgrade the net, buy food, and hire, upgrade or dismiss helpers.
/// </summary>
public class StallMenu : MonoBehaviour
{
    public static StallMenu Instance;

    /// <summary>
    /// Read by the Esc patch in EscClosesVault to decide whether this menu needs closing.
    /// </summary>
    public static bool IsOpen { get; private set; }

    /// <summary>Makes the menu redraw on the next update.</summary>
    public static void RefreshSoon()
    {
        // Clearing _drawn guarantees the signature differs, and zeroing both timers lets the very
        // next Update poll and rebuild at once.
        if (!Instance) return;
        Instance._drawn = null;
        Instance._nextCheck = 0f;
        Instance._nextRedraw = 0f;
    }

    private Canvas _canvas;
    private RectTransform _panel;
    private string _drawn;                       // data that was on screen when the panel was built; rebuilt only when it changes
    private float _nextCheck;                    // gate for the per-frame data poll
    private float _nextRedraw;                   // rebuild throttle
    private void Awake() => Instance = this;

    public void Open()
    {
        // Without the HUD font nothing is drawn, and IsOpen stays false.
        if (!Hud.Font) return;
        IsOpen = true;
        // A null signature forces a rebuild on the first poll, though an earlier _nextRedraw can
        // still delay it by up to half a second.
        _drawn = null;
        Hud.Canvas("FortressStall", 610, ref _canvas).gameObject.SetActive(true);
        PlayerCamera.ToggleMouse(true);
        AutoTest.Count("stall_opened");
    }

    public void Close()
    {
        IsOpen = false;
        // Close only hides the canvas and keeps it for the next Open; the panel inside it is
        // replaced on the next Redraw.
        if (_canvas) _canvas.gameObject.SetActive(false);
        // While Hud.ModalOpen is true, the FreeMouseWhileVaultOpen prefix turns this false back
        // into true.
        PlayerCamera.ToggleMouse(false);
    }

    /// <summary>
    /// The threshold is a squared distance, so the player must stay within 5 units of the island's
    /// market position.
    /// </summary>
    private static bool Near()
    {
        FortressIsland island = FortressIsland.Instance;
        return island && island.Exists && Player.LocalPlayer && Player.LocalPlayer.Transform
            && (Player.LocalPlayer.Transform.position - island.MarketPos).sqrMagnitude < 25f;
    }

    private void Update()
    {
        if (!IsOpen) return;

        // Walks away, or right-clicks.
        if (!Near() || (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)) { Close(); return; }
        // Unscaled time keeps the poll running when the time scale is zero.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 0.2f;

        // Rebuilt only when the data changes, not every update.
        (int s, int lvl, int cap) = FortressNet.Instance.ClientNet;
        VaultData v = Loot.Instance.ClientVault;
        // Every value the panel shows is in the signature, so a change in fish, coins, round state
        // or helper stats changes the string, for example "3|1|20|150|True|2|0|0|False".
        string sig = $"{s}|{lvl}|{cap}|{Siege.Instance.ViewCoins}|{Siege.Instance.ViewActive}|{v.Helpers}|{v.HelperSpeed}|{v.HelperLoad}|{v.Oven}";
        // When the data changed but the throttle has not expired, _drawn is left alone, so the
        // next poll still sees the difference and redraws then.
        if (sig == _drawn || Time.unscaledTime < _nextRedraw) return;
        _drawn = sig;
        // The rebuild is timed, and the next one waits half a second after it.
        float t0 = Time.realtimeSinceStartup;
        Redraw();
        float ms = (Time.realtimeSinceStartup - t0) * 1000f;
        // The rebuild is logged only when it takes longer than 40 ms.
        if (ms > 40f) BuildSystem.Log.LogWarning($"stall redraw {ms:0} ms");
        _nextRedraw = Time.unscaledTime + 0.5f;
    }

    private void Redraw()
    {
        if (_panel)
        {
            // Destroy waits until the end of the frame, so the old panel is hidden first to keep
            // it from showing or taking clicks beside the new one.
            _panel.gameObject.SetActive(false);
            Destroy(_panel.gameObject);
        }

        Vector2 mid = new(0.5f, 0.5f), top = new(0.5f, 1f);
        // This oversized box is the panel's root, so destroying _panel also removes every card
        // built on it.
        Image right = Hud.Box(_canvas.transform, mid, Vector2.zero, new Vector2(4000f, 3000f), new Color(0f, 0f, 0f, 0.35f));
        right.raycastTarget = true;                    // the shade catches clicks so nothing behind it can be clicked through
        _panel = right.rectTransform;
        Transform p = Hud.Box(_panel, mid, new Vector2(0f, 30f), new Vector2(1500f, 830f), Hud.PanelSolid, 24f).transform;

        Hud.Label(p, L10n.T("stallTitle"), 38f, top, new Vector2(0f, -22f), new Vector2(1400f, 48f), TextAlignmentOptions.Center);
        Hud.Box(p, top, new Vector2(0f, -76f), new Vector2(90f, 5f), Hud.Accent, 2.5f);
        Hud.Label(p, $"“{L10n.T("stallLine")}”", 21f, top, new Vector2(0f, -92f), new Vector2(1400f, 30f), TextAlignmentOptions.Center, Hud.Muted, false);

        Hud.Label(p, L10n.T("stallFishHead"), 23f, top, new Vector2(-370f, -128f), new Vector2(700f, 30f), TextAlignmentOptions.Left, Hud.Accent);
        Hud.Label(p, L10n.T("stallHelpersHead"), 23f, top, new Vector2(370f, -128f), new Vector2(700f, 30f), TextAlignmentOptions.Left, Hud.Accent);

        bool round = Siege.Instance && Siege.Instance.ViewActive;
        (int fish, int capacity, int worth) = FortressNet.Instance.ClientNet;
        VaultData vault = Loot.Instance.ClientVault;
        ulong key = Loot.KeyOf(Player.LocalPlayer);
        // The sale price is the base worth raised by the player's fish-gloves value: worth 10 with
        // a value of 0.2 gives 10 × 1.2 = 12.
        int price = Mathf.RoundToInt(worth * (1f + vault.PersonalValue(key, Gear.FishGloves)));
        float netOwn = vault.PersonalValue(key, Gear.BigNet);
        int got = Mathf.RoundToInt(netOwn);
        // The base capacity is recovered by taking away the player's own net bonus. If capacity is
        // 12 and the bonus 2, the 10 is looked up in Capacity, and its index is the level.
        int lvl = System.Array.IndexOf(FortressNet.Capacity, capacity - got);
        // When the base capacity is not in the table or no upgrade cost follows it, the net card
        // shows as maxed.
        bool netAvailable = lvl >= 0 && lvl < FortressNet.UpgradeCost.Length;
        int net = netAvailable ? Siege.Money(FortressNet.UpgradeCost[lvl]) : 0;

        Card(p, -370f, -166f, "GearFishGloves", L10n.T("stallSellTitle", fish), fish > 0 ? L10n.T("stallSellDetail", price) : Hud.Keys(L10n.T("stallSellNone")), L10n.T("stallSellBtn", price), fish > 0, new Color(0.22f, 0.58f, 0.38f), () =>
        {
            InstanceFinder.ClientManager.Broadcast(new NetRequest { Sell = true }, Channel.Reliable);
            AutoTest.Count("stall_sell");
        });
        // The title reads Capacity[lvl + 1], which relies on Capacity having an entry beyond each
        // level that still has an upgrade cost.
        Card(p, -370f, -288f, "GearBigNet", netAvailable ? L10n.T("stallNetTitle", FortressNet.Capacity[lvl + 1]) : L10n.T("netMax"),
            netAvailable ? L10n.T(round ? "stallNetDetail" : "stallNetDetailNext", capacity) : L10n.T("stallNetMaxDetail"),
            netAvailable ? $"${net}" : "—", netAvailable && Siege.Instance.ViewCoins >= net, new Color(0.26f, 0.42f, 0.78f), () =>
            {
                // The closure captures the level as it was when the panel was drawn, so the server
                // receives that level.
                InstanceFinder.ClientManager.Broadcast(new NetRequest { Level = lvl }, Channel.Reliable);
            });
        int food = Siege.Money(25);
        Card(p, -370f, -410f, "StallFood", L10n.T("stallFoodTitle"), L10n.T("stallFoodDetail"),
            $"${food}", Siege.Instance.ViewCoins >= food, new Color(0.78f, 0.45f, 0.18f), () =>
            {
                InstanceFinder.ClientManager.Broadcast(new NetRequest { Food = true }, Channel.Reliable);
                AutoTest.Count("stall_buy_food");
                // Buying food closes the menu. The RefreshSoon that Btn calls afterwards then has
                // no effect until the menu is opened again.
                Close();
            });

        // Builds one helper card for request code `what`. A negative price from Helpers.PriceOf
        // means it can't be bought, so the button shows "owned" for code 3 and "maxed" for the
        // others, and it stays disabled.
        void Mend(float y, byte what, string picture, string title, string detail)
        {
            int cost = Helpers.PriceOf(what, vault);
            int money = cost >= 0 ? Siege.Money(cost) : 0;
            Card(p, 370f, y, picture, title, detail, cost < 0 ? L10n.T(what == 3 ? "helperOwned" : "helperMaxed") : $"${money}", cost >= 0 && Siege.Instance.ViewCoins >= money,
                new Color(0.26f, 0.55f, 0.50f), () =>
                {
                    InstanceFinder.ClientManager.Broadcast(new HelperBuy { What = what }, Channel.Reliable);
                    AutoTest.Count($"stall_helper_{what}");
                });
        }
        Mend(-166f, 0, "StallHelper", L10n.T("helperHireTitle", vault.Helpers, 30, Mathf.Max(0, vault.Helpers - 15)), L10n.T("helperHireDetail"));
        // At 40 a stat is maxed, so its detail shows only the current value. Below 40 it shows the
        // current value next to the value one level up.
        bool speedMax = vault.HelperSpeed >= 40, loadMax = vault.HelperLoad >= 40;
        Mend(-288f, 1, "StallSpeed", L10n.T("helperSpeedTitle", vault.HelperSpeed, 40),
            speedMax ? L10n.T("helperSpeedNow", Helpers.Speed(vault.HelperSpeed).ToString("0.#")) : L10n.T("helperSpeedDetail", Helpers.Speed(vault.HelperSpeed).ToString("0.#"), Helpers.Speed(vault.HelperSpeed + 1).ToString("0.#")));
        Mend(-410f, 2, "StallBasket", L10n.T("helperLoadTitle", vault.HelperLoad, 40),
            loadMax ? L10n.T("helperLoadNow", Helpers.Basket(vault.HelperLoad)) : L10n.T("helperLoadDetail", Helpers.Basket(vault.HelperLoad), Helpers.Basket(vault.HelperLoad + 1)));
        Mend(-532f, 3, "StallOven", L10n.T(vault.Oven ? "helperOvenOwned" : "helperOvenTitle"), L10n.T("helperOvenDetail", Mathf.RoundToInt(50f)));
        // Dismiss sends request code 4 and is enabled only while at least one helper is hired.
        Card(p, 370f, -654f, "StallHelper", L10n.T("stallDismissTitle"), L10n.T("stallDismissDetail"), L10n.T("stallDismissBtn"), vault.Helpers > 0, new Color(0.55f, 0.32f, 0.30f), () =>
        {
            InstanceFinder.ClientManager.Broadcast(new HelperBuy { What = 4 }, Channel.Reliable);
            AutoTest.Count("stall_helper_dismiss");
        });

        Hud.Label(p, Hud.Keys(L10n.T("stallHint")), 18f, new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(1400f, 30f), TextAlignmentOptions.Center, Hud.Muted, false);
    }

    private void Card(Transform panel, float x, float y, string picture, string title, string detail, string button,
        bool enabled, Color colour, Action click)
    {
        // Cards are anchored at their top centre and placed 122 units apart (-166, -288, -410,
        // -532, -654), so each 110-unit card leaves a 12-unit gap.
        Transform card = Hud.Box(panel, new Vector2(0.5f, 1f), new Vector2(x, y), new Vector2(700f, 110f), Hud.Raised, 16f, "Ui", new Vector2(0.5f, 1f)).transform;
        Hud.Picture(card, picture, new Vector2(0f, 0.5f), new Vector2(18f, 0f), new Vector2(78f, 78f), new Vector2(0f, 0.5f));
        Hud.Label(card, title, 25f, new Vector2(0f, 1f), new Vector2(112f, -16f), new Vector2(380f, 36f), TextAlignmentOptions.TopLeft, null, true, false, new Vector2(0f, 1f));
        Hud.Label(card, detail, 18f, new Vector2(0f, 1f), new Vector2(112f, -56f), new Vector2(380f, 44f), TextAlignmentOptions.TopLeft, Hud.Muted, false, false, new Vector2(0f, 1f));
        Btn(card, new Vector2(1f, 0.5f), new Vector2(-18f, 0f), new Vector2(180f, 60f), colour, button, enabled, click);
    }

    private static void Btn(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, Color c, string text, bool enabled, Action onClick)
    {
        Image img = Hud.Box(parent, anchor, pos, size, c, 14f);
        img.raycastTarget = true;
        UnityEngine.UI.Button b = img.gameObject.AddComponent<UnityEngine.UI.Button>();
        UnityEngine.UI.ColorBlock cb = b.colors;
        // Channels above 1 brighten the button's tint when the pointer is over it.
        cb.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
        cb.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.55f);
        b.colors = cb;
        // A disabled button keeps its label but uses the grey disabledColor tint and ignores
        // clicks.
        b.interactable = enabled;
        b.onClick.AddListener(() =>
        {
            Fx.Sound("Click", Player.LocalPlayer ? Player.LocalPlayer.Transform.position : Vector3.zero, 0.6f);
            onClick();
            // After each click the panel redraws at once, without waiting for the signature to
            // change.
            RefreshSoon();
        });

        TextMeshProUGUI label = Hud.Label(img.transform, text, 22f, new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(12f, 6f), TextAlignmentOptions.Center);
        // Auto-sizing shrinks long localized labels from 22 down to 13 points so they fit inside
        // the button.
        label.enableAutoSizing = true;
        label.fontSizeMin = 13f;
        label.fontSizeMax = 22f;
    }
}

/// <summary>Makes a light's intensity waver with Perlin noise.</summary>
internal class Flicker : MonoBehaviour
{
    private UnityEngine.Light _light;
    private float _base, _seed;

    private void Start()
    {
        _light = GetComponent<UnityEngine.Light>();
        _base = _light.intensity;
        // A random seed puts each light at a different place on the noise field, so separate
        // lights don't flicker in step.
        _seed = UnityEngine.Random.value * 100f;
    }

    /// <summary>
    /// The intensity moves between about 0.75 and 1.2 times the starting value, and the noise
    /// advances three units per second of game time.
    /// </summary>
    private void Update() => _light.intensity = _base * (0.75f + 0.45f * Mathf.PerlinNoise(_seed, Time.time * 3f));
}
