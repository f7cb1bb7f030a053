/*
 * What a mod asks of the game while a save is in play: whether it is running one and hosting it,
 * keys, the on-screen prompt, small per-save data, menus, and keeping an NPC drawn and in place.
 * Data lives in a small JSON file in the loaded save's folder, so it goes with the save and
 * survives reloads; with no save folder it is kept in memory only.
 */
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using ZenroLix;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace ElleFen
{
    public static class FortifyApi
    {
        public static bool InGame => Player.Local != null;
        /// <summary>True on the machine that runs the save; a guest in someone else's game is not.</summary>
        public static bool IsHost => InGame && Il2CppFishNet.InstanceFinder.IsServer;

        internal static MelonPreferences_Entry<bool> _devKeys;
        public static bool DevKeys => _devKeys?.Value ?? false;

        /// <summary>The game's interact key.</summary>
        public static KeyCode UseKey = KeyCode.E;

        public static bool KeyHeld(KeyCode k) => Input.GetKey(k);
        public static bool KeyDown(KeyCode k) => Input.GetKeyDown(k);

        static string _iconId;
        /// <summary>The item whose icon stands beside this mod's prompts.</summary>
        public static void SetNotifyIcon(string itemId) => _iconId = itemId;

        /// <summary>Draws a prompt low in the middle of the screen; call from OnGUI.</summary>
        public static void Hint(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            float w = Mathf.Min(Screen.width - 40f, 760f), h = 46f;
            var r = new Rect((Screen.width - w) / 2f, Screen.height * 0.8f, w, h);
            Ui.Fill(r, new Color(0f, 0f, 0f, 0.55f));
            Texture2D icon = null;
            try { icon = _iconId == null ? null : Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(_iconId)?.Icon?.texture; } catch { }
            if (icon != null) Ui.Picture(new Rect(r.x + 6f, r.y + 5f, h - 10f, h - 10f), icon);
            Ui.Text(r, text, 18, Color.white, TextAnchor.MiddleCenter, true, true);
        }

        // --- Per-save data ---

        static string _dataPath;
        static Dictionary<string, string> _data;

        /// <summary>Reloads whenever the save folder changes, so each save reads its own values.</summary>
        static Dictionary<string, string> Data()
        {
            string dir = null;
            try { dir = LoadManager.Instance?.LoadedGameFolderPath; } catch { }
            var path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, Host.IdPrefix + "data.json");
            if (_data != null && path == _dataPath) return _data;
            _dataPath = path;
            _data = new();
            try
            {
                if (path != null && File.Exists(path))
                    _data = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
            }
            catch (Exception ex) { Host.Log?.Warning($"Save data unreadable, starting afresh: {ex.Message}"); }
            return _data;
        }

        /// <summary>Null when the key was never set in this save.</summary>
        public static string GetData(string key) => Data().TryGetValue(key, out var v) ? v : null;

        public static void SetData(string key, string value)
        {
            var d = Data();
            d[key] = value;
            if (_dataPath != null) File.WriteAllText(_dataPath, JsonSerializer.Serialize(d));
        }

        // --- Menus: while any is open the cursor is free (Ui.Capture keeps it so). ---

        static readonly HashSet<string> Menus = new();

        public static void OpenMenu(string name)
        {
            if (!Menus.Add(name) || Menus.Count > 1) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void CloseMenu(string name)
        {
            if (!Menus.Remove(name) || Menus.Count > 0) return;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // --- NPCs ---

        /// <summary>Turns back on any of the NPC's renderers the game culled, so it stays in view.</summary>
        public static void KeepDrawn(NPC npc)
        {
            if (npc == null) return;
            foreach (var r in npc.GetComponentsInChildren<Renderer>(true))
                if (r != null && !r.enabled) r.enabled = true;
        }

        /// <summary>Holds an object where it is put: its rigidbodies stop reacting to physics while pinned.</summary>
        public static void Pin(GameObject go, bool on)
        {
            if (go == null) return;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null) rb.isKinematic = on;
        }
    }
}
