/*
 * Hides rain visuals while the camera is inside any registered shelter, and brings them back when
 * it leaves. Callers register point tests by key with Add and Remove and call Update regularly.
 * Update samples the camera position at most once every 0.2 unscaled seconds and acts only when
 * the inside/outside state flips. Hide turns off the enabled renderers under every RainController,
 * which are found once and cached, and deactivates active URP renderer features whose name or type
 * mentions rain. It records each one so Restore turns back on only what it turned off. Reset
 * restores, then forgets the cache and all shelters.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ElleFen
{
    /// <summary>Rain doesn't reach under a roof — while the camera is inside a sheltered lot, hide
    /// the rain FX (the rain controllers' renderers + the renderer's rain feature).</summary>
    internal static class RainCover
    {
        // Shelters are added / removed by key.
        private static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new();

        /// <summary>key + "the point is under cover" test against the player's position.</summary>
        public static void Add(string key, Func<Vector3, bool> inside)
        {
            // A repeated key replaces the earlier test; a null key or test is ignored.
            if (key != null && inside != null) Shelters[key] = inside;
        }

        public static void Remove(string key)
        {
            if (key != null) Shelters.Remove(key);
        }

        /// <summary>
        /// Rain holds every renderer found by the scan, while Hidden holds only those Hide switched
        /// off, so a renderer that was already off stays off after Restore.
        /// </summary>
        private static readonly List<Renderer> Rain = new(); // cached rain renderers
        private static readonly List<Renderer> Hidden = new();
        private static readonly List<ScriptableRendererFeature> HiddenFeatures = new();
        private static bool _scanned;
        private static bool _inside;
        private static float _next;

        public static void Update()
        {
            // Even with no shelters left, Update keeps running while _inside is set, so removing
            // the last shelter still leads to a Restore.
            if (Shelters.Count == 0 && !_inside) return;

            // Unscaled time keeps the throttle working when timeScale is 0.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + .2f;

            Vector3 p;
            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                // Falls back to Camera.main when the player camera or its Camera is missing.
                Transform ct = cam != null && cam.Camera != null ? cam.Camera.transform : Camera.main != null ? Camera.main.transform : null;
                if (ct == null) return;
                p = ct.position;
            }
            catch { return; }

            bool inside = false;
            // The first test that returns true wins; a test that throws counts as not under cover
            // instead of aborting the check.
            foreach (var f in Shelters.Values) { try { if (f(p)) { inside = true; break; } } catch { } }
            // Hide and Restore run only on a transition, not on every sampled tick.
            if (inside == _inside) return;
            _inside = inside;
            if (inside) Hide(); else Restore();
        }

        private static void Hide()
        {
            try
            {
                // 1) the rain renderers — every RainController's child renderers, scanned once.
                if (!_scanned)
                {
                    // Set before scanning, so a throw mid-scan is not retried and rain controllers
                    // that appear later are not picked up until Reset clears the flag.
                    _scanned = true;
                    // Instance IDs keep a renderer found under two controllers from being listed
                    // twice.
                    var seen = new HashSet<int>();
                    foreach (var wc in UnityEngine.Object.FindObjectsOfType<RainController>())
                        foreach (var r in wc.GetComponentsInChildren<Renderer>(true))
                            if (r != null && seen.Add(r.GetInstanceID())) Rain.Add(r);
                }
                foreach (var r in Rain)
                {
                    // Renderers that are already disabled are skipped so Restore won't enable
                    // them.
                    if (r == null || !r.enabled) continue;
                    r.enabled = false;
                    Hidden.Add(r);
                }

                // 2) any active renderer feature whose name or type mentions rain.
                var rp = GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
                var datas = rp != null ? rp.m_RendererDataList : null;
                for (int i = 0; datas != null && i < datas.Length; i++)
                {
                    var rd = datas[i];
                    if (rd == null || rd.rendererFeatures == null) continue;
                    var e = rd.rendererFeatures.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var f = e.Current;
                        if (f == null || !f.isActive) continue;
                        // Both the asset name and the IL2CPP type name are searched,
                        // case-insensitively, for "rain".
                        string id = f.name + " " + f.GetIl2CppType().Name;
                        if (id.IndexOf("rain", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        f.SetActive(false);
                        HiddenFeatures.Add(f);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only touches what Hide recorded, then forgets it, so a second call does nothing.
        /// </summary>
        private static void Restore()
        {
            foreach (var r in Hidden) if (r != null) r.enabled = true;
            Hidden.Clear();
            foreach (var f in HiddenFeatures)
                try { if (f != null) f.SetActive(true); }
                catch { }
            HiddenFeatures.Clear();
        }

        public static void Reset()
        {
            // Restore runs before the state is wiped, so anything hidden comes back first.
            Restore();
            _inside = false;
            _scanned = false;
            Rain.Clear();
            Shelters.Clear();
        }
    }
}
