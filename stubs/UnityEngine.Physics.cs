// Stand-in for the Unity engine (UnityEngine): colliders and physics queries against box colliders.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space box: centre and three half-axis vectors.
        internal virtual bool Box(out Vector3 c, out Vector3[] ax) { c = default; ax = null; return false; }

        public Bounds bounds
        {
            get
            {
                // Any collider other than BoxCollider gets a zero-size box at its transform's
                // position here, while Unity reports the collider's real world-space bounds.
                if (!Box(out var c, out var ax)) return new Bounds(transform.position, Vector3.zero);
                var e = new Vector3();
                foreach (var a in ax) e += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
                return new Bounds(c, e * 2f);
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Box(out Vector3 c, out Vector3[] ax)
        {
            var m = transform.localToWorldMatrix;
            c = m.MultiplyPoint3x4(center);
            ax = new[]
            {
                m.MultiplyVector(new Vector3(size.x / 2, 0, 0)),
                m.MultiplyVector(new Vector3(0, size.y / 2, 0)),
                m.MultiplyVector(new Vector3(0, 0, size.z / 2)),
            };
            return true;
        }

        // Slab test in the box's local space; a ray starting inside does not hit.
        internal bool Hit(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = 0; normal = default;
            var w2l = transform.worldToLocalMatrix;
            Vector3 lo = w2l.MultiplyPoint3x4(o), ld = w2l.MultiplyVector(d), min = center - size / 2, max = center + size / 2;
            float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < min[i] || lo[i] > max[i]) return false; continue; }
                float t1 = (min[i] - lo[i]) / ld[i], t2 = (max[i] - lo[i]) / ld[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tin) { tin = t1; axis = i; sign = s; }
                tout = Math.Min(tout, t2);
            }
            if (axis < 0 || tin > tout || tin < 0) return false;
            dist = tin;
            var n = new Vector3(); n[axis] = sign;
            normal = (transform.rotation * n).normalized;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            foreach (var g in GameObject.All.ToArray())
                if (g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                    foreach (var c in g.comps.OfType<Collider>().ToArray())
                        if (c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<RaycastHit>();
            dir = dir.normalized;
            foreach (var c in Live(layerMask, q))
                if (c is BoxCollider b && b.Hit(origin, dir, out var d, out var n) && d <= maxDistance)
                    r.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            return r.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, dir, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);

        // Oriented boxes overlap unless one of the 15 separating axes parts them.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var a = new[] { orientation * new Vector3(halfExtents.x, 0, 0), orientation * new Vector3(0, halfExtents.y, 0), orientation * new Vector3(0, 0, halfExtents.z) };
            var r = new List<Collider>();
            foreach (var c in Live(layerMask, q))
                if (c.Box(out var bc, out var b) && !Separated(center, a, bc, b)) r.Add(c);
            return r.ToArray();
        }

        static bool Separated(Vector3 ca, Vector3[] a, Vector3 cb, Vector3[] b)
        {
            var axes = new List<Vector3>(a.Concat(b));
            foreach (var x in a) foreach (var y in b) axes.Add(Vector3.Cross(x, y));
            var d = cb - ca;
            foreach (var l in axes)
            {
                if (l.sqrMagnitude < 1e-12f) continue;
                float ra = a.Sum(v => Math.Abs(Vector3.Dot(v, l))), rb = b.Sum(v => Math.Abs(Vector3.Dot(v, l)));
                if (Math.Abs(Vector3.Dot(d, l)) > ra + rb) return true;
            }
            return false;
        }
    }
}
