using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Agent
{
    /// <summary>
    /// The helpers agents use, under the name their namespace gives them. Most hand on to the
    /// game's Util.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Waits the given game minutes: follows game speed and stops while the game clock stops.
        /// </summary>
        public static IEnumerator WaitForGameMinutes(float time)
        {
            return global::Util.WaitForGameMinutes(time);
        }

        public static IEnumerator WaitForGameSeconds(float time)
        {
            return global::Util.WaitForGameSeconds(time);
        }

        public static Vector2 NearestDriveablePosition(Vector3 current, Vector2 target)
        {
            return global::Util.NearestDriveablePosition(current, target);
        }

        public static Vector2 NearestDriveablePosition(Vector3 current, Zone zone)
        {
            return global::Util.NearestDriveablePosition(current, zone);
        }

        public static List<Vector2> NearestDriveablePositions(Vector3 current, Zone zone)
        {
            return global::Util.NearestDriveablePositions(current, zone);
        }

        public static List<RoadNode> NearestRoadNodes(RoadNode start, Zone zone, int maxCount = 10000)
        {
            return global::Util.NearestRoadNodes(start, zone, maxCount);
        }

        public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Vector3 angles)
        {
            return global::Util.RotatePointAroundPivot(point, pivot, angles);
        }

        public static GameObject Create3D(string prefab, Vector3 coord, GameObject parent = null)
        {
            return global::Util.Create3D(prefab, coord, parent);
        }

        public static string GetRandomBaggageSprite(bool carryon = false, string facing = "Front")
        {
            return global::Util.GetRandomBaggageSprite(carryon, facing);
        }

        /// <summary>
        /// The nearest cell within maxDistance of start that has room for one more thing: a cell
        /// of the zone, or with no zone any walkable cell of the map. False when there is none.
        /// </summary>
        public static bool FindNearestEmptyCell(Vector2 start, out Vector2 target, Zone zone = null, float maxDistance = float.PositiveInfinity)
        {
            target = start;
            float best = float.PositiveInfinity;
            IEnumerable<Vector2> candidates = zone != null ? zone.coordinates : AllWalkableCells();
            foreach (Vector2 v in candidates)
            {
                float distance = Vector2.Distance(start, v);
                Cell cell = Cell.At(v);
                if (distance <= maxDistance && distance < best && cell != null && cell.availableCapacity > 0)
                {
                    best = distance;
                    target = v;
                }
            }
            return best != float.PositiveInfinity;
        }

        static IEnumerable<Vector2> AllWalkableCells()
        {
            for (int y = 0; y < Game.current.size_y; y++)
            {
                for (int x = 0; x < Game.current.size_x; x++)
                {
                    if (Game.current.Map().IsProperty(Cell.Property.Walkable, x, y)) yield return new Vector2(x, y);
                }
            }
        }
    }
}
