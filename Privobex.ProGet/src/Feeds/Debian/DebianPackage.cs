using System.Collections;
using System.Formats.Tar;
using System.IO.Compression;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Debian2;
using SharpCompress.Compressors.Xz;
using ZstdSharp;

namespace Privobex.ProGet.Feeds.Debian;

/// <summary>
/// A package of a legacy Debian feed: its control fields (in file order) and the component it
/// was published to.
/// </summary>
public sealed class DebianPackage : IEnumerable<KeyValuePair<string, string>>
{
    private readonly Dictionary<string, string> fields;

    private DebianPackage(string component, string name, string version, Dictionary<string, string> fields)
    {
        this.Component = component;
        this.Name = name;
        this.Version = version;
        this.fields = fields;
    }

    public string Component { get; }
    public string Name { get; }
    public string Version { get; }
    /// <summary>
    /// The "Package" field of the control data, if it has one.
    /// </summary>
    public string? Id => this.fields.GetValueOrDefault("Package");
    public string DisplayName => this.Name;
    public string Architecture => this.fields.GetValueOrDefault("Architecture") ?? "all";
    public DebianVersion DebianVersion => DebianVersion.Parse(this.Version);
    public PackageVersionId PUrl => DebianFeed.CreatePUrl(this.Component, this.Name, this.Architecture, this.Version);
    /// <summary>
    /// When the package was published to the feed; null for a package read from a file.
    /// </summary>
    public DateTime? PublishDate { get; private init; }

    /// <summary>
    /// A stored package: the row's manifest holds the control paragraph, its group the component;
    /// the file's size and hashes, which the Packages index gives, come from the row.
    /// </summary>
    public static DebianPackage FromTable(FeedPackageVersions_Extended row)
    {
        var fields = DebianControlHelper.Read(row.Manifest_Bytes);
        fields["Size"] = row.Package_Size.ToString();
        fields["MD5sum"] = row.Hash_MD5_Bytes.FormatHex();
        fields["SHA1"] = row.Hash_SHA1_Bytes.FormatHex();
        fields["SHA256"] = row.Hash_SHA256_Bytes.FormatHex();
        return new DebianPackage(row.PackageGroup_Name ?? "main", row.Package_Name, row.Package_Version, fields) { PublishDate = row.Published_Date };
    }
    /// <summary>
    /// Reads the control file of a .deb archive (an ar archive holding control.tar[.gz|.xz|.zst]).
    /// </summary>
    public static DebianPackage FromStream(string component, Stream stream)
    {
        var fields = DebianControlHelper.Read(ReadControlFile(stream));
        var name = fields.GetValueOrDefault("Package");
        var version = fields.GetValueOrDefault("Version");
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(version))
            throw new InvalidPackageException("The control file has no Package or Version field.");

        return new DebianPackage(component, name, version, fields);
    }

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => this.fields.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    internal static byte[] ReadControlFile(Stream stream)
    {
        Span<byte> magic = stackalloc byte[8];
        stream.ReadExactly(magic);
        if (!magic.SequenceEqual("!<arch>\n"u8))
            throw new InvalidPackageException("The file is not a Debian package (ar archive expected).");

        var header = new byte[60];
        while (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length)
        {
            var name = Encoding.ASCII.GetString(header, 0, 16).Trim().TrimEnd('/');
            var size = long.Parse(Encoding.ASCII.GetString(header, 48, 10).Trim());

            if (name.StartsWith("control.tar", StringComparison.Ordinal))
            {
                var member = new byte[size];
                stream.ReadExactly(member);
                using var tarStream = Decompress(name, new MemoryStream(member));
                using var tar = new TarReader(tarStream);
                while (tar.GetNextEntry() is { } entry)
                {
                    if (entry.Name is "./control" or "control" && entry.DataStream != null)
                    {
                        using var control = new MemoryStream();
                        entry.DataStream.CopyTo(control);
                        return control.ToArray();
                    }
                }
                throw new InvalidPackageException("The control archive has no control file.");
            }

            // members are padded to an even length
            Skip(stream, size + (size % 2));
        }

        throw new InvalidPackageException("The Debian package has no control archive.");
    }
    private static Stream Decompress(string name, Stream s) => Path.GetExtension(name) switch
    {
        ".gz" => new GZipStream(s, CompressionMode.Decompress),
        ".xz" => new XZStream(s),
        ".zst" => new DecompressionStream(s),
        _ => s
    };
    private static void Skip(Stream stream, long count)
    {
        if (stream.CanSeek)
        {
            stream.Seek(count, SeekOrigin.Current);
            return;
        }

        var buffer = new byte[81920];
        while (count > 0)
        {
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0)
                break;
            count -= read;
        }
    }
}
