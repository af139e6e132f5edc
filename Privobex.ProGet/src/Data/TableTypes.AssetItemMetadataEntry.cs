#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the user metadata argument of Assets_UpdateUserMetadata: a key of an asset item, its
/// value, and whether the value is sent as a response header when the item is downloaded.
/// </summary>
public interface IAssetItemMetadataEntry
{
    string Key_Name { get; }
    string? Value_Text { get; }
    bool IncludeInResponseHeader_Boolean { get; }
}

public sealed class AssetItemMetadataEntry : IAssetItemMetadataEntry
{
    public required string Key_Name { get; set; }
    public string? Value_Text { get; set; }
    public bool IncludeInResponseHeader_Boolean { get; set; }
}
