/*
 * Dictionary lookups that return a fallback instead of throwing on a missing or null key.
 */
using System.Collections.Generic;

namespace InovarMais.Core.Extensions.Collections
{
    public static partial class Dictionaries
    {
        /// <summary>The value of the key, or the default given.</summary>
        public static TValue Try<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            TValue value;
            // A null key returns the fallback at once, since TryGetValue would throw on it.
            return key != null && dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static TValue Try<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            // Falls back to default(TValue), so a missing int key and a stored 0 look alike.
            return dictionary.Try(key, default(TValue));
        }
    }
}
