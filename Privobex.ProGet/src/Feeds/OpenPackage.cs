/*
 * Pairs a package stream with optional install metadata; disposing the wrapper disposes the
 * stream, so it owns that stream.
 */
using Privobex.ProGet.Packages;

namespace Privobex.ProGet.Feeds;

public sealed class OpenPackage : IDisposable
{
    public OpenPackage(Stream stream, PackageInstallMetadata? context = null)
    {
        // A null stream is rejected here with "Package not found." instead of failing later on
        // first use.
        Stream = stream ?? throw new ArgumentException("Package not found.");
        InstallContext = context;
    }

    public Stream Stream { get; }
    public PackageInstallMetadata? InstallContext { get; }

    public void Dispose() => Stream.Dispose();
}
