/*
 * Tracks keyed mixer effects for the player and for NPCs, and drives their per-frame state and
 * screen drawing. PlayerOn and PlayerOff add and remove keys in Active along with a start time.
 * Update runs each frame: it expires keys held longer than MaxSeconds, advances the fizzy bubble
 * pool and hiccup timer, and schedules sour-rush puckers. It also keeps the night-owl light on the
 * camera, ramps it toward a night or day intensity, and then ticks the NPC takers. Draw reads the
 * same state during IMGUI Repaint and layers overlays from lazily built textures. NPC effects are
 * keyed by NPC ID plus mixer FxKey and show up to four random lines within 240 seconds.
 */
using System;
using System.Collections.Generic;
using ElleFen;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S1API.Entities;
using S1API.GameTime;
using UnityEngine;

namespace WeekendMarketMod
{
    /// <summary>Mixer effects. Player effects are keyed and run while held: screen overlays and a
    /// night light. NPC effects make the NPC who drank a mixer speak a few of its lines.</summary>
    public static class EffectHooks
    {
        // how long a held effect may run before we assume its off message was lost.
        private const float MaxSeconds = 600f;

        /// <summary>
        /// Each value is the unscaled start time that Update compares against MaxSeconds.
        /// </summary>
        private static readonly Dictionary<string, float> Active = new Dictionary<string, float>(); // key -> since
        private static readonly List<Bubble> _bubbles = new List<Bubble>();
        /// <summary>
        /// _hicUntil and _puckerAt start far in the past, so Draw sees no hiccup and a pucker
        /// strength of 0 until one is actually triggered.
        /// </summary>
        private static float _nextHiccup, _nextPucker, _hicUntil = -100f, _puckerAt = -100f;

        /// <summary>
        /// X and Y are fractions of screen width and height, with Y measured from the top; R and
        /// Wobble are fractions of the smaller side and the width.
        /// </summary>
        private sealed class Bubble { public float X, Y, R, Speed, Wobble, Phase; }

        public static bool Has(string key) => Active.ContainsKey(key);

        // --- player effects ------------------------------------------------

        public static void PlayerOn(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Calling On again for an active key refreshes its start time and so extends its
            // timeout.
            Active[key] = Time.unscaledTime;
            // The first hiccup comes 2.5 s after starting fizzy.
            if (key == "fizzy") { _nextHiccup = Time.unscaledTime + 2.5f; _bubbles.Clear(); }
            if (key == "sour-rush") _nextPucker = Time.unscaledTime + 1.2f;
            // Owl(true) does nothing if the light already exists.
            if (key == "night-owl") Owl(true);
        }

        public static void PlayerOff(string key)
        {
            // Returns unless the key was actually active, so a duplicate off does nothing.
            if (string.IsNullOrEmpty(key) || !Active.Remove(key)) return;
            if (key == "night-owl") Owl(false);
            if (key == "fizzy") _bubbles.Clear();
        }

        public static void Reset()
        {
            // Clears directly rather than through PlayerOff, so the light is destroyed explicitly
            // below.
            Active.Clear();
            _bubbles.Clear();
            Owl(false);
            Npcs.Clear();
            _hicUntil = _puckerAt = -100f;
        }

        /// <summary>Run every frame by the mod. Anything whose off message never came is dropped
        /// after MaxSeconds rather than left running forever.</summary>
        public static void Update()
        {
            float now = Time.unscaledTime;
            if (Active.Count > 0)
            {
                List<string> lost = null;
                // Keys are collected first because PlayerOff removes from Active, which would
                // break the enumeration.
                foreach (var kv in Active) if (now - kv.Value > MaxSeconds) (lost ??= new List<string>()).Add(kv.Key);
                if (lost != null) foreach (var k in lost) PlayerOff(k);
            }

            // fizzy: feed the bubble pool (capped — this lives in EVERY frame)
            if (Has("fizzy"))
            {
                // dt is capped at 0.1 s so a long frame doesn't spawn a burst or teleport bubbles.
                float dt = Mathf.Min(Time.unscaledDeltaTime, .1f);
                // Spawn chance per frame is dt*9; at 60 fps that is about 15%, roughly nine
                // bubbles a second, with at most 26 alive.
                if (_bubbles.Count < 26 && UnityEngine.Random.value < dt * 9f)
                    _bubbles.Add(new Bubble
                    {
                        X = UnityEngine.Random.value, Y = 1.05f,
                        R = UnityEngine.Random.Range(.006f, .022f), Speed = UnityEngine.Random.Range(.07f, .2f),
                        Wobble = UnityEngine.Random.Range(.004f, .012f), Phase = UnityEngine.Random.value * 6f,
                    });
                // Iterating backwards lets RemoveAt drop a bubble without skipping the next one.
                for (int i = _bubbles.Count - 1; i >= 0; i--)
                {
                    var b = _bubbles[i];
                    // Y falls, so bubbles rise from just below the bottom edge; during a hiccup
                    // they move 2.6x faster, for example 0.1*0.0167 ≈ 0.0017 per frame becomes ≈
                    // 0.0043.
                    b.Y -= b.Speed * dt * (now < _hicUntil ? 2.6f : 1f);
                    if (b.Y < -.05f) _bubbles.RemoveAt(i);
                }
                // A hiccup lasts 0.7 s, and the next one is due 5 to 11 s later.
                if (now >= _nextHiccup) { _hicUntil = now + .7f; _nextHiccup = now + UnityEngine.Random.Range(5f, 11f); }
            }

            // sour-rush: a pucker every few seconds
            if (Has("sour-rush") && now >= _nextPucker) { _puckerAt = now; _nextPucker = now + UnityEngine.Random.Range(5f, 9f); }

            if (_owl != null)
            {
                // ride the camera
                var cam = ZenroLix.Placement.GetCamera();
                // The light is reparented only when it isn't under the current camera; false keeps
                // its local offset.
                if (cam != null && _owl.transform.parent != cam.transform) _owl.transform.SetParent(cam.transform, false);
                bool night = false;
                // If IsNight throws, the light treats it as day.
                try { night = TimeManager.IsNight; } catch { }
                // The intensity moves at 1 unit per unscaled second, so going from 0.5 to 2.2
                // takes 1.7 s.
                _owl.intensity = Mathf.MoveTowards(_owl.intensity, night ? 2.2f : .5f, Time.unscaledDeltaTime);
            }

            UpdateNpcs(now);
        }

        private static Light _owl;
        private static void Owl(bool on)
        {
            if (!on)
            {
                if (_owl != null) { try { UnityEngine.Object.Destroy(_owl.gameObject); } catch { } }
                // Cleared even if Destroy threw, so a later Owl(true) builds a fresh light.
                _owl = null;
                return;
            }
            if (_owl != null) return;
            try
            {
                var g = new GameObject("wm_NightOwlLight");
                var cam = ZenroLix.Placement.GetCamera();
                // Without a camera the light starts unparented; Update attaches it once a camera
                // is found.
                if (cam != null) g.transform.SetParent(cam.transform, false);
                g.transform.localPosition = new Vector3(0f, .3f, .2f); // just above and ahead of the eyes
                _owl = g.AddComponent<Light>();
                _owl.type = LightType.Point;
                _owl.range = 28f;
                _owl.intensity = .5f;
                _owl.color = new Color(.82f, .78f, 1f);
                _owl.shadows = LightShadows.None;
            }
            catch (Exception ex) { Wm.Log?.Warning("Night Owl: " + ex.Message); }
        }

        /// <summary>Screen drawing for the active player effects — only on Repaint, and GUI.color
        /// is put back afterwards.</summary>
        public static void Draw()
        {
            // A missing ScreenFx setting counts as enabled.
            if (Active.Count == 0 || !(Wm.ScreenFx?.Value ?? true)) return;
            // OnGUI runs several times per frame, once per event, so drawing only on Repaint
            // avoids overdraw.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float w = Screen.width, h = Screen.height, now = Time.unscaledTime;
            // The original color is saved so the finally block can put it back, even after a
            // throw.
            var o = GUI.color;
            try
            {
                if (Has("prismatic"))
                {
                    // a slow hue roll across the whole screen (a wide strip sliding past)
                    if (_rainbow == null) _rainbow = MakeRainbow();
                    // The UV offset grows by 0.05 per second across a 0.6-wide window of the
                    // repeating hue strip, so a full hue cycle takes 20 s.
                    float slide = now * .05f;
                    GUI.color = new Color(1, 1, 1, .16f + .05f * Mathf.Sin(now * .7f));
                    GUI.DrawTextureWithTexCoords(new Rect(0, 0, w, h), _rainbow, new Rect(slide, 0, .6f, 1f));
                }
                if (Has("frosty"))
                {
                    // frost creeping in from the edges, shimmering faintly
                    if (_frost == null) _frost = MakeFrost();
                    // The alpha swings between 0.63 and 0.87.
                    float pulse = .75f + .12f * Mathf.Sin(now * 1.3f);
                    GUI.color = new Color(.72f, .9f, 1f, pulse);
                    ZenroLix.Ui.Image(new Rect(0, 0, w, h), _frost);
                }
                if (Has("night-owl"))
                {
                    // a cool lavender vignette
                    if (_edge == null) _edge = MakeEdge();
                    GUI.color = new Color(.35f, .2f, .75f, .45f);
                    ZenroLix.Ui.Image(new Rect(0, 0, w, h), _edge);
                }
                if (Has("sour-rush"))
                {
                    // Shares the vignette texture with night-owl.
                    if (_edge == null) _edge = MakeEdge();
                    float age = now - _puckerAt;
                    // Strength ramps from 0 to 1 over 0.18 s, then fades over 0.9 s. For example,
                    // age 0.09 gives 0.5, age 0.63 gives 1-0.45/0.9 = 0.5, and age 1.08 or more
                    // gives 0.
                    float strength = age < .18f ? age / .18f : Mathf.Max(0, 1f - (age - .18f) / .9f); // snap in, ease off
                    if (strength > 0f)
                    {
                        // At full strength the enlarged rect starts at -0.07w and spans 1.14w,
                        // pushing the edge 7% past each side.
                        float zoom = strength * .07f;
                        GUI.color = new Color(.82f, .95f, .15f, .25f + .55f * strength);
                        // an edge that leans IN (zoom) plus the plain edge on the same frame
                        ZenroLix.Ui.Image(new Rect(-w * zoom, -h * zoom, w * (1f + zoom * 2f), h * (1f + zoom * 2f)), _edge);
                        ZenroLix.Ui.Image(new Rect(0, 0, w, h), _edge);
                        GUI.color = new Color(.9f, 1f, .3f, .9f * strength);
                        // The font size grows from 34 to 44 with strength.
                        ZenroLix.Ui.Text(new Rect(w * .5f - 200f, h * .18f, 400f, 50f), "SOUR!", Mathf.RoundToInt(34f + 10f * strength),
                            GUI.color, TextAnchor.MiddleCenter, true, true);
                    }
                }
                if (Has("fizzy"))
                {
                    if (_ring == null) _ring = MakeRing();
                    // Radii use the smaller screen side so bubbles stay round on any aspect ratio.
                    float m = Mathf.Min(w, h);
                    foreach (var b in _bubbles)
                    {
                        float bx = (b.X + Mathf.Sin(now * 2f + b.Phase) * b.Wobble) * w, by = b.Y * h, r = b.R * m;
                        GUI.color = new Color(1f, .55f, .65f, .75f);
                        ZenroLix.Ui.Image(new Rect(bx - r, by - r, r * 2f, r * 2f), _ring);
                    }
                    if (now < _hicUntil)
                    {
                        // The alpha, t*1.5, stays at 1 until t drops below about 0.67, while the
                        // text drifts up as far as 30 px.
                        float t = (_hicUntil - now) / .7f; // 1 → 0: the hiccup eases off
                        var c = new Color(1f, .85f, .9f, Mathf.Clamp01(t * 1.5f));
                        ZenroLix.Ui.Text(new Rect(w * .5f - 150f, h * .72f - (1f - t) * 30f, 300f, 50f), "*hic*", 30, c,
                            TextAnchor.MiddleCenter, true, true);
                    }
                }
            }
            finally { GUI.color = o; }
        }

        private static Texture2D NewTex(int w, int h)
        {
            // DontUnloadUnusedAsset keeps the cached textures from being freed by an unused-asset
            // unload.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return t;
        }
        private static Texture2D _edge, _frost, _rainbow, _ring;

        private static Texture2D MakeEdge()
        {
            var t = NewTex(128, 128);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Maps pixel centres to -1..1 on both axes.
                    float nx = (x + .5f) / 128f * 2f - 1f, ny = (y + .5f) / 128f * 2f - 1f;
                    // x is weighted by 0.85, so the vignette reaches farther in top and bottom
                    // than at the sides. Alpha is 0 inside a distance of 0.55 and 1 from 1.15
                    // outward, then squared; a corner gives sqrt(0.85+1) ≈ 1.36, which is fully
                    // opaque.
                    float d = Mathf.Clamp01((Mathf.Sqrt(nx * nx * .85f + ny * ny) - .55f) / .6f);
                    t.SetPixel(x, y, new Color(1, 1, 1, d * d));
                }
            t.Apply();
            return t;
        }

        /// <summary>Frost creeping in from the edges: a haze toward the borders plus a few hundred
        /// crystal arms that wander inward a step at a time, bending now and then. Seeded, so it
        /// looks the same every time.</summary>
        private static Texture2D MakeFrost()
        {
            var t = NewTex(256, 256);
            // The fixed seed gives the same crystal pattern on every run.
            var rng = new System.Random(4242);
            var g = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float nx = (x + .5f) / 256f * 2f - 1f, ny = (y + .5f) / 256f * 2f - 1f;
                    // Blends square and round distance; the haze begins at 0.62, is full at 1.0,
                    // and is capped at 0.7 alpha after squaring.
                    float d = Mathf.Clamp01((Mathf.Max(Mathf.Abs(nx), Mathf.Abs(ny)) * .7f + Mathf.Sqrt(nx * nx + ny * ny) * .3f - .62f) / .38f);
                    g[y * 256 + x] = new Color(1, 1, 1, d * d * .7f);
                }
            for (int arm = 0; arm < 260; arm++)
            {
                int side = rng.Next(4);
                float along = (float)rng.NextDouble();
                // Side 0 is the left edge, 1 the right, 2 the bottom row and 3 the top row; along
                // sets the position on that edge.
                float sx = side == 1 ? 255 : side == 0 ? 0 : along * 256f;
                float sy = side == 3 ? 255 : side == 2 ? 0 : along * 256f;
                float heading = (float)(rng.NextDouble() * Math.PI * 2);
                // pulls half toward the centre so the whole card gets covered
                heading = Mathf.Atan2(128 - sy, 128 - sx) + (heading - Mathf.PI) * .35f;
                // Each arm runs 10 to 49 steps.
                int steps = 10 + rng.Next(40);
                float gx = sx, gy = sy;
                for (int s = 0; s < steps; s++)
                {
                    int px = Mathf.RoundToInt(gx), py = Mathf.RoundToInt(gy);
                    // An arm stops as soon as it leaves the texture.
                    if (px < 0 || py < 0 || px >= 256 || py >= 256) break;
                    var c = g[py * 256 + px];
                    // Step 0 adds 0.55 alpha, tapering toward 0 at the arm's tip.
                    c.a = Mathf.Min(1f, c.a + .55f * (1f - (float)s / steps)); // younger crystals show
                    g[py * 256 + px] = c;
                    gx += Mathf.Cos(heading); gy += Mathf.Sin(heading);
                    // On about one step in seven the heading turns by up to ±0.8 rad.
                    if (rng.Next(7) == 0) heading += (float)(rng.NextDouble() - .5) * 1.6f; // crystals bend, they don't snap
                }
            }
            // A single SetPixels call replaces 65,536 SetPixel calls.
            t.SetPixels(g);
            t.Apply();
            return t;
        }

        private static Texture2D MakeRainbow()
        {
            var t = NewTex(256, 4);
            // Repeat lets UVs past 1 wrap around the hue strip.
            t.wrapMode = TextureWrapMode.Repeat; // DrawTextureWithTexCoords slides it past
            for (int x = 0; x < 256; x++)
            {
                var c = Color.HSVToRGB(x / 256f, .75f, 1f);
                for (int y = 0; y < 4; y++) t.SetPixel(x, y, c);
            }
            t.Apply();
            return t;
        }

        private static Texture2D MakeRing()
        {
            var t = NewTex(48, 48);
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 48; x++)
                {
                    float nx = (x + .5f) / 48f * 2f - 1f, ny = (y + .5f) / 48f * 2f - 1f;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    // The ring peaks at radius 0.85 and fades to 0 at 0.13 either side.
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(d - .85f) / .13f);
                    float body = d < .85f ? .12f : 0f;
                    // a small glint top-left, so it reads as glass and not a dot
                    float gx = nx + .35f, gy = ny - .35f;
                    // The glint is a soft dot of radius 0.2, offset 0.35 on both axes.
                    float glint = Mathf.Clamp01(1f - Mathf.Sqrt(gx * gx + gy * gy) / .2f);
                    t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(Mathf.Max(ring, body) + glint)));
                }
            t.Apply();
            return t;
        }

        // --- NPC effects -----------------------------------------------------

        private sealed class Taker { public NPC Npc; public MixerSpec Spec; public float Next, Until; public int Lines; }
        /// <summary>
        /// Keys compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Taker> Npcs = new Dictionary<string, Taker>(StringComparer.OrdinalIgnoreCase);

        /// <summary>An NPC drinks a mixer: over the next few minutes it speaks a few of the
        /// mixer's lines.</summary>
        public static void NpcOn(NPC n, MixerSpec s)
        {
            if (n == null || s == null) return;
            string id = null;
            try { id = n.ID; } catch { }
            if (string.IsNullOrEmpty(id)) return;

            // One taker per NPC and mixer pair; drinking the same mixer again replaces it,
            // resetting the line count and the 240 s window.
            var key = id + "|" + s.FxKey;
            Npcs[key] = new Taker { Npc = n, Spec = s,
                Next = Time.unscaledTime + UnityEngine.Random.Range(.5f, 2f), // lands almost at once
                Until = Time.unscaledTime + 240f };
        }

        public static void NpcOff(NPC n, MixerSpec s)
        {
            if (n == null || s == null) return;
            // Reading n.ID may throw, which is swallowed.
            try { Npcs.Remove(n.ID + "|" + s.FxKey); } catch { }
        }

        // each active taker speaks a line every 14–24 seconds, at most four, until it runs out
        private static void UpdateNpcs(float now)
        {
            // Each taker speaks every 14 to 24 s, at most four times, within its window.
            if (Npcs.Count == 0) return;
            List<string> done = null;
            foreach (var kv in Npcs)
            {
                var t = kv.Value;
                // Expired takers, takers with four lines spoken, or with a null NPC are queued for
                // removal.
                if (now > t.Until || t.Lines >= 4 || t.Npc == null) { (done ??= new List<string>()).Add(kv.Key); continue; }
                if (now < t.Next) continue;
                // The next time and the count advance before speaking, so a throwing line still
                // uses up a turn.
                t.Next = now + UnityEngine.Random.Range(14f, 24f);
                t.Lines++;
                try
                {
                    var lines = t.Spec.NpcLines;
                    // A random line is shown above the NPC for 4 s.
                    if (lines != null && lines.Length > 0) t.Npc.Dialogue.ShowWorldText(lines[UnityEngine.Random.Range(0, lines.Length)], 4f);
                }
                catch { (done ??= new List<string>()).Add(kv.Key); }
            }
            // Removal happens after the loop so the enumeration isn't modified.
            if (done != null) foreach (var k in done) Npcs.Remove(k);
        }
    }
}
