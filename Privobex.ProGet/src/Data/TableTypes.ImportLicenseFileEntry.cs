#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the LicenseFiles_Table argument of Licenses_ImportLicense: a license text file with
/// its hash.
/// </summary>
public interface IImportLicenseFileEntry
{
    string? File_Description_Text { get; }
    byte[] File_Hash_Bytes { get; }
    byte[] File_Contents_Bytes { get; }
}

public sealed class ImportLicenseFileEntry : IImportLicenseFileEntry
{
    public string? File_Description_Text { get; set; }
    public required byte[] File_Hash_Bytes { get; set; }
    public required byte[] File_Contents_Bytes { get; set; }
}
