/*
 * Builds the mixers once at load. For each entry in the catalogue, Build registers a custom effect
 * and an ingredient item cloned from a donor item. Reskin then swaps the item's shelf, hand and
 * station prefabs for copies kept under a hidden holder that survives scene loads. Swap fits the
 * embedded model into each copied prefab using LocalBounds, while the station copy keeps its
 * geometry and is only recoloured by Tint. Each embedded model is loaded once and cached on its
 * spec by Source, and Swap, Prop and RenderIcon all share it. RenderIcons is a separate coroutine
 * that later draws sprites from those models and writes them into the item definitions and the
 * market window.
 */
using System;
using MelonLoader;
using S1API.Products;
using S1API.Properties;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using ZenroLix;
using Fx = WeekendMarketMod.EffectHooks;

namespace WeekendMarketMod;

/// <summary>
/// The catalogue.
/// </summary>
public static class Mixers
{
    /// <summary>
    /// Array order sets each mixer's row and number key in the window and its angle on the mix-map
    /// ring.
    /// </summary>
    public static readonly MixerSpec[] All =
    {
        new()
        {
            // Key names the item ID and the wm_ copies made in Reskin; Donor names the item that
            // CloneFrom copies.
            Key = "ballistic_yoke",
            Name = "Ballistic Yokel",
            Blurb = "Weekend run. A shift in the product the moment it is in the mixer.",
            Donor = "Motor Oil",
            Model = "model_ballistic_yoke.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "agro",
            FxName = "Ultra Tomb Inhabitant",
            FxShort = "Your NPCs, while you hold the product, fight through the weekend",
            FxBlurb = "While you are holding it, anyone who works for you works through a weekend while they are in range.",
            Pitch = "Hold the Magical Motor Oil. Everyone on your books works without hesitating, and flinches back instead of running when somebody hits them. Just the money kind - a courier who was born pale stays pale.",
            Price = 3200,
            Value = 3200f,
            Addict = 0f,
            Tier = 5,
            NpcLines = new[]
            {
                "Eight years on this strip, I've never once asked twice.",
                "You could ship pavers at this rate. I'd watch it happen.",
                "I put this kid on the flower and he didn't open his mouth for four days.",
                "Every time the playground jukebox starts I tell myself I'm not getting up.",
            },
        },

        new()
        {
            Key = "luminous_jar",
            Name = "Luminous Jar",
            Blurb = "Nightclub run. You're not sober, and you won't think you are.",
            Donor = "Ice Cream Swirl",
            Model = "model_luminous_jar.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "trip",
            FxName = "Owl Roost",
            FxShort = "Anything they're high off stops mattering to them",
            FxBlurb = "While you are holding it, anyone who works for you isn't high off anything, and can't get anyone high.",
            Pitch = "Hold Luminous Jar. The hit they're riding stops mattering, for as long as you're standing there - and any of them who are on an edible get off. It ends on its own after an hour: build a whole mug and the heavy cohorts who are riding now come down the instant they step out of your reach.",
            Price = 1600,
            Value = 3000f,
            Addict = 0f,
            Tier = 5,
            NpcLines = new[]
            {
                "I'm going to make dinner, I've been thinking about a roast all day.",
                "I can't hear a word it's saying and every single one of them has a helmet on.",
                "Ask me how I got a pair of glasses wrong twice and I'll tell you it was flavoured.",
                "This feels like the last day of school and the good kind.",
            },
        },

        new()
        {
            Key = "eye_to_eye",
            Name = "Eye To Eye",
            Blurb = "The lab. If you're going to run stations, nobody better be running on these eyes.",
            Donor = "Ice Cream Swirl",
            Model = "model_eye_to_eye.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "focus",
            FxName = "Besotted",
            FxShort = "Nobody you've signed on is shiftless or on break while you're here",
            FxBlurb = "While you are holding it, anyone who works for you is never shiftless or on break, and nobody you've signed on will come looking for you on the strip.",
            Pitch = "Hold Eye To Eye. Everyone you've signed on works the whole time you're standing there - no breaks, no snow day - and nobody you've signed on goes to find you while you're mid-sale. Durable: you don't have to be back next hour.",
            Price = 1660,
            Value = 3400f,
            Addict = 0f,
            Tier = 6,
            NpcLines = new[]
            {
                "I bet I could beat you at this, and I could.",
                "Don't close the door. A room gets ugly when you lock yourself in it.",
                "All three of those animals are on at once.",
                "I don't even like that song and I'll play it a thousand more times.",
            },
        },

        new()
        {
            Key = "grim_idol",
            Name = "Grim Idol",
            Blurb = "For the client who threatens to sue at 2am, but gets home safe.",
            Donor = "Licorice From The Ocean",
            Model = "model_grim_idol.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "reach",
            FxName = "Hacking",
            FxShort = "Anyone you've sold to who's dying can't hold onto somebody else",
            FxBlurb = "While you are holding it, anyone who's been sold to and is too far gone stops trying to drag somebody else down with them - and nobody nearby has to watch either. (One real thing still gets you: somebody's seven sales to one customer, in the last two weeks.)",
            Pitch = "Hold Grim Idol. Anyone you've sold to who's wasted, down, or out of it can't hold onto anybody else while you're standing there, and nobody nearby has to watch. Useful for talking somebody back - it's three things the game checks, so either you've sold to them or you're drunk around them, and don't do it twice in the same situation. Extra - same as Hacking.",
            Price = 1200,
            Value = 2500f,
            Addict = 0f,
            Tier = 3,
            NpcLines = new[]
            {
                "I was saying that at a 3am volume when we both still knew better.",
                "There's a line under that song in the video nobody listens to.",
                "Hand me my charger back off the table before I stand up.",
                "I'll walk myself home this time and tell my dog you said that.",
            },
        },

        new()
        {
            Key = "grand_cross",
            Name = "Grand Cross",
            Blurb = "Nobody holds any grudges at three in the morning.",
            Donor = "Focus",
            Model = "model_grand_cross.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "pax",
            FxName = "Grand Cross",
            FxShort = "Nobody you've signed on is going to fight while you're here",
            FxBlurb = "While you are holding it, anyone who works for you is never in combat and never riding an edible.",
            Pitch = "Hold Grand Cross. Anyone you've signed on will never start a fight while you're standing there - the proper drunk, and the served problem customer - and nobody you've signed on is being brought up by an active edible. It's the straight second: a different pill, a different lane, not the edible itself wearing off. Durable - you don't need to be back an hour later.",
            Price = 1860,
            Value = 3000f,
            Addict = 0f,
            Tier = 5,
            NpcLines = new[]
            {
                "Northsiders? Nobody puts this stuff in a weekend.",
                "Look at that board tomorrow, see if it turns back up.",
                "I was there until the end and it was brutal. Her jacket is green, all of her is.",
                "Tell him to stop jabbing in parking lots. Full stop.",
            },
        },

        new()
        {
            Key = "rig_idol",
            Name = "Rig Idol",
            Blurb = "You can talk one of your own customers back through a bad moment. At real cost.",
            Donor = "Grand Cross",
            Model = "model_rig_idol.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "rite",
            FxName = "Rite of Passage",
            FxShort = "A customer on your books gets to hear you out when you know him",
            FxBlurb = "While you are close to somebody who's been sold to, and are the one holding it back, you're the one they'll listen to - whoever and wherever the reason to run is. It can only be switched on once they've already been sold to, to their face, about some other drug and not this shop. And it isn't over in a minute: somebody who has been sold to hates themselves for it, and a hater doesn't watch that hating stop for anybody, not even their own wife, so you can't just run in and sit by him.",
            Pitch = "Stay near somebody you've sold to and hold Rig Idol - don't use it anywhere but next to them. You'll be the one they'll listen to: they won't go off and sit in it, and they won't head for somewhere they could get arrested. You can only hold it back next to somebody you've sold to, and only when you've sold to them in the last while - you can't use it by just walking up. How long it lasts depends on the customer: two hours for everybody else, twelve hours for Kyle Cooley, Austin Steiner, Walter Cornier, Anna Chesterfield and Quincy Peck - switching it on again resets it. The cost is to whoever you talk back: they end up hating themselves for it, and somebody who has been sold to is the worst person for that - they won't watch off it at their own front door, not with their own wife - so it is the worst one to reach for. You can only have four working when they have all been sold to. Extra - same as Hacking.",
            Price = 600,
            Value = 1200f,
            Addict = 0f,
            Tier = 3,
            NpcLines = new[]
            {
                "I started when he was out of jail and this was the only thing he asked for.",
                "Didn't bruise? Not you, I mean him - fing talking.",
                "Want - I want a shower and somebody to be talking to me.",
                "You managed to turn into more his dad than I was, so well done.",
            },
        },

        new()
        {
            Key = "avenue_idol",
            Name = "Avenue Idol",
            Blurb = "A customer can be pulled out of a losing fight. Holding it reads like a tell either way.",
            Donor = "Rig Idol",
            Model = "model_avenue_idol.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "sixdegrees",
            FxName = "Six Degrees of Separation",
            FxShort = "The person who started the fight stops losing",
            FxBlurb = "While you are close to somebody who's in a losing fight with an NPC, and are the one holding it back, the person who started the fight stops losing. To switch it on you have to have sold to the NPC who's fighting, in the last while, with somebody who is still alive - who can be any one of them as long as they've been sold to. If the person fighting is a blocker, the cops get dispatched to wherever they are.",
            Pitch = "Stay near somebody who's in a losing fight with an NPC, and hold Avenue Idol - don't use it anywhere but next to them. The person who started the fight stops losing, and the fight can't end with that person hurt or the other lot hurt instead - or grab them by the throat so the fight ends. They stay hamstrung until the fight ends, and the other lot who they've been sold to go off wherever it is they were heading. To switch it on you have to have sold to the person fighting in the last while, with somebody who is still alive - any one of them, not the same one. You can only have four working when they have all been sold to. Extra - same as Hacking.",
            Price = 800,
            Value = 1200f,
            Addict = 0f,
            Tier = 3,
            NpcLines = new[]
            {
                "I'm starting on dinner, don't touch that thing next to you.",
                "Your drink's been sipping itself here ages.",
                "I'll see you at eight, you know what to do, on my island.",
                "Soz, I'm late for the other side at his, I'm selling vape.",
            },
        },

        new()
        {
            Key = "kurogane",
            Name = "Kurogane",
            Blurb = "Sprint for a mile away and look back. Hoped, not promised.",
            Donor = "Ballistic Yokel",
            Model = "model_kurogane.glb",
            Tint = new Color(0.95f, 0.30f, 0.85f),
            FxKey = "retire",
            FxName = "Retirho",
            FxShort = "Normies tend to turn away from you, for a mile",
            FxBlurb = "While you are holding it, anyone who isn't somebody you've sold to or people with, and who is noticing you within a mile, tends to turn away. It won't get you alone - two or more people in sight still call it out. (It isn't evidence RE knows anything about you: it's what the game did, and what it didn't.)",
            Pitch = "Hold Kurogane to speed up to 15.9524 metres per second - a sprint. Normies - CIO agents included - who are noticing you, within a mile, tend to turn away, but it won't get you alone: run at two or more people and at least one of them calls out, which gets you chased. It isn't a getaway card - once they turn away the game doesn't drop, so they can still see you. Hacking's is a mile, it's for five minutes while you step out to buy time, and the turning away is fixed. Yours is $42,632,760, everybody in the cufflink game owns one of these, and you still have to outrun the phone.",
            Price = 4900,
            Value = 1900f,
            Addict = 0f,
            Tier = 3,
            NpcLines = new[]
            {
                "Why you're pacing out on my roof.",
                "Argue with my car cover. What that thing on you is, I cannot imagine.",
                "We rumble. There's no other act in the castle.",
                "No - I can't come out and run toward one.",
            },
        },
    };

    /// <summary>
    /// These four drug types are passed to ForDrugs for every mixer effect.
    /// </summary>
    public static readonly DrugType[] AllDrugs =
    {
        DrugType.Cocaine, DrugType.Methamphetamine, DrugType.Marijuana, DrugType.Ecstasy,
    };

    /// <summary>
    /// Set before any work starts, so a second Build call does nothing even if the first one failed
    /// partway.
    /// </summary>
    public static bool _built;
    /// <summary>
    /// Parent of every clone made by Clone; Clone needs it, so Build must run first.
    /// </summary>
    public static GameObject _holder;
    /// <summary>
    /// Counts the specs whose effect and item were both built; Reskin failures don't reduce it,
    /// because Reskin catches its own errors.
    /// </summary>
    public static int _ready;
    /// <summary>
    /// Set only when every mixer has an icon, so a later run of RenderIcons retries the ones still
    /// missing.
    /// </summary>
    public static bool _iconsDone;

    /// <summary>
    /// Checks both keys on each spec in catalogue order and returns the first match, so an earlier
    /// spec whose FxKey equals a later spec's Key wins. Returns null if nothing matches.
    /// </summary>
    public static MixerSpec ByKey(string key)
    {
        foreach (var m in All)
            if (m.FxKey == key || m.Key == key) return m;
        return null;
    }

    public static int Ready { get => _ready; set => _ready = value; }

    // ------------------------------------------------------------------
    public static void Build()
    {
        if (_built) return;
        _built = true;

        // Our own root, deactivated and kept across scene loads. It holds the
        // working copies the items are swapped to.
        _holder = new GameObject("wm_MixerPrefabs");
        // Clones placed under an inactive holder are inactive in the hierarchy, so the copies
        // neither render nor run in the scene.
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        // Keeps the holder from being freed when unused assets are unloaded.
        _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

        for (int i = 0; i < All.Length; i++)
        {
            var spec = All[i];
            // The tint is registered outside the try, so a spec whose build fails still has a
            // palette entry.
            Palette.SetTint(spec.Id, spec.Tint);

            try
            {
                // The eight mixers are spaced 45 degrees apart on a ring of radius 60. For
                // example, i = 2 gives an angle of pi/2 and a position of (0, 60).
                float ang = i * Mathf.PI * 2f / All.Length;
                // The effect is built first because the item below attaches it through WithEffect.
                spec.Effect = EffectCreator.CreateBuilder()
                    .WithBasicInfo(spec.FxId, spec.FxName, spec.FxBlurb)
                    .WithTier(spec.Tier)
                    .WithAddictiveness(spec.Addict)
                    .WithValue(0, 1f, spec.Value)
                    .WithColors(spec.Tint, spec.Tint)
                    .ForDrugs(AllDrugs)
                    // Each mixer sits at its own angle on a ring of the mixing map.
                    .WithMixMapPlacement(
                        new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 60f, 0.5f)
                    .WithBehavior(p => Fx.PlayerOn(spec.FxKey))
                    .WithClearBehavior(p => Fx.PlayerOff(spec.FxKey))
                    .WithNpcBehavior(n => Fx.NpcOn(n, spec))
                    .WithNpcClearBehavior(n => Fx.NpcOff(n, spec))
                    .Build();

                // The item starts with a flat icon drawn from the tint; RenderIcon later replaces
                // def.Icon with a rendered sprite.
                S1API.Items.Ingredient.MixIngredientItemCreator.CloneFrom(spec.Donor)
                    .WithBasicInfo(spec.Id, spec.Name, spec.Blurb, S1API.Items.ItemCategory.Ingredient)
                    .WithPricing(spec.Price, 0.5f)
                    .WithRequiredRank(null)
                    .WithStackLimit(20)
                    .WithIcon(Models.FallbackIcon(spec.Tint))
                    .WithEffect(spec.Effect)
                    .Build();

                // Runs after the item is built because Reskin looks the definition up by Id. An
                // exception from either builder skips this step and the count, gets logged, and
                // the loop goes on to the next spec.
                Reskin(spec);
                Ready++;
            }
            catch (Exception e)
            {
                Wm.Log?.Error(spec.Name + " couldn't be made: " + e.Message);
            }
        }
        Wm.Log?.Msg($"{Ready} black market mixers ready.");
    }

    /// <summary>
    /// Loads the model once per spec under Models.Root and caches it. If loading throws, Source
    /// stays null and the next call tries again.
    /// </summary>
    public static GameObject Source(MixerSpec s)
    {
        if (s.Source != null) return s.Source;
        var prefab = GltfLoader.LoadEmbedded(s.Model, Models.Root);
        prefab.name = "wm_Model_" + s.Key;
        s.Source = prefab;
        return prefab;
    }

    /// <summary>
    /// Each of the three prefab slots has its own try, so a failure in one still lets the others be
    /// replaced. If the definition isn't registered, nothing is changed.
    /// </summary>
    public static void Reskin(MixerSpec s)
    {
        var def = Il2CppScheduleOne.Registry.GetItem<StorableItemDefinition>(s.Id);
        if (def == null) return;

        try
        {
            if (def.StoredItem != null)
            {
                // The copy keeps the original root's components, so the stored-item component can
                // be read off the copy's root, and the definition then points at the copy instead
                // of the shared original.
                var go = Swap(def.StoredItem.gameObject, "wm_Stored_" + s.Key, s);
                def.StoredItem = go.GetComponent<StoredItem>();
            }
        }
        catch (Exception e) { Wm.Log?.Warning(s.Name + " on shelves: " + e.Message); }

        try
        {
            if (def.Equippable != null)
            {
                var go = Swap(def.Equippable.gameObject, "wm_Equip_" + s.Key, s);
                def.Equippable = go.GetComponent<Equippable>();
            }
        }
        catch (Exception e) { Wm.Log?.Warning(s.Name + " in your hand: " + e.Message); }

        try
        {
            if (def.StationItem != null)
            {
                // Station items keep their own geometry and are only tinted.
                var go = Clone(def.StationItem.gameObject, "wm_Station_" + s.Key);
                Tint(go, s.Tint);
                def.StationItem = go.GetComponent<Il2CppScheduleOne.StationFramework.StationItem>();
            }
        }
        catch (Exception e) { Wm.Log?.Warning(s.Name + " at the station: " + e.Message); }
    }

    /// <summary>
    /// Make a working copy of a prefab and put it in our own holder.
    /// </summary>
    public static GameObject Clone(GameObject src, string name)
    {
        // Instantiating under the inactive holder keeps the copy out of the running scene until
        // the game instantiates it from the definition.
        var go = UnityEngine.Object.Instantiate(src, _holder.transform);
        go.name = name;
        go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return go;
    }

    /// <summary>
    /// Fit <paramref name="s"/>'s model to the slot of the object it is
    /// standing in, and switch that object's own geometry off so only the
    /// embedded model shows.
    ///
    /// The model is scaled uniformly to the height of the geometry it
    /// replaces, shrunk again if it is more than 1.4 times wider than the
    /// slot, and centred on the slot, with its base on the slot's lowest
    /// point. It takes the layer of the slot's first renderer.
    /// </summary>
    public static GameObject Swap(GameObject src, string name, MixerSpec s)
    {
        var go = Clone(src, name);

        // Measured before the visual is added, so the slot's bounds hold only the original
        // geometry.
        var slot = LocalBounds(go.transform);
        int layer = -1;

        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // Particle renderers stay enabled, and they are neither measured nor used to pick the
            // layer.
            if (r.TryCast<ParticleSystemRenderer>() != null) continue;
            if (layer < 0) layer = r.gameObject.layer;
            r.enabled = false;
        }

        // The visual activates itself but stays inactive in the hierarchy while its parent sits
        // under the holder.
        var visual = UnityEngine.Object.Instantiate(Source(s), go.transform);
        visual.name = "wm_Visual";
        visual.SetActive(true);
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;
        visual.transform.localPosition = Vector3.zero;

        // Measured at unit scale with no offset or rotation, so these bounds are the model's own
        // and can be compared directly with the slot.
        var model = LocalBounds(visual.transform);

        // If either height is about zero, the visual is left at unit scale at the origin.
        if (slot.size.y > 0.001f && model.size.y > 0.001f)
        {
            // For example, take a slot 0.3 high and 0.2 wide and a model 1.5 high and 2.0 wide.
            // Then k = 0.2, allowed = 0.28 and wide = 0.4, which is over the limit, so k becomes
            // 0.2 * 0.7 = 0.14.
            float k = slot.size.y / model.size.y;
            float allowed = Mathf.Max(slot.size.x, slot.size.z) * 1.4f;
            float wide = Mathf.Max(model.size.x, model.size.z) * k;
            if (wide > allowed && wide > 0.0001f) k *= allowed / wide;

            visual.transform.localScale = Vector3.one * k;
            // Each offset subtracts the scaled model point from the slot point, which lines up the
            // centres on x and z and rests the model's base on the slot's bottom.
            visual.transform.localPosition = new Vector3(
                slot.center.x - model.center.x * k,
                slot.min.y - model.min.y * k,
                slot.center.z - model.center.z * k);
        }

        if (layer >= 0) SetLayer(visual.transform, layer);
        return go;
    }

    /// <summary>
    /// Recurses through every descendant, so the whole visual takes the original renderer's layer.
    /// </summary>
    public static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    /// <summary>
    /// Tint a model's materials: copy each one and move its colour 70% of
    /// the way toward <paramref name="c"/>.
    /// </summary>
    public static void Tint(GameObject root, Color c)
    {
        // Each material slot gets a new material, so the shared originals elsewhere keep their
        // colour. A material used by several renderers is copied once per use.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                var m = new Material(mats[i]) { name = mats[i].name + "_wm" };
                var b = m.color;
                // Moves each channel 70% toward the tint and keeps alpha. For example, white moved
                // toward (0.95, 0.30, 0.85) becomes (0.965, 0.51, 0.895).
                m.color = new Color(b.r + (c.r - b.r) * 0.7f, b.g + (c.g - b.g) * 0.7f,
                                    b.b + (c.b - b.b) * 0.7f, b.a);
                // _BaseColor is shifted the same way when the shader has it, since color reads a
                // different property.
                if (m.HasProperty("_BaseColor"))
                {
                    var b2 = m.GetColor("_BaseColor");
                    m.SetColor("_BaseColor", new Color(b2.r + (c.r - b2.r) * 0.7f,
                                b2.g + (c.g - b2.g) * 0.7f, b2.b + (c.b - b2.b) * 0.7f, b2.a));
                }
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                mats[i] = m;
            }
            // sharedMaterials hands back a copy of the array, so the edited array must be assigned
            // back.
            r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Bounds of everything a root is drawn with, in that root's local
    /// space, read from the meshes themselves rather than from a renderer's
    /// world bounds, so the slot and the model are measured the same way.
    /// </summary>
    public static Bounds LocalBounds(Transform root)
    {
        bool any = false;
        // If no renderer has a mesh, this empty box at the origin is returned, and Swap's size
        // check then skips the fit.
        var all = new Bounds();

        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            if (r.TryCast<ParticleSystemRenderer>() != null) continue;

            var mf = r.GetComponent<MeshFilter>();
            var sk = r.TryCast<SkinnedMeshRenderer>();
            Bounds b;
            if (mf != null && mf.sharedMesh != null) b = mf.sharedMesh.bounds;
            else if (sk != null && sk.sharedMesh != null) b = sk.sharedMesh.bounds;
            else continue;

            // Combines the renderer's transform with the inverse of the root's, taking mesh-local
            // points into root-local space through every transform in between.
            var m = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            var c = b.center;
            var e = b.extents;

            // The three bits of i choose the sign on each axis, giving all eight corners of the
            // mesh box. Their transformed box can be larger than the mesh when rotations are
            // involved.
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z));
                // The first corner seeds the bounds, so the origin is never pulled in unless a
                // mesh reaches it.
                if (!any) { all = new Bounds(p, Vector3.zero); any = true; }
                else all.Encapsulate(p);
            }
        }

        return all;
    }

    /// <summary>An active copy of the mixer's model under a parent.</summary>
    public static GameObject Prop(MixerSpec s, Transform parent)
    {
        // Builds the copy from the same cached model that Swap and RenderIcon use.
        var go = UnityEngine.Object.Instantiate(Source(s), parent);
        go.SetActive(true);
        return go;
    }

    // ------------------------------------------------------------------
    // The item's icon, rendered from the mixer's own model.

    public static void RenderIcon(MixerSpec s)
    {
        GameObject stage = null;
        try
        {
            stage = new GameObject("wm_IconTemp");
            // The stage is placed far from the play area for the render.
            stage.transform.position = new Vector3(0f, -520f, 0f);

            var model = UnityEngine.Object.Instantiate(Source(s), stage.transform);
            model.SetActive(true);
            model.transform.localPosition = Vector3.zero;
            // The model is tilted and turned so the icon shows it at an angle.
            model.transform.localRotation = Quaternion.Euler(-12f, 28f, 0f);

            var sprite = S1API.Rendering.IconFactory.GenerateIconSprite(stage.transform, 256,
                false, true, 0.82f);
            // With no sprite, Icon stays null and finally still removes the stage, so RenderIcons
            // can try again.
            if (sprite == null) return;

            sprite.name = "wm_Icon_" + s.Key;
            // Both the sprite and its texture are marked so unloading unused assets doesn't free
            // them.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (sprite.texture != null) sprite.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s.Icon = sprite;

            // The item definition takes the new sprite, and the window reads s.Icon from here on.
            // Any error from the shop refresh is ignored.
            var def = Il2CppScheduleOne.Registry.GetItem<ItemDefinition>(s.Id);
            if (def != null) def.Icon = sprite;

            // Shops that already show the item are told about the new icon.
            try { S1API.Shops.ShopManager.RefreshItemIcon(s.Id); }
            catch { }
        }
        catch (Exception e)
        {
            Wm.Log?.Warning("Picture for " + s.Name + ": " + e.Message);
        }
        finally
        {
            // Destroy takes effect at the end of the frame, after the sprite has been made.
            if (stage != null) UnityEngine.Object.Destroy(stage);
        }
    }

    /// <summary>
    /// Renders every mixer's icon, one at a time, after a five-second wait.
    /// A mixer whose icon doesn't come out is tried up to three times, two
    /// seconds apart.
    /// </summary>
    public static System.Collections.IEnumerator RenderIcons()
    {
        // A run after a fully successful one does nothing; after a partial run, mixers that
        // already have an icon are passed over without new renders.
        if (_iconsDone) yield break;

        // Waits five seconds of unscaled time, one frame at a time, before the first render.
        float settle = Time.unscaledTime + 5f;
        while (Time.unscaledTime < settle) yield return null;

        int done = 0;
        foreach (var m in All)
        {
            // Success ends the loop through its condition. A failure waits two seconds, including
            // after the third attempt, before the next mixer.
            for (int a = 0; a < 3 && m.Icon == null; a++)
            {
                RenderIcon(m);
                if (m.Icon != null) continue;
                float wait = Time.unscaledTime + 2f;
                while (Time.unscaledTime < wait) yield return null;
            }
            if (m.Icon != null) done++;
            // Yields one frame between mixers, so each render happens in its own frame.
            yield return null;
        }
        // For example, seven icons out of eight leaves this false.
        _iconsDone = done == All.Length;
    }
}
