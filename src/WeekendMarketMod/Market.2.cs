/*
 * Decides when Rocco's stall should stand, builds and removes it, and sells mixers from it for
 * cash. Update runs every in-game frame: once a second it compares Wanted against the stall's
 * state, asks Spot.Find for a place and counts failures, then hands Rocco the post, sends texts
 * and checks whether the player is looking at the stall. Build and TearDown are the only places
 * that set or clear the stall's transforms and map marker, which other members read through
 * IsOpen, InReach and Hint. Prices come from the mixer spec, the preference multiplier and a
 * weekly special picked by hashing the week's start.
 */
using System;
using ElleFen;
using S1API.Entities;
using S1API.GameTime;
using S1API.Map;
using S1API.Money;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using ZenroLix;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace WeekendMarketMod
{
    /// <summary>
    /// The weekend stall. Spot.cs picks somewhere in the world (or you place it with the
    /// dev keys); Build makes it; Rocco stands behind it; MarketScreen is the table.
    /// </summary>
    internal static class Market
    {
        private const string PoiId = "eldelio.weekendmarket:market";

        /// <summary>
        /// Loaded once and kept across TearDown and Reset, so every later stall is a copy of the
        /// same template.
        /// </summary>
        private static GameObject _template;
        private static GameObject _stall;
        private static Transform _post;
        private static Transform _table;
        private static MapPOI _poi;

        /// <summary>
        /// Set only by DevOpenHere; it keeps Wanted true on any day and stops the texts.
        /// </summary>
        private static bool _devHere;
        /// <summary>
        /// Once set, by 30 failed searches or a failed Build, Update stops trying until Reset or
        /// DevOpenHere clears it.
        /// </summary>
        private static bool _gaveUp;
        private static int _tries;
        private static float _nextCheck;
        private static float _loadedAt;
        /// <summary>
        /// Throttles Texts to one check every 5 seconds, or 60 seconds after an error.
        /// </summary>
        private static float _nextText;

        public static string Hint { get; private set; }
        /// <summary>
        /// True exactly while a built stall exists, because TearDown and a failed Build both clear
        /// _stall.
        /// </summary>
        public static bool IsOpen => _stall != null;

        public static void Loaded()
        {
            // Stamps the load time after Reset, so Texts can wait 12 seconds from this point.
            Reset();
            _loadedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Tears down before resetting Spot and Rocco, so the old stall and its marker are gone
        /// before a new search can begin.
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

        private static bool Weekend(Day d) =>
            d == Day.Friday || d == Day.Saturday || d == Day.Sunday;

        private static Day Today
        {
            // If the game clock can't be read, the day counts as Monday, so the stall is not
            // wanted unless dev mode or every-day mode is on.
            get { try { return TimeManager.CurrentDay; } catch { return Day.Monday; } }
        }

        /// <summary>Elapsed-day number of this week's Monday, so a save that reloads on Friday
        /// knows whether it's the same weekend.</summary>
        private static int WeekStart
        {
            // The elapsed-day count minus today's position in the week, so every day of one week
            // should give the same number, and that number is used as the key for texts and the
            // weekly special. If reading fails it falls back to 0.
            get { try { return TimeManager.ElapsedDays - (int)TimeManager.CurrentDay; } catch { return 0; } }
        }

        /// <summary>
        /// Dev mode wins first, then the every-day preference, and otherwise only Friday to Sunday.
        /// </summary>
        private static bool Wanted() =>
            _devHere || (ModEntry.EveryDay?.Value == true) || Weekend(Today);

        public static void Update()
        {
            // Cleared at the start of each frame, so the hint appears only while Look keeps
            // setting it.
            Hint = null;

            // Runs the open and close decision once a second of unscaled time, so pausing does not
            // stop it.
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + 1f;
                bool want = Wanted();
                // A search the weekend's end cuts short leaves no tries behind for the next weekend.
                if (!want) _tries = 0;

                if (want && _stall == null && !_gaveUp)
                {
                    // Each failed Find counts one try, once a second. After 30 in one weekend,
                    // about half a minute, it stops until the next Reset.
                    if (Spot.Find()) Build();
                    else if (++_tries >= 30)
                    {
                        _gaveUp = true;
                        ModEntry.Log?.Warning("Rocco couldn't find room for his market this time " +
                                        "(something is parked or built in all three of his spots).");
                    }
                }
                else if (!want && _stall != null)
                {
                    ModEntry.Log?.Msg("Rocco packed up the market. He's back on Friday.");
                    TearDown();
                }
            }

            // Rocco only gets a post while a stall stands; without one it is null.
            Rocco.Post = _stall != null ? _post : null;
            Rocco.Update();
            Texts();
            Look();
        }

        // ---- building ----

        private static GameObject Template()
        {
            // The template is loaded on first use only and cached from then on.
            if (_template != null) return _template;
            _template = GltfLoader.LoadEmbedded("WM_Stall.glb", Models.Root);
            _template.name = "wm_StallTemplate";
            return _template;
        }

        private static void Build()
        {
            try
            {
                var rot = Quaternion.Euler(0f, Spot.Yaw, 0f);

                // Each stall is a fresh copy of the template, so destroying it in TearDown leaves
                // the template intact.
                _stall = UnityEngine.Object.Instantiate(Template());
                _stall.name = "wm_Stall";
                _stall.transform.SetPositionAndRotation(Spot.Position, rot);
                _stall.SetActive(true);

                // Box colliders so there's no walking through the tent or the table.
                Models.AddBoxCollider(_stall, new Vector3(0.04f, 1.17f, -1.55f), new Vector3(5.4f, 2.3f, 2.05f));
                Models.AddBoxCollider(_stall, new Vector3(-0.25f, 0.41f, 0.50f), new Vector3(1.96f, 0.82f, 0.74f));
                Models.AddBoxCollider(_stall, new Vector3(1.26f, 0.40f, 0.34f), new Vector3(0.58f, 0.80f, 0.46f));
                Models.AddBoxCollider(_stall, new Vector3(-1.62f, 0.23f, 0.42f), new Vector3(0.58f, 0.46f, 0.40f));
                Models.AddBoxCollider(_stall, new Vector3(-1.55f, 0.47f, 1.55f), new Vector3(0.52f, 0.94f, 0.30f));
                Models.NavBlock(_stall, new Vector3(-0.10f, 1f, -0.5f), new Vector3(5.6f, 2f, 3f));

                // The real mixers on the table.
                var stock = new GameObject("wm_TableStock").transform;
                stock.SetParent(_stall.transform, false);
                // Each mixer's try is separate, so one prop that fails only leaves a gap on the
                // table.
                for (int i = 0; i < Mixers.All.Length; i++)
                {
                    try
                    {
                        var p = Mixers.Prop(Mixers.All[i], stock);
                        p.transform.localPosition = new Vector3(-0.9f + i * 0.30f, 0.79f, 0.47f);
                        // Spreads the props 0.30 apart and turns them 9 degrees each: the first
                        // sits at x -0.9 turned to 162 degrees, the third at x -0.3 facing 180.
                        p.transform.localRotation = Quaternion.Euler(0f, 180f + (i - 2) * 9f, 0f);
                        p.transform.localScale = Vector3.one * 1.25f;
                    }
                    catch (Exception e) { ModEntry.Log?.Warning(Mixers.All[i].Name + " on the table: " + e.Message); }
                }

                Models.AddPointLight(_stall.transform, "wm_AwningLight",
                    new Vector3(-0.3f, 1.85f, 1.05f), 7.5f, 1.3f, new Color(1f, 0.80f, 0.55f));
                Models.AddPointLight(_stall.transform, "wm_LanternLight",
                    new Vector3(-1.08f, 1.00f, 0.35f), 3f, 0.8f, new Color(1f, 0.72f, 0.40f));

                var post = new GameObject("wm_RoccoPost").transform;
                post.SetParent(_stall.transform, false);
                // Rocco's spot sits just behind the table's centre line, on the side away from the
                // table front.
                post.localPosition = new Vector3(-0.25f, 0f, -0.20f);
                _post = post;

                var tf = new GameObject("wm_TableFront").transform;
                tf.SetParent(_stall.transform, false);
                // The table front is the reference point that InReach, Look and Texts' callers
                // measure the player against.
                tf.localPosition = new Vector3(-0.25f, 0.80f, 0.90f);
                _table = tf;

                // Places the map marker 1 unit in front of the table, turned with the stall's yaw.
                Marker(Spot.Position + rot * new Vector3(-0.25f, 0f, 1f));
                ModEntry.Log?.Msg("Rocco's market is up " + (Spot.Chosen?.Where ?? "in town") + ".");
            }
            catch (Exception e)
            {
                // A failed build removes any half-made stall and gives up, so Update does not
                // rebuild it every second.
                ModEntry.Log?.Warning("Rocco's market couldn't be set up: " + e.Message);
                if (_stall != null) UnityEngine.Object.Destroy(_stall);
                _stall = null;
                _gaveUp = true;
            }
        }

        private static void TearDown()
        {
            // Closes the screen first, then destroys the stall and clears every reference to it,
            // including Rocco's post and the map marker.
            if (MarketScreen.Open) MarketScreen.Close();
            if (_stall != null) { try { UnityEngine.Object.Destroy(_stall); } catch { } }
            _stall = null; _post = null; _table = null;
            Rocco.Post = null;
            try { _poi?.Remove(); } catch { }
            _poi = null;
        }

        private static void Marker(Vector3 at)
        {
            try
            {
                // Removes any marker already under this id first, so rebuilding the stall leaves
                // only one marker.
                try { MapPOIManager.Remove(PoiId); } catch { }
                _poi = new MapPOIBuilder(PoiId)
                    .WithLabel("Rocco's Weekend Market")
                    .WithPosition(at)
                    .Build();
            }
            catch (Exception e) { ModEntry.Log?.Warning("Map marker: " + e.Message); }
        }

        // ---- walking up to the table ----

        public static bool InReach()
        {
            if (_table == null) return false;
            var p = Player.Local;
            // Compares squared distances against a 4.6 radius, a little wider than the 4 used by
            // Look.
            return p != null && (p.transform.position - _table.position).sqrMagnitude < 4.6f * 4.6f;
        }

        private static void Look()
        {
            if (_stall == null || MarketScreen.Open) return;
            var p = Player.Local;
            var cam = Placement.GetCamera();
            if (p == null || cam == null || _table == null) return;
            // Only runs within 4 of the table front, and not while another prompt or UI is active.
            if ((p.transform.position - _table.position).sqrMagnitude > 4f * 4f) return;
            if (Placement.UiBusy(p) || !string.IsNullOrEmpty(Placement.Hint)) return;

            // Any of the stall's colliders or Rocco himself.
            bool on = false;
            // A 3.6-long aim ray counts if it hits anything under the stall or under Rocco's body.
            if (Placement.Aim(cam, 3.6f, p, out var hit) && hit.collider != null)
            {
                var t = hit.collider.transform;
                if (t.IsChildOf(_stall.transform)) on = true;
                else if (Rocco.Native is var n && n != null && t.IsChildOf(n.transform)) on = true;
            }
            if (!on)
            {
                // Fallback when the ray misses: the table front closer than 3.2 and less than 22
                // degrees off the camera's forward direction.
                var ray = _table.position - cam.transform.position;
                if (ray.magnitude < 3.2f && Vector3.Angle(cam.transform.forward, ray) < 22f) on = true;
            }
            if (!on) return;

            // Setting Hint here keeps the prompt up for one frame; pressing the use key on that
            // frame opens the screen.
            Hint = $"Rocco's Weekend Market    [{FortifyApi.UseKey}] See what he's selling";
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) MarketScreen.Show();
        }

        // ---- Rocco texts you when he arrives and before the weekend is over ----

        private static readonly string[] Arrivals =
        {
            "Rocco here. I'm back in town for the weekend, set up {where}. New batch of mixers, cash only. Gone when Sunday's over.",
            "It's Rocco. The van's parked {where} till Sunday night. Slush, taffy, fizz, sour drops and cold brew. Bring cash.",
            "Weekend market's open. Find me {where}. Got stuff nobody else in town has. Cash only, no questions.",
        };

        private static void Texts()
        {
            // Only the host sends texts, only while a stall stands and never for a dev-placed
            // stall.
            if (_stall == null || _devHere || !FortifyApi.IsHost || Time.unscaledTime < _nextText) return;
            _nextText = Time.unscaledTime + 5f;
            // The clock and the npc data are only settled a little after a load.
            if (Time.unscaledTime - _loadedAt < 12f) return;

            var rocco = RoccoPike.Instance;
            if (rocco == null) return;

            try
            {
                // The week's start, as text, is the key that limits each message to once per week.
                string wk = WeekStart.ToString();
                string where = Spot.Chosen?.Where ?? "in town";

                // The arrival text goes out whenever the stored week differs, including on a first
                // load in the middle of the weekend.
                if (FortifyApi.GetData("Arrived") != wk)
                {
                    FortifyApi.SetData("Arrived", wk);
                    Known(rocco);
                    // The message is picked from a hash of the week key, so the same week always
                    // gets the same line.
                    Rocco.Text(Arrivals[Palette.Hash(wk, "arrive") % Arrivals.Length].Replace("{where}", where));
                    ModEntry.Log?.Msg("Rocco texted you that he's in town.");
                    // Returning here means the last-call check waits at least until the next
                    // 5-second pass.
                    return;
                }

                int hour = 0;
                try { hour = TimeManager.CurrentTime; } catch { }
                // Last call needs Sunday, a time of 1800 or later on the game's four-digit clock
                // and a new week key, and it is skipped in every-day mode.
                if (ModEntry.EveryDay?.Value != true && Today == Day.Sunday && hour >= 1800 &&
                    FortifyApi.GetData("LastCall") != wk)
                {
                    FortifyApi.SetData("LastCall", wk);
                    Rocco.Text("Last night of the market. I'm packing up when Sunday's done, " +
                               "so if you want anything, I'm " + where + ". Back Friday.");
                }
            }
            catch (Exception e)
            {
                ModEntry.Log?.Warning("Rocco's texts: " + e.Message);
                // After an error, texting backs off for a minute.
                _nextText = Time.unscaledTime + 60f;
            }
        }

        private static void Known(RoccoPike r)
        {
            try
            {
                // Unlocks Rocco's relationship without a notification before his first text, if it
                // isn't already unlocked.
                if (!r.Relationship.IsUnlocked)
                    r.Relationship.Unlock(NPCRelationship.UnlockType.DirectApproach, notify: false);
            }
            catch { }
        }

        private static readonly string[] Hellos =
        {
            "What'll it be? Everything's fresh off the truck.",
            "Keep your voice down and your cash out.",
            "Look who it is. Got the good stuff today.",
            "Weekend special's on the card. Don't tell anybody.",
            "You didn't see me, I didn't see you. Now, what do you need?",
        };

        public static void Greet()
        {
            try { Rocco.Say(Hellos[UnityEngine.Random.Range(0, Hellos.Length)], 4f); } catch { }
        }

        private static readonly string[] Thanks =
        {
            "Pleasure doing business.", "Good choice.", "Mix it in and watch what happens.",
            "Enjoy. Tell nobody.", "That one's my favourite.",
        };

        // ---- the merchant: cash only, straight into your pockets ----

        public static float Cash
        {
            // An unreadable balance counts as 0, so a purchase then fails the cash check.
            get { try { return Money.GetCashBalance(); } catch { return 0f; } }
        }

        /// <summary>This week's special — one mixer a little cheaper, same quality.</summary>
        public static MixerSpec Special =>
            Mixers.All[Palette.Hash(WeekStart.ToString(), "deal") % Mixers.All.Length];

        /// <summary>
        /// Rounds the spec price times the multiplier, with at least 1. For example, 30 at 0.5
        /// gives 15, and any price at multiplier 0 gives 1.
        /// </summary>
        public static float BasePrice(MixerSpec s) => Mathf.Max(1f, Mathf.Round(s.Price * ModEntry.PriceMultiplier));
        /// <summary>
        /// The weekly special costs 75% of its base price, rounded, with at least 1. For example, a
        /// base of 15 gives 11.25, which rounds to 11.
        /// </summary>
        public static float PriceOf(MixerSpec s) => s == Special ? Mathf.Max(1f, Mathf.Round(BasePrice(s) * 0.75f)) : BasePrice(s);

        public static string WhenText() =>
            ModEntry.EveryDay?.Value == true
                ? "Open every day.  Cash only."
                : $"Open Friday to Sunday. Today's {Today}.  Cash only. Gone when Sunday's over.";

        public static string Buy(MixerSpec s, int n)
        {
            try
            {
                // Null means nothing to report; every other outcome returns a message for the
                // screen.
                if (s == null || n <= 0) return null;
                var def = global::Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(s.Id);
                if (def == null) return s.Name + " isn't ready yet.";

                float cost = PriceOf(s) * n;
                // Cash is checked against the whole amount for n items before anything changes.
                if (Cash < cost)
                {
                    Rocco.Say("Cash only, friend. Come back when you've got it.", 4f);
                    return "You need " + MarketScreen.Money(cost) + " in cash for that.";
                }

                var inv = PlayerSingleton<PlayerInventory>.Instance;
                var inst = def.GetDefaultInstance(n);
                // Checks that the items fit before taking money, so a full inventory costs
                // nothing.
                if (inv == null || inst == null || !inv.CanItemFitInInventory(inst, n))
                    return "Your pockets are full.";

                // Takes the cash before adding the items. This only runs after both checks have
                // passed.
                Money.ChangeCashBalance(-cost, true, true);
                inv.AddItemToInventory(inst);
                Rocco.Say(Thanks[UnityEngine.Random.Range(0, Thanks.Length)], 3f);
                return $"You bought {n} {s.Name} for {MarketScreen.Money(cost)}.";
            }
            catch (Exception e)
            {
                ModEntry.Log?.Warning("Buying " + s?.Name + ": " + e.Message);
                return "Rocco fumbles the change. Try again.";
            }
        }

        // ---- dev keys: open the market in front of the host so the mod can be played
        //      through without waiting for Friday or walking to the overpass ----

        public static void DevOpenHere()
        {
            var p = Player.Local;
            if (p == null) return;

            var fwd = p.transform.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves almost no flat forward direction, so world
            // forward is used instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();

            var at = p.transform.position + fwd * 4.2f;
            // Casts down from 4 above the target point over 10 units, ignoring triggers, to set
            // the stall on the ground. On a miss the player's height is kept.
            if (Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out var hit, 10f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                at.y = hit.point.y;

            // Turns the stall to face back toward the player.
            float yaw = Quaternion.LookRotation(-fwd, Vector3.up).eulerAngles.y;

            // Tears down any stall and clears the give-up flag, then sets the spot and builds at
            // once instead of waiting for Update's next check.
            TearDown();
            _devHere = true;
            _gaveUp = false;
            Spot.Here(at, yaw);
            Build();
            ModEntry.Log?.Msg($"Dev: Rocco's market set up in front of you at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}).");
        }

        public static void DevGive()
        {
            int n = 0;
            foreach (var s in Mixers.All)
            {
                try
                {
                    var def = global::Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(s.Id);
                    var inv = PlayerSingleton<PlayerInventory>.Instance;
                    var inst = def?.GetDefaultInstance(5);
                    // Gives 5 of each mixer and counts only the ones that fit. Mixers that aren't
                    // registered or don't fit are skipped without a message.
                    if (inv != null && inst != null && inv.CanItemFitInInventory(inst, 5))
                    {
                        inv.AddItemToInventory(inst);
                        n++;
                    }
                }
                catch (Exception e) { ModEntry.Log?.Warning("Dev give " + s.Name + ": " + e.Message); }
            }
            ModEntry.Log?.Msg($"Dev: 5 each of {n} mixers in your pockets.");
        }

        public static void DevReport()
        {
            string time = "?";
            // Shows the clock as a zero-padded four-digit time; if it can't be read, the report
            // shows "?".
            try { time = $"{TimeManager.CurrentDay} {TimeManager.CurrentTime:0000}, day {TimeManager.ElapsedDays}"; } catch { }
            ModEntry.Log?.Msg($"Dev market: {time}; wanted {Wanted()}, open {IsOpen}, " +
                        $"spot {(Spot.Chosen != null ? $"{Spot.Chosen.Name} ({Spot.Position.x:0.0}, {Spot.Position.y:0.0}, {Spot.Position.z:0.0}) yaw {Spot.Yaw:0}" : "none")}, " +
                        $"tries {_tries}{(_gaveUp ? " (gave up)" : "")}, deal {Special.Name}, " +
                        $"texts {FortifyApi.GetData("Arrived") ?? "-"}/{FortifyApi.GetData("LastCall") ?? "-"}, " +
                        $"Rocco {(RoccoPike.Instance != null ? (Rocco.Native != null ? $"at ({Rocco.Native.transform.position.x:0.0}, {Rocco.Native.transform.position.y:0.0}, {Rocco.Native.transform.position.z:0.0})" : "no body") : "not spawned")}, " +
                        $"mixers ready {Mixers.Ready}.");
        }
    }
}
