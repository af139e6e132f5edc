using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip.Compression;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Apk;

/// <summary>
/// The metadata of an Alpine package: the ".PKGINFO" file of its control segment ("key = value"
/// lines), or an APKINDEX entry ("X:value" lines, mapped to the same keys). An .apk file is a
/// series of gzip streams: an optional signature, the control segment and the data; the control
/// checksum ("C:" in APKINDEX) is the SHA-1 of the compressed control segment.
/// </summary>
public sealed class PkgInfo : IPackageManifest<PkgInfo>
{
    private static readonly HashSet<string> ListKeys = ["depend", "provides", "install_if", "replaces", "triggers"];

    private readonly Dictionary<string, List<string>> values;

    private PkgInfo(Dictionary<string, List<string>> values, byte[]? checksum)
    {
        this.values = values;
        this.Checksum = checksum;
    }

    /// <summary>
    /// Keys that may repeat (depend, provides, install_if, replaces, triggers) give a string array,
    /// empty when absent; other keys give their string value, or null when absent.
    /// </summary>
    public object? this[string key] => ListKeys.Contains(key)
        ? (this.values.TryGetValue(key, out var list) ? list.ToArray() : Array.Empty<string>())
        : this.values.TryGetValue(key, out var v) ? v[0] : null;

    public string Name => (string?)this["pkgname"] ?? throw new InvalidPackageException(".PKGINFO has no pkgname.");
    public string Version => (string?)this["pkgver"] ?? throw new InvalidPackageException(".PKGINFO has no pkgver.");
    public string? Architecture => (string?)this["arch"];
    public string? Description => (string?)this["pkgdesc"];
    /// <summary>
    /// SHA-1 of the control segment; known only for a manifest read from a package file.
    /// </summary>
    public byte[]? Checksum { get; }

    public PackageVersionId PUrl => new(
        new PackageNameId(FeedType.Apk, this.Name),
        this.Version,
        !string.IsNullOrEmpty(this.Architecture) ? $"arch={Uri.EscapeDataString(this.Architecture)}" : null
    );
    public PackageLicenseDeclaration LicenseDeclaration => (string?)this["license"] is { Length: > 0 } license ? new PackageLicenseDeclaration.Spdx([license]) : new PackageLicenseDeclaration.None();
    PackageVersionId? IPackageManifest.PUrl => this.PUrl;
    PackageLicenseDeclaration? IPackageManifest.LicenseDeclaration => this.LicenseDeclaration;

    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        value = this.values.ContainsKey(name) ? this[name] : null;
        return value != null;
    }

    /// <summary>
    /// Reads an APKINDEX entry; "C" (checksum) and "S" (file size) keep their letters, the other
    /// letters become the .PKGINFO key they stand for.
    /// </summary>
    public static PkgInfo LoadFromIndex(byte[] entry)
    {
        var values = new Dictionary<string, List<string>>();
        foreach (var line in Encoding.UTF8.GetString(entry).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length < 2 || line[1] != ':')
                continue;

            var key = line[0] switch
            {
                'P' => "pkgname",
                'V' => "pkgver",
                'A' => "arch",
                'I' => "size",
                'T' => "pkgdesc",
                'U' => "url",
                'L' => "license",
                'o' => "origin",
                'm' => "maintainer",
                't' => "builddate",
                'c' => "commit",
                'k' => "provider_priority",
                'D' => "depend",
                'p' => "provides",
                'i' => "install_if",
                'r' => "replaces",
                _ => line[0].ToString()
            };
            var value = line[2..].TrimEnd('\r');
            if (ListKeys.Contains(key))
                GetList(values, key).AddRange(value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            else
                values[key] = [value];
        }

        return new PkgInfo(values, null);
    }

    /// <summary>
    /// Finds the control segment of an .apk file (the gzip stream whose tar holds .PKGINFO) and
    /// returns the SHA-1 of its compressed bytes.
    /// </summary>
    public static bool TryGetControlChecksum(Stream stream, [NotNullWhen(true)] out byte[]? checksum)
    {
        checksum = FindControlSegment(ReadAll(stream), out _) is { } segment ? SHA1.HashData(segment.Span) : null;
        return checksum != null;
    }

    public static (PkgInfo, byte[]?) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        var segment = FindControlSegment(ReadAll(packageStream), out var pkgInfo) ?? throw new InvalidPackageException("The file is not an Alpine package: no .PKGINFO found.");
        return (new PkgInfo(Parse(pkgInfo!), SHA1.HashData(segment.Span)), pkgInfo);
    }
    public static PkgInfo ReadMetadataFromDataRow(IFeedPackageVersionTable row) => new(Parse(row.Manifest_Bytes ?? []), null);

    private static Dictionary<string, List<string>> Parse(byte[] pkgInfo)
    {
        var values = new Dictionary<string, List<string>>();
        foreach (var rawLine in Encoding.UTF8.GetString(pkgInfo).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;

            int eq = line.IndexOf('=');
            if (eq <= 0)
                continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (ListKeys.Contains(key))
                GetList(values, key).Add(value);
            else
                values[key] = [value];
        }
        return values;
    }
    private static List<string> GetList(Dictionary<string, List<string>> values, string key)
    {
        if (!values.TryGetValue(key, out var list))
            values[key] = list = [];
        return list;
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Walks the gzip streams of the file; returns the compressed bytes of the one whose tar holds
    /// .PKGINFO, and that file's content.
    /// </summary>
    private static ReadOnlyMemory<byte>? FindControlSegment(byte[] data, out byte[]? pkgInfo)
    {
        pkgInfo = null;
        int offset = 0;
        while (offset + 18 <= data.Length && data[offset] == 0x1f && data[offset + 1] == 0x8b)
        {
            int start = offset;
            int flags = data[offset + 3];
            int pos = offset + 10;
            if ((flags & 4) != 0) // FEXTRA
                pos += 2 + (data[pos] | (data[pos + 1] << 8));
            if ((flags & 8) != 0) // FNAME
                pos = Array.IndexOf(data, (byte)0, pos) + 1;
            if ((flags & 16) != 0) // FCOMMENT
                pos = Array.IndexOf(data, (byte)0, pos) + 1;
            if ((flags & 2) != 0) // FHCRC
                pos += 2;

            var inflater = new Inflater(noHeader: true);
            inflater.SetInput(data, pos, data.Length - pos);
            using var tar = new MemoryStream();
            var chunk = new byte[81920];
            while (!inflater.IsFinished)
            {
                int n = inflater.Inflate(chunk);
                if (n == 0 && (inflater.IsNeedingInput || inflater.IsNeedingDictionary))
                    return null;
                tar.Write(chunk, 0, n);
            }

            // the deflate data ends where the unread input begins; the gzip trailer is 8 bytes
            offset = data.Length - inflater.RemainingInput + 8;

            tar.Position = 0;
            if (ReadTarFile(tar, ".PKGINFO") is { } content)
            {
                pkgInfo = content;
                return data.AsMemory(start, offset - start);
            }
        }

        return null;
    }
    private static byte[]? ReadTarFile(Stream tar, string name)
    {
        try
        {
            using var reader = new TarReader(tar, leaveOpen: true);
            while (reader.GetNextEntry() is { } entry)
            {
                if (entry.Name == name && entry.DataStream != null)
                {
                    using var content = new MemoryStream();
                    entry.DataStream.CopyTo(content);
                    return content.ToArray();
                }
            }
        }
        catch (EndOfStreamException)
        {
            // the control and signature tars have no end-of-archive blocks
        }
        catch (InvalidDataException)
        {
        }
        return null;
    }
}
