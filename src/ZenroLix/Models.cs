/*
 * Shared pieces for the mod's models: the holder that keeps loaded templates between saves, box
 * colliders, a navmesh block so people walk around a model, point lights, and a flat round icon
 * for items that have no picture yet.
 */
using UnityEngine;
using UnityEngine.AI;

namespace ZenroLix
{
    public static class Models
    {
        static GameObject _root;

        /// <summary>Kept across scene loads; made again if something destroyed it.</summary>
        public static Transform Root
        {
            get
            {
                if (_root == null)
                {
                    _root = new GameObject("ZenroLix_Models") { hideFlags = HideFlags.DontUnloadUnusedAsset };
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                return _root.transform;
            }
        }

        /// <summary>Center and size are in the object's local space.</summary>
        public static void AddBoxCollider(GameObject go, Vector3 center, Vector3 size)
        {
            var c = go.AddComponent<BoxCollider>();
            c.center = center;
            c.size = size;
        }

        /// <summary>Cuts a box out of the navmesh, so NPCs path around the object instead of through it.</summary>
        public static void NavBlock(GameObject go, Vector3 center, Vector3 size)
        {
            var o = go.AddComponent<NavMeshObstacle>();
            o.shape = NavMeshObstacleShape.Box;
            o.center = center;
            o.size = size;
            o.carving = true;
        }

        public static Light AddPointLight(Transform parent, string name, Vector3 pos, float range, float intensity, Color color)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            var l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>A 64x64 disc of the colour with a darker rim, on a clear background.</summary>
        public static Sprite FallbackIcon(Color c)
        {
            const int n = 64;
            var px = new Color[n * n];
            var rim = new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 1f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x - n / 2f + 0.5f, dy = y - n / 2f + 0.5f, d = Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * n + x] = d > 28f ? Color.clear : d > 24f ? rim : new Color(c.r, c.g, c.b, 1f);
                }
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.SetPixels(px);
            t.Apply();
            var s = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }
    }
}
