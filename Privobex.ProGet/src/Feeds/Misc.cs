namespace Privobex.ProGet.Feeds;

using System;
using System.Collections.Generic;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib;
using Privobex.Serialization;

/// <summary>
/// Connector settings persisted as XML. Older stored settings are upgraded through
/// OnDeserializedMissingProperties.
/// </summary>
public sealed class ConnectorConfig : IMissingPersistentPropertyHandler
{
    [Persistent]
    public int Timeout { get; set; } = 10;

    [Persistent]
    public string? UserName { get; set; }

    /// <summary>
    /// Stored encrypted by the persistence layer. Older records keep the password under
    /// LegacyPassword instead, which is handled on load.
    /// </summary>
    [Persistent(Encrypted = true)]
    public string? Password { get; set; }

    [Persistent]
    public string[]? AllowFilter { get; set; }

    [Persistent]
    public string[]? DenyFilter { get; set; }

    [Persistent]
    public bool MetadataCacheEnabled { get; set; }

    [Persistent]
    public int? MetadataCacheMinutes { get; set; }

    [Persistent]
    public int? MetadataCacheEntryCount { get; set; }

    [Persistent]
    public ConnectorFilterMode FilterMode { get; set; }

    [Persistent]
    public bool StripSymbols { get; set; }

    [Persistent]
    public bool OmitInvalidVersions { get; set; }

    [Persistent]
    public bool? UseBearerAuth { get; set; }

    /// <summary>
    /// Used by docker connectors to determine whether the catalog API is less privileged
    /// than the Catalog/Search API
    /// </summary>
    [Persistent]
    public bool? AllowDockerRepositoryListing { get; set; }

    /// <summary>
    /// Used by the Docker connector to determine whether the remote registry
    /// uses a "library" prefix even for non-library containers.
    /// For example, GitLab registry does not use this pattern.
    /// </summary>
    [Persistent]
    public bool? NoLibraryPrefix { get; set; }

    [Persistent]
    public bool? ExactMatchOnly { get; set; }

    [Persistent]
    public int? CondaMinCachePeriod { get; set; }

    [Persistent]
    public bool OmitInvalidPackages { get; set; }

    [Persistent] public string? Distro { get; set; }
    [Persistent] public string? Components { get; set; }

    [Persistent]
    public string? PypiSimpleApi { get; set; }

    [Persistent]
    public int IndexPollRate { get; set; }

    /// <summary>
    /// Read V5 config from the Configuration XML blob.
    /// </summary>
    public static ConnectorConfig FromXml(string xml)
    {
        // Blank or whitespace XML gives a default config instead of a parse error.
        if (!string.IsNullOrWhiteSpace(xml))
        {
            try
            {
                // Any parse failure is swallowed and falls through to a default config, so broken
                // stored settings never stop a connector from loading.
                return Persistence.DeserializeFromPersistedObjectXml<ConnectorConfig>(xml, true);
            }
            catch
            {
            }
        }

        return new();
    }
    /// <summary>
    /// Write V5 config to Configuration XML blob.
    /// </summary>
    public string ToXml()
    {
        // Empty strings and arrays are turned into null so they are left out of the saved XML, the
        // same as unset values.
        if (string.IsNullOrEmpty(this.UserName))
            this.UserName = null;
        if (this.Password?.Length == 0)
            this.Password = null;
        if (this.AllowFilter?.Length == 0)
            this.AllowFilter = null;
        if (this.DenyFilter?.Length == 0)
            this.DenyFilter = null;

        if (this.MetadataCacheEnabled)
        {
            // Caching is on, so missing limits get defaults of 30 minutes and 100 entries. Values
            // already set are kept.
            this.MetadataCacheMinutes ??= 30;
            this.MetadataCacheEntryCount ??= 100;
        }
        else
        {
            // Caching is off, so the limits are cleared and are not saved.
            this.MetadataCacheMinutes = null;
            this.MetadataCacheEntryCount = null;
        }

        return Persistence.SerializeToPersistedObjectXml(this);
    }

    /// <summary>
    /// Rebuilds the single-list form: allow filters as they are, then deny filters with a "!"
    /// prefix. For example, allow ["a"] and deny ["b"] give ["a", "!b"]. SetRawFilters reverses
    /// this.
    /// </summary>
    public IEnumerable<string> GetRawFilters()
    {
        return (this.AllowFilter ?? []).Concat((this.DenyFilter ?? []).Select(f => "!" + f));
    }
    /// <summary>
    /// Splits one raw list into allow and deny filters. A null list gives two empty arrays.
    /// </summary>
    public void SetRawFilters(IEnumerable<string> filters)
    {
        // trim 'em up, sort 'em out!
        var trimmedFilters = (filters ?? [])
            .Select(f => new { Full = f, Trimmed = f?.Trim() } )
            .Where(a => !string.IsNullOrEmpty(a.Trimmed))
            .Select(a => a.Trimmed!);

        // The query is deferred, so trimmedFilters is enumerated once for allow filters and again
        // for deny filters.
        var allowFilters = trimmedFilters.Where(f => !f.StartsWith('!'));
        // "!" only removes the prefix. For example, " ! b " becomes "b", and a lone "!" is
        // dropped.
        var denyFilters = trimmedFilters.Where(f => f.StartsWith('!'))
            .Select(f => new { Full = f, Trimmed = f[1..].Trim() } )
            .Where(a => !string.IsNullOrEmpty(a.Trimmed))
            .Select(a => a.Trimmed);

        // Both arrays are always non-null after this call, even when empty. ToXml later turns
        // empty arrays into null.
        this.AllowFilter = allowFilters.ToArray();
        this.DenyFilter = denyFilters.ToArray()!;
    }

    void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
    {
        // Upgrade path: a base64 LegacyPassword in older stored XML becomes the current Password.
        if (missingProperties.TryGetValue("LegacyPassword", out var base64Bytes) && !string.IsNullOrWhiteSpace(base64Bytes))
        {
            byte[]? bytes = null;
            try
            {
                bytes = Convert.FromBase64String(base64Bytes);
                this.Password = DecryptLegacyPassword(bytes);
            }
            catch (Exception ex)
            {
                // A corrupt legacy password is only logged, so the rest of the config still loads
                // and Password keeps whatever value it had.
                Logger.Log(MessageLevel.Warning, "Failed to deserialize legacy connector authentication data.", "Connector", ex.ToString(), ex);
            }
            finally
            {
                // Wipes the decoded bytes whether or not decryption succeeded.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }
        // LegacyFilter was one comma-separated string in raw form, where "!" marks a deny filter.
        // For example, "a,!b" gives allow ["a"] and deny ["b"].
        if (missingProperties.TryGetValue("LegacyFilter", out var filter) && !string.IsNullOrWhiteSpace(filter))
        {
            this.SetRawFilters(filter.Split([ ',' ]));
        }

        // Reads the older property spelling "OmitInvaldVersions" so older settings keep their
        // value. Text that is not a valid bool is ignored.
        if (missingProperties.TryGetValue("OmitInvaldVersions", out var omit) && bool.TryParse(omit, out var omitBool))
        {
            this.OmitInvalidVersions = omitBool;
        }
    }

    /// <summary>
    /// Returns null for null or empty input. Inputs over 1024 bytes are rejected before anything is
    /// allocated.
    /// </summary>
    internal static unsafe string? DecryptLegacyPassword(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return null;
        // This limit bounds the stack allocations below. Without it, a large input could overflow
        // the stack.
        if (bytes.Length > 1024)
            throw new ArgumentException();

        // Each byte is bitwise-inverted before being decoded as UTF-8.
        var chars = stackalloc byte[bytes.Length];

        for (int i = 0; i < bytes.Length; i++)
            chars[i] = (byte)~bytes[i];

        // The char count is measured first, so the stack buffer is exactly the size of the decoded
        // text.
        int count = UTF8Encoding.GetCharCount(chars, bytes.Length);
        var dest = stackalloc char[count];
        UTF8Encoding.GetChars(chars, bytes.Length, dest, count);
        return new string(dest, 0, count);
    }
}

/// <summary>
/// Used to display UI-defined dependencies regardless if they are resolvable or not.
/// </summary>
/// <remarks>
/// Please take a look at the base implementation of <see cref="CreateDefault(string, string)"/>
/// on how to provide the default implementation of this interface.
/// </remarks>
public interface IDisplayableDependency
{
    /// <summary>
    /// The name of the package this dependency refers to.
    /// </summary>
    PackageNameId? PackageNameId => PackageVersionId?.Name;
    /// <summary>
    /// Full URL to the package this dependency refers to (could be of another package type).
    /// </summary>
    PackageVersionId? PackageVersionId => null;
    /// <summary>
    /// Link to the package this dependency refers to in the UI.
    /// </summary>
    string DisplayName { get; }
    /// <summary>
    /// Version of the package this dependency refers to.
    /// </summary>
    string DisplayVersion { get; }

    /// <summary>
    /// Create a copy of IDisplayableDependency using the specified properties as default.
    /// </summary>
    /// <param name="displayName">Display Name (e.g. link text)</param>
    /// <param name="displayVersion">Display Version (e.g. version of package)</param>
    /// <remarks>
    /// If you are a feed type that works intimately with-, or is implemented with inedogen dbentity segments,
    /// this method must be overridden and provide at least the <see cref="PackageVersionId"/> property and omit
    /// the display values.
    /// </remarks>
    static IDisplayableDependency CreateDefault(string displayName, string displayVersion)
        => new Dependency(displayName, displayVersion, null, null);

    /// <summary>
    /// Create a copy of IDisplayableDependency using the specified properties as default.
    /// </summary>
    /// <param name="displayName">Display Name (e.g. link text)</param>
    /// <param name="displayVersion">Display Version (e.g. version of package)</param>
    /// <param name="packageNameId">Package Name</param>
    /// <remarks>
    /// If you are a feed type that works intimately with-, or is implemented with inedogen dbentity segments,
    /// this method must be overridden and provide at least the <see cref="PackageVersionId"/> property and omit
    /// the display values.
    /// </remarks>
    static IDisplayableDependency CreateDefault(string displayName, string displayVersion, PackageNameId packageNameId)
        => new Dependency(displayName, displayVersion, packageNameId, null);

    /// <summary>
    /// Create a copy of IDisplayableDependency using the specified properties as default.
    /// </summary>
    /// <param name="displayName">Display Name (e.g. link text)</param>
    /// <param name="displayVersion">Display Version (e.g. version of package)</param>
    /// <param name="version">Package Url of the dependency</param>
    /// <remarks>
    /// If you are a feed type that works intimately with-, or is implemented with inedogen dbentity segments,
    /// this method must be overridden and provide at least the <see cref="PackageVersionId"/> property and omit
    /// the display values.
    /// </remarks>
    static IDisplayableDependency CreateDefault(string displayName, string displayVersion, PackageVersionId version)
        => new Dependency(displayName, displayVersion, version.Name, version);

    /// <summary>
    /// All members are explicit implementations, so values are read only through the interface.
    /// PackageNameId comes from the constructor argument, not from the interface default that
    /// derives it from PackageVersionId.
    /// </summary>
    private sealed class Dependency(string displayName, string displayVersion, PackageNameId? packageNameId, PackageVersionId? version) : IDisplayableDependency
    {
        string IDisplayableDependency.DisplayName => displayName;
        string IDisplayableDependency.DisplayVersion => displayVersion;
        PackageNameId? IDisplayableDependency.PackageNameId => packageNameId;
        PackageVersionId? IDisplayableDependency.PackageVersionId => version;
    }
}

/// <summary>
/// Pairs a dependency group with a title in the UI.
/// </summary>
public sealed record DisplayableDependencyGroup(string title, IEnumerable<IDisplayableDependency> dependencies)
{
    public string Title => this.title;
    /// <summary>
    /// Copied into an array when the record is built, so the given sequence is enumerated only once
    /// and later changes to it are not seen.
    /// </summary>
    public IReadOnlyCollection<IDisplayableDependency> Dependencies { get; } = [.. dependencies];
}

/// <summary>
/// Used to display a group of package files in the UI.
/// </summary>
/// <param name="Name">File name of the package.</param>
/// <param name="DownloadUrl">The package download url relative to the PrivobexCore or feed root.</param>
/// <param name="Size">Size of the file in bytes.</param>
/// <param name="Published">Published date.</param>
/// <param name="PackageVersionId">Gets or sets the optional PackageVersion_Id of this file in the database.</param>
public sealed record DisplayableFileInfo(string Name, string DownloadUrl, long? Size, DateTimeOffset? Published, int? PackageVersionId = null)
{
    /// <summary>
    /// Gets the package with which this instance is associated.
    /// </summary>
    public IPackageMetadata? Package { get; }
}
