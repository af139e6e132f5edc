/*
 * Serves an APK package feed: it stores uploaded packages by architecture, records each version's
 * control checksum, and builds the per-architecture index that clients download.
 * WriteApkIndexBinaryAsync wraps the text index from WriteApkIndexAsync in a gzipped tar. That
 * index lists local packages first, then connector packages not already listed. Signing uses the
 * RSA key kept in ApkFeedConfig, which GenerateNewRsaKey creates when the feed is first set up;
 * with no stored key the index is written unsigned. ReindexFeedAsync recomputes stored checksums
 * from the package files before the base reindex runs.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Maven;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Apk;

public sealed class ApkFeed : PackageFeed<ApkFeedPackageVersions_Extended, ApkVersion, PkgInfo, IApkPackage, ApkConnector>
{
    public ApkFeed(Privobex.ProGet.Data.Tables.Feeds f) : base(f)
    {
    }

    public override IEnumerable<string> PackageFileExtensions => [".apk"];

    public new ApkFeedConfig FeedConfig => (ApkFeedConfig)base.FeedConfig;

    /// <summary>
    /// Example: with the key name "alpine@proget" the '@' is escaped, so the URL ends in
    /// "keys/alpine%40proget.rsa.pub". The signature entry written by WriteApkIndexBinaryAsync
    /// embeds the same key name.
    /// </summary>
    public string PublicKeyUrl => this.ApiEndpointUrl + "keys/" + Uri.EscapeDataString(this.FeedRsaKeyName) + ".rsa.pub";

    public string FeedRsaKeyName => AH.CoalesceString(this.FeedConfig.FeedSigningRsaKeyName, this.FeedName.ToLowerInvariant() + "@proget");

    public override string DefaultRootStoragePath => ProGetConfig.Storage.ApkPackagesLibrary;

    public override bool HasMultiplePackagesPerVersion => true;

    public static ApkFeed? GetApkFeed(int feedId)
    {
        var dbFeed = DB.Feeds_GetFeed(feedId, null);
        if (dbFeed is null)
            return null;

        return new ApkFeed(dbFeed);
    }
    public static ApkFeed GetApkFeed(string feedName)
    {
        var dbFeed = DB.Feeds_GetFeed(null, feedName);
        if (dbFeed is null)
            return null;

        return new ApkFeed(dbFeed);
    }

    public override async Task ReindexFeedAsync(IReindexFeedExecutionContext context, CancellationToken cancellationToken)
    {
        // When TriggerApkChecksumRebuild is set, only rows with no stored checksum are rechecked;
        // otherwise every package version in the feed is rechecked.
        var packages = DB.Context.Default.Apk_GetPackageVersions(this.FeedId, null, null, null, null)
            .Where(p => !ProGetConfig.Feeds.TriggerApkChecksumRebuild || p.Checksum_Bytes == null)
            .ToList();

        if (ProGetConfig.Feeds.TriggerApkChecksumRebuild)
            this.LogDebug($"Found {packages.Count} packages in feed without a checksum.");
        else
            this.LogDebug($"Checking {packages.Count} packages' checksums in feed");

        foreach (var package in packages)
        {
            var purl = package.GetPUrl();
            this.LogInformation($"Computing checksum for {purl}...");
            using (var fileStream = await this.OpenLocalPackageAsync(package, OpenPackageOptions.RandomAccess, cancellationToken))
            {
                // A missing file is logged and skipped, so one lost file does not stop the rest of
                // the reindex.
                if (fileStream is null)
                {
                    this.LogError($"Package file not found for {purl}.");
                    continue;
                }

                // Reading the control checksum needs a seekable stream, so non-seekable sources
                // are buffered into a temporary stream first.
                using (var readStream = MakeStreamSeekable(fileStream))
                {
                    if (!PkgInfo.TryGetControlChecksum(readStream, out var checksum))
                    {
                        this.LogError($"Could not find control stream in {purl}.");
                        continue;
                    }

                    // A null stored checksum becomes an empty span here, so any computed checksum
                    // counts as different and is written.
                    if (!checksum.AsSpan().SequenceEqual(package.Checksum_Bytes))
                    {
                        this.LogInformation($"Updating {purl} checksum to Q1{Convert.ToBase64String(checksum)}");
                        await DB.Apk_CreateOrUpdatePackageVersionAsync(this.FeedId, package.PackageVersion_Id, checksum);
                    }
                    else
                    {
                        this.LogDebug($"Checksum already up to date.");
                    }
                }
            }
        }

        await base.ReindexFeedAsync(context, cancellationToken);
    }

    /// <summary>
    /// Passing no qualifier returns every architecture variant of this name and version.
    /// </summary>
    public async Task<List<IApkPackage>> GetPackageVersionAllArchitectures(string name, PackageVersion<ApkVersion> version)
    {
        var allPackages = await this.GetPackagesAsync(new(FeedType.Apk, name, null), version.ToNormalizedUniqueString(), true)
            .ToListAsync();

        return allPackages;
    }
    public async Task<IApkPackage?> GetPackageFromFileNameAsync(string arch, string fileName)
    {
        // Local rows win: the first one whose arch qualifier equals arch is returned before any
        // connector is asked.
        var dbPackages = await DB.Apk_GetPackageFromFileNameAsync(this.FeedId, fileName).ConfigureAwait(false);
        if (dbPackages.FirstOrDefault(p => new PUrlQualifier(p.Qualifier_Text)["arch"] == arch) is { } pkg)
            return new LocalPackage(pkg);

        // Connectors are tried in order and the first non-null result is returned; null means no
        // source has the file.
        foreach (var connector in this.Connectors)
        {
            var pkgFromConnector = await connector.GetPackageFromFileNameAsync(arch, fileName).ConfigureAwait(false);
            if (pkgFromConnector != null)
                return pkgFromConnector;
        }

        return null;
    }
    public async Task WriteApkIndexBinaryAsync(string arch, Stream output)
    {
        // The hash covers the compressed data segment exactly as it is later copied to output. The
        // position must be reset after hashing so that the copy starts at the beginning.
        using var dataStream = await getDataStreamAsync();
        using var sha1 = HashFactory.GetSHA1();
        var hash = sha1.ComputeHash(dataStream);
        dataStream.Position = 0;

        // Without a stored key the output is just the data segment, unsigned.
        if (this.FeedConfig.FeedSigningRsaKey is { Length: > 0 })
        {
            // The signature goes in its own gzip member, which is finished when this block's using
            // scope ends, so it is complete before the data member is appended after it. It
            // carries no end-of-archive entries; only the data segment writes those.
            using var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true);
            using var pkey = RSA.Create();
            pkey.ImportRSAPrivateKey(this.FeedConfig.FeedSigningRsaKey, out _);
            // Signs the precomputed SHA-1 digest with PKCS#1 v1.5 padding; the entry name embeds
            // the key name so it matches PublicKeyUrl.
            var sig = pkey.SignHash(hash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

            AhTarWriter.WriteEntry(gzip, ".SIGN.RSA." + this.FeedRsaKeyName + ".rsa.pub", sig.Length, DateTime.UtcNow);
            gzip.Write(sig);
            AhTarWriter.CompleteEntry(gzip, sig.Length);
        }

        await dataStream.CopyToAsync(output).ConfigureAwait(false);

        async Task<Stream> getDataStreamAsync()
        {
            var dataStream = new TemporaryStream();

            try
            {
                // The gzip stream is disposed when the try block ends, which flushes it before
                // dataStream is rewound below.
                using var gzip = new GZipStream(dataStream, CompressionLevel.Optimal, leaveOpen: true);

                var description = Encoding.UTF8.GetBytes(AH.CoalesceString(this.Data.Feed_Description, this.FeedName));
                AhTarWriter.WriteEntry(gzip, "DESCRIPTION", description.Length, DateTime.UtcNow);
                gzip.Write(description);
                AhTarWriter.CompleteEntry(gzip, description.Length);

                // The APKINDEX text is buffered first because the tar header needs its length
                // before the content is written.
                using (var pkgs = new TemporaryStream())
                {
                    await this.WriteApkIndexAsync(arch, pkgs).ConfigureAwait(false);
                    pkgs.Position = 0;

                    AhTarWriter.WriteEntry(gzip, "APKINDEX", pkgs.Length, DateTime.UtcNow);
                    await pkgs.CopyToAsync(gzip).ConfigureAwait(false);
                    AhTarWriter.CompleteEntry(gzip, pkgs.Length);
                }

                // Two null entries mark the end of the tar archive.
                AhTarWriter.WriteNullEntry(gzip);
                AhTarWriter.WriteNullEntry(gzip);
            }
            catch
            {
                // On failure the temporary stream is disposed and the error rethrown, so the
                // caller never receives a half-written stream.
                dataStream.Dispose();
                throw;
            }

            dataStream.Position = 0;
            return dataStream;
        }
    }
    public string GetDownloadUrl(IApkPackage package) => this.RelativeFeedApiUrl + package.DownloadUrl;

    /// <summary>
    /// Replaces any existing signing key with a new 2048-bit key and persists the whole serialized
    /// feed config; indexes are signed with the new key from then on.
    /// </summary>
    public void GenerateNewRsaKey(DB.Context db = null)
    {
        db ??= DB.Context.Default;

        using var rsa = RSA.Create(2048);
        this.FeedConfig.FeedSigningRsaKey = rsa.ExportRSAPrivateKey();
        db.Feeds_SetFeedProperty(
            this.FeedId,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            Persistence.SerializeToPersistedObjectXml(this.FeedConfig)
        );
    }

    protected override IApkPackage GetLocalPackage(ApkFeedPackageVersions_Extended row) => new LocalPackage(row);
    protected override void EnsurePackageInstallMetadata(PkgInfo manifest, ref PackageInstallMetadata installMetadata)
    {
        if (installMetadata.FileName is null)
        {
            // Defaults the file name to name-version.apk only when none was given.
            installMetadata = installMetadata with
            {
                FileName = manifest.Name + "-" + manifest.Version + ".apk"
            };
        }
    }
    protected override string GetStoragePath(PackageVersionId purl)
    {
        // Packages are laid out as arch/name/name-version.apk, e.g. under "x86_64/curl/" for curl
        // built for x86_64; without an arch qualifier the first folder falls back to "noarch".
        return $"{AH.CoalesceString(purl.Qualifier["arch"], "noarch")}/{purl.Name.Name}/{purl.Name.Name}-{purl.Version}.apk";
    }
    protected override Task AfterPackageIndexedAsync(DB.Context db, int packageNameId, int packageVersionId, PkgInfo manifest, PackageInstallMetadata installMetadata, CancellationToken cancellationToken)
    {
        // Stores the manifest checksum for the new version; ReindexFeedAsync uses the same call to
        // correct it later.
        return db.Apk_CreateOrUpdatePackageVersionAsync(this.FeedId, packageVersionId, manifest.Checksum);
    }

    private protected override FeedConfig CreateFeedConfig(Privobex.ProGet.Data.Tables.Feeds f)
    {
        // Guarantees the config is an ApkFeedConfig, which the FeedConfig cast above relies on.
        return base.CreateFeedConfig(f).EnsureType<ApkFeedConfig>();
    }

    private protected override void InitializeAfterCreate(DB.Context db)
    {
        // Gives every newly created feed a signing key so that its index can be signed from the
        // start.
        this.GenerateNewRsaKey(db);
    }

    private async Task WriteApkIndexAsync(string arch, Stream output)
    {
        // Keyed by name and parsed version. Local packages are added first, so a connector package
        // with the same name and version is left out, and repeated local rows are written once.
        var included = new HashSet<(string, PackageVersion<ApkVersion>)>();

        // The writer is disposed, which flushes its buffer, before connector entries are written
        // straight to output; writing them earlier would mix them with unflushed text. leaveOpen
        // keeps output usable afterwards.
        using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, leaveOpen: true) { NewLine = "\n" })
        {
            // The arch is URL-escaped to match the stored qualifier text, e.g. "arch=x86_64".
            var packages = await DB.Apk_GetPackageVersionsByQualifierAsync(this.FeedId, "arch=" + Uri.EscapeDataString(arch));
            foreach (var package in packages)
            {
                var lp = new LocalPackage(package);
                var pkg = lp.Manifest;

                if (!included.Add((pkg.Name, PackageVersion<ApkVersion>.Parse(pkg.Version, null))))
                    continue;

                // Uses the stored checksum when it has a recognised length, otherwise the base64
                // SHA-1 of the package file.
                writeField('C', lp.Checksum ?? Convert.ToBase64String(package.Hash_SHA1_Bytes), skipIfEmpty: true);

                writeField('P', (string)pkg["pkgname"], skipIfEmpty: true);
                writeField('V', (string)pkg["pkgver"], skipIfEmpty: true);
                writeField('A', (string)pkg["arch"], skipIfEmpty: true);

                writeField('S', package.Package_Size.ToString(), skipIfEmpty: true);
                writeField('I', (string)pkg["size"], skipIfEmpty: true);
                writeField('T', (string)pkg["pkgdesc"], skipIfEmpty: true);
                writeField('U', (string)pkg["url"], skipIfEmpty: true);
                writeField('L', (string)pkg["license"], skipIfEmpty: true);

                writeField('o', (string)pkg["origin"], skipIfEmpty: true);
                writeField('m', (string)pkg["maintainer"], skipIfEmpty: true);
                writeField('t', (string)pkg["builddate"], skipIfEmpty: true);
                writeField('c', (string)pkg["commit"], skipIfEmpty: true);
                writeField('k', (string)pkg["provider_priority"], skipIfEmpty: true);

                // List fields are joined with single spaces; an empty list yields an empty string,
                // which is then omitted.
                writeField('D', string.Join(' ', (IEnumerable<string>)pkg["depend"]), skipIfEmpty: true);
                writeField('p', string.Join(' ', (IEnumerable<string>)pkg["provides"]), skipIfEmpty: true);
                writeField('i', string.Join(' ', (IEnumerable<string>)pkg["install_if"]), skipIfEmpty: true);

                // A blank line ends each record.
                writer.WriteLine();

                void writeField(char name, string value, bool skipIfEmpty = true)
                {
                    // Writes "name:value\n", e.g. "P:curl"; empty or null values are skipped when
                    // skipIfEmpty is true, as in every call here.
                    if (!skipIfEmpty || !string.IsNullOrEmpty(value))
                    {
                        writer.Write(name);
                        writer.Write(':');
                        writer.WriteLine(value);
                    }
                }
            }
        }

        foreach (var connector in this.Connectors)
        {
            await foreach (var package in connector.GetPackagesForArchAsync(arch).ConfigureAwait(false))
            {
                if (included.Add((package.Name, package.Version)))
                {
                    // Connector entries are written verbatim, followed by two newline bytes that
                    // separate them from the next record.
                    output.Write(package.PkgInfo);
                    output.WriteByte((byte)'\n');
                    output.WriteByte((byte)'\n');
                }
            }
        }
    }
    public Task<Stream> OpenLocalPackageAsync(ApkFeedPackageVersions_Extended p, OpenPackageOptions randomAccess, CancellationToken cancellationToken)
    {
        return base.OpenLocalPackageAsync(p.GetPUrl(), randomAccess, cancellationToken);
    }

    internal static Stream MakeStreamSeekable(Stream stream)
    {
        // A seekable stream is returned as is. Otherwise the whole stream is read into a temporary
        // stream, which is rewound before it is returned.
        if (stream.CanSeek)
            return stream;

        var ts = new TemporaryStream();
        stream.CopyTo(ts);
        ts.Position = 0;

        return ts;
    }

    private sealed class LocalPackage(ApkFeedPackageVersions_Extended row) : LocalPackageMetadata(row), IApkPackage
    {
        /// <summary>
        /// Base64 of the file's SHA-1, or null when no hash is stored.
        /// </summary>
        public string? ETag => this.SHA1 is not null ? Convert.ToBase64String(this.SHA1) : null;
        /// <summary>
        /// A 20-byte checksum gets the "Q1" prefix, a 16-byte one is plain base64, and any other
        /// length or null gives null.
        /// </summary>
        public string? Checksum => Row.Checksum_Bytes?.Length switch
        {
            20 => ChecksumToBase64(Row.Checksum_Bytes),
            16 => Convert.ToBase64String(Row.Checksum_Bytes),
            _ => null
        };

        internal static string ChecksumToBase64(byte[] bytes)
        {
            // 64 chars leave 62 for base64 after the prefix. A 20-byte input needs 28, giving a
            // 30-char result; inputs too long to fit make TryToBase64Chars fail and throw.
            Span<char> outputBuffer = stackalloc char[64];
            outputBuffer[0] = 'Q';
            outputBuffer[1] = '1';
            if (!Convert.TryToBase64Chars(bytes, outputBuffer[2..], out var charsWritten))
            {
                throw new ArgumentException("Invalid length of SHA1 hash.");
            }

            outputBuffer = outputBuffer.Slice(0, charsWritten + 2);
            return outputBuffer.ToString();
        }
    }
}
