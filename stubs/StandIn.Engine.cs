// Stand-in host control for the Unity engine and MelonLoader: frames, keys, mouse, IMGUI passes, log.
using MelonLoader;
using UnityEngine;

namespace StandIn
{
    public static class Engine
    {
        static readonly HashSet<KeyCode> Tapped = new();
        static bool _guiClick;

        public static List<string> LogLines { get; } = new();

        public static void BeginFrame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
        }

        public static void EndFrame()
        {
            MelonCoroutines.Tick();
            Input.Down.Clear();
            Input.Up.Clear();
            Input.Clicked = false;
            foreach (var k in Tapped) Release(k);
            Tapped.Clear();
        }

        public static void Press(KeyCode k)
        {
            if (Input.Held.Add(k)) Input.Down.Add(k);
        }

        public static void Release(KeyCode k)
        {
            if (Input.Held.Remove(k)) Input.Up.Add(k);
        }

        public static void Tap(KeyCode k)
        {
            Press(k);
            Tapped.Add(k);
        }

        public static void SetMouse(Vector2 guiPos) => Input.Mouse = guiPos;

        public static void Click()
        {
            Input.Clicked = true;
            _guiClick = true;
        }

        // One OnGUI round: Layout, then MouseDown if Click() was called, then Repaint.
        public static void Gui(Action onGui)
        {
            Pass(onGui, EventType.Layout);
            if (_guiClick)
            {
                _guiClick = false;
                Pass(onGui, EventType.MouseDown);
            }
            Pass(onGui, EventType.Repaint);
        }

        static void Pass(Action onGui, EventType t)
        {
            Event.current = new Event { type = t, mousePosition = Input.Mouse };
            GUI.ResetState();
            try { onGui(); }
            finally { Event.current = null; }
        }

        // Destroys every scene object not kept by DontDestroyOnLoad, as a scene change would.
        public static void UnloadScene()
        {
            foreach (var g in GameObject.All.ToArray())
                if (g.transform.parent == null && !g.keep) UnityEngine.Object.Destroy(g);
        }

        public static void Reset()
        {
            foreach (var g in GameObject.All.ToArray()) if (g.transform.parent == null) UnityEngine.Object.Destroy(g);
            GameObject.All.Clear();
            Input.Held.Clear();
            Input.Down.Clear();
            Input.Up.Clear();
            Input.Clicked = _guiClick = false;
            Input.Mouse = default;
            Tapped.Clear();
            LogLines.Clear();
            MelonCoroutines.Clear();
            MelonPreferences.Categories.Clear();
            Time.time = Time.deltaTime = 0;
            Time.frameCount = 0;
            UnityEngine.Random.Rng = new System.Random(1);
            Event.current = null;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
