using System;
using System.Collections.Generic;
using System.Linq;


namespace BelleNex
{
    /// <summary>
    /// Provides additional foreach method, which invokes action on each element in IEnumerable
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Iterates through every item in source and invokes action on each.
        /// Also returns the source collection so it may be used in a call chain.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">Source collection</param>
        /// <param name="action">Action to perform</param>
        /// <returns>Original collection</returns>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // Source is enumerated eagerly here, unlike Where or Select; a lazy source is walked
            // again by whoever consumes the returned sequence.
            if (action == null)
                throw new ArgumentNullException("action");

            foreach (T item in source)
            {
                action(item);
            }

            return source;
        }

        /// <summary>
        /// Checks for null and empty
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumeration"></param>
        /// <returns></returns>
        public static bool HasElements<T>(this IEnumerable<T> enumeration)
        {
            // Null counts as having no elements, so callers need no separate null check.
            return enumeration != null && enumeration.Any();
        }

        /// <summary>
        /// Compares by reference, not Equals, because of the class constraint with the != operator.
        /// </summary>
        public static IEnumerable<T> Except<T>(this IEnumerable<T> source, T elem) where T:class
        {
            return Enumerable.Where(source, e => e != elem);
        }

        /// <summary>
        /// Keeps the first item seen for each key; later items with an equal key are dropped. Lazy,
        /// so the key selector runs only as items are consumed.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> hashSet = new HashSet<TKey>();
            foreach (TSource item in source)
            {
                if (hashSet.Add(keySelector(item)))
                    yield return item;
            }
        }
    }

}
