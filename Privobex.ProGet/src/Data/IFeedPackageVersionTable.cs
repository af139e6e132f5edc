using Privobex.Data;

#nullable enable

namespace Privobex.ProGet.Data;

/// <summary>
/// A row of a feed's package versions: the columns every feed type's version table shares.
/// </summary>
public interface IFeedPackageVersionTable : IFeedInfo, IPackageVersionId
{
    YNIndicator? Allow_Indicator { get; }
    YNIndicator Cached_Indicator { get; }
    YNIndicator? Deprecated_Indicator { get; }
    string? DeprecationReason_Text { get; }
    long Download_Count { get; }
    byte[]? Hash_MD5_Bytes { get; }
    byte[]? Hash_SHA1_Bytes { get; }
    byte[]? Hash_SHA256_Bytes { get; }
    byte[]? Hash_SHA512_Bytes { get; }
    DateTime? LastDownloaded_Date { get; }
    YNIndicator Listed_Indicator { get; }
    byte[]? Manifest_Bytes { get; }
    string? Origin_Url { get; }
    long Package_Size { get; }
    DateTime Published_Date { get; }
    string? PublishedBy_User_Name { get; }
}

/// <summary>
/// A feed package version row type that can read its own rows, so a generic feed reads the
/// table of its row type. A null context means the default one.
/// </summary>
public interface IFeedPackageVersionTable<TSelf> : IFeedPackageVersionTable
    where TSelf : class, IFeedPackageVersionTable<TSelf>
{
    static abstract TSelf? GetRow(int feedId, PackageVersionId id, DB.Context? db);
    /// <summary>
    /// A null name means every package in the feed; a null version means every version.
    /// </summary>
    static abstract IEnumerable<TSelf> EnumerateRows(int feedId, PackageNameId? nameId, string? version, DB.Context? db);
    static abstract IEnumerable<TSelf> EnumerateLatestVersionRows(int feedId, bool stableOnly, string searchTerm, DB.Context? db);
}
