namespace Privobex.ProGet.Data;

/// <summary>
/// The unit of a feed's storage quota; sizes are binary (1 GB = 1024 MB).
/// </summary>
public enum StorageQuotaUnit
{
    MB,
    GB,
    TB
}
