/*
 * Runs the mod's per-frame loop, holds its shared settings and logs its problems.
 * OnInitializeMelon registers the mod and its preference entries in ModEntry, hooks colours and
 * the mixer build, and sets Host.Ok only if every step succeeds; OnLateUpdate and OnGUI do nothing
 * until then. Each frame, OnUpdate asks Host whether a game is running, updates colours in any
 * case, and only in game drives the market, its screen, the effects and the dev keys. Loaded and
 * Unloaded reset the market and effect state around each save.
 */
using System;
using ElleFen;
using MelonLoader;
using S1API.Lifecycle;
using UnityEngine;
using ZenroLix;

namespace WeekendMarketMod
{
    /// <summary>
    /// Settings and the logger shared by the rest of the mod.
    /// </summary>
    internal static class ModEntry
    {
        public const string Title = "Weekend Black Market";
        public const string Folder = "WeekendMarket";

        /// <summary>
        /// Stays null until OnInitializeMelon assigns it, which is why callers use ?. on it.
        /// </summary>
        public static MelonLogger.Instance Log;

        public static MelonPreferences_Entry<bool> Colors;
        public static MelonPreferences_Entry<bool> EveryDay;
        public static MelonPreferences_Entry<bool> ScreenFx;
        public static MelonPreferences_Entry<int> Shuffle;
        public static MelonPreferences_Entry<float> Prices;

        /// <summary>
        /// A missing entry counts as 1 and a negative setting is clamped to 0, so -2 becomes 0 and
        /// an unset entry leaves prices unchanged.
        /// </summary>
        public static float PriceMultiplier => Mathf.Max(0f, Prices?.Value ?? 1f);
    }

    public sealed class MarketCore : MelonMod
    {
        /// <summary>
        /// Starts well in the past, so the first warning passes Warn's 30-second check at once.
        /// </summary>
        private static float _warnedAt = -100f;
        /// <summary>
        /// Remembers last frame's in-game state, so leaving a game resets the effects once rather
        /// than on every menu frame.
        /// </summary>
        private static bool _wasInGame;

        public override void OnInitializeMelon()
        {
            try
            {
                // Runs before anything else because Loaded and Unloaded are handed over here, and
                // LoggerInstance is only copied into ModEntry.Log afterwards.
                Host.Init(this, ModEntry.Folder, ModEntry.Title, "wm_", null, Loaded, Unloaded);
                ModEntry.Log = LoggerInstance;

                // The entries below live in the category named after Folder, so they share one
                // preferences section.
                var cat = MelonPreferences.GetCategory(ModEntry.Folder);
                ModEntry.Colors = cat.CreateEntry("ProductColors", true, "Product colours",
                    description: "Every product gets a colour of its own and mixing changes it. " +
                                 "Turn off to keep the game's own colours (applies after a game restart).");
                ModEntry.Shuffle = cat.CreateEntry("ColorShuffle", 0, "Colour shuffle",
                    description: "Change this number for a whole new set of product colours. Friends " +
                                 "playing together should use the same number to see the same colours.");
                ModEntry.EveryDay = cat.CreateEntry("OpenEveryDay", false, "Market every day",
                    description: "Rocco sets up every day instead of only Friday to Sunday.");
                ModEntry.Prices = cat.CreateEntry("PriceMultiplier", 1f, "Price multiplier",
                    description: "Multiplies Rocco's prices (1 = normal, 0.5 = half price).");
                ModEntry.ScreenFx = cat.CreateEntry("ScreenEffects", true, "Screen effects",
                    description: "Shows the on-screen side of Rocco's effects (frost, rainbows, bubbles...) " +
                                 "when you take a product that has one.");

                // Both values are read once at start-up, which is why the colour setting only
                // takes effect after a restart.
                Palette.Seed = ModEntry.Shuffle.Value;
                Recolor.On = ModEntry.Colors.Value;
                Recolor.Patch(HarmonyInstance);

                // Before the game loads its save.
                GameLifecycle.OnPreLoad += Mixers.Build;

                // Indexes the first mixer, so Mixers.All must already hold at least one entry when
                // start-up reaches this line.
                ElleFen.FortifyApi.SetNotifyIcon(Mixers.All[0].Id);

                Kit.Busy = () => MarketScreen.Open;
                Host.WhereToBuyNote = "Rocco Pike sells his black market mixers out of a van under the " +
                                      "north end of the overpass, Friday to Sunday only. He texts you when he's in town.";
                // Reached only if no step above threw, so a failed start leaves OnLateUpdate and
                // OnGUI switched off.
                Host.Ok = true;

                LoggerInstance.Msg(
                    ModEntry.Title + " loaded. Rocco sets up every " +
                    (ModEntry.EveryDay.Value ? "day" : "Friday, Saturday and Sunday") +
                    " and texts you when he's in town." +
                    (Recolor.On ? " Product colours are on." : " Product colours are off."));
            }
            catch (Exception e)
            {
                // Start-up stops at the first failure, and every step after it is skipped,
                // including Host.Ok.
                LoggerInstance.Error(ModEntry.Title + " couldn't start: " + e.Message +
                                     ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// Resets the market before the icons begin rendering in a coroutine spread over later
        /// frames.
        /// </summary>
        private static void Loaded()
        {
            Market.Loaded();
            MelonCoroutines.Start(Mixers.RenderIcons());
        }

        /// <summary>
        /// Closes the screen before the market is reset, so nothing on the screen is left referring
        /// to a stall that has been torn down.
        /// </summary>
        private static void Unloaded()
        {
            MarketScreen.Close();
            Market.Reset();
            EffectHooks.Reset();
            Recolor.Unloaded();
        }

        public override void OnUpdate()
        {
            bool inGame = false;
            // Any exception from Host.Update is treated as not being in a game.
            try { inGame = Host.Update(); } catch { }

            // Runs on the menu too.
            try { Recolor.Update(inGame); }
            catch (Exception e) { Warn("colours", e); }

            if (!inGame)
            {
                // Effects are reset on the first menu frame after leaving a game.
                if (_wasInGame) { _wasInGame = false; EffectHooks.Reset(); }
                return;
            }
            _wasInGame = true;
            try { Ui.Capture(); } catch { }

            // Shares one try, so an exception in Market.Update also skips the screen, effects and
            // dev keys for that frame.
            try
            {
                Market.Update();
                MarketScreen.Update();
                EffectHooks.Update();
                DevKeys();
            }
            catch (Exception e) { Warn("market", e); }
        }

        public override void OnLateUpdate()
        {
            // Needs both a successful start and a running game before Rocco's late update runs.
            if (!Host.Ok || !(FortifyApi.InGame)) return;
            try { Rocco.LateUpdate(); } catch { }
        }

        public override void OnGUI()
        {
            if (!Host.Ok || !(FortifyApi.InGame)) return;

            // Effect errors are logged only on every 600th frame and screen errors on every 300th,
            // so a fault that repeats each frame does not flood the log.
            try { EffectHooks.Draw(); }
            catch (Exception e) { if (Time.frameCount % 600 == 0) LoggerInstance.Warning("Effects: " + e.Message); }

            if (MarketScreen.Open)
            {
                try { MarketScreen.Draw(); }
                catch (Exception e) { if (Time.frameCount % 300 == 0) LoggerInstance.Warning("Screen: " + e.Message); }
            }
            else if (!string.IsNullOrEmpty(Market.Hint))
            {
                // The market hint is drawn only while the screen is closed, and Market.Update
                // clears it each frame.
                try { FortifyApi.Hint(Market.Hint); } catch { }
            }
        }

        // ---- dev keys ----

        private static void DevKeys()
        {
            if (!FortifyApi.DevKeys) return;

            // Ctrl+M opens the market, Ctrl+Shift+M gives the mixers, Ctrl+Alt+M reports.
            // The keypad's *, / and + do the same.
            bool ctrl = FortifyApi.KeyHeld(KeyCode.LeftControl) || FortifyApi.KeyHeld(KeyCode.RightControl);
            bool sft = FortifyApi.KeyHeld(KeyCode.LeftShift) || FortifyApi.KeyHeld(KeyCode.RightShift);
            bool alt = FortifyApi.KeyHeld(KeyCode.LeftAlt) || FortifyApi.KeyHeld(KeyCode.RightAlt);
            bool ch = ctrl && FortifyApi.KeyDown(KeyCode.M);
            // Branch order matters: Ctrl+M needs neither Shift nor Alt, Ctrl+Shift+M needs no Alt,
            // and any Ctrl+Alt+M, with or without Shift, reports. The keypad keys need no
            // modifier.
            if (FortifyApi.KeyDown(KeyCode.KeypadMultiply) || ch && !sft && !alt)
                Market.DevOpenHere();
            else if (FortifyApi.KeyDown(KeyCode.KeypadDivide) || ch && sft && !alt)
                Market.DevGive();
            else if (FortifyApi.KeyDown(KeyCode.KeypadPlus) || ch && alt)
                { Recolor.DevReport(); Market.DevReport(); }
        }

        private static void Warn(string what, Exception ex)
        {
            // The window is shared by every caller, so after a colours warning a market warning
            // within 30 seconds is dropped.
            if (Time.unscaledTime - _warnedAt < 30f) return;
            _warnedAt = Time.unscaledTime;
            ModEntry.Log?.Warning($"{ModEntry.Title} ({what}): {ex.Message}");
        }
    }
}
