/*
 * Stores Cargo crates in a feed as gzip tarballs at name/name-version.crate. Streams that do not
 * start with the gzip magic bytes are taken to carry a length-prefixed manifest block first, and
 * PrepareLocalPackageAsync returns a new stream holding only the bytes after that block.
 * AddPackageAsync, ListFilesWithinPackageAsync and GetFileWithinPackageAsync all read through that
 * method, so stored and uploaded crates are handled alike. ReindexFeedAsync rewrites stored crates
 * that still carry the block and records their new size before running the base reindex.
 * LocalPackage builds a crate's description from the readme inside the archive when the manifest
 * names one.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Diagnostics;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Cargo;

public sealed class CargoFeed(Data.Tables.Feeds f) : PackageFeed<FeedPackageVersions_Extended, SemanticVersion2, CargoMetadata, ICargoPackage, CargoConnector>(f), IReindexFeed
{
    public enum CargoDependencyKind
    {
        normal,
        dev,
        build,
        target
    }

    public override IEnumerable<string> PackageFileExtensions { get; } = [".crate", ".gz", ".tar.gz"];
    public override string DefaultRootStoragePath => ProGetConfig.Storage.CargoPackagesLibrary;
    public override bool HasMultiplePackagesPerVersion => false;
    public override bool RequiresCaseSensitiveFileSystem => true;
    public bool ForceUnspecifiedDependencyResolutionThroughFeed => this.FeedConfig.ForceUnspecifiedDependencyResolutionThroughFeed;
    public bool OverrideAllDependencyResolutionThroughFeed => this.FeedConfig.OverrideAllDependencyResolutionThroughFeed;
    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Tgz;
	/// <summary>
	/// Holds because CreateFeedConfig converts the base config to CargoFeedConfig.
	/// </summary>
	public new CargoFeedConfig FeedConfig => (CargoFeedConfig)base.FeedConfig;

	/// <summary>
	/// Returns null when no feed row matches the id; the overload below does the same for a name.
	/// </summary>
	public static CargoFeed? GetCargoFeed(int feedId)
	{
		var dbFeed = DB.Feeds_GetFeed(feedId: feedId);
		return dbFeed != null ? new CargoFeed(dbFeed) : null;
	}
	public static CargoFeed? GetCargoFeed(string feedName)
	{
		var dbFeed = DB.Feeds_GetFeed(feedName: feedName);
		return dbFeed != null ? new CargoFeed(dbFeed) : null;
	}
	private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<CargoFeedConfig>();

	protected override ICargoPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row, this);
    private sealed class LocalPackage(FeedPackageVersions_Extended row, CargoFeed feed) : LocalPackageMetadata(row), ICargoPackage
    {
        CargoMetadata ICargoPackage.Manifest => this.Manifest;

        public override string? Summary => this.Manifest.Description;
        public FormattedText? Description => new(this.Manifest.Description, TextFormat.Text);

        /// <summary>
        /// Reads the manifest's readme from the package's tarball, e.g. "foo-1.2.0/README.md" for
        /// Readme "README.md", and returns it as Markdown. Any failure, or a missing entry, falls
        /// back to Description as plain text.
        /// </summary>
        public async ValueTask<FormattedText> GetDescriptionAsync(CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(this.Manifest?.Readme))
            {
                try
                {
                    using var fileInfo = await feed.GetFileWithinPackageAsync(this.PUrl, $"{this.Name}-{this.Version}/{this.Manifest.Readme}", cancellationToken);
                    using var fileStream = fileInfo?.Open();
                    if (fileStream != null)
                    {
                        using var reader = new StreamReader(fileStream, PrivobexLib.UTF8Encoding);

                        var text = await reader.ReadToEndAsync(cancellationToken);
                        return new FormattedText(text, TextFormat.Markdown);
                    }
                }
                catch
                {
                }
            }

            return this.Description;
        }
    }

	/// <summary>
	/// Scans every stored version before the base reindex. A crate whose file does not start with
	/// the gzip magic bytes is stripped of its leading block and written back to the same path. The
	/// package size row is then updated to the new length.
	/// </summary>
	public override async Task ReindexFeedAsync(IReindexFeedExecutionContext context, CancellationToken cancellationToken)
	{
		LogSink.LogDebug(this, "Checking for crates that include a JSON header...");
		var versions = this.GetPackageVersions().ToList();

		int count = 0;

		foreach (var package in versions)
		{
			string path = GetStoragePath(package);
			using (var fileStream = await FileSystem.OpenReadAsync(path, cancellationToken: cancellationToken).ConfigureAwait(false))
			{
				// Versions with no stored file are skipped.
				if (fileStream == null) continue;

				if (!IsGzipHeader(fileStream))
				{
					LogSink.LogDebug(this, "Found JSON header in crate " + package.Package_Name + " " + package.Package_Version);
					fileStream.Position = 0;

					// The cleaned copy is held in a temporary stream, so the original file can be
					// closed before its path is overwritten.
					using var cleanedStream = await PrepareLocalPackageAsync(fileStream, cancellationToken).ConfigureAwait(false);
					if (cleanedStream == null)
						continue;

					fileStream.Close();
					fileStream.Dispose();

					LogSink.LogInformation(this, $"Removing JSON header from crate {package.Package_Name} {package.Package_Version}...");
					using (var dest = await FileSystem.CreateFileAsync(path, FileAccessHints.RandomAccess, cancellationToken).ConfigureAwait(false))
					{
						cleanedStream.Position = 0;
						await cleanedStream.CopyToAsync(dest, cancellationToken).ConfigureAwait(false);
					}
					LogSink.LogDebug(this, "Removed headers and updates local file");

					DB.FeedPackageVersions_CreateOrUpdatePackageVersion(
						feedId: this.FeedId,
						packageVersionId: package.PackageVersion_Id,
						fileSizeBytes: cleanedStream.Length
					);
					LogSink.LogDebug(this, "Updated package size.");
					count++;
				}
			}
		}
		LogSink.LogDebug(this, $"Found {count} crates with JSON headers.");
		await base.ReindexFeedAsync(context, cancellationToken);
	}

	/// <summary>
	/// A non-seekable input is first copied into a temporary stream, because IsGzipHeader and the
	/// length check both need Position and Length. For the non-gzip layout, the method skips a
	/// little-endian uint32 length, that many manifest bytes and a second uint32, and copies the
	/// rest. For example, a length of 100 skips 4 + 100 + 4 = 108 bytes. A stream already starting
	/// with the gzip magic bytes is copied whole. The result starts at position 0 and is owned by
	/// the caller.
	/// </summary>
	private async Task<Stream?> PrepareLocalPackageAsync(Stream stream, CancellationToken cancellationToken = default)
	{
		if (stream == null)
			return null;

		Stream wrappedStream = stream;
		if (!wrappedStream.CanSeek)
		{
			wrappedStream = new TemporaryStream();
			await stream.CopyToAsync(wrappedStream, cancellationToken).ConfigureAwait(false);
			wrappedStream.Position = 0;
		}

		if (!IsGzipHeader(wrappedStream))
		{
			using var reader = new BinaryReader(wrappedStream, PrivobexLib.UTF8Encoding, leaveOpen: true);
			var length = reader.ReadUInt32();
			// Rejects a declared length longer than the bytes that remain, before any allocation.
			if (length > wrappedStream.Length - wrappedStream.Position)
				throw new EndOfStreamException();
			var manifestBytes = reader.ReadBytes(checked((int)length));
			var crateLengthBytes = reader.ReadUInt32();
		}
        var result = new TemporaryStream();
        await wrappedStream.CopyToAsync(result, cancellationToken).ConfigureAwait(false);
        // Only the temporary copy made here is disposed; the caller's stream stays open.
        if (!ReferenceEquals(wrappedStream, stream))
            wrappedStream.Dispose();
        result.Position = 0;
        return result;
    }

    /// <summary>
    /// Peeks at the first two bytes and rewinds to position 0. This needs a seekable stream
    /// positioned at its start, and ReadExactly throws on streams shorter than two bytes.
    /// </summary>
    private static bool IsGzipHeader(Stream stream)
    {
        Span<byte> headerBytes = stackalloc byte[2];
        stream.ReadExactly(headerBytes);
        stream.Position = 0;
        return headerBytes[0] == 0x1f && headerBytes[1] == 0x8b;
    }

    /// <summary>
    /// For example, crate "serde" at version 1.0.0 maps to "serde/serde-1.0.0.crate".
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl) => $"{purl.Name.Name}/{purl.Name.Name}-{purl.Version}.crate";

    public override async IAsyncEnumerable<SlimFileSystemInfo> ListFilesWithinPackageAsync(PackageVersionId purl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var localPath = await this.OpenLocalPackageAsync(purl, OpenPackageOptions.NoVirtual, cancellationToken).ConfigureAwait(false);
        using var stream = await this.PrepareLocalPackageAsync(localPath, cancellationToken).ConfigureAwait(false);
        if (stream == null)
            yield break;
        var enumerable = PackageFileInfo
            .ListTgzEntries(stream);
        foreach (var e in enumerable)
            yield return e;
    }

    public override async Task<PackageFileInfo?> GetFileWithinPackageAsync(PackageVersionId purl, string filePath, CancellationToken cancellationToken = default)
    {
        using Stream localPath = await this.OpenLocalPackageAsync(purl, OpenPackageOptions.NoVirtual, cancellationToken).ConfigureAwait(false);
        // Not wrapped in using: the prepared stream stays open with a returned entry and is
        // disposed here only when no entry is found or an exception is thrown.
        var stream = await this.PrepareLocalPackageAsync(localPath, cancellationToken).ConfigureAwait(false);
        if (stream == null)
            return null;

        try
        {
            var result = PackageFileInfo.OpenTgzEntry(stream, filePath);
            if (result == null)
                stream.Dispose();
            return result;
        }
        catch
        {
            stream?.Dispose();
            throw;
        }
    }

	/// <summary>
	/// The stripped copy is what the base class stores, and it is disposed once the base call
	/// completes.
	/// </summary>
	public override async Task<ICargoPackage> AddPackageAsync(Stream stream, InstallPackageOptions options = InstallPackageOptions.Default, PackageInstallMetadata? context = null, CancellationToken cancellationToken = default) {
		using Stream? preparedStream = await this.PrepareLocalPackageAsync(stream, cancellationToken);
		return await base.AddPackageAsync(preparedStream, options, context, cancellationToken);
	}
}

/// <summary>
/// Property names follow the keys of a Cargo registry index config.json: dl, api and auth-required.
/// </summary>
internal sealed class CargoIndexConfig
{
    [JsonPropertyName("dl")]
    public string? DownloadUrl { get; set; }
    [JsonPropertyName("api")]
    public string? ApiBaseUrl { get; set; }
    [JsonPropertyName("auth-required")]
    public bool AuthenticationRequired { get; set; }
}
