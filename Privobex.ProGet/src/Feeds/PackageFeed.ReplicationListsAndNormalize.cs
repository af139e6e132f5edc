/*
 * Builds package lists for feed replication and merges package version rows into one canonical
 * version. Listed non-cached versions and deleted versions each become replication records keyed
 * by a package URL. NormalizeVersionsAsync asks the database to merge each row, then moves or
 * deletes that row's stored file depending on the one-letter result. CheckHash compares a stored
 * hash with a computed one and raises a caller-owned flag on mismatch.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds;

public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IReindexFeed, IRetentionFeed<StandardRetentionPackage<TVersion>>
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
    where TManifest : IPackageManifest<TManifest>
    where TPackage : IPackageMetadata
    where TConnector : Connector, IConnector<TPackage, TConnector>
{
    public virtual IEnumerable<FeedReplicationPackage25> GetPackagesForReplication()
    {
        foreach (var p in this.GetPackageVersions(null, null))
        {
            // Cached versions are skipped, so every yielded record has Cached set to false.
            if (p.Cached_Indicator)
                continue;

            yield return new FeedReplicationPackage25
            {
                 Purl = p.GetPUrl(),
                 SHA256 = p.Hash_SHA256_Bytes ?? [],
                 PublishedDate = p.Published_Date,
                 PublishedBy = p.PublishedBy_User_Name,

                 Listed = p.Listed_Indicator,
                 Cached = p.Cached_Indicator,
                 Deprecated = p.Deprecated_Indicator ?? false,
                 DeprecationReason = p.DeprecationReason_Text,
                 OriginUrl = p.Origin_Url
            };
        }
    }
    public virtual IEnumerable<FeedReplicationPackage25> GetDeletedPackagesForReplication()
    {
        foreach (var ps in DB.Packages_GetDeletedPackages23(this.FeedId))
        {
            // Deleted records carry only the package URL and the row's update date as
            // PublishedDate; the other fields keep their defaults.
            yield return new FeedReplicationPackage25()
            {
                Purl = new PUrl(
                    type: FeedTypes.ToPUrlPackageType(this.FeedType),
                    name: ps.Package_Name,
                    version: ps.Version_Text,
                    @namespace: ps.Group_Name,
                    fileType: ps.File_Type
                 ),
                 PublishedDate = ps.Updated_Date
            };
        }
    }

    /// <summary>
    /// Yields the same deleted-package rows as GetDeletedPackagesForReplication, without converting
    /// them.
    /// </summary>
    protected IEnumerable<Packages_FeedSync> GetPackagesForSync()
    {
        foreach (var p in DB.Packages_GetDeletedPackages23(this.FeedId))
            yield return p;
    }
    protected async Task NormalizeVersionsAsync(PackageVersionId canonicalPurl, List<TPackageVersionRow> rows, CancellationToken cancellationToken)
    {
        // The canonical version needs a database id before the merge calls below read
        // canonicalPurl.Id.
        canonicalPurl = await canonicalPurl.EnsureDatabaseIdAsync();

        this.LogInformation($"Normalizing versions to {canonicalPurl}...");

        foreach (var pv in rows)
        {
            var result = await DB.FeedPackageVersions_MergePackageVersionAsync(this.FeedId, pv.PackageVersion_Id, canonicalPurl.Id);

            // A "U" result means the row now points at the canonical version, so its file moves to
            // the canonical path.
            if (result == "U")
            {
                var oldPath = this.GetStoragePath(pv);
                var newPath = this.GetStoragePath(canonicalPurl);
                this.LogInformation($"Renaming {oldPath} to {newPath}...");
                await this.FileSystem.MoveFileAsync(oldPath, newPath, true /* because there might be an empty file */, cancellationToken);
            }
            else if (result == "D")
            {
                // A "D" result means the canonical version already has the file, so this row's
                // copy is deleted.
                var pathToDelete = this.GetStoragePath(pv);
                this.LogInformation($"Removing redundant pakage file at {pathToDelete}...");
                await this.FileSystem.DeleteFileAsync(pathToDelete, cancellationToken);
            }
            else
            {
                // Any other result is logged and the loop goes on to the next row without
                // throwing.
                this.LogError($"Could not merge {pv.GetPUrl()} into {canonicalPurl} because they have different content hashes.");
            }
        }
    }

    private void CheckHash(byte[]? dbHash, HashAlgorithm calculatedHash, string storagePath, ref bool update, [CallerArgumentExpression(nameof(calculatedHash))] string? hashName = null)
    {
        // The flag is only ever set to true here, so one mismatch across several calls keeps it
        // true. hashName defaults to the caller's argument text, for example "sha256" when a
        // variable named sha256 is passed.
        if (!AH.Equals(dbHash, calculatedHash.Hash))
        {
            this.LogWarning($"{storagePath}: updating {hashName} hash...");
            update = true;
        }
    }
}
