/*
 * Gives each mix its own colour by hooking the methods that build each product type's appearance:
 * the prefix swaps in colours derived from the recipe chain, and the postfix puts the original
 * settings back. The materials are therefore built from the new colours while the stored settings
 * end unchanged. Recipe links come from the save's recipe list while it loads, from the mix-finish
 * and recipe-creation calls, and, failing those, from the mix operation in progress. CoreOf walks
 * those links to a colour through Palette and caches it in Memo, which is dropped whenever links
 * or the known mixes change. Update retries the base pass, redraws base pictures and recolours
 * late-linked mixes; Unloaded undoes pictures and clears all state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using S1API.Shops;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;

namespace WeekendMarketMod
{
    // gives every mix a colour of its own, worked out from the product it
    // was made from and the mixer put in, following the recipe as far back
    // as it goes. the game's own products are coloured from their mixer
    // alone, and their shop pictures are drawn again to match.
    internal static class Recolor
    {
        /// <summary>
        /// master switch. every hook and Update return early while it is false, so nothing is
        /// recoloured or learnt.
        /// </summary>
        public static bool On;

        /// <summary>
        /// mix id to the parent product and mixer it was made from, one entry per output id. links
        /// made from a recipe are marked Firm and are never replaced; links guessed by Note can be.
        /// </summary>
        static readonly Dictionary<string, Link> Links = new Dictionary<string, Link>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// filled by FinishPre, keyed by the new mix's id, before the game first builds that mix,
        /// so Note can link it on that first build. entries are not removed after use.
        /// </summary>
        static readonly Dictionary<string, (string parent, string mixer)> Pending = new Dictionary<string, (string parent, string mixer)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// every id built as a mix this session. the first add drops Memo, because it changes
        /// IsBase for that id and for anything made from it.
        /// </summary>
        static readonly HashSet<string> Created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // mixes in the save already.
        static readonly HashSet<string> Saved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// true only while BaseColours rebuilds the game's own products. Note then does nothing,
        /// and CoreOf gives the id its root colour at the top level.
        /// </summary>
        static bool _baseCall;
        /// <summary>
        /// a link changed for a mix that was already built. Update calls Refresh once _nextDirty
        /// has passed, and each further change pushes that half a second later.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// set once BaseColours has found any products at all, even if none were recoloured. it
        /// blocks later base passes until Unloaded.
        /// </summary>
        static bool _baseDone;
        static bool _baseIconsDone;
        /// <summary>
        /// true between the LoadProducts prefix and postfix. Note makes no guess from the current
        /// mix while it is set, and Update holds off refreshing.
        /// </summary>
        static bool _loadingProducts;
        /// <summary>
        /// ids recoloured as the game's own products; BaseIcons redraws these, and DevReport labels
        /// them.
        /// </summary>
        static readonly HashSet<string> BaseIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// colour per id for CoreOf. cleared whenever Links, Created, Saved or Pending change,
        /// since any of those can change the result for every product downstream.
        /// </summary>
        static readonly Dictionary<string, ColorRgb> Memo = new Dictionary<string, ColorRgb>(StringComparer.OrdinalIgnoreCase);
        // the colour each product was last built with, so only the ones
        // that come out different get rebuilt.
        static readonly Dictionary<string, string> Applied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// the icon each base product had before its first redraw, put back by Unloaded.
        /// </summary>
        static readonly Dictionary<string, Sprite> OrigIcons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// icon manager entries removed for base products, added back by Unloaded.
        /// </summary>
        static readonly List<ProductIconManager.ProductIcon> TakenIcons = new List<ProductIconManager.ProductIcon>();
        /// <summary>
        /// Update tries the base pass at most 60 times, about once a second. an exception sets it
        /// to 99, which stops further tries at once.
        /// </summary>
        static int _baseTries;
        static float _nextBase;
        static float _nextDirty;

        /// <summary>
        /// counts ids built with a swapped colour, base products and mixes alike.
        /// </summary>
        public static int Coloured { get { return Applied.Count; } }

        /// <summary>
        /// each hook is attempted on its own. a missing method only logs a warning, and the
        /// remaining hooks still go in.
        /// </summary>
        public static void Patch(Harmony h)
        {
            Hook(h, typeof(WeedDefinition), "ApplyAppearanceSettings", "WeedPre", "WeedPost");
            Hook(h, typeof(MethDefinition), "ApplyAppearanceSettings", "MethPre", "MethPost");
            Hook(h, typeof(CocaineDefinition), "ApplyAppearanceSettings", "CokePre", "CokePost");
            Hook(h, typeof(ShroomDefinition), "GenerateMaterials", "ShroomPre", "ShroomPost");

            // the products that already exist when a save loads.
            Hook(h, typeof(Il2CppScheduleOne.Persistence.Loaders.ProductManagerLoader),
                "LoadProducts", "LoadProductsPre", "LoadProductsPost");
            // the Start postfix gives BaseColours its first chance as soon as the manager exists.
            // if the product lists are still empty then, Update keeps retrying.
            Hook(h, typeof(ProductManager), "Start", null, "ManagerStartPost");

            // the hooked methods' arguments are read by position in FinishPre and RecipePost, so
            // those parameter names must stay as they are.
            HookByPrefix(h, typeof(ProductManager), "RpcLogic___CreateMixRecipe_", null, "RecipePost");
            HookByPrefix(h, typeof(ProductManager), "RpcLogic___FinishAndNameMix_", "FinishPre", null);
        }

        static void Hook(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                var m = AccessTools.Method(t, method);
                if (m == null)
                {
                    ModEntry.Log?.Warning($"Product colours: {t.Name}.{method} wasn't found.");
                    return;
                }
                h.Patch(m,
                    pre != null ? new HarmonyMethod(typeof(Recolor), pre) : null,
                    post != null ? new HarmonyMethod(typeof(Recolor), post) : null);
            }
            catch (Exception e)
            {
                ModEntry.Log?.Warning($"Product colours: couldn't hook {t.Name}.{method} ({e.Message}).");
            }
        }

        // by the start of the name rather than the exact name, so it doesn't
        // matter what suffix the generated wrapper was given.
        static void HookByPrefix(Harmony h, Type t, string namePrefix, string pre, string post)
        {
            try
            {
                var all = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                foreach (var m in all)
                {
                    if (!m.Name.StartsWith(namePrefix, StringComparison.Ordinal)) continue;
                    h.Patch(m,
                        pre != null ? new HarmonyMethod(typeof(Recolor), pre) : null,
                        post != null ? new HarmonyMethod(typeof(Recolor), post) : null);
                    // only the first method whose name matches is patched.
                    return;
                }
                ModEntry.Log?.Warning($"Product colours: {t.Name}.{namePrefix}* wasn't found.");
            }
            catch (Exception e)
            {
                ModEntry.Log?.Warning($"Product colours: couldn't hook {t.Name}.{namePrefix} ({e.Message}).");
            }
        }

        /// <summary>
        /// empty ids, and every id while On is false, are not eligible.
        /// </summary>
        static bool Eligible(string id)
        {
            // ids from other mods have a colon in them; those are left to
            // whoever made them.
            return On && !string.IsNullOrEmpty(id) && id.IndexOf(':') < 0;
        }

        // is this product built from a product that is coloured by somebody
        // else? follows the recipe as far as it goes, because a product may be
        // made from one of our own products, and that has to be noticed too.
        static bool FromModded(string id)
        {
            // 40 steps caps the walk if parents form a loop. for example, with A made from B and B
            // made from "x:y", the walk gives true on its second step. an id with no link, or a
            // link to itself, ends the walk with false.
            for (int i = 0; i < 40 && !string.IsNullOrEmpty(id); i++)
            {
                if (id.IndexOf(':') >= 0) return true;
                Link l;
                if (!Links.TryGetValue(id, out l) || l == null) return false;
                if (string.Equals(l.Parent, id, StringComparison.OrdinalIgnoreCase)) return false;
                id = l.Parent;
            }
            return false;
        }

        // a mix being built: its parent and mixer come from the pending
        // finish call, or else from the mix the game is working on now.
        static void Note(string id)
        {
            // Note is reached only through the appearance prefixes, so it runs each time a
            // product's appearance is built.
            if (_baseCall) return; // the game's own products
            if (Created.Add(id)) Memo.Clear();
            // an existing link, firm or guessed, is left as it is here.
            if (Links.ContainsKey(id)) return;

            (string parent, string mixer) pend;
            if (Pending.TryGetValue(id, out pend))
            {
                // Firm stays false, so a recipe arriving later can replace this link.
                Links[id] = new Link { Parent = pend.parent, Mixer = pend.mixer };
                Memo.Clear();
                return;
            }

            if (_loadingProducts) return;   // while the save is being read
            try
            {
                // fallback: treat the product in the current mix operation as the parent and its
                // ingredient as the mixer. when the operation's product is the id being built, no
                // link is made, because a product can't be its own parent.
                var op = NetworkSingleton<ProductManager>.Instance?.CurrentMixOperation;
                if (op != null
                    && !string.IsNullOrEmpty(op.ProductID)
                    && !string.Equals(op.ProductID, id, StringComparison.OrdinalIgnoreCase))
                {
                    Links[id] = new Link { Parent = op.ProductID, Mixer = op.IngredientID };
                    Memo.Clear();
                }
            }
            catch { }
            // nothing at all: it keeps the colour it was made with.
        }

        // a product the game itself made, with no mix recorded for it.
        static bool IsBase(string id)
        {
            // an id in Pending counts as a mix, because the finish call has already named it even
            // before its first build.
            return !Created.Contains(id) && !Saved.Contains(id) && !Pending.ContainsKey(id);
        }

        /// <summary>
        /// recursive. for mix M made from base product P with mixer X, it gives Mixed(Root(P),
        /// Tint(X), M); a mix of M with Y would mix that result again with Tint(Y). each result is
        /// kept in Memo.
        /// </summary>
        static ColorRgb CoreOf(string id, int depth = 0)
        {
            ColorRgb c;
            if (Memo.TryGetValue(id, out c)) return c;

            // depth above 40 ends very long chains with a root colour. during the base pass, the
            // product being built is treated as a root even if a link exists for it.
            if (depth > 40 || (_baseCall && depth == 0) || IsBase(id))
            {
                c = Palette.Root(id);
                Memo[id] = c;
                return c;
            }
            Link l;
            if (!Links.TryGetValue(id, out l) || l == null || string.IsNullOrEmpty(l.Parent)
                || string.Equals(l.Parent, id, StringComparison.OrdinalIgnoreCase))
            {
                c = Palette.Root(id); // no recipe known, or its own parent
                Memo[id] = c;
                return c;
            }
            // a placeholder goes in before recursing. in a loop M→N→M the inner call finds M here
            // and stops, instead of recursing until depth 40.
            Memo[id] = Palette.Root(id); // a circular parent reads as the plain thing
            c = Palette.Mixed(CoreOf(l.Parent, depth + 1), Palette.Tint(l.Mixer), id);
            Memo[id] = c;
            return c;
        }

        // ---- weed ---------------------------------------------------------

        static void WeedPre(WeedDefinition __instance)
        {
            // reset first, so that if this prefix fails or returns early, the postfix restores
            // nothing.
            _weedSwap = false;
            try
            {
                if (__instance == null || !Eligible(((BaseItemDefinition)__instance).ID)) return;
                string id = ((BaseItemDefinition)__instance).ID;
                Note(id);

                // a product descended from another mod's product keeps its own colours.
                if (FromModded(id)) return;

                ColorRgb core = CoreOf(id);
                Color32 leaf, stem, bud, hair;
                Palette.Weed(core, id, out leaf, out stem, out bud, out hair);
                // the old settings are kept so WeedPost can put them back after the game has built
                // its materials.
                _weedWas = __instance.appearance;
                __instance.appearance = new WeedAppearanceSettings(leaf, stem, bud, hair);
                _weedSwap = true;
                // the colour string recorded here is what Refresh compares, to skip mixes that
                // would come out the same.
                Applied[id] = core.ToString();
            }
            catch (Exception e) { Warn("weed", e); }
        }

        static void WeedPost(WeedDefinition __instance)
        {
            // acts only if its own prefix swapped the appearance.
            if (!_weedSwap) return;
            _weedSwap = false;
            try { if (__instance != null) __instance.appearance = _weedWas; } catch { }
            _weedWas = null;
        }

        // ---- meth ------------------------------------------------------------

        static void MethPre(MethDefinition __instance)
        {
            _methSwap = false;
            try
            {
                if (__instance == null || !Eligible(((BaseItemDefinition)__instance).ID)) return;
                string id = ((BaseItemDefinition)__instance).ID;
                Note(id);
                if (FromModded(id)) return;

                ColorRgb core = CoreOf(id);
                Color32 crystal, xtal;
                Palette.Meth(core, out crystal, out xtal);
                // the appearance lives in the auto-property's backing field, which is read and
                // written directly.
                _methWas = __instance._AppearanceSettings_k__BackingField;
                __instance._AppearanceSettings_k__BackingField = new MethAppearanceSettings(crystal, xtal);
                _methSwap = true;
                Applied[id] = core.ToString();
            }
            catch (Exception e) { Warn("meth", e); }
        }

        static void MethPost(MethDefinition __instance)
        {
            if (!_methSwap) return;
            _methSwap = false;
            try { if (__instance != null) __instance._AppearanceSettings_k__BackingField = _methWas; } catch { }
            _methWas = null;
        }

        // ---- cocaine -----------------------------------------------------------

        static void CokePre(CocaineDefinition __instance)
        {
            // same swap-and-restore pattern as weed and meth, for cocaine.
            _cokeSwap = false;
            try
            {
                if (__instance == null || !Eligible(((BaseItemDefinition)__instance).ID)) return;
                string id = ((BaseItemDefinition)__instance).ID;
                Note(id);
                if (FromModded(id)) return;

                ColorRgb core = CoreOf(id);
                Color32 rock, pow;
                Palette.Cocaine(core, out rock, out pow);
                _cokeWas = __instance._AppearanceSettings_k__BackingField;
                __instance._AppearanceSettings_k__BackingField = new CocaineAppearanceSettings(rock, pow);
                _cokeSwap = true;
                Applied[id] = core.ToString();
            }
            catch (Exception e) { Warn("cocaine", e); }
        }

        static void CokePost(CocaineDefinition __instance)
        {
            if (!_cokeSwap) return;
            _cokeSwap = false;
            try { if (__instance != null) __instance._AppearanceSettings_k__BackingField = _cokeWas; } catch { }
            _cokeWas = null;
        }

        // ---- shrooms --------------------------------------------------------

        static void ShroomPre(ShroomDefinition __instance)
        {
            // same pattern again. the palette takes the id here as well, and also decides whether
            // the shroom glows.
            _shroomSwap = false;
            try
            {
                if (__instance == null || !Eligible(((BaseItemDefinition)__instance).ID)) return;
                string id = ((BaseItemDefinition)__instance).ID;
                Note(id);
                if (FromModded(id)) return;

                ColorRgb core = CoreOf(id);
                Color32 fun, bulb;
                bool glow;
                Color32 bioGlow;
                Palette.Shroom(core, id, out fun, out bulb, out glow, out bioGlow);
                _shroomWas = __instance._AppearanceSettings_k__BackingField;
                __instance._AppearanceSettings_k__BackingField =
                    new ShroomAppearanceSettings(fun, bulb, glow, bioGlow);
                _shroomSwap = true;
                Applied[id] = core.ToString();
            }
            catch (Exception e) { Warn("shrooms", e); }
        }

        static void ShroomPost(ShroomDefinition __instance)
        {
            if (!_shroomSwap) return;
            _shroomSwap = false;
            try { if (__instance != null) __instance._AppearanceSettings_k__BackingField = _shroomWas; } catch { }
            _shroomWas = null;
        }

        // ---- products already in the save -------------------------------------------

        // the products the save is being read from. whatever sits in the
        // created lists is a mix, and the recipes say what each was made of.
        static void LoadProductsPre(ProductManagerData productData)
        {
            // does nothing when switched off or when there is no data.
            if (!On || productData == null) return;
            _loadingProducts = true;
            try
            {
                // every id in the save's created lists is recorded as a mix, so IsBase is false
                // for it.
                AddSaved(productData.CreatedWeed);
                AddSaved(productData.CreatedMeth);
                AddSaved(productData.CreatedCocaine);
                AddSaved(productData.CreatedShrooms);

                int links = 0;
                var recipes = productData.MixRecipes;
                if (recipes != null)
                    for (int i = 0; i < recipes.Length; i++)
                    {
                        MixRecipeData r = recipes[i];
                        // recipe links go in as firm. the count covers only links that were new or
                        // changed, since AddLink returns false for an existing firm one.
                        if (r != null && AddLink(r.Output, r.Product, r.Mixer, true)) links++;
                    }

                ModEntry.Log?.Msg($"Product colours: {Saved.Count} mixes and {links} recipes in this save.");
            }
            catch (Exception e) { Warn("reading the save's products", e); }

            try
            {
                // runs while the save is still loading.
                BaseColours(); // goes in with the load, so the shop in
                               // this very save is already new.
                BaseIcons();
            }
            catch (Exception e) { Warn("base products", e); }
        }

        static void LoadProductsPost()
        {
            // the save has been read; Note may guess from the current mix again, and Update may
            // refresh.
            _loadingProducts = false;
        }

        static void AddSaved<T>(Il2CppReferenceArray<T> arr) where T : ProductData
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
            {
                T d = arr[i];
                if (d != null && !string.IsNullOrEmpty(d.ID)) Saved.Add(d.ID);
            }
            // Saved changed, which changes IsBase, so cached colours are dropped.
            Memo.Clear();
        }

        // ---- the game's own products ----------------------------------------

        static void ManagerStartPost()
        {
            if (!On) return;
            try { BaseColours(); }
            catch (Exception e) { Warn("base products", e); }
        }

        /// <summary>
        /// the mix's parent is __0, its mixer __1, and its new id __3. a later call for the same
        /// new id replaces the earlier entry.
        /// </summary>
        static void FinishPre(string __0, string __1, string __3)
        {
            if (!On || string.IsNullOrEmpty(__3) || string.IsNullOrEmpty(__0)) return;
            Pending[__3] = (__0, __1);
            Memo.Clear();
        }

        static void RecipePost(string __1, string __2, string __3)
        {
            if (!On) return;
            // output __3, made from product __1 with mixer __2, recorded as a firm recipe link.
            try { AddLink(__3, __1, __2, true); } catch { }
        }

        /// <summary>
        /// each shown caller passes firm as true; the links Note makes are the only non-firm ones.
        /// returns false for empty ids or an existing firm link, and true otherwise.
        /// </summary>
        static bool AddLink(string output, string parent, string mixer, bool firm)
        {
            if (string.IsNullOrEmpty(output) || string.IsNullOrEmpty(parent)) return false;
            Link l;
            if (Links.TryGetValue(output, out l))
            {
                if (l.Firm) return false; // already known from a recipe
                bool changed = !string.Equals(l.Parent, parent, StringComparison.OrdinalIgnoreCase)
                            || !string.Equals(l.Mixer, mixer, StringComparison.OrdinalIgnoreCase);
                l.Parent = parent;
                l.Mixer = mixer;
                l.Firm = firm;
                // only a real change drops Memo and schedules a refresh, half a second from now.
                if (changed) { Memo.Clear(); _dirty = true; _nextDirty = Time.unscaledTime + 0.5f; }
                return true;
            }
            Links[output] = new Link { Parent = parent, Mixer = mixer, Firm = firm };
            Memo.Clear();
            // an already-built mix needs recolouring. a mix not yet built picks the link up on its
            // first build anyway.
            if (Created.Contains(output)) { _dirty = true; _nextDirty = Time.unscaledTime + 0.5f; }
            return true;
        }

        /// <summary>
        /// each product is rebuilt through its hooked method, so the prefixes do the recolouring
        /// while _baseCall is set.
        /// </summary>
        static void BaseColours()
        {
            if (!On || _baseDone) return;
            ProductManager pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null) return; // the game has not brought it up yet

            // de-duplicates by native pointer, since one definition can sit in several of these
            // lists.
            var seen = new HashSet<IntPtr>();
            var list = new List<ProductDefinition>();
            try { AddList(pm.DefaultKnownProducts, seen, list); } catch { }
            try { AddList(pm.AllProducts, seen, list); } catch { }
            try
            {
                AddOne(pm.DefaultWeed, seen, list);
                AddOne(pm.DefaultMeth, seen, list);
                AddOne(pm.DefaultCocaine, seen, list);
                AddOne(pm.DefaultShroom, seen, list);
            }
            catch { }
            // nothing found yet: _baseDone stays false so Update retries.
            if (list.Count == 0) return;

            int n = 0;

            _baseCall = true;
            try
            {
                foreach (var d in list)
                {
                    string id = ((BaseItemDefinition)d).ID;
                    // mixes are skipped here and coloured from their recipe when built.
                    if (!Eligible(id) || Created.Contains(id) || Saved.Contains(id)) continue;
                    BaseIds.Add(id);
                    // drops any colour cached for it before it was known to be a base product.
                    Memo.Remove(id);
                    if (Rebuild(d)) n++;
                }
            }
            finally
            {
                _baseCall = false;
                // mixes cached during this pass used their parents' plain colours, so the cache is
                // dropped.
                Memo.Clear(); // mixes in it used the plain colour while this ran
            }
            // set even if no product was recoloured, so the pass runs once per load.
            _baseDone = true;
            ModEntry.Log?.Msg($"Product colours: {n} of the game's own products recoloured.");
        }

        static bool Rebuild(ProductDefinition d)
        {
            // tries each product type in turn; a type that is none of the four is not rebuilt and
            // returns false.
            var w = ((Il2CppObjectBase)d).TryCast<WeedDefinition>();
            if (w != null) { w.ApplyAppearanceSettings(); return true; }
            var m = ((Il2CppObjectBase)d).TryCast<MethDefinition>();
            if (m != null) { m.ApplyAppearanceSettings(); return true; }
            var c = ((Il2CppObjectBase)d).TryCast<CocaineDefinition>();
            if (c != null) { c.ApplyAppearanceSettings(); return true; }
            var s = ((Il2CppObjectBase)d).TryCast<ShroomDefinition>();
            if (s != null) { s.GenerateMaterials(); return true; }
            return false;
        }

        // each of the game's own products gets its picture drawn again from
        // its new colour. the old pictures are kept so they can be put back.
        static void BaseIcons()
        {
            if (!On || _baseIconsDone || !_baseDone || BaseIds.Count == 0) return;
            ProductIconManager pim = null;
            try { pim = Singleton<ProductIconManager>.Instance; } catch { }
            if (pim == null) return;

            int n = 0;
            foreach (var id in BaseIds)
            {
                if (NewIcons(pim, id, true)) n++;
            }

            // marked done even when some pictures could not be made.
            _baseIconsDone = true;
            ModEntry.Log?.Msg($"Product colours: new pictures for {n} of the game's own products.");
        }

        // a product's picture, made from what it is now coloured as, and
        // the game's own ones for it taken away so the shop cannot draw
        // the old one instead. if no new picture comes out, the old ones
        // go back.
        static bool NewIcons(ProductIconManager pim, string id, bool keepOld)
        {
            // entries removed from the icon manager, kept so they can be added back if making the
            // picture fails.
            var taken = new List<ProductIconManager.ProductIcon>();
            ProductDefinition def = null;
            try
            {
                def = Registry.GetItem<ProductDefinition>(id);
                if (def == null) return false;

                var icons = pim.icons;
                // walks backwards so that RemoveAt doesn't shift entries not yet checked.
                for (int i = icons != null ? icons.Count - 1 : -1; i >= 0; i--)
                {
                    var ic = icons[i];
                    if (ic == null || !string.Equals(ic.ProductID, id, StringComparison.OrdinalIgnoreCase)) continue;
                    taken.Add(ic);
                    icons.RemoveAt(i);
                }

                Sprite picture = null;
                try { picture = pim.GenerateRuntimeIcons(id); }
                catch (Exception e) { Warn("pictures for " + id + " (kept the old ones)", e); }
                // no picture: the removed entries go back, and the product keeps its old icon.
                if (picture == null) { PutBack(pim, taken); return false; }

                // only base products keep what was removed. for mixes redrawn by Refresh, the
                // removed entries are dropped.
                if (keepOld)
                {
                    foreach (var t in taken) TakenIcons.Add(t); // put back on unload
                    // only the first original is kept, so redrawing again can't overwrite it with
                    // one of ours.
                    if (!OrigIcons.ContainsKey(id)) OrigIcons[id] = ((BaseItemDefinition)def).Icon;
                }

                ((BaseItemDefinition)def).Icon = picture;
                try { ShopManager.RefreshItemIcon(id); } catch { }
                return true;
            }
            catch (Exception e)
            {
                // any failure after removal puts the entries back before warning.
                PutBack(pim, taken);
                Warn("pictures for " + id, e);
                return false;
            }
        }

        static void PutBack(ProductIconManager pim, List<ProductIconManager.ProductIcon> removed)
        {
            try
            {
                var icons = pim.icons;
                if (icons == null) return;
                // skips entries already present, so nothing is added twice.
                foreach (var ic in removed) if (ic != null && !icons.Contains(ic)) icons.Add(ic);
            }
            catch { }
        }

        // ---- live update ---------------------------------------------

        public static void Update(bool inGame)
        {
            // meant to be called on every frame: the base pass, then base pictures, then
            // recolouring late-linked mixes.
            if (!On) return;

            if (!_baseDone && Time.unscaledTime >= _nextBase && _baseTries < 60)
            {
                _nextBase = Time.unscaledTime + 1f;
                _baseTries++;
                try { BaseColours(); }
                catch (Exception e) { Warn("base products", e); _baseTries = 99; }
            }

            // pictures are drawn only in game. an exception marks them done, so the attempt isn't
            // repeated every frame.
            if (inGame && _baseDone && !_baseIconsDone)
            {
                try { BaseIcons(); }
                catch { _baseIconsDone = true; }
            }

            // the refresh waits until loading has finished and the half-second delay has passed.
            if (!inGame || !_dirty || _loadingProducts || Time.unscaledTime < _nextDirty) return;
            _dirty = false;
            try { Refresh(); }
            catch (Exception e) { Warn("updating colours", e); }
        }

        // mixes whose recipe was learnt after they were built are coloured
        // again, but only when what they come out as has changed.
        static void Refresh()
        {
            ProductManager pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null) return;
            ProductIconManager pim = null;
            try { pim = Singleton<ProductIconManager>.Instance; } catch { }
            // drops cached colours so each mix is worked out from the links as they are now.
            Memo.Clear();

            int n = 0;
            var list = pm.AllProducts;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var d = list[i];
                if (d == null) continue;
                string id = ((BaseItemDefinition)d).ID;
                // only mixes built this session, and not ones descended from another mod's
                // product.
                if (!Eligible(id) || !Created.Contains(id) || FromModded(id)) continue;

                string want = CoreOf(id).ToString();
                string have;
                if (Applied.TryGetValue(id, out have) && have == want) continue; // already like this

                // rebuilding goes through the hooked methods, whose prefixes update Applied with
                // the new colour.
                if (!InPlace(d)) continue;
                n++;
                // keepOld is false, so for mixes the old entries are not saved for Unloaded.
                if (pim != null) NewIcons(pim, id, false);
            }
            if (n > 0) ModEntry.Log?.Msg($"Product colours: {n} mix(es) updated from their recipes.");
        }

        // builds the appearance again, then writes the new colours into the
        // materials the product already had, so everything holding them
        // changes colour too.
        static bool InPlace(ProductDefinition d)
        {
            // handles weed, meth, cocaine and shrooms; other definitions return false and are not
            // counted by Refresh.
            var w = ((Il2CppObjectBase)d).TryCast<WeedDefinition>();
            if (w != null)
            {
                // the materials are captured before the rebuild replaces them.
                var a = w.MainMat; var b = w.SecondaryMat; var f = w.LeafMat; var e = w.StemMat;
                w.ApplyAppearanceSettings();
                w.MainMat = Keep(a, w.MainMat); w.SecondaryMat = Keep(b, w.SecondaryMat);
                w.LeafMat = Keep(f, w.LeafMat); w.StemMat = Keep(e, w.StemMat);
                return true;
            }
            var m = ((Il2CppObjectBase)d).TryCast<MethDefinition>();
            if (m != null)
            {
                var a = m.CrystalMaterial;
                m.ApplyAppearanceSettings();
                m.CrystalMaterial = Keep(a, m.CrystalMaterial);
                return true;
            }
            var c = ((Il2CppObjectBase)d).TryCast<CocaineDefinition>();
            if (c != null)
            {
                var a = c.RockMaterial;
                c.ApplyAppearanceSettings();
                c.RockMaterial = Keep(a, c.RockMaterial);
                return true;
            }
            var s = ((Il2CppObjectBase)d).TryCast<ShroomDefinition>();
            if (s != null)
            {
                var a = s._ShroomMaterial_k__BackingField;
                var b = s._BulkMaterial_k__BackingField;
                s.GenerateMaterials();
                s._ShroomMaterial_k__BackingField = Keep(a, s._ShroomMaterial_k__BackingField);
                s._BulkMaterial_k__BackingField = Keep(b, s._BulkMaterial_k__BackingField);
                return true;
            }
            return false;
        }

        /// <summary>
        /// only colours under these property names are copied; any other property on the old
        /// material keeps its value.
        /// </summary>
        static readonly string[] ColourProps =
        {
            "_Color", "_BaseColor", "_CapInnerColor", "_CapOuterColor",
            "_StemLowerColor", "_StemUpperColor", "_UnderColor", "_SpotsColor",
            "_PrimaryColor", "_SecondaryColor"
        };

        // the material the item already holds takes the colour instead of
        // being replaced, and the newly made one is destroyed.
        static Material Keep(Material old, Material now)
        {
            // if either material is missing, or both are the same object, whichever exists is
            // returned without copying.
            if (old == null || now == null || old.Pointer == now.Pointer) return now ?? old;
            try
            {
                foreach (var p in ColourProps)
                {
                    // copied only when both materials have the property.
                    if (now.HasProperty(p) && old.HasProperty(p)) old.SetColor(p, now.GetColor(p));
                }
                // the new material is destroyed once its colours have been copied across.
                UnityEngine.Object.Destroy(now);
                return old;
            }
            catch { return now; }
        }

        // puts the pictures of the game's own products back the way the
        // game made them and forgets everything learnt.
        public static void Unloaded()
        {
            // restores removed icon entries and original icons, each step guarded so that one
            // failure doesn't stop the rest.
            try
            {
                ProductIconManager pim = null;
                try { pim = Singleton<ProductIconManager>.Instance; } catch { }
                if (pim != null && pim.icons != null)
                {
                    foreach (var t in TakenIcons)
                        if (t != null && !pim.icons.Contains(t)) pim.icons.Add(t);
                }

                foreach (var kv in OrigIcons)
                {
                    try
                    {
                        var def = Registry.GetItem<ProductDefinition>(kv.Key);
                        if (def != null && kv.Value != null) ((BaseItemDefinition)def).Icon = kv.Value;
                    }
                    catch { }
                }
            }
            catch { }
            // cleared even if restoring failed, so the next save starts fresh.
            TakenIcons.Clear();
            OrigIcons.Clear();

            Links.Clear();
            Pending.Clear();
            Created.Clear();
            Saved.Clear();
            BaseIds.Clear();
            Memo.Clear();
            Applied.Clear();
            _loadingProducts = _dirty = _baseIconsDone = _baseDone = false;
            // resetting the tries lets the base pass run again for the next save.
            _baseTries = 0;
        }

        // ---- dev console ------------------------------------------------------

        public static void DevReport()
        {
            // clears Memo so the colours reported are worked out from the current links.
            ProductManager pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null) { ModEntry.Log?.Msg("Dev colours: no product manager."); return; }
            Memo.Clear();
            var list = pm.AllProducts;
            ModEntry.Log?.Msg($"Dev colours: {(list != null ? list.Count : 0)} products, {Links.Count} links, {Created.Count} mixes, {BaseIds.Count} base.");
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var d = list[i];
                if (d == null) continue;
                string id = ((BaseItemDefinition)d).ID;
                string kind = d.TryCast<WeedDefinition>() != null ? "weed"
                    : d.TryCast<MethDefinition>() != null ? "meth"
                    : d.TryCast<CocaineDefinition>() != null ? "cocaine"
                    : d.TryCast<ShroomDefinition>() != null ? "shroom" : "other";
                string link = "-";
                Link l;
                // a link shown as not in a recipe yet is one Note guessed.
                if (Links.TryGetValue(id, out l)) link = l.Parent + " + " + l.Mixer + (l.Firm ? "" : " (not in a recipe yet)");
                string want = Eligible(id) ? CoreOf(id).ToString() : "left alone";
                string have;
                string built = Applied.TryGetValue(id, out have) ? have : "not built";
                // "?" marks a product that is neither base nor a mix made this session.
                ModEntry.Log?.Msg($"  {((BaseItemDefinition)d).Name} [{id}] {kind} {(BaseIds.Contains(id) ? "base" : Created.Contains(id) ? "mix" : "?")}: {want} (built {built}) from {link}");
            }
        }

        /// <summary>
        /// one recipe step: what a mix was made from.
        /// </summary>
        sealed class Link
        {
            public string Parent;
            public string Mixer;
            /// <summary>
            /// true when the link came from a recipe. AddLink won't replace a firm link; it will
            /// replace a guessed one.
            /// </summary>
            public bool Firm;
        }

        // ------------------------------------------------------------------

        static float _nextWarn;
        // the appearance each prefix swapped out, put back by its postfix.
        static WeedAppearanceSettings _weedWas;
        /// <summary>
        /// true only while a weed appearance is swapped out, so WeedPost restores only after its
        /// own prefix swapped.
        /// </summary>
        static bool _weedSwap;
        static MethAppearanceSettings _methWas;
        static bool _methSwap;
        static CocaineAppearanceSettings _cokeWas;
        static bool _cokeSwap;
        static ShroomAppearanceSettings _shroomWas;
        static bool _shroomSwap;

        /// <summary>
        /// at most one warning every five seconds; warnings in between are dropped.
        /// </summary>
        static void Warn(string what, Exception ex)
        {
            if (Time.unscaledTime < _nextWarn) return;
            _nextWarn = Time.unscaledTime + 5f;
            ModEntry.Log?.Warning("Product colours (" + what + "): " + ex.Message);
        }

        static void AddList(Il2CppSystem.Collections.Generic.List<ProductDefinition> l, HashSet<IntPtr> seen, List<ProductDefinition> outList)
        {
            // adds each definition of the game's list through AddOne, skipping nulls.
            for (int i = 0; l != null && i < l.Count; i++) AddOne(l[i], seen, outList);
        }

        static void AddOne(ProductDefinition d, HashSet<IntPtr> seen, List<ProductDefinition> outList)
        {
            if (d == null) return;
            // a definition whose pointer was already seen is not added again.
            if (seen.Add(((Il2CppObjectBase)d).Pointer)) outList.Add(d);
        }
    }
}
