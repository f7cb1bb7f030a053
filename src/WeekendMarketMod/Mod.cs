/*
 * Connects the mod to MelonLoader. OnInitializeMelon registers with Host, creates the settings and
 * patches colours. From then on OnUpdate drives the market, shop window and effects, but only
 * while Host.Update reports the player in game. Host calls Loaded and Unloaded around a save,
 * which reset the market and start rendering icons, or clear effects and colours. OnGUI draws
 * effects and then either the open shop window or the market's prompt, so a prompt set in Update
 * is shown in the same frame. Wm holds the logger and settings the other classes read.
 */
using MelonLoader;
using ElleFen;
using ZenroLix;
using Fx = WeekendMarketMod.EffectHooks;

namespace WeekendMarketMod;

using HarmonyLib;
using UnityEngine;

using S1API.Lifecycle;

using Il2CppScheduleOne.ItemFramework;

/// <summary>Rocco Pike's weekend market: shared settings.</summary>
public static class Wm
{
    public const string Title = "Weekend Black Market";
    public const string Folder = "WeekendMarket";

    /// <summary>
    /// Assigned after Host.Init; callers use ?. because it can still be null.
    /// </summary>
    public static MelonLogger.Instance Log;
    public static MelonPreferences_Entry<bool> Colors, EveryDay, ScreenFx;
    public static MelonPreferences_Entry<int> Shuffle;
    public static MelonPreferences_Entry<float> Prices;

    /// <summary>
    /// A missing setting counts as 1 and a negative one as 0; BasePrice still floors each unit at
    /// 1.
    /// </summary>
    public static float PriceMultiplier => Mathf.Max(0f, Prices?.Value ?? 1f);
}

/// <summary>Setup, update, draw and clean-up: the black market in one mod.</summary>
public sealed class MarketCore : MelonMod
{
    /// <summary>
    /// Remembers the last frame's state, so effects are reset once on leaving a game and not on
    /// every frame outside it.
    /// </summary>
    public static bool _wasInGame;

    public override void OnInitializeMelon()
    {
        try
        {
            Host.Init(this, Wm.Folder, Wm.Title, "wm_", null, Loaded, Unloaded);
            Wm.Log = LoggerInstance;

            var cat = MelonPreferences.GetCategory(Wm.Folder);
            Wm.Colors = cat.CreateEntry("ProductColors", true, "Product colours",
                "Every product gets a colour of its own and mixing changes it. Turn off to keep the game's own colours (applies after a game restart).");
            Wm.Shuffle = cat.CreateEntry("ColorShuffle", 0, "Colour shuffle",
                "Change this number for a whole new set of product colours. Friends playing together should use the same number to see the same colours.");
            Wm.EveryDay = cat.CreateEntry("OpenEveryDay", false, "Market every day",
                "Rocco sets up every day instead of only Friday to Sunday.");
            Wm.Prices = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier",
                "Multiplies Rocco's prices (1 = normal, 0.5 = half price).");
            Wm.ScreenFx = cat.CreateEntry("ScreenEffects", true, "Screen effects",
                "Shows the on-screen side of Rocco's effects (frost, rainbows, bubbles...) when you take a product that has one.");

            // Both are copied once at start-up, before the colour patches are applied.
            Palette.Seed = Wm.Shuffle.Value;
            Recolor.On = Wm.Colors.Value;
            Recolor.Patch(HarmonyInstance);

            // SetNotifyIcon reads the first mixer's id, so Mixers.All must already hold at least
            // one entry here.
            GameLifecycle.OnPreLoad += Mixers.Build;
            FortifyApi.SetNotifyIcon(Mixers.All[0].Id);
            Kit.Busy = () => MarketScreen.Open;
            Host.WhereToBuyNote =
                "Rocco Pike sells his black market mixers out of a van under the north end of the overpass, Friday to Sunday only. He texts you when he's in town.";
            // Set only when the whole setup succeeded; OnLateUpdate and OnGUI do nothing while it
            // is false.
            Host.Ok = true;
            LoggerInstance.Msg($"{Wm.Title} loaded. Rocco sets up every {(Wm.EveryDay.Value ? "day" : "Friday, Saturday and Sunday")} and texts you when he's in town." +
                               (Recolor.On ? " Product colours are on." : " Product colours are off."));
        }
        catch (Exception ex)
        {
            LoggerInstance.Error($"{Wm.Title} couldn't start: {ex.Message}. It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    public static void Loaded()
    {
        Market.Loaded();
        // Icons render over several frames in a coroutine, so the load isn't held up.
        MelonCoroutines.Start(Mixers.RenderIcons());
    }

    public static void Unloaded()
    {
        MarketScreen.Close();
        Market.Reset();
        Fx.Reset();
        Recolor.Unloaded();
    }

    public override void OnUpdate()
    {
        bool ingame = false;
        // Any error from Host.Update counts as not in game.
        try { ingame = Host.Update(); } catch { }

        // Colours first, so this frame's labels already wear this frame's colours.
        try { Recolor.Update(ingame); } catch (Exception ex) { Warn("colours", ex); }

        if (!ingame)
        {
            if (_wasInGame) { _wasInGame = false; Fx.Reset(); }
            return;
        }
        _wasInGame = true;

        try { Ui.Capture(); } catch { }
        // The market, screen, effects and dev keys share one try, so an error in one skips the
        // rest for this frame; Warn limits the log to one line per 30 seconds.
        try
        {
            Market.Update();
            MarketScreen.Update();
            Fx.Update();
            DevKeys();
        }
        catch (Exception ex) { Warn("market", ex); }
    }

    public override void OnLateUpdate()
    {
        if (!Host.Ok || !FortifyApi.InGame) return;
        try { Rocco.LateUpdate(); } catch { }
    }

    public override void OnGUI()
    {
        if (!Host.Ok || !FortifyApi.InGame) return;

        // The on-screen side of a product's effect (frost, rainbows, bubbles, spinning...), under the prompts.
        try { Fx.Draw(); }
        catch (Exception ex) { if (Time.frameCount % 600 == 0) LoggerInstance.Warning($"Effects: {ex.Message}"); }

        // While the shop window is open it is drawn instead of the prompt. Errors log only on
        // every 300th frame, about every 5 seconds at 60 fps.
        if (MarketScreen.Open)
        {
            try { MarketScreen.Draw(); }
            catch (Exception ex) { if (Time.frameCount % 300 == 0) LoggerInstance.Warning($"Screen: {ex.Message}"); }
            return;
        }
        if (!string.IsNullOrEmpty(Market.Hint)) { try { FortifyApi.Hint(Market.Hint); } catch { } }
    }

    // --- Dev keys: numpad * or Ctrl+M opens a market in front of you; numpad / or Ctrl+Shift+M gives five of each mixer; numpad + or Ctrl+Alt+M reports. ---

    public static void DevKeys()
    {
        if (!FortifyApi.DevKeys) return;

        bool ctrl = FortifyApi.KeyHeld(KeyCode.LeftControl) || FortifyApi.KeyHeld(KeyCode.RightControl);
        bool alt = FortifyApi.KeyHeld(KeyCode.RightAlt) || FortifyApi.KeyHeld(KeyCode.LeftAlt);
        bool shift = FortifyApi.KeyHeld(KeyCode.RightShift) || FortifyApi.KeyHeld(KeyCode.LeftShift);
        bool ctrlM = ctrl && FortifyApi.KeyDown(KeyCode.M);

        // Checked in order with a return after each, so one key press runs at most one action;
        // Ctrl+Alt+M reports whether or not Shift is held.
        if (FortifyApi.KeyDown(KeyCode.KeypadMultiply) || (ctrlM && !alt && !shift)) { Market.DevOpenHere(); return; }
        if (FortifyApi.KeyDown(KeyCode.KeypadDivide) || (ctrlM && shift && !alt)) { Market.DevGive(); return; }
        if (FortifyApi.KeyDown(KeyCode.KeypadPlus) || (ctrlM && alt)) { Recolor.DevReport(); Market.DevReport(); }
    }

    public static void Warn(string what, Exception ex)
    {
        // One timer is shared by every kind of warning, so any warning in the last 30 seconds
        // silences the next one, whatever its kind.
        if (Time.unscaledTime - _warnedAt < 30f) return;
        _warnedAt = Time.unscaledTime;
        Wm.Log?.Warning($"{Wm.Title} ({what}): {ex.Message}");
    }

    /// <summary>
    /// Starts 100 seconds in the past, so the first warning always logs.
    /// </summary>
    public static float _warnedAt = -100f;
}
