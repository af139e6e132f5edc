/*
 * Caches localization dictionaries by culture name or by custom language ID. All of them sit in
 * one immutable dictionary, which is replaced as a whole and never changed in place. On a miss,
 * the language is found through LanguageInfo, its dictionary is loaded and the result is stored. A
 * culture or ID that matches no language is also stored, mapped to the default dictionary, so
 * later misses skip the database and resources. Invalidate empties the cache so the next lookups
 * reload.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace Privobex.ProGet.WebApplication;

public static class LanguageCache
{
    /// <summary>
    /// Shared by all threads. Readers see either the old snapshot or the new one, never a
    /// half-updated one.
    /// </summary>
    private static ImmutableDictionary<CacheKey, RuntimeLocalizationDictionary> cache = [];

    public static RuntimeLocalizationDictionary GetDictionary(string culture)
    {
        var key = new CacheKey(culture);

        if (cache?.TryGetValue(key, out var dict) == true)
        {
            return dict;
        }

        // OrderBy on System puts custom languages (false) before built-in ones (true). A custom
        // language with the same culture as a built-in one is therefore chosen first.
        var language = LanguageInfo.GetLanguages().OrderBy(l => l.System).FirstOrDefault(l => l.Culture.Equals(culture, StringComparison.OrdinalIgnoreCase));
        if (language != null)
        {
            // Built-in en-US maps straight to the default dictionary, so its embedded resource is
            // never loaded.
            if (language.System && language.Culture.Equals("en-US", StringComparison.OrdinalIgnoreCase))
            {
                cache = cache.Add(key, RuntimeLocalizationDictionary.Default);
                return RuntimeLocalizationDictionary.Default;
            }

            dict = language.LoadDictionary();
            // If another thread stored this key in the meantime, GetOrAdd keeps that thread's
            // dictionary and returns it, and the one just loaded is discarded.
            dict = ImmutableInterlocked.GetOrAdd(ref cache, key, dict);
            return dict;
        }

        cache = cache.Add(key, RuntimeLocalizationDictionary.Default);
        return RuntimeLocalizationDictionary.Default;
    }

    public static RuntimeLocalizationDictionary GetDictionary(int customLanguageId)
    {
        var key = new CacheKey(customLanguageId);

        if (cache?.TryGetValue(key, out var dict) == true)
        {
            return dict;
        }

        var language = LanguageInfo.GetLanguages().OrderBy(l => l.System).FirstOrDefault(l => l.CustomId == customLanguageId);
        if (language != null)
        {
            dict = language.LoadDictionary();
            dict = ImmutableInterlocked.GetOrAdd(ref cache, key, dict);
            return dict;
        }

        cache = cache.Add(key, RuntimeLocalizationDictionary.Default);
        return RuntimeLocalizationDictionary.Default;
    }

    public static void Invalidate()
    {
        cache = [];
    }

    /// <summary>
    /// Holds either a culture string or an integer ID. Cultures compare case-insensitively, so
    /// "EN-us" and "en-US" share one entry.
    /// </summary>
    private readonly struct CacheKey : IEquatable<CacheKey>
    {
        private readonly object value;

        public CacheKey(string culture)
        {
            this.value = culture;
        }

        public CacheKey(int? customLanguageId)
        {
            this.value = customLanguageId;
        }

        public string Culture => this.value as string;
        public int? CustomLanguageId => this.value as int?;

        public bool Equals(CacheKey other)
        {
            return this.value switch
            {
                int id => id == other.CustomLanguageId,
                _ => string.Equals(Culture, other.Culture, StringComparison.OrdinalIgnoreCase)
            };
        }

        public override bool Equals(object obj)
        {
            return obj is CacheKey i && Equals(i);
        }

        /// <summary>
        /// For cultures, the hash uses the same case-insensitive comparer as Equals. For an ID key,
        /// the hash is the ID itself.
        /// </summary>
        public override int GetHashCode()
        {
            return value switch
            {
                string s => StringComparer.OrdinalIgnoreCase.GetHashCode(s),
                _ => CustomLanguageId.GetValueOrDefault()
            };
        }
    }
}
