// Stand-in for the Unity engine (UnityEngine): textures, sprites and IMGUI. Nothing is drawn; the
// GUI only answers hover and click questions from StandIn.Engine's mouse state.
namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] _px;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored here, and every texture keeps one Color
        /// per pixel, whereas Unity sets its storage and its mip levels from them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _px = new Color[width * height];
        }

        /// <summary>
        /// Coordinates outside the texture are dropped here, and GetPixel always clamps them,
        /// whereas Unity clamps or repeats them according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = c; }
        public Color GetPixel(int x, int y) => _px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) => Array.Copy(c, _px, Math.Min(c.Length, _px.Length));
        public Color[] GetPixels() => (Color[])_px.Clone();
        /// <summary>
        /// Empty here, so pixel changes show at once, whereas in Unity Apply is what uploads them
        /// to the GPU.
        /// </summary>
        public void Apply() { }

        static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4);
                Array.Fill(_white._px, Color.white);
                return _white;
            }
        }
        protected override void Copied() => _px = (Color[])_px.Clone();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        internal static void ResetState() => color = Color.white;

        public static void Label(Rect r, string text, GUIStyle style) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { }
    }
}
