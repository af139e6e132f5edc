/*
 * Maintains a feed of files and directories that live in the feed's file system and are indexed in
 * the database with their sizes, four content hashes and user metadata. Caller paths are first
 * normalized by CanonicalizePath, then looked up through database calls that return an XML data
 * set, which GetAssetItemFromXml splits into a row, its metadata, its canonical path and its cache
 * settings. Writes put bytes in storage first, then create or update the row, then fire a
 * notification. With versioning on, files being replaced or deleted are moved into a hidden
 * history directory named by their SHA-256 hash. Archive import and export, drop-folder import,
 * reindexing and retention all build on the same create, list and delete methods.
 */
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.Notifiers;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.Feeds.Assets;

public sealed partial class AssetFeed : Feed<AssetConnector>, IRetentionFeed<AssetRetentionItem>, IRetentionFeed, IReindexFeed
{
	/// <summary>
	/// Hidden top-level directory for archived file contents. Reindexing skips it at the root, and
	/// old versions are opened from it by hash.
	/// </summary>
	private const string OldVersionDirectory = "._proget_file_history_";

	/// <summary>
	/// The feed row is handed to the base class, and the config object it builds is coerced to
	/// AssetFeedConfig by CreateFeedConfig.
	/// </summary>
	public AssetFeed(Privobex.ProGet.Data.Tables.Feeds f) : base(f)
	{
	}

	/// <summary>
	/// Passed to every path lookup, so name matching in the database follows the feed's
	/// case-sensitivity setting.
	/// </summary>
	public bool CaseInsensitiveMode => !this.FeedConfig.CaseSensitiveMode;
	public bool VersioningEnabled => this.FeedConfig.VersioningEnabled;
	/// <summary>
	/// This cast relies on CreateFeedConfig having coerced the base config to AssetFeedConfig.
	/// </summary>
	public AssetFeedConfig FeedConfig => (AssetFeedConfig)base.FeedConfig;

	public override string DefaultRootStoragePath => ProGetConfig.Storage.AssetLibrary;

	public override bool RequiresCaseSensitiveFileSystem => !this.CaseInsensitiveMode;

	/// <summary>
	/// Retention always compares names case-sensitively, whatever the feed's own case mode is.
	/// </summary>
	bool IRetentionFeed.HasCaseSensitivePackageNames => true;

	/// <summary>
	/// Returns null when the database has no feed with this id. Otherwise it wraps the returned row
	/// as an asset feed.
	/// </summary>
	public static AssetFeed GetAssetFeed(int feedId)
	{
		if (DB.Feeds_GetFeed(feedId, null) is not Privobex.ProGet.Data.Tables.Feeds f)
			return null;

		return new AssetFeed(f);
	}
	public static AssetFeed GetAssetFeed(string feedName)
	{
		if (DB.Feeds_GetFeed(null, feedName) is not Privobex.ProGet.Data.Tables.Feeds f)
			return null;

		return new AssetFeed(f);
	}

	/// <summary>
	/// The data set must have a root element holding AssetItems_Extended_Items,
	/// AssetItemMetadata_Items, CanonicalAssetPath and Inherited_CacheConfiguration. When no asset
	/// row is present, all four results are null, so callers only need to test the first one. When
	/// a row is present, the CanonicalAssetPath element is required.
	/// </summary>
	public static (AssetItems_Extended, IList<AssetItemMetadata>, string, string) GetAssetItemFromXml(string dataSet)
	{
		var doc = XDocument.Parse(dataSet);
		var asset = XmlDataSetMan.DeserializeRow<AssetItems_Extended>(doc.Root.Element("AssetItems_Extended_Items")?.Element("AssetItems_Extended"));
		var metadata = asset == null ? null : XmlDataSetMan.DeserializeRows<AssetItemMetadata>(doc.Root.Element("AssetItemMetadata_Items")?.Elements("AssetItemMetadata"));
		var canonicalAssetPath = asset == null ? null : doc.Root.Element("CanonicalAssetPath").Value;
		// The explicit string conversion of an XElement yields null when the element is absent, so
		// a missing cache configuration is allowed.
		var serializedCacheConfig = asset == null ? null : (string)doc.Root.Element("Inherited_CacheConfiguration");

		return (asset, metadata, canonicalAssetPath, serializedCacheConfig);
	}

	/// <summary>
	/// After canonicalizing, an empty path means the feed root, which has no row, so null is
	/// returned. The AssetItem takes its parent from the stored canonical path, so it carries the
	/// database's casing even when the lookup was case-insensitive.
	/// </summary>
	public async Task<AssetItem> GetItemAsync(string fullPath)
	{
		CanonicalizePath(ref fullPath);

		if (string.IsNullOrEmpty(fullPath))
			return null;

		var dataSet = await DB.Assets_GetItemFromPathAsync(this.FeedId, fullPath, false, this.CaseInsensitiveMode).ConfigureAwait(false);
		var (asset, metadata, canonicalPath, cacheConfigSerialized) = GetAssetItemFromXml(dataSet);

		if (asset == null)
			return null;

		return new AssetItem(asset, PathEx.GetDirectoryName(canonicalPath), metadata, cacheConfigSerialized);
	}
	/// <summary>
	/// Lookup by id is not scoped to a feed, so a row that belongs to another feed is treated as
	/// not found.
	/// </summary>
	public async Task<AssetItem> GetItemAsync(int id)
	{
		var dataSet = await DB.Assets_GetItemAsync(id).ConfigureAwait(false);
		var (asset, metadata, canonicalPath, cacheConfigSerialized) = GetAssetItemFromXml(dataSet);

		if (asset == null || asset.Feed_Id != this.FeedId)
			return null;

		return new AssetItem(asset, PathEx.GetDirectoryName(canonicalPath), metadata, cacheConfigSerialized);
	}

	public async Task<IEnumerable<AssetItem>> ListItemsAsync(string fullPath, bool recursive = false)
	{
		CanonicalizePath(ref fullPath);
		return await this.ListItemsInternalAsync(DB.Context.Default, fullPath, recursive, includeDeleted: false).ConfigureAwait(false);
	}

	/// <summary>
	/// Does nothing when the path is missing or names a directory. With versioning on, the file's
	/// bytes go to the history directory rather than being erased, and the database delete gets the
	/// same flag. The notification is sent only after the row is deleted.
	/// </summary>
	public async Task DeleteFileAsync(string fullPath, bool purged = false)
	{
		CanonicalizePath(ref fullPath);

		if (string.IsNullOrEmpty(fullPath))
			throw new ArgumentNullException(nameof(fullPath));

		var item = await this.GetItemAsync(fullPath).ConfigureAwait(false);
		if (item?.IsDirectory == false)
		{
			if (this.VersioningEnabled)
				await this.ArchiveOldVersionAsync(item).ConfigureAwait(false);
			else
				await this.FileSystem.DeleteFileAsync(item.FullName).ConfigureAwait(false);

			await DB.Assets_DeleteItemAsync(item.Id, this.VersioningEnabled).ConfigureAwait(false);
			// The purged flag, set by retention, selects a different event code from an ordinary
			// delete.
			this.SendAssetNotifications(item, purged ? "PKGPGD" : "PKGDEL");
		}
	}

	/// <summary>
	/// Fails when an item exists and overwrite is false. With versioning on, an existing item is
	/// first archived and deleted through DeleteFileAsync. The stream is copied and hashed in a
	/// single pass. When source is null, no bytes are written, and the size and hashes are carried
	/// over from the existing row, so the call only updates metadata.
	/// </summary>
	public async Task CreateFileAsync(
		string fullPath,
		bool overwrite,
		Stream source = null,
		string contentType = null,
		DateTime? modified = null,
		DateTime? created = null,
		IEnumerable<AssetItemMetadataEntry> userMetadata = null,
		Action<long> reportProgress = null,
		byte[] sha1Hash = null)
	{
		CanonicalizePath(ref fullPath);

		if (string.IsNullOrEmpty(fullPath))
			throw new ArgumentNullException(nameof(fullPath));

		var dataSet = await DB.Assets_GetItemFromPathAsync(this.FeedId, fullPath, false, this.CaseInsensitiveMode).ConfigureAwait(false);
		var (existingItem, _, canonicalPath, _) = GetAssetItemFromXml(dataSet);

		if (existingItem != null && !overwrite)
			throw new AssetAlreadyExistsException();

		// The stored canonical path is used here so that the archive and delete act on the exact
		// stored item, even when the caller's casing differs.
		if (existingItem != null && this.VersioningEnabled)
			await this.DeleteFileAsync(canonicalPath).ConfigureAwait(false);

		// When no item exists yet, the caller's path becomes the canonical one.
		canonicalPath ??= fullPath;

		long? size = null;

		// Only the last path segment is measured. The length of the directory part is not limited
		// here.
		if (PathEx.GetFileName(fullPath).Length > 200)
			throw new InvalidOperationException("File name exceeds a maximum length of 200 characters.");

		var parentDir = PathEx.GetDirectoryName(canonicalPath);
		// This creates any missing ancestor directories in both the database and storage. For a
		// file at the root it returns null, which leaves parentId null.
		var container = await this.EnsureDirectoryAsync(parentDir).ConfigureAwait(false);
		int assetId;

		using (var md5 = HashFactory.GetMD5())
		using (var sha1 = HashFactory.GetSHA1())
		using (var sha256 = HashFactory.GetSHA256())
		using (var sha512 = HashFactory.GetSHA512())
		{
			if (source != null)
			{
				// PositionStream counts the bytes written, so the size is known even when the
				// source stream cannot report its length.
				using var target = new PositionStream(await this.FileSystem.CreateFileAsync(fullPath, FileAccessHints.Sequential).ConfigureAwait(false));
				await MultiHasher.CopyAndComputeHashesAsync(source, target, reportProgress, [md5, sha1, sha256, sha512]).ConfigureAwait(false);

				size = target.Position;
			}

			try
			{
				// Quota is checked only after the bytes are stored, so a failure must remove the
				// file before the exception is rethrown. When there is no source, a size of zero
				// is checked.
				this.EnsureQuotaMet(size ?? 0);
			}
			catch
			{
				await this.FileSystem.DeleteFileAsync(fullPath).ConfigureAwait(false);
				throw;
			}

			// Only the SHA-1 hash is compared against a caller-supplied value. On mismatch, the
			// written file is removed and both hashes are reported in hex.
			if (sha1Hash != null && !AH.Equals(sha1Hash, sha1.Hash))
			{
				await this.FileSystem.DeleteFileAsync(fullPath).ConfigureAwait(false);
				throw new InvalidPackageException("Asset hash validation failed (sha1=" + AH.FormatHex(sha1.Hash, false) + "; expected=" + AH.FormatHex(sha1Hash));
			}

			// When existingItem is non-null, its id makes this an update of the same row rather
			// than a second row.
			assetId = (await DB.Assets_CreateOrUpdateItemAsync(
				feedId: this.FeedId,
				path: PathEx.GetFileName(fullPath),
				parentId: container?.Id,
				size: size ?? existingItem?.AssetItem_Size,
				contentType: AH.NullIf(contentType, string.Empty),
				md5Hash: source != null ? md5.Hash : existingItem?.MD5Hash_Bytes,
				sha1Hash: source != null ? sha1.Hash : existingItem?.SHA1Hash_Bytes,
				sha256Hash: source != null ? sha256.Hash : existingItem?.SHA256Hash_Bytes,
				sha512Hash: source != null ? sha512.Hash : existingItem?.SHA512Hash_Bytes,
				modified: modified ?? DateTime.UtcNow,
				created: created ?? DateTime.UtcNow,
				deleted: false,
				id: existingItem?.AssetItem_Id
			).ConfigureAwait(false)).Value;


			if (userMetadata != null)
				await DB.Assets_UpdateUserMetadataAsync(assetId, userMetadata, true);
		}

		// The item is reread so the notification carries the full stored item. The event code
		// depends on whether a row existed before the write.
		var newAsset = await this.GetItemAsync(fullPath).ConfigureAwait(false);
		this.SendAssetNotifications(newAsset, existingItem == null ? "PKGADD" : "PKGMDF");
	}
	/// <summary>
	/// Registers a file that already exists in storage, which reindexing uses for untracked files.
	/// Nothing is copied. The file is only read to hash it, and both timestamps are set to the
	/// current time.
	/// </summary>
	public async Task AddExistingFileAsync(string fullPath, string contentType = null)
	{
		CanonicalizePath(ref fullPath);

		if (string.IsNullOrEmpty(fullPath))
			throw new ArgumentNullException(nameof(fullPath));

		// This lookup is always case-sensitive, unlike the feed's other path lookups.
		var dataSet = await DB.Assets_GetItemFromPathAsync(this.FeedId, fullPath, false, false).ConfigureAwait(false);
		var existingItem = GetAssetItemFromXml(dataSet).Item1;

		var container = await this.EnsureDirectoryAsync(PathEx.GetDirectoryName(fullPath)).ConfigureAwait(false);

		using (var md5 = HashFactory.GetMD5())
		using (var sha1 = HashFactory.GetSHA1())
		using (var sha256 = HashFactory.GetSHA256())
		using (var sha512 = HashFactory.GetSHA512())
		using (var source = await this.FileSystem.OpenReadAsync(fullPath, FileAccessHints.Sequential).ConfigureAwait(false))
		{
			await MultiHasher.ComputeHashesAsync(source, [md5, sha1, sha256, sha512]).ConfigureAwait(false);

			// The size comes from the stream's Length, so the file system must return a stream
			// that reports its length.
			var assetId = await DB.Assets_CreateOrUpdateItemAsync(
				feedId: this.FeedId,
				path: PathEx.GetFileName(fullPath),
				parentId: container?.Id,
				size: source.Length,
				contentType: AH.NullIf(contentType, string.Empty),
				md5Hash: md5.Hash,
				sha1Hash: sha1.Hash,
				sha256Hash: sha256.Hash,
				sha512Hash: sha512.Hash,
				modified: DateTime.UtcNow,
				created: DateTime.UtcNow,
				deleted: false,
				id: existingItem?.AssetItem_Id
			).ConfigureAwait(false);
		}

		var newAsset = await this.GetItemAsync(fullPath).ConfigureAwait(false);
		// The modify event code is sent even when no row existed before.
		this.SendAssetNotifications(newAsset, "PKGMDF");
	}

	/// <summary>
	/// Because it goes through EnsureDirectoryAsync, creating a directory that already exists is
	/// not an error.
	/// </summary>
	public Task CreateDirectoryAsync(string fullPath, DateTime? created = null, DateTime? modified = null, IEnumerable<AssetItemMetadataEntry> userMetadata = null)
		=> this.EnsureDirectoryAsync(fullPath, created, modified, userMetadata);
	/// <summary>
	/// Returns quietly when the path is missing or names a file. Database rows are deleted inside
	/// one transaction. A non-recursive call on a non-empty directory throws before the commit.
	/// Storage is deleted only after the commit succeeds.
	/// </summary>
	public async Task DeleteDirectoryAsync(string fullPath, bool recursive)
	{
		CanonicalizePath(ref fullPath);

		if (string.IsNullOrEmpty(fullPath))
			throw new ArgumentNullException(nameof(fullPath));

		var directory = await this.GetItemAsync(fullPath).ConfigureAwait(false);
		if (directory?.IsDirectory != true)
			return;

		var db = new DB.Context();
		using (db)
		{
			db.BeginTransaction();

			// Only direct children are fetched here. DeleteItems walks deeper levels itself.
			var items = await db.Assets_GetItemsAsync(this.FeedId, directory.Id, false).ConfigureAwait(false);
			if (items.Count > 0)
			{
				if (!recursive)
					throw new DirectoryNotEmptyException();

				await DeleteItems(items).ConfigureAwait(false);
			}

			await db.Assets_DeleteItemAsync(directory.Id, false).ConfigureAwait(false);

			db.CommitTransaction();
		}

		await this.FileSystem.DeleteDirectoryAsync(fullPath, recursive).ConfigureAwait(false);

		// nested closure
		async Task DeleteItems(IEnumerable<AssetItems_Extended> items)
		{
			foreach (var item in items)
			{
				var childItems = await db.Assets_GetItemsAsync(this.FeedId, item.AssetItem_Id, false).ConfigureAwait(false);
				await DeleteItems(childItems).ConfigureAwait(false);

				await db.Assets_DeleteItemAsync(item.AssetItem_Id, this.VersioningEnabled && !(bool)item.Directory_Indicator).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// Opens straight from storage without checking the database, so this succeeds for any stored
	/// path, indexed or not.
	/// </summary>
	public Task<Stream> OpenFileAsync(string fullPath, FileAccessHints fileAccessHints = FileAccessHints.None)
	{
		CanonicalizePath(ref fullPath);

		if (string.IsNullOrEmpty(fullPath))
			throw new ArgumentNullException(nameof(fullPath));

		return this.FileSystem.OpenReadAsync(fullPath, fileAccessHints);
	}
	/// <summary>
	/// The old version is expected at a file named by the hex form of its SHA-256 hash inside the
	/// history directory.
	/// </summary>
	public Task<Stream> OpenOldVersionAsync(AssetItemOldVersions version, FileAccessHints fileAccessHints = FileAccessHints.None, CancellationToken cancellationToken = default)
	{
		var path = PathEx.Combine('/', OldVersionDirectory, AH.FormatHex(version.SHA256Hash_Bytes));
		return this.FileSystem.OpenReadAsync(path, fileAccessHints, cancellationToken);
	}

	/// <summary>
	/// The current file is deleted first, and archived when versioning is on, so CreateFileAsync
	/// then finds no existing row. As a result, the restore is reported as an add rather than a
	/// modify.
	/// </summary>
	public async Task RestoreOldVersionAsync(AssetItem item, AssetItemOldVersions version)
	{
		await this.DeleteFileAsync(item.FullName).ConfigureAwait(false);
		using var source = await this.OpenOldVersionAsync(version, FileAccessHints.Sequential).ConfigureAwait(false);
		await this.CreateFileAsync(item.FullName, overwrite: true, source, modified: DateTime.UtcNow).ConfigureAwait(false);
	}

	/// <summary>
	/// Files are moved within the file system. Directories can be renamed only on a local directory
	/// file system, where the physical folder is moved with all its contents. The row's name is
	/// updated by id only after the move succeeds.
	/// </summary>
	public async Task RenameItemAsync(AssetItem item, string newName)
	{
		if (item.Name == newName)
			return;

		if (!item.IsDirectory)
		{
			await this.FileSystem.MoveFileAsync(item.FullName, PathEx.Combine('/', PathEx.GetDirectoryName(item.FullName), newName), false).ConfigureAwait(false);
		}
		else
		{
			if (this.RawFileSystem is not DirectoryFileSystem dirfs)
				throw new NotSupportedException("Directory rename is not supported when using cloud storage.");

			// Both physical paths are built from the storage root with the operating system's
			// separator, because DirectoryEx.Move works on real disk paths.
			var oldPath = PathEx.Combine(Path.DirectorySeparatorChar, dirfs.RootDirectory, item.FullName);
			var newPath = PathEx.Combine(Path.DirectorySeparatorChar, dirfs.RootDirectory, PathEx.Combine('/', PathEx.GetDirectoryName(item.FullName), newName));

			DirectoryEx.Move(oldPath, newPath);
		}

		await DB.Assets_CreateOrUpdateItemAsync(this.FeedId, path: newName, id: item.Id).ConfigureAwait(false);
	}
	/// <summary>
	/// newPath is the destination directory, and the item keeps its name. For example, moving
	/// "a/b.txt" to "c" gives "c/b.txt". CheckAsync runs before any change, and dryRun returns the
	/// computed path right after that check.
	/// </summary>
	public async Task<string> MoveItemAsync(AssetItem item, string newPath, bool dryRun = false)
	{
		CanonicalizePath(ref newPath);

		if (PathEx.GetDirectoryName(item.FullName) == newPath)
			return item.FullName;

		var newName = PathEx.Combine('/', newPath, item.Name);

		await this.CheckAsync(newName, item.IsDirectory ? item.FullName : null).ConfigureAwait(false);

		if (dryRun)
			return newName;

		// The root has no directory row, so the container is null. A file moved there gets parent
		// id -1.
		var container = newPath != "/" ? await this.EnsureDirectoryAsync(newPath).ConfigureAwait(false) : null;
		if (item.IsDirectory)
		{
			// A directory is moved child by child into a new directory of the same name. The
			// now-empty source is then deleted non-recursively.
			var childItems = await this.ListItemsAsync(item.FullName).ConfigureAwait(false);

			await this.EnsureDirectoryAsync(newName).ConfigureAwait(false);

			foreach (var childItem in childItems)
			{
				await this.MoveItemAsync(childItem, newName).ConfigureAwait(false);
			}

			await this.DeleteDirectoryAsync(item.FullName, false).ConfigureAwait(false);
		}
		else
		{
			await this.FileSystem.MoveFileAsync(item.FullName, newName, false).ConfigureAwait(false);
			await DB.Assets_CreateOrUpdateItemAsync(this.FeedId, id: item.Id, parentId: container?.Id ?? -1).ConfigureAwait(false);
		}

		return newName;
	}

	/// <summary>
	/// Entries whose paths contain a ".." segment are skipped. When overwrite is false, files that
	/// already exist are skipped silently. The archive is opened with leaveOpen, so the caller's
	/// stream stays open.
	/// </summary>
	public async Task ImportZipAsync(string targetPath, Stream zipStream, bool overwrite)
	{
		using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, true);

		foreach (var entry in zip.Entries)
		{
			var path = PathEx.Combine('/', targetPath, entry.FullName);

			if (ContainsParentSegment(path))
				continue;

			if (entry.IsDirectory())
			{
				await this.CreateDirectoryAsync(path).ConfigureAwait(false);
				continue;
			}

			// The entry's length is given to PositionStream because the decompressed entry stream
			// may not report one itself.
			using var entryStream = new PositionStream(entry.Open(), entry.Length);
			try
			{
				await this.CreateFileAsync(path, overwrite, entryStream, modified: entry.LastWriteTime.UtcDateTime).ConfigureAwait(false);
			}
			catch (AssetAlreadyExistsException)
			{
			}
		}
	}
	/// <summary>
	/// Uses the same skip rules as the zip import. Each file's data is read straight from the tar
	/// stream, limited to the entry's size. No timestamp is passed, so imported files get the
	/// current time.
	/// </summary>
	public async Task ImportTgzAsync(string targetPath, Stream tgzStream, bool overwrite)
	{
		using var gzipStream = new GZipStream(tgzStream, CompressionMode.Decompress, leaveOpen: true);
		using var tarReader = new TarInputStream(gzipStream, PrivobexLib.UTF8Encoding);

		var entry = tarReader.GetNextEntry();
		while (entry != null)
		{
			var path = PathEx.Combine('/', targetPath, entry.Name);

			// Entries with a ".." segment fall into this empty branch and are skipped.
			if (ContainsParentSegment(path))
			{
			}
			else if (entry.IsDirectory)
			{
				await this.CreateDirectoryAsync(path).ConfigureAwait(false);
			}
			else
			{
				try
				{
					await this.CreateFileAsync(path, overwrite, new PositionStream(tarReader, entry.Size)).ConfigureAwait(false);
				}
				catch (AssetAlreadyExistsException)
				{
				}
			}

			entry = tarReader.GetNextEntry();
		}
	}

	/// <summary>
	/// Entry names are made relative to sourcePath by GetArchivePath. Directories get a trailing
	/// slash so they become zip directory entries. A non-recursive export includes only the top
	/// level.
	/// </summary>
	public async Task ExportZipAsync(string sourcePath, Stream outputStream, bool recursive)
	{
		using var zip = new ZipArchive(outputStream, ZipArchiveMode.Create, true);

		foreach (var item in await this.ListItemsAsync(sourcePath, recursive).ConfigureAwait(false))
		{
			var archivePath = GetArchivePath(item, sourcePath!);
			if (item.IsDirectory)
				archivePath += '/';

			var entry = zip.CreateEntry(archivePath);
			entry.LastWriteTime = item.Modified ?? item.Created;

			if (!item.IsDirectory)
			{
				using var itemStream = await this.OpenFileAsync(item.FullName).ConfigureAwait(false);
				using var entryStream = entry.Open();
				await itemStream.CopyToAsync(entryStream).ConfigureAwait(false);
			}
		}
	}
	/// <summary>
	/// IsStreamOwner is false and the gzip stream uses leaveOpen, so the caller's stream stays
	/// open. The using declarations are disposed in reverse order, so the tar trailer is written
	/// before the gzip stream is flushed.
	/// </summary>
	public async Task ExportTgzAsync(string sourcePath, Stream outputStream, bool recursive)
	{
		using var gzipStream = new GZipStream(outputStream, CompressionMode.Compress, leaveOpen: true);
		using var tarWriter = new TarOutputStream(gzipStream, PrivobexLib.UTF8Encoding)
		{
			IsStreamOwner = false
		};

		foreach (var item in await this.ListItemsAsync(sourcePath, recursive).ConfigureAwait(false))
		{
			var archivePath = GetArchivePath(item, sourcePath!);

			if (item.IsDirectory)
			{
				tarWriter.PutNextEntry(new TarEntry(new TarHeader
				{
					Name = archivePath,
					ModTime = (item.Modified ?? item.Created).UtcDateTime,
					TypeFlag = TarHeader.LF_DIR,
					Mode = 509 // Convert.ToInt32("775", 8)
				}));
			}
			else
			{
				// The header size comes from the stored row, so it must match the bytes in storage
				// for the tar entry to close correctly.
				tarWriter.PutNextEntry(new TarEntry(new TarHeader
				{
					Name = archivePath,
					ModTime = (item.Modified ?? item.Created).UtcDateTime,
					Size = item.Size ?? 0L,
					Mode = 436 // Convert.ToInt32("664", 8)
				}));

				using var itemStream = await this.OpenFileAsync(item.FullName).ConfigureAwait(false);
				itemStream.CopyTo(tarWriter);
			}

			tarWriter.CloseEntry();
		}
	}

	private protected override FeedConfig CreateFeedConfig(Privobex.ProGet.Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<AssetFeedConfig>();
	internal override Connector GetFeedConnector(Connectors c) => new AssetConnector(c);

	/// <summary>
	/// Removes stored content only and makes no database calls. Any failure is logged and the loop
	/// moves on to the next item.
	/// </summary>
	internal override async Task PurgeFeedAsync(CancellationToken cancellationToken)
	{
		this.LogDebug("Fetching list of assets...");
		var items = await this.ListItemsInternalAsync(DB.Context.Default, string.Empty, true, false).ConfigureAwait(false);
		// Files sort before directories, deeper paths before shallower ones, then by name. For
		// example, "a/b/c.txt" comes first, then directory "a/b" with one slash, then "a". Each
		// directory is therefore empty by the time its non-recursive delete runs.
		var allItems = items.OrderBy(i => i.IsDirectory).ThenByDescending(i => i.FullName.Count(c => c == '/')).ThenBy(i => i.FullName).ToList();
		this.LogDebug($"Feed contains {allItems.Count} assets.");

		foreach (var item in allItems)
		{
			cancellationToken.ThrowIfCancellationRequested();
			try
			{
				this.LogDebug($"Deleting {item.FullName}...");
				if (item.IsDirectory)
					await this.FileSystem.DeleteDirectoryAsync(item.FullName, false, cancellationToken).ConfigureAwait(false);
				else
					await this.FileSystem.DeleteFileAsync(item.FullName, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				this.LogError($"Unable to delete {item.FullName}: {ex.Message}");
			}
		}
	}

	Task<FeedHealthInfo> IReindexFeed.CheckHealthAsync(ILogSink context, CancellationToken cancellationToken)
	{
		// No health checks are done for this feed, so an empty result is returned.
		return Task.FromResult(new FeedHealthInfo());
	}

	/// <summary>
	/// Loads every row in the feed and groups the rows by parent id, with 0 for the root. The file
	/// system is then walked from the root, and at each level the entries on disk are reconciled
	/// with the rows for that directory.
	/// </summary>
	async Task IReindexFeed.ReindexFeedAsync(IReindexFeedExecutionContext context, CancellationToken cancellationToken)
	{
		var storedItems = await DB.Assets_GetItemsAsync(this.FeedId, null, true).ConfigureAwait(false);
		var allItems = storedItems.ToLookup(i => i.Parent_AssetItem_Id ?? 0);
		var processedCount = 0;
		context.ReportTotalItemCount(storedItems.Count);

		await ReindexPath(string.Empty, allItems[0]);

		async Task ReindexPath(string path, IEnumerable<AssetItems_Extended> indexedItems)
		{
			// ToDictionary uses the default case-sensitive comparer and throws if two rows at one
			// level share a name.
			var indexedItemByName = indexedItems.ToDictionary(i => i.AssetItem_Name);
			var filesOnDiskNames = new HashSet<string>();
			var directories = new List<(int ParentId, string Path)>();

			await foreach (var fsItem in this.FileSystem.ListContentsAsync(path, cancellationToken))
			{
				if (path == string.Empty && (fsItem.Name == ".proget-multipart-uploads" || fsItem.Name == OldVersionDirectory))
					continue;

				var fsItemPath = PathEx.Combine('/', path, fsItem.Name);
				filesOnDiskNames.Add(fsItem.Name);

				AssetItems_Extended dbItem;
				if (fsItem.IsDirectory)
				{
					if (indexedItemByName.TryGetValue(fsItem.Name, out dbItem))
					{
						if (!(bool)dbItem.Directory_Indicator)
						{
							context.LogError(fsItemPath + " is a file in the database, but stored as a directory.");
							continue;
						}
					}
					else
					{
						// A directory on disk with no row is created, and dbItem stays null. Its
						// recursion therefore looks up id -1, which matches no rows, so everything
						// inside it is indexed as new.
						await this.CreateDirectoryAsync(fsItemPath).ConfigureAwait(false);
						context.LogInformation($"Creating {fsItemPath} subdirectory...");
					}

					directories.Add((dbItem?.AssetItem_Id ?? -1, fsItem.Name));
					continue;
				}

				// Only files increment the counter, while the reported total counts every row,
				// directories included.
				context.ReportCurrentItem(processedCount++, fsItemPath);

				if (indexedItemByName.TryGetValue(fsItem.Name, out dbItem))
				{
					if (dbItem.Directory_Indicator == true)
					{
						context.LogError(fsItemPath + " is a directory in the database, but stored as a file.");
						continue;
					}

					// Every file found both on disk and in the database is read in full and
					// rehashed.
					using var sourceStream = await this.FileSystem.OpenReadAsync(fsItemPath, FileAccessHints.Sequential, cancellationToken).ConfigureAwait(false);
					using var md5 = HashFactory.GetMD5();
					using var sha1 = HashFactory.GetSHA1();
					using var sha256 = HashFactory.GetSHA256();
					using var sha512 = HashFactory.GetSHA512();

					await MultiHasher.ComputeHashesAsync(sourceStream, [md5, sha1, sha256, sha512]).ConfigureAwait(false);

					var update = false;
					// If the size or any of the four hashes differs, all of them are rewritten
					// together with a new modified time.
					if (dbItem.AssetItem_Size != fsItem.Size)
					{
						update = true;
						context.LogWarning("Updating size for " + fsItemPath + "...");
					}
					if (!AH.Equals(md5.Hash, dbItem.MD5Hash_Bytes))
					{
						update = true;
						context.LogWarning("Updating MD5 hash for " + fsItemPath + "...");
					}
					if (!AH.Equals(sha1.Hash, dbItem.SHA1Hash_Bytes))
					{
						update = true;
						context.LogWarning("Updating SHA1 hash for " + fsItemPath + "...");
					}
					if (!AH.Equals(sha256.Hash, dbItem.SHA256Hash_Bytes))
					{
						update = true;
						context.LogWarning("Updating SHA256 hash for " + fsItemPath + "...");
					}
					if (!AH.Equals(sha512.Hash, dbItem.SHA512Hash_Bytes))
					{
						update = true;
						context.LogWarning("Updating SHA512 hash for " + fsItemPath + "...");
					}

					if (update)
					{
						await DB.Assets_CreateOrUpdateItemAsync(
							this.FeedId,
							size: fsItem.Size,
							created: null,
							md5Hash: md5.Hash,
							sha1Hash: sha1.Hash,
							sha256Hash: sha256.Hash,
							sha512Hash: sha512.Hash,
							modified: DateTime.UtcNow,
							id: dbItem.AssetItem_Id
						).ConfigureAwait(false);
					}
				}
				else
				{
					context.LogInformation($"Indexing {fsItemPath}...");
					await this.AddExistingFileAsync(fsItemPath).ConfigureAwait(false);
				}
			}

			// Only rows whose names were not seen on disk are removed. Type-mismatched names were
			// recorded above, so their rows are kept.
			if (context.DeleteMissing)
			{
				foreach (var dbItem in indexedItemByName.Values)
				{
					if (!filesOnDiskNames.Contains(dbItem.AssetItem_Name))
					{
						var missingPath = PathEx.Combine('/', path, dbItem.AssetItem_Name);
						context.LogInformation($"Deleting metadata for {missingPath}...");
						await DB.Assets_DeleteItemAsync(dbItem.AssetItem_Id, false).ConfigureAwait(false);
					}
				}
			}

			// Subdirectories are processed only after the current level, including its deletions,
			// is finished.
			foreach (var (dbDirectoryId, directoryName) in directories)
				await ReindexPath(PathEx.Combine('/', path, directoryName), allItems[dbDirectoryId]).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// The history file is named by the content hash. When a file with that name already exists,
	/// the same content is already archived, so the file at the item's path is not moved.
	/// </summary>
	private async Task ArchiveOldVersionAsync(AssetItem item)
	{
		if (item.SHA256 == null)
			throw new InvalidOperationException("Missing SHA256 hash on " + item.FullName + ".");

		var archivePath = PathEx.Combine('/', OldVersionDirectory, item.SHA256.ToString());
		var pathIsTaken = await this.FileSystem.FileExistsAsync(archivePath).ConfigureAwait(false);
		if (!pathIsTaken)
			await this.FileSystem.MoveFileAsync(item.FullName, archivePath, false).ConfigureAwait(false);
	}

	/// <summary>
	/// Strips sourcePath by character count, not by comparing text. For example, source "/docs/"
	/// and item "docs/img/a.png" give "img/a.png". With an empty source, the whole trimmed path is
	/// returned.
	/// </summary>
	private static string GetArchivePath(AssetItem item, string sourcePath)
	{
		sourcePath = sourcePath?.Trim('/');
		var path = item.FullName.Trim('/');
		if (string.IsNullOrEmpty(sourcePath))
			return path;

		return path[sourcePath.Length..].Trim('/');
	}

	/// <summary>
	/// An empty path means the root. A path that is missing or is not a directory yields an empty
	/// sequence. A recursive listing is yielded lazily and depth-first, with each directory before
	/// its contents, and is rebuilt every time it is enumerated.
	/// </summary>
	private async Task<IEnumerable<AssetItem>> ListItemsInternalAsync(DB.Context db, string fullPath, bool recursive, bool includeDeleted)
	{
		var canonicalPath = fullPath;
		int? directoryId = null;

		if (!string.IsNullOrEmpty(fullPath))
		{
			var dataSet = await db.Assets_GetItemFromPathAsync(this.FeedId, fullPath, includeDeleted, this.CaseInsensitiveMode).ConfigureAwait(false);
			var (directory, _, directoryPath, _) = GetAssetItemFromXml(dataSet);

			if (directory == null || !(bool)directory.Directory_Indicator)
				return Enumerable.Empty<AssetItem>();

			directoryId = directory.AssetItem_Id;
			canonicalPath = directoryPath;
		}

		var items = await db.Assets_GetItemsAsync(this.FeedId, directoryId, recursive, includeDeleted).ConfigureAwait(false);

		if (!recursive)
			return items.Select(i => new AssetItem(i, canonicalPath, null, null));

		// Root-level rows have no parent, so they are keyed under 0, the same key used for
		// directoryId when listing from the root.
		var itemsByParentId = items.ToLookup(i => i.Parent_AssetItem_Id ?? 0);

		return EnumerateAssetItems(directoryId ?? 0, canonicalPath);

		IEnumerable<AssetItem> EnumerateAssetItems(int containerId, string rootPath)
		{
			foreach (var item in itemsByParentId[containerId])
			{
				var assetItem = new AssetItem(item, rootPath, null, null);
				yield return assetItem;

				if (item.Directory_Indicator == true)
				{
					foreach (var child in EnumerateAssetItems(item.AssetItem_Id, assetItem.FullName))
						yield return child;
				}
			}
		}
	}

	/// <summary>
	/// The lookup includes deleted rows. When the row is missing or deleted, the parent is ensured
	/// first by recursion, so ancestors are created top-down, and the new row is reread. The
	/// storage directory is created on every call.
	/// </summary>
	private async Task<AssetItem> EnsureDirectoryAsync(string fullPath, DateTime? created = null, DateTime? modified = null, IEnumerable<AssetItemMetadataEntry> userMetadata = null)
	{
		CanonicalizePath(ref fullPath);

		if (string.IsNullOrEmpty(fullPath))
			return null;

		var now = DateTime.UtcNow;

		var parentDir = PathEx.GetDirectoryName(fullPath);

		var existingDataSet = await DB.Assets_GetItemFromPathAsync(this.FeedId, fullPath, true, this.CaseInsensitiveMode).ConfigureAwait(false);
		var (asset, _, canonicalPath, _) = GetAssetItemFromXml(existingDataSet);

		if (asset == null || asset.Deleted_Date.HasValue)
		{
			int? parentId = null;
			if (!string.IsNullOrEmpty(parentDir))
			{
				var parent = await this.EnsureDirectoryAsync(parentDir).ConfigureAwait(false);
				parentId = parent.Id;
			}

			var assetId = await DB.Assets_CreateOrUpdateItemAsync(this.FeedId, PathEx.GetFileName(fullPath), parentId, modified: modified ?? now, created: created ?? now, deleted: true).ConfigureAwait(false);
			var dataSet = await DB.Assets_GetItemAsync(assetId.Value).ConfigureAwait(false);
			(asset, _, canonicalPath, _) = GetAssetItemFromXml(dataSet);
		}

		if (userMetadata != null)
			await DB.Assets_UpdateUserMetadataAsync(asset.AssetItem_Id, userMetadata, true);

		parentDir = PathEx.GetDirectoryName(canonicalPath);
		await this.FileSystem.CreateDirectoryAsync(canonicalPath).ConfigureAwait(false);
		return new AssetItem(asset, PathEx.GetDirectoryName(parentDir), null, null);
	}

	/// <summary>
	/// Runs of slashes or backslashes collapse to one slash, and outer slashes are trimmed. For
	/// example, "\\a//b\\" becomes "a/b", and null becomes "".
	/// </summary>
	private static void CanonicalizePath(ref string path)
	{
		path = DuplicateSeparatorRegex().Replace(path ?? string.Empty, "/").Trim('/');
	}

	/// <summary>
	/// Both separator kinds are checked, and only a whole ".." segment counts. For example,
	/// "a/../b" matches, while "a..b" does not.
	/// </summary>
	private static bool ContainsParentSegment(string path)
	{
		return (path ?? string.Empty).Split('/', '\\').Any(s => s == "..");
	}

	[GeneratedRegex(@"[/\\]+")]
	private static partial Regex DuplicateSeparatorRegex();

	/// <summary>
	/// No item at the target passes. A file at the target throws. A directory at the target is
	/// merged: each source child is checked against the matching path below it, recursively.
	/// </summary>
	private async Task CheckAsync(string checkPath, string sourcePath = null)
	{
		var existingItem = await this.GetItemAsync(checkPath).ConfigureAwait(false);
		if (existingItem == null)
			return;

		if (!existingItem.IsDirectory)
			throw new AssetAlreadyExistsException();

		var sourceItems = await this.ListItemsAsync(sourcePath).ConfigureAwait(false);
		foreach (var sourceItem in sourceItems)
			await this.CheckAsync(PathEx.Combine('/', checkPath, sourceItem.Name), sourceItem.IsDirectory ? sourceItem.FullName : null).ConfigureAwait(false);
	}

	/// <summary>
	/// Walks the drop folder recursively but takes at most 1000 files per call. A failure on one
	/// file is logged and the loop moves on. Only files that were added successfully are deleted
	/// afterwards, and only when deleteAfterImport is set.
	/// </summary>
	public async Task ImportAssetsAsync(string diskPath, bool deleteAfterImport, bool allowOverwrite, CancellationToken cancellationToken)
	{
		string GetImportTargetPath(string importPath)
		{
			// The remainder after the drop folder becomes the feed path. For example, "C:\drop"
			// and "C:\drop\x\y.txt" give "x/y.txt". A path no longer than the folder gives null,
			// which CreateFileAsync rejects, and the general catch below then logs it.
			if (importPath.Length <= diskPath.Length)
				return null;

			var targetPath = importPath[diskPath.Length..];
			CanonicalizePath(ref targetPath);
			return targetPath;
		}

		var filesToImport = Directory.EnumerateFiles(diskPath, "*", SearchOption.AllDirectories).Take(1000).ToList();
		this.LogDebug($"Importing {filesToImport.Count} files from the drop path...");

		var filesProcessed = new List<string>();

		foreach (var sourceFileName in filesToImport)
		{
			if (cancellationToken.IsCancellationRequested)
				break;

			var targetPath = GetImportTargetPath(sourceFileName);
			this.LogDebug("Found " + targetPath);

			try
			{
				var lastWriteTime = File.GetLastWriteTimeUtc(sourceFileName);

				// FileShare.Delete allows the file to be deleted while this stream is still open.
				using var sourceStream = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
				await this.CreateFileAsync(targetPath, allowOverwrite, sourceStream, modified: lastWriteTime).ConfigureAwait(false);
				this.LogDebug("File added.");

				filesProcessed.Add(sourceFileName);
			}
			catch (AssetAlreadyExistsException)
			{
				this.LogWarning($"The file {targetPath} already exists and will not be imported because the current configuration setting does not allow for assets to be overwritten during import this.");
			}
			catch (Exception ex)
			{
				this.LogWarning("Error importing file: " + ex.Message);
			}
		}

		if (deleteAfterImport)
		{
			foreach (var f in filesProcessed)
			{
				try
				{
					File.Delete(f);
				}
				catch (Exception ex)
				{
					this.LogWarning("Error deleting imported file " + f + " from bulk import path.", ex.ToString());
				}
			}
		}

		this.LogDebug($"Imported {filesProcessed.Count} files in {this.FeedName} feed.");
	}

	/// <summary>
	/// Rules for cached or prerelease items produce nothing here. Without DeleteEmptyFolders, every
	/// file is a candidate. With it, only directories that hold no file at any depth are
	/// candidates. All rows are loaded into a list keyed by id, and SortedList.Add throws if an id
	/// repeats.
	/// </summary>
	async IAsyncEnumerable<AssetRetentionItem> IRetentionFeed<AssetRetentionItem>.EnumerateItemsAsync(FeedRetentionRuleConfiguration rule, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		if (rule.DeleteCached || rule.DeletePrereleaseVersions)
			yield break;

		var pathLookup = new SortedList<int, SmallAsset>();
		foreach (var item in DB.Context.Default.Assets_GetItems(this.FeedId, null, true))
			pathLookup.Add(item.AssetItem_Id, new SmallAsset(item));

		ILookup<int, SmallAsset> containerLookup = null;
		if (rule.DeleteEmptyFolders)
			containerLookup = pathLookup.Values.Where(i => i.ParentId >= 0).ToLookup(i => i.ParentId);

		var items = new List<AssetRetentionItem>(pathLookup.Count);

		foreach(var item in pathLookup.Values)
		{
			if (!rule.DeleteEmptyFolders && !item.IsDirectory)
			{
				items.Add(new AssetRetentionItem
				{
					Name = TakePath(item),
					LastUsed = item.LastUsed,
					Size = item.Size,
					Downloads = item.Downloads,
					PublishDate = item.Published,
				});
			}
			else if (rule.DeleteEmptyFolders && item.IsDirectory)
			{
				var containedItems = EnumerateItems(item.Id);
				if (!containedItems.Any(c => !c.IsDirectory))
				{
					items.Add(new AssetRetentionItem
					{
						Name = TakePath(item),
						LastUsed = item.LastUsed,
						Size = item.Size,
						Downloads = item.Downloads,
						PublishDate = item.Published,
						IsDirectory = true,
					});
				}
			}
		}

		foreach (var item in items)
			yield return item;

		// nested closures
		string TakePath(SmallAsset a)
		{
			if (a.ParentId == -1)
				return a.Name;

			var path = new List<string>(10) { a.Name };
			while (pathLookup.TryGetValue(a.ParentId, out a))
			{
				path.Add(a.Name);
			}
			path.Reverse();
			return string.Join('/', path);
		}
		IEnumerable<SmallAsset> EnumerateItems(int folderId)
		{
			if (containerLookup == null)
				yield break;

			foreach (var folder in containerLookup[folderId])
			{
				if (folder.IsDirectory)
				{
					foreach (var nested in EnumerateItems(folder.Id))
						yield return nested;
				}
				else
				{
					yield return folder;
				}
			}
		}
	}
	/// <summary>
	/// Files go through DeleteFileAsync as purged, so versioning still archives them. Directories
	/// are deleted recursively.
	/// </summary>
	Task IRetentionFeed<AssetRetentionItem>.DeleteItemAsync(AssetRetentionItem item, CancellationToken cancellationToken)
	{
		if (!item.IsDirectory)
			return this.DeleteFileAsync(item.Name, purged: true);
		else
			return this.DeleteDirectoryAsync(item.Name, recursive: true);
	}
	ValueTask<long> IRetentionFeed.GetFeedSizeAsync(CancellationToken cancellationToken)
	{
		// Directory rows can store negative sizes, and they are summed here as they are.
		return ValueTask.FromResult(DB.Context.Default.Assets_GetItems(this.FeedId, null, true).Sum(a => a.AssetItem_Size ?? 0));
	}
	/// <summary>
	/// A negative stored size marks a directory. Size reports at least 0, and ParentId is -1 for
	/// root-level rows.
	/// </summary>
	private readonly struct SmallAsset(AssetItems_Extended a)
	{
		private readonly long size = (long)a.AssetItem_Size;

		public int Id { get; } = a.AssetItem_Id;
		public int ParentId { get; } = a.Parent_AssetItem_Id ?? -1;
		public int Downloads { get; } = a.Download_Count;
		public string Name { get; } = a.AssetItem_Name;
		/// <summary>
		/// Last use falls back from the last download to the modified time, and then to the
		/// creation time.
		/// </summary>
		public DateTime LastUsed { get; } = a.LastDownloaded_Date ?? a.Modified_Date ?? a.Created_Date;
		public long Size => Math.Max(this.size, 0);
		public bool IsDirectory => this.size < 0;
		public DateTime Published { get; } = a.Created_Date;
	}

	/// <summary>
	/// The user name comes from the user context, but a non-empty "dbctx-override" item on the
	/// current HTTP request replaces it. The dispatch task is discarded, so callers do not wait for
	/// notifiers.
	/// </summary>
	private void SendAssetNotifications(AssetItem package, string eventCode)
	{
		var username = UserContext.Current?.UserInfo?.Name;
		if (AhHttpContext.Current != null && AhHttpContext.Current.Items["dbctx-override"]?.ToString() is string dbctx && !string.IsNullOrEmpty(dbctx))
			username = dbctx;

		_ = NotifierMan.DispatchNotificationsAsync(new AssetEventActivity(this.FeedId, eventCode, package, username));
	}

	/// <summary>
	/// Carries no event details or package metadata. GetProperty reads a public AssetItem property
	/// by name through reflection and returns its string form, or null when the property is missing
	/// or its value is null.
	/// </summary>
	private sealed class AssetEventActivity(int feedId, string eventCode, AssetItem ass, string userName) : IPackageActivity, IEventActivity
	{
		FeedId? IActivity.FeedId => new(feedId);
		string IEventActivity.UserName => userName;
		string IEventActivity.EventCode => eventCode;
		IReadOnlyDictionary<string, string> IEventActivity.EventDetails => ImmutableDictionary<string, string>.Empty;
		IPackageMetadata IPackageActivity.PackageMetadata => null;
		object IPackageActivity.GetProperty(string name) => typeof(AssetItem).GetProperty(name)?.GetValue(ass)?.ToString();
	}
}
