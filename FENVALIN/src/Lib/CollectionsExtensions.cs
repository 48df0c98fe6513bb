/*
 * Adds bulk push and enqueue for stacks and queues, and groups items whose decimal keys fall
 * within a tolerance. GroupWithTolerance sorts the items, then walks one shared enumerator. Each
 * BuildGroupEnumerable consumes a run from that enumerator and reports through HasNext whether
 * items remain. The groups must be used in order, because each one starts where the previous one
 * stopped.
 */
namespace FENVALIN.Lib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public static class CollectionsExtensions
    {
        public static void PushRange<T>(this Stack<T> stack, IEnumerable<T> range)
        {
            foreach(var item in range)
                stack.Push(item);
        }

        public static void EnqueueRange<T>(this Queue<T> queue, IEnumerable<T> range)
        {
            foreach (var item in range)
                queue.Enqueue(item);
        }

        /// <summary>
        /// Groups are anchored to their first element, not chained. With keys 1.0, 1.4, 1.8 and
        /// tolerance 0.5, the groups are {1.0, 1.4} and {1.8}. Empty input yields no groups.
        /// </summary>
        public static IEnumerable<IGrouping<decimal, T>> GroupWithTolerance<T>(this IEnumerable<T> e, decimal tolerance, Func<T, decimal> getKeyValue)
        {
            using var er = e.OrderBy(r => getKeyValue(r)).GetEnumerator();
            if (er.MoveNext())
            {
                BuildGroupEnumerable<T> group;
                do
                {
                    group = new(er, tolerance, getKeyValue);
                    // The key is computed from Current before ToList advances the enumerator, so
                    // it is the group's first key. ToList must finish before HasNext is read and
                    // before the next group reuses the enumerator.
                    yield return new Grouping<decimal, T>(getKeyValue(er.Current), group.ToList());
                }
                while (group.HasNext);
            }
        }
    }

    /// <summary>
    /// This is single-use: enumerating it advances the shared enumerator, which must already sit on
    /// a valid element. HasNext stays false until it has been enumerated.
    /// </summary>
    internal class BuildGroupEnumerable<T> : IEnumerable<T>
    {
        private readonly IEnumerator<T> __er;
        private readonly decimal __tolerance;
        private Func<T, decimal> __getKeyValue;

        public bool HasNext { get; private set; }

        public BuildGroupEnumerable(IEnumerator<T> er, decimal tolerance, Func<T, decimal> getKeyValue)
        {
            __er = er;
            __tolerance = tolerance;
            __getKeyValue = getKeyValue;
        }

        public IEnumerator<T> GetEnumerator()
        {
            var first = __er.Current;
            do
            {
                yield return __er.Current;
                // HasNext keeps its last value when the run stops early, which tells the caller
                // that Current already holds the next group's first item.
                HasNext = __er.MoveNext();
            }
            while (HasNext && Math.Abs(__getKeyValue(first) - __getKeyValue(__er.Current)) <= __tolerance);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Exposes an already-built element list together with its key, so GroupWithTolerance can
    /// return IGrouping values.
    /// </summary>
    public class Grouping<TKey, TElement> : IGrouping<TKey, TElement>
    {
        public TKey Key { get; }
        private IEnumerable<TElement> __elements;

        public Grouping(TKey key, IEnumerable<TElement> elements)
        {
            Key = key;

            __elements = elements;
        }

        public IEnumerator<TElement> GetEnumerator() => __elements.GetEnumerator();
        
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
