using Privobex.IO;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.Feeds.Rpm.Metadata;

namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

/// <summary>
/// Base of the scanners for the RPM database formats: each format yields the stored package
/// headers, which are read the same way here.
/// </summary>
internal abstract class RpmScanner : IBlobPackageScanner
{
    public abstract string IndexTypeDisplayName { get; }

    public abstract bool IsMaybePackageIndexFile(string name);

    /// <summary>
    /// The header blobs of the installed packages: an RPM header without its leading magic.
    /// </summary>
    protected abstract IEnumerable<ReadOnlyMemory<byte>> ReadRpmIndexes(Stream source);

    /// <summary>
    /// Headers that do not parse, or lack a name, version or architecture (such as imported
    /// gpg-pubkey entries), are skipped.
    /// </summary>
    public IEnumerable<PackageVersionId> GetInstalledPackages(Stream source)
    {
        foreach (var blob in this.ReadRpmIndexes(source))
        {
            string? name, version, release, arch;
            int epoch;
            try
            {
                var header = RpmHeaderReader.Open(new BigEndianBinaryReader(new MemoryStream(blob.ToArray(), false), false), skipHeader: true);
                name = header.ReadString(1000);
                version = header.ReadString(1001);
                release = header.ReadString(1002);
                epoch = header.ReadInt32(1003) ?? 0;
                arch = header.ReadString(1022);
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or ArgumentException)
            {
                continue;
            }

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(version) || string.IsNullOrEmpty(arch))
                continue;

            yield return RpmFeed.CreatePUrl(arch, name, new FullRpmVersion(version, release, unchecked((uint)epoch)).ToUniqueString());
        }
    }
}
