/*
 * Client-side market stall menu. Open closes any other fortress menu that is open, shows the
 * canvas, builds the panel on first use and fills it at once. While the menu is open, Update
 * closes it when the player is more than 5 m from the market or right-clicks. Otherwise Update
 * redraws prices only when they are marked dirty, and two timers throttle how often that happens.
 * Buy buttons broadcast a request to the server, write a local preview into the client vault or
 * backup count, and redraw so the rows change at once. RefreshSoon lets outside code force the
 * next redraw.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Managing.Client;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BranoVo;

/// <summary>集市摊位的菜单：左栏买食物和后备，右栏雇帮手、升级帮手。</summary>
public class StallMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; static callers such as RefreshSoon do nothing until it exists.
    /// </summary>
    public static StallMenu Instance;
    /// <summary>
    /// Static so it can be read without the instance. Open sets it, Close clears it, and Update
    /// does nothing while it is false.
    /// </summary>
    public static bool IsOpen { get; private set; }

    private Canvas _canvas;
    private Transform _panel;
    /// <summary>
    /// _nextCheck makes Update look only every 0.2 s; _nextRefresh keeps actual redraws at least
    /// 0.25 s apart.
    /// </summary>
    private float _nextCheck;
    private float _nextRefresh;
    /// <summary>
    /// Starts true so the first Update that gets past the timers redraws; Open and RefreshSoon set
    /// it again.
    /// </summary>
    private bool _dirty = true;

    private TextMeshProUGUI _sellTitle, _sellDetail, _sellBtnText;
    private Button _sellBtn;
    private TextMeshProUGUI _netTitle, _netDetail, _netBtnText;
    private Button _netBtn;
    private TextMeshProUGUI _foodBtnText;
    private TextMeshProUGUI _backupTitle, _backupDetail, _backupBtnText;
    private Button _foodBtn;
    private Button _backupBtn;
    private TextMeshProUGUI[] _helpTitle = new TextMeshProUGUI[5];
    private TextMeshProUGUI[] _helpDetail = new TextMeshProUGUI[5];
    private TextMeshProUGUI[] _helpBtnText = new TextMeshProUGUI[5];
    private Button[] _helpBtn = new Button[5];
    private int _netLevel;
    private int _netCount;
    private int _netValue;
    private int _coins;
    private bool _inRound;
    /// <summary>
    /// One 0.08 s lock shared by the backup and helper buttons, so two clicks within 80 ms on any
    /// of them send only one request.
    /// </summary>
    private float _buyLockUntil;

    private void Awake() => Instance = this;

    public void Open()
    {
        // Without the HUD font nothing is built and the menu stays closed.
        if (!Hud.Font) return;
        if (VaultUI.IsOpen && VaultUI.Instance) VaultUI.Instance.Close();
        if (KeeperMenu.IsOpen && KeeperMenu.Instance) KeeperMenu.Instance.Close();
        if (PieceMenu.IsOpen && PieceMenu.Instance) PieceMenu.Instance.Close();
        IsOpen = true;
        Hud.Canvas("FortressStall", 610, ref _canvas).gameObject.SetActive(true);
        PlayerCamera.ToggleMouse(true);
        // _panel stays null until Build runs, so the widgets are created once and reused on later
        // opens.
        if (!_panel) Build();
        _dirty = true;
        // Draws immediately instead of waiting for the throttled Update, so opening never shows
        // the previous prices.
        Refresh();
        AutoTest.Count("stall_opened");
    }

    public void Close()
    {
        IsOpen = false;
        if (_canvas) _canvas.gameObject.SetActive(false);
        PlayerCamera.ToggleMouse(false);
    }

    private static bool Near()
    {
        FortressIsland island = FortressIsland.Instance;
        // 25 is a squared distance, so near means within 5 m of the market. A missing island or
        // local player also counts as not near, which closes an open menu.
        return island && island.Exists && Player.LocalPlayer && Player.LocalPlayer.Transform &&
               (Player.LocalPlayer.Transform.position - island.MarketPos).sqrMagnitude < 25f;
    }

    public static void RefreshSoon()
    {
        // Only marks the menu dirty and zeroes both timers. The redraw itself happens on the next
        // Update, and only if the menu is open.
        if (!Instance) return;
        Instance._dirty = true;
        Instance._nextCheck = 0f;
        Instance._nextRefresh = 0f;
    }

    private void Update()
    {
        if (!IsOpen) return;
        Mouse mouse = Mouse.current;
        // && binds before ||, so this closes on being away from the market or on a right click;
        // with no mouse only the distance test applies.
        if (!Near() || mouse != null && mouse.rightButton.wasPressedThisFrame)
        {
            Close();
            return;
        }
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 0.2f;
        // Example: a redraw at t = 10.00 sets the timers to 10.20 and 10.25. If something marks
        // the menu dirty at 10.05, the check at 10.20 still falls inside the refresh gap and
        // returns, so the redraw happens at the 10.40 check.
        if (!_dirty || Time.unscaledTime < _nextRefresh) return;
        _dirty = false;
        _nextRefresh = Time.unscaledTime + 0.25f;
        Refresh();
    }

    // ---------------------------------------------------------------- 搭

    private void Build()
    {
        // Full-screen dimmer that takes raycasts, so clicks around the panel land on it instead of
        // on UI behind it.
        Image dimmer = Hud.Box(_canvas.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(4000f, 3000f),
            new Color(0f, 0f, 0f, 0.4f));
        dimmer.raycastTarget = true;

        _panel = Hud.Box(dimmer.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 20f),
            new Vector2(1500f, 820f), Hud.PanelSolid, 26f).transform;
        Vector2 top = new(0.5f, 1f);
        Hud.Label(_panel, L10n.T("stallTitle"), 38f, top, new Vector2(0f, -22f), new Vector2(1400f, 48f));
        Hud.Box(_panel, top, new Vector2(0f, -74f), new Vector2(90f, 5f), Hud.Accent, 2.5f);
        Hud.Label(_panel, "“" + L10n.T("stallLine") + "”", 21f, top, new Vector2(0f, -90f), new Vector2(1400f, 30f),
            TextAlignmentOptions.Center, Hud.Muted, false);
        Hud.Label(_panel, L10n.T("stallFishHead"), 23f, new Vector2(0f, 1f), new Vector2(36f, -126f),
            new Vector2(650f, 30f), TextAlignmentOptions.Left, Hud.Accent);
        Hud.Label(_panel, L10n.T("stallHelpersHeadShort"), 23f, new Vector2(0f, 1f), new Vector2(776f, -126f),
            new Vector2(650f, 30f), TextAlignmentOptions.Left, Hud.Accent);

        // Left column: food row at y -164 and backup row at -288. Right column: five rows stepping
        // down 126 px from -164 (-164, -290, -416, -542, -668).
        Row(30f, -164f, "StallFood", out var foodTitle, out var foodDetail, out _foodBtn, out _foodBtnText);
        foodTitle.text = L10n.T("stallFoodTitle");
        foodDetail.text = L10n.T("stallFoodDetail");
        Row(30f, -288f, "StallFood", out _backupTitle, out _backupDetail, out _backupBtn, out _backupBtnText);
        // Picture for each right-hand row, in the order hire, speed, basket, oven, dismiss; the
        // dismiss row reuses the hire picture.
        string[] help = { "StallHelper", "StallSpeed", "StallBasket", "StallOven", "StallHelper" };
        for (int i = 0; i < 5; i++)
            Row(770f, -164f - 126f * i, help[i], out _helpTitle[i], out _helpDetail[i], out _helpBtn[i], out _helpBtnText[i]);

        // Food has no click lock, and the menu closes straight after sending, so food is bought
        // once per open.
        _foodBtn.onClick.AddListener(() =>
        {
            Send(new NetRequest { Food = true }, "stall_buy_food");
            Close();
        });
        _backupBtn.onClick.AddListener(() =>
        {
            // The backup count is raised by 5 locally before the matching Level = 5 request goes
            // out, then the row is redrawn from that preview.
            if (Time.unscaledTime < _buyLockUntil) return;
            _buyLockUntil = Time.unscaledTime + 0.08f;
            FortressNet.Instance.PreviewBackup(5);
            Send(new NetRequest { Food = true, Level = 5 }, "stall_buy_backup");
            Refresh();
        });
        for (int i = 0; i < 5; i++)
        {
            // Copied into a local inside the loop because lambdas capture variables, not values:
            // capturing i would leave every button seeing 5 after the loop. The value serves as
            // both the PreviewHelper case and the HelperBuy.What byte.
            int what = i == 4 ? 4 : i;
            _helpBtn[i].onClick.AddListener(() =>
            {
                if (Time.unscaledTime < _buyLockUntil) return;
                _buyLockUntil = Time.unscaledTime + 0.08f;
                PreviewHelper(what);
                Send(new HelperBuy { What = (byte)what }, "stall_helper_" + what);
                Refresh();
            });
        }

        Hud.Label(_panel, Hud.Keys(L10n.T("stallHint")), 18f, new Vector2(0.5f, 0f), new Vector2(0f, 20f),
            new Vector2(1400f, 30f), TextAlignmentOptions.Center, Hud.Muted, false);
    }

    private void Row(float x, float y, string picture, out TextMeshProUGUI title, out TextMeshProUGUI detail,
        out Button button, out TextMeshProUGUI buttonText)
    {
        // Each row is 700×116 px, anchored at its top-left: picture on the left, title and detail
        // in a 390 px column, buy button at the right edge.
        Transform row = Hud.Box(_panel, new Vector2(0f, 1f), new Vector2(x, y), new Vector2(700f, 116f),
            Hud.Raised, 16f).transform;
        Hud.Picture(row, picture, new Vector2(0f, 0.5f), new Vector2(18f, 0f), new Vector2(74f, 74f),
            new Vector2(0f, 0.5f));
        title = Hud.Label(row, "", 24f, new Vector2(0f, 1f), new Vector2(112f, -14f), new Vector2(390f, 34f),
            TextAlignmentOptions.TopLeft);
        detail = Hud.Label(row, "", 18f, new Vector2(0f, 1f), new Vector2(112f, -52f), new Vector2(390f, 58f),
            TextAlignmentOptions.TopLeft, Hud.Muted, false);
        Image bg = Hud.Box(row, new Vector2(1f, 0.5f), new Vector2(-18f, 0f), new Vector2(178f, 58f),
            new Color(0.26f, 0.42f, 0.78f), 14f);
        bg.raycastTarget = true;
        button = bg.gameObject.AddComponent<Button>();
        ColorBlock colors = button.colors;
        // A tint above 1 brightens the button on hover; the disabled tint dims it when
        // interactable is false.
        colors.highlightedColor = new Color(1.2f, 1.2f, 1.2f);
        colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.55f);
        button.colors = colors;
        buttonText = Hud.Label(bg.transform, "", 21f, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(166f, 50f));
        // Auto-sizing between 13 and 21 pt keeps long localised labels inside the 166×50 button.
        buttonText.enableAutoSizing = true;
        buttonText.fontSizeMin = 13f;
        buttonText.fontSizeMax = 21f;
    }

    /// <summary>点买之后先在本地视图上记一笔，不等下一轮广播。</summary>
    private static void PreviewHelper(int what)
    {
        // Caps match the limits Refresh shows: at most 10 helpers, speed and basket levels up to
        // 40, the oven only switches on, and dismissing never goes below zero. Without a client
        // vault nothing is previewed.
        VaultData vault = Loot.Instance ? Loot.Instance.ClientVault : null;
        if (vault == null) return;
        switch (what)
        {
            case 0: if (vault.Helpers < 10) vault.Helpers++; break;
            case 1: if (vault.HelperSpeed < 40) vault.HelperSpeed++; break;
            case 2: if (vault.HelperLoad < 40) vault.HelperLoad++; break;
            case 3: vault.Oven = true; break;
            case 4: if (vault.Helpers > 0) vault.Helpers--; break;
        }
    }

    private static void Send<T>(T msg, string test) where T : struct, IBroadcast
    {
        // Sent on the reliable channel; the test counter is raised for every send, whatever the
        // server does with the request.
        InstanceFinder.ClientManager.Broadcast(msg, Channel.Reliable);
        AutoTest.Count(test);
    }

    // ---------------------------------------------------------------- 报价

    private void Refresh()
    {
        if (!_panel) return;
        var (netCount, netLevel, netValue) = FortressNet.Instance.ClientNet;
        VaultData vault = Loot.Instance.ClientVault;
        ulong me = Loot.KeyOf(Player.LocalPlayer);
        _coins = Siege.Instance.ViewCoins;
        _inRound = Siege.Instance.ViewActive;
        _netCount = netCount;
        _netValue = netValue;
        // Payout shown on the sell row is net value times one plus the player's own glove bonus,
        // e.g. 200 × (1 + 0.15) = 230.
        int feast = Mathf.RoundToInt(netValue * (1f + vault.PersonalValue(me, Gear.FishGloves)));

        // Turns the current capacity into its tier index; a capacity not in the table gives -1,
        // which turns upgrading off. A tier can be upgraded while it has an UpgradeCost entry, and
        // the title then shows the next tier's capacity.
        _netLevel = System.Array.IndexOf(FortressNet.Capacity, netLevel);
        bool canUpgrade = _netLevel >= 0 && _netLevel < FortressNet.UpgradeCost.Length;
        int upCost = canUpgrade ? Siege.Money(FortressNet.UpgradeCost[_netLevel]) : 0;

        Set(_sellTitle, L10n.T("stallSellTitle", netCount));
        Set(_sellDetail, netCount > 0 ? L10n.T("stallSellDetail", feast) : Hud.Keys(L10n.T("stallSellNone")));
        Btn(_sellBtn, _sellBtnText, L10n.T("stallSellBtn", feast), netCount > 0, new Color(0.22f, 0.58f, 0.38f));

        Set(_netTitle, canUpgrade ? L10n.T("stallNetTitle", FortressNet.Capacity[_netLevel + 1]) : L10n.T("netMax"));
        Set(_netDetail, canUpgrade
            ? L10n.T(_inRound ? "stallNetDetail" : "stallNetDetailNext", netLevel)
            : L10n.T("stallNetMaxDetail"));
        Btn(_netBtn, _netBtnText, canUpgrade ? "$" + upCost : "—", canUpgrade && _coins >= upCost, new Color(0.26f, 0.42f, 0.78f));

        // Base prices (food 25, backup 100, helper prices) all go through Siege.Money before being
        // compared with the coin count, so the enabled state and the label use the same figure.
        int food = Siege.Money(25);
        Btn(_foodBtn, _foodBtnText, "$" + food, _coins >= food, new Color(0.78f, 0.45f, 0.18f));

        int backup = FortressNet.Instance.ClientBackup;
        int backupCost = Siege.Money(100);
        Set(_backupTitle, L10n.T("stallBackupTitle", backup));
        Set(_backupDetail, L10n.T("stallBackupDetail", 5));
        Btn(_backupBtn, _backupBtnText, "$" + backupCost, _coins >= backupCost, new Color(0.55f, 0.38f, 0.16f));

        HelperRow(0, L10n.T("helperHireTitleShort", vault.Helpers, 10), L10n.T("helperHireShort", 6));
        bool speedMaxed = vault.HelperSpeed >= 40;
        bool loadMaxed = vault.HelperLoad >= 40;
        // Below level 40 the detail shows the current value and the next level's value joined by
        // an arrow; at 40 it shows only the current value. Speed is formatted to one decimal.
        HelperRow(1, L10n.T("helperSpeedTitle", vault.HelperSpeed, 40), speedMaxed
            ? L10n.T("helperSpeedShort", Helpers.Speed(vault.HelperSpeed).ToString("0.#"))
            : L10n.T("helperSpeedShort", Helpers.Speed(vault.HelperSpeed).ToString("0.#") + " → " +
                                         Helpers.Speed(vault.HelperSpeed + 1).ToString("0.#")));
        HelperRow(2, L10n.T("helperLoadTitle", vault.HelperLoad, 40), loadMaxed
            ? L10n.T("helperLoadShort", Helpers.Basket(vault.HelperLoad))
            : L10n.T("helperLoadShort", Helpers.Basket(vault.HelperLoad) + " → " + Helpers.Basket(vault.HelperLoad + 1)));
        HelperRow(3, L10n.T(vault.Oven ? "helperOvenOwned" : "helperOvenTitle"),
            L10n.T("helperOvenShort", Mathf.RoundToInt(50f)));
        HelperRow(4, L10n.T("stallDismissTitle"), L10n.T("helperDismissShort"));
    }

    private void HelperRow(int i, string title, string detail)
    {
        // Row 4 is dismiss: its price is fixed at -2 so it costs nothing, and its button is on
        // only while there is a helper to dismiss. The other rows take their price from
        // Helpers.PriceOf; a negative price means nothing more to buy and shows owned for the oven
        // row or maxed otherwise.
        byte what = i == 4 ? (byte)4 : (byte)i;
        int price = i == 4 ? -2 : Helpers.PriceOf(what, Loot.Instance.ClientVault);
        int cost = price >= 0 ? Siege.Money(price) : 0;
        string btn = i == 4 ? L10n.T("stallDismissBtn")
            : price < 0 ? L10n.T(what == 3 ? "helperOwned" : "helperMaxed")
            : "$" + cost;
        bool on = i == 4 ? Loot.Instance.ClientVault.Helpers > 0 : price >= 0 && _coins >= cost;
        Set(_helpTitle[i], title);
        Set(_helpDetail[i], detail);
        Btn(_helpBtn[i], _helpBtnText[i], btn, on, i == 4 ? new Color(0.55f, 0.32f, 0.30f) : new Color(0.26f, 0.55f, 0.5f));
    }

    private static void Set(TextMeshProUGUI t, string s)
    {
        // Assigns only when the text changes, so repeated redraws don't make TextMeshPro lay the
        // label out again; a null label is skipped.
        if (t && t.text != s) t.text = s;
    }

    private static void Btn(Button b, TextMeshProUGUI label, string text, bool on, Color colour)
    {
        if (!b) return;
        b.interactable = on;
        if (label)
        {
            if (label.text != text) label.text = text;
            label.color = on ? Color.white : new Color(0.85f, 0.85f, 0.85f, 0.65f);
        }
        // A disabled button keeps its hue at 55% brightness and 0.8 alpha, e.g. (0.26, 0.42, 0.78)
        // becomes about (0.14, 0.23, 0.43).
        if (b.TryGetComponent(out Image bg))
            bg.color = on ? colour : new Color(colour.r * 0.55f, colour.g * 0.55f, colour.b * 0.55f, 0.8f);
    }
}
