/*
 * List search helpers for enum values that compare through EnumEqualityComparer instead of the
 * list's own equality. The short overloads fill in start and count and pass on to the full forms.
 * ContainsEnum and RemoveEnum build on the forward search.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace calrivio
{
    public static class EnumListExtension
    {
        public static bool ContainsEnum<T>(this List<T> list, T item) where T : struct
        {
            int idx = list.IndexOfEnum(item);
            return idx != -1;
        }

        public static bool RemoveEnum<T>(this List<T> list, T item) where T : struct
        {
            int idx = list.IndexOfEnum(item);
            // Only the first match is removed; later duplicates stay in the list.
            if (idx != -1)
                list.RemoveAt(idx);
            return idx != -1;
        }

        public static int IndexOfEnum<T>(this List<T> list, T item, int startIndex, int count) where T : struct
        {
            if (list == null)
                throw new ArgumentNullException("List");
            int listCount = list.Count;
            if (startIndex < 0 || startIndex > listCount)
                throw new ArgumentOutOfRangeException("ArgumentOutOfRange_Index");
            // Searches from startIndex up to but not including startIndex + count. For a list of
            // 5, start 2 with count 3 checks indices 2, 3 and 4; a count that reaches past the end
            // throws.
            if (count < 0 || count > (listCount - startIndex))
                throw new ArgumentOutOfRangeException("ArgumentOutOfRange_Count");

            EnumEqualityComparer<T> comparer = EnumEqualityComparer<T>.Default;
            for (int i = startIndex, endIndex = startIndex + count; i < endIndex; i++)
            {
                if (comparer.Equals(list[i], item))
                    return i;
            }
            return -1;
        }

        public static int IndexOfEnum<T>(this List<T> list, T item, int startIndex) where T : struct
        {
            return list.IndexOfEnum(item, startIndex, list.Count - startIndex);
        }

        public static int IndexOfEnum<T>(this List<T> list, T item) where T : struct
        {
            return list.IndexOfEnum(item, 0, list.Count);
        }

        public static int LastIndexOfEnum<T>(this List<T> list, T item, int startIndex, int count) where T : struct
        {
            if (list == null)
                throw new ArgumentNullException("List");
            if (list.Count == 0)
            {
                // An empty list accepts startIndex -1 or 0 with count 0, which is what the
                // one-argument overload passes (Count - 1 and Count), and returns -1.
                if ((startIndex != -1) && (startIndex != 0))
                    throw new ArgumentOutOfRangeException("ArgumentOutOfRange_Index");
                if (count != 0)
                    throw new ArgumentOutOfRangeException("ArgumentOutOfRange_Count");
                return -1;
            }
            else
            {
                if ((startIndex < 0) || (startIndex >= list.Count))
                    throw new ArgumentOutOfRangeException("ArgumentOutOfRange_Index");
                if ((count < 0) || (((startIndex - count) + 1) < 0))
                    throw new ArgumentOutOfRangeException("ArgumentOutOfRange_Count");
                EnumEqualityComparer<T> comparer = EnumEqualityComparer<T>.Default;
                // Walks backward over count items, starting at startIndex. Start 5 with count 3
                // checks indices 5, 4 and 3.
                int endIndex = startIndex - count + 1;
                for (int i = startIndex; i >= endIndex; i--)
                {
                    if (comparer.Equals(list[i], item))
                        return i;
                }
                return -1;
            }
        }

        public static int LastIndexOfEnum<T>(this List<T> list, T item, int startIndex) where T : struct
        {
            // A count of startIndex + 1 covers every element from startIndex down to index 0.
            return list.LastIndexOfEnum(item, startIndex, startIndex + 1);
        }

        public static int LastIndexOfEnum<T>(this List<T> list, T item) where T : struct
        {
            return list.LastIndexOfEnum(item, list.Count - 1, list.Count);
        }
    }
}
