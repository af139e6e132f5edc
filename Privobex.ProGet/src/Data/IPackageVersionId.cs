#nullable enable

namespace Privobex.ProGet.Data;

/// <summary>
/// A table row that names a package by type, group and name.
/// </summary>
public interface IPackageNameId
{
    string PackageType_Name { get; }
    string? PackageGroup_Name { get; }
    string Package_Name { get; }
    int PackageName_Id { get; }
}

/// <summary>
/// A table row that names one package version.
/// </summary>
public interface IPackageVersionId : IPackageNameId
{
    string Package_Version { get; }
    string? Qualifier_Text { get; }
    int PackageVersion_Id { get; }
}
