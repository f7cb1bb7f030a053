/*
 * Where the player is looking: the camera, whether some UI has the player's input, and a ray from
 * the camera that passes through the player's own colliders. Hint is the prompt a placement tool
 * is showing; other prompts give way to it.
 */
using UnityEngine;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace ZenroLix
{
    public static class Placement
    {
        public static string Hint;

        /// <summary>The main camera, or else the one on the local player.</summary>
        public static Camera GetCamera()
        {
            var cam = Camera.main;
            if (cam != null) return cam;
            var p = Player.Local;
            return p != null ? p.GetComponentInChildren<Camera>() : null;
        }

        /// <summary>True when there is no player, the game has the keyboard for typing, or a mod's window is open.</summary>
        public static bool UiBusy(Player p)
        {
            if (p == null) return true;
            try { if (Il2CppScheduleOne.GameInput.IsTyping) return true; } catch { }
            return ElleFen.Kit.Busy?.Invoke() ?? false;
        }

        /// <summary>The nearest non-trigger hit straight ahead of the camera within range.</summary>
        public static bool Aim(Camera cam, float range, Player p, out RaycastHit hit)
        {
            hit = default;
            if (cam == null) return false;
            var t = cam.transform;
            float best = float.MaxValue;
            foreach (var h in Physics.RaycastAll(t.position, t.forward, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.distance >= best) continue;
                if (p != null && h.collider.transform.IsChildOf(p.transform)) continue;
                best = h.distance;
                hit = h;
            }
            return best < float.MaxValue;
        }
    }
}
