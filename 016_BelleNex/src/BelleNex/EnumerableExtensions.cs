using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace RENRIVAN.Common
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

        /// <summary>
        /// The first item with the smallest key. An empty source throws, as Enumerable.Min does.
        /// </summary>
        public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return SelectBy(source, keySelector, 1);
        }

        /// <summary>
        /// The first item with the largest key. An empty source throws, as Enumerable.Max does.
        /// </summary>
        public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return SelectBy(source, keySelector, -1);
        }

        private static TSource SelectBy<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, int replaceWhen)
        {
            var comparer = Comparer<TKey>.Default;
            using (var en = source.GetEnumerator())
            {
                if (!en.MoveNext())
                    throw new InvalidOperationException("Sequence contains no elements");
                TSource best = en.Current;
                TKey bestKey = keySelector(best);
                while (en.MoveNext())
                {
                    TKey key = keySelector(en.Current);
                    if (Math.Sign(comparer.Compare(bestKey, key)) == replaceWhen)
                    {
                        best = en.Current;
                        bestKey = key;
                    }
                }
                return best;
            }
        }

        /// <summary>
        /// Makes target hold one item for each source item: target items that match no source item
        /// are taken out and handed to removed, and source items that no target item matches get
        /// an item from create, added at the end.
        /// </summary>
        public static void SynchronizeWith<TTarget, TSource>(this IList<TTarget> target, IEnumerable<TSource> source,
            Func<TTarget, TSource, bool> matches, Func<TSource, TTarget> create, Action<TTarget> removed)
        {
            var sourceItems = source.ToList();
            foreach (var item in target.Where(t => !sourceItems.Any(s => matches(t, s))).ToList())
            {
                target.Remove(item);
                removed?.Invoke(item);
            }
            foreach (var sourceItem in sourceItems)
            {
                if (!target.Any(t => matches(t, sourceItem)))
                    target.Add(create(sourceItem));
            }
        }

        /// <summary>
        /// Moves the items into the order of their keys in order. Items whose key is not in order
        /// stay behind the ordered ones.
        /// </summary>
        public static void OrderAs<T, TKey>(this ObservableCollection<T> items, Func<T, TKey> keySelector, IEnumerable<TKey> order)
        {
            int position = 0;
            foreach (TKey key in order)
            {
                for (int i = position; i < items.Count; i++)
                {
                    if (EqualityComparer<TKey>.Default.Equals(keySelector(items[i]), key))
                    {
                        if (i != position)
                            items.Move(i, position);
                        position++;
                        break;
                    }
                }
            }
        }
    }

}
