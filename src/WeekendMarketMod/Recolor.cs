// Product colours worked out from how each product was mixed.
// Any hook the game doesn't have is skipped rather than breaking the mod,
// and the game's own appearance settings are put back once its materials
// have been built.

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace WeekendMarketMod
{
    /// <summary>
    /// All state here is static and shared by the Harmony hooks. Save loading and the mix RPCs
    /// record each mix's parent and ingredient. The appearance prefixes read those links through
    /// CoreOf and swap in colours while the game builds materials. Update later rebuilds mixes
    /// whose links changed. Unloaded clears every collection and most flags so the next save starts
    /// from nothing.
    /// </summary>
    public static class Recolor
    {
        /// <summary>
        /// While false, Eligible rejects every id, so no prefix recolours anything. Update, the
        /// save-load prefix, the recipe hooks and ManagerStartPost return at once.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Counts ids rather than builds, because Applied is keyed by product id: rebuilding the
        /// same product several times still counts it once.
        /// </summary>
        public static int Coloured { get { return Applied.Count; } }

        /// <summary>
        /// Maps an output product id to the product it was mixed from and the ingredient used.
        /// AddLink fills it from save recipes and RecipePost. Note fills it from Pending or from
        /// the mix in progress. Lookups ignore case.
        /// </summary>
        public static readonly Dictionary<string, Link> Links
            = new Dictionary<string, Link>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by FinishPre when a mix is named, which can come before the new product's
        /// definition is built. Note turns the entry into a Link the first time a prefix sees that
        /// id.
        /// </summary>
        public static readonly Dictionary<string, (string ParentId, string IngredientId)> Pending
            = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids a prefix has seen outside BaseColours. Membership makes IsBase false, and each
        /// first-time addition clears Memo.
        /// </summary>
        public static readonly HashSet<string> Created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids listed in the save's created-product arrays. They count as mixes, not base products,
        /// even before any prefix has built them.
        /// </summary>
        public static readonly HashSet<string> Saved   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache for CoreOf. It is cleared whenever a link or the created, saved or pending sets
        /// change, because a change anywhere up a chain alters the colours of every product below
        /// it.
        /// </summary>
        public static readonly Dictionary<string, ColorRgb> Memo
            = new Dictionary<string, ColorRgb>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the text of the ColorRgb last written for each id by a prefix. Refresh compares it with
        /// a fresh CoreOf result to skip products whose colours would not change.
        /// </summary>
        public static readonly Dictionary<string, string> Applied
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each hook is attempted on its own, so a missing or renamed game method only logs a
        /// warning and the rest still patch. The appearance hooks pair a prefix that swaps settings
        /// with a postfix that restores them.
        /// </summary>
        public static void Patch(Harmony h)
        {
            Hook(h, typeof(WeedDefinition),    "ApplyAppearanceSettings", "WeedPre",   "WeedPost");
            Hook(h, typeof(MethDefinition),    "ApplyAppearanceSettings", "MethPre",   "MethPost");
            Hook(h, typeof(CocaineDefinition), "ApplyAppearanceSettings", "CokePre",   "CokePost");
            Hook(h, typeof(ShroomDefinition),  "GenerateMaterials",       "ShroomPre", "ShroomPost");
            // The prefix reads the save and raises _loadingProducts; the postfix lowers it again
            // once the game has finished loading products.
            Hook(h, typeof(ProductManagerLoader), "LoadProducts",         "LoadProductsPre", "LoadProductsPost");
            Hook(h, typeof(ProductManager),    "Start",                   null,      "ManagerStartPost");
            // The recipe postfix records firm links, while the naming prefix only records a
            // pending parent for a product that may not exist yet.
            HookByPrefix(h, typeof(ProductManager), "RpcLogic___CreateMixRecipe_", null,      "RecipePost");
            HookByPrefix(h, typeof(ProductManager), "RpcLogic___FinishAndNameMix_", "FinishPre", null);
        }

        /// <summary>
        /// Finds the method by name with AccessTools. The pre and post strings are names of static
        /// methods on Recolor, so they must match methods in this class exactly. Any exception
        /// during lookup or patching is turned into a warning.
        /// </summary>
        public static void Hook(Harmony h, Type t, string method, string pre, string post)
        {
            try
            {
                MethodInfo target = AccessTools.Method(t, method);
                if (target == null) { Wm.Log?.Warning("Product colours: " + t.Name + "." + method + " wasn't found."); return; }
                // A null name yields a null HarmonyMethod, which patches nothing of that kind.
                HarmonyMethod pf = pre  != null ? new HarmonyMethod(typeof(Recolor), pre)  : null;
                HarmonyMethod pt = post != null ? new HarmonyMethod(typeof(Recolor), post) : null;
                h.Patch(target, prefix: pf, postfix: pt);
            }
            catch (Exception ex) { Wm.Log?.Warning("Product colours: couldn't hook " + t.Name + "." + method + " (" + ex.Message + ")."); }
        }

        // For the generated methods with underscores on the end, which don't
        // have a name to ask for.
        public static void HookByPrefix(Harmony h, Type t, string namePrefix, string pre, string post)
        {
            try
            {
                // Only instance methods are searched, public or not. The first one whose name
                // begins with the prefix, compared ordinally, is patched.
                MethodInfo[] ms = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < ms.Length; i++)
                {
                    if (!ms[i].Name.StartsWith(namePrefix, StringComparison.Ordinal)) continue;
                    HarmonyMethod pf = pre  != null ? new HarmonyMethod(typeof(Recolor), pre)  : null;
                    HarmonyMethod pt = post != null ? new HarmonyMethod(typeof(Recolor), post) : null;
                    h.Patch(ms[i], prefix: pf, postfix: pt);
                    // Returning here means at most one method is patched even if several names
                    // share the prefix; the warning below runs only when none matched.
                    return;
                }
                Wm.Log?.Warning("Product colours: " + t.Name + "." + namePrefix + "* wasn't found.");
            }
            catch (Exception ex) { Wm.Log?.Warning("Product colours: couldn't hook " + t.Name + "." + namePrefix + " (" + ex.Message + ")."); }
        }

        // ---- what gets recoloured ----
        public static bool Eligible(string id)
        {
            // Besides the RecolorGuard check, an id needs On set, must be non-empty, and must
            // contain no colon. For example, "abc:def" is left with the game's own colours.
            if (!RecolorGuard.Known(id)) return false;
            return On && !string.IsNullOrEmpty(id) && id.IndexOf(':') < 0;
        }

        /// <summary>
        /// Walks up the parent chain for at most 40 steps and returns true as soon as any id on it,
        /// including the starting one, contains a colon. For X→Y→"a:b" it returns true on the third
        /// step. A missing link, a null link, a self-parent or a chain longer than 40 all give
        /// false.
        /// </summary>
        public static bool FromModded(string id)
        {
            for (int i = 0; i < 40 && !string.IsNullOrEmpty(id); i++)
            {
                if (id.IndexOf(':') >= 0) return true;
                Link l; if (!Links.TryGetValue(id, out l) || l == null) return false;
                if (string.Equals(l.Parent, id, StringComparison.OrdinalIgnoreCase)) return false;
                id = l.Parent;
            }
            return false;
        }

        /// <summary>
        /// Called by every appearance prefix before colours are worked out. Calls made during
        /// BaseColours are ignored, so the game's own products never enter Created. An existing
        /// link is never replaced here; a Pending entry wins over the guess from the live mix.
        /// </summary>
        public static void Note(string id)
        {
            if (_baseCall) return;
            // HashSet.Add returns true only on the first sighting, so Memo is cleared once per new
            // id rather than on every rebuild.
            if (Created.Add(id)) Memo.Clear();
            if (Links.ContainsKey(id)) return;
            (string ParentId, string IngredientId) p;
            // The link made here is not Firm, so a recipe arriving later through AddLink can still
            // replace it.
            if (Pending.TryGetValue(id, out p)) { Links[id] = new Link { Parent = p.ParentId, Mixer = p.IngredientId }; Memo.Clear(); return; }
            // While a save is loading there is no live mix to read, and guessing from one could
            // attach a loaded product to an unrelated parent.
            if (_loadingProducts) return;
            try
            {
                // Falls back to the product currently being mixed as the parent, unless that is
                // the same id. Any exception reading the manager leaves the id without a link, and
                // CoreOf then gives its root colour.
                NewMixOperation op = NetworkSingleton<ProductManager>.Instance?.CurrentMixOperation;
                if (op != null && !string.IsNullOrEmpty(op.ProductID)
                    && !string.Equals(op.ProductID, id, StringComparison.OrdinalIgnoreCase))
                { Links[id] = new Link { Parent = op.ProductID, Mixer = op.IngredientID }; Memo.Clear(); }
            }
            catch { }
        }

        // ---- core colours ----
        public static bool IsBase(string id)
        {
            // True only when the id was never seen as created, saved or pending. Such ids take
            // Palette.Root directly in CoreOf.
            return !Created.Contains(id) && !Saved.Contains(id) && !Pending.ContainsKey(id);
        }

        // The colours this product carries, worked out along its chain of
        // parents and the ingredients mixed into each.
        public static ColorRgb CoreOf(string id, int depth = 0)
        {
            // A cached value is returned even in base mode. BaseColours removes each id's entry
            // first so a mix-style result is not reused there.
            ColorRgb memo;
            if (Memo.TryGetValue(id, out memo)) return memo;
            // Depth 40 caps long chains. In base mode the top-level call always gives the root
            // colour, whatever links exist.
            if (depth > 40 || (_baseCall && depth == 0) || IsBase(id))
            {
                return Memo[id] = Palette.Root(id);
            }
            Link l;
            // A missing, null, parentless or self-parented link also falls back to the root
            // colour.
            if (!Links.TryGetValue(id, out l) || l == null || string.IsNullOrEmpty(l.Parent)
                || string.Equals(l.Parent, id, StringComparison.OrdinalIgnoreCase))
            {
                return Memo[id] = Palette.Root(id);
            }
            // The product's own root colour stands in while its parents are
            // worked out, so a loop in the links ends there.
            Memo[id] = Palette.Root(id);
            // The recursion composes outward. If C came from B with m2 and B from base A with m1,
            // then CoreOf(C) = Mixed(Mixed(Root(A), Tint(m1), B), Tint(m2), C). The final
            // assignment overwrites the placeholder root stored just above.
            return Memo[id] = Palette.Mixed(CoreOf(l.Parent, depth + 1), Palette.Tint(l.Mixer), id);
        }

        // ---- the generators ----
        // The colours are worked out and put in while the game's own
        // ApplyAppearanceSettings (GenerateMaterials for shrooms) runs, so it
        // builds its materials with our colours. The settings come back
        // straight after.

        public static WeedAppearanceSettings _weedWas;
        /// <summary>
        /// True only between a prefix that actually swapped the settings and its postfix. When the
        /// prefix skips or throws, the postfix leaves the game's settings untouched.
        /// </summary>
        public static bool _weedSwap;
        public static void WeedPre(WeedDefinition __instance)
        {
            // Cleared first so an early return or exception below can't leave a stale true from an
            // earlier call.
            _weedSwap = false;
            try
            {
                if (__instance == null || !Eligible(__instance.ID)) return;
                // Note runs before the colon check, so mod-made chains still get their links
                // recorded even though their colours are left alone.
                string id = __instance.ID; Note(id); if (FromModded(id)) return;
                ColorRgb c = CoreOf(id, 0);
                Color32 main, sec, leaf, stem;
                Palette.Weed(c, id, out main, out sec, out leaf, out stem);
                // One saved slot per product kind, so each prefix relies on its own postfix
                // running next for the same call.
                _weedWas = __instance.appearance;
                __instance.appearance = new WeedAppearanceSettings(main, sec, leaf, stem);
                // Applied is updated on every swap, including rebuilds started by Refresh. That is
                // what lets Refresh skip a product the next time.
                _weedSwap = true; Applied[id] = c.ToString();
            }
            catch (Exception ex) { Warn("weed", ex); }
        }
        public static void WeedPost(WeedDefinition __instance)
        {
            // The flag is cleared before restoring, so the restore happens once per swap even if
            // it throws.
            if (!_weedSwap) return; _weedSwap = false;
            try { if (__instance != null) __instance.appearance = _weedWas; } catch { }
            _weedWas = null;
        }

        public static MethAppearanceSettings _methWas;
        public static bool _methSwap;
        public static void MethPre(MethDefinition __instance)
        {
            _methSwap = false;
            try
            {
                if (__instance == null || !Eligible(__instance.ID)) return;
                string id = __instance.ID; Note(id); if (FromModded(id)) return;
                ColorRgb c = CoreOf(id, 0);
                Color32 bright, dark;
                Palette.Meth(c, out bright, out dark);
                // The settings are read and written through the property's backing field; the
                // postfix puts the same object back.
                _methWas = __instance._AppearanceSettings_k__BackingField;
                __instance._AppearanceSettings_k__BackingField = new MethAppearanceSettings(bright, dark);
                _methSwap = true; Applied[id] = c.ToString();
            }
            catch (Exception ex) { Warn("meth", ex); }
        }
        public static void MethPost(MethDefinition __instance)
        {
            if (!_methSwap) return; _methSwap = false;
            try { if (__instance != null) __instance._AppearanceSettings_k__BackingField = _methWas; } catch { }
            _methWas = null;
        }

        public static CocaineAppearanceSettings _cokeWas;
        public static bool _cokeSwap;
        public static void CokePre(CocaineDefinition __instance)
        {
            _cokeSwap = false;
            try
            {
                if (__instance == null || !Eligible(__instance.ID)) return;
                string id = __instance.ID; Note(id); if (FromModded(id)) return;
                ColorRgb c = CoreOf(id, 0);
                Color32 bright, dark;
                Palette.Cocaine(c, out bright, out dark);
                _cokeWas = __instance._AppearanceSettings_k__BackingField;
                __instance._AppearanceSettings_k__BackingField = new CocaineAppearanceSettings(bright, dark);
                _cokeSwap = true; Applied[id] = c.ToString();
            }
            catch (Exception ex) { Warn("cocaine", ex); }
        }
        public static void CokePost(CocaineDefinition __instance)
        {
            if (!_cokeSwap) return; _cokeSwap = false;
            try { if (__instance != null) __instance._AppearanceSettings_k__BackingField = _cokeWas; } catch { }
            _cokeWas = null;
        }

        public static ShroomAppearanceSettings _shroomWas;
        public static bool _shroomSwap;
        public static void ShroomPre(ShroomDefinition __instance)
        {
            _shroomSwap = false;
            try
            {
                if (__instance == null || !Eligible(__instance.ID)) return;
                string id = __instance.ID; Note(id); if (FromModded(id)) return;
                ColorRgb c = CoreOf(id, 0);
                Color32 hood, stem; bool spots; Color32 spotsColor;
                Palette.Shroom(c, id, out hood, out stem, out spots, out spotsColor);
                _shroomWas = __instance._AppearanceSettings_k__BackingField;
                __instance._AppearanceSettings_k__BackingField = new ShroomAppearanceSettings(hood, stem, spots, spotsColor);
                _shroomSwap = true; Applied[id] = c.ToString();
            }
            catch (Exception ex) { Warn("shrooms", ex); }
        }
        public static void ShroomPost(ShroomDefinition __instance)
        {
            if (!_shroomSwap) return; _shroomSwap = false;
            try { if (__instance != null) __instance._AppearanceSettings_k__BackingField = _shroomWas; } catch { }
            _shroomWas = null;
        }

        // ---- both ends of the reads ----
        // Mixes are read out of the save together with their recipes, which
        // give each mix its parent and the ingredient that made it.
        public static bool _loadingProducts;

        /// <summary>
        /// Registers every saved mix in Saved and every recipe as a firm link before the game
        /// builds the products. This way the prefixes see full chains from the first build.
        /// </summary>
        public static void LoadProductsPre(ProductManagerData productData)
        {
            if (!On || productData == null) return;
            _loadingProducts = true;
            try
            {
                AddSaved(productData.CreatedWeed);
                AddSaved(productData.CreatedMeth);
                AddSaved(productData.CreatedCocaine);
                AddSaved(productData.CreatedShrooms);
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MixRecipeData> recipes = productData.MixRecipes;
                int added = 0;
                for (int i = 0; recipes != null && i < recipes.Length; i++)
                {
                    MixRecipeData r = recipes[i]; if (r == null) continue;
                    // AddLink returns false for empty ids and for outputs that already have a firm
                    // link, so only new or changed links are counted.
                    if (AddLink(r.Output, r.Product, r.Mixer, true)) added++;
                }
                Wm.Log?.Msg("Product colours: " + Saved.Count + " mixes and " + added + " recipes in this save.");
            }
            catch (Exception ex) { Warn("reading the save's products", ex); }
            // Kept outside the first try so a failure reading the save still lets the base
            // products be recoloured.
            try { BaseColours(); BaseIcons(); } catch (Exception ex) { Warn("base products", ex); }
        }

        /// <summary>
        /// Lowering the flag re-enables Note's live-mix guess and lets Update run pending
        /// refreshes.
        /// </summary>
        public static void LoadProductsPost() { _loadingProducts = false; }

        /// <summary>
        /// Skips null entries and empty ids. Memo is cleared once per non-null array, since saved
        /// ids change which products IsBase treats as base.
        /// </summary>
        public static void AddSaved<T>(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<T> arr) where T : ProductData
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
            {
                T p = arr[i]; if (p == null || string.IsNullOrEmpty(p.ID)) continue;
                Saved.Add(p.ID);
            }
            Memo.Clear();
        }

        // The game's own products are recoloured once the manager starts.
        public static void ManagerStartPost()
        {
            // BaseColours does nothing once _baseDone is set, so this and the save-load prefix can
            // both call it.
            if (!On) return;
            try { BaseColours(); } catch (Exception ex) { Warn("base products", ex); }
        }

        /// <summary>
        /// Harmony binds __0, __1 and __3 by parameter position. The product named by __3 is
        /// recorded as mixed from __0 with __1.
        /// </summary>
        public static void FinishPre(string __0, string __1, string __3)
        {
            if (!On || string.IsNullOrEmpty(__3) || string.IsNullOrEmpty(__0)) return;
            Pending[__3] = (__0, __1);
            Memo.Clear();
        }

        // Each new recipe's parent and ingredient are written down when it
        // happens, whatever order the mixes are made in.
        public static void RecipePost(string __1, string __2, string __3)
        {
            // Binds __1 as the parent, __2 as the ingredient and __3 as the output; exceptions are
            // swallowed so the game's recipe call is unaffected.
            if (!On) return;
            try { AddLink(__3, __1, __2, true); } catch { }
        }

        /// <summary>
        /// A firm link is never replaced. A non-firm one is overwritten, and a refresh is scheduled
        /// only when the parent or ingredient actually changed. For example, a guessed link
        /// corrected by a recipe at time 10.0 sets _nextDirty to 10.5, so Update refreshes at or
        /// after 10.5 while in game.
        /// </summary>
        public static bool AddLink(string output, string parent, string mixer, bool firm)
        {
            if (string.IsNullOrEmpty(output) || string.IsNullOrEmpty(parent)) return false;
            Link cur;
            if (Links.TryGetValue(output, out cur))
            {
                if (cur.Firm) return false;
                bool same = string.Equals(cur.Parent, parent, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(cur.Mixer, mixer, StringComparison.OrdinalIgnoreCase);
                cur.Parent = parent; cur.Mixer = mixer; cur.Firm = firm;
                if (!same) { Memo.Clear(); _dirty = true; _nextDirty = Time.unscaledTime + 0.5f; }
                return true;
            }
            Links[output] = new Link { Parent = parent, Mixer = mixer, Firm = firm };
            Memo.Clear();
            // The product's own colour is laid out early on, so one recipe
            // line later can arrive after that and go unseen.
            if (Created.Contains(output)) { _dirty = true; _nextDirty = Time.unscaledTime + 0.5f; }
            return true;
        }

        // ---- redrawing the game's own products ----

        public static readonly HashSet<string> BaseIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _baseCall is true only inside BaseColours's rebuild loop. _baseDone and _baseIconsDone
        /// stop their routines from running twice. _dirty asks Update for a Refresh.
        /// </summary>
        public static bool _baseDone, _baseCall, _dirty, _baseIconsDone;
        /// <summary>
        /// Attempts counted by Update, which stops at 60; an exception sets it to 99 to stop
        /// retrying at once.
        /// </summary>
        public static int _baseTries;
        public static float _nextBase, _nextDirty;

        public struct ProductSet { public HashSet<IntPtr> seen; public List<ProductDefinition> list; }

        public static void AddProduct(ProductDefinition d, ref ProductSet a)
        {
            if (d == null) return;
            // Comparing by native Pointer treats two managed wrappers of the same game object as
            // one definition.
            if (!a.seen.Add(d.Pointer)) return;
            a.list.Add(d);
        }

        public static void AddProducts(Il2CppSystem.Collections.Generic.List<ProductDefinition> l, ref ProductSet a)
        {
            for (int i = 0; l != null && i < l.Count; i++) AddProduct(l[i], ref a);
        }

        /// <summary>
        /// Collects candidates from the default known list, all products and the four defaults,
        /// each in its own try. If nothing is found it returns without setting _baseDone, so Update
        /// tries again a second later. Saved and created mixes are skipped; they are coloured from
        /// their links instead.
        /// </summary>
        public static void BaseColours()
        {
            if (!On || _baseDone) return;
            ProductManager pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null) return;
            ProductSet bc = new ProductSet { seen = new HashSet<IntPtr>(), list = new List<ProductDefinition>() };
            try { AddProducts(pm.DefaultKnownProducts, ref bc); } catch { }
            try { AddProducts(pm.AllProducts, ref bc); } catch { }
            try { AddProduct(pm.DefaultWeed, ref bc); AddProduct(pm.DefaultMeth, ref bc); AddProduct(pm.DefaultCocaine, ref bc); AddProduct(pm.DefaultShroom, ref bc); } catch { }
            if (bc.list.Count == 0) return;
            int n = 0;
            // In base mode the rebuilds below go through the prefixes, which then skip Note, while
            // CoreOf gives each product its root colour.
            _baseCall = true;
            try
            {
                foreach (ProductDefinition d in bc.list)
                {
                    string id = d.ID;
                    if (!Eligible(id) || Created.Contains(id) || Saved.Contains(id)) continue;
                    // Removing the cached entry makes CoreOf compute the base-mode root rather
                    // than return a value cached earlier.
                    BaseIds.Add(id); Memo.Remove(id);
                    if (Rebuild(d)) n++;
                }
            }
            finally { _baseCall = false; Memo.Clear(); }
            _baseDone = true;
            Wm.Log?.Msg("Product colours: " + n + " of the game's own products recoloured.");
        }

        /// <summary>
        /// Calls the game's own generator for the product's kind, which runs the patched prefix and
        /// postfix. It returns false only when the definition is none of the four kinds.
        /// </summary>
        public static bool Rebuild(ProductDefinition d)
        {
            WeedDefinition wt = d.TryCast<WeedDefinition>();
            if (wt != null) { wt.ApplyAppearanceSettings(); return true; }
            MethDefinition mt = d.TryCast<MethDefinition>();
            if (mt != null) { mt.ApplyAppearanceSettings(); return true; }
            CocaineDefinition ct = d.TryCast<CocaineDefinition>();
            if (ct != null) { ct.ApplyAppearanceSettings(); return true; }
            ShroomDefinition st = d.TryCast<ShroomDefinition>();
            if (st != null) { st.GenerateMaterials(); return true; }
            return false;
        }

        /// <summary>
        /// Needs BaseColours finished with at least one id. When the icon manager is not there yet,
        /// it returns without marking done, so Update keeps trying while in game.
        /// </summary>
        public static void BaseIcons()
        {
            if (!On || _baseIconsDone || !_baseDone || BaseIds.Count == 0) return;
            Il2CppScheduleOne.Product.ProductIconManager pim = null;
            try { pim = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Product.ProductIconManager>.Instance; } catch { }
            if (pim == null) return;
            int n = 0;
            foreach (string id in BaseIds) if (NewIcons(pim, id, true)) n++;
            _baseIconsDone = true;
            Wm.Log?.Msg("Product colours: new pictures for " + n + " of the game's own products.");
        }

        // A product's old icons are taken off the icon manager and new ones
        // are generated; the old set is only hung back if that fails.
        public static readonly List<ProductIconManager.ProductIcon> TakenIcons = new List<ProductIconManager.ProductIcon>();
        public static readonly Dictionary<string, Sprite> OrigIcons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes every icon entry for the id off the manager and asks the manager to generate new
        /// ones, then sets the sprite on the definition. keepOld is true for base products, whose
        /// old icons and sprite are kept for Unloaded. Refresh passes false, so replaced mix icons
        /// are dropped.
        /// </summary>
        public static bool NewIcons(ProductIconManager pim, string id, bool keepOld)
        {
            List<ProductIconManager.ProductIcon> removed = new List<ProductIconManager.ProductIcon>();
            ProductDefinition def = null;
            try
            {
                def = Registry.GetItem<ProductDefinition>(id);
                if (def == null) return false;
                Il2CppSystem.Collections.Generic.List<ProductIconManager.ProductIcon> icons = pim.icons;
                // Walking backwards keeps RemoveAt from shifting entries not yet checked; a null
                // list starts at -1 and skips the loop.
                for (int i = (icons != null) ? icons.Count - 1 : -1; i >= 0; i--)
                {
                    ProductIconManager.ProductIcon ic = icons[i];
                    if (ic != null && string.Equals(ic.ProductID, id, StringComparison.OrdinalIgnoreCase))
                    { removed.Add(ic); icons.RemoveAt(i); }
                }
                Sprite sp = null;
                try { sp = pim.GenerateRuntimeIcons(id); }
                catch (Exception ex) { Warn("pictures for " + id + " (kept the old ones)", ex); }
                // A null sprite puts the removed entries back and reports failure, leaving the
                // definition's icon unchanged.
                if (sp == null) { PutBack(pim, removed); return false; }
                if (keepOld)
                {
                    // The old icons are kept so they can go back on unload.
                    foreach (var r in removed) TakenIcons.Add(r);
                    // Only the first sprite seen is kept, so later redraws don't replace the
                    // game's picture with one the mod made.
                    if (!OrigIcons.ContainsKey(id)) OrigIcons[id] = def.Icon;
                }
                def.Icon = sp;
                // A failed shop refresh is ignored; the definition already holds the new sprite.
                try { S1API.Shops.ShopManager.RefreshItemIcon(id); } catch { }
                return true;
            }
            catch (Exception ex) { PutBack(pim, removed); Warn("pictures for " + id, ex); return false; }
        }

        /// <summary>
        /// Re-adds only entries not already present, so calling it after a partial failure doesn't
        /// duplicate icons.
        /// </summary>
        public static void PutBack(ProductIconManager pim, List<ProductIconManager.ProductIcon> removed)
        {
            try
            {
                var icons = pim.icons;
                if (icons == null) return;
                foreach (var ic in removed) if (ic != null && !icons.Contains(ic)) icons.Add(ic);
            }
            catch { }
        }

        /// <summary>
        /// Takes whether a game is in progress. Base colours are retried up to 60 times a second
        /// apart, starting whenever the game allows. Icons wait for inGame. A scheduled refresh
        /// waits for inGame, the end of loading and its half-second delay.
        /// </summary>
        public static void Update(bool inGame)
        {
            if (!On) return;
            // The base products are tried once a second until they are there.
            if (!_baseDone && Time.unscaledTime >= _nextBase && _baseTries < 60)
            {
                // The next time is set before the attempt, so a throwing attempt still waits its
                // turn.
                _nextBase = Time.unscaledTime + 1f; _baseTries++;
                try { BaseColours(); }
                catch (Exception ex) { Warn("base products", ex); _baseTries = 99; }
            }
            // Their icons once in game.
            if (inGame && _baseDone && !_baseIconsDone)
            {
                try { BaseIcons(); }
                catch { _baseIconsDone = true; }
            }
            if (inGame && _dirty && !_loadingProducts && Time.unscaledTime >= _nextDirty)
            {
                // Cleared before Refresh, so a link that changes during the refresh schedules
                // another one.
                _dirty = false;
                try { Refresh(); }
                catch (Exception ex) { Warn("updating colours", ex); }
            }
        }

        /// <summary>
        /// Only created mixes outside colon chains are considered, and CoreOf is recomputed after a
        /// cleared Memo. Products whose Applied text already matches are skipped. The rest are
        /// rebuilt in place, and their icons redrawn when the icon manager exists.
        /// </summary>
        public static void Refresh()
        {
            Il2CppScheduleOne.Product.ProductManager pm = NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            if (pm == null) return;
            Il2CppScheduleOne.Product.ProductIconManager pim = null;
            try { pim = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Product.ProductIconManager>.Instance; } catch { }
            Memo.Clear();
            int n = 0;
            Il2CppSystem.Collections.Generic.List<ProductDefinition> all = pm.AllProducts;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                Il2CppScheduleOne.Product.ProductDefinition d = all[i]; if (d == null) continue;
                string id = d.ID;
                if (!Eligible(id) || !Created.Contains(id) || FromModded(id)) continue;
                ColorRgb want = CoreOf(id, 0);
                // The comparison is on ColorRgb's text form, matching what the prefixes store in
                // Applied.
                string was; if (Applied.TryGetValue(id, out was) && was == want.ToString()) continue;
                // InPlace calls the game generator, whose patched prefix writes the new colours
                // and updates Applied for this id.
                if (InPlace(d))
                {
                    n++;
                    // The icons are redrawn to match.
                    if (pim != null) NewIcons(pim, id, false);
                }
            }
            if (n > 0) Wm.Log?.Msg("Product colours: " + n + " mix(es) updated from their recipes.");
        }

        // Materials kept rather than swapped: the new colours go into the
        // materials the product already has, so whatever holds them keeps them.
        public static bool InPlace(ProductDefinition d)
        {
            WeedDefinition wt = d.TryCast<WeedDefinition>();
            if (wt != null)
            {
                Material a = wt.MainMat, b = wt.SecondaryMat, c = wt.LeafMat, e = wt.StemMat;
                wt.ApplyAppearanceSettings();
                wt.MainMat = Keep(a, wt.MainMat); wt.SecondaryMat = Keep(b, wt.SecondaryMat);
                wt.LeafMat = Keep(c, wt.LeafMat); wt.StemMat = Keep(e, wt.StemMat);
                return true;
            }
            MethDefinition mt = d.TryCast<MethDefinition>();
            if (mt != null)
            {
                Material a = mt.CrystalMaterial;
                mt.ApplyAppearanceSettings();
                mt.CrystalMaterial = Keep(a, mt.CrystalMaterial);
                return true;
            }
            CocaineDefinition ct = d.TryCast<CocaineDefinition>();
            if (ct != null)
            {
                Material a = ct.RockMaterial;
                ct.ApplyAppearanceSettings();
                ct.RockMaterial = Keep(a, ct.RockMaterial);
                return true;
            }
            ShroomDefinition st = d.TryCast<ShroomDefinition>();
            if (st != null)
            {
                Material a = st._ShroomMaterial_k__BackingField, b = st._BulkMaterial_k__BackingField;
                st.GenerateMaterials();
                st._ShroomMaterial_k__BackingField = Keep(a, st._ShroomMaterial_k__BackingField);
                st._BulkMaterial_k__BackingField = Keep(b, st._BulkMaterial_k__BackingField);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only these named colour properties are copied into the kept material. Any other
        /// difference in the new material is lost when it is destroyed.
        /// </summary>
        public static readonly string[] ColourProps = new[]
        { "_Color", "_BaseColor", "_CapInnerColor", "_CapOuterColor", "_StemLowerColor",
          "_StemUpperColor", "_UnderColor", "_SpotsColor", "_PrimaryColor", "_SecondaryColor" };

        // Copies the new colours into the old material and drops the new one.
        public static Material Keep(Material old, Material now)
        {
            if (old == null || now == null || old.Pointer == now.Pointer) return now ?? old;
            try
            {
                foreach (string p in ColourProps) if (now.HasProperty(p) && old.HasProperty(p)) old.SetColor(p, now.GetColor(p));
                UnityEngine.Object.Destroy(now);
                return old;
            }
            catch { return now; }
        }

        // Puts the game's own icons back and forgets everything the mod has
        // noted.
        public static void Unloaded()
        {
            try
            {
                Il2CppScheduleOne.Product.ProductIconManager pim = null;
                try { pim = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Product.ProductIconManager>.Instance; } catch { }
                if (pim != null && pim.icons != null)
                    foreach (var ic in TakenIcons) if (ic != null && !pim.icons.Contains(ic)) pim.icons.Add(ic);
                foreach (var kv in OrigIcons)
                    try { var d = Registry.GetItem<ProductDefinition>(kv.Key); if (d != null && kv.Value != null) d.Icon = kv.Value; } catch { }
            }
            catch { }
            TakenIcons.Clear(); OrigIcons.Clear();
            Links.Clear(); Pending.Clear(); Created.Clear(); Saved.Clear(); BaseIds.Clear(); Memo.Clear(); Applied.Clear();
            _loadingProducts = _dirty = _baseIconsDone = _baseDone = false; _baseTries = 0;
        }

        /// <summary>
        /// Logs one line per product: its kind, whether it is base or a mix, its computed colour
        /// and the colour last built. Memo is cleared first so the colours shown reflect the
        /// current links.
        /// </summary>
        public static void DevReport()
        {
            Il2CppScheduleOne.Product.ProductManager pm = NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance;
            if (pm == null) { Wm.Log?.Msg("Dev colours: no product manager."); return; }
            Memo.Clear();
            Il2CppSystem.Collections.Generic.List<ProductDefinition> all = pm.AllProducts;
            Wm.Log?.Msg("Dev colours: " + (all != null ? all.Count : 0) + " products, " + Links.Count + " links, "
                + Created.Count + " mixes, " + BaseIds.Count + " base.");
            for (int i = 0; all != null && i < all.Count; i++)
            {
                Il2CppScheduleOne.Product.ProductDefinition d = all[i]; if (d == null) continue;
                string id = d.ID;
                string kind = d.TryCast<WeedDefinition>() != null ? "weed" : d.TryCast<MethDefinition>() != null ? "meth"
                    : d.TryCast<CocaineDefinition>() != null ? "cocaine" : d.TryCast<ShroomDefinition>() != null ? "shroom" : "other";
                // Links from Pending or from the live mix guess are not firm, so they are shown as
                // not yet in a recipe.
                Link l; string from = Links.TryGetValue(id, out l) ? (l.Parent + " + " + l.Mixer + (l.Firm ? "" : " (not in a recipe yet)")) : "-";
                string core = Eligible(id) ? CoreOf(id, 0).ToString() : "left alone";
                string app; string built = Applied.TryGetValue(id, out app) ? app : "not built";
                // "?" marks a product neither recoloured as base nor seen by a prefix as a mix,
                // such as a saved mix not yet built.
                Wm.Log?.Msg("  " + d.Name + " [" + id + "] " + kind + " " + (BaseIds.Contains(id) ? "base" : (Created.Contains(id) ? "mix" : "?"))
                    + ": " + core + " (built " + built + ") from " + from);
            }
        }

        // ---------------------------------------------------------------
        //  state
        // ---------------------------------------------------------------

        // A mix's source (parent) and what was mixed in.
        public sealed class Link
        {
            /// <summary>
            /// The product this one was mixed from; CoreOf and FromModded follow it upward.
            /// </summary>
            public string Parent;
            /// <summary>
            /// The ingredient mixed in; CoreOf passes it to Palette.Tint for this step of the
            /// chain.
            /// </summary>
            public string Mixer;
            // Set once a recipe names the link; such a link isn't changed again.
            public bool Firm;
        }

        // Warnings are kept to one every five seconds.
        public static float _nextWarn;

        /// <summary>
        /// Warnings within five seconds of the last one shown are dropped rather than queued. For
        /// example, after a warning at 3.0 the next one appears only at 8.0 or later.
        /// </summary>
        public static void Warn(string what, Exception ex)
        {
            if (Time.unscaledTime < _nextWarn) return;
            _nextWarn = Time.unscaledTime + 5f;
            Wm.Log?.Warning("Product colours (" + what + "): " + ex.Message);
        }
    }
}
