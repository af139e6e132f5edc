/*
 * Read-only view of one package version as it is served to NuGet clients. It covers identity and
 * version, descriptive and licensing metadata, and download counts. It also covers publication
 * timestamps, hash and size, dependency text, and latest, listed and hosting flags. Package
 * sources return sequences of these, and the Atom and JSON formatters read them.
 */
using System;

namespace Privobex.ProGet.WebApplication.Packages
{
    internal interface IPackage
    {
        string Id { get; }
        string Version { get; }
        string Title { get; }
        string Authors { get; }
        string IconUrl { get; }
        string LicenseUrl { get; }
        string ProjectUrl { get; }
        int DownloadCount { get; }
        int VersionDownloadCount { get; }
        bool RequireLicenseAcceptance { get; }
        string Description { get; }
        string Summary { get; }
        string ReleaseNotes { get; }
        DateTime Published { get; }
        DateTime LastUpdated { get; }
        string Dependencies { get; }
        string PackageHash { get; }
        long PackageSize { get; }
        string Copyright { get; }
        string Tags { get; }
        bool IsAbsoluteLatestVersion { get; }
        bool IsLatestVersion { get; }
        bool Listed { get; }
        string DownloadUrl { get; }
        bool IsProGetHosted { get; }
        string PackageSource { get; }
    }
}
