using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using TableTypes = Privobex.ProGet.Data.TableTypes;

#nullable enable

namespace Privobex.ProGet.Licenses;

/// <summary>
/// The license definitions (from the Licenses tables, cached) and license detection: a package's
/// license is found from the licenses assigned to its version or name, else from its declaration
/// (SPDX codes, URL, or the hash of its license file).
/// </summary>
public static class LicenseMan
{
    private static readonly LazyCached<DB.Outputs.Licenses_GetAllLicenseData> allLicenseData = new(DB.Licenses_GetAllLicenseData);
    private static readonly LazyCached<IReadOnlyList<LicenseDefinition>> definitions = new(LoadDefinitions);

    /// <summary>
    /// All rows of the license tables, read once and kept until <see cref="InvalidateCache"/>.
    /// </summary>
    public static DB.Outputs.Licenses_GetAllLicenseData AllLicenseData => allLicenseData.Value;

    /// <summary>
    /// Drops the cached license data, so the next read sees the latest edits.
    /// </summary>
    public static void InvalidateCache()
    {
        allLicenseData.Invalidate();
        definitions.Invalidate();
    }

    /// <summary>
    /// Every license definition, ordered by code.
    /// </summary>
    public static IReadOnlyList<LicenseDefinition> GetLicenseDefinitions() => definitions.Value;

    public static LicenseDefinition? GetLicenseDefinition(int licenseId) => definitions.Value.FirstOrDefault(d => d.Id == licenseId);

    /// <summary>
    /// Finds a definition by its code (case is ignored).
    /// </summary>
    public static bool TryGetLicenseDefinition(string code, [MaybeNullWhen(false)] out LicenseDefinition definition)
    {
        definition = definitions.Value.FirstOrDefault(d => string.Equals(d.Code, code, StringComparison.OrdinalIgnoreCase));
        return definition != null;
    }

    /// <summary>
    /// The hash by which a license file is known (SHA-256 of its contents).
    /// </summary>
    public static byte[] CalculateLicenseFileHash(Stream stream) => SHA256.HashData(stream);

    /// <summary>
    /// The form in which license URLs are stored and compared: no scheme, no "www." and no
    /// trailing slash, so "https://www.example.org/license/" and "http://example.org/license" match.
    /// </summary>
    public static string TrimLicenseUrl(string url)
    {
        var trimmed = url.Trim();
        var scheme = trimmed.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0 && (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            trimmed = trimmed[(scheme + 3)..];
        if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[4..];
        return trimmed.TrimEnd('/');
    }

    /// <summary>
    /// The license assigned to the package version (or, failing that, to its name), if any.
    /// </summary>
    public static FoundLicense? FindLicenseFromPurl(PackageVersionId purl) => FindAssigned(purl).FirstOrDefault();

    /// <summary>
    /// Detects the licenses of a package. A license file named by the declaration is read through
    /// <paramref name="getFileAsync"/> and known by its hash.
    /// </summary>
    public static async IAsyncEnumerable<FoundLicense> FindLicensesAsync(IPackageMetadata package, Func<PackageVersionId, string, CancellationToken, Task<PackageFileInfo?>> getFileAsync, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (package.LicenseDeclaration is PackageLicenseDeclaration.File file && FindAssigned(package.PUrl).Count == 0)
        {
            using var fileInfo = await getFileAsync(package.PUrl, file.FileName, cancellationToken).ConfigureAwait(false);
            if (fileInfo == null)
                yield break;

            HexString hash;
            using (var stream = fileInfo.Open())
                hash = new HexString(CalculateLicenseFileHash(stream));

            foreach (var definition in definitions.Value.Where(d => d.FileHashes.Contains(hash)))
                yield return new FoundLicense(definition);

            yield break;
        }

        await foreach (var license in FindLicensesAsync(package.PUrl, package.LicenseDeclaration, cancellationToken).ConfigureAwait(false))
            yield return license;
    }

    /// <summary>
    /// Detects the licenses of a package from its assignments and declaration alone (a license
    /// file cannot be read here, so it finds nothing).
    /// </summary>
    public static async IAsyncEnumerable<FoundLicense> FindLicensesAsync(PackageVersionId purl, PackageLicenseDeclaration? declaration, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var assigned = FindAssigned(purl);
        if (assigned.Count > 0)
        {
            foreach (var license in assigned)
                yield return license;
            yield break;
        }

        IEnumerable<LicenseDefinition> found = declaration switch
        {
            PackageLicenseDeclaration.Spdx spdx => FindBySpdx(spdx.SpdxCodes),
            PackageLicenseDeclaration.Url url => definitions.Value.Where(d => d.LicenseUrls.Contains(TrimLicenseUrl(url.LicenseUrl), StringComparer.OrdinalIgnoreCase)),
            _ => []
        };

        foreach (var definition in found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new FoundLicense(definition);
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// A code matches a definition's SPDX id as a whole; an expression such as "MIT OR Apache-2.0"
    /// that matches none is split into its license ids, each matched alone.
    /// </summary>
    private static IEnumerable<LicenseDefinition> FindBySpdx(IEnumerable<string> codes)
    {
        var ids = new List<string>();
        foreach (var code in codes.Where(c => !string.IsNullOrWhiteSpace(c)))
        {
            if (definitions.Value.Any(d => d.SpdxCodes.Contains(code.Trim(), StringComparer.OrdinalIgnoreCase)))
            {
                ids.Add(code.Trim());
                continue;
            }

            ids.AddRange(
                code.Split([' ', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
                    .Where(t => !t.Equals("OR", StringComparison.OrdinalIgnoreCase) && !t.Equals("AND", StringComparison.OrdinalIgnoreCase) && !t.Equals("WITH", StringComparison.OrdinalIgnoreCase))
            );
        }

        return definitions.Value.Where(d => d.SpdxCodes.Any(s => ids.Contains(s, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Licenses assigned to the package version; when there are none, those assigned to its name.
    /// </summary>
    private static List<FoundLicense> FindAssigned(PackageVersionId purl)
    {
        var byVersion = definitions.Value.Where(d => d.VersionIds.Any(v => v == purl)).Select(d => new FoundLicense(d)).ToList();
        if (byVersion.Count > 0)
            return byVersion;

        return definitions.Value.Where(d => d.NameIds.Any(n => n == purl.Name)).Select(d => new FoundLicense(d)).ToList();
    }

    private static IReadOnlyList<LicenseDefinition> LoadDefinitions()
    {
        var data = AllLicenseData;
        return data.Licenses
            .Select(l => new LicenseDefinition(
                l.License_Id,
                l.External_Id,
                l.Title_Text,
                [.. data.LicenseSpdxIds.Where(s => s.License_Id == l.License_Id).Select(s => s.SpdxId_Text)],
                [.. data.LicenseUrls.Where(u => u.License_Id == l.License_Id).Select(u => u.License_Url)],
                [.. data.LicenseFiles.Where(f => f.License_Id == l.License_Id).Select(f => f.FileHash)],
                [.. data.LicensePackageNameIds_Extended.Where(n => n.License_Id == l.License_Id).Select(n => n.ToPackageName())],
                [.. data.LicensePackageVersionIds_Extended.Where(v => v.License_Id == l.License_Id).Select(v => v.GetPUrl())]
            ))
            .OrderBy(d => d.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A license with everything by which it is detected.
    /// </summary>
    public sealed class LicenseDefinition(int id, string code, string title, string[] spdxCodes, string[] licenseUrls, HexString[] fileHashes, PackageNameId[] nameIds, PackageVersionId[] versionIds)
    {
        public int Id { get; } = id;
        public string Code { get; } = code;
        public string Title { get; } = title;
        public string[] SpdxCodes { get; } = spdxCodes;
        public string[] LicenseUrls { get; } = licenseUrls;
        public HexString[] FileHashes { get; } = fileHashes;
        public PackageNameId[] NameIds { get; } = nameIds;
        public PackageVersionId[] VersionIds { get; } = versionIds;

        public override string ToString() => this.Code;
    }

    /// <summary>
    /// A license detected on a package; recorded as a row of the package's licenses.
    /// </summary>
    public sealed class FoundLicense(LicenseDefinition definition) : TableTypes.IPackageLicenseEntry
    {
        public LicenseDefinition Definition { get; } = definition;
        public int License_Id => this.Definition.Id;
    }
}
