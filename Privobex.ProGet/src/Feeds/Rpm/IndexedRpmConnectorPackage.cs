/*
 * Positional record holding a package's name, version, arch and location together with three byte
 * arrays: Primary, Other and FileList.
 */
namespace Privobex.ProGet.Feeds.Rpm;

internal sealed record IndexedRpmConnectorPackage(
    string Name,
    PackageVersion<FullRpmVersion> Version,
    string Arch,
    string Location,
    byte[] Primary,
    byte[] Other,
    byte[] FileList
);
