/*
 * Loads a .glb model embedded in the mod's assembly (resource name = file name) into a GameObject
 * tree: one GameObject per node with its translation, rotation and scale, and a mesh for each
 * triangle primitive, read from POSITION and the indices, with the material's base colour. glTF
 * is right-handed and Unity left-handed, so z is mirrored and triangle winding reversed. The root
 * comes back inactive under the given parent, as a template to instantiate.
 */
using System.Text.Json;
using MelonLoader;
using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// LoadEmbedded is the only way in: the resource is copied into one byte array, the Glb
    /// constructor parses the container, and Build turns its JSON into GameObjects; any exception
    /// from either becomes the logged warning and a null result.
    /// </summary>
    public static class GltfLoader
    {
        /// <summary>Null, with a warning logged, when the model is missing or can't be read.</summary>
        public static GameObject LoadEmbedded(string name, Transform parent)
        {
            try
            {
                using var s = typeof(GltfLoader).Assembly.GetManifestResourceStream(name);
                if (s == null) { MelonLogger.Warning($"Model {name} isn't in the mod."); return null; }
                // s.Length sizes the buffer up front, and ReadExactly either fills it or throws,
                // so a short read ends as the "couldn't be read" warning instead of a half-filled
                // model.
                var b = new byte[s.Length];
                s.ReadExactly(b);
                // The root is named after the resource without its extension, so "stall.glb" gives
                // a root called "stall".
                return new Glb(b).Build(Path.GetFileNameWithoutExtension(name), parent);
            }
            catch (Exception ex) { MelonLogger.Warning($"Model {name} couldn't be read: {ex.Message}"); return null; }
        }

        /// <summary>
        /// One instance holds one parsed file: the raw bytes, the JSON root, where the binary data
        /// starts and a material cache, all shared by Build, Node, AddMesh, Mat and Values.
        /// </summary>
        sealed class Glb
        {
            readonly byte[] _b;
            readonly JsonElement _j;
            /// <summary>
            /// -1 means no BIN chunk was found; Values throws on it, so such a file fails as soon
            /// as any geometry is read.
            /// </summary>
            readonly int _bin = -1;
            readonly Dictionary<int, Material> _mats = new();
            GameObject _root;

            public Glb(byte[] b)
            {
                // Header: magic "glTF", version 2, total length; then chunks of length, type, data.
                if (b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46546C67 || BitConverter.ToUInt32(b, 4) != 2)
                    throw new InvalidDataException("not a glTF 2 binary");
                _b = b;
                // Chunks are read only up to the smaller of the declared length and the real array
                // length, so a header claiming extra bytes can't move reads past the array.
                int end = (int)Math.Min(BitConverter.ToUInt32(b, 8), (uint)b.Length);
                bool json = false;
                // Each chunk is an 8-byte header and then its data. For example, a 100-byte JSON
                // chunk at offset 12 has its data at 20 and the next header at 120; the loop stops
                // when fewer than 8 bytes remain.
                for (int at = 12; at + 8 <= end;)
                {
                    int len = (int)BitConverter.ToUInt32(b, at);
                    uint type = BitConverter.ToUInt32(b, at + 4);
                    at += 8;
                    if (len < 0 || at + len > end) throw new InvalidDataException("chunk runs past the end");
                    // Only the first JSON chunk and the first BIN chunk are kept, and chunks of
                    // other types are stepped over; _bin records where the data begins, past the
                    // header.
                    if (type == 0x4E4F534A && !json) { _j = JsonDocument.Parse(new ReadOnlyMemory<byte>(b, at, len)).RootElement; json = true; }
                    else if (type == 0x004E4942 && _bin < 0) _bin = at;
                    at += len;
                }
                if (!json) throw new InvalidDataException("no JSON chunk");
            }

            public GameObject Build(string name, Transform parent)
            {
                _root = new GameObject(name);
                // The root goes inactive before anything is parented to it, so nothing under the
                // template is drawn.
                _root.SetActive(false);
                if (parent != null) _root.transform.SetParent(parent, false);
                // A file without nodes still gives back an empty, inactive root rather than null.
                if (!_j.TryGetProperty("nodes", out var nodes)) return _root;

                // The scene's root nodes, or else every node that is nobody's child.
                var tops = new List<int>();
                if (_j.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > 0)
                {
                    var sc = scenes[_j.TryGetProperty("scene", out var si) ? si.GetInt32() : 0];
                    if (sc.TryGetProperty("nodes", out var sn)) foreach (var n in sn.EnumerateArray()) tops.Add(n.GetInt32());
                }
                else
                {
                    var kids = new HashSet<int>();
                    foreach (var n in nodes.EnumerateArray())
                        if (n.TryGetProperty("children", out var c)) foreach (var k in c.EnumerateArray()) kids.Add(k.GetInt32());
                    // For example, with nodes 0 to 3 where node 0 lists children 1 and 2, the tops
                    // are 0 and 3.
                    for (int i = 0; i < nodes.GetArrayLength(); i++) if (!kids.Contains(i)) tops.Add(i);
                }
                // A node reached from two parents is built twice, once under each.
                foreach (var i in tops) Node(nodes, i, _root.transform, 0);
                return _root;
            }

            void Node(JsonElement nodes, int i, Transform parent, int depth)
            {
                // A depth cap guards against a file whose nodes loop back on themselves.
                if (depth > 64) return;
                var n = nodes[i];
                var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + i);
                var t = go.transform;
                t.SetParent(parent, false);
                if (n.TryGetProperty("translation", out var p)) t.localPosition = new Vector3(F(p, 0), F(p, 1), -F(p, 2));
                // Mirroring z also reverses the sense of rotations about x and y, so those two
                // quaternion parts are negated while z and w stay.
                if (n.TryGetProperty("rotation", out var q)) t.localRotation = new Quaternion(-F(q, 0), -F(q, 1), F(q, 2), F(q, 3));
                if (n.TryGetProperty("scale", out var s)) t.localScale = new Vector3(F(s, 0), F(s, 1), F(s, 2));
                if (n.TryGetProperty("mesh", out var m)) AddMesh(go, m.GetInt32());
                if (n.TryGetProperty("children", out var kids))
                    foreach (var k in kids.EnumerateArray()) Node(nodes, k.GetInt32(), t, depth + 1);
            }

            /// <summary>The first primitive goes on the node itself, any further ones on child objects.</summary>
            void AddMesh(GameObject go, int index)
            {
                // made counts the meshes built so far on this node: the second primitive goes on
                // child "name_2" and the third on "name_3".
                int made = 0;
                foreach (var prim in _j.GetProperty("meshes")[index].GetProperty("primitives").EnumerateArray())
                {
                    // Primitives with a mode other than 4, or with no positions, are skipped and
                    // do not advance made.
                    if (prim.TryGetProperty("mode", out var mode) && mode.GetInt32() != 4) continue;
                    if (!prim.GetProperty("attributes").TryGetProperty("POSITION", out var pa)) continue;
                    var v = Values(pa.GetInt32());
                    // Values returns components flat, three per vertex, so 12 values make 4
                    // vertices.
                    var verts = new Vector3[v.Length / 3];
                    for (int i = 0; i < verts.Length; i++) verts[i] = new Vector3((float)v[i * 3], (float)v[i * 3 + 1], -(float)v[i * 3 + 2]);

                    int[] tri;
                    // Without indices, the vertices are taken in order, and each run of three
                    // forms a triangle.
                    if (prim.TryGetProperty("indices", out var ia)) tri = Array.ConvertAll(Values(ia.GetInt32()), x => (int)x);
                    else { tri = new int[verts.Length]; for (int i = 0; i < tri.Length; i++) tri[i] = i; }
                    // A trailing partial triangle is dropped: 14 indices become 12, which is four
                    // triangles.
                    Array.Resize(ref tri, tri.Length - tri.Length % 3);
                    // Mirroring z flips each face's winding, and swapping the last two indices
                    // flips it back, so (0,1,2) becomes (0,2,1) and faces keep pointing outward.
                    for (int i = 0; i < tri.Length; i += 3) (tri[i + 1], tri[i + 2]) = (tri[i + 2], tri[i + 1]);

                    var mesh = new Mesh { name = go.name };
                    mesh.vertices = verts;
                    mesh.triangles = tri;
                    // Only POSITION is read from the file, so normals are worked out from the
                    // triangles.
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();

                    var host = go;
                    if (made++ > 0)
                    {
                        host = new GameObject(go.name + "_" + made);
                        host.transform.SetParent(go.transform, false);
                    }
                    host.AddComponent<MeshFilter>().sharedMesh = mesh;
                    // A primitive with no material passes -1, which gives the white material.
                    host.AddComponent<MeshRenderer>().sharedMaterial = Mat(prim.TryGetProperty("material", out var mi) ? mi.GetInt32() : -1);
                }
            }

            /// <summary>One material per glTF material, coloured by its base colour factor; white when there is none.</summary>
            Material Mat(int i)
            {
                // Materials are cached by index, so primitives sharing a glTF material share one
                // Unity Material.
                if (_mats.TryGetValue(i, out var m)) return m;
                var c = Color.white;
                if (i >= 0 && _j.TryGetProperty("materials", out var mats)
                    && mats[i].TryGetProperty("pbrMetallicRoughness", out var pbr) && pbr.TryGetProperty("baseColorFactor", out var f))
                    c = new Color(F(f, 0), F(f, 1), F(f, 2), F(f, 3));
                // _root.name is used here, so Build must have set _root first;
                // DontUnloadUnusedAsset keeps the material when unused assets are cleared.
                m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = _root.name + "_mat" + i, color = c, hideFlags = HideFlags.DontUnloadUnusedAsset };
                return _mats[i] = m;
            }

            /// <summary>Every component of an accessor, in order, read from the BIN chunk through its buffer view.</summary>
            double[] Values(int a)
            {
                if (_bin < 0) throw new InvalidDataException("no BIN chunk");
                var acc = _j.GetProperty("accessors")[a];
                int count = acc.GetProperty("count").GetInt32(), ctype = acc.GetProperty("componentType").GetInt32();
                int comps = acc.GetProperty("type").GetString() switch { "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT4" => 16, _ => 1 };
                // Byte size of one component: 5120 and 5121 take 1, 5122 and 5123 take 2, and
                // every other type takes 4.
                int size = ctype switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };
                var bv = _j.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
                // Offsets count from the start of the BIN data, adding the buffer view's offset
                // and then the accessor's; a missing offset counts as 0.
                int at = _bin + Int(bv, "byteOffset") + Int(acc, "byteOffset");
                int stride = Int(bv, "byteStride");
                // A stride of 0 means the data is packed tight. For example, for a VEC3 of 4-byte
                // floats the stride is 12, so vertex 2's z sits at at + 24 + 8.
                if (stride == 0) stride = size * comps;
                var r = new double[count * comps];
                for (int i = 0; i < count; i++)
                    for (int c = 0; c < comps; c++)
                    {
                        int o = at + i * stride + c * size;
                        // Every component is widened to double so that all types share one array;
                        // a type not listed here throws, even though size gave it 4 bytes.
                        r[i * comps + c] = ctype switch
                        {
                            5126 => BitConverter.ToSingle(_b, o),
                            5125 => BitConverter.ToUInt32(_b, o),
                            5123 => BitConverter.ToUInt16(_b, o),
                            5122 => BitConverter.ToInt16(_b, o),
                            5121 => _b[o],
                            5120 => (sbyte)_b[o],
                            _ => throw new InvalidDataException("component type " + ctype),
                        };
                    }
                return r;
            }

            /// <summary>
            /// A missing property reads as 0, which is what offsets and stride rely on.
            /// </summary>
            static int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetInt32() : 0;
            static float F(JsonElement a, int i) => (float)a[i].GetDouble();
        }
    }
}
