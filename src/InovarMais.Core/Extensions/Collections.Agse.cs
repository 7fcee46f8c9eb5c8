using System.Collections.Generic;

namespace InovarMais.Core.Extensions.Collections
{
    public static partial class CollectionExtensions
    {
        /// <summary>The value of the key, or the default when the key is null or absent.</summary>
        public static TValue Try<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            TValue value;
            return key != null && dictionary != null && dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
