/*
 * Describes a UI language that can be chosen and loads its localization dictionary on demand. A
 * language is either built in, read from a gzip-compressed XML resource embedded in the assembly,
 * or custom, stored in the database. A language counts as built in exactly when it has no custom
 * ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication;

public sealed class LanguageInfo
{
    /// <summary>
    /// A database row always sets CustomId, so languages built here are custom and System is false.
    /// </summary>
    public LanguageInfo(CustomLanguages_Slim d)
    {
        this.CustomId = d.CustomLanguage_Id;
        this.Culture = d.Culture_Name;
        this.NativeName = d.Language_Name;
        this.Active = d.Active_Indicator;
    }

    public LanguageInfo(string culture, string nativeName, bool active = true)
    {
        this.Culture = culture;
        this.NativeName = nativeName;
        this.Active = active;
    }

    public int? CustomId { get; }
    public string Culture { get; }
    public string NativeName { get; }
    public bool System => !CustomId.HasValue;
    public bool Active { get; }

    public static IEnumerable<LanguageInfo> GetLanguages()
    {
        // Built-in languages come first. The sequence is lazy, so each enumeration reads the
        // resources and queries the database again.
        return GetSystemLanguages().Concat(DB.CustomLanguages_GetLanguages().Select(l => new LanguageInfo(l)));
    }

    public static LanguageInfo GetCustomLanguage(int customLanguageId)
    {
        return GetLanguages().FirstOrDefault(l => l.CustomId == customLanguageId);
    }

    public static LanguageInfo GetSystemLanguage(string culture)
    {
        return GetSystemLanguages().FirstOrDefault(l => l.Culture.Equals(culture, StringComparison.OrdinalIgnoreCase));
    }

    public RuntimeLocalizationDictionary LoadDictionary()
    {
        // A custom language is read from the database again here and its XML text is parsed. The
        // result is null if the row is gone.
        if (this.CustomId.HasValue)
        {
            var language = DB.CustomLanguages_GetLanguage(this.CustomId);
            if (language == null)
                return null;

            using var reader = new StringReader(language.CustomLanguage_Xml);
            return RuntimeLocalizationDictionary.Load(reader);
        }
        else
        {
            // The resource name is built from Culture. A culture such as "de-DE" therefore needs a
            // resource ending in "de-DE.xml.gz".
            using var gz = new GZipStream(typeof(RuntimeLocalizationDictionary).Assembly.GetManifestResourceStream($"Privobex.ProGet.WebApplication.Localization.Languages.{this.Culture}.xml.gz"), CompressionMode.Decompress);
            {
                if (gz == null)
                    return null;

                return RuntimeLocalizationDictionary.Load(gz);
            }
        }
    }

    /// <summary>
    /// Every embedded resource with the localization prefix and the ".xml.gz" suffix is
    /// decompressed and loaded, with the extra true argument, only to read its culture and native
    /// name. Each stream is disposed when enumeration moves on to the next resource.
    /// </summary>
    private static IEnumerable<LanguageInfo> GetSystemLanguages()
    {
        var resources = typeof(RuntimeLocalizationDictionary).Assembly.GetManifestResourceNames()
            .Where(c => c.StartsWith("Privobex.ProGet.WebApplication.Localization.Languages.") && c.EndsWith(".xml.gz"));

        foreach (var resource in resources)
        {
            using var stream = new GZipStream(typeof(RuntimeLocalizationDictionary).Assembly.GetManifestResourceStream(resource), CompressionMode.Decompress);
            var info = RuntimeLocalizationDictionary.Load(stream, true);
            yield return new LanguageInfo(info.Culture, info.Language);
        }
    }
}
