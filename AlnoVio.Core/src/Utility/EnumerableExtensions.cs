using System.Collections.Generic;

namespace AlnoVio.Core.Utility
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Splits the sequence into blocks of at most size items, in order. Example: 2,000 items
        /// with size 900 give blocks of 900, 900 and 200; an empty sequence gives no blocks.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> source, int size)
        {
            var block = new List<T>(size);
            foreach (var item in source)
            {
                block.Add(item);
                if (block.Count == size)
                {
                    yield return block;
                    block = new List<T>(size);
                }
            }

            if (block.Count > 0)
                yield return block;
        }
    }
}
