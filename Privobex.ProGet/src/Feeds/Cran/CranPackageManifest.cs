using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Licenses;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using System.Collections.Frozen;

namespace Privobex.ProGet.Feeds.Cran;
#pragma warning disable SYSLIB1061 // C# 13 ref struct types are not allowed to inherit interfaces

/// <summary>
/// Represents the contents of a CRAN package DESCRIPTION file.
/// </summary>
public sealed partial class CranPackageManifest : IPackageManifest<CranPackageManifest>
{
    private static readonly FrozenDictionary<string, string> LicenseLookup = new Dictionary<string, string>
    {
        ["AGPL"] = "AGPL-1.0",
        ["AGPL (>= 3)"] = "AGPL-3.0-or-later",
        ["AGPL-3"] = "AGPL-3.0",
        ["Apache License"] = "Apache-1.0",
        ["Apache License (== 2)"] = "Apache-2.0",
        ["Apache License (== 2.0)"] = "Apache-2.0",
        ["Apache License 2.0"] = "Apache-2.0",
        ["Apache License Version 2.0"] = "Apache-2.0",
        ["Artistic License 2.0"] = "Artistic-2.0",
        ["Artistic-2.0"] = "Artistic-2.0",
        ["BSL"] = "BSL-1.0",
        ["BSL-1.0"] = "BSL-1.0",
        ["CC BY 4.0"] = "CC-BY-4.0",
        ["CC BY-NC 4.0"] = "CC-BY-NC-4.0",
        ["CC BY-NC-SA 4.0"] = "CC-BY-NC-SA-4.0",
        ["CC BY-SA 4.0"] = "CC-BY-SA-4.0",
        ["CC0"] = "CC0-1.0",
        ["CeCILL"] = "CECILL-1.0",
        ["CeCILL (>= 2)"] = "CECILL-2.1",
        ["CeCILL-2"] = "CECILL-2.0",
        ["CECILL-2.1"] = "CECILL-2.1",
        ["Common Public License Version 1.0"] = "CPL-1.0",
        ["CPL-1.0"] = "CPL-1.0",
        ["Creative Commons Attribution 4.0 International License"] = "CC-BY-4.0",
        ["EPL"] = "EPL-1.0",
        ["EUPL"] = "EUPL-1.0",
        ["EUPL (>= 1.1)"] = "EUPL-1.2",
        ["EUPL (>= 1.2)"] = "EUPL-1.2",
        ["EUPL-1.1"] = "EUPL-1.1",
        ["GNU General Public License"] = "GPL-1.0",
        ["GNU General Public License (>= 2)"] = "GPL-2.0-or-later",
        ["GNU General Public License (>= 3)"] = "GPL-3.0-or-later",
        ["GNU General Public License version 2"] = "GPL-2.0",
        ["GNU General Public License version 3"] = "GPL-3.0",
        ["GNU Lesser General Public License"] = "LGPL-2.0",
        ["GPL"] = "GPL-1.0",
        ["GPL (<= 2)"] = "GPL-2.0-or-later",
        ["GPL (<= 2.0)"] = "GPL-2.0-or-later",
        ["GPL (== 2)"] = "GPL-2.0",
        ["GPL (== 3.0)"] = "GPL-3.0",
        ["GPL (> 2)"] = "GPL-3.0-or-later",
        ["GPL (> 3)"] = "GPL-3.0-or-later",
        ["GPL (>= 2)"] = "GPL-2.0-or-later",
        ["GPL (>= 2.0)"] = "GPL-2.0-or-later",
        ["GPL (>= 3)"] = "GPL-3.0-or-later",
        ["GPL (>= 3.0)"] = "GPL-3.0-or-later",
        ["GPL (>= 3.0.0)"] = "GPL-3.0-or-later",
        ["GPL-2"] = "GPL-2.0",
        ["GPL-3"] = "GPL-3.0",
        ["LGPL"] = "LGPL-2.0",
        ["LGPL (>= 2)"] = "LGPL-2.0-or-later",
        ["LGPL (>= 2.0)"] = "LGPL-2.0-or-later",
        ["LGPL (>= 2.0, < 3)"] = "LGPL-2.1",
        ["LGPL (>= 2.1)"] = "LGPL-2.1",
        ["LGPL (>= 3)"] = "LGPL-3.0-or-later",
        ["LGPL (>= 3.0)"] = "LGPL-3.0-or-later",
        ["LGPL-2"] = "LGPL-2.0",
        ["LGPL-2.1"] = "LGPL-2.1",
        ["LGPL-3"] = "LGPL-3.0",
        ["Lucent Public License"] = "LPL-1.0",
        ["Mozilla Public License"] = "MPL-1.0",
        ["Mozilla Public License 1.1"] = "MPL-1.1",
        ["Mozilla Public License 2.0"] = "MPL-2.0",
        ["Mozilla Public License Version 2.0"] = "MPL-2.0",
        ["MPL"] = "MPL-1.0",
        ["MPL (== 2.0)"] = "MPL-2.0",
        ["MPL (>= 2)"] = "MPL-2.0",
        ["MPL (>= 2.0)"] = "MPL-2.0",
        ["MPL-1.1"] = "MPL-1.1",
        ["MPL-2.0"] = "MPL-2.0"
    }.ToFrozenDictionary();

    /// <summary>
    /// Empty path or extension strings become null, so later code applies the "src/contrib" and
    /// "tar.gz" defaults the same way for empty and missing values.
    /// </summary>
    public CranPackageManifest(Dictionary<string, string> data, string? path, string? extension)
    {
        this.Path = path.NullIf(string.Empty);
        this.Extension = extension.NullIf(string.Empty);
        this.Data = data;
    }

    public string? Path { get; }
    public string? Extension { get; }
    public Dictionary<string, string> Data { get; }
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException when the DESCRIPTION file has no Package
    /// or Version field.
    /// </summary>
    public string Name => this.Data["Package"];
    public string Version => this.Data["Version"];
    public PackageVersionId PUrl => CranFeed.GetPUrl(this.Name, this.Version, this.Path, this.Extension);
    public PackageLicenseDeclaration LicenseDeclaration
    {
        get
        {
            var licenseString = this.Data.GetValueOrDefault("License") ?? this.Data.GetValueOrDefault("Licence");
            if (string.IsNullOrWhiteSpace(licenseString))
                return new PackageLicenseDeclaration.None();

            var validLicenses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Alternatives separated by '|' are handled one by one; trimming lets entries such as
            // "GPL-2 " match table keys.
            var licenses = licenseString.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var license in licenses)
            {
                // A "file NAME" reference returns at once and drops any alternatives gathered so
                // far; for "GPL-2 | MIT + file LICENSE", GPL-2.0 is added first, then the second
                // entry matches and the result is File("LICENSE").
                var m = LicenseRegex().Match(license);
                if (m.Success)
                {
                    return new PackageLicenseDeclaration.File(m.Groups[1].Value);
                }

                if (!string.IsNullOrEmpty(license))
                {
                    if (LicenseLookup.TryGetValue(license, out var spdx))
                    {
                        validLicenses.Add(spdx);
                    }
                    else
                    {
                        validLicenses.Add(license);
                    }
                }
            }

            return validLicenses.Count == 0
                ? (PackageLicenseDeclaration)new PackageLicenseDeclaration.None()
                : new PackageLicenseDeclaration.Spdx([.. validLicenses]);
        }
    }

    static (CranPackageManifest, byte[]) IPackageManifest<CranPackageManifest>.ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        // Each reader returns null on failure, so the first format that yields a DESCRIPTION wins,
        // and an exception is thrown only after all four fail.
        var data = GetMetadataFromGZip() ?? GetMetadataFromZip() ?? GetMetadataFromBZip2() ?? GetMetadataFromXZ()
            ?? throw new InvalidPackageException("File is not a valid CRAN package.");

        var dict = DebianControlHelper.Read(data);
        // A Built field marks a binary package, which cannot be placed under the default source
        // path and so must come with an explicit path and extension.
        if (!string.IsNullOrWhiteSpace(dict.GetValueOrDefault("Built")))
        {
            if (string.IsNullOrWhiteSpace(installMetadata.CranPath) || string.IsNullOrWhiteSpace(installMetadata.CranExtension))
            {
                throw new InvalidPackageException("Path and Extension are required when adding a binary CRAN package.");
            }
        }

        return (new CranPackageManifest(dict, installMetadata.CranPath, installMetadata.CranExtension), data);

        byte[]? GetMetadataFromGZip() => TryDescriptionFilesInTar(() => new System.IO.Compression.GZipStream(packageStream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true));
        byte[]? GetMetadataFromBZip2() => TryDescriptionFilesInTar(() => BZip2Stream.Create(packageStream, SharpCompress.Compressors.CompressionMode.Decompress, decompressConcatenated: false, leaveOpen: true));
        byte[]? GetMetadataFromXZ() => TryDescriptionFilesInTar(() => new XZStream(packageStream));
        byte[]? GetMetadataFromZip() => TryDescriptionFilesInZip();
        // The factory builds a fresh decompressor over the rewound package stream for each
        // attempt.
        byte[]? TryDescriptionFilesInTar(Func<Stream> getStream)
        {
            MaybePackageHeader? header = null;

            try
            {
                using var archiveStream = getStream();
                using var tar = new TarInputStream(archiveStream, PrivobexLib.UTF8Encoding);

                TarEntry entry;
                while ((entry = tar.GetNextEntry()) != null)
                {
                    // Only entries whose names end in "/DESCRIPTION" are considered; the one with
                    // the fewest slashes is kept, so "pkg/DESCRIPTION" (depth 1) beats
                    // "pkg/inst/DESCRIPTION" (depth 2) whatever their order, and on a tie the
                    // first one found stays.
                    if (entry.Name.EndsWith("/DESCRIPTION"))
                    {
                        var depth = entry.Name.Count(c => c == '/');
                        if (header is null || header.Depth > depth)
                        {
                            var buffer = new byte[entry.Size];
                            // Reads the bytes of the current entry; the buffer is sized from the
                            // tar header's Size field.
                            tar.ReadExactly(buffer);
                            header = new MaybePackageHeader(buffer, depth);
                        }
                    }
                }
            }
            catch
            {
                // ignore invalid archives
            }

            // The next format's attempt, or the caller, starts reading from the beginning, so the
            // package stream must be seekable.
            packageStream.Position = 0; // reset position for the next attempt
            return header?.Data;
        }

        byte[]? TryDescriptionFilesInZip()
        {
            MaybePackageHeader? header = null;

            try
            {
                using var archive = new System.IO.Compression.ZipArchive(packageStream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
                // Takes the first entry whose file name, without folders, is exactly DESCRIPTION.
                var descriptionFile = archive.Entries.FirstOrDefault(e => e.Name == "DESCRIPTION");
                if (descriptionFile != null)
                {
                    var depth = descriptionFile.Name.Count(c => c == '/' || c == '\\');
                    if (header is null || header.Depth > depth)
                    {
                        // read the header
                        using var stream = descriptionFile.Open();
                        var buffer = new byte[descriptionFile.Length];
                        stream.ReadExactly(buffer);
                        header = new MaybePackageHeader(buffer, depth);
                    }
                }
            }
            catch
            {
                // ignore invalid archives
            }

            packageStream.Position = 0; // reset position for the next attempt
            return header?.Data;
        }
    }
    /// <summary>
    /// The "path" and "ext" qualifiers are absent for default source packages, so these come back
    /// as null and the defaults apply.
    /// </summary>
    static CranPackageManifest IPackageManifest<CranPackageManifest>.ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        var dict = DebianControlHelper.Read(row.Manifest_Bytes);
        var qualifier = new PUrlQualifier(row.Qualifier_Text);
        return new CranPackageManifest(dict, qualifier["path"], qualifier["ext"]);
    }
    /// <summary>
    /// Exposes raw DESCRIPTION fields as strings by exact key; a missing field returns false with a
    /// null value.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        if (this.Data.TryGetValue(name, out var s))
        {
            value = s;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Matches "file" at a word boundary followed by whitespace and an alphanumeric file name, such
    /// as "file LICENSE", and captures that name as group 1.
    /// </summary>
    [GeneratedRegex(@"\bfile\s+(?<1>[a-zA-Z0-9]+)", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex LicenseRegex();

    /// <summary>
    /// Pairs a DESCRIPTION file's bytes with its folder depth so the shallowest candidate can be
    /// kept.
    /// </summary>
    private sealed record MaybePackageHeader(byte[] Data, int Depth);
}
