// Stand-in host control for the game world: the item registry, loading a save, time, mixing and unloading.
using System.Reflection;
using System.Text.Json;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using S1API.GameTime;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        public static readonly string[] VanillaProducts = { "ogkush", "sourdiesel", "greencrack", "granddaddypurple", "meth", "cocaine", "shroom" };
        // The items the mod clones its mixers from, by the ids it asks for.
        public static readonly string[] Donors = { "Motor Oil", "Ice Cream Swirl", "Licorice From The Ocean", "Focus", "Grand Cross", "Rig Idol", "Ballistic Yokel" };
        public static readonly Vector3 PlayerStart = new Vector3(0f, 0f, 92f);
        public const string ProductsFile = "Products.json";

        public sealed class SavedMix { public string ID { get; set; } public string Name { get; set; } public string Kind { get; set; } public string Product { get; set; } public string Mixer { get; set; } }

        static GameObject _assets;
        static readonly List<S1API.Entities.NPC> Npcs = new();
        static readonly List<SavedMix> Mixes = new();

        public static void PreLoad()
        {
            EnsureRegistry();
            S1API.Lifecycle.GameLifecycle.RaisePreLoad();
        }

        public static void LoadSave(string saveFolder, Day day, int hhmm, float cash)
        {
            EnsureRegistry();
            if (Player.Local != null) Unload();

            if (LoadManager.Instance == null)
            {
                var lm = new GameObject("LoadManager");
                UnityEngine.Object.DontDestroyOnLoad(lm);
                LoadManager.Instance = lm.AddComponent<LoadManager>();
            }
            LoadManager.Instance.LoadedGameFolderPath = saveFolder;
            TimeManager.CurrentDay = day; TimeManager.ElapsedDays = (int)day; TimeManager.CurrentTime = hhmm;
            S1API.Money.Money.Set(cash);
            Il2CppFishNet.InstanceFinder.IsServer = true;

            // Two level pads, one under each market place, and a parking lot beside each.
            Box("Ground_Overpass", new Vector3(-10f, -1f, 95f), new Vector3(80f, 2f, 80f));
            Box("Ground_ChemicalPlant", new Vector3(-95f, -5f, 84f), new Vector3(40f, 2f, 40f));
            Lot("ParkingLot_Overpass", new Vector3(-9.5f, 0f, 99.5f), 270f);
            Lot("ParkingLot_ChemicalPlant", new Vector3(-95f, -4f, 84f), 180f);

            var mgr = new GameObject("Managers");
            var pm = ProductManager.Instance = mgr.AddComponent<ProductManager>();
            var pim = ProductIconManager.Instance = mgr.AddComponent<ProductIconManager>();
            foreach (var id in VanillaProducts) pm.AllProducts.Add(Registry.GetItem<ProductDefinition>(id));
            pm.DefaultWeed = Registry.GetItem<WeedDefinition>("ogkush");
            pm.DefaultMeth = Registry.GetItem<MethDefinition>("meth");
            pm.DefaultCocaine = Registry.GetItem<CocaineDefinition>("cocaine");
            pm.DefaultShroom = Registry.GetItem<ShroomDefinition>("shroom");
            pm.DefaultKnownProducts.AddRange(new ProductDefinition[] { pm.DefaultWeed, pm.DefaultMeth, pm.DefaultCocaine, pm.DefaultShroom });
            foreach (var d in pm.AllProducts) d.Icon = pim.GenerateRuntimeIcons(d.ID);
            pm.Start();

            var p = new GameObject("Player");
            p.transform.position = PlayerStart;
            var player = p.AddComponent<Player>();
            PlayerInventory.Instance = p.AddComponent<PlayerInventory>();
            var cam = new GameObject("Camera") { tag = "MainCamera" };
            cam.transform.SetParent(p.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            cam.AddComponent<Camera>();

            Mixes.Clear();
            new ProductManagerLoader().LoadProducts(ReadProducts(saveFolder));

            foreach (var t in NpcTypes())
            {
                var npc = (S1API.Entities.NPC)Activator.CreateInstance(t, true);
                npc.Spawn();
                Npcs.Add(npc);
            }
            Player.Local = player;
        }

        public static void SetTime(Day day, int hhmm)
        {
            TimeManager.ElapsedDays += ((int)day - (int)TimeManager.CurrentDay + 7) % 7;
            TimeManager.CurrentDay = day;
            TimeManager.CurrentTime = hhmm;
        }

        // Mixes baseId with mixerId into a new product, the way the game's mixing station finishes a mix.
        public static void CreateMix(string baseId, string mixerId, string newId, string name = null)
        {
            var pm = ProductManager.Instance ?? throw new InvalidOperationException("Not in a save.");
            pm.CurrentMixOperation = new NewMixOperation(baseId, mixerId);
            try
            {
                pm.FinishAndNameMix(baseId, mixerId, name ?? newId, newId);
                pm.CreateMixRecipe(null, baseId, mixerId, newId);
            }
            finally { pm.CurrentMixOperation = null; }
            Mixes.Add(new SavedMix { ID = newId, Name = name ?? newId, Kind = Kind(Registry.GetItem(newId)), Product = baseId, Mixer = mixerId });
        }

        // Writes the save's mixes to its folder, for the next LoadSave of it.
        public static void Save()
        {
            var dir = LoadManager.Instance?.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(dir)) return;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ProductsFile), JsonSerializer.Serialize(Mixes));
        }

        public static void Unload()
        {
            foreach (var n in Npcs) n.Despawn();
            Npcs.Clear();
            var pm = ProductManager.Instance;
            if (pm != null)
                foreach (var d in pm.AllProducts)
                    if (d != null && Array.IndexOf(VanillaProducts, d.ID) < 0) Registry.RemoveFromRegistry(d.ID);
            Player.Local = null;
            PlayerInventory.Instance = null;
            ProductManager.Instance = null;
            ProductIconManager.Instance = null;
            Il2CppFishNet.InstanceFinder.IsServer = false;
            GameInput.IsTyping = false;
            S1API.Map.MapPOIManager.Pois.Clear();
            if (LoadManager.Instance != null) LoadManager.Instance.LoadedGameFolderPath = null;
            Engine.UnloadScene();
        }

        static string Kind(ItemDefinition d) => d is MethDefinition ? "meth" : d is CocaineDefinition ? "cocaine" : d is ShroomDefinition ? "shroom" : "weed";

        static ProductManagerData ReadProducts(string folder)
        {
            var data = new ProductManagerData();
            var path = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, ProductsFile);
            if (path == null || !File.Exists(path)) return data;
            Mixes.AddRange(JsonSerializer.Deserialize<List<SavedMix>>(File.ReadAllText(path)) ?? new());
            data.CreatedWeed = Of<WeedProductData>("weed");
            data.CreatedMeth = Of<MethProductData>("meth");
            data.CreatedCocaine = Of<CocaineProductData>("cocaine");
            data.CreatedShrooms = Of<ShroomProductData>("shroom");
            data.MixRecipes = Mixes.Where(m => !string.IsNullOrEmpty(m.Product))
                .Select(m => new MixRecipeData { Product = m.Product, Mixer = m.Mixer, Output = m.ID }).ToArray();
            return data;
        }

        static T[] Of<T>(string kind) where T : ProductData, new()
            => Mixes.Where(m => (m.Kind ?? "weed") == kind).Select(m => new T { ID = m.ID, Name = m.Name }).ToArray();

        static IEnumerable<Type> NpcTypes()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] ts;
                try { ts = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { ts = e.Types; }
                catch { continue; }
                foreach (var t in ts)
                    if (t != null && !t.IsAbstract && t.IsSubclassOf(typeof(S1API.Entities.NPC))) yield return t;
            }
        }

        static void Box(string name, Vector3 at, Vector3 size)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            g.AddComponent<BoxCollider>().size = size;
        }

        // Three spaces 7.5 m out from the place, ahead and to both sides of its facing.
        static void Lot(string name, Vector3 place, float yaw)
        {
            var lot = new GameObject(name).AddComponent<ParkingLot>();
            var rot = Quaternion.Euler(0f, yaw, 0f);
            foreach (var off in new[] { new Vector3(0f, 0f, 7.5f), new Vector3(7.5f, 0f, 0f), new Vector3(-7.5f, 0f, 0f) })
            {
                var s = new GameObject("ParkingSpot");
                s.transform.SetParent(lot.transform, false);
                s.transform.position = place + rot * off;
                lot.ParkingSpots.Add(s.AddComponent<ParkingSpot>());
            }
        }

        // The game's own items: the vanilla products and the donors, built again if a reset destroyed their assets.
        static void EnsureRegistry()
        {
            if (_assets != null) return;
            _assets = new GameObject("StandIn_Assets");
            _assets.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_assets);

            Product(new WeedDefinition { appearance = new WeedAppearanceSettings(new Color32(86, 140, 60, 255), new Color32(60, 100, 45, 255), new Color32(70, 120, 50, 255), new Color32(120, 130, 70, 255)) }, "ogkush", "OG Kush");
            Product(new WeedDefinition { appearance = new WeedAppearanceSettings(new Color32(170, 180, 70, 255), new Color32(130, 140, 50, 255), new Color32(110, 150, 60, 255), new Color32(130, 130, 80, 255)) }, "sourdiesel", "Sour Diesel");
            Product(new WeedDefinition { appearance = new WeedAppearanceSettings(new Color32(60, 190, 70, 255), new Color32(40, 150, 50, 255), new Color32(50, 170, 60, 255), new Color32(110, 140, 70, 255)) }, "greencrack", "Green Crack");
            Product(new WeedDefinition { appearance = new WeedAppearanceSettings(new Color32(120, 70, 160, 255), new Color32(90, 50, 120, 255), new Color32(80, 110, 60, 255), new Color32(110, 100, 80, 255)) }, "granddaddypurple", "Granddaddy Purple");
            Product(new MethDefinition { _AppearanceSettings_k__BackingField = new MethAppearanceSettings(new Color32(180, 220, 240, 255), new Color32(120, 170, 200, 255)) }, "meth", "Meth");
            Product(new CocaineDefinition { _AppearanceSettings_k__BackingField = new CocaineAppearanceSettings(new Color32(245, 245, 240, 255), new Color32(210, 210, 205, 255)) }, "cocaine", "Cocaine");
            Product(new ShroomDefinition { _AppearanceSettings_k__BackingField = new ShroomAppearanceSettings(new Color32(150, 95, 60, 255), new Color32(230, 220, 200, 255), false, new Color32(255, 255, 255, 255)) }, "shroom", "Shroom");

            for (int i = 0; i < Donors.Length; i++)
            {
                var c = Color.HSVToRGB(i / (float)Donors.Length, 0.6f, 0.9f);
                var effect = new Effect { name = Donors[i] + "_Effect", ID = Donors[i].ToLowerInvariant().Replace(" ", "") + "_effect", Tier = 1, ProductColor = c, LabelColor = c };
                var d = new PropertyItemDefinition
                {
                    name = Donors[i], ID = Donors[i], Name = Donors[i], Description = Donors[i], StackLimit = 20, BasePurchasePrice = 10f,
                    StoredItem = Prefab<Il2CppScheduleOne.Storage.StoredItem>(Donors[i] + "_Stored", c),
                    Equippable = Prefab<Il2CppScheduleOne.Equipping.Equippable>(Donors[i] + "_Equippable", c),
                    StationItem = Prefab<Il2CppScheduleOne.StationFramework.StationItem>(Donors[i] + "_StationItem", c),
                };
                d.Properties.Add(effect);
                Registry.AddToRegistry(d);
            }
        }

        static void Product(ProductDefinition d, string id, string name)
        {
            d.ID = id; d.Name = name; d.name = id; d.StackLimit = 20;
            Registry.AddToRegistry(d);
        }

        static T Prefab<T>(string name, Color c) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(_assets.transform, false);
            var comp = go.AddComponent<T>();
            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.1f, 0f), new Vector3(0.12f, 0.2f, 0.12f)) };
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name, color = c };
            return comp;
        }
    }
}
