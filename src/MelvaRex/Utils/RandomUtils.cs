/*
 * Random picks and in-place shuffling built on UnityEngine.Random.Range, whose int overload
 * excludes its upper bound, so each helper passes a count, a length or an inclusive limit plus one
 * as that bound.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex.Utils
{
    public class RandomUtils
    {
        public static void Shuffle<T>(IList<T> list, int numberToShuffle = -1)
        {
            if (numberToShuffle == 0)
            {
                return;
            }
            
            // A negative count or one above list.Count shuffles the whole list; otherwise only the
            // first numberToShuffle slots get elements drawn from the whole list, e.g. 5 items and
            // 2 fill slots 0 and 1 at random.
            if (numberToShuffle < 0 || numberToShuffle > list.Count)
            {
                numberToShuffle = list.Count;
            }
            for (int i = 0; i < numberToShuffle; ++i)
            {
                int r = Random.Range(i, list.Count);
                T tmp = list[r];
                list[r] = list[i];
                list[i] = tmp;
            }
        }

        public static T FromEnum<T>()
        {
            int length = EnumUtils.Length<T>();
            return EnumUtils.GetValue<T>(Random.Range(0, length));
        }

        public static T FromList<T>(IList<T> list)
        {
            int index = Random.Range(0, list.Count);
            return list[index];
        }

        public static T FromArray<T>(T[] arr)
        {
            int index = Random.Range(0, arr.Length);
            return arr[index];
        }

        /// <summary>
        /// One is added because Range excludes its max: FromRange(1, 6) yields 1 to 6, and Bool
        /// uses FromRange(0, 1).
        /// </summary>
        public static int FromRange(int from, int to) // including int "to"
        {
            return Random.Range(from, to + 1);
        }

        public static bool Bool() => FromRange(0, 1) == 1;
    }
}
