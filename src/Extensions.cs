/*
 * String and list helpers: a substring whose length is clipped to the end of the text, and a
 * shallow list copy.
 */
using System.Collections.Generic;

namespace galnevex.Integrations
{
    internal static class Extensions
    {
        internal static string SafeSubstring(this string value, int startIndex, int length)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Clips the length to the characters left, e.g. "abc", start 1, length 5 gives min(5,
            // 2) = 2, so "bc".
            var len = System.Math.Min(length, value.Length - startIndex);
            if (len < 0)
                len = 0;
            return value.Substring(startIndex, len);
        }

        public static List<T> Clone<T>(this List<T> list) => new List<T>(list.ToArray());
    }
}
