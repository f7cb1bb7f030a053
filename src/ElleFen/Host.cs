/*
 * Ties a mod to the game's sessions. Init creates the mod's preferences category and keeps the
 * callbacks; Update, run every frame, reports whether a save is in play and calls loaded once on
 * entering one and unloaded once on leaving it. Ok is set by the mod when its whole setup worked.
 */
using MelonLoader;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace ElleFen
{
    public static class Host
    {
        public static bool Ok;
        /// <summary>Where the mod's things are sold; logged as it stands the first time a save is entered.</summary>
        public static string WhereToBuyNote;

        internal static MelonLogger.Instance Log;
        /// <summary>Names the per-save data file, so mods sharing a save folder keep their own.</summary>
        internal static string IdPrefix;

        static Action _loaded, _unloaded;
        static bool _inSave, _noted;

        /// <summary>settings, if given, adds the mod's entries to its new category.</summary>
        public static void Init(MelonMod mod, string folder, string title, string idPrefix,
                                Action<MelonPreferences_Category> settings, Action loaded, Action unloaded)
        {
            Log = mod.LoggerInstance;
            IdPrefix = idPrefix ?? "";
            _loaded = loaded;
            _unloaded = unloaded;
            var cat = MelonPreferences.CreateCategory(folder, title);
            FortifyApi._devKeys = cat.CreateEntry("DevKeys", false, "Dev keys",
                "Turns on the developer keys, for testing.");
            settings?.Invoke(cat);
        }

        public static bool Update()
        {
            bool now = Player.Local != null;
            if (now == _inSave) return now;
            // The state flips before the callback runs, so a callback that throws is not run again.
            _inSave = now;
            if (!now) { _unloaded?.Invoke(); return false; }
            if (!_noted && !string.IsNullOrEmpty(WhereToBuyNote)) { _noted = true; Log?.Msg(WhereToBuyNote); }
            _loaded?.Invoke();
            return true;
        }
    }
}
