/*
 * Copies part of an array from start up to, but not including, end.
 */
using System;

namespace WelbeVel
{
    public static class Extensions
    {
        public static T[] Slice<T>(this T[] source, int start, int end = Int32.MinValue + 1)
        {
            if (end == Int32.MinValue + 1)
            {
                end = source.Length;
            }
            else if (end < 0)
            {
                // A negative end counts back from the length: length 10 with end -2 gives 8, and
                // start 3 then copies 5 items.
                end = source.Length + end;
            }
            var len = end - start;

            var res = new T[len];
            for (var i = 0; i < len; i++)
            {
                res[i] = source[i + start];
            }
            return res;
        }
    }
}
