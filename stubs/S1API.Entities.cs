// Stand-in for the game's API library (S1API): mod-made NPCs, only the members this mod calls.
using S1API.Entities.Schedule;
using UnityEngine;
using UnityEngine.AI;
using Native = Il2CppScheduleOne.NPCs.NPC;

namespace S1API.Entities
{
    // A mod's NPC. The world spawns one of each subclass when a save loads.
    public abstract class NPC
    {
        public virtual bool IsPhysical => false;

        public string ID { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public GameObject gameObject { get; private set; }
        public bool IsConscious { get; set; } = true;
        public NPCSchedule Schedule { get; } = new();
        public NPCAppearance Appearance { get; } = new();
        public NPCDialogue Dialogue { get; } = new();
        public NPCRelationship Relationship { get; } = new();
        public List<string> TextMessages { get; } = new();

        public virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }
        public virtual void OnCreated() { }
        public virtual void OnDestroyed() { }

        public void Revive() => IsConscious = true;
        // The phone shows the text: here, a console line.
        public void SendTextMessage(string message) { TextMessages.Add(message); Console.WriteLine($"[phone] {FirstName} {LastName}: {message}"); }

        internal void Spawn()
        {
            var b = new NPCPrefabBuilder();
            ConfigurePrefab(b);
            ID = b.Id; FirstName = b.First; LastName = b.Last;
            Appearance.Defaults = b.Avatar;
            Schedule.Walks.AddRange(b.Plan.Walks);
            if (IsPhysical)
            {
                gameObject = new GameObject("NPC_" + ID);
                gameObject.transform.position = b.Spawn;
                var nat = gameObject.AddComponent<Native>();
                nat.ID = ID; nat.FirstName = FirstName; nat.LastName = LastName;
                nat.Movement = gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPCMovement>();
                nat.Movement._agent = gameObject.AddComponent<NavMeshAgent>();
                nat.Actions = gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPCActions>();
                gameObject.AddComponent<Rigidbody>().isKinematic = true;
                var body = gameObject.AddComponent<BoxCollider>();
                body.center = new Vector3(0f, 0.9f, 0f);
                body.size = new Vector3(0.5f, 1.8f, 0.5f);
                gameObject.AddComponent<MeshRenderer>();
            }
            OnCreated();
        }

        internal void Despawn()
        {
            OnDestroyed();
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
            gameObject = null;
        }
    }

    public class NPCPrefabBuilder
    {
        internal string Id, First, Last;
        internal Vector3 Spawn;
        internal readonly AvatarDefaults Avatar = new();
        internal readonly PrefabScheduleBuilder Plan = new();

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName) { Id = id; First = firstName; Last = lastName; return this; }
        public NPCPrefabBuilder WithSpawnPosition(Vector3 position) { Spawn = position; return this; }
        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaults> set) { set?.Invoke(Avatar); return this; }
        public NPCPrefabBuilder WithSchedule(Action<PrefabScheduleBuilder> plan) { plan?.Invoke(Plan); return this; }
    }

    public class AvatarDefaults
    {
        public float Gender, Height = 1f, Weight = 0.5f, PupilDilation = 0.5f;
        public Color32 SkinColor, LeftEyeLidColor, RightEyeLidColor;
        public Color EyeBallTint = Color.white, HairColor;
        public string HairPath;
        public readonly List<(string Kind, string Path, Color Color)> Layers = new();

        public AvatarDefaults WithFaceLayer(string path, Color c) { Layers.Add(("Face", path, c)); return this; }
        public AvatarDefaults WithBodyLayer(string path, Color c) { Layers.Add(("Body", path, c)); return this; }
        public AvatarDefaults WithAccessoryLayer(string path, Color c) { Layers.Add(("Accessory", path, c)); return this; }
    }

    public class NPCAppearance
    {
        public AvatarDefaults Defaults { get; internal set; }
        public bool Built { get; private set; }
        public void Build() => Built = Defaults != null;
    }

    public class NPCDialogue
    {
        public List<string> WorldTexts { get; } = new();
        // A speech bubble over the NPC: here, a console line.
        public void ShowWorldText(string text, float duration) { WorldTexts.Add(text); Console.WriteLine($"[says] {text}"); }
    }

    public class NPCRelationship
    {
        public enum UnlockType { DirectApproach }

        public bool IsUnlocked { get; private set; }
        public void Unlock(UnlockType type, bool notify = true) => IsUnlocked = true;
    }
}

namespace S1API.Entities.Schedule
{
    public class PrefabScheduleBuilder
    {
        internal readonly List<(Vector3 Destination, int Time)> Walks = new();

        public PrefabScheduleBuilder WalkTo(Vector3 destination, int startTime, bool faceDestinationDirection = true, float within = 1f, bool warpIfSkipped = false)
        { Walks.Add((destination, startTime)); return this; }
    }

    // The NPC's day plan: where it walks and at what time; nothing moves it while disabled.
    public class NPCSchedule
    {
        public bool Enabled { get; private set; } = true;
        public List<(Vector3 Destination, int Time)> Walks { get; } = new();
        public void Enable() => Enabled = true;
        public void Disable() => Enabled = false;
    }
}
