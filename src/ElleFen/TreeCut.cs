using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace ElleFen
{
    /// <summary>Clears trees off a claimed lot. The game draws trees as GPU instances: each instance's
    /// position comes from its instance-object data's PositionData texture (one RGBAFloat texel of world
    /// XZ per instance). We set the alpha of every texel inside a clearing to zero, and the matching
    /// Tree_* trunk-sound objects are switched off. Reset restores everything.</summary>
    internal static class TreeCut
    {
        // key = "x,z" lot centre. value = clearance radius.
        private static readonly Dictionary<string, (Vector3 centre, float radius)> Clearings = new();
        // once-per-texture: instance id -> (texture, original texels, visible texel count)
        private static readonly Dictionary<int, (Texture2D tex, byte[] orig, int count)> Textures = new();
        // trunks we switched off (restored on revert)
        private static readonly List<GameObject> Trunks = new();
        private static bool _dirty;

        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null) return;
            // A repeated key replaces the earlier clearing. The dirty flag makes the next Update
            // reapply.
            Clearings[key] = (centre, radius);
            _dirty = true;
        }

        public static void Remove(string key)
        {
            // Only an actual removal marks the state dirty.
            if (key != null && Clearings.Remove(key)) _dirty = true;
        }

        /// <summary>Call from your scene-ready / per-frame path (cheap no-op when not dirty).</summary>
        public static void Update()
        {
            if (!_dirty) return;
            // Cleared before Apply, so a failing Apply is not retried every frame. The next Add or
            // Remove triggers it again.
            _dirty = false;
            Apply();
        }

        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var (centre, radius) in Clearings.Values)
            {
                float dx = x - centre.x, dz = z - centre.z;
                float r = radius + pad;
                // The test is strict. With radius 10 and pad 2.5, r = 12.5, so r² = 156.25. A
                // point at dx 12, dz 3 gives 153 and is cleared.
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        private static void Apply()
        {
            int rows = 0, trunksOff = 0;
            try
            {
                Find();

                // 1) GPU instances: zero the alpha of every texel inside a cleared circle, per texture.
                foreach (var kv in Textures)
                {
                    var (tex, orig, count) = kv.Value;
                    if (tex == null) continue;
                    // Always works from the saved original texels, so trees of a removed clearing
                    // come back on the next Apply.
                    var data = new float[orig.Length / 4];
                    Buffer.BlockCopy(orig, 0, data, 0, orig.Length);
                    for (int i = 0; i < count; i++)
                    {
                        // Texel i is four floats: x at o, z at o+2, alpha at o+3.
                        int o = i * 4;
                        // Texels that are already empty in the original are not counted.
                        if (data[o + 3] <= 0) continue;           // empty texel
                        // The 2.5 m pad also takes trees standing just outside the radius.
                        if (!Cleared(data[o], data[o + 2], 2.5f)) continue;
                        data[o + 3] = 0;                          // alpha 0 = the shader draws nothing
                        rows++;
                    }
                    var raw = new byte[orig.Length];
                    Buffer.BlockCopy(data, 0, raw, 0, raw.Length);
                    // The whole buffer is uploaded even when nothing changed, so texels restored
                    // from the original reach the GPU.
                    tex.LoadRawTextureData(new Il2CppStructArray<byte>(raw));
                    tex.Apply(false, false);
                }

                // 2) trunk sounds: one per tree. Only those inside a clearing switch off.
                foreach (var t in Trunks) if (t != null) t.SetActive(true);
                Trunks.Clear();
                // With no clearings only the restore runs, and the summary log below stays silent.
                if (Clearings.Count > 0)
                {
                    foreach (var s in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
                    {
                        // Only rustle-sound objects whose name starts with "Tree" count as trunks.
                        if (s == null || !s.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                        var p = s.transform.position;
                        if (!Cleared(p.x, p.z, 2.5f)) continue;
                        s.gameObject.SetActive(false);
                        Trunks.Add(s.gameObject);
                        trunksOff++;
                    }
                }
            }
            catch (Exception ex)
            {
                FortifyApi.Log($"Trees: couldn't clear the lot ({ex.Message}).");
                // The summary log is skipped on failure. _dirty is already false.
                return;
            }
            if (Clearings.Count > 0)
                FortifyApi.Log($"Trees: {rows} tree(s) cleared off the lot ({trunksOff} trunk(s)).");
        }

        private static void Find()
        {
            // The instancing manager's backed instance objects carry the PositionData texture
            // (one texel of world XZ per instance) and InstanceCount.
            var ids = new List<Il2CppScheduleOne.Instancing.InstanceObjectData>();
            try
            {
                var mgr = UnityEngine.Object.FindObjectOfType<InstancingManager>();
                var all = mgr != null ? mgr.BackedInstanceObjects : null;
                for (int i = 0; all != null && i < all.Count; i++)
                    if (all[i] != null) ids.Add(all[i]);
            }
            catch { }
            foreach (var d in ids)
            {
                try
                {
                    // A null Id reads as empty and is skipped.
                    if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue; // only trees
                    var t = d.PositionData;
                    // only readable RGBAFloat textures
                    if (t == null || !t.isReadable || t.format != TextureFormat.RGBAFloat) continue;
                    int id = t.GetInstanceID();
                    // Each texture is copied only once. Later passes must not overwrite the saved
                    // original with texels this class has already edited.
                    if (Textures.ContainsKey(id)) continue;
                    var raw = t.GetRawTextureData();
                    var copy = new byte[raw.Length];
                    for (int i = 0; i < copy.Length; i++) copy[i] = raw[i];
                    // An RGBAFloat texel is 16 bytes. 4096 bytes hold 256 texels, so an
                    // InstanceCount of 300 is capped at 256.
                    Textures[id] = (t, copy, Math.Min(d.InstanceCount, copy.Length / 16));
                }
                catch { }
            }
        }

        /// <summary>Back to pristine: every texel restored, every trunk back on.</summary>
        public static void Reset()
        {
            try
            {
                foreach (var (tex, orig, _) in Textures.Values)
                {
                    if (tex == null) continue;
                    // Uploads the saved original texels back.
                    tex.LoadRawTextureData(new Il2CppStructArray<byte>(orig));
                    tex.Apply(false, false);
                }
            }
            catch { }
            foreach (var t in Trunks) if (t != null) t.SetActive(true);
            Trunks.Clear();
            // Dropping the cache makes the next Apply re-read the restored textures.
            Textures.Clear();
            Clearings.Clear();
            _dirty = false;
        }
    }
}
