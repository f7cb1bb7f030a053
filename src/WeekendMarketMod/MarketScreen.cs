/*
 * Keeps the market window's open state in static fields and handles it in two passes each frame.
 * Show and Close switch that state, the game's typing flag and the menu registration together.
 * Update reads keys: it closes the window when the market is shut or out of reach, delays an
 * Escape close by three frames, skips input for two frames after opening and buys one unit on keys
 * 1 to 9. Draw computes the scale and offsets that R and F read, then lays out one row per mixer
 * with prices and buy buttons for 1, 5 and 10 units. Toast messages from either pass show at the
 * bottom until they expire.
 */
using UnityEngine;

namespace WeekendMarketMod;

/// <summary>
/// The Weekend Market window, drawn with IMGUI.
///
/// Keys are read in <see cref="Update"/>, run from the game's own update,
/// and the window itself is drawn in <see cref="Draw"/>.
/// </summary>
public static class MarketScreen
{
    /// <summary>
    /// Passed to both OpenMenu and CloseMenu, so the registration and the release use the same
    /// name.
    /// </summary>
    public const string MenuName = "wm_screen";

    public static bool Open => _open;
    /// <summary>
    /// Show and Close both return early on this flag, so repeated calls never register the menu or
    /// toggle typing twice.
    /// </summary>
    public static bool _open;
    /// <summary>
    /// Update ignores keys until two frames have passed since this frame.
    /// </summary>
    public static int _openedFrame;
    /// <summary>
    /// Start of the 0.3-second wait before the use key can close the window.
    /// </summary>
    public static float _openedAt;
    /// <summary>
    /// Unscaled time at which the toast stops drawing.
    /// </summary>
    public static float _toastUntil;
    /// <summary>
    /// Null means there is no toast; Show clears it so old purchase messages don't reappear.
    /// </summary>
    public static string _toast;

    // Layout is in 960x700 points, scaled to the screen.
    public static float _s, _ox, _oy;

    /// <summary>
    /// Dim fills disabled buttons, Neon edges the window and colours toasts, and Gold marks the
    /// weekend deal and the cash line.
    /// </summary>
    public static readonly Color Bg = new(0.055f, 0.045f, 0.075f, 0.97f);
    public static readonly Color Row = new(0.12f, 0.10f, 0.16f, 1f);
    public static readonly Color Sub = new(0.74f, 0.71f, 0.80f);
    public static readonly Color Neon = new(0.95f, 0.30f, 0.85f);
    public static readonly Color Buy = new(0.20f, 0.50f, 0.32f);
    public static readonly Color Dim = new(0.20f, 0.19f, 0.23f);
    public static readonly Color Brown = new(0.40f, 0.24f, 0.14f);
    public static readonly Color Gold = new(1f, 0.80f, 0.30f);

    public static void Show()
    {
        if (_open) return;
        _open = true;
        _openedFrame = Time.frameCount;
        _openedAt = Time.unscaledTime;
        _toast = null;
        // Drops any Escape close still pending from the last time the window was open.
        _closeAt = -1;
        ElleFen.FortifyApi.OpenMenu(MenuName);
        // Keep movement keys from reaching the game while the window is open.
        Typing(true);
        Market.Greet();
    }

    public static void Close()
    {
        if (!_open) return;
        _open = false;
        _closeAt = -1;
        // Typing is released before the menu is closed, which is the reverse of the order in Show.
        Typing(false);
        ElleFen.FortifyApi.CloseMenu(MenuName);
    }

    /// <summary>
    /// Tell the game the keyboard is being used for typing, so its own
    /// handler leaves the keys alone.
    /// </summary>
    public static void Typing(bool on)
    {
        // Any exception from setting the flag is discarded, so opening and closing go ahead either
        // way.
        try { Il2CppScheduleOne.GameInput.IsTyping = on; }
        catch { }
    }

    public static void Toast(string s)
    {
        _toast = s;
        // Unscaled time keeps the five seconds running even when the game's time scale is slowed
        // or set to zero.
        _toastUntil = Time.unscaledTime + 5f;
    }

    // ------------------------------------------------------------------
    // Pressing it, run from the game's own update.
    // ------------------------------------------------------------------
    public static void Update()
    {
        if (!_open) return;

        // Walked away from the hut.
        if (!Market.IsOpen || !Market.InReach()) { Close(); return; }

        // Once a close is pending, no other key is read. For example, Escape on frame 100 sets the
        // close for frame 103, and the first Update on or after frame 103 closes the window.
        if (_closeAt >= 0)
        {
            if (Time.frameCount >= _closeAt) Close();
            return;
        }

        // The key that opens it is still down for a frame or two after.
        if (Time.frameCount - _openedFrame < 2) return;

        // Escape, straight off the keyboard.
        if (ZenroLix.InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
        // The use key closes the window only after 0.3 seconds of unscaled time have passed since
        // Show, on top of the two-frame wait above.
        if (Time.unscaledTime - _openedAt > 0.3f
            && ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey)) { Close(); return; }

        // The keycodes for 1 to 9 are consecutive, so Alpha1 + i selects row i. Mixers past the
        // ninth have no key. Each press buys one unit, and the result string of Market.Buy becomes
        // the toast, so a later press in the same frame replaces the earlier message.
        for (int i = 0; i < Mixers.All.Length && i < 9; i++)
        {
            if (ZenroLix.InputUtil.RawDown(KeyCode.Alpha1 + i) || ZenroLix.InputUtil.RawDown(KeyCode.Keypad1 + i))
                Toast(Market.Buy(Mixers.All[i], 1));
        }
    }

    // ------------------------------------------------------------------
    // Drawing.
    // ------------------------------------------------------------------
    // Frame on which a pending close happens; Escape closes a few frames
    // after it is pressed.
    public static int _closeAt = -1;

    /// <summary>
    /// Maps layout points to screen pixels using the scale and offsets from the last Draw. At
    /// 1920x1080 the scale is 1.1 and the offset x is (1920 - 1056) / 2 = 432, so x = 28 lands at
    /// 462.8.
    /// </summary>
    public static Rect R(float x, float y, float w, float h)
        => new(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

    /// <summary>
    /// Scales a font size but never goes below 9. For example, size 13 at scale 0.6 rounds to 8 and
    /// is raised to 9.
    /// </summary>
    public static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

    public static void Label(float x, float y, float w, float h, string text, int size, Color c,
                             TextAnchor a = TextAnchor.UpperLeft, bool bold = true)
        => ZenroLix.Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);

    /// <summary>
    /// Hovering lightens the fill 18% toward white and adds a frame. A disabled button is drawn Dim
    /// with grey text, and the method returns true only when the button is enabled and clicked.
    /// </summary>
    public static bool Button(float x, float y, float w, float h, string label, Color col,
                              bool enabled = true, int size = 17)
    {
        var r = R(x, y, w, h);
        bool hot = enabled && ZenroLix.Ui.Hover(r);
        var c = !enabled ? Dim : hot ? Color.Lerp(col, Color.white, 0.18f) : col;
        ZenroLix.Ui.Fill(r, c);
        if (hot) ZenroLix.Ui.Frame(r, new Color(1, 1, 1, 0.45f), Mathf.Max(1f, 2f * _s));
        ZenroLix.Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.55f, 0.53f, 0.58f),
                        TextAnchor.MiddleCenter, bold: true);
        return enabled && ZenroLix.Ui.Click(r);
    }

    /// <summary>
    /// Rounds to whole dollars with group separators, giving 3200 as "$3,200". Mathf.Round sends
    /// halves to the even number, so 2.5 shows as "$2".
    /// </summary>
    public static string Money(float v) => "$" + Mathf.Round(v).ToString("N0");

    public static void Draw()
    {
        if (!_open) return;

        // The scale is the smaller of height/1080 and width/1920, times 1.1, clamped to 0.6 to 2.
        // For example, 1280x720 gives 0.733 and 3840x2160 gives 2.2, which is clamped to 2. The
        // value is recomputed every draw, so resolution changes take effect at once.
        _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.6f, 2f);
        _ox = (Screen.width - 960 * _s) / 2f;
        _oy = (Screen.height - 700 * _s) / 2f;

        ZenroLix.Ui.Fill(R(0, 0, 960, 700), Bg);
        ZenroLix.Ui.Frame(R(0, 0, 960, 700), Neon, Mathf.Max(1f, 2f * _s));

        Label(28, 14, 640, 40, "ROCCO'S WEEKEND MARKET", 30, Color.white);
        Label(28, 54, 700, 24, Market.WhenText(), 15, Sub, bold: false);
        Label(28, 78, 700, 24, "Your cash: " + Money(Market.Cash), 15, Gold);

        // Returns at once so that no rows are drawn after the window has closed in this pass.
        if (Button(802, 18, 130, 40, "Close (Esc)", Brown, size: 16)) { Close(); return; }

        // The deal is read once per draw and matched by reference in each row.
        var special = Market.Special;

        // A row is 98 points, with the picture at 40-112.
        const float top = 112f, pitch = 98f;
        float y = top;
        for (int i = 0; i < Mixers.All.Length; i++)
        {
            var m = Mixers.All[i];
            // Only the row holding the special gets the gold frame and the deal pricing.
            bool hot = m == special;

            ZenroLix.Ui.Fill(R(28, y, 904, pitch - 8), Row);
            if (hot) ZenroLix.Ui.Frame(R(28, y, 904, pitch - 8), Gold, Mathf.Max(1f, 2f * _s));

            // Picture, or the row's number when there is no picture yet.
            var pic = R(42, y + 11, 68, 68);
            // The backdrop behind the picture is the tint darkened to 45%.
            ZenroLix.Ui.Fill(R(40, y + 9, 72, 72),
                new Color(m.Tint.r * 0.45f, m.Tint.g * 0.45f, m.Tint.b * 0.45f));
            // Icon stays null until the icon coroutine succeeds for this mixer, so the row number
            // is drawn instead.
            var tex = m.Icon != null ? m.Icon.texture : null;
            if (tex != null) ZenroLix.Ui.Picture(pic, tex);
            else Label(40, y + 9, 72, 72, (i + 1).ToString(), 26, Color.white, TextAnchor.MiddleCenter);

            Label(124, y + 6, 420, 30, $"{i + 1}.  {m.Name}", 20, Color.white);
            ZenroLix.Ui.Fill(R(124, y + 40, 16, 16), m.Tint);
            // Moves the tint halfway toward white to keep the text readable. For example, (0.95,
            // 0.30, 0.85) becomes (0.975, 0.65, 0.925).
            Label(146, y + 36, 520, 24, $"{m.FxName}: {m.FxShort}", 15,
                  new Color(m.Tint.r * 0.5f + 0.5f, m.Tint.g * 0.5f + 0.5f, m.Tint.b * 0.5f + 0.5f));
            Label(124, y + 60, 540, 24, m.Pitch, 13, Sub, bold: false);

            float price = Market.PriceOf(m);
            if (hot)
            {
                Label(560, y + 6, 160, 22, "WEEKEND DEAL", 13, Gold, TextAnchor.MiddleRight);
                Label(560, y + 26, 160, 26, Money(price) + "  ", 20, Gold, TextAnchor.MiddleRight);
                Label(560, y + 52, 160, 20, "was " + Money(Market.BasePrice(m)), 12, Sub,
                      TextAnchor.MiddleRight, bold: false);
            }
            else
            {
                Label(560, y + 24, 160, 40, Money(price), 22, Color.white, TextAnchor.MiddleRight);
            }

            // Each button is enabled only if the cash covers price times quantity. At price 1600
            // with $9,000, x1 and x5 ($8,000) are enabled and x10 ($16,000) is not.
            float cash = Market.Cash;
            float bx = 736f;
            // The buttons start at x = 736, 798 and 860, each 56 points wide, so the last one ends
            // at 916, inside the row's right edge at 932.
            foreach (int q in new[] { 1, 5, 10 })
            {
                if (Button(bx, y + 24, 56, 42, "x" + q, Buy, cash >= price * q, 16))
                    Toast(Market.Buy(m, q));
                bx += 62;
            }

            y += pitch;
        }

        // The hint is placed just under the last row, so its position follows the catalogue
        // length.
        Label(28, y + 2, 904, 24,
              "Mix one in at a mixing station: the product gets the effect and its colour moves toward the mixer's. Works on everything you can mix.",
              13, Sub, TextAnchor.MiddleCenter, bold: false);

        // The toast sits at a fixed height near the bottom of the window rather than following the
        // rows.
        if (_toast != null && Time.unscaledTime < _toastUntil)
            Label(28, 658, 904, 30, _toast, 16, Neon, TextAnchor.MiddleCenter);
    }
}

/// <summary>
/// One black market mixer.
/// </summary>
public sealed class MixerSpec
{
    public string Key;
    public string Name;
    public string Blurb;
    /// <summary>Item the mixer is cloned from.</summary>
    public string Donor;
    /// <summary>Embedded model, for the mixer item.</summary>
    public string Model;

    public string FxKey;
    public string FxName;
    public string FxBlurb;
    /// <summary>Perk label for the window. Short enough to sit under the name.</summary>
    public string FxShort;
    /// <summary>How to use it, for the window.</summary>
    public string Pitch;

    /// <summary>
    /// Given to the item's pricing when the catalogue is built; the window's prices come from
    /// Market.
    /// </summary>
    public float Price;
    /// <summary>
    /// Value, Addict and Tier are fed to the effect builder as they stand.
    /// </summary>
    public float Value;
    public float Addict;
    public int Tier;

    /// <summary>
    /// One tint feeds the palette, the effect colours, the fallback icon, the tinted station copy
    /// and the window's colours.
    /// </summary>
    public Color Tint;
    public string[] NpcLines;

    /// <summary>
    /// Item ID and effect ID share one prefix, and Registry lookups in Mixers use Id.
    /// </summary>
    public string Id => Ids.Ns + Key;
    public string FxId => Ids.Ns + FxKey;

    // Filled in while the catalogue is being built.
    public S1API.Properties.CustomEffect Effect;
    /// <summary>The model's prefab.</summary>
    public GameObject Source;
    /// <summary>
    /// Stays null until an icon render succeeds.
    /// </summary>
    public Sprite Icon;
}
