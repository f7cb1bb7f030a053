/*
 * IMGUI helpers for windows and overlays drawn in OnGUI: text with an optional drop shadow, flat
 * fills, frames, textures, and mouse hover and click tests on a rect. Fill, Text and Picture set
 * their own colour and put GUI.color back; Image draws with whatever GUI.color the caller set.
 * Capture runs from Update and keeps the cursor free while a mod's window is open.
 */
using UnityEngine;

namespace ZenroLix
{
    public static class Ui
    {
        static GUIStyle _style;

        /// <summary>The game locks the cursor again each frame, so an open window frees it each frame.</summary>
        public static void Capture()
        {
            if (!(ElleFen.Kit.Busy?.Invoke() ?? false)) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void Text(Rect r, string text, int size, Color c, TextAnchor anchor, bool bold, bool shadow = false)
        {
            var s = _style ??= new GUIStyle { wordWrap = true };
            s.fontSize = size;
            s.alignment = anchor;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            var o = GUI.color;
            GUI.color = Color.white;
            if (shadow)
            {
                s.normal.textColor = new Color(0f, 0f, 0f, c.a * 0.8f);
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, s);
            }
            s.normal.textColor = c;
            GUI.Label(r, text, s);
            GUI.color = o;
        }

        public static void Fill(Rect r, Color c)
        {
            var o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = o;
        }

        /// <summary>An outline of thickness t drawn inside the rect.</summary>
        public static void Frame(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y + t, t, r.height - 2f * t), c);
            Fill(new Rect(r.xMax - t, r.y + t, t, r.height - 2f * t), c);
        }

        /// <summary>Stretches the texture over the rect, tinted by the current GUI.color.</summary>
        public static void Image(Rect r, Texture2D tex)
        {
            if (tex != null) GUI.DrawTexture(r, tex);
        }

        /// <summary>A picture in its own colours, fitted inside the rect without stretching.</summary>
        public static void Picture(Rect r, Texture2D tex)
        {
            if (tex == null) return;
            var o = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
            GUI.color = o;
        }

        public static bool Hover(Rect r)
        {
            var e = Event.current;
            return e != null && r.Contains(e.mousePosition);
        }

        /// <summary>True for a left click inside the rect; the click is used up so nothing under it gets it too.</summary>
        public static bool Click(Rect r)
        {
            var e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0 || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
    }
}
