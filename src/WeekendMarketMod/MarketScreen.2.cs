/*
 * Runs the market's on-screen menu. Show and Close flip a shared open flag, open or close the
 * FortifyApi menu and set the game's typing flag. Update reads keys each frame to buy or close,
 * and Draw paints the panel and handles its button clicks. Both do nothing while the menu is
 * closed. Draw lays everything out in a fixed 960 by 700 box that R and F scale and centre.
 * Purchases from keys or buttons all go through Market.Buy, and its result is shown as a
 * short-lived toast.
 */
using UnityEngine;
using ElleFen;

namespace WeekendMarketMod;

/// <summary>
/// The market stall's own screen, drawn as a menu through Fortify's ElleFen.
/// </summary>
internal static class MarketScreen
{
    private const string MenuName = "wm_screen";

    private static bool _open;
    /// <summary>
    /// Frame and unscaled time at which Show ran; Update uses them to ignore all input for two
    /// frames and the use key for 0.3 seconds.
    /// </summary>
    private static int _openedFrame;
    /// <summary>
    /// Frame on which a pending Escape close fires; -1 means none is pending.
    /// </summary>
    private static int _closeAt = -1;
    private static float _openedAt;
    private static float _toastUntil;
    private static string? _toast;

    public static bool Open => _open;

    public static void Show()
    {
        // A second Show while the menu is open returns here, so the opening frame, time and
        // greeting are not reset.
        if (_open) return;
        _open = true;
        _openedFrame = Time.frameCount;
        _openedAt = Time.unscaledTime;
        _toast = null;
        _closeAt = -1;

        FortifyApi.OpenMenu(MenuName);
        Typing(true);
        Market.Greet();
    }

    public static void Close()
    {
        if (!_open) return;
        _open = false;
        _closeAt = -1;
        Typing(false);
        FortifyApi.CloseMenu(MenuName);
    }

    /// <summary>
    /// Tells the game it is taking typed input while the market is open.
    /// </summary>
    private static void Typing(bool on)
    {
        try { Il2CppScheduleOne.GameInput.IsTyping = on; }
        catch { }
    }

    public static void Toast(string s)
    {
        _toast = s;
        _toastUntil = Time.unscaledTime + 5f;
    }

    // ------------------------------------------------------------------ input

    public static void Update()
    {
        if (!_open) return;

        // Leaving reach or the market closing shuts the menu before any key is read.
        if (!Market.IsOpen || !Market.InReach()) { Close(); return; }

        // While an Escape close is pending, every other key is ignored; the menu closes on the
        // first frame at or after the target.
        if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); return; }
        // Input is ignored on the opening frame and the one after it, when frameCount minus the
        // opening frame is 0 or 1.
        if (Time.frameCount - _openedFrame < 2) return;

        // Escape shuts the market, three frames later.
        if (ZenroLix.InputUtil.RawDown(KeyCode.Escape))
        {
            _closeAt = Time.frameCount + 3;
            return;
        }

        if (Time.unscaledTime - _openedAt > 0.3f && FortifyApi.KeyDown(FortifyApi.UseKey))
        {
            Close();
            return;
        }

        // Keys 1 to 9 on the main row or the keypad buy one of the mixer at that index, so any
        // mixer past the ninth has no key.
        for (int i = 0; i < Mixers.All.Length && i < 9; i++)
            if (ZenroLix.InputUtil.RawDown(KeyCode.Alpha1 + i) ||
                ZenroLix.InputUtil.RawDown(KeyCode.Keypad1 + i))
                Toast(Market.Buy(Mixers.All[i], 1));
    }

    // ------------------------------------------------------------------ draw

    // The menu is laid out in a 960x700 box and scaled to the screen; font
    // sizes get the same multiplier.
    private static float _s, _ox, _oy;

    /// <summary>
    /// Maps a layout rectangle to screen pixels; on a 1920x1080 screen _s is 1.1, so R(28, 14, 640,
    /// 40) starts at x 432 + 30.8 = 462.8.
    /// </summary>
    private static Rect R(float x, float y, float w, float h) =>
        new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

    /// <summary>
    /// Scales a font size the same way, never below 9; at _s 0.6 a size of 13 gives 7.8, which
    /// rounds to 8 and is raised to 9.
    /// </summary>
    private static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

    private static void Label(float x, float y, float w, float h, string text,
                              int size, Color c,
                              TextAnchor a = TextAnchor.MiddleLeft, bool bold = true) =>
        global::ZenroLix.Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);

    private static readonly Color Bg = new(0.055f, 0.045f, 0.075f, 0.97f);
    private static readonly Color Row = new(0.12f, 0.1f, 0.16f, 1f);
    private static readonly Color Sub = new(0.74f, 0.71f, 0.8f);
    private static readonly Color Neon = new(0.95f, 0.3f, 0.85f);
    private static readonly Color Buy = new(0.2f, 0.5f, 0.32f);
    private static readonly Color Dim = new(0.2f, 0.19f, 0.23f);
    private static readonly Color Brown = new(0.4f, 0.24f, 0.14f);
    private static readonly Color Gold = new(1f, 0.8f, 0.3f);

    /// <summary>Lightens and frames itself on hover.</summary>
    private static bool Button(float x, float y, float w, float h, string label,
                               Color col, bool enabled = true, int size = 17)
    {
        Rect r = R(x, y, w, h);
        bool hover = enabled && global::ZenroLix.Ui.Hover(r);

        Color tint = !enabled ? Dim : hover ? Color.Lerp(col, Color.white, 0.18f) : col;
        global::ZenroLix.Ui.Fill(r, tint);
        if (hover) global::ZenroLix.Ui.Frame(r, new Color(1, 1, 1, 0.45f), Mathf.Max(1f, 2f * _s));
        global::ZenroLix.Ui.Text(r, label, F(size),
            enabled ? Color.white : new Color(0.55f, 0.53f, 0.58f),
            TextAnchor.MiddleCenter, bold: true);
        return enabled && global::ZenroLix.Ui.Click(r);
    }

    /// <summary>
    /// Rounds to whole dollars and groups digits by the current culture, so 1234.6 becomes $1,235
    /// under an English culture.
    /// </summary>
    public static string Money(float v) => "$" + Mathf.Round(v).ToString("N0");

    public static void Draw()
    {
        if (!_open) return;

        // The scale is the smaller screen ratio to 1920x1080, times 1.1, kept within 0.6 to 2, and
        // it is set before any R or F call reads it.
        _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f,
                         0.6f, 2f);
        // The offsets centre the scaled box; on a 1280x720 screen _s is 0.733 and _ox is (1280 -
        // 704) / 2 = 288.
        _ox = (Screen.width - 960f * _s) * 0.5f;
        _oy = (Screen.height - 700f * _s) * 0.5f;

        float W = 960f, H = 700f;

        global::ZenroLix.Ui.Fill(R(0f, 0f, W, H), Bg);
        global::ZenroLix.Ui.Frame(R(0f, 0f, W, H), Neon, Mathf.Max(1f, 2f * _s));

        Label(28, 14, 640, 40, "ROCCO'S WEEKEND MARKET", 30, Color.white,
              TextAnchor.MiddleLeft, true);
        Label(28, 54, 700, 24, Market.WhenText(), 15, Sub, TextAnchor.MiddleLeft, false);
        Label(28, 78, 700, 24, "Your cash: " + Money(Market.Cash), 15, Gold,
              TextAnchor.MiddleLeft, true);

        // Pinned to the panel's own right edge rather than given a hand-kept x.
        if (Button(W - 28f - 130f, 18, 130, 40, "Close (Esc)", Brown, true, 16))
        {
            Close();
            return;
        }

        MixerSpec spec = Market.Special;
        float y0 = 112f, rowH = 98f;

        for (int i = 0; i < Mixers.All.Length; i++)
        {
            var m = Mixers.All[i];
            // The deal is found by identity, so Market.Special must return the very instance held
            // in Mixers.All.
            bool sale = ReferenceEquals(m, spec);

            Rect row = R(28, y0, W - 56, rowH - 8);
            global::ZenroLix.Ui.Fill(row, Row);
            if (sale) global::ZenroLix.Ui.Frame(row, Gold, Mathf.Max(1f, 2f * _s));

            global::ZenroLix.Ui.Fill(R(40, y0 + 9, 72, 72), new Color(m.Tint.r * 0.45f, m.Tint.g * 0.45f, m.Tint.b * 0.45f));
            Texture2D? pic = m.Icon != null ? m.Icon.texture : null;
            if (pic != null)
                global::ZenroLix.Ui.Picture(R(42, y0 + 11, 68, 68), pic);   // what they look like
            else
                Label(40, y0 + 9, 72, 72, (i + 1).ToString(), 26, Color.white,
                      TextAnchor.MiddleCenter);

            Label(124, y0 + 6, 420, 30, $"{i + 1}.  {m.Name}", 20, Color.white);

            global::ZenroLix.Ui.Fill(R(124, y0 + 40, 16, 16), m.Tint);
            Label(146, y0 + 36, 520, 24, m.FxName + ": " + m.FxShort, 15,
                  new Color(m.Tint.r * 0.5f + 0.5f, m.Tint.g * 0.5f + 0.5f, m.Tint.b * 0.5f + 0.5f));
            Label(124, y0 + 60, 540, 24, m.Pitch, 13, Sub, TextAnchor.MiddleLeft, false);

            float price = Market.PriceOf(m);
            if (sale)
            {
                Label(560, y0 + 6, 160, 22, "WEEKEND DEAL", 13, Gold,
                      TextAnchor.MiddleRight, true);
                Label(560, y0 + 26, 160, 26, Money(price) + "  ", 20, Gold,
                      TextAnchor.MiddleRight, true);
                Label(560, y0 + 52, 160, 20, "was " + Money(Market.BasePrice(m)), 12, Sub,
                      TextAnchor.MiddleRight, false);
            }
            else Label(560, y0 + 24, 160, 40, Money(price), 22, Color.white,
                       TextAnchor.MiddleRight, true);

            float cash = Market.Cash;
            float x = 736;
            // 56 a button, 6 gap.
            foreach (int q in new[] { 1, 5, 10 })
            {
                // Each quantity button is enabled only when cash covers price times quantity; the
                // buttons sit at x 736, 798 and 860.
                if (Button(x, y0 + 24, 56, 42, "x" + q, Buy, cash >= price * q, 16))
                    Toast(Market.Buy(m, q));
                x += 62;
            }

            y0 += rowH;
        }

        Label(28, y0 + 2, W - 56, 24,
              "Mix one in at a mixing station: the product gets the effect and its colour moves toward the mixer's. Works on everything you can mix.",
              13, Sub, TextAnchor.MiddleCenter, false);

        // The toast disappears once its five seconds of unscaled time have passed.
        if (_toast != null && Time.unscaledTime < _toastUntil)
            Label(28, 658, W - 56, 30, _toast, 16, Neon, TextAnchor.MiddleCenter);
    }
}
