// Stand-in for the game's own types (Il2CppScheduleOne.*, and FishNet's InstanceFinder): only the members this mod calls.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        /// <summary>
        /// This is settable here. In FishNet, IsServer is read-only and reflects the running
        /// network manager's state.
        /// </summary>
        public static bool IsServer { get; set; }
    }
}

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public static bool IsTyping { get; set; }
    }

    public class Registry
    {
        static readonly Dictionary<string, ItemDefinition> Items = new(StringComparer.OrdinalIgnoreCase);

        public static ItemDefinition GetItem(string id) => id != null && Items.TryGetValue(id, out var d) && d != null ? d : null;
        public static T GetItem<T>(string id) where T : ItemDefinition => GetItem(id) as T;
        public static void AddToRegistry(ItemDefinition d) => Items[d.ID] = d;
        public static void RemoveFromRegistry(string id) => Items.Remove(id);
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; set; }
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; set; }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath;
    }
}

namespace Il2CppScheduleOne.Storage { public class StoredItem : MonoBehaviour { } }
namespace Il2CppScheduleOne.Equipping { public class Equippable : MonoBehaviour { } }
namespace Il2CppScheduleOne.StationFramework { public class StationItem : MonoBehaviour { } }
namespace Il2CppScheduleOne.Vehicles { public class LandVehicle : MonoBehaviour { } }

namespace Il2CppScheduleOne.Map
{
    public class ParkingSpot : MonoBehaviour { }

    public class ParkingLot : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ParkingSpot> ParkingSpots = new();
    }
}

namespace Il2CppScheduleOne.Effects
{
    // A product property: what it is called, its tier and colour, and where it sits on the mix map.
    public class Effect : ScriptableObject
    {
        public string ID, Description;
        public int Tier;
        public float Addictiveness, MixMagnitude;
        public Color ProductColor = Color.white, LabelColor = Color.white;
        public Vector2 MixDirection;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID, Name, Description;
        public Sprite Icon;
        public int StackLimit = 10;
        public Il2CppScheduleOne.Equipping.Equippable Equippable;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice, ResellMultiplier = 0.5f;
        public object RequiredRank;
        public Il2CppScheduleOne.Storage.StoredItem StoredItem;
        public Il2CppScheduleOne.StationFramework.StationItem StationItem;
    }

    public class ItemInstance : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ItemDefinition Definition;
        public int Quantity;

        public ItemInstance(ItemDefinition def, int quantity) { Definition = def; Quantity = quantity; }
        public string ID => Definition?.ID;
        public string Name => Definition?.Name;
        public int StackLimit => Math.Max(1, Definition?.StackLimit ?? 1);
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; set; }
    }

    // The player's pockets: a few slots, each a stack of one item up to its stack limit.
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int SlotCount = 8;
        public ItemInstance[] Slots = new ItemInstance[SlotCount];

        static bool Same(ItemInstance a, ItemInstance b) => string.Equals(a.ID, b.ID, StringComparison.OrdinalIgnoreCase);

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            if (item?.Definition == null) return false;
            int room = 0;
            foreach (var s in Slots)
                room += s == null ? item.StackLimit : Same(s, item) ? Math.Max(0, item.StackLimit - s.Quantity) : 0;
            return room >= quantity;
        }

        // Fills matching stacks first, then empty slots; what doesn't fit is dropped.
        public void AddItemToInventory(ItemInstance item)
        {
            if (item?.Definition == null) return;
            int left = item.Quantity, lim = item.StackLimit;
            for (int i = 0; i < Slots.Length && left > 0; i++)
                if (Slots[i] != null && Same(Slots[i], item))
                {
                    int n = Math.Min(left, Math.Max(0, lim - Slots[i].Quantity));
                    Slots[i].Quantity += n; left -= n;
                }
            for (int i = 0; i < Slots.Length && left > 0; i++)
                if (Slots[i] == null)
                {
                    int n = Math.Min(left, lim);
                    Slots[i] = new ItemInstance(item.Definition, n); left -= n;
                }
        }

        public int GetAmountOfItem(string id)
        {
            int n = 0;
            foreach (var s in Slots) if (s != null && string.Equals(s.ID, id, StringComparison.OrdinalIgnoreCase)) n += s.Quantity;
            return n;
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID, FirstName, LastName;
        public bool HasUmbrella;
        public NPCMovement Movement;
        public NPCActions Actions;

        public bool isVisible { get; private set; } = true;

        public void SetVisible(bool visible, bool network = false)
        {
            isVisible = visible;
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
        }
    }

    public class NPCMovement : MonoBehaviour
    {
        public NavMeshAgent _agent;
        public bool IsMoving;

        public void Stop() => IsMoving = false;
        public void SetAgentEnabled(bool on) { if (_agent != null) _agent.enabled = on; }
    }

    public class NPCActions : MonoBehaviour
    {
        public bool CanUseUmbrella = true;

        public void SetCanUseUmbrella(bool on) => CanUseUmbrella = on;

        public void UpdateUmbrellaUse()
        {
            var npc = GetComponent<NPC>();
            if (npc != null && !CanUseUmbrella) npc.HasUmbrella = false;
        }
    }
}

namespace Il2CppScheduleOne.Product
{
    public class PropertyItemDefinition : StorableItemDefinition
    {
        public Il2CppSystem.Collections.Generic.List<Effect> Properties = new();
    }

    // A product kind builds its own materials from its appearance settings.
    public abstract class ProductDefinition : PropertyItemDefinition
    {
        internal abstract ProductDefinition Blank();
        internal abstract void Build();
        internal abstract Color Look();

        internal static Material Mat(string name, params (string Prop, Color C)[] colours)
        {
            var m = new Material(Shader.Find("Shader Graphs/Product")) { name = name };
            foreach (var (p, c) in colours) m.SetColor(p, c);
            return m;
        }
    }

    public class WeedAppearanceSettings
    {
        public Color32 MainColor, SecondaryColor, LeafColor, StemColor;
        public WeedAppearanceSettings(Color32 main, Color32 secondary, Color32 leaf, Color32 stem)
        { MainColor = main; SecondaryColor = secondary; LeafColor = leaf; StemColor = stem; }
    }

    public class MethAppearanceSettings
    {
        public Color32 MainColor, SecondaryColor;
        public MethAppearanceSettings(Color32 main, Color32 secondary) { MainColor = main; SecondaryColor = secondary; }
    }

    public class CocaineAppearanceSettings
    {
        public Color32 MainColor, SecondaryColor;
        public CocaineAppearanceSettings(Color32 main, Color32 secondary) { MainColor = main; SecondaryColor = secondary; }
    }

    public class ShroomAppearanceSettings
    {
        public Color32 PrimaryColor, SecondaryColor, SpotsColor;
        public bool Spots;
        public ShroomAppearanceSettings(Color32 primary, Color32 secondary, bool spots, Color32 spotsColor)
        { PrimaryColor = primary; SecondaryColor = secondary; Spots = spots; SpotsColor = spotsColor; }
    }

    public class WeedDefinition : ProductDefinition
    {
        public WeedAppearanceSettings appearance;
        public Material MainMat, SecondaryMat, LeafMat, StemMat;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyAppearanceSettings()
        {
            MainMat = Mat(ID + "_Main", ("_Color", appearance.MainColor));
            SecondaryMat = Mat(ID + "_Secondary", ("_Color", appearance.SecondaryColor));
            LeafMat = Mat(ID + "_Leaf", ("_Color", appearance.LeafColor));
            StemMat = Mat(ID + "_Stem", ("_Color", appearance.StemColor));
        }

        internal override ProductDefinition Blank() => new WeedDefinition { appearance = appearance };
        internal override void Build() => ApplyAppearanceSettings();
        internal override Color Look() => MainMat != null ? MainMat.color : appearance.MainColor;
    }

    public class MethDefinition : ProductDefinition
    {
        public MethAppearanceSettings _AppearanceSettings_k__BackingField;
        public MethAppearanceSettings AppearanceSettings => _AppearanceSettings_k__BackingField;
        public Material CrystalMaterial;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyAppearanceSettings()
        {
            var s = AppearanceSettings;
            CrystalMaterial = Mat(ID + "_Crystal", ("_Color", s.MainColor), ("_PrimaryColor", s.MainColor), ("_SecondaryColor", s.SecondaryColor));
        }

        internal override ProductDefinition Blank() => new MethDefinition { _AppearanceSettings_k__BackingField = AppearanceSettings };
        internal override void Build() => ApplyAppearanceSettings();
        internal override Color Look() => CrystalMaterial != null ? CrystalMaterial.color : AppearanceSettings.MainColor;
    }

    public class CocaineDefinition : ProductDefinition
    {
        public CocaineAppearanceSettings _AppearanceSettings_k__BackingField;
        public CocaineAppearanceSettings AppearanceSettings => _AppearanceSettings_k__BackingField;
        public Material RockMaterial;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyAppearanceSettings()
        {
            var s = AppearanceSettings;
            RockMaterial = Mat(ID + "_Rock", ("_Color", s.MainColor), ("_PrimaryColor", s.MainColor), ("_SecondaryColor", s.SecondaryColor));
        }

        internal override ProductDefinition Blank() => new CocaineDefinition { _AppearanceSettings_k__BackingField = AppearanceSettings };
        internal override void Build() => ApplyAppearanceSettings();
        internal override Color Look() => RockMaterial != null ? RockMaterial.color : AppearanceSettings.MainColor;
    }

    public class ShroomDefinition : ProductDefinition
    {
        public ShroomAppearanceSettings _AppearanceSettings_k__BackingField;
        public ShroomAppearanceSettings AppearanceSettings => _AppearanceSettings_k__BackingField;
        public Material _ShroomMaterial_k__BackingField, _BulkMaterial_k__BackingField;
        public Material ShroomMaterial => _ShroomMaterial_k__BackingField;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateMaterials()
        {
            var s = AppearanceSettings;
            _ShroomMaterial_k__BackingField = Mat(ID + "_Shroom", ("_Color", s.PrimaryColor),
                ("_CapOuterColor", s.PrimaryColor), ("_CapInnerColor", s.PrimaryColor),
                ("_StemUpperColor", s.SecondaryColor), ("_StemLowerColor", s.SecondaryColor),
                ("_SpotsColor", s.Spots ? s.SpotsColor : s.PrimaryColor));
            _BulkMaterial_k__BackingField = Mat(ID + "_Bulk", ("_Color", s.PrimaryColor));
        }

        internal override ProductDefinition Blank() => new ShroomDefinition { _AppearanceSettings_k__BackingField = AppearanceSettings };
        internal override void Build() => GenerateMaterials();
        internal override Color Look() => ShroomMaterial != null ? ShroomMaterial.color : AppearanceSettings.PrimaryColor;
    }

    public class NewMixOperation
    {
        public string ProductID, IngredientID;
        public NewMixOperation(string productID, string ingredientID) { ProductID = productID; IngredientID = ingredientID; }
    }

    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public Il2CppSystem.Collections.Generic.List<ProductDefinition> AllProducts = new(), DefaultKnownProducts = new();
        public WeedDefinition DefaultWeed;
        public MethDefinition DefaultMeth;
        public CocaineDefinition DefaultCocaine;
        public ShroomDefinition DefaultShroom;
        public NewMixOperation CurrentMixOperation;
        public List<MixRecipeData> MixRecipes = new();

        // The manager comes up; the game's own products already carry their baked looks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        /// <summary>
        /// This call runs the logic at once in this process. A FishNet-generated RPC method would
        /// instead serialise its arguments and send them through the network layer.
        /// </summary>
        public void FinishAndNameMix(string productID, string ingredientID, string mixName, string mixID)
            => RpcLogic___FinishAndNameMix_4237212309(productID, ingredientID, mixName, mixID);

        /// <summary>
        /// This also runs locally, and the connection argument is passed along without being read.
        /// </summary>
        public void CreateMixRecipe(object conn, string product, string mixer, string output)
            => RpcLogic___CreateMixRecipe_1419541542(conn, product, mixer, output);

        // The new product: the parent's kind and looks, the parent's properties plus the mixer's.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RpcLogic___FinishAndNameMix_4237212309(string productID, string ingredientID, string mixName, string mixID)
        {
            if (Registry.GetItem(mixID) != null) return;
            var parent = Registry.GetItem<ProductDefinition>(productID) ?? throw new ArgumentException("No product " + productID);
            var props = new List<Effect>(parent.Properties);
            var mixer = Registry.GetItem<PropertyItemDefinition>(ingredientID);
            if (mixer != null) foreach (var p in mixer.Properties) if (!props.Contains(p)) props.Add(p);
            CreateProduct(parent.Blank(), mixID, mixName, props);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RpcLogic___CreateMixRecipe_1419541542(object conn, string product, string mixer, string output)
        {
            MixRecipes.Add(new MixRecipeData { Product = product, Mixer = mixer, Output = output });
        }

        internal ProductDefinition CreateProduct(ProductDefinition def, string id, string name, IEnumerable<Effect> props)
        {
            def.ID = id; def.Name = name; def.name = id;
            def.Properties = new(props);
            Registry.AddToRegistry(def);
            AllProducts.Add(def);
            def.Build();
            var pim = Singleton<ProductIconManager>.Instance;
            if (pim != null) def.Icon = pim.GenerateRuntimeIcons(id);
            return def;
        }
    }

    public class ProductIconManager : Singleton<ProductIconManager>
    {
        public class ProductIcon
        {
            public string ProductID;
            public Sprite Icon;
        }

        public Il2CppSystem.Collections.Generic.List<ProductIcon> icons = new();

        // A flat picture in the product's current main colour.
        public Sprite GenerateRuntimeIcons(string productID)
        {
            var def = Registry.GetItem<ProductDefinition>(productID);
            if (def == null) return null;
            var t = new Texture2D(32, 32);
            var px = new Color[32 * 32];
            Array.Fill(px, def.Look());
            t.SetPixels(px);
            t.Apply();
            var s = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            s.name = productID + "_Icon";
            icons.Add(new ProductIcon { ProductID = productID, Icon = s });
            return s;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class ProductData { public string ID, Name; }
    public class WeedProductData : ProductData { }
    public class MethProductData : ProductData { }
    public class CocaineProductData : ProductData { }
    public class ShroomProductData : ProductData { }
    public class MixRecipeData { public string Product, Mixer, Output; }

    public class ProductManagerData
    {
        public Il2CppReferenceArray<WeedProductData> CreatedWeed = new(0);
        public Il2CppReferenceArray<MethProductData> CreatedMeth = new(0);
        public Il2CppReferenceArray<CocaineProductData> CreatedCocaine = new(0);
        public Il2CppReferenceArray<ShroomProductData> CreatedShrooms = new(0);
        public Il2CppReferenceArray<MixRecipeData> MixRecipes = new(0);
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    public class ProductManagerLoader
    {
        // Builds the save's mixes, each as its kind's default product under the saved id, and keeps the recipes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadProducts(ProductManagerData productData)
        {
            var pm = NetworkSingleton<ProductManager>.Instance;
            if (pm == null || productData == null) return;
            Add(pm, productData.CreatedWeed, pm.DefaultWeed);
            Add(pm, productData.CreatedMeth, pm.DefaultMeth);
            Add(pm, productData.CreatedCocaine, pm.DefaultCocaine);
            Add(pm, productData.CreatedShrooms, pm.DefaultShroom);
            var r = productData.MixRecipes;
            for (int i = 0; r != null && i < r.Length; i++) if (r[i] != null) pm.MixRecipes.Add(r[i]);
        }

        static void Add<T>(ProductManager pm, Il2CppReferenceArray<T> arr, ProductDefinition kind) where T : ProductData
        {
            for (int i = 0; arr != null && kind != null && i < arr.Length; i++)
            {
                var p = arr[i];
                if (p == null || string.IsNullOrEmpty(p.ID) || Registry.GetItem(p.ID) != null) continue;
                pm.CreateProduct(kind.Blank(), p.ID, p.Name ?? p.ID, kind.Properties);
            }
        }
    }
}
