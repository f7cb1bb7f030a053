// Stand-in for the game's API library (S1API): only the members this mod calls.
using Il2CppScheduleOne;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using UnityEngine;
using Player = Il2CppScheduleOne.PlayerScripts.Player;

namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        public static event Action OnPreLoad;
        internal static void RaisePreLoad() => OnPreLoad?.Invoke();
    }
}

namespace S1API.GameTime
{
    public enum Day { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    public static class TimeManager
    {
        public static Day CurrentDay { get; internal set; }
        public static int ElapsedDays { get; internal set; }
        // 24-hour clock as hhmm, e.g. 1830.
        public static int CurrentTime { get; internal set; }
        public static bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
    }
}

namespace S1API.Money
{
    public static class Money
    {
        static float _cash;
        public static float GetCashBalance() => _cash;
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) => _cash = Math.Max(0f, _cash + amount);
        internal static void Set(float cash) => _cash = cash;
    }
}

namespace S1API.Map
{
    public class MapPOI
    {
        public string ID { get; internal set; }
        public string Label { get; internal set; }
        public Vector3 Position { get; internal set; }
        public void Remove() => MapPOIManager.Pois.Remove(this);
    }

    public class MapPOIBuilder
    {
        readonly MapPOI _poi;
        public MapPOIBuilder(string id) { _poi = new MapPOI { ID = id }; }
        public MapPOIBuilder WithLabel(string label) { _poi.Label = label; return this; }
        public MapPOIBuilder WithPosition(Vector3 position) { _poi.Position = position; return this; }
        public MapPOI Build() { MapPOIManager.Pois.Add(_poi); return _poi; }
    }

    public static class MapPOIManager
    {
        internal static readonly List<MapPOI> Pois = new();
        public static IReadOnlyList<MapPOI> All => Pois;
        public static bool Remove(string id) => Pois.RemoveAll(p => p.ID == id) > 0;
    }
}

namespace S1API.Products
{
    public enum DrugType { Marijuana, Methamphetamine, Cocaine, Ecstasy }

    public static class EffectCreator
    {
        public static S1API.Properties.CustomEffectBuilder CreateBuilder() => new();
    }
}

namespace S1API.Properties
{
    using S1API.Products;

    // A mod-made effect, with the game-side property that items carry.
    public class CustomEffect
    {
        public string ID, Name, Description;
        public int Tier, ValueChange;
        public float Addictiveness, ValueMultiplier, AddBaseValueMultiple, MixMagnitude;
        public Color ProductColor, LabelColor;
        public Vector2 MixDirection;
        public DrugType[] Drugs = new DrugType[0];
        public Effect Property { get; internal set; }
        internal Action<Player> OnApply, OnClear;
        internal Action<S1API.Entities.NPC> OnNpcApply, OnNpcClear;

        public void ApplyToPlayer(Player p) => OnApply?.Invoke(p);
        public void ClearFromPlayer(Player p) => OnClear?.Invoke(p);
        public void ApplyToNPC(S1API.Entities.NPC n) => OnNpcApply?.Invoke(n);
        public void ClearFromNPC(S1API.Entities.NPC n) => OnNpcClear?.Invoke(n);
    }

    public class CustomEffectBuilder
    {
        readonly CustomEffect _e = new();

        public CustomEffectBuilder WithBasicInfo(string id, string name, string description) { _e.ID = id; _e.Name = name; _e.Description = description; return this; }
        public CustomEffectBuilder WithTier(int tier) { _e.Tier = tier; return this; }
        public CustomEffectBuilder WithAddictiveness(float a) { _e.Addictiveness = a; return this; }
        public CustomEffectBuilder WithValue(int change, float multiplier, float addBaseValueMultiple) { _e.ValueChange = change; _e.ValueMultiplier = multiplier; _e.AddBaseValueMultiple = addBaseValueMultiple; return this; }
        public CustomEffectBuilder WithColors(Color product, Color label) { _e.ProductColor = product; _e.LabelColor = label; return this; }
        public CustomEffectBuilder ForDrugs(params DrugType[] drugs) { _e.Drugs = drugs ?? new DrugType[0]; return this; }
        public CustomEffectBuilder WithMixMapPlacement(Vector2 direction, float magnitude) { _e.MixDirection = direction; _e.MixMagnitude = magnitude; return this; }
        public CustomEffectBuilder WithBehavior(Action<Player> on) { _e.OnApply = on; return this; }
        public CustomEffectBuilder WithClearBehavior(Action<Player> off) { _e.OnClear = off; return this; }
        public CustomEffectBuilder WithNpcBehavior(Action<S1API.Entities.NPC> on) { _e.OnNpcApply = on; return this; }
        public CustomEffectBuilder WithNpcClearBehavior(Action<S1API.Entities.NPC> off) { _e.OnNpcClear = off; return this; }

        public CustomEffect Build()
        {
            if (string.IsNullOrEmpty(_e.ID)) throw new InvalidOperationException("An effect needs an id.");
            _e.Property = new Effect
            {
                name = _e.ID, ID = _e.ID, Description = _e.Description, Tier = _e.Tier, Addictiveness = _e.Addictiveness,
                ProductColor = _e.ProductColor, LabelColor = _e.LabelColor, MixDirection = _e.MixDirection, MixMagnitude = _e.MixMagnitude,
            };
            return _e;
        }
    }
}

namespace S1API.Items
{
    public enum ItemCategory { Ingredient }
}

namespace S1API.Items.Ingredient
{
    public static class MixIngredientItemCreator
    {
        public static MixIngredientItemBuilder CloneFrom(string itemId) => new(itemId);
    }

    // Copies a registered item into a new mix ingredient and registers it under its own id.
    public class MixIngredientItemBuilder
    {
        readonly string _donor;
        string _id, _name, _desc;
        float? _price, _resell;
        bool _rankSet;
        object _rank;
        int _stack;
        Sprite _icon;
        S1API.Properties.CustomEffect _effect;

        internal MixIngredientItemBuilder(string donor) { _donor = donor; }

        public MixIngredientItemBuilder WithBasicInfo(string id, string name, string description, S1API.Items.ItemCategory category)
        { _id = id; _name = name; _desc = description; return this; }
        public MixIngredientItemBuilder WithPricing(float price, float resellMultiplier) { _price = price; _resell = resellMultiplier; return this; }
        public MixIngredientItemBuilder WithRequiredRank(object rank) { _rank = rank; _rankSet = true; return this; }
        public MixIngredientItemBuilder WithStackLimit(int limit) { _stack = limit; return this; }
        public MixIngredientItemBuilder WithIcon(Sprite icon) { _icon = icon; return this; }
        public MixIngredientItemBuilder WithEffect(S1API.Properties.CustomEffect effect) { _effect = effect; return this; }

        public PropertyItemDefinition Build()
        {
            var donor = Registry.GetItem(_donor) ?? throw new InvalidOperationException("No item '" + _donor + "' to clone.");
            if (string.IsNullOrEmpty(_id)) throw new InvalidOperationException("The new item needs an id.");
            var d = new PropertyItemDefinition
            {
                name = _id, ID = _id, Name = _name ?? donor.Name, Description = _desc ?? donor.Description,
                Icon = _icon ?? donor.Icon, StackLimit = _stack > 0 ? _stack : donor.StackLimit, Equippable = donor.Equippable,
            };
            if (donor is StorableItemDefinition s)
            {
                d.StoredItem = s.StoredItem; d.StationItem = s.StationItem;
                d.BasePurchasePrice = s.BasePurchasePrice; d.ResellMultiplier = s.ResellMultiplier; d.RequiredRank = s.RequiredRank;
            }
            if (donor is PropertyItemDefinition p) d.Properties = new(p.Properties);
            if (_price.HasValue) { d.BasePurchasePrice = _price.Value; d.ResellMultiplier = _resell.Value; }
            if (_rankSet) d.RequiredRank = _rank;
            if (_effect?.Property != null) d.Properties = new() { _effect.Property };
            Registry.AddToRegistry(d);
            return d;
        }
    }
}

namespace S1API.Rendering
{
    public static class IconFactory
    {
        // A disc in the colour of the first material under the root, on a clear background.
        public static Sprite GenerateIconSprite(Transform root, int size, bool orthographic, bool transparent, float fill)
        {
            if (root == null || size <= 0) return null;
            var c = new Color(0.5f, 0.5f, 0.5f, 1f);
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.sharedMaterial != null) { c = r.sharedMaterial.color; break; }
            var px = new Color[size * size];
            float rad = size * 0.5f * Mathf.Clamp01(fill);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - size / 2f, dy = y + 0.5f - size / 2f;
                    px[y * size + x] = dx * dx + dy * dy <= rad * rad ? c : transparent ? Color.clear : Color.black;
                }
            var t = new Texture2D(size, size);
            t.SetPixels(px);
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}

namespace S1API.Shops
{
    public static class ShopManager
    {
        // Shops read the item's icon off its definition; true when the item exists.
        public static bool RefreshItemIcon(string itemId) => Registry.GetItem(itemId) != null;
    }
}
