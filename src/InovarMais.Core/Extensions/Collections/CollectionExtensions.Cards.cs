using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarMais.Core.Extensions.Collections
{
    /// <summary>Dictionary look-ups with a default.</summary>
    public static partial class Dictionaries
    {
        /// <summary>The value of the key, or the default when the dictionary lacks it (CollectionExtensions.Try).</summary>
        public static TValue Try<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            return dictionary.Try(key, defaultValue);
        }
    }

    public static partial class CollectionExtensions
    {
        public static bool IsIn(this int value, params int[] values)
        {
            return values != null && values.Contains(value);
        }

        /// <summary>The values joined by commas (for an IN list).</summary>
        public static string ToCsv(this IEnumerable<int> values)
        {
            return string.Join(",", values ?? Enumerable.Empty<int>());
        }

        /// <summary>Trim that takes null (gives null).</summary>
        public static string SafeTrim(this string value)
        {
            return value == null ? null : value.Trim();
        }
    }
}
