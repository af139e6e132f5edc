#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the Licenses_Table argument: a license detected on a package version.
/// </summary>
public interface IPackageLicenseEntry
{
    int License_Id { get; }
}
