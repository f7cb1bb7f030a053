using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeekendMarketMod;

/// <summary>
/// Colour theory for variant strains and mods.
///
/// Every tinted substance picks its colours procedurally from a hash of its id, a salt and the mod seed, so the same seed always gives the
/// same colours. The mixer colours themselves are pinned to recognisable liquids where known, so "+ batteries" is still clearly a blue glow.
/// </summary>
public static class Palette
{
    /// <summary>Mod seed mixed into every hash.</summary>
    public static int Seed;

    /// <summary>
    /// Rounds, then clamps, so channels outside 0..1 saturate instead of wrapping; 0.5 gives 128.
    /// </summary>
    public static byte Byte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
    public static Color32 ToColor32(ColorRgb c) => new(Byte(c.R), Byte(c.G), Byte(c.B), 255);

    /// <summary>Case-insensitive FNV-1a hash of <c>id + salt + seed</c>, finished with an avalanche mix; the same input always gives the same value.</summary>
    public static uint Hash(string s, string salt)
    {
        uint hashValue = 2166136261u;
        // A null id hashes like an empty one. Only the id is lower-cased; the salt is hashed as
        // given.
        foreach (char c in (s ?? "").ToLowerInvariant())
        {
            hashValue ^= c;
            hashValue *= 16777619u;
        }
        // A '|' separator between id and salt, so "ab" with salt "c" hashes differently from "a"
        // with salt "bc".
        hashValue ^= 124u;                                       // '|'
        hashValue *= 16777619u;
        foreach (char ch in salt)
        {
            hashValue ^= ch;
            hashValue *= 16777619u;
        }
        // The seed is fed in one byte at a time, lowest first; four rounds cover all 32 bits, and
        // for a negative seed the shifted-in sign bits do not matter.
        var s0 = Seed;
        for (var i = 0; i < 4; i++)
        {
            hashValue ^= (uint)(s0 & 255);
            hashValue *= 16777619u;
            s0 >>= 8;
        }
        // The final shift-multiply mix spreads the last input bytes across all bits, so nearby
        // seeds or ids give unrelated hues.
        hashValue ^= hashValue >> 15;
        hashValue *= 0x2c1b3c6du;
        hashValue ^= hashValue >> 12;
        hashValue *= 0x297a2d39u;
        hashValue ^= hashValue >> 15;
        return hashValue;
    }

    /// <summary>
    /// The low 24 bits divided by 2^24 give a value in [0, 1) that a float holds exactly; the
    /// maximum 0xffffff gives 0.99999994, never 1.
    /// </summary>
    public static float Rand(string s, string salt) => (Hash(s, salt) & 0xffffffu) / 16777216f;

    private static float Frac(float x) => x - MathF.Floor(x);

    private static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    /// <summary>Hue/saturation/value in <c>0..1</c> → RGB.</summary>
    public static ColorRgb Hsv(float h, float s, float v)
    {
        // Frac wraps any hue into 0..1 before scaling, so callers may pass h + 0.5 or a negative
        // hue; 1.05 acts as 0.05.
        h = Frac(h) * 6f;
        s = Clamp01(s);
        v = Clamp01(v);
        var i = (int)h;
        var f = h - i;
        var p = v * (1 - s);
        var q = v * (1 - (s * f));
        var t = v * (1 - (s * (1 - f)));
        return (i % 6) switch
        {
            0 => new ColorRgb(v, t, p),
            1 => new ColorRgb(q, v, p),
            2 => new ColorRgb(p, v, t),
            3 => new ColorRgb(p, q, v),
            4 => new ColorRgb(t, p, v),
            _ => new ColorRgb(v, p, q),
        };
    }

    public static void ToHsv(ColorRgb c, out float h, out float s, out float v)
    {
        var cmax = MathF.Max(c.R, MathF.Max(c.G, c.B));
        var cmin = MathF.Min(c.R, MathF.Min(c.G, c.B));
        var d = cmax - cmin;
        v = cmax;
        s = cmax <= 0f ? 0f : d / cmax;
        // Greys have no hue. Returning 0 here avoids dividing by a near-zero range.
        if (d <= 1e-5f)
        {
            h = 0f;
            return;
        }
        h = cmax == c.R ? ((c.G - c.B) / d) / 6f
            : cmax == c.G ? ((c.B - c.R) / d + 2f) / 6f
            : ((c.R - c.G) / d + 4f) / 6f;
        // The red branch goes negative when green is below blue; Frac wraps it, so -1/6 becomes
        // 5/6.
        h = Frac(h);
    }

    /// <summary>
    /// t is not clamped, so values outside 0..1 extrapolate past a or b.
    /// </summary>
    public static ColorRgb Lerp(ColorRgb a, ColorRgb b, float t) => new(
        a.R + (b.R - a.R) * t,
        a.G + (b.G - a.G) * t,
        a.B + (b.B - a.B) * t);

    /// <summary>The colour the seed picks for an id: hashed hue, with saturation and value kept in a lively range.</summary>
    public static ColorRgb Root(string id) => Hsv(Rand(id, "hue"), 0.55f + (0.4f * Rand(id, "sat")), 0.62f + (0.33f * Rand(id, "val")));

    /// <summary>A mix of two colours, with a little per-id wobble in hue, saturation and value.</summary>
    public static ColorRgb Mixed(ColorRgb parent, ColorRgb tint, string id)
    {
        var mix = Lerp(parent, tint, 0.45f);
        ToHsv(mix, out var h, out var s, out var v);
        // Hue moves at most ±0.06.
        h = Frac(h + ((Rand(id, "nudge") - 0.5f) * 0.12f));
        // The saturation factor is 0.92..1.12, then it is kept at 0.38 or above.
        s = Math.Clamp(s * (0.92f + (0.2f * Rand(id, "nsat"))), 0.38f, 1f);
        v = Math.Clamp(v * (0.92f + (0.16f * Rand(id, "nval"))), 0.3f, 1f);
        return Hsv(h, s, v);
    }

    /// <summary>
    /// Weed: the main colour is the core itself, the secondary a slightly shifted, darker hue, and the leaf and stem are natural greens
    /// blended a little towards the core hue.
    /// </summary>
    public static void Weed(ColorRgb core, string id, out Color32 main, out Color32 sec, out Color32 leaf, out Color32 stem)
    {
        ToHsv(core, out var h, out var s, out var v);
        main = ToColor32(Hsv(h, s, v));
        // The hue shifts by 0.05..0.13, and the value never drops below 0.16.
        sec = ToColor32(Hsv(h + 0.05f + (0.08f * Rand(id, "sec")), s * 0.85f, Math.Clamp(v * 0.72f, 0.16f, 1f)));
        leaf = ToColor32(Lerp(new ColorRgb(0.26f, 0.40f, 0.15f), Hsv(h, s, v * 0.70f), 0.3f));
        stem = ToColor32(Lerp(new ColorRgb(0.42f, 0.46f, 0.27f), Hsv(h, s * 0.6f, v), 0.2f));
    }

    /// <summary>Meth: a bright, slightly desaturated core colour and a paler halo of the same hue.</summary>
    public static void Meth(ColorRgb core, out Color32 main, out Color32 sec)
    {
        ToHsv(core, out var h, out var s, out var v);
        main = ToColor32(Hsv(h, s * 0.8f, 0.82f + (0.18f * v)));
        sec = ToColor32(Hsv(h, s * 0.45f, 1f));
    }

    /// <summary>Cocaine: paler than meth, still tinted by the core hue.</summary>
    public static void Cocaine(ColorRgb core, out Color32 main, out Color32 sec)
    {
        ToHsv(core, out var h, out var s, out var v);
        main = ToColor32(Hsv(h, s * 0.55f, 0.88f + (0.12f * v)));
        sec = ToColor32(Hsv(h, s * 0.3f, 1f));
    }

    /// <summary>Shrooms: the primary is the core hue, the secondary a pale neighbouring hue, and the optional spots sit on the complement.</summary>
    public static void Shroom(ColorRgb core, string id, out Color32 primary, out Color32 secondary, out bool spots, out Color32 spotsColor)
    {
        ToHsv(core, out var h, out var s, out var v);
        primary = ToColor32(Hsv(h, s, v * 0.92f));
        secondary = ToColor32(Hsv(h + 0.06f, s * 0.25f, 0.9f));
        // About 55% of ids get spots.
        spots = Rand(id, "spots") < 0.55f;
        spotsColor = ToColor32(Hsv(h + 0.5f, 0.18f, 1f));
    }

    // --- Tint cache --------------------------------------------------------------------------------------------------------------------------------
    // Known mixers start with a recognisable colour; others are filled in from the game's registry or the seed and cached here.

    private static readonly Dictionary<string, ColorRgb> Tints = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cuke"] = new ColorRgb(0.35f, 0.78f, 0.30f),
        ["banana"] = new ColorRgb(0.98f, 0.88f, 0.25f),
        ["paracetamol"] = new ColorRgb(0.95f, 0.95f, 0.97f),
        ["donut"] = new ColorRgb(0.96f, 0.55f, 0.75f),
        ["viagra"] = new ColorRgb(0.25f, 0.45f, 0.95f),
        ["mouthwash"] = new ColorRgb(0.20f, 0.85f, 0.85f),
        ["flumedicine"] = new ColorRgb(0.85f, 0.15f, 0.25f),
        ["gasoline"] = new ColorRgb(0.95f, 0.60f, 0.10f),
        ["energydrink"] = new ColorRgb(0.60f, 0.95f, 0.20f),
        ["motoroil"] = new ColorRgb(0.14f, 0.11f, 0.09f),
        ["megabean"] = new ColorRgb(0.45f, 0.28f, 0.12f),
        ["chili"] = new ColorRgb(0.95f, 0.25f, 0.08f),
        ["battery"] = new ColorRgb(0.25f, 0.60f, 1.00f),
        ["iodine"] = new ColorRgb(0.55f, 0.25f, 0.05f),
        ["addy"] = new ColorRgb(0.95f, 0.50f, 0.15f),
        ["horsesemen"] = new ColorRgb(0.90f, 0.88f, 0.80f),
    };

    public static void SetTint(string mixerId, Color c)
    {
        if (mixerId != null)
        {
            // Overwrites any cached or built-in colour. Alpha is dropped, and a null id is
            // ignored.
            Tints[mixerId] = new ColorRgb(c.r, c.g, c.b);
        }
    }

    /// <summary>The colour a mixer mixes with - from the cache or recognisable set, then the registry when it is loaded, then the seed.</summary>
    public static ColorRgb Tint(string mixerId)
    {
        if (string.IsNullOrEmpty(mixerId))
        {
            return new ColorRgb(0.5f, 0.5f, 0.5f);
        }
        if (Tints.TryGetValue(mixerId, out var known))
        {
            return known;
        }
        // The registry lookup may throw before the game has loaded; any failure falls through to
        // the seed colour.
        try
        {
            var product = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Product.PropertyItemDefinition>(mixerId);
            var properties = product?.Properties;
            if (properties != null && properties.Count > 0 && properties[0] != null)
            {
                // Only the first property's colour is used.
                var pc = properties[0].ProductColor;
                ColorRgb c = new(pc.r, pc.g, pc.b);
                Tints[mixerId] = c;
                return c;
            }
        }
        catch { }
        var fallback = Hsv(Rand(mixerId, "tint"), 0.8f, 0.9f);
        // Once cached, this seed colour is returned on later calls even after the registry loads,
        // unless SetTint replaces it.
        Tints[mixerId] = fallback;
        return fallback;
    }
}
