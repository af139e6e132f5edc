using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Privobex.IO;

namespace Privobex.ProGet.Feeds.Apk;

/// <summary>
/// Represents a package version from an APK connector.
/// </summary>
/// <param name="Name">Name of the package.</param>
/// <param name="Version">Version of the package.</param>
/// <param name="Arch">Architecture.</param>
/// <param name="PkgInfo">Binary representation of the package.</param>
internal sealed record IndexedApkConnectorPackage(string Name, PackageVersion<ApkVersion> Version, string Arch, byte[] PkgInfo);
