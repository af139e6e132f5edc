using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection.Metadata;
using System.Xml;
using System.Xml.Linq;
using Privobex.ProGet.Data.TableTypes;

namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// A .nupkg or .snupkg read as a whole: its .nuspec, plus what the feed indexes from the files
/// (symbol files by debugger signature, whether source files are included, target frameworks).
/// </summary>
public sealed class ParsedNuGetPackage : NuGetPackageMetadata
{
    private ParsedNuGetPackage(byte[] nuspecBytes, bool snupkg, IReadOnlyList<NuGetSymbolEntry> symbolFiles, bool hasSourceFiles, string targetFrameworks)
        : base(nuspecBytes)
    {
        this.Snupkg = snupkg;
        this.SymbolFiles = symbolFiles;
        this.HasSourceFiles = hasSourceFiles;
        this.TargetFrameworks = targetFrameworks;
    }

    /// <summary>
    /// The .nuspec declares the SymbolsPackage package type.
    /// </summary>
    public bool Snupkg { get; }
    public IReadOnlyList<NuGetSymbolEntry> SymbolFiles { get; }
    /// <summary>
    /// Files under src/, which the source server serves.
    /// </summary>
    public bool HasSourceFiles { get; }
    /// <summary>
    /// The framework folders under lib/, separated by "|"; empty when there are none.
    /// </summary>
    public string TargetFrameworks { get; }
    public (string Id, PackageVersion<NuGetVersion> Version) Package => (this.Id, PackageVersion<NuGetVersion>.Parse(this.Version, null));

    /// <summary>
    /// The stream is left open. Throws InvalidPackageException when the file is not a package.
    /// </summary>
    public static ParsedNuGetPackage Read(Stream stream)
    {
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, true);
            var nuspecEntry = zip.Entries.FirstOrDefault(e => !e.FullName.Contains('/') && e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidPackageException("The package has no .nuspec file at its root.");

            byte[] nuspec;
            using (var buffer = new MemoryStream())
            {
                using (var entryStream = nuspecEntry.Open())
                    entryStream.CopyTo(buffer);
                nuspec = buffer.ToArray();
            }

            var snupkg = XDocument.Load(new MemoryStream(nuspec, false)).Descendants()
                .Any(e => e.Name.LocalName == "packageType" && string.Equals((string?)e.Attribute("name"), "SymbolsPackage", StringComparison.OrdinalIgnoreCase));

            var symbolFiles = new List<NuGetSymbolEntry>();
            foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)))
            {
                if (ReadPdbSignature(entry) is { } signature)
                {
                    var slash = entry.FullName.LastIndexOf('/');
                    symbolFiles.Add(new NuGetSymbolEntry
                    {
                        Symbol_Id = signature.Guid.ToByteArray(),
                        Symbol_Age = signature.Age,
                        SymbolFileName_Text = entry.FullName[(slash + 1)..],
                        Package_SymbolFilePath_Text = slash > 0 ? entry.FullName[..slash] : string.Empty
                    });
                }
            }

            var hasSourceFiles = zip.Entries.Any(e => e.FullName.StartsWith("src/", StringComparison.OrdinalIgnoreCase) && !e.FullName.EndsWith('/'));
            var targetFrameworks = string.Join("|", zip.Entries
                .Select(e => e.FullName.Split('/'))
                .Where(p => p.Length > 2 && string.Equals(p[0], "lib", StringComparison.OrdinalIgnoreCase))
                .Select(p => Uri.UnescapeDataString(p[1]))
                .Distinct(StringComparer.OrdinalIgnoreCase));

            return new ParsedNuGetPackage(nuspec, snupkg, symbolFiles, hasSourceFiles, targetFrameworks);
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or XmlException)
        {
            throw new InvalidPackageException("Invalid NuGet package: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// A portable PDB is identified by the GUID of its id and age -1 (debuggers ask for it with the
    /// age FFFFFFFF); a Windows (MSF) PDB by the GUID and age of its info stream. Null for anything else.
    /// </summary>
    private static (Guid Guid, int Age)? ReadPdbSignature(ZipArchiveEntry entry)
    {
        using var buffer = new MemoryStream();
        using (var entryStream = entry.Open())
            entryStream.CopyTo(buffer);
        var data = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);

        try
        {
            if (data.StartsWith("BSJB"u8))
            {
                buffer.Position = 0;
                using var provider = MetadataReaderProvider.FromPortablePdbStream(buffer, MetadataStreamOptions.LeaveOpen);
                var id = provider.GetMetadataReader().DebugMetadataHeader?.Id;
                return id is { Length: 20 } pdbId ? (new Guid(pdbId.AsSpan(0, 16)), -1) : null;
            }

            if (data.StartsWith("Microsoft C/C++ MSF 7.00\r\n\u001ADS\0\0\0"u8))
                return ReadMsfPdbSignature(data);
        }
        catch (Exception ex) when (ex is BadImageFormatException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
        }

        return null;
    }

    /// <summary>
    /// Stream 1 of the MSF file (the PDB info stream) starts with version, signature, age and GUID.
    /// </summary>
    private static (Guid Guid, int Age)? ReadMsfPdbSignature(ReadOnlySpan<byte> data)
    {
        var info = PdbFile.ReadMsfStream(data, 1);
        if (info == null || info.Length < 28)
            return null;
        return (new Guid(info.AsSpan(12, 16)), BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(8)));
    }
}
