/*
 * Finds places in and around the truck for the terminal and for spawned items, using physics
 * queries against the level's static geometry. Center drops a ray onto the truck floor, and every
 * search starts from that point. FloorPoints samples a grid of floor spots once per LevelGenerator
 * instance and caches them in a shared list, which FloorSpot and BigSpot then reuse. FindWall
 * casts rays outward from the center, scores each wall hit, and uses Flat to reject uneven faces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TruckItemTerminal
{
    internal static class Truck
    {
        /// <summary>
        /// Only the Default layer counts as fixed geometry for floor, wall and line-of-sight tests;
        /// SolidMask adds the grabbable-object layers so that spots already taken by objects are
        /// refused.
        /// </summary>
        internal static readonly int StaticMask = LayerMask.GetMask("Default");
        internal static readonly int PlayerMask = LayerMask.GetMask("Player");
        internal static readonly int SolidMask = LayerMask.GetMask("Default", "PhysGrabObject",
            "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
        /// <summary>
        /// Inside queries this layer with triggers included, so room volumes are found even when
        /// their colliders are triggers.
        /// </summary>
        private static readonly int roomMask = LayerMask.GetMask("RoomVolume");

        /// <summary>
        /// The floor cache is keyed on the identity of the LevelGenerator instance, so a new level
        /// rebuilds it.
        /// </summary>
        private static LevelGenerator cachedLevel;
        private static readonly List<Vector3> floor = new List<Vector3>();

        /// <summary>
        /// Prefers the truck screen, falls back to the safety spawn point, and is null when neither
        /// exists.
        /// </summary>
        internal static Transform Anchor => TruckScreenText.instance != null
            ? TruckScreenText.instance.transform
            : TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform : null;

        internal static Vector3 Center
        {
            get
            {
                // Without a spawn point the start is one meter behind the anchor's facing, or the
                // world origin if there is no anchor at all.
                var from = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position
                    : Anchor != null ? Anchor.position - Anchor.forward : Vector3.zero;
                // The ray starts half a meter up and reaches 4 m down; on a miss the unsnapped
                // start point is returned.
                return Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out var ground, 4f,
                        StaticMask, QueryTriggerInteraction.Ignore)
                    ? ground.point : from;
            }
        }

        internal static float Yaw => TruckSafetySpawnPoint.instance != null
            ? TruckSafetySpawnPoint.instance.transform.eulerAngles.y : 0f;

        internal static bool Inside(Vector3 p)
        {
            // A 5 cm sphere is enough to test a point; the point counts as inside if any volume it
            // touches belongs to a room with its Truck flag set.
            foreach (var c in Physics.OverlapSphere(p, 0.05f, roomMask, QueryTriggerInteraction.Collide))
            {
                var room = c.GetComponentInParent<RoomVolume>();
                if (room != null && room.Truck) return true;
            }
            return false;
        }

        /// <summary>
        /// The ray runs from 1 m above referenceY down to 0.6 m below it. It accepts only hits
        /// within 0.35 m of that height on faces with normal.y above 0.8, so a hit 0.3 m up passes
        /// and one 0.5 m down fails. point holds the hit even when the test fails.
        /// </summary>
        private static bool Floor(Vector3 p, float referenceY, out Vector3 point)
        {
            point = p;
            if (!Physics.Raycast(new Vector3(p.x, referenceY + 1f, p.z), Vector3.down, out var hit, 1.6f,
                StaticMask, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            return Mathf.Abs(hit.point.y - referenceY) < 0.35f && hit.normal.y > 0.8f;
        }

        private static List<Vector3> FloorPoints()
        {
            // The cache is reused only when it is non-empty, so a level that yields no points is
            // sampled again on every call.
            if (ReferenceEquals(cachedLevel, LevelGenerator.Instance) && floor.Count > 0) return floor;
            cachedLevel = LevelGenerator.Instance;
            floor.Clear();
            var center = Center;
            // The truck-volume test is enforced only when the center itself lies in a truck room,
            // so scenes without such a volume still get points.
            var inTruck = Inside(center + Vector3.up);
            // The bound of 2.11 absorbs float drift, giving 13 steps per axis from -2.1 to 2.1,
            // which is 169 samples.
            for (var dx = -2.1f; dx <= 2.11f; dx += 0.35f)
                for (var dz = -2.1f; dz <= 2.11f; dz += 0.35f)
                {
                    if (!Floor(center + new Vector3(dx, 0, dz), center.y, out var point)) continue;
                    if (inTruck && !Inside(point + Vector3.up)) continue;
                    // This rejects spots without headroom or hidden from the center at 1 m height.
                    if (Physics.CheckSphere(point + Vector3.up * 0.4f, 0.25f, StaticMask, QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.Linecast(center + Vector3.up, point + Vector3.up, StaticMask, QueryTriggerInteraction.Ignore)) continue;
                    floor.Add(point);
                }
            return floor;
        }

        internal static Vector3 FloorSpot()
        {
            var points = FloorPoints();
            if (points.Count == 0) return Center + Vector3.up;
            // A random starting index spreads successive picks over the grid.
            var start = Random.Range(0, points.Count);
            // Three heights are tried above each point: 0.35, 0.8 and 1.25 m. The first 0.25 m
            // sphere free of objects and players wins; if every one is blocked, the result is 1.4
            // m above the start point.
            for (var tier = 0; tier < 3; tier++)
                for (var i = 0; i < points.Count; i++)
                {
                    var candidate = points[(start + i) % points.Count] + Vector3.up * (0.35f + tier * 0.45f);
                    if (!Physics.CheckSphere(candidate, 0.25f, SolidMask | PlayerMask, QueryTriggerInteraction.Ignore))
                        return candidate;
                }
            return points[start] + Vector3.up * 1.4f;
        }

        internal static Vector3 BigSpot(bool vehicle)
        {
            var center = Center;
            // CheckBox takes half extents, so a vehicle needs a 2 × 1.2 × 2.8 m box, turned to the
            // truck's yaw.
            var size = vehicle ? new Vector3(1f, 0.6f, 1.4f) : new Vector3(0.5f, 0.4f, 0.75f);
            var rotation = Quaternion.Euler(0, Yaw, 0);
            var blocked = SolidMask | PlayerMask;
            // Non-vehicles try the cached floor points first, in list order; vehicles go straight
            // to the ring search.
            if (!vehicle)
                foreach (var point in FloorPoints())
                    if (!Physics.CheckBox(point + Vector3.up * (size.y + 0.08f), size, rotation,
                        blocked, QueryTriggerInteraction.Ignore)) return point + Vector3.up * 0.4f;
            // There are 11 rings, from 2 m out to 9.5 m in steps of 0.75 m, each with 16
            // directions 22.5° apart. Each spot must be visible from the center at 1.2 m height.
            for (var distance = 2f; distance <= 10f; distance += 0.75f)
                for (var a = 0; a < 16; a++)
                {
                    if (!Floor(center + Quaternion.Euler(0, a * 22.5f, 0) * Vector3.forward * distance,
                        center.y, out var point)) continue;
                    if (Physics.Linecast(center + Vector3.up * 1.2f, point + Vector3.up * 1.2f,
                        StaticMask, QueryTriggerInteraction.Ignore)) continue;
                    // The box is raised by its half height plus 8 cm so it clears the floor; the
                    // returned point is always 0.4 m above the floor, whatever the size.
                    if (!Physics.CheckBox(point + Vector3.up * (size.y + 0.08f), size, rotation,
                        blocked, QueryTriggerInteraction.Ignore)) return point + Vector3.up * 0.4f;
                }
            return center + Vector3.up * 0.8f;
        }

        /// <summary>
        /// Returns false, with zero position and identity rotation, when no wall qualifies.
        /// </summary>
        internal static bool FindWall(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero; rotation = Quaternion.identity;
            var center = Center;
            var inTruck = Inside(center + Vector3.up);
            // Each ray origin is the center or one of up to 8 points one meter away at 45° steps,
            // kept only if nothing static lies between it and the center.
            var starts = new List<Vector3> { center };
            for (var i = 0; i < 8; i++)
            {
                var p = center + Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                if (!Physics.Linecast(center + Vector3.up * 1.2f, p + Vector3.up * 1.2f,
                    StaticMask, QueryTriggerInteraction.Ignore)) starts.Add(p);
            }
            var objects = new List<Vector3>();
            if (TruckScreenText.instance != null) objects.Add(TruckScreenText.instance.transform.position);
            if (ChargingStation.instance != null) objects.Add(ChargingStation.instance.transform.position);
            if (TruckHealer.instance != null) objects.Add(TruckHealer.instance.transform.position);
            var door = Object.FindFirstObjectByType<TruckDoor>();
            if (door) objects.Add(door.doorMesh != null ? door.doorMesh.position : door.transform.position);
            var best = float.MaxValue;
            foreach (var start in starts)
                for (var a = 0; a < 36; a++)
                {
                    var eye = start + Vector3.up * 1.25f;
                    // Each origin casts 36 rays, 10° apart, at eye height and up to 5 m.
                    if (!Physics.Raycast(eye, Quaternion.Euler(0, a * 10f, 0) * Vector3.forward, out var hit,
                        5f, StaticMask, QueryTriggerInteraction.Ignore)) continue;
                    // Refuses faces that are not near-vertical, door parts, spots outside the
                    // truck room, and walls without floor 0.6 m in front.
                    if (Mathf.Abs(hit.normal.y) > 0.15f) continue;
                    if (hit.collider.GetComponentInParent<TruckDoor>()) continue;
                    var n = new Vector3(hit.normal.x, 0, hit.normal.z).normalized;
                    if (inTruck && !Inside(hit.point + n * 0.4f)) continue;
                    if (!Floor(hit.point + n * 0.6f, center.y, out _)) continue;
                    var penalty = 0f;
                    foreach (var o in objects)
                    {
                        var distance = Vector3.Distance(o, hit.point);
                        // Each listed object within 1 m adds (1 − d) × 20, so an object 0.5 m away
                        // adds 10 to the score.
                        if (distance < 1f) penalty += (1f - distance) * 20f;
                    }
                    var score = Vector3.Distance(center + Vector3.up * 1.25f, hit.point) + penalty;
                    // The cheaper score test runs first, so the flatness and clearance casts
                    // happen only for a candidate that would beat the best so far.
                    if (score >= best || !Flat(hit.point, n)) continue;
                    // Forward points out of the wall into the room.
                    var orientation = Quaternion.LookRotation(n);
                    // This box of half extents 0.36 × 0.3 × 0.32, centered 0.4 m out from the
                    // wall, must be free of objects.
                    if (Physics.CheckBox(hit.point + n * 0.4f, new Vector3(0.36f, 0.3f, 0.32f),
                        orientation, SolidMask, QueryTriggerInteraction.Ignore)) continue;
                    best = score;
                    position = hit.point;
                    rotation = orientation;
                }
            return best < float.MaxValue;
        }

        private static bool Flat(Vector3 point, Vector3 n)
        {
            // Four rays start 0.4 m in front of the wall, at corners ±0.3 m sideways and ±0.22 m
            // vertically. Each is cast back toward the wall and must hit at 0.4 m within 5 cm, so
            // the face is even across a 0.6 × 0.44 m area.
            var side = Vector3.Cross(Vector3.up, n);
            for (var i = 0; i < 4; i++)
            {
                var origin = point + side * (i < 2 ? -0.3f : 0.3f)
                    + Vector3.up * (i % 2 == 0 ? -0.22f : 0.22f) + n * 0.4f;
                if (!Physics.Raycast(origin, -n, out var hit, 0.6f, StaticMask, QueryTriggerInteraction.Ignore))
                    return false;
                if (Mathf.Abs(hit.distance - 0.4f) > 0.05f) return false;
            }
            return true;
        }
    }
}
