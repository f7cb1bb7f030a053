/*
 * Picks the vendor's stall position and facing by trying each entry of Places in order, then
 * caches the first success in Chosen, Position and Yaw. Fits tests one point and facing: rays find
 * ground under nine footprint points, a box overlap finds fixed obstacles, and parking space
 * positions, read once per Find, are compared against the footprint. Ground, IsRoad and IsMoving
 * decide what counts as solid, road or movable. _why keeps the reason for the last rejection for
 * the log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Vehicles;
using ElleFen;
using NPC = Il2CppScheduleOne.NPCs.NPC;

namespace WeekendMarketMod
{
    // ────────────────────────────────────────────────────────────────────────────
    //  SPOT
    //
    //  Where his stand goes, chosen the first time the host needs it.
    //
    //  Each place is searched in rings around its anchor, at four facings, for
    //  the first position whose footprint is level, on solid ground off the
    //  road, clear of fixed obstacles and away from parking spaces.
    // ────────────────────────────────────────────────────────────────────────────
    public static class Spot
    {
        /// <summary>
        /// A candidate place: a display name, a phrase for where it is, the anchor the search rings
        /// start from, and the facing tried first, in degrees about the vertical.
        /// </summary>
        public sealed class Place
        {
            public string Name;
            public string Where;

            public Vector3 Anchor;
            public float Yaw;

            public Place(string name, string where, float x, float y, float z, float yaw)
            {
                Name = name; Where = where; Anchor = new Vector3(x, y, z); Yaw = yaw;
            }
        }

        public static readonly Place[] Places = new[]
        {
            new Place("North overpass east side", "under the north end of the overpass, across from the storage units", -9.5f, 0f, 99.5f, 270f),
            new Place("North overpass east side", "under the north end of the overpass, across from the storage units", -9.5f, 0f, 99.5f, 270f),
            new Place("West bridge chemical plant lot", "in the lot by the old chemical plant at the west bridge", -95f, -4f, 84f, 180f),
        };

        public static Place _chosen;
        public static Vector3 _position;
        public static float _yaw;

        // Why the last candidate was turned down.
        public static string _why = "";

        /// <summary>
        /// Used both as the vendor's spawn point and as the point he is hidden under while he has
        /// no post.
        /// </summary>
        public static Vector3 SpawnGuess => Places[0].Anchor;

        public static Place Chosen { get => _chosen; set => _chosen = value; }
        public static Vector3 Position { get => _position; set => _position = value; }
        public static float Yaw { get => _yaw; set => _yaw = value; }

        // His footprint box, relative to where he stands.
        public static readonly Vector3 FootCenter = new Vector3(-0.25f, 1.45f, -0.1f), FootHalf = new Vector3(2.75f, 1.15f, 2.45f);

        /// <summary>
        /// Only Chosen is cleared; the next Find searches again and overwrites Position and Yaw.
        /// </summary>
        public static void Reset() { Chosen = null; }

        // True once he has a spot.
        public static bool Find()
        {
            // A cached result skips the search. When no place fits, Chosen stays null, so every
            // later call searches again.
            if (Chosen != null) return true;

            var parking = ParkingSpots();
            foreach (var p in Places)
            {
                Vector3 at; float yaw;
                if (Search(p, parking, out at, out yaw))
                {
                    Chosen = p; Position = at; Yaw = yaw;
                    Wm.Log?.Msg($"Rocco's spot: {p.Name} at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}), facing {yaw:0}.");
                    return true;
                }
                // With dev keys on, log why each place was passed over.
                if (Wm.Log != null && FortifyApi.DevKeys) Wm.Log.Msg($"Rocco's spot: {p.Name} doesn't fit ({_why}).");
            }
            return false;
        }

        // Dev: his spot is wherever you stand.
        public static void Here(Vector3 pos, float yaw)
        {
            // Sets the spot directly with no checks, and a later Find keeps it because Chosen is
            // now set.
            Chosen = new Place("In front of you (dev)", "right here", pos.x, pos.y, pos.z, yaw);
            Position = pos; Yaw = yaw;
        }

        public static bool Search(Place p, List<Vector3> parking, out Vector3 pos, out float yaw)
        {
            pos = p.Anchor; yaw = p.Yaw;

            // Rings out from the anchor; on each point, the place's own
            // facing first, then its reverse, then the two sides.
            var rings = new[] { 0f, 2f, 4f, 6f, 8f, 10f };
            var offsets = new[] { 0f, 180f, 90f, -90f };
            foreach (var ring in rings)
            {
                // Points per ring: 1 at the anchor, then max(6, round(2 × radius)), giving 6, 8,
                // 12, 16 and 20 for radii 2 to 10. That makes 63 points and at most 252 Fits calls
                // per place.
                int n = ring <= 0f ? 1 : Mathf.Max(6, Mathf.RoundToInt(ring * 2f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    var c = p.Anchor + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring;
                    foreach (var off in offsets)
                    {
                        float y = p.Yaw + off;
                        Vector3 at;
                        if (Fits(c, y, parking, out at)) { pos = at; yaw = y; return true; }
                    }
                }
            }
            return false;
        }

        public static bool Fits(Vector3 c, float yaw, List<Vector3> parking, out Vector3 at)
        {
            at = c;
            var rot = Quaternion.Euler(0f, yaw, 0f);

            Vector3 g; Collider gcol;
            if (!Ground(c, out g, out gcol)) { _why = "no ground"; return false; }
            if (IsRoad(gcol)) { _why = "road"; return false; }

            // Nine points across the footprint: each needs ground that is not
            // road, and together they must be level within 0.45 m.
            float lo = g.y, hi = g.y;
            for (int i = 0; i < 9; i++)
            {
                // dx and dz run over −0.95, 0 and 0.95, so the samples sit just inside the box.
                // For i = 0 the offset is (−0.25 − 0.95 × 2.75, −0.1 − 0.95 × 2.45) = (−2.86,
                // −2.43).
                float dx = (i % 3 - 1) * 0.95f, dz = (i / 3 - 1) * 0.95f;
                var world = c + rot * new Vector3(FootCenter.x + dx * FootHalf.x, 0f, FootCenter.z + dz * FootHalf.z);
                Vector3 hit;
                Collider col;
                if (!Ground(world, out hit, out col)) { _why = "edge over a drop"; return false; }
                if (IsRoad(col)) { _why = "road under a corner"; return false; }
                lo = Mathf.Min(lo, hit.y); hi = Mathf.Max(hi, hit.y);
            }
            if (hi - lo > 0.45f) { _why = $"not flat ({hi - lo:0.00} m)"; return false; }

            // He stands at the lowest sampled ground height, which may lie up to 0.45 m below the
            // highest sample.
            at = new Vector3(c.x, lo, c.z);

            // Anything fixed inside his box blocks the spot, bar low kerbs
            // and rails and things that move.
            var pf = at + rot * new Vector3(FootCenter.x, FootCenter.y + 0.15f, FootCenter.z);
            // The box is raised 0.15 m and shrunk to half sizes (2.65, 0.9, 2.35), so it spans
            // from 0.7 m to 2.5 m above his feet. Layer 2, Unity's Ignore Raycast layer, and
            // triggers are left out.
            var pH = FootHalf - new Vector3(0.1f, 0.25f, 0.1f);
            foreach (var hit in Physics.OverlapBox(pf, pH, rot, ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                if (hit == null || hit.GetComponent<Terrain>() != null || hit.attachedRigidbody != null) continue;
                if (hit.bounds.max.y < at.y + 0.35f) continue; // a kerb or rail under his feet
                if (IsMoving(hit)) continue;
                _why = $"blocked by {hit.name}";
                return false;
            }

            foreach (var sp in parking)
            {
                // Each space is moved into the stand's frame. It blocks if it lies within the
                // footprint widened by 1.4 m sideways and 2.4 m front to back, and within 3 m
                // vertically; for x that means rel.x between −4.4 and 3.9.
                var rel = Quaternion.Inverse(rot) * (sp - at);
                if (Mathf.Abs(rel.x - FootCenter.x) < FootHalf.x + 1.4f &&
                    Mathf.Abs(rel.z - FootCenter.z) < FootHalf.z + 2.4f &&
                    Mathf.Abs(rel.y) < 3.0f)
                { _why = "on a parking space"; return false; }
            }
            return true;
        }

        // ── GROUND: the down-ray under a point ───────────────────────────
        // The nearest fixed surface under a point, if it lies within 3.5 m
        // of it. Rigidbodies, vehicles, NPCs and players don't count.
        public static bool Ground(Vector3 p, out Vector3 hit, out Collider col)
        {
            hit = p; col = null;

            // The ray starts 6 m above the point and runs 14 m down, so it covers 6 m above to 8 m
            // below. The topmost accepted hit is kept, and it must still lie within 3.5 m of the
            // point's height.
            var hits = Physics.RaycastAll(new Vector3(p.x, p.y + 6f, p.z), Vector3.down, 14f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                if (h.collider == null || h.collider.attachedRigidbody != null || IsMoving(h.collider)) continue;
                if (h.distance < best) { best = h.distance; hit = h.point; col = h.collider; }
            }
            return col != null && Mathf.Abs(hit.y - p.y) < 3.5f;
        }

        // True for the carriageway and its junctions.
        public static bool IsRoad(Collider c)
        {
            if (c == null) return false;
            // Climbs the collider's parents and matches either word in any name, ignoring case. It
            // stops at the two named top-level objects, so names above them are not read.
            for (var t = c.transform; t != null; t = t.parent)
            {
                var n = t.name ?? "";
                if (n.IndexOf("Road", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Intersection", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (n == "Hyland Point" || n == "Map") break;
            }
            return false;
        }

        public static bool IsMoving(Collider c)
        {
            try
            {
                // Any error counts as not moving, so the collider is treated as fixed.
                if (c.GetComponentInParent<LandVehicle>() != null) return true;
                if (c.GetComponentInParent<NPC>() != null) return true;
                if (c.GetComponentInParent<Il2CppScheduleOne.PlayerScripts.Player>() != null) return true;
                // Roots whose names start with wm_ (case-sensitive), the prefix Rocco.Id uses, are
                // skipped like movers.
                if (c.transform.root != null && c.transform.root.name.StartsWith("wm_", StringComparison.Ordinal)) return true;
            }
            catch { }
            return false;
        }

        public static List<Vector3> ParkingSpots()
        {
            // Collects the positions of every spot in each ParkingLot found. If reading fails part
            // way, the spots gathered so far are still returned.
            var o = new List<Vector3>();
            try
            {
                foreach (var lot in UnityEngine.Object.FindObjectsOfType<ParkingLot>())
                {
                    var spots = lot?.ParkingSpots;
                    if (spots == null) continue;
                    for (int i = 0; i < spots.Count; i++)
                        if (spots[i] != null) o.Add(spots[i].transform.position);
                }
            }
            catch (Exception e) { Wm.Log?.Warning("Rocco's spot: couldn't read the parking spaces (" + e.Message + ")."); }
            return o;
        }
    }
}
