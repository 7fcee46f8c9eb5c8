using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarMais.Core.Extensions.Collections
{
    public static partial class CollectionExtensions
    {
        public static bool IsIn(this int value, params int[] values)
        {
            // A null array, passed explicitly, gives false instead of throwing.
            return values != null && values.Contains(value);
        }

        /// <summary>The values joined by commas (for an IN list).</summary>
        public static string ToCsv(this IEnumerable<int> values)
        {
            // Null and an empty sequence both give an empty string.
            return string.Join(",", values ?? Enumerable.Empty<int>());
        }

        /// <summary>Trim that takes null (gives null).</summary>
        public static string SafeTrim(this string value)
        {
            return value == null ? null : value.Trim();
        }
    }
}
