/*
 * Defines five market mixers and turns each one into a game effect and a purchasable ingredient
 * cloned from a donor item. It then swaps the item's shelf and hand visuals for a loaded model and
 * tints the donor's station visual. Build must run first: it creates the hidden holder that Clone
 * parents copies under, registers the effects and items, and reskins the registered definitions.
 * Each loaded model is cached on its spec by Source and reused by Swap, Prop and RenderIcon.
 * RenderIcons runs later as a coroutine, photographing each model into a sprite and pointing the
 * item definition and shop buttons at it.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using ZenroLix;
using S1API.Entities;
using S1API.Items.Ingredient;
using S1API.Products;
using S1API.Properties;
using S1API.Rendering;

namespace WeekendMarketMod;

/// <summary>
/// Static description of one mixer plus three slots filled at runtime: Effect by Build, Source by
/// the first model load, and Icon by RenderIcon.
/// </summary>
internal sealed class MixerSpec
{
    public string Key, Name, Blurb;
    public string Donor, Model;
    public string FxKey, FxName, FxBlurb;
    public string FxShort, Pitch;
    public float Price, Value, Addict;
    public int Tier;
    public Color Tint;
    public string[] NpcLines;

    /// <summary>Our own id for the item.</summary>
    public string Id => "eldelio.weekendmarket:" + Key;

    /// <summary>Our own id for the effect.</summary>
    public string FxId => "eldelio.weekendmarket:" + FxKey;

    /// <summary>Registered once, in Build.</summary>
    public CustomEffect? Effect;

    /// <summary>
    /// The model, loaded once and then copied for every place that wants one.
    /// </summary>
    public GameObject? Source;

    public Sprite? Icon;
}

/// <summary>
/// The five specials.
///
/// Each one is a real ingredient, built with S1API's MixIngredientItemCreator:
/// clone a base item, override its id and price, give it an effect.
/// </summary>
internal static class Mixers
{
    /// <summary>
    /// Array order matters: index i is the number key i + 1 and the row number on the market
    /// screen, and it sets the mixer's angle on the mix map.
    /// </summary>
    public static readonly MixerSpec[] All =
    {
        new()
        {
            // Key builds the item id and FxKey the effect id; Donor names the item this ingredient
            // is cloned from.
            Key = "wm_fubar",
            Name = "FUBAR Mix",
            Blurb = "Soured, sharpened and bitter. Between the Fubar and the Fubar Flip, and not quite either.",
            Donor = "motoroil",
            Model = "FUBARmix.glb",
            FxKey = "wm_Fubared", FxName = "Fubared", FxShort = "FUBAR",
            FxBlurb = "Something has gone very wrong with this batch.",
            Pitch = "Something off the back of the van. Sour, sharp, probably best left out of whatever you already have.",
            Price = 180, Value = 70, Addict = 0.35f, Tier = 3,
            Tint = new Color(0.78f, 0.46f, 0.16f),
            NpcLines = new[]
            {
                "What IS this? Better than the Fubar for once.",
                "Bitter, but it grows on you. A bit like everything unpleasant apparently.",
            },
        },

        new()
        {
            Key = "wm_arsenic", Name = "Arsenic Mix", Blurb = "Green, from the pests' own books.",
            Donor = "flumedicine",
            Model = "ArsenicMix.glb",
            FxKey = "wm_Asshole", FxName = "Asshole", FxShort = "practised",
            FxBlurb = "A little more aggression than you started with, and somehow a lot more patience.",
            Pitch = "Got recommended to us last month. Whatever is in it, they know what it does.",
            Price = 210, Value = 75, Addict = 0.45f, Tier = 3,
            Tint = new Color(0.28f, 0.58f, 0.32f),
            NpcLines = new[]
            {
                "I'm not usually one to dick around. This makes me.",
                "Whatever's in this, they knew what they recommended.",
                "I feel a bit sharper. And a bit meaner. Combination I can work with.",
            },
        },

        new()
        {
            Key = "wm_overdose", Name = "Overdose Mix", Blurb = "All you want to do is nod off.",
            Donor = "paracetamol",
            Model = "OverdoseMix.glb",
            FxKey = "wm_OverDosed", FxName = "OverDosed", FxShort = "heavy",
            FxBlurb = "The player can barely move or think.",
            Pitch = "Went all last summer. Whoever has it left us the recipe, which is more than a lot of our labels manage.",
            Price = 160, Value = 65, Addict = 0.5f, Tier = 3,
            Tint = new Color(0.82f, 0.82f, 0.85f),
            NpcLines = new[]
            {
                "Sit down first. Seriously.",
                "I can't see, can't think, and don't particularly care.",
                "Everything's very slow. I like it. My legs disagree.",
            },
        },

        new()
        {
            Key = "wm_suicide", Name = "Suicide Mix", Blurb = "One of the nicer ways out.",
            Donor = "iodine",
            Model = "SuicideMix.glb",
            FxKey = "wm_Suicidal", FxName = "Suicidal", FxShort = "yes, on purpose",
            FxBlurb = "The player walks into the nearest traffic.",
            Pitch = "Sent the label first as a joke. It was not a joke.",
            Price = 120, Value = 60, Addict = 0.4f, Tier = 2,
            Tint = new Color(0.55f, 0.1f, 0.12f),
            NpcLines = new[]
            {
                "Safety first. Don't take it until publish.",
                "So quick, too. You're laid out before you've decided to be.",
                "A slightly dark day, but at least I don't wake up.",
            },
        },

        new()
        {
            Key = "wm_meat", Name = "Meat Mix", Blurb = "Customer service written by Rocco, once.",
            Donor = "chili",
            Model = "meatmix.glb",
            FxKey = "wm_Depeace", FxName = "Depeace",
            FxBlurb = "More restless, and a whole lot more confrontational. A much bigger range for his mouth to wander.",
            FxShort = "quicker to anger",
            Pitch = "Selling this counts as the customer service course, naturally.",
            Price = 150, Value = 55, Addict = 0.3f, Tier = 2,
            Tint = new Color(0.72f, 0.2f, 0.18f),
            NpcLines = new[]
            {
                "Don't be so pushy.",
                "Whoever wrote this needed it, and I can see why.",
                "I've never once filled one of their surveys, so this is long overdue.",
            },
        },
    };

    // ---------------------------------------------------------------- items

    private static readonly DrugType[] AllDrugs =
    {
        DrugType.Weed, DrugType.Meth, DrugType.Cocaine,
        DrugType.Shrooms, DrugType.LoveSickness, DrugType.Acid,
    };

    /// <summary>
    /// Makes Build run only once; it is set before any work, so a Build that throws part-way is not
    /// retried.
    /// </summary>
    private static bool _built;

    /// <summary>
    /// Matches either the effect key or the item key, returning the first match in array order, or
    /// null when none matches.
    /// </summary>
    public static MixerSpec? ByKey(string key)
    {
        foreach (var m in All)
            if (m.FxKey == key || m.Key == key) return m;
        return null;
    }

    /// <summary>How many made it, for the log.</summary>
    public static int Ready { get; private set; }

    /// <summary>Inactive parent for the cloned prefabs.</summary>
    private static GameObject? _holder;

    public static void Build()
    {
        if (_built) return;
        _built = true;

        // The holder is inactive, so every clone parented under it stays inactive in the
        // hierarchy, and DontDestroyOnLoad keeps it across scene loads.
        _holder = new GameObject("wm_MixerPrefabs");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);
        _holder.hideFlags = HideFlags.HideAndDontSave;

        for (int i = 0; i < All.Length; i++)
        {
            var spec = All[i];

            // The tint is registered before the try, so it is set even for a mixer whose effect or
            // item fails to build.
            Palette.SetTint(spec.Id, spec.Tint);

            try
            {
                // Spread round the mix map rather than stacked in the middle.
                float ang = i * Mathf.PI * 2f / All.Length;
                var spec0 = spec;
                // With five mixers the angle steps by 72 degrees, so mixer 1 sits near (18.5,
                // 57.1), the cosine and sine times 60. The effect is built before the item because
                // WithEffect takes it.
                spec.Effect = EffectCreator.CreateBuilder()
                    .WithBasicInfo(spec.FxId, spec.FxName, spec.FxBlurb)
                    .WithTier(spec.Tier)
                    .WithAddictiveness(spec.Addict)
                    .WithValue(0, 1f, spec.Value)
                    .WithColors(spec.Tint, spec.Tint)
                    .ForDrugs(AllDrugs)
                    .WithMixMapPlacement(new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 60f, 0.5f)
                    .WithBehavior(_ => EffectHooks.PlayerOn(spec0.FxKey))
                    .WithClearBehavior(_ => EffectHooks.PlayerOff(spec0.FxKey))
                    .WithNpcBehavior(n => EffectHooks.NpcOn(n, spec0))
                    .WithNpcClearBehavior(n => EffectHooks.NpcOff(n, spec0))
                    .Build();

                // Reskin and RenderIcon later fetch this item's definition from the registry by
                // spec.Id, so they rely on this Build succeeding.
                MixIngredientItemCreator.CloneFrom(spec.Donor)
                    .WithBasicInfo(spec.Id, spec.Name, spec.Blurb,
                        S1API.Items.ItemCategory.Ingredient)
                    .WithPricing(spec.Price, 0.5f)
                    .WithRequiredRank(null)
                    .WithStackLimit(20)
                    // A placeholder until RenderIcons takes a picture of the model.
                    .WithIcon(ZenroLix.Models.FallbackIcon(spec.Tint))
                    .WithEffect(spec.Effect)
                    .Build();

                Reskin(spec);
                // Counted only when the effect, the item and the reskin call all return without
                // throwing.
                Ready++;
            }
            catch (System.Exception e)
            {
                // The failure is logged and the loop moves on, so one bad mixer does not stop the
                // rest.
                ModEntry.Log?.Error($"{spec.Name} couldn't be made: {e.Message}");
            }
        }

        ModEntry.Log?.Msg($"{Ready} black market mixers ready.");
    }

    // ---------------------------------------------------------------- the model

    /// <summary>The loaded model, asked for once and then copied.</summary>
    private static GameObject? Source(MixerSpec s)
    {
        // Loads the embedded model on first request and caches it on the spec; later calls reuse
        // it, so every copy comes from one load.
        if (s.Source != null) return s.Source;
        var src = GltfLoader.LoadEmbedded(s.Model, ZenroLix.Models.Root);
        src.name = "wm_Model_" + s.Key;
        s.Source = src;
        return src;
    }

    /// <summary>
    /// Gives the clone the real 3D model on a shelf and in the hand, and a
    /// tinted copy of the donor's model at the mixing station.
    /// </summary>
    private static void Reskin(MixerSpec s)
    {
        var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(s.Id);
        // Without a registered definition there is nothing to reskin, so this returns quietly.
        if (def == null) return;

        // On a shelf.
        try
        {
            // Each visual has its own try, so one failing still lets the others be swapped; the
            // definition is then pointed at the component on the new copy.
            if (def.StoredItem != null)
            {
                var go = Swap(def.StoredItem.gameObject, "wm_Stored_" + s.Key, s);
                def.StoredItem = go.GetComponent<Il2CppScheduleOne.Storage.StoredItem>();
            }
        }
        catch (System.Exception e) { ModEntry.Log?.Warning(s.Name + " on shelves: " + e.Message); }

        // In your hand.
        try
        {
            if (def.Equippable != null)
            {
                var go = Swap(def.Equippable.gameObject, "wm_Equip_" + s.Key, s);
                def.Equippable = go.GetComponent<Il2CppScheduleOne.Equipping.Equippable>();
            }
        }
        catch (System.Exception e) { ModEntry.Log?.Warning(s.Name + " in your hand: " + e.Message); }

        // On the mixing station.
        try
        {
            if (def.StationItem != null)
            {
                // The station visual keeps the donor's own model, cloned and tinted, instead of
                // the loaded one.
                var go = Clone(def.StationItem.gameObject, "wm_Station_" + s.Key);
                Tint(go, s.Tint);
                def.StationItem = go.GetComponent<Il2CppScheduleOne.StationFramework.StationItem>();
            }
        }
        catch (System.Exception e) { ModEntry.Log?.Warning(s.Name + " at the station: " + e.Message); }
    }

    /// <summary>Instantiates <paramref name="src"/> as a copy of itself, Unity-side.</summary>
    private static GameObject Clone(GameObject src, string name)
    {
        // Needs _holder, which only Build creates; parenting under it keeps the copy inactive,
        // hidden and unsaved.
        var go = Object.Instantiate(src, _holder!.transform);
        go.name = name;
        go.hideFlags = HideFlags.HideAndDontSave;
        return go;
    }

    /// <summary>
    /// Builds a stand-in from the clone's own root - keeping everything that
    /// points back at the item - with the original's renderers hidden and the
    /// mixer's model sized and stood where they were.
    /// </summary>
    private static GameObject Swap(GameObject src, string name, MixerSpec s)
    {
        var go = Clone(src, name);

        // Bounds of the donor visual in the clone's own space, used to size and place the model.
        var box = LocalBounds(go.transform);
        int layer = -1;
        // Particle renderers stay on; every other renderer is hidden, and the layer of the first
        // one is remembered for the model.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
            if (layer < 0) layer = r.gameObject.layer;
            r.enabled = false;
        }

        var model = Object.Instantiate(Source(s)!, go.transform);
        model.name = "wm_Visual";
        model.SetActive(true);
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one;
        model.transform.localPosition = Vector3.zero;
        // Measured at unit scale on the origin. If either this box or the old one has near-zero
        // height, the block below is skipped and the model keeps that scale and position.
        var mb = LocalBounds(model.transform);

        // Set down where it was, centred on it.
        if (box.size.y > 0.001f && mb.size.y > 0.001f)
        {
            // Height ratio first, then a width cap. Box height 0.2 and model height 0.5 give k
            // 0.4. A footprint width of 0.1 caps the width at 0.14, and the scaled model width 0.6
            // × 0.4 = 0.24 exceeds it, so k becomes 0.4 × 0.14 / 0.24 ≈ 0.233.
            float k = box.size.y / mb.size.y;
            // A model wider than the footprint it replaces is capped to 1.4
            // times that footprint.
            float foot = Mathf.Max(box.size.x, box.size.z) * 1.4f;
            float spread = Mathf.Max(mb.size.x, mb.size.z) * k;
            if (spread > foot && spread > 0.0001f) k *= foot / spread;

            model.transform.localScale = Vector3.one * k;
            // Since the model sits at the origin, scaling moves its bounds by k, so this offset
            // centres it in x and z and lines its bottom up with the old bottom.
            model.transform.localPosition = new Vector3(
                box.center.x - mb.center.x * k,
                box.min.y - mb.min.y * k,
                box.center.z - mb.center.z * k);
        }

        // Every child of the model takes the hidden renderers' layer, so it is drawn on the same
        // layer as the visual it replaces.
        if (layer >= 0) SetLayer(model.transform, layer);
        return go;
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    /// <summary>Tints each material on the object's own copy, not the asset's.</summary>
    private static void Tint(GameObject root, Color c)
    {
        // Each colour channel moves 70% toward the tint with alpha kept; for example, red 0.2
        // toward 0.78 gives 0.2 + 0.58 × 0.7 = 0.606.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                var m = new Material(mats[i]);
                m.name = mats[i].name + "_wm";
                var col = m.color;
                m.color = new Color(col.r + (c.r - col.r) * 0.7f,
                                    col.g + (c.g - col.g) * 0.7f,
                                    col.b + (c.b - col.b) * 0.7f, col.a);
                // Shaders that expose _BaseColor get the same 70% blend there as well.
                if (m.HasProperty("_BaseColor"))
                {
                    var b = m.GetColor("_BaseColor");
                    m.SetColor("_BaseColor", new Color(b.r + (c.r - b.r) * 0.7f,
                                                       b.g + (c.g - b.g) * 0.7f,
                                                       b.b + (c.b - b.b) * 0.7f, b.a));
                }
                m.hideFlags = HideFlags.HideAndDontSave;
                mats[i] = m;
            }
            // The edited array only takes effect once it is assigned back to the renderer.
            r.sharedMaterials = mats;
        }
    }

    /// <summary>Local-space bounds of whatever renders, in the given root's space.</summary>
    public static Bounds LocalBounds(Transform root)
    {
        // Returns default bounds, zero size at the origin, when nothing renders; Swap's height
        // check then skips scaling.
        bool any = false; Bounds b = default;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Only renderers with a MeshFilter mesh or a skinned shared mesh count, whether
            // enabled or not; particles are skipped.
            if (r == null || r.TryCast<ParticleSystemRenderer>() != null) continue;
            Bounds mesh;
            var mf = r.GetComponent<MeshFilter>();
            var smr = r.TryCast<SkinnedMeshRenderer>();
            if (mf != null && mf.sharedMesh != null) mesh = mf.sharedMesh.bounds;
            else if (smr != null && smr.sharedMesh != null) mesh = smr.sharedMesh.bounds;
            else continue;

            var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            Vector3 centre = mesh.center, ext = mesh.extents;
            // The eight corners of the mesh box: bits 0, 1 and 2 of i pick the sign on x, y and z,
            // so i = 5 gives (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(centre + new Vector3(
                    (i & 1) == 0 ? -ext.x : ext.x,
                    (i & 2) == 0 ? -ext.y : ext.y,
                    (i & 4) == 0 ? -ext.z : ext.z));
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        return b;
    }

    /// <summary>A working copy of a mixer's model.</summary>
    public static GameObject Prop(MixerSpec s, Transform parent)
    {
        var g = Object.Instantiate(Source(s)!, parent);
        g.SetActive(true);
        return g;
    }

    /// <summary>
    /// Pictures for the menu, from the models themselves, taken with S1API's
    /// IconFactory.
    ///
    /// Done once, a few seconds in, rather than at Build.
    /// </summary>
    public static System.Collections.IEnumerator RenderIcons()
    {
        // Only a run in which every mixer got a picture sets this, so a later call retries just
        // the mixers still without one.
        if (_iconsDone) yield break;

        // Waits on the clock rather than on frames.
        float wait = Time.unscaledTime + 5f;
        while (Time.unscaledTime < wait) yield return null;

        int ok = 0;
        foreach (var s in All)
        {
            // A picture that fails is taken again, up to three times.
            for (int attempt = 0; attempt < 3 && s.Icon == null; attempt++)
            {
                // Up to three tries per mixer, two unscaled seconds apart after each failure; a
                // mixer that already has an icon skips the loop entirely.
                RenderIcon(s);
                if (s.Icon == null)
                {
                    float again = Time.unscaledTime + 2f;
                    while (Time.unscaledTime < again) yield return null;
                }
            }

            if (s.Icon != null) ok++;
            // One mixer a frame.
            yield return null;
        }
        _iconsDone = ok == All.Length;
    }

    /// <summary>Set once every mixer has its picture.</summary>
    private static bool _iconsDone;

    private static void RenderIcon(MixerSpec s)
    {
        GameObject? tmp = null;
        try
        {
            // A temporary root far below the world holds the model while it is photographed; the
            // finally block destroys it, and the copy with it, on every path, including the early
            // return.
            tmp = new GameObject("wm_IconTemp");
            tmp.transform.position = new Vector3(0f, -520f, 0f);   // far from the world

            var g = Object.Instantiate(Source(s)!, tmp.transform);
            g.SetActive(true);
            // Turned a little so the picture is not front-on.
            g.transform.localPosition = Vector3.zero;
            g.transform.localRotation = Quaternion.Euler(-12f, 28f, 0f);

            var spr = IconFactory.GenerateIconSprite(tmp.transform, 256, false, true, 0.82f);

            // A null sprite leaves Icon unset, so RenderIcons waits and tries again.
            if (spr == null) return;

            spr.name = "wm_Icon_" + s.Key;
            spr.hideFlags = HideFlags.HideAndDontSave;
            if (spr.texture != null) spr.texture.hideFlags = HideFlags.HideAndDontSave;

            // Setting Icon ends RenderIcons' retry loop for this mixer, even if the lines after it
            // throw.
            s.Icon = spr;

            // Point the definition at the picture so the menu shows it.
            var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(s.Id);
            if (def != null) def.Icon = spr;

            // And anything that already built a button over it.
            try { S1API.Shops.ShopManager.RefreshItemIcon(s.Id); } catch { }
        }
        catch (System.Exception e)
        {
            // A failure before Icon is set leaves it null, so the mixer is retried.
            ModEntry.Log?.Warning($"Picture for {s.Name}: {e.Message}");
        }
        finally
        {
            if (tmp != null) Object.Destroy(tmp);
        }
    }
}
