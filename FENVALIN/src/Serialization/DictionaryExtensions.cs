/*
 * Dictionary lookup that returns ifMissing when the dictionary is null or the key is absent.
 */
using System.Collections.Generic;

namespace FENVALIN.Serialization
{
    public static class DictionaryExtensions
    {
        public static V GetOrDefault<K, V>(this Dictionary<K, V> dictionary, K key, V ifMissing = default)
        {
            return (dictionary?.ContainsKey(key) != true) ? ifMissing : dictionary[key];
        }
    }
}
