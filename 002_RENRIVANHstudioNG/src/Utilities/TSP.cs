using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.Utilities
{
    public static class TSP
    {
        /// <summary>
        /// Simple greedy/nearest neighbour algorithm for the Traveling Salesman Problem.
        /// </summary>
        /// <typeparam name="T">The type of objects to connect.</typeparam>
        /// <param name="items">Collection of items.</param>
        /// <param name="start">Optional start point. If null, the first item is chosen as start point.</param>
        /// <param name="distance">Function to calculate the distance between two points.</param>
        /// <returns>The items sorted so that each item is the closest to the neigbours.</returns>
        public static List<T> TSPGreedy<T>(IEnumerable<T> items, T start, Func<T, T, double> distance) where T : class
        {
            // Works on a copy, so removing visited items never touches the caller's collection.
            var toVisit = new List<T>(items);
            var result = new List<T>();

            // A start that is not among items is still placed first, and Remove then does nothing.
            // Empty items with a null start give an empty list.
            var currentItem = start ?? toVisit.FirstOrDefault();

            if (currentItem != null)
            {
                result.Add(currentItem);
                toVisit.Remove(currentItem);

                // Each step scans all remaining items, so the route costs O(n²) distance calls.
                while (toVisit.Any())
                {
                    // find closest point:
                    var closest = Nearest(currentItem, toVisit, distance);
                    result.Add(closest);
                    toVisit.Remove(closest);
                    currentItem = closest;
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the closest point according to distance function.
        /// </summary>
        /// <param name="item">Item to find nearest neigbour for.</param>
        /// <param name="items">Collection of all items.</param>
        /// <param name="distance">Function to calculate the distance between two points.</param>
        /// <returns>Neirest neighbour.</returns>
        static T Nearest<T>(T item, IEnumerable<T> items, Func<T, T, double> distance) where T : class
        {
            // Returns null for an empty collection. On ties the first item found wins, since only
            // a strictly smaller distance replaces it.
            T nearest = null;

            using (var enumerator = items.GetEnumerator())
            {
                double bestDistance = 0.0d;

                while (enumerator.MoveNext())
                {
                    var d = distance(item, enumerator.Current);

                    if (nearest == null || d < bestDistance)
                    {
                        nearest = enumerator.Current;
                        bestDistance = d;
                    }
                }
            }

            return nearest;
        }
    }
}
