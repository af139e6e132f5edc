/*
 * Implements a Conda feed: it loads feed records, serves channel data and per-subdir repodata,
 * stores package icons, records Conda-specific version fields after indexing, and imports legacy
 * package rows. Channel data and repodata follow the same path: local database rows are loaded
 * into builders first, then each connector writes into those same builders, so the output merges
 * local and remote packages. A connector that throws is logged and skipped, and the rest still
 * contribute. Package identity lives in the version's qualifier (build, subdir, archive type),
 * which `CreatePUrl` builds and `GetStoragePath` and `WriteRepoDataAsync` read back.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Diagnostics;
using Privobex.Web;
using System.Linq;
using static Privobex.AH;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace Privobex.ProGet.Feeds.Conda
{
    public sealed class CondaFeed : PackageFeed<CondaFeedPackageVersions_Extended, PypiVersion, CondaPackageManifest, ICondaPackage, CondaConnector>, ILegacyImportableFeed
    {
        public CondaFeed(Data.Tables.Feeds f) : base(f)
        {
        }

        /// <summary>
        /// Both lookups return null when no feed row matches, rather than throwing.
        /// </summary>
        public static CondaFeed? GetCondaFeed(int feedId)
        {
            var data = DB.Feeds_GetFeed(feedId: feedId);
            if (data == null)
                return null;

            return new CondaFeed(data);
        }
        public static CondaFeed? GetCondaFeed(string feedName)
        {
            var data = DB.Feeds_GetFeed(feedName: feedName);
            if (data == null)
                return null;

            return new CondaFeed(data);
        }

        public override IEnumerable<string> PackageFileExtensions => [".tar.bz2", ".conda"];
        public override string DefaultRootStoragePath => ProGetConfig.Storage.CondaPackagesLibrary;
        /// <summary>
        /// A single version can have several files, one for each build, subdir and archive format
        /// combination in its qualifier.
        /// </summary>
        public override bool HasMultiplePackagesPerVersion => true;
            
        public async ValueTask<DateTime?> GetLastUpdateDateWithConnectorsAsync(CancellationToken cancellationToken = default)
        {
            // A missing date becomes DateTime.MinValue so the comparisons below need no null
            // checks. It is turned back into null at the end, so if neither the feed nor any
            // connector has a date, the result is null.
            var current = this.Data.LastPackageUpdate_Date ?? default;
            foreach (var connector in this.Connectors)
            {
                var ctrDate = await connector.GetLastModifiedDateAsync(cancellationToken).ConfigureAwait(false) ?? default;
                if (ctrDate > current)
                    current = ctrDate;
            }

            return NullIf(current, default(DateTime));
        }

        public async Task<IEnumerable<CondaChannelPackageInfo>> GetChannelDataAsync(CancellationToken cancellationToken)
        {
            var rows = await DB.Conda_GetLatestPackagesAsync(this.FeedId).ConfigureAwait(false);

            // The latest rows are grouped by package name. Metadata comes from the first row of
            // each group, and the subdirs are sorted: rows for noarch and linux-64 give
            // ["linux-64", "noarch"].
            var builder = new ChannelDataBuilder(
                rows.GroupBy(p => p.Package_Name)
                    .Select(g => new CondaChannelPackageInfo(
                        CondaPackageManifest.ReadMetadataFromDataRow(g.First()),
                        g.OrderBy(p => p.GetSubdir())
                         .Select(p => p.GetSubdir()).ToList()
                    ))
            );

            // Fetch channeldata from remote connectors and merge with locals
            foreach (var connector in this.Connectors)
            {
                // Each connector is wrapped in its own try block, so one failing remote only logs
                // an error and does not drop the local data or the other connectors.
                try
                {
                    await connector.GetChannelDataAsync(builder, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogSink.LogError(this, "Error fetching channeldata: " + ex.Message, ex);
                }
            }

            return builder.GetChannelData();
        }

        public async Task WriteRepoDataAsync(string subdir, Stream output, CancellationToken cancellationToken)
        {
            // Repodata keeps .tar.bz2 files under "packages" and .conda files under
            // "packages.conda", so each format needs its own builder.
            using var tarBz2Writer = new RepoDataBuilder(subdir, CondaArchiveFormat.TarBz2);
            using var condaWriter = new RepoDataBuilder(subdir, CondaArchiveFormat.Conda);

            foreach (var item in DB.Context.Default.Conda_GetPackages(feedId: this.FeedId))
            {
                var qualifier = new PUrlQualifier(item.Qualifier_Text);
                // The subdir is compared case-insensitively with the qualifier. Rows for other
                // subdirs are skipped.
                if (!subdir.Equals(qualifier["subdir"], StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only the exact type "tar.bz2" goes to the first builder. Any other type goes to
                // the .conda builder.
                if (qualifier["type"] == "tar.bz2")
                    tarBz2Writer.Write(new LocalPackage(item));
                else
                    condaWriter.Write(new LocalPackage(item));
            }

            // Fetch from remote connectors and merge with locals
            foreach (var connector in this.Connectors)
            {
                try
                {
                    // Each connector receives both builders, so its entries merge into the same
                    // sections as the local ones.
                    await connector.WriteRepoDataAsync(tarBz2Writer, cancellationToken).ConfigureAwait(false);
                    await connector.WriteRepoDataAsync(condaWriter, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogSink.LogError(this, "Error fetching repodata: " + ex.Message, ex);
                }
            }

            // The JSON is written by hand around the builders' own output. The Utf8JsonWriter is
            // disposed before the next raw write, and disposing flushes it, which keeps the bytes
            // in order. The result is shaped like
            // {"info":{"subdir":"linux-64"},"packages":…,"packages.conda":…,"repodata_version":1}.
            output.Write("{\"info\":"u8);
            using (var jsonWriter = new System.Text.Json.Utf8JsonWriter(output))
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WriteString("subdir", subdir);
                jsonWriter.WriteEndObject();
            }

            output.Write(",\"packages\":"u8);
            tarBz2Writer.Complete(output);

            output.Write(",\"packages.conda\":"u8);
            condaWriter.Complete(output);

            output.Write(",\"repodata_version\":1}"u8);
        }

        protected override ICondaPackage GetLocalPackage(CondaFeedPackageVersions_Extended row) => new LocalPackage(row);
        /// <summary>
        /// For name numpy, version 1.26.0, build py311h_0, subdir linux-64 and type conda, this
        /// gives "linux-64/numpy-1.26.0-py311h_0.conda".
        /// </summary>
        protected override string GetStoragePath(PackageVersionId purl) => $"{purl.Qualifier["subdir"]}/{purl.Name.Name}-{purl.Version}-{purl.Qualifier["build"]}.{purl.Qualifier["type"]}";

        protected override async Task AfterPackageCopiedAsync(CondaPackageManifest manifest, PackageInstallMetadata installMetadata, CancellationToken cancellationToken)
        {
            // An icon is saved only when both its bytes and its hash are present. Because files
            // are named by the hex hash under icons/, packages with the same icon share one file,
            // and an existing file is not rewritten.
            if (manifest.Icon != null && manifest.IconHash != null)
            {
                var iconPath = PathEx.Combine('/', "icons", manifest.IconHash.FormatHex() + ".png");
                var exists = await this.FileSystem.FileExistsAsync(iconPath, cancellationToken).ConfigureAwait(false);
                if (!exists)
                {
                    using var iconStream = await this.FileSystem.CreateFileAsync(iconPath, FileAccessHints.RandomAccess, cancellationToken).ConfigureAwait(false);
                    await iconStream.WriteAsync(manifest.Icon, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        protected override Task AfterPackageIndexedAsync(DB.Context db, int packageNameId, int packageVersionId, CondaPackageManifest manifest, PackageInstallMetadata installMetadata, CancellationToken cancellationToken)
        {
            // The icon size is null when the manifest has no icon.
            return db.Conda_CreateOrUpdatePackageVersionAsync(
                feedId: this.FeedId,
                packageVersionId: packageVersionId,
                buildNumber: manifest.BuildNumber,
                iconHash: manifest.IconHash,
                iconSize: manifest.Icon?.Length
            );
        }

        public static PackageVersionId CreatePUrl(string name, string version, string build, string subdir, CondaArchiveFormat format)
        {
            // Any enum value other than the two known formats throws a FormatException.
            var type = format switch
            {
                CondaArchiveFormat.TarBz2 => "tar.bz2",
                CondaArchiveFormat.Conda => "conda",
                _ => throw new FormatException("Invalid package type.")
            };
            // For ("numpy", "1.26.0", "py311h_0", "linux-64", Conda), the qualifier is
            // "build=py311h_0&subdir=linux-64&type=conda". Escaping keeps an & or = inside build
            // or subdir from splitting the qualifier.
            return new PackageVersionId(
                new PackageNameId(FeedType.Conda, name),
                version,
                $"build={Uri.EscapeDataString(build)}&subdir={Uri.EscapeDataString(subdir)}&type={type}"
            );
        }

        async Task ILegacyImportableFeed.ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken)
        {
            var packages = await DB.Legacy_GetCondaPackagesAsync(this.FeedId).ConfigureAwait(false);
            await this.ImportLegacyPackageDataAsync(context, packages, async old =>
            {
                // The legacy archive code "C" maps to .conda, and every other code maps to
                // .tar.bz2.
                var purl = CreatePUrl(old.Package_Name, old.Version_Text, old.Build_Text, old.Subdir_Name, old.ArchiveType_Code == "C" ? CondaArchiveFormat.Conda : CondaArchiveFormat.TarBz2);

                if (context.VerboseLogging)
                    LogSink.LogInformation(this, $"Importing {purl}...");

                var packageVersionId = await DB.Conda_ImportPackageVersionAsync(
                    feedId: this.FeedId,
                    packageType: purl.Name.Type,
                    packageGroup: purl.Name.Group,
                    packageName: purl.Name.Name,
                    packageVersion: purl.Version,
                    qualifierText: purl.Qualifier,
                    publishDate: old.Published_Date,
                    packageSize: old.Package_Size,
                    downloadCount: old.Download_Count,
                    lastDownloadDate: old.LastDownloaded_Date,
                    @cached: old.Cached_Indicator,
                    metadata: old.Metadata_Bytes,
                    md5Hash: old.MD5Hash_Bytes,
                    sha1Hash: old.SHA1Hash_Bytes,
                    sha256Hash: old.SHA256Hash_Bytes,
                    buildNumber: old.Build_Number,
                    iconHash: old.IconHash_Bytes,
                    iconSize: old.Icon_Size
                ).ConfigureAwait(false);

                // The import routine receives the new version id, the version text parsed as a
                // PypiVersion, and the download count widened to long.
                return (packageVersionId.Value, PackageVersion<PypiVersion>.Parse(old.Version_Text), (long)old.Download_Count);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps a database row as a package. Summary and Version are read from the parsed manifest
        /// instead of the base row fields.
        /// </summary>
        private sealed class LocalPackage : LocalPackageMetadata, ICondaPackage
        {
            public LocalPackage(CondaFeedPackageVersions_Extended row) : base(row)
            {
            }

            public override string Summary => this.Manifest.Summary;
            public override PackageVersion Version => this.Manifest.Version;
        }
    }
}
