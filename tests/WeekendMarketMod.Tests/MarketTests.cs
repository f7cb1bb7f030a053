// The mod's jobs, driven the way the host drives them: frames, keys, clicks and saves in the stand-in world.
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S1API.GameTime;
using StandIn;
using UnityEngine;
using WeekendMarketMod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeekendMarketMod.Tests;

public sealed class MarketTests : IDisposable
{
    /// <summary>
    /// Static so that the mod is built, initialised and the world preloaded only once, even though
    /// xUnit makes a new test-class instance for each test.
    /// </summary>
    static MarketCore _mod;
    /// <summary>
    /// Each test instance gets its own unique temp save folder, which Load creates and Dispose
    /// deletes.
    /// </summary>
    readonly string _save = Path.Combine(Path.GetTempPath(), "wm_test_" + Guid.NewGuid().ToString("N"));

    public MarketTests()
    {
        if (_mod == null)
        {
            _mod = new MarketCore();
            _mod.OnInitializeMelon();
            World.PreLoad();
        }
        // Settings are reset before every test, because a test that raised prices, set EveryDay or
        // turned on DevKeys would otherwise leak that into the next test through the shared mod.
        Wm.Prices.Value = 1f;
        Wm.EveryDay.Value = false;
        Setting<bool>("DevKeys").Value = false;
    }

    public void Dispose()
    {
        // Unloading and then running one frame lets the mod react to the unload before the next
        // test loads a fresh save.
        World.Unload();
        Frames(1);
        if (Directory.Exists(_save)) Directory.Delete(_save, true);
    }

    /// <summary>
    /// Looks the entry up by name in the mod's preferences category and casts it, so asking for the
    /// wrong T fails with an invalid cast.
    /// </summary>
    static MelonPreferences_Entry<T> Setting<T>(string name) => (MelonPreferences_Entry<T>)MelonPreferences.GetCategory(Wm.Folder).GetEntry(name);

    /// <summary>
    /// Callers pass frames: 0 when they need to change the world before the mod's first update sees
    /// the new save.
    /// </summary>
    void Load(Day day, int hhmm = 1400, float cash = 20000f, int frames = 2)
    {
        Directory.CreateDirectory(_save);
        World.LoadSave(_save, day, hhmm, cash);
        Frames(frames);
    }

    /// <summary>
    /// One frame runs update, late update and a GUI pass, in that order, and each frame is stepped
    /// by dt; at the default step, 60 frames add up to a dt of 1.
    /// </summary>
    static void Frames(int n, float dt = 1f / 60f)
    {
        for (; n > 0; n--)
        {
            Engine.BeginFrame(dt);
            _mod.OnUpdate();
            _mod.OnLateUpdate();
            Engine.Gui(_mod.OnGUI);
            Engine.EndFrame();
        }
    }

    /// <summary>
    /// Every key but the last is held as a modifier while the last is tapped, so Tap(LeftControl,
    /// M) is Ctrl+M; with one key the held ranges are empty, and with none keys[^1] throws.
    /// </summary>
    static void Tap(params KeyCode[] keys)
    {
        foreach (var k in keys[..^1]) Engine.Press(k);
        Engine.Tap(keys[^1]);
        Frames(1);
        foreach (var k in keys[..^1]) Engine.Release(k);
    }

    static void WalkToStall()
    {
        var p = Player.Local.transform;
        // Stands the player 1.6 units out from the table along the stall's forward direction, at
        // the stall's height, facing back toward it, then runs a frame so the mod can react.
        var front = Market._table.position + Market._stall.transform.forward * 1.6f;
        p.position = new Vector3(front.x, Market._stall.transform.position.y, front.z);
        p.rotation = Quaternion.LookRotation(-Market._stall.transform.forward, Vector3.up);
        Frames(1);
    }

    /// <summary>
    /// Counts the mixer's item in the player's inventory by its Id.
    /// </summary>
    static int Pocketed(MixerSpec m) => PlayerInventory.Instance.GetAmountOfItem(m.Id);

    [Fact]
    public void MarketSetsUpOnAWeekendWithMarkerAndRoccoAndPacksUpOnMonday()
    {
        Load(Day.Friday);
        Assert.True(Market.IsOpen);
        Assert.Contains(S1API.Map.MapPOIManager.All, p => p.ID == Market.PoiId && p.Label == "Rocco's Weekend Market");
        Assert.NotNull(RoccoPike.Instance);
        Frames(1);
        // The pin is only checked after one extra frame beyond the load.
        Assert.True(Rocco._pinned);

        World.SetTime(Day.Monday, 600);
        // Sixty-one frames give the mod just over one second of dt to notice that Monday has come.
        Frames(61);
        Assert.False(Market.IsOpen);
        Assert.DoesNotContain(S1API.Map.MapPOIManager.All, p => p.ID == Market.PoiId);

        // Tries spent on a search that Sunday's end cut short leave the next weekend its full search.
        World.Unload();
        Frames(1);
        Load(Day.Sunday, frames: 0);
        var ground = UnityEngine.Object.FindObjectsOfType<BoxCollider>().Where(c => c.name.StartsWith("Ground_")).ToArray();
        // Every collider named Ground_ is switched off, so the search has no ground to find while
        // Sunday, Monday and Friday pass with a dt of 1 per frame; ground only comes back on the
        // following Friday.
        foreach (var g in ground) g.enabled = false;
        Frames(20, 1f);
        World.SetTime(Day.Monday, 600);
        Frames(2, 1f);
        World.SetTime(Day.Friday, 600);
        Frames(15, 1f);
        foreach (var g in ground) g.enabled = true;
        Frames(2, 1f);
        Assert.True(Market.IsOpen);
    }

    [Fact]
    public void MarketStaysDownOnWeekdaysUnlessEveryDayIsSet()
    {
        Load(Day.Wednesday);
        Assert.False(Market.IsOpen);
        Wm.EveryDay.Value = true;
        // Wednesday stays closed until EveryDay is set, and within these frames the market opens
        // without a reload.
        Frames(61);
        Assert.True(Market.IsOpen);
    }

    [Fact]
    public void ArrivalTextGoesOutOncePerWeekAcrossReloadsAndLastCallOnSundayEvening()
    {
        Load(Day.Friday, frames: 60 * 16);
        Assert.Single(RoccoPike.Instance.TextMessages);
        World.Unload();
        Frames(1);
        // Reloading the same save folder sends no second arrival text, so the once-a-week record
        // outlives the unload.
        Load(Day.Friday, frames: 60 * 16);
        Assert.Empty(RoccoPike.Instance.TextMessages);

        // At 1759 six seconds pass with no text, and at 1800 exactly one goes out, starting with
        // the last-call wording.
        World.SetTime(Day.Sunday, 1759);
        Frames(60 * 6);
        Assert.Empty(RoccoPike.Instance.TextMessages);
        World.SetTime(Day.Sunday, 1800);
        Frames(60 * 6);
        Assert.StartsWith("Last night of the market.", Assert.Single(RoccoPike.Instance.TextMessages));
    }

    [Fact]
    public void UseKeyOpensTheShopAndKeysAndButtonsBuyUntilEscapeClosesIt()
    {
        Load(Day.Saturday);
        WalkToStall();
        Assert.NotNull(Market.Hint);
        Tap(ElleFen.FortifyApi.UseKey);
        Assert.True(MarketScreen.Open);
        Frames(2);

        var first = Mixers.All[0];
        Tap(KeyCode.Alpha1);
        // Alpha1 buys one of the first mixer, taking exactly its current price from the 20000
        // starting cash.
        Assert.Equal(20000f - Market.PriceOf(first), Market.Cash);
        Assert.Equal(1, Pocketed(first));

        var r = MarketScreen.R(736 + 62, 112 + 98 + 24, 56, 42);
        Engine.SetMouse(new Vector2(r.x + r.width / 2f, r.y + r.height / 2f));
        // The click goes to the centre of that screen rectangle, which should buy five of the
        // second mixer.
        Engine.Click();
        Frames(1);
        Assert.Equal(5, Pocketed(Mixers.All[1]));

        Tap(KeyCode.Escape);
        // Escape leaves the screen open on the frame it is pressed; it has closed within the next
        // three frames.
        Assert.True(MarketScreen.Open);
        Frames(3);
        Assert.False(MarketScreen.Open);
    }

    [Fact]
    public void BuyRefusesWithoutCashOrRoomAndChangesNothing()
    {
        Load(Day.Friday, cash: 100f);
        var m = Mixers.All[0];
        // Buy returns a message on refusal, and the checks below show that cash and inventory stay
        // as they were.
        Assert.Equal($"You need {MarketScreen.Money(Market.PriceOf(m))} in cash for that.", Market.Buy(m, 1));
        Assert.Equal(100f, Market.Cash);
        Assert.Equal(0, Pocketed(m));

        World.Unload();
        Frames(1);
        Load(Day.Friday);
        var inv = PlayerInventory.Instance;
        // Every slot is filled with a stack of 20 ogkush, so there is no room for the mixer.
        for (int i = 0; i < inv.Slots.Length; i++) inv.Slots[i] = Registry.GetItem("ogkush").GetDefaultInstance(20);
        Assert.Equal("Your pockets are full.", Market.Buy(m, 1));
        Assert.Equal(20000f, Market.Cash);
        // A quantity of zero returns null even with full pockets.
        Assert.Null(Market.Buy(m, 0));
    }

    [Fact]
    public void WeeklySpecialIsAQuarterOffAndThePriceMultiplierScalesWithAFloorOfOne()
    {
        Load(Day.Friday);
        var special = Market.Special;
        // The special is a quarter off and rounded: a price of 40 gives round(30) = 30, and the
        // result is never below 1.
        Assert.Equal(Mathf.Max(1f, Mathf.Round(special.Price * 0.75f)), Market.PriceOf(special));
        var other = Mixers.All.First(m => m != special);
        Assert.Equal(other.Price, Market.PriceOf(other));
        Wm.Prices.Value = 2f;
        Assert.Equal(other.Price * 2f, Market.PriceOf(other));
        Wm.Prices.Value = -3f;
        // With a multiplier of -3, both the normal and the special price clamp to the floor of 1.
        Assert.Equal(1f, Market.PriceOf(other));
        Assert.Equal(1f, Market.PriceOf(special));
    }

    [Fact]
    public void DevKeysDoNothingUntilTurnedOnThenOpenHereAndGive()
    {
        Load(Day.Monday);
        // Ctrl+M does nothing while DevKeys is off; the market is still closed after an extra
        // frame.
        Tap(KeyCode.LeftControl, KeyCode.M);
        Frames(1);
        Assert.False(Market.IsOpen);

        Setting<bool>("DevKeys").Value = true;
        Tap(KeyCode.LeftControl, KeyCode.M);
        Assert.True(Market.IsOpen);
        Assert.True(Market._devHere);
        Tap(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.M);
        Assert.All(Mixers.All, m => Assert.Equal(5, Pocketed(m)));
        Tap(KeyCode.KeypadDivide);
        // KeypadDivide adds five more of every mixer on top of the five from Ctrl+Shift+M, but
        // Ctrl+Alt+Shift+M adds none.
        Assert.All(Mixers.All, m => Assert.Equal(10, Pocketed(m)));
        Tap(KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.LeftShift, KeyCode.M);
        Assert.All(Mixers.All, m => Assert.Equal(10, Pocketed(m)));
        Assert.Contains(Engine.LogLines, l => l.StartsWith("[Msg] Dev market: Monday"));
    }

    [Fact]
    public void ProductsAreRecolouredOnLoadAndAMixTakesItsColourFromItsParentAndMixerUnlessColoursAreOff()
    {
        Load(Day.Friday);
        var kush = Registry.GetItem<Il2CppScheduleOne.Product.WeedDefinition>("ogkush");
        Assert.Equal(Recolor.CoreOf("ogkush").ToString(), Recolor.Applied["ogkush"]);
        Assert.NotNull(kush.MainMat);

        var mixer = Mixers.All[0];
        World.CreateMix("ogkush", mixer.Id, "kush_mix");
        Assert.Equal("ogkush", Recolor.Links["kush_mix"].Parent);
        // A mix's applied colour is built from its parent's core colour, the mixer's tint and the
        // mix's own id.
        Assert.Equal(Palette.Mixed(Recolor.CoreOf("ogkush"), Palette.Tint(mixer.Id), "kush_mix").ToString(), Recolor.Applied["kush_mix"]);
        // An id such as other:mix is not eligible for recolouring.
        Assert.False(Recolor.Eligible("other:mix"));

        // With product colours off a new mix keeps the game's own colours.
        Recolor.On = false;
        World.CreateMix("ogkush", mixer.Id, "plain_mix");
        // Colours are turned back on straight after the mix is made, so the check shows that the
        // colour is settled when the mix is created.
        Recolor.On = true;
        Assert.False(Recolor.Applied.ContainsKey("plain_mix"));
    }

    [Fact]
    public void EffectsGoOnAndOffWithTheProductAndClearOnUnload()
    {
        Load(Day.Friday);
        var m = Mixers.All[0];
        m.Effect.ApplyToPlayer(Player.Local);
        Assert.True(EffectHooks.Has(m.FxKey));
        m.Effect.ClearFromPlayer(Player.Local);
        Assert.False(EffectHooks.Has(m.FxKey));
        m.Effect.ApplyToPlayer(Player.Local);
        // The effect is left on before the unload, so the last check shows that unloading clears
        // it.
        World.Unload();
        Frames(1);
        Assert.False(EffectHooks.Has(m.FxKey));
    }
}
