/*
 * Turns a stored asset row, either a file or a directory, into a read-only view: hash bytes are
 * wrapped as HexString, dates become DateTimeOffset values at offset zero, and the full path joins
 * the container path and name with '/'. The cache configuration is parsed only on first use, from
 * the item's own XML first and otherwise from the active configuration XML passed in.
 */
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Assets;

public sealed class AssetItem
{
    internal AssetItem(AssetItems_Extended a, string containerPath, IList<AssetItemMetadata>? metadata = null, string? activeCacheConfiguration = null)
    {
        this.Id = a.AssetItem_Id;
        this.Name = a.AssetItem_Name;
        this.Size = a.AssetItem_Size;
        this.ContentType = a.ContentType_Text;
        this.MD5 = a.MD5Hash_Bytes is not null ? new(a.MD5Hash_Bytes) : null;
        this.SHA1 = a.SHA1Hash_Bytes is not null ? new(a.SHA1Hash_Bytes) : null;
        this.SHA256 = a.SHA256Hash_Bytes is not null ? new(a.SHA256Hash_Bytes) : null;
        this.SHA512 = a.SHA512Hash_Bytes is not null ? new(a.SHA512Hash_Bytes) : null;
        this.DownloadCount = a.Download_Count;
        // The stored DateTime values are read as UTC by giving them a zero offset.
        this.LastDownloaded = a.LastDownloaded_Date is not null ? new DateTimeOffset((DateTime)a.LastDownloaded_Date, TimeSpan.Zero) : null;
        this.Modified = a.Modified_Date is not null ? new DateTimeOffset((DateTime)a.Modified_Date, TimeSpan.Zero) : null;
        this.Deleted = a.Deleted_Date is not null ? new DateTimeOffset((DateTime)a.Deleted_Date, TimeSpan.Zero) : null;
        this.Created = new DateTimeOffset(a.Created_Date, TimeSpan.Zero);
        this.IsDirectory = a.Directory_Indicator;
        this.ParentId = a.Parent_AssetItem_Id;
        this.ContainerPath = containerPath;
        this.CacheConfigurationXML = a.CacheConfiguration_XML;
        this.ActiveCacheConfigurationXML = activeCacheConfiguration;

        // The list pattern matches a list with at least one element; null or empty input gets an
        // empty collection, so UserMetadata is never null.
        if (metadata is [_, ..])
        {
            // The passed list itself is exposed, so it must also implement IReadOnlyCollection, as
            // List<T> and arrays do.
            this.UserMetadata = (IReadOnlyCollection<AssetItemMetadata>)metadata;
        }
        else
        {
            this.UserMetadata = [];
        }

        // Lazy caches the first result, so setting either XML property after Value has been read
        // does not change the configuration returned.
        this.CacheConfigutration = new Lazy<CacheConfiguration?>(() =>
        {
            if (Persistence.TryDeserializeFromPersistedObjectXml(this.CacheConfigurationXML, out CacheConfiguration? item, skipOnCommentOrProcessing: true))
                return item;
            if (Persistence.TryDeserializeFromPersistedObjectXml(this.ActiveCacheConfigurationXML, out CacheConfiguration? fallbackItem, skipOnCommentOrProcessing: true))
                return fallbackItem;
            return null;
        });
    }
    public int Id { get; }
    public string? ContainerPath { get; }
    public string Name { get; }
    /// <summary>
    /// A null container path counts as empty.
    /// </summary>
    public string FullName => PathEx.Combine('/', this.ContainerPath ?? string.Empty, this.Name);
    public long? Size { get; }
    public string? ContentType { get; }
    public HexString? MD5 { get; }
    public HexString? SHA1 { get; }
    public HexString? SHA256 { get; }
    public HexString? SHA512 { get; }
    public int DownloadCount { get; }
    public DateTimeOffset? LastDownloaded { get; }
    public DateTimeOffset? Modified { get; }
    public DateTimeOffset? Deleted { get; }
    public DateTimeOffset Created { get; }
    public bool IsDirectory { get; }
    public int? ParentId { get; }
    public string? CacheConfigurationXML { get; set; }
    public string? ActiveCacheConfigurationXML { get; set; }
    public Lazy<CacheConfiguration?> CacheConfigutration { get; private set; }
    public IReadOnlyCollection<AssetItemMetadata> UserMetadata { get; }
}
