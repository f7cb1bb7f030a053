// Stand-in for MelonLoader: the mod base class, logger, in-memory preferences and coroutines.
using System.Collections;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        MelonLogger.Instance _log;
        HarmonyLib.Harmony _harmony;

        public MelonLogger.Instance LoggerInstance => _log ??= new MelonLogger.Instance(GetType().Name);
        /// <summary>
        /// The Harmony instance is only made on first use. MelonLoader runs PatchAll on a mod's
        /// assembly while loading it, but nothing here applies any patches.
        /// </summary>
        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(GetType().Assembly.GetName().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            public readonly string Name;
            public Instance(string name) { Name = name; }
            public void Msg(string text) => Write("Msg", text);
            public void Warning(string text) => Write("Warning", text);
            public void Error(string text) => Write("Error", text);
        }

        public static void Msg(string text) => Write("Msg", text);
        public static void Warning(string text) => Write("Warning", text);

        internal static void Write(string kind, string text)
        {
            var line = $"[{kind}] {text}";
            StandIn.Engine.LogLines.Add(line);
            Console.WriteLine(line);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly Dictionary<string, MelonPreferences_Entry> Entries = new();
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }

        public MelonPreferences_Entry GetEntry(string identifier) => Entries.GetValueOrDefault(identifier);

        // An existing entry of the same id is returned as it stands; a saved setting read as text
        // before the mod made its entry takes the entry's type now.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.TryGetValue(identifier, out var e) && e is MelonPreferences_Entry<T> t) return t;
            var value = e is MelonPreferences_Entry<string> s ? (T)Convert.ChangeType(s.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : default_value;
            var n = new MelonPreferences_Entry<T> { Identifier = identifier, DisplayName = display_name ?? identifier, Description = description, Value = value, DefaultValue = default_value };
            Entries[identifier] = n;
            return n;
        }
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// Categories are kept only in memory. MelonLoader reads them from and saves them to its
        /// preferences file, which this stub never touches.
        /// </summary>
        internal static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            if (Categories.TryGetValue(identifier, out var c)) { c.DisplayName = display_name ?? c.DisplayName; return c; }
            return Categories[identifier] = new MelonPreferences_Category { Identifier = identifier, DisplayName = display_name ?? identifier };
        }

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.GetValueOrDefault(identifier);
    }

    public static class MelonCoroutines
    {
        sealed class Run
        {
            public readonly Stack<IEnumerator> Stack = new();
            public float Until;
        }

        static readonly List<Run> Runs = new();

        public static object Start(IEnumerator routine)
        {
            var r = new Run();
            r.Stack.Push(routine);
            Runs.Add(r);
            return r;
        }

        public static void Stop(object token) => Runs.Remove(token as Run);

        internal static void Clear() => Runs.Clear();

        // One step per routine: a nested IEnumerator runs at once, WaitForSeconds waits on Time.time.
        internal static void Tick()
        {
            foreach (var r in Runs.ToArray())
            {
                if (!Runs.Contains(r) || Time.time < r.Until) continue;
                try
                {
                    while (true)
                    {
                        var top = r.Stack.Peek();
                        if (!top.MoveNext())
                        {
                            r.Stack.Pop();
                            if (r.Stack.Count == 0) { Runs.Remove(r); break; }
                            continue;
                        }
                        if (top.Current is IEnumerator inner) { r.Stack.Push(inner); continue; }
                        if (top.Current is WaitForSeconds w) r.Until = Time.time + w.Seconds;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Runs.Remove(r);
                    MelonLogger.Write("Error", "Coroutine: " + ex);
                }
            }
        }
    }
}
