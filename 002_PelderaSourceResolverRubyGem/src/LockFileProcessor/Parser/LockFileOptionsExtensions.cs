/*
 * Helpers for the option dictionaries, which map strings to lists, that the Bundler source types
 * read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

public static class LockFileOptionsExtensions
{
    /// <summary>
    /// Picks the first listed key present in the dictionary and returns the first string of its
    /// list. The result is null if no key is present or if that list is null or empty, and later
    /// keys are not tried.
    /// </summary>
    public static string GetKeyOrDefault(this IDictionary<string, IList<string>> options, params string[] key)
    {
        var keyValue = key.Where(options.ContainsKey)
            .Select(k => options[k])
            .FirstOrDefault();
        
        return keyValue?.FirstOrDefault();
    }
    
    /// <summary>
    /// Returns a new dictionary without key and leaves the input untouched; value is default when
    /// the key is absent.
    /// </summary>
    public static IDictionary<TKey,TValue> RemoveKey<TKey,TValue>(this IDictionary<TKey,TValue> options, TKey key, out TValue value)
    {
        value = options.ContainsKey(key) ? options[key] : default;

        return options.ShallowClone(key);
    }

    /// <summary>
    /// The value lists are shared with the source dictionary, not copied.
    /// </summary>
    private static IDictionary<TKey, TValue> ShallowClone<TKey,TValue>(this IDictionary<TKey,TValue> dict, params TKey[] excludingKeys) =>
        dict.Where(k => !excludingKeys.Contains(k.Key)).ToDictionary(k => k.Key, k => k.Value);
}
