/*
 * Runs the stall's life each frame: Update checks once a second whether the market is wanted, asks
 * Spot for a place and builds the stall from a cached model, or tears it down when it is no longer
 * wanted. While the stall stands, Rocco is given a post inside it. Texts are tried at most every
 * five seconds, and per-week flags in FortifyApi data keep each one to once a week. Look sets the
 * Hint prompt that the draw code reads. Buy prices each unit from a weekly special, picked by
 * hashing the week start, then takes cash and adds the items. Loaded must run on entering a save,
 * so that Reset clears the last session and the delay before texts starts again.
 */
using MelonLoader;
using ElleFen;
using ZenroLix;

namespace WeekendMarketMod;

using UnityEngine;

using S1API.GameTime;
using S1API.Map;
using S1API.Money;

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;

/// <summary>
/// Rocco's weekend market: where it is, when it's there, and the shop itself.
/// </summary>
public static class Market
{
    /// <summary>
    /// A fixed id for the map marker, so Marker can remove an earlier marker with the same id
    /// before making a new one.
    /// </summary>
    public const string PoiId = Ids.Ns + "market";

    /// <summary>
    /// _template is the loaded model, kept for reuse across builds; _stall is the live copy in the
    /// world, and whether it exists is all that IsOpen reports.
    /// </summary>
    public static GameObject _template, _stall;
    /// <summary>
    /// Both are children of _stall and go with it when it is destroyed; TearDown nulls them so
    /// nothing aims at a destroyed transform.
    /// </summary>
    public static Transform _post, _table;
    public static MapPOI _poi;
    /// <summary>
    /// _devHere marks a dev-placed stall, which keeps the market wanted and stops texts; _gaveUp
    /// stops further searches and builds until Reset or a dev placement clears it.
    /// </summary>
    public static bool _devHere = false, _gaveUp = false;
    /// <summary>
    /// Counts failed Spot.Find calls; at one try a second, 30 failures is about thirty seconds of
    /// searching.
    /// </summary>
    public static int _tries = 0;
    /// <summary>
    /// Times are in unscaled seconds, so pausing or time scale doesn't stretch them; zero means the
    /// next check or text is due at once.
    /// </summary>
    public static float _nextCheck = 0f, _loadedAt = 0f, _nextText = 0f;

    /// <summary>
    /// The prompt for this frame: cleared at the start of every Update and set only by Look, so it
    /// disappears as soon as Look stops setting it.
    /// </summary>
    public static string Hint { get; set; }

    /// <summary>Is Rocco's stall built and standing?</summary>
    public static bool IsOpen => _stall != null;

    public static void Loaded()
    {
        Reset();
        // The start of the settling delay that Texts waits out before sending anything.
        _loadedAt = Time.unscaledTime;
    }

    /// <summary>
    /// Puts everything back to a fresh session: stall, chosen spot, Rocco's state, search counters
    /// and timers, so the next Update checks straight away.
    /// </summary>
    public static void Reset()
    {
        TearDown();
        Spot.Reset();
        Rocco.Reset();
        _devHere = _gaveUp = false;
        _tries = 0;
        _nextCheck = _nextText = 0f;
        Hint = null;
    }

    /// <summary>Friday, Saturday or Sunday, by the game's own calendar.</summary>
    public static bool Weekend(Day d) => d == Day.Friday || d == Day.Saturday || d == Day.Sunday;

    /// <summary>
    /// Falls back to Monday when the time manager can't be read; Monday isn't a weekend, so the
    /// market stays down instead of throwing.
    /// </summary>
    public static Day Today { get { try { return TimeManager.CurrentDay; } catch { return Day.Monday; } } }

    /// <summary>The day the week started on, so "this weekend" survives Sunday night into Monday (and a save you slept through still works out).</summary>
    public static int WeekStart { get { try { return TimeManager.ElapsedDays - (int)TimeManager.CurrentDay; } catch { return 0; } } }

    /// <summary>Should the market be up right now: a weekend, or every day if the player asked for that.</summary>
    public static bool Wanted() => _devHere || (Wm.EveryDay?.Value ?? false) || Weekend(Today);

    public static void Update()
    {
        Hint = null;

        // Once a second: set up when the market is wanted, pack up when it isn't.
        if (Time.unscaledTime >= _nextCheck)
        {
            _nextCheck = Time.unscaledTime + 1f;
            var want = Wanted();
            // A search the weekend's end cuts short leaves no tries behind for the next weekend.
            if (!want) _tries = 0;
            if (want && _stall == null && !_gaveUp)
            {
                // Each failed search counts one try; after 30 in one weekend, _gaveUp ends the
                // search until Reset or DevOpenHere clears it.
                if (Spot.Find()) Build();
                else if (++_tries >= 30)
                {
                    _gaveUp = true;
                    Wm.Log?.Warning("Rocco couldn't find room for his market this time (something is parked or built in all three of his spots).");
                }
            }
            else if (!want && _stall != null)
            {
                // For example, when Sunday rolls over to Monday, the next once-a-second check
                // finds Wanted false and the stall comes down.
                Wm.Log?.Msg("Rocco packed up the market. He's back on Friday.");
                TearDown();
            }
        }

        // Rocco gets the post only while the stall stands, and null otherwise.
        Rocco.Post = _stall != null ? _post : null;
        Rocco.Update();

        // Both return early when there is no stall, so calling them every frame costs little.
        Texts();
        Look();
    }

    /// <summary>The stall's prefab: a table under a soft canopy, the Weekend Special card out front, the forecourt posts and the table the cups sit on.</summary>
    public static GameObject Template()
    {
        // The model is loaded once and kept; each later build instantiates a copy and leaves the
        // template as the source.
        if (_template != null) return _template;
        _template = GltfLoader.LoadEmbedded("WM_Stall.glb", Models.Root);
        _template.name = "wm_StallTemplate";
        return _template;
    }

    public static void Build()
    {
        try
        {
            var rot = Quaternion.Euler(0f, Spot.Yaw, 0f);
            _stall = UnityEngine.Object.Instantiate(Template());
            _stall.name = "wm_Stall";
            _stall.transform.SetPositionAndRotation(Spot.Position, rot);
            // Activated explicitly, since Instantiate copies the template's own active state.
            _stall.SetActive(true);

            // The awning's underside, the counter you stand at, the two posts it drops to the ground, and the forecourt.
            Models.AddBoxCollider(_stall, new(0.04f, 1.17f, -1.55f), new(5.4f, 2.3f, 2.05f));
            Models.AddBoxCollider(_stall, new(-0.25f, 0.41f, 0.5f), new(1.96f, 0.82f, 0.74f));
            Models.AddBoxCollider(_stall, new(1.26f, 0.4f, 0.34f), new(0.58f, 0.8f, 0.46f));
            Models.AddBoxCollider(_stall, new(-1.62f, 0.23f, 0.42f), new(0.58f, 0.46f, 0.4f));
            Models.AddBoxCollider(_stall, new(-1.55f, 0.47f, 1.55f), new(0.52f, 0.94f, 0.3f));
            Models.NavBlock(_stall, new(-0.1f, 1f, -0.5f), new(5.6f, 2f, 3f));

            // The cups on the table, one from each mixer.
            var stock = new GameObject("wm_TableStock").transform;
            stock.SetParent(_stall.transform, false);
            // Cups sit 0.3 apart from -0.9, so five mixers give -0.9, -0.6, -0.3, 0 and 0.3; each
            // turns 9 degrees per step around 180, and the cup at i = 2 faces straight back.
            for (int i = 0; i < Mixers.All.Length; i++)
            {
                // A failed cup is logged and skipped, so the rest of the stall still builds.
                try
                {
                    var prop = Mixers.Prop(Mixers.All[i], stock);
                    prop.transform.localPosition = new Vector3(-0.9f + i * 0.3f, 0.79f, 0.47f);
                    prop.transform.localRotation = Quaternion.Euler(0f, 180f + (i - 2) * 9f, 0f);
                    prop.transform.localScale = Vector3.one * 1.25f;
                }
                catch (Exception ex) { Wm.Log?.Warning($"{Mixers.All[i].Name} on the table: {ex.Message}"); }
            }

            Models.AddPointLight(_stall.transform, "wm_AwningLight", new(-0.3f, 1.85f, 1.05f), 7.5f, 1.3f, new(1f, 0.8f, 0.55f));
            Models.AddPointLight(_stall.transform, "wm_LanternLight", new(-1.08f, 1f, 0.35f), 3f, 0.8f, new(1f, 0.72f, 0.4f));

            // Rocco stands behind the table, on the spot the model was authored for.
            var rp = new GameObject("wm_RoccoPost").transform;
            rp.SetParent(_stall.transform, false);
            rp.localPosition = new(-0.25f, 0f, -0.2f);
            _post = rp;

            // The table top: the aim point for the prompt and for Rocco's eyes.
            var tbl = new GameObject("wm_TableFront").transform;
            tbl.SetParent(_stall.transform, false);
            tbl.localPosition = new(-0.25f, 0.8f, 0.9f);
            _table = tbl;

            // The marker goes one unit in front of the table, turned with the stall; for example,
            // yaw 90 turns the local (-0.25, 0, 1) into a world offset of (1, 0, 0.25).
            Marker(Spot.Position + rot * new Vector3(-0.25f, 0f, 1f));
            Wm.Log?.Msg($"Rocco's market is up {Spot.Chosen?.Where ?? "in town"}.");
        }
        catch (Exception ex)
        {
            // Any failure removes the half-built stall and sets _gaveUp, so Update doesn't try a
            // failing build again every second.
            Wm.Log?.Warning($"Rocco's market couldn't be set up: {ex.Message}");
            if (_stall != null) UnityEngine.Object.Destroy(_stall);
            _stall = null;
            _gaveUp = true;
        }
    }

    public static void TearDown()
    {
        // The shop window closes first, so it can't stay open over a stall that is gone.
        if (MarketScreen.Open) MarketScreen.Close();
        // Errors from Destroy are swallowed so the references below are still cleared.
        if (_stall != null) { try { UnityEngine.Object.Destroy(_stall); } catch { } }
        _stall = null;
        _post = null;
        _table = null;
        Rocco.Post = null;
        try { _poi?.Remove(); } catch { }
        _poi = null;
    }

    public static void Marker(Vector3 at)
    {
        try
        {
            // Removes any marker left with this id first, so repeated builds don't pile up
            // markers.
            try { MapPOIManager.Remove(PoiId); } catch { }
            _poi = new MapPOIBuilder(PoiId).WithLabel("Rocco's Weekend Market").WithPosition(at).Build();
        }
        catch (Exception ex) { Wm.Log?.Warning($"Map marker: {ex.Message}"); }
    }

    // Looking at the stall and pressing the use key opens Rocco's list.

    public static bool InReach()
    {
        // Reach is 4.6 units from the table top; squared distances are compared to avoid a square
        // root.
        if (_table == null) return false;
        var p = Player.Local;
        return p != null && (p.transform.position - _table.position).sqrMagnitude < 4.6f * 4.6f;
    }

    public static void Look()
    {
        // No prompt without a stall, or while the shop window is already open.
        if (_stall == null || MarketScreen.Open) return;
        var p = Player.Local;
        var cam = Placement.GetCamera();
        if (p == null || cam == null || _table == null) return;
        // A cheap distance check of 4 units, done on squares, before any aiming work.
        if ((p.transform.position - _table.position).sqrMagnitude > 4f * 4f) return;
        // Gives way to busy UI and to a prompt Placement already shows, so this one doesn't cover
        // it.
        if (Placement.UiBusy(p) || !string.IsNullOrEmpty(Placement.Hint)) return;

        bool looking = false;
        // A hit within 3.6 units on any part of the stall, or on Rocco's body, counts as looking.
        if (Placement.Aim(cam, 3.6f, p, out var hit) && hit.collider != null)
        {
            var t = hit.collider.transform;
            if (t.IsChildOf(_stall.transform)) looking = true;
            else { var npc = Rocco.Native; if (npc != null && t.IsChildOf(npc.transform)) looking = true; }
        }
        if (!looking)
        {
            // Close to the table and roughly facing it still counts.
            var to = _table.position - cam.transform.position;
            // A fallback for aims that miss the colliders: the table is within 3.2 units of the
            // camera and less than 22 degrees off the view direction.
            if (to.magnitude < 3.2f && Vector3.Angle(cam.transform.forward, to) < 22f) looking = true;
        }
        if (!looking) return;

        Hint = $"Rocco's Weekend Market    [{ElleFen.FortifyApi.UseKey}] See what he's selling";
        // Pressing the use key on a frame where the prompt is up opens the shop.
        if (ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey)) MarketScreen.Show();
    }

    // The texts: once when he arrives and on the last evening before he packs up.

    public static void Texts()
    {
        // Only the host texts, and a dev stall never does. The five-second throttle is set before
        // the settle check, so that check also runs only every five seconds.
        if (_stall == null || _devHere || !ElleFen.FortifyApi.IsHost || Time.unscaledTime < _nextText) return;
        _nextText = Time.unscaledTime + 5f;
        // Let the map, the spot and the save settle before he texts you about them.
        if (Time.unscaledTime - _loadedAt < 12f) return;
        // Without Rocco's NPC instance there is no one to text from, so it waits for the next
        // round.
        var r = RoccoPike.Instance;
        if (r == null) return;
        // An error anywhere below pushes the next attempt a minute away instead of five seconds.
        try
        {
            // The week start, as text, is the value stored under Arrived and LastCall; a text goes
            // out only when its stored value differs, so each text is sent at most once per week.
            var week = WeekStart.ToString();
            var where = Spot.Chosen?.Where ?? "in town";
            if (ElleFen.FortifyApi.GetData("Arrived") != week)
            {
                ElleFen.FortifyApi.SetData("Arrived", week);
                Known(r);
                // The line is picked by hashing the week, so one week always gets the same line;
                // for example, a hash of 7 with three lines gives index 1.
                Rocco.Text(Arrivals[Palette.Hash(week, "arrive") % (uint)Arrivals.Length].Replace("{where}", where));
                Wm.Log?.Msg("Rocco texted you that he's in town.");
            }
            else
            {
                int time = 0;
                // time stays 0 if it can't be read, which keeps the last-call text from firing.
                try { time = TimeManager.CurrentTime; } catch { }
                // Sent only from 1800 on Sunday and never in every-day mode. Because it sits in
                // the else branch, it goes out only in a week whose arrival text was already sent
                // on an earlier round.
                if (!(Wm.EveryDay?.Value ?? false) && Today == Day.Sunday && time >= 1800 && ElleFen.FortifyApi.GetData("LastCall") != week)
                {
                    ElleFen.FortifyApi.SetData("LastCall", week);
                    Rocco.Text($"Last night of the market. I'm packing up when Sunday's done, so if you want anything, I'm {where}. Back Friday.");
                }
            }
        }
        catch (Exception ex) { Wm.Log?.Warning($"Rocco's texts: {ex.Message}"); _nextText = Time.unscaledTime + 60f; }
    }

    /// <summary>Texts only reach contacts you know. He's handing over his number, so he's known as far as texting goes.</summary>
    public static void Known(RoccoPike r)
    {
        // Unlocks only while still locked and ignores failures; the text is sent either way.
        try { if (!r.Relationship.IsUnlocked) r.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.DirectApproach, false); } catch { }
    }

    /// <summary>A short greeting he drops when you start on a new mix.</summary>
    public static void Greet()
    {
        // The int overload of Random.Range excludes its upper end, so every index is in range.
        try { Rocco.Say(Hellos[UnityEngine.Random.Range(0, Hellos.Length)], 4f); } catch { }
    }

    // The shop itself.

    /// <summary>Your cash on hand. He takes cash, not the ledger.</summary>
    public static float Cash
    {
        // Reads 0 when the balance can't be read, which makes Buy refuse every purchase, since
        // every cost is at least 1.
        get { try { return Money.GetCashBalance(); } catch { return 0f; } }
    }

    /// <summary>The product Rocco is running this weekend's special on: the same one all week, picked afresh each week.</summary>
    public static MixerSpec Special => Mixers.All[Palette.Hash(WeekStart.ToString(), "deal") % (uint)Mixers.All.Length];

    /// <summary>Rocco's usual price per unit, before the "Prices" setting.</summary>
    public static float BasePrice(MixerSpec s) => Mathf.Max(1f, Mathf.Round(s.Price * Wm.PriceMultiplier));

    /// <summary>What he wants per unit this weekend: the usual price on everything, with his special 25% off.</summary>
    public static float PriceOf(MixerSpec s) => s == Special ? Mathf.Max(1f, Mathf.Round(BasePrice(s) * 0.75f)) : BasePrice(s);

    /// <summary>
    /// The header line for the shop; in every-day mode it leaves out the weekday.
    /// </summary>
    public static string WhenText()
    {
        if (Wm.EveryDay?.Value ?? false) return "Open every day.  Cash only.";
        return $"Open Friday to Sunday. Today's {Today}.  Cash only. Gone when Sunday's over.";
    }

    /// <summary>Sells <paramref name="n"/> of a product at Rocco's price, taking the cash and handing over the product. Returns the line to report, or null for no product or no count.</summary>
    public static string Buy(MixerSpec s, int n)
    {
        try
        {
            // A null product or a count of zero or less gives null, so nothing is reported.
            if (s == null || n <= 0) return null;
            var item = Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(s.Id);
            if (item == null) return $"{s.Name} isn't ready yet.";
            // The per-unit price times the count. For example, a base of 10 on the special rounds
            // 7.5 to 8, so 3 cost 24; with a price multiplier of 0, every unit is still floored to
            // 1.
            float cost = PriceOf(s) * n;
            // Both refusals come before anything changes, so a refused sale leaves cash and
            // pockets as they were.
            if (Cash < cost)
            {
                Rocco.Say("Cash only, friend. Come back when you've got it.", 4f);
                return $"You need {MarketScreen.Money(cost)} in cash for that.";
            }
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            var instance = item.GetDefaultInstance(n);
            // Space is checked for the whole count, so there is no partial sale.
            if (inv == null || instance == null || !inv.CanItemFitInInventory(instance, n))
                return "Your pockets are full.";
            Money.ChangeCashBalance(-cost, true, true);
            inv.AddItemToInventory(instance);
            Rocco.Say(Thanks[UnityEngine.Random.Range(0, Thanks.Length)], 3f);
            return $"You bought {n} {s.Name} for {MarketScreen.Money(cost)}.";
        }
        catch (Exception ex)
        {
            Wm.Log?.Warning($"Buying {s?.Name}: {ex.Message}");
            return "Rocco fumbles the change. Try again.";
        }
    }

    // Dev keys put a spare market up in front of you, for testing.

    public static void DevOpenHere()
    {
        var p = Player.Local;
        if (p == null) return;
        var f = p.transform.forward; f.y = 0f;
        // Looking straight up or down leaves a flattened forward near zero, so world forward is
        // used instead of normalizing a zero vector.
        if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
        f.Normalize();
        var at = p.transform.position + f * 4.2f;
        // Drops the spot onto whatever lies below by casting down 10 units from 4 units above.
        // Mask -5 has every bit set but bit 2, so only layer 2 is left out. On a miss, the
        // player's height is kept.
        if (Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out var h, 10f, -5, QueryTriggerInteraction.Ignore)) at.y = h.point.y;
        // Turn the stall to face the player rather than straight ahead, where you'd be walking into it.
        float yaw = Quaternion.LookRotation(-f, Vector3.up).eulerAngles.y;
        // Tears down the old stall and clears _gaveUp, so the dev stall replaces it even after a
        // failed search.
        TearDown();
        _devHere = true;
        _gaveUp = false;
        // Fixes the spot, so Build uses this position and yaw.
        Spot.Here(at, yaw);
        Build();
        Wm.Log?.Msg($"Dev: Rocco's market set up in front of you at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}).");
    }

    public static void DevGive()
    {
        // Counts only mixers actually added; a missing item or full pockets skips that mixer
        // without a warning.
        int given = 0;
        foreach (var m in Mixers.All)
        {
            try
            {
                var item = Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(m.Id);
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                var inst = item?.GetDefaultInstance(5);
                if (inv != null && inst != null && inv.CanItemFitInInventory(inst, 5)) { inv.AddItemToInventory(inst); given++; }
            }
            catch (Exception ex) { Wm.Log?.Warning($"Dev give {m.Name}: {ex.Message}"); }
        }
        Wm.Log?.Msg($"Dev: 5 each of {given} mixers in your pockets.");
    }

    public static void DevReport()
    {
        string when = "?";
        // The time is zero-padded to four digits; if the clock can't be read, "?" is shown.
        try { when = $"{TimeManager.CurrentDay} {TimeManager.CurrentTime:0000}, day {TimeManager.ElapsedDays}"; } catch { }
        Wm.Log?.Msg($"Dev market: {when}; wanted {Wanted()}, open {IsOpen}, spot {(Spot.Chosen != null ? $"{Spot.Chosen.Name} ({Spot.Position.x:0.0}, {Spot.Position.y:0.0}, {Spot.Position.z:0.0}) yaw {Spot.Yaw:0}" : "none")}, " +
            $"tries {_tries}{(_gaveUp ? " (gave up)" : "")}, deal {Special.Name}, texts {FortifyApi.GetData("Arrived") ?? "-"}/{FortifyApi.GetData("LastCall") ?? "-"}, " +
            $"Rocco {(RoccoPike.Instance != null ? (Rocco.Native != null ? $"at ({Rocco.Native.transform.position.x:0.0}, {Rocco.Native.transform.position.y:0.0}, {Rocco.Native.transform.position.z:0.0})" : "no body") : "not spawned")}, mixers ready {Mixers.Ready}.");
    }

    // --- The lines Rocco says. {where} is filled in with wherever his market is this weekend. -------------

    public static readonly string[] Arrivals =
    {
        "Rocco here. I'm back in town for the weekend, set up {where}. New batch of mixers, cash only. Gone when Sunday's over.",
        "It's Rocco. The van's parked {where} till Sunday night. Slush, taffy, fizz, sour drops and cold brew. Bring cash.",
        "Weekend market's open. Find me {where}. Got stuff nobody else in town has. Cash only, no questions.",
    };

    /// <summary>
    /// Greet picks one of these at random.
    /// </summary>
    public static readonly string[] Hellos =
    {
        "What'll it be? Everything's fresh off the truck.",
        "Keep your voice down and your cash out.",
        "Look who it is. Got the good stuff today.",
        "Weekend special's on the card. Don't tell anybody.",
        "You didn't see me, I didn't see you. Now, what do you need?",
    };

    /// <summary>
    /// Buy picks one of these at random after each sale.
    /// </summary>
    public static readonly string[] Thanks =
    {
        "Pleasure doing business.",
        "Good choice.",
        "Mix it in and watch what happens.",
        "Enjoy. Tell nobody.",
        "That one's my favourite.",
    };
}
